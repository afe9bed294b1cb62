using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using SelreNia.Models;
using SelreNia.Services;

namespace SelreNia.Views;

public partial class TemplateEditorWindow
{
    // ========== Table Settings Window ==========
    private void OpenTableSettings(ModuleItem a)
    {
        if (a.Type != ModuleType.Table) return;
        // Set before reusing an open dialog, so its callbacks then act on this table.
        _tableSettingsModule = a;

        if (_tableSettingsWindow != null && _tableSettingsWindow.IsVisible)
        {
            // A dialog already open is re-initialized for this table instead of opening a second
            // one.
            _tableSettingsWindow.Initialize(a, ApplyTableSettings, ApplyTableDataReload, SelectTableRowColumn, ApplyTableGridColor, ApplyTableBackgroundColor, ApplyTableRowColColor, ApplyTableFontSizeLive, ApplyTableAutoAnimation, ApplyTableSpacingLive, ApplyTableColumnWidthsLive, ApplyTableColumnWidthsCommit, ApplyTableRefreshSettings);
            _tableSettingsWindow.Activate();
            return;
        }

        _tableSettingsWindow = new TableSettingsWindow();
        _tableSettingsWindow.Initialize(a, ApplyTableSettings, ApplyTableDataReload, SelectTableRowColumn, ApplyTableGridColor, ApplyTableBackgroundColor, ApplyTableRowColColor, ApplyTableFontSizeLive, ApplyTableAutoAnimation, ApplyTableSpacingLive, ApplyTableColumnWidthsLive, ApplyTableColumnWidthsCommit, ApplyTableRefreshSettings);
        _tableSettingsWindow.Closed += (s, args) =>
        {
            // Callbacks check _tableSettingsModule for null, so after close they do nothing.
            _tableSettingsWindow = null;
            _tableSettingsModule = null;
        };
        _tableSettingsWindow.Show(this);
    }

    /// <summary>
    /// Whitespace then surrounding quotes are stripped, e.g. ` "data.csv" ` becomes `data.csv`.
    /// </summary>
    private static DataSourceConfig TableSourceConfig(ModuleItem a) => new()
    {
        Kind            = a.TableSourceKind,
        Location        = (a.TableSourceLocation ?? "").Trim().Trim('"'),
        FirstRowIsHeader = a.TableHeaderRow,
        // A Data Source Settings refresh change takes effect on the next timer pass.
        AutoRefresh      = a.TableAutoRefresh,
        RefreshSeconds   = a.TableRefreshSeconds,
        RefreshOnlyOnChange = a.TableRefreshOnlyOnChange,
        RefreshPaused       = a.TableRefreshPaused,
    };

    private void ApplyTableRefreshSettings(DataSourceConfig source, bool commit)
    {
        var a = _tableSettingsModule;
        if (a == null) return;
        a.TableAutoRefresh      = source.AutoRefresh;
        a.TableRefreshSeconds   = source.RefreshSeconds;
        a.TableRefreshOnlyOnChange = source.RefreshOnlyOnChange;
        a.TableRefreshPaused       = source.RefreshPaused;
        // New effective interval applies from the next tick, not a stale queued slot.
        _tableNextRefresh.Remove(a);
        // Live (uncommitted) changes update the table without adding an undo step.
        if (commit) SaveState("Table refresh settings");
    }

    private async void ReloadSelectedTables()
    {
        // Tables reload one after another, each awaited before the next starts.
        foreach (var a in _selectedModules.Where(m => m.Type == ModuleType.Table).ToList())
        {
            await ReloadTableData(a);
        }
    }

    // Fires twice a second regardless of whether anything's configured to auto-refresh, so the
    // per-table eligibility check (not the timer's period) is the only thing that decides how often
    // a given table actually re-pulls.
    private async void OnTableAutoRefreshTick(object? sender, EventArgs e)
    {
        // Async void with awaits inside: the DispatcherTimer keeps ticking while a pass is
        // awaiting, so without this flag a second pass could start and reload the same tables
        // concurrently.
        if (_tableRefreshBusy) return;
        _tableRefreshBusy = true;
        try
        {
            DataSourceReader.BeginRefreshRound();
            var now    = DateTime.UtcNow;
            var tables = AllTableModules();

            // Bound both bookkeeping dictionaries to the live table set.
            if (_tableNextRefresh.Count > tables.Count || _tableSourceStamps.Count > tables.Count)
            {
                var live = new HashSet<ModuleItem>(tables);
                foreach (var gone in _tableNextRefresh.Keys.Where(k => !live.Contains(k)).ToList())
                    _tableNextRefresh.Remove(gone);
                foreach (var gone in _tableSourceStamps.Keys.Where(k => !live.Contains(k)).ToList())
                    _tableSourceStamps.Remove(gone);
            }

            foreach (var a in tables)
            {
                if (!a.TableAutoRefresh || a.TableRefreshPaused) continue;
                // A table with no entry is due at once. That covers newly enabled tables and those
                // whose entry ApplyTableRefreshSettings removed.
                if (_tableNextRefresh.TryGetValue(a, out var next) && now < next) continue;

                // The slot is booked before the await, so a slow or failing reload still waits a
                // full interval instead of retrying every 500 ms. With an effective 5 s, the next
                // slot is now + 5 s, and the table actually reloads on the first tick at or after
                // it.
                _tableNextRefresh[a] = now.AddSeconds(TableSourceConfig(a).EffectiveRefreshSeconds);
                // No undo entry for timer reloads, so background refreshes don't fill the undo
                // history.
                await ReloadTableData(a, onlyIfChanged: a.TableRefreshOnlyOnChange, saveUndo: false);
            }

            // Piggyback the chart refresh off the same clock.
            await RefreshDueChartsAsync();
        }
        catch
        {
            // One bad source read must not kill the editor's refresh loop.
        }
        finally
        {
            // Cleared in finally so a thrown read can't leave the flag set, which would silently
            // skip every later tick. The empty catch still aborts the rest of the pass, so
            // remaining tables and charts wait for the next tick.
            _tableRefreshBusy = false;
        }
    }

    private System.Collections.Generic.List<ModuleItem> AllTableModules()
        => _groups.SelectMany(g => g.Modules).Where(m => m.Type == ModuleType.Table).ToList();

    private void StartTableAutoRefresh()
    {
        // Repeat calls add no second timer or handler.
        if (_tableRefreshTimer != null) return;
        _tableRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _tableRefreshTimer.Tick += OnTableAutoRefreshTick;
        _tableRefreshTimer.Start();
        // Stops the timer when the editor closes so ticks don't run against a closed window.
        Closed += (_, _) => { _tableRefreshTimer?.Stop(); };
    }

    private static bool CanReloadTableData(ModuleItem a)
    {
        // Zero-size tables never reload; this also disables the menu item.
        if (a.TableRows <= 0 || a.TableColumns <= 0) return false;
        return TableSourceConfig(a).IsValid;
    }

    /// <summary>Reads a table module's data source, with the table's header-row and auto-order
    /// rules, and hands the cells to ApplyTableDataReloadTo. With onlyIfChanged, nothing is
    /// reloaded unless the source stamp changed.</summary>
    private async Task<bool> ReloadTableData(ModuleItem a, bool onlyIfChanged = false, bool saveUndo = true)
    {
        if (!CanReloadTableData(a)) return false;
        var cfg = TableSourceConfig(a);
        try
        {
            var read = await ReadSourceIfChangedAsync(cfg, _tableSourceStamps, a, onlyIfChanged);
            if (read is null) return false;
            var (rows, cols, cells) = read.Value;
            // The same steps as the settings dialog's reload: drop the heading line, then sort.
            if (a.TableHeaderRow) (rows, cells) = TableSettingsWindow.StripHeaderRow(rows, cells);
            if (rows <= 0 || cols <= 0) return false;
            if (a.TableAutoOrder) cells = TableSettingsWindow.SortCellsByFirstColumn(rows, cols, cells);
            ApplyTableDataReloadTo(a, cfg.Location, rows, a.TableReloadRows, cells, saveUndo);
            return true;
        }
        catch { return false; }
    }

    private void ShowTableContextMenu(ModuleItem a)
    {
        var table = a;
        if (!table.IsSelected) SelectModule(table, false, false);

        var reload = new MenuItem { Header = "Reload Data", IsEnabled = CanReloadTableData(table) };
        reload.Click += async (s, e) => await ReloadTableData(table);

        var settings = new MenuItem { Header = "Table Settings..." };
        settings.Click += (s, e) => OpenTableSettings(table);

        // One menu is reused; items are rebuilt each open so their handlers bind to this table.
        _tableContextMenu ??= new ContextMenu();
        _tableContextMenu.ItemsSource = new List<Control> { reload, settings };
        _tableContextMenu.Open(EditorCanvas);
    }

    // Settings dialog apply callback -- stores the dialog's values on the table, then rebuilds the
    // whole generated grid at the new rows/columns (since a resize changes which cells exist).
    private void ApplyTableSettings(DataSourceConfig source, int rows, int cols, List<double> columnWidths, double columnSpacing, double rowSpacing, int fontSize, bool autoOrder, bool headerRow, bool reloadRows, Dictionary<(int, int), string> cells)
    {
        var a = _tableSettingsModule;
        if (a == null) return;
        // An invalid size rejects the whole apply, source settings included.
        if (rows <= 0 || cols <= 0) return;

        a.TableSourceKind       = source.Kind;
        a.TableSourceLocation   = source.Location;
        a.TableAutoRefresh      = source.AutoRefresh;
        a.TableRefreshSeconds   = source.RefreshSeconds;
        a.TableRefreshOnlyOnChange = source.RefreshOnlyOnChange;
        a.TableRefreshPaused       = source.RefreshPaused;
        a.TableRows          = rows;
        a.TableColumns       = cols;
        a.TableColumnWidths  = columnWidths;
        a.TableColumnSpacing = columnSpacing;
        a.TableRowSpacing    = rowSpacing;
        a.TableFontSize      = fontSize;
        a.TableAutoOrder     = autoOrder;
        a.TableHeaderRow     = headerRow;
        a.TableReloadRows    = reloadRows;

        // Rebuilt before SaveState so the undo snapshot includes the new children.
        RebuildTableChildren(a, cells);
        SaveState("TableSettings OK");
        RefreshGroupList();
    }

    // Regenerates every child module inside the table's own group to match the table's current
    // properties/size. Uses ComputeTableLayout so the cell geometry comes from the shared layout.
    private void RebuildTableChildren(ModuleItem a, Dictionary<(int, int), string> cells)
    {
        // Cells are found only by name, so the old ones must go first or regenerated names would
        // duplicate. This also drops any per-cell styling.
        RemoveTableChildren(a);

        // May move the table into a new group, so it runs before children are given ParentGroup.
        var group = EnsureTableGroup(a);
        // Resized before BuildTableChrome resolves cell colors by index.
        EnsureTableColorLists(a);

        var layout = ComputeTableLayout(a);

        var newModules = new List<ModuleItem>();

        for (int r = 1; r <= a.TableRows; r++)
            for (int c = 1; c <= a.TableColumns; c++)
            {
                var rect = layout.CellRect(r, c);
                // Cells are 1-based (row, col) keys; a missing key yields empty text.
                cells.TryGetValue((r, c), out var text);
                newModules.Add(new ModuleItem
                {
                    Name = $"{a.Name}-txt-{ColumnLetter(c)}{r + TableRowNameOffset(a)}",
                    Type = ModuleType.Text,
                    Bounds = rect,
                    ParentGroup = group,
                    Fill = new BrushData { Color = "#FFFFFFFF" },
                    Stroke = new BrushData { Color = "#FFFFFFFF", StrokeThickness = 0 },
                    Text = text ?? "",
                    FontSize = a.TableFontSize,
                    TextWordWrapping = "NoWrap",
                    AutoSize = "Shrink"
                });
            }

        newModules.AddRange(BuildTableChrome(a, group, layout));

        // Children go directly after the table in the order built: cells first, then chrome.
        var tableIndex = group.Modules.IndexOf(a);
        var insertIndex = tableIndex + 1;
        foreach (var child in newModules)
        {
            child.CanvasElement = CreateCanvasElement(child);
            if (child.CanvasElement != null)
            {
                // A hidden group keeps new children hidden.
                child.CanvasElement.IsVisible = group.IsVisible && child.IsVisible;
                EditorCanvas.Children.Add(child.CanvasElement);
            }
            group.Modules.Insert(insertIndex++, child);
        }

        RefreshModuleCanvas(a);
        ReapplyTableAutoAnimation(a);
        RefreshCanvasZOrder();
    }

    // Keeps both per-world color lists exactly as long as the grid.
    private static void EnsureTableColorLists(ModuleItem a)
    {
        if (a.TableRows > 0)
        {
            while (a.TableRowColors.Count < a.TableRows) a.TableRowColors.Add("");
            // Empty strings mean "no override". Rows 3 with 5 entries drops the last two; with 1
            // entry it pads two empty strings. A zero or negative size leaves the list alone.
            if (a.TableRowColors.Count > a.TableRows)
                a.TableRowColors.RemoveRange(a.TableRows, a.TableRowColors.Count - a.TableRows);
        }
        if (a.TableColumns > 0)
        {
            while (a.TableColumnColors.Count < a.TableColumns) a.TableColumnColors.Add("");
            if (a.TableColumnColors.Count > a.TableColumns)
                a.TableColumnColors.RemoveRange(a.TableColumns, a.TableColumnColors.Count - a.TableColumns);
        }
    }

    // Cell-precedence color resolve: the row's Rows-world color wins, then the column's
    // Cols-world color, then the table background color.
    private static string ResolveTableCellColor(ModuleItem a, int row, int col)
    {
        // Out-of-range indexes and empty strings fall through. Row 2 "" with column 3 set gives
        // the column color.
        if (row >= 1 && row <= a.TableRowColors.Count && !string.IsNullOrEmpty(a.TableRowColors[row - 1]))
            return a.TableRowColors[row - 1];
        if (col >= 1 && col <= a.TableColumnColors.Count && !string.IsNullOrEmpty(a.TableColumnColors[col - 1]))
            return a.TableColumnColors[col - 1];
        return a.TableBackgroundColor;
    }

    // True when any row or column override exists -- only then does chrome render per cell.
    private static bool HasTableCellColors(ModuleItem a)
        => a.TableRowColors.Any(c => !string.IsNullOrEmpty(c))
           || a.TableColumnColors.Any(c => !string.IsNullOrEmpty(c));

    // Builds the generated border + background rectangles for a table, against a precomputed
    // layout -- shared by RebuildTableChildren (first generate) and RebuildTableChrome (spacing
    // changes, which must not recreate the cells -- their user styling would be lost).
    private List<ModuleItem> BuildTableChrome(ModuleItem a, GroupItem group, TableLayout layout)
    {
        var list = new List<ModuleItem>();

        // Grid lines are only generated when neither column nor row spacing is active.
        bool linesIntact = !layout.HasColSpacing && !layout.HasRowSpacing;
        if (linesIntact)
        {
            // Separators sit between cells: 3 columns give V1 and V2, 4 rows give H1 to H3.
            for (int c = 1; c < a.TableColumns; c++)
                list.Add(MakeTableRect($"{a.Name}_V{c}", layout.VLineRect(c), a.TableGridColor, group));
            for (int r = 1; r < a.TableRows; r++)
                list.Add(MakeTableRect($"{a.Name}_H{r}", layout.HLineRect(r), a.TableGridColor, group));
        }

        // A single whole-table background is used only when grid lines exist and no row or column
        // overrides are set. Otherwise every cell gets its own rectangle at CellBgRect.
        if (linesIntact && !HasTableCellColors(a))
        {
            // One whole-table background. Name must not collide with V/H/bg cell names.
            list.Add(MakeTableRect(a.Name + "_BG", a.Bounds, a.TableBackgroundColor, group));
        }
        else
        {
            // One background per cell at its occupied rect, each stamped with its resolved
            // Rows-world > Cols-world > table background color.
            for (int r = 1; r <= a.TableRows; r++)
                for (int c = 1; c <= a.TableColumns; c++)
                    list.Add(MakeTableRect($"{a.Name}-bg-{ColumnLetter(c)}{r + TableRowNameOffset(a)}", layout.CellBgRect(r, c),
                        ResolveTableCellColor(a, r, c), group));
        }

        return list;
    }

    // Regenerates ONLY the border + background rectangles, leaving every Text cell (and any
    // user styling on it) untouched.
    private void RebuildTableChrome(ModuleItem a)
    {
        var group = a.ParentGroup;
        if (group == null) return;

        // Only Rectangle children are removed, so Text cells and their styling survive.
        RemoveTableChrome(a);

        var layout = ComputeTableLayout(a);
        foreach (var rect in BuildTableChrome(a, group, layout))
        {
            rect.CanvasElement = CreateCanvasElement(rect);
            if (rect.CanvasElement != null)
            {
                rect.CanvasElement.IsVisible = group.IsVisible && rect.IsVisible;
                EditorCanvas.Children.Add(rect.CanvasElement);
            }
            // Chrome is appended at the end of the group; the caller refreshes z-order.
            group.Modules.Add(rect);
        }
    }

    private void RemoveTableChrome(ModuleItem a)
    {
        var table = a;
        foreach (var g in _groups)
        {
            // Every group is searched because matching is by name, not by current parent.
            var victims = g.Modules.Where(m => !ReferenceEquals(m, table) && m.Type == ModuleType.Rectangle
                && IsTableChildName(m.Name, table.Name)).ToList();
            if (victims.Count == 0) continue;
            foreach (var child in victims)
            {
                if (child.CanvasElement != null) EditorCanvas.Children.Remove(child.CanvasElement);
                if (child.SelectionBorder != null) EditorCanvas.Children.Remove(child.SelectionBorder);
                if (child.ResizeHandles != null)
                {
                    foreach (var h in child.ResizeHandles) EditorCanvas.Children.Remove(h);
                    child.ResizeHandles = null;
                }
                // Removed from the selection too, so no deleted module stays selected.
                _selectedModules.Remove(child);
                g.Modules.Remove(child);
            }
        }
    }

    // Column Spacing / Row Spacing changes: update the table, rebuild its borders and
    // backgrounds against the new layout, then re-lay out the table's cells.
    private void ApplyTableSpacingLive(double columnSpacing, double rowSpacing)
    {
        var a = _tableSettingsModule;
        if (a == null || a.TableRows <= 0 || a.TableColumns <= 0) return;
        if (a.ParentGroup == null) return;
        // Exact equality: repeated live updates with unchanged values skip the rebuild.
        if (a.TableColumnSpacing == columnSpacing && a.TableRowSpacing == rowSpacing) return;

        a.TableColumnSpacing = columnSpacing;
        a.TableRowSpacing    = rowSpacing;

        // Chrome is rebuilt before the cells are re-laid out against the same new spacing.
        RebuildTableChrome(a);
        UpdateTableLayout(a, relayoutText: true);
        ReapplyTableAutoAnimation(a);
        RefreshCanvasZOrder();
        RefreshGroupList();
    }

    // Homes a table (and its generated chrome) inside its own named group: pulls the table out
    // of whatever group it's in now and places it into a fresh "Table" / "Table_2" / ... group at
    // that spot, unless it already sits in a table group holding only itself and its children.
    private GroupItem EnsureTableGroup(ModuleItem a)
    {
        var table = a;
        var current = table.ParentGroup;
        // An existing group is reused only when it is a Table group holding nothing but this table
        // and its named children.
        if (current != null && (current.Name == "Table" || current.Name.StartsWith("Table_")))
        {
            var onlyMine = current.Modules.All(m => ReferenceEquals(m, table) || IsTableChildName(m.Name, table.Name));
            if (onlyMine) return current;
        }

        var g = new GroupItem { Name = GenerateUniqueGroupName("Table"), IsExpanded = false };
        // The new group takes the old group's slot, or the top when there is none or it isn't in
        // _groups.
        int idx = current != null ? _groups.IndexOf(current) : 0;
        if (idx < 0) idx = 0;
        _groups.Insert(idx, g);
        current?.Modules.Remove(table);
        table.ParentGroup = g;
        // The table is first in its group. RebuildTableChildren inserts children right after it.
        g.Modules.Insert(0, table);
        return g;
    }

    private void RemoveTableChildren(ModuleItem a)
    {
        var table = a;

        foreach (var g in _groups)
        {
            // Unlike RemoveTableChrome, this takes children of every type, Text cells included.
            var victims = g.Modules.Where(m => !ReferenceEquals(m, table) && IsTableChildName(m.Name, table.Name)).ToList();
            if (victims.Count == 0) continue;

            foreach (var child in victims)
            {
                if (child.CanvasElement != null) EditorCanvas.Children.Remove(child.CanvasElement);
                if (child.SelectionBorder != null) EditorCanvas.Children.Remove(child.SelectionBorder);
                if (child.ResizeHandles != null)
                {
                    foreach (var h in child.ResizeHandles) EditorCanvas.Children.Remove(h);
                    child.ResizeHandles = null;
                }
                _selectedModules.Remove(child);
                g.Modules.Remove(child);
            }
        }
    }

    // "Reload Data Sheet" from the dialog. Updates the table's source config (so a refresh
    // change made in the dialog is kept too) and applies the cells the dialog already read.
    private void ApplyTableDataReload(DataSourceConfig source, int rows, bool reloadRows, Dictionary<(int, int), string> cells)
    {
        var a = _tableSettingsModule;
        if (a == null) return;
        a.TableSourceKind     = source.Kind;
        a.TableAutoRefresh    = source.AutoRefresh;
        a.TableRefreshSeconds = source.RefreshSeconds;
        a.TableRefreshOnlyOnChange = source.RefreshOnlyOnChange;
        a.TableRefreshPaused       = source.RefreshPaused;
        // Location is stored by ApplyTableDataReloadTo, which also serves timer reloads.
        ApplyTableDataReloadTo(a, source.Location, rows, reloadRows, cells, true);
    }

    private void ApplyTableDataReloadTo(ModuleItem a, string location, int rows, bool reloadRows, Dictionary<(int, int), string> cells, bool saveUndo = true)
    {
        if (a.TableRows <= 0 || a.TableColumns <= 0) return;
        var group = a.ParentGroup;
        if (group == null) return;

        a.TableSourceLocation = location;

        // Source is only authoritative on shape when explicitly opted in.
        bool resize = reloadRows && rows > 0 && rows != a.TableRows;
        // Resizing first means added rows already exist when the text loop below fills them.
        if (resize) ResizeTableRows(a, group, rows);

        bool anyChanged = false;
        foreach (var child in group.Modules)
        {
            if (ReferenceEquals(child, a) || child.Type != ModuleType.Text) continue;
            if (!TryParseTextCellGrid(a, child.Name, out int col, out int row)) continue;
            // Cells named beyond the current grid are left untouched.
            if (row > a.TableRows || col > a.TableColumns) continue;

            cells.TryGetValue((row, col), out var text);
            // A cell absent from the source data is blanked, not kept.
            child.Text = text ?? "";
            // When resizing, UpdateTableLayout redraws every cell, so the per-cell refresh is
            // skipped.
            if (!resize) RefreshModuleCanvas(child);
            anyChanged = true;
        }

        // A changed row count has to re-lay out the whole table.
        if (resize)
        {
            UpdateTableLayout(a, relayoutText: true);
            ReapplyTableAutoAnimation(a);
        }

        // anyChanged is set for every matched cell, not only ones whose text differs, so any
        // reload that finds cells records an undo step.
        if (anyChanged || resize)
        {
            RefreshCanvasZOrder();
            if (saveUndo) SaveState("Table data reload");
            RefreshGroupList();
        }
    }

    // Adds or removes generated cells (both the Text and the bg Rectangle) so the table's shape
    // matches a changed row count, cloned from the first row (or removed from the bottom). The
    // header naming follows the table's header-row flag.
    private void ResizeTableRows(ModuleItem a, GroupItem group, int newRows)
    {
        var byName = new Dictionary<string, ModuleItem>();
        foreach (var m in group.Modules)
        {
            if (string.IsNullOrEmpty(m.Name)) continue;
            // With duplicate names the first module in group order wins.
            if (!byName.ContainsKey(m.Name)) byName[m.Name] = m;
        }

        bool hasHeader = a.TableHeaderRow;

        if (newRows > a.TableRows)
        {
            for (int r = a.TableRows + 1; r <= newRows; r++)
            {
                for (int col = 1; col <= a.TableColumns; col++)
                {
                    // New rows start as copies of row 1 at row 1's position. The caller's
                    // UpdateTableLayout moves them and its text loop overwrites their text.
                    CloneTableCell(group, byName, SelreNia.Services.TableNaming.TextName(a.Name, 1, col, hasHeader), SelreNia.Services.TableNaming.TextName(a.Name, r, col, hasHeader));
                    CloneTableCell(group, byName, SelreNia.Services.TableNaming.BgName(a.Name, 1, col, hasHeader), SelreNia.Services.TableNaming.BgName(a.Name, r, col, hasHeader));
                }
                // Separators are cloned from H1, so none are added when H1 doesn't exist (e.g.
                // spacing is active). Growing 3 to 5 rows adds rows 4 and 5 plus H3 and H4;
                // shrinking 5 to 3 removes the same set.
                CloneTableCell(group, byName, a.Name + "_H1", $"{a.Name}_H{r - 1}");
            }
        }
        else
        {
            for (int r = newRows + 1; r <= a.TableRows; r++)
            {
                for (int col = 1; col <= a.TableColumns; col++)
                {
                    RemoveTableModule(group, SelreNia.Services.TableNaming.TextName(a.Name, r, col, hasHeader));
                    RemoveTableModule(group, SelreNia.Services.TableNaming.BgName(a.Name, r, col, hasHeader));
                }
                RemoveTableModule(group, $"{a.Name}_H{r - 1}");
            }
        }

        // Set only after the loops, which read the old TableRows as their starting bound.
        a.TableRows = newRows;
        EnsureTableColorLists(a);
    }

    // Copies a generated cell -- carries styling/alignment across from the source cell, gives the
    // copy its own identity, and registers it in both nameMap and group.Modules.
    private void CloneTableCell(GroupItem group, Dictionary<string, ModuleItem> nameMap, string sourceName, string newName)
    {
        // Skips an existing target and a missing source, so re-running a resize adds nothing
        // twice.
        if (nameMap.ContainsKey(newName)) return;
        if (!nameMap.TryGetValue(sourceName, out var source)) return;

        var clone = CloneModule(source);
        clone.Name = newName;
        clone.ParentGroup = group;
        clone.IsSelected = false;
        clone.CanvasElement = CreateCanvasElement(clone);
        if (clone.CanvasElement != null)
        {
            clone.CanvasElement.IsVisible = group.IsVisible && clone.IsVisible;
            EditorCanvas.Children.Add(clone.CanvasElement);
        }
        int srcIdx = group.Modules.IndexOf(source);
        // Each clone goes right after its source. Repeated clones of one source therefore stack in
        // reverse: cloning rows 4 then 5 from row 1 orders them r1, r5, r4.
        group.Modules.Insert(srcIdx < 0 ? group.Modules.Count : srcIdx + 1, clone);
        nameMap[newName] = clone;
    }

    private void RemoveTableModule(GroupItem group, string name)
    {
        // Only the first module with the name is removed; an absent name does nothing.
        var m = group.Modules.FirstOrDefault(x => x.Name == name);
        if (m == null) return;
        if (m.CanvasElement != null) EditorCanvas.Children.Remove(m.CanvasElement);
        if (m.SelectionBorder != null) EditorCanvas.Children.Remove(m.SelectionBorder);
        if (m.ResizeHandles != null)
        {
            foreach (var h in m.ResizeHandles) EditorCanvas.Children.Remove(h);
            m.ResizeHandles = null;
        }
        _selectedModules.Remove(m);
        group.Modules.Remove(m);
    }

    // The grid color recolors the existing V/H separator rectangles in place rather than
    // rebuilding the whole generated layout, since nothing about the table's shape changes.
    private void ApplyTableGridColor(string colorHex)
    {
        var a = _tableSettingsModule;
        if (a == null) return;

        a.TableGridColor = colorHex;

        var group = a.ParentGroup;
        if (group != null)
        {
            var prefix = a.Name + "_";
            bool anyChanged = false;
            foreach (var child in group.Modules)
            {
                if (ReferenceEquals(child, a)) continue;
                if (child.Type != ModuleType.Rectangle || !IsTableChildName(child.Name, a.Name)) continue;
                // Cell bgs carry per-cell colors: this grid-color change recolors the separator
                // rects only - bgs keep their cell colors.
                if (TryParseCellBgName(child.Name, a.Name, out _, out _))
                    continue;
                var suffix = child.Name.Substring(prefix.Length);
                // Grid separators only.
                if (suffix.Length < 2) continue;
                if (suffix[0] != 'V' && suffix[0] != 'H') continue;
                child.Fill = new BrushData { Color = colorHex };
                RefreshModuleCanvas(child);
                anyChanged = true;
            }
            if (anyChanged) RefreshCanvasZOrder();
        }

        // Saved even when no separator exists (spacing active), since the color is still stored on
        // the table.
        SaveState("Table grid color");
    }

    // Stores the table background color and recolors the generated background rectangles.
    private void ApplyTableBackgroundColor(string colorHex)
    {
        var a = _tableSettingsModule;
        if (a == null) return;

        a.TableBackgroundColor = colorHex;
        RecolorTableBackgrounds(a);
        SaveState("Table background color");
    }

    // Refills the generated background rectangles: cell backgrounds take their resolved cell
    // color, the whole-table background takes the table background color.
    private void RecolorTableBackgrounds(ModuleItem a)
    {
        var group = a.ParentGroup;
        if (group == null) return;

        var bgPrefix = a.Name + "_";
        bool anyChanged = false;
        foreach (var child in group.Modules)
        {
            if (ReferenceEquals(child, a)) continue;
            if (child.Type != ModuleType.Rectangle || !IsTableChildName(child.Name, a.Name)) continue;

            string? color = null;
            if (TryParseBgCellGrid(a, child.Name, out int bcol, out int brow))
            {
                // Cell backgrounds take their resolved Rows-world > Cols-world > table background
                // color - painting every bg the table color would erase cell colors.
                color = ResolveTableCellColor(a, brow, bcol);
            }
            else if (child.Name.StartsWith(bgPrefix) &&
                     child.Name.Substring(bgPrefix.Length).StartsWith("BG"))
                color = a.TableBackgroundColor;
            // Rectangles that are neither cell nor whole-table backgrounds (separators) keep their
            // color.
            if (color == null) continue;

            child.Fill = new BrushData { Color = color };
            RefreshModuleCanvas(child);
            anyChanged = true;
        }

        if (anyChanged) RefreshCanvasZOrder();
    }
}
