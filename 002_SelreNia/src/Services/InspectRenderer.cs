/*
 * Writes a list of InspectTemplate objects as hand-built XML or JSON text. Both ToXml and ToJson
 * write each template's own fields and filter its elements through Included. They label each
 * element with TypeName and take its properties from Props, so both formats list the same modules
 * with the same keys in the same order. Props yields ordered name/value pairs chosen by element
 * type. XML text is encoded with WebUtility.HtmlEncode and JSON strings with JsonString.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using SelreNia.Models;

namespace SelreNia.Services;

/// <summary>
/// Renders inspected templates as a readable XML or JSON dump.
/// Rectangle, triangle and ellipse modules are left out.
/// </summary>
public static class InspectRenderer
{
    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator on any locale. At most two decimals
    /// and no trailing zeros, so 3.0 gives "3" and 1.5 gives "1.5".
    /// </summary>
    private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// HtmlEncode escapes &amp;, &lt;, &gt; and quotes, so the text fits both attribute values and
    /// element content; null becomes empty.
    /// </summary>
    private static string Xml(string s) => WebUtility.HtmlEncode(s ?? "");

    private static bool Included(VisualElement el)
        => el is not (RectangleElement or TriangleElement or EllipseElement);

    /// <summary>
    /// Any element type not listed is labelled "unknown".
    /// </summary>
    private static string TypeName(VisualElement e) => e switch
    {
        TickerElement => "ticker",
        ClockElement => "clock",
        TextBlockElement => "textblock",
        RectangleElement => "rectangle",
        TriangleElement => "triangle",
        EllipseElement => "ellipse",
        ImageElement => "image",
        ChartElement => "chart",
        _ => "unknown",
    };

    public static string ToXml(IReadOnlyList<InspectTemplate> list)
    {
        var sb = new StringBuilder(1024);
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<titler>\n");
        foreach (var t in list)
        {
            // Booleans are written as lowercase true/false rather than bool.ToString's True/False.
            sb.Append($"  <template name=\"{Xml(t.Name)}\" path=\"{Xml(t.FilePath)}\" " +
                      $"layer=\"{t.LayerId}\" source=\"{t.Source}\" visible=\"{(t.Visible ? "true" : "false")}\" animating=\"{(t.Animating ? "true" : "false")}\">\n");
            foreach (var el in t.Elements)
            {
                if (!Included(el))
                {
                    continue;
                }
                sb.Append($"    <module name=\"{Xml(el.Name)}\" type=\"{TypeName(el)}\">\n");
                foreach (var (k, v) in Props(el))
                {
                    // Each property key becomes the element name, as in <fontSize>24</fontSize>.
                    // The keys are the fixed identifiers yielded by Props.
                    sb.Append($"      <{k}>{Xml(v)}</{k}>\n");
                }
                sb.Append("    </module>\n");
            }
            sb.Append("  </template>\n");
        }
        sb.Append("</titler>\n");
        return sb.ToString();
    }

    /// <summary>
    /// A JSON string literal. Backslash is escaped first so the backslashes added for quotes and
    /// newlines are not doubled. Carriage returns are dropped, so CRLF ends up as \n, and any other
    /// character below 0x20 is written as a \uXXXX escape.
    /// </summary>
    internal static string JsonString(string? s)
    {
        var sb = new StringBuilder("\"");
        foreach (var ch in (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", ""))
        {
            if (ch < 0x20)
            {
                sb.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
            }
            else
            {
                sb.Append(ch);
            }
        }
        return sb.Append('"').ToString();
    }

    public static string ToJson(IReadOnlyList<InspectTemplate> list)
    {
        static string J(string? s) => JsonString(s);

        var sb = new StringBuilder(1024);
        sb.Append("{\n  \"templates\": [\n");
        for (int i = 0; i < list.Count; i++)
        {
            var t = list[i];
            sb.Append("    {\n");
            sb.Append($"      \"name\": {J(t.Name)},\n");
            sb.Append($"      \"path\": {J(t.FilePath)},\n");
            // Layer is written unquoted, as a bare JSON value, unlike the string fields around it.
            sb.Append($"      \"layer\": {t.LayerId},\n");
            sb.Append($"      \"source\": {J(t.Source)},\n");
            sb.Append($"      \"visible\": {(t.Visible ? "true" : "false")},\n");
            sb.Append($"      \"animating\": {(t.Animating ? "true" : "false")},\n");
            sb.Append("      \"modules\": [\n");
            // Materialized first so the comma logic compares against the count of modules actually
            // written.
            var mods = t.Elements.Where(Included).ToList();
            for (int k = 0; k < mods.Count; k++)
            {
                var el = mods[k];
                sb.Append("        { ");
                sb.Append($"\"name\": {J(el.Name)}, \"type\": {J(TypeName(el))}");
                foreach (var (key, val) in Props(el))
                {
                    // Every property value is quoted, so numbers and flags come out as JSON
                    // strings, e.g. "fontSize": "24".
                    sb.Append($", \"{key}\": {J(val)}");
                }
                sb.Append(" }");
                // A comma goes only between items; the last module gets none, so the array stays
                // valid JSON.
                sb.Append(k < mods.Count - 1 ? ",\n" : "\n");
            }
            sb.Append("      ]\n");
            sb.Append(i < list.Count - 1 ? "    },\n" : "    }\n");
        }
        sb.Append("  ]\n}\n");
        return sb.ToString();
    }

    /// <summary>
    /// Type-specific properties for a module (position and size come first).
    /// </summary>
    private static IEnumerable<(string, string)> Props(VisualElement el)
    {
        // X 10, Y 20.5, Width 1920 and Height 1080 give position "10,20.5" and size "1920x1080".
        yield return ("position", F(el.X) + "," + F(el.Y));
        yield return ("size", F(el.Width) + "x" + F(el.Height));
        // Visibility is emitted only when false, so visible elements carry no visible key.
        if (!el.IsVisible)
        {
            yield return ("visible", "false");
        }
        switch (el)
        {
            case TickerElement t:
                yield return ("text", t.Text ?? "");
                yield return ("textSource", t.TextSource);
                if (!string.IsNullOrEmpty(t.FilePath))
                {
                    yield return ("filePath", t.FilePath);
                }
                yield return ("scrollSpeed", F(t.ScrollSpeed));
                yield return ("fontSize", F(t.FontSize));
                yield return ("fontFamily", t.FontFamily);
                if (t.Fill != null)
                {
                    yield return ("fill", t.Fill.Color);
                }
                break;
            case ClockElement c:
                yield return ("clockType", c.ClockType);
                yield return ("runState", c.ClockRunState);
                // ClockTextFormatter computes the display text when Props runs, so it shows the
                // clock at the moment of the dump.
                yield return ("display", ClockTextFormatter.FormatClockElementLive(c));
                yield return ("autoStart", c.AutoStart ? "true" : "false");
                yield return ("keepRunning", c.KeepRunningOffAir ? "true" : "false");
                // Two-digit fields: 1 h, 5 min, 0 s gives "01:05:00".
                yield return ("countdown", $"{c.CountdownHours:00}:{c.CountdownMinutes:00}:{c.CountdownSeconds:00}");
                if (!string.IsNullOrEmpty(c.TargetDateTime))
                {
                    yield return ("targetDateTime", c.TargetDateTime);
                }
                yield return ("fontSize", F(c.FontSize));
                if (c.Fill != null)
                {
                    yield return ("fill", c.Fill.Color);
                }
                break;
            case TextBlockElement tb:
                yield return ("text", tb.Text ?? "");
                yield return ("fontSize", F(tb.FontSize));
                yield return ("fontFamily", tb.FontFamily);
                yield return ("textAlign", tb.TextAlign);
                yield return ("verticalAlign", tb.VerticalAlign);
                if (tb.Fill != null)
                {
                    yield return ("fill", tb.Fill.Color);
                }
                break;
            case RectangleElement r:
                if (r.Fill != null)
                {
                    yield return ("fill", r.Fill.Color);
                }
                // Stroke is reported only when it has a colour and a positive thickness.
                if (r.StrokeThickness > 0 && r.Stroke != null)
                {
                    yield return ("stroke", r.Stroke.Color);
                }
                break;
            case TriangleElement tr:
                if (tr.Fill != null)
                {
                    yield return ("fill", tr.Fill.Color);
                }
                if (tr.StrokeThickness > 0 && tr.Stroke != null)
                {
                    yield return ("stroke", tr.Stroke.Color);
                }
                break;
            case EllipseElement e:
                if (e.Fill != null)
                {
                    yield return ("fill", e.Fill.Color);
                }
                if (e.StrokeThickness > 0 && e.Stroke != null)
                {
                    yield return ("stroke", e.Stroke.Color);
                }
                break;
            case ImageElement i:
                if (!string.IsNullOrEmpty(i.ImagePath))
                {
                    yield return ("imagePath", i.ImagePath);
                }
                yield return ("imageAlign", i.ImageAlign);
                break;
            case ChartElement ch:
                if (!string.IsNullOrEmpty(ch.Source.Location))
                {
                    yield return ("source", ch.Source.Location);
                }
                yield return ("sourceKind", ch.Source.Kind);
                yield return ("series", ch.Series.Count.ToString(CultureInfo.InvariantCulture));
                // Points is the length of the longest series, so series of 3 and 7 points give
                // "7". The count check is needed because Max throws on an empty sequence, so no
                // series gives "0".
                yield return ("points", (ch.Series.Count == 0 ? 0 : ch.Series.Max(s => s.Count)).ToString(CultureInfo.InvariantCulture));
                // Names are joined with a comma and a space; an empty collection gives an empty
                // string.
                yield return ("seriesNames", string.Join(", ", ch.SeriesNames));
                yield return ("autoRefresh", ch.Source.IsAutoRefreshActive ? "true" : "false");
                break;
        }
    }
}
