/*
 * Handles the template editor's keyboard shortcuts, canvas double-clicks, clock-module commands
 * and the template file lifecycle: new, open, import, save, save as, undo/redo and the close
 * prompt. Clock commands and double-clicks find a module in _groups, change it, and refresh its
 * canvas visuals. Key presses are routed by their exact modifier set to the same handlers the
 * toolbar uses, called with null sender and args. The open and load paths share one sequence: read
 * the JSON, switch _currentFilePath, clear the image caches, rebuild, then reset both undo stacks
 * and push a base snapshot. _lastSavedFingerprint holds the state at the last save or programmatic
 * load, and the closing handler compares against it to decide whether to prompt.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.Globalization;
using Avalonia.Platform.Storage;
using SelreNia.Services;
using SelreNia.Models;
using Avalonia.Threading;

namespace SelreNia.Views;

public partial class TemplateEditorWindow : Window
{
    /// <summary>
    /// Applies a full set of clock settings to the clock module with the given name, then redraws
    /// it on the canvas; an unknown name does nothing.
    /// </summary>
    private void ApplyClockSettingsByName(string name, string clockType,
        int h, int m, int s,
        int targetY, int targetMon, int targetD, int targetH, int targetMin, int targetSec,
        string fmt, bool showHours, bool zeroPad, bool autoStart, bool keepRunning)
    {
        // The search runs across all groups and takes the first clock whose name matches, so when
        // two clocks share a name only the first one in group order is changed.
        var selected = _groups.SelectMany(g => g.Modules)
            .FirstOrDefault(x => x.Type == ModuleType.Clock && x.Name == name);
        if (selected == null) return;

        selected.ClockType = clockType;
        selected.CountdownHours = h; selected.CountdownMinutes = m; selected.CountdownSeconds = s;
        // An impossible date, such as month 13 or day 31 in a 30-day month, makes the DateTime
        // constructor throw. The empty catch then keeps the previous TargetDateTime while the
        // other fields are still applied. Valid values are stored as zero-padded invariant text,
        // so a month of 1 becomes "01".
        try { selected.TargetDateTime = new DateTime(targetY, targetMon, targetD, targetH, targetMin, targetSec).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture); }
        catch { }
        selected.ClockFormat = fmt;
        selected.ShowHours = showHours;
        selected.ZeroPadHours = zeroPad;
        selected.AutoStart = autoStart;
        selected.KeepRunningOffAir = keepRunning;

        // Plain clocks follow the OS clock on air, so default them to
        // Running so the editor preview shows ticking digits to match.
        if (clockType == "Clock") selected.ClockRunState = "Running";

        // The module's canvas element is rebuilt first and the z-order is reapplied afterwards, so
        // the refreshed clock keeps its stacking position among the other modules.
        RefreshModuleCanvas(selected);
        RefreshCanvasZOrder();
    }

    // Clock control actions; name is passed on through OnClockControl.
    private void StartClockByName(string name)
    {
        // Start, pause and stop share one pattern: find the clock by name, set ClockRunState for
        // the editor preview, redraw it, then raise OnClockControl with a verb. An unknown name
        // returns before the event fires, so listeners only hear about clocks that exist here.
        var selected = _groups.SelectMany(g => g.Modules)
            .FirstOrDefault(x => x.Type == ModuleType.Clock && x.Name == name);
        if (selected == null) return;
        selected.ClockRunState = "Running";
        RefreshModuleCanvas(selected);
        RefreshCanvasZOrder();
        OnClockControl?.Invoke("start", name);
    }

    private void PauseClockByName(string name)
    {
        var selected = _groups.SelectMany(g => g.Modules)
            .FirstOrDefault(x => x.Type == ModuleType.Clock && x.Name == name);
        if (selected == null) return;
        selected.ClockRunState = "Paused";
        RefreshModuleCanvas(selected);
        RefreshCanvasZOrder();
        OnClockControl?.Invoke("pause", name);
    }

    private void StopClockByName(string name)
    {
        var selected = _groups.SelectMany(g => g.Modules)
            .FirstOrDefault(x => x.Type == ModuleType.Clock && x.Name == name);
        if (selected == null) return;
        selected.ClockRunState = "Stopped";
        RefreshModuleCanvas(selected);
        RefreshCanvasZOrder();
        OnClockControl?.Invoke("stop", name);
    }

    /// <summary>
    /// A double-click opens the editor that fits the module under the pointer. A click on empty
    /// canvas or on a module type with no branch below leaves the tool state as it was.
    /// </summary>
    private void OnCanvasDoubleTapped(object? sender, TappedEventArgs e)
    {
        // While inline text editing is active the double-click is left to the text box, so it does
        // not start a second edit or open a dialog.
        if (_isEditingText)
            return;

        var pos = e.GetPosition(EditorCanvas);
        var hit = FindModuleAtPosition(pos);

        if (hit == null) return;

        // Cancel any in-progress state and re-handle as a double-click open.
        _isDrawing = false;
        _isDragging = false;
        if (_selectionRect != null)
        {
            EditorCanvas.Children.Remove(_selectionRect);
            _selectionRect = null;
        }

        // Each branch marks the event handled and returns, so only one editor opens. Rectangles,
        // ellipses and triangles have no branch; for them the in-progress drawing, dragging and
        // marquee state is still cleared above, but the event stays unhandled.
        if (hit.Type == ModuleType.Text)
        {
            StartTextEditing(hit);
            e.Handled = true;
            return;
        }

        if (hit.Type == ModuleType.Ticker)
        {
            OpenTickerSettings(hit);
            e.Handled = true;
            return;
        }

        if (hit.Type == ModuleType.Clock)
        {
            OpenClockSettings(hit);
            e.Handled = true;
            return;
        }

        if (hit.Type == ModuleType.Image)
        {
            LoadImageForModule(hit);
            e.Handled = true;
            return;
        }

        if (hit.Type == ModuleType.Table)
        {
            OpenTableSettings(hit);
            e.Handled = true;
            return;
        }

        if (hit.Type == ModuleType.Chart)
        {
            OpenChartSettings(hit);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Key handling runs in priority order: Shift snap preview, save while editing text, rename
    /// guard, arrow nudges, then shortcuts matched on the exact modifier set.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Shift-hold visualization: refresh the Snapping button so the
        // user sees the would-be state.
        if ((e.Key == Key.LeftShift || e.Key == Key.RightShift) && !_shiftHeldForSnap)
        {
            // The flag makes the snapping button refresh only on the first Shift press and not on
            // each auto-repeat.
            _shiftHeldForSnap = true;
            UpdateSnappingButton();
        }

        // Ctrl+S / Ctrl+Shift+S must beat the "is editing text" early-
        // return or you can never save while a TextBox has focus on the
        // canvas.
        if (_isEditingText)
        {
            if (e.Key == Key.S && e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                    OnSaveAs(null, null);
                else
                    OnSave(null, null);
                e.Handled = true;
                return;
            }
            // Other keys belong to the text box.
            return;
        }

        // While a rename is in progress every key goes to the rename box, including Delete and the
        // arrows.
        if (_isRenaming)
            return;

        // Arrow keys only take effect when modules are selected. With nothing selected they fall
        // through to the shortcut tables, which have no arrow entries.
        if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down)
        {
            if (_selectedModules.Count > 0)
            {
                // Control is checked before Shift, so Ctrl+Shift+Left moves by -10, not -50. Alt
                // alone does not change the step, so Alt+Right still moves by 1.
                int moveBy = 1;
                if (e.KeyModifiers.HasFlag(KeyModifiers.Control)) moveBy = 10;
                else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) moveBy = 50;

                int dx = 0, dy = 0;
                switch (e.Key)
                {
                    case Key.Left: dx = -moveBy; break;
                    case Key.Right: dx = moveBy; break;
                    case Key.Up: dy = -moveBy; break;
                    case Key.Down: dy = moveBy; break;
                }

                MoveSelectedModules(dx, dy);
                e.Handled = true;
                return;
            }
        }

        // Single key shortcuts
        if (e.KeyModifiers == KeyModifiers.None)
        {
            // The modifier test is an exact match, so Shift+T, Alt+V and similar keys reach none
            // of these cases. Single letters choose tools or add modules only when no modifier is
            // held.
            switch (e.Key)
            {
                case Key.Delete:
                    DeleteSelectedItems();
                    e.Handled = true;
                    return;
                case Key.V:
                    OnSelectTool(null, null);
                    e.Handled = true;
                    return;
                case Key.T:
                    OnAddText(null, null);
                    e.Handled = true;
                    return;
                case Key.R:
                    OnAddRectangle(null, null);
                    e.Handled = true;
                    return;
                case Key.C:
                    OnAddEllipse(null, null);
                    e.Handled = true;
                    return;
                case Key.Y:
                    OnAddTriangle(null, null);
                    e.Handled = true;
                    return;
                case Key.I:
                    OnAddImage(null, null);
                    e.Handled = true;
                    return;
                case Key.F2:
                    StartRenameSelected();
                    e.Handled = true;
                    return;
                // F5 reloads both tables and charts in one press; each reload method works on its
                // own kind within the selection.
                case Key.F5:
                    ReloadSelectedTables();
                    ReloadSelectedCharts();
                    e.Handled = true;
                    return;
            }
        }
        // Control key shortcuts
        else if (e.KeyModifiers == KeyModifiers.Control)
        {
            // The same letters mean different things here than without modifiers: Ctrl+V pastes,
            // while plain V selects the pointer tool.
            switch (e.Key)
            {
                // Zoom shortcuts: Ctrl+0 to Ctrl+3 pick the canvas zoom level.
                case Key.D0:
                    SetCanvasZoom(0);
                    e.Handled = true;
                    return;
                case Key.D1:
                    SetCanvasZoom(1);
                    e.Handled = true;
                    return;
                case Key.D2:
                    SetCanvasZoom(2);
                    e.Handled = true;
                    return;
                case Key.D3:
                    SetCanvasZoom(3);
                    e.Handled = true;
                    return;
                case Key.V:
                    OnPaste(null, null);
                    e.Handled = true;
                    return;
                case Key.C:
                    OnCopy(null, null);
                    e.Handled = true;
                    return;
                case Key.Z:
                    OnUndo(null, null);
                    e.Handled = true;
                    return;
                case Key.Y:
                    OnRedo(null, null);
                    e.Handled = true;
                    return;
                case Key.O:
                    OnOpen(null, null);
                    e.Handled = true;
                    return;
                case Key.S:
                    OnSave(null, null);
                    e.Handled = true;
                    return;
            }
        }

        // Control-Shift key shortcuts
        else if (e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift))
        {
            // Only Save As is bound for Ctrl+Shift; other Ctrl+Shift keys are left unhandled.
            switch (e.Key)
            {
                case Key.S:
                    OnSaveAs(null, null);   // Save As
                    e.Handled = true;
                    return;
            }
        }
    }

    /// <summary>
    /// Rename targets are chosen in order: several modules, then one module, then two or more
    /// groups, then the single selected group.
    /// </summary>
    private void StartRenameSelected()
    {
        if (_selectedModules.Count > 1)
        {
            StartMultiModuleRename();
            return;
        }

        if (_selectedModules.Count == 1)
        {
            var mod = _selectedModules[0];

            // The group list holds Border rows tagged with their module or group. The first
            // TextBlock in the row's StackPanel is the label that the inline rename replaces. The
            // loop stops at the matching row even when the row has no label.
            foreach (var child in GroupList.Children)
            {
                if (child is not Border border || border.Tag != mod)
                    continue;

                if (border.Child is StackPanel sp)
                {
                    var tb = sp.Children.OfType<TextBlock>().FirstOrDefault();
                    if (tb != null)
                        StartModuleRename(mod, tb, sp);
                }
                break;
            }

            return;
        }

        if (_selectedGroups.Count >= 2)
        {
            StartMultiGroupRename();
            return;
        }

        if (_selectedGroup != null)
        {
            // The group is renamed only when no modules are selected, or when the selection is
            // exactly the group's modules. For example, selecting 2 of a group's 3 modules makes
            // allSelected false, and F2 does nothing.
            var allInGroup = _selectedModules.Count == 0 ||
                            _selectedModules.All(m => m.ParentGroup == _selectedGroup);
            var allSelected = _selectedModules.Count == _selectedGroup.Modules.Count &&
                              _selectedModules.All(m => _selectedGroup.Modules.Contains(m));

            if (allInGroup && (_selectedModules.Count == 0 || allSelected))
            {
                foreach (var child in GroupList.Children)
                {
                    if (child is not Border border || border.Tag != _selectedGroup)
                        continue;

                    if (border.Child is StackPanel sp)
                    {
                        var tb = sp.Children.OfType<TextBlock>().FirstOrDefault();
                        if (tb != null)
                            StartGroupRename(_selectedGroup, tb, sp);
                    }
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Nudges each unlocked selected module by whole pixels, moving its model bounds and its canvas
    /// element together; locked modules stay where they are.
    /// </summary>
    private void MoveSelectedModules(int dx, int dy)
    {
        foreach (var mod in _selectedModules)
        {
            if (IsModuleLocked(mod))
                continue;

            // The cast truncates toward zero before the offset is added, so a module at X 10.7
            // nudged right by 1 lands on 11, snapping fractional positions onto the pixel grid.
            int newX = (int)mod.Bounds.X + dx;
            int newY = (int)mod.Bounds.Y + dy;

            mod.Bounds = new Rect(newX, newY, mod.Bounds.Width, mod.Bounds.Height);

            if (mod.CanvasElement != null)
            {
                Canvas.SetLeft(mod.CanvasElement, newX);
                Canvas.SetTop(mod.CanvasElement, newY);
            }

            // Keep the table layout in sync with the new position.
            if (mod.Type == ModuleType.Table)
                UpdateTableLayout(mod, false);
        }

        // Selection borders and handles are recomputed after all modules move, so a
        // multi-selection frame follows the whole group in one pass.
        UpdateSelectionBorders();

        // Debounce: coalesce arrow-key moves into one undo snapshot
        // ~400ms after the last press.
        if (_arrowMoveDebounceTimer == null)
        {
            // The timer is created once and its Tick handler attached once; later presses reuse
            // it. Without this guard each nudge would add another handler and record duplicate
            // snapshots.
            _arrowMoveDebounceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(400)
            };
            _arrowMoveDebounceTimer.Tick += (_, _) =>
            {
                _arrowMoveDebounceTimer?.Stop();
                SaveState("ArrowMove (debounce)");
            };
        }
        // Stopping and starting again restarts the 400 ms countdown, so holding an arrow key
        // records one undo entry after release instead of one per repeat.
        _arrowMoveDebounceTimer.Stop();
        _arrowMoveDebounceTimer.Start();
    }

    /// <summary>
    /// Forces the pending nudge snapshot now, before undo, redo or save read the stacks. IsEnabled
    /// is true only while the countdown runs; stopping it here keeps the Tick handler from adding
    /// the same snapshot a second time.
    /// </summary>
    private void CommitPendingArrowMove()
    {
        if (_arrowMoveDebounceTimer is { IsEnabled: true })
        {
            _arrowMoveDebounceTimer.Stop();
            SaveState("ArrowMove (commit)");
        }
    }

    private async void OnOpen(object? sender, RoutedEventArgs e)
    {
        var result = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open Template",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
            new FilePickerFileType("VU Titler Template")
            {
                Patterns = new[] { "*.selreniatemplate" }
            }
        }
        });

        // A cancelled picker returns an empty list, and the current template stays untouched.
        if (result.Count == 0) return;
        var previousPath = _currentFilePath;
        try
        {
            // The JSON is read before any editor state changes, so an unreadable file leaves the
            // current template as it was and only reaches the error dialog.
            var filePath = result[0].Path.LocalPath;
            var json = TemplatePackage.ReadJson(filePath);

            _currentFilePath = filePath;
            // Images cached for the previous template are dropped so they are not carried into the
            // new template's session or saves.
            _sessionImages.Clear();   // drop images from previous template
            _imageBytes.Clear();

            LoadFromTemplateJson(json);
            UpdateTemplateTitle(System.IO.Path.GetFileNameWithoutExtension(_currentFilePath));

            // Both stacks are cleared and a fresh base snapshot is pushed, so undo cannot step
            // back into the previously open template. OnUndo keeps this base entry.
            _undoStack.Clear();
            _redoStack.Clear();
            SaveState("OnOpen");
        }
        catch (Exception ex)
        {
            // The catch brings back the previous path and restores the top undo snapshot, which
            // still holds the prior template because the stacks are cleared only after a
            // successful load.
            _currentFilePath = previousPath;
            // The editor was emptied before the failure; the last undo snapshot puts the template back.
            if (_undoStack.Count > 0) RestoreState(DecompressState(_undoStack.Peek()));
            await ShowErrorDialog("Open Failed", $"Could not open the template.\n\n{ex.Message}");
        }
    }

    // Imports groups and modules from another template into the current canvas;
    // the import is rejected when the canvas sizes differ.
    private async void OnImportTemplate(object? sender, RoutedEventArgs e)
    {
        var result = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import Template",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
            new FilePickerFileType("VU Titler Template")
            {
                Patterns = new[] { "*.selreniatemplate" }
            }
        }
        });

        if (result.Count == 0) return;

        try
        {
            var filePath = result[0].Path.LocalPath;
            var json = TemplatePackage.ReadJson(filePath);

            // The import is checked against the whole-pixel canvas size. For example, a 1280x720
            // template cannot be merged into a 1920x1080 canvas; the mismatch dialog shows both
            // sizes and nothing is imported.
            var (impW, impH) = ReadCanvasSizeFromJson(json);
            int curW = (int)EditorCanvas.Width;
            int curH = (int)EditorCanvas.Height;

            if (impW != curW || impH != curH)
            {
                await ShowImportSizeMismatchDialog(curW, curH, impW, impH);
                return;
            }

            // The file path goes along with the JSON; in this method only this call uses it after
            // the read.
            ImportFromTemplateJson(json, filePath);
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Import Failed", $"Could not import the template.\n\n{ex.Message}");
        }
    }

    // Resolution Mismatch
    private async Task ShowImportSizeMismatchDialog(int curW, int curH, int impW, int impH)
    {
        // A fixed-size modal box with one OK button; it has no return value, and awaiting it only
        // blocks until the user closes it.
        var dialog = new Window
        {
            Title = "Import Failed",
            Width = 460,
            Height = 160,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            ShowInTaskbar = false
        };

        var sp = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 12
        };

        sp.Children.Add(new TextBlock
        {
            Text = $"Check Templates have the same Canvas Size, \n\nCurrent: {curW}x{curH}\nImport: {impW}x{impH}",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontWeight = Avalonia.Media.FontWeight.Bold
        });

        var okBtn = new Button
        {
            Content = "OK",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Width = 80
        };
        okBtn.Click += (_, _) => dialog.Close();

        sp.Children.Add(okBtn);
        dialog.Content = sp;

        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// A modal error box that is also used where the window may not be on screen yet, such as a
    /// programmatic load.
    /// </summary>
    private async Task ShowErrorDialog(string title, string message)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 460,
            Height = 160,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            ShowInTaskbar = false
        };
        var sp = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 12 };
        sp.Children.Add(new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        var okBtn = new Button
        {
            Content = "OK",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Width = 80
        };
        okBtn.Click += (_, _) => dialog.Close();
        sp.Children.Add(okBtn);
        dialog.Content = sp;
        // When this window is visible the dialog is modal to it and the await waits for OK.
        // Otherwise it is shown modeless and the task finishes at once.
        if (IsVisible) await dialog.ShowDialog(this);
        else dialog.Show();
    }

    // Opens a template programmatically
    public void LoadTemplateFromPath(string filePath)
    {
        if (!System.IO.File.Exists(filePath)) return;

        var previousPath = _currentFilePath;
        try
        {
            var json = TemplatePackage.ReadJson(filePath);
            _currentFilePath = filePath;
            _sessionImages.Clear();
            _imageBytes.Clear();
            LoadFromTemplateJson(json);
            UpdateTemplateTitle(System.IO.Path.GetFileNameWithoutExtension(_currentFilePath));

            _undoStack.Clear();
            _redoStack.Clear();
            SaveState("LoadTemplateFromPath");
            // Setting the fingerprint after loading marks the loaded state as saved, so closing
            // right away does not prompt.
            _lastSavedFingerprint = StateFingerprint();
        }
        catch (Exception ex)
        {
            _currentFilePath = previousPath;
            if (_undoStack.Count > 0) RestoreState(DecompressState(_undoStack.Peek()));
            // The method is synchronous, so the error dialog is started without waiting for it and
            // the call returns before the user dismisses it.
            _ = ShowErrorDialog("Open Failed", $"Could not open the template.\n\n{ex.Message}");
        }
    }

    // New Templates
    private async void OnNewTemplate(object? sender, RoutedEventArgs e)
    {
        // Pick resolution FIRST. If user cancels, leave existing canvas alone.
        var resolution = await ShowResolutionPickerDialog();
        // A cancelled picker returns null, and the current template and its undo history are kept.
        if (resolution == null)
            return;

        // Remove old visuals.
        foreach (var grp in _groups)
            foreach (var mod in grp.Modules)
            {
                // Each module's element, selection border and resize handles are removed from the
                // canvas before the groups are cleared; after the clear the collections no longer
                // reach them.
                if (mod.CanvasElement != null) EditorCanvas.Children.Remove(mod.CanvasElement);
                if (mod.SelectionBorder != null) EditorCanvas.Children.Remove(mod.SelectionBorder);
                if (mod.ResizeHandles != null)
                    foreach (var h in mod.ResizeHandles) EditorCanvas.Children.Remove(h);
            }

        _groups.Clear();
        _selectedModules.Clear();
        // Group numbering restarts so the next group created after this default one gets a low
        // number again.
        _groupCounter = 1;

        // The canvas takes the chosen resolution and zoom resets to level 0, the same level Ctrl+0
        // selects.
        EditorCanvas.Width = resolution.Value.Width;
        EditorCanvas.Height = resolution.Value.Height;
        _canvasZoomLevel = 0;
        ApplyCanvasZoom();

        // A new template starts with one empty group, so added modules always have a group to
        // join.
        var group = new GroupItem { Name = "Group1" };
        _groups.Add(group);

        SetSelectedGroup(null);
        _selectedModules.Clear();
        _currentFilePath = null;
        UpdateTemplateTitle(null);

        // The blank template becomes the only undo entry, so Undo cannot bring back the replaced
        // template.
        _undoStack.Clear();
        _redoStack.Clear();
        SaveState("OnNewTemplate");

        RefreshGroupList();
        UpdateToolbarForSelection();
        DrawSafeArea();
    }

    // Resolution Picker
    private Task<(int Width, int Height)?> ShowResolutionPickerDialog()
    {
        // The result goes through a TaskCompletionSource instead of the dialog's own result: OK
        // supplies the chosen size, and any other way of closing gives null.
        var tcs = new TaskCompletionSource<(int, int)?>();

        var dialog = new Window
        {
            Title = "New Template",
            Width = 380,
            Height = 210,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            ShowInTaskbar = false
        };

        var sp = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 8
        };

        sp.Children.Add(new TextBlock { Text = "Choose canvas resolution.", FontWeight = Avalonia.Media.FontWeight.Bold });
        sp.Children.Add(new TextBlock
        {
            Text = "This will replace the current template.",
            Foreground = Avalonia.Media.Brushes.DimGray
        });

        var combo = new ComboBox { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        foreach (var (w, h, label) in TemplateDefaults.CommonResolutions)
            combo.Items.Add(new ComboBoxItem { Content = $"{label}  ({w} x {h})", Tag = (w, h) });
        combo.SelectedIndex = 0;
        sp.Children.Add(combo);

        var btnRow = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 6,
            Margin = new Avalonia.Thickness(0, 12, 0, 0),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
        };

        var okBtn = new Button
        {
            Content = "OK",
            Width = 80,
            Padding = new Avalonia.Thickness(8, 5, 8, 5),
            IsDefault = true
        };
        okBtn.Click += (_, _) =>
        {
            // Each item's Tag holds its (width, height) pair as a ValueTuple<int, int>. OK does
            // nothing unless an item with such a tag is selected, and with index 0 preselected the
            // default is 1920x1080.
            if (combo.SelectedItem is ComboBoxItem ci && ci.Tag is ValueTuple<int, int> dims)
            {
                tcs.TrySetResult(dims);
                dialog.Close();
            }
        };

        var cancelBtn = new Button
        {
            Content = "Cancel",
            Width = 80,
            Padding = new Avalonia.Thickness(8, 5, 8, 5),
            IsCancel = true
        };
        // Cancel just closes the window; the null result comes from the Closed handler, the same
        // as for Escape (IsCancel) or the title-bar close button.
        cancelBtn.Click += (_, _) => dialog.Close();

        btnRow.Children.Add(okBtn);
        btnRow.Children.Add(cancelBtn);
        sp.Children.Add(btnRow);

        dialog.Content = sp;

        // TrySetResult ignores a second call, so after OK has set the size the null from Closed is
        // dropped. A closed dialog always completes the task exactly once.
        dialog.Closed += (_, _) => tcs.TrySetResult(null);
        // The ShowDialog task is dropped on purpose; callers await tcs.Task, which completes when
        // OK is clicked or the window closes.
        _ = dialog.ShowDialog(this);

        return tcs.Task;
    }

    private static class TemplateDefaults
    {
        /// <summary>The New dialog's canvas sizes; the first is preselected.</summary>
        public static readonly (int Width, int Height, string Label)[] CommonResolutions =
        {
            (1920, 1080, "Full HD"),
            (3840, 2160, "4K UHD"),
            (1280, 720, "HD"),
            (1080, 1920, "Full HD Portrait"),
            (7680, 4320, "8K UHD"),
        };
    }

    // Save Event
    private async void OnSave(object? sender, RoutedEventArgs? e)
    {
        // An active inline text edit is finished and any pending nudge is recorded first, so the
        // saved file and the fingerprint both include them.
        _finishEditingAction?.Invoke();
        CommitPendingArrowMove();

        // If no current file, trigger Save As
        if (string.IsNullOrEmpty(_currentFilePath))
        {
            OnSaveAs(sender, e);
            return;
        }
        try
        {
            // The write runs before the first await, so when the file is written successfully the
            // work is done by the time OnSave returns; only a failure reaches the awaited error
            // dialog.
            SaveTemplatePackage(_currentFilePath);
            // Mark current state as the last saved one so OnClose can tell
            // a non-destructive close from a destructive one without prompting.
            _lastSavedFingerprint = StateFingerprint();
            OnTemplateSaved?.Invoke(
    _currentFilePath
);

        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Save Failed", $"Could not save the template.\n\n{ex.Message}");
        }
    }

    // SaveAs
    private async void OnSaveAs(object? sender, RoutedEventArgs? e) => await SaveAsAsync();

    // Awaitable, so a load or a close waits for the picker and the write before going on.
    private async Task SaveAsAsync()
    {
        _finishEditingAction?.Invoke();
        CommitPendingArrowMove();

        // The suggested name reuses the current file name when there is one, else a default name;
        // DefaultExtension adds the extension when the user leaves it off.
        var storageFile = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save Template As",
            DefaultExtension = "selreniatemplate",
            FileTypeChoices = new[]
            {
            new FilePickerFileType("VU Titler Template")
            {
                Patterns = new[] { "*.selreniatemplate" }
            }
        },
            SuggestedFileName = _currentFilePath != null
            ? System.IO.Path.GetFileName(_currentFilePath)
            : "template.selreniatemplate"
        });

        // A cancelled picker returns null and nothing changes, so the fingerprint still differs
        // from the current state.
        if (storageFile == null) return;
        try
        {
            var filePath = storageFile.Path.LocalPath;
            SaveTemplatePackage(filePath);
            // The path and title switch only after the write succeeds, so a failed save keeps the
            // previous path as the Save target.
            _currentFilePath = filePath;
            UpdateTemplateTitle(System.IO.Path.GetFileNameWithoutExtension(_currentFilePath));  // updates title bar
            _lastSavedFingerprint = StateFingerprint();
            OnTemplateSaved?.Invoke(
    _currentFilePath
);

        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Save Failed", $"Could not save the template.\n\n{ex.Message}");
        }
    }

    // Swap with Undo
    private void OnUndo(object? sender, RoutedEventArgs e)
    {
        // The pending nudge is recorded first so that Undo reverts it as its own step.
        CommitPendingArrowMove();
        // The bottom entry is the base state and is never popped. With entries [A, B, C], C at
        // top, Undo moves C to the redo stack and restores B; with only [A] it does nothing.
        if (_undoStack.Count > 1)
        {
            var current = _undoStack.Pop();
            _redoStack.Push(current);
            var prev = _undoStack.Peek();  // read, keep the base entry
            RestoreState(DecompressState(prev));
            UpdateUndoRedoButtons();
        }
    }

    // Swap with Redo
    private void OnRedo(object? sender, RoutedEventArgs e)
    {
        CommitPendingArrowMove();
        if (_redoStack.Count > 0)
        {
            // The restored snapshot goes back on the undo stack, so Undo right after Redo returns
            // to the state before the Redo.
            var next = _redoStack.Pop();
            _undoStack.Push(next);
            RestoreState(DecompressState(next));
            UpdateUndoRedoButtons();
        }
    }

    // Confirm saving before closing
    //
    // Bypass the unsaved-changes prompt by comparing a fingerprint of the
    // current state against the last saved/opened baseline. If they match
    // there's nothing to save, so just close.
    private async void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // The flag is set just before the handler's own Close call, so that second Closing event
        // passes straight through.
        if (_closingHandled) return;
        if (_lastSavedFingerprint == StateFingerprint()) return; // unchanged → close immediately

        // The handler is async void, so Cancel must be set before the first await; after the await
        // the close has already been decided.
        e.Cancel = true;

        var result = await ShowUnsavedChangesDialog();

        // Any result other than "cancel", "save" or "saveas" falls through to closing without
        // saving.
        if (result == "cancel")
            return;

        if (result == "save")
        {
            // A save to the current path is done when OnSave returns; with no path it is a Save As,
            // awaited like the one below.
            if (string.IsNullOrEmpty(_currentFilePath)) await SaveAsAsync();
            else OnSave(null, null);
        }
        else if (result == "saveas")
        {
            await SaveAsAsync();
        }

        // A save choice closes only once the state matches the saved fingerprint, so a failed or
        // cancelled save keeps the window open. Any other result but "cancel" closes.
        if ((result == "save" || result == "saveas") && _lastSavedFingerprint != StateFingerprint())
            return;
        // The flag is set before Close so the nested Closing event skips the fingerprint check and
        // the prompt.
        _closingHandled = true;
        Close();   // re-fires Closing, which now falls through with save complete
    }
}
