/*
 * Handles table editing for the table open in table settings (`_tableSettingsModule`): row and
 * column colours, font size, column widths, staggered auto-animations and row or column selection.
 * It also copies a table with all its children on paste or drag-duplicate. A table's children are
 * tied to it only by name inside the table's parent group: cells are `{table}-bg-{letters}{row}`
 * and `{table}-txt-{letters}{row}`, and the background and separators are `{table}_BG`,
 * `{table}_V{n}` and `{table}_H{n}`, so the parsing helpers here decide what counts as part of a
 * table. Most table actions return early when rows or columns are not positive, change the
 * modules, refresh the canvas, then call SaveState to record an undo step. The rest covers
 * dropping PNG or JPEG files onto image modules, moving focus off the toolbar, Shift-snap release,
 * the font-family list and font-size input with a debounced save.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelreNia.Views;

public partial class TemplateEditorWindow : Window
{
    private double CanvasWidth => EditorCanvas.Width;
    private double CanvasHeight => EditorCanvas.Height;

    public Action<string>? OnTemplateSaved { get; set; }

    public Action<string, string>? OnClockControl { get; set; }

    #region Table Row/Column Action Helpers

    /// <summary>
    /// Sets one row or column colour; index is 1-based, so row index 2 writes TableRowColors[1],
    /// and an out-of-range index changes nothing. A null colour is stored as an empty string. When
    /// the flag for wanting per-cell backgrounds equals the flag for an existing `{table}_BG`
    /// module, the whole chrome is rebuilt and auto-animation, z-order and the group list are
    /// redone; otherwise only the existing background rectangles are recoloured.
    /// </summary>
    private void ApplyTableRowColColor(bool isRow, int index, string colorHex)
    {
        var table = _tableSettingsModule;
        if (table == null || table.TableRows <= 0 || table.TableColumns <= 0) return;
        EnsureTableColorLists(table);
        var list = isRow ? table.TableRowColors : table.TableColumnColors;
        if (index < 1 || index > list.Count) return;
        list[index - 1] = colorHex ?? "";
        var layout = ComputeTableLayout(table);
        bool wantCellBgs = layout.HasColSpacing || layout.HasRowSpacing || HasTableCellColors(table);
        bool hasTableBg = table.ParentGroup?.Modules.Any(m => m.Name == table.Name + "_BG") == true;
        if (wantCellBgs == hasTableBg)
        {
            RebuildTableChrome(table);
            ReapplyTableAutoAnimation(table);
            RefreshCanvasZOrder();
            RefreshGroupList();
        }
        else
        {
            RecolorTableBackgrounds(table);
        }
        SaveState("Table row/column color");
    }

    /// <summary>
    /// Live font-size preview with no SaveState. Only text cells that parse as grid cells are
    /// resized, so header-row cells keep their size. Returning early on an unchanged size avoids
    /// refreshing every cell for nothing; TableFontSize is still stored when the table has no
    /// group.
    /// </summary>
    private void ApplyTableFontSizeLive(int fontSize)
    {
        var table = _tableSettingsModule;
        if (table == null || table.TableRows <= 0 || table.TableColumns <= 0) return;
        if (table.TableFontSize == fontSize) return;
        table.TableFontSize = fontSize;
        var group = table.ParentGroup;
        if (group == null) return;
        bool any = false;
        foreach (var m in group.Modules)
        {
            if (ReferenceEquals(m, table) || m.Type != ModuleType.Text) continue;
            if (TryParseTextCellGrid(table, m.Name, out _, out _))
            {
                m.FontSize = fontSize;
                RefreshModuleCanvas(m);
                any = true;
            }
        }
        if (any) RefreshCanvasZOrder();
    }

    /// <summary>
    /// Live column-width preview: the list must have one entry per column, identical widths are
    /// skipped, and no undo step is recorded.
    /// </summary>
    private void ApplyTableColumnWidthsLive(List<double> widths)
    {
        var table = _tableSettingsModule;
        if (table == null || table.TableRows <= 0 || table.TableColumns <= 0) return;
        if (widths.Count != table.TableColumns) return;
        if (table.TableColumnWidths.Count == widths.Count && table.TableColumnWidths.SequenceEqual(widths)) return;
        table.TableColumnWidths = new List<double>(widths);
        UpdateTableLayout(table, relayoutText: true);
    }

    /// <summary>
    /// Commit version of the width change: it always applies the widths, even if they are
    /// unchanged, and records one undo step.
    /// </summary>
    private void ApplyTableColumnWidthsCommit(List<double> widths)
    {
        var table = _tableSettingsModule;
        if (table == null || table.TableRows <= 0 || table.TableColumns <= 0) return;
        if (widths.Count != table.TableColumns) return;
        table.TableColumnWidths = new List<double>(widths);
        UpdateTableLayout(table, relayoutText: true);
        SaveState("Table column widths");
    }

    private void ApplyTableAutoAnimation(bool isColumn, string type, double duration, double delay)
    {
        var table = _tableSettingsModule;
        if (table == null || table.TableRows <= 0 || table.TableColumns <= 0) return;
        // Stores the target so ReapplyTableAutoAnimation can rebuild the same animation after a
        // chrome rebuild; type "None" clears the target too.
        table.TableAutoAnimTarget = type == "None" ? "None" : (isColumn ? "Column" : "Row");
        table.TableAutoAnimType = type;
        table.TableAutoAnimDuration = duration;
        table.TableAutoAnimDelay = delay;
        ApplyTableAutoAnimationCore(table, isColumn, type, duration, delay);
        SaveState("Table auto animation");
        RefreshGroupList();
    }

    // Re-derives child animations from the stored auto-animation settings.
    // Picks up Row vs Column from the stored target; a table with no auto-animation does nothing.
    private void ReapplyTableAutoAnimation(ModuleItem table)
    {
        var target = table.TableAutoAnimTarget;
        if (target != "Column" && target != "Row") return;
        // If the chosen axis has no spacing or the type is "None", both stored settings are reset
        // to "None", so the table loses its auto-animation.
        if ((target == "Column" ? table.TableColumnSpacing : table.TableRowSpacing) <= 0
            || table.TableAutoAnimType == "None")
        { table.TableAutoAnimTarget = "None"; table.TableAutoAnimType = "None"; return; }
        ApplyTableAutoAnimationCore(table, target == "Column", table.TableAutoAnimType,
            table.TableAutoAnimDuration, table.TableAutoAnimDelay);
    }

    /// <summary>
    /// The first out value of the grid parsers is the column and the second the row, so cRow and
    /// tRow here receive the column. In column mode the stagger index is the cell's column, and in
    /// row mode it is the cell's row. Children that do not parse as grid cells keep index 0 and are
    /// left untouched; this covers header-row cells, `_BG` and separators.
    /// </summary>
    private void ApplyTableAutoAnimationCore(ModuleItem table, bool isColumn, string type, double duration, double delay)
    {
        var g = table.ParentGroup;
        if (g == null) return;
        foreach (var m in g.Modules)
        {
            if (ReferenceEquals(m, table) || !IsTableChildName(m.Name, table.Name)) continue;
            int rowIndex = 0;
            int cRow, cCol;
            if (TryParseBgCellGrid(table, m.Name, out cRow, out cCol))
                rowIndex = isColumn ? cRow : cCol;
            else if (m.Type == ModuleType.Text && TryParseTextCellGrid(table, m.Name, out var tRow, out var tCol))
                rowIndex = isColumn ? tRow : tCol;

            // Each cell waits (index - 1) * delay: with delay 0.2, column 3 starts at 0.4 and
            // column 1 at 0. Cells enter toward Right or Bottom and leave toward Left or Top.
            if (rowIndex >= 1)
            {
                if (type == "None")
                {
                    // "None" resets both animations to fresh default ModuleAnimation instances
                    // instead of leaving the old ones.
                    m.AnimationIn = new SelreNia.Models.ModuleAnimation();
                    m.AnimationOut = new SelreNia.Models.ModuleAnimation();
                }
                else
                {
                    m.AnimationIn = new SelreNia.Models.ModuleAnimation
                    {
                        Type = type,
                        Direction = isColumn ? "Right" : "Bottom",
                        Duration = duration,
                        Delay = (rowIndex - 1) * delay,
                        Easing = "Linear"
                    };
                    m.AnimationOut = new SelreNia.Models.ModuleAnimation
                    {
                        Type = type,
                        Direction = isColumn ? "Left" : "Top",
                        Duration = duration,
                        Delay = (rowIndex - 1) * delay,
                        Easing = "Linear"
                    };
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the selection from scratch; an index below 1 leaves it empty but still refreshes
    /// the toolbar, group list, animation window and text-box settings. Hidden modules and modules
    /// that are not table children are never selected.
    /// </summary>
    private void SelectTableRowColumn(bool isRow, int index, bool includeText, bool includeBackground)
    {
        var table = _tableSettingsModule;
        if (table == null || table.TableRows <= 0 || table.TableColumns <= 0) return;
        var group = table.ParentGroup;
        if (group == null) return;
        ClearSelection();
        if (index < 1)
        {
            UpdateToolbarForSelection();
            RefreshGroupList();
            NotifyAnimWindowSelectionChanged();
            UpdateTextBoxSettingsWindow();
            return;
        }

        var prefix = table.Name + "_";
        var layout = ComputeTableLayout(table);
        // The band is the rectangle the chosen row or column covers; it is only used to match
        // `{table}_BG` rectangles, which have no row or column in their name.
        var band = isRow ? layout.RowBand(index) : layout.ColBand(index);
        foreach (var m in group.Modules)
        {
            if (ReferenceEquals(m, table) || !m.IsVisible || !IsTableChildName(m.Name, table.Name)) continue;
            bool match = false;
            // Row/column-scoped "-bg-" cell (header-adjusted row grid).
            int aRow, aCol;
            // Background cells need includeBackground and Rectangle type; text cells need
            // includeText. Both compare grid rows, so with the header row on, a name row of 3
            // matches index 2.
            if (TryParseBgCellGrid(table, m.Name, out aCol, out aRow))
            {
                match = m.Type == ModuleType.Rectangle && includeBackground
                        && (isRow ? aRow == index : aCol == index);
            }
            else if (m.Type == ModuleType.Text)
            {
                match = includeText && TryParseTextCellGrid(table, m.Name, out var tCol, out var tRow)
                        && (isRow ? tRow == index : tCol == index);
            }
            else if (m.Type == ModuleType.Rectangle && includeBackground && m.Name.StartsWith(prefix)
                     && m.Name.Substring(prefix.Length).StartsWith("BG"))
            {
                // A background rectangle counts only if it overlaps the band with positive area,
                // so a rectangle that just touches the band edge is excluded.
                var inter = m.Bounds.Intersect(band);
                match = inter.Width > 0 && inter.Height > 0;
            }
            if (match)
            {
                m.IsSelected = true;
                _selectedModules.Add(m);
                _lastSelectedModule = m;
                CreateSelectionBorder(m);
                // Expands a collapsed group so the selected children show in the group list.
                if (!group.IsExpanded) group.IsExpanded = true;
            }
        }
        UpdateToolbarForSelection();
        RefreshGroupList();
        NotifyAnimWindowSelectionChanged();
        UpdateTextBoxSettingsWindow();
    }
    #endregion

    #region Cut / Copy / Paste

    /// <summary>
    /// Pastes a copied table into a new collapsed group placed first in _groups. Children are
    /// looked up in _copiedTableChildren by the source table's name. Each child keeps its suffix
    /// behind the new table name, so "Table1-bg-B3" becomes "Table2-bg-B3", and receives the same
    /// offset as the table. Only the table itself ends up selected.
    /// </summary>
    private void PasteTableModule(ModuleItem source, double offsetX, double offsetY)
    {
        var newGroup = new GroupItem { Name = GenerateUniqueGroupName("Table"), IsExpanded = false };
        _groups.Insert(0, newGroup);

        var t = CloneModule(source);
        t.Name = GenerateUniqueModuleName(source.Name);
        t.Bounds = new Rect(source.Bounds.X + offsetX, source.Bounds.Y + offsetY, source.Bounds.Width, source.Bounds.Height);
        t.ParentGroup = newGroup;
        t.CanvasElement = CreateCanvasElement(t);
        if (t.CanvasElement != null) EditorCanvas.Children.Add(t.CanvasElement);
        newGroup.Modules.Add(t);

        if (_copiedTableChildren != null && _copiedTableChildren.TryGetValue(source.Name, out var children))
        {
            foreach (var m in children)
            {
                var tm = CloneModule(m);
                tm.Name = t.Name + m.Name.Substring(source.Name.Length);
                tm.Bounds = new Rect(m.Bounds.X + offsetX, m.Bounds.Y + offsetY, m.Bounds.Width, m.Bounds.Height);
                tm.ParentGroup = newGroup;
                tm.CanvasElement = CreateCanvasElement(tm);
                // A child's canvas element is shown only when both the group and the child are
                // visible.
                if (tm.CanvasElement != null) { tm.CanvasElement.IsVisible = newGroup.IsVisible && tm.IsVisible; EditorCanvas.Children.Add(tm.CanvasElement); }
                newGroup.Modules.Add(tm);
            }
        }

        t.IsSelected = true;
        _selectedModules.Add(t);
        _lastSelectedModule = t;
        CreateSelectionBorder(t);
    }

    /// <summary>
    /// Copies a table and its children for drag duplication without moving them, so the copy starts
    /// exactly over the original. The new group is inserted at the original group's index, which
    /// puts it just before that group; it goes first when the table has no group or that group is
    /// not in _groups. Children are read from the original group at call time, not from the
    /// clipboard.
    /// </summary>
    private ModuleItem DuplicateTableForDrag(ModuleItem original)
    {
        var table = original;
        var newGroup = new GroupItem { Name = GenerateUniqueGroupName("Table"), IsExpanded = false };
        var oldGroup = table.ParentGroup;
        int idx = oldGroup != null ? _groups.IndexOf(oldGroup) : 0;
        if (idx < 0) idx = 0;
        _groups.Insert(idx, newGroup);

        var t = CloneModule(table);
        t.Name = GenerateUniqueModuleName(table.Name);
        t.IsSelected = true;
        t.ParentGroup = newGroup;
        t.CanvasElement = CreateCanvasElement(t);
        if (t.CanvasElement != null) EditorCanvas.Children.Add(t.CanvasElement);
        newGroup.Modules.Add(t);

        if (oldGroup != null)
        {
            var children = oldGroup.Modules.Where(x => !ReferenceEquals(x, table) && IsTableChildName(x.Name, table.Name)).ToList();
            foreach (var m in children)
            {
                var tm = CloneModule(m);
                tm.Name = t.Name + m.Name.Substring(table.Name.Length);
                tm.ParentGroup = newGroup;
                tm.CanvasElement = CreateCanvasElement(tm);
                if (tm.CanvasElement != null) { tm.CanvasElement.IsVisible = newGroup.IsVisible && tm.IsVisible; EditorCanvas.Children.Add(tm.CanvasElement); }
                newGroup.Modules.Add(tm);
            }
        }

        return t;
    }

    #endregion

    #region Table Helpers

    /// <summary>Renames the children of every renamed table so they follow the table's new name.</summary>
    private static void FixTableChildNames(IList<ModuleItem> modules, IList<string> originalNames)
    {
        // modules and originalNames are parallel lists, matched by index, of names before a bulk
        // rename. Children are matched against original names, so a child renamed earlier in the
        // loop is still found. Example: table "T1" renamed to "T4" makes "T1_V2" become "T4_V2".
        // Only Table modules whose name changed trigger renaming.
        for (int i = 0; i < modules.Count && i < originalNames.Count; i++)
        {
            if (modules[i].Type != ModuleType.Table) continue;
            var oldPrefix = originalNames[i];
            var newPrefix = modules[i].Name;
            if (oldPrefix == newPrefix) continue;
            for (int j = 0; j < modules.Count && j < originalNames.Count; j++)
            {
                if (j == i) continue;
                if (IsTableChildName(originalNames[j], oldPrefix))
                    modules[j].Name = newPrefix + originalNames[j].Substring(oldPrefix.Length);
            }
        }
    }

    /// <summary>
    /// Converts a 1-based column to bijective base-26 letters: 1 → "A", 26 → "Z", 27 → "AA". For
    /// 28, col becomes 27, 27 % 26 = 1 gives "B", 27 / 26 = 1, then col becomes 0 and gives "A", so
    /// the result is "AB". Zero or a negative number gives an empty string.
    /// </summary>
    private static string ColumnLetter(int col)
    {
        string letter = "";
        while (col > 0) { col--; letter = (char)('A' + col % 26) + letter; col /= 26; }
        return letter;
    }

    /// <summary>
    /// Difference between the row number in a cell name and its grid row: 1 while Header row is on.
    /// </summary>
    private static int TableRowNameOffset(ModuleItem table) => table.TableHeaderRow ? 1 : 0;

    /// <summary>Parses `{prefix}{A..Z}{row}` into a 1-based column and row. False if not such a name.</summary>
    private static bool TryParseTableCellName(string name, string prefix, out int col, out int row)
    {
        // Inverse of ColumnLetter: uppercase letters only, then a positive integer. With prefix
        // "T-txt-", "T-txt-C12" gives column 3 and row 12, and "AB" gives 1 * 26 + 2 = 28. A name
        // with no letters or with nothing after them fails.
        col = 0; row = 0;
        if (!name.StartsWith(prefix)) return false;
        string suffix = name.Substring(prefix.Length);
        int li = 0;
        while (li < suffix.Length && suffix[li] >= 'A' && suffix[li] <= 'Z') li++;
        if (li == 0 || li == suffix.Length) return false;
        for (int i = 0; i < li; i++)
            col = col * 26 + (suffix[i] - 'A' + 1);
        return int.TryParse(suffix.Substring(li), out row) && row > 0;
    }

    private static bool TryParseCellBgName(string name, string tableName, out int col, out int row)
        => TryParseTableCellName(name, tableName + "-bg-", out col, out row);
    private static bool TryParseCellTextName(string name, string tableName, out int col, out int row)
        => TryParseTableCellName(name, tableName + "-txt-", out col, out row);

    /// <summary>Grid position of a cell name (name row - TableRowNameOffset); false for the header row.</summary>
    private static bool TryParseBgCellGrid(ModuleItem table, string name, out int col, out int row)
    {
        // With the header row on, name row 1 becomes grid row 0 and is rejected, while name row 2
        // becomes grid row 1.
        if (!TryParseCellBgName(name, table.Name, out col, out row)) return false;
        row -= TableRowNameOffset(table);
        return row >= 1;
    }

    private static bool TryParseTextCellGrid(ModuleItem table, string name, out int col, out int row)
    {
        if (!TryParseCellTextName(name, table.Name, out col, out row)) return false;
        row -= TableRowNameOffset(table);
        return row >= 1;
    }

    /// <summary>
    /// True for a table, or for any module whose name is a child name of some table in the same
    /// group.
    /// </summary>
    private bool IsTableElement(ModuleItem module)
    {
        if (module.Type == ModuleType.Table) return true;
        var g = module.ParentGroup;
        return g != null && g.Modules.Any(t => t.Type == ModuleType.Table && IsTableChildName(module.Name, t.Name));
    }

    /// <summary>
    /// Cell names are checked first because they use "-bg-" and "-txt-" rather than the "_" prefix.
    /// Under "_" only the exact suffix "BG" or V/H followed by an integer, such as "T_V3", qualify.
    /// </summary>
    private static bool IsTableChildName(string childName, string tableName)
    {
        if (TryParseCellBgName(childName, tableName, out _, out _)) return true;
        if (TryParseCellTextName(childName, tableName, out _, out _)) return true;
        var prefix = tableName + "_";
        if (!childName.StartsWith(prefix)) return false;
        var suffix = childName.Substring(prefix.Length);
        if (suffix == "BG") return true;
        // V/H separator rect names.
        if (suffix.Length >= 2 && (suffix[0] == 'V' || suffix[0] == 'H') && int.TryParse(suffix.Substring(1), out _)) return true;
        return false;
    }

    /// <summary>
    /// Plain table rectangle with the given fill and a zero-thickness white stroke.
    /// </summary>
    private static ModuleItem MakeTableRect(string name, Rect bounds, string colorHex, GroupItem? group) => new()
    {
        Name = name, Type = ModuleType.Rectangle, Bounds = bounds, ParentGroup = group,
        Fill = new BrushData { Color = colorHex },
        Stroke = new BrushData { Color = "#FFFFFFFF", StrokeThickness = 0 }
    };

    /// <summary>Grid geometry for a table (rows x columns, per-column widths, gap sizes).</summary>
    private static SelreNia.Services.TableLayout ComputeTableLayout(ModuleItem table)
        => new(table.Bounds, table.TableRows, table.TableColumns,
            table.TableColumnWidths, table.TableColumnSpacing, table.TableRowSpacing);

    /// <summary>Reposition and resize existing child rectangles/text when a table's grid args change.</summary>
    private void UpdateTableLayout(ModuleItem table, bool relayoutText)
    {
        // Moves existing children to their current grid slots and creates no new ones. Cells whose
        // column or row is past the current grid size are left where they are, as are separators
        // outside 1..columns-1 or 1..rows-1.
        if (table.TableRows <= 0 || table.TableColumns <= 0) return;
        var group = table.ParentGroup;
        if (group == null) return;

        var prefix = table.Name + "_";
        var layout = ComputeTableLayout(table);
        bool changed = false;
        foreach (var m in group.Modules)
        {
            if (ReferenceEquals(m, table) || !IsTableChildName(m.Name, table.Name)) continue;
            Rect? target = null;
            if (TryParseBgCellGrid(table, m.Name, out int cc, out int cr))
            {
                if (cc <= table.TableColumns && cr <= table.TableRows) target = layout.CellBgRect(cr, cc);
            }
            else if (TryParseTextCellGrid(table, m.Name, out var tc, out var tr))
            {
                if (tc <= table.TableColumns && tr <= table.TableRows) target = layout.CellRect(tr, tc);
            }
            else if (m.Name.StartsWith(prefix))
            {
                var suffix = m.Name.Substring(prefix.Length);
                if (suffix == "BG") target = table.Bounds;
                else if (suffix[0] == 'V' && int.TryParse(suffix.Substring(1), out var v) && v >= 1 && v < table.TableColumns)
                    target = layout.VLineRect(v);
                else if (suffix[0] == 'H' && int.TryParse(suffix.Substring(1), out var h) && h >= 1 && h < table.TableRows)
                    target = layout.HLineRect(h);
            }
            if (target.HasValue)
            {
                m.Bounds = target.Value; changed = true;
                // With relayoutText the element is fully refreshed; without it only the element's
                // left and top move, not its size.
                if (relayoutText) RefreshModuleCanvas(m);
                else if (m.CanvasElement != null)
                {
                    Canvas.SetLeft(m.CanvasElement, m.Bounds.X);
                    Canvas.SetTop(m.CanvasElement, m.Bounds.Y);
                }
            }
        }
        // Z-order is reapplied only after full refreshes, because those rebuild canvas elements.
        if (changed && relayoutText) RefreshCanvasZOrder();
    }
    #endregion

    /// <summary>
    /// Clock modules also default to "Text"; any other type yields null.
    /// </summary>
    private static string GetDefaultModuleText(ModuleType type) => type switch
    {
        ModuleType.Text => "Text",
        ModuleType.Ticker => "Sample Overlay - Professional Title & SlideShow Overlay System - sample-overlay.example",
        ModuleType.Clock => "Text",
        _ => null!
    };

    private static void ApplyDefaultModuleText(ModuleItem module)
    {
        // Only a null Text is replaced; an empty string is kept.
        if (module.Text == null)
        {
            var t = GetDefaultModuleText(module.Type);
            if (t != null) module.Text = t;
        }
    }

    #region Image Drag & Drop onto image modules

    private void OnCanvasDragOver(object? sender, DragEventArgs e)
    {
        // The cursor shows Copy only while file data is over an image module; anywhere else a drop
        // is refused.
        e.DragEffects = DragDropEffects.None;
        if (e.DataTransfer == null || !e.DataTransfer.Contains(DataFormat.File)) return;

        var pos = e.GetPosition(EditorCanvas);
        var module = FindModuleAtPosition(pos);
        if (module != null && module.Type == ModuleType.Image)
            e.DragEffects = DragDropEffects.Copy;
    }

    private void OnCanvasDrop(object? sender, DragEventArgs e)
    {
        if (e.DataTransfer == null || !e.DataTransfer.Contains(DataFormat.File)) return;
        var files = e.DataTransfer.TryGetFiles();
        if (files == null) return;

        var pos = e.GetPosition(EditorCanvas);
        var module = FindModuleAtPosition(pos);
        if (module == null || module.Type != ModuleType.Image) return;

        // Only the first file with a .png, .jpg or .jpeg extension (any case) is used; the loop
        // returns after posting it. The load is posted at Background priority so it runs after the
        // drop event has finished.
        foreach (var file in files)
        {
            var ext = Path.GetExtension(file.Name)?.ToLowerInvariant();
            if (ext == ".png" || ext == ".jpg" || ext == ".jpeg")
            {
                var path = file.Path.LocalPath;
                Dispatcher.UIThread.Post(() =>
                {
                    ApplyDroppedImage(module, path);
                }, DispatcherPriority.Background);
                return;
            }
        }
    }

    private void ApplyDroppedImage(ModuleItem module, string imagePath)
    {
        // A read or decode failure ends silently, and a null decode result returns before the
        // module changes.
        try
        {
            var bytes = File.ReadAllBytes(imagePath);
            var bitmap = DecodeImageBytes(bytes);
            if (bitmap == null) return;

            module.ImagePath = imagePath;
            module.ImageBitmap = bitmap;
            // The bitmap is also cached under its path in _sessionImages.
            _sessionImages[imagePath] = bitmap;

            // "Fit" resizes the module to the image's aspect ratio without upscaling; X and Y
            // stay. A 400x200 box with a 300x300 image: box ratio 2 > 1, so h = min(200, 300) =
            // 200 and w = 200. A 400x400 box with a 100x50 image: ratio 1 is not > 2, so w =
            // min(400, 100) = 100 and h = 50.
            if (module.ImageAlign == "Fit")
            {
                double imgW = bitmap.Size.Width;
                double imgH = bitmap.Size.Height;
                double imgAspect = imgW / imgH;
                double w, h;

                if (module.Bounds.Width / module.Bounds.Height > imgAspect)
                {
                    h = Math.Min(module.Bounds.Height, imgH);
                    w = h * imgAspect;
                }
                else
                {
                    w = Math.Min(module.Bounds.Width, imgW);
                    h = w / imgAspect;
                }

                // If either side still exceeds the image, the image's natural size is used.
                if (w > imgW || h > imgH)
                {
                    w = imgW;
                    h = imgH;
                }

                module.Bounds = new Rect(module.Bounds.X, module.Bounds.Y, w, h);
                UpdateSelectionBorders();
            }

            RefreshModuleCanvas(module);
            RefreshCanvasZOrder();
            EditorCanvas.InvalidateVisual();
            SaveState("ApplyDroppedImage");
        }
        catch (Exception)
        {
        }
    }
    #endregion

    private void OnToolbarControlKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter in a toolbar field moves keyboard focus away from the field and is marked handled.
        if (e.Key == Key.Enter)
        {
            ClearToolbarFocus();
            e.Handled = true;
        }
    }

    private void ClearToolbarFocus()
    {
        // The canvas is made focusable just long enough to take focus, then set back so clicks and
        // tabbing do not give it focus.
        Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        EditorCanvas.Focusable = true;
        EditorCanvas.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        EditorCanvas.Focusable = false;
    }

    private void OnKeyUp(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
        {
            // Releasing either Shift key ends the snap override and updates the snapping button
            // only if that override was active.
            if (_shiftHeldForSnap)
            {
                _shiftHeldForSnap = false;
                UpdateSnappingButton();
            }
        }
    }

    /// <summary>
    /// Populates the font-family ComboBox with web-safe fonts first, a separator,
    /// then every font installed on the machine.
    /// </summary>
    private void InitializeFontFamilyComboBox()
    {
        string[] webSafeFonts =
        {
            "Arial", "Helvetica", "Times New Roman", "Georgia",
            "Verdana", "Courier New", "Trebuchet MS", "Impact"
        };

        // Installed fonts are sorted by name, and any whose name matches a web-safe entry is
        // dropped so it is not listed twice.
        var systemFonts = Avalonia.Media.FontManager.Current.SystemFonts
            .Select(f => f.Name)
            .Where(n => !webSafeFonts.Contains(n))
            .OrderBy(n => n)
            .ToList();

        CbFontFamily.Items.Clear();

        foreach (var name in webSafeFonts)
            CbFontFamily.Items.Add(new ComboBoxItem { Content = name, FontWeight = FontWeight.Bold });

        // The separator is a disabled item and cannot be selected.
        CbFontFamily.Items.Add(new ComboBoxItem { Content = "─────────────", IsEnabled = false });

        foreach (var name in systemFonts)
            CbFontFamily.Items.Add(new ComboBoxItem { Content = name });

        // Index 0 selects the first web-safe font, "Arial".
        CbFontFamily.SelectedIndex = 0;
    }

    private void InitializeFontSizeNumericUpDown()
    {
        int defaultFontSize = 40;
        NudFontSize.Value = defaultFontSize;
        NudFontSize.KeyDown += OnFontSizeKeyDown;
        // The wheel handler is registered for the tunnel phase and for already-handled events, so
        // it still receives wheel input the control itself marks handled.
        NudFontSize.AddHandler(InputElement.PointerWheelChangedEvent, OnFontSizePointerWheelChanged, RoutingStrategies.Tunnel, true);
    }

    private void OnFontSizeKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                // Ctrl+Up and Ctrl+Down step by 10, clamped to 1..2000, and an empty value counts
                // as 40; 1995 plus 10 gives 2000.
                decimal currentValue = NudFontSize.Value ?? 40;
                int step = e.Key == Key.Up ? 10 : -10;
                decimal newValue = Math.Clamp(currentValue + step, 1, 2000);
                NudFontSize.Value = newValue;
                e.Handled = true;
            }
        }
    }

    private void OnFontSizePointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        decimal currentValue = NudFontSize.Value ?? 40;
        // One wheel notch changes the size by 1, or by 10 with Ctrl; a zero Y delta counts as
        // downward. The result is clamped to 1..2000.
        int step = e.Delta.Y > 0 ? 1 : -1;

        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            step *= 10;

        decimal newValue = Math.Clamp(currentValue + step, 1, 2000);
        NudFontSize.Value = newValue;
        e.Handled = true;
    }

    private void OnFontSizeValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        // Skipped while the toolbar is being synced from the selection, so showing a module's size
        // does not write it back.
        if (_isUpdatingToolbarFromSelection) return;

        if (e.NewValue.HasValue)
        {
            // Fractional values are truncated. The size is kept in _pendingFontSize and applied to
            // every selected text, ticker and clock module.
            int newSize = (int)e.NewValue.Value;
            _pendingFontSize = newSize;

            foreach (var m in _selectedModules.Where(m => m.Type == ModuleType.Text || m.Type == ModuleType.Ticker || m.Type == ModuleType.Clock))
            {
                m.FontSize = newSize;
                RefreshModuleCanvas(m);
            }

            // Re-apply Z-order so bring-to-front marks survive text-box rebuilds.
            if (_selectedModules.Any(m => m.Type == ModuleType.Text || m.Type == ModuleType.Ticker || m.Type == ModuleType.Clock))
                RefreshCanvasZOrder();

            // Each change restarts a one-shot 500 ms timer, so a burst of changes records one undo
            // step 500 ms after the last one. The timer fires off the UI thread, so SaveState is
            // posted back to it.
            _fontSizeDebounceTimer?.Stop();
            _fontSizeDebounceTimer?.Dispose();

            _fontSizeDebounceTimer = new System.Timers.Timer(500);
            _fontSizeDebounceTimer.AutoReset = false;
            _fontSizeDebounceTimer.Elapsed += (s, args) =>
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    SaveState("FontSize (debounce)");
                });
            };
            _fontSizeDebounceTimer.Start();
        }
    }
}
