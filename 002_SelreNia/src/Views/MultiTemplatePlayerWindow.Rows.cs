/*
 * Drives the per-row actions of the multi-template player: switching templates on and off air,
 * toggling their clocks, stepping through data rows, redrawing changed modules and reloading
 * edited templates. Each row (`RowUi`) pairs a template instance with its buttons and with shared
 * state fields: `Animating`, `AnimTimer`, `AnimEndUtc` and the pending-render flags.
 * `LockRowDuringAnimation` sets `AnimEndUtc`, and `ApplyModuleRender` waits on it before it
 * redraws. Changes to output go through `_mixer.GetCombinedElements()` and then one of the
 * `_owner.Multi*` calls. Templates are looked up by name ignoring case, while modules within a
 * template are matched by exact name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Threading;
using SelreNia.Models;
using SelreNia.Services;

namespace SelreNia.Views
{
    public partial class MultiTemplatePlayerWindow : Window
    {
        /// <summary>
        /// Treats every stopwatch and countdown clock in the row as one unit: if even one is
        /// running, all are stopped; otherwise all are started. For example, with two clocks where
        /// one runs, both end up stopped. Other clock types are left alone, and a row with no such
        /// clocks is a no-op.
        /// </summary>
        private void ToggleClock(RowUi row)
        {
            var clocks = row.Instance.Elements.OfType<ClockElement>()
                .Where(c => c.ClockType == "Stopwatch" || c.ClockType == "CountdownValue").ToList();
            if (clocks.Count == 0) return;
            bool anyRunning = clocks.Any(c => c.ClockRunState == "Running");
            if (anyRunning)
            {
                foreach (var c in clocks) { c.ClockRunState = "Stopped"; _owner.MultiClockControl("stop", c.Name); }
                row.ClockState = "Stopped";
            }
            else
            {
                foreach (var c in clocks) { c.ClockRunState = "Running"; _owner.MultiClockControl("start", c.Name); }
                row.ClockState = "Running";
            }
            UpdateClockButton(row);
        }

        public bool HasActiveRow() => _rows.Any(r => r.Instance.IsVisible);

        /// <summary>
        /// Builds a snapshot of every row. An empty `FilePath` stays empty instead of being
        /// resolved. `Elements` is a new list, but it holds the same element objects.
        /// </summary>
        public List<InspectTemplate> GetInspectTemplates() => _rows.Select(r => new InspectTemplate
        {
            Name = r.Instance.Name,
            FilePath = string.IsNullOrEmpty(r.Instance.FilePath) ? "" : Path.GetFullPath(r.Instance.FilePath),
            LayerId = r.Instance.LayerId,
            Source = "multi",
            Visible = r.Instance.IsVisible,
            Animating = r.Animating,
            Elements = r.Instance.Elements.ToList()
        }).ToList();

        public void RefreshLayerOutput(bool animate = true) => PushOutput(animate);

        /// <summary>Redraws the layer of the row that owns this module. Repeated requests are
        /// coalesced, and a single redraw covers every flag set in the meantime.</summary>
        public void ApplyModuleRender(VisualElement el, bool cache, bool full)
        {
            // Finds the owning row by reference. An element that belongs to no row is ignored.
            var row = _rows.FirstOrDefault(r => r.Instance.Elements.Contains(el));
            if (row == null) return;

            // The flags accumulate until a flush. A call with `cache` followed by one with `full`
            // therefore ends in a single redraw that both rebuilds the cache and does a full
            // render. Only `FlushRowRender` and `TurnRowOffInstant` clear the flags.
            row.PendingRender = true;
            if (cache) row.PendingRenderImageCache = true;
            if (full) row.PendingRenderFull = true;

            // Defer while an enter/exit animation is still running; flush the pending redraw once the animation settles.
            var wait = row.AnimEndUtc - DateTime.UtcNow;
            // If the animation ends 300 ms from now, the timer fires after 320 ms. Each new
            // request stops the old timer and starts a fresh one, so a burst of requests gives one
            // flush. `AnimEndUtc` of `MinValue` makes the wait negative, and the redraw happens at
            // once.
            if (wait > TimeSpan.Zero)
            {
                row.PendingRenderTimer?.Stop();
                row.PendingRenderTimer = new DispatcherTimer { Interval = wait + TimeSpan.FromMilliseconds(20) };
                row.PendingRenderTimer.Tick += (_, _) =>
                {
                    // The timer reference is cleared before flushing, so a request made during the
                    // flush can start its own timer.
                    row.PendingRenderTimer?.Stop();
                    row.PendingRenderTimer = null;
                    FlushRowRender(row);
                };
                row.PendingRenderTimer.Start();
            }
            else
            {
                FlushRowRender(row);
            }
        }

        private void FlushRowRender(RowUi row)
        {
            // Nothing is pending, either because an earlier flush already ran or because the row
            // was turned off instantly.
            if (!row.PendingRender) return;
            // The flags are copied into locals and reset before rendering, so requests that arrive
            // during the render are kept for the next flush.
            bool cache = row.PendingRenderImageCache, full = row.PendingRenderFull;
            row.PendingRender = row.PendingRenderImageCache = row.PendingRenderFull = false;
            // Composite ALL active rows together for output.
            var combined = _mixer.GetCombinedElements();
            var (w, h) = GetOutputSize();
            // An off-air row passes null, so only the combined elements are sent for its layer.
            var selfVisible = row.Instance.IsVisible ? row.Instance.Elements : null;
            // A full redraw is the only case that lets media restart (`keepMediaRunning` is
            // false).
            _owner.MultiRefreshLayer(combined, selfVisible, row.Instance.LayerId, w, h,
                keepMediaRunning: !full, rebuildImageCache: cache);

            // The preview is redrawn only for the previewed row, with media kept running unless
            // the redraw was full.
            if (row == _previewRow)
                RefreshPlayerPreview(!full);
        }
        /// <summary>
        /// Returns the template's element list together with the first module whose name matches
        /// exactly. On failure both are null and the error text names the part that was not found.
        /// </summary>
        public (List<VisualElement>? elements, VisualElement? el, string? error) FindModule(string template, string module)
        {
            var row = _rows.FirstOrDefault(r => string.Equals(r.Instance.Name, template, StringComparison.OrdinalIgnoreCase));
            if (row == null) return (null, null, $"template '{template}' not found");
            var el = row.Instance.Elements.FirstOrDefault(e => string.Equals(e.Name, module, StringComparison.Ordinal));
            return el == null ? (null, null, $"module '{module}' not found") : (row.Instance.Elements, el, null);
        }

        /// <summary>
        /// The `Animating` check comes before the idempotency checks. During an animation, even a
        /// request for the current state fails. Otherwise a request for the state the row is
        /// already in succeeds without doing anything.
        /// </summary>
        public (bool ok, string? error) SetPlay(string templateName, bool play)
        {
            var row = _rows.FirstOrDefault(r => string.Equals(r.Instance.Name, templateName, StringComparison.OrdinalIgnoreCase));
            if (row == null) return (false, $"template '{templateName}' not found");
            if (row.Animating) return (false, "animation in progress");

            if (play && row.Instance.IsVisible) return (true, null);
            if (!play && !row.Instance.IsVisible) return (true, null);
            // Only switching on requires an active output.
            if (play && !_owner.IsAnyOutputActive())
                return (false, "no active output (enable External Monitor, Web Panel or BlackMagic Output)");
            // `TogglePlay` can still refuse, and its refusal is reported as an animation in
            // progress.
            return TogglePlay(row, play) ? (true, null) : (false, "animation in progress");
        }

        public (bool ok, string? error) TogglePlayByName(string templateName)
        {
            var row = _rows.FirstOrDefault(r => string.Equals(r.Instance.Name, templateName, StringComparison.OrdinalIgnoreCase));
            if (row == null) return (false, $"template '{templateName}' not found");
            if (row.Animating) return (false, "animation in progress");

            // Mirror the UI rule: switching ON needs a powered output, switching off never does.
            if (!row.Instance.IsVisible && !_owner.IsAnyOutputActive())
                return (false, "no active output (enable External Monitor, Web Panel or BlackMagic Output)");

            return TogglePlay(row) ? (true, null) : (false, "animation in progress");
        }

        /// <summary>
        /// `NextRow`/`PreviousRow` return false at the ends of the data, which becomes the boundary
        /// error. Unlike `SetDataRow`, this path does not call `AutoSave`.
        /// </summary>
        public (bool ok, string? error) StepExcel(string templateName, bool forward)
        {
            var row = _rows.FirstOrDefault(r => string.Equals(r.Instance.Name, templateName, StringComparison.OrdinalIgnoreCase));
            if (row == null) return (false, $"template '{templateName}' not found");
            if (!row.Instance.Excel.IsLoaded) return (false, "no data loaded");
            var moved = forward ? row.Instance.NextRow() : row.Instance.PreviousRow();
            if (!moved) return (false, forward ? "already at last row" : "already at first row");
            UpdateRowIndicator(row);
            RefreshRowOutput(row);
            return (true, null);
        }

        public (bool ok, string? error) SetDataRow(string templateName, int row)
        {
            var ui = _rows.FirstOrDefault(r => string.Equals(r.Instance.Name, templateName, StringComparison.OrdinalIgnoreCase));
            if (ui == null) return (false, $"template '{templateName}' not found");
            if (!ui.Instance.Excel.IsLoaded) return (false, "no data loaded");
            // Only the upper bound is checked here. With 12 rows, row 12 is accepted and row 13 is
            // rejected.
            if (row > ui.Instance.Excel.TotalRows)
                return (false, $"row {row} is beyond the last row ({ui.Instance.Excel.TotalRows})");
            // The row is set, its values are pushed into the modules, the indicator and output are
            // refreshed, and the position is persisted.
            ui.Instance.Excel.SetRow(row);
            ui.Instance.ApplyExcelToModules();
            UpdateRowIndicator(ui);
            RefreshRowOutput(ui);
            AutoSave();
            return (true, null);
        }

        public (bool ok, string? error) SetDataRefreshPaused(string templateName, bool paused)
        {
            var ui = _rows.FirstOrDefault(r => string.Equals(r.Instance.Name, templateName, StringComparison.OrdinalIgnoreCase));
            if (ui == null) return (false, $"template '{templateName}' not found");
            if (ui.Instance.DataSource == null) return (false, "no data source loaded");
            // Saves only when `SetRefreshPaused` reports that the state actually changed.
            if (ui.Instance.SetRefreshPaused(paused)) AutoSave();
            return (true, null);
        }

        private void OnAllOut(object? sender, RoutedEventArgs e)
        {
            AllStop();
        }

        /// <summary>Fades every visible template off, composited into a single merged fade so a
        /// single layer with all fading modules is rendered per output, not one layer per template.
        /// </summary>
        public (bool ok, string? error) AllStop()
        {
            // Only idle on-air rows take part. Rows in the middle of an enter or exit animation
            // are left to finish.
            var visible = _rows.Where(r => r.Instance.IsVisible && !r.Animating).ToList();
            if (visible.Count == 0)
            {
                // Nothing visible left over, but rows mid-animation (e.g. Play-fading in) are still ours to stop.
                return _rows.Any(r => r.Animating) ? (false, "animation in progress") : (true, null);
            }

            // All elements and layer ids are gathered, so one merged animate-out call covers every
            // template at once.
            var elements = new List<VisualElement>();
            var layerIds = new List<int>();
            foreach (var v in visible)
            {
                elements.AddRange(v.Instance.Elements);
                layerIds.Add(v.Instance.LayerId);
                // `IsVisible` is cleared before `GetCombinedElements` is called at the end of the
                // method.
                v.Instance.IsVisible = false;
                foreach (var c in v.Instance.Elements.OfType<ClockElement>())
                {
                    // KeepRunningOffAir (Always) leaves the off-air clock running and the template row shows Running,
                    // matching the main window.
                    if ((c.ClockType == "Stopwatch" || c.ClockType == "CountdownValue") && !c.KeepRunningOffAir)
                    {
                        c.ClockRunState = "Stopped";
                        _owner.MultiClockControl("stop", c.Name);
                    }
                }
                v.ClockState = "Stopped";
                UpdatePlayButton(v);
                UpdateClockButton(v);
                // Locks the row for the length of its exit animation (`fadingIn` false).
                LockRowDuringAnimation(v, false);
            }

            var combined = _mixer.GetCombinedElements();
            var (w, h) = GetOutputSize();
            _owner.MultiAnimateOutAll(combined, elements, layerIds, w, h);

            return (true, null);
        }

        /// <summary>Hard OFF: turns every visible template off instantly and REMOVES its layers from each output,
        /// instead of rendering a fade (or animate-out) like <see cref="AllStop"/>.</summary>
        public void AllOff()
        {
            // Unlike `AllStop`, this includes rows that are still animating. `TurnRowOffInstant`
            // cancels their locks.
            var visible = _rows.Where(r => r.Instance.IsVisible).ToList();
            if (visible.Count == 0) return;
            var layerIds = new List<int>();
            foreach (var v in visible)
            {
                // The layer id is read after the row is turned off, because `TurnRowOffInstant`
                // does not change `LayerId`.
                TurnRowOffInstant(v);
                layerIds.Add(v.Instance.LayerId);
            }

            var combined = _mixer.GetCombinedElements();
            var (w, h) = GetOutputSize();
            _owner.MultiRemoveLayersFromOutputs(combined, layerIds, w, h);
        }

        public (bool ok, string? error) SetOff(string templateName)
        {
            var row = _rows.FirstOrDefault(r => string.Equals(r.Instance.Name, templateName, StringComparison.OrdinalIgnoreCase));
            if (row == null) return (false, $"template '{templateName}' not found");
            // A row that is already off counts as success and changes nothing.
            if (!row.Instance.IsVisible) return (true, null);

            TurnRowOffInstant(row);
            var combined = _mixer.GetCombinedElements();
            var (w, h) = GetOutputSize();
            _owner.MultiRemoveLayersFromOutputs(combined, new List<int> { row.Instance.LayerId }, w, h);
            return (true, null);
        }

        /// <summary>Turns one template row off instantly (no animation): drops pending renders, releases the
        /// animation lock and stops its clocks.</summary>
        private void TurnRowOffInstant(RowUi row)
        {
            row.Instance.IsVisible = false;
            // Pending redraws are dropped, so a deferred timer cannot redraw a row that is now
            // off.
            row.PendingRenderTimer?.Stop();
            row.PendingRenderTimer = null;
            row.PendingRender = row.PendingRenderImageCache = row.PendingRenderFull = false;
            // With `AnimEndUtc` at `MinValue`, a later `ApplyModuleRender` renders at once instead
            // of waiting.
            row.AnimEndUtc = DateTime.MinValue;
            CancelRowAnimationLock(row);
            foreach (var c in row.Instance.Elements.OfType<ClockElement>())
            {
                // KeepRunningOffAir (Always) leaves the off-air clock running (template row shows Running), matching the main window.
                if ((c.ClockType == "Stopwatch" || c.ClockType == "CountdownValue") && !c.KeepRunningOffAir)
                {
                    c.ClockRunState = "Stopped";
                    _owner.MultiClockControl("stop", c.Name);
                }
            }
            row.ClockState = "Stopped";
            UpdatePlayButton(row);
            UpdateClockButton(row);
        }

        private void OnRowExcelClear(RowUi row)
        {
            // Does nothing when no data is loaded. Otherwise it clears the data, the file label
            // and the indicator, then re-renders and saves.
            if (!row.Instance.Excel.IsLoaded) return;
            row.Instance.ClearExcel();
            row.ExcelName.Text = "";
            UpdateRowIndicator(row);
            RefreshRowOutput(row);
            AutoSave();
        }

        /// <summary>
        /// This is an `async void` timer handler, and its awaits can span several ticks.
        /// `_dataRefreshBusy` skips ticks while a round is still in progress. Every exception is
        /// swallowed, and `finally` resets the flag so the next tick can run.
        /// </summary>
        private async void OnRowDataAutoRefreshTick(object? sender, EventArgs e)
        {
            if (_dataRefreshBusy) return;
            _dataRefreshBusy = true;
            try
            {
                DataSourceReader.BeginRefreshRound();
                // Iterates over a copy, so rows added or removed during an await do not break the
                // loop.
                foreach (var row in _rows.ToList())
                {
                    bool changed = false;
                    if (row.Instance.IsAutoRefreshDue())
                        changed = await row.Instance.RefreshDataAsync(row.Instance.DataSource?.RefreshOnlyOnChange ?? true);
                    // Tables and charts are checked on every round, whether or not the main data
                    // was due.
                    if (await row.Instance.RefreshDueTablesAsync()) changed = true;
                    if (await row.Instance.RefreshDueChartsAsync()) changed = true;
                    if (changed)
                    {
                        UpdateRowIndicator(row);
                        RefreshRowOutput(row);
                    }
                }
            }
            catch { }
            finally { _dataRefreshBusy = false; }
        }


        private void OnRowScroll(RowUi row, PointerWheelEventArgs e)
        {
            if (!row.Instance.Excel.IsLoaded) return;
            // Shift moves 10 rows per wheel notch, otherwise 1. Wheel down (negative Y) moves
            // forward. The loop stops at the data boundary, so with 3 rows left a Shift-scroll
            // moves 3.
            int steps = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 10 : 1;
            bool moved = false;
            if (e.Delta.Y < 0)
                for (int i = 0; i < steps && row.Instance.NextRow(); i++) moved = true;
            else if (e.Delta.Y > 0)
                for (int i = 0; i < steps && row.Instance.PreviousRow(); i++) moved = true;
            if (moved)
            {
                UpdateRowIndicator(row);
                RefreshRowOutput(row);
            }
            // The event is marked handled even when no row moved, so the wheel does not bubble to
            // parent controls.
            e.Handled = true;
        }

        private void RemoveRow(RowUi row)
        {
            // The visibility is captured before it is cleared, so the output is pushed again only
            // if the removed row was on air.
            var wasVisible = row.Instance.IsVisible;
            row.Instance.IsVisible = false;
            _mixer.RemoveInstance(row.Instance);
            ActiveRowPanel.Children.Remove(row.Container);
            _rows.Remove(row);
            EmptyHint.IsVisible = _rows.Count == 0;
            // Removing the previewed row clears the preview and resets its animation state.
            if (row == _previewRow)
            {
                _previewRow = null;
                ResetPreviewAnimState();
                RefreshPlayerPreview(true);
            }

            if (wasVisible) PushOutput(false);
            if (!_suppressAutoSave) _owner.NotifyScoreboardTemplatesChanged();
        }

        private static string SafeFullPath(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Falls back to the unchanged string when the path cannot be resolved.
            try { return Path.GetFullPath(s); } catch { return s; }
        }

        /// <summary>Reloads any row bound to this template path, preserving its Excel row position,
        /// so an edit in Template Maker updates the already-added instance without removing it.</summary>
        public void ReloadTemplate(string templatePath)
        {
            bool anyVisible = false;
            var full = SafeFullPath(templatePath);
            foreach (var row in _rows)
            {
                // Rows without a file, or whose file no longer exists, are skipped. The rest match
                // on full paths, ignoring case.
                if (string.IsNullOrEmpty(row.Instance.FilePath) || !File.Exists(row.Instance.FilePath)) continue;
                if (!string.Equals(SafeFullPath(row.Instance.FilePath), full, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    // Row 0 is kept when no data is loaded, and it is only restored if data is
                    // loaded after the reload.
                    int savedRow = row.Instance.Excel.IsLoaded ? row.Instance.Excel.CurrentRow : 0;
                    row.Instance.LoadTemplate(row.Instance.FilePath);
                    row.Instance.ReloadTickerFileSources();
                    if (row.Instance.Excel.IsLoaded)
                    {
                        row.Instance.Excel.SetRow(savedRow);
                        row.Instance.ApplyExcelToModules();
                    }
                    UpdateClockButtonsEnabled(row);
                    UpdateRowIndicator(row);
                    if (row.Instance.IsVisible) anyVisible = true;
                    if (row == _previewRow) RefreshPlayerPreview(false);
                }
                catch { }
            }
            // One push after the loop covers every reloaded on-air row.
            if (anyVisible) PushOutput(false);
        }

        private static Avalonia.Controls.Shapes.Path MakePlayStopIcon(bool isPlaying)
        {
            // Shows a square (stop) while playing and a triangle (play) otherwise.
            return new Avalonia.Controls.Shapes.Path
            {
                Data = Avalonia.Media.Geometry.Parse(isPlaying
                    ? "M0,0 H10 V10 H0 Z"
                    : "M0,0 L10,5.5 L0,11 Z"),
                Fill = Avalonia.Media.Brushes.White,
                Stretch = Avalonia.Media.Stretch.Uniform,
                Width = 11,
                Height = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        private void UpdatePlayButton(RowUi row)
        {
            bool isPlaying = row.Instance.IsVisible;
            row.PlayButton.Content = MakePlayStopIcon(isPlaying);
            // Red while on air, green while off air.
            row.PlayButton.Background = new SolidColorBrush(Color.Parse(isPlaying ? "#FFD93025" : "#FF2D9F3F"));

            // Play/Stop belong to the output path - disabled until an output is active,
            // and Stop stays clickable so a running template can always be pulled off air.
            if (row.Animating)
                row.PlayButton.IsEnabled = false;
            else
                row.PlayButton.IsEnabled = isPlaying || _owner.IsAnyOutputActive();
        }

        private void LockRowDuringAnimation(RowUi row, bool fadingIn)
        {
            // Example: the longest animation is 400 ms with a 100 ms delay, so `ms` is 500 and the
            // row stays locked for 550 ms. When `ms` is 0, no lock is set and `AnimEndUtc` is
            // reset to `MinValue`.
            double ms = AnimationDurationMs(row.Instance.Elements, fadingIn);
            // Any previous lock is cancelled first. The tick then compares timer identity, so a
            // stale timer cannot unlock a newer animation.
            CancelRowAnimationLock(row);
            row.AnimEndUtc = ms > 0 ? DateTime.UtcNow.AddMilliseconds(ms + 50) : DateTime.MinValue;
            if (ms <= 0) return;

            row.Animating = true;
            UpdatePlayButton(row);

            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms + 50) };
            row.AnimTimer = timer;
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                if (row.AnimTimer != timer) return; // superseded by a re-entry
                row.AnimTimer = null;
                row.Animating = false;
                UpdatePlayButton(row);
            };
            timer.Start();
        }

        private void CancelRowAnimationLock(RowUi row)
        {
            row.AnimTimer?.Stop();
            row.AnimTimer = null;
            row.Animating = false;
        }

        /// <summary>
        /// Returns the largest sum of duration and delay among visible elements, counting each
        /// element's own animation and, when `UseGroupAnimation` is set, its group animation.
        /// Animations of type "None" are ignored. An empty list, or one with no visible elements,
        /// gives 0.
        /// </summary>
        internal static double AnimationDurationMs(List<VisualElement> elements, bool fadingIn)
        {
            double ms = 0;
            foreach (var e in elements)
            {
                if (!e.IsVisible) continue;
                var anim = fadingIn ? e.AnimationIn : e.AnimationOut;
                if (anim != null && anim.Type != "None") ms = Math.Max(ms, anim.Duration + anim.Delay);
                var group = fadingIn ? e.GroupAnimationIn : e.GroupAnimationOut;
                if (e.UseGroupAnimation && group != null && group.Type != "None") ms = Math.Max(ms, group.Duration + group.Delay);
            }
            return ms;
        }

        /// <summary>Output availability has changed. No output left = no item in this player may pretend to be on air.</summary>
        public void OnOutputAvailabilityChanged()
        {
            // When no output is left, every row is forced off. The buttons are refreshed either
            // way so their enabled state follows output availability.
            if (!_owner.IsAnyOutputActive()) StopAllRows();
            foreach (var row in _rows) UpdatePlayButton(row);
        }

        /// <summary>No output left: turn every ON item off instantly and stop its clocks, then push one final render.</summary>
        public void StopAllRows()
        {
            // Unlike `TurnRowOffInstant`, this sets clock states only on the elements without
            // calling `MultiClockControl`. It also stops every stopwatch and countdown regardless
            // of `KeepRunningOffAir`, and it leaves the pending-render flags untouched.
            var any = false;
            foreach (var row in _rows)
            {
                if (!row.Instance.IsVisible) continue;
                any = true;
                row.Instance.IsVisible = false;
                row.AnimEndUtc = DateTime.MinValue;
                CancelRowAnimationLock(row);
                foreach (var c in row.Instance.Elements.OfType<ClockElement>())
                    if (c.ClockType == "Stopwatch" || c.ClockType == "CountdownValue") c.ClockRunState = "Stopped";
                row.ClockState = "Stopped";
                UpdateClockButton(row);
                UpdatePlayButton(row);
            }
            // One final render is pushed only if at least one row was turned off.
            if (any) PushOutput(false);
        }

        private void OnAnyClockRunStateChanged(ClockElement el)
        {
            // Multi-template row controls are UI - marshal off the clock's timer thread before touching them.
            if (Dispatcher.UIThread.CheckAccess())
                RefreshRowClockButton(el);
            else
                Dispatcher.UIThread.Post(() => RefreshRowClockButton(el));
        }

        private void RefreshRowClockButton(ClockElement el)
        {
            // A clock that no row owns is ignored.
            var row = _rows.FirstOrDefault(r => r.Instance.Elements.Contains(el));
            if (row != null) UpdateClockButton(row);
        }
    }
}
