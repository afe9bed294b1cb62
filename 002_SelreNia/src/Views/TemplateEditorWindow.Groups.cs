/*
 * Manages module groups in the template editor: deep-copying modules and groups, drawing the lock
 * and eye icons, tracking which group is selected, and handling add, remove, collapse-all,
 * reverse-order and duplicate actions. The handlers share the window's state: the ordered _groups
 * list, the _selectedGroup/_selectedGroups pair, the _selectedModules set, and the elements placed
 * on EditorCanvas. Each structural change edits the model and the canvas first, then records an
 * undo snapshot through SaveState. It then rebuilds the side list with RefreshGroupList, which
 * also brings the canvas z-order back in line with the list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using SelreNia.Models;

namespace SelreNia.Views;

public partial class TemplateEditorWindow : Window
{
    /// <summary>
    /// Builds a copy of a module that the editor can change on its own. Each BrushData, gradient
    /// stop list, table or chart list and both animations are new objects, so editing the copy
    /// leaves the source's brushes, lists and animations untouched. ImageBitmap and ParentGroup are
    /// shared by reference, and IsSelected is forced to false. CanvasElement, SelectionBorder and
    /// ResizeHandles are not set, so the copy has no canvas visuals until the caller creates them.
    /// A null Stops list stays null, but the List copy constructors need non-null source lists.
    /// </summary>
    private ModuleItem CloneModule(ModuleItem source)
    {
        var m = new ModuleItem
        {
            Name = source.Name,
            Type = source.Type,
            Bounds = source.Bounds,
            IsVisible = source.IsVisible,
            IsLocked = source.IsLocked,
            IsSelected = false,
            Fill = new BrushData { Type = source.Fill.Type, Color = source.Fill.Color,
                StartPoint = source.Fill.StartPoint, EndPoint = source.Fill.EndPoint,
                Stops = source.Fill.Stops?.Select(s => new GradientStopData { Color = s.Color, Position = s.Position }).ToList(),
                StrokeThickness = source.Fill.StrokeThickness },
            Stroke = new BrushData { Type = source.Stroke.Type, Color = source.Stroke.Color,
                StartPoint = source.Stroke.StartPoint, EndPoint = source.Stroke.EndPoint,
                Stops = source.Stroke.Stops?.Select(s => new GradientStopData { Color = s.Color, Position = s.Position }).ToList(),
                StrokeThickness = source.Stroke.StrokeThickness },
            Text = source.Text,
            FontSize = source.FontSize,
            FontFamily = source.FontFamily,
            FontWeight = source.FontWeight,
            FontStyle = source.FontStyle,
            TextAlign = source.TextAlign,
            VerticalAlign = source.VerticalAlign,
            TextWordWrapping = source.TextWordWrapping,
            AutoSize = source.AutoSize,
            TextTransform = source.TextTransform,
            TextBoxAutoSize = source.TextBoxAutoSize,
            TextBoxAnchor = source.TextBoxAnchor,
            TextBoxPaddingTop = source.TextBoxPaddingTop,
            TextBoxPaddingRight = source.TextBoxPaddingRight,
            TextBoxPaddingBottom = source.TextBoxPaddingBottom,
            TextBoxPaddingLeft = source.TextBoxPaddingLeft,
            TextBoxBackground = new BrushData { Type = source.TextBoxBackground.Type, Color = source.TextBoxBackground.Color,
                StartPoint = source.TextBoxBackground.StartPoint, EndPoint = source.TextBoxBackground.EndPoint,
                Stops = source.TextBoxBackground.Stops?.Select(s => new GradientStopData { Color = s.Color, Position = s.Position }).ToList(),
                StrokeThickness = source.TextBoxBackground.StrokeThickness },
            TextBoxCornerRadius = source.TextBoxCornerRadius,
            TextBoxStroke = new BrushData { Type = source.TextBoxStroke.Type, Color = source.TextBoxStroke.Color,
                StartPoint = source.TextBoxStroke.StartPoint, EndPoint = source.TextBoxStroke.EndPoint,
                Stops = source.TextBoxStroke.Stops?.Select(s => new GradientStopData { Color = s.Color, Position = s.Position }).ToList(),
                StrokeThickness = source.TextBoxStroke.StrokeThickness },
            TextBoxStrokeThickness = source.TextBoxStrokeThickness,
            ImagePath = source.ImagePath,
            ImageBitmap = source.ImageBitmap,
            ImageAlign = source.ImageAlign,
            CornerRadius = source.CornerRadius,
            CornerRadiusTopLeft = source.CornerRadiusTopLeft,
            CornerRadiusTopRight = source.CornerRadiusTopRight,
            CornerRadiusBottomLeft = source.CornerRadiusBottomLeft,
            CornerRadiusBottomRight = source.CornerRadiusBottomRight,
            SkewX = source.SkewX,
            SkewY = source.SkewY,
            Rotation = source.Rotation,
            ShadowBlurRadius = source.ShadowBlurRadius,
            ShadowOffsetX = source.ShadowOffsetX,
            ShadowOffsetY = source.ShadowOffsetY,
            ScrollSpeed = source.ScrollSpeed,
            TextSource = source.TextSource,
            FilePath = source.FilePath,
            GapSize = source.GapSize,
            ClockType = source.ClockType,
            CountdownHours = source.CountdownHours,
            CountdownMinutes = source.CountdownMinutes,
            CountdownSeconds = source.CountdownSeconds,
            TargetDateTime = source.TargetDateTime,
            ClockFormat = source.ClockFormat,
            ShowHours = source.ShowHours,
            ZeroPadHours = source.ZeroPadHours,
            AutoStart = source.AutoStart,
            KeepRunningOffAir = source.KeepRunningOffAir,
            TableSourceLocation = source.TableSourceLocation,
            TableSourceKind = source.TableSourceKind,
            TableRows = source.TableRows,
            TableColumns = source.TableColumns,
            TableColumnWidths = new List<double>(source.TableColumnWidths),
            TableColumnSpacing = source.TableColumnSpacing,
            TableRowSpacing = source.TableRowSpacing,
            TableGridColor = source.TableGridColor,
            TableBackgroundColor = source.TableBackgroundColor,
            TableFontSize = source.TableFontSize,
            TableRowColors = new List<string>(source.TableRowColors),
            TableColumnColors = new List<string>(source.TableColumnColors),
            TableReloadRows = source.TableReloadRows,
            TableAutoRefresh = source.TableAutoRefresh,
            TableRefreshSeconds = source.TableRefreshSeconds,
            TableRefreshOnlyOnChange = source.TableRefreshOnlyOnChange,
            TableRefreshPaused = source.TableRefreshPaused,
            TableAutoOrder = source.TableAutoOrder,
            TableHeaderRow = source.TableHeaderRow,
            TableAutoAnimTarget = source.TableAutoAnimTarget,
            TableAutoAnimType = source.TableAutoAnimType,
            TableAutoAnimDuration = source.TableAutoAnimDuration,
            TableAutoAnimDelay = source.TableAutoAnimDelay,
            ChartSourceLocation = source.ChartSourceLocation,
            ChartSourceKind = source.ChartSourceKind,
            ChartHeaderRow = source.ChartHeaderRow,
            ChartAutoRefresh = source.ChartAutoRefresh,
            ChartRefreshSeconds = source.ChartRefreshSeconds,
            ChartRefreshOnlyOnChange = source.ChartRefreshOnlyOnChange,
            ChartRefreshPaused = source.ChartRefreshPaused,
            ChartSeriesNames = new List<string>(source.ChartSeriesNames),
            ChartSeriesColors = new List<string>(source.ChartSeriesColors),
            ChartSeriesData = new List<string>(source.ChartSeriesData),
            ChartBackgroundColor = source.ChartBackgroundColor,
            ChartLegendFontSize = source.ChartLegendFontSize,
            ChartDataAnimType = source.ChartDataAnimType,
            ChartDataAnimDuration = source.ChartDataAnimDuration,
            ParentGroup = source.ParentGroup,
            AnimationIn = new ModuleAnimation
            {
                Type = source.AnimationIn.Type,
                Direction = source.AnimationIn.Direction,
                Duration = source.AnimationIn.Duration,
                Delay = source.AnimationIn.Delay,
                Easing = source.AnimationIn.Easing,
                ClipToModule = source.AnimationIn.ClipToModule
            },
            AnimationOut = new ModuleAnimation
            {
                Type = source.AnimationOut.Type,
                Direction = source.AnimationOut.Direction,
                Duration = source.AnimationOut.Duration,
                Delay = source.AnimationOut.Delay,
                Easing = source.AnimationOut.Easing,
                ClipToModule = source.AnimationOut.ClipToModule
            }
        };
        return m;
    }

    /// <summary>
    /// Copies a group's flags and both animations into new objects, then clones its modules in
    /// their existing order. The name is copied unchanged, so a caller that needs a distinct name
    /// must rename the group.
    /// </summary>
    private GroupItem CloneGroup(GroupItem source)
    {
        var g = new GroupItem
        {
            Name = source.Name,
            IsVisible = source.IsVisible,
            IsExpanded = source.IsExpanded,
            IsLocked = source.IsLocked,
            AnimationIn = new ModuleAnimation
            {
                Type = source.AnimationIn.Type,
                Direction = source.AnimationIn.Direction,
                Duration = source.AnimationIn.Duration,
                Delay = source.AnimationIn.Delay,
                Easing = source.AnimationIn.Easing,
                ClipToModule = source.AnimationIn.ClipToModule
            },
            AnimationOut = new ModuleAnimation
            {
                Type = source.AnimationOut.Type,
                Direction = source.AnimationOut.Direction,
                Duration = source.AnimationOut.Duration,
                Delay = source.AnimationOut.Delay,
                Easing = source.AnimationOut.Easing,
                ClipToModule = source.AnimationOut.ClipToModule
            }
        };
        foreach (var m in source.Modules)
        {
            var cloned = CloneModule(m);
            // CloneModule copied the source's ParentGroup, so each clone is pointed at the new
            // group here; otherwise it would still claim to belong to the original group.
            cloned.ParentGroup = g;
            g.Modules.Add(cloned);
        }
        return g;
    }

    private void UpdateCopyPasteButtons()
    {
        // Paste is available when either a non-empty list of copied modules or a copied group
        // exists; a copied list that is empty counts as nothing copied.
        BtnPaste.IsEnabled = (_copiedModules != null && _copiedModules.Count > 0) || _copiedGroup != null;
    }

    /// <summary>
    /// A module counts as locked if it is locked itself or its parent group is locked. A module
    /// with no parent group depends only on its own flag.
    /// </summary>
    private static bool IsModuleLocked(ModuleItem m) => m.IsLocked || (m.ParentGroup?.IsLocked ?? false);

    /// <summary>
    /// Draws a 16x16 padlock. The body is a rounded rectangle from y=7 to y=14. The closed shackle
    /// is an arch from x=5.5 to x=10.5, centred on x=8, with both legs ending at the body top. The
    /// open shackle is shifted left to x=4 to x=9, and its right leg stops at y=4.8, leaving a gap
    /// above the body.
    /// </summary>
    private static Control CreateLockIcon(bool locked)
    {
        var fg = new SolidColorBrush(Color.Parse("#FFCDD6F4"));
        var grid = new Grid { Width = 16, Height = 16 };
        var body = new Path
        {
            Data = Geometry.Parse("M4,7 L12,7 A1,1 0 0 1 13,8 L13,13 A1,1 0 0 1 12,14 L4,14 A1,1 0 0 1 3,13 L3,8 A1,1 0 0 1 4,7 Z"),
            Fill = fg
        };
        var shackle = new Path
        {
            Data = Geometry.Parse(locked
                ? "M5.5,7 L5.5,4.8 A2.5,2.5 0 0 1 10.5,4.8 L10.5,7"   // closed shackle
                : "M4,7 L4,4.8 A2.5,2.5 0 0 1 9,4.8"),                // open shackle
            Stroke = fg,
            StrokeThickness = 1.4,
            Fill = null
        };
        // shackle behind body so it appears to pass through
        grid.Children.Add(shackle);
        grid.Children.Add(body);
        return grid;
    }

    /// <summary>
    /// Draws a 16x16 eye. When visible, the outline is two quadratic curves joined at x=2 and x=14,
    /// with a 4.2-unit pupil centred in the grid. When hidden, only a single downward curve is
    /// drawn.
    /// </summary>
    private static Control CreateEyeIcon(bool visible)
    {
        var fg = new SolidColorBrush(Color.Parse("#FFCDD6F4"));
        var grid = new Grid { Width = 16, Height = 16 };
        if (visible)
        {
            // open eye: almond outline + pupil
            grid.Children.Add(new Path
            {
                Data = Geometry.Parse("M2,8 Q8,3.5 14,8 Q8,12.5 2,8 Z"),
                Stroke = fg,
                StrokeThickness = 1.3,
                Fill = null
            });
            grid.Children.Add(new Ellipse
            {
                Width = 4.2, Height = 4.2,
                Fill = fg,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
        }
        else
        {
            // closed eye: just the lower lash curve
            grid.Children.Add(new Path
            {
                Data = Geometry.Parse("M2.5,7 Q8,12 13.5,7"),
                Stroke = fg,
                StrokeThickness = 1.3,
                Fill = null
            });
        }
        return grid;
    }

    /// <summary>
    /// Keeps the single-selection field and the multi-selection set in step: the set ends up
    /// holding exactly the given group, or nothing when the group is null.
    /// </summary>
    private void SetSelectedGroup(GroupItem? group)
    {
        _selectedGroup = group;
        _selectedGroups.Clear();
        if (group != null) _selectedGroups.Add(group);
    }

    private void UpdateGroupSelectionVisuals()
    {
        // Only Borders whose Tag is a GroupItem are touched; module rows and other children keep
        // their own backgrounds.
        foreach (var child in GroupList.Children)
        {
            if (child is Border border && border.Tag is GroupItem group)
            {
                // Groups in the multi-selection set get the highlight brush and every other group
                // header becomes transparent. A new brush is parsed for each highlighted header on
                // every call.
                border.Background = _selectedGroups.Contains(group)
                    ? new SolidColorBrush(Color.Parse("#FF45475A"))
                    : Brushes.Transparent;
            }
        }
    }

    private void OnGroupAdd(object? sender, RoutedEventArgs e)
    {
        // The counter is incremented before it is used, so a counter at 3 names the new group
        // Group4. The name is not checked against names that already exist.
        _groupCounter++;
        var group = new GroupItem { Name = $"Group{_groupCounter}" };
        // Inserting at index 0 puts the new group at the top of the list, because RefreshGroupList
        // renders _groups in order.
        _groups.Insert(0, group);
        SetSelectedGroup(group);
        SaveState("OnGroupAdd");
        RefreshGroupList();
    }

    private void OnGroupRemove(object? sender, RoutedEventArgs e)
    {
        // Removal is refused when no group is selected, or when only one group exists, so at least
        // one group always remains.
        if (_selectedGroup == null || _groups.Count <= 1) return;

        // Remove modules in this group from canvas
        foreach (var m in _selectedGroup.Modules)
        {
            // Each module's canvas element, selection border and resize handles are taken off the
            // canvas, and the module is dropped from the selection, so nothing on the canvas still
            // points at a deleted group.
            if (m.CanvasElement != null) EditorCanvas.Children.Remove(m.CanvasElement);
            if (m.SelectionBorder != null) EditorCanvas.Children.Remove(m.SelectionBorder);
            if (m.ResizeHandles != null) { foreach (var h in m.ResizeHandles) EditorCanvas.Children.Remove(h); m.ResizeHandles = null; }
            _selectedModules.Remove(m);
        }

        _groups.Remove(_selectedGroup);
        // After removal, the first remaining group becomes selected.
        SetSelectedGroup(_groups.FirstOrDefault());
        SaveState("OnGroupRemove");
        RefreshGroupList();
    }

    private void OnGroupCloseAll(object? sender, RoutedEventArgs e)
    {
        // Returns early when there are no groups or none is expanded, which skips a needless
        // rebuild. Collapsing does not call SaveState.
        if (_groups.Count == 0) return;
        bool anyExpanded = _groups.Any(g => g.IsExpanded);
        if (!anyExpanded) return;

        foreach (var g in _groups) g.IsExpanded = false;
        RefreshGroupList();
    }

    private void OnReverseModuleOrder(object? sender, RoutedEventArgs e)
    {
        // Gathers the distinct parent groups of the selected modules; the reversal only runs when
        // there is exactly one such group.
        var groups = _selectedModules.Select(m => m.ParentGroup).Distinct().ToList();
        // The action needs at least two selected modules, all in the same group, and that group
        // must not be null.
        if (_selectedModules.Count < 2 || groups.Count != 1 || groups[0] == null) return;
        var group = groups[0]!;

        // The selected modules are taken in their current list order, and their indices are
        // recorded in ascending order. Reversing them back into those same slots keeps every
        // unselected module where it was. For example, modules [A,B,C,D] with B and D selected
        // give positions [1,3] and reversed [D,B], so the list becomes [A,D,C,B].
        var selInOrder = group.Modules.Where(m => _selectedModules.Contains(m)).ToList();
        var positions = selInOrder.Select(m => group.Modules.IndexOf(m)).ToList();
        var reversed = selInOrder.AsEnumerable().Reverse().ToList();
        for (int i = 0; i < positions.Count; i++)
            group.Modules[positions[i]] = reversed[i];

        // The canvas z-order is refreshed first so stacking follows the new list order. Then the
        // list is rebuilt and the result is saved as an undo step.
        RefreshCanvasZOrder();
        RefreshGroupList();
        SaveState("OnReverseModuleOrder");
    }

    private void OnGroupDuplicate(object? sender, RoutedEventArgs e)
    {
        if (_selectedGroup == null) return;
        // The duplicate gets a generated group name and is inserted at the original's index, so it
        // appears directly above the original.
        var clone = CloneGroup(_selectedGroup);
        clone.Name = GenerateUniqueGroupName(_selectedGroup.Name);
        var idx = _groups.IndexOf(_selectedGroup);
        _groups.Insert(idx, clone);
        // The clone is already in _groups, so its modules' copied names are saved and then
        // blanked. Each module is then renamed by GenerateUniqueModuleName, starting from its
        // saved original name.
        var originalNames = clone.Modules.Select(m => m.Name).ToList();
        foreach (var cm in clone.Modules)
            cm.Name = "";
        for (int i = 0; i < clone.Modules.Count; i++)
        {
            var cm = clone.Modules[i];
            cm.ParentGroup = clone;
            cm.Name = GenerateUniqueModuleName(originalNames[i]);
            // CloneModule leaves the canvas element empty, so a fresh one is created here. It is
            // shown only when both the new group and the module are visible.
            cm.CanvasElement = CreateCanvasElement(cm);
            if (cm.CanvasElement != null)
            {
                cm.CanvasElement.IsVisible = clone.IsVisible && cm.IsVisible;
                EditorCanvas.Children.Add(cm.CanvasElement);
            }
        }
        // The renamed clone modules are passed to FixTableChildNames together with their original
        // names, kept in the same index order.
        FixTableChildNames(clone.Modules, originalNames);
        SetSelectedGroup(clone);
        // Deselect now: remove original selection visuals
        foreach (var sm in _selectedModules)
        {
            sm.IsSelected = false;
            if (sm.SelectionBorder != null) { EditorCanvas.Children.Remove(sm.SelectionBorder); sm.SelectionBorder = null; }
            if (sm.ResizeHandles != null) { foreach (var h in sm.ResizeHandles) EditorCanvas.Children.Remove(h); sm.ResizeHandles = null; }
        }
        _selectedModules.Clear();
        // The z-order is refreshed so the new canvas elements stack according to the updated group
        // order before the state is saved.
        RefreshCanvasZOrder();
        SaveState("OnGroupDuplicate");
        RefreshGroupList();
    }

    /// <summary>
    /// Rebuilds the side list from scratch. Each group gets a header, and its module rows follow
    /// only when the group is expanded, in the order of group.Modules. It finishes by refreshing
    /// the canvas z-order, so every caller that changes group or module order gets a matching
    /// canvas.
    /// </summary>
    private void RefreshGroupList()
    {
        GroupList.Children.Clear();
        foreach (var group in _groups)
        {
            // Group header
            var header = CreateGroupPanel(group);
            GroupList.Children.Add(header);

            // Modules under group
            if (group.IsExpanded)
            {
                foreach (var module in group.Modules)
                {
                    GroupList.Children.Add(CreateModulePanel(module, group));
                }
            }
        }
        RefreshCanvasZOrder();
    }
}
