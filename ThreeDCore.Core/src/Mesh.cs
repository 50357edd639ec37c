/*
 * Stores a triangle mesh as parallel lists: positions, optional per-vertex normals and UVs, index
 * triples and an optional extruder byte per triangle. Normals and UVs count as valid only when
 * their length equals the position count, and most methods check this before copying them. Clone,
 * WithBoxUv, WithCreaseNormals, Flatten, Weld, Refine and FixTJunctions return new meshes, while
 * Transform, Append and RecomputeNormals change this one in place. Refine splits long edges and
 * then calls FixTJunctions, which welds through the private Weld overload so each step can report
 * which input triangle every output triangle came from. Check and VolumeAndArea read the mesh
 * without changing it.
 */
using System.Numerics;

namespace ThreeDCore.Core;

/// <summary>Trojuholníkový mesh: vrcholy + indexy (0-based).</summary>
public sealed class Mesh
{
    /// <summary>identifikátor meshu</summary>
    public string Id { get; set; } = "";
    public List<Vector3> Positions { get; } = new();
    /// <summary>
    /// Treated as valid only when its count equals Positions.Count; WithBoxUv, Transform and Append
    /// test this before they use it.
    /// </summary>
    public List<Vector3> Normals { get; } = new();
    public List<Vector2> Uvs { get; } = new(); // UV pre každý vrchol (paralelne s Positions)
    public List<int> Indices { get; } = new(); // 3 indexy na trojuholník
    /// <summary>extruder pre každý trojuholník (0 = predvolený); null = bez priradenia.</summary>
    public List<byte>? FaceExtruder { get; set; }

    /// <summary>
    /// Integer division, so one or two trailing indices that do not form a full triangle are
    /// ignored.
    /// </summary>
    public int TriangleCount => Indices.Count / 3;

    /// <summary>
    /// Each list is copied into a new one, so changing the clone's lists leaves this mesh
    /// untouched; the elements are structs and are copied as well.
    /// </summary>
    public Mesh Clone()
    {
        var m = new Mesh { Id = Id };
        m.Positions.AddRange(Positions);
        m.Normals.AddRange(Normals);
        m.Uvs.AddRange(Uvs);
        m.Indices.AddRange(Indices);
        if (FaceExtruder != null) m.FaceExtruder = [.. FaceExtruder];
        return m;
    }

    public (Vector3 Min, Vector3 Max) Bounds()
    {
        // An empty mesh reports a zero box instead of the float.MaxValue/MinValue seeds.
        if (Positions.Count == 0) return (Vector3.Zero, Vector3.Zero);
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var p in Positions)
        {
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }
        return (min, max);
    }

    /// <summary>Box-mapping UV: každý vrchol dostane UV podľa dominantnej osi normály — (x,y), (y,z) alebo (x,z); dlaždica má veľkosť tileMm v mm.</summary>
    public Mesh WithBoxUv(float tileMm)
    {
        // The floor keeps the later division away from zero and negative tile sizes.
        tileMm = MathF.Max(0.01f, tileMm);
        var m = Clone();
        // Normals are recomputed only on the clone, and only when they are out of sync with the
        // positions.
        if (m.Normals.Count != m.Positions.Count) m.RecomputeNormals();
        m.Uvs.Clear();
        for (var i = 0; i < m.Positions.Count; i++)
        {
            var p = m.Positions[i];
            var n = Vector3.Abs(m.Normals[i]);
            Vector2 uv;
            // Ties favour Z, then X over Y; e.g. normal (0.6,0,0.8) picks Z, so point (10,5,2)
            // with tileMm 5 gets UV (2,1).
            if (n.Z >= n.X && n.Z >= n.Y) uv = new Vector2(p.X, p.Y);
            else uv = n.X >= n.Y ? new Vector2(p.Y, p.Z) : new Vector2(p.X, p.Z);
            m.Uvs.Add(uv / tileMm);
        }
        return m;
    }

    /// <summary>Prepočíta normály per vrchol: normalizovaný súčet normál priľahlých trojuholníkov (vážený plochou).</summary>
    public void RecomputeNormals()
    {
        // The unnormalized cross product is twice the triangle area, so summing it weights each
        // face by area; its direction follows the a→b→c winding.
        var sums = new Vector3[Positions.Count];
        for (var t = 0; t + 2 < Indices.Count; t += 3)
        {
            var a = Indices[t]; var b = Indices[t + 1]; var c = Indices[t + 2];
            var n = Vector3.Cross(Positions[b] - Positions[a], Positions[c] - Positions[a]);
            sums[a] += n; sums[b] += n; sums[c] += n;
        }
        Normals.Clear();
        foreach (var s in sums)
            Normals.Add(s.LengthSquared() > 0 ? Vector3.Normalize(s) : Vector3.UnitZ);
    }

    /// <summary>
    /// Normály s lomom: pre vrchol trojuholníka sa spriemerujú len normály susedných trojuholníkov, ktoré zvierajú s jeho normálou uhol ≤ creaseDeg.
    /// Vrcholy s rôznou normálou sa zdvojia; UV a per-face extruder sa zachovajú.
    /// </summary>
    public Mesh WithCreaseNormals(float creaseDeg = 30f)
    {
        var triCount = TriangleCount;
        var faceNormal = new Vector3[triCount];
        // Triangles that use each vertex; entries for unreferenced vertices stay null, but only
        // referenced vertices are looked up below.
        var fansAt = new List<int>[Positions.Count];
        for (var t = 0; t < triCount; t++)
        {
            var a = Indices[t * 3]; var b = Indices[t * 3 + 1]; var c = Indices[t * 3 + 2];
            var n = Vector3.Cross(Positions[b] - Positions[a], Positions[c] - Positions[a]);
            faceNormal[t] = n.LengthSquared() > 0 ? Vector3.Normalize(n) : Vector3.UnitZ;
            (fansAt[a] ??= []).Add(t);
            (fansAt[b] ??= []).Add(t);
            (fansAt[c] ??= []).Add(t);
        }

        // A neighbour face joins the average when the dot product of unit normals is at least this
        // cosine; 30° gives about 0.866, and the triangle itself always passes.
        var cos = MathF.Cos(creaseDeg * MathF.PI / 180f);
        var m = new Mesh { Id = Id };
        var cache = new Dictionary<(int v, int h, int sy, int sz), int>();
        var hasUv = Uvs.Count == Positions.Count;
        for (var t = 0; t < triCount; t++)
        {
            for (var k = 0; k < 3; k++)
            {
                var v = Indices[t * 3 + k];
                var sum = Vector3.Zero;
                foreach (var u in fansAt[v])
                    if (Vector3.Dot(faceNormal[u], faceNormal[t]) >= cos)
                        sum += faceNormal[u];
                var n = sum.LengthSquared() > 0 ? Vector3.Normalize(sum) : faceNormal[t];
                // The normal is quantized to steps of 1/64 so that corners with practically equal
                // normals share one output vertex; corners with different normals get separate
                // copies of the position.
                var key = (v, (int)MathF.Round(n.X * 64), (int)MathF.Round(n.Y * 64), (int)MathF.Round(n.Z * 64));
                if (!cache.TryGetValue(key, out var idx))
                {
                    // Output vertices are created only as triangles reference them, so unused
                    // input vertices are dropped.
                    idx = m.Positions.Count;
                    cache[key] = idx;
                    m.Positions.Add(Positions[v]);
                    m.Normals.Add(n);
                    if (hasUv) m.Uvs.Add(Uvs[v]);
                }
                m.Indices.Add(idx);
            }
        }
        if (FaceExtruder != null) m.FaceExtruder = [.. FaceExtruder];
        return m;
    }

    /// <summary>Plošné tieňovanie: každý trojuholník má vlastné vrcholy a vlastnú normálu. UV a per-face extruder sa zachovajú.</summary>
    public Mesh Flatten()
    {
        // Each triangle gets three fresh vertices, so the output has exactly three vertices per
        // triangle and keeps triangle order, which lets FaceExtruder be copied unchanged.
        var m = new Mesh { Id = Id };
        for (var t = 0; t + 2 < Indices.Count; t += 3)
        {
            var a = Positions[Indices[t]]; var b = Positions[Indices[t + 1]]; var c = Positions[Indices[t + 2]];
            var n = Vector3.Cross(b - a, c - a);
            // Zero-area triangles get +Z instead of a NaN normal.
            n = n.LengthSquared() > 0 ? Vector3.Normalize(n) : Vector3.UnitZ;
            var baseIdx = m.Positions.Count;
            m.Positions.Add(a); m.Positions.Add(b); m.Positions.Add(c);
            m.Normals.Add(n); m.Normals.Add(n); m.Normals.Add(n);
            if (Uvs.Count == Positions.Count) { m.Uvs.Add(Uvs[Indices[t]]); m.Uvs.Add(Uvs[Indices[t + 1]]); m.Uvs.Add(Uvs[Indices[t + 2]]); }
            m.Indices.Add(baseIdx); m.Indices.Add(baseIdx + 1); m.Indices.Add(baseIdx + 2);
        }
        if (FaceExtruder != null) m.FaceExtruder = [.. FaceExtruder];
        return m;
    }

    /// <summary>Zlúči body blízko seba (kvantizácia na eps) a zahodí degenerované trojuholníky. FaceExtruder sa prenesie na zachované trojuholníky.</summary>
    public Mesh Weld(float eps = 0.0001f) => Weld(eps, null);

    /// <summary>Weld; kept dostane pôvodný index každého ponechaného trojuholníka.</summary>
    Mesh Weld(float eps, List<int>? kept)
    {
        var m = new Mesh { Id = Id };
        // Maps a quantized grid cell to the output vertex that first claimed it.
        var map = new Dictionary<(long, long, long), int>();
        // Old vertex index to welded index, used to rewrite the triangles.
        var remap = new int[Positions.Count];
        // Positions are snapped to an eps grid; a point that lands in a new cell still joins a
        // point within eps in a neighbouring cell.
        var inv = 1f / eps;
        for (var i = 0; i < Positions.Count; i++)
        {
            var p = Positions[i];
            // e.g. eps 0.0001 gives inv 10000, so x = 0.00014 rounds to cell 1.
            var key = ((long)MathF.Round(p.X * inv), (long)MathF.Round(p.Y * inv), (long)MathF.Round(p.Z * inv));
            // The exact cell is tried first, then the 27 surrounding cells, measuring distance to
            // the stored first point, not to a cell centre.
            if (!map.TryGetValue(key, out var id) && !Near(key, p, out id))
            {
                id = m.Positions.Count;
                map[key] = id;
                m.Positions.Add(p);
                // A merged vertex keeps the UV of the first point that reached it; normals are not
                // carried and are recomputed at the end.
                if (Uvs.Count == Positions.Count) m.Uvs.Add(Uvs[i]);
            }
            remap[i] = id;
        }
        bool Near((long X, long Y, long Z) k, Vector3 p, out int id)
        {
            for (long dx = -1; dx <= 1; dx++) for (long dy = -1; dy <= 1; dy++) for (long dz = -1; dz <= 1; dz++)
                    if (map.TryGetValue((k.X + dx, k.Y + dy, k.Z + dz), out id) && Vector3.Distance(m.Positions[id], p) <= eps) return true;
            id = -1;
            return false;
        }
        for (var t = 0; t + 2 < Indices.Count; t += 3)
        {
            var a = remap[Indices[t]]; var b = remap[Indices[t + 1]]; var c = remap[Indices[t + 2]];
            // Only triangles whose corners collapsed into one index are dropped; thin triangles
            // with three distinct vertices stay.
            if (a == b || b == c || a == c) continue;
            m.Indices.Add(a); m.Indices.Add(b); m.Indices.Add(c);
            // Records the input triangle index so FixTJunctions can trace each surviving triangle
            // back.
            kept?.Add(t / 3);
            // The output list is created on the first kept triangle, so it stays null if every
            // triangle is dropped.
            if (FaceExtruder != null) (m.FaceExtruder ??= []).Add(FaceExtruder[t / 3]);
        }
        m.RecomputeNormals();
        return m;
    }

    public void Transform(Matrix4x4 m)
    {
        for (var i = 0; i < Positions.Count; i++)
            Positions[i] = Vector3.Transform(Positions[i], m);
        if (Normals.Count == Positions.Count)
        {
            // normály sa transformujú transponovanou inverziou; pri zrkadlení (determinant<0) sa otočí poradie vrcholov
            var rot = m;
            // Translation does not affect directions, so only the 3x3 part is inverted.
            rot.Translation = Vector3.Zero;
            // For a singular matrix, e.g. a zero scale on one axis, normals are left unchanged.
            if (Matrix4x4.Invert(rot, out var inv))
            {
                var nm = Matrix4x4.Transpose(inv);
                for (var i = 0; i < Normals.Count; i++)
                {
                    var tn = Vector3.TransformNormal(Normals[i], nm);
                    Normals[i] = tn.LengthSquared() > 0 ? Vector3.Normalize(tn) : Normals[i];
                }
            }
        }
        // A reflection flips orientation; swapping the last two indices of each triangle restores
        // the winding that RecomputeNormals and VolumeAndArea rely on.
        if (m.GetDeterminant() < 0)
            for (var t = 0; t + 2 < Indices.Count; t += 3) (Indices[t + 1], Indices[t + 2]) = (Indices[t + 2], Indices[t + 1]);
    }

    /// <summary>Pripojí iný mesh (voliteľne transformovaný a s priradeným extruderom).</summary>
    public void Append(Mesh other, Matrix4x4? transform = null, byte? extruder = null)
    {
        // Indices of the appended mesh are shifted by the current vertex count.
        var baseIdx = Positions.Count;
        var oldTris = Indices.Count / 3;
        // Works on a copy so that Transform does not modify the caller's mesh.
        var o = other.Clone();
        if (transform != null) o.Transform(transform.Value);
        // Normals and UVs are extended only when this mesh's lists were already in sync; missing
        // ones are padded with +Z or zero so the counts stay parallel.
        var keepNormals = Normals.Count == baseIdx;
        var keepUv = Uvs.Count == baseIdx;
        Positions.AddRange(o.Positions);
        if (keepNormals)
        {
            if (o.Normals.Count == o.Positions.Count) Normals.AddRange(o.Normals);
            else for (var i = 0; i < o.Positions.Count; i++) Normals.Add(Vector3.UnitZ);
        }
        if (keepUv)
        {
            if (o.Uvs.Count == o.Positions.Count) Uvs.AddRange(o.Uvs);
            else for (var i = 0; i < o.Positions.Count; i++) Uvs.Add(Vector2.Zero);
        }
        foreach (var idx in o.Indices) Indices.Add(idx + baseIdx);
        if (extruder != null || o.FaceExtruder != null || FaceExtruder != null)
        {
            // Existing triangles without extruder data are backfilled with 0 before the new
            // triangles are added.
            FaceExtruder ??= Enumerable.Repeat((byte)0, oldTris).ToList();
            for (var i = 0; i < o.TriangleCount; i++)
                FaceExtruder.Add(o.FaceExtruder != null && o.FaceExtruder[i] != 0 ? o.FaceExtruder[i] : extruder ?? 0);
        }
    }

    /// <summary>Objem a povrch meshu.</summary>
    public (double volume, double area) VolumeAndArea()
    {
        double vol = 0, area = 0;
        for (var t = 0; t + 2 < Indices.Count; t += 3)
        {
            var a = Positions[Indices[t]];
            var b = Positions[Indices[t + 1]];
            var c = Positions[Indices[t + 2]];
            // Signed volume of the tetrahedron from the origin to the triangle; on a closed,
            // consistently wound mesh the sum is the enclosed volume, positive when the winding
            // puts normals outward.
            vol += Vector3.Dot(a, Vector3.Cross(b, c)) / 6.0;
            area += Vector3.Cross(b - a, c - a).Length() / 2.0;
        }
        return (vol, area);
    }

    /// <summary>Najdlhšia strana trojuholníka.</summary>
    public float LongestEdge(int tri)
    {
        // tri is not range checked and must be below TriangleCount.
        var a = Positions[Indices[tri * 3]];
        var b = Positions[Indices[tri * 3 + 1]];
        var c = Positions[Indices[tri * 3 + 2]];
        return MathF.Max(Vector3.Distance(a, b), MathF.Max(Vector3.Distance(b, c), Vector3.Distance(c, a)));
    }

    /// <summary>
    /// Delí trojuholníky s hranou dlhšou ako maxEdge na 4 (stredy hrán); najviac 6 prechodov a nie nad budget trojuholníkov. Potom opraví T-spoje.
    /// map = pôvodný index trojuholníka pre každý nový trojuholník.
    /// </summary>
    public Mesh Refine(float maxEdge, int budget, out List<int> map)
    {
        var cur = Clone();
        // Starts as the identity map; every pass carries each triangle's original index forward.
        var curMap = Enumerable.Range(0, TriangleCount).ToList();
        for (var pass = 0; pass < 6; pass++)
        {
            if (Enumerable.Range(0, cur.TriangleCount).All(t => cur.LongestEdge(t) <= maxEdge)) break;
            // Each split turns one triangle into four, adding three; e.g. 100 triangles with 30
            // long ones give 190, so a budget of 150 stops before this pass, which is then skipped
            // entirely.
            if (cur.TriangleCount + Enumerable.Range(0, cur.TriangleCount).Count(t => cur.LongestEdge(t) > maxEdge) * 3 > budget) break;
            var next = new Mesh { Id = cur.Id };
            next.Positions.AddRange(cur.Positions);
            var nextMap = new List<int>();
            // Midpoints are cached per undirected edge so both triangles on a split edge share the
            // same new vertex.
            var mid = new Dictionary<(int, int), int>();
            int M(int a, int b)
            {
                var key = a < b ? (a, b) : (b, a);
                if (mid.TryGetValue(key, out var m)) return m;
                m = next.Positions.Count;
                next.Positions.Add((cur.Positions[a] + cur.Positions[b]) / 2);
                mid[key] = m;
                return m;
            }
            for (var t = 0; t < cur.TriangleCount; t++)
            {
                var (a, b, c) = (cur.Indices[t * 3], cur.Indices[t * 3 + 1], cur.Indices[t * 3 + 2]);
                var src = curMap[t];
                // A short triangle next to a split one keeps its full edge, leaving a T-junction
                // that FixTJunctions handles afterwards.
                if (cur.LongestEdge(t) <= maxEdge)
                {
                    next.Indices.AddRange([a, b, c]);
                    nextMap.Add(src);
                    continue;
                }
                int ab = M(a, b), bc = M(b, c), ca = M(c, a);
                // The three corner triangles and the centre one keep the original winding order.
                next.Indices.AddRange([a, ab, ca]); nextMap.Add(src);
                next.Indices.AddRange([ab, b, bc]); nextMap.Add(src);
                next.Indices.AddRange([ca, bc, c]); nextMap.Add(src);
                next.Indices.AddRange([ab, bc, ca]); nextMap.Add(src);
            }
            cur = next;
            curMap = nextMap;
        }
        var fixedCur = cur.FixTJunctions(0.001f, out var fixedMap);
        // The map from FixTJunctions indexes cur's triangles; looking it up through curMap yields
        // the triangle of this mesh, and out-of-range entries default to 0.
        map = fixedMap.Select(i => i >= 0 && i < curMap.Count ? curMap[i] : 0).ToList();
        fixedCur.Id = Id;
        return fixedCur;
    }

    /// <summary>FixTJunctions bez mapy trojuholníkov.</summary>
    public Mesh FixTJunctions(float eps = 0.001f) => FixTJunctions(eps, out _);

    /// <summary>Opraví T-spoje: trojuholník, na ktorého okrajovej hrane leží iný vrchol, sa rozdelí na dva.
    /// map = pôvodný index trojuholníka pre každý výsledný trojuholník.</summary>
    public Mesh FixTJunctions(float eps, out List<int> map)
    {
        // najprv zlúčiť takmer identické body
        var curMap = new List<int>();
        // Welds with half the tolerance, at least 1e-5, and records the input triangle index of
        // each kept triangle in curMap.
        var cur = Weld(Math.Max(0.00001f, eps / 2), curMap);
        // Each pass splits a triangle at no more than one point, so edges with several T-vertices
        // need several passes, at most eight.
        for (var pass = 0; pass < 8; pass++)
        {
            // orientované hrany všetkých trojuholníkov
            var border = new HashSet<(int, int)>();
            var edges = new HashSet<(int, int)>();
            for (var t = 0; t + 2 < cur.Indices.Count; t += 3)
                for (var k = 0; k < 3; k++)
                    edges.Add((cur.Indices[t + k], cur.Indices[t + (k + 1) % 3]));
            // okrajová hrana: chýba k nej opačne orientovaná hrana
            foreach (var (a, b) in edges) if (!edges.Contains((b, a))) border.Add((a, b));
            // Every directed edge has a reverse, so no T-junction remains to split.
            if (border.Count == 0) break;

            // kandidátne vrcholy: pri menšom meshi všetky, inak len vrcholy okrajových hrán
            var candidates = new HashSet<int>();
            // Above 30000 vertices only border-edge vertices are tested, which limits the cost of
            // the per-edge search.
            if (cur.Positions.Count <= 30000)
                for (var i = 0; i < cur.Positions.Count; i++) candidates.Add(i);
            else
                foreach (var (a, b) in border) { candidates.Add(a); candidates.Add(b); }

            var newIdx = new List<int>();
            var newMap = new List<int>();
            var changed = false;
            for (var t = 0; t + 2 < cur.Indices.Count; t += 3)
            {
                var src = (t / 3) < curMap.Count ? curMap[t / 3] : 0;
                var (a, b, c) = (cur.Indices[t], cur.Indices[t + 1], cur.Indices[t + 2]);
                // nájdi okrajovú hranu a vrchol ležiaci vnútri nej (najbližšie k jej začiatku)
                int vIdx = -1, sideK = -1;
                // Stops at the first border edge that has a vertex lying on it.
                for (var k = 0; k < 3 && vIdx < 0; k++)
                {
                    var p = cur.Indices[t + k]; var q = cur.Indices[t + (k + 1) % 3];
                    if (!border.Contains((p, q))) continue;
                    var A = cur.Positions[p]; var d = cur.Positions[q] - A;
                    var dd = d.LengthSquared();
                    if (dd < 1e-12f) continue;
                    float best = -1f;
                    foreach (var v in candidates)
                    {
                        if (v == p || v == q) continue;
                        var P = cur.Positions[v];
                        // Projection parameter of the vertex along the edge: 0 at p, 1 at q.
                        var s = Vector3.Dot(P - A, d) / dd;
                        if (s <= 0.0001f || s >= 0.9999f) continue;
                        // The vertex must lie within eps of the edge line.
                        if ((A + d * s - P).Length() > eps) continue;
                        // The point nearest p is chosen; e.g. an edge from x=0 to x=2 with points
                        // at 0.5 and 1.5 splits at 0.5 first, and a later pass splits the
                        // remaining edge from 0.5 to 2 at 1.5.
                        if (best < 0 || s < best) { best = s; vIdx = v; sideK = k; }
                    }
                }
                if (vIdx < 0) { newIdx.Add(a); newIdx.Add(b); newIdx.Add(c); newMap.Add(src); continue; }
                changed = true;
                // vrchol leží na hrane v_k → v_k1: trojuholník sa rozdelí na dva
                var v_k = cur.Indices[t + sideK];
                var v_k1 = cur.Indices[t + (sideK + 1) % 3];
                var off = (sideK + 2) % 3;
                var v_off = cur.Indices[t + off];
                // Both halves keep the original winding.
                newIdx.AddRange([v_k, vIdx, v_off]); newMap.Add(src);
                newIdx.AddRange([vIdx, v_k1, v_off]); newMap.Add(src);
            }
            cur.Indices.Clear();
            cur.Indices.AddRange(newIdx);
            // newMap holds indices of this mesh's triangles, so this mesh's extruder values are
            // looked up directly.
            if (FaceExtruder != null) cur.FaceExtruder = newMap.Select(i => FaceExtruder[i]).ToList();
            curMap = newMap;
            // No triangle was split, so another pass would give the same result.
            if (!changed) break;
        }
        // Rewelds to merge the split vertices with their neighbours and to drop any triangles that
        // collapsed.
        var fixedCur = cur.Weld(Math.Max(0.00001f, eps / 2));
        fixedCur.RecomputeNormals();
        fixedCur.Id = Id;
        map = curMap;
        return fixedCur;
    }

    /// <summary>(uzavretý 2-varietný, počet hrán bez protiľahlej hrany, počet viacnásobne použitých orientovaných hrán)</summary>
    public (bool Closed, int OpenEdges, int BadEdges) Check()
    {
        // Welding first lets coincident seam vertices count as shared, so seams are not reported
        // as open.
        var m = Weld();
        var edges = new Dictionary<(int, int), int>();
        for (var t = 0; t + 2 < m.Indices.Count; t += 3)
        {
            for (var k = 0; k < 3; k++)
            {
                var a = m.Indices[t + k]; var b = m.Indices[t + (k + 1) % 3];
                var key = (a, b);
                edges[key] = edges.TryGetValue(key, out var c) ? c + 1 : 1;
            }
        }
        var openEdges = 0; var badEdges = 0;
        foreach (var ((a, b), count) in edges)
        {
            // A directed edge used twice means inconsistent winding or more than two faces on one
            // edge.
            if (count > 1) badEdges++;
            // e.g. a lone triangle gives 3 open edges and 0 bad edges.
            if (!edges.ContainsKey((b, a))) openEdges++;
        }
        return (openEdges == 0 && badEdges == 0, openEdges, badEdges);
    }

    /// <summary>Priesečník lúča s trojuholníkmi (Möller–Trumbore): najbližší zásah (vzdialenosť, index trojuholníka) alebo null.</summary>
    public (float dist, int triangle)? Raycast(Vector3 origin, Vector3 dir)
    {
        var best = float.MaxValue;
        var tri = -1;
        for (var t = 0; t + 2 < Indices.Count; t += 3)
        {
            var v0 = Positions[Indices[t]]; var v1 = Positions[Indices[t + 1]]; var v2 = Positions[Indices[t + 2]];
            var e1 = v1 - v0; var e2 = v2 - v0;
            var h = Vector3.Cross(dir, e2);
            var a = Vector3.Dot(e1, h);
            // A ray parallel to the triangle plane cannot hit it.
            if (MathF.Abs(a) < 1e-9f) continue;
            var f = 1f / a;
            var s = origin - v0;
            var u = Vector3.Dot(s, h) * f;
            // u and v are barycentric coordinates; the hit lies inside only when both are
            // non-negative and their sum is at most 1.
            if (u < 0 || u > 1) continue;
            var q = Vector3.Cross(s, e1);
            var v = Vector3.Dot(dir, q) * f;
            if (v < 0 || u + v > 1) continue;
            var d = Vector3.Dot(e2, q) * f;
            // Hits at or behind the origin are rejected; d is measured in multiples of dir, and
            // both faces can be hit because the sign of a is not checked.
            if (d > 1e-5f && d < best) { best = d; tri = t / 3; }
        }
        return tri < 0 ? null : (best, tri);
    }
}
