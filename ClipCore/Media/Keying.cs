/*
 * Handles chroma keying and shape masks for layers. Apply gives each pixel a Cb/Cr chroma,
 * measures its distance from the key colour's chroma and maps that distance through tolerance and
 * softness to an alpha factor. It also pulls the key's dominant channel down to reduce spill.
 * AutoDetect samples the image border to suggest a green or blue key, and MaskPath turns a Mask's
 * fractional geometry into a rotated Skia path.
 */
using ClipCore.Core;
using SkiaSharp;

namespace ClipCore.Media;

/// <summary>Kluc farby (zelene / modre platno) a tvarove masky vrstiev.</summary>
public static class Keying
{
    /// <summary>Chroma (Cb, Cr) farby 0..1; vzdialenost dvoch chrom sa deli 0.75, aby bola 0..1.</summary>
    static (double Cb, double Cr) Chroma(double r, double g, double b)
        => (-0.168736 * r - 0.331264 * g + 0.5 * b, 0.5 * r - 0.418688 * g - 0.081312 * b);

    /// <summary>Nova bitmapa: farba kluca v tolerancii je priehladna, za nou makky prechod, okraje bez prefarbenia.</summary>
    public static SKBitmap Apply(SKBitmap src, ChromaKey key)
    {
        // A colour string that cannot be parsed falls back to lime as the key.
        var k = MediaAssets.Color(key.Color, SKColors.Lime);
        var (kcb, kcr) = Chroma(k.Red / 255.0, k.Green / 255.0, k.Blue / 255.0);
        // dominantny kanal farby platna (0 = R, 1 = G, 2 = B) sa pri prefarbeni stahuje k ostatnym
        int dom = k.Green >= k.Red && k.Green >= k.Blue ? 1 : k.Blue >= k.Red ? 2 : 0;
        // The softness floor turns a softness of zero into a hard cut instead of a division by
        // zero. Tolerance is not clamped.
        double tol = key.Tolerance, soft = Math.Max(1e-6, key.Softness), spill = Math.Clamp(key.Spill, 0, 1);
        var px = src.Pixels;
        for (int i = 0; i < px.Length; i++)
        {
            var c = px[i];
            // Fully transparent pixels are left as they are.
            if (c.Alpha == 0) continue;
            var (cb, cr) = Chroma(c.Red / 255.0, c.Green / 255.0, c.Blue / 255.0);
            // Key pure green has chroma (-0.331, -0.419), while white, grey and black all have
            // chroma (0, 0). The distance is 0.534, which is 0.712 after dividing by 0.75.
            double dist = Math.Sqrt((cb - kcb) * (cb - kcb) + (cr - kcr) * (cr - kcr)) / 0.75;
            // Alpha is 0 inside the tolerance and rises over the softness width. With tol 0.25 and
            // soft 0.1, a distance of 0.30 gives 0.5 and a distance of 0.712 gives 1.
            double a = Math.Clamp((dist - tol) / soft, 0, 1);
            if (a == 0) { px[i] = SKColors.Transparent; continue; }
            byte[] ch = [c.Red, c.Green, c.Blue];
            int limit = Math.Max(ch[(dom + 1) % 3], ch[(dom + 2) % 3]);
            // The dominant channel moves toward the stronger of the other two: for G=200, R=100,
            // B=80 and spill 0.5, G becomes 150.
            if (ch[dom] > limit) ch[dom] = (byte)Math.Round(ch[dom] - spill * (ch[dom] - limit));
            // The factor multiplies the existing alpha, so pixels that were already partly
            // transparent stay proportionally so.
            px[i] = new SKColor(ch[0], ch[1], ch[2], (byte)Math.Round(c.Alpha * a));
        }
        var dst = new SKBitmap(src.Width, src.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        dst.Pixels = px;
        return dst;
    }

    /// <summary>Zelene alebo modre platno podla okraja obrazka (aspon 60 % okrajovych pixelov); inak null.</summary>
    public static ChromaKey? AutoDetect(SKBitmap bmp)
    {
        int w = bmp.Width, h = bmp.Height;
        if (w == 0 || h == 0) return null;
        var border = new List<SKColor>();
        // The stride takes about 200 samples along the longer side: a width of 1920 gives a step
        // of 9.
        int step = Math.Max(1, Math.Max(w, h) / 200);
        for (int x = 0; x < w; x += step) { border.Add(bmp.GetPixel(x, 0)); border.Add(bmp.GetPixel(x, h - 1)); }
        for (int y = 0; y < h; y += step) { border.Add(bmp.GetPixel(0, y)); border.Add(bmp.GetPixel(w - 1, y)); }
        // A channel counts as dominant when it is above 60 and more than 1.3 times each of the
        // others. For example, (40, 180, 50) counts as green.
        static bool Over(int v, int a, int b) => v > 60 && v > a * 1.3 && v > b * 1.3;
        foreach (var screen in new Func<SKColor, bool>[] { c => Over(c.Green, c.Red, c.Blue), c => Over(c.Blue, c.Red, c.Green) })
        {
            var hits = border.Where(screen).ToList();
            // At least 60 % of all border samples must match, otherwise the next screen colour is
            // tried.
            if (hits.Count < border.Count * 0.6) continue;
            // The key colour is the average of the matching samples only and keeps the default
            // tolerance, softness and spill.
            var avg = new SKColor((byte)hits.Average(c => c.Red), (byte)hits.Average(c => c.Green), (byte)hits.Average(c => c.Blue));
            return new ChromaKey { Enabled = true, Color = $"#{avg.Red:X2}{avg.Green:X2}{avg.Blue:X2}" };
        }
        return null;
    }

    /// <summary>Obrys tvarovej masky v obdlzniku vrstvy, otoceny okolo stredu masky.</summary>
    public static SKPath MaskPath(Mask shape, SKRect region)
    {
        // For region (0, 0, 200, 100) and the default mask, the centre is (100, 50), the size is
        // 160 x 80 and the rectangle runs from (20, 10) to (180, 90).
        float cx = region.Left + (float)shape.X * region.Width, cy = region.Top + (float)shape.Y * region.Height;
        float w = (float)shape.Width * region.Width, h = (float)shape.Height * region.Height;
        var r = new SKRect(cx - w / 2, cy - h / 2, cx + w / 2, cy + h / 2);
        var path = new SKPath();
        switch (shape.Shape)
        {
            case "ellipse": path.AddOval(r); break;
            // The circle uses the shorter side as its diameter, so it never leaves the rectangle.
            case "circle": path.AddCircle(cx, cy, Math.Min(w, h) / 2); break;
            case "rounded": path.AddRoundRect(r, Math.Min(w, h) * 0.15f, Math.Min(w, h) * 0.15f); break;
            // This branch covers "rect", null and any unknown shape name.
            default: path.AddRect(r); break;
        }
        // Rotation turns around the mask centre, not around the region origin.
        if (shape.RotationDeg != 0) path.Transform(SKMatrix.CreateRotationDegrees((float)shape.RotationDeg, cx, cy));
        return path;
    }
}
