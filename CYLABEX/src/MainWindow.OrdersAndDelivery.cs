/*
 * Saves and cancels table orders and the "Saboy" and "Dastavka" orders, and drives the delivery
 * list actions and the table view filters of the main window. A table save compares the draft
 * lines with each line's StockAppliedQty, so only the change in quantity is taken from or returned
 * to item and recipe stock. It then persists the data, prints kitchen tickets for added and
 * removed items, and clears the selection. "Saboy" and "Dastavka" orders take their full quantity
 * from stock at once, and later actions check their Status strings. The shared fields
 * orderContext, selectedTable, draftLines and voidReasons carry the order page's state into these
 * handlers.
 */
using CYLABEX.Dialogs;
using CYLABEX.Models;
using CYLABEX.Services;
using System.Windows;
using System.Windows.Controls;

namespace CYLABEX;

/// <summary>Ofitsiant/yetkazib berish buyurtma oqimi, bekor qilish, filtrlar va statuslar.</summary>
public partial class MainWindow
{
    private void SaveOrder_Click(object s, RoutedEventArgs e)
    {
        if (!EnsureShiftOpen())
            return;
        // These two contexts never use selectedTable, so they branch off before the table checks.
        if (orderContext == "Saboy" || orderContext == "Dastavka")
        {
            SaveTakeawayOrDelivery();
            return;
        }
        if (selectedTable == null)
            return;
        // A new table is only added to store.Data.Tables further down. Meanwhile another open
        // table with the same number may have appeared, and then the draft is thrown away and the
        // user picks a table again.
        if (unsavedNewTable)
        {
            if (draftLines.Count == 0)
            {
                Msg.Show(LocalizationService.T("Avval kamida bitta taom tanlang."), "CYLABEX");
                return;
            }
            if (store.Data.Tables.Any(t => t.IsOpen && t.TableNo == selectedTable.TableNo))
            {
                Msg.Show(LocalizationService.T("Bu stolda boshqa xodim buyurtma ochdi. Stolni qaytadan tanlang."), "CYLABEX");
                selectedTable = null;
                unsavedNewTable = false;
                draftLines.Clear();
                voidReasons.Clear();
                ShowPage(TablesPage);
                RenderTables();
                return;
            }
        }
        // Only the increase over what is already taken from stock goes to the kitchen. For
        // example, Qty 5 with StockAppliedQty 3 gives a ticket line of Qty 2; lines that shrank or
        // stayed the same are left out.
        var newLines = draftLines.Where(x => x.Qty > x.StockAppliedQty)
            .Select(x => new OrderLine {
                MenuItemId = x.MenuItemId,
                Name = x.Name,
                Price = x.Price,
                Qty = x.Qty - x.StockAppliedQty,
                ByWeight = x.ByWeight,
                Note = x.Note,
                KitchenStatus = "YANGI"
            }).ToList();
        // Each saved line is matched with the first draft line that has the same MenuItemId, or 0
        // if none. For example, 4 applied and 1 now in the draft gives a void line of Qty 3; a
        // result of zero or less gives no line.
        var removedLines = selectedTable.Lines.Select(old => {
                var current = draftLines.FirstOrDefault(x => x.MenuItemId == old.MenuItemId);
                var removed = old.StockAppliedQty - (current?.Qty ?? 0);
                if (removed <= 0)
                    return null;
                return new OrderLine { MenuItemId = old.MenuItemId, Name = old.Name, Price = old.Price, Qty = removed, ByWeight = old.ByWeight, Note = old.Note };
            })
            .Where(x => x != null).Cast<OrderLine>().ToList();
        // This pass only checks, so a shortage stops the save before any stock moves. Items sold
        // by weight and quantity decreases are not checked, and the check only runs when
        // StockOps.IsActive is true.
        foreach (var line in draftLines)
        {
            var menu = store.Data.Menu.FirstOrDefault(x => x.Id == line.MenuItemId);
            if (menu == null)
                continue;
            var change = line.Qty - line.StockAppliedQty;
            if (StockOps.IsActive(store.Data.Settings) && !menu.SoldByWeight && change > 0 && menu.StockQty < change)
            {
                Msg.Show(menu.Name + " omborda yetarli emas.\nMavjud: " + menu.StockQty + " dona\nKerak: " + change + " dona", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        // The signed change is applied: a reduced quantity gives a negative change, so -change
        // returns stock. StockAppliedQty then equals Qty, so a later save counts only new edits.
        // KitchenStatus goes back to "YANGI" on an increase or when it is blank.
        foreach (var line in draftLines)
        {
            var menu = store.Data.Menu.FirstOrDefault(x => x.Id == line.MenuItemId);
            if (menu == null)
                continue;
            var change = line.Qty - line.StockAppliedQty;
            ApplyStockMovement(menu, -change, "Stol " + selectedTable.TableNo + " buyurtmasi");
            ApplyRecipeStock(menu, -change, "Retsept / " + menu.Name);
            if (change > 0 || string.IsNullOrWhiteSpace(line.KitchenStatus))
                line.KitchenStatus = "YANGI";
            line.StockAppliedQty = line.Qty;
        }
        // The loop above only walks draft lines, so saved lines whose menu item is missing from
        // the draft get their whole StockAppliedQty returned here.
        foreach (var oldLine in selectedTable.Lines.Where(o => draftLines.All(d => d.MenuItemId != o.MenuItemId)))
        {
            var menu = store.Data.Menu.FirstOrDefault(x => x.Id == oldLine.MenuItemId);
            if (menu != null)
            {
                ApplyStockMovement(menu, oldLine.StockAppliedQty, "Stol " + selectedTable.TableNo + " pozitsiya olib tashlandi");
                ApplyRecipeStock(menu, oldLine.StockAppliedQty, "Retsept / " + menu.Name);
            }
        }
        // New OrderLine objects are built, so the stored table does not share instances with
        // draftLines, which later orders clear and reuse.
        selectedTable.Lines = draftLines.Select(x => new OrderLine { MenuItemId = x.MenuItemId, Name = x.Name, Price = x.Price, Qty = x.Qty, ByWeight = x.ByWeight, Note = x.Note, KitchenStatus = x.KitchenStatus, StockAppliedQty = x.StockAppliedQty }).ToList();
        // A new table gets OpenedAt and joins the table list only once it has passed every check
        // above.
        if (unsavedNewTable)
        {
            selectedTable.OpenedAt = DateTime.Now;
            store.Data.Tables.Add(selectedTable);
            unsavedNewTable = false;
        }
        Audit("ORDER_SAVE", "TABLE", "Stol " + selectedTable.TableNo + "; " + selectedTable.Lines.Sum(x => x.Pieces) + " ta pozitsiya");
        // If the save fails, the selection and draft are dropped and no kitchen ticket is printed.
        if (!store.Save())
        {
            selectedTable = null;
            draftLines.Clear();
            ShowPage(TablesPage);
            RenderTables();
            return;
        }
        PrintKitchenTicket("Stol " + selectedTable.TableNo, selectedTable.Waiter, newLines, false, "");
        // The void ticket reason joins the voidReasons entry of each removed item, using "Taom
        // bekor qilindi" when an item has none.
        if (removedLines.Count > 0)
            PrintKitchenTicket("Stol " + selectedTable.TableNo, selectedTable.Waiter, removedLines, true, string.Join("; ", removedLines.Select(x => voidReasons.GetValueOrDefault(x.MenuItemId, "Taom bekor qilindi"))));
        voidReasons.Clear();
        RenderTables();
        RefreshStock();
        RefreshKitchen();
        selectedTable = null;
        // Waiters go back to the PIN screen after saving; other roles return to the tables page.
        if (store.CurrentUser?.Role == UserRole.Waiter)
        {
            ReturnWaiterToPin();
            return;
        }
        ShowPage(TablesPage);
        RenderTables();
    }

    private void CancelOrder_Click(object s, RoutedEventArgs e)
    {
        if (selectedTable == null)
        {
            Msg.Show("Avval stolni tanlang.");
            return;
        }
        if (!RequirePermission(r => r.CanCancelOrder, "buyurtmani bekor qilish"))
            return;
        // A table with any payment cannot be cancelled here; the payment has to be reversed first.
        if (selectedTable.PaidAmount > 0)
        {
            Msg.Show("Bu stol bo'yicha " + Money(selectedTable.PaidAmount) + " to'langan. Avval to'lovni Hisobotlar bo'limida bekor qiling.", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var prompt = new Dialogs.PromptDialog("Buyurtmani bekor qilish", "Bekor qilish sababini yozing:") { Owner = this };
        // Closing the prompt or leaving the reason blank stops the cancellation.
        if (prompt.ShowDialog() != true || string.IsNullOrWhiteSpace(prompt.Value))
            return;
        if (Msg.Show("Buyurtma bekor qilinsinmi? Ombordan ayrilgan qoldiq qaytariladi.", "CYLABEX", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // The total is read before the table is removed, and it is stored on the
        // CancelledOrderRecord.
        var amount = Grand(selectedTable);
        // Each line gives back exactly what it had taken from stock, which is StockAppliedQty and
        // not Qty.
        foreach (var line in selectedTable.Lines)
        {
            var menu = store.Data.Menu.FirstOrDefault(x => x.Id == line.MenuItemId);
            if (menu != null)
            {
                ApplyStockMovement(menu, line.StockAppliedQty, "Stol " + selectedTable.TableNo + " buyurtma bekor qilindi");
                ApplyRecipeStock(menu, line.StockAppliedQty, "Retsept / " + menu.Name);
            }
        }
        // The table is kept in t because selectedTable is cleared before the ticket is printed.
        var t = selectedTable;
        store.Data.CancelledOrders.Add(new CancelledOrderRecord
        {
            TableNo = t.TableNo,
            Waiter = t.Waiter,
            Amount = amount,
            Reason = prompt.Value,
            CancelledBy = store.CurrentUser?.Name ?? "-"
        });
        Audit("ORDER_CANCEL", "TABLE", "Stol " + t.TableNo + "; " + Money(amount) + "; Sabab: " + prompt.Value);
        store.Data.Tables.Remove(t);
        selectedTable = null;
        // The cancellation ticket only prints after a successful save.
        if (store.Save())
            PrintKitchenTicket("Stol " + t.TableNo, t.Waiter, t.Lines, true, prompt.Value);
        RenderTables();
        RefreshStock();
        RefreshKitchen();
        RefreshAdmin();
        ShowPage(TablesPage);
    }

    /// <summary>
    /// The mode goes into deliveryMode, which picks the rows the delivery list shows, and into
    /// orderContext, which makes SaveOrder_Click use the takeaway path. The draft and search are
    /// reset so that no table state carries over.
    /// </summary>
    private void BeginTakeawayOrDelivery(string mode)
    {
        deliveryMode = mode;
        orderContext = mode;
        selectedTable = null;
        selectedDelivery = null;
        draftLines.Clear();
        voidReasons.Clear();
        selectedCategory = "Barchasi";
        MenuSearch.Text = "";
        OrderPageTitle.Text = mode == "Saboy"
            ? "Saboy — yangi buyurtma"
            : "Dastavka — yangi buyurtma";
        OrderPageSubtitle.Text = mode == "Saboy"
            ? "Avval taomlarni tanlang. Saqlashdan keyin telefon raqami ixtiyoriy so'raladi."
            : "Avval taomlarni tanlang. Saqlashdan keyin manzil va telefon raqami so'raladi.";
        ShowPage(OrderPage);
        RenderCategories();
        RenderMenu();
        UpdateDraftTotal();
    }

    private void SaveTakeawayOrDelivery()
    {
        if (!EnsureShiftOpen())
            return;
        if (draftLines.Count == 0)
        {
            Msg.Show("Avval kamida bitta taom tanlang.", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Nothing has been taken from stock for these lines yet, so the full Qty is checked. Menu
        // items that no longer exist are skipped.
        foreach (var line in draftLines)
        {
            var menu = store.Data.Menu.FirstOrDefault(x => x.Id == line.MenuItemId);
            if (StockOps.IsActive(store.Data.Settings) && menu != null && !menu.SoldByWeight && menu.StockQty < line.Qty)
            {
                Msg.Show(menu.Name + " omborda yetarli emas.\nMavjud: " + menu.StockQty + " dona\nKerak: " + line.Qty + " dona", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        var isDelivery = orderContext == "Dastavka";
        var dlg = new DeliveryInfoDialog(store.Data, isDelivery, store.Data.Settings.DefaultDeliveryFee) { Owner = this };
        // When the dialog is cancelled, a "Dastavka" order stops, while a "Saboy" order goes on
        // with placeholder info and a fee of 0.
        var info = dlg.ShowDialog() == true ? dlg.Result : null;
        if (info == null && isDelivery)
            return;
        info ??= new DeliveryInfo("", "", "Olib ketadi", "", 0);
        var now = DateTime.Now;
        // Ids are the largest existing Id plus one, or 1 for an empty list; existing ids 3 and 7
        // give 8.
        var id = store.Data.Deliveries.Count == 0 ? 1 : store.Data.Deliveries.Max(x => x.Id) + 1;
        // With no name, Customer becomes, for example, "Dastavka #8". StockAppliedQty is set to
        // Qty because the whole quantity is taken from stock just below.
        var order = new DeliveryOrder
        {
            Id = id,
            Type = orderContext,
            Customer = string.IsNullOrWhiteSpace(info.Name) ? orderContext + " #" + id : info.Name,
            Phone = info.Phone,
            Address = info.Address,
            Note = info.Note,
            DeliveryFee = info.Fee,
            CreatedAt = now,
            Lines = draftLines.Select(x => new OrderLine { MenuItemId = x.MenuItemId, Name = x.Name, Price = x.Price, Qty = x.Qty, ByWeight = x.ByWeight, Note = x.Note, KitchenStatus = "YANGI", StockAppliedQty = x.Qty }).ToList(),
            Status = "Yangi"
        };
        CustomerBook.Remember(store.Data, info.Phone, info.Name, info.Address, now);
        foreach (var line in order.Lines)
        {
            var menu = store.Data.Menu.FirstOrDefault(x => x.Id == line.MenuItemId);
            if (menu != null)
            {
                ApplyStockMovement(menu, -line.Qty, orderContext + " #" + id + " buyurtmasi");
                ApplyRecipeStock(menu, -line.Qty, "Retsept / " + menu.Name);
            }
        }
        store.Data.Deliveries.Add(order);
        Audit("ORDER_SAVE", orderContext.ToUpperInvariant(), "#" + id + "; " + order.Lines.Sum(x => x.Pieces) + " ta; " + Money(order.Total));
        // On a failed save the draft is cleared and the delivery page is shown without printing.
        if (!store.Save())
        {
            draftLines.Clear();
            ShowPage(DeliveryPage);
            RefreshDelivery();
            return;
        }
        // The order type takes the waiter slot of the kitchen ticket.
        PrintKitchenTicket(order.Type == "Saboy" ? "Saboy #" + order.Id : "Dastavka #" + order.Id, order.Type, order.Lines, false, "");
        draftLines.Clear();
        DeliveryTitle.Text = orderContext == "Saboy" ? "Saboy" : "Dastavka / Yetkazib berish";
        RefreshDelivery();
        RefreshStock();
        RefreshKitchen();
        RefreshCashier();
        if (store.CurrentUser?.Role == UserRole.Waiter)
        {
            ReturnWaiterToPin();
            return;
        }
        ShowPage(DeliveryPage);
    }

    private void NewDelivery_Click(object s, RoutedEventArgs e)
    {
        BeginTakeawayOrDelivery(deliveryMode);
    }

    private DeliveryOrder? SelectedDeliveryOrder()
    {
        return (DeliveryList.SelectedItem as DeliveryRow)?.Order;
    }

    private void DeliveryDone_Click(object s, RoutedEventArgs e)
    {
        var d = SelectedDeliveryOrder();
        if (d == null)
        {
            Msg.Show("Buyurtmani tanlang.");
            return;
        }
        // Only orders that IsDeliveryOpen accepts can be marked "Yetkazildi"; the result of the
        // save is not checked.
        if (!IsDeliveryOpen(d))
        {
            Msg.Show("Bu buyurtma allaqachon yopilgan (" + d.Status + ").");
            return;
        }
        d.Status = "Yetkazildi";
        Audit("DELIVERY_DONE", d.Type.ToUpperInvariant(), "#" + d.Id);
        store.Save();
        RefreshDelivery();
        RefreshCashier();
        RefreshKitchen();
    }

    private void DeliveryCancel_Click(object s, RoutedEventArgs e)
    {
        var d = SelectedDeliveryOrder();
        if (d == null)
        {
            Msg.Show("Buyurtmani tanlang.");
            return;
        }
        // A closed order with status "To'landi" gets a message pointing to the reports section;
        // other closed statuses only show the status.
        if (!IsDeliveryOpen(d))
        {
            Msg.Show(d.Status == "To'landi"
                ? "To'langan buyurtmani bekor qilish uchun avval to'lovni Hisobotlar bo'limida bekor qiling."
                : "Bu buyurtma allaqachon yopilgan (" + d.Status + ").");
            return;
        }
        if (!RequirePermission(r => r.CanCancelOrder, "buyurtmani bekor qilish"))
            return;
        var prompt = new PromptDialog("Buyurtmani bekor qilish", "Sabab:") { Owner = this };
        if (prompt.ShowDialog() != true || string.IsNullOrWhiteSpace(prompt.Value))
            return;
        // Stock is returned and StockAppliedQty is zeroed, so the lines record nothing still taken
        // from stock after the cancellation.
        foreach (var line in d.Lines)
        {
            var menu = store.Data.Menu.FirstOrDefault(x => x.Id == line.MenuItemId);
            if (menu != null)
            {
                ApplyStockMovement(menu, line.StockAppliedQty, d.Type + " #" + d.Id + " bekor qilindi");
                ApplyRecipeStock(menu, line.StockAppliedQty, "Retsept / " + menu.Name);
            }
            line.StockAppliedQty = 0;
        }
        d.Status = "Bekor qilindi";
        Audit("ORDER_CANCEL", d.Type.ToUpperInvariant(), "#" + d.Id + "; " + prompt.Value);
        if (store.Save())
            PrintKitchenTicket(d.Type + " #" + d.Id, d.Type, d.Lines, true, prompt.Value);
        RefreshDelivery();
        RefreshCashier();
        RefreshKitchen();
        RefreshStock();
    }

    /// <summary>
    /// The list is rebuilt newest first for the current deliveryMode, and the previous selection is
    /// found again by Id. If that order is no longer shown, nothing is selected.
    /// </summary>
    private void RefreshDelivery()
    {
        var selectedId = SelectedDeliveryOrder()?.Id;
        var now = DateTime.Now;
        var rows = store.Data.Deliveries.Where(x => x.Type == deliveryMode).OrderByDescending(x => x.Id).Select(d => new DeliveryRow(d, now, store.Data.Settings)).ToList();
        DeliveryList.ItemsSource = rows;
        DeliveryList.SelectedItem = rows.FirstOrDefault(r => r.Id == selectedId);
    }

    private void DeliveryEdit_Click(object s, RoutedEventArgs e)
    {
        var d = SelectedDeliveryOrder();
        if (d == null)
        {
            Msg.Show("Buyurtmani tanlang.");
            return;
        }
        // These three statuses block editing. Only the contact details, note and fee change; the
        // order lines and stock stay as they are.
        if (d.Status == "To'landi" || d.Status == "Yopildi" || d.Status == "Bekor qilindi")
        {
            Msg.Show("To'langan yoki bekor qilingan buyurtmani o'zgartirib bo'lmaydi.", "CYLABEX");
            return;
        }
        var dlg = new DeliveryInfoDialog(store.Data, d.Type == "Dastavka", store.Data.Settings.DefaultDeliveryFee, d) { Owner = this };
        var info = dlg.ShowDialog() == true ? dlg.Result : null;
        if (info == null)
            return;
        d.Phone = info.Phone;
        d.Address = info.Address;
        d.Note = info.Note;
        d.DeliveryFee = info.Fee;
        d.Customer = string.IsNullOrWhiteSpace(info.Name) ? d.Type + " #" + d.Id : info.Name;
        CustomerBook.Remember(store.Data, info.Phone, info.Name, info.Address, DateTime.Now);
        Audit("ORDER_EDIT", d.Type.ToUpperInvariant(), "#" + d.Id + "; " + info.Phone + "; " + info.Address + "; yetkazish " + Money(info.Fee));
        store.Save();
        RefreshDelivery();
        RefreshCashier();
    }

    private void DeliveryCourierSlip_Click(object s, RoutedEventArgs e)
    {
        var d = SelectedDeliveryOrder();
        if (d == null)
        {
            Msg.Show("Buyurtmani tanlang.");
            return;
        }
        // The courier slip goes to the cashier printer, so a missing printer setting stops it
        // early. One copy is printed in the background, with the failure message naming the order.
        if (string.IsNullOrWhiteSpace(store.Data.Settings.CashierPrinter))
        {
            Msg.Show("Kassa printeri tanlanmagan (Sozlamalar → Printerlar).", "CYLABEX");
            return;
        }
        PrintInBackground("Cashier", ReceiptFormatter.CourierSlip(store.Data.Settings, d, DateTime.Now), 1, "Kuryer cheki chiqmadi (" + d.Type + " #" + d.Id + ").");
    }

    private void RefreshHallFilter()
    {
        if (HallFilterInput == null)
            return;
        var selected = (HallFilterInput.SelectedItem as HallDefinition)?.Id;
        // ItemsSource is cleared before the new list is set. The extra entry with Id 0 is the
        // all-halls choice, and it is also the fallback when the previous hall is no longer
        // active.
        HallFilterInput.ItemsSource = null;
        var all = new HallDefinition { Id = 0, Name = LocalizationService.T("Barcha zallar"), Active = true };
        var list = new List<HallDefinition> { all };
        list.AddRange(store.Data.Halls.Where(h => h.Active));
        HallFilterInput.ItemsSource = list;
        HallFilterInput.SelectedItem = list.FirstOrDefault(x => x.Id == (selected ?? 0)) ?? all;
    }

    private void HallFilterInput_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Setting the items in RefreshHallFilter also raises this event; IsLoaded keeps it from
        // rendering tables before the window is loaded.
        if (IsLoaded)
            RenderTables();
    }

    private void TableFilterAll_Click(object sender, RoutedEventArgs e)
    {
        // Each filter button sets tableViewFilter, refreshes the button states, and then renders
        // the tables with the new filter.
        tableViewFilter = TableViewFilter.All;
        UpdateTableFilterButtons();
        RenderTables();
    }

    private void TableFilterActive_Click(object sender, RoutedEventArgs e)
    {
        tableViewFilter = TableViewFilter.Active;
        UpdateTableFilterButtons();
        RenderTables();
    }

    private void TableFilterMine_Click(object sender, RoutedEventArgs e)
    {
        tableViewFilter = TableViewFilter.Mine;
        UpdateTableFilterButtons();
        RenderTables();
    }
}
