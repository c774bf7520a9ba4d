/*
 * Makes a one-time 8-character courier pairing code, keeps only its SHA-256 hash and expiry on the
 * courier inside a repository update, and returns the plain code to the caller once. Role and
 * courier checks run inside the update delegate, so they see the same data that gets saved.
 */
using System.Security.Cryptography;
using System.Text;
using CYLABEX.Models;

namespace CYLABEX.Services;

/// <summary>
/// Kuryer ilovasini ulash uchun bir martalik qisqa kod. Bazada faqat kodning hashi va amal
/// qilish muddati saqlanadi; kodning o'zi faqat bir marta — yaratilganda qaytariladi.
/// </summary>
public static class CourierPairing
{
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// The 32 symbols leave out I, O, 0 and 1, so eight picks give 32^8 = 2^40 possible codes.
    /// </summary>
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static CourierPairCodeResponse CreateCode(SqliteStateRepository repo, PosUser? actor, int courierId, DateTime utcNow)
    {
        if (actor == null)
            return new CourierPairCodeResponse { Error = "Sessiya tugagan. Qayta kiring." };
        var code = new string(Enumerable.Range(0, 8)
            .Select(_ => CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)]).ToArray());
        // The expiry is computed once, outside the delegate, so the stored and returned times
        // match.
        var expires = utcNow + CodeLifetime;
        string? error = null;
        var saved = repo.Update(data =>
        {
            // Kuryerlarni faqat administrator boshqaradi (ChangeAuthorizer ham shunday).
            if (!ChangeAuthorizer.RoleOf(actor, data).CanAdmin)
            {
                error = "Kuryer ulash kodini yaratishga huquqingiz yo'q.";
                return false;
            }
            var courier = data.Couriers.FirstOrDefault(c => c.Id == courierId && c.Active);
            if (courier == null)
            {
                error = "Kuryer topilmadi yoki faol emas.";
                return false;
            }
            // Hash trims and upper-cases the code first, so " abcd2345 " and "ABCD2345" give the
            // same hash.
            courier.PairCodeHash = Hash(code);
            courier.PairCodeExpiresUtc = expires;
            data.AuditLog.Add(new AuditRecord { User = actor.Name, Action = "COURIER_PAIRCODE", Entity = "COURIER", Detail = courier.Name });
            return true;
        });
        // A null from Update is a failure; the delegate's error is used, or a generic message if
        // it set none.
        return saved == null
            ? new CourierPairCodeResponse { Error = error ?? "Kod saqlanmadi." }
            : new CourierPairCodeResponse { Success = true, Code = code, ExpiresUtc = expires };
    }

    // Kod hashi (SHA-256 hex); kodning o'zi saqlanmaydi.
    private static string Hash(string code) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(code.Trim().ToUpperInvariant())));
}
