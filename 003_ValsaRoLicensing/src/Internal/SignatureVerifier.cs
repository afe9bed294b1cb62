/*
 * Checks that a license payload really came from the license server. Verify rebuilds a fixed text
 * form of the payload, encodes it as UTF-8 and checks an RSA PKCS#1 v1.5 SHA-256 signature against
 * a PEM public key. Blank or non-Base64 signatures, unreadable keys and crypto errors all become
 * false, so callers never see an exception.
 */
using System.Security.Cryptography;
using System.Text;

namespace ValsaRo.Licensing.Internal;

/// <summary>
/// Internal helper for verifying signed payloads returned by the license server. Kept
/// internal rather than public because verification is an implementation detail of
/// remote activation -- SDK consumers never sign or verify payloads themselves, so
/// there's no reason to expose this surface.
/// </summary>
internal static class SignatureVerifier
{
    // Verifies the RSA-SHA256 signature over the canonical payload encoding. The
    // encoding must match what the license server signed exactly.
    public static bool Verify(LicensePayload payload, string signature, string publicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(signature))
        {
            return false;
        }

        byte[] signatureBytes;
        try
        {
            // A malformed signature is simply a failed verification.
            signatureBytes = Convert.FromBase64String(signature);
        }
        catch (FormatException)
        {
            return false;
        }

        var canonical = Canonical(payload);
        var canonicalBytes = Encoding.UTF8.GetBytes(canonical);

        try
        {
            // A new RSA instance per call, disposed on exit, so no key state is shared between
            // calls.
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            // VerifyData returns false for a mismatched signature instead of throwing.
            return rsa.VerifyData(canonicalBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        // A PEM with no readable key (such as the placeholder) throws ArgumentException: not verified either.
        catch (Exception e) when (e is CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    // Compact-JSON form of the payload in a fixed field order; field values are
    // inserted as they are, without escaping.
    public static string Canonical(LicensePayload payload)
    {
        // Output is byte-for-byte sensitive: changing field order, spacing or quoting invalidates
        // every existing signature. A null field concatenates as an empty string.
        return "{" +
               "\"serial\":\"" + payload.Serial + "\"," +
               "\"hardwareId\":\"" + payload.HardwareId + "\"," +
               "\"productSlug\":\"" + payload.ProductSlug + "\"," +
               "\"activatedAt\":\"" + payload.ActivatedAt + "\"," +
               "\"lastCheckIn\":\"" + payload.LastCheckIn + "\"" +
               "}";
    }
}
