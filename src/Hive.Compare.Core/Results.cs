using System;
using System.Collections.Generic;
using System.Linq;

namespace Hive.Compare.Core;

/// <summary>
/// One file that differs between the two branches, with the commit that last touched it, its date, author, and attributed PR. OldPath holds the file's earlier path when it had one.
/// </summary>
public sealed record GitFileDiff(
    string Path, string Change, string CommitShort, string Date, string Author,
    string? PrNumber, string? PrTitle, bool WhitespaceOnly, string? OldPath = null)
{
    /// <summary>The path as shown in lists, shortened by <see cref="PathDisplay.Short"/>.</summary>
    public string ShortPath => PathDisplay.Short(Path);

    /// <summary>Display label for this diff's PR group.</summary>
    public string PrLabel => PrNumber is not null ? "PR " + PrNumber : "No PR";
}

/// <summary>
/// The files attributed to one pull request (or to none), and which of them are whitespace-only.
/// </summary>
public sealed record GitPRGroup(
    string? PrNumber, string? PrTitle, string Date, string Author,
    IReadOnlyList<string> Files, IReadOnlySet<string> WhitespaceOnlyPaths)
{
    /// <summary>Files with real (non-whitespace) changes.</summary>
    public int FileCount => Files.Count - WhitespaceOnlyPaths.Count;

    /// <summary>Every file in the group, real changes and whitespace-only (reformat) changes combined.</summary>
    public int TotalFileCount => Files.Count;
    /// <summary>
    /// FileCount subtracts this from Files.Count, so every whitespace-only path must also be in
    /// Files. For example, 5 files with 2 whitespace-only give FileCount 3 and TotalFileCount 5.
    /// </summary>
    public int WhitespaceOnlyCount => WhitespaceOnlyPaths.Count;
    /// <summary>
    /// The path must match the entry exactly as stored, using the set's own comparer.
    /// </summary>
    public bool IsWhitespaceOnly(string p) => WhitespaceOnlyPaths.Contains(p);
    /// <summary>
    /// Uses the same text as GitFileDiff.PrLabel, so a file's label matches its group's label. A
    /// null PR number is labelled "No PR".
    /// </summary>
    public string PrLabel => PrNumber is not null ? "PR " + PrNumber : "No PR";
}

/// <summary>
/// A commit made directly on one of the compared branches, with the branch it belongs to.
/// </summary>
public sealed record GitDirectCommit(string Branch, string Sha, string Short, string Date, string Author, string Subject);

/// <summary>
/// The outcome of comparing a head branch with a base branch. AheadRaw counts the commits on head
/// that base lacks, of which UniqueAhead are not yet on base by patch (git cherry's "+" commits);
/// BehindRaw counts the commits on base that head lacks.
/// </summary>
public sealed record GitCompareResult(
    string RepoName, string Base, string Head, string MergeBase,
    int AheadRaw, int BehindRaw, int UniqueAhead,
    IReadOnlyList<GitFileDiff> FileDiffs, IReadOnlyList<GitPRGroup> PrGroups,
    IReadOnlyList<GitDirectCommit> DirectOnHead, IReadOnlyList<GitDirectCommit> DirectOnBase,
    IReadOnlyList<GitUniqueCommit> UniqueCommits, string Stamp)
{
    /// <summary>Files with real (non-whitespace) changes.</summary>
    public int RealFileCount => FileDiffs.Count(f => !f.WhitespaceOnly);

    /// <summary>Files whose only changes are whitespace.</summary>
    public int WhitespaceOnlyFileCount => FileDiffs.Count(f => f.WhitespaceOnly);

    /// <summary>PR groups that have a PR number.</summary>
    public int PrCount => PrGroups.Count(g => g.PrNumber is not null);
}
