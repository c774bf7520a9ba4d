using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CYLABEX.Models;
using CYLABEX.Services;

namespace CYLABEX.Dialogs;

/// <summary>
/// Olib ketish / yetkazma buyurtmasi uchun mijoz ma'lumoti. Daftardagi telefon kiritilsa ism va
/// manzil o'zi to'ladi; yetkazmaga telefon va manzil shart.
/// </summary>
public class DeliveryInfoDialog : Window
{
    private readonly AppData _data;
    private readonly bool _isDelivery;
    private readonly TextBox _name = Input(), _phone = Input(), _note = Input(), _fee = Input();
    private readonly ComboBox _address = new() { IsEditable = true, Padding = new Thickness(4) };
    private readonly TextBlock _error = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

    public DeliveryInfo? Result { get; private set; }

    public DeliveryInfoDialog(AppData data, bool isDelivery, decimal defaultFee, DeliveryOrder? existing = null)
    {
        _data = data;
        _isDelivery = isDelivery;
        Title = isDelivery ? "Yetkazib berish" : "Olib ketish";
        Width = 440;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = Title, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        Field(panel, isDelivery ? "Telefon" : "Telefon (ixtiyoriy)", _phone);
        Field(panel, "Mijoz ismi", _name);
        if (isDelivery)
        {
            Field(panel, "Manzil", _address);
            Field(panel, "Yetkazish narxi (so'm)", _fee);
        }
        Field(panel, "Izoh", _note);
        panel.Children.Add(_error);
        panel.Children.Add(DialogButtons.Row(this, "SAQLASH", Submit));
        Content = panel;

        // An order being edited keeps its data; the placeholder name "Dastavka #5" counts as none.
        _phone.Text = existing?.Phone ?? "";
        _name.Text = existing is null || existing.Customer == existing.Type + " #" + existing.Id ? "" : existing.Customer;
        _address.Text = existing?.Address ?? "";
        _note.Text = existing?.Note ?? "";
        _fee.Text = (existing?.DeliveryFee ?? defaultFee).ToString("0.##", CultureInfo.InvariantCulture);
        _phone.LostFocus += (_, _) => FillFromCustomerBook();
        Loaded += (_, _) =>
        {
            LocalizationService.TranslateWindow(this);
            _phone.Focus();
        };
    }

    /// <summary>A known phone offers the customer's addresses and fills blank name and address.</summary>
    private void FillFromCustomerBook()
    {
        var customer = CustomerBook.Find(_data, _phone.Text);
        if (customer is null) return;
        if (string.IsNullOrWhiteSpace(_name.Text)) _name.Text = customer.Name;
        _address.ItemsSource = customer.Addresses;
        if (string.IsNullOrWhiteSpace(_address.Text)) _address.Text = customer.Addresses.FirstOrDefault() ?? "";
    }

    private void Submit()
    {
        var phone = CustomerBook.NormalizePhone(_phone.Text);
        decimal fee = 0;
        string? error = null;
        if (_isDelivery && phone.Length == 0) error = "Yetkazma uchun telefon raqamini kiriting.";
        else if (_isDelivery && string.IsNullOrWhiteSpace(_address.Text)) error = "Yetkazma uchun manzilni kiriting.";
        else if (_isDelivery && (!NumberParser.TryParseMoney(_fee.Text, out fee) || fee < 0)) error = "Yetkazish narxi noto'g'ri.";
        if (error is not null)
        {
            _error.Text = LocalizationService.T(error);
            _error.Visibility = Visibility.Visible;
            return;
        }
        // Takeaway has no address or fee; "Olib ketadi" is the mark CustomerBook skips.
        Result = new DeliveryInfo(_name.Text.Trim(), phone, _isDelivery ? _address.Text.Trim() : "Olib ketadi", _note.Text.Trim(), fee);
        DialogResult = true;
    }

    private static TextBox Input() => new() { Padding = new Thickness(4) };

    private static void Field(Panel panel, string label, Control input)
    {
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 2) });
        panel.Children.Add(input);
    }
}
