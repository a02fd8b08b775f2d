using System;
using System.Collections.Generic;
using System.Linq;

namespace Hive.Compare.Core;

/// <summary>
/// Files and PRs the user has marked "reviewed and ignore".
/// </summary>
public sealed class IgnoreList
{
    private readonly HashSet<string> _commitKeys;

    public IgnoreList(IEnumerable<string> files, IEnumerable<string> prs, IEnumerable<string> commits)
    {
        // Paths are kept as given and compared case-sensitively.
        Files = files.ToHashSet(StringComparer.Ordinal);
        // Empty PR strings are dropped so they never match.
        Prs = prs.Where(p => p.Length > 0).ToHashSet(StringComparer.Ordinal);
        // Entries are normalized with CommitKey, so a full SHA and its eight-character prefix
        // match each other. Empty keys are dropped, so nothing matches an empty SHA.
        _commitKeys = commits.Select(CommitKey).Where(k => k.Length > 0).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>Repository-relative forward-slash paths exactly as produced by comparison results.</summary>
    public IReadOnlySet<string> Files { get; }

    /// <summary>Pull request numbers as decimal strings ("1234").</summary>
    public IReadOnlySet<string> Prs { get; }

    /// <summary>true when nothing is ignored; callers use this to skip filtering entirely.</summary>
    public bool IsEmpty => Files.Count == 0 && Prs.Count == 0 && _commitKeys.Count == 0;

    /// <summary>
    /// Whether a commit is ignored by SHA, comparing at most the first eight
    /// characters, lowercased, ordinally.
    /// </summary>
    public bool MatchesCommit(string sha) => sha.Length > 0 && _commitKeys.Contains(CommitKey(sha));

    /// <summary>
    /// The comparison key of a SHA: its first eight characters (or all of a
    /// shorter one), lowercased.
    /// </summary>
    public static string CommitKey(string sha) => (sha.Length > 8 ? sha[..8] : sha).ToLowerInvariant();

    /// <summary>
    /// Whether a file row is ignored by literal path, attributed PR, or commit.
    /// </summary>
    public bool MatchesFile(GitFileDiff f) =>
        Files.Contains(f.Path) || (f.PrNumber is { } pr && Prs.Contains(pr)) || MatchesCommit(f.CommitShort);

    public static readonly IgnoreList Empty = new(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
}

/// <summary>
/// Applies an <see cref="IgnoreList"/> to a comparison result, so ignored files, commits, and PRs disappear from every list. UniqueAhead is reduced by the unique commits removed.
/// </summary>
public static class IgnoreFilter
{
    public static GitCompareResult Apply(GitCompareResult r, IgnoreList ignores)
    {
        // Returns the same instance when nothing is ignored.
        if (ignores.IsEmpty) return r;
        var fileDiffs = r.FileDiffs.Where(f => !ignores.MatchesFile(f)).ToArray();
        // Unique commits are also dropped by their attributed PR. Direct commits below are matched
        // by SHA only.
        var uniqueCommits = r.UniqueCommits.Where(c => !ignores.MatchesCommit(c.Sha) && !(c.PrNumber is { } pr && ignores.Prs.Contains(pr))).ToArray();
        var directOnHead = r.DirectOnHead.Where(c => !ignores.MatchesCommit(c.Sha)).ToArray();
        var directOnBase = r.DirectOnBase.Where(c => !ignores.MatchesCommit(c.Sha)).ToArray();
        // PrGroups is rebuilt from the filtered diffs. UniqueAhead falls by the number of unique
        // commits removed, floored at zero: 10 ahead with 2 of 5 removed gives 8.
        return r with
        {
            FileDiffs = fileDiffs,
            PrGroups = GitComparer.GroupByPr(fileDiffs),
            UniqueCommits = uniqueCommits,
            UniqueAhead = Math.Max(0, r.UniqueAhead - (r.UniqueCommits.Count - uniqueCommits.Length)),
            DirectOnHead = directOnHead,
            DirectOnBase = directOnBase,
        };
    }
}
