/*
 * Declares a backend that loads AppData and places an order from a BotSession.
 */
using CYLABEX.Models;

namespace CYLABEX.Services;

public interface IOrderBotBackend
{
    AppData Load();
    PlaceOrderResult PlaceOrder(BotSession session, DateTime now);
}
