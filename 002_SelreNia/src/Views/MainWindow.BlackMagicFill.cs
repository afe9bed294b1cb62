/*
 * Builds and feeds the Canvas that BM/NDI outputs draw from, and routes remote control commands
 * into the window's UI state. The shared canvas is created lazily by EnsureBmFillCanvas, resized
 * by BmSetCanvasSize, and receives slide images through BmShowSlide, which uses the opacity fades
 * from BmFadeAnim. MaybeDestroyBmFillCanvas tears it down once no output needs it, and every
 * method here checks _bmFillCanvas before acting. BakeOneShadow swaps a shadowed element for a
 * wrapper Canvas that holds a baked shadow image beneath it. The constructor wires toolbar
 * toggles, slideshow events and web-server callbacks, with the slideshow and web-server lambdas
 * marshalled onto the UI thread, and ExecuteControl dispatches lower-cased command names to
 * global, template-wide or per-module handlers that return an (ok, error) pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SelreNia.Models;
using SelreNia.Services;
using SelreNia.Views;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Immutable;
using Avalonia.Interactivity;

namespace SelreNia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Bakes a single drop shadow to a bitmap and replaces the element in-place
    /// (preserving its Avalonia parent in the Z-order).
    /// </summary>

    private void BakeOneShadow(Control el)
    {
        // Only bake elements that have a Panel parent (Canvas).
        if (el.Parent is not Panel parentPanel) return;

        // The shadow parameters come from the element's current effect; an element with no effect,
        // or with a different effect type, is left untouched.
        var src = el.Effect as DropShadowEffect;
        if (src == null) return;

        // Canvas.GetLeft returns NaN when the attached property was never set, so treating it as 0
        // keeps the wrapper at the origin instead of carrying NaN into its position.
        double canvasLeft = Canvas.GetLeft(el);
        if (double.IsNaN(canvasLeft)) canvasLeft = 0;
        double canvasTop = Canvas.GetTop(el);
        if (double.IsNaN(canvasTop)) canvasTop = 0;
        // Bounds is zero before the first layout pass, so DesiredSize is used instead; if both are
        // zero the method returns before the effect is cleared, and the element keeps its live
        // shadow.
        double w = el.Bounds.Width > 0 ? el.Bounds.Width : el.DesiredSize.Width;
        double h = el.Bounds.Height > 0 ? el.Bounds.Height : el.DesiredSize.Height;
        if (w <= 0 || h <= 0) return;

        // Remove effect before bake.
        el.Effect = null;
        Image? shadowImg = null;
        // If the baker throws, no shadow image is produced; the effect has already been cleared,
        // so the element is then wrapped and shown without a shadow.
        try
        {
            shadowImg = SelreNia.Services.ShadowBaker.Bake(el,
                w, h,
                src.BlurRadius, src.OffsetX, src.OffsetY,
                src.Opacity, src.Color);
        }
        catch { shadowImg = null; }

        // Preserve original index+tag, then build outer Canvas wrapper.
        object? savedTag = el.Tag;
        // The Z-index moves to the wrapper so the element's stacking against its siblings in the
        // parent stays the same.
        int save = el.ZIndex;
        // The slot is captured before removal so the wrapper can take the element's place in child
        // order.
        int origIdx = parentPanel.Children.IndexOf(el);

        parentPanel.Children.Remove(el);
        // The element's offsets are reset because it is now positioned inside the wrapper, which
        // takes over the original left and top.
        Canvas.SetLeft(el, 0); Canvas.SetTop(el, 0);
        el.Tag = null;  // metadata to wrapper (else IndexOf(Tag) breaks)

        // The wrapper is sized to the element but does not clip, so anything drawn past w×h, such
        // as a shadow spread by blur or offset, is not cut off.
        var wrapper = new Canvas
        {
            ClipToBounds = false,
            Tag = savedTag,
            ZIndex = save,
            Width = w,
            Height = h,
        };
        Canvas.SetLeft(wrapper, canvasLeft);
        Canvas.SetTop(wrapper, canvasTop);

        // Shadow below element
        if (shadowImg != null) wrapper.Children.Add(shadowImg);
        wrapper.Children.Add(el);

        // After the removal Count is one less, so the original index is at most Count and Insert
        // is valid. For example, with the element at index 2 of 3 children, Count becomes 2 and
        // Insert(2) puts the wrapper back in the same last slot.
        if (origIdx >= 0 && origIdx <= parentPanel.Children.Count)
            parentPanel.Children.Insert(origIdx, wrapper);
        else
            parentPanel.Children.Add(wrapper);
    }

    // ---- Shared BM+NDI fill canvas (self-contained slideshow pipeline) ----
    // Holds the active slide image + the BM/NDI clock duplicate. Created on
    // demand by EnsureBmFillCanvas (first BM/NDI output), reused thereafter,
    // and destroyed once neither BM nor NDI is active.

    private static Avalonia.Animation.Animation BmFadeAnim(double from, double to, int ms)
    {
        // FillMode.Forward holds the final opacity once the animation ends instead of snapping
        // back to the starting value.
        var anim = new Avalonia.Animation.Animation
        {
            Duration = TimeSpan.FromMilliseconds(ms),
            FillMode = Avalonia.Animation.FillMode.Forward
        };
        anim.Children.Add(new Avalonia.Animation.KeyFrame
        {
            Cue = new Avalonia.Animation.Cue(0),
            Setters = { new Avalonia.Styling.Setter(Avalonia.Visual.OpacityProperty, from) }
        });
        anim.Children.Add(new Avalonia.Animation.KeyFrame
        {
            Cue = new Avalonia.Animation.Cue(1),
            Setters = { new Avalonia.Styling.Setter(Avalonia.Visual.OpacityProperty, to) }
        });
        return anim;
    }

    /// <summary>
    /// Shows a slide in one of three ways: a pending key fade-in, a "Fade" transition from the
    /// previous slide, or an instant swap. _bmSlideImage always points at the newest image once the
    /// call returns.
    /// </summary>
    private void BmShowSlide(Avalonia.Media.Imaging.Bitmap bmp, string effect, int ms)
    {
        // Without a fill canvas the slide is simply dropped.
        if (_bmFillCanvas == null || bmp == null) return;
        // Each slide is a fresh Image sized to the canvas at creation time; Uniform keeps the
        // aspect ratio, so any letterbox area shows whatever lies beneath.
        var newImg = new Image
        {
            Source = bmp,
            Width = _bmFillCanvas.Width,
            Height = _bmFillCanvas.Height,
            Stretch = Stretch.Uniform,
            ZIndex = 9999,
        };
        Canvas.SetLeft(newImg, 0);
        Canvas.SetTop(newImg, 0);
        // Slides cover the clock, matching the main output-window slideshow.
        if (_bmSlideKeyFadeInPending)
        {
            // The flag is consumed here, so only one slide gets the key fade-in and later slides
            // take the normal paths.
            _bmSlideKeyFadeInPending = false;
            newImg.Opacity = 0;
            _bmFillCanvas.Children.Add(newImg);
            // _bmSlideImage switches at once, so a call made during the fade treats the new image
            // as the current slide.
            var oldImgK = _bmSlideImage; _bmSlideImage = newImg;
            // ContinueWith does not run on the UI thread, hence the Post. Opacity is pinned to 1,
            // and the old slide is removed only if it is still on a live canvas, since
            // BmClearSlide or MaybeDestroyBmFillCanvas may have run during the fade.
            BmFadeAnim(0, 1, SlideshowKeyFadeInDurationMs)
                .RunAsync(newImg)
                .ContinueWith(_ => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    newImg.Opacity = 1;
                    if (oldImgK != null && _bmFillCanvas != null && _bmFillCanvas.Children.Contains(oldImgK))
                        _bmFillCanvas.Children.Remove(oldImgK);
                }));
            return;
        }
        // The fade needs a previous slide to cover. With effect "Fade", ms = 500 and a slide
        // already shown, the new image fades in over 500 ms. With ms = 0, another effect name, or
        // no previous slide, it takes the instant branch.
        if (effect == "Fade" && ms > 0 && _bmSlideImage != null)
        {
            newImg.Opacity = 0;
            _bmFillCanvas.Children.Add(newImg);
            var oldImg = _bmSlideImage; _bmSlideImage = newImg;
            BmFadeAnim(0, 1, ms).RunAsync(newImg)
                .ContinueWith(_ => Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
                {
                    await Task.Delay(50);
                    if (oldImg != null && _bmFillCanvas != null && _bmFillCanvas.Children.Contains(oldImg))
                        _bmFillCanvas.Children.Remove(oldImg);
                    newImg.Opacity = 1;
                }));
        }
        else
        {
            // The new image is added before the old one is removed, so the canvas is not left
            // without a slide between the two calls.
            var oldImg = _bmSlideImage; _bmSlideImage = newImg;
            newImg.Opacity = 1;
            _bmFillCanvas.Children.Add(newImg);
            if (oldImg != null) _bmFillCanvas.Children.Remove(oldImg);
        }
    }

    /// <summary>Drop any slide image from the BM/NDI canvas (clock fill beneath).</summary>
    private void BmClearSlide()
    {
        // Both references are nulled after removal, so the next BmShowSlide has no previous slide
        // and swaps instantly unless a key fade-in is pending.
        if (_bmFillCanvas == null) return;
        if (_bmSlideImage != null)
        {
            _bmFillCanvas.Children.Remove(_bmSlideImage);
            _bmSlideImage = null;
        }
        if (_bmSlideFadeImage != null)
        {
            _bmFillCanvas.Children.Remove(_bmSlideFadeImage);
            _bmSlideFadeImage = null;
        }
    }

    /// <summary>
    /// Play the current layer's animations on the BM/NDI fill canvas
    /// (mirroring the output window).
    /// </summary>
    private void BmFillPlay(List<VisualElement> list, bool clockBg)
    {
        // Nothing plays while no fill canvas exists.
        if (_bmFillCanvas == null) return;
        // Bake shadows first so the played tree carries the prebaked bitmaps.
        BakeShadows(_bmFillCanvas);
        CompositionRenderer.PlayAnimations(_bmFillCanvas, list, clockBg);
    }

    /// <summary>Match the player's canvas dims to the output (resolution changes).</summary>
    private void BmSetCanvasSize(int w, int h)
    {
        // Slide images already on the canvas keep the size they were created with; only slides
        // added later pick up the new dimensions.
        if (_bmFillCanvas == null) return;
        _bmFillCanvas.Width = w;
        _bmFillCanvas.Height = h;
    }

    /// <summary>Create the shared fill canvas if missing (first BM/NDI output).</summary>
    private void EnsureBmFillCanvas()
    {
        // Repeated calls are no-ops while a canvas exists.
        if (_bmFillCanvas != null) return;
        // Math.Max guards against a zero or negative composition size; a width of 0 becomes 1, so
        // the canvas is at least 1×1.
        int fw = Math.Max(1, _compositionWidth), fh = Math.Max(1, _compositionHeight);
        _bmFillCanvas = new Canvas
        {
            Width = fw,
            Height = fh,
            ClipToBounds = true,
        };
        TextOptions.SetTextRenderingMode(_bmFillCanvas, TextRenderingMode.Antialias);
        BmFillHost.Children.Add(_bmFillCanvas);
        if (_multiMode)
        {
            // Multi mode: paint the active layer into the fill canvas.
            _multiPlayerWindow?.RefreshLayerOutput(false);
        }
        else
        {
            // Single mode: rebuild the output pipeline so slide content + any
            // clock target the fill canvas from the start.
            RefreshOutputWindow();
        }
    }

    /// <summary>Drop the shared fill canvas once neither BM nor NDI is active.</summary>
    private void MaybeDestroyBmFillCanvas()
    {
        // Either active output keeps the canvas and slide state in place. Only when both are off
        // are they dropped, and the next EnsureBmFillCanvas call builds a fresh canvas.
        if (_deckLink != null) return;            // HDMI still active
        if (_comb4kActive) return;                // combined 4K still active
        // The slide references are cleared even when the canvas is already null, so no stale image
        // outlives it.
        _bmSlideImage = null;
        _bmSlideFadeImage = null;
        if (_bmFillCanvas != null)
        {
            BmFillHost.Children.Remove(_bmFillCanvas);
            _bmFillCanvas = null;
        }
    }

    public MainWindow()
    {
        // Both key fades default to 1600 ms; BmShowSlide's key fade-in and the fade-outs in
        // PlaybackEnded read these values.
        SlideshowKeyFadeInDurationMs = 1600;
        SlideshowKeyFadeOutDurationMs = 1600;
        // The named controls used below exist only after InitializeComponent, so it must run
        // before any subscription.
        InitializeComponent(true); // this loads XAML into the partial class

        Opened += OnWindowOpened;
        Opened += (_, _) => RunBackgroundLicenseCheck();
        Closing += OnWindowClosing;
        ToggleExternalScreen.PropertyChanged += OnToggleExtScreen;
        ToggleExternalKey.PropertyChanged += OnToggleExtKey;
        ToggleWebPanel.PropertyChanged += OnToggleWebPanel;
        ToggleBlackMagic.PropertyChanged += OnToggleBlackMagic;
        NudBmKeyOffset.ValueChanged += OnBmKeyOffsetChanged;
        // Tunnel routing with handledEventsToo set lets the wheel handler see input first, even
        // when the control handles it; the other two offset boxes use the same pattern.
        NudBmKeyOffset.AddHandler(Avalonia.Input.InputElement.PointerWheelChangedEvent, OnBmKeyOffsetWheel, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        NudExtKeyOffset.ValueChanged += OnExtKeyOffsetChanged;
        NudExtKeyOffset.AddHandler(Avalonia.Input.InputElement.PointerWheelChangedEvent, OnExtKeyOffsetWheel, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        ToggleComb4k.PropertyChanged += OnToggleComb4k;
        CbMonitor.SelectionChanged += OnExtMonitorChanged;
        CbKeyMonitor.SelectionChanged += OnKeyMonitorChanged;
        // LostFocus fires even when the port text is unchanged, so leaving the box always restarts
        // the server.
        CbAdapter.SelectionChanged += (_, _) => RestartWebServer();
        TxtPort.LostFocus += (_, _) => RestartWebServer();
        TogglePreviewMode.PropertyChanged += OnTogglePreviewMode;
        TogglePreviewVisible.PropertyChanged += OnTogglePreviewVisible;
        Cb4kMonitor.SelectionChanged += OnComb4kMonitorChanged;
        Nud4kOffset.ValueChanged += OnComb4kOffsetChanged;
        Nud4kOffset.AddHandler(Avalonia.Input.InputElement.PointerWheelChangedEvent, OnComb4kOffsetWheel, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        _slideShow.SlideChanged += OnSlideChanged;
        // Post queues the text update onto the UI thread, because controls can only be touched
        // there.
        _slideShow.StatusChanged += s =>
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                TxtSlidesStatus.Text = s;
            });
        };
        // A deliberate stop (_slideStopInProgress) clears the output and BM slides instantly and
        // skips the key-window fade; a natural end fades them over SlideshowKeyFadeOutDurationMs.
        // Web clients always get a 1000 ms fade.
        _slideShow.PlaybackEnded += () =>
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                BtnSlidePlay.Content = "Play slideshow";
                BtnSlidePlay.Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF2D9F3F"));
                if (!_slideStopInProgress)
                    _outputWindow?.FadeOutSlideAsync(SlideshowKeyFadeOutDurationMs);
                else
                    _outputWindow?.ClearSlide();
                if (!_slideStopInProgress)
                    BmSlideKeyFadeOutAsync(SlideshowKeyFadeOutDurationMs);
                else
                    BmClearSlide();
                _webServer.ClearSlideWithFade(1000);
                _webServer.NotifyClients(false);
                _slideKeyFadeInPending = false;
                if (_keyWindow != null && !_slideStopInProgress)
                    _keyWindow.FadeWhiteAsync(false, SlideshowKeyFadeOutDurationMs);
            });
        };
        // The caller waits synchronously for the UI thread to read the values; an open settings
        // window's ResultItems and Loop take precedence over the stored _slideItems and
        // _slideLoop.
        _slideShow.RefreshSettings = () =>
        {
            return Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_slideSettingsWindow != null)
                    return (_slideSettingsWindow.ResultItems, _slideSettingsWindow.Loop);
                return (_slideItems, _slideLoop);
            }).GetAwaiter().GetResult();
        };

        // Tunnel routing delivers the press to OnExcelButtonPointerPressed before the button
        // itself processes it.
        BtnDataSource.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, OnExcelButtonPointerPressed,
            Avalonia.Interactivity.RoutingStrategies.Tunnel);
        Avalonia.Controls.ToolTip.SetTip(BtnDataSource, "Data Source (Ctrl+click: refresh)");

        // Canvas editor drag-and-drop handlers
        PreviewBorder.AddHandler(Avalonia.Input.DragDrop.DragOverEvent, OnPreviewDragOver,
            Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        PreviewBorder.AddHandler(Avalonia.Input.DragDrop.DropEvent, OnPreviewDrop,
            Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);

        // Subscribe to clock run-state changes
        SelreNia.Models.ClockElement.RunStateChanged += OnAnyClockRunStateChanged;

        // Invoke is synchronous, so the web server's caller waits until the snapshot is built on
        // the UI thread.
        _webServer.InspectProvider = () =>
            Avalonia.Threading.Dispatcher.UIThread.Invoke(() => BuildInspectSnapshot());
        _webServer.ScoreboardGroupNamesProvider = () =>
            Avalonia.Threading.Dispatcher.UIThread.Invoke(() => GetScoreboardGroupNames());
        // The handler returns a Task that completes with ExecuteControl's (ok, error) result once
        // the UI thread has run it.
        _webServer.ControlHandler = (template, module, prop, val) =>
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
                () => ExecuteControl(template, module, prop, val)).GetTask();
    }

    /// <summary>
    /// Checks run from broadest to narrowest: global commands, output toggles and scoreboard need
    /// no template; template-wide commands need a template; everything else needs a module as well.
    /// For example, prop "DataNext" with template "Show" becomes "datanext" and goes to
    /// ExecuteTemplateControl("Show", "datanext").
    /// </summary>
    private (bool ok, string? error) ExecuteControl(string template, string module,
                                                    string prop, string value)
    {
        // A null prop becomes "", which matches no command and falls through to the template
        // check.
        var p = (prop ?? "").ToLowerInvariant();
        // Template-agnostic commands (don't need module/template context).
        if (p == "alltemplatestop")   return ExecuteAllStop();
        if (p == "alltemplateoff")    return ExecuteAllOff();

        // Output/feature toggles.
        // No module lookup; just flip the toolbar checkbox UI.
        switch (p)
        {
            // Flipping IsChecked raises the PropertyChanged handlers subscribed in the
            // constructor, so a remote toggle follows the same path as a toolbar click.
            case "slidesshowtoggle":
                BtnSlidePlay_Click(this, new Avalonia.Interactivity.RoutedEventArgs());
                return (true, null);
            case "externalmonitortoggle":
                ToggleExternalScreen.IsChecked = !ToggleExternalScreen.IsChecked;
                return (true, null);
            case "externalkeytoggle":
                ToggleExternalKey.IsChecked = !ToggleExternalKey.IsChecked;
                return (true, null);
            case "webpaneltoggle":
                ToggleWebPanel.IsChecked = !ToggleWebPanel.IsChecked;
                return (true, null);
            case "bmtoggle":
                ToggleBlackMagic.IsChecked = !ToggleBlackMagic.IsChecked;
                return (true, null);
            case "combined4ktoggle":
                ToggleComb4k.IsChecked = !ToggleComb4k.IsChecked;
                return (true, null);
        }

        // Scoreboard — the group is carried in the value field.
        if (p == "scoreboard")
            return ExecuteGroupCommand(value ?? "");

        // All other commands require a template name.
        if (string.IsNullOrWhiteSpace(template))
            return (false, "missing template");

        // Template-wide on existing module — works in both single and multi mode.
        if (p == "datanext" || p == "dataprev" || p == "templatestart" || p == "templatestop" || p == "templatetoggle")
            return ExecuteTemplateControl(template, p);
        if (p == "datarow")
            return ExecuteDataRowControl(template, value ?? "");
        if (p == "datarefreshpause" || p == "datarefreshplay")
            return ExecuteDataRefreshControl(template, p == "datarefreshpause");

        // templateoff — no module param.
        //   single mode → TitleOffInstant; multi mode → resolved by template name.
        if (p == "templateoff")
            return ExecuteTemplateOff(template);

        if (string.IsNullOrWhiteSpace(module))
            return (false, "missing module");

        List<VisualElement> list;
        VisualElement? target;
        if (_multiMode && _multiPlayerWindow != null)
        {
            // Returns the containing list along with the module.
            var found = _multiPlayerWindow.FindModule(template, module);
            // A null element list signals lookup failure, and the error comes from the
            // multi-player window.
            if (found.elements == null) return (false, found.error);
            list = found.elements;
            target = found.el;
        }
        else
        {
            // Single mode — only the loaded main template (name matched case-insensitively).
            string currentName = string.IsNullOrEmpty(_main.Name) ? "(main)" : _main.Name;
            // An unnamed main template answers to "(main)" in any letter case, for example
            // "(MAIN)".
            if (!string.Equals(template, currentName, StringComparison.OrdinalIgnoreCase))
                return (false, $"template '{template}' not active");
            // Module names are matched case-sensitively, unlike template names.
            target = _main.Elements.FirstOrDefault(e =>
                string.Equals(e.Name, module, StringComparison.Ordinal));
            if (target == null) return (false, $"module '{module}' not found");
            list = _main.Elements;
        }
        // This also covers the multi-mode path, where a list can come back with no matching
        // element.
        if (target == null) return (false, $"module '{module}' not found");
        // The original prop, not the lower-cased copy, is passed on, so ControlCommands does its
        // own matching.
        var res = ControlCommands.Execute(target, prop ?? "", value ?? "");
        if (!res.Ok) return (false, res.Error);
        // The containing list is passed along so the effect can act on the module's siblings.
        ApplyControlEffect(res.Effect, target, list);
        return (true, null);
    }

    /// <summary>Toggle data source auto-refresh for a template (remote control).</summary>
    private (bool ok, string? error) ExecuteDataRefreshControl(string template, bool pause)
    {
        // Multi mode resolves the template by name itself; single mode only accepts the loaded
        // main template.
        if (_multiMode && _multiPlayerWindow != null)
            return _multiPlayerWindow.SetDataRefreshPaused(template, pause);

        string currentName = string.IsNullOrEmpty(_main.Name) ? "(main)" : _main.Name;
        if (!string.Equals(template, currentName, StringComparison.OrdinalIgnoreCase))
            return (false, $"template '{template}' not active");
        if (_main.DataSource == null)
            return (false, "no data source loaded");
        // Settings are saved only when SetRefreshPaused returns true.
        if (_main.SetRefreshPaused(pause))
            GatherSettings().Save();
        return (true, null);
    }

    /// <summary>Execute all stop on currently active template (single or multi mode).</summary>
    private (bool ok, string? error) ExecuteAllStop()
    {
        if (_multiMode && _multiPlayerWindow != null)
            return _multiPlayerWindow.AllStop();

        // The command is refused while a title animation runs; with nothing shown it succeeds
        // without doing anything.
        if (_titleAnimating) return (false, "animation in progress");
        if (_showElements)
        {
            TitleOut();
            LockTitleDuringAnimation(false);
        }
        return (true, null);
    }

    /// <summary>Execute all off on currently active template (single or multi mode).</summary>
    private (bool ok, string? error) ExecuteAllOff()
    {
        // In multi mode the command always reports success, whatever AllOff did.
        if (_multiMode && _multiPlayerWindow != null)
        {
            _multiPlayerWindow.AllOff();
            return (true, null);
        }
        // Succeeds even when nothing is shown, so repeated all-off commands are harmless.
        if (_showElements)
            TitleOffInstant();
        return (true, null);
    }

    /// <summary>Immediately turn off the currently active template.</summary>
    private (bool ok, string? error) ExecuteTemplateOff(string template)
    {
        if (_multiMode && _multiPlayerWindow != null)
            return _multiPlayerWindow.SetOff(template);

        // Uses the same "(main)" fallback and case-insensitive name check as the other single-mode
        // handlers.
        string currentName = string.IsNullOrEmpty(_main.Name) ? "(main)" : _main.Name;
        if (!string.Equals(template, currentName, StringComparison.OrdinalIgnoreCase))
            return (false, $"template '{template}' not active");
        if (_showElements)
            TitleOffInstant();
        return (true, null);
    }
}
