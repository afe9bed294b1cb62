/*
 * Handles pointer movement and release on the editor canvas for four gestures: resizing one
 * module, dragging the selected modules, rubber-band selection, and drawing a new module with the
 * current tool. Each move handler branch checks its own flag and returns, so only one gesture acts
 * per event. Moves update module Bounds and canvas position from values recorded when the gesture
 * began (_dragStart, _dragStartPositions, _drawStart). Release ends the gesture, calls SaveState
 * when something changed, and for drawing calls CreateModule, which places the new module in a
 * group and switches back to the Select tool.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Net.Sockets;
using Avalonia.Threading;
using SelreNia.Services;

namespace SelreNia.Views
{
    public partial class TemplateEditorWindow : Window
    {
        /// <summary>
        /// Gestures are tested in a fixed priority: resize, then drag, then rubber band, then
        /// drawing.
        /// </summary>
        private void OnCanvasPointerMoved(object? sender, PointerEventArgs e)
        {
            var p = e.GetPosition(EditorCanvas);
            // The Shift state is forwarded to ResizeModule, and the event is marked handled so no
            // later branch sees it.
            if (_isResizing && _resizingModule is not null) { bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift); ResizeModule(_resizingModule, p, shift); e.Handled = true; return; }
            if (_isDragging && _selectedModules.Count > 0)
            {
                // Offsets are measured from _dragStart rather than the previous move, so each
                // module lands at its recorded start plus the total offset and rounding never
                // accumulates.
                var dx = p.X - _dragStart.X; var dy = p.Y - _dragStart.Y;
                if (!_hasDragStarted)
                {
                    // Dead zone: nothing moves until the pointer has travelled 5 or more on some
                    // axis, so a plain click does not nudge a module. Once passed, _hasDragStarted
                    // stays true until release, even if the pointer returns inside the zone.
                    if (Math.Abs(dx) < 5 && Math.Abs(dy) < 5) return;
                    _hasDragStarted = true;
                }
                // Ctrl duplicates the selection at most once per drag; the flag blocks a new copy
                // on every later move.
                if (e.KeyModifiers.HasFlag(KeyModifiers.Control) && !_ctrlDuplicateCreated)
                {
                    _ctrlDuplicateCreated = true;
                    DuplicateSelectedModulesForDrag();
                }
                if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                {
                    // The axis is picked once, after movement exceeds 5 on some axis. For example
                    // dx=12, dy=4 gives true, so dy is zeroed for as long as Shift stays held.
                    if (_dragAxisLocked is null)
                    {
                        if (Math.Abs(dx) > 5 || Math.Abs(dy) > 5)
                        {
                            _dragAxisLocked = Math.Abs(dx) > Math.Abs(dy);
                        }
                    }
                    if (_dragAxisLocked == true)
                    {
                        dy = 0;
                    }
                    else if (_dragAxisLocked == false)
                    {
                        dx = 0;
                    }
                }
                else
                {
                    // Letting go of Shift clears the lock so the next Shift press chooses an axis
                    // again.
                    _dragAxisLocked = null;
                }
                var sl = 0.0; var st = 0.0;
                // Snapping is computed only for the first selected module's would-be rectangle,
                // and that one offset is added to every selected module, so the selection keeps
                // its shape.
                if (IsSnappingActive() && _selectedModules.Count > 0)
                {
                    var m = _selectedModules[0];
                    if (_dragStartPositions.TryGetValue(m, out var sp))
                    {
                        var tx = sp.X + dx;
                        var ty = sp.Y + dy;
                        var hRect = new Rect(tx, ty, m.Bounds.Width, m.Bounds.Height);
                        (sl, st) = CalculateSnap(hRect, m);
                    }
                }
                foreach (var sel in _selectedModules)
                {
                    // Locked modules stay in place while the rest of the selection moves.
                    if (IsModuleLocked(sel)) continue;
                    if (!_dragStartPositions.TryGetValue(sel, out var sp)) continue;
                    // Positions are truncated to whole pixels, e.g. start 100 with dx 7.6 and snap
                    // -2 gives (int)105.6 = 105.
                    var nl = (int)(sp.X + dx + sl);
                    var nt = (int)(sp.Y + dy + st);
                    sel.Bounds = new Rect(nl, nt, sel.Bounds.Width, sel.Bounds.Height);
                    if (sel.CanvasElement is not null)
                    {
                        Canvas.SetLeft(sel.CanvasElement, nl);
                        Canvas.SetTop(sel.CanvasElement, nt);
                    }
                    // Tables have their layout recomputed on each move step.
                    if (sel.Type == ModuleType.Table)
                    {
                        UpdateTableLayout(sel, false);
                    }
                }
                UpdateSelectionBorders();
                return;
            }
            if (_isRubberBand && _selectionRect is not null)
            {
                // Taking the minimum corner and absolute size keeps the rectangle valid when
                // dragging up or left.
                var rx = Math.Min(_drawStart.X, p.X);
                var ry = Math.Min(_drawStart.Y, p.Y);
                Canvas.SetLeft(_selectionRect, rx);
                Canvas.SetTop(_selectionRect, ry);
                _selectionRect.Width = Math.Abs(p.X - _drawStart.X);
                _selectionRect.Height = Math.Abs(p.Y - _drawStart.Y);
                return;
            }
            if (!_isDrawing || _selectionRect is null) return;
            double x = Math.Min(_drawStart.X, p.X); double y = Math.Min(_drawStart.Y, p.Y);
            double w = Math.Abs(p.X - _drawStart.X); double h = Math.Abs(p.Y - _drawStart.Y);
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                // Shift forces a square using the longer side, anchored at the start point and
                // extended toward the pointer. Start (100,100), pointer (60,130): w=40, h=30,
                // s=40, so x=60, y=100.
                double s = Math.Max(w, h);
                x = p.X < _drawStart.X ? _drawStart.X - s : _drawStart.X;
                y = p.Y < _drawStart.Y ? _drawStart.Y - s : _drawStart.Y;
                w = s; h = s;
            }
            Canvas.SetLeft(_selectionRect, x); Canvas.SetTop(_selectionRect, y);
            _selectionRect.Width = w; _selectionRect.Height = h;
        }

        private void OnCanvasPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            // Capture and snap guides are cleared before the branches, so this happens for every
            // gesture.
            e.Pointer.Capture(null);
            ClearSnapGuides();

            if (_isResizing)
            {
                _isResizing = false;
                if (_resizingModule != null) { RefreshModuleCanvas(_resizingModule); }
                _resizingModule = null;
                RefreshCanvasZOrder();
                SaveState("OnCanvasPointerReleased");
                return;
            }

            if (_isDragging)
            {
                _isDragging = false;
                _dragAxisLocked = null;
                bool moved = false;
                foreach (var kvp in _dragStartPositions)
                {
                    // A drag counts as a move only if some module ended at least 5 away from its
                    // start on either axis. Otherwise no undo state is saved and a pending
                    // collapse, if any, reduces the selection to that one module.
                    if (Math.Abs(kvp.Key.Bounds.X - kvp.Value.X) >= 5 || Math.Abs(kvp.Key.Bounds.Y - kvp.Value.Y) >= 5)
                    { moved = true; break; }
                }
                if (moved) SaveState("OnCanvasPointerReleased");
                else if (_pendingSelectCollapse != null)
                    CollapseToSingleModule(_pendingSelectCollapse);
                _hasDragStarted = false;
                _ctrlDuplicateCreated = false;
                _pendingSelectCollapse = null;
                // Start positions are cleared so the next drag begins with only its own modules.
                _dragStartPositions.Clear();
                return;
            }
            if (_isRubberBand)
            {
                _isRubberBand = false;
                var endPos = e.GetPosition(EditorCanvas);
                if (_selectionRect != null) { EditorCanvas.Children.Remove(_selectionRect); _selectionRect = null; }
                double rx = Math.Min(_drawStart.X, endPos.X);
                double ry = Math.Min(_drawStart.Y, endPos.Y);
                double rw = Math.Abs(endPos.X - _drawStart.X);
                double rh = Math.Abs(endPos.Y - _drawStart.Y);
                // A band under 3 on either side is treated as a click and changes nothing.
                // Otherwise selection is additive: modules that merely intersect the band are
                // added, already selected ones are skipped, and hidden groups and modules are
                // ignored.
                if (rw >= 3 && rh >= 3)
                {
                    var rubberRect = new Rect(rx, ry, rw, rh);
                    // Group selection is cleared because the band selects modules.
                    SetSelectedGroup(null);
                    foreach (var group in _groups)
                    {
                        if (!group.IsVisible) continue;
                        foreach (var m in group.Modules)
                        {
                            if (!m.IsVisible || m.IsSelected) continue;
                            if (rubberRect.Intersects(m.Bounds))
                            {
                                m.IsSelected = true;
                                _selectedModules.Add(m);
                                _lastSelectedModule = m;
                                CreateSelectionBorder(m);
                                // Collapsed groups are expanded so the newly selected modules show
                                // in the group list.
                                if (!group.IsExpanded) group.IsExpanded = true;
                            }
                        }
                    }
                    UpdateToolbarForSelection();
                    RefreshGroupList();
                    NotifyAnimWindowSelectionChanged();
                    UpdateTextBoxSettingsWindow();
                }
                return;
            }
            // _isDrawing is reset even when there is no preview rectangle.
            if (!_isDrawing || _selectionRect is null) { _isDrawing = false; return; }
            _isDrawing = false; EditorCanvas.Children.Remove(_selectionRect);
            var p = e.GetPosition(EditorCanvas);
            int x = (int)Math.Min(_drawStart.X, p.X); int y = (int)Math.Min(_drawStart.Y, p.Y);
            int w = (int)Math.Abs(p.X - _drawStart.X); int h = (int)Math.Abs(p.Y - _drawStart.Y);
            // The square rule matches the preview, here in integer coordinates.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                int s = Math.Max(w, h);
                x = p.X < _drawStart.X ? (int)_drawStart.X - s : (int)_drawStart.X;
                y = p.Y < _drawStart.Y ? (int)_drawStart.Y - s : (int)_drawStart.Y;
                w = s; h = s;
            }
            // Shapes under 10 on either side are discarded without a module, and _currentTool is
            // left unchanged.
            if (w < 10 || h < 10) { _selectionRect = null; return; }
            CreateModule(_currentTool, new Rect(x, y, w, h));
            _selectionRect = null; _currentTool = ModuleType.Select;
            UpdateToolSelection(BtnSelect);
        }

        /// <summary>
        /// The parent group is the selected group, else the first selected module's group, else the
        /// first group. With no groups nothing is created. A hidden parent group is made visible so
        /// the new module can be seen.
        /// </summary>
        private void CreateModule(ModuleType t, Rect b)
        {
            var parentGroup = _selectedGroup;
            if (parentGroup == null)
            {
                if (_selectedModules.Count > 0)
                    parentGroup = _selectedModules[0].ParentGroup;
                else if (_groups.Count > 0)
                    parentGroup = _groups[0];
            }
            if (parentGroup == null) { return; }
            if (!parentGroup.IsVisible) { parentGroup.IsVisible = true; UpdateGroupVisibility(parentGroup); }
            var name = GenerateUniqueModuleName(t.ToString(), null);
            var module = new ModuleItem
            {
                Name = name,
                Type = t,
                Bounds = b,
                IsVisible = true,
                ParentGroup = parentGroup,
                Fill = new BrushData { Color = GetDefaultFillColor(t) },
                Stroke = new BrushData { Color = "#FFFFFFFF", StrokeThickness = 0 },
                Text = GetDefaultModuleText(t),
                FontSize = 48
            };
            // The canvas element is added before the module is placed in any group.
            module.CanvasElement = CreateCanvasElement(module);
            if (module.CanvasElement is not null) EditorCanvas.Children.Add(module.CanvasElement);
            // A Table gets its own new collapsed group, inserted in _groups at the parent group's
            // index (index 0 if not found), and the module moves into it instead of the parent
            // group.
            if (t == ModuleType.Table)
            {
                var tableGroup = new GroupItem { Name = GenerateUniqueGroupName("Table"), IsExpanded = false };
                int ti = _groups.IndexOf(parentGroup);
                if (ti < 0) ti = 0;
                _groups.Insert(ti, tableGroup);
                module.ParentGroup = tableGroup;
                tableGroup.Modules.Add(module);
                RefreshCanvasZOrder();
                SaveState("CreateModule"); RefreshGroupList();
                return;
            }
            // Other modules go at the index of the first selected module when it shares the parent
            // group, pushing it down; otherwise at index 0.
            int insertIdx = 0;
            if (_selectedModules.Count > 0)
            {
                var refModule = _selectedModules[0];
                if (refModule.ParentGroup == parentGroup)
                {
                    int idx = parentGroup.Modules.IndexOf(refModule);
                    if (idx >= 0) insertIdx = idx;
                }
            }
            parentGroup.Modules.Insert(insertIdx, module);
            SaveState("CreateModule");
            RefreshGroupList();
        }

        /// <summary>
        /// Colors are ARGB hex strings. Table and Chart default to alpha 00, fully transparent, and
        /// unlisted types fall back to the same value as Text.
        /// </summary>
        private string GetDefaultFillColor(ModuleType t) => t switch { ModuleType.Text => "#FFFFFFFF", ModuleType.Ticker => "#FFFFFFFF", ModuleType.Clock => "#FFFFFFFF", ModuleType.Rectangle => "#FF0048D8", ModuleType.Ellipse => "#FF0048D8", ModuleType.Triangle => "#FF0048D8", ModuleType.Image => "#FF808080", ModuleType.Table => "#00000000", ModuleType.Chart => "#00000000", _ => "#FFFFFFFF" };
    }
}
