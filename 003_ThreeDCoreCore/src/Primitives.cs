using System.Numerics;

namespace ThreeDCore.Core;

/// <summary>
/// Základné telesá. Každé je uzavreté, vycentrované v X/Y a stojí na podložke (Z od 0 po výšku).
/// </summary>
public static class Primitives
{
    /// <summary>Kváder w×d×h s ostrými hranami (každá stena má vlastné vrcholy a normálu).</summary>
    public static Mesh Box(float w, float d, float h)
    {
        var m = new Mesh();
        float x = w / 2, y = d / 2;
        void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 e)
        {
            int i = m.Positions.Count;
            var n = Vector3.Normalize(Vector3.Cross(b - a, c - a));
            foreach (var p in new[] { a, b, c, e }) { m.Positions.Add(p); m.Normals.Add(n); }
            m.Uvs.AddRange([new(0, 0), new(1, 0), new(1, 1), new(0, 1)]);
            m.Indices.AddRange([i, i + 1, i + 2, i, i + 2, i + 3]);
        }
        Face(new(-x, -y, 0), new(-x, y, 0), new(x, y, 0), new(x, -y, 0));   // spodok
        Face(new(-x, -y, h), new(x, -y, h), new(x, y, h), new(-x, y, h));   // vrch
        Face(new(-x, -y, 0), new(x, -y, 0), new(x, -y, h), new(-x, -y, h)); // predok
        Face(new(x, y, 0), new(-x, y, 0), new(-x, y, h), new(x, y, h));     // zadok
        Face(new(-x, y, 0), new(-x, -y, 0), new(-x, -y, h), new(-x, y, h)); // ľavá
        Face(new(x, -y, 0), new(x, y, 0), new(x, y, h), new(x, -y, h));     // pravá
        return m;
    }
}
