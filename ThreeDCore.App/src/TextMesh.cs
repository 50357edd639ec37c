/*
 * Turns a text string into a flat triangulated mesh. Build gets the string's glyph outline path
 * from Skia at the requested size, then walks the path's verbs, turning each contour into a list
 * of points centred on the path's tight bounds. Curve segments are sampled at fixed steps with the
 * Bézier helpers at the end of the class. Contours left with fewer than three points are dropped,
 * and the rest are triangulated together.
 */
using System.Numerics;
using ClipCore.Media;
using SkiaSharp;
using ThreeDCore.Core;

namespace ThreeDCore.App;

/// <summary>
/// Builds a 3-D mesh from a string. Glyph outlines come from Skia's font engine, using the typeface
/// that <see cref="MediaAssets.Font"/> resolves for the font id. The outlines are centred, flattened to
/// polygons and handed to <see cref="Primitives.Triangulate"/>.
/// </summary>
public static class TextMesh
{
    public static Mesh? Build(string text, string fontId, double sizeMm)
    {
        // Blank text gives null, the same result as text whose outline yields no usable contour.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var tf = MediaAssets.Font(fontId);
        // Sizes below 1 are clamped to 1, so a sizeMm of 0.3 renders as 1; the path coordinates
        // are in the same units as this size.
        using var paint = new SKPaint { Typeface = tf, TextSize = (float)Math.Max(1, sizeMm), IsAntialias = true };
        using var path = paint.GetTextPath(text, 0f, 0f);
        var b = path.TightBounds;
        // For example, bounds spanning x 2..12 give cx 7, so the output x runs from -5 to 5.
        float cx = b.MidX, cy = b.MidY;

        var contours = new List<IList<Vector2>>();
        List<Vector2>? cur = null;
        Vector2 P(SKPoint p) => new(p.X - cx, -(p.Y - cy)); // Skia y-down → 3-D y-up

        // Flush always clears cur, so segments after a Close and before the next Move add nothing.
        void Flush()
        {
            if (cur != null && cur.Count >= 3)
            {
                // Drop a trailing point that duplicates the start (an explicitly-closed contour).
                if (Vector2.Distance(cur[0], cur[^1]) < 1e-4f) cur.RemoveAt(cur.Count - 1);
                if (cur.Count >= 3) contours.Add(cur);
            }
            cur = null;
        }

        using var it = path.CreateIterator(false);
        var pts = new SKPoint[4];
        SKPathVerb verb;
        // Next puts the segment's start point in pts[0], then its control and end points.
        while ((verb = it.Next(pts)) != SKPathVerb.Done)
        {
            switch (verb)
            {
                case SKPathVerb.Move:
                    Flush();
                    cur = new List<Vector2> { P(pts[0]) };
                    break;
                case SKPathVerb.Line:
                    cur?.Add(P(pts[1]));
                    break;
                case SKPathVerb.Quad:
                    if (cur != null)
                        for (int i = 1; i <= 8; i++) { float t = i / 8f; cur.Add(P(Quad(pts[0], pts[1], pts[2], t))); }
                    break;
                case SKPathVerb.Conic:
                    if (cur != null)
                    {
                        float w = it.ConicWeight();
                        for (int i = 1; i <= 8; i++) { float t = i / 8f; cur.Add(P(Conic(pts[0], pts[1], pts[2], w, t))); }
                    }
                    break;
                case SKPathVerb.Cubic:
                    if (cur != null)
                        for (int i = 1; i <= 10; i++) { float t = i / 10f; cur.Add(P(Cubic(pts[0], pts[1], pts[2], pts[3], t))); }
                    break;
                case SKPathVerb.Close:
                    Flush();
                    break;
            }
        }
        Flush();
        return contours.Count == 0 ? null : Primitives.Triangulate(contours, false);
    }

    private static SKPoint Quad(SKPoint a, SKPoint b, SKPoint c, float t)
    {
        float u = 1f - t;
        return new SKPoint(u * u * a.X + 2 * u * t * b.X + t * t * c.X, u * u * a.Y + 2 * u * t * b.Y + t * t * c.Y);
    }

    private static SKPoint Conic(SKPoint a, SKPoint b, SKPoint c, float w, float t)
    {
        float u = 1f - t;
        // The denominator normalises the weighted sum; with w = 1 it equals 1 for every t, so the
        // conic reduces to the plain quadratic.
        float dn = u * u + 2 * u * t * w + t * t;
        return new SKPoint((u * u * a.X + 2 * u * t * w * b.X + t * t * c.X) / dn,
                           (u * u * a.Y + 2 * u * t * w * b.Y + t * t * c.Y) / dn);
    }

    private static SKPoint Cubic(SKPoint a, SKPoint b, SKPoint c, SKPoint d, float t)
    {
        float u = 1f - t;
        return new SKPoint(u * u * u * a.X + 3 * u * u * t * b.X + 3 * u * t * t * c.X + t * t * t * d.X,
                           u * u * u * a.Y + 3 * u * u * t * b.Y + 3 * u * t * t * c.Y + t * t * t * d.Y);
    }
}
