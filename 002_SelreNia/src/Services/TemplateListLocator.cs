using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SelreNia.Models;

namespace SelreNia.Services;

/// <summary>
/// Points a list's entries at templates that have moved, for instance when a
/// list authored on one machine is played on another.
///
/// Relocation is by file name alone. Only exact names are matched.
/// </summary>
public static class TemplateListLocator
{
    /// <summary>
    /// Entries with an empty path are not treated as missing.
    /// </summary>
    public static List<TemplateListEntry> MissingEntries(TemplateListFile list) =>
        list.Entries.Where(e => !string.IsNullOrEmpty(e.TemplatePath) && !File.Exists(e.TemplatePath)).ToList();

    /// <summary>
    /// Fixes each missing entry that can be found under searchRoot, walking
    /// subfolders within a bounded number of folders. Returns the number repaired.
    /// When several folders hold the same file name, the first one found wins.
    /// </summary>
    public static int Relocate(IReadOnlyList<TemplateListEntry> missing, string? searchRoot)
    {
        if (string.IsNullOrEmpty(searchRoot) || !Directory.Exists(searchRoot)) return 0;

        // File names are compared case-insensitively.
        var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in missing)
        {
            var name = SafeFileName(e.TemplatePath);
            if (name is not null) wanted.Add(name);
        }
        if (wanted.Count == 0) return 0;

        // file name -> first full path found. First match wins rather than scoring.
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var dir in EnumerateFolders(searchRoot))
        {
            try
            {
                // Only package files are searched, so entries pointing at legacy .json templates
                // are never repaired.
                foreach (var file in Directory.EnumerateFiles(dir, "*.selreniatemplate"))
                {
                    var name = Path.GetFileName(file);
                    if (wanted.Contains(name) && !found.ContainsKey(name)) found[name] = file;
                }
            }
            catch { /* unreadable folder: skip it */ }
            // The walk stops early once every wanted name has a match.
            if (found.Count == wanted.Count) break;
        }

        int repaired = 0;
        // Entries that share a file name all receive the same found path.
        foreach (var e in missing)
        {
            var name = SafeFileName(e.TemplatePath);
            if (name is not null && found.TryGetValue(name, out var moved))
            {
                e.TemplatePath = moved;
                repaired++;
            }
        }
        return repaired;
    }

    private static string? SafeFileName(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            var name = Path.GetFileName(path);
            return string.IsNullOrEmpty(name) ? null : name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The folder an entry's template sits in, for the relocate button to guess from.</summary>
    public static string? FolderOf(string path)
    {
        try { return Path.GetDirectoryName(Path.GetFullPath(path)); }
        catch { return null; }
    }

    /// <summary>Breadth-first walk bounded in folder count, so pointing it at a whole drive stops instead of hanging.</summary>
    public static IEnumerable<string> EnumerateFolders(string root)
    {
        var queue = new Queue<string>();
        queue.Enqueue(root);
        int visited = 0;
        while (queue.Count > 0 && visited < MaxFolders)
        {
            var current = queue.Dequeue();
            // Each folder is yielded before its children are listed, so the root always comes
            // first.
            yield return current;
            visited++;
            IEnumerable<string> subs;
            // When a folder cannot be listed, it is still yielded, but its subfolders are never
            // reached.
            try { subs = Directory.EnumerateDirectories(current); }
            catch { continue; }
            foreach (var sub in subs)
            {
                // Queued plus visited folders never exceed MaxFolders. For example, a root with
                // 5000 subfolders enqueues only 1999 of them.
                if (queue.Count + visited >= MaxFolders) break;
                queue.Enqueue(sub);
            }
        }
    }

    private const int MaxFolders = 2000;
}
