using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text;
using SelreNia.Models;

namespace SelreNia.Services;

/// <summary>
/// Live reader for the non-Unreal data sources of MASTER → 3.2 Data Source. Every main source
/// (Excel .xlsx/Google Sheet, .csv/Google Sheet, folder of .xlsx/.csv) exposes exactly ONE named
/// sheet — the workbook's own active sheet. Data are returned transposed so rows address 1..Rows
/// and columns A.. for expressions like 1!C2.
/// <para>The folder source is watched through <see cref="ResolveFolderFile"/>: it always reads the
/// newest supported file (sorted by time created; ties broken by latest modified time) and follows
/// automatically when the folder starts containing a newer level file.</para>
///
/// <para><b>Reload-storm containment:</b> <see cref="BeginRefreshRound"/> clears the round cache,
/// and every subsequent <see cref="ReadAsync"/> with <c>shared: true</c> reuses a result decoded
/// within the last few seconds instead of decoding the source again.
/// <see cref="IsAvailableAsync"/> only checks presence and never decodes. Callers that pass
/// <c>shared: false</c> always read real current data.</para>
/// </summary>
public static class DataSourceReader
{
    /// <summary>
    /// One client is shared by all downloads. A request exceeding 15 seconds throws instead of
    /// returning partial text.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// One refresh round's decoded data. <see cref="Cells"/> is empty for an all-empty sheet.
    /// </summary>
    private sealed class ReadResult
    {
        public int Rows;
        public int Cols;
        public Dictionary<(int Row, int Col), string> Cells = new();
        public string Stamp = "";
        public DateTime CreatedUtc;
    }

    // The current refresh round's cache: data source identity → decoded stamped result.
    // Cleared by BeginRefreshRound.
    private static readonly Dictionary<string, ReadResult> _roundCache =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _cacheLock = new();

    // Backstop: a cached result older than this is decoded again instead of being reused.
    private static readonly TimeSpan MaxSharedAge = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Opens a new refresh round by clearing the round cache. Inside the round, every
    /// <see cref="ReadAsync"/> with <c>shared: true</c> decodes its data source at most
    /// once while the cached result is still fresh.
    /// </summary>
    public static void BeginRefreshRound()
    {
        lock (_cacheLock) _roundCache.Clear();
    }

    /// <summary>
    /// The NUL separator keeps Kind and Location from running together into the same key. Keys
    /// compare case-insensitively.
    /// </summary>
    private static string CacheKey(DataSourceConfig c) => c.Kind + "\0" + c.Location;

    public static async Task<(int Rows, int Cols, Dictionary<(int Row, int Col), string> Cells, string Stamp)> ReadAsync(
        DataSourceConfig config, bool shared = false)
    {
        // Unshared reads neither consult nor fill the round cache.
        if (!shared)
            return await ReadCoreAsync(config);

        string key = CacheKey(config);
        lock (_cacheLock)
        {
            // A hit already decoded inside this round and still fresh — reuse it.
            if (_roundCache.TryGetValue(key, out var hit)
                && DateTime.UtcNow - hit.CreatedUtc < MaxSharedAge)
            {
                // The cached Cells dictionary is handed out by reference, so every shared caller
                // in the round sees the same instance and must treat it as read-only.
                return (hit.Rows, hit.Cols, hit.Cells, hit.Stamp);
            }
        }

        // The decode runs outside the lock, so two shared callers that miss together both decode,
        // and the later store overwrites the earlier one. A failed read throws before the store,
        // so nothing is cached for it.
        var r = await ReadCoreAsync(config);
        lock (_cacheLock)
        {
            _roundCache[key] = new ReadResult
            {
                Rows = r.Rows, Cols = r.Cols, Cells = r.Cells, Stamp = r.Stamp,
                CreatedUtc = DateTime.UtcNow,
            };
        }
        return r;
    }

    private static async Task<(int Rows, int Cols, Dictionary<(int Row, int Col), string> Cells, string Stamp)> ReadCoreAsync(
        DataSourceConfig config)
    {
        if (config.Kind == "GoogleSheet")
        {
            string text = await DownloadTextAsync(BuildGoogleCsvUrl(config.Location));
            return await Task.Run(() =>
            {
                var (r, c, cells) = ParseCsv(text);
                return (r, c, cells, ContentStamp(text));
            });
        }

        if (config.Kind == "Folder")
        {
            string folder = config.Location;
            return await Task.Run(() =>
            {
                string? file = ResolveFolderFile(folder);
                // No supported file yields an empty matrix and an empty stamp. Shared mode caches
                // this like any other result.
                if (file is null) return (0, 0, new Dictionary<(int Row, int Col), string>(), "");
                string stamp = FolderStamp(file);
                // Only .xlsx goes to the workbook reader; .csv and .txt are both parsed as CSV.
                if (string.Equals(Path.GetExtension(file), ".xlsx", StringComparison.OrdinalIgnoreCase))
                {
                    var (r, c, cells) = ExcelReaderService.ReadSheetMatrix(file);
                    return (r, c, cells, stamp);
                }
                else
                {
                    var (r, c, cells) = ParseCsv(ReadLocalText(file));
                    return (r, c, cells, stamp);
                }
            });
        }

        if (config.Kind == "Csv")
        {
            if (config.IsRemote)
            {
                string text = await DownloadTextAsync(config.Location);
                return await Task.Run(() =>
                {
                    var (r, c, cells) = ParseCsv(text);
                    return (r, c, cells, ContentStamp(text));
                });
            }
            return await Task.Run(() =>
            {
                string text = ReadLocalText(config.Location);
                var (r, c, cells) = ParseCsv(text);
                return (r, c, cells, FileStamp(config.Location));
            });
        }

        // Default: an .xlsx/.xlsm workbook — the path has been validated good by the caller.
        string path = config.Location;
        return await Task.Run(() =>
        {
            var (r, c, cells) = ExcelReaderService.ReadSheetMatrix(path);
            return (r, c, cells, FileStamp(path));
        });
    }

    /// <summary>Cheap existence probe — no parsing.</summary>
    public static async Task<(bool Available, string? Stamp)> ProbeAsync(DataSourceConfig config)
    {
        if (config is null || !config.IsValid) return (false, null);
        // Remote sources are not contacted here, so no stamp is available until a real read.
        if (config.IsRemote) return (true, null);   // remote: resolves on first read
        string path = config.Location;
        if (config.IsFolder)
        {
            var (has, stamp) = await Task.Run(() =>
            {
                string? file = ResolveFolderFile(path);
                return file is null ? (false, null) : (true, FolderStamp(file));
            });
            return (has, stamp);
        }
        else
        {
            string stamp = await Task.Run(() => FileStamp(path));
            return stamp.Length > 0 ? (true, stamp) : (false, null);
        }
    }

    /// <summary>
    /// Cheap runtime availability check that never decodes: does the data source have something
    /// that can resolve right now? Remote sources always count as available.
    /// </summary>
    public static async Task<bool> IsAvailableAsync(DataSourceConfig config)
    {
        if (config is null || !config.IsValid) return false;
        if (config.IsRemote) return true;
        string path = config.Location;
        if (config.IsFolder)
            return await Task.Run(() => ResolveFolderFile(path) != null);
        return await Task.Run(() => File.Exists(path));
    }

    /// <summary>
    /// Chooses the file the folder source should read: among the folder's .xlsx/.csv/.txt
    /// files directly inside <paramref name="folderPath"/> (non-recursive), the latest by
    /// creation time, ties broken by latest modified time (then by path). Null when the
    /// folder is missing or holds no supported file.
    /// </summary>
    public static string? ResolveFolderFile(string folderPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath)) return null;
            string? best = null;
            DateTime bestCreated = DateTime.MinValue;
            DateTime bestWrite = DateTime.MinValue;
            foreach (string path in Directory.EnumerateFiles(folderPath))
            {
                string ext = Path.GetExtension(path);
                if (Array.IndexOf(FolderExtensions, ext.ToLowerInvariant()) < 0) continue;
                DateTime created, write;
                try
                {
                    var info = new FileInfo(path);
                    created = info.CreationTimeUtc;
                    write = info.LastWriteTimeUtc;
                }
                catch { continue; }
                // Order is creation time, then write time, then ordinal path. The null check makes
                // the first supported file win even if its times equal DateTime.MinValue.
                if (best is null || created > bestCreated
                    || (created == bestCreated && write > bestWrite)
                    || (created == bestCreated && write == bestWrite
                        && string.CompareOrdinal(path, best) > 0))
                {
                    best = path;
                    bestCreated = created;
                    bestWrite = write;
                }
            }
            return best;
        }
        catch { return null; }
    }

    private static readonly string[] FolderExtensions = { ".xlsx", ".csv", ".txt" };

    /// <summary>
    /// The path is part of the stamp, so a newer file with the same write time and length as the
    /// old one still changes the stamp.
    /// </summary>
    private static string FolderStamp(string file) => file != null ? file + "|" + FileStamp(file) : "";

    private static string FileStamp(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            // An empty stamp means missing or unreadable, and ProbeAsync relies on that to report
            // unavailable.
            return fi.Exists ? fi.LastWriteTimeUtc.Ticks + ":" + fi.Length : "";
        }
        catch { return ""; }
    }

    // Content stamp for remote sources: derived from the downloaded text, so unchanged data
    // yields the same stamp. Length + 31-prime hash is not cryptographic, just a cheap,
    // well-spread change indicator.
    private static string ContentStamp(string text)
    {
        int h = 17;
        // Overflow wraps on purpose. "ab" gives 17*31+97 = 624, then 624*31+98 = 19442, so the
        // stamp is "2:19442".
        foreach (char ch in text) h = unchecked(h * 31 + ch);
        return text.Length + ":" + h;
    }

    private static string ReadLocalText(string path)
    {
        // FileShare.ReadWrite lets the file be read while another program still has it open for
        // writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    private static async Task<string> DownloadTextAsync(string url)
    {
        using var resp = await _http.GetAsync(url);
        // A non-success status throws, so an error page is never parsed as CSV.
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStringAsync();
    }

    /// <summary>Converts a Google Sheets share/browse link into its CSV export URL (gid
    /// preserved when present). A URL that already targets CSV output passes through.</summary>
    public static string BuildGoogleCsvUrl(string url)
    {
        string u = (url ?? "").Trim();
        if (u.Length == 0) return u;
        // Links that already ask for CSV are returned unchanged, gid included.
        if (u.Contains("output=csv") || u.Contains("format=csv")) return u;
        // Prefer the sheet ID present in the URL itself; never reuse another address's.
        string? gid = ExtractGid(u);
        // "…/edit#gid=42" appends "&gid=42". Without a gid, Google's default sheet is exported.
        string gidPart = gid == null ? "" : "&gid=" + gid;
        // Published-to-web link (/spreadsheets/d/e/<token>/pubhtml): its token IS the CSV key.
        // Keep the token, switch to pub?output=csv.
        int epos = u.IndexOf("/spreadsheets/d/e/", StringComparison.OrdinalIgnoreCase);
        if (epos >= 0)
        {
            string token = TakeSegment(u, epos + "/spreadsheets/d/e/".Length);
            return "https://docs.google.com/spreadsheets/d/e/" + token + "/pub?output=csv&single=true" + gidPart;
        }
        int pos = u.IndexOf("/spreadsheets/d/", StringComparison.OrdinalIgnoreCase);
        // Without a /spreadsheets/d/ segment, the whole trimmed input is used as the sheet ID.
        string id = pos < 0 ? u : TakeSegment(u, pos + "/spreadsheets/d/".Length);
        return "https://docs.google.com/spreadsheets/d/" + id + "/export?format=csv" + gidPart;
    }

    /// <summary>Google's own sheet ID from a share link (fragment/query spellings, case-blind).</summary>
    private static string? ExtractGid(string u)
    {
        // Markers are tried in this list order, not by position in the URL. A marker followed by
        // no digits is skipped.
        foreach (string marker in new[] { "#gid=", "&gid=", "?gid=" })
        {
            int i = u.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (i < 0) continue;
            int start = i + marker.Length, end = start;
            while (end < u.Length && char.IsDigit(u[end])) end++;
            if (end > start) return u.Substring(start, end - start);
        }
        return null;
    }

    /// <summary>Path segment starting at <paramref name="start"/>, cut at /, ? or #.</summary>
    private static string TakeSegment(string u, int start)
    {
        int end = start;
        while (end < u.Length && u[end] != '/' && u[end] != '?' && u[end] != '#') end++;
        return u.Substring(start, end - start);
    }

    /// <summary>
    /// Minimal RFC-4180-ish CSV parse → transposed cell map (field text trimmed, BOM dropped,
    /// separator auto-detected among , ; and tab).
    /// </summary>
    public static (int Rows, int Cols, Dictionary<(int Row, int Col), string> Cells) ParseCsv(string text)
    {
        var cells = new Dictionary<(int Row, int Col), string>();
        if (string.IsNullOrEmpty(text)) return (0, 0, cells);
        // Drops a leading BOM still present in the text, such as downloaded content.
        if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
        char sep = DetectSeparator(text);
        int row = 1, col = 1, maxRow = 0, maxCol = 0;
        var field = new StringBuilder();
        void EndField()
        {
            string val = field.ToString().Trim();
            // Blank or whitespace-only fields are not stored, but the column still advances.
            // "a,,c" gives (1,1)=a and (1,3)=c with Cols 3, and a row of only blanks never raises
            // Rows.
            if (val.Length > 0)
            {
                cells[(row, col)] = val;
                if (row > maxRow) maxRow = row;
                if (col > maxCol) maxCol = col;
            }
            field.Clear();
            col++;
        }
        bool inQuotes = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (inQuotes)
            {
                if (ch == '"')
                {
                    // A doubled quote inside a quoted field is one literal quote. Separators, CR
                    // and LF inside quotes stay in the field.
                    if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else inQuotes = false;
                }
                else field.Append(ch);
            }
            else if (ch == '"') inQuotes = true;
            else if (ch == sep) EndField();
            else if (ch == '\r') continue;
            else if (ch == '\n') { EndField(); row++; col = 1; }
            else field.Append(ch);
        }
        // Flushes a last line with no trailing newline. After a trailing newline, col is back at 1
        // and the field is empty, so no phantom row is added.
        if (field.Length > 0 || col > 1) EndField();
        return (maxRow, maxCol, cells);
    }

    private static char DetectSeparator(string text)
    {
        int comma = 0, semi = 0, tab = 0;
        bool inQ = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (ch == '"') inQ = !inQ;
            else if (!inQ)
            {
                if (ch == '\n') break;
                if (ch == ',') comma++;
                else if (ch == ';') semi++;
                else if (ch == '\t') tab++;
            }
        }
        // Only the first line outside quotes is counted. Ties go to comma, and semicolon wins a
        // tie with tab: "a;b,c" counts 1 and 1 and picks ','.
        if (semi > comma && semi >= tab) return ';';
        if (tab > comma && tab > semi) return '\t';
        return ',';
    }
}
