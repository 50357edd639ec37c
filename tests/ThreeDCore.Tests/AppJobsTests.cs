/*
 * Exercises the App's export, import, text and texture jobs and the save cycle on real files in
 * test folders. Scenes are built in a Session and written as STL, OBJ or 3MF. They are read back
 * with the Core readers and compared by triangle counts, names, extruders and bounds. The Entry
 * helper opens a written 3MF as a zip to inspect its XML.
 */
using System.IO.Compression;
using System.Numerics;
using System.Xml.Linq;
using ThreeDCore.App;
using ThreeDCore.Core;
using Xunit;
using static ThreeDCore.Tests.TestEnv;

namespace ThreeDCore.Tests;

/// <summary>3DCore's model jobs that need no window, through the App's own WPF-free files
/// (linked from ThreeDCore.App/src). One collection: a Session sets the static Editing.MeshProvider.</summary>
[Collection("App")]
public class AppJobsTests
{
    static Session NewSession(string name) => new(Editing.CreateScene(name));

    /// <summary>
    /// Reads one zip entry as text. A missing entry fails at the null-forgiving GetEntry result
    /// rather than returning empty text.
    /// </summary>
    internal static string Entry(string zipPath, string name)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        using var r = new StreamReader(zip.GetEntry(name)!.Open());
        return r.ReadToEnd();
    }

    [Fact]
    public void Export_a_stored_scene_to_stl_obj_and_3mf()
    {
        var made = NewSession("Export");
        var box = Box(made);
        var cyl = made.AddPrimitive(new Primitive { Kind = "cylinder", Radius = 5, Height = 15, Segments = 32 }, "Valec");
        made.Edit("Filament", sc => sc.Find(cyl.Id)!.Extruder = 2);
        Editing.Arrange(made.Scene);
        Assert.Null(MeshTools.AddPart(made, box.Id, "modifier"));
        made.Save();
        var dir = TestEnv.NewDir("export");

        // --export <sceneId>: the stored scene
        var s = new Session(SceneStore.Load(made.Scene.Id)!);
        Export.Write(s, Path.Combine(dir, "a.stl"));
        var parts = s.Scene.Nodes.Where(n => n.VolumeType == "part").Sum(n => s.MeshOf(n)!.TriangleCount);
        Assert.Equal(parts, Stl.Read(Path.Combine(dir, "a.stl")).TriangleCount);   // modifier stays out
        Export.Write(s, Path.Combine(dir, "a.obj"));
        Assert.Equal(["Kocka", "Valec"], Obj.Read(Path.Combine(dir, "a.obj")).Select(x => x.name).Order());
        Export.Write(s, Path.Combine(dir, "a.3mf"));
        var plain = ThreeMf.Read(Path.Combine(dir, "a.3mf"));
        // Ordered by name, Kocka has extruder 1 and Valec the 2 set earlier, so each extruder
        // survives the 3MF round trip.
        Assert.Equal([1, 2], plain.OrderBy(i => i.Name).Select(i => i.Extruder));

        // for the slicer: moved to the bed centre
        Export.Write(s, Path.Combine(dir, "b.3mf"), forSlicer: true);
        var bed = ThreeMf.Read(Path.Combine(dir, "b.3mf"));
        foreach (var (p, q) in plain.OrderBy(i => i.Name).Zip(bed.OrderBy(i => i.Name)))
        {
            var shift = q.Mesh.Bounds().Min - p.Mesh.Bounds().Min;
            // Each object moves by the same (125, 110, 0), so the slicer copy shifts the whole
            // arrangement without changing the spacing between objects.
            Assert.Equal(new Vector3(125, 110, 0), shift, new Vector3Close(0.01f));
        }
        // An extension other than STL, OBJ or 3MF is refused with NotSupportedException.
        Assert.Throws<NotSupportedException>(() => Export.Write(s, Path.Combine(dir, "a.3dcore")));

        // a part under a hidden parent is its own object; the hidden box's modifier stays out
        s.Edit("Skryt", sc => { sc.Find(cyl.Id)!.ParentId = box.Id; sc.Find(box.Id)!.Visible = false; });
        Export.Write(s, Path.Combine(dir, "c.3mf"));
        Assert.Equal("Valec", Assert.Single(ThreeMf.Read(Path.Combine(dir, "c.3mf"))).Name);
    }

    [Fact]
    public void Import_stl_obj_and_3mf_into_a_session_arranges_several_parts_apart()
    {
        var dir = TestEnv.NewDir("import");
        var cube = Primitives.Box(10, 10, 10);
        // The cube is written 40, 50, 7 away from the origin. The import below still centres it on
        // X and Y and puts its bottom at Z 0.
        Stl.Write(cube, Path.Combine(dir, "kocka.stl"), Matrix4x4.CreateTranslation(40, 50, 7));
        Obj.Write([("A", cube, Matrix4x4.Identity), ("B", Primitives.Box(5, 5, 5), Matrix4x4.Identity)], Path.Combine(dir, "dve.obj"));
        ThreeMf.Write([new ThreeMf.Item("P", cube, Matrix4x4.Identity, 1, "#FF0000"), new ThreeMf.Item("Q", cube, Matrix4x4.Identity, 3, "#00FF00"),
                       new ThreeMf.Item("R", cube, Matrix4x4.CreateTranslation(5, 0, 0), 2, "#0000FF")], Path.Combine(dir, "tri.3mf"));
        var s = NewSession("Import");

        var one = Assert.Single(Import.File(s, Path.Combine(dir, "kocka.stl")));
        var b = s.Bounds(one)!.Value;
        Assert.Equal(Vector3.Zero, new Vector3((b.min.X + b.max.X) / 2, (b.min.Y + b.max.Y) / 2, b.min.Z), new Vector3Close(1e-3f));
        Assert.Equal("kocka", one.Name);

        Assert.Equal(["A", "B"], Import.File(s, Path.Combine(dir, "dve.obj")).Select(n => n.Name));
        // an object without UVs before one with them: the second keeps its own UVs
        var bare = cube.Clone();
        bare.Uvs.Clear();
        Obj.Write([("A", bare, Matrix4x4.Identity), ("B", cube, Matrix4x4.Identity)], Path.Combine(dir, "uv.obj"));
        // The UVs are compared as sets, so their order and any repeats in the file don't matter.
        Assert.True(cube.Uvs.ToHashSet().SetEquals(Obj.Read(Path.Combine(dir, "uv.obj"))[1].mesh.Uvs));
        var three = Import.File(s, Path.Combine(dir, "tri.3mf"));
        // The extruder numbers come back in the file's item order: 1, 3 and 2.
        Assert.Equal([1, 3, 2], three.Select(n => n.Extruder));

        var boxes = s.Scene.Nodes.Select(n => s.Bounds(n)!.Value).ToList();
        // There are six nodes: the single STL cube, the two OBJ objects and the three 3MF items.
        Assert.Equal(6, boxes.Count);
        // Every pair of footprints must be apart on X or on Y; touching edges count as apart.
        for (int i = 0; i < boxes.Count; i++)
            for (int j = i + 1; j < boxes.Count; j++)
                Assert.True(boxes[i].max.X <= boxes[j].min.X || boxes[j].max.X <= boxes[i].min.X
                         || boxes[i].max.Y <= boxes[j].min.Y || boxes[j].max.Y <= boxes[i].min.Y, $"{i} a {j} sa prekryvaju");
        Assert.NotNull(SceneStore.Load(s.Scene.Id));   // several parts: arranged and saved
        Assert.Throws<NotSupportedException>(() => Import.File(s, Path.Combine(dir, "x.ply")));
    }

    [Fact]
    public void Text_primitive_is_a_solid_through_TextMesh()
    {
        var s = NewSession("Text");
        var n = s.AddPrimitive(new Primitive { Kind = "text", Text = "3D", FontId = "poppins-bold", FontSize = 14, Height = 3 }, "Text", TextMesh.Build);
        var m = s.MeshOf(n)!;
        Assert.True(m.Check().Closed);
        var size = Size(s, n.Id);
        Assert.Equal(3, size.Z, 3);
        Assert.InRange(size.Y, 7, 14);        // cap height of a 14 mm font
        Assert.InRange(size.X, size.Y, 30);   // two glyphs side by side
        // Text made only of spaces yields no mesh.
        Assert.Null(TextMesh.Build("  ", "poppins-bold", 14));
    }

    [Fact]
    public void Textured_box_cylinder_sphere_and_rounded_box_export_to_3mf_with_texture_coordinates_on_every_triangle()
    {
        var s = NewSession("Textura");
        // as "Generovat" in the material panel: the texture file, then the node's own material with it
        const string file = "textures/uvgrid.png";
        // The texture file is written before any node refers to it.
        Materials.Generate("uvgrid", "#FFFFFF", SceneStore.TexturePath(s.Scene, file));
        foreach (var p in new Primitive[] { new() { Kind = "box" }, new() { Kind = "box", Bevel = 3 }, new() { Kind = "cylinder" }, new() { Kind = "sphere" } })
        {
            var n = s.AddPrimitive(p, p.Kind + p.Bevel);
            s.Edit("Textura", sc => Materials.Own(sc, sc.Find(n.Id)!).Texture = file);
        }
        var path = Path.Combine(TestEnv.NewDir("uv"), "textura.3mf");
        Export.Write(s, path);

        // In the 3MF core schema, a triangle's p1 to p3 are per-vertex property indices. A p3 on
        // every triangle therefore means each one carries per-vertex properties, here texture
        // coordinates.
        XNamespace core = "http://schemas.microsoft.com/3dmanufacturing/core/2015/02";
        var objects = XDocument.Parse(Entry(path, "3D/3dmodel.model")).Descendants(core + "object").ToList();
        // There is one object per primitive: the plain box, the bevelled box, the cylinder and the
        // sphere.
        Assert.Equal(4, objects.Count);
        foreach (var o in objects)
            Assert.True(o.Descendants(core + "triangle").All(t => t.Attribute("p3") != null), (string?)o.Attribute("name"));
    }

    [Fact]
    public void Scene_editing_in_a_session_add_rebuild_undo_redo_save_and_reload()
    {
        var s = NewSession("Uprava");
        var n = Box(s);
        var p = n.Source!.Clone();
        p.Width = 40;
        s.RebuildPrimitive(n.Id, p);
        Assert.Equal(40, Size(s, n.Id).X, 3);

        // Undo steps back first through the rebuild, giving width 20 again, and then through the
        // add, which also clears the selection. The two Redo calls replay both steps in order.
        s.Undo();
        Assert.Equal(20, Size(s, n.Id).X, 3);
        s.Undo();
        Assert.Null(s.Scene.Find(n.Id));
        Assert.Null(s.SelectedId);
        s.Redo();
        s.Redo();
        Assert.Equal(40, Size(s, n.Id).X, 3);

        s.Rename("Uprava 2");
        s.Save();
        // Saving clears the unsaved-changes flag.
        Assert.False(s.Dirty);
        var back = new Session(SceneStore.Load(s.Scene.Id)!);
        var bn = back.Scene.Find(n.Id)!;
        Assert.Equal("Uprava 2", back.Scene.Name);
        Assert.Equal(40, bn.Source!.Width);
        Assert.Equal(40, Size(back, bn.Id).X, 3);
        Assert.Single(Directory.GetFiles(Path.Combine(SceneStore.SceneDir(s.Scene.Id), "meshes")));   // Save prunes unused meshes
        Assert.Contains(SceneStore.ListAll(), x => x.Id == s.Scene.Id);
        // After Delete, the store has nothing to load for this id.
        SceneStore.Delete(s.Scene.Id);
        Assert.Null(SceneStore.Load(s.Scene.Id));
    }
}
