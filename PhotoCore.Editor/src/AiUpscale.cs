/*
 * Enlarges images four times with the Swin2SR model, one tile at a time. X4 cuts the image into
 * 192-pixel tiles with an 8-pixel context border and runs each tile through the shared upscaler
 * session. It copies only each tile's own scaled area into the output and takes alpha from a
 * conventional resize. Upscale and Enhance build on X4 and resize its result to the wanted factor
 * or back to the original size.
 */
using SkiaSharp;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace PhotoCore.Editor;

/// <summary>Swin2SR x4 zvacsenie — ONNX, dlazdice s presahom.</summary>
public static class AiUpscale
{
    private const int Tile = 192, Pad = 8;

    /// <summary>Strana dlazdice sa zarovnava na nasobok 8 nahor, okraj obrazka sa dopĺňa
    /// opakovanim krajnych pixelov. Polopriehladne pixely idu do AI ako unpremultiplikovane
    /// a premultiplikuju sa pri zapise alfou z obycajneho zvacsenia.</summary>
    public static unsafe SKBitmap X4(SKBitmap src, IProgress<double>? progress = null,
                                     CancellationToken ct = default)
    {
        int w = src.Width, h = src.Height;
        var outBmp = new SKBitmap(w * 4, h * 4, SKColorType.Bgra8888, SKAlphaType.Premul);
        var session = AiModels.Session(AiModels.Upscaler);
        // Ceiling division: a 500-pixel width needs three tiles.
        int tilesX = (w + Tile - 1) / Tile, tilesY = (h + Tile - 1) / Tile;
        int done = 0;
        // Obycajne zvacsenie dava alfa kanal vystupu.
        using (var quick = AiModels.Resized(src, w * 4, h * 4))
        {
            byte* outBase = (byte*)outBmp.GetPixels(), quickBase = (byte*)quick.GetPixels();
            for (int ty = 0; ty < tilesY; ty++)
            for (int tx = 0; tx < tilesX; tx++)
            {
                // Cancellation is checked before each tile, so a running tile always completes.
                ct.ThrowIfCancellationRequested();
                int x0 = tx * Tile, y0 = ty * Tile;
                int x1 = Math.Min(w, x0 + Tile), y1 = Math.Min(h, y0 + Tile);
                // The border reaches 8 pixels past the tile on each side, clipped at the image
                // edges.
                int padL = Math.Max(0, x0 - Pad), padT = Math.Max(0, y0 - Pad);
                int padR = Math.Min(w, x1 + Pad), padB = Math.Min(h, y1 + Pad);
                // Tile sides are rounded up to a multiple of 8; for x0 = 384 in a 500-wide image,
                // the span 376...500 is 124 wide, so tw is 128.
                int tw = (padR - padL + 7) / 8 * 8, th = (padB - padT + 7) / 8 * 8;
                var tile = new DenseTensor<float>(new[] { 1, 3, th, tw });
                var buffer = tile.Buffer.Span;
                int plane = tw * th;
                byte* sp = (byte*)src.GetPixels();
                for (int y = 0; y < th; y++)
                {
                    int sy = Math.Min(h - 1, padT + y);
                    for (int x = 0; x < tw; x++)
                    {
                        // Columns and rows past the image edge repeat the last pixel.
                        int sx = Math.Min(w - 1, padL + x);
                        byte* p = sp + sy * src.RowBytes + sx * 4;
                        // Dividing a premultiplied byte by its alpha gives the straight color in
                        // 0...1 directly; fully transparent pixels become black.
                        float a = p[3] == 0 ? 0f : 1f / p[3];
                        int idx = y * tw + x;
                        buffer[idx] = Math.Min(1f, p[2] * a);
                        buffer[plane + idx] = Math.Min(1f, p[1] * a);
                        buffer[2 * plane + idx] = Math.Min(1f, p[0] * a);
                    }
                }
                using var results = session.Run(new[]
                {
                    NamedOnnxValue.CreateFromTensor("pixel_values", tile),
                });
                var t = results.First().AsTensor<float>();
                int rw = t.Dimensions[3], rh = t.Dimensions[2], rplane = rw * rh;
                var r = t.ToArray();
                // Only the tile's core area, scaled by 4, is written; indices are shifted by the
                // padded origin times 4 so the border context is dropped, and rw serves as the row
                // stride into the model output.
                for (int y = y0 * 4; y < y1 * 4; y++)
                {
                    int ty2 = y - padT * 4;
                    byte* op = outBase + y * outBmp.RowBytes;
                    byte* qp = quickBase + y * quick.RowBytes;
                    for (int x = x0 * 4; x < x1 * 4; x++)
                    {
                        int tx2 = x - padL * 4;
                        byte qa = qp[x * 4 + 3];
                        int i = ty2 * rw + tx2;
                        float red = Math.Clamp(r[i], 0, 1);
                        float g = Math.Clamp(r[rplane + i], 0, 1);
                        float blue = Math.Clamp(r[2 * rplane + i], 0, 1);
                        // Colors are premultiplied by the alpha of the plain resize, and that
                        // alpha also becomes the output alpha.
                        op[x * 4] = (byte)(blue * qa + 0.5f);
                        op[x * 4 + 1] = (byte)(g * qa + 0.5f);
                        op[x * 4 + 2] = (byte)(red * qa + 0.5f);
                        op[x * 4 + 3] = qa;
                    }
                }
                progress?.Report(++done / (double)(tilesX * tilesY));
            }
        }
        return outBmp;
    }

    /// <summary>Zväčší obrázok zvolenym nasobkom (X4 + nasamplovanie).</summary>
    public static SKBitmap Upscale(SKBitmap src, int factor, IProgress<double>? progress = null,
                                   CancellationToken ct = default)
    {
        var big = X4(src, progress, ct);
        // Any factor of 4 or more returns the 4× result; smaller factors resize that result down.
        if (factor >= 4) return big;
        using (big) return AiModels.Resized(big, src.Width * factor, src.Height * factor);
    }

    /// <summary>Vylepsí rozlišenie aj detaily pri pôvodnej velkosti (4× + nasamplovaním nadol).</summary>
    public static SKBitmap Enhance(SKBitmap src, IProgress<double>? progress = null,
                                   CancellationToken ct = default)
    {
        using var big = X4(src, progress, ct);
        return AiModels.Resized(big, src.Width, src.Height);
    }
}
