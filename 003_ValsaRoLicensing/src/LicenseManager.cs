namespace ValsaRo.Licensing;

/// <summary>
/// A licenckezelés belépési pontja egy videóalkalmazásból. Minimális kérés-átadás és aggregálás;
/// az üzleti logika a szerveron fut. Titkos kulcs sosem szerepel ezen a kliens-oldalon
/// (csak egy nyilvános, aláírás-ellenőrző kulcs).
/// </summary>
public static class LicenseManager
{
    /// <summary>
    /// These defaults apply until Configure is called.
    /// </summary>
    private static LicenseOptions _options = new();

    /// <summary>Beállítja a szerver-URL-t, API-kulcsot, nyilvános kulcsot. Egyszer, indításkor hívandó.</summary>
    public static void Configure(LicenseOptions options) => _options = options ?? throw new ArgumentNullException(nameof(options));

    /// <summary>
    /// Betölti a licenckulcs-fájlt (license.json), ha van. Hiányzó fájl nem hiba — a visszaadott
    /// <see cref="License"/>-en <see cref="License.IsActivated"/> false lesz (onboarding szükséges).
    /// </summary>
    public static License LoadOrCreate(string path, string productSlug)
    {
        // Whitespace-only values are rejected, as well as null and empty ones.
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A licenc fájl elérési útja kötelező.", nameof(path));
        if (string.IsNullOrWhiteSpace(productSlug)) throw new ArgumentException("A productSlug kötelező.", nameof(productSlug));
        // Each License keeps the options object passed here. A later Configure replaces the field,
        // not that object, so Configure must run before this call.
        return new License(path, productSlug, _options);
    }

    /// <summary>Alapértelmezett kulcs-fájl elérési út egy terméknévből (pl. "VideoToMP4").</summary>
    public static string DefaultPathFor(string productName) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "ValsaRo", productName, "license.json");
}
