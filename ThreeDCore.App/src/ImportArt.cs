/*
 * Turns images and simple SVG files into meshes. For a lithophane, the image's pixel size sets a
 * sample grid through Core.Lithophane.GridFor, GrayGrid resamples the picture onto that grid as
 * brightness values, and Core.Lithophane.Build makes the slab from them. For SVG, Collect walks
 * the XML tree recursively: it builds each supported shape as a Skia path, applies the transforms
 * accumulated from its ancestors and appends it to one shared path. SvgFlat then scales that path
 * to the requested width, Contours flattens it into closed polylines in millimetres centred on the
 * origin, and Primitives.Triangulate builds the mesh.
 */
using System.IO;
using System.Numerics;
using System.Xml.Linq;
using SkiaSharp;
using ThreeDCore.Core;

namespace ThreeDCore.App;

/// <summary>Plne rovine z rastrov a vektorov: fotografia do litofanu, jednoduche SVG cez obrysy.</summary>
public static class ImportArt
{
    /// <summary>Nacita obrazok a vrati sedo tonovu mriezku w x h hodnot 0 az 1 (1 = biela).</summary>
    public static float[,] GrayGrid(string imagePath, int w, int h)
    {
        using var src = SKBitmap.Decode(imagePath) ?? throw new InvalidDataException($"obrazok sa nepodarilo nacitat: {Path.GetFileName(imagePath)}");
        // Drawing into a rectangle of exactly w x h stretches the source to fill the grid, so the
        // caller's w and h decide the aspect ratio.
        using var resized = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(resized))
        {
            // Clearing to white first makes any area the source leaves uncovered or transparent
            // read as white.
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(src, new SKRect(0, 0, w, h),
                new SKPaint { FilterQuality = SKFilterQuality.High });
        }

        // Indexed [row, column], so height comes first.
        var grid = new float[h, w];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var c = resized.GetPixel(x, y);
                // Alpha blends the value toward white, e.g. a = 0.5 and luma 0.2 give 0.2 * 0.5 +
                // 0.5 = 0.6; a fully transparent pixel gives 1 whatever its colour.
                float a = c.Alpha / 255f;                              // priesvitne = biela (nulova hrubka)
                // Rec. 709 luma weights, so pure green (0, 255, 0) gives 0.7152.
                float luma = (0.2126f * c.Red + 0.7152f * c.Green + 0.0722f * c.Blue) / 255f;
                grid[y, x] = luma * a + (1f - a);
            }
        return grid;
    }

    /// <summary>Fotografia do litofanovej dosky.</summary>
    public static Mesh Lithophane(string imagePath, Lithophane.Options o)
    {
        // The image is decoded here only to read its pixel size; GrayGrid decodes it again at the
        // grid size GridFor picks.
        using var src = SKBitmap.Decode(imagePath) ?? throw new InvalidDataException("obrazok sa nepodarilo nacitat");
        var (w, h) = Core.Lithophane.GridFor(src.Width, src.Height, o.WidthMm, 0.3, 600);
        return Core.Lithophane.Build(GrayGrid(imagePath, w, h), o);
    }

    /// <summary>Jednoduche SVG: tvary sa zlozia do obrysov, zmeraju na zadanu sirku v mm a trianguluju.
    /// Bezierove krivky sa vzorkuju. Textove prvky nenacitava.</summary>
    public static Mesh SvgFlat(string svgPath, double widthMm)
    {
        var doc = XDocument.Load(svgPath);
        var root = doc.Root ?? throw new InvalidDataException("prazdne SVG");
        using var path = new SKPath();
        // All shapes, from every depth of the tree, are merged into this one path in document
        // coordinates.
        Collect(root, SKMatrix.Identity, path);
        if (path.IsEmpty) throw new InvalidDataException("V SVG nie su ziadne tvary (path / rect / circle / polygon).");

        // TightBounds follows the curves themselves rather than their control points, so the width
        // used for scaling is the visible width.
        var bounds = path.TightBounds;
        if (bounds.Width <= 0 || bounds.Height <= 0) throw new InvalidDataException("SVG ma nulovy rozmer.");
        // One factor serves both axes, so proportions are kept: a drawing 200 units wide with
        // widthMm 50 gives k = 0.25, and a 100-unit height becomes 25 mm.
        float k = (float)(widthMm / bounds.Width);
        var contours = Contours(path, bounds.MidX, bounds.MidY, k);
        if (contours.Count == 0) throw new InvalidDataException("Obrysy sa nepodarilo prevziat.");
        return Primitives.Triangulate(contours, false);
    }

    /// <summary>
    /// The element's own transform is concatenated after the parent's, so it acts on the local
    /// coordinates first and the ancestors' transforms follow; non-shape elements such as groups
    /// still pass their combined transform to their children.
    /// </summary>
    private static void Collect(XElement el, SKMatrix parent, SKPath outPath)
    {
        var cur = parent;
        var t = (string?)el.Attribute("transform");
        if (!string.IsNullOrWhiteSpace(t)) cur = SKMatrix.Concat(parent, ParseTransform(t));

        SKPath? local = null;
        // Names are compared in lower case; any other element (group, text and so on) makes no
        // shape but is still descended into.
        switch (el.Name.LocalName.ToLowerInvariant())
        {
            case "path":
                var d = (string?)el.Attribute("d");
                if (!string.IsNullOrEmpty(d)) local = SKPath.ParseSvgPathData(d);
                break;
            case "rect":
                float x = F(el, "x"), y = F(el, "y"), w = F(el, "width"), h = F(el, "height");
                // A missing ry defaults to rx, and a missing rx is taken from ry when the rect is built. This
                // matches the SVG rule that either radius alone rounds both.
                float rx = F(el, "rx"), ry = F(el, "ry", rx);
                // A rect with zero or negative width or height adds nothing.
                if (w > 0 && h > 0)
                {
                    local = new SKPath();
                    if (rx > 0 || ry > 0) local.AddRoundRect(new SKRect(x, y, x + w, y + h), rx > 0 ? rx : ry, ry > 0 ? ry : rx);
                    else local.AddRect(new SKRect(x, y, x + w, y + h));
                }
                break;
            case "circle":
                float r = F(el, "r");
                // Missing cx or cy read as 0 through F.
                if (r > 0) { local = new SKPath(); local.AddCircle(F(el, "cx"), F(el, "cy"), r); }
                break;
            case "ellipse":
                float rxe = F(el, "rx"), rye = F(el, "ry");
                // Unlike rect, an ellipse needs both radii and has no fallback from one to the
                // other.
                if (rxe > 0 && rye > 0) { local = new SKPath(); local.AddOval(new SKRect(F(el, "cx") - rxe, F(el, "cy") - rye, F(el, "cx") + rxe, F(el, "cy") + rye)); }
                break;
            case "polygon":
            case "polyline":
                var pts = Points((string?)el.Attribute("points"));
                // Both polygon and polyline are closed into an area; fewer than three points
                // cannot enclose one and are skipped.
                if (pts.Count >= 3)
                {
                    local = new SKPath();
                    local.MoveTo(pts[0]);
                    for (int i = 1; i < pts.Count; i++) local.LineTo(pts[i]);
                    local.Close();
                }
                break;
        }

        if (local != null)
        {
            // Transforming before merging puts every shape in the same coordinate space, so
            // TightBounds and centring later see the document as drawn.
            local.Transform(cur);
            outPath.AddPath(local);
            local.Dispose();
        }
        // Children of shape elements are visited too, each with this element's combined transform.
        foreach (var child in el.Elements()) Collect(child, cur, outPath);
    }

    /// <summary>
    /// Numbers may be separated by spaces, commas or line breaks; an unreadable token becomes 0,
    /// and an odd trailing number is dropped, e.g. "0,0 10,0 10,10 5" gives three points.
    /// </summary>
    private static List<SKPoint> Points(string? s)
    {
        var result = new List<SKPoint>();
        if (string.IsNullOrWhiteSpace(s)) return result;
        var nums = s.Split([' ', ',', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => float.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : 0f)
                    .ToList();
        for (int i = 0; i + 1 < nums.Count; i += 2) result.Add(new SKPoint(nums[i], nums[i + 1]));
        return result;
    }

    /// <summary>
    /// Trailing p, x and % characters are trimmed, so "12px" gives 12 and "50%" gives 50 as a plain
    /// number; other units such as "mm" fail to parse and give def.
    /// </summary>
    private static float F(XElement el, string name, float def = 0f)
    {
        var a = (string?)el.Attribute(name);
        return float.TryParse((a ?? "").TrimEnd('p', 'x', '%'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : def;
    }

    /// <summary>SVG transform (translate, scale, rotate, matrix) — postupna kompozicia.</summary>
    public static SKMatrix ParseTransform(string s)
    {
        var m = SKMatrix.Identity;
        // Each name(args) group is read in order and concatenated on the right, so the rightmost
        // transform acts on points first: "translate(10) scale(2)" maps (1, 0) to (2, 0) and then
        // to (12, 0). Unknown names, and matrix with fewer than six arguments, add identity and
        // have no effect.
        foreach (System.Text.RegularExpressions.Match mt in System.Text.RegularExpressions.Regex.Matches(s, @"(\w+)\s*\(([^)]*)\)"))
        {
            var args = mt.Groups[2].Value.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries)
                .Select(t => float.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : 0f)
                .ToArray();
            m = SKMatrix.Concat(m, mt.Groups[1].Value.ToLowerInvariant() switch
            {
                "translate" => args.Length == 0 ? SKMatrix.CreateTranslation(0, 0) : SKMatrix.CreateTranslation(args[0], args.Length > 1 ? args[1] : 0),
                "scale" => SKMatrix.CreateScale(args.Length == 0 ? 1 : args[0], args.Length > 1 ? args[1] : args.Length == 0 ? 1 : args[0]),
                "rotate" => args.Length >= 3 ? SKMatrix.CreateRotationDegrees(args[0], args[1], args[2]) : SKMatrix.CreateRotationDegrees(args.Length == 0 ? 0 : args[0]),
                "matrix" when args.Length >= 6 => new SKMatrix { ScaleX = args[0], SkewY = args[1], SkewX = args[2], ScaleY = args[3], TransX = args[4], TransY = args[5], Persp2 = 1 },
                _ => SKMatrix.Identity,
            });
        }
        return m;
    }

    /// <summary>Rozlozi cestu na uzavrete kontury v mm so stredom v (cx, cy).</summary>
    private static List<IList<Vector2>> Contours(SKPath path, float cx, float cy, float k)
    {
        // Lines add their end point, and curves are sampled at fixed steps (10 for quad and conic,
        // 14 for cubic) from t above 0, because the start point is already in the list.
        var contours = new List<IList<Vector2>>();
        List<Vector2>? cur = null;
        // SVG y ide nadol, v modeli hore -> znamienko otocene; k prevadza na mm.
        Vector2 P(SKPoint p) => new((p.X - cx) * k, -(p.Y - cy) * k);

        // A closing point repeating the first within 0.0001 mm is dropped, and any contour left
        // with fewer than three points is discarded; the test runs after conversion, so the
        // tolerance is in millimetres.
        void Flush()
        {
            if (cur != null && cur.Count >= 3)
            {
                if (Vector2.Distance(cur[0], cur[^1]) < 0.0001f) cur.RemoveAt(cur.Count - 1);
                if (cur.Count >= 3) contours.Add(cur);
            }
            cur = null;
        }

        // Open contours get no closing segment from the iterator, but Flush still keeps them as
        // polygons.
        using var it = path.CreateIterator(false);
        // Four slots hold a cubic's points; for lines and curves pts[0] is the segment's start.
        var pts = new SKPoint[4];
        SKPathVerb verb;
        while ((verb = it.Next(pts)) != SKPathVerb.Done)
        {
            switch (verb)
            {
                case SKPathVerb.Move:
                    Flush();
                    cur = new List<Vector2> { P(pts[0]) };
                    break;
                case SKPathVerb.Line:
                    // Segments before any Move have no contour and are ignored.
                    cur?.Add(P(pts[1]));
                    break;
                case SKPathVerb.Quad:
                    if (cur != null) for (int q = 1; q <= 10; q++) cur.Add(P(Quad(pts[0], pts[1], pts[2], q / 10f)));
                    break;
                case SKPathVerb.Conic:
                    if (cur != null)
                    {
                        // Weight of the current conic segment, used by the rational form below.
                        float wgt = it.ConicWeight();
                        for (int q = 1; q <= 10; q++) cur.Add(P(Conic(pts[0], pts[1], pts[2], wgt, q / 10f)));
                    }
                    break;
                case SKPathVerb.Cubic:
                    if (cur != null) for (int q = 1; q <= 14; q++) cur.Add(P(Cubic(pts[0], pts[1], pts[2], pts[3], q / 14f)));
                    break;
                case SKPathVerb.Close:
                    Flush();
                    break;
            }
        }
        // Catches a last contour that ended without Close.
        Flush();
        return contours;
    }

    private static SKPoint Quad(SKPoint a, SKPoint b, SKPoint c, float t)
    { float m = 1 - t; return new SKPoint(m * m * a.X + 2 * m * t * b.X + t * t * c.X, m * m * a.Y + 2 * m * t * b.Y + t * t * c.Y); }
    /// <summary>
    /// Rational quadratic; with w = 1 the denominator is m² + 2mt + t² = 1 and the result equals
    /// Quad.
    /// </summary>
    private static SKPoint Conic(SKPoint a, SKPoint b, SKPoint c, float w, float t)
    { float m = 1 - t, d = m * m + 2 * m * t * w + t * t; return new SKPoint((m * m * a.X + 2 * m * t * w * b.X + t * t * c.X) / d, (m * m * a.Y + 2 * m * t * w * b.Y + t * t * c.Y) / d); }
    private static SKPoint Cubic(SKPoint a, SKPoint b, SKPoint c, SKPoint d, float t)
    { float m = 1 - t; return new SKPoint(m * m * m * a.X + 3 * m * m * t * b.X + 3 * m * t * t * c.X + t * t * t * d.X, m * m * m * a.Y + 3 * m * m * t * b.Y + 3 * m * t * t * c.Y + t * t * t * d.Y); }
}
