/*
 * Handles the module rows of the group list: clicking selects, dragging reorders and
 * double-clicking renames. It also commits single and multi renames of modules and groups, loads
 * an image into a module and reloads chart data from a data source. A drag runs through pressed,
 * moved and released, which share _draggedModule, _draggedBorder, _isListDragging and
 * _dragInsertIndex. Each rename commit checks and clears _isRenaming, changes the names, records
 * an undo step with SaveState and rebuilds the list with RefreshGroupList. Chart reloads go
 * through ReadSourceIfChangedAsync, which compares each module's last stamp in _chartSourceStamps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SelreNia.Models;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SelreNia.Services;
using System.Text.Json;

namespace SelreNia.Views;

public partial class TemplateEditorWindow : Window
{
    /// <summary>
    /// Ignores presses during a rename and presses without the left button. Otherwise it selects
    /// the module and arms a possible drag, which only starts once the pointer moves.
    /// </summary>
    private void OnModuleRowPointerPressed(ModuleItem module, Border border, TextBlock nameText, StackPanel panel, PointerPressedEventArgs e)
    {
        if (_isRenaming) return;
        if (!e.GetCurrentPoint(border).Properties.IsLeftButtonPressed) return;

        // A double-click clears the armed drag and releases capture first, so the rename editor
        // doesn't start a drag. It renames the whole selection when the clicked module is part of
        // a multi-selection.
        if (e.ClickCount == 2)
        {
            _draggedModule = null;
            _draggedBorder = null;
            e.Pointer.Capture(null);
            if (_selectedModules.Count > 1 && _selectedModules.Contains(module))
                StartMultiModuleRename();
            else
                StartModuleRename(module, nameText, panel);
            e.Handled = true;
            return;
        }

        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        SelectModule(module, ctrl, shift);

        // The row in the list may have been rebuilt by the selection change
        var dragBorder = border;
        // Falls back to the pressed border when no rebuilt row has this module as its Tag.
        foreach (var child in GroupList.Children)
        {
            if (child is Border rowBorder && ReferenceEquals(rowBorder.Tag, module))
            {
                dragBorder = rowBorder;
                break;
            }
        }

        _draggedModule = module;
        _draggedGroup = null;
        _draggedBorder = dragBorder;
        _listDragStartPoint = e.GetPosition(GroupList);
        _isListDragging = false;
        // Capturing the row keeps moved and released events coming to it after the pointer leaves
        // it.
        e.Pointer.Capture(dragBorder);
    }

    private void OnModuleRowPointerMoved(Border border, PointerEventArgs e)
    {
        // Only the row that captured the press reacts, so stray move events from other rows are
        // ignored.
        if (_draggedModule == null || _draggedBorder != border) return;

        var pos = e.GetPosition(GroupList);
        if (!_isListDragging)
        {
            // The drag starts when either axis passes 5 pixels, so 6 down and 3 across starts it,
            // while 4 and 4 does not.
            if (Math.Abs(pos.Y - _listDragStartPoint.Y) > 5 || Math.Abs(pos.X - _listDragStartPoint.X) > 5)
            {
                _isListDragging = true;
                border.Background = new SolidColorBrush(Color.Parse("#FF585B70"));
                border.Opacity = 0.7;
            }
        }

        if (_isListDragging)
        {
            // Positions are in list coordinates, so this tests that the pointer is inside the
            // list. Outside it, the index is set to -1 so that a release there drops nothing.
            if (pos.Y >= 0 && pos.Y <= GroupList.Bounds.Height && pos.X >= 0 && pos.X <= GroupList.Bounds.Width)
            {
                UpdateDragInsertPosition(pos);
                return;
            }
            ClearDragHighlight();
            _dragInsertIndex = -1;
        }
    }

    /// <summary>
    /// Restores the row's look and drops only after a real drag with a valid insert index. The drag
    /// state is reset in every case.
    /// </summary>
    private void OnModuleRowPointerReleased(Border border, PointerReleasedEventArgs e)
    {
        if (_draggedModule == null) return;

        e.Pointer.Capture(null);
        border.Background = new SolidColorBrush(Color.Parse("#FF313244"));
        border.Opacity = 1;
        ClearDragHighlight();
        if (_isListDragging && _dragInsertIndex >= 0)
            PerformModuleDrop();

        _draggedModule = null;
        _draggedBorder = null;
        _dragInsertIndex = -1;
        _isListDragging = false;
    }

    /// <summary>
    /// Orders modules by group position, then by position within the group; a module with no parent
    /// group gets ModuleIndex 0.
    /// </summary>
    private (ModuleItem Module, int GroupIndex, int ModuleIndex) ModuleOrderKey(ModuleItem m) =>
        (m, _groups.IndexOf(m.ParentGroup), m.ParentGroup?.Modules.IndexOf(m) ?? 0);

    private int GroupIndexOf(GroupItem group) => _groups.IndexOf(group);

    /// <summary>
    /// Only true within the target group and strictly before the target index: index 2 against
    /// target 4 is true, 4 against 4 is false.
    /// </summary>
    private static bool IsBeforeDropTarget(GroupItem group, int index, GroupItem targetGroup, int targetIndex) =>
        group == targetGroup && index < targetIndex;

    private static bool IsInModuleSet(HashSet<Control> moduleSet, Control? control) =>
        control != null && moduleSet.Contains(control);

    private bool IsGroupSelected(GroupItem group) => _selectedGroups.Contains(group);

    // Enter commits the rename, Escape cancels it
    private static void HandleRenameKey(KeyEventArgs e, Action commit, Action cancel)
    {
        if (e.Key == Key.Enter)
        {
            commit();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape)
        {
            cancel();
            e.Handled = true;
        }
    }

    private void CancelRename()
    {
        // The _isRenaming guard makes any later commit or cancel after the first one do nothing.
        if (!_isRenaming) return;
        _isRenaming = false;
        RefreshGroupList();
    }

    private void CommitGroupRename(GroupItem group, TextBox textBox)
    {
        if (!_isRenaming) return;
        _isRenaming = false;
        // Whitespace-only input keeps the old name; other text is stored untrimmed, unlike module
        // names.
        group.Name = string.IsNullOrWhiteSpace(textBox.Text) ? group.Name : textBox.Text;
        SaveState("StartGroupRename");
        RefreshGroupList();
    }

    private void CommitModuleRename(ModuleItem module, TextBox textBox, string originalName)
    {
        if (!_isRenaming) return;
        _isRenaming = false;
        // Blank input keeps the original name; anything else is trimmed.
        string newName = string.IsNullOrWhiteSpace(textBox.Text) ? originalName : textBox.Text.Trim();
        if (newName != originalName)
        {
            // Ignore the module's own current name when checking for duplicates
            string currentName = module.Name;
            // Blanking the module's name for the check stops its own name from counting as a
            // duplicate. The name is restored before any change.
            module.Name = "";
            bool taken = _groups.Any(g => g.Modules.Any(m => m.Name == newName));
            module.Name = currentName;
            if (taken)
                newName = GenerateUniqueModuleName(newName, null);
        }
        module.Name = newName;
        SaveState("StartModuleRename");
        RefreshGroupList();
    }

    private void CommitMultiModuleRename(TextBox textBox, List<ModuleItem> snapshot)
    {
        if (!_isRenaming) return;
        _isRenaming = false;
        string baseName = (textBox.Text ?? "").Trim();
        // An empty base name cancels the rename; only the list is rebuilt and no undo step is
        // saved.
        if (string.IsNullOrEmpty(baseName))
        {
            RefreshGroupList();
            return;
        }
        // Blanking the selection first keeps its old names from clashing with the new numbered
        // ones. Base "Box" gives Box_1, Box_2 and so on, each made unique against modules outside
        // the selection.
        foreach (var m in snapshot)
            m.Name = "";
        for (int i = 0; i < snapshot.Count; i++)
            snapshot[i].Name = GenerateUniqueModuleName($"{baseName}_{i + 1}", null);
        SaveState("StartMultiModuleRename");
        RefreshGroupList();
    }

    private void CommitMultiGroupRename(TextBox textBox, List<GroupItem> snapshot)
    {
        if (!_isRenaming) return;
        _isRenaming = false;
        string baseName = (textBox.Text ?? "").Trim();
        if (string.IsNullOrEmpty(baseName))
        {
            RefreshGroupList();
            return;
        }
        // Same order as for modules: blank every selected group, then assign Name_1, Name_2 and so
        // on, made unique against the other groups.
        foreach (var g in snapshot)
            g.Name = "";
        for (int i = 0; i < snapshot.Count; i++)
            snapshot[i].Name = GenerateUniqueGroupName($"{baseName}_{i + 1}");
        SaveState("StartMultiGroupRename");
        RefreshGroupList();
    }

    private async void LoadImageForModule(ModuleItem module)
    {
        // While the picker is open, the canvas drag, draw and rubber-band selection state is
        // cleared and _isLoadingImage is set. The flag is cleared in the outer finally.
        _isLoadingImage = true;
        _isDragging = false;
        _isDrawing = false;
        _dragStartPositions.Clear();
        if (_selectionRect != null)
        {
            EditorCanvas.Children.Remove(_selectionRect);
            _selectionRect = null;
        }

        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select Image",
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("Image Files") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg" } } }
            });

            // A cancelled picker returns with no change and no undo step.
            if (files.Count == 0) return;

            var file = files[0];

            // The path is set before reading, so it stays on the module even if reading or
            // decoding fails.
            module.ImagePath = file.Path.LocalPath;

            Stream? stream = null;
            try
            {
                stream = await file.OpenReadAsync();

                byte[]? imageBytes = null;
                using (var memStream = new MemoryStream())
                {
                    await stream.CopyToAsync(memStream);
                    imageBytes = memStream.ToArray();
                }

                module.ImageBitmap = DecodeImageBytes(imageBytes);
                // Only images that decode are cached under their path.
                if (module.ImageBitmap != null)
                    _sessionImages[module.ImagePath] = module.ImageBitmap;

                // Auto-scale for Fit mode: fit within the module's frame,
                // capped at the source image's native resolution
                if (module.ImageAlign == "Fit" && module.ImageBitmap != null)
                {
                    var imgW = module.ImageBitmap.Size.Width;
                    var imgH = module.ImageBitmap.Size.Height;
                    var imgAspect = imgW / imgH;
                    double newW, newH;
                    // Fit example: a 200x100 frame (aspect 2) with a 400x400 image has the wider
                    // frame, so newH = min(100, 400) = 100 and newW = 100. A 50x50 image in the
                    // same frame stays 50x50 rather than scaling up.
                    if (module.Bounds.Width / module.Bounds.Height > imgAspect)
                    {
                        newH = Math.Min(module.Bounds.Height, imgH);
                        newW = newH * imgAspect;
                    }
                    else
                    {
                        newW = Math.Min(module.Bounds.Width, imgW);
                        newH = newW / imgAspect;
                    }
                    if (newW > imgW || newH > imgH) { newW = imgW; newH = imgH; }
                    module.Bounds = new Rect(module.Bounds.X, module.Bounds.Y, newW, newH);
                    UpdateSelectionBorders();
                }

                RefreshModuleCanvas(module);
                // One undo step covers the new image and the resized bounds.
                SaveState("LoadImageForModule");
            }
            finally
            {
                // The source stream is closed even when decoding or the refresh throws.
                if (stream != null)
                    await stream.DisposeAsync();
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            _isLoadingImage = false;
        }
    }

    /// <summary>Reads a chart module's data source and fills its
    /// ChartSeriesData / ChartSeriesNames. With onlyIfChanged, nothing is
    /// reloaded unless the source stamp changed.</summary>
    private async Task<bool> ReloadChartDataAsync(ModuleItem chart, bool onlyIfChanged, bool saveUndo)
    {
        // Returns true only when new rows were stored and the canvas was redrawn.
        if (chart.Type != ModuleType.Chart) return false;
        var cfg = ChartSourceConfig(chart);
        try
        {
            var read = await ReadSourceIfChangedAsync(cfg, _chartSourceStamps, chart, onlyIfChanged);
            // Null means the probe failed or, with onlyIfChanged, the source stamp has not
            // changed.
            if (read is null) return false;
            var (rows, cols, cells) = read.Value;
            var (names, rows2) = ChartDataReader.Build(rows, cols, cells, cfg.FirstRowIsHeader);
            // A source with no data rows leaves the chart's current data in place.
            if (rows2.Count == 0) return false;
            chart.ChartSeriesData = ChartSpec.ToTextList(rows2);
            // Series names are replaced only when the first row is a header; otherwise the old
            // names stay.
            if (cfg.FirstRowIsHeader) chart.ChartSeriesNames = names;
            RefreshModuleCanvas(chart);
            RefreshCanvasZOrder();
            if (saveUndo) SaveState("Chart data reload");
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Probes and reads a module's data source; null when the probe fails or, with onlyIfChanged,
    /// when its stamp is the one last read.
    /// </summary>
    private static async Task<(int Rows, int Cols, Dictionary<(int Row, int Col), string> Cells)?> ReadSourceIfChangedAsync(
        DataSourceConfig cfg, Dictionary<ModuleItem, string> stamps, ModuleItem module, bool onlyIfChanged)
    {
        var (probeOk, stamp) = await DataSourceReader.ProbeAsync(cfg);
        if (!probeOk) return null;
        stamps.TryGetValue(module, out var prevStamp);
        // This cheap check avoids a full read. A null stamp never matches, so such sources are
        // always read.
        if (onlyIfChanged && stamp != null && stamp == prevStamp) return null;
        var (rows, cols, cells, stampNow) = await DataSourceReader.ReadAsync(cfg, onlyIfChanged);
        // The stamp returned by the read itself is checked again, since the source can change
        // between probe and read.
        if (onlyIfChanged && stampNow == prevStamp) return null;
        // The stamp is stored per module only after a read succeeds, so a failed read is retried
        // next time.
        stamps[module] = stampNow;
        return (rows, cols, cells);
    }
}
