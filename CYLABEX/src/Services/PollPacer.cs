namespace CYLABEX.Services;

/// <summary>
/// Orqa fon so'rovlari oralig'i: yaqinda faollik bo'lgan bo'lsa tez,
/// aks holda sekin.
/// </summary>
public sealed class PollPacer
{
    public static readonly TimeSpan Fast = TimeSpan.FromSeconds(4);
    public static readonly TimeSpan Slow = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan ActiveWindow = TimeSpan.FromMinutes(3);

    private readonly Func<DateTime> _now;
    private DateTime _lastActivity;

    public PollPacer(Func<DateTime>? now = null)
    {
        _now = now ?? (() => DateTime.UtcNow);
        // Starting with activity "now" makes the first three minutes poll fast.
        _lastActivity = _now();
    }

    /// <summary>Keyingi kutish davomiyligi; hadActivity — shu davrda faollik bo'lganmi.</summary>
    public TimeSpan NextDelay(bool hadActivity)
    {
        var now = _now();
        if (hadActivity)
        {
            _lastActivity = now;
        }
        // Fast for up to three minutes after the last activity, then every 15 seconds.
        return now - _lastActivity <= ActiveWindow ? Fast : Slow;
    }
}
