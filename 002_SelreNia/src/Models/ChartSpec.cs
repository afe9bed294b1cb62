using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;

namespace SelreNia.Models
{
    // What to draw:
    //   Both   - axes, positions, labels and bars/lines
    //   Chrome - background + axes + positions + labels only
    //   Data   - bars/lines only
    public enum ChartLayer { Both, Chrome, Data }

    // Neutral chart description shared by the chart drawing code.
    public class ChartSpec
    {
        public double Width { get; set; }
        public double Height { get; set; }

        public List<List<double?>> Series { get; set; } = new();
        public List<string> SeriesNames { get; set; } = new();
        public List<string> SeriesColors { get; set; } = new();

        public string BackgroundColor { get; set; } = "#FFFFFFFF";
        public double LegendFontSize { get; set; } = 18;
        public bool ShowLegend { get; set; } = true;

        public ChartLayer Layer { get; set; } = ChartLayer.Both;
        /// <summary>
        /// Renders in key-fill mode: every colour becomes white keeping the
        /// chart colour's alpha.
        /// </summary>
        public bool KeyMode { get; set; }

        // In key mode every colour becomes pure white keeping its alpha, so
        // the output is a black & white matte rather than a colour picture.
        public string Shade(string hex)
        {
            if (!KeyMode) return hex;
            try
            {
                // A blank colour counts as opaque white, and unparseable text is returned
                // unchanged; "#80FF0000" becomes "#80FFFFFF".
                var c = Color.Parse(string.IsNullOrWhiteSpace(hex) ? "#FFFFFFFF" : hex);
                return $"#{c.A:X2}FFFFFF";
            }
            catch { return hex; }
        }

        public bool DrawsChrome { get => Layer != ChartLayer.Data; }
        public bool DrawsData { get => Layer != ChartLayer.Chrome; }

        // Number of positions along X: the length of the longest series.
        public int PointCount
        {
            // Series may differ in length; an empty Series gives 0 instead of Max throwing.
            get => Series.Count == 0 ? 0 : Series.Max(s => s.Count);
        }

        public bool HasData
        {
            // All-null or empty series count as no data.
            get => Series.Any(s => s.Any(v => v != null));
        }

        public static readonly string[] DefaultColors =
            { "#FFFF0000", "#FF0000FF", "#FF00A000", "#FFFF8C00", "#FF9400D3", "#FF00B7C3" };

        /// <summary>
        /// Missing or blank colours cycle through the palette by index, so series 7 gets
        /// DefaultColors[1]; Math.Abs keeps negative indexes in range.
        /// </summary>
        public string ColorOf(int serie) =>
            (serie < 0 || serie >= SeriesColors.Count || string.IsNullOrEmpty(SeriesColors[serie]))
            ? DefaultColors[Math.Abs(serie) % DefaultColors.Length]
            : SeriesColors[serie];

        /// <summary>
        /// The fallback name is 1-based: series 0 is "Column 1".
        /// </summary>
        public string NameOf(int serie) =>
            (serie < 0 || serie >= SeriesNames.Count || string.IsNullOrWhiteSpace(SeriesNames[serie]))
            ? $"Column {serie + 1}"
            : SeriesNames[serie];

        // One column of values as an ordered "1;2;;0;5" line.
        public static string SeriesToText(List<double?> values) =>
            string.Join(";", values.Select(v => v.HasValue
                ? v.Value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)
                : ""));

        // Inverse of SeriesToText.
        public static List<double?> SeriesFromText(string? text)
        {
            // Values written by SeriesToText are rounded to four decimals, so 1.23456 comes back
            // as 1.2346.
            var result = new List<double?>();
            if (string.IsNullOrEmpty(text)) return result;
            // Empty text gives an empty list; unparseable fields become null, so "1;;x" reads as
            // [1, null, null]. Invariant culture keeps "." as the decimal mark.
            foreach (var t in text.Split(';'))
                result.Add(double.TryParse(t,
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double d)
                    ? d : null);
            return result;
        }

        // Plain string form of the full Series.
        public static List<string> ToTextList(List<List<double?>> series) =>
            series.Select(SeriesToText).ToList();

        public static List<List<double?>> FromTextList(IEnumerable<string> lines) =>
            lines.Select(SeriesFromText).ToList();
    }
}
