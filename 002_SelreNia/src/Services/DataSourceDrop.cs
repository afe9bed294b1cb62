/*
 * Recognises spreadsheet data sources in drag-and-drop content. A file's kind comes from its
 * extension alone. FindDropped returns the first usable item in the drop, and folders count only
 * when the caller allows them. WithSource turns the found path and kind into a config that keeps
 * every other setting of an existing source.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using SelreNia.Models;

namespace SelreNia.Services
{
    /// <summary>
    /// Recognising spreadsheet/folder drops (which kind a file is).
    /// </summary>
    public static class DataSourceDrop
    {
        /// <summary>"Xlsx" / "Csv" from a file's extension, or null for any other file.</summary>
        public static string? KindForFile(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // The match ignores case, so "Report.XLSX" gives "Xlsx" and ".txt" counts as "Csv". A
            // path with no extension yields an empty string and so null.
            return ext == ".xlsx" ? "Xlsx" : ext is ".csv" or ".txt" ? "Csv" : null;
        }

        /// <summary>Does the drag carry at least one file?</summary>
        public static bool HasFiles(DragEventArgs e) => e.DataTransfer?.Contains(DataFormat.File) == true;

        /// <summary>
        /// A dropped spreadsheet (or, when allowed, a folder of spreadsheets):
        /// the first .xlsx/.csv/.txt file or allowed folder in the drop.
        /// Null when neither is dropped.
        /// </summary>
        public static (string Path, string Kind)? FindDropped(DragEventArgs e, bool allowFolder = false)
        {
            if (!HasFiles(e)) return null;
            var files = e.DataTransfer?.TryGetFiles();
            if (files == null) return null;
            foreach (var item in files)
            {
                string? path;
                // An item whose path cannot be read as a local path is skipped, and the rest of
                // the drop is still searched.
                try { path = item.Path.LocalPath; }
                catch { continue; }
                // Folders are checked before the extension, so a folder named "data.csv" is never
                // taken as a file. When folders are not allowed, the search moves on to the next
                // item.
                if (item is IStorageFolder)
                {
                    if (allowFolder) return (path, "Folder");
                    continue;
                }
                // The first match in drop order wins, and any later spreadsheets are ignored.
                if (KindForFile(path) is { } kind) return (path, kind);
            }
            return null;
        }

        /// <summary>
        /// A source for <paramref name="kind"/> at <paramref name="location"/>, keeping the
        /// rest of <paramref name="template"/>'s source details - a dropped or pasted file
        /// is the same KIND of source as the template's, only at a new place.
        /// </summary>
        public static DataSourceConfig WithSource(DataSourceConfig? template, string location, string kind)
        {
            // The template is cloned, so it stays unchanged. A null template starts from a default
            // config.
            var ds = template?.Clone() ?? new DataSourceConfig();
            ds.Kind = kind;
            ds.Location = location;
            return ds;
        }
    }
}
