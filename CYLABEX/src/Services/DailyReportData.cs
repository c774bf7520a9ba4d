/*
 * Immutable daily sales summary: totals, receipts, average check, type, channel and top-item
 * breakdowns, discounts, delivery fees, cancellations and cash movements.
 */
namespace CYLABEX.Services;

/// <summary>
/// Generated record equality compares the three lists by reference, not by their contents.
/// </summary>
public sealed record DailyReportData(
    DateTime Day, DateTime From, DateTime To,
    decimal Total, int Receipts, decimal AverageCheck,
    IReadOnlyList<(string Type, decimal Sum)> ByType,
    IReadOnlyList<(string Channel, int Cnt, decimal Sum)> ByChannel,
    decimal Discounts, decimal DeliveryFees,
    int CancelledCount, decimal CancelledSum,
    IReadOnlyList<(string Name, int Qty, decimal Sum)> TopItems,
    decimal CashIn, decimal CashOut);
