/*
 * Turns unified diff text into row models for a WPF viewer that shows either a side-by-side or a
 * unified layout. DiffViewer rebuilds both row lists from DiffText whenever the text or SwapSides
 * changes. The Unified flag only switches which list is visible. Split rows come from
 * DiffParser.SideBySide and get backgrounds by row kind. Unified lines are colored by their
 * prefix, and a small state flag tells file headers apart from removed lines. All brushes are
 * shared static instances.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Hive.Compare.Core;

namespace HiveCompare.Win.Controls;

/// <summary>Brushes for the diff view — static + frozen.</summary>
public static class DiffBrushes
{
    /// <summary>
    /// Freezing makes each shared brush read-only, so one instance can serve every row and be used
    /// across threads.
    /// </summary>
    private static Brush Frozen(Brush b) { b.Freeze(); return b; }

    /// <summary>
    /// The background brushes are translucent (alpha 48, 36 or 20 of 255), so they tint what lies
    /// under them rather than hide it. NewBg, OldBg and EmptyBg color cells in the split view, and
    /// the Line brushes color whole lines in the unified view.
    /// </summary>
    public static readonly Brush NewBg = Frozen(new SolidColorBrush(Color.FromArgb(48, 45, 164, 78)));
    public static readonly Brush OldBg = Frozen(new SolidColorBrush(Color.FromArgb(48, 229, 72, 77)));
    public static readonly Brush EmptyBg = Frozen(new SolidColorBrush(Color.FromArgb(20, 128, 128, 128)));
    public static readonly Brush ClearBg = Brushes.Transparent;
    public static readonly Brush TextFg = Frozen(new SolidColorBrush(Color.FromRgb(0x1F, 0x23, 0x28)));
    public static readonly Brush SubtleFg = Frozen(new SolidColorBrush(Color.FromRgb(0x59, 0x63, 0x6E)));
    public static readonly Brush FaintFg = Frozen(new SolidColorBrush(Color.FromRgb(0x6A, 0x73, 0x7D)));
    public static readonly Brush AddFg = Frozen(new SolidColorBrush(Color.FromRgb(0x1A, 0x7F, 0x37)));
    public static readonly Brush DelFg = Frozen(new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28)));
    public static readonly Brush HunkFg = Frozen(new SolidColorBrush(Color.FromRgb(0x00, 0x6E, 0x7A)));
    public static readonly Brush AddLineBg = Frozen(new SolidColorBrush(Color.FromArgb(36, 45, 164, 78)));
    public static readonly Brush DelLineBg = Frozen(new SolidColorBrush(Color.FromArgb(36, 229, 72, 77)));
    public static readonly Brush HunkLineBg = Frozen(new SolidColorBrush(Color.FromArgb(20, 0, 110, 122)));
}

/// <summary>
/// One row of the split view. Each side has a line number as a string (empty when that side has no
/// line), its text and its background. Hunk rows leave all of these empty and use HunkLabel
/// instead.
/// </summary>
public sealed class SplitRowVm
{
    public required string LeftNo { get; init; }
    public required string LeftText { get; init; }
    public required Brush LeftBg { get; init; }
    public required string RightNo { get; init; }
    public required string RightText { get; init; }
    public required Brush RightBg { get; init; }
    /// <summary>
    /// The defaults describe an ordinary row: the hunk label is collapsed and the content is
    /// visible.
    /// </summary>
    public string HunkLabel { get; init; } = "";
    public Visibility HunkVis { get; init; } = Visibility.Collapsed;
    public Visibility RowVis { get; init; } = Visibility.Visible;
}

public sealed class UnifiedLineVm
{
    public required string Text { get; init; }
    public required Brush Fg { get; init; }
    public required Brush Bg { get; init; }
}

public static class DiffDocument
{
    /// <summary>
    /// Each parsed row, hunk rows included, yields exactly one view-model, so the list length
    /// equals rows.Count.
    /// </summary>
    public static List<SplitRowVm> BuildSplit(string unifiedText, bool swapSides)
    {
        var rows = DiffParser.SideBySide(unifiedText);
        var list = new List<SplitRowVm>(rows.Count);
        foreach (var r in rows)
        {
            // A hunk row carries only a label built from the row's Left text, with the label set
            // visible and the content collapsed.
            if (r.Kind == DiffRowKind.Hunk)
            {
                list.Add(new SplitRowVm
                {
                    LeftNo = "", RightNo = "", LeftText = "", RightText = "",
                    LeftBg = DiffBrushes.ClearBg, RightBg = DiffBrushes.ClearBg,
                    HunkLabel = DiffParser.HunkLabel(r.Left), HunkVis = Visibility.Visible,
                    RowVis = Visibility.Collapsed,
                });
                continue;
            }

            // The background follows the row kind. Any kind not listed here gets the clear brush
            // on both sides.
            var (leftBg, rightBg) = r.Kind switch
            {
                DiffRowKind.Added => (DiffBrushes.EmptyBg, DiffBrushes.NewBg),
                DiffRowKind.Removed => (DiffBrushes.OldBg, DiffBrushes.EmptyBg),
                DiffRowKind.Changed => (DiffBrushes.OldBg, DiffBrushes.NewBg),
                _ => (DiffBrushes.ClearBg, DiffBrushes.ClearBg),
            };
            (string no, string text, Brush bg) left = (r.LeftNo?.ToString() ?? "", r.Left, leftBg);
            (string no, string text, Brush bg) right = (r.RightNo?.ToString() ?? "", r.Right, rightBg);
            (var a, var b) = swapSides ? (right, left) : (left, right);
            // The swap moves number, text and background together, so with swapSides an Added row
            // shows NewBg on the left and EmptyBg on the right. Empty text is shown as a single
            // space.
            list.Add(new SplitRowVm
            {
                LeftNo = a.no, LeftText = a.text.Length == 0 ? " " : a.text, LeftBg = a.bg,
                RightNo = b.no, RightText = b.text.Length == 0 ? " " : b.text, RightBg = b.bg,
            });
        }
        return list;
    }

    public static List<UnifiedLineVm> BuildUnified(string unifiedText)
    {
        // Splitting only on '\n' and then trimming '\r' makes LF and CRLF input give the same
        // lines. A trailing newline yields a final blank line.
        var lines = unifiedText.Split('\n');
        var list = new List<UnifiedLineVm>(lines.Length);
        // While inHunk is false, "+++" and "---" lines count as file headers. It turns false at
        // each "diff " line and true after each "@@" line.
        var inHunk = false;
        foreach (var lineRaw in lines)
        {
            var l = lineRaw.TrimEnd('\r');
            // The reset runs before Classify and the set after it. So "--- a/f" right after "diff
            // " is a subtle header, while "---x" after an "@@" line is a red removal.
            if (l.StartsWith("diff ", StringComparison.Ordinal)) inHunk = false;
            var (fg, bg) = Classify(l, inHunk);
            if (l.StartsWith("@@", StringComparison.Ordinal)) inHunk = true;
            list.Add(new UnifiedLineVm { Text = l.Length == 0 ? " " : l, Fg = fg, Bg = bg });
        }
        return list;
    }

    /// <summary>
    /// Checks run in order and the first match wins. The header checks must come before the single
    /// '+' and '-' checks, or "+++ b/f" would be colored as an added line.
    /// </summary>
    internal static (Brush fg, Brush bg) Classify(string l, bool inHunk)
    {
        if (!inHunk && (l.StartsWith("+++", StringComparison.Ordinal) ||
            l.StartsWith("---", StringComparison.Ordinal)))
            return (DiffBrushes.SubtleFg, DiffBrushes.ClearBg);
        if (l.StartsWith("diff ", StringComparison.Ordinal) ||
            l.StartsWith("index ", StringComparison.Ordinal))
            return (DiffBrushes.SubtleFg, DiffBrushes.ClearBg);
        if (l.StartsWith("@@", StringComparison.Ordinal))
            return (DiffBrushes.HunkFg, DiffBrushes.HunkLineBg);
        if (l.StartsWith('+')) return (DiffBrushes.AddFg, DiffBrushes.AddLineBg);
        if (l.StartsWith('-')) return (DiffBrushes.DelFg, DiffBrushes.DelLineBg);
        return (DiffBrushes.TextFg, DiffBrushes.ClearBg);
    }
}

public partial class DiffViewer : UserControl
{
    /// <summary>
    /// Changing DiffText or SwapSides rebuilds the rows, while changing Unified only calls
    /// UpdateMode.
    /// </summary>
    public static readonly DependencyProperty DiffTextProperty =
        DependencyProperty.Register(nameof(DiffText), typeof(string), typeof(DiffViewer),
            new PropertyMetadata("", (d, _) => ((DiffViewer)d).Rebuild()));

    public static readonly DependencyProperty UnifiedProperty =
        DependencyProperty.Register(nameof(Unified), typeof(bool), typeof(DiffViewer),
            new PropertyMetadata(false, (d, _) => ((DiffViewer)d).UpdateMode()));

    public static readonly DependencyProperty SwapSidesProperty =
        DependencyProperty.Register(nameof(SwapSides), typeof(bool), typeof(DiffViewer),
            new PropertyMetadata(false, (d, _) => ((DiffViewer)d).Rebuild()));

    public DiffViewer()
    {
        InitializeComponent();
    }

    public string DiffText { get => (string)GetValue(DiffTextProperty); set => SetValue(DiffTextProperty, value); }
    public bool Unified { get => (bool)GetValue(UnifiedProperty); set => SetValue(UnifiedProperty, value); }
    public bool SwapSides { get => (bool)GetValue(SwapSidesProperty); set => SetValue(SwapSidesProperty, value); }

    /// <summary>
    /// Both layouts are built from the same text on every rebuild, so toggling Unified later only
    /// flips visibility without reparsing. SwapSides affects only the split list.
    /// </summary>
    private void Rebuild()
    {
        var text = DiffText;
        SplitList.ItemsSource = DiffDocument.BuildSplit(text, SwapSides);
        UnifiedList.ItemsSource = DiffDocument.BuildUnified(text);
        UpdateMode();
    }

    /// <summary>
    /// Exactly one of the two lists is visible at a time.
    /// </summary>
    private void UpdateMode()
    {
        SplitList.Visibility = Unified ? Visibility.Collapsed : Visibility.Visible;
        UnifiedList.Visibility = Unified ? Visibility.Visible : Visibility.Collapsed;
    }
}
