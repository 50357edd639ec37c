namespace ClipCore.Core;

/// <summary>
/// Farebne matice 5x4 ako float[20] po riadkoch (R, G, B, A); piaty stlpec je posun v 0..255.
/// </summary>
public static class ColorMatrix
{
    public static float[] Identity() =>
    [
        1, 0, 0, 0, 0,
        0, 1, 0, 0, 0,
        0, 0, 1, 0, 0,
        0, 0, 0, 1, 0,
    ];

    /// <summary>Zlozenie a·b: najprv sa pouzije b, potom a.</summary>
    public static float[] Multiply(float[] a, float[] b)
    {
        var r = new float[20];
        for (int i = 0; i < 4; i++)
        {
            for (int j = 0; j < 5; j++)
            {
                float s = 0;
                for (int k = 0; k < 4; k++) s += a[i * 5 + k] * b[k * 5 + j];
                r[i * 5 + j] = s;
            }
            r[i * 5 + 4] += a[i * 5 + 4];
        }
        return r;
    }

    /// <summary>Sytost, kontrast, potom jas a teplota.</summary>
    public static float[] Adjust(ColorAdjust a)
    {
        // sytost: mix so svietivostou (Rec. 709), -1 = sive
        float s = 1 + (float)a.Saturation, lr = 0.2126f * (1 - s), lg = 0.7152f * (1 - s), lb = 0.0722f * (1 - s);
        float[] sat =
        [
            lr + s, lg, lb, 0, 0,
            lr, lg + s, lb, 0, 0,
            lr, lg, lb + s, 0, 0,
            0, 0, 0, 1, 0,
        ];
        // kontrast okolo stredu 128, -1 = plna siva
        float c = 1 + (float)a.Contrast, off = 128 * (1 - c);
        float b = (float)a.Brightness * 255, t = (float)a.Temperature * 40;
        float[] con =
        [
            c, 0, 0, 0, off + b + t,
            0, c, 0, 0, off + b,
            0, 0, c, 0, off + b - t,
            0, 0, 0, 1, 0,
        ];
        return Multiply(con, sat);
    }

    /// <summary>Pre SKColorFilter.CreateColorMatrix, ktory berie posun v 0..1.</summary>
    public static float[] ToSkia(float[] m)
    {
        var r = (float[])m.Clone();
        for (int i = 4; i < 20; i += 5) r[i] /= 255f;
        return r;
    }
}
