using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CYLABEX.Services;

/// <summary>
/// Telegram bot tokenini Windows DPAPI bilan shifrlab saqlash. Token faqat
/// shu Windows foydalanuvchisining o'ziga ochiladi.
/// </summary>
public static class TelegramSecrets
{
    // Ikkinchi kalit (entropy): shu ilovaga xos — boshqa dasturlar shu
    // tokenni shifrdan ocha olmaydi.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CYLABEX-TELEGRAM-v1");

    /// <summary>
    /// The token is trimmed before it is encrypted, so pasted spaces never reach the stored value.
    /// The CurrentUser scope means only this Windows account can decrypt it.
    /// </summary>
    public static string Protect(string token)
        => Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(token.Trim()), Entropy, DataProtectionScope.CurrentUser));

    /// <summary>
    /// Ochib bo'lmasa (boshqa Windows foydalanuvchisi/mashina) — <c>null</c>:
    /// ERROR emas, chunki bu ishlatuvchining xatosi emas — u tokenni qayta
    /// kiritadi.
    /// </summary>
    public static string Unprotect(string protectedToken)
    {
        // A blank stored value means no token was saved. It returns null without trying to
        // decrypt.
        if (string.IsNullOrWhiteSpace(protectedToken)) return null;
        try
        {
            // The same entropy and scope as in Protect are needed here. A blob made with other
            // values or by another user throws CryptographicException.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(protectedToken), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            // Text that is not Base64 (FormatException) is treated like a foreign blob: it is
            // logged as a warning and returns null so the user can enter the token again.
            AppLog.Warn("Telegram bot tokeni o'qilmadi (boshqa kompyuter/foydalanuvchida shifrlangan) — tokenni qayta kiriting", e);
            return null;
        }
    }

    /// <summary>Token formati aniq: <c>123456789:ABC...</c> — buzilgan token
    /// bilan tarmoqqa chiqmaslik uchun.</summary>
    public static bool IsValidToken(string token)
        => token != null && Regex.IsMatch(token.Trim(), @"^\d{5,12}:[A-Za-z0-9_-]{30,50}$");

    /// <summary>Kanal: <c>@kanal_nomi</c> (ochiq kanal) yoki <c>-100…</c> (raqamli ID).</summary>
    public static bool IsValidChatId(string chatId)
        => chatId != null && Regex.IsMatch(chatId.Trim(), @"^(@[A-Za-z][A-Za-z0-9_]{4,31}|-?\d{5,20})$");
}
