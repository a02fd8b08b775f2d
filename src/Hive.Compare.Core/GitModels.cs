namespace Hive.Compare.Core;
/// <summary>
/// One commit that is unique to either side of the git log diff.
/// <para>
/// The label is <c>PR NNN</c> when a PR number is known. Otherwise it is <c>(merge)</c> when the
/// subject starts with "merge", and <c>DIRECT</c> for everything else.
/// </para>
/// </summary>
public sealed record GitUniqueCommit(string Sha, string Short, string Date, string Author, string Subject,
    string? PrNumber)
{
    /// <summary>
    /// For example, PrNumber "42" gives "PR 42". With no number, a subject "Merge branch x" gives
    /// "(merge)".
    /// </summary>
    public string PrLabel => PrNumber is { } n ? $"PR {n}"
        : Subject.StartsWith("merge", StringComparison.OrdinalIgnoreCase) ? "(merge)"
        : "DIRECT";
}

/// <summary>One file's patch within a commit.</summary>
public sealed record CommitFilePatch(
    string Path,
    string Change,
    string Patch)
{
    /// <summary>
    /// <see cref="Path"/> shortened for display.
    /// </summary>
    public string ShortPath => PathDisplay.Short(Path);
}

/// <summary>Metadata plus per-file patches for one commit.</summary>
public sealed record CommitDetail(
    string Sha,
    string Short,
    string Date,
    string Author,
    string AuthorEmail,
    string Subject,
    string Body,
    string? Branch,
    string? PrNumber,
    IReadOnlyList<CommitFilePatch> Files,
    int Insertions,
    int Deletions);

/// <summary>git fetch counts, with a short message describing them.</summary>
public sealed record FetchSummary(int Updated, int Created, int Removed)
{
    /// <summary>
    /// Zero counts are omitted. (2, 0, 1) gives "Fetched: 2 updated, 1 removed.", and all zeros
    /// give "Already up to date.".
    /// </summary>
    public string Describe()
    {
        var parts = new List<string>();
        if (Updated > 0)
        {
            parts.Add($"{Updated} updated");
        }
        if (Created > 0)
        {
            parts.Add($"{Created} new");
        }
        if (Removed > 0)
        {
            parts.Add($"{Removed} removed");
        }
        return parts.Count == 0 ? "Already up to date." : "Fetched: " + string.Join(", ", parts) + ".";
    }
}
