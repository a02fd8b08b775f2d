/*
 * Connects the toolbar, menus and keyboard to one AppModel, which is also the window's
 * DataContext, and turns selections in the results grids into diff, commit-detail and ignore
 * requests on that model. The constructor registers each routed command once, with a can-execute
 * predicate read from model flags. When the model raises PropertyChanged for those flags, the
 * window asks WPF to requery, so buttons and shortcuts enable and disable. Double-click or Return
 * on a row asks the model for data and opens a modal DiffWindow or CommitDetailWindow owned by
 * this window. Exports choose a target in a save dialog, pass the kind and path to the model, and
 * show its ErrorMessage if the export reports failure.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Hive.Compare.Core;
using HiveCompare.Win.ViewModels;

namespace HiveCompare.Win.Views;

/// <summary>
/// Main window: a toolbar for choosing the repository and running the
/// comparison, above the results tabs (PR groups, file commits, direct
/// commits, unique commits).
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Opened in the browser by the Help ▸ Support menu item.</summary>
    private const string SupportUrl = "https://fenrerel.example/en/contact";

    // ---- commands --------------------------------------------------------

    public static readonly RoutedUICommand OpenRepositoryCommand = new("Open Repository", nameof(OpenRepositoryCommand), typeof(MainWindow));
    public static readonly RoutedUICommand OpenSampleCommand = new("Open Sample Repository", nameof(OpenSampleCommand), typeof(MainWindow));
    public static readonly RoutedUICommand FetchCommand = new("Fetch", nameof(FetchCommand), typeof(MainWindow));
    public static readonly RoutedUICommand CompareCommand = new("Compare", nameof(CompareCommand), typeof(MainWindow));
    public static readonly RoutedUICommand ShowIgnoredCommand = new("Ignored Items", nameof(ShowIgnoredCommand), typeof(MainWindow));
    public static readonly RoutedUICommand ExportMarkdownCommand = new("Export Markdown", nameof(ExportMarkdownCommand), typeof(MainWindow));
    public static readonly RoutedUICommand ExportJsonCommand = new("Export JSON", nameof(ExportJsonCommand), typeof(MainWindow));
    public static readonly RoutedUICommand ExportExcelCommand = new("Export to Excel", nameof(ExportExcelCommand), typeof(MainWindow));

    /// <summary>
    /// Created with the window and never replaced, so the PropertyChanged subscription made in the
    /// constructor stays on the same instance that the bindings use through DataContext.
    /// </summary>
    private readonly AppModel _vm = new();

    public MainWindow()
    {
        InitializeComponent();
        // Set right after InitializeComponent so the bindings built from XAML resolve against the
        // model.
        DataContext = _vm;

        // The execute delegates are plain Actions, so each async lambda returns to the command
        // system at its first await and finishes later on the UI thread; the Busy and Can* flags
        // are what keep a second run from starting meanwhile.
        Bind(OpenRepositoryCommand,
            async () => await ChooseRepoAsync(),
            () => !_vm.Busy);
        Bind(OpenSampleCommand, async () => await _vm.OpenSampleAsync(), () => !_vm.Busy);
        Bind(FetchCommand, async () => await _vm.FetchAsync(), () => _vm.CanFetch);
        Bind(CompareCommand, async () => await _vm.RunCompareAsync(), () => _vm.CanCompare);
        Bind(ShowIgnoredCommand, ShowIgnored, () => _vm.RepoLoaded);
        Bind(ExportMarkdownCommand, async () => await ExportAsync(ExportKind.Markdown), () => _vm.CanExport);
        Bind(ExportJsonCommand, async () => await ExportAsync(ExportKind.Json), () => _vm.CanExport);
        Bind(ExportExcelCommand, async () => await ExportAsync(ExportKind.Excel), () => _vm.CanExport);

        // The saved state is restored after the window has loaded, not in the constructor, so the
        // window exists before the model starts filling it.
        Loaded += async (_, _) => await _vm.RestoreAsync();
        _vm.PropertyChanged += Vm_PropertyChanged;
    }

    /// Binds a RoutedUICommand at window scope; both handlers mark the
    /// routed event as handled.
    private void Bind(RoutedUICommand command, Action execute, Func<bool> canExecute)
    {
        // Marking both events handled stops the routed command events at the window instead of
        // letting them travel further up the element tree.
        CommandBindings.Add(new CommandBinding(
            command,
            (_, e) => { e.Handled = true; execute(); },
            (_, e) => { e.CanExecute = canExecute(); e.Handled = true; }));
    }

    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The files pane is filled in code rather than through bindings, so it has to be rebuilt
        // by hand whenever the model replaces the visible groups.
        if (e.PropertyName == nameof(AppModel.VisibleGroups))
            RefreshPrFilesPane();

        if (e.PropertyName is nameof(AppModel.Busy)
            or nameof(AppModel.CanCompare)
            or nameof(AppModel.CanExport)
            or nameof(AppModel.RepoLoaded))
        {
            // CommandManager requeries on its own only after input or focus changes, not when
            // async model work changes a flag, so the requery is forced here for the flags the
            // predicates read.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    // ---- keyboard --------------------------------------------------------

    /// Window-level shortcuts: Ctrl+O opens a repository, Ctrl+R compares,
    /// Ctrl+Shift+F fetches and Ctrl+E exports Markdown. A recognised
    /// shortcut is always marked handled; its command only runs when it
    /// can execute.
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey; unwrapping
        // it lets the switch see the letter itself.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Modifiers are compared with ==, so extra or missing keys fail the match: Ctrl+Shift+O
        // and plain Ctrl+F map to nothing and reach the focused control untouched.
        var cmd = key switch
        {
            Key.O when Keyboard.Modifiers == ModifierKeys.Control => OpenRepositoryCommand,
            Key.R when Keyboard.Modifiers == ModifierKeys.Control => CompareCommand,
            Key.F when Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) => FetchCommand,
            Key.E when Keyboard.Modifiers == ModifierKeys.Control => ExportMarkdownCommand,
            _ => null,
        };
        if (cmd is null) return;
        e.Handled = true;
        // Going through the routed command reaches the CommandBinding added in Bind, so a shortcut
        // runs exactly the handler and predicate of its toolbar button; Ctrl+R while comparing is
        // impossible is still swallowed.
        if (cmd.CanExecute(null, this)) cmd.Execute(null, this);
    }

    private async void RepoPath_KeyDown(object sender, KeyEventArgs e)
    {
        // Return in the path box opens the typed text, the same input Open_Click uses.
        if (e.Key == Key.Return)
            await _vm.OpenAsync(_vm.RepoPathInput);
    }

    // ---- data entry ------------------------------------------------------

    private async Task ChooseRepoAsync()
    {
        var dialog = new OpenFolderDialog { Title = "Choose the folder of a local git clone" };
        // Only a loaded, non-sample repository seeds the dialog with its parent folder; otherwise
        // the dialog starts where it chooses.
        if (_vm.RepoLoaded && !_vm.IsSample)
        {
            var parent = Directory.GetParent(_vm.RepoPath);
            // GetParent returns null for a drive root, which leaves the initial folder unset.
            if (parent is not null) dialog.InitialDirectory = parent.FullName;
        }
        // ShowDialog returns bool?; cancelling or closing the dialog gives false, and nothing is
        // opened.
        if (dialog.ShowDialog(this) == true)
            await _vm.OpenAsync(dialog.FolderName);
    }

    // ---- menus -----------------------------------------------------------

    private async void Open_Click(object sender, RoutedEventArgs e) =>
        await _vm.OpenAsync(_vm.RepoPathInput);

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void Support_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute is what makes Windows hand the URL to the
            // default browser association instead of looking for an
            // executable of that name.
            Process.Start(new ProcessStartInfo(SupportUrl) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception
                                 or InvalidOperationException)
        {
            // The message names the URL so it can be opened by hand; the trailing period is
            // trimmed so it does not end up doubled inside the parentheses.
            MessageBox.Show(this,
                $"Windows could not open the browser ({ex.Message.TrimEnd('.')}). " +
                $"Open {SupportUrl} yourself to reach Fenrerel.",
                "Hive Compare", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        // ToString(3) stops at the build number and leaves out the Revision.
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "";
        MessageBox.Show(this,
            $"Hive Compare, by Fenrerel\n" +
            $"Version {version}\n\n" +
            "Compares two branches of a local git clone and shows what really " +
            "differs, grouped by the PR that caused it.\n\n" +
            "Copyright 2026 Fenrerel GmbH\n" +
            "https://fenrerel.example",
            "About Hive Compare", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ---- file lists ------------------------------------------------------

    private void PrGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        RefreshPrFilesPane();

    /// Fills the pane on the right with the files of the selected group.
    private void RefreshPrFilesPane()
    {
        // With no group selected, for example after the grid's items change, the pane is hidden
        // and the hint shown instead.
        if (PrGrid.SelectedItem is not GitPRGroup group)
        {
            PrFilesPane.Visibility = Visibility.Collapsed;
            PrFilesHint.Visibility = Visibility.Visible;
            return;
        }

        // The model's filtered list is what the pane shows; the hidden count below is the gap
        // between this list and the group's total.
        var visible = _vm.FilesForGroup(group);
        PrFilesTitle.Text = $"{group.PrLabel}, {group.FileCount} files";
        // Result may be null here, in which case both branch names interpolate as empty text.
        PrFilesSubtitle.Text = $"Click a file to see its diff between {_vm.Result?.Head} and {_vm.Result?.Base}.";

        PrFilesList.ItemsSource = visible;
        // A group with TotalFileCount 12 and 9 visible files shows "3 whitespace-only file(s)
        // hidden"; a gap of zero or less clears the text.
        var hidden = group.TotalFileCount - visible.Count;
        PrFilesHidden.Text = hidden > 0 ? $"{hidden} whitespace-only file(s) hidden" : "";
        PrFilesPane.Visibility = Visibility.Visible;
        PrFilesHint.Visibility = Visibility.Collapsed;
    }

    /// Clicking a file shows its diff; so does Return on the selected file.
    private async void PrFilesList_Click(object sender, MouseButtonEventArgs e)
    {
        if (PrFilesList.SelectedItem is PrFileEntry file) await ShowDiffAsync(file.Path);
    }

    private async void PrFilesList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Return is marked handled so the list does not process it as well.
        if (e.Key != Key.Return || PrFilesList.SelectedItem is not PrFileEntry file) return;
        e.Handled = true;
        await ShowDiffAsync(file.Path);
    }

    private async void FilesGrid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Without this check a double-click on a header or the scroll bar would open the diff of
        // whatever row was already selected.
        if (!RowUnder(e)) return;
        if (FilesGrid.SelectedItem is GitFileDiff file) await ShowDiffAsync(file.Path);
    }

    private async void FilesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return || FilesGrid.SelectedItem is not GitFileDiff file) return;
        e.Handled = true;
        await ShowDiffAsync(file.Path);
    }

    private async void DirectGrid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (!RowUnder(e)) return;
        // Direct commits pass their branch and no PR number; unique commits below pass their PR
        // number and no branch.
        if (DirectGrid.SelectedItem is GitDirectCommit commit)
            await ShowCommitAsync(commit.Sha, commit.Branch, null);
    }

    private async void DirectGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return || DirectGrid.SelectedItem is not GitDirectCommit commit) return;
        e.Handled = true;
        await ShowCommitAsync(commit.Sha, commit.Branch, null);
    }

    private async void UniqueGrid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (!RowUnder(e)) return;
        if (UniqueGrid.SelectedItem is GitUniqueCommit commit)
            await ShowCommitAsync(commit.Sha, null, commit.PrNumber);
    }

    private async void UniqueGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return || UniqueGrid.SelectedItem is not GitUniqueCommit commit) return;
        e.Handled = true;
        await ShowCommitAsync(commit.Sha, null, commit.PrNumber);
    }

    /// True when the mouse event came from a row rather than from a header
    /// or the scroll bar.
    private static bool RowUnder(MouseButtonEventArgs e)
    {
        // Walks up the visual tree from the element that was hit until it meets a DataGridRow or
        // runs out of parents, where GetParent yields null.
        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source is not null && source is not DataGridRow)
            source = VisualTreeHelper.GetParent(source);
        return source is DataGridRow;
    }

    private async Task ShowDiffAsync(string path)
    {
        var payload = await _vm.GetDiffAsync(path);
        // A null payload ends the action without opening any window.
        if (payload is null) return;
        // The dialog is modal and owned by this window, so it stays above it and blocks input to
        // it until closed.
        new DiffWindow(payload) { Owner = this }.ShowDialog();
    }

    private async Task ShowCommitAsync(string sha, string? branch, string? prNumber)
    {
        var detail = await _vm.GetCommitDetailAsync(sha, branch, prNumber);
        if (detail is null) return;
        new CommitDetailWindow(detail) { Owner = this }.ShowDialog();
    }

    /// Right-click selects the row under the pointer first, so ignore
    /// always acts on the row the menu is showing.
    private void Grid_SelectRowUnderCursor(object sender, MouseButtonEventArgs e)
    {
        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source is not null && source is not DataGridRow)
            source = VisualTreeHelper.GetParent(source);
        // If the click missed every row, the selection is left as it was, and the menu then acts
        // on that earlier row.
        if (source is DataGridRow row) row.IsSelected = true;
    }

    /// Same, for the list of PR files.
    private void List_SelectItemUnderCursor(object sender, MouseButtonEventArgs e)
    {
        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source is not null && source is not ListBoxItem)
            source = VisualTreeHelper.GetParent(source);
        // The same walk as for grids, stopping at a ListBoxItem instead.
        if (source is ListBoxItem item) item.IsSelected = true;
    }

    // ---- ignore menus ----------------------------------------------------

    private void IgnorePr_Click(object sender, RoutedEventArgs e)
    {
        if (PrGrid.SelectedItem is not GitPRGroup group) return;
        // The property pattern unwraps a nullable PR number; groups without one cannot be ignored
        // as a whole, so the user is told the alternatives.
        if (group.PrNumber is not { } number)
        {
            MessageBox.Show(this,
                "Files without a PR are ignored one by one: right-click a file in the list on " +
                "the right, or ignore its commit on the Direct or Unique commits tab.",
                "Hive Compare", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _vm.IgnorePr(number);
    }

    private void IgnorePrFile_Click(object sender, RoutedEventArgs e)
    {
        if (PrFilesList.SelectedItem is PrFileEntry file) _vm.IgnoreFile(file.Path);
    }

    private void IgnoreFile_Click(object sender, RoutedEventArgs e)
    {
        if (FilesGrid.SelectedItem is GitFileDiff file) _vm.IgnoreFile(file.Path);
    }

    private void IgnoreFilePr_Click(object sender, RoutedEventArgs e)
    {
        if (FilesGrid.SelectedItem is GitFileDiff file) _vm.IgnorePr(file.PrNumber);
    }

    private void IgnoreDirectCommit_Click(object sender, RoutedEventArgs e)
    {
        if (DirectGrid.SelectedItem is GitDirectCommit commit) _vm.IgnoreCommit(commit.Sha);
    }

    private void IgnoreUniqueCommit_Click(object sender, RoutedEventArgs e)
    {
        if (UniqueGrid.SelectedItem is GitUniqueCommit commit) _vm.IgnoreCommit(commit.Sha);
    }

    private void IgnoreUniquePr_Click(object sender, RoutedEventArgs e)
    {
        if (UniqueGrid.SelectedItem is GitUniqueCommit commit) _vm.IgnorePr(commit.PrNumber);
    }

    private void ShowIgnored()
    {
        // The ignore list window is handed the same model instance this window binds to.
        new IgnoreListWindow(_vm) { Owner = this }.ShowDialog();
    }

    // ---- exports ---------------------------------------------------------

    /// The Export button opens its format menu below the button.
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // A button's ContextMenu normally opens on right-click; setting the target and placement
        // before IsOpen makes a left click open it directly under the button.
        if (sender is Button button && button.ContextMenu is { } menu)
        {
            menu.PlacementTarget = button;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

    private async void ExportMarkdown_Click(object sender, RoutedEventArgs e) =>
        await ExportAsync(ExportKind.Markdown);

    private async void ExportJson_Click(object sender, RoutedEventArgs e) =>
        await ExportAsync(ExportKind.Json);

    private async void ExportExcel_Click(object sender, RoutedEventArgs e) =>
        await ExportAsync(ExportKind.Excel);

    private async Task ExportAsync(ExportKind kind)
    {
        // The menu item handlers call this directly, bypassing the command's can-execute check, so
        // the guard is repeated here.
        if (!_vm.CanExport) return;

        // Any kind other than Markdown or Json falls through to the Excel branch.
        var (extension, filter) = kind switch
        {
            ExportKind.Markdown => ("md", "Markdown (*.md)|*.md"),
            ExportKind.Json => ("json", "JSON (*.json)|*.json"),
            _ => ("xlsx", "Excel workbook (*.xlsx)|*.xlsx"),
        };

        // AddExtension appends the default extension when a bare name is typed, and
        // OverwritePrompt asks before an existing file is replaced.
        var dialog = new SaveFileDialog
        {
            FileName = _vm.DefaultExportName(extension),
            DefaultExt = "." + extension,
            Filter = filter,
            AddExtension = true,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != true) return;

        // The error box appears only when the export returns false and the model has set a
        // message; a false result with no message shows nothing.
        if (!await _vm.ExportAsync(kind, dialog.FileName) && _vm.ErrorMessage is { } error)
            MessageBox.Show(this, error, "Hive Compare", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
