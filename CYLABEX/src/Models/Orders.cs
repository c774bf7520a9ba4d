using System;
using System.Collections.Generic;
using System.Linq;
using CYLABEX.Services;

namespace CYLABEX.Models;

/// <summary>
/// One line of a table, takeaway/delivery or payment order.
/// </summary>
public sealed class OrderLine
{
    public int MenuItemId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Price of one piece, or of one kilogram when ByWeight.</summary>
    public decimal Price { get; set; }
    /// <summary>Pieces, or grams when ByWeight.</summary>
    public int Qty { get; set; }
    public bool ByWeight { get; set; }
    public string Note { get; set; } = "";
    /// <summary>"YANGI" (new) until the kitchen takes the line; DataMigrator fills a blank one the same way.</summary>
    public string KitchenStatus { get; set; } = "YANGI";
    /// <summary>Quantity already taken off stock for this line, so an edit moves stock by the difference only.</summary>
    public int StockAppliedQty { get; set; }

    /// <summary>Line amount in whole so'm; a weighed line is price per kg × grams / 1000.</summary>
    public decimal Sum => ByWeight
        ? Math.Round(Price * Qty / 1000m, 0, MidpointRounding.AwayFromZero)
        : Price * Qty;

    /// <summary>Number of items: a weighed line counts as one.</summary>
    public int Pieces => ByWeight ? 1 : Qty;

    public string QtyText => ByWeight ? WeightInput.FormatKg(Qty) : Qty.ToString();
}

/// <summary>
/// Order on a table (AppData.Tables); it stays in the list, closed, after payment.
/// </summary>
public sealed class TableOrder
{
    public int TableNo { get; set; }
    public string Waiter { get; set; } = "";
    public DateTime OpenedAt { get; set; } = DateTime.Now;
    public bool IsOpen { get; set; } = true;
    public List<OrderLine> Lines { get; set; } = new();
    public decimal PaidAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public string DiscountReason { get; set; } = "";
    /// <summary>Phone of the loyalty customer the bonus goes to.</summary>
    public string LoyaltyPhone { get; set; } = "";

    public decimal Subtotal => Lines.Sum(l => l.Sum);
}

/// <summary>
/// Takeaway ("Saboy") or delivery ("Dastavka") order (AppData.Deliveries).
/// </summary>
public sealed class DeliveryOrder
{
    public int Id { get; set; }
    /// <summary>"Saboy" or "Dastavka".</summary>
    public string Type { get; set; } = "";
    public string Customer { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address { get; set; } = "";
    public string Note { get; set; } = "";
    public List<OrderLine> Lines { get; set; } = new();
    /// <summary>"Yangi" when taken; later "Yetkazildi", "To'landi", "Yopildi" or "Bekor qilindi".</summary>
    public string Status { get; set; } = "Yangi";
    public decimal DeliveryFee { get; set; }
    public decimal DiscountAmount { get; set; }
    public string DiscountReason { get; set; } = "";
    /// <summary>Null for orders saved before the time was recorded; those are never rated late.</summary>
    public DateTime? CreatedAt { get; set; }
    /// <summary>Courier bridge state: "assigned", "accepted", "on_the_way", "delivered" or "closed".</summary>
    public string CourierState { get; set; } = "";
    public string CourierName { get; set; } = "";
    /// <summary>Telegram chat of an order-bot customer; 0 for orders taken at the till.</summary>
    public long TelegramChatId { get; set; }

    /// <summary>Sum of the lines, before discount and delivery fee.</summary>
    public decimal Total => Lines.Sum(l => l.Sum);
}

/// <summary>
/// One receipt: a payment, a refund (RefundOf set) or a debt sale (AppData.Payments).
/// </summary>
public sealed class PaymentRecord
{
    public string ReceiptNo { get; set; } = "";
    public DateTime Time { get; set; } = DateTime.Now;
    /// <summary>Payment type name, e.g. "Naqd", "Karta" or "Nasiya" (debt).</summary>
    public string Type { get; set; } = "";
    public decimal Amount { get; set; }
    public decimal CashAmount { get; set; }
    public decimal CardAmount { get; set; }
    public decimal ServiceAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal DeliveryFee { get; set; }
    public decimal VatAmount { get; set; }
    public string Reference { get; set; } = "";
    public string Cashier { get; set; } = "";
    public string Waiter { get; set; } = "";
    /// <summary>"Table", "Saboy" or "Dastavka"; DataMigrator fills a blank one from TableNo.</summary>
    public string SourceType { get; set; } = "";
    public int? TableNo { get; set; }
    public int? DeliveryId { get; set; }
    public string Customer { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address { get; set; } = "";
    public List<OrderLine> Lines { get; set; } = new();
    public decimal BonusEarned { get; set; }
    /// <summary>Receipt number of the payment this one refunds; blank for a sale.</summary>
    public string RefundOf { get; set; } = "";
    public string ReceiptText { get; set; } = "";
    public string FiscalSign { get; set; } = "";
    public bool Cancelled { get; set; }
    public string CancelReason { get; set; } = "";
    public string CancelledBy { get; set; } = "";
    public DateTime? CancelledAt { get; set; }
}

/// <summary>
/// The cash-register shift (AppData.Shift); a closed one keeps its last figures.
/// </summary>
public sealed class ShiftState
{
    public bool IsOpen { get; set; }
    public int Number { get; set; }
    public DateTime OpenedAt { get; set; }
    public DateTime? ClosedAt { get; set; }
    public string Cashier { get; set; } = "";
    public decimal OpeningCash { get; set; }
    public decimal ExpectedCash { get; set; }
    public decimal ClosingCash { get; set; }
    public decimal Difference { get; set; }
}

/// <summary>
/// Table booking (AppData.Reservations).
/// </summary>
public sealed class Reservation
{
    public int Id { get; set; }
    public int TableNo { get; set; }
    public DateTime Time { get; set; }
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public int Guests { get; set; }
    public string Note { get; set; } = "";
    public string CreatedBy { get; set; } = "";
    /// <summary>ReservationBook.Active ("Faol"), Arrived ("Keldi") or Cancelled ("Bekor").</summary>
    public string Status { get; set; } = ReservationBook.Active;
}

/// <summary>
/// Waiter call or bill request sent from the QR menu (AppData.QrCalls).
/// </summary>
public sealed class QrCall
{
    public long Id { get; set; }
    public int TableNo { get; set; }
    public string Type { get; set; } = "";
    public DateTime Time { get; set; }
    public string Text { get; set; } = "";
    /// <summary>Set when staff clicks the call in the strip under the header; it then leaves the strip.</summary>
    public bool Handled { get; set; }
}

/// <summary>
/// Kitchen ticket for a table order placed from the QR menu.
/// </summary>
public sealed class QrKitchenTicket
{
    public int TableNo { get; set; }
    public List<OrderLine> Lines { get; set; } = new();
}

/// <summary>
/// Customer data entered for a takeaway or delivery order (DeliveryInfoDialog).
/// </summary>
public sealed record DeliveryInfo(string Name, string Phone, string Address, string Note, decimal Fee);

/// <summary>
/// Loyalty / delivery customer card, keyed by phone (AppData.Customers).
/// </summary>
public sealed class CustomerProfile
{
    public int Id { get; set; }
    public string Phone { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Bonus { get; set; }
    public decimal DiscountPercent { get; set; }
    /// <summary>Delivery addresses, most recent first.</summary>
    public List<string> Addresses { get; set; } = new();
    public DateTime? LastOrderAt { get; set; }
}

/// <summary>
/// Courier (AppData.Couriers); a courier phone pairs with a one-time code.
/// </summary>
public sealed class CourierProfile
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public bool Active { get; set; } = true;
    /// <summary>Hash of the current pairing code; blank when none is pending.</summary>
    public string PairCodeHash { get; set; } = "";
    public DateTime? PairCodeExpiresUtc { get; set; }
    public string PairedDevice { get; set; } = "";
    public DateTime? PairedAt { get; set; }
}

/// <summary>
/// One Telegram order-bot chat: the cart and the checkout in progress.
/// </summary>
public sealed class BotSession
{
    public long ChatId { get; set; }
    /// <summary>Menu item id → quantity.</summary>
    public Dictionary<int, int> Cart { get; set; } = new();
    public OrderStep Step { get; set; } = OrderStep.Idle;
    /// <summary>Name and phone survive ResetCheckout and are offered again at the next checkout.</summary>
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public string Landmark { get; set; } = "";
    public string Address { get; set; } = "";
    /// <summary>"Naqd" or "Karta".</summary>
    public string Payment { get; set; } = "";
    public string Comment { get; set; } = "";
    /// <summary>Last activity; OrderBotEngine.PruneSessions drops sessions idle for too long.</summary>
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Ends the checkout in progress: back to Idle with no address, payment or comment. The cart
    /// is kept, and so are name and phone.
    /// </summary>
    public void ResetCheckout()
    {
        Step = OrderStep.Idle;
        Latitude = null;
        Longitude = null;
        Landmark = "";
        Address = "";
        Payment = "";
        Comment = "";
    }
}

/// <summary>
/// Outcome of IOrderBotBackend.PlaceOrder: OrderId on success, Error otherwise.
/// </summary>
public sealed class PlaceOrderResult
{
    public int? OrderId { get; set; }
    public decimal Total { get; set; }
    public string? Error { get; set; }
}
