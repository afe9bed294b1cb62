/*
 * Runs the main window's tool windows, the scoreboard control commands and the layer-by-layer
 * rendering used while the multi-template player is open. Each tool window is kept in a single
 * field. Opening it again only activates the existing window, and its Closed handler clears the
 * field. A scoreboard command such as "1/increase" is parsed into a group index. That index
 * resolves to a template and module through the open scoreboard window or the saved settings. The
 * module's current text is read from the inspect snapshot and the new value is written back
 * through ExecuteControl. In multi mode, pushes split elements by LayerId into tagged child
 * canvases under every root from LayeredRoots, so later calls can rebuild, replay or remove one
 * layer while the other layers stay as they are.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SelreNia.Models;
using SelreNia.Services;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

namespace SelreNia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opens at most one slideshow settings window and seeds it with the current items and loop
    /// flag. When that window closes, its results replace the main window's copies. The list is
    /// then saved to a fixed autosave file, so each close overwrites the previous autosave.
    /// </summary>
    private void OnSlideSettings(object sender, RoutedEventArgs e)
    {
        if (_slideSettingsWindow != null) { _slideSettingsWindow.Activate(); return; }
        _slideSettingsWindow = new SlideShowSettingsWindow(_slideItems, _slideLoop);
        _slideSettingsWindow.Topmost = false;
        _slideSettingsWindow.Closed += (_, _) =>
        {
            // Reads the results before the field is nulled further down; swapping the order would
            // leave nothing to read from.
            _slideItems = _slideSettingsWindow.ResultItems;
            _slideLoop = _slideSettingsWindow.Loop;
            TxtSlidesStatus.Text = $"{_slideItems.Count} slides configured";
            _slideSettingsWindow = null;
            // Auto-save to file
            try
            {
                // Any exception from building the path or saving is swallowed, so closing the
                // settings window never fails. In that case _lastSlideListPath keeps its earlier
                // value because the assignment below is skipped.
                var autoPath = Path.Combine(AppPaths.BaseDir, "slideshow_autosave.selreniashow");
                var list = new SlideShowList { Items = _slideItems, Loop = _slideLoop };
                list.Save(autoPath);
                _lastSlideListPath = autoPath;
            }
            catch { }
        };
        _slideSettingsWindow.Show(this);
    }

    /// <summary>
    /// Works out how long the transition to this slide lasts. A pending key fade-in (either flag)
    /// uses SlideshowKeyFadeInDurationMs, a "Fade" transition uses fadeMs, and any other transition
    /// is a cut of 0. For example, "Fade" with fadeMs 800 and no pending flag sets the end time 800
    /// ms from now.
    /// </summary>
    private void OnSlideChanged(Bitmap? bmp, string transition, int fadeMs)
    {
        var renderFadeMs = (_slideKeyFadeInPending || _bmSlideKeyFadeInPending) ? SlideshowKeyFadeInDurationMs
            : transition == "Fade" ? fadeMs : 0;
        _slideTransitionEndUtc = DateTime.UtcNow.AddMilliseconds(renderFadeMs);

        // True white fade-in when external output just turned on with a loaded slideshow
        var extFadeInMs = _extSlideFadeInPending ? SlideshowKeyFadeInDurationMs : 0;
        _extSlideFadeInPending = false;
        _outputWindow?.ShowSlide(bmp, transition, fadeMs, extFadeInMs);

        // BlackMagic slide output
        BmShowSlide(bmp, transition, fadeMs);

        // White fade-in: show key effect once for this image
        if (_slideKeyFadeInPending && bmp != null)
        {
            _slideKeyFadeInPending = false;
            if (_keyWindow != null)
            {
                _keyWindow.FadeWhiteAsync(show: true, durationMs: SlideshowKeyFadeInDurationMs);
            }
        }

        // Push to remote clients
        if (bmp != null)
        {
            using var ms = new MemoryStream();
            bmp.Save(ms);
            var b64 = Convert.ToBase64String(ms.ToArray());
            _webServer.SetSlideImage(b64, transition, fadeMs);
            _webServer.NotifyClients(false);
        }
    }

    /// <summary>
    /// Opens the modules window on the shared _elements list. The callback runs after edits and
    /// re-renders the preview and output, then hands the same list to the web server and notifies
    /// clients.
    /// </summary>
    private void OnModules(object sender, RoutedEventArgs e)
    {
        if (_modulesWindow != null) { _modulesWindow.Activate(); return; }
        _modulesWindow = new ModulesWindow(_elements, () =>
        {
            RefreshPreview();
            RefreshOutputWindow();
            _webServer.Elements = _elements;
            _webServer.NotifyClients(false);
        });
        _modulesWindow.Topmost = false;
        _modulesWindow.Closed += (_, _) => _modulesWindow = null;
        _modulesWindow.Show(this);
    }

    /// <summary>
    /// Multi mode is entered before the autosaved session loads, so the main window's outputs are
    /// already cleared and its Play button disabled. The Closed handler does nothing during
    /// shutdown. In that case the field stays set and ExitMultiMode is not called.
    /// </summary>
    private void OnMultiTemplatePlayer(object sender, RoutedEventArgs e)
    {
        if (_multiPlayerWindow != null) { _multiPlayerWindow.Activate(); return; }
        _multiPlayerWindow = new MultiTemplatePlayerWindow(this);
        _multiPlayerWindow.Topmost = false;
        _multiPlayerWindow.Closed += (_, _) =>
        {
            if (_isShuttingDown) return;
            _multiPlayerWindow = null;
            ExitMultiMode();
        };
        EnterMultiMode();
        _multiPlayerWindow.LoadAutoSession();
        NotifyScoreboardActiveTemplatesChanged();
        _multiPlayerWindow.Show();
    }

    /// <summary>
    /// Single-instance scoreboard window, shown without an owner. During shutdown the field is left
    /// set when it closes.
    /// </summary>
    private void OnBasicScoreboard(object sender, RoutedEventArgs e)
    {
        if (_scoreboardWindow != null) { _scoreboardWindow.Activate(); return; }
        _scoreboardWindow = new BasicScoreboardWindow(this);
        _scoreboardWindow.Closed += (_, _) =>
        {
            if (_isShuttingDown) return;
            _scoreboardWindow = null;
        };
        _scoreboardWindow.Show();
    }

    /// <summary>
    /// The base URL comes from the server's bound address, or from the URL text box if there is
    /// none, with trailing slashes removed. Without a base the method returns false and url stays
    /// empty. The control key is appended as an escaped query value only when it is non-empty, so
    /// "X/" becomes "X/BasicScoreboard?key=..." or just "X/BasicScoreboard".
    /// </summary>
    public bool TryGetBasicScoreboardWebUrl(out string url)
    {
        url = "";
        var baseUrl = (_webServer.BoundAddress ?? TxtServerUrl.Text ?? "").TrimEnd('/');
        if (string.IsNullOrEmpty(baseUrl)) return false;
        url = baseUrl + "/BasicScoreboard";
        if (!string.IsNullOrEmpty(_webServer.ControlKey))
            url += "?key=" + Uri.EscapeDataString(_webServer.ControlKey);
        return true;
    }

    /// <summary>
    /// Builds the URL the same way as TryGetBasicScoreboardWebUrl, only with the "/RemoteTemplates"
    /// path.
    /// </summary>
    public bool TryGetRemoteTemplatesWebUrl(out string url)
    {
        url = "";
        var baseUrl = (_webServer.BoundAddress ?? TxtServerUrl.Text ?? "").TrimEnd('/');
        if (string.IsNullOrEmpty(baseUrl)) return false;
        url = baseUrl + "/RemoteTemplates";
        if (!string.IsNullOrEmpty(_webServer.ControlKey))
            url += "?key=" + Uri.EscapeDataString(_webServer.ControlKey);
        return true;
    }

    /// <summary>
    /// Opens the URL through the shell so the system's default handler takes it. Nothing happens
    /// when no URL can be built, and launch errors are ignored.
    /// </summary>
    private void OnRemoteTemplates(object sender, RoutedEventArgs e)
    {
        if (!TryGetRemoteTemplatesWebUrl(out var url)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Builds the snapshot on the UI thread, so this method can be called from any thread. The
    /// caller blocks until the snapshot is ready.
    /// </summary>
    public IReadOnlyList<InspectTemplate> GetActiveTemplatesForScoreboard()
        => Dispatcher.UIThread.Invoke(BuildInspectSnapshot);

    /// <summary>
    /// Prefers the open scoreboard window's names. Otherwise the saved settings yield exactly four
    /// names: a saved name is trimmed and used when it is present and not blank, and the fallback
    /// is "Group N". For example, with only one saved group named " Red ", the result is "Red",
    /// "Group 2", "Group 3", "Group 4".
    /// </summary>
    public IReadOnlyList<string> GetScoreboardGroupNames()
    {
        if (_scoreboardWindow != null)
            return _scoreboardWindow.GetGroupNames();

        var s = AppSettings.Load().BasicScoreboard;
        var names = new List<string>(4);
        for (int i = 0; i < 4; i++)
        {
            var name = $"Group {i + 1}";
            if (s?.Groups is { } groups && i < groups.Count && !string.IsNullOrWhiteSpace(groups[i].GroupName))
                name = groups[i].GroupName.Trim();
            names.Add(name);
        }
        return names;
    }

    /// <summary>
    /// Writes through the general control path with the "settext" command, so its checks and errors
    /// apply here too.
    /// </summary>
    public (bool ok, string? error) ScoreboardSetText(string templateName, string moduleName, string? value)
        => ExecuteControl(templateName, moduleName, "settext", value);

    /// <summary>
    /// The template name is matched without regard to case, but the module name must match exactly.
    /// The result is null when the template or module is missing, or when the module is not a text
    /// block.
    /// </summary>
    public string? ScoreboardGetText(string templateName, string moduleName)
    {
        var template = BuildInspectSnapshot().FirstOrDefault(x =>
            string.Equals(x.Name, templateName, StringComparison.OrdinalIgnoreCase));
        if (template == null) return null;
        return template.Elements.FirstOrDefault(e =>
            string.Equals(e.Name, moduleName, StringComparison.Ordinal)) is TextBlockElement tb
            ? tb.Text
            : null;
    }

    /// <summary>
    /// Lists the text modules a scoreboard group can be mapped to. Clock and ticker elements are
    /// excluded even though they pass the TextBlockElement test. Names are sorted without regard to
    /// case, and an unknown template gives an empty list.
    /// </summary>
    public List<string> ScoreboardGetTextModuleNames(string templateName)
    {
        var template = BuildInspectSnapshot().FirstOrDefault(x =>
            string.Equals(x.Name, templateName, StringComparison.OrdinalIgnoreCase));
        if (template == null) return new List<string>();
        return template.Elements
            .Where(e => e is TextBlockElement && e is not ClockElement && e is not TickerElement)
            .Select(e => e.Name)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Parses "group/command[/name]" with each segment trimmed and the command matched without
    /// regard to case. Everything after the second slash is joined back, so "2/rename/Red/Blue"
    /// renames group index 1 to "Red/Blue". "decreased" is accepted as an alias for "decrease".
    /// </summary>
    private (bool ok, string? error) ExecuteGroupCommand(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return (false, "missing value (expected e.g. 1/increase or 1/rename/MyName)");

        var split = value.Split('/', StringSplitOptions.TrimEntries);
        if (split.Length < 2) return (false, "invalid scoreboard value");
        // Group numbers 1 to 4 map to indices 0 to 3. Anything outside that range, or not an
        // integer, is rejected before any command runs.
        if (!int.TryParse(split[0], out int groupNum) || groupNum < 1 || groupNum > 4)
            return (false, "group must be 1-4");

        var cmd = split[1].ToLowerInvariant();
        int g = groupNum - 1;
        return cmd switch
        {
            "rename" when split.Length >= 3 =>
                ScoreboardRenameGroup(g, string.Join("/", split.Skip(2))),
            "rename" => (false, "rename requires a name (e.g. 1/rename/MyTeam)"),
            "increase" => ScoreboardAdjustGroup(g, 1),
            "decrease" or "decreased" => ScoreboardAdjustGroup(g, -1),
            "reset" => ScoreboardAdjustGroup(g, 0, reset: true),
            _ => (false, $"unknown scoreboard command '{cmd}'")
        };
    }

    /// <summary>
    /// Loads the settings, creates the scoreboard section if it is missing and pads the group list
    /// so the index exists. It then saves and mirrors the name into the open window, if there is
    /// one. Every path ends in success unless loading or saving throws.
    /// </summary>
    private (bool ok, string? error) ScoreboardRenameGroup(int groupIndex, string groupName)
    {
        var s = AppSettings.Load();
        s.BasicScoreboard ??= new BasicScoreboardSettings();
        EnsureScoreboardGroupCount(s.BasicScoreboard, groupIndex + 1);
        s.BasicScoreboard.Groups[groupIndex].GroupName = groupName;
        s.Save();
        _scoreboardWindow?.SetGroupName(groupIndex, groupName);
        return (true, null);
    }

    /// <summary>
    /// Resolves the group's target and then computes the new value. Reset writes "0" without
    /// reading anything. Otherwise the current text is parsed and delta is added, with a floor of
    /// 0. For example, "3" with -1 gives "2", "0" with -1 stays "0", and "abc" with +1 gives "1".
    /// </summary>
    private (bool ok, string? error) ScoreboardAdjustGroup(int groupIndex, int delta, bool reset = false)
    {
        var (templateName, moduleName, resolveError) = ResolveScoreboardGroupTarget(groupIndex);
        if (resolveError != null) return (false, resolveError);

        int next;
        if (reset)
            next = 0;
        else
        {
            int cur = ScoreboardParseInt(ScoreboardGetText(templateName, moduleName));
            next = Math.Max(0, cur + delta);
        }

        return ScoreboardSetText(templateName, moduleName, next.ToString());
    }

    /// <summary>
    /// The open scoreboard window's live mapping wins over the saved settings. Without the window,
    /// missing settings, a missing selected template, or a group with no module each give their own
    /// error and null names.
    /// </summary>
    private (string? templateName, string? moduleName, string? error) ResolveScoreboardGroupTarget(int groupIndex)
    {
        if (_scoreboardWindow != null)
            return _scoreboardWindow.GetGroupTarget(groupIndex);

        var s = AppSettings.Load().BasicScoreboard;
        if (s == null) return (null, null, "basic scoreboard not configured");
        if (string.IsNullOrEmpty(s.SelectedTemplate))
            return (null, null, "no template selected in basic scoreboard");
        if (groupIndex >= s.Groups.Count || string.IsNullOrEmpty(s.Groups[groupIndex].ModuleName))
            return (null, null, $"group {groupIndex + 1} has no module mapped");

        return (s.SelectedTemplate, s.Groups[groupIndex].ModuleName, null);
    }

    /// <summary>
    /// Appends default groups until the list reaches count. A list that is already long enough is
    /// left as is.
    /// </summary>
    private static void EnsureScoreboardGroupCount(BasicScoreboardSettings s, int count)
    {
        while (s.Groups.Count < count)
            s.Groups.Add(new BasicScoreboardGroupSettings());
    }

    /// <summary>
    /// Blank text, text that does not parse, and negative numbers all become 0, and surrounding
    /// spaces are ignored. For example, " 7 " becomes 7 and "-2" becomes 0.
    /// </summary>
    private static int ScoreboardParseInt(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return 0;
        if (!int.TryParse(value.Trim(), out int result)) return 0;
        return Math.Max(0, result);
    }

    /// <summary>
    /// Toggle state is synced to the outputs first. The result is true if any output toggle is
    /// checked or any output object or flag still shows a live output.
    /// </summary>
    public bool IsAnyOutputActive()
    {
        SyncOutputsFromToggles();
        return ToggleExternalScreen.IsChecked
               || ToggleWebPanel.IsChecked
               || ToggleBlackMagic.IsChecked
               || ToggleComb4k.IsChecked
               || _outputWindow != null
               || (_webServer.IsRunning && _webServer.OutputEnabled)
               || _deckLink != null
               || _comb4kActive;
    }

    private List<Canvas> MultiTargetCanvases() => new();

    // ==================================================================
    // Layered rendering.
    //
    // Each LayerId gets its own Canvas child stacked inside the root
    // canvas. Only the layers actually involved in a push are touched:
    // changing a module in layer N only rebuilds layer N, and other
    // layers keep their existing children.
    //
    // The LayerTag set on each child is what lets us find / replace a
    // specific layer when a new push arrives.
    // ==================================================================
    // All output targets that render the layered module list.
    private List<Canvas> LayeredRoots()
    {
        // PreviewCanvas is always included. The other roots are added only while their window or
        // canvas exists, so each *All helper touches only the targets open at the time of the
        // call.
        var list = new List<Canvas> { PreviewCanvas };
        if (_outputWindow != null) list.Add(_outputWindow.Canvas);
        if (_keyWindow != null) list.Add(_keyWindow.Canvas);
        if (_bmFillCanvas != null) list.Add(_bmFillCanvas);
        return list;
    }

    /// <summary>
    /// Matches the key window's canvas by reference. Renders into it run with
    /// CompositionRenderer.KeyMode switched on.
    /// </summary>
    private bool IsKeyRoot(Canvas root) => _keyWindow != null && root == _keyWindow.Canvas;

    /// <summary>
    /// True for every root except PreviewCanvas, so PlayLayer bakes shadows only on the output, key
    /// and fill canvases.
    /// </summary>
    private bool ShouldBakeLayered(Canvas root)
    {
        if (root == _bmFillCanvas) return true;
        if (_outputWindow != null && root == _outputWindow.Canvas) return true;
        if (_keyWindow != null && root == _keyWindow.Canvas) return true;
        return false;
    }

    /// <summary>
    /// Scans the direct children in order and returns the first Canvas whose LayerTag has this id.
    /// Untagged or non-Canvas children are ignored, and null means the layer does not exist yet.
    /// </summary>
    private static Canvas? FindLayer(Canvas root, int layerId)
    {
        foreach (var c in root.Children)
        {
            if (c is Canvas child && child.Tag is LayerTag tag && tag.LayerId == layerId)
                return child;
        }
        return null;
    }

    /// <summary>
    /// Reuses an existing layer canvas if there is one. Otherwise a new canvas the size of the root
    /// is appended, with no clipping and antialiased text. Its ZIndex is left for the caller to
    /// set.
    /// </summary>
    private static Canvas EnsureLayer(Canvas root, int layerId)
    {
        var existing = FindLayer(root, layerId);
        if (existing != null) return existing;

        var layer = new Canvas
        {
            Width = root.Width,
            Height = root.Height,
            ClipToBounds = false,
            Tag = new LayerTag { LayerId = layerId }
        };
        TextOptions.SetTextRenderingMode(layer, TextRenderingMode.Antialias);
        root.Children.Add(layer);
        return layer;
    }

    /// <summary>
    /// Layers are ordered by where each LayerId first appears in the template. The ZIndex is the
    /// count minus the position, so layers [5, 2, 9] get ZIndex 3, 2 and 1, and layer 5 is drawn on
    /// top.
    /// </summary>
    private void RenderLayered(Canvas root, List<VisualElement> template, bool keepMediaRunning)
    {
        // Split template by LayerId, preserving order within each layer.
        var byLayer = new Dictionary<int, List<VisualElement>>();
        var layerOrder = new List<int>();
        foreach (var el in template)
        {
            if (!byLayer.TryGetValue(el.LayerId, out var list))
            {
                list = new List<VisualElement>();
                byLayer[el.LayerId] = list;
                layerOrder.Add(el.LayerId);
            }
            list.Add(el);
        }

        // Keep empty layers' canvases in place for now; we'll remove
        // ones that no longer appear after the render.
        var keepKey = IsKeyRoot(root);
        // KeyMode is a static switch on the renderer. The finally block turns it off again even if
        // a render throws, so later roots are not drawn in key mode.
        if (keepKey) CompositionRenderer.KeyMode = true;
        try
        {
        for (int i = 0; i < layerOrder.Count; i++)
        {
            int layerId = layerOrder[i];
            var canvas = EnsureLayer(root, layerId);
            canvas.Width = root.Width;
            canvas.Height = root.Height;
            // The first layer in the list goes on top inside the canvas
            canvas.ZIndex = layerOrder.Count - i;

            CompositionRenderer.Render(canvas, byLayer[layerId], true,
                keepMediaRunning, false);
        }
        }
        finally
        {
            if (keepKey) CompositionRenderer.KeyMode = false;
        }

        // Drop any child canvases that no longer have corresponding elements
        // (e.g. user deleted a whole layer's modules in the editor).
        var stale = root.Children
            .OfType<Canvas>()
            .Where(c => c.Tag is LayerTag tag && !byLayer.ContainsKey(tag.LayerId))
            .ToList();
        foreach (var c in stale)
            root.Children.Remove(c);
    }

    /// <summary>
    /// Reapplies the same ZIndex formula as RenderLayered without re-rendering anything. Layers
    /// with no canvas on this root are skipped.
    /// </summary>
    private static void UpdateLayerZOrder(Canvas root, List<VisualElement> template)
    {
        // The first layer in the list goes on top inside the canvas
        var layerIds = new List<int>();
        foreach (var el in template)
            if (!layerIds.Contains(el.LayerId)) layerIds.Add(el.LayerId);

        for (int i = 0; i < layerIds.Count; i++)
        {
            var canvas = FindLayer(root, layerIds[i]);
            if (canvas != null)
                canvas.ZIndex = layerIds.Count - i;
        }
    }

    /// <summary>
    /// Rebuilds one layer and creates its canvas if it is missing. The ZIndex is not set here, so a
    /// newly created layer keeps the default until UpdateLayerZOrder runs.
    /// </summary>
    private void RenderOneLayer(Canvas root, int layerId,
        List<VisualElement> elements, bool keepMediaRunning)
    {
        var canvas = EnsureLayer(root, layerId);
        canvas.Width = root.Width;
        canvas.Height = root.Height;
        var keepKey = IsKeyRoot(root);
        if (keepKey) CompositionRenderer.KeyMode = true;
        try
        {
            CompositionRenderer.Render(canvas, elements, true,
                keepMediaRunning, false);
        }
        finally
        {
            if (keepKey) CompositionRenderer.KeyMode = false;
        }
    }

    /// <summary>
    /// Does nothing if the layer has not been rendered on this root. Shadows are baked before the
    /// animations start, and only on non-preview roots.
    /// </summary>
    private void PlayLayer(Canvas root, int layerId,
        List<VisualElement> elements, bool keepMediaRunning)
    {
        var canvas = FindLayer(root, layerId);
        if (canvas == null) return;
        if (ShouldBakeLayered(root))
            BakeShadows(canvas);
        var keepKey = IsKeyRoot(root);
        if (keepKey) CompositionRenderer.KeyMode = true;
        try
        {
            CompositionRenderer.PlayAnimations(canvas, elements, keepMediaRunning);
        }
        finally
        {
            if (keepKey) CompositionRenderer.KeyMode = false;
        }
    }

    private static void RemoveLayer(Canvas root, int layerId)
    {
        var canvas = FindLayer(root, layerId);
        if (canvas != null) root.Children.Remove(canvas);
    }

    /// <summary>
    /// The timer fires once, 50 ms after durationMs, on a timer thread. The removal itself is
    /// posted to the UI thread, and the timer disposes itself in its handler.
    /// </summary>
    private void ScheduleLayerRemove(Canvas root, int layerId, double durationMs)
    {
        var t = new System.Timers.Timer(durationMs + 50) { AutoReset = false };
        t.Elapsed += (_, _) =>
        {
            Dispatcher.UIThread.Post(() => RemoveLayer(root, layerId));
            t.Dispose();
        };
        t.Start();
    }

    // ---- Multi-canvas helpers ---------------------------------------

    private void RenderLayeredAll(List<VisualElement> template, bool keepMediaRunning)
    {
        // Each helper reads LayeredRoots() afresh, so a window opened between calls is included
        // from the next call on.
        foreach (var root in LayeredRoots())
            RenderLayered(root, template, keepMediaRunning);
    }

    private void RenderOneLayerAll(int layerId, List<VisualElement> elements, bool keepMediaRunning)
    {
        foreach (var root in LayeredRoots())
            RenderOneLayer(root, layerId, elements, keepMediaRunning);
    }

    private void UpdateLayerZOrderAll(List<VisualElement> template)
    {
        foreach (var root in LayeredRoots())
            UpdateLayerZOrder(root, template);
    }

    private void PlayLayerAll(int layerId, List<VisualElement> elements, bool keepMediaRunning)
    {
        foreach (var root in LayeredRoots())
            PlayLayer(root, layerId, elements, keepMediaRunning);
    }

    private void ScheduleLayerRemoveAll(int layerId, double durationMs)
    {
        foreach (var root in LayeredRoots())
            ScheduleLayerRemove(root, layerId, durationMs);
    }

    // ------------------------------------------------------------------
    // Multi-template player API
    // ------------------------------------------------------------------

    public void EnterMultiMode()
    {
        // Turns multi mode on and hides the main window's own elements, on screen and for web
        // clients, before the player takes over.
        _multiMode = true;

        // While the multi player window is up the main window's title
        // animation is suppressed and the Play button is disabled until
        // the multi player is closed.
        _titleAnimEndUtc = DateTime.MinValue;
        CancelTitleAnimationLock();
        if (_showElements)
        {
            _showElements = false;
            StopAutoClocksOnTitleOut();
        }

        // Clear preview and outputs
        PreviewCanvas.Children.Clear();
        // Every root is emptied, not just the layer canvases, so nothing from the single-template
        // view is left in place.
        _outputWindow?.Canvas.Children.Clear();
        _keyWindow?.Canvas.Children.Clear();
        _bmFillCanvas?.Children.Clear();

        _webServer.ShowElements = false;
        _webServer.NotifyClients(false);
        UpdatePreviewBorder();
        UpdateTitlePlayButton();
        UpdatePreviewMode();

        BtnTitlePlay.IsEnabled = false;
        BtnMultiPlayer.IsEnabled = false;
    }

    public void ExitMultiMode()
    {
        // Returns at once if multi mode is not active, so a second call does nothing.
        if (!_multiMode) return;
        _multiMode = false;

        BtnTitlePlay.IsEnabled = true;
        BtnMultiPlayer.IsEnabled = true;

        // Clear multi canvas
        PreviewCanvas.Children.Clear();
        _outputWindow?.Canvas.Children.Clear();
        _keyWindow?.Canvas.Children.Clear();
        _bmFillCanvas?.Children.Clear();

        // Restore helper state
        _webServer.Elements = _elements;
        _webServer.CompositionWidth = _compositionWidth;
        _webServer.CompositionHeight = _compositionHeight;
        _webServer.ShowElements = _showElements;
        _webServer.BuildImageCache();

        // Every canvas is resized back to the main composition before re-rendering, because
        // multi-template pushes may have changed their sizes.
        PreviewCanvas.Width = _compositionWidth;
        PreviewCanvas.Height = _compositionHeight;
        _outputWindow?.SetCanvasSize(_compositionWidth, _compositionHeight);
        _keyWindow?.SetCanvasSize(_compositionWidth, _compositionHeight);
        BmSetCanvasSize(_compositionWidth, _compositionHeight);

        RefreshPreview();
        RefreshOutputWindow();
        UpdatePreviewMode();
        _webServer.NotifyClients(false);

        NotifyScoreboardActiveTemplatesChanged();
    }

    /// <summary>
    /// Refreshes the open scoreboard window's template list directly when already on its thread,
    /// and posts the refresh to the UI thread otherwise.
    /// </summary>
    private void NotifyScoreboardActiveTemplatesChanged()
    {
        if (_scoreboardWindow == null) return;
        var w = _scoreboardWindow;
        if (w.CheckAccess())
            w.RefreshActiveTemplates();
        else
            Dispatcher.UIThread.Post(w.RefreshActiveTemplates);
    }

    public void NotifyScoreboardTemplatesChanged() => NotifyScoreboardActiveTemplatesChanged();

    /// <summary>Push a layer-aware template to Preview + (Output/Key if visible) + helper.
    /// Subsequent modification of a single layer can then be applied without rebuilding
    /// the caches or disturbing other layers, see <see cref="MultiRefreshLayer"/>.</summary>
    public void MultiPushOutput(List<VisualElement> elements, int w, int h,
        bool keepMediaRunning = false, bool pushToWeb = true, bool playAnimations = true)
    {
        // Web server state is updated before rendering. The image cache is rebuilt only when media
        // are not being kept running, so running images and videos are not recreated.
        _webServer.Elements = elements;
        _webServer.CompositionWidth = w;
        _webServer.CompositionHeight = h;
        _webServer.ShowElements = true;
        if (!keepMediaRunning)
            _webServer.BuildImageCache();

        PreviewCanvas.Width = w;
        PreviewCanvas.Height = h;
        _outputWindow?.SetCanvasSize(w, h);
        _keyWindow?.SetCanvasSize(w, h);
        BmSetCanvasSize(w, h);

        foreach (var root in MultiTargetCanvases())
            CompositionRenderer.Render(root, elements, true, keepMediaRunning, false);

        // Layered canvases are rebuilt only when playAnimations is true. Otherwise the call only
        // resizes the targets and updates the web server.
        if (playAnimations)
            RenderLayeredAll(elements, keepMediaRunning);

        // keepMediaRunning is passed on to the clients so they can keep their own media running as
        // well.
        if (pushToWeb)
            _webServer.NotifyClients(keepMediaRunning);
        UpdatePreviewBorder();
    }

    /// <summary>Update only one layer on Preview/Output/Key/helper, and send an incremental
    /// layer message to remote browsers. Other layers are left untouched.</summary>
    public void MultiRefreshLayer(List<VisualElement>? allElements, List<VisualElement>? layerElements,
        int layerId, int w, int h,
        bool keepMediaRunning = true,
        bool rebuildImageCache = false)
    {
        // A null layer list returns before anything is resized or notified.
        if (layerElements == null) return;

        _outputWindow?.SetCanvasSize(w, h);
        _keyWindow?.SetCanvasSize(w, h);
        BmSetCanvasSize(w, h);
        PreviewCanvas.Width = w;
        PreviewCanvas.Height = h;

        // Normal edits keep existing image/video objects. Full rebuild is for
        // actual source/topology changes.
        if (rebuildImageCache)
            _webServer.BuildImageCache();
        // Renders the one layer into every open root first. The web server then gets the full
        // element list and an update message that names just this layer.
        RenderOneLayerAll(layerId, layerElements, keepMediaRunning);

        _webServer.Elements = allElements;
        _webServer.CompositionWidth = w;
        _webServer.CompositionHeight = h;
        _webServer.ShowElements = true;
        _webServer.NotifyClientsLayerRefresh(layerId);
        UpdatePreviewBorder();
    }

    /// <summary>Remove the given layers from all outputs and remote browsers without
    /// affecting anything else.</summary>
    public void MultiRemoveLayersFromOutputs(List<VisualElement>? allElements, List<int> layerIds,
        int w, int h)
    {
        // Layers are removed at once without a fade, unlike ScheduleLayerRemove. Each id is then
        // announced to remote browsers separately.
        foreach (var layerId in layerIds)
            foreach (var root in LayeredRoots())
                RemoveLayer(root, layerId);
        _webServer.Elements = allElements;
        _webServer.CompositionWidth = w;
        _webServer.CompositionHeight = h;
        foreach (var layerId in layerIds)
            _webServer.NotifyClientsLayerRemove(layerId);
        UpdatePreviewBorder();
    }
}
