/*
 * Plain data classes whose defaults make a freshly created instance usable, a few with computed
 * members for display text, full names or a print check, plus two static helpers. OrderNotePresets
 * holds a fixed list of note texts. PriceRoundingPolicy turns an amount into a rounded amount for
 * item, total or payment scope, reading an optional settings JSON and falling back to two-decimal
 * rounding when the JSON is absent, disables rounding or cannot be read. PreviewSettingsData
 * carries defaults for every restaurant, receipt, kitchen ticket, TV, network, tax, QR and
 * Telegram setting.
 */
using System.Net.Sockets;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using QRCoder;
using System.Windows.Documents;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace CYLABEX;

/// <summary>
/// Wrapper around a list of table configs that starts empty rather than null.
/// </summary>
public sealed class PreviewTablesConfig
{
    public List<PreviewTableConfig> Tables { get; set; } = new();
}

/// <summary>
/// Table definition; the int ids link to a printer and a hall.
/// </summary>
public sealed class PreviewTableConfig
{
    public int Id { get; set; }
    public int PrinterId { get; set; }

    public int HallId { get; set; }

    public int Tableno { get; set; }

    public bool Disabled { get; set; }

    /// <summary>
    /// X and Y default to 90 when not assigned.
    /// </summary>
    public int X { get; set; } = 90;

    public int Y { get; set; } = 90;
}

/// <summary>
/// Order record with string defaults "dinein" and "open"; timestamps are kept as strings, and
/// ClosedAt alone is nullable.
/// </summary>
public sealed class PreviewOrderView
{
    public int Id { get; set; }

    public int TableId { get; set; }

    public string TableNumber { get; set; } = "";

    public string OrderType { get; set; } = "dinein";

    public string Status { get; set; } = "open";

    public decimal ServiceAmount { get; set; }

    public decimal DiscountAmount { get; set; }

    public decimal RoundingAmount { get; set; }

    public string Reference { get; set; } = "";

    public string GuestName { get; set; } = "";

    public string Phone { get; set; } = "";

    public string Address { get; set; } = "";

    public string Notes { get; set; } = "";

    public string Waiter { get; set; } = "";

    public string Cashier { get; set; } = "";

    public string SourceDevice { get; set; } = "";

    public string OpenedAt { get; set; } = "";

    public string? ClosedAt { get; set; }
}

/// <summary>
/// One order line; print, station and line statuses start as "pending", "pending" and "new".
/// </summary>
public sealed class PreviewOrderLineView
{
    public int Id { get; set; }

    public int OrderId { get; set; }

    public int MenuItemId { get; set; }

    public string MenuItemName { get; set; } = "";

    public decimal Qty { get; set; }

    public decimal Price { get; set; }

    public string PrintStatus { get; set; } = "pending";

    public string StationStatus { get; set; } = "pending";

    public string? Note { get; set; }

    public string? Course { get; set; }

    /// <summary>
    /// Nullable int, so no value differs from 0.
    /// </summary>
    public int? StopItem { get; set; }

    public int SeatNo { get; set; }

    public string LineStatus { get; set; } = "new";
}

/// <summary>
/// Payment record; Kind defaults to "sale" and PaidAt is a string.
/// </summary>
public sealed class PreviewPaymentView
{
    public int Id { get; set; }

    public int OrderId { get; set; }
    public int PaymentTypeId { get; set; }

    public decimal Amount { get; set; }

    public decimal Tips { get; set; }

    public string Kind { get; set; } = "sale";

    public string Cashier { get; set; } = "";

    public string PaidAt { get; set; } = "";
}

/// <summary>
/// License state as counts and an optional expiry; nothing here computes Remaining from the other
/// two counts.
/// </summary>
public sealed class PreviewLicenseView
{
    public bool Valid { get; set; }

    public string Reason { get; set; } = "";

    public int MaxDevice { get; set; }

    public int UsedDevices { get; set; }

    public int Remaining { get; set; }

    public DateTime? ExpireAt { get; set; }
}

/// <summary>
/// Shift record; ClosedAt is nullable while OpenedAt defaults to empty.
/// </summary>
public sealed class PreviewCashierShiftView
{
    public int ShiftId { get; set; }

    public int PosDay { get; set; }

    public string OpenedAt { get; set; } = "";

    public string? ClosedAt { get; set; }
}

/// <summary>
/// Close-of-shift figures; alongside the fixed Cash, Card, Click and Payme amounts, PaymentTotals
/// holds totals by payment name.
/// </summary>
public sealed class PreviewCashierClosePreview
{
    public int PosDay { get; set; }

    public decimal TotalSales { get; set; }

    public decimal Cash { get; set; }

    public decimal Card { get; set; }

    public decimal Click { get; set; }

    public decimal Payme { get; set; }

    public decimal CashIn { get; set; }

    public decimal CashOut { get; set; }

    /// <summary>
    /// Case-insensitive keys, so "Cash" and "cash" address the same entry.
    /// </summary>
    public Dictionary<string, decimal> PaymentTotals { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Printer choice identified by alias, with an optional IP and a printer name.
/// </summary>
public sealed class PreviewPrinterCandidate
{
    public string Alias { get; set; } = "";

    public string? IP { get; set; }

    public string PrinterName { get; set; } = "";

    /// <summary>
    /// True when either a printer name or an IP is present; blank or whitespace values count as
    /// missing.
    /// </summary>
    public bool CanPrint =>
        !string.IsNullOrWhiteSpace(IP) || !string.IsNullOrWhiteSpace(PrinterName);

    /// <summary>
    /// Shows "Alias - PrinterName" when a name exists, otherwise "Alias - IP", so an entry with
    /// neither shows the alias followed by " - ".
    /// </summary>
    public override string ToString()
    {
        return !string.IsNullOrWhiteSpace(PrinterName)
            ? $"{Alias} - {PrinterName}"
            : $"{Alias} - {IP}";
    }
}

/// <summary>
/// Report figures plus the payments they were built from; the list starts empty.
/// </summary>
public sealed class PreviewReportResult
{
    public decimal TotalSales { get; set; }

    public int SalesCount { get; set; }

    public int OrderCount { get; set; }

    public decimal Cash { get; set; }

    public decimal Card { get; set; }

    public decimal Service { get; set; }

    public List<PreviewPaymentView> Payments { get; set; } = new();
}

/// <summary>
/// Waiter app state with the URLs and menu code to display.
/// </summary>
public sealed class WaiterAppStatus
{
    public bool Enabled { get; set; }

    public bool CanBill { get; set; }

    public string Host { get; set; } = "";

    public int Port { get; set; }

    public string Url { get; set; } = "";

    public string AppUrl { get; set; } = "";

    public string MenuAppUrl { get; set; } = "";

    public string MenuCode { get; set; } = "";

    public string LocalReceivingUrl { get; set; } = "";

    public string PublicReceivingUrl { get; set; } = "";

    public string Message { get; set; } = "";

    /// <summary>
    /// Returns Enabled unchanged; no connection is checked.
    /// </summary>
    public bool Connected => Enabled;
}

/// <summary>
/// QR data for the waiter app; TargetKind defaults to "local".
/// </summary>
public sealed class WaiterAppQrView
{
    public string AppUrl { get; set; } = "";

    public string MenuAppUrl { get; set; } = "";

    public string MenuCode { get; set; } = "";

    public string LocalReceivingUrl { get; set; } = "";

    public string PublicReceivingUrl { get; set; } = "";

    /// <summary>
    /// String default "local".
    /// </summary>
    public string TargetKind { get; set; } = "local";
}

/// <summary>
/// Log entry whose JSON names are fixed by attributes for System.Text.Json, so renaming a property
/// does not change its stored key.
/// </summary>
public sealed class NodeLogEntry
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("at")]
    public string At { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("details")]
    public string Details { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public string Status { get; set; } = "ok";

    /// <summary>
    /// Serialized as "post_id"; nullable, so absence stays distinct from 0.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("post_id")]
    public int? PostId { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("synced")]
    public bool Synced { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("deleted")]
    public bool Deleted { get; set; }
}

/// <summary>
/// Settings bag with a default for every property, so a new instance already describes a full
/// configuration; nested lists start empty rather than null.
/// </summary>
public sealed class PreviewSettingsData
{
    public string RestaurantName { get; set; } = "J.K.H Restoran";

    public decimal ServicePercent { get; set; } = 10m;

    public decimal DeliveryFee { get; set; } = 15000m;

    public bool AutoPrintKitchen { get; set; } = true;

    public bool AutoPrintReceipt { get; set; } = false;

    public bool AutoPrintCancel { get; set; } = true;
    /// <summary>
    /// Each new instance gets its own fresh GUID in "N" format, 32 hex digits without hyphens,
    /// until something assigns a stored key.
    /// </summary>
    public string OrderBotApiKey { get; set; } = Guid.NewGuid().ToString("N");

    public string CashierPrinterAlias { get; set; } = "Cashier";

    public string KitchenPrinterAlias { get; set; } = "Kitchen";

    /// <summary>
    /// Defaults to the same alias as the cashier printer.
    /// </summary>
    public string BarPrinterAlias { get; set; } = "Cashier";

    public string CashierPrinterDisplay { get; set; } = "";

    public string KitchenPrinterDisplay { get; set; } = "";

    public string BarPrinterDisplay { get; set; } = "";

    public bool ReceiptShowLogo { get; set; } = true;

    public string ReceiptLogoPath { get; set; } = "";

    public string ReceiptHeaderText { get; set; } = "J.K.H Restoran";

    public string ReceiptFooterText { get; set; } = "Xaridingiz uchun rahmat!";

    public bool ReceiptShowPhone { get; set; } = true;

    public bool ReceiptShowAddress { get; set; } = true;

    public bool ReceiptShowPaymentType { get; set; } = true;

    public bool ReceiptShowCashier { get; set; } = true;

    public bool ReceiptShowWaiter { get; set; } = true;

    public bool ReceiptShowOrderNo { get; set; } = true;

    public bool ReceiptShowDateTime { get; set; } = true;

    public bool ReceiptShowReference { get; set; } = true;

    /// <summary>
    /// Receipt copies default to 1.
    /// </summary>
    public int ReceiptCopies { get; set; } = 1;

    public int ReceiptPaperWidth { get; set; } = 80;

    public string ReceiptFontFamily { get; set; } = "Times New Roman";

    public int ReceiptFontSize { get; set; } = 13;

    public string ReceiptFontWeight { get; set; } = "normal";

    public string ReceiptTextAlign { get; set; } = "center";

    public int ReceiptLineSpacing { get; set; } = 4;

    public string ReceiptBackground { get; set; } = "white";

    public string ReceiptLogoSize { get; set; } = "medium";

    /// <summary>
    /// Per-order-type receipt header and footer texts are nullable, so unset stays distinct from an
    /// empty string.
    /// </summary>
    public string? ReceiptTableHeader { get; set; }
    public string? ReceiptTableFooter { get; set; }
    public string? ReceiptTakeawayHeader { get; set; }
    public string? ReceiptTakeawayFooter { get; set; }
    public string? ReceiptDeliveryHeader { get; set; }
    public string? ReceiptDeliveryFooter { get; set; }

    /// <summary>
    /// Kitchen tickets default to a narrower width, a larger font and bold, unlike receipts.
    /// </summary>
    public int KitchenPaperWidth { get; set; } = 58;

    public string KitchenFontFamily { get; set; } = "Times New Roman";

    public int KitchenFontSize { get; set; } = 18;

    public string KitchenFontWeight { get; set; } = "bold";

    public int KitchenLineSpacing { get; set; } = 6;

    public bool AutoPrintOnPayment { get; set; } = false;

    /// <summary>
    /// TV titles, limits, hide delay and colors; colors are "#RRGGBB" hex strings.
    /// </summary>
    public string TvPreparingTitle { get; set; } = "TAYYORLANMOQDA";
    public string TvReadyTitle { get; set; } = "TAYYOR";

    public int TvMaxPreparing { get; set; } = 12;
    public int TvMaxReady { get; set; } = 12;
    public int TvHideMinutes { get; set; } = 5;

    public string TvPreparingColor { get; set; } = "#EF4444";
    public string TvReadyColor { get; set; } = "#22C55E";

    public bool TvSoundEnabled { get; set; } = true;

    public string PosLanguage { get; set; } = "uz";

    public string PosTheme { get; set; } = "dark";

    public bool RequireShiftBeforeSales { get; set; } = false;

    /// <summary>
    /// Defaults to "Standalone", a value not in the network page's Server/Client list.
    /// </summary>
    public string ServerMode { get; set; } = "Standalone";

    public string ServerHost { get; set; } = "";

    public int ApiPort { get; set; } = 5160;

    public bool AutoDiscoverServer { get; set; } = false;

    public bool TaxEnabled { get; set; } = false;

    public bool TaxVatPayer { get; set; } = false;

    /// <summary>
    /// Default taken from TaxCalculator.DefaultVatRate.
    /// </summary>
    public decimal TaxVatRate { get; set; } = Services.TaxCalculator.DefaultVatRate;

    public string TaxCompanyName { get; set; } = "";

    public string TaxTin { get; set; } = "";

    /// <summary>
    /// Defaults to a local HTTP endpoint.
    /// </summary>
    public string TaxFiscalModuleUrl { get; set; } = "http://localhost:8100/api/check";
    public string StockSystem { get; set; } = "simple";

    public string DefaultMxik { get; set; } = "";

    public string DefaultPackageCode { get; set; } = "";

    public bool QrMenuEnabled { get; set; } = false;

    public string QrMenuBaseUrl { get; set; } = "";

    public string QrMenuCode { get; set; } = "";
    /// <summary>
    /// Defaults to empty.
    /// </summary>
    public string QrActionSecret { get; set; } = "";
    public bool TelegramEnabled { get; set; } = false;

    public string TelegramBotToken { get; set; } = "";

    public string TelegramChatId { get; set; } = "";

    public bool TelegramReportZEnabled { get; set; } = true;

    public bool TelegramReportDailyEnabled { get; set; } = true;

    /// <summary>
    /// Time of day held as an "HH:mm" string.
    /// </summary>
    public string TelegramReportTime { get; set; } = "23:50";

    public bool TelegramBackupEnabled { get; set; } = true;

    public bool TelegramReportAlertsEnabled { get; set; } = true;

    /// <summary>
    /// Stock, category, recipe and user lists start empty.
    /// </summary>
    public List<CYLABEX.Models.Ingredient> Stocks { get; set; } = new();

    public List<CYLABEX.Models.IngredientCategory> StockCategories { get; set; } = new();

    public List<CYLABEX.Models.RecipeDefinition> Recipes { get; set; } = new();

    public List<PreviewUser> Users { get; set; } = new();
}

/// <summary>
/// Count and amount pair; both start at zero.
/// </summary>
public sealed class PendingSaleStatus
{
    public int Count { get; set; }

    public decimal Amount { get; set; }
}



/// <summary>
/// Figures shown on the reports page plus the payments list.
/// </summary>
public sealed class ReportsPageData
{
    public decimal TotalSales { get; set; }

    public decimal NetSales { get; set; }

    public decimal Cash { get; set; }

    public decimal Card { get; set; }

    public decimal Service { get; set; }

    public int SalesCount { get; set; }

    public int OrderCount { get; set; }

    public decimal Average { get; set; }

    public decimal Cancelled { get; set; }

    public List<PreviewPaymentView> Payments { get; set; } = new();
}

/// <summary>
/// Table choice for pickers, with hall name for display.
/// </summary>
public sealed class PreviewTableItemCandidate
{
    public int Id { get; set; }

    public int PrinterId { get; set; }

    public int HallId { get; set; }

    public int TableNo { get; set; }

    public string HallName { get; set; } = "";

    /// <summary>
    /// Blank HallName yields "#7"; otherwise "Terrace - #7" for hall "Terrace" and table 7.
    /// </summary>
    public override string ToString()
    {
        return string.IsNullOrWhiteSpace(HallName)
            ? $"#{TableNo}"
            : $"{HallName} - #{TableNo}";
    }
}

/// <summary>
/// Minimal user identity: id, name and role text.
/// </summary>
public sealed class PreviewActiveUser
{
    public int Id { get; set; }

    public string Name { get; set; } = "";

    public string Role { get; set; } = "";
}

/// <summary>
/// Line data for printing; no status fields, unlike PreviewOrderLineView.
/// </summary>
public sealed class OrderPrintLine
{
    public int Id { get; set; }

    public int MenuItemId { get; set; }

    public string MenuItemName { get; set; } = "";

    public decimal Qty { get; set; }

    public decimal Price { get; set; }

    public string? Course { get; set; }

    public int? StopItem { get; set; }

    public int SeatNo { get; set; }

    public string? Note { get; set; }
}

/// <summary>
/// Everything one receipt needs: order kind flags, people, amounts, lines and the chosen payment.
/// </summary>
public sealed class OrderReceiptData
{
    public int OrderId { get; set; }

    public bool Takeaway { get; set; }

    public bool Delivery { get; set; }

    public string Reference { get; set; } = "";

    public string Cashier { get; set; } = "";

    public string Waiter { get; set; } = "";

    /// <summary>
    /// Set to the current time when the object is created, formatted month first, then day, year,
    /// hours and minutes; ':' in a custom format takes the current culture's time separator.
    /// </summary>
    public string OpenedAt { get; set; } = DateTime.Now.ToString("MM.dd.yyyy HH:mm");

    public decimal ServicePercent { get; set; }

    public decimal BasketDiscount { get; set; }

    public string GuestName { get; set; } = "";

    public string Phone { get; set; } = "";

    public string Address { get; set; } = "";

    public string Notes { get; set; } = "";

    public decimal DeliveryFee { get; set; }

    public decimal RoundingAmount { get; set; }

    /// <summary>
    /// Nullable title; null differs from an empty title.
    /// </summary>
    public string? TableTitle { get; set; }

    public List<OrderPrintLine> Lines { get; set; } = new();

    public string PaymentName { get; set; } = "";

    public decimal PaymentAmount { get; set; }
}
/// <summary>
/// Per-item discount state with current, already discounted and remaining quantities; nothing here
/// derives one from another.
/// </summary>
public sealed class PreviewDiscountTarget
{
    public int MenuItemId { get; set; }

    public string MenuItemName { get; set; } = "";

    public decimal CurrentQty { get; set; }

    public decimal AlreadyDiscounted { get; set; }

    public decimal RemainDiscountQty { get; set; }
}

/// <summary>
/// Fixed note texts in display order; static readonly fixes the array reference, while its entries
/// stay assignable.
/// </summary>
public static class OrderNotePresets
{
    public static readonly string[] Presets =
    {
        "Go",
        "Нет лук",
        "Посыпанныи луком",
        "Не солить",
        "Не соусить",
        "Не класть корнишон",
        "Сок след",
        "Бир лавага кончикка помидор",
        "Не намазывать сметану",
        "Кетчуп в отдельную перезда на выбор табы",
        "Сметана в отдельную перезда на выбор табы",
        "no splinters",
        "Дуфал бше",
        "Если ли нет то добавить девоний",
        "Без саусов",
        "Не фаршить",
        "Не корицу - обсипать коройковой орехом",
        "Отдельный малиновый сок",
        "Мелко нарезать щипчо",
        "Мелко нарезать помидор и майонез просто на ме кылынц",
        "Лука би-ок очиас таба",
        "Минимал 10 минут чта",
    };
}

/// <summary>
/// Static rounding helpers: the parameterless pair depends on IsEnabled, and the scoped trio reads
/// an optional settings JSON.
/// </summary>
public static class PriceRoundingPolicy
{
    /// <summary>
    /// Get-only and initialised to false, so RoundUp and RoundDown never reach their 1000-step
    /// branch.
    /// </summary>
    public static bool IsEnabled { get; } = false;

    /// <summary>
    /// With IsEnabled false it rounds to two decimals, midpoint away from zero: 10.005 gives 10.01
    /// and -10.005 gives -10.01.
    /// </summary>
    public static decimal RoundUp(decimal amount)
    {
        if (!IsEnabled)
            return decimal.Round(amount, 2, MidpointRounding.AwayFromZero);

        return RoundUpTo(amount, 0, 1000m);
    }

    /// <summary>
    /// Same two-decimal result as RoundUp while IsEnabled is false; only the unreachable branch
    /// floors instead of ceiling.
    /// </summary>
    public static decimal RoundDown(decimal amount)
    {
        if (!IsEnabled)
            return decimal.Round(amount, 2, MidpointRounding.AwayFromZero);

        return RoundDownTo(amount, 0, 1000m);
    }

    /// <summary>
    /// Item scope: rounds by step only when the policy's apply_items is true, which defaults to
    /// false.
    /// </summary>
    public static decimal RoundItemPrice(decimal amount, string? settingsJson = null)
    {
        return RoundByPolicy(amount, settingsJson, "item");
    }

    /// <summary>
    /// Total scope, governed by apply_totals, which defaults to true.
    /// </summary>
    public static decimal RoundTotal(decimal amount, string? settingsJson = null)
    {
        return RoundByPolicy(amount, settingsJson, "total");
    }

    /// <summary>
    /// Payment scope, governed by apply_payment, which defaults to true.
    /// </summary>
    public static decimal RoundPayment(decimal amount, string? settingsJson = null)
    {
        return RoundByPolicy(amount, settingsJson, "payment");
    }

    /// <summary>
    /// Decides in order: no JSON, legacy flags, non-object policy, disabled policy, then the
    /// scope's apply flag, before handing off to ApplyRoundingMode; any exception ends in RoundUp.
    /// </summary>
    private static decimal RoundByPolicy(decimal amount, string? settingsJson, string scope)
    {
        try
        {
            // Null, empty or whitespace JSON skips parsing and falls through to RoundUp, which
            // means two decimals.
            if (!string.IsNullOrWhiteSpace(settingsJson))
            {
                // Malformed JSON throws here and lands in the catch; a non-object root throws on
                // TryGetProperty the same way.
                using var doc = JsonDocument.Parse(settingsJson);

                // Without a PriceRounding object, the older flat flags decide instead.
                if (!doc.RootElement.TryGetProperty("PriceRounding", out var policy))
                {
                    // RoundPrices wins when both keys exist; GetBoolean throws on a non-boolean
                    // value, which ends in the catch.
                    var oldEnabled = Has(doc.RootElement, "RoundPrices")
                        ? doc.RootElement.GetProperty("RoundPrices").GetBoolean()
                        : Has(doc.RootElement, "PriceRoundingEnabled")
                            ? doc.RootElement.GetProperty("PriceRoundingEnabled").GetBoolean()
                            : false;

                    // Legacy on means a 1000 step with no threshold for every scope: 12001 becomes
                    // 13000 and 12000 stays 12000.
                    return oldEnabled
                        ? RoundUpTo(amount, 0, 1000m)
                        : decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
                }

                // A PriceRounding that is a number, string or array disables stepping.
                if (policy.ValueKind != JsonValueKind.Object)
                {
                    return decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
                }

                // Missing or non-string mode counts as "up"; case is ignored, so "DOWN" behaves as
                // "down".
                var mode = Get(policy, "mode", "up").ToLowerInvariant();

                // Rounding needs both a mode other than "none" and an enabled flag that is not
                // false; enabled defaults to true.
                var enabled = mode != "none" &&
                              Get(policy, "enabled", true);

                if (!enabled)
                {
                    return decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
                }

                // A missing or non-numeric min_step gives 1000; zero or negative gives 1, so the
                // step is always at least 1.
                var minStep = Math.Max(1m, Get(policy, "min_step", 1000m));

                // Threshold is clamped to 0..minStep: -3 becomes 0, and 5000 with step 1000
                // becomes 1000.
                var threshold = Math.Min(
                    minStep,
                    Math.Max(0m, Get(policy, "threshold", 0m))
                );

                // Defaults: items off, totals and payments on.
                var applyItems = Get(policy, "apply_items", false);
                var applyTotals = Get(policy, "apply_totals", true);
                var applyPayment = Get(policy, "apply_payment", true);

                // "item" and "payment" have their own flags; any other scope string, including
                // "total", follows apply_totals.
                return scope switch
                {
                    "item" => applyItems
                        ? ApplyRoundingMode(amount, mode, threshold, minStep)
                        : decimal.Round(
                            amount,
                            2,
                            MidpointRounding.AwayFromZero
                        ),

                    "payment" => applyPayment
                        ? ApplyRoundingMode(amount, mode, threshold, minStep)
                        : decimal.Round(
                            amount,
                            2,
                            MidpointRounding.AwayFromZero
                        ),

                    _ => applyTotals
                        ? ApplyRoundingMode(amount, mode, threshold, minStep)
                        : decimal.Round(
                            amount,
                            2,
                            MidpointRounding.AwayFromZero
                        ),
                };
            }

            // Reached only for blank JSON.
            return RoundUp(amount);
        }
        catch
        {
            // Any exception, including parse errors and GetBoolean or TryGetDecimal on the wrong
            // value kind, gives two-decimal rounding.
            return RoundUp(amount);
        }
    }

    /// <summary>
    /// "down" floors to the step, "none" rounds to two decimals, and any other mode, such as "up"
    /// or an unknown word, rounds up.
    /// </summary>
    private static decimal ApplyRoundingMode(
        decimal amount,
        string mode,
        decimal threshold,
        decimal minStep)
    {
        if (mode == "none")
        {
            return decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        }

        if (mode == "down")
        {
            return RoundDownTo(amount, threshold, minStep);
        }

        return RoundUpTo(amount, threshold, minStep);
    }

    /// <summary>
    /// Presence check only; the value's kind is not examined.
    /// </summary>
    private static bool Has(
        JsonElement root,
        string name)
    {
        return root.TryGetProperty(name, out _);
    }

    /// <summary>
    /// Drops the fractional part when it is at or under threshold, then rounds up to a multiple of
    /// minStep. 15250.40 with threshold 0.5 and step 1000: the tail 0.40 is dropped, 15.25 ceils to
    /// 16, giving 16000. With step 1 and threshold 0 it gives 15251.
    /// </summary>
    private static decimal RoundUpTo(
        decimal amount,
        decimal threshold,
        decimal minStep)
    {
        // Guard for a non-positive step; RoundByPolicy always passes at least 1.
        if (minStep <= 0m)
        {
            return decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        }

        // The tail keeps the amount's sign: -12.30 gives whole -12 and tail -0.30, which is at or
        // under any threshold from 0 up, so negative fractions are always dropped.
        var whole = decimal.Truncate(amount);
        var tail = amount - whole;

        if (tail <= threshold)
        {
            tail = 0m;
        }

        var value = whole + tail;

        // Math.Ceiling on decimal moves toward positive infinity: -1250 with step 1000 gives
        // -1.25, ceiling -1, result -1000.
        var result = Math.Ceiling(value / minStep) * minStep;

        // Final two-decimal rounding only matters for steps that are not whole numbers.
        return decimal.Round(result, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Same tail handling as RoundUpTo but floors to the step: 15999.99 with threshold 0 and step
    /// 1000 gives 15.99999, floor 15, result 15000.
    /// </summary>
    private static decimal RoundDownTo(
        decimal amount,
        decimal threshold,
        decimal minStep)
    {
        if (minStep <= 0m)
        {
            return decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        }

        var whole = decimal.Truncate(amount);
        var tail = amount - whole;

        if (tail <= threshold)
        {
            tail = 0m;
        }

        var value = whole + tail;

        // Math.Floor moves toward negative infinity: -1250 with step 1000 gives -2000.
        var result = Math.Floor(value / minStep) * minStep;

        return decimal.Round(result, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// A number that fits a decimal is returned; a missing key gives fallback, and a non-number
    /// value such as "1000" in quotes makes TryGetDecimal throw, which RoundByPolicy catches.
    /// </summary>
    private static decimal Get(
        JsonElement root,
        string name,
        decimal fallback)
    {
        return root.TryGetProperty(name, out var p) &&
               p.TryGetDecimal(out var v)
            ? v
            : fallback;
    }

    /// <summary>
    /// Missing key gives fallback; a value that is not true or false, including null, makes
    /// GetBoolean throw.
    /// </summary>
    private static bool Get(
        JsonElement root,
        string name,
        bool fallback)
    {
        return root.TryGetProperty(name, out var p)
            ? p.GetBoolean()
            : fallback;
    }

    /// <summary>
    /// Missing key or any non-string kind returns fallback without throwing.
    /// </summary>
    private static string Get(
        JsonElement root,
        string name,
        string fallback)
    {
        return root.TryGetProperty(name, out var p) &&
               p.ValueKind == JsonValueKind.String
            ? p.GetString() ?? fallback
            : fallback;
    }
}

/// <summary>
/// Shift report figures: totals per fixed payment kind plus a case-insensitive map by payment name,
/// and cashier identity.
/// </summary>
public sealed class ShiftReportData
{
    public int ShiftId { get; set; }

    public int PosDay { get; set; }

    public DateTime OpenedAt { get; set; }

    public decimal OpeningCash { get; set; }

    public decimal TotalSales { get; set; }

    public int OrdersCount { get; set; }

    public decimal CashAmount { get; set; }

    public decimal CardAmount { get; set; }

    public decimal ClickAmount { get; set; }

    public decimal PaymeAmount { get; set; }

    public decimal TerminalAmount { get; set; }

    public decimal CashInAmount { get; set; }

    public decimal CashOutAmount { get; set; }

    /// <summary>
    /// Case-insensitive keys, as in PreviewCashierClosePreview.
    /// </summary>
    public Dictionary<string, decimal> PaymentTotals { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public string CashierName { get; set; } = "";

    public string CashierDeviceName { get; set; } = "";
}

/// <summary>
/// Employee record; Password and the dates are plain strings.
/// </summary>
public sealed class PreviewEmployeeData
{
    public int Id { get; set; }

    public string FirstName { get; set; } = "";

    public string LastName { get; set; } = "";

    /// <summary>
    /// Joins only the non-blank names with one space, so a blank LastName gives just the first name
    /// and no trailing space.
    /// </summary>
    public string FullName => string.Join(
        " ",
        new[] { FirstName, LastName }.Where(x => !string.IsNullOrWhiteSpace(x))
    ).Trim();

    public string Password { get; set; } = "";

    public int RoleId { get; set; }

    public string Role { get; set; } = "";

    public string Phone { get; set; } = "";

    public string HomeAddress { get; set; } = "";

    public string StartDate { get; set; } = "";

    public string DateOfBirth { get; set; } = "";

    public decimal Salary { get; set; }
}

/// <summary>
/// One dish on a kitchen ticket, with a display string built from code, name, quantity and note.
/// </summary>
public sealed class KitchenDishLine
{
    public string Code { get; set; } = "";

    public string MenuItemName { get; set; } = "";

    public decimal Qty { get; set; }

    public string? Note { get; set; }

    public string ItemStatus { get; set; } = "pending";

    public DateTime? StartedAt { get; set; }

    public int? StopItem { get; set; }

    /// <summary>
    /// Quantity uses "0.##" with the invariant culture: 2 shows as "2", 1.5 as "1.5" and 0.333 as
    /// "0.33"; a non-blank note goes on a new line indented three spaces.
    /// </summary>
    public string Display =>
        $"{Code} - {MenuItemName} x {Qty.ToString("0.##", CultureInfo.InvariantCulture)}" +
        (string.IsNullOrWhiteSpace(Note) ? "" : $"\n   {Note}");

    /// <summary>
    /// Prefixes Display with a line of underscores and a newline, so joined entries print with
    /// separators between them.
    /// </summary>
    public override string ToString()
    {
        return "___________________________________\n" + Display;
    }
}

/// <summary>
/// A kitchen ticket with lateness flag, elapsed text and its dish lines.
/// </summary>
public sealed class KitchenTicketView
{
    public int OrderId { get; set; }

    public string TableName { get; set; } = "";

    public string Status { get; set; } = "";

    public string ElapsedText { get; set; } = "";

    public bool IsLate { get; set; }

    public List<KitchenDishLine> Lines { get; set; } = new();
}

/// <summary>
/// Order-level row for a drill-down, with table, status and quantity.
/// </summary>
public sealed class KitchenDrillView
{
    public int Id { get; set; }

    public int TableId { get; set; }

    public string TableName { get; set; } = "";

    public string Status { get; set; } = "open";

    public decimal Qty { get; set; }
}

/// <summary>
/// Stock row with category and unit ids and names, quantity, minimum, cost and active flag.
/// </summary>
public sealed class PreviewStockData
{
    public int Id { get; set; }

    public string Name { get; set; } = "";

    public int CategoryId { get; set; }

    public string CategoryName { get; set; } = "";

    public int UnitId { get; set; }

    public string UnitName { get; set; } = "";

    public decimal Qty { get; set; }

    public decimal MinQty { get; set; }

    public decimal Cost { get; set; }

    public bool Active { get; set; }
}

/// <summary>
/// User record that also carries its own receipt layout options, held as strings where
/// PreviewSettingsData uses numbers for width, font size and spacing.
/// </summary>
public sealed class PreviewUser
{
    public string FirstName { get; set; } = "";

    public string LastName { get; set; } = "";

    /// <summary>
    /// Same join rule as PreviewEmployeeData.FullName; the separate Name property is not derived
    /// from it.
    /// </summary>
    public string FullName => string.Join(
        " ",
        new[] { FirstName, LastName }.Where(x => !string.IsNullOrWhiteSpace(x))
    ).Trim();

    /// <summary>
    /// PIN kept as a string.
    /// </summary>
    public string Pin { get; set; } = "";

    public int Id { get; set; }

    public string Name { get; set; } = "";

    /// <summary>
    /// Role defaults to "cashier".
    /// </summary>
    public string Role { get; set; } = "cashier";
    public string ReceiptPaperWidth { get; set; } = "80";

    public string ReceiptFontFamily { get; set; } = "Times New Roman";

    public string ReceiptFontSize { get; set; } = "13";

    public string ReceiptFontWeight { get; set; } = "normal";

    public string ReceiptTextAlign { get; set; } = "center";

    public string ReceiptLineSpacing { get; set; } = "4";

    public string ReceiptBackground { get; set; } = "White";

    public string ReceiptLogoSize { get; set; } = "medium";

    public bool ReceiptShowLogo { get; set; } = true;

    public bool ReceiptShowRestaurantName { get; set; } = true;

    public bool ReceiptShowPhone { get; set; } = true;

    public bool ReceiptShowAddress { get; set; } = true;

    public bool ReceiptShowOrderNo { get; set; } = true;

    public bool ReceiptShowDateTime { get; set; } = true;

    public bool ReceiptShowReference { get; set; } = true;

    public bool ReceiptShowWaiter { get; set; } = true;

    public bool ReceiptShowCashier { get; set; } = true;

    public bool ReceiptShowPaymentType { get; set; } = true;

    public bool ReceiptShowService { get; set; } = true;

    public string? ReceiptTableHeader { get; set; }
    public string? ReceiptTableFooter { get; set; }
    public string? ReceiptTakeawayHeader { get; set; }
    public string? ReceiptTakeawayFooter { get; set; }
    public string? ReceiptDeliveryHeader { get; set; }
    public string? ReceiptDeliveryFooter { get; set; }
}
