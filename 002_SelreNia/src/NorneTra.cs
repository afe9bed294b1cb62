using System;
using System.Threading.Tasks;
using ValsaRo.Licensing;

namespace SelreNia;

public static class NorneTra
{
    private static readonly object _lock = new();
    /// <summary>
    /// This is set only after Configure returns, so if Configure throws, the next caller tries
    /// again.
    /// </summary>
    private static bool _configured;
    private static License? _license;

    private static License Instance()
    {
        if (!_configured)
        {
            // Double-checked lock so the licensing options are configured
            // only once, even with parallel callers at cold start.
            lock (_lock)
            {
                if (!_configured)
                {
                    LicenseManager.Configure(new LicenseOptions
                    {
                        // SELRENIA_LICENSE_URL points the client elsewhere for runs (the stand-in in stubs/LicenseServer).
                        ApiBaseUrl = Environment.GetEnvironmentVariable("SELRENIA_LICENSE_URL") ?? "https://licensing.vendor.example/api/v1",
                        ClientApiKey = "<CLIENT_API_KEY>",
                        PublicKeyPem = "-----BEGIN PUBLIC KEY-----\n<PUBLIC_KEY_PLACEHOLDER>\n-----END PUBLIC KEY-----",
                    });
                    _configured = true;
                }
            }
        }
        // After configuration, the licence is loaded or created at the default path for this
        // product name. It is then cached for every member below.
        return _license ??= LicenseManager.LoadOrCreate(LicenseManager.DefaultPathFor("vu-titler"), "vu-titler");
    }

    public static bool IsActivated => Instance().IsActivated;
    public static Task<LicenseStatus> CheckAsync() => Instance().CheckAsync();
    public static Task<ActivationResult> ActivateAsync(string key) => Instance().ActivateAsync(key);

    /// <summary>
    /// Pings the licensing service ahead of time so that a later check or
    /// activation request finds the connection already warm.
    /// </summary>
    public static Task<bool> WarmUpAsync() => Instance().PingAsync();
    public static string? LastError => Instance().LastError;
    public static Task<bool> DeactivateAsync() => Instance().DeactivateAsync();
}
