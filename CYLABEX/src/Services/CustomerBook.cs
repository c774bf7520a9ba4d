using CYLABEX.Models;

namespace CYLABEX.Services;

/// <summary>
/// Mijozlar daftari. Telefon E.164 (+998…) ga normallashtiriladi, shunda
/// `97 123-45-67` va `+998971234567` bitta mijoz. Manzillar eng so'nggilaridan besh tagacha.
/// </summary>
public static class CustomerBook
{
    /// <summary>
    /// Addresses are kept newest first, and anything past this count is dropped.
    /// </summary>
    public const int MaxAddresses = 5;

    /// <summary>Raqamlarni ajratib oladi: 9 ta raqam yoki 998 bilan boshlangan 12 ta raqam `+998…` ga keltiriladi;
    /// raqam yo'q bo'lsa bo'sh ("") qaytariladi, qolganlari raqamlar ko'rinishida qoladi.</summary>
    public static string NormalizePhone(string? raw)
    {
        // The trimmed raw text is kept only to see whether it starts with '+'.
        string trimmed = (raw ?? "").Trim();
        string d = new string(trimmed.Where(char.IsAsciiDigit).ToArray());
        // "998" alone is just the country code, so it counts as no number. For example, "97
        // 123-45-67" has 9 digits and becomes "+998971234567", and "998971234567" becomes the
        // same.
        if (d.Length == 0 || d == "998") return "";
        if (d.Length == 9) return "+998" + d;
        if (d.Length == 12 && d.StartsWith("998", StringComparison.Ordinal)) return "+" + d;
        // Xorijiy yoki ichki qisqa raqam — raqam sifatida davom etadi.
        return (trimmed.StartsWith('+') ? "+" : "") + d;
    }

    /// <summary>`+998` + aniq 9 raqam. Bo'sh satr bu yerda "yo'q" — chaqiruvchi alohida ruxsat beradi.</summary>
    public static bool IsValidUzPhone(string? phone)
    {
        string p = NormalizePhone(phone);
        // Only a 13-character "+998" form passes, e.g. "+998971234567". An empty input is false.
        return p != null && p.Length == 13 && p.StartsWith("+998", StringComparison.Ordinal);
    }

    public static CustomerProfile? Find(AppData data, string? phone)
    {
        string p = NormalizePhone(phone);
        // An empty normalised phone never matches a customer and returns null.
        return p.Length == 0 ? null : data.Customers.FirstOrDefault(c => c.Phone == p);
    }

    /// <summary>Buyurtmadan mijozni daftarga qo'shadi/yangilaydi (ism va manzil). Telefon bo'sh bo'lsa null, aks holda topilgan yoki yangi mijoz.</summary>
    public static CustomerProfile? Remember(AppData data, string? phone, string? name, string? address, DateTime now)
    {
        string p = NormalizePhone(phone);
        if (p.Length == 0) return null;
        var c = data.Customers.FirstOrDefault(x => x.Phone == p);
        if (c == null)
        {
            // The new Id is the current maximum plus 1, or 1 for an empty book. Gaps left by
            // removed customers are not reused.
            c = new CustomerProfile { Id = data.Customers.Count == 0 ? 1 : data.Customers.Max(x => x.Id) + 1, Phone = p };
            data.Customers.Add(c);
        }
        if (!string.IsNullOrWhiteSpace(name)) c.Name = name.Trim();
        string addr = (address ?? "").Trim();
        if (addr.Length > 0 && !IsTakeawayAddress(addr))
        {
            // A case-insensitive duplicate is removed, then the address goes to the front. A
            // reused address therefore moves to the top, and the sixth-oldest entry falls off.
            c.Addresses.RemoveAll(x => string.Equals(x.Trim(), addr, StringComparison.OrdinalIgnoreCase));
            c.Addresses.Insert(0, addr);
            if (c.Addresses.Count > MaxAddresses) c.Addresses.RemoveRange(MaxAddresses, c.Addresses.Count - MaxAddresses);
        }
        // Updated on every call, even when no name or address is given.
        c.LastOrderAt = now;
        return c;
    }

    // "Olib ketadi" — olib ketish belgisi, manzil emas.
    private static bool IsTakeawayAddress(string a) => string.Equals(a, "Olib ketadi", StringComparison.OrdinalIgnoreCase);

    /// <summary>Operativ ko'rinish uchun so'nggi buyurtmalar + to'langan xaridlar qiymati.</summary>
    public static CustomerStats Stats(AppData data, string? phone)
    {
        string p = NormalizePhone(phone);
        // Stored phones are normalised before comparing, so differently formatted numbers match.
        // Cancelled orders are excluded, and the newest Id comes first.
        var orders = p.Length == 0
            ? new List<DeliveryOrder>()
            : data.Deliveries.Where(d => NormalizePhone(d.Phone) == p && !string.Equals(d.Status, "Bekor qilindi", StringComparison.OrdinalIgnoreCase)).OrderByDescending(d => d.Id).ToList();
        // Only paid orders add to Spent. Unpaid active orders still count in Orders.
        decimal spent = orders.Where(d => string.Equals(d.Status, "To'landi", StringComparison.OrdinalIgnoreCase)).Sum(OrderMath.Payable);
        var last = orders.FirstOrDefault();
        // Shows at most three lines, with an ellipsis when there are more. Weighed items are shown
        // through FormatKg instead of a quantity.
        string? summary = last == null ? null : string.Join(", ", last.Lines.Take(3).Select(l => l.ByWeight ? WeightInput.FormatKg(l.Qty) + " " + l.Name : $"{l.Qty}×{l.Name}")) + (last.Lines.Count > 3 ? "…" : "");
        // With no matching delivery, this falls back to the customer's stored LastOrderAt.
        return new CustomerStats(orders.Count, spent, last?.CreatedAt ?? Find(data, p)?.LastOrderAt, summary);
    }

    public sealed record CustomerStats(int Orders, decimal Spent, DateTime? LastOrderAt, string? LastOrderSummary);
}
