namespace ValsaRo.Licensing;

/// <summary>Konfiguráció a licenckezelő kliens számára.</summary>
public class LicenseOptions
{
    /// <summary>A licencszerver API-gyökere.</summary>
    public string ApiBaseUrl { get; set; } = "https://license-server.example/api/v1";

    /// <summary>A kliens API-kulcsa (az "X-Client-Key" fejlécben megy a szerverhez).</summary>
    public string ClientApiKey { get; set; } = "vu_pub_CHANGE_ME";

    /// <summary>Nyilvános aláírás-ellenőrző kulcs (PEM). A titkosat a szerver tartja.</summary>
    public string PublicKeyPem { get; set; } =
        "-----BEGIN PUBLIC KEY-----\nCSERELD_LE_A_VALODI_PUBLIKUS_KULCSRA\n-----END PUBLIC KEY-----";

    /// <summary>Időközönként a szerverrel való ellenőrzés gyakorisága (napban).</summary>
    public int CheckInIntervalDays { get; } = 15;

    /// <summary>Offline-türelem (nap): az ellenőrzési időköz után ennyi ideig még érvényes marad a helyben tárolt licenc.</summary>
    public int GracePeriodDays { get; } = 3;

    /// <summary>A kliens verziója (a frissítési-ellenőrzéshez); üres esetén az entry-assembly verziója lesz.</summary>
    public string? ClientVersion { get; } = null;

    /// <summary>Hálózati hívások időkorlátja (mp).</summary>
    public int HttpTimeoutSeconds { get; } = 20;
}
