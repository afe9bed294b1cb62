using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SelreNia.Models;

namespace SelreNia.Services;

/// <summary>
/// One loaded template. It owns the parsed elements, the raw JSON they came from, an optional live
/// data source, and the tables and charts that refresh on their own schedules.
/// </summary>
public class TemplateInstance
{
    public ExcelReaderService Excel { get; } = new ExcelReaderService();
    
    public CompositionModel Composition { get; private set; }
    public List<VisualElement> Elements { get; private set; } = new();
    public string XmlContent { get; set; } = "";
    public string? FilePath { get; set; }
    
    // --- Live data source ---
    public DataSourceConfig? DataSource { get; set; }
    /// <summary>UTC time of the next scheduled refresh.</summary>
    private DateTime _nextRefreshUtc = DateTime.MinValue;
    /// <summary>Change stamp of last applied load (automatic refresh skips apply when unchanged).</summary>
    private string _lastStamp = "";

    // Tables referenced by this template (may be none).
    public List<TableInfo> Tables { get; private set; } = new();

    public bool IsVisible { get; set; }
    public int LayerId { get; set; }
    public int CompositionWidth { get; private set; } = 1920;
    public int CompositionHeight { get; private set; } = 1080;
    public string Name => !string.IsNullOrEmpty(FilePath) ? System.IO.Path.GetFileNameWithoutExtension(FilePath) : "";

    public void LoadTemplateFromJson(string jsonContent)
    {
        // The raw JSON is kept so ClearExcel can re-parse it and recover the template's default
        // texts.
        XmlContent = jsonContent;
        Composition = CompositionParser.Parse(jsonContent);
        Elements = CompositionParser.ParseVisualElements(jsonContent, FilePath);
        Tables = CompositionParser.ParseTables(jsonContent);
        CompositionWidth = Composition.Width;
        CompositionHeight = Composition.Height;
        // Layer ids are stamped before data is applied. When data is already loaded, the current
        // row is written over the freshly parsed texts. With no data loaded, ApplyExcelToModules
        // does nothing.
        ApplyLayerId();
        ApplyExcelToModules(); 
    }

    public void ApplyLayerId()
    {
        foreach (var element in Elements) element.LayerId = LayerId;
    }

    public void LoadTemplate(string filePath)
    {
        FilePath = filePath;
        // Reads template.json from a package, or the raw .json file.
        string json = TemplatePackage.ReadJson(filePath);
        LoadTemplateFromJson(json);
    }

    /// <summary>
    /// Activates live data from a file-backed source, schedules the next
    /// refresh and applies the current row to the template's texts.
    /// </summary>
    public async System.Threading.Tasks.Task LoadDataSourceAsync(DataSourceConfig config)
    {
        // The read happens before any state changes, so if it throws, the previous source, stamp
        // and rows stay in place.
        var (firstRow, footerLines, data, stamp) = await DataSourceReader.ReadAsync(config, false);

        DataSource = config;
        _lastStamp = stamp;
        ScheduleNextRefresh();
        Excel.LoadMatrix(data, config.FirstRowIsHeader);
        ApplyExcelToModules();
    }

    /// <summary>
    /// Drops the data source and wipes what it contributed: dynamic texts revert
    /// to their template defaults and file-backed tickers are reloaded from
    /// their files.
    /// </summary>
    public void ClearExcel()
    {
        Excel.Dispose();
        DataSource = null;
        _lastStamp = "";
        _nextRefreshUtc = DateTime.MinValue;

        // Restore the texts as the template defines them.
        if (!string.IsNullOrEmpty(XmlContent))
        {
            try
            {
                foreach (var src in CompositionParser.ParseVisualElements(XmlContent, FilePath))
                {
                    // Clocks are neither restored here nor filled from data in
                    // ApplyExcelToModules.
                    if (src is ClockElement || src is not TextBlockElement srcText) continue;
                    foreach (var el in Elements)
                    {
                        if (el is ClockElement || el is not TextBlockElement txt) continue;
                        // Matching is by name, and only the first element with that name is
                        // restored.
                        if (txt.Name == srcText.Name) { txt.Text = srcText.Text; break; }
                    }
                }
            }
            catch
            {
                // Unreadable template: text keeps its last loaded state.
            }
        }

        ReloadTickerFileSources();
    }

    /// <summary>
    /// Reloads the data once, right now, regardless of the refresh interval.
    /// With onlyIfChanged, nothing is applied when the source's change stamp
    /// is unchanged.
    /// </summary>
    public async Task<bool> RefreshDataAsync(bool onlyIfChanged)
    {
        if (DataSource is not DataSourceConfig config) return false;

        // Cheap probe first: never read a potentially large file every couple of
        // seconds just to discover it is unchanged.
        var (ok, probe) = await DataSourceReader.ProbeAsync(config);
        // A failed probe leaves the schedule untouched, so IsAutoRefreshDue stays true and the
        // next poll retries.
        if (!ok) return false;
        // The refresh is rescheduled before the change check, so an unchanged source waits a full
        // interval before it is probed again.
        ScheduleNextRefresh();
        if (onlyIfChanged && probe is not null && probe == _lastStamp) return false;

        try
        {
            var (firstRow, footerLines, data, stamp) = await DataSourceReader.ReadAsync(config, onlyIfChanged);
            // The probe can return null, which means it gave no stamp, so the stamp from the full
            // read is compared as well.
            if (onlyIfChanged && stamp == _lastStamp) return false;
            _lastStamp = stamp;
            int keepRow = Excel.CurrentRow;
            Excel.LoadMatrix(data, config.FirstRowIsHeader);
            Excel.SetRow(keepRow); // restore the cursor
            ApplyExcelToModules();
            return true;
        }
        catch
        {
            return false; // file locked/missing: keep previous data
        }
    }

    /// <summary>
    /// Runs each due table source's query and swaps in the new rows. Returns
    /// true when any table's content actually changed (so the host repaints).
    /// </summary>
    public async Task<bool> RefreshDueTablesAsync()
    {
        bool any = false;
        var now = DateTime.UtcNow;
        foreach (var t in Tables)
        {
            if (!t.Source.IsAutoRefreshActive || now < t.NextRefreshUtc) continue;
            // The next run is scheduled before the query, so a slow or failing source is not hit
            // again until its interval has passed.
            t.NextRefreshUtc = now.AddSeconds(t.Source.EffectiveRefreshSeconds);
            if (await TableDataRefresher.RefreshAsync(t, Elements, t.Source.RefreshOnlyOnChange))
                any = true;
        }
        return any;
    }

    /// <summary>True when any dynamic element of this instance refreshes automatically.</summary>
    public bool HasAutoRefreshTables() =>
        Tables.Any(t => t.Source.IsAutoRefreshActive) || Charts.Any(c => c.Source.IsAutoRefreshActive);

    // Data-bound charts only: charts that have a SourceChart don't run their
    // own source.
    private IEnumerable<ChartElement> Charts =>
        Elements.OfType<ChartElement>().Where(c => c.SourceChart == null);

    /// <summary>Re-queries each due chart source and swaps in the new points.</summary>
    public async Task<bool> RefreshDueChartsAsync()
    {
        bool any = false;
        var now = DateTime.UtcNow;
        foreach (var c in Charts)
        {
            if (!c.Source.IsAutoRefreshActive || now < c.NextRefreshUtc) continue;
            c.NextRefreshUtc = now.AddSeconds(c.Source.EffectiveRefreshSeconds);
            if (await ChartDataRefresher.RefreshAsync(c, c.Source.RefreshOnlyOnChange))
                any = true;
        }
        return any;
    }

    public bool IsAutoRefreshDue()
    {
        // Automatic refresh needs an active source whose rows have been loaded at least once.
        if (DataSource is not DataSourceConfig config || !config.IsAutoRefreshActive || !Excel.IsLoaded)
            return false;
        return DateTime.UtcNow >= _nextRefreshUtc;
    }

    private void ScheduleNextRefresh()
    {
        // Falls back to 2 seconds when there is no source. For example, an interval of 5 gives now
        // + 5 s.
        _nextRefreshUtc = DateTime.UtcNow.AddSeconds(DataSource?.EffectiveRefreshSeconds ?? 2.0);
    }

    /// <summary>
    /// Operator-paused flag. Returns true if the state actually changed, so the
    /// host can persist it and repaint the grid. Resuming reschedules the next
    /// refresh from now rather than catching up — no burst right after resume.
    /// </summary>
    public bool SetRefreshPaused(bool paused)
    {
        var ds = DataSource;
        // Returns false when there is no source, or when the flag already has the requested value.
        if (ds is null || ds.RefreshPaused == paused) return false;
        ds.RefreshPaused = paused;
        if (!paused) ScheduleNextRefresh();
        return true;
    }

    public bool NextRow()
    {
        if (!Excel.MoveNext()) return false;
        ApplyExcelToModules();
        return true;
    }

    public bool PreviousRow()
    {
        if (!Excel.MovePrevious()) return false;
        ApplyExcelToModules();
        return true;
    }
    
    public void ApplyExcelToModules()
    {
        if (!Excel.IsLoaded) return;
        var data = Excel.GetCurrentRowData();

        foreach (var el in Elements)
        {
            if (el is TextBlockElement txt && el is not ClockElement)
            {
                // Columns map to elements by name. An element with no matching column keeps its
                // current text.
                if (data.TryGetValue(txt.Name, out var val)) txt.Text = val;
            }
        }
    }

    public void ReloadTickerFileSources()
    {
        foreach (var el in Elements)
        {
            if (el is TickerElement t && t.TextSource == "File" && !string.IsNullOrEmpty(t.FilePath))
            {
                try
                {
                    if (System.IO.File.Exists(t.FilePath))
                    {
                        var raw = System.IO.File.ReadAllText(t.FilePath);
                        // FormKC folds compatibility forms, such as full-width letters, into their
                        // plain equivalents.
                        raw = raw.Normalize(System.Text.NormalizationForm.FormKC);
                        // "\r\n" is replaced first so a Windows line break becomes one space, not
                        // two. The ticker then runs as a single line.
                        t.Text = raw.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
                    }
                }
                catch {}
            }
        }
    }
}
