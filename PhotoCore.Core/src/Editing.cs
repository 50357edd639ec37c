/*
 * Static operations that build and change a Document: creating it, adding layers of several kinds
 * at the canvas center, grouping through ParentId, reordering and removing layers, resizing,
 * scaling and cropping the canvas, and aligning, distributing and snapping layers. Methods that
 * change the document call Touch afterwards, so UpdatedAt follows the edit. A layer's X and Y are
 * its center. ToCanvas maps local pixels through perspective, flip, scale, skew, rotation and that
 * center, and ToLayer undoes the same steps in reverse, which HitTest, LayerAt and Corners rely
 * on. ColorMatrixFor merges a catalog filter with the layer's adjustments into one color matrix.
 */
using ClipCore.Core;

namespace PhotoCore.Core;

/// <summary>
/// Operácie nad Document: vrstvy, plátno, geometria a farebné matice.
/// </summary>
public static class Editing
{
    public static string NewId() => ClipCore.Core.Editing.NewId();

    /// <summary>
    /// Unix time in milliseconds (UTC), the unit stored in CreatedAt and UpdatedAt.
    /// </summary>
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static Document CreateDocument(string name, int width, int height, string background = "#FFFFFF")
    {
        // One clock reading is shared so CreatedAt and UpdatedAt start equal; sizes are clamped to
        // at least 1, so a width of 0 or -5 becomes 1.
        var now = Now();
        return new()
        {
            Id = NewId(),
            Name = name,
            Width = Math.Max(1, width),
            Height = Math.Max(1, height),
            Background = background,
            CreatedAt = now,
            UpdatedAt = now,
        };
    }

    public static void Touch(Document d) => d.UpdatedAt = Now();

    public static Layer AddImageLayer(Document d, string file, int width, int height, string? name = null,
        bool fit = true)
    {
        // The default name numbers from the count of existing image layers, so after a deletion
        // the same number can appear again; the layer starts centered because X and Y mark its
        // center.
        var l = new Layer
        {
            Id = NewId(),
            Kind = "image",
            Name = name ?? $"Obrazok {d.Layers.Count(x => x.Kind == "image") + 1}",
            X = d.Width / 2.0,
            Y = d.Height / 2.0,
            Image = new ImageContent { File = file, Width = width, Height = height },
        };
        // Veľká fotka sa zmestí do plátna (nikdy nezväčšujeme pod 100 %).
        if (fit && width > 0 && height > 0)
        {
            // Fit example: a 1920x1080 canvas with a 4000x3000 photo gives min(0.48, 0.36) = 0.36;
            // an 800x600 image gives min(2.4, 1.8) = 1.8, capped to 1.0 by the outer Min.
            var s = Math.Min(1.0, Math.Min((double)d.Width / width, (double)d.Height / height));
            l.ScaleX = l.ScaleY = s;
        }
        d.Layers.Add(l);
        Touch(d);
        return l;
    }

    public static Layer AddTextLayer(Document d, string text = "Text", double? size = null)
    {
        // Names longer than 20 characters keep the first 20 plus an ellipsis; the default size is
        // 8 % of canvas width, rounded, at least 24, so width 1920 gives 154 and width 200 gives
        // 24.
        var l = new Layer
        {
            Id = NewId(),
            Kind = "text",
            Name = text.Length > 20 ? text[..20] + "..." : text,
            X = d.Width / 2.0,
            Y = d.Height / 2.0,
            Text = new TextContent
            {
                Text = text,
                Size = size ?? Math.Max(24, Math.Round(d.Width * 0.08)),
            },
        };
        d.Layers.Add(l);
        Touch(d);
        return l;
    }

    public static Layer AddShapeLayer(Document d, string kind, double width, double height,
        string fill = "#4C8DFF", string? stroke = null)
    {
        // The kind string is stored unchecked; an unknown kind still gets a layer, named by the
        // fallback in ShapeName.
        var l = new Layer
        {
            Id = NewId(),
            Kind = "shape",
            Name = ShapeName(kind),
            X = d.Width / 2.0,
            Y = d.Height / 2.0,
            Shape = new ShapeContent { Kind = kind, Width = width, Height = height, Fill = fill, Stroke = stroke },
        };
        d.Layers.Add(l);
        Touch(d);
        return l;
    }

    public static string ShapeName(string kind) => kind switch
    {
        "rect" => "Obdlznik", "ellipse" => "Elipsa", "line" => "Ciara", "arrow" => "Sipka",
        "triangle" => "Trojuholnik", "star" => "Hviezda", "polygon" => "Mnohouholnik",
        _ => "Tvar",
    };

    public static Layer AddDrawingLayer(Document d)
    {
        // The drawing surface takes the canvas size at creation; ResizeCanvas, ScaleDocument and
        // Crop later change only layer position and scale, not this stored size.
        var l = new Layer
        {
            Id = NewId(),
            Kind = "drawing",
            Name = $"Kresba {d.Layers.Count(x => x.Kind == "drawing") + 1}",
            X = d.Width / 2.0,
            Y = d.Height / 2.0,
            Drawing = new DrawingContent { Width = d.Width, Height = d.Height },
        };
        d.Layers.Add(l);
        Touch(d);
        return l;
    }

    public static Layer AddGradientLayer(Document d, string kind = "linear",
        double? width = null, double? height = null)
    {
        // Gradient size falls back to the canvas size when width or height is not given, each one
        // independently.
        var g = new GradientContent { Kind = kind, Width = width ?? d.Width, Height = height ?? d.Height };
        var l = new Layer
        {
            Id = NewId(),
            Kind = "gradient",
            Name = $"Gradient {d.Layers.Count(x => x.Kind == "gradient") + 1}",
            X = d.Width / 2.0,
            Y = d.Height / 2.0,
            Gradient = g,
        };
        d.Layers.Add(l);
        Touch(d);
        return l;
    }

    public static Layer AddAdjustLayer(Document d, string preset = "curves")
    {
        var l = new Layer
        {
            Id = NewId(),
            Kind = "adjust",
            Name = AdjustName(preset),
            X = d.Width / 2.0,
            Y = d.Height / 2.0,
            Area = new AreaContent { Width = d.Width, Height = d.Height, Preset = preset },
            Adjust = new Adjust(),
        };
        // The preset picks the starting state: levels and curves create their objects, bw and blur
        // add an effect instead of touching Adjust, tint and exposure set one value, and any other
        // preset (including look) keeps the default Adjust.
        switch (preset)
        {
            case "levels": l.Adjust.Levels = new Levels(); break;
            case "curves": l.Adjust.Curves = new Curves(); break;
            case "bw": l.Effects.Add(new Effect { Kind = "grayscale", Amount = 1 }); break;
            case "tint": l.Adjust.Temperature = 0.25; break;
            case "exposure": l.Adjust.Exposure = 0.2; break;
            case "blur": l.Effects.Add(new Effect { Kind = "blur", Amount = 0.25 }); break;
        }
        d.Layers.Add(l);
        Touch(d);
        return l;
    }

    public static string AdjustName(string preset) => preset switch
    {
        "levels" => "Urovne", "curves" => "Krivky", "bw" => "Ciernobiela",
        "tint" => "Nadych", "exposure" => "Expozicia", "look" => "Look (LUT)", "blur" => "Rozmazanie",
        _ => "Uprava",
    };

    // Vrstvy & skupiny: skupina je prázdny prostredok; deti mu patria cez
    // ParentId.

    public static Layer AddGroup(Document d, string name = "Skupina")
    {
        // The group spans the whole canvas but carries no content; it has no members until layers
        // set ParentId to its Id.
        var g = new Layer
        {
            Id = NewId(),
            Kind = "group",
            Name = name,
            X = d.Width / 2.0,
            Y = d.Height / 2.0,
            Area = new AreaContent { Width = d.Width, Height = d.Height, Preset = "group" },
        };
        d.Layers.Add(g);
        Touch(d);
        return g;
    }

    /// <summary>Priame deti skupiny (pri hĺbke 1 sú všetci jej členovia).</summary>
    public static List<Layer> ChildrenOf(Document d, string groupId) =>
        d.Layers.Where(x => x.ParentId == groupId).ToList();

    /// <summary>
    /// Zoskupí označené vrstvy: nová skupina prevezme miesto prvej z nich
    /// v zozname, vrstvy nasledujú hneď za ňou vo svojom poradí.
    /// </summary>
    public static Layer? GroupLayers(Document d, IEnumerable<string> ids, string? name = null)
    {
        var set = new HashSet<string>(ids);
        // Existing groups are skipped, so this call never nests a group, and unknown ids are
        // ignored; members keep document order, not the order of ids.
        var members = d.Layers.Where(x => set.Contains(x.Id) && x.Kind != "group").ToList();
        if (members.Count == 0) return null;
        // The first member's index is taken before removal; no member lies before it, so the index
        // still points at the right slot afterwards. Example: [A,B,C,D] grouping B and D gives at
        // = 1, then [A,C], then [A,G,B,D,C].
        int at = d.Layers.FindIndex(x => x.Id == members[0].Id);
        var g = new Layer
        {
            Id = NewId(), Kind = "group",
            Name = name ?? $"Skupina {d.Layers.Count(x => x.Kind == "group") + 1}",
            X = d.Width / 2.0, Y = d.Height / 2.0,
            Area = new AreaContent { Width = d.Width, Height = d.Height, Preset = "group" },
        };
        // A member already in another group is moved into the new one; its old group keeps its
        // place in the list.
        foreach (var m in members) { d.Layers.Remove(m); m.ParentId = g.Id; }
        at = Math.Clamp(at, 0, d.Layers.Count);
        d.Layers.Insert(at, g);
        d.Layers.InsertRange(at + 1, members);
        Touch(d);
        return g;
    }

    public static bool Ungroup(Document d, string groupId)
    {
        var g = d.Find(groupId);
        if (g == null || g.Kind != "group") return false;
        // Children keep their positions in the list; only the link to the group is cleared before
        // the group itself is removed.
        foreach (var c in ChildrenOf(d, groupId)) c.ParentId = null;
        d.Layers.Remove(g);
        Touch(d);
        return true;
    }

    /// <summary>Ohraničujúci rámec (x, y, w, h) viacerých vrstiev v plátne.</summary>
    public static (double x, double y, double w, double h) BoxOf(IEnumerable<Layer> layers)
    {
        // Extreme seeds let the first box replace them; with no layers they stay crossed, which
        // the check below turns into an empty box.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var l in layers)
        {
            var (x, y, w, h) = Box(l);
            minX = Math.Min(minX, x); minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x + w); maxY = Math.Max(maxY, y + h);
        }
        if (minX > maxX) return (0, 0, 0, 0);
        return (minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>Zarovná označené vrstvy voči spoločnému rámcu.</summary>
    public static void AlignMany(Document d, IReadOnlyList<Layer> layers, string how)
    {
        if (layers.Count == 0) return;
        // A single layer is aligned to the canvas, since its own box would leave it where it is.
        if (layers.Count == 1) { Align(d, layers[0], how); return; }
        var (x, y, w, h) = BoxOf(layers);
        foreach (var l in layers)
        {
            // Absolute scale keeps the size of flipped layers positive; rotation and skew are
            // ignored. Example: box x = 100, w = 300 and a 50 px wide layer aligned right gives X
            // = 100 + 300 - 25 = 375.
            double lw = l.NaturalWidth * Math.Abs(l.ScaleX), lh = l.NaturalHeight * Math.Abs(l.ScaleY);
            switch (how)
            {
                case "left": l.X = x + lw / 2; break;
                case "hcenter": l.X = x + w / 2; break;
                case "right": l.X = x + w - lw / 2; break;
                case "top": l.Y = y + lh / 2; break;
                case "vcenter": l.Y = y + h / 2; break;
                case "bottom": l.Y = y + h - lh / 2; break;
            }
        }
        Touch(d);
    }

    /// <summary>Rozmiestni vrstvy rovnomerne (prvá a posledná zostávajú).</summary>
    public static void DistributeMany(Document d, IReadOnlyList<Layer> layers, bool horizontal)
    {
        // With fewer than three layers there is no inner layer to move.
        if (layers.Count < 3) return;
        // Centers are spaced evenly, not the gaps between edges. Example: centers 0, 10 and 100
        // give step 50, so the middle layer moves to 50.
        var sorted = layers.OrderBy(l => horizontal ? l.X : l.Y).ToList();
        double from = horizontal ? sorted[0].X : sorted[0].Y;
        double to = horizontal ? sorted[^1].X : sorted[^1].Y;
        double step = (to - from) / (sorted.Count - 1);
        for (int i = 1; i < sorted.Count - 1; i++)
        {
            if (horizontal) sorted[i].X = from + step * i;
            else sorted[i].Y = from + step * i;
        }
        Touch(d);
    }

    public static bool Remove(Document d, string id)
    {
        int i = d.IndexOf(id);
        if (i < 0) return false;
        var removed = d.Layers[i];
        d.Layers.RemoveAt(i);
        // Skupina odnesie svoje deti (odstránenie skupiny ruší aj obsah).
        if (removed.Kind == "group") d.Layers.RemoveAll(x => x.ParentId == id);
        Touch(d);
        return true;
    }

    public static Layer? Duplicate(Document d, string id)
    {
        int i = d.IndexOf(id);
        if (i < 0) return null;
        // Only the copy's own Id is renewed here; it goes directly after the original, offset 20
        // px right and down.
        var copy = d.Layers[i].Clone();
        copy.Id = NewId();
        copy.Name += " (kopia)";
        copy.X += 20;
        copy.Y += 20;
        d.Layers.Insert(i + 1, copy);
        Touch(d);
        return copy;
    }

    public static bool Move(Document d, string id, int delta)
    {
        int i = d.IndexOf(id);
        // delta is a swap distance, not a shift: delta 2 exchanges the layer with the one two
        // places away and leaves the layers between untouched; a missing id gives i = -1, which
        // the check rejects.
        int j = i + delta;
        if (i < 0 || j < 0 || j >= d.Layers.Count) return false;
        (d.Layers[i], d.Layers[j]) = (d.Layers[j], d.Layers[i]);
        Touch(d);
        return true;
    }

    /// <summary>Presunie vrstvu na konkrétny index (poradie UI; 0 = navrchu).</summary>
    public static bool MoveTo(Document d, string id, int index)
    {
        int i = d.IndexOf(id);
        if (i < 0) return false;
        var l = d.Layers[i];
        d.Layers.RemoveAt(i);
        // The index applies to the list after removal and is clamped to its size; with 5 layers an
        // index of 99 puts the layer last, at position 4.
        d.Layers.Insert(Math.Clamp(index, 0, d.Layers.Count), l);
        Touch(d);
        return true;
    }

    // Kotva 0–1 (0,5 = stred): anchorX=1 oreže naľavo, 0 vpravo.

    public static void ResizeCanvas(Document d, int width, int height, double anchorX = 0.5, double anchorY = 0.5)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        // The growth times the anchor shifts every layer. Example: 1000 to 1200 wide gives dx =
        // 100 at anchor 0.5, 0 at anchor 0 (space added on the right) and 200 at anchor 1.
        double dx = (width - d.Width) * anchorX;
        double dy = (height - d.Height) * anchorY;
        foreach (var l in d.Layers) { l.X += dx; l.Y += dy; }
        d.Width = width;
        d.Height = height;
        Touch(d);
    }

    public static void ScaleDocument(Document d, int width, int height)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        // Positions and per-layer scales are multiplied by the same ratios, so layers keep their
        // place relative to the canvas. Example: 1000x800 to 500x800 gives sx = 0.5, sy = 1,
        // squeezing layers horizontally.
        double sx = (double)width / d.Width, sy = (double)height / d.Height;
        foreach (var l in d.Layers)
        {
            l.X *= sx; l.Y *= sy; l.ScaleX *= sx; l.ScaleY *= sy;
        }
        d.Width = width;
        d.Height = height;
        Touch(d);
    }

    public static void Crop(Document d, double x, double y, double w, double h)
    {
        // The crop origin moves to (0,0) by shifting layers; nothing is clipped, so content
        // outside the new bounds stays in the layers. The new size is rounded, at least 1.
        int nw = Math.Max(1, (int)Math.Round(w));
        int nh = Math.Max(1, (int)Math.Round(h));
        foreach (var l in d.Layers) { l.X -= x; l.Y -= y; }
        d.Width = nw;
        d.Height = nh;
        Touch(d);
    }

    public static void FitLayer(Document d, Layer l, bool cover = false)
    {
        double nw = l.NaturalWidth, nh = l.NaturalHeight;
        if (nw <= 0 || nh <= 0) return;
        // Contain uses the smaller ratio, cover the larger. Example: canvas 1000x500 and natural
        // size 400x400 give contain 1.25 and cover 2.5. Rotation is reset while skew and flips are
        // kept; a zero natural size leaves the layer and UpdatedAt unchanged.
        double s = cover ? Math.Max(d.Width / nw, d.Height / nh) : Math.Min(d.Width / nw, d.Height / nh);
        l.ScaleX = l.ScaleY = s;
        l.RotationDeg = 0;
        l.X = d.Width / 2.0;
        l.Y = d.Height / 2.0;
        Touch(d);
    }

    public static void Center(Document d, Layer l)
    {
        l.X = d.Width / 2.0;
        l.Y = d.Height / 2.0;
        Touch(d);
    }

    public static void Align(Document d, Layer l, string how)
    {
        // Aligns the unrotated scaled size to the canvas edges; X is a center, so left alignment
        // puts it at half the width.
        double w = l.NaturalWidth * Math.Abs(l.ScaleX), h = l.NaturalHeight * Math.Abs(l.ScaleY);
        switch (how)
        {
            case "left": l.X = w / 2; break;
            case "hcenter": l.X = d.Width / 2.0; break;
            case "right": l.X = d.Width - w / 2; break;
            case "top": l.Y = h / 2; break;
            case "vcenter": l.Y = d.Height / 2.0; break;
            case "bottom": l.Y = d.Height - h / 2; break;
        }
        Touch(d);
    }

    // ---- geometria ----

    /// <summary>
    /// Ohraničujúci obdĺžnik (lavý horný roh, šírka, výška) vrstvy v rovine
    /// plátna. Základ pre snap na okraje/stred — pri rotácii/skosení je to
    /// obal, postačuje na zarovnávanie.
    /// </summary>
    public static (double x, double y, double w, double h) Box(Layer l)
    {
        double w = l.NaturalWidth * Math.Abs(l.ScaleX), h = l.NaturalHeight * Math.Abs(l.ScaleY);
        return (l.X - w / 2, l.Y - h / 2, w, h);
    }

    /// <summary>Obmedzenie uhla na ±80° — pri 90° tan vo vzorci explodoval.</summary>
    public static (double tx, double ty) SkewTan(Layer l)
    {
        // Clamping keeps tan finite; tan(80°) is about 5.67.
        double tanDeg(double a) => Math.Tan(Math.Clamp(a, -80, 80) * Math.PI / 180);
        double tx = tanDeg(l.SkewX), ty = tanDeg(l.SkewY);
        // 1 - tx·ty is the determinant of the skew matrix that ToLayer divides by; when it is near
        // zero (both skews 45°, tan = 1), ty is dropped so the mapping stays invertible.
        if (Math.Abs(1 - tx * ty) < 1e-6) ty = 0;
        return (tx, ty);
    }

    /// <summary>
    /// Homografia zo 4 rohov: lokálny obdĺžnik vrstvy → štvoruholník
    /// daný rohmi vrstvy. Null = bez perspektívy.
    /// </summary>
    public static double[]? PerspectiveMatrix(Layer l)
    {
        if (!l.HasPerspective) return null;
        double W = l.NaturalWidth, H = l.NaturalHeight;
        if (W <= 0 || H <= 0) return null;
        // Corners holds four points x0,y0 … x3,y3 as fractions of the layer size for the local
        // corners (0,0), (W,0), (W,H), (0,H); the matrix maps that unit square onto them.
        var c = l.Corners!;
        double x0 = c[0], y0 = c[1], x1 = c[2], y1 = c[3];
        double x2 = c[4], y2 = c[5], x3 = c[6], y3 = c[7];
        double dx1 = x1 - x2, dx2 = x3 - x2, sx = x0 - x1 + x2 - x3;
        double dy1 = y1 - y2, dy2 = y3 - y2, sy = y0 - y1 + y2 - y3;
        double a, b, c2, d, e, f, g, h2;
        // When the quad is a parallelogram, the perspective terms vanish. Example: corners [0,0,
        // 1,0, 1,1, 0,1] give sx = sy = 0 and the identity.
        if (Math.Abs(sx) < 1e-9 && Math.Abs(sy) < 1e-9)
        {
            // afín: rovnobežníkový quad
            a = x1 - x0; b = x2 - x1; c2 = x0;
            d = y1 - y0; e = y2 - y1; f = y0;
            g = 0; h2 = 0;
        }
        else
        {
            // When corners 1, 2 and 3 lie on one line there is no unique solution, so the layer is
            // drawn without perspective.
            double den = dx1 * dy2 - dy1 * dx2;
            if (Math.Abs(den) < 1e-12) return null;
            g = (sx * dy2 - sy * dx2) / den;
            h2 = (dx1 * sy - dy1 * sx) / den;
            a = x1 - x0 + g * x1; b = x3 - x0 + h2 * x3; c2 = x0;
            d = y1 - y0 + g * y1; e = y3 - y0 + h2 * y3; f = y0;
        }
        // The unit-square matrix is wrapped in scaling so it takes local pixels 0..W, 0..H and
        // returns pixels: diag(W,H,1)·M·diag(1/W,1/H,1), written out element by element.
        return new[] { a, b * W / H, c2 * W, d * H / W, e, f * H, g / W, h2 / H, 1.0 };
    }

    public static double[]? Invert3x3(double[] m)
    {
        double a = m[0], b = m[1], c = m[2], d = m[3], e = m[4], f = m[5], g = m[6], h = m[7], k = m[8];
        // Row-major inverse from cofactors divided by the determinant; a near-zero determinant
        // returns null, and ToLayer then keeps the coordinates without perspective.
        double det = a * (e * k - f * h) - b * (d * k - f * g) + c * (d * h - e * g);
        if (Math.Abs(det) < 1e-12) return null;
        double iv = 1 / det;
        return new[]
        {
            (e * k - f * h) * iv, (c * h - b * k) * iv, (b * f - c * e) * iv,
            (f * g - d * k) * iv, (a * k - c * g) * iv, (c * d - a * f) * iv,
            (d * h - e * g) * iv, (b * g - a * h) * iv, (a * e - b * d) * iv,
        };
    }

    public static (double x, double y) Apply3x3(double[] m, double x, double y)
    {
        double z = m[6] * x + m[7] * y + m[8];
        // Points on the matrix's horizon line give z near 0; the floor avoids division by zero.
        if (Math.Abs(z) < 1e-12) z = 1e-12;
        return ((m[0] * x + m[1] * y + m[2]) / z, (m[3] * x + m[4] * y + m[5]) / z);
    }

    /// <summary>Z plátna do lokálnych pixelov vrstvy (inverzia flip → scale → skew → rotate).</summary>
    public static (double lx, double ly) ToLayer(Layer l, double px, double py)
    {
        // Steps run in the reverse of ToCanvas: remove the center, rotate back, undo skew, divide
        // out scale, undo flips, move the origin to the top-left, then undo perspective.
        double dx = px - l.X, dy = py - l.Y;
        double r = -l.RotationDeg * Math.PI / 180;
        double rx = dx * Math.Cos(r) - dy * Math.Sin(r), ry = dx * Math.Sin(r) + dy * Math.Cos(r);
        var (tx, ty) = SkewTan(l);
        if (tx != 0 || ty != 0)
        {
            // The tuple assignment computes both values from the old rx and ry, which the inverse
            // skew needs; den matches the determinant that SkewTan keeps away from zero.
            double den = 1 - tx * ty;
            (rx, ry) = ((rx - tx * ry) / den, (ry - ty * rx) / den);
        }
        // A zero scale is treated as 1 to avoid dividing by zero.
        double sx = l.ScaleX == 0 ? 1 : l.ScaleX, sy = l.ScaleY == 0 ? 1 : l.ScaleY;
        double lx = rx / sx, ly = ry / sy;
        if (l.FlipX) lx = -lx;
        if (l.FlipY) ly = -ly;
        lx += l.NaturalWidth / 2.0;
        ly += l.NaturalHeight / 2.0;
        var p = PerspectiveMatrix(l);
        if (p != null)
        {
            var inv = Invert3x3(p);
            if (inv != null) return Apply3x3(inv, lx, ly);
        }
        return (lx, ly);
    }

    public static (double px, double py) ToCanvas(Layer l, double lx, double ly)
    {
        var p = PerspectiveMatrix(l);
        // Perspective acts on raw local pixels first, so the rest of the chain sees the warped
        // point.
        if (p != null) (lx, ly) = Apply3x3(p, lx, ly);
        double x = lx - l.NaturalWidth / 2.0, y = ly - l.NaturalHeight / 2.0;
        if (l.FlipX) x = -x;
        if (l.FlipY) y = -y;
        x *= l.ScaleX;
        y *= l.ScaleY;
        var (tx, ty) = SkewTan(l);
        if (tx != 0 || ty != 0) (x, y) = (x + tx * y, y + ty * x);
        double r = l.RotationDeg * Math.PI / 180;
        return (l.X + x * Math.Cos(r) - y * Math.Sin(r), l.Y + x * Math.Sin(r) + y * Math.Cos(r));
    }

    public static bool HitTest(Layer l, double px, double py)
    {
        var (x, y) = ToLayer(l, px, py);
        // The test runs in local pixels, so rotation, skew and perspective are honored, unlike
        // Box; points on the edges count as hits.
        return x >= 0 && y >= 0 && x <= l.NaturalWidth && y <= l.NaturalHeight;
    }

    public static Layer? LayerAt(Document d, double px, double py)
    {
        // Scans from the end, so the later layer in the list wins; hidden and locked layers are
        // skipped, and null means nothing was hit.
        for (int i = d.Layers.Count - 1; i >= 0; i--)
        {
            var l = d.Layers[i];
            if (l.Visible && !l.Locked && HitTest(l, px, py)) return l;
        }
        return null;
    }

    /// <summary>Rohy vrstvy v plátne: TL, TR, BR, BL.</summary>
    public static (double X, double Y)[] Corners(Layer l)
    {
        double w = l.NaturalWidth, h = l.NaturalHeight;
        // Uses ToCanvas, so unlike Box these points follow rotation, skew and perspective.
        var tl = ToCanvas(l, 0, 0);
        var tr = ToCanvas(l, w, 0);
        var br = ToCanvas(l, w, h);
        var bl = ToCanvas(l, 0, h);
        return new[] { tl, tr, br, bl };
    }

    /// <summary>
    /// Prichytí (x,y) na okraje/stred plátna, vodidlá a mriežku (magnetické
    /// prichytenie). tol = tolerancia v px. Vráti upravené (x,y).
    /// </summary>
    public static (double x, double y) Snap(Document d, Layer l, double x, double y, double tol,
        double gridStep = 0)
    {
        double w = l.NaturalWidth * Math.Abs(l.ScaleX), h = l.NaturalHeight * Math.Abs(l.ScaleY);
        // X and Y snap independently against canvas edges and center, guides and, when gridStep
        // exceeds 1, grid lines.
        var xRefs = new List<double> { 0, d.Width / 2.0, d.Width };
        var yRefs = new List<double> { 0, d.Height / 2.0, d.Height };
        foreach (var g in d.Guides) (g.Vertical ? xRefs : yRefs).Add(g.Pos);
        if (gridStep > 1)
        {
            // magnet mriežky
            for (double u = 0; u <= d.Width + 0.5; u += gridStep) xRefs.Add(u);
            // The +0.5 lets the last grid line at the canvas edge survive floating-point error.
            for (double u = 0; u <= d.Height + 0.5; u += gridStep) yRefs.Add(u);
        }
        // Starting the best distances at tol accepts only matches closer than tol, and the
        // strictly-smaller test keeps the first of equally close candidates.
        var bestX = x; var bestY = y; var dxBest = tol; var dyBest = tol;
        foreach (var rx in xRefs)
        {
            // Each reference is tried against the layer's left edge, center and right edge; off
            // turns the matched edge back into a center. Example: w = 100, x = 52, tol = 5: the
            // left edge at 2 is 2 from 0, so X becomes 50.
            foreach (var (edge, off) in new[] { (x - w / 2, w / 2), (x, 0.0), (x + w / 2, -w / 2) })
            {
                double diff = Math.Abs(edge - rx);
                if (diff < dxBest) { dxBest = diff; bestX = rx + off; }
            }
        }
        foreach (var ry in yRefs)
        {
            foreach (var (edge, off) in new[] { (y - h / 2, h / 2), (y, 0.0), (y + h / 2, -h / 2) })
            {
                double diff = Math.Abs(edge - ry);
                if (diff < dyBest) { dyBest = diff; bestY = ry + off; }
            }
        }
        return (bestX, bestY);
    }

    // ---- kompozitný filter ----

    /// <summary>
    /// Farebná matica vrstvy: najprv filter (look), potom úpravy
    /// (expozícia, odtieň a ostatné nastavenia). Null = identita.
    /// </summary>
    public static float[]? ColorMatrixFor(Layer l)
    {
        float[]? m = null;
        // Unknown filter ids and the none entry contribute nothing, so the result stays null
        // unless adjustments apply.
        var f = l.FilterId == null ? null : Catalog.Filters.FirstOrDefault(x => x.Id == l.FilterId);
        if (f != null && f.Id != "none") m = f.Matrix;
        if (l.Adjust != null && !l.Adjust.IsNeutral)
        {
            var a = l.Adjust;
            var adj = ClipCore.Core.ColorMatrix.Adjust(new ClipCore.Core.ColorAdjust
            {
                Brightness = a.Brightness, Contrast = a.Contrast,
                Saturation = a.Saturation, Temperature = a.Temperature,
            });
            if (a.Exposure != 0)
            {
                // The gain is 2^(2·Exposure): 0.2 (the exposure preset) gives about 1.32 and 0.5
                // gives 2; alpha stays at 1.
                float gain = (float)Math.Pow(2, a.Exposure * 2);
                adj = ClipCore.Core.ColorMatrix.Multiply(new[]
                {
                    gain, 0f, 0f, 0f, 0f,
                    0f, gain, 0f, 0f, 0f,
                    0f, 0f, gain, 0f, 0f,
                    0f, 0f, 0f, 1f, 0f,
                }, adj);
            }
            if (a.Hue != 0) adj = ClipCore.Core.ColorMatrix.Multiply(HueRotate(a.Hue), adj);
            m = m == null ? adj : ClipCore.Core.ColorMatrix.Multiply(adj, m);
        }
        return m;
    }

    public static float[] HueRotate(double deg)
    {
        // The matrix has rows of 5 (four channel weights plus an offset); 0° gives u = 1, w = 0
        // and the identity. Each color row's weights sum to 1 at any angle, so neutral grays keep
        // their value.
        double t = deg * Math.PI / 180, u = Math.Cos(t), w = Math.Sin(t);
        float lr = 0.213f, lg = 0.715f, lb = 0.072f;
        return new float[]
        {
            (float)(lr + u * (1 - lr) + w * -lr), (float)(lg + u * -lg + w * -lg), (float)(lb + u * -lb + w * (1 - lb)), 0,0,
            (float)(lr + u * -lr + w * 0.143), (float)(lg + u * (1 - lg) + w * 0.140), (float)(lb + u * -lb + w * -0.283), 0,0,
            (float)(lr + u * -lr + w * -(1 - lr)), (float)(lg + u * -lg + w * lg), (float)(lb + u * (1 - lb) + w * lb), 0,0,
            0,0,0,1,0,
        };
    }
}
