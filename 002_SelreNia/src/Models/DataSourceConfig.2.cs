/*
 * Describes where a chart's data comes from and how it is polled. Kind and Location together
 * decide whether the source counts as remote, the fastest allowed refresh interval and the short
 * display name. EffectiveRefreshSeconds clamps the user's interval between that minimum and 60
 * seconds. Clone copies every settable property into a new instance.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;
using Avalonia.Media;

namespace SelreNia.Models
{
    // A data range linked to a chart.
    public class DataSourceConfig
    {
        public string Kind { get; set; } = "Xlsx"; // Xlsx | Csv | GoogleSheet | Folder
        public string Location { get; set; } = ""; // file, csv, gsheet URL, or folder

        public bool FirstRowIsHeader { get; set; } = true;
        public bool AutoRefresh { get; set; } = false;
        public double RefreshSeconds { get; set; } = 2;
        public static double MinRefreshSeconds(string kind, string location)
        {
            // Fastest polling per source kind:
            //   Folder (local dir scan)     -> 0.5s
            //   local CSV file              -> 0.2s
            //   anything else               -> 2s
            bool isRemote = kind == "GoogleSheet" || location.StartsWith("http://") || location.StartsWith("https://");
            // Folder wins before the remote test, so a Folder kind gets 0.5 whatever its Location
            // holds.
            if (kind == "Folder") return 0.5;
            if (kind == "Csv" && !isRemote) return 0.2;
            return 2.0;
        }
        public double MinAllowedRefreshSeconds => MinRefreshSeconds(Kind, Location);
        /// <summary>
        /// A local Csv set to 0.1 runs at 0.2, a GoogleSheet set to 1 runs at 2, and any source set
        /// to 90 runs at 60.
        /// </summary>
        public double EffectiveRefreshSeconds => Math.Clamp(RefreshSeconds, MinAllowedRefreshSeconds, 60.0);
        public bool RefreshOnlyOnChange { get; set; } = true;
        public bool RefreshPaused { get; set; } = false;

        /// <summary>
        /// Pausing leaves AutoRefresh set, so clearing RefreshPaused makes refresh active again
        /// without touching the other flag.
        /// </summary>
        public bool IsAutoRefreshActive => AutoRefresh && !RefreshPaused;

        public bool IsRemote =>
            Kind == "GoogleSheet" || Location.StartsWith("http://") || Location.StartsWith("https://");

        public bool IsValid => !string.IsNullOrWhiteSpace(Location);
        public bool IsFolder => Kind == "Folder";

        public string DisplayName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Location)) return "";
                if (Kind == "GoogleSheet") return "Google Sheet";
                if (IsRemote) return "Web CSV";
                try
                {
                    if (IsFolder)
                    {
                        // Trailing separators are removed first, so a folder path like
                        // /data/reports/ yields reports rather than an empty name.
                        var trimmed = Location.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        var leaf = System.IO.Path.GetFileName(trimmed);
                        return string.IsNullOrEmpty(leaf) ? trimmed : leaf;
                    }
                    return System.IO.Path.GetFileNameWithoutExtension(Location);
                }
                catch { return Location; }
            }
        }

        public DataSourceConfig Clone() => new()
        {
            Kind = Kind, Location = Location, FirstRowIsHeader = FirstRowIsHeader,
            AutoRefresh = AutoRefresh, RefreshSeconds = RefreshSeconds,
            RefreshOnlyOnChange = RefreshOnlyOnChange, RefreshPaused = RefreshPaused
        };
    }
}
