using System.Text.Json;
using Hive.Compare.Core;

namespace HiveCompare.Win;

/// <summary>
/// What the window remembers between runs: the last repository, the whitespace-only setting, and each
/// repository's ignore list.
/// </summary>
public sealed class Settings
{
    public string RepoPath { get; set; } = "";

    public bool HideWhitespaceOnly { get; set; }

    /// <summary>The ignore lists, keyed by repository path.</summary>
    public Dictionary<string, RepoIgnores> Ignores { get; set; } = [];

    /// <summary>The stored ignore list of a repository, created and kept on first use.</summary>
    public RepoIgnores IgnoresFor(string repoPath)
    {
        // The default Dictionary comparer is ordinal and case-sensitive, including after
        // deserialization. So "C:\Repo" and "c:\repo" keep separate lists.
        if (!Ignores.TryGetValue(repoPath, out var ignores))
        {
            ignores = new RepoIgnores();
            // The new empty list is stored in the settings, and the next Save writes it. Callers
            // change this stored list in place.
            Ignores[repoPath] = ignores;
        }

        return ignores;
    }
}

/// <summary>
/// The files, PR numbers and commit keys ignored in one repository.
/// </summary>
public sealed class RepoIgnores
{
    public List<string> Files { get; set; } = [];

    public List<string> Prs { get; set; } = [];

    public List<string> Commits { get; set; } = [];
}

/// <summary>
/// Reads and writes <see cref="Settings"/> as a JSON file.
/// </summary>
public sealed class SettingsStore(string path)
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>Why the last <see cref="Load"/> fell back to empty settings, or null.</summary>
    public string? LoadProblem { get; private set; }

    /// <summary>The stored settings; empty settings when there is no file or it cannot be read.</summary>
    public Settings Load()
    {
        // Cleared on every call, so a problem from an earlier load never lingers.
        LoadProblem = null;
        if (!File.Exists(path))
        {
            return new Settings();
        }

        try
        {
            // A file holding JSON null deserializes to null, which becomes empty settings.
            // Properties missing from the file keep their initializer defaults.
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Options) ?? new Settings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // The message names the path, so it is redacted before it is shown.
            LoadProblem = Redaction.Redact(
                $"The settings in {path} could not be read, so the last repository, the ignore lists and " +
                $"the whitespace setting start empty. {GitErrorText.Sentence(ex.Message)}");
            return new Settings();
        }
    }

    /// <summary>Writes the settings, creating their folder; null on success, else a sentence naming the problem.</summary>
    public string? Save(Settings settings)
    {
        try
        {
            // The settings path always includes a folder, so the folder name is not null.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(settings, Options));
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Redaction.Redact($"The settings could not be saved to {path}. {GitErrorText.Sentence(ex.Message)}");
        }
    }
}
