using System.IO;
using System.Numerics;
using ThreeDCore.Core;

namespace ThreeDCore.App;

/// <summary>Nacita modely (STL / OBJ / 3MF), umiestni na lozisko a prida do sceny.</summary>
public static class Import
{
    /// <summary>
    /// Returns one node per non-empty mesh; a file whose meshes are all empty yields an empty list
    /// without throwing. Unknown extensions throw NotSupportedException.
    /// </summary>
    public static List<Node> File(Session s, string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        string name = Path.GetFileNameWithoutExtension(path);
        var nodes = new List<Node>();

        switch (ext)
        {
            case ".stl":
                nodes.Add(s.AddMesh(Centered(Stl.Read(path)), name));
                break;
            case ".obj":
                foreach (var (objName, mesh) in Obj.Read(path))
                    if (mesh.TriangleCount > 0) nodes.Add(s.AddMesh(Centered(mesh), string.IsNullOrEmpty(objName) ? name : objName));
                break;
            case ".3mf":
                foreach (var it in ThreeMf.Read(path))
                {
                    var m = it.Mesh.Clone();
                    // The item transform is applied to a clone, so the mesh read from the file
                    // keeps its own coordinates.
                    m.Transform(it.Transform);   // vstavka moze byt posunuta v plati
                    // Extruder is at least 1, so values of zero or below fall back to the first
                    // extruder.
                    if (m.TriangleCount > 0) nodes.Add(s.AddMesh(Centered(m), string.IsNullOrEmpty(it.Name) ? name : it.Name, Math.Max(1, it.Extruder)));
                }
                break;
            default:
                throw new NotSupportedException($"Nepodporovany format: {ext}");
        }

        // Viac novych objektov: rozlozit na lozisko a ulozit.
        if (nodes.Count > 1)
        {
            // Arranging is skipped for a single part, which stays centered at the origin with its
            // base at Z = 0.
            Editing.Arrange(s.Scene, 8);
            s.Save();
        }
        return nodes;
    }

    /// <summary>Centrovanie v XY a polozenie na Z = 0 (lozisko tlacky je na zemi). Prepocita normaly.</summary>
    private static Mesh Centered(Mesh m)
    {
        var (lo, hi) = m.Bounds();
        // Z uses the minimum rather than the center, so the lowest point lands on the bed.
        // Example: Z from 5 to 25 gives an offset of 5.
        var off = new Vector3((lo.X + hi.X) / 2f, (lo.Y + hi.Y) / 2f, lo.Z);
        // Offsets under 0.001 are left alone to avoid a useless transform pass.
        if (off.Length() > 0.001) m.Transform(Matrix4x4.CreateTranslation(-off));
        m.RecomputeNormals();
        return m;
    }
}
