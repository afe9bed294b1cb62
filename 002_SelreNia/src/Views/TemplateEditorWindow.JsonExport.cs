/*
 * Turns the editor's groups and modules into the text of a template JSON file.
 * ExportToTemplateJson walks the groups in order, asks CreateModuleJsonObject for one object per
 * module (which calls CreateBrushJsonObject for each brush), then hands the finished tree to
 * WriteJsonBlock. WriteJsonBlock prints the tree with its own layout rather than a serializer's
 * indenting. An object with no array anywhere beneath it goes on one line through WriteJsonInline,
 * and everything else is spread over lines indented two spaces per level. Many module properties
 * are written as invariant-culture strings, and only when they differ from a fixed default, so a
 * plain module yields a short object.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Layout;
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows.Input;

namespace SelreNia.Views;

public partial class TemplateEditorWindow : Window
{
    /// <summary>
    /// Prints a node in block form at the given depth. The caller has already written the indent of
    /// the line the value starts on, so this method only indents the lines it opens itself, and it
    /// stops right after the closing bracket with no newline.
    /// </summary>
    private static void WriteJsonBlock(JsonNode? node, System.Text.StringBuilder sb, int indent)
    {
        if (node is JsonObject obj)
        {
            // An empty object prints as {} on the current line, so no empty pair of indented lines
            // appears.
            if (obj.Count == 0) { sb.Append("{}"); return; }
            sb.Append("{\n");
            int i = 0;
            foreach (var kvp in obj)
            {
                WriteJsonIndent(sb, indent + 1);
                sb.Append('"').Append(kvp.Key).Append("\": ");
                // A child object with no array at any depth, such as position with x 10 and y 20,
                // goes on one line as { "x": 10, "y": 20 }. An object that holds an array, such as
                // a brush with gradient stops, and any array or scalar go through the block path
                // instead.
                if (kvp.Value is JsonObject childObj && !JsonContainsArray(childObj))
                    WriteJsonInline(childObj, sb);
                else
                    WriteJsonBlock(kvp.Value, sb, indent + 1);
                // i counts the members written, so a comma follows every member but the last,
                // because JSON allows no trailing comma.
                if (++i < obj.Count) sb.Append(',');
                sb.Append('\n');
            }
            // The closing brace goes back to the parent's depth, lining up with the line that
            // opened it.
            WriteJsonIndent(sb, indent);
            sb.Append('}');
        }
        else if (node is JsonArray arr)
        {
            if (arr.Count == 0) { sb.Append("[]"); return; }
            sb.Append("[\n");
            int i = 0;
            foreach (var item in arr)
            {
                WriteJsonIndent(sb, indent + 1);
                // Array items get no inline check, so each element object in a group spans several
                // lines, while its own array-free children still collapse to single lines.
                WriteJsonBlock(item, sb, indent + 1);
                if (++i < arr.Count) sb.Append(',');
                sb.Append('\n');
            }
            WriteJsonIndent(sb, indent);
            sb.Append(']');
        }
        else
        {
            // Scalars are written by ToJsonString, which quotes and escapes strings and prints
            // numbers and booleans as literals; a null node prints as null.
            sb.Append(node?.ToJsonString() ?? "null");
        }
    }

    /// <summary>
    /// Prints a node on a single line, with a space inside braces and brackets and ", " between
    /// entries. It recurses so that nested values stay on the same line.
    /// </summary>
    private static void WriteJsonInline(JsonNode? node, System.Text.StringBuilder sb)
    {
        if (node is JsonObject obj)
        {
            // An empty object prints {} rather than "{  }", matching the block writer's output for
            // the same case.
            if (obj.Count == 0) { sb.Append("{}"); return; }
            sb.Append("{ ");
            int i = 0;
            foreach (var kvp in obj)
            {
                sb.Append('"').Append(kvp.Key).Append("\": ");
                WriteJsonInline(kvp.Value, sb);
                if (++i < obj.Count) sb.Append(", ");
            }
            sb.Append(" }");
        }
        else if (node is JsonArray arr)
        {
            if (arr.Count == 0) { sb.Append("[]"); return; }
            sb.Append("[ ");
            int i = 0;
            foreach (var item in arr)
            {
                WriteJsonInline(item, sb);
                if (++i < arr.Count) sb.Append(", ");
            }
            sb.Append(" ]");
        }
        else
        {
            sb.Append(node?.ToJsonString() ?? "null");
        }
    }

    /// <summary>
    /// Depth-first search that returns true at the first array found under the node, or when the
    /// node itself is an array. Scalars and null return false. The result decides between inline
    /// and block form in WriteJsonBlock.
    /// </summary>
    private static bool JsonContainsArray(JsonNode? node)
    {
        if (node is JsonArray) return true;
        if (node is JsonObject obj)
            foreach (var kvp in obj)
                if (JsonContainsArray(kvp.Value)) return true;
        return false;
    }

    /// <summary>
    /// Builds the object for one module. Every module gets type, name, position and size. Each
    /// other property is gated by module kind and, for many of them, by a comparison with a
    /// default, so a value left at its default is simply absent from the file.
    /// </summary>
    private JsonObject CreateModuleJsonObject(ModuleItem item)
    {
        // Any kind not listed here is written as "unknown".
        string typeStr = item.Type switch
        {
            ModuleType.Text => "textblock",
            ModuleType.Ticker => "ticker",
            ModuleType.Clock => "clock",
            ModuleType.Rectangle => "rectangle",
            ModuleType.Ellipse => "ellipse",
            ModuleType.Triangle => "triangle",
            ModuleType.Image => "image",
            ModuleType.Table => "table",
            ModuleType.Chart => "chart",
            _ => "unknown"
        };

        // The int casts truncate toward zero, so an X of 10.7 is written as 10 and -3.5 as -3.
        var jObj = new JsonObject
        {
            ["type"] = typeStr,
            ["name"] = item.Name,
            ["position"] = new JsonObject { ["x"] = (int)item.Bounds.X, ["y"] = (int)item.Bounds.Y },
            ["size"] = new JsonObject { ["width"] = (int)item.Bounds.Width, ["height"] = (int)item.Bounds.Height },
        };

        // Visible flag (only emit if hidden).
        if (!item.IsVisible)       jObj["Visible"] = "False";
        // Only the non-default case is written, as the string "True" rather than a JSON boolean.
        if (item.IsLocked)         jObj["Locked"]  = "True";

        // Text, Ticker and Clock share the "TextBlock.Fill" key. Image, Table and Chart map to
        // null, so they get no fill.
        string? fillKey = item.Type switch
        {
            ModuleType.Text or ModuleType.Ticker or ModuleType.Clock => "TextBlock.Fill",
            ModuleType.Rectangle => "Rectangle.Fill",
            ModuleType.Ellipse => "Ellipse.Fill",
            ModuleType.Triangle => "Triangle.Fill",
            _ => null
        };

        // Only the three shapes and images get a stroke here; text kinds use the TextBoxStroke
        // fields further down.
        string? strokeKey = item.Type switch
        {
            ModuleType.Rectangle => "Rectangle.Stroke",
            ModuleType.Ellipse => "Ellipse.Stroke",
            ModuleType.Triangle => "Triangle.Stroke",
            ModuleType.Image => "Image.Stroke",
            _ => null
        };

        if (fillKey != null)
        {
            // Skip the default-white solid fill for text/ticker/clock.
            bool isText = item.Type == ModuleType.Text
                       || item.Type == ModuleType.Ticker
                       || item.Type == ModuleType.Clock;
            // The comparison is exact and case-sensitive, so a solid "#ffffffff" or a white
            // gradient is still written.
            bool isDefaultWhite = item.Fill.Type == "Solid" && item.Fill.Color == "#FFFFFFFF";
            if (!(isText && isDefaultWhite))
                jObj[fillKey] = CreateBrushJsonObject(item.Fill);
        }

        // A zero or negative thickness drops both the brush and the width, so a stroke is never
        // written without its thickness.
        if (strokeKey != null && item.Stroke.StrokeThickness > 0)
        {
            jObj[strokeKey] = CreateBrushJsonObject(item.Stroke);
            // The thickness key carries no kind prefix, unlike the stroke brush key above it.
            jObj["StrokeThickness"] = item.Stroke.StrokeThickness.ToString(CultureInfo.InvariantCulture);
        }

        if (item.Type == ModuleType.Rectangle)
        {
            // Each corner is written only when positive; zero and negative radii are left out.
            if (item.CornerRadiusTopLeft > 0) jObj["CornerRadiusTopLeft"] = item.CornerRadiusTopLeft.ToString(CultureInfo.InvariantCulture);
            if (item.CornerRadiusTopRight > 0) jObj["CornerRadiusTopRight"] = item.CornerRadiusTopRight.ToString(CultureInfo.InvariantCulture);
            if (item.CornerRadiusBottomLeft > 0) jObj["CornerRadiusBottomLeft"] = item.CornerRadiusBottomLeft.ToString(CultureInfo.InvariantCulture);
            if (item.CornerRadiusBottomRight > 0) jObj["CornerRadiusBottomRight"] = item.CornerRadiusBottomRight.ToString(CultureInfo.InvariantCulture);
        }

        if (item.Type == ModuleType.Rectangle || item.Type == ModuleType.Triangle)
        {
            // Only rectangles and triangles carry skew, so an ellipse's skew is not written even
            // when nonzero.
            if (item.SkewX != 0) jObj["SkewX"] = item.SkewX.ToString(CultureInfo.InvariantCulture);
            if (item.SkewY != 0) jObj["SkewY"] = item.SkewY.ToString(CultureInfo.InvariantCulture);
        }

        if (item.Type == ModuleType.Rectangle || item.Type == ModuleType.Triangle || item.Type == ModuleType.Ellipse)
        {
            // The test is != 0, so negative angles such as -15 are written.
            if (item.Rotation != 0) jObj["Rotation"] = item.Rotation.ToString(CultureInfo.InvariantCulture);
        }

        // Shadow: drop shadow for any visual module; zero values are skipped.
        if (item.Type == ModuleType.Rectangle || item.Type == ModuleType.Triangle || item.Type == ModuleType.Ellipse
            || item.Type == ModuleType.Text || item.Type == ModuleType.Ticker || item.Type == ModuleType.Clock
            || item.Type == ModuleType.Image)
        {
            // Blur must be positive, while offsets are written for any nonzero value, including
            // negative ones, so an offset can appear without a blur.
            if (item.ShadowBlurRadius > 0)  jObj["ShadowBlurRadius"] = item.ShadowBlurRadius.ToString(CultureInfo.InvariantCulture);
            if (item.ShadowOffsetX    != 0) jObj["ShadowOffsetX"]    = item.ShadowOffsetX.ToString(CultureInfo.InvariantCulture);
            if (item.ShadowOffsetY    != 0) jObj["ShadowOffsetY"]    = item.ShadowOffsetY.ToString(CultureInfo.InvariantCulture);
        }

        if (item.Type == ModuleType.Text || item.Type == ModuleType.Ticker || item.Type == ModuleType.Clock)
        {
            // Skip Text when it still matches the kind's default.
            string defaultText = GetDefaultModuleText(item.Type);
            // A null Text is never written, and neither is one equal to the kind's default text.
            if (item.Text != null && item.Text != defaultText) jObj["Text"] = item.Text;
            // The defaults assumed here are size 48, Arial, Normal weight and style, and Center
            // alignment on both axes.
            if (item.FontSize != 48) jObj["FontSize"] = item.FontSize.ToString();
            if (item.FontFamily != "Arial") jObj["FontFamily"] = item.FontFamily;
            if (item.FontWeight != "Normal") jObj["FontWeight"] = item.FontWeight;
            if (item.FontStyle != "Normal") jObj["FontStyle"] = item.FontStyle;
            if (item.TextAlign != "Center") jObj["TextAlign"] = item.TextAlign;
            if (item.VerticalAlign != "Center") jObj["VerticalAlign"] = item.VerticalAlign;
            // Wrapping and transform are written only for one value each, NoWrap and Uppercase;
            // any other value is left out.
            if (item.TextWordWrapping == "NoWrap") jObj["TextWordWrapping"] = "NoWrap";
            if (item.AutoSize != "None") jObj["AutoSize"] = item.AutoSize;
            if (item.TextTransform == "Uppercase") jObj["TextTransform"] = "Uppercase";
            // TextBox attributes — only write if non-default.
            if (item.TextBoxAutoSize != "None") jObj["TextBoxAutoSize"] = item.TextBoxAutoSize;
            if (item.TextBoxAnchor != "Left") jObj["TextBoxAnchor"] = item.TextBoxAnchor;
            // The padding defaults are 10 on top and bottom and 30 on left and right.
            if (item.TextBoxPaddingTop != 10)    jObj["TextBoxPaddingTop"]    = item.TextBoxPaddingTop.ToString(CultureInfo.InvariantCulture);
            if (item.TextBoxPaddingRight != 30)  jObj["TextBoxPaddingRight"]  = item.TextBoxPaddingRight.ToString(CultureInfo.InvariantCulture);
            if (item.TextBoxPaddingBottom != 10) jObj["TextBoxPaddingBottom"] = item.TextBoxPaddingBottom.ToString(CultureInfo.InvariantCulture);
            if (item.TextBoxPaddingLeft != 30)   jObj["TextBoxPaddingLeft"]   = item.TextBoxPaddingLeft.ToString(CultureInfo.InvariantCulture);
            // The background is written unless it is a solid "#00000000". A gradient with that
            // colour is still written, because its Type differs.
            if (item.TextBoxBackground.Type != "Solid" || item.TextBoxBackground.Color != "#00000000")
                jObj["TextBoxBackground"] = CreateBrushJsonObject(item.TextBoxBackground);
            if (item.TextBoxCornerRadius > 0)    jObj["TextBoxCornerRadius"]    = item.TextBoxCornerRadius.ToString(CultureInfo.InvariantCulture);
            // As for shape strokes, the brush and thickness go together and only for a positive
            // thickness.
            if (item.TextBoxStrokeThickness > 0)
            {
                jObj["TextBoxStroke"]          = CreateBrushJsonObject(item.TextBoxStroke);
                jObj["TextBoxStrokeThickness"] = item.TextBoxStrokeThickness.ToString(CultureInfo.InvariantCulture);
            }
        }

        if (item.Type == ModuleType.Ticker)
        {
            // Ticker speed, source and gap are always written, even at their defaults. Only
            // FilePath is dropped when it is null or empty.
            jObj["ScrollSpeed"] = item.ScrollSpeed.ToString(CultureInfo.InvariantCulture);
            jObj["TextSource"] = item.TextSource;
            if (!string.IsNullOrEmpty(item.FilePath)) jObj["FilePath"] = item.FilePath;
            jObj["GapSize"] = item.GapSize.ToString(CultureInfo.InvariantCulture);
        }

        if (item.Type == ModuleType.Clock)
        {
            // Clock fields are written unconditionally, with flags as "True"/"False" strings. Only
            // TargetDateTime and KeepRunningOffAir are optional.
            jObj["ClockType"] = item.ClockType;
            jObj["CountdownHours"] = item.CountdownHours.ToString(CultureInfo.InvariantCulture);
            jObj["CountdownMinutes"] = item.CountdownMinutes.ToString(CultureInfo.InvariantCulture);
            jObj["CountdownSeconds"] = item.CountdownSeconds.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(item.TargetDateTime)) jObj["TargetDateTime"] = item.TargetDateTime;
            jObj["ClockFormat"] = item.ClockFormat;
            jObj["ShowHours"]     = item.ShowHours     ? "True" : "False";
            jObj["ZeroPadHours"]  = item.ZeroPadHours  ? "True" : "False";
            jObj["AutoStart"]     = item.AutoStart     ? "True" : "False";
            if (item.KeepRunningOffAir) jObj["KeepRunningOffAir"] = "True";
        }

        if (item.Type == ModuleType.Image)
        {
            // ImageAlign is always written; the path only when it is set.
            if (!string.IsNullOrEmpty(item.ImagePath)) jObj["ImagePath"] = item.ImagePath;
            jObj["ImageAlign"] = item.ImageAlign;
        }

        if (item.Type == ModuleType.Table)
        {
            if (!string.IsNullOrEmpty(item.TableSourceLocation)) jObj["TableSourceLocation"] = item.TableSourceLocation;
            if (item.TableSourceKind != "Xlsx") jObj["TableSourceKind"] = item.TableSourceKind;
            // Row and column counts are always written.
            jObj["TableRows"] = item.TableRows.ToString(CultureInfo.InvariantCulture);
            jObj["TableColumns"] = item.TableColumns.ToString(CultureInfo.InvariantCulture);
            // Widths are joined with ';'. For example, widths 120 and 80.5 give "120;80.5".
            if (item.TableColumnWidths.Count > 0)
                jObj["TableColumnWidths"] = string.Join(';', item.TableColumnWidths.Select(w => w.ToString(CultureInfo.InvariantCulture)));
            if (item.TableColumnSpacing > 0) jObj["TableColumnSpacing"] = item.TableColumnSpacing.ToString(CultureInfo.InvariantCulture);
            if (item.TableRowSpacing > 0) jObj["TableRowSpacing"] = item.TableRowSpacing.ToString(CultureInfo.InvariantCulture);
            if (item.TableGridColor != "#FFFFFFFF") jObj["TableGridColor"] = item.TableGridColor;
            if (item.TableBackgroundColor != "#FF0048D8") jObj["TableBackgroundColor"] = item.TableBackgroundColor;
            if (item.TableFontSize != 24) jObj["TableFontSize"] = item.TableFontSize.ToString(CultureInfo.InvariantCulture);
            // When any entry is set, the whole list is written, empty entries included, so
            // positions survive. For example, "", "#FF000000", "" becomes ";#FF000000;".
            if (item.TableRowColors.Any(c => !string.IsNullOrEmpty(c))) jObj["TableRowColors"] = string.Join(";", item.TableRowColors);
            if (item.TableColumnColors.Any(c => !string.IsNullOrEmpty(c))) jObj["TableColumnColors"] = string.Join(";", item.TableColumnColors);
            if (item.TableAutoOrder) jObj["TableAutoOrder"] = "True";
            if (!item.TableHeaderRow) jObj["TableHeaderRow"] = "False";
            if (!item.TableReloadRows) jObj["TableReloadRows"] = "False";
            // The interval and refresh flags are written only while auto refresh is on. When it is
            // off they are dropped even if set.
            if (item.TableAutoRefresh)
            {
                jObj["TableAutoRefresh"] = "True";
                jObj["TableRefreshSeconds"] = item.TableRefreshSeconds.ToString(CultureInfo.InvariantCulture);
                if (!item.TableRefreshOnlyOnChange) jObj["TableRefreshOnlyOnChange"] = "False";
                if (item.TableRefreshPaused) jObj["TableRefreshPaused"] = "True";
            }
            // All four animation fields are written together, and only when a target other than
            // "None" is chosen.
            if (item.TableAutoAnimTarget != "None")
            {
                jObj["TableAutoAnimTarget"] = item.TableAutoAnimTarget;
                jObj["TableAutoAnimType"] = item.TableAutoAnimType;
                jObj["TableAutoAnimDuration"] = item.TableAutoAnimDuration.ToString(CultureInfo.InvariantCulture);
                jObj["TableAutoAnimDelay"] = item.TableAutoAnimDelay.ToString(CultureInfo.InvariantCulture);
            }
        }

        if (item.Type == ModuleType.Chart)
        {
            if (!string.IsNullOrEmpty(item.ChartSourceLocation)) jObj["ChartSourceLocation"] = item.ChartSourceLocation;
            if (item.ChartSourceKind != "Xlsx") jObj["ChartSourceKind"] = item.ChartSourceKind;
            if (!item.ChartHeaderRow) jObj["ChartHeaderRow"] = "False";
            if (item.ChartAutoRefresh)
            {
                jObj["ChartAutoRefresh"] = "True";
                jObj["ChartRefreshSeconds"] = item.ChartRefreshSeconds.ToString(CultureInfo.InvariantCulture);
                if (!item.ChartRefreshOnlyOnChange) jObj["ChartRefreshOnlyOnChange"] = "False";
                if (item.ChartRefreshPaused) jObj["ChartRefreshPaused"] = "True";
            }
            // Chart lists use '|' rather than the table's ';'. Names "Sales" and "" give "Sales|".
            // Series data is written whenever the list is non-empty, even if every entry is empty,
            // unlike names and colours.
            if (item.ChartSeriesNames.Any(n => !string.IsNullOrEmpty(n))) jObj["ChartSeriesNames"] = string.Join("|", item.ChartSeriesNames);
            if (item.ChartSeriesColors.Any(c => !string.IsNullOrEmpty(c))) jObj["ChartSeriesColors"] = string.Join("|", item.ChartSeriesColors);
            if (item.ChartSeriesData.Count > 0) jObj["ChartSeriesData"] = string.Join("|", item.ChartSeriesData);
            if (item.ChartBackgroundColor != "#FFFFFFFF") jObj["ChartBackgroundColor"] = item.ChartBackgroundColor;
            if (item.ChartLegendFontSize != 18) jObj["ChartLegendFontSize"] = item.ChartLegendFontSize.ToString(CultureInfo.InvariantCulture);
            // Duration is written only alongside a data animation type other than "None".
            if (item.ChartDataAnimType != "None")
            {
                jObj["ChartDataAnimType"] = item.ChartDataAnimType;
                jObj["ChartDataAnimDuration"] = item.ChartDataAnimDuration.ToString(CultureInfo.InvariantCulture);
            }
        }

        // Each animation is stored as whatever SerializeAnimationWithClipFix returns; an animation
        // whose type is "None" is left out.
        if (item.AnimationIn.Type != "None")
            jObj["AnimationIn"] = SerializeAnimationWithClipFix(item.AnimationIn);
        if (item.AnimationOut.Type != "None")
            jObj["AnimationOut"] = SerializeAnimationWithClipFix(item.AnimationOut);

        return jObj;
    }

    /// <summary>
    /// Builds the template file: the canvas size, then each group with its elements in list order.
    /// Group flags are JSON booleans, as the loaders read them with GetBoolean.
    /// </summary>
    private string ExportToTemplateJson()
    {
        // Groups follow _groups order and elements follow each group's Modules order, so the file
        // keeps the editor's ordering.
        var groups = new JsonArray();
        foreach (var g in _groups)
        {
            // Unlike modules, group animations are checked for null before their Type is read.
            var gObj = new JsonObject { ["name"] = g.Name, ["visible"] = g.IsVisible, ["locked"] = g.IsLocked };
            // As for modules, a group animation is written only when its type is not "None".
            if (g.AnimationIn != null && g.AnimationIn.Type != "None")
                gObj["AnimationIn"] = SerializeAnimationWithClipFix(g.AnimationIn);
            if (g.AnimationOut != null && g.AnimationOut.Type != "None")
                gObj["AnimationOut"] = SerializeAnimationWithClipFix(g.AnimationOut);
            var elements = new JsonArray();
            foreach (var m in g.Modules)
                elements.Add(CreateModuleJsonObject(m));
            gObj["elements"] = elements;
            groups.Add(gObj);
        }

        // JsonObject keeps insertion order, so schemaVersion, canvas and groups appear in that
        // order. The canvas size is truncated to int like module bounds.
        var root = new JsonObject
        {
            ["schemaVersion"] = 1,
            ["canvas"] = new JsonObject { ["width"] = (int)EditorCanvas.Width, ["height"] = (int)EditorCanvas.Height },
            ["groups"] = groups,
        };
        var sb = new System.Text.StringBuilder();
        // Starting at depth 0, the text begins with the root brace and ends with its closing
        // brace, with no trailing newline.
        WriteJsonBlock(root, sb, 0);
        return sb.ToString();
    }

    /// <summary>
    /// Writes a brush as { "Brush": { ... } }, the container ParseBrushFromJson and the composition
    /// parser read. Points and stop positions are invariant-culture text.
    /// </summary>
    private static JsonObject CreateBrushJsonObject(BrushData brush)
    {
        // Type and Color are always present, even for gradients. The point fields are added only
        // when non-empty.
        var b = new JsonObject { ["Type"] = brush.Type, ["Color"] = brush.Color };
        if (!string.IsNullOrEmpty(brush.StartPoint)) b["StartPoint"] = brush.StartPoint;
        if (!string.IsNullOrEmpty(brush.EndPoint)) b["EndPoint"] = brush.EndPoint;
        if (brush.Stops != null && brush.Stops.Count > 0)
        {
            var stops = new JsonArray();
            // Stops are written in list order, each with its colour and its position.
            foreach (var s in brush.Stops)
                stops.Add(new JsonObject { ["Color"] = s.Color, ["Position"] = s.Position.ToString(CultureInfo.InvariantCulture) });
            // The stops nest as "Brush.Stops": { "GradientStop": [ ... ] }. That array makes a
            // gradient brush print in block form, while a solid brush fits on one line.
            b["Brush.Stops"] = new JsonObject { ["GradientStop"] = stops };
        }
        return new JsonObject { ["Brush"] = b };
    }

    /// <summary>Two spaces per level.</summary>
    private static void WriteJsonIndent(System.Text.StringBuilder sb, int indent) => sb.Append(' ', indent * 2);
}
