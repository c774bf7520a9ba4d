/*
 * Turns receipt markup text into a WPF element tree for preview. The text is parsed into typed
 * lines, and each kind becomes a styled TextBlock, a grid row, a divider shape or a spacer, all
 * stacked in one fixed-width StackPanel. Build first measures every item line to decide, once,
 * whether items go into a Product | Qty | Sum table or are stacked, and then walks the lines in
 * order. The helpers receive Build's local TextBlock factory, so every line shares one font
 * family, base size and vertical gap.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CYLABEX.Services;

/// <summary>Renders preview text into a WPF element using the same markup as the printer.</summary>
public static class ReceiptVisual
{
    /// <summary>
    /// Bounds for the requested size before any kind scale is applied: a request of 40 renders at
    /// 30, and one of 5 renders at 7.
    /// </summary>
    public const double MinFontSize = 7, MaxFontSize = 30;

    public static FrameworkElement Build(string text, string fontFamily, double fontSize,
        bool bold, string lineSpacing, double width)
    {
        // A null or blank family name falls back to Segoe UI.
        var family = new FontFamily(string.IsNullOrWhiteSpace(fontFamily) ? "Segoe UI" : fontFamily);
        double size = Math.Clamp(fontSize, MinFontSize, MaxFontSize);
        // Matched case-insensitively; any other value, null included, gives the 1.5 default, which
        // each text line splits evenly above and below itself.
        double gap = string.Equals(lineSpacing, "Compact", StringComparison.OrdinalIgnoreCase) ? .5
            : string.Equals(lineSpacing, "Wide", StringComparison.OrdinalIgnoreCase) ? 3 : 1.5;
        // The bold option only lifts body text to SemiBold; headings, headers and totals set their
        // own Bold weight.
        FontWeight weight = bold ? FontWeights.SemiBold : FontWeights.Normal;
        var panel = new StackPanel { Width = width };

        // Factory for every text line. Scale multiplies the clamped size, so a Title at base 12
        // renders at 18.6.
        TextBlock Line(string s, double scale, FontWeight w, TextAlignment align) => new()
        {
            Text = s, FontFamily = family, FontSize = size * scale, FontWeight = w,
            Foreground = Brushes.Black, TextAlignment = align, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, gap / 2, 0, gap / 2),
        };

        var lines = ReceiptMarkup.Parse(text);

        // When item rows won't fit the paper side by side, drop the column headers and
        // stack each item. Decided once per print from the widest quantity and total.
        double TextWidth(string s, FontWeight w)
        {
            // With NoWrap and unlimited room, the measured width is what the text needs on a
            // single line.
            var probe = Line(s, 1, w, TextAlignment.Left);
            probe.TextWrapping = TextWrapping.NoWrap;
            probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return probe.DesiredSize.Width;
        }
        // Header lines are measured together with items, so a long column caption can also force
        // stacking; with no items both widths are 0 and nothing stacks.
        var items = lines.Where(l => l.Kind is ReceiptMarkup.Kind.Item or ReceiptMarkup.Kind.ItemHeader).ToList();
        // Quantity and total columns are sized to their widest text in bold.
        double qtyWidth = items.Count == 0 ? 0 : items.Max(l => TextWidth(l.Mid, FontWeights.Bold)) + 10;
        double sumWidth = items.Count == 0 ? 0 : items.Max(l => TextWidth(l.Right, FontWeights.Bold)) + 8;
        // At width 300 the limit is 186: columns of 50 and 140 (190) stack every item, while 50
        // and 130 (180) keep the table.
        bool stacked = qtyWidth + sumWidth > width * 0.62;

        foreach (var line in lines)
        {
            switch (line.Kind)
            {
                case ReceiptMarkup.Kind.Item:
                case ReceiptMarkup.Kind.ItemHeader:
                {
                    bool isHeader = line.Kind is ReceiptMarkup.Kind.ItemHeader;
                    // This break leaves the switch, so the header adds no element.
                    if (stacked && isHeader) break;    // subsumed by the per-item lines below
                    panel.Children.Add(stacked ? StackedItem(line, Line, weight)
                        : ItemRow(line, Line, isHeader ? FontWeights.Bold : weight, qtyWidth, sumWidth));
                    break;
                }
                // The centred kinds differ only in scale and weight; Number is the largest, at
                // twice the base size.
                case ReceiptMarkup.Kind.Number:      panel.Children.Add(Line(line.Left, 2, FontWeights.Bold, TextAlignment.Center)); break;
                case ReceiptMarkup.Kind.CenterBold:  panel.Children.Add(Line(line.Left, 1, FontWeights.Bold, TextAlignment.Center)); break;
                case ReceiptMarkup.Kind.Title:       panel.Children.Add(Line(line.Left, 1.55, FontWeights.Bold, TextAlignment.Center)); break;
                case ReceiptMarkup.Kind.Big:         panel.Children.Add(Line(line.Left, 1.4, FontWeights.Bold, TextAlignment.Center)); break;
                case ReceiptMarkup.Kind.Center:      panel.Children.Add(Line(line.Left, 1, weight, TextAlignment.Center)); break;
                // Small ignores the bold option and always stays Normal.
                case ReceiptMarkup.Kind.Small:       panel.Children.Add(Line(line.Left, .88, FontWeights.Normal, TextAlignment.Center)); break;
                case ReceiptMarkup.Kind.Bold:        panel.Children.Add(Line(line.Left, 1.05, FontWeights.Bold, TextAlignment.Left)); break;
                // Row and Total share one helper; Total is larger, Bold, and starts 3 units lower.
                case ReceiptMarkup.Kind.Row:         panel.Children.Add(Row(line.Left, line.Right, Line, 1, weight, 0, width)); break;
                case ReceiptMarkup.Kind.Total:       panel.Children.Add(Row(line.Left, line.Right, Line, 1.35, FontWeights.Bold, 3, width)); break;
                case ReceiptMarkup.Kind.Divider:
                    // The dashed rule spans exactly the given width and gets 2 units more space
                    // than a text line's gap on each side.
                    panel.Children.Add(new System.Windows.Shapes.Line { X1 = 0, X2 = width, Stroke = Brushes.Black, StrokeThickness = .8,
                        StrokeDashArray = new DoubleCollection { 3, 2 }, Margin = new Thickness(0, gap + 2, 0, gap + 2) });
                    break;
                case ReceiptMarkup.Kind.ThickDivider:
                    // No width is set, so the bar stretches to the panel width.
                    panel.Children.Add(new System.Windows.Shapes.Rectangle { Height = 1.6, Fill = Brushes.Black,
                        Margin = new Thickness(0, gap + 3, 0, gap + 3) });
                    break;
                case ReceiptMarkup.Kind.Space:
                    // A blank line is 60% of the base font size tall.
                    panel.Children.Add(new Border { Height = size * .6 });
                    break;
                default:
                    // Any kind not listed renders as plain left-aligned body text.
                    panel.Children.Add(Line(line.Left, 1, weight, TextAlignment.Left));
                    break;
            }
        }
        return panel;
    }

    /// <summary>Product | Qty | Sum.</summary>
    private static Grid ItemRow(ReceiptMarkup.Line line, Func<string, double, FontWeight, TextAlignment, TextBlock> tb,
        FontWeight weight, double qtyWidth, double sumWidth)
    {
        var grid = new Grid();
        // The name column takes whatever the two fixed number columns leave; names wrap there,
        // while the numbers stay on one line.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(qtyWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(sumWidth) });

        grid.Children.Add(NameCell(line, tb, weight));

        var qty = tb(line.Mid, 1, weight, TextAlignment.Right);
        // Top alignment keeps the numbers level with the first line of a wrapped name.
        qty.TextWrapping = TextWrapping.NoWrap; qty.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(qty, 1); grid.Children.Add(qty);

        var sum = tb(line.Right, 1, weight, TextAlignment.Right);
        sum.TextWrapping = TextWrapping.NoWrap; sum.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(sum, 2); grid.Children.Add(sum);
        return grid;
    }

    /// <summary>Item name plus its sub line in a smaller font.</summary>
    private static FrameworkElement NameCell(ReceiptMarkup.Line line,
        Func<string, double, FontWeight, TextAlignment, TextBlock> tb, FontWeight weight)
    {
        var name = tb(line.Left, 1, weight, TextAlignment.Left);
        // Without a sub text the bare name is returned, with no extra panel.
        if (string.IsNullOrWhiteSpace(line.Sub)) return name;

        var stack = new StackPanel();
        stack.Children.Add(name);
        var sub = tb(line.Sub, .85, FontWeights.Normal, TextAlignment.Left);
        // The negative top margin pulls the sub line up against the name and keeps the usual
        // bottom gap.
        sub.Margin = new Thickness(0, -1, 0, sub.Margin.Bottom);
        stack.Children.Add(sub);
        return stack;
    }

    /// <summary>Name, then quantity and total underneath. Used when the full table won't fit.</summary>
    private static StackPanel StackedItem(ReceiptMarkup.Line line, Func<string, double, FontWeight, TextAlignment, TextBlock> tb,
        FontWeight weight)
    {
        var stack = new StackPanel();
        stack.Children.Add(NameCell(line, tb, weight));

        var amounts = new Grid();
        amounts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        amounts.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The quantity sits on the left with " ta" appended as written. Unlike in the table, the
        // total in its auto column may wrap here.
        amounts.Children.Add(tb(line.Mid + " ta", 1, weight, TextAlignment.Left));
        var sum = tb(line.Right, 1, weight, TextAlignment.Right);
        sum.TextWrapping = TextWrapping.Wrap;
        Grid.SetColumn(sum, 1);
        amounts.Children.Add(sum);
        stack.Children.Add(amounts);
        return stack;
    }

    /// <summary>Label and value on one line, or stacked when they cannot share the width.</summary>
    private static FrameworkElement Row(string left, string right,
        Func<string, double, FontWeight, TextAlignment, TextBlock> tb, double scale, FontWeight weight,
        double topMargin, double width)
    {
        var leftBox = tb(left, scale, weight, TextAlignment.Left);
        var rightBox = tb(right, scale, weight, TextAlignment.Right);
        // The margin is set before measuring, so these 8 units count in the fit test below.
        rightBox.Margin = new Thickness(8, rightBox.Margin.Top, 0, rightBox.Margin.Bottom);
        var probe = new Size(double.PositiveInfinity, double.PositiveInfinity);
        leftBox.Measure(probe);
        rightBox.Measure(probe);
        // At width 200, a label of 130 and a value of 80 (margin included) total 210, so they are
        // stacked; at 60 they would total 190 and share one line.
        if (leftBox.DesiredSize.Width + rightBox.DesiredSize.Width > width)
        {
            // Stack, and let the value sit right against the label above it.
            rightBox.Margin = new Thickness(0, 0, 0, rightBox.Margin.Bottom);
            // Both branches put the top margin on the container rather than on the text, so a
            // Total's extra gap sits above the label.
            var stack = new StackPanel { Margin = new Thickness(0, topMargin, 0, 0) };
            stack.Children.Add(leftBox);
            stack.Children.Add(rightBox);
            return stack;
        }
        var grid = new Grid { Margin = new Thickness(0, topMargin, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(leftBox);
        // Bottom alignment lines the value up with the last line of a label that wraps.
        rightBox.TextWrapping = TextWrapping.NoWrap;
        rightBox.VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetColumn(rightBox, 1);
        grid.Children.Add(rightBox);
        return grid;
    }
}
