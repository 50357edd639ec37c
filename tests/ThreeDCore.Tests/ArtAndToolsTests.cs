/*
 * Tests drive the art importers and the editor's mesh tools end to end. A PNG drawn with SkiaSharp
 * becomes a lithophane, and an SVG is flattened and extruded. A Session is edited through
 * MeshTools, and the results are checked by bounds, closure, volume and the exported 3MF config.
 * Each MeshTools call returns null when it succeeds or a message string when it refuses, and the
 * tests assert both outcomes. The [Collection("App")] attribute makes xUnit run these tests one
 * after another with the other members of that collection.
 */
using System.Numerics;
using SkiaSharp;
using ThreeDCore.App;
using ThreeDCore.Core;
using Xunit;
using static ThreeDCore.Tests.TestEnv;

namespace ThreeDCore.Tests;

/// <summary>Lithophane, SVG shapes and the editor's mesh tools (threaded hole, boolean, cut, parts).</summary>
[Collection("App")]
public class ArtAndToolsTests
{
    [Fact]
    public void Lithophane_of_a_drawn_png_is_a_closed_plate_of_the_asked_width()
    {
        var png = Path.Combine(TestEnv.NewDir("litho"), "foto.png");
        // The picture is 40 × 20, so its aspect is 2:1. Its left 20 columns are painted black over
        // a white clear.
        using (var bmp = new SKBitmap(40, 20))
        {
            using (var c = new SKCanvas(bmp))
            {
                c.Clear(SKColors.White);
                c.DrawRect(0, 0, 20, 20, new SKPaint { Color = SKColors.Black });   // left half dark
            }
            using var f = File.Create(png);
            bmp.Encode(f, SKEncodedImageFormat.Png, 100);
        }
        // Only WidthMm and FrameMm are set, so the thicknesses are the option defaults. The height
        // follows the picture: 50 × 20 / 40 = 25 mm.
        var m = ImportArt.Lithophane(png, new Lithophane.Options { WidthMm = 50, FrameMm = 0 });
        Assert.True(m.Check().Closed);
        var (lo, hi) = m.Bounds();
        Assert.Equal(50, hi.X - lo.X, 3);
        Assert.Equal(25, hi.Y - lo.Y, 0);   // aspect ratio of the picture
        // dark pixels are thick (MaxThickness), light ones thin (MinThickness)
        Assert.Equal(3.0, m.Positions.Where(p => p.X < -20).Max(p => p.Z), 3);
        Assert.Equal(0.8, m.Positions.Where(p => p.X > 20).Max(p => p.Z), 3);
    }

    [Fact]
    public void Svg_path_rect_circle_and_transform_extrude_to_a_closed_solid()
    {
        var svg = Path.Combine(TestEnv.NewDir("svg"), "tvar.svg");
        // The drawn extent is X 0..90 and Y 0..40. The triangle covers 0..30, the rect covers
        // 40..60 × 0..10, and the circle, moved to (80, 30) and scaled by 2, covers 70..90 ×
        // 20..40.
        File.WriteAllText(svg, """
            <svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 100 60">
              <path d="M0 0 L30 0 L30 30 Z"/>
              <rect x="40" y="0" width="20" height="10"/>
              <g transform="translate(80 30) scale(2)"><circle cx="0" cy="0" r="5"/></g>
            </svg>
            """);
        // SvgFlat fits the 90-unit width to 45 mm, a factor of 0.5 that also halves Y. Extrude
        // then gives the outline a depth of 4.
        var solid = Primitives.Extrude(ImportArt.SvgFlat(svg, 45), 4);
        var check = solid.Check();
        // The message shows the open edge count when closure fails.
        Assert.True(check.Closed, $"{check.OpenEdges} otvorenych hran");
        var (lo, hi) = solid.Bounds();
        Assert.Equal(45, hi.X - lo.X, 1);   // 0..90 drawn, scaled to 45 mm
        Assert.Equal(20, hi.Y - lo.Y, 1);   // 0..40: the circle moved to 30 and scaled to r = 10
        Assert.Equal(4, hi.Z - lo.Z, 3);
        // An SVG holding only text has no path, rect or circle to flatten, and it is rejected with
        // InvalidDataException.
        File.WriteAllText(svg, "<svg xmlns=\"http://www.w3.org/2000/svg\"><text>A</text></svg>");
        Assert.Throws<InvalidDataException>(() => ImportArt.SvgFlat(svg, 45));
    }

    [Fact]
    public void Threaded_hole_M8_in_a_box_then_3mf()
    {
        var dir = TestEnv.NewDir("thread");
        var s = new Session(Editing.CreateScene("kocka-zavit"));
        var kocka = Box(s, 30, 30, 20, "Kocka");
        // The program's ISO table, passed as App.xaml.cs --thread-test passes it.
        var iso = EditorWindow.IsoSizes;
        // M7 has no entry in the ISO table, so the call returns a message and adds no node.
        Assert.Equal("Neznama velkost M7", MeshTools.AddThreadHole(s, kocka.Id, "M7", 15, 0.3, iso));
        Assert.Null(MeshTools.AddThreadHole(s, kocka.Id, "M8", 15, 0.3, iso));

        var hole = Assert.Single(s.Scene.Nodes, n => n.ParentId == kocka.Id);
        Assert.Equal("negative", hole.VolumeType);
        Assert.Equal(hole.Id, s.SelectedId);
        var b = s.Bounds(hole)!.Value;
        Assert.Equal(5, b.min.Z, 3);                    // 15 mm down from the top face at 20
        Assert.Equal(21, b.max.Z, 3);                   // and 1 mm out of it
        Assert.Equal(8.3, b.max.X - b.min.X, 1);        // M8 plus 0.3 clearance

        // in a box scaled twice the thread keeps its ISO size
        s.Edit("Mierka", sc => sc.Find(kocka.Id)!.Scale = new Vector3(2));
        Assert.Null(MeshTools.AddThreadHole(s, kocka.Id, "M6", 5, 0.3, iso));
        var m6 = s.Bounds(s.Selected!)!.Value;
        // The M6 hole at depth 5 is 6.3 wide (6 + 0.3 clearance) and 6.0 high (5 down plus the 1
        // mm above the top). The parent's scale of 2 leaves the hole's world size unchanged.
        Assert.Equal((6.3, 6.0), (Math.Round(m6.max.X - m6.min.X, 1), Math.Round(m6.max.Z - m6.min.Z, 1)));

        Export.Write(s, Path.Combine(dir, "kocka-zavit.3mf"), true);
        // The hole's negative VolumeType reaches the PrusaSlicer model config as NegativeVolume.
        Assert.Contains("value=\"NegativeVolume\"", AppJobsTests.Entry(Path.Combine(dir, "kocka-zavit.3mf"), "Metadata/Slic3r_PE_model.config"));
    }

    [Fact]
    public void Boolean_and_plane_cut_of_scene_objects()
    {
        var s = new Session(Editing.CreateScene("Booleany"));
        var a = Box(s, 20, 20, 20, "A");
        var b = Box(s, 10, 10, 10, "B");
        // A is 20³ = 8000. B overlaps A's corner by 5³ = 125, and that overlap is what the
        // subtract removes.
        s.Edit("Posun", sc => sc.Find(b.Id)!.Position = new Vector3(10, 10, 15));   // 5 x 5 x 5 inside A's corner
        // Passing the same id twice is refused before any mesh work.
        Assert.Equal("Vyber dva rozne objekty.", MeshTools.Boolean(s, a.Id, a.Id, "union"));

        Assert.Null(MeshTools.Boolean(s, a.Id, b.Id, "subtract"));
        // The subtract replaces both nodes with a single new mesh node that has no Source.
        var only = Assert.Single(s.Scene.Nodes);
        Assert.Null(only.Source);
        var m = s.MeshOf(only)!;
        Assert.True(m.Check().Closed);
        Assert.Equal(8000 - 125, m.VolumeAndArea().volume, 0);
        s.Undo();
        Assert.Equal(2, s.Scene.Nodes.Count);   // one undo brings both back

        // C sits 100 mm along X, far from A, so their intersection is empty and reported as a
        // message.
        var c = Box(s, 10, 10, 10, "C");
        s.Edit("Posun", sc => sc.Find(c.Id)!.Position = new Vector3(100, 0, 0));
        Assert.Equal("Vysledok je prazdny (objekty sa nepretinaju?).", MeshTools.Boolean(s, a.Id, c.Id, "intersect"));

        // A reaches only Z = 20, so a plane at 25 misses it.
        Assert.StartsWith("Rovina je mimo objektu", MeshTools.Cut(s, a.Id, 'z', 25, "both"));
        // With "both", the lower half keeps A's id and is renamed "A A", and the upper half
        // becomes a new node named "A B".
        Assert.Null(MeshTools.Cut(s, a.Id, 'z', 5, "both"));
        var lower = s.Scene.Find(a.Id)!;
        var upper = s.Scene.Nodes.Single(n => n.Name == "A B");
        Assert.Equal("A A", lower.Name);
        Assert.Equal(5, s.Bounds(lower)!.Value.max.Z, 3);
        Assert.Equal(5, s.Bounds(upper)!.Value.min.Z, 3);
        Assert.Equal(20, s.Bounds(upper)!.Value.max.Z, 3);
        Assert.True(s.MeshOf(upper)!.Check().Closed);
    }

    [Fact]
    public void Parts_modifier_negative_volume_support_enforcer_and_blocker_go_to_the_3mf()
    {
        var s = new Session(Editing.CreateScene("Casti"));
        var a = Box(s, 40, 40, 20, "A");
        // An id that matches no node is refused.
        Assert.Equal("Najprv vyber objekt.", MeshTools.AddPart(s, "nic", "modifier"));
        foreach (var t in new[] { "modifier", "negative", "support_enforcer", "support_blocker" })
            Assert.Null(MeshTools.AddPart(s, a.Id, t));

        var parts = s.Scene.Nodes.Where(n => n.ParentId == a.Id).ToList();
        // Parts are added as children in call order, and each type gets its own name.
        Assert.Equal(["Modifikator", "Negativny objem", "Podpory tu", "Bez podpor"], parts.Select(n => n.Name));
        // Only the modifier gets a fill_density override of 60%.
        Assert.Equal("60%", parts[0].Overrides!["fill_density"]);
        // The negative part is half the size of the 40 × 40 × 20 box on each axis.
        Assert.Equal(new Vector3(20, 20, 10), Size(s, parts[1].Id));

        var path = Path.Combine(TestEnv.NewDir("parts"), "casti.3mf");
        Export.Write(s, path);
        var config = AppJobsTests.Entry(path, "Metadata/Slic3r_PE_model.config");
        foreach (var t in new[] { "ModifierMesh", "NegativeVolume", "SupportEnforcer", "SupportBlocker" })
            Assert.Contains($"key=\"volume_type\" value=\"{t}\"", config);
        // The support_enforcer part makes the scene report that it has enforcers.
        Assert.True(Supports.HasEnforcers(s.Scene));
    }
}
