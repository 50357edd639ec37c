/*
 * Defines the saved scene model (nodes, materials, printer, print settings, lights) and the static
 * store that keeps each scene in its own folder under the user's application data. The scene tree
 * goes to scene.json, wrapped in a SceneFile through ToJson/FromJson with the shared JsonOptions.
 * Each node's mesh is written separately as a binary .mesh file named after Node.MeshId by
 * SaveMesh/LoadMesh. Prune deletes mesh and texture files nothing references. ExportPackage and
 * ImportPackage move a whole scene folder as a zip and load it under a fresh id.
 */
using System.IO.Compression;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ThreeDCore.Core;

public sealed class Scene
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "Bez nazvu";
    public List<Node> Nodes { get; set; } = new();
    public List<Material> Materials { get; set; } = new();
    public Printer Printer { get; set; } = new();
    public PrintSettings Print { get; set; } = new();
    /// <summary>Null = the default studio lights (Animator.DefaultLights), as the app reads it.</summary>
    public List<SceneLight>? Lights { get; set; }
    public SceneAnimation? Animation { get; set; }
    public string Background { get; set; } = "#14171E";
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    /// <summary>
    /// Unknown JSON properties collect here when reading and are written back on save, so fields
    /// this model lacks survive a load/save round trip.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>
    /// Linear search; with duplicate ids the first node wins, and null means no match.
    /// </summary>
    public Node? Find(string id) => Nodes.FirstOrDefault(n => n.Id == id);
    /// <summary>
    /// Returns null both when the node has no material id and when no material carries that id.
    /// </summary>
    public Material? MaterialOf(Node n) => n.MaterialId == null ? null : Materials.FirstOrDefault(m => m.Id == n.MaterialId);
}

public sealed class Node
{
    public string Id { get; set; } = "";
    /// <summary>Id siete (mesh) uzla.</summary>
    public string? MeshId { get; set; }
    /// <summary>„part“, „modifier“, „negative“ – rovnaké ako u PrusaSlicer.</summary>
    public string VolumeType { get; set; } = "part";
    public string Name { get; set; } = "";
    public bool Visible { get; set; } = true;
    /// <summary>Id rodičovského uzla v strome scény.</summary>
    public string? ParentId { get; set; }
    public bool Locked { get; set; }
    public Vector3 Position { get; set; }
    public Vector3 RotationDeg { get; set; }
    public Vector3 Scale { get; set; } = Vector3.One;
    public string? MaterialId { get; set; }
    /// <summary>1..N pre multi-extruder (MMU) alebo 0 => hlavný.</summary>
    public int Extruder { get; set; }
    /// <summary>
    /// Pôvodný primitív (box/valec/...), z ktorého vznikla sieť <see cref="MeshId"/>.
    /// Zachová sa, aby sa dali neskôr meniť jeho parametre.
    /// </summary>
    public Primitive? Source { get; set; }
    /// <summary>
    /// Per-objektové nastavenia slicera (Prusa [print:&lt;UUID&gt;]) – napr.
    /// <c>{"fill_density":"100%","support_material":"1","enforce_support":"1"}</c>.
    /// </summary>
    public Dictionary<string, string>? Overrides { get; set; }
    /// <summary>Ručne maľované plochy ako zakódovaný reťazec.</summary>
    public string? FacePaint { get; set; }
    /// <summary>Maľovanie podpier na plochách ako zakódovaný reťazec.</summary>
    public string? FaceSupport { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>
    /// Excluded from JSON because it is derived. With System.Numerics row vectors, scale applies
    /// first, then rotation, then translation: Scale 2 and Position (10,0,0) move point (1,0,0) to
    /// (2,0,0) and then to (12,0,0).
    /// </summary>
    [JsonIgnore]
    public Matrix4x4 LocalMatrix => Matrix4x4.CreateScale(Scale) * RotationMatrix() * Matrix4x4.CreateTranslation(Position);

    public Matrix4x4 RotationMatrix()
    {
        // Degrees to radians, so 90 becomes about 1.5708.
        float d = MathF.PI / 180f;
        // With row vectors this product rotates about X first, then Y, then Z.
        return Matrix4x4.CreateRotationX(RotationDeg.X * d)
             * Matrix4x4.CreateRotationY(RotationDeg.Y * d)
             * Matrix4x4.CreateRotationZ(RotationDeg.Z * d);
    }

    public Node Clone()
    {
        // Deep copy by a JSON round trip with the store's options, so Source, Overrides and Extra
        // become separate objects rather than shared references.
        var json = JsonSerializer.Serialize(this, SceneStore.JsonOptions);
        return JsonSerializer.Deserialize<Node>(json, SceneStore.JsonOptions)!;
    }
}

public sealed class Primitive
{
    public string Kind { get; set; } = "box"; // box | cylinder | sphere | cone | torus | text | helix
    public double Width { get; set; } = 20;
    public double Depth { get; set; } = 20;
    public double Height { get; set; } = 20;
    public double Radius { get; set; } = 10;
    public double Radius2 { get; set; } = 3;   // Radius2 – kužeľ (horný), torus (hrúbka)
    public int Segments { get; set; } = 48;
    /// <summary>Hrana zaoblenia v mm (0 = úplne ostrá).</summary>
    public double Bevel { get; set; }
    // text
    public string? Text { get; set; }
    public string? FontId { get; set; }
    public double FontSize { get; set; } = 20;
    public double Pitch { get; set; } = 1.25;
    public double Turns { get; set; } = 5;

    /// <summary>
    /// Shallow copy, but every member is a value type or an immutable string, so the copy is
    /// independent of the original.
    /// </summary>
    public Primitive Clone() => (Primitive)MemberwiseClone();
}

public sealed class Material
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "Material";
    public string Color { get; set; } = "#8B9BB4";
    public double Roughness { get; set; } = 0.6;
    public double Metallic { get; set; }
    public double Opacity { get; set; } = 1;
    public string? Texture { get; set; }   // textúra pre náhľad
    public double TileMm { get; set; }     // veľkosť dlaždice textúry v mm; 0 = automaticky
    public double Emissive { get; set; }   // intenzita svietenia 0..1
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class Printer
{
    public string Profile { get; set; } = "Prusa CORE One MMU3 HF0.4 nozzle";
    public double BedX { get; set; } = 250;
    public double BedY { get; set; } = 220;
    public double MaxZ { get; set; } = 270;
    public List<Filament> Filaments { get; set; } = new()
    {
        new() { Color = "#FF8000", Type = "PLA" }, new() { Color = "#DB5182", Type = "PLA" },
        new() { Color = "#3EC0FF", Type = "PLA" }, new() { Color = "#FF4F4F", Type = "PLA" },
        new() { Color = "#FBEB7D", Type = "PLA" },
    };
    public double CostPerHour { get; set; } = 0.35;
}

public sealed class Filament
{
    public string? Profile { get; set; }
    public string Color { get; set; } = "#FF4D5E";
    public string Type { get; set; } = "PLA";
    public double PricePerKg { get; set; } = 25;
}

/// <summary>Nastavenia tlače.</summary>
public sealed class PrintSettings
{
    /// <summary>Názov profilu tlače.</summary>
    public string? Profile { get; set; }
    public double LayerHeight { get; set; } = 0.2;
    public int InfillPercent { get; set; } = 15;
    public string InfillPattern { get; set; } = "gyroid";  // rectilinear|grid|triangles|stars|cubic|gyroid|lightning
    public bool Supports { get; set; }
    public double OverhangAngle { get; set; } = 45;
    public string? SupportStyle { get; set; }
    public bool Brim { get; set; }
    public int Perimeters { get; set; } = 2;
}

public sealed class SceneFile
{
    /// <summary>
    /// Written at the top of scene.json next to Scene; FromJson reads it but nothing here checks
    /// its value.
    /// </summary>
    public int Schema { get; set; } = 1;
    public Scene Scene { get; set; } = new();
}

/// <summary>
/// Úložisko scén: &lt;AppData&gt;/3DCore/scenes/&lt;id&gt;/ (scene.json, meshes/*.mesh, textures/, thumb.png).
/// </summary>
public static class SceneStore
{
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "3DCore");
    public static string ScenesDir => Path.Combine(Root, "scenes");
    public static string CacheDir => Path.Combine(Root, "cache");
    /// <summary>Dokumenty\3DCore – sem idú exporty a G-code.</summary>
    public static string ExportsDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "3DCore");

    /// <summary>
    /// Shared by ToJson, FromJson and Node.Clone. Null properties are left out of the file. The
    /// Vector3 converter is needed because Vector3 exposes X, Y and Z as fields, which the
    /// serializer skips by default.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new Vector3Converter() },
    };

    public static string SceneDir(string sceneId) => Path.Combine(ScenesDir, sceneId);
    static string SceneFilePath(string sceneId) => Path.Combine(SceneDir(sceneId), "scene.json");
    /// <summary>
    /// The file name is the mesh id plus ".mesh", the same name Prune looks for when deciding what
    /// to keep.
    /// </summary>
    static string MeshPath(Scene s, string meshId) => Path.Combine(SceneDir(s.Id), "meshes", meshId + ".mesh");

    /// <summary>
    /// Backslashes are normalized and the path is made absolute, so Prune can compare it with
    /// Path.GetFullPath of the files on disk.
    /// </summary>
    public static string TexturePath(Scene scene, string relativePath) =>
        Path.GetFullPath(Path.Combine(SceneDir(scene.Id), relativePath.Replace('\\', '/')));

    public static string ToJson(Scene s) => JsonSerializer.Serialize(new SceneFile { Scene = s }, JsonOptions);
    public static Scene FromJson(string json) => JsonSerializer.Deserialize<SceneFile>(json, JsonOptions)!.Scene;

    /// <summary>
    /// Only scene.json is written; meshes need their own SaveMesh calls, and UpdatedAt is not
    /// touched here.
    /// </summary>
    public static void Save(Scene s)
    {
        Directory.CreateDirectory(SceneDir(s.Id));
        File.WriteAllText(SceneFilePath(s.Id), ToJson(s));
    }

    public static Scene? Load(string sceneId)
    {
        var p = SceneFilePath(sceneId);
        // A missing file gives null; malformed JSON makes the deserializer throw.
        return File.Exists(p) ? FromJson(File.ReadAllText(p)) : null;
    }

    public static void Delete(string sceneId)
    {
        var d = SceneDir(sceneId);
        // Recursive, so meshes, textures and the thumbnail go with the scene.
        if (Directory.Exists(d)) Directory.Delete(d, true);
    }

    /// <summary>Všetky uložené scény, najnovšie prvé.</summary>
    public static List<Scene> ListAll()
    {
        if (!Directory.Exists(ScenesDir)) return new();
        // Each subfolder name is treated as a scene id; folders without scene.json load as null
        // and are dropped by OfType, and the rest are sorted by UpdatedAt descending.
        return Directory.GetDirectories(ScenesDir)
            .Select(d => Load(Path.GetFileName(d)))
            .OfType<Scene>()
            .OrderByDescending(s => s.UpdatedAt)
            .ToList();
    }

    /// <summary>Zmaže siete a textúry, ktoré žiadny uzol ani materiál scény nepoužíva.</summary>
    public static void Prune(Scene s)
    {
        var meshes = Path.Combine(SceneDir(s.Id), "meshes");
        if (Directory.Exists(meshes))
        {
            // Names built from the nodes' mesh ids. Any file in meshes not in this set is deleted,
            // including files with other extensions.
            var used = s.Nodes.Where(n => n.MeshId != null).Select(n => n.MeshId + ".mesh").ToHashSet();
            foreach (var f in Directory.GetFiles(meshes))
                if (!used.Contains(Path.GetFileName(f))) File.Delete(f);
        }
        var textures = Path.Combine(SceneDir(s.Id), "textures");
        if (Directory.Exists(textures))
        {
            // Compared as full paths, so "textures\a.png" and "textures/a.png" in a material both
            // match the same file.
            var used = s.Materials.Where(m => m.Texture != null).Select(m => TexturePath(s, m.Texture!)).ToHashSet();
            foreach (var f in Directory.GetFiles(textures))
                if (!used.Contains(Path.GetFullPath(f))) File.Delete(f);
        }
    }

    public static void SaveMesh(Scene s, Mesh m)
    {
        // Binary layout: position count and XYZ floats, normal count and normals, UV count and UV
        // pairs, index count and int32 indices, then the FaceExtruder count or -1 for null,
        // followed by its raw bytes. One triangle with no normals, UVs or FaceExtruder takes
        // 4+36+4+4+4+12+4 = 68 bytes.
        var path = MeshPath(s, m.Id);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var w = new BinaryWriter(File.Create(path));
        w.Write(m.Positions.Count);
        foreach (var p in m.Positions) { w.Write(p.X); w.Write(p.Y); w.Write(p.Z); }
        // Normály a UV sú voliteľné (0 = chýbajú).
        w.Write(m.Normals.Count);
        foreach (var n in m.Normals) { w.Write(n.X); w.Write(n.Y); w.Write(n.Z); }
        w.Write(m.Uvs.Count);
        foreach (var uv in m.Uvs) { w.Write(uv.X); w.Write(uv.Y); }
        w.Write(m.Indices.Count);
        foreach (var i in m.Indices) w.Write(i);
        w.Write(m.FaceExtruder?.Count ?? -1);
        // Writing a byte array adds no length prefix; the count written just before serves as one.
        if (m.FaceExtruder != null) w.Write(m.FaceExtruder.ToArray());
    }

    public static Mesh? LoadMesh(Scene s, string meshId)
    {
        var path = MeshPath(s, meshId);
        if (!File.Exists(path)) return null;
        using var r = new BinaryReader(File.OpenRead(path));
        var m = new Mesh { Id = meshId };
        // Reads in exactly the order SaveMesh writes, so both methods must change together.
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++) m.Positions.Add(new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
        n = r.ReadInt32();
        for (int i = 0; i < n; i++) m.Normals.Add(new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
        n = r.ReadInt32();
        for (int i = 0; i < n; i++) m.Uvs.Add(new Vector2(r.ReadSingle(), r.ReadSingle()));
        n = r.ReadInt32();
        for (int i = 0; i < n; i++) m.Indices.Add(r.ReadInt32());
        n = r.ReadInt32();
        // -1 leaves FaceExtruder null, while 0 gives an empty list, keeping the two states
        // distinct.
        if (n >= 0) m.FaceExtruder = r.ReadBytes(n).ToList();
        return m;
    }

    /// <summary>Balík .3dcore: zip so scene.json a súbormi scény (siete, textúry, náhľad).</summary>
    public static void ExportPackage(Scene s, string path)
    {
        var dir = SceneDir(s.Id);
        // ZipFile.Open in Create mode fails on an existing file, so any old package is removed
        // first.
        if (File.Exists(path)) File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        var e = zip.CreateEntry("scene.json");
        // scene.json comes from the in-memory scene, so the package reflects unsaved edits; the
        // copy on disk is skipped below.
        using (var w = new StreamWriter(e.Open())) w.Write(ToJson(s));
        // If the scene folder was never created, the package holds only scene.json.
        if (!Directory.Exists(dir)) return;
        foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
        {
            // Entry names are relative to the scene folder with forward slashes, e.g.
            // "meshes/abc.mesh", which matches the layout ImportPackage extracts.
            var rel = Path.GetRelativePath(dir, f).Replace('\\', '/');
            if (rel != "scene.json") zip.CreateEntryFromFile(f, rel);
        }
    }

    /// <summary>Načíta balík .3dcore ako NOVÚ scénu (nové id); pôvodná scéna zostane nedotknutá.</summary>
    public static Scene ImportPackage(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        // A package without scene.json throws before any folder is created.
        var entry = zip.GetEntry("scene.json") ?? throw new InvalidDataException("Balik neobsahuje scene.json");
        Scene s;
        using (var r = new StreamReader(entry.Open())) s = FromJson(r.ReadToEnd());
        // The fresh id moves extraction and all later mesh and texture paths into a new folder,
        // leaving any scene with the old id untouched.
        s.Id = Editing.NewId();
        var dir = SceneDir(s.Id);
        Directory.CreateDirectory(dir);
        // Overwrite is on; the packaged scene.json still holds the old id, but Save below rewrites
        // it with the new one.
        zip.ExtractToDirectory(dir, true);
        Save(s);
        return s;
    }
}
