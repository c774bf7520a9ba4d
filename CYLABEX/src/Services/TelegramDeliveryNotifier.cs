using System.Net.Http;
using CYLABEX.Models;

namespace CYLABEX.Services;

/// <summary>
/// Yangi Dastavka buyurtmalarini Telegram kanaliga e'lon qiladi (faqat SERVER'da); Saboy (olib ketish) e'lon qilinmaydi.
/// Har <see cref="Interval"/>da <c>TelegramLastDeliveryId</c>dan keyingi buyurtmalarni yuboradi;
/// Telegram rad etsa — holatda ko'rsatadi va keyingi safar qayta urinadi, buyurtma tashlab ketilmaydi.
/// </summary>
public sealed class TelegramDeliveryNotifier : TelegramNotifierLoop
{
    private readonly SqliteStateRepository _repo;
    private readonly Func<NodeSettings> _node;
    private readonly Action _saveNode;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private int _lastSent;

    public TelegramDeliveryNotifier(SqliteStateRepository repo, Func<NodeSettings> node, Action saveNode)
    {
        _repo = repo;
        _node = node;
        _saveNode = saveNode;
    }

    protected override string ErrorLogText => "Telegram kanaliga dastavka yuborishda xato";

    /// <summary>Bir tik: yangi buyurtmalarni tartib bilan yuboradi, har biridan keyin kursorni saqlaydi.</summary>
    internal override async Task TickAsync(CancellationToken ct = default)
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
        foreach (var order in data.Deliveries.Where(d => d.Id > node.TelegramLastDeliveryId && d.Type == "Dastavka").OrderBy(d => d.Id).ToList())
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
}
