using System;

namespace Hive.Compare.Core;

/// <summary>
/// Thrown when a git command could not be run or completed, carrying text readable enough to surface in a dialog.
/// </summary>
public class GitException : Exception
{
    public GitException(string message) : base(message) {}
}

/// <summary>
/// Thrown when <c>git</c> itself could not be started (not installed,
/// not on PATH), so it stays distinct from generic <see cref="GitException"/> failures.
/// </summary>
public sealed class GitNotFoundException : GitException
{
    /// <summary>
    /// Derives from GitException, so a handler catching the base also catches this; catch it first
    /// to handle it separately.
    /// </summary>
    public GitNotFoundException(string message) : base(message) { }
}
