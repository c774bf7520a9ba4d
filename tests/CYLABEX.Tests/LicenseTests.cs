using System.Security.Cryptography;
using System.Text;
using CYLABEX.Services;
using Xunit;

namespace CYLABEX.Tests;

/// <summary>Licence rules: the signed reply (with a key this test makes, through the
/// ActivePublicKey seam), the offline cache rules and the https-only licence address.</summary>
[Collection(LicenseGateCollection.Name)]
public sealed class LicenseTests : IDisposable
{
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// Each test puts the public half of its own fresh key in place, so replies made by Sign pass
    /// Verify.
    /// </summary>
    public LicenseTests() =>
        LicenseSignature.ActivePublicKey = Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    public void Dispose()
    {
        // Puts back the built-in key so tests that run later see the shipped one again.
        LicenseSignature.ActivePublicKey = LicenseSignature.PublicKey;
        _key.Dispose();
    }

    private string Sign(string key, string device, string expires, string issued, int maxClients, string plan) =>
        Convert.ToBase64String(_key.SignData(
            Encoding.UTF8.GetBytes(LicenseSignature.CanonicalMessage(key, device, true, expires, issued, maxClients, plan)),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

    [Fact]
    public void Verify_AcceptsSignedReply_RefusesChangedField()
    {
        var sig = Sign("KEY-1", "DEV1", "2030-01-01", "2026-01-01T00:00:00Z", 2, "PRO");
        // The reply was signed with "PRO" yet "pro" passes, so plan case does not matter. Changing
        // maxClients from 2 to 5 does break the signature.
        Assert.True(LicenseSignature.Verify("KEY-1", "DEV1", true, "2030-01-01", "2026-01-01T00:00:00Z", 2, "pro", sig));
        Assert.False(LicenseSignature.Verify("KEY-1", "DEV1", true, "2030-01-01", "2026-01-01T00:00:00Z", 5, "PRO", sig));
    }

    [Theory]
    [InlineData(-29.0, 10, true)]  // inside the 30-day offline grace
    [InlineData(-31.0, 10, false)] // past the grace
    [InlineData(-1.0, -1, false)]  // expired
    [InlineData(0.5, 10, false)]   // check time in the future
    public void IsUsableOffline_Rules(double checkedDaysAgo, int expiresInDays, bool usable)
    {
        var checkedUtc = DateTime.UtcNow.AddDays(checkedDaysAgo);
        // Drops the sub-second ticks so LastOnlineCheckUtc equals the whole-second Issued string
        // made from it.
        checkedUtc = checkedUtc.AddTicks(-(checkedUtc.Ticks % TimeSpan.TicksPerSecond));
        var issued = checkedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ");
        var expires = DateTime.Today.AddDays(expiresInDays).ToString("yyyy-MM-dd");
        var state = new LicenseState
        {
            Valid = true, LicenseKey = "KEY-1", DeviceId = "DEV1", Plan = "PRO", MaxClients = 2,
            ExpiresRaw = expires, ExpiresAt = LicenseService.ParseExpires(expires),
            Issued = issued, LastOnlineCheckUtc = checkedUtc,
            Signature = Sign("KEY-1", "DEV1", expires, issued, 2, "PRO"),
        };
        Assert.Equal(usable, LicenseService.IsUsableOffline(state));
        // Unsigned, or the plan changed after signing: never usable (unsigned only before the cutoff).
        state.Plan = "TRIAL";
        // The signature covers the plan, so switching to TRIAL after signing invalidates it.
        Assert.False(LicenseService.IsUsableOffline(state));
        state.Signature = "";
        // The cutoff is a day before the last check, so this unsigned state falls after it and is
        // refused.
        Assert.False(LicenseService.IsUsableOffline(state, checkedUtc.AddDays(-1)));
    }

    /// <summary>
    /// Only https licence addresses are taken; a plain http one throws InvalidOperationException.
    /// </summary>
    [Fact]
    public async Task PlainHttpLicenceUrl_IsRefused() =>
        await Assert.ThrowsAsync<InvalidOperationException>(() => LicenseService.ActivateOrCheckAsync("http://127.0.0.1:5443", "KEY-1"));
}
