/*
 * Turns a delivery order's status text and courier state into a numeric stage, and builds the
 * customer's HTML-formatted Telegram message for a change between two stages. Stage looks at
 * cancellation first, then at finished statuses, then at the courier state. Message takes old and
 * new values from Stage and returns null whenever nothing should be sent. Names and phone numbers
 * are passed through TelegramMessages.Escape before they go into the text.
 */
using System.Text;
using CYLABEX.Models;

namespace CYLABEX.Services;

/// <summary>
/// Yetkazib berish buyurtmasi holatini bosqichga va mijozga yuboriladigan
/// Telegram xabar matniga o'giradi.
/// </summary>
public static class OrderBotStatus
{
    /// <summary>
    /// Stages rise as the order moves forward, so Message can read a plain numeric comparison as
    /// forward or backward movement; Cancelled is -1, below every other stage.
    /// </summary>
    public const int Cancelled = -1;
    public const int New = 0;
    public const int CourierAssigned = 1;
    public const int CourierAccepted = 2;
    public const int OnTheWay = 3;
    public const int Delivered = 4;

    public static int Stage(DeliveryOrder d)
    {
        // Cancellation is checked first, so a cancelled order whose courier state is "delivered"
        // still counts as Cancelled. Only this comparison ignores case; the other status matches
        // are exact.
        if (string.Equals(d.Status, "Bekor qilindi", StringComparison.OrdinalIgnoreCase))
        {
            return Cancelled;
        }
        if (d.Status is "Yetkazildi" or "To'landi" or "Yopildi"
            || d.CourierState is "delivered" or "closed")
        {
            return Delivered;
        }
        // A null or unrecognised courier state falls through to New.
        return d.CourierState switch
        {
            "on_the_way" => OnTheWay,
            "accepted" => CourierAccepted,
            "assigned" => CourierAssigned,
            _ => New
        };
    }

    /// <summary>
    /// Status o'zgarganda yuboriladigan mijoz xabari. Faqat qadam oldinga
    /// siljiganda (va bekorlashda) — orqaga sakrashni xabar qilmaymiz.
    /// </summary>
    public static string? Message(DeliveryOrder d, int oldStage, int newStage, string? restaurantPhone)
    {
        if (newStage == oldStage)
        {
            return null;
        }

        // The cancel message is sent from any earlier stage, Delivered included, and it comes
        // before the backward-move check below.
        if (newStage == Cancelled)
        {
            var sbCancel = new StringBuilder();
            sbCancel.Append($"❌ <b>Buyurtma #{d.Id} bekor qilindi.</b>");
            if (!string.IsNullOrWhiteSpace(restaurantPhone))
            {
                sbCancel.Append("\nSavollar bo'lsa: 📞 ").Append(TelegramMessages.Escape(restaurantPhone));
            }
            return sbCancel.ToString();
        }

        // For example, going from OnTheWay (3) back to CourierAccepted (2) gives null, and so does
        // any move out of Cancelled.
        if (oldStage == Cancelled || newStage < oldStage)
        {
            return null;
        }

        // The Assigned/Accepted message is sent only when the old stage was New. Going from
        // CourierAssigned (1) to CourierAccepted (2) reaches the default arm and returns null.
        // Delivered and OnTheWay messages are sent from any lower stage.
        return newStage switch
        {
            Delivered => $"✅ <b>Buyurtma #{d.Id} yetkazildi!</b>\nYoqimli ishtaha! 😋 Bizni tanlaganingiz uchun rahmat.",
            OnTheWay => $"🛵 <b>Buyurtma #{d.Id} yo'lda!</b>"
                        + (string.IsNullOrWhiteSpace(d.CourierName) ? "" : "\nKuryer: " + TelegramMessages.Escape(d.CourierName))
                        + "\nTez orada yetib boradi.",
            CourierAssigned or CourierAccepted when oldStage < CourierAssigned =>
                $"👨\u200D🍳 <b>Buyurtma #{d.Id} tayyorlanmoqda.</b>\nKuryer biriktirildi.",
            _ => null
        };
    }
}
