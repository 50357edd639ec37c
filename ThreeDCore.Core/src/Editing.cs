/*
 * Scene editing helpers: creating scenes and nodes, removing and duplicating nodes, computing
 * world-space bounds, placing models on the print bed, and checking that the model fits the
 * printer. Bounds come from transforming every mesh vertex by the node's world matrix, which is
 * built by walking up the ParentId chain. Meshes are loaded through the replaceable MeshProvider.
 * The code treats the bed as centered on the origin in X and Y, with Z = 0 as its surface. Every
 * method that changes the scene calls Touch to update UpdatedAt.
 */
using System.Numerics;

namespace ThreeDCore.Core;

/// <summary>
/// Operacie nad scenou: pridanie, odstranenie, duplikovanie, hranice,
/// ulozenie na podlozku, rozmiestnenie a kontrola tlacitelnosti.
/// </summary>
public static class Editing
{
    public static string NewId() => ClipCore.Core.Editing.NewId();

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static void Touch(Scene s) => s.UpdatedAt = Now();

    public static Scene CreateScene(string name)
    {
        long now = Now();
        return new()
        {
            Id = NewId(), Name = name, CreatedAt = now, UpdatedAt = now,
            Materials = { new Material { Id = NewId(), Name = "Zakladny", Color = "#8B9BB4" } }
        };
    }

    public static Node AddMeshNode(Scene s, Mesh mesh, string name, Primitive? source = null)
    {
        var n = new Node
        {
            Id = NewId(), Name = name, MeshId = mesh.Id,
            Source = source,
            MaterialId = s.Materials.FirstOrDefault()?.Id
        };
        var (min, _) = mesh.Bounds();
        // mesh sa polozi na podlozku (min Z = 0)
        n.Position = new Vector3(0, 0, -min.Z);
        s.Nodes.Add(n);
        Touch(s);
        return n;
    }

    public static bool Remove(Scene s, string id)
    {
        int i = s.Nodes.FindIndex(n => n.Id == id);
        if (i < 0) return false;
        s.Nodes.RemoveAt(i);
        // deti sa presunu do korena
        foreach (var n in s.Nodes.Where(n => n.ParentId == id)) n.ParentId = null;
        Touch(s);
        return true;
    }

    public static Node? Duplicate(Scene s, string id)
    {
        var n = s.Find(id);
        if (n == null) return null;
        var c = n.Clone();
        c.Id = NewId();
        c.Name = n.Name + " (kopia)";
        var (min, max) = WorldBounds(s, n) ?? (Vector3.Zero, Vector3.Zero);
        // The copy is shifted along X by the original's world width plus 5. A node without bounds
        // is shifted by just 5. Only this node is copied, not its children.
        c.Position = n.Position + new Vector3(max.X - min.X + 5, 0, 0);
        s.Nodes.Insert(s.Nodes.IndexOf(n) + 1, c);
        Touch(s);
        return c;
    }

    /// <summary>Svetove hranice uzla (mm) z jeho meshu. null, ked uzol
    /// nema mesh alebo je mesh prazdny.</summary>
    public static (Vector3 min, Vector3 max)? WorldBounds(Scene s, Node n)
    {
        if (n.MeshId == null) return null;
        // mesh sa nacita cez provider
        var m = MeshProvider(s, n.MeshId);
        if (m == null || m.Positions.Count == 0) return null;
        var mat = WorldMatrix(s, n);
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        // Every vertex is transformed, so the box fits the rotated mesh tightly, unlike a
        // transformed copy of the local box.
        foreach (var p in m.Positions)
        {
            var w = Vector3.Transform(p, mat);
            min = Vector3.Min(min, w);
            max = Vector3.Max(max, w);
        }
        return (min, max);
    }

    /// <summary>Svetovy matrix uzla vratane predkov.</summary>
    public static Matrix4x4 WorldMatrix(Scene s, Node n)
    {
        var m = n.LocalMatrix;
        Node? p = n.ParentId != null ? s.Find(n.ParentId) : null;
        int guard = 0;
        // The node's own matrix multiplies on the left, with ancestors added outward, as row
        // vectors require. The guard stops after 64 ancestors in case of a parent cycle, and a
        // ParentId that is not found ends the chain.
        while (p != null && guard++ < 64)
        {
            m *= p.LocalMatrix;
            p = p.ParentId != null ? s.Find(p.ParentId) : null;
        }
        return m;
    }

    // zdroj meshov; predvolene ich nacita zo SceneStore
    public static Func<Scene, string, Mesh?> MeshProvider { get; set; } =
        (s, id) => SceneStore.LoadMesh(s, id);

    /// <summary>Hranice rekurzivne vratane viditelnych casti potomkov.</summary>
    public static (Vector3 min, Vector3 max)? TreeBounds(Scene s, Node n)
    {
        var me = WorldBounds(s, n);
        var stack = new Stack<string>();
        stack.Push(n.Id);
        int guard = 0;
        while (stack.Count > 0 && guard++ < 10000)
        {
            var id = stack.Pop();
            foreach (var c in s.Nodes.Where(x => x.ParentId == id))
            {
                // A child is pushed before the visibility check, so descendants of a hidden or
                // non-part child are still examined. The root node counts whatever its own Visible
                // or VolumeType is.
                stack.Push(c.Id);
                if (!c.Visible || c.VolumeType != "part") continue;
                var b = WorldBounds(s, c);
                if (b != null)
                    me = me == null ? b
                        : (Vector3.Min(me.Value.min, b.Value.min),
                           Vector3.Max(me.Value.max, b.Value.max));
            }
        }
        return me;
    }

    public static (Vector3 min, Vector3 max)? SceneBounds(Scene s)
    {
        (Vector3, Vector3)? r = null;
        // Includes every visible node, child nodes too, with no VolumeType filter.
        foreach (var n in s.Nodes.Where(n => n.Visible))
        {
            var b = WorldBounds(s, n);
            if (b == null) continue;
            r = r == null ? b
                : (Vector3.Min(r.Value.Item1, b.Value.min), Vector3.Max(r.Value.Item2, b.Value.max));
        }
        return r;
    }

    /// <summary>Polozi strom tela na podlozku (min Z = 0).</summary>
    public static void DropToBed(Scene s, Node n)
    {
        var b = TreeBounds(s, n);
        if (b == null) return;
        // Moves only the root node, relying on its Position to shift its descendants with it.
        n.Position = new Vector3(n.Position.X, n.Position.Y, n.Position.Z - b.Value.min.Z);
        Touch(s);
    }

    /// <summary>Presunie strom tela na stred podlozky a polozi ho na nu.</summary>
    public static void CenterOnBed(Scene s, Node n)
    {
        var b = TreeBounds(s, n);
        if (b == null) return;
        var c = (b.Value.min + b.Value.max) / 2;
        n.Position = new Vector3(
            n.Position.X - c.X,
            n.Position.Y - c.Y,
            n.Position.Z - b.Value.min.Z);
        Touch(s);
    }

    public static void Arrange(Scene s, double gap = 8)
    {
        // viditelne meshove uzly na najvyssej urovni
        var items = s.Nodes
            .Where(n => n.Visible && n.MeshId != null && n.ParentId == null)
            .Select(n => new { Node = n, B = TreeBounds(s, n) })
            .Where(x => x.B != null).ToList();
        if (items.Count == 0) return;
        double bedX = s.Printer.BedX;

        // jednoduche balenie po riadkoch
        double x0 = -bedX / 2, y0 = 0, rowH = 0;

        // najvacsie plochy sa ukladaju prve
        foreach (var item in items.OrderByDescending(i =>
            (i.B!.Value.max.X - i.B.Value.min.X) * (i.B.Value.max.Y - i.B.Value.min.Y)))
        {
            var node = item.Node;
            var b = item.B!.Value;
            double w = b.max.X - b.min.X;
            double h = b.max.Y - b.min.Y;
            // Shelf packing: when an item would pass the bed's right edge, a new row starts gap
            // above the tallest item of the previous row. Example with bedX 200 and gap 8: an item
            // 120 wide sits at x = -100 and moves x0 to 28. A following item 90 wide would end at
            // 118, past 100, so it starts a new row.
            if (x0 + w > bedX / 2) { x0 = -bedX / 2; y0 += rowH + gap; rowH = 0; }
            node.Position = new Vector3(
                (float)(node.Position.X + (x0 - b.min.X)),
                (float)(node.Position.Y + (y0 - b.min.Y)),
                node.Position.Z - b.min.Z);
            x0 += w + gap;
            rowH = Math.Max(rowH, h);
        }
        // cele rozlozenie sa vycentruje na podlozku
        var sb = SceneBounds(s);
        if (sb == null) return;
        var center = (sb.Value.min + sb.Value.max) / 2;
        foreach (var item in items)
        {
            var node = item.Node;
            node.Position = new Vector3(node.Position.X - center.X, node.Position.Y - center.Y, node.Position.Z);
        }
        Touch(s);
    }

    /// <summary>Skontroluje, ci sa model vojde na podlozku, v spravnej polohe.</summary>
    public static (bool ok, string message) CheckPrintable(Scene s)
    {
        var sb = SceneBounds(s);
        if (sb == null) return (false, "Scena je prazdna.");
        var (min, max) = sb.Value;
        var p = s.Printer;
        var problems = new List<string>();
        // Each limit allows 0.01 mm of tolerance. All problems found are reported together, joined
        // by "; ".
        if (max.X - min.X > p.BedX + 0.01 || max.Y - min.Y > p.BedY + 0.01)
            problems.Add($"model je vacsi nez podlozka {p.BedX} x {p.BedY} mm");
        if (min.X < -p.BedX / 2 - 0.01 || max.X > p.BedX / 2 + 0.01 ||
            min.Y < -p.BedY / 2 - 0.01 || max.Y > p.BedY / 2 + 0.01)
            problems.Add("cast modelu je mimo podlozky");
        if (max.Z > p.MaxZ + 0.01)
            problems.Add($"model je vyssi nez {p.MaxZ} mm");
        if (min.Z < -0.01)
            problems.Add("model je pod podlozkou (Polozit)");
        if (problems.Count > 0) return (false, string.Join("; ", problems));
        // The height is reported as max.Z, measured from the bed surface.
        return (true, $"OK: {max.X - min.X:0.#} x {max.Y - min.Y:0.#} x {max.Z:0.#} mm");
    }

    /// <summary>Zmeni mierku uzla tak, aby mal na zvolenej osi rozmer mm.</summary>
    public static void ScaleToSize(Scene s, Node n, char axis, double mm)
    {
        var b = WorldBounds(s, n);
        if (b == null) return;
        var sz = b.Value.max - b.Value.min;
        // The size is measured in world space, so the parent's scaling is included. Any axis
        // character other than 'x' or 'y' means Z.
        double cur = axis == 'x' ? sz.X : axis == 'y' ? sz.Y : sz.Z;
        if (cur <= 0) return;
        // mierka sa meni rovnomerne na vsetkych osiach
        float k = (float)(mm / cur);
        n.Scale *= k;
        Touch(s);
    }
}
