/*
 * Provides a row search popup for a loaded spreadsheet, plus stepping to the next or previous
 * matching row. Show builds a new flyout on each call. Its local populate function refills the
 * result list from excel.Search, or with a "#n" go-to entry, every time the text changes. Its
 * local jump function saves the query into the shared State, calls jumpTo and closes the flyout.
 * JumpRelative reads only State.Query and excel.CurrentRow, so it works with the box open or
 * closed. The remembered query is the only thing that survives between openings.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SelreNia.Services;

namespace SelreNia.Controls;

/// <summary>Row search for table viewers: a 🔍 button opens a search box in a <see cref="Flyout"/> that filters
/// the loaded rows and jumps to the chosen one. A leading "#" searches by row number.</summary>
public static class RowSearch
{
    /// <summary>
    /// The whole trimmed query must match: "#12", "# 12" and "12" pass, while "12a" or "#" alone
    /// fail. Group 1 holds the digits.
    /// </summary>
    static readonly Regex RowNumberPattern = new(@"^#?\s*(\d+)$", RegexOptions.Compiled);

    /// <summary>Creates a search button showing a magnifier-in-circle path. It starts disabled; the caller
    /// enables it once there is data to search.</summary>
    public static Button CreateButton(double diameter, Thickness padding)
    {
        var button = new Button
        {
            Content = new Path
            {
                Width = diameter,
                Height = diameter,
                Stretch = Stretch.Uniform,
                Stroke = new SolidColorBrush(Color.Parse("#FFCDD6F4"), 1.0),
                StrokeThickness = 1.6,
                Fill = Brushes.Transparent,
                Data = Geometry.Parse("M6.5,1.5 A5,5 0 1,0 6.5,11.5 A5,5 0 1,0 6.5,1.5 Z M10.2,10.2 L14.5,14.5")
            },
            Classes = { "icon" },
            Background = Brushes.Transparent,
            Padding = padding,
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            IsEnabled = false
        };
        ToolTip.SetTip(button, "Search rows (Ctrl+F)");
        return button;
    }

    /// <summary>Shared searchbox state: the last query, remembered across openings of the box.</summary>
    public sealed class State
    {
        /// <summary>
        /// An empty or whitespace query makes JumpRelative return false without jumping.
        /// </summary>
        public string Query = "";
    }

    /// <summary>Moves to the next (or, with <paramref name="backwards"/>, previous) row matching the remembered query,
    /// wrapping around. Jumping goes through <paramref name="jumpTo"/>. Returns whether a jump happened.</summary>
    public static bool JumpRelative(ExcelReaderService excel, State state, bool backwards, Action<int> jumpTo)
    {
        if (!excel.IsLoaded || string.IsNullOrWhiteSpace(state.Query)) return false;
        // int.MaxValue asks for every hit, unlike the 200-entry cap on the visible list, so F3 can
        // reach matches the list never shows.
        var hits = excel.Search(state.Query, int.MaxValue); // ascending row order
        if (hits.Count == 0) return false;
        int cur = excel.CurrentRow;
        // A default element's Row of 0 stands for "none found". Example with hits at 3, 8 and 15:
        // forward from 15 gives 0, and the next line picks 3. Backward from 3 gives 0, and the
        // next line picks 15.
        int target = backwards
            ? hits.LastOrDefault(m => m.Row < cur).Row   // none before cur → 0 → wraps to the last match
            : hits.FirstOrDefault(m => m.Row > cur).Row; // none after cur → 0 → wraps to the first match
        if (target == 0) target = backwards ? hits[^1].Row : hits[0].Row;
        // With hits [5] and the current row 5, the wrap lands on 5 again, so nothing moves and
        // false is returned.
        if (target == cur) return false; // only match on the current row
        jumpTo(target);
        return true;
    }

    /// <param name="anchor">The control the flyout is shown at.</param>
    /// <param name="state">Holds the remembered query; it pre-fills the box and is updated on every jump.</param>
    public static void Show(Control anchor, ExcelReaderService excel, State state, Action<int> jumpTo)
    {
        // Nothing opens without loaded data.
        if (!excel.IsLoaded) return;

        var box = new TextBox { PlaceholderText = "Search text, or #row number", Text = state.Query, FontSize = 13 };
        var list = new ListBox { MaxHeight = 320, Margin = new Thickness(0, 6, 0, 0), Background = Brushes.Transparent };
        // Key hint / "No match." line below the result list.
        var status = new TextBlock { Foreground = new SolidColorBrush(Color.Parse("#FF6C7086")), FontSize = 11, Margin = new Thickness(2, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        var stack = new StackPanel { Width = 380, Children = { box, list, status } };
        var flyout = new Flyout { Content = stack, Placement = PlacementMode.BottomEdgeAlignedLeft };

        // selectCurrent is true only for the first fill at opening. Refills while typing always
        // select the first entry.
        void populate(bool selectCurrent)
        {
            list.Items.Clear();
            var q = box.Text ?? "";
            int cur = excel.CurrentRow;

            // "#123" jump-to-row entry at the top.
            var rowNumberMatch = RowNumberPattern.Match(q.Trim());
            if (rowNumberMatch.Success && int.TryParse(rowNumberMatch.Groups[1].Value, out int rowNumber))
            {
                // The typed number is the displayed row number, and the internal row is one less.
                // "#10" lists row 9 labelled "→ 10". "#1" gives 0, which fails the range check, so
                // no entry is added.
                int r = rowNumber - 1;
                if (r >= 1 && r <= excel.TotalRows)
                    list.Items.Add(Item($"→ {rowNumber}", "Go to row: " + excel.RowLabel(r), r, r == cur));
            }

            // A query starting with "#" skips the text search. Bare digits like "12" produce both
            // the go-to entry and the text matches.
            if (!q.TrimStart().StartsWith('#'))
                foreach (var m in excel.Search(q, 200))
                    list.Items.Add(Item((m.Row + 1).ToString(), m.Label, m.Row, m.Row == cur));

            // The "No match." wording appears only when something was typed.
            if (list.Items.Count == 0)
                status.Text = string.IsNullOrWhiteSpace(q) ? "Enter: jump · F3 / Shift+F3: next / previous match · Esc: close" : "No match. Enter: jump · F3 / Shift+F3: next / previous match · Esc: close";
            else
            {
                status.Text = "Enter: jump · F3 / Shift+F3: next / previous match · Esc: close";
                int sel = 0;
                if (selectCurrent)
                {
                    // Prefer the first match AFTER the current row; fall back to the first entry.
                    var idx = list.Items.OfType<ListBoxItem>().ToList().FindIndex(i => i.Tag is int row && row > cur);
                    if (idx >= 0) sel = idx;
                }
                list.SelectedIndex = sel;
                list.ScrollIntoView(sel);
            }
        }

        // The bold weight marks the entry for the current row. The Tag is what Enter, F3
        // reselection and the initial selection read back.
        ListBoxItem Item(string left, string text, int row, bool current)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("44,*") };
            var rowNum = new TextBlock
            {
                Text = left,
                Foreground = new SolidColorBrush(Color.Parse("#FF6C7086")),
                FontWeight = current ? FontWeight.Bold : FontWeight.Normal,
                VerticalAlignment = VerticalAlignment.Center
            };
            var txt = new TextBlock
            {
                Text = text,
                FontWeight = current ? FontWeight.Bold : FontWeight.Normal,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(txt, 1);
            grid.Children.Add(rowNum);
            grid.Children.Add(txt);
            var item = new ListBoxItem { Content = grid, Tag = row, Padding = new Thickness(6, 3) };
            ToolTip.SetTip(item, text);
            // Tapping jumps at once, without going through the selection.
            item.Tapped += (_, _) => jump(row);
            return item;
        }

        void jump(int row)
        {
            // The query is saved before jumping, so a later F3 repeats this search even after the
            // flyout closes.
            state.Query = box.Text ?? "";
            jumpTo(row);
            flyout.Hide();
        }

        box.TextChanged += (_, _) => populate(false);
        // Tunnel routing runs this handler before the TextBox's own key handling, so Up, Down and
        // Enter drive the list instead of the caret.
        box.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Down or Key.Up when list.Items.Count > 0:
                    // Clamped, not wrapped: Down on the last entry stays on it.
                    list.SelectedIndex = Math.Clamp(list.SelectedIndex + (e.Key == Key.Down ? 1 : -1), 0, list.Items.Count - 1);
                    list.ScrollIntoView(list.SelectedIndex);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    // jump to the selected entry's row
                    if (list.SelectedItem is ListBoxItem { Tag: int row }) jump(row);
                    e.Handled = true;
                    break;
                case Key.Escape:
                    flyout.Hide();
                    e.Handled = true;
                    break;
                case Key.F3: // next matching row; Shift+F3 = previous
                    // F3 uses the box's current text even if the user has not jumped yet, and
                    // makes it the remembered query.
                    state.Query = box.Text ?? "";
                    if (JumpRelative(excel, state, e.KeyModifiers.HasFlag(KeyModifiers.Shift), jumpTo))
                        populate(false); // re-mark the current row in the list
                    selectCurrentItem(); // Down/Up move from the new current row, not from a stale selection
                    e.Handled = true;
                    break;
            }
        }, RoutingStrategies.Tunnel);
        // Opened fires every time the flyout shows, so the box regains focus with its prefilled
        // query selected.
        flyout.Opened += (_, _) =>
        {
            // Defer so the box is fully realised before focusing.
            Dispatcher.UIThread.Post(() =>
            {
                box.Focus();
                box.SelectAll();
            }, DispatcherPriority.Loaded);
        };

        // Move the list selection to the entry for the current row.
        void selectCurrentItem()
        {
            // If the current row has no entry, for example when it falls beyond the 200 listed
            // matches, the selection is left unchanged.
            int idx = list.Items.OfType<ListBoxItem>().ToList().FindIndex(i => i.Tag is int row && row == excel.CurrentRow);
            if (idx < 0) return;
            list.SelectedIndex = idx;
            list.ScrollIntoView(idx);
        }

        // The list is filled before showing, so the first match after the current row is already
        // selected when the box appears.
        populate(true);
        flyout.ShowAt(anchor);
    }
}
