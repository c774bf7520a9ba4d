/*
 * Builds the whole main window in code rather than markup. InitializeComponent puts a header, a
 * QR-calls strip, a connection banner, a stack of pages and a footer into one grid, and fills the
 * internal fields above with every control the other partial-class files touch. Each Layout…Page
 * method builds one page, stores it in its page field, wires its buttons to handlers declared
 * elsewhere in the class, and returns it. The pages overlap in a single grid cell and all but the
 * tables page start collapsed, so showing another page comes down to changing which one is
 * Visible. Small static helpers give controls uniform margins and keep the page methods
 * declarative.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace CYLABEX;

public partial class MainWindow
{
    /// <summary>
    /// Brand area docked at the far left of the header bar; it is a vertical stack whose only child
    /// is BrandText, which starts empty at size 18.
    /// </summary>
    internal StackPanel BrandLabels;
    internal TextBlock BrandText;
    /// <summary>
    /// NavScroll wraps the horizontal NavPanel and is the header's last child, so it fills the
    /// space between the brand and the right-docked items; anything wider scrolls sideways, and
    /// vertical scrolling is disabled.
    /// </summary>
    internal ScrollViewer NavScroll;
    internal StackPanel NavPanel;
    /// <summary>
    /// Navigation buttons kept in fields; the search button in the same row is created without a
    /// field, so no member refers to it.
    /// </summary>
    internal Button NavTablesButton;
    internal Button NavTakeawayButton;
    internal Button NavDeliveryButton;
    internal Button NavCashierButton;
    internal Button NavKitchenButton;
    internal Button NavShiftButton;
    internal Button NavAdminButton;
    internal Button NavStockButton;
    internal Button NavReportsButton;
    internal Button NavSettingsButton;
    /// <summary>
    /// User block in the header, all texts starting empty; LogoutLabel is the Content of the logout
    /// button, so its text can change without replacing the button.
    /// </summary>
    internal TextBlock UserInitialText;
    internal StackPanel UserLabels;
    internal TextBlock UserNameText;
    internal TextBlock UserText;
    internal TextBlock LogoutLabel;
    /// <summary>
    /// Horizontal StackPanel that starts with no children; it sits in an Auto row of the window
    /// grid, so it takes no height until something is added.
    /// </summary>
    internal StackPanel QrCallsPanel;
    /// <summary>
    /// Starts Collapsed, with ConnectionBannerText as its only child, in the Auto row between the
    /// QR strip and the pages.
    /// </summary>
    internal Border ConnectionBanner;
    internal TextBlock ConnectionBannerText;

    /// <summary>
    /// Tables page controls, all assigned by LayoutTablesPage before the page is returned.
    /// </summary>
    internal Grid TablesPage;
    internal Button TableFilterAllButton;
    internal Button TableFilterActiveButton;
    internal Button TableFilterMineButton;
    internal ComboBox HallFilterInput;
    internal TextBlock TablesStatBusy;
    internal TextBlock TablesStatFree;
    internal TextBlock TablesStatAmount;
    internal TextBlock TablesStatLongest;
    internal WrapPanel TablesWrap;

    /// <summary>
    /// Cashier page controls, assigned by LayoutCashierPage across its three columns.
    /// </summary>
    internal Grid CashierPage;
    internal ComboBox CashOrderSelector;
    internal TextBlock CashOpenOrdersCount;
    internal StackPanel CashOpenOrdersPanel;
    internal TextBlock CashTableTitle;
    internal TextBlock CashWaiter;
    internal TextBlock CashTime;
    internal TextBlock CashOrdersTitle;
    internal Button CashAddItemsBtn;
    internal Button CashDiscountBtn;
    internal Button CashMoveTableBtn;
    internal Button CashPrintBillBtn;
    internal Button CashLoyaltyBtn;
    internal Button CashMergeBtn;
    internal Button CashCancelOrderBtn;
    /// <summary>
    /// CashLines and CashEmptyState share one grid cell; the empty-state border is added later, so
    /// while it is visible it covers the list.
    /// </summary>
    internal ListView CashLines;
    internal Border CashEmptyState;
    /// <summary>
    /// Two independent sets of amount texts exist: the totals row under the lines (CashSubtotal to
    /// CashTotal) and the payment column figures (CashLeft…); writing one set leaves the other
    /// unchanged.
    /// </summary>
    internal TextBlock CashSubtotal;
    internal TextBlock CashService;
    internal TextBlock CashGrand;
    internal TextBlock CashTotal;
    internal TextBlock CashLeftSubtotal;
    internal TextBlock CashLeftServiceLabel;
    internal TextBlock CashLeftService;
    internal TextBlock CashLeftDiscount;
    internal Button CashPayCashBtn;
    internal Button CashPayCardBtn;
    /// <summary>
    /// WrapPanel between the fixed card button and the mixed-payment button; it starts with no
    /// children.
    /// </summary>
    internal WrapPanel CashDynamicPaymentsPanel;
    internal Button CashMixedPayBtn;
    internal Button CashSplitBillBtn;
    internal Button CashSplitGuestBtn;
    internal Button CashDebtPayBtn;

    /// <summary>
    /// Order entry page controls, assigned by LayoutOrderPage.
    /// </summary>
    internal Grid OrderPage;
    internal TextBlock OrderPageTitle;
    internal TextBlock OrderPageSubtitle;
    internal StackPanel CategoryPanel;
    internal TextBox MenuSearch;
    internal WrapPanel MenuWrap;
    internal ListBox SelectedLines;
    internal TextBlock SelectedTotal;

    internal Grid DeliveryPage;
    internal TextBlock DeliveryTitle;
    internal ListView DeliveryList;

    internal Grid ShiftPage;
    internal TextBlock ShiftTitle;
    internal TextBlock ShiftInfo;
    internal ListView ShiftPayments;

    /// <summary>
    /// Reports page controls, assigned by LayoutReportsPage.
    /// </summary>
    internal Grid ReportsPage;
    internal ComboBox ReportTypeInput;
    internal DatePicker ReportFromInput;
    internal DatePicker ReportToInput;
    internal TextBlock ReportPeriodInfo;
    internal TextBlock ReportTitle;
    internal TextBlock ReportRevenue;
    internal TextBlock ReportNetSales;
    internal TextBlock ReportCash;
    internal TextBlock ReportCard;
    internal TextBlock ReportService;
    /// <summary>
    /// Runs rather than TextBlocks: both sit inside one TextBlock after fixed label runs, so
    /// setting their Text changes only the number part of that line.
    /// </summary>
    internal Run ReportSalesCount;
    internal Run ReportOrderCount;
    internal TextBlock ReportAverage;
    internal TextBlock ReportCancelled;
    internal TextBlock ReportChartTitle;
    internal TextBlock ReportChartPeak;
    /// <summary>
    /// ContentControl with MinHeight 160 whose Content is set outside this file.
    /// </summary>
    internal ContentControl ReportChartHost;
    internal TextBlock ReportSourcesText;
    internal TextBlock ReportTopItemsText;
    internal TextBlock ReportWaitersText;
    internal TextBlock ReportCashiersText;
    internal TextBlock ReportBreakdown;
    internal ListView ReportPaymentsList;

    /// <summary>
    /// Settings page controls: the side menu buttons, then one Border per section followed by that
    /// section's inputs.
    /// </summary>
    internal Grid SettingsPage;
    internal TextBlock NodeStatusText;
    internal Button SettingsMenuRestaurant;
    internal Button SettingsMenuPrinters;
    internal Button SettingsMenuReceipt;
    internal Button SettingsMenuTv;
    internal Button SettingsMenuNetwork;
    internal Button SettingsMenuUpdate;
    internal Button SettingsMenuTax;
    internal Button SettingsMenuQr;
    internal Button SettingsMenuTelegram;
    internal Button SettingsMenuWaiter;
    internal Border SettingsRestaurantSection;
    internal TextBox RestaurantNameInput;
    internal TextBox ServicePercentInput;
    internal TextBox DeliveryFeeInput;
    internal TextBox DeliveryWarnInput;
    internal TextBox DeliveryLateInput;
    internal TextBox WaiterCommissionInput;
    internal TextBox BonusPercentInput;
    internal TextBox QuickNotesInput;
    internal ComboBox LanguageInput;
    internal ComboBox ThemeInput;
    internal TextBox LogoPathInput;
    /// <summary>
    /// Image with a fixed height of 80 and no Source set here.
    /// </summary>
    internal Image SettingsLogoPreview;
    internal Border SettingsPrintersSection;
    internal ComboBox CashierPrinterInput;
    internal ComboBox KitchenPrinterInput;
    internal ComboBox BarPrinterInput;
    internal CheckBox AutoPrintKitchenInput;
    internal CheckBox AutoPrintReceiptInput;
    internal CheckBox AutoPrintCancelInput;
    internal CheckBox RequireShiftInput;
    internal TextBox ReceiptCopiesInput;
    internal Border SettingsReceiptSection;
    internal ComboBox ReceiptPaperWidthInput;
    internal ComboBox ReceiptFontFamilyInput;
    internal ComboBox ReceiptFontSizeInput;
    internal ComboBox ReceiptFontWeightInput;
    internal ComboBox ReceiptTextAlignInput;
    internal ComboBox ReceiptLineSpacingInput;
    internal ComboBox ReceiptBackgroundInput;
    internal ComboBox ReceiptLogoSizeInput;
    internal TextBox ReceiptHeaderInput;
    internal TextBox ReceiptPhoneInput;
    internal TextBox ReceiptAddressInput;
    internal TextBox ReceiptFooterInput;
    internal TextBox ReceiptTableHeaderInput;
    internal TextBox ReceiptTableFooterInput;
    internal TextBox ReceiptTakeawayHeaderInput;
    internal TextBox ReceiptTakeawayFooterInput;
    internal TextBox ReceiptDeliveryHeaderInput;
    internal TextBox ReceiptDeliveryFooterInput;
    internal CheckBox ReceiptShowRestaurantInput;
    internal CheckBox ReceiptShowNoInput;
    internal CheckBox ReceiptShowDateInput;
    internal CheckBox ReceiptShowReferenceInput;
    internal CheckBox ReceiptShowWaiterInput;
    internal CheckBox ReceiptShowCashierInput;
    internal CheckBox ReceiptShowPaymentInput;
    internal CheckBox ReceiptShowServiceInput;
    internal ComboBox KitchenPaperWidthInput;
    internal ComboBox KitchenFontFamilyInput;
    internal ComboBox KitchenFontSizeInput;
    internal ComboBox KitchenFontWeightInput;
    internal ComboBox KitchenLineSpacingInput;
    /// <summary>
    /// Receipt preview border holds ReceiptPaperPreviewText; the kitchen preview border is created
    /// with no Child.
    /// </summary>
    internal Border ReceiptPaperPreviewBorder;
    internal TextBlock ReceiptPaperPreviewText;
    internal Border KitchenPaperPreviewBorder;
    internal Border SettingsTvSection;
    internal TextBox TvPreparingTitleInput;
    internal TextBox TvReadyTitleInput;
    internal TextBox TvMaxPreparingInput;
    internal TextBox TvMaxReadyInput;
    internal TextBox TvHideMinutesInput;
    internal TextBox TvPreparingColorInput;
    internal TextBox TvReadyColorInput;
    internal CheckBox TvSoundEnabledInput;
    internal Border SettingsNetworkSection;
    internal ComboBox NodeModeInput;
    internal TextBox ServerHostInput;
    internal TextBox ApiPortInput;
    internal CheckBox AutoDiscoverInput;
    /// <summary>
    /// Border around the read-only key box and its copy button.
    /// </summary>
    internal Border ClientKeyPanel;
    internal TextBox ClientApiKeyText;
    internal TextBlock ServerIpText;
    internal CheckBox CourierBridgeEnabledInput;
    internal TextBox CourierBridgeUrlInput;
    internal TextBlock CourierBridgeStatusText;
    internal TextBlock SettingsDataPathText;
    internal Border SettingsTaxSection;
    internal CheckBox TaxEnabledInput;
    internal TextBox TaxCompanyInput;
    internal TextBox TaxTinInput;
    internal TextBox TaxFiscalModuleInput;
    internal CheckBox TaxVatPayerInput;
    internal TextBox TaxVatRateInput;
    internal TextBox TaxDefaultMxikInput;
    internal TextBox TaxDefaultPackageInput;
    internal Border SettingsQrSection;
    internal CheckBox QrMenuEnabledInput;
    internal TextBox QrMenuUrlInput;
    internal TextBlock QrMenuCodeText;
    internal TextBlock QrMenuStatusText;
    internal Border SettingsTelegramSection;
    internal CheckBox TelegramEnabledInput;
    /// <summary>
    /// Bot tokens use PasswordBox, whose value is read through Password rather than Text.
    /// </summary>
    internal PasswordBox TelegramTokenInput;
    internal TextBlock TelegramTokenHint;
    internal TextBox TelegramChatInput;
    internal TextBlock TelegramStatusText;
    internal CheckBox OrderBotEnabledInput;
    internal PasswordBox OrderBotTokenInput;
    internal TextBlock OrderBotTokenHint;
    internal TextBlock OrderBotStatusText;
    internal ComboBox TelegramReportChatInput;
    internal CheckBox TelegramReportZInput;
    internal CheckBox TelegramReportDailyInput;
    internal TextBox TelegramReportTimeInput;
    internal CheckBox TelegramBackupInput;
    internal CheckBox TelegramReportAlertsInput;
    internal TextBlock TelegramReportStatusText;
    internal Border SettingsWaiterSection;
    internal CheckBox WaiterAppEnabledInput;
    internal CheckBox WaiterCanBillInput;
    internal TextBlock WaiterAppStatusText;
    internal TextBox WaiterAppUrlText;
    internal Image WaiterAppQrImage;
    internal Border SettingsUpdateSection;
    internal TextBox UpdateUrlInput;
    internal CheckBox AutoUpdateInput;

    /// <summary>
    /// Kitchen page controls, assigned by LayoutKitchenPage.
    /// </summary>
    internal Grid KitchenPage;
    internal TextBlock KitchenCount;
    internal ListView KitchenList;
    internal TextBlock KitchenOrdersMetric;
    internal TextBlock KitchenItemsMetric;

    /// <summary>
    /// Admin page controls, assigned by LayoutAdminPage.
    /// </summary>
    internal Grid AdminPage;
    internal TextBlock AdminSidebarStatus;
    internal CheckBox AdminSidebarStockToggle;
    internal Button AdminMenuEmployees;
    internal Button AdminMenuFoods;
    internal Button AdminMenuCategories;
    internal Button AdminMenuIngredients;
    internal Button AdminMenuRecipes;
    internal Button AdminMenuPayments;
    internal Button AdminMenuHalls;
    internal Button AdminMenuTables;
    internal Button AdminMenuRoles;
    internal Button AdminMenuStockSystem;
    internal Button AdminMenuControl;
    internal Border AdminEmployeesSection;
    internal TextBlock AdminUsersCount;
    internal ListView AdminUsersList;
    internal Border AdminFoodsSection;
    internal TextBlock AdminMenuCount;
    internal ListView AdminMenuList;
    internal Border AdminCategoriesSection;
    internal ListBox AdminCategoriesList;
    internal Border AdminIngredientsSection;
    internal ListBox AdminIngredientsList;
    internal Border AdminRecipesSection;
    internal ListBox AdminRecipesList;
    internal Border AdminPaymentsSection;
    internal ListBox AdminPaymentsList;
    internal Border AdminHallsSection;
    internal ListBox AdminHallsList;
    internal Border AdminTablesSection;
    internal ListBox AdminTablesList;
    internal Border AdminStockSystemSection;
    internal TextBlock StockSystemStatusText;
    internal CheckBox StockSystemEnabledInput;
    internal Border AdminRolesSection;
    internal ListBox AdminRolesList;
    /// <summary>
    /// A Grid, unlike the other admin sections, which are Borders built by LayoutSection.
    /// </summary>
    internal Grid AdminControlSection;
    internal TextBlock AdminOpenTables;
    internal TextBlock AdminPaymentsToday;
    internal ListView AdminAuditList;
    internal ListView AdminCancelledList;

    /// <summary>
    /// Stock page controls, assigned by LayoutStockPage.
    /// </summary>
    internal Grid StockPage;
    internal TextBlock StockCount;
    internal ListView StockList;
    internal TextBlock StockActiveMetric;
    internal TextBlock StockStoppedMetric;
    internal TextBlock StockCategoriesMetric;
    internal TextBlock StockLowMetric;
    internal ListView StockMovementList;

    /// <summary>
    /// Search page controls, assigned by LayoutSearchPage.
    /// </summary>
    internal Grid SearchPage;
    internal TextBox GlobalSearchInput;
    internal ListView GlobalSearchList;

    /// <summary>
    /// Footer texts: FooterVersionText is docked right and StatusText fills the rest.
    /// </summary>
    internal TextBlock FooterVersionText;
    internal TextBlock StatusText;

    /// <summary>
    /// Order matters: each Layout…Page call runs inside the array initializer and assigns
    /// TablesPage and the other fields before TablesPage is made Visible, and SetListDisplay runs
    /// last, once every list field exists. In the header DockPanel, right-docked children stack
    /// inward from the right edge in the order added, so the close button is outermost, followed by
    /// maximize, minimize, logout, the user labels and the initial; NavScroll, added last, fills
    /// the remainder. Content is a five-row grid whose row 3, the page stack, takes the spare
    /// height while the other rows size to content.
    /// </summary>
    private void InitializeComponent()
    {
        SizeChanged += Window_SizeChanged;

        BrandText = LayoutText("", 18);
        BrandLabels = LayoutStack(BrandText);

        NavPanel = LayoutLine(
            NavTablesButton = LayoutButton("Stollar", NavTables_Click),
            NavTakeawayButton = LayoutButton("Olib ketish", NavTakeaway_Click),
            NavDeliveryButton = LayoutButton("Yetkazma", NavDelivery_Click),
            NavCashierButton = LayoutButton("Kassa", NavCashier_Click),
            NavKitchenButton = LayoutButton("Oshxona", NavKitchen_Click),
            NavShiftButton = LayoutButton("Smena", NavShift_Click),
            NavAdminButton = LayoutButton("Admin", NavAdmin_Click),
            NavStockButton = LayoutButton("Ombor", NavStock_Click),
            NavReportsButton = LayoutButton("Hisobotlar", NavReports_Click),
            LayoutButton("Qidiruv", NavSearch_Click),
            NavSettingsButton = LayoutButton("Sozlamalar", NavSettings_Click));

        NavScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = NavPanel
        };

        UserInitialText = LayoutText("", 16);
        UserLabels = LayoutStack(
            UserNameText = LayoutText("", 13),
            UserText = LayoutText("", 11));

        LogoutLabel = LayoutText("Chiqish", 13);
        var logoutButton = new Button { Content = LogoutLabel, Margin = new Thickness(4) };
        logoutButton.Click += Logout_Click;

        var headerBar = new DockPanel();
        DockPanel.SetDock(BrandLabels, Dock.Left);
        headerBar.Children.Add(BrandLabels);

        foreach (var element in new UIElement[]
                 {
                     LayoutButton("✕", Close_Click),
                     LayoutButton("□", Max_Click),
                     LayoutButton("—", Min_Click),
                     logoutButton,
                     UserLabels,
                     UserInitialText
                 })
        {
            DockPanel.SetDock(element, Dock.Right);
            headerBar.Children.Add(element);
        }

        headerBar.Children.Add(NavScroll);

        var header = new Border
        {
            Padding = new Thickness(8, 4, 8, 4),
            Child = headerBar
        };
        header.MouseLeftButtonDown += Header_MouseLeftButtonDown;

        QrCallsPanel = LayoutLine();

        ConnectionBannerText = LayoutText();
        ConnectionBanner = new Border
        {
            Padding = new Thickness(8),
            Visibility = Visibility.Collapsed,
            Child = ConnectionBannerText
        };

        var pages = new Grid();

        foreach (var page in new UIElement[]
                 {
                     LayoutTablesPage(),
                     LayoutCashierPage(),
                     LayoutOrderPage(),
                     LayoutDeliveryPage(),
                     LayoutShiftPage(),
                     LayoutReportsPage(),
                     LayoutSettingsPage(),
                     LayoutKitchenPage(),
                     LayoutAdminPage(),
                     LayoutStockPage(),
                     LayoutSearchPage()
                 })
        {
            page.Visibility = Visibility.Collapsed;
            pages.Children.Add(page);
        }

        TablesPage.Visibility = Visibility.Visible;

        FooterVersionText = LayoutText("", 11);
        StatusText = LayoutText("", 11);

        var footer = new DockPanel();
        DockPanel.SetDock(FooterVersionText, Dock.Right);
        footer.Children.Add(FooterVersionText);
        footer.Children.Add(StatusText);

        Content = LayoutGrid(3, header, QrCallsPanel, ConnectionBanner, pages, footer);
        SetListDisplay();
    }

    /// <summary>
    /// Builds the tables page in three rows: toolbar, stats line and a scroller around TablesWrap,
    /// which gets the spare height as star row 2.
    /// </summary>
    private Grid LayoutTablesPage()
    {
        // Hall filter starts with no items; it is the only control on this page wired to
        // SelectionChanged.
        HallFilterInput = new ComboBox { MinWidth = 160, Margin = new Thickness(4) };
        HallFilterInput.SelectionChanged += HallFilterInput_SelectionChanged;

        // WrapPanel toolbar that wraps onto more lines when narrow; the three filter buttons are
        // kept in fields, the two reservation buttons are not.
        var toolbar = LayoutRow(
            LayoutButton("Bron qo'shish", AddReservation_Click),
            LayoutButton("Bronlar", Reservations_Click),
            TableFilterAllButton = LayoutButton("Hammasi", TableFilterAll_Click),
            TableFilterActiveButton = LayoutButton("Band", TableFilterActive_Click),
            TableFilterMineButton = LayoutButton("Meniki", TableFilterMine_Click),
            HallFilterInput);

        // Four empty stat texts in a wrapping row, filled outside this file.
        var stats = LayoutRow(
            TablesStatBusy = LayoutText(),
            TablesStatFree = LayoutText(),
            TablesStatAmount = LayoutText(),
            TablesStatLongest = LayoutText());

        // Placed in a vertical-only ScrollViewer; horizontal scrolling is disabled by default, so
        // children wrap at the viewport width instead of running off to the right.
        TablesWrap = new WrapPanel();

        // Assigns the page field and returns it in one expression, which is how
        // InitializeComponent later finds TablesPage.
        return TablesPage = LayoutGrid(2, toolbar, stats, LayoutScroll(TablesWrap));
    }

    /// <summary>
    /// Three equal-width columns, because LayoutColumns leaves each ColumnDefinition at its default
    /// 1* width: open orders, the selected order, and a scrolling payment stack.
    /// </summary>
    private Grid LayoutCashierPage()
    {
        // Order selector with no items or handler attached here.
        CashOrderSelector = new ComboBox { MinWidth = 160, Margin = new Thickness(4) };
        // Vertical stack for the open orders, placed in a scroller that takes the column's spare
        // height.
        CashOpenOrdersPanel = new StackPanel();

        // Rows are the selector with its refresh button, the count text, then the scroller as star
        // row 2.
        var ordersColumn = LayoutGrid(
            2,
            LayoutRow(CashOrderSelector, LayoutButton("Yangilash", Refresh_Click)),
            CashOpenOrdersCount = LayoutText(),
            LayoutScroll(CashOpenOrdersPanel));

        // Header block for the selected order; the title is 18 and the three lines below start
        // empty.
        var orderInfo = LayoutStack(
            CashTableTitle = LayoutText("", 18),
            CashWaiter = LayoutText(),
            CashTime = LayoutText(),
            CashOrdersTitle = LayoutText());

        // The new-order and reprint buttons have no fields; the other seven buttons in this row
        // are kept in fields.
        var actions = LayoutRow(
            LayoutButton("Yangi buyurtma", AddOrder_Click),
            CashAddItemsBtn = LayoutButton("Taom qo'shish", EditOrder_Click),
            CashDiscountBtn = LayoutButton("Chegirma", Discount_Click),
            CashMoveTableBtn = LayoutButton("Stolni ko'chirish", MoveTable_Click),
            CashPrintBillBtn = LayoutButton("Hisob chiqarish", PrintBill_Click),
            LayoutButton("Chekni qayta chiqarish", ReprintReceipt_Click),
            CashLoyaltyBtn = LayoutButton("Bonus karta", LoyaltyCard_Click),
            CashMergeBtn = LayoutButton("Stollarni birlashtirish", MergeTables_Click),
            CashCancelOrderBtn = LayoutButton("Bekor qilish", CancelOrder_Click));

        // Lines list with no view or items configured here.
        CashLines = new ListView();
        // Border with a fixed placeholder text, layered over CashLines in linesHost.
        CashEmptyState = new Border { Child = LayoutText("Buyurtma tanlanmagan") };

        // Both children take row 0, column 0 of this grid by default; CashEmptyState is added
        // second and therefore draws on top of CashLines.
        var linesHost = new Grid();
        linesHost.Children.Add(CashLines);
        linesHost.Children.Add(CashEmptyState);

        // Totals row; only CashTotal is enlarged to size 18.
        var totals = LayoutRow(
            CashSubtotal = LayoutText(),
            CashService = LayoutText(),
            CashGrand = LayoutText(),
            CashTotal = LayoutText("", 18));

        // Rows are order info, actions, the lines host as star row 2, and totals, so totals stay
        // under the list at natural height.
        var orderColumn = LayoutGrid(2, orderInfo, actions, linesHost, totals);

        // One scrolling stack; CashPayCashBtn and CashPayCardBtn both use CashPay_Click and carry
        // no Tag, so only the sender object tells them apart.
        var payColumn = LayoutScroll(LayoutStack(
            CashLeftSubtotal = LayoutText(),
            CashLeftServiceLabel = LayoutText(),
            CashLeftService = LayoutText(),
            CashLeftDiscount = LayoutText(),
            CashPayCashBtn = LayoutButton("Naqd", CashPay_Click),
            CashPayCardBtn = LayoutButton("Karta", CashPay_Click),
            CashDynamicPaymentsPanel = new WrapPanel(),
            CashMixedPayBtn = LayoutButton("Aralash to'lov", MixedPay_Click),
            CashSplitBillBtn = LayoutButton("Hisobni bo'lish", SplitBill_Click),
            CashSplitGuestBtn = LayoutButton("Mehmonlar bo'yicha", SplitByGuest_Click),
            CashDebtPayBtn = LayoutButton("Qarzga", DebtPay_Click),
            LayoutButton("Qarzdorlar", Debtors_Click)));

        // Stores the page in CashierPage and returns it.
        return CashierPage = LayoutColumns(ordersColumn, orderColumn, payColumn);
    }

    /// <summary>
    /// Order entry page: a back button and title over a three-column body of categories, searchable
    /// menu and the selected lines with total and save.
    /// </summary>
    private Grid LayoutOrderPage()
    {
        // Back button beside a stacked title (18) and subtitle (12), both empty at start.
        var top = LayoutRow(
            LayoutButton("Orqaga", BackFromOrder_Click),
            LayoutStack(
                OrderPageTitle = LayoutText("", 18),
                OrderPageSubtitle = LayoutText("", 12)));

        // Vertical category stack inside its own scroller in the left column.
        CategoryPanel = new StackPanel();

        // Search box above the menu; TextChanged fires on every keystroke.
        MenuSearch = LayoutInput();
        MenuSearch.TextChanged += MenuSearch_TextChanged;

        // MenuWrap holds menu entries added elsewhere; SelectedLines is an empty ListBox.
        MenuWrap = new WrapPanel();
        SelectedLines = new ListBox();

        // In the middle column the scroller is star row 1 under the search box; in the right
        // column SelectedLines is star row 0, so the total and save button stay at the bottom at
        // natural height.
        var body = LayoutColumns(
            LayoutScroll(CategoryPanel),
            LayoutGrid(1, MenuSearch, LayoutScroll(MenuWrap)),
            LayoutGrid(
                0,
                SelectedLines,
                SelectedTotal = LayoutText("", 18),
                LayoutButton("Saqlash", SaveOrder_Click)));

        // Top bar in an Auto row, body as star row 1.
        return OrderPage = LayoutGrid(1, top, body);
    }

    /// <summary>
    /// Title, action row and DeliveryList, which fills the remaining height as star row 2; none of
    /// the action buttons are stored in fields.
    /// </summary>
    private Grid LayoutDeliveryPage()
    {
        var actions = LayoutRow(
            LayoutButton("Yangi yetkazma", NewDelivery_Click),
            LayoutButton("Tahrirlash", DeliveryEdit_Click),
            LayoutButton("Kuryer varag'i", DeliveryCourierSlip_Click),
            LayoutButton("Yetkazildi", DeliveryDone_Click),
            LayoutButton("Bekor qilish", DeliveryCancel_Click));

        // List with no view set here.
        DeliveryList = new ListView();

        // Creates and stores DeliveryTitle inside the call and returns the page.
        return DeliveryPage = LayoutGrid(2, DeliveryTitle = LayoutText("", 18), actions, DeliveryList);
    }

    /// <summary>
    /// Shift page: title, info text, action row and the payments list.
    /// </summary>
    private Grid LayoutShiftPage()
    {
        var actions = LayoutRow(
            LayoutButton("Smenani ochish", OpenShift_Click),
            LayoutButton("Smenani yopish", CloseShift_Click),
            LayoutButton("Kassaga kirim", CashIn_Click),
            LayoutButton("Kassadan chiqim", CashOut_Click),
            LayoutButton("X-hisobot", XReport_Click),
            LayoutButton("Z-hisobot", ZReport_Click),
            LayoutButton("Hisobotni Telegramga yuborish", ShiftTelegram_Click));

        // Payments list with no view set here.
        ShiftPayments = new ListView();

        // starRow 3 points at ShiftPayments, the fourth element, so the list takes the spare
        // height.
        return ShiftPage = LayoutGrid(
            3,
            ShiftTitle = LayoutText("", 18),
            ShiftInfo = LayoutText(),
            actions,
            ShiftPayments);
    }

    /// <summary>
    /// Reports page in six rows: filters, titles, metrics, chart, five detail columns and the
    /// payments list, which is star row 5.
    /// </summary>
    private Grid LayoutReportsPage()
    {
        // Report type picker with MinWidth 160.
        ReportTypeInput = new ComboBox { MinWidth = 160, Margin = new Thickness(4) };
        // LayoutChoices fills it from ReportTypes before SelectionChanged is hooked on the next
        // line, so selections made during the fill cannot reach ReportTypeInput_SelectionChanged.
        LayoutChoices(ReportTypeInput, ReportTypes);
        ReportTypeInput.SelectionChanged += ReportTypeInput_SelectionChanged;

        // Filter row; the two DatePickers are created inline and stored, and every button calls
        // its own handler.
        var filters = LayoutRow(
            ReportTypeInput,
            LayoutButton("Bugun", ReportToday_Click),
            LayoutButton("Kecha", ReportYesterday_Click),
            ReportFromInput = new DatePicker { Margin = new Thickness(4) },
            ReportToInput = new DatePicker { Margin = new Thickness(4) },
            LayoutButton("Yangilash", RefreshReports_Click),
            LayoutButton("Eksport", ExportReport_Click),
            LayoutButton("Fiskal imzo", FiscalSign_Click),
            LayoutButton("Qaytarish", Refund_Click),
            LayoutButton("To'lovni bekor qilish", CancelPayment_Click));

        // Period info (12) above the report title (18).
        var titles = LayoutStack(
            ReportPeriodInfo = LayoutText("", 12),
            ReportTitle = LayoutText("", 18));

        // One TextBlock with four inlines: fixed label runs alternating with ReportSalesCount and
        // ReportOrderCount, so both counts share one line and wrap together.
        var counts = new TextBlock { Margin = new Thickness(4) };
        counts.Inlines.Add(new Run("Cheklar: "));
        counts.Inlines.Add(ReportSalesCount = new Run());
        counts.Inlines.Add(new Run("  Buyurtmalar: "));
        counts.Inlines.Add(ReportOrderCount = new Run());

        // Metric row; revenue and net sales are enlarged to 16.
        var metrics = LayoutRow(
            ReportRevenue = LayoutText("", 16),
            ReportNetSales = LayoutText("", 16),
            ReportCash = LayoutText(),
            ReportCard = LayoutText(),
            ReportService = LayoutText(),
            counts,
            ReportAverage = LayoutText(),
            ReportCancelled = LayoutText());

        // MinHeight 160 keeps room for the chart even before any Content is assigned.
        ReportChartHost = new ContentControl { MinHeight = 160 };

        // Chart title and peak share a row above the host.
        var chart = LayoutStack(
            LayoutRow(
                ReportChartTitle = LayoutText(),
                ReportChartPeak = LayoutText()),
            ReportChartHost);

        // Five equal columns of wrapping text.
        var details = LayoutColumns(
            ReportSourcesText = LayoutText(),
            ReportTopItemsText = LayoutText(),
            ReportWaitersText = LayoutText(),
            ReportCashiersText = LayoutText(),
            ReportBreakdown = LayoutText());

        // Its View comes from ReportPaymentColumns, defined outside this file.
        ReportPaymentsList = new ListView();
        ReportPaymentsList.View = ReportPaymentColumns();

        // The payments list, at index 5, is the star row.
        return ReportsPage = LayoutGrid(5, filters, titles, metrics, chart, details, ReportPaymentsList);
    }

    /// <summary>
    /// Settings page: a scrolling side menu in an Auto-width column and, beside it, one scrolling
    /// stack holding all ten section borders, of which only the restaurant section starts visible.
    /// </summary>
    private Grid LayoutSettingsPage()
    {
        // Save comes first and has no Tag; the ten section buttons share SettingsSection_Click and
        // differ only in their Tag string.
        var menu = LayoutStack(
            LayoutButton("Saqlash", SaveSettings_Click),
            NodeStatusText = LayoutText("", 12),
            SettingsMenuRestaurant = LayoutButton("Restoran", SettingsSection_Click, "Restaurant"),
            SettingsMenuPrinters = LayoutButton("Printerlar", SettingsSection_Click, "Printers"),
            SettingsMenuReceipt = LayoutButton("Chek", SettingsSection_Click, "Receipt"),
            SettingsMenuTv = LayoutButton("TV ekran", SettingsSection_Click, "Tv"),
            SettingsMenuNetwork = LayoutButton("Tarmoq", SettingsSection_Click, "Network"),
            SettingsMenuUpdate = LayoutButton("Yangilanish", SettingsSection_Click, "Update"),
            SettingsMenuTax = LayoutButton("Soliq", SettingsSection_Click, "Tax"),
            SettingsMenuQr = LayoutButton("QR Menyu", SettingsSection_Click, "Qr"),
            SettingsMenuTelegram = LayoutButton("Telegram", SettingsSection_Click, "Telegram"),
            SettingsMenuWaiter = LayoutButton("Ofitsiant ilovasi", SettingsSection_Click, "Waiter"));

        // Numbers such as percents, fee and minutes are plain TextBoxes with no input restriction;
        // LanguageInput pairs each display name with a culture code, and ThemeInput is a closed
        // list.
        SettingsRestaurantSection = LayoutSection(
            "Restoran",
            LayoutField("Restoran nomi", RestaurantNameInput = LayoutInput()),
            LayoutField("Xizmat foizi", ServicePercentInput = LayoutInput()),
            LayoutField("Yetkazish narxi", DeliveryFeeInput = LayoutInput()),
            LayoutField("Ogohlantirish (daqiqa)", DeliveryWarnInput = LayoutInput()),
            LayoutField("Kechikish (daqiqa)", DeliveryLateInput = LayoutInput()),
            LayoutField("Ofitsiant foizi", WaiterCommissionInput = LayoutInput()),
            LayoutField("Bonus foizi", BonusPercentInput = LayoutInput()),
            LayoutField("Tezkor izohlar", QuickNotesInput = LayoutInput()),
            LayoutField("Til", LanguageInput = LayoutChoice(("O'zbekcha", "uz-Latn"), ("Ўзбекча", "uz-Cyrl"), ("Русский", "ru-RU"))),
            LayoutField("Mavzu", ThemeInput = LayoutCombo("light", "dark")),
            LayoutField("Logotip", LayoutRow(
                LogoPathInput = LayoutInput(),
                LayoutButton("Tanlash", ChooseLogo_Click))),
            SettingsLogoPreview = new Image
            {
                Height = 80,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(4)
            });

        // Printer combos come from LayoutCombo with no items, which makes them editable, so a name
        // can be typed as well as picked; each has its own test button.
        SettingsPrintersSection = LayoutSection(
            "Printerlar",
            LayoutField("Kassa printeri", LayoutRow(
                CashierPrinterInput = LayoutCombo(),
                LayoutButton("Sinash", TestCashierPrinter_Click))),
            LayoutField("Oshxona printeri", LayoutRow(
                KitchenPrinterInput = LayoutCombo(),
                LayoutButton("Sinash", TestKitchenPrinter_Click))),
            LayoutField("Bar printeri", LayoutRow(
                BarPrinterInput = LayoutCombo(),
                LayoutButton("Sinash", TestBarPrinter_Click))),
            LayoutButton("Printerlarni yangilash", RefreshPrinters_Click),
            AutoPrintKitchenInput = LayoutCheck("Oshxonaga avtomatik chiqarish"),
            AutoPrintReceiptInput = LayoutCheck("Chekni avtomatik chiqarish"),
            AutoPrintCancelInput = LayoutCheck("Bekor qilishni avtomatik chiqarish"),
            RequireShiftInput = LayoutCheck("Sotuvdan oldin smena ochilishi shart"),
            LayoutField("Chek nusxalari", ReceiptCopiesInput = LayoutInput()));

        // Closed lists: the settings read the chosen item (its index or its text).
        ReceiptPaperWidthInput = LayoutCombo("80 mm", "58 mm");
        // The receipt and kitchen style controls are created before SettingsReceiptSection so the
        // loops below can attach handlers first; the section call further down places these same
        // instances.
        ReceiptFontFamilyInput = LayoutCombo("Times New Roman", "Arial", "Consolas");
        // Font sizes offered for receipts; the kitchen list below uses larger values.
        ReceiptFontSizeInput = LayoutCombo("11", "12", "13", "14", "16");
        ReceiptFontWeightInput = LayoutCombo("normal", "bold");
        // LayoutChoice pairs a display text with a fixed value, unlike LayoutCombo, which takes
        // single strings.
        ReceiptTextAlignInput = LayoutChoice(("Chapga", "Left"), ("Markazga", "Center"));
        ReceiptLineSpacingInput = LayoutChoice(("Zich", "Compact"), ("Oddiy", "Normal"), ("Keng", "Wide"));
        ReceiptBackgroundInput = LayoutChoice(("Oq", "White"), ("Och kulrang", "LightGray"));
        // Logo sizes as a closed list of three words.
        ReceiptLogoSizeInput = LayoutCombo("small", "medium", "large");

        // Hooks all eight receipt style combos to the same handler.
        foreach (var combo in new[]
                 {
                     ReceiptPaperWidthInput,
                     ReceiptFontFamilyInput,
                     ReceiptFontSizeInput,
                     ReceiptFontWeightInput,
                     ReceiptTextAlignInput,
                     ReceiptLineSpacingInput,
                     ReceiptBackgroundInput,
                     ReceiptLogoSizeInput
                 })
        {
            // ReceiptStyle_Changed is also attached to check box Click below, so its argument
            // parameter must be a type both SelectionChangedEventArgs and RoutedEventArgs convert
            // to.
            combo.SelectionChanged += ReceiptStyle_Changed;
        }

        // Free-text receipt fields created ahead of the section so they can be hooked below.
        ReceiptHeaderInput = LayoutInput();
        ReceiptPhoneInput = LayoutInput();
        ReceiptAddressInput = LayoutInput();
        ReceiptFooterInput = LayoutInput();

        // Only these four inputs call ReceiptStyle_TextChanged on each keystroke; the
        // per-order-type header and footer inputs are created inline in the section and get no
        // handler here.
        foreach (var input in new[] { ReceiptHeaderInput, ReceiptPhoneInput, ReceiptAddressInput, ReceiptFooterInput })
        {
            input.TextChanged += ReceiptStyle_TextChanged;
        }

        // Check boxes selecting which fields appear on the receipt.
        ReceiptShowRestaurantInput = LayoutCheck("Restoran nomi");
        ReceiptShowNoInput = LayoutCheck("Buyurtma raqami");
        ReceiptShowDateInput = LayoutCheck("Sana va vaqt");
        ReceiptShowReferenceInput = LayoutCheck("Havola");
        ReceiptShowWaiterInput = LayoutCheck("Ofitsiant");
        ReceiptShowCashierInput = LayoutCheck("Kassir");
        ReceiptShowPaymentInput = LayoutCheck("To'lov turi");
        ReceiptShowServiceInput = LayoutCheck("Xizmat haqi");

        foreach (var check in new[]
                 {
                     ReceiptShowRestaurantInput,
                     ReceiptShowNoInput,
                     ReceiptShowDateInput,
                     ReceiptShowReferenceInput,
                     ReceiptShowWaiterInput,
                     ReceiptShowCashierInput,
                     ReceiptShowPaymentInput,
                     ReceiptShowServiceInput
                 })
        {
            // Click is used, and setting IsChecked from code raises Checked or Unchecked but not
            // Click, so loading saved values does not call ReceiptStyle_Changed.
            check.Click += ReceiptStyle_Changed;
        }

        // Kitchen ticket style controls; they use the separate KitchenStyle_Changed handler.
        KitchenPaperWidthInput = LayoutCombo("80 mm", "58 mm");
        KitchenFontFamilyInput = LayoutCombo("Times New Roman", "Arial", "Consolas");
        KitchenFontSizeInput = LayoutCombo("14", "16", "18", "20", "24");
        KitchenFontWeightInput = LayoutCombo("normal", "bold");
        KitchenLineSpacingInput = LayoutChoice(("Zich", "Compact"), ("Oddiy", "Normal"), ("Keng", "Wide"));

        foreach (var combo in new[]
                 {
                     KitchenPaperWidthInput,
                     KitchenFontFamilyInput,
                     KitchenFontSizeInput,
                     KitchenFontWeightInput,
                     KitchenLineSpacingInput
                 })
        {
            // Kitchen combos refresh through their own handler, separate from the receipt one.
            combo.SelectionChanged += KitchenStyle_Changed;
        }

        // Text shown inside the receipt preview paper.
        ReceiptPaperPreviewText = LayoutText();
        // White paper with a thin light-gray edge, so the preview keeps a white background
        // regardless of the window theme.
        ReceiptPaperPreviewBorder = new Border
        {
            Background = Brushes.White,
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            Margin = new Thickness(4),
            Child = ReceiptPaperPreviewText
        };
        // Same look as the receipt preview but created with no Child.
        KitchenPaperPreviewBorder = new Border
        {
            Background = Brushes.White,
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            Margin = new Thickness(4)
        };

        // The last element, the two preview borders side by side, becomes LayoutSection's star
        // row; the style rows wrap when the section is narrow.
        SettingsReceiptSection = LayoutSection(
            "Chek",
            LayoutRow(
                LayoutField("Qog'oz kengligi", ReceiptPaperWidthInput),
                LayoutField("Shrift", ReceiptFontFamilyInput),
                LayoutField("Shrift o'lchami", ReceiptFontSizeInput),
                LayoutField("Shrift qalinligi", ReceiptFontWeightInput),
                LayoutField("Tekislash", ReceiptTextAlignInput),
                LayoutField("Qator oralig'i", ReceiptLineSpacingInput),
                LayoutField("Fon", ReceiptBackgroundInput),
                LayoutField("Logotip o'lchami", ReceiptLogoSizeInput)),
            LayoutField("Sarlavha", ReceiptHeaderInput),
            LayoutField("Telefon", ReceiptPhoneInput),
            LayoutField("Manzil", ReceiptAddressInput),
            LayoutField("Pastki matn", ReceiptFooterInput),
            LayoutField("Stol cheki sarlavhasi", ReceiptTableHeaderInput = LayoutInput()),
            LayoutField("Stol cheki pastki matni", ReceiptTableFooterInput = LayoutInput()),
            LayoutField("Olib ketish sarlavhasi", ReceiptTakeawayHeaderInput = LayoutInput()),
            LayoutField("Olib ketish pastki matni", ReceiptTakeawayFooterInput = LayoutInput()),
            LayoutField("Yetkazma sarlavhasi", ReceiptDeliveryHeaderInput = LayoutInput()),
            LayoutField("Yetkazma pastki matni", ReceiptDeliveryFooterInput = LayoutInput()),
            LayoutRow(
                ReceiptShowRestaurantInput,
                ReceiptShowNoInput,
                ReceiptShowDateInput,
                ReceiptShowReferenceInput,
                ReceiptShowWaiterInput,
                ReceiptShowCashierInput,
                ReceiptShowPaymentInput,
                ReceiptShowServiceInput),
            LayoutButton("Chekni ko'rish", PreviewReceipt_Click),
            LayoutRow(
                LayoutField("Oshxona qog'ozi", KitchenPaperWidthInput),
                LayoutField("Oshxona shrifti", KitchenFontFamilyInput),
                LayoutField("Shrift o'lchami", KitchenFontSizeInput),
                LayoutField("Shrift qalinligi", KitchenFontWeightInput),
                LayoutField("Qator oralig'i", KitchenLineSpacingInput)),
            LayoutColumns(ReceiptPaperPreviewBorder, KitchenPaperPreviewBorder));

        // TV colors are free text; the default settings hold them as hexadecimal strings.
        SettingsTvSection = LayoutSection(
            "TV ekran",
            LayoutField("Tayyorlanmoqda sarlavhasi", TvPreparingTitleInput = LayoutInput()),
            LayoutField("Tayyor sarlavhasi", TvReadyTitleInput = LayoutInput()),
            LayoutField("Tayyorlanmoqda (maks.)", TvMaxPreparingInput = LayoutInput()),
            LayoutField("Tayyor (maks.)", TvMaxReadyInput = LayoutInput()),
            LayoutField("Yashirish (daqiqa)", TvHideMinutesInput = LayoutInput()),
            LayoutField("Tayyorlanmoqda rangi", TvPreparingColorInput = LayoutInput()),
            LayoutField("Tayyor rangi", TvReadyColorInput = LayoutInput()),
            TvSoundEnabledInput = LayoutCheck("Ovoz"));

        // A read-only TextBox rather than a TextBlock, so the key can be selected as well as
        // copied with the button.
        ClientApiKeyText = new TextBox { IsReadOnly = true, MinWidth = 260, Margin = new Thickness(4) };
        // Border around the key row, kept in a field of its own.
        ClientKeyPanel = new Border
        {
            Child = LayoutRow(
                ClientApiKeyText,
                LayoutButton("Nusxalash", CopyClientApiKey_Click))
        };

        // Mode is a closed Server/Client list; FirewallSetup_Click is also wired to a button in
        // the waiter section.
        SettingsNetworkSection = LayoutSection(
            "Tarmoq",
            LayoutField("Rejim", NodeModeInput = LayoutCombo("Server", "Client")),
            LayoutField("Server manzili", ServerHostInput = LayoutInput()),
            LayoutField("API porti", ApiPortInput = LayoutInput()),
            AutoDiscoverInput = LayoutCheck("Serverni avtomatik topish"),
            LayoutButton("Serverni tekshirish", TestServer_Click),
            ClientKeyPanel,
            ServerIpText = LayoutText(),
            LayoutButton("Firewall sozlash", FirewallSetup_Click),
            CourierBridgeEnabledInput = LayoutCheck("Kuryer ko'prigi yoqilgan"),
            LayoutField("Kuryer ko'prigi manzili", CourierBridgeUrlInput = LayoutInput()),
            CourierBridgeStatusText = LayoutText(),
            SettingsDataPathText = LayoutText("", 12));

        // Tax section: two check boxes and plain text inputs.
        SettingsTaxSection = LayoutSection(
            "Soliq",
            TaxEnabledInput = LayoutCheck("Soliq yoqilgan"),
            LayoutField("Kompaniya nomi", TaxCompanyInput = LayoutInput()),
            LayoutField("STIR", TaxTinInput = LayoutInput()),
            LayoutField("Fiskal modul manzili", TaxFiscalModuleInput = LayoutInput()),
            TaxVatPayerInput = LayoutCheck("QQS to'lovchi"),
            LayoutField("QQS stavkasi", TaxVatRateInput = LayoutInput()),
            LayoutField("MXIK kodi", TaxDefaultMxikInput = LayoutInput()),
            LayoutField("Qadoq kodi", TaxDefaultPackageInput = LayoutInput()));

        // QR menu section with its own save button alongside the page-level save.
        SettingsQrSection = LayoutSection(
            "QR Menyu",
            QrMenuEnabledInput = LayoutCheck("QR menyu yoqilgan"),
            LayoutField("Manzil", QrMenuUrlInput = LayoutInput()),
            QrMenuCodeText = LayoutText(),
            QrMenuStatusText = LayoutText(),
            LayoutRow(
                LayoutButton("Saqlash", QrMenuSave_Click),
                LayoutButton("Chop etish", QrMenuPrint_Click),
                LayoutButton("Yangi tokenlar", QrMenuNewTokens_Click),
                LayoutButton("Qayta ulash", QrMenuReconnect_Click)));

        // Tokens go into PasswordBoxes; the report chat ComboBox is editable, so a chat id can be
        // typed or picked after chats are found.
        SettingsTelegramSection = LayoutSection(
            "Telegram",
            TelegramEnabledInput = LayoutCheck("Telegram yoqilgan"),
            LayoutField("Bot tokeni", TelegramTokenInput = new PasswordBox { MinWidth = 180, Margin = new Thickness(4) }),
            TelegramTokenHint = LayoutText("", 12),
            LayoutField("Chat ID", TelegramChatInput = LayoutInput()),
            LayoutRow(
                LayoutButton("Saqlash", TelegramSave_Click),
                LayoutButton("Sinash", TelegramTest_Click)),
            TelegramStatusText = LayoutText(),
            OrderBotEnabledInput = LayoutCheck("Buyurtma boti yoqilgan"),
            LayoutField("Buyurtma boti tokeni", OrderBotTokenInput = new PasswordBox { MinWidth = 180, Margin = new Thickness(4) }),
            OrderBotTokenHint = LayoutText("", 12),
            LayoutButton("Saqlash", OrderBotSave_Click),
            OrderBotStatusText = LayoutText(),
            LayoutField("Hisobot chati", LayoutRow(
                TelegramReportChatInput = new ComboBox { MinWidth = 180, IsEditable = true, Margin = new Thickness(4) },
                LayoutButton("Chatlarni topish", TelegramFindChats_Click))),
            TelegramReportZInput = LayoutCheck("Z-hisobot"),
            TelegramReportDailyInput = LayoutCheck("Kunlik hisobot"),
            LayoutField("Hisobot vaqti", TelegramReportTimeInput = LayoutInput()),
            TelegramBackupInput = LayoutCheck("Zaxira nusxa"),
            TelegramReportAlertsInput = LayoutCheck("Ogohlantirishlar"),
            LayoutRow(
                LayoutButton("Saqlash", TelegramReportSave_Click),
                LayoutButton("Sinash", TelegramReportTest_Click),
                LayoutButton("Hozir zaxiralash", TelegramBackupNow_Click)),
            TelegramReportStatusText = LayoutText());

        // Waiter app section; the URL box is read-only and wraps, and the QR image is fixed at 200
        // by 200.
        SettingsWaiterSection = LayoutSection(
            "Ofitsiant ilovasi",
            WaiterAppEnabledInput = LayoutCheck("Ilova yoqilgan"),
            WaiterCanBillInput = LayoutCheck("Ofitsiant hisob chiqara oladi"),
            LayoutRow(
                LayoutButton("Saqlash", WaiterAppSave_Click),
                LayoutButton("Firewall sozlash", FirewallSetup_Click)),
            WaiterAppStatusText = LayoutText(),
            WaiterAppUrlText = new TextBox
            {
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(4)
            },
            WaiterAppQrImage = new Image
            {
                Width = 200,
                Height = 200,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(4)
            });

        // Update, backup, restore and diagnostics buttons share this section.
        SettingsUpdateSection = LayoutSection(
            "Yangilanish",
            LayoutField("Yangilanish manzili", UpdateUrlInput = LayoutInput()),
            LayoutRow(
                LayoutButton("Zaxira nusxa", BackupNow_Click),
                LayoutButton("Tiklash", RestoreBackup_Click),
                LayoutButton("Tizim diagnostikasi", SystemDiagnostics_Click)),
            AutoUpdateInput = LayoutCheck("Avtomatik yangilash"),
            LayoutButton("Yangilanishni tekshirish", CheckUpdate_Click));

        // Collapses every section except the restaurant one, so that section is the only one shown
        // at start.
        foreach (var section in new[]
                 {
                     SettingsPrintersSection,
                     SettingsReceiptSection,
                     SettingsTvSection,
                     SettingsNetworkSection,
                     SettingsTaxSection,
                     SettingsQrSection,
                     SettingsTelegramSection,
                     SettingsWaiterSection,
                     SettingsUpdateSection
                 })
        {
            // Collapsed sections take no space in the stack below.
            section.Visibility = Visibility.Collapsed;
        }

        // All ten sections share one vertical stack in one scroller; order here is the order in
        // which visible sections appear.
        var sections = LayoutScroll(LayoutStack(
            SettingsRestaurantSection,
            SettingsPrintersSection,
            SettingsReceiptSection,
            SettingsTvSection,
            SettingsNetworkSection,
            SettingsTaxSection,
            SettingsQrSection,
            SettingsTelegramSection,
            SettingsWaiterSection,
            SettingsUpdateSection));

        // Menu column sizes to its content and the sections fill the rest.
        return SettingsPage = LayoutSide(LayoutScroll(menu), sections);
    }

    /// <summary>
    /// Kitchen page: a count and refresh bar over the ticket list, with metrics and status buttons
    /// in a column to its right.
    /// </summary>
    private Grid LayoutKitchenPage()
    {
        // Count text (18) beside the refresh button.
        var top = LayoutRow(
            KitchenCount = LayoutText("", 18),
            LayoutButton("Yangilash", KitchenRefresh_Click));

        // Ticket list with no view set here.
        KitchenList = new ListView();

        // Two metric texts above three status buttons that are not stored in fields.
        var side = LayoutStack(
            KitchenOrdersMetric = LayoutText("", 18),
            KitchenItemsMetric = LayoutText("", 18),
            LayoutButton("Tayyorlanmoqda", KitchenPreparing_Click),
            LayoutButton("Tayyor", KitchenReady_Click),
            LayoutButton("Berildi", KitchenServed_Click));

        // sideFirst false puts KitchenList in the star column 0 and the side stack in the Auto
        // column 1.
        return KitchenPage = LayoutGrid(1, top, LayoutSide(side, KitchenList, sideFirst: false));
    }

    /// <summary>
    /// Admin page: a scrolling menu beside a grid in which all eleven sections overlap and only the
    /// employees section starts visible.
    /// </summary>
    private Grid LayoutAdminPage()
    {
        // LayoutCheck attaches no handler, so Click is wired here.
        AdminSidebarStockToggle = LayoutCheck("Ombor tizimi");
        AdminSidebarStockToggle.Click += AdminSidebarStockToggle_Click;

        // Section buttons share AdminSection_Click and differ only by their lowercase Tag key;
        // refresh has no Tag.
        var menu = LayoutStack(
            LayoutButton("Yangilash", AdminRefresh_Click),
            AdminSidebarStatus = LayoutText("", 12),
            AdminSidebarStockToggle,
            AdminMenuEmployees = LayoutButton("Xodimlar", AdminSection_Click, "employees"),
            AdminMenuFoods = LayoutButton("Taomlar", AdminSection_Click, "foods"),
            AdminMenuCategories = LayoutButton("Kategoriyalar", AdminSection_Click, "categories"),
            AdminMenuIngredients = LayoutButton("Masalliqlar", AdminSection_Click, "ingredients"),
            AdminMenuRecipes = LayoutButton("Retseptlar", AdminSection_Click, "recipes"),
            AdminMenuPayments = LayoutButton("To'lov turlari", AdminSection_Click, "payments"),
            AdminMenuHalls = LayoutButton("Zallar", AdminSection_Click, "halls"),
            AdminMenuTables = LayoutButton("Stollar", AdminSection_Click, "tables"),
            AdminMenuRoles = LayoutButton("Rollar", AdminSection_Click, "roles"),
            AdminMenuStockSystem = LayoutButton("Ombor tizimi", AdminSection_Click, "stocksystem"),
            AdminMenuControl = LayoutButton("Nazorat", AdminSection_Click, "control"));

        // Each LayoutSection puts its list last, so the list takes the spare height.
        AdminEmployeesSection = LayoutSection(
            "Xodimlar",
            AdminUsersCount = LayoutText(),
            LayoutRow(
                LayoutButton("Qo'shish", AddEmployee_Click),
                LayoutButton("Rolni o'zgartirish", ChangeEmployeeRole_Click),
                LayoutButton("O'chirish", DeleteEmployee_Click),
                LayoutButton("Yangilash", AdminRefresh_Click),
                LayoutButton("PIN tiklash", ResetEmployeePin_Click)),
            AdminUsersList = new ListView());

        // Foods section with five action buttons over AdminMenuList.
        AdminFoodsSection = LayoutSection(
            "Taomlar",
            AdminMenuCount = LayoutText(),
            LayoutRow(
                LayoutButton("Qo'shish", AddMenuItem_Click),
                LayoutButton("Yoqish / o'chirish", ToggleMenuItem_Click),
                LayoutButton("Printer guruhi", EditMenuItem_Click),
                LayoutButton("Rasm tanlash", ChooseMenuItemImage_Click),
                LayoutButton("O'chirish", DeleteMenuItem_Click)),
            AdminMenuList = new ListView());

        // Category list; its items are shown through DisplayMemberPath set below.
        AdminCategoriesSection = LayoutSection(
            "Kategoriyalar",
            LayoutRow(
                LayoutButton("Qo'shish", AddCategory_Click),
                LayoutButton("Tahrirlash", EditCategory_Click),
                LayoutButton("O'chirish", DeleteCategory_Click)),
            AdminCategoriesList = new ListBox());

        // Ingredients section; all five buttons have their own handlers.
        AdminIngredientsSection = LayoutSection(
            "Masalliqlar",
            LayoutRow(
                LayoutButton("Qo'shish", AddIngredient_Click),
                LayoutButton("Kategoriya qo'shish", AddIngredientCategory_Click),
                LayoutButton("O'lchov birligi", AddUnit_Click),
                LayoutButton("Miqdorni o'zgartirish", AdjustIngredient_Click),
                LayoutButton("O'chirish", DeleteIngredient_Click)),
            AdminIngredientsList = new ListBox());

        // Recipes section.
        AdminRecipesSection = LayoutSection(
            "Retseptlar",
            LayoutRow(
                LayoutButton("Qo'shish", AddRecipe_Click),
                LayoutButton("Qator qo'shish", AddRecipeLine_Click),
                LayoutButton("O'chirish", DeleteRecipe_Click)),
            AdminRecipesList = new ListBox());

        // Payment types section.
        AdminPaymentsSection = LayoutSection(
            "To'lov turlari",
            LayoutRow(
                LayoutButton("Qo'shish", AddPaymentType_Click),
                LayoutButton("Yoqish / o'chirish", TogglePaymentType_Click),
                LayoutButton("O'chirish", DeletePaymentType_Click)),
            AdminPaymentsList = new ListBox());

        // Halls section.
        AdminHallsSection = LayoutSection(
            "Zallar",
            LayoutRow(
                LayoutButton("Qo'shish", AddHall_Click),
                LayoutButton("Nomini o'zgartirish", RenameHall_Click),
                LayoutButton("O'chirish", DeleteHall_Click)),
            AdminHallsList = new ListBox());

        // Tables section; DisplayMemberPath is not set for AdminTablesList in this method.
        AdminTablesSection = LayoutSection(
            "Stollar",
            LayoutRow(
                LayoutButton("Qo'shish", AddTableDefinition_Click),
                LayoutButton("Tahrirlash", EditTableDefinition_Click),
                LayoutButton("O'chirish", DeleteTableDefinition_Click)),
            AdminTablesList = new ListBox());

        // A second stock-system check box with its own Click handler, separate from
        // AdminSidebarStockToggle.
        StockSystemEnabledInput = LayoutCheck("To'liq ombor tizimi");
        StockSystemEnabledInput.Click += StockSystemEnabledInput_Click;

        // Status text above the check box; the check box is the star row.
        AdminStockSystemSection = LayoutSection(
            "Ombor tizimi",
            StockSystemStatusText = LayoutText(),
            StockSystemEnabledInput);

        // Roles section; its list shows items by Name.
        AdminRolesSection = LayoutSection(
            "Rollar",
            LayoutRow(
                LayoutButton("Qo'shish", AddRole_Click),
                LayoutButton("Tahrirlash", EditRole_Click),
                LayoutButton("O'chirish", DeleteRole_Click)),
            AdminRolesList = new ListBox());

        // Two 16-size figures over two equal columns holding the audit and cancelled lists, which
        // take the spare height as star row 1.
        AdminControlSection = LayoutGrid(
            1,
            LayoutRow(
                AdminOpenTables = LayoutText("", 16),
                AdminPaymentsToday = LayoutText("", 16)),
            LayoutColumns(
                AdminAuditList = new ListView(),
                AdminCancelledList = new ListView()));

        // Every section is added to this grid's single cell.
        var content = new Grid();

        // Typed as UIElement because AdminControlSection is a Grid while the rest are Borders.
        foreach (var section in new UIElement[]
                 {
                     AdminEmployeesSection,
                     AdminFoodsSection,
                     AdminCategoriesSection,
                     AdminIngredientsSection,
                     AdminRecipesSection,
                     AdminPaymentsSection,
                     AdminHallsSection,
                     AdminTablesSection,
                     AdminStockSystemSection,
                     AdminRolesSection,
                     AdminControlSection
                 })
        {
            // Collapsed sections still exist in the tree; they just take no space.
            section.Visibility = Visibility.Collapsed;
            content.Children.Add(section);
        }

        // Shows the employees section first.
        AdminEmployeesSection.Visibility = Visibility.Visible;
        // These five lists show each item through a property named Text.
        foreach (var list in new[] { AdminCategoriesList, AdminIngredientsList, AdminRecipesList, AdminPaymentsList, AdminHallsList }) list.DisplayMemberPath = "Text";
        // Roles show each item through a property named Name.
        AdminRolesList.DisplayMemberPath = "Name";

        // Menu column sizes to content, sections fill the rest.
        return AdminPage = LayoutSide(LayoutScroll(menu), content);
    }

    /// <summary>
    /// Stock page: a toolbar over two equal columns, the stock list and a side grid of metrics and
    /// movements.
    /// </summary>
    private Grid LayoutStockPage()
    {
        // StockCount sits at the end of the wrapping toolbar.
        var toolbar = LayoutRow(
            LayoutButton("Yangilash", StockRefresh_Click),
            LayoutButton("Yoqish / to'xtatish", StockToggle_Click),
            LayoutButton("Miqdor", StockQty_Click),
            LayoutButton("Kirim", Purchase_Click),
            LayoutButton("Inventarizatsiya", Inventory_Click),
            StockCount = LayoutText());

        // Stock list with no view set here.
        StockList = new ListView();

        // Four metric texts over the movement list, which is star row 1.
        var side = LayoutGrid(
            1,
            LayoutRow(
                StockActiveMetric = LayoutText("", 16),
                StockStoppedMetric = LayoutText("", 16),
                StockCategoriesMetric = LayoutText("", 16),
                StockLowMetric = LayoutText("", 16)),
            StockMovementList = new ListView());

        // Two equal columns below the toolbar.
        return StockPage = LayoutGrid(1, toolbar, LayoutColumns(StockList, side));
    }

    /// <summary>
    /// Search page: an input above a results list that fills the rest.
    /// </summary>
    private Grid LayoutSearchPage()
    {
        // TextChanged fires on every keystroke.
        GlobalSearchInput = LayoutInput();
        GlobalSearchInput.TextChanged += GlobalSearch_TextChanged;

        // Results list with no view set here.
        GlobalSearchList = new ListView();

        // The list is star row 1.
        return SearchPage = LayoutGrid(1, GlobalSearchInput, GlobalSearchList);
    }

    /// <summary>
    /// Shared text factory: margin 4, wrapping on, default size 14; the pages use 11, 12, 13, 16
    /// and 18 for other roles.
    /// </summary>
    private static TextBlock LayoutText(string text = "", double fontSize = 14)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            Margin = new Thickness(4),
            TextWrapping = TextWrapping.Wrap
        };
    }

    /// <summary>
    /// Creates a button with uniform margin and padding and subscribes the given handler; tag, when
    /// passed, lands in Tag for handlers shared by several buttons.
    /// </summary>
    private static Button LayoutButton(string text, RoutedEventHandler click, string? tag = null)
    {
        var button = new Button
        {
            Content = text,
            Tag = tag,
            Margin = new Thickness(4),
            Padding = new Thickness(12, 6, 12, 6)
        };

        // Subscribed once per created button.
        button.Click += click;

        return button;
    }

    /// <summary>
    /// Plain TextBox with MinWidth 180 and margin 4.
    /// </summary>
    private static TextBox LayoutInput()
    {
        return new TextBox
        {
            MinWidth = 180,
            Margin = new Thickness(4)
        };
    }

    /// <summary>
    /// With items, the combo is a closed list of LayoutValueItem entries; with no items it becomes
    /// editable so free text can be typed, which the printer pickers rely on.
    /// </summary>
    private static ComboBox LayoutCombo(params string[] items)
    {
        // items.Length == 0 decides editability, so LayoutCombo() and LayoutCombo("x") behave
        // differently.
        var combo = new ComboBox
        {
            IsEditable = items.Length == 0,
            MinWidth = 180,
            Margin = new Thickness(4)
        };

        foreach (var item in items)
        {
            // Each string is wrapped by LayoutValueItem, defined outside this file.
            combo.Items.Add(LayoutValueItem(item));
        }

        return combo;
    }

    /// <summary>
    /// Check box with a text label and no handler; callers wire Click themselves.
    /// </summary>
    private static CheckBox LayoutCheck(string text)
    {
        return new CheckBox
        {
            Content = text,
            Margin = new Thickness(4)
        };
    }

    /// <summary>
    /// Vertical StackPanel holding the children in the order given.
    /// </summary>
    private static StackPanel LayoutStack(params UIElement[] children)
    {
        return LayoutPanel(new StackPanel(), children);
    }

    /// <summary>
    /// Horizontal StackPanel; unlike LayoutRow it never wraps, which is why the nav bar sits in a
    /// horizontal scroller.
    /// </summary>
    private static StackPanel LayoutLine(params UIElement[] children)
    {
        return LayoutPanel(new StackPanel { Orientation = Orientation.Horizontal }, children);
    }

    /// <summary>
    /// WrapPanel, so children flow onto new lines when the width runs out.
    /// </summary>
    private static WrapPanel LayoutRow(params UIElement[] children)
    {
        return LayoutPanel(new WrapPanel(), children);
    }

    /// <summary>
    /// Adds children in order and returns the same panel; a WPF element can have only one parent,
    /// so passing an element already placed elsewhere throws.
    /// </summary>
    private static T LayoutPanel<T>(T panel, UIElement[] children) where T : Panel
    {
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }

        return panel;
    }

    /// <summary>
    /// Label at size 12 stacked above its input.
    /// </summary>
    private static StackPanel LayoutField(string label, UIElement input)
    {
        return LayoutStack(LayoutText(label, 12), input);
    }

    /// <summary>
    /// Vertical scrolling on demand; horizontal scrolling stays at the default Disabled, so content
    /// is measured to the viewport width.
    /// </summary>
    private static ScrollViewer LayoutScroll(UIElement content)
    {
        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = content
        };
    }

    /// <summary>
    /// One row per element; the row at starRow gets 1* and the rest Auto. LayoutGrid(2, a, b, c)
    /// gives Auto, Auto, 1*, and a starRow outside the range leaves every row Auto.
    /// </summary>
    private static Grid LayoutGrid(int starRow, params UIElement[] rows)
    {
        // Outer margin 4 around the whole grid.
        var grid = new Grid { Margin = new Thickness(4) };

        for (var i = 0; i < rows.Length; i++)
        {
            // Only one row can be star, so the chosen element takes all leftover height.
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = i == starRow
                    ? new GridLength(1, GridUnitType.Star)
                    : GridLength.Auto
            });

            // Row index must be set before the child is added to match its RowDefinition.
            Grid.SetRow(rows[i], i);
            grid.Children.Add(rows[i]);
        }

        return grid;
    }

    /// <summary>
    /// One column per element with the default 1* width, so the columns split the width equally:
    /// three columns in 900 pixels get 300 each.
    /// </summary>
    private static Grid LayoutColumns(params UIElement[] columns)
    {
        var grid = new Grid();

        for (var i = 0; i < columns.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(columns[i], i);
            grid.Children.Add(columns[i]);
        }

        return grid;
    }

    /// <summary>
    /// Two columns: the side panel sizes to its content and the body takes the rest; sideFirst
    /// false swaps which column each occupies.
    /// </summary>
    private static Grid LayoutSide(UIElement side, UIElement body, bool sideFirst = true)
    {
        var grid = new Grid();

        // With sideFirst true column 0 is Auto and column 1 is 1*; with false the widths swap,
        // keeping the side panel Auto.
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = sideFirst ? GridLength.Auto : new GridLength(1, GridUnitType.Star)
        });
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = sideFirst ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
        });

        // Column indexes follow sideFirst so the side always lands in the Auto column.
        Grid.SetColumn(side, sideFirst ? 0 : 1);
        Grid.SetColumn(body, sideFirst ? 1 : 0);

        grid.Children.Add(side);
        grid.Children.Add(body);

        return grid;
    }

    /// <summary>
    /// Wraps a title and children in a light-gray rounded border; the last child is the star row.
    /// </summary>
    private static Border LayoutSection(string title, params UIElement[] children)
    {
        // Title at size 18 becomes row 0, so children start at row 1.
        var rows = new List<UIElement> { LayoutText(title, 18) };
        rows.AddRange(children);

        // rows.Count - 1 indexes the last child; for a section with a title only, the title itself
        // is the star row.
        return new Border
        {
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8),
            Margin = new Thickness(4),
            Child = LayoutGrid(rows.Count - 1, rows.ToArray())
        };
    }
}
