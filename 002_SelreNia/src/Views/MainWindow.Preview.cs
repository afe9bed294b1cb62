/*
 * Handles the main window's preview and output side: it loads a built-in JSON template and pushes
 * its size and elements to the preview canvas, the output, key and Bm windows and the web server.
 * It also fills the monitor and adapter pickers and shows each screen's number briefly. It drives
 * a live capture loop for the external output. While capture is on, a 20 ms timer renders the
 * output canvas into a bitmap, derives a key matte, applies straight or composite fill, delays
 * fill or key through ring buffers and blits the frames into the output and key windows. The
 * combined 4K output starts and stops with its own timer the same way. Anything that changes the
 * output window, the external-screen toggle, the fill mode or the key offset must end in
 * UpdateExternalStraight so the timer state follows ExtCaptureActive.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SelreNia.Models;
using SelreNia.Services;

namespace SelreNia.Views;

public partial class MainWindow
{
    /// <summary>
    /// Stores the built-in template in _xmlContent with no file path and loads it through
    /// ParseAndLoad. The label shows "(built-in)" even when parsing fails, because ParseAndLoad
    /// reports errors itself instead of throwing.
    /// </summary>
    private void LoadDefaultXml()
    {
        _xmlFilePath = null;
        // Built-in template: a centred text block over a rectangle with a radial-gradient fill.
        _xmlContent = @"
{
  ""schemaVersion"": 1,
  ""meta"": {
    ""generator"": ""VUTitleEditor"",
    ""version"": ""1.0.0""
  },
  ""canvas"": {
    ""width"": 1920,
    ""height"": 1080
  },
  ""groups"": [
    {
      ""name"": ""Group1"",
      ""position"": {
        ""x"": 0,
        ""y"": 0
      },
      ""size"": {
        ""width"": 1920,
        ""height"": 1080
      },
      ""elements"": [

        {
          ""type"": ""textblock"",
          ""name"": ""TextBlock1"",
          ""position"": {
            ""x"": 464,
            ""y"": 367
          },
          ""size"": {
            ""width"": 993,
            ""height"": 329
          },
          ""Text"": ""sample-titles.example"",
          ""FontSize"": ""100"",
          ""TextAlign"": ""Center"",
          ""VerticalAlign"": ""Center"",
          ""AutoSize"": ""Shrink"",
          ""TextBlock.Fill"": {
            ""Brush"": {
              ""Color"": ""#FF000000"",
              ""Brush.Stops"": {
                ""GradientStop"": [
                  {
                    ""Color"": ""#FFF2F2F2""
                  },
                  {
                    ""Position"": ""1""
                  }
                ]
              }
            }
          },
          ""TextBlock.Stroke"": {
            ""Brush"": {
              ""Color"": ""#FFFFFFFF""
            }
          }
        },
        {
          ""type"": ""rectangle"",
          ""name"": ""Rectangle1"",
          ""position"": {
            ""x"": 459,
            ""y"": 169.5
          },
          ""size"": {
            ""width"": 1001.75,
            ""height"": 741
          },
          ""Rectangle.Fill"": {
            ""Brush"": {
              ""Type"": ""RadialGradient"",
              ""Color"": ""#FF40B0FF"",
              ""EndPoint"": ""1,0"",
              ""Brush.Stops"": {
                ""GradientStop"": [
                  {
                    ""Color"": ""#FF00FFFF""
                  },
                  {
                    ""Position"": ""1"",
                    ""Color"": ""#0000FFFF""
                  }
                ]
              }
            }
          },
          ""Rectangle.Stroke"": {
            ""Brush"": {
              ""Color"": ""#FFFFFFFF""
            }
          }
        }
      ]
    }
  ]
}
";
        ParseAndLoad(_xmlContent);
        TxtXmlFile.Text = "(built-in)";
    }

    /// <summary>
    /// The composition size and _elements are read only after LoadTemplateFromJson returns, then
    /// copied to every consumer. Any exception in the sequence is shown as "Template error: …" and
    /// the remaining steps are skipped, so a failure partway through can leave some outputs updated
    /// and others not.
    /// </summary>
    private void ParseAndLoad(string json)
    {
        try
        {
            _main.LoadTemplateFromJson(json);
            PreviewCanvas.Width = _compositionWidth;
            PreviewCanvas.Height = _compositionHeight;
            // Keep any open output/key windows in sync with the new composition size.
            _outputWindow?.SetCanvasSize(_compositionWidth, _compositionHeight);
            _keyWindow?.SetCanvasSize(_compositionWidth, _compositionHeight);
            BmSetCanvasSize(_compositionWidth, _compositionHeight);
            // The web server gets the new elements and size before BuildImageCache, so the cache
            // is built from the values assigned here.
            _webServer.Elements = _elements;
            _webServer.CompositionWidth = _compositionWidth;
            _webServer.CompositionHeight = _compositionHeight;
            _webServer.BuildImageCache();
            // Refreshes run after every size and element assignment, so each render uses the new
            // template.
            RefreshPreview();
            RefreshOutputWindow();
            _webServer.NotifyClients(false);
            UpdateClockTimerButton();
        }
        catch (Exception ex)
        {
            ShowError("Template error: " + ex.Message);
        }
    }

    // For each screen in Screens.All, return a 1-based display number. The system's
    // display list is sorted by its number and matched to each screen by its top-left
    // corner; screens without a match fall back to sequential numbering. Never throws.
    private System.Collections.Generic.List<int> ScreenWindowsNumbers()
    {
        var screens = Screens.All.ToList();
        var numbers = new System.Collections.Generic.List<int>();
        var displays = new System.Collections.Generic.List<(int number, int x, int y, int w, int h)>();
        // If the system query throws, the list stays empty and every screen falls back to its
        // position number i + 1.
        try { displays = WindowsDisplayInfo.GetDisplays(); } catch { }
        displays.Sort((a, b) => a.number.CompareTo(b.number));
        for (int i = 0; i < screens.Count; i++)
        {
            var b = screens[i].Bounds;
            int num = i + 1;
            for (int k = 0; k < displays.Count; k++)
            {
                // Only the top-left corner is compared, and the result is the rank in the sorted
                // list, not the display's own number. For example, displays numbered 1 at (1920,0)
                // and 3 at (0,0) sort to ranks 1 and 2, so screens at (0,0) and (1920,0) get 2 and
                // 1.
                if (displays[k].x == b.X && displays[k].y == b.Y)
                {
                    num = k + 1;
                    break;
                }
            }
            numbers.Add(num);
        }
        return numbers;
    }

    /// <summary>
    /// Opens one small borderless, topmost, non-taskbar window per screen, 40 px in from its
    /// top-left corner. Each window shows the number ScreenWindowsNumbers gives for that screen,
    /// with both lists indexed in the same Screens.All order. A one-shot dispatcher timer closes
    /// them all together later.
    /// </summary>
    private void OnIdentifyDisplays(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var screens = Screens.All.ToList();
        var displayNumbers = ScreenWindowsNumbers();
        var wins = new System.Collections.Generic.List<Window>();

        for (int i = 0; i < screens.Count; i++)
        {
            var screen = screens[i];
            var win = new Window
            {
                WindowDecorations = WindowDecorations.None,
                Topmost = true,
                ShowInTaskbar = false,
                CanResize = false,
                Width = 200,
                Height = 150,
                Background = new SolidColorBrush(Color.FromArgb(220, 16, 19, 30)),
            };

            var badge = new Border
            {
                BorderBrush = new SolidColorBrush(Color.Parse("#FF89B4FA")),
                BorderThickness = new Avalonia.Thickness(6),
                Child = new TextBlock
                {
                    Text = displayNumbers[i].ToString(),
                    FontSize = 110,
                    FontWeight = FontWeight.Bold,
                    Foreground = new SolidColorBrush(Color.Parse("#FFCDD6F4")),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                },
            };
            win.Content = badge;
            // Offset so the badge is not exactly in the corner
            win.Position = new PixelPoint(screen.Bounds.X + 40, screen.Bounds.Y + 40);
            win.Show();
            wins.Add(win);
        }

        // Close all windows after 2.5 seconds
        Avalonia.Threading.DispatcherTimer.RunOnce(() =>
        {
            foreach (var w in wins)
            {
                // Each Close has its own try, so one window that fails to close does not stop the
                // others from closing.
                try { w.Close(); } catch { }
            }
        }, TimeSpan.FromSeconds(2.5));
    }

    /// <summary>
    /// Rebuilds the output, key and 4K monitor pickers from Screens.All. Labels use the display
    /// number, but the item index stays the Screens.All index, which OpenOutputWindow and
    /// OpenComb4kWindow use to choose a screen. _reloadingMonitors stays raised for the whole
    /// rebuild, including the SelectedIndex assignments, and the finally block lowers it even on an
    /// exception.
    /// </summary>
    private void LoadMonitors()
    {
        _reloadingMonitors = true;
        try
        {
            CbMonitor.Items.Clear();
            CbKeyMonitor.Items.Clear();
            Cb4kMonitor.Items.Clear();
            var screens = Screens.All.ToList();
            var displayNumbers = ScreenWindowsNumbers();
            for (int i = 0; i < screens.Count; i++)
            {
                var screen = screens[i];
                // Example label for the primary screen: "Monitor 1: 1920x1080 (Primary)".
                string label = $"Monitor {displayNumbers[i]}: {screen.Bounds.Width}x{screen.Bounds.Height}";
                if (screen.IsPrimary) label += " (Primary)";
                CbMonitor.Items.Add(label);
                CbKeyMonitor.Items.Add(label);
                Cb4kMonitor.Items.Add(label);
            }
            // Output monitor: the second screen in the list when present, else the first.
            if (screens.Count > 1)
                CbMonitor.SelectedIndex = 1;
            else if (screens.Count > 0)
                CbMonitor.SelectedIndex = 0;
            // Key monitor: the third screen in the list when present, else the last.
            if (screens.Count > 2)
                CbKeyMonitor.SelectedIndex = 2;
            else if (screens.Count > 0)
                CbKeyMonitor.SelectedIndex = screens.Count - 1;
            // Combined 4K monitor: the first non-primary screen, else the first screen.
            int combIdx = screens.FindIndex(sc => !sc.IsPrimary);
            // With two screens, the output and key pickers both land on index 1. The 4K picker
            // lands on the first non-primary screen, which may also be index 1.
            if (combIdx >= 0) Cb4kMonitor.SelectedIndex = combIdx;
            else if (screens.Count > 0) Cb4kMonitor.SelectedIndex = 0;
        }
        finally
        {
            _reloadingMonitors = false;
        }
    }

    /// <summary>
    /// Fills CbAdapter in the same order as _adapters, so a picker index is an index into
    /// _adapters. The adapter whose Ip equals the default IP is preselected; if several match, the
    /// last wins, and if none match, the first is chosen. An empty list leaves no selection.
    /// </summary>
    private void LoadNetworkAdapters()
    {
        _adapters = WebPanelServer.GetNetworkAdapters();
        string defaultIp = WebPanelServer.GetDefaultAdapterIp();
        CbAdapter.Items.Clear();
        int selectedIdx = 0;
        for (int i = 0; i < _adapters.Count; i++)
        {
            CbAdapter.Items.Add(_adapters[i].Name + " (" + _adapters[i].Ip + ")");
            if (_adapters[i].Ip == defaultIp) selectedIdx = i;
        }
        if (_adapters.Count > 0) CbAdapter.SelectedIndex = selectedIdx;
    }

    /// <summary>
    /// The property-changed event fires for every property of the toggle, so only IsChecked changes
    /// go on to the mode update.
    /// </summary>
    private void OnTogglePreviewMode(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != Controls.CustomToggle.IsCheckedProperty) return;
        UpdatePreviewMode();
    }

    private void OnTogglePreviewVisible(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != Controls.CustomToggle.IsCheckedProperty) return;
        // A null new value is treated as off.
        bool on = (bool?)e.NewValue ?? false;
        PreviewBorderOuter.IsVisible = on;
    }

    /// <summary>
    /// Checked means on-air display mode: OnAirLayer is shown and PreviewLayer is hidden, so
    /// exactly one layer is visible. The border is updated last to match.
    /// </summary>
    private void UpdatePreviewMode()
    {
        bool displayMode = TogglePreviewMode.IsChecked;

        OnAirLayer.IsVisible = displayMode;
        PreviewLayer.IsVisible = !displayMode;
        // Label font weight follows the current mode.
        LblOnAirMode.FontWeight = displayMode ? FontWeight.Bold : FontWeight.Normal;
        LblPreviewMode.FontWeight = displayMode ? FontWeight.Normal : FontWeight.Bold;
        UpdatePreviewBorder();
    }

    /// <summary>
    /// Uses the preset at _bgColorIndex only to decide transparency. A transparent preset gives the
    /// checker brush; otherwise the solid brush uses _backgroundColor, not a colour taken from the
    /// preset.
    /// </summary>
    public Avalonia.Media.IBrush GetPreviewBackgroundBrush()
    {
        if (!BackgroundPresets.Presets[_bgColorIndex].IsTransparent)
            return new SolidColorBrush(_backgroundColor);
        return CreateCheckerBrush();
    }

    /// <summary>
    /// The window is opened or closed before UpdateExternalStraight because ExtCaptureActive needs
    /// a live _outputWindow. Turning off therefore stops capture and clears the rings in the same
    /// call.
    /// </summary>
    private void OnToggleExtScreen(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != Controls.CustomToggle.IsCheckedProperty) return;
        bool on = (bool?)e.NewValue ?? false;
        if (on)
            OpenOutputWindow();
        else
            CloseOutputWindow();
        UpdatePreviewBorder();
        _multiPlayerWindow?.OnOutputAvailabilityChanged();
        UpdateExternalStraight();
    }

    /// <summary>
    /// Opens or closes the key window, enables the offset box only while key output is on, then
    /// re-evaluates capture so key frames start or stop flowing to the key window.
    /// </summary>
    private void OnToggleExtKey(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != Controls.CustomToggle.IsCheckedProperty) return;
        bool on = (bool?)e.NewValue ?? false;
        if (on)
            OpenKeyWindow();
        else
            CloseKeyWindow();
        UpdateExtKeyOffsetEnabled();
        UpdateExternalStraight();
    }

    private void OnToggleExtMonSection(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ToggleSection(ExtMonBody, BtnExtMonHeader);
    }

    private void OnToggleBmSection(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ToggleSection(BmBody, BtnBmHeader);
    }

    private void OnToggleWebSection(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ToggleSection(WebBody, BtnWebHeader);
    }

    private void OnToggleRemoteSection(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ToggleSection(RemoteBody, BtnRemoteHeader);
    }

    private void OnExtMonHeaderTap(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        ToggleSection(ExtMonBody, BtnExtMonHeader);
    }

    private void OnBmHeaderTap(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        ToggleSection(BmBody, BtnBmHeader);
    }

    private void OnWebHeaderTap(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        ToggleSection(WebBody, BtnWebHeader);
    }

    private void OnRemoteHeaderTap(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        ToggleSection(RemoteBody, BtnRemoteHeader);
    }

    private void OnToggleTemplateSection(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ToggleSection(TemplateBody, BtnTemplateHeader);
        // The template section also saves the gathered settings after each flip.
        GatherSettings().Save();
    }

    private void OnTemplateHeaderTap(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        ToggleSection(TemplateBody, BtnTemplateHeader);
        GatherSettings().Save();
    }

    /// <summary>
    /// Flips the body's visibility and sets the header glyph: ▾ when expanded, ▸ when collapsed.
    /// Button clicks and header taps call the same method, so they stay consistent.
    /// </summary>
    private static void ToggleSection(Control body, Button header)
    {
        body.IsVisible = !body.IsVisible;
        header.Content = body.IsVisible ? "▾" : "▸";
    }

    private void OnToggleWebPanel(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != Controls.CustomToggle.IsCheckedProperty) return;
        bool on = (bool?)e.NewValue ?? false;
        if (on)
            EnableWebOutput();
        else
            DisableWebOutput();
        UpdatePreviewBorder();
        _multiPlayerWindow?.OnOutputAvailabilityChanged();
    }

    /// <summary>
    /// Closing first keeps only one output window. The canvas size comes from _composition when
    /// there is one. The window is placed on the screen whose Screens.All index is selected in
    /// CbMonitor; an out-of-range index leaves the default placement. It goes full screen after
    /// Show, then RefreshOutputWindow draws the current elements.
    /// </summary>
    private void OpenOutputWindow()
    {
        CloseOutputWindow();

        _outputWindow = new OutputWindow();
        if (_composition != null)
            _outputWindow.SetCanvasSize(_composition.Width, _composition.Height);
        _outputWindow.SetBackground(_backgroundColor);

        var screens = Screens.All.ToList();
        int monIdx = CbMonitor.SelectedIndex;
        if (monIdx >= 0 && monIdx < screens.Count)
        {
            var screen = screens[monIdx];
            _outputWindow.Position = new PixelPoint(screen.Bounds.X, screen.Bounds.Y);
            _outputWindow.Width = screen.Bounds.Width;
            _outputWindow.Height = screen.Bounds.Height;
        }

        _outputWindow.Show();
        _outputWindow.WindowState = WindowState.FullScreen;
        RefreshOutputWindow();
    }

    /// <summary>
    /// Can be called when no window is open; the field is always left null.
    /// </summary>
    private void CloseOutputWindow()
    {
        _outputWindow?.Close();
        _outputWindow = null;
    }

    /// <summary>
    /// Draws into the output window only when it is open, but always renders the Bm fill and
    /// refreshes the key window, so callers need only this one call.
    /// </summary>
    private void RefreshOutputWindow()
    {
        if (_outputWindow != null)
        {
            _outputWindow.SetBackground(_backgroundColor);
            _outputWindow.RenderElements(_elements, _showElements);
        }
        BmFillRender(_elements, _showElements, false);
        RefreshKeyWindow();
    }

    // Fill Type changed → update straight-alpha capture
    private void OnExtFillModeChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
    {
        if (CbExtFillMode.SelectedIndex < 0) return;
        // Index 1 selects straight fill and any other index selects composite. An index of -1,
        // meaning no selection, is ignored.
        _extFillStraight = CbExtFillMode.SelectedIndex == 1;
        UpdateExternalStraight();
    }

    private void UpdateExtKeyOffsetEnabled()
    {
        // The key offset is editable only while key output is on.
        NudExtKeyOffset.IsEnabled = ToggleExternalKey.IsChecked == true;
    }

    private void OnExtKeyOffsetChanged(object? sender, Avalonia.Controls.NumericUpDownValueChangedEventArgs e)
    {
        // The cast truncates fractions, and a null value counts as 0, before the result is clamped
        // to -5..5.
        _extKeyOffset = Math.Clamp((int)(NudExtKeyOffset.Value ?? 0), -5, 5);
        UpdateExternalStraight();
    }

    // Mouse-wheel convenience: ±1 step per notch.
    private void OnExtKeyOffsetWheel(object? sender, Avalonia.Input.PointerWheelEventArgs e)
    {
        var cur = (int)(NudExtKeyOffset.Value ?? 0);
        int delta = e.Delta.Y > 0 ? 1 : -1;
        NudExtKeyOffset.Value = Math.Clamp(cur + delta, -5, 5);
        // Marking the event handled stops the wheel from also scrolling an ancestor.
        e.Handled = true;
    }

    // ---- Extended-output live capture -------------------------------------
    // Capture runs only while the external screen is on and either straight fill
    // or a key offset is in use. Otherwise the capture timer stops and the frame
    // ring buffers are reset.
    private bool ExtCaptureActive
        => _outputWindow != null
           && ToggleExternalScreen.IsChecked == true
           && (_extFillStraight || _extKeyOffset != 0);

    /// <summary>
    /// Can be called repeatedly: the 20 ms timer is created only once, and one capture runs at once
    /// so a change is visible without waiting for a tick. When capture stops, the timer is
    /// discarded, straight frames are hidden and ring heads and counts are zeroed, while the ring
    /// arrays are kept. The output then goes back to normal rendering.
    /// </summary>
    private void UpdateExternalStraight()
    {
        if (ExtCaptureActive)
        {
            if (_extStraightTimer is null)
            {
                _extStraightTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
                _extStraightTimer.Tick += (_, _) => CaptureExternalStraight();
                _extStraightTimer.Start();
            }
            CaptureExternalStraight();
        }
        else
        {
            _extStraightTimer?.Stop();
            _extStraightTimer = null;
            _outputWindow?.HideStraight();
            _keyWindow?.HideStraight();
            _extFillRingHead = _extFillRingCount = 0;
            _extKeyRingHead = _extKeyRingCount = 0;
            // Re-render the external canvas back to the normal composite.
            if (_outputWindow != null) RefreshOutputWindow();
        }
    }

    // Cycle: bake shadows → render canvas to RTB → copy pixels → derive key matte
    // → straight-alpha isolation (fill) or background composite
    // → write into the (possibly delayed) ring frames → blit to windows.
    private void CaptureExternalStraight()
    {
        if (!ExtCaptureActive) return;
        var c = _outputWindow!.Canvas;
        int w = Math.Max(1, (int)Math.Round(c.Width));
        int h = Math.Max(1, (int)Math.Round(c.Height));
        int frameBytes = w * h * 4;
        try
        {
            // 1. Bake shadows, mount dynamic ones, and render the canvas into the RTB.
            BakeShadows(c);
            var dynamicShadows = AddDynamicShadows(c);
            try
            {
                // Layout is forced only when dynamic shadows were added, so the new children are
                // measured and arranged before Render.
                if (dynamicShadows.Count > 0)
                {
                    try
                    {
                        c.InvalidateMeasure();
                        c.InvalidateArrange();
                        c.Measure(new Size(c.Width, c.Height));
                        c.Arrange(new Rect(0, 0, c.Width, c.Height));
                    }
                    catch { }
                }
                if (_extFillRtb is null
                    || _extFillRtb.PixelSize.Width != w
                    || _extFillRtb.PixelSize.Height != h)
                {
                    _extFillRtb?.Dispose();
                    _extFillRtb = new RenderTargetBitmap(new PixelSize(w, h), new Vector(96, 96));
                }
                _extFillRtb.Render(c);
            }
            finally
            {
                // The dynamic shadows are removed even if rendering throws, so they never stay on
                // the live output canvas.
                RemoveDynamicShadows(dynamicShadows);
            }

            // 2. Copy the rendered pixels out of the RTB
            if (_extPixels is null || _extPixels.Length != frameBytes)
                _extPixels = new byte[frameBytes];
            CopyRtb(_extFillRtb, _extPixels, w, h);

            // 3. Key matte = fill's own alpha → rgb, keep alpha solid (opaque visualization)
            if (_extKeyPixels is null || _extKeyPixels.Length != frameBytes)
                _extKeyPixels = new byte[frameBytes];
            // The matte must be taken now, because step 4 rewrites _extPixels in place.
            DeriveKeyMatte(_extPixels, _extKeyPixels);

            // 4. Straight mode: de-premultiply and apply the background; otherwise
            //    composite over the background.
            byte bb = _backgroundColor.A == 0 ? (byte)0 : _backgroundColor.B;
            byte bgc = _backgroundColor.A == 0 ? (byte)0 : _backgroundColor.G;
            byte br = _backgroundColor.A == 0 ? (byte)0 : _backgroundColor.R;
            if (_extFillStraight)
            {
                UnpremultiplyBgra(_extPixels);
                StraightApplyBackground(_extPixels, bb, bgc, br);
            }
            else
            {
                CompositeOverBackground(_extPixels, bb, bgc, br);
            }

            // 5. Write current frame into both ring buffers, then pull the delayed
            //    frame for each window. A negative offset delays the fill, a positive
            //    one the key.
            int offset = _extKeyOffset;
            // One offset step is one capture tick. Offset -2 gives a fill delay of 2, a fill ring
            // of 3 frames and no key ring, so the key uses the current frame. Offset 3 gives a key
            // ring of 4 frames and no fill ring.
            int fillDelay = offset < 0 ? -offset : 0;
            int keyDelay  = offset > 0 ? offset : 0;

            EnsureRing(ref _extFillRing, ref _extFillRingHead, ref _extFillRingCount, frameBytes, fillDelay + 1);
            PushRing(_extFillRing, ref _extFillRingHead, ref _extFillRingCount, _extPixels);

            EnsureRing(ref _extKeyRing, ref _extKeyRingHead, ref _extKeyRingCount, frameBytes, keyDelay + 1);
            PushRing(_extKeyRing, ref _extKeyRingHead, ref _extKeyRingCount, _extKeyPixels);

            byte[]? fillFrame = GetRingFrame(_extFillRing, _extFillRingHead, _extFillRingCount, fillDelay);
            // With no ring, meaning no delay, GetRingFrame returns null and the current frame is
            // used.
            fillFrame ??= _extPixels;
            EnsureWb(ref _extStraightWb, w, h);
            BlitToWb(fillFrame, _extStraightWb, w, h);
            _outputWindow.SetStraightFrame(_extStraightWb);

            if (_keyWindow != null)
            {
                byte[]? keyFrame = GetRingFrame(_extKeyRing, _extKeyRingHead, _extKeyRingCount, keyDelay);
                keyFrame ??= _extKeyPixels;
                EnsureWb(ref _extKeyWb, w, h);
                BlitToWb(keyFrame, _extKeyWb, w, h);
                _keyWindow.SetStraightFrame(_extKeyWb);
            }
        }
        catch (Exception)
        {
            // Ignore transient render failures (tree mid-layout). Next timer
            // tick will try again; the previous straight frame stays on screen.
        }
    }

    /// <summary>
    /// Copies each pixel's alpha into B, G and R and sets alpha to 255. For example, alpha 128
    /// becomes opaque mid-grey (128,128,128,255). Both arrays must have the same length, a multiple
    /// of 4.
    /// </summary>
    private static void DeriveKeyMatte(byte[] fill, byte[] key)
    {
        for (int i = 0; i < fill.Length; i += 4)
        {
            byte a = fill[i + 3];
            key[i]     = a;
            key[i + 1] = a;
            key[i + 2] = a;
            key[i + 3] = 255;
        }
    }

    /// <summary>
    /// Pins the managed array so the garbage collector cannot move it while CopyPixels writes
    /// through the raw address. The stride is w*4, so the array must hold at least w*h*4 bytes. The
    /// handle is freed even if the copy throws.
    /// </summary>
    private static void CopyRtb(RenderTargetBitmap rtb, byte[] pixels, int w, int h)
    {
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            rtb.CopyPixels(new PixelRect(0, 0, w, h), handle.AddrOfPinnedObject(), pixels.Length, w * 4);
        }
        finally
        {
            handle.Free();
        }
    }

    // ---- Ring buffer helpers -------------------------------------------------
    private static void EnsureRing(ref byte[][]? ring, ref int head, ref int count, int frameBytes, int needed)
    {
        if (needed <= 1) // delay off → drop the ring entirely
        {
            if (ring != null) { ring = null; head = 0; count = 0; }
            return;
        }
        if (needed > 6) needed = 6; // cap to avoid runaway memory
        if (ring != null && ring.Length == needed && ring[0].Length == frameBytes) return;
        ring = new byte[needed][];
        for (int i = 0; i < needed; i++) ring[i] = new byte[frameBytes];
        head = 0;
        count = 0;
    }

    /// <summary>
    /// Copies the frame into the slot at head, not by reference, and advances head modulo the ring
    /// length. Count stops growing at the length. With 3 slots, three pushes fill slots 0, 1 and 2,
    /// and head returns to 0, pointing at the oldest slot.
    /// </summary>
    private static void PushRing(byte[][]? ring, ref int head, ref int count, byte[] frame)
    {
        if (ring == null) return;
        System.Buffer.BlockCopy(frame, 0, ring[head], 0, frame.Length);
        head = (head + 1) % ring.Length;
        if (count < ring.Length) count++;
    }

    // Returns the frame that was captured `delay` frames ago (0 = newest, else delayed).
    // While the buffer is still filling it returns the oldest frame it holds.
    private static byte[]? GetRingFrame(byte[][]? ring, int head, int count, int delay)
    {
        if (ring == null || count == 0) return null;
        delay = Math.Clamp(delay, 0, count - 1);
        int idx = (head - 1 - delay + ring.Length) % ring.Length;
        return ring[idx];
    }

    /// <summary>
    /// Reuses the bitmap when its size matches. Otherwise the old one is disposed and a
    /// premultiplied BGRA bitmap of the new size replaces it.
    /// </summary>
    private static void EnsureWb(ref WriteableBitmap wb, int w, int h)
    {
        if (wb != null && wb.PixelSize.Width == w && wb.PixelSize.Height == h) return;
        wb?.Dispose();
        wb = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Premul);
    }

    /// <summary>
    /// Writes under the framebuffer lock, which the using releases. When the row pitch equals w*4,
    /// one copy moves the whole frame; otherwise rows are copied one by one, so padding at the end
    /// of each framebuffer row is skipped.
    /// </summary>
    private static void BlitToWb(byte[] pixels, WriteableBitmap wb, int w, int h)
    {
        using var fb = wb.Lock();
        int pitch = fb.RowBytes;
        int copyBytes = w * 4;
        if (pitch == copyBytes)
        {
            Marshal.Copy(pixels, 0, fb.Address, copyBytes * h);
        }
        else
        {
            for (int r = 0; r < h; r++)
                Marshal.Copy(pixels, r * copyBytes, fb.Address + r * pitch, copyBytes);
        }
    }

    private void OnToggleComb4kSection(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ToggleSection(Comb4kBody, BtnComb4kHeader);
    }

    private void OnComb4kHeaderTap(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        ToggleSection(Comb4kBody, BtnComb4kHeader);
    }

    private void OnToggleComb4k(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != Controls.CustomToggle.IsCheckedProperty) return;
        bool on = (bool?)e.NewValue ?? false;
        // After start or stop, the border and the multi-player window's output availability are
        // updated.
        if (on) StartCombined4K();
        else StopCombined4K();
        UpdatePreviewBorder();
        _multiPlayerWindow?.OnOutputAvailabilityChanged();
    }

    /// <summary>
    /// Sets the active flag and makes sure the offscreen fill canvas exists before the window
    /// opens. Rings are reset so no stale frames carry over from an earlier run. The 20 ms timer is
    /// created only once, and one capture runs at once.
    /// </summary>
    private void StartCombined4K()
    {
        // Licensed output, as StartBlackMagic: unchecking runs StopCombined4K.
        if (!NorneTra.IsActivated) { ToggleComb4k.IsChecked = false; return; }
        _comb4kActive = true;
        // Make sure the offscreen fill canvas exists.
        EnsureBmFillCanvas();
        OpenComb4kWindow();
        // Reset both rings so the next tick starts fresh.
        _comb4kFillHead = _comb4kFillCount = 0;
        _comb4kKeyHead = _comb4kKeyCount = 0;
        _comb4kClearPending = true;
        if (_comb4kTimer is null)
        {
            _comb4kTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
            _comb4kTimer.Tick += (_, _) => CaptureCombined4K();
            _comb4kTimer.Start();
        }
        CaptureCombined4K();
    }

    /// <summary>
    /// Stops and discards the timer, clears the active flag and closes the window before
    /// MaybeDestroyBmFillCanvas. The rings are not reset here; StartCombined4K resets them.
    /// </summary>
    private void StopCombined4K()
    {
        _comb4kTimer?.Stop();
        _comb4kTimer = null;
        _comb4kActive = false;
        CloseComb4kWindow();
        MaybeDestroyBmFillCanvas();
    }

    /// <summary>
    /// Follows the same pattern as OpenOutputWindow, but the screen comes from Cb4kMonitor's
    /// Screens.All index. The window goes full screen after Show, then UpdateComb4kIdentify runs.
    /// </summary>
    private void OpenComb4kWindow()
    {
        CloseComb4kWindow();

        _comb4kWindow = new Combined4KWindow();
        var screens = Screens.All.ToList();
        int idx = Cb4kMonitor.SelectedIndex;
        if (idx >= 0 && idx < screens.Count)
        {
            var screen = screens[idx];
            _comb4kWindow.Position = new PixelPoint(screen.Bounds.X, screen.Bounds.Y);
            _comb4kWindow.Width = screen.Bounds.Width;
            _comb4kWindow.Height = screen.Bounds.Height;
        }

        _comb4kWindow.Show();
        _comb4kWindow.WindowState = WindowState.FullScreen;
        UpdateComb4kIdentify();
    }

    private void CloseComb4kWindow()
    {
        // Can be called when no window is open; the field is always left null.
        _comb4kWindow?.Close();
        _comb4kWindow = null;
    }
}
