/*
 * Builds 17-point 3D colour lookup tables from per-look colour functions, caches each table by id
 * and applies a table to a bitmap. Get samples the look function at every lattice node with inputs
 * in 0..1, clamps the outputs and stores RGB triples with red varying fastest. Apply finds the
 * lattice cell for each pixel, interpolates trilinearly and blends the result with the original by
 * strength.
 */
using SkiaSharp;

namespace ClipCore.Media;

/// <summary>Tabulky farebnych vzhladov (Lut.All): 3D LUT 17^3 vypocitana v kode.</summary>
public static class LutAssets
{
    /// <summary>Strana kocky tabulky; tabulka je RGB trojica na uzol, index (b * N + g) * N + r.</summary>
    public const int N = 17;

    /// <summary>
    /// The same cached array is returned to every caller of an id; the lock also covers building
    /// the table.
    /// </summary>
    static readonly Dictionary<string, float[]> Tables = new();

    /// <summary>Tabulka pre id vzhladu; null pre nezname id.</summary>
    public static float[]? Get(string lutId)
    {
        // An unknown id returns null before the lock is taken or anything is allocated.
        Func<float, float, float, (float, float, float)>? look = lutId switch
        {
            "warm" => (r, g, b) => (r * 1.08f + 0.02f, g * 1.02f, b * 0.88f),
            "cool" => (r, g, b) => (r * 0.9f, g * 1.0f, b * 1.1f + 0.02f),
            "vintage" => (r, g, b) =>
            {
                // sepiovy nadych, zdvihnuta cierna, stlmeny kontrast
                float sr = 0.393f * r + 0.769f * g + 0.189f * b, sg = 0.349f * r + 0.686f * g + 0.168f * b, sb = 0.272f * r + 0.534f * g + 0.131f * b;
                return (0.08f + 0.84f * (0.5f * r + 0.5f * sr), 0.07f + 0.82f * (0.5f * g + 0.5f * sg), 0.1f + 0.75f * (0.5f * b + 0.5f * sb));
            },
            "teal-orange" => (r, g, b) =>
            {
                // tiene do tyrkysovej, svetla (plet) do oranzovej
                float y = 0.299f * r + 0.587f * g + 0.114f * b, t = y * y * (3 - 2 * y);
                // The smoothstep of luma drives the shift: at black red drops by 0.08 and blue
                // rises by 0.1, and at white the signs flip. Values out of range are clamped when
                // the table is filled.
                return (r + (t - 0.5f) * 0.16f, g + (t - 0.5f) * 0.02f + 0.02f, b - (t - 0.5f) * 0.2f);
            },
            "fade" => (r, g, b) => (0.12f + 0.8f * r, 0.12f + 0.8f * g, 0.14f + 0.78f * b),
            "noir" => (r, g, b) =>
            {
                // Luma is stretched 1.35 times around 0.5: luma 0.2 becomes 0.095.
                float y = 0.299f * r + 0.587f * g + 0.114f * b, s = Math.Clamp((y - 0.5f) * 1.35f + 0.5f, 0, 1);
                return (s, s, s);
            },
            _ => null,
        };
        if (look is null) return null;
        lock (Tables)
        {
            if (Tables.TryGetValue(lutId, out var cached)) return cached;
            // The table holds 17 x 17 x 17 nodes times 3 channels, which is 14739 floats.
            var t = new float[N * N * N * 3];
            for (int b = 0; b < N; b++)
                for (int g = 0; g < N; g++)
                    for (int r = 0; r < N; r++)
                    {
                        // Node n stands for input n / 16, so node 8 is 0.5.
                        var (or, og, ob) = look(r / (N - 1f), g / (N - 1f), b / (N - 1f));
                        // For r=1, g=2, b=3 the index is ((3*17+2)*17+1)*3 = 2706.
                        int i = ((b * N + g) * N + r) * 3;
                        t[i] = Math.Clamp(or, 0, 1); t[i + 1] = Math.Clamp(og, 0, 1); t[i + 2] = Math.Clamp(ob, 0, 1);
                    }
            return Tables[lutId] = t;
        }
    }

    /// <summary>Nova bitmapa s tabulkou (trilinearne) zmiesanou s originalom podla strength 0..1; alfa zostava.</summary>
    public static SKBitmap Apply(SKBitmap src, float[] table, float strength)
    {
        // Strength 0 leaves pixels unchanged and 1 uses the table output alone.
        strength = Math.Clamp(strength, 0, 1);
        var px = src.Pixels;
        Span<float> o = stackalloc float[3];
        for (int i = 0; i < px.Length; i++)
        {
            var c = px[i];
            if (c.Alpha == 0) continue;
            // Red 200 lands at 200/255*16 = 12.55, which is between nodes 12 and 13 with a
            // fraction of 0.55.
            float fr = c.Red / 255f * (N - 1), fg = c.Green / 255f * (N - 1), fb = c.Blue / 255f * (N - 1);
            // Capping at N-2 keeps the upper neighbour inside the table: red 255 gives cell 15
            // with fraction 1, which reads node 16.
            int r0 = Math.Min((int)fr, N - 2), g0 = Math.Min((int)fg, N - 2), b0 = Math.Min((int)fb, N - 2);
            float dr = fr - r0, dg = fg - g0, db = fb - b0;
            for (int ch = 0; ch < 3; ch++)
            {
                float V(int r, int g, int b) => table[(((b0 + b) * N + g0 + g) * N + r0 + r) * 3 + ch];
                // The code interpolates along red first, then along green, then along blue, and
                // scales the result to 0..255.
                float c00 = V(0, 0, 0) + (V(1, 0, 0) - V(0, 0, 0)) * dr, c10 = V(0, 1, 0) + (V(1, 1, 0) - V(0, 1, 0)) * dr;
                float c01 = V(0, 0, 1) + (V(1, 0, 1) - V(0, 0, 1)) * dr, c11 = V(0, 1, 1) + (V(1, 1, 1) - V(0, 1, 1)) * dr;
                float c0 = c00 + (c10 - c00) * dg, c1 = c01 + (c11 - c01) * dg;
                o[ch] = (c0 + (c1 - c0) * db) * 255f;
            }
            // Blending is linear per channel and rounded and clamped into a byte.
            static byte Mix(byte a, float b, float s) => (byte)Math.Clamp(Math.Round(a + (b - a) * s), 0, 255);
            px[i] = new SKColor(Mix(c.Red, o[0], strength), Mix(c.Green, o[1], strength), Mix(c.Blue, o[2], strength), c.Alpha);
        }
        var dst = new SKBitmap(src.Width, src.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        dst.Pixels = px;
        return dst;
    }
}
