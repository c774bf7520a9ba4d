using System;

namespace CYLABEX.Models;

// Append-only journal entries; those with a Time are stamped when created.

/// <summary>
/// Audit log entry (AppData.AuditLog).
/// </summary>
public sealed class AuditRecord
{
    public DateTime Time { get; set; } = DateTime.Now;
    public string User { get; set; } = "";
    public string Action { get; set; } = "";
    public string Entity { get; set; } = "";
    public string Detail { get; set; } = "";
}

/// <summary>
/// Cash put into ("KIRIM") or taken out of ("CHIQIM") the till (AppData.CashMovements).
/// </summary>
public sealed class CashMovement
{
    public DateTime Time { get; set; } = DateTime.Now;
    public string Type { get; set; } = "";
    public decimal Amount { get; set; }
    public string Reason { get; set; } = "";
    public string User { get; set; } = "";
    public int ShiftNumber { get; set; }
}

/// <summary>
/// Repayment of a customer's debt ("Nasiya") (AppData.DebtPayments).
/// </summary>
public sealed class DebtPayment
{
    public string Phone { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Amount { get; set; }
    /// <summary>Payment type the debt was repaid with.</summary>
    public string Type { get; set; } = "";
    public string Cashier { get; set; } = "";
}

/// <summary>
/// Table order cancelled before payment (AppData.CancelledOrders).
/// </summary>
public sealed class CancelledOrderRecord
{
    public DateTime Time { get; set; } = DateTime.Now;
    public int TableNo { get; set; }
    public string Waiter { get; set; } = "";
    public decimal Amount { get; set; }
    public string Reason { get; set; } = "";
    public string CancelledBy { get; set; } = "";
}

/// <summary>
/// Ingredient bought from a supplier (AppData.Purchases).
/// </summary>
public sealed class PurchaseRecord
{
    public string Supplier { get; set; } = "";
    public int IngredientId { get; set; }
    public string IngredientName { get; set; } = "";
    public decimal Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Total { get; set; }
    public string User { get; set; } = "";
}

/// <summary>
/// Change of a menu item's stock count (AppData.StockMovements).
/// </summary>
public sealed class StockMovement
{
    public DateTime Time { get; set; } = DateTime.Now;
    public int MenuItemId { get; set; }
    public string ItemName { get; set; } = "";
    public int BeforeQty { get; set; }
    public int Delta { get; set; }
    public int AfterQty { get; set; }
    public string Reason { get; set; } = "";
    public string User { get; set; } = "";
}

/// <summary>
/// Change of an ingredient's stock (AppData.IngredientStockMovements).
/// </summary>
public sealed class IngredientStockMovement
{
    public DateTime Time { get; set; } = DateTime.Now;
    public int IngredientId { get; set; }
    public string IngredientName { get; set; } = "";
    public decimal BeforeQty { get; set; }
    public decimal Delta { get; set; }
    public decimal AfterQty { get; set; }
    /// <summary>Unit symbol, e.g. "kg".</summary>
    public string Unit { get; set; } = "";
    public string Reason { get; set; } = "";
    public string User { get; set; } = "";
}
