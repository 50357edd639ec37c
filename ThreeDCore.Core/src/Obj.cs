/*
 * Reads OBJ text into a list of named meshes and writes named, transformed meshes back out. While
 * reading, positions, normals and UVs build up in lists shared across the whole file, while each
 * "o" or "g" line starts a new mesh. Each face corner is mapped to a vertex local to that mesh,
 * and polygons are split into triangles. When writing, each mesh's indices are shifted by running
 * offsets so they point into the file's shared lists.
 */
namespace ThreeDCore.Core;

using System.Numerics;

/// <summary>Čítanie a zápis OBJ (viac objektov, normály, UV) pre výmenu s inými programami.</summary>
public static class Obj
{
    public static List<(string name, Mesh mesh)> Read(string path)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var pos = new List<Vector3>();
        var nrm = new List<Vector3>();
        var uvs = new List<Vector2>();
        var result = new List<(string, Mesh)>();

        Mesh? cur = null;
        string baseName = Path.GetFileNameWithoutExtension(path);
        // Maps a corner's (position, UV, normal) index triple to the mesh vertex made from it, so
        // repeated corners share one vertex. It is cleared in Begin, so each mesh's indices start
        // again at 0.
        var vmap = new Dictionary<(int v, int t, int n), int>();
        void Begin(string name)
        {
            cur = new Mesh();
            vmap.Clear();
            result.Add((name, cur));
        }

        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            var tok = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            switch (tok[0])
            {
                case "v": pos.Add(new Vector3(float.Parse(tok[1], inv), float.Parse(tok[2], inv), float.Parse(tok[3], inv))); break;
                case "vn": nrm.Add(new Vector3(float.Parse(tok[1], inv), float.Parse(tok[2], inv), float.Parse(tok[3], inv))); break;
                case "vt": uvs.Add(new Vector2(float.Parse(tok[1], inv), tok.Length > 2 ? float.Parse(tok[2], inv) : 0f)); break;
                case "o" or "g":
                    // A name with spaces is rebuilt from its tokens; a bare "o" or "g" takes the
                    // file name.
                    Begin(tok.Length > 1 ? string.Join(' ', tok.Skip(1)) : baseName);
                    break;
                case "f":
                    // Faces that come before any "o" or "g" line go into a mesh named after the
                    // file.
                    if (cur == null) Begin(baseName);
                    var corners = new List<int>();
                    for (int i = 1; i < tok.Length; i++)
                    {
                        var parts = tok[i].Split('/');
                        // OBJ indices start at 1, and negative ones count back from the end of the
                        // list read so far: with 10 positions, 3 becomes 2 and -1 becomes 9.
                        int vi = int.Parse(parts[0], inv); vi = vi < 0 ? pos.Count + vi : vi - 1;
                        // A missing UV or normal index parses as 0 and then becomes -1, which the
                        // range checks below turn into a zero vector.
                        int ti = parts.Length > 1 && parts[1].Length > 0 ? int.Parse(parts[1], inv) : 0;
                        ti = ti < 0 ? uvs.Count + ti : ti - 1;
                        int ni = parts.Length > 2 && parts[2].Length > 0 ? int.Parse(parts[2], inv) : 0;
                        ni = ni < 0 ? nrm.Count + ni : ni - 1;
                        var key = (vi, ti, ni);
                        if (!vmap.TryGetValue(key, out int idx))
                        {
                            idx = cur!.Positions.Count;
                            vmap[key] = idx;
                            cur!.Positions.Add(pos[vi]);
                            cur.Normals.Add(ni >= 0 && ni < nrm.Count ? nrm[ni] : Vector3.Zero);
                            cur.Uvs.Add(ti >= 0 && ti < uvs.Count ? uvs[ti] : Vector2.Zero);
                        }
                        corners.Add(idx);
                    }
                    // Triangulácia vejárom — predpokladá konvexné n-uholníky.
                    for (int i = 1; i + 1 < corners.Count; i++)
                        cur!.Indices.AddRange(new[] { corners[0], corners[i], corners[i + 1] });
                    break;
            }
        }

        // A single zero normal, for example from a face with no normal index, makes the whole
        // mesh's normals recomputed.
        foreach (var (_, m) in result)
            if (m.Normals.Any(n => n.LengthSquared() == 0)) m.RecomputeNormals();
        return result;
    }

    public static void Write(IEnumerable<(string name, Mesh mesh, Matrix4x4 transform)> items, string path)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        using var w = new StreamWriter(path, false, new System.Text.UTF8Encoding(false));
        w.WriteLine("# 3DCore OBJ (mm, Z hore)");
        // Starts at 1 because OBJ indices start at 1; each offset counts the entries already
        // written for earlier objects.
        int vOff = 1, tOff = 1, nOff = 1;
        foreach (var (name, src, tf) in items)
        {
            var m = src.Clone();
            m.Transform(tf);
            w.WriteLine("o " + name);
            foreach (var v in m.Positions)
                w.WriteLine($"v {v.X.ToString(inv)} {v.Y.ToString(inv)} {v.Z.ToString(inv)}");
            // UVs and normals are written only when there is exactly one per position, because
            // faces reuse the vertex index for them; otherwise the face syntax leaves them out.
            bool hasUv = m.Uvs.Count == m.Positions.Count;
            bool hasN = m.Normals.Count == m.Positions.Count;
            if (hasUv) foreach (var t in m.Uvs)
                w.WriteLine($"vt {t.X.ToString(inv)} {t.Y.ToString(inv)}");
            if (hasN) foreach (var n in m.Normals)
                w.WriteLine($"vn {n.X.ToString(inv)} {n.Y.ToString(inv)} {n.Z.ToString(inv)}");
            for (int i = 0; i + 2 < m.Indices.Count; i += 3)
            {
                // Vertex, UV and normal share the same local index, each shifted by its own offset
                // so it points into the file-wide lists.
                string C(int k) => m.Indices[i + k] is var j ? (hasUv && hasN ? $"{j + vOff}/{j + tOff}/{j + nOff}" : hasN ? $"{j + vOff}//{j + nOff}" : hasUv ? $"{j + vOff}/{j + tOff}" : (j + vOff).ToString()) : "";
                w.WriteLine($"f {C(0)} {C(1)} {C(2)}");
            }
            vOff += m.Positions.Count;
            // The UV and normal offsets move only when their lists were written. For example, a
            // first object with 8 positions, normals and no UVs leaves vOff and nOff at 9 but tOff
            // at 1.
            if (hasUv) tOff += m.Positions.Count;
            if (hasN) nOff += m.Positions.Count;
        }
    }
}
