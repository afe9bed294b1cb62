/*
 * Renders a chart described by a ChartSpec. Setting Spec sizes the control to the spec and
 * requests a redraw. Render then gets pixel positions for the plot area, ticks, legend and series
 * points from ChartGeometry.Compute. It draws background, grid, axes, tick labels and legend when
 * DrawsChrome is set, then series lines and markers when DrawsData is set. Color strings go
 * through ParseBrush, with fixed fallback brushes where parsing fails.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using SelreNia.Models;
using SelreNia.Services;

namespace SelreNia.Controls
{
    public class ChartView : Avalonia.Controls.Control
    {
        /// <summary>
        /// Never null, because the setter replaces null with a new ChartSpec, so Render reads it
        /// without checks.
        /// </summary>
        private ChartSpec _spec = new ChartSpec();

        public ChartView(ChartSpec spec)
        {
            Spec = spec;
        }

        /// <summary>
        /// Write-only: it copies the spec's size onto the control's Width and Height so layout
        /// matches the drawing, and InvalidateVisual schedules Render.
        /// </summary>
        public ChartSpec Spec
        {
            set
            {
                _spec = value ?? new ChartSpec();
                Width = _spec.Width;
                Height = _spec.Height;
                InvalidateVisual();
            }
        }

        public override void Render(DrawingContext ctx)
        {
            var spec = _spec;
            // A zero or negative size draws nothing and skips the geometry computation.
            if (spec.Width <= 0 || spec.Height <= 0) return;
            var g = ChartGeometry.Compute(spec);
            var imageRect = new Rect(0, 0, spec.Width, spec.Height);

            if (spec.DrawsChrome)
            {
                IBrush? background = ParseBrush(spec.Shade(spec.BackgroundColor));
                // An empty or unparseable background color leaves the area unfilled instead of
                // using a fallback.
                if (background is not null) ctx.FillRectangle(background, imageRect);
            }

            Typeface typeface = new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Normal,
                FontStretch.Normal);
            IBrush fgBrush = ParseBrush(g.ForegroundColor) ?? Brushes.Black;
            IBrush gridBrush = ParseBrush(g.GridColor) ?? Brushes.Gray;
            // Grid lines use half the line thickness and the axes use 0.6 of it, both floored at
            // 0.5; a thickness of 0.6 gives 0.3, which becomes 0.5 for the grid.
            Pen gridPen = new Pen(gridBrush, Math.Max(0.5, g.LineThickness * 0.5));
            IBrush axisBrush0 = ParseBrush(g.AxisColor) ?? Brushes.Gray;
            Pen axisPen = new Pen(axisBrush0, Math.Max(0.5, g.LineThickness * 0.6));

            if (spec.DrawsChrome)
            {
                foreach (var (y, _) in g.YTicks)
                    ctx.DrawLine(gridPen, new Point(g.Plot.X, y), new Point(g.Plot.Right, y));
                // Vertical grid lines appear only at ticks with a non-empty label, matching the
                // labels skipped below.
                foreach (var (x, lbl) in g.XTicks)
                    if (lbl.Length > 0)
                        ctx.DrawLine(gridPen, new Point(x, g.Plot.Y), new Point(x, g.Plot.Bottom));

                ctx.DrawLine(axisPen, new Point(g.Plot.X, g.Plot.Y), new Point(g.Plot.X, g.Plot.Bottom));
                ctx.DrawLine(axisPen, new Point(g.Plot.X, g.Plot.Bottom), new Point(g.Plot.Right, g.Plot.Bottom));

                foreach (var (y, lbl) in g.YTicks)
                {
                    FormattedText ft = Text(lbl, typeface, g.AxisFontSize, fgBrush);
                    // The label is right-aligned with its right edge 0.4 font sizes left of the
                    // axis and centered on the tick; with font size 20, text width 30 and plot X
                    // 100, it starts at 62.
                    ctx.DrawText(ft, new Point(g.Plot.X - ft.Width - g.AxisFontSize * 0.4, y - ft.Height / 2.0));
                }

                foreach (var (x, lbl) in g.XTicks)
                {
                    if (string.IsNullOrEmpty(lbl)) continue;
                    FormattedText ft = Text(lbl, typeface, g.AxisFontSize, fgBrush);
                    // The label is centered horizontally under the tick, 0.35 font sizes below the
                    // plot bottom.
                    ctx.DrawText(ft, new Point(x - ft.Width / 2.0, g.Plot.Bottom + g.AxisFontSize * 0.35));
                }

                foreach (var (square, textOrigin, name, color) in g.Legend)
                {
                    IBrush swatch = ParseBrush(spec.Shade(color)) ?? Brushes.Gray;
                    ctx.FillRectangle(swatch, square);
                    FormattedText ft = Text(name, typeface, g.LegendFontSize, fgBrush);
                    // The text origin is treated as a baseline point: subtracting ft.Baseline puts
                    // the text's baseline at textOrigin.Y.
                    ctx.DrawText(ft, new Point(textOrigin.X, textOrigin.Y - ft.Baseline));
                }
            }

            if (!spec.DrawsData) return;
            for (int s = 0; s < g.Points.Count; s++)
            {
                // The series color is chosen by series index, with red as the fallback.
                IBrush brush = ParseBrush(spec.Shade(spec.ColorOf(s))) ?? Brushes.Red;
                var stroke = new Pen(brush, g.LineThickness * 2.0,
                    lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
                var pts = g.Points[s];
                // A null point breaks the line, because a segment needs both this point and the
                // previous one; for points A, null, B no segment is drawn.
                Point? prev = null;
                foreach (var pt in pts)
                {
                    if (pt is Point p && prev is Point q)
                        ctx.DrawLine(stroke, q, p);
                    prev = pt;
                }
                // Markers are drawn in a second pass so they sit on top of every line segment of
                // the series.
                foreach (var pt in pts)
                    if (pt is Point p)
                        ctx.DrawEllipse(brush, null, p, g.MarkerRadius, g.MarkerRadius);
            }
        }

        /// <summary>
        /// Null text becomes an empty string, laid out with invariant culture, left to right.
        /// </summary>
        private static FormattedText Text(string s, Typeface tf, double size, IBrush brush)
            => new FormattedText(s ?? "", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tf, size, brush);

        /// <summary>
        /// Returns null for blank or unparseable input, so each caller picks its own fallback.
        /// </summary>
        private static IBrush? ParseBrush(string? hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return null;
            try { return new SolidColorBrush(Color.Parse(hex)); }
            catch { return null; }
        }
    }
}
