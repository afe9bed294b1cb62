/*
 * Maps control action names to handlers that check a string value, change a VisualElement in place
 * and return a ControlResult. Execute finds the handler by name and passes it the element and the
 * value. The returned Effect tells the caller which refresh to run after the change. Failures come
 * back as ControlResult.Fail messages rather than exceptions. The clock actions change nothing on
 * the element and only report an effect for the caller to act on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Avalonia.Media.Imaging;
using SelreNia.Models;

namespace SelreNia.Services;

/// <summary>
/// Result of a control command. <see cref="Effect"/> tells the caller which pipeline
/// refresh is needed after the mutation.
/// </summary>
public class ControlResult
{
    /// <summary>
    /// Fail leaves Effect at the enum's default value, so check Ok before acting on Effect.
    /// </summary>
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public ControlEffect Effect { get; init; }

    public static ControlResult Fail(string error) => new() { Ok = false, Error = error };
    public static ControlResult Done(ControlEffect effect) => new() { Ok = true, Effect = effect };
}

/// <summary>
/// Runtime control commands targeting a module's CURRENT runtime state.
/// Supported action names and their value format:
/// settext, enablemodule, setcolor, setposition (X,Y), setsize (WxH),
/// setcountdown (HH:MM:SS), settargetdatetime (yyyy-MM-dd HH:mm:ss),
/// setstrokecolor, setstrokethickness, clockstart, clockstop, clockpause,
/// settickerspeed, settickerinline, settickerfile, setimage (image file path).
/// </summary>
public static class ControlCommands
{
    /// <summary>
    /// When called through Execute, value is never null, because a null value becomes an empty
    /// string first.
    /// </summary>
    public delegate ControlResult Handler(VisualElement el, string value);

    /// <summary>
    /// The lookup ignores case, so "SetText", "SETTEXT" and "settext" all reach the same handler.
    /// </summary>
    private static readonly Dictionary<string, Handler> _handlers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["settext"] = (el, value) =>
        {
            if (el is not TextBlockElement tb) return ControlResult.Fail("settext: not a text/ticker module");
            tb.Text = value;
            // A ticker that passes the text check reports TickerContent instead of Render, so its
            // content is refreshed rather than only redrawn.
            return ControlResult.Done(el is TickerElement ? ControlEffect.TickerContent : ControlEffect.Render);
        },
        ["setcolor"] = (el, value) =>
        {
            // Only a missing or blank value is rejected here; the color text is stored in the
            // BrushInfo as given.
            if (string.IsNullOrWhiteSpace(value)) return ControlResult.Fail("setcolor: missing value");
            var brush = new BrushInfo { Color = value };
            switch (el)
            {
                case TextBlockElement tb: tb.Fill = brush; break;
                case RectangleElement r: r.Fill = brush; break;
                case TriangleElement t: t.Fill = brush; break;
                case EllipseElement ec: ec.Fill = brush; break;
                default: return ControlResult.Fail("setcolor: module has no base color");
            }
            // Ticker and clock elements get TickerContent; every other element that reaches this
            // line gets Render.
            return ControlResult.Done(
                el is TickerElement || el is ClockElement ? ControlEffect.TickerContent : ControlEffect.Render);
        },
        ["enablemodule"] = (el, value) =>
        {
            // The value is trimmed, and the parse ignores case, so " True " turns the module on,
            // while "1" or "yes" fail.
            if (!bool.TryParse(value?.Trim(), out bool on))
                return ControlResult.Fail("enablemodule: invalid value (expected 'true' or 'false')");
            // When the visibility already matches, None is returned so the caller can skip any
            // refresh.
            if (el.IsVisible == on) return ControlResult.Done(ControlEffect.None);
            el.IsVisible = on;
            return ControlResult.Done(ControlEffect.ModuleVisibility);
        },
        ["setstrokecolor"] = (el, value) =>
        {
            if (string.IsNullOrWhiteSpace(value)) return ControlResult.Fail("setstrokecolor: missing value");
            var brush = new BrushInfo { Color = value };
            switch (el)
            {
                case ImageElement im: im.Stroke = brush; break;
                case RectangleElement r: r.Stroke = brush; break;
                case TriangleElement t: t.Stroke = brush; break;
                case EllipseElement ec: ec.Stroke = brush; break;
                default: return ControlResult.Fail("setstrokecolor: not an image/rectangle/triangle/ellipse module");
            }
            return ControlResult.Done(ControlEffect.Render);
        },
        ["setstrokethickness"] = (el, value) =>
        {
            // NumberStyles.Any with the invariant culture reads "2.5" as 2.5, but it also allows
            // thousands separators, so "2,5" reads as 25. Zero is accepted and negatives are
            // rejected.
            if (!double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double v) || v < 0)
                return ControlResult.Fail("setstrokethickness: invalid value (expected a non-negative number)");
            switch (el)
            {
                case ImageElement im: im.StrokeThickness = v; break;
                case RectangleElement r: r.StrokeThickness = v; break;
                case TriangleElement t: t.StrokeThickness = v; break;
                case EllipseElement ec: ec.StrokeThickness = v; break;
                default: return ControlResult.Fail("setstrokethickness: not an image/rectangle/triangle/ellipse module");
            }
            return ControlResult.Done(ControlEffect.Render);
        },
        ["clockstart"] = (el, _) => el is ClockElement
            ? ControlResult.Done(ControlEffect.ClockStart)
            : ControlResult.Fail("clockstart: not a clock module"),
        ["clockstop"] = (el, _) => el is ClockElement
            ? ControlResult.Done(ControlEffect.ClockStop)
            : ControlResult.Fail("clockstop: not a clock module"),
        ["clockpause"] = (el, _) => el is ClockElement
            ? ControlResult.Done(ControlEffect.ClockPause)
            : ControlResult.Fail("clockpause: not a clock module"),
        ["settickerspeed"] = (el, value) =>
        {
            if (el is not TickerElement tk)
                return ControlResult.Fail("settickerspeed: not a ticker module");
            // Speeds below 1 are rejected, so "0.5" fails while "1" and "12.5" succeed.
            if (!double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double s) || s < 1)
                return ControlResult.Fail("settickerspeed: invalid value");
            tk.ScrollSpeed = s;
            // A speed change returns RenderFull rather than TickerContent, since the text itself
            // is unchanged.
            return ControlResult.Done(ControlEffect.RenderFull);
        },
        ["setimage"] = (el, value) =>
        {
            if (el is not ImageElement im)
                return ControlResult.Fail("setimage: not an image module");
            // A blank path or a missing file fails before the element is touched.
            if (string.IsNullOrWhiteSpace(value) || !File.Exists(value))
                return ControlResult.Fail("setimage: file not found");
            try
            {
                // ImagePath is set before the bitmap is built, so if loading throws, the element
                // keeps the new path alongside its previous ImageBitmap.
                im.ImagePath = value;
                im.ImageBitmap = new Bitmap(value);
            }
            catch (Exception ex) { return ControlResult.Fail("setimage: " + ex.Message); }
            return ControlResult.Done(ControlEffect.RenderImage);
        },
        ["setposition"] = (el, value) =>
        {
            // Splitting on the comma means a value such as "1,000,20" gives three parts and fails,
            // while "10, 20" trims to X=10 and Y=20.
            string[] p = (value ?? "").Split(',');
            if (p.Length != 2 ||
                !double.TryParse(p[0].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double x) ||
                !double.TryParse(p[1].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double y))
                return ControlResult.Fail("setposition: invalid value (expected 'X,Y')");
            el.X = x; el.Y = y;
            return ControlResult.Done(ControlEffect.Render);
        },
        ["setsize"] = (el, value) =>
        {
            // Either 'x' or 'X' separates the parts, so "640x480" and "640X480" both give W=640
            // and H=480; a side below 1 fails.
            string[] p = (value ?? "").Split(new[] { 'x', 'X' });
            if (p.Length != 2 ||
                !double.TryParse(p[0].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double w) ||
                !double.TryParse(p[1].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double h) ||
                w < 1 || h < 1)
                return ControlResult.Fail("setsize: invalid value (expected 'WxH')");
            el.Width = w; el.Height = h;
            return ControlResult.Done(ControlEffect.Render);
        },
        ["setcountdown"] = (el, value) =>
        {
            if (el is not ClockElement ck)
                return ControlResult.Fail("setcountdown: not a clock module");
            // Hours have no upper limit, but minutes and seconds must be 0 to 59. For example,
            // "01:30:00" sets 1, 30 and 0, while "1:60:00" fails.
            string[] p = (value ?? "").Split(':');
            if (p.Length != 3 ||
                !int.TryParse(p[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int h) ||
                !int.TryParse(p[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int m) ||
                !int.TryParse(p[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int s) ||
                h < 0 || m < 0 || m > 59 || s < 0 || s > 59)
                return ControlResult.Fail("setcountdown: invalid value (expected 'HH:MM:SS')");
            ck.CountdownHours = h; ck.CountdownMinutes = m; ck.CountdownSeconds = s;
            return ControlResult.Done(ControlEffect.Render);
        },
        ["settargetdatetime"] = (el, value) =>
        {
            if (el is not ClockElement ck)
                return ControlResult.Fail("settargetdatetime: not a clock module");
            // Only this exact format parses, with an optional surrounding space trimmed. The
            // stored string is re-formatted the same way, so a single-digit component such as hour
            // 7 is kept as "07".
            if (!DateTime.TryParseExact((value ?? "").Trim(), "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
                return ControlResult.Fail("settargetdatetime: invalid value (expected 'yyyy-MM-dd HH:mm:ss')");
            ck.TargetDateTime = dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return ControlResult.Done(ControlEffect.Render);
        },
        ["settickerinline"] = (el, value) =>
        {
            if (el is not TickerElement tk)
                return ControlResult.Fail("settickerinline: not a ticker module");
            // Switching to inline text clears FilePath, and the same string goes to both Text and
            // PendingText.
            tk.TextSource = "Inline";
            tk.FilePath = null;
            string t = value ?? "";
            tk.Text = t;
            tk.PendingText = t;
            return ControlResult.Done(ControlEffect.TickerContent);
        },
        ["settickerfile"] = (el, value) =>
        {
            if (el is not TickerElement tk)
                return ControlResult.Fail("settickerfile: not a ticker module");
            if (string.IsNullOrWhiteSpace(value) || !File.Exists(value))
                return ControlResult.Fail("settickerfile: file not found");
            string t;
            try
            {
                // FormKC folds compatibility characters into their plain forms. "\r\n" is replaced
                // before the single breaks, so "a\r\nb" becomes "a b" with one space rather than
                // two.
                t = File.ReadAllText(value).Normalize(NormalizationForm.FormKC)
                        .Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
            }
            catch (Exception ex) { return ControlResult.Fail("settickerfile: " + ex.Message); }
            // The ticker's source, path and text change only after the file has been read
            // successfully, so a read error leaves the ticker as it was.
            tk.TextSource = "File";
            tk.FilePath = value;
            tk.Text = t;
            tk.PendingText = t;
            return ControlResult.Done(ControlEffect.TickerContent);
        },
    };

    /// <summary>
    /// A null or blank action fails before lookup, and an unknown name echoes the action back in
    /// the error.
    /// </summary>
    public static ControlResult Execute(VisualElement el, string action, string? value)
    {
        if (string.IsNullOrWhiteSpace(action)) return ControlResult.Fail("missing action");
        if (!_handlers.TryGetValue(action, out Handler? h))
            return ControlResult.Fail("unknown action '" + action + "'");
        return h(el, value ?? "");
    }
}
