using System; using System.Numerics; using System.Collections.Generic; using System.Linq;
namespace ThreeDCore.Core;
public static class Supports {
    public const byte Enforce = 1, Block = 2;
    /// <summary>Slicer-style overhang detection: marks faces whose normal points down more steeply
    /// than maxAngle allows, unless the face's centre sits within bedTolerance of the plate bottom.</summary>
    // keep per-triangle: 2 = blocker (never overwritten), any other value is re-detected.
    public static List<byte> Detect(Mesh mesh, Matrix4x4 world, double maxAngleDeg = 45, float bedTolerance = 0.30f, IReadOnlyList<byte>? keep = null) {
        // Work on a copy so the caller's mesh keeps its local coordinates; the bed height and
        // normals are judged in world space.
        var m = mesh.Clone();
        m.Transform(world);
        var b = m.Bounds().Item1;
        // Faces whose unit normal has Z below minus the sine of the clamped angle count as
        // overhangs; at 45 degrees that is about -0.707, and the clamp keeps the limit within 5 to
        // 89 degrees.
        float zNormal = -MathF.Sin((float)(Math.Clamp(maxAngleDeg, 5, 89) * Math.PI / 180));
        var states = new List<byte>(m.TriangleCount);
        for (int i = 0; i < m.TriangleCount; i++) {
            int k = keep != null && i < keep.Count ? keep[i] : 0;
            // A blocker is carried through unchanged; a keep list shorter than the mesh leaves the
            // remaining faces to be detected.
            if (k == Block) { states.Add(Block); continue; }
            var a = m.Positions[m.Indices[i * 3]]; var bv = m.Positions[m.Indices[i * 3 + 1]]; var c = m.Positions[m.Indices[i * 3 + 2]];
            var n = Vector3.Cross(bv - a, c - a);
            // Degenerate faces with near-zero cross product have no usable normal and are left
            // unmarked.
            if (n.LengthSquared() < 1e-14f) { states.Add(0); continue; }
            n = Vector3.Normalize(n);
            float cz = (a.Z + bv.Z + c.Z) / 3;
            states.Add(n.Z < zNormal && cz > b.Z + bedTolerance ? Enforce : (byte)0);
        }
        return states;
    }

    /// <summary>Count and summed area of the faces carrying the given state, measured in world space.</summary>
    public static (int count, double area) Stats(Mesh mesh, Matrix4x4 world, IReadOnlyList<byte> states, byte state = Enforce) {
        var m = mesh.Clone(); m.Transform(world);
        int n = 0; double area = 0;
        // Stops at the shorter of the mesh and the state list, so extra states or faces are
        // ignored.
        for (int i = 0; i < m.TriangleCount && i < states.Count; i++) {
            if (states[i] != state) continue;
            var a = m.Positions[m.Indices[i * 3]]; var b = m.Positions[m.Indices[i * 3 + 1]]; var c = m.Positions[m.Indices[i * 3 + 2]];
            // Half the cross product length is the triangle area.
            area += Vector3.Cross(b - a, c - a).Length() / 2; n++;
        }
        return (n, area);
    }

    /// <summary>True when a visible node has enforcer face painting or is a support-enforcer volume.</summary>
    public static bool HasEnforcers(Scene s) =>
        s.Nodes.Any(n => n.Visible && ((n.FaceSupport != null && n.FaceSupport.Split(',').Any(p => p.StartsWith("1x")))
            || n.VolumeType == "support_enforcer"));
}
