/*
 * Parses SVG text with DTD processing and resolution of outside references turned off, then walks
 * the element tree from the svg root. The walk composes transforms and inherits fill, fill-rule
 * and visibility, and turns each filled shape into path data that PolygonGeometry parses and
 * transforms. Accepted shapes and skip counters build up in one shared Context. One shape keeps
 * its own fill rule, while several are re-oriented so their windings agree and then merged under
 * nonzero. PolygonGeometry.NormalizeFigs then gives the final outline and aspect ratio, and the
 * counters become the user-facing info text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Avalonia;

namespace SelreNia.Services
{
    /// <summary>
    /// Minimal SVG importer for vector transition masks. Handles static SVG files of
    /// simple filled shapes (path/rect/circle/ellipse/polygon) with transform attributes.
    ///
    /// Produces normalized polygon figures for the transition engine.
    ///
    /// NOT supported: animation (SMIL/CSS), text, external resources. Skipped shapes
    /// are reported but do not fail the import.
    /// </summary>
    public static class SvgImporter
    {
        /// <summary>
        /// Path and Aspect come straight from NormalizeFigs, NonZero is the fill rule the caller
        /// should render with, and Info is the summary message that may include skip counts.
        /// </summary>
        public sealed record Result(string Path, double Aspect, bool NonZero, string Info);

        /// <summary>
        /// Walk returns before visiting children of these tags, so everything nested under them is
        /// ignored; matching ignores case.
        /// </summary>
        static readonly HashSet<string> SkipTrees = new(StringComparer.OrdinalIgnoreCase)
        {
            "defs", "clipPath", "mask", "symbol", "pattern", "marker",
            "linearGradient", "radialGradient", "filter", "style", "title",
            "desc", "metadata", "script", "foreignObject"
        };

        /// <summary>
        /// Only a quick sniff: after leading whitespace is trimmed, the text must start with '&lt;'
        /// and contain "&lt;svg" somewhere, ignoring case. Null or blank input gives false, and
        /// nothing is parsed.
        /// </summary>
        public static bool LooksLikeSvg(string s)
        {
            string t = s?.TrimStart();
            return !string.IsNullOrEmpty(t) && t[0] == '<'
                && t.Contains("<svg", StringComparison.OrdinalIgnoreCase);
        }

        public static Result? ImportFile(string filePath, out string error)
        {
            // Any read exception becomes a null result with a message; parse and content errors
            // are reported by Import with its own messages.
            try { return Import(File.ReadAllText(filePath), out error); }
            catch (Exception ex) { error = "Cannot read the file: " + ex.Message; return null; }
        }

        public static Result? Import(string xml, out string error)
        {
            // error stays empty on success; every null return sets it to a non-empty message.
            error = "";
            XDocument doc;
            try
            {
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                using var reader = XmlReader.Create(new StringReader(xml), settings);
                doc = XDocument.Load(reader);
            }
            catch (Exception ex) { error = "Not a valid SVG file: " + ex.Message; return null; }
            // Only the local name is checked, so the root is accepted with or without the SVG
            // namespace.
            if (doc.Root == null || doc.Root.Name.LocalName != "svg")
            {
                error = "Not an SVG file (no <svg> root element).";
                return null;
            }
            var ctx = new Context();
            // root: true keeps the outer svg element's x/y from being applied as an offset.
            Walk(doc.Root, Matrix.Identity, new Style(), ctx, root: true);
            if (ctx.Items.Count == 0)
            {
                error = "No filled shapes found in the SVG." + ctx.SkipText();
                return null;
            }
            List<PolygonGeometry.PathFig> merged;
            bool nonZero;
            // A single shape is passed through unchanged, so an evenodd fill rule survives as is.
            if (ctx.Items.Count == 1) { merged = ctx.Items[0].Figs; nonZero = ctx.Items[0].NonZero; }
            else
            {
                merged = new();
                // Separate fill rules cannot coexist in one path, so each shape's figures are
                // oriented so filled areas share a winding, and the union is drawn nonzero.
                foreach (var (figs, nz) in ctx.Items) merged.AddRange(Orient(figs, nz));
                nonZero = true;
            }
            var path = PolygonGeometry.NormalizeFigs(merged, out double aspect);
            // A null path means the combined shapes have zero width or height.
            if (path == null) { error = "The shapes in the SVG have no width or height."; return null; }
            // For example, 3 shapes with one stroke-only skip gives "Imported 3 shapes. Skipped: 1
            // stroke-only (convert stroke to path first)."
            var info = $"Imported {ctx.Shapes} shape{(ctx.Shapes == 1 ? "" : "s")}." + ctx.SkipText();
            return new Result(path, aspect, nonZero, info);
        }

        // ---- containment orientation (backstop for shapes without winding info) ----

        static List<PolygonGeometry.PathFig> Orient(
            List<PolygonGeometry.PathFig> figs, bool nonZero)
        {
            // Flattened copies are only used for area and containment tests; the figures returned
            // are the originals, some of them reversed.
            var flat = figs.Select(Flatten).ToList();
            var area = flat.Select(SignedArea).ToList();
            var res = new List<PolygonGeometry.PathFig>(figs.Count);
            if (nonZero)
            {
                // Nested holes in one subpath break containment; use the largest
                // subpath's winding for all (fonts/brand shapes put holes opposite).
                int primary = 0;
                // The figure with the largest absolute area is the primary; ties keep the earlier
                // index.
                for (int k = 1; k < area.Count; k++)
                    if (Math.Abs(area[k]) > Math.Abs(area[primary])) primary = k;
                // Reversing every figure together keeps their relative windings, so holes drawn
                // opposite to the outline stay holes while the primary ends up with positive area.
                bool reverseAll = area[primary] < 0;
                foreach (var f in figs) res.Add(reverseAll ? Reverse(f) : f);
                return res;
            }
            // Evenodd: depth counts the other figures that contain this figure's first point. Even
            // depth wants positive area and odd depth wants negative. For a ring, the outer figure
            // has depth 0 and stays positive, and the inner has depth 1 and becomes negative, so
            // it still cancels under nonzero.
            for (int i = 0; i < figs.Count; i++)
            {
                int depth = 0;
                for (int j = 0; j < figs.Count; j++)
                    if (j != i && Contains(flat[j], flat[i][0])) depth++;
                bool wantCcw = depth % 2 == 0;
                bool isCcw = area[i] > 0;
                res.Add(isCcw == wantCcw ? figs[i] : Reverse(figs[i]));
            }
            return res;
        }

        /// <summary>Flattens a figure (cubics in 8 steps).</summary>
        static List<Point> Flatten(PolygonGeometry.PathFig f)
        {
            // Lines add only their end point; each cubic adds 7 interior samples plus its end, 8
            // points in all. The last point is joined back to Start implicitly.
            var pts = new List<Point> { f.Start };
            var prev = f.Start;
            foreach (var s in f.Segs)
            {
                if (!s.IsLine)
                {
                    for (int k = 1; k < 8; k++)
                    {
                        double t = k / 8.0, mt = 1 - t;
                        // Cubic Bezier in Bernstein form, with the previous end point as the
                        // curve's start.
                        pts.Add(prev * (mt * mt * mt) + s.C1 * (3 * mt * mt * t)
                            + s.C2 * (3 * mt * t * t) + s.End * (t * t * t));
                    }
                }
                pts.Add(s.End);
                prev = s.End;
            }
            return pts;
        }

        /// <summary>
        /// Shoelace sum with the last point wrapped to the first. Unit square
        /// (0,0),(1,0),(1,1),(0,1): terms 0+1+1+0 = 2, area 1, positive. An empty list gives 0.
        /// </summary>
        static double SignedArea(List<Point> p)
        {
            double a = 0;
            for (int i = 0; i < p.Count; i++)
            {
                var p0 = p[i]; var p1 = p[(i + 1) % p.Count];
                a += p0.X * p1.Y - p1.X * p0.Y;
            }
            return a / 2;
        }

        /// <summary>
        /// Even-odd ray cast toward +X. The straddle test guarantees pi.Y and pj.Y differ, so the
        /// division never divides by zero; points exactly on an edge may fall either way.
        /// </summary>
        static bool Contains(List<Point> poly, Point pt)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var pi = poly[i]; var pj = poly[j];
                if ((pi.Y > pt.Y) != (pj.Y > pt.Y) &&
                    pt.X < (pj.X - pi.X) * (pt.Y - pi.Y) / (pj.Y - pi.Y) + pi.X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Reverses a figure by walking the original segments backwards; the reversed
        /// path is exactly the same curve (cubics swap control points, lines stay
        /// lines).
        /// </summary>
        static PolygonGeometry.PathFig Reverse(PolygonGeometry.PathFig f)
        {
            // pts[0] is Start and pts[k+1] is the end of segment k, so pts[k] is where segment k
            // began and becomes the end of its reversed copy.
            var pts = new List<Point> { f.Start };
            foreach (var s in f.Segs) pts.Add(s.End);
            var r = new PolygonGeometry.PathFig { Start = pts[^1] };
            for (int k = f.Segs.Count - 1; k >= 0; k--)
            {
                var s = f.Segs[k];
                var np = pts[k];
                // Reversed line segments fill both control slots with the end point.
                r.Segs.Add(s.IsLine
                    ? new PolygonGeometry.PathSeg(np, np, np, true)
                    : new PolygonGeometry.PathSeg(s.C2, s.C1, np, false));
            }
            return r;
        }

        // ---- tree walk ------------------------------------------------------

        sealed record Style(
            bool FillNone = false, bool NonZero = true, bool Hidden = false);

        /// <summary>
        /// One Context is shared by the whole walk: Items keeps each accepted shape's transformed
        /// figures with its own fill rule, and the counters feed SkipText and the info message.
        /// </summary>
        sealed class Context
        {
            public readonly List<(List<PolygonGeometry.PathFig> Figs, bool NonZero)> Items = new();
            public int Shapes, StrokeOnly, Unsupported, Invalid;
            public string SkipText()
            {
                var parts = new List<string>();
                if (StrokeOnly > 0) parts.Add($"{StrokeOnly} stroke-only (convert stroke to path first)");
                if (Unsupported > 0) parts.Add($"{Unsupported} unsupported (text, image, use, line)");
                if (Invalid > 0) parts.Add($"{Invalid} invalid");
                // Returns "" when nothing was skipped, otherwise a sentence with a leading space,
                // ready to append.
                return parts.Count == 0 ? "" : " Skipped: " + string.Join(", ", parts) + ".";
            }
        }

        static void Walk(XElement el, Matrix ctm, Style inherited, Context ctx, bool root = false)
        {
            string tag = el.Name.LocalName;
            // The skip check comes before style, and the hidden check before the transform, so
            // skipped or hidden subtrees add nothing and are not counted anywhere.
            if (SkipTrees.Contains(tag)) return;
            var style = ReadStyle(el, inherited);
            if (style.Hidden) return;
            // Avalonia matrices multiply row vectors, so local * ctm applies the element's own
            // transform first and the parent's after it.
            var m = ParseTransform(Attr(el, "transform")) * ctm;
            if (tag == "svg" && !root)    // nested <svg> has its own x/y viewport
                m = Matrix.CreateTranslation(Len(el, "x"), Len(el, "y")) * m;

            switch (tag)
            {
                case "svg": case "switch": case "a": case "g":
                    foreach (var c in el.Elements()) Walk(c, m, style, ctx);
                    break;
                case "path":
                    AddShape(Attr(el, "d"), m, style, ctx);
                    break;
                case "polygon": case "polyline":
                    var pts = Attr(el, "points")?.Trim();
                    // Prefixing M and appending Z turns the point list into path data, with extra
                    // pairs read as implicit line-tos, so a polyline is closed and filled like a
                    // polygon.
                    AddShape(string.IsNullOrEmpty(pts) ? null : "M" + pts + " Z", m, style, ctx);
                    break;
                case "rect":
                    AddShape(RectPath(el), m, style, ctx);
                    break;
                case "circle":
                    double r = Len(el, "r");
                    AddShape(EllipsePath(Len(el, "cx"), Len(el, "cy"), r, r), m, style, ctx);
                    break;
                case "ellipse":
                    AddShape(EllipsePath(Len(el, "cx"), Len(el, "cy"), Len(el, "rx"), Len(el, "ry")), m, style, ctx);
                    break;
                // Counted only; children of these elements are not visited.
                case "use": case "text": case "line": case "image":
                    ctx.Unsupported++;
                    break;
                default:
                    // Unknown elements are walked into, so shapes inside unrecognized wrappers
                    // still import.
                    foreach (var c in el.Elements()) Walk(c, m, style, ctx);
                    break;
            }
        }

        static void AddShape(string d, Matrix t, Style s, Context ctx)
        {
            // The fill check comes first, so an unfilled shape with bad data counts as
            // stroke-only, not invalid.
            if (s.FillNone) { ctx.StrokeOnly++; return; }
            var figs = d == null ? null : PolygonGeometry.ParsePath(d);
            if (figs == null) { ctx.Invalid++; return; }
            // Figures are moved into root coordinates here with the fully composed matrix.
            ctx.Items.Add((PolygonGeometry.TransformFigs(figs, t), s.NonZero));
            ctx.Shapes++;
        }

        static string RectPath(XElement el)
        {
            double x = Len(el, "x"), y = Len(el, "y"), w = Len(el, "width"), h = Len(el, "height");
            if (w <= 0 || h <= 0) return null;
            // A missing rx takes ry's value and the reverse, then each is clamped to half the
            // side. Width 100, height 40, rx="30": ry becomes 30, clamped to 20, and rx stays 30.
            bool hx = Attr(el, "rx") != null, hy = Attr(el, "ry") != null;
            double rx = Len(el, "rx"), ry = Len(el, "ry");
            if (!hx) rx = ry;
            if (!hy) ry = rx;
            rx = Math.Min(Math.Max(rx, 0), w / 2);
            ry = Math.Min(Math.Max(ry, 0), h / 2);
            // If either radius is zero, a plain four-edge rectangle is emitted.
            if (rx <= 0 || ry <= 0) return $"M{F(x)},{F(y)} H{F(x + w)} V{F(y + h)} H{F(x)} Z";
            // Starts after the top-left corner and walks clockwise on screen, with one sweep-1
            // quarter arc per corner.
            return $"M{F(x + rx)},{F(y)} H{F(x + w - rx)} A{F(rx)},{F(ry)} 0 0 1 {F(x + w)},{F(y + ry)} V{F(y + h - ry)} " +
                   $"A{F(rx)},{F(ry)} 0 0 1 {F(x + w - rx)},{F(y + h)} H{F(x + rx)} A{F(rx)},{F(ry)} 0 0 1 {F(x)},{F(y + h - ry)} " +
                   $"V{F(y + ry)} A{F(rx)},{F(ry)} 0 0 1 {F(x + rx)},{F(y)} Z";
        }

        /// <summary>
        /// Two half arcs, left point to right and back; a zero or negative radius yields null,
        /// which AddShape counts as invalid.
        /// </summary>
        static string EllipsePath(double cx, double cy, double rx, double ry) =>
            rx <= 0 || ry <= 0 ? null :
            $"M{F(cx - rx)},{F(cy)} A{F(rx)},{F(ry)} 0 1 0 {F(cx + rx)},{F(cy)} A{F(rx)},{F(ry)} 0 1 0 {F(cx - rx)},{F(cy)} Z";

        static Style ReadStyle(XElement el, Style inh)
        {
            // Declarations in the style attribute override presentation attributes of the same
            // name; malformed declarations without ':' are dropped.
            var css = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var decl in (Attr(el, "style") ?? "").Split(';'))
            {
                var kv = decl.Split(':', 2);
                if (kv.Length == 2) css[kv[0].Trim()] = kv[1].Trim();
            }
            string Get(string nm) => css.TryGetValue(nm, out var v) ? v : Attr(el, nm);
            var fill = Get("fill");
            var fillRule = Get("fill-rule");
            var display = Get("display");
            var visibility = Get("visibility");
            // Only "none" or "transparent" means unfilled; any other value, colors or url(...)
            // included, counts as filled. An absent fill inherits.
            bool fillNone = fill == null ? inh.FillNone
                : fill.Equals("none", StringComparison.OrdinalIgnoreCase)
                  || fill.Equals("transparent", StringComparison.OrdinalIgnoreCase);
            // Any fill-rule other than evenodd is treated as nonzero.
            bool nonZero = fillRule == null ? inh.NonZero
                : !fillRule.Equals("evenodd", StringComparison.OrdinalIgnoreCase);
            bool hidden = inh.Hidden || (display?.Equals("none", StringComparison.OrdinalIgnoreCase) == true)
                || (visibility?.Equals("hidden", StringComparison.OrdinalIgnoreCase) == true);
            return new Style(fillNone, nonZero, hidden);
        }

        static Matrix ParseTransform(string s)
        {
            var m = Matrix.Identity;
            if (string.IsNullOrWhiteSpace(s)) return m;
            // Functions compose in list order with each new one premultiplied, so the rightmost
            // acts on points first: "translate(10) scale(2)" scales, then translates.
            foreach (Match fn in Regex.Matches(s, @"(matrix|translate|scale|rotate|skewX|skewY)\s*\(([^)]*)\)"))
            {
                // Numbers are picked out by regex, so comma and whitespace separators both work; a
                // matrix with fewer than 6 numbers becomes identity.
                double[] a = Regex.Matches(fn.Groups[2].Value, @"[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?")
                    .Select(x => double.Parse(x.Value, CultureInfo.InvariantCulture)).ToArray();
                double d(int i, double def = 0) => i < a.Length ? a[i] : def;
                var local = fn.Groups[1].Value switch
                {
                    "matrix" when a.Length >= 6 => new Matrix(a[0], a[1], a[2], a[3], a[4], a[5]),
                    "translate" => Matrix.CreateTranslation(d(0), d(1)),
                    "scale" => Matrix.CreateScale(d(0, 1), d(1, d(0, 1))),
                    "rotate" => Matrix.CreateTranslation(-d(1), -d(2)) * Matrix.CreateRotation(d(0) * Math.PI / 180) * Matrix.CreateTranslation(d(1), d(2)),
                    "skewX" => new Matrix(1, 0, Math.Tan(d(0) * Math.PI / 180), 1, 0, 0),
                    "skewY" => new Matrix(1, Math.Tan(d(0) * Math.PI / 180), 0, 1, 0, 0),
                    _ => Matrix.Identity
                };
                m = local * m;
            }
            return m;
        }

        static string Attr(XElement el, string name) => el.Attribute(name)?.Value;

        static double Len(XElement el, string name)
        {
            var v = Attr(el, name);
            // Only the leading number is read and any unit suffix is dropped, so "12.5px" gives
            // 12.5 and "50%" gives 50; missing or non-numeric text gives 0.
            var m = Regex.Match(v ?? "", @"^\s*[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?");
            return m.Success ? double.Parse(m.Value, CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark in path data; up to four decimals,
        /// trailing zeros dropped: 2.5 gives "2.5", 1/3 gives "0.3333".
        /// </summary>
        static string F(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
    }
}
