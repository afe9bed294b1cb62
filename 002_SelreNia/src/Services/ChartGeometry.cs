using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using SelreNia.Models;

namespace SelreNia.Services
{
    /// <summary>
    /// K čemu slouží: Vypočítá všechny geometrické primitivy vykreslení pro graf — rozložení plátna, 
    /// umístění osových značek, body každé řady (s přerušeními v primitivech kde je null) a položky legendy.
    /// Co by se stalo, kdybys to vypustil: Žádný způsob vykreslení dat by nebyl k dispozici; UI by 
    /// nemělo ani pozicování sloupců, ani popisky os, ani kreslení čar ani legendu a nebylo by možné 
    /// vizualizovat data nebo exportovat správně.
    /// </summary>
    public class ChartGeometry
    {
        public Rect Plot { get; private set; }
        public List<(double y, string label)> YTicks { get; } = new();
        public List<(double x, string label)> XTicks { get; } = new();

        /// <summary>Hodnota null přeruší čáru.</summary>
        public List<List<Point?>> Points { get; } = new();
        public List<(Rect swatch, Point pos, string name, string color)> Legend { get; } = new();
        public double AxisFontSize { get; private set; }
        public double LegendFontSize { get; private set; }
        public double LineThickness { get; private set; }
        public double MarkerRadius { get; private set; }
        public string ForegroundColor { get; private set; } = "#FF303030";
        public string GridColor { get; private set; } = "#22000000";
        public string AxisColor { get; private set; } = "#66000000";

        public static ChartGeometry Compute(ChartSpec spec)
        {
            var g = new ChartGeometry();
            g.Build(spec);
            return g;
        }

        private void Build(ChartSpec spec)
        {
            // Sizes of at least 1 px keep later ratios and divisions away from zero.
            double w = Math.Max(1, spec.Width), h = Math.Max(1, spec.Height);
            LegendFontSize = Math.Clamp(spec.LegendFontSize, 6, 200);
            // Axis text is 72 % of the legend size but at least 7. Legend 12 gives 8.64, and
            // legend 6 gives 7.
            AxisFontSize = Math.Max(7, LegendFontSize * 0.72);
            // Line thickness scales with the shorter side. An 800×600 chart gives 3 px, and sides
            // under 200 px give 1 px.
            LineThickness = Math.Max(1, Math.Min(w, h) / 200);
            MarkerRadius = Math.Max(1.5, LineThickness * 1.6);
            ApplyPalette(spec);

            // Odsazení plotu se odvozuje z velikosti textu, aby se nepřekrývaly objekty s textovou paletou.
            double pad = LegendFontSize * 0.6;

            // Vykreslení legendy
            int seriesN = Math.Min(spec.Series.Count, 6);
            double legendBottom = 0;
            if (spec.ShowLegend && seriesN > 0)
            {
                // Legend rows sit above the plot. For 4 series at font 10, that is 2 rows of 16
                // px, so the plot starts 32 px lower.
                double rowH = LegendFontSize * 1.6;
                // Až tři položky na řádek, legenda nad grafem.
                legendBottom = ((int)Math.Ceiling(seriesN / 3.0)) * rowH;
                BuildLegend(spec, seriesN, pad, rowH, w);
            }
            // Osové značky
            var (vMin, vMax) = ValueRange(spec, seriesN);
            double step = NiceStep(vMin, vMax);
            // The range is widened outward to whole steps. For min −3, max 47 and step 10, the
            // ticks run from −10 to 50.
            double niceMin = Math.Floor(vMin / step) * step;
            double niceMax = Math.Ceiling(vMax / step) * step;
            // This guarantees at least one step of height, so range below is never zero.
            if (niceMax - niceMin < step / 2) niceMax = niceMin + step;
            var tickVals = new List<string>();
            // The step/1000 tolerance keeps the last tick despite floating-point drift from
            // repeated addition.
            for (double v = niceMin; v <= niceMax + step / 1000; v += step)
                tickVals.Add(FormatTick(v, step));

            double maxTickLen = tickVals.Count == 0 ? 0 : tickVals.Max(t => t.Length);
            // Šířka popisků osy Y podle nejdelšího popisku.
            double axisLabelWidth = maxTickLen * AxisFontSize * 0.62;
            double left = pad + axisLabelWidth + AxisFontSize * 0.4;
            double top = pad + legendBottom;
            double right = w - pad - AxisFontSize * 0.8; // rezerva přesahu nejvyšší/nejnižší značky
            double bottom = h - pad - AxisFontSize * 1.5; // místo pro popisky osy
            // Pokud by na kreslicí plochu zbylo méně než 10 px, odsazení se omezí
            // (vlevo na 30 % šířky, nahoře na 40 % výšky) a plocha sahá téměř k okraji, nejméně však 5 px.
            if (right - left < 10 || bottom - top < 10)
            {
                left = Math.Min(left, w * 0.3);
                top = Math.Min(top, h * 0.4);
                right = Math.Max(left + 5, w - 2);
                bottom = Math.Max(top + 5, h - 2);
            }
            Plot = new Rect(left, top, right - left, bottom - top);

            double range = niceMax - niceMin;
            for (double v = niceMin; v <= niceMax + step / 1000; v += step)
            {
                // Screen Y grows downward, so niceMin maps to Plot.Bottom and niceMax to Plot.Top.
                double y = Plot.Bottom - (v - niceMin) / range * Plot.Height;
                YTicks.Add((y, FormatTick(v, step)));
            }

            int pts = Math.Max(spec.PointCount, 1);
            int xStride = 1;
            if (pts > 1)
            {
                double labelPitch = AxisFontSize * 2.2;
                // Labels are thinned so each gets about 2.2 font sizes of width. For 50 points,
                // axis font 10 and a 400 px plot, the stride is ceil(50·22/400) = 3.
                xStride = Math.Max(1, (int)Math.Ceiling(pts * labelPitch / Math.Max(1, Plot.Width)));
            }
            for (int i = 0; i < pts; i++)
            {
                double x = XAt(i, pts);
                // The last point is always labelled, even when it falls between strides.
                string label = (i % xStride == 0 || i == pts - 1)
                    ? i.ToString(CultureInfo.InvariantCulture) : "";
                XTicks.Add((x, label));
            }

            // Body řad přepočtené do souřadnic plochy grafu; null přeruší čáru.
            for (int s = 0; s < seriesN; s++)
            {
                var row = new List<Point?>();
                var vals = spec.Series[s];
                for (int i = 0; i < pts; i++)
                {
                    // A series shorter than PointCount is padded with nulls, and values past
                    // PointCount are not drawn. Every row holds exactly pts entries.
                    double? v = i < vals.Count ? vals[i] : null;
                    if (v == null)
                    {
                        row.Add(null); // přerušení čáry
                        continue;
                    }
                    // This uses the same mapping as the Y ticks, so points line up with the grid
                    // lines.
                    double y = Plot.Bottom - (v.Value - niceMin) / range * Plot.Height;
                    row.Add(new Point(XAt(i, pts), y));
                }
                Points.Add(row);
            }
        }

        private double XAt(int i, int pts)
        {
            // A single point is centred, which avoids dividing by pts − 1 = 0.
            if (pts > 1)
                return Plot.X + i * Plot.Width / (pts - 1);
            else
                return Plot.X + Plot.Width / 2;
        }

        private void BuildLegend(ChartSpec spec, int seriesN, double pad, double rowH, double w)
        {
            // Rozměry vzorků a mezer podle velikosti písma; nejvýše tři položky na řádek, vystředěné.
            double swatch = LegendFontSize * 2.2;
            double swatchH = Math.Max(2, LegendFontSize * 0.42);
            double gap = LegendFontSize * 0.5;
            double itemGap = LegendFontSize * 1.4;

            for (int row = 0; row * 3 < seriesN; row++)
            {
                int start = row * 3, end = Math.Min(start + 3, seriesN);
                var widths = new List<double>();
                for (int i = start; i < end; i++)
                    widths.Add(swatch + gap + TextWidth(spec.NameOf(i), LegendFontSize));
                double total = widths.Sum() + itemGap * (widths.Count - 1);
                // A row is centred, but when it is wider than the chart it starts at pad instead
                // of a negative x.
                double x = Math.Max(pad, (w - total) / 2);
                // The first row starts half a pad from the top, and items are vertically centred
                // on yRow.
                double yRow = pad * 0.5 + row * rowH + rowH / 2;
                for (int i = start; i < end; i++)
                {
                    var name = spec.NameOf(i);
                    var swatchRect = new Rect(x, yRow - swatchH / 2, swatch, swatchH);
                    var p = new Point(x + swatch + gap, yRow + LegendFontSize * 0.36);
                    Legend.Add((swatchRect, p, name, spec.ColorOf(i)));
                    // x advances by the same widths used for the centring total, so the row ends
                    // where it was measured to.
                    x += widths[i - start] + itemGap;
                }
            }
        }

        /// <summary>
        /// Odhad šířky textu v pixelech podle počtu znaků a velikosti písma.
        /// </summary>
        public static double TextWidth(string s, double size)
            => (s ?? "").Length * size * 0.55;

        /// <summary>Hodnoty Y rozsah včetně nuly. Hodnoty null se přeskakují.</summary>
        private static (double min, double max) ValueRange(ChartSpec spec, int seriesN)
        {
            double min = 0, max = 0;
            bool any = false;
            for (int s = 0; s < seriesN; s++)
                foreach (var v in spec.Series[s])
                    if (v != null)
                    {
                        // Y rozsah má vždy nulu
                        if (!any) { min = Math.Min(0, v.Value); max = Math.Max(0, v.Value); any = true; }
                        else { min = Math.Min(min, v.Value); max = Math.Max(max, v.Value); }
                    }

            // With no values at all, the axis runs from 0 to 1.
            if (!any) return (0, 1);
            // A flat set, such as all zeros, gets a span of 1, so NiceStep receives a positive
            // range.
            if (Math.Abs(max - min) < 1e-9)
                max = min + 1;
            return (min, max);
        }

        private static double NiceStep(double min, double max)
        {
            double raw = (max - min) / 5; // přibližně pět dílků na ose
            if (raw <= 0) return 1;
            // For raw 0.36: mag is 0.1, n is 3.6, nice is 5, and the step is 0.5.
            double mag = Math.Pow(10, Math.Floor(Math.Log10(raw))); // řád velikosti
            double n = raw / mag;
            double nice = n < 1.5 ? 1 : n < 3 ? 2 : n < 7 ? 5 : 10; // Výpočet každé kolika jednotek se vyskytnou tiky...1,2,5,10
            return nice * mag; // velikost kroku
        }

        private static string FormatTick(double v, double step)
        {
            // Decimals follow the step: 0.5 gives 1 digit and 0.02 gives 2, never more than 4.
            int digits = step >= 1 ? 0 : Math.Min(4, (int)Math.Ceiling(-Math.Log10(step)));
            string s = v.ToString("F" + digits, CultureInfo.InvariantCulture);

            // This drops the sign when a tiny negative value rounds to zero, e.g. "-0.0" becomes
            // "0.0".
            if (s.StartsWith("-") && s.All(c => c is '-' or '0' or '.')) s = s[1..];

            return s;
        }

        /// <summary>
        /// Volí barvy textu, mřížky a os podle jasu pozadí grafu.
        /// </summary>
        private void ApplyPalette(ChartSpec spec)
        {
            // Light foreground, grid and axis colours are chosen when the background is dark.
            bool lightBg = IsDarkBackground(spec.BackgroundColor);
            ForegroundColor = spec.Shade(lightBg ? "#FFE6E6E6" : "#FF303030");
            GridColor = spec.Shade(lightBg ? "#33FFFFFF" : "#22000000");
            AxisColor = spec.Shade(lightBg ? "#88FFFFFF" : "#66000000");
        }

        private static bool IsDarkBackground(string hex)
        {
            try
            {
                // An empty colour is treated as white. An unparseable one throws, is caught, and
                // counts as not dark.
                var c = Color.Parse(string.IsNullOrWhiteSpace(hex) ? "#FFFFFFFF" : hex);
                // Průhledné pozadí se bere jako světlé.
                if (c.A < 40) return false;
                // Mid grey #FF808080 gives a luma of about 0.502, so it counts as light.
                double luma = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0; // Elementární výpočet pro pozadí. Pokud je tmavší než polovina, pak to je tmavý.
                return luma < 0.5;
            }
            catch { return false; }
        }
    }
}
