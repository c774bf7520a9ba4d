using System.Net.Http;
using CYLABEX.Models;

namespace CYLABEX.Services;

/// <summary>
/// Yangi Saboy/Dastavka buyurtmalarini Telegram kanaliga e'lon qiladi (faqat SERVER'da).
/// Har <see cref="Interval"/>da <c>TelegramLastDeliveryId</c>dan keyingi buyurtmalarni yuboradi;
/// Telegram rad etsa — holatda ko'rsatadi va keyingi safar qayta urinadi, buyurtma tashlab ketilmaydi.
/// </summary>
public sealed class TelegramDeliveryNotifier : IDisposable
{
    private readonly SqliteStateRepository _repo;
    private readonly Func<NodeSettings> _node;
    private readonly Action _saveNode;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private CancellationTokenSource? _cts;
    private int _lastSent;

    /// <summary>5 s — tsikl oralig'i (sozlama saqlangach holat shuncha vaqtda yangilanadi).</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    public string Status { get; private set; } = "O'chirilgan";

    public TelegramDeliveryNotifier(SqliteStateRepository repo, Func<NodeSettings> node, Action saveNode)
    {
        _repo = repo;
        _node = node;
        _saveNode = saveNode;
    }

    public void Start()
    {
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(() => LoopAsync(ct), ct);
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var delay = Interval;
            try { await TickAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (TelegramSendException ex)
            {
                // Kursor joyida qoladi: o'sha buyurtma keyingi safar qayta yuboriladi.
                Status = "Yuborilmadi: " + ex.Message + (ex.RetryAfterSeconds is { } s ? $" ({s} soniyadan keyin qayta urinadi)" : " (qayta urinadi)");
                if (ex.RetryAfterSeconds is { } wait && TimeSpan.FromSeconds(wait) > delay) delay = TimeSpan.FromSeconds(wait);
            }
            catch (Exception ex)
            {
                Status = "Xato: " + ex.Message;
                AppLog.Error("Telegram kanaliga dastavka yuborishda xato", ex);
            }
            try { await Task.Delay(delay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Bir tik: yangi buyurtmalarni tartib bilan yuboradi, har biridan keyin kursorni saqlaydi.</summary>
    internal async Task TickAsync(CancellationToken ct = default)
    {
        var node = _node();
        if (!node.TelegramEnabled) { Status = "O'chirilgan"; return; }
        if (!LicenseGate.Allows(PlanFeature.Delivery)) { Status = "Tarifda yo'q (Pro tarifidan)"; return; }
        var token = TelegramSecrets.Unprotect(node.TelegramBotTokenProtected);
        if (string.IsNullOrWhiteSpace(token)) { Status = "Bot tokeni kiritilmagan"; return; }
        if (string.IsNullOrWhiteSpace(node.TelegramChatId)) { Status = "Kanal kiritilmagan"; return; }
        var data = _repo.Load();
        if (data == null) { Status = "Ma'lumotlar hali yo'q"; return; }

        // -1: kanal yangi yoqilgan/almashgan — mavjud buyurtmalar e'lon qilinmaydi.
        if (node.TelegramLastDeliveryId < 0)
        {
            node.TelegramLastDeliveryId = data.Deliveries.Count == 0 ? 0 : data.Deliveries.Max(d => d.Id);
            _saveNode();
        }
        var api = new TelegramBotApi(_http, node.TelegramApiBaseUrl);
        foreach (var order in data.Deliveries.Where(d => d.Id > node.TelegramLastDeliveryId).OrderBy(d => d.Id).ToList())
        {
            await api.SendMessageAsync(token, node.TelegramChatId,
                TelegramMessages.NewDelivery(order, data.Settings.RestaurantName, order.CreatedAt ?? DateTime.Now), ct).ConfigureAwait(false);
            node.TelegramLastDeliveryId = _lastSent = order.Id;
            _saveNode();
        }
        Status = _lastSent > 0
            ? $"Ishlayapti • oxirgi e'lon: #{_lastSent}"
            : "Ishlayapti • yangi buyurtma kutilmoqda";
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }
}
