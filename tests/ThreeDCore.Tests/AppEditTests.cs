/*
 * Drives a Session through the property-panel edits on boxes and checks both each result and what
 * Undo restores. It covers transforms, size, quarter turns, mirroring, bed placement and centring,
 * per-object overrides, duplication, and primitive parameter edits. It also checks that material
 * presets match the templates' material ids and the texture kinds.
 */
using System.Numerics;
using SkiaSharp;
using ThreeDCore.App;
using ThreeDCore.Core;
using Xunit;
using static ThreeDCore.Tests.TestEnv;

namespace ThreeDCore.Tests;

/// <summary>The editor's properties panel: the Session edits its rows and buttons call, each undoable, and materials.</summary>
[Collection("App")]
public class AppEditTests
{
    [Fact]
    public void Position_size_rotation_mirror_and_bed_edits_each_undo()
    {
        var s = new Session(Editing.CreateScene("Poloha"));
        var id = Box(s, 20, 10, 5).Id;

        s.SetTransform(id, new Vector3(30, 40, 7), null, null);
        Assert.Equal(new Vector3(30, 40, 7), s.Scene.Find(id)!.Position);
        // Only the changed axis counts; the scale stays uniform.
        s.SetSize(id, 20, 10, 10);
        // Z went from 5 to 10, a factor of 2, so X and Y double too: 20 becomes 40 and 10 becomes
        // 20.
        Assert.Equal(new Vector3(40, 20, 10), Size(s, id));
        s.Undo();
        Assert.Equal(new Vector3(20, 10, 5), Size(s, id));

        // Axis 2 is Z, and 0.5 gives the 45 degrees asserted below. Two such calls make 90, which
        // swaps the X and Y extents to 10 and 20.
        s.Rotate90(id, 2, 0.5f);
        Assert.Equal(45, s.Scene.Find(id)!.RotationDeg.Z, 3);
        s.Rotate90(id, 2, 0.5f);
        Assert.Equal(new Vector3(10, 20, 5), Size(s, id), new Vector3Close(0.01f));
        s.Mirror(id, 0);
        Assert.Equal(-1, s.Scene.Find(id)!.Scale.X);

        // Dropping moves only Z: the bottom lands at 0 while X stays at the 30 set earlier.
        s.DropOnBed(id);
        Assert.Equal(0, s.Bounds(s.Scene.Find(id)!)!.Value.min.Z, 3);
        Assert.Equal(30, s.Scene.Find(id)!.Position.X, 3);
        s.CenterObject(id);
        var b = s.Bounds(s.Scene.Find(id)!)!.Value;
        Assert.Equal(0, (b.min.X + b.max.X) / 2, 3);
        Assert.Equal(0, (b.min.Y + b.max.Y) / 2, 3);
        // One Undo takes back only the centring, so X returns to the 30 it had after the drop.
        s.Undo();
        Assert.Equal(30, s.Scene.Find(id)!.Position.X, 3);
    }

    [Fact]
    public void Overrides_and_duplicate_each_undo()
    {
        var s = new Session(Editing.CreateScene("Objekt"));
        var id = Box(s, 10, 10, 10).Id;
        s.SetOverride(id, "fill_density", " 80% ");
        var n = s.Scene.Find(id)!;
        // Surrounding spaces are trimmed from the stored value.
        Assert.Equal("80%", n.Overrides!["fill_density"]);
        // A blank value removes the key and an empty set goes back to null.
        s.SetOverride(id, "fill_density", " ");
        Assert.Null(s.Scene.Find(id)!.Overrides);

        s.Duplicate(id);
        var copy = s.Scene.Nodes[1];
        Assert.Equal(copy.Id, s.SelectedId);
        Assert.Equal(15, copy.Position.X - n.Position.X, 3);    // its width plus 5 mm to the right
        s.Undo();
        Assert.Single(s.Scene.Nodes);
        s.Undo();   // both override edits are one step
        Assert.Null(s.Scene.Find(id)!.Overrides);
    }

    [Fact]
    public void Primitive_parameters_rebuild_the_mesh_and_a_drag_is_one_step()
    {
        var s = new Session(Editing.CreateScene("Parametre"));
        var id = Box(s, 10, 10, 10).Id;
        // Two edits with the same key "w" merge into one undo step. The single Undo below
        // therefore returns Width to 10, not 30, and the mesh is rebuilt to match.
        s.EditPrimitive(id, p => p.Width = 30, "w");
        s.EditPrimitive(id, p => p.Width = 40, "w");
        var n = s.Scene.Find(id)!;
        Assert.Equal(40, n.Source!.Width);
        Assert.Equal(new Vector3(40, 10, 10), Size(s, id), new Vector3Close(0.01f));
        s.Undo();
        Assert.Equal(10, s.Scene.Find(id)!.Source!.Width);
        Assert.Equal(new Vector3(10, 10, 10), Size(s, id), new Vector3Close(0.01f));
    }

    [Fact]
    public void Every_template_material_id_has_a_preset_and_every_preset_texture_a_kind()
    {
        var ctx = new TemplateContext { TextBuilder = TextMesh.Build };
        // Builds every template with its default values and collects the distinct material ids its
        // parts ask for.
        var ids = ModelTemplates.All.SelectMany(t => t.Build(t.Defaults(), t.TextDefaults(), ctx)).Select(p => p.Material).Distinct().ToList();
        Assert.Contains("bricks", ids);
        Assert.All(ids, id => Assert.Contains(Materials.Presets, p => p.Id == id));
        Assert.All(Materials.Presets.Where(p => p.Texture != null), p => Assert.Contains(Materials.TextureKinds, k => k.Id == p.Texture));
    }

    [Fact]
    public void A_preset_gives_the_node_its_own_textured_material_in_one_undo_step()
    {
        var s = new Session(Editing.CreateScene("Materialy"));
        var a = Box(s, 10, 10, 10).Id;
        var b = Box(s, 10, 10, 10).Id;
        var shared = s.Scene.Materials[0].Id;
        // Both boxes first share one material, so Apply has to copy it for a instead of changing
        // it in place.
        s.Edit("Spolocny", sc => { sc.Find(a)!.MaterialId = shared; sc.Find(b)!.MaterialId = shared; });

        Materials.Apply(s, a, Materials.Presets.First(p => p.Id == "wood"));
        var m = s.Scene.MaterialOf(s.Scene.Find(a)!)!;
        Assert.NotEqual(shared, m.Id);                          // the shared one was copied, b keeps it
        Assert.Equal(shared, s.Scene.Find(b)!.MaterialId);
        Assert.Equal(("Drevo", "#9C6B3F", 40.0), (m.Name, m.Color, m.TileMm));
        // The preset's texture file is written to the scene's texture path as a 512 x 512 image.
        using (var tex = SKBitmap.Decode(SceneStore.TexturePath(s.Scene, m.Texture!)))
            Assert.Equal((512, 512), (tex.Width, tex.Height));
        // One Undo returns a to the shared material, so applying a preset is a single step.
        s.Undo();
        Assert.Equal(shared, s.Scene.Find(a)!.MaterialId);

        // A node without a material ("Zrusit" texture) gets one in its filament colour (the metal row).
        var c = Box(s, 10, 10, 10);
        s.Edit("Bez textury", sc => sc.Find(c.Id)!.MaterialId = null);
        s.Edit("Kovovost", sc => Materials.Own(sc, sc.Find(c.Id)!).Metallic = 1);
        var own = s.Scene.MaterialOf(s.Scene.Find(c.Id)!)!;
        Assert.Equal((Export.FilamentColor(s.Scene, c), 1.0), (own.Color, own.Metallic));
    }
}
