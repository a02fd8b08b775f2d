/*
 * Holds the main window's state: the chosen git repository, its branch lists and selections, the
 * latest comparison, and the text and lists the tabs bind to. The constructor loads the shared
 * Settings object. RestoreAsync, OpenAsync and OpenSampleAsync all end in OpenCoreAsync, which
 * builds a GitRunner and GitComparer off the UI thread and then publishes them together.
 * FetchAsync, RunCompareAsync, GetDiffAsync and GetCommitDetailAsync run git work through that
 * published comparer, and FetchAsync and RunCompareAsync drop their outcome if a different
 * comparer has been published meanwhile. Setting Result rebuilds the filtered copy from the ignore
 * list, and RaiseResultDerived then notifies every property that reads it. Five busy flags serve
 * as one gate for the async entry points, and ignore-list edits and the whitespace toggle write
 * the settings back at once.
 */
using System.Collections.ObjectModel;
using Hive.Compare.Core;

namespace HiveCompare.Win.ViewModels;

/// <summary>
/// The main window's view-model.
/// </summary>
public sealed class AppModel : ObservableBase
{
    /// <summary>
    /// The one settings object for the window's lifetime. Ignore lists, the last repository path
    /// and the whitespace setting are changed in place here and written out through SaveSettings.
    /// </summary>
    private readonly Settings _settings;
    /// <summary>
    /// Bound to settings.json under a HiveCompare folder in the user's application-data folder.
    /// </summary>
    private readonly SettingsStore _store = new(SettingsFile);
    private static string SettingsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HiveCompare", "settings.json");

    /// <summary>
    /// Null until an open succeeds. Async operations capture it at the start and later compare by
    /// reference to detect that another repository was opened while they ran.
    /// </summary>
    private GitComparer? _comparer;
    /// <summary>
    /// What the path box shows. It is kept apart from RepoPath, which changes only once an open has
    /// succeeded.
    /// </summary>
    private string _repoPathInput;

    /// <summary>
    /// Refilled in place by ApplyBranches, so the same collection instance stays bound for the
    /// window's lifetime.
    /// </summary>
    public ObservableCollection<string> Branches { get; } = [];
    private string _repoPath = "";
    private bool _repoLoaded;
    private string _repoName = "";
    // Whether the loaded repository is the bundled sample.
    private bool _isSample;
    private string _baseBranch = "";
    private string _headBranch = "";
    private bool _loading;
    private bool _comparing;
    private bool _fetching;
    private bool _loadingDetail;
    private bool _exporting;
    private string _status = "";
    private string? _errorMessage;
    /// <summary>
    /// The unfiltered comparison. _filtered is derived from it and the current ignore list, and
    /// most display properties read _filtered instead.
    /// </summary>
    private GitCompareResult? _result;
    private GitCompareResult? _filtered;
    private bool _hideWhitespaceOnly;

    public AppModel()
    {
        // Load runs before any field that reads _settings is initialised from it.
        _settings = _store.Load();
        _repoPathInput = _settings.RepoPath;
        _hideWhitespaceOnly = _settings.HideWhitespaceOnly;
        // A settings file that could not be read says so on the next launch, instead of every bookmark,
        // ignore-list entry, and the hide-whitespace setting appearing to be gone.
        _errorMessage = _store.LoadProblem;
    }

    public string RepoPathInput
    {
        get => _repoPathInput;
        set => Set(ref _repoPathInput, value);
    }

    public string RepoPath
    {
        get => _repoPath;
        private set => Set(ref _repoPath, value);
    }

    public bool RepoLoaded
    {
        get => _repoLoaded;
        private set
        {
            // CanFetch, CanCompare and the empty-state hint all depend on RepoLoaded, so they are
            // re-announced only when the value really changes.
            if (Set(ref _repoLoaded, value))
            {
                Raise(nameof(ShowEmptyHint));
                RaiseCan();
            }
        }
    }

    public string RepoName
    {
        get => _repoName;
        private set => Set(ref _repoName, value);
    }

    public bool IsSample
    {
        get => _isSample;
        private set => Set(ref _isSample, value);
    }

    public string BaseBranch
    {
        get => _baseBranch;
        set
        {
            // A null from a cleared selection becomes "", so CanCompare's Length checks never meet
            // null.
            if (Set(ref _baseBranch, value ?? ""))
            {
                RaiseCan();
            }
        }
    }

    public string HeadBranch
    {
        get => _headBranch;
        set
        {
            if (Set(ref _headBranch, value ?? ""))
            {
                RaiseCan();
            }
        }
    }

    public bool Loading
    {
        get => _loading;
        private set
        {
            // Each of the five busy flags calls RaiseBusy on a real change, so Busy and every Can
            // property are re-read by bindings at the start and the end of each operation.
            if (Set(ref _loading, value))
            {
                RaiseBusy();
            }
        }
    }

    public bool Comparing
    {
        get => _comparing;
        private set
        {
            if (Set(ref _comparing, value))
            {
                RaiseBusy();
                // ResultPlaceholder's text depends on Comparing, so it is re-announced here as
                // well.
                Raise(nameof(ResultPlaceholder));
            }
        }
    }

    public bool Fetching
    {
        get => _fetching;
        private set
        {
            if (Set(ref _fetching, value))
            {
                RaiseBusy();
            }
        }
    }

    public bool LoadingDetail
    {
        get => _loadingDetail;
        private set
        {
            if (Set(ref _loadingDetail, value))
            {
                RaiseBusy();
            }
        }
    }

    public bool Exporting
    {
        get => _exporting;
        private set
        {
            if (Set(ref _exporting, value))
            {
                RaiseBusy();
            }
        }
    }

    /// <summary>
    /// Every async entry point returns early while this is true.
    /// </summary>
    public bool Busy => Loading || Comparing || Fetching || LoadingDetail || Exporting;

    public bool CanFetch => RepoLoaded && !Busy;

    /// <summary>
    /// An identical source and target still passes this check; RunCompareAsync reports that case as
    /// an error instead.
    /// </summary>
    public bool CanCompare => RepoLoaded && !Busy && BaseBranch.Length > 0 && HeadBranch.Length > 0;

    /// <summary>True when a result has been produced and no operation is running — exactly what
    /// <see cref="ExportAsync"/> will accept.</summary>
    public bool CanExport => _filtered is not null && !Busy;

    private void RaiseBusy()
    {
        Raise(nameof(Busy));
        RaiseCan();
    }

    private void RaiseCan()
    {
        Raise(nameof(CanFetch));
        Raise(nameof(CanCompare));
        Raise(nameof(CanExport));
    }

    /// <summary>The last progress message, or an empty string.</summary>
    public string Status
    {
        get => _status;
        private set
        {
            if (Set(ref _status, value))
            {
                Raise(nameof(StatusLine));
            }
        }
    }

    /// <summary>The failure to show, or null. Several independent operations write here; whichever
    /// finishes last wins, which is why each one that can succeed sets it back to null itself.</summary>
    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (Set(ref _errorMessage, value))
            {
                Raise(nameof(HasError));
                Raise(nameof(StatusLine));
            }
        }
    }

    public bool HasError => _errorMessage is not null;

    /// <summary>
    /// An error takes priority over progress text. For example, after a failed fetch the error
    /// hides Status until an operation sets ErrorMessage back to null.
    /// </summary>
    public string StatusLine => _errorMessage ?? _status;

    public bool ShowEmptyHint => !RepoLoaded;

    public string ResultPlaceholder
        => Comparing ? "Comparing…" : "Choose a source and a target branch, then click Compare.";

    public GitCompareResult? Result
    {
        get => _result;
        private set
        {
            // Assigning the same instance again does nothing, which skips a refilter and a full
            // round of notifications.
            if (!Set(ref _result, value))
            {
                return;
            }

            // The refilter must run before the notifications, because every derived property reads
            // _filtered.
            RecomputeFiltered();
            RaiseResultDerived();
        }
    }

    /// <summary>
    /// Everything the tabs show: the result with the persisted ignore list applied.
    /// Null until a comparison has run.
    /// </summary>
    public GitCompareResult? FilteredResult => _filtered;

    /// <summary>
    /// Builds a fresh IgnoreList from the loaded repository's persisted entries each time, so edits
    /// to the ignore list take effect on the next call.
    /// </summary>
    private void RecomputeFiltered()
        => _filtered = _result is null ? null : IgnoreFilter.Apply(_result, BuildIgnoreList());

    public bool HasResult => Result is not null;

    public bool HideWhitespaceOnly
    {
        get => _hideWhitespaceOnly;
        set
        {
            if (!Set(ref _hideWhitespaceOnly, value))
            {
                return;
            }

            // The window remembers the setting between runs, like the bookmarks and ignore list.
            _settings.HideWhitespaceOnly = value;
            SaveSettings();
            // Hiding whitespace-only files does not change _filtered. Only the visible lists and
            // the headers read this flag, so re-announcing them is enough.
            RaiseResultDerived();
        }
    }

    /// <summary>
    /// Lists every property that reads _filtered, HideWhitespaceOnly or the ignore list. A new
    /// property of that kind must be added here or its binding shows stale values.
    /// </summary>
    private void RaiseResultDerived()
    {
        Raise(nameof(HasResult));
        Raise(nameof(VisibleGroups));
        Raise(nameof(VisibleFiles));
        Raise(nameof(DirectRows));
        Raise(nameof(UniqueRows));
        Raise(nameof(ByPrHeader));
        Raise(nameof(FilesHeader));
        Raise(nameof(DirectHeader));
        Raise(nameof(UniqueHeader));
        Raise(nameof(UniqueAheadText));
        Raise(nameof(PrCountText));
        Raise(nameof(RealFilesText));
        Raise(nameof(DirectCountText));
        Raise(nameof(DirectCountIsWarn));
        Raise(nameof(WsOnlyNote));
        Raise(nameof(RawText));
        Raise(nameof(FilesHiddenNote));
        Raise(nameof(UniqueTruncatedNote));
        Raise(nameof(HasIgnores));
        Raise(nameof(IgnoredNote));
        Raise(nameof(IgnoreEntries));
        Raise(nameof(CanExport));
    }

    /// <summary>
    /// With hiding on, any PR group whose FileCount is zero is dropped.
    /// </summary>
    public IReadOnlyList<GitPRGroup> VisibleGroups
        => _filtered is not { } r ? []
            : HideWhitespaceOnly ? r.PrGroups.Where(g => g.FileCount > 0).ToArray()
            : r.PrGroups;

    public IReadOnlyList<GitFileDiff> VisibleFiles
        => _filtered is not { } r ? []
            : HideWhitespaceOnly ? r.FileDiffs.Where(f => !f.WhitespaceOnly).ToArray()
            : r.FileDiffs;

    public IReadOnlyList<GitDirectCommit> DirectRows
    {
        get
        {
            if (_filtered is not { } r)
            {
                return [];
            }

            // Head-side direct commits come first and base-side ones after, in one array sized to
            // their sum.
            var rows = new GitDirectCommit[r.DirectOnHead.Count + r.DirectOnBase.Count];
            var i = 0;
            foreach (var row in r.DirectOnHead)
            {
                rows[i++] = row;
            }

            foreach (var row in r.DirectOnBase)
            {
                rows[i++] = row;
            }

            return rows;
        }
    }

    public IReadOnlyList<GitUniqueCommit> UniqueRows => _filtered?.UniqueCommits ?? [];

    public string ByPrHeader => $"By PR ({VisibleGroups.Count})";

    /// <summary>
    /// With hiding on, the count comes from RealFileCount rather than from counting VisibleFiles.
    /// </summary>
    public string FilesHeader => _filtered is { } r
        ? $"Files ({(HideWhitespaceOnly ? r.RealFileCount : r.FileDiffs.Count)})"
        : "Files";

    public string DirectHeader => _filtered is { } r
        ? $"Direct ({r.DirectOnHead.Count + r.DirectOnBase.Count})"
        : "Direct commits";

    public string UniqueHeader => _filtered is { } r ? $"Unique commits ({r.UniqueAhead})" : "Unique commits";

    public string UniqueAheadText => _filtered?.UniqueAhead.ToString() ?? "0";

    public string PrCountText => _filtered?.PrCount.ToString() ?? "0";

    public string RealFilesText => _filtered?.RealFileCount.ToString() ?? "0";

    public string DirectCountText => _filtered is { } r
        ? (r.DirectOnHead.Count + r.DirectOnBase.Count).ToString() : "0";

    /// <summary>
    /// True when either side has at least one direct commit.
    /// </summary>
    public bool DirectCountIsWarn => _filtered is { } r && r.DirectOnHead.Count + r.DirectOnBase.Count > 0;

    public string WsOnlyNote => _filtered is { } r && r.WhitespaceOnlyFileCount > 0
        ? $"{r.WhitespaceOnlyFileCount} whitespace-only" : "";

    public string RawText => _filtered is { } r ? $"raw {r.AheadRaw} ahead, {r.BehindRaw} behind" : "";

    public string FilesHiddenNote
    {
        get
        {
            if (_filtered is not { } r)
            {
                return "";
            }

            // This is zero while hiding is off, because VisibleFiles is then FileDiffs itself.
            // With 12 diffs of which 3 are whitespace-only and hiding on, it gives "3
            // whitespace-only file(s) hidden".
            var hidden = r.FileDiffs.Count - VisibleFiles.Count;
            return hidden > 0 ? $"{hidden} whitespace-only file(s) hidden" : "";
        }
    }

    /// <summary>
    /// Appears only when fewer commits are listed than counted. With 500 ahead and 200 listed, it
    /// reads "Showing the first 200 of 500 unique commits."
    /// </summary>
    public string UniqueTruncatedNote => _filtered is { } r && r.UniqueAhead > r.UniqueCommits.Count
        ? $"Showing the first {r.UniqueCommits.Count} of {r.UniqueAhead} unique commits." : "";

    // --- Ignore list ---------------------------------------------------------

    /// <summary>The persisted skip-list for the loaded repository.</summary>
    private RepoIgnores CurrentIgnores => _settings.IgnoresFor(RepoPath);

    /// <summary>
    /// Copies the current repository's three lists into the shape IgnoreFilter.Apply takes.
    /// </summary>
    private IgnoreList BuildIgnoreList()
    {
        var ig = CurrentIgnores;
        return new IgnoreList(ig.Files, ig.Prs, ig.Commits);
    }

    /// <summary>
    /// Requires a loaded repository, so no count is shown while RepoPath is still empty.
    /// </summary>
    public bool HasIgnores => RepoLoaded && IgnoredCount > 0;

    /// <summary>
    /// The sum of the file, PR and commit entries of the current repository.
    /// </summary>
    private int IgnoredCount => CurrentIgnores.Files.Count + CurrentIgnores.Prs.Count + CurrentIgnores.Commits.Count;

    /// <summary>The footer line; empty when nothing is ignored, so the binding stays invisible.</summary>
    public string IgnoredNote => HasIgnores ? $"{IgnoredCount} ignored" : "";

    /// <summary>
    /// Every skip-list entry, PRs first, for the manager list.
    /// </summary>
    public IReadOnlyList<IgnoreEntry> IgnoreEntries
    {
        get
        {
            // With no repository there is nothing to manage, even if entries exist for another
            // path.
            if (!RepoLoaded)
            {
                return [];
            }

            var ig = CurrentIgnores;
            var rows = new List<IgnoreEntry>();
            // PRs are ordered by their numeric value, highest first. A value that is not an
            // integer ranks as 0, so "12", "7" and "x" list as 12, 7, x.
            rows.AddRange(
                from p in ig.Prs
                orderby int.TryParse(p, out var n) ? n : 0 descending
                select new IgnoreEntry("PR", p, $"PR {p}")
            );
            // Files, and commits below, use ordinal order, so the sort does not change with the
            // culture.
            rows.AddRange(
                ig.Files.Order(StringComparer.Ordinal).Select(f => new IgnoreEntry("File", f, f))
            );
            // The label shows the first eight characters of the key; a shorter key is shown whole.
            rows.AddRange(
                ig.Commits.Order(StringComparer.Ordinal)
                    .Select(c => new IgnoreEntry("Commit", c, c[..Math.Min(8, c.Length)]))
            );
            return rows;
        }
    }

    /// <summary>An ignore-all on a file path.</summary>
    public void IgnoreFile(string path) => AddIgnore(CurrentIgnores.Files, path);

    /// <summary>An ignore-all on a PR row.</summary>
    public void IgnorePr(string? prNumber)
    {
        // A row without a PR number gives nothing to ignore, so null or empty is skipped.
        if (!string.IsNullOrEmpty(prNumber))
        {
            AddIgnore(CurrentIgnores.Prs, prNumber);
        }
    }

    /// <summary>An ignore-all on a commit row, keyed by its commit key.</summary>
    public void IgnoreCommit(string sha)
    {
        // An empty key from CommitKey adds nothing and saves nothing.
        var key = IgnoreList.CommitKey(sha);
        if (key.Length > 0)
        {
            AddIgnore(CurrentIgnores.Commits, key);
        }
    }

    /// <summary>
    /// Does nothing before a repository is open. A duplicate value is not added again, but
    /// IgnoresChanged still runs, so the settings are saved and the result refiltered either way.
    /// </summary>
    private void AddIgnore(List<string> bucket, string value)
    {
        if (!RepoLoaded)
        {
            return;
        }

        if (!bucket.Contains(value))
        {
            bucket.Add(value);
        }

        IgnoresChanged();
    }

    /// <summary>
    /// Any kind other than "PR" or "Commit" is taken as a file, which covers the three kinds
    /// IgnoreEntries produces.
    /// </summary>
    public void RemoveIgnore(IgnoreEntry entry)
    {
        var ig = CurrentIgnores;
        var list = entry.Kind == "PR" ? ig.Prs
            : entry.Kind == "Commit" ? ig.Commits : ig.Files;
        list.Remove(entry.Value);
        IgnoresChanged();
    }

    public void ClearIgnores()
    {
        // Clears only the loaded repository's entries; other repositories' lists in the settings
        // are left alone.
        var ig = CurrentIgnores;
        ig.Files.Clear();
        ig.Prs.Clear();
        ig.Commits.Clear();
        IgnoresChanged();
    }

    /// <summary>Persist the skip-list, refilter, and restate the footer.</summary>
    private void IgnoresChanged()
    {
        // Saves first, then refilters, then notifies. Status is rebuilt last so its ignored count
        // matches the footer.
        SaveSettings();
        RecomputeFiltered();
        RaiseResultDerived();
        if (_filtered is not null)
        {
            Status = DoneStatus(_filtered);
        }
    }

    /// <summary>
    /// Persist the settings, surfacing a write failure. Settings are a convenience: a locked or full disk
    /// must not fail the comparison itself.
    /// </summary>
    private void SaveSettings()
    {
        // Save returns a problem text or null. Null leaves ErrorMessage as it is, so a good save
        // does not clear an earlier error.
        var problem = _store.Save(_settings);
        if (problem is not null)
        {
            ErrorMessage = problem;
        }
    }

    // --- By PR tab -----------------------------------------------------------

    /// <summary>Files for a PR row, honouring the whitespace-only setting.</summary>
    public IReadOnlyList<PrFileEntry> FilesForGroup(GitPRGroup? group)
    {
        if (group is null)
        {
            return [];
        }

        // Each file's whitespace flag is looked up through the group, both for filtering and for
        // the entry's marker.
        var paths = HideWhitespaceOnly
            ? group.Files.Where(f => !group.IsWhitespaceOnly(f))
            : group.Files;
        return paths.Select(f => new PrFileEntry(f, group.IsWhitespaceOnly(f))).ToArray();
    }

    // --- Repository ------------------------------------------------------------

    /// <summary>Open the last repository on launch, if there was one; silent when there was none.</summary>
    public async Task RestoreAsync()
    {
        var last = _settings.RepoPath;
        // Skips when a repository is already open or an operation is running, so a late restore
        // cannot replace the reviewer's own choice.
        if (string.IsNullOrWhiteSpace(last) || RepoLoaded || Busy)
        {
            return;
        }

        if (!Directory.Exists(last))
        {
            // A repository on a disk that is not connected (or a moved folder) would otherwise restore
            // as a silent empty state, with no explanation.
            if (ErrorMessage is null)
            {
                // Written only when no error is set yet, so a settings-load problem from the
                // constructor is not overwritten.
                ErrorMessage = $"Hive Compare could not find the repository you opened last ({last}). " +
                               "Its disk may be disconnected, or the folder was moved or deleted. " +
                               "Connect the disk, or choose the clone again with File > Open Repository.";
            }

            return;
        }

        try
        {
            // A folder that exists but is not a repository restores silently. OpenAsync, by
            // contrast, reports that case.
            if (!await Task.Run(new GitRunner(last).IsRepo))
            {
                return;
            }
        }
        catch (GitNotFoundException ex)
        {
            ErrorMessage = ex.Message;
            return;
        }

        // Goes through OpenAsync, which sets Loading and normalizes the path again.
        await OpenAsync(last);
    }

    /// <summary>Validate the given folder off the UI thread and open it.</summary>
    public async Task OpenAsync(string input)
    {
        if (Busy)
        {
            return;
        }

        // Returns null only for empty or whitespace input.
        var path = NormalizePath(input);
        if (path is null)
        {
            ErrorMessage = "Type or choose the folder of a local git clone first.";
            return;
        }

        // Loading is set here rather than in OpenCoreAsync, so OpenSampleAsync can hold it across
        // both the install and the open.
        Loading = true;
        try
        {
            await OpenCoreAsync(path);
        }
        finally
        {
            Loading = false;
        }
    }

    public async Task OpenSampleAsync()
    {
        if (Busy)
        {
            return;
        }

        Loading = true;
        ErrorMessage = null;
        Status = "Opening the sample repository…";
        try
        {
            string path;
            try
            {
                // First run copies it into place - do that off the UI thread.
                path = await Task.Run(() => SampleRepository.Install(
                    SampleRepository.BundledGitFolder,
                    SampleRepository.DefaultFolder));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Clears the progress text so no stale "Opening…" line returns once the error is
                // cleared.
                Status = "";
                ErrorMessage = $"The sample repository could not be prepared. {Describe(ex)}";
                return;
            }

            await OpenCoreAsync(path);
        }
        finally
        {
            Loading = false;
        }
    }

    /// <summary>
    /// Callers set Loading around this method. It reports every failure through ErrorMessage and
    /// only lets GitException be caught here.
    /// </summary>
    private async Task OpenCoreAsync(string path)
    {
        ErrorMessage = null;
        var sample = SampleRepository.IsSample(path, SampleRepository.DefaultFolder);
        // Trailing separators are trimmed first, because GetFileName of "C:\src\app\" would be
        // empty; trimmed, it gives "app".
        var name = sample ? "Sample Repository" : Path.GetFileName(path.TrimEnd('\\', '/'));
        Status = sample ? "Opening the sample repository…" : $"Opening {name}…";
        if (!Directory.Exists(path))
        {
            ErrorMessage = $"The folder {path} does not exist. " +
                           "Check the path, or choose the clone with File > Open Repository.";
            // On failure the status goes back to describing the repository still open, or to empty
            // if none is.
            Status = RepoLoaded ? $"{RepoName}: {Branches.Count} branches." : "";
            return;
        }

        try
        {
            var runner = new GitRunner(path);
            // The check and the git calls below run on the thread pool; only the assignments after
            // them touch bound state.
            if (!await Task.Run(runner.IsRepo))
            {
                ErrorMessage =
                    $"{name} is not a git clone. " +
                    "Choose the top folder of a clone, the one that contains the .git folder.";
                Status = RepoLoaded ? $"{RepoName}: {Branches.Count} branches." : "";
                return;
            }

            var comparer = new GitComparer(runner);
            var branches = await Task.Run(comparer.Branches);
            var repoName = sample ? "Sample Repository" : await Task.Run(comparer.RepoName);
            // Published only once the off-thread work has succeeded: until then a Compare or a Close
            // would run against the repository that is still open while the branch lists describe the
            // new one.
            _comparer = comparer;
            RepoPath = path;
            RepoPathInput = path;
            IsSample = sample;
            RepoName = repoName;
            // The old comparison belongs to the previous repository. Assigning null also sets
            // _filtered to null through the setter.
            Result = null;
            // Runs before RepoLoaded becomes true, so CanCompare is first raised with the new
            // branch choices already in place.
            ApplyBranches(branches, resetSelection: true);
            RepoLoaded = true;
            // Writes the settings only when the path changes, so reopening the same repository at
            // launch does not rewrite the file.
            if (_settings.RepoPath != path)
            {
                _settings.RepoPath = path;
                SaveSettings();
            }

            Status = $"{repoName}: {branches.Length} branches.";
            // Needed even when Result was already null and its setter raised nothing, because
            // HasIgnores and IgnoreEntries depend on the new RepoPath and RepoLoaded.
            RaiseResultDerived();
        }
        catch (GitException ex)
        {
            // A GitNotFoundException's message is shown as it is; other git failures are prefixed
            // with the folder name.
            ErrorMessage = ex is GitNotFoundException nf
                ? nf.Message
                : $"{name} could not be opened. {Describe(ex)}";
            Status = RepoLoaded ? $"{RepoName}: {Branches.Count} branches." : "";
        }
    }

    /// <param name="resetSelection">
    /// True on opening a repository — every previous choice was about the repository that has just been
    /// replaced. False after a fetch, which keeps the branches the reviewer had chosen while they still exist.
    /// </param>
    private void ApplyBranches(string[] branches, bool resetSelection)
    {
        // The previous choices are captured before Clear empties the list.
        var previousBase = BaseBranch;
        var previousHead = HeadBranch;
        Branches.Clear();
        foreach (var b in branches)
        {
            Branches.Add(b);
        }

        // The order for the base is: the previous choice (after a fetch only), then
        // origin/release, then any branch ending in "/release", then the first branch, then "".
        // For example, ["origin/dev", "upstream/release"] gives upstream/release.
        BaseBranch = !resetSelection && branches.Contains(previousBase)
            ? previousBase
            : branches.FirstOrDefault(b => b == "origin/release") ??
              branches.FirstOrDefault(b => b.EndsWith("/release", StringComparison.Ordinal)) ??
              branches.FirstOrDefault() ??
              "";
        // The head prefers main in the same way, then any branch other than the base just chosen.
        // With the list above and base upstream/release, the head becomes origin/dev.
        HeadBranch = !resetSelection && branches.Contains(previousHead)
            ? previousHead
            : branches.FirstOrDefault(b => b == "origin/main") ??
              branches.FirstOrDefault(b => b.EndsWith("/main", StringComparison.Ordinal)) ??
              branches.FirstOrDefault(b => b != BaseBranch) ??
              branches.FirstOrDefault() ??
              "";
    }

    // --- Fetch -----------------------------------------------------------------

    public async Task FetchAsync()
    {
        if (!CanFetch || _comparer is not { } comparer)
        {
            return;
        }

        Fetching = true;
        ErrorMessage = null;
        Status = "Fetching…";
        try
        {
            // The branch list is read again after the fetch, so new remote branches appear.
            var summary = await Task.Run(comparer.Fetch);
            var branches = await Task.Run(comparer.Branches);
            // A fetch started against one repository can finish after Open/Close has swapped it out;
            // its branch lists and "Fetched" summary must not be applied to the repository now loaded.
            if (!ReferenceEquals(comparer, _comparer))
            {
                return;
            }

            // Keeps the current choices where they still exist after the fetch.
            ApplyBranches(branches, resetSelection: false);
            Status = summary.Describe();
        }
        catch (GitException ex)
        {
            Status = "";
            // The hint is appended to the same string, so it clears together with the error.
            ErrorMessage = $"The fetch failed. {Describe(ex)}{FetchHint(ex.Message)}";
        }
        finally
        {
            Fetching = false;
        }
    }

    /// <summary>
    /// A short next step appended to a fetch failure, baked into the one <see cref="ErrorMessage"/> string
    /// instead of a separate line so it cannot be orphaned underneath a different status later.
    /// </summary>
    private static string FetchHint(string message)
    {
        // Matching is on case-insensitive substrings, and the sign-in checks run first. "unable to
        // access … returned error: 403" therefore gets the sign-in hint, not the network one.
        var lower = message.ToLowerInvariant();
        if (lower.Contains("authentication") || lower.Contains("could not read username")
            || lower.Contains("terminal prompts disabled") || lower.Contains("403") || lower.Contains("401"))
        {
            return " Sign in to the remote with Git for Windows (run git fetch once in a terminal in this folder), " +
                   "then fetch again.";
        }

        if (lower.Contains("could not resolve host") || lower.Contains("unable to access")
            || lower.Contains("timed out"))
        {
            return " Check the network connection and the VPN, then fetch again.";
        }

        return "";
    }

    // --- Comparing -------------------------------------------------------------

    public async Task RunCompareAsync()
    {
        if (!CanCompare || _comparer is not { } comparer)
        {
            return;
        }

        // Checked here rather than in CanCompare, so the reviewer gets an explanation instead of a
        // disabled button.
        if (BaseBranch == HeadBranch)
        {
            ErrorMessage = "Source and target are the same branch. Choose two different branches to compare.";
            return;
        }

        Comparing = true;
        ErrorMessage = null;
        // The branches are captured before the await, so the status text and the compare use the
        // choices made at the click.
        var baseBranch = BaseBranch;
        var headBranch = HeadBranch;
        Status = $"Comparing {headBranch} with {baseBranch}…";
        try
        {
            var result = await Task.Run(() => comparer.Compare(baseBranch, headBranch));
            // Open/Close swapped the repository while this compare ran; committing it would leave the
            // old repository's results on view with the new one's RepoName and branch lists.
            if (!ReferenceEquals(comparer, _comparer))
            {
                return;
            }

            Result = result;
            // Reports the filtered counts, falling back to the raw result only if no filtered one
            // exists.
            Status = DoneStatus(_filtered ?? result);
        }
        catch (GitException ex)
        {
            ErrorMessage = ex is GitNotFoundException nf
                ? nf.Message
                : $"The comparison failed. {Describe(ex)}";
            Status = "";
        }
        finally
        {
            Comparing = false;
        }
    }

    private string DoneStatus(GitCompareResult r)
    {
        // For example, 14 unique ahead, 30 real files with 2 whitespace-only, 5 PRs, 1 direct and
        // 3 ignored read "Done: 14 real changes to port, 30 files differ (2 whitespace-only)
        // across 5 PRs, 1 direct, 3 ignored."
        var ws = r.WhitespaceOnlyFileCount > 0 ? $" ({r.WhitespaceOnlyFileCount} whitespace-only)" : "";
        var ig = HasIgnores ? $", {IgnoredCount} ignored" : "";
        return $"Done: {r.UniqueAhead} real changes to port, {r.RealFileCount} files differ{ws} " +
               $"across {r.PrCount} PRs, {r.DirectOnHead.Count + r.DirectOnBase.Count} direct{ig}.";
    }

    /// <summary>The diff's "before" side is the row's Old path, if it has one.</summary>
    public string? OldPathFor(string path)
        => _result?.FileDiffs.FirstOrDefault(f => f.Path == path)?.OldPath;

    /// <summary>The diff for a clicked row, or null if none could be produced.</summary>
    public async Task<DiffPayload?> GetDiffAsync(string path)
    {
        // Requires a comparison, since the diff is taken between that comparison's branches.
        if (Busy || _comparer is not { } comparer || Result is not { } result)
        {
            return null;
        }

        LoadingDetail = true;
        ErrorMessage = null;
        try
        {
            // Uses the branches stored in the result, not the current selection, so the diff
            // matches what the tabs show even after the selection changes.
            var baseBranch = result.Base;
            var headBranch = result.Head;
            var oldPath = OldPathFor(path);
            // Two diffs are taken one after the other; the second passes true and is kept as
            // realOnly.
            var full = await Task.Run(() => comparer.FileDiff(baseBranch, headBranch, path, false, oldPath));
            var realOnly = await Task.Run(() => comparer.FileDiff(baseBranch, headBranch, path, true, oldPath));
            return new DiffPayload(path, oldPath, baseBranch, headBranch, full, realOnly);
        }
        catch (GitException ex)
        {
            ErrorMessage = $"The diff could not be loaded. {Describe(ex)}";
            return null;
        }
        finally
        {
            LoadingDetail = false;
        }
    }

    public async Task<CommitDetail?> GetCommitDetailAsync(string reference, string? branch, string? prNumber)
    {
        if (Busy || _comparer is not { } comparer)
        {
            return null;
        }

        LoadingDetail = true;
        ErrorMessage = null;
        try
        {
            // Any exception other than GitException reaches the caller.
            return await Task.Run(() => comparer.GetCommitDetail(reference, branch, prNumber));
        }
        catch (GitException ex)
        {
            ErrorMessage = $"The commit could not be loaded. {Describe(ex)}";
            return null;
        }
        finally
        {
            LoadingDetail = false;
        }
    }

    // --- Export ----------------------------------------------------------------

    /// <summary>Build and write the export off the UI thread. True on success; a failure is already in
    /// <see cref="ErrorMessage"/>.</summary>
    public async Task<bool> ExportAsync(ExportKind kind, string path)
    {
        // Exports the filtered result, so the report leaves out the same ignored items the tabs
        // do.
        if (_filtered is not { } result || Busy)
        {
            return false;
        }

        Exporting = true;
        ErrorMessage = null;
        var file = Path.GetFileName(path);
        try
        {
            await Task.Run(() =>
            {
                // Markdown and Json are written as UTF-8 text; any other kind is built as an Excel
                // workbook.
                var bytes = kind switch
                {
                    ExportKind.Markdown => System.Text.Encoding.UTF8.GetBytes(ReportExporter.Markdown(result)),
                    ExportKind.Json => System.Text.Encoding.UTF8.GetBytes(ReportExporter.Json(result)),
                    _ => ExcelExporter.Build(result),
                };
                File.WriteAllBytes(path, bytes);
            });
            Status = $"Exported {file}.";
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorMessage = $"The export to {file} failed. {Describe(ex)}";
            return false;
        }
        finally
        {
            Exporting = false;
        }
    }

    public string DefaultExportName(string ext)
    {
        // Keeps the part after the last "/", so "origin/main" becomes "main".
        static string Short(string s) => s.Split('/').Last();
        var baseName = Result is null
            ? "compare"
            : $"{Result.RepoName}_{Short(Result.Head)}_vs_{Short(Result.Base)}";
        var invalid = Path.GetInvalidFileNameChars();
        // Characters invalid in file names become "_", and leading or trailing spaces and dots are
        // removed. Repository "hive", head "origin/main", base "origin/release" and ext "xlsx"
        // give "hive_main_vs_release.xlsx".
        var clean = new string(baseName.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim(' ', '.');
        return $"{(clean.Length == 0 ? "compare" : clean)}.{ext}";
    }

    // --- Helpers ---------------------------------------------------------------

    /// <summary>
    /// Trimmed, "~"-expanded, full path — or null for empty/whitespace input. A drive root keeps its
    /// trailing separator ("C:\"): normalizing that to "C:" would turn it into a drive-relative path.
    /// </summary>
    private static string? NormalizePath(string? input)
    {
        // Strips whitespace, then surrounding quotes, then the whitespace that was inside the
        // quotes.
        var path = (input ?? "").Trim().Trim('"').Trim();
        if (path.Length == 0)
        {
            return null;
        }

        // "~" is expanded only alone or before a separator: "~/src/app" becomes the profile folder
        // plus "/src/app", while "~x" is left as it is.
        if (path is "~" || path.StartsWith("~\\", StringComparison.Ordinal) || path.StartsWith("~/", StringComparison.Ordinal))
        {
            path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path[1..];
        }

        try
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full) ?? "";
            // "C:\repo\" becomes "C:\repo", while "C:\" stays as it is because it is no longer
            // than its root.
            return full.Length > root.Length ? full.TrimEnd('\\', '/') : full;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // An unparsable path is returned trimmed, and OpenCoreAsync's Directory.Exists check
            // then reports it as missing.
            return path;
        }
    }

    /// <summary>The exception's message, redacted and phrased as a sentence.</summary>
    private static string Describe(Exception e)
        => GitErrorText.Sentence(Redaction.Redact(e.Message));
}
