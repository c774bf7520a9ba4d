/*
 * Runs the admin and cashier actions of the main window: editing halls and table definitions,
 * moving an open order to another table, split payments, discounts, cash in/out entries, the
 * kitchen queue and the order bot settings. Each action follows the same pattern. It checks
 * preconditions, builds a FormDialog whose Add* calls return getter functions that are read only
 * after ShowDialog returns true, and then changes store.Data. It then writes an Audit entry, calls
 * store.Save() and refreshes the affected views. Kitchen rows carry their source kind, source id
 * and menu item id so that SetKitchenStatus can find the underlying order line again.
 */
using CYLABEX.Dialogs;
using CYLABEX.Models;
using CYLABEX.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CYLABEX;

public partial class MainWindow
{
    void RenameHall_Click(object s, RoutedEventArgs e)
    {
        var hall = SelectedFromList(AdminHallsList, store.Data.Halls, x => x.Id, "Zalni tanlang.");
        if (hall != null) EditHall(hall);
    }

    /// <summary>
    /// A null hall means create. The Validate check skips the edited hall itself by reference, so a
    /// hall can be saved under its own name, while any other hall with the same name in a different
    /// case is rejected. For a new hall, the id is assigned and the hall is added to the list
    /// before its name and percent are filled in.
    /// </summary>
    void EditHall(HallDefinition? hall)
    {
        var dialog = new FormDialog(hall == null ? "Yangi zal" : "Zalni tahrirlash", hall?.Name ?? "", "SAQLASH") { Owner = this };
        var name = dialog.AddText("Zal nomi", hall?.Name ?? "");
        var service = dialog.AddNumber("Xizmat haqi (%)", hall?.ServicePercent ?? store.Data.Settings.ServicePercent, 0m, 100m);
        dialog.Validate = () => store.Data.Halls.Any(x => x != hall && x.Name.Equals(name(), StringComparison.OrdinalIgnoreCase)) ? "Bu nomli zal allaqachon bor." : null;
        if (dialog.ShowDialog() != true) return;
        if (hall == null)
        {
            hall = new HallDefinition { Id = NextId(store.Data.Halls, x => x.Id), Active = true };
            store.Data.Halls.Add(hall);
            Audit("HALL_ADD", "HALL", name());
        }
        else Audit("HALL_EDIT", "HALL", name());
        // These assignments run for both the new and the edited path, so the audit text above
        // comes from the dialog getter rather than from the hall.
        hall.Name = name(); hall.ServicePercent = service();
        store.Save(); RefreshAdmin(); RefreshHallFilter(); RenderTables();
    }

    void AddTableDefinition_Click(object s, RoutedEventArgs e)
    {
        if (store.Data.Halls.Count == 0) { Msg.Show("Avval zal qo'shing."); return; }
        // The next free number is one past the highest existing number, and 1 when there are no
        // tables. For example, tables 3 and 7 suggest 8. Gaps below the maximum are not reused.
        var next = store.Data.TableDefinitions.Select(x => x.Number).DefaultIfEmpty(0).Max() + 1;
        var dialog = new FormDialog("Yangi stol", "", "SAQLASH") { Owner = this };
        var number = dialog.AddNumber("Stol raqami", next, 1m, 9999m);
        var hall = dialog.AddChoice("Zal", store.Data.Halls, h => h.Name);
        var name = dialog.AddText("Ko'rinadigan nom", "", false, "Bo'sh qoldirilsa: \"Stol <raqam>\"");
        // The number is cast to int before comparing, so a fractional entry is checked by its
        // truncated value. The same truncation happens again when the table is stored.
        dialog.Validate = () => store.Data.TableDefinitions.Any(x => x.Number == (int)number()) ? "Bu stol raqami mavjud." : null;
        if (dialog.ShowDialog() != true) return;
        int n = (int)number();
        string label = string.IsNullOrWhiteSpace(name()) ? $"Stol {n}" : name();
        store.Data.TableDefinitions.Add(new TableDefinition { Id = NextId(store.Data.TableDefinitions, x => x.Id), Number = n, Name = label, HallId = hall().Id, Active = true });
        Audit("TABLE_ADD", "TABLE", label + " / " + hall().Name);
        store.Save(); RefreshAdmin(); RenderTables();
    }

    void EditTableDefinition_Click(object s, RoutedEventArgs e)
    {
        var table = SelectedFromList(AdminTablesList, store.Data.TableDefinitions, x => x.Id, "Stolni tanlang.");
        if (table == null) return;
        var dialog = new FormDialog("Stolni tahrirlash", $"Stol {table.Number}", "SAQLASH") { Owner = this };
        var name = dialog.AddText("Ko'rinadigan nom", table.Name);
        // The hall choice is preselected with the table's current hall. If that hall no longer
        // exists, FirstOrDefault passes null.
        var hall = dialog.AddChoice("Zal", store.Data.Halls, h => h.Name, store.Data.Halls.FirstOrDefault(h => h.Id == table.HallId));
        if (dialog.ShowDialog() != true) return;
        table.Name = name(); table.HallId = hall().Id;
        Audit("TABLE_EDIT", "TABLE", table.Name);
        store.Save(); RefreshAdmin(); RenderTables();
    }

    void MoveTable_Click(object s, RoutedEventArgs e)
    {
        if (selectedTable == null) { Msg.Show("Avval stolni tanlang."); return; }
        if (!EnsureShiftOpen() || !RequirePermission(r => r.CanMoveTable, "stolni ko'chirish")) return;
        var current = selectedTable;
        // A target must be an active definition with no open order under its number, as reported
        // by store.FindTable, and must not be the current table. The list is grouped by hall and
        // then by number.
        var free = store.Data.TableDefinitions.Where(t => t.Active && store.FindTable(t.Number)?.IsOpen != true && t.Number != current.TableNo)
            .OrderBy(t => t.HallId).ThenBy(t => t.Number).ToList();
        if (free.Count == 0) { Msg.Show("Bo'sh stol yo'q."); return; }
        var dialog = new FormDialog("Stolni ko'chirish", $"Stol {current.TableNo} buyurtmasi qaysi stolga o'tkazilsin?", "KO'CHIRISH") { Owner = this };
        var target = dialog.AddChoice("Bo'sh stol", free, t => $"{t.Name} ({Translate(store.Data.Halls.FirstOrDefault(h => h.Id == t.HallId)?.Name ?? "Zal yo'q")})");
        if (dialog.ShowDialog() != true) return;
        int from = current.TableNo;
        // Moving only renumbers the open order. Its old number then counts as free in the next
        // move dialog.
        current.TableNo = target().Number;
        Audit("TABLE_MOVE", "TABLE", $"Stol {from} -> Stol {current.TableNo}");
        store.Save(); RefreshCashier(); RenderTables();
    }

    void SplitBill_Click(object s, RoutedEventArgs e)
    {
        if (!EnsureShiftOpen() || selectedTable == null) return;
        decimal remaining = Remaining(selectedTable);
        if (remaining <= 0) return;
        var dialog = new FormDialog("Hisobni bo'lish", "Qoldiq: " + Money(remaining), "TO'LASH") { Owner = this };
        // The amount is limited to between 1 and the unpaid remainder, so one partial payment can
        // never exceed what is owed.
        var amount = dialog.AddNumber("Hozir to'lanadigan summa", 0m, 1m, remaining, true);
        var type = dialog.AddChoice("To'lov turi", SplitPaymentTypes, t => t);
        if (dialog.ShowDialog() != true) return;
        decimal pay = amount();
        // The chosen payment type decides the split. "Naqd" puts the whole amount in the third
        // argument and "Karta" puts it in the fourth. The final flag is true once the payment
        // covers the remainder.
        PayTableAmount(pay, type(), type() == "Naqd" ? pay : 0m, type() == "Karta" ? pay : 0m, pay >= remaining);
    }

    void SplitByGuest_Click(object s, RoutedEventArgs e)
    {
        if (!EnsureShiftOpen() || selectedTable == null) return;
        decimal remaining = Remaining(selectedTable);
        if (remaining <= 0) return;
        var dialog = new FormDialog("Mehmonlar bo'yicha bo'lish", "Qoldiq: " + Money(remaining), "1 ULUSHNI TO'LASH") { Owner = this };
        var guests = dialog.AddNumber("Hali to'lamagan mehmonlar soni", 2, 1, 50);
        var type = dialog.AddChoice("To'lov turi", SplitPaymentTypes, t => t);
        if (dialog.ShowDialog() != true) return;
        // The number of guests is truncated to int before OrderMath.SplitShare computes one share.
        // Only that single share is paid per confirmation, so the dialog is repeated for each
        // guest.
        var share = OrderMath.SplitShare(remaining, (int)guests());
        PayTableAmount(share, type(), type() == "Naqd" ? share : 0m, type() == "Karta" ? share : 0m, share >= remaining);
    }

    /// <summary>
    /// Either the discount permission or the admin permission allows discounts. A selected table
    /// takes priority over a selected delivery.
    /// </summary>
    void Discount_Click(object s, RoutedEventArgs e) { var role = CurrentRoleProfile();
        if (!role.CanDiscount && !role.CanAdmin) { Msg.Show("Chegirma berish huquqingiz yo'q."); return; }
        if (selectedTable == null && selectedDelivery == null) { Msg.Show("Avval buyurtmani tanlang."); return; }
        // For a table, the base is the subtotal plus the service charge at that table's hall
        // percent. For a delivery, the base is its Total.
        decimal discountBase = selectedTable != null ? selectedTable.Subtotal + OrderMath.Service(selectedTable.Subtotal, ServicePercentFor(selectedTable)) : selectedDelivery!.Total;
        decimal currentDiscount = selectedTable?.DiscountAmount ?? selectedDelivery!.DiscountAmount;
        string what = selectedTable != null ? $"Stol {selectedTable.TableNo}" : $"{selectedDelivery!.Type} #{selectedDelivery.Id}";
        var dialog = new FormDialog("Chegirma", what + " — jami " + Money(discountBase) + (currentDiscount > 0 ? ", hozirgi chegirma " + Money(currentDiscount) : ""), "QO'LLASH") { Owner = this };
        var kind = dialog.AddChoice("Chegirma turi", DiscountKinds, k => k);
        var value = dialog.AddNumber("Qiymati", 0m, 0m, 100000000m, false, "Foiz: 0–100. Summa: so'mda. 0 — chegirmani olib tashlash.");
        var reason = dialog.AddText("Sababi", "", true, "Masalan: doimiy mijoz, tug'ilgan kun, xodim");
        // DiscountKinds[0] is treated as the percent kind. Only that kind is capped at 100, while
        // the amount kind accepts up to the number field's maximum.
        dialog.Validate = () => kind() == DiscountKinds[0] && value() > 100 ? "Foiz 100 dan oshmasligi kerak." : null;
        if (dialog.ShowDialog() != true) return;
        decimal discount = OrderMath.Discount(discountBase, value(), kind() == DiscountKinds[0]);
        if (selectedTable != null)
        {
            // This refuses a discount that would push the total below what is already paid. For
            // example, with a base of 120000, 100000 paid and a 30000 discount, 90000 is less than
            // 100000 and the discount is rejected. Delivery discounts get no such check.
            if (selectedTable.PaidAmount > discountBase - discount) { Msg.Show("Bu chegirma bilan jami allaqachon to'langan summadan kam bo'lib qoladi."); return; }
            selectedTable.DiscountAmount = discount; selectedTable.DiscountReason = reason();
        }
        else { selectedDelivery!.DiscountAmount = discount; selectedDelivery.DiscountReason = reason(); }
        Audit("DISCOUNT", selectedTable != null ? "TABLE" : selectedDelivery!.Type.ToUpperInvariant(), $"{what}; {Money(discount)}; {reason()}");
        store.Save(); RefreshCashier();
    }

    /// <summary>
    /// The type is expected to be "KIRIM" for money in. Any other value gets the money-out dialog
    /// texts. The movement is tied to the open shift's number and to the current user's name, or an
    /// empty name when nobody is logged in.
    /// </summary>
    void AddCashMovement(string type)
    {
        if (!store.Data.Shift.IsOpen) { Msg.Show("Avval smena oching."); return; }
        var dialog = new FormDialog(type == "KIRIM" ? "Kassaga kirim" : "Kassadan chiqim", "", "SAQLASH") { Owner = this };
        var amount = dialog.AddNumber("Summa (so'm)", 0m, 1m, 100000000m, true);
        var reason = dialog.AddText("Sabab / izoh", "", true, type == "KIRIM" ? "Masalan: maydalash uchun pul" : "Masalan: mahsulot xaridi");
        if (dialog.ShowDialog() != true) return;
        store.Data.CashMovements.Add(new CashMovement { Type = type, Amount = amount(), Reason = reason(), User = store.CurrentUser?.Name ?? "", ShiftNumber = store.Data.Shift.Number });
        Audit("CASH_" + type, "SHIFT", Money(amount()) + "; " + reason());
        store.Save(); RefreshShift();
    }

    void RefreshKitchen()
    {
        // Lines with status "BERILDI" are left out, so served items drop off the kitchen list.
        // Only open tables and deliveries that pass IsDeliveryOpen are scanned.
        var rows = new List<KitchenRow>();
        foreach (var table in store.Data.Tables.Where(t => t.IsOpen))
            rows.AddRange(table.Lines.Where(l => l.KitchenStatus != "BERILDI").Select(l => new KitchenRow
            {
                SourceKind = "Table", SourceId = table.TableNo, MenuItemId = l.MenuItemId,
                Table = LocalizationService.T($"Stol {table.TableNo}"),
                Item = string.IsNullOrWhiteSpace(l.Note) ? l.Name : l.Name + " — " + l.Note,
                Qty = l.QtyText, Waiter = table.Waiter, Status = LocalizationService.T(l.KitchenStatus),
                StatusBackground = KitchenStatusBrush(l.KitchenStatus), StatusForeground = KitchenStatusTextBrush(l.KitchenStatus)
            }));
        foreach (var delivery in store.Data.Deliveries.Where(IsDeliveryOpen))
        {
            string label = delivery.Type == "Saboy" ? $"Saboy #{delivery.Id}" : $"Dastavka #{delivery.Id}";
            rows.AddRange(delivery.Lines.Where(l => l.KitchenStatus != "BERILDI").Select(l => new KitchenRow
            {
                SourceKind = "Delivery", SourceId = delivery.Id, MenuItemId = l.MenuItemId,
                Table = LocalizationService.T(label),
                Item = string.IsNullOrWhiteSpace(l.Note) ? l.Name : l.Name + " — " + l.Note,
                Qty = l.QtyText, Waiter = LocalizationService.T(delivery.Type), Status = LocalizationService.T(l.KitchenStatus),
                StatusBackground = KitchenStatusBrush(l.KitchenStatus), StatusForeground = KitchenStatusTextBrush(l.KitchenStatus)
            }));
        }
        KitchenList.ItemsSource = rows;
        int openTables = store.Data.Tables.Count(t => t.IsOpen);
        int openDeliveries = store.Data.Deliveries.Count(IsDeliveryOpen);
        KitchenCount.Text = $"{openTables} stol • {openDeliveries} Saboy/Dastavka";
        KitchenOrdersMetric.Text = (openTables + openDeliveries).ToString();
        // Quantities are summed by stripping leading 'x' characters and parsing the rest. For
        // example, "x3" counts as 3, and any text that does not parse counts as 1.
        KitchenItemsMetric.Text = rows.Sum(x => int.TryParse(x.Qty.TrimStart('x'), out int q) ? q : 1).ToString();
    }

    void KitchenRefresh_Click(object s, RoutedEventArgs e) => RefreshKitchen();

    void SetKitchenStatus(string status)
    {
        if (KitchenList.SelectedItem is not KitchenRow row) { Msg.Show("Oshxonadan pozitsiyani tanlang."); return; }
        // The row is matched back to its order line by source id and menu item id. The first line
        // with that menu item in the order is the one changed. The table lookup also requires the
        // table to be open.
        var line = row.SourceKind == "Table"
            ? store.Data.Tables.FirstOrDefault(t => t.TableNo == row.SourceId && t.IsOpen)?.Lines.FirstOrDefault(l => l.MenuItemId == row.MenuItemId)
            : store.Data.Deliveries.FirstOrDefault(d => d.Id == row.SourceId)?.Lines.FirstOrDefault(l => l.MenuItemId == row.MenuItemId);
        if (line == null) return;
        string previous = line.KitchenStatus;
        line.KitchenStatus = status;
        // When saving fails, the sound is skipped and the list is only redrawn. The sound plays
        // only when the status first changes to "TAYYOR", not when the same status is chosen
        // again.
        if (!store.Save()) { RefreshKitchen(); return; }
        if (status == "TAYYOR" && previous != "TAYYOR" && store.Data.Settings.TvSoundEnabled)
            System.Media.SystemSounds.Asterisk.Play();
        RefreshKitchen();
    }

    void KitchenPreparing_Click(object s, RoutedEventArgs e) => SetKitchenStatus("TAYYORLANMOQDA");
    void KitchenReady_Click(object s, RoutedEventArgs e) => SetKitchenStatus("TAYYOR");
    void KitchenServed_Click(object s, RoutedEventArgs e) => SetKitchenStatus("BERILDI");

    void RefreshOrderBotSettings()
    {
        var node = store.Node;
        OrderBotEnabledInput.IsChecked = node.OrderBotEnabled;
        // The token box is always cleared. A stored token is only reported through the hint, never
        // shown.
        OrderBotTokenInput.Password = "";
        OrderBotTokenHint.Text = string.IsNullOrEmpty(node.OrderBotTokenProtected)
            ? "Token kiritilmagan."
            : "Token saqlangan (shifrlangan). O'zgartirish uchun yangisini kiriting, aks holda bo'sh qoldiring.";
        OrderBotStatusText.Text = store.OrderBotStatus;
        // Both controls can be edited only on the server node.
        OrderBotEnabledInput.IsEnabled = OrderBotTokenInput.IsEnabled = store.IsServer;
    }

    async void OrderBotSave_Click(object sender, RoutedEventArgs e)
    {
        // Turning the bot on requires the TelegramOrders plan feature. If the plan check fails,
        // the checkbox is reset and nothing is saved.
        if (OrderBotEnabledInput.IsChecked == true && !RequirePlan(PlanFeature.TelegramOrders)) { OrderBotEnabledInput.IsChecked = false; return; }
        var error = store.SaveOrderBotSettings(OrderBotEnabledInput.IsChecked == true, OrderBotTokenInput.Password);
        if (error != null) { Msg.Show(error, icon: MessageBoxImage.Warning); return; }
        AppLog.Info("Telegram buyurtma boti sozlamalari o'zgartirildi (" + store.CurrentUser?.Name + "): " + (store.Node.OrderBotEnabled ? "yoqilgan" : "o'chirilgan"));
        RefreshOrderBotSettings();
        OrderBotStatusText.Text = "Saqlandi. Bot bir necha soniyada ulanadi...";
        // The status is read again six seconds after a successful save. It is written only if the
        // Telegram settings section is still visible, so a user who has left the page sees no late
        // update.
        await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(6));
        if (SettingsTelegramSection.Visibility == Visibility.Visible) OrderBotStatusText.Text = store.OrderBotStatus;
    }
}
