/*
 * Maps remote control commands and settings onto the main window's outputs. Template
 * start/stop/toggle and data-row commands go to the multi-player window in multi mode. Otherwise
 * they act on the single main template and refresh every active output. Render requests that
 * arrive during a title animation are merged in pending flags and flushed once the animation ends.
 * At window open, the device lists are filled before saved settings are applied, so stored indices
 * can be checked against them; GatherSettings builds the object that is saved back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Markup.Xaml;
using System.Text.Json;
using SelreNia.Models;
using SelreNia.Services;
using ValsaRo.Licensing;

namespace SelreNia.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>Sablon indítás/leállítás és adatsor-léptetés vezérlés: (sikeres?, hibaüzenet).</summary>
        private (bool ok, string? error) ExecuteTemplateControl(string tag, string action)
        {
            // Only these three actions count as template commands. Any other action falls through
            // to the data-step branch below, where anything but "datanext" steps backward.
            if (action == "templatestart" || action == "templatestop" || action == "templatetoggle")
            {
                // multiban a teljes sablon OnAir-je a PlayerWindow animációjával
                if (_multiMode && _multiPlayerWindow != null)
                {
                    // In multi mode the tag names a player template and the multi-player window's
                    // result is returned unchanged. None of the main-template checks below run in
                    // that case.
                    return action == "templatetoggle"
                        ? _multiPlayerWindow.TogglePlayByName(tag)
                        : _multiPlayerWindow.SetPlay(tag, play: action == "templatestart");
                }
                // An unnamed main template is addressed as "(main)", matched case-insensitively;
                // the same rule appears in the data-row and snapshot code.
                var mainName = string.IsNullOrEmpty(_main.Name) ? "(main)" : _main.Name;
                if (!string.Equals(tag, mainName, StringComparison.OrdinalIgnoreCase))
                    return (false, $"template '{tag}' not active");
                // The slideshow and a running animation are checked before any state is computed,
                // so a command that comes in mid-transition is refused instead of queued.
                if (_slideShow.IsPlaying) return (false, "slideshow is playing");
                if (_titleAnimating) return (false, "animation in progress");
                // Toggle inverts the current visibility, and start/stop set it outright. Example:
                // hidden with "templatetoggle" gives show = true.
                bool show = action == "templatetoggle" ? !_showElements : action == "templatestart";
                // Only showing needs an output; hiding is always allowed even when nothing is on
                // air.
                if (show && !IsAnyOutputActive())
                    return (false, "no active output (enable External Monitor, Web Panel, BlackMagic or Combined 4K)");
                // A request for the state the title is already in succeeds as a no-op, so no
                // second animation starts.
                if (show == _showElements) return (true, null);
                if (show) TitleIn(); else TitleOut();
                // Locks the title for the length of the animation that was just started.
                LockTitleDuringAnimation(show);
                return (true, null);
            }

            // datanext / dataprev
            bool next = action == "datanext";
            if (_multiMode && _multiPlayerWindow != null)
                return _multiPlayerWindow.StepExcel(tag, next);
            // From here the main template is stepped. The tag and loaded-data checks match
            // ExecuteDataRowControl.
            var name = string.IsNullOrEmpty(_main.Name) ? "(main)" : _main.Name;
            if (!string.Equals(tag, name, StringComparison.OrdinalIgnoreCase))
                return (false, $"template '{tag}' not active");
            if (!_main.Excel.IsLoaded) return (false, "no data loaded");
            // NextRow/PreviousRow return false at the edge of the data, which is reported as an
            // error instead of wrapping around.
            var stepped = next ? _main.NextRow() : _main.PreviousRow();
            if (!stepped) return (false, next ? "already at last row" : "already at first row");
            UpdateExcelRowIndicatorOnly();
            // fill: true refreshes the outputs with existing element conditions preserved.
            RefreshActiveOutputs(_main.Elements, fill: true);
            return (true, null);
        }

        /// <summary>datarow:value vezérlés – a sablon Excel-sorának ugrás a megadott sorszámra
        /// (1-től számozva). Multiban a player-név szerint, mint a dataprev/datanext.</summary>
        private (bool ok, string? error) ExecuteDataRowControl(string tag, string value)
        {
            // Parsing is culture-invariant after trimming, and the value must be at least 1.
            // Examples: " 3 " gives 3, while "0", "-2" and "abc" are rejected.
            if (!int.TryParse(value.Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var row) || row < 1)
                return (false, $"datarow: invalid value (expected a row number of at least 1)");

            // In multi mode the range check is left to the player window; the upper bound below
            // applies only to the main template.
            if (_multiMode && _multiPlayerWindow != null)
                return _multiPlayerWindow.SetDataRow(tag, row);

            var name = string.IsNullOrEmpty(_main.Name) ? "(main)" : _main.Name;
            if (!string.Equals(tag, name, StringComparison.OrdinalIgnoreCase))
                return (false, $"template '{tag}' not active");
            if (!_main.Excel.IsLoaded) return (false, "no data loaded");
            // Example: with TotalRows = 10, row 10 is accepted and row 11 is rejected.
            if (row > _main.Excel.TotalRows)
                return (false, $"row {row} is beyond the last row ({_main.Excel.TotalRows})");
            // Unlike the step branch, this path calls ApplyExcelToModules itself after setting the
            // row.
            _main.Excel.SetRow(row);
            _main.ApplyExcelToModules();
            UpdateExcelRowIndicatorOnly();
            RefreshActiveOutputs(_main.Elements, fill: true);
            return (true, null);
        }

        /// <summary>Csak a sorjelző és a léptető gombok engedélyezésének frissítése.</summary>
        private void UpdateExcelRowIndicatorOnly()
        {
            // The back button is enabled only above row 1, and forward only below TotalRows.
            BtnPrevRow.IsEnabled = _excelReader.CurrentRow > 1;
            BtnNextRow.IsEnabled = _excelReader.CurrentRow < _excelReader.TotalRows;
            // The label shows both numbers one higher than stored. Example: CurrentRow 3 and
            // TotalRows 10 display "4 / 11".
            TxtRowIndicator.Text = $"{_excelReader.CurrentRow + 1} / {_excelReader.TotalRows + 1}";
        }

        /// <summary>Végrehajtott vezérlés utáni tennivalók: WS-értesítés a konkrét elemről (a
        /// vezérlő appok szinkronizálódnak), plusz effektjének megfelelő frissítés.</summary>
        private void ApplyControlEffect(ControlEffect ef, VisualElement e, List<VisualElement> owner)
        {
            // Each effect does its own output work. Clock and ticker effects only set element
            // state and broadcast to web clients; they cause no re-render here.
            switch (ef)
            {
                case ControlEffect.ClockStart:   // indítás / leállítás / szüneteltetés
                case ControlEffect.ClockStop:
                case ControlEffect.ClockPause:
                    // One effect value is mapped to both the broadcast verb and the state stored
                    // on a clock element. Example: ClockPause gives "pause" and "Paused".
                    string cAction = ef == ControlEffect.ClockStop ? "stop"
                        : ef == ControlEffect.ClockStart ? "start" : "pause";
                    string state = ef == ControlEffect.ClockStop ? "Stopped"
                        : ef == ControlEffect.ClockStart ? "Running" : "Paused";
                    // Only ClockElement instances get the run state, but the broadcast goes out by
                    // name for any element type.
                    if (e is ClockElement cle) cle.ClockRunState = state;
                    _webServer.BroadcastClockControl(cAction, e.Name);
                    break;

                // Clients get the pending ticker text if there is one, else the current text, else
                // an empty string, so a null is never sent.
                case ControlEffect.TickerContent:
                {
                    // a WS-klienseknek elküldjük a függő (vagy az aktuális) szöveget
                    if (e is TickerElement tc)
                        _webServer.BroadcastTickerPending(tc.Uid, tc.PendingText ?? tc.Text ?? "");
                    break;
                }

                // Refreshes the modules window's state display, then jumps into the render cases
                // so a visibility change also re-renders.
                case ControlEffect.ModuleVisibility:
                    _modulesWindow?.RefreshStates();
                    goto case ControlEffect.Render;

                case ControlEffect.Render:
                case ControlEffect.RenderFull:
                case ControlEffect.RenderImage:
                    // In multi mode the image cache is rebuilt only for RenderImage, and a full
                    // render is asked for on RenderFull or ModuleVisibility.
                    if (_multiMode && _multiPlayerWindow != null)
                        _multiPlayerWindow.ApplyModuleRender(e,
                            cache: ef == ControlEffect.RenderImage,
                            full: ef == ControlEffect.RenderFull || ef == ControlEffect.ModuleVisibility);
                    else
                        ApplyMainRenderEffect(ef);
                    break;
            }
        }

        /// <summary>A fő sablon kimenetének frissítése az effektnek megfelelően; a kérések
        /// összegződnek, animáció alatt az animáció végére halasztva.</summary>
        private void ApplyMainRenderEffect(ControlEffect ef)
        {
            // The flags are only ever set here, so several requests before a flush are merged into
            // one render. Example: RenderImage then RenderFull gives one flush with both the cache
            // rebuild and the full render.
            _pendingRender = true;
            if (ef == ControlEffect.RenderImage) _pendingRenderImageCache = true;
            if (ef == ControlEffect.RenderFull) _pendingRenderFull = true;
            if (ef == ControlEffect.ModuleVisibility)
            {
                _pendingRenderFull = true;
                // láthatóság: az élő előnézet is frissüljön
                _pendingRenderLivePreview = true;
            }

            // _titleAnimEndUtc marks when the current title animation ends; a value in the past
            // means no animation is running and the flush happens at once.
            var remaining = _titleAnimEndUtc - DateTime.UtcNow;
            if (remaining > TimeSpan.Zero)
            {
                // A new request during an animation replaces the earlier timer rather than adding
                // a second one, so only one deferred flush stays scheduled.
                _pendingRenderTimer?.Stop();
                // The timer fires 20 ms after the animation end. Example: 300 ms remaining gives a
                // 320 ms interval.
                _pendingRenderTimer = new DispatcherTimer { Interval = remaining + TimeSpan.FromMilliseconds(20) };
                _pendingRenderTimer.Tick += (_, _) =>
                {
                    // The timer stops itself and is cleared so it fires once; the check on the
                    // timer field above relies on the field being null again.
                    _pendingRenderTimer?.Stop();
                    _pendingRenderTimer = null;
                    FlushPendingMainRender();
                };
                _pendingRenderTimer.Start();
                return;
            }
            FlushPendingMainRender();
        }

        /// <summary>A halasztott renderelések lefuttatása (animáció vége után).</summary>
        private void FlushPendingMainRender()
        {
            // Returns without doing anything if a flush already ran, which covers a timer firing
            // after an immediate flush.
            if (!_pendingRender) return;
            // The flags are copied to locals and all cleared before any rendering, so requests
            // made during the render start a new batch.
            bool imgCache = _pendingRenderImageCache;
            bool full = _pendingRenderFull;
            bool livePreview = _pendingRenderLivePreview;
            _pendingRender = _pendingRenderImageCache = _pendingRenderFull = _pendingRenderLivePreview = false;
            // The web server's image cache is rebuilt before the outputs refresh.
            if (imgCache) _webServer.BuildImageCache();
            // full → teljes újrarenderelés
            RefreshActiveOutputs(_elements, fill: !full);
            // élő előnézet újrarajzolása (láthatóság-változásnál)
            if (livePreview) RefreshLivePreview();
        }

        /// <summary>Aktív kimenetek (előnézet, külső monitor, BlackMagic, key, Web Panel) frissítése.</summary>
        private void RefreshActiveOutputs(List<VisualElement> elements, bool fill)
        {
            // In multi mode only the layer output is refreshed; the element list passed in is not
            // used on that path.
            if (_multiMode && _multiPlayerWindow != null)
            {
                _multiPlayerWindow.RefreshLayerOutput(fill);
                return;
            }
            // 1. Preview – mindig frissül
            CompositionRenderer.Render(PreviewCanvas, elements, _showElements, preserveConditions: fill);

            // 2. Külső képernyő – ha nyitva van
            if (_outputWindow != null)
                CompositionRenderer.Render(_outputWindow.Canvas, elements, _showElements, preserveConditions: fill);

            // 3–5. BlackMagic fill, key, Web Panel
            BmFillRender(elements, _showElements, fill);
            // The web server gets the element list before NotifyClients, so clients are notified
            // about the current list.
            KeyRender(elements, _showElements, fill);
            _webServer.Elements = elements;
            _webServer.NotifyClients(fill);
        }

        /// <summary>Sablonok pillanatképe a vezérlő appoknak: multiban a player-sablonok,
        /// egyébként a fő sablon (ha van eleme).</summary>
        private List<InspectTemplate> BuildInspectSnapshot()
        {
            // Returns an empty list when not in multi mode and the main template has no elements.
            var list = new List<InspectTemplate>();
            if (_multiMode && _multiPlayerWindow != null)
                list.AddRange(_multiPlayerWindow.GetInspectTemplates());
            else if (_main.Elements.Count > 0)
                list.Add(new InspectTemplate
                {
                    Name = string.IsNullOrEmpty(_main.Name) ? "(main)" : _main.Name,
                    FilePath = string.IsNullOrEmpty(_main.FilePath) ? "" : Path.GetFullPath(_main.FilePath),
                    LayerId = 0,
                    Source = "main",
                    Visible = _showElements,
                    Animating = _titleAnimating,
                    Elements = _main.Elements.ToList()
                });
            // In the main-template entry, Elements is a new list made by ToList, but the element
            // objects in it are the same ones the template holds.
            return list;
        }

        // ══════════════════════════════════════════════════════════════════
        // Drop
        // ══════════════════════════════════════════════════════════════════
        private void OnPreviewDragOver(object? sender, DragEventArgs e)
        {
            // Only drags that carry files show the copy cursor; all others are refused.
            e.DragEffects = e.DataTransfer != null && e.DataTransfer.Contains(DataFormat.File)
                ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void OnPreviewDrop(object? sender, DragEventArgs e)
        {
            // Checks again on drop, since the drag-over result is only a cursor hint.
            if (e.DataTransfer == null || !e.DataTransfer.Contains(DataFormat.File)) return;

            var files = e.DataTransfer.TryGetFiles();
            if (files == null) return;

            foreach (var file in files)
            {
                // The extension is lower-cased, so ".SelReniaTemplate" matches too.
                var ext = Path.GetExtension(file.Name)?.ToLowerInvariant();
                // Only the first template file in the drop is handled; the loop breaks after it,
                // whether the load worked or failed, and other files are ignored.
                if (ext == ".selreniatemplate")
                {
                    try
                    {
                        // The path and JSON content are stored before parsing, which is the same
                        // order ApplySettings uses when reloading a saved template.
                        var path = file.Path.LocalPath;
                        _xmlFilePath = path;
                        _xmlContent = TemplatePackage.ReadJson(path);
                        ParseAndLoad(_xmlContent);
                        TxtXmlFile.Text = Path.GetFileNameWithoutExtension(path);
                    }
                    catch (Exception ex) { ShowError("Template load error: " + ex.Message); }
                    break;
                }
            }
        }

        // ══════════════════════════════════════════════════════════════════
        // Init
        // ══════════════════════════════════════════════════════════════════
        private async void OnWindowOpened(object? sender, EventArgs e)
        {
            // Order matters: monitors, adapters and BlackMagic devices are listed first, because
            // ApplySettings checks saved indices against those combo-box item counts.
            try
            {
                LoadMonitors();
                LoadNetworkAdapters();
                LoadBlackMagicDevices();
                BuildBackgroundButtons();
                StartTickerFileWatcher();

                // The expiry check is awaited before the update check and before settings are
                // loaded.
                await CheckExpiryAndQuitIfNeededAsync();

                // frissítés keresése (ha hiba van, vagy nincs új verzió, akkor sem bántjuk a felhasználót)
                await CheckForUpdateAsync();

                // If any step throws, it is logged and the steps after it are skipped, so for
                // example the web server may not be started.
                var saved = AppSettings.Load();
                ApplySettings(saved);

                // EnsureWebServerRunning comes after ApplySettings, which has already put the
                // saved port into TxtPort and set the control key.
                EnsureWebServerRunning();

                UpdateClockTimerButton();
            }
            catch (Exception ex)
            {
                SelreNia.Services.CrashGuard.Log("WindowOpened", ex);
            }
        }

        private async Task CheckForUpdateAsync()
        {
            try
            {
                var currentVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
                var latestVersion = await GetLatestVersionAsync();

                // A null result (no version found) ends the check quietly.
                if (latestVersion == null)
                    return;

                // The dialog opens only for a strictly newer version; an equal or older one does
                // nothing.
                if (latestVersion <= currentVersion)
                    return;

                var dlg = new UpdateForm(
                    $"New version is available.\n\n" +
                    $"Latest version: {latestVersion}\n" +
                    $"Installed version: {currentVersion}",
                    "https://updates.example");

                // The dialog is modal to this window, so the awaiting OnWindowOpened does not load
                // settings until it closes.
                await dlg.ShowDialog(this);
            }
            catch (Exception)
            {
                // szándékosan csendes: a frissítés-keresés hibája nem zavarja a felhasználót
            }
        }

        // ── Beállítások ───────────────────────────────────────────────────
        private void ApplySettings(AppSettings s)
        {
            // ControlKey is copied to the web server as it is stored.
            _webServer.ControlKey = s.ControlKey;
            // a vezérlés engedélyezett, ha a távvezérlés vagy a sablon-távvezérlés be van kapcsolva
            _webServer.ControlEnabled = s.ControlEnabled || s.RemoteTemplatesEnabled;
            // slideshow fade hosszak
            if (s.SlideshowFadeInMs > 0) SlideshowKeyFadeInDurationMs = s.SlideshowFadeInMs;
            // Zero or negative fade lengths are ignored, so the current durations stay.
            if (s.SlideshowFadeOutMs > 0) SlideshowKeyFadeOutDurationMs = s.SlideshowFadeOutMs;

            // Háttér
            if (s.BackgroundIndex >= 0 && s.BackgroundIndex < BackgroundPresets.Presets.Length)
                SelectBackground(s.BackgroundIndex);

            // XML betöltés
            if (!string.IsNullOrEmpty(s.XmlFilePath) && File.Exists(s.XmlFilePath))
            {
                // A template that fails to load falls back to the default template instead of
                // leaving the window empty.
                try
                {
                    _xmlFilePath = s.XmlFilePath;
                    _xmlContent = TemplatePackage.ReadJson(_xmlFilePath);
                    ParseAndLoad(_xmlContent);
                    // After parsing, ticker file sources are reloaded and the preview, output
                    // window and web clients are all refreshed.
                    ReloadTickerFileSources();
                    RefreshPreview();
                    RefreshOutputWindow();
                    _webServer.NotifyClients(false);

                    TxtXmlFile.Text = Path.GetFileNameWithoutExtension(_xmlFilePath);
                }
                catch { LoadDefaultXml(); }
            }
            else
            {
                // Also used when no template path is saved or the file no longer exists.
                LoadDefaultXml();
            }

            // Mentett adatforrás betöltése
            if (s.DataSource != null)
                _ = LoadSavedDataSourceAsync(s.DataSource);

            // Monitor indexek validálása
            if (s.MonitorIndex >= 0 && s.MonitorIndex < CbMonitor.Items.Count)
                CbMonitor.SelectedIndex = s.MonitorIndex;
            // Each saved index is applied only if it is within the current item count. Otherwise
            // the combo box keeps its selection, which happens when, for example, a monitor has
            // been unplugged.
            if (s.KeyMonitorIndex >= 0 && s.KeyMonitorIndex < CbKeyMonitor.Items.Count)
                CbKeyMonitor.SelectedIndex = s.KeyMonitorIndex;

            // Külső monitor fill/key render mód + kulcsolás-kiegyenlítés
            _extFillStraight = s.ExternalFillStraight;
            // Here "straight" maps to index 1. The Combined 4K combo box below uses the opposite
            // order, where straight is index 0.
            CbExtFillMode.SelectedIndex = s.ExternalFillStraight ? 1 : 0;
            // The offset is clamped to -5..5 before it reaches the field and the spinner. Example:
            // a saved 8 becomes 5.
            _extKeyOffset = Math.Clamp(s.ExternalKeyOffset, -5, 5);
            NudExtKeyOffset.Value = _extKeyOffset;

            // BlackMagic beállítások
            if (s.BlackMagicDeviceIndex >= 0 && s.BlackMagicDeviceIndex < CbBmDevice.Items.Count)
                CbBmDevice.SelectedIndex = s.BlackMagicDeviceIndex;
            if (s.BlackMagicModeIndex >= 0 && s.BlackMagicModeIndex < CbBmMode.Items.Count)
                CbBmMode.SelectedIndex = s.BlackMagicModeIndex;
            // The combo box and the field get the same alpha mode, clamped to 0..2.
            CbBmAlpha.SelectedIndex = Math.Clamp(s.BlackMagicAlphaMode, 0, 2);
            _bmAlphaMode = Math.Clamp(s.BlackMagicAlphaMode, 0, 2);
            // The BlackMagic key offset gets the same -5..5 clamp as the external key offset.
            NudBmKeyOffset.Value = Math.Clamp(s.BlackMagicKeyOffset, -5, 5);
            _bmKeyOffset = Math.Clamp(s.BlackMagicKeyOffset, -5, 5);

            // Combined 4K beállítások
            if (s.Combined4KMonitorIndex >= 0 && s.Combined4KMonitorIndex < Cb4kMonitor.Items.Count)
                Cb4kMonitor.SelectedIndex = s.Combined4KMonitorIndex;
            _comb4kStraight = s.Combined4KStraight;
            // Straight is index 0 here, the reverse of CbExtFillMode above.
            Cb4kFillMode.SelectedIndex = s.Combined4KStraight ? 0 : 1;
            // Both quadrant indices are clamped to 0..3 before they are stored and shown.
            _comb4kFillQuad = Math.Clamp(s.Combined4KFillQuad, 0, 3);
            _comb4kKeyQuad = Math.Clamp(s.Combined4KKeyQuad, 0, 3);
            // The combo boxes are set from the already clamped fields.
            Cb4kFillQuad.SelectedIndex = _comb4kFillQuad;
            Cb4kKeyQuad.SelectedIndex = _comb4kKeyQuad;
            // The 4K offset is clamped to -5..5 like the other key offsets.
            _comb4kOffset = Math.Clamp(s.Combined4KOffset, -5, 5);
            Nud4kOffset.Value = _comb4kOffset;

            // Adapter kiválasztása IP alapján
            if (!string.IsNullOrEmpty(s.AdapterIp))
            {
                // The adapter is matched by IP and not by index, so reordered adapters still find
                // the right one; the first match wins, and no match leaves the selection
                // unchanged.
                for (int i = 0; i < _adapters.Count; i++)
                    if (_adapters[i].Ip == s.AdapterIp) { CbAdapter.SelectedIndex = i; break; }
            }

            // Port
            if (s.Port > 0 && s.Port <= 65535)
                TxtPort.Text = s.Port.ToString();

            // Animáció beállítások
            _showElements = s.TitleVisible;
            // The play button is updated right after _showElements is set so it shows the restored
            // visibility.
            UpdateTitlePlayButton();
            // The saved loop flag is used only when no slide list loads; a loaded list replaces it
            // with its own Loop value.
            _slideLoop = s.SlideShowLoop;
            if (!string.IsNullOrEmpty(s.SlideShowListPath) && File.Exists(s.SlideShowListPath))
            {
                try
                {
                    _lastSlideListPath = s.SlideShowListPath;
                    var lst = SlideShowList.Load(_lastSlideListPath);
                    // Slides whose files no longer exist are dropped, so the status count shows
                    // only the slides that can be played.
                    _slideItems = lst.Items.Where(i => File.Exists(i.FilePath)).ToList();
                    _slideLoop = lst.Loop;
                    TxtSlidesStatus.Text = $"{_slideItems.Count} slides loaded";
                }
                catch { TxtSlidesStatus.Text = ""; }
            }

            // Preview mode
            TogglePreviewMode.IsChecked = s.PreviewShowOnAir;
            // The preview mode is applied right after the toggle is set from the saved value.
            UpdatePreviewMode();

            // Dizájn szekció összecsukott állapota
            TemplateBody.IsVisible = s.TemplateSectionExpanded;
            // The arrow glyph is kept in step with whether the template section body is visible.
            BtnTemplateHeader.Content = s.TemplateSectionExpanded ? "▾" : "▸";

            // ── Kimenetek visszatöltése a Dispatcher-en átütemezve ──
            Dispatcher.UIThread.Post(() =>
            {
                // Restoring outputs is posted at Loaded priority instead of run inline. The
                // license state is applied after it, so BlackMagic or 4K turned on here are
                // switched off again if NorneTra.IsActivated is false.
                RestoreSavedOutputs(s);
                ApplyLicenseState(NorneTra.IsActivated);
            }, DispatcherPriority.Loaded);
        }

        /// <summary>Mentett kimenetek visszatöltése: Web Panel, külső monitor, külső key,
        /// BlackMagic, Combined 4K.</summary>
        private void RestoreSavedOutputs(AppSettings s)
        {
            // Each output is turned on through its toggle. If the toggle is already checked,
            // setting it again changes nothing, so the output is opened directly when it is not
            // yet running.
            if (s.WebPanelOn)
            {
                if (!ToggleWebPanel.IsChecked) ToggleWebPanel.IsChecked = true;
                else if (!_webServer.OutputEnabled) EnableWebOutput();
            }
            if (s.ExternalScreenOn)
            {
                if (!ToggleExternalScreen.IsChecked) ToggleExternalScreen.IsChecked = true;
                else if (_outputWindow == null) OpenOutputWindow();
            }
            if (s.ExternalKeyOn)
            {
                if (!ToggleExternalKey.IsChecked) ToggleExternalKey.IsChecked = true;
                else if (_keyWindow == null) OpenKeyWindow();
            }
            // BlackMagic and Combined 4K are restored only through their toggles; nothing here
            // opens them directly when already checked.
            if (s.BlackMagicOn && !ToggleBlackMagic.IsChecked) ToggleBlackMagic.IsChecked = true;
            if (s.Combined4KOn && !ToggleComb4k.IsChecked) ToggleComb4k.IsChecked = true;
        }

        /// <summary>A ténylegesen engedélyezett kimenetek szinkronba hozása a
        /// kapcsoló-állapottal (kettős megnyitás megelőzése).</summary>
        private void SyncOutputsFromToggles()
        {
            // Only the web panel and external screen are synced, and the web output is enabled
            // only when the server is running.
            if (ToggleWebPanel.IsChecked && _webServer.IsRunning && !_webServer.OutputEnabled)
                EnableWebOutput();
            if (ToggleExternalScreen.IsChecked && _outputWindow == null)
                OpenOutputWindow();
        }

        /// <summary>A hardver-kimenetek (BlackMagic fill+key és 4K kombinált kimenet) csak
        /// érvényes licenccel; érvénytelen licencnél ki is kapcsoljuk őket.</summary>
        public void ApplyLicenseState(bool valid)
        {
            // An invalid license turns both hardware outputs off and disables their toggles. A
            // valid license only enables them again and does not turn them back on.
            if (!valid)
            {
                if (ToggleBlackMagic.IsChecked) ToggleBlackMagic.IsChecked = false;
                if (ToggleComb4k.IsChecked) ToggleComb4k.IsChecked = false;
            }
            ToggleBlackMagic.IsEnabled = valid;
            ToggleComb4k.IsEnabled = valid;
        }

        /// <summary>Háttérben licenc-ellenőrzés; türelmi időben figyelmeztetés, lejárt vagy
        /// zárolt licencnél a licencelt kimenetek letiltása.</summary>
        private async void RunBackgroundLicenseCheck()
        {
            // If the check throws, the method returns and the current license state stays as it
            // is.
            LicenseStatus status;
            try { status = await NorneTra.CheckAsync(); }
            catch { return; }
            // The result is applied on the UI thread, since the awaited check may finish on
            // another thread.
            Dispatcher.UIThread.Post(() =>
            {
                switch (status)
                {
                    case LicenseStatus.Active: ApplyLicenseState(true); break;
                    // In the grace period the outputs stay enabled and the user is only warned.
                    case LicenseStatus.GracePeriod:
                        ApplyLicenseState(true);
                        ShowLicenseInfo("Licenc-ellenőrzés esedékes",
                            "A licenced ellenőrzése esedékes. Kérlek, csatlakozz az internethez – ha a " +
                            "türelmi idő lejár, a licencelt funkciók (BlackMagic fill+key, 4K kombinált " +
                            "kimenet) letiltódnak.");
                        break;
                    // Expired and NotActivated both disable the licensed outputs; other statuses
                    // change nothing.
                    case LicenseStatus.Expired:
                    case LicenseStatus.NotActivated:
                        ApplyLicenseState(false);
                        break;
                }
            });
        }

        // egyszerű üzenetablak OK gombbal
        private void ShowLicenseInfo(string title, string text)
        {
            // Shown without blocking, owned by this window and centred on it.
            var win = new Window
            {
                Title = title, Width = 400, SizeToContent = SizeToContent.Height, CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = new SolidColorBrush(Color.Parse("#0F131E")),
                Content = new StackPanel
                {
                    Margin = new Thickness(22), Spacing = 16,
                    Children =
                    {
                        new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                            FontSize = 13, Foreground = new SolidColorBrush(Color.Parse("#FFCDD6F4")) },
                        new Button { Content = "OK", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                            Padding = new Thickness(16, 6) },
                    }
                }
            };
            // The OK button is found by position, as the second child of the panel, so reordering
            // the children would break this cast.
            var ok = ((win.Content as StackPanel)!.Children[1] as Button)!;
            ok.Click += (_, _) => win.Close();
            win.Show(this);
        }

        /// <summary>
        /// The port falls back to 5005 when the text is not an integer. A missing alpha mode
        /// selection is saved as 1, and an empty BlackMagic offset spinner as 0.
        /// </summary>
        private AppSettings GatherSettings()
        {
            // Values other windows own are carried over from the saved file, read once.
            var saved = AppSettings.Load();
            // Values from the fields on this window are saved. The last group is copied unchanged
            // from the file loaded above, so saving here does not overwrite them.
            var s = new AppSettings
            {
                XmlFilePath = _xmlFilePath,
                DataSource = _main.DataSource,
                BackgroundIndex = _bgColorIndex,
                MonitorIndex = CbMonitor.SelectedIndex,
                KeyMonitorIndex = CbKeyMonitor.SelectedIndex,
                Port = int.TryParse(TxtPort.Text?.Trim(), out var port) ? port : 5005,
                ExternalScreenOn = ToggleExternalScreen.IsChecked == true,
                ExternalKeyOn = ToggleExternalKey.IsChecked == true,
                ExternalFillStraight = _extFillStraight,
                ExternalKeyOffset = _extKeyOffset,
                WebPanelOn = ToggleWebPanel.IsChecked == true,
                BlackMagicDeviceIndex = CbBmDevice.SelectedIndex,
                BlackMagicModeIndex = CbBmMode.SelectedIndex,
                BlackMagicAlphaMode = CbBmAlpha.SelectedIndex < 0 ? 1 : CbBmAlpha.SelectedIndex,
                BlackMagicKeyOffset = (int)(NudBmKeyOffset.Value ?? 0),
                Combined4KOn = ToggleComb4k.IsChecked == true,
                Combined4KMonitorIndex = Cb4kMonitor.SelectedIndex,
                Combined4KFillQuad = _comb4kFillQuad,
                Combined4KKeyQuad = _comb4kKeyQuad,
                Combined4KStraight = _comb4kStraight,
                Combined4KOffset = _comb4kOffset,
                BlackMagicOn = ToggleBlackMagic.IsChecked == true,
                TitleVisible = _showElements,
                PreviewShowOnAir = TogglePreviewMode.IsChecked == true,
                TemplateSectionExpanded = TemplateBody.IsVisible,
                SlideShowListPath = _lastSlideListPath,
                SlideShowLoop = _slideLoop,
                ControlKey = _webServer.ControlKey,
                ControlEnabled = _webServer.ControlEnabled,
                SlideshowFadeInMs = SlideshowKeyFadeInDurationMs,
                SlideshowFadeOutMs = SlideshowKeyFadeOutDurationMs,
                AnimAutoSaveOnModuleChange = saved.AnimAutoSaveOnModuleChange,
                MultiPlayerPreviewVisible = saved.MultiPlayerPreviewVisible,
                ActivationPromptShown = saved.ActivationPromptShown,
                BasicScoreboard = saved.BasicScoreboard,
                RemoteTemplatesShowClockValues = saved.RemoteTemplatesShowClockValues,
                RemoteTemplatesEnabled = saved.RemoteTemplatesEnabled,
                MultiPlayerGridView = saved.MultiPlayerGridView,
                MultiPlayerGridCompact = saved.MultiPlayerGridCompact,
                AnimDialogWidth = saved.AnimDialogWidth,
                AnimPreviewExpanded = saved.AnimPreviewExpanded,
            };
            // Adapter IP mentése indexből
            int adapterIdx = CbAdapter.SelectedIndex;
            // The adapter IP is set only for a valid selection; otherwise AdapterIp keeps the new
            // object's default.
            if (adapterIdx >= 0 && adapterIdx < _adapters.Count)
                s.AdapterIp = _adapters[adapterIdx].Ip;

            // The caller gets the object as built; this method does not write it to disk.
            return s;
        }
    }
}
