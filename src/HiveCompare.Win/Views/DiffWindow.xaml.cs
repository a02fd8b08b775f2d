/*
 * Shows one file's diff from a DiffPayload, letting the user switch between the raw and
 * whitespace-ignored text and between unified and side-by-side layouts. The constructor fills the
 * header labels and calls Refresh once. The layout and whitespace toggles and the swap button call
 * Refresh again. Refresh either hands the chosen text to Viewer or, when that text has no hunks,
 * lets ShowEmpty explain why. Copy buttons put text on the clipboard and show a short note that a
 * timer later hides.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using HiveCompare.Win.ViewModels;

namespace HiveCompare.Win.Views;

/// <summary>The floating diff viewer window.</summary>
public partial class DiffWindow : Window
{
    private readonly DiffPayload _payload;
    /// <summary>
    /// Sets which branch goes on the left: true puts Head on the left and Base on the right, and
    /// Swap_Click flips it.
    /// </summary>
    private bool _headOnLeft = true;
    /// <summary>
    /// Hides the copy note after 1.4 seconds; the Tick handler stops the timer so it fires only
    /// once per copy.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _copyTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1.4),
    };

    public DiffWindow(DiffPayload payload)
    {
        InitializeComponent();
        _payload = payload;
        _copyTimer.Tick += (_, _) =>
        {
            _copyTimer.Stop();
            CopyConfirm.Visibility = Visibility.Collapsed;
        };

        Title = $"Diff: {FileName}";
        FileNameLabel.Text = FileName;
        // A non-null OldPath means the file was renamed, so both paths are shown; otherwise only
        // the current path is shown.
        PathLabel.Text = payload.OldPath is { } oldPath ? $"{oldPath} renamed to {payload.Path}" : payload.Path;
        CopyNameButton.ToolTip = $"Copy the file name ({FileName})";
        CopyPathButton.ToolTip = $"Copy the full path ({payload.Path})";

        // Fills the viewer for the initial state; the toggle handlers skip Refresh until the
        // window has loaded.
        Refresh();
    }

    private string FileName => System.IO.Path.GetFileName(_payload.Path);

    /// <summary>The diff text currently shown, depending on the ignore-whitespace setting.</summary>
    private string ActiveText => IgnoreWsCheck.IsChecked == true
        ? _payload.IgnoredText
        : _payload.Text;

    /// <summary>
    /// A diff counts as having content only if some line starts with the hunk marker "@@"; an empty
    /// or header-only text gives false.
    /// </summary>
    private static bool HasHunks(string diff) => diff.Split('\n').Any(l => l.StartsWith("@@", StringComparison.Ordinal));

    private void Refresh()
    {
        var diff = ActiveText;
        SidesLabel.Text = $"{(_headOnLeft ? _payload.Head : _payload.Base)} on the left, {(_headOnLeft ? _payload.Base : _payload.Head)} on the right";
        bool unified = UnifiedRadio.IsChecked == true;
        // Swapping sides only matters in the side-by-side layout, so the button is hidden in
        // unified mode.
        SwapButton.Visibility = unified ? Visibility.Collapsed : Visibility.Visible;

        if (!HasHunks(diff))
        {
            ShowEmpty(diff);
            return;
        }

        Viewer.Visibility = Visibility.Visible;
        EmptyState.Visibility = Visibility.Collapsed;
        Viewer.Unified = unified;
        Viewer.SwapSides = _headOnLeft;
        Viewer.DiffText = diff;
    }

    private void ShowEmpty(string text)
    {
        Viewer.Visibility = Visibility.Collapsed;
        EmptyState.Visibility = Visibility.Visible;
        // Cleared first so a hint left by an earlier whitespace case does not stay visible.
        EmptyHint.Text = "";

        // The cases are checked in order and the first match wins; the binary marker is looked for
        // in the raw text, so this case applies whichever whitespace setting is on.
        if (_payload.Text.Contains("Binary files", StringComparison.Ordinal))
        {
            EmptyTitle.Text = "Binary file";
            EmptyMessage.Text = "This file is binary, so there is no text diff to show.";
            return;
        }
        // Whitespace-only change: the filtered text is blank, yet the raw diff still has hunks.
        if (IgnoreWsCheck.IsChecked == true && text.Trim().Length == 0 && HasHunks(_payload.Text))
        {
            EmptyTitle.Text = "No content differences";
            EmptyMessage.Text = "These files are identical except for whitespace or line endings, such as a trailing newline.";
            EmptyHint.Text = "Turn off \"Ignore whitespace\" to see the raw diff.";
            return;
        }
        // Raw text that is not blank but has no hunks is read as a change to the name or mode
        // only.
        if (_payload.Text.Trim().Length > 0)
        {
            EmptyTitle.Text = "No content differences";
            EmptyMessage.Text = "The content is the same on both branches; only the file's name or mode differs.";
            return;
        }
        // Both texts are blank.
        EmptyTitle.Text = "No text differences";
        EmptyMessage.Text = "This path has the same text on both branches, for example when only a submodule or folder entry changed.";
    }

    private void Mode_Changed(object sender, RoutedEventArgs e)
    {
        // Skipped until the window has loaded, because the constructor already refreshes once.
        if (IsLoaded) Refresh();
    }

    private void IgnoreWs_Changed(object sender, RoutedEventArgs e)
    {
        if (IsLoaded) Refresh();
    }

    private void Swap_Click(object sender, RoutedEventArgs e)
    {
        _headOnLeft = !_headOnLeft;
        Refresh();
    }

    private void CopyName_Click(object sender, RoutedEventArgs e) => CopyAndConfirm(FileName, "Copied name");
    private void CopyPath_Click(object sender, RoutedEventArgs e) => CopyAndConfirm(_payload.Path, "Copied path");
    private void CopyDiff_Click(object sender, RoutedEventArgs e) => CopyAndConfirm(ActiveText, "Copied diff");

    private void CopyAndConfirm(string text, string label)
    {
        // If the clipboard cannot be opened, the COMException is caught and the note shows a retry
        // message instead of the given label.
        try { Clipboard.SetText(text); }
        catch (System.Runtime.InteropServices.COMException) { label = "The clipboard is busy. Try again."; }
        CopyConfirmText.Text = label;
        CopyConfirm.Visibility = Visibility.Visible;
        // Restart the timer so the note always lingers a full 1.4s.
        _copyTimer.Stop();
        _copyTimer.Start();
    }

    private void Done_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { e.Handled = true; Close(); }
    }
}
