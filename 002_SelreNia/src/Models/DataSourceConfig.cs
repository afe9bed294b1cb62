using System;
using System.IO;

namespace SelreNia.Models;

/// <summary>
/// Source of bound text. The file variants mean a local text file; its
/// <b>contents</b> are the bound value. Id/Href are not local files but the
/// same shape: an opaque record identifier, or an http(s) URL whose body becomes
/// the bound value.
/// </summary>
public static class DataSourceKind
{
    /// <summary>
    /// These tokens are written into the settings JSON and compared with exact, case-sensitive
    /// equality. Renaming one or changing its case stops previously saved sources from matching
    /// their kind.
    /// </summary>
    public const string Folder = "folder";
    public const string TextFile = "textfile";
    public const string Csv = "csv";
    public const string Tsv = "tsv";

    /// <summary>An opaque external record key to resolve.</summary>
    public const string Id = "id";
    /// <summary>An http(s) URL to fetch from; its whole body is the bound value.</summary>
    public const string Href = "href";
}

/// <summary>
/// How a module's bound text gets its value. A module either matches a fixed
/// value, or points at a data source (file contents, or a row/field of a CSV/TSV
/// file) so the value can be swapped without editing the project.
///
/// Refresh is how the value stays current:
///   * AutoRefresh on + RefreshSeconds &gt; 0  -- refresh on a timer,
///   * AutoRefresh on + RefreshSeconds == 0  -- change only when the source file is
///     modified (file watching; CSV/TSV and text files),
///   * AutoRefresh off (the default)         -- refresh only when requested.
/// </summary>
public class DataSourceConfig
{
    /// <summary>Source kind token (see <see cref="DataSourceKind"/>); empty = never.</summary>
    public string Kind { get; set; } = "";

    /// <summary>
    /// Where the data comes from: the folder a Folder source watches, the text
    /// file a text source reads from, or the CSV/TSV file a tabular source reads
    /// from. Empty = not configured.
    /// </summary>
    public string Location { get; set; } = "";

    /// <summary>
    /// For CSV/TSV sources: whether the file's first row names the columns.
    /// </summary>
    public bool FirstRowIsHeader { get; set; } = true;

    /// <summary>Whether the value refreshes automatically. Off = manual only.</summary>
    public bool AutoRefresh { get; set; }

    /// <summary>
    /// Automatic refresh period in seconds. Only used while <see cref="AutoRefresh"/> is on.
    /// When that is on and this is 0, the value changes only when the source file is
    /// modified (file watching).
    /// </summary>
    public double RefreshSeconds { get; set; }

    /// <summary>
    /// The smallest refresh interval that will ever actually be used, in
    /// seconds. 0 imposes no floor.
    /// </summary>
    public double MinAllowedRefreshSeconds { get; private set; }

    /// <summary>The <see cref="RefreshSeconds"/> that is actually used: the configured value,
    /// raised to <see cref="MinAllowedRefreshSeconds"/> when that is larger.</summary>
    public double EffectiveRefreshSeconds => Math.Max(RefreshSeconds, MinAllowedRefreshSeconds);

    /// <summary>
    /// For CSV/TSV sources: only swap the displayed value when the watched
    /// value has changed since the last refresh.
    /// </summary>
    public bool RefreshOnlyOnChange { get; set; }

    /// <summary>Pauses refresh: while true the value is held (no reload, no auto-advance) until cleared.</summary>
    public bool RefreshPaused { get; set; }

    /// <summary>True while an auto-refresh for these <see cref="AutoRefresh"/> settings is actually driving this module.</summary>
    public bool IsAutoRefreshActive => AutoRefresh && !RefreshPaused;

    /// <summary>True when this source is fetched remotely (an <see cref="DataSourceKind.Id"/> or
    /// <see cref="DataSourceKind.Href"/> source) rather than read from local disk.</summary>
    public bool IsRemote => Kind == DataSourceKind.Id || Kind == DataSourceKind.Href;

    /// <summary>True when this source has a non-empty <see cref="Location"/>.</summary>
    public bool IsValid => !string.IsNullOrEmpty(Location);

    /// <summary>
    /// True when this source reads a whole directory rather than one file; its
    /// location is then a folder it watches for matching files.
    /// </summary>
    public bool IsFolder => Kind == DataSourceKind.Folder;

    /// <summary>Human-readable description (kind + location), for the GUI tooltip.</summary>
    public string DisplayName
    {
        get
        {
            // An unconfigured source shows nothing, whatever its kind, so the tooltip stays empty
            // rather than showing a bare kind token.
            if (string.IsNullOrEmpty(Location)) return "";
            // Folders show the full path. Path.GetFileName returns "" for a path ending in a
            // separator, so the folder name could be lost.
            if (Kind == DataSourceKind.Folder) return $"Folder: {Location}";
            // Remote sources show the whole location, because Path.GetFileName would keep only the
            // last path segment of a URL or record key. Local files show just the file name. For
            // example, Kind "csv" with Location "C:\data\scores.csv" gives "csv (scores.csv)".
            return IsRemote ? $"{Kind} ({Location})" : $"{Kind} ({Path.GetFileName(Location)})";
        }
    }
}
