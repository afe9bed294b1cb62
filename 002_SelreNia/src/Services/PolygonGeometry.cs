/*
 * Turns button outlines into drawable shapes. An outline is either a polygon of relative x,y pairs
 * or a path text that starts with M or m. BuildGeometry, BuildSvgPath and CreateControl use the
 * path when it parses; otherwise they use the polygon, or polygonBase when the polygon does not
 * parse. Polygons go through ParsePoints, are scaled and rounded into Corner records by
 * BuildCorners, and are then drawn by ToGeometry or ToSvgPath. Paths go through ParsePath, which
 * reduces every command to lines and cubics in PathFig lists; those lists are then scaled,
 * transformed or normalized into the unit box. All number parsing and formatting uses the
 * invariant culture, so the text reads the same in any locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;

namespace SelreNia.Services;

/// <summary>
/// Конвертер полигонов формы кнопки в геометрию и SVG, сглаженную в уголках.
///
/// Формат координат полигона: пары "x,y", разделённые пробелами или ';',
/// точки перечисляются по кругу. Координаты заданы в долях 0…1, поэтому форма
/// не зависит от размера кнопки.
///
/// Угол полигона скругляется дугой заданного радиуса; отступ дуги от вершины
/// не превышает половины более короткой из примыкающих сторон.
/// </summary>
public static class PolygonGeometry
{
    /// <summary>
    /// One vertex after rounding. The outline runs straight to Start and then arcs with Radius to
    /// End. Radius 0 marks a sharp corner, where Start and End are both the vertex itself.
    /// </summary>
    public readonly record struct Corner(Point Start, Point End, double Radius, bool Clockwise);

    /// <summary>
    /// Разбор полигона в точки. Null, если текст не является полигоном
    /// правильной формы: форма в таком случае считается не заданной.
    /// </summary>
    public static List<Point>? ParsePoints(string? text)
    {
        // Null, empty or whitespace-only text means no polygon.
        if (string.IsNullOrWhiteSpace(text))
            return null;
        var points = new List<Point>();
        // Any run of spaces, semicolons, tabs or line breaks separates points, so "0,0; 1,0;1,1"
        // and "0,0 1,0 1,1" parse the same.
        foreach (var raw in text.Split(new[] { ' ', ';', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = raw.Split(',');
            // Each token must be exactly one x,y pair. A lone number or an extra comma rejects the
            // whole text; the point is not skipped.
            if (parts.Length != 2)
                return null;
            // The invariant culture keeps the decimal separator a dot, which leaves the comma free
            // to split the pair.
            if (!double.TryParse(parts[0], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var x) ||
                !double.TryParse(parts[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var y))
                return null;
            points.Add(new Point(x, y));
        }
        // Fewer than three points cannot enclose an area, so they also count as no polygon.
        return points.Count >= 3 ? points : null;
    }

    public static bool IsValid(string? text) => ParsePoints(text) != null;

    /// <summary>
    /// Writes the format that ParsePoints reads: space-separated x,y pairs with at most four
    /// decimals and no trailing zeros. For example, (0.5, 1) becomes "0.5,1" and 0.123456 becomes
    /// "0.1235".
    /// </summary>
    public static string FormatPoints(IEnumerable<Point> pts)
    {
        var sb = new StringBuilder();
        foreach (var p in pts)
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(p.X.ToString("0.####", CultureInfo.InvariantCulture)).Append(',')
              .Append(p.Y.ToString("0.####", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Углы с радиусами, масштабированные под размер прямоугольника.
    /// </summary>
    public static List<Corner> BuildCorners(string? text, double width, double height, double radius, string? fallbackText)
    {
        // Relative points come from text, or from fallbackText when text is not a valid polygon.
        // They are scaled to pixels, so (0.5, 1) in a 200x40 box becomes (100, 40).
        var src = ParsePoints(text) ?? ParsePoints(fallbackText)!;
        var pts = new List<Point>(src.Count);
        foreach (var p in src)
            pts.Add(new Point(p.X * width, p.Y * height));

        var corners = new List<Corner>(pts.Count);
        var n = pts.Count;
        // Each vertex is rounded on its own. Neighbours are taken cyclically, so vertex 0 uses the
        // last point as its predecessor.
        for (var i = 0; i < n; i++)
        {
            var prev = pts[(i - 1 + n) % n];
            var cur = pts[i];
            var next = pts[(i + 1) % n];
            var toPrev = prev - cur;
            var toNext = next - cur;
            var lenPrev = Math.Sqrt(toPrev.X * toPrev.X + toPrev.Y * toPrev.Y);
            var lenNext = Math.Sqrt(toNext.X * toNext.X + toNext.Y * toNext.Y);
            // With no rounding requested, or with a repeated point that gives a zero-length side,
            // the corner stays sharp so the outline still passes through the vertex.
            if (radius <= 0 || lenPrev < 1e-6 || lenNext < 1e-6)
            {
                corners.Add(new Corner(cur, cur, 0, true));
                continue;
            }

            // The dot product gives the interior angle. The clamp stops rounding error from
            // pushing the cosine outside the range Acos accepts.
            var cosA = (toPrev.X * toNext.X + toPrev.Y * toNext.Y) / (lenPrev * lenNext);
            var angle = Math.Acos(Math.Clamp(cosA, -1, 1));
            // An angle near zero (a spike that folds back) or near π (collinear points) makes the
            // tangent-based distance degenerate, so the vertex stays sharp.
            if (angle < 1e-3 || Math.PI - angle < 1e-3)
            {
                corners.Add(new Corner(cur, cur, 0, true));
                continue;
            }

            // The arc touches each side at radius / tan(angle/2) from the vertex. That distance is
            // capped at half the shorter side so arcs at neighbouring corners never overlap, and
            // the radius is then recomputed from the capped distance. Example: a right angle with
            // radius 10 and sides 100 and 12 gives dist = min(10, 6) = 6 and r = 6.
            var tanHalf = Math.Tan(angle / 2);
            var dist = Math.Min(radius / tanHalf, Math.Min(lenPrev, lenNext) / 2);
            var r = dist * tanHalf;
            // The tangent points lie on the two sides, dist away from the vertex.
            var start = cur + toPrev * (dist / lenPrev);
            var end = cur + toNext * (dist / lenNext);
            // Направление обхода дуги — по знаку векторного произведения
            // входящей и исходящей сторон угла.
            var vA = cur - prev;
            var vB = next - cur;
            // With y pointing down, a positive value is a visually clockwise turn. The arc
            // therefore bends the same way as the outline at this vertex, whether the corner is
            // convex or concave.
            var clockwise = vA.X * vB.Y - vA.Y * vB.X > 0;
            corners.Add(new Corner(start, end, r, clockwise));
        }
        return corners;
    }

    public static Geometry ToGeometry(List<Corner> corners)
    {
        // The figure starts at the last corner's End. Each corner then adds a line to its Start
        // and, if rounded, an arc to its End, so the final arc lands back on StartPoint. The list
        // must hold at least one corner.
        var figure = new PathFigure
        {
            StartPoint = corners[^1].End,
            IsClosed = true,
            IsFilled = true
        };
        // Creates the segment collection only when the figure has none yet.
        figure.Segments ??= new PathSegments();
        foreach (var c in corners)
        {
            figure.Segments.Add(new LineSegment { Point = c.Start });
            // A sharp corner adds only the line, because its Start equals its End.
            if (c.Radius > 0)
                figure.Segments.Add(new ArcSegment
                {
                    Point = c.End,
                    Size = new Size(c.Radius, c.Radius),
                    SweepDirection = c.Clockwise ? SweepDirection.Clockwise : SweepDirection.CounterClockwise
                });
        }
        var geometry = new PathGeometry();
        geometry.Figures ??= new PathFigures();
        geometry.Figures.Add(figure);
        return geometry;
    }

    public static string ToSvgPath(List<Corner> corners)
    {
        // Coordinates get at most two decimals, so 12.345 becomes "12.35".
        static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        var sb = new StringBuilder();
        var first = corners[^1].End;
        sb.Append('M').Append(N(first.X)).Append(',').Append(N(first.Y));
        foreach (var c in corners)
        {
            sb.Append(" L").Append(N(c.Start.X)).Append(',').Append(N(c.Start.Y));
            // The arc flags are x-axis rotation 0 and large-arc 0, since a corner arc spans less
            // than half a turn. Sweep 1 means clockwise, matching ToGeometry.
            if (c.Radius > 0)
                sb.Append(" A").Append(N(c.Radius)).Append(',').Append(N(c.Radius))
                  .Append(" 0 0 ").Append(c.Clockwise ? '1' : '0').Append(' ')
                  .Append(N(c.End.X)).Append(',').Append(N(c.End.Y));
        }
        // Z closes the figure back to the M point, which is where the last arc ends.
        sb.Append(" Z");
        return sb.ToString();
    }

    // ------------------------------------------------------------------
    //  Произвольные фигуры (SVG path с кривыми)
    // ------------------------------------------------------------------

    /// <summary>
    /// Граница фигуры в записи SVG — 'M'/'m' в начале. Такие тексты уходят
    /// в парсер кривых Безье; остальное считается полигоном.
    /// </summary>
    public static bool IsPathText(string? text)
    {
        // Leading whitespace is ignored. A text whose first visible character is M or m is never
        // read as a polygon, even when it fails to parse as a path.
        var t = text?.TrimStart();
        return !string.IsNullOrEmpty(t) && (t[0] == 'M' || t[0] == 'm');
    }

    /// <summary>
    /// Корректна ли форма в любой из поддерживаемых записей: полигон из
    /// пар координат либо SVG path с кривыми.
    /// </summary>
    public static bool IsValidShape(string? text) =>
        IsPathText(text) ? NormalizePath(text) != null : IsValid(text);

    /// <summary>
    /// The segment's start point is implicit: it is the previous segment's End or the figure's
    /// Start. A line stores End in all three slots and sets IsLine.
    /// </summary>
    public readonly record struct PathSeg(Point C1, Point C2, Point End, bool IsLine);

    /// <summary>
    /// One subpath: the point from its M command and the segments that follow. It is always drawn
    /// closed.
    /// </summary>
    public sealed class PathFig
    {
        public Point Start;
        public List<PathSeg> Segs = new();
    }

    /// <summary>
    /// Разбор поддерживаемого подмножества SVG-path: 'M', 'L', 'H', 'V',
    /// 'C', 'S', 'Q', 'T', 'A', 'Z' и их строчные варианты. Дуги
    /// разворачиваются в кубические кривые (<see cref="ArcToCubics"/>).
    /// </summary>
    public static List<PathFig>? ParsePath(string? text)
    {
        // The whole text is read in one pass, using the index i shared with the local reader
        // functions below.
        if (!IsPathText(text))
            return null;
        var s = text!;
        var i = 0;
        var figs = new List<PathFig>();
        PathFig? fig = null;
        // cur is the pen position that relative coordinates add to. lastCubic and prevQ keep the
        // last control points for the S and T reflections.
        var cur = new Point();
        var lastCubic = new Point();
        var prevQ = new Point();
        char cmd = ' ';
        char prevCmd = ' ';

        while (true)
        {
            SkipSeparators();
            if (i >= s.Length)
                break;
            // A letter starts a new command. Bare numbers repeat the previous command; numbers
            // before any command, or right after Z, are rejected.
            if (char.IsLetter(s[i]))
                cmd = s[i++];
            else if (cmd is ' ' or 'Z' or 'z')
                return null;

            var rel = char.IsLower(cmd);
            var up = char.ToUpperInvariant(cmd);
            // Drawing needs an open figure, so the text must start with M.
            if (up != 'M' && fig == null)
                return null;

            switch (up)
            {
                case 'M':
                    if (!ReadPoint(rel, out var m0))
                        return null;
                    fig = new PathFig { Start = m0 };
                    figs.Add(fig);
                    cur = m0;
                    // Extra pairs after M are lines: "M0,0 10,0 10,10" draws two lines. A
                    // lowercase m continues as a relative l.
                    cmd = rel ? 'l' : 'L';
                    break;
                case 'L':
                    if (!ReadPoint(rel, out var lp))
                        return null;
                    AddLine(lp);
                    break;
                case 'H':
                    if (!ReadNumber(out var hx))
                        return null;
                    AddLine(new Point(rel ? cur.X + hx : hx, cur.Y));
                    break;
                case 'V':
                    if (!ReadNumber(out var vy))
                        return null;
                    AddLine(new Point(cur.X, rel ? cur.Y + vy : vy));
                    break;
                case 'C':
                {
                    // In relative form, all three points are offsets from the segment's start o,
                    // not from each other.
                    var o = cur;
                    if (!ReadPoint(rel, out var c1) || !ReadPoint(rel, out var c2))
                        return null;
                    cur = o;
                    if (!ReadPoint(rel, out var ce))
                        return null;
                    cur = o;
                    AddCubic(c1, c2, ce);
                    break;
                }
                case 'S':
                {
                    var o = cur;
                    // The first control point is the previous cubic's second control point,
                    // reflected through cur, but only when the previous command was C or S;
                    // otherwise it is cur. Example: cur (10,0) and lastCubic (8,2) give c1
                    // (12,-2).
                    var refl = prevCmd is 'C' or 'S';
                    var c1 = refl ? new Point(2 * cur.X - lastCubic.X, 2 * cur.Y - lastCubic.Y) : cur;
                    if (!ReadPoint(rel, out var c2) || !ReadPoint(rel, out var ce))
                        return null;
                    cur = o;
                    AddCubic(c1, c2, ce);
                    break;
                }
                case 'Q':
                case 'T':
                {
                    var o = cur;
                    Point ctrl;
                    if (up == 'Q')
                    {
                        if (!ReadPoint(rel, out ctrl))
                            return null;
                        cur = o;
                    }
                    else
                    {
                        // T reflects prevQ, the quadratic control point rather than the lifted
                        // cubic one, so chains of T segments stay exact.
                        var refl = prevCmd is 'Q' or 'T';
                        ctrl = refl ? new Point(2 * cur.X - prevQ.X, 2 * cur.Y - prevQ.Y) : cur;
                    }
                    if (!ReadPoint(rel, out var qc))
                        return null;
                    // The quadratic is raised to a cubic by placing each control point two thirds
                    // of the way from an end toward the quadratic control. Example: start (0,0),
                    // control (3,3) and end (6,0) give (2,2) and (4,2).
                    cur = o;
                    // квадратичная кривая, поднятая до кубической
                    AddCubic(cur + (ctrl - cur) * (2.0 / 3.0), qc + (ctrl - qc) * (2.0 / 3.0), qc);
                    prevQ = ctrl;
                    break;
                }
                case 'A':
                {
                    // Flags are single 0 or 1 characters, so in "a5,5 0 0110,10" large is 0, sweep
                    // is 1 and the end point is 10,10.
                    if (!ReadNumber(out var rx) || !ReadNumber(out var ry) || !ReadNumber(out var rot)
                        || !ReadFlag(out var large) || !ReadFlag(out var sweep))
                        return null;
                    var o = cur;
                    if (!ReadPoint(rel, out var ae))
                        return null;
                    // The arc goes through the same AddLine and AddCubic as other commands. It may
                    // add one line, several cubics, or nothing when the start and end coincide.
                    ArcToCubics(o, rx, ry, rot, large, sweep, ae, AddLine, AddCubic);
                    // cur is set here because an arc of zero length adds no segment to move the
                    // pen.
                    cur = ae;
                    break;
                }
                case 'Z':
                    // Z only returns the pen to the figure start; every figure is drawn closed
                    // anyway. A command that follows without an M continues the same figure.
                    cur = fig!.Start;
                    break;
                default:
                    return null;
            }
            prevCmd = up;
        }

        // Figures that only move, such as a trailing "M5,5", are dropped. A text with no segments
        // at all counts as no path.
        figs.RemoveAll(f => f.Segs.Count == 0);
        return figs.Count > 0 ? figs : null;

        // --- разбор чисел SVG (разделители — запятые и пробелы, числа слитные) ---

        void SkipSeparators()
        {
            while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == ','))
                i++;
        }

        bool ReadNumber(out double value)
        {
            SkipSeparators();
            var start = i;
            if (i < s.Length && (s[i] == '+' || s[i] == '-'))
                i++;
            var dot = false;
            var digits = false;
            // The scan takes a sign, digits and at most one dot, so "1.5.5" reads as 1.5 and then
            // .5, and "-3-4" reads as -3 and then -4.
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' && !dot))
            {
                if (s[i] == '.')
                    dot = true;
                else
                    digits = true;
                i++;
            }
            // An exponent is taken only when a digit follows e or E, with an optional sign.
            // Otherwise the index returns to the e.
            if (digits && i < s.Length && (s[i] == 'e' || s[i] == 'E'))
            {
                var expStart = i;
                i++;
                if (i < s.Length && (s[i] == '+' || s[i] == '-'))
                    i++;
                if (i < s.Length && char.IsDigit(s[i]))
                {
                    while (i < s.Length && char.IsDigit(s[i]))
                        i++;
                }
                else
                {
                    i = expStart;
                }
            }
            // Without any digit, such as a lone sign or dot, the index is restored so nothing is
            // consumed and the caller fails.
            if (!digits)
            {
                i = start;
                value = 0;
                return false;
            }
            return double.TryParse(s.AsSpan(start, i - start), NumberStyles.Float,
                CultureInfo.InvariantCulture, out value);
        }

        bool ReadFlag(out bool value)
        {
            SkipSeparators();
            value = false;
            if (i >= s.Length || s[i] != '0' && s[i] != '1')
                return false;
            value = s[i++] == '1';
            return true;
        }

        bool ReadPoint(bool relative, out Point point)
        {
            point = default;
            if (!ReadNumber(out var x) || !ReadNumber(out var y))
                return false;
            // Relative points are offsets from cur, the pen position before this segment.
            point = relative ? new Point(cur.X + x, cur.Y + y) : new Point(x, y);
            return true;
        }

        void AddLine(Point p)
        {
            fig!.Segs.Add(new PathSeg(p, p, p, true));
            cur = p;
        }

        void AddCubic(Point first, Point second, Point p)
        {
            fig!.Segs.Add(new PathSeg(first, second, p, false));
            // Keeps the second control point for a later S reflection.
            lastCubic = second;
            cur = p;
        }
    }

    /// <summary>
    /// Дуга эллипса в кубические кривые по параметризации центра из SVG 1.1:
    /// не больше четверти оборота на кривую, последняя кривая заканчивается
    /// точно в конечной точке дуги.
    /// </summary>
    private static void ArcToCubics(Point a, double rx, double ry, double rot,
        bool large, bool sw, Point b, Action<Point> line, Action<Point, Point, Point> curve)
    {
        // Signed angle from u to v in (-π, π], found from their cross and dot products.
        static double Ang(double ux, double uy, double vx, double vy) =>
            Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);

        rx = Math.Abs(rx);
        ry = Math.Abs(ry);
        // An arc whose start equals its end draws nothing.
        if (a == b)
            return;
        // A zero radius turns the arc into a straight line to b.
        if (rx < 1e-12 || ry < 1e-12)
        {
            line(b);
            return;
        }
        var phi = rot * Math.PI / 180;
        var cos = Math.Cos(phi);
        var sin = Math.Sin(phi);
        // Half the chord, rotated by -phi into the ellipse's axis frame, gives (x1, y1).
        var dx = (a.X - b.X) / 2;
        var dy = (a.Y - b.Y) / 2;
        var x1 = cos * dx + sin * dy;
        var y1 = -sin * dx + cos * dy;
        var lam = x1 * x1 / (rx * rx) + y1 * y1 / (ry * ry);
        // lam > 1 means the radii cannot reach b. Both radii grow by sqrt(lam), which makes num
        // zero and puts the centre on the chord midpoint. Example: rx = ry = 1 with a chord of 4
        // gives x1 = -2, lam = 4 and radii 2.
        if (lam > 1)
        {
            var r = Math.Sqrt(lam);
            rx *= r;
            ry *= r;
        }
        var num = rx * rx * ry * ry - rx * rx * y1 * y1 - ry * ry * x1 * x1;
        var den = rx * rx * y1 * y1 + ry * ry * x1 * x1;
        // Equal large and sweep flags put the centre on one side of the chord, and different flags
        // on the other. Math.Max absorbs a slightly negative num caused by rounding.
        var cp = ((large == sw) ? -1 : 1) * Math.Sqrt(Math.Max(0.0, num / den));
        var cx1 = cp * rx * y1 / ry;
        var cy1 = -cp * ry * x1 / rx;
        var cx = cos * cx1 - sin * cy1 + (a.X + b.X) / 2;
        var cy = sin * cx1 + cos * cy1 + (a.Y + b.Y) / 2;
        // Maps a unit-circle point (cos, sin) onto the rotated ellipse around (cx, cy).
        Point Map(double sc, double st) => new(cx + cos * rx * sc - sin * ry * st, cy + sin * rx * sc + cos * ry * st);

        var th1 = Ang(1, 0, (x1 - cx1) / rx, (y1 - cy1) / ry);
        var dTh = Ang((x1 - cx1) / rx, (y1 - cy1) / ry, (-x1 - cx1) / rx, (-y1 - cy1) / ry);
        // The sweep flag fixes the direction: sweep 0 needs a negative dTh and sweep 1 a positive
        // one, so a full turn is added or removed.
        if (!sw && dTh > 0)
            dTh -= 2 * Math.PI;
        else if (sw && dTh < 0)
            dTh += 2 * Math.PI;

        // Each cubic covers at most a quarter turn. The epsilon keeps an exact 90° arc as one
        // piece, and a 180° arc gives n = 2 with inc = 90°.
        var n = Math.Max(1, (int)Math.Ceiling(Math.Abs(dTh) / (Math.PI / 2) - 1e-9));
        var inc = dTh / n;
        // Control distance along the tangent for a unit-circle arc: about 0.5523 for a 90° piece.
        var tan = 4.0 / 3.0 * Math.Tan(inc / 4);
        for (var k = 0; k < n; k++)
        {
            var t1 = th1 + k * inc;
            var t2 = t1 + inc;
            var c1 = Math.Cos(t1);
            var s1 = Math.Sin(t1);
            var c2 = Math.Cos(t2);
            var s2 = Math.Sin(t2);
            // The last piece ends exactly at b, so rounding in Map leaves no gap before the next
            // segment.
            var end = k == n - 1 ? b : Map(c2, s2);
            curve(Map(c1 - tan * s1, s1 + tan * c1), Map(c2 + tan * s2, s2 - tan * c2), end);
        }
    }

    /// <summary>
    /// Путь фигуры, нормализованный в рабочую область: координаты — доли
    /// [0,1], сегменты — прямые и кубические кривые.
    /// </summary>
    public static string? NormalizePath(string? text)
    {
        var figs = ParsePath(text);
        // Returns null when the text is not a path, fails to parse or has a flat bounding box.
        return figs == null ? null : NormalizeFigs(figs, out _);
    }

    /// <summary>
    /// Нормализованная запись фигур: координаты приводятся к долям
    /// габаритного прямоугольника, aspect — отношение его ширины к высоте.
    /// Габариты кривых оцениваются по промежуточным точкам. Null, если
    /// фигура вырождена.
    /// </summary>
    public static string NormalizeFigs(List<PathFig> figs, out double aspect)
    {
        // Rounds to four decimals before formatting, so 0.33333 becomes "0.3333".
        static string F(double v) =>
            Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);
        static string P(Point v) => F(v.X) + "," + F(v.Y);

        aspect = 1;
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;

        void Add(Point v)
        {
            minX = Math.Min(minX, v.X); minY = Math.Min(minY, v.Y);
            maxX = Math.Max(maxX, v.X); maxY = Math.Max(maxY, v.Y);
        }

        // The bounding box covers all figures. For cubics, it uses the end points plus 15 samples
        // at t = k/16, not the control points, which can lie outside the curve.
        foreach (var f in figs)
        {
            var prev = f.Start;
            Add(prev);
            foreach (var seg in f.Segs)
            {
                if (!seg.IsLine)
                    for (var k = 1; k < 16; k++)
                        Add(Bezier(prev, seg.C1, seg.C2, seg.End, k / 16.0));
                Add(seg.End);
                prev = seg.End;
            }
        }

        var w = maxX - minX;
        var hgt = maxY - minY;
        // A box with zero width or height, such as a point or a straight line, cannot be
        // normalized.
        if (w < 1e-9 || hgt < 1e-9)
            return null!;
        // For example, a source box 200 wide and 50 tall gives an aspect of 4.
        aspect = w / hgt;
        var sb = new StringBuilder();
        // Each axis is scaled to [0,1] on its own, which stretches the shape into a square; the
        // aspect keeps the lost proportion.
        Point N(Point p) => new((p.X - minX) / w, (p.Y - minY) / hgt);
        foreach (var f in figs)
        {
            if (sb.Length > 0)
                sb.Append(' ');
            sb.Append('M').Append(P(N(f.Start)));
            foreach (var seg in f.Segs)
                if (seg.IsLine)
                    sb.Append(" L").Append(P(N(seg.End)));
                else
                    sb.Append(" C").Append(P(N(seg.C1))).Append(' ')
                        .Append(P(N(seg.C2))).Append(' ').Append(P(N(seg.End)));
            sb.Append(" Z");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Фигуры, перенесённые матрицей.
    /// </summary>
    public static List<PathFig> TransformFigs(List<PathFig> figs, Matrix m)
    {
        // Builds new figures and leaves the input unchanged. Every stored point goes through the
        // matrix, so affine maps keep the cubics exact.
        var result = new List<PathFig>(figs.Count);
        foreach (var f in figs)
        {
            var nf = new PathFig { Start = f.Start.Transform(m) };
            foreach (var s in f.Segs)
                nf.Segs.Add(new PathSeg(s.C1.Transform(m), s.C2.Transform(m), s.End.Transform(m), s.IsLine));
            result.Add(nf);
        }
        return result;
    }

    private static Point Bezier(Point p0, Point c1, Point c2, Point p3, double t)
    {
        var u = 1 - t;
        // Cubic Bézier in Bernstein form: t = 0 gives p0 and t = 1 gives p3.
        return p0 * (u * u * u) + c1 * (3 * u * u * t) + c2 * (3 * u * t * t) + p3 * (t * t * t);
    }

    private static List<PathFig> ScalePath(List<PathFig> figs, double width, double height)
    {
        // Converts unit-box coordinates to pixels per axis, so (0.5, 0.25) in a 200x40 box becomes
        // (100, 10).
        Point S(Point p) => new(p.X * width, p.Y * height);
        var result = new List<PathFig>(figs.Count);
        foreach (var f in figs)
        {
            var nf = new PathFig { Start = S(f.Start) };
            foreach (var s in f.Segs)
                nf.Segs.Add(new PathSeg(S(s.C1), S(s.C2), S(s.End), s.IsLine));
            result.Add(nf);
        }
        return result;
    }

    private static Geometry PathToGeometry(List<PathFig> figs, bool evenOdd)
    {
        // With even-odd fill, an inner figure cuts a hole. With non-zero fill, it cuts a hole only
        // when wound against the outer figure.
        var g = new PathGeometry { FillRule = evenOdd ? FillRule.EvenOdd : FillRule.NonZero };
        foreach (var f in figs)
        {
            var fig = new PathFigure { StartPoint = f.Start, IsClosed = true, IsFilled = true };
            foreach (var s in f.Segs)
                fig.Segments!.Add(s.IsLine
                    ? new LineSegment { Point = s.End }
                    : new BezierSegment { Point1 = s.C1, Point2 = s.C2, Point3 = s.End });
            g.Figures!.Add(fig);
        }
        return g;
    }

    private static string PathToSvg(List<PathFig> figs)
    {
        static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        static string P(Point v) => N(v.X) + "," + N(v.Y);
        var sb = new StringBuilder();
        foreach (var f in figs)
        {
            if (sb.Length > 0)
                sb.Append(' ');
            sb.Append('M').Append(P(f.Start));
            foreach (var s in f.Segs)
                if (s.IsLine)
                    sb.Append(" L").Append(P(s.End));
                else
                    sb.Append(" C").Append(P(s.C1)).Append(' ').Append(P(s.C2)).Append(' ').Append(P(s.End));
            sb.Append(" Z");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Геометрия фигуры под текущий размер кнопки: SVG path с кривыми либо
    /// полигон со скруглёнными углами через <see cref="BuildCorners"/>.
    /// </summary>
    public static Geometry BuildGeometry(string? polygon, string? path, string? polygonBase,
        double width, double height, double cornerRadius, bool evenOdd = false)
    {
        // A non-empty path that parses is used first; otherwise the polygon is used, falling back
        // to polygonBase. Corner rounding applies only to polygons.
        var figs = string.IsNullOrEmpty(path) ? null : ParsePath(path);
        if (figs != null)
            return PathToGeometry(ScalePath(figs, width, height), evenOdd);
        var clip = ToGeometry(BuildCorners(polygon, width, height, cornerRadius, polygonBase));
        // The polygon gets the same fill rule as a path would.
        if (clip is PathGeometry pg)
            pg.FillRule = evenOdd ? FillRule.EvenOdd : FillRule.NonZero;
        return clip;
    }

    /// <summary>
    /// SVG-запись фигуры под текущий размер кнопки.
    /// </summary>
    public static string BuildSvgPath(string? polygon, string? path, string? polygonBase,
        double width, double height, double cornerRadius)
    {
        var figs = string.IsNullOrEmpty(path) ? null : ParsePath(path);
        // Chooses the source the same way as BuildGeometry, so this text matches the drawn shape.
        return figs == null
            ? ToSvgPath(BuildCorners(polygon, width, height, cornerRadius, polygonBase))
            : PathToSvg(ScalePath(figs, width, height));
    }

    /// <summary>
    /// Контрол фигуры: заливка и обводка по границе. Обводка удвоенной
    /// толщины обрезается по самой фигуре, так что видна только её
    /// внутренняя половина.
    /// </summary>
    public static Panel CreateControl(string? polygon, string? path, string? polygonBase,
        double width, double height, double cornerRadius, IBrush fill, IBrush? stroke, double strokeWidth,
        bool evenOdd = false)
    {
        var hasStroke = strokeWidth > 0 && stroke != null;
        var baseBorder = new Path
        {
            Data = BuildGeometry(polygon, path, polygonBase, width, height, cornerRadius, evenOdd),
            Fill = fill,
            Stroke = hasStroke ? stroke : null,
            StrokeThickness = hasStroke ? strokeWidth * 2 : 0,
            Width = width,
            Height = height
        };
        if (hasStroke)
            baseBorder.Clip = BuildGeometry(polygon, path, polygonBase, width, height, cornerRadius, evenOdd);
        var clipPanel = new Panel { Width = width, Height = height, ClipToBounds = false };
        clipPanel.Children.Add(baseBorder);
        return clipPanel;
    }
}
