/*
 * Drives the report period picker and the QR menu settings panel. ShowDailyReport stores the day
 * in reportDailyDate and switches the period combo to index 0, leaving the refresh to its
 * SelectionChanged handler; CurrentReportPayments then reads the range and drops cancelled
 * receipts. The combo helpers build items whose Tag or index the settings read back. The QR
 * handlers change store.Data.Settings or table tokens, save, and call store.QrMenuResync only
 * after a successful save; printing builds one FlowDocument block per active table.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using CYLABEX.Models;
using CYLABEX.Services;

namespace CYLABEX;

/// <summary>Hisobotlar sahifasining davr tanlovi va Sozlamalar → QR menyu bo'limi.</summary>
public partial class MainWindow
{
    // ---- Reports ----

    /// <summary>Report periods in the order CurrentReportRange reads the index: 0 day, 1 week, 2 month, 3 dates.</summary>
    private static readonly string[] ReportTypes = ["Kunlik", "Haftalik", "Oylik", "Sana oralig'i"];

    /// <summary>
    /// Every period change, whether from the user or from ShowDailyReport, goes through this
    /// refresh.
    /// </summary>
    private void ReportTypeInput_SelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshReports();

    private void ReportToday_Click(object s, RoutedEventArgs e) => ShowDailyReport(DateTime.Today);

    private void ReportYesterday_Click(object s, RoutedEventArgs e) => ShowDailyReport(DateTime.Today.AddDays(-1));

    private void ShowDailyReport(DateTime day)
    {
        // The day is stored before the index changes, so the refresh raised by the change already
        // sees it; setting the index it already has raises no SelectionChanged, hence the direct
        // call.
        reportDailyDate = day;
        // Switching the period refreshes through SelectionChanged.
        if (ReportTypeInput.SelectedIndex == 0) RefreshReports();
        else ReportTypeInput.SelectedIndex = 0;
    }

    /// <summary>The period's receipts, newest first; cancelled ones are left out (RefreshReports counts them apart).</summary>
    private List<PaymentRecord> CurrentReportPayments()
    {
        var range = CurrentReportRange();
        // Receipts come from the store for the range's From and To; cancelled ones are filtered
        // out and the rest sorted by Time descending.
        return store.PaymentsBetween(range.From, range.To).Where(p => !p.Cancelled).OrderByDescending(p => p.Time).ToList();
    }

    private static string Csv(string? value) => PosHelpers.Csv(value);

    /// <summary>Columns of the report's receipt list (refund, cancel and fiscal sign pick a row there).</summary>
    private static GridView ReportPaymentColumns()
    {
        var view = new GridView();
        // Each tuple is header, bound property and format string; a null format shows the value as
        // is, "N0" gives a number with group separators and no decimals, and the time shows
        // day.month hours:minutes.
        foreach (var (header, path, format) in new[]
                 {
                     ("Vaqt", nameof(PaymentRecord.Time), "dd.MM HH:mm"),
                     ("Chek", nameof(PaymentRecord.ReceiptNo), null),
                     ("Manba", nameof(PaymentRecord.Reference), null),
                     ("To'lov", nameof(PaymentRecord.Type), null),
                     ("Summa", nameof(PaymentRecord.Amount), "N0"),
                     ("Kassir", nameof(PaymentRecord.Cashier), null),
                     ("Qaytarilgan chek", nameof(PaymentRecord.RefundOf), null),
                     ("Fiskal belgi", nameof(PaymentRecord.FiscalSign), null)
                 })
            view.Columns.Add(new GridViewColumn { Header = header, DisplayMemberBinding = new Binding(path) { StringFormat = format } });
        return view;
    }

    // ---- View helpers for the settings combo boxes ----

    /// <summary>
    /// A fixed choice whose Content is a value the settings read back (font, size): bound, so the
    /// window's translation leaves it as it is; Tag holds the same value.
    /// </summary>
    private static ComboBoxItem LayoutValueItem(string value)
    {
        var item = new ComboBoxItem { Tag = value };
        item.SetBinding(ContentControl.ContentProperty, new Binding { Source = value });
        return item;
    }

    /// <summary>A closed list of labelled choices; the settings read the index or the Tag (value).</summary>
    private static ComboBox LayoutChoice(params (string Text, string Value)[] items)
    {
        var combo = new ComboBox { MinWidth = 180, Margin = new Thickness(4) };
        // The text is the label shown; Tag holds the value the settings store.
        foreach (var (text, value) in items) combo.Items.Add(new ComboBoxItem { Content = text, Tag = value });
        return combo;
    }

    private static void LayoutChoices(ComboBox combo, params string[] items)
    {
        // These items have no Tag, so only the index tells the choices apart; the first is
        // selected so the combo does not start empty.
        foreach (var text in items) combo.Items.Add(new ComboBoxItem { Content = text });
        combo.SelectedIndex = 0;
    }

    // ---- Settings → QR menu ----

    private void LoadQrMenuSettings()
    {
        var s = store.Data.Settings;
        QrMenuEnabledInput.IsChecked = s.QrMenuEnabled;
        QrMenuUrlInput.Text = s.QrMenuUrl;
        QrMenuCodeText.Text = string.IsNullOrWhiteSpace(s.QrMenuRestaurantCode)
            ? "Restoran kodi: hali berilmagan"
            : "Restoran kodi: " + s.QrMenuRestaurantCode;
        QrMenuStatusText.Text = store.QrMenuStatus;
    }

    private void QrMenuSave_Click(object s, RoutedEventArgs e)
    {
        var enabled = QrMenuEnabledInput.IsChecked == true;
        // The plan is checked only when enabling; switching the QR menu off is always allowed.
        if (enabled && !RequirePlan(PlanFeature.QrMenu)) return;
        var text = QrMenuUrlInput.Text.Trim();
        var url = QrMenuBridgeService.NormalizeUrl(text);
        // A URL NormalizeUrl cannot accept is refused when the menu is on or the field is not
        // empty; a blank field with the menu off saves as an empty URL.
        if (url == null && (enabled || text.Length > 0))
        {
            Msg.Show("QR menyu sayti manzilini to'liq kiriting, masalan: https://menu.example.uz/", "CYLABEX", icon: MessageBoxImage.Warning);
            return;
        }
        var settings = store.Data.Settings;
        settings.QrMenuEnabled = enabled;
        settings.QrMenuUrl = url ?? "";
        Audit("QR_MENU_SAVE", "SETTINGS", (enabled ? "YOQILDI" : "O'CHIRILDI") + "; " + settings.QrMenuUrl);
        // A failed save stops here, before the resync, the panel reload and the success message.
        if (!store.Save()) return;
        store.QrMenuResync();
        LoadQrMenuSettings();
        Msg.Show("QR menyu sozlamalari saqlandi.", "CYLABEX");
    }

    /// <summary>Prints one QR code per active table; a table without a token gets one first.</summary>
    private void QrMenuPrint_Click(object s, RoutedEventArgs e)
    {
        if (!RequirePlan(PlanFeature.QrMenu)) return;
        var site = store.Data.Settings.QrMenuUrl;
        // The saved URL is checked, not the text box, so unsaved edits are never printed.
        if (QrMenuBridgeService.NormalizeUrl(site) == null) { Msg.Show("Avval QR menyu sayti manzilini saqlang.", "CYLABEX"); return; }
        // Inactive tables are skipped; the rest print grouped by hall, then by table number.
        var tables = store.Data.TableDefinitions.Where(t => t.Active).OrderBy(t => t.HallId).ThenBy(t => t.Number).ToList();
        if (tables.Count == 0) { Msg.Show("Faol stol yo'q. Avval Admin → Stollar bo'limida stol qo'shing.", "CYLABEX"); return; }
        // With renew false only tables missing a token get one; the returned count decides whether
        // anything needs saving and syncing.
        var added = PosHelpers.AssignQrTokens(tables, renew: false);
        if (added > 0)
        {
            Audit("QR_TOKENS", "TABLE", $"{added} ta stolga QR kod berildi");
            // If the new tokens cannot be saved, nothing is printed.
            if (!store.Save()) return;
            // The site must know the new tokens before a guest scans them.
            store.QrMenuResync();
        }

        // The token work above is already saved; only the print dialog and printing are covered by
        // this catch.
        try
        {
            var print = new PrintDialog();
            if (print.ShowDialog() != true) return;
            var doc = new FlowDocument
            {
                PagePadding = new Thickness(40),
                ColumnWidth = print.PrintableAreaWidth,
                FontFamily = new FontFamily("Arial")
            };
            foreach (var table in tables)
            {
                // The null-forgiving operator leans on the URL check and the token assignment
                // above.
                var link = PosHelpers.QrMenuLink(site, table.QrToken)!;
                // A table whose hall is not found gets an empty hall name, and the " • " suffix is
                // dropped.
                var hall = store.Data.Halls.FirstOrDefault(h => h.Id == table.HallId)?.Name ?? "";
                doc.Blocks.Add(new BlockUIContainer(new StackPanel
                {
                    Margin = new Thickness(0, 0, 0, 30),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        new TextBlock { Text = store.Data.Settings.RestaurantName, FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center },
                        new TextBlock { Text = table.Name + (hall.Length > 0 ? " • " + hall : ""), FontSize = 24, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center },
                        new Image { Source = QrImage(link), Width = 220, Height = 220 },
                        new TextBlock { Text = "Menyu va buyurtma uchun skanerlang", FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center },
                        new TextBlock { Text = link, FontSize = 9, HorizontalAlignment = HorizontalAlignment.Center }
                    }
                }));
            }
            print.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "CYLABEX QR menyu");
            // Logged only after PrintDocument returns; cancelling the print dialog returns earlier
            // with no QR_PRINT record.
            Audit("QR_PRINT", "TABLE", $"{tables.Count} ta stol");
        }
        catch (Exception ex)
        {
            Msg.Show("QR kodlar chop etilmadi:\n" + ex.Message, "CYLABEX", icon: MessageBoxImage.Error);
        }
    }

    private void QrMenuNewTokens_Click(object s, RoutedEventArgs e)
    {
        if (!RequirePlan(PlanFeature.QrMenu)) return;
        if (store.Data.TableDefinitions.Count == 0) { Msg.Show("Stol yo'q.", "CYLABEX"); return; }
        if (Msg.Show("Barcha stollarga yangi QR kod beriladi, eski chop etilgan kodlar ishlamay qoladi. Davom etilsinmi?",
                "CYLABEX", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // renew true gives every table a new token, inactive ones included, unlike printing, which
        // only touches active tables.
        var changed = PosHelpers.AssignQrTokens(store.Data.TableDefinitions, renew: true);
        Audit("QR_TOKENS_NEW", "TABLE", $"{changed} ta stol");
        // A failed save returns before the resync and before telling the user the codes were
        // replaced.
        if (!store.Save()) return;
        store.QrMenuResync();
        Msg.Show("Yangi QR kodlar berildi. Ularni \"Chop etish\" tugmasi bilan chiqaring.", "CYLABEX");
    }

    private void QrMenuReconnect_Click(object s, RoutedEventArgs e)
    {
        // There is no plan check here; it only re-syncs and shows the status the store reports
        // afterwards.
        store.QrMenuResync();
        QrMenuStatusText.Text = store.QrMenuStatus;
    }
}
