namespace CYLABEX.Services;

using CYLABEX.Models;

/// <summary>
/// <c>Nasiya</c> (qarz) — muzlatish EMAS, haqiqiy qarz daftarchasi:
/// mijoz-bo'yicha jami qarz (Type=Nasiya, bekor emas) − jami to'lov (DebtPayment).
/// Nasiya chekini bekor qilish uni qarzdan avtomatik chiqaradi.
/// </summary>
public static class DebtBook
{
    public const string PaymentType = "Nasiya";

    public sealed record Debtor(string Phone, string Name, decimal Balance);

    /// <summary>
    /// Can go negative when payments exceed debt; only Debtors filters to positive balances.
    /// Example: 150000 owed − 100000 paid = 50000.
    /// </summary>
    public static decimal Balance(AppData data, string phone) =>
        data.Payments.Where(p => !p.Cancelled && p.Type == PaymentType && p.Phone == phone)
                     .Sum(p => p.Amount)
        - data.DebtPayments.Where(d => d.Phone == phone).Sum(d => d.Amount);

    /// <summary>Telefon bo'yicha guruhlab qarzdorlar — qoldig'i bor, kamayish tartibida.</summary>
    public static IReadOnlyList<Debtor> Debtors(AppData data)
    {
        return data.Payments.Where(p => !p.Cancelled && p.Type == PaymentType
                && !string.IsNullOrWhiteSpace(p.Phone))
            .Select(p => p.Phone).Distinct()
            .Select(phone => new Debtor(phone, NameOf(data, phone), Balance(data, phone)))
            .Where(d => d.Balance > 0)
            .OrderByDescending(d => d.Balance)
            .ToList();
    }

    private static string NameOf(AppData data, string phone)
    {
        var name = data.Customers.FirstOrDefault(c => c.Phone == phone)?.Name;
        if (!string.IsNullOrEmpty(name)) return name;
        // Falls back to the name on the latest receipt for this phone, then to the phone itself,
        // so a name is never null.
        return data.Payments.LastOrDefault(p => p.Phone == phone && !string.IsNullOrWhiteSpace(p.Customer))?.Customer
            ?? phone;
    }
}
