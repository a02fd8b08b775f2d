/*
 * Shows one commit in its own window. The constructor fills the header labels from a CommitDetail,
 * picks a ref badge and binds the touched files to the list. Choosing a file or a diff mode runs
 * RefreshDiff, which either hands the file's patch to the viewer or shows a note in its place.
 * Copying the SHA shows a short confirmation that a timer hides again, and Done or Escape closes
 * the window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Hive.Compare.Core;
using HiveCompare.Win.Controls;

namespace HiveCompare.Win.Views;

/// <summary>
/// One commit: the message, the authorship, and every file it touched.
/// </summary>
public partial class CommitDetailWindow : Window
{
    private readonly CommitDetail _detail;
    /// <summary>
    /// Hides the copy confirmation; the Tick handler stops the timer, so it fires once per copy.
    /// </summary>
    private readonly DispatcherTimer _copyTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1.4),
    };

    public CommitDetailWindow(CommitDetail detail)
    {
        InitializeComponent();
        _detail = detail;

        _copyTimer.Tick += (_, _) =>
        {
            _copyTimer.Stop();
            CopyConfirm.Visibility = Visibility.Collapsed;
        };

        Title = $"Commit {detail.Short}";
        SubjectLabel.Text = detail.Subject;
        ShortShaLabel.Text = detail.Short;
        AuthorLabel.Text = detail.Author;
        // An empty email gives an empty label rather than a bare "<>".
        EmailLabel.Text = detail.AuthorEmail.Length > 0 ? $"<{detail.AuthorEmail}>" : "";
        DateLabel.Text = detail.Date;

        InsLabel.Text = $"+{detail.Insertions}";
        DelLabel.Text = $"-{detail.Deletions}";
        System.Windows.Automation.AutomationProperties.SetName(
            InsLabel, $"{detail.Insertions} lines added");
        System.Windows.Automation.AutomationProperties.SetName(
            DelLabel, $"{detail.Deletions} lines removed");

        CopyShaButton.ToolTip = $"Copy the full commit SHA ({detail.Sha})";

        // A pull request number wins over a branch name.
        if (detail.PrNumber is { } pr)
        {
            // When there is neither a PR number nor a branch, ShowBadge is not called.
            ShowBadge($"PR {pr}", (Color)FindResource("AccentColor"));
        }
        else if (detail.Branch is { } branch)
        {
            ShowBadge(branch, (Color)FindResource("AccentTextColor"));
        }

        if (detail.Body.Length > 0)
        {
            BodyLabel.Text = detail.Body;
            BodyLabel.Visibility = Visibility.Visible;
        }

        FileList.ItemsSource = detail.Files;
        // Selecting the first file lets the selection handler draw its diff. With no files, the
        // viewer gives way to the empty label.
        if (detail.Files.Count > 0)
        {
            FileList.SelectedIndex = 0;
        }
        else
        {
            Viewer.Visibility = Visibility.Collapsed;
            EmptyLabel.Visibility = Visibility.Visible;
        }
    }

    private void ShowBadge(string text, Color color)
    {
        RefBadgeText.Text = text;
        RefBadgeText.Foreground = new SolidColorBrush(color);
        // Alpha 31 of 255 is about 12% opacity, so the background is a faint tint of the same
        // colour as the text.
        RefBadge.Background = new SolidColorBrush(Color.FromArgb(31, color.R, color.G, color.B));
        RefBadge.Visibility = Visibility.Visible;
    }

    private void FileList_SelectionChanged(object sender,
        System.Windows.Controls.SelectionChangedEventArgs e)
    {
        RefreshDiff();
    }

    private void Mode_Changed(object sender, RoutedEventArgs e)
    {
        // The mode buttons can raise this while the XAML is still loading, before the other
        // controls are ready.
        if (IsLoaded)
        {
            RefreshDiff();
        }
    }

    private void RefreshDiff()
    {
        // With nothing selected, the current display is left as it is.
        if (FileList.SelectedItem is not CommitFilePatch selected)
        {
            return;
        }

        // A patch of only whitespace, such as "\n", counts as empty.
        if (selected.Patch.Trim().Length == 0)
        {
            Viewer.Visibility = Visibility.Collapsed;
            EmptyLabel.Text = "There is no text diff for this file: it is binary, "
                + "empty, or only renamed.";
            EmptyLabel.Visibility = Visibility.Visible;
            return;
        }

        Viewer.Visibility = Visibility.Visible;
        EmptyLabel.Visibility = Visibility.Collapsed;
        Viewer.Unified = UnifiedRadio.IsChecked == true;
        Viewer.SwapSides = false;
        Viewer.DiffText = selected.Patch;
    }

    private void CopySha_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard.SetText throws COMException while another process holds the clipboard
            // open.
            Clipboard.SetText(_detail.Sha);
            CopyConfirmText.Text = "Copied SHA";
        }
        catch (COMException)
        {
            // The clipboard is busy. Say so in the same place the success
            // confirmation appears.
            CopyConfirmText.Text = "The clipboard is busy. Try again.";
        }
        CopyConfirm.Visibility = Visibility.Visible;
        // Stopping before starting restarts the 1.4 s countdown, so a repeated click keeps the
        // message up for the full time.
        _copyTimer.Stop();
        _copyTimer.Start();
    }

    private void Done_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Marking the key handled keeps Escape from also reaching the focused control.
            e.Handled = true;
            Close();
        }
    }
}
