using System.Net;

namespace CYLABEX.Services;

/// <summary>
/// QR menyu serveri so'rovi xatosi; HTTP holat kodi bo'lishi mumkin.
/// </summary>
public sealed class QrMenuApiException : Exception
{
    public QrMenuApiException(string message, HttpStatusCode? status = null, Exception? inner = null)
        : base(message, inner)
    {
        Status = status;
    }

    public HttpStatusCode? Status { get; }

    public bool IsUnauthorized => Status == HttpStatusCode.Unauthorized;

    /// <summary>
    /// A 403 from the menu server is treated as a licence requirement, not a permission error.
    /// </summary>
    public bool IsLicenseRequired => Status == HttpStatusCode.Forbidden;
}
