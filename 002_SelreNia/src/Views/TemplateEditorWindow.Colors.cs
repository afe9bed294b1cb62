/*
 * Edits the fill, stroke, corner radius and skew of the selected modules, and draws the snapping,
 * safe area and corner link toggles and the safe area overlay. Color and gradient handlers write
 * new BrushData to each selected module, redraw it with RefreshModuleCanvas, then call
 * RefreshCanvasZOrder and SaveState. Stroke thickness, corner radius and skew inputs apply each
 * change at once. They save undo state only through a 500 ms debounce timer and ignore events
 * while _isUpdatingToolbarFromSelection is set. The safe area rectangles and the lines from
 * GetSafeAreaSnapLines use the same centered 93% and 90% scales.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;

namespace SelreNia.Views;

public partial class TemplateEditorWindow
{
    private void OnColorPicker(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_selectedModules.Count == 0) return;
        // The picker opens on the first selected module's fill color, but the chosen color is
        // applied to the whole selection.
        var currentColor = Color.Parse(_selectedModules[0].Fill.Color);

        ColorPickerDialog.Show(this, currentColor, color =>
        {
            foreach (var module in _selectedModules)
            {
                // Stored as an eight-digit ARGB hex string, alpha first. For example, A=255, R=16,
                // G=32, B=48 gives "#FF102030".
                module.Fill.Color = $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
                RefreshModuleCanvas(module);
            }
            UpdateColorPreview(color);
            RefreshCanvasZOrder();
            SaveState("OnColorPicker");
        });
    }

    /// <summary>
    /// Makes a deep copy, with a new stop list and new stop objects, so modules that get the same
    /// editor result never share a mutable Stops list. A null Stops stays null.
    /// </summary>
    internal static BrushData CloneBrushData(BrushData src) => new()
    {
        Type = src.Type,
        Color = src.Color,
        StartPoint = src.StartPoint,
        EndPoint = src.EndPoint,
        Stops = src.Stops?.Select(s => new GradientStopData { Color = s.Color, Position = s.Position }).ToList(),
        StrokeThickness = src.StrokeThickness
    };

    private async void OnGradientEditor(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_selectedModules.Count == 0) return;
        var module = _selectedModules[0];
        var editor = new GradientEditorWindow();
        // The editor starts from the first module's Fill. The first callback clones its result
        // into every selected module. The second callback assigns nothing and only redraws the
        // modules from their current brushes.
        editor.Initialize(module.Fill, brushData =>
        {
            foreach (var m in _selectedModules)
            {
                m.Fill = CloneBrushData(brushData);
                RefreshModuleCanvas(m);
            }
            RefreshCanvasZOrder();
        }, () =>
        {
            foreach (var m in _selectedModules) RefreshModuleCanvas(m);
            RefreshCanvasZOrder();
        });
        // Awaited, so the undo snapshot holds the committed (or taken back) brush.
        await editor.ShowDialog(this);
        SaveState("OnGradientEditor");
    }

    private void OnSwitchFill(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_selectedModules.Count == 0) return;
        // The first module decides the direction, so a mixed selection is made all solid or all
        // gradient in one click.
        var shouldBeGradient = _selectedModules[0].Fill.Type != "LinearGradient";

        foreach (var module in _selectedModules)
        {
            if (!shouldBeGradient)
            {
                // Switching to solid keeps the existing stops and points, so switching back to
                // gradient restores the previous gradient.
                module.Fill.Type = "Solid";
            }
            else
            {
                module.Fill.Type = "LinearGradient";
                // A gradient needs at least two stops. With fewer, a default diagonal two-stop
                // gradient from top-left to bottom-right is created.
                if (module.Fill.Stops == null || module.Fill.Stops.Count < 2)
                {
                    module.Fill.StartPoint = "0,0";
                    module.Fill.EndPoint = "1,1";
                    module.Fill.Stops = new List<GradientStopData>
                    {
                        new() { Position = 0, Color = "#FFFF0000" },
                        new() { Position = 1, Color = "#FF0000FF" }
                    };
                }
            }
            RefreshModuleCanvas(module);
        }
        RefreshCanvasZOrder();
        SaveState("OnSwitchFill");
    }

    private void OnStrokeColorPicker(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_selectedModules.Count == 0) return;
        // A null stroke color opens the picker at opaque white.
        var currentColor = Color.Parse(_selectedModules[0].Stroke.Color ?? "#FFFFFFFF");

        ColorPickerDialog.Show(this, currentColor, color =>
        {
            foreach (var module in _selectedModules)
            {
                module.Stroke.Color = $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
                RefreshModuleCanvas(module);
            }
            UpdateStrokeColorPreview(color);
            RefreshCanvasZOrder();
            SaveState("OnStrokeColorPicker");
        });
    }

    private async void OnStrokeGradientEditor(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_selectedModules.Count == 0) return;
        var module = _selectedModules[0];
        var editor = new GradientEditorWindow();
        editor.Initialize(module.Stroke, brushData =>
        {
            foreach (var m in _selectedModules)
            {
                // The editor's BrushData carries its own StrokeThickness. Each module's thickness
                // is saved and put back, so editing the stroke gradient never changes line width.
                var originalThickness = m.Stroke.StrokeThickness;
                m.Stroke = CloneBrushData(brushData);
                m.Stroke.StrokeThickness = originalThickness;
                RefreshModuleCanvas(m);
            }
            RefreshCanvasZOrder();
        }, () =>
        {
            foreach (var m in _selectedModules) RefreshModuleCanvas(m);
            RefreshCanvasZOrder();
        });
        // Awaited, so the undo snapshot holds the committed (or taken back) brush.
        await editor.ShowDialog(this);
        SaveState("OnStrokeGradientEditor");
    }

    private void OnStrokeSwitchFill(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_selectedModules.Count == 0) return;
        var shouldBeGradient = _selectedModules[0].Stroke.Type != "LinearGradient";

        foreach (var module in _selectedModules)
        {
            if (!shouldBeGradient)
            {
                module.Stroke.Type = "Solid";
            }
            else
            {
                module.Stroke.Type = "LinearGradient";
                if (module.Stroke.Stops == null || module.Stroke.Stops.Count < 2)
                {
                    module.Stroke.StartPoint = "0,0";
                    module.Stroke.EndPoint = "1,1";
                    module.Stroke.Stops = new List<GradientStopData>
                    {
                        new() { Position = 0, Color = "#FFFF0000" },
                        new() { Position = 1, Color = "#FF0000FF" }
                    };
                }
            }
            RefreshModuleCanvas(module);
        }
        RefreshCanvasZOrder();
        SaveState("OnStrokeSwitchFill");
    }

    private void OnStrokeThicknessValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        // Setting the control while the toolbar loads from the selection must not write back into
        // the modules or start a save.
        if (_isUpdatingToolbarFromSelection) return;
        if (e.NewValue.HasValue && _selectedModules.Count > 0)
        {
            var value = (double)e.NewValue.Value;
            foreach (var module in _selectedModules)
            {
                // Maximum = Halbe der kleineren Kantenlänge: bei Ellipse/Oval = Radius (verhindert,
                // dass der Runde-Linie-Stroke-Cap aus der Form ausbricht).
                var maxThickness = Math.Min(module.Bounds.Width, module.Bounds.Height) / 2.0;
                // Each module is clamped on its own, so one input value can give different
                // thicknesses. For example, value 40 on a 100×60 module gives min(40, 30) = 30.
                var newThickness = Math.Min(value, maxThickness);
                module.Stroke.StrokeThickness = newThickness;
                RefreshModuleCanvas(module);
            }
            RefreshCanvasZOrder();

            // Each change disposes the pending timer and starts a new one, so a run of edits saves
            // one undo state 500 ms after the last change.
            _strokeThicknessDebounceTimer?.Stop();
            _strokeThicknessDebounceTimer?.Dispose();
            _strokeThicknessDebounceTimer = new System.Timers.Timer(500);
            _strokeThicknessDebounceTimer.AutoReset = false;
            _strokeThicknessDebounceTimer.Elapsed += (_, _) =>
            {
                // System.Timers.Timer raises Elapsed on a pool thread, so SaveState is posted to
                // the UI thread.
                Dispatcher.UIThread.Post(() => SaveState("StrokeThickness (debounce)"));
            };
            _strokeThicknessDebounceTimer.Start();
        }
    }

    private void OnStrokeThicknessPointerWheelChanged(object? sender, Avalonia.Input.PointerWheelEventArgs e)
    {
        if (_selectedModules.Count == 0) return;
        // The wheel limit is the smallest half-edge among non-text modules. It is 200 when the
        // selection has only text, ticker or clock modules.
        var maxThickness = _selectedModules.Where(m => m.Type is not ModuleType.Text and not ModuleType.Ticker and not ModuleType.Clock).Select(m => Math.Min(m.Bounds.Width, m.Bounds.Height) / 2.0).DefaultIfEmpty(200).Min();
        var cur = NudStrokeThickness.Value ?? 0;
        var step = e.Delta.Y > 0 ? 1 : -1;
        // Shift makes each wheel notch 10 instead of 1. For example, current 28, Shift and wheel
        // up with a 30 limit gives Clamp(38, 0, 30) = 30.
        if (e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Shift)) step *= 10;
        var next = Math.Clamp(cur + step, 0, (decimal)maxThickness);
        // Setting Value raises the ValueChanged handler above, which applies the thickness to the
        // modules and starts the debounce.
        NudStrokeThickness.Value = next;
        // Marking the event handled stops the wheel from also scrolling an enclosing container.
        e.Handled = true;
    }

    private void UpdateStrokeColorPreview(Color color)
    {
        StrokeColorPreview.BorderBrush = new SolidColorBrush(color);
    }

    private void OnToggleSnapping(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _snappingEnabled = !_snappingEnabled;
        UpdateSnappingButton();
    }

    // Shift invertiert das Toolbar-Toggle zur Laufzeit.
    private bool IsSnappingActive()
    {
        // XOR: toggle on and Shift held gives false, toggle off and Shift held gives true.
        return _snappingEnabled ^ _shiftHeldForSnap;
    }

    private void UpdateSnappingButton()
    {
        BtnSnapping.Background = IsSnappingActive()
            ? new SolidColorBrush(Color.Parse("#FF6B6D7D"))
            : new SolidColorBrush(Color.Parse("#FF313244"));
    }

    private void OnToggleSafeArea(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _showSafeArea = !_showSafeArea;
        UpdateSafeAreaButton();
        DrawSafeArea();
    }

    private void UpdateSafeAreaButton()
    {
        BtnSafeArea.Background = _showSafeArea
            ? new SolidColorBrush(Color.Parse("#FF6B6D7D"))
            : new SolidColorBrush(Color.Parse("#FF313244"));
    }

    // Draws broadcast safe area overlay, centered on canvas:
    // - Action-Safe: 93% (outer, durchgezogen)
    // - Title-Safe:  90% (inner, gestrichelt)
    private void DrawSafeArea()
    {
        // Old rectangles are always removed first, so toggling off or redrawing after a size
        // change leaves no stale overlay.
        ClearSafeArea();
        if (!_showSafeArea) return;

        double canvasW = CanvasWidth;
        double canvasH = CanvasHeight;
        // A canvas with zero or negative size draws nothing.
        if (canvasW <= 0 || canvasH <= 0) return;

        // Center-Anker; Action-Safe und Title-Safe sind konzentrische
        // 93% / 90% Skalierungen, jeweils mit gleichem Offset, damit beide innerhalb des Canvas bleiben.
        AddSafeRect(canvasW, canvasH, scale: 0.93, color: Color.Parse("#FFFF0000"), isDashed: false);
        AddSafeRect(canvasW, canvasH, scale: 0.90, color: Color.Parse("#FFF9E2AF"), isDashed: true);
    }

    private void AddSafeRect(double canvasW, double canvasH, double scale, Color color, bool isDashed)
    {
        // For example, a 1920×1080 canvas at scale 0.93 gives a 1785.6×1004.4 rectangle at offset
        // (67.2, 37.8).
        double w = canvasW * scale;
        double h = canvasH * scale;
        double offsetX = (canvasW - w) / 2.0;
        double offsetY = (canvasH - h) / 2.0;

        // No fill and no hit testing, so the overlay never captures clicks meant for modules.
        // ZIndex 9500 keeps it above ordinary content.
        var rect = new Rectangle
        {
            Width = w,
            Height = h,
            Stroke = new SolidColorBrush(color),
            StrokeThickness = 2,
            Fill = null,
            IsHitTestVisible = false,
            ZIndex = 9500
        };
        if (isDashed)
            rect.StrokeDashArray = new AvaloniaList<double> { 6, 4 };

        Canvas.SetLeft(rect, offsetX);
        Canvas.SetTop(rect, offsetY);
        EditorCanvas.Children.Add(rect);
        // Tracked in _safeAreaLines so ClearSafeArea can remove exactly these rectangles later.
        _safeAreaLines.Add(rect);
    }

    private void ClearSafeArea()
    {
        foreach (var line in _safeAreaLines)
            EditorCanvas.Children.Remove(line);
        _safeAreaLines.Clear();
    }

    /// <summary>
    /// Returns safe area snap lines (X and Y) for the current canvas size.
    /// The lines match the edges of the centered action-safe (93%) and title-safe (90%) rectangles.
    /// </summary>
    private (double[] snapXs, double[] snapYs) GetSafeAreaSnapLines()
    {
        // With the overlay hidden, no safe area snap lines are offered.
        if (!_showSafeArea)
            return (Array.Empty<double>(), Array.Empty<double>());

        double canvasW = CanvasWidth;
        double canvasH = CanvasHeight;
        // safeOffset is 0.05 (title-safe) and safeMargin is 0.035 (action-safe). The same margins
        // are used as in AddSafeRect.
        const double safeOffset = (1.0 - 0.90) / 2.0;
        const double safeMargin = (1.0 - 0.93) / 2.0;

        // Ordered outer left, inner left, inner right, outer right. For a width of 1920 that is
        // 67.2, 96, 1824 and 1852.8.
        var snapXs = new double[]
        {
            canvasW * safeMargin,
            canvasW * safeOffset,
            canvasW * (1.0 - safeOffset),
            canvasW * (1.0 - safeMargin)
        };
        var snapYs = new double[]
        {
            canvasH * safeMargin,
            canvasH * safeOffset,
            canvasH * (1.0 - safeOffset),
            canvasH * (1.0 - safeMargin)
        };

        return (snapXs, snapYs);
    }

    private void OnToggleCornerRadiusLink(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _isCornerRadiusLinked = !_isCornerRadiusLinked;
        UpdateCornerRadiusLinkButton();
    }

    private void UpdateCornerRadiusLinkButton()
    {
        BtnCornerRadiusLinkIcon.Stroke = _isCornerRadiusLinked
            ? new SolidColorBrush(Color.Parse("#FFCDD6F4"))
            : new SolidColorBrush(Color.Parse("#FF6C7086"));
    }

    // Maximale Radius = Halbe der kleinsten Kantenlänge über die Auswahl.
    private double GetCornerRadiusMaxForSelection()
    {
        // Only rectangles have corner radii, so other modules do not limit the maximum. For
        // example, rectangles of 200×80 and 50×300 give min(40, 25) = 25. With no rectangle
        // selected the limit is 500.
        return _selectedModules
            .Where(m => m.Type == ModuleType.Rectangle)
            .Select(m => Math.Min(m.Bounds.Width, m.Bounds.Height) / 2.0)
            .DefaultIfEmpty(500)
            .Min();
    }

    private void HandleCornerRadiusWheel(NumericUpDown numericUpDown, Avalonia.Input.PointerWheelEventArgs e)
    {
        if (_selectedModules.Count == 0) return;
        var maxRadius = GetCornerRadiusMaxForSelection();

        var cur = numericUpDown.Value ?? 0;
        var step = e.Delta.Y > 0 ? 1 : -1;
        // Control gives steps of 10 and Shift gives 5. Control wins when both are held.
        if (e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control)) step *= 10;
        else if (e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Shift)) step *= 5;
        var next = Math.Clamp(cur + step, 0, (decimal)maxRadius);
        // Setting Value raises that control's ValueChanged, which goes through
        // HandleCornerRadiusChange.
        numericUpDown.Value = next;
        e.Handled = true;
    }

    private void OnCornerRadiusTLPointerWheelChanged(object? sender, Avalonia.Input.PointerWheelEventArgs e) =>
        HandleCornerRadiusWheel(NudCornerRadiusTL, e);

    private void OnCornerRadiusTRPointerWheelChanged(object? sender, Avalonia.Input.PointerWheelEventArgs e) =>
        HandleCornerRadiusWheel(NudCornerRadiusTR, e);

    private void OnCornerRadiusBLPointerWheelChanged(object? sender, Avalonia.Input.PointerWheelEventArgs e) =>
        HandleCornerRadiusWheel(NudCornerRadiusBL, e);

    private void OnCornerRadiusBRPointerWheelChanged(object? sender, Avalonia.Input.PointerWheelEventArgs e) =>
        HandleCornerRadiusWheel(NudCornerRadiusBR, e);

    private void HandleCornerRadiusChange(string corner, decimal? newValue)
    {
        if (_isUpdatingToolbarFromSelection) return;
        if (_selectedModules.Count == 0) return;
        var value = newValue ?? 0;

        // In linked mode, setting the other three controls raises their ValueChanged and calls
        // this method again for each corner. The flag stops those nested calls from syncing again,
        // while each still applies its own corner.
        if (_isCornerRadiusLinked && !_isSyncingCornerRadius)
        {
            _isSyncingCornerRadius = true;
            try
            {
                if (corner != "TL") NudCornerRadiusTL.Value = value;
                if (corner != "TR") NudCornerRadiusTR.Value = value;
                if (corner != "BL") NudCornerRadiusBL.Value = value;
                if (corner != "BR") NudCornerRadiusBR.Value = value;
            }
            finally
            {
                // Reset in finally, so an exception while syncing cannot leave the link disabled
                // for good.
                _isSyncingCornerRadius = false;
            }
        }

        var rawRadius = (double)value;
        foreach (var module in _selectedModules)
        {
            if (module.Type != ModuleType.Rectangle) continue;
            var maxRadius = Math.Min(module.Bounds.Width, module.Bounds.Height) / 2.0;
            // Clamped per rectangle to half its shorter edge. For example, 80 on a 120×60
            // rectangle gives 30.
            var newRadius = Math.Min(rawRadius, maxRadius);
            switch (corner)
            {
                case "TL": module.CornerRadiusTopLeft = newRadius; break;
                case "TR": module.CornerRadiusTopRight = newRadius; break;
                case "BL": module.CornerRadiusBottomLeft = newRadius; break;
                case "BR": module.CornerRadiusBottomRight = newRadius; break;
            }
            if (GetInnerShape(module) is Border innerBorder)
            {
                // Only the existing inner Border is updated, with no full rebuild. Avalonia's
                // CornerRadius takes top-left, top-right, bottom-right, bottom-left, so the bottom
                // corners are passed in that order.
                innerBorder.CornerRadius = new CornerRadius(
                    module.CornerRadiusTopLeft, module.CornerRadiusTopRight,
                    module.CornerRadiusBottomRight, module.CornerRadiusBottomLeft);
            }
        }

        _cornerRadiusDebounceTimer?.Stop();
        _cornerRadiusDebounceTimer?.Dispose();
        _cornerRadiusDebounceTimer = new System.Timers.Timer(500);
        _cornerRadiusDebounceTimer.AutoReset = false;
        _cornerRadiusDebounceTimer.Elapsed += (_, _) =>
        {
            Dispatcher.UIThread.Post(() => SaveState("CornerRadius (debounce)"));
        };
        _cornerRadiusDebounceTimer.Start();
    }

    private void OnCornerRadiusTLChanged(object? sender, NumericUpDownValueChangedEventArgs e) =>
        HandleCornerRadiusChange("TL", e.NewValue);

    private void OnCornerRadiusTRChanged(object? sender, NumericUpDownValueChangedEventArgs e) =>
        HandleCornerRadiusChange("TR", e.NewValue);

    private void OnCornerRadiusBLChanged(object? sender, NumericUpDownValueChangedEventArgs e) =>
        HandleCornerRadiusChange("BL", e.NewValue);

    private void OnCornerRadiusBRChanged(object? sender, NumericUpDownValueChangedEventArgs e) =>
        HandleCornerRadiusChange("BR", e.NewValue);

    private void HandleSkewChange(string axis, decimal? newValue)
    {
        if (_isUpdatingToolbarFromSelection) return;
        if (_selectedModules.Count == 0) return;
        // A cleared input counts as zero skew.
        var value = (double)(newValue ?? 0);
        foreach (var module in _selectedModules)
        {
            // Modules for which SupportsSkew is false are left unchanged.
            if (!SupportsSkew(module)) continue;
            if (axis == "X") module.SkewX = value;
            else module.SkewY = value;
            RefreshModuleEffects(module);
        }
        // These two calls run after every skew change, whether or not any module supported skew.
        UpdateAnimationButtonEnabled();
        DowngradeAnimToFadeIfTransformed();

        _skewDebounceTimer?.Stop();
        _skewDebounceTimer?.Dispose();
        _skewDebounceTimer = new System.Timers.Timer(500);
        _skewDebounceTimer.AutoReset = false;
        _skewDebounceTimer.Elapsed += (_, _) =>
        {
            Dispatcher.UIThread.Post(() => SaveState("Skew (debounce)"));
        };
        _skewDebounceTimer.Start();
    }

    private void OnSkewXChanged(object? sender, NumericUpDownValueChangedEventArgs e) =>
        HandleSkewChange("X", e.NewValue);

    private void OnSkewYChanged(object? sender, NumericUpDownValueChangedEventArgs e) =>
        HandleSkewChange("Y", e.NewValue);
}
