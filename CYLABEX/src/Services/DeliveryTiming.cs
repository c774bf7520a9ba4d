using CYLABEX.Models;

namespace CYLABEX.Services;

/// <summary>
/// Buyurtma (dostavka / olib ketadigan) uchun o'tgan vaqt va kechikish darajasi.
/// Vaqt `CreatedAt` dan hisoblanadi. U bo'lmasa, elapsed `null` bo'ladi — tizim vaqt to'qimaydi.
/// Ogohlantirish va kechikish chegaralari sozlamalardan olinadi.
/// </summary>
public static class DeliveryTiming
{
    public static bool IsActive(DeliveryOrder d) =>
        d.Status is not ("To'landi" or "Yopildi" or "Bekor qilindi" or "Yetkazildi");

    public static int? ElapsedMinutes(DeliveryOrder d, DateTime now)
        => d.CreatedAt is { } created ? (int)Math.Max(0, (now - created).TotalMinutes) : null;

    public static DeliveryUrgency Urgency(DeliveryOrder d, DateTime now, AppSettings s)
    {
        // Finished orders and orders without CreatedAt are never rated.
        if (IsActive(d) is not true || ElapsedMinutes(d, now) is not { } e) return DeliveryUrgency.None;
        int late = Math.Max(1, s.DeliveryLateMinutes);
        // Late is at least 1, and warn is clamped to 1..late. For example, late 30 with warn 45
        // makes warn 30, so the order goes straight to Late.
        int warn = Math.Clamp(s.DeliveryWarnMinutes, 1, late);
        if (e >= late) return DeliveryUrgency.Late;
        return e >= warn ? DeliveryUrgency.Warn : DeliveryUrgency.Normal;
    }

    public static string ElapsedText(DeliveryOrder d, DateTime now)
    {
        if (ElapsedMinutes(d, now) is not { } e) return "—";
        // For example, 135 minutes gives "2 soat 15 daq", and 7 gives "7 daq".
        return e >= 60 ? $"{e / 60} soat {e % 60:00} daq" : $"{e} daq";
    }
}
