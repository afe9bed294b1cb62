/*
 * Turns a composition's JSON text into model objects: the canvas size, a flat list of drawable
 * elements, and a separate list of data tables. Each parse method builds its own JsonDocument,
 * walks "groups" and then each group's "elements", and sends each element to a parser chosen by
 * its "type" string. The per-type parsers read properties through the shared helpers Str, Dbl,
 * Int, Size and Pos, so an absent or unreadable property becomes a default value rather than an
 * error. Brushes, gradient stops, rotation and shadow are read by helpers that several element
 * parsers share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Globalization;
using SelreNia.Models;

namespace SelreNia.Services;

public static class CompositionParser
{
    /// <summary>
    /// Binds a raw JSON fragment to ModuleAnimation through the source-generated AppJsonContext
    /// metadata, not through reflection. A JSON null literal yields null.
    /// </summary>
    private static ModuleAnimation? DeserAnim(string raw)
        => JsonSerializer.Deserialize<ModuleAnimation>(raw, AppJsonContext.Default.ModuleAnimation);

    /// <summary>
    /// Only the canvas dimensions are read. GetProperty and GetInt32 throw if "canvas", "width" or
    /// "height" is missing or is not an integer, so this method gives no defaults, unlike the
    /// element parsers.
    /// </summary>
    public static CompositionModel Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var canvas = root.GetProperty("canvas");
        return new CompositionModel
        {
            Width = canvas.GetProperty("width").GetInt32(),
            Height = canvas.GetProperty("height").GetInt32()
        };
    }

    /// <param name="composeDir">Composition folder, used to resolve image element paths.</param>
    public static List<VisualElement> ParseVisualElements(string json, string? composeDir = null)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var elements = new List<VisualElement>();

        // A composition with no "groups" property returns an empty list.
        if (root.TryGetProperty("groups", out var groups))
        {
            foreach (var group in groups.EnumerateArray())
            {
                // A group is shown unless it has an explicit "visible" value of false. Hidden
                // groups are skipped completely, together with all their elements. GetBoolean
                // throws if that value is not a JSON boolean.
                var visible = true;
                if (group.TryGetProperty("visible", out var vEl))
                    visible = vEl.GetBoolean();

                if (!visible) continue;

                var groupName = Str(group, "name", "");
                // Group animations are read once per group. They serve two purposes: they are the
                // fallback for any element with no animation of its own, and they are copied whole
                // into the GroupAnimation fields below.
                ModuleAnimation? groupAnimIn = null, groupAnimOut = null;
                if (group.TryGetProperty("AnimationIn", out var gaiEl)) groupAnimIn = DeserAnim(gaiEl.GetRawText());
                if (group.TryGetProperty("AnimationOut", out var gaoEl)) groupAnimOut = DeserAnim(gaoEl.GetRawText());
                // A group counts as animated if either direction has a type other than "None". For
                // example, In = "Fade" with Out = "None" is enough to mark every element in the
                // group.
                var hasGroupAnim = (groupAnimIn != null && groupAnimIn.Type != "None") || (groupAnimOut != null && groupAnimOut.Type != "None");

                if (!group.TryGetProperty("elements", out var els)) continue;

                foreach (var el in els.EnumerateArray())
                {
                    // Any type not matched below, including "table", produces no element here.
                    // Tables are collected separately by ParseTables.
                    var type = Str(el, "type", "");

                    VisualElement? parsed = null;

                    if (type == "rectangle")
                        parsed = ParseRectangle(el);
                    else if (type == "textblock")
                        parsed = ParseTextBlock(el);
                    else if (type == "ticker")
                        parsed = ParseTicker(el);
                    else if (type == "clock")
                        parsed = ParseClock(el);
                    else if (type == "triangle")
                        parsed = ParseTriangle(el);
                    else if (type == "ellipse")
                        parsed = ParseEllipse(el);
                    else if (type == "image")
                        parsed = ParseImage(el, composeDir);
                    else if (type == "chart")
                        parsed = ParseChart(el);

                    if (parsed != null)
                    {
                        // Each element keeps its group name so that later code can address the
                        // elements of a group together.
                        parsed.GroupName = groupName;

                        // element-level animations
                        if (el.TryGetProperty("AnimationIn", out var aiEl))
                            parsed.AnimationIn = DeserAnim(aiEl.GetRawText());
                        else if (groupAnimIn != null) parsed.AnimationIn = groupAnimIn;

                        // An element's own animation always wins over the group one, and each
                        // direction is decided on its own. An element that defines only
                        // AnimationIn still takes the group's AnimationOut.
                        if (el.TryGetProperty("AnimationOut", out var aoEl))
                            parsed.AnimationOut = DeserAnim(aoEl.GetRawText());
                        else if (groupAnimOut != null) parsed.AnimationOut = groupAnimOut;

                        // These fields are set even when the element has its own animations, so
                        // the group-level animation is still available alongside the element-level
                        // one.
                        if (hasGroupAnim)
                        {
                            parsed.UseGroupAnimation = true;
                            parsed.GroupAnimationIn = groupAnimIn;
                            parsed.GroupAnimationOut = groupAnimOut;
                        }

                        // a chart with data animation gets a separate data layer,
                        // inserted just below the chart, which then draws only its chrome
                        if (parsed is ChartElement ch && ch.DataAnimType != "None")
                        {
                            // The data layer is added to the list before the chart itself. After
                            // this, the list holds two entries for a single chart element in the
                            // JSON.
                            elements.Add(ch.CreateDataLayer());
                            ch.Layer = ChartLayer.Chrome;
                        }

                        elements.Add(parsed);
                    }
                }
            }
        }

        // Order in the returned list follows group order first and then element order within each
        // group, with hidden groups and unknown types left out.
        return elements;
    }

    /// <summary>Parses the data tables in a composition (order follows element order).</summary>
    public static List<TableInfo> ParseTables(string json)
    {
        // Unlike ParseVisualElements, this method does not check the group "visible" flag, so
        // tables in hidden groups are included.
        var list = new List<TableInfo>();
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("groups", out var groups)) return list;
        foreach (var group in groups.EnumerateArray())
        {
            if (!group.TryGetProperty("elements", out var els)) continue;
            foreach (var el in els.EnumerateArray())
                if (Str(el, "type", "") == "table")
                    list.Add(ParseTable(el));
        }
        return list;
    }

    /// <summary>
    /// Table settings are stored as strings in the JSON, so the helpers parse them. Each flag
    /// follows one of two rules. A flag that defaults to true stays true unless it is exactly
    /// "False", and a flag that defaults to false becomes true only when it is exactly "True". So
    /// "false" in lower case leaves HeaderRow true and AutoOrder false.
    /// </summary>
    private static TableInfo ParseTable(JsonElement el)
    {
        var t = new TableInfo
        {
            Name = Str(el, "name", ""),
            X = Pos(el, "x"), Y = Pos(el, "y"),
            Width = Size(el, "width"), Height = Size(el, "height"),
            Rows = Int(el, "TableRows", 0),
            Columns = Int(el, "TableColumns", 0),
            ColumnSpacing = Dbl(el, "TableColumnSpacing", 0),
            RowSpacing = Dbl(el, "TableRowSpacing", 0),
            FontSize = Int(el, "TableFontSize", 24),
            GridColor = Str(el, "TableGridColor", "#FFFFFFFF"),
            BackgroundColor = Str(el, "TableBackgroundColor", "#FF0048D8"),
            HeaderRow = Str(el, "TableHeaderRow", "True") != "False",
            AutoOrder = Str(el, "TableAutoOrder", "False") == "True",
            ReloadRows = Str(el, "TableReloadRows", "True") != "False",
            AutoAnimTarget = Str(el, "TableAutoAnimTarget", "None"),
            AutoAnimType = Str(el, "TableAutoAnimType", "None"),
            AutoAnimDuration = Dbl(el, "TableAutoAnimDuration", 400),
            AutoAnimDelay = Dbl(el, "TableAutoAnimDelay", 30)
        };
        // Entries that do not parse are dropped, which moves later widths to earlier columns. For
        // example, "100;x;50" gives [100, 50].
        foreach (var w in Str(el, "TableColumnWidths", "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            if (double.TryParse(w, NumberStyles.Any, CultureInfo.InvariantCulture, out var dv)) t.ColumnWidths.Add(dv);
        // Empty entries are kept here, unlike for the widths, so positions stay aligned with row
        // and column indices. "#F00;;#0F0" gives three entries with an empty middle one, and an
        // absent property gives a single empty string.
        t.RowColors.AddRange(Str(el, "TableRowColors", "").Split(';', StringSplitOptions.None));
        t.ColumnColors.AddRange(Str(el, "TableColumnColors", "").Split(';', StringSplitOptions.None));
        // The data source takes its header flag from the table's HeaderRow, so one setting
        // controls both the display and how the first row is read.
        t.Source = new DataSourceConfig
        {
            Kind = Str(el, "TableSourceKind", "Xlsx"),
            Location = Str(el, "TableSourceLocation", ""),
            FirstRowIsHeader = t.HeaderRow,
            AutoRefresh = Str(el, "TableAutoRefresh", "False") == "True",
            RefreshSeconds = Dbl(el, "TableRefreshSeconds", 60),
            RefreshOnlyOnChange = Str(el, "TableRefreshOnlyOnChange", "True") != "False",
            RefreshPaused = Str(el, "TableRefreshPaused", "False") == "True"
        };
        return t;
    }

    /// <summary>
    /// The source defaults here differ from ParseTable's: the refresh interval defaults to 2
    /// seconds instead of 60. The header flag is read into a local variable because ChartElement
    /// has no HeaderRow of its own and the value is needed only for the source.
    /// </summary>
    private static ChartElement ParseChart(JsonElement el)
    {
        var c = new ChartElement
        {
            Name = Str(el, "name", ""),
            Width = Size(el, "width"),
            Height = Size(el, "height"),
            X = Pos(el, "x"),
            Y = Pos(el, "y"),
            IsVisible = Str(el, "Visible", "True") != "False",
            BackgroundColor = Str(el, "ChartBackgroundColor", "#FFFFFFFF"),
            LegendFontSize = Dbl(el, "ChartLegendFontSize", 18),
            DataAnimType = Str(el, "ChartDataAnimType", "None"),
            DataAnimDuration = Dbl(el, "ChartDataAnimDuration", 500)
        };
        var header = Str(el, "ChartHeaderRow", "True") != "False";

        // Series names, colours and data are stored as '|'-separated strings. Entries are matched
        // by index, so the three lists are expected to line up.
        c.SeriesNames = SplitList(Str(el, "ChartSeriesNames", ""));
        c.SeriesColors = SplitList(Str(el, "ChartSeriesColors", ""));
        c.Series = ChartSpec.FromTextList(SplitList(Str(el, "ChartSeriesData", "")));
        c.Source = new DataSourceConfig
        {
            Kind = Str(el, "ChartSourceKind", "Xlsx"),
            Location = Str(el, "ChartSourceLocation", ""),
            FirstRowIsHeader = header,
            AutoRefresh = Str(el, "ChartAutoRefresh", "False") == "True",
            RefreshSeconds = Dbl(el, "ChartRefreshSeconds", 2),
            RefreshOnlyOnChange = Str(el, "ChartRefreshOnlyOnChange", "True") != "False",
            RefreshPaused = Str(el, "ChartRefreshPaused", "False") == "True"
        };
        ParseRotationAndShadow(c, el);
        return c;
    }

    /// <summary>
    /// An empty or absent string gives an empty list rather than a list holding one empty entry.
    /// Empty parts between separators are kept, for example "a||b" gives three entries.
    /// </summary>
    private static List<string> SplitList(string s)
        => string.IsNullOrEmpty(s) ? new List<string>() : new List<string>(s.Split('|'));

    /// <summary>
    /// The value is read with GetString, so the property is expected to be a JSON string. The
    /// fallback is def when the property is absent or its text does not parse as an integer.
    /// </summary>
    private static int Int(JsonElement el, string prop, int def)
    {
        if (el.TryGetProperty(prop, out var v) && int.TryParse(v.GetString(), out var n)) return n;
        return def;
    }

    /// <summary>
    /// This is the same string-based lookup as Int, but it parses with the invariant culture, so
    /// "0.5" reads the same on every machine locale.
    /// </summary>
    private static double Dbl(JsonElement el, string prop, double def)
    {
        if (el.TryGetProperty(prop, out var v) && double.TryParse(v.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var n)) return n;
        return def;
    }

    /// <summary>
    /// Shared geometry comes from the nested "size" and "position" objects, while styling comes
    /// from flat, dotted property names such as "Rectangle.Fill". Absent optional properties leave
    /// the element's own defaults in place.
    /// </summary>
    private static RectangleElement ParseRectangle(JsonElement el)
    {
        var r = new RectangleElement
        {
            Name = Str(el, "name", ""),
            Width = Size(el, "width"),
            Height = Size(el, "height"),
            X = Pos(el, "x"),
            Y = Pos(el, "y"),
            IsVisible = Str(el, "Visible", "True") != "False",
        };

        if (el.TryGetProperty("Rectangle.Fill", out var fillEl))
            r.Fill = ParseBrush(fillEl);

        if (el.TryGetProperty("Rectangle.Stroke", out var strokeEl))
            r.Stroke = ParseBrush(strokeEl);

        if (el.TryGetProperty("StrokeThickness", out var stEl) && double.TryParse(stEl.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var st))
            r.StrokeThickness = st;

        // The uniform radius is applied first and fills all four corners. The per-corner values
        // read afterwards then override single corners. For example, CornerRadius "8" with
        // CornerRadiusTopLeft "0" gives a top-left of 0 and 8 for the other three. Reversing these
        // two steps would let the uniform value erase the per-corner ones.
        if (el.TryGetProperty("CornerRadius", out var crEl) && double.TryParse(crEl.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var cr))
        {
            r.CornerRadius = cr;
            r.CornerRadiusTopLeft = cr;
            r.CornerRadiusTopRight = cr;
            r.CornerRadiusBottomLeft = cr;
            r.CornerRadiusBottomRight = cr;
        }

        if (el.TryGetProperty("CornerRadiusTopLeft", out var crtlEl) && double.TryParse(crtlEl.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var crtl))
            r.CornerRadiusTopLeft = crtl;
        if (el.TryGetProperty("CornerRadiusTopRight", out var crtrEl) && double.TryParse(crtrEl.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var crtr))
            r.CornerRadiusTopRight = crtr;
        if (el.TryGetProperty("CornerRadiusBottomLeft", out var crblEl) && double.TryParse(crblEl.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var crbl))
            r.CornerRadiusBottomLeft = crbl;
        if (el.TryGetProperty("CornerRadiusBottomRight", out var crbrEl) && double.TryParse(crbrEl.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var crbr))
            r.CornerRadiusBottomRight = crbr;

        if (el.TryGetProperty("SkewX", out var skewXEl) && double.TryParse(skewXEl.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var skewX))
            r.SkewX = skewX;
        if (el.TryGetProperty("SkewY", out var skewYEl) && double.TryParse(skewYEl.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var skewY))
            r.SkewY = skewY;

        ParseRotationAndShadow(r, el);

        return r;
    }

    /// <summary>
    /// Used by every element parser, directly or through ParseTextBlock. Each property is optional
    /// and is assigned only when its value is present and parses, so the element's existing values
    /// survive otherwise.
    /// </summary>
    private static void ParseRotationAndShadow(VisualElement v, JsonElement el)
    {
        if (el.TryGetProperty("Rotation", out var rotEl) && double.TryParse(rotEl.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var rot))
            v.Rotation = rot;
        if (el.TryGetProperty("ShadowBlurRadius", out var sbEl) && double.TryParse(sbEl.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var sb))
            v.ShadowBlurRadius = sb;
        if (el.TryGetProperty("ShadowOffsetX", out var sxEl) && double.TryParse(sxEl.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var sx))
            v.ShadowOffsetX = sx;
        if (el.TryGetProperty("ShadowOffsetY", out var syEl) && double.TryParse(syEl.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var sy))
            v.ShadowOffsetY = sy;
    }

    /// <summary>
    /// Same layout as rectangles but without corner radii, using the "Triangle." prefix for the
    /// brush keys.
    /// </summary>
    private static TriangleElement ParseTriangle(JsonElement el)
    {
        var t = new TriangleElement
        {
            Name = Str(el, "name", ""),
            Width = Size(el, "width"),
            Height = Size(el, "height"),
            X = Pos(el, "x"),
            Y = Pos(el, "y"),
            IsVisible = Str(el, "Visible", "True") != "False",
        };

        if (el.TryGetProperty("Triangle.Fill", out var fillEl))
            t.Fill = ParseBrush(fillEl);

        if (el.TryGetProperty("Triangle.Stroke", out var strokeEl))
            t.Stroke = ParseBrush(strokeEl);

        if (el.TryGetProperty("StrokeThickness", out var stEl) && double.TryParse(stEl.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var st))
            t.StrokeThickness = st;

        if (el.TryGetProperty("SkewX", out var skewXEl) && double.TryParse(skewXEl.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var skewX))
            t.SkewX = skewX;
        if (el.TryGetProperty("SkewY", out var skewYEl) && double.TryParse(skewYEl.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var skewY))
            t.SkewY = skewY;

        ParseRotationAndShadow(t, el);

        return t;
    }

    /// <summary>
    /// An ellipse has fill, stroke and thickness but no skew.
    /// </summary>
    private static EllipseElement ParseEllipse(JsonElement el)
    {
        var e = new EllipseElement
        {
            Name = Str(el, "name", ""),
            Width = Size(el, "width"),
            Height = Size(el, "height"),
            X = Pos(el, "x"),
            Y = Pos(el, "y"),
            IsVisible = Str(el, "Visible", "True") != "False",
        };

        if (el.TryGetProperty("Ellipse.Fill", out var fillEl))
            e.Fill = ParseBrush(fillEl);

        if (el.TryGetProperty("Ellipse.Stroke", out var strokeEl))
            e.Stroke = ParseBrush(strokeEl);

        if (el.TryGetProperty("StrokeThickness", out var stEl) && double.TryParse(stEl.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var st))
            e.StrokeThickness = st;

        ParseRotationAndShadow(e, el);

        return e;
    }

    /// <summary>
    /// The bitmap is loaded while parsing, with the path resolved against composeDir. Parsing a
    /// composition that has images therefore touches the file system.
    /// </summary>
    private static ImageElement ParseImage(JsonElement el, string? composeDir = null)
    {
        var img = new ImageElement
        {
            Name = Str(el, "name", ""),
            Width = Size(el, "width"),
            Height = Size(el, "height"),
            X = Pos(el, "x"),
            Y = Pos(el, "y"),
            IsVisible = Str(el, "Visible", "True") != "False",
            ImagePath = Str(el, "ImagePath", ""),
            ImageAlign = Str(el, "ImageAlign", "TopLeft"),
        };
        img.ImageBitmap = TemplatePackage.LoadImage(composeDir, img.ImagePath);

        if (el.TryGetProperty("Image.Stroke", out var strokeEl))
            img.Stroke = ParseBrush(strokeEl);

        if (el.TryGetProperty("StrokeThickness", out var stEl) && double.TryParse(stEl.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var st))
            img.StrokeThickness = st;

        ParseRotationAndShadow(img, el);

        return img;
    }


    /// <summary>
    /// Every scalar is read as a string and then converted, so a numeric property works whether the
    /// JSON holds 48 or "48": Str returns the raw text of a number, and Dbl(string) parses it.
    /// </summary>
    private static TextBlockElement ParseTextBlock(JsonElement el)
    {
        var tb = new TextBlockElement
        {
            Name = Str(el, "name", ""),
            Width = Size(el, "width"),
            Height = Size(el, "height"),
            X = Pos(el, "x"),
            Y = Pos(el, "y"),
            IsVisible = Str(el, "Visible", "True") != "False",

            Text = Str(el, "Text", "Text"),
            FontSize = Dbl(Str(el, "FontSize", "48")),
            FontFamily = Str(el, "FontFamily", "Arial"),
            FontWeight = Str(el, "FontWeight", "Normal"),
            FontStyle = Str(el, "FontStyle", "Normal"),
            FontStretch = Str(el, "FontStretch", "Normal"),
            TextAlign = Str(el, "TextAlign", "Center"),
            VerticalAlign = Str(el, "VerticalAlign", "Center"),
            TextWordWrapping = Str(el, "TextWordWrapping", "Wrap"),
            AutoSize = Str(el, "AutoSize", "None"),
            TextTransform = Str(el, "TextTransform", "None"),

            TextBoxAutoSize = Str(el, "TextBoxAutoSize", "None"),
            TextBoxAnchor = Str(el, "TextBoxAnchor", "Left"),
            TextBoxPaddingTop = Dbl(Str(el, "TextBoxPaddingTop", "10")),
            TextBoxPaddingRight = Dbl(Str(el, "TextBoxPaddingRight", "30")),
            TextBoxPaddingBottom = Dbl(Str(el, "TextBoxPaddingBottom", "10")),
            TextBoxPaddingLeft = Dbl(Str(el, "TextBoxPaddingLeft", "30")),
            TextBoxCornerRadius = Dbl(Str(el, "TextBoxCornerRadius", "0")),
            TextBoxStrokeThickness = Dbl(Str(el, "TextBoxStrokeThickness", "0")),
        };

        // Text without a "TextBlock.Fill" property gets opaque white. If the property is present
        // but has no "Brush" inside it, ParseBrush returns null and Fill ends up null.
        if (el.TryGetProperty("TextBlock.Fill", out var fillEl))
            tb.Fill = ParseBrush(fillEl);
        else
            tb.Fill = new BrushInfo { Color = "#FFFFFFFF" };

        if (el.TryGetProperty("TextBoxBackground", out var tbbEl))
            tb.TextBoxBackground = ParseBrush(tbbEl);

        if (el.TryGetProperty("TextBoxStroke", out var tbsEl))
            tb.TextBoxStroke = ParseBrush(tbsEl);

        ParseRotationAndShadow(tb, el);

        return tb;
    }

    /// <summary>
    /// Reuses the text-block parser for all shared properties and then copies them field by field
    /// into a new TickerElement. Any property added to TextBlockElement must also be copied here,
    /// or tickers will silently drop it.
    /// </summary>
    private static TickerElement ParseTicker(JsonElement el)
    {
        var baseTb = ParseTextBlock(el);
        // ParseTextBlock has already replaced an absent "Text" with "Text". Checking the raw JSON
        // again tells that default apart from a real value, so only a missing property gets the
        // built-in ticker text.
        var ticker = new TickerElement
        {
            Name = baseTb.Name,
            Width = baseTb.Width,
            Height = baseTb.Height,
            X = baseTb.X,
            Y = baseTb.Y,
            IsVisible = baseTb.IsVisible,

            Text = el.TryGetProperty("Text", out _) ? baseTb.Text : "VU Titler - Professional Title & SlideShow Overlay System - www.titler-vendor.example",
            FontSize = baseTb.FontSize,
            FontFamily = baseTb.FontFamily,
            FontWeight = baseTb.FontWeight,
            FontStyle = baseTb.FontStyle,
            FontStretch = baseTb.FontStretch,
            TextAlign = baseTb.TextAlign,
            VerticalAlign = baseTb.VerticalAlign,
            TextWordWrapping = baseTb.TextWordWrapping,
            AutoSize = baseTb.AutoSize,
            TextTransform = baseTb.TextTransform,

            TextBoxAutoSize = baseTb.TextBoxAutoSize,
            TextBoxAnchor = baseTb.TextBoxAnchor,
            TextBoxPaddingTop = baseTb.TextBoxPaddingTop,
            TextBoxPaddingRight = baseTb.TextBoxPaddingRight,
            TextBoxPaddingBottom = baseTb.TextBoxPaddingBottom,
            TextBoxPaddingLeft = baseTb.TextBoxPaddingLeft,
            TextBoxCornerRadius = baseTb.TextBoxCornerRadius,
            TextBoxStrokeThickness = baseTb.TextBoxStrokeThickness,

            Fill = baseTb.Fill,
            TextBoxBackground = baseTb.TextBoxBackground,
            TextBoxStroke = baseTb.TextBoxStroke,
            Rotation = baseTb.Rotation,
            ShadowBlurRadius = baseTb.ShadowBlurRadius,
            ShadowOffsetX = baseTb.ShadowOffsetX,
            ShadowOffsetY = baseTb.ShadowOffsetY,

            ScrollSpeed = Dbl(Str(el, "ScrollSpeed", "100")),
            TextSource = Str(el, "TextSource", "Inline"),
            FilePath = Str(el, "FilePath", ""),
            GapSize = Dbl(Str(el, "GapSize", "50")),
        };

        // Set after copying, so a ticker always gets "NoWrap" whatever TextWordWrapping the JSON
        // holds.
        ticker.TextWordWrapping = "NoWrap";

        return ticker;
    }

    /// <summary>
    /// Built the same way as the ticker: the text-block fields are copied one by one, followed by
    /// the clock-specific settings.
    /// </summary>
    private static ClockElement ParseClock(JsonElement el)
    {
        var baseTb = ParseTextBlock(el);
        // The countdown parts go through Dbl and are then cast, so fractions are truncated: "1.9"
        // gives 1. AutoStart and KeepRunningOffAir are false only when absent or exactly "False",
        // so any other text, such as "yes", turns them on.
        return new ClockElement
        {
            Name = baseTb.Name,
            Width = baseTb.Width,
            Height = baseTb.Height,
            X = baseTb.X,
            Y = baseTb.Y,
            IsVisible = baseTb.IsVisible,

            Text = baseTb.Text,
            FontSize = baseTb.FontSize,
            FontFamily = baseTb.FontFamily,
            FontWeight = baseTb.FontWeight,
            FontStyle = baseTb.FontStyle,
            FontStretch = baseTb.FontStretch,
            TextAlign = baseTb.TextAlign,
            VerticalAlign = baseTb.VerticalAlign,
            TextWordWrapping = baseTb.TextWordWrapping,
            AutoSize = baseTb.AutoSize,
            TextTransform = baseTb.TextTransform,

            TextBoxAutoSize = baseTb.TextBoxAutoSize,
            TextBoxAnchor = baseTb.TextBoxAnchor,
            TextBoxPaddingTop = baseTb.TextBoxPaddingTop,
            TextBoxPaddingRight = baseTb.TextBoxPaddingRight,
            TextBoxPaddingBottom = baseTb.TextBoxPaddingBottom,
            TextBoxPaddingLeft = baseTb.TextBoxPaddingLeft,
            TextBoxCornerRadius = baseTb.TextBoxCornerRadius,
            TextBoxStrokeThickness = baseTb.TextBoxStrokeThickness,

            Fill = baseTb.Fill,
            TextBoxBackground = baseTb.TextBoxBackground,
            TextBoxStroke = baseTb.TextBoxStroke,
            Rotation = baseTb.Rotation,
            ShadowBlurRadius = baseTb.ShadowBlurRadius,
            ShadowOffsetX = baseTb.ShadowOffsetX,
            ShadowOffsetY = baseTb.ShadowOffsetY,

            ClockType = Str(el, "ClockType", "Clock"),
            CountdownHours = (int)Dbl(Str(el, "CountdownHours", "0")),
            CountdownMinutes = (int)Dbl(Str(el, "CountdownMinutes", "0")),
            CountdownSeconds = (int)Dbl(Str(el, "CountdownSeconds", "0")),
            TargetDateTime = Str(el, "TargetDateTime", ""),
            ClockFormat = Str(el, "ClockFormat", "24h"),
            ShowHours = Str(el, "ShowHours", "True") != "False",
            ZeroPadHours = Str(el, "ZeroPadHours", "True") != "False",
            AutoStart = Str(el, "AutoStart", "False") != "False",
            KeepRunningOffAir = Str(el, "KeepRunningOffAir", "False") != "False",
        };
    }

    /// <summary>
    /// The container is expected to hold a "Brush" object. If it does not, the result is null,
    /// which differs from a brush built with defaults. Any Type other than the two gradient names
    /// gives a solid brush with just a colour.
    /// </summary>
    private static BrushInfo? ParseBrush(JsonElement brushContainer)
    {
        if (!brushContainer.TryGetProperty("Brush", out var brush))
            return null;

        var color = Str(brush, "Color", "#FFFFFFFF");
        var bi = new BrushInfo { Color = color };

        var type = Str(brush, "Type", "");

        if (type == "LinearGradient")
        {
            bi.IsLinearGradient = true;
            // Points are stored as "x,y". The text is split on the comma before parsing, so the
            // comma is never read as part of a number. "0.2,0.8" gives X = 0.2 and Y = 0.8. A
            // value with fewer than two parts leaves the BrushInfo defaults in place.
            var start = Str(brush, "StartPoint", "0,0").Split(',');
            var end = Str(brush, "EndPoint", "0,0").Split(',');
            if (start.Length >= 2)
            {
                bi.StartPointX = Dbl(start[0]);
                bi.StartPointY = Dbl(start[1]);
            }
            if (end.Length >= 2)
            {
                bi.EndPointX = Dbl(end[0]);
                bi.EndPointY = Dbl(end[1]);
            }
            ParseGradientStops(brush, bi);
        }
        else if (type == "RadialGradient")
        {
            bi.IsRadialGradient = true;
            // Radial brushes default to a centred layout: centre, radii and focus points all
            // default to 0.5 in relative units.
            var center = Str(brush, "Center", "0.5,0.5").Split(',');
            if (center.Length >= 2)
            {
                bi.CenterX = Dbl(center[0]);
                bi.CenterY = Dbl(center[1]);
            }
            bi.RadiusX = Dbl(Str(brush, "RadiusX", "0.5"));
            bi.RadiusY = Dbl(Str(brush, "RadiusY", "0.5"));
            var start = Str(brush, "StartPoint", "0.5,0.5").Split(',');
            var end = Str(brush, "EndPoint", "0.5,0.5").Split(',');
            if (start.Length >= 2) { bi.StartPointX = Dbl(start[0]); bi.StartPointY = Dbl(start[1]); }
            if (end.Length >= 2) { bi.EndPointX = Dbl(end[0]); bi.EndPointY = Dbl(end[1]); }
            ParseGradientStops(brush, bi);
        }

        return bi;
    }

    /// <summary>
    /// Accepts two stop layouts: a nested "Brush.Stops" object holding a "GradientStop" array,
    /// which is checked first, or a flat "Stops" array. If neither is present, the brush keeps
    /// whatever stops it already has.
    /// </summary>
    private static void ParseGradientStops(JsonElement brush, BrushInfo bi)
    {
        JsonElement stopsElement = default;
        bool found = false;

        if (brush.TryGetProperty("Brush.Stops", out var brushStopsEl) &&
            brushStopsEl.TryGetProperty("GradientStop", out var gradientStopsEl) &&
            gradientStopsEl.ValueKind == JsonValueKind.Array)
        {
            stopsElement = gradientStopsEl;
            found = true;
        }
        else if (brush.TryGetProperty("Stops", out var stopsEl) &&
                 stopsEl.ValueKind == JsonValueKind.Array)
        {
            stopsElement = stopsEl;
            found = true;
        }

        if (!found) return;
        foreach (var stop in stopsElement.EnumerateArray())
        {
            bi.Stops.Add(new GradientStopInfo
            {
                Color = Str(stop, "Color", "#FFFFFFFF"),
                Position = Dbl(Str(stop, "Position", "0"))
            });
        }

        // Stops are sorted by position so that renderers receive them in ascending order whatever
        // order the file uses. List.Sort is not stable, so stops that share a position may swap
        // places.
        bi.Stops.Sort((a, b) => a.Position.CompareTo(b.Position));
    }

    /// <summary>
    /// Only strings and numbers are read. For a number the raw JSON text is returned, so 0.5
    /// becomes "0.5". Any other kind, such as a boolean or an object, falls back to def. So a JSON
    /// true for "Visible" reads as the default "True", not as the literal.
    /// </summary>
    private static string Str(JsonElement el, string prop, string def)
    {
        if (el.TryGetProperty(prop, out var val))
        {
            if (val.ValueKind == JsonValueKind.String) return val.GetString() ?? def;
            if (val.ValueKind == JsonValueKind.Number)
                return val.GetRawText();
        }
        return def;
    }

    /// <summary>
    /// Reads from the nested "size" object using GetDouble, so the value must be a JSON number. A
    /// missing object or key gives 0.
    /// </summary>
    private static double Size(JsonElement el, string prop)
    {
        if (el.TryGetProperty("size", out var size))
        {
            if (size.TryGetProperty(prop, out var v))
                return v.GetDouble();
        }
        return 0;
    }

    /// <summary>
    /// Same as Size but reads the nested "position" object. Missing coordinates place the element
    /// at 0.
    /// </summary>
    private static double Pos(JsonElement el, string prop)
    {
        if (el.TryGetProperty("position", out var pos))
        {
            if (pos.TryGetProperty(prop, out var v))
                return v.GetDouble();
        }
        return 0;
    }

    /// <summary>
    /// Trims the text and parses it with the invariant culture, returning 0 for anything that does
    /// not parse. NumberStyles.Any treats a comma as a group separator, so "0.5" reads as 0.5 but
    /// "1,5" reads as 15.
    /// </summary>
    private static double Dbl(string s)
    {
        if (double.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var val))
            return val;
        return 0;
    }
}
