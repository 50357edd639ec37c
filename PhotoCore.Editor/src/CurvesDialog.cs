/*
 * Edits one layer's levels and per-channel tone curve in a WPF window, writing every change
 * straight into the session document through Session.Edit so it shows immediately. The constructor
 * records the layer's original Levels and Curves and a histogram rendered once from that layer
 * alone. Closing without Enter or "Hotovo" calls Restore, which writes those originals back as a
 * new edit. Drag edits pass a merge key, and History.Break is called when a gesture ends or after
 * any non-drag edit. OnPaint draws the histogram, the grid and the combined levels-then-curve
 * response, and the mouse handlers turn plot positions into 0..1 coordinates in flat x,y point
 * lists.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using PhotoCore.Core;

namespace PhotoCore.Editor;

public sealed class CurvesDialog : Window
{
    readonly Session _s;
    readonly string _layerId;
    readonly SKElement _plot = new() { Height = 300, Width = 300 };
    /// <summary>
    /// Entries 0-2 feed the R, G and B channel views and entry 3 feeds the RGB view and auto
    /// levels; OnPaint reads 256 bins from each.
    /// </summary>
    readonly int[][] _hist;
    /// <summary>
    /// Taken before the dialog edits anything and used only by Restore; null means the layer had no
    /// levels when opened.
    /// </summary>
    readonly Levels? _origLevels;
    readonly Curves? _origCurves;
    string _channel = "rgb";
    /// <summary>
    /// -1 means no drag; otherwise the even index of the dragged point's x in the flat point list.
    /// </summary>
    int _dragIndex = -1;       // kontrolny bod tahany myšou
    /// <summary>
    /// Set only by Enter or the Done button; the Closing handler restores the originals when it is
    /// still false.
    /// </summary>
    bool _applied;
    readonly StackPanel _channelPanel, _levelsPanel;

    /// <summary>
    /// Inset in device-independent units, shared by OnPaint and ToCurve so drawn points and clicked
    /// positions use the same mapping.
    /// </summary>
    const float Pad = 8;

    public CurvesDialog(Window owner, Session s, Layer layer)
    {
        _s = s;
        _layerId = layer.Id;
        _origLevels = layer.Adjust?.Levels?.Clone();
        _origCurves = layer.Adjust?.Curves?.Clone();
        // Computed once, so it is not refreshed while levels or curves change.
        _hist = BuildHistogram(s, layer);
        Title = $"Krivky a urovne - {layer.Name}";
        Width = 900; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // WPF throws if Owner is set to a window that has never been shown, so the owner is
        // attached only once loaded.
        if (owner.IsLoaded) Owner = owner;
        Background = Ui.Brush("Surface");
        // Escape closes without setting _applied, so Closing reverts; Enter keeps the edits.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); if (e.Key == Key.Enter) { _applied = true; Close(); } };
        Closing += (_, _) => { if (!_applied) Restore(); };

        var root = new DockPanel { Margin = new Thickness(16) };
        var body = new StackPanel { Orientation = Orientation.Horizontal };

        // vľavo: plátno krivky + výber kanála
        var left = new StackPanel { Width = 320 };
        _plot.PaintSurface += OnPaint;
        _plot.MouseDown += PlotDown;
        _plot.MouseMove += PlotMove;
        // Ends the drag started in PlotDown, releases its mouse capture and breaks history after
        // the merge-keyed point edits.
        _plot.MouseUp += (_, _) => { _dragIndex = -1; _plot.ReleaseMouseCapture(); _s.History.Break(); };
        var plotBorder = new Border
        {
            BorderBrush = Ui.Brush("Border"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Child = _plot, Margin = new Thickness(0, 0, 0, 8)
        };
        left.Children.Add(plotBorder);

        var channels = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (id, label) in new[] { ("rgb", "RGB"), ("r", "R"), ("g", "G"), ("b", "B") })
        {
            // Each iteration has its own id variable, so each button's lambda selects its own
            // channel.
            var b = Ui.Btn(label, () => { _channel = id; UpdateChannelButtons(); _plot.InvalidateVisual(); });
            // UpdateChannelButtons compares this Tag with _channel.
            b.Tag = id; b.MinWidth = 52;
            channels.Children.Add(b);
        }
        left.Children.Add(channels);
        _channelPanel = channels;
        left.Children.Add(Ui.Dim("Klik = novy bod, tahanie = posun, prave tlacidlo na bode = zmazat. Vodorovne = vstup, zvisle = vystup."));
        body.Children.Add(left);

        // vpravo: urovne + predvoľby
        var right = new StackPanel { Width = 450, Margin = new Thickness(18, 0, 0, 0) };
        right.Children.Add(Ui.Header("Urovne"));
        var lv = Lv();
        // Black is kept at least 0.01 under white: with white at 0.5, a slider value of 0.7 stores
        // 0.49. The reset action sets 0 without this clamp.
        right.Children.Add(Ui.SliderRow("Cierny bod", 0, 1, lv.InBlack, (v, drag) => Apply(x => x.InBlack = Math.Min(v, x.InWhite - 0.01), drag), Ui.Pct, 0.005, () => Apply(x => x.InBlack = 0)));
        right.Children.Add(Ui.SliderRow("Gama (stredy)", 0.2, 3.0, lv.Gamma, (v, drag) => Apply(x => x.Gamma = v, drag), v => Ui.Num(v), 0.01, () => Apply(x => x.Gamma = 1)));
        // Mirrors the black clamp, keeping white at least 0.01 above black.
        right.Children.Add(Ui.SliderRow("Biely bod", 0, 1, lv.InWhite, (v, drag) => Apply(x => x.InWhite = Math.Max(v, x.InBlack + 0.01), drag), Ui.Pct, 0.005, () => Apply(x => x.InWhite = 1)));
        right.Children.Add(Ui.SliderRow("Vystup - cierna", 0, 1, lv.OutBlack, (v, drag) => Apply(x => x.OutBlack = v, drag), Ui.Pct, 0.005, () => Apply(x => x.OutBlack = 0)));
        right.Children.Add(Ui.SliderRow("Vystup - biela", 0, 1, lv.OutWhite, (v, drag) => Apply(x => x.OutWhite = v, drag), Ui.Pct, 0.005, () => Apply(x => x.OutWhite = 1)));
        var r = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        r.Children.Add(Ui.Btn("Auto urovne", AutoLevels, hint: "Roztiahne histogram (orez 0,5 %)"));
        // Slider values are only set at construction, so they are pushed again after clearing the
        // levels.
        r.Children.Add(Ui.Btn("Vynulovat urovne", () => { Edit(a => a.Levels = null); RebuildSliders(); }));
        right.Children.Add(r);

        right.Children.Add(Ui.Header("Predvolby krivky"));
        var pre = new WrapPanel();
        foreach (var (id, label, _) in Tone.Presets) pre.Children.Add(Ui.Btn(label, () => UsePreset(id)));
        right.Children.Add(pre);
        // A null point list leaves the channel straight.
        right.Children.Add(Ui.Btn("Vynulovat krivku", () => SetPoints(null)));
        _levelsPanel = right;
        body.Children.Add(right);
        var main = new DockPanel();
        DockPanel.SetDock(body, Dock.Top);
        main.Children.Add(body);

        var bottom = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var cancel = new Button { Content = "Zrusit", Padding = new Thickness(12, 5, 12, 5) };
        cancel.Click += (_, _) => Close();
        var ok = new Button { Content = "Hotovo", Style = Ui.Style("Primary"), Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(8, 0, 0, 0) };
        ok.Click += (_, _) => { _applied = true; Close(); };
        buttons.Children.Add(cancel); buttons.Children.Add(ok);
        bottom.Children.Add(buttons);
        main.Children.Add(bottom);
        root.Children.Add(main);

        Content = root;
        UpdateChannelButtons();
    }

    void UpdateChannelButtons()
    {
        foreach (var b in _channelPanel.Children.OfType<Button>())
            b.Style = Ui.Style(b.Tag as string == _channel ? "Primary" : "Ghost");
    }

    static int[][] BuildHistogram(Session s, Layer l)
    {
        try
        {
            // Width is capped at 400 and height keeps the aspect ratio: a 4000×3000 document
            // renders at 400×300.
            int w = Math.Max(1, Math.Min(400, s.Doc.Width));
            int h = Math.Max(1, s.Doc.Height * w / Math.Max(1, s.Doc.Width));
            using var bm = s.Renderer.RenderBitmap(s.Doc, w, h, transparentBg: true, onlyLayerIds: new HashSet<string> { l.Id });
            return Raster.Histogram(bm);
        }
        catch { return new[] { new int[256], new int[256], new int[256], new int[256] }; }
    }

    /// <summary>
    /// Looked up by id on every access and may be null when no layer has that id.
    /// </summary>
    Layer? L => _s.Doc.Find(_layerId);
    /// <summary>
    /// When the layer has no levels, a fresh default is returned that is not stored in the
    /// document.
    /// </summary>
    Levels Lv() => L?.Adjust?.Levels ?? new Levels();
    Curves Cv() => L?.Adjust?.Curves ?? new Curves();
    /// <summary>
    /// May return null for a channel with no curve, since SetPoints stores null; callers that
    /// modify copy the list first.
    /// </summary>
    List<double> Points() => _channel switch { "r" => Cv().R, "g" => Cv().G, "b" => Cv().B, _ => Cv().Rgb };

    void Edit(Action<Adjust> a, string? mergeKey = null)
    {
        // Creates the Adjust on demand and does nothing if the layer is no longer found; the plot
        // is then repainted.
        _s.Edit("Krivky a urovne", d => { var l = d.Find(_layerId); if (l == null) return; l.Adjust ??= new Adjust(); a(l.Adjust); }, mergeKey);
        _plot.InvalidateVisual();
    }
    void Apply(Action<Levels> set, bool drag = false)
    {
        // Drag edits share the key "curves-levels"; any other change breaks history at once.
        Edit(a => { a.Levels ??= new Levels(); set(a.Levels); }, drag ? "curves-levels" : null);
        if (!drag) _s.History.Break();
    }
    void SetPoints(List<double>? pts, bool drag = false)
    {
        Edit(a =>
        {
            a.Curves ??= new Curves();
            // Any channel other than r, g or b writes the combined RGB curve.
            switch (_channel) { case "r": a.Curves.R = pts; break; case "g": a.Curves.G = pts; break; case "b": a.Curves.B = pts; break; default: a.Curves.Rgb = pts; break; }
        }, drag ? "curves-points" : null);
        if (!drag) _s.History.Break();
    }
    void UsePreset(string id)
    {
        var pts = Tone.Presets.FirstOrDefault(x => x.Id == id).Points;
        // The "linear" preset is stored as null rather than as a point list.
        SetPoints(id == "linear" ? null : new List<double>(pts));
    }
    void AutoLevels()
    {
        // Always uses the combined histogram, whatever channel is selected.
        var auto = Tone.AutoLevels(_hist[3]);
        Edit(a => a.Levels = auto);
        RebuildSliders();
    }
    void RebuildSliders()
    {
        // prekreslí hodnoty posuvníkov zo stavu (po auto-levels / reset)
        var levels = Lv();
        // Assumes the first five Grid rows in the right panel are the five level sliders, in the
        // order they were added.
        var sliders = _levelsPanel.Children.OfType<Grid>().Select(g => g.Children.OfType<Slider>().FirstOrDefault()).Where(x => x != null).ToList();
        if (sliders.Count >= 5)
        {
            sliders[0]!.Value = levels.InBlack;
            sliders[1]!.Value = levels.Gamma;
            sliders[2]!.Value = levels.InWhite;
            sliders[3]!.Value = levels.OutBlack;
            sliders[4]!.Value = levels.OutWhite;
        }
        _plot.InvalidateVisual();
    }
    void Restore()
    {
        _s.Edit("Krivky a urovne", d =>
        {
            var l = d.Find(_layerId);
            if (l == null) return;
            // If the layer had neither setting at open, both are cleared but the Adjust object
            // itself is kept; otherwise copies of the originals are written back.
            if (_origLevels == null && _origCurves == null) { if (l.Adjust != null) { l.Adjust.Levels = null; l.Adjust.Curves = null; } }
            else { l.Adjust ??= new Adjust(); l.Adjust.Levels = _origLevels?.Clone(); l.Adjust.Curves = _origCurves?.Clone(); }
        }, null);
        _s.History.Break();
    }

    // ---------------------------------------------------------------- kreslenie krivky
    void OnPaint(object? sender, SkiaSharp.Views.Desktop.SKPaintSurfaceEventArgs e)
    {
        var c = e.Surface.Canvas;
        c.Clear(new SKColor(22, 24, 32));
        // Device pixels per DIP, so the drawing below uses DIP coordinates: a 450-pixel surface on
        // a 300-DIP control gives 1.5.
        float scale = (float)(e.Info.Width / Math.Max(1, _plot.ActualWidth));
        c.Scale(scale);
        float w = (float)_plot.ActualWidth, h = (float)_plot.ActualHeight;
        float x0 = Pad, y0 = Pad, x1 = w - Pad, y1 = h - Pad;

        // histogram kanála na pozadí
        int[] hist = _channel switch { "r" => _hist[0], "g" => _hist[1], "b" => _hist[2], _ => _hist[3] };
        int max = 1;
        // Starting at 1 keeps the log denominator below non-zero even when every bin is empty.
        for (int i = 0; i < 256; i++) max = Math.Max(max, hist[i]);
        using (var hp = new SKPaint { Color = _channel switch { "r" => new SKColor(255, 90, 90, 110), "g" => new SKColor(90, 220, 120, 110), "b" => new SKColor(90, 150, 255, 110), _ => new SKColor(150, 160, 190, 110) } })
        {
            for (int i = 0; i < 256; i++)
            {
                // Logarithmic bar height: an empty bin gets 0 and the largest bin spans the full
                // plot height.
                float bh = (float)(Math.Log(1 + hist[i]) / Math.Log(1 + max)) * (y1 - y0);
                float bx = x0 + (x1 - x0) * i / 255f;
                c.DrawRect(bx, y1 - bh, Math.Max(1, (x1 - x0) / 256f), bh, hp);
            }
        }
        // mriežka
        using (var gp = new SKPaint { Color = new SKColor(255, 255, 255, 26), StrokeWidth = 1 })
        {
            // Three interior lines per axis split the plot into quarters.
            for (int i = 1; i < 4; i++)
            {
                c.DrawLine(x0 + (x1 - x0) * i / 4f, y0, x0 + (x1 - x0) * i / 4f, y1, gp);
                c.DrawLine(x0, y0 + (y1 - y0) * i / 4f, x1, y0 + (y1 - y0) * i / 4f, gp);
            }
        }
        // identita
        using (var ip = new SKPaint { Color = new SKColor(255, 255, 255, 40), StrokeWidth = 1, PathEffect = SKPathEffect.CreateDash(new float[] { 4, 4 }, 0) })
            c.DrawLine(x0, y1, x1, y0, ip);

        // krivka: najprv urovne, potom krivka kanála
        var lv = Lv();
        var table = Tone.SplineTable(Points());
        using (var pp = new SKPaint { Color = _channel switch { "r" => new SKColor(255, 120, 120), "g" => new SKColor(120, 230, 150), "b" => new SKColor(120, 170, 255), _ => SKColors.White }, Style = SKPaintStyle.Stroke, StrokeWidth = 2, IsAntialias = true })
        using (var path = new SKPath())
        {
            for (int i = 0; i < 256; i++)
            {
                double xn = i / 255.0;
                // Levels apply first and the curve table second; with neutral levels, input 0.5
                // indexes table[128], since Math.Round(127.5) rounds to the even 128.
                double yn = lv.IsNeutral ? xn : Tone.ApplyLevels(lv, xn);
                yn = table[(int)Math.Round(Math.Clamp(yn, 0, 1) * 255)];
                // Y is flipped so output 1 is at the top.
                float px = x0 + (x1 - x0) * i / 255f, py = y1 - (float)(yn * (y1 - y0));
                if (i == 0) path.MoveTo(px, py); else path.LineTo(px, py);
            }
            c.DrawPath(path, pp);
        }
        // kontrolné body
        var pts = Points();
        // Control points are drawn only for a non-straight curve, matching PlotDown, which starts
        // from the two endpoints in that case.
        if (!Curves.Straight(pts))
        {
            using var dot = new SKPaint { Color = SKColors.White, IsAntialias = true };
            using var ring = new SKPaint { Color = new SKColor(76, 141, 255), Style = SKPaintStyle.Stroke, StrokeWidth = 2, IsAntialias = true };
            // Points are read as x,y pairs; a trailing unpaired value is skipped.
            for (int i = 0; i + 1 < pts.Count; i += 2)
            {
                float px = x0 + (x1 - x0) * (float)pts[i], py = y1 - (y1 - y0) * (float)pts[i + 1];
                c.DrawCircle(px, py, 5, dot); c.DrawCircle(px, py, 5, ring);
            }
        }
    }

    (double X, double Y) ToCurve(System.Windows.Point p)
    {
        float w = (float)_plot.ActualWidth, h = (float)_plot.ActualHeight;
        // Inverse of OnPaint's mapping: for a width of 300 and X = 154, x = 146 / 284 ≈ 0.514.
        double x = (p.X - Pad) / Math.Max(1, w - 2 * Pad);
        double y = 1 - (p.Y - Pad) / Math.Max(1, h - 2 * Pad);
        return (Math.Clamp(x, 0, 1), Math.Clamp(y, 0, 1));
    }
    void PlotDown(object? sender, MouseButtonEventArgs e)
    {
        var pt = ToCurve(e.GetPosition(_plot));
        // Edits a copy, or the straight endpoints (0,0) and (1,1) when the channel has no curve or
        // a straight one.
        var pts = Points() is { } p && !Curves.Straight(p) ? new List<double>(p) : new List<double> { 0, 0, 1, 1 };
        // najbližší bod v rozumnom okolí?
        int hit = -1;
        for (int i = 0; i + 1 < pts.Count; i += 2)
            if (Math.Abs(pts[i] - pt.X) < 0.04 && Math.Abs(pts[i + 1] - pt.Y) < 0.06) { hit = i; break; }
        if (e.ChangedButton == MouseButton.Right)
        {
            // Only interior points can be removed: with 3 points (count 6), hit 2 passes (5 < 6)
            // but the last point at 4 does not.
            if (hit > 0 && hit + 3 < pts.Count) { pts.RemoveRange(hit, 2); SetPoints(pts); }
            return;
        }
        if (e.ChangedButton != MouseButton.Left) return;
        if (hit < 0)
        {
            int ins = 0;
            while (ins + 1 < pts.Count && pts[ins] < pt.X) ins += 2;
            pts.InsertRange(ins, new[] { pt.X, pt.Y });
            hit = ins;
        }
        _dragIndex = hit;
        // An existing point that was hit jumps to the cursor.
        pts[hit] = pt.X; pts[hit + 1] = pt.Y;
        SetPoints(pts, drag: true);
        // Capture keeps PlotMove events coming when the cursor leaves the plot.
        _plot.CaptureMouse();
    }
    void PlotMove(object? sender, MouseEventArgs e)
    {
        if (_dragIndex < 0 || e.LeftButton != MouseButtonState.Pressed) return;
        var pts = Points() is { } p ? new List<double>(p) : new List<double>();
        // Ignores a list that no longer reaches the dragged index.
        if (pts.Count == 0 || _dragIndex + 1 >= pts.Count) return;
        var c = ToCurve(e.GetPosition(_plot));
        // kvôli monotónnosti
        double lo = _dragIndex == 0 ? 0 : pts[_dragIndex - 2] + 0.01;
        double hi = _dragIndex + 2 >= pts.Count ? 1 : pts[_dragIndex + 2] - 0.01;
        // The x range lies 0.01 inside the neighbours; if they are under 0.02 apart, both bounds
        // fall to the midpoint, so neighbours at 0.40 and 0.41 give 0.405.
        if (hi < lo) lo = hi = (lo + hi) / 2;
        // The first and last points stay pinned at x 0 and 1; y follows the cursor without limits.
        double xv = _dragIndex == 0 ? 0 : (_dragIndex + 2 >= pts.Count ? 1 : Math.Clamp(c.X, lo, hi));
        pts[_dragIndex] = xv;
        pts[_dragIndex + 1] = c.Y;
        SetPoints(pts, drag: true);
    }
}
