/*
 * Runs the main window of a restaurant point-of-sale app: it builds the header and navigation,
 * switches between the page panels, and redraws them from the shared store. A two-second timer
 * pulls fresh data from the store, and the store's DataReplaced event re-resolves the selected
 * table and delivery against the new data, discarding a draft order that changed or closed
 * elsewhere. Navigation and actions are gated twice: by the current role profile
 * (CurrentRoleProfile, RequirePermission) and by the license plan (LicenseGate, RequirePlan).
 * Kitchen, bar and customer receipts are printed without blocking the UI, and failures are
 * reported in a message box.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CYLABEX.Models;
using CYLABEX.Services;
using CYLABEX.Views;

namespace CYLABEX;

public partial class MainWindow : Window
{
    private readonly HashSet<long> seenQrCalls = [];
    /// <summary>
    /// The shared store instance: every page reads and writes store.Data through it, and its
    /// DataReplaced event drives OnDataReplaced.
    /// </summary>
    private readonly AppStore store = AppStore.Current;
    /// <summary>
    /// Bound to SelectedLines in the constructor, so it is cleared in place rather than replaced; a
    /// new instance would lose the binding.
    /// </summary>
    private readonly ObservableCollection<OrderLine> draftLines = [];
    /// <summary>
    /// Snapshot signature of the table's lines that the draft is based on; OnDataReplaced compares
    /// it with LinesSignature of the refreshed table to detect edits made on another terminal.
    /// </summary>
    private string draftBaseSignature = "";
    private readonly Dictionary<int, Action<int>> menuQtySetters = [];
    /// <summary>
    /// Cleared together with draftLines whenever the draft is thrown away, so reasons never outlive
    /// their lines.
    /// </summary>
    private readonly Dictionary<int, string> voidReasons = [];
    private string selectedCategory = "Barchasi";
    private string deliveryMode = "Saboy";
    /// <summary>
    /// Takes "Table", "Saboy" or "Dastavka" in the checks here; HighlightNav maps it to a nav
    /// button, and OnDataReplaced only guards drafts when it is "Table".
    /// </summary>
    private string orderContext = "Table";
    /// <summary>
    /// Day used by CurrentReportRange when the report type is daily (index 0 or anything
    /// unmatched).
    /// </summary>
    private DateTime reportDailyDate = DateTime.Today;

    public MainWindow()
    {
        // The order below matters: the list is bound before RefreshAll fills pages, and the sync
        // timer starts last, after the DataReplaced subscription is in place.
        InitializeComponent();
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        // Version.Build is -1 when the assembly version has no build part, so Math.Max shows it as
        // 0, e.g. 1.4 becomes "1.4.0".
        FooterVersionText.Text = version is null ? "CYLABEX Restaurant POS" : $"CYLABEX Restaurant POS   |   {LocalizationService.T("Versiya")}: {version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
        ShowUserInHeader();
        BrandText.Text = store.Data.Settings.RestaurantName;
        // Nav density measures real widths and returns early until IsLoaded, so it is deferred to
        // the Loaded event.
        Loaded += (_, _) => UpdateNavDensity();
        SelectedLines.ItemsSource = draftLines;
        LoadSettings();
        LocalizationService.SetLanguage(store.Node.Language);
        ApplyPermissions();
        RefreshAll();
        ShowPage(TablesPage);
        ApplyLanguage();
        // Not awaited, so the window opens without waiting for the update check.
        if (store.Data.Settings.AutoCheckUpdates) AutoCheckUpdateAsync();
        store.DataReplaced += OnDataReplaced;
        // Unsubscribing and stopping the timer on close keeps the store and timer from calling
        // into a closed window.
        Closed += (_, _) => { store.DataReplaced -= OnDataReplaced; syncTimer?.Stop(); };
        syncTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        syncTimer.Tick += SyncTimer_Tick;
        syncTimer.Start();
    }

    /// <summary>
    /// Runs every two seconds, but skips the whole tick while a dialog is up, so data never shifts
    /// under an open dialog.
    /// </summary>
    private async void SyncTimer_Tick(object? sender, EventArgs e)
    {
        if (IsModalDialogOpen()) return;

        // Refresh errors are logged rather than thrown; in an async void handler an escaping
        // exception would crash the app. The status line below still runs, so store.LastError
        // becomes visible.
        try
        {
            await store.RefreshAsync();
        }
        catch (Exception ex)
        {
            AppLog.Error("Sinxronizatsiya xatosi", ex);
        }
        UpdateStatus();
        UpdateQrCalls();
        RefreshDeliveryTimers();
        // Re-translating each tick covers text that the refreshes above may have written in the
        // base language.
        LocalizationService.TranslateWindow(this);
    }

    /// <summary>
    /// Throttled to once per 30 seconds via lastTimerRefresh, although the timer fires every 2:
    /// with ticks at 0, 2, 4 … s, the refresh runs at 0 and then at 30. Only the page currently
    /// visible is redrawn.
    /// </summary>
    private void RefreshDeliveryTimers()
    {
        var now = DateTime.Now;
        if (now - lastTimerRefresh < TimeSpan.FromSeconds(30)) return;
        lastTimerRefresh = now;
        if (DeliveryPage.Visibility == Visibility.Visible) RefreshDelivery();
        if (CashierPage.Visibility == Visibility.Visible) RefreshCashOrderSelector();
    }

    /// <summary>
    /// Two tests: WPF disables the owner while ShowDialog is open, which IsWindowEnabled detects
    /// once a handle exists (zero before the window is shown); otherwise any other visible
    /// application window also counts, modal or not.
    /// </summary>
    private bool IsModalDialogOpen()
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (handle != IntPtr.Zero && !IsWindowEnabled(handle)) return true;

        return Application.Current.Windows.OfType<Window>().Any(w => !ReferenceEquals(w, this) && w.IsVisible);
    }

    private void OnDataReplaced()
    {
        // Store objects are replaced wholesale, so selections are looked up again by key: the
        // table by number among open tables, the delivery by Id. An unsaved new table is not in
        // the store yet and keeps its reference.
        var previousTableNo = selectedTable?.TableNo;
        if (selectedTable is not null && !unsavedNewTable)
            selectedTable = store.Data.Tables.FirstOrDefault(t => t.IsOpen && t.TableNo == selectedTable.TableNo);

        if (selectedDelivery is not null)
            selectedDelivery = store.Data.Deliveries.FirstOrDefault(d => d.Id == selectedDelivery.Id);

        // True only when the table is still open and shown as a table order, but its lines no
        // longer match the snapshot the draft started from.
        bool trackedTableChanged = selectedTable is not null && previousTableNo is not null && !unsavedNewTable
            && OrderPage.Visibility == Visibility.Visible && orderContext == "Table"
            && LinesSignature(selectedTable.Lines) != draftBaseSignature;
        if (trackedTableChanged)
        {
            draftLines.Clear();
            voidReasons.Clear();

            // Cleared before ShowPage so no stale table stays selected on the tables page.
            selectedTable = null;
            ShowPage(TablesPage);
            Msg.Show($"Stol {previousTableNo} buyurtmasi boshqa joyda (ofitsiant telefoni yoki boshqa kassa) o'zgardi. Yangilangan buyurtmani ko'rish uchun stolni qaytadan oching.", "CYLABEX", icon: MessageBoxImage.Information);
        }
        else if (previousTableNo is not null && selectedTable is null && OrderPage.Visibility == Visibility.Visible
                 && orderContext == "Table")
        {
            draftLines.Clear();
            voidReasons.Clear();
            ShowPage(TablesPage);
            Msg.Show($"Stol {previousTableNo} boshqa terminalda yopildi yoki o'zgartirildi. Buyurtmani qaytadan oching.", "CYLABEX", icon: MessageBoxImage.Information);
        }
        // Every page is redrawn whether visible or not, except Admin, which is only refreshed
        // while shown.
        RenderTables();
        RefreshCashier();
        RefreshDelivery();
        RefreshKitchen();
        RefreshStock();
        RefreshShift();
        if (AdminPage.Visibility == Visibility.Visible) RefreshAdmin();
        ApplyLanguage();
    }

    /// <summary>
    /// Full rebuild used at startup; unlike OnDataReplaced it also renders the hall filter,
    /// categories, menu, payment buttons and reports, and it does not re-resolve selections.
    /// </summary>
    private void RefreshAll()
    {
        RefreshHallFilter();
        RenderTables();
        RenderCategories();
        RenderMenu();
        RefreshCashier();
        RefreshDynamicPayments();
        RefreshDelivery();
        RefreshShift();
        RefreshReports();
        UpdateStatus();
        ApplyLanguage();
    }

    private void UpdateStatus()
    {
        // Shows status label, current time and, when present, the last store error after a bullet.
        StatusText.Text = $"{store.StatusLabel}  ●  {DateTime.Now:dd.MM.yyyy HH:mm}{(string.IsNullOrWhiteSpace(store.LastError) ? "" : "  •  " + store.LastError)}";
        // The banner only appears on a client node with a pending error; the banner text is set
        // anyway, with the error appended only when offline.
        var offline = store.IsClient && !string.IsNullOrWhiteSpace(store.LastError);
        ConnectionBanner.Visibility = offline ? Visibility.Visible : Visibility.Collapsed;
        ConnectionBannerText.Text = LocalizationService.T("SERVER BILAN ALOQA YO'Q") + (offline ? " — " + store.LastError : "");
    }

    private void ShowPage(UIElement page)
    {
        // Leaving the order page abandons an unsaved new table together with its draft lines;
        // staying on OrderPage keeps it.
        if (!ReferenceEquals(page, OrderPage) && unsavedNewTable)
        {
            selectedTable = null;
            unsavedNewTable = false;
            draftLines.Clear();
        }
        // All eleven pages are collapsed first, so exactly one page is visible afterwards.
        foreach (UIElement item in new UIElement[] { TablesPage, CashierPage, OrderPage, DeliveryPage, ShiftPage, ReportsPage, SettingsPage, KitchenPage, AdminPage, StockPage, SearchPage })
            item.Visibility = Visibility.Collapsed;
        page.Visibility = Visibility.Visible;
        HighlightNav(page);
        LocalizationService.TranslateWindow(this);
        AnimatePageIn(page);
    }

    /// <summary>Sahifa ko'rinishi — yengil fade + 8px siljish (160ms, CubicEase EaseOut).</summary>
    private static void AnimatePageIn(UIElement page)
    {
        // A new TranslateTransform replaces any earlier RenderTransform, and BeginAnimation
        // replaces the running animation, so fast page switches restart cleanly from the start
        // values.
        var duration = TimeSpan.FromMilliseconds(160);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        page.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, duration) { EasingFunction = ease });
        var transform = new TranslateTransform(0, 8);
        page.RenderTransform = transform;
        transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(8, 0, duration) { EasingFunction = ease });
    }

    private void HighlightNav(UIElement page)
    {
        // OrderPage is highlighted by context: "Saboy" → Takeaway, "Dastavka" → Delivery, anything
        // else → Tables. Pages without a button, such as SearchPage, yield null.
        var active = page == TablesPage ? NavTablesButton
            : page == OrderPage ? (orderContext == "Saboy" ? NavTakeawayButton : orderContext == "Dastavka" ? NavDeliveryButton : NavTablesButton)
            : page == DeliveryPage ? (deliveryMode == "Saboy" ? NavTakeawayButton : NavDeliveryButton)
            : page == CashierPage ? NavCashierButton
            : page == KitchenPage ? NavKitchenButton
            : page == ShiftPage ? NavShiftButton
            : page == AdminPage ? NavAdminButton
            : page == StockPage ? NavStockButton
            : page == ReportsPage ? NavReportsButton
            : page == SettingsPage ? NavSettingsButton
            : null;
        // With no matching button the previous highlight is left unchanged.
        if (active is null) return;
        var baseStyle = (Style)FindResource("NavBtn");
        var activeStyle = (Style)FindResource("NavBtnActive");
        foreach (var button in new[] { NavTablesButton, NavTakeawayButton, NavDeliveryButton, NavCashierButton, NavKitchenButton, NavShiftButton, NavAdminButton, NavStockButton, NavReportsButton, NavSettingsButton })
            button.Style = ReferenceEquals(button, active) ? activeStyle : baseStyle;
    }

    private void ShowUserInHeader()
    {
        var name = store.CurrentUser?.Name ?? "-";
        UserNameText.Text = name;
        // Initial is the first character of the trimmed name, upper-cased: "  ali" gives "A"; with
        // no user the name is "-", so the initial is "-".
        UserInitialText.Text = string.IsNullOrWhiteSpace(name) ? "?" : name.Trim()[..1].ToUpperInvariant();
        // Header'da foydalanuvchi roli turadi (kartochka)
        UserText.Text = CurrentRoleName();
    }

    /// <summary>Header — frameless window drag + dblclick maximize. Tugmalar (ButtonBase) drag'ni tutib olmaydi.</summary>
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks whose source sits inside a button are ignored, so buttons in the header still
        // receive them.
        if (e.OriginalSource is DependencyObject source && FindParent<ButtonBase>(source) is not null) return;
        if (e.ClickCount == 2) { WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; return; }
        // DragMove is only attempted in the normal state; a maximized window is not dragged.
        if (WindowState == WindowState.Normal) DragMove();
    }

    /// <summary>Header qisiq oynada ham sig'sin: nav kontenti kengayib ketsa → nav avtomatik ixchamlanadi.
    /// 0) normal → 1) brend matni va "Chiqish" yo'qoladi → 2) tugma yozuvlari va foydalanuvchi matni ham yo'qoladi (faqat ikonalar).</summary>
    private void UpdateNavDensity()
    {
        // Tries levels 0, 1, 2 and stops at the first where the content fits, allowing 1px of
        // rounding; if none fits, level 2 stays applied. UpdateLayout forces a measure so
        // ExtentWidth reflects the level just set.
        if (NavScroll is null || !IsLoaded) return;
        for (int level = 0; level <= 2; level++)
        {
            SetNavDensity(level);
            NavScroll.UpdateLayout();
            if (NavScroll.ExtentWidth <= NavScroll.ViewportWidth + 1) return;
        }
    }

    private void SetNavDensity(int level)
    {
        // Only buttons whose content is a StackPanel with exactly an icon TextBlock and a label
        // TextBlock are changed; others are left as they are.
        foreach (var b in NavPanel.Children.OfType<Button>())
        {
            if (b.Content is not StackPanel sp) continue;
            if (sp.Children is not { Count: 2 }) continue;
            if (sp.Children[0] is not TextBlock icon) continue;
            if (sp.Children[1] is not TextBlock label) continue;
            label.Visibility = level >= 2 ? Visibility.Collapsed : Visibility.Visible;
            icon.Margin = level >= 2 ? new Thickness(0) : new Thickness(0, 0, level == 1 ? 6 : 8, 0);
            b.Padding = level == 0 ? new Thickness(12, 6, 12, 6) : new Thickness(9, 6, 9, 6);
            b.MinWidth = level >= 2 ? 44 : 0;
            // When labels are hidden at level 2, the label text moves into the tooltip so the
            // icon-only button stays identifiable.
            b.ToolTip = level >= 2 ? label.Text : null;
        }
        BrandLabels.Visibility = level >= 1 ? Visibility.Collapsed : Visibility.Visible;
        LogoutLabel.Visibility = level >= 1 ? Visibility.Collapsed : Visibility.Visible;
        UserLabels.Visibility = level >= 2 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// A custom RoleName wins; otherwise the enum maps Admin → "Admin", Cashier → "Kassir", and
    /// every other value, including no user, → "Ofitsiant".
    /// </summary>
    private string CurrentRoleName() => string.IsNullOrWhiteSpace(store.CurrentUser?.RoleName) ? (store.CurrentUser?.Role == UserRole.Admin ? "Admin" : store.CurrentUser?.Role == UserRole.Cashier ? "Kassir" : "Ofitsiant") : store.CurrentUser!.RoleName;

    private RoleProfile CurrentRoleProfile()
    {
        // Matched by name, ignoring case; when no stored role matches, defaults are built from the
        // user's enum role and are not added to the store.
        var role = store.Data.Roles.FirstOrDefault(r => r.Name.Equals(CurrentRoleName(), StringComparison.OrdinalIgnoreCase));
        role ??= new RoleProfile
        {
            Name = CurrentRoleName(),
            CanOrder = true,
            CanCashier = store.CurrentUser?.Role != UserRole.Waiter,
            CanReports = store.CurrentUser?.Role != UserRole.Waiter,
            CanAdmin = store.CurrentUser?.Role == UserRole.Admin,
            CanStock = store.CurrentUser?.Role == UserRole.Admin,
            CanSettings = store.CurrentUser?.Role == UserRole.Admin,
            CanShift = store.CurrentUser?.Role != UserRole.Waiter,
            CanKitchen = true,
            CanCancelOrder = store.CurrentUser?.Role != UserRole.Waiter,
            CanMoveTable = store.CurrentUser?.Role != UserRole.Waiter,
            CanReprint = store.CurrentUser?.Role != UserRole.Waiter
        };
        return role;
    }

    /// <summary>Tarif (rejim) tekshiruvi. Ruxsat bo'lmasa tarifni yangilash haqida xabar ko'rsatiladi.</summary>
    private bool RequirePlan(PlanFeature feature)
    {
        // When the plan disallows the feature, the user sees an upgrade message and the caller
        // must stop.
        if (LicenseGate.Allows(feature)) return true;
        Msg.Show(LicensePlans.UpgradeMessage(feature, LicenseGate.Plan), "CYLABEX — tarif", icon: MessageBoxImage.Information);
        return false;
    }

    private bool RequirePermission(Func<RoleProfile, bool> has, string what)
    {
        var role = CurrentRoleProfile();
        // CanAdmin overrides every specific flag, so an admin profile passes any permission check.
        if (role.CanAdmin || has(role)) return true;
        Msg.Show(LocalizationService.T("Sizda bu amal uchun huquq yo'q") + ": " + LocalizationService.T(what) + ".", "CYLABEX", icon: MessageBoxImage.Warning);
        return false;
    }

    private void ApplyPermissions()
    {
        var role = CurrentRoleProfile();
        NavAdminButton.Visibility = role.CanAdmin ? Visibility.Visible : Visibility.Collapsed;
        // Stock needs three conditions at once: role permission, the stock system enabled in
        // settings, and a plan that allows it.
        NavStockButton.Visibility = role.CanStock && store.Data.Settings.StockSystemEnabled && LicenseGate.Allows(PlanFeature.Stock) ? Visibility.Visible : Visibility.Collapsed;
        NavDeliveryButton.Visibility = LicenseGate.Allows(PlanFeature.Delivery) ? Visibility.Visible : Visibility.Collapsed;
        NavSettingsButton.Visibility = role.CanSettings ? Visibility.Visible : Visibility.Collapsed;
        NavReportsButton.Visibility = role.CanReports ? Visibility.Visible : Visibility.Collapsed;
        NavCashierButton.Visibility = role.CanCashier ? Visibility.Visible : Visibility.Collapsed;
        // A waiter is recognised by role name or by enum, and then loses Kitchen and Shift even if
        // the profile grants them.
        bool waiter = CurrentRoleName().Equals("Ofitsiant", StringComparison.OrdinalIgnoreCase) || store.CurrentUser?.Role == UserRole.Waiter;
        NavKitchenButton.Visibility = !waiter && role.CanKitchen && LicenseGate.Allows(PlanFeature.Kitchen) ? Visibility.Visible : Visibility.Collapsed;
        NavShiftButton.Visibility = !waiter && role.CanShift ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyLanguage()
    {
        // Language is reapplied on every call; nav density is only recomputed when the language
        // actually changes, since label widths depend on it.
        LocalizationService.SetLanguage(store.Node.Language);
        LocalizationService.TranslateWindow(this);
        if (navDensityLanguage != LocalizationService.CurrentLanguage)
        {
            navDensityLanguage = LocalizationService.CurrentLanguage;
            UpdateNavDensity();
        }
    }

    private bool EnsureShiftOpen()
    {
        // Passes when settings do not require an open shift, or when the shift is open.
        if (!store.Data.Settings.RequireOpenShift || store.Data.Shift.IsOpen) return true;
        Msg.Show(LocalizationService.T("Avval kassa smenasini oching."), "CYLABEX", icon: MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Builds new OrderLine objects from the listed fields, so edits to the copies leave the source
    /// lines untouched; fields not listed get their defaults.
    /// </summary>
    private List<OrderLine> CloneLines(IEnumerable<OrderLine> lines) => lines.Select(x => new OrderLine { MenuItemId = x.MenuItemId, Name = x.Name, Price = x.Price, Qty = x.Qty, ByWeight = x.ByWeight, Note = x.Note, KitchenStatus = x.KitchenStatus, StockAppliedQty = x.StockAppliedQty }).ToList();

    private void PrintKitchenTicket(string source, string waiter, IReadOnlyList<OrderLine> lines, bool cancelled = false, string reason = "")
    {
        // Cancelled tickets print even with AutoPrintKitchen off, as long as AutoPrintCancelTicket
        // is on; an empty list prints nothing.
        if (lines.Count == 0) return;
        if (!LicenseGate.Allows(PlanFeature.Kitchen)) return;
        if (!store.Data.Settings.AutoPrintKitchen && !cancelled) return;
        if (cancelled && !store.Data.Settings.AutoPrintCancelTicket) return;
        // Lines are grouped by their menu item's PrinterGroup, falling back to "Kitchen" when the
        // item or group is missing; each group becomes one ticket.
        foreach (var group in lines.GroupBy(l => store.Data.Menu.FirstOrDefault(m => m.Id == l.MenuItemId)?.PrinterGroup ?? "Kitchen"))
        {
            // Only "Bar" (any case) goes to the bar printer; every other group name prints to the
            // Kitchen role, as a separate ticket per group.
            var role = group.Key.Equals("Bar", StringComparison.OrdinalIgnoreCase) ? "Bar" : "Kitchen";
            var text = ReceiptFormatter.KitchenTicket(store.Data.Settings.RestaurantName, source + (role == "Bar" ? " / BAR" : ""), waiter, group.ToList(), cancelled, reason);
            PrintInBackground(role, text, 1, (role == "Bar" ? "Bar" : "Oshxona") + " cheki chiqmadi (" + source + ").");
        }
    }

    private async void PrintInBackground(string role, string text, int copies, string failureTitle)
    {
        // PrintAsync yields an error text or null; only a non-null result produces a message,
        // shown after the caller has already moved on.
        var error = await store.PrintAsync(role, text, copies);
        if (error is not null) Msg.Show($"{failureTitle}\n\n{error}", "CYLABEX — Printer xatosi", icon: MessageBoxImage.Error);
    }

    private void PrintCustomerReceipt(PaymentRecord payment)
    {
        // A missing receipt text warns even when auto-printing is off.
        if (string.IsNullOrWhiteSpace(payment.ReceiptText)) { Msg.Show("Chek matni yaratilmagan.", "CYLABEX", icon: MessageBoxImage.Warning); return; }
        if (!store.Data.Settings.AutoPrintReceipt) return;
        // fon threadda: printer sekin/ochiq bo'lsa ham to'lov darhol tugasin
        PrintInBackground("Cashier", payment.ReceiptText, Math.Max(1, store.Data.Settings.ReceiptCopies),
            "To'lov saqlandi, lekin CHEK CHIQMADI.\n" +
            "Sozlamalar > Printerlar bo'limida Kassa printerini tanlang, SAQLASH tugmasini bosing va TEST CHEK bilan tekshiring.");
    }

    private void Audit(string action, string entity, string detail)
    {
        store.Data.AuditLog.Add(new AuditRecord { User = store.CurrentUser?.Name ?? "-", Action = action, Entity = entity, Detail = detail });
        // Oldest entries are trimmed from the front: with a limit L and L+3 entries, the first 3
        // are removed.
        if (store.Data.AuditLog.Count > ChangeAuthorizer.AuditLogLimit) store.Data.AuditLog.RemoveRange(0, store.Data.AuditLog.Count - ChangeAuthorizer.AuditLogLimit);
    }

    /// <summary>Bo'lim admin uchun — kassir/ofitsiant kira olmaydi.</summary>
    private bool RequireAdmin()
    {
        if (CurrentRoleProfile().CanAdmin) return true;
        Msg.Show("Bu bo'lim faqat Admin uchun.", "CYLABEX", icon: MessageBoxImage.Warning);
        return false;
    }

    /// <summary>Oyna o'lchami o'zgarganda nav zichligi, stollar va menyu ko'rinishi qayta hisoblanadi.</summary>
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Size changes before load are ignored; the tables and menu are only re-rendered when
        // their page is visible.
        if (!IsLoaded) return;
        UpdateNavDensity();
        if (TablesPage.Visibility == Visibility.Visible) RenderTables();
        if (OrderPage.Visibility == Visibility.Visible) { RenderCategories(); RenderMenu(); }
    }

    /// <summary>
    /// Money uses a localized currency word for the screen, while PrintMoney keeps a fixed word for
    /// printed text; N0 rounds to whole units with culture group separators.
    /// </summary>
    private string Money(decimal v) => $"{v:N0} {LocalizationService.T("so'm")}";

    private static string PrintMoney(decimal v) => $"{v:N0} so'm";

    // Chegirma matni: 0 bo'lsa "0 so'm", aks holda minus belgisi bilan summa.
    private string DiscountText(decimal v) => v > 0 ? "−" + Money(v) : "0 so'm";

    private (DateTime From, DateTime To) CurrentReportRange()
    {
        // Index 1 is the current week, 2 the current month, 3 a custom range, and any other value
        // falls back to the chosen day. Every range is half-open: From is included, To excluded.
        int type = ReportTypeInput?.SelectedIndex ?? 0;
        if (type == 1)
        {
            // DayOfWeek counts from Sunday = 0, so (n + 6) % 7 gives the days since Monday:
            // Wednesday 3 → 2 days back, Sunday 0 → 6 days back.
            var start = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
            return (start.Date, start.Date.AddDays(7));
        }
        if (type == 2)
        {
            var start = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            return (start, start.AddMonths(1));
        }
        if (type == 3)
        {
            var start = (ReportFromInput.SelectedDate ?? DateTime.Today).Date;
            // The end date is included by moving it to the next midnight; an end before the start
            // collapses to a single day, e.g. from the 10th to the 5th gives the 10th to the 11th.
            var end = (ReportToInput.SelectedDate ?? DateTime.Today).Date.AddDays(1);
            return (start, end <= start ? start.AddDays(1) : end);
        }
        var day = reportDailyDate.Date;
        return (day, day.AddDays(1));
    }

    private void NavTables_Click(object sender, RoutedEventArgs e) { ShowPage(TablesPage); RenderTables(); }
    /// <summary>
    /// Cashier access is checked against the role profile before the page opens.
    /// </summary>
    private void NavCashier_Click(object sender, RoutedEventArgs e) { if (!CurrentRoleProfile().CanCashier) { Msg.Show("Kassa uchun huquq yo'q."); return; } ShowPage(CashierPage); RefreshCashier(); }
    private void NavTakeaway_Click(object sender, RoutedEventArgs e) => BeginTakeawayOrDelivery("Saboy");
    /// <summary>Dostavka — tarif ruxsat bersa, yangi dostavka buyurtmasini boshlaydi.</summary>
    private void NavDelivery_Click(object sender, RoutedEventArgs e) { if (!RequirePlan(PlanFeature.Delivery)) return; BeginTakeawayOrDelivery("Dastavka"); }
    /// <summary>
    /// Repeats the waiter test from ApplyPermissions, so a waiter is refused even if the profile
    /// grants CanShift.
    /// </summary>
    private void NavShift_Click(object sender, RoutedEventArgs e) { var role = CurrentRoleName(); if (role.Equals("Ofitsiant", StringComparison.OrdinalIgnoreCase) || store.CurrentUser?.Role == UserRole.Waiter || !CurrentRoleProfile().CanShift) { Msg.Show("Smena uchun huquq yo'q."); return; } ShowPage(ShiftPage); RefreshShift(); }
    private void NavReports_Click(object sender, RoutedEventArgs e) { ShowPage(ReportsPage); RefreshReports(); }
    /// <summary>
    /// Settings are reloaded into the form each time the page is opened.
    /// </summary>
    private void NavSettings_Click(object sender, RoutedEventArgs e) { if (!CurrentRoleProfile().CanSettings) { Msg.Show("Sozlamalar uchun huquq yo'q."); return; } ShowPage(SettingsPage); LoadSettings(); }
    /// <summary>
    /// The plan is checked before the role, so a plan without Kitchen shows the upgrade message
    /// rather than a permission error.
    /// </summary>
    private void NavKitchen_Click(object sender, RoutedEventArgs e) { if (!RequirePlan(PlanFeature.Kitchen)) return; var role = CurrentRoleName(); if (role.Equals("Ofitsiant", StringComparison.OrdinalIgnoreCase) || store.CurrentUser?.Role == UserRole.Waiter || !CurrentRoleProfile().CanKitchen) { Msg.Show("Oshxona uchun huquq yo'q."); return; } ShowPage(KitchenPage); RefreshKitchen(); }
}
