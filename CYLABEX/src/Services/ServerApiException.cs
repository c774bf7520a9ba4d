using System.Net;

namespace CYLABEX.Services;

/// <summary>
/// Server xatolari haqidagi minimal model: status kodi va javob matni.
/// </summary>
public sealed class ServerApiException : Exception
{

    public HttpStatusCode StatusCode { get; }

    public ServerApiException(HttpStatusCode statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    /// <summary>Server sessiya muddati tugagani sababli qaytgan 401'mi.</summary>
    public bool IsSessionExpired { get; init; }

    /// <summary>Server CSRF tekshiruvi sababli 403 qaytardi.</summary>
    public bool IsForbiddenChange { get; init; }

    /// <summary>Sessiya muddati tugashidan boshqa 401 auth holati.</summary>
    public bool IsUnauthorized => StatusCode == HttpStatusCode.Unauthorized && !IsSessionExpired;

    /// <summary>409 ziddiyat javobi.</summary>
    public bool IsConflict => StatusCode == HttpStatusCode.Conflict;

    /// <summary>Litsenziya server qarori bilan rad — CSRF sababli bo'lmagan 403.</summary>
    public bool IsLicenseInvalid
        => StatusCode == HttpStatusCode.Forbidden && !IsForbiddenChange;
}
