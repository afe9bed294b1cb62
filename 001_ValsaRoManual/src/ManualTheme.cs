/*
 * Describes the manual page's look: colours, fonts, scroll settings and per-heading styles, all
 * read-only with fixed defaults. ManualRenderer reads these properties into its stylesheet and
 * script. HeadingCss turns the Headings array into CSS rules. Every value is a raw CSS fragment
 * inserted as-is, so it must already be valid CSS.
 */
using System.Globalization;
using System.Text;

namespace ValsaRo.Manual;

/// <summary>
/// Any property an entry leaves unset keeps these defaults; for example, the h3 entry gets normal
/// letter-spacing and no bottom border.
/// </summary>
public sealed class HeadingStyle
{
    public string Selector { get; init; } = "h1";
    public string FontSize { get; init; } = "16px";
    public string Colour { get; init; } = "#CDD6F4";
    public string FontWeight { get; init; } = "600";
    public string MarginTop { get; init; } = "20px";
    public string MarginBottom { get; init; } = "8px";
    public string LetterSpacing { get; init; } = "normal";
    public string TextTransform { get; init; } = "none";
    public string BorderBottom { get; init; } = "none";
    public string PaddingBottom { get; init; } = "0";
}

public sealed class ManualTheme
{
    /// <summary>
    /// Emits one rule per Headings entry, in array order. The margin shorthand puts zero on both
    /// sides, so h2 becomes "margin:36px 0 12px;". scroll-margin-top reuses ScrollOffsetPx, so
    /// native anchor jumps leave the same gap as the script's OFF.
    /// </summary>
    internal string HeadingCss()
    {
        var headings = new StringBuilder();
        foreach (HeadingStyle h in Headings)
        {
            headings.Append(h.Selector).Append('{');
            headings.Append("font-size:").Append(h.FontSize).Append(';');
            headings.Append("color:").Append(h.Colour).Append(';');
            headings.Append("font-weight:").Append(h.FontWeight).Append(';');
            headings.Append("margin:").Append(h.MarginTop).Append(" 0 ").Append(h.MarginBottom).Append(';');
            headings.Append("letter-spacing:").Append(h.LetterSpacing).Append(';');
            headings.Append("text-transform:").Append(h.TextTransform).Append(';');
            headings.Append("border-bottom:").Append(h.BorderBottom).Append(';');
            headings.Append("padding-bottom:").Append(h.PaddingBottom).Append(';');
            headings.Append("scroll-margin-top:")
                    .Append(ScrollOffsetPx.ToString(CultureInfo.InvariantCulture))
                    .Append("px;}");
        }
        return headings.ToString();
    }

    public string Background { get; } = "#0F131E";
    public string Foreground { get; } = "#CDD6F4";
    public string Muted { get; } = "#A6ADC8";
    public string Accent { get; } = "#89B4FA";
    public string Border { get; } = "#313244";
    public string PanelBackground { get; } = "#1E1E2E";
    public string PanelAlternate { get; } = "#181825";
    public string CodeForeground { get; } = "#94E2D5";
    public string QuoteBackground { get; } = "#161B2A";
    public string QuoteForeground { get; } = "#BAC2DE";
    public string StrongForeground { get; } = "#FFFFFF";
    public string FontFamily { get; } = "'Segoe UI',Arial,sans-serif";
    public string CodeFontFamily { get; } = "Consolas,Menlo,monospace";
    /// <summary>
    /// A value of zero or less makes the script jump instantly. ScrollOffsetPx feeds both the
    /// script offset and every heading's scroll-margin-top.
    /// </summary>
    public int ScrollDurationMs { get; } = 320;
    public int ScrollOffsetPx { get; } = 18;
    public bool ShowTocButton { get; } = true;

    /// <summary>
    /// Selector is written verbatim before "{", so one entry can cover several elements, as "h5,h6"
    /// does.
    /// </summary>
    public HeadingStyle[] Headings { get; } =
    {
        new() { Selector = "h1",
                FontSize = "28px", Colour = "#FFFFFF", FontWeight = "700",
                MarginTop = "0", MarginBottom = "18px", LetterSpacing = "-0.2px",
                BorderBottom = "1px solid #313244", PaddingBottom = "12px" },

        new() { Selector = "h2",
                FontSize = "20px", Colour = "#89B4FA", FontWeight = "600",
                MarginTop = "36px", MarginBottom = "12px",
                BorderBottom = "1px solid #232A3D", PaddingBottom = "7px" },

        new() { Selector = "h3",
                FontSize = "16px", Colour = "#B4BEFE", FontWeight = "600",
                MarginTop = "26px", MarginBottom = "8px" },

        new() { Selector = "h4",
                FontSize = "13px", Colour = "#A6ADC8", FontWeight = "700",
                MarginTop = "20px", MarginBottom = "6px",
                LetterSpacing = "0.8px", TextTransform = "uppercase" },

        new() { Selector = "h5,h6",
                FontSize = "12.5px", Colour = "#A6ADC8", FontWeight = "600",
                MarginTop = "16px", MarginBottom = "4px" },
    };

    /// <summary>
    /// The default theme ManualRenderer uses when it is passed null.
    /// </summary>
    public static ManualTheme Dark { get; } = new();
}
