namespace Hive.Compare.Core;

/// <summary>
/// Scrubs personal paths from text that is shown or written to the crash log.
/// </summary>
public static class Redaction
{
    /// <summary>The text with the user's profile folder, wherever it appears and in any case, replaced by "~".</summary>
    public static string Redact(string text)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Replace throws on an empty search string, hence the length check. Matching ignores case
        // because Windows paths may differ in casing.
        return profile.Length == 0 ? text : text.Replace(profile, "~", StringComparison.OrdinalIgnoreCase);
    }
}
