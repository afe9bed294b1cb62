/*
 * Handles selecting and resizing modules on the editor canvas with the pointer. It draws the
 * dashed outline and eight handles around a module, hit-tests handles and modules, and recomputes
 * a module's bounds while a handle is dragged. OnCanvasPointerPressed chooses between starting a
 * handle resize, a module drag, a rubber-band selection or drawing a new module. It stores the
 * starting state in fields such as _resizeStart, _resizeStartBounds, _resizeHandle,
 * _dragStartPositions, _drawStart and _selectionRect for use after the press. ResizeModule
 * recomputes from those start values plus the pointer delta, rebuilds or resizes the module's
 * visual, then calls UpdateSelectionBorders so the outline and handles follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Controls.Shapes;
using Avalonia;
using SelreNia.Services;
using ValsaRo.Licensing;

namespace SelreNia.Views
{
    public partial class TemplateEditorWindow : Window
    {
        /// <summary>Creates a selection border rectangle and an 8-point handle set around the module.</summary>
        private void CreateSelectionBorder(ModuleItem m)
        {
            // Remove old selection border and handles
            if (m.SelectionBorder != null)
                EditorCanvas.Children.Remove(m.SelectionBorder);
            // Old handles are removed before new ones are built, so calling this again for a
            // module does not stack duplicate handles on the canvas.
            if (m.ResizeHandles != null)
                foreach (var h in m.ResizeHandles) EditorCanvas.Children.Remove(h);

            // Selection border (1px, slightly outside module)
            m.SelectionBorder = new Rectangle
            {
                Width = m.Bounds.Width + 2,
                Height = m.Bounds.Height + 2,
                Stroke = new SolidColorBrush(Colors.White, 1),
                StrokeThickness = 1,
                StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 3, 3 },
                Fill = Brushes.Transparent,
                IsHitTestVisible = false,
            };
            // The -1 offset together with the +2 size puts the 1px dashed line just outside the
            // module's edges. UpdateSelectionBorders uses the same geometry, and the two must
            // agree.
            Canvas.SetLeft(m.SelectionBorder, m.Bounds.X - 1);
            Canvas.SetTop(m.SelectionBorder, m.Bounds.Y - 1);
            EditorCanvas.Children.Add(m.SelectionBorder);

            // Handles: white squares with dark border
            m.ResizeHandles = new List<Border>();
            // The handle size grows with the canvas size, so handles stay usable on very large
            // canvases.
            int hs = GetHandleSize();
            // Offsets are relative to the module's top-left and centre each handle on a corner or
            // an edge midpoint. For example, with hs=10 and a 200x100 module, "e" sits at (195,
            // 45). UpdateSelectionBorders matches handles by index, so this order must stay the
            // same as its list.
            var handleDefs = new[]
            {
                ("nw", -hs / 2, -hs / 2, StandardCursorType.TopLeftCorner),
                ("n", m.Bounds.Width / 2 - hs / 2, -hs / 2, StandardCursorType.TopSide),
                ("ne", m.Bounds.Width - hs / 2, -hs / 2, StandardCursorType.TopRightCorner),
                ("e", m.Bounds.Width - hs / 2, m.Bounds.Height / 2 - hs / 2, StandardCursorType.RightSide),
                ("se", m.Bounds.Width - hs / 2, m.Bounds.Height - hs / 2, StandardCursorType.BottomRightCorner),
                ("s", m.Bounds.Width / 2 - hs / 2, m.Bounds.Height - hs / 2, StandardCursorType.BottomSide),
                ("sw", -hs / 2, m.Bounds.Height - hs / 2, StandardCursorType.BottomLeftCorner),
                ("w", -hs / 2, m.Bounds.Height / 2 - hs / 2, StandardCursorType.LeftSide),
            };
            foreach (var (tag, x, y, cur) in handleDefs)
            {
                // Handles are not hit-testable, so presses fall through to the canvas;
                // FindResizeHandleAtPosition finds handle hits by geometry instead.
                var h = new Border
                {
                    Width = hs,
                    Height = hs,
                    Background = new SolidColorBrush(Colors.White, 1),
                    BorderBrush = new SolidColorBrush(Color.Parse("#FF1E1E2E"), 1),
                    BorderThickness = new Thickness(1),
                    Cursor = new Cursor(cur),
                    Tag = tag,
                    IsHitTestVisible = false,
                };
                Canvas.SetLeft(h, m.Bounds.X + x);
                Canvas.SetTop(h, m.Bounds.Y + y);
                m.ResizeHandles.Add(h);
                EditorCanvas.Children.Add(h);
            }
        }

        private int GetHandleSize()
        {
            // The thresholds test either dimension. A canvas that is 7680 or more in width or
            // height gets 32; one that is 3840 or more gets 16; anything smaller gets 10.
            double w = EditorCanvas.Width;
            double h = EditorCanvas.Height;
            if (w >= 7680 || h >= 7680) return 32;
            if (w >= 3840 || h >= 3840) return 16;
            return 10;
        }

        private void UpdateTemplateTitle(string? templateName = null)
        {
            // Dimensions are truncated to int, so the title reads like "1920×1080 - (untitled)".
            string size = $"{(int)EditorCanvas.Width}×{(int)EditorCanvas.Height}";
            string name = templateName ?? "(untitled)";
            TxtTemplateName.Text = size + " - " + name;
        }

        /// <summary>
        /// Returns the module and resize handle tag whose handle bounding box contains pos, or null.
        /// </summary>
        private (ModuleItem Module, string Handle)? FindResizeHandleAtPosition(Point pos)
        {
            // With the default size of 10, this gives 10/2+2 = 7. A hit therefore needs the
            // pointer within 7px of the handle centre on both axes, a 15x15 square. The first
            // match wins, searching in selection order and then nw through w, so on tiny modules
            // where handles overlap, earlier tags take precedence.
            int hs = GetHandleSize() / 2 + 2;  // half handle size with 2px tolerance
            foreach (var sel in _selectedModules)
            {
                var b = sel.Bounds;
                var handles = new[]
                {
                    ("nw", b.X,                    b.Y),
                    ("n",  b.X + b.Width / 2,      b.Y),
                    ("ne", b.X + b.Width,          b.Y),
                    ("e",  b.X + b.Width,          b.Y + b.Height / 2),
                    ("se", b.X + b.Width,          b.Y + b.Height),
                    ("s",  b.X + b.Width / 2,      b.Y + b.Height),
                    ("sw", b.X,                    b.Y + b.Height),
                    ("w",  b.X,                    b.Y + b.Height / 2),
                };
                foreach (var (tag, hx, hy) in handles)
                {
                    if (Math.Abs(pos.X - hx) <= hs && Math.Abs(pos.Y - hy) <= hs)
                        return (sel, tag);
                }
            }
            return null;
        }

        /// <summary>
        /// skipSnap serves two purposes: it disables edge snapping and turns on the aspect-ratio
        /// lock. All values come from _resizeStartBounds plus the total pointer delta, so the
        /// result depends only on where the drag started and where the pointer is now.
        /// </summary>
        private void ResizeModule(ModuleItem module, Point currentPos, bool skipSnap = false)
        {
            double dx = currentPos.X - _resizeStart.X;
            double dy = currentPos.Y - _resizeStart.Y;

            double ax = _resizeStartBounds.X;
            double ay = _resizeStartBounds.Y;
            double aw = _resizeStartBounds.Width;
            double ah = _resizeStartBounds.Height;

            // Each compass tag is tested by letter, so corner tags such as "nw" apply both the
            // west and the north rules. For a "w" drag starting at X=100, W=50 with dx=+20, the
            // result is ax=120 and aw=30, and the right edge stays at 150.
            if (_resizeHandle!.Contains('w'))
            {
                ax = _resizeStartBounds.X + dx;
                aw = _resizeStartBounds.Width - dx;
            }
            if (_resizeHandle!.Contains('e'))
            {
                aw = _resizeStartBounds.Width + dx;
            }
            if (_resizeHandle!.Contains('n'))
            {
                ay = _resizeStartBounds.Y + dy;
                ah = _resizeStartBounds.Height - dy;
            }
            if (_resizeHandle!.Contains('s'))
            {
                ah = _resizeStartBounds.Height + dy;
            }

            // Clamp to minimum size
            if (aw < 1) { aw = 1; if (_resizeHandle!.Contains('w')) ax = _resizeStartBounds.Right - 1; }
            // Dragging past the opposite edge pins the size at 1, and for west or north handles it
            // anchors the position at the far edge minus 1. For example, X=100, W=50 with dx=+80
            // gives aw=-30, which becomes aw=1 with ax=149.
            if (ah < 1) { ah = 1; if (_resizeHandle!.Contains('n')) ay = _resizeStartBounds.Bottom - 1; }

            // Aspect ratio lock
            if (skipSnap && _resizeStartBounds.Width > 0 && _resizeStartBounds.Height > 0)
            {
                // The guard above ensures the start size is non-zero, so this division is defined.
                double ratio = _resizeStartBounds.Width / _resizeStartBounds.Height;

                // Edge/side handles: only one pixel dimension changed, derive the other
                if (_resizeHandle == "e" || _resizeHandle == "w")
                {
                    // Side handles change one dimension and derive the other, keeping the opposite
                    // axis centred. For example, starting at 200x100 (ratio 2) and dragging to
                    // aw=300 gives ah=150 and ay=Y-25.
                    ah = aw / ratio;
                    ay = _resizeStartBounds.Y + (_resizeStartBounds.Height - ah) / 2;
                }
                else if (_resizeHandle == "n" || _resizeHandle == "s")
                {
                    aw = ah * ratio;
                    ax = _resizeStartBounds.X + (_resizeStartBounds.Width - aw) / 2;
                }
                else
                {
                    // Corner handles: pick the dimension that changed more proportionally
                    double sx = aw / _resizeStartBounds.Width;
                    // The axis whose scale factor is further from 1 drives the resize. For
                    // example, sx=1.5 and sy=1.1 make width drive, so ah=aw/ratio.
                    double sy = ah / _resizeStartBounds.Height;
                    if (Math.Abs(sx - 1) > Math.Abs(sy - 1))
                        ah = aw / ratio;
                    else
                        aw = ah * ratio;
                    // Re-anchor: corner handles hold the opposite corner fixed
                    if (_resizeHandle.Contains('w')) ax = _resizeStartBounds.Right - aw;
                    // After one dimension is derived, the west and north positions are recomputed
                    // from the start bounds' far edges, so the opposite corner stays fixed.
                    if (_resizeHandle.Contains('n')) ay = _resizeStartBounds.Bottom - ah;
                }
            }

            // For image modules: clamp to native dimensions (never stretch beyond natural size)
            if (module.Type == ModuleType.Image && module.ImageAlign == "Fit" && module.ImageBitmap != null)
            {
                double nativeW = module.ImageBitmap.Size.Width;
                double nativeH = module.ImageBitmap.Size.Height;
                // In Fit mode the bitmap's own ratio always applies, whether or not the aspect
                // lock is on.
                double nativeRatio = nativeW / nativeH;

                // Always maintain aspect ratio
                if (_resizeHandle == "e" || _resizeHandle == "w")
                    ah = aw / nativeRatio;
                else if (_resizeHandle == "n" || _resizeHandle == "s")
                    aw = ah * nativeRatio;
                else
                {
                    double sX = aw / _resizeStartBounds.Width;
                    double sY = ah / _resizeStartBounds.Height;
                    // For corners, the smaller scale factor drives the resize, so the box shrinks
                    // to fit rather than grows.
                    if (sX < sY) ah = aw / nativeRatio;
                    else aw = ah * nativeRatio;
                }

                // Hard cap at native pixel size
                if (aw > nativeW || ah > nativeH) { aw = nativeW; ah = nativeH; }

                // Re-anchor after clamping
                if (_resizeHandle.Contains('w')) ax = _resizeStartBounds.Right - aw;
                if (_resizeHandle.Contains('n')) ay = _resizeStartBounds.Bottom - ah;
            }

            // Bounds are truncated to whole pixels. They are written before snapping so
            // CalculateSnapForResize sees the candidate rectangle.
            module.Bounds = new Rect((int)ax, (int)ay, (int)aw, (int)ah);

            // Snap the moving edges (not recalculating entire position)
            if (IsSnappingActive() && !skipSnap)
            {
                // Only the edges under the dragged handle move. For example, snapDx=3 on a "w"
                // drag gives ax+3 and aw-3, leaving the right edge where it was.
                var (snapDx, snapDy) = CalculateSnapForResize(module.Bounds, module, _resizeHandle!);
                if (snapDx != 0 || snapDy != 0)
                {
                    // Adjust only the moving edges based on resize handle
                    if (_resizeHandle!.Contains('e')) aw += snapDx;
                    if (_resizeHandle!.Contains('w')) { ax += snapDx; aw -= snapDx; }
                    if (_resizeHandle!.Contains('s')) ah += snapDy;
                    if (_resizeHandle!.Contains('n')) { ay += snapDy; ah -= snapDy; }
                    module.Bounds = new Rect((int)ax, (int)ay, (int)aw, (int)ah);
                }
            }

            // Enforce minimum size at exit — module must always be at least 1x1 px
            if (aw < 1) { aw = 1; if (_resizeHandle!.Contains('w')) ax = _resizeStartBounds.Right - 1; }
            if (ah < 1) { ah = 1; if (_resizeHandle!.Contains('n')) ay = _resizeStartBounds.Bottom - 1; }

            module.Bounds = new Rect((int)ax, (int)ay, (int)aw, (int)ah);

            // These module types are rebuilt from scratch through CreateCanvasElement instead of
            // being resized in place. Their old ZIndex is carried over, and visibility combines
            // the parent group's and the module's own.
            if (module.Type == ModuleType.Text || module.Type == ModuleType.Ticker || module.Type == ModuleType.Clock || module.Type == ModuleType.Table || module.Type == ModuleType.Chart)
            {
                int savedZIndex = module.CanvasElement?.ZIndex ?? 0;
                if (module.CanvasElement != null) EditorCanvas.Children.Remove(module.CanvasElement);
                module.CanvasElement = CreateCanvasElement(module);
                if (module.CanvasElement != null)
                {
                    module.CanvasElement.IsVisible = (module.ParentGroup?.IsVisible ?? true) && module.IsVisible;
                    module.CanvasElement.ZIndex = savedZIndex;
                    EditorCanvas.Children.Add(module.CanvasElement);
                }
                // Tables also need their layout recomputed after the rebuild, and this runs after
                // the new element is on the canvas.
                if (module.Type == ModuleType.Table)
                    UpdateTableLayout(module, relayoutText: true);
            }
            else if (module.CanvasElement != null)
            {
                Canvas.SetLeft(module.CanvasElement, ax);
                Canvas.SetTop(module.CanvasElement, ay);
                module.CanvasElement.Width = aw;
                module.CanvasElement.Height = ah;
                // Shape modules can have an inner shape inside the wrapper element; it is sized
                // separately when it is a different control.
                var inner = GetInnerShape(module);
                if (inner != null && inner != module.CanvasElement)
                {
                    inner.Width = aw;
                    inner.Height = ah;
                }

                if (module.Type == ModuleType.Triangle && inner is Path p)
                    p.Data = CreateTriangleGeometry(aw, ah);
                if (module.Type == ModuleType.Ellipse && inner is Avalonia.Controls.Canvas c && c.Children.Count > 0 && c.Children[0] is Ellipse e)
                {
                    double st = module.Stroke.StrokeThickness;
                    // The ellipse is shrunk by the stroke thickness. Math.Max keeps the size at 0
                    // instead of negative when the stroke is thicker than the module.
                    e.Width = Math.Max(0, aw - st);
                    e.Height = Math.Max(0, ah - st);
                }
                // For image modules: update clip canvas and keep image anchored correctly
                if (module.Type == ModuleType.Image && module.CanvasElement is Border imgClip
                    && imgClip.Child is Avalonia.Controls.Canvas imgClipCanvas)
                {
                    imgClipCanvas.Width  = aw;
                    imgClipCanvas.Height = ah;
                    // For BottomLeft alignment, the image's top is set so its bottom edge lines up
                    // with the clip's bottom. For example, ah=100 with a bitmap height of 150
                    // gives a top of -50.
                    if (module.ImageAlign == "BottomLeft"
                        && imgClipCanvas.Children.Count > 0
                        && imgClipCanvas.Children[0] is Avalonia.Controls.Image imgChild
                        && module.ImageBitmap != null)
                        Avalonia.Controls.Canvas.SetTop(imgChild, ah - module.ImageBitmap.Size.Height);
                }
            }
            // The outline and handles are moved to match the new bounds.
            UpdateSelectionBorders();
        }

        /// <summary>
        /// Existing outline and handle controls are repositioned rather than recreated. Handles are
        /// matched by list index, so the order here must match CreateSelectionBorder.
        /// </summary>
        private void UpdateSelectionBorders()
        {
            foreach (var sel in _selectedModules)
            {
                if (sel.SelectionBorder != null)
                {
                    sel.SelectionBorder.Width = sel.Bounds.Width + 2;
                    sel.SelectionBorder.Height = sel.Bounds.Height + 2;
                    Canvas.SetLeft(sel.SelectionBorder, sel.Bounds.X - 1);
                    Canvas.SetTop(sel.SelectionBorder, sel.Bounds.Y - 1);
                }
                if (sel.ResizeHandles != null)
                {
                    int hs = GetHandleSize();
                    var handleDefs = new[]
                    {
                        ("nw", -hs / 2, -hs / 2), ("n", sel.Bounds.Width / 2 - hs / 2, -hs / 2),
                        ("ne", sel.Bounds.Width - hs / 2, -hs / 2), ("e", sel.Bounds.Width - hs / 2, sel.Bounds.Height / 2 - hs / 2),
                        ("se", sel.Bounds.Width - hs / 2, sel.Bounds.Height - hs / 2), ("s", sel.Bounds.Width / 2 - hs / 2, sel.Bounds.Height - hs / 2),
                        ("sw", -hs / 2, sel.Bounds.Height - hs / 2), ("w", -hs / 2, sel.Bounds.Height / 2 - hs / 2),
                    };
                    // The loop is bounded by both counts, so a handle list of a different length
                    // is never indexed past its end.
                    for (int i = 0; i < sel.ResizeHandles.Count && i < handleDefs.Length; i++)
                    {
                        Canvas.SetLeft(sel.ResizeHandles[i], sel.Bounds.X + handleDefs[i].Item2);
                        Canvas.SetTop(sel.ResizeHandles[i], sel.Bounds.Y + handleDefs[i].Item3);
                    }
                }
            }
        }

        private ModuleItem? FindModuleAtPosition(Point pos)
        {
            // Groups and their modules are searched in list order, and the first hit is returned.
            // Hidden groups and hidden modules are skipped, so they cannot be clicked.
            foreach (var grp in _groups)
            {
                if (!grp.IsVisible) continue;
                foreach (var m in grp.Modules)
                {
                    if (!m.IsVisible) continue;
                    if (m.Bounds.Contains(pos))
                        return m;
                }
            }
            return null;
        }

        private void OnCanvasPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Presses are ignored entirely while an image is loading.
            if (_isLoadingImage) return;
            ClearToolbarFocus();
            var pos = e.GetPosition(EditorCanvas);
            var point = e.GetCurrentPoint(EditorCanvas);
            var props = point.Properties;

            // A right click only opens the table or chart context menu, and only when text is not
            // being edited. Every right-click path returns here, so it never starts a selection or
            // a drag.
            if (props.IsRightButtonPressed)
            {
                if (!_isEditingText)
                {
                    var m = FindModuleAtPosition(pos);
                    if (m != null && m.Type == ModuleType.Table)
                    {
                        ShowTableContextMenu(m);
                        e.Handled = true;
                        return;
                    }
                    if (m != null && m.Type == ModuleType.Chart)
                    {
                        ShowChartContextMenu(m);
                        e.Handled = true;
                    }
                }
                return;
            }

            if (!props.IsLeftButtonPressed) return;

            // During text editing, a left click outside the edited module finishes the edit and
            // clears the selection. A click inside it is left to the editor. Either way, no tool
            // action starts.
            if (_isEditingText && _editingModule != null)
            {
                if (!_editingModule.Bounds.Contains(pos))
                {
                    _finishEditingAction?.Invoke();
                    ClearSelection();
                }
                return;
            }

            if (_currentTool == ModuleType.Select)
            {
                // Priority: resize handle of a selected module
                var handleHit = FindResizeHandleAtPosition(pos);
                if (handleHit.HasValue)
                {
                    _isResizing = true;
                    _resizeHandle = handleHit.Value.Handle;
                    _resizeStart = pos;
                    _resizeStartBounds = handleHit.Value.Module.Bounds;
                    _resizingModule = handleHit.Value.Module;
                    // Capturing the pointer keeps move and release events arriving on the canvas
                    // even when the pointer leaves it mid-drag.
                    e.Pointer.Capture(EditorCanvas);
                    e.Handled = true;
                    return;
                }

                var hit = FindModuleAtPosition(pos);
                bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
                bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);

                if (hit != null)
                {
                    // Plain click on a module that is already part of a multi-selection:
                    // remember it so the selection can later collapse to it.
                    _pendingSelectCollapse = (!shift && !ctrl && hit.IsSelected && _selectedModules.Count > 1)
                        ? hit : null;
                    SelectModule(hit, ctrl, shift);
                    // A drag is only prepared if something is still selected after SelectModule.
                    // _hasDragStarted stays false here, and each selected module's starting
                    // position is recorded so the move can be computed from it.
                    if (_selectedModules.Count > 0)
                    {
                        _isDragging = true;
                        _hasDragStarted = false;
                        _ctrlDuplicateCreated = false;
                        _dragStart = pos;
                        _dragAxisLocked = null;
                        _dragStartPositions.Clear();
                        foreach (var sel in _selectedModules)
                            _dragStartPositions[sel] = new Point(sel.Bounds.X, sel.Bounds.Y);
                        e.Pointer.Capture(EditorCanvas);
                    }
                }
                else
                {
                    // A press on empty space clears the selection unless Ctrl is held, which lets
                    // a rubber band add to the existing selection. The rectangle starts at the
                    // press point with no size, and its high ZIndex keeps it above the modules.
                    if (!ctrl) ClearSelection();
                    _isRubberBand = true;
                    _drawStart = pos;
                    _selectionRect = new Rectangle
                    {
                        Stroke = new SolidColorBrush(Color.Parse("#FF1E66F5"), 1),
                        StrokeThickness = 1,
                        StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 4, 2 },
                        Fill = new SolidColorBrush(Color.FromArgb(60, 30, 80, 170), 1),
                        IsHitTestVisible = false,
                        ZIndex = 100000,
                    };
                    Canvas.SetLeft(_selectionRect, pos.X);
                    Canvas.SetTop(_selectionRect, pos.Y);
                    EditorCanvas.Children.Add(_selectionRect);
                    e.Pointer.Capture(EditorCanvas);
                }
                return;
            }

            // Any other tool draws a new module into a target group. The target is the selected
            // group, else the first selected module's parent, else the first group; if there are
            // no groups at all, nothing happens.
            var target = _selectedGroup;
            if (target == null)
            {
                if (_selectedModules.Count > 0)
                    target = _selectedModules[0].ParentGroup;
                else if (_groups.Count > 0)
                    target = _groups[0];
            }

            if (target == null)
                return;

            SetSelectedGroup(target);
            _isDrawing = true;
            _drawStart = pos;

            // This white rectangle shows the area being drawn, starting at the press point with no
            // size.
            _selectionRect = new Rectangle
            {
                Stroke = new SolidColorBrush(Colors.White, 1),
                StrokeThickness = 1,
                StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 4, 2 },
                Fill = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255), 1),
            };
            Canvas.SetLeft(_selectionRect, pos.X);
            Canvas.SetTop(_selectionRect, pos.Y);
            EditorCanvas.Children.Add(_selectionRect);
            e.Pointer.Capture(EditorCanvas);
        }
    }
}
