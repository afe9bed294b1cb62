/*
 * Handles the group and module panel and the editor's undo history: reordering groups by drag,
 * syncing canvas stacking to the panel order, inline renaming, visibility, image loading and state
 * snapshots. Every rename path swaps a TextBlock for a TextBox in place, commits on Return or
 * focus loss, and rebuilds the panel through RefreshGroupList. The shared _isRenaming flag ensures
 * only one of those handlers commits. Committed changes post SaveState, which serializes
 * BuildUndoState into a gzip blob on a stack capped at 100 entries. StateFingerprint hashes that
 * same serialization, so two editor states compare equal exactly when their undo JSON does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using SelreNia.Models;
using SelreNia.Services;

namespace SelreNia.Views;

public partial class TemplateEditorWindow : Window
{
    /// <summary>
    /// Hit-tests the pointer's Y against the stacked panel rows to choose where a dragged group
    /// will land, and highlights the row under the pointer.
    /// </summary>
    private void UpdateGroupDragInsertPosition(Point position)
    {
        // Restores whatever row was highlighted on the previous move before a new one can be
        // picked, so at most one row is tinted at a time.
        ClearDragHighlight();
        _dragInsertIndex = -1;

        // Find index based on Y position among group border controls
        double runningY = 0;
        // Counts only group rows, so this is an index among groups, not among all panel children.
        int childIndex = 0;
        foreach (var child in GroupList.Children)
        {
            if (child is Border groupBorder && groupBorder.Tag is GroupItem group)
            {
                double h = groupBorder.Bounds.Height;
                // The hit test uses the row's own height without its margin. A pointer in the
                // margin gap falls through to the next row's range.
                if (position.Y < runningY + h)
                {
                    // For example, two 30 px group rows with the 1 px margins: Y = 40 fails 0+30,
                    // runningY becomes 32, and 40 < 62 gives index 1.
                    _dragInsertIndex = childIndex;
                    // handle Border background highlight
                    if (groupBorder is Border groupBorder2 && group != _draggedGroup)
                    {
                        // The original background is kept so ClearDragHighlight can put it back.
                        _dragHighlightedOriginalBackground = groupBorder2.Background;
                        groupBorder2.Background = new SolidColorBrush(Color.Parse("#FF585B70"));
                        _dragHighlightedBorder = groupBorder2;
                    }
                    return;
                }
                childIndex++;
            }
            // Every child adds to the running offset, including non-group rows, which affect
            // position but not the index.
            runningY += child.Bounds.Height + child.Margin.Top + child.Margin.Bottom; // rows keep a 1 px margin above and below
        }
        // After last child: if insertion point equals groups.Count, it's the end
        _dragInsertIndex = _groups.Count;
    }

    /// <summary>
    /// Gives module visuals z-indexes from group order and keeps canvas child order consistent with
    /// them.
    /// </summary>
    private void RefreshCanvasZOrder()
    {
        // Indexes count down from 1000 per module, so the first module of the first group is on
        // top. With modules A, B, C, A gets 1000, B 999, C 998.
        int z = 1000;
        var moduleList = new List<Control>();
        foreach (var group in _groups)
        {
            foreach (var module in group.Modules)
            {
                if (module.CanvasElement != null)
                {
                    module.CanvasElement.ZIndex = z;
                    moduleList.Add(module.CanvasElement);
                }
                if (module.SelectionBorder != null)
                    module.SelectionBorder.ZIndex = z + 1;
                if (module.ResizeHandles != null)
                {
                    foreach (var handle in module.ResizeHandles)
                        handle.ZIndex = z + 2;
                }
                z--;
            }
        }

        // Reorder the module controls already on the canvas so their child order follows the group order reversed.
        var moduleSet = new HashSet<Control>(moduleList);
        // Captures the current relative order of just the module controls, ignoring other canvas
        // children.
        var currentModuleOrder = EditorCanvas.Children.OfType<Control>().Where(ch => ch != null && moduleSet.Contains(ch)).ToList();
        var onCanvas = new HashSet<Control>(currentModuleOrder);
        // Reversing puts the lowest-z module first. For A, B, C the desired child order is C, B,
        // A. The filter skips modules whose element is not on the canvas.
        var desiredOrder = Enumerable.Reverse(moduleList).Where(onCanvas.Contains).ToList();

        // Children are only detached and reinserted when the order actually differs.
        if (!currentModuleOrder.SequenceEqual(desiredOrder))
        {
            foreach (var ch in desiredOrder) EditorCanvas.Children.Remove(ch);
            // Reinsertion starts at position 0, so module controls end up ahead of any non-module
            // children.
            for (int k = 0; k < desiredOrder.Count; k++) EditorCanvas.Children.Insert(k, desiredOrder[k]);
        }
    }

    /// <summary>
    /// Replaces a group's name label with an editable TextBox at the same position in the header.
    /// </summary>
    private void StartGroupRename(GroupItem group, TextBlock nameTb, StackPanel headerStack)
    {
        _isRenaming = true;
        var tb = new TextBox { Text = group.Name, FontSize = 12, Padding = new Avalonia.Thickness(2), MinWidth = 100 };
        int idx = headerStack.Children.IndexOf(nameTb);
        headerStack.Children.RemoveAt(idx);
        headerStack.Children.Insert(idx, tb);
        tb.KeyDown += (_, e) => {
            // On Return, a null Text keeps the old name, and an unchanged name records no undo
            // step.
            if (e.Key == Key.Return) {
                var oldName = group.Name;
                group.Name = tb.Text ?? oldName;
                _isRenaming = false;
                if (group.Name != oldName)
                    Dispatcher.UIThread.Post(() => SaveState(), DispatcherPriority.Background);
                RefreshGroupList();
            }
            else if (e.Key == Key.Escape) { _isRenaming = false; RefreshGroupList(); }
        };
        // Focus loss commits the same way as Return, but only while _isRenaming is still set.
        // After Return or Escape the flag is cleared, so the focus change caused by the rebuild
        // does not commit twice.
        tb.LostFocus += (_, __) => { if (_isRenaming) { var oldName = group.Name; group.Name = tb.Text ?? oldName; _isRenaming = false; if (group.Name != oldName) Dispatcher.UIThread.Post(() => SaveState(), DispatcherPriority.Background); RefreshGroupList(); } };
        tb.Focus();
        // Selecting all lets typing replace the whole name at once.
        tb.SelectAll();
    }

    /// <summary>
    /// Inline rename for a single module row. Table elements are excluded and return before any
    /// editing state is set.
    /// </summary>
    private void StartModuleRename(ModuleItem module, TextBlock nameTb, StackPanel nameRowStack)
    {
        if (IsTableElement(module)) return;
        _isRenaming = true;
        // Captured once so both handlers compare against the name from before editing began.
        var originalName = module.Name;
        var tb = new TextBox { Text = module.Name, FontSize = 11, Padding = new Avalonia.Thickness(2), MinWidth = 80 };
        int idx = nameRowStack.Children.IndexOf(nameTb);
        nameRowStack.Children.RemoveAt(idx);
        nameRowStack.Children.Insert(idx, tb);
        tb.KeyDown += (_, e) => {
            if (e.Key == Key.Return) {
                module.Name = tb.Text ?? originalName;
                _isRenaming = false;
                if (module.Name != originalName)
                {
                    Dispatcher.UIThread.Post(() => SaveState(), DispatcherPriority.Background);
                    // A rename can change the row's width, so the panel's arrange pass is queued
                    // as well as the undo snapshot.
                    Dispatcher.UIThread.Post(() => GroupList.InvalidateArrange());
                }
                RefreshGroupList();
            }
            else if (e.Key == Key.Escape) { _isRenaming = false; RefreshGroupList(); }
        };
        tb.LostFocus += (_, __) => {
            if (_isRenaming) {
                module.Name = tb.Text ?? originalName; _isRenaming = false;
                if (module.Name != originalName)
                {
                    Dispatcher.UIThread.Post(() => SaveState(), DispatcherPriority.Background);
                    Dispatcher.UIThread.Post(() => GroupList.InvalidateArrange());
                }
                RefreshGroupList();
            }
        };
        tb.Focus();
        tb.SelectAll();
    }

    /// <summary>
    /// Gives two or more selected modules a shared base name with numeric suffixes, typed into the
    /// first module's row.
    /// </summary>
    private void StartMultiModuleRename()
    {
        if (_selectedModules.Count < 2) return;
        // Collect modules in current order (visual order = _groups order)
        var selectedInOrder = new List<ModuleItem>();
        foreach (var group in _groups)
            foreach (var m in group.Modules)
                if (_selectedModules.Contains(m)) selectedInOrder.Add(m);
        // Table elements cannot be renamed, so they are dropped before the two-module minimum is
        // checked again.
        selectedInOrder.RemoveAll(IsTableElement);
        if (selectedInOrder.Count < 2) return;
        // Reverse order (first to rename = oldest)
        selectedInOrder.Reverse();

        // Replace first module's NameLabel for inline editing
        var snapshot = selectedInOrder.ToList();
        // After reversal this is the module last in panel order. It receives suffix _1 and hosts
        // the editor.
        var first = snapshot[0];
        Border? firstBorder = null;
        StackPanel? nameRowStack = null;
        TextBlock? nameTb = null;
        foreach (var child in GroupList.Children)
        {
            if (child is Border b && b.Tag is ModuleItem mi && mi == first)
            {
                firstBorder = b;
                nameRowStack = b.Child as StackPanel;
                nameTb = nameRowStack?.Children.OfType<TextBlock>().FirstOrDefault();
                break;
            }
        }
        // If that module has no row in the current panel, nothing is edited and _isRenaming stays
        // unchanged.
        if (firstBorder == null || nameRowStack == null || nameTb == null) return;

        _isRenaming = true;
        // Starts empty rather than with a current name, because the typed text is a base name, not
        // one module's name.
        var tb = new TextBox { Text = "", PlaceholderText = "name", FontSize = 11, Padding = new Avalonia.Thickness(2), MinWidth = 100 };
        int idx = nameRowStack.Children.IndexOf(nameTb);
        nameRowStack.Children.RemoveAt(idx);
        nameRowStack.Children.Insert(idx, tb);

        tb.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return)
            {
                var template = tb.Text?.Trim();
                // Blank or whitespace-only input renames nothing, yet an undo snapshot is still
                // posted below.
                if (!string.IsNullOrEmpty(template))
                {
                    // Apply numbered naming to each selected module
                    for (int i = 0; i < snapshot.Count; i++)
                        snapshot[i].Name = $"{template}_{i + 1}";
                }
                _isRenaming = false;
                Dispatcher.UIThread.Post(() => SaveState(), DispatcherPriority.Background);
                RefreshGroupList();
            }
            else if (e.Key == Key.Escape) { _isRenaming = false; RefreshGroupList(); }
        };
        // Same commit as Return, guarded by _isRenaming so it runs at most once per edit.
        tb.LostFocus += (_, __) =>
        {
            if (_isRenaming)
            {
                var template = tb.Text?.Trim();
                if (!string.IsNullOrEmpty(template))
                {
                    for (int i = 0; i < snapshot.Count; i++)
                        snapshot[i].Name = $"{template}_{i + 1}";
                }
                _isRenaming = false;
                Dispatcher.UIThread.Post(() => SaveState(), DispatcherPriority.Background);
                RefreshGroupList();
            }
        };
        tb.Focus();
        tb.SelectAll();
    }

    /// <summary>
    /// Group counterpart of the multi-module rename. Names are numbered in reverse panel order and
    /// typed into the first group's header.
    /// </summary>
    private void StartMultiGroupRename()
    {
        if (_selectedGroups.Count < 2) return;
        // Filtering _groups gives panel order. The second count check guards against selected
        // groups that are no longer in _groups.
        var selectedInOrder = _groups.Where(g => _selectedGroups.Contains(g)).ToList();
        if (selectedInOrder.Count < 2) return;
        selectedInOrder.Reverse();
        var snapshot = selectedInOrder.ToList();
        var first = snapshot[0];

        StackPanel? headerStack = null;
        TextBlock? nameTb = null;
        foreach (var child in GroupList.Children)
        {
            if (child is Border gb && gb.Tag is GroupItem gi && gi == first)
            {
                headerStack = gb.Child as StackPanel;
                nameTb = headerStack?.Children.OfType<TextBlock>().FirstOrDefault();
                break;
            }
        }
        // Without the first group's header row there is nowhere to edit, so the rename is not
        // started.
        if (headerStack == null || nameTb == null) return;

        _isRenaming = true;
        var tb = new TextBox { Text = "", PlaceholderText = "bázisnév (pl. kep)", FontSize = 12, Padding = new Avalonia.Thickness(2), MinWidth = 100 };
        int idx = headerStack.Children.IndexOf(nameTb);
        headerStack.Children.RemoveAt(idx);
        headerStack.Children.Insert(idx, tb);

        tb.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return)
            {
                var template = tb.Text?.Trim();
                // For example, base "scene" over three groups yields scene_1 to scene_3, starting
                // from the group lowest in the panel.
                if (!string.IsNullOrEmpty(template))
                    for (int i = 0; i < snapshot.Count; i++)
                        snapshot[i].Name = $"{template}_{i + 1}";
                _isRenaming = false;
                Dispatcher.UIThread.Post(() => SaveState(), DispatcherPriority.Background);
                RefreshGroupList();
            }
            else if (e.Key == Key.Escape) { _isRenaming = false; RefreshGroupList(); }
        };
        tb.LostFocus += (_, __) =>
        {
            if (_isRenaming)
            {
                var template = tb.Text?.Trim();
                if (!string.IsNullOrEmpty(template))
                    for (int i = 0; i < snapshot.Count; i++)
                        snapshot[i].Name = $"{template}_{i + 1}";
                _isRenaming = false;
                Dispatcher.UIThread.Post(() => SaveState(), DispatcherPriority.Background);
                RefreshGroupList();
            }
        };
        tb.Focus();
        tb.SelectAll();
    }

    /// <summary>
    /// A module's canvas element shows only when both it and its group are visible. Hiding a group
    /// never overwrites the modules' own flags.
    /// </summary>
    private void UpdateGroupVisibility(GroupItem group)
    {
        foreach (var module in group.Modules)
        {
            if (module.CanvasElement != null)
                module.CanvasElement.IsVisible = group.IsVisible && module.IsVisible;
        }
    }

    /// <summary>
    /// Returns null for missing, empty or undecodable data instead of throwing.
    /// </summary>
    private Bitmap? DecodeImageBytes(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) return null;
        try
        {
            using var ms = new MemoryStream(bytes);
            var bmp = new Bitmap(ms);
            // The source bytes are remembered per bitmap in _imageBytes, so the original encoding
            // is kept alongside the decoded image.
            _imageBytes[bmp] = bytes;
            return bmp;
        }
        catch { return null; }
    }

    /// Resolves a relative image path to a Bitmap via _sessionImages (lazy-loading from ZIP).
    private Bitmap? ResolveImage(string? relativePath)
    {
        // Looks up _sessionImages first. On a miss it reads the bytes from the package at
        // _currentFilePath.
        if (string.IsNullOrEmpty(relativePath)) return null;
        if (_sessionImages.TryGetValue(relativePath, out var bmp)) return bmp;
        var bytes = TemplatePackage.ReadImageBytes(_currentFilePath, relativePath);
        var decoded = DecodeImageBytes(bytes);
        // Only successful decodes are cached, so a failed path is read again on the next request.
        if (decoded != null) _sessionImages[relativePath] = decoded;
        return decoded;
    }

    /// <summary>
    /// Produces one undo entry: the BuildUndoState JSON, gzip-compressed at the fastest level.
    /// </summary>
    private byte[] CompressCurrentState()
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the gzip stream closes. The inner block
        // must close first so the gzip trailer is flushed before ToArray copies the bytes.
        using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
            JsonSerializer.Serialize(gz, BuildUndoState(), AppJsonContext.Default.UndoState);
        return ms.ToArray();
    }

    /// <summary>
    /// Inverse of CompressCurrentState. It returns the undo JSON as UTF-8 text for the caller to
    /// deserialize.
    /// </summary>
    private static string DecompressState(byte[] compressed)
    {
        using var ms = new MemoryStream(compressed);
        using var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress);
        using var reader = new StreamReader(gz, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Pushes a snapshot of the current state as a new undo step and discards all redo history.
    /// </summary>
    private void SaveState([System.Runtime.CompilerServices.CallerMemberName] string label = "")
    {
        // A pending arrow-key move debounce is stopped so it does not fire after this snapshot.
        _arrowMoveDebounceTimer?.Stop();
        var compressed = CompressCurrentState();
        // At the 100-entry cap the oldest entry is dropped. ToArray lists top first, and pushing
        // arr[Length-2] down to arr[0] rebuilds the 99 newest entries in their original order, so
        // the push below restores the count to 100.
        if (_undoStack.Count >= 100)
        {
            var arr = _undoStack.ToArray();
            _undoStack.Clear();
            for (int i = 0; i < arr.Length - 1; i++) _undoStack.Push(arr[arr.Length - 2 - i]);
        }
        _undoStack.Push(compressed);
        _redoStack.Clear();
        UpdateUndoRedoButtons();
    }

    /// <summary>
    /// Copies every group and module property that undo restores into serializable UndoGroup and
    /// UndoModule records, together with the group counter.
    /// </summary>
    private UndoState BuildUndoState()
    {
        return new UndoState {
            Groups = _groups.Select(group => new UndoGroup {
                Name = group.Name, IsVisible = group.IsVisible, IsExpanded = group.IsExpanded, IsLocked = group.IsLocked,
                AnimationIn = group.AnimationIn, AnimationOut = group.AnimationOut,
                Modules = group.Modules.Select(module => new UndoModule {
                    Name = module.Name, Type = module.Type.ToString(), X = module.Bounds.X, Y = module.Bounds.Y, Width = module.Bounds.Width, Height = module.Bounds.Height,
                    IsVisible = module.IsVisible, IsLocked = module.IsLocked, Fill = module.Fill, Stroke = module.Stroke, Text = module.Text,
                    FontSize = module.FontSize, FontFamily = module.FontFamily, FontWeight = module.FontWeight, FontStyle = module.FontStyle,
                    TextAlign = module.TextAlign, VerticalAlign = module.VerticalAlign, TextWordWrapping = module.TextWordWrapping, AutoSize = module.AutoSize,
                    ImagePath = module.ImagePath, ImageAlign = module.ImageAlign, TextBoxAutoSize = module.TextBoxAutoSize,
                    TextBoxAnchor = module.TextBoxAnchor, TextBoxPaddingTop = module.TextBoxPaddingTop,
                    TextBoxPaddingRight = module.TextBoxPaddingRight,     TextBoxPaddingBottom = module.TextBoxPaddingBottom, TextBoxPaddingLeft = module.TextBoxPaddingLeft,
                    TextBoxBackground = module.TextBoxBackground, TextBoxCornerRadius = module.TextBoxCornerRadius,
                    TextBoxStroke = module.TextBoxStroke, TextBoxStrokeThickness = module.TextBoxStrokeThickness,
                    TextTransform = module.TextTransform, CornerRadius = module.CornerRadius,
                    CornerRadiusTopLeft = module.CornerRadiusTopLeft, CornerRadiusTopRight = module.CornerRadiusTopRight,
                    CornerRadiusBottomLeft = module.CornerRadiusBottomLeft, CornerRadiusBottomRight = module.CornerRadiusBottomRight,
                    SkewX = module.SkewX, SkewY = module.SkewY, Rotation = module.Rotation,
                    ShadowBlurRadius = module.ShadowBlurRadius, ShadowOffsetX = module.ShadowOffsetX, ShadowOffsetY = module.ShadowOffsetY,
                    ScrollSpeed = module.ScrollSpeed, TextSource = module.TextSource, FilePath = module.FilePath, GapSize = module.GapSize,
                    ClockType = module.ClockType, CountdownHours = module.CountdownHours, CountdownMinutes = module.CountdownMinutes,
                    CountdownSeconds = module.CountdownSeconds, TargetDateTime = module.TargetDateTime, ClockFormat = module.ClockFormat,
                    ShowHours = module.ShowHours, ZeroPadHours = module.ZeroPadHours, AutoStart = module.AutoStart,
                    KeepRunningOffAir = module.KeepRunningOffAir,
                    TableSourceLocation = module.TableSourceLocation, TableSourceKind = module.TableSourceKind, TableRows = module.TableRows, TableColumns = module.TableColumns,
                    TableColumnWidths = module.TableColumnWidths,
                    TableColumnSpacing = module.TableColumnSpacing, TableRowSpacing = module.TableRowSpacing, TableGridColor = module.TableGridColor,
                    TableBackgroundColor = module.TableBackgroundColor,
                    TableFontSize = module.TableFontSize,
                    TableRowColors = module.TableRowColors, TableColumnColors = module.TableColumnColors,
                    TableAutoOrder = module.TableAutoOrder, TableHeaderRow = module.TableHeaderRow,
                    TableReloadRows = module.TableReloadRows,
                    TableAutoRefresh = module.TableAutoRefresh, TableRefreshSeconds = module.TableRefreshSeconds,
                    TableRefreshOnlyOnChange = module.TableRefreshOnlyOnChange, TableRefreshPaused = module.TableRefreshPaused,
                    TableAutoAnimTarget = module.TableAutoAnimTarget, TableAutoAnimType = module.TableAutoAnimType,
                    TableAutoAnimDuration = module.TableAutoAnimDuration, TableAutoAnimDelay = module.TableAutoAnimDelay,
                    ChartSourceLocation = module.ChartSourceLocation, ChartSourceKind = module.ChartSourceKind,
                    ChartHeaderRow = module.ChartHeaderRow, ChartAutoRefresh = module.ChartAutoRefresh,
                    ChartRefreshSeconds = module.ChartRefreshSeconds, ChartRefreshOnlyOnChange = module.ChartRefreshOnlyOnChange,
                    ChartRefreshPaused = module.ChartRefreshPaused,
                    ChartSeriesNames = module.ChartSeriesNames, ChartSeriesColors = module.ChartSeriesColors,
                    ChartSeriesData = module.ChartSeriesData, ChartBackgroundColor = module.ChartBackgroundColor,
                    ChartLegendFontSize = module.ChartLegendFontSize,
                    ChartDataAnimType = module.ChartDataAnimType, ChartDataAnimDuration = module.ChartDataAnimDuration,
                    AnimationIn = module.AnimationIn, AnimationOut = module.AnimationOut
                }).ToList()
            }).ToList(),
            GroupCounter = _groupCounter
        };
    }

    /// <summary>
    /// Hex SHA-256 of the same JSON used for undo snapshots. Equal fingerprints mean the serialized
    /// editor states are identical.
    /// </summary>
    private string StateFingerprint()
    {
        using var sha256 = SHA256.Create();
        // Serializes straight into the hash through Stream.Null, so no JSON buffer is kept.
        using (var cs = new CryptoStream(Stream.Null, sha256, CryptoStreamMode.Write, leaveOpen: true))
            JsonSerializer.Serialize(cs, BuildUndoState(), AppJsonContext.Default.UndoState);
        // Disposing the CryptoStream finalizes the hash, which is why Hash is read only after the
        // using block ends.
        return Convert.ToHexString(sha256.Hash ?? Array.Empty<byte>());
    }

    // Parses a stored JSON string back to ModuleAnimation.
    private static SelreNia.Models.ModuleAnimation? DeserAnim(string json)
        => JsonSerializer.Deserialize<SelreNia.Models.ModuleAnimation>(json, AppJsonContext.Default.ModuleAnimation);

    // Parses a JSON string to BrushData.
    private static BrushData? DeserBrush(string json)
        => JsonSerializer.Deserialize<BrushData>(json, AppJsonContext.Default.BrushData);
}
