/*
 * Edits a slideshow playlist: image files are added by dropping them on the window or loading a
 * saved list, rows are reordered by dragging, and each row's duration and transition can be edited
 * singly or for the whole selection before the list is saved again. The _items collection holds
 * the state, and the list box only shows Grid rows that RebuildList makes from it. Each row's
 * controls carry their item index in Tag, so any add, removal, reorder or load must be followed by
 * RebuildList or the tags point at the wrong items. Edits to a value change the items in place and
 * then refresh only the text boxes or combo boxes. Callers read the result through ResultItems and
 * Loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SelreNia.Models;

namespace SelreNia.Views;

public partial class SlideShowSettingsWindow : Window
{
    /// <summary>
    /// Copied from the caller's list in the constructor, so adding, removing or reordering here
    /// leaves that list's order alone, though the item objects themselves are shared and edited.
    /// </summary>
    private readonly ObservableCollection<SlideShowItem> _items;
    private readonly List<string> _log = new();
    /// <summary>
    /// _dragStartIndex is the row pressed last, or -1 when none; _isDragging turns true only once
    /// the pointer moves with the left button held, which tells a click apart from a drag.
    /// </summary>
    private bool _isDragging;
    private int _dragStartIndex = -1;

    /// <summary>
    /// Builds a new list on each read, holding the same item objects the window edits.
    /// </summary>
    public List<SlideShowItem> ResultItems => _items.ToList();
    public bool Loop => ToggleLoop.IsChecked;

    public SlideShowSettingsWindow(List<SlideShowItem> items, bool loop)
    {
        InitializeComponent();
        _items = new ObservableCollection<SlideShowItem>(items);
        RebuildList();
        ToggleLoop.IsChecked = loop;
        // Registered on the whole window, so a drop anywhere in it adds files.
        AddHandler(DragDrop.DropEvent, OnDrop);
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Shows the copy cursor only when the dragged data holds files; anything else is refused.
        e.DragEffects = e.DataTransfer is { } d && d.Contains(DataFormat.File)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        if (e.DataTransfer is not { } dt || !dt.Contains(DataFormat.File)) return;
        var files = dt.TryGetFiles();
        if (files is null) return;
        int added = 0;
        foreach (var f in files)
        {
            var path = f.Path.LocalPath;
            // Lowercased so ".JPG" and ".Png" match as well; files of any other type are skipped
            // silently and dropped images go to the end of the list.
            var ext = System.IO.Path.GetExtension(path).ToLower();
            if (ext is ".jpg" or ".jpeg" or ".png")
            {
                _items.Add(new SlideShowItem { FilePath = path, FileName = System.IO.Path.GetFileName(path) });
                added++;
            }
        }
        // Nothing is logged or rebuilt when no dropped file was an image.
        if (added > 0)
        {
            Log($"Added {added} file(s)");
            RebuildList();
        }
        e.Handled = true;
    }

    private void RebuildList()
    {
        // Every row is thrown away and made again, so the index tags and the event hookups always
        // match the current order of _items.
        SlideList.Items.Clear();
        for (int i = 0; i < _items.Count; i++)
        {
            var item = _items[i];
            // Stored in each control's Tag so the handlers can find the item the row belongs to.
            int idx = i;
            var grid = new Grid
            {
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                MinWidth = 450
            };
            // The name column takes the spare width, the duration box and the combo box size to
            // their content, and a fixed 4-pixel column keeps them apart.
            grid.ColumnDefinitions = ColumnDefinitions.Parse("*,Auto,4,Auto");
            var nameTb = new TextBlock
            {
                Text = item.FileName,
                Foreground = new SolidColorBrush(Color.Parse("#FFCDD6F4")),
                FontSize = 11,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
            };
            var durTb = new TextBox
            {
                Text = $"{item.Hours:D2}:{item.Minutes:D2}:{item.Seconds:D2}",
                Width = 66, FontSize = 11, Padding = new Avalonia.Thickness(2, 1),
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
                IsReadOnly = false,
                Tag = idx
            };
            durTb.PointerWheelChanged += OnDurationScroll;
            durTb.KeyDown += OnDurationKeyDown;
            var transCb = new ComboBox
            {
                FontSize = 11, MinWidth = 75,
                Tag = idx,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            transCb.Items.Add("Fade");
            transCb.Items.Add("Cut");
            // Set before SelectionChanged is hooked up, so showing the stored value does not run
            // OnTransitionChanged.
            transCb.SelectedItem = item.Transition;
            transCb.SelectionChanged += OnTransitionChanged;
            // Marking presses inside the combo box and the duration box as handled keeps them from
            // bubbling up to the row's PointerPressed handler, so clicking an editor never starts
            // a drag.
            transCb.PointerPressed += (s, ev) => ev.Handled = true;
            durTb.PointerPressed += (s, ev) => ev.Handled = true;
            grid.Children.Add(nameTb);
            grid.Children.Add(durTb);
            grid.Children.Add(transCb);
            Grid.SetColumn(nameTb, 0);
            Grid.SetColumn(durTb, 1);
            Grid.SetColumn(transCb, 3);
            grid.Tag = idx;
            grid.PointerPressed += OnRowPointerPressed;
            grid.PointerMoved += OnRowPointerMoved;
            grid.PointerReleased += OnRowPointerReleased;
            SlideList.Items.Add(grid);
        }
    }

    private void OnRowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Grid g && g.Tag is int idx)
        {
            _dragStartIndex = idx;
            _isDragging = false;
        }
    }

    private void OnRowPointerMoved(object? sender, PointerEventArgs e)
    {
        // Only the button state is read, so the point's position relative to the top level does
        // not matter here.
        if (_dragStartIndex >= 0 && e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
            _isDragging = true;
    }

    private void OnRowPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A press and release with no movement between them is a plain click: the drag state is
        // reset and nothing moves.
        if (!_isDragging || _dragStartIndex < 0)
        {
            _dragStartIndex = -1;
            _isDragging = false;
            return;
        }
        // Find which row we're over
        // Stays -1 when the release is outside every row, and then no move happens.
        int targetIdx = -1;
        for (int i = 0; i < SlideList.Items.Count; i++)
        {
            if (SlideList.ContainerFromIndex(i) is ListBoxItem container)
            {
                var local = e.GetPosition(container);
                if (local.Y >= 0 && local.Y < container.Bounds.Height)
                {
                    targetIdx = i;
                    break;
                }
            }
        }
        // Moving is remove then insert at the target index: dragging A from 0 onto row 2 of
        // [A,B,C] gives [B,C] and then [B,C,A].
        if (targetIdx >= 0 && targetIdx != _dragStartIndex && targetIdx < _items.Count)
        {
            var moved = _items[_dragStartIndex];
            _items.RemoveAt(_dragStartIndex);
            _items.Insert(targetIdx, moved);
            RebuildList();
        }
        _dragStartIndex = -1;
        _isDragging = false;
    }

    private void OnDurationScroll(object? sender, PointerWheelEventArgs e)
    {
        if (sender is not TextBox tb || tb.Tag is not int idx || idx >= _items.Count) return;
        // Only the sign of the wheel delta is used, so each notch changes the value by exactly
        // one.
        int delta = e.Delta.Y > 0 ? 1 : -1;
        var item = _items[idx];
        // Shift changes hours within 0–23, Control changes minutes within 0–59, and no modifier
        // changes seconds within 0–59; the clamp holds a value at its limit, so scrolling up at 59
        // seconds stays at 59 and does not carry into minutes.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            item.Hours = Math.Clamp(item.Hours + delta, 0, 23);
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            item.Minutes = Math.Clamp(item.Minutes + delta, 0, 59);
        else
            item.Seconds = Math.Clamp(item.Seconds + delta, 0, 59);
        // Apply to all selected rows
        var selected = SlideList.Selection.SelectedIndexes.ToHashSet();
        // The edit is copied to the other selected rows only when the scrolled row is itself
        // selected; otherwise only that row changes.
        if (selected.Contains(idx))
        {
            foreach (var si in selected)
            {
                if (si >= 0 && si < _items.Count && si != idx)
                {
                    _items[si].Hours = item.Hours;
                    _items[si].Minutes = item.Minutes;
                    _items[si].Seconds = item.Seconds;
                }
            }
        }
        // Rewrites the text of every duration box from its item, which also discards text typed in
        // other boxes but not yet confirmed with Enter.
        UpdateDurationFields();
        e.Handled = true;
    }

    private void OnDurationKeyDown(object? sender, KeyEventArgs e)
    {
        // Typed text is applied only on Enter; until then the item keeps its old duration.
        if (e.Key != Key.Enter) return;
        if (sender is not TextBox tb || tb.Tag is not int idx || idx >= _items.Count) return;
        var item = _items[idx];
        if (TryParseDuration(tb.Text, out int h, out int m, out int s))
        {
            item.Hours = h;
            item.Minutes = m;
            item.Seconds = s;
        }
        else
        {
            // Text that cannot be parsed resets the duration to 5 seconds instead of keeping the
            // old value.
            item.Hours = 0; item.Minutes = 0; item.Seconds = 5;
        }
        // Apply to all selected rows
        var selected = SlideList.Selection.SelectedIndexes.ToHashSet();
        if (selected.Contains(idx))
        {
            foreach (var si in selected)
            {
                if (si >= 0 && si < _items.Count && si != idx)
                {
                    _items[si].Hours = item.Hours;
                    _items[si].Minutes = item.Minutes;
                    _items[si].Seconds = item.Seconds;
                }
            }
        }
        UpdateDurationFields();
        e.Handled = true;
    }

    /// <summary>
    /// Needs exactly three colon-separated integers with hours 0–23 and minutes and seconds 0–59;
    /// "1:2:3" passes as 1 h 2 m 3 s and is shown again as "01:02:03", while "24:00:00" or "5:00"
    /// fails.
    /// </summary>
    private static bool TryParseDuration(string? text, out int h, out int m, out int s)
    {
        h = 0; m = 0; s = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Trim().Split(':');
        if (parts.Length != 3) return false;
        if (!int.TryParse(parts[0], out h)) return false;
        if (!int.TryParse(parts[1], out m)) return false;
        if (!int.TryParse(parts[2], out s)) return false;
        if (h < 0 || h > 23) return false;
        if (m < 0 || m > 59) return false;
        if (s < 0 || s > 59) return false;
        return true;
    }

    private void OnTransitionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox cb || cb.Tag is not int idx || idx >= _items.Count) return;
        // A cleared selection falls back to "Fade".
        string newTrans = cb.SelectedItem?.ToString() ?? "Fade";
        _items[idx].Transition = newTrans;
        // Apply to all selected rows
        var selected = SlideList.Selection.SelectedIndexes.ToHashSet();
        if (selected.Contains(idx))
        {
            foreach (var si in selected)
            {
                if (si >= 0 && si < _items.Count && si != idx)
                    _items[si].Transition = newTrans;
            }
            // The combo boxes of the other rows are refreshed only when the change was copied to
            // them; the edited row's own box already shows the new value.
            UpdateTransitionFields();
        }
    }

    private void UpdateDurationFields()
    {
        for (int r = 0; r < SlideList.Items.Count && r < _items.Count; r++)
        {
            if (SlideList.Items[r] is Grid grid)
            {
                foreach (var child in grid.Children)
                {
                    if (child is TextBox tb && tb.Tag is int ri && ri < _items.Count)
                    {
                        var it = _items[ri];
                        tb.Text = $"{it.Hours:D2}:{it.Minutes:D2}:{it.Seconds:D2}";
                    }
                }
            }
        }
    }

    private void UpdateTransitionFields()
    {
        for (int r = 0; r < SlideList.Items.Count && r < _items.Count; r++)
        {
            if (SlideList.Items[r] is Grid grid)
            {
                foreach (var child in grid.Children)
                {
                    if (child is ComboBox cb && cb.Tag is int ri && ri < _items.Count)
                    {
                        // Unhooked while the value is set in code, so the change does not reach
                        // OnTransitionChanged and copy the transition across the selection again.
                        cb.SelectionChanged -= OnTransitionChanged;
                        cb.SelectedItem = _items[ri].Transition;
                        cb.SelectionChanged += OnTransitionChanged;
                    }
                }
            }
        }
    }

    private void OnListKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete)
        {
            DeleteSelected();
            e.Handled = true;
        }
    }

    private void OnDelRow(object? sender, RoutedEventArgs e) => DeleteSelected();

    private void DeleteSelected()
    {
        // Indexes are removed from highest to lowest so each removal leaves the lower ones in
        // place: with {1,3} selected, row 3 goes first and row 1 is still row 1.
        var indexes = SlideList.Selection.SelectedIndexes.OrderByDescending(i => i).ToList();
        if (indexes.Count == 0) { Log("No rows selected"); return; }
        foreach (int idx in indexes)
        {
            if (idx >= 0 && idx < _items.Count)
                _items.RemoveAt(idx);
        }
        Log($"Deleted {indexes.Count} row(s)");
        RebuildList();
    }

    private void OnClearList(object? sender, RoutedEventArgs e)
    {
        _items.Clear();
        Log("List cleared");
        RebuildList();
    }

    private async void OnOpenList(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open SlideShow list",
            FileTypeFilter = [new FilePickerFileType("VU Titler SlideShow") { Patterns = ["*.selreniashow"] }],
            AllowMultiple = false
        });
        if (files.Count == 0) return;
        try
        {
            // Loaded before _items is cleared, so if the load throws, the current list stays as it
            // was and only the error is logged.
            var data = SlideShowList.Load(files[0].Path.LocalPath);
            _items.Clear();
            int skipped = 0;
            var skippedNames = new List<string>();
            foreach (var item in data.Items)
            {
                // Entries whose image file no longer exists on disk are left out, and their names
                // are listed in the status log.
                if (System.IO.File.Exists(item.FilePath))
                    _items.Add(item);
                else
                {
                    skipped++;
                    skippedNames.Add(item.FileName);
                }
            }
            // The saved loop setting replaces the current one together with the items.
            ToggleLoop.IsChecked = data.Loop;
            RebuildList();
            if (skipped > 0)
                Log($"Loaded. Skipped {skipped} missing: {string.Join(", ", skippedNames)}");
            else
                Log($"Loaded {_items.Count} slides from {System.IO.Path.GetFileName(files[0].Path.LocalPath)}");
        }
        catch (Exception ex) { Log("Load error: " + ex.Message); }
    }

    private async void OnSaveList(object? sender, RoutedEventArgs e)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save SlideShow list",
            DefaultExtension = "selreniashow",
            FileTypeChoices = [new FilePickerFileType("VU Titler SlideShow") { Patterns = ["*.selreniashow"] }],
            SuggestedFileName = "slideshow"
        });
        // A null result means the picker was cancelled, and nothing is written.
        if (file is null) return;
        try
        {
            // Writes the current order and the loop setting; an error while writing is logged, not
            // thrown.
            new SlideShowList { Items = _items.ToList(), Loop = ToggleLoop.IsChecked }.Save(file.Path.LocalPath);
            Log("Saved: " + System.IO.Path.GetFileName(file.Path.LocalPath));
        }
        catch (Exception ex) { Log("Save error: " + ex.Message); }
    }

    private void Log(string msg)
    {
        // Keeps only the five newest messages, dropping the oldest first, and shows them one per
        // line in the status text.
        _log.Add(msg);
        while (_log.Count > 5) _log.RemoveAt(0);
        TxtStatus.Text = string.Join("\n", _log);
    }
}
