/*
 * Draws a layered document with SkiaSharp, onto a caller's canvas or into a new offscreen bitmap.
 * Render picks the visible layers. When an unclipped adjust layer is present, it draws through a
 * zoom-limited surface so that adjust layers can snapshot the pixels already drawn. RenderInto
 * walks the layers bottom to top and routes groups, adjustments and runs of clipped layers.
 * DrawLayer sets up each layer's transform, style, content and mask, and static helpers draw text,
 * shapes, gradients and strokes. Two caches are shared state: decoded files keyed by resolved path
 * and processed image bitmaps keyed by layer id; Invalidate and Dispose release them.
 */
using System.IO;
using ClipCore.Core;
using ClipCore.Media;
using PhotoCore.Core;
using Editing = PhotoCore.Core.Editing;
using SkiaSharp;

namespace PhotoCore.Editor;

public sealed class Renderer : IDisposable
{
    /// <summary>
    /// Decoded bitmaps keyed by resolved path, ignoring case. A missing or undecodable file is
    /// stored as a null entry, so later lookups return null without touching the disk again until
    /// Dispose clears the dictionary; Invalidate never touches this cache.
    /// </summary>
    readonly Dictionary<string, SKBitmap> _files = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per layer id: the settings key a processed bitmap was built from, and that bitmap.
    /// LayerBitmap rebuilds the entry when the key differs. The renderer owns these bitmaps and
    /// disposes them on replacement, in Invalidate and in Dispose. Layer ids use the default
    /// case-sensitive comparer.
    /// </summary>
    readonly Dictionary<string, (string key, SKBitmap bmp)> _processed = [];

    public static SKColor Color(string s, SKColor fallback)
        => MediaAssets.Color(s, fallback);

    /// <summary>
    /// Matching is exact and case-sensitive. Any string not listed, including a differently cased
    /// name, gives ordinary source-over compositing.
    /// </summary>
    public static SKBlendMode Blend(string b) => b switch
    {
        "multiply" => SKBlendMode.Multiply,
        "screen" => SKBlendMode.Screen,
        "overlay" => SKBlendMode.Overlay,
        "darken" => SKBlendMode.Darken,
        "lighten" => SKBlendMode.Lighten,
        "difference" => SKBlendMode.Difference,
        "add" => SKBlendMode.Plus,
        "softlight" => SKBlendMode.SoftLight,
        "hardlight" => SKBlendMode.HardLight,
        _ => SKBlendMode.SrcOver,
    };

    /// <summary>
    /// Returns the cached bitmap for the resolved path, or decodes it on first use. Every bitmap
    /// that is stored is Bgra8888, the same color type used by the render surfaces here. Callers do
    /// not own the result, because the cache disposes it.
    /// </summary>
    public SKBitmap? File(Document d, string rel)
    {
        string path = DocStore.Resolve(d, rel);
        // A cached null is returned here as well, so a file that failed once keeps returning null.
        if (_files.TryGetValue(path, out var cached)) return cached;
        SKBitmap? bmp = System.IO.File.Exists(path) ? SKBitmap.Decode(path) : null;
        // A decoded bitmap in another color type is copied into Bgra8888 and the original is
        // disposed at once, so only the converted copy is kept.
        if (bmp is not null && bmp.ColorType != SKColorType.Bgra8888)
        {
            var converted = bmp.Copy(SKColorType.Bgra8888);
            bmp.Dispose();
            bmp = converted;
        }
        // Null is cached deliberately through the null-forgiving operator; Dispose skips null
        // values when it releases them.
        _files[path] = bmp!;
        return bmp;
    }

    /// <summary>
    /// With no id, every processed bitmap is disposed and the cache is emptied. With an id, only
    /// that layer's entry is dropped, and an unknown id does nothing. Layer settings changes are
    /// already caught by LayerBitmap's key, so this is for anything that key does not cover.
    /// </summary>
    public void Invalidate(string? layerId = null)
    {
        if (layerId is null)
        {
            foreach (var (_, b) in _processed.Values) b.Dispose();
            _processed.Clear();
        }
        else if (_processed.TryGetValue(layerId, out var e))
        {
            e.bmp.Dispose();
            _processed.Remove(layerId);
        }
    }

    /// <summary>Render to an offscreen bitmap (export/thumbnail).</summary>
    public SKBitmap RenderBitmap(Document d, int? width = null, int? height = null,
                                 bool transparentBg = false, HashSet<string>? onlyLayerIds = null)
    {
        // Sizes are floored at 1. The canvas scale below maps document units to the requested size.
        int w = Math.Max(1, width ?? d.Width), h = Math.Max(1, height ?? d.Height);
        // The caller owns the returned bitmap. It starts fully transparent, so a transparent
        // export keeps its alpha.
        var bmp = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bmp);
        canvas.Clear(SKColors.Transparent);
        // Width and height default independently, so the aspect ratio is not kept. For a 2000×1000
        // document with width 400 and no height, h stays 1000 and the scale is (0.2, 1).
        canvas.Scale((float)w / d.Width, (float)h / d.Height);
        // The background fill is skipped when transparentBg is true.
        Render(canvas, d, background: !transparentBg, onlyLayers: onlyLayerIds);
        canvas.Flush();
        return bmp;
    }

    /// <summary>Render layers bottom→top into canvas.</summary>
    public void Render(SKCanvas c, Document d, bool background = true,
                       HashSet<string>? onlyLayers = null)
    {
        // Document order is treated as bottom to top. Hidden layers, and layers whose ids are not
        // in onlyLayers when that set is given, are removed before grouping and clipping are
        // worked out.
        var layers = d.Layers.Where(l => l.Visible && (onlyLayers is null || onlyLayers.Contains(l.Id))).ToList();
        // Only unclipped adjust layers need the offscreen surface. Adjustments clipped to another
        // layer are handled inside DrawClippedGroup by saveLayer paints.
        bool hasUnclippedAdjust = layers.Any(l => l.Kind == "adjust" && !l.Clipped);
        // In the direct path, ApplyAdjustLayer receives no surface and draws nothing.
        if (!hasUnclippedAdjust) { RenderInto(c, d, layers, background, null); return; }

        var ext = c.TotalMatrix;
        // The zoom is the length of the canvas x axis, so rotation does not change it. It is
        // clamped to [0.02, 1], so the surface is never larger than the document. For example, a
        // 4000×3000 document exported at 1000×750 has a scale of 0.25 and gets a 1000×750 surface;
        // at 2× view zoom it is clamped to 1, giving a 4000×3000 surface that c then enlarges.
        float zoom = Math.Clamp(MathF.Sqrt(ext.ScaleX * ext.ScaleX + ext.SkewY * ext.SkewY), 0.02f, 1f);
        int ww = Math.Max(1, (int)Math.Ceiling(d.Width * zoom));
        int wh = Math.Max(1, (int)Math.Ceiling(d.Height * zoom));
        using var ws = SKSurface.Create(new SKImageInfo(ww, wh, SKColorType.Bgra8888, SKAlphaType.Premul));
        // If the surface cannot be created, drawing goes straight to c and unclipped adjust layers
        // then have no effect.
        if (ws is null) { RenderInto(c, d, layers, background, null); return; }
        // The document is drawn in document units onto the smaller surface, and the c.Scale before
        // DrawImage below scales it back up by the inverse ratio.
        ws.Canvas.Scale((float)ww / d.Width, (float)wh / d.Height);
        // The surface is passed on so that every ApplyAdjustLayer call can snapshot what has been
        // drawn onto this same canvas so far.
        RenderInto(ws.Canvas, d, layers, background, ws);
        ws.Canvas.Flush();
        // Flush comes before Snapshot so that the image contains every pending draw.
        using var snap = ws.Snapshot();
        using var xfer = new SKPaint { FilterQuality = SKFilterQuality.High };
        // Save and Restore keep the inverse scale from leaking into the caller's canvas matrix.
        c.Save();
        c.Scale((float)d.Width / ww, (float)d.Height / wh);
        c.DrawImage(snap, 0, 0, xfer);
        c.Restore();
    }

    /// <summary>
    /// When surface is not null, c is always that surface's canvas, which is what lets adjust
    /// layers snapshot the backdrop. A background string that cannot be parsed falls back to white,
    /// and "transparent" skips the fill.
    /// </summary>
    void RenderInto(SKCanvas c, Document d, List<Layer> layers, bool background, SKSurface? surface)
    {
        if (background && d.Background != "transparent")
            c.DrawRect(0, 0, d.Width, d.Height, new SKPaint { Color = Color(d.Background, SKColors.White) });

        for (int i = 0; i < layers.Count; i++)
        {
            var l = layers[i];
            // collect clipping layers
            var clipped = new List<Layer>();
            // This gathers the run of Clipped layers directly above this one. The loop then skips
            // past them, so each is drawn only inside its base's clipping.
            int next = i + 1;
            while (next < layers.Count && layers[next].Clipped) clipped.Add(layers[next++]);

            // The clipped run gathered above is discarded for groups. DrawGroupLayer instead takes
            // the layers from i+1 onward whose ParentId is the group's id and returns j just past
            // them. For [G, a, b, c] with a and b in G, at i=0 j ends at 3, i becomes 2, and the
            // loop goes on at c.
            if (l.Kind == "group") { next = i + 1; DrawGroupLayer(c, d, l, layers, ref next); i = next - 1; continue; }

            // An adjust base reworks the pixels below it. Its clipped adjusts are applied after it
            // in order. Its clipped non-adjust layers are drawn with DrawLayer and no clipping,
            // since an adjust layer gives no alpha to clip to.
            if (l.Kind == "adjust")
            {
                ApplyAdjustLayer(c, d, l, surface);
                foreach (var cc in clipped)
                    if (cc.Kind == "adjust") ApplyAdjustLayer(c, d, cc, surface);
                    else DrawLayer(c, d, cc);
            }
            else if (clipped.Count == 0) DrawLayer(c, d, l);
            else DrawClippedGroup(c, d, l, clipped);
            // The loop skips the clipped run already consumed, so those layers are never drawn
            // again as bases.
            i = next - 1;
        }
    }

    /// <summary>
    /// Children are composited together first. The group's opacity and blend are then applied once,
    /// on the restore at the end. A group mask is drawn in the group's frame: centre X/Y, rotation,
    /// and a box of its natural size, with no scale, flip or skew. Its DstIn layer therefore cuts
    /// the composited children.
    /// </summary>
    void DrawGroupLayer(SKCanvas c, Document d, Layer g, List<Layer> layers, ref int j)
    {
        var children = new List<Layer>();
        // Children must follow the group directly; the first layer with a different ParentId ends
        // the run.
        while (j < layers.Count && layers[j].ParentId == g.Id) { children.Add(layers[j]); j++; }
        // An empty group draws nothing, including its mask, and opens no layer.
        if (children.Count == 0) return;
        using var gp = new SKPaint
        {
            Color = SKColors.White.WithAlpha((byte)Math.Round(255 * Math.Clamp(g.Opacity, 0, 1))),
            BlendMode = Blend(g.Blend),
        };
        bool hasGroupMask = g.Mask is not null && (g.Mask.Shape is not null || g.Mask.File is not null);
        bool hasGroupAdjust = children.Any(x => x.Kind == "adjust");
        c.SaveLayer(gp);
        // Adjust children need a surface of their own to snapshot. This one is document-sized and
        // transparent, because the group composites over what lies beneath it only on restore.
        if (hasGroupAdjust)
        {
            // This surface is at full document size, not zoom-scaled.
            using var ws = SKSurface.Create(new SKImageInfo(d.Width, d.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
            if (ws is not null)
            {
                RenderInto(ws.Canvas, d, children, false, ws);
                ws.Canvas.Flush();
                using var snap = ws.Snapshot();
                // The snapshot is drawn at the origin under c's current matrix, so document units
                // line up with the parent's drawing.
                c.DrawImage(snap, 0, 0, null);
            }
            else RenderInto(c, d, children, false, null);
        }
        else RenderInto(c, d, children, false, null);
        // X/Y is the mask's centre: the canvas rotates about it, then shifts by half the natural
        // size so that the mask's box runs from (0,0) to (w,h).
        if (hasGroupMask)
        {
            c.Save();
            c.Translate((float)g.X, (float)g.Y);
            c.RotateDegrees((float)g.RotationDeg);
            c.Translate((float)(-g.NaturalWidth / 2), (float)(-g.NaturalHeight / 2));
            DrawMask(c, d, g, (float)g.NaturalWidth, (float)g.NaturalHeight);
            c.Restore();
        }
        c.Restore();
    }

    /// <summary>
    /// Snapshots everything drawn on the surface so far and redraws it through the adjust paint.
    /// That paint carries the color matrix, tone, posterize and image filters, opacity and blend,
    /// so the adjusted copy lands over the untouched pixels. Opacity below 1 therefore mixes the
    /// adjusted copy with the original. Without a surface the method returns without drawing.
    /// </summary>
    void ApplyAdjustLayer(SKCanvas c, Document d, Layer l, SKSurface? surface)
    {
        if (surface is null) return;
        // The flush has to come before Snapshot, or draws still pending on c would be missing from
        // the backdrop.
        c.Flush();
        using var snapshot = surface.Snapshot();
        using var paint = AdjustPaint(l);
        var backdrop = snapshot;
        SKBitmap? lutBitmap = null;
        // A null strength counts as 1. The LUT applies only when the id is known to Lut and a
        // table loads; otherwise the plain snapshot is used.
        if (l.LutId is not null && (l.LutStrength ?? 1) > 0 && Lut.ById(l.LutId) is not null)
        {
            var table = LutAssets.Get(l.LutId);
            if (table is not null)
            {
                // LutAssets.Apply works on a bitmap, so the snapshot is copied out first. The new
                // backdrop image is built from the LUT result and released at the end of the
                // method.
                using var src = SKBitmap.FromImage(snapshot);
                lutBitmap = LutAssets.Apply(src, table, (float)(l.LutStrength ?? 1));
                backdrop = SKImage.FromBitmap(lutBitmap);
            }
        }
        // A saveLayer isolates the adjusted copy so that the mask's DstIn cuts only that copy. It
        // is then composited over the untouched pixels.
        if (l.Mask is not null && (l.Mask.Shape is not null || l.Mask.File is not null))
        {
            // group + mask, all in canvas space
            c.SaveLayer();
            // The snapshot is in surface pixels, so it is drawn with an identity matrix to land
            // one to one over the surface, whatever document scale c carries.
            c.Save(); c.ResetMatrix();
            c.DrawImage(backdrop, 0, 0, paint);
            c.Restore();
            // The mask follows the layer's centre, rotation, scale and flips; skew and perspective
            // are not applied here.
            c.Save();
            c.Translate((float)l.X, (float)l.Y);
            c.RotateDegrees((float)l.RotationDeg);
            c.Scale((float)(l.ScaleX * (l.FlipX ? -1 : 1)), (float)(l.ScaleY * (l.FlipY ? -1 : 1)));
            c.Translate((float)(-l.NaturalWidth / 2), (float)(-l.NaturalHeight / 2));
            DrawMask(c, d, l, (float)l.NaturalWidth, (float)l.NaturalHeight);
            c.Restore();
            c.Restore();
        }
        else
        {
            c.Save();
            c.ResetMatrix();
            c.DrawImage(backdrop, 0, 0, paint);
            c.Restore();
        }
        // Only the LUT path created new objects. Otherwise backdrop is the snapshot, which its
        // using statement disposes.
        if (lutBitmap is not null) { backdrop.Dispose(); lutBitmap.Dispose(); }
    }

    /// <summary>
    /// Filters are sized from the layer's natural box, so a blur strength matches what DrawContent
    /// would use for the same layer. The caller owns the returned paint.
    /// </summary>
    SKPaint AdjustPaint(Layer l)
    {
        var (cf, imgFilter) = Filters(l, Editing.ColorMatrixFor(l), (float)l.NaturalWidth, (float)l.NaturalHeight);
        return new SKPaint
        {
            ColorFilter = cf, ImageFilter = imgFilter,
            Color = SKColors.White.WithAlpha((byte)Math.Round(255 * Math.Clamp(l.Opacity, 0, 1))),
            BlendMode = Blend(l.Blend),
            FilterQuality = SKFilterQuality.High,
        };
    }

    /// <summary>One layer masked by its stack of clipping layers: base → each clipped layer
    /// kept only where the base layer's alpha is (DstIn).</summary>
    void DrawClippedGroup(SKCanvas c, Document d, Layer baseLayer, List<Layer> clipped)
    {
        // adjust-clips need the base pixel context: wrap each in a saveLayer with its paint
        var clipAdjusts = clipped.Where(x => x.Kind == "adjust").ToList();
        // The base is assumed not to be an adjust layer; the adjust-base case is routed in
        // RenderInto.
        var clipDraws = clipped.Where(x => x.Kind != "adjust").ToList();
        int saves = 0;
        // The unadjusted stack goes down first, so the adjusted one lands over it at the
        // adjustments' strength, as ApplyAdjustLayer draws the adjusted backdrop over what is there.
        if (clipAdjusts.Count > 0) DrawClippedGroup(c, d, baseLayer, clipDraws);
        // The adjusts are pushed in reverse so that the first listed is innermost. It is therefore
        // restored first, and the adjustments apply in stack order, bottom to top.
        foreach (var a in clipAdjusts.AsEnumerable().Reverse()) { c.SaveLayer(AdjustPaint(a)); saves++; }
        // The base and its clips are flattened here before any adjust paint acts on them.
        c.SaveLayer(); saves++;                 // transparency group
        DrawLayer(c, d, baseLayer);
        foreach (var cc in clipDraws)
        {
            // Each clip gets its own layer, so the DstIn pass below trims that clip alone and not
            // clips already merged into the group.
            c.SaveLayer();
            DrawLayer(c, d, cc);
            using var paint = new SKPaint
            {
                BlendMode = SKBlendMode.DstIn,
                ColorFilter = SKColorFilter.CreateColorMatrix(
                    [0,0,0,0,1, 0,0,0,0,1, 0,0,0,0,1, 0,0,0,1,0]),   // copy alpha
            };
            // The base is drawn again through an alpha-only matrix: output RGB is constant and
            // alpha is the base's alpha. With DstIn, the clip survives only where the base has
            // coverage, scaled by that coverage.
            c.SaveLayer(paint);
            DrawLayer(c, d, baseLayer);
            c.Restore();
            c.Restore();
        }
        while (saves-- > 0) c.Restore();
    }

    /// <summary>
    /// MeasureText runs first so that the text box is current before the natural size is read. A
    /// zero or negative size skips the whole layer, style included.
    /// </summary>
    public void DrawLayer(SKCanvas c, Document d, Layer l)
    {
        if (l.Kind == "text") MeasureText(l);
        double w = l.NaturalWidth, h = l.NaturalHeight;
        if (w <= 0 || h <= 0) return;

        using var lp = new SKPaint
        {
            Color = SKColors.White.WithAlpha((byte)Math.Round(255 * Math.Clamp(l.Opacity, 0, 1))),
            BlendMode = Blend(l.Blend),
        };
        // One layer per drawn layer, so opacity and blend act on style and content together rather
        // than on each pass.
        c.SaveLayer(lp);
        // Transform order: move to the centre X/Y, rotate, skew, scale and flip, then shift by
        // half the box so that local (0,0) is the top-left. For X=100, Y=50 and a 40×20 box with
        // no rotation or scale, local (0,0) lands at (80,40).
        c.Translate((float)l.X, (float)l.Y);
        c.RotateDegrees((float)l.RotationDeg);
        var (kx, ky) = Editing.SkewTan(l);
        if (kx != 0 || ky != 0) { var skew = SkewMatrix(kx, ky); c.Concat(ref skew); }
        c.Scale((float)(l.ScaleX * (l.FlipX ? -1 : 1)), (float)(l.ScaleY * (l.FlipY ? -1 : 1)));
        c.Translate((float)(-w / 2), (float)(-h / 2));
        var persp = Editing.PerspectiveMatrix(l);
        if (persp is not null)
        {
            // The nine values are passed in SKMatrix constructor order (row-major, perspective row
            // last) and applied inside the local box.
            var m = new SKMatrix((float)persp[0], (float)persp[1], (float)persp[2],
                (float)persp[3], (float)persp[4], (float)persp[5],
                (float)persp[6], (float)persp[7], (float)persp[8]);
            c.Concat(ref m);
        }

        // layer style (drawn in local space, below/around the content)
        var st = l.Style;
        // Shadow, glow and outside stroke are drawn before the content so that they sit beneath
        // it.
        if (st is not null && !st.IsEmpty)
        {
            if (st.HasShadow)
            {
                var sh = st.Shadow;
                using var shP = SilhouettePaint(Color(sh.Color, SKColors.Black), sh.Opacity, (float)sh.Blur);
                c.Save();
                // The offset is in layer-local units, so it rotates and scales with the layer.
                c.Translate((float)sh.X, (float)sh.Y);
                ContentLayer(c, d, l, (float)w, (float)h, shP);
                c.Restore();
            }
            if (st.HasGlow)
            {
                var gl = st.Glow;
                // Strength is clamped to [1, 8] and multiplies the silhouette's alpha, which
                // thickens the blurred halo.
                using var glP = SilhouettePaint(Color(gl.Color, SKColors.White), gl.Opacity, (float)gl.Blur,
                    (float)Math.Clamp(gl.Strength, 1, 8));
                ContentLayer(c, d, l, (float)w, (float)h, glP);
            }
            if (st.HasStroke && !st.Stroke.Inside)
            {
                // This is blur then grow: a width of 10 blurs by 5, and the grow step multiplies
                // alpha by 12. Any pixel at about 1/12 coverage or more becomes opaque, pushing a
                // hard edge outward past the shape.
                using var stP = SilhouettePaint(Color(st.Stroke.Color, SKColors.White), st.Stroke.Opacity,
                    (float)(st.Stroke.Width * 0.5), grow: true);
                ContentLayer(c, d, l, (float)w, (float)h, stP);
            }
        }

        // content (+ effects as filters, mask)
        ContentLayer(c, d, l, (float)w, (float)h, null);

        if (st is not null && st.HasStroke && st.Stroke.Inside)
        {
            // inside stroke = silhouette minus blurred, eroded silhouette
            int r = Math.Max(1, (int)Math.Round(st.Stroke.Width * 1.4));
            float sigma = (float)st.Stroke.Width * 0.2f;
            c.SaveLayer();
            // With a blur of 0, at or below SilhouettePaint's 0.2 threshold, this is an unblurred
            // fill of the silhouette in the stroke color.
            using (var basePaint = SilhouettePaint(Color(st.Stroke.Color, SKColors.White), st.Stroke.Opacity, 0))
                ContentLayer(c, d, l, (float)w, (float)h, basePaint);           // content silhouette
            using var p = new SKPaint
            {
                BlendMode = SKBlendMode.DstOut,
                ColorFilter = SKColorFilter.CreateColorMatrix([0,0,0,0,1, 0,0,0,0,1, 0,0,0,0,1, 0,0,0,12,0]),
                ImageFilter = SKImageFilter.CreateBlur(sigma, sigma, SKImageFilter.CreateErode(r, r)),
            };
            // The eroded, blurred copy is multiplied to near-solid alpha and removed with DstOut.
            // This leaves only the band near the edge inside the shape.
            ContentLayer(c, d, l, (float)w, (float)h, p);                   // band = filled - eroded
            c.Restore();
        }
        c.Restore();
    }

    /// <summary>
    /// Maps x' = x + tx·y and y' = ty·x + y, where tx and ty are tangents of the skew angles.
    /// </summary>
    static SKMatrix SkewMatrix(double tx, double ty)
        => new(1, (float)tx, 0, (float)ty, 1, 0, 0, 0, 1);

    /// <summary>
    /// A layer is opened only when there is a paint or a mask. The mask's DstIn then trims only
    /// this pass, and a silhouette paint's filters act on the masked result when it is restored.
    /// </summary>
    void ContentLayer(SKCanvas c, Document d, Layer l, float w, float h, SKPaint? paint)
    {
        bool hasMask = l.Mask is not null && (l.Mask.Shape is not null || l.Mask.File is not null);
        if (paint is not null || hasMask) c.SaveLayer(paint);
        DrawContent(c, d, l);
        if (hasMask) DrawMask(c, d, l, w, h);
        if (paint is not null || hasMask) c.Restore();
    }

    /// <summary>
    /// The color matrix throws away source RGB and outputs the constant color. With invertAlpha
    /// false, alpha is source alpha × s; with it true, alpha is s × (1 − source alpha). Opacity
    /// enters through the paint's own alpha.
    /// </summary>
    static SKPaint SilhouettePaint(SKColor color, double opacity, float blur, float strength = 1, bool grow = false, bool invertAlpha = false)
    {
        float r = color.Red / 255f, g = color.Green / 255f, b = color.Blue / 255f;
        // A strength floor of 0.01 keeps the alpha row from reaching zero.
        float s = Math.Max(0.01f, strength);
        float[] cm = invertAlpha
            ? [0,0,0,0,r, 0,0,0,0,g, 0,0,0,0,b, 0,0,0,-s,s]
            : [0,0,0,0,r, 0,0,0,0,g, 0,0,0,0,b, 0,0,0,s, 0];
        var p = new SKPaint
        {
            Color = SKColors.White.WithAlpha((byte)Math.Round(255 * Math.Clamp(opacity, 0, 1))),
            ColorFilter = SKColorFilter.CreateColorMatrix(cm),
            IsAntialias = true,
        };
        // Blurs of 0.2 or less are skipped entirely.
        SKImageFilter? f = blur > 0.2f ? SKImageFilter.CreateBlur(blur, blur) : null;
        // The grow matrix wraps the blur, or no input, so that alpha is multiplied by 12 after
        // blurring and clamped. Soft blurred fringes become solid and widen the silhouette.
        if (grow) f = SKImageFilter.CreateColorFilter(
            SKColorFilter.CreateColorMatrix([1,0,0,0,0, 0,1,0,0,0, 0,0,1,0,0, 0,0,0,12,0]), f);
        p.ImageFilter = f;
        return p;
    }

    /// <summary>
    /// Draws in the local box (0,0)–(w,h). Image layers take the filters straight on the DrawBitmap
    /// paint. Other kinds are wrapped in a filtered layer so that the filters act on the finished
    /// drawing rather than on each primitive.
    /// </summary>
    public void DrawContent(SKCanvas c, Document d, Layer l)
    {
        float w = (float)l.NaturalWidth, h = (float)l.NaturalHeight;
        var cm = Editing.ColorMatrixFor(l);
        var (cf, imgFilter) = Filters(l, cm, w, h);

        using var p = new SKPaint { ColorFilter = cf, ImageFilter = imgFilter, FilterQuality = SKFilterQuality.High, IsAntialias = true };
        bool needLayer = (cf is not null || imgFilter is not null) && l.Kind != "image";
        if (needLayer) c.SaveLayer(p);

        switch (l.Kind)
        {
            case "image":
                var bmp = LayerBitmap(d, l);
                if (bmp is not null) c.DrawBitmap(bmp, new SKRect(0, 0, w, h), p);
                else c.DrawRect(0, 0, w, h, new SKPaint { Color = new SKColor(60, 60, 70) });
                break;
            case "text":
                // The content object matching each kind is assumed present; it is dereferenced
                // without a null check.
                DrawText(c, l.Text!, w, h);
                break;
            case "shape":
                DrawShape(c, l.Shape!);
                break;
            case "drawing":
                DrawStrokes(c, l.Drawing!);
                break;
            case "gradient":
                DrawGradient(c, l.Gradient!, w, h);
                break;
            case "adjust":
                DrawAdjustPreview(c, l, w, h);
                break;
        }
        if (needLayer) c.Restore();

        // vignette drawn over the bounds with a radial shader
        foreach (var e in l.Effects.Where(e => e.Kind == "vignette" && e.Amount > 0))
        {
            using var shader = SKShader.CreateRadialGradient(
                new SKPoint(w / 2, h / 2), Math.Max(w, h) * 0.75f,
                [SKColors.Transparent, SKColors.Black.WithAlpha((byte)(220 * e.Amount))],
                [0.45f, 1f], SKShaderTileMode.Clamp);
            using var vp = new SKPaint { Shader = shader, BlendMode = SKBlendMode.SrcATop };
            c.DrawRect(0, 0, w, h, vp);
        }
    }

    /// <summary>
    /// Builds one color filter and one image filter for a layer. The base matrix and the invert,
    /// sepia and grayscale matrices are combined first. Tone tables and posterize follow as compose
    /// steps, with the later step applied after. Blur, sharpen and emboss are then chained as image
    /// filters in effect order.
    /// </summary>
    static (SKColorFilter? cf, SKImageFilter? img) Filters(Layer l, float[]? matrix, float w, float h)
    {
        float[]? cm = matrix;
        SKColorFilter? cf = null;
        // simplified-mode color effects (invert/sepia/grayscale) are one ColorMatrix each; blended with Amount
        foreach (var e in l.Effects)
        {
            // Each color effect is faded from identity by its amount, clamped to [0, 1]; 0 leaves
            // colors as they are.
            float t = (float)Math.Clamp(e.Amount, 0, 1);
            float[]? m = e.Kind switch
            {
                "invert" => Lerp(ColorMatrix.Identity(), [-1,0,0,0,255, 0,-1,0,0,255, 0,0,-1,0,255, 0,0,0,1,0], t),
                "sepia" => Lerp(ColorMatrix.Identity(), [.393f,.769f,.189f,0,0, .349f,.686f,.168f,0,0, .272f,.534f,.131f,0,0, 0,0,0,1,0], t),
                "grayscale" => Lerp(ColorMatrix.Identity(), [.2126f,.7152f,.0722f,0,0, .2126f,.7152f,.0722f,0,0, .2126f,.7152f,.0722f,0,0, 0,0,0,1,0], t),
                _ => null,
            };
            if (m is not null) cm = cm is null ? m : ColorMatrix.Multiply(m, cm);
        }
        if (cm is not null) cf = SKColorFilter.CreateColorMatrix(ColorMatrix.ToSkia(cm));

        // level/curve remaps (adjustment layers): applied after the color matrix pipeline
        var ad = l.Adjust;
        if (ad is not null && ad.HasTone && Tone.Tables(ad.Levels, ad.Curves) is { } tlut)
        {
            // A null alpha table leaves alpha unchanged; only the RGB channels are remapped.
            var toneCf = SKColorFilter.CreateTable(null, tlut[0], tlut[1], tlut[2]);
            cf = cf is null ? toneCf : SKColorFilter.CreateCompose(toneCf, cf);
        }

        // posterize as a channel LUT (exact); otherwise blur/sharpen/emboss as image filters
        var post = l.Effects.FirstOrDefault(e => e.Kind == "posterize" && e.Amount > 0);
        if (post is not null)
        {
            // The level count goes from 16 toward 3 as the amount rises, and never drops below 2.
            // An amount of 1 gives 3 levels (0, 128, 255), and 0.5 gives round(9.5) = 10. Only the
            // first posterize effect with a positive amount is used.
            int levels = Math.Max(2, (int)Math.Round(16 - 13 * post.Amount));
            var lut = new byte[256];
            for (int i = 0; i < 256; i++)
                lut[i] = (byte)Math.Round(Math.Round(i / 255.0 * (levels - 1)) / (levels - 1) * 255.0);
            var lutCf = SKColorFilter.CreateTable(null, lut, lut, lut);
            cf = cf is null ? lutCf : SKColorFilter.CreateCompose(lutCf, cf);
        }

        SKImageFilter? img = null;
        // The blur sigma is 6% of the shorter side per unit of amount: a 200×100 layer at 0.5 gets
        // a sigma of 3.
        float refSize = Math.Max(1, Math.Min(w, h));
        foreach (var e in l.Effects)
        {
            float a = (float)Math.Clamp(e.Amount, 0, 1);
            if (a <= 0) continue;
            SKImageFilter? f = e.Kind switch
            {
                "blur" => SKImageFilter.CreateBlur(a * refSize * 0.06f, a * refSize * 0.06f),
                "sharpen" => SKImageFilter.CreateMatrixConvolution(new SKSizeI(3, 3),
                    [0, -a, 0, -a, 1 + 4 * a, -a, 0, -a, 0], 1f, 0f, new SKPointI(1, 1), SKShaderTileMode.Clamp, true),
                "emboss" => SKImageFilter.CreateMatrixConvolution(new SKSizeI(3, 3),
                    [-2 * a, -a, 0, -a, 1, a, 0, a, 2 * a], 1f, 0f, new SKPointI(1, 1), SKShaderTileMode.Clamp, true),
                _ => null,
            };
            // Later effects wrap earlier ones, so each one filters the output of those before it.
            if (f is not null) img = img is null ? f : SKImageFilter.CreateCompose(f, img);
        }
        return (cf, img);
    }

    /// <summary>
    /// Interpolates all 20 color-matrix entries: t=0 returns a and t=1 returns b. Both arrays need
    /// at least 20 values.
    /// </summary>
    static float[] Lerp(float[] a, float[] b, float t)
    {
        var r = new float[20];
        for (int i = 0; i < 20; i++) r[i] = a[i] + (b[i] - a[i]) * t;
        return r;
    }

    /// <summary>Source bitmap with chroma key, LUT, pixelate and noise baked in (cached).</summary>
    public SKBitmap? LayerBitmap(Document d, Layer l)
    {
        if (l.Image is null) return null;
        var src = File(d, l.Image.File);
        if (src is null) return null;
        var pix = l.Effects.FirstOrDefault(e => e.Kind == "pixelate" && e.Amount > 0);
        var noise = l.Effects.FirstOrDefault(e => e.Kind == "noise" && e.Amount > 0);
        bool lut = l.LutId is not null && (l.LutStrength ?? 1) > 0 && Lut.ById(l.LutId) is not null;
        bool keyed = l.ChromaKey is { Enabled: true };       // keyed/LUT go through the raster path
        if (!lut && !keyed && pix is null && noise is null) return src;
        // Amounts are formatted to three decimals, so changes smaller than 0.001 reuse the cached
        // bitmap.
        string key = $"{l.Image.File}|{l.LutId}|{l.LutStrength:0.###}|" +
            (keyed ? $"{l.ChromaKey!.Color}|{l.ChromaKey.Tolerance:0.###}|{l.ChromaKey.Softness:0.###}|{l.ChromaKey.Spill:0.###}" : "") +
            $"|{pix?.Amount:0.###}|{noise?.Amount:0.###}";
        if (_processed.TryGetValue(l.Id, out var e) && e.key == key) return e.bmp;

        // Stages run as chroma key, LUT, pixelate, then noise. Each stage makes a new bitmap and
        // disposes the previous one only if a stage here produced it, never the file cache's
        // source.
        SKBitmap? result = src;
        bool owned = false;
        if (keyed)
        {
            var nb = Keying.Apply(result, l.ChromaKey);
            if (owned) result.Dispose(); result = nb; owned = true;
        }
        if (lut)
        {
            var table = LutAssets.Get(l.LutId);
            if (table is not null)
            {
                var nb = LutAssets.Apply(result, table, (float)(l.LutStrength ?? 1));
                if (owned) result.Dispose(); result = nb; owned = true;
            }
        }
        if (pix is not null)
        {
            var nb = Raster.Pixelate(result, pix.Amount);
            if (owned) result.Dispose(); result = nb; owned = true;
        }
        if (noise is not null)
        {
            // The seed comes from the id's string hash, which .NET randomises per process, so the
            // grain is stable within one run.
            var nb = Raster.Noise(result, noise.Amount, l.Id.GetHashCode());
            if (owned) result.Dispose(); result = nb; owned = true;
        }
        // If the LUT table failed to load and no other stage ran, result is still the source. It
        // is copied because Invalidate disposes cached entries and must not free a file-cache
        // bitmap.
        if (!owned) result = result.Copy();
        // The previous processed bitmap for this layer is disposed before its entry is replaced.
        if (_processed.TryGetValue(l.Id, out var old)) old.bmp.Dispose();
        _processed[l.Id] = (key, result);
        return result;
    }

    // ---- masking (destination-in in a layer) --------------------------------------------

    void DrawMask(SKCanvas c, Document d, Layer l, float w, float h)
    {
        // Everything drawn inside the DstIn layer becomes the mask. On restore, content drawn
        // earlier into the enclosing layer is kept only by the mask's alpha.
        var m = l.Mask!;
        using var mp = new SKPaint { BlendMode = SKBlendMode.DstIn, IsAntialias = true, Color = SKColors.White };
        c.SaveLayer(mp);
        // Clearing starts the mask layer fully transparent, so areas outside the shape hide the
        // content.
        c.Clear(SKColors.Transparent);
        // shape mask: filled path (feather via blur, invert via outside)
        using (var shapePaint = new SKPaint
            { Color = SKColors.White, IsAntialias = true })
        {
            if (m.Shape is not null)
            {
                var region = new SKRect(0, 0, w, h);
                using var path = Keying.MaskPath(m.Shape, region);
                // The larger of the two feathers is used, as a fraction of the longer side: 0.1 on
                // a 400×200 box gives a sigma of 20.
                float feather = (float)(Math.Max(m.Shape.Feather, m.Feather) * Math.Max(w, h) * 0.5);
                if (feather > 0.5f)
                    shapePaint.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, feather);
                // Either invert flag is enough. The box is filled and the path is punched out with
                // DstOut, keeping everything outside the shape.
                if (m.Shape.Invert || m.Invert)
                {
                    using var inv = new SKPaint { Color = SKColors.White };
                    c.DrawRect(region, inv);
                    shapePaint.BlendMode = SKBlendMode.DstOut;
                }
                c.DrawPath(path, shapePaint);
            }
            else
            {
                using var full = new SKPaint { Color = SKColors.White };
                // Without a shape the mask starts fully opaque, so a file mask on its own decides
                // coverage.
                c.DrawRect(0, 0, w, h, full);
            }
            if (m.File is not null)
            {
                var bmp = File(d, m.File);
                if (bmp is not null)
                {
                    // DstIn against the shape coverage intersects the two, so the result is
                    // visible only where both the shape and the image's alpha are.
                    using var mpo = new SKPaint { BlendMode = SKBlendMode.DstIn, FilterQuality = SKFilterQuality.High };
                    // feather a file mask (single global feather)
                    float feather = (float)(m.Feather * Math.Max(w, h) * 0.5);
                    if (feather > 0.5f) mpo.ImageFilter = SKImageFilter.CreateBlur(feather, feather);
                    c.DrawBitmap(bmp, new SKRect(0, 0, w, h), mpo);
                }
            }
        }
        c.Restore();
    }

    // ---- text ------------------------------------------------------------------------

    static SKPaint TextPaint(TextContent t)
        => new()
        {
            Typeface = MediaAssets.Font(t.FontId),
            TextSize = (float)t.Size,
            IsAntialias = true,
            SubpixelText = true,
            LcdRenderText = false,
        };

    /// <summary>Measure lines (with wrapping) and box size for a text layer.</summary>
    public static List<string> MeasureText(Layer l)
    {
        var t = l.Text!;
        using var p = TextPaint(t);
        var source = t.Text.Replace("\r", "").Split('\n');
        var lines = new List<string>();
        // word wrap
        foreach (var raw in source)
        {
            if (t.MaxWidth <= 0 || p.MeasureText(raw) <= t.MaxWidth) { lines.Add(raw); continue; }
            var words = raw.Split(' ');
            string cur = "";
            foreach (var w in words)
            {
                string test = cur.Length == 0 ? w : cur + " " + w;
                // The cur.Length check keeps an overlong first word from producing an empty line
                // before it.
                if (p.MeasureText(test) > t.MaxWidth && cur.Length > 0) { lines.Add(cur); cur = w; }
                else cur = test;
            }
            lines.Add(cur);
        }
        float lineH = (float)(t.Size * t.LineHeight);
        // box shows the full framed block — text rides inside it with padding on every side
        float maxW = 0;
        // Letter spacing is added once per gap between characters; wrapping above measures without
        // it.
        foreach (var ln in lines) maxW = Math.Max(maxW, p.MeasureText(ln) + (float)(t.LetterSpacing * Math.Max(0, ln.Length - 1)));
        t.BoxWidth = Math.Max(10, maxW + 2 * t.Padding + t.StrokeWidth);
        t.BoxHeight = Math.Max(10, lines.Count * lineH + 2 * t.Padding + t.StrokeWidth);
        return lines;
    }

    /// <summary>
    /// This wrap must stay identical to MeasureText, or the drawn lines will not fit the box
    /// measured for the layer.
    /// </summary>
    static void DrawText(SKCanvas c, TextContent t, float w, float h)
    {
        var raw = t.Text.Replace("\r", "").Split('\n');
        using var p0 = TextPaint(t);
        // re-flow (same algorithm as MeasureText) so the canvas matches the editor/render state
        var lines = new List<string>();
        foreach (var r in raw)
        {
            if (t.MaxWidth <= 0 || p0.MeasureText(r) <= t.MaxWidth) { lines.Add(r); continue; }
            var words = r.Split(' '); string cur = "";
            foreach (var wo in words)
            {
                string test = cur.Length == 0 ? wo : cur + " " + wo;
                if (p0.MeasureText(test) > t.MaxWidth && cur.Length > 0) { lines.Add(cur); cur = wo; }
                else cur = test;
            }
            lines.Add(cur);
        }
        if (t.BackgroundColor is not null)
        {
            using var bg = new SKPaint { Color = Color(t.BackgroundColor, SKColors.Transparent), IsAntialias = true };
            // The corner radius equals the padding.
            c.DrawRoundRect(new SKRect(0, 0, w, h), (float)t.Padding, (float)t.Padding, bg);
        }
        float lineH = (float)(t.Size * t.LineHeight);
        // Half the stroke width is added because a stroke straddles the glyph outline.
        float pad = (float)t.Padding + (float)t.StrokeWidth / 2;

        var metrics = p0.FontMetrics;
        // This centres the font's ascent-to-descent height in each line and then drops to the
        // baseline, because Ascent is negative. A line height of 24 with ascent −15 and descent 5
        // gives (24 − 20)/2 + 15 = 17.
        float baseOffset = (lineH - (metrics.Descent - metrics.Ascent)) / 2 - metrics.Ascent;

        using var fill = TextPaint(t);
        fill.Color = Color(t.Color, SKColors.White);
        SKPaint? stroke = null;
        if (t.StrokeWidth > 0)
        {
            stroke = TextPaint(t);
            stroke.Color = Color(t.StrokeColor, SKColors.Black);
            stroke.Style = SKPaintStyle.Stroke;
            stroke.StrokeWidth = (float)t.StrokeWidth;
            stroke.StrokeJoin = SKStrokeJoin.Round;
        }
        SKPaint? shadow = null;
        // Any blur or offset turns on the shadow; a color that cannot be parsed falls back to
        // half-alpha black.
        if (t.ShadowBlur > 0 || t.ShadowX != 0 || t.ShadowY != 0)
        {
            shadow = TextPaint(t);
            shadow.Color = Color(t.ShadowColor, SKColors.Black.WithAlpha(128));
            if (t.ShadowBlur > 0) shadow.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)t.ShadowBlur);
        }

        for (int i = 0; i < lines.Count; i++)
        {
            float y = pad + i * lineH + baseOffset;
            var ln = lines[i];
            float lineW = fill.MeasureText(ln) + (float)(t.LetterSpacing * Math.Max(0, ln.Length - 1));
            // Any value other than "left" or "right" centres the line. Centring needs no padding
            // term because the padding is symmetric.
            float x = t.Align switch
            {
                "left" => (float)t.Padding + (float)t.StrokeWidth / 2,
                "right" => w - lineW - (float)t.Padding - (float)t.StrokeWidth / 2,
                _ => (w - lineW) / 2,
            };
            // Tracking needs per-glyph placement, handled by DrawSpaced with the same shadow,
            // stroke and fill order.
            if (t.LetterSpacing != 0)
            {
                DrawSpaced(c, ln, x, y, (float)t.LetterSpacing, shadow, stroke, fill, (float)t.ShadowX, (float)t.ShadowY);
                continue;
            }
            if (shadow is not null) c.DrawText(ln, x + (float)t.ShadowX, y + (float)t.ShadowY, shadow);
            if (stroke is not null) c.DrawText(ln, x, y, stroke);
            c.DrawText(ln, x, y, fill);
        }
        stroke?.Dispose();
        shadow?.Dispose();
    }

    /// <summary>Per-character positioning for tracking (shadow/stroke/fill per glyph).</summary>
    static void DrawSpaced(SKCanvas c, string ln, float x, float y, float spacing,
                           SKPaint? shadow, SKPaint? stroke, SKPaint fill, float sx, float sy)
    {
        foreach (var ch in ln)
        {
            string s = ch.ToString();
            if (shadow is not null) c.DrawText(s, x + sx, y + sy, shadow);
            if (stroke is not null) c.DrawText(s, x, y, stroke);
            c.DrawText(s, x, y, fill);
            x += fill.MeasureText(s) + spacing;
        }
    }

    /// <summary>
    /// A fixed dark tile with a curve glyph, standing in for an adjust layer's content; the stroke
    /// width is w/40, at least 1.
    /// </summary>
    static void DrawAdjustPreview(SKCanvas c, Layer l, float w, float h)
    {
        using var back = new SKPaint { Color = new SKColor(58, 63, 78) };
        c.DrawRect(0, 0, w, h, back);
        using var curve = new SKPaint { Color = SKColors.White.WithAlpha(200), Style = SKPaintStyle.Stroke, StrokeWidth = MathF.Max(1, w / 40), IsAntialias = true };
        using var path = new SKPath();
        path.MoveTo(w * 0.15f, h * 0.8f); path.CubicTo(w * 0.4f, h * 0.75f, w * 0.6f, h * 0.25f, w * 0.85f, h * 0.2f);
        c.DrawPath(path, curve);
    }

    // ---- gradients -------------------------------------------------------------------

    /// <summary>
    /// Shader for a gradient content at pixel size: linear (angled), radial, conic.
    /// Stops from degenerate (<2) lists fall back to black→white. Shared by the renderer
    /// and the UI's gradient-tool drag guide so both describe the exact same gradient.
    /// </summary>
    public static SKShader? GradientShader(GradientContent g, float w, float h)
    {
        // A stable sort by Pos keeps the original order of stops with equal positions. Fewer than
        // two stops fall back to black to white.
        var stops = (g.Stops.Count < 2
            ? new List<GradientStop> { new() { Pos = 0, Color = "#000000" }, new() { Pos = 1, Color = "#FFFFFF" } }
            : g.Stops.OrderBy(x => x.Pos).ToList());
        var colors = stops.Select(x => Color(x.Color, SKColors.White)).ToArray();
        var posAll = stops.Select(x => (float)Math.Clamp(x.Pos, 0, 1)).ToArray();
        var modeSh = g.Repeat ? SKShaderTileMode.Repeat : SKShaderTileMode.Clamp;

        // repeat samples the gradient RANGE (min..max of the stops) across the layer, not a
        // fixed [0,1] wrap: a custom range like 0.4–0.6 then repeats those stops evenly over
        // the whole layer instead of squeezing them into 40–60% and cycling (hard steps in
        // small areas). Remap each stop and widen the start/end points by the same span.
        float span = 1;
        // Example: stops 0.4, 0.5 and 0.6 give lo = 0.4 and span = 0.2, so the positions become 0,
        // 0.5 and 1 while the radius or half-length shrinks to 20%, and that cycle tiles across
        // the layer. The span is floored at 0.02.
        if (g.Repeat && posAll.Length > 1)
        {
            float lo = posAll.Min(), hi = posAll.Max();
            span = Math.Max(0.02f, hi - lo);
            posAll = posAll.Select(x => (x - lo) / span).ToArray();
        }

        // The centre is given as fractions of the box.
        var center = new SKPoint((float)(g.CenterX * w), (float)(g.CenterY * h));
        switch (g.Kind)
        {
            case "radial":
            {
                float r = (float)Math.Max(1, g.Radius * Math.Max(w, h)) * span;
                return SKShader.CreateRadialGradient(center, r, colors, posAll, modeSh);
            }
            case "conic":
            {
                // The sweep gradient ignores the repeat mode and span. It starts along the +x axis
                // and turns by Angle degrees about the centre.
                var sweep = SKShader.CreateSweepGradient(center, colors, posAll);
                return g.Angle == 0 ? sweep : sweep.WithLocalMatrix(
                    SKMatrix.CreateRotationDegrees((float)g.Angle, center.X, center.Y));
            }
            default: // linear
            {
                double ang = g.Angle * Math.PI / 180;
                float dx = (float)Math.Cos(ang), dy = (float)Math.Sin(ang);
                // Half the box's extent along the gradient's direction. At 0° the gradient spans
                // the full width. For a 100×100 box at 45°, half is about 70.7, so it runs corner
                // to corner.
                float half = (Math.Abs(dx) * w + Math.Abs(dy) * h) / 2 * span;
                var p0 = new SKPoint(center.X - dx * half, center.Y - dy * half);
                var p1 = new SKPoint(center.X + dx * half, center.Y + dy * half);
                return SKShader.CreateLinearGradient(p0, p1, colors, posAll, modeSh);
            }
        }
    }

    static void DrawGradient(SKCanvas c, GradientContent g, float w, float h)
    {
        // Fills the whole local box, so the shader's geometry alone decides the gradient's look.
        using var shader = GradientShader(g, w, h);
        using var p = new SKPaint { Shader = shader, IsAntialias = true };
        c.DrawRect(0, 0, w, h, p);
    }

    // ---- shapes ----------------------------------------------------------------------

    public static SKPath ShapePath(ShapeContent s)
    {
        // Geometry comes from the shape's own Width and Height, not the layer's natural box. The
        // caller owns the returned path.
        float w = (float)s.Width, h = (float)s.Height;
        var path = new SKPath();
        switch (s.Kind)
        {
            case "ellipse": path.AddOval(new SKRect(0, 0, w, h)); break;
            case "line":
                path.MoveTo(0, h / 2); path.LineTo(w, h / 2);
                break;
            case "arrow":
            {
                // The head is 35% of the width, capped at the height, and the shaft is 40% of the
                // height.
                float head = Math.Min(w * 0.35f, h);
                float shaft = h * 0.4f;
                path.MoveTo(0, h / 2 - shaft / 2);
                path.LineTo(w - head, h / 2 - shaft / 2);
                path.LineTo(w - head, 0); path.LineTo(w, h / 2); path.LineTo(w - head, h);
                path.LineTo(w - head, h / 2 + shaft / 2); path.LineTo(0, h / 2 + shaft / 2);
                path.Close();
                break;
            }
            case "triangle":
                path.MoveTo(w / 2, 0); path.LineTo(w, h); path.LineTo(0, h); path.Close();
                break;
            case "star":
            {
                // There are 2n vertices alternating between outer and inner radius, starting at
                // the top; n=5 gives 10 points 36° apart. The radii are stretched by w/min and
                // h/min so the star fills a non-square box. The inner ratio is clamped to [0.05,
                // 0.95], and n is at least 3.
                int n = Math.Max(3, s.Points);
                float cx = w / 2, cy = h / 2, outer = Math.Min(w, h) / 2;
                float inner = outer * (float)Math.Clamp(s.Inner, 0.05, 0.95);
                for (int i = 0; i < n * 2; i++)
                {
                    float rad = i % 2 == 0 ? outer : inner;
                    double a = -Math.PI / 2 + i * Math.PI / n;
                    var pt = new SKPoint(cx + (float)Math.Cos(a) * rad * (w / Math.Min(w, h)),
                                         cy + (float)Math.Sin(a) * rad * (h / Math.Min(w, h)));
                    if (i == 0) path.MoveTo(pt); else path.LineTo(pt);
                }
                path.Close();
                break;
            }
            case "polygon":
            {
                // Vertices lie on the ellipse inscribed in the box, starting at the top; n=4 gives
                // a diamond.
                int n = Math.Max(3, s.Points);
                float cx = w / 2, cy = h / 2;
                for (int i = 0; i < n; i++)
                {
                    double a = -Math.PI / 2 + i * 2 * Math.PI / n;
                    var pt = new SKPoint(cx + (float)Math.Cos(a) * w / 2, cy + (float)Math.Sin(a) * h / 2);
                    if (i == 0) path.MoveTo(pt); else path.LineTo(pt);
                }
                path.Close();
                break;
            }
            case "path":
                if (!string.IsNullOrWhiteSpace(s.PathData))
                {
                    using var parsed = SKPath.ParseSvgPathData(s.PathData);
                    if (parsed is not null)
                    {
                        path.AddPath(parsed);
                        // library parts are authored at their own viewbox size — scale them
                        // to fill the layer's box
                        if (s.PathWidth > 0 && s.PathHeight > 0 &&
                            (Math.Abs(s.PathWidth - w) > 0.001 || Math.Abs(s.PathHeight - h) > 0.001))
                            path.Transform(SKMatrix.CreateScale((float)(w / s.PathWidth), (float)(h / s.PathHeight)));
                    }
                }
                break;
            default:       // rect
                if (s.CornerRadius > 0) path.AddRoundRect(new SKRect(0, 0, w, h), (float)s.CornerRadius, (float)s.CornerRadius);
                else path.AddRect(new SKRect(0, 0, w, h));
                break;
        }
        return path;
    }

    static void DrawShape(SKCanvas c, ShapeContent s)
    {
        using var path = ShapePath(s);
        // Lines are never filled, since the path has no area.
        if (s.Fill is not null && s.Kind != "line")
        {
            using var fill = new SKPaint { Color = Color(s.Fill, SKColors.Transparent), IsAntialias = true };
            c.DrawPath(path, fill);
        }
        // A line is stroked even without a stroke color, using the fill color string instead. A
        // zero width draws nothing.
        if ((s.Stroke is not null || s.Kind == "line") && s.StrokeWidth > 0)
        {
            using var pen = new SKPaint
            {
                Color = Color(s.Stroke ?? s.Fill, SKColors.White), IsAntialias = true,
                Style = SKPaintStyle.Stroke, StrokeWidth = (float)s.StrokeWidth,
                StrokeJoin = SKStrokeJoin.Round, StrokeCap = SKStrokeCap.Round,
            };
            c.DrawPath(path, pen);
        }
    }

    // ---- drawing ---------------------------------------------------------------------

    public static void DrawStrokes(SKCanvas c, DrawingContent d)
    {
        // Strokes are drawn in order, so a brush stroke after an eraser paints over the erased
        // area.
        c.SaveLayer();                        // so eraser strokes (DstOut) cut only the drawing
        foreach (var s in d.Strokes) DrawStroke(c, s);
        c.Restore();
    }

    public static void DrawStroke(SKCanvas c, Stroke s)
    {
        // Points are flat x,y pairs, so fewer than two values means no point at all.
        if (s.Points.Count < 2) return;
        using var p = new SKPaint
        {
            Color = s.Eraser ? SKColors.Black : Color(s.Color, SKColors.White).WithAlpha((byte)Math.Round(255 * Math.Clamp(s.Opacity, 0, 1))),
            StrokeWidth = (float)s.Width,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            IsAntialias = true,
            // brush AND eraser respect softness (feathered edge)
            BlendMode = s.Eraser ? SKBlendMode.DstOut : SKBlendMode.SrcOver,
        };
        // The softness blur sigma is softness × width × 0.5.
        if (s.Softness > 0) p.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)(s.Softness * s.Width * 0.5));

        // single point = taps / pen press-release: a filled dot (the dabs)
        if (s.Points.Count == 2)
        {
            // Exactly one point becomes a dot with a diameter equal to the width.
            c.DrawCircle((float)s.Points[0], (float)s.Points[1], (float)s.Width / 2,
                new SKPaint { Color = p.Color, BlendMode = p.BlendMode, MaskFilter = p.MaskFilter, IsAntialias = true });
            return;
        }
        // variable width from pressure, segment by segment
        if (s.Pressure is not null && s.Pressure.Count * 2 >= s.Points.Count)
        {
            // Steps one point at a time; a trailing unpaired value is ignored.
            for (int i = 0; i + 3 < s.Points.Count; i += 2)
            {
                double pr = (s.Pressure[i / 2] + s.Pressure[i / 2 + 1]) / 2;
                p.StrokeWidth = (float)Math.Max(0.5, s.Width * Math.Clamp(pr, 0.05, 1.0));
                if (s.Softness > 0) p.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)(s.Softness * p.StrokeWidth * 0.5));
                c.DrawLine((float)s.Points[i], (float)s.Points[i + 1], (float)s.Points[i + 2], (float)s.Points[i + 3], p);
            }
            return;
        }
        using var path = new SKPath();
        path.MoveTo((float)s.Points[0], (float)s.Points[1]);
        // Without pressure, the stroke is one polyline with round joins, so its overlaps are not
        // drawn twice.
        for (int i = 2; i + 1 < s.Points.Count; i += 2) path.LineTo((float)s.Points[i], (float)s.Points[i + 1]);
        c.DrawPath(path, p);
    }

    // ---- dispose ---------------------------------------------------------------------

    public void Dispose()
    {
        // Null entries from failed loads are skipped. Any bitmap handed out by File or LayerBitmap
        // becomes unusable after this.
        foreach (var b in _files.Values) b?.Dispose();
        _files.Clear();
        Invalidate();
    }
}
