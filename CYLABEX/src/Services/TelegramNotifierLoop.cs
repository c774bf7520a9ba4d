namespace CYLABEX.Services;

/// <summary>
/// The background loop the two Telegram notifiers share: a tick every <see cref="Interval"/>; a send
/// refused by Telegram is shown in <see cref="Status"/> and retried on a later tick (after
/// retry_after when Telegram gives one), never skipped.
/// </summary>
public abstract class TelegramNotifierLoop : IDisposable
{
    private CancellationTokenSource? _cts;

    /// <summary>5 s — tsikl oralig'i (sozlama saqlangach holat shuncha vaqtda yangilanadi).</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    public string Status { get; protected set; } = "O'chirilgan";

    /// <summary>Text logged with an unexpected error of a tick.</summary>
    protected abstract string ErrorLogText { get; }

    internal abstract Task TickAsync(CancellationToken ct = default);

    public void Start()
    {
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(() => LoopAsync(ct), ct);
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var delay = Interval;
            try { await TickAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (TelegramSendException ex)
            {
                // Kursor/belgi joyida qoladi: o'sha xabar keyingi safar qayta yuboriladi.
                Status = "Yuborilmadi: " + ex.Message + (ex.RetryAfterSeconds is { } s ? $" ({s} soniyadan keyin qayta urinadi)" : " (qayta urinadi)");
                if (ex.RetryAfterSeconds is { } wait && TimeSpan.FromSeconds(wait) > delay) delay = TimeSpan.FromSeconds(wait);
            }
            catch (Exception ex)
            {
                Status = "Xato: " + ex.Message;
                AppLog.Error(ErrorLogText, ex);
            }
            try { await Task.Delay(delay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }
}
