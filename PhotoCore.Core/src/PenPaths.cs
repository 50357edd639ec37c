/*
 * Converts a pen path of Bezier nodes into SVG path data, a sampled polyline, a bounding box and a
 * shape layer, and finds the anchor or handle under a point. Each segment runs from node i's out
 * handle to node i+1's in handle, and a closed path adds one more segment from the last node back
 * to the first. Bounds is built on Flatten, and ToShapeLayer uses Bounds and ToSvg so the path
 * data starts at the box's top-left corner.
 */
namespace PhotoCore.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;

/// <summary>Sada nastrojov pera (vektorovy nastroj, ako v GIMPe).</summary>
public static class PenPaths
{
    public static PenPath Create(string? name = null) =>
        new PenPath { Id = Editing.NewId(), Name = name ?? "Cesta" };

    // ---- SVG "d" (suradnice posunute o ox/oy a skalovane sx/sy) ----
    public static string ToSvg(PenPath p, double ox = 0, double oy = 0, double sx = 1, double sy = 1)
    {
        if (p.Nodes.Count == 0) return "";
        var ci = CultureInfo.InvariantCulture;
        // Invariant culture keeps '.' as the decimal mark; values round to 3 places and lose
        // trailing zeros, so 2.5 prints "2.5" and 3.0 prints "3".
        string F(double v) => Math.Round(v, 3).ToString("0.###", ci);
        // Shift by the origin first, then scale: x=12 with ox=10 and sx=2 prints "4".
        string X(double x) => F((x - ox) * sx);
        string Y(double y) => F((y - oy) * sy);

        var b = new StringBuilder();
        var first = p.Nodes[0];
        b.Append('M').Append(X(first.X)).Append(' ').Append(Y(first.Y));
        // An open 3-node path has 2 segments; closed, it has 3, the last reaching node 0 through
        // the modulo below. A single open node gives only the move command.
        int segs = p.Closed ? p.Nodes.Count : p.Nodes.Count - 1;
        for (int i = 0; i < segs; i++)
        {
            var a = p.Nodes[i];
            var c = p.Nodes[(i + 1) % p.Nodes.Count];
            b.Append(" C")
             .Append(X(a.OutX)).Append(' ').Append(Y(a.OutY)).Append(' ')
             .Append(X(c.InX)).Append(' ').Append(Y(c.InY)).Append(' ')
             .Append(X(c.X)).Append(' ').Append(Y(c.Y));
        }
        if (p.Closed) b.Append(" Z");
        return b.ToString();
    }

    // ---- tesselacia na polylinu (plosne zaplnenie, masky) ----
    public static List<(double X, double Y)> Flatten(PenPath p, int steps = 24)
    {
        var pts = new List<(double, double)>();
        if (p.Nodes.Count == 0) return pts;
        pts.Add((p.Nodes[0].X, p.Nodes[0].Y));
        // Samples t = 1/steps to 1 and skips t = 0, which repeats the previous segment's end, so
        // an open 3-node path with 24 steps gives 1 + 2*24 = 49 points.
        int segs = p.Closed ? p.Nodes.Count : p.Nodes.Count - 1;
        for (int i = 0; i < segs; i++)
        {
            var a = p.Nodes[i];
            var c = p.Nodes[(i + 1) % p.Nodes.Count];
            for (int s = 1; s <= steps; s++)
            {
                double t = s / (double)steps, u = 1 - t;
                double x = u * u * u * a.X + 3 * u * u * t * a.OutX + 3 * u * t * t * c.InX + t * t * t * c.X;
                double y = u * u * u * a.Y + 3 * u * u * t * a.OutY + 3 * u * t * t * c.InY + t * t * t * c.Y;
                pts.Add((x, y));
            }
        }
        return pts;
    }

    /// <summary>Obalovy kvader tesselovanej cesty (v povodnych suradniciach).</summary>
    public static (double X, double Y, double W, double H) Bounds(PenPath p)
    {
        // The box comes from sampled curve points, not handle positions, so it fits the drawn
        // curve.
        var pts = Flatten(p, 48);
        if (pts.Count == 0) return (0, 0, 0, 0);
        double minX = pts.Min(q => q.X), minY = pts.Min(q => q.Y), maxX = pts.Max(q => q.X), maxY = pts.Max(q => q.Y);
        return (minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>Vytvori tvar-vrstvu (kind "path") z cesty: pivot v strede obalu, PathData v lokalnych
    /// suradniciach (rozmery = obal). Vyplna iba ak je cesta uzavreta, inak biele obrysy.</summary>
    public static PhotoCore.Core.Layer ToShapeLayer(PenPath p, string? fill, string? stroke, double strokeWidth)
    {
        var (x, y, w, h) = Bounds(p);
        // A straight horizontal or vertical path has zero width or height; the minimum of 1 keeps
        // the layer size non-zero.
        w = Math.Max(1, w); h = Math.Max(1, h);
        return new PhotoCore.Core.Layer
        {
            Id = Editing.NewId(),
            Kind = "shape",
            Name = p.Name,
            X = x + w / 2, Y = y + h / 2,                  // pivot v strede
            Shape = new ShapeContent
            {
                Kind = "path", Width = w, Height = h, PathWidth = w, PathHeight = h,
                PathData = ToSvg(p, x, y, 1, 1),
                Fill = p.Closed ? fill : null,
                Stroke = stroke ?? (p.Closed ? null : "#FFFFFF"),
                StrokeWidth = strokeWidth
            }
        };
    }

    /// <summary>Najblizsi bod/tangenta na suradniciach — vrati (index uzla, cast 0..2) alebo null.</summary>
    public static (int Node, int Part)? Hit(PenPath p, double x, double y, double tol)
    {
        // Comparing squared distances against tol squared avoids square roots; with <= a later
        // candidate at equal distance wins, so an anchor beats its own handles on a tie.
        double best = tol * tol;
        (int, int)? hit = null;
        int i = 0;
        void Try(double px, double py, int part)
        {
            double d = (px - x) * (px - x) + (py - y) * (py - y);
            if (d <= best) { best = d; hit = (i, part); }
        }
        for (; i < p.Nodes.Count; i++)
        {
            var n = p.Nodes[i];
            // Handles can be hit only on smooth nodes. Part 0 is the anchor, 1 the in handle, 2
            // the out handle; Try reads i, so it records the current node.
            if (!n.IsCorner) { Try(n.InX, n.InY, 1); Try(n.OutX, n.OutY, 2); }
            Try(n.X, n.Y, 0);
        }
        return hit;
    }
}
