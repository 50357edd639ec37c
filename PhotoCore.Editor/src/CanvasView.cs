/*
 * Hosts a SkiaSharp element that draws the session's document at the current pan and zoom, and
 * turns mouse, stylus and keyboard input into edits on that document. Painting goes through a
 * cached composite, rendered at a quantized fraction of document resolution, and then draws
 * screen-space overlays on top: guides, selection outline, crop frame, transform handles and pen
 * paths. Each gesture works as a small state machine. OnDown picks a Drag mode and captures the
 * mouse, OnMove updates layers or previews for that mode, and OnUp commits through Session edits,
 * history breaks or raster writes. The _ver counter ties content changes to the composite cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PhotoCore.Core;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using GradientStop = PhotoCore.Core.GradientStop;

namespace PhotoCore.Editor;

/// <summary>
/// A Grid whose only child is the SKElement. The grid itself takes focus and mouse events, so
/// shortcuts and gestures land here, and its transparent background keeps empty areas hit-testable.
/// </summary>
public sealed class CanvasView : Grid
{
    public Session S { get; }
    /// <summary>
    /// Brush, shape, wand, gradient, snapping and view settings read throughout the tool code. Key
    /// handlers below also change them.
    /// </summary>
    public ToolOptions Options { get; } = new();

    private readonly SKElement _el = new();
    private Tool _tool;
    public Tool Tool
    {
        get => _tool;
        // Switching tools drops any pending crop or shape rectangle, because _crop also holds the
        // shape preview, and then raises ToolChanged.
        set { _tool = value; _crop = null; Invalidate(); ToolChanged?.Invoke(); }
    }
    public double Zoom { get; private set; } = 1;
    public SKPoint Pan { get; private set; }
    /// <summary>
    /// ViewChanged fires after zoom or pan changes. ToolChanged fires after tool switches and after
    /// key-driven brush size or ruler toggles.
    /// </summary>
    public event Action? ToolChanged;
    public event Action<string>? ColorPicked;
    public event Action<Layer>? TextCreated;
    public event Action? ViewChanged;

    // — gesto / pero —
    private enum Drag { None, Move, Scale, Rotate, Skew, Marquee, Crop, Stroke, Pan, Shape, CropMove, Gradient, Clone, Guide, MaskPaint, Corner, Pen }
    /// <summary>
    /// The current gesture. OnDown chooses it, the first thing OnUp does is reset it to None, and
    /// both OnMove and OnPaint branch on it.
    /// </summary>
    private Drag _drag;
    /// <summary>
    /// _downDoc is the press point and _lastDoc the previous move point, used by incremental drags.
    /// _downScreen is the last screen point while panning.
    /// </summary>
    private SKPoint _downDoc, _lastDoc, _downScreen;
    private Layer? _dragLayer;
    /// <summary>
    /// Layer position, scale and rotation captured at press. Move, scale and rotate drags compute
    /// from this start state instead of adding up per-event steps.
    /// </summary>
    private (double X, double Y, double Sx, double Sy, double Rot) _start;
    private (double X, double Y) _startSkew;
    /// <summary>
    /// Start positions of every selected layer, keyed by id. A multi-layer move shifts all of them
    /// by the dragged layer's delta.
    /// </summary>
    private readonly Dictionary<string, (double X, double Y)> _startMulti = new();
    /// <summary>
    /// Index into HandlePoints (0–3 corners, 4–7 edge midpoints, 8 rotation knob) for transforms,
    /// or a corner index 0–3 for perspective. It starts at -1.
    /// </summary>
    private int _handle = -1;
    /// <summary>
    /// Marquee path in document units while dragging; OnUp turns it into the selection.
    /// </summary>
    private SKPath? _marquee;
    /// <summary>
    /// Crop rectangle in document units. The Shape drag reuses it as the live preview of the new
    /// shape's bounds.
    /// </summary>
    private SKRect? _crop;
    /// <summary>
    /// The vector stroke being drawn. _strokeLayer is its target and also marks the image layer of
    /// an eraser path.
    /// </summary>
    private Stroke? _stroke;
    private Layer? _strokeLayer;
    /// <summary>
    /// Document-space path of an eraser drag on an image layer. It is drawn as a translucent
    /// preview and rasterized out of the layer on release.
    /// </summary>
    private SKPath? _erasePath;
    private float _pressure = 1f;
    /// <summary>
    /// Last cursor position in document units. The brush cursor, rulers, gradient preview and pen
    /// rubber band read it.
    /// </summary>
    private SKPoint _mouseDoc;

    /// <summary>
    /// Full pressure unless the pen-pressure option is on and the stylus is down.
    /// </summary>
    private float Pressure => !Options.PenPressure || !_penDown ? 1f : _pressure;

    // — klon / retus —
    private SKPoint? _cloneSource;
    private SKPoint _cloneAnchor; // doc bod, kde zdroj „sedí" posledný raz
    /// <summary>
    /// False until the first clone stroke after a new source is chosen. Aligned mode then keeps the
    /// anchor across strokes.
    /// </summary>
    private bool _cloneAnchorSet;
    /// <summary>
    /// Flattened render taken when a clone or heal stroke starts. Dabs sample the image as it was
    /// at that moment, because they draw only into the separate overlay.
    /// </summary>
    private SKBitmap? _cloneSnapshot;
    /// <summary>
    /// Blurred copy of the snapshot, used as the heal source when no clone source is set, otherwise
    /// null.
    /// </summary>
    private SKBitmap? _cloneBlur;
    /// <summary>
    /// Document-sized scratch bitmap that clone, heal and mask-paint dabs draw into. It is shown
    /// during the drag and merged into the layer or its mask on release.
    /// </summary>
    private SKBitmap? _cloneOverlay;
    /// <summary>
    /// Layer that receives the overlay on release.
    /// </summary>
    private Layer? _cloneLayer;
    /// <summary>
    /// Last dab position, shared by clone and mask painting to space dabs along the drag.
    /// </summary>
    private SKPoint _cloneLast;
    /// <summary>
    /// Set when mask painting started with the Eraser tool; it chooses how EndMaskPaint merges the
    /// overlay.
    /// </summary>
    private bool _maskPaintErase;

    // — chytré lasso —
    private float _edgeScale = 1f;
    /// <summary>
    /// Size of the downscaled edge map. _edgeScale converts document units to its pixels, and
    /// _edgeMax normalizes gradient magnitudes.
    /// </summary>
    private int _edgeW, _edgeH;
    private float _edgeMax;

    // — body —
    private bool _penDown;
    /// <summary>
    /// Node index being dragged (-1 for none) and which part of it: 0 anchor, 1 in handle, 2 out
    /// handle, 3 a freshly placed node whose drag pulls out smooth handles.
    /// </summary>
    private int _penNode = -1, _penPart;
    /// <summary>
    /// Previous pen drag point, so that moving an anchor applies per-event deltas.
    /// </summary>
    private SKPoint _penLast;
    public string? ActivePathId { get; set; }
    public event Action? PathsChanged;

    // — vodidlá / pravítka —
    private Guide? _dragGuide;
    /// <summary>
    /// True when the dragged guide was just pulled from a ruler; on release this only changes the
    /// edit label.
    /// </summary>
    private bool _newGuide;
    /// <summary>
    /// Ruler thickness in screen units. When rulers are shown, presses inside this band create or
    /// clear guides instead of reaching tools.
    /// </summary>
    public const float RulerSize = 18;

    // — animácia trasy —
    private readonly System.Windows.Threading.DispatcherTimer _ants = new() { Interval = TimeSpan.FromMilliseconds(120) };
    /// <summary>
    /// Dash phase of the selection outline. The 120 ms timer advances it by 2 per tick while a
    /// selection path exists, so the outline appears to march.
    /// </summary>
    private double _antsPhase;

    /// <summary>
    /// Makes sure the document is fitted to the view once, on the first size change. Later resizes
    /// keep the current view.
    /// </summary>
    private bool _fitted;

    // — výsledná kompozícia cacheovaná v rozlíšení obrazovky —
    private SKImage? _cache;
    /// <summary>
    /// Resolution of the cached composite as a fraction of document size. The cache is reused while
    /// _cacheVer equals _ver, this resolution is unchanged and the document instance is the same.
    /// </summary>
    private float _cacheRes;
    private long _cacheVer = -1;
    private Document? _cacheDoc;
	/// <summary>
	/// Content version. It is bumped on session changes, by InvalidateContent and by
	/// content-changing drags; comparing it with _cacheVer decides whether to re-render.
	/// </summary>
	private long _ver;
    /// <summary>
    /// Milliseconds of the last cache rebuild only, not of the whole paint.
    /// </summary>
    public double LastRenderMs { get; private set; }

    /// <summary>
    /// Wires input and session events. The Changed handler bumps _ver, so the next paint rebuilds
    /// the composite instead of reusing it.
    /// </summary>
    public CanvasView(Session s)
    {
        S = s;
        Children.Add(_el);
        Background = Brushes.Transparent;
        Focusable = true;

        _el.PaintSurface += OnPaint;
        MouseDown += OnDown;
        MouseMove += OnMove;
        MouseUp += OnUp;
        MouseWheel += OnWheel;
        MouseLeave += (_, _) => Invalidate();
        // Stylus state only feeds Pressure. Lifting the pen resets pressure to full, so later
        // mouse input is not scaled.
        StylusDown += (_, e) => { _penDown = true; };
        StylusUp += (_, _) => { _penDown = false; _pressure = 1f; };
        StylusMove += (_, e) => {
            var pts = e.GetStylusPoints(this);
            // Takes the newest point's pressure and clamps it to 0.01–1, so a light touch still
            // leaves a faint mark.
            if (pts.Count > 0) _pressure = Math.Clamp(pts[pts.Count - 1].PressureFactor, 0.01f, 1f);
        };
        KeyDown += OnKey;
        SizeChanged += (_, _) => { if (!_fitted) { _fitted = true; FitToView(); } };
        s.Changed += () => { _ver++; Invalidate(); };
        _ants.Tick += (_, _) => { if (S.SelectionPath != null) { _antsPhase += 2; Invalidate(); } };
        _ants.Start();
    }

    /// <summary>
    /// Repaints without marking content dirty, for overlay-only changes. InvalidateContent also
    /// forces the composite to re-render.
    /// </summary>
    public void Invalidate() => _el.InvalidateVisual();
	public void InvalidateContent() { _ver++; _el.InvalidateVisual(); }

    /// <summary>
    /// Draws the document into c, which is already in document units, through the cached image, and
    /// rebuilds that image first when it is stale.
    /// </summary>
    private void DrawComposite(SKCanvas c, Document d, float dpi)
    {
        // Resolution is device pixels per document unit, capped at 1. Zooming in never renders
        // above document size; zooming out renders less.
        float res = (float)Math.Min(1.0, Zoom * dpi);
        // Documents over four million pixels drop to half resolution during drags that change
        // content, such as transforms and strokes. Idle, pan, marquee and guide drags keep full
        // resolution.
        if ((long)d.Width * d.Height > 4_000_000 && _drag is not (Drag.None or Drag.Pan or Drag.Marquee
            or Drag.Guide)) res *= 0.5f;
        // Rounds the resolution up to the next power of 2^(1/4), so small zoom changes reuse the
        // cache. Example: 0.3 gives log2 −1.737, times 4 is −6.95, ceiling −6, so 2^−1.5 ≈ 0.354.
        // The 0.01 floor avoids log2 of zero.
        res = Math.Clamp(MathF.Pow(2, MathF.Ceiling(MathF.Log2(Math.Max(res, 0.01f)) * 4) / 4), 0.01f, 1f);
        if (_cache == null || _cacheVer != _ver || Math.Abs(_cacheRes - res) > 1e-4f || _cacheDoc != d)
        {
            var sw = Stopwatch.StartNew();
            // The target size rounds up and is at least one pixel. A 3000-wide document at 0.354
            // gets a 1061-pixel-wide surface.
            int tw = Math.Max(1, (int)Math.Ceiling(d.Width * res)), th = Math.Max(1, (int)Math.Ceiling(d.Height * res));
            using var srf = SKSurface.Create(new SKImageInfo(tw, th, SKColorType.Bgra8888, SKAlphaType.Premul));
            // If the surface cannot be created, the document is rendered straight into the view
            // canvas without caching, so this frame still shows it.
            if (srf == null)
            {
                S.Renderer.Render(c, d, true);
                return;
            }
            srf.Canvas.Clear(SKColors.Transparent);
            // Scales document units onto the smaller surface, so the renderer draws in document
            // coordinates.
            srf.Canvas.Scale((float)tw / d.Width, (float)th / d.Height);
            S.Renderer.Render(srf.Canvas, d, true);
            srf.Canvas.Flush();
            // The old snapshot is disposed only after the new render has finished.
            _cache?.Dispose();
            _cache = srf.Snapshot();
            _cacheVer = _ver; _cacheRes = res; _cacheDoc = d;
            LastRenderMs = sw.Elapsed.TotalMilliseconds;
        }
        c.Save();
        // Stretches the reduced cache back to document units, undoing the downscale from the
        // surface.
        c.Scale((float)d.Width / _cache.Width, (float)d.Height / _cache.Height);
        // At two or more device pixels per document unit, nearest sampling shows crisp pixels.
        // Below that, medium filtering smooths the reduced image.
        using var p = new SKPaint { FilterQuality = Zoom * dpi >= 2 ? SKFilterQuality.None : SKFilterQuality.Medium };
        c.DrawImage(_cache, 0, 0, p);
        c.Restore();
    }

    // ——— súradnice ———
    public SKPoint ToDoc(Point p) => new((float)((p.X - Pan.X) / Zoom), (float)((p.Y - Pan.Y) / Zoom));
    public SKPoint ToScreen(double x, double y) => new((float)(Pan.X + x * Zoom), (float)(Pan.Y + y * Zoom));

    /// <summary>
    /// Sizes and centers the page inside the control, then notifies ViewChanged.
    /// </summary>
    public void FitToView()
    {
        double w = ActualWidth, h = ActualHeight;
        // A size under 10 units means layout has not settled, so the view is left alone.
        if (w < 10 || h < 10) return;
        // Leaves a 48-unit margin split over both sides. A 1048×748 view with a 1000×500 document
        // gives Zoom 1 and Pan (24,124).
        Zoom = Math.Min((w - 48) / S.Doc.Width, (h - 48) / S.Doc.Height);
        Zoom = Math.Clamp(Zoom, 0.02, 32);
        Pan = new SKPoint((float)((w - S.Doc.Width * Zoom) / 2), (float)((h - S.Doc.Height * Zoom) / 2));
        Invalidate();
        ViewChanged?.Invoke();
    }

    /// <summary>
    /// Zooms while keeping the document point under `around` (by default the view center) at the
    /// same screen spot; Pan is solved from that point after Zoom changes.
    /// </summary>
    public void SetZoom(double z, Point? around = null)
    {
        z = Math.Clamp(z, 0.02, 32);
        var p = around ?? new Point(ActualWidth / 2, ActualHeight / 2);
        var doc = ToDoc(p);
        Zoom = z;
        Pan = new SKPoint((float)(p.X - doc.X * Zoom), (float)(p.Y - doc.Y * Zoom));
        Invalidate();
        ViewChanged?.Invoke();
    }

    // ——— vykreslenie ———
    private void OnPaint(object? sender, SKPaintSurfaceEventArgs e)
    {
        // Draws in layout units after scaling by the device ratio. The document stack goes first
        // inside a clip and transform, then screen-space overlays follow in a set order, each on
        // top of the last.
        var c = e.Surface.Canvas;
        c.Clear(new SKColor(11, 11, 15));
        var d = S.Doc;
        // Ratio of surface pixels to layout units. At 150% display scaling, a 1000-unit-wide
        // control yields 1500 pixels and dpi 1.5.
        float dpi = (float)(e.Info.Width / Math.Max(1, ActualWidth));
        c.Scale(dpi);

        // Screen rectangle covered by the page. The checkerboard, clip, border, grid and crop
        // dimming all use it.
        var doc = new SKRect(Pan.X, Pan.Y, Pan.X + (float)(d.Width * Zoom), Pan.Y + (float)(d.Height * Zoom));
        using (var chk = new SKPaint { Shader = Checker() }) c.DrawRect(doc, chk);

        c.Save();
        // Clip, then translate and scale, so the composite, erase preview, clone overlay and mask
        // tint are all drawn in document units and stay inside the page.
        c.ClipRect(doc);
        c.Translate(Pan.X, Pan.Y);
        c.Scale((float)Zoom);
        DrawComposite(c, d, dpi);

        // The eraser preview exists only for image-layer erasing. Its width is the brush size in
        // document units, matching what EndStroke erases.
        if (_erasePath != null && _strokeLayer != null)
        {
            using var ep = new SKPaint { Color = new SKColor(255, 77, 94, 110), Style = SKPaintStyle.Stroke,
                StrokeWidth = (float)Options.BrushSize, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round, IsAntialias = true };
            c.DrawPath(_erasePath, ep);
        }

        // — prekrytie klonovania, ktoré kreslí do obrazovky (prepočítanej natvrdo do dokumentových súradníc) —
        if (_cloneOverlay != null)
        {
            // During mask painting the overlay passes through a color matrix filter. For clone and
            // heal it is drawn unfiltered, so the cloned pixels themselves show.
            using var p = _drag == Drag.MaskPaint
                ? new SKPaint { FilterQuality = SKFilterQuality.High, ColorFilter = SKColorFilter.CreateColorMatrix(
                    new float[] { 0, 0, 0, 0, 1, 0, 0, 0, 0, 0.30f, 0, 0, 0, 0, 0.36f, 0, 0, 0, 0.6f, 0 }) }
                : new SKPaint { FilterQuality = SKFilterQuality.High };
            c.DrawBitmap(_cloneOverlay, 0, 0, p);
        }

        // — červený prekryv masky aktívnej vrstvy, presne zarovnaný s vrstvou —
        if (S.ShowMask && S.Active is { } mlAct && mlAct.Mask?.File is string mf
            && S.Renderer.File(S.Doc, mf) is { } mb)
        {
            // The mask tint needs ShowMask, a mask file on the active layer and a bitmap the
            // renderer can load.
            c.Save();
            // Rebuilds the layer transform so the mask lines up with the layer's pixels: X and Y
            // as the center, then rotation, then scale with flips as negative factors, then a
            // shift by half the natural size.
            c.Translate((float)mlAct.X, (float)mlAct.Y);
            c.RotateDegrees((float)mlAct.RotationDeg);
            c.Scale((float)(mlAct.ScaleX * (mlAct.FlipX ? -1 : 1)), (float)(mlAct.ScaleY * (mlAct.FlipY ? -1 : 1)));
            c.Translate((float)(-mlAct.NaturalWidth / 2), (float)(-mlAct.NaturalHeight / 2));
            using var mp = new SKPaint
            {
                ColorFilter = SKColorFilter.CreateColorMatrix(
                    new float[] { 0, 0, 0, 0, 1, 0, 0, 0, 0, 0.30f, 0, 0, 0, 0, 0.36f, 0, 0, 0, -0.55f, 0.55f }),
                FilterQuality = SKFilterQuality.High,
            };
            // The mask is stretched to the layer's natural size, whatever its own pixel size.
            c.DrawBitmap(mb, new SKRect(0, 0, (float)mlAct.NaturalWidth, (float)mlAct.NaturalHeight), mp);
            c.Restore();
        }

        // Back in layout units. Everything below is placed with ToScreen, or with Pan and Zoom
        // applied by hand.
        c.Restore();

        using (var border = new SKPaint { Color = new SKColor(42, 42, 54), Style = SKPaintStyle.Stroke, StrokeWidth = 1 })
            c.DrawRect(doc, border);

        // The grid is drawn only when its lines would be over 4 units apart on screen. For
        // example, a step of 10 needs Zoom above 0.4.
        if (Options.ShowGrid && Options.GridStep > 1 && Zoom * Options.GridStep > 4)
        {
            using var g = new SKPaint { Color = new SKColor(255, 255, 255, 28), StrokeWidth = 1 };
            // The +0.5 bound keeps the final line at the page edge despite accumulated
            // floating-point error.
            for (double x = 0; x <= d.Width + 0.5; x += Options.GridStep)
            {
                float sx = Pan.X + (float)(x * Zoom);
                c.DrawLine(sx, doc.Top, sx, doc.Bottom, g);
            }
            for (double y = 0; y <= d.Height + 0.5; y += Options.GridStep)
            {
                float sy = Pan.Y + (float)(y * Zoom);
                c.DrawLine(doc.Left, sy, doc.Right, sy, g);
            }
        }
        // Guides span the whole view rather than only the page rectangle.
        foreach (var gd in d.Guides)
        {
            using var gp = new SKPaint { Color = new SKColor(0, 194, 255, 200), StrokeWidth = 1 };
            if (gd.Vertical) { float sx = Pan.X + (float)(gd.Pos * Zoom); c.DrawLine(sx, 0, sx, (float)ActualHeight, gp); }
            else { float sy = Pan.Y + (float)(gd.Pos * Zoom); c.DrawLine(0, sy, (float)ActualWidth, sy, gp); }
        }

        DrawPenPaths(c, d);

        // An outline path (the committed selection or the marquee being drawn) takes priority over
        // a raster selection. Solid white under dashed black with a moving phase shows on any
        // background.
        var liveMarquee = S.SelectionPath ?? _marquee;
        if (liveMarquee != null)
        {
            using var m = new SKPath(liveMarquee);
            m.Transform(SKMatrix.CreateScaleTranslation((float)Zoom, (float)Zoom, Pan.X, Pan.Y));
            using var p1 = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Stroke, StrokeWidth = 1, IsAntialias = true };
            using var p2 = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Stroke, StrokeWidth = 1, IsAntialias = true,
                PathEffect = SKPathEffect.CreateDash(new[] { 5f, 5f }, (float)_antsPhase) };
            c.DrawPath(m, p1);
            c.DrawPath(m, p2);
        }
        else if (S.Selection != null)
        {
            // Selections without an outline, such as wand or inverted masks, draw the mask bitmap
            // through a translucent paint in document units.
            using var gp = new SKPaint { Color = new SKColor(76, 141, 255, 90), BlendMode = SKBlendMode.SrcOver };
            c.Save();
            c.Translate(Pan.X, Pan.Y);
            c.Scale((float)Zoom);
            c.DrawBitmap(S.Selection, 0, 0, gp);
            c.Restore();
        }

        // The even-odd path of page rect plus crop rect fills only the area outside the crop,
        // dimming what will be cut. Thirds lines and four corner squares follow.
        if (_crop is { } r)
        {
            var sr = new SKRect(Pan.X + r.Left * (float)Zoom, Pan.Y + r.Top * (float)Zoom,
                Pan.X + r.Right * (float)Zoom, Pan.Y + r.Bottom * (float)Zoom);
            using var dim = new SKPaint { Color = new SKColor(0, 0, 0, 140) };
            using var path = new SKPath();
            path.AddRect(doc);
            path.AddRect(sr);
            path.FillType = SKPathFillType.EvenOdd;
            c.DrawPath(path, dim);
            using var wp = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f };
            c.DrawRect(sr, wp);
            using var tp = new SKPaint { Color = new SKColor(255, 255, 255, 80), Style = SKPaintStyle.Stroke, StrokeWidth = 1 };
            for (int i = 1; i < 3; i++)
            {
                c.DrawLine(sr.Left + sr.Width * i / 3, sr.Top, sr.Left + sr.Width * i / 3, sr.Bottom, tp);
                c.DrawLine(sr.Left, sr.Top + sr.Height * i / 3, sr.Right, sr.Top + sr.Height * i / 3, tp);
            }
            // Only four points are passed, so the rotation-knob branch of DrawHandles is not
            // reached.
            DrawHandles(c, new[] { new SKPoint(sr.Left, sr.Top), new SKPoint(sr.Right, sr.Top), new SKPoint(sr.Right, sr.Bottom), new SKPoint(sr.Left, sr.Bottom) }, false);
        }
        else if (_tool == Tool.Move && S.MultiSelect)
        {
            // — okraj každej označenej vrstvy + spoločný ohraničovací rámček —
            var shown = S.Selected.Where(x => x.Visible && x.Kind != "group" && x.Kind != "adjust").ToList();
            // Each visible selected layer, except groups and adjustments, gets a thin box. The
            // dashed box enclosing all of them follows.
            foreach (var l in shown)
            {
                var (lx, ly, lw, lh) = Editing.Box(l);
                var p1 = ToScreen(lx, ly);
                var p2 = ToScreen(lx + lw, ly + lh);
                using var dp = new SKPaint { Color = new SKColor(76, 141, 255, 120), Style = SKPaintStyle.Stroke, StrokeWidth = 1, IsAntialias = true };
                c.DrawRect(new SKRect(p1.X, p1.Y, p2.X, p2.Y), dp);
            }
            // The common box is drawn only when at least one layer remains after filtering.
            if (shown.Count > 0)
            {
                var (bx, by, bw, bh) = Editing.BoxOf(shown);
                var p1 = ToScreen(bx, by);
                var p2 = ToScreen(bx + bw, by + bh);
                using var rp = new SKPaint { Color = new SKColor(76, 141, 255), Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f,
                    IsAntialias = true, PathEffect = SKPathEffect.CreateDash(new[] { 6f, 4f }, 0) };
                c.DrawRect(new SKRect(p1.X, p1.Y, p2.X, p2.Y), rp);
            }
        }
        else if (_tool == Tool.Perspective && S.Active is { } pl && pl.Visible && pl.NaturalWidth > 0)
        {
            // Perspective mode outlines the four warped corners as a closed quad with round
            // handles. OnDown hit-tests these same points within 10 units.
            var corners = CornerPoints(pl);
            using var pp = new SKPaint { Color = new SKColor(200, 107, 255), Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, IsAntialias = true };
            using (var quad = new SKPath())
            {
                quad.MoveTo(corners[0]);
                for (int i = 1; i < 4; i++) quad.LineTo(corners[i]);
                quad.Close();
                c.DrawPath(quad, pp);
            }
            using var hp = new SKPaint { Color = SKColors.White, IsAntialias = true };
            foreach (var p in corners) { c.DrawCircle(p, 6, hp); c.DrawCircle(p, 6, pp); }
        }
        else if (_tool == Tool.Move && S.Active is { } l2 && l2.Visible)
        {
            // Text layers are measured before their corners are read, the same step OnDown takes
            // before hit-testing handles.
            if (l2.Kind == "text") Renderer.MeasureText(l2);
            var pts = Editing.Corners(l2).Select(p => ToScreen(p.X, p.Y)).ToArray();
            using var bp = new SKPaint { Color = new SKColor(76, 141, 255), Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, IsAntialias = true };
            using var path = new SKPath();
            path.MoveTo(pts[0]);
            for (int i = 1; i < 4; i++) path.LineTo(pts[i]);
            path.Close();
            c.DrawPath(path, bp);
            // Draws the nine handles from HandlePoints. OnDown hit-tests the same points within 8
            // units.
            DrawHandles(c, HandlePoints(pts), true);
        }

        // — náhľad gradientu —
        if (_drag == Drag.Gradient)
        {
            // Preview line from the press point to the cursor: white over a wider translucent dark
            // line, so it shows on light and dark images.
            var a = ToScreen(_downDoc.X, _downDoc.Y);
            var b = ToScreen(_mouseDoc.X, _mouseDoc.Y);
            using var p = new SKPaint { Color = SKColors.White, StrokeWidth = 2, IsAntialias = true };
            using var p2 = new SKPaint { Color = SKColors.Black.WithAlpha(120), StrokeWidth = 4, IsAntialias = true };
            c.DrawLine(a, b, p2);
            c.DrawLine(a, b, p);
            c.DrawCircle(a, 4, p);
            c.DrawCircle(b, 4, p);
        }

        // — značka zdroja klonovania —
        if ((_tool == Tool.Clone || _tool == Tool.Heal) && _cloneSource is { } cs)
        {
            // Source marker for clone and heal, a circle with a cross at the chosen source point.
            var sp = ToScreen(cs.X, cs.Y);
            using var cp = new SKPaint { Color = new SKColor(62, 213, 152), Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, IsAntialias = true };
            c.DrawCircle(sp, 6, cp);
            c.DrawLine(sp.X - 9, sp.Y, sp.X + 9, sp.Y, cp);
            c.DrawLine(sp.X, sp.Y - 9, sp.X, sp.Y + 9, cp);
            // — náhľad, odkiaľ sa teraz ťahá (pri zarovnanom zdroji sa hýbe s kurzorom) —
            if (_drag == Drag.Clone)
            {
                // Where the source is now: the source plus the cursor's offset from the anchor.
                // This is the same offset CloneDab samples with.
                var cur = new SKPoint(cs.X + (_mouseDoc.X - _cloneAnchor.X), cs.Y + (_mouseDoc.Y - _cloneAnchor.Y));
                var curPt = ToScreen(cur.X, cur.Y);
                using var gp = new SKPaint { Color = new SKColor(62, 213, 152, 160), Style = SKPaintStyle.Stroke, StrokeWidth = 1,
                    PathEffect = SKPathEffect.CreateDash(new[] { 4f, 4f }, 0) };
                c.DrawCircle(curPt, (float)(Options.BrushSize * Zoom / 2), gp);
            }
        }

        // Rulers go above the page overlays and below the brush cursor.
        if (Options.ShowRulers) DrawRulers(c, d);

        // — kurzor štetca —
        if ((_tool == Tool.Brush || _tool == Tool.Eraser || _tool == Tool.Clone || _tool == Tool.Heal) && IsMouseOver)
        {
            // The brush outline radius is half the brush size times Zoom. A white circle plus a
            // slightly larger dark one keeps it visible.
            var p = ToScreen(_mouseDoc.X, _mouseDoc.Y);
            float br = (float)(Options.BrushSize * Zoom / 2);
            using var w = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Stroke, StrokeWidth = 1, IsAntialias = true };
            using var bl = new SKPaint { Color = SKColors.Black.WithAlpha(120), Style = SKPaintStyle.Stroke, StrokeWidth = 1, IsAntialias = true };
            c.DrawCircle(p, br, w);
            c.DrawCircle(p, br + 1, bl);
        }
    }

    /// <summary>
    /// Paints both ruler bands with labeled ticks at a zoom-dependent spacing, plus the cursor
    /// position marks.
    /// </summary>
    private void DrawRulers(SKCanvas c, Document d)
    {
        float W = (float)ActualWidth, H = (float)ActualHeight;
        using var bg = new SKPaint { Color = new SKColor(26, 28, 36) };
        using var tick = new SKPaint { Color = new SKColor(74, 78, 92), StrokeWidth = 1 };
        using var text = new SKPaint { Color = new SKColor(154, 160, 176), TextSize = 9, IsAntialias = true };
        c.DrawRect(0, 0, W, RulerSize, bg);
        c.DrawRect(0, 0, RulerSize, H, bg);
        c.DrawLine(0, RulerSize, W, RulerSize, tick);
        c.DrawLine(RulerSize, 0, RulerSize, H, tick);
        // Uses the first step whose on-screen spacing reaches 60 units. At Zoom 0.5, 100 gives 50
        // and is skipped, while 200 gives 100 and is used. Past the table, 10000 is the fallback.
        double[] steps = { 1, 2, 5, 10, 20, 25, 50, 100, 200, 250, 500, 1000, 2000, 5000 };
        double step = steps.FirstOrDefault(x => x * Zoom >= 60, 10_000);
        for (double x = 0; x <= d.Width + 0.5; x += step)
        {
            float sx = Pan.X + (float)(x * Zoom);
            // Ticks under the other ruler or past the view edge are skipped.
            if (sx < RulerSize || sx > W) continue;
            c.DrawLine(sx, RulerSize - 6, sx, RulerSize, tick);
            c.DrawText(((int)x).ToString(), sx + 2, 10, text);
        }
        for (double y = 0; y <= d.Height + 0.5; y += step)
        {
            float sy = Pan.Y + (float)(y * Zoom);
            if (sy < RulerSize || sy > H) continue;
            c.DrawLine(RulerSize - 6, sy, RulerSize, sy, tick);
            c.Save();
            // Vertical-ruler labels are drawn rotated −90° around a point just below their tick.
            c.Translate(9, sy + 2);
            c.RotateDegrees(-90);
            c.DrawText(((int)y).ToString(), 0, 0, text);
            c.Restore();
        }
        // — indikátor pozície kurzora —
        using var cp = new SKPaint { Color = new SKColor(76, 141, 255), StrokeWidth = 1 };
        // Marks the cursor's position on both rulers while the mouse is over the view.
        if (IsMouseOver)
        {
            var p = ToScreen(_mouseDoc.X, _mouseDoc.Y);
            c.DrawLine(p.X, 0, p.X, RulerSize, cp);
            c.DrawLine(0, p.Y, RulerSize, p.Y, cp);
        }
    }

    /// <summary>
    /// Checkerboard shader built once and shared by all instances. The 16-unit tile holds two
    /// 8-unit squares in a lighter shade and repeats in both directions.
    /// </summary>
    private static SKShader? _checker;
    private static SKShader Checker() => _checker ??= CreateChecker();
    private static SKShader CreateChecker()
    {
        using var bmp = new SKBitmap(16, 16);
        using var c = new SKCanvas(bmp);
        c.Clear(new SKColor(42, 42, 50));
        using var p = new SKPaint { Color = new SKColor(58, 58, 68) };
        c.DrawRect(0, 0, 8, 8, p);
        c.DrawRect(8, 8, 8, 8, p);
        return SKShader.CreateBitmap(bmp, SKShaderTileMode.Repeat, SKShaderTileMode.Repeat);
    }

    /// <summary>
    /// Expects four corners in order around the box. Returns corners 0–3, edge midpoints 4 (between
    /// 0 and 1) through 7 (between 3 and 0), and 8, a rotation knob 28 units beyond midpoint 4,
    /// away from the center.
    /// </summary>
    private static SKPoint[] HandlePoints(SKPoint[] c)
    {
        SKPoint Mid(SKPoint a, SKPoint b) => new((a.X + b.X) / 2, (a.Y + b.Y) / 2);
        var top = Mid(c[0], c[1]);
        // The center is the midpoint of the diagonal from corner 0 to corner 2, which holds for
        // any parallelogram, rotated or skewed.
        var center = Mid(c[0], c[2]);
        var outDir = top - center;
        float len = (float)Math.Sqrt(outDir.X * outDir.X + outDir.Y * outDir.Y);
        // When the box has collapsed and the direction length is near zero, the knob goes straight
        // up instead of dividing by zero.
        var rot = len > 0.01f ? new SKPoint(top.X + outDir.X / len * 28f, top.Y + outDir.Y / len * 28f) : new SKPoint(top.X, top.Y - 28);
        return new[] { c[0], c[1], c[2], c[3], Mid(c[0], c[1]), Mid(c[1], c[2]), Mid(c[2], c[3]), Mid(c[3], c[0]), rot };
    }

    /// <summary>
    /// Draws a square for each point except index 8, which becomes a circle joined to handle 4 by a
    /// line. Callers passing four points get squares only.
    /// </summary>
    private static void DrawHandles(SKCanvas c, SKPoint[] pts, bool withRotate)
    {
        using var fill = new SKPaint { Color = SKColors.White, IsAntialias = true };
        using var edge = new SKPaint { Color = new SKColor(76, 141, 255), Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, IsAntialias = true };
        for (int i = 0; i < pts.Length; i++)
        {
            if (i == 8)
            {
                c.DrawLine(pts[4], pts[8], edge);
                c.DrawCircle(pts[8], 5, fill);
                c.DrawCircle(pts[8], 5, edge);
            }
            else
            {
                var r = new SKRect(pts[i].X - 4.5f, pts[i].Y - 4.5f, pts[i].X + 4.5f, pts[i].Y + 4.5f);
                c.DrawRect(r, fill);
                c.DrawRect(r, edge);
            }
        }
    }

    #region Pero / cesty

    /// <summary>
    /// Looks the active path up by id on each access, so it returns null once that id is no longer
    /// in the document.
    /// </summary>
    public PenPath? ActivePath => ActivePathId == null ? null : S.Doc.Paths.FirstOrDefault(p => p.Id == ActivePathId);

    /// <summary>
    /// Pen press. Hitting part of the active path edits it; otherwise the click appends a node or
    /// starts a new path. The mouse is captured and PenDrag handles the drag.
    /// </summary>
    private void PenDown(SKPoint doc)
    {
        // Turns 7 screen units of hit tolerance into document units; at Zoom 2 that is 3.5.
        double tol = 7.0 / Math.Max(0.02, Zoom);
        var p = ActivePath;
        _penLast = doc;
        if (p != null && PenPaths.Hit(p, doc.X, doc.Y, tol) is var (node, part))
        {
            // Clicking the first anchor of an open path with at least two nodes closes it, with no
            // drag.
            if (node == 0 && part == 0 && !p.Closed && p.Nodes.Count >= 2)
            {
                S.Edit("Uzavriet cestu", dd => { var pp = dd.Paths.FirstOrDefault(x => x.Id == p.Id); if (pp != null) pp.Closed = true; });
                S.Say("Cesta uzavreta - v paneli vlastnosti: Na vyber / Na tvar.");
                PathsChanged?.Invoke();
                return;
            }
            // Alt-click on an anchor collapses both handles onto it, making a corner.
            if (part == 0 && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            {
                S.Edit("Roh cesty", d =>
                {
                    var pp = d.Paths.FirstOrDefault(x => x.Id == p.Id);
                    if (pp == null) return;
                    var n = pp.Nodes[node];
                    n.InX = n.OutX = n.X;
                    n.InY = n.OutY = n.Y;
                });
                return;
            }
            // An empty edit tagged with the path id is issued before the drag changes the node in
            // place. OnUp later calls History.Break.
            S.Edit("Uprava cesty", d => { }, "pen:" + p.Id);
            _penNode = node;
            _penPart = part;
            _drag = Drag.Pen;
            CaptureMouse();
            return;
        }
        // With no active path, or a closed one, a new path starts with the click as its first
        // node. Otherwise the click appends a corner node.
        if (p == null || p.Closed)
        {
            var np = PenPaths.Create("Cesta " + (S.Doc.Paths.Count + 1));
            np.Nodes.Add(PathNode.Corner(doc.X, doc.Y));
            S.Edit("Nova cesta", dd => dd.Paths.Add(np), "pen:" + np.Id);
            ActivePathId = np.Id;
            _penNode = 0;
        }
        else
        {
            S.Edit("Bod cesty", d => d.Paths.First(x => x.Id == p.Id).Nodes.Add(PathNode.Corner(doc.X, doc.Y)), "pen:" + p.Id);
            _penNode = p.Nodes.Count - 1;
        }
        // Part 3 marks a newly placed node; dragging it before release pulls out smooth handles.
        _penPart = 3;
        _drag = Drag.Pen;
        CaptureMouse();
        PathsChanged?.Invoke();
    }

    private void PenDrag(SKPoint doc)
    {
        var p = ActivePath;
        if (p == null || _penNode < 0 || _penNode >= p.Nodes.Count) return;
        var n = p.Nodes[_penNode];
        bool alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        switch (_penPart)
        {
            // The anchor moves by the step since the previous event.
            case 0: n.Move(doc.X - _penLast.X, doc.Y - _penLast.Y); break;
            case 1:
                n.InX = doc.X; n.InY = doc.Y;
                // Handles mirror through the anchor unless Alt is held. Anchor (10,10) with the in
                // handle at (4,7) puts the out handle at (16,13).
                if (!alt) { n.OutX = 2 * n.X - doc.X; n.OutY = 2 * n.Y - doc.Y; }
                break;
            case 2:
                n.OutX = doc.X; n.OutY = doc.Y;
                if (!alt) { n.InX = 2 * n.X - doc.X; n.InY = 2 * n.Y - doc.Y; }
                break;
            case 3:
                // A new node turns smooth only after the cursor moves more than 1.5 screen units
                // (Manhattan distance), so a plain click leaves a corner.
                if (Math.Abs(doc.X - n.X) + Math.Abs(doc.Y - n.Y) > 1.5 / Zoom) n.SetSmooth(doc.X, doc.Y);
                break;
        }
        _penLast = doc;
        Editing.Touch(S.Doc);
    }

    /// <summary>
    /// Backspace or Delete in pen mode removes the last node and reopens the path. With one node or
    /// none left, it deletes the whole path and clears the active id instead.
    /// </summary>
    private void DeleteLastPenNode()
    {
        var p = ActivePath;
        if (p == null) return;
        if (p.Nodes.Count <= 1)
        {
            S.Edit("Zmazat cestu", d => d.Paths.RemoveAll(x => x.Id == p.Id));
            ActivePathId = null;
        }
        else S.Edit("Zmazat bod cesty", d => { var pp = d.Paths.First(x => x.Id == p.Id); pp.Nodes.RemoveAt(pp.Nodes.Count - 1); pp.Closed = false; });
        PathsChanged?.Invoke();
    }

    /// <summary>
    /// Outside the pen tool only the active path is outlined. With the pen tool every path is
    /// drawn, and the active one also gets anchors, handle stems and a rubber band.
    /// </summary>
    private void DrawPenPaths(SKCanvas c, Document d)
    {
        if (d.Paths.Count == 0) return;
        bool penTool = _tool == Tool.Pen;
        foreach (var p in d.Paths)
        {
            bool active = p.Id == ActivePathId;
            if (!penTool && !active) continue;
            if (p.Nodes.Count == 0) continue;
            // Goes through PenPaths.ToSvg and SKPath parsing, then scales by Zoom and offsets by
            // Pan into layout units. A null parse result skips the path.
            using var path = SKPath.ParseSvgPathData(PenPaths.ToSvg(p, 0, 0, 1, 1));
            if (path == null) continue;
            path.Transform(SKMatrix.CreateScaleTranslation((float)Zoom, (float)Zoom, Pan.X, Pan.Y));
            using var line = new SKPaint { Color = active ? new SKColor(76, 141, 255) : new SKColor(154, 164, 184, 170),
                Style = SKPaintStyle.Stroke, StrokeWidth = active ? 1.8f : 1.2f, IsAntialias = true };
            c.DrawPath(path, line);
            if (!active || !penTool) continue;
            using var white = new SKPaint { Color = SKColors.White, IsAntialias = true };
            using var stem = new SKPaint { Color = new SKColor(76, 141, 255, 200), StrokeWidth = 1, IsAntialias = true };
            for (int i = 0; i < p.Nodes.Count; i++)
            {
                var n = p.Nodes[i];
                var a = ToScreen(n.X, n.Y);
                // Smooth nodes show both handles as circles on stems; corner nodes show only the
                // square anchor.
                if (!n.IsCorner)
                {
                    var i2 = ToScreen(n.InX, n.InY);
                    var o2 = ToScreen(n.OutX, n.OutY);
                    c.DrawLine(a, i2, stem);
                    c.DrawLine(a, o2, stem);
                    c.DrawCircle(i2, 3.5f, white);
                    c.DrawCircle(i2, 3.5f, line);
                    c.DrawCircle(o2, 3.5f, white);
                    c.DrawCircle(o2, 3.5f, line);
                }
                var r = new SKRect(a.X - 4, a.Y - 4, a.X + 4, a.Y + 4);
                // The first anchor of an open path is filled blue; clicking that node closes the
                // path.
                using var node = new SKPaint { Color = i == 0 && !p.Closed ? new SKColor(76, 141, 255) : SKColors.White, IsAntialias = true };
                c.DrawRect(r, node);
                c.DrawRect(r, line);
            }
            // A rubber band from the last node's out handle to the cursor previews the next
            // segment, only while idle and with the mouse over the view.
            if (!p.Closed && _drag == Drag.None && IsMouseOver)
            {
                var last = p.Nodes[^1];
                using var rb = new SKPaint { Color = new SKColor(76, 141, 255, 150), Style = SKPaintStyle.Stroke, StrokeWidth = 1,
                    IsAntialias = true, PathEffect = SKPathEffect.CreateDash(new[] { 4f, 4f }, 0) };
                c.DrawLine(ToScreen(last.OutX, last.OutY), ToScreen(_mouseDoc.X, _mouseDoc.Y), rb);
            }
        }
    }

    /// <summary>Prenesie cestu do výberu.</summary>
    public void PathToSelection(PenPath p)
    {
        using var path = SKPath.ParseSvgPathData(PenPaths.ToSvg(p, 0, 0, 1, 1));
        if (path == null) return;
        // Closes the path before rasterizing, so an open path still gives a filled area. The mask
        // uses the current feather, and a copy of the path becomes the outline because the parsed
        // one is disposed here.
        path.Close();
        var mask = Raster.PathMask(S.Doc.Width, S.Doc.Height, path, (float)Options.Feather);
        S.SetSelection(mask, new SKPath(path));
        S.Say("Vyber z cesty " + p.Name + ".");
    }

    #endregion

    #region Interakcia

    /// <summary>
    /// Handles a press in priority order: panning, ruler guides, pen, grabbing an existing guide,
    /// then the current tool. Only the left button reaches the tool switch.
    /// </summary>
    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        Focus();
        var sp = e.GetPosition(this);
        var doc = ToDoc(sp);
        _downDoc = _lastDoc = doc;
        // Press position in both spaces. Panning uses the screen one as its moving reference.
        _downScreen = new SKPoint((float)sp.X, (float)sp.Y);

        // The middle button, the Hand tool or a held Space key pans, whatever the tool.
        if (e.ChangedButton == MouseButton.Middle || _tool == Tool.Hand || Keyboard.IsKeyDown(Key.Space))
        {
            _drag = Drag.Pan;
            CaptureMouse();
            return;
        }

        // — vodidlá z pravítka —
        if (Options.ShowRulers && e.ChangedButton == MouseButton.Left && (sp.X < RulerSize || sp.Y < RulerSize))
        {
            // A press on the left ruler makes a vertical guide at the cursor's x; on the top
            // ruler, a horizontal guide at its y. It goes straight into the document and is
            // committed as an edit on release.
            _dragGuide = new Guide { Vertical = sp.X < RulerSize, Pos = sp.X < RulerSize ? doc.X : doc.Y };
            _newGuide = true;
            S.Doc.Guides.Add(_dragGuide);
            _drag = Drag.Guide;
            CaptureMouse();
            Invalidate();
            return;
        }
        if (Options.ShowRulers && e.ChangedButton == MouseButton.Right && (sp.X < RulerSize || sp.Y < RulerSize))
        {
            // Right-click on a ruler removes all guides as one edit.
            if (S.Doc.Guides.Count > 0) S.Edit("Zmazat vodidla", d => d.Guides.Clear());
            return;
        }

        if (e.ChangedButton == MouseButton.Left && _tool == Tool.Pen)
        {
            PenDown(doc);
            return;
        }

        if (e.ChangedButton == MouseButton.Left && _tool is Tool.Move or Tool.Crop)
        {
            // The Move and Crop tools grab a guide within 5 screen units of the press before the
            // tool itself runs.
            var gd = S.Doc.Guides.FirstOrDefault(x =>
                Math.Abs((x.Vertical ? ToScreen(x.Pos, 0).X : ToScreen(0, x.Pos).Y) - (x.Vertical ? sp.X : sp.Y)) <= 5);
            if (gd != null) { _dragGuide = gd; _newGuide = false; _drag = Drag.Guide; CaptureMouse(); return; }
        }

        if (e.ChangedButton != MouseButton.Left) return;
        // Capture keeps moves coming while dragging outside the control. One-shot tools release it
        // right away.
        CaptureMouse();

        switch (_tool)
        {
            case Tool.Move:
                // Handles are tested before layer picking, so a handle outside the layer's pixels
                // still wins.
                if (S.Active is { Visible: true } act)
                {
                    if (act.Kind == "text") Renderer.MeasureText(act);
                    var hp = HandlePoints(Editing.Corners(act).Select(p => ToScreen(p.X, p.Y)).ToArray());
                    for (int i = 0; i < hp.Length; i++)
                    {
                        // The handle hit box is ±8 screen units around each point.
                        if (Math.Abs(hp[i].X - sp.X) <= 8 && Math.Abs(hp[i].Y - sp.Y) <= 8)
                        {
                            _handle = i;
                            _dragLayer = act;
                            _start = (act.X, act.Y, act.ScaleX, act.ScaleY, act.RotationDeg);
                            _startSkew = (act.SkewX, act.SkewY);
                            // Ctrl on an edge handle (4–7) skews, handle 8 rotates, and any other
                            // handle scales.
                            bool skew = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && i is >= 4 and <= 7;
                            _drag = i == 8 ? Drag.Rotate : skew ? Drag.Skew : Drag.Scale;
                            // Pushes the pre-drag document to history before OnMove changes the
                            // layer in place. OnUp calls History.Break.
                            S.History.Push(S.Doc, i == 8 ? "Otocit" : skew ? "Skosit" : "Zmenit velkost");
                            return;
                        }
                    }
                }
                // — výber/presun vrstvy pod kurzorom —
                var l = Editing.LayerAt(S.Doc, doc.X, doc.Y);
                if (l?.Kind == "text") Renderer.MeasureText(l);
                if (l != null)
                {
                    bool multi = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
                    // — Ctrl prepne vrstvu; bez Ctrl klik na neoznačenú vrstvu zahodí zvyšok výberu,
                    //    klik na už označenú vrstvu výber zachová —
                    if (multi) S.ToggleSelect(l.Id);
                    else if (!S.SelectedIds.Contains(l.Id)) S.Select(l.Id);
                    else if (l.Id != S.ActiveLayerId) S.SelectedIds.Add(l.Id);
                    // Start state: the dragged layer's transform and each selected layer's
                    // position, used by OnMove's delta math.
                    _dragLayer = l;
                    _start = (l.X, l.Y, l.ScaleX, l.ScaleY, l.RotationDeg);
                    _startMulti.Clear();
                    foreach (var z in S.Selected) _startMulti[z.Id] = (z.X, z.Y);
                    _drag = Drag.Move;
                    S.History.Push(S.Doc, S.MultiSelect ? "Presun vrstiev" : "Presun");
                }
                else
                {
                    // A click on empty canvas clears the layer selection and ends the gesture.
                    S.Select(null);
                    _drag = Drag.None;
                    ReleaseMouseCapture();
                }
                break;

            case Tool.Crop:
                // A press inside the existing crop moves it; a press anywhere else starts a new
                // zero-size rectangle.
                if (_crop is { } exR && exR.Contains(doc))
                {
                    _drag = Drag.CropMove;
                }
                else
                {
                    _crop = new SKRect(doc.X, doc.Y, doc.X, doc.Y);
                    _drag = Drag.Crop;
                }
                break;

            case Tool.SelectRect:
            case Tool.SelectEllipse:
            case Tool.Lasso:
            case Tool.MagnetLasso:
                // The magnetic lasso builds the edge map from the current render at press time and
                // snaps the first point as well.
                if (_tool == Tool.MagnetLasso) { BuildEdgeMap(); doc = Magnet(doc); }
                _marquee = new SKPath();
                _marquee.MoveTo(doc);
                _drag = Drag.Marquee;
                break;

            case Tool.Wand:
                Wand(doc);
                ReleaseMouseCapture();
                break;

            case Tool.Brush:
            case Tool.Eraser:
                StartStroke(doc);
                break;

            case Tool.Clone:
            case Tool.Heal:
                // Alt-click sets the source and clears the anchor, so the next stroke re-anchors
                // at its own press point.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
                {
                    _cloneSource = doc;
                    _cloneAnchorSet = false;
                    S.Say($"Zdroj nastaveny ({(int)doc.X}, {(int)doc.Y})");
                    ReleaseMouseCapture();
                }
                else
                    StartClone(doc);
                break;

            case Tool.Text:
            {
                Layer? nl = null;
                // The text layer is created inside the edit, and its reference escapes through nl
                // so it can be selected and passed to TextCreated.
                S.Edit("Text", d =>
                {
                    nl = Editing.AddTextLayer(d, "Text");
                    nl.X = doc.X;
                    nl.Y = doc.Y;
                });
                S.Select(nl!.Id);
                // After placement the tool becomes Move, which also clears any crop rectangle.
                Tool = Tool.Move;
                TextCreated?.Invoke(nl);
                ReleaseMouseCapture();
                break;
            }

            case Tool.Shape:
                _drag = Drag.Shape;
                break;

            case Tool.Gradient:
                _drag = Drag.Gradient;
                break;

            case Tool.Perspective:
            {
                var pl = S.Active;
                // Layers without a natural width are skipped. Otherwise default corners are added
                // if missing, and a corner within ±10 units starts a corner drag.
                if (pl == null || pl.NaturalWidth <= 0) { ReleaseMouseCapture(); break; }
                EnsureCorners(pl);
                var cps = CornerPoints(pl);
                for (int i = 0; i < 4; i++)
                {
                    if (Math.Abs(cps[i].X - sp.X) <= 10 && Math.Abs(cps[i].Y - sp.Y) <= 10)
                    {
                        _handle = i;
                        _dragLayer = pl;
                        _drag = Drag.Corner;
                        S.History.Push(S.Doc, "Perspektiva");
                        // This break leaves only the for loop; the switch's own break follows.
                        break;
                    }
                }
                break;
            }

            case Tool.Eyedropper:
                Pick(doc);
                ReleaseMouseCapture();
                break;

            case Tool.Fill:
                FillAt(doc);
                ReleaseMouseCapture();
                break;
        }
        Invalidate();
    }

    /// <summary>
    /// Updates the cursor position, applies the active drag mode, then bumps versions and repaints
    /// as needed.
    /// </summary>
    private void OnMove(object sender, MouseEventArgs e)
    {
        var sp = e.GetPosition(this);
        var doc = ToDoc(sp);
        // The cursor position is stored even with no drag running, for the brush cursor, gradient
        // preview, rulers and rubber band.
        _mouseDoc = doc;

        switch (_drag)
        {
            case Drag.Pan:
                // Panning adds the screen movement since the previous event, then makes this point
                // the new reference.
                Pan = new SKPoint(Pan.X + (float)sp.X - _downScreen.X, Pan.Y + (float)sp.Y - _downScreen.Y);
                _downScreen = new SKPoint((float)sp.X, (float)sp.Y);
                ViewChanged?.Invoke();
                break;

            case Drag.Move:
                if (_dragLayer != null && S.Doc.Find(_dragLayer.Id) is { } l)
                {
                    // The total offset from the press point is added to the start position, so
                    // rounding does not build up over many events.
                    double dx = doc.X - _downDoc.X, dy = doc.Y - _downDoc.Y;
                    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                    {
                        // Shift keeps only the larger axis of the offset.
                        if (Math.Abs(dx) > Math.Abs(dy)) dy = 0; else dx = 0;
                    }
                    double nx = _start.X + dx, ny = _start.Y + dy;
                    // The snap threshold is 6 screen units converted to document units, with Zoom
                    // floored at 0.05. The grid step is passed only while the grid is visible.
                    if (Options.Snap && !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
                        (nx, ny) = Editing.Snap(S.Doc, l, nx, ny, 6.0 / Math.Max(0.05, Zoom), Options.ShowGrid ? Options.GridStep : 0);
                    // — viacvrstvový presun —
                    if (_startMulti.Count > 1)
                    {
                        // Other selected layers get the dragged layer's final, possibly snapped,
                        // offset from their own start positions. Locked ones stay where they are.
                        double mdx = nx - _start.X, mdy = ny - _start.Y;
                        foreach (var kv in _startMulti)
                        {
                            if (kv.Key == l.Id) continue;
                            var o = S.Doc.Find(kv.Key);
                            if (o == null || o.Locked) continue;
                            o.X = kv.Value.X + mdx;
                            o.Y = kv.Value.Y + mdy;
                        }
                    }
                    l.X = nx;
                    l.Y = ny;
                }
                break;

            case Drag.Scale:
                if (_dragLayer != null && S.Doc.Find(_dragLayer.Id) is { } sl)
                {
                    // Both the press point and the current point are rotated by minus the rotation
                    // around the layer center, giving coordinates along the layer's own axes.
                    double rad = -_start.Rot * Math.PI / 180;
                    double Rx(double px, double py) => (px - _start.X) * Math.Cos(rad) - (py - _start.Y) * Math.Sin(rad);
                    double Ry(double px, double py) => (px - _start.X) * Math.Sin(rad) + (py - _start.Y) * Math.Cos(rad);
                    double x0 = Rx(_downDoc.X, _downDoc.Y), y0 = Ry(_downDoc.X, _downDoc.Y);
                    double x1 = Rx(doc.X, doc.Y), y1 = Ry(doc.X, doc.Y);
                    bool corner = _handle < 4;
                    bool keepProp = !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
                    if (corner && keepProp)
                    {
                        // A uniform corner scale uses the ratio of distances from the center.
                        // Pressing 100 units from the center and dragging to 150 turns a start
                        // scale of 2 into 3.
                        double f = Math.Sqrt(x1 * x1 + y1 * y1) / Math.Max(0.001, Math.Sqrt(x0 * x0 + y0 * y0));
                        sl.ScaleX = _start.Sx * f;
                        sl.ScaleY = _start.Sy * f;
                    }
                    else
                    {
                        // Edge handles 5 and 7 change X only, 4 and 6 change Y only. Corners with
                        // Shift change both axes independently.
                        bool onX = _handle is 5 or 7 || corner;
                        bool onY = _handle is 4 or 6 || corner;
                        // The per-axis ratio is floored at 0.02, so dragging past the center
                        // cannot flip or zero the scale. A press almost on the axis leaves that
                        // scale unchanged.
                        if (onX && Math.Abs(x0) > 0.001) sl.ScaleX = _start.Sx * Math.Max(0.02, x1 / x0);
                        if (onY && Math.Abs(y0) > 0.001) sl.ScaleY = _start.Sy * Math.Max(0.02, y1 / y0);
                    }
                }
                break;

            case Drag.Skew:
                if (_dragLayer != null && S.Doc.Find(_dragLayer.Id) is { } skl)
                {
                    double rad = -_start.Rot * Math.PI / 180;
                    // The drag offset is rotated into the layer's axes. Half the scaled size, at
                    // least 1, serves as the lever arm.
                    double dxw = doc.X - _downDoc.X, dyw = doc.Y - _downDoc.Y;
                    double lx = dxw * Math.Cos(rad) - dyw * Math.Sin(rad);
                    double ly = dxw * Math.Sin(rad) + dyw * Math.Cos(rad);
                    double halfX = Math.Max(1, skl.NaturalWidth * Math.Abs(_start.Sx) / 2);
                    double halfY = Math.Max(1, skl.NaturalHeight * Math.Abs(_start.Sy) / 2);
                    // Top and bottom edges change SkewX by atan(lx / halfY); left and right edges
                    // change SkewY. The sign flips on handles 4 and 7. With halfY 100 and lx 100
                    // on handle 6 this adds 45°, and results are clamped to ±80°.
                    if (_handle is 4 or 6)
                        skl.SkewX = Math.Clamp(_startSkew.X + Math.Atan2(lx, halfY) * 180 / Math.PI * (_handle == 4 ? -1 : 1), -80, 80);
                    else
                        skl.SkewY = Math.Clamp(_startSkew.Y + Math.Atan2(ly, halfX) * 180 / Math.PI * (_handle == 7 ? -1 : 1), -80, 80);
                }
                break;

            case Drag.Rotate:
                if (_dragLayer != null && S.Doc.Find(_dragLayer.Id) is { } rl)
                {
                    // Adds how far the cursor's angle around the layer center has turned since the
                    // press. Shift snaps to 15° steps, so 37° becomes 30°.
                    double a0 = Math.Atan2(_downDoc.Y - _start.Y, _downDoc.X - _start.X);
                    double a1 = Math.Atan2(doc.Y - _start.Y, doc.X - _start.X);
                    double r = _start.Rot + (a1 - a0) * 180 / Math.PI;
                    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) r = Math.Round(r / 15) * 15;
                    rl.RotationDeg = r;
                }
                break;

            case Drag.Marquee:
                if (_marquee != null)
                {
                    // Lassos append points; rectangle and ellipse rebuild the path from the press
                    // corner on every event.
                    if (_tool == Tool.Lasso) _marquee.LineTo(doc);
                    else if (_tool == Tool.MagnetLasso) _marquee.LineTo(Magnet(doc));
                    else
                    {
                        _marquee.Reset();
                        var r = SKRect.Create(Math.Min(_downDoc.X, doc.X), Math.Min(_downDoc.Y, doc.Y),
                            Math.Abs(doc.X - _downDoc.X), Math.Abs(doc.Y - _downDoc.Y));
                        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                        {
                            // Shift makes a square with the larger side, growing from the press
                            // point toward the cursor's quadrant.
                            float m = Math.Max(r.Width, r.Height);
                            r = SKRect.Create(doc.X < _downDoc.X ? _downDoc.X - m : _downDoc.X,
                                doc.Y < _downDoc.Y ? _downDoc.Y - m : _downDoc.Y, m, m);
                        }
                        if (_tool == Tool.SelectEllipse) _marquee.AddOval(r);
                        else _marquee.AddRect(r);
                    }
                }
                break;

            case Drag.Crop:
            {
                var r = SKRect.Create(Math.Min(_downDoc.X, doc.X), Math.Min(_downDoc.Y, doc.Y),
                    Math.Abs(doc.X - _downDoc.X), Math.Abs(doc.Y - _downDoc.Y));
                // The crop rectangle is clipped to the page while it is drawn.
                r.Intersect(new SKRect(0, 0, S.Doc.Width, S.Doc.Height));
                _crop = r;
                break;
            }

            case Drag.CropMove:
                if (_crop is { } cm)
                {
                    // Moves by the step since the previous event and accepts only positions fully
                    // inside the page, so the rectangle stops at the edges.
                    var moved = cm; moved.Offset(doc.X - _lastDoc.X, doc.Y - _lastDoc.Y);
                    if (moved.Left >= 0 && moved.Top >= 0 && moved.Right <= S.Doc.Width && moved.Bottom <= S.Doc.Height)
                        _crop = moved;
                }
                break;

            case Drag.Stroke:
                ContinueStroke(doc);
                break;

            case Drag.Clone:
                CloneStrokeTo(doc);
                break;

            case Drag.MaskPaint:
                MaskStrokeTo(doc);
                break;

            case Drag.Corner:
                if (_dragLayer != null && _handle >= 0 && S.Doc.Find(_dragLayer.Id) is { } cl && cl.Corners != null)
                {
                    // A copy without Corners maps the cursor through the plain layer transform.
                    // The result is stored as a fraction of the natural size: width 400 and ux 600
                    // give 1.5, clamped to −1…2.
                    var probe = cl.Clone();
                    probe.Corners = null;
                    var (ux, uy) = Editing.ToLayer(probe, doc.X, doc.Y);
                    cl.Corners[_handle * 2] = Math.Clamp(ux / Math.Max(1, cl.NaturalWidth), -1.0, 2.0);
                    cl.Corners[_handle * 2 + 1] = Math.Clamp(uy / Math.Max(1, cl.NaturalHeight), -1.0, 2.0);
                    Editing.Touch(S.Doc);
                }
                break;

            case Drag.Guide:
                // Guide positions snap to whole document units.
                if (_dragGuide != null) _dragGuide.Pos = Math.Round(_dragGuide.Vertical ? doc.X : doc.Y);
                break;

            case Drag.Pen:
                PenDrag(doc);
                break;

            case Drag.Shape:
                // The shape preview reuses _crop, which OnPaint draws with the crop frame styling.
                _crop = SKRect.Create(Math.Min(_downDoc.X, doc.X), Math.Min(_downDoc.Y, doc.Y),
                    Math.Abs(doc.X - _downDoc.X), Math.Abs(doc.Y - _downDoc.Y));
                break;
        }
        // Updated after the switch, so CropMove compares against the previous event.
        _lastDoc = doc;
        // Transform drags change layers in place, so the document is touched and LiveChanged lets
        // listeners refresh.
        if (_drag is Drag.Move or Drag.Scale or Drag.Rotate or Drag.Skew)
        { Editing.Touch(S.Doc); LiveChanged?.Invoke(); }
        // Only drags that change document content bump _ver. Preview-only drags keep the cached
        // composite.
        if (_drag is not (Drag.None or Drag.Marquee or Drag.Crop or Drag.Pan or Drag.Shape or Drag.CropMove or Drag.Gradient))
            _ver++;
        Invalidate();
    }

    public event Action? LiveChanged;

    /// <summary>
    /// Ends the gesture. _drag is cleared and capture released before committing, so the handlers
    /// below already see no active drag.
    /// </summary>
    private void OnUp(object sender, MouseButtonEventArgs e)
    {
        var doc = ToDoc(e.GetPosition(this));
        var prev = _drag;
        _drag = Drag.None;
        ReleaseMouseCapture();

        switch (prev)
        {
            // Transform and corner drags call History.Break after the History.Push made at press,
            // then save quietly and refresh.
            case Drag.Move or Drag.Scale or Drag.Rotate or Drag.Skew or Drag.Corner:
                S.History.Break();
                S.SaveQuiet();
                S.Refresh();
                break;
            case Drag.Marquee:
                if (_marquee != null)
                {
                    _marquee.Close();
                    var rb = _marquee.Bounds;
                    // A marquee under 2 units in both width and height counts as a click and
                    // clears the selection.
                    if (rb.Width < 2 && rb.Height < 2)
                    {
                        S.ClearSelection();
                        _marquee.Dispose();
                        _marquee = null;
                    }
                    else
                    {
                        var mask = Raster.PathMask(S.Doc.Width, S.Doc.Height, _marquee, (float)Options.Feather);
                        // The path is handed to SetSelection and the field cleared without
                        // disposing it. The edge map is released too.
                        S.SetSelection(mask, _marquee);
                        _marquee = null;
                        _edges = null;
                    }
                }
                break;
            case Drag.Stroke:
                EndStroke();
                break;

            case Drag.Pen:
                _penNode = -1;
                S.History.Break();
                S.SaveQuiet();
                S.Refresh();
                PathsChanged?.Invoke();
                break;

            case Drag.Gradient:
                EndGradient(doc);
                break;

            case Drag.Clone:
                EndClone();
                break;

            case Drag.MaskPaint:
                EndMaskPaint();
                break;

            case Drag.Guide:
                if (_dragGuide != null)
                {
                    // Guides released outside the page are deleted.
                    bool outside = _dragGuide.Vertical
                        ? (_dragGuide.Pos < 0 || _dragGuide.Pos > S.Doc.Width)
                        : (_dragGuide.Pos < 0 || _dragGuide.Pos > S.Doc.Height);
                    var g = _dragGuide;
                    _dragGuide = null;
                    // Removes the live guide by reference and adds a fresh copy inside one labeled
                    // edit, so creating, moving or deleting a guide is a single edit.
                    S.Edit(outside ? "Zmazat vodidlo" : (_newGuide ? "Vodidlo" : "Posun vodidla"), d =>
                    {
                        d.Guides.RemoveAll(x => x == g);
                        if (!outside) d.Guides.Add(new Guide { Vertical = g.Vertical, Pos = g.Pos });
                    });
                }
                break;

            case Drag.Shape:
                if (_crop is { } r0)
                {
                    var rc = r0;
                    _crop = null;
                    // A shape under 4 units in either direction becomes a 300×200 default centered
                    // on the release point.
                    if (rc.Width < 4 || rc.Height < 4) rc = SKRect.Create(doc.X - 150, doc.Y - 100, 300, 200);
                    Layer? nl = null;
                    S.Edit("Tvar", d =>
                    {
                        nl = Editing.AddShapeLayer(d, Options.ShapeKind, rc.Width, rc.Height, Options.ShapeFill, Options.ShapeStroke);
                        nl.Shape!.StrokeWidth = Options.ShapeStrokeWidth;
                        // Layer X and Y are the shape's center, so the rectangle's midpoint is
                        // used.
                        nl.X = rc.MidX;
                        nl.Y = rc.MidY;
                    });
                    S.Select(nl!.Id);
                    Tool = Tool.Move;
                }
                break;
        }
        Invalidate();
    }

    /// <summary>
    /// Each wheel notch scales zoom by 1.15 around the cursor. From Zoom 1, one notch up gives 1.15
    /// and one notch down about 0.87.
    /// </summary>
    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        var p = e.GetPosition(this);
        SetZoom(Zoom * (e.Delta > 0 ? 1.15 : 1 / 1.15), p);
    }

    /// <summary>
    /// The pen cases come first because the first matching case wins. Keys not listed return
    /// without setting Handled.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var l = S.Active;
        switch (e.Key)
        {
            case Key.Escape when _tool == Tool.Pen && ActivePathId != null:
                ActivePathId = null; PathsChanged?.Invoke();
                S.Say("Cesta ukoncena - dalsi klik zacne novu.");
                break;
            case Key.Enter when _tool == Tool.Pen:
                ActivePathId = null; PathsChanged?.Invoke();
                S.Say("Cesta ukoncena (otvorena).");
                break;
            case Key.Back when _tool == Tool.Pen && ActivePathId != null:
            case Key.Delete when _tool == Tool.Pen && ActivePathId != null:
                DeleteLastPenNode();
                break;

            case Key.Escape:
                // Escape clears the innermost state first: the crop rectangle, then the pixel
                // selection, then the layer selection.
                if (_crop != null) _crop = null;
                else if (S.HasSelection) S.ClearSelection();
                else S.Select(null);
                break;
            case Key.Enter when _tool == Tool.Crop && _crop != null:
                ApplyCrop();
                break;
            case Key.Delete:
            case Key.Back:
                DeleteSelectionOrLayer();
                break;
            case Key.A when ctrl:
                SelectAll();
                break;
            case Key.D when ctrl:
                S.ClearSelection();
                break;
            case Key.I when ctrl && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift):
                InvertSelection();
                break;
            case Key.Left or Key.Right or Key.Up or Key.Down:
                if (l == null) break;
                double step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
                // Arrow keys nudge every selected layer by 1 unit, or 10 with Shift. The edit key
                // includes the active layer's id.
                S.EditSelected("Posun", g =>
                {
                    if (e.Key == Key.Left) g.X -= step;
                    if (e.Key == Key.Right) g.X += step;
                    if (e.Key == Key.Up) g.Y -= step;
                    if (e.Key == Key.Down) g.Y += step;
                }, "nudge-" + l.Id);
                break;
            case Key.D0 when ctrl:
                FitToView();
                break;
            case Key.Add or Key.OemPlus when ctrl:
                SetZoom(Zoom * 1.25);
                break;
            case Key.Subtract or Key.OemMinus when ctrl:
                SetZoom(Zoom / 1.25);
                break;
            case Key.OemOpenBrackets:
                // Bracket keys shrink or grow the brush by a factor of 1.2 within 1–600, so 50
                // becomes about 41.7 or 60.
                Options.BrushSize = Math.Max(1, Options.BrushSize / 1.2);
                ToolChanged?.Invoke();
                break;
            case Key.OemCloseBrackets:
                Options.BrushSize = Math.Min(600, Options.BrushSize * 1.2);
                ToolChanged?.Invoke();
                break;
            // Ctrl+T is matched before plain T below, which picks the Text tool.
            case Key.T when ctrl:
                Tool = Tool.Move;
                S.Say("Transformacia: rohy = velkost, Shift = nerovnomerne, Ctrl + bocny uchop = skosenie, kruzok = otocenie.");
                break;
            case Key.R:
                if (!ctrl)
                {
                    Options.ShowRulers = !Options.ShowRulers;
                    ToolChanged?.Invoke();
                }
                break;
            case Key.V:
                if (!ctrl) Tool = Tool.Move;
                break;
            case Key.C:
                if (!ctrl) Tool = Tool.Crop;
                break;
            case Key.M:
                if (!ctrl) Tool = Tool.SelectRect;
                break;
            case Key.L:
                if (!ctrl) Tool = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? Tool.MagnetLasso : Tool.Lasso;
                break;
            case Key.W:
                if (!ctrl) Tool = Tool.Wand;
                break;
            case Key.B:
                if (!ctrl) Tool = Tool.Brush;
                break;
            case Key.E:
                if (!ctrl) Tool = Tool.Eraser;
                break;
            case Key.S:
                if (!ctrl) Tool = Tool.Clone;
                break;
            case Key.J:
                if (!ctrl) Tool = Tool.Heal;
                break;
            case Key.T:
                Tool = Tool.Text;
                break;
            case Key.U:
                if (!ctrl) Tool = Tool.Shape;
                break;
            case Key.I:
                if (!ctrl) Tool = Tool.Eyedropper;
                break;
            case Key.G:
                // G toggles between Fill and Gradient.
                if (!ctrl) Tool = Tool == Tool.Fill ? Tool.Gradient : Tool.Fill;
                break;
            case Key.P:
                if (!ctrl) Tool = Tool.Perspective;
                break;
            case Key.H:
                if (!ctrl) Tool = Tool.Hand;
                break;
            // Plain A picks the Pen tool; Ctrl+A was already matched above as select-all.
            case Key.A:
                Tool = Tool.Pen;
                break;
            default:
                return;
        }
        // Reached only by handled keys; the default branch returned earlier.
        e.Handled = true;
        Invalidate();
    }
    #endregion

    #region Priezračné úpravy plátna

    /// <summary>
    /// Selects the whole page with no feather and sets the same rectangle as the selection outline.
    /// </summary>
    public void SelectAll()
    {
        var path = new SKPath();
        path.AddRect(new SKRect(0, 0, S.Doc.Width, S.Doc.Height));
        S.SetSelection(Raster.PathMask(S.Doc.Width, S.Doc.Height, path, 0), path);
    }

    public void InvertSelection()
    {
        if (S.Selection == null) return;
        // An inverted mask has no matching outline, so the path is passed as null and OnPaint
        // shows the tint instead.
        S.SetSelection(Raster.Invert(S.Selection), null);
    }

    /// <summary>
    /// The magic wand works on the flattened render of the whole document, not on the active layer
    /// alone.
    /// </summary>
    private void Wand(SKPoint doc)
    {
        using var flat = S.Renderer.RenderBitmap(S.Doc, null, null, true);
        int x = (int)doc.X, y = (int)doc.Y;
        // Clicks off the page clear the selection.
        if (x < 0 || y < 0 || x >= flat.Width || y >= flat.Height) { S.ClearSelection(); return; }
        var m = Raster.MagicWand(flat, x, y, Options.WandTolerance, Options.WandContiguous);
        // Shift adds the existing selection by drawing it over the new mask before the mask is
        // set.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && S.Selection != null)
        {
            using var c = new SKCanvas(m);
            c.DrawBitmap(S.Selection, 0, 0);
        }
        S.SetSelection(m, null);
    }

    /// <summary>
    /// Builds a Sobel gradient-magnitude map of the flattened image for the magnetic lasso.
    /// </summary>
    private void BuildEdgeMap()
    {
        using var flat = S.Renderer.RenderBitmap(S.Doc, null, null, true);
        // The longest side is capped at 1600. A 4000×3000 document gives scale 0.4 and a 1600×1200
        // map.
        _edgeScale = Math.Min(1f, 1600f / Math.Max(flat.Width, flat.Height));
        _edgeW = Math.Max(2, (int)(flat.Width * _edgeScale));
        _edgeH = Math.Max(2, (int)(flat.Height * _edgeScale));
        using var small = _edgeScale < 1 ? flat.Resize(new SKImageInfo(_edgeW, _edgeH), SKFilterQuality.Medium) : flat.Copy();
        float[] lum = new float[_edgeW * _edgeH];
        var px = small.Pixels;
        for (int i = 0; i < lum.Length; i++)
        {
            var c = px[i];
            // Luminance uses the common 0.299/0.587/0.114 weights, scaled by alpha, so transparent
            // pixels count as zero.
            lum[i] = (0.299f * c.Red + 0.587f * c.Green + 0.114f * c.Blue) * (c.Alpha / 255f);
        }
        var gmap = new float[lum.Length];
        // Starts above zero so normalizing a flat image never divides by zero.
        _edgeMax = 0.001f;
        // Border pixels are skipped and keep gradient 0, because the 3×3 kernel needs all eight
        // neighbors.
        for (int y = 1; y < _edgeH - 1; y++)
            for (int x = 1; x < _edgeW - 1; x++)
            {
                int i = y * _edgeW + x;
                float gx = lum[i - _edgeW + 1] + 2 * lum[i + 1] + lum[i + _edgeW + 1] - lum[i - _edgeW - 1] - 2 * lum[i - 1] - lum[i + _edgeW - 1];
                float gy = lum[i + _edgeW - 1] + 2 * lum[i + _edgeW] + lum[i + _edgeW + 1] - lum[i - _edgeW - 1] - 2 * lum[i - _edgeW] - lum[i - _edgeW + 1];
                float g = MathF.Sqrt(gx * gx + gy * gy);
                gmap[i] = g;
                if (g > _edgeMax) _edgeMax = g;
            }
        _edges = gmap;
    }

    /// <summary>
    /// Gradient magnitudes, row-major, _edgeW by _edgeH. While null, Magnet returns points
    /// unchanged.
    /// </summary>
    private float[]? _edges;

    /// <summary>
    /// Snaps a point to the strongest nearby edge. Each map pixel within MagnetRadius scores its
    /// normalized gradient times 1 − 0.6·d/r. With r 10, a pixel at d 5 with half the maximum
    /// gradient scores 0.5 × 0.7 = 0.35.
    /// </summary>
    private SKPoint Magnet(SKPoint doc)
    {
        if (_edges == null) return doc;
        float r = (float)Options.MagnetRadius * _edgeScale;
        int cx = (int)(doc.X * _edgeScale), cy = (int)(doc.Y * _edgeScale);
        int rad = Math.Max(1, (int)MathF.Ceiling(r));
        float best = 0;
        int bx = -1, by = -1;
        for (int y = Math.Max(1, cy - rad); y <= Math.Min(_edgeH - 2, cy + rad); y++)
            for (int x = Math.Max(1, cx - rad); x <= Math.Min(_edgeW - 2, cx + rad); x++)
            {
                float d = MathF.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                if (d > r) continue;
                float m = _edges[y * _edgeW + x] / _edgeMax * (1 - 0.6f * d / r);
                if (m > best) { best = m; bx = x; by = y; }
            }
        // If the best score is under 0.06, the raw point is kept. Otherwise map coordinates are
        // divided by the scale to return to document units.
        if (bx < 0 || best < 0.06f) return doc;
        return new SKPoint(bx / _edgeScale, by / _edgeScale);
    }

    /// <summary>
    /// Reads one pixel of the flattened render and sets both the brush color and the shape fill to
    /// it as #RRGGBB. Alpha is dropped, and clicks off the page do nothing.
    /// </summary>
    private void Pick(SKPoint doc)
    {
        using var flat = S.Renderer.RenderBitmap(S.Doc, null, null, false);
        int x = (int)doc.X, y = (int)doc.Y;
        if (x < 0 || y < 0 || x >= flat.Width || y >= flat.Height) return;
        var c = flat.GetPixel(x, y);
        var hex = $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}";
        Options.Color = hex;
        Options.ShapeFill = hex;
        ColorPicked?.Invoke(hex);
        S.Say("Farba " + hex);
    }

    /// <summary>
    /// Works only on image layers. The selection mapped to the layer is the area to fill; without
    /// one, a magic-wand region grows from the clicked pixel in the layer's own bitmap.
    /// </summary>
    private void FillAt(SKPoint doc)
    {
        var l = S.Active;
        if (l == null || l.Kind != "image") { S.Say("Vyplnenie funguje na obrazkovej vrstve (vyber ju v zozname)."); return; }
        var bmp = S.Renderer.File(S.Doc, l.Image!.File);
        if (bmp == null) return;
        var mask = S.SelectionForLayer(l);
        if (mask == null)
        {
            // The click is converted to layer pixels; outside the bitmap nothing happens.
            var (lx, ly) = Editing.ToLayer(l, doc.X, doc.Y);
            if (lx < 0 || ly < 0 || lx >= bmp.Width || ly >= bmp.Height) return;
            mask = Raster.MagicWand(bmp, (int)lx, (int)ly, Options.WandTolerance, Options.WandContiguous);
        }
        // Both the mask and the filled copy are disposed after WriteLayerBitmap stores the result.
        using (mask)
        using (var nb = Raster.Fill(bmp, mask, Renderer.Color(Options.Color, SKColors.White)))
            S.WriteLayerBitmap(l, nb, "Vyplnit");
    }
    #endregion

    #region Orez

    public SKRect? CropRect => _crop;

    public void SetCropRect(SKRect? r) { _crop = r; Invalidate(); }

    /// <summary>
    /// Needs a rectangle at least 1 unit each way. After cropping, the selection is cleared, the
    /// tool returns to Move and the view refits the new page size.
    /// </summary>
    public void ApplyCrop()
    {
        if (_crop is not { } r || r.Width < 1 || r.Height < 1) return;
        S.Edit("Orez", d => Editing.Crop(d, r.Left, r.Top, r.Width, r.Height));
        _crop = null;
        S.ClearSelection();
        Tool = Tool.Move;
        FitToView();
    }

    /// <summary>
    /// Uses the outline's bounds when there is one, otherwise the bounds of the mask's coverage,
    /// clipped to the page.
    /// </summary>
    public void CropToSelection()
    {
        SKRect? b = S.SelectionPath != null ? S.SelectionPath.Bounds
            : S.Selection != null && Raster.Bounds(S.Selection) is { } r ? new SKRect(r.Left, r.Top, r.Right, r.Bottom) : null;
        if (b == null) { S.Say("Najprv nieco vyber."); return; }
        var rr = b.Value;
        rr.Intersect(new SKRect(0, 0, S.Doc.Width, S.Doc.Height));
        S.Edit("Orez na vyber", d => Editing.Crop(d, rr.Left, rr.Top, rr.Width, rr.Height));
        S.ClearSelection();
        FitToView();
    }
    #endregion

    #region Vrstvy a výber

    /// <summary>
    /// With a selection, pixels under it are cleared from the active layer, rasterizing non-image
    /// layers first. Otherwise the layer itself is removed and the last layer in the list becomes
    /// active.
    /// </summary>
    public void DeleteSelectionOrLayer()
    {
        var l = S.Active;
        if (l == null) return;
        if (S.HasSelection)
        {
            if (l.Kind != "image") { S.Rasterize(l); l = S.Active!; }
            var bmp = S.Renderer.File(S.Doc, l.Image!.File);
            using var mask = S.SelectionForLayer(l);
            if (bmp == null || mask == null) return;
            using var nb = Raster.Clear(bmp, mask);
            S.WriteLayerBitmap(l, nb, "Zmazat vyber");
        }
        else
        {
            S.Edit("Zmazat vrstvu", d => Editing.Remove(d, l.Id));
            S.Select(S.Doc.Layers.LastOrDefault()?.Id);
        }
    }

    /// <summary>
    /// Copies the selected pixels of an image layer into a new layer placed right after it in the
    /// list, at the same spot. With cut, it also clears them from the source.
    /// </summary>
    public void LayerViaCopy(bool cut)
    {
        var l = S.Active;
        if (l == null || l.Kind != "image" || !S.HasSelection) { S.Say("Vyber oblast na obrazkovej vrstve."); return; }
        var bmp = S.Renderer.File(S.Doc, l.Image!.File);
        using var mask = S.SelectionForLayer(l);
        if (bmp == null || mask == null) return;
        // Keeps only the masked pixels and trims to their bounding box, so the new layer's file
        // covers just the selected area.
        using var keep = Raster.Keep(bmp, mask);
        var box = Raster.Bounds(keep);
        if (box == null) return;
        using var cropped = Raster.Crop(keep, box.Value);
        var id = Editing.NewId();
        var rel = DocStore.NewLayerFile(S.Doc, id);
        Raster.SavePng(cropped, DocStore.Resolve(S.Doc, rel));
        // The center of the trimmed box is mapped from layer units to canvas units, so the new
        // layer, centered on its X and Y, lands where the pixels were.
        var (cx, cy) = Editing.ToCanvas(l, box.Value.MidX, box.Value.MidY);
        // For cut, the cleared source is saved to a fresh file before the edit, and the edit only
        // points the source layer at that file.
        using var cleared = cut ? Raster.Clear(bmp, mask) : null;
        string? clearedRel = null;
        if (cleared != null)
        {
            clearedRel = DocStore.NewLayerFile(S.Doc, l.Id);
            Raster.SavePng(cleared, DocStore.Resolve(S.Doc, clearedRel));
        }
        S.Edit(cut ? "Vystrihnut do vrstvy" : "Kopirovat do vrstvy", d =>
        {
            var src = d.Find(l.Id)!;
            if (clearedRel != null) src.Image!.File = clearedRel;
            int at = d.IndexOf(l.Id);
            var nl = new Layer
            {
                Id = id,
                Kind = "image",
                Name = src.Name + " (vyrez)",
                X = cx,
                Y = cy,
                ScaleX = src.ScaleX,
                ScaleY = src.ScaleY,
                RotationDeg = src.RotationDeg,
                FlipX = src.FlipX,
                FlipY = src.FlipY,
                Image = new ImageContent { File = rel, Width = cropped.Width, Height = cropped.Height },
            };
            // Inserted at the source's index plus one, directly after it.
            d.Layers.Insert(at + 1, nl);
        });
        // The renderer cache for the source layer is invalidated, since its file may have changed.
        S.Renderer.Invalidate(l.Id);
        S.ClearSelection();
        S.Select(id);
    }

    #endregion

    #region Gradient

    /// <summary>
    /// Creates a gradient layer from the drag, taking the start and end colors from Options.
    /// </summary>
    private void EndGradient(SKPoint doc)
    {
        var d = S.Doc;
        double dx = doc.X - _downDoc.X, dy = doc.Y - _downDoc.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // A drag under 4 units counts as a click: the gradient then spans the page width
        // horizontally from the left middle. An 800×600 page starts at (0,300) with length 800.
        if (len < 4) { dx = d.Width; dy = 0; len = d.Width; _downDoc = new SKPoint(0, d.Height / 2f); }
        Layer? nl = null;
        var opts = Options;
        S.Edit("Gradient", dd =>
        {
            nl = Editing.AddGradientLayer(dd, opts.GradientKind);
            var gc = nl.Gradient!;
            gc.Stops = new List<GradientStop>
            {
                new() { Pos = 0, Color = opts.GradientFrom },
                new() { Pos = 1, Color = opts.GradientToTransparent ? Transparent(opts.GradientFrom) : opts.GradientTo },
            };
            if (opts.GradientKind == "radial")
            {
                // Radial gradients are centered at the press point as a page fraction. The radius
                // is the drag length over the larger page side, at least 0.02.
                gc.CenterX = Math.Clamp(_downDoc.X / dd.Width, -1, 2);
                gc.CenterY = Math.Clamp(_downDoc.Y / dd.Height, -1, 2);
                gc.Radius = Math.Max(0.02, len / Math.Max(dd.Width, dd.Height));
            }
            else
            {
                // Linear gradients store the drag angle in degrees and the drag midpoint as page
                // fractions, clamped to −1…2.
                gc.Angle = Math.Atan2(dy, dx) * 180 / Math.PI;
                gc.CenterX = Math.Clamp((_downDoc.X + doc.X) / 2 / dd.Width, -1, 2);
                gc.CenterY = Math.Clamp((_downDoc.Y + doc.Y) / 2 / dd.Height, -1, 2);
            }
        });
        if (nl == null) return;
        // — aktívny výber sa stane maskou gradientu —
        if (S.Selection != null)
        {
            // An active selection, mapped to the new layer, becomes its mask; the selection is
            // then cleared.
            using var m = S.SelectionForLayer(nl);
            if (m != null) S.WriteLayerMask(nl, m, "Gradient vo vybere");
            S.ClearSelection();
        }
        S.Select(nl.Id);
        Tool = Tool.Move;
    }

    /// <summary>
    /// Appends a 00 alpha byte to the parsed color, so #FF8800 becomes #FF880000.
    /// </summary>
    private static string Transparent(string hex)
    {
        var c = Renderer.Color(hex, SKColors.White);
        return $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}00";
    }
    #endregion

    #region Perspektiva

    /// <summary>
    /// When the layer lacks eight corner values, adds the unit square (0,0), (1,0), (1,1), (0,1) as
    /// normalized x,y pairs in an edit.
    /// </summary>
    public void EnsureCorners(Layer l)
    {
        if (l.Corners is { Count: 8 }) return;
        S.Edit("Perspektiva", d =>
        {
            var t = d.Find(l.Id);
            if (t == null) return;
            t.Corners = new List<double> { 0, 0, 1, 0, 1, 1, 0, 1 };
        });
    }

    /// <summary>
    /// Maps each normalized corner, times the natural size, through the layer transform without its
    /// warp and returns screen points. Missing corners fall back to the unit square.
    /// </summary>
    private SKPoint[] CornerPoints(Layer l)
    {
        double w = l.NaturalWidth, h = l.NaturalHeight;
        var c = l.Corners is { Count: 8 } ? l.Corners : new List<double> { 0, 0, 1, 0, 1, 1, 0, 1 };
        var probe = l.Clone();
        probe.Corners = null;
        var pts = new SKPoint[4];
        for (int i = 0; i < 4; i++)
        {
            var (cx, cy) = Editing.ToCanvas(probe, c[i * 2] * w, c[i * 2 + 1] * h);
            pts[i] = ToScreen(cx, cy);
        }
        return pts;
    }
    #endregion

    #region Maľovanie masiek

    /// <summary>Rovnaký pretiahnutý mechanizmus ako Stetec — ukladá po zdvihnutí tlačidla.</summary>
    private void MaskStrokeTo(SKPoint doc)
    {
        // Places dabs every 20% of the brush size, at least 1 unit apart. Brush 50 gives a step of
        // 10, so a 35-unit move gives four dabs at quarters of the way. Over 400 steps are spread
        // across 400 dabs, and _cloneLast moves only when a dab was placed.
        float step = (float)Math.Max(1, Options.BrushSize * 0.2);
        float dx = doc.X - _cloneLast.X, dy = doc.Y - _cloneLast.Y;
        int n = (int)Math.Ceiling(MathF.Sqrt(dx * dx + dy * dy) / step);
        int count = Math.Min(n, 400);
        for (int i = 1; i <= count; i++)
            MaskDab(new SKPoint(_cloneLast.X + dx * i / count, _cloneLast.Y + dy * i / count));
        if (n >= 1) _cloneLast = doc;
    }

    /// <summary>
    /// Paints one white circle into the overlay at brush radius. The alpha carries both opacity and
    /// pressure.
    /// </summary>
    private void MaskDab(SKPoint doc)
    {
        if (_cloneOverlay == null) return;
        float r = (float)Math.Max(1, Options.BrushSize / 2.0);
        // Dab alpha is 255 × opacity × pressure, so opacity 0.5 at pressure 0.8 gives 102.
        using var paint = new SKPaint
        {
            Color = SKColors.White.WithAlpha((byte)Math.Round(255 * Math.Clamp(Options.BrushOpacity, 0, 1) * Pressure)),
            IsAntialias = true,
        };
        // Softness blurs the dab edge with sigma equal to softness times the radius.
        if (Options.BrushSoftness > 0.01)
            paint.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)(Options.BrushSoftness * r));
        using var c = new SKCanvas(_cloneOverlay);
        c.DrawCircle(doc, r, paint);
    }

    /// <summary>
    /// Maps the overlay into layer space and merges it into the mask. Painting uses DstOut, which
    /// removes mask coverage where the overlay has alpha; the eraser instead draws through a color
    /// matrix with SrcOver. Afterwards scratch state is released and History.Break is called.
    /// </summary>
    private void EndMaskPaint()
    {
        var l = _cloneLayer;
        if (l != null && _cloneOverlay != null)
        {
            using var lay = Session.ToLayerSpace(l, _cloneOverlay);
            if (lay != null)
            {
                var mask = S.MaskBitmap(l);
                using (var c = new SKCanvas(mask))
                using (var paint = new SKPaint
                {
                    BlendMode = _maskPaintErase ? SKBlendMode.SrcOver : SKBlendMode.DstOut,
                    FilterQuality = SKFilterQuality.High,
                })
                {
                    if (_maskPaintErase)
                    {
                        using var inv = new SKPaint
                        {
                            BlendMode = SKBlendMode.SrcOver,
                            ColorFilter = SKColorFilter.CreateColorMatrix(new float[] { 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 1, 0 }),
                            FilterQuality = SKFilterQuality.High,
                        };
                        c.DrawBitmap(lay, 0, 0, inv);
                    }
                    else c.DrawBitmap(lay, 0, 0, paint);
                }
                S.WriteLayerMask(l, mask, _maskPaintErase ? "Odkryt masku" : "Malovat masku");
                // The bitmap from MaskBitmap is disposed here, after WriteLayerMask has taken the
                // result.
                mask.Dispose();
            }
        }
        _cloneOverlay?.Dispose();
        _cloneOverlay = null;
        _cloneLayer = null;
        S.History.Break();
    }

    #endregion

    #region Klon / Retus

    /// <summary>
    /// Starts a clone or heal stroke: checks the layer and source, takes a snapshot, prepares an
    /// empty overlay, sets the anchor, then places the first dab.
    /// </summary>
    private void StartClone(SKPoint doc)
    {
        var l = S.Active;
        if (l == null) { S.Say("Vyber vrstvu."); ReleaseMouseCapture(); return; }
        // Clone needs a source chosen by Alt-click. Heal without a source works from a blurred
        // copy instead.
        if (_tool == Tool.Clone && _cloneSource is null) { S.Say("Najprv Alt+klik urci zdroj."); ReleaseMouseCapture(); return; }
        // Non-image layers are rasterized first, and the active layer is read again afterwards.
        if (l.Kind != "image") { S.Rasterize(l); l = S.Active!; }
        if (l.Image == null) { ReleaseMouseCapture(); return; }
        _cloneLayer = l;
        _cloneSnapshot?.Dispose(); _cloneBlur?.Dispose(); _cloneOverlay?.Dispose();
        _cloneBlur = null;
        // Flattened snapshot taken at stroke start. Dabs sample this, never the overlay being
        // painted.
        _cloneSnapshot = S.Renderer.RenderBitmap(S.Doc, null, null, true, new HashSet<string> { l.Id });
        // The blur radius is half the brush size, at least 2.
        if (_tool == Tool.Heal && _cloneSource == null) _cloneBlur = Raster.Blur(_cloneSnapshot, (float)Math.Max(2, Options.BrushSize * 0.5));
        _cloneOverlay = new SKBitmap(S.Doc.Width, S.Doc.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using (var c = new SKCanvas(_cloneOverlay)) c.Clear(SKColors.Transparent);
        // The anchor is the press point unless aligned mode already has one, in which case strokes
        // keep one source offset.
        if (!_cloneAnchorSet || !Options.CloneAligned) { _cloneAnchor = doc; _cloneAnchorSet = true; }
        _drag = Drag.Clone;
        _cloneLast = doc;
        CloneDab(doc);
    }

    /// <summary>
    /// Same dab spacing and 400-dab cap as MaskStrokeTo, but each dab goes through CloneDab.
    /// </summary>
    private void CloneStrokeTo(SKPoint doc)
    {
        float step = (float)Math.Max(1, Options.BrushSize * 0.2);
        float dx = doc.X - _cloneLast.X, dy = doc.Y - _cloneLast.Y;
        int n = (int)Math.Ceiling(MathF.Sqrt(dx * dx + dy * dy) / step);
        int count = Math.Min(n, 400);
        for (int i = 1; i <= count; i++)
            CloneDab(new SKPoint(_cloneLast.X + dx * i / count, _cloneLast.Y + dy * i / count));
        if (n >= 1) _cloneLast = doc;
    }

    /// <summary>
    /// Fills a brush circle in the overlay from the source bitmap, shifted by the anchor offset,
    /// with opacity, softness and, for heal, a color shift.
    /// </summary>
    private void CloneDab(SKPoint doc)
    {
        if (_cloneOverlay == null || _cloneSnapshot == null) return;
        var src = _cloneBlur ?? _cloneSnapshot;
        var off = _cloneSource ?? doc;
        // — zdroj sa posúva spolu s ťahom (zarovnaný režim) —
        float ox = _cloneAnchor.X - off.X, oy = _cloneAnchor.Y - off.Y;
        if (_cloneBlur != null) { ox = 0; oy = 0; } // retus čerpá z jedného pevného rozmazaného snímku
        float r = (float)Math.Max(1, Options.BrushSize / 2.0);
        // Clamp tiling repeats edge pixels when the offset points past the snapshot.
        using var shader = SKShader.CreateBitmap(src, SKShaderTileMode.Clamp, SKShaderTileMode.Clamp,
            SKMatrix.CreateTranslation(ox, oy));
        using var paint = new SKPaint { Shader = shader, IsAntialias = true,
            Color = SKColors.White.WithAlpha((byte)Math.Round(255 * Math.Clamp(Options.BrushOpacity, 0, 1))) };
        if (Options.BrushSoftness > 0.01)
            paint.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)(Options.BrushSoftness * r));
        // Heal adds, per channel, the difference between the snapshot's mean under the dab and the
        // source patch's mean, moving the patch's average color toward its destination. This is
        // skipped if either area is fully transparent.
        if (_tool == Tool.Heal)
        {
            // — počas ťahu znovu prispôsob jas odberového bodu k okoliu, pod ktorým práve maľuješ —
            var under = Raster.MeanColor(src, doc.X - ox, doc.Y - oy, r);
            var sample = Raster.MeanColor(_cloneSnapshot, doc.X, doc.Y, r);
            if (under.Alpha > 0 && sample.Alpha > 0)
            {
                float dr = (sample.Red - under.Red) / 255f, dg = (sample.Green - under.Green) / 255f, db = (sample.Blue - under.Blue) / 255f;
                paint.ColorFilter = SKColorFilter.CreateColorMatrix(new float[] { 1, 0, 0, 0, dr, 0, 1, 0, 0, dg, 0, 0, 1, 0, db, 0, 0, 0, 1, 0 });
            }
        }
        using var c = new SKCanvas(_cloneOverlay);
        c.DrawCircle(doc, r, paint);
    }

    /// <summary>
    /// Copies the layer bitmap, draws the layer-space overlay over it (limited to the selection
    /// when there is one) and writes it back. Then it frees the scratch bitmaps and calls
    /// History.Break.
    /// </summary>
    private void EndClone()
    {
        var l = _cloneLayer;
        if (l != null && _cloneOverlay != null && l.Image != null)
        {
            var bmp = S.Renderer.File(S.Doc, l.Image.File);
            using var lay = Session.ToLayerSpace(l, _cloneOverlay);
            if (bmp != null && lay != null)
            {
                var nb = bmp.Copy();
                using (var c = new SKCanvas(nb))
                using (var paint = new SKPaint { FilterQuality = SKFilterQuality.High })
                {
                    if (S.Selection != null)
                    {
                        using var keep = S.SelectionForLayer(l);
                        // Raster.Keep trims the overlay to the selection before compositing. When
                        // no layer-space mask results, the whole overlay is used.
                        if (keep != null) { using var kept = Raster.Keep(lay, keep); c.DrawBitmap(kept, 0, 0, paint); }
                        else c.DrawBitmap(lay, 0, 0, paint);
                    }
                    else c.DrawBitmap(lay, 0, 0, paint);
                }
                S.WriteLayerBitmap(l, nb, _tool == Tool.Heal ? "Retus" : "Klonovanie");
                nb.Dispose();
            }
        }
        _cloneOverlay?.Dispose();
        _cloneOverlay = null;
        _cloneSnapshot?.Dispose();
        _cloneSnapshot = null;
        _cloneBlur?.Dispose();
        _cloneBlur = null;
        _cloneLayer = null;
        S.History.Break();
    }

    #endregion

    #region Stetec / guma

    /// <summary>
    /// Picks one of three stroke kinds: mask painting into the overlay when the session is in
    /// mask-paint mode, a raster erase path on image layers, or a vector stroke on a drawing layer.
    /// </summary>
    private void StartStroke(SKPoint doc)
    {
        var l = S.Active;
        if (S.MaskPaint && l != null && l.NaturalWidth > 0)
        {
            _cloneLayer = l;
            _cloneOverlay?.Dispose();
            _cloneOverlay = new SKBitmap(S.Doc.Width, S.Doc.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using (var c = new SKCanvas(_cloneOverlay)) c.Clear(SKColors.Transparent);
            _maskPaintErase = _tool == Tool.Eraser;
            _cloneLast = doc;
            _drag = Drag.MaskPaint;
            MaskDab(doc);
            return;
        }
        if (_tool == Tool.Eraser && l != null && l.Kind == "image")
        {
            // — guma na obrazkovej vrstve maže krivkou skutočne do vrstvy —
            _strokeLayer = l;
            _erasePath = new SKPath();
            _erasePath.MoveTo(doc);
            _drag = Drag.Stroke;
            return;
        }
        // If the active layer is not an unlocked drawing layer, a new drawing layer is inserted
        // right after the active one, or at the end of the list with none, and then selected.
        if (l == null || l.Kind != "drawing" || l.Locked)
        {
            // — nová kresbová vrstva —
            Layer? nl = null;
            int at = l != null ? S.Doc.IndexOf(l.Id) + 1 : S.Doc.Layers.Count;
            S.Edit("Kresba", d =>
            {
                nl = Editing.AddDrawingLayer(d);
                d.Layers.Remove(nl);
                // Math.Min keeps the insert index within the list after the removal.
                d.Layers.Insert(Math.Min(at, d.Layers.Count), nl);
            });
            S.Select(nl!.Id);
            l = nl;
        }
        _strokeLayer = l;
        var (px, py) = Editing.ToLayer(l, doc.X, doc.Y);
        // Width is divided by |ScaleX| so the stroke appears BrushSize wide on the page. Brush 20
        // on a layer scaled by 2 is stored as 10.
        double sc = Math.Max(0.001, Math.Abs(l.ScaleX));
        _stroke = new Stroke
        {
            Color = Options.Color,
            Width = Options.BrushSize / sc,
            Softness = Options.BrushSoftness,
            Opacity = Options.BrushOpacity,
            Eraser = _tool == Tool.Eraser,
        };
        _stroke.Points.Add(px);
        _stroke.Points.Add(py);
        // A pressure list is kept only when pen pressure is on and the stylus is down. Its entries
        // pair with the point pairs.
        if (Options.PenPressure && _penDown) _stroke.Pressure = new List<double> { Pressure };
        var stroke = _stroke;
        // The stroke object is added once. ContinueStroke then appends to that same object, and
        // EndStroke calls History.Break.
        S.Edit(stroke.Eraser ? "Guma" : "Stetec", d => d.Find(l.Id)!.Drawing!.Strokes.Add(stroke), null, false);
        _drag = Drag.Stroke;
    }

    private void ContinueStroke(SKPoint doc)
    {
        if (_erasePath != null) { _erasePath.LineTo(doc); return; }
        if (_stroke == null || _strokeLayer == null) return;
        var (px, py) = Editing.ToLayer(_strokeLayer, doc.X, doc.Y);
        int n = _stroke.Points.Count;
        // Points within 0.5 layer units of the previous point on both axes are skipped.
        if (n >= 2 && Math.Abs(_stroke.Points[n - 2] - px) < 0.5 && Math.Abs(_stroke.Points[n - 1] - py) < 0.5) return;
        _stroke.Points.Add(px);
        _stroke.Points.Add(py);
        _stroke.Pressure?.Add(Pressure);
    }

    /// <summary>
    /// Finishes either an eraser path on an image layer, applied as a raster clear, or a vector
    /// stroke, which needs only a history break, save and refresh.
    /// </summary>
    private void EndStroke()
    {
        if (_erasePath != null && _strokeLayer != null)
        {
            var l = _strokeLayer;
            var bmp = S.Renderer.File(S.Doc, l.Image!.File);
            if (bmp != null)
            {
                // The erase path is rasterized at page size with brush width and opacity, mapped
                // into layer space, then cleared from the layer bitmap.
                using var mm = new SKBitmap(S.Doc.Width, S.Doc.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
                using (var c = new SKCanvas(mm))
                {
                    c.Clear(SKColors.Transparent);
                    using var p = new SKPaint
                    {
                        Color = SKColors.White.WithAlpha((byte)(255 * Options.BrushOpacity)),
                        Style = SKPaintStyle.Stroke,
                        StrokeWidth = (float)Options.BrushSize,
                        StrokeCap = SKStrokeCap.Round,
                        StrokeJoin = SKStrokeJoin.Round,
                        IsAntialias = true,
                    };
                    // The blur sigma is softness times half the brush size.
                    if (Options.BrushSoftness > 0) p.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)(Options.BrushSoftness * Options.BrushSize * 0.5));
                    // A click without movement leaves a one-point path, so a circle of brush size
                    // is erased at the press point instead.
                    if (_erasePath.PointCount <= 1)
                        c.DrawCircle(_downDoc, (float)Options.BrushSize / 2, new SKPaint { Color = p.Color, IsAntialias = true, MaskFilter = p.MaskFilter });
                    else c.DrawPath(_erasePath, p);
                }
                using var mask = Session.ToLayerSpace(l, mm);
                if (mask != null)
                {
                    using var nb = Raster.Clear(bmp, mask);
                    S.WriteLayerBitmap(l, nb, "Guma");
                }
            }
            _erasePath.Dispose();
            _erasePath = null;
            _strokeLayer = null;
            return;
        }

        if (_stroke != null && _stroke.Points.Count == 2) // jedným klikom bodka
        {
            // A second point 0.01 to the right gives the stroke a segment to draw as a dot. The
            // pressure entry is duplicated so the lists stay paired.
            _stroke.Points.Add(_stroke.Points[0] + 0.01);
            _stroke.Points.Add(_stroke.Points[1]);
            _stroke.Pressure?.Add(_stroke.Pressure![0]);
        }
        _stroke = null;
        _strokeLayer = null;
        S.History.Break();
        S.SaveQuiet();
        S.Refresh();
    }
    #endregion
}
