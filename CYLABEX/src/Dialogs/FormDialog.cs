using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CYLABEX.Services;

namespace CYLABEX.Dialogs;

/// <summary>
/// Umumiy shakl oynasi: chaqiruvchi maydonlarni qo'shadi, har biri qiymatni o'qiydigan funksiya
/// qaytaradi (ShowDialog'dan keyin va Validate ichida o'qiladi).
/// </summary>
public class FormDialog : Window
{
    private readonly StackPanel _fields = new();
    private readonly TextBlock _error = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
    // Field checks run in the order the fields were added; the first message wins.
    private readonly List<Func<string?>> _checks = new();

    /// <summary>Runs on OK after the field checks; a message keeps the dialog open and is shown.</summary>
    public Func<string?>? Validate { get; set; }

    public FormDialog(string title, string subtitle = "", string okText = "SAQLASH")
    {
        Title = title;
        Width = 480;
        SizeToContent = SizeToContent.Height;
        MaxHeight = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        var panel = new DockPanel { Margin = new Thickness(16) };
        var head = new StackPanel();
        head.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrWhiteSpace(subtitle))
            head.Children.Add(new TextBlock { Text = subtitle, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        head.Margin = new Thickness(0, 0, 0, 8);
        var bottom = new StackPanel();
        bottom.Children.Add(_error);
        bottom.Children.Add(DialogButtons.Row(this, okText, Submit));
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        panel.Children.Add(head);
        panel.Children.Add(bottom);
        panel.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _fields });
        Content = panel;
        Loaded += (_, _) => LocalizationService.TranslateWindow(this);
    }

    public Func<string> AddText(string label, string value = "", bool required = true, string hint = "", int maxLength = 0)
    {
        var box = new TextBox { Text = value, MaxLength = maxLength, Padding = new Thickness(4) };
        Add(label, box, hint);
        if (required)
            _checks.Add(() => string.IsNullOrWhiteSpace(box.Text) ? LocalizationService.T(label) + ": " + LocalizationService.T("to'ldirilishi shart.") : null);
        return () => box.Text.Trim();
    }

    /// <summary>
    /// The number must be typed as a number within min..max; a required one must not be zero. An
    /// empty box reads as zero.
    /// </summary>
    public Func<decimal> AddNumber(string label, decimal value, decimal min, decimal max, bool required = false, string hint = "")
    {
        var shown = value.ToString("0.#####", CultureInfo.InvariantCulture);
        var box = new TextBox { Text = shown, Padding = new Thickness(4) };
        Add(label, box, hint);
        // A field whose minimum has a fraction takes quantities (kg, l): "2,250" is 2.25 there, not
        // 2 250 as a sum would be. The value shown at first reads back as itself (1.125 kg too).
        bool quantity = min != decimal.Truncate(min);
        bool Parse(out decimal v)
        {
            v = value;
            return box.Text == shown || (quantity ? NumberParser.TryParseDecimal(box.Text, out v) : NumberParser.TryParseMoney(box.Text, out v));
        }
        decimal Read() => Parse(out var v) ? v : 0;
        _checks.Add(() =>
        {
            var name = LocalizationService.T(label) + ": ";
            if (!string.IsNullOrWhiteSpace(box.Text) && !Parse(out _))
                return name + LocalizationService.T("son kiriting.");
            var v = Read();
            if (required && v == 0) return name + LocalizationService.T("to'ldirilishi shart.");
            return v < min || v > max
                ? name + $"{min.ToString("0.#####", CultureInfo.InvariantCulture)} — {max.ToString("0.#####", CultureInfo.InvariantCulture)} " + LocalizationService.T("oralig'ida bo'lishi kerak.")
                : null;
        });
        return Read;
    }

    /// <summary>With no selected item given, the first item is selected.</summary>
    public Func<T> AddChoice<T>(string label, IEnumerable<T> items, Func<T, string> display, T? selected = default, string hint = "")
    {
        var list = items.ToList();
        var combo = new ComboBox();
        // The window's translation does not reach plain combo items; the choice is read by index.
        foreach (var item in list) combo.Items.Add(LocalizationService.T(display(item)));
        var index = selected is null ? -1 : list.FindIndex(x => EqualityComparer<T>.Default.Equals(x, selected));
        combo.SelectedIndex = list.Count == 0 ? -1 : Math.Max(index, 0);
        Add(label, combo, hint);
        _checks.Add(() => combo.SelectedIndex < 0 ? LocalizationService.T(label) + ": " + LocalizationService.T("tanlang.") : null);
        return () => combo.SelectedIndex < 0 ? default! : list[combo.SelectedIndex];
    }

    /// <summary>A list to pick from that also takes a new typed value.</summary>
    public Func<string> AddEditableChoice(string label, IEnumerable<string> items, string value, bool required = false, string hint = "")
    {
        var combo = new ComboBox { IsEditable = true, ItemsSource = items.ToList(), Text = value };
        Add(label, combo, hint);
        if (required)
            _checks.Add(() => string.IsNullOrWhiteSpace(combo.Text) ? LocalizationService.T(label) + ": " + LocalizationService.T("to'ldirilishi shart.") : null);
        return () => combo.Text.Trim();
    }

    public Func<bool> AddCheck(string label, bool value)
    {
        var check = new CheckBox { Content = label, IsChecked = value, Margin = new Thickness(0, 6, 0, 6) };
        _fields.Children.Add(check);
        return () => check.IsChecked == true;
    }

    private void Add(string label, Control input, string hint)
    {
        _fields.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 2), TextWrapping = TextWrapping.Wrap });
        _fields.Children.Add(input);
        if (!string.IsNullOrWhiteSpace(hint))
            _fields.Children.Add(new TextBlock { Text = hint, Foreground = Brushes.Gray, FontSize = 11, TextWrapping = TextWrapping.Wrap });
    }

    private void Submit()
    {
        var message = _checks.Select(check => check()).FirstOrDefault(m => m is not null) ?? Validate?.Invoke();
        if (message is null)
        {
            DialogResult = true;
            return;
        }
        _error.Text = LocalizationService.T(message);
        _error.Visibility = Visibility.Visible;
    }
}
