/*
 * Helper types for the template editor window: static module predicates, click handlers for table
 * and chart buttons, the module picker's result holder, live clock and ticker previews on the
 * canvas, an inline text edit session, and rows of the group list. The action, edit and row
 * objects keep a reference to the editor. They change its private selection, drag and editing
 * fields, then call editor methods to redraw the canvas, rebuild the group list or save an undo
 * snapshot. Each preview's timer runs only while its element is attached to the visual tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using SelreNia.Services;

namespace SelreNia.Views;

public partial class TemplateEditorWindow : Window
{
    #region Module Helpers

    /// <summary>
    /// Only an image module with a non-empty path passes; an image module whose path is null or ""
    /// fails.
    /// </summary>
    private static bool IsImageWithPath(ModuleItem m)
    {
        return m.Type == ModuleType.Image && !string.IsNullOrEmpty(m.ImagePath);
    }

    private static bool IsTextModule(ModuleItem m)
    {
        // Text, ticker and clock modules count as text-like; every other type returns false.
        return m.Type == ModuleType.Text || m.Type == ModuleType.Ticker || m.Type == ModuleType.Clock;
    }

    private static double HalfShortestSide(ModuleItem m)
    {
        // Half the smaller side of the module's bounds; a 120 by 80 module gives 40.
        return Math.Min(m.Bounds.Width, m.Bounds.Height) / 2d;
    }

    private static bool IsTableOrChild(ModuleItem m, ModuleItem table)
    {
        // The table itself matches by reference; any other module matches only when
        // IsTableChildName ties its name to the table's name.
        return m == table || IsTableChildName(m.Name, table.Name);
    }

    private static bool IsCustomFont(string[] webSafeFonts, string name)
    {
        // A name counts as custom when it is absent from the list; LINQ Contains uses default
        // string equality, which is ordinal and case-sensitive, so "arial" does not match "Arial".
        return !webSafeFonts.Contains(name);
    }

    private static Selector TransparentTextBoxBorder(Selector x)
    {
        // Builds a selector for the Border inside the template of text boxes with the
        // transparent-textbox class, so a style can reach that inner border rather than the
        // TextBox.
        return x.OfType<TextBox>().Class("transparent-textbox").Template().OfType<Border>();
    }

    #endregion

    #region Table and Chart Buttons

    /// <summary>
    /// Binds one table module to its reload and settings buttons; Editor and Table must be set
    /// before the handlers are wired.
    /// </summary>
    private sealed class TableModuleActions
    {
        public TemplateEditorWindow Editor = null!;
        public ModuleItem Table = null!;

        /// <summary>
        /// As an async void handler it returns to the UI at the first await; it forces a reload
        /// (onlyIfChanged false) and records an undo step.
        /// </summary>
        public async void OnReloadClick(object? sender, RoutedEventArgs e)
        {
            await Editor.ReloadTableData(Table, onlyIfChanged: false, saveUndo: true);
        }

        public void OnSettingsClick(object? sender, RoutedEventArgs e)
        {
            Editor.OpenTableSettings(Table);
        }
    }

    private sealed class ChartModuleActions
    {
        public TemplateEditorWindow Editor = null!;
        public ModuleItem Chart = null!;

        public async void OnReloadClick(object? sender, RoutedEventArgs e)
        {
            // Same forced reload as the table button, with the two flags passed positionally as
            // false and true.
            await Editor.ReloadChartDataAsync(Chart, false, true);
        }

        public void OnSettingsClick(object? sender, RoutedEventArgs e)
        {
            Editor.OpenChartSettings(Chart);
        }
    }

    #endregion

    #region Module Picker Dialog

    /// <summary>
    /// Holds the chosen (group index, module index) pair; Result stays null when the dialog closes
    /// by cancel or without a usable selection.
    /// </summary>
    private sealed class ModulePickerState
    {
        public ListBox ListBox = null!;
        public (int, int)? Result;
        public Window Dialog = null!;

        public void OnOkClick(object? sender, RoutedEventArgs args)
        {
            AcceptSelection();
        }

        public void OnCancelClick(object? sender, RoutedEventArgs args)
        {
            Dialog.Close();
        }

        public void OnListDoubleTapped(object? sender, TappedEventArgs args)
        {
            AcceptSelection();
        }

        private void AcceptSelection()
        {
            // Accepts only a ListBoxItem whose Tag is a two-element tuple of ints; ITuple matches
            // both ValueTuple and Tuple. Any other tag leaves Result unset.
            if (ListBox.SelectedItem is ListBoxItem item &&
                item.Tag is ITuple { Length: 2 } tag &&
                tag[0] is int groupIndex &&
                tag[1] is int moduleIndex)
            {
                Result = (groupIndex, moduleIndex);
            }
            // Closes whether or not a selection was taken, so OK with nothing valid selected acts
            // like cancel.
            Dialog.Close();
        }
    }

    #endregion

    #region Canvas Previews

    /// <summary>
    /// The one-slot arrays are passed by reference to FormatClockTextLive, so any value stored in
    /// slot 0 carries over from tick to tick.
    /// </summary>
    private sealed class ClockPreview
    {
        public ModuleItem Module = null!;
        public Rect Bounds;
        public int FontSize;
        public TextBlock TextBlock = null!;
        public FontFamily FontFamily = null!;
        public FontStyle FontStyle;
        public FontWeight FontWeight;
        public DateTime[] BaselineUtc = null!;
        public int[] SecondsCounted = null!;
        public int[] PausedRemaining = null!;
        public int[] PausedStopwatch = null!;
        public DispatcherTimer Timer = null!;

        public void FitFontSize()
        {
            // Only "Shrink" fits the text; any other AutoSize value leaves the TextBlock's font
            // size as it is.
            if (Module.AutoSize != "Shrink")
                return;

            double size = FontSize;
            TextBlock.FontSize = size;
            // Steps down by 0.5 for at most 40 tries and stops at 4. From 30 it measures 30 down
            // to 10.5. If nothing fits, it ends at 10, one step below the last measured size, and
            // never measures that size.
            for (int step = 0; step < 40 && size > 4d; size -= 0.5, step++)
            {
                var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch.Normal);
                // Null text is measured as a single space, so an empty clock still has a line
                // height to fit.
                var measured = new FormattedText(TextBlock.Text ?? " ", CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, typeface, size, Brushes.White);
                if (measured.Width <= Bounds.Width && measured.Height <= Bounds.Height)
                    break;
            }
            TextBlock.FontSize = size;
        }

        public void UpdateText()
        {
            // Reformats on every tick and refits, since the new string can be wider or narrower
            // than the last.
            TextBlock.Text = ClockTextFormatter.FormatClockTextLive(Module, BaselineUtc, SecondsCounted, PausedRemaining, PausedStopwatch);
            FitFontSize();
        }

        public void OnTick(object? sender, EventArgs args)
        {
            UpdateText();
        }

        public void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Each attach resets the counted seconds to 0 and both paused slots to -1, so a
            // preview added again starts from the same state.
            SecondsCounted[0] = 0;
            PausedRemaining[0] = -1;
            PausedStopwatch[0] = -1;
            UpdateText();
            // OnDetached stops this timer, so a preview removed from the tree stops ticking.
            Timer.Start();
        }

        public void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            Timer.Stop();
        }
    }

    /// <summary>
    /// Scrolls the Inner canvas left by PixelsPerFrame on every tick and wraps by LoopWidth.
    /// </summary>
    private sealed class TickerPreview
    {
        public string Text = string.Empty;
        public int FontSize;
        public FontFamily FontFamily = null!;
        public FontWeight FontWeight;
        public FontStyle FontStyle;
        public IBrush Foreground = null!;
        public double Position;
        public double PixelsPerFrame;
        public double LoopWidth;
        public Canvas Inner = null!;
        public DispatcherTimer Timer = null!;

        public TextBlock CreateTextBlock()
        {
            // No wrapping and zero padding and margin make the block exactly as wide as its text
            // on one line.
            var block = new TextBlock
            {
                Text = Text,
                FontSize = FontSize,
                FontFamily = FontFamily,
                FontWeight = FontWeight,
                FontStyle = FontStyle,
                Foreground = Foreground,
                TextWrapping = TextWrapping.NoWrap,
                Padding = new Thickness(0d)
            };
            block.Margin = new Thickness(0d);
            return block;
        }

        public void OnTick(object? sender, EventArgs args)
        {
            // With LoopWidth 200 and 3 px per frame, -198 moves to -201, which is past -200, so it
            // becomes -1. Adding LoopWidth rather than resetting to 0 keeps the leftover offset
            // and the motion even.
            Position -= PixelsPerFrame;
            if (Position <= -LoopWidth)
                Position += LoopWidth;
            Canvas.SetLeft(Inner, Position);
        }

        public void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            Timer.Start();
        }

        public void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            Timer.Stop();
        }
    }

    #endregion

    #region Inline Text Editing

    /// <summary>
    /// Commit and Cancel both end the edit that the editor's _isEditingText flag marks.
    /// </summary>
    private sealed class TextEditSession
    {
        public TemplateEditorWindow Editor = null!;
        public ModuleItem Module = null!;
        public TextBox TextBox = null!;

        public void Commit()
        {
            // Whichever of Commit or Cancel runs first clears the flag, so any later call to
            // either does nothing.
            if (!Editor._isEditingText)
                return;

            Editor._isEditingText = false;
            // The text is stored and the edit box removed before bounds are recalculated, so the
            // redraw and z-order refresh use the new text's size.
            Module.Text = TextBox.Text;
            Editor.EditorCanvas.Children.Remove(TextBox);
            Editor.RecalculateTextBoxBounds(Module);
            Editor.RefreshModuleCanvas(Module);
            Editor.RefreshCanvasZOrder();
            // Old border and handles are removed and nulled so CreateSelectionBorder builds them
            // fresh for the recalculated bounds.
            if (Module.SelectionBorder != null)
            {
                Editor.EditorCanvas.Children.Remove(Module.SelectionBorder);
                Module.SelectionBorder = null;
            }
            if (Module.ResizeHandles != null)
            {
                foreach (Border handle in Module.ResizeHandles)
                    Editor.EditorCanvas.Children.Remove(handle);
                Module.ResizeHandles = null;
            }
            Editor.CreateSelectionBorder(Module);
            // Undo snapshot is taken after the new text is in place.
            Editor.SaveState("StartTextEditing");
            Editor._editingModule = null;
            Editor._editingTextBox = null;
            Editor._finishEditingAction = null;
        }

        public void Cancel()
        {
            if (!Editor._isEditingText)
                return;

            Editor._isEditingText = false;
            // Cancel keeps Module.Text unchanged and only shows again the canvas element, border
            // and handles that stayed on the canvas.
            Editor.EditorCanvas.Children.Remove(TextBox);
            if (Module.CanvasElement != null)
                Module.CanvasElement.IsVisible = true;
            if (Module.SelectionBorder != null)
                Module.SelectionBorder.IsVisible = true;
            if (Module.ResizeHandles != null)
            {
                foreach (Border handle in Module.ResizeHandles)
                    handle.IsVisible = true;
            }
            Editor._editingModule = null;
            Editor._editingTextBox = null;
            Editor._finishEditingAction = null;
        }

        public void OnKeyDown(object? sender, KeyEventArgs e)
        {
            // Only Escape is handled here: it cancels and marks the event handled so it goes no
            // further.
            if (e.Key == Key.Escape)
            {
                Cancel();
                e.Handled = true;
            }
        }
    }

    #endregion

    #region Group List Rows

    /// <summary>
    /// One group row in the group list; its handlers change the editor's group selection and drag
    /// state.
    /// </summary>
    private sealed class GroupRow
    {
        public GroupItem Group = null!;
        public TemplateEditorWindow Editor = null!;
        public Border Border = null!;
        public TextBlock NameText = null!;
        public StackPanel Panel = null!;

        public void OnExpandClick(object? sender, RoutedEventArgs e)
        {
            Group.IsExpanded = !Group.IsExpanded;
            Editor.RefreshGroupList();
        }

        public void OnVisibilityClick(object? sender, RoutedEventArgs e)
        {
            Group.IsVisible = !Group.IsVisible;
            Editor.UpdateGroupVisibility(Group);
            Editor.SaveState("Group visibility toggle");
            Editor.RefreshGroupList();
        }

        public void OnLockClick(object? sender, RoutedEventArgs e)
        {
            Group.IsLocked = !Group.IsLocked;
            Editor.SaveState("Group lock toggle");
            Editor.RefreshGroupList();
        }

        public void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Presses are ignored while a rename is in progress.
            if (Editor._isRenaming)
                return;

            bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
            bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

            // Any press on a group row first drops every module selection and removes their
            // borders and handles from the canvas.
            foreach (ModuleItem selected in Editor._selectedModules)
            {
                selected.IsSelected = false;
                if (selected.SelectionBorder != null)
                {
                    Editor.EditorCanvas.Children.Remove(selected.SelectionBorder);
                    selected.SelectionBorder = null;
                }
                if (selected.ResizeHandles != null)
                {
                    foreach (Border handle in selected.ResizeHandles)
                        Editor.EditorCanvas.Children.Remove(handle);
                    selected.ResizeHandles = null;
                }
            }
            Editor._selectedModules.Clear();

            // Shift selects a range from the anchor, which must still be in _groups. With the
            // anchor at 2 and the clicked group at 5, groups 2 through 5 are selected and the
            // clicked group becomes the anchor.
            if (shift && Editor._selectedGroup != null && Editor._groups.Contains(Editor._selectedGroup))
            {
                int anchor = Editor._groups.IndexOf(Editor._selectedGroup);
                int current = Editor._groups.IndexOf(Group);
                int from = Math.Min(anchor, current);
                int to = Math.Max(anchor, current);
                Editor._selectedGroups.Clear();
                for (int i = from; i <= to; i++)
                    Editor._selectedGroups.Add(Editor._groups[i]);
                Editor._selectedGroup = Group;
            }
            else if (ctrl)
            {
                // Ctrl toggles this group. On removal the last remaining group, or null, becomes
                // the anchor.
                if (Editor._selectedGroups.Contains(Group))
                {
                    Editor._selectedGroups.Remove(Group);
                    Editor._selectedGroup = Editor._selectedGroups.LastOrDefault();
                }
                else
                {
                    Editor._selectedGroups.Add(Group);
                    Editor._selectedGroup = Group;
                }
            }
            else if (Editor._selectedGroups.Count > 1 && Editor._selectedGroups.Contains(Group))
            {
                Editor._selectedGroup = Group;
            }
            else
            {
                Editor.SetSelectedGroup(Group);
            }

            Editor.UpdateToolbarForSelection();
            Editor.NotifyAnimWindowSelectionChanged();

            // A left press sets up a possible drag. Capturing the pointer sends the later move and
            // release events to this row even when the pointer leaves it.
            if (e.GetCurrentPoint(Border).Properties.IsLeftButtonPressed)
            {
                Editor._draggedGroup = Group;
                Editor._draggedModule = null;
                Editor._draggedBorder = Border;
                Editor._listDragStartPoint = e.GetPosition(Editor.GroupList);
                Editor._isListDragging = false;
                e.Pointer.Capture(Border);
            }

            // A double press undoes the drag setup and releases capture before renaming. When this
            // group is among two or more selected groups, all of them are renamed. The early
            // return skips the visual refresh below.
            if (e.ClickCount == 2)
            {
                Editor._draggedGroup = null;
                Editor._draggedBorder = null;
                e.Pointer.Capture(null);
                if (Editor._selectedGroups.Count >= 2 && Editor._selectedGroups.Contains(Group))
                    Editor.StartMultiGroupRename();
                else
                    Editor.StartGroupRename(Group, NameText, Panel);
                e.Handled = true;
                return;
            }

            Editor.UpdateGroupSelectionVisuals();
        }

        public void OnPointerMoved(object? sender, PointerEventArgs e)
        {
            // Only the row that set up the drag reacts to moves.
            if (Editor._draggedGroup == null || Editor._draggedBorder != Border)
                return;

            Point position = e.GetPosition(Editor.GroupList);
            if (!Editor._isListDragging)
            {
                // Dragging starts once the pointer moves more than 5 px on either axis from the
                // press point, so a 3 px jitter stays a click; the row then dims to half opacity.
                if (Math.Abs(position.Y - Editor._listDragStartPoint.Y) > 5d ||
                    Math.Abs(position.X - Editor._listDragStartPoint.X) > 5d)
                {
                    Editor._isListDragging = true;
                    Border.Opacity = 0.5;
                }
            }
            if (Editor._isListDragging)
                Editor.UpdateGroupDragInsertPosition(position);
        }

        public void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (Editor._draggedGroup == null)
                return;

            e.Pointer.Capture(null);
            Border.Opacity = 1d;
            Editor.ClearDragHighlight();
            // A drop happens only if dragging actually began and a valid insert index was found.
            // The drag fields are reset in every case.
            if (Editor._isListDragging && Editor._dragInsertIndex >= 0)
                Editor.PerformGroupDrop();
            Editor._draggedGroup = null;
            Editor._draggedBorder = null;
            Editor._dragInsertIndex = -1;
            Editor._isListDragging = false;
            Editor.RefreshGroupList();
        }
    }

    private sealed partial class ModuleRow
    {
        public ModuleItem Module = null!;
        public TemplateEditorWindow Editor = null!;
        public Border Border = null!;
        public TextBlock NameText = null!;
        public StackPanel Panel = null!;

        /// <summary>
        /// Acts on the whole selection only when more than one module is selected and this row's
        /// module is among them; otherwise only this module. ToList takes a copy of the selection.
        /// </summary>
        private IEnumerable<ModuleItem> GetTargets()
        {
            if (Editor._selectedModules.Count <= 1 || !Editor._selectedModules.Contains(Module))
                return new[] { Module };
            return Editor._selectedModules.ToList();
        }

        public void OnVisibilityClick(object? sender, RoutedEventArgs e)
        {
            // The new value comes from the clicked module and is applied to every target, so a
            // mixed selection ends up uniform. Clicking a visible module among hidden ones hides
            // them all.
            bool visible = !Module.IsVisible;
            foreach (ModuleItem target in GetTargets())
            {
                target.IsVisible = visible;
                if (target.CanvasElement != null)
                    target.CanvasElement.IsVisible = target.IsVisible && (target.ParentGroup?.IsVisible ?? true);
            }
            Editor.SaveState("Module visibility toggle");
            Editor.RefreshGroupList();
        }

        public void OnLockClick(object? sender, RoutedEventArgs e)
        {
            // As with visibility, the clicked module's flipped lock state goes to every target,
            // then an undo snapshot is saved.
            bool locked = !Module.IsLocked;
            foreach (ModuleItem target in GetTargets())
                target.IsLocked = locked;
            Editor.SaveState("Module lock toggle");
            Editor.RefreshGroupList();
        }
    }

    #endregion
}
