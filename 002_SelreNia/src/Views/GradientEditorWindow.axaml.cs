/*
 * Edits a gradient brush: its type (linear or radial), the start and end points of a linear one
 * and its colour stops, shown as markers under a preview bar. Every edit is handed to onChanged as
 * a fresh BrushData so the caller can show it live. OK hands over the final brush and calls
 * onCommit; Cancel or closing the window hands the initial brush back if anything was sent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace SelreNia.Views;

public partial class GradientEditorWindow : Window
{
    // Width of the preview bar and the marker strip, as set in the axaml.
    private const double BarWidth = 390;

    private readonly List<GradientStopItem> _stops = new();
    private GradientStopItem? _selected;
    private BrushData _initial = new();
    private Action<BrushData>? _onChanged;
    private Action? _onCommit;
    private bool _loading;
    private bool _changed;
    private bool _committed;
    private bool _dragging;

    public GradientEditorWindow()
    {
        InitializeComponent();
        // Cancel and the title-bar close both end here: edits already shown are taken back.
        Closing += (_, _) =>
        {
            if (!_committed && _changed) _onChanged?.Invoke(TemplateEditorWindow.CloneBrushData(_initial));
        };
    }

    public void Initialize(BrushData initial, Action<BrushData> onChanged, Action onCommit)
    {
        _initial = TemplateEditorWindow.CloneBrushData(initial);
        _onChanged = onChanged;
        _onCommit = onCommit;

        _loading = true;
        RbRadial.IsChecked = initial.Type == "RadialGradient";
        RbLinear.IsChecked = initial.Type != "RadialGradient";
        // Missing points take the editor's default, top to bottom.
        var (sx, sy) = ParsePoint(initial.StartPoint, 0.5, 0);
        var (ex, ey) = ParsePoint(initial.EndPoint, 0.5, 1);
        NudStartX.Value = (decimal)sx;
        NudStartY.Value = (decimal)sy;
        NudEndX.Value = (decimal)ex;
        NudEndY.Value = (decimal)ey;
        // Fewer than two stops start from the same red-to-blue pair as the fill switch.
        var stops = initial.Stops is { Count: >= 2 }
            ? initial.Stops
            : new List<GradientStopData> { new() { Position = 0, Color = "#FFFF0000" }, new() { Position = 1, Color = "#FF0000FF" } };
        foreach (var s in stops)
            _stops.Add(new GradientStopItem { Position = Math.Clamp(s.Position, 0, 1), Color = Color.TryParse(s.Color, out var c) ? c : Colors.White });
        _loading = false;

        RebuildMarkers();
        Select(_stops[0]);
    }

    /// <summary>
    /// The brush as shown. Stops are written in position order, colours as #AARRGGBB and points as
    /// "x,y" in the invariant culture, the forms the template readers parse. A radial brush is
    /// drawn centred, so it gets no points.
    /// </summary>
    private BrushData CurrentBrush()
    {
        bool linear = RbRadial.IsChecked != true;
        return new BrushData
        {
            Type = linear ? "LinearGradient" : "RadialGradient",
            Color = _initial.Color,
            StartPoint = linear ? FormatPoint(NudStartX, NudStartY) : null,
            EndPoint = linear ? FormatPoint(NudEndX, NudEndY) : null,
            Stops = _stops.OrderBy(s => s.Position)
                .Select(s => new GradientStopData { Position = s.Position, Color = $"#{s.Color.A:X2}{s.Color.R:X2}{s.Color.G:X2}{s.Color.B:X2}" })
                .ToList(),
            StrokeThickness = _initial.StrokeThickness
        };
    }

    private void Changed()
    {
        if (_loading) return;
        _changed = true;
        Refresh();
        _onChanged?.Invoke(CurrentBrush());
    }

    private void Refresh()
    {
        bool linear = RbRadial.IsChecked != true;
        GradientBrush brush = linear
            ? new LinearGradientBrush
            {
                StartPoint = new RelativePoint((double)(NudStartX.Value ?? 0), (double)(NudStartY.Value ?? 0), RelativeUnit.Relative),
                EndPoint = new RelativePoint((double)(NudEndX.Value ?? 0), (double)(NudEndY.Value ?? 0), RelativeUnit.Relative)
            }
            : new RadialGradientBrush();
        foreach (var s in _stops.OrderBy(s => s.Position))
            brush.GradientStops.Add(new GradientStop(s.Color, s.Position));
        PreviewBar.Background = brush;

        foreach (var s in _stops)
        {
            s.Marker!.Background = new SolidColorBrush(s.Color);
            s.Marker.BorderBrush = s == _selected ? Brushes.White : new SolidColorBrush(Color.Parse("#FF585B70"));
            Canvas.SetLeft(s.Marker, s.Position * BarWidth - s.Marker.Width / 2);
        }
        PointsPanel.IsEnabled = linear;
        // A gradient keeps at least two stops.
        BtnRemoveStop.IsEnabled = _stops.Count > 2;
    }

    private void RebuildMarkers()
    {
        StopCanvas.Children.Clear();
        foreach (var s in _stops)
        {
            s.Marker ??= CreateMarker(s);
            StopCanvas.Children.Add(s.Marker);
        }
    }

    private Border CreateMarker(GradientStopItem stop)
    {
        var marker = new Border
        {
            Width = 12,
            Height = 20,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(2),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // Pressing selects the stop and starts a drag; the pointer is captured so the drag goes on
        // past the marker's edge.
        marker.PointerPressed += (_, e) =>
        {
            Select(stop);
            _dragging = true;
            e.Pointer.Capture(marker);
            e.Handled = true;
        };
        marker.PointerMoved += (_, e) =>
        {
            if (!_dragging || _selected != stop) return;
            stop.Position = Math.Round(Math.Clamp(e.GetPosition(StopCanvas).X / BarWidth, 0, 1), 3);
            _loading = true;
            NudStopPosition.Value = (decimal)stop.Position;
            _loading = false;
            Changed();
        };
        marker.PointerReleased += (_, e) =>
        {
            _dragging = false;
            e.Pointer.Capture(null);
        };
        marker.DoubleTapped += (_, _) => PickColor(stop);
        return marker;
    }

    private void Select(GradientStopItem stop)
    {
        _selected = stop;
        foreach (var s in _stops) s.IsSelected = s == stop;
        _loading = true;
        NudStopPosition.Value = (decimal)stop.Position;
        _loading = false;
        Refresh();
    }

    private void PickColor(GradientStopItem stop)
    {
        ColorPickerDialog.Show(this, stop.Color, color =>
        {
            stop.Color = color;
            Changed();
        });
    }

    private void OnTypeChanged(object? sender, RoutedEventArgs e) => Changed();

    private void OnPointChanged(object? sender, NumericUpDownValueChangedEventArgs e) => Changed();

    private void OnStopPositionChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (_loading || _selected == null) return;
        _selected.Position = (double)(NudStopPosition.Value ?? 0);
        Changed();
    }

    private void OnStopColor(object? sender, RoutedEventArgs e)
    {
        if (_selected != null) PickColor(_selected);
    }

    /// <summary>
    /// The new stop goes halfway between the selected stop and the next one (or the previous one
    /// when the selected stop is the last), in the selected stop's colour.
    /// </summary>
    private void OnAddStop(object? sender, RoutedEventArgs e)
    {
        var sel = _selected ?? _stops[0];
        var others = _stops.Where(s => s != sel).ToList();
        var next = others.Where(s => s.Position >= sel.Position).OrderBy(s => s.Position).FirstOrDefault()
            ?? others.OrderByDescending(s => s.Position).First();
        var stop = new GradientStopItem { Position = Math.Round((sel.Position + next.Position) / 2, 3), Color = sel.Color };
        _stops.Add(stop);
        RebuildMarkers();
        Select(stop);
        Changed();
    }

    private void OnRemoveStop(object? sender, RoutedEventArgs e)
    {
        if (_selected == null || _stops.Count <= 2) return;
        _stops.Remove(_selected);
        RebuildMarkers();
        Select(_stops[0]);
        Changed();
    }

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        _committed = true;
        _onChanged?.Invoke(CurrentBrush());
        _onCommit?.Invoke();
        Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private static (double X, double Y) ParsePoint(string? text, double defX, double defY)
    {
        var parts = (text ?? "").Split(',');
        if (parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var x)
            && double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var y))
            return (Math.Clamp(x, 0, 1), Math.Clamp(y, 0, 1));
        return (defX, defY);
    }

    private static string FormatPoint(NumericUpDown x, NumericUpDown y) =>
        string.Format(CultureInfo.InvariantCulture, "{0},{1}", (double)(x.Value ?? 0), (double)(y.Value ?? 0));
}
