/*
 * Represents one machine's licence. The constructor loads the signed document from disk, and
 * IsActivated and CheckAsync re-check it locally each time: the signature, the product slug, and
 * the current hardware id. ActivateAsync and CheckAsync call the server through ApiClient and
 * accept a returned document only after the same local check, then keep it in _doc and persist it
 * with LicenseStore. When the server cannot be reached or gives no clear answer, CheckAsync works
 * out the status from the days since the stored last check-in. LastError and the version fields
 * change as side effects of network calls.
 */
using System.Globalization;
using ValsaRo.Licensing.Internal;

namespace ValsaRo.Licensing;

/// <summary>
/// Egy gép aktív licence. A hívó alkalmazás <see cref="LicenseManager.LoadOrCreate"/> eredményeképp kapja meg.
/// Minden hálózati hívás a <see cref="LicenseOptions"/>-ben beállított végponton és timeouton át működik; ha
/// a szerver nem válaszol, <see cref="CheckAsync"/>/<see cref="ActivateAsync"/>
/// a megfelelő <see cref="LicenseStatus"/>/<see cref="ActivationResult"/> értéket adja (offline-first).
/// </summary>
public class License
{
    private readonly string _path;
    private readonly string _productSlug;
    private readonly LicenseOptions _opt;
    private readonly ApiClient _api;
    /// <summary>
    /// This in-memory copy mirrors the key file; it is null when no readable file existed, and
    /// again after local deactivation.
    /// </summary>
    private LicenseDocument? _doc;

    /// <summary>
    /// Written only inside CaptureVersionInfo, after each parsed server response.
    /// </summary>
    private string? MinRequiredVersion { set => _minRequiredVersion = value; }
    private string? RecommendedVersion { set => _recommendedVersion = value; }
    private bool UpdateRecommended { set => _updateRecommended = value; }
    private string? _minRequiredVersion;
    private string? _recommendedVersion;
    private bool _updateRecommended;

    /// <summary>A legutóbbi hálózati hívás legfőbb szöveges hibaüzenete (pl. „Időtúllépés.”), vagy <c>null</c> sikeres hívásnál / ha még nem volt hálózati hiba.</summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Loading does not verify anything; an unsigned or foreign file is kept in _doc and rejected
    /// later by VerifyLocal.
    /// </summary>
    internal License(string path, string productSlug, LicenseOptions opt)
    {
        _path = path;
        _productSlug = productSlug;
        _opt = opt;
        _api = new ApiClient(opt);
        _doc = LicenseStore.Load(path);
    }

    /// <summary>Van-e eltárolt, érvényes (lokálisan ellenőrzött) licenc. Offline is használható.</summary>
    public bool IsActivated => _doc is not null && VerifyLocal(_doc);

    /// <summary>Sorozatszám beváltása: token/licenc fájl cseréje a szerver válaszaiból. Hálózat kell hozzá.</summary>
    public async Task<ActivationResult> ActivateAsync(string serial)
    {
        // Malformed serials are rejected without a network round trip; validation sees the raw
        // input, while the server receives the trimmed value.
        if (!SerialValidator.IsValid(serial)) return ActivationResult.InvalidSerial;       // ne kérdezzünk meg feleslegesen

        ApiResponse? resp;
        try
        {
            resp = await _api.ActivateAsync(serial.Trim(), _productSlug, Internal.HardwareId.Current(), Environment.MachineName, ClientVersion(), CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A timeout from the linked token is reported as "Időtúllépés."; other failures keep
            // their own message.
            LastError = ex is OperationCanceledException ? "Időtúllépés." : ex.Message;
            return ActivationResult.ServerUnreachable;
        }
        LastError = null;

        CaptureVersionInfo(resp);

        // All three conditions must hold; for example, Result "Success" with no License falls
        // through to the switch and yields InvalidSerial.
        if (resp.Ok && resp.Result == "Success" && resp.License is not null)
        {
            // The server's document must pass the same signature, product and hardware checks as a
            // stored one before it replaces local state.
            if (!VerifyLocal(resp.License))
            {
                LastError = "A szerver válaszának aláírása/gépazonosítója érvénytelen.";
                return ActivationResult.ServerUnreachable;   // a „szerver hibás választ adott”-at a hívó ugyanúgy az „elérés” kategóriába sorolja
            }
            // Memory is updated before the file; if Save throws, the exception propagates from
            // ActivateAsync.
            _doc = resp.License;
            LicenseStore.Save(_path, _doc);
            return ActivationResult.Success;
        }

        // Any result not listed here, including null, is reported as InvalidSerial.
        return resp.Result switch
        {
            "AlreadyActivatedElsewhere" => ActivationResult.AlreadyActivatedElsewhere,
            "WrongProduct"              => ActivationResult.WrongProduct,
            "UpdateRequired"            => ActivationResult.UpdateRequired,
            _                           => ActivationResult.InvalidSerial
        };
    }

    /// <summary>Kapcsolódáspróba a szerverhez. Nemleges válasznál <c>false</c>.</summary>
    public async Task<bool> PingAsync(CancellationToken ct = default)
    {
        try { return await _api.PingAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) { LastError = ex is OperationCanceledException ? "Időtúllépés." : ex.Message; return false; }
    }

    /// <summary>
    /// Periodikus ellenőrzés; időnként hívandó.
    /// </summary>
    public async Task<LicenseStatus> CheckAsync()
    {
        if (_doc is null) return LicenseStatus.NotActivated;
        if (!VerifyLocal(_doc)) return LicenseStatus.NotActivated;

        DateTime lastCheck;
        // Without a parsable last check-in the licence counts as not activated, even if its
        // signature is valid.
        if (!TryParseIso(_doc.Payload.LastCheckIn, out lastCheck)) return LicenseStatus.NotActivated;

        // Age is computed from the stored document before the server is contacted, so the offline
        // fallback uses the previous check-in time.
        double days = (DateTime.UtcNow - lastCheck).TotalDays;

        try
        {
            ApiResponse? check = await _api.CheckinAsync(_doc.Payload.Serial, _productSlug, Internal.HardwareId.Current(), ClientVersion(), CancellationToken.None).ConfigureAwait(false);
            CaptureVersionInfo(check);
            // A fresh document is adopted only if it verifies locally; this also advances
            // LastCheckIn for the next offline calculation.
            if (check is not null && check.Ok && check.Valid == true && check.License is not null && VerifyLocal(check.License))
            {
                _doc = check.License;
                LicenseStore.Save(_path, _doc);
                return LicenseStatus.Active;
            }
            // An explicit Valid=false wipes the key file, so the next check returns NotActivated
            // immediately.
            if (check is not null && check.Ok && check.Valid == false)              // a szerver visszavonta a licencet
            {
                await DeactivateLocalStateAsync().ConfigureAwait(false);
                return LicenseStatus.NotActivated;
            }
        }
        catch { /* hálózati hiba, fallbacks */ }

        // This is reached on a network exception, on Ok=false, on Valid=null, or on a returned
        // document that fails verification.
        return OfflineStatus(days);
    }

    private LicenseStatus OfflineStatus(double days)
    {
        // With the defaults (15 and 3): 10 days gives Active, 16 gives GracePeriod, exactly 18
        // still gives GracePeriod because the bound is inclusive, and 18.5 gives Expired.
        if (days < _opt.CheckInIntervalDays) return LicenseStatus.Active;
        if (days <= _opt.CheckInIntervalDays + _opt.GracePeriodDays) return LicenseStatus.GracePeriod;
        return LicenseStatus.Expired;
    }

    /// <summary>
    /// A helyben tárolt licenc törlése (a szerver értesítése nélkül).
    /// </summary>
    public Task DeactivateLocalStateAsync()
    {
        // The in-memory copy is cleared first, so IsActivated turns false even if deleting the
        // file fails silently.
        _doc = null;
        LicenseStore.Delete(_path);
        return Task.CompletedTask;
    }

    public async Task<bool> DeactivateAsync()
    {
        // With no loaded document the server is not contacted, and the local state is still
        // cleared with a true result.
        string? serial = _doc?.Payload.Serial;
        if (serial is not null)
        {
            // A server failure returns false and leaves the local licence untouched; the response
            // content itself is not examined.
            try { await _api.DeactivateAsync(serial, _productSlug, Internal.HardwareId.Current(), CancellationToken.None).ConfigureAwait(false); }
            catch { return false; }
        }
        await DeactivateLocalStateAsync().ConfigureAwait(false);
        return true;
    }

    private bool VerifyLocal(LicenseDocument doc)
    {
        if (!SignatureVerifier.Verify(doc.Payload, doc.Signature, _opt.PublicKeyPem)) return false;
        if (!string.Equals(doc.Payload.ProductSlug, _productSlug, StringComparison.Ordinal)) return false;
        // The hardware id is recomputed on every verification, so a document copied to another
        // machine fails here.
        if (!string.Equals(doc.Payload.HardwareId, Internal.HardwareId.Current(), StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>
    /// The recommended flag is reset on each response and set only when both versions parse; for
    /// example, client "1.2.0" against recommended "1.3" gives true.
    /// </summary>
    private void CaptureVersionInfo(ApiResponse? resp)
    {
        if (resp is null) return;
        MinRequiredVersion = resp.MinRequiredVersion;
        RecommendedVersion = resp.RecommendedVersion;
        UpdateRecommended = false;
        if (!string.IsNullOrWhiteSpace(resp.RecommendedVersion)
            && Version.TryParse(ClientVersion(), out Version? cur)
            && Version.TryParse(resp.RecommendedVersion, out Version? rec))
            UpdateRecommended = cur < rec;
    }

    /// <summary>
    /// An explicit option wins; otherwise the entry assembly's version is used, and "0.0.0" if
    /// neither is available.
    /// </summary>
    private string ClientVersion() => !string.IsNullOrWhiteSpace(_opt.ClientVersion)
        ? _opt.ClientVersion
        : System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0";

    /// <summary>
    /// Strings without an offset are read as UTC and offset strings are converted to UTC, so the
    /// result can be subtracted from DateTime.UtcNow directly.
    /// </summary>
    private static bool TryParseIso(string? s, out DateTime dt) => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out dt);
}
