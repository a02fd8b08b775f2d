namespace Hive.Compare.Core;

/// <summary>
/// Git's rules for the names of refs, so that a branch or commit reference never reaches git as an option or a range.
/// </summary>
public static class RefName
{
    /// <summary>
    /// Whether <paramref name="name"/> is a name git accepts for a ref and cannot take for an option: not empty;
    /// no "..", "@{", "//", control character, space, ~ ^ : ? * [ or \; no component starting with ".";
    /// no trailing "/", "." or ".lock"; no leading "-".
    /// </summary>
    public static bool IsValidBranch(string name) =>
        name.Length > 0
        && !name.StartsWith('-')
        && !name.Contains("..", StringComparison.Ordinal)
        && !name.Contains("@{", StringComparison.Ordinal)
        && !name.Contains("//", StringComparison.Ordinal)
        && !name.Any(c => char.IsControl(c) || " ~^:?*[\\".Contains(c))
        && !name.Split('/').Any(part => part.StartsWith('.'))
        && !name.EndsWith('/') && !name.EndsWith('.')
        && !name.EndsWith(".lock", StringComparison.Ordinal);

    /// <summary>Throws <see cref="GitException"/> naming the branch when <see cref="IsValidBranch"/> refuses it.</summary>
    public static void RequireBranch(string name)
    {
        // A name starting with "-" or containing ".." is refused here, so it can never act as an
        // option or a range.
        if (!IsValidBranch(name))
            throw new GitException($"\"{name}\" is not a valid branch name.");
    }

    /// <summary>Throws <see cref="GitException"/> naming the reference when it is not a valid commit reference.</summary>
    public static void RequireCommit(string reference)
    {
        // Branch rules apply here too: a sha or a ref name passes, while "HEAD~1" or "abc^" fails
        // because "~" and "^" are refused.
        if (!IsValidBranch(reference))
            throw new GitException($"\"{reference}\" is not a valid commit reference.");
    }
}
