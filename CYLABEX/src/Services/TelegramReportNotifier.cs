/*
 * Sends reports to one Telegram recipient on each tick of the shared notifier loop: the Z report
 * of a closed shift, a shortage warning when a closed shift's Difference is below zero, alerts
 * built from audit records, and a daily report once the set time has passed. Each kind keeps a
 * mark in NodeSettings that is moved and saved only after its send returns, so a failed send
 * leaves the mark where it was and the loop retries it. StartFromNow sets the marks to the present
 * for a new recipient. Within a tick the order is Z, shortage, audit alerts, then daily.
 */
using System.Globalization;
using System.Net.Http;
using CYLABEX.Models;

namespace CYLABEX.Services;

/// <summary>
/// Hisobotlarni Telegram'dagi oluvchiga yuboradi (faqat SERVER'da): yopilgan smenaning Z hisoboti,
/// belgilangan vaqtda kunlik hisobot, shubhali kassir amallari va kassadagi kamomad haqida ogohlantirish.
/// Har biri bir marta: nima yuborilgani NodeSettings'dagi belgilarda saqlanadi.
/// </summary>
public sealed class TelegramReportNotifier : TelegramNotifierLoop
{
    private readonly SqliteStateRepository _repo;
    private readonly Func<NodeSettings> _node;
    private readonly Action _saveNode;
    /// <summary>
    /// Clock used for the daily cut-off and the report times; it defaults to DateTime.Now.
    /// </summary>
    private readonly Func<DateTime> _now;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Kept only in memory and used only for the Status text; it stays null until the first send
    /// after start.
    /// </summary>
    private DateTime? _lastSent;

    public TelegramReportNotifier(SqliteStateRepository repo, Func<NodeSettings> node, Action saveNode, Func<DateTime>? now = null)
    {
        _repo = repo;
        _node = node;
        _saveNode = saveNode;
        _now = now ?? (() => DateTime.Now);
    }

    /// <summary>"SS:DD" (masalan 23:30 yoki 7:05), atrofidagi bo'shliqlar hisobga olinmaydi.</summary>
    public static bool TryParseTime(string? text, out TimeSpan time)
        => TimeSpan.TryParseExact((text ?? "").Trim(), @"h\:mm", CultureInfo.InvariantCulture, out time);

    /// <summary>
    /// Yoqilgan/yangi oluvchiga o'tgan hisobotlar yuborilmasin: shu lahzagacha bo'lgan smena, kun va
    /// audit yozuvlari "bajarilgan" deb belgilanadi. Hali ochiq smena yopilganda hisoboti ketadi.
    /// </summary>
    public static void StartFromNow(NodeSettings node, AppData data, DateTime now,
        bool zEnabledNow, bool dailyEnabledNow, bool alertsEnabledNow)
    {
        // An open shift is not yet closed, so the last closed shift is the one before it. For
        // example, open shift 12 gives 11, and shift 12's Z report still goes out when it closes.
        var lastClosed = data.Shift.IsOpen ? data.Shift.Number - 1 : data.Shift.Number;
        if (zEnabledNow) node.TelegramReportZShift = lastClosed;
        // For example, with the time at 23:30 and now at 10:00 on the 5th, the 4th is marked done,
        // so the 5th's report goes out at 23:30.
        if (dailyEnabledNow && TryParseTime(node.TelegramReportDailyTime, out var at))
            node.TelegramReportDailyDate = LastDailyDay(now, at).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (alertsEnabledNow)
        {
            // Audit records at exactly this time are skipped too, because TickAsync takes only
            // times after it.
            node.TelegramReportAlertsAfter = now;
            node.TelegramReportShortageShift = lastClosed;
        }
    }

    /// <summary>Kunlik hisobot vaqti eng so'nggi bo'lib o'tgan kun: bugun (vaqti o'tgan bo'lsa) yoki kecha.</summary>
    private static DateTime LastDailyDay(DateTime now, TimeSpan at) => now.TimeOfDay >= at ? now.Date : now.Date.AddDays(-1);

    protected override string ErrorLogText => "Telegram hisobotini yuborishda xato";

    /// <summary>Bir tik: navbatdagi hisobotlarni yuboradi, har biridan keyin belgini saqlaydi.</summary>
    internal override async Task TickAsync(CancellationToken ct = default)
    {
        var node = _node();
        if (string.IsNullOrWhiteSpace(node.TelegramReportChatId) || !(node.TelegramReportZ || node.TelegramReportDaily || node.TelegramReportAlerts))
        { Status = "O'chirilgan"; return; }
        if (!LicenseGate.Allows(PlanFeature.TelegramReports)) { Status = "Tarifda yo'q (Pro tarifidan)"; return; }
        var token = TelegramSecrets.Unprotect(node.TelegramBotTokenProtected);
        if (string.IsNullOrWhiteSpace(token)) { Status = "Bot tokeni kiritilmagan"; return; }
        var data = _repo.Load();
        if (data == null) { Status = "Ma'lumotlar hali yo'q"; return; }

        var now = _now();
        // Belgilar hali qo'yilmagan (eski node.json) — avvalgi hech narsa yuborilmaydi.
        if (node.TelegramReportAlertsAfter == null)
        {
            // A null AlertsAfter means the marks were never set, so all three kinds start from
            // now.
            StartFromNow(node, data, now, true, true, true);
            _saveNode();
        }
        var api = new TelegramBotApi(_http, node.TelegramApiBaseUrl);
        var restaurant = data.Settings.RestaurantName;
        // The mark moves only after SendMessageAsync returns. An exception skips the mark and the
        // save, so the same report is tried again.
        async Task Send(string html, Action mark)
        {
            await api.SendMessageAsync(token, node.TelegramReportChatId, html, ct).ConfigureAwait(false);
            mark();
            _saveNode();
            _lastSent = now;
        }

        var shift = data.Shift;
        // Only the current data.Shift is looked at. A shift that closed and was followed by a new
        // one before a tick gets no Z report.
        if (node.TelegramReportZ && !shift.IsOpen && shift.Number > node.TelegramReportZShift)
            await Send(ShiftReports.ShiftTelegram(ShiftReports.Compute(data, shift, now), "Z HISOBOT", restaurant),
                () => node.TelegramReportZShift = shift.Number).ConfigureAwait(false);

        if (node.TelegramReportAlerts)
        {
            if (!shift.IsOpen && shift.Difference < 0 && shift.Number > node.TelegramReportShortageShift)
                await Send(ShiftReports.ShortageTelegram(shift, restaurant), () => node.TelegramReportShortageShift = shift.Number).ConfigureAwait(false);
            var seen = node.TelegramReportAlertsAfter;
            foreach (var record in data.AuditLog.Where(a => a.Time > node.TelegramReportAlertsAfter).OrderBy(a => a.Time).ToList())
            {
                var alert = ShiftReports.AlertTelegram(record, restaurant);
                // A record with no alert text only moves the cursor. Those moves are saved once,
                // after the loop.
                if (alert != null) await Send(alert, () => node.TelegramReportAlertsAfter = record.Time).ConfigureAwait(false);
                else node.TelegramReportAlertsAfter = record.Time;
            }
            if (node.TelegramReportAlertsAfter != seen) _saveNode();
        }

        if (node.TelegramReportDaily && TryParseTime(node.TelegramReportDailyTime, out var at))
        {
            // For example, with the time at 7:05 and now at 06:00 on the 10th, this gives the 9th.
            var day = LastDailyDay(now, at);
            var dayKey = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // yyyy-MM-dd strings sort by date under ordinal comparison, and any key is greater
            // than a null DailyDate.
            if (string.CompareOrdinal(dayKey, node.TelegramReportDailyDate) > 0)
                await Send(ShiftReports.DailyTelegram(ShiftReports.Daily(data, day, now), restaurant),
                    () => node.TelegramReportDailyDate = dayKey).ConfigureAwait(false);
        }

        Status = _lastSent is { } t ? $"Ishlayapti • oxirgi xabar: {t:dd.MM HH:mm}" : "Ishlayapti";
    }
}
