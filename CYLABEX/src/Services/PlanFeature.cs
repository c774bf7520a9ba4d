/*
 * Lists nine plan features, from Kitchen through Loyalty.
 */
namespace CYLABEX.Services;

public enum PlanFeature
{
    Kitchen,
    Stock,
    CustomerDebts,
    TelegramReports,
    WaiterApp,
    QrMenu,
    TelegramOrders,
    Delivery,
    Loyalty
}
