namespace Hive.Compare.Core;

/// <summary>
/// Turns git's error output into text fit for a message box.
/// </summary>
public static class GitErrorText
{
    /// <summary>
    /// git's stderr on one line, without its "hint:" lines and without the "fatal: " and "error: " prefixes;
    /// when nothing is left, a sentence saying that git exited with <paramref name="exitCode"/>.
    /// </summary>
    public static string Readable(string stderr, int exitCode)
    {
        // Only one prefix is stripped per line. For example, "fatal: bad revision 'x'\nhint: try
        // y" becomes "bad revision 'x'".
        var lines = stderr.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith("hint:", StringComparison.Ordinal))
            .Select(l => l.StartsWith("fatal: ", StringComparison.Ordinal) ? l["fatal: ".Length..]
                : l.StartsWith("error: ", StringComparison.Ordinal) ? l["error: ".Length..]
                : l);
        var text = string.Join(" ", lines).Trim();
        return text.Length > 0 ? text : $"git exited with code {exitCode}.";
    }

    /// <summary>The text trimmed, its first letter upper-case, and a full stop added unless it ends in . ! or ?.</summary>
    public static string Sentence(string text)
    {
        var s = text.Trim();
        if (s.Length == 0) return s;
        // Only the first character changes case, so "bad revision" becomes "Bad revision.".
        s = char.ToUpperInvariant(s[0]) + s[1..];
        return s.EndsWith('.') || s.EndsWith('!') || s.EndsWith('?') ? s : s + ".";
    }
}
