/*
 * Turns a list of VisualElement models into Avalonia controls on a Canvas and animates them in and
 * out. Render builds one control per visible element, or reuses a live ticker or clock control
 * matched by uid. It stacks earlier list entries above later ones and moves grouped elements into
 * wrapper canvases. PlayAnimations must run after Render, because it finds those controls through
 * their Tag. Transform animations are queued as jobs on one shared 16 ms DispatcherTimer, and
 * scrolling tickers are advanced by a second shared timer that reads real elapsed time from a
 * Stopwatch. A thread-static key mode turns colours white while keeping their alpha.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using SelreNia.Controls;
using SelreNia.Models;

namespace SelreNia.Services
{
    public static class CompositionRenderer
    {
        /// <summary>
        /// Key mode is per thread, so it must be set on the same thread that later calls Render. It
        /// is read by CreateBrush/KeyColor, ApplyShadowOnly (white instead of black shadows),
        /// RenderImage (alpha-masked white) and RenderChart (copied into the chart spec). The
        /// property has only a setter, so callers cannot read it back.
        /// </summary>
        [ThreadStatic] private static bool _keyMode;
        public static bool KeyMode { set => _keyMode = value; }

        /// <summary>
        /// Marks every TransformGroup built by SetAnimationTransform, so a later animation on the
        /// same control can tell its own wrapper group apart from a base rotation/skew group. The
        /// weak table does not keep those groups alive after the control drops them.
        /// </summary>
        private static readonly ConditionalWeakTable<Transform, object> _animTransformGroups = new();

        // Single shared timer for all animations - much more efficient than per-element timers
        private static DispatcherTimer? _animTimer;
        /// <summary>
        /// Pending and running interpolation jobs for Slide, Zoom, Rotate and Wipe. Jobs are
        /// appended by AnimateTransformValues and removed by AnimTimerTick when they finish or
        /// throw; both run on the dispatcher thread.
        /// </summary>
        private static readonly List<AnimJob> _animJobs = new();

        // #82: Shared timer for all tickers — avoids N separate Avalonia dispatcher wake-ups per frame.
        private static DispatcherTimer? _tickerTimer;
        /// <summary>
        /// Every ticker ever built and not yet collected, across all canvases and layers. A job
        /// leaves this list only when its TranslateTransform has been garbage collected; detaching
        /// a ticker merely marks it inactive.
        /// </summary>
        private static readonly List<TickerJob> _tickerJobs = new();
        /// <summary>
        /// Stopwatch reading at the previous ticker tick. It is reset to 0 together with the
        /// Stopwatch whenever the timer starts again, so the first delta after a restart is
        /// measured from the restart and not from the old run.
        /// </summary>
        private static double _lastTickerElapsedMs = 0;
        // DispatcherTimer.Interval is capped at ~16 ms on most platforms, silently dropping
        // the requested smaller interval. A real Stopwatch gives accurate delta time so
        // scroll speed is wall-clock correct on Windows, macOS, and Linux.
        private static readonly Stopwatch _tickerClock = new();
        private static double _smoothedDtSec; // exponentially smoothed frame delta, reset to 0 whenever the timer restarts

        /// <summary>
        /// One scheduled interpolation. StartTime already includes the animation delay, and the job
        /// calls Apply with the eased progress on each shared-timer tick between StartTime and
        /// EndTime.
        /// </summary>
        private sealed class AnimJob
        {
            public DateTime StartTime;
            public DateTime EndTime;
            /// <summary>
            /// Divisor for progress. With a zero duration EndTime equals StartTime, so the first
            /// tick at or after the start takes the "finished" branch and applies 1 without ever
            /// dividing by zero.
            /// </summary>
            public double DurationMs;
            public Easing Easing = null!;
            public Action<double> Apply = null!; // progress 0→1
        }

        /// <summary>
        /// Runtime state of one scrolling ticker. The job lives in the shared _tickerJobs list and
        /// holds only weak references to the controls it drives, so a ticker that is dropped from
        /// the canvas can still be collected.
        /// </summary>
        private sealed class TickerJob
        {
            /// <summary>
            /// When this target is gone, TickerTimerTick removes the job from the list. The job
            /// never outlives its transform in any other way.
            /// </summary>
            public WeakReference<TranslateTransform> Transform = null!;
            /// <summary>
            /// Scroll speed; RenderTicker clamps it to at least 1 px/s before registering the job.
            /// </summary>
            public double PxPerSecond;
            public double LoopWidth;
            /// <summary>Current X offset (negative = scrolled left). Float to avoid sub-pixel truncation jitter. Persists across LT edits.</summary>
            public double Pos;
            /// <summary>True while the ticker TextBlock is attached to the visual tree.
            /// The shared timer processes every job across every layer, so a transform
            /// owned by an inactive layer (Scene Transition's incoming layer, or any
            /// inactive layer) must not be advanced — otherwise tickers on inactive
            /// layers would drift in parallel with the active layer.</summary>
            public bool Active;
            // Job-owned references so the shared timer doesn't need to resolve control tags.
            public WeakReference<TickerElement>? Element;
            /// <summary>
            /// The two leapfrogging copies of the text. RecycleTickerBlocks moves whichever has
            /// left the viewport behind the other one and refreshes its text.
            /// </summary>
            public WeakReference<global::Avalonia.Controls.TextBlock>? Tb1;
            public WeakReference<global::Avalonia.Controls.TextBlock>? Tb2;
            /// <summary>
            /// The canvas that holds both blocks and carries the scrolling TranslateTransform.
            /// </summary>
            public WeakReference<global::Avalonia.Controls.Canvas>? Inner;
            /// <summary>
            /// Returns the pixel width of a string in the ticker's typeface and font size. An empty
            /// string is measured as a single space.
            /// </summary>
            public Func<string, double>? Measure;
            /// <summary>
            /// Applies the ticker's uppercase setting and flattens line breaks into spaces,
            /// matching how RenderTicker prepared the first text.
            /// </summary>
            public Func<string, string>? Format;
            /// <summary>
            /// Space between the end of one copy and the start of the next, clamped to zero or
            /// more.
            /// </summary>
            public double Gap;
            /// <summary>
            /// Viewport width. A copy is spaced at least this far from the one before it, so a
            /// short text never shows twice at once.
            /// </summary>
            public double OuterWidth;
            /// <summary>
            /// Last measured width of block 1; with Width2, it is used to detect when a block has
            /// fully left the viewport and how far to place the other block after it.
            /// </summary>
            public double Width1;
            public double Width2;
        }

        /// <summary>Returns true when the element has an exit animation set (or "Preserve
        /// Animation Conditions" is checked) — i.e. its existing control can be safely reused
        /// for an in-place live update, with its runtime state (e.g. ticker position) intact.</summary>
        private static bool WillAnimateInPlace(VisualElement el, bool preserveConditions) =>
            preserveConditions || (el.AnimationOut != null && el.AnimationOut.Type != "None");

        /// <summary>Indexes an existing ticker/clock control by its element uid so the next
        /// render can match it and repurpose its existing runtime object.</summary>
        private static void TryIndexExistingLiveControl(
            Control child, bool preserveConditions,
            Dictionary<int, Control> tickers, Dictionary<int, Control> clocks)
        {
            // Tickers are tested first and return early, so a control is indexed in at most one
            // dictionary. A later control with the same uid overwrites an earlier one. Hidden
            // elements and elements without an exit animation (unless preserveConditions is set)
            // are not indexed, so Render removes and rebuilds them.
            if (child.Tag is TickerElement te && te.IsVisible
                && WillAnimateInPlace(te, preserveConditions))
            {
                tickers[te.Uid] = child;
                return;
            }
            // Clocks follow the same rule as tickers: they must be visible and animate in place to
            // be kept for reuse.
            if (child.Tag is ClockElement ce && ce.IsVisible
                && WillAnimateInPlace(ce, preserveConditions))
                clocks[ce.Uid] = child;
        }
        /// <summary>
        /// Tag placed on a group wrapper canvas. PlayAnimations reads the group's in/out animations
        /// from here instead of from the members, and builds the group key from LayerId and
        /// GroupName.
        /// </summary>
        public class GroupWrapperTag
        {
            public string GroupName { get; set; } = "";
            public int LayerId { get; set; }
            public ModuleAnimation? AnimationIn { get; set; }
            public ModuleAnimation? AnimationOut { get; set; }
        }

        /// <summary>
        /// Rebuilds the canvas from the element list while holding the WebPanel lock. hideAll
        /// empties the canvas. animateIn=false only prunes the canvas down to reusable tickers and
        /// clocks, then returns without adding anything. animateIn=true rebuilds every visible
        /// element, reusing indexed tickers and clocks when the previous content was kept.
        /// Animations are not started here; PlayAnimations does that afterwards.
        /// </summary>
        public static void Render(Canvas canvas, List<VisualElement> elements, bool animateIn,
                                   bool preserveConditions = false, bool hideAll = false)
        {
            // Render runs on the UI thread while the WebPanel response threads enumerate
            // ActiveCanvas.Children (CloneNodeList / the media-key clear) on their own. An
            // unsynchronized mutation mid-enumeration trips Avalonia's CheckReentrancy and
            // throws "Collection was modified after the enumerator was instantiated", which
            // crashed the app when triggers (and media keys) fired close together. The clear
            // is the only mutation those threads do, so holding this lock there keeps one
            // Render atomic against them.
            lock (WebPanelServer.ElementsRenderLock)
            {
                // Clearing also detaches kept tickers and clocks, which fires their detach
                // handlers: the ticker job becomes inactive and the clock timer stops.
                if (hideAll)
                {
                    canvas.Children.Clear();
                    return;
                }

                // Live controls from the previous render, keyed by element uid. An entry is
                // removed once an element claims it, so a second element with the same uid gets a
                // new control.
                var existingTickers = new Dictionary<int, Control>();
                var existingClocks = new Dictionary<int, Control>();

                // Controls are harvested only when the canvas is not being animated in afresh, or
                // when conditions are preserved. A plain animate-in clears everything, so every
                // ticker restarts from position 0.
                if (!animateIn || preserveConditions)
                {
                    foreach (var child in canvas.Children)
                    {
                        if (child != null)
                            TryIndexExistingLiveControl(child, preserveConditions, existingTickers, existingClocks);
                        // Group wrappers are searched one level deep. ToList snapshots the
                        // children because kept controls are taken out of the wrapper further
                        // down.
                        if (child is Canvas wrapper && wrapper.Tag is GroupWrapperTag)
                        {
                            foreach (var inner in wrapper.Children.ToList())
                            {
                                if (inner != null)
                                    TryIndexExistingLiveControl(inner, preserveConditions, existingTickers, existingClocks);
                            }
                        }
                    }

                    // Every reusable ticker and clock control. Everything else on the canvas is
                    // removed below.
                    var keepSet = new HashSet<Control>(existingTickers.Values);
                    foreach (var kv in existingClocks)
                        keepSet.Add(kv.Value);

                    // Pull kept controls out of group wrappers so they survive the wrapper removal.
                    foreach (var kept in keepSet)
                    {
                        // A kept control still inside a group wrapper is taken out first.
                        // Otherwise, removing the stale wrapper would take it along. The element
                        // loop below gives it its new parent.
                        if (kept.Parent is Panel parent && parent != canvas)
                            parent.Children.Remove(kept);
                    }

                    // The snapshot lets Remove run while iterating. Group wrappers are never in
                    // keepSet, so all of them are removed and rebuilt.
                    foreach (var stale in canvas.Children.Where(c => c != null && !keepSet.Contains(c)).ToList())
                        canvas.Children.Remove(stale);
                }
                else
                {
                    canvas.Children.Clear();
                }

                // With animateIn=false the canvas keeps only the reused top-level controls;
                // nothing new is created.
                if (!animateIn)
                    return;

                // First pass: the bounding rectangle of each animation group. It uses transformed
                // bounds, so rotated or skewed members are fully covered.
                var groupCanvases = new Dictionary<string, Canvas>();
                var groupBounds = new Dictionary<string, Rect>();
                foreach (var el in elements)
                {
                    if (!el.IsVisible || !el.UseGroupAnimation || string.IsNullOrEmpty(el.GroupName))
                        continue;
                    // Groups are separated per layer: the same group name on two layers gives two
                    // wrappers.
                    string key = GroupKey(el.LayerId, el.GroupName);
                    // The tuple is converted to a Rect. Union grows it. Example: members at
                    // (10,10)-(110,60) and (200,40)-(300,90) give Rect(10,10,290,80).
                    var (left, top, right, bottom) = el.GetTransformedBounds();
                    var bounds = new Rect(left, top, right - left, bottom - top);
                    if (groupBounds.TryGetValue(key, out var existing))
                        groupBounds[key] = existing.Union(bounds);
                    else
                        groupBounds[key] = bounds;
                }

                // The first element gets the highest ZIndex: the value starts at Count and drops
                // by one for every element, hidden ones included. With three elements they get 3,
                // 2 and 1, so earlier list entries draw on top.
                int zIndex = elements.Count;
                foreach (var el in elements)
                {
                    if (!el.IsVisible)
                    {
                        zIndex--;
                        continue;
                    }

                    // Each element type maps to its own renderer. A type not listed here, or an
                    // image without a bitmap, leaves control null; that element is skipped but
                    // still uses up its z slot.
                    Control? control = null;
                    bool reused = false;
                    if (el is RectangleElement rect)
                        control = RenderRectangle(rect);
                    else if (el is TriangleElement tri)
                        control = RenderTriangle(tri);
                    else if (el is EllipseElement ellipse)
                        control = RenderEllipse(ellipse);
                    else if (el is TickerElement ticker)
                    {
                        // An element with a matching uid takes over the live control, so the
                        // scroll position and the running clock timer carry on.
                        if (existingTickers.TryGetValue(ticker.Uid, out var existingTicker))
                        {
                            control = existingTicker;
                            existingTickers.Remove(ticker.Uid);
                            reused = true;
                        }
                        else
                        {
                            control = RenderTicker(ticker);
                        }
                    }
                    else if (el is ClockElement clock)
                    {
                        if (existingClocks.TryGetValue(clock.Uid, out var existingClock))
                        {
                            control = existingClock;
                            existingClocks.Remove(clock.Uid);
                            reused = true;
                        }
                        else
                        {
                            control = RenderClock(clock);
                        }
                    }
                    else if (el is TextBlockElement text)
                        control = RenderTextBlock(text);
                    else if (el is ImageElement image)
                        control = RenderImage(image);
                    else if (el is ChartElement chart)
                        control = RenderChart(chart);

                    if (control != null)
                    {
                        // A text shadow goes on an outer Border. Reused controls are skipped so
                        // they are not wrapped twice. The renderer's Canvas position moves onto
                        // the host, and the inner control is zeroed so it sits at the host's
                        // origin.
                        if (!reused && el is TextBlockElement textEl
                            && (textEl.ShadowBlurRadius > 0 || textEl.ShadowOffsetX != 0 || textEl.ShadowOffsetY != 0))
                        {
                            double left = Canvas.GetLeft(control);
                            double top = Canvas.GetTop(control);
                            var shadowHost = new Border { ClipToBounds = false, Child = control };
                            if (!double.IsNaN(left))
                                Canvas.SetLeft(shadowHost, left);
                            if (!double.IsNaN(top))
                                Canvas.SetTop(shadowHost, top);
                            Canvas.SetLeft(control, 0);
                            Canvas.SetTop(control, 0);
                            ApplyShadowOnly(shadowHost, textEl);
                            control = shadowHost;
                        }

                        // ZIndex and Tag go on the outermost control (the shadow host if one was
                        // made). FindControlForElement, ScopeContainsAllowed and
                        // TryIndexExistingLiveControl find elements through this Tag.
                        control.ZIndex = zIndex;
                        control.Tag = el;

                        // Only visible grouped elements got bounds in the first pass, so this
                        // lookup succeeds exactly for the elements that belong in a wrapper.
                        if (el.UseGroupAnimation && !string.IsNullOrEmpty(el.GroupName)
                            && groupBounds.TryGetValue(GroupKey(el.LayerId, el.GroupName), out var groupRect))
                        {
                            string key = GroupKey(el.LayerId, el.GroupName);
                            if (!groupCanvases.TryGetValue(key, out var group))
                            {
                                // The wrapper is created by the first member met in list order. It
                                // spans the group's union rectangle and takes that member's
                                // ZIndex, which is the highest in the group.
                                group = new Canvas
                                {
                                    Width = groupRect.Width,
                                    Height = groupRect.Height,
                                    ClipToBounds = false
                                };
                                Canvas.SetLeft(group, groupRect.X);
                                Canvas.SetTop(group, groupRect.Y);
                                group.ZIndex = zIndex;
                                group.Tag = new GroupWrapperTag
                                {
                                    GroupName = el.GroupName,
                                    LayerId = el.LayerId,
                                    AnimationIn = el.GroupAnimationIn,
                                    AnimationOut = el.GroupAnimationOut
                                };
                                canvas.Children.Add(group);
                                groupCanvases[key] = group;
                            }

                            double x, y;
                            // A reused control may still hold a Canvas.Left relative to an older
                            // wrapper, so the model coordinates are used instead.
                            if (reused)
                            {
                                x = el.X;
                                y = el.Y;
                            }
                            else
                            {
                                // A new control carries the position its renderer set, which can
                                // differ from el.X (for example a right-anchored auto-width text
                                // box). NaN means no position was set.
                                x = Canvas.GetLeft(control);
                                y = Canvas.GetTop(control);
                                if (double.IsNaN(x))
                                    x = el.X;
                                if (double.IsNaN(y))
                                    y = el.Y;
                            }
                            // Converts to coordinates inside the wrapper. Example: an element at
                            // x=150 in a group whose union starts at x=100 goes to x=50.
                            Canvas.SetLeft(control, x - groupRect.X);
                            Canvas.SetTop(control, y - groupRect.Y);

                            // A control can have only one visual parent, so it is detached from
                            // any other panel before joining the wrapper.
                            if (control.Parent is Panel oldParent && oldParent != group)
                                oldParent.Children.Remove(control);
                            if (control.Parent != group)
                                group.Children.Add(control);
                        }
                        else if (control.Parent != canvas)
                        {
                            canvas.Children.Add(control);
                        }
                    }
                    // The decrement runs for rendered, skipped and null controls alike, so each
                    // element's ZIndex equals Count minus its index.
                    zIndex--;
                }
            }
        }

        private static string GroupKey(int layerId, string groupName) =>
            layerId.ToString() + "\u0001" + groupName;

        /// <summary>
        /// Searches a control subtree for one whose Tag is an element in the allowed set. It
        /// descends through a Border's child and through every Panel's children.
        /// </summary>
        private static bool ScopeContainsAllowed(Control control, HashSet<VisualElement> allowed)
        {
            if (control.Tag is VisualElement el && allowed.Contains(el))
                return true;
            if (control is Border border && border.Child is Control child)
                return ScopeContainsAllowed(child, allowed);
            return control is Panel panel
                && panel.Children.Any(c => c != null && ScopeContainsAllowed(c, allowed));
        }

        /// <summary>
        /// Plays entrance (isIn) or exit animations for the given elements on controls that Render
        /// already built. Canvas size comes from its Width, then from its laid-out Bounds, and
        /// falls back to 1920×1080; Slide uses it to move elements fully off-screen.
        /// </summary>
        public static void PlayAnimations(Canvas canvas, List<VisualElement> elements, bool isIn)
        {
            var playedGroups = new HashSet<string>();
            double canvasWidth = !double.IsNaN(canvas.Width) && canvas.Width > 0
                ? canvas.Width
                : canvas.Bounds.Width > 0 ? canvas.Bounds.Width : 1920;
            double canvasHeight = !double.IsNaN(canvas.Height) && canvas.Height > 0
                ? canvas.Height
                : canvas.Bounds.Height > 0 ? canvas.Bounds.Height : 1080;
            // Restricts group playback to wrappers that hold at least one of the given elements,
            // so a caller can animate part of the canvas.
            var allowed = new HashSet<VisualElement>(elements);

            foreach (var child in canvas.Children.ToList())
            {
                // The first pass handles group wrappers only; ungrouped elements come in the
                // second loop.
                if (child is not Canvas wrapper || wrapper.Tag is not GroupWrapperTag tag)
                    continue;
                string key = GroupKey(tag.LayerId, tag.GroupName);
                // A group key is played once even if several wrappers share it.
                if (playedGroups.Contains(key))
                    continue;
                if (!wrapper.Children.Any(c => c != null && ScopeContainsAllowed(c, allowed)))
                    continue;
                playedGroups.Add(key);

                var groupAnim = isIn ? tag.AnimationIn : tag.AnimationOut;
                if (groupAnim != null && groupAnim.Type != "None")
                {
                    // The proxy supplies the wrapper's position and size to the animation helpers,
                    // which read geometry from a VisualElement.
                    var proxy = new RectangleElement
                    {
                        X = Canvas.GetLeft(wrapper),
                        Y = Canvas.GetTop(wrapper),
                        Width = wrapper.Width,
                        Height = wrapper.Height
                    };
                    ApplyAnimation(wrapper, proxy, groupAnim, isIn, canvasWidth, canvasHeight);
                }

                // Members are animated on top of the group motion. A member's own animation is
                // skipped when it matches the group's animation in type, direction, duration and
                // delay, so the motion is not doubled.
                foreach (var member in wrapper.Children.ToList())
                {
                    if (member?.Tag is not VisualElement el || !el.IsVisible)
                        continue;
                    var own = isIn ? el.AnimationIn : el.AnimationOut;
                    if (own == null || own.Type == "None")
                        continue;
                    var shared = isIn ? el.GroupAnimationIn : el.GroupAnimationOut;
                    // Skip the element's own animation when it merely repeats the group's.
                    if (shared == null || own.Type != shared.Type || own.Direction != shared.Direction
                        || own.Duration != shared.Duration || own.Delay != shared.Delay)
                        ApplyAnimation(member, el, own, isIn, canvasWidth, canvasHeight);
                }
            }

            // Second pass: elements that are not grouped. Elements flagged for group animation
            // were handled through their wrappers above.
            foreach (var el in elements)
            {
                if (!el.IsVisible || el.UseGroupAnimation)
                    continue;
                var anim = isIn ? el.AnimationIn : el.AnimationOut;
                if (anim == null || anim.Type == "None")
                    continue;
                // A null result (for example an image without a bitmap) means there is nothing to
                // animate.
                var control = FindControlForElement(canvas, el);
                if (control != null)
                    ApplyAnimation(control, el, anim, isIn, canvasWidth, canvasHeight);
            }

            // Starts after all animations are queued, so it can cover the longest one.
            StartClockShadowHeal(canvas, elements, isIn);
        }

        /// <summary>Keeps clock drop shadows repainting while animations run by nudging the
        /// shadow opacity every frame until the longest animation has finished.</summary>
        private static void StartClockShadowHeal(Canvas canvas, List<VisualElement> elements, bool isIn)
        {
            // Longest total run time over all visible elements, counting delay. Example: an own
            // animation of 500 ms plus 200 ms delay and a group animation of 600 ms give 700 ms.
            double longestMs = 0;
            foreach (var el in elements)
            {
                if (!el.IsVisible)
                    continue;
                var anim = isIn ? el.AnimationIn : el.AnimationOut;
                if (anim != null && anim.Type != "None")
                    longestMs = Math.Max(longestMs, anim.Duration + anim.Delay);
                var groupAnim = isIn ? el.GroupAnimationIn : el.GroupAnimationOut;
                if (el.UseGroupAnimation && groupAnim != null && groupAnim.Type != "None")
                    longestMs = Math.Max(longestMs, groupAnim.Duration + groupAnim.Delay);
            }
            if (longestMs <= 0)
                return;

            // Climbs to the outermost Canvas ancestor, so clocks on sibling layers under the same
            // root canvas are included.
            Control root = canvas;
            while (root.Parent is Canvas parentCanvas)
                root = parentCanvas;

            var targets = new List<Control>();
            CollectClockShadowControls(root, targets);
            // With no clock shadows there is nothing to repaint and no timer is made.
            if (targets.Count == 0)
                return;

            // The repaint runs 100 ms past the longest animation, covering the final frames.
            var end = DateTime.UtcNow.AddMilliseconds(longestMs + 100);
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            // Alternates the opacity step between −0.0001 and +0.0001. Each pair cancels, so the
            // opacity stays within 0.0001 of its value while still changing every frame, which
            // forces the effect to redraw.
            bool nudge = false;
            timer.Tick += (_, _) => CrashGuard.Run("ClockShadowHeal", () =>
            {
                foreach (var target in targets)
                {
                    if (target.Effect is DropShadowEffect shadow)
                        shadow.Opacity += nudge ? 0.0001 : -0.0001;
                    target.InvalidateVisual();
                }
                nudge = !nudge;
                if (DateTime.UtcNow >= end)
                    timer.Stop();
            });
            timer.Start();
        }

        private static void CollectClockShadowControls(Control control, List<Control> targets)
        {
            // Only controls that both carry a DropShadowEffect and are tagged with a ClockElement
            // are collected.
            if (control.Effect is DropShadowEffect && control.Tag is ClockElement)
                targets.Add(control);

            if (control is Panel panel)
            {
                foreach (var child in panel.Children)
                {
                    if (child != null)
                        CollectClockShadowControls(child, targets);
                }
            }
            else if (control is Border border && border.Child is Control borderChild)
            {
                CollectClockShadowControls(borderChild, targets);
            }
        }

        /// <summary>
        /// Finds the control whose Tag is this exact element instance. It looks at the canvas
        /// children, one level inside child canvases (such as group wrappers), and at a child
        /// Border's direct child. For a Border it returns the inner control, so after ClipToModule
        /// has wrapped a control, later lookups still return the control itself. Returns null when
        /// nothing matches.
        /// </summary>
        private static Control? FindControlForElement(Canvas canvas, VisualElement element)
        {
            foreach (var child in canvas.Children)
            {
                if (child != null && ReferenceEquals(child.Tag, element))
                    return child;
                if (child is Canvas inner)
                {
                    foreach (var innerChild in inner.Children)
                    {
                        if (innerChild != null && ReferenceEquals(innerChild.Tag, element))
                            return innerChild;
                    }
                }
                if (child is Border border && border.Child is Control borderChild
                    && ReferenceEquals(borderChild.Tag, element))
                    return borderChild;
            }
            return null;
        }

        /// <summary>
        /// Accepts both the Cubic* names and the short In/Out/In-Out names. Null or any other value
        /// gives linear easing, and each call returns a new instance.
        /// </summary>
        private static Easing GetEasing(string? name) => name switch
        {
            "CubicIn" or "In" => new CubicEaseIn(),
            "CubicOut" or "Out" => new CubicEaseOut(),
            "CubicInOut" or "In-Out" => new CubicEaseInOut(),
            _ => new LinearEasing()
        };

        /// <summary>
        /// Dispatches one animation to its helper. Duration and Delay are in milliseconds. A type
        /// other than the five listed does nothing, although ClipToModule wrapping still happens
        /// for it.
        /// </summary>
        public static void ApplyAnimation(Control control, VisualElement element, ModuleAnimation anim, bool isIn,
                                          double canvasWidth, double canvasHeight)
        {
            if (anim.Type == "None")
                return;

            var duration = TimeSpan.FromMilliseconds(anim.Duration);
            var delay = TimeSpan.FromMilliseconds(anim.Delay);
            var easing = GetEasing(anim.Easing);

            // Clipping applies only when the parent is a Canvas. The size comes from the measured
            // desired size, falls back to the element's size, and an explicit control Width/Height
            // takes precedence over both.
            if (anim.ClipToModule && control.Parent is Canvas parent)
            {
                // Wrap the control in a clipping border so it only shows inside its own bounds.
                control.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double w = control.DesiredSize.Width > 0 ? control.DesiredSize.Width : element.Width;
                double h = control.DesiredSize.Height > 0 ? control.DesiredSize.Height : element.Height;
                if (!double.IsNaN(control.Width) && control.Width > 0)
                    w = control.Width;
                if (!double.IsNaN(control.Height) && control.Height > 0)
                    h = control.Height;
                // Images draw their stroke outside their bounds through a negative margin, so the
                // clip is moved back by the stroke. Example: an image at Left 100 with stroke 4
                // gets a clip at 96 and sits at 4 inside it.
                double stroke = 0;
                if (element is ImageElement img && img.StrokeThickness > 0)
                    stroke = img.StrokeThickness;

                var clip = new Border { Width = w, Height = h, ClipToBounds = true };
                double left = Canvas.GetLeft(control);
                double top = Canvas.GetTop(control);
                // The control must leave the canvas before it can become the Border's child.
                parent.Children.Remove(control);
                Canvas.SetLeft(clip, left - stroke);
                Canvas.SetTop(clip, top - stroke);
                Canvas.SetLeft(control, stroke);
                Canvas.SetTop(control, stroke);
                clip.Child = control;
                // The clip takes over the control's ZIndex so stacking among siblings stays the
                // same.
                clip.ZIndex = control.ZIndex;
                parent.Children.Add(clip);
            }

            switch (anim.Type)
            {
                case "Fade":
                    AnimateFade(control, isIn, duration, delay, easing);
                    break;
                case "Slide":
                    AnimateSlide(control, element, anim, isIn, duration, delay, easing, canvasWidth, canvasHeight);
                    break;
                case "Zoom":
                    AnimateZoom(control, element, isIn, duration, delay, easing);
                    break;
                case "Rotate":
                    AnimateRotate(control, element, isIn, duration, delay, easing, anim.Direction);
                    break;
                case "Wipe":
                    AnimateWipe(control, element, isIn, duration, delay, anim.Direction);
                    break;
            }
        }

        /// <summary>Installs the animation transform after any base transform (rotation/skew),
        /// replacing the one from a previous animation.</summary>
        private static void SetAnimationTransform(Control control, Transform animTransform)
        {
            // If the control already wears a group made by an earlier animation, the base
            // transform is taken back out of it: the first child when the group has two, or none
            // when it has only one. Example: a rotated element starts with an unmarked Rotate
            // group, and its first animation gives [that group, translate]. A second animation
            // recognises the marked group and builds [that group, scale], so the rotation is never
            // nested twice.
            var baseTransform = control.RenderTransform as Transform;
            if (baseTransform is TransformGroup previous && _animTransformGroups.TryGetValue(previous, out _))
            {
                baseTransform = previous.Children.Count > 1 ? previous.Children[0] : null;
                // The base is detached from the old group before it joins the new one.
                if (baseTransform != null)
                    previous.Children.RemoveAt(0);
            }

            var group = new TransformGroup();
            if (baseTransform != null)
                group.Children.Add(baseTransform);
            group.Children.Add(animTransform);
            // The new group is registered so the next animation on this control can recognise it.
            _animTransformGroups.Add(group, group);
            control.RenderTransform = group;
        }

        private static void AnimateWipe(Control control, VisualElement element, bool isIn,
                                        TimeSpan duration, TimeSpan delay, string direction)
        {
            // Content size comes from the measured desired size, or the element's size when the
            // measurement is zero.
            control.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double w = control.DesiredSize.Width > 0 ? control.DesiredSize.Width : element.Width;
            double h = control.DesiredSize.Height > 0 ? control.DesiredSize.Height : element.Height;

            // Extend the clip so the drop shadow is revealed along with the element.
            bool hasShadow = element.ShadowBlurRadius > 0 || element.ShadowOffsetX != 0 || element.ShadowOffsetY != 0;
            // The shadow is assumed to reach three blur radii, shifted by its offset. Example:
            // blur 4 and OffsetX 6 give reach 12, padLeft 6 and padRight 18.
            double reach = element.ShadowBlurRadius * 3;
            double padLeft = hasShadow ? Math.Max(0, reach - element.ShadowOffsetX) : 0;
            double padRight = hasShadow ? Math.Max(0, reach + element.ShadowOffsetX) : 0;
            double padTop = hasShadow ? Math.Max(0, reach - element.ShadowOffsetY) : 0;
            double padBottom = hasShadow ? Math.Max(0, reach + element.ShadowOffsetY) : 0;

            // Clip coordinates are local to the control, so the padded area starts at negative
            // x/y.
            double x0 = -padLeft;
            double y0 = -padTop;
            double totalW = w + padLeft + padRight;
            double totalH = h + padTop + padBottom;
            bool horizontal = direction == "Left" || direction == "Right";

            // Returns the visible part for a given progress. For Left/Right, fromStart anchors the
            // rect at the left edge: an entrance with "Right" grows from the left, and an exit
            // with "Right" keeps the rect anchored on the right while it shrinks. Example: totalW
            // 200 and t=0.25 give a 50-wide rect on entrance, and on exit a 150-wide rect at
            // x0+50.
            Rect ClipRect(double progress)
            {
                double visible = isIn ? progress : 1 - progress;
                if (horizontal)
                {
                    bool fromStart = (direction == "Right") == isIn;
                    double clipW = Math.Max(0, totalW * visible);
                    return new Rect(fromStart ? x0 : x0 + totalW - clipW, y0, clipW, totalH);
                }
                // Same logic vertically: "Bottom" on entrance grows from the top edge.
                bool fromTop = (direction == "Bottom") == isIn;
                double clipH = Math.Max(0, totalH * visible);
                double clipY = fromTop ? y0 : y0 + totalH - clipH;
                return new Rect(x0, clipY, totalW, clipH);
            }

            // At progress 0 an entrance clip has zero size, so the element is hidden during the
            // delay; an exit clip starts full.
            control.Clip = new RectangleGeometry(ClipRect(0));
            // Wipe always runs linearly; the configured easing is not passed to this helper.
            AnimateTransformValues(delay, duration, new LinearEasing(), t =>
            {
                // At the end of an entrance the clip is removed entirely so later changes in size
                // or shadow are not cut off. An exit keeps its zero-size clip, so the element
                // stays hidden.
                if (isIn && t >= 1)
                {
                    control.Clip = null;
                    return;
                }
                control.Clip = new RectangleGeometry(ClipRect(t));
            });
        }

        /// <summary>
        /// Opacity is set at once so the element is hidden (or fully shown) during the delay. This
        /// uses Avalonia's own animation system rather than the shared job timer, and
        /// FillMode.Forward holds the final opacity after it ends.
        /// </summary>
        private static void AnimateFade(Control control, bool isIn, TimeSpan duration, TimeSpan delay, Easing easing)
        {
            double from = isIn ? 0 : 1;
            double to = isIn ? 1 : 0;
            control.Opacity = from;

            var animation = new global::Avalonia.Animation.Animation
            {
                Duration = duration,
                Delay = delay,
                Easing = easing,
                FillMode = FillMode.Forward
            };
            animation.Children.Add(new KeyFrame
            {
                Cue = new Cue(0),
                Setters = { new Setter(Visual.OpacityProperty, from) }
            });
            animation.Children.Add(new KeyFrame
            {
                Cue = new Cue(1),
                Setters = { new Setter(Visual.OpacityProperty, to) }
            });
            // Started without awaiting; nothing waits for the fade to finish.
            _ = animation.RunAsync(control, System.Threading.CancellationToken.None);
        }

        private static void AnimateSlide(Control control, VisualElement element, ModuleAnimation anim, bool isIn,
                                         TimeSpan duration, TimeSpan delay, Easing easing,
                                         double canvasWidth, double canvasHeight)
        {
            double offsetX = 0;
            double offsetY = 0;

            // The size used for offsets comes from the measured desired size, then the element's
            // size, and an explicit control Width/Height wins.
            control.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double w = control.DesiredSize.Width > 0 ? control.DesiredSize.Width : element.Width;
            double h = control.DesiredSize.Height > 0 ? control.DesiredSize.Height : element.Height;
            if (!double.IsNaN(control.Width) && control.Width > 0)
                w = control.Width;
            if (!double.IsNaN(control.Height) && control.Height > 0)
                h = control.Height;

            // An image's stroke frame extends outside its X/Y by the stroke thickness, so it is
            // included in the travel distance.
            double stroke = 0;
            if (element is ImageElement img && img.StrokeThickness > 0)
                stroke = img.StrokeThickness;

            double elX = element.X;
            double elY = element.Y;
            // Auto-width text boxes are shifted by RenderTextBlock for Right or Center anchors, so
            // the same shift is applied here to get the real left edge. Example: X 100, Width 200,
            // measured 144, anchor Right → 156.
            if (element is TextBlockElement textEl && textEl.TextBoxAutoSize != "None"
                && (textEl.TextBoxAutoSize == "Width" || textEl.TextBoxAutoSize == "Both"))
            {
                if (textEl.TextBoxAnchor == "Right")
                    elX = element.X + element.Width - w;
                else if (textEl.TextBoxAnchor == "Center")
                    elX = element.X + (element.Width - w) / 2;
            }

            // An entrance comes from the side opposite to the configured direction.
            string direction = anim.Direction;
            if (isIn)
            {
                direction = direction switch
                {
                    "Left" => "Right",
                    "Right" => "Left",
                    "Top" => "Bottom",
                    "Bottom" => "Top",
                    _ => direction
                };
            }

            // The shadow extents below are used only for unclipped slides, so the shadow also ends
            // up off-screen.
            double left = elX - stroke;
            double top = elY - stroke;
            double shadowLeft = 0, shadowRight = 0, shadowTop = 0, shadowBottom = 0;
            if (!anim.ClipToModule
                && (element.ShadowBlurRadius > 0 || element.ShadowOffsetX != 0 || element.ShadowOffsetY != 0))
            {
                shadowLeft = Math.Max(0, element.ShadowBlurRadius - element.ShadowOffsetX);
                shadowRight = Math.Max(0, element.ShadowBlurRadius + element.ShadowOffsetX);
                shadowTop = Math.Max(0, element.ShadowBlurRadius - element.ShadowOffsetY);
                shadowBottom = Math.Max(0, element.ShadowBlurRadius + element.ShadowOffsetY);
            }

            // Unclipped slides travel to just beyond the canvas edge. Example: left 100, width
            // 200, no shadow: "Left" gives −300, putting the right edge at 0; "Right" on a 1920
            // canvas gives 1820, putting the left edge at 1920. Clipped slides move by their own
            // size plus stroke, which is exactly out of the clip Border.
            switch (direction)
            {
                case "Left":
                    offsetX = anim.ClipToModule ? -(w + stroke) : -(left + w + shadowRight);
                    break;
                case "Right":
                    offsetX = anim.ClipToModule ? w + stroke : canvasWidth - left + shadowLeft;
                    break;
                case "Top":
                    offsetY = anim.ClipToModule ? -(h + stroke) : -(top + h + shadowBottom);
                    break;
                case "Bottom":
                    offsetY = anim.ClipToModule ? h + stroke : canvasHeight - top + shadowTop;
                    break;
            }

            // An entrance moves from the offset to 0, and an exit moves from 0 to the offset.
            double fromX = isIn ? offsetX : 0;
            double fromY = isIn ? offsetY : 0;
            double toX = isIn ? 0 : offsetX;
            double toY = isIn ? 0 : offsetY;

            // Clipped text slides are pushed one extra pixel in their direction of travel, so no
            // sliver of the text stays at the clip edge.
            if (element is TextBlockElement && anim.ClipToModule)
            {
                if (direction == "Right")
                {
                    fromX += 1;
                    toX += 1;
                }
                else if (direction == "Left")
                {
                    fromX -= 1;
                    toX -= 1;
                }
            }

            // The translate is layered after any rotation or skew and updated on every
            // shared-timer tick.
            var translate = new TranslateTransform(fromX, fromY);
            SetAnimationTransform(control, translate);
            AnimateTransformValues(delay, duration, easing, t =>
            {
                translate.X = fromX + (toX - fromX) * t;
                translate.Y = fromY + (toY - fromY) * t;
            });
        }

        private static void AnimateZoom(Control control, VisualElement element, bool isIn,
                                        TimeSpan duration, TimeSpan delay, Easing easing)
        {
            // The scale is applied around the centre. An entrance starts at zero scale, so the
            // element is invisible during the delay.
            double from = isIn ? 0 : 1;
            double to = isIn ? 1 : 0;
            var scale = new ScaleTransform(from, from);
            SetAnimationTransform(control, scale);
            control.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);

            // Scale the drop shadow along with the element.
            var shadow = control.Effect as DropShadowEffect;
            // The shadow values are captured once at the start and scaled with the element, so a
            // tiny element does not cast a full-size shadow.
            double shBlur = shadow?.BlurRadius ?? 0;
            double shOffX = shadow?.OffsetX ?? 0;
            double shOffY = shadow?.OffsetY ?? 0;
            double shOpacity = shadow?.Opacity ?? 0;

            AnimateTransformValues(delay, duration, easing, t =>
            {
                double value = from + (to - from) * t;
                scale.ScaleX = value;
                scale.ScaleY = value;
                if (shadow != null)
                {
                    // The factor is clamped at zero so the blur, offsets and opacity never go
                    // negative.
                    double factor = Math.Max(0, value);
                    shadow.BlurRadius = shBlur * factor;
                    shadow.OffsetX = shOffX * factor;
                    shadow.OffsetY = shOffY * factor;
                    shadow.Opacity = shOpacity * factor;
                }
            });
        }

        private static void AnimateRotate(Control control, VisualElement element, bool isIn,
                                          TimeSpan duration, TimeSpan delay, Easing easing, string direction)
        {
            control.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
            // Perspective depth is twice the element's larger side.
            double depth = Math.Max(element.Width, element.Height) * 2;
            // Left/Top turn from −90° on entrance, Right/Bottom from +90°. Exits turn to the
            // opposite sign, so the element keeps turning the same way. Top/Bottom rotate about
            // the X axis and Left/Right about the Y axis.
            bool towardNegative = direction == "Left" || direction == "Top";
            double fromAng = isIn ? (towardNegative ? -90 : 90) : 0;
            double toAng = isIn ? 0 : (towardNegative ? 90 : -90);
            bool rotX = direction == "Top" || direction == "Bottom";
            bool rotY = direction == "Left" || direction == "Right";

            var rotate = new Rotate3DTransform
            {
                AngleX = rotX ? fromAng : 0,
                AngleY = rotY ? fromAng : 0,
                AngleZ = !rotX && !rotY && isIn ? -90 : 0,
                Depth = depth
            };
            SetAnimationTransform(control, rotate);
            AnimateTransformValues(delay, duration, easing, t =>
            {
                if (rotX)
                {
                    rotate.AngleX = fromAng + (toAng - fromAng) * t;
                    return;
                }
                if (rotY)
                {
                    rotate.AngleY = fromAng + (toAng - fromAng) * t;
                    return;
                }
                // Any other direction falls through to a flat Z rotation: −90°→0° on entrance and
                // 0°→90° on exit. The initial AngleZ above matches the entrance start.
                double zFrom = isIn ? -90 : 0;
                double zTo = isIn ? 0 : 90;
                rotate.AngleZ = zFrom + (zTo - zFrom) * t;
            });
        }

        /// <summary>
        /// Queues an interpolation on the shared timer. The timer is created on first use and
        /// restarted if AnimTimerTick stopped it after the list emptied.
        /// </summary>
        private static void AnimateTransformValues(TimeSpan delay, TimeSpan duration, Easing easing, Action<double> apply)
        {
            var start = DateTime.UtcNow.Add(delay);
            _animJobs.Add(new AnimJob
            {
                StartTime = start,
                EndTime = start.Add(duration),
                DurationMs = duration.TotalMilliseconds,
                Easing = easing,
                Apply = apply
            });

            if (_animTimer == null)
            {
                _animTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
                _animTimer.Tick += AnimTimerTick;
            }
            if (!_animTimer.IsEnabled)
                _animTimer.Start();
        }

        /// <summary>
        /// Runs every queued job once per tick. It walks backwards so RemoveAt does not shift jobs
        /// that have not been visited yet.
        /// </summary>
        private static void AnimTimerTick(object? sender, EventArgs e)
        {
            var now = DateTime.UtcNow;
            for (int i = _animJobs.Count - 1; i >= 0; i--)
            {
                var job = _animJobs[i];
                try
                {
                    // Before its start time (during the delay) a job is not applied, so the
                    // control keeps the state its helper set up front.
                    if (now < job.StartTime)
                        continue;
                    // Finished jobs get exactly progress 1 before removal, so the final position
                    // does not depend on when the last tick lands.
                    if (now >= job.EndTime)
                    {
                        job.Apply(1);
                        _animJobs.RemoveAt(i);
                        continue;
                    }
                    // Example: 100 ms after the start of a 400 ms job, progress is 0.25 and is
                    // then eased.
                    double progress = (now - job.StartTime).TotalMilliseconds / job.DurationMs;
                    job.Apply(job.Easing.Ease(progress));
                }
                catch (Exception ex)
                {
                    // A job that throws is logged and dropped; other jobs keep running.
                    CrashGuard.Log("Animation", ex);
                    _animJobs.RemoveAt(i);
                }
            }

            // The timer stops only when no job is left, including jobs still waiting for their
            // delay.
            if (_animJobs.Count == 0)
                _animTimer?.Stop();
        }

        /// <summary>
        /// Corner radii go in Avalonia's order: top-left, top-right, bottom-right, bottom-left. The
        /// stroke brush and thickness are set only when the thickness is positive.
        /// </summary>
        private static Control RenderRectangle(RectangleElement rect)
        {
            var border = new Border
            {
                Width = rect.Width,
                Height = rect.Height,
                Background = CreateBrush(rect.Fill),
                BorderBrush = rect.StrokeThickness > 0 ? CreateBrush(rect.Stroke) : null,
                BorderThickness = rect.StrokeThickness > 0 ? new Thickness(rect.StrokeThickness) : new Thickness(0),
                CornerRadius = new CornerRadius(rect.CornerRadiusTopLeft, rect.CornerRadiusTopRight,
                                                rect.CornerRadiusBottomRight, rect.CornerRadiusBottomLeft)
            };
            var result = WrapWithEffectsIfNeeded(border, rect, rect.SkewX, rect.SkewY);
            Canvas.SetLeft(result, rect.X);
            Canvas.SetTop(result, rect.Y);
            return result;
        }

        /// <summary>
        /// The chart spec takes the thread's key mode, and the host Border clips the chart to the
        /// element size. Charts receive no skew.
        /// </summary>
        private static Control RenderChart(ChartElement chart)
        {
            var spec = chart.ToSpec();
            spec.KeyMode = _keyMode;
            var view = new ChartView(spec);
            var host = new Border
            {
                Width = chart.Width,
                Height = chart.Height,
                ClipToBounds = true,
                Child = view
            };
            var result = WrapWithEffectsIfNeeded(host, chart, 0, 0);
            Canvas.SetLeft(result, chart.X);
            Canvas.SetTop(result, chart.Y);
            return result;
        }

        /// <summary>When both a transform and a shadow are needed, the shadow goes on an outer
        /// border so it isn't rotated/skewed with the content.</summary>
        private static Control WrapWithEffectsIfNeeded(Control control, VisualElement element, double skewX = 0, double skewY = 0)
        {
            // Shadow and transform on one control would rotate the shadow too, so in that case
            // they are split: the transform on the content and the shadow on an unrotated Border
            // sized to the element.
            bool hasShadow = element.ShadowBlurRadius > 0 || element.ShadowOffsetX != 0 || element.ShadowOffsetY != 0;
            bool hasTransform = element.Rotation != 0 || skewX != 0 || skewY != 0;
            if (hasShadow && hasTransform)
            {
                ApplyTransformOnly(control, element, skewX, skewY);
                var wrapper = new Border
                {
                    Width = element.Width,
                    Height = element.Height,
                    ClipToBounds = false,
                    Child = control
                };
                ApplyShadowOnly(wrapper, element);
                return wrapper;
            }

            ApplyTransformAndShadow(control, element, skewX, skewY);
            return control;
        }

        /// <summary>
        /// Replaces RenderTransform with a rotation followed by a skew about the centre. With
        /// neither set, the control's transform is left untouched.
        /// </summary>
        private static void ApplyTransformOnly(Control control, VisualElement element, double skewX = 0, double skewY = 0)
        {
            bool hasSkew = skewX != 0 || skewY != 0;
            bool hasRotation = element.Rotation != 0;
            if (!hasSkew && !hasRotation)
                return;

            control.RenderTransformOrigin = RelativePoint.Center;
            var group = new TransformGroup();
            if (hasRotation)
                group.Children.Add(new RotateTransform(element.Rotation));
            if (hasSkew)
                group.Children.Add(new SkewTransform { AngleX = skewX, AngleY = skewY });
            control.RenderTransform = group;
        }

        /// <summary>
        /// The shadow opacity is fixed at 0.5, and the colour follows key mode (white for key
        /// output, black otherwise). Nothing is added when the blur and both offsets are zero.
        /// </summary>
        private static void ApplyShadowOnly(Control control, VisualElement element)
        {
            if (element.ShadowBlurRadius <= 0 && element.ShadowOffsetX == 0 && element.ShadowOffsetY == 0)
                return;

            control.Effect = new DropShadowEffect
            {
                Color = _keyMode ? Colors.White : Colors.Black,
                BlurRadius = element.ShadowBlurRadius,
                OffsetX = element.ShadowOffsetX,
                OffsetY = element.ShadowOffsetY,
                Opacity = 0.5
            };
        }

        private static void ApplyTransformAndShadow(Control control, VisualElement element, double skewX = 0, double skewY = 0)
        {
            ApplyTransformOnly(control, element, skewX, skewY);
            ApplyShadowOnly(control, element);
        }

        /// <summary>
        /// Builds an isosceles triangle with the apex at the top centre.
        /// </summary>
        private static Control RenderTriangle(TriangleElement tri)
        {
            double stroke = tri.StrokeThickness;
            bool hasStroke = stroke > 0;

            // Inset the points by the stroke so the outline stays inside the element bounds.
            double top = hasStroke ? stroke : 0;
            double bottom = tri.Height - (hasStroke ? stroke : 0);
            double left = hasStroke ? stroke : 0;
            double right = tri.Width - (hasStroke ? stroke : 0);
            double apex = tri.Width / 2;

            var figure = new PathFigure
            {
                StartPoint = new Point(apex, top),
                IsClosed = true,
                Segments = new PathSegments
                {
                    new LineSegment { Point = new Point(right, bottom) },
                    new LineSegment { Point = new Point(left, bottom) }
                }
            };
            var geometry = new PathGeometry { Figures = new PathFigures { figure } };

            var path = new Path
            {
                Data = geometry,
                Fill = CreateBrush(tri.Fill),
                Stroke = hasStroke ? CreateBrush(tri.Stroke) : null,
                StrokeThickness = stroke,
                Width = tri.Width,
                Height = tri.Height
            };
            var result = WrapWithEffectsIfNeeded(path, tri, tri.SkewX, tri.SkewY);
            Canvas.SetLeft(result, tri.X);
            Canvas.SetTop(result, tri.Y);
            return result;
        }

        private static Control RenderEllipse(EllipseElement ellipseEl)
        {
            var ellipse = new Ellipse
            {
                Width = ellipseEl.Width,
                Height = ellipseEl.Height,
                Fill = CreateBrush(ellipseEl.Fill),
                Stroke = ellipseEl.StrokeThickness > 0 ? CreateBrush(ellipseEl.Stroke) : null,
                StrokeThickness = ellipseEl.StrokeThickness
            };
            var result = WrapWithEffectsIfNeeded(ellipse, ellipseEl, 0, 0);
            Canvas.SetLeft(result, ellipseEl.X);
            Canvas.SetTop(result, ellipseEl.Y);
            return result;
        }

        /// <summary>
        /// Without a bitmap, no control is made; Render then skips the element.
        /// </summary>
        private static Control? RenderImage(ImageElement img)
        {
            if (img.ImageBitmap == null)
                return null;

            var image = new Image { Source = img.ImageBitmap };
            Control content;
            bool hasStroke = img.StrokeThickness > 0;

            // "Center" shows the bitmap unscaled and centred, and "Fit" scales it uniformly.
            // "BottomLeft" and any other value pin the unscaled bitmap to a clipping canvas
            // corner.
            switch (img.ImageAlign)
            {
                case "Center":
                    image.Stretch = Stretch.None;
                    image.HorizontalAlignment = HorizontalAlignment.Center;
                    image.VerticalAlignment = VerticalAlignment.Center;
                    content = image;
                    break;
                case "Fit":
                    image.Stretch = Stretch.Uniform;
                    image.HorizontalAlignment = HorizontalAlignment.Center;
                    image.VerticalAlignment = VerticalAlignment.Center;
                    content = image;
                    break;
                case "BottomLeft":
                {
                    image.Stretch = Stretch.None;
                    var holder = new Canvas { Width = img.Width, Height = img.Height, ClipToBounds = true };
                    Canvas.SetLeft(image, 0);
                    // The bitmap's bottom edge is placed on the box's bottom edge. Example: a
                    // 200-high box and a 300-high bitmap give top −100, so the top is cropped.
                    Canvas.SetTop(image, img.Height - img.ImageBitmap.Size.Height);
                    holder.Children.Add(image);
                    content = holder;
                    break;
                }
                default:
                {
                    image.Stretch = Stretch.None;
                    var holder = new Canvas { Width = img.Width, Height = img.Height, ClipToBounds = true };
                    Canvas.SetLeft(image, 0);
                    Canvas.SetTop(image, 0);
                    holder.Children.Add(image);
                    content = holder;
                    break;
                }
            }

            var clipped = new Border
            {
                Width = img.Width,
                Height = img.Height,
                ClipToBounds = true,
                Child = content
            };

            Control framed;
            // The frame grows by twice the stroke, and the negative margin pulls it outward, so
            // the image stays at X/Y with the border drawn around it. ApplyAnimation and
            // AnimateSlide subtract the same stroke.
            if (hasStroke)
            {
                framed = new Border
                {
                    Width = img.Width + img.StrokeThickness * 2,
                    Height = img.Height + img.StrokeThickness * 2,
                    BorderBrush = CreateBrush(img.Stroke),
                    BorderThickness = new Thickness(img.StrokeThickness),
                    Margin = new Thickness(-img.StrokeThickness),
                    Child = clipped
                };
            }
            else
            {
                framed = clipped;
            }

            // Key output fills the image box with white and masks it with the rendered image, so
            // only the image's alpha survives.
            if (_keyMode)
            {
                // Key output: solid white masked by the image's alpha.
                var keyed = new Border
                {
                    Width = img.Width,
                    Height = img.Height,
                    Background = Brushes.White,
                    OpacityMask = new VisualBrush(framed) { Stretch = Stretch.None }
                };
                framed = keyed;
            }

            // The shadow goes on an unclipped host so it is not cut off by the clipping borders
            // inside.
            var host = new Border
            {
                Width = img.Width,
                Height = img.Height,
                ClipToBounds = false,
                Child = framed
            };
            ApplyShadowOnly(host, img);
            Canvas.SetLeft(host, img.X);
            Canvas.SetTop(host, img.Y);
            return host;
        }

        /// <summary>
        /// Builds a text element in one of three shapes. Shrink mode uses a clipping Grid,
        /// optionally inside a Border. A background, stroke or padding uses a Border. Otherwise a
        /// clipping Canvas is used, with vertical alignment computed by hand. Padding and the box
        /// styling apply only when auto-box sizing is on.
        /// </summary>
        private static Control RenderTextBlock(TextBlockElement element)
        {
            bool noWrap = element.TextWordWrapping == "NoWrap";
            var wrapping = noWrap ? TextWrapping.NoWrap : TextWrapping.Wrap;
            var weight = MapFontWeight(element.FontWeight);
            var style = element.FontStyle == "Italic" ? FontStyle.Italic : FontStyle.Normal;
            var family = ResolveFontFamily(element.FontFamily);
            bool autoBox = element.TextBoxAutoSize != "None";
            var padding = autoBox
                ? new Thickness(element.TextBoxPaddingLeft, element.TextBoxPaddingTop,
                                element.TextBoxPaddingRight, element.TextBoxPaddingBottom)
                : new Thickness(0);

            double boxW = element.Width;
            double boxH = element.Height;
            double boxX = element.X;

            // Auto-box sizing measures the text as it will be displayed (with uppercase applied),
            // then adds padding and the stroke on both sides. Example: measured 120, padding 10+10
            // and stroke 2 give autoW 144. With X 100 and Width 200, anchor Right puts the box at
            // 156 and Center at 128.
            if (autoBox)
            {
                string measureText = element.Text ?? "";
                if (element.TextTransform == "Uppercase")
                    measureText = measureText.ToUpperInvariant();
                var typeface = new Typeface(family, style, weight, FontStretch.Normal);
                var measured = new FormattedText(measureText, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                                 typeface, element.FontSize, Brushes.White);
                double padH = element.TextBoxPaddingLeft + element.TextBoxPaddingRight;
                double padV = element.TextBoxPaddingTop + element.TextBoxPaddingBottom;
                double strokeH = element.TextBoxStrokeThickness * 2;
                double strokeV = element.TextBoxStrokeThickness * 2;

                if (element.TextBoxAutoSize == "Width" || element.TextBoxAutoSize == "Both")
                {
                    double autoW = measured.Width + padH + strokeH;
                    if (element.TextBoxAnchor == "Right")
                        boxX = element.X + element.Width - autoW;
                    else if (element.TextBoxAnchor == "Center")
                        boxX = element.X + (element.Width - autoW) / 2;
                    boxW = autoW;
                }
                if (element.TextBoxAutoSize == "Height" || element.TextBoxAutoSize == "Both")
                    boxH = measured.Height + padV + strokeV;
            }

            // The inner size is clamped to at least 1 so large padding never gives a zero or
            // negative area.
            double innerW = Math.Max(1, boxW - padding.Left - padding.Right);
            double innerH = Math.Max(1, boxH - padding.Top - padding.Bottom);
            double fontSize = element.FontSize;
            // Shrink mode searches for a font size that fits the element's Width/Height; see
            // CalculateShrinkFontSize.
            if (element.AutoSize == "Shrink")
                fontSize = CalculateShrinkFontSize(element, wrapping, weight, family);
            // NaN width lets unwrapped text size to its content; wrapped text is limited to the
            // inner width.
            double textWidth = noWrap ? double.NaN : innerW;

            IBrush foreground;
            // Unwrapped text with a linear gradient gets absolute coordinates over the inner box,
            // so the gradient spans the box instead of the text's own width.
            if (noWrap && element.Fill != null && element.Fill.IsLinearGradient && element.Fill.Stops.Count > 0)
                foreground = CreateClippedGradientBrush(element.Fill, innerW, innerH);
            else
                foreground = CreateBrush(element.Fill) ?? Brushes.White;

            var align = MapTextAlignment(element.TextAlign);
            string text = element.Text ?? "";
            if (element.TextTransform == "Uppercase")
                text = text.ToUpperInvariant();
            // For right-aligned text, trailing spaces are trimmed per line so they do not push the
            // visible text away from the right edge.
            if (align == TextAlignment.Right)
                text = string.Join("\n", text.Split('\n').Select(line => line.TrimEnd()));

            var textBlock = new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                FontWeight = weight,
                FontStyle = style,
                FontFamily = family,
                Foreground = foreground,
                TextWrapping = wrapping,
                TextAlignment = align,
                Width = textWidth,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                HorizontalAlignment = align == TextAlignment.Right ? HorizontalAlignment.Right
                    : align == TextAlignment.Left ? HorizontalAlignment.Left
                    : HorizontalAlignment.Center
            };

            var valign = element.VerticalAlign switch
            {
                "Center" => VerticalAlignment.Center,
                "Bottom" => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Top
            };
            textBlock.VerticalAlignment = valign;

            var bg = element.TextBoxBackground;
            // A box is drawn only in auto-box mode, and only with a visible background (a colour
            // other than fully transparent "#00000000", or any gradient) or a stroke.
            bool hasBox = autoBox
                && ((bg != null && !string.IsNullOrEmpty(bg.Color) && bg.Color != "#00000000")
                    || (bg != null && bg.IsLinearGradient)
                    || (bg != null && bg.IsRadialGradient)
                    || element.TextBoxStrokeThickness > 0);
            bool padded = autoBox && (padding.Left > 0 || padding.Top > 0 || padding.Right > 0 || padding.Bottom > 0);

            IBrush? boxBackground = null;
            IBrush? boxStroke = null;
            if (hasBox)
            {
                boxBackground = CreateBrush(element.TextBoxBackground);
                if (element.TextBoxStrokeThickness > 0 && element.TextBoxStroke != null)
                    boxStroke = CreateBrush(element.TextBoxStroke);
            }

            Control result;
            if (element.AutoSize == "Shrink")
            {
                var grid = new Grid { Width = boxW, Height = boxH, ClipToBounds = true };
                grid.Children.Add(textBlock);
                if (hasBox || padded)
                {
                    result = new Border
                    {
                        Width = boxW,
                        Height = boxH,
                        Background = hasBox ? boxBackground : null,
                        BorderBrush = hasBox ? boxStroke : null,
                        BorderThickness = new Thickness(autoBox ? element.TextBoxStrokeThickness : 0),
                        CornerRadius = new CornerRadius(autoBox ? element.TextBoxCornerRadius : 0),
                        Padding = padding,
                        ClipToBounds = true,
                        Child = grid
                    };
                }
                else
                {
                    result = grid;
                }
            }
            else if (hasBox || padded)
            {
                result = new Border
                {
                    Width = boxW,
                    Height = boxH,
                    Background = hasBox ? boxBackground : null,
                    BorderBrush = hasBox ? boxStroke : null,
                    BorderThickness = new Thickness(autoBox ? element.TextBoxStrokeThickness : 0),
                    CornerRadius = new CornerRadius(autoBox ? element.TextBoxCornerRadius : 0),
                    Padding = padding,
                    ClipToBounds = true,
                    Child = textBlock
                };
            }
            else
            {
                // A Canvas places children only by Left/Top, so vertical alignment is done by
                // measuring the text height. This measurement uses the normal (non-italic) style
                // and the box width.
                var holder = new Canvas { Width = boxW, Height = boxH, ClipToBounds = true };
                var layoutTypeface = new Typeface(family, FontStyle.Normal, weight, FontStretch.Normal);
                double textHeight = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                                      layoutTypeface, fontSize, Brushes.White)
                {
                    MaxTextWidth = wrapping == TextWrapping.NoWrap ? double.MaxValue : boxW
                }.Height;

                // Example: box height 100 and text height 40 give an offset of 30 for Center and
                // 60 for Bottom. Text taller than the box gets a negative offset and is clipped.
                double offsetY = 0;
                if (valign == VerticalAlignment.Center)
                    offsetY = (boxH - textHeight) / 2;
                else if (valign == VerticalAlignment.Bottom)
                    offsetY = boxH - textHeight;

                Canvas.SetLeft(textBlock, 0);
                Canvas.SetTop(textBlock, offsetY);
                holder.Children.Add(textBlock);
                result = holder;
            }

            // The X comes from the anchor-adjusted box; the Y is the element's.
            Canvas.SetLeft(result, boxX);
            Canvas.SetTop(result, element.Y);
            return result;
        }

        /// <summary>
        /// Builds a horizontally scrolling ticker: two copies of the text on an inner canvas moved
        /// by a TranslateTransform inside a clipping viewport. It also registers the job that the
        /// shared ticker timer drives while the control is attached.
        /// </summary>
        private static Control RenderTicker(TickerElement tk)
        {
            var fontWeight = MapFontWeight(tk.FontWeight);
            var fontStyle = tk.FontStyle == "Italic" ? FontStyle.Italic : FontStyle.Normal;
            var fontFamily = ResolveFontFamily(tk.FontFamily);

            // Queued text is committed before building, so the first frame shows it. Later text
            // changes are picked up by ApplyTickerContent as blocks recycle.
            if (tk.PendingText != null)
            {
                tk.Text = tk.PendingText;
                tk.PendingText = null;
            }

            string displayText = tk.Text ?? "";
            if (tk.TextTransform == "Uppercase")
                displayText = displayText.ToUpperInvariant();
            // Tickers display a single line, so every kind of line break becomes a space.
            displayText = displayText.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");

            var typeface = new Typeface(fontFamily, fontStyle, fontWeight, FontStretch.Normal);
            // Empty text is measured as a single space so the height is still real for vertical
            // placement.
            var measured = new FormattedText(string.IsNullOrEmpty(displayText) ? " " : displayText,
                                             CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                             typeface, tk.FontSize, Brushes.White);
            double textWidth = measured.Width;
            double textHeight = measured.Height;
            if (textWidth < 1)
                textWidth = 1;

            IBrush foreground;
            // A linear gradient is laid over the text's measured width and the ticker height in
            // absolute units.
            if (tk.Fill != null && tk.Fill.IsLinearGradient && tk.Fill.Stops.Count > 0)
                foreground = CreateClippedGradientBrush(tk.Fill, textWidth, tk.Height);
            else
                foreground = CreateBrush(tk.Fill) ?? Brushes.White;

            var valign = tk.VerticalAlign switch
            {
                "Center" => VerticalAlignment.Center,
                "Bottom" => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Top
            };
            double offsetY = 0;
            if (valign == VerticalAlignment.Center)
                offsetY = (tk.Height - textHeight) / 2;
            else if (valign == VerticalAlignment.Bottom)
                offsetY = tk.Height - textHeight;

            TextBlock CreateBlock() => new TextBlock
            {
                Text = displayText,
                FontSize = tk.FontSize,
                FontWeight = fontWeight,
                FontStyle = fontStyle,
                FontFamily = fontFamily,
                Foreground = foreground,
                TextWrapping = TextWrapping.NoWrap,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Top
            };

            // Two copies leapfrog each other so the text scrolls seamlessly.
            var block1 = CreateBlock();
            var block2 = CreateBlock();
            double gap = Math.Max(0, tk.GapSize);
            // The second copy starts one loop width after the first: at least the viewport width
            // plus the gap, so a short text never appears twice at once. Example: text 300, gap 50
            // and ticker width 800 give 850.
            double loopWidth = Math.Max(textWidth + gap, tk.Width + gap);

            // The inner canvas holds both copies; the scroll offset moves it as a whole through
            // its transform.
            var inner = new Canvas { Width = loopWidth * 2, Height = tk.Height, ClipToBounds = false };
            var translate = new TranslateTransform();
            inner.RenderTransform = translate;
            Canvas.SetLeft(block1, 0);
            Canvas.SetTop(block1, offsetY);
            Canvas.SetLeft(block2, loopWidth);
            Canvas.SetTop(block2, offsetY);
            inner.Children.Add(block1);
            inner.Children.Add(block2);

            var viewport = new Canvas { Width = tk.Width, Height = tk.Height, ClipToBounds = true };
            Canvas.SetLeft(inner, 0);
            Canvas.SetTop(inner, 0);
            viewport.Children.Add(inner);

            var bg = tk.TextBoxBackground;
            // As for text blocks, a box needs auto-box mode plus a visible background or a stroke.
            bool hasBox = tk.TextBoxAutoSize != "None"
                && ((bg != null && !string.IsNullOrEmpty(bg.Color) && bg.Color != "#00000000")
                    || (bg != null && bg.IsLinearGradient)
                    || (bg != null && bg.IsRadialGradient)
                    || tk.TextBoxStrokeThickness > 0);

            Control outer;
            if (hasBox)
            {
                outer = new Border
                {
                    Width = tk.Width,
                    Height = tk.Height,
                    Background = CreateBrush(tk.TextBoxBackground),
                    BorderBrush = tk.TextBoxStrokeThickness > 0 ? CreateBrush(tk.TextBoxStroke) : null,
                    BorderThickness = new Thickness(tk.TextBoxStrokeThickness),
                    CornerRadius = new CornerRadius(tk.TextBoxCornerRadius),
                    ClipToBounds = true,
                    Child = viewport
                };
            }
            else
            {
                outer = viewport;
            }
            Canvas.SetLeft(outer, tk.X);
            Canvas.SetTop(outer, tk.Y);

            // Scrolling is clamped to at least 1 px/s.
            double speed = tk.ScrollSpeed;
            if (speed < 1)
                speed = 1;

            var job = RegisterTickerJob(translate, speed, loopWidth);
            bool upper = tk.TextTransform == "Uppercase";
            double fontSize = tk.FontSize;
            // The job keeps weak references to the element and blocks, so it can recycle blocks
            // without resolving control tags.
            job.Element = new WeakReference<TickerElement>(tk);
            job.Tb1 = new WeakReference<TextBlock>(block1);
            job.Tb2 = new WeakReference<TextBlock>(block2);
            job.Inner = new WeakReference<Canvas>(inner);
            job.Gap = gap;
            job.OuterWidth = tk.Width;
            job.Width1 = textWidth;
            job.Width2 = textWidth;
            // The uppercase flag is captured so text refreshed later is formatted the same way as
            // the first text.
            job.Format = s => (upper ? s.ToUpperInvariant() : s).Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
            job.Measure = s => new FormattedText(string.IsNullOrEmpty(s) ? " " : s, CultureInfo.CurrentCulture,
                                                 FlowDirection.LeftToRight, typeface, fontSize, Brushes.White).Width;

            // The job scrolls only while attached. Pos is kept across detach and reattach, so a
            // reused ticker continues from where it stopped.
            outer.AttachedToVisualTree += (_, _) =>
            {
                job.Active = true;
                EnsureTickerTimerRunning();
            };
            outer.DetachedFromVisualTree += (_, _) => job.Active = false;
            return outer;
        }

        /// <summary>
        /// New jobs start at position 0 and inactive; the attach handler activates them.
        /// </summary>
        private static TickerJob RegisterTickerJob(TranslateTransform transform, double pxPerSecond, double loopWidth)
        {
            var job = new TickerJob
            {
                Transform = new WeakReference<TranslateTransform>(transform),
                PxPerSecond = pxPerSecond,
                LoopWidth = loopWidth,
                Pos = 0,
                Active = false
            };
            _tickerJobs.Add(job);
            return job;
        }

        /// <summary>
        /// Creates the shared timer on first use. Each restart resets the stopwatch, the last
        /// reading and the smoothed delta, so scrolling eases in again instead of jumping.
        /// </summary>
        private static void EnsureTickerTimerRunning()
        {
            if (_tickerTimer == null)
            {
                _tickerTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1) };
                _tickerTimer.Tick += (s, e) => CrashGuard.Run("Ticker", () => TickerTimerTick(s, e));
            }
            if (!_tickerTimer.IsEnabled)
            {
                _tickerClock.Restart();
                _lastTickerElapsedMs = 0;
                _smoothedDtSec = 0;
                _tickerTimer.Start();
            }
        }

        /// <summary>
        /// Advances every active ticker by the same smoothed amount of wall-clock time.
        /// </summary>
        private static void TickerTimerTick(object? sender, EventArgs e)
        {
            double nowMs = _tickerClock.Elapsed.TotalMilliseconds;
            double deltaMs = nowMs - _lastTickerElapsedMs;
            _lastTickerElapsedMs = nowMs;
            // Deltas under 0.1 ms are not applied; that time has already been folded into the last
            // reading.
            if (deltaMs < 0.1)
                return;

            double dtSec = deltaMs / 1000.0;
            // A single delta is capped at 0.1 s, so a stall does not make tickers jump far.
            if (dtSec > 0.1)
                dtSec = 0.1;
            // Exponential smoothing with weight 0.15 for the new delta. Starting from 0 at a
            // steady 16 ms, the value reaches 1−0.85ⁿ of 16 ms after n ticks (about 96% after 20),
            // then steadies frame-to-frame jitter.
            _smoothedDtSec = _smoothedDtSec * 0.85 + dtSec * 0.15;

            bool anyActive = false;
            for (int i = _tickerJobs.Count - 1; i >= 0; i--)
            {
                var job = _tickerJobs[i];
                // Jobs whose transform was collected are removed here; this is the only place
                // ticker jobs leave the list.
                if (!job.Transform.TryGetTarget(out var transform))
                {
                    _tickerJobs.RemoveAt(i);
                    continue;
                }
                if (!job.Active)
                    continue;

                anyActive = true;
                // Example: 100 px/s with a smoothed 0.016 s delta moves the text 1.6 px left.
                job.Pos -= job.PxPerSecond * _smoothedDtSec;
                transform.X = job.Pos;
                RecycleTickerBlocks(job);
            }

            // The timer stops when no job is active; inactive jobs stay listed, and the next
            // attach restarts the timer.
            if (!anyActive)
                _tickerTimer?.Stop();
        }

        /// <summary>Moves a block that has scrolled fully out of view behind the other one,
        /// refreshing its text from the element on the way.</summary>
        private static void RecycleTickerBlocks(TickerJob job)
        {
            // If either block has been collected, recycling stops for this job.
            if (job.Tb1 == null || !job.Tb1.TryGetTarget(out var tb1))
                return;
            if (job.Tb2 == null || !job.Tb2.TryGetTarget(out var tb2))
                return;

            double left1 = Canvas.GetLeft(tb1);
            if (double.IsNaN(left1))
                left1 = 0;
            double left2 = Canvas.GetLeft(tb2);
            if (double.IsNaN(left2))
                left2 = 0;

            // Rebase long-running offsets so positions stay precise.
            if (job.Pos < -100000)
            {
                left1 += job.Pos;
                left2 += job.Pos;
                Canvas.SetLeft(tb1, left1);
                Canvas.SetLeft(tb2, left2);
                job.Pos = 0;
                if (job.Transform.TryGetTarget(out var transform))
                    transform.X = 0;
            }

            // A block has left the view when its right edge (Pos + left + width) is past 0. It
            // takes fresh text and goes after the other block, at least a viewport width plus the
            // gap further on. Example: Pos −900, left1 0 and Width1 300 give −600, so with left2
            // 850, Width2 300, viewport 800 and gap 50 block 1 moves to 1700. At most one block
            // moves per tick.
            if (job.Pos + left1 + job.Width1 < 0)
            {
                job.Width1 = ApplyTickerContent(job, tb1);
                Canvas.SetLeft(tb1, left2 + Math.Max(job.Width2, job.OuterWidth) + job.Gap);
                return;
            }
            if (job.Pos + left2 + job.Width2 < 0)
            {
                job.Width2 = ApplyTickerContent(job, tb2);
                Canvas.SetLeft(tb2, left1 + Math.Max(job.Width1, job.OuterWidth) + job.Gap);
            }
        }

        /// <summary>
        /// Returns the new width of a recycled block. Text comes from the element's queued
        /// PendingText (committed into Text), otherwise its current Text; if the element has been
        /// collected, the block keeps its text.
        /// </summary>
        private static double ApplyTickerContent(TickerJob job, TextBlock block)
        {
            string raw = block.Text ?? "";
            if (job.Element != null && job.Element.TryGetTarget(out var element))
            {
                if (element.PendingText != null)
                {
                    raw = element.PendingText;
                    element.PendingText = null;
                    element.Text = raw;
                }
                else
                {
                    raw = element.Text ?? "";
                }
            }

            string formatted = job.Format?.Invoke(raw) ?? raw;
            // The text is assigned only when it differs, so an unchanged ticker avoids a new text
            // layout.
            if (block.Text != formatted)
                block.Text = formatted;

            // Without a measure function the width defaults to 1; measured widths are clamped to
            // at least 1.
            double width = job.Measure?.Invoke(formatted) ?? 1;
            return width < 1 ? 1 : width;
        }

        private static Control RenderClock(ClockElement clock)
        {
            var weight = MapFontWeight(clock.FontWeight);
            var style = clock.FontStyle == "Italic" ? FontStyle.Italic : FontStyle.Normal;
            var family = ResolveFontFamily(clock.FontFamily);

            // Unlike MapTextAlignment, clocks default to centre alignment for any value other than
            // Left or Right.
            var align = clock.TextAlign switch
            {
                "Left" => TextAlignment.Left,
                "Right" => TextAlignment.Right,
                _ => TextAlignment.Center
            };
            var valign = clock.VerticalAlign switch
            {
                "Center" => VerticalAlignment.Center,
                "Bottom" => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Top
            };

            IBrush foreground;
            // A linear gradient spans the whole clock box in absolute coordinates.
            if (clock.Fill != null && clock.Fill.IsLinearGradient && clock.Fill.Stops.Count > 0)
                foreground = CreateClippedGradientBrush(clock.Fill, clock.Width, clock.Height);
            else
                foreground = CreateBrush(clock.Fill) ?? Brushes.White;

            string text = ClockTextFormatter.FormatClockElementLive(clock);
            var tb = new TextBlock
            {
                Text = text,
                FontSize = clock.FontSize,
                FontFamily = family,
                FontWeight = weight,
                FontStyle = style,
                Foreground = foreground,
                TextAlignment = align,
                VerticalAlignment = valign,
                Width = double.NaN,
                TextWrapping = TextWrapping.NoWrap,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                HorizontalAlignment = align == TextAlignment.Right ? HorizontalAlignment.Right
                    : align == TextAlignment.Left ? HorizontalAlignment.Left
                    : HorizontalAlignment.Center
            };

            // The clipping Grid gives the text block room to apply its horizontal and vertical
            // alignment inside the clock's box.
            var outer = new Grid { Width = clock.Width, Height = clock.Height, ClipToBounds = true };
            outer.Children.Add(tb);
            Canvas.SetLeft(outer, clock.X);
            Canvas.SetTop(outer, clock.Y);

            // Each clock control has its own 250 ms timer that re-formats the text. It is
            // independent of the shared animation and ticker timers.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            bool shadowNudge = false;
            timer.Tick += (_, _) =>
            {
                tb.Text = ClockTextFormatter.FormatClockElementLive(clock);
                // Nudge the wrapper's shadow so it repaints with the new text.
                if (outer.Parent is Control parent && parent.Effect is DropShadowEffect shadow)
                {
                    // The alternating ±0.0001 steps cancel in pairs, so the opacity does not
                    // drift.
                    shadow.Opacity += shadowNudge ? 0.0001 : -0.0001;
                    shadowNudge = !shadowNudge;
                }
            };

            // The timer runs while the clock is attached: it starts on attach and stops on
            // detach, so a reused clock restarts it when reattached. The text is also refreshed
            // on attach, so the first frame is current rather than from build time.
            outer.AttachedToVisualTree += (_, _) =>
            {
                tb.Text = ClockTextFormatter.FormatClockElementLive(clock);
                timer.Start();
            };
            outer.DetachedFromVisualTree += (_, _) => timer.Stop();
            return outer;
        }

        /// <summary>Builds a gradient in absolute coordinates of the given size, so it spans the
        /// text box instead of each glyph run.</summary>
        private static IBrush CreateClippedGradientBrush(BrushInfo info, double width, double height)
        {
            if (info.IsLinearGradient && info.Stops.Count > 0)
            {
                double w = Math.Max(1, width);
                double h = Math.Max(1, height);
                var brush = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(info.StartPointX * w, info.StartPointY * h, RelativeUnit.Absolute),
                    EndPoint = new RelativePoint(info.EndPointX * w, info.EndPointY * h, RelativeUnit.Absolute),
                    SpreadMethod = GradientSpreadMethod.Pad
                };
                foreach (var stop in info.Stops)
                    brush.GradientStops.Add(new GradientStop(KeyColor(ParseColor(stop.Color)), stop.Position));
                return brush;
            }
            return new SolidColorBrush(KeyColor(ParseColor(info.Color)), 1);
        }

        /// <summary>
        /// Bisection for the largest size that fits the element's Width/Height. It keeps lo fitting
        /// and hi not fitting for 20 rounds, then rounds down. Example: FontSize 48 fitting up to
        /// about 31.7 returns 31. If the full size fits, it is returned unchanged; if nothing fits,
        /// lo stays at 1.
        /// </summary>
        private static double CalculateShrinkFontSize(TextBlockElement element, TextWrapping wrapping,
                                                      FontWeight weight, FontFamily family)
        {
            double maxW = element.Width;
            double maxH = element.Height;
            double hi = element.FontSize;
            double lo = 1;
            string text = element.Text ?? "";
            if (element.TextTransform == "Uppercase")
                text = text.ToUpperInvariant();

            if (TextFits(text, hi, weight, family, wrapping, maxW, maxH))
                return hi;

            for (int i = 0; i < 20; i++)
            {
                double mid = (hi + lo) / 2;
                if (TextFits(text, mid, weight, family, wrapping, maxW, maxH))
                    lo = mid;
                else
                    hi = mid;
            }
            return Math.Floor(lo);
        }

        /// <summary>
        /// Empty text always fits. Measurement uses the normal (non-italic) style. Unwrapped text
        /// has unlimited width, so only the width check can reject it. A 0.5 px tolerance absorbs
        /// rounding in the measurement.
        /// </summary>
        private static bool TextFits(string text, double fontSize, FontWeight weight, FontFamily family,
                                     TextWrapping wrapping, double maxW, double maxH)
        {
            if (string.IsNullOrEmpty(text))
                return true;

            var typeface = new Typeface(family, FontStyle.Normal, weight, FontStretch.Normal);
            var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                              typeface, fontSize, Brushes.White)
            {
                MaxTextWidth = wrapping == TextWrapping.NoWrap ? double.MaxValue : maxW
            };
            return formatted.Width <= maxW + 0.5 && formatted.Height <= maxH + 0.5;
        }

        private static FontFamily ResolveFontFamily(string? name)
        {
            // A null, empty or whitespace name gives the default font family.
            if (string.IsNullOrWhiteSpace(name))
                return FontFamily.Default;
            return new FontFamily(name);
        }

        /// <summary>
        /// Null gives no brush. Gradients need at least one stop and are placed in relative units,
        /// so they stretch over the control they paint. A radial gradient takes its origin from the
        /// start point. Everything else is a solid brush from Color. Every colour passes through
        /// KeyColor.
        /// </summary>
        private static IBrush? CreateBrush(BrushInfo? info)
        {
            if (info == null)
                return null;

            if (info.IsLinearGradient && info.Stops.Count > 0)
            {
                var linear = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(info.StartPointX, info.StartPointY, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(info.EndPointX, info.EndPointY, RelativeUnit.Relative)
                };
                foreach (var stop in info.Stops)
                    linear.GradientStops.Add(new GradientStop(KeyColor(ParseColor(stop.Color)), stop.Position));
                return linear;
            }

            if (info.IsRadialGradient && info.Stops.Count > 0)
            {
                var radial = new RadialGradientBrush
                {
                    Center = new RelativePoint(info.CenterX, info.CenterY, RelativeUnit.Relative),
                    GradientOrigin = new RelativePoint(info.StartPointX, info.StartPointY, RelativeUnit.Relative),
                    RadiusX = new RelativeScalar(info.RadiusX, RelativeUnit.Relative),
                    RadiusY = new RelativeScalar(info.RadiusY, RelativeUnit.Relative)
                };
                foreach (var stop in info.Stops)
                    radial.GradientStops.Add(new GradientStop(KeyColor(ParseColor(stop.Color)), stop.Position));
                return radial;
            }

            return new SolidColorBrush(KeyColor(ParseColor(info.Color)), 1);
        }

        /// <summary>In key mode every colour becomes white, keeping only its alpha.</summary>
        private static Color KeyColor(Color color)
        {
            if (!_keyMode)
                return color;
            // Example: a semi-transparent red with alpha 0x80 becomes white with alpha 0x80.
            return Color.FromArgb(color.A, 255, 255, 255);
        }

        /// <summary>
        /// Null, empty or unparseable values all give white instead of throwing.
        /// </summary>
        public static Color ParseColor(string? value)
        {
            try
            {
                if (string.IsNullOrEmpty(value))
                    return Colors.White;
                return Color.Parse(value);
            }
            catch
            {
                return Colors.White;
            }
        }

        /// <summary>
        /// Matching ignores case. Null or unknown names give Normal.
        /// </summary>
        private static FontWeight MapFontWeight(string? weight) => weight?.ToLower() switch
        {
            "thin" => FontWeight.Thin,
            "extralight" => FontWeight.ExtraLight,
            "light" => FontWeight.Light,
            "normal" => FontWeight.Normal,
            "medium" => FontWeight.Medium,
            "semibold" => FontWeight.SemiBold,
            "bold" => FontWeight.Bold,
            "extrabold" => FontWeight.ExtraBold,
            "black" => FontWeight.Black,
            _ => FontWeight.Normal
        };

        /// <summary>
        /// Matching ignores case. Null or unknown values give Left.
        /// </summary>
        private static TextAlignment MapTextAlignment(string? align) => align?.ToLower() switch
        {
            "center" => TextAlignment.Center,
            "right" => TextAlignment.Right,
            "justify" => TextAlignment.Justify,
            _ => TextAlignment.Left
        };
    }
}
