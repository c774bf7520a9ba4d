using System.Text.Json.Serialization;
using CYLABEX.Services;

namespace CYLABEX.Models;

/// <summary>
/// Restaurant-wide settings, saved inside AppData and shared by every computer.
/// </summary>
public sealed class AppSettings
{
    public string RestaurantName { get; set; } = "Restoran";
    /// <summary>Uzbek (Latin) unless chosen otherwise; DataMigrator fills a blank value the same way.</summary>
    public string Language { get; set; } = "uz-Latn";
    /// <summary>Service charge in percent for halls that do not set their own.</summary>
    public decimal ServicePercent { get; set; }
    public decimal DefaultDeliveryFee { get; set; }
    /// <summary>An active delivery turns "warn" after this many minutes and "late" after the next.</summary>
    public int DeliveryWarnMinutes { get; set; } = 30;
    public int DeliveryLateMinutes { get; set; } = 60;
    public decimal WaiterCommissionPercent { get; set; }
    /// <summary>Loyalty bonus earned, in percent of the amount paid.</summary>
    public decimal BonusPercent { get; set; }
    /// <summary>Quick order-line notes offered to the waiter, as typed in settings.</summary>
    public string QuickNotes { get; set; } = "";
    public bool RequireOpenShift { get; set; }
    public bool StockSystemEnabled { get; set; }
    public bool AutoCheckUpdates { get; set; } = true;
    public bool AutoDailyBackup { get; set; } = true;
    /// <summary>Number of daily backup files kept; AppStore clamps it to 7..365.</summary>
    public int BackupRetentionDays { get; set; } = 30;

    // Printers (Windows printer names) and automatic printing.
    public string CashierPrinter { get; set; } = "";
    public string KitchenPrinter { get; set; } = "";
    public string BarPrinter { get; set; } = "";
    public bool AutoPrintKitchen { get; set; } = true;
    public bool AutoPrintReceipt { get; set; }
    public bool AutoPrintCancelTicket { get; set; } = true;
    public int ReceiptCopies { get; set; } = 1;

    // Receipt look.
    public string LogoPath { get; set; } = "";
    /// <summary>"80mm" or "58mm".</summary>
    public string ReceiptPaperWidth { get; set; } = "80mm";
    public string ReceiptFontFamily { get; set; } = "Consolas";
    public double ReceiptFontSize { get; set; } = 13;
    public bool ReceiptBold { get; set; }
    /// <summary>"Left" or "Center".</summary>
    public string ReceiptTextAlignment { get; set; } = "Left";
    /// <summary>"Compact", "Normal" or "Wide".</summary>
    public string ReceiptLineSpacing { get; set; } = "Normal";
    /// <summary>"White" or "LightGray".</summary>
    public string ReceiptBackground { get; set; } = "White";
    /// <summary>"Small", "Medium" or "Large".</summary>
    public string ReceiptLogoSize { get; set; } = "Medium";
    public string ReceiptHeaderText { get; set; } = "";
    public string ReceiptFooterText { get; set; } = "Xaridingiz uchun rahmat!";
    public string ReceiptTableHeader { get; set; } = "";
    public string ReceiptTableFooter { get; set; } = "";
    public string ReceiptTakeawayHeader { get; set; } = "";
    public string ReceiptTakeawayFooter { get; set; } = "";
    public string ReceiptDeliveryHeader { get; set; } = "";
    public string ReceiptDeliveryFooter { get; set; } = "";
    public string ReceiptPhone { get; set; } = "";
    public string ReceiptAddress { get; set; } = "";
    public bool ReceiptShowRestaurantName { get; set; } = true;
    public bool ReceiptShowReceiptNo { get; set; } = true;
    public bool ReceiptShowDateTime { get; set; } = true;
    public bool ReceiptShowReference { get; set; } = true;
    public bool ReceiptShowWaiter { get; set; } = true;
    public bool ReceiptShowCashier { get; set; } = true;
    public bool ReceiptShowPaymentType { get; set; } = true;
    public bool ReceiptShowService { get; set; } = true;

    // Kitchen/bar slip look: a blank or null value takes the receipt's (WindowsPrinterService.KitchenStyle).
    public string KitchenPaperWidth { get; set; } = "";
    public string KitchenFontFamily { get; set; } = "";
    public double? KitchenFontSize { get; set; }
    public bool? KitchenBold { get; set; }
    public string KitchenLineSpacing { get; set; } = "";

    // Tax (fiscal) receipt data.
    public bool TaxEnabled { get; set; }
    public string TaxCompanyName { get; set; } = "";
    public string TaxPayerTin { get; set; } = "";
    public string TaxFiscalModule { get; set; } = "";
    public bool TaxVatPayer { get; set; }
    public decimal TaxVatRate { get; set; } = TaxCalculator.DefaultVatRate;
    public string TaxDefaultMxik { get; set; } = "";
    public string TaxDefaultPackageCode { get; set; } = "";

    // Kitchen TV screen.
    public string TvPreparingTitle { get; set; } = "Tayyorlanmoqda";
    public string TvReadyTitle { get; set; } = "Tayyor";
    public int TvMaxPreparing { get; set; } = 12;
    public int TvMaxReady { get; set; } = 12;
    /// <summary>A ready order leaves the TV screen this many minutes after it became ready.</summary>
    public int TvReadyHideMinutes { get; set; } = 5;
    public string TvPreparingColor { get; set; } = "#EF4444";
    public string TvReadyColor { get; set; } = "#22C55E";
    public bool TvSoundEnabled { get; set; } = true;

    // Waiter phone app.
    public bool WaiterAppEnabled { get; set; }
    public bool WaiterCanPrintBill { get; set; }

    // QR menu / Telegram mini-app site.
    public bool QrMenuEnabled { get; set; }
    public string QrMenuUrl { get; set; } = "";
    public string QrMenuRestaurantCode { get; set; } = "";

    // Courier bridge.
    public bool CourierBridgeEnabled { get; set; }
    public string CourierBridgeUrl { get; set; } = "";
    /// <summary>Assigned by the bridge on registration; blank until then.</summary>
    public string CourierRestaurantCode { get; set; } = "";
}

/// <summary>
/// Settings of this one computer (node.json), loaded and saved by NodeSettingsService.
/// </summary>
public sealed class NodeSettings
{
    /// <summary>"Server" or "Client".</summary>
    public string Mode { get; set; } = "Server";
    public string Language { get; set; } = "uz-Latn";
    /// <summary>"light" or "dark" (ThemeService.Normalize).</summary>
    public string Theme { get; set; } = "light";

    // LAN API.
    /// <summary>The server a CLIENT talks to; a SERVER uses its own loopback address.</summary>
    public string ServerHost { get; set; } = "127.0.0.1";
    public int ApiPort { get; set; } = 5160;
    /// <summary>Shared key of the LAN API; a SERVER generates it on first start.</summary>
    public string ApiKey { get; set; } = "";
    /// <summary>SHA-256 thumbprint of the server certificate, pinned on first contact.</summary>
    public string ServerCertSha256 { get; set; } = "";
    /// <summary>A CLIENT that cannot reach its server looks for it on the LAN (UDP 5089).</summary>
    public bool AutoDiscover { get; set; } = true;
    [JsonIgnore]
    public string ServerUrl => $"https://{ServerHost}:{ApiPort}";
    public int WaiterAppPort { get; set; } = 5161;

    public string LicenseBaseUrl { get; set; } = "";
    public string UpdateBaseUrl { get; set; } = "";

    // Telegram: Bot API address, delivery channel, reports and backups.
    public string TelegramApiBaseUrl { get; set; } = "https://api.telegram.org";
    public bool TelegramEnabled { get; set; }
    /// <summary>Bot token, encrypted with TelegramSecrets.Protect.</summary>
    public string TelegramBotTokenProtected { get; set; } = "";
    public string TelegramChatId { get; set; } = "";
    /// <summary>-1 = start with the next new delivery; nothing older is announced.</summary>
    public int TelegramLastDeliveryId { get; set; } = -1;
    public string TelegramReportChatId { get; set; } = "";
    public string TelegramReportChatTitle { get; set; } = "";
    public bool TelegramReportZ { get; set; } = true;
    public bool TelegramReportDaily { get; set; } = true;
    /// <summary>"HH:mm".</summary>
    public string TelegramReportDailyTime { get; set; } = "23:30";
    public bool TelegramReportAlerts { get; set; } = true;
    // Report markers (TelegramReportNotifier.StartFromNow): what is already sent or was there before
    // a report was switched on.
    /// <summary>Number of the last shift whose Z report is done.</summary>
    public int TelegramReportZShift { get; set; }
    /// <summary>"yyyy-MM-dd" of the last day whose daily report is done.</summary>
    public string TelegramReportDailyDate { get; set; } = "";
    /// <summary>Audit records up to this time are done; null until the reports first start.</summary>
    public DateTime? TelegramReportAlertsAfter { get; set; }
    /// <summary>Number of the last shift whose cash shortage is done.</summary>
    public int TelegramReportShortageShift { get; set; }
    public bool TelegramBackup { get; set; }
    /// <summary>"yyyy-MM-dd" of the last backup sent to Telegram.</summary>
    public string TelegramLastBackupDate { get; set; } = "";

    // Telegram order bot.
    public bool OrderBotEnabled { get; set; }
    /// <summary>Order-bot token, encrypted with TelegramSecrets.Protect.</summary>
    public string OrderBotTokenProtected { get; set; } = "";
    public long OrderBotUpdateOffset { get; set; }
    /// <summary>Id of the last mini-app order already taken from the QR-menu site.</summary>
    public long OrderBotSiteLastId { get; set; }

    public string QrMenuSecret { get; set; } = "";

    public string CourierBridgeSecret { get; set; } = "";
    public long CourierLastEventId { get; set; }
}
