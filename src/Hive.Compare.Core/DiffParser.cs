/*
 * Turns unified diff text into a flat list of rows for a two-column view, where each row holds an
 * optional old line number and text, an optional new line number and text, and a kind. SideBySide
 * walks the lines once, skipping file headers, emitting a Hunk row per "@@" header and Context
 * rows directly. It buffers consecutive '-' and '+' lines until the local Flush pairs or lists
 * them. HunkLabel pulls the trailing label text from a hunk header.
 */
using System.Text.RegularExpressions;

namespace Hive.Compare.Core;

public enum DiffRowKind { Context, Added, Removed, Changed, Hunk }

public sealed record DiffRow(int? LeftNo, string Left, int? RightNo, string Right, DiffRowKind Kind);

// SideBySide: parse one git-diff blob into aligned side-by-side rows.
public static class DiffParser
{
    /// <summary>
    /// Only the two start numbers are captured; the optional ",count" parts are matched but
    /// ignored.
    /// </summary>
    private static readonly Regex HunkRe = new(
        @"@@ -(\d+)(?:,\d+)? \+(\d+)(?:,\d+)? @@",
        RegexOptions.Compiled);

    /// <summary>Parse a unified diff into 1:1 aligned rows (paired changes side by side).</summary>
    public static List<DiffRow> SideBySide(string unified)
    {
        var rows = new List<DiffRow>();
        // Next old-side and new-side line numbers; they stay 0 until a hunk header sets them.
        int a = 0, b = 0;
        var rem = new List<(int n, string text)>();
        var add = new List<(int n, string text)>();
        bool inHunk = false;

        void Flush()
        {
            if (rem.Count == 0 && add.Count == 0) return;
            // Equal runs pair up by position: two '-' then two '+' give two Changed rows, while
            // three '-' and one '+' give three Removed rows followed by one Added row.
            if (rem.Count == add.Count)
            {
                for (int i = 0; i < rem.Count; i++)
                    rows.Add(new DiffRow(rem[i].n, rem[i].text, add[i].n, add[i].text,
                        rem[i].text == add[i].text ? DiffRowKind.Context : DiffRowKind.Changed));
            }
            else
            {
                foreach (var r in rem) rows.Add(new DiffRow(r.n, r.text, null, "", DiffRowKind.Removed));
                foreach (var p in add) rows.Add(new DiffRow(null, "", p.n, p.text, DiffRowKind.Added));
            }
            rem.Clear(); add.Clear();
        }

        // Trimming trailing newlines avoids a spurious empty last row, though empty input still
        // yields one Context row numbered 0 on both sides.
        foreach (var line in unified.TrimEnd('\n').Split('\n'))
        {
            string raw = line.TrimEnd('\r');
            if (raw.StartsWith("diff ", StringComparison.Ordinal)) inHunk = false;
            if (raw.StartsWith("diff ", StringComparison.Ordinal) ||
                raw.StartsWith("index ", StringComparison.Ordinal) ||
                (!inHunk && raw.StartsWith("--- ", StringComparison.Ordinal)) ||
                (!inHunk && raw.StartsWith("+++ ", StringComparison.Ordinal)) ||
                raw.StartsWith("new file", StringComparison.Ordinal) ||
                raw.StartsWith("deleted file", StringComparison.Ordinal) ||
                raw.StartsWith("rename ", StringComparison.Ordinal) ||
                raw.StartsWith("similarity ", StringComparison.Ordinal) ||
                raw.StartsWith("\\ No newline", StringComparison.Ordinal))
                continue;
            if (raw.StartsWith("@@", StringComparison.Ordinal))
            {
                Flush();
                inHunk = true;
                var m = HunkRe.Match(raw);
                // If the header does not match, numbering simply continues from the previous
                // values.
                if (m.Success) { a = int.Parse(m.Groups[1].Value); b = int.Parse(m.Groups[2].Value); }
                rows.Add(new DiffRow(null, raw, null, "", DiffRowKind.Hunk));
            }
            else if (raw.StartsWith('-')) { rem.Add((a, raw[1..])); a++; }
            else if (raw.StartsWith('+')) { add.Add((b, raw[1..])); b++; }
            else
            {
                Flush();
                // A line without the leading space, such as an empty one, is kept whole as
                // context.
                string t = raw.StartsWith(' ') ? raw[1..] : raw;
                rows.Add(new DiffRow(a, t, b, t, DiffRowKind.Context));
                a++; b++;
            }
        }
        Flush();
        return rows;
    }

    /// <summary>Trailing function/class context after the second "@@".</summary>
    public static string HunkLabel(string raw)
    {
        // "@@ -1,3 +1,4 @@ void Foo()" splits into three parts, and the third trims to "void
        // Foo()".
        var parts = raw.Split("@@");
        string ctx = parts.Length > 2 ? parts[2].Trim() : "";
        return ctx.Length > 0 ? ctx : "Unchanged lines";
    }
}
