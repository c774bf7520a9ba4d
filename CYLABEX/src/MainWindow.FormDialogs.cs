/*
 * Handlers behind the main window's form dialogs: refunding one line of a paid receipt, booking
 * and closing table reservations, receiving stock purchases, sending a Telegram backup, and
 * managing employees' roles and PINs. Each handler follows the same path: check permissions or
 * preconditions, build a FormDialog whose Add methods return getter delegates, optionally set
 * Validate (null means valid, a string blocks with that message), then after ShowDialog returns
 * true read the getters, change store.Data, write an audit entry and call store.Save. Screens are
 * refreshed mostly only when the save succeeds.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CYLABEX.Models;
using CYLABEX.Services;
using CYLABEX.Dialogs;

namespace CYLABEX;

public partial class MainWindow : Window
{
    /// <summary>
    /// Adds a new negative PaymentRecord for one line of a chosen receipt instead of changing the
    /// original; RefundOf links the two.
    /// </summary>
    private void Refund_Click(object s, RoutedEventArgs e)
    {
        if (!RequireAdmin()) return;
        // Only an uncancelled, positive receipt that is not itself a refund qualifies.
        if (ReportPaymentsList.SelectedItem is not PaymentRecord original || original.Cancelled || !string.IsNullOrEmpty(original.RefundOf) || original.Amount <= 0) { Msg.Show("Qaytarish uchun to'langan (bekor qilinmagan) chekni tanlang."); return; }
        // Refunds.Refundable returns the quantity of a menu item still left to return on this
        // receipt; fully returned lines are not offered.
        var refundable = original.Lines.Where(l => Refunds.Refundable(store.Data, original, l.MenuItemId) > 0).ToList();
        if (refundable.Count == 0) { Msg.Show("Bu chekdagi taomlar allaqachon qaytarilgan."); return; }
        var dialog = new FormDialog("Taomni qaytarish", original.ReceiptNo + " — " + Money(original.Amount), "QAYTARISH") { Owner = this };
        var line = dialog.AddChoice("Taom", refundable, l => $"{l.Name} — {l.QtyText} ({LocalizationService.T("qaytarish mumkin")}: {(l.ByWeight ? WeightInput.FormatKg(Refunds.Refundable(store.Data, original, l.MenuItemId)) : Refunds.Refundable(store.Data, original, l.MenuItemId).ToString())})");
        // The quantity is later cast to int, so a weighted item is counted in grams, from 1 to
        // 100000.
        var qty = dialog.AddNumber("Miqdor (vaznli taomda — gramm)", 1, 1, 100000, false);
        var reason = dialog.AddText("Sababi");
        // Runs against the currently picked line, so the limit follows whichever dish is selected.
        dialog.Validate = () => qty() > Refunds.Refundable(store.Data, original, line().MenuItemId) ? "Miqdor sotilganidan ko'p." : null;
        if (dialog.ShowDialog() != true) return;
        var menuLine = line();
        int qtyInt = (int)qty();
        var grossAll = original.Lines.Sum(l => l.Sum);
        // Scales the refund by what was actually paid. Example: lines sum to 100000, receipt paid
        // 90000, ratio 0.9, so a 20000 line refunds 18000. A payment above the line total is
        // capped at ratio 1.
        var paidRatio = grossAll > 0 ? Math.Min(1m, original.Amount / grossAll) : 1m;
        var earlierRefunds = store.Data.Payments.Where(p => p.RefundOf == original.ReceiptNo && !p.Cancelled).ToList();
        // Earlier refunds are stored negative, so negating their sum gives the positive amount
        // already returned.
        var alreadyRefunded = -earlierRefunds.Sum(p => p.Amount);
        // Rounded to whole units and capped at what is left: a 90000 receipt with 80000 already
        // returned can refund at most 10000.
        var total = Math.Min(Math.Round(Refunds.Amount(menuLine, qtyInt) * paidRatio, 0, MidpointRounding.AwayFromZero), original.Amount - alreadyRefunded);
        if (total <= 0) { Msg.Show("Bu chek bo'yicha to'langan summa to'liq qaytarilgan."); return; }
        // For a split payment, cash is returned first up to the cash part not yet returned by
        // earlier refunds (their cash is negative) and the rest goes to card. Example: paid 30000
        // cash and 70000 card, a 50000 refund gives 30000 cash and 20000 card, and a later refund
        // goes all to card. A pure card receipt gives zero cash.
        var cash = original.CashAmount > 0 && original.CardAmount > 0 ? Math.Min(total, original.CashAmount + earlierRefunds.Sum(p => p.CashAmount)) : original.CashAmount > 0 ? total : 0m;
        // Card takes whatever cash did not cover; a cash-only receipt has zero card part.
        var card = original.CardAmount > 0 ? total - cash : 0m;
        var receiptNo = NextReceiptNo();
        var refundLine = new OrderLine { MenuItemId = menuLine.MenuItemId, Name = menuLine.Name, Price = menuLine.Price, Qty = qtyInt, ByWeight = menuLine.ByWeight };
        // Amount, cash, card and VAT are negative so totals over Payments net the refund out;
        // RefundOf is what later refunds of this receipt are matched by.
        var refund = new PaymentRecord
        {
            TableNo = original.TableNo, Type = original.Type, Amount = -total, CashAmount = -cash, CardAmount = -card,
            Cashier = store.CurrentUser?.Name ?? "", Waiter = original.Waiter, ReceiptNo = receiptNo,
            Reference = "Qaytarish: " + original.ReceiptNo, SourceType = original.SourceType, RefundOf = original.ReceiptNo,
            Phone = original.Phone, Customer = original.Customer,
            Lines = [refundLine], VatAmount = -VatOf(total), CancelReason = reason()
        };
        refund.ReceiptText = ReceiptFormatter.RefundReceipt(store.Data.Settings, receiptNo, original.ReceiptNo, refund.Cashier, refundLine, total, reason());
        store.Data.Payments.Add(refund);
        var menu = store.Data.Menu.FirstOrDefault(m => m.Id == menuLine.MenuItemId);
        // Stock is adjusted only if the menu item still exists, both for the item and for its
        // recipe ingredients, using the refunded quantity.
        if (menu != null) { ApplyStockMovement(menu, qtyInt, "Qaytarish " + original.ReceiptNo); ApplyRecipeStock(menu, qtyInt, "Retsept / qaytarish / " + menu.Name); }
        Audit("REFUND", "PAYMENT", $"{original.ReceiptNo} -> {receiptNo}; {menuLine.Name} {refundLine.QtyText}; {Money(total)}; {reason()}");
        // On a failed save the receipt is not printed and no confirmation appears.
        if (!store.Save()) { RefreshReports(); return; }
        PrintCustomerReceipt(refund);
        Msg.Show($"{LocalizationService.T("Qaytarildi")}: {Money(total)}\n{LocalizationService.T("Chek")}: {receiptNo}", "CYLABEX");
        RefreshReports();
        RefreshShift();
    }

    /// <summary>
    /// Books an active table for a date and time at least 30 minutes ahead.
    /// </summary>
    private void AddReservation_Click(object s, RoutedEventArgs e)
    {
        var tables = store.Data.TableDefinitions.Where(t => t.Active).OrderBy(t => t.Number).ToList();
        if (tables.Count == 0) { Msg.Show("Avval stollarni qo'shing."); return; }
        var dialog = new FormDialog("Stol bron qilish", "", "BRON QILISH") { Owner = this };
        var table = dialog.AddChoice("Stol", tables, t => string.IsNullOrWhiteSpace(t.Name) ? $"Stol {t.Number}" : t.Name);
        // Date is limited to 10 characters and time to 5, matching dd.MM.yyyy and HH:mm.
        var date = dialog.AddText("Sana (kk.oo.yyyy)", DateTime.Today.ToString("dd.MM.yyyy"), true, "", 10);
        var time = dialog.AddText("Vaqt (ss:dd)", "19:00", true, "", 5);
        var name = dialog.AddText("Mijoz ismi");
        var phone = dialog.AddText("Telefon", "", false, "", 20);
        var guests = dialog.AddNumber("Mehmonlar soni", 2, 1, 200, false);
        var note = dialog.AddText("Izoh", "", false, "", 80);
        dialog.Validate = () =>
        {
            // A dot in the time becomes a colon, so 19.30 reads as 19:30; the h pattern also
            // accepts a one-digit hour such as 9:05.
            if (!DateTime.TryParseExact(date(), "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ||
                !TimeSpan.TryParseExact(time().Replace(".", ":"), @"h\:mm", System.Globalization.CultureInfo.InvariantCulture, out var t)) return "Sana/vaqt xato (masalan 25.05.2026 va 19:00).";
            var at = d.Date + t;
            // A time up to and including 30 minutes from now is rejected.
            return at <= DateTime.Now.AddMinutes(30) ? "Bron vaqti hozirgidan kamida 30 daqiqa keyin bo'lishi kerak." : null;
        };
        if (dialog.ShowDialog() != true) return;
        // Parsed again from the same text that Validate already accepted, so parsing succeeds
        // here.
        TimeSpan.TryParseExact(time().Replace(".", ":"), @"h\:mm", System.Globalization.CultureInfo.InvariantCulture, out var timeOfDay);
        var reservation = new Reservation
        {
            Id = NextId(store.Data.Reservations, x => x.Id),
            TableNo = table().Number,
            Time = DateTime.ParseExact(date(), "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture).Date + timeOfDay,
            Name = name(), Phone = string.IsNullOrWhiteSpace(phone()) ? "" : CustomerBook.NormalizePhone(phone()),
            Guests = (int)guests(), Note = note(), CreatedBy = store.CurrentUser?.Name ?? ""
        };
        store.Data.Reservations.Add(reservation);
        Audit("RESERVATION_ADD", "TABLE", $"Stol {reservation.TableNo}; {reservation.Time:dd.MM HH:mm}; {reservation.Name}");
        if (store.Save()) RenderTables();
    }

    /// <summary>
    /// Closes one upcoming reservation by setting its Status to arrived or cancelled.
    /// </summary>
    private void Reservations_Click(object s, RoutedEventArgs e)
    {
        var active = ReservationBook.Upcoming(store.Data, DateTime.Now);
        if (active.Count == 0) { Msg.Show("Faol bronlar yo'q."); return; }
        var dialog = new FormDialog("Bronlar", $"{active.Count} {LocalizationService.T("ta faol bron")}", "BAJARISH") { Owner = this };
        var pick = dialog.AddChoice("Bron", active, r => $"{r.Time:dd.MM HH:mm} • Stol {r.TableNo} • {r.Name} ({r.Guests} {LocalizationService.T("kishi")}){(string.IsNullOrWhiteSpace(r.Phone) ? "" : " • " + r.Phone)}");
        var action = dialog.AddChoice("Amal", new[] { "Mijoz keldi", "Bronni bekor qilish" }, a => a);
        if (dialog.ShowDialog() != true) return;
        var selected = pick();
        // Any choice other than the arrival text counts as cancellation.
        selected.Status = action() == "Mijoz keldi" ? "Keldi" : "Bekor";
        Audit("RESERVATION_" + (selected.Status == "Keldi" ? "ARRIVED" : "CANCEL"), "TABLE", $"Stol {selected.TableNo}; {selected.Time:dd.MM HH:mm}; {selected.Name}");
        if (store.Save()) RenderTables();
    }

    /// <summary>
    /// Receives a purchase into ingredient stock and records it; needs stock or admin rights.
    /// </summary>
    private void Purchase_Click(object s, RoutedEventArgs e)
    {
        var role = CurrentRoleProfile();
        if (!(role.CanStock || role.CanAdmin)) { Msg.Show("Ombor uchun huquq yo'q."); return; }
        var ingredients = store.Data.Ingredients.Where(i => i.Active).OrderBy(i => i.Name).ToList();
        if (ingredients.Count == 0) { Msg.Show("Avval ingredientlarni qo'shing (Admin → Ingredientlar)."); return; }
        // Earlier suppliers are offered, but the field is editable so a new name can be typed.
        var suppliers = store.Data.Purchases.Select(p => p.Supplier).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
        var dialog = new FormDialog("Omborga kirim", "Xarid qilingan mahsulot qoldiqqa qo'shiladi, o'rtacha tannarx yangilanadi.", "KIRIM QILISH") { Owner = this };
        var supplier = dialog.AddEditableChoice("Yetkazib beruvchi", suppliers, suppliers.FirstOrDefault() ?? "");
        var ing = dialog.AddChoice("Mahsulot", ingredients, i => $"{i.Name} ({IngredientUnit(i)}) — {LocalizationService.T("qoldiq")} {i.StockQty:0.###}, {LocalizationService.T("tannarx")} {Money(i.CostPrice)}");
        var qty = dialog.AddNumber("Miqdor", 1, 0.001m, 1000000, false);
        // A unit price of zero is allowed.
        var unitPrice = dialog.AddNumber("1 birlik narxi (so'm)", 0, 0, 100000000, true);
        if (dialog.ShowDialog() != true) return;
        var picked = ing();
        // The cost is recalculated before ApplyIngredientDelta adds the quantity, so AverageCost
        // receives the stock held before this purchase.
        picked.CostPrice = StockCost.AverageCost(picked.StockQty, picked.CostPrice, qty(), unitPrice());
        ApplyIngredientDelta(picked.Id, qty(), "Kirim: " + supplier());
        // Total is rounded to whole units away from zero: 2.5 x 1001 = 2502.5 becomes 2503.
        store.Data.Purchases.Add(new PurchaseRecord { Supplier = supplier(), IngredientId = picked.Id, IngredientName = picked.Name, Qty = qty(), UnitPrice = unitPrice(), Total = Math.Round(qty() * unitPrice(), 0, MidpointRounding.AwayFromZero), User = store.CurrentUser?.Name ?? "" });
        Audit("PURCHASE", "STOCK", $"{picked.Name} {qty():0.###} x {Money(unitPrice())}; {supplier()}");
        if (store.Save()) RefreshStock();
    }

    /// <summary>
    /// The button is disabled while sending and re-enabled in finally, even if the send throws.
    /// </summary>
    private async void TelegramBackupNow_Click(object s, RoutedEventArgs e)
    {
        if (s is Button b) b.IsEnabled = false;
        TelegramReportStatusText.Text = LocalizationService.T("Zaxira nusxa yuborilmoqda...");
        // A null result means success and shows the default text; otherwise the returned message
        // is shown.
        try { TelegramReportStatusText.Text = LocalizationService.T(await store.SendBackupToTelegramAsync() ?? "Zaxira nusxa yuborildi ✓"); }
        finally { if (s is Button bb) bb.IsEnabled = true; }
    }

    /// <summary>
    /// Case-insensitive; any name other than Admin or Kassir, including custom roles, maps to
    /// Waiter.
    /// </summary>
    private static UserRole RoleKind(string roleName) => roleName.Equals("Admin", StringComparison.OrdinalIgnoreCase)
        ? UserRole.Admin
        : roleName.Equals("Kassir", StringComparison.OrdinalIgnoreCase) ? UserRole.Cashier : UserRole.Waiter;
    private static int NextId<T>(IEnumerable<T> items, Func<T, int> id) => items.Select(id).DefaultIfEmpty(0).Max() + 1;

    /// <summary>
    /// Reads Id dynamically from the selected list item, which can be a display row, and returns
    /// the matching source object. Shows the message and returns null when nothing is selected, and
    /// also returns null when no source item has that id.
    /// </summary>
    private static T? SelectedFromList<T>(Selector list, IEnumerable<T> source, Func<T, int> id, string emptyMessage) where T : class
    {
        if (list.SelectedItem == null) { Msg.Show(emptyMessage, "CYLABEX"); return null; }
        int selectedId = (int)((dynamic)list.SelectedItem).Id;
        return source.FirstOrDefault(x => id(x) == selectedId);
    }

    private void ChangeEmployeeRole_Click(object s, RoutedEventArgs e)
    {
        var user = SelectedFromList(AdminUsersList, store.Data.Users, u => u.Id, "Avval xodimni tanlang.");
        if (user == null) return;
        var dialog = new FormDialog("Xodim roli", user.Name, "SAQLASH") { Owner = this };
        // Preselects the role whose name matches the user's current one, ignoring case.
        var roleCombo = dialog.AddChoice("Rol", store.Data.Roles, r => r.Name, store.Data.Roles.FirstOrDefault(r => r.Name.Equals(UserRoleName(user), StringComparison.OrdinalIgnoreCase)));
        if (dialog.ShowDialog() != true) return;
        var role = roleCombo();
        user.RoleName = role.Name;
        user.Role = RoleKind(role.Name);
        Audit("ROLE_CHANGE", "USER", user.Name + ": " + role.Name);
        // The save result is not checked here; the admin view refreshes either way.
        store.Save();
        RefreshAdmin();
    }

    /// <summary>
    /// Adds the employee first and sets the PIN afterwards, since SetPinAsync needs the saved
    /// user's id.
    /// </summary>
    private async void AddEmployee_Click(object s, RoutedEventArgs e)
    {
        var dialog = new FormDialog("Yangi xodim", "Xodim birinchi kirishda PINni o'zi almashtiradi.", "SAQLASH") { Owner = this };
        var name = dialog.AddText("Xodim ismi");
        var pin = dialog.AddText("Vaqtinchalik PIN", "", true, "4 ta raqam. 1111, 1234 kabi oson PIN qabul qilinmaydi.", 4);
        var roleCombo = dialog.AddChoice("Rol", store.Data.Roles, r => r.Name, store.Data.Roles.FirstOrDefault(r => r.Name == "Ofitsiant"));
        // A duplicate name, ignoring case, is reported before PIN strength is checked.
        dialog.Validate = () => store.Data.Users.Any(u => u.Name.Equals(name(), StringComparison.OrdinalIgnoreCase)) ? "Bu ismli xodim allaqachon bor." : PinHasher.ValidateStrength(pin());
        if (dialog.ShowDialog() != true) return;
        var role = roleCombo();
        var id = NextId(store.Data.Users, u => u.Id);
        store.Data.Users.Add(new PosUser { Id = id, Name = name(), MustChangePin = true, Role = RoleKind(role.Name), RoleName = role.Name });
        Audit("USER_ADD", "USER", name());
        // If saving fails, no PIN is set and the admin view is not refreshed.
        if (!store.Save()) return;
        var pinError = await store.SetPinAsync(id, pin());
        // The user stays saved without a PIN; the message points to the PIN reset action.
        if (pinError != null) Msg.Show("Xodim qo'shildi, lekin PIN o'rnatilmadi: " + pinError + "\n\n\"PIN TIKLASH\" tugmasi orqali qayta urinib ko'ring.", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning);
        RefreshAdmin();
    }

    /// <summary>
    /// Sets a temporary PIN for the selected employee after the same strength check used when
    /// adding.
    /// </summary>
    private async void ResetEmployeePin_Click(object s, RoutedEventArgs e)
    {
        var user = SelectedFromList(AdminUsersList, store.Data.Users, u => u.Id, "Avval xodimni tanlang.");
        if (user == null) return;
        var dialog = new FormDialog("PIN tiklash", $"{user.Name} uchun vaqtinchalik PIN. Xodim keyingi kirishda uni almashtiradi.", "SAQLASH") { Owner = this };
        var pin = dialog.AddText("Vaqtinchalik PIN", "", true, "4 ta raqam", 4);
        dialog.Validate = () => PinHasher.ValidateStrength(pin());
        if (dialog.ShowDialog() != true) return;
        var error = await store.SetPinAsync(user.Id, pin());
        if (error != null) Msg.Show(error, "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning);
        else Msg.Show(user.Name + " uchun vaqtinchalik PIN o'rnatildi.", "CYLABEX");
        RefreshAdmin();
    }

    /// <summary>
    /// Defined categories come first in Priority order, followed by categories used only on menu
    /// items; blanks are dropped and duplicates differing only in case keep their first occurrence.
    /// </summary>
    private IEnumerable<string> CategoryNames() => store.Data.Categories.OrderBy(c => c.Priority).Select(c => c.Name).Concat(store.Data.Menu.Select(m => m.Category)).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase);
}
