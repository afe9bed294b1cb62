/*
 * Handles the template editor's tool buttons, module selection and toolbar state, and the
 * unsaved-changes prompt shown before another template loads. Tool handlers set the current tool,
 * restyle the tool buttons and mostly drop the selection. The three selection paths (single,
 * additive toggle, Shift range) all edit _selectedModules, draw borders on EditorCanvas and expand
 * parent groups. Each then refreshes the toolbar and group list, scrolls the list and notifies the
 * other windows. UpdateToolbarForSelection reads values from the first selected module, and
 * _isUpdatingToolbarFromSelection is raised while it writes them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Layout;

namespace SelreNia.Views;

public partial class TemplateEditorWindow : Avalonia.Controls.Window
{
    /// <summary>
    /// Builds a modal dialog and returns a task that finishes with "save", "saveas", "discard" or
    /// "cancel". The task does not wait on ShowDialog; it finishes only when a button is clicked or
    /// the window closes.
    /// </summary>
    private Task<string> ShowUnsavedChangesDialog()
    {
        // TrySetResult keeps the first answer given. A click sets its result before calling Close,
        // so the later Closing handler's "cancel" is ignored.
        var tcs = new TaskCompletionSource<string>();

        var dlg = new Avalonia.Controls.Window
        {
            Title = "Unsaved Changes",
            Width = 480, Height = 120,
            WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#FF0F131E")),
            CanResize = false,
            ShowInTaskbar = false
        };

        var panel = new Avalonia.Controls.StackPanel { Margin = new Thickness(15), Spacing = 10 };

        panel.Children.Add(new Avalonia.Controls.TextBlock
        {
            Text = "The template has unsaved changes. Save before closing?",
            Foreground = Avalonia.Media.Brushes.White,
            FontSize = 12,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            TextAlignment = Avalonia.Media.TextAlignment.Center
        });

        var buttonPanel = new Avalonia.Controls.StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Spacing = 8
        };

        var btnBg = new SolidColorBrush(Avalonia.Media.Color.Parse("#FF313244"));
        var btnHov = new SolidColorBrush(Avalonia.Media.Color.Parse("#FF585B70"));

        var saveBtn = CreateStyledButton("Save", btnHov, 80);
        var saveAsBtn = CreateStyledButton("Save As", btnBg, 90);
        var discardBtn = CreateStyledButton("Discard", btnBg, 90);
        var cancelBtn = CreateStyledButton("Cancel", btnBg, 80);

        saveBtn.Click += (_, _) => { tcs.TrySetResult("save"); dlg.Close(); };
        saveAsBtn.Click += (_, _) => { tcs.TrySetResult("saveas"); dlg.Close(); };
        discardBtn.Click += (_, _) => { tcs.TrySetResult("discard"); dlg.Close(); };
        cancelBtn.Click += (_, _) => { tcs.TrySetResult("cancel"); dlg.Close(); };

        // Closing the window any other way, such as with the title-bar close button, counts as
        // "cancel".
        dlg.Closing += (_, _) => { tcs.TrySetResult("cancel"); };

        buttonPanel.Children.Add(saveBtn);
        buttonPanel.Children.Add(saveAsBtn);
        buttonPanel.Children.Add(discardBtn);
        buttonPanel.Children.Add(cancelBtn);

        panel.Children.Add(buttonPanel);
        dlg.Content = panel;

        dlg.ShowDialog(this);
        return tcs.Task;
    }

    /// <summary>
    /// Returns false only when the user cancels the prompt. Every other path loads the file and
    /// returns true, including when nothing has changed.
    /// </summary>
    public async Task<bool> RequestLoadTemplate(string path)
    {
        // Unsaved changes are found by comparing a fingerprint of the current state with the one
        // stored at the last save.
        if (_lastSavedFingerprint != StateFingerprint())
        {
            var choice = await ShowUnsavedChangesDialog();
            switch (choice)
            {
                case "save":
                    // With no current file path, "save" acts like "save as". A failed direct save
                    // is logged and the switch still exits, so the new template loads anyway.
                    if (_currentFilePath == null) await SaveAsAsync();
                    else { try { SaveTemplatePackage(_currentFilePath); _lastSavedFingerprint = StateFingerprint(); } catch (Exception ex) { Services.CrashGuard.Log("Template save failed", ex); } }
                    break;
                case "saveas":
                    await SaveAsAsync();
                    break;
                case "discard":
                    break;
                // Matches "cancel" and any other string the dialog might return.
                default:
                    return false;
            }
        }

        LoadTemplateFromPath(path);
        return true;
    }

    private void UpdateUndoRedoButtons()
    {
        // Undo needs at least two entries on the stack; a single entry leaves it disabled.
        BtnUndo.IsEnabled = _undoStack.Count > 1;
        BtnRedo.IsEnabled = _redoStack.Count > 0;
    }

    private void OnSelectTool(object? sender, RoutedEventArgs e)
    {
        // Unlike the other tool handlers, choosing Select keeps the current selection.
        _currentTool = ModuleType.Select;
        UpdateToolSelection(BtnSelect);
    }

    private void OnAddText(object? sender, RoutedEventArgs e)
    {
        _currentTool = ModuleType.Text;
        UpdateToolSelection(BtnText);
        ClearSelection();
    }

    private void OnAddTicker(object? sender, RoutedEventArgs e)
    {
        _currentTool = ModuleType.Ticker;
        UpdateToolSelection(BtnTicker);
        ClearSelection();
    }

    private void OnAddRectangle(object? sender, RoutedEventArgs e)
    {
        _currentTool = ModuleType.Rectangle;
        UpdateToolSelection(BtnRectangle);
        ClearSelection();
    }

    private void OnAddEllipse(object? sender, RoutedEventArgs e)
    {
        _currentTool = ModuleType.Ellipse;
        UpdateToolSelection(BtnEllipse);
        ClearSelection();
    }

    private void OnAddTriangle(object? sender, RoutedEventArgs e)
    {
        _currentTool = ModuleType.Triangle;
        UpdateToolSelection(BtnTriangle);
        ClearSelection();
    }

    private void OnAddImage(object? sender, RoutedEventArgs e)
    {
        _currentTool = ModuleType.Image;
        UpdateToolSelection(BtnImage);
        ClearSelection();
    }

    private void OnAddTable(object? sender, RoutedEventArgs e)
    {
        _currentTool = ModuleType.Table;
        UpdateToolSelection(BtnTable); ClearSelection();
    }

    private void OnAddChart(object? sender, RoutedEventArgs e)
    {
        _currentTool = ModuleType.Chart;
        UpdateToolSelection(BtnChart); ClearSelection();
    }

    private void OnAddClockTimer(object? sender, RoutedEventArgs e)
    {
        _currentTool = ModuleType.Clock;
        UpdateToolSelection(BtnClockTimer); ClearSelection();
    }

    private void UpdateToolSelection(Button activeButton)
    {
        // Only buttons in this array are restyled. A new tool button must be added here, or it
        // will keep its old background when another tool becomes active.
        foreach (var b in new[] { BtnSelect, BtnText, BtnTicker, BtnRectangle, BtnEllipse, BtnTriangle, BtnImage, BtnClockTimer, BtnTable, BtnChart })
        {
            b.Background = b == activeButton
                ? new SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6D7D"))
                : new SolidColorBrush(Avalonia.Media.Color.Parse("#FF313244"));
        }
    }

    private void ClearSelection()
    {
        // Each selected module's border and resize handles come off the canvas before the list is
        // cleared, because the module's own references are the only way to find them.
        foreach (var m in _selectedModules)
        {
            m.IsSelected = false;
            if (m.SelectionBorder != null) { EditorCanvas.Children.Remove(m.SelectionBorder); m.SelectionBorder = null; }
            if (m.ResizeHandles != null) { foreach (var h in m.ResizeHandles) EditorCanvas.Children.Remove(h); m.ResizeHandles = null; }
        }
        _selectedModules.Clear();
        // The group list and toolbar are rebuilt after the list is emptied, so they show no
        // selection.
        RefreshGroupList();
        UpdateToolbarForSelection();
    }

    private void CollapseToSingleModule(ModuleItem module)
    {
        // Clear group selection (and its border/handles)
        SetSelectedGroup(null);
        // Clear any existing multi-module selection
        ClearSelection();
        // Select only this module
        module.IsSelected = true;
        // _lastSelectedModule becomes the anchor for a later Shift-click range.
        _selectedModules.Add(module);
        _lastSelectedModule = module;
        CreateSelectionBorder(module);
        // A collapsed parent group is expanded so the module has a row in the group list to scroll
        // to.
        if (module.ParentGroup != null && !module.ParentGroup.IsExpanded)
            module.ParentGroup.IsExpanded = true;
        UpdateToolbarForSelection();
        // RefreshGroupList runs before ScrollSelectedModuleIntoView so the module's row exists
        // when the deferred scroll looks for it.
        RefreshGroupList();
        ScrollSelectedModuleIntoView();
        NotifyAnimWindowSelectionChanged();
        UpdateTextBoxSettingsWindow();
    }

    /// <summary>
    /// Clicks on the canvas or list come here. Shift chooses a range, additiveKey toggles one
    /// module, and a plain click replaces the selection. Any group selection is dropped first.
    /// </summary>
    private void SelectModule(ModuleItem module, bool additiveKey, bool shiftKey = false)
    {
        SetSelectedGroup(null);
        // Shift+Click: select range between last selected and this module
        if (shiftKey && _lastSelectedModule != null && _lastSelectedModule != module)
        {
            // A Shift-click with no anchor, or on the anchor itself, falls through to the additive
            // or plain-click handling below.
            SelectModuleRange(_lastSelectedModule, module);
            return;
        }

        if (additiveKey)
        {
            // Deselecting a module leaves _lastSelectedModule unchanged, so the anchor can still
            // point to a module that is no longer selected.
            if (module.IsSelected)
            {
                module.IsSelected = false;
                _selectedModules.Remove(module);
                if (module.SelectionBorder != null)
                {
                    EditorCanvas.Children.Remove(module.SelectionBorder);
                    module.SelectionBorder = null;
                }
                if (module.ResizeHandles != null)
                {
                    foreach (var handle in module.ResizeHandles)
                        EditorCanvas.Children.Remove(handle);
                    module.ResizeHandles = null;
                }
            }
            else
            {
                module.IsSelected = true;
                _selectedModules.Add(module);
                _lastSelectedModule = module;
                CreateSelectionBorder(module);
                if (module.ParentGroup != null && !module.ParentGroup.IsExpanded)
                    module.ParentGroup.IsExpanded = true;
            }
        }
        else
        {
            // A plain click on a member of a multi-selection returns here, before the toolbar,
            // list and other windows are refreshed.
            if (_selectedModules.Count > 1 && module.IsSelected)
            {
                // Already part of a multi-selection — don't collapse it
                return;
            }

            ClearSelection();
            module.IsSelected = true;
            _selectedModules.Add(module);
            _lastSelectedModule = module;
            CreateSelectionBorder(module);
            if (module.ParentGroup != null && !module.ParentGroup.IsExpanded)
                module.ParentGroup.IsExpanded = true;
        }
        UpdateToolbarForSelection();
        RefreshGroupList();
        ScrollSelectedModuleIntoView();
        NotifyAnimWindowSelectionChanged();
        UpdateTextBoxSettingsWindow();
    }

    /// <summary>
    /// Modules are flattened in group order, then module order, and the run between the two indices
    /// is selected inclusively. For example, from at index 5 and to at index 2 gives start 2 and
    /// end 5, so four modules are selected.
    /// </summary>
    private void SelectModuleRange(ModuleItem from, ModuleItem to)
    {
        SetSelectedGroup(null);
        // Find all modules and select those between from and to (inclusive)
        var allModules = new List<ModuleItem>();
        foreach (var g in _groups)
            foreach (var m in g.Modules)
                allModules.Add(m);

        int fromIdx = allModules.IndexOf(from);
        int toIdx = allModules.IndexOf(to);
        // If either module is not found in any group, nothing else changes; the group selection
        // has already been cleared.
        if (fromIdx < 0 || toIdx < 0) return;

        int start = Math.Min(fromIdx, toIdx);
        int end = Math.Max(fromIdx, toIdx);

        // Any earlier selection outside the range is dropped, so a range selection always replaces
        // the previous one.
        ClearSelection();
        for (int i = start; i <= end; i++)
        {
            var m = allModules[i];
            m.IsSelected = true;
            _selectedModules.Add(m);
            CreateSelectionBorder(m);
            if (m.ParentGroup != null && !m.ParentGroup.IsExpanded)
                m.ParentGroup.IsExpanded = true;
        }
        // The clicked module becomes the new anchor, even though the range may have been walked
        // from the other end.
        _lastSelectedModule = to;
        UpdateToolbarForSelection();
        RefreshGroupList();
        ScrollSelectedModuleIntoView();
        NotifyAnimWindowSelectionChanged();
        UpdateTextBoxSettingsWindow();
    }

    /// <summary>Scrolls the group-list ScrollViewer to bring the last-selected module into view.</summary>
    private void ScrollSelectedModuleIntoView()
    {
        // The target is captured now, so the deferred callback scrolls to this module even if the
        // selection changes before it runs.
        var target = _lastSelectedModule;
        if (target == null) return;
        // Posting at Background priority lets the group-list rebuild from RefreshGroupList finish
        // before the rows are searched.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            foreach (var child in GroupList.Children)
            {
                // Rows are matched by a Border whose Tag holds the module. A row without that Tag,
                // or a module with no row, is skipped with no scroll.
                if (child is Border mb && mb.Tag is ModuleItem m && m == target)
                {
                    ControlExtensions.BringIntoView(mb);
                    return;
                }
            }
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    private void UpdateToolbarForSelection()
    {
        // The flag stays raised while controls are written from the model. The finally block
        // lowers it on the early return for an empty selection and on any exception.
        _isUpdatingToolbarFromSelection = true;
        try
        {

        // Text/ticker-specific controls — disabled when no text/ticker selected
        var hasText = _selectedModules.Any(m => m.Type == ModuleType.Text || m.Type == ModuleType.Ticker || m.Type == ModuleType.Clock);
        CbFontFamily.IsEnabled = hasText;
        NudFontSize.IsEnabled = hasText;
        BtnBold.IsEnabled = hasText;
        BtnItalic.IsEnabled = hasText;
        BtnUppercase.IsEnabled = hasText;
        BtnTextBoxSettings.IsEnabled = hasText;
        BtnAlignLeft.IsEnabled = hasText;
        BtnAlignCenter.IsEnabled = hasText;
        BtnAlignRight.IsEnabled = hasText;
        BtnAlignTop.IsEnabled = hasText;
        BtnAlignMiddle.IsEnabled = hasText;
        BtnAlignBottom.IsEnabled = hasText;
        BtnTextWrap.IsEnabled = hasText;
        BtnTextShrink.IsEnabled = hasText;

        // Image-specific controls — disabled when no image selected
        var hasImage = _selectedModules.Any(m => m.Type == ModuleType.Image);
        BtnImageAlignTopLeft.IsEnabled = hasImage;
        BtnImageAlignBottomLeft.IsEnabled = hasImage;
        BtnImageAlignCenter.IsEnabled = hasImage;
        BtnImageAlignFit.IsEnabled = hasImage;

        // Fill-dependent controls — disabled when no selected module supports fill
        var hasFillable = _selectedModules.Any(SupportsFill);
        BtnColorPicker.IsEnabled = hasFillable;
        BtnGradient.IsEnabled = hasFillable;
        BtnSwitchFill.IsEnabled = hasFillable;

        // Animation — available for a module or group selection
        BtnAnimation.IsEnabled = _selectedModules.Count > 0 || _selectedGroup != null;

        // Reverse order — requires 2+ modules in the same group
        BtnReverseOrder.IsEnabled = _selectedModules.Count >= 2 &&
            _selectedModules.Select(m => m.ParentGroup).Distinct().Count() == 1;

        // With nothing selected, the stroke, corner, skew, rotation and shadow controls are
        // disabled and the method returns. Their values and the colour previews keep whatever they
        // last showed.
        if (_selectedModules.Count == 0)
        {
            BtnStrokeColorPicker.IsEnabled = false;
            BtnStrokeGradient.IsEnabled = false;
            BtnStrokeSwitchFill.IsEnabled = false;
            NudStrokeThickness.IsEnabled = false;
            NudCornerRadiusTL.IsEnabled = false;
            NudCornerRadiusTR.IsEnabled = false;
            NudCornerRadiusBL.IsEnabled = false;
            NudCornerRadiusBR.IsEnabled = false;
            NudSkewX.IsEnabled = false;
            NudSkewY.IsEnabled = false;
            NudRotation.IsEnabled = false;
            NudShadowBlur.IsEnabled = false;
            NudShadowOffsetX.IsEnabled = false;
            NudShadowOffsetY.IsEnabled = false;
            return;
        }

        // The displayed values come from the first module added to the selection, even when a
        // later module is the one that enabled a control.
        var firstModule = _selectedModules[0];

        // Font and text-state controls are synced only when the first module is text, ticker or
        // clock. A mixed selection led by a shape enables them without updating their values.
        if (firstModule.Type == ModuleType.Text || firstModule.Type == ModuleType.Ticker || firstModule.Type == ModuleType.Clock)
        {
            // The font box is matched by item text. A family with no matching item leaves the
            // previous choice selected.
            for (int i = 0; i < CbFontFamily.Items.Count; i++)
            {
                if (CbFontFamily.Items[i] is ComboBoxItem item &&
                    item.Content?.ToString() == firstModule.FontFamily)
                {
                    CbFontFamily.SelectedIndex = i;
                    break;
                }
            }
            NudFontSize.Value = firstModule.FontSize;
            UpdateTextWrapButton();
            UpdateTextShrinkButton();
            UpdateBoldButton();
            UpdateItalicButton();
            UpdateUppercaseButton();
            UpdateTextBoxButton();

            UpdateAlignButtons();
        }

        // --- Color preview: always update; show disabled color when not supported ---
        if (!hasFillable)
        {
            ColorPreview.Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#FF555555"));
        }
        else if (!string.IsNullOrEmpty(firstModule.Fill.Color))
        {
            // A colour string that fails to parse is ignored, and the preview keeps its previous
            // colour.
            try { ColorPreview.Background = new SolidColorBrush(Avalonia.Media.Color.Parse(firstModule.Fill.Color)); } catch { }
        }

        // --- Stroke controls: disabled when no selected module supports stroke ---
        var hasStroke = _selectedModules.Any(SupportsStroke);
        BtnStrokeColorPicker.IsEnabled = hasStroke;
        BtnStrokeGradient.IsEnabled = hasStroke;
        BtnStrokeSwitchFill.IsEnabled = hasStroke;
        NudStrokeThickness.IsEnabled = hasStroke;
        if (hasStroke)
        {
            // Stroke is capped at half the shorter side. A 120×80 module gives a maximum of 40, so
            // a stored thickness of 55 is shown as 40.
            double maxStroke = Math.Min(firstModule.Bounds.Width, firstModule.Bounds.Height) / 2.0;
            // Maximum is set before Value, so the new value is not checked against the previous
            // module's limit.
            NudStrokeThickness.Maximum = (decimal)maxStroke;
            if (!string.IsNullOrEmpty(firstModule.Stroke.Color))
            {
                try { StrokeColorPreview.BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse(firstModule.Stroke.Color)); } catch { }
            }
            NudStrokeThickness.Value = (decimal)Math.Min(firstModule.Stroke.StrokeThickness, maxStroke);
        }
        else
        {
            StrokeColorPreview.BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#FF555555"));
            // With no stroke-capable module, the limit returns to 200 and the value is shown as 0.
            NudStrokeThickness.Maximum = 200;
            NudStrokeThickness.Value = 0;
        }

        // --- Corner radius: rectangles only ---
        var hasRect = _selectedModules.Any(m => m.Type == ModuleType.Rectangle);
        NudCornerRadiusTL.IsEnabled = hasRect;
        NudCornerRadiusTR.IsEnabled = hasRect;
        NudCornerRadiusBL.IsEnabled = hasRect;
        NudCornerRadiusBR.IsEnabled = hasRect;
        if (hasRect)
        {
            // Corner radii use the same half-shorter-side cap as stroke. Each stored corner is
            // shown clamped to it, and the stored value stays unchanged.
            double maxCorner = Math.Min(firstModule.Bounds.Width, firstModule.Bounds.Height) / 2.0;
            NudCornerRadiusTL.Maximum = (decimal)maxCorner;
            NudCornerRadiusTR.Maximum = (decimal)maxCorner;
            NudCornerRadiusBL.Maximum = (decimal)maxCorner;
            NudCornerRadiusBR.Maximum = (decimal)maxCorner;
            NudCornerRadiusTL.Value = (decimal)Math.Min(firstModule.CornerRadiusTopLeft, maxCorner);
            NudCornerRadiusTR.Value = (decimal)Math.Min(firstModule.CornerRadiusTopRight, maxCorner);
            NudCornerRadiusBL.Value = (decimal)Math.Min(firstModule.CornerRadiusBottomLeft, maxCorner);
            NudCornerRadiusBR.Value = (decimal)Math.Min(firstModule.CornerRadiusBottomRight, maxCorner);
        }
        else
        {
            // With no rectangle selected, the corner limits return to 500 and all four values are
            // shown as 0.
            NudCornerRadiusTL.Maximum = 500;
            NudCornerRadiusTR.Maximum = 500;
            NudCornerRadiusBL.Maximum = 500;
            NudCornerRadiusBR.Maximum = 500;
            NudCornerRadiusTL.Value = 0;
            NudCornerRadiusTR.Value = 0;
            NudCornerRadiusBL.Value = 0;
            NudCornerRadiusBR.Value = 0;
        }

        // --- Skew X/Y: modules that support skew ---
        var hasSkewable       = _selectedModules.Any(SupportsSkew);
        NudSkewX.IsEnabled    = hasSkewable;
        NudSkewY.IsEnabled    = hasSkewable;
        if (hasSkewable)
        {
            // Skew is shown within ±45; values stored outside that range are displayed clamped.
            NudSkewX.Value    = (decimal)Math.Clamp(firstModule.SkewX, -45.0, 45.0);
            NudSkewY.Value    = (decimal)Math.Clamp(firstModule.SkewY, -45.0, 45.0);
        }
        else
        {
            NudSkewX.Value    = 0;
            NudSkewY.Value    = 0;
        }

        // --- Rotation: modules that support effects ---
        var hasRot            = _selectedModules.Any(SupportsEffects);
        NudRotation.IsEnabled = hasRot;
        // Rotation uses the effects capability and is shown within ±180, or 0 when no selected
        // module supports effects.
        NudRotation.Value     = hasRot ? (decimal)Math.Clamp(firstModule.Rotation, -180.0, 180.0) : 0;

        // --- Shadow: modules that support shadow ---
        var hasShadow             = _selectedModules.Any(SupportsShadow);
        NudShadowBlur.IsEnabled   = hasShadow;
        NudShadowOffsetX.IsEnabled = hasShadow;
        NudShadowOffsetY.IsEnabled = hasShadow;
        if (hasShadow)
        {
            // Shadow blur is shown within 0 to 100 and each offset within ±50. With no
            // shadow-capable module, all three are shown as 0.
            NudShadowBlur.Value    = (decimal)Math.Clamp(firstModule.ShadowBlurRadius, 0.0, 100.0);
            NudShadowOffsetX.Value = (decimal)Math.Clamp(firstModule.ShadowOffsetX, -50.0, 50.0);
            NudShadowOffsetY.Value = (decimal)Math.Clamp(firstModule.ShadowOffsetY, -50.0, 50.0);
        }
        else
        {
            NudShadowBlur.Value    = 0;
            NudShadowOffsetX.Value = 0;
            NudShadowOffsetY.Value = 0;
        }

        } finally { _isUpdatingToolbarFromSelection = false; }
    }
}
