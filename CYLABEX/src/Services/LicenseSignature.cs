/*
 * Verifies license server answers against an embedded P-256 public key. CanonicalMessage joins the
 * signed fields into newline-separated text, and Verify checks a DER-encoded ECDSA SHA-256
 * signature over its UTF-8 bytes. ParseIssued reads the signed issue time as UTC. LicenseService
 * calls Verify on fresh server replies and again on cached states, so the signer must build the
 * canonical text exactly as CanonicalMessage does.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CYLABEX.Services;

/// <summary>ECDSA P-256 imzolar. Public-only key clientda, private key admin serverda.</summary>
public static class LicenseSignature
{
    /// <summary>
    /// Base64 SubjectPublicKeyInfo; ActivePublicKey defaults to it and can be replaced by code
    /// inside the assembly.
    /// </summary>
    public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEx0Poa8x7ynwIaCk1p0j1hq6TjkRtBfaZ0c7b3/7lg/9EUHPEWjVohbFpx5/Z6khCgZZkNEWzuAYlVBeSNX9ORA==";

    internal static string ActivePublicKey { get; set; } = PublicKey;

    /// <summary>v2 release clientda imzo to'liq majburiy.</summary>
    public const bool RequireSigned = true;

    /// <summary>v1.5 imzosiz keshiga grace beriladigan oxirgi sana. Cutoffdan oldin oxirgi marta
    /// onlayn tekshirgan keshgina grace ishlatadi; cutoffdan keyin yozilgan keshga yo'q.</summary>
    public static readonly DateTime UnsignedCacheCutoffUtc = new(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Fields are trimmed, valid becomes "1" or "0", the client count uses invariant digits and the
    /// plan is upper-cased, so " trial " and "TRIAL" sign identically; line order is part of the
    /// signed text.
    /// </summary>
    public static string CanonicalMessage(
        string licenseKey,
        string deviceId,
        bool valid,
        string expires,
        string issued,
        int maxClients,
        string plan) =>
        string.Join("\n",
            "CYLABEX-LICENSE-v2",
            licenseKey.Trim(),
            deviceId.Trim(),
            valid ? "1" : "0",
            expires.Trim(),
            issued.Trim(),
            maxClients.ToString(CultureInfo.InvariantCulture),
            plan.Trim().ToUpperInvariant());

    public static bool Verify(
        string? licenseKey,
        string? deviceId,
        bool valid,
        string? expires,
        string? issued,
        int maxClients,
        string? plan,
        string? signatureBase64,
        string? publicKeyBase64 = null)
    {
        // A blank signature fails at once without loading any key.
        if (string.IsNullOrWhiteSpace(signatureBase64))
            return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            // An explicit key argument overrides ActivePublicKey.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64 ?? ActivePublicKey), out _);
            var canonical = CanonicalMessage(
                licenseKey!,
                deviceId!,
                valid,
                expires!,
                issued!,
                maxClients,
                plan!);
            // The signature must be a DER sequence; bad Base64, a malformed key or a malformed
            // signature is turned into false by the catches below.
            return ecdsa.VerifyData(
                Encoding.UTF8.GetBytes(canonical),
                Convert.FromBase64String(signatureBase64.Trim()),
                HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (FormatException)
        {
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    public static DateTime? ParseIssued(string? issued)
    {
        // Text without an offset is taken as UTC and any offset is converted to UTC, so the result
        // compares directly with UTC times; null or unparseable text gives null.
        return DateTime.TryParse(
            issued,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var value) ? value : null;
    }
}
