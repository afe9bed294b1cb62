/*
 * Builds the rows of the layer list (GroupList) for groups and modules and handles pointer input
 * on them: Ctrl/Shift selection, double-click rename, visibility and lock toggles, and
 * drag-to-reorder. Each row is a Border whose Tag holds its GroupItem or ModuleItem. A press
 * records drag state in shared fields (_draggedGroup or _draggedModule, _draggedBorder,
 * _listDragStartPoint, _isListDragging). A move past a 5 px threshold turns the press into a drag
 * and updates _dragInsertIndex. A release calls PerformGroupDrop or PerformModuleDrop and resets
 * that state. Toggles and drops call SaveState before RefreshGroupList, so each change is recorded
 * and the list is rebuilt from the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using SelreNia.Models;

namespace SelreNia.Views;

public partial class TemplateEditorWindow : Window
{
    /// <summary>
    /// Creates a visual representation for a group - a rounded rectangle with border
    /// </summary>
    private Border CreateGroupPanel(GroupItem group)
    {
        // Selection membership is read once when the row is built, so the highlight background
        // stays as it is until the list is rebuilt or UpdateGroupSelectionVisuals repaints it.
        var isInSelectedGroups = _selectedGroups.Contains(group);
        var panel = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 4 };

        var expandBtn = new Button
        {
            Content = group.IsExpanded ? "▼" : "▶",
            Width = 20,
            Height = 20,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = new SolidColorBrush(Color.Parse("#FFCDD6F4")),
            FontSize = 10,
            VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Center
        };
        // Expanding or collapsing only flips the flag and rebuilds the list; unlike the visibility
        // and lock toggles, it is not passed to SaveState.
        expandBtn.Click += (s, e) =>
        {
            group.IsExpanded = !group.IsExpanded;
            RefreshGroupList();
        };

        var visBtn = new Button
        {
            Content = CreateEyeIcon(group.IsVisible),
            Width = 20,
            Height = 20,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Center
        };
        // The model flag changes first, then UpdateGroupVisibility applies it, SaveState records
        // it, and the rebuilt list shows the new eye icon.
        visBtn.Click += (s, e) =>
        {
            group.IsVisible = !group.IsVisible;
            UpdateGroupVisibility(group);
            SaveState("Group visibility toggle");
            RefreshGroupList();
        };

        // Unlocked rows show the lock icon at half opacity, so locked rows stand out.
        var lockBtn = new Button
        {
            Content = CreateLockIcon(group.IsLocked),
            Width = 20,
            Height = 20,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            Opacity = group.IsLocked ? 1.0 : 0.5
        };
        ToolTip.SetTip(lockBtn, "Lock position (group)");
        // The group lock acts only on this group; unlike the module buttons, it ignores any
        // multi-selection.
        lockBtn.Click += (s, e) =>
        {
            group.IsLocked = !group.IsLocked;
            SaveState("Group lock toggle");
            RefreshGroupList();
        };

        var nameText = new TextBlock
        {
            Text = group.Name,
            Foreground = new SolidColorBrush(Color.Parse("#FFCDD6F4")),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            FontSize = 12
        };

        panel.Children.Add(expandBtn);
        panel.Children.Add(visBtn);
        panel.Children.Add(lockBtn);
        panel.Children.Add(nameText);

        // Tag = group is what PerformModuleDrop reads back to learn that a list index points at a
        // group header row.
        var border = new Border
        {
            Background = isInSelectedGroups ? new SolidColorBrush(Color.Parse("#FF45475A"))! : Brushes.Transparent,
            Padding = new Thickness(4),
            Margin = new Thickness(0, 1),
            CornerRadius = new CornerRadius(3),
            Child = panel,
            Tag = group
        };

        // While a rename is in progress, presses on rows are ignored, so the selection and drag
        // state stay untouched.
        border.PointerPressed += (s, e) =>
        {
            if (_isRenaming) return;

            var isCtrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
            var isShift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

            // Clear module selection if switching to group selection
            foreach (var m in _selectedModules)
            {
                // Group and module selections are exclusive. Each selected module's selection
                // border and resize handles are removed from EditorCanvas and their references are
                // nulled, so no stale adorners remain.
                m.IsSelected = false;

                if (m.SelectionBorder != null)
                {
                    EditorCanvas.Children.Remove(m.SelectionBorder);
                    m.SelectionBorder = null;
                }

                if (m.ResizeHandles != null)
                {
                    foreach (var h in m.ResizeHandles)
                    {
                        EditorCanvas.Children.Remove(h);
                    }

                    m.ResizeHandles = null;
                }
            }

            _selectedModules.Clear();

            // Shift selects a range from the previous anchor: with the anchor at index 1, clicking
            // index 4 selects indexes 1..4. Min/max lets the range run upward too. The anchor must
            // still be in _groups, otherwise the click falls through to Ctrl or plain handling.
            if (isShift && _selectedGroup != null && _groups.Contains(_selectedGroup))
            {
                var start = _groups.IndexOf(_selectedGroup);
                var end = _groups.IndexOf(group);
                var min = Math.Min(start, end);
                var max = Math.Max(start, end);

                _selectedGroups.Clear();

                for (var i = min; i <= max; i++)
                {
                    _selectedGroups.Add(_groups[i]);
                }

                _selectedGroup = group;
            }
            else if (isCtrl)
            {
                // Ctrl toggles membership. Removing a group moves the anchor to the last remaining
                // selected group, or to null if none is left.
                if (_selectedGroups.Contains(group))
                {
                    _selectedGroups.Remove(group);
                    _selectedGroup = _selectedGroups.LastOrDefault();
                }
                else
                {
                    _selectedGroups.Add(group);
                    _selectedGroup = group;
                }
            }
            else
            {
                // Don't clear multi-selection if clicking on an already-selected group (preserves multi-drag and rename)
                if (_selectedGroups.Count > 1 && _selectedGroups.Contains(group))
                {
                    // Only the anchor moves here, so a following drag or double-click still
                    // applies to the whole multi-selection.
                    _selectedGroup = group;
                }
                else
                {
                    SetSelectedGroup(group);
                }
            }

            // The toolbar and the animation window are told of the change only after the selection
            // sets are settled.
            UpdateToolbarForSelection();
            NotifyAnimWindowSelectionChanged();

            // Start drag tracking
            if (e.GetCurrentPoint(border).Properties.IsLeftButtonPressed)
            {
                // This only arms drag tracking; PointerMoved decides whether it becomes a drag.
                // Capturing the pointer keeps move and release events on this border after the
                // pointer leaves it.
                _draggedGroup = group;
                _draggedModule = null;
                _draggedBorder = border;
                _listDragStartPoint = e.GetPosition(GroupList);
                _isListDragging = false;
                e.Pointer.Capture(border);
            }

            // On a double-click, the tracking armed by this same press is cancelled and capture
            // released, so the rename is not followed by a drag.
            if (e.ClickCount == 2)
            {
                _draggedGroup = null;
                _draggedBorder = null;
                e.Pointer.Capture(null);

                // If multiple groups are selected, start multi-group rename
                if (_selectedGroups.Count >= 2 && _selectedGroups.Contains(group))
                {
                    StartMultiGroupRename();
                }
                else
                {
                    StartGroupRename(group, nameText, panel);
                }

                e.Handled = true;
            }
            else
            {
                // The selection highlight is repainted only for single clicks; the double-click
                // path goes straight into rename.
                UpdateGroupSelectionVisuals();
            }
        };

        // Drag to reorder groups
        border.PointerMoved += (s, e) =>
        {
            // All rows share the drag fields, so a row reacts only while it is the one being
            // dragged.
            if (_draggedGroup == null || _draggedBorder != border) return;

            var pos = e.GetPosition(GroupList);

            if (!_isListDragging)
            {
                // A drag starts only after the pointer moves more than 5 px on either axis, so
                // ordinary clicks never reorder.
                if (Math.Abs(pos.Y - _listDragStartPoint.Y) > 5 || Math.Abs(pos.X - _listDragStartPoint.X) > 5)
                {
                    _isListDragging = true;
                    border.Opacity = 0.5;
                }
            }

            if (_isListDragging)
            {
                UpdateGroupDragInsertPosition(pos);
            }
        };

        // Complete drag-drop
        border.PointerReleased += (s, e) =>
        {
            // Release always restores opacity and highlight, resets the shared drag state and
            // rebuilds the list, even when no drop happens.
            if (_draggedGroup == null) return;

            e.Pointer.Capture(null);
            border.Opacity = 1.0;
            ClearDragHighlight();

            if (_isListDragging && _dragInsertIndex >= 0)
            {
                PerformGroupDrop();
            }

            _draggedGroup = null;
            _draggedBorder = null;
            _dragInsertIndex = -1;
            _isListDragging = false;
            RefreshGroupList();
        };

        return border;
    }

    /// <summary>
    /// Creates a visual representation for a module - a rectangle with different background
    /// </summary>
    private Border CreateModulePanel(ModuleItem module, GroupItem parentGroup)
    {
        // The 10 px left margin indents module rows under their group row.
        var panel = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 4, Margin = new Thickness(10, 0, 0, 0) };

        var visBtn = new Button
        {
            Content = CreateEyeIcon(module.IsVisible),
            Width = 20,
            Height = 20,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Center
        };
        visBtn.Click += (s, e) =>
        {
            var newVis = !module.IsVisible;
            // If the clicked module is part of a multi-selection, every selected module gets the
            // clicked module's inverted value rather than each one flipping on its own. For
            // example, clicking a visible module while the other selected modules are hidden
            // leaves them all hidden.
            var targets = _selectedModules.Count > 1 && _selectedModules.Contains(module)
                ? _selectedModules.ToList()
                : [module];

            foreach (var m in targets)
            {
                m.IsVisible = newVis;

                if (m.CanvasElement != null)
                {
                    // A canvas element is shown only when both the module and its parent group are
                    // visible; a module without a parent group counts as visible.
                    m.CanvasElement.IsVisible = m.IsVisible && (m.ParentGroup?.IsVisible ?? true);
                }
            }

            SaveState("Module visibility toggle");
            RefreshGroupList();
        };

        var lockBtn = new Button
        {
            Content = CreateLockIcon(module.IsLocked),
            Width = 20,
            Height = 20,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            Opacity = module.IsLocked ? 1.0 : 0.5
        };
        ToolTip.SetTip(lockBtn, "Lock position");
        lockBtn.Click += (s, e) =>
        {
            // The same rule as visibility applies: all selected targets take the clicked module's
            // inverted lock state.
            var newLock = !module.IsLocked;
            var targets = _selectedModules.Count > 1 && _selectedModules.Contains(module)
                ? _selectedModules.ToList()
                : [module];

            foreach (var m in targets)
            {
                m.IsLocked = newLock;
            }

            SaveState("Module lock toggle");
            RefreshGroupList();
        };

        var nameText = new TextBlock
        {
            Text = module.Name,
            Foreground = module.IsSelected ? new SolidColorBrush(Colors.White) : new SolidColorBrush(Color.Parse("#FFA6ADC8")),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            FontSize = 11
        };

        panel.Children.Add(visBtn);
        panel.Children.Add(lockBtn);
        panel.Children.Add(nameText);

        var border = new Border
        {
            Background = module.IsSelected ? new SolidColorBrush(Color.Parse("#FF45475A"))! : Brushes.Transparent,
            Padding = new Thickness(4),
            Margin = new Thickness(0, 1),
            CornerRadius = new CornerRadius(3),
            Child = panel,
            Tag = module // Tag with module object
        };

        border.PointerPressed += (s, e) =>
        {
            // During a rename, presses are ignored. Only the left button selects or starts
            // tracking; other buttons do nothing here.
            if (_isRenaming) return;

            if (e.GetCurrentPoint(border).Properties.IsLeftButtonPressed)
            {
                if (e.ClickCount == 2)
                {
                    // A double-click clears drag tracking and starts a single or multi rename. It
                    // returns before SelectModule, so the second click does not change the
                    // selection.
                    _draggedModule = null;
                    _draggedBorder = null;
                    e.Pointer.Capture(null);
                    if (_selectedModules.Count > 1 && _selectedModules.Contains(module))
                        StartMultiModuleRename();
                    else
                        StartModuleRename(module, nameText, panel);
                    e.Handled = true;
                    return;
                }

                // Check modifiers for multi-selection
                var isCtrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
                var isShift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

                // The modifiers are passed through so SelectModule can apply Ctrl and Shift to the
                // module selection.
                SelectModule(module, isCtrl, isShift);

                // Also find the border that represents this module in the list for drag tracking
                Border? listBorder = border;
                // listBorder starts as this row's border and is replaced by the first GroupList
                // child tagged with this module. PointerMoved goes on only while _draggedBorder is
                // this same border.
                foreach (var child in GroupList.Children)
                {
                    if (child is Border b && b.Tag == module)
                    {
                        listBorder = b;
                        break;
                    }
                }

                _draggedModule = module;
                _draggedGroup = null;
                _draggedBorder = listBorder;
                _listDragStartPoint = e.GetPosition(GroupList);
                _isListDragging = false;

                // Capture pointer
                e.Pointer.Capture(listBorder);
            }
        };

        border.PointerMoved += (s, e) =>
        {
            // Rows that are not being dragged ignore the move.
            if (_draggedModule == null || _draggedBorder != border) return;

            var pos = e.GetPosition(GroupList);

            if (!_isListDragging)
            {
                if (Math.Abs(pos.Y - _listDragStartPoint.Y) > 5 || Math.Abs(pos.X - _listDragStartPoint.X) > 5)
                {
                    _isListDragging = true;
                    // The row being dragged is shaded and faded for as long as the drag lasts.
                    border.Background = new SolidColorBrush(Color.Parse("#FF585B70"));
                    border.Opacity = 0.7;
                }
            }

            if (_isListDragging)
            {
                // Check if position is within GroupList bounds
                if (pos.Y >= 0 && pos.Y <= GroupList.Bounds.Height && pos.X >= 0 && pos.X <= GroupList.Bounds.Width)
                {
                    UpdateDragInsertPosition(pos);
                }
                else
                {
                    ClearDragHighlight();
                    _dragInsertIndex = -1;
                }
            }
        };

        border.PointerReleased += (s, e) =>
        {
            if (_draggedModule == null) return;

            e.Pointer.Capture(null);
            // The background is restored from the current selection state. Unlike group rows, the
            // list is rebuilt here only through PerformModuleDrop.
            border.Background = module.IsSelected ? new SolidColorBrush(Color.Parse("#FF45475A"))! : Brushes.Transparent;
            border.Opacity = 1.0;
            ClearDragHighlight();

            if (_isListDragging && _dragInsertIndex >= 0)
            {
                PerformModuleDrop();
            }

            _draggedModule = null;
            _draggedBorder = null;
            _dragInsertIndex = -1;
            _isListDragging = false;
        };

        return border;
    }

    /// <summary>
    /// The highlight and index are reset on every move. _dragInsertIndex is an index into
    /// GroupList.Children (group and module rows mixed), not into a group's module list.
    /// </summary>
    private void UpdateDragInsertPosition(Point pos)
    {
        ClearDragHighlight();
        _dragInsertIndex = -1;

        // Rows are treated as stacked from Y = 0 by summing their heights and margins. With 28 px rows, pos.Y
        // = 70 falls in 56..84, giving row index 2.
        var currentY = 0.0;
        foreach (var child in GroupList.Children)
        {
            var height = child.Bounds.Height;
            if (pos.Y < currentY + height)
            {
                _dragInsertIndex = GroupList.Children.IndexOf(child);

                // The target row's own background is saved so ClearDragHighlight can restore it;
                // the dragged row itself is never highlighted.
                if (child is Border childBorder && childBorder != _draggedBorder)
                {
                    _dragHighlightedOriginalBackground = childBorder.Background;
                    childBorder.Background = new SolidColorBrush(Color.Parse("#FF585B70"));
                    _dragHighlightedBorder = childBorder;
                }

                break;
            }

            currentY += height + child.Margin.Top + child.Margin.Bottom;
        }

        // If no index found, it's at the end of all elements
        if (_dragInsertIndex == -1)
        {
            // An index equal to the row count means past the last row, which PerformModuleDrop
            // treats as appending to the last group.
            _dragInsertIndex = GroupList.Children.Count;
        }
    }

    private void ClearDragHighlight()
    {
        // This does nothing when no row is highlighted, so it can run on every move and release; a
        // missing saved brush falls back to Transparent.
        if (_dragHighlightedBorder != null)
        {
            _dragHighlightedBorder.Background = _dragHighlightedOriginalBackground ?? Brushes.Transparent;
            _dragHighlightedBorder = null;
            _dragHighlightedOriginalBackground = null;
        }
    }

    private void PerformModuleDrop()
    {
        if (_draggedModule == null || _dragInsertIndex < 0) return;

        // Dragging any module of a multi-selection moves all selected modules; otherwise only the
        // dragged one moves.
        var modulesToDrop = _selectedModules.Count > 1 && _selectedModules.Contains(_draggedModule)
            ? _selectedModules.ToList()
            : new List<ModuleItem> { _draggedModule };

        GroupItem? targetGroup = null;
        var targetIndex = 0;
        ModuleItem? referenceModule = null;

        // Determine target group and index based on UI list index
        if (_dragInsertIndex < GroupList.Children.Count)
        {
            // The tag of the row under the drop point picks the target.
            var target = (GroupList.Children[_dragInsertIndex] as Border)?.Tag;

            if (target is ModuleItem tm)
            {
                // Dropping on a module row inserts before that module, inside its parent group.
                referenceModule = tm;
                targetGroup = tm.ParentGroup;
                targetIndex = targetGroup?.Modules.IndexOf(tm) ?? 0;
            }
            else if (target is GroupItem tg)
            {
                // Dropping on a group header row inserts at the start of that group.
                targetGroup = tg;
                targetIndex = 0;
            }
        }
        else
        {
            // Dropping past the last row appends to the end of the last group.
            targetGroup = _groups.LastOrDefault();
            targetIndex = targetGroup?.Modules.Count ?? 0;
        }

        // With no target group, for example when there are no groups at all, nothing moves.
        if (targetGroup == null) return;

        // Avoid dropping onto a selected module in the list
        if (referenceModule != null && modulesToDrop.Contains(referenceModule)) return;

        // Modules are ordered as they appear in the list (group index, then module index), so they
        // are inserted in the same relative order they had.
        var sortedModules = modulesToDrop
            .Select(m => new { Module = m, GroupIdx = _groups.IndexOf(m.ParentGroup!), ModuleIdx = m.ParentGroup?.Modules.IndexOf(m) ?? 0 })
            .OrderBy(x => x.GroupIdx)
            .ThenBy(x => x.ModuleIdx)
            .Select(x => x.Module)
            .ToList();

        // Each module's parent and index are captured before removal; those pre-removal indexes
        // are used just below.
        var modulesWithParent = sortedModules
            .Select(m => new { Module = m, Group = m.ParentGroup, Index = m.ParentGroup?.Modules.IndexOf(m) ?? -1 })
            .OrderByDescending(x => _groups.IndexOf(x.Group!))
            .ThenByDescending(x => x.Index)
            .ToList();

        foreach (var info in modulesWithParent)
        {
            info.Group?.Modules.Remove(info.Module);
        }

        // Moved modules that sat before the target in the same group shift it up. Take [a,b,c,d,e]
        // and drop b and c onto e: targetIndex 4 minus 2 removed gives 2. After removal the list
        // is [a,d,e], and inserting gives [a,d,b,c,e].
        var removedBeforeCount = modulesWithParent.Count(x => x.Group == targetGroup && x.Index < targetIndex);
        targetIndex -= removedBeforeCount;

        if (targetIndex < 0) targetIndex = 0;

        var currentInsertIdx = targetIndex;
        foreach (var m in sortedModules)
        {
            // Each module is reparented before insertion, so ParentGroup matches the list that now
            // holds it.
            m.ParentGroup = targetGroup;

            // When the index reaches the end of the list, Add is used instead of Insert.
            if (currentInsertIdx >= targetGroup.Modules.Count)
            {
                targetGroup.Modules.Add(m);
            }
            else
            {
                targetGroup.Modules.Insert(currentInsertIdx, m);
            }

            currentInsertIdx++;
        }

        // The change is recorded, then the list and canvas order are rebuilt from the changed
        // model.
        SaveState("PerformModuleDrop");
        RefreshGroupList();
        RefreshCanvasZOrder();
    }

    private void PerformGroupDrop()
    {
        if (_draggedGroup == null || _dragInsertIndex < 0) return;

        // As with modules, dragging a group of a multi-selection moves every selected group. They
        // keep their list order.
        var groupsToDrop = (_selectedGroups.Count > 1 && _selectedGroups.Contains(_draggedGroup)
                ? _selectedGroups.ToList()
                : new List<GroupItem> { _draggedGroup })
            .OrderBy(g => _groups.IndexOf(g))
            .ToList();

        // _dragInsertIndex is a group index (UpdateGroupDragInsertPosition); _groups.Count means
        // the end. Dropping onto one of the dragged groups changes nothing.
        if (_dragInsertIndex < _groups.Count && groupsToDrop.Contains(_groups[_dragInsertIndex])) return;

        // The groups land before the target group. Dragged groups above it shift it up once they
        // are removed: with [A,B,C,D], dropping A onto C gives [B,A,C,D].
        var targetIndex = _dragInsertIndex - groupsToDrop.Count(g => _groups.IndexOf(g) < _dragInsertIndex);
        // All dragged groups are removed first and then inserted one after another from
        // targetIndex, keeping their order. Dropping at the end works the same way: with [A,B,C]
        // and index 3, dragging A gives 3 - 1 = 2, so the result is [B,C,A].
        foreach (var g in groupsToDrop)
            _groups.Remove(g);
        foreach (var g in groupsToDrop)
            _groups.Insert(targetIndex++, g);

        // As with module drops, the reorder is recorded before the list and canvas are rebuilt.
        SaveState("PerformGroupDrop");
        RefreshGroupList();
        RefreshCanvasZOrder();
    }
}
