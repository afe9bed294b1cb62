/*
 * Applies rotation, skew and drop-shadow effects, entrance and exit animation settings, and
 * in-place text editing to modules on the template editor canvas. Toolbar values for rotation,
 * skew and shadow are written into each selected ModuleItem and then rendered onto its canvas
 * control, either directly or through a tagged wrapper Border. Each burst of these edits is
 * recorded as one undo state after a 500 ms pause. One non-modal AnimationSettingsDialog at a time
 * edits either modules or groups. It reads the current selection through callbacks set here, and
 * every target receives its own cloned animations. Text modules are edited through a TextBox laid
 * over the canvas, and a modal dialog replaces text across the template's text and ticker modules.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.VisualTree;
using System.Collections.Generic;
using Avalonia.Media.Imaging;
using System.Text.Json;
using System.Reflection;
using Icon = Avalonia.Controls.Image;

using SelreNia.Models;

namespace SelreNia.Views
{
    public partial class TemplateEditorWindow : Window
    {
        /// <summary>
        /// Renders rotation, skew and drop shadow for one shape module. Skew counts only for types
        /// SupportsSkew accepts, so an Ellipse with leftover skew values is drawn unskewed. Each
        /// call either rebuilds or clears both the transform and the effect, so it can be re-run
        /// after any value change without anything left over from an earlier call.
        /// </summary>
        private static void ApplyModuleEffects(Control canvasElement, ModuleItem module)
        {
            bool useSkew = SupportsSkew(module) && (module.SkewX != 0 || module.SkewY != 0);
            bool useRotation = module.Rotation != 0;
            bool useShadow = module.ShadowBlurRadius > 0 || module.ShadowOffsetX != 0 || module.ShadowOffsetY != 0;

            Control target = canvasElement;
            Control shadowHost = canvasElement;

            // With an "fx-wrapper" Border, the transform goes on the inner shape and the shadow on
            // the wrapper. Otherwise the element takes both.
            if (canvasElement is Border border
                && border.Tag is string tag && tag == "fx-wrapper"
                && border.Child is Control inner)
            {
                target = inner;
                shadowHost = border;
            }

            if (useSkew || useRotation)
            {
                // The centre origin makes rotation and skew pivot about the middle of the shape
                // instead of its top-left corner.
                target.RenderTransformOrigin = RelativePoint.Center;
                var group = new TransformGroup();
                // TransformGroup applies its children in order, so rotation comes before skew.
                // Swapping them gives a different result for the same values.
                if (useRotation)
                    group.Children.Add(new RotateTransform(module.Rotation));
                if (useSkew)
                    group.Children.Add(new SkewTransform { AngleX = module.SkewX, AngleY = module.SkewY });
                target.RenderTransform = group;
            }
            else
            {
                // Clearing the transform, instead of keeping the old group, is what makes setting
                // every value back to zero remove it.
                target.RenderTransform = null;
            }

            if (useShadow)
            {
                // The colour is fixed black at half opacity; only the blur and the two offsets
                // come from the module.
                shadowHost.Effect = new DropShadowEffect
                {
                    Color = Avalonia.Media.Colors.Black,
                    BlurRadius = module.ShadowBlurRadius,
                    OffsetX = module.ShadowOffsetX,
                    OffsetY = module.ShadowOffsetY,
                    Opacity = 0.5
                };
            }
            else
            {
                shadowHost.Effect = null;
            }
        }

        /// <summary>
        /// Returns the shape inside an "fx-wrapper" Border, or the canvas element itself when it is
        /// not wrapped. That can be null for a module with no canvas element.
        /// </summary>
        private static Control GetInnerShape(ModuleItem m)
        {
            if (m.CanvasElement is Border b && b.Tag is string tag && tag == "fx-wrapper" && b.Child is Control inner)
                return inner;
            return m.CanvasElement;
        }

        /// <summary>
        /// Does nothing for a module that has no canvas element yet.
        /// </summary>
        private static void RefreshModuleEffects(ModuleItem m)
        {
            if (m.CanvasElement != null)
                ApplyModuleEffects(m.CanvasElement, m);
        }

        private static bool SupportsEffects(ModuleItem m)
            => m.Type == ModuleType.Rectangle || m.Type == ModuleType.Triangle || m.Type == ModuleType.Ellipse;

        private static bool SupportsSkew(ModuleItem m)
            => m.Type == ModuleType.Rectangle || m.Type == ModuleType.Triangle;

        /// <summary>
        /// These text-like types get their shadow through ApplyTextShadowToCanvasElement instead of
        /// ApplyModuleEffects.
        /// </summary>
        private static bool SupportsTextShadow(ModuleItem m) => m.Type == ModuleType.Text || m.Type == ModuleType.Ticker || m.Type == ModuleType.Clock;

        /// <summary>
        /// Shadow is offered for the three shapes, the three text-like types and Image.
        /// </summary>
        private static bool SupportsShadow(ModuleItem m) => SupportsEffects(m) || SupportsTextShadow(m) || m.Type == ModuleType.Image;

        private static bool SupportsFill(ModuleItem m)
            => m.Type != ModuleType.Table && m.Type != ModuleType.Chart;

        /// <summary>
        /// Stroke is offered where fill is, except for Text, Ticker and Clock.
        /// </summary>
        private static bool SupportsStroke(ModuleItem m)
            => SupportsFill(m) && !SupportsTextShadow(m);

        /// <summary>
        /// Depth-first walk of the visual tree. The walk stops at a TextBlock and does not descend
        /// into that TextBlock's own children.
        /// </summary>
        private static void ForEachTextBlock(Visual visual, Action<TextBlock> act)
        {
            if (visual is TextBlock tb)
            {
                act(tb);
                return;
            }

            foreach (var child in visual.GetVisualChildren())
                if (child is Visual v)
                    ForEachTextBlock(v, act);
        }

        /// <summary>
        /// Decides whether a clock's text shadow is drawn at the current zoom. Level 0 always
        /// allows it. Levels 1, 2 and 3 scale the canvas by 1, 2 and 4, and any other level by 1.
        /// The shadow is allowed only if the scaled canvas fits the viewport. For example, a
        /// 1920×1080 canvas at level 2 becomes 3840×2160, which does not fit a 1600×900 viewport,
        /// so the shadow is dropped.
        /// </summary>
        private bool IsClockShadowAllowed()
        {
            if (_canvasZoomLevel == 0) return true;

            double actualScale = _canvasZoomLevel switch
            {
                1 => 1.0,
                2 => 2.0,
                3 => 4.0,
                _ => 1.0
            };

            double actualCanvasWidth = EditorCanvas.Width * actualScale;
            double actualCanvasHeight = EditorCanvas.Height * actualScale;

            // The outer border's laid-out size is used as the visible area.
            double viewportWidth = CanvasOuterBorder.Bounds.Width;
            double viewportHeight = CanvasOuterBorder.Bounds.Height;

            return actualCanvasWidth <= viewportWidth && actualCanvasHeight <= viewportHeight;
        }

        /// <summary>
        /// Shadow for text-like modules. A "text-fx-wrapper" Border receives the effect once.
        /// Without that wrapper, every TextBlock found in the element receives the same effect
        /// instance.
        /// </summary>
        private void ApplyTextShadowToCanvasElement(Control element, ModuleItem module)
        {
            Control? shadowHost = element is Border b && b.Tag is string tag && tag == "text-fx-wrapper"
                ? element
                : null;

            // For a clock at a zoom that disallows it, any shadow is removed and the method
            // returns. The module's shadow values are left untouched, so a later call at a fitting
            // zoom draws the shadow again.
            if (module.Type == ModuleType.Clock && !IsClockShadowAllowed())
            {
                if (shadowHost != null)
                    shadowHost.Effect = null;
                else
                    ForEachTextBlock(element, tb =>
                    {
                        if (tb.Effect != null) tb.Effect = null;
                    });
                return;
            }

            // The effect stays null when blur and both offsets are zero, and assigning null
            // removes an existing shadow.
            DropShadowEffect? effect = null;
            if (module.ShadowBlurRadius > 0 || module.ShadowOffsetX != 0 || module.ShadowOffsetY != 0)
            {
                effect = new DropShadowEffect
                {
                    Color = Avalonia.Media.Colors.Black,
                    BlurRadius = module.ShadowBlurRadius,
                    OffsetX = module.ShadowOffsetX,
                    OffsetY = module.ShadowOffsetY,
                    Opacity = 0.5
                };
            }

            if (shadowHost != null)
                shadowHost.Effect = effect;
            else
                ForEachTextBlock(element, tb => tb.Effect = effect);
        }

        private void RefreshTextShadow(ModuleItem module)
        {
            if (module.CanvasElement != null)
                ApplyTextShadowToCanvasElement(module.CanvasElement, module);
        }

        // 애니메이션 버튼은 항상 활성화
        private void UpdateAnimationButtonEnabled()
        {
            BtnAnimation.IsEnabled = true;
        }

        // 통합 팝업 타겟(모듈이든 그룹이든)이 회전/기울기 중 하나라도 비-0 인가?
        private bool AnimTargetHasTransform()
        {
            // In group mode this reports no transform, so when groups are the target, transforms
            // never force the Fade downgrade. The dialog also calls this through its delegate.
            if (_animIsGroupMode) return false;
            return _selectedModules.Any(m => m.Rotation != 0 || m.SkewX != 0 || m.SkewY != 0);
        }

        private bool AnimTargetHasShadow()
        {
            if (_animIsGroupMode) return false;
            // Same rule as AnimTargetHasTransform: groups never count as shadowed.
            return _selectedModules.Any(m => m.ShadowBlurRadius > 0 || m.ShadowOffsetX != 0 || m.ShadowOffsetY != 0);
        }

        // 팝업이 열려 있는 동안 선택 대상에 회전/기울기가 새로 적용되면 In/Out 을
        // 강제로 Fade 로 다운그레이드한다.
        private void DowngradeAnimToFadeIfTransformed()
        {
            if (_animWindow == null) return;
            bool hasTransform = AnimTargetHasTransform();
            bool anyChanged = false;
            if (hasTransform)
            {
                var win = _animWindow.WorkIn;
                var wout = _animWindow.WorkOut;
                // None 은 "효과 끄기" 이므로 건드리지 않는다.
                if (win.Type != "None" && win.Type != "Fade") { win.Type = "Fade"; anyChanged = true; }
                if (wout.Type != "None" && wout.Type != "Fade") { wout.Type = "Fade"; anyChanged = true; }
                // Applying writes the downgraded pair to every selected target and saves an undo
                // state. This happens only when at least one side actually changed. The dialog is
                // refreshed either way.
                if (anyChanged) ApplyAnimationToCurrentSelection(win, wout);
            }
            _animWindow.Refresh();
        }

        /// <summary>
        /// Counterpart of the Fade downgrade for shadows. A shadowed target has module clipping
        /// turned off on both the In and the Out animation.
        /// </summary>
        private void DowngradeBoundsToFullIfShadowed()
        {
            if (_animWindow == null) return;
            if (AnimTargetHasShadow())
            {
                bool anyChanged = false;
                var win = _animWindow.WorkIn;
                var wout = _animWindow.WorkOut;
                if (win.ClipToModule) { win.ClipToModule = false; anyChanged = true; }
                if (wout.ClipToModule) { wout.ClipToModule = false; anyChanged = true; }
                if (anyChanged) ApplyAnimationToCurrentSelection(win, wout);
            }
            _animWindow.Refresh();
        }

        /// <summary>
        /// The toolbar-sync flag keeps this from writing back while the toolbar is being filled
        /// from a new selection. A null value counts as 0. Only effect-capable shapes take the
        /// rotation; other selected modules are skipped. Both the animation downgrade and the
        /// debounced undo snapshot then follow.
        /// </summary>
        private void OnRotationChanged(object? sender, NumericUpDownValueChangedEventArgs e)
        {
            if (_isUpdatingToolbarFromSelection) return;
            if (_selectedModules.Count == 0) return;
            double val = (double)(e.NewValue ?? 0);
            foreach (var m in _selectedModules)
            {
                if (SupportsEffects(m))
                {
                    m.Rotation = val;
                    RefreshModuleEffects(m);
                }
            }
            UpdateAnimationButtonEnabled();
            DowngradeAnimToFadeIfTransformed();
            ScheduleEffectDebounce(ref _rotationDebounceTimer, "Rotation");
        }

        /// <summary>
        /// Each wheel notch moves one degree whatever the delta size. Shift makes it 10 and Control
        /// 5, and Shift wins when both are held. The result is clamped to ±180, so 175 plus one
        /// Shift notch gives 185, stored as 180. Only the control's value is set here; modules are
        /// not touched directly.
        /// </summary>
        private void OnRotationPointerWheelChanged(object? sender, PointerWheelEventArgs e)
        {
            if (_selectedModules.Count == 0) return;
            decimal current = NudRotation.Value ?? 0.0m;
            int step = e.Delta.Y > 0 ? 1 : -1;
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) step *= 10;
            else if (e.KeyModifiers.HasFlag(KeyModifiers.Control)) step *= 5;
            NudRotation.Value = Math.Clamp(current + step, -180, 180);
            e.Handled = true;
        }

        /// <summary>
        /// Shared by the three shadow handlers. The target string picks which field is written; an
        /// unknown string writes no field but still re-renders. Blur is floored at 0, so −3 is
        /// stored as 0. Modules without shadow support are skipped.
        /// </summary>
        private void HandleShadowChange(string target, decimal? newVal)
        {
            if (_isUpdatingToolbarFromSelection) return;
            if (_selectedModules.Count == 0) return;
            double val = (double)(newVal ?? 0);
            foreach (var m in _selectedModules)
            {
                if (SupportsShadow(m))
                {
                    switch (target)
                    {
                        case "Blur": m.ShadowBlurRadius = Math.Max(0, val); break;
                        case "OffX": m.ShadowOffsetX = val; break;
                        case "OffY": m.ShadowOffsetY = val; break;
                    }
                    // Text-like modules render their shadow through the text path, while shapes
                    // and images use the general effects path.
                    if (SupportsTextShadow(m)) RefreshTextShadow(m);
                    else RefreshModuleEffects(m);
                }
            }
            DowngradeBoundsToFullIfShadowed();
            ScheduleEffectDebounce(ref _shadowDebounceTimer, "DropShadow");
        }

        private void OnShadowBlurChanged(object? sender, NumericUpDownValueChangedEventArgs e) => HandleShadowChange("Blur", e.NewValue);
        private void OnShadowOffsetXChanged(object? sender, NumericUpDownValueChangedEventArgs e) => HandleShadowChange("OffX", e.NewValue);
        private void OnShadowOffsetYChanged(object? sender, NumericUpDownValueChangedEventArgs e) => HandleShadowChange("OffY", e.NewValue);

        /// <summary>
        /// Same stepping as the rotation wheel, with limits per control: 0 to 100 for blur and ±50
        /// for the offsets.
        /// </summary>
        private void HandleShadowWheel(NumericUpDown nud, PointerWheelEventArgs e, decimal min, decimal max)
        {
            if (_selectedModules.Count == 0) return;
            decimal current = nud.Value ?? 0;
            int step = e.Delta.Y > 0 ? 1 : -1;
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) step *= 10;
            else if (e.KeyModifiers.HasFlag(KeyModifiers.Control)) step *= 5;
            nud.Value = Math.Clamp(current + step, min, max);
            e.Handled = true;
        }

        private void OnShadowBlurPointerWheelChanged(object? sender, PointerWheelEventArgs e) => HandleShadowWheel(NudShadowBlur, e, 0, 100);
        private void OnShadowOffsetXPointerWheelChanged(object? sender, PointerWheelEventArgs e) => HandleShadowWheel(NudShadowOffsetX, e, -50, 50);
        private void OnShadowOffsetYPointerWheelChanged(object? sender, PointerWheelEventArgs e) => HandleShadowWheel(NudShadowOffsetY, e, -50, 50);

        /// <summary>
        /// Each call stops and disposes the previous timer and starts a fresh one-shot 500 ms
        /// timer, so a run of changes yields one SaveState 500 ms after the last. Changes at 0, 200
        /// and 400 ms save once, at 900 ms. The ref parameter lets this replace the caller's field.
        /// Elapsed fires off the UI thread, so the save is posted back to it.
        /// </summary>
        private void ScheduleEffectDebounce(ref System.Timers.Timer? timer, string label)
        {
            timer?.Stop();
            timer?.Dispose();
            timer = new System.Timers.Timer(500);
            timer.AutoReset = false;
            timer.Elapsed += (s, args) =>
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    SaveState(label + " (debounce)");
                });
            };
            timer.Start();
        }

        /// <summary>
        /// Same stepping as the other wheel handlers, with skew clamped to ±45.
        /// </summary>
        private void HandleSkewWheel(NumericUpDown nud, PointerWheelEventArgs e)
        {
            if (_selectedModules.Count == 0) return;
            decimal current = nud.Value ?? 0.0m;
            int step = e.Delta.Y > 0 ? 1 : -1;
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) step *= 10;
            else if (e.KeyModifiers.HasFlag(KeyModifiers.Control)) step *= 5;
            decimal newValue = Math.Clamp(current + step, -45, 45);
            nud.Value = newValue;
            e.Handled = true;
        }
        private void OnSkewXPointerWheelChanged(object? sender, PointerWheelEventArgs e) => HandleSkewWheel(NudSkewX, e);
        private void OnSkewYPointerWheelChanged(object? sender, PointerWheelEventArgs e) => HandleSkewWheel(NudSkewY, e);

        // ==================== 입장/퇴장 애니메이션 ====================
        // Normal 모듈은 모듈별, 그룹은 그룹 단위로 입장/퇴장 애니메이션을 설정한다.
        private void OnAnimationSettings(object? sender, RoutedEventArgs e)
        {
            // Selected modules take precedence over groups. The starting values come from the
            // first selected target. If the dialog is already open, it is reloaded and activated
            // instead of a second one being created.
            if (_selectedModules.Count == 0 && _selectedGroups.Count == 0) return;

            // Normal 모듈이 하나라도 선택되어 있으면 그들이 우선
            bool isGroupMode = _selectedModules.Count == 0;

            var firstGroup = _selectedGroups.FirstOrDefault();
            ModuleAnimation baseIn, baseOut;
            if (isGroupMode)
            {
                // firstGroup is non-null here: group mode means no modules are selected, and the
                // early return guarantees at least one group.
                baseIn = firstGroup!.AnimationIn;
                baseOut = firstGroup.AnimationOut;
            }
            else
            {
                baseIn = _selectedModules[0].AnimationIn;
                baseOut = _selectedModules[0].AnimationOut;
            }

            _animIsGroupMode = isGroupMode;
            _animCurrentTarget = isGroupMode ? firstGroup : _selectedModules[0];

            if (_animWindow != null)
            {
                _animWindow.LoadValues(baseIn, baseOut, isGroupMode);
                _animWindow.Activate();
                return;
            }

            _animWindow = new SelreNia.Views.AnimationSettingsDialog();
            // The dialog reads target state through these delegates each time it asks, so it
            // always sees the current selection and mode instead of a snapshot.
            _animWindow.GetTargetName = GetAnimTargetName;
            _animWindow.AnimTargetHasTransform = AnimTargetHasTransform;
            _animWindow.AnimTargetHasShadow = AnimTargetHasShadow;
            _animWindow.IsMultiSelect = () => (!_animIsGroupMode && _selectedModules.Count > 1) || (_animIsGroupMode && _selectedGroups.Count > 1);
            _animWindow.OnApply = ApplyAnimationToCurrentSelection;
            _animWindow.OnApplyDelayDifference = ApplyDelayDifferenceToCurrentSelection;
            _animWindow.GetPreview = GetAnimPreview;
            // Closing clears both fields, so later selection changes stop reaching the dialog and
            // the next open starts a new one.
            _animWindow.Closed += (_, _) => { _animWindow = null; _animCurrentTarget = null; };
            _animWindow.LoadValues(baseIn, baseOut, isGroupMode);
            _animWindow.Show(this);
        }

        // 팝업 입력값을 현재 타겟(모듈 or 그룹)에 반영한다.
        private void ApplyAnimationToCurrentSelection(ModuleAnimation newIn, ModuleAnimation newOut)
        {
            // Every selected target is given its own copies of these two instances.
            if (_animIsGroupMode)
            {
                foreach (var g in _selectedGroups)
                {
                    g.AnimationIn = CloneModuleAnimation(newIn);
                    g.AnimationOut = CloneModuleAnimation(newOut);
                }
            }
            else
            {
                foreach (var m in _selectedModules)
                {
                    m.AnimationIn = CloneModuleAnimation(newIn);
                    m.AnimationOut = CloneModuleAnimation(newOut);
                }
            }
            // A single SaveState after every target is written makes one apply a single undo step.
            SaveState("ApplyAnimationToCurrentSelection");
        }

        // 선택된 타겟마다 입장/퇴장 딜레이를 목록 순서대로 차이만큼 늘린다 (OnApply 다음에 불린다).
        private void ApplyDelayDifferenceToCurrentSelection(double diffIn, double diffOut, bool inTopDown, bool outTopDown)
        {
            // Targets are taken in list order. The stagger is added on top of each target's
            // current delay, which OnApply has just set.
            var targets = AnimTargetsInListOrder();
            for (int i = 0; i < targets.Count; i++)
            {
                // Each target gets its own copies, made from the pair OnApply just set.
                if (targets[i] is ModuleItem m)
                {
                    m.AnimationIn = StaggeredCopy(m.AnimationIn, diffIn, i, targets.Count, inTopDown);
                    m.AnimationOut = StaggeredCopy(m.AnimationOut, diffOut, i, targets.Count, outTopDown);
                }
                else if (targets[i] is GroupItem g)
                {
                    g.AnimationIn = StaggeredCopy(g.AnimationIn, diffIn, i, targets.Count, inTopDown);
                    g.AnimationOut = StaggeredCopy(g.AnimationOut, diffOut, i, targets.Count, outTopDown);
                }
            }
            SaveState("ApplyDelayDifferenceToCurrentSelection");
        }

        /// <summary>
        /// Top-down delays the i-th target by i differences; bottom-up counts from the last. With
        /// three targets and 100 ms, top-down adds 0, 100, 200 and bottom-up 200, 100, 0.
        /// </summary>
        private static ModuleAnimation StaggeredCopy(ModuleAnimation a, double diff, int index, int count, bool topDown)
        {
            // The delay is incremented, not replaced, so the copied base delay is kept. With base
            // 50, diff 100 and index 1 top-down, the result is 150.
            var copy = CloneModuleAnimation(a);
            copy.Delay += diff * (topDown ? index : count - 1 - index);
            return copy;
        }

        /// <summary>The selected groups or modules in list order, the top of the list first.</summary>
        private List<object> AnimTargetsInListOrder() => _animIsGroupMode
            ? _groups.Where(_selectedGroups.Contains).Cast<object>().ToList()
            : _groups.SelectMany(g => g.Modules).Where(_selectedModules.Contains).Cast<object>().ToList();

        /// <summary>
        /// The dialog's preview: the selected targets with the dialog's animations and stagger as
        /// they stand, not yet applied, read back through the template parser. X and Y are the
        /// template size.
        /// </summary>
        private (List<VisualElement> Elements, int X, int Y) GetAnimPreview()
        {
            // SyncWorkFromInputs runs first so values typed but not yet applied appear in the
            // preview. The JSON built below has the form {"groups":[{"elements":[...]}]}. A group
            // target lists its modules and carries the animations on the group object. A module
            // target becomes a one-element group with the animations on the element itself.
            var dlg = _animWindow!;
            dlg.SyncWorkFromInputs();
            var targets = AnimTargetsInListOrder();
            var groups = new System.Text.Json.Nodes.JsonArray();
            for (int i = 0; i < targets.Count; i++)
            {
                var animIn = SerializeAnimationWithClipFix(StaggeredCopy(dlg.WorkIn, dlg.DelayDiffIn, i, targets.Count, dlg.DirInDec));
                var animOut = SerializeAnimationWithClipFix(StaggeredCopy(dlg.WorkOut, dlg.DelayDiffOut, i, targets.Count, dlg.DirOutDec));
                var elements = new System.Text.Json.Nodes.JsonArray();
                var group = new System.Text.Json.Nodes.JsonObject { ["elements"] = elements };
                if (targets[i] is GroupItem g)
                {
                    foreach (var gm in g.Modules) elements.Add(CreateModuleJsonObject(gm));
                    group["AnimationIn"] = animIn;
                    group["AnimationOut"] = animOut;
                }
                else if (targets[i] is ModuleItem m)
                {
                    var el = CreateModuleJsonObject(m);
                    el["AnimationIn"] = animIn;
                    el["AnimationOut"] = animOut;
                    elements.Add(el);
                }
                groups.Add(group);
            }
            var json = new System.Text.Json.Nodes.JsonObject { ["groups"] = groups }.ToJsonString();
            // The canvas size is cast to int, so fractional sizes are truncated.
            return (Services.CompositionParser.ParseVisualElements(json, _currentFilePath), (int)CanvasWidth, (int)CanvasHeight);
        }

        /// <summary>
        /// Builds the dialog's target label, for example "Logo (Module)", or "Logo + 2 (Module)"
        /// for three modules; groups work the same way with "(Group)". Group mode is checked first,
        /// then modules, then groups. With nothing selected the label is an empty string.
        /// </summary>
        private string GetAnimTargetName()
        {
            if (_animIsGroupMode && _selectedGroups.Count > 0)
            {
                var g = _selectedGroups[0];
                return _selectedGroups.Count > 1 ? $"{g.Name} + {_selectedGroups.Count - 1} (Group)" : $"{g.Name} (Group)";
            }
            if (_selectedModules.Count > 1) return $"{_selectedModules[0].Name} + {_selectedModules.Count - 1} (Module)";
            if (_selectedModules.Count == 1) return $"{_selectedModules[0].Name} (Module)";
            if (_selectedGroups.Count > 0)
            {
                var g = _selectedGroups[0];
                return _selectedGroups.Count > 1 ? $"{g.Name} + {_selectedGroups.Count - 1} (Group)" : $"{g.Name} (Group)";
            }
            return "";
        }

        private void NotifyAnimWindowSelectionChanged()
        {
            if (_animWindow == null) return;
            // With nothing selected the dialog keeps showing the last target unchanged.
            if (_selectedModules.Count == 0 && _selectedGroups.Count == 0) return;

            bool newIsGroupMode = _selectedModules.Count == 0;
            bool curStillSelected;
            if (newIsGroupMode)
                curStillSelected = _animCurrentTarget is GroupItem g && _selectedGroups.Contains(g);
            else
                curStillSelected = _animCurrentTarget is ModuleItem m && _selectedModules.Contains(m);
            bool curMulti = newIsGroupMode ? _selectedGroups.Count > 1 : _selectedModules.Count > 1;

            // When the current target is still selected as part of a multi-selection, the dialog's
            // values stay as they are and are only refreshed.
            if (curStillSelected && curMulti)
            {
                _animWindow.Refresh();
                return;
            }

            // This must run before _animCurrentTarget is replaced, because it writes to the
            // previous target.
            CommitAnimAutoSaveToPreviousTarget();

            _animIsGroupMode = newIsGroupMode;
            ModuleAnimation defIn, defOut;
            if (newIsGroupMode)
            {
                var g = _selectedGroups[0];
                defIn = g.AnimationIn;
                defOut = g.AnimationOut;
                _animCurrentTarget = g;
            }
            else
            {
                defIn = _selectedModules[0].AnimationIn;
                defOut = _selectedModules[0].AnimationOut;
                _animCurrentTarget = _selectedModules[0];
            }
            _animWindow.LoadValues(defIn, defOut, newIsGroupMode);
        }

        private void CommitAnimAutoSaveToPreviousTarget()
        {
            // Acts only when the dialog's auto-save option is on. When the dialog's values equal
            // the target's, nothing is written and no undo state is pushed.
            if (_animWindow == null || !_animWindow.AutoSaveOnModuleChange) return;
            if (_animCurrentTarget == null) return;

            ModuleAnimation prevIn, prevOut;
            if (_animCurrentTarget is ModuleItem m) { prevIn = m.AnimationIn; prevOut = m.AnimationOut; }
            else if (_animCurrentTarget is GroupItem g) { prevIn = g.AnimationIn; prevOut = g.AnimationOut; }
            else return;

            _animWindow.SyncWorkFromInputs();
            if (AnimEquals(prevIn, _animWindow.WorkIn) && AnimEquals(prevOut, _animWindow.WorkOut)) return;

            // 다른 타겟에 동일 인스턴스를 공유하지 않도록 Clone 본 저장
            var newIn = CloneModuleAnimation(_animWindow.WorkIn);
            var newOut = CloneModuleAnimation(_animWindow.WorkOut);
            if (_animCurrentTarget is ModuleItem m2) { m2.AnimationIn = newIn; m2.AnimationOut = newOut; }
            else if (_animCurrentTarget is GroupItem g2) { g2.AnimationIn = newIn; g2.AnimationOut = newOut; }
            SaveState("CommitAnimAutoSaveToPreviousTarget");
        }

        /// <summary>
        /// Compares exactly the six fields CloneModuleAnimation copies, so a clone always compares
        /// equal to its source.
        /// </summary>
        private static bool AnimEquals(ModuleAnimation a, ModuleAnimation b) =>
            a.Type == b.Type && a.Direction == b.Direction && a.Duration == b.Duration
            && a.Delay == b.Delay && a.Easing == b.Easing && a.ClipToModule == b.ClipToModule;

        /// <summary>
        /// Returns a new instance, so later edits to either animation do not reach the other.
        /// </summary>
        private static ModuleAnimation CloneModuleAnimation(ModuleAnimation s) =>
            new ModuleAnimation
            {
                Type = s.Type,
                Direction = s.Direction,
                Duration = s.Duration,
                Delay = s.Delay,
                Easing = s.Easing,
                ClipToModule = s.ClipToModule
            };

        private void UpdateColorPreview(Avalonia.Media.Color color)
        {
            ColorPreview.Background = new SolidColorBrush(color);
        }

        private void StartTextEditing(ModuleItem module)
        {
            // Only Text modules can be edited, and only one edit can be active at a time. A font
            // size of 0 or less falls back to 48, and an empty font family falls back to the
            // default. Text wraps unless set to "NoWrap", and any alignment other than Left/Right
            // or Top/Bottom centres.
            if (module.Type != ModuleType.Text || _isEditingText) return;
            _isEditingText = true;
            _editingModule = module;

            int fontSize = module.FontSize > 0 ? module.FontSize : 48;
            var fontFamily = !string.IsNullOrEmpty(module.FontFamily) ? new FontFamily(module.FontFamily) : Avalonia.Media.FontFamily.Default;
            var textWrapping = module.TextWordWrapping == "NoWrap" ? TextWrapping.NoWrap : TextWrapping.Wrap;

            var box = new TextBox
            {
                Text = module.Text ?? "Text",
                Width = module.Bounds.Width,
                Height = module.Bounds.Height,
                FontSize = fontSize,
                FontFamily = fontFamily,
                FontWeight = module.FontWeight == "Bold" ? Avalonia.Media.FontWeight.Bold : Avalonia.Media.FontWeight.Normal,
                FontStyle = module.FontStyle == "Italic" ? Avalonia.Media.FontStyle.Italic : Avalonia.Media.FontStyle.Normal,
                Background = Avalonia.Media.Brushes.Transparent,
                Foreground = CreateBrushFromData(module.Fill),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#FF89B4FA")), // #FF89B4FA fully opaque
                CaretBrush = new SolidColorBrush(Avalonia.Media.Colors.White),
                SelectionBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#4089B4FA")),
                TextWrapping = textWrapping,
                TextAlignment = module.TextAlign switch
                {
                    "Left" => Avalonia.Media.TextAlignment.Left,
                    "Right" => Avalonia.Media.TextAlignment.Right,
                    _ => Avalonia.Media.TextAlignment.Center
                },
                VerticalContentAlignment = module.VerticalAlign switch
                {
                    "Top" => Avalonia.Layout.VerticalAlignment.Top,
                    "Bottom" => Avalonia.Layout.VerticalAlignment.Bottom,
                    _ => Avalonia.Layout.VerticalAlignment.Center
                },
                AcceptsReturn = true,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                HorizontalContentAlignment = module.TextAlign switch
                {
                    "Left" => Avalonia.Layout.HorizontalAlignment.Left,
                    "Right" => Avalonia.Layout.HorizontalAlignment.Right,
                    _ => Avalonia.Layout.HorizontalAlignment.Center
                }
            };
            // Stored in a field so other code can reach the overlay while the edit is active.
            _editingTextBox = box;

            box.Classes.Add("transparent-textbox");
            // A style local to this box sets its template's inner Border background to
            // transparent, so the text sits directly over the canvas.
            box.Styles.Add(new Style(x => x.OfType<TextBox>().Class("transparent-textbox").Template().OfType<Border>())
            {
                Setters = { new Setter(Border.BackgroundProperty, Avalonia.Media.Brushes.Transparent) }
            });

            Canvas.SetLeft(box, module.Bounds.X);
            Canvas.SetTop(box, module.Bounds.Y);
            // The overlay is drawn above canvas children that have a lower ZIndex.
            box.ZIndex = 10000;

            // While the overlay is shown, the module's own element, selection border and resize
            // handles are hidden; every exit path shows them again.
            if (module.CanvasElement != null) module.CanvasElement.IsVisible = false;
            if (module.SelectionBorder != null) module.SelectionBorder.IsVisible = false;
            if (module.ResizeHandles != null) foreach (var h in module.ResizeHandles) h.IsVisible = false;

            // Commits the edit and is also kept in a field for other code to call. It runs only
            // once, because it returns when editing has already ended. Empty text ends the edit
            // with the old text kept. Unchanged text ends it without an undo state.
            _finishEditingAction = () =>
            {
                if (!_isEditingText) return;
                _isEditingText = false;

                string newText = box.Text ?? "";
                if (string.IsNullOrEmpty(newText))
                {
                    _isEditingText = false;
                    _editingModule = null;
                    _editingTextBox = null;
                    _finishEditingAction = null;
                    EditorCanvas.Children.Remove(box);
                    if (module.CanvasElement != null) module.CanvasElement.IsVisible = true;
                    if (module.SelectionBorder != null) module.SelectionBorder.IsVisible = true;
                    if (module.ResizeHandles != null) foreach (var h in module.ResizeHandles) h.IsVisible = true;
                    return;
                }
                bool changed = module.Text != newText;
                if (changed)
                {
                    module.Text = newText ?? "";
                    // Re-render TextBlock
                    if (module.CanvasElement is TextBlock tb) tb.Text = newText;
                    else if (module.CanvasElement is Border border && border.Child is TextBlock tb2) tb2.Text = newText;
                    // The undo stack holds the state after each edit, so the snapshot is taken
                    // once the new text is stored.
                    SaveState("Edit Text");
                }

                _isEditingText = false;
                _editingModule = null;
                _editingTextBox = null;
                _finishEditingAction = null;
                EditorCanvas.Children.Remove(box);
                if (module.CanvasElement != null) module.CanvasElement.IsVisible = true;
                if (module.SelectionBorder != null) module.SelectionBorder.IsVisible = true;
                if (module.ResizeHandles != null) foreach (var h in module.ResizeHandles) h.IsVisible = true;
            };

            box.KeyDown += (s, ev) =>
            {
                // Escape discards the edit: the overlay is removed and the visuals restored, with
                // no text written and no state saved.
                if (ev.Key == Key.Escape)
                {
                    _isEditingText = false;
                    _editingModule = null;
                    _editingTextBox = null;
                    _finishEditingAction = null;
                    EditorCanvas.Children.Remove(box);
                    if (module.CanvasElement != null) module.CanvasElement.IsVisible = true;
                    if (module.SelectionBorder != null) module.SelectionBorder.IsVisible = true;
                    if (module.ResizeHandles != null) foreach (var h in module.ResizeHandles) h.IsVisible = true;
                    ev.Handled = true;
                }
                // Find & Replace 단축키
                else if (ev.Key == Key.F && ev.KeyModifiers == KeyModifiers.Control)
                {
                    // The current edit is committed first, so the replacement sees the text just
                    // typed, before the dialog opens.
                    _finishEditingAction?.Invoke();
                    ev.Handled = true;
                    BtnFindReplaceText_Click(null, new Avalonia.Interactivity.RoutedEventArgs());
                }
            };

            EditorCanvas.Children.Add(box);
            // Focusing and selecting all means typing replaces the whole text at once.
            box.Focus();
            box.SelectAll();
        }

        // Find & Replace over the text of every text and ticker module (table cells included).
        // Replace All is one undo step; a search that matches nothing changes nothing.
        private async void BtnFindReplaceText_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            var dialog = new Window
            {
                Title = "Find & Replace",
                Width = 380,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                ShowInTaskbar = false
            };
            var findBox = new TextBox { PlaceholderText = "Find" };
            var replaceBox = new TextBox { PlaceholderText = "Replace with" };
            var info = new TextBlock();
            var replaceBtn = new Button { Content = "Replace All", IsDefault = true };
            var closeBtn = new Button { Content = "Close", IsCancel = true };
            replaceBtn.Click += (_, _) =>
            {
                // An empty Find box does nothing. Matching uses string.Contains and Replace, so it
                // is case-sensitive. Only Text and Ticker modules with non-null text are searched.
                // An empty Replace box deletes the matches. The count shows modules changed, not
                // occurrences.
                var find = findBox.Text ?? "";
                if (find.Length == 0) return;
                int count = 0;
                foreach (var m in _groups.SelectMany(g => g.Modules))
                {
                    if ((m.Type != ModuleType.Text && m.Type != ModuleType.Ticker) || m.Text == null || !m.Text.Contains(find)) continue;
                    m.Text = m.Text.Replace(find, replaceBox.Text ?? "");
                    RefreshModuleCanvas(m);
                    count++;
                }
                info.Text = $"{count} module(s) changed.";
                // Z-order is refreshed and an undo state saved only when at least one module
                // changed; each click is its own undo step.
                if (count > 0)
                {
                    RefreshCanvasZOrder();
                    SaveState("Find & Replace");
                }
            };
            closeBtn.Click += (_, _) => dialog.Close();

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(replaceBtn);
            buttons.Children.Add(closeBtn);
            var sp = new StackPanel { Margin = new Thickness(16), Spacing = 8 };
            sp.Children.Add(findBox);
            sp.Children.Add(replaceBox);
            sp.Children.Add(info);
            sp.Children.Add(buttons);
            dialog.Content = sp;
            // The dialog is modal; this awaits until it is closed.
            await dialog.ShowDialog(this);
        }
    }
}
