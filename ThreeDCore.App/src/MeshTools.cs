/*
 * Builds new meshes for scene nodes and applies them as labelled scene edits through the Session.
 * Each operation first checks its nodes and computes geometry outside the edit. It gives every new
 * mesh a fresh id and registers it, then changes the scene inside s.Edit. Success returns null;
 * failure returns a message for the user, which the dialogs forward to their callbacks. Geometry
 * moves between world space and a node's local frame with WorldMatrix and its inverse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ThreeDCore.Core;
using Editing = ThreeDCore.Core.Editing;

namespace ThreeDCore.App;

/// <summary>Nastroje s meshami: zavitove diery, prsty a rezy rovinou.</summary>
public static class MeshTools
{
    /// <summary>Prida do objektu negativny objem so zavitom zvolenej velkosti.</summary>
    public static string AddThreadHole(Session s, string parentId, string size, double depth, double clearance,
        (string Name, double Nominal, double Pitch, double AcrossFlats, double HeadHeight, double Thickness)[] iso)
    {
        var target = s.Scene.Find(parentId);
        if (target == null) return "Najprv vyber objekt.";
        var b = Editing.TreeBounds(s.Scene, target);
        if (b == null) return "Objekt nema geometriu.";
        var row = iso.FirstOrDefault(x => x.Name == size);
        // The ISO table holds value tuples, so a size that matches no row yields a default row
        // whose Name is null.
        if (row.Name == null) return "Neznama velkost " + size;

        // The radius is half the nominal size plus half the clearance. A Nominal of 3 with
        // clearance 0.4 gives 1.7.
        float radius = (float)(row.Nominal / 2 + clearance / 2);
        // The thread mesh is made 1 longer than the requested depth.
        float lenLocal = (float)depth + 1f;
        var mesh = Primitives.Thread(radius, (float)row.Pitch, lenLocal, 48);
        // The node lives in the parent's frame, so the mesh is pre-transformed by the inverse of the
        // parent's linear part to keep its world size true to the ISO table.
        Matrix4x4.Invert(Editing.WorldMatrix(s.Scene, target), out var invLinear);
        invLinear.Translation = Vector3.Zero;
        mesh.Transform(invLinear);
        mesh.Id = Editing.NewId();
        s.RegisterMesh(mesh);

        // The anchor is the centre of the bounds in X and Y at their top Z, treated as world
        // coordinates. It is lowered by depth and then mapped into the parent's frame. Example: X
        // 0..20, Y 0..10, top Z 15 and depth 8 give world point (10, 5, 7).
        var center = new Vector3((b.Value.min.X + b.Value.max.X) / 2f, (b.Value.min.Y + b.Value.max.Y) / 2f, b.Value.max.Z);
        Matrix4x4.Invert(Editing.WorldMatrix(s.Scene, target), out var inv);
        var local = Vector3.Transform(center - new Vector3(0, 0, (float)depth), inv);

        string? newId = null;
        s.Edit($"Diera so zavitom {size}", sc =>
        {
            var node = new Node
            {
                Id = Editing.NewId(),
                Name = $"Zavit {size} x {depth:0} mm",
                MeshId = mesh.Id,
                ParentId = parentId,
                VolumeType = "negative",
                Position = local,
            };
            sc.Nodes.Add(node);
            newId = node.Id;
        });
        // newId stays null if the edit body did not run, so nothing is selected then.
        if (newId != null) s.Select(newId);
        return null;
    }

    /// <summary>Booleovska operacia medzi objektom <paramref name="aId"/> a <paramref name="bId"/>.</summary>
    public static string Boolean(Session s, string aId, string bId, string op)
    {
        var a = s.Scene.Find(aId);
        var b = s.Scene.Find(bId);
        if (a == null || b == null || a.Id == b.Id) return "Vyber dva rozne objekty.";
        var ma = s.MeshOf(a);
        var mb = s.MeshOf(b);
        if (ma == null || mb == null) return "Objekt nema geometriu.";
        // Both meshes count toward the limit, so 120,000 plus 90,000 triangles is refused.
        if (ma.TriangleCount + mb.TriangleCount > 200_000)
            return "Prilis velke meshe (nad 200 tisic trojuholnikov) - zjednodus ich.";

        // druhy objekt prevedieme do suradnic prveho
        if (!Matrix4x4.Invert(Editing.WorldMatrix(s.Scene, a), out var inv)) return "Objekt ma nulovu mierku.";
        var bInA = mb.Clone();
        // System.Numerics uses row vectors, so this product first applies B's world matrix and
        // then A's inverse. That maps B's local points through world space into A's local frame.
        // The transform is applied to a clone, not to mb.
        bInA.Transform(Editing.WorldMatrix(s.Scene, b) * inv);

        // Any op string other than subtract or intersect runs a union.
        Mesh res = op switch
        {
            "subtract" => Csg.Subtract(ma, bInA),
            "intersect" => Csg.Intersect(ma, bInA),
            _ => Csg.Union(ma, bInA),
        };
        // An empty result stops here, before any mesh is registered or the scene changes.
        if (res.TriangleCount == 0) return "Vysledok je prazdny (objekty sa nepretinaju?).";
        res.Id = Editing.NewId();
        s.RegisterMesh(res);

        s.Edit(op switch { "subtract" => "Odobrat", "intersect" => "Prienik", _ => "Zlucit" }, sc =>
        {
            var na = sc.Find(aId);
            if (na == null) return;
            na.MeshId = res.Id;
            na.Source = null;             // vysledok uz nie je parametricky
            // Face paint and support data are cleared together with Source. B is removed in this
            // same edit, so A's new mesh and B's removal are one scene change.
            na.FacePaint = null;
            na.FaceSupport = null;
            Editing.Remove(sc, bId);
        });
        s.Select(aId);
        return null;
    }

    /// <summary>Rez rovinou kolmou na os. <paramref name="keep"/>: both | back | front.</summary>
    public static string Cut(Session s, string nodeId, char axis, double worldPos, string keep)
    {
        var n = s.Scene.Find(nodeId);
        if (n == null) return "Nic nie je vybrate.";
        var m = s.MeshOf(n);
        if (m == null) return "Objekt nema geometriu.";
        var world = Editing.WorldMatrix(s.Scene, n);
        if (!Matrix4x4.Invert(world, out var inv)) return "Objekt ma nulovu mierku.";

        // rovina v mojich suradniciach + normala
        var axisV = axis switch { 'x' => Vector3.UnitX, 'y' => Vector3.UnitY, _ => Vector3.UnitZ };
        // The plane passes through the world point at worldPos along the axis, expressed in the
        // node's local frame.
        var pointLocal = Vector3.Transform(axisV * (float)worldPos, inv);
        // A plane normal maps into local space by the transpose of the world matrix, not by the
        // inverse. This keeps the cut perpendicular to the world axis under rotation or
        // non-uniform scale.
        var normalLocal = Vector3.Normalize(Vector3.TransformNormal(axisV, Matrix4x4.Transpose(world)));

        // rovina musi byt vnutri objektu
        var wb = Editing.WorldBounds(s.Scene, n);
        if (wb != null)
        {
            double lo = axis switch { 'x' => wb.Value.min.X, 'y' => wb.Value.min.Y, _ => wb.Value.min.Z };
            double hi = axis switch { 'x' => wb.Value.max.X, 'y' => wb.Value.max.Y, _ => wb.Value.max.Z };
            // A 0.01 margin applies at both ends. With Z bounds 0..30, positions up to 0.01 or
            // from 29.99 upward are rejected.
            if (worldPos <= lo + 0.01 || worldPos >= hi - 0.01)
                return $"Rovina je mimo objektu ({lo:0.#} az {hi:0.#} mm).";
        }

        var (back, front) = Csg.Cut(m, pointLocal, normalLocal);
        // The cut must leave triangles on both sides; otherwise nothing is registered or edited.
        if (back.TriangleCount == 0 || front.TriangleCount == 0) return "Rez nic nerozdelil.";
        back.Id = Editing.NewId();
        front.Id = Editing.NewId();
        s.RegisterMesh(back);
        s.RegisterMesh(front);

        s.Edit("Rez rovinou", sc =>
        {
            var node = sc.Find(nodeId);
            if (node == null) return;
            node.Source = null;
            node.FacePaint = null;
            node.FaceSupport = null;
            // A single kept half simply replaces the node's mesh.
            if (keep == "back") { node.MeshId = back.Id; return; }
            if (keep == "front") { node.MeshId = front.Id; return; }

            // obe casti - druhu dat ako vedlajsi objekt
            node.MeshId = back.Id;
            node.Name += " A";
            var second = node.Clone();
            second.Id = Editing.NewId();
            second.MeshId = front.Id;
            // [..^2] strips the " A" appended just above, so "Box" becomes "Box A" and "Box B".
            // The new node is inserted right after the original.
            second.Name = node.Name[..^2] + " B";
            sc.Nodes.Insert(sc.Nodes.IndexOf(node) + 1, second);
        });
        return null;
    }

    /// <summary>Prida do objektu pomocnu cast (modifikator, negativny objem, podpory tu / bez podpor).</summary>
    public static string AddPart(Session s, string parentId, string volumeType)
    {
        var target = s.Scene.Find(parentId);
        if (target == null) return "Najprv vyber objekt.";
        var b = Editing.WorldBounds(s.Scene, target);
        // With no bounds, a 20 x 20 x 20 size is assumed.
        var size = b != null ? b.Value.max - b.Value.min : new Vector3(20, 20, 20);
        // Each box argument is half the object's size on that axis, but at least 5. An object 40 x
        // 8 x 30 gives 20, 5, 15.
        var mesh = Primitives.Box(Math.Max(5f, size.X / 2f), Math.Max(5f, size.Y / 2f), Math.Max(5f, size.Z / 2f));
        mesh.Id = Editing.NewId();
        s.RegisterMesh(mesh);

        string name = volumeType switch
        {
            "modifier" => "Modifikator",
            "negative" => "Negativny objem",
            "support_enforcer" => "Podpory tu",
            "support_blocker" => "Bez podpor",
            _ => "Cast",
        };

        string? newId = null;
        s.Edit("Pridat " + name, sc =>
        {
            var parent = sc.Find(parentId);
            // The parent is looked up again inside the edit, and nothing is added if it is gone.
            if (parent == null) return;
            var node = new Node
            {
                Id = Editing.NewId(),
                Name = name,
                MeshId = mesh.Id,
                ParentId = parentId,
                VolumeType = volumeType,
                Extruder = parent.Extruder,
                Position = Vector3.Zero,
                Overrides = volumeType == "modifier"
                    ? new Dictionary<string, string> { ["fill_density"] = "60%" }
                    : null,
            };
            sc.Nodes.Add(node);
            newId = node.Id;
        });
        if (newId != null) s.Select(newId);
        return null;
    }
}
