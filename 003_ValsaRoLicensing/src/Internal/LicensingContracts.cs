/*
 * Defines the JSON shapes exchanged with the licence server and stored on disk, with each property
 * mapped to a snake_case name. ApiClient serializes the three request types; ApiResponse is what
 * it deserializes, and its License field carries the same LicenseDocument that LicenseStore writes
 * to the key file. Non-nullable strings default to "" and Payload to a new object, so a field
 * missing from the JSON leaves a usable value instead of null.
 */
using System.Text.Json.Serialization;

namespace ValsaRo.Licensing.Internal;

// Belső szerződés-rétegek — NEM publikus API.

internal sealed class ActivateRequest
{
    [JsonPropertyName("serial")]        public string Serial { get; set; } = "";
    [JsonPropertyName("product_slug")]  public string ProductSlug { get; set; } = "";
    [JsonPropertyName("hardware_id")]   public string HardwareId { get; set; } = "";
    [JsonPropertyName("machine_name")]  public string MachineName { get; set; } = "";
    /// <summary>
    /// ClientVersion is nullable in the contract, though ApiClient always fills it.
    /// </summary>
    [JsonPropertyName("client_version")] public string? ClientVersion { get; set; }
}

/// <summary>
/// Body for the periodic check-in; it matches activation except that no machine name is sent.
/// </summary>
internal sealed class CheckinRequest
{
    [JsonPropertyName("serial")]        public string Serial { get; set; } = "";
    [JsonPropertyName("product_slug")]  public string ProductSlug { get; set; } = "";
    [JsonPropertyName("hardware_id")]   public string HardwareId { get; set; } = "";
    [JsonPropertyName("client_version")] public string? ClientVersion { get; set; }
}

/// <summary>
/// Body for server-side release of this machine's activation.
/// </summary>
internal sealed class DeactivateRequest
{
    [JsonPropertyName("serial")]        public string Serial { get; set; } = "";
    [JsonPropertyName("product_slug")]  public string ProductSlug { get; set; } = "";
    [JsonPropertyName("hardware_id")]   public string HardwareId { get; set; } = "";
}

/// <summary>Az aláírt licencdokumentum (a kulcsfájlban és a szerver válaszában egyaránt).</summary>
internal sealed class LicenseDocument
{
    /// <summary>
    /// Initialised so that a document whose JSON omits payload still has a non-null Payload to
    /// verify against.
    /// </summary>
    [JsonPropertyName("payload")]      public LicensePayload Payload { get; set; } = new();
    /// <summary>
    /// License.VerifyLocal checks this value against Payload with the configured public key; a
    /// document is accepted only if that check passes.
    /// </summary>
    [JsonPropertyName("signature")]    public string Signature { get; set; } = "";
    [JsonPropertyName("issued_at")]    public string IssuedAt { get; set; } = "";
}

/// <summary>
/// Dates are kept as strings and parsed on demand by License.TryParseIso, so a malformed value only
/// matters where it is read.
/// </summary>
internal sealed class LicensePayload
{
    [JsonPropertyName("serial")]        public string Serial { get; set; } = "";
    [JsonPropertyName("product_slug")]  public string ProductSlug { get; set; } = "";
    [JsonPropertyName("hardware_id")]   public string HardwareId { get; set; } = "";
    [JsonPropertyName("activated_at")]  public string? ActivatedAt { get; set; }
    /// <summary>
    /// CheckAsync measures offline time from this value; if it is missing or unparsable the licence
    /// reports NotActivated before any network call.
    /// </summary>
    [JsonPropertyName("last_check_in")] public string? LastCheckIn { get; set; }
    [JsonPropertyName("expires_at")]    public string? ExpiresAt { get; set; }   // null = örökösen érvényes
}

/// <summary>A szerver válaszobjektuma aktiválásnál / ellenőrzésnél. Az aláírt licencdoboz "license" alatt ül.</summary>
internal sealed class ApiResponse
{
    /// <summary>
    /// Ok alone does not decide the outcome; activation also requires Result "Success" and a
    /// License, and check-in looks at Valid.
    /// </summary>
    [JsonPropertyName("ok")]      public bool Ok { get; set; }
    [JsonPropertyName("result")]  public string? Result { get; set; }   // "Success" | "AlreadyActivatedElsewhere" | ...
    /// <summary>
    /// This is three-state: true with a verified License means Active, false means the server
    /// revoked the licence, and null makes CheckAsync fall back to the offline calculation.
    /// </summary>
    [JsonPropertyName("valid")]   public bool? Valid { get; set; }
    [JsonPropertyName("license")] public LicenseDocument? License { get; set; }
    /// <summary>
    /// License.CaptureVersionInfo copies this and RecommendedVersion after every response that
    /// parses.
    /// </summary>
    [JsonPropertyName("min_required_version")] public string? MinRequiredVersion { get; set; }
    [JsonPropertyName("recommended_version")]  public string? RecommendedVersion { get; set; }
    [JsonPropertyName("error")]   public string? Error { get; set; }
}
