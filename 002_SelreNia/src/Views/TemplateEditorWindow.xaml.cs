/*
 * Sets up the template editor window and manages how its canvas is zoomed and panned. The
 * constructor seeds a blank template with one group, selects the Select tool, starts table
 * auto-refresh, and records the blank state as both the undo baseline and the saved fingerprint.
 * Zoom has four levels held in _canvasZoomLevel: level 0 lets a Viewbox fit the canvas, while
 * levels 1 to 3 give the canvas a fixed scaled size and position it with a translate offset. That
 * offset is first centred on the selection, then shifted by middle-button or Alt+left dragging.
 * Two static helpers turn a chart module's properties into a render spec and a data-source config.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SelreNia.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace SelreNia.Views;

public partial class TemplateEditorWindow : Window
{
    // Chart settings window and the module it edits
    private ChartSettingsWindow? _chartSettingsWindow;
    private ModuleItem? _chartSettingsModule;
    private ContextMenu? _chartContextMenu;

    private readonly Dictionary<ModuleItem, DateTime> _chartNextRefresh = new();
    private readonly Dictionary<ModuleItem, string> _chartSourceStamps = new();

    private readonly Dictionary<string, Avalonia.Media.Imaging.Bitmap> _sessionImages = new();
    private readonly Dictionary<Avalonia.Media.Imaging.Bitmap, byte[]> _imageBytes = new();

    private ContextMenu? _tableContextMenu;

    private DispatcherTimer? _tableRefreshTimer;
    private bool _tableRefreshBusy;
    private readonly Dictionary<ModuleItem, DateTime> _tableNextRefresh = new();
    private readonly Dictionary<ModuleItem, string> _tableSourceStamps = new();

    private ObservableCollection<GroupItem> _groups = new();
    private ModuleType _currentTool;
    private bool _isDrawing;
    private Point _drawStart;
    private Rectangle? _selectionRect;
    private bool _isRubberBand;
    private bool _isDragging;
    private bool _hasDragStarted;
    private bool _ctrlDuplicateCreated;
    private ModuleItem? _pendingSelectCollapse;
    private Point _dragStart;
    private Dictionary<ModuleItem, Point> _dragStartPositions = new();
    private bool? _dragAxisLocked;
    private int _groupCounter;
    private GroupItem? _selectedGroup;
    private readonly List<GroupItem> _selectedGroups = new();
    private List<ModuleItem> _selectedModules = new();
    private ModuleItem? _lastSelectedModule;
    /// <summary>
    /// Undo and redo history is kept as stacks of byte-array snapshots rather than as individual
    /// edit operations.
    /// </summary>
    private Stack<byte[]> _undoStack = new();
    private Stack<byte[]> _redoStack = new();
    private bool _isRenaming;
    private string? _currentFilePath;
    /// <summary>
    /// Compared with StateFingerprint() to tell whether there are unsaved changes; the constructor
    /// sets it to the blank state's fingerprint.
    /// </summary>
    private string? _lastSavedFingerprint;

    private TextBoxSettingsWindow? _textBoxSettingsWindow;
    private TickerSettingsWindow? _tickerSettingsWindow;
    private ModuleItem? _tickerSettingsModule;
    private TableSettingsWindow? _tableSettingsWindow;
    private ModuleItem? _tableSettingsModule;
    private ClockTimerSettingsWindow? _clockSettingsWindow;
    private ModuleItem? _clockSettingsModule;

    private ModuleItem? _draggedModule;
    private GroupItem? _draggedGroup;
    private Border? _draggedBorder;
    private Border? _dragHighlightedBorder;
    private IBrush? _dragHighlightedOriginalBackground;
    private int _dragInsertIndex;
    private Point _listDragStartPoint;
    private bool _isListDragging;

    private bool _isEditingText;
    private ModuleItem? _editingModule;
    private TextBox? _editingTextBox;
    private Action? _finishEditingAction;

    private bool _isResizing;
    private string? _resizeHandle;
    private Point _resizeStart;
    private Rect _resizeStartBounds;
    private ModuleItem? _resizingModule;
    private bool _isLoadingImage;

    private System.Timers.Timer? _fontSizeDebounceTimer;
    private int _pendingFontSize;
    private System.Timers.Timer? _strokeThicknessDebounceTimer;
    private System.Timers.Timer? _cornerRadiusDebounceTimer;
    private DispatcherTimer? _arrowMoveDebounceTimer;
    private bool _isUpdatingToolbarFromSelection;
    private bool _shiftHeldForSnap;

    private List<ModuleItem> _copiedModules = new();
    private GroupItem? _copiedGroup;
    private Dictionary<string, List<ModuleItem>> _copiedTableChildren = new();

    /// <summary>
    /// 0 = Fit, 1 = 100%, 2 = 200%, 3 = 400%; every setter keeps it within 0 to 3.
    /// </summary>
    private int _canvasZoomLevel;
    private bool _isCanvasPanning;
    private Point _canvasPanStart;
    /// <summary>
    /// Translate offset of CanvasBorder in pixels; it is only applied when the zoom level is above
    /// 0 and is reset to 0 at Fit.
    /// </summary>
    private double _canvasOffsetX;
    private double _canvasOffsetY;

    private AnimationSettingsDialog? _animWindow;
    private object? _animCurrentTarget;
    private bool _animIsGroupMode;

    private bool _snappingEnabled;
    private readonly List<Line> _snapGuides = new();
    private bool _showSafeArea;
    private readonly List<Shape> _safeAreaLines = new();
    private bool _closingHandled;
    private bool _isCornerRadiusLinked;
    private bool _isSyncingCornerRadius;
    private System.Timers.Timer? _skewDebounceTimer;
    private System.Timers.Timer? _rotationDebounceTimer;
    private System.Timers.Timer? _shadowDebounceTimer;

    public TemplateEditorWindow()
    {
        InitializeComponent();

        // A blank editor holds one group, like a new template, and starts on the Select tool.
        _groupCounter = 1;
        _groups.Add(new GroupItem { Name = "Group1" });
        OnSelectTool(null, null!);

        InitializeFontFamilyComboBox();
        InitializeFontSizeNumericUpDown();
        StartTableAutoRefresh();

        // The blank state is the undo baseline and counts as saved, so closing it at once does
        // not prompt.
        SaveState("TemplateEditorWindow");
        _lastSavedFingerprint = StateFingerprint();

        UpdateCopyPasteButtons();
        UpdateSnappingButton();
        UpdateSafeAreaButton();
        UpdateCornerRadiusLinkButton();
        UpdateToolbarForSelection();
        UpdateTemplateTitle(null);
        RefreshGroupList();
    }

    // ===== Canvas zoom (Fit, 100%, 200%, 400%) and panning =====

    private void OnToggleCanvasZoom(object? sender, RoutedEventArgs e)
    {
        // Cycles through the levels 0, 1, 2, 3 and back to 0.
        _canvasZoomLevel = (_canvasZoomLevel + 1) % 4;
        ApplyCanvasZoom();
    }

    private void SetCanvasZoom(int level)
    {
        // Clamps out-of-range requests to Fit or 400% instead of rejecting them.
        _canvasZoomLevel = Math.Clamp(level, 0, 3);
        ApplyCanvasZoom();
    }

    private void OnCanvasWheelZoom(object? sender, PointerWheelEventArgs e)
    {
        // Only Ctrl+wheel zooms; any other wheel event returns without being marked handled, so
        // other handlers still receive it.
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;

        // Each wheel event moves one level whatever the delta size; at level 3, scrolling up
        // clamps back to 3 and nothing is reapplied.
        int level = Math.Clamp(_canvasZoomLevel + (e.Delta.Y > 0 ? 1 : -1), 0, 3);
        if (level != _canvasZoomLevel)
            SetCanvasZoom(level);
        // Marked handled even when already at a limit, so Ctrl+wheel is consumed here.
        e.Handled = true;
    }

    private void ApplyCanvasZoom()
    {
        // Clears every transform first, so switching to Fit leaves no stale translate; the scaled
        // levels reapply their own translate below.
        CanvasBorder.RenderTransform = null;
        CanvasViewbox.RenderTransform = null;
        EditorCanvas.RenderTransform = null;

        double canvasWidth = EditorCanvas.Width;
        double canvasHeight = EditorCanvas.Height;

        if (_canvasZoomLevel == 0)
        {
            BtnCanvasZoom.Content = "Fit";
            CanvasViewbox.Stretch = Stretch.Uniform;
            // NaN restores automatic sizing, so the Uniform Viewbox scales the canvas to whatever
            // space is available.
            CanvasViewbox.Width = double.NaN;
            CanvasViewbox.Height = double.NaN;
            CanvasBorder.HorizontalAlignment = HorizontalAlignment.Center;
            CanvasBorder.VerticalAlignment = VerticalAlignment.Center;
            CanvasBorder.Width = double.NaN;
            CanvasBorder.Height = double.NaN;
            _canvasOffsetX = 0;
            _canvasOffsetY = 0;
        }
        else if (_canvasZoomLevel is >= 1 and <= 3)
        {
            BtnCanvasZoom.Content = _canvasZoomLevel switch
            {
                1 => "100%",
                2 => "200%",
                _ => "400%"
            };
            // Level 1 maps to scale 1, level 2 to 2 and level 3 to 4, matching the button labels.
            double scale = _canvasZoomLevel switch
            {
                2 => 2,
                3 => 4,
                _ => 1
            };

            CanvasViewbox.Stretch = Stretch.Fill;
            // With Fill and an explicit size of canvas × scale, a 1920×1080 canvas at 200% is laid
            // out at 3840×2160.
            CanvasViewbox.Width = canvasWidth * scale;
            CanvasViewbox.Height = canvasHeight * scale;
            // Top-left alignment makes the translate offset measure from the outer border's
            // top-left corner, which is what the centring math below assumes.
            CanvasBorder.HorizontalAlignment = HorizontalAlignment.Left;
            CanvasBorder.VerticalAlignment = VerticalAlignment.Top;
            CanvasBorder.Width = canvasWidth * scale;
            CanvasBorder.Height = canvasHeight * scale;

            double viewWidth = CanvasOuterBorder.Bounds.Width;
            double viewHeight = CanvasOuterBorder.Bounds.Height;
            // Bounds can still be zero before the first layout pass; 800×450 then stands in for
            // the viewport size.
            if (viewWidth <= 0) viewWidth = 800;
            if (viewHeight <= 0) viewHeight = 450;

            // Centre the view on the selection, or on the canvas when nothing is selected
            double centerX, centerY;
            if (_selectedModules.Count > 0)
            {
                // Starts from the first selected module's bounds and grows the rectangle to cover
                // every other selected module.
                Rect union = _selectedModules[0].Bounds;
                foreach (var m in _selectedModules.Skip(1))
                    union = union.Union(m.Bounds);
                centerX = union.X + union.Width / 2;
                centerY = union.Y + union.Height / 2;
            }
            else
            {
                centerX = canvasWidth / 2;
                centerY = canvasHeight / 2;
            }

            // Moves the chosen centre to the middle of the view; for example, a view 800 wide,
            // centreX 960 and scale 2 give 400 − 1920 = −1520.
            _canvasOffsetX = viewWidth / 2 - centerX * scale;
            _canvasOffsetY = viewHeight / 2 - centerY * scale;
            UpdateCanvasTransform();
        }

        // Clock text shadows are reapplied after every zoom change, including the change back to
        // Fit.
        RefreshClockShadowsForZoom();
    }

    private void RefreshClockShadowsForZoom()
    {
        // Walks every module in every group, but only Clock modules that already have a canvas
        // element are updated.
        foreach (var group in _groups)
        {
            foreach (var m in group.Modules)
            {
                if (m.Type != ModuleType.Clock) continue;
                var element = m.CanvasElement;
                if (element != null)
                    ApplyTextShadowToCanvasElement(element, m);
            }
        }
    }

    private void UpdateCanvasTransform()
    {
        // At Fit no translate is set, and ApplyCanvasZoom has already cleared any earlier one.
        if (_canvasZoomLevel > 0)
            CanvasBorder.RenderTransform = new TranslateTransform(_canvasOffsetX, _canvasOffsetY);
    }

    private void OnCanvasBorderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Panning only makes sense when the canvas is larger than the view, so it is ignored at
        // Fit.
        if (_canvasZoomLevel == 0) return;

        var props = e.GetCurrentPoint(CanvasOuterBorder).Properties;
        // Either the middle button or Alt+left button starts a pan; other presses pass through to
        // the canvas handlers.
        if (props.IsMiddleButtonPressed || (props.IsLeftButtonPressed && e.KeyModifiers.HasFlag(KeyModifiers.Alt)))
        {
            _isCanvasPanning = true;
            // The start point is taken relative to the window, which the canvas translate does not
            // move, so the deltas stay stable while panning.
            _canvasPanStart = e.GetPosition(this);
            e.Handled = true;
        }
    }

    private void OnCanvasBorderPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isCanvasPanning) return;

        var pos = e.GetPosition(this);
        double dx = pos.X - _canvasPanStart.X;
        double dy = pos.Y - _canvasPanStart.Y;
        // Offsets grow by the movement since the last event, and the start point is then reset;
        // dragging 10 px right adds 10 to _canvasOffsetX.
        _canvasOffsetX += dx;
        _canvasOffsetY += dy;
        _canvasPanStart = pos;
        UpdateCanvasTransform();
    }

    private void OnCanvasBorderPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Any release ends panning, even one that did not start a pan.
        _isCanvasPanning = false;
    }

    /// <summary>
    /// Chart size comes from the module's bounds, and the series are parsed from the module's text
    /// data by ChartSpec.FromTextList. The legend flag reuses ChartHeaderRow, the same flag that
    /// marks the source's first row as a header.
    /// </summary>
    private static ChartSpec BuildChartSpec(ModuleItem m) => new()
    {
        Width = m.Bounds.Width,
        Height = m.Bounds.Height,
        Series = ChartSpec.FromTextList(m.ChartSeriesData),
        SeriesNames = m.ChartSeriesNames,
        SeriesColors = m.ChartSeriesColors,
        BackgroundColor = m.ChartBackgroundColor,
        LegendFontSize = m.ChartLegendFontSize,
        ShowLegend = m.ChartHeaderRow
    };

    private static DataSourceConfig ChartSourceConfig(ModuleItem m) => new()
    {
        Kind = m.ChartSourceKind,
        Location = (m.ChartSourceLocation ?? "").Trim().Trim('"'),
        FirstRowIsHeader = m.ChartHeaderRow,
        AutoRefresh = m.ChartAutoRefresh,
        RefreshSeconds = m.ChartRefreshSeconds,
        RefreshOnlyOnChange = m.ChartRefreshOnlyOnChange,
        RefreshPaused = m.ChartRefreshPaused
    };
}
