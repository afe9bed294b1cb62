using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Avalonia.Media.Imaging;

namespace SelreNia.Services;

/// <summary>
/// A .selreniatemplate is stored as a ZIP package: template.json plus every
/// image asset. Embedded images are read straight from the package, so the
/// source folder never needs the original images.
///
/// A plain .json path is still accepted as a legacy library entry, so nothing
/// already on disk breaks.
/// </summary>
public static class TemplatePackage
{
    private const string TemplateJsonEntry = "template.json";
    private const string EmbeddedFolder = "images/";

    // ZIP local-file-header magic: PK\x03\x04
    public static bool IsZip(string path)
    {
        // Empty, missing, unreadable or shorter-than-4-byte files all return false. ReadByte
        // returns -1 at end of file.
        if (string.IsNullOrEmpty(path)) return false;
        try
        {
            using var fs = File.OpenRead(path);
            return fs.ReadByte() == 0x50 && fs.ReadByte() == 0x4B
                && fs.ReadByte() == 0x03 && fs.ReadByte() == 0x04;
        }
        catch { return false; }
    }

    /// <summary>
    /// Embedded paths are archive-relative "images/..." names. Backslashes are normalised so
    /// Windows-style paths match too.
    /// </summary>
    public static bool IsEmbedded(string? imagePath) =>
        !string.IsNullOrEmpty(imagePath)
        && imagePath.Replace('\\', '/').StartsWith(EmbeddedFolder, StringComparison.OrdinalIgnoreCase);

    /// <summary>Reads the template JSON from a package, or the raw .json file.</summary>
    public static string ReadJson(string path)
    {
        if (IsZip(path))
        {
            // A package without template.json throws InvalidDataException. Nothing here catches
            // it, so LoadTemplate's caller sees the error.
            using var archive = ZipFile.OpenRead(path);
            var entry = archive.GetEntry(TemplateJsonEntry)
                ?? throw new InvalidDataException("template.json not found in package");
            using var stream = entry.Open();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }
        // Any file that is not a zip is read as text, whatever its extension.
        return File.ReadAllText(path);
    }

    public static byte[]? ReadImageBytes(string path, string? imagePath)
    {
        if (string.IsNullOrEmpty(imagePath)) return null;
        try
        {
            if (IsEmbedded(imagePath) && IsZip(path))
            {
                using var archive = ZipFile.OpenRead(path);
                var entry = archive.GetEntry(imagePath.Replace('\\', '/'));
                if (entry is null) return null;
                using var stream = entry.Open();
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                return ms.ToArray();
            }
            // A relative path here resolves against the process's current directory.
            return File.Exists(imagePath) ? File.ReadAllBytes(imagePath) : null;
        }
        catch { return null; }
    }

    /// <summary>Decodes an image for display. Returns null when unreadable.</summary>
    public static Bitmap? LoadImage(string path, string? imagePath)
    {
        var bytes = ReadImageBytes(path, imagePath);
        if (bytes is null) return null;
        try
        {
            // The image is decoded from an in-memory copy, so the archive is already closed by
            // this point.
            using var ms = new MemoryStream(bytes);
            return new Bitmap(ms);
        }
        catch { return null; }
    }

    /// <summary>
    /// Rewrites a package's template.json while keeping whatever images it
    /// already carries. This is how the editor saves edits without ever needing
    /// the original files.
    /// </summary>
    public static void WriteJsonPreservingImages(string path, string json)
    {
        if (IsZip(path))
        {
            var keep = new List<(string Name, byte[] Bytes)>();
            // Every entry is copied into memory and the archive is closed before Save runs,
            // because Save replaces this same file.
            using (var archive = ZipFile.OpenRead(path))
            {
                foreach (var entry in archive.Entries)
                {
                    // The old template.json is dropped, and Save writes the new one.
                    if (entry.FullName.Equals(TemplateJsonEntry, StringComparison.OrdinalIgnoreCase))
                        continue;
                    using var stream = entry.Open();
                    using var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    keep.Add((entry.FullName, ms.ToArray()));
                }
            }
            Save(path, json, keep);
        }
        else
        {
            File.WriteAllText(path, json);
        }
    }

    /// <summary>
    /// Writes a package to a temp file first, then swaps it in, so a
    /// crash mid-save cannot leave a half-written template behind.
    /// </summary>
    public static void Save(string path, string json, IEnumerable<(string Name, byte[] Bytes)> images)
    {
        // The temp file always sits next to the target. File.Create overwrites any leftover from
        // an earlier save.
        var tempPath = path + ".tmp";
        using (var fs = File.Create(tempPath))
        using (var archive = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            // template.json is always the first entry. Images are stored without compression.
            var jsonEntry = archive.CreateEntry(TemplateJsonEntry, CompressionLevel.Optimal).Open();
            // UTF-8 is written without a byte-order mark.
            using (var writer = new StreamWriter(jsonEntry, new UTF8Encoding(false)))
                writer.Write(json);

            foreach (var (name, bytes) in images)
            {
                using var entry = archive.CreateEntry(name, CompressionLevel.NoCompression).Open();
                entry.Write(bytes, 0, bytes.Length);
            }
        }

        // File.Move throws when the destination exists, so the old package is deleted first.
        if (File.Exists(path)) File.Delete(path);
        File.Move(tempPath, path);
    }
}
