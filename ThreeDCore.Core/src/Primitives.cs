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

    /// <summary>Teleso z parametrov primitívu; text ide cez textBuilder(text, písmo, veľkosť) a vytiahne sa na výšku.</summary>
    public static Mesh Build(Primitive p, Func<string, string, double, Mesh>? textBuilder)
    {
        float w = (float)p.Width, d = (float)p.Depth, h = (float)p.Height, r = (float)p.Radius, r2 = (float)p.Radius2;
        int seg = Math.Max(3, p.Segments);
        switch (p.Kind)
        {
            case "box": return p.Bevel > 0 ? RoundedBox(w, d, h, (float)p.Bevel, 4) : Box(w, d, h);
            case "plane": return Box(w, d, 1);
            case "sphere": return Sphere(r, seg, Math.Max(2, seg / 2));
            case "cylinder": case "prism": return Cylinder(r, r, h, seg);
            case "cone": return Cylinder(r, r2, h, seg);
            case "pyramid": return Cylinder(r, 0, h, seg);
            case "torus": return Torus(r, r2, seg, Math.Max(8, seg / 2));
            case "tube": return Lathe([new(r, 0), new(r, h), new(r2, h), new(r2, 0)], seg);
            case "spring": case "helix": return Spring(r, r2, (float)p.Pitch, (float)p.Turns, seg);
            case "thread": return Thread(r, (float)p.Pitch, h, seg);
            case "bolt": return Bolt(r, (float)p.Pitch, h, w, d, seg);
            // Bevel matice je vôľa na priemer (ako pri dierach so závitom v MeshTools)
            case "nut": return Nut(r + (float)p.Bevel / 2, (float)p.Pitch, h, w, seg);
            case "text":
                var flat = textBuilder?.Invoke(p.Text ?? "", p.FontId ?? "", p.FontSize);
                return flat == null || flat.TriangleCount == 0 ? new Mesh() : Extrude(flat, h);
            default: return Box(w, d, h);
        }
    }

    /// <summary>Kváder so zaoblenými hranami a rohmi (polomer bevel, steps krokov na štvrťkruh).</summary>
    public static Mesh RoundedBox(float w, float d, float h, float bevel, int steps)
    {
        float b = MathF.Min(bevel, MathF.Min(w, MathF.Min(d, h)) / 2);
        steps = Math.Max(1, steps);
        var rings = new List<Vector3[]>();
        // spodný oblúk od -90° po 0°, horný od 0° po 90°; prstenec = Shapes.RoundRect vnútorného obdĺžnika odsadeného o b·cos(φ)
        for (int half = 0; half < 2; half++)
            for (int k = 0; k <= steps; k++)
            {
                float phi = (half - 1 + k / (float)steps) * MathF.PI / 2;
                float z = (half == 0 ? b : h - b) + b * MathF.Sin(phi), rho = b * MathF.Cos(phi);
                rings.Add([.. Shapes.RoundRect(w - 2 * b + 2 * rho, d - 2 * b + 2 * rho, rho, steps).Select(p => new Vector3(p, z))]);
            }
        return AxialUv(Loft(rings, false));
    }

    /// <summary>Valec alebo zrezaný kužeľ (rTop = 0 dá kužeľ so špičkou); segments strán.</summary>
    public static Mesh Cylinder(float rBottom, float rTop, float h, int segments) =>
        AxialUv(Loft([Circle(rBottom, 0, segments), Circle(rTop, h, segments)], false));

    /// <summary>Guľa s polomerom r, stojí na podložke (Z od 0 po 2r).</summary>
    public static Mesh Sphere(float r, int segments, int rings)
    {
        var list = new List<Vector3[]>();
        for (int k = 0; k <= rings; k++)
        {
            float phi = (k / (float)rings - 0.5f) * MathF.PI;
            list.Add(Circle(r * MathF.Cos(phi), r + r * MathF.Sin(phi), segments));
        }
        return AxialUv(Loft(list, false));
    }

    /// <summary>Prstenec: R = polomer kružnice stredu trubice, r = polomer trubice; Z od 0 po 2r.</summary>
    public static Mesh Torus(float R, float r, int segments, int tubeSegments) =>
        Lathe([.. Shapes.Circle(R, r, r, tubeSegments, false)], segments);

    /// <summary>Pravotočivý metrický závit ISO (vonkajší) s vonkajším polomerom radius, Z od 0 po length.</summary>
    public static Mesh Thread(float radius, float pitch, float length, int segments)
    {
        var m = new Mesh();
        ThreadWall(m, radius, pitch, 0, length, segments, false);
        Fan(m, ThreadLoop(radius, pitch, 0, segments), new(0, 0, 0), false);
        Fan(m, ThreadLoop(radius, pitch, length, segments), new(0, 0, length), true);
        return Finish(m);
    }

    /// <summary>
    /// Plochý tvar z obrysov: obrys vnorený v nepárnom počte iných je diera (na orientácii nezáleží).
    /// Výsledok leží v rovine Z=0 a hľadí nahor, s faceDown nadol.
    /// </summary>
    public static Mesh Triangulate(IList<IList<Vector2>> contours, bool faceDown)
    {
        var m = new Mesh();
        var polys = new List<(List<int> idx, float area)>();
        foreach (var c in contours)
        {
            var idx = new List<int>();
            int first = m.Positions.Count;
            foreach (var p in c)
            {
                if (idx.Count > 0 && Vector2.DistanceSquared(Pt(m, idx[^1]), p) < 1e-12f) continue;
                idx.Add(m.Positions.Count);
                m.Positions.Add(new(p, 0));
            }
            if (idx.Count > 2 && Vector2.DistanceSquared(Pt(m, idx[0]), Pt(m, idx[^1])) < 1e-12f) idx.RemoveAt(idx.Count - 1);
            float area = Area(m, idx);
            if (idx.Count < 3 || MathF.Abs(area) < 1e-9f) { m.Positions.RemoveRange(first, m.Positions.Count - first); continue; }
            // vonkajšie obrysy proti smeru hodín, diery v smere (určí sa nižšie podľa vnorenia)
            if (area < 0) idx.Reverse();
            polys.Add((idx, MathF.Abs(area)));
        }
        var depth = polys.Select(a => polys.Count(b => b.idx != a.idx && Inside(m, b.idx, Pt(m, a.idx[0])))).ToList();
        for (int i = 0; i < polys.Count; i++)
        {
            if (depth[i] % 2 == 1) continue;
            var ring = new List<int>(polys[i].idx);
            // diery tohto obrysu: o jeden hlbšie a vnútri neho; pripájajú sa od najpravejšej
            var holes = Enumerable.Range(0, polys.Count)
                .Where(j => depth[j] == depth[i] + 1 && Inside(m, polys[i].idx, Pt(m, polys[j].idx[0])))
                .Select(j => { var hIdx = new List<int>(polys[j].idx); hIdx.Reverse(); return hIdx; })
                .OrderByDescending(hIdx => hIdx.Max(v => m.Positions[v].X)).ToList();
            for (int k = 0; k < holes.Count; k++) Bridge(m, ring, holes[k], holes.Skip(k + 1));
            EarClip(m, ring);
        }
        if (faceDown)
            for (int t = 0; t + 2 < m.Indices.Count; t += 3) (m.Indices[t + 1], m.Indices[t + 2]) = (m.Indices[t + 2], m.Indices[t + 1]);
        foreach (var _ in m.Positions) m.Normals.Add(faceDown ? -Vector3.UnitZ : Vector3.UnitZ);
        return m;
    }

    /// <summary>Vytiahne plochý tvar (trojuholníky v rovine XY) na uzavreté teleso so Z od 0 po height.</summary>
    public static Mesh Extrude(Mesh flat, float height)
    {
        var f = flat.Weld();
        int n = f.Positions.Count;
        var tris = new List<(int a, int b, int c)>();
        float area = 0;
        for (int t = 0; t + 2 < f.Indices.Count; t += 3)
        {
            int a = f.Indices[t], b = f.Indices[t + 1], c = f.Indices[t + 2];
            area += Cross2(Pt(f, b) - Pt(f, a), Pt(f, c) - Pt(f, a));
            tris.Add((a, b, c));
        }
        // trojuholníky otočené nadol sa prevrátia, aby vrch hľadel nahor
        if (area < 0) tris = tris.Select(x => (x.a, x.c, x.b)).ToList();
        var m = new Mesh();
        foreach (var p in f.Positions) m.Positions.Add(new(p.X, p.Y, 0));
        foreach (var p in f.Positions) m.Positions.Add(new(p.X, p.Y, height));
        var edges = new HashSet<(int, int)>();
        foreach (var (a, b, c) in tris)
        {
            m.Indices.AddRange([a + n, b + n, c + n, a, c, b]);
            edges.UnionWith([(a, b), (b, c), (c, a)]);
        }
        // okrajové hrany (bez protismernej) dostanú bočnú stenu
        foreach (var (a, b) in edges)
            if (!edges.Contains((b, a))) m.Indices.AddRange([a, b, b + n, a, b + n, a + n]);
        m.RecomputeNormals();
        return m;
    }

    static Mesh Bolt(float r, float pitch, float length, float across, float headH, int seg)
    {
        var m = new Mesh();
        var hex0 = Hex(across, 0, seg);
        Fan(m, hex0, Vector3.Zero, false);
        Band(m, hex0, Hex(across, headH, seg));
        Band(m, Hex(across, headH, seg), ThreadLoop(r, pitch, headH, seg));
        ThreadWall(m, r, pitch, headH, headH + length, seg, false);
        Fan(m, ThreadLoop(r, pitch, headH + length, seg), new(0, 0, headH + length), true);
        return Finish(m);
    }

    /// <summary>Šesťhranná matica s vnútorným závitom s polomerom r (už s vôľou).</summary>
    static Mesh Nut(float r, float pitch, float h, float across, int seg)
    {
        var m = new Mesh();
        Band(m, Hex(across, 0, seg), Hex(across, h, seg));
        ThreadWall(m, r, pitch, 0, h, seg, true);
        Band(m, ThreadLoop(r, pitch, 0, seg), Hex(across, 0, seg));
        Band(m, Hex(across, h, seg), ThreadLoop(r, pitch, h, seg));
        return Finish(m);
    }

    /// <summary>Pružina: drôt s polomerom wire navinutý na polomere R, turns závitov so stúpaním pitch.</summary>
    static Mesh Spring(float R, float wire, float pitch, float turns, int seg)
    {
        int steps = Math.Max(2, (int)MathF.Ceiling(turns * seg)), around = Math.Max(8, seg / 3);
        var rings = new List<Vector3[]>();
        for (int i = 0; i <= steps; i++)
        {
            float t = turns * 2 * MathF.PI * i / steps;
            var c = new Vector3(R * MathF.Cos(t), R * MathF.Sin(t), wire + pitch * t / (2 * MathF.PI));
            var tangent = Vector3.Normalize(new(-R * MathF.Sin(t), R * MathF.Cos(t), pitch / (2 * MathF.PI)));
            var out1 = new Vector3(MathF.Cos(t), MathF.Sin(t), 0);
            var out2 = Vector3.Cross(tangent, out1);
            var ring = new Vector3[around];
            for (int k = 0; k < around; k++)
            {
                float a = 2 * MathF.PI * k / around;
                ring[k] = c + wire * (MathF.Cos(a) * out1 + MathF.Sin(a) * out2);
            }
            rings.Add(ring);
        }
        var m = Loft(rings, false);
        // šikmé konce drôtu siahajú o kúsok nižšie/vyššie; teleso sa položí na podložku
        m.Transform(Matrix4x4.CreateTranslation(0, 0, -m.Bounds().Min.Z));
        return m;
    }

    /// <summary>Rotačné teleso: uzavretý profil (polomer, z) otočený okolo osi Z.</summary>
    static Mesh Lathe(Vector2[] profile, int seg) =>
        Loft(profile.Select(q => Circle(q.X, q.Y, seg)).ToList(), true);

    /// <summary>Kružnica Shapes.Circle so stredom na osi Z vo výške z.</summary>
    internal static Vector3[] Circle(float r, float z, int seg) =>
        Shapes.Circle(0, 0, r, seg, false).Select(p => new Vector3(p, z)).ToArray();

    /// <summary>Šesťuholník s rozmerom across cez plochy, vzorkovaný v tých istých uhloch ako závit (rohy na 0°, 60°, …).</summary>
    static Vector3[] Hex(float across, float z, int seg)
    {
        var ring = new Vector3[seg];
        for (int i = 0; i < seg; i++)
        {
            float a = 2 * MathF.PI * i / seg;
            float off = (a % (MathF.PI / 3)) - MathF.PI / 6;
            float rr = across / 2 / MathF.Cos(off);
            ring[i] = new(rr * MathF.Cos(a), rr * MathF.Sin(a), z);
        }
        return ring;
    }

    /// <summary>Polomer závitu podľa fázy u (0..1) v stúpaní: vrchol P/8, pätka P/4, boky 60°.</summary>
    static float ThreadRadius(float r, float pitch, float u)
    {
        float depth = 0.5413f * pitch, q = 5f / 16;
        u -= MathF.Floor(u);
        if (u < 1f / 8) return r;
        if (u < 7f / 16) return r - depth * (u - 1f / 8) / q;
        if (u < 11f / 16) return r - depth;
        return r - depth + depth * (u - 11f / 16) / q;
    }

    static Vector3 ThreadPoint(float r, float pitch, float z, int i, int seg)
    {
        float a = 2 * MathF.PI * i / seg, rr = ThreadRadius(r, pitch, z / pitch - i / (float)seg);
        return new(rr * MathF.Cos(a), rr * MathF.Sin(a), z);
    }

    static Vector3[] ThreadLoop(float r, float pitch, float z, int seg) =>
        Enumerable.Range(0, seg).Select(i => ThreadPoint(r, pitch, z, i, seg)).ToArray();

    /// <summary>
    /// Plášť závitu medzi z0 a z1 ako skrutkovica: riadok j leží na stálej fáze profilu (4 riadky na stúpanie, na zlomoch profilu),
    /// stĺpec i = uhol; body mimo z0..z1 sa pritlačia na okraj a zvaria (ich okraj je ThreadLoop).
    /// </summary>
    static void ThreadWall(Mesh m, float r, float pitch, float z0, float z1, int seg, bool inward)
    {
        float[] off = [0, 1f / 8, 7f / 16, 11f / 16];
        int j0 = ((int)MathF.Floor(z0 / pitch) - 2) * 4, j1 = ((int)MathF.Ceiling(z1 / pitch) + 1) * 4;
        int rows = j1 - j0 + 5, baseIdx = m.Positions.Count;
        for (int j = 0; j < rows; j++)
            for (int i = 0; i < seg; i++)
            {
                int jj = j + j0;
                float z = (MathF.Floor(jj / 4f) + off[((jj % 4) + 4) % 4] + i / (float)seg) * pitch;
                m.Positions.Add(ThreadPoint(r, pitch, Math.Clamp(z, z0, z1), i, seg));
            }
        // stĺpec seg je stĺpec 0 o jedno stúpanie (4 riadky) vyššie
        int V(int j, int i) => baseIdx + (i == seg ? (j + 4) * seg : j * seg + i);
        for (int j = 0; j < rows - 5; j++)
            for (int i = 0; i < seg; i++)
            {
                int a = V(j, i), b = V(j, i + 1), c = V(j + 1, i + 1), e = V(j + 1, i);
                if (inward) m.Indices.AddRange([a, c, b, a, e, c]);
                else m.Indices.AddRange([a, b, c, a, c, e]);
            }
    }

    /// <summary>Pás medzi dvoma rovnako dlhými uzavretými slučkami.</summary>
    static void Band(Mesh m, Vector3[] lo, Vector3[] hi)
    {
        int a = m.Positions.Count, b = a + lo.Length, n = lo.Length;
        m.Positions.AddRange(lo);
        m.Positions.AddRange(hi);
        for (int k = 0; k < n; k++)
        {
            int k1 = (k + 1) % n;
            m.Indices.AddRange([a + k, a + k1, b + k1, a + k, b + k1, b + k]);
        }
    }

    /// <summary>Vejár zo stredu c na slučku; top = viečko na konci pásu, inak na jeho začiatku.</summary>
    static void Fan(Mesh m, Vector3[] loop, Vector3 c, bool top)
    {
        int ci = m.Positions.Count, n = loop.Length;
        m.Positions.Add(c);
        m.Positions.AddRange(loop);
        for (int k = 0; k < n; k++)
        {
            int a = ci + 1 + k, b = ci + 1 + (k + 1) % n;
            m.Indices.AddRange(top ? [ci, a, b] : [ci, b, a]);
        }
    }

    /// <summary>Pásy medzi za sebou idúcimi slučkami; closed = posledná sa spojí s prvou, inak sa konce zavrú viečkami.</summary>
    internal static Mesh Loft(List<Vector3[]> rings, bool closed)
    {
        var m = new Mesh();
        for (int j = 0; j + 1 < rings.Count; j++) Band(m, rings[j], rings[j + 1]);
        if (closed) Band(m, rings[^1], rings[0]);
        else
        {
            Fan(m, rings[0], rings[0].Aggregate(Vector3.Zero, (s, v) => s + v) / rings[0].Length, false);
            Fan(m, rings[^1], rings[^1].Aggregate(Vector3.Zero, (s, v) => s + v) / rings[^1].Length, true);
        }
        return Finish(m);
    }

    /// <summary>
    /// UV telesa okolo osi Z (valec, guľa, zaoblený kváder), natiahnuté raz cez celý model: bok valcovo
    /// (u = uhol okolo osi, v = výška), rovné viečka (normála ±Z) zhora cez obrys. Vrchol na švíku (uhol ±180°),
    /// na hrane viečka a na osi (pól, špička) sa zdvojí; trojuholníky, ich poradie a normály ostávajú.
    /// </summary>
    static Mesh AxialUv(Mesh w)
    {
        var (lo, hi) = w.Bounds();
        var size = Vector3.Max(hi - lo, new Vector3(1e-6f));
        var m = new Mesh();
        var at = new Dictionary<(int, Vector2), int>();
        for (int t = 0; t + 2 < w.Indices.Count; t += 3)
        {
            var p = new[] { w.Positions[w.Indices[t]], w.Positions[w.Indices[t + 1]], w.Positions[w.Indices[t + 2]] };
            bool cap = MathF.Abs(Vector3.Normalize(Vector3.Cross(p[1] - p[0], p[2] - p[0])).Z) > 0.999f;
            var u = p.Select(q => MathF.Atan2(q.Y, q.X) / (2 * MathF.PI) + 0.5f).ToArray();
            var off = Enumerable.Range(0, 3).Where(k => p[k].X * p[k].X + p[k].Y * p[k].Y > 1e-6f).ToList();
            // trojuholník cez švík: menšie u idú o otáčku ďalej; vrchol na osi berie priemer ostatných
            if (off.Count > 0 && off.Max(k => u[k]) - off.Min(k => u[k]) > 0.5f) foreach (var k in off) if (u[k] < 0.5f) u[k] += 1;
            for (int k = 0; k < 3; k++)
            {
                if (!off.Contains(k) && off.Count > 0) u[k] = off.Average(j => u[j]);
                var q = (p[k] - lo) / size;
                var uv = cap ? new Vector2(q.X, q.Y) : new Vector2(u[k], q.Z);
                int v = w.Indices[t + k];
                if (!at.TryGetValue((v, uv), out int i))
                {
                    at[(v, uv)] = i = m.Positions.Count;
                    m.Positions.Add(p[k]); m.Normals.Add(w.Normals[v]); m.Uvs.Add(uv);
                }
                m.Indices.Add(i);
            }
        }
        return m;
    }

    /// <summary>Zvarí zhodné body (zahodí zdegenerované trojuholníky) a otočí steny von, ak vyšiel záporný objem.</summary>
    static Mesh Finish(Mesh m)
    {
        var w = m.Weld();
        if (w.VolumeAndArea().volume < 0)
        {
            for (int t = 0; t + 2 < w.Indices.Count; t += 3) (w.Indices[t + 1], w.Indices[t + 2]) = (w.Indices[t + 2], w.Indices[t + 1]);
            w.RecomputeNormals();
        }
        return w;
    }

    // ---- triangulácia ----

    static Vector2 Pt(Mesh m, int i) => new(m.Positions[i].X, m.Positions[i].Y);
    static float Cross2(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;

    static float Area(Mesh m, List<int> idx)
    {
        float s = 0;
        for (int i = 0; i < idx.Count; i++) s += Cross2(Pt(m, idx[i]), Pt(m, idx[(i + 1) % idx.Count]));
        return s / 2;
    }

    static bool Inside(Mesh m, List<int> poly, Vector2 p)
    {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            Vector2 a = Pt(m, poly[i]), b = Pt(m, poly[j]);
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }

    static bool Crosses(Vector2 p, Vector2 q, Vector2 a, Vector2 b)
    {
        float d1 = Cross2(q - p, a - p), d2 = Cross2(q - p, b - p), d3 = Cross2(b - a, p - a), d4 = Cross2(b - a, q - a);
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }

    /// <summary>Pripojí dieru k obrysu mostom z jej najpravejšieho bodu k najbližšiemu viditeľnému bodu obrysu.</summary>
    static void Bridge(Mesh m, List<int> ring, List<int> hole, IEnumerable<List<int>> rest)
    {
        int hi = Enumerable.Range(0, hole.Count).MaxBy(k => m.Positions[hole[k]].X);
        var p = Pt(m, hole[hi]);
        var walls = new List<List<int>>(rest) { ring, hole };
        int best = -1;
        foreach (int k in Enumerable.Range(0, ring.Count).OrderBy(k => Vector2.DistanceSquared(Pt(m, ring[k]), p)))
        {
            var q = Pt(m, ring[k]);
            if (!walls.Any(w => Enumerable.Range(0, w.Count).Any(e => Crosses(p, q, Pt(m, w[e]), Pt(m, w[(e + 1) % w.Count]))))) { best = k; break; }
        }
        if (best < 0) best = 0;
        var loop = new List<int>();
        for (int k = 0; k <= hole.Count; k++) loop.Add(hole[(hi + k) % hole.Count]);
        loop.Add(ring[best]);
        ring.InsertRange(best + 1, loop);
    }

    /// <summary>Orezávanie uší na jednoduchom polygóne proti smeru hodín (mosty k dieram sú v ňom dvakrát).</summary>
    static void EarClip(Mesh m, List<int> ring)
    {
        var v = new List<int>(ring);
        float Turn(int k) => Cross2(Pt(m, v[k]) - Pt(m, v[(k + v.Count - 1) % v.Count]), Pt(m, v[(k + 1) % v.Count]) - Pt(m, v[k]));
        bool Ear(int k)
        {
            if (Turn(k) <= 0) return false;
            Vector2 pa = Pt(m, v[(k + v.Count - 1) % v.Count]), pb = Pt(m, v[k]), pc = Pt(m, v[(k + 1) % v.Count]);
            foreach (int x in v)
            {
                var px = Pt(m, x);
                if (px == pa || px == pb || px == pc) continue;
                if (Cross2(pb - pa, px - pa) >= 0 && Cross2(pc - pb, px - pb) >= 0 && Cross2(pa - pc, px - pc) >= 0) return false;
            }
            return true;
        }
        int i = 0;
        while (v.Count > 3)
        {
            int n = v.Count, pick = -1;
            for (int s = 0; s < n && pick < 0; s++) if (Ear((i + s) % n)) pick = (i + s) % n;
            // zdegenerovaný vstup bez ucha: odreže sa najvypuklejší vrchol, aby sa skončilo
            if (pick < 0) pick = Enumerable.Range(0, n).MaxBy(Turn);
            m.Indices.AddRange([v[(pick + n - 1) % n], v[pick], v[(pick + 1) % n]]);
            v.RemoveAt(pick);
            i = pick % v.Count;
        }
        m.Indices.AddRange(v);
    }
}
