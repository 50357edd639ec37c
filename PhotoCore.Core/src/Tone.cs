/*
 * Holds levels and curves settings and turns them into three 256-entry byte lookup tables, one
 * each for red, green and blue. Each entry passes through levels, then the shared RGB curve, then
 * its channel's curve, and every curve is sampled into 256 steps with a monotone Hermite spline.
 * AutoLevels derives input black and white points from a luminance histogram, and Presets holds
 * point lists in the flat x,y layout Curves uses.
 */
namespace PhotoCore.Core;

using System;
using System.Collections.Generic;

/// <summary>Urovne: cierny bod, gamma (stredny ton) a biely bod vstupu a vystupu.</summary>
public sealed class Levels
{
    /// <summary>Cierny / biely bod vstupu (0–1).</summary>
    public double InBlack { get; set; }
    public double InWhite { get; set; } = 1;
    /// <summary>Stredny ton vstupu: 1 = bez zmeny, &lt;1 stmavi, &gt;1 zosvetli.</summary>
    public double Gamma { get; set; } = 1;
    /// <summary>Cierny / biely bod vystupu (0–1).</summary>
    public double OutBlack { get; set; }
    public double OutWhite { get; set; } = 1;

    /// <summary>
    /// The property defaults are neutral; moving any point inward or gamma off 1 makes Tables apply
    /// these levels.
    /// </summary>
    public bool IsNeutral => InBlack <= 0 && InWhite >= 1 && Math.Abs(Gamma - 1) < 1e-6 && OutBlack <= 0 && OutWhite >= 1;
    public Levels Clone() => (Levels)MemberwiseClone();
}

/// <summary>Krivky = monotonna kubicka interpolacia (flat-hermite, bez prekmitov) cez body (x;y)&lt;0–1&gt;.</summary>
public sealed class Curves
{
    /// <summary>Plochy zoznam x,y,x,y... pre RGB a pre kazdy kanal.</summary>
    public List<double>? Rgb { get; set; }
    public List<double>? R { get; set; }
    public List<double>? G { get; set; }
    public List<double>? B { get; set; }

    /// <summary>
    /// A list counts as identity when null, when it has fewer than two points, or when every pair
    /// has x equal to y; a trailing unpaired value is ignored.
    /// </summary>
    public static bool Straight(List<double>? pts)
    {
        if (pts is null || pts.Count < 4) return true;
        for (int i = 0; i + 1 < pts.Count; i += 2)
            if (Math.Abs(pts[i] - pts[i + 1]) > 1e-6) return false;
        return true;
    }
    public bool IsNeutral => Straight(Rgb) && Straight(R) && Straight(G) && Straight(B);

    /// <summary>
    /// The lists are copied, so editing the clone leaves the original's points unchanged.
    /// </summary>
    public Curves Clone() => new()
    {
        Rgb = Rgb is null ? null : new List<double>(Rgb),
        R = R is null ? null : new List<double>(R),
        G = G is null ? null : new List<double>(G),
        B = B is null ? null : new List<double>(B)
    };
}

public static class Tone
{
    /// <summary>Aplikuje uroven na hodnotu 0–1.</summary>
    public static double ApplyLevels(Levels lv, double v)
    {
        // Example: InBlack 0.2, InWhite 0.8, Gamma 2 map v=0.5 to t=0.5, then to 0.5^(1/2) ≈
        // 0.707. If the input points meet or cross, hi moves just above lo and the mapping becomes
        // a hard step.
        double lo = Math.Clamp(lv.InBlack, 0, 1), hi = Math.Clamp(lv.InWhite, 0, 1);
        if (hi - lo < 1e-6) hi = lo + 1e-6;
        double t = Math.Clamp((v - lo) / (hi - lo), 0, 1);
        double g = Math.Clamp(lv.Gamma, 0.05, 20);
        if (Math.Abs(g - 1) > 1e-6) t = Math.Pow(t, 1 / g);
        // OutBlack above OutWhite inverts the tones.
        return Math.Clamp(lv.OutBlack + t * (lv.OutWhite - lv.OutBlack), 0, 1);
    }

    /// <summary>256-bodova tabulka monotonnej kubickej (flat-hermite) krivky cez body (x;y).</summary>
    public static double[] SplineTable(List<double>? pts)
    {
        var lut = new double[256];
        if (Curves.Straight(pts)) { for (int i = 0; i < 256; i++) lut[i] = i / 255.0; return lut; }
        int n = pts!.Count / 2;
        var xs = new double[n]; var ys = new double[n];
        for (int i = 0; i < n; i++) { xs[i] = Math.Clamp(pts![i * 2], 0, 1); ys[i] = Math.Clamp(pts![i * 2 + 1], 0, 1); }
        // Sorting moves ys along with xs, so points can come in any order.
        Array.Sort(xs, ys);
        // sklony medzi bodmi a flat-hermite dotyky (Fritsch-Carlson) => prechody bez prekmitov
        var d = new double[Math.Max(1, n - 1)];
        for (int i = 0; i < n - 1; i++) { double dx = Math.Max(1e-6, xs[i + 1] - xs[i]); d[i] = (ys[i + 1] - ys[i]) / dx; }
        var m = new double[n];
        // End tangents copy the adjacent secant slope and inner tangents average both neighbours;
        // Straight already ensured at least two points.
        m[0] = d[0]; m[n - 1] = d[n - 2];
        for (int i = 1; i < n - 1; i++) m[i] = (d[i - 1] + d[i]) / 2;
        for (int i = 0; i < n - 1; i++)
        {
            // A flat segment pins both tangents to zero; elsewhere tangent-to-slope ratios outside
            // a circle of radius 3 are scaled back onto it, keeping each segment monotone.
            if (Math.Abs(d[i]) < 1e-9) { m[i] = 0; m[i + 1] = 0; continue; }
            double a = m[i] / d[i], bq = m[i + 1] / d[i];
            double s = a * a + bq * bq;
            if (s > 9) { double tq = 3 / Math.Sqrt(s); m[i] = tq * a * d[i]; m[i + 1] = tq * bq * d[i]; }
        }
        for (int k = 0; k < 256; k++)
        {
            double x = k / 255.0;
            // Beyond the outer points the curve holds the end value.
            if (x <= xs[0]) { lut[k] = Math.Clamp(ys[0], 0, 1); continue; }
            if (x >= xs[n - 1]) { lut[k] = Math.Clamp(ys[n - 1], 0, 1); continue; }
            int i = 0; while (i < n - 2 && x > xs[i + 1]) i++;
            double span = Math.Max(1e-6, xs[i + 1] - xs[i]);
            double t = (x - xs[i]) / span;
            double t2 = t * t, t3 = t2 * t;
            double h00 = 2 * t3 - 3 * t2 + 1, h10 = t3 - 2 * t2 + t, h01 = -2 * t3 + 3 * t2, h11 = t3 - t2;
            // With the "bright" preset (0,0),(0.5,0.6),(1,1), slopes 1.2 and 0.8 give tangents
            // 1.2, 1.0, 0.8; at x=0.25, t=0.5 and span 0.5 give 0.075 + 0.3 - 0.0625 = 0.3125.
            lut[k] = Math.Clamp(h00 * ys[i] + h10 * span * m[i] + h01 * ys[i + 1] + h11 * span * m[i + 1], 0, 1);
        }
        return lut;
    }

    /// <summary>3 LUT tabulky (index = 0..255 → 0..255), jedna pre kazdy kanal R, G, B.</summary>
    public static byte[][] Tables(Levels? lv, Curves? cv)
    {
        bool hasLv = lv is not null && !lv.IsNeutral;
        bool hasCv = cv is not null && !cv.IsNeutral;
        // Returns null, not identity tables, when nothing would change, so callers must check for
        // null.
        if (!hasLv && !hasCv) return null!;

        var rgb = SplineTable(hasCv ? cv!.Rgb : null);
        var chan = new[] { SplineTable(hasCv ? cv!.R : null), SplineTable(hasCv ? cv!.G : null), SplineTable(hasCv ? cv!.B : null) };
        var outLut = new byte[3][];
        for (int ch = 0; ch < 3; ch++)
        {
            var tbl = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                double v = i / 255.0;
                if (hasLv) v = ApplyLevels(lv!, v);
                // RGB krivka ako prva, potom kanalova
                v = rgb[(int)Math.Round(Math.Clamp(v, 0, 1) * 255)];
                v = chan[ch][(int)Math.Round(Math.Clamp(v, 0, 1) * 255)];
                tbl[i] = (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);
            }
            outLut[ch] = tbl;
        }
        return outLut;
    }

    /// <summary>Automatické úrovne z luminančného histogramu (na každom konci sa ignoruje 0,5 % pixelov).</summary>
    public static Levels AutoLevels(int[] luma)
    {
        int total = 0;
        foreach (int c in luma) total += c;
        if (total == 0) return new Levels();
        // Expects 256 bins. A total of 10000 gives thr 50; lo moves past dark bins while the
        // running sum plus the next bin stays below 50, and hi does the same from the bright end.
        int thr = Math.Max(1, total / 200); // prah = 0,5 % pixelov (min 1)
        int lo = 0, hi = 255, acc = 0;
        while (lo < 255 && acc + luma[lo] < thr) { acc += luma[lo]; lo++; }
        acc = 0;
        while (hi > 0 && acc + luma[hi] < thr) { acc += luma[hi]; hi--; }
        // A histogram with nothing left between the trimmed ends keeps neutral levels; otherwise
        // only the input points change and gamma stays 1.
        if (hi <= lo) return new Levels();
        return new Levels { InBlack = lo / 255.0, InWhite = hi / 255.0 };
    }

    /// <summary>Pomenované krivky (x;y) 0–1.</summary>
    public static readonly (string Id, string Name, double[] Points)[] Presets =
    {
        ("linear", "Bez zmeny", new[] { 0.0, 0.0, 1, 1 }),
        ("contrast", "Kontrast (S)", new[] { 0.0, 0, 0.25, 0.18, 0.75, 0.82, 1, 1 }),
        ("soft", "Jemny kontrast", new[] { 0.0, 0, 0.3, 0.26, 0.7, 0.74, 1, 1 }),
        ("faded", "Vyblednute", new[] { 0.0, 0.08, 0.5, 0.52, 1, 0.94 }),
        ("film", "Film", new[] { 0.0, 0.05, 0.25, 0.2, 0.75, 0.85, 1, 0.97 }),
        ("bright", "Svetlejsie", new[] { 0.0, 0, 0.5, 0.6, 1, 1 }),
        ("dark", "Tmavsie", new[] { 0.0, 0, 0.5, 0.4, 1, 1 })
    };
}
