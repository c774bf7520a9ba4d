namespace CYLABEX.Services;

/// <summary>
/// Telegramga yuborish xatosi. <see cref="RetryAfterSeconds"/> — Telegram
/// "biroz kuting" desa (429), soniyasi shu yerda; chaqiruvchi shuncha
/// kutishi kerak.
/// </summary>
public sealed class TelegramSendException : Exception
{
    /// <summary>
    /// A null retry value means Telegram gave no wait time, so the caller has no delay to honour.
    /// </summary>
    public TelegramSendException(string message, int? retryAfterSeconds = null, Exception inner = null)
        : base(message, inner) => RetryAfterSeconds = retryAfterSeconds;

    /// <summary>
    /// This is filled only from the "retry_after" parameter in Telegram's reply, and that usually
    /// comes with status 429.
    /// </summary>
    public int? RetryAfterSeconds { get; }
}
