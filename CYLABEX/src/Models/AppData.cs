using System.Collections.Generic;

namespace CYLABEX.Models;

/// <summary>
/// The whole restaurant state: stored as one JSON document in SQLite and sent whole over the LAN
/// API, so the property names are the JSON names.
/// </summary>
public sealed class AppData
{
    /// <summary>Bumped by the repository on every save; a client saves against it.</summary>
    public long Revision { get; set; }
    /// <summary>0 = written before versioning; DataMigrator brings it up to the current version.</summary>
    public int DataVersion { get; set; }
    public AppSettings Settings { get; set; } = new();
    public ShiftState Shift { get; set; } = new();

    public List<PosUser> Users { get; set; } = new();
    public List<RoleProfile> Roles { get; set; } = new();
    public List<HallDefinition> Halls { get; set; } = new();
    public List<TableDefinition> TableDefinitions { get; set; } = new();
    public List<MenuCategory> Categories { get; set; } = new();
    public List<MenuItem> Menu { get; set; } = new();
    public List<UnitDefinition> Units { get; set; } = new();
    public List<IngredientCategory> IngredientCategories { get; set; } = new();
    public List<Ingredient> Ingredients { get; set; } = new();
    public List<RecipeDefinition> Recipes { get; set; } = new();
    public List<PaymentTypeDefinition> PaymentTypes { get; set; } = new();
    public List<CustomerProfile> Customers { get; set; } = new();
    public List<CourierProfile> Couriers { get; set; } = new();

    public List<TableOrder> Tables { get; set; } = new();
    public List<DeliveryOrder> Deliveries { get; set; } = new();
    public List<Reservation> Reservations { get; set; } = new();
    public List<QrCall> QrCalls { get; set; } = new();
    /// <summary>Id of the last QR-menu guest event already taken in.</summary>
    public long QrLastEventId { get; set; }

    public List<PaymentRecord> Payments { get; set; } = new();
    /// <summary>Last receipt number handed out; see OrderMath.NextReceiptNo.</summary>
    public int ReceiptSequence { get; set; }
    public List<DebtPayment> DebtPayments { get; set; } = new();
    public List<CashMovement> CashMovements { get; set; } = new();
    public List<CancelledOrderRecord> CancelledOrders { get; set; } = new();
    public List<PurchaseRecord> Purchases { get; set; } = new();
    public List<StockMovement> StockMovements { get; set; } = new();
    public List<IngredientStockMovement> IngredientStockMovements { get; set; } = new();
    public List<AuditRecord> AuditLog { get; set; } = new();
}
