namespace HiveCompare.Win;

/// <summary>
/// The sample repository that ships with the app, so the comparison can be tried without a clone of one's own.
/// </summary>
public static class SampleRepository
{
    /// <summary>The sample's git data, shipped beside the executable.</summary>
    public static string BundledGitFolder => Path.Combine(AppContext.BaseDirectory, "Sample");

    /// <summary>Where the sample is installed: LocalApplicationData/HiveCompare/Sample.</summary>
    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HiveCompare", "Sample");

    /// <summary>
    /// Copies the bundled git data to <paramref name="defaultFolder"/>/.git on first use, and returns
    /// <paramref name="defaultFolder"/>. The copy is made in .git.partial and moved into place once whole,
    /// so a copy cut short is made again next time. IOException and UnauthorizedAccessException reach the caller.
    /// </summary>
    public static string Install(string bundledGitFolder, string defaultFolder)
    {
        var gitFolder = Path.Combine(defaultFolder, ".git");
        // The presence of .git is the only sign of an earlier install. Once it exists, the bundled
        // data is never copied again.
        if (!Directory.Exists(gitFolder))
        {
            var partial = gitFolder + ".partial";
            // A leftover from an interrupted copy is removed first, because File.Copy without
            // overwrite throws on a file that already exists.
            if (Directory.Exists(partial)) Directory.Delete(partial, recursive: true);
            foreach (var file in Directory.GetFiles(bundledGitFolder, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(partial, Path.GetRelativePath(bundledGitFolder, file));
                // The target always lies under partial, so it always has a parent folder.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target);
            }

            // The move is the last step. Until it succeeds, .git is absent and the next call
            // starts the copy over.
            Directory.Move(partial, gitFolder);
        }

        return defaultFolder;
    }

    /// <summary>Whether <paramref name="path"/> is <paramref name="defaultFolder"/>, whatever the trailing separator.</summary>
    public static bool IsSample(string path, string defaultFolder) => string.Equals(
        Path.TrimEndingDirectorySeparator(path), Path.TrimEndingDirectorySeparator(defaultFolder),
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
