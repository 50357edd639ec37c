/*
 * Exports the session's scene to STL, OBJ or 3MF, and drives slicing or opening in the PrusaSlicer
 * GUI through a 3MF project. Items picks the visible nodes that have a resolvable mesh and pairs
 * each with its world matrix. STL and OBJ use only "part" items, while 3MF groups items into
 * top-level objects and turns each object's descendants into volumes in that object's frame.
 * SliceAsync and OpenInPrusaSlicer both call Write with forSlicer set, then hand the cache file to
 * PrusaSlicer. SliceAsync also records the chosen print profile in LastPrintProfile.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Numerics;
using ThreeDCore.Core;
using static ThreeDCore.Core.ThreeMf;

namespace ThreeDCore.App;

/// <summary>Export sceny: STL = vsetky viditelne casti <i>zlucene do jednej mriezky</i>;
/// OBJ = jedno meno na objekt; 3MF = PrusaSlicer projektovy subor s objektmi, castami (volumes),
/// extrudermi, farbami, maliarskymi tokenmi, texturou a support naterom.
/// Pre slicer sa pridava posun na podlozku tlaciarne.</summary>
public static class Export
{
    /// <summary>
    /// Nodes whose MeshOf returns null are dropped even when MeshId is set. The query is lazy and
    /// is re-run on each enumeration.
    /// </summary>
    static IEnumerable<(Node, Mesh, Matrix4x4)> Items(Session s) =>
        s.Scene.Nodes.Where(n => n.Visible && n.MeshId != null)
         .Select(n => (n, s.MeshOf(n), Editing.WorldMatrix(s.Scene, n)))
         .Where(x => x.Item2 != null)
         .Select(x => (x.n, x.Item2!, x.Item3));

    /// <summary>Objekty najvyssej urovne = polozky, ktorych ziadny predok nie je exportovanou polozkou.
    /// Modifikator ci negativny objem pod rodicom, ktory sa neexportuje (skryty), sa vynecha.</summary>
    static IEnumerable<(Node n, Mesh m, Matrix4x4 w)> Objects(Session s)
    {
        // Materialized once because both the id set and the filter below need it.
        var items = Items(s).ToList();
        var ids = items.Select(x => x.Item1.Id).ToHashSet();
        // A node with an exported ancestor is left out because it becomes a volume of that
        // ancestor. A non-part is kept only if it has no parent or its parent id is not in the
        // scene. For example, a modifier under a hidden parent is dropped.
        return items.Where(x => !HasItemAncestor(s, x.Item1, ids)
            && (x.Item1.VolumeType == "part" || x.Item1.ParentId == null || s.Scene.Find(x.Item1.ParentId) == null));
    }

    static bool HasItemAncestor(Session s, Node n, HashSet<string> ids)
    {
        var p = n.ParentId;
        // The 10000-step cap stops the walk if parent links form a cycle.
        for (int i = 0; p != null && i < 10000; i++)
        {
            if (ids.Contains(p)) return true;
            p = s.Scene.Find(p)?.ParentId;
        }
        return false;
    }

    /// <summary>ThreeDCore typ volume → PrusaSlicer 3mf part type.</summary>
    public static string VolumeTypeName(string t) => t switch
    {
        "modifier" => "ModifierMesh",
        "negative" => "NegativeVolume",
        "support_enforcer" => "SupportEnforcer",
        "support_blocker" => "SupportBlocker",
        _ => "ModelPart"
    };

    /// <summary>
    /// Builds one 3MF object from a top-level node together with all of its descendants.
    /// </summary>
    static Item ToItem(Session s, Node n, Mesh m, Matrix4x4 world, Matrix4x4 offset)
    {
        var volumes = new List<Volume>();
        Matrix4x4.Invert(world, out var worldInv);
        var kids = new List<Node>();
        {
            var stack = new Stack<string>();
            stack.Push(n.Id);
            // Depth-first collection of every descendant, hidden ones included, capped at 10000
            // nodes. Each pop scans the whole node list.
            while (stack.Count > 0 && kids.Count < 10000)
            {
                var id = stack.Pop();
                foreach (var c in s.Scene.Nodes.Where(x => x.ParentId == id))
                {
                    kids.Add(c);
                    stack.Push(c.Id);
                }
            }
        }
        foreach (var c in kids.Where(x => x.Visible && x.MeshId != null))
        {
            var cm = s.MeshOf(c); if (cm == null) continue;
            // The transform is child world times the object's inverse world, so each volume sits
            // in the object's local frame. The object itself carries world * offset.
            var mc = cm.Clone(); mc.Transform(Editing.WorldMatrix(s.Scene, c) * worldInv);
            // An extruder below 1 becomes 1. Overrides are copied into a new dictionary only when
            // non-empty; otherwise they are null.
            volumes.Add(new Volume(c.Name, mc, Math.Max(1, c.Extruder), VolumeTypeName(c.VolumeType), c.Overrides is { Count: > 0 } ? new Dictionary<string, string>(c.Overrides) : null));
        }
        var fp = Paint.Decode(n.FacePaint, m.TriangleCount);
        var mat = n.MaterialId != null ? s.Scene.Materials.FirstOrDefault(x => x.Id == n.MaterialId) : null;
        // The texture is passed on only if the file exists on disk.
        var mapFile = mat?.Texture != null ? SceneStore.TexturePath(s.Scene, mat.Texture) : null;
        return new Item(n.Name, m, world * offset, Math.Max(1, n.Extruder), FilamentColor(s.Scene, n),
                        fp, volumes.Count > 0 ? volumes : null,
                        mapFile != null && File.Exists(mapFile) ? mapFile : null,
                        Paint.Decode(n.FaceSupport, m.TriangleCount));
    }

    public static void Write(Session s, string path, bool forSlicer = false)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Bed offset only for the slicer. With System.Numerics row vectors, w * offset applies the
        // world matrix first.
        var offset = forSlicer ? Prusa.BedOffset(s.Scene.Printer) : Matrix4x4.Identity;
        switch (ext)
        {
            case ".stl":
                // STL nema objekty: vsetky casti sa zlucia do jednej mriezky.
                var merged = new Mesh();
                // Modifiers, negatives and support volumes are not merged into the STL.
                foreach (var (n, m, w) in Items(s).Where(x => x.Item1.VolumeType == "part"))
                    merged.Append(m, w * offset);
                Stl.Write(merged, path);
                break;
            case ".obj":
                Obj.Write(Items(s).Where(x => x.Item1.VolumeType == "part").Select(x => (x.Item1.Name, x.Item2, x.Item3 * offset)), path);
                break;
            case ".3mf":
                ThreeMf.Write(Objects(s).Select(x => ToItem(s, x.n, x.m, x.w, offset)), path, s.Scene.Name);
                break;
            // The extension is lower-cased, so ".STL" is accepted. Anything else throws.
            default: throw new NotSupportedException("Nepodporovany format: " + ext);
        }
    }

    public static string FilamentColor(Scene s, Node n) => FilamentColor(s, n.Extruder);
    public static string FilamentColor(Scene s, int extruder)
    {
        // Clamps to 1..count, for example extruder 5 with 3 filaments gives k=2. With no filaments
        // k=0 fails the check and the fallback color is returned.
        var k = Math.Clamp(extruder, 1, Math.Max(1, s.Printer.Filaments.Count)) - 1;
        return k < s.Printer.Filaments.Count ? s.Printer.Filaments[k].Color : "#8B9BB4";
    }

    /// <summary>Slicne scenu cez PrusaSlicer s profilmi z bundlu. Projekt (3MF) aj konfiguraciu
    /// (ini) pripravi sam v cache adresari.</summary>
    public static async Task<Prusa.SliceResult> SliceAsync(Session s, string outGcode,
                                                           IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var bundlePath = Prusa.FindBundle() ?? throw new FileNotFoundException(
            "Profily PrusaSliceru (PrusaResearch.ini) sa nenasli - nainstaluj PrusaSlicer.");
        var bundle = Prusa.Bundle.Load(bundlePath);
        var scene = s.Scene;

        var pp = bundle.Resolve("printer", scene.Printer.Profile);
        if (pp.Count == 0) throw new InvalidDataException($"Profil tlaciarne '{scene.Printer.Profile}' v bundle nie je.");
        // Fallback chain: scene profile, then the printer default, then the first compatible print
        // profile. First throws if there is none.
        var printName = scene.Print.Profile ?? pp.GetValueOrDefault("default_print_profile") ?? Prusa.CompatibleNames(bundle, "print", scene.Printer.Profile).First();
        var defFila = (pp.GetValueOrDefault("default_filament_profile") ?? "").Trim('"');
        // pocet extruderov = max(extruder) medzi viditelnymi objektmi a maliarskymi tokenmi
        int nEx = Math.Max(1, scene.Nodes.Where(n => n.Visible && n.MeshId != null).Select(n => n.Extruder).DefaultIfEmpty(1).Max());
        foreach (var n in scene.Nodes.Where(n => n.Visible && n.FacePaint != null))
            foreach (var tok in n.FacePaint!.Split(','))
                if (int.TryParse(tok.Split('x')[0], out int si)) nEx = Math.Max(nEx, si);
        var filamentProfiles = new List<string>();
        var filamentColors = new List<string>();
        for (int i = 0; i < Math.Max(nEx, 1); i++)
        {
            // Extruders beyond the printer's list use the default filament profile and the
            // fallback color.
            var f = i < scene.Printer.Filaments.Count ? scene.Printer.Filaments[i] : null;
            filamentProfiles.Add(f?.Profile ?? defFila);
            filamentColors.Add(f?.Color ?? "#8B9BB4");
        }
        var tmp = Path.Combine(SceneStore.CacheDir, "slice");
        Directory.CreateDirectory(tmp);
        // Named by scene id, so each slice overwrites the previous files.
        var project = Path.Combine(tmp, scene.Id + ".3mf");
        Write(s, project, forSlicer: true);   // objektovy projekt (3mf) posunuty na podlozku
        var inip = Path.Combine(tmp, scene.Id + ".ini");
        // The final flag is true only when supports are off but the scene has enforcers.
        File.WriteAllText(inip, Prusa.BuildConfig(bundle, scene.Printer.Profile, printName, filamentProfiles, scene.Print, filamentColors, !scene.Print.Supports && Supports.HasEnforcers(scene)));
        // Set before slicing runs, so it stays set even if slicing then fails.
        LastPrintProfile = printName;
        progress?.Report($"PrusaSlicer: {printName}, {nEx} filament(ov)...");
        return await Prusa.SliceAsync(project, inip, outGcode, progress, ct);
    }

    /// <summary>Print profil pouzity pri poslednom slicingu.</summary>
    public static string? LastPrintProfile { get; private set; }

    public static string OpenInPrusaSlicer(Session s)   // posli scenu do GUI PrusaSliceru
    {
        var gui = Prusa.FindGui() ?? throw new FileNotFoundException("PrusaSlicer sa nenasiel.");
        var dir = Path.Combine(SceneStore.CacheDir, "slice"); Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, Sanitize(s.Scene.Name) + ".3mf");
        Write(s, path, forSlicer: true);
        // ArgumentList passes the path as one argument. The process is not awaited.
        Process.Start(new ProcessStartInfo(gui) { ArgumentList = { path }, UseShellExecute = false });
        return path;
    }

    public static string Sanitize(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        // Whitespace-only names become "scena". Otherwise invalid characters are replaced with '_'
        // and the result is trimmed.
        return string.IsNullOrWhiteSpace(name) ? "scena" : name.Trim();
    }
}
