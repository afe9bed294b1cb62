/*
 * Drives the main window's title output: it keeps an embedded web server's binding and output
 * state in step with the UI, loads templates and data sources, steps through data rows, and plays
 * the title in and out. New row data or a newly loaded template flows through UpdateExcelRow or
 * the refresh helpers, which push element text to the preview, output, fill, key and web canvases.
 * _showElements is the shared on-air flag, and its value is mirrored onto _webServer.ShowElements
 * wherever it is set. While _multiMode is set, the single-row paths return early. Timers drive
 * periodic data refresh, ticker-file polling and the lock on the title button.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ValsaRo.Licensing;
using ValsaRo.Manual;
using SelreNia.Models;
using SelreNia.Services;
using Path = Avalonia.Controls.Shapes.Path;

namespace SelreNia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebinds the running web server when the adapter or port changed; it does nothing if the
    /// server is stopped. It is async void, so callers continue without waiting for it.
    /// </summary>
    private async void RestartWebServer()
    {
        if (!_webServer.IsRunning) return;

        // The semaphore serialises overlapping restarts. A second caller waits here, then finds
        // _appliedWebBinding already equal to its binding and returns without rebinding again.
        await _webRestartLock.WaitAsync();
        try
        {
            int adapterIdx = CbAdapter.SelectedIndex;
            var ip = adapterIdx >= 0 && adapterIdx < _adapters.Count ? _adapters[adapterIdx].Ip : "0.0.0.0";
            // Text like "abc" or "70000" fails this check, so the default port is used.
            if (!int.TryParse(TxtPort.Text?.Trim(), out int port) || port < 1 || port > 65535)
                port = 5005;
            var binding = ip + ":" + port;

            // Skip the (slow) rebind when nothing relevant changed — avoids
            // rebuilding the image cache on every Settings save.
            if (binding == _appliedWebBinding)
                return;

            // Shown while the listener restarts; it is replaced by the bound address on success or
            // by the error text on failure.
            TxtServerUrl.Text = "Restarting…";
            // Run the synchronous listener stop/start off the UI thread so a
            // slow stop never leaves the app unresponsive.
            await Task.Run(() => { _webServer.Stop(); _webServer.Start(ip, port); });
            // Recorded only after Start returns, so a failed start leaves the old binding and the
            // next attempt is not skipped.
            _appliedWebBinding = binding;

            // Rebuild the image cache before serving resumes so the first
            // requests on the new listener get fully prepared images.
            if (_webServer.OutputEnabled)
                _webServer.BuildImageCache();

            TxtServerUrl.Text = _webServer.BoundAddress ?? "";
        }
        catch (Exception ex)
        {
            TxtServerUrl.Text = "Server error: " + ex.Message;
        }
        finally
        {
            // Released in finally so an exception, or the early return above, can never leave
            // later restarts blocked.
            _webRestartLock.Release();
        }
    }

    /// <summary>
    /// Starts the server if needed, then assigns the current elements and visibility before the
    /// image cache is built and clients are told to redraw.
    /// </summary>
    private void EnableWebOutput()
    {
        EnsureWebServerRunning();
        _webServer.OutputEnabled = true;
        _webServer.Elements = _elements;
        _webServer.ShowElements = _showElements;
        _webServer.BuildImageCache();
        _webServer.NotifyClients();
    }

    private void DisableWebOutput()
    {
        // With the server stopped there are no clients to clear, so the call is a no-op.
        if (!_webServer.IsRunning) return;
        _webServer.OutputEnabled = false;
        _webServer.ClearSlide();
        _webServer.NotifyClients();
    }

    private void OnHelp(object? sender, RoutedEventArgs e)
    {
        // Prefers the live bound address and falls back to the URL text box. A trailing slash is
        // trimmed so the manual's links can append paths without doubling it.
        var baseUrl = (_webServer.BoundAddress ?? TxtServerUrl.Text ?? "").TrimEnd('/');
        var error = ManualService.OpenHtml(WebPanelServer.ManualHtml(baseUrl), "VU_Titler_User_Manual");
        // OpenHtml reports failure as a returned message rather than an exception; null means it
        // succeeded.
        if (error != null) ShowError(error);
    }

    private async void OnSettings(object? sender, RoutedEventArgs e)
    {
        var currentUrl = _webServer.BoundAddress ?? TxtServerUrl.Text ?? "";
        // Uses the same port rule as RestartWebServer, so the dialog opens with 5005 when the box
        // holds invalid text.
        var currentPort = int.TryParse(TxtPort.Text?.Trim(), out var pp) && pp is >= 1 and <= 65535
            ? pp
            : 5005;
        var settings = AppSettings.Load();
        var dlg = new SettingsWindow(SlideshowKeyFadeInDurationMs, SlideshowKeyFadeOutDurationMs, _webServer.ControlEnabled, _webServer.ControlKey, currentPort, currentUrl, settings.RemoteTemplatesEnabled, settings.RemoteTemplatesShowClockValues);
        await dlg.ShowDialog(this);
        // Cancelling the dialog leaves both runtime and persisted settings untouched.
        if (!dlg.Saved) return;

        SlideshowKeyFadeInDurationMs = dlg.FadeInMs;
        SlideshowKeyFadeOutDurationMs = dlg.FadeOutMs;
        _webServer.ControlEnabled = dlg.ControlEnabled;
        _webServer.ControlKey = dlg.ControlKey;

        // Starts from the window's current state and then overlays the dialog's values, so
        // unrelated settings are saved as they are.
        var persistSettings = GatherSettings();
        persistSettings.ControlEnabled = dlg.ControlEnabled;
        persistSettings.ControlKey = dlg.ControlKey;
        persistSettings.RemoteTemplatesShowClockValues = dlg.RemoteTemplatesShowClockValues;
        persistSettings.RemoteTemplatesEnabled = dlg.RemoteTemplatesEnabled;

        // Restarts only when the port is valid and actually differs from the text box. For
        // example, saving 5005 while the box holds "5005" skips the restart.
        if (dlg.Port is >= 1 and <= 65535 && dlg.Port.ToString() != TxtPort.Text?.Trim())
        {
            // Written before the restart because RestartWebServer reads the port from this text
            // box, not from the dialog.
            TxtPort.Text = dlg.Port.ToString();
            persistSettings.Port = dlg.Port;
            RestartWebServer();
        }
        // Runs immediately, without waiting for the restart, because RestartWebServer is async
        // void.
        persistSettings.Save();
    }

    private async void OnLoadXml(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Load template",
            FileTypeFilter = new[]
            {
                new FilePickerFileType("VU Titler Template") { Patterns = new[] { "*.selreniatemplate" } },
                new FilePickerFileType("All") { Patterns = new[] { "*" } }
            },
            AllowMultiple = false
        });
        // An empty result means the picker was cancelled.
        if (files.Count == 0) return;

        try
        {
            _xmlFilePath = files[0].Path.LocalPath;
            // The template content is kept in _xmlContent, and ParseAndLoad builds the element
            // list from it.
            _xmlContent = TemplatePackage.ReadJson(_xmlFilePath);
            ParseAndLoad(_xmlContent);
            // Ticker elements that read from a file get their current text before the first render
            // of the new template.
            ReloadTickerFileSources();
            RefreshPreview();
            RefreshOutputWindow();
            _webServer.NotifyClients();
            // The name is shown without its extension, and only after parsing and every refresh
            // have succeeded.
            TxtXmlFile.Text = System.IO.Path.GetFileNameWithoutExtension(_xmlFilePath);
        }
        catch (Exception ex) { ShowError("Template load error: " + ex.Message); }
    }

    private async void OnLoadExcel(object? sender, RoutedEventArgs e)
    {
        // The dialog calls TryLoadDataSourceAsync to apply a configuration, and it returns null
        // when closed without one.
        var config = await DataSourceWindow.ShowAsync(this, _main.DataSource, TryLoadDataSourceAsync, false, true);
        if (config == null) return;

        TxtExcelFile.Text = config.DisplayName;
        UpdateExcelRow();
    }

    /// <summary>
    /// Turns a load failure into a message string for the dialog and returns null on success, so
    /// the dialog can show the error and stay open.
    /// </summary>
    private async Task<string?> TryLoadDataSourceAsync(DataSourceConfig config)
    {
        try
        {
            await _main.LoadDataSourceAsync(config);
            return null;
        }
        catch (Exception ex)
        {
            return "Data source error: " + ex.Message;
        }
    }

    /// <summary>
    /// Triggered by a Ctrl-click on the data button. It quietly reloads the current source and
    /// touches the UI only when the refresh reports a change.
    /// </summary>
    private async void RefreshExcelSilent()
    {
        // An unavailable source ends the refresh before any read is attempted.
        if (!await DataSourceReader.IsAvailableAsync(_main.DataSource))
        {
            return;
        }

        try
        {
            // Passing false refreshes without the only-on-change rule that the timed refresh can
            // apply.
            if (await _main.RefreshDataAsync(false))
            {
                TxtExcelFile.Text = _main.DataSource.DisplayName;
                UpdateExcelRow();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Fires every 100 ms. It returns early in multi mode, while a previous tick is still awaiting,
    /// or when neither the main data nor any table is due.
    /// </summary>
    private async void OnDataAutoRefreshTick(object? sender, EventArgs e)
    {
        if (_multiMode || _dataRefreshBusy || (!_main.IsAutoRefreshDue() && !_main.HasAutoRefreshTables())) return;

        // Because the handler is async void, the timer can fire again during the awaits below;
        // this flag makes those ticks return at once.
        _dataRefreshBusy = true;
        try
        {
            DataSourceReader.BeginRefreshRound();
            bool changed = false;
            if (_main.IsAutoRefreshDue())
                changed = await _main.RefreshDataAsync(_main.DataSource?.RefreshOnlyOnChange != false);
            // Tables and charts are always checked, and any one of the three refreshes reporting a
            // change causes a single row update.
            if (await _main.RefreshDueTablesAsync())
                changed = true;
            if (await _main.RefreshDueChartsAsync())
                changed = true;
            if (changed)
                UpdateExcelRow();
        }
        catch
        {
        }
        finally
        {
            // Always cleared, even after a swallowed exception, so the timer resumes on later
            // ticks.
            _dataRefreshBusy = false;
        }
    }

    private void OnExcelButtonPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A plain click gets no special handling here. With Ctrl held, the event is marked handled
        // and a silent refresh runs instead.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            e.Handled = true;
            RefreshExcelSilent();
            return;
        }
    }

    private void OnPrevRow(object? sender, RoutedEventArgs e)
    {
        if (_multiMode) return;
        if (_excelReader.MovePrevious())
            UpdateExcelRow();
    }

    private void OnNextRow(object? sender, RoutedEventArgs e)
    {
        if (_multiMode) return;
        if (_excelReader.MoveNext())
            UpdateExcelRow();
    }

    /// <summary>
    /// A wheel-down step (negative Delta.Y) moves forward and wheel-up moves back, by 10 rows with
    /// Ctrl held and by 1 row without it.
    /// </summary>
    private void OnPreviewScroll(object? sender, PointerWheelEventArgs e)
    {
        if (_multiMode) return;
        if (!_excelReader.IsLoaded) return;

        int steps = e.KeyModifiers.HasFlag(KeyModifiers.Control) ? 10 : 1;
        if (e.Delta.Y < 0)
        {
            // Stops early at the last row. For example, a Ctrl-scroll two rows before the end
            // moves only two rows, and the display still updates once.
            for (int i = 0; i < steps; i++)
                if (!_excelReader.MoveNext()) break;
            UpdateExcelRow();
        }
        else if (e.Delta.Y > 0)
        {
            for (int i = 0; i < steps; i++)
                if (!_excelReader.MovePrevious()) break;
            UpdateExcelRow();
        }
        // Marked handled even when Delta.Y is zero, so the wheel never scrolls the surrounding
        // view.
        e.Handled = true;
    }

    private void UpdateExcelRow()
    {
        // No-op while multi templates are loaded: the per-template rows run
        // their own render loops, and letting this path recompose the canvas
        // with the primary row's data would flash the primary row's version
        // in between their ticks.
        if (_multiMode) return;
        BtnPrevRow.IsEnabled = _excelReader.CurrentRow > 1;
        BtnNextRow.IsEnabled = _excelReader.CurrentRow < _excelReader.TotalRows;
        // Shows both values offset by one. For example, CurrentRow 2 and TotalRows 9 display as "3
        // / 10".
        TxtRowIndicator.Text = $"{_excelReader.CurrentRow + 1} / {_excelReader.TotalRows + 1}";

        // The navigation buttons and indicator are updated even when no data is loaded; element
        // text and rendering are skipped.
        if (!_excelReader.IsLoaded) return;

        var rowData = _excelReader.GetCurrentRowData();
        foreach (var el in _elements)
        {
            // Copies a cell into each text element whose Name matches a column key. Clock elements
            // are excluded so their own time text is not overwritten, and unmatched elements keep
            // their text.
            if (el is TextBlockElement tb && el is not ClockElement && rowData.TryGetValue(tb.Name, out string? val))
                tb.Text = val;
        }

        // The transparent preset is shown as a checker pattern in the preview, and any other
        // preset as a solid fill.
        if (BackgroundPresets.Presets[_bgColorIndex].IsTransparent)
            PreviewBackground.Background = CreateCheckerBrush();
        else
            PreviewBackground.Background = new SolidColorBrush(_backgroundColor);

        // The same element state is rendered to every active surface: preview, live preview,
        // external output, fill and key.
        CompositionRenderer.Render(PreviewCanvas, _elements, _showElements, preserveConditions: true);
        RefreshLivePreview();
        if (_outputWindow != null)
            CompositionRenderer.Render(_outputWindow.Canvas, _elements, _showElements, preserveConditions: true);
        BmFillRender(_elements, _showElements, true);
        KeyRender(_elements, _showElements, true);

        // During a slideshow the web clients are not sent row updates here; otherwise they get the
        // new element data.
        if (!_slideShow.IsPlaying)
        {
            _webServer.Elements = _elements;
            _webServer.NotifyClients(includeElements: true);
        }
    }

    private void OnTitlePlay(object? sender, RoutedEventArgs e)
    {
        // Ignored during a slideshow or while an animation holds the button. Otherwise it toggles
        // the title in or out based on the current on-air flag.
        if (_slideShow.IsPlaying) return;
        if (_titleAnimating) return; // hold until the current title animation finishes
        var target = !_showElements;
        if (target) TitleIn(); else TitleOut();
        LockTitleDuringAnimation(target);
    }

    /// <summary>
    /// Disable the Play button while the title animation runs.
    /// </summary>
    private void LockTitleDuringAnimation(bool goingIn)
    {
        // Any earlier lock is cancelled first so a stale timer cannot re-enable the button early.
        CancelTitleAnimationLock();
        var duration = TitleAnimationDurationMs(goingIn);
        // With no visible animations the button stays enabled.
        if (duration <= 0) return;

        _titleAnimating = true;
        BtnTitlePlay.IsEnabled = false;
        // The 50 ms margin lets the longest animation finish before the button returns.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(duration + 50) };
        _titleAnimTimer = timer;
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // Ignores a tick from a timer that a newer lock or a cancel has already replaced.
            if (!ReferenceEquals(_titleAnimTimer, timer)) return;
            _titleAnimTimer = null;
            _titleAnimating = false;
            // Re-enabled only outside multi mode, where this button stays disabled.
            BtnTitlePlay.IsEnabled = !_multiMode;
        };
        timer.Start();
    }

    /// <summary>
    /// Clears the lock without touching the button's enabled state; callers set that themselves.
    /// </summary>
    private void CancelTitleAnimationLock()
    {
        _titleAnimTimer?.Stop();
        _titleAnimTimer = null;
        _titleAnimating = false;
    }

    /// <summary>Longest visible title animation (in + delay) in ms, 0 if none.</summary>
    private double TitleAnimationDurationMs(bool goingIn)
    {
        // Hidden elements don't count, and an animation of type "None" contributes nothing. For
        // example, an own animation of 500 + 200 and a group animation of 800 + 0 give 800.
        double result = 0;
        foreach (var el in _elements)
        {
            if (!el.IsVisible) continue;
            var anim = goingIn ? el.AnimationIn : el.AnimationOut;
            if (anim != null && anim.Type != "None")
                result = Math.Max(result, anim.Duration + anim.Delay);
            var groupAnim = goingIn ? el.GroupAnimationIn : el.GroupAnimationOut;
            // A group animation counts only when the element has UseGroupAnimation set.
            if (el.UseGroupAnimation && groupAnim != null && groupAnim.Type != "None")
                result = Math.Max(result, groupAnim.Duration + groupAnim.Delay);
        }
        return result;
    }

    /// <summary>
    /// Runs the out animations while the title stays flagged on air, then clears the flag once the
    /// longest one has finished.
    /// </summary>
    private void TitleOut()
    {
        if (!_showElements) return;
        // Web clients learn the direction before the local canvases start, so their out animation
        // begins in step with the local one.
        _webServer.AnimationDirection = "out";
        _webServer.NotifyClients();
        CompositionRenderer.PlayAnimations(PreviewCanvas, _elements, isIn: false);
        if (_outputWindow != null)
        {
            // Shadows on the output canvas are baked before its animations play.
            BakeShadows(_outputWindow.Canvas);
            CompositionRenderer.PlayAnimations(_outputWindow.Canvas, _elements, isIn: false);
        }
        BmFillPlay(_elements, false);
        KeyPlayAnimations(_elements, false);

        // The longest out animation of a visible element, its own or its group's.
        double maxOutMs = TitleAnimationDurationMs(goingIn: false);

        // Records the expected end of the out animation, or MinValue when there is none.
        _titleAnimEndUtc = maxOutMs > 0 ? DateTime.UtcNow.AddMilliseconds(maxOutMs + 50) : DateTime.MinValue;

        if (maxOutMs > 0)
        {
            // A System.Timers.Timer raises Elapsed on a pool thread, so the UI and web state
            // changes are posted back to the UI thread. AutoReset is false, so it fires only once.
            var t = new System.Timers.Timer(maxOutMs + 50) { AutoReset = false };
            t.Elapsed += (_, _) =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    _showElements = false;
                    _webServer.ShowElements = false;
                    UpdatePreviewBorder(); UpdateTitlePlayButton(); StopAutoClocksOnTitleOut();
                    RefreshPreview();
                    RefreshOutputWindow();
                    _webServer.NotifyClients();
                });
                t.Dispose();
            };
            t.Start();
        }
        else
        {
            // With no out animation, the title is taken off immediately with the same steps the
            // timer would run.
            _showElements = false;
            _webServer.ShowElements = false;
            UpdatePreviewBorder(); UpdateTitlePlayButton(); StopAutoClocksOnTitleOut();
            RefreshPreview();
            RefreshOutputWindow();
            _webServer.NotifyClients();
        }
        UpdatePreviewBorder();
    }

    /// <summary>
    /// Takes the title off at once with no animation, and also stops the clocks that
    /// StopAutoClocksOnTitleOut handles.
    /// </summary>
    private void TitleOffInstant()
    {
        if (!_showElements) return;

        // Any queued render is dropped, and all its pending flags are cleared, so it cannot redraw
        // the title after it has been removed.
        _pendingRenderTimer?.Stop();
        _pendingRenderTimer = null;
        _pendingRender = _pendingRenderImageCache = _pendingRenderFull = _pendingRenderLivePreview = false;
        _titleAnimEndUtc = DateTime.MinValue;
        // Cancelling the lock also ends any pending re-enable, so the button is set directly just
        // below.
        CancelTitleAnimationLock();
        BtnTitlePlay.IsEnabled = !_multiMode;
        _showElements = false;
        _webServer.ShowElements = false;
        StopAutoClocksOnTitleOut();

        CompositionRenderer.Render(PreviewCanvas, _elements, false, false, true);
        // The external output is cleared, while the preview, key and fill canvases are re-rendered
        // with the title hidden.
        _outputWindow?.ClearTemplates();
        if (_keyWindow != null)
            CompositionRenderer.Render(_keyWindow.Canvas, _elements, false, false, true);
        if (_bmFillCanvas != null)
        {
            CompositionRenderer.Render(_bmFillCanvas, _elements, false, false, true);
            // The slide images are added back if the fill canvas's children no longer contain them
            // after the render. The Contains checks stop them from being added twice.
            if (_bmSlideImage != null && !_bmFillCanvas.Children.Contains(_bmSlideImage))
                _bmFillCanvas.Children.Add(_bmSlideImage);
            if (_bmSlideFadeImage != null && !_bmFillCanvas.Children.Contains(_bmSlideFadeImage))
                _bmFillCanvas.Children.Add(_bmSlideFadeImage);
        }

        UpdatePreviewBorder();
        UpdateTitlePlayButton();
        _webServer.NotifyClients();
    }

    /// <summary>
    /// Sets the title on air and renders it first, so the in animations have content on every
    /// surface to animate.
    /// </summary>
    private void TitleIn()
    {
        if (_showElements) return;
        // Reads ticker files again so the title goes on air with their latest contents.
        ReloadTickerFileSources();
        _showElements = true;
        _webServer.ShowElements = true;
        _webServer.AnimationDirection = "in";
        UpdatePreviewBorder();
        UpdateTitlePlayButton();
        RefreshPreview();
        RefreshOutputWindow();
        _webServer.NotifyClients();

        var totalInMs = TitleAnimationDurationMs(goingIn: true);
        // Records when the in animation will end: now plus the longest in animation plus 50 ms, or
        // MinValue if nothing animates.
        _titleAnimEndUtc = totalInMs > 0 ? DateTime.UtcNow.AddMilliseconds(totalInMs + 50) : DateTime.MinValue;

        CompositionRenderer.PlayAnimations(PreviewCanvas, _elements, isIn: true);
        if (_outputWindow != null)
        {
            BakeShadows(_outputWindow.Canvas);
            CompositionRenderer.PlayAnimations(_outputWindow.Canvas, _elements, isIn: true);
        }
        BmFillPlay(_elements, true);
        KeyPlayAnimations(_elements, true);

        // Kick off any clock that wants to start as soon as the title comes on
        // air — stopwatches and countdowns.
        foreach (var el in _elements.OfType<ClockElement>())
        {
            if (!el.AutoStart) continue;
            // Only clock elements with AutoStart set and one of these three types are started;
            // other clock types are left alone.
            if (el.ClockType == "Stopwatch" || el.ClockType == "CountdownValue" || el.ClockType == "CountdownTarget")
                ApplyClockControl("start", el.Name);
        }
    }

    /// <summary>
    /// Loads file-backed ticker text into the current elements. A missing file keeps the old text,
    /// and a read error is ignored per element.
    /// </summary>
    private void ReloadTickerFileSources()
    {
        foreach (var el in _elements)
        {
            if (el is TickerElement t && t.TextSource == "File" && !string.IsNullOrEmpty(t.FilePath))
            {
                try
                {
                    if (File.Exists(t.FilePath))
                    {
                        var raw = File.ReadAllText(t.FilePath);
                        // FormKC folds compatibility characters into standard forms. Each line
                        // break style then becomes a space, so "A\r\nB\nC" becomes "A B C", one
                        // line of ticker text.
                        raw = raw.Normalize(System.Text.NormalizationForm.FormKC);
                        t.Text = raw.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
                    }
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Safe to call repeatedly: both timers are created and started only once.
    /// </summary>
    private void StartTickerFileWatcher()
    {
        if (_tickerFileWatchTimer != null) return;
        _tickerFileWatchTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tickerFileWatchTimer.Tick += (_, _) => TickerFileWatchTick();
        _tickerFileWatchTimer.Start();

        if (_dataRefreshTimer == null)
        {
            // This 100 ms timer drives OnDataAutoRefreshTick, which checks for due data on each
            // tick.
            _dataRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.1) };
            _dataRefreshTimer.Tick += OnDataAutoRefreshTick;
            _dataRefreshTimer.Start();
        }
    }

    /// <summary>
    /// Polls once a second, using the elements last handed to the web server rather than _elements,
    /// and pushes new text only for files whose write time changed.
    /// </summary>
    private void TickerFileWatchTick()
    {
        var els = _webServer.Elements;
        if (els == null) return;
        foreach (var el in els)
        {
            if (el is not TickerElement t || t.TextSource != "File" || string.IsNullOrEmpty(t.FilePath)) continue;
            try
            {
                if (!File.Exists(t.FilePath)) continue;
                var writeTime = File.GetLastWriteTimeUtc(t.FilePath);
                // On the first sighting of a ticker, only its write time is stored as a baseline.
                // No text is pushed until the file changes after that.
                if (!_tickerFileWriteTimes.TryGetValue(t.Uid, out var prev))
                {
                    _tickerFileWriteTimes[t.Uid] = writeTime;
                    continue;
                }
                if (writeTime == prev) continue;
                _tickerFileWriteTimes[t.Uid] = writeTime;

                var raw = File.ReadAllText(t.FilePath).Normalize(System.Text.NormalizationForm.FormKC);
                var norm = raw.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
                t.Text = norm;
                // Text and PendingText both get the new value, and web clients receive it through
                // the pending-ticker broadcast.
                t.PendingText = norm;
                _webServer.BroadcastTickerPending(t.Uid, norm);
            }
            catch { }
        }
    }

    /// <summary>
    /// The button shows a square stop glyph on one colour while the title is on air, and a triangle
    /// play glyph on another while it is off.
    /// </summary>
    private void UpdateTitlePlayButton()
    {
        if (_showElements)
        {
            BtnTitlePlay.Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#FFD93025"));
            BtnTitlePlay.Content = MakePlayStopIcon(stop: true);
        }
        else
        {
            BtnTitlePlay.Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#FF2D9F3F"));
            BtnTitlePlay.Content = MakePlayStopIcon(stop: false);
        }
    }

    /// <summary>
    /// Uniform stretch scales either path into the same 11 by 11 box, so the two glyphs swap
    /// without the button changing size.
    /// </summary>
    private static Path MakePlayStopIcon(bool stop)
    {
        var icon = new Path
        {
            Data = Geometry.Parse(stop ? "M0,0 H10 V10 H0 Z" : "M0,0 L10,5.5 L0,11 Z"),
            Fill = Brushes.White,
            Stretch = Stretch.Uniform,
            Width = 11,
            Height = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return icon;
    }

    private void UpdatePreviewBorder()
    {
        // In multi mode, on air means the multi-player window has an active row. Otherwise it is
        // the single title's flag, and a null multi-player window counts as off.
        var onAir = !_multiMode
            ? _showElements
            : _multiPlayerWindow?.HasActiveRow() == true;
        // The outer border turns to its highlight only when the on-air layer is visible, something
        // is on air, and at least one output toggle is checked.
        bool showOutputBorder = OnAirLayer.IsVisible
            && onAir
            && (ToggleExternalScreen.IsChecked == true
                || ToggleWebPanel.IsChecked == true
                || ToggleBlackMagic.IsChecked == true
                || ToggleComb4k.IsChecked == true);
        // The two borders swap colours, so only one of them is visible at a time.
        PreviewBorderOuter.BorderBrush = new SolidColorBrush(showOutputBorder ? Avalonia.Media.Color.Parse("#FFD93025") : Avalonia.Media.Colors.Transparent);
        PreviewBorder.BorderBrush = new SolidColorBrush(showOutputBorder ? Avalonia.Media.Colors.Transparent : Avalonia.Media.Color.Parse("#FF585B70"));
    }

    /// <summary>
    /// Rebuilds one swatch button per preset, with _bgBorders kept in preset order so HighlightBg
    /// can address swatches by index.
    /// </summary>
    private void BuildBackgroundButtons()
    {
        BgButtonPanel.Children.Clear();
        _bgBorders.Clear();

        var presets = BackgroundPresets.Presets;
        for (int i = 0; i < presets.Length; i++)
        {
            var preset = presets[i];
            // The loop variable is copied because a for-loop variable is shared by every closure.
            // Without the copy, each click handler would see the final value of i.
            int idx = i;

            var grid = new Grid { Width = 28, Height = 28 };

            var border = new Border
            {
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(preset.AvaloniaColor),
                BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#FF585B70")),
                BorderThickness = new Thickness(1),
            };
            grid.Children.Add(border);
            _bgBorders.Add(border);

            // The transparent preset gets a mark on top of its swatch. The mark's hit testing is
            // off so clicks reach the button.
            if (preset.IsTransparent)
            {
                var x = new TextBlock
                {
                    Text = "✕",
                    FontSize = 16,
                    FontWeight = FontWeight.Bold,
                    Foreground = Brushes.Red,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false,
                };
                grid.Children.Add(x);
            }

            var btn = new Button
            {
                Content = grid,
                Padding = new Thickness(2),
                MinWidth = 0,
                MinHeight = 0,
                Background = Avalonia.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
            };
            btn.Click += (_, _) => SelectBackground(idx);
            BgButtonPanel.Children.Add(btn);
        }

        // Highlights the first swatch however the stored index is set; SelectBackground moves the
        // highlight later.
        HighlightBg(0);
    }

    private void SelectBackground(int index)
    {
        var presets = BackgroundPresets.Presets;
        // An index outside the preset range is ignored, leaving the current background unchanged.
        if (index < 0 || index >= presets.Length) return;

        _bgColorIndex = index;
        _backgroundColor = presets[index].AvaloniaColor;
        // The web clients take the preset's CSS colour, while the local canvases take its Avalonia
        // colour.
        _webServer.BackgroundColor = presets[index].CssColor;
        HighlightBg(index);

        // In multi mode only the backdrop and the output background change; the elements are not
        // re-rendered, matching UpdateExcelRow's multi-mode rule.
        if (_multiMode)
        {
            if (BackgroundPresets.Presets[_bgColorIndex].IsTransparent)
                PreviewBackground.Background = CreateCheckerBrush();
            else
                PreviewBackground.Background = new SolidColorBrush(_backgroundColor);
            _outputWindow?.SetBackground(_backgroundColor);
            _webServer.NotifyClients();
            return;
        }

        RefreshPreview();
        RefreshOutputWindow();
        _webServer.NotifyClients();
    }

    /// <summary>
    /// Gives the selected swatch a thicker border in a highlight colour and resets all the others.
    /// An out-of-range index leaves none highlighted.
    /// </summary>
    private void HighlightBg(int selected)
    {
        for (int i = 0; i < _bgBorders.Count; i++)
        {
            bool isSel = (i == selected);
            _bgBorders[i].BorderThickness = new Thickness(isSel ? 2.5 : 1);
            _bgBorders[i].BorderBrush = new SolidColorBrush(isSel
                ? Avalonia.Media.Color.Parse("#FFB4BEFE")
                : Avalonia.Media.Color.Parse("#FF585B70"));
        }
    }
}
