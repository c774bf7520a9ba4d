using System.Windows.Media;
using CYLABEX.Models;
using CYLABEX.Services;

namespace CYLABEX;

// Rows of the main window's lists. The lists have no column layout, so each row's ToString is
// the line the list shows.

/// <summary>One takeaway/delivery order in DeliveryList.</summary>
public sealed class DeliveryRow
{
    public DeliveryRow(DeliveryOrder order, DateTime now, AppSettings settings)
    {
        Order = order;
        Id = order.Id;
        Number = $"{LocalizationService.T(order.Type)} #{order.Id}";
        // A placeholder name ("Saboy #5") says nothing the number does not already say.
        Customer = order.Customer.StartsWith(order.Type + " #", StringComparison.Ordinal) ? "" : order.Customer;
        Phone = order.Phone;
        Address = order.Address;
        Total = $"{OrderMath.Payable(order):N0} {LocalizationService.T("so'm")}";
        Status = LocalizationService.T(order.Status);
        Courier = string.IsNullOrWhiteSpace(order.CourierName) ? "" : $"{order.CourierName} ({order.CourierState})";
        Elapsed = DeliveryTiming.ElapsedText(order, now);
        Urgency = DeliveryTiming.Urgency(order, now, settings);
    }

    public DeliveryOrder Order { get; set; }
    public int Id { get; set; }
    public string Number { get; set; }
    public string Customer { get; set; }
    public string Phone { get; set; }
    public string Address { get; set; }
    public string Total { get; set; }
    public string Status { get; set; }
    public string Courier { get; set; }
    public string Elapsed { get; set; }
    public DeliveryUrgency Urgency { get; set; }

    public override string ToString()
    {
        var mark = Urgency switch { DeliveryUrgency.Late => "‼ ", DeliveryUrgency.Warn => "! ", _ => "" };
        var parts = new[] { Number, Customer, Phone, Address, Total, Status, Courier, Elapsed };
        return mark + string.Join("  •  ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
    }
}

/// <summary>One pending order line in KitchenList.</summary>
public sealed class KitchenRow
{
    /// <summary>"Table" or "Delivery"; with SourceId and MenuItemId it finds the line again.</summary>
    public string SourceKind { get; set; } = "";
    public int SourceId { get; set; }
    public int MenuItemId { get; set; }
    public string Table { get; set; } = "";
    public string Item { get; set; } = "";
    public string Qty { get; set; } = "";
    public string Waiter { get; set; } = "";
    public string Status { get; set; } = "";
    public Brush StatusBackground { get; set; }
    public Brush StatusForeground { get; set; }

    public override string ToString() => $"{Table}  •  {Item}  ×{Qty}  •  {Waiter}  —  {Status}";
}

/// <summary>One dish or ingredient stock movement in StockMovementList.</summary>
public sealed class StockMovementRow
{
    /// <summary>The real time, for sorting across days; Time shows only HH:mm.</summary>
    public DateTime RawTime { get; set; }
    public string Time { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string Delta { get; set; } = "";
    public string AfterQty { get; set; } = "";
    public string Reason { get; set; } = "";

    public override string ToString() => $"{Time}  {ItemName}  {Delta}  → {AfterQty}  •  {Reason}";
}
