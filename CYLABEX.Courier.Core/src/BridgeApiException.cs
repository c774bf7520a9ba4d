using System.Net;

namespace CYLABEX.Courier.Core;

/// <summary>
/// Kuryer ko'prigi serveri so'rovi xatosi; HTTP holat kodi bo'lishi mumkin.
/// </summary>
public sealed class BridgeApiException : Exception
{
    public BridgeApiException(string message, HttpStatusCode? status = null, Exception? inner = null)
        : base(message, inner)
    {
        Status = status;
    }

    public HttpStatusCode? Status { get; }

    /// <summary>The bridge knows the licence key under another secret.</summary>
    public bool IsUnauthorized => Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
}
