using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CYLABEX.Services;

namespace CYLABEX.Views;

/// <summary>
/// A zero-based vertical bar chart for the Home "the week at a glance".
///
/// Bars are drawn from the actual totals, scaled against the largest one onto the chart's own
/// 0–height scale, so nothing floats and every bar is anchored to a shared axis. The peak bar is
/// highlighted. Column widths split the row equally; each bar carries a tooltip with its label and
/// money amount.
/// </summary>
public static class BarChart
{
    /// <summary>
    /// Frozen brushes are read-only and can be shared by every chart the static fields serve.
    /// </summary>
    static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    static readonly Brush Track = Frozen(Color.FromRgb(0xF1, 0xF5, 0xF9));
    static readonly Brush BarBrush = Frozen(Color.FromRgb(0x93, 0xB4, 0xF7));
    static readonly Brush PeakBrush = Frozen(Color.FromRgb(0x25, 0x63, 0xEB));
    static readonly Brush LabelBrush = Frozen(Color.FromRgb(0x94, 0xA3, 0xB8));

    /// At most this many labels per row, however many bars there are, so the captions never overlap.
    private const int MaxLabels = 16;

    public static FrameworkElement Render(
        IReadOnlyList<ChartBar> bars, System.Func<decimal, string> money, double barAreaHeight)
    {
        var grid = new Grid();
        if (bars.Count == 0) return grid;

        decimal max = 0;
        foreach (var b in bars) if (b.Amount > max) max = b.Amount;
        // The highlight compares by reference, so only the instance returned here is drawn as the
        // peak, even if other bars have the same values.
        var peak = ReportChart.Peak(bars);

        // Every bar is drawn; only the captions are thinned so they don't overlap: a "This year"
        // chart has 365 bars and would otherwise print 365 labels.
        int labelEvery = (int)System.Math.Ceiling(bars.Count / (double)MaxLabels);

        for (var i = 0; i < bars.Count; i++)
        {
            var bar = bars[i];
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            // The transparent background makes the whole cell hit-testable, so the tooltip also
            // shows above short bars.
            var column = new Grid { ToolTip = $"{bar.Label}:  {money(bar.Amount)}", Background = Brushes.Transparent };
            column.RowDefinitions.Add(new RowDefinition { Height = new GridLength(barAreaHeight) });
            column.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Faint track so a zero day still shows the column is part of the chart.
            column.Children.Add(new Border
            {
                Background = Track,
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(2, 0, 2, 0),
            });

            // A zero or negative max means nothing to scale against, so every bar stays flat. Any
            // positive amount gets at least 4 px so a small day stays visible. For example, 5
            // against a max of 1000 at 200 px is 1 px, raised to 4.
            var h = max <= 0 ? 0.0 : System.Math.Max(bar.Amount > 0 ? 4 : 0, (double)(bar.Amount / max) * barAreaHeight);
            column.Children.Add(new Border
            {
                Height = h,
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = peak != null && ReferenceEquals(bar, peak) ? PeakBrush : BarBrush,
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(2, 0, 2, 0),
            });

            // With 365 bars labelEvery is 23, so captions fall on columns 0, 23, … 345, which is
            // 16 labels.
            var caption = new TextBlock
            {
                Text = i % labelEvery == 0 ? bar.Label : "",
                FontSize = 10.5,
                Foreground = LabelBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0),
                Tag = "NoTranslate",
            };
            Grid.SetRow(caption, 1);
            column.Children.Add(caption);

            Grid.SetColumn(column, i);
            grid.Children.Add(column);
        }

        return grid;
    }
}
