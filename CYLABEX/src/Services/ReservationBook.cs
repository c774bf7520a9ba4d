namespace CYLABEX.Services;

using CYLABEX.Models;

/// <summary>
/// Bron: bron qilingan stol → ogohlantirish.
/// Kechikishda 30 daqiqa davomida ogohlantirish qoladi.
/// </summary>
public static class ReservationBook
{
    public const string Active = "Faol";
    public const string Arrived = "Keldi";
    public const string Cancelled = "Bekor";
    /// <summary>
    /// A 19:00 booking shows on its table from 16:00 until 19:30. Upcoming has no early limit, only
    /// the 30-minute tail.
    /// </summary>
    private static readonly TimeSpan ShowBefore = TimeSpan.FromHours(3);
    private static readonly TimeSpan HoldAfter = TimeSpan.FromMinutes(30);

    /// <summary>Stol ustidagi eng yaqin faol bron (kutilayotgan VA kech qolgan)</summary>
    public static Reservation? ActiveFor(AppData data, int tableNo, DateTime now) =>
        data.Reservations
            .Where(r => r.TableNo == tableNo && r.Status == Active
                        && now >= r.Time - ShowBefore && now <= r.Time + HoldAfter)
            .OrderBy(r => r.Time).FirstOrDefault();

    /// <summary>Yaqin ro'yxat: faol va kechikkanlari</summary>
    public static IReadOnlyList<Reservation> Upcoming(AppData data, DateTime now) =>
        data.Reservations.Where(r => r.Status == Active && r.Time + HoldAfter >= now)
            .OrderBy(r => r.Time).ToList();
}
