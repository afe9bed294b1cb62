/*
 * Rebuilds the template editor's groups and modules from JSON in two layouts. RestoreState reads
 * the editor's saved-state layout with PascalCase keys, and LoadFromTemplateJson reads the
 * template-file layout with lower-case keys. Both first remove every existing module's canvas
 * element, selection border and resize handles from EditorCanvas, then clear _groups and
 * _selectedModules, so the canvas and the model lists stay in step. Both rebuild groups in
 * document order and end by resetting the group selection and calling RefreshGroupList.
 * ReadCanvasSizeFromJson reads a template's canvas size without touching editor state, and
 * GenerateImportedName picks a name that is not already in a given set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using SelreNia.Models;

namespace SelreNia.Views;

public partial class TemplateEditorWindow
{
    /// <summary>Restores groups + modules from a JSON string (same format as <see cref="SerializeEditorState"/>).</summary>
    private void RestoreState(string json)
    {
        // Every exception is swallowed, including a missing required property. The canvas and the
        // lists are cleared before parsing, so a failure leaves the editor partly rebuilt. Groups
        // and modules read before the error stay, and the group list is still refreshed.
        try
        {
            // Clear existing canvas children
            foreach (var group in _groups)
            {
                // Canvas visuals are children of EditorCanvas, not of the model, so they must be
                // removed before the lists are cleared; otherwise they would stay on the canvas
                // with no module behind them.
                foreach (var module in group.Modules)
                {
                    if (module.CanvasElement is not null)
                        EditorCanvas.Children.Remove(module.CanvasElement);
                    if (module.SelectionBorder is not null)
                        EditorCanvas.Children.Remove(module.SelectionBorder);
                    if (module.ResizeHandles is not null)
                    {
                        foreach (var h in module.ResizeHandles)
                            EditorCanvas.Children.Remove(h);
                        // Dropping the handle list along with removing the handles means the
                        // module no longer points at controls that have left the canvas.
                        module.ResizeHandles = null;
                    }
                }
            }
            _groups.Clear();
            // Selection is cleared together with the groups, so no selected entry can refer to a
            // module that no longer exists.
            _selectedModules.Clear();

            // The document is disposed when the method exits. Nested values that go to DeserAnim
            // or DeserBrush are copied out first as new strings with GetRawText.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // GetProperty throws KeyNotFoundException when a required key is missing, and that
            // ends the restore through the catch. The counter is taken as saved rather than
            // recounted from the groups, unlike in LoadFromTemplateJson.
            _groupCounter = root.GetProperty("GroupCounter").GetInt32();

            var groupsArr = root.GetProperty("Groups").EnumerateArray();
            foreach (var gEl in groupsArr)
            {
                // Name, IsVisible and IsExpanded are required keys, and IsLocked is optional and
                // false when absent. A JSON null name becomes "Group", while a non-boolean
                // IsVisible makes GetBoolean throw.
                var group = new GroupItem
                {
                    Name = gEl.GetProperty("Name").GetString() ?? "Group",
                    IsVisible = gEl.GetProperty("IsVisible").GetBoolean(),
                    IsExpanded = gEl.GetProperty("IsExpanded").GetBoolean(),
                    IsLocked = gEl.TryGetProperty("IsLocked", out var glk) && glk.GetBoolean(),
                };
                // Group animations are optional. A null from DeserAnim falls back to a new
                // ModuleAnimation, and an absent key leaves whatever GroupItem sets by itself.
                if (gEl.TryGetProperty("AnimationIn", out var goIn)) group.AnimationIn = DeserAnim(goIn.GetRawText()) ?? new ModuleAnimation();
                if (gEl.TryGetProperty("AnimationOut", out var goOut)) group.AnimationOut = DeserAnim(goOut.GetRawText()) ?? new ModuleAnimation();

                // The group is listed before its modules are read. If a later module throws, the
                // group still appears in the list with the modules read up to that point.
                _groups.Add(group);

                var modulesArr = gEl.GetProperty("Modules").EnumerateArray();
                foreach (var mEl in modulesArr)
                {
                    var typeStr = mEl.GetProperty("Type").GetString();
                    // When the type string is null or not a member name, TryParse returns false
                    // and moduleType stays at the default ModuleType value. Its result is not
                    // checked, so the module is still built.
                    Enum.TryParse<ModuleType>(typeStr, out var moduleType);

                    // Geometry is read as double and truncated toward zero by the int cast, so
                    // Bounds always holds whole numbers. For example, an X of 12.9 becomes 12 and
                    // a Y of -3.7 becomes -3.
                    var x = (int)mEl.GetProperty("X").GetDouble();
                    var y = (int)mEl.GetProperty("Y").GetDouble();
                    var w = (int)mEl.GetProperty("Width").GetDouble();
                    var h = (int)mEl.GetProperty("Height").GetDouble();

                    // Name and IsVisible are required on every module. ParentGroup links the
                    // module back to the group it is being added to.
                    var module = new ModuleItem
                    {
                        Name = mEl.GetProperty("Name").GetString() ?? "Module",
                        Type = moduleType,
                        Bounds = new Rect(x, y, w, h),
                        IsVisible = mEl.GetProperty("IsVisible").GetBoolean(),
                        IsLocked = mEl.TryGetProperty("IsLocked", out var mlk) && mlk.GetBoolean(),
                        ParentGroup = group,
                    };

                    // Styling
                    if (mEl.TryGetProperty("Fill", out var fillEl))
                        module.Fill = DeserBrush(fillEl.GetRawText()) ?? new BrushData();
                    if (mEl.TryGetProperty("Stroke", out var strokeEl))
                        module.Stroke = DeserBrush(strokeEl.GetRawText()) ?? new BrushData();
                    if (mEl.TryGetProperty("Text", out var textEl))
                        module.Text = textEl.GetString();
                    // FontSize is read with GetInt32, so a value such as 14.5 throws
                    // FormatException and ends the restore through the catch. The same holds for
                    // the other GetInt32 fields below.
                    if (mEl.TryGetProperty("FontSize", out var fsEl))
                        module.FontSize = fsEl.GetInt32();
                    if (mEl.TryGetProperty("FontFamily", out var ffEl))
                        module.FontFamily = ffEl.GetString() ?? "Arial";
                    if (mEl.TryGetProperty("FontWeight", out var fwEl))
                        module.FontWeight = fwEl.GetString() ?? "Normal";
                    if (mEl.TryGetProperty("FontStyle", out var fsStEl))
                        module.FontStyle = fsStEl.GetString() ?? "Normal";
                    if (mEl.TryGetProperty("TextAlign", out var taEl))
                        module.TextAlign = taEl.GetString() ?? "Center";
                    if (mEl.TryGetProperty("VerticalAlign", out var vaEl))
                        module.VerticalAlign = vaEl.GetString() ?? "Center";
                    if (mEl.TryGetProperty("TextWordWrapping", out var wwEl))
                        module.TextWordWrapping = wwEl.GetString() ?? "Wrap";
                    if (mEl.TryGetProperty("AutoSize", out var autoSzEl))
                        module.AutoSize = autoSzEl.GetString() ?? "None";
                    if (mEl.TryGetProperty("ImagePath", out var imgPathEl))
                    {
                        module.ImagePath = imgPathEl.GetString();
                        // The bitmap is resolved from the stored path right away, before
                        // CreateCanvasElement runs for this module.
                        module.ImageBitmap = ResolveImage(module.ImagePath);
                    }
                    if (mEl.TryGetProperty("ImageAlign", out var imgAlignEl))
                        module.ImageAlign = imgAlignEl.GetString() ?? "Fit";
                    if (mEl.TryGetProperty("TextBoxAutoSize", out var tbAutoEl))
                        module.TextBoxAutoSize = tbAutoEl.GetString() ?? "None";
                    if (mEl.TryGetProperty("TextBoxAnchor", out var tbAnchorEl))
                        module.TextBoxAnchor = tbAnchorEl.GetString() ?? "Left";
                    if (mEl.TryGetProperty("TextBoxPaddingTop", out var tbPT))
                        module.TextBoxPaddingTop = tbPT.GetDouble();
                    if (mEl.TryGetProperty("TextBoxPaddingRight", out var tbPR))
                        module.TextBoxPaddingRight = tbPR.GetDouble();
                    if (mEl.TryGetProperty("TextBoxPaddingBottom", out var tbPB))
                        module.TextBoxPaddingBottom = tbPB.GetDouble();
                    if (mEl.TryGetProperty("TextBoxPaddingLeft", out var tbPL))
                        module.TextBoxPaddingLeft = tbPL.GetDouble();
                    if (mEl.TryGetProperty("TextBoxBackground", out var tbBgEl))
                        module.TextBoxBackground = DeserBrush(tbBgEl.GetRawText()) ?? new BrushData { Color = "#00000000" };
                    if (mEl.TryGetProperty("TextBoxCornerRadius", out var tbCrEl))
                        module.TextBoxCornerRadius = tbCrEl.GetDouble();
                    if (mEl.TryGetProperty("TextBoxStroke", out var tbStrokeEl))
                        module.TextBoxStroke = DeserBrush(tbStrokeEl.GetRawText()) ?? new BrushData { Color = "#00000000" };
                    if (mEl.TryGetProperty("TextBoxStrokeThickness", out var tbStEl))
                        module.TextBoxStrokeThickness = tbStEl.GetDouble();
                    if (mEl.TryGetProperty("TextTransform", out var ttEl))
                        module.TextTransform = ttEl.GetString() ?? "None";
                    if (mEl.TryGetProperty("CornerRadius", out var crEl))
                    {
                        // The single CornerRadius is copied to all four corners first, and any
                        // per-corner keys read next override it. For example, CornerRadius 8 with
                        // CornerRadiusTopLeft 2 gives 2 at top-left and 8 at the other three
                        // corners.
                        module.CornerRadius = crEl.GetDouble();
                        module.CornerRadiusTopLeft = module.CornerRadius;
                        module.CornerRadiusTopRight = module.CornerRadius;
                        module.CornerRadiusBottomLeft = module.CornerRadius;
                        module.CornerRadiusBottomRight = module.CornerRadius;
                    }
                    if (mEl.TryGetProperty("CornerRadiusTopLeft", out var crTL))
                        module.CornerRadiusTopLeft = crTL.GetDouble();
                    if (mEl.TryGetProperty("CornerRadiusTopRight", out var crTR))
                        module.CornerRadiusTopRight = crTR.GetDouble();
                    if (mEl.TryGetProperty("CornerRadiusBottomLeft", out var crBL))
                        module.CornerRadiusBottomLeft = crBL.GetDouble();
                    if (mEl.TryGetProperty("CornerRadiusBottomRight", out var crBR))
                        module.CornerRadiusBottomRight = crBR.GetDouble();
                    if (mEl.TryGetProperty("SkewX", out var skxEl))
                        module.SkewX = skxEl.GetDouble();
                    if (mEl.TryGetProperty("SkewY", out var skyEl))
                        module.SkewY = skyEl.GetDouble();
                    if (mEl.TryGetProperty("Rotation", out var rotEl))
                        module.Rotation = rotEl.GetDouble();
                    if (mEl.TryGetProperty("ShadowBlurRadius", out var sbrEl))
                        module.ShadowBlurRadius = sbrEl.GetDouble();
                    if (mEl.TryGetProperty("ShadowOffsetX", out var soxEl))
                        module.ShadowOffsetX = soxEl.GetDouble();
                    if (mEl.TryGetProperty("ShadowOffsetY", out var soyEl))
                        module.ShadowOffsetY = soyEl.GetDouble();
                    if (mEl.TryGetProperty("ScrollSpeed", out var spdEl))
                        module.ScrollSpeed = spdEl.GetDouble();
                    if (mEl.TryGetProperty("TextSource", out var tsEl))
                        module.TextSource = tsEl.GetString() ?? "Inline";
                    if (mEl.TryGetProperty("FilePath", out var fpEl))
                        module.FilePath = fpEl.GetString();
                    if (mEl.TryGetProperty("GapSize", out var gapEl))
                        module.GapSize = gapEl.GetDouble();
                    if (mEl.TryGetProperty("ClockType", out var ctEl))
                        module.ClockType = ctEl.GetString() ?? "Clock";
                    // The countdown parts are read separately, and each missing part keeps the
                    // module's own value.
                    if (mEl.TryGetProperty("CountdownHours", out var chEl))
                        module.CountdownHours = chEl.GetInt32();
                    if (mEl.TryGetProperty("CountdownMinutes", out var cmEl))
                        module.CountdownMinutes = cmEl.GetInt32();
                    if (mEl.TryGetProperty("CountdownSeconds", out var cxEl))
                        module.CountdownSeconds = cxEl.GetInt32();
                    if (mEl.TryGetProperty("TargetDateTime", out var tdtEl))
                        module.TargetDateTime = tdtEl.GetString() ?? "";
                    if (mEl.TryGetProperty("ClockFormat", out var cfEl))
                        module.ClockFormat = cfEl.GetString() ?? "24h";
                    if (mEl.TryGetProperty("ShowHours", out var shEl))
                        module.ShowHours = shEl.GetBoolean();
                    if (mEl.TryGetProperty("ZeroPadHours", out var zpEl))
                        module.ZeroPadHours = zpEl.GetBoolean();
                    if (mEl.TryGetProperty("AutoStart", out var asEl))
                        module.AutoStart = asEl.GetBoolean();
                    if (mEl.TryGetProperty("KeepRunningOffAir", out var kroEl))
                        module.KeepRunningOffAir = kroEl.GetBoolean();
                    if (mEl.TryGetProperty("TableSourceLocation", out var tslEl))
                        module.TableSourceLocation = tslEl.GetString();
                    if (mEl.TryGetProperty("TableSourceKind", out var tskEl))
                        module.TableSourceKind = tskEl.GetString() ?? "Xlsx";
                    if (mEl.TryGetProperty("TableRows", out var trEl))
                        module.TableRows = trEl.GetInt32();
                    if (mEl.TryGetProperty("TableColumns", out var tceEl))
                        module.TableColumns = tceEl.GetInt32();
                    // The widths list is only replaced when the key holds an array. A null or any
                    // other kind keeps the module's existing list, and an empty array gives an
                    // empty list.
                    if (mEl.TryGetProperty("TableColumnWidths", out var twEl) && twEl.ValueKind == JsonValueKind.Array)
                    {
                        module.TableColumnWidths = new List<double>();
                        foreach (var wEl in twEl.EnumerateArray())
                            module.TableColumnWidths.Add(wEl.GetDouble());
                    }
                    if (mEl.TryGetProperty("TableColumnSpacing", out var tcsEl))
                        module.TableColumnSpacing = tcsEl.GetDouble();
                    if (mEl.TryGetProperty("TableRowSpacing", out var trsEl))
                        module.TableRowSpacing = trsEl.GetDouble();
                    if (mEl.TryGetProperty("TableGridColor", out var tgEl))
                        module.TableGridColor = tgEl.GetString() ?? "#FFFFFFFF";
                    if (mEl.TryGetProperty("TableBackgroundColor", out var tbgEl))
                        module.TableBackgroundColor = tbgEl.GetString() ?? "#FF0048D8";
                    if (mEl.TryGetProperty("TableFontSize", out var tfsEl))
                        module.TableFontSize = tfsEl.GetInt32();
                    // Row and column colour lists follow the same array-only rule, and a JSON null
                    // entry becomes "" so that list positions are kept.
                    if (mEl.TryGetProperty("TableRowColors", out var trclEl) && trclEl.ValueKind == JsonValueKind.Array)
                    {
                        module.TableRowColors = new List<string>();
                        foreach (var clEl in trclEl.EnumerateArray())
                            module.TableRowColors.Add(clEl.GetString() ?? "");
                    }
                    if (mEl.TryGetProperty("TableColumnColors", out var tccolEl) && tccolEl.ValueKind == JsonValueKind.Array)
                    {
                        module.TableColumnColors = new List<string>();
                        foreach (var ccEl in tccolEl.EnumerateArray())
                            module.TableColumnColors.Add(ccEl.GetString() ?? "");
                    }
                    if (mEl.TryGetProperty("TableAutoOrder", out var taoEl))
                        module.TableAutoOrder = taoEl.GetBoolean();
                    if (mEl.TryGetProperty("TableHeaderRow", out var thrEl))
                        module.TableHeaderRow = thrEl.GetBoolean();
                    if (mEl.TryGetProperty("TableReloadRows", out var trrEl))
                        module.TableReloadRows = trrEl.GetBoolean();
                    if (mEl.TryGetProperty("TableAutoRefresh", out var taeEl))
                        module.TableAutoRefresh = taeEl.GetBoolean();
                    if (mEl.TryGetProperty("TableRefreshSeconds", out var tseEl))
                        module.TableRefreshSeconds = tseEl.GetDouble();
                    if (mEl.TryGetProperty("TableRefreshOnlyOnChange", out var troceEl))
                        module.TableRefreshOnlyOnChange = troceEl.GetBoolean();
                    if (mEl.TryGetProperty("TableRefreshPaused", out var trpEl))
                        module.TableRefreshPaused = trpEl.GetBoolean();
                    if (mEl.TryGetProperty("TableAutoAnimTarget", out var taaEl))
                        module.TableAutoAnimTarget = taaEl.GetString() ?? "None";
                    if (mEl.TryGetProperty("TableAutoAnimType", out var tayEl))
                        module.TableAutoAnimType = tayEl.GetString() ?? "None";
                    if (mEl.TryGetProperty("TableAutoAnimDuration", out var tadEl))
                        module.TableAutoAnimDuration = tadEl.GetDouble();
                    if (mEl.TryGetProperty("TableAutoAnimDelay", out var tadlEl))
                        module.TableAutoAnimDelay = tadlEl.GetDouble();
                    if (mEl.TryGetProperty("ChartSourceLocation", out var cslEl))
                        module.ChartSourceLocation = cslEl.GetString();
                    if (mEl.TryGetProperty("ChartSourceKind", out var cskEl))
                        module.ChartSourceKind = cskEl.GetString() ?? "Xlsx";
                    if (mEl.TryGetProperty("ChartHeaderRow", out var chrEl))
                        module.ChartHeaderRow = chrEl.GetBoolean();
                    if (mEl.TryGetProperty("ChartAutoRefresh", out var carEl))
                        module.ChartAutoRefresh = carEl.GetBoolean();
                    if (mEl.TryGetProperty("ChartRefreshSeconds", out var crsEl))
                        module.ChartRefreshSeconds = crsEl.GetDouble();
                    if (mEl.TryGetProperty("ChartRefreshOnlyOnChange", out var croocEl))
                        module.ChartRefreshOnlyOnChange = croocEl.GetBoolean();
                    if (mEl.TryGetProperty("ChartRefreshPaused", out var crpEl))
                        module.ChartRefreshPaused = crpEl.GetBoolean();
                    // The chart series lists use ReadStringArray and the same array-only check, so
                    // names, colours and data are each replaced on their own.
                    if (mEl.TryGetProperty("ChartSeriesNames", out var csnEl) && csnEl.ValueKind == JsonValueKind.Array)
                        module.ChartSeriesNames = ReadStringArray(csnEl);
                    if (mEl.TryGetProperty("ChartSeriesColors", out var cscEl) && cscEl.ValueKind == JsonValueKind.Array)
                        module.ChartSeriesColors = ReadStringArray(cscEl);
                    if (mEl.TryGetProperty("ChartSeriesData", out var csdEl) && csdEl.ValueKind == JsonValueKind.Array)
                        module.ChartSeriesData = ReadStringArray(csdEl);
                    if (mEl.TryGetProperty("ChartBackgroundColor", out var cbgEl))
                        module.ChartBackgroundColor = cbgEl.GetString() ?? "#FFFFFFFF";
                    if (mEl.TryGetProperty("ChartLegendFontSize", out var clfEl))
                        module.ChartLegendFontSize = clfEl.GetDouble();
                    if (mEl.TryGetProperty("ChartDataAnimType", out var cdatEl))
                        module.ChartDataAnimType = cdatEl.GetString() ?? "None";
                    if (mEl.TryGetProperty("ChartDataAnimDuration", out var cdadEl))
                        module.ChartDataAnimDuration = cdadEl.GetDouble();
                    // Module animations use the same fallback as group animations: a null from
                    // DeserAnim gives a new ModuleAnimation.
                    if (mEl.TryGetProperty("AnimationIn", out var aiEl))
                        module.AnimationIn = DeserAnim(aiEl.GetRawText()) ?? new ModuleAnimation();
                    if (mEl.TryGetProperty("AnimationOut", out var aoEl))
                        module.AnimationOut = DeserAnim(aoEl.GetRawText()) ?? new ModuleAnimation();

                    // Runs once every saved property has been applied and before the canvas
                    // element is built from the module.
                    ApplyDefaultModuleText(module);

                    module.CanvasElement = CreateCanvasElement(module);
                    if (module.CanvasElement is not null)
                    {
                        // The element is shown only when both the group and the module are
                        // visible, so a visible module inside a hidden group starts hidden.
                        module.CanvasElement.IsVisible = group.IsVisible && module.IsVisible;
                        EditorCanvas.Children.Add(module.CanvasElement);
                    }

                    // A module is still added to its group when CreateCanvasElement returns null;
                    // it just has nothing on the canvas.
                    group.Modules.Add(module);
                }
            }

            // Selects the first restored group, or null when the document has no groups.
            SetSelectedGroup(_groups.FirstOrDefault());
            RefreshGroupList();
        }
        catch
        {
            // Invalid JSON - ignore, but keep what was restored selectable and listed
            SetSelectedGroup(_groups.FirstOrDefault());
            RefreshGroupList();
        }
    }

    /// <summary>Replaces the editor contents with the groups and elements of a template file's JSON.</summary>
    private void LoadFromTemplateJson(string json)
    {
        // Same teardown as in RestoreState. This method has no catch, so invalid JSON or a missing
        // required key throws to the caller after the editor has already been cleared.
        foreach (var group in _groups)
        {
            foreach (var module in group.Modules)
            {
                if (module.CanvasElement is not null)
                    EditorCanvas.Children.Remove(module.CanvasElement);
                if (module.SelectionBorder is not null)
                    EditorCanvas.Children.Remove(module.SelectionBorder);
                if (module.ResizeHandles is not null)
                {
                    foreach (var h in module.ResizeHandles)
                        EditorCanvas.Children.Remove(h);
                    module.ResizeHandles = null;
                }
            }
        }
        _groups.Clear();
        _selectedModules.Clear();
        // The counter restarts at zero and is incremented once per group read below.
        _groupCounter = 0;

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // The canvas block and each of its sizes are optional. A missing one keeps the current
        // EditorCanvas size, and a fractional value makes GetInt32 throw.
        if (root.TryGetProperty("canvas", out var canvasEl))
        {
            if (canvasEl.TryGetProperty("width", out var wEl))
                EditorCanvas.Width = wEl.GetInt32();
            if (canvasEl.TryGetProperty("height", out var hEl))
                EditorCanvas.Height = hEl.GetInt32();
        }
        // The zoom level is reset to 0 and applied right away, so the loaded canvas always opens
        // at that level whatever zoom was in use before.
        _canvasZoomLevel = 0;
        ApplyCanvasZoom();

        if (root.TryGetProperty("groups", out var groupsEl))
        {
            foreach (var gEl in groupsEl.EnumerateArray())
            {
                // "name" is the only required group key. "visible" defaults to true when absent,
                // unlike in the saved-state layout where IsVisible must be present.
                var gName = gEl.GetProperty("name").GetString() ?? "Group";
                var gVisible = true;
                if (gEl.TryGetProperty("visible", out var vEl))
                    gVisible = vEl.GetBoolean();

                // Loaded groups always start collapsed, whatever they were when saved.
                var group = new GroupItem { Name = gName, IsVisible = gVisible, IsExpanded = false };
                if (gEl.TryGetProperty("locked", out var lkEl))
                    group.IsLocked = lkEl.GetBoolean();
                if (gEl.TryGetProperty("AnimationIn", out var goIn)) group.AnimationIn = DeserAnim(goIn.GetRawText()) ?? new ModuleAnimation();
                if (gEl.TryGetProperty("AnimationOut", out var goOut)) group.AnimationOut = DeserAnim(goOut.GetRawText()) ?? new ModuleAnimation();
                // After the loop, _groupCounter equals the number of groups read; three groups
                // give 3.
                _groupCounter++;

                // A group without "elements" is kept as an empty group.
                if (gEl.TryGetProperty("elements", out var elsEl))
                {
                    foreach (var tEl in elsEl.EnumerateArray())
                    {
                        // Each element is turned into a module by ParseModuleFromJson with its
                        // parent group, and a null result is skipped without error.
                        var module = ParseModuleFromJson(tEl, group);
                        if (module is not null)
                            group.Modules.Add(module);
                    }
                }

                // The group is listed only after all its elements are parsed, so a throw partway
                // through a group leaves that group out.
                _groups.Add(group);
            }
        }

        SetSelectedGroup(null);
        // Clearing after SetSelectedGroup(null) guarantees the selection is empty when
        // UpdateToolbarForSelection runs.
        _selectedModules.Clear();
        RefreshGroupList();
        UpdateToolbarForSelection();

        // Runs last, once the canvas size and zoom have been set.
        DrawSafeArea();
    }

    /// <summary>Reads the canvas size from template JSON; returns (0, 0) when it is missing or the JSON is invalid.</summary>
    private static (int Width, int Height) ReadCanvasSizeFromJson(string json)
    {
        // Every parse or type error is swallowed, and the method returns (0, 0) for it, as it does
        // when the canvas block is missing.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("canvas", out var c))
            {
                // Each dimension falls back to 0 on its own; for example {"canvas":{"width":1920}}
                // gives (1920, 0).
                var w = c.TryGetProperty("width", out var wEl) ? wEl.GetInt32() : 0;
                var h = c.TryGetProperty("height", out var hEl) ? hEl.GetInt32() : 0;
                return (w, h);
            }
        }
        catch { }
        return (0, 0);
    }

    /// <summary>Reads a JSON string array into a new list; a null entry becomes "".</summary>
    private static List<string> ReadStringArray(JsonElement arr)
        => arr.EnumerateArray().Select(e => e.GetString() ?? "").ToList();
    /// <summary>
    /// Returns the original name when it is free, otherwise the first free name formed by appending
    /// "_i" and a counter from 1. For example, with "Logo" and "Logo_i1" taken it returns
    /// "Logo_i2". The result is not added to taken, so the caller must add it before asking again,
    /// or two calls will return the same name.
    /// </summary>
    private static string GenerateImportedName(string original, HashSet<string> taken)
    {
        if (!taken.Contains(original)) return original;
        var n = 1;
        string cand;
        // n is incremented after each candidate is built, so candidates are tried in order _i1,
        // _i2, _i3 until one is missing from taken.
        do { cand = $"{original}_i{n}"; n++; } while (taken.Contains(cand));
        return cand;
    }
}
