using System.Text.Json;

namespace ValsaRo.Licensing.Internal;

/// <summary>A gépen tárolt (szerver által aláírt) licenc-dokumentum beolvasása / mentése.</summary>
internal static class LicenseStore
{
    /// <summary>A betöltött dokumentum, vagy <c>null</c> ha nincs, nem olvasható, vagy nem értelmezhető.</summary>
    public static LicenseDocument? Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            string json = File.ReadAllText(path);
            // A file holding the JSON literal null also yields null here.
            return JsonSerializer.Deserialize(json, LicensingJsonContext.Default.LicenseDocument);
        }
        catch
        {
            return null;   // sérült fájl ≈ nincs licenc (a hívó újra aktiválást ajánl)
        }
    }

    public static void Save(string path, LicenseDocument doc)
    {
        string? dir = Path.GetDirectoryName(path);
        // A bare file name has no directory part, so nothing is created and the file lands in the
        // working directory.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        string json = JsonSerializer.Serialize(doc, LicensingJsonContext.Default.LicenseDocument);
        // This overwrites the whole file. Write errors propagate to the caller, unlike in Load and
        // Delete.
        File.WriteAllText(path, json);
    }

    public static void Delete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* best-effort */ }
    }
}
