namespace CYLABEX.Views;

/// <summary>
/// Everything a floor-plan table tile paints. A pure data contract — no WPF, no view model.
/// </summary>
public sealed record TableCardModel(
    string Title,       // T12
    string Hall,        // ЗАЛ 1
    bool   IsBusy,
    string Waiter,      // the person holding it (empty when IsBusy is false)
    string Amount,      // 18,400 ₽
    string Elapsed,     // 47 мин / 1 ч 12 мин
    int    ItemCount,
    bool   IsMine,
    // The raw elapsed minutes behind `Elapsed`, so the renderer can draw a progress RING for a busy
    // table without ever parsing the display string back into a number.
    int    ElapsedMinutes = 0,
    // A booking summary (time, guest, party size) when the table is booked, otherwise null. A table
    // that's busy NOW can still be reserved for later.
    string Reservation = null);
