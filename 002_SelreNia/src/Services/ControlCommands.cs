using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using SelreNia.Models;

namespace SelreNia.Services
{
    public class ControlResult
    {
        public bool Ok { get; init; }
        public string? Error { get; init; }
        public ControlEffect Effect { get; init; }

        public static ControlResult Fail(string err) => new() { Ok = false, Error = err };
        public static ControlResult Done(ControlEffect effect) => new() { Ok = true, Effect = effect };
    }

    /// <summary>
    /// The registry of /control commands - the VU Titler end of an external
    /// integration contract. Other ValsaRo programs build the registry
    /// in at compile time.
    ///
    /// Three kinds of command:
    ///   - module commands (settext, setcolor, ...) change ONE element;
    ///   - template commands (templatestart, datanext, ...) work on ONE title
    ///     template;
    ///   - global commands (alltemplatestop, externalkeytoggle, ...) apply to
    ///     everything and are handled by the host.
    /// </summary>
    public static class ControlCommands
    {
        public delegate ControlResult Handler(VisualElement el, string value);

        private static readonly ControlCommand[] _commands = new[]
        {
            // ---- module commands ------------------------------------------
            Module("settext", "text", "Sets the module text (text and ticker modules).", (el, value) =>
            {
                if (el is not TextBlockElement tb)
                    return ControlResult.Fail("settext: not a text/ticker module");
                tb.Text = value;
                return ControlResult.Done(el is TickerElement ? ControlEffect.TickerContent : ControlEffect.Render);
            }),

            Module("setcolor", "colour", "Sets the base colour - #RRGGBB, #AARRGGBB or a colour name. For text, ticker and clock it is the text colour, for shapes the fill colour.", (el, value) =>
            {
                if (string.IsNullOrWhiteSpace(value)) return ControlResult.Fail("setcolor: missing value");
                var src = new BrushInfo { Color = value };
                switch (el)
                {
                    case TextBlockElement tb: tb.Fill = src; break;
                    case RectangleElement r: r.Fill = src; break;
                    case PolygonElement p: p.Fill = src; break;
                    case EllipseElement e: e.Fill = src; break;
                    default: return ControlResult.Fail("setcolor: module has no base color");
                }
                return ControlResult.Done(el is TickerElement or ClockElement ? ControlEffect.TickerContent : ControlEffect.Render);
            }),

            Module("enablemodule", "onoff", "Shows or hides the module, like its switch in the Modules window.", (el, value) =>
            {
                // The module's own switch in the Modules window.
                if (!bool.TryParse((value ?? "").Trim(), out bool visVal))
                    return ControlResult.Fail("enablemodule: invalid value (expected 'true' or 'false')");
                if (el.IsVisible == visVal) return ControlResult.Done(ControlEffect.None);
                el.IsVisible = visVal;
                return ControlResult.Done(ControlEffect.ModuleVisibility);
            }),

            Module("setstrokecolor", "colour", "Sets the stroke (border) colour of an image or shape.", (el, value) =>
            {
                if (string.IsNullOrWhiteSpace(value)) return ControlResult.Fail("setstrokecolor: missing value");
                var src = new BrushInfo { Color = value };
                switch (el)
                {
                    case ImageElement im: im.Stroke = src; break;
                    case RectangleElement r: r.Stroke = src; break;
                    case PolygonElement p: p.Stroke = src; break;
                    case EllipseElement e: e.Stroke = src; break;
                    default: return ControlResult.Fail("setstrokecolor: not an image/rectangle/triangle/ellipse module");
                }
                return ControlResult.Done(ControlEffect.Render);
            }),

            Module("setstrokethickness", "pixels", "Sets the stroke (border) thickness of an image or shape, in pixels.", (el, value) =>
            {
                if (!double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double th) || th < 0)
                    return ControlResult.Fail("setstrokethickness: invalid value (expected a non-negative number)");
                switch (el)
                {
                    case ImageElement im: im.StrokeThickness = th; break;
                    case RectangleElement r: r.StrokeThickness = th; break;
                    case PolygonElement p: p.StrokeThickness = th; break;
                    case EllipseElement e: e.StrokeThickness = th; break;
                    default: return ControlResult.Fail("setstrokethickness: not an image/rectangle/triangle/ellipse module");
                }
                return ControlResult.Done(ControlEffect.Render);
            }),

            Module("clockstart", "none", "Starts the clock or timer.", (el, _) =>
                el is ClockElement ? ControlResult.Done(ControlEffect.ClockStart) : ControlResult.Fail("clockstart: not a clock module")),

            Module("clockstop", "none", "Stops and resets the clock or timer.", (el, _) =>
                el is ClockElement ? ControlResult.Done(ControlEffect.ClockStop) : ControlResult.Fail("clockstop: not a clock module")),

            Module("clockpause", "none", "Pauses the clock or timer.", (el, _) =>
                el is ClockElement ? ControlResult.Done(ControlEffect.ClockPause) : ControlResult.Fail("clockpause: not a clock module")),

            Module("settickerspeed", "speed", "Sets the ticker scroll speed in pixels per second.", (el, value) =>
            {
                if (el is not TickerElement tk) return ControlResult.Fail("settickerspeed: not a ticker module");
                if (!double.TryParse(value, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double sp) || sp < 1)
                    return ControlResult.Fail("settickerspeed: invalid value");
                tk.ScrollSpeed = sp;
                return ControlResult.Done(ControlEffect.RenderFull);
            }),

            Module("setimage", "path", "Replaces the picture of an image module (a file path on the VU Titler computer).", (el, value) =>
            {
                if (el is not ImageElement img) return ControlResult.Fail("setimage: not an image module");
                if (string.IsNullOrWhiteSpace(value) || !File.Exists(value))
                    return ControlResult.Fail("setimage: file not found");
                try { img.ImagePath = value; img.ImageBitmap = new Avalonia.Media.Imaging.Bitmap(value); }
                catch (Exception ex) { return ControlResult.Fail("setimage: " + ex.Message); }
                return ControlResult.Done(ControlEffect.RenderImage);
            }),

            // Geometry. X/Y are the module's top-left corner, Width/Height its
            // bounding box.
            Module("setposition", "position", "Moves the module - the position of its top-left corner in pixels (X,Y).", (el, value) =>
            {
                var parts = (value ?? "").Split(',');
                if (parts.Length != 2
                    || !double.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double x)
                    || !double.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double y))
                    return ControlResult.Fail("setposition: invalid value (expected 'X,Y')");
                el.X = x; el.Y = y;
                return ControlResult.Done(ControlEffect.Render);
            }),

            Module("setsize", "size", "Resizes the module - its bounding box in pixels (WxH).", (el, value) =>
            {
                var parts = (value ?? "").Split('x', 'X');
                if (parts.Length != 2
                    || !double.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double w)
                    || !double.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double h)
                    || w < 1 || h < 1)
                    return ControlResult.Fail("setsize: invalid value (expected 'WxH')");
                el.Width = w; el.Height = h;
                return ControlResult.Done(ControlEffect.Render);
            }),

            // Clock and countdown values.
            Module("setcountdown", "time", "Sets the countdown value (HH:MM:SS).", (el, value) =>
            {
                if (el is not ClockElement c) return ControlResult.Fail("setcountdown: not a clock module");
                var p = (value ?? "").Split(':');
                if (p.Length != 3
                    || !int.TryParse(p[0].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int hh)
                    || !int.TryParse(p[1].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int mm)
                    || !int.TryParse(p[2].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int ss)
                    || hh < 0 || mm < 0 || mm > 59 || ss < 0 || ss > 59)
                    return ControlResult.Fail("setcountdown: invalid value (expected 'HH:MM:SS')");
                c.CountdownHours = hh; c.CountdownMinutes = mm; c.CountdownSeconds = ss;
                return ControlResult.Done(ControlEffect.Render);
            }),

            Module("settargetdatetime", "datetime", "Sets the target date and time of the countdown (yyyy-MM-dd HH:mm:ss).", (el, value) =>
            {
                if (el is not ClockElement c) return ControlResult.Fail("settargetdatetime: not a clock module");
                if (!DateTime.TryParseExact((value ?? "").Trim(), "yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime dt))
                    return ControlResult.Fail("settargetdatetime: invalid value (expected 'yyyy-MM-dd HH:mm:ss')");
                c.TargetDateTime = dt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                return ControlResult.Done(ControlEffect.Render);
            }),

            // Ticker content. A file source stays linked: the file is read now
            // and its path is kept on the ticker.
            Module("settickerinline", "text", "Sets the ticker text and switches its source to Inline.", (el, value) =>
            {
                if (el is not TickerElement tk) return ControlResult.Fail("settickerinline: not a ticker module");
                tk.TextSource = "Inline";
                tk.FilePath = null;
                string content = value ?? "";
                tk.Text = content;
                tk.PendingText = content;
                return ControlResult.Done(ControlEffect.TickerContent);
            }),

            Module("settickerfile", "path", "Sets the ticker file source and loads its content (a file path on the VU Titler computer).", (el, value) =>
            {
                if (el is not TickerElement tk) return ControlResult.Fail("settickerfile: not a ticker module");
                if (string.IsNullOrWhiteSpace(value) || !File.Exists(value))
                    return ControlResult.Fail("settickerfile: file not found");
                string content;
                try
                {
                    content = File.ReadAllText(value).Normalize(NormalizationForm.FormKC)
                        .Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
                }
                catch (Exception ex) { return ControlResult.Fail("settickerfile: " + ex.Message); }
                tk.TextSource = "File";
                tk.FilePath = value;
                tk.Text = content;
                tk.PendingText = content;
                return ControlResult.Done(ControlEffect.TickerContent);
            }),

            // ---- template commands ----------------------------------------
            Template("templatestart", "none", "Brings the title in (Title IN, animated).", (host, tpl, _) => host.TemplateControl(tpl, "templatestart")),
            Template("templatestop", "none", "Takes the title out (Title OUT, animated).", (host, tpl, _) => host.TemplateControl(tpl, "templatestop")),
            Template("templatetoggle", "none", "Switches the title in or out.", (host, tpl, _) => host.TemplateControl(tpl, "templatetoggle")),
            Template("templateoff", "none", "Turns the title off instantly, without animation.", (host, tpl, _) => host.TemplateOff(tpl)),
            Template("datanext", "none", "Moves the title to the next data row.", (host, tpl, _) => host.TemplateControl(tpl, "datanext")),
            Template("dataprev", "none", "Moves the title to the previous data row.", (host, tpl, _) => host.TemplateControl(tpl, "dataprev")),
            Template("datarow", "row", "Moves the title to the given data row (1 = the first row below the header).", (host, tpl, value) => host.DataRow(tpl, value)),
            Template("datarefreshpause", "none", "Pauses the automatic refresh of the title's data source.", (host, tpl, _) => host.DataRefresh(tpl, true)),
            Template("datarefreshplay", "none", "Resumes the automatic refresh of the title's data source.", (host, tpl, _) => host.DataRefresh(tpl, false)),

            // ---- global commands ------------------------------------------
            Global("alltemplatestop", "none", "Stops all active titles.", (host, _, _) => host.AllStop()),
            Global("alltemplateoff", "none", "Turns all active titles off instantly, without animation.", (host, _, _) => host.AllOff()),
            Global("slidesshowtoggle", "none", "Starts or stops the SlideShow.", (host, _, _) => host.ToggleSlideShow()),
            Global("externalmonitortoggle", "none", "Switches the External Monitor on or off.", (host, _, _) => host.ToggleOutput(ControlOutput.ExternalMonitor)),
            Global("externalkeytoggle", "none", "Switches the External Key on or off.", (host, _, _) => host.ToggleOutput(ControlOutput.ExternalKey)),
            Global("webpaneltoggle", "none", "Switches the Web Panel display on or off.", (host, _, _) => host.ToggleOutput(ControlOutput.WebPanel)),
            Global("bmtoggle", "none", "Switches the BlackMagic output on or off.", (host, _, _) => host.ToggleOutput(ControlOutput.BlackMagic)),
            Global("combined4ktoggle", "none", "Switches the Combined 4K output on or off.", (host, _, _) => host.ToggleOutput(ControlOutput.Combined4K)),
            Global("scoreboard", "scoreboard",
                "Controls a Basic Scoreboard group: N/increase, N/decrease, N/reset or N/rename/text (N = 1-4).",
                (host, _, value) => host.Scoreboard(value)),
        };

        // Case-insensitive lookup.
        private static readonly Dictionary<string, ControlCommand> _byName = _commands.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);

        public static ControlCommand? Find(string? name)
            => name != null && _byName.TryGetValue(name.Trim(), out var c) ? c : null;

        /// <summary>Module commands only.</summary>
        public static ControlResult Execute(VisualElement el, string action, string value)
        {
            if (string.IsNullOrWhiteSpace(action)) return ControlResult.Fail("missing action");
            var c = Find(action);
            if (c?.ModuleHandler == null)
                return ControlResult.Fail($"unknown action '{action}'");
            return c.ModuleHandler(el, value ?? "");
        }

        // ---- registration --------------------------------------------------

        private static ControlCommand Module(string name, string value, string description, Handler handler)
            => new(name, ControlTarget.Module, value, description, handler, null);

        private static ControlCommand Template(string name, string value, string description, HostHandler handler)
            => new(name, ControlTarget.Template, value, description, null, handler);

        private static ControlCommand Global(string name, string value, string description, HostHandler handler)
            => new(name, ControlTarget.Global, value, description, null, handler);

        /// <summary>
        /// The registry as JSON - the source the copies in the other
        /// ValsaRo programs are taken from, and the body served on
        /// /commands. Shape: { format, about, commands: [ { name, target, value,
        /// description } ] }.
        /// </summary>
        public static string ToJson()
        {
            using var ms = new MemoryStream();
            var opts = new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using (var w = new Utf8JsonWriter(ms, opts))
            {
                w.WriteStartObject();
                w.WriteNumber("format", 1);
                w.WriteString("about",
                    "The /control commands of VU Titler, generated from its command registry " +
                    "(Services/ControlCommands.cs) - do not edit by hand. VU Titler serves it on /commands; " +
                    "other ValsaRo programs (VU GoStream Controller, VU PointBoard) build it in at compile time. " +
                    "target: module = template and module needed, template = template needed, global = nothing needed. " +
                    "value: none, text, colour, pixels (0 or more), speed (1 or more), position (X,Y), size (WxH), " +
                    "time (HH:MM:SS), datetime (yyyy-MM-dd HH:mm:ss), onoff (true/false), row (1 or more), " +
                    "path (a file on the VU Titler computer), scoreboard (N/increase, N/decrease, N/reset, N/rename/text).");
                w.WriteStartArray("commands");
                foreach (var c in _commands)
                {
                    w.WriteStartObject();
                    w.WriteString("name", c.Name);
                    w.WriteString("target", c.Target.ToString().ToLowerInvariant());
                    w.WriteString("value", c.Value);
                    w.WriteString("description", c.Description);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }
    }

    /// <summary>
    /// One /control command.
    /// </summary>
    public sealed class ControlCommand
    {
        public string Name { get; }
        public ControlTarget Target { get; }
        /// <summary>Tags which value the command takes (none, text, colour, pixels, speed,
        /// position, size, time, datetime, onoff, row, path, scoreboard). Documentation only;
        /// the command parses its own value.</summary>
        public string Value { get; }
        /// <summary>The user-facing explanation, also served on /commands.</summary>
        public string Description { get; }
        public ControlCommands.Handler? ModuleHandler { get; }
        public HostHandler? HostHandler { get; }

        public ControlCommand(string name, ControlTarget target, string value, string description,
            ControlCommands.Handler? moduleHandler, HostHandler? hostHandler)
        {
            Name = name;
            Target = target;
            Value = value;
            Description = description;
            ModuleHandler = moduleHandler;
            HostHandler = hostHandler;
        }
    }
}
