/*
 * Enums for order steps from Idle to Confirm and urgency levels.
 */
namespace CYLABEX.Services;

public enum OrderStep
{
    Idle,
    Name,
    Phone,
    Location,
    Landmark,
    Payment,
    Confirm
}

public enum DeliveryUrgency
{
    None,
    Normal,
    Warn,
    Late
}
