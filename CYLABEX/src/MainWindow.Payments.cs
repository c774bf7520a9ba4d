/*
 * Handles the cashier's payment actions on the main window: table payments, provisional bills,
 * receipt reprints, writing an order off to customer debt, accepting debt repayments, loyalty
 * cards with discounts or bonus, and merging tables. The handlers share the selected table or
 * delivery and the data in the store. Most of them change store.Data, write an audit entry, call
 * store.Save and then refresh the views. DebtPay_Click sets pendingDebtCustomer before calling the
 * pay methods so that ApplyPaymentExtras can attach that customer to the new payment, and it
 * clears the field afterwards. Service percent is taken from the table's hall, or from settings
 * when no hall is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CYLABEX.Models;
using CYLABEX.Services;
using static CYLABEX.Services.LocalizationService;

namespace CYLABEX;

public partial class MainWindow
{
    /// <summary>
    /// Records one payment against the selected table, prints its receipt and closes the table when
    /// mayClose is set and the balance is settled.
    /// </summary>
    void PayTableAmount(decimal amount, string type, decimal cash, decimal card, bool mayClose)
    {
        if (selectedTable == null) return;
        // When closing is allowed and nothing is left to pay, a zero amount is still accepted so
        // an already settled table can be closed.
        bool fullPayment = mayClose && Remaining(selectedTable) <= 0;
        if (amount <= 0 && !fullPayment) { Msg.Show("To'lanadigan summa yo'q."); return; }
        var order=selectedTable;

        decimal payable = Math.Max(0, Remaining(order));
        // Clamps the amount to the range 0 to the remaining balance. For example, with 120
        // remaining, a request of 150 becomes 120 and a negative request becomes 0.
        amount = Math.Max(0, Math.Min(amount, payable));
        string receiptNo = NextReceiptNo();
        decimal subtotal = order.Subtotal, pct = ServicePercentFor(order), service = OrderMath.Service(subtotal, pct);
        // Only the first payment on an order carries the lines, service and discount. Later
        // partial payments record just their amount.
        bool first = order.PaidAmount <= 0;
        var payment = new PaymentRecord
        {
            TableNo = order.TableNo, Type = type, Amount = amount, CashAmount = cash, CardAmount = card,
            ServiceAmount = first ? service : 0, DiscountAmount = first ? order.DiscountAmount : 0,
            Cashier = store.CurrentUser?.Name ?? "", Waiter = order.Waiter, ReceiptNo = receiptNo, Reference = $"Stol {order.TableNo}", SourceType = "Table",
            Lines = first ? CloneLines(order.Lines) : new()
        };
        // For a later partial payment, the receipt shows the paid amount as its subtotal and shows
        // no lines, service or discount.
        payment.ReceiptText = ReceiptFormatter.CustomerReceipt(store.Data.Settings, receiptNo, payment.Reference, payment.Cashier, order.Waiter, type,
            first ? payment.Lines : new(), first ? subtotal : amount, first ? pct : 0, first ? service : 0, amount,
            store.Data.Settings.ReceiptTableHeader, store.Data.Settings.ReceiptTableFooter, first ? order.DiscountAmount : 0, 0,
            mxikOf: MxikOf);
        payment.VatAmount = VatOf(amount);
        // This call also uses up pendingDebtCustomer, so it must run while DebtPay_Click still has
        // the customer set.
        ApplyPaymentExtras(payment, order.LoyaltyPhone);
        store.Data.Payments.Add(payment);
        // The table closes once 0.5 or less is left. For example, with 0.4 remaining after this
        // payment, the table is closed.
        order.PaidAmount+=amount; bool closeTable=mayClose && Remaining(order) <= 0.5m;
        if (closeTable) order.IsOpen=false; Audit("PAYMENT","TABLE",$"{receiptNo}; Stol {order.TableNo}; {type}; {Money(amount)}");
        // If saving fails, no receipt is printed and no confirmation is shown. Only the views are
        // refreshed.
        if(!store.Save()){RefreshCashier();RenderTables();return;}
        PrintCustomerReceipt(payment);
        Msg.Show($"To'lov qabul qilindi\nChek: {receiptNo}\n{Money(amount)}\nQoldiq: {Money(Remaining(order))}","CYLABEX");
        // A closed table is deselected and the view returns to the cashier page.
        if(closeTable){selectedTable=null;RenderTables();ShowPage(CashierPage);}RefreshReports();RefreshAdmin();RefreshCashier();RefreshShift();
    }
    void PrintBill_Click(object s,RoutedEventArgs e){
        // When both a delivery and a table are selected, the delivery bill is printed.
        if(selectedTable==null && selectedDelivery==null){Msg.Show("Avval buyurtmani tanlang.");return;}
        // Delivery bills show no service. Table bills show Remaining as the amount due, so earlier
        // partial payments are already deducted.
        string receipt = selectedDelivery != null
            ? ReceiptFormatter.ProvisionalBill(store.Data.Settings, $"{selectedDelivery.Type} #{selectedDelivery.Id}", selectedDelivery.Type, selectedDelivery.Lines, selectedDelivery.Total, 0, 0, OrderMath.Payable(selectedDelivery), selectedDelivery.DiscountAmount, selectedDelivery.DeliveryFee)
            : ReceiptFormatter.ProvisionalBill(store.Data.Settings, $"Stol {selectedTable.TableNo}", selectedTable.Waiter, selectedTable.Lines, selectedTable.Subtotal, ServicePercentFor(selectedTable), OrderMath.Service(selectedTable.Subtotal, ServicePercentFor(selectedTable)), Remaining(selectedTable), selectedTable.DiscountAmount, 0);
        PrintInBackground("Cashier",receipt,1,"Chek chiqarilmadi.");
    }
    void ReprintReceipt_Click(object s,RoutedEventArgs e){
        if(!RequirePermission(r=>r.CanReprint,"chekni qayta chiqarish"))return;
        // Picks the payment with the latest Time that is not cancelled and has stored receipt
        // text.
        var payment=store.Data.Payments.Where(x=>!x.Cancelled&&!string.IsNullOrWhiteSpace(x.ReceiptText)).OrderByDescending(x=>x.Time).FirstOrDefault();
        if(payment==null){Msg.Show("Qayta chiqarish uchun chek topilmadi.");return;}
        PrintInBackground("Cashier",payment.ReceiptText,1,"Chek qayta chiqarilmadi.");Audit("REPRINT","PAYMENT",payment.ReceiptNo);
    }
    string NextReceiptNo() => OrderMath.NextReceiptNo(store.Data, DateTime.Now);
    /// <summary>
    /// Looks up the table definition by number and then its hall. If either is missing, the percent
    /// from settings is used.
    /// </summary>
    decimal ServicePercentFor(TableOrder o)
    {
        var td=store.Data.TableDefinitions.FirstOrDefault(t=>t.Number==o.TableNo);
        var hall=td==null?null:store.Data.Halls.FirstOrDefault(h=>h.Id==td.HallId);
        return hall==null?store.Data.Settings.ServicePercent:hall.ServicePercent;
    }
    decimal Grand(TableOrder o)=>OrderMath.Grand(o,ServicePercentFor(o));
    decimal Remaining(TableOrder o)=>OrderMath.Remaining(o,ServicePercentFor(o));

    /// <summary>Tanlangan taomga izoh.</summary>
    void DraftNote_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag must hold the order line being annotated.
        if ((sender as Button)?.Tag is not OrderLine line) return;
        string hint = store.Data.Settings.QuickNotes;
        var dialog = new Dialogs.PromptDialog("Taomga izoh", $"{line.Name}\n{T("Masalan")}: {hint}", line.Note) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        string note = dialog.Value.Trim();
        // The limit applies after trimming. A longer note is rejected and the existing note stays
        // unchanged.
        if (note.Length > 80) { Msg.Show("Izoh 80 belgidan oshmasin."); return; }
        line.Note = note;
        SelectedLines.Items.Refresh();
    }

    /// <summary>Mijoz telefoni va bonus to'lov tushumiga bog'lanadi (Nasiya - bonus yig'ilmaydi).</summary>
    void ApplyPaymentExtras(PaymentRecord payment, string bonusPhone)
    {
        // pendingDebtCustomer is set only by DebtPay_Click. It puts that customer's phone and name
        // on a debt payment and remembers them in the customer book.
        if (payment.Type == "Nasiya" && pendingDebtCustomer is { } debtCustomer)
        {
            payment.Phone = debtCustomer.Phone;
            payment.Customer = debtCustomer.Name;
            CustomerBook.Remember(store.Data, debtCustomer.Phone, debtCustomer.Name, null, DateTime.Now);
        }
        // Cleared on every call so a customer chosen for one debt payment cannot carry over to a
        // later payment.
        pendingDebtCustomer = null;
        decimal percent = store.Data.Settings.BonusPercent;
        var phone = CustomerBook.NormalizePhone(bonusPhone);
        // No bonus is earned on debt payments, when the bonus percent is zero or below, or when no
        // phone is linked.
        if (percent <= 0 || string.IsNullOrEmpty(phone) || payment.Type == "Nasiya") return;
        var profile = store.Data.Customers.FirstOrDefault(c => c.Phone == phone);
        if (profile == null)
        {
            // An unknown phone gets a new profile with the next free Id.
            profile = new CustomerProfile { Id = NextId(store.Data.Customers, c => c.Id), Phone = phone };
            store.Data.Customers.Add(profile);
        }
        decimal earned = Loyalty.PercentOf(payment.Amount, percent);
        profile.Bonus += earned;
        payment.BonusEarned = earned;
        // A phone already set from the debt customer is kept.
        if (string.IsNullOrEmpty(payment.Phone)) payment.Phone = phone;
    }

    /// <summary>
    /// Tanlangan stol/dostavkani butun qoldig'ini mijoz qarziga
    /// yozadi: to'lov buyurtmani yopadi, lekin qarz telefon bo'yicha qoladi va keyin
    /// qarzdorlikdan qaytariladi. Telefon tekshiruvi: 90 123 45 67 formati.
    /// </summary>
    void DebtPay_Click(object s, RoutedEventArgs e)
    {
        if (!RequirePlan(PlanFeature.CustomerDebts) || !EnsureShiftOpen()) return;
        // The debt covers the whole payable amount of the delivery, or the remaining balance of
        // the table.
        decimal amount = selectedDelivery != null
            ? OrderMath.Payable(selectedDelivery)
            : selectedTable != null ? Remaining(selectedTable) : 0;
        if (amount <= 0) { Msg.Show("Avval buyurtmani tanlang."); return; }

        var form = new Dialogs.FormDialog("Nasiya (qarzga)", $"{T("Qarzga yoziladi")}: {Money(amount)}", "NASIYAGA YOZISH") { Owner = this };
        var phone = form.AddText("Mijoz telefoni", selectedDelivery?.Phone ?? "", true, "", 20);
        // The delivery's customer name is prefilled only when it is not the generated placeholder
        // "Type #Id".
        var name = form.AddText("Mijoz ismi", selectedDelivery != null && !selectedDelivery.Customer.StartsWith(selectedDelivery.Type + " #") ? selectedDelivery.Customer : "", false, "", 80);
        form.Validate = () => CustomerBook.IsValidUzPhone(CustomerBook.NormalizePhone(phone())) ? null : "Telefon raqami noto'g'ri (masalan: 90 123 45 67).";
        if (form.ShowDialog() != true) return;
        string normalized = CustomerBook.NormalizePhone(phone());
        string existing = CustomerBook.Find(store.Data, normalized)?.Name;
        // With no name entered, the name already known for this phone is used, and failing that
        // the phone itself.
        pendingDebtCustomer = (normalized, string.IsNullOrWhiteSpace(name()) ? (existing ?? normalized) : name());
        if (selectedDelivery != null) PayDelivery(selectedDelivery, "Nasiya", 0, 0);
        else PayTableAmount(amount, "Nasiya", 0, 0, true);
        pendingDebtCustomer = null;
    }

    /// <summary>Qarzdorlar ro'yxati (haqiqiy nasiya qarzlari) va qisman to'lovni qabul qilish.</summary>
    void Debtors_Click(object s, RoutedEventArgs e)
    {
        if (!RequirePlan(PlanFeature.CustomerDebts)) return;
        var debtors = DebtBook.Debtors(store.Data);
        if (debtors.Count == 0) { Msg.Show("Nasiya qarzdorlar yo'q."); return; }
        var form = new Dialogs.FormDialog("Nasiyalar", $"{T("Jami qarz")}: {Money(debtors.Sum(d => d.Balance))}", "TO'LOVNI QABUL QILISH") { Owner = this };
        var who = form.AddChoice("Qarzdor", debtors, d => $"{d.Name} • {d.Phone} — {Money(d.Balance)}");
        // The amount starts at the first debtor's balance and is limited to the range 1 to
        // 100000000.
        var amount = form.AddNumber("To'lanayotgan summa", debtors[0].Balance, 1, 100000000);
        var type = form.AddChoice("To'lov turi", DebtPayTypes, t => t);
        // The check uses the debtor selected when the form is confirmed, so the amount can never
        // exceed that debtor's balance.
        form.Validate = () => amount() > who().Balance ? ("Summa qarzdan (" + Money(who().Balance) + ") oshmasin.") : null;
        if (form.ShowDialog() != true) return;
        // Only the first entry of DebtPayTypes needs an open shift, because only that type also
        // writes a KIRIM cash movement into the current shift.
        if (type() == DebtPayTypes[0] && !EnsureShiftOpen()) return;
        var debtor = who();
        store.Data.DebtPayments.Add(new DebtPayment
        {
            Phone = debtor.Phone, Name = debtor.Name, Amount = amount(), Type = type(),
            Cashier = store.CurrentUser?.Name ?? ""
        });
        if (type() == DebtPayTypes[0]) store.Data.CashMovements.Add(new CashMovement
        {
            Type = "KIRIM", Amount = amount(), Reason = $"Nasiya to'lovi: {debtor.Name}",
            User = store.CurrentUser?.Name ?? "", ShiftNumber = store.Data.Shift.Number
        });
        Audit("DEBT_PAYMENT", "CUSTOMER", $"{debtor.Name} {debtor.Phone}; {Money(amount())}; {type()}");
        // The remaining debt shown is recalculated by DebtBook after the repayment has been saved.
        if (store.Save()) { Msg.Show($"{T("Qabul qilindi")}: {Money(amount())}\n{T("Qolgan qarz")}: {Money(DebtBook.Balance(store.Data, debtor.Phone))}","CYLABEX"); RefreshShift(); }
    }

    /// <summary>Mijoz kartasi: telefon bo'yicha bog'lash, (admin) doimiy chegirma, bonusdan foydalanish.</summary>
    void LoyaltyCard_Click(object s, RoutedEventArgs e)
    {
        if (!RequirePlan(PlanFeature.Loyalty)) return;
        if (selectedTable == null && selectedDelivery == null) { Msg.Show("Avval buyurtmani tanlang."); return; }
        var entry = new Dialogs.PromptDialog("Mijoz kartasi", "Mijoz telefon raqami:", selectedDelivery?.Phone ?? selectedTable?.LoyaltyPhone ?? "") { Owner = this };
        if (entry.ShowDialog() != true) return;
        string phone = CustomerBook.NormalizePhone(entry.Value);
        if (!CustomerBook.IsValidUzPhone(phone)) { Msg.Show("Telefon raqami noto'g'ri (masalan: 90 123 45 67)."); return; }
        // The first lookup of an unknown phone creates a profile with the next free Id.
        var profile = store.Data.Customers.FirstOrDefault(c => c.Phone == phone);
        if (profile == null)
        {
            profile = new CustomerProfile { Id = NextId(store.Data.Customers, c => c.Id), Phone = phone };
            store.Data.Customers.Add(profile);
        }
        var role = CurrentRoleProfile();
        var actions = new List<string> { "Kartani buyurtmaga bog'lash (bonus yig'iladi)" };
        if (profile.DiscountPercent > 0) actions.Add($"Doimiy chegirmani qo'llash ({profile.DiscountPercent:0.##}%)");
        if (profile.Bonus > 0) actions.Add($"Bonusdan foydalanish ({Money(profile.Bonus)})");
        var form = new Dialogs.FormDialog("Mijoz kartasi", $"{(string.IsNullOrWhiteSpace(profile.Name) ? phone : profile.Name + " • " + phone)}\n{T("Bonus")}: {Money(profile.Bonus)} • {T("Chegirma")}: {profile.DiscountPercent:0.##}%", "SAQLASH") { Owner = this };
        var action = form.AddChoice("Amal", actions, a => a);
        var profileName = form.AddText("Mijoz ismi", profile.Name, false, "", 80);
        // Only admins get a permanent discount field. For other users it is null, so the
        // assignment below is skipped.
        var permanentPercent = role.CanAdmin ? form.AddNumber("Doimiy chegirma (%) — faqat admin", profile.DiscountPercent, 0, 100, false) : null;
        if (form.ShowDialog() != true) return;
        if (!string.IsNullOrWhiteSpace(profileName())) profile.Name = profileName();
        if (permanentPercent != null) profile.DiscountPercent = permanentPercent();
        // A table stores the phone as its loyalty phone. A delivery takes the phone only when it
        // has none yet.
        if (selectedTable != null) selectedTable.LoyaltyPhone = phone; else if (string.IsNullOrWhiteSpace(selectedDelivery.Phone)) selectedDelivery.Phone = phone;
        string selected = action();
        // actions[0] only links the card. Every other choice changes the discount.
        if (selected != actions[0])
        {
            // Without discount or admin rights the card is still linked and saved, but no discount
            // is applied.
            if (!role.CanDiscount && !role.CanAdmin) { Msg.Show("Chegirma berish huquqingiz yo'q. Karta faqat bog'landi."); if (store.Save()) RefreshCashier(); return; }
            // The discount basis is subtotal plus service for a table, or Total for a delivery.
            decimal basis = selectedTable != null ? selectedTable.Subtotal + OrderMath.Service(selectedTable.Subtotal, ServicePercentFor(selectedTable)) : selectedDelivery!.Total;
            decimal currentDiscount = selectedTable?.DiscountAmount ?? selectedDelivery!.DiscountAmount;
            decimal requestedDiscount; string reason; decimal appliedBonus = 0;
            if (selected.StartsWith("Doimiy", StringComparison.Ordinal))
            {
                // A permanent discount never lowers a larger discount that is already set. For
                // example, a current 5000 and a computed 8000 give 8000, while a current 9000
                // stays 9000.
                requestedDiscount = Math.Max(currentDiscount, OrderMath.Discount(basis,profile.DiscountPercent,true));
                reason = $"Mijoz kartasi {phone}: {profile.DiscountPercent:0.##}%";
            }
            else
            {
                // Bonus is capped by the profile's balance and by what is left of the basis after
                // the current discount. For example, basis 50000, current 10000 and bonus 60000
                // give 40000, so the requested discount becomes 50000.
                decimal boundedBonus = Math.Min(profile.Bonus, Math.Max(0, basis - currentDiscount));
                appliedBonus = boundedBonus;
                requestedDiscount = currentDiscount + boundedBonus;
                reason = "Bonus " + phone + ": " + Money(boundedBonus);
            }
            if (selectedTable != null)
            {
                // The discount is refused if the new total would fall below what the table has
                // already paid.
                if (selectedTable.PaidAmount > basis - requestedDiscount) { Msg.Show("Bu chegirma bilan jami allaqachon to'langan summadan kam bo'lib qoladi. Karta faqat bog'landi."); if (store.Save()) RefreshCashier(); return; }
                selectedTable.DiscountAmount = requestedDiscount; selectedTable.DiscountReason = reason;
            }
            else { selectedDelivery!.DiscountAmount = requestedDiscount; selectedDelivery.DiscountReason = reason; }
            // Bonus is deducted only after the discount is applied. For a permanent discount
            // appliedBonus stays 0.
            profile.Bonus -= appliedBonus;
            Audit("DISCOUNT","LOYALTY",$"{reason}; {Money(requestedDiscount)}");
        }
        else Audit("LOYALTY_BIND","CUSTOMER",phone);
        if (store.Save()) RefreshCashier();
    }

    /// <summary>Tanlangan stoldagi buyurtmani boshqa ochiq stolga qo'shish.</summary>
    void MergeTables_Click(object s, RoutedEventArgs e)
    {
        if (selectedTable == null) { Msg.Show("Avval stolni tanlang."); return; }
        var source = selectedTable;
        // The merge targets are every other open table, ordered by table number.
        var targets = store.Data.Tables.Where(t => t.IsOpen && t != source).OrderBy(t => t.TableNo).ToList();
        if (targets.Count == 0) { Msg.Show("Birlashtirish uchun boshqa ochiq stol yo'q."); return; }
        var form = new Dialogs.FormDialog("Stollarni birlashtirish", $"Stol {source.TableNo} {T("buyurtmasi tanlangan stolga qo'shiladi")}", "BIRLASHTIRISH") { Owner = this };
        var target = form.AddChoice("Qaysi stolga", targets, t => $"Stol {t.TableNo} • {t.Waiter} • {Money(Grand(t))}");
        if (form.ShowDialog() != true) return;
        var dest = target();
        // TableMerge.Merge returns the combined order, which replaces the target at its place in
        // the list.
        var merged = TableMerge.Merge(dest, source);
        store.Data.Tables[store.Data.Tables.IndexOf(dest)] = merged;
        // The source table is closed and emptied, so none of its lines, payments or discount
        // remain on it.
        source.IsOpen = false; source.Lines = []; source.PaidAmount = 0; source.DiscountAmount = 0;
        Audit("TABLE_MERGE", "TABLE", $"Stol {source.TableNo} -> Stol {dest.TableNo}");
        if (!store.Save()) { RefreshCashier(); RenderTables(); return; }
        // Reselects the open table whose number matches the merged order.
        selectedTable = store.Data.Tables.FirstOrDefault(t => t.IsOpen && t.TableNo == merged.TableNo);
        RenderTables();
        RefreshCashier();
    }
}
