/*
 * Immutable records holding ignore entries, changed-file entries and diff text; two of them derive
 * display strings from their fields.
 */
namespace HiveCompare.Win.ViewModels;

public sealed record IgnoreEntry(string Kind, string Value, string Display)
{
    /// <summary>
    /// Joins with single spaces: Kind "file", Value "a.txt" gives "Stop ignoring file a.txt".
    /// </summary>
    public string RemoveName => "Stop ignoring " + Kind + " " + Value;
}

public sealed record PrFileEntry(string Path, bool WhitespaceOnly)
{
    /// <summary>
    /// Recomputed from Path on every read.
    /// </summary>
    public string ShortPath => Hive.Compare.Core.PathDisplay.Short(Path);
}

public sealed record DiffPayload(string Path, string? OldPath, string Base, string Head, string Text, string IgnoredText);
