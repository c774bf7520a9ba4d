/*
 * Builds a new merged order from two table orders without changing either one. The target's lines
 * are copied first. Each source line is then folded into a matching copy or appended as its own
 * copy. Header fields come from the target, and paid and discount amounts are added together.
 */
namespace CYLABEX.Services;

using CYLABEX.Models;

/// <summary>
/// Stollarni birlashtirish: <b>asosiy</b> stol qoladi, <b>qo'shiluvchi</b> stol
/// buyurtmalari asosiyga o'tadi. Bir xil taom (narx ham teng bo'lsa) miqdori qo'shiladi,
/// boshqasi yangi qator bo'lib qo'shiladi.
/// </summary>
public static class TableMerge
{
    /// <summary>Ikki stolni bitta <see cref="TableOrder"/>ga birlashtiradi (yangi nusxa)</summary>
    public static TableOrder Merge(TableOrder target, TableOrder source)
    {
        var lines = target.Lines.Select(Copy).ToList();
        foreach (var add in source.Lines)
        {
            // Lines match only when item, weighing mode, note and price are all equal, so the same
            // dish at a different price stays a separate line.
            var existing = lines.FirstOrDefault(l =>
                l.MenuItemId == add.MenuItemId && l.ByWeight == add.ByWeight
                && l.Note == add.Note && l.Price == add.Price);
            if (existing == null)
                lines.Add(Copy(add));
            else
            {
                existing.Qty += add.Qty;
                // The applied-stock counter is summed along with the quantity, so the merged line
                // carries what both tables already applied.
                existing.StockAppliedQty += add.StockAppliedQty;
            }
        }

        // The order is always reopened. Blank discount reasons are dropped before joining. The
        // source's loyalty phone is used only when the target's is blank.
        return new TableOrder
        {
            TableNo = target.TableNo,
            Waiter = target.Waiter,
            OpenedAt = target.OpenedAt,
            IsOpen = true,
            Lines = lines,
            PaidAmount = target.PaidAmount + source.PaidAmount,
            DiscountAmount = target.DiscountAmount + source.DiscountAmount,
            DiscountReason = string.Join("; ", new[] { target.DiscountReason, source.DiscountReason }
                .Where(r => !string.IsNullOrWhiteSpace(r))),
            LoyaltyPhone = string.IsNullOrWhiteSpace(target.LoyaltyPhone) ? source.LoyaltyPhone : target.LoyaltyPhone
        };
    }

    /// <summary>
    /// Only the listed fields are carried over to the new line.
    /// </summary>
    private static OrderLine Copy(OrderLine l) => new()
    {
        MenuItemId = l.MenuItemId, Name = l.Name, Price = l.Price, Qty = l.Qty,
        ByWeight = l.ByWeight, Note = l.Note,
        KitchenStatus = l.KitchenStatus, StockAppliedQty = l.StockAppliedQty
    };
}
