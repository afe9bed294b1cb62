/*
 * Defines the elements a template holds: an abstract base with position, size, rotation, shadow,
 * animation and grouping data, subclasses for shapes, text, images, tickers, clocks and charts,
 * and brush descriptions for fills and strokes. Each element takes a process-wide Uid from one
 * shared counter, and cloning issues a new one. The base computes a skewed, rotated and
 * shadow-expanded bounding box. ClockElement tracks its own running time. ChartElement turns
 * itself into a ChartSpec and can split off a data-only element whose animation waits for the
 * chrome's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Controls.Shapes;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SelreNia.Models;
using System.Diagnostics;
using Avalonia.Threading;
using Avalonia.Controls.Primitives;
using System.Xml.Linq;
using System.Threading;
using Avalonia.Styling;

namespace SelreNia.Models
{
    /// <summary>
    /// Base for every element. X and Y are the top-left corner, since bounds are computed around
    /// the centre X + Width/2, Y + Height/2.
    /// </summary>
    public abstract class VisualElement
    {
        /// <summary>
        /// Shared by all subclasses; Interlocked.Increment keeps ids distinct even when elements
        /// are created on several threads at once.
        /// </summary>
        static int _uidCounter;
        /// <summary>Unique element id, never reused; a clone gets a fresh one.</summary>
        public int Uid { get; private set; } = Interlocked.Increment(ref _uidCounter);
        public string Name { get; set; } = "";
        public double Width { get; set; }
        public double Height { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public bool IsVisible { get; set; } = true;

        public ModuleAnimation? AnimationIn { get; set; }
        public ModuleAnimation? AnimationOut { get; set; }
        public string? GroupName { get; set; }
        public int LayerId { get; set; }
        public int LayerOrder { get; set; } = 0;

        public bool UseGroupAnimation { get; set; }
        /// <summary>
        /// Unlike AnimationIn and AnimationOut, these two are not copied by CloneElement, so a
        /// clone shares the same objects as its original.
        /// </summary>
        public ModuleAnimation? GroupAnimationIn { get; set; }
        public ModuleAnimation? GroupAnimationOut { get; set; }

        public double Rotation { get; set; } = 0;
        public double ShadowBlurRadius { get; set; } = 0;
        public double ShadowOffsetX { get; set; } = 0;
        public double ShadowOffsetY { get; set; } = 0;

        // Returns SkewX for RectangleElement and TriangleElement and 0 for others
        public double GetSkewX() => this is RectangleElement r ? r.SkewX : this is TriangleElement t ? t.SkewX : 0;
        public double GetSkewY() => this is RectangleElement r ? r.SkewY : this is TriangleElement t ? t.SkewY : 0;

        /// <summary>
        /// Returns the axis-aligned bounding box of the element including
        /// skew, rotation, and shadow expansion — the full visual set.
        /// </summary>
        public (double minX, double minY, double maxX, double maxY) GetTransformedBounds()
        {
            // Works in element-local space: each corner is taken relative to the centre, sheared,
            // then rotated about the centre, and the extremes are shifted back by the centre.
            double w = Width, h = Height;
            double ctrX = X + w / 2, ctrY = Y + h / 2;
            double hw = w / 2, hh = h / 2;

            double skX = GetSkewX(), skY = GetSkewY();
            // Skew angles are in degrees and become shear factors; 45 degrees gives a factor of 1,
            // so a corner moves sideways by its full offset on the other axis.
            double tx = Math.Tan(skX * Math.PI / 180);
            double ty = Math.Tan(skY * Math.PI / 180);
            // Rotation is in degrees; with y pointing down, a positive angle turns clockwise on
            // screen.
            double angle = Rotation * Math.PI / 180;
            double cos = Math.Cos(angle), sin = Math.Sin(angle);

            var corners = new[]
            {
                (-hw, -hh), (hw, -hh), (hw, hh), (-hw, hh)
            };

            // Starting at the opposite extremes lets the first corner replace them.
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;

            foreach (var (px, py) in corners)
            {
                // Shear comes before rotation: x shifts by y times tan(SkewX), and y by x times
                // tan(SkewY).
                double ax = px + py * tx;
                double ay = py + px * ty;

                double rx = ax * cos - ay * sin;
                double ry = ax * sin + ay * cos;

                minX = Math.Min(minX, rx);
                minY = Math.Min(minY, ry);
                maxX = Math.Max(maxX, rx);
                maxY = Math.Max(maxY, ry);
            }

            // Example: 100 by 50 at (0,0) rotated 90 degrees gives local extremes of -25..25 and
            // -50..50 around centre (50,25), so the box is (25,-25) to (75,75).
            double finalMinX = ctrX + minX;
            double finalMinY = ctrY + minY;
            double finalMaxX = ctrX + maxX;
            double finalMaxY = ctrY + maxY;

            // Expand bounds to include the shadow
            if (ShadowBlurRadius > 0 || ShadowOffsetX != 0 || ShadowOffsetY != 0)
            {
                // Calculate shadow spread offset boundaries
                double extX1 = ShadowOffsetX - ShadowBlurRadius;
                double extX2 = ShadowOffsetX + ShadowBlurRadius;
                double extY1 = ShadowOffsetY - ShadowBlurRadius;
                double extY2 = ShadowOffsetY + ShadowBlurRadius;

                // Only the side the shadow spills past grows, and the box never shrinks. Offset 10
                // with blur 4 gives extents 6 and 14, so the right edge moves out 14 and the left
                // stays put. Offset -10 moves the left out 14 instead.
                finalMinX += Math.Min(0, extX1);
                finalMaxX += Math.Max(0, extX2);
                finalMinY += Math.Min(0, extY1);
                finalMaxY += Math.Max(0, extY2);
            }

            return (finalMinX, finalMinY, finalMaxX, finalMaxY);
        }

        /// <summary>
        /// MemberwiseClone copies every field of the runtime subclass, so reference members such as
        /// brushes, bitmaps, group animations, chart series lists and Source stay shared with the
        /// original. Only the two animations are replaced with copies.
        /// </summary>
        public VisualElement CloneElement()
        {
            var clone = (VisualElement)this.MemberwiseClone();
            clone.Uid = Interlocked.Increment(ref _uidCounter); // fresh identity
            clone.AnimationIn = CopyAnimation(this.AnimationIn);
            clone.AnimationOut = CopyAnimation(this.AnimationOut);
            return clone;
        }

        /// <summary>
        /// Field-by-field copy: a property added to ModuleAnimation must be added here too, or
        /// clones get its default value.
        /// </summary>
        private static ModuleAnimation? CopyAnimation(ModuleAnimation? source)
        {
            if (source == null) return null;
            return new ModuleAnimation
            {
                Type = source.Type,
                Direction = source.Direction,
                Duration = source.Duration,
                Delay = source.Delay,
                Easing = source.Easing,
                ClipToModule = source.ClipToModule
            };
        }
    }

    /// <summary>
    /// Rectangle with optional fill and stroke brushes, a radius per corner and its own skew, which
    /// GetSkewX, GetSkewY and the bounds read.
    /// </summary>
    public class RectangleElement : VisualElement
    {
        public BrushInfo? Fill { get; set; }
        public BrushInfo? Stroke { get; set; }
        public double StrokeThickness { get; set; }
        public double CornerRadius
        {
            set => _cornerRadius = value;
        }

        public double CornerRadiusTopLeft { get; set; } = 0;
        public double CornerRadiusTopRight { get; set; } = 0;
        public double CornerRadiusBottomLeft { get; set; } = 0;
        public double CornerRadiusBottomRight { get; set; } = 0;

        public double SkewX { get; set; } = 0;
        public double SkewY { get; set; } = 0;

        private double _cornerRadius;
    }

    /// <summary>
    /// Triangle whose skew also feeds the base bounding box, computed from the full Width by Height
    /// rectangle.
    /// </summary>
    public class TriangleElement : VisualElement
    {
        public BrushInfo? Fill { get; set; }
        public BrushInfo? Stroke { get; set; }
        public double StrokeThickness { get; set; }
        public double SkewX { get; set; } = 0;
        public double SkewY { get; set; } = 0;
    }

    public class EllipseElement : VisualElement
    {
        public BrushInfo? Fill { get; set; }
        public BrushInfo? Stroke { get; set; }
        public double StrokeThickness { get; set; }
    }

    /// <summary>
    /// Text element whose layout options are kept as strings rather than enums, plus padding and an
    /// optional background box with its own corner radius, stroke, sizing and anchor.
    /// </summary>
    public class TextBlockElement : VisualElement
    {
        public string Text { get; set; } = "";
        public double FontSize { get; set; } = 24;
        public string FontFamily { get; set; } = "";
        public string FontWeight { get; set; } = "Normal";
        public string FontStyle { get; set; } = "Normal";
        public string FontStretch { get; set; } = "Normal";
        public string TextAlign { get; set; } = "Left";
        public string VerticalAlign { get; set; } = "Top";
        public string TextWordWrapping { get; set; } = "Wrap";
        public string AutoSize { get; set; } = "None";
        public string TextTransform { get; set; } = "None";

        public double TextBoxPaddingTop { get; set; } = 0;
        public double TextBoxPaddingRight { get; set; } = 0;
        public double TextBoxPaddingBottom { get; set; } = 0;
        public double TextBoxPaddingLeft { get; set; } = 0;

        public BrushInfo? TextBoxBackground { get; set; }
        public double TextBoxCornerRadius { get; set; } = 0;

        public BrushInfo? TextBoxStroke { get; set; }
        public double TextBoxStrokeThickness { get; set; } = 0;
        public string TextBoxAutoSize { get; set; } = "None";
        public string TextBoxAnchor { get; set; } = "Left";

        public BrushInfo? Fill { get; set; }
    }

    /// <summary>
    /// Holds both a path and a loaded Bitmap; CloneElement shares the same Bitmap object between
    /// copies.
    /// </summary>
    public class ImageElement : VisualElement
    {
        public string? ImagePath { get; set; }
        public Bitmap? ImageBitmap { get; set; }
        public BrushInfo? Stroke { get; set; }
        public double StrokeThickness { get; set; }
        public string ImageAlign { get; set; } = "TopLeft";
    }

    /// <summary>
    /// Scrolling text built on TextBlockElement; TextSource picks inline text or the file at
    /// FilePath, and repeats are spaced GapSize pixels apart.
    /// </summary>
    public class TickerElement : TextBlockElement
    {
        public double ScrollSpeed { get; set; } = 100.0;
        public string TextSource { get; set; } = "Inline"; // "Inline" or "File"
        public string? FilePath { get; set; }
        public double GapSize { get; set; } = 50.0; // Gap between repetitions in pixels
        public string? PendingText { get; set; }
    }

    /// <summary>
    /// Clock, countdown or stopwatch text. Run time is measured with DateTime.UtcNow, so
    /// daylight-saving changes do not shift it.
    /// </summary>
    public class ClockElement : TextBlockElement
    {
        public string ClockType { get; set; } = "Clock"; // "Clock", "Countdown", "CountdownValue", or "Stopwatch"
        public string TargetDateTime { get; set; } = "";
        public int CountdownHours { get; set; } = 0;
        public int CountdownMinutes { get; set; } = 0;
        public int CountdownSeconds { get; set; } = 0;
        public bool AutoStart { get; set; } = false;
        public bool KeepRunningOffAir { get; set; } = false;
        public string ClockFormat { get; set; } = "24h"; // "24h" or "12h"
        public bool ShowHours { get; set; } = true;
        public bool ZeroPadHours { get; set; } = true;

        // Run state of the stopwatch / countdown with value.
        string _clockRunState = "Stopped"; // "Stopped" | "Running" | "Paused"

        /// <summary>Raised when the run state of a stopwatch or countdown-value
        /// clock changes.</summary>
        public static event Action<ClockElement>? RunStateChanged;
        public string ClockRunState
        {
            get => _clockRunState;
            set
            {
                // Setting the current state again does nothing, so no event fires and a running
                // timer is not restarted.
                if (_clockRunState == value) return;
                var now = DateTime.UtcNow;
                // Entering Running stamps the start and keeps the banked total, so Paused then
                // Running resumes; Stopped then Running starts from zero because Stopped cleared
                // it.
                if (value == "Running")
                    _runStartedUtc = now;
                else if (value == "Paused")
                {
                    // Only a change from Running banks time; Stopped to Paused keeps the total as
                    // it was.
                    if (_clockRunState == "Running" && _runStartedUtc.HasValue)
                        _accumulatedSeconds += (now - _runStartedUtc.Value).TotalSeconds;
                    _runStartedUtc = null;
                }
                else // "Stopped" (or any unknown value)
                {
                    _accumulatedSeconds = 0;
                    _runStartedUtc = null;
                }
                _clockRunState = value;
                // The static event fires only for Stopwatch and CountdownValue, after the new
                // state is stored, so handlers read the updated ClockRunState and ElapsedSeconds.
                if (ClockType == "Stopwatch" || ClockType == "CountdownValue")
                    RunStateChanged?.Invoke(this);
            }
        }
        DateTime? _runStartedUtc;
        double _accumulatedSeconds;
        /// <summary>Seconds elapsed while running (paused/stopped hold the
        /// accumulated value), never negative.</summary>
        public double ElapsedSeconds()
        {
            // Example: run 10 seconds, pause, then run 5 more, and this returns 15 plus any time
            // since the last start.
            double total = _accumulatedSeconds;
            if (_clockRunState == "Running" && _runStartedUtc.HasValue)
                total += (DateTime.UtcNow - _runStartedUtc.Value).TotalSeconds;
            // The clamp keeps the result at zero when the system clock is set back while running.
            return total < 0 ? 0 : total;
        }
    }

    /// <summary>
    /// Chart element that can be drawn whole or split: a data-layer copy from CreateDataLayer
    /// points back to this element through SourceChart and reads its data from there.
    /// </summary>
    public class ChartElement : VisualElement
    {
        public ChartLayer Layer { get; set; }
        public ChartElement? SourceChart { get; set; }

        public ChartSpec ToSpec()
        {
            // A data layer takes series, names, colours, background and legend settings from its
            // source but keeps its own size and Layer. ShowLegend follows FirstRowIsHeader, so a
            // headerless range draws no legend. The lists are passed by reference, not copied.
            var src = SourceChart ?? this;
            return new ChartSpec
            {
                Width = Width, Height = Height,
                Series = src.Series, SeriesNames = src.SeriesNames,
                SeriesColors = src.SeriesColors, BackgroundColor = src.BackgroundColor,
                LegendFontSize = src.LegendFontSize, ShowLegend = src.Source.FirstRowIsHeader,
                Layer = Layer
            };
        }

        // Builds the value-only clone that is baked into its own element, so a
        // data refresh can re-animate just the bars/lines.
        public ChartElement CreateDataLayer()
        {
            // Copies position, size, rotation, visibility, grouping and layer order, but not
            // shadow or Source. AnimationOut and the group animations are shared objects. A name
            // of Sales becomes Sales_data, and an empty name stays empty.
            return new ChartElement
            {
                Name = string.IsNullOrEmpty(Name) ? "" : Name + "_data",
                X = X, Y = Y, Width = Width, Height = Height,
                IsVisible = IsVisible, Rotation = Rotation,
                Layer = ChartLayer.Data, SourceChart = this,
                GroupName = GroupName, LayerId = LayerId, LayerOrder = LayerOrder,
                UseGroupAnimation = UseGroupAnimation,
                GroupAnimationIn = GroupAnimationIn, GroupAnimationOut = GroupAnimationOut,
                AnimationIn = BuildDataAnimation(), AnimationOut = AnimationOut
            };
        }

        // DrawIn wipes the data in, Fade fades it in; otherwise the chart's
        // own AnimationIn is used.
        ModuleAnimation? BuildDataAnimation()
        {
            // The data layer does not start its own animation until the
            // chrome's AnimationIn has finished.
            var chromeDelayMs = AnimationIn != null && AnimationIn.Type != "None"
                ? AnimationIn.Duration + AnimationIn.Delay : 0;
            // With a chrome Fade of Duration 500 and Delay 200, DrawIn gives a rightward Wipe
            // lasting DataAnimDuration that starts after 700. Without a chrome animation, or with
            // Type None, the delay is 0. The fallback returns the chart's own AnimationIn object
            // itself.
            return DataAnimType switch
            {
                "DrawIn" => new ModuleAnimation { Type = "Wipe", Direction = "Right",
                    Duration = DataAnimDuration, Delay = chromeDelayMs, Easing = "Linear" },
                "Fade" => new ModuleAnimation { Type = "Fade",
                    Duration = DataAnimDuration, Delay = chromeDelayMs, Easing = "Linear" },
                _ => AnimationIn
            };
        }

        public DataSourceConfig Source { get; set; } = new();
        public List<List<double?>> Series { get; set; } = new();
        public List<string> SeriesNames { get; set; } = new();
        public List<string> SeriesColors { get; set; } = new();
        public string BackgroundColor { get; set; } = "#FFFFFFFF";
        public double LegendFontSize { get; set; } = 18;

        // Animation of the bars/lines themselves, independent of the chrome
        // animation: None = same as AnimationIn, DrawIn = line wipe,
        // Fade = fade in.
        public string DataAnimType { get; set; } = "None";
        /// <summary>
        /// Used only when DataAnimType is DrawIn or Fade.
        /// </summary>
        public double DataAnimDuration { get; set; } = 500;

        // Refresh bookkeeping.
        public string LastStamp { get; set; } = "";
        public DateTime NextRefreshUtc { get; set; } = DateTime.MinValue;
    }

    /// <summary>
    /// Describes a solid colour or a gradient as plain values. Stops is get-only, so callers fill
    /// the existing list, and a cloned element shares the same BrushInfo.
    /// </summary>
    public class BrushInfo
    {
        public string Color { get; set; } = "#FFFFFFFF";
        public List<GradientStopInfo> Stops { get; } = new();
        public bool IsLinearGradient { get; set; }
        public bool IsRadialGradient { get; set; }
        public double StartPointX { get; set; }
        public double StartPointY { get; set; }
        public double EndPointX { get; set; }
        public double EndPointY { get; set; }
        public double CenterX { get; set; } = 0.5;
        public double CenterY { get; set; } = 0.5;
        public double RadiusX { get; set; } = 0.5;
        public double RadiusY { get; set; } = 0.5;
    }

    /// <summary>
    /// One gradient stop: a Position and an ARGB hex colour, defaulting to opaque white.
    /// </summary>
    public class GradientStopInfo
    {
        public double Position { get; set; }
        public string Color { get; set; } = "#FFFFFFFF";
    }
}
