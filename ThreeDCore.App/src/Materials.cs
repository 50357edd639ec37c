using PhotoCore.Editor;
using ThreeDCore.Core;

namespace ThreeDCore.App;

/// <summary>Predvolba materialu; Id je id materialu v katalogu sablon (TemplatePart.Material).</summary>
public sealed record MaterialPreset(string Id, string Name, string Color, double Metallic, double Roughness,
    double Opacity = 1, double Emissive = 0, string? Texture = null, double TileMm = 0, string Tip = "");

/// <summary>Materialy na render a animaciu: predvolby, procedurne textury a vlastny material objektu.</summary>
public static class Materials
{
    /// <summary>Presets[1] is the fallback for an unknown template material id.</summary>
    public static readonly IReadOnlyList<MaterialPreset> Presets = new MaterialPreset[]
    {
        new("matte", "Matny plast", "#8B9BB4", 0, 0.85, Tip: "rozptyleny odraz bez odlesku"),
        new("plastic", "Plast", "#D7263D", 0, 0.35, Tip: "hladky plast s jemnym odleskom"),
        new("metal", "Kov", "#A9AEB6", 1, 0.35, Tip: "kov berie farbu do odlesku"),
        new("chrome", "Chrom", "#E8EBEF", 1, 0.05, Tip: "zrkadlovy kov, ostry odlesk"),
        new("gold", "Zlato", "#D4A437", 1, 0.2, Tip: "lesky zlty kov"),
        new("brushed", "Brusena ocel", "#B8BCC2", 1, 0.55, Tip: "matny kov s rozmazanym odleskom"),
        new("glass", "Sklo", "#CFE8F5", 0, 0.02, Opacity: 0.35, Tip: "priehladne, ostry odlesk"),
        new("neon", "Neon", "#39FF14", 0, 0.5, Emissive: 0.9, Tip: "svieti vlastnou farbou"),
        new("rubber", "Guma", "#2A2A2E", 0, 0.95, Tip: "tmava, uplne matna"),
        new("wood", "Drevo", "#9C6B3F", 0, 0.7, Texture: "wood", TileMm: 40, Tip: "textura letokruhov"),
        new("marble", "Mramor", "#E9E6DF", 0, 0.25, Texture: "marble", TileMm: 60, Tip: "kamen so zilkami, jemny lesk"),
        new("bricks", "Tehly", "#A84A32", 0, 0.9, Texture: "bricks", TileMm: 80, Tip: "murivo so sparami"),
        new("checker", "Sachovnica", "#4C8DFF", 0, 0.6, Texture: "checker", TileMm: 20, Tip: "kontrola mierky textury"),
        new("uvgrid", "UV mriezka", "#4C8DFF", 0, 0.6, Texture: "uvgrid", Tip: "kontrola UV modelu"),
    };

    /// <summary>The kinds the one texture generator makes (PhotoCoreApi.CreateProcedural uses it too).</summary>
    public static (string Id, string Name)[] TextureKinds => TextureGen.Kinds;

    /// <summary>Writes a tileable texture of the kind in the colour as a 512 x 512 PNG.</summary>
    public static void Generate(string kind, string color, string outputPng)
    {
        TextureGen.Generate(kind, color, 512, 512, outputPng);
    }

    /// <summary>Gives the node its own material with the preset's values, as one undo step.</summary>
    public static void Apply(Session s, string nodeId, MaterialPreset p)
    {
        // The texture file is written before the edit, so the material never points at a missing file.
        string? tex = null;
        if (p.Texture != null)
        {
            tex = "textures/" + p.Texture + "-" + Editing.NewId() + ".png";
            Generate(p.Texture, p.Color, SceneStore.TexturePath(s.Scene, tex));
        }
        s.Edit("Material " + p.Name, sc =>
        {
            var m = Own(sc, sc.Find(nodeId)!);
            m.Name = p.Name; m.Color = p.Color; m.Metallic = p.Metallic; m.Roughness = p.Roughness;
            m.Opacity = p.Opacity; m.Emissive = p.Emissive; m.Texture = tex; m.TileMm = p.TileMm;
        });
    }

    /// <summary>
    /// The node's material found by its MaterialId, when no other node shares it. A shared material
    /// is copied first and a node without one gets a new material in its filament colour, so an edit
    /// changes only this node.
    /// </summary>
    public static Material Own(Scene scene, Node node)
    {
        var m = scene.MaterialOf(node);
        if (m != null && !scene.Nodes.Any(n => n != node && n.MaterialId == m.Id)) return m;
        var own = new Material
        {
            Id = Editing.NewId(), Name = m?.Name ?? node.Name, Color = m?.Color ?? Export.FilamentColor(scene, node),
            Roughness = m?.Roughness ?? 0.6, Metallic = m?.Metallic ?? 0, Opacity = m?.Opacity ?? 1,
            Texture = m?.Texture, TileMm = m?.TileMm ?? 0, Emissive = m?.Emissive ?? 0,
        };
        scene.Materials.Add(own);
        node.MaterialId = own.Id;
        return own;
    }
}
