using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelreNia.Views;

public partial class MultiTemplatePlayerWindow : Avalonia.Controls.Window
{
    private static void UpdateClockButtonsEnabled(RowUi row)
    {
        // The start/stop button needs a Stopwatch or CountdownValue clock, while the settings
        // button accepts any clock.
        bool hasClocks = row.Instance.Elements.OfType<Models.ClockElement>().Any(c =>
            c.ClockType == "Stopwatch" || c.ClockType == "CountdownValue");
        bool hasAnyClock = row.Instance.Elements.OfType<Models.ClockElement>().Any();

        row.ClockButton.IsEnabled = hasClocks;
        // The content is dimmed as well, so a disabled button reads as unavailable.
        if (row.ClockButton.Content is Avalonia.Controls.Control ci)
            ci.Opacity = hasClocks ? 1.0 : 0.35;

        row.ClockSettingsButton.IsEnabled = hasAnyClock;
        if (row.ClockSettingsButton.Content is Avalonia.Controls.Control si)
            si.Opacity = hasAnyClock ? 1.0 : 0.35;
    }

    private void UpdateClockButton(RowUi row)
    {
        bool anyRunning = row.Instance.Elements.OfType<Models.ClockElement>()
            .Any(c => (c.ClockType == "Stopwatch" || c.ClockType == "CountdownValue")
                && c.ClockRunState == "Running");
        row.ClockButton.Background = anyRunning
            ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FFD93025"))
            : Avalonia.Media.Brushes.Transparent;
    }

    private void UpdateRowIndicator(RowUi row)
    {
        var excel = row.Instance.Excel;
        row.ExcelClearButton.IsEnabled = excel.IsLoaded;
        row.ExcelClearButton.Opacity = excel.IsLoaded ? 1.0 : 0.35;
        if (!excel.IsLoaded)
        {
            row.RowIndicator.Text = "0 / 0";
            row.PrevButton.IsEnabled = false;
            row.NextButton.IsEnabled = false;
            return;
        }
        // The indicator adds 1 to both values; CurrentRow 3 with TotalRows 10 shows "4 / 11". Prev
        // stays disabled at rows 0 and 1, and Next is disabled once CurrentRow reaches TotalRows.
        row.RowIndicator.Text = $"{excel.CurrentRow + 1} / {excel.TotalRows + 1}";
        row.PrevButton.IsEnabled = excel.CurrentRow > 1;
        row.NextButton.IsEnabled = excel.CurrentRow < excel.TotalRows;
    }

    // ---------------- preview + output ----------------

    // Send the whole stack (every row's instance) to the main window's output compositing,
    // which also drives the program preview — the program preview mirrors this stack.
    private void PushOutput(bool animate = false)
    {
        var combined = _mixer.GetCombinedElements();
        var (w, h) = GetOutputSize();
        _owner.MultiPushOutput(combined, w, h, animate, playAnimations: true);
    }

    // Re-render only this row's own output layer on the main window (row toggled on/off).
    private void RefreshRowOutput(RowUi row)
    {
        var combined = _mixer.GetCombinedElements();
        var (w, h) = GetOutputSize();
        // A hidden row passes null in place of its elements for its own layer.
        var src = row.Instance.IsVisible ? row.Instance.Elements : null;
        _owner.MultiRefreshLayer(combined, src, row.Instance.LayerId, w, h, keepMediaRunning: true);
        // The player preview shows this row as well, so it is repainted to match.
        if (ReferenceEquals(row, _previewRow))
            RefreshPlayerPreview();
    }

    private void ResetPreviewAnimState()
    {
        _previewAnimTimer?.Stop();
        _previewAnimTimer = null;
        _previewAnimatedIn = false;
        _previewAnimatedOut = false;
    }

    // Shows the given row in the preview. Intro is played only when `animate` is true
    // (i.e. the row was explicitly clicked); plain selection after a delete/select just
    // paints the elements statically so the view isn't blank.
    private void SelectPreviewRow(RowUi row, bool animate = false)
    {
        // A repeated click on the row whose intro is showing plays its outro instead.
        bool introInFlight = animate && ReferenceEquals(row, _previewRow)
            && _previewAnimatedIn && !_previewAnimatedOut;
        // This stops any pending outro timer first, so an older outro cannot clear the canvas
        // after the new selection paints. introInFlight is read before this call because the reset
        // wipes the flags it depends on.
        ResetPreviewAnimState();
        if (introInFlight)
        {
            // Re-mark as in (ResetPreviewAnimState wiped it) so the outro still plays.
            _previewAnimatedIn = true;
            PlayPreviewOut(row);
            return;
        }
        _previewRow = row;
        _previewAnimatedIn = animate;
        // The row is painted statically first, and the intro is then played over it by
        // PlayAnimations. That keeps the intro from being driven twice.
        RefreshPlayerPreview(animateIn: false);
        UpdatePreviewRowHighlight();
        if (animate)
            SelreNia.Services.CompositionRenderer.PlayAnimations(PlayerPreviewCanvas, row.Instance.Elements, isIn: true);
    }

    private void PlayPreviewOut(RowUi row)
    {
        _previewAnimatedOut = true;
        var elements = row.Instance.Elements;
        double outMs = AnimationDurationMs(elements, fadingIn: false);
        // With no outro duration there is nothing to wait for, so the preview is cleared at once.
        if (outMs <= 0)
        {
            PlayerPreviewCanvas.Children.Clear();
            return;
        }
        SelreNia.Services.CompositionRenderer.PlayAnimations(PlayerPreviewCanvas, elements, isIn: false);
        // Clear the canvas once the outro has finished, unless the preview moved on meanwhile.
        var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(outMs + 50) };
        // The timer fires 50 ms after the outro length; for example, an 800 ms outro clears at 850
        // ms.
        _previewAnimTimer = timer;
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // A newer PlayPreviewOut or ResetPreviewAnimState replaces or clears
            // _previewAnimTimer, so a tick from a superseded timer must do nothing.
            if (!ReferenceEquals(_previewAnimTimer, timer)) return;
            _previewAnimTimer = null;
            // Clear only while the outro state still stands; a selection made since then resets
            // the flag, and its content must stay on the canvas.
            if (_previewAnimatedOut) PlayerPreviewCanvas.Children.Clear();
        };
        timer.Start();
    }

    private void RefreshPlayerPreview(bool animateIn = true)
    {
        var row = _previewRow;
        var src = row?.Instance.Elements;
        if (!ReferenceEquals(src, _playerPreviewLastSrc))
        {
            // Different canvas worth of content (including the null→real switch after an
            // empty preview) — rebuild instead of patching anything stale.
            PlayerPreviewCanvas.Children.Clear();
            _playerPreviewLastSrc = src;
        }
        // Mirror the main window's preview background.
        PlayerPreviewBackground.Background = _owner.GetPreviewBackgroundBrush();
        if (src == null) return;
        // While an outro is running or has finished, a repaint would bring the elements back. The
        // canvas stays as the outro leaves it until another row is selected.
        if (_previewAnimatedOut) return;
        SelreNia.Services.CompositionRenderer.Render(PlayerPreviewCanvas, src, true, animateIn, false);
    }

    private void UpdatePreviewRowHighlight()
    {
        foreach (var r in _rows)
        {
            r.NameText.Foreground = ReferenceEquals(r, _previewRow)
                ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF89B4FA"))
                : Avalonia.Media.Brushes.White;
        }
    }

    private (int, int) GetOutputSize()
    {
        // Size comes from the first visible instance, then from any first instance, and 1920x1080
        // only when the stack is empty.
        var tpl = _mixer.Instances.FirstOrDefault(i => i.IsVisible) ?? _mixer.Instances.FirstOrDefault();
        return tpl != null ? (tpl.CompositionWidth, tpl.CompositionHeight) : (1920, 1080);
    }

    // ---------------- row drag (reorder) ----------------

    private void SetupRowDrag(RowUi row, Avalonia.Controls.Control handle)
    {
        handle.PointerPressed += (_, e) =>
        {
            _dragRow = row;
            _dragActive = false;
            _dragStart = e.GetPosition(ActiveRowPanel);
            e.Pointer.Capture(handle);
        };

        handle.PointerMoved += (_, e) =>
        {
            // Moves are ignored unless a press on this handle started the drag and still holds
            // capture.
            if (_dragRow == null || !ReferenceEquals(e.Pointer.Captured, handle)) return;
            var pos = e.GetPosition(ActiveRowPanel);

            if (!_dragActive)
            {
                // List view drags vertically only; grid cards drag on both axes.
                double move = _gridView
                    ? Math.Max(Math.Abs(pos.X - _dragStart.X), Math.Abs(pos.Y - _dragStart.Y))
                    : Math.Abs(pos.Y - _dragStart.Y);
                // Movement under 5 px is treated as a click, not a drag.
                if (move < 5) return;
                _dragActive = true;
            }

            var target = RowAtPosition(pos);
            HighlightDropTarget(target, _dragRow);
        };

        handle.PointerReleased += (_, e) =>
        {
            // A release before the drag threshold was crossed never reorders.
            if (_dragRow != null && _dragActive)
            {
                var pos = e.GetPosition(ActiveRowPanel);
                var target = RowAtPosition(pos);
                if (target != null && !ReferenceEquals(target, _dragRow))
                    ReorderRow(_dragRow, target);
            }
            // Highlights, capture and drag state are reset on every release, whether or not a
            // reorder happened.
            ClearDropHighlights();
            e.Pointer.Capture(null);
            _dragRow = null;
            _dragActive = false;
        };
    }

    // Row under a position in the active view: list view compares only Y (rows span the
    // panel width); grid view needs the actual card bounds.
    private RowUi? RowAtPosition(Avalonia.Point pos)
    {
        foreach (var r in _rows)
        {
            var b = r.Container.Bounds;
            if (_gridView) { if (b.Contains(pos)) return r; }
            else if (pos.Y >= b.Top && pos.Y <= b.Bottom) return r;
        }
        return null;
    }

    private void HighlightDropTarget(RowUi? target, RowUi dragged)
    {
        foreach (var r in _rows)
        {
            if (ReferenceEquals(r, dragged))
                r.Container.Opacity = 0.5;
            else if (ReferenceEquals(r, target))
            {
                r.Container.BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF89B4FA"));
                r.Container.BorderThickness = new Avalonia.Thickness(2);
                r.Container.Opacity = 1.0;
            }
            else
            {
                r.Container.BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF313244"));
                r.Container.BorderThickness = new Avalonia.Thickness(1);
                r.Container.Opacity = 1.0;
            }
        }
    }

    private void ClearDropHighlights()
    {
        foreach (var r in _rows)
        {
            r.Container.BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF313244"));
            r.Container.BorderThickness = new Avalonia.Thickness(1);
            r.Container.Opacity = 1.0;
        }
    }

    private void ReorderRow(RowUi moved, RowUi target)
    {
        int fromIndex = _rows.IndexOf(moved);
        int toIndex = _rows.IndexOf(target);
        if (fromIndex < 0 || toIndex < 0 || fromIndex == toIndex) return;

        // Removing and then inserting at the target's old index puts the moved row where the
        // target was, in either direction. For example, moving A in [A,B,C,D] onto C gives
        // [B,C,A,D].
        _rows.RemoveAt(fromIndex);
        _rows.Insert(toIndex, moved);
        // The mixer gets the same pair of indices, taken before the list changed.
        _mixer.MoveInstance(fromIndex, toIndex);

        // The panel is rebuilt so the visual order matches _rows.
        ActiveRowPanel.Children.Clear();
        foreach (var row in _rows)
            ActiveRowPanel.Children.Add(row.Container);

        PushOutput();
        AutoSave();
    }

    // ---------------- list file I/O ----------------

    private SelreNia.Models.TemplateListFile GatherList()
    {
        var list = new SelreNia.Models.TemplateListFile();
        foreach (var r in _rows)
        {
            list.Entries.Add(new SelreNia.Models.TemplateListEntry
            {
                TemplatePath = r.Instance.FilePath,
                DataSource = r.Instance.DataSource,
                ExcelRow = r.Instance.Excel.IsLoaded ? r.Instance.Excel.CurrentRow : 0
            });
        }
        return list;
    }

    // Persists the autosaved session list. Skipped while a load step is rebuilding
    // rows — those are intermediate states, not user intent.
    private void AutoSave()
    {
        if (_suppressAutoSave) return;
        GatherList().Save(Models.TemplateListFile.AutoSessionPath);
    }

    private async void OnSaveList(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var dlg = new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = "Save template list",
            DefaultExtension = "vutemplatelist",
            SuggestedFileName = "playlist.vutemplatelist",
            FileTypeChoices = new[] { new Avalonia.Platform.Storage.FilePickerFileType("VU Titler list") { Patterns = new[] { "*.vutemplatelist" } } }
        };
        var file = await StorageProvider.SaveFilePickerAsync(dlg);
        // A cancelled picker returns null, and nothing is written.
        if (file == null) return;
        GatherList().Save(file.Path.LocalPath);
    }

    private async void OnLoadList(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Load template list",
            AllowMultiple = false,
            FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("VU Titler list") { Patterns = new[] { "*.vutemplatelist" } } }
        });
        // An empty selection means the picker was dismissed.
        if (picked.Count == 0) return;
        await LoadListAsync(picked[0].Path.LocalPath);
    }

    private void ApplyList(SelreNia.Models.TemplateListFile file)
    {
        _suppressAutoSave = true;
        try
        {
            // This iterates a snapshot, so RemoveRow can change _rows during the loop.
            foreach (var r in _rows.ToList()) RemoveRow(r);
            foreach (var e in file.Entries)
            {
                // Entries with an empty or no longer existing path are skipped without notice.
                if (string.IsNullOrEmpty(e.TemplatePath) || !File.Exists(e.TemplatePath)) continue;
                // Past the limit the rest of the list is left out, with the notice a drop shows.
                if (!CanLoadMoreTemplates()) { ShowActivationLimit(); break; }
                var row = AddTemplateFromPath(e.TemplatePath);
                if (row != null && e.DataSource != null)
                    _ = RestoreRowDataSourceAsync(row, e.DataSource, e.ExcelRow);
            }
        }
        finally
        {
            // Restore autosave even if a row fails to build; a partial list beats none.
            _suppressAutoSave = false;
            // Loading a list replaces the paths wholesale.
            _owner.NotifyScoreboardTemplatesChanged();
        }
    }

    // Entries whose template path no longer exists on disk (moved, renamed, drive gone).
    private static List<SelreNia.Models.TemplateListEntry> MissingEntries(SelreNia.Models.TemplateListFile file)
        => SelreNia.Services.TemplateListLocator.MissingEntries(file);
}
