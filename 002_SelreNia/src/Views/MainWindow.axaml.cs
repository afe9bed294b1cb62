/*
 * MainWindow holds the state for several render outputs (fill, key, DeckLink, external and
 * combined 4K) and provides helpers that prepare drop-shadowed controls on a composition canvas.
 * BakeShadows lays the canvas out at its own size, then walks nested canvases to gather every
 * control that has a DropShadowEffect, except ticker and clock elements, and hands each one to
 * BakeOneShadow. Ticker and clock controls go through AddDynamicShadows instead. It inserts a
 * baked shadow control just before each qualifying element and returns the inserted pairs, so
 * RemoveDynamicShadows can take exactly those out again. Failures on a single control are
 * swallowed, so the remaining controls are still processed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SelreNia.Models;
using SelreNia.Services;
using SelreNia.Services.BlackMagic;

namespace SelreNia.Views;

public partial class MainWindow : Window
{
    int SlideshowKeyFadeInDurationMs;
    int SlideshowKeyFadeOutDurationMs;
    readonly TemplateInstance _main = new TemplateInstance();
    readonly WebPanelServer _webServer = new WebPanelServer();
    readonly SlideShowService _slideShow = new SlideShowService();
    List<SlideShowItem> _slideItems = new();
    bool _slideLoop;
    string _lastSlideListPath;
    DispatcherTimer _tickerFileWatchTimer;
    readonly Dictionary<int, DateTime> _tickerFileWriteTimes = new();
    DispatcherTimer _dataRefreshTimer;
    bool _dataRefreshBusy;
    private OutputWindow _outputWindow;
    KeyWindow _keyWindow;
    private DeckLinkOutputService _deckLink;
    DispatcherTimer _bmTimer;
    Canvas _bmFillCanvas;
    RenderTargetBitmap _bmFillRtb;
    RenderTargetBitmap _bmFillScaleRtb;
    byte[] _bmPixels;
    bool _bmStarting;
    int _bmAlphaMode;
    bool _bmKeyerActive;
    int _bmKeyOffset;
    byte[][] _bmHistory;
    int _bmHistoryHead;
    int _bmHistoryCount;
    byte[] _bmComposed;
    Image _bmSlideImage;
    Image _bmSlideFadeImage;
    bool _extFillStraight;
    DispatcherTimer _extStraightTimer;
    RenderTargetBitmap _extFillRtb;
    byte[] _extPixels;
    WriteableBitmap _extStraightWb;
    int _extKeyOffset;
    byte[][] _extFillRing;
    int _extFillRingHead;
    int _extFillRingCount;
    byte[][] _extKeyRing;
    int _extKeyRingHead;
    int _extKeyRingCount;
    byte[] _extKeyPixels;
    WriteableBitmap _extKeyWb;
    bool _comb4kActive;
    Combined4KWindow _comb4kWindow;
    DispatcherTimer _comb4kTimer;
    RenderTargetBitmap _comb4kFillRtb;
    RenderTargetBitmap _comb4kFillScaleRtb;
    byte[] _comb4kFillPixels;
    byte[] _comb4kKeyPixels;
    WriteableBitmap _comb4kWb;
    bool _comb4kClearPending;
    bool _comb4kQuadFixing;
    byte[][] _comb4kFillRing;
    int _comb4kFillHead;
    int _comb4kFillCount;
    byte[][] _comb4kKeyRing;
    int _comb4kKeyHead;
    int _comb4kKeyCount;
    bool _comb4kStraight;
    int _comb4kFillQuad;
    int _comb4kKeyQuad;
    int _comb4kOffset;
    /// <summary>
    /// Magenta background by default.
    /// </summary>
    private Color _backgroundColor = Color.FromRgb(255, 0, 255);
    private int _bgColorIndex = 3;
    private List<(string Name, string Ip)> _adapters = new();
    private readonly List<Border> _bgBorders = new();
    private ModulesWindow _modulesWindow;
    private SlideShowSettingsWindow _slideSettingsWindow;
    private TemplateEditorWindow _templateEditorWindow;
    ClockTimerSettingsWindow _clockSettingsWindow;
    bool _reloadingMonitors;
    bool _extKeyMonFixing;
    int _prevExtMon;
    int _prevKeyMon;
    string _appliedWebBinding;
    /// <summary>
    /// Initial and maximum count of 1, so only one holder can be inside at a time.
    /// </summary>
    readonly SemaphoreSlim _webRestartLock = new(1, 1);
    bool _titleAnimating;
    DispatcherTimer _titleAnimTimer;
    DateTime _titleAnimEndUtc;
    DispatcherTimer _pendingRenderTimer;
    bool _pendingRender;
    bool _pendingRenderImageCache;
    bool _pendingRenderFull;
    bool _pendingRenderLivePreview;
    bool _slideKeyFadeInPending;
    bool _bmSlideKeyFadeInPending;
    bool _extSlideFadeInPending;
    bool _slideStopInProgress;
    DateTime _slideTransitionEndUtc;
    private MultiTemplatePlayerWindow _multiPlayerWindow;
    private BasicScoreboardWindow _scoreboardWindow;
    bool _multiMode;
    bool _isShuttingDown;
    ClockTimerSettingsWindow _multiClockSettingsWindow;
    List<VisualElement> _livePreviewLastSrc;
    /// <summary>
    /// These members forward to _main, so reads and writes land on the TemplateInstance rather than
    /// on separate window state.
    /// </summary>
    ExcelReaderService _excelReader => _main.Excel;
    List<VisualElement> _elements => _main.Elements;
    CompositionModel _composition => _main.Composition;
    bool _showElements { get => _main.IsVisible; set => _main.IsVisible = value; }
    string _xmlContent { get => _main.XmlContent; set => _main.XmlContent = value; }
    string _xmlFilePath { get => _main.FilePath; set => _main.FilePath = value; }
    int _compositionWidth => _main.CompositionWidth;
    int _compositionHeight => _main.CompositionHeight;

    /// <summary>
    /// Redraws the fill canvas from the element list, then restores the two slide images if they
    /// are no longer among its children.
    /// </summary>
    private void BmFillRender(List<VisualElement> list, bool overlayImages, bool quad)
    {
        if (_bmFillCanvas == null) return;
        CompositionRenderer.Render(_bmFillCanvas, list, overlayImages, quad, false);
        // The Contains checks stop the same image being added twice. Appending at the end means
        // that, at equal ZIndex, the slide images draw over the rendered elements.
        if (_bmSlideImage != null && !_bmFillCanvas.Children.Contains(_bmSlideImage)) _bmFillCanvas.Children.Add(_bmSlideImage);
        if (_bmSlideFadeImage != null && !_bmFillCanvas.Children.Contains(_bmSlideFadeImage)) _bmFillCanvas.Children.Add(_bmSlideFadeImage);
    }

    private void BakeShadows(Canvas canvas)
    {
        if (canvas == null) return;

        double w = canvas.Width;
        double h = canvas.Height;
        // Width or Height is NaN when never set explicitly; without a real size there is nothing
        // to lay out or bake.
        if (double.IsNaN(w) || double.IsNaN(h) || w <= 0 || h <= 0) return;

        try
        {
            // Layout runs first so that child Bounds are valid before baking. If layout throws,
            // the whole canvas is skipped.
            canvas.Measure(new Size(w, h));
            canvas.Arrange(new Rect(0, 0, w, h));
        }
        catch
        {
            return;
        }

        var shadowTargets = new List<Avalonia.Controls.Control>();
        CollectShadowControls(canvas, shadowTargets);

        foreach (var ctrl in shadowTargets)
        {
            try
            {
                // A failure on one control is ignored so that the remaining shadows still get
                // baked.
                BakeOneShadow(ctrl);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Walks the panel tree depth-first, descending only into Canvas children, and returns controls
    /// with a DropShadowEffect.
    /// </summary>
    private static void CollectShadowControls(Avalonia.Controls.Panel panel, List<Avalonia.Controls.Control> results)
    {
        foreach (var child in panel.Children)
        {
            if (child is Avalonia.Controls.Control ctrl)
            {
                var c = ctrl;
                // Ticker and clock controls are left out here because CollectDynamicShadowControls
                // picks up exactly those.
                if (c.Effect is DropShadowEffect && !(c.Tag is TickerElement) && !(c.Tag is ClockElement))
                    results.Add(c);
            }
            if (child is Avalonia.Controls.Canvas inner)
            {
                CollectShadowControls(inner, results);
            }
        }
    }

    /// <summary>
    /// Inserts a separate baked shadow control for each qualifying ticker or clock control and
    /// returns (parent, shadow) pairs. Callers pass that list to RemoveDynamicShadows to undo the
    /// insertion.
    /// </summary>
    private List<(Avalonia.Controls.Panel parent, Avalonia.Controls.Control shadow)> AddDynamicShadows(Avalonia.Controls.Canvas canvas)
    {
        var added = new List<(Avalonia.Controls.Panel parent, Avalonia.Controls.Control shadow)>();
        if (canvas == null) return added;

        var candidates = new List<Avalonia.Controls.Control>();
        CollectDynamicShadowControls(canvas, candidates);

        foreach (var ctrl in candidates)
        {
            try
            {
                if (ctrl.Parent is not Avalonia.Controls.Panel parent) continue;
                if (!ctrl.IsEffectivelyVisible) continue;
                // Only controls whose Tag is a TextBlockElement continue. Zero blur together with
                // zero offsets means no visible shadow, so those are skipped.
                if (ctrl.Tag is not SelreNia.Models.TextBlockElement tbElem) continue;
                if (tbElem.ShadowBlurRadius <= 0 && tbElem.ShadowOffsetX == 0 && tbElem.ShadowOffsetY == 0) continue;

                // Size falls back from arranged Bounds to DesiredSize and then to the model size.
                // For example, a control that was never measured, with both values at 0, uses
                // tbElem.Width.
                double w = ctrl.Bounds.Width > 0 ? ctrl.Bounds.Width : (ctrl.DesiredSize.Width > 0 ? ctrl.DesiredSize.Width : tbElem.Width);
                double h = ctrl.Bounds.Height > 0 ? ctrl.Bounds.Height : (ctrl.DesiredSize.Height > 0 ? ctrl.DesiredSize.Height : tbElem.Height);
                if (w <= 0 || h <= 0) continue;

                var shadow = SelreNia.Services.ShadowBaker.Bake(
                    ctrl,
                    w,
                    h,
                    tbElem.ShadowBlurRadius,
                    tbElem.ShadowOffsetX,
                    tbElem.ShadowOffsetY,
                    0.5,
                    null);
                if (shadow == null) continue;

                // Canvas.GetLeft returns NaN when no position was set; such a control is treated
                // as sitting at 0.
                double left = Avalonia.Controls.Canvas.GetLeft(ctrl);
                if (double.IsNaN(left)) left = 0;
                double top = Avalonia.Controls.Canvas.GetTop(ctrl);
                if (double.IsNaN(top)) top = 0;
                // The shadow's own Canvas position, as returned by the baker, is treated as an
                // offset from the control. A control at 100 with a shadow at -4 places the shadow
                // at 96.
                Avalonia.Controls.Canvas.SetLeft(shadow, left + Avalonia.Controls.Canvas.GetLeft(shadow));
                Avalonia.Controls.Canvas.SetTop(shadow, top + Avalonia.Controls.Canvas.GetTop(shadow));
                // Sharing the ZIndex and being inserted just before the control keeps the shadow
                // directly beneath the control in drawing order.
                shadow.ZIndex = ctrl.ZIndex;

                int idx = parent.Children.IndexOf(ctrl);
                // If the control is no longer found in its parent, the shadow is appended at the
                // end instead.
                if (idx < 0) idx = parent.Children.Count;
                parent.Children.Insert(idx, shadow);

                added.Add((parent, shadow));
            }
            catch
            {
            }
        }

        return added;
    }

    /// <summary>
    /// Removes only the shadows recorded by AddDynamicShadows and leaves the original controls
    /// untouched.
    /// </summary>
    private static void RemoveDynamicShadows(List<(Avalonia.Controls.Panel parent, Avalonia.Controls.Control shadow)> added)
    {
        foreach (var (parent, shadow) in added)
        {
            parent.Children.Remove(shadow);
        }
    }

    private static void CollectDynamicShadowControls(Avalonia.Controls.Panel panel, List<Avalonia.Controls.Control> results)
    {
        foreach (var child in panel.Children)
        {
            if (child is Avalonia.Controls.Control ctrl)
            {
                var c = ctrl;
                // This filter is the complement of the one in CollectShadowControls: it keeps only
                // shadowed ticker and clock controls.
                if (c.Effect is DropShadowEffect)
                {
                    if (c.Tag is SelreNia.Models.TickerElement || c.Tag is SelreNia.Models.ClockElement)
                    {
                        results.Add(c);
                    }
                }
            }
            if (child is Avalonia.Controls.Canvas inner)
            {
                CollectDynamicShadowControls(inner, results);
            }
        }
    }
}
