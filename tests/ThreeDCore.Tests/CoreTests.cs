/*
 * Tests cover the 3D core outside the editor. SceneStore packages are exported, imported and
 * checked for entries that stay inside the scene folder. ASCII STL reading, CSG union and framed
 * lithophanes are checked too. Overhang detection feeds the triangle states that Paint run-length
 * encodes, and G-code is read for layers, stats and price. Print history records keep a G-code
 * copy and write CSV. A Prusa INI bundle is resolved through inherits and turned into a slicer
 * config.
 */
using System.IO.Compression;
using System.Numerics;
using ThreeDCore.Core;
using Xunit;

namespace ThreeDCore.Tests;

public class CoreTests
{
    [Fact]
    public void Package_export_then_import_makes_a_new_scene_with_the_same_content()
    {
        var box = Primitives.Box(10, 20, 30);
        var ball = Primitives.Sphere(5, 24, 12);
        var s = Editing.CreateScene("Balik");
        // Each mesh gets a new id, becomes a node, and is saved into the scene's storage before
        // the scene is saved.
        foreach (var m in new[] { box, ball }) { m.Id = Editing.NewId(); Editing.AddMeshNode(s, m, "Teleso"); SceneStore.SaveMesh(s, m); }
        s.Materials.Add(new Material { Id = "m1", Texture = "textures/drevo.png" });
        SceneStore.Save(s);
        var tex = SceneStore.TexturePath(s, "textures/drevo.png");
        Directory.CreateDirectory(Path.GetDirectoryName(tex)!);
        // The texture bytes are written where the store resolves the material's relative path, so
        // the package must carry them.
        File.WriteAllBytes(tex, [1, 2, 3, 4]);

        var pkg = Path.Combine(TestEnv.NewDir("pkg"), "balik.3dcore");
        SceneStore.ExportPackage(s, pkg);
        var copy = SceneStore.ImportPackage(pkg);

        // Import creates a new scene id while keeping the node mesh ids and the content.
        Assert.NotEqual(s.Id, copy.Id);
        var back = SceneStore.Load(copy.Id)!;
        Assert.Equal("Balik", back.Name);
        Assert.Equal(s.Nodes.Select(n => n.MeshId), back.Nodes.Select(n => n.MeshId));
        Assert.Equal(box.TriangleCount, SceneStore.LoadMesh(back, box.Id)!.TriangleCount);
        Assert.Equal(ball.TriangleCount, SceneStore.LoadMesh(back, ball.Id)!.TriangleCount);
        Assert.Equal([1, 2, 3, 4], File.ReadAllBytes(SceneStore.TexturePath(back, "textures/drevo.png")));

        // ako "Duplikovat" a headless(): zmazanie kópie nechá originál celý
        SceneStore.Delete(copy.Id);
        Assert.Equal(2, SceneStore.Load(s.Id)!.Nodes.Count);
        Assert.NotNull(SceneStore.LoadMesh(s, ball.Id));
        Assert.True(File.Exists(tex));
    }

    [Fact]
    public void Package_entry_climbing_out_of_the_scene_folder_is_not_written_outside_it()
    {
        var pkg = Path.Combine(TestEnv.NewDir("pkg"), "zly.3dcore");
        // A unique name means no earlier file can satisfy or spoil the check.
        var name = "unik-" + Guid.NewGuid().ToString("N") + ".txt";
        using (var zip = ZipFile.Open(pkg, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(zip.CreateEntry("scene.json").Open())) w.Write(SceneStore.ToJson(Editing.CreateScene("Zly")));
            using (var w = new StreamWriter(zip.CreateEntry("../../" + name).Open())) w.Write("x");
        }
        // vnútri priečinka scény, alebo balík odmietnutý; scenes/<id>/../../ je koreň úložiska
        try { SceneStore.ImportPackage(pkg); } catch (IOException) { }
        Assert.False(File.Exists(Path.Combine(SceneStore.Root, name)));
    }

    [Fact]
    public void Stl_reads_an_ascii_file_as_other_programs_write_it()
    {
        var path = Path.Combine(TestEnv.NewDir("formats"), "b.stl");
        File.WriteAllText(path, "solid t\n facet normal 0 0 1\n  outer loop\n   vertex 0 0 0\n   vertex 1 0 0\n   vertex 0 1.5 0\n  endloop\n endfacet\nendsolid t\n");
        var ascii = Stl.Read(path);
        Assert.Equal(1, ascii.TriangleCount);
        // The third vertex keeps its order and its decimal 1.5.
        Assert.Equal(new Vector3(0, 1.5f, 0), ascii.Positions[ascii.Indices[2]]);
    }

    [Fact]
    public void Csg_union_of_overlapping_boxes_is_one_closed_solid()
    {
        var a = Primitives.Box(20, 20, 20);
        var b = Primitives.Box(20, 20, 20);
        b.Transform(Matrix4x4.CreateTranslation(10, 0, 0));
        var union = Csg.Union(a, b);
        Assert.True(union.Check().Closed);
        // The boxes overlap by 10 × 20 × 20 = 4000, so the union is 8000 + 8000 − 4000 = 12000.
        Assert.Equal(12000, union.VolumeAndArea().volume, 0);
    }

    [Fact]
    public void Lithophane_with_its_frame_is_closed_and_frame_high()
    {
        var gray = new float[4, 5];
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 5; x++) gray[y, x] = x / 4f; // 1 = biela (ako ImportArt.GrayGrid)
        var o = new Lithophane.Options { WidthMm = 40, MinThickness = 0.8, MaxThickness = 3, FrameMm = 3 };
        var m = Lithophane.Build(gray, o);
        // Samples are grid points: 5 columns give 4 gaps of 10 mm for a 40 mm width, and 4 rows
        // give 3 gaps, so the relief is 30 mm deep.
        Assert.True(m.Check().Closed);
        var (lo, hi) = m.Bounds();
        // rám 3 mm okolo reliéfu 40 × 30, vysoký ako najhrubšie miesto
        Assert.Equal(46, hi.X - lo.X, 3);
        Assert.Equal(36, hi.Y - lo.Y, 3);
        // X = 23 is half of 46, the right outer edge of a plate centred on X, and it stands at
        // MaxThickness.
        Assert.Equal(3, m.Positions.Where(p => MathF.Abs(p.X - 23) < 1e-3f).Max(p => p.Z), 3);
    }

    [Fact]
    public void Supports_detect_overhangs_keep_blockers_and_paint_round_trips()
    {
        // stĺp s ramenom: spodok ramena (z = 24) je previs, spodok stĺpa leží na podložke
        var m = Primitives.Box(10, 10, 30);
        // The column is one box of 12 triangles, so the arm's triangles start at index 12.
        m.Append(Primitives.Box(20, 10, 6), Matrix4x4.CreateTranslation(10, 0, 24));
        var world = Matrix4x4.CreateTranslation(0, 0, 7);
        var states = Supports.Detect(m, world);
        // Only the arm's two bottom triangles, indices 12 and 13, are marked Enforce.
        Assert.Equal([12, 13], Enumerable.Range(0, states.Count).Where(i => states[i] == Supports.Enforce));
        // Stats counts those 2 triangles and their area: the arm's 20 × 10 bottom face is 200.
        Assert.Equal((2, 200.0), Supports.Stats(m, world, states));

        var keep = new byte[m.TriangleCount];
        keep[12] = Supports.Block;
        // A triangle already set in keep as Block stays blocked, and detection still marks its
        // neighbour.
        var again = Supports.Detect(m, world, keep: keep);
        Assert.Equal(Supports.Block, again[12]);
        Assert.Equal(Supports.Enforce, again[13]);

        var rle = Paint.Encode(again);
        // Each run is written as value x count: 12 zeros, one 2 (Block), one 1 (Enforce) and 10
        // zeros, 24 triangles in all.
        Assert.Equal("0x12,2x1,1x1,0x10", rle);
        Assert.Equal(again, Paint.Decode(rle, m.TriangleCount));
        // All-zero states encode to null, and a count that is not a number decodes to null.
        Assert.Null(Paint.Encode(new byte[5]));
        Assert.Null(Paint.Decode("1xA", 5));
    }

    [Fact]
    public void Gcode_read_stats_and_price()
    {
        var path = Path.Combine(TestEnv.NewDir("gcode"), "a.gcode");
        File.WriteAllText(path, string.Join('\n',
            "M83", "G1 Z0.2 F600", "G1 X10 Y0 E1 ; obvod", "G1 X10 Y10 E1", "G0 X0 Y10", "T1", "G1 Z0.4", "G1 X0 Y0 E0.5",
            "; estimated printing time (normal mode) = 1h 2m 3s", "; filament used [g] = 1.50, 0.50", ""));

        // Layers are keyed by Z, so the Z moves at 0.2 and 0.4 open the two layers.
        var layers = Gcode.Read(path);
        Assert.Equal([0.2f, 0.4f], layers.Select(l => l.Z));
        // Layer 0 has three moves: two G1 moves with E and one G0 travel, which is not an
        // extrusion.
        Assert.Equal(3, layers[0].Moves.Count);
        Assert.Equal(2, layers[0].Extrusions);
        // After T1, the one move in the second layer is made with tool 1.
        Assert.Equal(1, layers[1].Moves.Single().Tool);

        var (time, grams) = Gcode.Stats(path);
        Assert.Equal(new TimeSpan(1, 2, 3), time);
        // The time and the per-filament grams come from the trailing comments.
        Assert.Equal([1.5, 0.5], grams);

        var printer = new Printer { CostPerHour = 1 };
        printer.Filaments[1].PricePerKg = 50;
        var (total, material, hours) = Gcode.Price(printer, grams, time);
        // Filament 0 uses its unset price, 0.025 per gram, and filament 1 is set to 50 per kg, or
        // 0.05 per gram. The material cost is 0.0375 + 0.025 = 0.0625.
        Assert.Equal(1.5 * 0.025 + 0.5 * 0.05, material, 6);
        // At a cost of 1 per hour, the machine cost equals the hours, about 1.034.
        Assert.Equal(time!.Value.TotalHours, hours, 6);
        Assert.Equal(material + hours, total, 6);
    }

    [Fact]
    public void Print_history_adds_a_copy_lists_newest_first_and_writes_csv()
    {
        var dir = TestEnv.NewDir("history");
        var gcode = Path.Combine(dir, "a.gcode");
        File.WriteAllText(gcode, "G1 X1 E1\n");
        // The semicolon and quotes in the name test CSV quoting.
        var scene = Editing.CreateScene("Stojan; \"novy\"");
        var first = PrintHistory.Add(scene, gcode, TimeSpan.FromMinutes(90), [10, 2.5], 1.25, "0.20mm");
        // The pause makes the second record newer, so it lists first.
        Thread.Sleep(5);
        var second = PrintHistory.Add(scene, gcode, null, [1], null, null);
        // Rewriting the source afterwards shows that history keeps its own copy of the G-code.
        File.WriteAllText(gcode, "zmeneny");

        var list = PrintHistory.List().Where(r => r.SceneId == scene.Id).ToList();
        Assert.Equal([second.Id, first.Id], list.Select(r => r.Id));
        Assert.Equal("G1 X1 E1\n", File.ReadAllText(PrintHistory.GcodePath(first)));

        var csv = PrintHistory.ToCsv([first]).Split('\n');
        Assert.StartsWith("datum;scena;stav;", csv[0]);
        // The name is quoted with its inner quotes doubled. The 90 minutes and the 10 + 2.5 = 12.5
        // grams appear as shown.
        Assert.EndsWith(";\"Stojan; \"\"novy\"\"\";Narezane;90;12.5;1.25;0.2;15;\"0.20mm\";\"\"", csv[1]);
    }

    [Fact]
    public void Prusa_bundle_resolves_inherits_and_builds_the_config()
    {
        var ini = Path.Combine(TestEnv.NewDir("bundle"), "Test.ini");
        File.WriteAllText(ini, """
            # maly bundle
            [printer:*common*]
            printer_model = COREONE
            printer_variant = 0.4
            bed_shape = 0x0,250x0,250x220,0x220
            [printer:Test CORE One MMU3]
            inherits = *common*
            printer_model = COREONEMMU3
            [print:*base*]
            layer_height = 0.15
            perimeters = 3
            compatible_printers_condition = printer_model=="COREONE"
            [print:0.20mm SPEED @COREONE]
            inherits = *base*
            layer_height = 0.2
            [print:0.20mm @MK4]
            layer_height = 0.2
            [filament:*fil*]
            filament_type = PLA
            temperature = 215
            [filament:Red PLA]
            inherits = *fil*
            filament_colour = #FF0000
            [filament:Blue PETG]
            inherits = *fil*
            filament_type = PETG
            temperature = 240
            filament_colour = #0000FF
            """);
        var b = Prusa.Bundle.Load(ini);
        // Sections named with asterisks serve only as bases and are not listed as printers.
        Assert.Equal(["Test CORE One MMU3"], b.Names("printer"));
        var print = b.Resolve("print", "0.20mm SPEED @COREONE");
        Assert.Equal("0.2", print["layer_height"]);
        // Resolving merges the chain: layer_height 0.2 overrides the base's 0.15, perimeters 3 is
        // inherited, and the inherits key is dropped.
        Assert.Equal("3", print["perimeters"]);
        Assert.False(print.ContainsKey("inherits"));
        // For the MMU3 printer, only the SPEED profile is compatible, and the @MK4 profile is left
        // out.
        Assert.Equal(["0.20mm SPEED @COREONE"], Prusa.CompatibleNames(b, "print", "Test CORE One MMU3"));

        var cfg = Prusa.BuildConfig(b, "Test CORE One MMU3", "0.20mm SPEED @COREONE", ["Red PLA", "Blue PETG"],
            new PrintSettings { LayerHeight = 0.15, InfillPercent = 20, Supports = true }, ["#FF0000", "#0000FF"])
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Contains("printer_model = COREONEMMU3", cfg);
        Assert.Contains("bed_shape = 0x0,250x0,250x220,0x220", cfg);
        // The layer height of 0.15 from PrintSettings replaces the profile's 0.2, and perimeters
        // becomes 2 rather than the profile's 3.
        Assert.Contains("layer_height = 0.15", cfg);
        Assert.Contains("perimeters = 2", cfg);
        Assert.Contains("fill_density = 20%", cfg);
        Assert.Contains("support_material = 1", cfg);
        // Per-filament values are joined in the given filament order: types and colours with ";",
        // temperatures with ",".
        Assert.Contains("filament_type = PLA;PETG", cfg);
        Assert.Contains("temperature = 215,240", cfg);
        Assert.Contains("extruder_colour = #FF0000;#0000FF", cfg);
        Assert.Contains("binary_gcode = 0", cfg);
        Assert.DoesNotContain(cfg, l => l.StartsWith("compatible_printers_condition") || l.StartsWith("inherits"));
    }
}
