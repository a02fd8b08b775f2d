/*
 * Drives AppModel through the calls the window makes (open, restore, sample, fetch, compare,
 * ignore, export) and checks the state it exposes afterwards. Each test builds a scenario
 * repository, a bare clone of it as origin and a working clone of that origin, so the clone has
 * remote-tracking branches such as origin/main. The constructor points the XDG config and data
 * folders at the test's temp home, so the settings file and the installed sample land there. Tests
 * that make a second AppModel rely on that settings file to show what was kept between runs.
 */
using ClosedXML.Excel;
using HiveCompare.Win;
using HiveCompare.Win.ViewModels;

namespace HiveCompare.Tests;

/// <summary>
/// AppModel as MainWindow drives it, on a clone whose origin holds the scenario's branches, with
/// ApplicationData and LocalApplicationData in a temp folder of each test's own.
/// </summary>
public sealed class AppModelTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own home; its config and
    /// data folders, the installed sample and the export targets all live under it.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("hive-home-").FullName;
    /// <summary>
    /// The bare origin acts as the remote: the fetch test adds and moves branches here and expects
    /// the clone to see them only after FetchAsync.
    /// </summary>
    private readonly TestRepo _origin;
    private readonly TestRepo _clone;

    public AppModelTests()
    {
        // On Linux GetFolderPath answers "" for a folder that does not exist.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_home, "config")).FullName);
        // These variables are process-wide, so each test's constructor replaces the folders of the
        // one before it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_home, "data")).FullName);
        // The source repository is removed when the constructor ends; its branches live on as the
        // bare origin's branches.
        using var source = TestRepo.Scenario();
        _origin = TestRepo.Clone(source.Path, bare: true);
        // Cloning the bare origin gives the clone the origin/... names that AppModel lists and
        // picks from.
        _clone = TestRepo.Clone(_origin.Path);
    }

    /// <summary>
    /// Gives a model after one comparison, run with the base and head that OpenAsync picked:
    /// origin/release and origin/main, as the first test shows.
    /// </summary>
    private async Task<AppModel> ComparedAsync()
    {
        var app = new AppModel();
        await app.OpenAsync(_clone.Path);
        await app.RunCompareAsync();
        return app;
    }

    [Fact]
    public async Task OpenListsBranchesAndPicksReleaseAndMain()
    {
        var app = new AppModel();
        // The trailing slash is given on purpose; the assertion below expects RepoPath without it.
        await app.OpenAsync(_clone.Path + "/");
        Assert.Equal((true, null, _clone.Path), (app.RepoLoaded, app.ErrorMessage, app.RepoPath));
        Assert.Contains("origin/feature/a", app.Branches);
        // origin/HEAD is a pointer to another branch, so it must not show up as a branch to
        // choose.
        Assert.DoesNotContain("origin/HEAD", app.Branches);
        Assert.Equal(("origin/release", "origin/main"), (app.BaseBranch, app.HeadBranch));
        // The count in the status line is checked against the listed branches rather than a fixed
        // number.
        Assert.Equal($"{Path.GetFileName(_clone.Path)}: {app.Branches.Count} branches.", app.StatusLine);
    }

    [Fact]
    public async Task OpenExplainsAnEmptyAMissingAndANonClonePath()
    {
        var app = new AppModel();
        // A path of blanks counts as no path and gets the "type or choose" message.
        await app.OpenAsync("  ");
        Assert.Equal("Type or choose the folder of a local git clone first.", app.ErrorMessage);
        await app.OpenAsync(Path.Combine(_home, "missing"));
        Assert.StartsWith($"The folder {Path.Combine(_home, "missing")} does not exist.", app.ErrorMessage);
        // The temp home exists but holds no .git, so this is the not-a-clone case, which is
        // reported in StatusLine.
        await app.OpenAsync(_home);
        Assert.StartsWith($"{Path.GetFileName(_home)} is not a git clone.", app.StatusLine);
        Assert.False(app.RepoLoaded);
    }

    [Fact]
    public async Task RestoreReopensTheLastClone()
    {
        // The first model's open saves RepoPath to the settings file; RestoreAsync in a fresh
        // model reads it back and reopens it.
        await new AppModel().OpenAsync(_clone.Path);
        var app = new AppModel();
        await app.RestoreAsync();
        Assert.Equal((true, _clone.Path), (app.RepoLoaded, app.RepoPath));
    }

    [Fact]
    public async Task TheSampleOpensAndEveryTabShowsSomething()
    {
        var app = new AppModel();
        await app.OpenSampleAsync();
        Assert.Equal((true, true, "Sample Repository", null), (app.RepoLoaded, app.IsSample, app.RepoName, app.ErrorMessage));
        // The sample is copied under XDG_DATA_HOME, which the constructor sent to the temp home's
        // data folder.
        Assert.True(Directory.Exists(Path.Combine(_home, "data", "HiveCompare", "Sample", ".git")));
        Assert.Equal(("origin/release", "origin/main"), (app.BaseBranch, app.HeadBranch));
        await app.RunCompareAsync();
        // Mapping null to "x" sorts the groups without a PR after the numbered ones: "101", "102",
        // "103", then the two nulls.
        Assert.Equal(["101", "102", "103", null, null], app.VisibleGroups.Select(g => g.PrNumber).OrderBy(n => n ?? "x"));
        Assert.Contains(app.VisibleFiles, f => f.WhitespaceOnly);
        Assert.Contains(app.VisibleFiles, f => f.OldPath is not null);
        Assert.Equal(["origin/main", "origin/release"], app.DirectRows.Select(c => c.Branch).Distinct().Order());
        Assert.NotEmpty(app.UniqueRows);
        // The cherry-picked Hotfix is on both branches, so it must not be counted as unique.
        Assert.DoesNotContain(app.UniqueRows, c => c.Subject.StartsWith("Hotfix"));
    }

    [Fact]
    public async Task FetchReportsWhatMovedAndKeepsTheChoice()
    {
        var app = new AppModel();
        await app.OpenAsync(_clone.Path);
        _origin.Git("branch", "hotfix/new", "main");
        // release on origin now points at main's commit, so the fetch sees one moved branch and
        // one new branch, as the status below says.
        _origin.Git("update-ref", "refs/heads/release", "main");
        await app.FetchAsync();
        Assert.Equal("Fetched: 1 updated, 1 new.", app.StatusLine);
        Assert.Contains("origin/hotfix/new", app.Branches);
        // Fetching refreshes the branch list but keeps the base and head the user chose.
        Assert.Equal(("origin/release", "origin/main"), (app.BaseBranch, app.HeadBranch));
    }

    [Fact]
    public async Task CompareFillsEveryTabAndRefusesTheSameBranchTwice()
    {
        var app = await ComparedAsync();
        Assert.Equal(["12", "13", "14", null, null], app.VisibleGroups.Select(g => g.PrNumber).OrderBy(n => n ?? "x"));
        Assert.Equal(7, app.VisibleFiles.Count);
        Assert.Equal(["Hotfix", "Direct fix", "Release notes", "Hotfix"], app.DirectRows.Select(c => c.Subject));
        Assert.Equal(4, app.UniqueRows.Count);
        // 7 file rows, one of them whitespace-only, give the 6 real changes in RealFilesText; the
        // raw 8 ahead drops to 4 unique commits.
        Assert.Equal("Done: 4 real changes to port, 6 files differ (1 whitespace-only) across 3 PRs, 4 direct.", app.StatusLine);
        Assert.Equal(("4", "3", "6", "raw 8 ahead, 2 behind"), (app.UniqueAheadText, app.PrCountText, app.RealFilesText, app.RawText));

        // Choosing the head as the base makes the next compare refuse to run and say so in
        // StatusLine.
        app.BaseBranch = app.HeadBranch;
        await app.RunCompareAsync();
        Assert.StartsWith("Source and target are the same branch.", app.StatusLine);
    }

    [Fact]
    public async Task HidingWhitespaceOnlyFilesIsRemembered()
    {
        var app = await ComparedAsync();
        var group = app.VisibleGroups.Single(g => g.PrNumber == "14");
        // Setting the flag refilters at once: style.css and the whole PR 14 group disappear, and
        // FilesForGroup returns nothing for that group.
        app.HideWhitespaceOnly = true;
        Assert.DoesNotContain(app.VisibleFiles, f => f.Path == "style.css");
        Assert.DoesNotContain(app.VisibleGroups, g => g.PrNumber == "14");
        Assert.Empty(app.FilesForGroup(group));
        // The header counts the 6 files left; the note counts the 1 file hidden.
        Assert.Equal(("Files (6)", "1 whitespace-only file(s) hidden"), (app.FilesHeader, app.FilesHiddenNote));
        // A fresh model reads the flag back from the settings file, so setting it also saved it.
        Assert.True(new AppModel().HideWhitespaceOnly);
    }

    [Fact]
    public async Task AFilesDiffAndACommitsDetailLoad()
    {
        var app = await ComparedAsync();
        // The renamed file's diff carries its old path and both branch names.
        var diff = await app.GetDiffAsync("renamed.txt");
        Assert.Equal(("old.txt", "origin/release", "origin/main"), (diff!.OldPath, diff.Base, diff.Head));
        Assert.Contains("rename from old.txt", diff.Text);
        var style = await app.GetDiffAsync("style.css");
        Assert.Contains("+    color: red;", style!.Text);
        Assert.Equal("", style.IgnoredText);

        var direct = app.DirectRows.First(c => c.Subject == "Direct fix");
        var detail = await app.GetCommitDetailAsync(direct.Sha, direct.Branch, null);
        Assert.Equal(("Direct fix", "origin/main", "direct.txt"), (detail!.Subject, detail.Branch, detail.Files.Single().Path));
        // A failed load returns null and leaves a message in ErrorMessage.
        Assert.Null(await app.GetCommitDetailAsync("no-such-commit", direct.Branch, null));
        Assert.StartsWith("The commit could not be loaded.", app.ErrorMessage);
        // The next successful diff load clears that message.
        Assert.NotNull(await app.GetDiffAsync("style.css"));
        Assert.Null(app.ErrorMessage);
        // A commit-detail failure followed by a commit-detail success must also end with no error.
        await app.GetCommitDetailAsync("no-such-commit", direct.Branch, null);
        Assert.NotNull(await app.GetCommitDetailAsync(direct.Sha, direct.Branch, null));
        Assert.Null(app.ErrorMessage);
    }

    [Fact]
    public async Task IgnoredItemsAreHiddenRememberedAndBroughtBack()
    {
        var app = await ComparedAsync();
        var release = app.DirectRows.Single(c => c.Subject == "Release notes");
        app.IgnorePr("12");
        app.IgnoreFile("direct.txt");
        // Each ignore kind is exercised: a PR number, a file path and a commit.
        app.IgnoreCommit(release.Sha);
        var r = app.FilteredResult!;
        Assert.DoesNotContain(r.FileDiffs, f => f.PrNumber == "12" || f.Path == "direct.txt");
        Assert.DoesNotContain(r.UniqueCommits, c => c.PrNumber == "12");
        Assert.DoesNotContain(r.DirectOnBase, c => c.Sha == release.Sha);
        // Entries show "PR n", the path, or the first 8 characters of the commit.
        Assert.Equal(["PR 12", "direct.txt", release.Sha[..8]], app.IgnoreEntries.Select(e => e.Display));
        // The status line adds the number of ignored entries, here 3.
        Assert.EndsWith(", 3 ignored.", app.StatusLine);

        var again = new AppModel();
        // Ignore lists are stored per repository path, so another model that opens the same clone
        // sees the same entries.
        await again.OpenAsync(_clone.Path);
        Assert.Equal(app.IgnoreEntries, again.IgnoreEntries);

        // Entry 0 is PR 12; removing it brings that PR's files back.
        app.RemoveIgnore(app.IgnoreEntries[0]);
        Assert.Contains(app.FilteredResult!.FileDiffs, f => f.PrNumber == "12");
        app.ClearIgnores();
        // Clearing every entry restores the unfiltered numbers: 7 files and 4 unique commits.
        Assert.Equal((0, 7, 4), (app.IgnoreEntries.Count, app.FilteredResult!.FileDiffs.Count, app.FilteredResult.UniqueAhead));
    }

    [Fact]
    public async Task ExportsWriteMarkdownJsonAndExcelWithoutIgnoredItems()
    {
        var app = await ComparedAsync();
        // Ignoring PR 13 before exporting lets each format show that the filtered result is what
        // gets written.
        app.IgnorePr("13");
        var md = Path.Combine(_home, "r.md");
        var json = Path.Combine(_home, "r.json");
        var xlsx = Path.Combine(_home, "r.xlsx");
        Assert.True(await app.ExportAsync(ExportKind.Markdown, md));
        Assert.True(await app.ExportAsync(ExportKind.Json, json));
        Assert.True(await app.ExportAsync(ExportKind.Excel, xlsx));
        Assert.Equal("Exported r.xlsx.", app.StatusLine);
        Assert.Contains("| PR 12 |", File.ReadAllText(md));
        Assert.DoesNotContain("PR 13", File.ReadAllText(md));
        // renamed.txt belongs to PR 13, so it must be missing from the JSON.
        Assert.DoesNotContain("renamed.txt", File.ReadAllText(json));
        using var workbook = new XLWorkbook(xlsx);
        // The last used row is the header plus one row per file left after filtering.
        Assert.Equal(app.FilteredResult!.FileDiffs.Count + 1, workbook.Worksheet("Files").LastRowUsed()!.RowNumber());
        // A target folder that does not exist makes the export return false and put a message in
        // ErrorMessage.
        Assert.False(await app.ExportAsync(ExportKind.Json, Path.Combine(_home, "missing", "r.json")));
        Assert.StartsWith("The export to r.json failed.", app.ErrorMessage);
    }

    [Fact]
    public async Task SettingsAndSampleProblemsAreReported()
    {
        var settings = Path.Combine(_home, "config", "HiveCompare", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
        // Bad JSON is read while the model is constructed, so the problem shows up in ErrorMessage
        // before any open.
        File.WriteAllText(settings, "{ not json");
        var app = new AppModel();
        Assert.Contains("settings.json could not be read", app.ErrorMessage);

        File.Delete(settings);
        // A folder placed at the settings file's path makes the save that follows an open fail.
        Directory.CreateDirectory(settings);
        await app.OpenAsync(_clone.Path);
        Assert.StartsWith("The settings could not be saved to", app.ErrorMessage);

        // A file where the HiveCompare data folder should be stops the sample from being
        // installed.
        File.WriteAllText(Path.Combine(_home, "data", "HiveCompare"), "a file where the sample's folder goes");
        var sample = new AppModel();
        await sample.OpenSampleAsync();
        Assert.StartsWith("The sample repository could not be prepared.", sample.ErrorMessage);

        // A copy cut short by an I/O error (here a dangling link) is made again on the next run.
        var bundled = Directory.CreateDirectory(Path.Combine(_home, "bundled", "objects")).Parent!.FullName;
        File.WriteAllText(Path.Combine(bundled, "HEAD"), "ref: refs/heads/main\n");
        // The symbolic link points at a file that does not exist, so copying it throws partway
        // through and leaves .git.partial behind.
        File.CreateSymbolicLink(Path.Combine(bundled, "objects", "pack"), Path.Combine(_home, "gone"));
        Assert.ThrowsAny<IOException>(() => SampleRepository.Install(bundled, Path.Combine(_home, "installed")));
        File.Delete(Path.Combine(bundled, "objects", "pack"));
        File.WriteAllText(Path.Combine(bundled, "objects", "pack"), "data");
        // The second Install deletes the leftover .git.partial, copies again and moves the
        // complete copy to .git.
        SampleRepository.Install(bundled, Path.Combine(_home, "installed"));
        Assert.True(File.Exists(Path.Combine(_home, "installed", ".git", "objects", "pack")));
    }

    /// <summary>
    /// The clones are removed before the temp home, which also holds the exports and the settings.
    /// </summary>
    public void Dispose()
    {
        _clone.Dispose();
        _origin.Dispose();
        Directory.Delete(_home, recursive: true);
    }
}
