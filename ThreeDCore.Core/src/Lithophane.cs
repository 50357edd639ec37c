using System.Numerics;

namespace ThreeDCore.Core;

/// <summary>
/// Lithophane – reliéf zo šedotónového obrazu: jas pixelu určuje hrúbku (svetlý = tenší)
/// medzi min. a max. hrúbkou. Výsledný mesh je uzavretý (horný povrch, plochá spodná doska, bočnice), voliteľne s rámom.
/// </summary>
public static class Lithophane
{
    public sealed class Options
    {
        /// <summary>šírka reliéfu v mm; výška sa dopočíta podľa pomeru strán obrazu</summary>
        public double WidthMm { get; set; } = 100;
        /// <summary>min. hrúbka (biely pixel) v mm</summary>
        public double MinThickness { get; set; } = 0.8;
        /// <summary>max. hrúbka (čierny pixel) v mm</summary>
        public double MaxThickness { get; set; } = 3.0;
        /// <summary>šírka rámu okolo reliéfu v mm (0 = bez rámu)</summary>
        public double FrameMm { get; set; } = 3.0;
        /// <summary>prevráti jas (svetlý = hrubší)</summary>
        public bool Invert { get; set; } = false;
    }

    /// <summary>
    /// Rozmer mriežky podľa šírky reliéfu: krok stepMm (min. 0.05 mm), vždy v rozsahu 16..maxPoints; druhá strana sa dopočíta podľa pomeru strán obrazu.
    /// </summary>
    public static (int gw, int gh) GridFor(int imageW, int imageH, double widthMm, double stepMm = 0.3, int maxPoints = 600)
    {
        // The step is floored at 0.05 mm so a zero or negative step cannot divide by zero; e.g.
        // 100 mm / 0.3 mm rounds to 333 columns.
        var gw = Math.Clamp((int)Math.Round(widthMm / Math.Max(0.05, stepMm)), 16, maxPoints);
        // The row count follows the image aspect ratio from the clamped column count, so a clamp
        // on gw distorts nothing; Max(1, imageW) guards a zero width.
        var gh = Math.Clamp((int)Math.Round(gw * (double)imageH / Math.Max(1, imageW)), 16, maxPoints);
        return (gw, gh);
    }

    /// <summary>
    /// gray: [h,w] 0=čierne … 1=biele (ako ImportArt.GrayGrid); vráti uzavretý mesh reliéfu (horný povrch, spodná doska, bočnice a voliteľne rám).
    /// </summary>
    public static Mesh Build(float[,] gray, Options o)
    {
        var h = gray.GetLength(0);
        var w = gray.GetLength(1);
        if (w < 2 || h < 2) throw new ArgumentException("obrazok je prilis maly");
        // The pixel pitch spans w-1 gaps, so the first and last columns sit exactly at ±WidthMm/2;
        // rows use the same pitch to keep pixels square.
        var pxW = o.WidthMm / (w - 1);
        var totalH = pxW * (h - 1);

        float Height(int yy, int xx) // yy=riadok, xx=stĺpec
        {
            var v = Math.Clamp(gray[yy, xx], 0f, 1f);
            if (o.Invert) v = 1f - v;
            // Value 1 (white) gives MinThickness and 0 (black) gives MaxThickness; e.g. 0.5 with
            // defaults gives 0.8 + 0.5*2.2 = 1.9 mm.
            return (float)(o.MinThickness + (1f - v) * (o.MaxThickness - o.MinThickness));
        }
        float X(int xx) => (float)(xx * pxW - o.WidthMm / 2); // reliéf centrovaný, +X doprava, +Y hore
        float Y(int yy) => (float)(totalH / 2 - yy * pxW);
        int Idx(int baseIdx, int xx, int yy) => baseIdx + yy * w + xx; // 0..w*h-1: horný povrch, w*h..2*w*h-1: spodný

        var frameOffset = 0;

        var mesh = new Mesh();
        int i;
        for (i = 0; i < h; i++)
        {
            for (var j = 0; j < w; j++)
                mesh.Positions.Add(new Vector3(X(j), Y(i), Height(i, j)));
        }
        // The bottom grid starts at this index, so a bottom vertex equals its top vertex plus
        // surfCount.
        var surfCount = mesh.Positions.Count; // offset spodku

        // spodný povrch: plochá doska v Z=0
        for (i = 0; i < h; i++)
        for (var j = 0; j < w; j++)
            mesh.Positions.Add(new Vector3(X(j), Y(i), 0f));

        // horný a spodný povrch (spodný s opačným poradím vrcholov)
        for (i = 0; i + 1 < h; i++)
        {
            for (var j = 0; j + 1 < w; j++)
            {
                var p = Idx(frameOffset, j, i);
                var p2 = Idx(frameOffset, j + 1, i);
                var p3 = Idx(frameOffset, j + 1, i + 1);
                var p4 = Idx(frameOffset, j, i + 1);
                // The top quad is wound (p, p3, p2), so its normal faces +Z under the Y-down row
                // order produced by Y().
                mesh.Indices.AddRange([p, p3, p2, p, p4, p3]);
                var b1 = Idx(surfCount, j, i);
                var b2 = Idx(surfCount, j + 1, i);
                var b3 = Idx(surfCount, j + 1, i + 1);
                var b4 = Idx(surfCount, j, i + 1);
                // The bottom quad uses the opposite winding from the top so its normal faces -Z
                // and the closed shell is consistently oriented.
                mesh.Indices.AddRange([b1, b2, b3, b1, b3, b4]);
            }
        }
        // bočnice: okrajové hrany horného povrchu sa spoja so spodnou doskou
        {
            var present = new HashSet<(int, int)>();
            var cnt = mesh.Indices.Count;
            // Only top-surface triangles are collected, because their directed edges decide where
            // the side walls go.
            for (var t = 0; t + 2 < cnt; t += 3)
            {
                var a = mesh.Indices[t];
                var b = mesh.Indices[t + 1];
                var c = mesh.Indices[t + 2];
                // len trojuholníky horného povrchu
                if (a < surfCount && b < surfCount && c < surfCount)
                {
                    present.Add((a, b));
                    present.Add((b, c));
                    present.Add((c, a));
                }
            }
            foreach (var (p, q) in present)
            {
                // A directed edge without its reverse lies on the outer rim of the top grid;
                // interior edges always appear in both directions.
                if (!present.Contains((q, p)))
                {
                    // Subtracting frameOffset and adding surfCount maps a top vertex to the bottom
                    // vertex directly below it.
                    var pBottom = p - frameOffset + surfCount;
                    var qBottom = q - frameOffset + surfCount;
                    // The wall quad runs q→p against the rim direction so it joins the top and
                    // bottom edges with matching orientation.
                    mesh.Indices.AddRange([q, p, pBottom, q, pBottom, qBottom]);
                }
            }
        }
        // Welding with a 1e-5 tolerance merges coincident positions and drops degenerate triangles
        // before the frame is appended.
        var lithophane = mesh.Weld(1e-5f);

        var frameMm = Math.Max(0, o.FrameMm);
        if (frameMm > 0.01)
        {
            // rám: kváder (WidthMm+2*FrameMm × výška+2*FrameMm) mínus kváder reliéfu posunutý o (0,0,-MaxThickness)
            var rámkaFull = Primitives.Box((float)(o.WidthMm + 2 * frameMm), (float)(totalH + 2 * frameMm), (float)o.MaxThickness);
            // The cut box is three times MaxThickness tall and shifted down by MaxThickness, so it
            // pierces the whole frame slab and leaves only the border ring. It is 0.01 mm smaller on
            // each side, so the ring overlaps the relief instead of touching its side walls face to face.
            var reverseCut = Primitives.Box((float)o.WidthMm - 0.02f, (float)totalH - 0.02f, (float)(o.MaxThickness * 3));
            reverseCut.Transform(Matrix4x4.CreateTranslation(0f, 0f, -(float)o.MaxThickness));
            var frame = Csg.Subtract(rámkaFull, reverseCut);
            // The frame is appended, not merged, so its shell stays separate from the relief and
            // shares no vertices with it.
            lithophane.Append(frame);
        }
        // Normals are recomputed after the append so the frame's vertices get area-weighted
        // normals like the relief.
        lithophane.RecomputeNormals();
        return lithophane;
    }
}
