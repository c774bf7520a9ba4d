using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CYLABEX.Services;

/// <summary>
/// LAN API kaliti va isbotlar: kalit tarmoqda hech qachon ochiq o'tmaydi, faqat HMAC isboti
/// (discovery javobi va sertifikat pinning uchun).
/// </summary>
public static class LanSecurity
{
    // O va 0, I va 1 kabi adashtiriladigan belgilarsiz — kalitni qo'lda yozish oson bo'lsin.
    private const string KeyAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>Yangi kalit: 8 guruh × 4 belgi (160 bit), masalan "K7QM-2XAB-…".</summary>
    public static string GenerateApiKey()
    {
        var chars = new char[32];
        for (var i = 0; i < chars.Length; i++)
            chars[i] = KeyAlphabet[RandomNumberGenerator.GetInt32(KeyAlphabet.Length)];
        return string.Join("-", Enumerable.Range(0, 8).Select(g => new string(chars, g * 4, 4)));
    }

    /// <summary>Odam yozgan yoki qo'ygan kalit: bo'shliq, qo'shtirnoq, yangi qatorlar olib tashlanadi.</summary>
    public static string TidyUserKey(string key) =>
        new string((key ?? "").Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray())
            .Trim('-').ToUpperInvariant();

    /// <summary>Solishtirish shakli: faqat harf va raqam, katta harflarda.</summary>
    public static string NormalizeKey(string key) =>
        new string((key ?? "").Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>Har so'rov uchun yangi nonce (32 hex belgi).</summary>
    public static string CreateNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    /// <summary>Doimiy vaqtli solishtirish; bo'sh kalit hech narsaga teng emas.</summary>
    public static bool KeysEqual(string expected, string actual)
    {
        var a = NormalizeKey(expected);
        var b = NormalizeKey(actual);
        return a.Length > 0 && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
    }

    public static string DiscoveryProof(string apiKey, string nonce, int port) =>
        Hmac(apiKey, "CYLABEX-DISCOVERY\n" + nonce + "\n" + port.ToString(CultureInfo.InvariantCulture));

    public static bool VerifyDiscoveryProof(string? apiKey, string nonce, int port, string proof) =>
        !string.IsNullOrWhiteSpace(apiKey) && HexEquals(DiscoveryProof(apiKey, nonce, port), proof);

    public static string CertificateProof(string apiKey, string nonce, string thumbprint) =>
        Hmac(apiKey, "CYLABEX-CERT\n" + nonce + "\n" + thumbprint.ToUpperInvariant());

    internal static bool HexEquals(string expected, string? actual) =>
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected),
            Encoding.ASCII.GetBytes((actual ?? "").Trim().ToUpperInvariant()));

    private static string Hmac(string apiKey, string message) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(NormalizeKey(apiKey)), Encoding.UTF8.GetBytes(message)));
}
