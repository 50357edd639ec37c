namespace PhotoCore.Core;

/// <summary>
/// Extracts the dominant colours of a picture — k-means in RGB over pixel samples. Pictures
/// are usually a few big areas (plus noise), so plain means after a couple of rounds are
/// enough. Pixels under half alpha are skipped, the rest unpremultiplied; stride-sampled
/// down to about maxSamples.
/// </summary>
public static class Palette
{
    /// <summary>bgra = BGRA, w*h pixels.</summary>
    public static List<string> Extract(ReadOnlySpan<byte> bgra, int count = 6, int maxSamples = 20_000)
    {
        // Clamped to 1..16 so the seeding loop and the per-round cost stay bounded.
        count = Math.Clamp(count, 1, 16);
        int n = bgra.Length / 4;
        if (n == 0) return [];
        // With n = 1,000,000 pixels and maxSamples 20,000, every 50th pixel is read; with fewer
        // pixels than maxSamples, every pixel is read.
        int stride = Math.Max(1, n / maxSamples);
        var pts = new List<(double r, double g, double b)>();
        for (int i = 0; i < n; i += stride)
        {
            byte a = bgra[i * 4 + 3];
            // Mostly transparent pixels are skipped; this also keeps the division below far from
            // zero.
            if (a < 128) continue;
            // unpremultiply (straight RGB — what a picker ideally returns)
            pts.Add((bgra[i * 4 + 2] * 255.0 / a, bgra[i * 4 + 1] * 255.0 / a, bgra[i * 4] * 255.0 / a));
        }
        // A fully transparent picture gives an empty list.
        if (pts.Count == 0) return [];

        var centers = new List<(double r, double g, double b)>
        {
            (pts.Average(p => p.r), pts.Average(p => p.g), pts.Average(p => p.b)),
        };
        // k-means++ style seeding: first the global mean, then always the point farthest from the nearest centre
        while (centers.Count < count)
        {
            // Seeding picks the point farthest from all current centres, so distant colours get a
            // centre even when they are rare.
            double best = -1;
            int farthest = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                double d = centers.Min(c => Dist(c, pts[i]));
                if (d > best) { best = d; farthest = i; }
            }
            // A best squared distance below 1 means every sample is within one RGB unit of a
            // centre, so fewer than count centres come back.
            if (best < 1) break;   // already captured everything
            centers.Add(pts[farthest]);
        }

        var assign = new int[pts.Count];
        // At most 12 rounds; stops earlier once no centre moves.
        for (int round = 0; round < 12; round++)
        {
            for (int i = 0; i < pts.Count; i++)
            {
                double best = double.MaxValue;
                int bi = 0;
                for (int c = 0; c < centers.Count; c++)
                {
                    double d = Dist(centers[c], pts[i]);
                    if (d < best) { best = d; bi = c; }
                }
                assign[i] = bi;
            }
            bool moved = false;
            for (int c = 0; c < centers.Count; c++)
            {
                double sr = 0, sg = 0, sb = 0;
                int cnt = 0;
                for (int i = 0; i < pts.Count; i++)
                    if (assign[i] == c) { sr += pts[i].r; sg += pts[i].g; sb += pts[i].b; cnt++; }
                // An empty cluster keeps its old centre; it is dropped later because its size is
                // 0.
                if (cnt == 0) continue;
                var next = (sr / cnt, sg / cnt, sb / cnt);
                // The threshold compares squared distance, so it is a move of 0.5 RGB units.
                if (Dist(next, centers[c]) > 0.25) moved = true;
                centers[c] = next;
            }
            if (!moved) break;
        }

        var sizes = new int[centers.Count];
        foreach (int a in assign) sizes[a]++;
        // Ordered by how many samples each cluster holds, largest first. Distinct then drops
        // centres that round to the same hex, keeping the first one.
        return Enumerable.Range(0, centers.Count)
            .Where(i => sizes[i] > 0)
            .OrderByDescending(i => sizes[i])
            .Select(i => Hex(centers[i]))
            .Distinct()
            .ToList();
    }

    static string Hex((double r, double g, double b) c)
        => $"#{(int)Math.Round(Math.Clamp(c.r, 0, 255)):X2}{(int)Math.Round(Math.Clamp(c.g, 0, 255)):X2}{(int)Math.Round(Math.Clamp(c.b, 0, 255)):X2}";

    // squared RGB distance
    internal static double Dist((double r, double g, double b) a, (double r, double g, double b) b)
        => (a.r - b.r) * (a.r - b.r) + (a.g - b.g) * (a.g - b.g) + (a.b - b.b) * (a.b - b.b);
}
