/*
 * Decodes, transforms, analyses and encodes SkiaSharp bitmaps for an image editor. Most
 * image-producing methods return a newly allocated bitmap and leave their inputs untouched; the
 * caller owns and must dispose each result. The selection helpers (PathMask, MagicWand,
 * ColorRange, Grow, Invert, RefineMask) produce white-on-transparent RGBA masks whose alpha is the
 * selection strength. Clear, Keep and Fill then apply such a mask to an image, and RefineMask
 * chains Blur with thresholding. The unsafe methods walk raw 4-byte pixels row by row, and several
 * of them split rows across Parallel.For because each row is independent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;

namespace PhotoCore.Editor;

/// <summary>Pixel operations: decode/save, pixelate, noise, masks, selection tools, blur.
/// Methods that produce an image return a NEW bitmap rather than modifying the source.</summary>
public static class Raster
{
    /// <summary>
    /// Holds the WIC error from the most recent Decode call, or null. Decode resets it at the start
    /// of every call, and only the WIC branch can set it again.
    /// </summary>
    public static string? LastDecodeError { get; private set; }

    /// <summary>Decode any user-opened image. Normal formats go through Skia; raw camera files fall back to WIC.</summary>
    public static SKBitmap? Decode(string path)
    {
        // The extension is lower-cased so that the WIC extension lookup does not depend on letter
        // case.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        LastDecodeError = null;
        // Raw camera files and the listed WIC extensions go straight to WIC, and Skia is never
        // tried for them.
        if (PhotoInput.IsRaw(path) || PhotoInput.WicExtensions.Contains(ext))
        {
            var wicBitmap = PhotoInput.DecodeWic(path, out var wicError);
            LastDecodeError = wicError;
            return wicBitmap;
        }
        try
        {
            using var codec = SKCodec.Create(path);
            // When Skia cannot build a codec, Skia's one-shot decoder is tried first, then WIC,
            // and any WIC error is discarded.
            if (codec == null) return SKBitmap.Decode(path) ?? PhotoInput.DecodeWic(path, out _);
            // The pixels are requested as unpremultiplied RGBA, so the bitmap returned here uses
            // that layout regardless of how the file stores them.
            var info = new SKImageInfo(codec.Info.Width, codec.Info.Height,
                SKColorType.Rgba8888, SKAlphaType.Unpremul);
            var bmp = new SKBitmap(info);
            var result = codec.GetPixels(info, bmp.GetPixels());
            // If a partial or failed decode is reported, the half-filled buffer is freed and
            // Skia's one-shot decoder is tried instead.
            if (result != SKCodecResult.Success) { bmp.Dispose(); return SKBitmap.Decode(path); }
            // Bake EXIF orientation so the canvas is upright (phone photos are often stored sideways).
            var origin = codec.EncodedOrigin;
            if (origin == SKEncodedOrigin.TopLeft) return bmp;
            // These four orientations contain a quarter turn, so the upright bitmap takes the
            // source height as its width. For example, a 4000x3000 sensor image tagged RightTop
            // becomes 3000x4000.
            var swap = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
            var upright = new SKBitmap(swap ? bmp.Height : bmp.Width, swap ? bmp.Width : bmp.Height,
                SKColorType.Rgba8888, SKAlphaType.Unpremul);
            using (var c = new SKCanvas(upright))
            {
                // The canvas is cleared first so that any pixels the transformed draw does not
                // cover stay transparent.
                c.Clear(SKColors.Transparent);
                // Each case sets a canvas transform that maps source coordinates into the upright
                // frame before the single DrawBitmap call below.
                switch (origin)
                {
                    case SKEncodedOrigin.TopRight: c.Scale(-1, 1, bmp.Width / 2f, 0); break;
                    case SKEncodedOrigin.BottomRight: c.RotateDegrees(180, bmp.Width / 2f, bmp.Height / 2f); break;
                    case SKEncodedOrigin.BottomLeft: c.Scale(1, -1, 0, bmp.Height / 2f); break;
                    case SKEncodedOrigin.LeftTop:  // transpose
                        // The canvas applies the flip first and then the rotation, so a point (x,
                        // y) ends up at (y, x).
                        c.RotateDegrees(90); c.Scale(1, -1); break;
                    case SKEncodedOrigin.RightTop: // 90° cw
                        // The translate by the new width moves the rotated image, which would
                        // otherwise fall at negative x, back onto the canvas.
                        c.Translate(upright.Width, 0); c.RotateDegrees(90); break;
                    case SKEncodedOrigin.RightBottom: // transverse
                        c.RotateDegrees(-90); c.Translate(-bmp.Width, 0); c.Scale(1, -1, 0, bmp.Height / 2f);
                        break;
                    case SKEncodedOrigin.LeftBottom: // 90° ccw
                        c.Translate(0, upright.Height); c.RotateDegrees(-90); break;
                }
                c.DrawBitmap(bmp, 0, 0);
            }
            // The sideways source is no longer needed once it has been drawn, so only the upright
            // copy survives.
            bmp.Dispose();
            return upright;
        }
        catch { return null; }
    }

    /// <summary>
    /// Writes the bitmap as PNG and creates the target folder first, because File.Create does not
    /// create missing directories.
    /// </summary>
    public static void SavePng(SKBitmap bmp, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var img = SKImage.FromBitmap(bmp);
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        using var fs = File.Create(path);
        data.SaveTo(fs);
    }

    /// <summary>
    /// Encodes to JPEG, WebP or PNG by a lowercase format name, and any unrecognised name falls
    /// through to PNG. Quality is passed to the encoder unchanged.
    /// </summary>
    public static void Save(SKBitmap bmp, string path, string format, int quality)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var fmt = format switch
        {
            "jpg" or "jpeg" => SKEncodedImageFormat.Jpeg,
            "webp" => SKEncodedImageFormat.Webp,
            _ => SKEncodedImageFormat.Png
        };
        var toEncode = bmp;
        // JPEG has no alpha channel, so transparent areas are composited onto white. Without this
        // step, their colour after encoding would depend on whatever RGB sits under zero alpha.
        if (fmt == SKEncodedImageFormat.Jpeg)
        {
            // flatten alpha onto white for JPEG
            toEncode = new SKBitmap(bmp.Width, bmp.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            using var c = new SKCanvas(toEncode);
            c.Clear(SKColors.White);
            c.DrawBitmap(bmp, 0, 0);
        }
        // Tag the pixels as sRGB so the encoded file carries an explicit sRGB profile.
        using var srgb = SKColorSpace.CreateSrgb();
        // FromPixels wraps the existing pixel memory with an sRGB tag instead of copying it. If it
        // returns null, the untagged bitmap is encoded instead.
        using var clean = SKImage.FromPixels(toEncode.Info.WithColorSpace(srgb), toEncode.GetPixels(), toEncode.RowBytes)
                          ?? SKImage.FromBitmap(toEncode);
        using var data = clean.Encode(fmt, quality);
        using var fs = File.Create(path);
        data.SaveTo(fs);
        // Only the flattened JPEG copy belongs to this method, so the caller's bitmap is never
        // disposed here.
        if (!ReferenceEquals(toEncode, bmp)) toEncode.Dispose();
    }

    /// <summary>Downscale + upscale to create blocky pixels. amount 0..1.</summary>
    public static SKBitmap Pixelate(SKBitmap src, double amount)
    {
        // The block size grows with the larger side. For a 1200x800 image at amount 0.5, block is
        // 2 + 0.5*1200/24 = 27, giving a 44x29 intermediate. At amount 0 the block is 2 pixels.
        var block = Math.Max(2, (int)Math.Round(2 + amount * Math.Max(src.Width, src.Height) / 24.0));
        int sw = Math.Max(1, src.Width / block), sh = Math.Max(1, src.Height / block);
        // Medium filtering averages each block while shrinking, so every small pixel becomes the
        // mean colour of its region.
        using var small = src.Resize(new SKImageInfo(sw, sh, SKColorType.Rgba8888, SKAlphaType.Unpremul), SKFilterQuality.Medium)!;
        var outBmp = new SKBitmap(src.Width, src.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var c = new SKCanvas(outBmp);
        // Nearest-neighbour upscaling keeps the hard block edges that give the pixelated look.
        using var p = new SKPaint { FilterQuality = SKFilterQuality.None };
        c.DrawBitmap(small, new SKRect(0, 0, src.Width, src.Height), p);
        return outBmp;
    }

    /// <summary>Deterministic monochrome grain clipped to existing alpha. amount 0..1.</summary>
    public static unsafe SKBitmap Noise(SKBitmap src, double amount, int seed)
    {
        // The noise is added in place to a copy, so pixel layout and alpha type match the source.
        var outBmp = src.Copy();
        byte* basePtr = (byte*)outBmp.GetPixels();
        int rowBytes = outBmp.RowBytes, w = outBmp.Width;
        // The amplitude is at most 90 levels at amount 1, and it is 0 at amount 0, which leaves
        // the copy unchanged.
        int amp = (int)(amount * 90);
        // Premultiplied channels stay within alpha; unpremultiplied ones (Pixelate's output) within 255.
        bool premul = outBmp.AlphaType == SKAlphaType.Premul;
        // per-row xorshift keyed by (seed,y) → process rows in parallel, still deterministic
        Parallel.For(0, outBmp.Height, y =>
        {
            byte* row = basePtr + y * rowBytes;
            // Because ^ binds looser than +, this is (seed*A + 1) XOR (y*B + C). Each row gets its
            // own start state, so the output does not depend on how rows are scheduled across
            // threads.
            uint s = (uint)seed * 0x9E3779B1u + 1u ^ (uint)y * 0x85EBCA77u + 0x9E3779B9u;
            // Xorshift stays at zero forever from a zero state, so zero is replaced by 1.
            if (s == 0) s = 1;
            for (int x = 0; x < w * 4; x += 4)
            {
                // The state advances before the transparency check, so each pixel's random value
                // depends only on its position and not on its neighbours' alpha.
                s ^= s << 13; s ^= s >> 17; s ^= s << 5;
                // n is uniform in -amp..amp. For example, amp 45 gives 91 possible values from -45
                // to 45.
                int n = (int)(s % (uint)(2 * amp + 1)) - amp;
                byte a = row[x + 3];
                if (a == 0) continue;
                int top = premul ? a : 255;
                // The noise is scaled by alpha so faint pixels get faint grain. With n = 20 and
                // alpha 128, the channel moves by 20*128/255 = 10.
                row[x]     = (byte)Math.Clamp(row[x]     + n * a / 255, 0, top);
                row[x + 1] = (byte)Math.Clamp(row[x + 1] + n * a / 255, 0, top);
                row[x + 2] = (byte)Math.Clamp(row[x + 2] + n * a / 255, 0, top);
            }
        });
        return outBmp;
    }

    /// <summary>Rasterize a path into a white-on-transparent mask, optionally feathered.</summary>
    public static SKBitmap PathMask(int w, int h, SKPath path, float feather = 0)
    {
        var mask = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var c = new SKCanvas(mask);
        c.Clear(SKColors.Transparent);
        using var paint = new SKPaint { Color = SKColors.White, IsAntialias = true };
        // Feathering below half a pixel is skipped and leaves only the antialiased edge. The
        // feather value is used as the blur sigma.
        if (feather > 0.5f) paint.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, feather);
        c.DrawPath(path, paint);
        return mask;
    }

    /// <summary>Magic wand: contiguous (flood fill) or global color match within tolerance.</summary>
    public static unsafe SKBitmap MagicWand(SKBitmap src, int x, int y, double tolerance, bool contiguous)
    {
        int w = src.Width, h = src.Height;
        var mask = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        // A seed point outside the image returns the mask without testing or marking any pixel.
        if (x < 0 || y < 0 || x >= w || y >= h) return mask;
        byte* sp = (byte*)src.GetPixels();
        byte* mp = (byte*)mask.GetPixels();
        int stride = src.RowBytes;
        // The seed colour is read from byte offsets 0 to 3, and every later comparison is made
        // against these four values.
        int b0 = sp[y * stride + x * 4], g0 = sp[y * stride + x * 4 + 1], r0 = sp[y * stride + x * 4 + 2], a0 = sp[y * stride + x * 4 + 3];
        // Tolerance 0..1 maps to channel levels. For example, 0.1 gives (int)25.5 = 25.
        int tol = (int)(tolerance * 255);
        bool Similar(int px, int py)
        {
            int k = py * stride + px * 4;
            int db = Math.Abs(sp[k] - b0), dg = Math.Abs(sp[k + 1] - g0), dr = Math.Abs(sp[k + 2] - r0), da = Math.Abs(sp[k + 3] - a0);
            // A pixel matches when its largest single-channel difference, alpha included, is
            // within tol.
            return Math.Max(Math.Max(db, dg), Math.Max(dr, da)) <= tol;
        }
        void Mark(int px, int py) { int k = py * mask.RowBytes + px * 4; mp[k] = mp[k + 1] = mp[k + 2] = mp[k + 3] = 255; }
        if (!contiguous)
        {
            // The global mode tests every pixel against the seed, so matching regions are selected
            // even when they are not connected.
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                    if (Similar(i, j)) Mark(i, j);
            return mask;
        }
        // Pixels are flagged when pushed rather than when popped, so each pixel enters the stack
        // at most once and the stack never exceeds w*h entries.
        var visited = new bool[w * h];
        var stack = new Stack<(int, int)>();
        stack.Push((x, y)); visited[y * w + x] = true;
        while (stack.Count > 0)
        {
            var (cx, cy) = stack.Pop();
            // Non-matching pixels are popped and dropped without expanding their neighbours, which
            // keeps the fill inside the region of similar colour.
            if (!Similar(cx, cy)) continue;
            Mark(cx, cy);
            // Only the four edge neighbours are followed, so regions touching only at a corner are
            // not joined.
            if (cx > 0 && !visited[cy * w + cx - 1]) { visited[cy * w + cx - 1] = true; stack.Push((cx - 1, cy)); }
            if (cx < w - 1 && !visited[cy * w + cx + 1]) { visited[cy * w + cx + 1] = true; stack.Push((cx + 1, cy)); }
            if (cy > 0 && !visited[(cy - 1) * w + cx]) { visited[(cy - 1) * w + cx] = true; stack.Push((cx, cy - 1)); }
            if (cy < h - 1 && !visited[(cy + 1) * w + cx]) { visited[(cy + 1) * w + cx] = true; stack.Push((cx, cy + 1)); }
        }
        return mask;
    }

    /// <summary>
    /// Expands the mask with a morphological dilate. The radius is truncated to whole pixels, and
    /// negatives become 0, so a radius of 3.7 dilates by 3.
    /// </summary>
    public static SKBitmap Grow(SKBitmap mask, float px)
    {
        var outBmp = new SKBitmap(mask.Width, mask.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var c = new SKCanvas(outBmp);
        c.Clear(SKColors.Transparent);
        using var p = new SKPaint { ImageFilter = SKImageFilter.CreateDilate((float)(int)Math.Max(0, px), (float)(int)Math.Max(0, px)) };
        c.DrawBitmap(mask, 0, 0, p);
        return outBmp;
    }

    /// <summary>
    /// The white canvas has its alpha reduced by the mask's alpha under DstOut, so the result alpha
    /// is 255 minus the mask alpha. A fully selected pixel becomes transparent, and an unselected
    /// one becomes opaque white.
    /// </summary>
    public static SKBitmap Invert(SKBitmap mask)
    {
        var outBmp = new SKBitmap(mask.Width, mask.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var c = new SKCanvas(outBmp);
        c.Clear(SKColors.White);
        using var p = new SKPaint { BlendMode = SKBlendMode.DstOut };
        c.DrawBitmap(mask, 0, 0, p);
        return outBmp;
    }

    /// <summary>Remove pixels under the mask (DstOut) — cut the selection out.</summary>
    public static SKBitmap Clear(SKBitmap src, SKBitmap mask)
    {
        var outBmp = src.Copy();
        using var c = new SKCanvas(outBmp);
        using var p = new SKPaint { BlendMode = SKBlendMode.DstOut };
        // The mask is stretched to the source size, so a mask with different dimensions is still
        // applied across the whole image.
        c.DrawBitmap(mask, new SKRect(0, 0, src.Width, src.Height), p);
        return outBmp;
    }

    /// <summary>Keep ONLY the masked pixels (DstIn) — "Extract Selection".</summary>
    public static SKBitmap Keep(SKBitmap src, SKBitmap mask)
    {
        var outBmp = src.Copy();
        using var c = new SKCanvas(outBmp);
        // DstIn multiplies the image's alpha by the mask's alpha. Where the mask is transparent
        // the pixel disappears, and half-selected pixels become half transparent.
        using var p = new SKPaint { BlendMode = SKBlendMode.DstIn };
        c.DrawBitmap(mask, new SKRect(0, 0, src.Width, src.Height), p);
        return outBmp;
    }

    /// <summary>
    /// Paints a solid colour onto a copy of the image wherever the mask is set, weighted by the
    /// mask's alpha.
    /// </summary>
    public static SKBitmap Fill(SKBitmap src, SKBitmap mask, SKColor color)
    {
        var outBmp = src.Copy();
        using var c = new SKCanvas(outBmp);
        // color the mask, then clip it to the mask's own alpha (DstIn)
        using var colored = new SKBitmap(mask.Width, mask.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using (var cc = new SKCanvas(colored)) { cc.Clear(color); using var p = new SKPaint { BlendMode = SKBlendMode.DstIn }; cc.DrawBitmap(mask, 0, 0, p); }
        // The clipped colour is stretched to the image size and blended normally over the copy, so
        // partly selected pixels only partly take the new colour.
        c.DrawBitmap(colored, new SKRect(0, 0, src.Width, src.Height));
        return outBmp;
    }

    public static SKBitmap Crop(SKBitmap src, SKRectI r)
    {
        // The rectangle is first clamped to the image, so parts outside the bitmap are dropped
        // rather than read.
        r.Intersect(new SKRectI(0, 0, src.Width, src.Height));
        // A crop that collapses to zero width or height still yields a 1x1 bitmap, because a
        // zero-sized bitmap cannot be created.
        var outBmp = new SKBitmap(Math.Max(1, r.Width), Math.Max(1, r.Height), SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var c = new SKCanvas(outBmp);
        c.Clear(SKColors.Transparent);
        c.DrawBitmap(src, new SKRect(r.Left, r.Top, r.Right, r.Bottom), new SKRect(0, 0, r.Width, r.Height));
        return outBmp;
    }

    /// <summary>Bounding box of non-transparent pixels (auto-crop).</summary>
    public static unsafe SKRectI? Bounds(SKBitmap b)
    {
        byte* p = (byte*)b.GetPixels();
        int minX = b.Width, minY = b.Height, maxX = -1, maxY = -1;
        for (int y = 0; y < b.Height; y++)
        {
            byte* row = p + y * b.RowBytes;
            for (int x = 0; x < b.Width; x++)
            {
                // Pixels with alpha 8 or below are treated as empty, so faint fringe pixels do not
                // widen the box.
                if (row[x * 4 + 3] > 8)
                {
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }
        }
        // The right and bottom edges are exclusive. A single visible pixel at (5, 7) gives the box
        // 5,7 to 6,8. If no pixel qualifies, maxX stays -1 and null is returned.
        return maxX < 0 ? null : new SKRectI(minX, minY, maxX + 1, maxY + 1);
    }

    public static SKBitmap Solid(int w, int h, SKColor color)
    {
        // Sizes below 1 are raised to 1, so the result is always a valid bitmap.
        var b = new SKBitmap(Math.Max(1, w), Math.Max(1, h), SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var c = new SKCanvas(b);
        c.Clear(color);
        return b;
    }

    /// <summary>Alpha channel as a grayscale visualization (Mask Mode display).</summary>
    public static unsafe SKBitmap FromAlpha(SKBitmap src)
    {
        var outBmp = new SKBitmap(src.Width, src.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        nint sp = src.GetPixels(), mp = outBmp.GetPixels();
        int srb = src.RowBytes, mrb = outBmp.RowBytes, w = src.Width;
        Parallel.For(0, src.Height, y =>
        {
            byte* sr = (byte*)sp + y * srb, mr = (byte*)mp + y * mrb;
            for (int x = 0; x < w; x++)
            {
                byte a = sr[x * 4 + 3];
                // Alpha is copied into all four channels. Opaque areas show white, partial alpha
                // shows grey, and empty areas stay transparent.
                mr[x * 4] = mr[x * 4 + 1] = mr[x * 4 + 2] = a; mr[x * 4 + 3] = a;
            }
        });
        return outBmp;
    }

    /// <summary>Polish a raw selection: grow/shrink by <paramref name="growPx"/> (negative shrinks), a contrast
    /// curve about 50% alpha ("push"), then feather by <paramref name="featherPx"/>. Input/result are
    /// white-on-transparent RGBA masks.
    /// Grow/shrink thresholds the blurred alpha rather than using morphological dilate/erode, so it works
    /// uniformly in BOTH directions (including shrink).</summary>
    public static unsafe SKBitmap RefineMask(SKBitmap mask, double growPx, double featherPx, double contrast)
    {
        // The method works on a copy, and every intermediate bitmap is disposed as soon as it is
        // replaced, so only the final m is returned to the caller.
        var m = mask.Copy();
        if (Math.Abs(growPx) >= 0.5)
        {
            // Blur the mask so that growPx roughly approximates how many pixels of
            // alpha land on either side of the threshold edge; the threshold then picks which side stays.
            // Grow → lower threshold (bigger result); shrink → higher threshold (smaller result).
            var blurred = Blur(m, (float)Math.Abs(growPx));
            m.Dispose(); m = blurred;
            // After blurring, threshold 60 keeps pixels about a quarter on and so spreads the edge
            // outward, while 200 keeps only the solid core. For example, growPx 5 blurs by 5 and
            // then keeps alpha of 60 or more.
            byte thr = growPx > 0 ? (byte)60 : (byte)200;
            byte* p = (byte*)m.GetPixels();
            for (int i = 0; i < m.Width * m.Height; i++)
            {
                byte v = p[i * 4 + 3] >= thr ? (byte)255 : (byte)0;
                // The result is hard: every pixel becomes fully on or fully off in all channels.
                p[i * 4] = p[i * 4 + 1] = p[i * 4 + 2] = v; p[i * 4 + 3] = v;
            }
        }
        if (Math.Abs(contrast) > 0.01)
        {
            // The curve slope is 1 + 4*contrast, with contrast clamped first. For contrast 0.5, k
            // is 3, so alpha 160 maps to ((0.627 - 0.5)*3 + 0.5)*255, which is about 225.
            double k = 1 + Math.Clamp(contrast, -0.95, 4) * 4.0;
            byte* p = (byte*)m.GetPixels();
            for (int i = 0; i < m.Width * m.Height; i++)
            {
                byte a = (byte)Math.Round(Math.Clamp((p[i * 4 + 3] / 255.0 - 0.5) * k + 0.5, 0, 1) * 255);
                p[i * 4] = p[i * 4 + 1] = p[i * 4 + 2] = a; p[i * 4 + 3] = a;
            }
        }
        // Feathering comes last, so the hard edge made by the threshold and contrast steps is
        // softened last.
        if (featherPx >= 0.5)
        {
            var f = Blur(m, (float)featherPx);
            m.Dispose(); m = f;
        }
        return m;
    }

    /// <summary>Color Range selection: pixels match <paramref name="target"/> within an RGB-distance tolerance.</summary>
    public static unsafe SKBitmap ColorRange(SKBitmap src, SKColor target, double tolerance)
    {
        var outBmp = new SKBitmap(src.Width, src.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        nint sp = src.GetPixels(), mp = outBmp.GetPixels();
        int srb = src.RowBytes, mrb = outBmp.RowBytes, w = src.Width;
        // 442 is roughly the largest RGB distance, 255 times the square root of 3. Tolerance 1
        // therefore accepts every colour, and the floor of 1 still lets exact matches through at
        // tolerance 0.
        double tol = Math.Max(1, tolerance * 442); // ~max RGB distance scaled to 0..1 input
        Parallel.For(0, src.Height, y =>
        {
            byte* sr = (byte*)sp + y * srb, mr = (byte*)mp + y * mrb;
            for (int x = 0; x < w; x++)
            {
                byte a = sr[x * 4 + 3];
                if (a == 0) continue;
                // Partly transparent pixels are un-premultiplied before comparing, and bytes 2, 1
                // and 0 are read as red, green and blue.
                int b = a == 255 ? sr[x * 4] : sr[x * 4] * 255 / a;
                int g = a == 255 ? sr[x * 4 + 1] : sr[x * 4 + 1] * 255 / a;
                int r = a == 255 ? sr[x * 4 + 2] : sr[x * 4 + 2] * 255 / a;
                double dr = r - target.Red, dg = g - target.Green, db = b - target.Blue;
                double dist = Math.Sqrt(dr * dr + dg * dg + db * db);
                if (dist <= tol)
                {
                    // The weight falls linearly with distance, from 255 for an exact match to
                    // 255*0.15, about 38, at the tolerance edge. Pixels beyond the tolerance are
                    // left unwritten.
                    byte v = (byte)Math.Round(255 * Math.Clamp(1 - (dist / tol) * 0.85, 0, 1));
                    mr[x * 4] = mr[x * 4 + 1] = mr[x * 4 + 2] = v; mr[x * 4 + 3] = v;
                }
            }
        });
        return outBmp;
    }

    /// <summary>Average opaque color inside a round brush (Sample & Replace target).</summary>
    public static unsafe SKColor MeanColor(SKBitmap b, float cx, float cy, float r)
    {
        // The scan box is clamped to the image, so a brush partly off the edge samples only the
        // pixels inside it.
        int x0 = Math.Max(0, (int)(cx - r)), x1 = Math.Min(b.Width - 1, (int)(cx + r));
        int y0 = Math.Max(0, (int)(cy - r)), y1 = Math.Min(b.Height - 1, (int)(cy + r));
        long tr = 0, tg = 0, tb = 0, n = 0;
        byte* p = (byte*)b.GetPixels();
        float r2 = r * r;
        // A render snapshot is premultiplied BGRA; Blur's output, which Heal samples, is unpremultiplied RGBA.
        int ri = b.ColorType == SKColorType.Rgba8888 ? 0 : 2, bi = 2 - ri;
        bool premul = b.AlphaType == SKAlphaType.Premul;
        for (int y = y0; y <= y1; y++)
        {
            byte* row = p + y * b.RowBytes;
            for (int x = x0; x <= x1; x++)
            {
                // Corners of the square box that lie outside the circle are skipped, so the sample
                // is truly round.
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) > r2) continue;
                byte* px = row + x * 4;
                byte a = px[3]; if (a == 0) continue;
                tb += a == 255 || !premul ? px[bi] : px[bi] * 255 / a;
                tg += a == 255 || !premul ? px[1] : px[1] * 255 / a;
                tr += a == 255 || !premul ? px[ri] : px[ri] * 255 / a;
                n++;
            }
        }
        // The average uses integer division and is always returned opaque. When no visible pixel
        // falls inside the brush, Transparent signals that nothing was sampled.
        return n == 0 ? SKColors.Transparent : new SKColor((byte)(tr / n), (byte)(tg / n), (byte)(tb / n), 255);
    }

    public static SKBitmap Blur(SKBitmap src, float radius)
    {
        var outBmp = new SKBitmap(src.Width, src.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var c = new SKCanvas(outBmp);
        c.Clear(SKColors.Transparent);
        // The radius is passed to Skia as the blur sigma on both axes. Drawing onto a cleared
        // canvas keeps the edges fading into transparency.
        using var p = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(radius, radius) };
        c.DrawBitmap(src, 0, 0, p);
        return outBmp;
    }

    /// <summary>Per-channel histograms (de-premultiplied) for the Levels tool and histogram panel.</summary>
    public static unsafe int[][] Histogram(SKBitmap b)
    {
        // The four arrays hold red, green, blue, and luma computed with 299/587/114 weights.
        var hist = new int[][] { new int[256], new int[256], new int[256], new int[256] };
        byte* p = (byte*)b.GetPixels();
        for (int y = 0; y < b.Height; y++)
        {
            byte* row = p + y * b.RowBytes;
            for (int x = 0; x < b.Width; x++)
            {
                byte* px = row + x * 4;
                byte a = px[3]; if (a == 0) continue;
                // Un-premultiplying can round past 255, so the value is capped to stay a valid
                // index.
                int bl = a == 255 ? px[0] : Math.Min(255, px[0] * 255 / a);
                int g = a == 255 ? px[1] : Math.Min(255, px[1] * 255 / a);
                int r = a == 255 ? px[2] : Math.Min(255, px[2] * 255 / a);
                // Luma uses integer maths. A pure red pixel (255, 0, 0) lands in bucket
                // 255*299/1000 = 76.
                hist[0][r]++; hist[1][g]++; hist[2][bl]++; hist[3][(r * 299 + g * 587 + bl * 114) / 1000]++;
            }
        }
        return hist;
    }

    /// <summary>Auto Levels: ignore the darkest/brightest ~0.5% of pixels, remap the rest to 0..255.</summary>
    public static unsafe SKBitmap AutoLevels(SKBitmap src)
    {
        var hist = new int[256];
        byte* p = (byte*)src.GetPixels();
        int total = src.Width * src.Height;
        // Pixels are indexed as one flat run of 4-byte entries, which treats the rows as tightly
        // packed.
        for (int i = 0; i < total; i++)
        {
            byte* px = p + i * 4; if (px[3] == 0) continue;
            hist[(px[0] * 114 + px[1] * 587 + px[2] * 299) / 1000]++;
        }
        // Only visible pixels are counted. With 10000 of them, clip is 50, so up to 50 pixels may
        // be ignored at each end.
        int clip = hist.Sum() / 200; // 0.5%
        int lo = 0, hi = 255, acc = 0;
        // lo advances while the dark tail discarded so far stays under clip, and hi retreats in
        // the same way from the bright end.
        while (lo < 255 && acc + hist[lo] < clip) { acc += hist[lo]; lo++; }
        acc = 0;
        while (hi > 0 && acc + hist[hi] < clip) { acc += hist[hi]; hi--; }
        // A flat or almost flat image has no range to stretch, so an unchanged copy is returned.
        if (hi <= lo) return src.Copy();
        float scale = 255f / (hi - lo);
        var outBmp = src.Copy();
        nint op = outBmp.GetPixels();
        int ow = outBmp.Width, orb = outBmp.RowBytes;
        Parallel.For(0, outBmp.Height, y =>
        {
            byte* row = (byte*)op + y * orb;
            for (int x = 0; x < ow; x++)
            {
                byte* px = row + x * 4; byte a = px[3]; if (a == 0) continue;
                for (int ch = 0; ch < 3; ch++)
                {
                    // Each channel is un-premultiplied, stretched, clamped and then multiplied
                    // back by alpha, so transparency is preserved. With lo 20 and hi 235, the
                    // scale is about 1.186, and 100 becomes 94.
                    float v = px[ch] * 255f / a;
                    v = (v - lo) * scale;
                    px[ch] = (byte)(Math.Clamp(v, 0, 255) * a / 255);
                }
            }
        });
        return outBmp;
    }

    /// <summary>Detail + tonal polish: levels stretch, gentle saturation, light sharpen.</summary>
    public static unsafe SKBitmap AutoEnhance(SKBitmap src)
    {
        using var leveled = AutoLevels(src);
        var outBmp = new SKBitmap(leveled.Width, leveled.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using (var c = new SKCanvas(outBmp))
        {
            c.Clear(SKColors.Transparent);
            // slight saturation boost via color matrix
            float s = 1.15f;
            // The matrix uses luminance weights, and each row sums to 1, so greys are unchanged
            // while colours move 15% further from their grey.
            float r = 0.2126f * (1 - s), g = 0.7152f * (1 - s), b = 0.0722f * (1 - s);
            using var p = new SKPaint { ColorFilter = SKColorFilter.CreateColorMatrix(new float[]
            {
                r + s, g,     b,     0, 0,
                r,     g + s, b,     0, 0,
                r,     g,     b + s, 0, 0,
                0,     0,     0,     1, 0
            }) };
            c.DrawBitmap(leveled, 0, 0, p);
        }
        // unsharp mask via blur subtraction
        using var blurred = Blur(outBmp, 1.5f);
        nint op = outBmp.GetPixels(), bp = blurred.GetPixels();
        int rb = outBmp.RowBytes, brb = blurred.RowBytes, w = outBmp.Width;
        Parallel.For(0, outBmp.Height, y =>
        {
            byte* row = (byte*)op + y * rb;
            byte* brow = (byte*)bp + y * brb;
            for (int x = 0; x < w * 4; x += 4)
            {
                for (int ch = 0; ch < 3; ch++)
                {
                    // Unsharp mask: 45% of the difference from a 1.5 px blur is added back. The
                    // clamp keeps channels within 0..255.
                    float v = row[x + ch] + (row[x + ch] - brow[x + ch]) * 0.45f;
                    row[x + ch] = (byte)Math.Clamp(v, 0f, 255f);
                }
            }
        });
        return outBmp;
    }

    /// <summary>Merge the given layers into one bitmap (for smart filters / pixel ops).</summary>
    public static SKBitmap Flatten(Renderer r, PhotoCore.Core.Document d, IEnumerable<string> layerIds) =>
        r.RenderBitmap(d, null, null, true, new System.Collections.Generic.HashSet<string>(layerIds));
}
