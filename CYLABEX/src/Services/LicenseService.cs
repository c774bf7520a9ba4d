/*
 * Decides whether the app may run under a license key by asking a license server over HTTPS, and
 * falls back to a locally stored state when the server cannot be reached. Server answers are
 * trusted only after LicenseSignature.Verify accepts them. Accepted states are written by Save as
 * a DPAPI-protected, device-bound file, which LoadCached reads back. GetEffectiveStateAsync ties
 * these together: it loads the cache and re-checks its key online, and on network or
 * response-format failure it asks IsUsableOffline, which limits offline use to OfflineGrace after
 * the last online check. StartTrialAsync obtains a trial key from the server and then runs the
 * same online check with it.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CYLABEX.Services;

/// <summary>
/// Litsenziya va Free trial — mijoz tomonda tekshiruv, lokal shaxsiy qurilma kaliti hamda
/// internet yo'qligida 30 kunlik xavfsiz offline kesh. ECDSA imzo yakuniy qoidadir.
/// </summary>
public static class LicenseService
{
    public const string TrialPlan = "TRIAL";
    public const int TrialDays = 15;

    /// <summary>
    /// Directory that holds both cache file paths; the internal setter lets code in the same
    /// assembly redirect them.
    /// </summary>
    internal static string Root { get; set; } = AppPaths.DataRoot;

    private static string CachePath => Path.Combine(Root, "license.dat");
    /// <summary>v1.4 gacha bo'lgan ochiq kesh fayli.</summary>
    private static string LegacyCachePath => Path.Combine(Root, "license.json");
    /// <summary>
    /// Extra entropy passed to both Protect and Unprotect. Changing it makes every existing
    /// license.dat fail to decrypt, which LoadCached reports as not activated.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CYLABEX.License.v2");

    /// <summary>
    /// Longest time after LastOnlineCheckUtc for which a cached valid state is honoured without
    /// reaching the server.
    /// </summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(30);

    /// <summary>
    /// Key of the last state saved, or loaded from a cache matching this device; empty until one of
    /// those happens.
    /// </summary>
    public static string CurrentKey { get; private set; } = "";

    /// <summary>
    /// When set, supplies the handler for each new HttpClient instead of a default
    /// HttpClientHandler; the client disposes that handler in both cases.
    /// </summary>
    internal static Func<HttpMessageHandler>? HttpHandlerFactory { get; set; }

    /// <summary>
    /// Each call builds a fresh client with a 10-second timeout, and callers dispose it with using.
    /// A timeout surfaces as TaskCanceledException, which GetEffectiveStateAsync treats as being
    /// offline.
    /// </summary>
    private static HttpClient CreateHttp() => new(HttpHandlerFactory?.Invoke()
                                                  ?? new HttpClientHandler(), disposeHandler: true)
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    private static Uri ApiUrl(string baseUrl, string endpoint)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new InvalidOperationException("License server URL sozlanmagan.");
        // Anything that is not an absolute https URI throws, so license requests are never sent
        // over plain http.
        if (!Uri.TryCreate(baseUrl.TrimEnd('/') + "/api/" + endpoint, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("License server manzili https:// bilan boshlanishi kerak.");
        return uri;
    }

    /// <summary>
    /// Three-part assembly version sent with every request, or "0.0.0" when the assembly carries no
    /// version.
    /// </summary>
    public static string AppVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Shaxsiy qurilma kaliti sessiyada bir marta hisoblanadi (r29 8.16).</summary>
    private static readonly Lazy<string> DeviceIdOnce = new(GetDeviceId);

    /// <summary>
    /// Computed once per process through DeviceIdOnce, while the other methods here call
    /// GetDeviceId directly and recompute it each time.
    /// </summary>
    public static string CachedDeviceId => DeviceIdOnce.Value;

    /// <summary>
    /// Hashes the machine name joined with the registry MachineGuid, or with the user domain name
    /// when reading the registry throws. A missing key or value adds just "|". The resulting id
    /// binds cached states and server signatures to this machine.
    /// </summary>
    public static string GetDeviceId()
    {
        var raw = Environment.MachineName;
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            raw += "|" + key?.GetValue("MachineGuid")?.ToString();
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // MachineGuid registry'da yo'q/ruxsat kerak — domen nomiga o'tamiz, aks holda
            // trial/license aktivatsiya qilinmasa butun POS kirib bo'lmaydigan holatga tushardi.
            AppLog.Warn("MachineGuid o'qilmadi, domen nomi ishlatiladi", ex);
            raw += "|" + Environment.UserDomainName;
        }
        // ToHexString yields 64 uppercase hex characters, and the range keeps the first 24 of
        // them, which is 96 bits of the hash.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..24];
    }

    /// <summary>Keshni o'qiydi va UI gate'ga apply qiladi.</summary>
    public static LicenseState LoadCached()
    {
        try
        {
            if (File.Exists(CachePath))
            {
                var protectedData = File.ReadAllBytes(CachePath);
                // Current-user scope means a file written under another Windows user or machine
                // throws CryptographicException here and ends as "not activated".
                var plain = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
                var state = JsonSerializer.Deserialize<LicenseState>(Encoding.UTF8.GetString(plain)) ?? new LicenseState();
                // On a device mismatch only the key is kept, so it can still be re-checked online;
                // LicenseGate and CurrentKey are left untouched.
                if (!string.Equals(state.DeviceId, GetDeviceId(), StringComparison.Ordinal))
                {
                    return new LicenseState
                    {
                        LicenseKey = state.LicenseKey,
                        Valid = false,
                        Message = "Litsenziya boshqa qurilmaga tegishli. Qayta aktivlashtiring.",
                    };
                }
                // The gate receives the offline verdict rather than state.Valid, so an expired or
                // stale cache restricts features even though the full state is returned.
                LicenseGate.Update(state.Plan, state.MaxClients, IsUsableOffline(state));
                CurrentKey = state.LicenseKey ?? "";
                return state;
            }
            // The plain JSON file is read only for its key and never yields a valid state. If it
            // has no key, GetEffectiveStateAsync returns early without an online check.
            if (File.Exists(LegacyCachePath))
            {
                // v1.4 ochiq keshi — muddat va qurilma ishonchli emas, qayta yoqilmaydi.
                var legacy = JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(LegacyCachePath));
                return new LicenseState
                {
                    LicenseKey = legacy?.LicenseKey ?? "",
                    Valid = false,
                    Message = "Litsenziyani tekshirish uchun internetga ulaning.",
                };
            }
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException or UnauthorizedAccessException)
        {
            // Kesh o'qilmasa — Valid=false qaytaramiz va tashxis uchun log yozamiz.
            AppLog.Error("Litsenziya keshi o'qilmadi (buzilgan yoki tahrirlangan)", ex);
        }
        // Reached when neither file exists or when reading either of them failed.
        return new LicenseState { Valid = false, Message = "Litsenziya aktivlashtirilmagan." };
    }

    internal static void Save(LicenseState state)
    {
        Directory.CreateDirectory(Root);
        // DeviceId is stamped from this machine before serialising, so LoadCached's device
        // comparison passes on the same machine.
        state.DeviceId = GetDeviceId();
        var plain = JsonSerializer.Serialize(state);
        var protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(CachePath, protectedData);
        CurrentKey = state.LicenseKey ?? "";
        // The plain JSON file is removed only after the protected file has been written; a failed
        // delete is just logged.
        if (File.Exists(LegacyCachePath))
        {
            try { File.Delete(LegacyCachePath); }
            catch (IOException ex) { AppLog.Warn("Eski license.json o'chirilmadi", ex); }
        }
    }

    public static bool IsUsableOffline(LicenseState state) =>
        IsUsableOffline(state, LicenseSignature.UnsignedCacheCutoffUtc);

    internal static bool IsUsableOffline(LicenseState state, DateTime unsignedCacheCutoffUtc)
    {
        // States never checked online cannot run offline. ActivateOrCheckAsync stores MinValue,
        // which equals default, for invalid answers.
        if (!state.Valid || state.LastOnlineCheckUtc == default) return false;
        var exp = state.ExpiresAt;
        // Expiry is compared by calendar date with the local today, so a license whose expiry date
        // is today is still usable.
        if (exp is { } e && e.Date < DateTime.Today) return false;
        // A check time more than ten minutes in the future is rejected, which leaves room for
        // small clock skew.
        if (state.LastOnlineCheckUtc > DateTime.UtcNow.AddMinutes(10)) return false;
        if (string.IsNullOrEmpty(state.Signature))
        {
            // An unsigned state is accepted only when its last online check precedes the cutoff;
            // any unsigned state checked after it fails.
            if (state.LastOnlineCheckUtc >= unsignedCacheCutoffUtc) return false;
        }
        else if (!LicenseSignature.Verify(
            state.LicenseKey,
            state.DeviceId,
            valid: true,
            state.ExpiresRaw,
            state.Issued,
            state.MaxClients,
            state.Plan,
            state.Signature))
        {
            // The signature over the stored fields, with valid forced to true, must match, so
            // editing the key, device, expiry, issued text, client count or plan fails here.
            return false;
        }
        else
        {
            // The signed issued time must equal LastOnlineCheckUtc within one second, because
            // ActivateOrCheckAsync stores the server's issued time there. Moving the check time
            // forward without re-signing therefore fails.
            var issued = LicenseSignature.ParseIssued(state.Issued);
            if (issued is not { } serverIssued ||
                Math.Abs((serverIssued - state.LastOnlineCheckUtc).TotalSeconds) > 1)
                return false;
        }
        // Example: a last check 29 days ago passes and one 31 days ago fails.
        return DateTime.UtcNow - state.LastOnlineCheckUtc <= OfflineGrace;
    }

    internal static DateTime? ParseExpires(string? value)
    {
        // Server expires qiymatining qabul qilinadigan formatlari; "AllowWhiteSpaces" bo'sh
        // joylarga tolerantlik.
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Exact formats are tried first with invariant culture, for example day.month.year text
        // matches "dd.MM.yyyy". A null result means no expiry, and IsUsableOffline then skips the
        // expiry check.
        string[] formats =
        [
            "yyyy-MM-dd",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm:ssK",
            "dd.MM.yyyy",
        ];
        if (DateTime.TryParseExact(value.Trim(), formats, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces, out var parsed))
            return parsed;
        // Oxirgi himoyach: invariant madaniyatda erkin parse.
        return DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces, out parsed)
            ? parsed : null;
    }

    public static async Task<LicenseState> ActivateOrCheckAsync(
        string baseUrl,
        string licenseKey,
        CancellationToken ct = default,
        bool persistInvalid = false)
    {
        // The server address is validated before the key, so a bad URL throws even when the key is
        // also empty.
        var apiUrl = ApiUrl(baseUrl, "check.php");
        if (string.IsNullOrWhiteSpace(licenseKey))
            throw new InvalidOperationException("License Key kiriting.");

        using var http = CreateHttp();
        // The trimmed key and this machine's id are sent, and the same values go into
        // verification, so a reply signed for another device fails.
        var request = new LicenseActivationRequest
        {
            LicenseKey = licenseKey.Trim(),
            DeviceId = GetDeviceId(),
            AppVersion = AppVersion,
        };
        using var response = await http.PostAsJsonAsync(apiUrl, request, ct);
        // 403/404 siyosiy rad HttpRequestException emas; 5xx esa texnik xato — chaqiruvchi
        // offline grace'ga o'tadi.
        if ((int)response.StatusCode >= 500)
            throw new HttpRequestException($"License server xatosi: {(int)response.StatusCode}");
        // A null JSON body becomes an invalid answer. A non-JSON body throws JsonException or
        // NotSupportedException, which GetEffectiveStateAsync also treats as being offline.
        var result = await response.Content.ReadFromJsonAsync<LicenseApiResponse>(ct)
            ?? new LicenseApiResponse { Valid = false, Message = "License server bo'sh javob qaytardi." };
        var signed = !string.IsNullOrWhiteSpace(result.Signature);
        // Verification covers valid, expiry, issued, client count and plan together, so any
        // unsigned reply fails, including a plain rejection.
        var signatureOk = LicenseSignature.Verify(
            request.LicenseKey,
            request.DeviceId,
            result.Valid,
            result.Expires ?? "",
            result.Issued ?? "",
            result.MaxClients,
            result.Plan ?? "",
            result.Signature);
        if (!signatureOk)
        {
            AppLog.Warn("Litsenziya serveri javobi imzosiz yoki imzosi noto'g'ri — javob rad etildi.", null);
            // An unsigned rejection keeps the server's own message; otherwise a generic message is
            // used. Nothing is saved and the gate is left unchanged.
            var badSig = !result.Valid && !signed && !string.IsNullOrWhiteSpace(result.Message)
                ? result.Message!
                : "Litsenziya serveri javobi tasdiqlanmadi (imzo noto'g'ri).";
            return new LicenseState
            {
                Valid = false,
                LicenseKey = licenseKey.Trim(),
                Message = badSig,
            };
        }
        // A correctly signed valid reply still counts as invalid when the HTTP status is not a
        // success code.
        var validEffective = response.IsSuccessStatusCode && result.Valid;
        var issuedAt = signatureOk ? LicenseSignature.ParseIssued(result.Issued) : null;
        // LastOnlineCheckUtc takes the signed issued time so that IsUsableOffline's one-second
        // match holds, and invalid states get MinValue so they never run offline. The raw expiry,
        // issued and signature strings are kept verbatim for later re-verification.
        var state = new LicenseState
        {
            Valid = validEffective,
            LicenseKey = licenseKey.Trim(),
            Restaurant = result.Restaurant,
            Plan = result.Plan,
            ExpiresAt = ParseExpires(result.Expires),
            LastOnlineCheckUtc = validEffective ? (issuedAt ?? DateTime.UtcNow) : DateTime.MinValue,
            MaxClients = signatureOk ? result.MaxClients : Math.Max(1, result.MaxClients),
            Message = result.Message,
            ExpiresRaw = signatureOk ? result.Expires ?? "" : "",
            Issued = signatureOk ? result.Issued ?? "" : "",
            Signature = signatureOk ? result.Signature ?? "" : "",
        };
        // Invalid states are saved only when persistInvalid is set, so a rejected key can replace
        // a previously cached valid state. The gate is updated in every case.
        if (validEffective || persistInvalid) Save(state);
        LicenseGate.Update(state.Plan, state.MaxClients, validEffective);
        return state;
    }

    /// <summary>
    /// Avtomatik sinov faqat keshda litsenziya kaliti bo'lmaganda ishga tushadi.
    /// </summary>
    public static bool ShouldAutoStartTrial(LicenseState cached) =>
        string.IsNullOrWhiteSpace(cached.LicenseKey);

    public static async Task<LicenseState> StartTrialAsync(
        string baseUrl,
        string restaurant = "",
        CancellationToken ct = default)
    {
        var apiUrl = ApiUrl(baseUrl, "trial.php");
        using var http = CreateHttp();
        var request = new TrialRequest
        {
            DeviceId = GetDeviceId(),
            AppVersion = AppVersion,
            Restaurant = restaurant.Trim(),
        };
        using var response = await http.PostAsJsonAsync(apiUrl, request, ct);
        if ((int)response.StatusCode >= 500)
            throw new HttpRequestException($"License server xatosi: {(int)response.StatusCode}");
        var trial = await response.Content.ReadFromJsonAsync<TrialApiResponse>(ct)
            ?? new TrialApiResponse { Message = "License server bo'sh javob qaytardi." };
        // 403 — siyosiy rad (boshqa kalit bor/qurilma boshqaniki) — Ok=true qolmasin.
        if (!response.IsSuccessStatusCode) trial.Ok = false;
        // A trial needs both success and a key. The key is then checked with persistInvalid, so
        // the resulting state is saved even if that check rejects it.
        if (!trial.Ok || string.IsNullOrWhiteSpace(trial.LicenseKey))
        {
            AppLog.Warn("Bepul sinov berilmadi: " + trial.Message, null);
            return new LicenseState { Valid = false, Message = string.IsNullOrWhiteSpace(trial.Message) ? "Bepul sinovni boshlab bo'lmadi." : trial.Message };
        }
        return await ActivateOrCheckAsync(baseUrl, trial.LicenseKey!, ct, persistInvalid: true);
    }

    public static async Task<LicenseState> GetEffectiveStateAsync(string baseUrl, CancellationToken ct = default)
    {
        var cached = LoadCached();
        // With no cached key there is nothing to check online, so the loaded state is returned as
        // it is.
        if (string.IsNullOrWhiteSpace(cached.LicenseKey))
            return cached;

        try
        {
            // Whenever the server replies, its answer wins, valid or not, and it is persisted.
            return await ActivateOrCheckAsync(baseUrl, cached.LicenseKey!, ct, persistInvalid: true);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            AppLog.Warn("Litsenziya serveriga ulanib bo'lmadi, offline kesh ishlatiladi", ex);
            if (IsUsableOffline(cached))
            {
                // Remaining grace is shown in whole days: a check 27.5 days ago leaves 2.5 days,
                // displayed as 2, and an overrun is clamped to 0.
                var graceLeft = OfflineGrace - (DateTime.UtcNow - cached.LastOnlineCheckUtc);
                cached.Message = $"Offline litsenziya: {Math.Max(0, graceLeft.Days)} kun qoldi.";
                return cached;
            }

            // The cached object is changed in place and returned as invalid but is not saved, so
            // the file keeps its last state.
            cached.Valid = false;
            cached.Message = "Litsenziyani tekshirish uchun internetga ulaning.";
            return cached;
        }
    }
}
