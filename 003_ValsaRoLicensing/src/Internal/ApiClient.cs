/*
 * Sends the licence client's HTTP calls to the licence server. ActivateAsync, CheckinAsync and
 * DeactivateAsync each build a typed request body, serialize it through the source-generated JSON
 * context, and hand it to PostAsync, which posts it to an endpoint under ApiBaseUrl; PingAsync
 * sends a GET to /ping. Each request carries the client API key in the X-Client-Key header and is
 * cut off after HttpTimeoutSeconds or when the caller's token fires. A non-success status, a blank
 * body, or a body that deserializes to null comes back as HttpRequestException rather than as a
 * response, so callers treat it like an unreachable server. One static HttpClient is shared by
 * every instance.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ValsaRo.Licensing;

namespace ValsaRo.Licensing.Internal;

/// <summary>A kliens↔licencszerver HTTP hívások (a kliens API-kulcsával; a végfelhasználó nem lát semmi titkosat).</summary>
internal sealed class ApiClient
{
    // Egyetlen megosztott példány, hogy a licenccheck ne merítse ki a socketkészletet.
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Kept by reference, so the base URL, key and timeout are read from the options object on each
    /// call.
    /// </summary>
    private readonly LicenseOptions _opt;

    public ApiClient(LicenseOptions opt) { _opt = opt; }

    public Task<ApiResponse?> ActivateAsync(string serial, string productSlug, string hardwareId, string machineName, string clientVersion, CancellationToken ct)
    {
        ActivateRequest body = new()
        {
            Serial = serial,
            ProductSlug = productSlug,
            HardwareId = hardwareId,
            MachineName = machineName,
            ClientVersion = clientVersion
        };
        return PostAsync("activate", JsonContent.Create(body, LicensingJsonContext.Default.ActivateRequest), ct);
    }

    /// <summary>
    /// Same fields as activation except the machine name.
    /// </summary>
    public Task<ApiResponse?> CheckinAsync(string serial, string productSlug, string hardwareId, string clientVersion, CancellationToken ct)
    {
        CheckinRequest body = new()
        {
            Serial = serial,
            ProductSlug = productSlug,
            HardwareId = hardwareId,
            ClientVersion = clientVersion
        };
        return PostAsync("checkin", JsonContent.Create(body, LicensingJsonContext.Default.CheckinRequest), ct);
    }

    /// <summary>
    /// Sends only the identifying triple; no client version goes with a deactivation.
    /// </summary>
    public Task<ApiResponse?> DeactivateAsync(string serial, string productSlug, string hardwareId, CancellationToken ct)
    {
        DeactivateRequest body = new()
        {
            Serial = serial,
            ProductSlug = productSlug,
            HardwareId = hardwareId
        };
        return PostAsync("deactivate", JsonContent.Create(body, LicensingJsonContext.Default.DeactivateRequest), ct);
    }

    /// <summary>Kapcsolódáspróba: elérhető-e a szerver, és érvényes-e a kliens-API-kulcs.</summary>
    public async Task<bool> PingAsync(CancellationToken ct)
    {
        // TrimEnd keeps a trailing slash in the configured base from producing "//ping".
        string url = _opt.ApiBaseUrl.TrimEnd('/') + "/ping";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Add("X-Client-Key", _opt.ClientApiKey);

        // The linked source fires on whichever comes first, the caller's token or the timeout, and
        // either one surfaces as OperationCanceledException from SendAsync.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(TimeSpan.FromSeconds(_opt.HttpTimeoutSeconds));

        using HttpResponseMessage resp = await Http.SendAsync(req, linked.Token).ConfigureAwait(false);
        // Any non-2xx status yields false here instead of throwing; transport failures and
        // timeouts still throw to the caller.
        return resp.IsSuccessStatusCode;
    }

    private async Task<ApiResponse?> PostAsync(string endpoint, HttpContent content, CancellationToken ct)
    {
        string url = _opt.ApiBaseUrl.TrimEnd('/') + "/" + endpoint;
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        // The header is set per request rather than on the shared HttpClient, so instances with
        // different options never overwrite each other's key.
        req.Headers.Add("X-Client-Key", _opt.ClientApiKey);
        // The content belongs to the request from here on and is disposed together with it by the
        // using declaration.
        req.Content = content;

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(TimeSpan.FromSeconds(_opt.HttpTimeoutSeconds));  // ne lógjon a kliens a szerverre

        using HttpResponseMessage resp = await Http.SendAsync(req, linked.Token).ConfigureAwait(false);

        // Nem-200-as vagy üres válasz: a hívó ezt a „nem sikerült elérni” ágon kezeli (offline-fallback), nem Ok=false válaszként.
        if (!resp.IsSuccessStatusCode)
            throw new System.Net.Http.HttpRequestException($"HTTP {(int)resp.StatusCode}");

        // The body is read under the same linked token, so the timeout also covers downloading the
        // response, not just the headers.
        string json = await resp.Content.ReadAsStringAsync(linked.Token).ConfigureAwait(false);

        // There are three outcomes: a whitespace-only body throws, JSON that deserializes to null
        // (for example the literal null) throws, and anything else returns the parsed object, so a
        // successful call never returns null.
        return string.IsNullOrWhiteSpace(json)
            ? throw new System.Net.Http.HttpRequestException($"Üres/értelmezhetetlen válasz ({(int)resp.StatusCode}).")
            : JsonSerializer.Deserialize(json, LicensingJsonContext.Default.ApiResponse) is { } parsed
                ? parsed
                : throw new System.Net.Http.HttpRequestException($"Üres/értelmezhetetlen válasz ({(int)resp.StatusCode}).");
    }
}
