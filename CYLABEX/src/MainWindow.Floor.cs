using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using CYLABEX.Dialogs;
using CYLABEX.Models;
using CYLABEX.Services;
using CYLABEX.Views;
using MenuItem = CYLABEX.Models.MenuItem;

namespace CYLABEX;

/// <summary>Zal (stollar), buyurtma sahifasi, kassa va to'lovlar, oshxona ranglari va QR chaqiruvlar.</summary>
public partial class MainWindow
{
    private TableOrder? selectedTable;
    private DeliveryOrder? selectedDelivery;
    // A table opened on a free number exists only here until its first save adds it to the store.
    private bool unsavedNewTable;
    private DispatcherTimer? syncTimer;
    private DateTime lastTimerRefresh;
    private string navDensityLanguage = "";
    private TableViewFilter tableViewFilter = TableViewFilter.All;
    // Customer of a "Nasiya" payment between DebtPay_Click and ApplyPaymentExtras.
    private (string Phone, string Name)? pendingDebtCustomer;
    private bool shiftTelegramBusy;
    // The order page was opened from the cashier page, so "Orqaga" goes back there.
    private bool orderFromCashier;
    private bool fillingCashSelector, cashSelectorWired;
    private readonly Dictionary<int, (string Base64, ImageSource Image)> menuImages = [];

    private static readonly string[] DiscountKinds = ["Foiz (%)", "Summa (so'm)"];

    /// <summary>Payment types a split or a debt repayment can take: cash first, then card, then the other active types.</summary>
    private string[] SplitPaymentTypes => PaymentTypeNames();
    private string[] DebtPayTypes => PaymentTypeNames();

    [DllImport("user32.dll")]
    private static extern bool IsWindowEnabled(IntPtr hWnd);

    /// <summary>The element itself or its nearest ancestor of type T; text runs are walked up the logical tree.</summary>
    private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        for (var d = child; d != null; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is T found) return found;
        return null;
    }

    private static string Translate(string text) => LocalizationService.T(text);

    /// <summary>
    /// QQS of a payment as stored with it: only a VAT payer with tax receipts on has one, the same
    /// case in which the receipt prints "shu jumladan QQS".
    /// </summary>
    private decimal VatOf(decimal amount)
    {
        var s = store.Data.Settings;
        return s.TaxEnabled && s.TaxVatPayer ? TaxCalculator.VatIncluded(amount, s.TaxVatRate) : 0m;
    }

    /// <summary>MXIK printed for a receipt line: the dish's own code, else the default from the tax settings.</summary>
    private string MxikOf(int menuItemId)
    {
        var own = store.Data.Menu.FirstOrDefault(m => m.Id == menuItemId)?.MxikCode;
        return string.IsNullOrWhiteSpace(own) ? store.Data.Settings.TaxDefaultMxik : own;
    }

    /// <summary>Kitchen, dashboard and delivery screens count an order as open until it is delivered, paid, closed or cancelled.</summary>
    private static bool IsDeliveryOpen(DeliveryOrder order) => DeliveryTiming.IsActive(order);

    /// <summary>The cashier still takes payment for a delivered order: the courier collects on delivery.</summary>
    private static bool IsDeliveryUnpaid(DeliveryOrder order) => order.Status is not ("To'landi" or "Yopildi" or "Bekor qilindi");

    private string[] PaymentTypeNames() => new[] { "Naqd", "Karta" }
        .Concat(store.Data.PaymentTypes.Where(p => p.Active && !IsFixedPaymentType(p.Name)).OrderBy(p => p.Id).Select(p => p.Name))
        .ToArray();

    /// <summary>Cash and card have their own buttons and a debt sale its own dialog.</summary>
    private static bool IsFixedPaymentType(string name) =>
        name.Equals("Naqd", StringComparison.OrdinalIgnoreCase) || name.Equals("Karta", StringComparison.OrdinalIgnoreCase)
        || name.Equals(DebtBook.PaymentType, StringComparison.OrdinalIgnoreCase);

    private string TableTitle(int tableNo)
    {
        var name = store.Data.TableDefinitions.FirstOrDefault(t => t.Number == tableNo)?.Name;
        return string.IsNullOrWhiteSpace(name) ? $"{LocalizationService.T("Stol")} {tableNo}" : name;
    }

    private static string MinutesText(int minutes) =>
        minutes >= 60 ? $"{minutes / 60} {LocalizationService.T("soat")} {minutes % 60:00} {LocalizationService.T("daq")}" : $"{minutes} {LocalizationService.T("daq")}";

    private static SolidColorBrush Paint(string hex)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }

    // ===== STOLLAR =====

    private void RenderTables()
    {
        if (TablesWrap == null) return;
        HallFilterInput.DisplayMemberPath = nameof(HallDefinition.Name);
        UpdateTableFilterButtons();
        var now = DateTime.Now;
        int hallId = (HallFilterInput.SelectedItem as HallDefinition)?.Id ?? 0;
        string me = store.CurrentUser?.Name ?? "";
        var definitions = store.Data.TableDefinitions.Where(t => t.Active && (hallId == 0 || t.HallId == hallId))
            .OrderBy(t => t.HallId).ThenBy(t => t.Number).ToList();
        int busy = 0, free = 0;
        decimal amount = 0;
        TableOrder? longest = null;
        TablesWrap.Children.Clear();
        foreach (var def in definitions)
        {
            var order = store.FindTable(def.Number);
            // The stats count the whole hall; the All / Active / Mine filter only hides cards.
            if (order == null) free++;
            else
            {
                busy++;
                amount += Grand(order);
                if (longest == null || order.OpenedAt < longest.OpenedAt) longest = order;
            }
            bool mine = order != null && order.Waiter == me;
            if (tableViewFilter == TableViewFilter.Active && order == null) continue;
            if (tableViewFilter == TableViewFilter.Mine && !mine) continue;
            int minutes = order == null ? 0 : (int)Math.Max(0, (now - order.OpenedAt).TotalMinutes);
            var booking = ReservationBook.ActiveFor(store.Data, def.Number, now);
            var card = new TableCardModel(
                string.IsNullOrWhiteSpace(def.Name) ? $"{LocalizationService.T("Stol")} {def.Number}" : def.Name,
                store.Data.Halls.FirstOrDefault(h => h.Id == def.HallId)?.Name ?? "",
                order != null,
                order?.Waiter ?? "",
                order == null ? "" : Money(Grand(order)),
                order == null ? "" : MinutesText(minutes),
                order?.Lines.Sum(l => l.Pieces) ?? 0,
                mine,
                minutes,
                booking == null ? null : $"{LocalizationService.T("Bron")} {booking.Time:HH:mm} • {booking.Name} ({booking.Guests} {LocalizationService.T("kishi")})");
            TablesWrap.Children.Add(TableCard(card, def.Number));
        }
        TablesStatBusy.Text = $"{LocalizationService.T("Band")}: {busy}";
        TablesStatFree.Text = $"{LocalizationService.T("Bo'sh")}: {free}";
        TablesStatAmount.Text = $"{LocalizationService.T("Ochiq hisob")}: {Money(amount)}";
        TablesStatLongest.Text = longest == null
            ? $"{LocalizationService.T("Eng uzoq")}: —"
            : $"{LocalizationService.T("Eng uzoq")}: {TableTitle(longest.TableNo)} — {MinutesText((int)Math.Max(0, (now - longest.OpenedAt).TotalMinutes))}";
    }

    private Button TableCard(TableCardModel m, int tableNo)
    {
        var lines = new StackPanel();
        lines.Children.Add(new TextBlock { Text = m.Title, FontSize = 16, FontWeight = FontWeights.SemiBold });
        if (!string.IsNullOrWhiteSpace(m.Hall)) lines.Children.Add(new TextBlock { Text = m.Hall, FontSize = 11, Foreground = Brushes.DimGray });
        lines.Children.Add(new TextBlock { Text = LocalizationService.T(m.IsBusy ? "Band" : "Bo'sh"), FontWeight = FontWeights.SemiBold });
        if (m.IsBusy)
        {
            lines.Children.Add(new TextBlock { Text = m.Amount });
            lines.Children.Add(new TextBlock { Text = $"{m.Waiter} • {m.ItemCount} {LocalizationService.T("ta")}", FontSize = 12 });
            lines.Children.Add(new TextBlock { Text = m.Elapsed, FontSize = 12 });
        }
        if (m.Reservation != null) lines.Children.Add(new TextBlock { Text = m.Reservation, FontSize = 11, Foreground = Brushes.DarkGoldenrod, TextWrapping = TextWrapping.Wrap });
        var card = new Button
        {
            Content = lines,
            Width = 150,
            MinHeight = 110,
            Margin = new Thickness(6),
            Padding = new Thickness(8),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Top,
            Background = !m.IsBusy ? (m.Reservation != null ? Paint("#FEF3C7") : Paint("#DCFCE7"))
                : m.IsMine ? Paint("#DBEAFE") : Paint("#FEE2E2")
        };
        card.Click += (_, _) => OpenTable(tableNo, false);
        return card;
    }

    private void UpdateTableFilterButtons()
    {
        var active = tableViewFilter == TableViewFilter.Active ? TableFilterActiveButton
            : tableViewFilter == TableViewFilter.Mine ? TableFilterMineButton : TableFilterAllButton;
        foreach (var button in new[] { TableFilterAllButton, TableFilterActiveButton, TableFilterMineButton })
            button.Style = ReferenceEquals(button, active) ? (Style)FindResource("NavBtnActive") : null;
    }

    /// <summary>
    /// Opens a table on the order page: its open order as an editable copy, or a new order that
    /// reaches the store only on its first save.
    /// </summary>
    private void OpenTable(int tableNo, bool fromCashier)
    {
        if (!RequirePermission(r => r.CanOrder, "buyurtma olish")) return;
        var order = store.FindTable(tableNo);
        var role = CurrentRoleProfile();
        // The same rule as the waiter phone app: another waiter's table needs the right to edit it
        // (the cashier may always add to it).
        if (order != null && order.Waiter != (store.CurrentUser?.Name ?? "") && !(role.CanEditOtherWaiterOrders || role.CanAdmin || role.CanCashier))
        {
            Msg.Show($"{TableTitle(tableNo)} — {order.Waiter} {LocalizationService.T("buyurtmasi. Boshqa ofitsiant buyurtmasini o'zgartirishga huquqingiz yo'q.")}");
            return;
        }
        orderContext = "Table";
        orderFromCashier = fromCashier;
        selectedDelivery = null;
        draftLines.Clear();
        voidReasons.Clear();
        if (order != null)
        {
            selectedTable = order;
            unsavedNewTable = false;
            foreach (var line in CloneLines(order.Lines)) draftLines.Add(line);
            draftBaseSignature = LinesSignature(order.Lines);
        }
        else
        {
            selectedTable = new TableOrder { TableNo = tableNo, Waiter = store.CurrentUser?.Name ?? "" };
            unsavedNewTable = true;
            draftBaseSignature = "";
        }
        selectedCategory = "Barchasi";
        MenuSearch.Text = "";
        OrderPageTitle.Text = TableTitle(tableNo);
        OrderPageSubtitle.Text = order != null
            ? $"{LocalizationService.T("Ofitsiant")}: {order.Waiter} • {LocalizationService.T("ochilgan")} {order.OpenedAt:HH:mm} • {Money(Grand(order))}"
            : LocalizationService.T("Yangi buyurtma. Taomlarni tanlang va saqlang — yangi taomlar oshxonaga chiqadi.");
        ShowPage(OrderPage);
        RenderCategories();
        RenderMenu();
        UpdateDraftTotal();
    }

    // ===== BUYURTMA SAHIFASI =====

    private void RenderCategories()
    {
        if (CategoryPanel == null) return;
        var names = new List<string> { "Barchasi" };
        names.AddRange(store.Data.Categories.Where(c => c.Active).OrderBy(c => c.Priority).ThenBy(c => c.Name).Select(c => c.Name));
        if (!names.Contains(selectedCategory)) selectedCategory = "Barchasi";
        CategoryPanel.Children.Clear();
        foreach (var name in names)
        {
            var button = LayoutButton(name, (_, _) => { selectedCategory = name; RenderCategories(); RenderMenu(); });
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            if (name == selectedCategory) button.Style = (Style)FindResource("NavBtnActive");
            CategoryPanel.Children.Add(button);
        }
    }

    private void RenderMenu()
    {
        if (MenuWrap == null) return;
        SelectedLines.ItemTemplate ??= DraftLineTemplate();
        var hidden = store.Data.Categories.Where(c => !c.Active).Select(c => c.Name).ToHashSet();
        var category = store.Data.Categories.FirstOrDefault(c => c.Name == selectedCategory);
        string search = MenuSearch.Text.Trim();
        var items = store.Data.Menu
            .Where(m => m.Active && !hidden.Contains(m.Category)
                        && (selectedCategory == "Barchasi" || m.Category == selectedCategory)
                        && (search.Length == 0 || m.Name.Contains(search, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(m => m.Name).ToList();
        // Tiles share the visible width: ItemsPerRow of the category (4 for "Barchasi").
        int perRow = Math.Clamp(category?.ItemsPerRow ?? 4, 1, 12);
        double width = (MenuWrap.Parent as ScrollViewer)?.ViewportWidth ?? 0;
        if (width <= 0) width = MenuWrap.ActualWidth > 0 ? MenuWrap.ActualWidth : 640;
        double tileWidth = Math.Max(90, Math.Floor(width / perRow) - 8);
        bool stockActive = StockOps.IsActive(store.Data.Settings);
        MenuWrap.Children.Clear();
        menuQtySetters.Clear();
        foreach (var item in items)
        {
            var badge = new TextBlock { FontWeight = FontWeights.Bold, Foreground = Brushes.White, Margin = new Thickness(6, 1, 6, 1) };
            var badgeBox = new Border { Background = Paint("#2563EB"), CornerRadius = new CornerRadius(8), Child = badge, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
            var body = new StackPanel();
            if (MenuImage(item) is { } image) body.Children.Add(new Image { Source = image, Height = 60, Stretch = Stretch.UniformToFill });
            body.Children.Add(new TextBlock { Text = item.Name, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            body.Children.Add(new TextBlock { Text = item.SoldByWeight ? Money(item.Price) + " / kg" : Money(item.Price) });
            if (stockActive && !item.SoldByWeight)
                body.Children.Add(new TextBlock { Text = $"{LocalizationService.T("qoldiq")}: {item.StockQty}", FontSize = 11, Foreground = item.StockQty <= 0 ? Brushes.Firebrick : Brushes.DimGray });
            var content = new Grid();
            content.Children.Add(body);
            content.Children.Add(badgeBox);
            var tile = new Button
            {
                Content = content,
                Width = tileWidth,
                MinHeight = 80,
                Margin = new Thickness(4),
                Padding = new Thickness(6),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Top
            };
            tile.Click += (_, _) => AddMenuItem(item);
            Action<int> setQty = qty =>
            {
                var line = draftLines.FirstOrDefault(l => l.MenuItemId == item.Id);
                badge.Text = line == null ? "" : line.ByWeight ? WeightInput.FormatKg(qty) : "×" + qty;
                badgeBox.Visibility = line == null ? Visibility.Collapsed : Visibility.Visible;
            };
            setQty(draftLines.FirstOrDefault(l => l.MenuItemId == item.Id)?.Qty ?? 0);
            menuQtySetters[item.Id] = setQty;
            MenuWrap.Children.Add(tile);
        }
    }

    private ImageSource MenuImage(MenuItem item)
    {
        if (string.IsNullOrWhiteSpace(item.ImageBase64)) return null;
        // Decoding every photo on each keystroke of the search box would be slow, so each is kept until it changes.
        if (menuImages.TryGetValue(item.Id, out var cached) && ReferenceEquals(cached.Base64, item.ImageBase64)) return cached.Image;
        var image = ImageFromBase64(item.ImageBase64);
        menuImages[item.Id] = (item.ImageBase64, image);
        return image;
    }

    /// <summary>A tile adds one piece to the draft (a new line or one more on the dish's line); a dish sold by weight asks for grams.</summary>
    private void AddMenuItem(MenuItem menu)
    {
        int qty = 1;
        if (menu.SoldByWeight)
        {
            var prompt = new PromptDialog(menu.Name, "Og'irligi (masalan: 450 g yoki 0,5 kg):") { Owner = this };
            if (prompt.ShowDialog() != true) return;
            if (!WeightInput.TryParseGrams(prompt.Value, out qty)) { Msg.Show("Og'irlik noto'g'ri (masalan: 450 g yoki 0,5 kg)."); return; }
        }
        var line = draftLines.FirstOrDefault(l => l.MenuItemId == menu.Id);
        // The same stock check as the save, told at the tile rather than after the whole order is taken.
        int change = (line?.Qty ?? 0) + qty - (line?.StockAppliedQty ?? 0);
        if (StockOps.IsActive(store.Data.Settings) && !menu.SoldByWeight && menu.StockQty < change)
        {
            Msg.Show(menu.Name + " omborda yetarli emas.\nMavjud: " + menu.StockQty + " dona", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (line == null)
            draftLines.Add(new OrderLine { MenuItemId = menu.Id, Name = menu.Name, Price = menu.Price, Qty = qty, ByWeight = menu.SoldByWeight });
        else if (line.Qty + qty > (line.ByWeight ? WeightInput.MaxGrams : 999)) { Msg.Show("Miqdor juda katta."); return; }
        else line.Qty += qty;
        DraftChanged(menu.Id);
    }

    /// <summary>
    /// Sets a draft line's quantity (0 removes it). Going below what was already sent to the kitchen
    /// needs a reason, which the cancel ticket prints when the order is saved.
    /// </summary>
    private void SetDraftQty(OrderLine line, int qty)
    {
        if (qty < line.StockAppliedQty && !voidReasons.ContainsKey(line.MenuItemId))
        {
            var prompt = new PromptDialog("Taomni bekor qilish", $"{line.Name} — {LocalizationService.T("oshxonaga yuborilgan. Bekor qilish sababini yozing:")}") { Owner = this };
            if (prompt.ShowDialog() != true || string.IsNullOrWhiteSpace(prompt.Value)) return;
            voidReasons[line.MenuItemId] = prompt.Value.Trim();
        }
        if (qty <= 0) draftLines.Remove(line);
        else line.Qty = qty;
        DraftChanged(line.MenuItemId);
    }

    private void DraftChanged(int menuItemId)
    {
        SelectedLines.Items.Refresh();
        if (menuQtySetters.TryGetValue(menuItemId, out var set)) set(draftLines.FirstOrDefault(l => l.MenuItemId == menuItemId)?.Qty ?? 0);
        UpdateDraftTotal();
    }

    private void DraftMinus_Click(object sender, RoutedEventArgs e)
    {
        // A weighed line has no piece steps: minus takes it off.
        if ((sender as Button)?.Tag is OrderLine line) SetDraftQty(line, line.ByWeight ? 0 : line.Qty - 1);
    }

    private void DraftPlus_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not OrderLine line) return;
        var menu = store.Data.Menu.FirstOrDefault(m => m.Id == line.MenuItemId);
        if (menu != null && line.ByWeight) AddMenuItem(menu);
        else if (line.Qty < 999) SetDraftQty(line, line.Qty + 1);
    }

    private void DraftRemove_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is OrderLine line) SetDraftQty(line, 0);
    }

    /// <summary>Row of SelectedLines: name and note, − qty +, sum, note and remove; each button's Tag is the line.</summary>
    private DataTemplate DraftLineTemplate()
    {
        FrameworkElementFactory Text(string path, double size, string format = null)
        {
            var f = new FrameworkElementFactory(typeof(TextBlock));
            f.SetBinding(TextBlock.TextProperty, new Binding(path) { StringFormat = format });
            f.SetValue(TextBlock.FontSizeProperty, size);
            f.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            f.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0));
            return f;
        }
        FrameworkElementFactory Act(string text, RoutedEventHandler click)
        {
            var f = new FrameworkElementFactory(typeof(Button));
            f.SetValue(ContentControl.ContentProperty, text);
            f.SetValue(FrameworkElement.MinWidthProperty, 28d);
            f.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 2, 0));
            f.SetBinding(FrameworkElement.TagProperty, new Binding());
            f.AddHandler(ButtonBase.ClickEvent, click);
            return f;
        }
        var name = new FrameworkElementFactory(typeof(StackPanel));
        name.SetValue(FrameworkElement.WidthProperty, 150d);
        name.AppendChild(Text(nameof(OrderLine.Name), 14));
        name.AppendChild(Text(nameof(OrderLine.Note), 11));
        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        row.AppendChild(name);
        row.AppendChild(Act("−", DraftMinus_Click));
        row.AppendChild(Text(nameof(OrderLine.QtyText), 14));
        row.AppendChild(Act("+", DraftPlus_Click));
        row.AppendChild(Text(nameof(OrderLine.Sum), 14, "{0:N0}"));
        row.AppendChild(Act("✎", DraftNote_Click));
        row.AppendChild(Act("✕", DraftRemove_Click));
        return new DataTemplate(typeof(OrderLine)) { VisualTree = row };
    }

    private void UpdateDraftTotal()
    {
        SelectedTotal.Text = $"{LocalizationService.T("Jami")}: {Money(draftLines.Sum(l => l.Sum))}  •  {draftLines.Sum(l => l.Pieces)} {LocalizationService.T("ta")}";
    }

    private void BackFromOrder_Click(object sender, RoutedEventArgs e)
    {
        // Unsaved edits are dropped, as leaving through the navigation does.
        draftLines.Clear();
        voidReasons.Clear();
        if (orderContext != "Table")
        {
            DeliveryTitle.Text = orderContext == "Saboy" ? "Saboy" : "Dastavka / Yetkazib berish";
            ShowPage(DeliveryPage);
            RefreshDelivery();
            return;
        }
        // Leaving the order page drops an unsaved new table (ShowPage); a saved one stays selected for the cashier.
        if (orderFromCashier) { ShowPage(CashierPage); RefreshCashier(); }
        else { if (!unsavedNewTable) selectedTable = null; ShowPage(TablesPage); RenderTables(); }
    }

    // ===== KASSA =====

    /// <summary>The open orders: open tables, then takeaway/delivery orders not yet paid.</summary>
    private List<(string Title, TableOrder? Table, DeliveryOrder? Delivery)> OpenOrders()
    {
        var now = DateTime.Now;
        var list = store.Data.Tables.Where(t => t.IsOpen).OrderBy(t => t.TableNo)
            .Select(t => ($"{TableTitle(t.TableNo)} • {t.Waiter} • {Money(Remaining(t))} • {MinutesText((int)Math.Max(0, (now - t.OpenedAt).TotalMinutes))}", (TableOrder?)t, (DeliveryOrder?)null))
            .ToList();
        list.AddRange(store.Data.Deliveries.Where(IsDeliveryUnpaid).OrderBy(d => d.Id)
            .Select(d => ($"{LocalizationService.T(d.Type)} #{d.Id} • {LocalizationService.T(d.Status)} • {Money(OrderMath.Payable(d))} • {DeliveryTiming.ElapsedText(d, now)}", (TableOrder?)null, (DeliveryOrder?)d)));
        return list;
    }

    private void RefreshCashOrderSelector()
    {
        if (CashOrderSelector == null) return;
        if (!cashSelectorWired)
        {
            // Wired once: picking an order in the selector selects it like a click in the list.
            cashSelectorWired = true;
            CashOrderSelector.SelectionChanged += (_, _) =>
            {
                if (fillingCashSelector || CashOrderSelector.SelectedItem is not ComboBoxItem { Tag: var picked }) return;
                SelectCashOrder(picked as TableOrder, picked as DeliveryOrder);
            };
        }
        var orders = OpenOrders();
        fillingCashSelector = true;
        try
        {
            CashOrderSelector.Items.Clear();
            CashOpenOrdersPanel.Children.Clear();
            foreach (var (title, table, delivery) in orders)
            {
                object order = (object)table ?? delivery;
                bool selected = order != null && (ReferenceEquals(order, selectedTable) || ReferenceEquals(order, selectedDelivery));
                var item = new ComboBoxItem { Content = title, Tag = order };
                CashOrderSelector.Items.Add(item);
                if (selected) CashOrderSelector.SelectedItem = item;
                var button = LayoutButton(title, (_, _) => SelectCashOrder(table, delivery));
                button.HorizontalContentAlignment = HorizontalAlignment.Left;
                if (selected) button.Style = (Style)FindResource("NavBtnActive");
                CashOpenOrdersPanel.Children.Add(button);
            }
        }
        finally { fillingCashSelector = false; }
        CashOpenOrdersCount.Text = $"{LocalizationService.T("Ochiq buyurtmalar")}: {orders.Count}";
    }

    private void SelectCashOrder(TableOrder? table, DeliveryOrder? delivery)
    {
        selectedTable = table;
        unsavedNewTable = false;
        selectedDelivery = delivery;
        RefreshCashier();
    }

    private void RefreshCashier()
    {
        if (CashierPage == null) return;
        // A paid or cancelled order leaves the cashier; an order being edited on the order page stays selected.
        if (selectedTable is { IsOpen: false }) selectedTable = null;
        if (selectedDelivery != null && !IsDeliveryUnpaid(selectedDelivery)) selectedDelivery = null;
        RefreshCashOrderSelector();
        var table = unsavedNewTable ? null : selectedTable;
        var delivery = table == null ? selectedDelivery : null;
        bool has = table != null || delivery != null;
        CashEmptyState.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
        CashLines.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        var lines = table?.Lines ?? delivery?.Lines ?? [];
        CashLines.ItemsSource = lines.Select(l => $"{l.Name}{(string.IsNullOrWhiteSpace(l.Note) ? "" : " (" + l.Note + ")")}   {l.QtyText} × {l.Price:N0}   = {Money(l.Sum)}").ToList();
        if (table != null)
        {
            decimal pct = ServicePercentFor(table), service = OrderMath.Service(table.Subtotal, pct);
            CashTableTitle.Text = TableTitle(table.TableNo);
            CashWaiter.Text = $"{LocalizationService.T("Ofitsiant")}: {table.Waiter}";
            CashTime.Text = $"{LocalizationService.T("Ochilgan")}: {table.OpenedAt:dd.MM HH:mm} ({MinutesText((int)Math.Max(0, (DateTime.Now - table.OpenedAt).TotalMinutes))})";
            CashSubtotal.Text = $"{LocalizationService.T("Taomlar")}: {Money(table.Subtotal)}";
            CashService.Text = $"{LocalizationService.T("Xizmat haqi")} ({pct:0.##}%): {Money(service)}";
            CashGrand.Text = $"{LocalizationService.T("Jami")}: {Money(Grand(table))}" + (table.PaidAmount > 0 ? $"  •  {LocalizationService.T("To'langan")}: {Money(table.PaidAmount)}" : "");
            CashTotal.Text = $"{LocalizationService.T("To'lovga")}: {Money(Remaining(table))}";
            CashLeftSubtotal.Text = $"{LocalizationService.T("Taomlar")}: {Money(table.Subtotal)}";
            CashLeftServiceLabel.Text = $"{LocalizationService.T("Xizmat haqi")} ({pct:0.##}%)";
            CashLeftService.Text = Money(service);
            CashLeftDiscount.Text = $"{LocalizationService.T("Chegirma")}: {DiscountText(table.DiscountAmount)}" + (string.IsNullOrWhiteSpace(table.DiscountReason) ? "" : $" ({table.DiscountReason})");
        }
        else if (delivery != null)
        {
            CashTableTitle.Text = $"{LocalizationService.T(delivery.Type)} #{delivery.Id}";
            CashWaiter.Text = string.Join(" • ", new[] { delivery.Customer, delivery.Phone, delivery.Address }.Where(x => !string.IsNullOrWhiteSpace(x)));
            CashTime.Text = $"{LocalizationService.T("Qabul qilindi")}: {(delivery.CreatedAt is { } at ? at.ToString("dd.MM HH:mm") : "—")} ({DeliveryTiming.ElapsedText(delivery, DateTime.Now)}) • {LocalizationService.T(delivery.Status)}";
            CashSubtotal.Text = $"{LocalizationService.T("Taomlar")}: {Money(delivery.Total)}";
            CashService.Text = $"{LocalizationService.T("Yetkazish")}: {Money(delivery.DeliveryFee)}";
            CashGrand.Text = $"{LocalizationService.T("Chegirma")}: {DiscountText(delivery.DiscountAmount)}";
            CashTotal.Text = $"{LocalizationService.T("To'lovga")}: {Money(OrderMath.Payable(delivery))}";
            CashLeftSubtotal.Text = $"{LocalizationService.T("Taomlar")}: {Money(delivery.Total)}";
            CashLeftServiceLabel.Text = LocalizationService.T("Yetkazish");
            CashLeftService.Text = Money(delivery.DeliveryFee);
            CashLeftDiscount.Text = $"{LocalizationService.T("Chegirma")}: {DiscountText(delivery.DiscountAmount)}" + (string.IsNullOrWhiteSpace(delivery.DiscountReason) ? "" : $" ({delivery.DiscountReason})");
        }
        else
        {
            CashTableTitle.Text = LocalizationService.T("Buyurtma tanlanmagan");
            foreach (var text in new[] { CashWaiter, CashTime, CashSubtotal, CashService, CashGrand, CashTotal, CashLeftSubtotal, CashLeftServiceLabel, CashLeftService, CashLeftDiscount })
                text.Text = "";
        }
        CashOrdersTitle.Text = has ? $"{lines.Sum(l => l.Pieces)} {LocalizationService.T("ta pozitsiya")}" : "";
        var role = CurrentRoleProfile();
        bool admin = role.CanAdmin, pay = has && (role.CanCashier || admin);
        CashAddItemsBtn.IsEnabled = table != null && (role.CanOrder || admin);
        CashDiscountBtn.IsEnabled = has && (role.CanDiscount || admin);
        CashMoveTableBtn.IsEnabled = table != null && (role.CanMoveTable || admin);
        CashPrintBillBtn.IsEnabled = has;
        CashLoyaltyBtn.IsEnabled = has;
        CashMergeBtn.IsEnabled = table != null && store.Data.Tables.Count(t => t.IsOpen) > 1;
        CashCancelOrderBtn.IsEnabled = table != null && (role.CanCancelOrder || admin);
        foreach (var button in new[] { CashPayCashBtn, CashPayCardBtn, CashMixedPayBtn, CashDebtPayBtn }) button.IsEnabled = pay;
        CashDynamicPaymentsPanel.IsEnabled = pay;
        CashSplitBillBtn.IsEnabled = CashSplitGuestBtn.IsEnabled = pay && table != null;
    }

    /// <summary>A button per active payment type other than cash, card and debt; it pays the whole remainder with that type.</summary>
    private void RefreshDynamicPayments()
    {
        if (CashDynamicPaymentsPanel == null) return;
        CashDynamicPaymentsPanel.Children.Clear();
        foreach (var type in store.Data.PaymentTypes.Where(p => p.Active && !IsFixedPaymentType(p.Name)).OrderBy(p => p.Id))
        {
            CashDynamicPaymentsPanel.Children.Add(LayoutButton(type.Name, (_, _) => PayRemainder(type.Name, type.Method)));
        }
    }

    private void AddOrder_Click(object sender, RoutedEventArgs e)
    {
        if (!RequirePermission(r => r.CanOrder, "buyurtma olish")) return;
        var options = new List<(string Title, int TableNo, string Mode)> { (LocalizationService.T("Saboy (olib ketish)"), 0, "Saboy") };
        if (LicenseGate.Allows(PlanFeature.Delivery)) options.Add((LocalizationService.T("Dastavka (yetkazib berish)"), 0, "Dastavka"));
        options.AddRange(store.Data.TableDefinitions.Where(t => t.Active && store.FindTable(t.Number) == null).OrderBy(t => t.HallId).ThenBy(t => t.Number)
            .Select(t => ($"{TableTitle(t.Number)} ({Translate(store.Data.Halls.FirstOrDefault(h => h.Id == t.HallId)?.Name ?? "Zal yo'q")})", t.Number, "Table")));
        var dialog = new FormDialog("Yangi buyurtma", "Bo'sh stol yoki olib ketish", "OCHISH") { Owner = this };
        var choice = dialog.AddChoice("Buyurtma", options, o => o.Title);
        if (dialog.ShowDialog() != true) return;
        var picked = choice();
        if (picked.Mode == "Table") OpenTable(picked.TableNo, true);
        else BeginTakeawayOrDelivery(picked.Mode);
    }

    private void EditOrder_Click(object sender, RoutedEventArgs e)
    {
        if (selectedTable != null && !unsavedNewTable) { OpenTable(selectedTable.TableNo, true); return; }
        // A takeaway/delivery order is saved whole when it is taken, so its lines are not reopened.
        Msg.Show(selectedDelivery != null ? "Saboy/Dastavka buyurtmasiga taom qo'shib bo'lmaydi. Yangi buyurtma oching." : "Avval buyurtmani tanlang.");
    }

    /// <summary>The "Naqd" and "Karta" buttons: the whole remainder in cash or by card.</summary>
    private void CashPay_Click(object sender, RoutedEventArgs e)
    {
        var type = ReferenceEquals(sender, CashPayCardBtn) ? "Karta" : "Naqd";
        PayRemainder(type, type);
    }

    /// <summary>
    /// Pays what is left of the selected order with one type. A type whose method is cash or card
    /// records that part, so the shift counts it in the drawer or on the card.
    /// </summary>
    private void PayRemainder(string type, string method)
    {
        if (!EnsureShiftOpen() || !RequirePermission(r => r.CanCashier, "to'lov qabul qilish")) return;
        var table = unsavedNewTable ? null : selectedTable;
        if (table == null && selectedDelivery == null) { Msg.Show("Avval buyurtmani tanlang."); return; }
        decimal amount = table != null ? Remaining(table) : OrderMath.Payable(selectedDelivery!);
        decimal cash = method == "Naqd" ? amount : 0, card = method == "Karta" ? amount : 0;
        if (table != null) PayTableAmount(amount, type, cash, card, true);
        else PayDelivery(selectedDelivery!, type, cash, card);
    }

    /// <summary>Cash part typed in, the rest by card.</summary>
    private void MixedPay_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureShiftOpen() || !RequirePermission(r => r.CanCashier, "to'lov qabul qilish")) return;
        var table = unsavedNewTable ? null : selectedTable;
        if (table == null && selectedDelivery == null) { Msg.Show("Avval buyurtmani tanlang."); return; }
        decimal amount = table != null ? Remaining(table) : OrderMath.Payable(selectedDelivery!);
        if (amount < 2) { Msg.Show("Aralash to'lov uchun summa juda kichik."); return; }
        var dialog = new FormDialog("Aralash to'lov", $"{LocalizationService.T("To'lovga")}: {Money(amount)}", "TO'LASH") { Owner = this };
        var cashPart = dialog.AddNumber("Naqd qismi (qolgani karta)", 0m, 1m, amount - 1, true);
        if (dialog.ShowDialog() != true) return;
        decimal cash = OrderMath.RoundSom(cashPart()), card = amount - cash;
        if (table != null) PayTableAmount(amount, "Aralash", cash, card, true);
        else PayDelivery(selectedDelivery!, "Aralash", cash, card);
    }

    /// <summary>
    /// The takeaway/delivery twin of PayTableAmount: such an order is paid in one go, with its lines,
    /// delivery fee and discount on the one receipt.
    /// </summary>
    private void PayDelivery(DeliveryOrder order, string type, decimal cash, decimal card)
    {
        if (!IsDeliveryUnpaid(order)) { Msg.Show("Bu buyurtma allaqachon yopilgan (" + order.Status + ")."); return; }
        var s = store.Data.Settings;
        decimal amount = OrderMath.Payable(order);
        string receiptNo = NextReceiptNo();
        bool isDelivery = order.Type == "Dastavka";
        string customer = order.Customer.StartsWith(order.Type + " #", StringComparison.Ordinal) ? "" : order.Customer;
        var payment = new PaymentRecord
        {
            DeliveryId = order.Id, Type = type, Amount = amount, CashAmount = cash, CardAmount = card,
            DiscountAmount = order.DiscountAmount, DeliveryFee = order.DeliveryFee,
            Cashier = store.CurrentUser?.Name ?? "", ReceiptNo = receiptNo, Reference = $"{order.Type} #{order.Id}", SourceType = order.Type,
            Customer = customer, Phone = order.Phone, Address = order.Address,
            Lines = CloneLines(order.Lines)
        };
        payment.ReceiptText = ReceiptFormatter.CustomerReceipt(s, receiptNo, payment.Reference, payment.Cashier, "", type,
            payment.Lines, order.Total, 0, 0, amount,
            isDelivery ? s.ReceiptDeliveryHeader : s.ReceiptTakeawayHeader, isDelivery ? s.ReceiptDeliveryFooter : s.ReceiptTakeawayFooter,
            order.DiscountAmount, order.DeliveryFee, order.Phone, order.Address, customer, order.Note, MxikOf);
        payment.VatAmount = VatOf(amount);
        // Before the payment is stored: it stamps the debt customer or the loyalty bonus on it.
        ApplyPaymentExtras(payment, order.Phone);
        store.Data.Payments.Add(payment);
        order.Status = "To'landi";
        Audit("PAYMENT", order.Type.ToUpperInvariant(), $"{receiptNo}; {payment.Reference}; {type}; {Money(amount)}");
        if (!store.Save()) { RefreshCashier(); RefreshDelivery(); return; }
        PrintCustomerReceipt(payment);
        Msg.Show($"To'lov qabul qilindi\nChek: {receiptNo}\n{Money(amount)}", "CYLABEX");
        selectedDelivery = null;
        RefreshDelivery(); RefreshKitchen(); RefreshReports(); RefreshAdmin(); RefreshCashier(); RefreshShift();
    }

    // ===== OSHXONA =====

    private static readonly Dictionary<string, (Brush Back, Brush Text)> KitchenColors = new()
    {
        ["YANGI"] = (Paint("#DBEAFE"), Paint("#1E3A8A")),
        ["TAYYORLANMOQDA"] = (Paint("#FEF3C7"), Paint("#92400E")),
        ["TAYYOR"] = (Paint("#DCFCE7"), Paint("#166534")),
        ["BERILDI"] = (Paint("#E2E8F0"), Paint("#475569")),
    };

    private static Brush KitchenStatusBrush(string status) =>
        KitchenColors.TryGetValue(status ?? "", out var c) ? c.Back : KitchenColors["YANGI"].Back;

    private static Brush KitchenStatusTextBrush(string status) =>
        KitchenColors.TryGetValue(status ?? "", out var c) ? c.Text : KitchenColors["YANGI"].Text;

    // ===== QR CHAQIRUVLAR =====

    /// <summary>The strip under the header: unhandled QR-menu calls; a new one rings, a click marks it handled.</summary>
    private void UpdateQrCalls()
    {
        if (QrCallsPanel == null) return;
        var calls = store.Data.QrCalls.Where(c => !c.Handled).OrderBy(c => c.Time).ToList();
        bool fresh = false;
        foreach (var call in calls) fresh |= seenQrCalls.Add(call.Id);
        if (fresh) System.Media.SystemSounds.Exclamation.Play();
        QrCallsPanel.Children.Clear();
        foreach (var call in calls)
        {
            long id = call.Id;
            var button = LayoutButton($"{TableTitle(call.TableNo)} — {LocalizationService.T(call.Text)} ({call.Time:HH:mm})", (_, _) => HandleQrCall(id));
            button.Background = call.Type == "bill" ? Paint("#FEF3C7") : Paint("#FEE2E2");
            button.ToolTip = LocalizationService.T("Bajarildi deb belgilash uchun bosing");
            QrCallsPanel.Children.Add(button);
        }
    }

    private void HandleQrCall(long id)
    {
        var call = store.Data.QrCalls.FirstOrDefault(c => c.Id == id);
        if (call == null || call.Handled) { UpdateQrCalls(); return; }
        call.Handled = true;
        Audit("QR_CALL_DONE", "TABLE", $"Stol {call.TableNo}; {call.Text}");
        store.Save();
        UpdateQrCalls();
    }
}
