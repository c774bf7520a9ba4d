using System.Text.Json;
using System.Text.Json.Serialization;

namespace CYLABEX.Services
{
    /// <summary>
    /// What the core asks the bot to do: say something, carry an image, edit a prior message in place, or update just a message's inline buttons.
    /// </summary>
    public abstract record BotOutgoing(long ChatId);

    public sealed record BotSendText(long ChatId, string Html,
        object? Markup = null) : BotOutgoing(ChatId);

    /// <summary>
    /// Record equality compares Photo by array reference, not by its bytes.
    /// </summary>
    public sealed record BotSendPhoto(long ChatId,
        byte[] Photo, string CaptionHtml, object? Markup = null) : BotOutgoing(ChatId);

    public sealed record BotEditText(long ChatId, int MessageId, string Html,
        object? Markup = null) : BotOutgoing(ChatId);

    /// <summary>
    /// Unlike the other records, Markup has no default here, so every caller must state it, even as
    /// null.
    /// </summary>
    public sealed record BotEditMarkup(long ChatId, int MessageId,
        object? Markup) : BotOutgoing(ChatId);

    /// <summary>
    /// Answers a button press (stops the client's loading clock); a text shows as a toast, or as
    /// a dialog when ShowAlert. No chat is named, so ChatId stays 0.
    /// </summary>
    public sealed record BotAnswerCallback(string? CallbackId, string? Text = null,
        bool ShowAlert = false) : BotOutgoing(0);

    public sealed record BotDelete(long ChatId, int MessageId) : BotOutgoing(ChatId);
}
