/*
 * Erases the masked area of an image and refills it with the LaMa model. A window around the mask
 * bounds is cropped from both the image and the mask, then scaled to the fixed 512×512 model input
 * and run through the shared inpainting session. The result is scaled back and blended over a copy
 * of the source through a blurred mask, so the source bitmap itself is left unchanged.
 */
using SkiaSharp;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace PhotoCore.Editor;

/// <summary>LaMa doplnenie — vymaze objekt a doplni okolie (ONNX).</summary>
public static class AiInpaint
{
    public static unsafe SKBitmap Fill(SKBitmap src, SKBitmap mask,
                                       IProgress<string>? progress = null)
    {
        var box = Raster.Bounds(mask) ?? throw new InvalidOperationException("Vyber je prazdny.");
        // The window is twice the larger side of the mask bounds plus 32, which gives the model
        // surrounding context, capped at the image's larger side; bounds of 100×60 give a 232
        // window.
        int square = Math.Max(box.Width, box.Height) * 2 + 32;
        square = Math.Min(square, Math.Max(src.Width, src.Height));
        int cx = box.MidX, cy = box.MidY;
        // Clamping keeps the window inside the image; if the window exceeds the image width the
        // upper limit is 0, so left becomes 0, w shrinks to the width and the 512×512 resize
        // stretches the non-square crop.
        int left = Math.Clamp(cx - square / 2, 0, Math.Max(0, src.Width - square));
        int top = Math.Clamp(cy - square / 2, 0, Math.Max(0, src.Height - square));
        int w = Math.Min(square, src.Width - left), h = Math.Min(square, src.Height - top);
        var rect = new SKRectI(left, top, left + w, top + h);

        using var piece = Raster.Crop(src, rect);
        using var m = Raster.Crop(mask, rect);
        using var grownMask = Raster.Grow(m, 3);
        using var small = AiModels.Resized(piece, 512, 512);
        using var smallMask = AiModels.Resized(grownMask, 512, 512);
        var img = AiModels.ToTensor(small);
        var msk = new DenseTensor<float>(new[] { 1, 1, 512, 512 });
        byte* mp = (byte*)smallMask.GetPixels();
        var buffer = msk.Buffer.Span;
        for (int y = 0; y < 512; y++)
            for (int x = 0; x < 512; x++)
                buffer[y * 512 + x] = mp[y * smallMask.RowBytes + x * 4 + 3] > 20 ? 1f : 0f;
        progress?.Report("LaMa dopĺňa oblasť...");
        using var results = AiModels.Session(AiModels.Inpainter).Run(new[]
        {
            NamedOnnxValue.CreateFromTensor("image", img),
            NamedOnnxValue.CreateFromTensor("mask", msk),
        });
        var r = results.First().AsTensor<float>();
        const int Plane = 512 * 512;
        var v = r.ToArray();
        using var filled = new SKBitmap(512, 512, SKColorType.Bgra8888, SKAlphaType.Premul);
        byte* fp = (byte*)filled.GetPixels();
        for (int y = 0; y < 512; y++)
            for (int x = 0; x < 512; x++)
            {
                byte* p = fp + y * filled.RowBytes + x * 4;
                int i = y * 512 + x;
                // The output planes are read as red, green and blue on a 0...255 scale and stored
                // into the bitmap's B, G, R, A byte order, fully opaque.
                p[2] = (byte)Math.Clamp(v[i], 0, 255);
                p[1] = (byte)Math.Clamp(v[Plane + i], 0, 255);
                p[0] = (byte)Math.Clamp(v[2 * Plane + i], 0, 255);
                p[3] = 255;
            }

        using var patch = AiModels.Resized(filled, w, h);
        var result = src.Copy();
        using var soft = Raster.Blur(grownMask, 2);
        using (var canvas = new SKCanvas(result))
        using (var merged = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul))
        {
            using (var c = new SKCanvas(merged))
            {
                c.Clear(SKColors.Transparent);
                c.DrawBitmap(patch, 0, 0);
                // DstIn keeps the patch only where the softened mask has alpha, so outside it the
                // merged layer stays transparent and the source shows through unchanged.
                using var clip = new SKPaint { BlendMode = SKBlendMode.DstIn };
                c.DrawBitmap(soft, 0, 0, clip);
            }
            canvas.DrawBitmap(merged, left, top);
        }
        return result;
    }
}
