using System.Numerics;

namespace ThreeDCore.Core;

/// <summary>Sochanie siete: štetec, vyhladenie a zjednodušenie.</summary>
public static class Sculpt
{
    /// <summary>
    /// Štetec: vrcholy bližšie ako radius od center sa posunú pozdĺž normal o amount (záporné = dnu),
    /// s hladkým útlmom (1 - (d/r)²)² k okraju. Poradie a počet vrcholov ostávajú.
    /// </summary>
    public static Mesh Push(Mesh mesh, Vector3 center, Vector3 normal, double radius, double amount)
    {
        var m = mesh.Clone();
        var n = Vector3.Normalize(normal);
        float r = (float)radius;
        for (int i = 0; i < m.Positions.Count; i++)
        {
            float d = Vector3.Distance(m.Positions[i], center);
            if (d >= r) continue;
            float x = 1 - d * d / (r * r);
            m.Positions[i] += n * (float)(amount * x * x);
        }
        m.RecomputeNormals();
        return m;
    }

    /// <summary>
    /// Laplaceovo vyhladenie: v každom prechode sa vrchol posunie o strength k priemeru susedov.
    /// region = indexy vrcholov, ktoré sa smú hýbať (null = celá sieť). Vrcholy na rovnakom mieste sa hýbu spolu.
    /// </summary>
    public static Mesh Smooth(Mesh mesh, int passes, double strength, HashSet<int>? region)
    {
        var m = mesh.Clone();
        // zvarená kópia v tom istom poradí: group[i] = zvarený vrchol vrcholu i (-1 = nie je v trojuholníku)
        var w = MeshOps.WeldKeepOrder(m);
        var pos = w.Positions.ToArray();
        var group = Enumerable.Repeat(-1, m.Positions.Count).ToArray();
        for (int k = 0; k < m.Indices.Count; k++) group[m.Indices[k]] = w.Indices[k];
        var nb = new HashSet<int>[pos.Length];
        for (int i = 0; i < nb.Length; i++) nb[i] = new();
        for (int t = 0; t + 2 < w.Indices.Count; t += 3)
            for (int k = 0; k < 3; k++)
            {
                int a = w.Indices[t + k], b = w.Indices[t + (k + 1) % 3];
                if (a != b) { nb[a].Add(b); nb[b].Add(a); }
            }
        var free = new bool[pos.Length];
        for (int i = 0; i < group.Length; i++) if (group[i] >= 0 && (region == null || region.Contains(i))) free[group[i]] = true;
        for (int p = 0; p < passes; p++)
        {
            var next = (Vector3[])pos.Clone();
            for (int g = 0; g < pos.Length; g++)
            {
                if (!free[g] || nb[g].Count == 0) continue;
                var avg = Vector3.Zero;
                foreach (var o in nb[g]) avg += pos[o];
                next[g] = pos[g] + (avg / nb[g].Count - pos[g]) * (float)strength;
            }
            pos = next;
        }
        for (int i = 0; i < group.Length; i++) if (group[i] >= 0) m.Positions[i] = pos[group[i]];
        m.RecomputeNormals();
        return m;
    }

    /// <summary>
    /// Zjednodušenie skladaním hrán podľa kvadrickej chyby (Garland-Heckbert) na približne targetTriangles.
    /// Hrana sa zloží len ak zostane sieť varietou (práve dva spoloční susedia) a žiaden trojuholník sa neprevráti,
    /// takže uzavretá sieť ostane uzavretá.
    /// </summary>
    public static Mesh Simplify(Mesh mesh, int targetTriangles)
    {
        var w = mesh.Weld();
        var pos = w.Positions.ToArray();
        var tri = w.Indices.ToArray();
        int triCount = tri.Length / 3, live = triCount;
        var alive = Enumerable.Repeat(true, triCount).ToArray();
        var vt = new List<int>[pos.Length];
        var q = new Quadric[pos.Length];
        for (int i = 0; i < pos.Length; i++) vt[i] = new();
        for (int t = 0; t < triCount; t++)
        {
            var (a, b, c) = (pos[tri[t * 3]], pos[tri[t * 3 + 1]], pos[tri[t * 3 + 2]]);
            var n = Vector3.Cross(b - a, c - a);
            float area = n.Length() / 2;
            if (area > 0) n /= area * 2;
            var plane = Quadric.Plane(n, -Vector3.Dot(n, a), area);
            for (int k = 0; k < 3; k++) { vt[tri[t * 3 + k]].Add(t); q[tri[t * 3 + k]] += plane; }
        }
        var stamp = new int[pos.Length];
        var dead = new bool[pos.Length];
        var heap = new PriorityQueue<(int a, int b, int sa, int sb, Vector3 p), double>();
        HashSet<int> Around(int v) { var s = new HashSet<int>(); foreach (var t in vt[v]) for (int k = 0; k < 3; k++) if (tri[t * 3 + k] != v) s.Add(tri[t * 3 + k]); return s; }
        void Push(int a, int b)
        {
            var qq = q[a] + q[b];
            var best = pos[a]; double cost = qq.Error(pos[a]);
            foreach (var p in new[] { pos[b], (pos[a] + pos[b]) / 2 })
            {
                double e = qq.Error(p);
                if (e < cost) { cost = e; best = p; }
            }
            heap.Enqueue((a, b, stamp[a], stamp[b], best), cost);
        }
        for (int t = 0; t < triCount; t++)
            for (int k = 0; k < 3; k++)
            {
                int a = tri[t * 3 + k], b = tri[t * 3 + (k + 1) % 3];
                if (a < b) Push(a, b);
            }

        while (live > targetTriangles && heap.TryDequeue(out var e, out _))
        {
            var (a, b, sa, sb, p) = e;
            if (dead[a] || dead[b] || stamp[a] != sa || stamp[b] != sb) continue;
            var shared = vt[a].Where(t => vt[b].Contains(t)).ToList();
            if (shared.Count != 2) continue;
            var na = Around(a); na.IntersectWith(Around(b));
            if (na.Count != 2) continue;
            // žiaden zostávajúci trojuholník okolo a ani b sa po presune neprevráti ani nezdegeneruje
            bool ok = true;
            foreach (var t in vt[a].Concat(vt[b]))
            {
                if (shared.Contains(t)) continue;
                var c = new[] { pos[tri[t * 3]], pos[tri[t * 3 + 1]], pos[tri[t * 3 + 2]] };
                var before = Vector3.Cross(c[1] - c[0], c[2] - c[0]);
                for (int k = 0; k < 3; k++) if (tri[t * 3 + k] == a || tri[t * 3 + k] == b) c[k] = p;
                var after = Vector3.Cross(c[1] - c[0], c[2] - c[0]);
                if (Vector3.Dot(before, after) <= 0.1f * before.Length() * after.Length()) { ok = false; break; }
            }
            if (!ok) continue;
            foreach (var t in shared)
            {
                alive[t] = false; live--;
                for (int k = 0; k < 3; k++) vt[tri[t * 3 + k]].Remove(t);
            }
            foreach (var t in vt[b])
            {
                for (int k = 0; k < 3; k++) if (tri[t * 3 + k] == b) tri[t * 3 + k] = a;
                vt[a].Add(t);
            }
            vt[b].Clear();
            dead[b] = true;
            pos[a] = p;
            q[a] += q[b];
            stamp[a]++;
            foreach (var o in Around(a)) Push(a, o);
        }

        var m = new Mesh { Id = mesh.Id };
        var map = new int[pos.Length];
        Array.Fill(map, -1);
        for (int t = 0; t < triCount; t++)
        {
            if (!alive[t]) continue;
            for (int k = 0; k < 3; k++)
            {
                int v = tri[t * 3 + k];
                if (map[v] < 0) { map[v] = m.Positions.Count; m.Positions.Add(pos[v]); }
                m.Indices.Add(map[v]);
            }
        }
        m.RecomputeNormals();
        return m;
    }

    /// <summary>Symetrická matica 4×4 súčtu štvorcov vzdialeností od rovín.</summary>
    readonly record struct Quadric(double A, double B, double C, double D, double E, double F, double G, double H, double I, double J)
    {
        public static Quadric Plane(Vector3 n, float d, float w) =>
            new Quadric(n.X * n.X, n.X * n.Y, n.X * n.Z, n.X * d, n.Y * n.Y, n.Y * n.Z, n.Y * d, n.Z * n.Z, n.Z * d, (double)d * d) * w;
        public static Quadric operator +(Quadric p, Quadric r) =>
            new(p.A + r.A, p.B + r.B, p.C + r.C, p.D + r.D, p.E + r.E, p.F + r.F, p.G + r.G, p.H + r.H, p.I + r.I, p.J + r.J);
        public static Quadric operator *(Quadric p, double s) =>
            new(p.A * s, p.B * s, p.C * s, p.D * s, p.E * s, p.F * s, p.G * s, p.H * s, p.I * s, p.J * s);
        public double Error(Vector3 v) =>
            A * v.X * v.X + 2 * B * v.X * v.Y + 2 * C * v.X * v.Z + 2 * D * v.X + E * v.Y * v.Y + 2 * F * v.Y * v.Z + 2 * G * v.Y + H * v.Z * v.Z + 2 * I * v.Z + J;
    }
}
