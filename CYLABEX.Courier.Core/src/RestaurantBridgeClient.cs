using System.Net;
using System.Net.Http.Json;

namespace CYLABEX.Courier.Core;

/// <summary>
/// Restoran tomonidagi kuryer ko'prigi mijozi: ro'yxatga olish, kuryer hodisalarini olish va
/// ochiq buyurtmalar holatini yuborish. Har so'rov litsenziya kaliti va restoran siri bilan.
/// </summary>
public sealed class RestaurantBridgeClient
{
    private readonly HttpClient _http;
    private readonly Uri _base;
    private readonly string _licenseKey;
    private readonly string _secret;

    public RestaurantBridgeClient(HttpClient http, string baseUrl, string licenseKey, string secret)
    {
        // A bad URL setting surfaces as ArgumentException, which the service reports without logging.
        if (!Uri.TryCreate((baseUrl ?? "").Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException("Kuryer ko'prigi manzili noto'g'ri: \"" + baseUrl + "\"", nameof(baseUrl));
        _http = http;
        _base = uri;
        _licenseKey = licenseKey.Trim();
        _secret = secret;
    }

    public async Task<BridgeRegistration> RegisterAsync(string restaurantName, CancellationToken ct)
    {
        var body = new { licenseKey = _licenseKey, secret = _secret, restaurantName };
        using var response = await SendAsync(HttpMethod.Post, "api/bridge/register", JsonContent.Create(body, options: BridgeJson.Options), ct).ConfigureAwait(false);
        return await ReadAsync<BridgeRegistration>(response, ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<BridgeEvent>> GetEventsAsync(long afterId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, "api/bridge/events?after=" + afterId, null, ct).ConfigureAwait(false);
        return await ReadAsync<List<BridgeEvent>>(response, ct).ConfigureAwait(false);
    }

    public async Task SyncAsync(BridgeSnapshot snapshot, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Put, "api/bridge/snapshot", JsonContent.Create(snapshot, options: BridgeJson.Options), ct).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, new Uri(_base, path)) { Content = content };
        request.Headers.Add("X-License-Key", _licenseKey);
        request.Headers.Add("X-Bridge-Secret", _secret);
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new BridgeApiException("Ko'prik serveriga ulanib bo'lmadi", null, ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new BridgeApiException("Ko'prik serveri javob bermadi", null, ex);
        }
        if (response.IsSuccessStatusCode) return response;
        var status = response.StatusCode;
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        response.Dispose();
        throw new BridgeApiException($"Ko'prik {(int)status} javob berdi" + (string.IsNullOrWhiteSpace(text) ? "" : ": " + text.Trim()), status);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct) where T : class
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(BridgeJson.Options, ct).ConfigureAwait(false)
                ?? throw new BridgeApiException("Ko'prik bo'sh javob qaytardi");
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new BridgeApiException("Ko'prik javobi tushunarsiz", null, ex);
        }
    }
}
