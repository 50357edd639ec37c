/*
 * Packs objects into a 3MF zip archive with Slic3r-style extensions and reads them back. Write
 * turns each Item into one mesh object: the item's body and its extra volumes are merged, with
 * vertex indices offset and triangle-id ranges recorded. A per-object Slic3r config describes
 * those ranges, extruders and part settings. Textures are stored once each and referenced by
 * texture2d resources and per-body UV groups. Read loads the first model entry, takes extruders
 * and names from the config, and expands build items and nested components into Items with
 * composed transforms.
 */
using System.Globalization;
using System.IO.Compression;
using System.Numerics;
using System.Text;
using System.Xml.Linq;

namespace ThreeDCore.Core;

/// <summary>
/// 3MF s rozšířeními Slic3r/Orca/Bambu: zápis objektů s díly, malováním pro MMU,
/// podpěrami a texturami a načtení objektů s extrudery a transformacemi.
/// </summary>
public static class ThreeMf
{
    private const string NsCore = "http://schemas.microsoft.com/3dmanufacturing/core/2015/02";
    private const string NsMat = "http://schemas.microsoft.com/3dmanufacturing/material/2015/02";
    private const string NsSlic3r = "http://schemas.slic3r.org/3mf/2017/06";

    /// <summary>
    /// Zapíše položky do 3MF: každá položka je jeden objekt, jehož tělo a díly (volumes)
    /// se popíšou v configu Slic3r včetně extruderu a nastavení dílu.
    /// </summary>
    public static void Write(IEnumerable<Item> items, string path, string? title = null)
    {
        var list = items.ToList();
        var inv = CultureInfo.InvariantCulture;

        if (File.Exists(path)) File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        Add(zip, "[Content_Types].xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
            + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
            + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
            + "<Default Extension=\"model\" ContentType=\"application/vnd.ms-package.3dmanufacturing-3dmodel+xml\"/>"
            + "<Default Extension=\"config\" ContentType=\"application/xml\"/>"
            + "<Default Extension=\"png\" ContentType=\"image/png\"/>"
            + "<Default Extension=\"jpg\" ContentType=\"image/jpeg\"/>"
            + "<Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/></Types>");

        // Textury jsou samostatné části balíčku (3MF spec); každý soubor textury se uloží jen jednou.
        var texEntry = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var it in list)
        {
            if (it.TexturePath is not null && File.Exists(it.TexturePath)
                && !texEntry.ContainsKey(it.TexturePath))
            {
                string ext = Path.GetExtension(it.TexturePath).ToLowerInvariant();
                // Only this item's texture is skipped when its extension is not an image type; the
                // loop goes on with the next item.
                if (ext is not (".png" or ".jpg" or ".jpeg")) continue;
                // Entry names are numbered by how many textures are already stored, so the files
                // become tex0, tex1 and so on, in first-seen order.
                string entryName = "3D/Textures/tex" + texEntry.Count + ext;
                zip.CreateEntryFromFile(it.TexturePath, entryName, CompressionLevel.NoCompression);
                texEntry[it.TexturePath] = entryName;
            }
        }

        Add(zip, "_rels/.rels",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
            + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + "<Relationship Target=\"/3D/3dmodel.model\" Id=\"rel0\" "
            + "Type=\"http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel\"/></Relationships>");
        if (texEntry.Count > 0)
        {
            var trels = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
                + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
            // Relationship ids in this file start at 1 and follow the same order as the texture
            // entries.
            int t = 1;
            foreach (var e in texEntry.Values)
                trels.Append("<Relationship Target=\"/").Append(e)
                     .Append("\" Id=\"rel").Append(t++)
                     .Append("\" Type=\"http://schemas.microsoft.com/3dmanufacturing/2013/01/3dtexture\"/>");
            trels.Append("</Relationships>");
            Add(zip, "3D/_rels/3dmodel.model.rels", trels.ToString());
        }

        var m = new StringBuilder();
        m.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n")
         .Append("<model unit=\"millimeter\" xml:lang=\"en-US\" xmlns=\"").Append(NsCore)
         .Append("\" xmlns:m=\"").Append(NsMat).Append("\" xmlns:slic3rpe=\"").Append(NsSlic3r).Append("\">\n");
        m.Append(" <metadata name=\"Application\">3DCore</metadata>\n");
        m.Append(" <metadata name=\"slic3rpe:Version3mf\">1</metadata>\n");
        // The title is XML-escaped here; without a title no Title metadata is written.
        if (title is not null)
            m.Append(" <metadata name=\"Title\">").Append(System.Security.SecurityElement.Escape(title)).Append("</metadata>\n");
        m.Append(" <resources>\n");
        // Základní materiály (id 1): pindex objektu ukazuje na barvu jeho položky.
        m.Append("  <m:basematerials id=\"1\">\n");
        // One base per item, in list order, so the object's pindex k below selects the item's own
        // colour.
        foreach (var it in list)
            m.Append("   <m:base name=\"").Append(System.Security.SecurityElement.Escape(it.Name))
             .Append("\" displaycolor=\"")
             .Append(it.Color.Length == 7 ? it.Color + "FF" : it.Color)
             .Append("\"/>\n");
        m.Append("  </m:basematerials>\n");

        // Každá textura dostane vlastní m:texture2d; UV souřadnice jdou do skupin u objektů.
        int res = 2;
        // Maps each texture source path to its texture2d id; it is filled in the same order as
        // texEntry.
        var texCore = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in texEntry)
        {
            int id = res++;
            texCore[kv.Key] = id;
            string ctype = kv.Value.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                ? "image/png" : "image/jpeg";
            m.Append("  <m:texture2d id=\"").Append(id)
             .Append("\" path=\"/").Append(kv.Value).Append("\" contenttype=\"").Append(ctype)
             .Append("\" tilestyleu=\"wrap\" tilestylev=\"wrap\"/>\n");
        }
        var cfg = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<config>\n");

        // UV groups and objects share one counter. An item with a texture group uses two
        // consecutive ids, the group first and then the object.
        int nextId = res;               // id objektů a skupin UV následují za texturami
        var buildIds = new List<int>();
        foreach (var (it, k) in list.Select((x, i) => (x, i)))
        {
            // An extruder of zero or less is written as 1.
            int extruder = Math.Max(1, it.Extruder);

            // Tělo položky je první díl (ModelPart), za ním následují další díly.
            // Každý díl dostane svůj rozsah trojúhelníků ve společném meshi.
            var parts = new List<(Volume V, Mesh Mesh, int First, int Last)>();
            // Parts are cloned before the item transform is applied, so the config can give every
            // volume an identity matrix.
            var body = it.Mesh.Clone();
            body.Transform(it.Transform);
            parts.Add((new Volume(it.Name, body, extruder, "ModelPart"), body, 0,
                       Math.Max(0, body.TriangleCount - 1)));
            int acc = body.TriangleCount;
            foreach (var v in it.Volumes ?? Array.Empty<Volume>())
            {
                var part = v.Mesh.Clone();
                part.Transform(it.Transform);
                // Example: a 10-triangle body spans 0..9. A 4-triangle volume then spans 10..13,
                // and acc moves on to 14.
                parts.Add((v, part, acc, acc + Math.Max(0, part.TriangleCount - 1)));
                acc += part.TriangleCount;
            }

            // UV souřadnice patří jen k tělu, a jen když jich je stejně jako vrcholů.
            int tg = 0;
            var bodyPart = parts[0].Mesh;
            // Textures that were skipped or missing have no texCore entry, so the item is written
            // without UVs.
            if (it.TexturePath is not null
                && texCore.TryGetValue(it.TexturePath, out int texCoreId)
                && bodyPart.Uvs.Count == bodyPart.Positions.Count)
            {
                tg = nextId++;
                m.Append("  <m:texture2dgroup id=\"").Append(tg).Append("\" texid=\"").Append(texCoreId).Append("\">\n");
                foreach (var uv in bodyPart.Uvs)
                    m.Append("   <m:tex2coord u=\"").Append(uv.X.ToString("0.#####", inv))
                     .Append("\" v=\"").Append(uv.Y.ToString("0.#####", inv)).Append("\"/>\n");
                m.Append("  </m:texture2dgroup>\n");
            }

            m.Append("  <object id=\"").Append(nextId).Append("\" name=\"")
             .Append(System.Security.SecurityElement.Escape(it.Name))
             .Append("\" type=\"model\" pid=\"1\" pindex=\"").Append(k).Append("\">\n   <mesh>\n    <vertices>\n");
            // All parts' vertices go into one vertices list, body first, matching the order in
            // which the triangles are offset below.
            foreach (var (_, dm, _, _) in parts)
                foreach (var p in dm.Positions)
                    m.Append("     <vertex x=\"").Append(p.X.ToString("0.####", inv))
                     .Append("\" y=\"").Append(p.Y.ToString("0.####", inv))
                     .Append("\" z=\"").Append(p.Z.ToString("0.####", inv)).Append("\"/>\n");
            m.Append("    </vertices>\n    <triangles>\n");
            // Running vertex offset: if the body has 8 vertices, index 0 of the next part is
            // written as 8.
            int vOff = 0;
            foreach (var (_, dm, partFirst, _) in parts)
            {
                // Triangles are read in groups of three indices; leftover indices that do not make
                // a full triangle are ignored.
                for (int t = 0; t + 2 < dm.Indices.Count; t += 3)
                {
                    m.Append("     <triangle v1=\"").Append(dm.Indices[t] + vOff)
                     .Append("\" v2=\"").Append(dm.Indices[t + 1] + vOff)
                     .Append("\" v3=\"").Append(dm.Indices[t + 2] + vOff).Append("\"");
                    // Paint and Supports are per-triangle lists indexed by triangle number t / 3.
                    // They are only checked for the part whose range starts at 0, and entries past
                    // the list end are ignored.
                    if (partFirst == 0 && it.Paint != null && t / 3 < it.Paint.Count)
                    {
                        // No attribute is written when Segmentation returns null for a triangle's
                        // value.
                        string? hex = Paint.Segmentation(it.Paint[t / 3]);
                        if (hex is not null) m.Append(" slic3rpe:mmu_segmentation=\"").Append(hex).Append("\"");
                    }
                    if (partFirst == 0 && it.Supports != null && t / 3 < it.Supports.Count)
                    {
                        string? hex = Paint.Segmentation(it.Supports[t / 3]);
                        if (hex is not null) m.Append(" slic3rpe:custom_supports=\"").Append(hex).Append("\"");
                    }
                    // The UV indices p1..p3 use the unoffset vertex indices. This matches the
                    // group because the body is written first with offset 0 and has one UV per
                    // vertex.
                    if (partFirst == 0 && tg > 0)
                        m.Append(" pid=\"").Append(tg).Append("\" p1=\"").Append(dm.Indices[t])
                         .Append("\" p2=\"").Append(dm.Indices[t + 1])
                         .Append("\" p3=\"").Append(dm.Indices[t + 2]).Append("\"");
                    m.Append("/>\n");
                }
                vOff += dm.Positions.Count;
            }
            m.Append("    </triangles>\n   </mesh>\n  </object>\n");
            // Only objects are listed in build; UV groups and textures are resources without build
            // items.
            buildIds.Add(nextId);

            // Config OrcaSlicera/PrusaSliceru: object s dětmi „volume" (firstid/lastid
            // jsou rozsahy trojúhelníků v meshi); extruder se zapisuje jen u ModelPart
            // a ModifierMesh.
            cfg.Append(" <object id=\"").Append(nextId).Append("\" instances_count=\"1\">\n")
               .Append("  <metadata type=\"object\" key=\"name\" value=\"")
               .Append(System.Security.SecurityElement.Escape(it.Name)).Append("\"/>\n")
               .Append("  <metadata type=\"object\" key=\"extruder\" value=\"").Append(extruder).Append("\"/>\n");
            foreach (var (v, _, partFirst, partLast) in parts)
            {
                // firstid and lastid are the triangle range from parts, which ties each volume to
                // its triangles in the shared mesh.
                cfg.Append("  <volume firstid=\"").Append(partFirst).Append("\" lastid=\"").Append(partLast).Append("\">\n");
                cfg.Append("   <metadata type=\"volume\" key=\"name\" value=\"")
                   .Append(System.Security.SecurityElement.Escape(v.Name)).Append("\"/>\n");
                cfg.Append("   <metadata type=\"volume\" key=\"volume_type\" value=\"").Append(v.Type).Append("\"/>\n");
                // Identity matrix, since the part's vertices were already transformed.
                cfg.Append("   <metadata type=\"volume\" key=\"matrix\" value=\"1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1\"/>\n");
                // Part types other than ModelPart and ModifierMesh get no extruder metadata.
                if (v.Type == "ModelPart" || v.Type == "ModifierMesh")
                    cfg.Append("   <metadata type=\"volume\" key=\"extruder\" value=\"")
                       .Append(Math.Max(1, v.Extruder)).Append("\"/>\n");
                // Vlastní nastavení dílu se zapíše jako metadata volume.
                foreach (var kv in v.Settings ?? new Dictionary<string, string>())
                    cfg.Append("   <metadata type=\"volume\" key=\"")
                       .Append(System.Security.SecurityElement.Escape(kv.Key))
                       .Append("\" value=\"")
                       .Append(System.Security.SecurityElement.Escape(kv.Value))
                       .Append("\"/>\n");
                cfg.Append("  </volume>\n");
            }
            cfg.Append(" </object>\n");
            // Advanced only after the object and its config entry are written, so both use the
            // same id.
            nextId++;
        }
        m.Append(" </resources>\n <build>\n");
        foreach (int id in buildIds)
            m.Append("  <item objectid=\"").Append(id).Append("\" printable=\"1\"/>\n");
        m.Append(" </build>\n</model>\n");
        cfg.Append("</config>\n");

        // The model and config are added last because they are built in memory while the items are
        // walked.
        Add(zip, "3D/3dmodel.model", m.ToString());
        Add(zip, "Metadata/Slic3r_PE_model.config", cfg.ToString());
    }

    /// <summary>
    /// Writes the string into a new compressed entry as UTF-8 without a byte-order mark.
    /// </summary>
    private static void Add(ZipArchive zip, string name, string content)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        var bytes = new UTF8Encoding(false).GetBytes(content);
        stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Načte objekty z 3MF. Extruder a jméno se doplní z configu Slic3r,
    /// transformace z build a components.
    /// </summary>
    public static List<Item> Read(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        XDocument model;
        // The first entry whose name ends in .model is used, compared case-insensitively. If there
        // is none, the read fails with InvalidDataException.
        using (var stream = (zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".model", StringComparison.OrdinalIgnoreCase))
                             ?? throw new InvalidDataException("V 3MF chyba 3dmodel.model")).Open())
            model = XDocument.Load(stream);

        var ns = model.Root!.Name.Namespace;
        var inv = CultureInfo.InvariantCulture;

        // Object elements by id; if two objects share an id, the later one wins.
        var objects = new Dictionary<string, XElement>();
        foreach (var obj in model.Root!.Descendants(ns + "object"))
            objects[(string)obj.Attribute("id")!] = obj;

        var extruders = new Dictionary<string, int>();
        var names = new Dictionary<string, string>();
        // Extruder a jméno objektu z configu Slic3r/Orca/Bambu.
        var entry = zip.GetEntry("Metadata/Slic3r_PE_model.config");
        if (entry != null)
        {
            using var stream = entry.Open();
            // Config elements are matched without a namespace, as Write produces them.
            foreach (var obj in XDocument.Load(stream).Root!.Elements("object"))
            {
                // extruder objektu, a když chybí, první extruder z jeho dílů.
                var extrMeta = obj.Elements("metadata").FirstOrDefault(
                                   m => (string?)m.Attribute("key") == "extruder")
                               ?? obj.Elements("volume").SelectMany(v => v.Elements("metadata"))
                                     .FirstOrDefault(m => (string?)m.Attribute("key") == "extruder");
                // A missing or non-numeric value leaves the object without an entry, so it later
                // gets extruder 0.
                if (extrMeta is not null && int.TryParse((string?)extrMeta.Attribute("value"), out int e))
                    extruders[(string)obj.Attribute("id")!] = e;
                var n = obj.Elements("metadata").FirstOrDefault(
                        m => (string?)m.Attribute("key") == "name");
                // Blank names are not stored, so the fallback name rule in Emit still applies.
                if (n is not null && !string.IsNullOrWhiteSpace((string?)n.Attribute("value")))
                    names[(string)obj.Attribute("id")!] = (string)n.Attribute("value")!;
            }
        }

        var result = new List<Item>();
        // Objekty na aktuální cestě rozbalování komponent (komponenta nesmí odkazovat na předka).
        var active = new HashSet<XElement>();
        // Recursive: an object with a mesh yields one Item, and then each of its components is
        // emitted with the composed transform. Add and Remove around the body keep the active set
        // path-scoped.
        void Emit(XElement obj, Matrix4x4 tr)
        {
            active.Add(obj);
            var meshEl = obj.Element(ns + "mesh");
            if (meshEl is not null)
            {
                var mesh = new Mesh();
                foreach (var v in meshEl.Element(ns + "vertices")!.Elements(ns + "vertex"))
                    mesh.Positions.Add(new Vector3(
                        float.Parse((string)v.Attribute("x")!, inv),
                        float.Parse((string)v.Attribute("y")!, inv),
                        float.Parse((string)v.Attribute("z")!, inv)));
                foreach (var t in meshEl.Element(ns + "triangles")!.Elements(ns + "triangle"))
                {
                    mesh.Indices.Add(int.Parse((string)t.Attribute("v1")!, inv));
                    mesh.Indices.Add(int.Parse((string)t.Attribute("v2")!, inv));
                    mesh.Indices.Add(int.Parse((string)t.Attribute("v3")!, inv));
                }
                mesh.RecomputeNormals();   // 3MF normály nenese
                string id = (string)obj.Attribute("id")!;
                // Name precedence: the model's name attribute, then the config name, then "Objekt
                // " followed by the id. The extruder is 0 when the config has none, and the colour
                // is always the same fixed value.
                result.Add(new Item((string?)obj.Attribute("name") ?? (names.TryGetValue(id, out var cn) ? cn : "Objekt " + id),
                    mesh, tr, extruders.TryGetValue(id, out var ex) ? ex : 0, "#8B9BB4"));
            }
            // Komponenty (Bambu): každá odkazuje na jiný objekt s vlastní transformací,
            // výsledná transformace = komponenta * rodič.
            var compsEl = obj.Element(ns + "components");
            if (compsEl is not null)
                foreach (var comp in compsEl.Elements(ns + "component"))
                {
                    // Components that point to unknown object ids are ignored.
                    if (!objects.TryGetValue((string)comp.Attribute("objectid")!, out var child)) continue;
                    if (active.Contains(child)) continue;
                    // System.Numerics uses row vectors, so component * parent applies the
                    // component first and then the parent. A part placed inside a moved parent
                    // ends up moved by both.
                    Emit(child, ParseTransform((string?)comp.Attribute("transform")) * tr);
                }
            active.Remove(obj);
        }
        // Only objects reachable from build items are returned; the order follows build order and
        // then component order.
        foreach (var item in model.Root!.Element(ns + "build")!.Elements(ns + "item"))
        {
            if (!objects.TryGetValue((string)item.Attribute("objectid")!, out var obj)) continue;
            Emit(obj, ParseTransform((string?)item.Attribute("transform")));
        }
        return result;
    }

    /// <summary>
    /// Turns the 3MF 12-number transform into a Matrix4x4. Empty input, or fewer than 12 numbers,
    /// gives identity; numbers after the twelfth are ignored.
    /// </summary>
    public static Matrix4x4 ParseTransform(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return Matrix4x4.Identity;
        // Splits on any whitespace; a token that is not an invariant-culture number makes
        // float.Parse throw.
        var v = s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                 .Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        if (v.Length < 12) return Matrix4x4.Identity;
        // 3MF ukládá 12 hodnot: tři osy (X, Y, Z) a posun, po řádcích matice.
        return new Matrix4x4(v[0], v[1], v[2], 0, v[3], v[4], v[5], 0, v[6], v[7], v[8], 0,
                             v[9], v[10], v[11], 1);
    }

    /// <summary>
    /// An extra part of an item. Its Mesh is in the item's local space and receives the item
    /// transform in Write. Type goes into the config as volume_type, and Settings becomes volume
    /// metadata.
    /// </summary>
    public sealed record Volume(
        string Name,
        Mesh Mesh,
        int Extruder,
        string Type = "ModelPart",
        IReadOnlyDictionary<string, string>? Settings = null);

    /// <summary>
    /// One object to write or one object read. Paint and Supports are per body triangle. Color is
    /// used when writing the base material; Read always fills in a fixed colour, extruder 0 when
    /// unknown, and no volumes, paint, texture or supports.
    /// </summary>
    public sealed record Item(
        string Name,
        Mesh Mesh,
        Matrix4x4 Transform,
        int Extruder,
        string Color,
        IReadOnlyList<byte>? Paint = null,
        IReadOnlyList<Volume>? Volumes = null,
        string? TexturePath = null,
        IReadOnlyList<byte>? Supports = null);
}
