/*
 * Implements union, difference and intersection of triangle meshes with BSP trees, plus a plane
 * cut built from intersections with two large oriented boxes. Each public operation goes through
 * Run, which moves the work to a thread with a large stack. RunCore turns both meshes into Poly
 * lists, builds one tree per mesh, and clips the trees against each other in an order that depends
 * on the operation. FromPolygons then fan-triangulates the surviving polygons, welds their
 * vertices, repairs T-junctions and recomputes normals.
 */
using System.Numerics;

namespace ThreeDCore.Core;

/// <summary>
/// CSG nad trojuholnikovymi meshami cez BSP stromy. Povrch sa rozreze
/// pozdĺž rovin druheho tela a zachovaju sa iba casti, ktore operacia
/// potrebuje. Vysledok sa zvari od 0.1 um a opravia sa T-spoje.
/// </summary>
public static class Csg
{
    /// <summary>
    /// Distance tolerance used by Split: a vertex whose signed distance to a plane is within ±Eps
    /// counts as lying on the plane.
    /// </summary>
    private const float Eps = 1e-5f;

    // hlboka rekurzia BSP by na vacsich telesach pretiekla default 1 MB
    // stack bezneho vlakna, preto sa operacia spusta na vlakne s vacsim stackom
    [ThreadStatic] private static bool _bigStack;

    public static Mesh Union(Mesh a, Mesh b) => Run(a, b, "union");
    public static Mesh Subtract(Mesh a, Mesh b) => Run(a, b, "subtract");
    public static Mesh Intersect(Mesh a, Mesh b) => Run(a, b, "intersect");

    /// <summary>Rozreze mesh rovinou na dve casti: za rovinou a pred
    /// rovinou (v smere normaly).</summary>
    public static (Mesh a, Mesh b) Cut(Mesh m, Vector3 point, Vector3 normal)
    {
        var n = Vector3.Normalize(normal);
        var (bmin, bmax) = m.Bounds();
        // The box edge is twice the mesh's bounding diagonal plus 10, and at least 12, so it
        // reaches past the whole mesh. For example, a diagonal of 20 gives 20 * 2 + 10 = 50.
        float size = MathF.Max(1f, (bmax - bmin).Length()) * 2f + 10f;
        // polpriestor ako velky box otoceny podla normaly na zvolenu
        // stranu roviny; prenik s nim da prislusnu cast
        Mesh HalfSpace(bool front)
        {
            var box = Primitives.Box(size, size, size);
            var ntarget = front ? n : -n;
            // The rotation turns the box's +Z direction toward the wanted side of the plane. With
            // System.Numerics row vectors, the product rotates first and then translates to point.
            var m = RotationTo(Vector3.UnitZ, ntarget);
            var t = box.Clone();
            t.Transform(m * Matrix4x4.CreateTranslation(point));
            return t;
        }
        // The first item is the part on the -normal side and the second the part on the +normal
        // side. Each is a separate Intersect call, so each runs on its own thread.
        return (Intersect(m, HalfSpace(false)), Intersect(m, HalfSpace(true)));
    }

    public static Matrix4x4 RotationTo(Vector3 from, Vector3 to)
    {
        from = Vector3.Normalize(from);
        to = Vector3.Normalize(to);
        float dot = Vector3.Dot(from, to);
        // Nearly parallel vectors need no rotation. Nearly opposite ones cannot use their cross
        // product, which is almost zero, so they take a half turn about an axis perpendicular to
        // from.
        if (dot > 0.9999f) return Matrix4x4.Identity;
        if (dot < -0.9999f)
        {
            // Crossing with X, or with Y when from is almost along X, keeps the cross product from
            // vanishing.
            var axis2 = Math.Abs(from.X) < 0.9f ? Vector3.UnitX : Vector3.UnitY;
            var ax = Vector3.Normalize(Vector3.Cross(from, axis2));
            return Matrix4x4.CreateFromAxisAngle(ax, MathF.PI);
        }
        var axis = Vector3.Normalize(Vector3.Cross(from, to));
        float angle = MathF.Acos(Math.Clamp(dot, -1f, 1f));
        return Matrix4x4.CreateFromAxisAngle(axis, angle);
    }

    private static Mesh Run(Mesh a, Mesh b, string op)
    {
        // A call made from inside a CSG thread runs inline instead of starting another thread.
        if (_bigStack) return RunCore(a, b, op);
        Mesh? res = null;
        Exception? err = null;
        var t = new Thread(() =>
        {
            _bigStack = true;
            try { res = RunCore(a, b, op); }
            catch (Exception e) { err = e; }
        }, 256 * 1024 * 1024);
        // The caller blocks until the worker finishes. An exception from the worker is rethrown
        // here, wrapped, with the original kept as the inner exception.
        t.Start(); t.Join();
        if (err != null) throw new InvalidOperationException("CSG: " + err.Message, err);
        return res!;
    }

    /// <summary>
    /// A convex planar polygon with its plane: unit normal N and offset W, so that points p on the
    /// plane satisfy dot(N, p) = W.
    /// </summary>
    private sealed class Poly
    {
        public List<Vector3> V;
        public Vector3 N;
        public float W;

        public Poly(List<Vector3> v)
        {
            V = v; N = Normal(v); W = Vector3.Dot(N, v[0]);
        }

        public Poly(List<Vector3> v, Vector3 n, float w)
        {
            V = v; N = n; W = w;
        }

        public Poly Flipped()
        {
            var rev = new List<Vector3>(V);
            rev.Reverse();
            // Reversing the winding and negating N and W turns the polygon to face the other way.
            return new Poly(rev, -N, -W);
        }

        private static Vector3 Normal(List<Vector3> v)
        {
            // najdlhsi vektorovy sucin je najspolahlivejsi - pri takmer
            // kolinearnych vrcholoch je kratky a nepresny
            var best = Vector3.UnitZ;
            float bestLen = 0f;
            for (int i = 1; i + 1 < v.Count; i++)
            {
                var c = Vector3.Cross(v[i] - v[0], v[i + 1] - v[0]);
                float l = c.LengthSquared();
                if (l > bestLen) { bestLen = l; best = c; }
            }
            // If every fan triangle from v[0] has zero area, the normal falls back to +Z.
            return bestLen > 0f ? Vector3.Normalize(best) : Vector3.UnitZ;
        }
    }

    /// <summary>
    /// A BSP node holds the polygons that lie in its plane. Its front and back subtrees hold what
    /// lies on either side of that plane.
    /// </summary>
    private sealed class BspNode
    {
        private List<Poly> _polys = new();
        private Vector3 _n;
        private float _w;
        private bool _hasPlane;
        private BspNode? _front, _back;

        public BspNode() { }
        public BspNode(List<Poly> polys) => Build(polys);

        public void Invert()
        {
            for (int i = 0; i < _polys.Count; i++) _polys[i] = _polys[i].Flipped();
            _n = -_n; _w = -_w;
            _front?.Invert();
            _back?.Invert();
            (_front, _back) = (_back, _front);
        }

        private List<Poly> ClipPolygons(List<Poly> polys)
        {
            // A node without a plane, which happens when the tree was built from an empty list,
            // removes nothing.
            if (!_hasPlane) return new List<Poly>(polys);
            var front = new List<Poly>();
            var back = new List<Poly>();
            foreach (var p in polys)
                Split(_n, _w, p, front, back, front, back);
            if (_front != null) front = _front.ClipPolygons(front);
            if (_back != null) back = _back.ClipPolygons(back);
            else back = new List<Poly>();
            front.AddRange(back);
            return front;
        }

        /// <summary>
        /// Removes from this tree every polygon part that lies inside the solid described by other.
        /// </summary>
        public void ClipTo(BspNode other)
        {
            _polys = other.ClipPolygons(_polys);
            _front?.ClipTo(other);
            _back?.ClipTo(other);
        }

        public List<Poly> AllPolygons()
        {
            var l = new List<Poly>(_polys);
            if (_front != null) l.AddRange(_front.AllPolygons());
            if (_back != null) l.AddRange(_back.AllPolygons());
            return l;
        }

        /// <summary>
        /// Can be called again on a tree that is already built, as RunCore does to merge the other
        /// tree's polygons. New polygons coplanar with this node stay here, and the rest go down
        /// into the subtrees.
        /// </summary>
        public void Build(List<Poly> polys)
        {
            if (polys.Count == 0) return;
            int start = 0;
            if (!_hasPlane)
            {
                _n = polys[0].N; _w = polys[0].W;
                _hasPlane = true;
                _polys.Add(polys[0]);
                start = 1;
            }
            var front = new List<Poly>();
            var back = new List<Poly>();
            for (int i = start; i < polys.Count; i++)
                Split(_n, _w, polys[i], _polys, _polys, front, back);
            if (front.Count > 0) { _front ??= new BspNode(); _front.Build(front); }
            if (back.Count > 0) { _back ??= new BspNode(); _back.Build(back); }
        }
    }

    private static void Split(Vector3 n, float w, Poly p,
        List<Poly> coFront, List<Poly> coBack,
        List<Poly> front, List<Poly> back)
    {
        // klasifikacia vrcholov voci rovine: 0 = na rovine, 1 = pred, 2 = za
        int type = 0;
        var types = new int[p.V.Count];
        for (int i = 0; i < p.V.Count; i++)
        {
            float t = Vector3.Dot(n, p.V[i]) - w;
            int ti = t < -Eps ? 2 : (t > Eps ? 1 : 0);
            type |= ti;
            types[i] = ti;
        }
        switch (type)
        {
            case 0:
                (Vector3.Dot(n, p.N) > 0 ? coFront : coBack).Add(p);
                return;
            case 1:
                front.Add(p); return;
            case 2:
                back.Add(p); return;
        }
        var f = new List<Vector3>();
        var b = new List<Vector3>();
        for (int i = 0; i < p.V.Count; i++)
        {
            int j = (i + 1) % p.V.Count;
            int ti = types[i], tj = types[j];
            var vi = p.V[i];
            var vj = p.V[j];
            if (ti != 2) f.Add(vi);
            if (ti != 1) b.Add(vi);
            // Only an edge running from front to back, or back to front, gets a split point. An
            // edge touching the plane already passes its on-plane vertex to both sides. Example:
            // plane z = 0 and a triangle with z values 1, -1, 1. The front part gets v0, the
            // midpoint of v0v1, the midpoint of v1v2, and v2. The back part gets the midpoint of
            // v0v1, v1, and the midpoint of v1v2.
            if ((ti | tj) == 3)
            {
                float t = (w - Vector3.Dot(n, vi)) / Vector3.Dot(n, vj - vi);
                var v = Vector3.Lerp(vi, vj, t);
                f.Add(v);
                b.Add(v);
            }
        }
        // casti s menej nez 3 vrcholmi su zdegenerovane a zahodia sa
        if (f.Count >= 3) front.Add(new Poly(f, p.N, p.W));
        if (b.Count >= 3) back.Add(new Poly(b, p.N, p.W));
    }

    private static Mesh RunCore(Mesh a, Mesh b, string op)
    {
        var aNode = new BspNode(ToPolygons(a));
        var bNode = new BspNode(ToPolygons(b));
        // Any op string other than "union" or "subtract" runs the intersection sequence. The
        // Invert, ClipTo, Invert steps on bNode remove its polygons that are coplanar with a's
        // faces, so shared faces do not appear twice.
        switch (op)
        {
            case "union":
                aNode.ClipTo(bNode);
                bNode.ClipTo(aNode);
                bNode.Invert();
                bNode.ClipTo(aNode);
                bNode.Invert();
                aNode.Build(bNode.AllPolygons());
                break;
            case "subtract":
                aNode.Invert();
                aNode.ClipTo(bNode);
                bNode.ClipTo(aNode);
                bNode.Invert();
                bNode.ClipTo(aNode);
                bNode.Invert();
                aNode.Build(bNode.AllPolygons());
                aNode.Invert();
                break;
            default:
                aNode.Invert();
                bNode.ClipTo(aNode);
                bNode.Invert();
                aNode.ClipTo(bNode);
                bNode.ClipTo(aNode);
                aNode.Build(bNode.AllPolygons());
                aNode.Invert();
                break;
        }
        return FromPolygons(aNode.AllPolygons());
    }

    private static List<Poly> ToPolygons(Mesh m)
    {
        var list = new List<Poly>(m.TriangleCount);
        // A trailing set of fewer than three indices is ignored.
        for (int i = 0; i + 2 < m.Indices.Count; i += 3)
        {
            var a = m.Positions[m.Indices[i]];
            var b = m.Positions[m.Indices[i + 1]];
            var c = m.Positions[m.Indices[i + 2]];
            // degenerovane trojuholniky nepatria do BSP
            if (Vector3.Cross(b - a, c - a).LengthSquared() < 1e-14f) continue;
            list.Add(new Poly(new List<Vector3> { a, b, c }));
        }
        return list;
    }

    private static Mesh FromPolygons(List<Poly> polys)
    {
        var m = new Mesh();
        foreach (var p in polys)
        {
            if (p.V.Count < 3) continue;
            int baseIdx = m.Positions.Count;
            foreach (var v in p.V) m.Positions.Add(v);
            // fanova triangulacia polygonu
            for (int i = 1; i + 1 < p.V.Count; i++)
            { m.Indices.Add(baseIdx); m.Indices.Add(baseIdx + i); m.Indices.Add(baseIdx + i + 1); }
        }
        // zvaranie od 0.1 um a oprava T-spojov, ktore vznikaju pri rezani
        var weld = m.Weld(0.0001f);
        var fixedMesh = weld.FixTJunctions(0.001f);
        fixedMesh.RecomputeNormals();
        return fixedMesh;
    }
}
