namespace CYLABEX.Services;

using CYLABEX.Models;

/// <summary>
/// Smena hisoboti (yopilishda): savdo jami, turlar bo'yicha,
/// bekor qilingan, o'rtacha chek, kassaga kirim/chiqim, kutilgan naqd.
/// </summary>
public sealed record ShiftReportData(
    ShiftState Shift, DateTime End, decimal Total, int Orders, int Receipts,
    decimal Service, decimal AverageCheck,
    IReadOnlyList<(string Type, decimal Sum)> ByType,
    decimal CashIn, decimal CashOut, int CancelledCount, decimal CancelledSum,
    decimal ExpectedCash, decimal Discounts, decimal DeliveryFees);
