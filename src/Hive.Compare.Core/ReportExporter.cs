using System.Text;
using System.Text.Json;

namespace Hive.Compare.Core;

/// <summary>
/// One results tab as a table: its name, its column headers and its rows.
/// </summary>
public sealed record ReportTable(string Name, IReadOnlyList<string> Headers, IReadOnlyList<string[]> Rows);

/// <summary>
/// Writes a comparison result as a Markdown report or as JSON.
/// </summary>
public static class ReportExporter
{
    /// <summary>The results tabs as tables, in the window's order, shared by the Markdown and Excel exports.</summary>
    public static IReadOnlyList<ReportTable> Tables(GitCompareResult r) =>
    [
        new("PR groups", ["PR", "Title", "Date", "Author", "File", "Whitespace only"],
            r.PrGroups.SelectMany(g => g.Files.Select(f =>
                new[] { g.PrLabel, g.PrTitle ?? "", g.Date, g.Author, f, g.IsWhitespaceOnly(f) ? "yes" : "" })).ToArray()),
        new("Files", ["Path", "Change", "Commit", "Date", "Author", "PR"],
            r.FileDiffs.Select(f => new[] { f.Path, f.Change, f.CommitShort, f.Date, f.Author, f.PrLabel }).ToArray()),
        new("Direct commits", ["Branch", "Commit", "Date", "Author", "Subject"],
            r.DirectOnHead.Concat(r.DirectOnBase).Select(c => new[] { c.Branch, c.Short, c.Date, c.Author, c.Subject }).ToArray()),
        new("Unique commits", ["Commit", "Date", "Author", "Subject", "PR"],
            r.UniqueCommits.Select(c => new[] { c.Short, c.Date, c.Author, c.Subject, c.PrLabel }).ToArray()),
    ];

    /// <summary>A title, the stamp, the summary counts, then a table per results tab.</summary>
    public static string Markdown(GitCompareResult r)
    {
        var md = new StringBuilder();
        // Head is named first because the report describes head relative to base.
        md.AppendLine($"# {r.RepoName}: {r.Head} compared with {r.Base}").AppendLine();
        md.AppendLine($"Generated {r.Stamp}").AppendLine();
        md.AppendLine("## Summary").AppendLine();
        md.AppendLine($"- Unique commits ahead: {r.UniqueAhead}");
        md.AppendLine($"- Raw: {r.AheadRaw} ahead, {r.BehindRaw} behind");
        md.AppendLine($"- Files with real changes: {r.RealFileCount}");
        md.AppendLine($"- Whitespace-only files: {r.WhitespaceOnlyFileCount}");
        md.AppendLine($"- PRs: {r.PrCount}");
        // This total covers both sides, matching the combined "Direct commits" table below.
        md.AppendLine($"- Direct commits: {r.DirectOnHead.Count + r.DirectOnBase.Count}");
        // Tables is shared with the Excel export, so changing a tab's columns or order changes
        // both files.
        foreach (var table in Tables(r))
        {
            md.AppendLine().AppendLine($"## {table.Name}").AppendLine();
            md.AppendLine(Row(table.Headers));
            // The separator row needs one "---" per header for Markdown to render a table.
            md.AppendLine(Row(table.Headers.Select(_ => "---")));
            foreach (var row in table.Rows) md.AppendLine(Row(row));
        }
        return md.ToString();
    }

    /// <summary>
    /// "|" is escaped so a cell such as "a|b" stays one column and prints as "a\|b".
    /// </summary>
    private static string Row(IEnumerable<string> cells) =>
        "| " + string.Join(" | ", cells.Select(c => c.Replace("|", "\\|"))) + " |";

    /// <summary>The whole result as indented JSON.</summary>
    public static string Json(GitCompareResult r) =>
        JsonSerializer.Serialize(r, new JsonSerializerOptions { WriteIndented = true });
}
