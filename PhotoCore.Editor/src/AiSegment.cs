/*
 * Marks image regions that belong to chosen groups of ADE20k classes, using the SegFormer model.
 * Probability scales the image to 512×512, normalizes it with the mean and std below and runs the
 * shared segmentation session. It then turns the per-class scores into the summed probability of
 * the requested classes for each output pixel. Mask maps that to a soft alpha mask at image size,
 * and Coverage measures how much of a mask is selected.
 */
using SkiaSharp;
using Microsoft.ML.OnnxRuntime;

namespace PhotoCore.Editor;

/// <summary>SegFormer (ADE20k, 150 tried) — semanticka segmentacia pre vyber oblasti. Vystup SkiaSharp.</summary>
public static class AiSegment
{
    /// <summary>Skupina tried ADE20k + jej citatelny nazov.
    /// Id a Name sa drzia ako zaznam, aby sa popis vyberu a dialogov skladal z rovnakeho zoznamu.</summary>
    public sealed record Group(string Id, string Name, int[] Classes);

    /// <summary>
    /// Each group lists the ADE20k class indices whose probabilities are summed into one selection.
    /// </summary>
    public static readonly Group[] Groups =
    {
        new("sky", "Obloha", new[] { 2 }),
        new("person", "Osoby", new[] { 12 }),
        new("foreground", "Popredie (osoby, zvierata, vozidla)",
            new[] { 12, 126, 20, 80, 83, 127 }),
        new("greenery", "Zelen (stromy, trava, rastliny)", new[] { 4, 9, 17, 29, 66 }),
        new("water", "Voda (more, rieka, jazero)", new[] { 21, 26, 60, 109, 113, 128 }),
        new("buildings", "Budovy", new[] { 1, 25, 48 }),
        new("mountains", "Hory a skaly", new[] { 16, 34, 68 }),
        new("ground", "Cesty a chodniky", new[] { 6, 11, 52 }),
    };

    /// <summary>
    /// Per-channel mean and std for RGB values in 0...1, passed to ToTensor.
    /// </summary>
    private static readonly float[] Mean = { 0.485f, 0.456f, 0.406f };
    private static readonly float[] Std = { 0.229f, 0.224f, 0.225f };

    /// <summary>Pravdepodobnost skupiny tried pre kazdy pixel (v rozliseni vystupu modelu).</summary>
    public static float[,] Probability(SKBitmap src, int[] classes)
    {
        const int W = 512, H = 512;
        using var bmp = AiModels.Resized(src, W, H);
        var tensor = AiModels.ToTensor(bmp, Mean, Std);
        var session = AiModels.Session(AiModels.Segmenter);
        using var results = session.Run(new[]
        {
            NamedOnnxValue.CreateFromTensor("pixel_values", tensor),
        });
        var logits = results.First().AsTensor<float>();
        // dims [1, C, h, w] (SegFormer dava H/4). Softmax po pixeloch, riadky paralelne.
        int nc = logits.Dimensions[1], hh = logits.Dimensions[2], ww = logits.Dimensions[3];
        var data = logits.ToArray();
        var inGroup = new bool[nc];
        foreach (int c in classes)
            if (c >= 0 && c < nc) inGroup[c] = true;
        var prob = new float[hh, ww];
        int plane = hh * ww;
        // Each row writes only its own entries of prob, so rows can run in parallel.
        System.Threading.Tasks.Parallel.For(0, hh, y =>
        {
            for (int x = 0; x < ww; x++)
            {
                int p = y * ww + x;
                float max = float.MinValue;
                // Subtracting the highest score before Math.Exp keeps every exponential at most 1,
                // so large logits cannot overflow.
                for (int c = 0; c < nc; c++) max = Math.Max(max, data[c * plane + p]);
                double sum = 0, ssum = 0;
                for (int c = 0; c < nc; c++)
                {
                    double e = Math.Exp(data[c * plane + p] - max);
                    sum += e;
                    // The group probability is the softmax mass of the flagged classes, so it
                    // stays within 0...1.
                    if (inGroup[c]) ssum += e;
                }
                prob[y, x] = (float)(ssum / sum);
            }
        });
        return prob;
    }

    /// <summary>Maska výberu v rozliseni obrazka — mekka hrana 0.35...0.65.</summary>
    public static unsafe SKBitmap Mask(SKBitmap src, int[] classes)
    {
        var prob = Probability(src, classes);
        int h = prob.GetLength(0), w = prob.GetLength(1);
        using var small = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
        byte* pixels = (byte*)small.GetPixels();
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Probabilities are mapped linearly from 0.35...0.65 to 0...255, with anything
                // below 0.35 giving 0 and anything above 0.65 giving 255; 0.5 becomes 127.5, which
                // Math.Round rounds to the even value 128.
                byte v = (byte)Math.Round(Math.Clamp((prob[y, x] - 0.35f) / 0.3f, 0f, 1f) * 255);
                byte* p = pixels + y * small.RowBytes + x * 4;
                // All four bytes equal v, which is premultiplied white with alpha v.
                p[0] = v;
                p[1] = v;
                p[2] = v;
                p[3] = v;
            }
        // The low-resolution mask is scaled up to the source size.
        return AiModels.Resized(small, src.Width, src.Height);
    }

    /// <summary>Pokrytie masky (0...1) — na rychly test, ze sa nasla rozumna casť obrazka.</summary>
    public static unsafe double Coverage(SKBitmap mask)
    {
        long sum = 0;
        byte* p = (byte*)mask.GetPixels();
        for (int y = 0; y < mask.Height; y++)
        {
            byte* row = p + y * mask.RowBytes;
            for (int x = 0; x < mask.Width; x++) sum += row[x * 4 + 3];
        }
        // Sums the alpha bytes and divides by full alpha for every pixel; a mask that is half 255
        // and half 0 gives 0.5.
        return sum / (255.0 * mask.Width * mask.Height);
    }
}
