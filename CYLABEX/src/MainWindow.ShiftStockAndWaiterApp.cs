/*
 * Handles the cash-shift lifecycle, the stock screens, the inventory export and the waiter-app
 * settings, plus the update-download window. All of these read and change store.Data and persist
 * it with store.Save. A shift opens with a starting cash amount and can be viewed as an X report
 * while open. It closes, directly or through the Z report button, only when no open tables or
 * unpaid deliveries remain, and the counted cash is then stored against the expected amount. The
 * stock views merge menu and ingredient movements into one newest-first list, and the waiter-app
 * handlers save the flags, re-apply the server and show a QR code for the first address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CYLABEX.Dialogs;
using CYLABEX.Models;
using CYLABEX.Services;
using QRCoder;
using MenuItem = CYLABEX.Models.MenuItem;

namespace CYLABEX;

public partial class MainWindow : Window
{
/// <summary>Yangilanish yuklanayotganda progress ko'rsatadigan oyna.</summary>
    private async Task PrepareWithProgressAsync(UpdateManifest manifest)
    {
        // Kesh keyingi ochilishda yuklash shart emas — oyna ko'rsatib turmaslik uchun.
        var prepare = UpdatePreparer.PrepareAsync(manifest);
        // An already successful task is awaited and the method returns at once, so no window
        // flashes up when nothing has to be downloaded.
        if (prepare.IsCompletedSuccessfully) { await prepare; return; }

        var text = new TextBlock
        {
            Text = "Yangilanish yuklab olinmoqda…",
            FontSize = 14, Margin = new Thickness(0, 0, 0, 12),
            TextWrapping = TextWrapping.Wrap
        };
        // The bar runs from 0 to 1 and starts at the current Progress, so a download already under
        // way shows its real fraction before the first event arrives.
        var bar = new ProgressBar { Height = 10, Minimum = 0, Maximum = 1, Value = UpdatePreparer.Progress };
        var window = new Window
        {
            Title = $"CYLABEX {manifest.Version} — yangilanish",
            Width = 420, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this, ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.ToolWindow,
            Content = new StackPanel { Margin = new Thickness(22), Children = { text, bar } }
        };
        // Dispatcher.Invoke runs the update on the window's thread, so the bar can be set
        // whichever thread raises the event.
        Action<double> onProgress = p => Dispatcher.Invoke(() => bar.Value = p);
        UpdatePreparer.ProgressChanged += onProgress;
        window.Show();
        try
        {
            await prepare;
        }
        finally
        {
            // The handler is removed and the window closed even if preparing throws; the exception
            // still reaches the caller after this block.
            UpdatePreparer.ProgressChanged -= onProgress;
            window.Close();
        }
    }

    private void OpenShift_Click(object sender, RoutedEventArgs e)
    {
        if (store.Data.Shift.IsOpen)
        {
            Msg.Show("Smena allaqachon ochiq.");
            return;
        }

        var prompt = new PromptDialog("Smena ochish", "Boshlang'ich kassa summasi:", "0") { Owner = this };
        if (prompt.ShowDialog() != true) return;
        // Zero is accepted as a starting amount, while negative or unparsable input is rejected.
        if (!NumberParser.TryParseMoney(prompt.Value, out var amount) || amount < 0)
        {
            Msg.Show("Summa noto'g'ri kiritildi.", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The whole ShiftState is replaced, and the number continues from the previous shift:
        // after shift 5 the new one is 6, and a previous number of 0 or less gives 1. Cashier is
        // empty when no user is logged in.
        store.Data.Shift = new ShiftState
        {
            IsOpen = true,
            Number = Math.Max(1, store.Data.Shift.Number + 1),
            OpenedAt = DateTime.Now,
            Cashier = store.CurrentUser?.Name ?? "",
            OpeningCash = amount
        };
        Audit("SHIFT_OPEN", "SHIFT", $"Smena #{store.Data.Shift.Number}; {Money(amount)}");
        store.Save();
        RefreshShift();
    }

    private void CloseShift_Click(object sender, RoutedEventArgs e)
    {
        if (!store.Data.Shift.IsOpen) return;
        // Open tables and unpaid Saboy/Dastavka orders are counted separately so the message can
        // report both, and any nonzero total blocks closing.
        var openTables = store.Data.Tables.Count(x => x.IsOpen);
        var openRemote = store.Data.Deliveries.Count(IsDeliveryUnpaid);
        if (openTables + openRemote > 0)
        {
            Msg.Show($"Smena yopilmadi. {openTables} ta ochiq stol va {openRemote} ta Saboy/Dastavka buyurtmasi bor.",
                "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The prompt is pre-filled with the expected cash formatted with no decimals, so the
        // cashier only edits it when the count differs.
        var prompt = new PromptDialog("Smena yopish", "Kassadagi real naqd pul:", ExpectedCash().ToString("0")) { Owner = this };
        if (prompt.ShowDialog() != true) return;
        if (!NumberParser.TryParseMoney(prompt.Value, out var closing) || closing < 0)
        {
            Msg.Show("Summa noto'g'ri kiritildi.", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Expected cash is taken here, while IsOpen is still true, because ExpectedCash returns 0
        // once the shift is closed. With 480000 counted and 500000 expected, Difference is -20000.
        var expected = ExpectedCash();
        store.Data.Shift.ClosingCash = closing;
        store.Data.Shift.ExpectedCash = expected;
        store.Data.Shift.Difference = closing - expected;
        store.Data.Shift.ClosedAt = DateTime.Now;
        Audit("SHIFT_CLOSE", "SHIFT", $"Smena #{store.Data.Shift.Number}; Kutilgan {Money(expected)}; Real {Money(closing)}; Farq {Money(closing - expected)}");
        store.Data.Shift.IsOpen = false;
        // The report is built after IsOpen is cleared, so it shows the real cash and the
        // difference just stored.
        var report = BuildShiftReport("Z HISOBOT");
        // Printing and showing the report happen only after a successful save.
        if (!store.Save()) { RefreshShift(); return; }
        // The Z report goes out as one copy on the cashier printer, and only when a printer name
        // is set.
        if (!string.IsNullOrWhiteSpace(store.Data.Settings.CashierPrinter))
            PrintInBackground("Cashier", report, 1, "Z hisobot cheki chiqmadi.");
        Msg.Show(report, "CYLABEX Z HISOBOT");
        RefreshShift();
    }

    private decimal ExpectedCash()
    {
        var s = store.Data.Shift;
        // A closed shift always reports 0 expected cash.
        return s.IsOpen ? ShiftReports.ExpectedCash(store.Data, s) : 0;
    }

    // Smena hisoboti (To'lov turlari, Faol/Bekor, Chek tarixi) — bitta hisob, bitta joyda.
    private string BuildShiftReport(string title)
        => ShiftReports.PrintText(ShiftReports.Compute(store.Data, store.Data.Shift, DateTime.Now), title, PrintMoney);

    private async void ShiftTelegram_Click(object sender, RoutedEventArgs e)
    {
        // The busy flag ignores repeated clicks while a send is in progress, and the finally block
        // clears it even if sending throws.
        if (shiftTelegramBusy) return;
        shiftTelegramBusy = true;
        try
        {
            // A null result means the report was sent; any other value is the error text shown to
            // the user.
            var error = await store.SendShiftReportNowAsync();
            Msg.Show(error == null ? "Hisobot Telegram'ga yuborildi." : "Yuborilmadi: " + error,
                "CYLABEX", MessageBoxButton.OK, error == null ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        finally { shiftTelegramBusy = false; }
    }

    /// <summary>
    /// Cash in and cash out share one handler and differ only in the type label stored with the
    /// movement.
    /// </summary>
    private void CashIn_Click(object sender, RoutedEventArgs e) => AddCashMovement("KIRIM");
    private void CashOut_Click(object sender, RoutedEventArgs e) => AddCashMovement("CHIQIM");

    private void XReport_Click(object sender, RoutedEventArgs e)
    {
        // The X report only reads shift data and changes nothing, so it needs an open shift but no
        // save.
        if (!store.Data.Shift.IsOpen) { Msg.Show("Smena yopiq."); return; }
        Msg.Show(BuildShiftReport("X HISOBOT"), "CYLABEX X HISOBOT");
    }

    /// <summary>
    /// The Z report is the shift close itself, with the same checks and the same saving.
    /// </summary>
    private void ZReport_Click(object sender, RoutedEventArgs e) => CloseShift_Click(sender, e);

    private void RefreshShift()
    {
        var shift = store.Data.Shift;
        ShiftTitle.Text = shift.IsOpen ? $"{LocalizationService.T("SMENA OCHIQ")}  ·  #{shift.Number}" : LocalizationService.T("SMENA YOPIQ");
        // When the shift is closed, the panel shows the difference kept from the last close.
        ShiftInfo.Text = shift.IsOpen
            ? $"Kassir: {shift.Cashier}\nOchildi: {shift.OpenedAt:dd.MM.yyyy HH:mm}\nBoshlang'ich: {Money(shift.OpeningCash)}\nKutilgan naqd: {Money(ExpectedCash())}"
            : "Oxirgi farq: " + Money(shift.Difference) + "\nYangi smena oching";
        // Up to 80 non-cancelled payments and up to 40 cash movements are projected to anonymous
        // objects cast to object so both sequences can be concatenated; for cash movements the
        // reason is appended to the type and User fills the Cashier column.
        var payments = store.Data.Payments.Where(x => x.Cancelled == false).OrderByDescending(x => x.Time).Take(80).Select(x => (object)new { x.Time, Type = x.Type, x.Amount, x.Cashier })
            .Concat(store.Data.CashMovements.OrderByDescending(x => x.Time).Take(40).Select(x => (object)new { x.Time, Type = x.Type + " " + x.Reason, x.Amount, Cashier = x.User }));
        // dynamic is needed to read Time from the boxed anonymous objects; the list holds at most
        // 120 rows, newest first.
        ShiftPayments.ItemsSource = payments.OrderByDescending(x => ((dynamic)x).Time).ToList();
    }

    private string StockUser => store.CurrentUser?.Name ?? "-";

    /// <summary>
    /// These wrappers pass the current user name, or "-" when nobody is logged in, to StockOps as
    /// the author of each movement.
    /// </summary>
    private void ApplyStockMovement(MenuItem menu, int delta, string reason) => StockOps.ApplyMenuDelta(store.Data, menu, delta, reason, StockUser);
    private void ApplyRecipeStock(MenuItem menu, int menuDelta, string reason) => StockOps.ApplyRecipe(store.Data, menu, menuDelta, reason, StockUser);
    private void ApplyIngredientDelta(int ingredientId, decimal delta, string reason) => StockOps.ApplyIngredient(store.Data, ingredientId, delta, reason, StockUser);

    private void RefreshStock()
    {
        StockList.ItemsSource = store.Data.Menu.Select(m => new
        {
            m.Id, m.Name, m.Category, Price = Money(m.Price), State = LocalizationService.T(m.Active ? "FAOL" : "STOP"),
            Qty = $"{m.StockQty} {LocalizationService.T("dona")}"
        }).ToList();
        StockCount.Text = $"{store.Data.Menu.Count} ta pozitsiya";
        StockActiveMetric.Text = store.Data.Menu.Count(x => x.Active).ToString();
        StockStoppedMetric.Text = store.Data.Menu.Count(x => !x.Active).ToString();
        StockCategoriesMetric.Text = store.Data.Menu.Select(x => x.Category).Distinct().Count().ToString();
        // An item counts as low stock when fewer than 10 units are left.
        StockLowMetric.Text = store.Data.Menu.Count(x => x.StockQty < 10).ToString();
        // RawTime keeps the full timestamp for sorting, since the shown Time has only hours and
        // minutes and would misorder rows from different days.
        var rows = store.Data.StockMovements.Select(x => new StockMovementRow
        {
            RawTime = x.Time,
            Time = x.Time.ToString("HH:mm"),
            ItemName = x.ItemName,
            Delta = x.Delta > 0 ? $"+{x.Delta}" : x.Delta.ToString(),
            AfterQty = x.AfterQty.ToString(),
            Reason = x.Reason
        }).ToList();
        // Ingredient amounts keep up to three decimals and the unit: a delta of 1.5 in kg shows as
        // "+1.5 kg", and a negative one keeps its own minus sign.
        rows.AddRange(store.Data.IngredientStockMovements.Select(x => new StockMovementRow
        {
            RawTime = x.Time,
            Time = x.Time.ToString("HH:mm"),
            ItemName = x.IngredientName,
            Delta = (x.Delta > 0 ? "+" : "") + x.Delta.ToString("0.###") + " " + x.Unit,
            AfterQty = x.AfterQty.ToString("0.###") + " " + x.Unit,
            Reason = x.Reason
        }));
        // Menu and ingredient movements are ranked together and only the 30 newest are shown.
        StockMovementList.ItemsSource = rows
            .OrderByDescending(x => x.RawTime)
            .Take(30)
            .ToList();
    }

    private void StockRefresh_Click(object sender, RoutedEventArgs e) => RefreshStock();

    private void StockToggle_Click(object sender, RoutedEventArgs e)
    {
        if (StockList.SelectedItem == null) return;
        // Id is read through dynamic from the anonymous row that RefreshStock put in the list.
        var id = (int)((dynamic)StockList.SelectedItem).Id;
        var item = store.Data.Menu.FirstOrDefault(x => x.Id == id);
        if (item == null) return;
        // Toggling flips between FAOL and STOP, then the save is followed by redrawing the
        // categories, menu, stock and admin views.
        item.Active = !item.Active;
        Audit("STOCK_STATUS", "MENU", item.Name + ": " + (item.Active ? "FAOL" : "STOP"));
        store.Save();
        RenderCategories(); RenderMenu(); RefreshStock(); RefreshAdmin();
    }

    private void Inventory_Click(object sender, RoutedEventArgs e)
    {
        if (!store.Data.Settings.StockSystemEnabled) { Msg.Show("Stok tizimi o'chirilgan."); return; }
        // The export folder is Documents\CYLABEX\Inventarizatsiya; CreateDirectory leaves an
        // existing folder as it is.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CYLABEX", "Inventarizatsiya");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"inventar_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
        // The CSV is semicolon-separated: menu items are counted in "dona", and ingredients use
        // the symbol of their unit, or an empty unit when no unit matches UnitId.
        var sb = new StringBuilder("Turi;Nomi;Qoldiq;Birlik\n");
        foreach (var m in store.Data.Menu.OrderBy(x => x.Name))
            sb.AppendLine($"Taom;{m.Name};{m.StockQty};dona");
        foreach (var i in store.Data.Ingredients.OrderBy(x => x.Name))
        {
            var unit = store.Data.Units.FirstOrDefault(x => x.Id == i.UnitId)?.Symbol ?? "";
            sb.AppendLine($"Ingredient;{i.Name};{i.StockQty:0.###};{unit}");
        }
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        Audit("INVENTORY_EXPORT", "STOCK", path);
        store.Save();
        Msg.Show("Inventarizatsiya ro'yxati yaratildi:\n" + path, "CYLABEX");
    }

    // ─── Ofitsiant ilovasi ──────────────────────────────────────
    private void LoadWaiterAppSettings()
    {
        var s = store.Data.Settings;
        WaiterAppEnabledInput.IsChecked = s.WaiterAppEnabled;
        WaiterCanBillInput.IsChecked = s.WaiterCanPrintBill;
        WaiterAppStatusText.Text = store.WaiterAppStatus;
        var firstUrl = store.WaiterAppUrls.FirstOrDefault();
        // Three cases: a non-server machine gets a notice, a server with no address gets a network
        // warning, and otherwise every address is listed, one per line.
        WaiterAppUrlText.Text = !store.IsServer
            ? "Bu sozlama SERVER kompyuterida ko'rinadi."
            : firstUrl == null ? "Kompyuter tarmoqqa (Wi-Fi/LAN) ulanmagan."
            : string.Join("\n", store.WaiterAppUrls);
        // A QR code is drawn only for the first address, and only while the app is enabled.
        WaiterAppQrImage.Source = firstUrl != null && s.WaiterAppEnabled ? QrImage(firstUrl) : null;
        // Only the server can change the enable switch.
        WaiterAppEnabledInput.IsEnabled = store.IsServer;
    }

    /// <summary>
    /// Encodes the text with medium error correction as a PNG at 8 pixels per module. OnLoad reads
    /// the stream during EndInit, and Freeze makes the image read-only and usable from other
    /// threads.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage QrImage(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(8);
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = new System.IO.MemoryStream(png);
        image.EndInit();
        image.Freeze();
        return image;
    }

    private async void FirewallSetup_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireAdmin()) return;
        if (!store.IsServer)
        {
            Msg.Show("Firewall faqat SERVER kompyuterida sozlanadi.", "CYLABEX");
            return;
        }
        var node = store.Node;
        // The firewall rules are applied on a pool thread, so the window stays responsive; a null
        // result means success.
        var error = await Task.Run(() => FirewallSetup.Apply(node.ApiPort, LocalApiServer.DiscoveryPort, node.WaiterAppPort));
        // The audit entry holds either the error text or the three ports that were opened.
        Audit("FIREWALL", "SETTINGS", error ?? $"TCP {node.ApiPort}, UDP {LocalApiServer.DiscoveryPort}, TCP {node.WaiterAppPort} ochildi");
        if (error != null)
            Msg.Show(error, "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning);
        else
            Msg.Show($"Windows Firewall sozlandi: CLIENT kompyuterlar (port {node.ApiPort}) va ofitsiant telefonlari (port {node.WaiterAppPort}) endi ulana oladi.", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void WaiterAppSave_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireAdmin()) return;
        // Turning the app on needs the WaiterApp plan feature; without it the box is unchecked and
        // nothing is saved.
        if (WaiterAppEnabledInput.IsChecked == true && !RequirePlan(PlanFeature.WaiterApp))
        {
            WaiterAppEnabledInput.IsChecked = false;
            return;
        }
        var s = store.Data.Settings;
        s.WaiterAppEnabled = WaiterAppEnabledInput.IsChecked == true;
        s.WaiterCanPrintBill = WaiterCanBillInput.IsChecked == true;
        Audit("WAITER_APP_SETTINGS", "SETTINGS", (s.WaiterAppEnabled ? "yoqildi" : "o'chirildi") + "; hisob: " + (s.WaiterCanPrintBill ? "ha" : "yo'q"));
        // The waiter app is re-applied only after the settings are saved, and the screen is
        // reloaded afterwards to show the new status and QR code.
        if (!store.Save()) return;
        var error = await store.ApplyWaiterAppAsync();
        LoadWaiterAppSettings();
        if (error != null)
            Msg.Show(error, "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning);
        else if (s.WaiterAppEnabled)
            Msg.Show("Ofitsiant ilovasi yoqildi. Telefon kamerasi bilan QR kodni skanerlang.", "CYLABEX");
    }

    /// <summary>
    /// Builds an order-independent key from the lines that have stock applied: MenuItemId 7 with 2
    /// and MenuItemId 3 with 1, plus a line with 0, give "3:1;7:2". The sort is ordinal on strings,
    /// so "10:1" comes before "3:1".
    /// </summary>
    private static string LinesSignature(IEnumerable<OrderLine> lines) =>
        string.Join(";", lines.Where(l => l.StockAppliedQty > 0).Select(l => $"{l.MenuItemId}:{l.StockAppliedQty}").OrderBy(x => x, StringComparer.Ordinal));
}
