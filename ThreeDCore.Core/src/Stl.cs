/*
 * Loads STL into an indexed Mesh from either ASCII or binary data and writes binary STL. Reading
 * collects three positions per triangle and ignores stored normals. It gives each position its own
 * index and then calls Weld. Writing can apply a transform and computes each facet normal from the
 * transformed corners.
 */
namespace ThreeDCore.Core;

using System.Numerics;
using System.Text;

/// <summary>Čítanie STL v binárnom aj ASCII formáte, zápis v binárnom.</summary>
public static class Stl
{
    /// <summary>Načíta STL. Binárny formát je rozoznaný podľa veľkosti — prvých päť bajtov "solid" nestačí (mnohé binárne reexporty v hlavičke nesú slovo solid).</summary>
    public static Mesh Read(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // Below 84 bytes there is no room for a binary header and triangle count. A file starting
        // with "solid" is parsed as ASCII only when its size does not match the binary layout.
        bool ascii = bytes.Length < 84
            || (bytes.Length >= 5 && Encoding.ASCII.GetString(bytes, 0, 5).Equals("solid", StringComparison.OrdinalIgnoreCase)
                                  && !LooksBinary(bytes));

        var positions = new List<Vector3>();
        if (ascii)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Only "vertex" lines are used; every three in a row form one triangle.
            foreach (var rawLine in File.ReadLines(path))
            {
                var line = rawLine.Trim();
                if (!line.StartsWith("vertex", StringComparison.OrdinalIgnoreCase)) continue;
                var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 4) continue;
                positions.Add(new Vector3(
                    float.Parse(parts[1], inv),
                    float.Parse(parts[2], inv),
                    float.Parse(parts[3], inv)));
            }
        }
        else
        {
            // Each binary record is 50 bytes: a 12-byte normal, three 12-byte vertices and a
            // 2-byte attribute. The loop stops at a record that would run past the end, so a short
            // file yields fewer triangles than its count says.
            int count = BitConverter.ToInt32(bytes, 80);
            int offset = 84;
            for (int i = 0; i < count && offset + 50 <= bytes.Length; i++, offset += 50)
            {
                // +12 preskočí normálu (berieme len vrcholy).
                for (int v = 0; v < 3; v++)
                {
                    int p = offset + 12 + v * 12;
                    positions.Add(new Vector3(
                        BitConverter.ToSingle(bytes, p),
                        BitConverter.ToSingle(bytes, p + 4),
                        BitConverter.ToSingle(bytes, p + 8)));
                }
            }
        }

        var mesh = new Mesh();
        mesh.Positions.AddRange(positions);
        for (int i = 0; i < positions.Count; i++) mesh.Indices.Add(i);
        // The corners are passed to Weld with a tolerance of 1e-4.
        return mesh.Weld(1e-4f);
    }

    private static bool LooksBinary(byte[] b)
    {
        if (b.Length < 84) return false;
        int count = BitConverter.ToInt32(b, 80);
        // Long arithmetic keeps a large count from overflowing; for example, a count of 2 requires
        // a file of exactly 184 bytes.
        return count > 0 && 84L + count * 50L == b.Length;
    }

    public static void Write(Mesh m, string path, Matrix4x4? transform = null)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        using var fs = File.Create(path);
        using var bw = new BinaryWriter(fs);
        var header = new byte[80];
        Encoding.ASCII.GetBytes("3DCore binary STL (mm)").CopyTo(header, 0);
        bw.Write(header);
        bw.Write(m.TriangleCount);
        for (int i = 0; i + 2 < m.Indices.Count; i += 3)
        {
            var v0 = m.Positions[m.Indices[i]];
            var v1 = m.Positions[m.Indices[i + 1]];
            var v2 = m.Positions[m.Indices[i + 2]];
            if (transform is { } tf)
            {
                v0 = Vector3.Transform(v0, tf);
                v1 = Vector3.Transform(v1, tf);
                v2 = Vector3.Transform(v2, tf);
            }
            // The normal is computed from the corners after the transform. A zero-area triangle
            // gets UnitZ instead of a normalized zero vector.
            var normal = Vector3.Cross(v1 - v0, v2 - v0);
            normal = normal.LengthSquared() > 0 ? Vector3.Normalize(normal) : Vector3.UnitZ;
            foreach (var v in new[] { normal, v0, v1, v2 })
            {
                bw.Write(v.X); bw.Write(v.Y); bw.Write(v.Z);
            }
            bw.Write((ushort)0);
        }
    }
}
