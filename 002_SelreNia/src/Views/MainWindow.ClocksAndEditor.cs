/*
 * Drives layer in and out animations across every multi-output canvas, manages the clock settings
 * windows, and keeps the template editor and the loaded template in sync. Out animations render
 * base plus layer elements, play the out animations, and start one timer per canvas that later
 * strips the layer's controls and re-renders only the base. Clock edits come from
 * ClockTimerSettingsWindow callbacks and are written onto ClockElement objects.
 * SaveClockSettingsToTemplate patches those values into the template JSON on disk. Run-state
 * changes go through ApplyClockControl, which updates matching clocks and broadcasts the action to
 * web clients.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;   // ← required for PropertyChangedEventArgs
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Timers;
using SelreNia.Controls;
using SelreNia.Models;
using SelreNia.Services;
using SelreNia.Views;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using System.Text.Encodings.Web;
using System.Text.Unicode;


namespace SelreNia.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Animate a layer in or out on every multi-output canvas and notify web clients.
        /// </summary>
        public void MultiAnimate(List<VisualElement> baseElements, List<VisualElement> layerElements,
            int layer, int width, int height, bool animateIn)
        {
            // Animating in pushes the base composition first, then plays the layer's in
            // animations, renders the layer, fixes z-order and plays it on every output. Animating
            // out keeps the layer visible until its longest out animation ends.
            if (animateIn)
            {
                MultiPushOutput(baseElements, width, height, true, false, false);
                foreach (var canvas in MultiTargetCanvases())
                    CompositionRenderer.PlayAnimations(canvas, layerElements, animateIn);
                RenderOneLayerAll(layer, layerElements, false);
                UpdateLayerZOrderAll(baseElements);
                PlayLayerAll(layer, layerElements, true);
            }
            else
            {
                // The out path renders base plus layer together so the departing elements stay on
                // screen while their out animations run.
                var combined = new List<VisualElement>(baseElements);
                combined.AddRange(layerElements);

                // Web clients only get the base elements, because the layer is leaving.
                _webServer.Elements = baseElements;
                _webServer.CompositionWidth = width;
                _webServer.CompositionHeight = height;
                _webServer.ShowElements = true;
                if (ToggleWebPanel.IsChecked)
                    _webServer.BuildImageCache();

                // Every output surface is resized to the composition size before rendering, so the
                // out animation plays at the same scale as the base.
                PreviewCanvas.Width = width;
                PreviewCanvas.Height = height;
                _outputWindow?.SetCanvasSize(width, height);
                _keyWindow?.SetCanvasSize(width, height);
                BmSetCanvasSize(width, height);

                // Longest out animation decides when the layer is removed
                double outDuration = 0;
                // outDuration is the largest Duration + Delay over animated elements, with "None"
                // types skipped. For example, Duration 500 and Delay 200 give 700, and the
                // player's own estimate can only raise that value.
                foreach (var el in layerElements)
                {
                    var anim = el.AnimationOut;
                    if (anim != null && anim.Type != "None")
                        outDuration = Math.Max(outDuration, anim.Duration + anim.Delay);
                }
                outDuration = Math.Max(outDuration, MultiTemplatePlayerWindow.AnimationDurationMs(layerElements, fadingIn: false));

                // The set gives the cleanup timers fast membership tests when they pick which
                // canvas children belong to the departing layer.
                var layerSet = new HashSet<VisualElement>(layerElements);
                foreach (var canvas in MultiTargetCanvases())
                {
                    CompositionRenderer.Render(canvas, combined, true, true, false);
                    CompositionRenderer.PlayAnimations(canvas, layerElements, false);
                    // Cleanup gets baseElements, not combined, so the re-render after the
                    // animation leaves the layer out.
                    ScheduleLayerCleanup(canvas, baseElements, layerSet, outDuration, false);
                }
                PlayLayerAll(layer, layerElements, false);
                ScheduleLayerRemoveAll(layer, outDuration);
            }

            // Clients are notified in both branches, after local rendering has been set up.
            _webServer.NotifyClientsLayerAnim(layer, animateIn);
            UpdatePreviewBorder();
        }

        /// <summary>
        /// After the out animation has finished, remove the layer's controls from the canvas
        /// and re-render the remaining composition.
        /// </summary>
        private void ScheduleLayerCleanup(Canvas target, List<VisualElement> combined,
            HashSet<VisualElement> layerSet, double delayMs, bool keyMode)
        {
            // The extra 50 ms makes the removal fire after the out animation has finished. For a
            // 700 ms animation the timer fires at 750 ms. AutoReset false makes it a one-shot
            // timer.
            var timer = new System.Timers.Timer(delayMs + 50) { AutoReset = false };
            timer.Elapsed += (_, _) =>
            {
                // System.Timers.Timer raises Elapsed on a pool thread, so all canvas work is
                // posted to the UI thread.
                Dispatcher.UIThread.Post(() =>
                {
                    // Children are matched by their Tag holding a VisualElement from the departing
                    // layer. Children with another Tag, or with no Tag, stay. The list is
                    // materialised before removal so the collection is not changed while it is
                    // being enumerated.
                    var stale = target.Children
                        .Where(ch => ch?.Tag is VisualElement ve && layerSet.Contains(ve))
                        .ToList();
                    foreach (var child in stale)
                        target.Children.Remove(child);

                    // KeyMode is a static renderer switch, so it is turned on only around this
                    // render and reset in finally even if Render throws. Otherwise later fill
                    // renders would come out in key mode.
                    if (keyMode)
                    {
                        CompositionRenderer.KeyMode = true;
                        try
                        {
                            CompositionRenderer.Render(target, combined, true, true, false);
                        }
                        finally
                        {
                            CompositionRenderer.KeyMode = false;
                        }
                    }
                    else
                    {
                        CompositionRenderer.Render(target, combined, true, true, false);
                    }
                });
                // The timer disposes itself once the UI work is queued, so each scheduled cleanup
                // releases its own timer.
                timer.Dispose();
            };
            timer.Start();
        }

        /// <summary>
        /// Animate several layers out at once on every multi-output canvas.
        /// </summary>
        public void MultiAnimateOutAll(List<VisualElement> baseElements, List<VisualElement> layerElements,
            List<int> layers, int width, int height)
        {
            // With no layer elements there is nothing to animate or remove, and nothing is sent to
            // web clients.
            if (layerElements.Count == 0) return;

            // Same sequence as the out branch of MultiAnimate, but one render and one cleanup
            // timer per canvas cover all the layers at once.
            var combined = new List<VisualElement>(baseElements);
            combined.AddRange(layerElements);

            _webServer.Elements = baseElements;
            _webServer.CompositionWidth = width;
            _webServer.CompositionHeight = height;
            _webServer.ShowElements = true;
            if (ToggleWebPanel.IsChecked)
                _webServer.BuildImageCache();

            PreviewCanvas.Width = width;
            PreviewCanvas.Height = height;
            _outputWindow?.SetCanvasSize(width, height);
            _keyWindow?.SetCanvasSize(width, height);
            BmSetCanvasSize(width, height);

            // One shared duration is used for every layer, based on the longest out animation
            // across all of their elements.
            double outDuration = 0;
            foreach (var el in layerElements)
            {
                var anim = el.AnimationOut;
                if (anim != null && anim.Type != "None")
                    outDuration = Math.Max(outDuration, anim.Duration + anim.Delay);
            }
            outDuration = Math.Max(outDuration, MultiTemplatePlayerWindow.AnimationDurationMs(layerElements, fadingIn: false));

            var layerSet = new HashSet<VisualElement>(layerElements);
            foreach (var canvas in MultiTargetCanvases())
            {
                CompositionRenderer.Render(canvas, combined, true, true, false);
                CompositionRenderer.PlayAnimations(canvas, layerElements, false);
                ScheduleLayerCleanup(canvas, baseElements, layerSet, outDuration, false);
            }

            // Each layer number gets the whole combined layerElements list and the same removal
            // delay.
            foreach (var layer in layers)
            {
                PlayLayerAll(layer, layerElements, false);
                ScheduleLayerRemoveAll(layer, outDuration);
            }
            // Web notifications are sent only after all layers have been started out and
            // scheduled.
            foreach (var layer in layers)
                _webServer.NotifyClientsLayerAnim(layer, false);

            UpdatePreviewBorder();
        }

        /// <summary>
        /// Clock actions here only go to the web server. Unlike ApplyClockControl, no local element
        /// state changes.
        /// </summary>
        public void MultiClockControl(string action, string name)
        {
            _webServer.BroadcastClockControl(action, name);
        }

        /// <summary>
        /// Open the clock settings window for the clocks of one template layer.
        /// </summary>
        public void OpenClockSettingsForLayer(TemplateInstance inst)
        {
            // A layer without clocks opens no window.
            var clocks = inst.Elements.OfType<ClockElement>().ToList();
            if (clocks.Count == 0) return;

            // Sorting by name, ignoring case, fixes the list order and makes the alphabetically
            // first clock the default selection.
            var sorted = clocks
                .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var defaultName = sorted[0].Name;

            // Target date fields come from the stored "yyyy-MM-dd HH:mm:ss" string. When that
            // string is missing or unparseable, each field falls back to the matching part of the
            // time one hour from now.
            var entries = sorted
                .Select(c => new ClockModuleEntry
                {
                    Name        = c.Name,
                    ClockType   = c.ClockType,
                    Hours       = c.CountdownHours,
                    Minutes     = c.CountdownMinutes,
                    Seconds     = c.CountdownSeconds,
                    TargetYear  = ExtractTargetPart(c.TargetDateTime, 0, DateTime.Now.AddHours(1).Year),
                    TargetMonth = ExtractTargetPart(c.TargetDateTime, 1, DateTime.Now.AddHours(1).Month),
                    TargetDay   = ExtractTargetPart(c.TargetDateTime, 2, DateTime.Now.AddHours(1).Day),
                    TargetHour  = ExtractTargetPart(c.TargetDateTime, 3, DateTime.Now.AddHours(1).Hour),
                    TargetMinute= ExtractTargetPart(c.TargetDateTime, 4, DateTime.Now.AddHours(1).Minute),
                    TargetSecond= ExtractTargetPart(c.TargetDateTime, 5, DateTime.Now.AddHours(1).Second),
                    Format      = c.ClockFormat,
                    ShowHours   = c.ShowHours,
                    ZeroPadHours= c.ZeroPadHours,
                    AutoStart   = c.AutoStart,
                    KeepRunning = c.KeepRunningOffAir,
                })
                .ToList();

            // Writes the edited values onto the first clock in this instance with the given name.
            // It only changes the elements and does not re-render any output.
            void ApplyToLayer(string name, string clockType,
                int h, int m, int s,
                int targetY, int targetMon, int targetD, int targetH, int targetM, int targetSec,
                string fmt, bool showHours, bool zeroPad, bool autoStart, bool keepRunning)
            {
                var el = inst.Elements.OfType<ClockElement>().FirstOrDefault(x => x.Name == name);
                if (el == null) return;

                el.ClockType        = clockType;
                el.CountdownHours   = h;
                el.CountdownMinutes = m;
                el.CountdownSeconds = s;
                // An impossible date, such as day 31 in a 30-day month, makes the DateTime
                // constructor throw. The catch leaves the previous TargetDateTime in place while
                // the other fields still apply.
                try
                {
                    var dt = new DateTime(targetY, targetMon, targetD, targetH, targetM, targetSec);
                    el.TargetDateTime = dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                catch { }
                el.ClockFormat       = fmt;
                el.ShowHours         = showHours;
                el.ZeroPadHours      = zeroPad;
                el.AutoStart         = autoStart;
                el.KeepRunningOffAir = keepRunning;
            }

            // An already visible window is re-initialised with this layer's clocks instead of
            // opening a second one. Start, pause and stop go only to web clients through
            // MultiClockControl.
            if (_multiClockSettingsWindow != null && _multiClockSettingsWindow.IsVisible)
            {
                _multiClockSettingsWindow.Initialize(entries, defaultName,
                    onApply: ApplyToLayer,
                    onCommit: () => { },
                    onStart: name => MultiClockControl("start", name),
                    onPause: name => MultiClockControl("pause", name),
                    onStop:  name => MultiClockControl("stop",  name),
                    onModuleSelected: name => { },
                    onSaveToTemplate: () => SaveClockSettingsToTemplate(inst));
                _multiClockSettingsWindow.Activate();
                return;
            }

            // _multiClockSettingsWindow is cleared on close, so the next call builds a fresh
            // window. This window is shown without an owner.
            _multiClockSettingsWindow = new ClockTimerSettingsWindow();
            _multiClockSettingsWindow.Initialize(entries, defaultName,
                onApply: ApplyToLayer,
                onCommit: () => { },
                onStart: name => MultiClockControl("start", name),
                onPause: name => MultiClockControl("pause", name),
                onStop:  name => MultiClockControl("stop",  name),
                onModuleSelected: name => { },
                onSaveToTemplate: () => SaveClockSettingsToTemplate(inst));
            _multiClockSettingsWindow.Closed += (_, _) => _multiClockSettingsWindow = null;
            _multiClockSettingsWindow.Show();
        }

        private void OnTemplateEditor(object? sender, RoutedEventArgs e)
        {
            // Only one editor instance exists. A second request brings the existing one forward,
            // restoring it first if it is minimized, because Activate alone does not undo
            // minimization.
            if (_templateEditorWindow != null)
            {
                // If it is minimized, restore it first
                if (_templateEditorWindow.WindowState == WindowState.Minimized)
                    _templateEditorWindow.WindowState = WindowState.Normal;

                _templateEditorWindow.Activate();
                _templateEditorWindow.Focus();
                return;
            }

            // The template is loaded only when a path is set and the file still exists. Otherwise
            // the editor opens without a template.
            _templateEditorWindow = CreateAndWireTemplateEditor();

            // Ensure editor shows current open template if available
            if (!string.IsNullOrEmpty(_xmlFilePath) && File.Exists(_xmlFilePath))
                _templateEditorWindow.LoadTemplateFromPath(_xmlFilePath);

            _templateEditorWindow.Show();
        }

        /// <summary>
        /// Create a TemplateEditorWindow and wire all its callbacks to this window.
        /// </summary>
        private TemplateEditorWindow CreateAndWireTemplateEditor()
        {
            var w = new TemplateEditorWindow();
            // Clearing the field on close lets OnTemplateEditor create a new editor next time.
            w.Closed += (_, _) => _templateEditorWindow = null;

            // After a save, the main template is reloaded only if the saved file is the one
            // currently open. The multi player is always given the path and handles it itself.
            w.OnTemplateSaved = savedPath =>
            {
                if (_xmlFilePath == savedPath)
                    ReloadTemplate();
                _multiPlayerWindow?.ReloadTemplate(savedPath);
            };

            // Clock commands from the editor take the same path as the main window's own clock
            // buttons.
            w.OnClockControl = (action, name) =>
                ApplyClockControl(action, name);
            return w;
        }


      
        /// <summary>
        /// Only Stopwatch and CountdownValue clocks are toggled. For example, with one Running and
        /// one Paused, both get "stop". With one Paused and one Stopped, both get "start".
        /// </summary>
        private void OnClockToggle(object? sender, RoutedEventArgs e)
        {
            // Stopwatch and CountdownValue clocks: stop them all if any is
            // running, otherwise start them all.
            var controllable = _elements.OfType<ClockElement>()
                .Where(c => c.ClockType == "Stopwatch" || c.ClockType == "CountdownValue").ToList();
            if (controllable.Count == 0) return;

            var anyRunning = controllable.Any(c => c.ClockRunState == "Running");
            foreach (var ce in controllable)
                ApplyClockControl(anyRunning ? "stop" : "start", ce.Name);
        }


        /// <summary>
        /// Run-state changes can be raised off the UI thread, and the button brush may only be
        /// changed on it, so the update runs directly or is posted.
        /// </summary>
        private void OnAnyClockRunStateChanged(ClockElement _)
        {
            if (Dispatcher.UIThread.CheckAccess())
                UpdateClockTimerButton();
            else
                Dispatcher.UIThread.Post(UpdateClockTimerButton);
        }

        /// <summary>
        /// The button turns red while at least one Stopwatch or CountdownValue clock is Running,
        /// and becomes transparent otherwise. Plain "Clock" types never affect it.
        /// </summary>
        private void UpdateClockTimerButton()
        {
            var anyRunning = _elements.OfType<ClockElement>()
                .Any(c => (c.ClockType == "Stopwatch" || c.ClockType == "CountdownValue")
                       && c.ClockRunState == "Running");
            BtnClockTimer.Background = anyRunning
                ? new SolidColorBrush(Color.Parse("#FFD93025"))   // true on-air danger red
                : Brushes.Transparent;
        }

        /// <summary>
        /// Same entry building as OnClockSettingsForLayer, but for the main composition. Apply
        /// re-renders all outputs, and start, pause and stop change local state as well as web
        /// clients.
        /// </summary>
        private void OnClockSettings(object? sender, RoutedEventArgs e)
        {
            var clocks = _elements.OfType<ClockElement>().ToList();
            if (clocks.Count == 0) return;

            // Build entries for every clock module in the template, sorted alphabetically
            var entries = clocks
                .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .Select(c => new ClockModuleEntry
                {
                    Name        = c.Name,
                    ClockType   = c.ClockType,
                    Hours       = c.CountdownHours,
                    Minutes     = c.CountdownMinutes,
                    Seconds     = c.CountdownSeconds,
                    TargetYear  = ExtractTargetPart(c.TargetDateTime, 0, DateTime.Now.AddHours(1).Year),
                    TargetMonth = ExtractTargetPart(c.TargetDateTime, 1, DateTime.Now.AddHours(1).Month),
                    TargetDay   = ExtractTargetPart(c.TargetDateTime, 2, DateTime.Now.AddHours(1).Day),
                    TargetHour  = ExtractTargetPart(c.TargetDateTime, 3, DateTime.Now.AddHours(1).Hour),
                    TargetMinute= ExtractTargetPart(c.TargetDateTime, 4, DateTime.Now.AddHours(1).Minute),
                    TargetSecond= ExtractTargetPart(c.TargetDateTime, 5, DateTime.Now.AddHours(1).Second),
                    Format      = c.ClockFormat,
                    ShowHours   = c.ShowHours,
                    ZeroPadHours= c.ZeroPadHours,
                    AutoStart   = c.AutoStart,
                    KeepRunning = c.KeepRunningOffAir,
                })
                .ToList();

            // First clock is default selection
            var defaultName = entries[0].Name;

            // A visible settings window is re-initialised and activated instead of being
            // duplicated.
            if (_clockSettingsWindow != null && _clockSettingsWindow.IsVisible)
            {
                _clockSettingsWindow.Initialize(entries, defaultName,
                    onApply: ApplyClockFromSettings,
                    onCommit: () => { },
                    onStart: name => ApplyClockControl("start", name),
                    onPause: name => ApplyClockControl("pause", name),
                    onStop:  name => ApplyClockControl("stop",  name),
                    onModuleSelected: name => { },
                    onSaveToTemplate: () => SaveClockSettingsToTemplate(_main));
                _clockSettingsWindow.Activate();
                return;
            }

            // This window is shown with the main window as owner. The field is cleared when it
            // closes.
            _clockSettingsWindow = new ClockTimerSettingsWindow();
            _clockSettingsWindow.Initialize(entries, defaultName,
                onApply: ApplyClockFromSettings,
                onCommit: () => { },
                onStart: name => ApplyClockControl("start", name),
                onPause: name => ApplyClockControl("pause", name),
                onStop:  name => ApplyClockControl("stop",  name),
                onModuleSelected: name => { },
                onSaveToTemplate: () => SaveClockSettingsToTemplate(_main));
            _clockSettingsWindow.Closed += (_, _) => _clockSettingsWindow = null;
            _clockSettingsWindow.Show(this);
        }

        /// <summary>
        /// Parse a "yyyy-MM-dd HH:mm:ss" target into the n-th component.
        /// n: 0=year, 1=month, 2=day, 3=hour, 4=minute, 5=second.
        /// </summary>
        private static int ExtractTargetPart(string target, int idx, int def)
        {
            // Parsing uses the invariant culture, so the stored format reads the same on any
            // system locale. Any idx outside 0 to 5 returns def even when parsing succeeds.
            if (!string.IsNullOrEmpty(target) &&
                DateTime.TryParse(target, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            {
                return idx switch {
                    0 => dt.Year,
                    1 => dt.Month,
                    2 => dt.Day,
                    3 => dt.Hour,
                    4 => dt.Minute,
                    5 => dt.Second,
                    _ => def
                };
            }
            return def;
        }

        /// <summary>
        /// Write the current clock state of the given instance back into its
        /// XmlContent and save the file to disk.  Called from the Clock Settings
        /// export callback.
        /// </summary>
        private void SaveClockSettingsToTemplate(TemplateInstance main)
        {
            // The file must already exist on disk and XmlContent must be non-empty. Either failure
            // shows an error and writes nothing.
            if (string.IsNullOrEmpty(main.FilePath) || !File.Exists(main.FilePath))
            {    ShowError("Template file not found - cannot save.");return;}
            
            if (string.IsNullOrEmpty(main.XmlContent))
            { ShowError("No template content to save.");return;}
            try
            {
                // XmlContent is replaced only after the write succeeds, so a failed save leaves
                // the in-memory JSON matching the file.
                var updated = PatchClockFieldsInJson(main.XmlContent, main.Elements);
                TemplatePackage.WriteJsonPreservingImages(main.FilePath, updated);
                main.XmlContent = updated;

                // Keep the open template editor's copy of this template coherent.
                _templateEditorWindow?.ApplyExternalClockChanges(
                    main.FilePath,
                    main.Elements.OfType<ClockElement>().ToList());
            }
            catch (Exception ex)
            { ShowError("Save to template error: " + ex.Message);}
        }

        /// <summary>
        /// Patch clock module fields in the JSON groups array from the current element list.
        /// </summary>
        private static string PatchClockFieldsInJson(string json, List<VisualElement> elements)
        {
            // Clocks are looked up by exact name, and the first match wins, so duplicate names all
            // receive the first clock's values.
            var clocksByName = elements.OfType<ClockElement>().ToList();
            var node = JsonNode.Parse(json) as JsonObject;
            // A root that is not a JSON object, or one without a "groups" array, returns the input
            // string unchanged.
            if (node == null) return json;

            var groups = node["groups"] as JsonArray;
            if (groups == null) return json;

            var inv = CultureInfo.InvariantCulture;

            foreach (var group in groups)
            {
                if (group is not JsonObject go) continue;
                var elems = go["elements"] as JsonArray;
                if (elems == null) continue;

                foreach (var item in elems)
                {
                    if (item is not JsonObject o) continue;
                    // Only elements whose "type" is "clock" are patched. Other elements and
                    // unknown clock names keep their existing JSON.
                    if ((o["type"]?.GetValue<string>() ?? "") != "clock") continue;
                    var name = o["name"]?.GetValue<string>() ?? "";
                    var ce = clocksByName.FirstOrDefault(c => c.Name == name);
                    if (ce == null) continue;

                    o["ClockType"]         = ce.ClockType;
                    // Numbers and booleans are stored as strings, with "True"/"False" for
                    // booleans, and numbers are formatted with the invariant culture.
                    o["CountdownHours"]    = ce.CountdownHours.ToString(inv);
                    o["CountdownMinutes"]  = ce.CountdownMinutes.ToString(inv);
                    o["CountdownSeconds"]  = ce.CountdownSeconds.ToString(inv);
                    // An empty target and a false KeepRunningOffAir remove their keys instead of
                    // writing empty or "False" values.
                    if (!string.IsNullOrEmpty(ce.TargetDateTime))
                        o["TargetDateTime"]   = ce.TargetDateTime;
                    else
                        o.Remove("TargetDateTime");
                    o["ClockFormat"]       = ce.ClockFormat;
                    o["ShowHours"]        = ce.ShowHours ? "True" : "False";
                    o["ZeroPadHours"]     = ce.ZeroPadHours ? "True" : "False";
                    o["AutoStart"]        = ce.AutoStart ? "True" : "False";
                    if (ce.KeepRunningOffAir)
                        o["KeepRunningOffAir"] = "True";
                    else
                        o.Remove("KeepRunningOffAir");
                }
            }

            // The whole document is re-serialised indented, so formatting of untouched parts may
            // differ from the input.
            return node.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Applies settings-window values to the first main-composition clock with the given name,
        /// then re-renders preview, output, fill and key and pushes the result to web clients.
        /// </summary>
        private void ApplyClockFromSettings(string name, string clockType,
            int h, int m, int s,
            int targetY, int targetMon, int targetD, int targetH, int targetM, int targetSec,
            string fmt, bool showHours, bool zeroPad, bool autoStart, bool keepRunning)
        {
            var el = _elements.OfType<ClockElement>().FirstOrDefault(x => x.Name == name);
            if (el == null) return;

            el.ClockType        = clockType;
            el.CountdownHours   = h;
            el.CountdownMinutes = m;
            el.CountdownSeconds = s;

            // Compose full date-time from individual fields
            try
            {
                // An invalid date combination keeps the old TargetDateTime, and the remaining
                // fields are still applied.
                var dt = new DateTime(targetY, targetMon, targetD, targetH, targetM, targetSec);
                el.TargetDateTime = dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            catch { /* ignore invalid composition */ }

            el.ClockFormat      = fmt;
            el.ShowHours        = showHours;
            el.ZeroPadHours     = zeroPad;
            el.AutoStart        = autoStart;
            el.KeepRunningOffAir = keepRunning;

            // Choosing the "Clock" type sets it to Running at once. Other types keep their current
            // run state.
            if (clockType == "Clock")
                el.ClockRunState = "Running";

            // Re-render preview, output, fill and key, then push to web clients
            CompositionRenderer.Render(PreviewCanvas, _elements, _showElements, true, false);
            if (_outputWindow != null)
                CompositionRenderer.Render(_outputWindow.Canvas, _elements, _showElements, true, false);
            BmFillRender(_elements, _showElements, true);
            KeyRender(_elements, _showElements, true);
            _webServer.Elements = _elements;
            _webServer.NotifyClients(true);
        }

        
        /// <summary>
        /// Stop Stopwatch and CountdownValue clocks when the title goes out,
        /// unless they are flagged KeepRunningOffAir.
        /// </summary>
        private void StopAutoClocksOnTitleOut()
        {
            // Stopwatch and CountdownValue clocks with KeepRunningOffAir set are left running.
            // Every other clock of those types is stopped through ApplyClockControl, so web
            // clients are told as well.
            foreach (var ce in _elements.OfType<ClockElement>())
            {
                if ((ce.ClockType == "Stopwatch" || ce.ClockType == "CountdownValue")
                    && !ce.KeepRunningOffAir)
                    ApplyClockControl("stop", ce.Name);
            }
        }
        private void ApplyClockControl(string action, string name)
        {
            // Only "start", "pause" and "stop" are accepted. Any other action returns before any
            // state change or broadcast.
            var newState = action switch {
                "start" => "Running",
                "pause" => "Paused",
                "stop"  => "Stopped",
                _       => null
            };
            if (newState == null) return;

            // Every clock with a matching name is updated, not just the first one.
            foreach (var el in _elements)
            {
                if (el is ClockElement ce && ce.Name == name)
                    ce.ClockRunState = newState;
            }

            // Broadcast clock control event to all web clients.
            _webServer.BroadcastClockControl(action, name);
        }
        /// <summary>Re-read the template file and refresh the live preview canvas and any open output windows.</summary>
        private void ReloadTemplate()
        {
            // A missing path or file makes this a silent no-op. A read or parse failure shows an
            // error, and the steps after the failing one are skipped.
            if (!string.IsNullOrEmpty(_xmlFilePath) && File.Exists(_xmlFilePath))
            {
                try
                {
                    // Order matters: the content is parsed into elements before ticker sources,
                    // preview, output and web clients are refreshed from them.
                    _xmlContent = TemplatePackage.ReadJson(_xmlFilePath);
                    ParseAndLoad(_xmlContent);
                    ReloadTickerFileSources();
                    RefreshPreview();
                    RefreshOutputWindow();
                    _webServer.NotifyClients(false);

                }
                catch (Exception ex) { ShowError("Template reload error: " + ex.Message); }
            }
        }
    }
}
