/*
 * Cuts the subject out of an image with the U2-Net model, run locally through ONNX Runtime.
 * RemoveAsync makes sure the model file is downloaded, scales the image so its longer side fits
 * maxSide, and then calls Mask. Mask squeezes a copy to 320 x 320, normalises it into a tensor,
 * runs the model and turns the first output into a white bitmap with the subject in its alpha.
 * RemoveAsync stretches that mask over either the scaled image or a white fill and writes the
 * result as PNG.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace ClipCore.Media;

/// <summary>Vysledok odstranenia pozadia: PNG s maskou predmetu v alfe.</summary>
public sealed record BackgroundRemovalResult(string Path);

/// <summary>Odstranenie pozadia modelom U2-Net (vyznacny predmet) cez ONNX Runtime, na tomto PC.</summary>
public static class BackgroundRemover
{
    /// <summary>
    /// The same name is used to look up the catalog entry and to build the model path in
    /// Captions.ModelsDir, so the two must match.
    /// </summary>
    public const string ModelFile = "u2net.onnx";
    const int Side = 320;
    static readonly float[] Mean = { 0.485f, 0.456f, 0.406f };
    static readonly float[] Std = { 0.229f, 0.224f, 0.225f };
    /// <summary>
    /// Inference sessions are cached by model path and shared by all calls; access to the
    /// dictionary is guarded by locking it.
    /// </summary>
    static readonly Dictionary<string, InferenceSession> Sessions = new();

    /// <summary>Zapise do outputPath PNG: pri cutout obrazok s vymazanym pozadim, inak bielu masku predmetu v alfe.
    /// Obrazok dlhsi ako maxSide sa najprv zmensi.</summary>
    public static async Task<BackgroundRemovalResult> RemoveAsync(string inputPath, string outputPath,
        IProgress<(double p, string t)>? progress, CancellationToken ct, int maxSide, bool cutout)
    {
        var entry = ModelCatalog.Find(ModelFile)!;
        await ModelCatalog.EnsureAsync(entry, progress, ct);
        progress?.Report((0, "Hladam predmet (U2-Net)..."));
        return await Task.Run(() =>
        {
            using var decoded = SKBitmap.Decode(inputPath) ?? throw new InvalidOperationException("Obrazok sa nepodarilo nacitat: " + inputPath);
            // The factor only shrinks and never enlarges: for 4000 x 3000 with maxSide 1000, k =
            // 0.25, giving 1000 x 750. A maxSide of zero or less keeps the original size.
            double k = maxSide > 0 ? Math.Min(1, (double)maxSide / Math.Max(decoded.Width, decoded.Height)) : 1;
            int w = Math.Max(1, (int)Math.Round(decoded.Width * k)), h = Math.Max(1, (int)Math.Round(decoded.Height * k));
            using var img = Resized(decoded, w, h);
            using var mask = Mask(img, Path.Combine(Captions.ModelsDir, ModelFile));
            // The token passed to Task.Run only stops work that has not started yet, so this check
            // is the one that ends the job after inference.
            ct.ThrowIfCancellationRequested();
            using var result = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
            using (var c = new SKCanvas(result))
            {
                c.Clear(SKColors.Transparent);
                // With cutout the image pixels are kept. Otherwise the canvas is plain white, so
                // the output is a mask whose white areas show only where the subject is.
                if (cutout) c.DrawBitmap(img, 0, 0); else c.Clear(SKColors.White);
                // DstIn necha obsah len tam, kde ma maska (roztiahnuta na obrazok) alfu
                using var maskImage = SKImage.FromBitmap(mask);
                // Low filter quality gives smooth interpolation when the 320 x 320 mask is
                // stretched to w x h.
                using var p = new SKPaint { BlendMode = SKBlendMode.DstIn, FilterQuality = SKFilterQuality.Low };
                c.DrawImage(maskImage, new SKRect(0, 0, w, h), p);
            }
            using (var data = result.Encode(SKEncodedImageFormat.Png, 100)) File.WriteAllBytes(outputPath, data.ToArray());
            progress?.Report((1, "Predmet najdeny."));
            return new BackgroundRemovalResult(outputPath);
        }, ct);
    }

    static SKBitmap Resized(SKBitmap src, int w, int h) =>
        src.Resize(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul), SKFilterQuality.High)
        ?? throw new InvalidOperationException("Zmena velkosti zlyhala.");

    /// <summary>Maska predmetu 320 x 320: biela s alfou podla vystupu modelu, normalizovaneho na 0..1 (min-max).</summary>
    static SKBitmap Mask(SKBitmap img, string modelPath)
    {
        using var small = Resized(img, Side, Side);
        var px = small.Pixels;
        // The tensor layout is batch, channel, row, column. Pixels are read row by row, so index i
        // maps to y = i / 320 and x = i % 320.
        var tensor = new DenseTensor<float>(new[] { 1, 3, Side, Side });
        for (int i = 0; i < px.Length; i++)
        {
            int y = i / Side, x = i % Side;
            tensor[0, 0, y, x] = (px[i].Red / 255f - Mean[0]) / Std[0];
            tensor[0, 1, y, x] = (px[i].Green / 255f - Mean[1]) / Std[1];
            tensor[0, 2, y, x] = (px[i].Blue / 255f - Mean[2]) / Std[2];
        }
        InferenceSession session;
        // The session is created only once per path, under the lock; Run itself happens outside
        // the lock.
        lock (Sessions)
            if (!Sessions.TryGetValue(modelPath, out session!))
                Sessions[modelPath] = session = new InferenceSession(modelPath, new SessionOptions { IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount - 1) });
        // U2-Net ma viac vystupov (d0..d6); d0 je prvy a najpresnejsi
        using var results = session.Run(new[] { NamedOnnxValue.CreateFromTensor(session.InputMetadata.Keys.First(), tensor) });
        var pred = results.First().AsTensor<float>().ToArray();
        // Min-max scaling spreads the output over 0..255: with min 0.1 and max 0.9, a value of 0.5
        // becomes 0.5 of the range, which gives alpha 128. The floor of 1e-6 avoids dividing by
        // zero when the output is constant, in which case all alpha is 0.
        float min = pred.Min(), max = pred.Max(), range = Math.Max(1e-6f, max - min);
        var mask = new SKBitmap(Side, Side, SKColorType.Bgra8888, SKAlphaType.Premul);
        mask.Pixels = pred.Select(v => new SKColor(255, 255, 255, (byte)Math.Round((v - min) / range * 255))).ToArray();
        return mask;
    }
}
