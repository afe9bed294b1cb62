/*
 * Renders the live composition to external outputs and manages their settings. On each capture,
 * the Blackmagic path and the combined 4K path both draw the shared fill canvas into a
 * RenderTargetBitmap, rescaling it when it is not the target size. Both then copy the pixels into
 * a byte buffer and fix alpha for the chosen mode. They keep a short ring of past frames so that
 * fill and key can be offset against each other by up to five frames. The combined 4K path writes
 * fill and key into two quadrants of one 3840x2160 bitmap. Other handlers keep monitor and
 * quadrant choices from colliding, drive the key window, and start the web server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using System.Text.Json;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Input;
using System.Net.NetworkInformation;
using SelreNia.Models;
using SelreNia.Services;
using SelreNia.Services.BlackMagic;
using SelreNia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Interactivity;

namespace SelreNia.Views
{
    public partial class MainWindow : Window
    {
        private void CaptureCombined4K()
        {
            // Runs only while the combined 4K output is on and both the fill canvas and the 4K
            // window exist; any failure later in the method is swallowed so the next capture can
            // try again.
            if (!_comb4kActive || _bmFillCanvas is null || _comb4kWindow is null) return;
            var surface = _bmFillCanvas;
            int w = Math.Max(1, (int)Math.Round(surface.Width));
            int h = Math.Max(1, (int)Math.Round(surface.Height));
            try
            {
                BakeShadows(surface);
                // Dynamic shadows are added only for this render and removed in the finally block,
                // so the on-screen canvas is not left holding them.
                var dyn = AddDynamicShadows(surface);
                try
                {
                    // A fresh measure and arrange pass is needed only when shadows were added, so
                    // the render includes their layout.
                    if (dyn.Count > 0) { try { surface.InvalidateMeasure(); surface.InvalidateArrange(); surface.Measure(new Size(surface.Width, surface.Height)); surface.Arrange(new Rect(0, 0, surface.Width, surface.Height)); } catch { } }
                    // The render target is reused across ticks and rebuilt only when the canvas
                    // size in pixels changes.
                    if (_comb4kFillRtb is null || (_comb4kFillRtb.PixelSize.Width != w || _comb4kFillRtb.PixelSize.Height != h))
                    {
                        _comb4kFillRtb?.Dispose();
                        _comb4kFillRtb = new RenderTargetBitmap(new PixelSize(w, h), new Vector(96, 96));
                    }
                    _comb4kFillRtb.Render(surface);
                }
                finally { RemoveDynamicShadows(dyn); }
                RenderTargetBitmap srcRtb;
                // Each quadrant is 1920x1080. A canvas of that size is used as rendered; any other
                // size is drawn scaled into a second target of that size.
                if (w == 1920 && h == 1080)
                {
                    srcRtb = _comb4kFillRtb;
                }
                else
                {
                    if (_comb4kFillScaleRtb is null || _comb4kFillScaleRtb.PixelSize.Width != 1920)
                    {
                        _comb4kFillScaleRtb?.Dispose();
                        _comb4kFillScaleRtb = new RenderTargetBitmap(new PixelSize(1920, 1080), new Vector(96, 96));
                    }
                    using (var dc = _comb4kFillScaleRtb.CreateDrawingContext())
                        dc.DrawImage(_comb4kFillRtb, new Rect(0, 0, w, h), new Rect(0, 0, 1920, 1080));
                    srcRtb = _comb4kFillScaleRtb;
                }
                const int qBytes = 1920 * 1080 * 4;
                if (_comb4kFillPixels is null || _comb4kFillPixels.Length != qBytes) _comb4kFillPixels = new byte[qBytes];
                CopyRtb(srcRtb, _comb4kFillPixels, 1920, 1080);
                if (_comb4kKeyPixels is null || _comb4kKeyPixels.Length != qBytes) _comb4kKeyPixels = new byte[qBytes];
                // The key matte is built from the fill pixels before the unpremultiply and
                // opaque-alpha steps below change them.
                DeriveKeyMatte(_comb4kFillPixels, _comb4kKeyPixels);
                if (_comb4kStraight) UnpremultiplyBgra(_comb4kFillPixels);
                // Fill alpha is forced to 255 because the key travels separately in its own
                // quadrant.
                ForceOpaqueAlpha(_comb4kFillPixels);

                // Offset is in frames, clamped to -5..5. A negative value delays fill and a
                // positive value delays key. For example, -2 gives fillDelay 2 and keyDelay 0, so
                // the fill ring holds 3 frames and the fill shown is two captures older than the
                // key.
                int offset = _comb4kOffset;
                int fillDelay = offset < 0 ? -offset : 0;
                int keyDelay = offset > 0 ? offset : 0;
                // Capacity is delay + 1 so that the frame `delay` captures back is still held
                // after the current one is pushed.
                EnsureRing(ref _comb4kFillRing, ref _comb4kFillHead, ref _comb4kFillCount, qBytes, fillDelay + 1);
                PushRing(_comb4kFillRing, ref _comb4kFillHead, ref _comb4kFillCount, _comb4kFillPixels);
                EnsureRing(ref _comb4kKeyRing, ref _comb4kKeyHead, ref _comb4kKeyCount, qBytes, keyDelay + 1);
                PushRing(_comb4kKeyRing, ref _comb4kKeyHead, ref _comb4kKeyCount, _comb4kKeyPixels);
                // Until the ring holds enough frames, the current frame is used.
                var fillFrame = GetRingFrame(_comb4kFillRing, _comb4kFillHead, _comb4kFillCount, fillDelay) ?? _comb4kFillPixels;
                var keyFrame = GetRingFrame(_comb4kKeyRing, _comb4kKeyHead, _comb4kKeyCount, keyDelay) ?? _comb4kKeyPixels;

                // A new or resized 4K bitmap is cleared to black once before blitting, so
                // quadrants left unused show black.
                bool sizeChanged = _comb4kWb is null || _comb4kWb.PixelSize.Width != 3840 || _comb4kWb.PixelSize.Height != 2160;
                EnsureWb(ref _comb4kWb, 3840, 2160);
                if (sizeChanged) _comb4kClearPending = true;

                using (var fb = _comb4kWb.Lock())
                {
                    // The clear also runs after quadrant settings change, so a quadrant that is no
                    // longer used does not keep its last picture.
                    if (_comb4kClearPending) { ClearFbBlack(fb); _comb4kClearPending = false; }
                    BlitQuadrantToFb(fillFrame, fb, _comb4kFillQuad);
                    BlitQuadrantToFb(keyFrame, fb, _comb4kKeyQuad);
                }
                _comb4kWindow.SetFrame(_comb4kWb);
            }
            catch (Exception) { }
        }

        private static void BlitQuadrantToFb(byte[] src, Avalonia.Platform.ILockedFramebuffer fb, int quad)
        {
            // Quadrants form a 2x2 grid numbered row by row. For example, quad 3 starts at x 1920,
            // y 1080.
            int qx = (quad % 2) * 1920, qy = (quad / 2) * 1080;
            const int rowBytes = 1920 * 4;
            int stride = fb.RowBytes;
            // Rows are copied one at a time because the framebuffer stride can be wider than the
            // 1920*4 bytes of one quadrant row.
            for (int row = 0; row < 1080; row++) System.Runtime.InteropServices.Marshal.Copy(src, row * rowBytes, fb.Address + (qy + row) * stride + qx * 4, rowBytes);
        }
        /// <summary>
        /// Zeroes RowBytes * 2160 bytes, which covers the whole 2160-row framebuffer including any
        /// row padding.
        /// </summary>
        private static unsafe void ClearFbBlack(Avalonia.Platform.ILockedFramebuffer fb) => System.Runtime.CompilerServices.Unsafe.InitBlockUnaligned((void*)fb.Address, 0, (uint)(fb.RowBytes * 2160));

        private void OnComb4kSettingChanged(object sender, SelectionChangedEventArgs e)
        {
            // Fill mode index 0 selects straight alpha, so the fill is unpremultiplied on capture.
            if (Cb4kFillMode.SelectedIndex >= 0) _comb4kStraight = Cb4kFillMode.SelectedIndex == 0;
            int f = Cb4kFillQuad.SelectedIndex, k = Cb4kKeyQuad.SelectedIndex;
            // Fill and key must use different quadrants. The flag stops the handler from acting
            // again when the code below sets SelectedIndex and SelectionChanged fires.
            if (!_comb4kQuadFixing && f >= 0 && k >= 0 && f == k)
            {
                _comb4kQuadFixing = true;
                // The combo the user did not touch is moved to the lowest quadrant not taken. For
                // example, f 0 gives free 1, and any other f gives 0.
                int free = 0; while (free == f) free++;
                if (sender == Cb4kFillQuad) Cb4kKeyQuad.SelectedIndex = free; else Cb4kFillQuad.SelectedIndex = free;
                _comb4kQuadFixing = false;
            }
            if (Cb4kFillQuad.SelectedIndex >= 0) _comb4kFillQuad = Cb4kFillQuad.SelectedIndex;
            if (Cb4kKeyQuad.SelectedIndex >= 0) _comb4kKeyQuad = Cb4kKeyQuad.SelectedIndex;
            _comb4kClearPending = true;
            UpdateComb4kIdentify();
        }
        private void OnComb4kMonitorChanged(object sender, SelectionChangedEventArgs e)
        {
            // Monitor-list reloads also fire selection events; those must not reopen windows.
            if (_reloadingMonitors) return;
            if (_comb4kActive) OpenComb4kWindow();
        }
        private void OnComb4kReinitMonitors(object sender, RoutedEventArgs e)
        {
            // After the list is reloaded, the remembered indices are reset to the new selections
            // and any open output windows are reopened on their monitors.
            LoadMonitors();
            _prevExtMon = CbMonitor.SelectedIndex;
            _prevKeyMon = CbKeyMonitor.SelectedIndex;
            if (_outputWindow is not null) OpenOutputWindow();
            if (_keyWindow is not null) OpenKeyWindow();
            if (_comb4kActive) OpenComb4kWindow();
        }
        private void OnExtMonitorChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_reloadingMonitors) return;
            // Collision fixing runs before _prevExtMon is updated, so the previous monitor is
            // still available for the swap.
            FixExtKeyMonitorCollision(CbMonitor);
            _prevExtMon = CbMonitor.SelectedIndex;
            if (_outputWindow is not null) OpenOutputWindow();
        }
        private void OnKeyMonitorChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_reloadingMonitors) return;
            FixExtKeyMonitorCollision(CbKeyMonitor);
            _prevKeyMon = CbKeyMonitor.SelectedIndex;
            if (_keyWindow is not null) OpenKeyWindow();
        }
        private void FixExtKeyMonitorCollision(ComboBox changed)
        {
            // Setting the other combo's SelectedIndex re-enters through its own change handler;
            // this flag makes that nested call return at once.
            if (_extKeyMonFixing) return;
            int ext = CbMonitor.SelectedIndex, key = CbKeyMonitor.SelectedIndex;
            if (ext < 0 || key < 0 || ext != key) return;
            _extKeyMonFixing = true;
            // When both outputs land on the same monitor, the other output moves to the monitor
            // the changed one just left. For example, with ext 0 and key 1, choosing ext 1 moves
            // key to 0.
            if (ReferenceEquals(changed, CbMonitor))
            {
                if (_prevExtMon >= 0 && _prevExtMon != ext)
                    CbKeyMonitor.SelectedIndex = _prevExtMon;
            }
            else
            {
                if (_prevKeyMon >= 0 && _prevKeyMon != key)
                    CbMonitor.SelectedIndex = _prevKeyMon;
            }
            _extKeyMonFixing = false;
        }
        /// <summary>
        /// The offset is kept within -5..5 frames, the range the capture ring sizes are built for.
        /// </summary>
        private void OnComb4kOffsetChanged(object s, NumericUpDownValueChangedEventArgs e) => _comb4kOffset = Math.Clamp((int)(Nud4kOffset.Value ?? 0), -5, 5);
        /// <summary>
        /// Each wheel notch steps the offset by one, clamped to -5..5. Setting Value raises the
        /// value-changed handler, which stores it.
        /// </summary>
        private void OnComb4kOffsetWheel(object sender, PointerWheelEventArgs e) { int cur = (int)(Nud4kOffset.Value ?? 0); int step = e.Delta.Y > 0 ? 1 : -1; Nud4kOffset.Value = Math.Clamp(cur + step, -5, 5); e.Handled = true; }
        private void OnComb4kIdentifyChanged(object sender, RoutedEventArgs e) => UpdateComb4kIdentify();
        private void UpdateComb4kIdentify()
        {
            if (_comb4kWindow is null) return;
            bool on = Chk4kIdentify.IsChecked ?? false;
            // Quadrants that carry neither output show a dash; the others are labelled FILL or
            // KEY.
            var labels = new[] { "—", "—", "—", "—" };
            if (_comb4kFillQuad >= 0 && _comb4kFillQuad < 4) labels[_comb4kFillQuad] = "FILL";
            if (_comb4kKeyQuad >= 0 && _comb4kKeyQuad < 4) labels[_comb4kKeyQuad] = "KEY";
            _comb4kWindow.SetIdentify(on, labels[0], labels[1], labels[2], labels[3]);
        }

        private void OpenKeyWindow()
        {
            // The old key window is closed first, so at most one key window exists.
            CloseKeyWindow();
            _keyWindow = new KeyWindow();
            _keyWindow.SetCanvasSize(_compositionWidth, _compositionHeight);
            var screens = Screens.All.ToList();
            int idx = CbKeyMonitor.SelectedIndex;
            // The window is placed on the chosen screen's bounds before Show, so the maximise that
            // follows takes effect on that screen.
            if (idx >= 0 && idx < screens.Count)
            {
                var s = screens[idx];
                _keyWindow.Position = new PixelPoint(s.Bounds.X, s.Bounds.Y);
                _keyWindow.Width = s.Bounds.Width;
                _keyWindow.Height = s.Bounds.Height;
            }
            _keyWindow.Show();
            _keyWindow.WindowState = WindowState.Maximized;
            RefreshKeyWindow();
            // During a slideshow the key stays white unless a key fade-in is waiting to run.
            if (_slideShow.IsPlaying && !_slideKeyFadeInPending) _keyWindow.SetWhite(true);
        }

        private void CloseKeyWindow()
        {
            _keyWindow?.Close();
            _keyWindow = null;
        }

        private List<Canvas> KeyTargetCanvases()
        {
            var list = new List<Canvas>();
            if (_keyWindow is not null) list.Add(_keyWindow.Canvas);
            return list;
        }

        private void RefreshKeyWindow()
        {
            var targets = KeyTargetCanvases();
            if (targets.Count == 0) return;
            // KeyMode is turned on only around these renders and reset in finally, so an exception
            // cannot leave later renders in key mode.
            CompositionRenderer.KeyMode = true;
            try
            {
                foreach (var c in targets)
                    CompositionRenderer.Render(c, _elements, _showElements);
            }
            finally { CompositionRenderer.KeyMode = false; }
        }

        private void KeyRender(List<VisualElement> elements, bool show, bool showCrosses)
        {
            var targets = KeyTargetCanvases();
            if (targets.Count == 0) return;
            CompositionRenderer.KeyMode = true;
            try
            {
                foreach (var c in targets)
                    CompositionRenderer.Render(c, elements, show, showCrosses);
            }
            finally { CompositionRenderer.KeyMode = false; }
        }

        private void KeyPlayAnimations(List<VisualElement> elements, bool startInstantly)
        {
            var targets = KeyTargetCanvases();
            if (targets.Count == 0) return;
            // Shadows are baked on every target before key mode is turned on and the animations
            // start.
            foreach (var c in targets) BakeShadows(c);
            CompositionRenderer.KeyMode = true;
            try
            {
                foreach (var c in targets)
                    CompositionRenderer.PlayAnimations(c, elements, startInstantly);
            }
            finally { CompositionRenderer.KeyMode = false; }
        }

        private void LoadBlackMagicDevices()
        {
            CbBmDevice.Items.Clear();
            // Any failure while listing devices leaves the list empty, which is then handled like
            // having no devices.
            try
            {
                var devices = DeckLinkOutputService.GetDevices();
                foreach (var d in devices)
                {
                    string label = d.SupportsExternalKeying ? $"{d.Name}  (key+fill)" : d.Name;
                    CbBmDevice.Items.Add(label);
                }
            }
            catch { }

            // A placeholder item keeps SelectedIndex 0 valid, while the combo and the toggle are
            // disabled so output cannot start.
            if (CbBmDevice.Items.Count == 0)
            {
                CbBmDevice.Items.Add("(no DeckLink device)");
                CbBmDevice.IsEnabled = false;
                ToggleBlackMagic.IsEnabled = false;
            }
            CbBmDevice.SelectedIndex = 0;

            CbBmMode.Items.Clear();
            foreach (var m in DeckLinkOutputService.CommonModes)
                CbBmMode.Items.Add(m.Label);
            if (CbBmMode.Items.Count > 0) CbBmMode.SelectedIndex = 0;
        }

        private void OnToggleBlackMagic(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property != CustomToggle.IsCheckedProperty) return;
            // Set while RevertBlackMagicToggle unchecks the toggle, so that change does not run
            // the start, stop or border update again.
            if (_bmStarting) return;
            if ((bool)(e.NewValue ?? false)) StartBlackMagic();
            else StopBlackMagic();
            UpdatePreviewBorder();
            _multiPlayerWindow?.OnOutputAvailabilityChanged();
        }

        private void StartBlackMagic()
        {
            // StartBlackMagic can be reached without the toggle being clicked, so the device and
            // licence are checked again here.
            if (!CbBmDevice.IsEnabled) { RevertBlackMagicToggle("No Blackmagic device available.", silent: true); return; }
            // Licensed output: the toggle is disabled without a licence, but the web control and the
            // restore of saved outputs set it too.
            if (!NorneTra.IsActivated) { RevertBlackMagicToggle("BlackMagic output needs an activated licence.", silent: true); return; }

            int devIdx = CbBmDevice.SelectedIndex;
            int modeIdx = CbBmMode.SelectedIndex;
            if (devIdx < 0 || modeIdx < 0 || modeIdx >= DeckLinkOutputService.CommonModes.Count)
            {
                RevertBlackMagicToggle("No device or video mode selected.", silent: false);
                return;
            }
            var mode = DeckLinkOutputService.CommonModes[modeIdx];
            // Alpha mode defaults to 1 when nothing is selected. Mode 0 needs no external keyer
            // and sends opaque fill; modes 1 and 2 ask the device for keying.
            _bmAlphaMode = CbBmAlpha.SelectedIndex < 0 ? 1 : CbBmAlpha.SelectedIndex;
            bool wantKeyer = _bmAlphaMode != 0;

            _bmKeyerActive = wantKeyer;
            _deckLink = new DeckLinkOutputService();
            _deckLink.Status += msg => Dispatcher.UIThread.Post(() => { });
            // The combo index is passed as the device index, so it relies on the combo items being
            // in the same order as GetDevices returned them.
            if (!_deckLink.Start(devIdx, mode.Mode, wantKeyer, out double detectedFps, out string err))
            {
                _deckLink = null;
                RevertBlackMagicToggle("BlackMagic failed to start.: " + err, silent: false);
                return;
            }

            EnsureBmFillCanvas();

            var (fw, fh) = _deckLink.FrameSize;
            int bytes = fw * fh * 4;
            _bmPixels = new byte[bytes];
            _bmFillRtb = null;
            _bmFillScaleRtb = null;
            // Six history buffers hold the current frame plus the five older frames that the
            // largest key offset needs.
            _bmHistory = new byte[6][];
            for (int i = 0; i < 6; i++) _bmHistory[i] = new byte[bytes];
            _bmHistoryHead = 0; _bmHistoryCount = 0;
            _bmComposed = new byte[bytes];

            // A detected rate outside (0, 120] falls back to 25 fps for the capture timer.
            double fps = detectedFps > 0 && detectedFps <= 120 ? detectedFps : 25.0;
            _bmTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0 / fps) };
            _bmTimer.Tick += (_, _) => CaptureAndPushBlackMagic(fw, fh);
            _bmTimer.Start();
            // One frame is pushed at once instead of waiting for the first timer tick.
            CaptureAndPushBlackMagic(fw, fh);
        }

        private void StopBlackMagic()
        {
            // The timer is stopped first so no tick runs against a stopped device or buffers that
            // have been dropped.
            _bmTimer?.Stop(); _bmTimer = null;
            _deckLink?.Stop(); _deckLink = null;
            MaybeDestroyBmFillCanvas();
            _bmFillRtb?.Dispose(); _bmFillRtb = null;
            _bmFillScaleRtb?.Dispose(); _bmFillScaleRtb = null;
            _bmPixels = null;
            _bmHistory = null;
            _bmComposed = null;
            _bmHistoryHead = 0; _bmHistoryCount = 0;
        }
        private void RevertBlackMagicToggle(string message, bool silent = false)
        {
            // The flag is raised around the programmatic uncheck so OnToggleBlackMagic ignores it.
            _bmStarting = true;
            ToggleBlackMagic.IsChecked = false;
            _bmStarting = false;
            if (!silent) ShowError(message);
        }

        private void CaptureAndPushBlackMagic(int frameW, int frameH)
        {
            if (_deckLink is null || _bmPixels is null || _bmFillCanvas is null) return;
            try
            {
                var surface = _bmFillCanvas;
                int w = Math.Max(1, (int)Math.Round(surface.Width));
                int h = Math.Max(1, (int)Math.Round(surface.Height));
                // The capture pipeline matches CaptureCombined4K: bake shadows, add dynamic
                // shadows only for this render, then render into a target reused until the canvas
                // size changes.
                BakeShadows(surface);
                var dynShadows = AddDynamicShadows(surface);
                try
                {
                    if (dynShadows.Count > 0) { try { surface.InvalidateMeasure(); surface.InvalidateArrange(); surface.Measure(new Size(surface.Width, surface.Height)); surface.Arrange(new Rect(0, 0, surface.Width, surface.Height)); } catch { } }
                    if (_bmFillRtb is null || _bmFillRtb.PixelSize.Width != w || _bmFillRtb.PixelSize.Height != h)
                    {
                        _bmFillRtb?.Dispose();
                        _bmFillRtb = new RenderTargetBitmap(new PixelSize(w, h), new Vector(96, 96));
                    }
                    _bmFillRtb.Render(surface);
                }
                finally { RemoveDynamicShadows(dynShadows); }

                RenderTargetBitmap srcRtb;
                if (w == frameW && h == frameH)
                {
                    srcRtb = _bmFillRtb;
                }
                else
                {
                    // The scale target is created once per output session, since StartBlackMagic
                    // clears it and the frame size is fixed while running.
                    if (_bmFillScaleRtb is null)
                    {
                        _bmFillScaleRtb = new RenderTargetBitmap(new PixelSize(frameW, frameH), new Vector(96, 96));
                    }
                    using (var dc = _bmFillScaleRtb.CreateDrawingContext())
                        dc.DrawImage(_bmFillRtb, new Rect(0, 0, w, h), new Rect(0, 0, frameW, frameH));
                    srcRtb = _bmFillScaleRtb;
                }

                // The buffer is pinned so CopyPixels can write into it through a raw pointer, with
                // a stride of frameW * 4 bytes.
                var fillHandle = System.Runtime.InteropServices.GCHandle.Alloc(_bmPixels, System.Runtime.InteropServices.GCHandleType.Pinned);
                try
                {
                    srcRtb.CopyPixels(new PixelRect(0, 0, frameW, frameH), fillHandle.AddrOfPinnedObject(), _bmPixels.Length, frameW * 4);
                }
                finally
                {
                    fillHandle.Free();
                }

                // Mode 2 sends straight alpha and mode 0 sends opaque fill; mode 1 leaves the
                // premultiplied pixels as rendered.
                if (_bmAlphaMode == 2) UnpremultiplyBgra(_bmPixels);
                else if (_bmAlphaMode == 0) ForceOpaqueAlpha(_bmPixels);

                PushFrameWithOffset(_bmPixels);
            }
            catch (Exception) { }
        }

        private void PushFrameWithOffset(byte[] fill)
        {
            if (_deckLink is null) return;
            // Every frame goes into history first, so a delay of 0 would read back this same
            // frame.
            if (_bmHistory is not null && fill.Length == _bmHistory[0].Length)
            {
                Buffer.BlockCopy(fill, 0, _bmHistory[_bmHistoryHead], 0, fill.Length);
                _bmHistoryHead = (_bmHistoryHead + 1) % 6;
                _bmHistoryCount++;
            }

            int offset = _bmKeyOffset;
            // With no offset the fill is sent as is; otherwise a mixed frame is built in
            // _bmComposed.
            if (offset == 0 || _bmHistory is null || _bmComposed is null) { _deckLink.PushFrame(fill); return; }

            int keyDelay = Math.Abs(offset);
            var oldFill = GetHistoryFrame(keyDelay) ?? fill;
            // A positive offset takes colour from now and alpha from offset frames back, so the
            // key lags the fill. A negative offset does the reverse. Until enough history exists,
            // the current frame is used.
            byte[] colorSrc = offset > 0 ? fill : oldFill;
            byte[] alphaSrc = offset > 0 ? oldFill : fill;
            var out4 = _bmComposed;
            int total = out4.Length;
            for (int i = 0; i < total; i += 4)
            {
                out4[i] = colorSrc[i]; out4[i + 1] = colorSrc[i + 1]; out4[i + 2] = colorSrc[i + 2];
                out4[i + 3] = alphaSrc[i + 3];
            }
            _deckLink.PushFrame(out4);
        }

        private byte[]? GetHistoryFrame(int n)
        {
            if (_bmHistory is null) return null;
            if (n >= _bmHistoryCount || n >= 6) return null;
            // Head points past the newest frame. For example, with head 2 and n 0 the index is 1;
            // with head 0 and n 1 it is -2, which wraps to 4.
            int idx = (_bmHistoryHead - 1 - n) % 6;
            if (idx < 0) idx += 6;
            return _bmHistory[idx];
        }

        private void OnBmKeyOffsetChanged(object s, NumericUpDownValueChangedEventArgs e) => _bmKeyOffset = Math.Clamp((int)(NudBmKeyOffset.Value ?? 0), -5, 5);

        private void OnBmAlphaModeChanged(object? sender, SelectionChangedEventArgs? e)
        {
            if (CbBmAlpha.SelectedIndex < 0) return;
            _bmAlphaMode = CbBmAlpha.SelectedIndex;
            bool wantKeyer = _bmAlphaMode != 0;
            // The keyer is chosen only at start, so the device restarts only when the mode
            // switches between 0 and non-zero. Switching between 1 and 2 changes only per-frame
            // processing.
            if (_deckLink != null && wantKeyer != _bmKeyerActive) { StopBlackMagic(); StartBlackMagic(); }
        }
        private void OnBmKeyOffsetWheel(object sender, PointerWheelEventArgs e)
        {
            int cur = (int)(NudBmKeyOffset.Value ?? 0);
            int step = e.Delta.Y > 0 ? 1 : -1;
            NudBmKeyOffset.Value = Math.Clamp(cur + step, -5, 5);
            e.Handled = true;
        }

        private void OnBmReinit(object? sender, RoutedEventArgs? e)
        {
            // Reinit does nothing unless output is currently switched on.
            if (ToggleBlackMagic.IsChecked != true) return;
            StopBlackMagic();
            StartBlackMagic();
        }

        private static void UnpremultiplyBgra(byte[] p)
        {
            for (int i = 0; i < p.Length; i += 4)
            {
                byte a = p[i + 3];
                // Fully transparent and fully opaque pixels need no change. For example, a = 128
                // and c = 64 gives 64*255/128 = 127. Min caps values where a colour exceeds alpha.
                if (a == 0 || a == 255) continue;
                p[i] = (byte)Math.Min(255, p[i] * 255 / a);
                p[i + 1] = (byte)Math.Min(255, p[i + 1] * 255 / a);
                p[i + 2] = (byte)Math.Min(255, p[i + 2] * 255 / a);
            }
        }

        private static void ForceOpaqueAlpha(byte[] p)
        {
            for (int i = 3; i < p.Length; i += 4) p[i] = 255;
        }

        private static void StraightApplyBackground(byte[] p, byte bg0, byte bg1, byte bg2)
        {
            for (int i = 0; i < p.Length; i += 4)
            {
                // Fully transparent pixels take the background colour; all others keep their
                // colour, and every pixel ends opaque.
                if (p[i + 3] == 0) { p[i] = bg0; p[i + 1] = bg1; p[i + 2] = bg2; }
                p[i + 3] = 255;
            }
        }

        private static void CompositeOverBackground(byte[] p, byte bg0, byte bg1, byte bg2)
        {
            for (int i = 0; i < p.Length; i += 4)
            {
                // Adds the background weighted by the uncovered part to the premultiplied colour.
                // For example, a = 0 gives the full background and a = 255 leaves the pixel
                // unchanged.
                int rem = 255 - p[i + 3];
                p[i] = (byte)Math.Min(255, p[i] + bg0 * rem / 255);
                p[i + 1] = (byte)Math.Min(255, p[i + 1] + bg1 * rem / 255);
                p[i + 2] = (byte)Math.Min(255, p[i + 2] + bg2 * rem / 255);
                p[i + 3] = 255;
            }
        }
        private void EnsureWebServerRunning()
        {
            // A running server is left alone, so changes to the adapter or port take effect only
            // through a path that stops it first.
            if (_webServer.IsRunning) return;
            try
            {
                int adapterIdx = CbAdapter.SelectedIndex;
                string iface = adapterIdx >= 0 && adapterIdx < _adapters.Count ? _adapters[adapterIdx].Item2 : "0.0.0.0";
                // A port that is not a number or lies outside 1..65535 falls back to 5005. For
                // example, "70000" gives 5005.
                if (!int.TryParse(TxtPort.Text?.Trim(), out int port) || port < 1 || port > 65535) port = 5005;
                _webServer.Elements = _elements;
                _webServer.BackgroundColor = BackgroundPresets.Presets[_bgColorIndex].CssColor;
                _webServer.ShowElements = false;
                _webServer.Start(iface, port);
                // The binding is recorded as "iface:port". Start errors are shown in the URL text
                // box instead of being raised.
                _appliedWebBinding = $"{iface}:{port}";
                TxtServerUrl.Text = _webServer.BoundAddress ?? "";
            }
            catch (Exception ex)
            {
                TxtServerUrl.Text = "Server error: " + ex.Message;
            }
        }
    }
}
