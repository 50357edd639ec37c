using SkiaSharp;

namespace PhotoCore.Editor;

/// <summary>
/// Content-aware fill (exemplar-based inpainting in the spirit of Criminisi
/// et al.): unknown pixels inside the mask are hole-filled by repeatedly
/// copying the best-matching source patch, letting existing texture and
/// structure grow into the hole.
/// </summary>
public static class Inpaint
{
    /// <summary>
    /// Fill <paramref name="src"/> where <paramref name="mask"/> marks the hole
    /// (mask alpha &gt; 128). Returns the filled bitmap at the same size.
    /// </summary>
    public static unsafe SKBitmap Fill(SKBitmap src, SKBitmap mask, int patch = 9,
        int searchRadius = 140, IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        int w = src.Width, h = src.Height;
        // All work happens on a copy, so src is never modified.
        var img = src.Copy();
        byte* px = (byte*)img.GetPixels();
        int stride = img.RowBytes;
        // true = known, false = unknown (part of the hole)
        bool[] known = new bool[w * h];
        using (var m = Resize(mask, w, h))
        {
            byte* mp = (byte*)m.GetPixels();
            int ms = m.RowBytes;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    known[y * w + x] = mp[y * ms + x * 4 + 3] <= 128;  // known if alpha <= 128, hole otherwise
        }

        int total = known.Count(k => !k);
        // Returning early also skips the edge smoothing, so the caller gets an unchanged copy.
        if (total == 0 || total == w * h) return img;  // nothing to fill, or the whole image is a hole
        int initialUnknown = total;
        // Patches are 2*half+1 wide and never smaller than 5x5; the default patch = 9 gives half =
        // 4, which means 9x9.
        int half = Math.Max(2, patch / 2);  // half the patch size - `half` of 4 means 9x9 patches
        // Seed the hole with a flat border average so unresolved areas stay plausible.
        var border = BorderAverage(px, stride, known, w, h);
        byte br = border.r, bg = border.g, bb = border.b;
        for (int i = 0; i < w * h; i++)
            if (!known[i])  // clear every hole pixel to the coarse border average first
            {
                byte* p = px + (i / w) * stride + (i % w) * 4;
                p[0] = bb; p[1] = bg; p[2] = br; p[3] = 255;  // note BGRA order
            }

        // Upper limit on fill iterations, so a hole that keeps refusing matches cannot loop
        // forever; whatever is still unknown keeps the seed colour.
        int guard = 0;

        while (total > 0 && guard++ < 200_000)
        {
            ct.ThrowIfCancellationRequested();
            // --- 1. Priority: unknown pixel on the hole boundary (has a known
            //       neighbor), scored by confidence for speed: the share
            //       of known pixels in its patch, edge-weighted.
            int bx = -1, by = -1;
            double bestPri = -1;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    if (known[y * w + x]) continue;
                    if (!IsBoundary(known, w, h, x, y)) continue;
                    int cntK = 0, cnt = 0;
                    for (int dy = -half; dy <= half; dy++)
                    {
                        int yy = y + dy; if (yy < 0 || yy >= h) continue;
                        for (int dx = -half; dx <= half; dx++)
                        {
                            int xx = x + dx; if (xx < 0 || xx >= w) continue;
                            cnt++; if (known[yy * w + xx]) cntK++;
                        }
                    }
                    if (cnt == 0) continue;
                    // Priority is the known share of the patch multiplied by 1 + gradient/64, so
                    // strong edges are filled first: a patch that is half known with a gradient of
                    // 64 scores 1.0.
                    double pri = (double)cntK / cnt * (1.0 + Gradient(px, stride, known, w, h, x, y) / 64.0);
                    if (pri > bestPri) { bestPri = pri; bx = x; by = y; }
                }
            if (bx < 0) break;  // no boundary left - hole is fully surrounded, can't fill anymore

            // --- 2. Search nearby region for the best matching source patch ---
            int x0 = Math.Max(half, bx - searchRadius), x1 = Math.Min(w - half - 1, bx + searchRadius);
            int y0 = Math.Max(half, by - searchRadius), y1 = Math.Min(h - half - 1, by + searchRadius);
            long bestErr = long.MaxValue;
            int bsx = -1, bsy = -1;
            // Only the two values 2 and 3 are possible; a window wider than 200 columns samples
            // every third position.
            int step = (x1 - x0 > 200) ? 3 : 2;  // coarser grid stride for wider search areas to keep this step fast
            for (int sy = y0; sy <= y1; sy += step)
                for (int sx = x0; sx <= x1; sx += step)
                {
                    // Requiring a fully known source means no hole pixel or seed colour is ever
                    // copied into the target.
                    if (!AllKnown(known, w, h, sx, sy, half)) continue;  // source patch must be entirely valid pixels
                    long err = 0; int cnt = 0;
                    for (int dy = -half; dy <= half; dy++)
                    {
                        int ty = by + dy, sy2 = sy + dy;
                        if (ty < 0 || ty >= h) continue;
                        for (int dx = -half; dx <= half; dx++)
                        {
                            int tx = bx + dx, sx2 = sx + dx;
                            if (tx < 0 || tx >= w) continue;
                            if (!known[ty * w + tx]) continue;  // only compare against the target's known neighbors
                            byte* tp = px + ty * stride + tx * 4;
                            byte* sp = px + sy2 * stride + sx2 * 4;
                            int dr = tp[2] - sp[2], dg = tp[1] - sp[1], db = tp[0] - sp[0];
                            err += dr * dr + dg * dg + db * db;
                            cnt++;
                        }
                    }
                    if (cnt == 0) continue;
                    // Dividing by the compared count keeps targets near the image edge, which have
                    // fewer known neighbours, on the same scale as the rest.
                    long avg = err / cnt;
                    if (avg < bestErr) { bestErr = avg; bsx = sx; bsy = sy; }
                }

            // The pixel is marked known with its seed colour still in place, which guarantees the
            // loop makes progress.
            if (bsx < 0) { known[by * w + bx] = true; total--; continue; }  // no match found at all - just give up on this one pixel

            // --- 3. Copy/blend the winning patch in; unknown pixels are replaced,
            //       boundary known pixels are blended 3:1 toward the patch to soften the seam
            for (int dy = -half; dy <= half; dy++)
            {
                int ty = by + dy, sy2 = bsy + dy;
                if (ty < 0 || ty >= h) continue;
                for (int dx = -half; dx <= half; dx++)
                {
                    int tx = bx + dx, sx2 = bsx + dx;
                    // Source pixels are read from the same buffer being written, which is safe
                    // here because the source patch is entirely known and so is never overwritten
                    // in this loop.
                    if (tx < 0 || tx >= w) continue; byte* tgt = px + ty * stride + tx * 4; byte* src2 = px + sy2 * stride + sx2 * 4;
                    if (!known[ty * w + tx])
                    {
                        // Alpha is copied as well, so filled pixels carry the source's alpha value
                        // instead of the seeded 255.
                        tgt[0] = src2[0]; tgt[1] = src2[1]; tgt[2] = src2[2]; tgt[3] = src2[3];
                        known[ty * w + tx] = true;
                        total--;
                    }
                    else if (Math.Abs(dx) < half - 1 && Math.Abs(dy) < half - 1 &&
                             IsBoundaryKnown(known, w, h, tx, ty))
                    {
                        // known pixels next to the hole: blend toward the patch values
                        tgt[0] = (byte)((tgt[0] * 3 + src2[0]) / 4);
                        // A 3:1 weighting toward the existing pixel, for example 100 with 200
                        // gives (300+200)/4 = 125.
                        tgt[1] = (byte)((tgt[1] * 3 + src2[1]) / 4);
                        tgt[2] = (byte)((tgt[2] * 3 + src2[2]) / 4);
                    }
                }
            }

            // Progress is reported every 8th iteration, as the fraction of the original hole that
            // is now filled.
            if ((guard & 7) == 0) progress?.Report(1.0 - (double)total / initialUnknown);
        }

        progress?.Report(1.0);

        // Final pass: feather only along the mask/fill edge so the replaced
        // region blends into the untouched surroundings instead of having a
        // hard color/seam line. The interior keeps its exact fill - only a
        // narrow band around the hole boundary is blended.
        return Smooth(img, mask, 1.2f);
    }

    // ---------------- masks + metrics ----------------

    private static unsafe double Gradient(byte* px, int stride, bool[] known, int w, int h, int x, int y)
    {
        // simple luminance gradient magnitude as a "structure" term
        double gx = 0, gy = 0;
        if (x > 0 && x < w - 1 && known[y * w + x - 1] && known[y * w + x + 1])
        {
            byte* l = px + y * stride + (x - 1) * 4, r = px + y * stride + (x + 1) * 4;
            // The sum of B, G and R divided by three is an unweighted mean rather than true
            // luminance, which is enough to rank edges.
            gx = (l[0] + l[1] + l[2]) / 3.0 - (r[0] + r[1] + r[2]) / 3.0;
        }
        if (y > 0 && y < h - 1 && known[(y - 1) * w + x] && known[(y + 1) * w + x])
        {
            byte* u = px + (y - 1) * stride + x * 4, dn = px + (y + 1) * stride + x * 4;
            gy = (u[0] + u[1] + u[2]) / 3.0 - (dn[0] + dn[1] + dn[2]) / 3.0;
        }
        return Math.Sqrt(gx * gx + gy * gy);
    }

    private static unsafe (byte r, byte g, byte b) BorderAverage(byte* px, int stride,
        bool[] known, int w, int h)
    {
        long r = 0, g = 0, b = 0, c = 0;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (known[y * w + x] && IsBoundaryKnown(known, w, h, x, y))
                {
                    byte* p = px + y * stride + x * 4;
                    b += p[0]; g += p[1]; r += p[2]; c++;
                }
        // Neutral grey when no known pixel touches the hole.
        if (c == 0) return (128, 128, 128);
        return ((byte)(r / c), (byte)(g / c), (byte)(b / c));
    }

    // An unknown pixel is on the boundary when one of its 4-neighbors is known.
    private static bool IsBoundary(bool[] known, int w, int h, int x, int y)
    {
        if (x > 0 && known[y * w + x - 1]) return true;
        if (x < w - 1 && known[y * w + x + 1]) return true;
        if (y > 0 && known[(y - 1) * w + x]) return true;
        if (y < h - 1 && known[(y + 1) * w + x]) return true;
        return false;
    }

    // A known pixel is on the boundary when one of its 4-neighbors is unknown.
    private static bool IsBoundaryKnown(bool[] known, int w, int h, int x, int y)
    {
        if (x > 0 && !known[y * w + x - 1]) return true;
        if (x < w - 1 && !known[y * w + x + 1]) return true;
        if (y > 0 && !known[(y - 1) * w + x]) return true;
        if (y < h - 1 && !known[(y + 1) * w + x]) return true;
        return false;
    }

    private static bool AllKnown(bool[] known, int w, int h, int cx, int cy, int half)
    {
        for (int dy = -half; dy <= half; dy++)
        {
            int y = cy + dy; if (y < 0 || y >= h) return false;
            for (int dx = -half; dx <= half; dx++)
            {
                int x = cx + dx; if (x < 0 || x >= w) return false;
                if (!known[y * w + x]) return false;
            }
        }
        return true;
    }

    private static SKBitmap Resize(SKBitmap b, int w, int h)
    {
        if (b.Width == w && b.Height == h) return b.Copy();
        var r = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var c = new SKCanvas(r);
        c.Clear(SKColors.Transparent);
        // The mask is stretched to the full image size, ignoring its aspect ratio.
        c.DrawBitmap(b, new SKRect(0, 0, w, h), new SKPaint { FilterQuality = SKFilterQuality.High });
        return r;
    }

    /// <summary>
    /// Blur only the thin band at the mask boundary and paste it over the
    /// filled image, so the interior stays exactly as filled.
    /// </summary>
    private static SKBitmap Smooth(SKBitmap filled, SKBitmap mask, float radius)
    {
        using var blurred = Raster.Blur(filled, radius);
        using var band = EdgeMask(mask, filled.Width, filled.Height);
        var result = filled.Copy();
        using var can = new SKCanvas(result);
        // Blurred pixels survive only where the band mask has alpha, so drawing this over the copy
        // softens just the ring and leaves everything else unchanged.
        using var keep = Raster.Keep(blurred, band);
        can.DrawBitmap(keep, 0, 0);
        return result;
    }

    /// <summary>Band around the hole boundary (alpha = blend strength).</summary>
    private static SKBitmap EdgeMask(SKBitmap mask, int w, int h)
    {
        using var m = Resize(mask, w, h);  // make sure the grown/eroded masks are the same size
        using var grown = Raster.RefineMask(m, 2, 2, 0);   // grow outward 2px + feather
        using var shrink = Raster.RefineMask(m, -2, 2, 0); // erode inward 2px (negative grow = shrink) + feather
        // What remains is the grown mask minus the eroded one, a band about 4px wide straddling
        // the original edge, with feathered alpha.
        var band = grown.Copy();
        using var can = new SKCanvas(band);
        using var paint = new SKPaint { BlendMode = SKBlendMode.DstOut };
        can.DrawBitmap(shrink, 0, 0, paint);  // subtract the eroded inner ring: what's left is just a ring around the hole's edge
        return band;
    }
}
