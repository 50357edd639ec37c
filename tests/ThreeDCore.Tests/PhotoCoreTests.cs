using PhotoCore.Core;
using SkiaSharp;
using Xunit;

namespace ThreeDCore.Tests;

public class PhotoCoreTests
{
    [Fact]
    public void New_document_from_a_preset_and_every_template_builds_its_layers()
    {
        // A non-square preset makes a swapped width and height fail the next assert.
        var preset = Catalog.CanvasPresets.First(p => p.Width != p.Height);
        var d = Editing.CreateDocument("Novy", preset.Width, preset.Height, "transparent");
        Assert.Equal((preset.Width, preset.Height, "transparent"), (d.Width, d.Height, d.Background));
        Assert.Empty(d.Layers);
        // A zero-sized document is still created and gets its own Id.
        Assert.NotEqual(d.Id, Editing.CreateDocument("Druhy", 0, 0).Id);

        foreach (var t in DocTemplates.All)
        {
            var doc = DocTemplates.Create(DocTemplates.Find(t.Id)!);
            Assert.Equal((t.Width, t.Height), (doc.Width, doc.Height));
            Assert.Contains(t.Category, DocTemplates.Categories);
            Assert.Contains(doc.Layers, l => l.Kind == "text");
            foreach (var l in doc.Layers)
            {
                // Every font, shape and effect a template uses is offered by the catalog.
                if (l.Text != null)
                {
                    Assert.Contains(Catalog.Fonts, f => f.Id == l.Text.FontId);
                    Assert.DoesNotContain("\n", l.Name);
                    // Layer names built from template text stay on one line and within 27
                    // characters.
                    Assert.True(l.Name.Length <= 27);
                }
                if (l.Shape != null) Assert.Contains(Catalog.Shapes, s => s.Id == l.Shape.Kind);
                Assert.All(l.Effects, e => Assert.Contains(Catalog.Effects, c => c.Id == e.Kind));
            }
        }
    }

    [Fact]
    public void Layers_are_added_edited_grouped_aligned_and_the_canvas_changes()
    {
        var d = Editing.CreateDocument("Vrstvy", 1000, 1000);
        var img = Editing.AddImageLayer(d, "layers/a.png", 4000, 2000);
        // A 4000×2000 image on a 1000×1000 canvas is scaled by 1000 / 4000 = 0.25 so its wider
        // side fits.
        Assert.Equal(0.25, img.ScaleX);
        var text = Editing.AddTextLayer(d, "Ahoj svet");
        var rect = Editing.AddShapeLayer(d, "rect", 200, 100);
        var star = Editing.AddShapeLayer(d, "star", 100, 100);
        Assert.Equal("Hviezda", star.Name);
        var grad = Editing.AddGradientLayer(d, "radial");
        // A gradient layer covers the whole canvas.
        Assert.Equal((1000.0, 1000.0), (grad.NaturalWidth, grad.NaturalHeight));
        var bw = Editing.AddAdjustLayer(d, "bw");
        Assert.Equal("grayscale", bw.Effects.Single().Kind);
        Assert.NotNull(Editing.AddAdjustLayer(d, "levels").Adjust!.Levels);

        // Filter and adjustments: grey from the catalog, then +51 brightness.
        rect.FilterId = "bw";
        rect.Adjust = new Adjust { Brightness = 0.2 };
        var m = Editing.ColorMatrixFor(rect)!;
        // Index 0 is the red weight of the grey row. Index 4 is that row's offset, 0.2 × 255 = 51.
        Assert.Equal(0.2126f, m[0], 3);
        Assert.Equal(51f, m[4], 1);

        // Align and distribute.
        rect.X = 100; star.X = 150; text.X = 900; star.Y = 700;
        // X and Y are layer centres. Both shapes are 100 high, so matching tops moves the star to
        // the rectangle's Y, 500.
        Editing.AlignMany(d, [rect, star], "top");
        Assert.Equal(500, star.Y);
        // The rectangle at 100 and the text at 900 are the ends, so the star lands halfway at 500.
        Editing.DistributeMany(d, [rect, star, text], true);
        Assert.Equal(500, star.X);
        // A 200 wide rectangle aligned right on a 1000 wide canvas has its centre at 1000 - 100 =
        // 900.
        Editing.Align(d, rect, "right");
        Assert.Equal(900, rect.X);

        // Group and ungroup keep the order and the members.
        var g = Editing.GroupLayers(d, [star.Id, rect.Id], "Skupina A")!;
        // The group keeps document order (rect before star) whatever order the Ids come in, and
        // its members follow it directly.
        int at = d.IndexOf(g.Id);
        Assert.Equal([rect.Id, star.Id], d.Layers.Skip(at + 1).Take(2).Select(l => l.Id));
        Assert.Equal(2, Editing.ChildrenOf(d, g.Id).Count);
        Assert.True(Editing.Ungroup(d, g.Id));
        Assert.Null(d.Find(g.Id));
        Assert.All([rect, star], l => Assert.Null(l.ParentId));

        // Crop, canvas size and image size.
        Editing.Crop(d, 100, 200, 500.4, 300);
        // Crop rounds 500.4 to 500 and shifts layers by the crop origin: 900 - 100 = 800.
        Assert.Equal((500, 300, 800.0), (d.Width, d.Height, rect.X));
        Editing.ResizeCanvas(d, 700, 300, 0, 0.5);
        // With anchor 0 horizontally the left edge stays, so widening to 700 leaves X at 800.
        Assert.Equal(800, rect.X);
        Editing.ScaleDocument(d, 350, 150);
        // Going from 700×300 to 350×150 halves positions and scales: 800 → 400 and 0.25 → 0.125.
        Assert.Equal((400.0, 0.125), (rect.X, img.ScaleX));
        var corners = Editing.Corners(rect);
        // The first corner lies half the 200 natural width, times the scale, left of the centre.
        Assert.Equal(rect.X - 100 * rect.ScaleX, corners[0].X, 6);
    }

    [Fact]
    public void History_undoes_redoes_and_jumps_over_snapshots_with_merge_and_limit()
    {
        var d = Editing.CreateDocument("Historia", 100, 100);
        // A fresh history begins with an "Otvorenie" step before any push.
        var h = new History();
        h.Push(d, "Text");
        Editing.AddTextLayer(d, "A");
        h.Push(d, "Posun", "move");
        d.Layers[0].X = 10;
        h.Push(d, "Posun", "move");  // merged: within 800 ms
        d.Layers[0].X = 20;
        Assert.Equal(["Otvorenie", "Text", "Posun"], h.StepLabels());

        var back = h.Undo(d)!;
        // The merged step keeps its first snapshot, so one undo skips both moves back to the text
        // layer's starting X, 50.
        Assert.Equal(50, back.Layers[0].X);
        Assert.Equal(20, h.Redo(back)!.Layers[0].X);
        // Step 0 is the state before the text layer was added.
        var first = h.JumpTo(0, d)!;
        Assert.Empty(first.Layers);
        Assert.Equal(20, h.JumpTo(2, first)!.Layers[0].X);

        h.Limit = 2;
        // Break keeps the next push from merging with the previous one.
        h.Break();
        for (int i = 0; i < 4; i++) h.Push(d, "Krok " + i);
        // Limit counts steps after "Otvorenie": of four pushes only the last two remain, and the
        // opening step stays.
        Assert.Equal(["Otvorenie", "Krok 2", "Krok 3"], h.StepLabels());
        Assert.Equal(2, h.CurrentIndex);
    }

    [Fact]
    public void Tone_tables_come_from_levels_curves_and_every_preset()
    {
        // Neutral levels and curves give null, meaning no tables to apply.
        Assert.Null(Tone.Tables(new Levels(), new Curves()));
        var lv = Tone.Tables(new Levels { InBlack = 0.2, InWhite = 0.8 }, null);
        // Black 0.2 × 255 = 51 maps to 0 and white 0.8 × 255 = 204 maps to 255. The midpoint stays
        // 128.
        Assert.Equal((0, 0, 128, 255, 255), (lv[0][0], lv[0][51], lv[1][128], lv[2][204], lv[2][255]));
        var gamma = Tone.Tables(new Levels { Gamma = 2 }, null);
        // Gamma 2 maps x to sqrt(x): 128 → round(sqrt(128 / 255) × 255).
        Assert.Equal(Math.Round(Math.Sqrt(128 / 255.0) * 255), gamma[0][128]);

        // A curve on the red channel only leaves green alone.
        var cv = Tone.Tables(null, new Curves { R = [0, 0, 0.5, 0.75, 1, 1] });
        // Points are flat x, y pairs, so (0.5, 0.75) lifts red 128 to about 191.
        Assert.True(cv[0][128] > 180);
        Assert.Equal(128, cv[1][128]);

        foreach (var (id, _, pts) in Tone.Presets)
        {
            // Each preset is a flat x, y list. The table starts at the first y, ends at the last y
            // and never falls, allowing 1e-9 of rounding.
            var t = Tone.SplineTable([.. pts]);
            Assert.Equal(pts[1], t[0], 3);
            Assert.Equal(pts[^1], t[255], 3);
            for (int i = 1; i < 256; i++) Assert.True(t[i] >= t[i - 1] - 1e-9, id);
        }
        // A histogram that is non-zero only from bin 40 to 200 sets black and white to those bins
        // over 255.
        var auto = Tone.AutoLevels(Enumerable.Range(0, 256).Select(i => i is >= 40 and <= 200 ? 100 : 0).ToArray());
        Assert.Equal((40 / 255.0, 200 / 255.0), (auto.InBlack, auto.InWhite));
    }

    [Fact]
    public void Pen_path_gives_svg_flattens_hits_and_becomes_a_shape_layer()
    {
        var p = PenPaths.Create("Obluk");
        p.Nodes.Add(PathNode.Corner(10, 10));
        var smooth = PathNode.Corner(110, 10);
        // Smoothing mirrors the handle (130, 40) around the node into the incoming control (90,
        // -20). The corner node before it keeps its control on itself.
        smooth.SetSmooth(130, 40);
        p.Nodes.Add(smooth);
        Assert.Equal("M10 10 C10 10 90 -20 110 10", PenPaths.ToSvg(p));
        // One start point plus 8 steps for the single curve segment.
        Assert.Equal(1 + 8, PenPaths.Flatten(p, 8).Count);
        // Within 3 units of the handle the hit is part 2 of node 1; near the anchor it is part 0.
        Assert.Equal((1, 2), PenPaths.Hit(p, 129, 41, 3));
        Assert.Equal((1, 0), PenPaths.Hit(p, 111, 11, 3));
        Assert.Null(PenPaths.Hit(p, 60, 60, 3));

        p.Nodes.Add(PathNode.Corner(60, 80));
        p.Closed = true;
        Assert.EndsWith(" Z", PenPaths.ToSvg(p));
        var l = PenPaths.ToShapeLayer(p, "#FF0000", null, 2);
        var (x, y, w, h) = PenPaths.Bounds(p);
        // The layer is centred on the path bounds, and its path data is shifted so the bounds
        // origin becomes 0.
        Assert.Equal(("path", "#FF0000", x + w / 2), (l.Shape!.Kind, l.Shape.Fill, l.X));
        Assert.StartsWith("M" + Math.Round(10 - x, 3).ToString(System.Globalization.CultureInfo.InvariantCulture), l.Shape.PathData);
        // A path that is not closed gets no fill.
        Assert.Null(PenPaths.ToShapeLayer(new PenPath { Nodes = p.Nodes }, "#FF0000", null, 2).Shape!.Fill);
    }

    [Fact]
    public void Palette_extracts_the_main_colours_of_a_small_image()
    {
        using var bmp = new SKBitmap(20, 10, SKColorType.Bgra8888, SKAlphaType.Premul);
        using (var c = new SKCanvas(bmp))
        {
            c.Clear(SKColors.Transparent);
            using var p = new SKPaint();
            // 12 columns of the first colour, 6 of the second and 2 left transparent. Colours come
            // back ordered by pixel count.
            p.Color = new SKColor(0xFF, 0x40, 0x20); c.DrawRect(0, 0, 12, 10, p);
            p.Color = new SKColor(0x20, 0x40, 0xFF); c.DrawRect(12, 0, 6, 10, p);
        }
        Assert.Equal(["#FF4020", "#2040FF"], Palette.Extract(bmp.GetPixelSpan(), 3));
        // Four transparent pixels give no colours.
        Assert.Empty(Palette.Extract(new byte[16]));
    }
}
