/*
 * Holds one incoming bot update as an immutable record, with chat and sender always set and text,
 * contact, location, callback or web-app fields optional.
 */
namespace CYLABEX.Services
{
    public sealed record BotIncoming(
        long UpdateId,
        long ChatId,
        string ChatType,
        long FromUserId,
        string FirstName,
        string? Text = null,
        string? ContactPhone = null,
        double? Latitude = null,
        double? Longitude = null,
        string? CallbackId = null,
        string? CallbackData = null,
        int? MessageId = null,
        string? WebAppData = null) {
        /// <summary>
        /// Only a non-null CallbackId marks a button press, even when CallbackData is null.
        /// </summary>
        public bool IsCallback => CallbackId is not null;
    }
}
