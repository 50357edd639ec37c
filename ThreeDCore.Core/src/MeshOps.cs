using System.Numerics;

namespace ThreeDCore.Core;

/// <summary>Operácie nad sieťou – zváranie vrcholov, rovinné regióny, extrudovanie.</summary>
public static class MeshOps
{
    /// <summary>Zvar vrcholy na rovnakej pozícii (tolerancia eps v mm), zachová poradie.</summary>
    public static Mesh WeldKeepOrder(Mesh src, float eps = 1e-4f)
    {
        // Positions closer than about eps share a grid cell and merge; points on either side of a
        // cell boundary stay apart even when nearer than eps.
        var result = new Mesh { Id = src.Id };
        var cells = new Dictionary<(long, long, long), int>();
        // With the default eps of 1e-4 the scale is 10000, so x = 1.23456 mm rounds to cell 12346.
        float inv = 1f / eps;
        // UVs are carried over only when there is exactly one per position; otherwise the result
        // has none.
        bool hasUv = src.Uvs.Count == src.Positions.Count;
        // remap[i] gives the welded index of source vertex i, so index order and triangle winding
        // stay as they were.
        var remap = new int[src.Positions.Count];
        for (int i = 0; i < src.Positions.Count; i++)
        {
            var p = src.Positions[i];
            var k = ((long)MathF.Round(p.X * inv), (long)MathF.Round(p.Y * inv), (long)MathF.Round(p.Z * inv));
            if (!cells.TryGetValue(k, out int idx))
            {
                idx = result.Positions.Count;
                cells[k] = idx;
                result.Positions.Add(p);
                if (hasUv) result.Uvs.Add(src.Uvs[i]);
            }
            remap[i] = idx;
        }
        foreach (int i in src.Indices) result.Indices.Add(remap[i]);
        // The per-face extruder list is copied so that later edits to the result leave the source
        // mesh untouched.
        if (src.FaceExtruder != null) result.FaceExtruder = new(src.FaceExtruder);
        result.RecomputeNormals();
        return result;
    }

    // ---------------- Miestne extrudovanie ----------------

    /// <summary>Normála plochy trojuholníka (jednotková).</summary>
    static Vector3 FaceNormal(Mesh m, int t, out float area)
    {
        var a = m.Positions[m.Indices[t * 3]];
        var b = m.Positions[m.Indices[t * 3 + 1]];
        var c = m.Positions[m.Indices[t * 3 + 2]];
        var cross = Vector3.Cross(b - a, c - a);
        area = cross.Length() * 0.5f;
        return area > 1e-12f ? Vector3.Normalize(cross) : Vector3.Zero;
    }

    /// <summary>
    /// Rozbalí rovinnú časť povrchu od plochy seed: susedné plochy
    /// s uhlom normály maximálne angleDeg, ktoré tiež ležia v tej istej rovine
    /// (vzdialenosť ich centra od roviny seed je &lt; 0.01 mm – aby oblúk valca
    /// „nezasiahol“ z boku).
    /// </summary>
    public static List<int> PlanarRegion(Mesh mesh, int seed, float angleDeg = 2f)
    {
        if (seed < 0 || seed >= mesh.TriangleCount) return new();
        // Neighbours are found by shared vertex indices, so the mesh is welded first; returned
        // triangle indices still match the input because welding keeps the index buffer order.
        var m = WeldKeepOrder(mesh);
        var n0 = FaceNormal(m, seed, out _);
        // A degenerate seed has no plane to grow from, so the region is just the seed.
        if (n0 == Vector3.Zero) return new List<int> { seed };
        var p0 = m.Positions[m.Indices[seed * 3]];
        // For the default 2 degrees, minDot is about 0.99939.
        float minDot = MathF.Cos(angleDeg * MathF.PI / 180f);
        var edge = new Dictionary<(int, int), List<int>>();
        for (int t = 0; t < m.TriangleCount; t++)
            for (int i = 0; i < 3; i++)
            {
                int a = m.Indices[t * 3 + i], b = m.Indices[t * 3 + (i + 1) % 3];
                var e = a < b ? (a, b) : (b, a);
                if (!edge.TryGetValue(e, out var l)) edge[e] = l = new();
                l.Add(t);
            }
        var found = new HashSet<int> { seed };
        var q = new Queue<int>();
        q.Enqueue(seed);
        while (q.Count > 0)
        {
            int t = q.Dequeue();
            for (int i = 0; i < 3; i++)
            {
                int a = m.Indices[t * 3 + i], b = m.Indices[t * 3 + (i + 1) % 3];
                var e = a < b ? (a, b) : (b, a);
                foreach (int o in edge[e])
                {
                    if (found.Contains(o)) continue;
                    var n = FaceNormal(m, o, out _);
                    if (n == Vector3.Zero || Vector3.Dot(n, n0) < minDot) continue;
                    var c = (m.Positions[m.Indices[o * 3]] + m.Positions[m.Indices[o * 3 + 1]] + m.Positions[m.Indices[o * 3 + 2]]) / 3f;
                    // The centroid must lie within 0.01 mm of the seed plane, so a face that is
                    // parallel but offset is rejected.
                    if (MathF.Abs(Vector3.Dot(c - p0, n0)) > 0.01f) continue;   // iná rovina
                    found.Add(o);
                    q.Enqueue(o);
                }
            }
        }
        // The output is sorted so it does not depend on the order of the search.
        return found.OrderBy(x => x).ToList();
    }

    /// <summary>
    /// Extrudovanie regiónu po jeho priemernej normále o distance – záporná hodnota
    /// zapustí región, kladná ho vytiahne. Vrcholy regiónu sa zduplikujú a na voľné okraje
    /// sa doplnia bočné steny (pár trojuholníkov na každý okraj).
    ///
    /// taper ∈ 0..0.95 – voliteľné zúženie posunutej plochy k ťažisku regiónu.
    /// </summary>
    public static Mesh ExtrudeRegion(Mesh mesh, IReadOnlyCollection<int> region, float distance, float taper = 0f)
    {
        var w = WeldKeepOrder(mesh);
        // Indices outside the range are dropped and duplicates merge, so the caller may pass a raw
        // selection.
        var reg = new HashSet<int>(region.Where(t => t >= 0 && t < w.TriangleCount));
        // With no region, or no distance and no taper, the welded copy is returned unchanged.
        if (reg.Count == 0 || Math.Abs(distance) < 1e-5f && taper <= 0f) return w;
        taper = Math.Clamp(taper, 0f, 0.95f);
        var n = Vector3.Zero;
        float ar = 0f;
        var c0 = Vector3.Zero;
        foreach (int t in reg)
        {
            var nv = FaceNormal(w, t, out float ak);
            // Normals and centroids are weighted by area, so large faces dominate the push
            // direction and the taper centre.
            n += nv * ak;
            ar += ak;
            c0 += (w.Positions[w.Indices[t * 3]] + w.Positions[w.Indices[t * 3 + 1]] + w.Positions[w.Indices[t * 3 + 2]]) / 3f * ak;
        }
        if (ar <= 0f || n.LengthSquared() < 1e-12f) return w;
        n = Vector3.Normalize(n);
        var c = c0 / ar;

        // Duplikuj body regiónu
        var moved = new Dictionary<int, int>();
        // Each region vertex is duplicated once and reused, so faces sharing a vertex stay
        // connected after the move.
        int DupV(int v)
        {
            if (moved.TryGetValue(v, out int d)) return d;
            var p = w.Positions[v] + n * distance;
            if (taper > 0f)
            {
                var pc = c + n * distance;
                var diff = p - pc;
                // Only the in-plane part of the offset from the centre shrinks; for example, taper
                // 0.5 puts a vertex 10 mm from the centre at 5 mm, and its height along n stays
                // the same.
                p -= (diff - n * Vector3.Dot(diff, n)) * taper;
            }
            d = w.Positions.Count;
            w.Positions.Add(p);
            // A UV is added only while UVs are still in step with positions.
            if (w.Uvs.Count == d) w.Uvs.Add(w.Uvs[v]);
            moved[v] = d;
            return d;
        }

        // Hrany regiónu (orientované)
        var inRegion = new HashSet<(int, int)>();
        foreach (int t in reg)
            for (int i = 0; i < 3; i++)
                inRegion.Add((w.Indices[t * 3 + i], w.Indices[t * 3 + (i + 1) % 3]));

        // Voľné okraje: hrany, ku ktorým v regióne chýba opačne orientovaná hrana.
        var freeEdges = inRegion.Where(e => !inRegion.Contains((e.Item2, e.Item1))).ToList();

        // Region faces are rewritten to the moved copies, while outside faces keep the original
        // vertices, which opens the gap the walls close.
        foreach (int t in reg)
            for (int i = 0; i < 3; i++)
                w.Indices[t * 3 + i] = DupV(w.Indices[t * 3 + i]);

        foreach (var (a, b) in freeEdges)
        {
            int p = DupV(a), q = DupV(b);
            // Each boundary edge a-b becomes the quad a, b, q, p, split into two triangles and
            // wound the same way as the edge.
            w.Indices.AddRange(new[] { a, b, q, a, q, p });
            // Two wall triangles need two entries so the per-face list stays one per triangle.
            if (w.FaceExtruder != null) { w.FaceExtruder.Add(0); w.FaceExtruder.Add(0); }
        }
        w.RecomputeNormals();
        return w;
    }

    /// <summary>Celková plocha a priemerná normála regiónu (pre zobrazenie v editore).</summary>
    public static (float area, Vector3 normal) RegionInfo(Mesh mesh, IEnumerable<int> region)
    {
        var n = Vector3.Zero;
        float ar = 0f;
        foreach (int t in region)
        {
            if (t < 0 || t >= mesh.TriangleCount) continue;
            var fn = FaceNormal(mesh, t, out float a);
            n += fn * a;
            ar += a;
        }
        // Zero-area faces add nothing; a region with no area returns a zero normal.
        return (ar, n.LengthSquared() > 0 ? Vector3.Normalize(n) : Vector3.Zero);
    }
}
