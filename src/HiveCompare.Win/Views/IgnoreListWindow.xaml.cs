/*
 * Lists the repository's ignored entries from AppModel and lets the user remove one entry or clear
 * them all. Each change goes through the model and is followed by Refresh. Refresh re-reads
 * IgnoreEntries so that the list, the empty label and the Clear All button match the model's
 * current contents.
 */
using System.Windows;
using System.Windows.Input;
using HiveCompare.Win.ViewModels;

namespace HiveCompare.Win.Views;

/// <summary>
/// Lists the ignored entries of the repository so each can be removed, or all cleared.
/// </summary>
public partial class IgnoreListWindow : Window
{
    private readonly AppModel _vm;

    public IgnoreListWindow(AppModel vm)
    {
        InitializeComponent();
        _vm = vm;
        HeadingLabel.Text = $"Ignored in {vm.RepoName}";
        Refresh();
    }

    private void Refresh()
    {
        var entries = _vm.IgnoreEntries;
        EntryList.ItemsSource = entries;
        // An empty list shows the empty label and disables Clear All.
        EmptyLabel.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ClearAllButton.IsEnabled = entries.Count > 0;
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's DataContext is taken as the entry to remove; a sender without an
        // IgnoreEntry does nothing.
        if ((sender as FrameworkElement)?.DataContext is IgnoreEntry entry)
        {
            _vm.RemoveIgnore(entry);
            Refresh();
        }
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        _vm.ClearIgnores();
        Refresh();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { e.Handled = true; Close(); }
    }
}
