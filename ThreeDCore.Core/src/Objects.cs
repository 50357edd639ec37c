using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ThreeDCore.Core;

/// <summary>
///     Svetlo scene graph (Blender/FreeCAD-style). Svetlo su ciste data.
/// </summary>
public sealed class SceneLight
{
    /// <summary>ambient | directional | point | spot</summary>
    public string Kind { get; set; } = "directional";

    public bool Enabled { get; set; } = true;

    /// <summary>"#RRGGBB"</summary>
    public string Color { get; set; } = "#FFFFFF";

    public double Intensity { get; set; } = 1.0;

    // ---- Smer (directional / spot) ----------------------------------
    // Vypocitany z uhlov, nie zapamatany vektor.

    /// <summary>Azimut v rovine X/Y, °: 0 = zo spredu (-Y), 90 = z prava.</summary>
    public double Azimuth { get; set; } = 35;

    /// <summary>Elevacia nad rovinou X/Y, ° (90 = zhora).</summary>
    public double Elevation { get; set; } = 50;

    [JsonIgnore]
    public Vector3 Direction
    {
        get
        {
            double a = Azimuth * Math.PI / 180, e = Elevation * Math.PI / 180;
            // Azimuth and elevation give the vector from the scene towards the light; it is
            // negated so Direction is the way the light travels. Example: Azimuth 0, Elevation 90
            // points straight down (0, 0, -1).
            return -Vector3.Normalize(new Vector3(
                (float)(Math.Cos(e) * Math.Sin(a)),
                (float)-(Math.Cos(e) * Math.Cos(a)),
                (float)Math.Sin(e)));
        }
    }

    // ---- Poloha (point / spot) --------------------------------------
    /// <summary>Poloha v priestore sceny (X vpravo, Y do diela, Z hore).</summary>
    public Vector3 Position { get; set; } = new(0, -150, 150);

    /// <summary>Dosah bodoveho svetla.</summary>
    public double Range { get; set; } = 600;

    /// <summary>Polovicny uhol kuzela reflektora, °.</summary>
    public double SpotAngle { get; set; } = 40;

    // ---- Editacia ---------------------------------------------------
    public string Id { get; set; } = "";
    public string Name { get; set; } = "Svetlo";

    /// <summary>
    /// A shallow copy: Extra is shared between the original and the clone.
    /// </summary>
    public SceneLight Clone() => (SceneLight)MemberwiseClone();

    /// <summary>
    ///     Polia, ktore nepoznam: prezivaju save/load.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>
///     Kluc animacie jedneho uzla v case T.
/// </summary>
public sealed class NodeKey
{
    public string NodeId { get; set; } = "";
    public double T { get; set; }          // sekundy
    public Vector3 Position { get; set; }
    public Vector3 RotationDeg { get; set; }
    public Vector3 Scale { get; set; } = Vector3.One;
}

/// <summary>
///     Kluc kamery v case T; medzi klucmi interpoluje <c>Animator.CameraAt</c>.
/// </summary>
public sealed class CameraKey
{
    public double T { get; set; }
    public double Yaw { get; set; } = -35;
    public double Pitch { get; set; } = 30;
    public double Distance { get; set; } = 300;
    public Vector3 Target { get; set; }
}

public sealed class SceneAnimation
{
    public double Duration { get; set; } = 4.0;     // sekundy
    public int Fps { get; set; } = 30;
    public double Turns { get; set; } = 1.0;        // turntable: zaporne = opacne

    /// <summary>Pocet snimok animacie, aspon 1.</summary>
    [JsonIgnore]
    public int FrameCount => Math.Max(1, (int)Math.Round(Duration * Fps));

    public bool Turntable { get; set; }

    public List<NodeKey> Keys { get; set; } = new();
    public List<CameraKey> CameraKeys { get; set; } = new();

    /// <summary>Sila rozlozenia casti od stredu sceny; 0 = vypnute.</summary>
    public double Explode { get; set; }

    public bool Smooth { get; set; } = true;        // smoothstep medzi klucmi

    [JsonIgnore]
    public bool IsEmpty => !Turntable && Explode <= 0 && Keys.Count == 0
                           && CameraKeys.Count == 0;   // Explode > 0 je plnohodnotna animacia

    /// <summary>Polia, ktore nepoznam — round-trip save.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>
///     Cista matematika: cas -> konstrukcia + lokalne a svetove transformacie.
///     Ziadne GL.
/// </summary>
public static class Animator
{
    static double Ease(double u, bool smooth)
    {
        // Clamping keeps smoothstep inside [0, 1]; outside that range the cubic would overshoot.
        u = Math.Clamp(u, 0, 1);
        // 3u² − 2u³: bez skoku v rychlosti na kluci.
        return smooth ? u * u * (3 - 2 * u) : u;
    }

    /// <summary>Par klucov, medzi ktorymi cas t (zaklad pre kamery aj uzly).</summary>
    static (T a, T b, double u)? Bracket<T>(IReadOnlyList<T> keys,
        Func<T, double> time, double t)
    {
        if (keys.Count == 0) return null;
        // Keys are sorted on every call, so the stored lists may be in any order.
        var ks = keys.OrderBy(time).ToList();
        // Before the first key and after the last, the end key is held with u = 0, so there is no
        // extrapolation.
        if (t <= time(ks[0])) return (ks[0], ks[0], 0);
        for (int i = 0; i + 1 < ks.Count; i++)
            if (t <= time(ks[i + 1]))
            {
                var (a, b) = (time(ks[i]), time(ks[i + 1]));
                // Two keys at the same time would give a zero span; u = 1 then jumps straight to
                // the later key instead of dividing by zero.
                return (ks[i], ks[i + 1], b > a ? (t - a) / (b - a) : 1);
            }
        return (ks[^1], ks[^1], 0);
    }

    /// <summary>Interpolacia medzi klucmi jedneho uzla.</summary>
    public static (Vector3 pos, Vector3 rotDeg, Vector3 scale) NodeAt(
        SceneAnimation a, Node n, double t)
    {
        // Only this node's keys count; a node with no keys keeps its own edited transform.
        var b = Bracket(a.Keys.Where(k => k.NodeId == n.Id).ToList(),
            k => k.T, t);
        if (!b.HasValue) return (n.Position, n.RotationDeg, n.Scale);
        var (lo, hi, u0) = b.Value;
        float u = (float)Ease(u0, a.Smooth);
        // Rotation is lerped per Euler component in degrees, so going from 350 to 10 sweeps back
        // through 180 rather than taking the short way.
        return (Vector3.Lerp(lo.Position, hi.Position, u),
                Vector3.Lerp(lo.RotationDeg, hi.RotationDeg, u),
                Vector3.Lerp(lo.Scale, hi.Scale, u));
    }

    /// <summary>Kamerovy kluc v case t; null = ziadne klucky (pouzije sa rucna kamera).</summary>
    public static CameraKey? CameraAt(SceneAnimation a, double t)
    {
        // Yaw is also lerped as a plain number, with no wrap at 360.
        var b = Bracket(a.CameraKeys, k => k.T, t);
        if (!b.HasValue) return null;
        var (lo, hi, u0) = b.Value;
        double u = Ease(u0, a.Smooth);
        return new CameraKey
        {
            T = t,
            Yaw = lo.Yaw + (hi.Yaw - lo.Yaw) * u,
            Pitch = lo.Pitch + (hi.Pitch - lo.Pitch) * u,
            Distance = lo.Distance + (hi.Distance - lo.Distance) * u,
            Target = Vector3.Lerp(lo.Target, hi.Target, (float)u)
        };
    }

    /// <summary>Faza rozlozenia v case t: tam a spat za jednu dlzku animacie,
    /// vynasobena silou Explode.</summary>
    public static double ExplodePhase(SceneAnimation a, double t)
    {
        // A zero Duration would divide by zero below, so explode is off there as well as when
        // Explode <= 0.
        if (a.Explode <= 0 || a.Duration <= 0)
            return 0;

        // Phase rises 0 to 1 over the first half of Duration and falls back over the second.
        // Example: Duration 4, t = 1 gives u = 0.25 and phase 0.5. A negative t gives a negative
        // remainder; Ease then clamps it to 0.
        double u = (t % a.Duration) / a.Duration;
        double phase = u < 0.5 ? u * 2 : (1 - u) * 2;
        return Ease(phase, true) * a.Explode;
    }

    /// <summary>
    ///     Svetovy stav scenegrafu v case t. Nepresuva vertexy: vracia matice,
    ///     ktore aplikuje renderer.
    /// </summary>
    public static Dictionary<string, Matrix4x4> WorldAt(
        Scene s, double t, Func<Node, (Vector3 lo, Vector3 hi)?> bounds)
    {
        var a = s.Animation ?? new();
        // Lokalne transformacie.
        var local = new Dictionary<string, Matrix4x4>();
        foreach (var n in s.Nodes)
        {
            var (p, r, sc) = NodeAt(a, n, t);
            const float deg = MathF.PI / 180;
            // Scale, then rotation X, Y, Z, then translation; changing this order changes the pose
            // of every rotated or scaled node.
            local[n.Id] =
                Matrix4x4.CreateScale(sc)
                * Matrix4x4.CreateRotationX(r.X * deg)
                * Matrix4x4.CreateRotationY(r.Y * deg)
                * Matrix4x4.CreateRotationZ(r.Z * deg)
                * Matrix4x4.CreateTranslation(p);
        }

        // Svetove: local × koren…

        var world = s.Nodes.ToDictionary(n => n.Id, n =>
        {
            var m = local[n.Id];
            var p = n.ParentId != null ? s.Find(n.ParentId) : null;
            int guard = 0;
            // The guard caps the parent walk at 64 steps, so a cycle in ParentId cannot loop
            // forever.
            while (p != null && guard++ < 64)
            {
                // Row-vector convention: local comes first, then each ancestor, walking up to the
                // root.
                m = m * local[p.Id];
                p = p.ParentId != null ? s.Find(p.ParentId) : null;
            }
            return m;
        });

        // …potom explode: okolo SPOLOCNEHO strediska
        var roots = s.Nodes.Where(n => n.ParentId == null
                                  || s.Find(n.ParentId) == null).ToList();
        var stage = roots
            .Select(root => bounds(root))
            .Where(box => box is not null)
            .Select(box => box!.Value)
            .ToList();
        // The centre is the middle of the union of all root boxes. With no boxes it falls back to
        // the origin.
        var center = stage.Count == 0
            ? Vector3.Zero
            : (stage.Aggregate(
                  new Vector3(float.MaxValue), (m, b) => Vector3.Min(m, b.lo))
               + stage.Aggregate(
                  new Vector3(float.MinValue), (m, b) => Vector3.Max(m, b.hi))) / 2;
        double phase = ExplodePhase(a, t);

        // Explode shifts only when there are at least two roots; a single root would just slide
        // away from its own centre and nothing would separate.
        if (phase > 0 && roots.Count > 1)
        {
            foreach (var root in roots)
            {
                var box = bounds(root);
                if (box is null) continue;

                // Smerom od stredu sceny, aspon o 0.4 uhlopriecky boxu
                var c = (box.Value.lo + box.Value.hi) / 2 - center;
                // Z-up scene: the push is never downward, so no part is moved below the floor.
                c.Z = Math.Max(0, c.Z);   // Z-up: nie pod podlahu
                float reach = (box.Value.hi - box.Value.lo).Length();
                float len = c.Length();
                // Parts whose centre lies within 0.5 of the scene centre have no usable direction,
                // so they stay put instead of normalising a near-zero vector.
                var shift = len > 0.5f
                    ? Matrix4x4.CreateTranslation(
                        Vector3.Normalize(c) * MathF.Max(len, reach * 0.4f) * (float)phase)
                    : Matrix4x4.Identity;

                // The shift multiplies world matrices on the right, so it moves the whole subtree
                // in world space after the parent chain is applied.
                foreach (var id in SubtreeIds(s, root.Id))
                    world[id] *= shift;
            }
        }

        // Turntable POSLEDNY: rozlozena scena sa otaca ako celok okolo stredu
        if (a.Turntable && a.Duration > 0)
        {
            // The angle grows linearly with t and is not wrapped. Example: Turns = 1, Duration =
            // 4, t = 2 gives π, half a turn; a negative Turns spins the other way.
            float ang = (float)(Math.PI * 2 * a.Turns * (t / a.Duration));
            var spin = Matrix4x4.CreateTranslation(-center.X, -center.Y, 0)
                       * Matrix4x4.CreateRotationZ(ang)
                       * Matrix4x4.CreateTranslation(center.X, center.Y, 0);
            foreach (var k in world.Keys.ToList()) world[k] *= spin;
        }

        return world;
    }

    // Id uzla a vsetkych jeho potomkov.
    static IEnumerable<string> SubtreeIds(Scene s, string id)
    {
        yield return id;
        foreach (var c in s.Nodes.Where(x => x.ParentId == id))
            foreach (var g in SubtreeIds(s, c.Id)) yield return g;
    }

    // -------------------------------------------------------------
    // Tvorba klucov.

    /// <summary>Definuje kluc pre aktualnu pozu uzla v case t.</summary>
    public static void SetKey(SceneAnimation a, Node n, double t)
    {
        // A key within 1 ms of t replaces the old one, so repeated keying at the same moment keeps
        // one key per node.
        a.Keys.RemoveAll(k => k.NodeId == n.Id && Math.Abs(k.T - t) < 0.001);
        // T is rounded to 3 decimals, in step with the 0.001 match tolerance above.
        a.Keys.Add(new NodeKey { NodeId = n.Id, T = Math.Round(t, 3),
            Position = n.Position, RotationDeg = n.RotationDeg, Scale = n.Scale });
    }

    /// <summary>Definuje kamerový kľúč v case t.</summary>
    public static void SetCameraKey(
        SceneAnimation a, double t, double yaw, double pitch,
        double dist, Vector3 target)
    {
        // Same 1 ms replace rule as node keys, since camera keys have no node id.
        a.CameraKeys.RemoveAll(k => Math.Abs(k.T - t) < 0.001);
        a.CameraKeys.Add(new CameraKey
        {
            T = Math.Round(t, 3),
            Yaw = yaw,
            Pitch = pitch,
            Distance = dist,
            Target = target
        });
    }

    /// <summary>Predvolené svetlá: okolie, hlavné a doplnkové.</summary>
    public static List<SceneLight> DefaultLights() =>
    [
        new() { Id = "amb",  Name = "Okolie",   Kind = "ambient",     Color = "#5A5A64", Intensity = 1.0 },
        new() { Id = "key",  Name = "Hlavne",   Kind = "directional", Color = "#C8C8CD", Intensity = 1.0, Azimuth = 35,  Elevation = 50 },
        new() { Id = "fill", Name = "Doplnkove", Kind = "directional", Color = "#5A5F6E", Intensity = 1.0, Azimuth = 240, Elevation = 25 },
    ];

    /// <summary>Predvoľby svetiel (Slnko / Západ / Neón / Reflektor).</summary>
    public static List<SceneLight> LightPreset(string id) => id switch
    {
        "sun" =>
        [
            new() { Id = Editing.NewId(), Name = "Obloha",  Kind = "ambient",     Color = "#6E7C96", Intensity = 1.0 },
            new() { Id = Editing.NewId(), Name = "Slnko",   Kind = "directional", Color = "#FFF1D6", Intensity = 1.1, Azimuth = 60,  Elevation = 55 },
        ],
        "evening" =>
        [
            new() { Id = Editing.NewId(), Name = "Sumrak",  Kind = "ambient",     Color = "#3A2E48", Intensity = 1.0 },
            new() { Id = Editing.NewId(), Name = "Zapadajuce slnko", Kind = "directional", Color = "#FF9A4D", Intensity = 1.2, Azimuth = 280, Elevation = 12 },
        ],
        "neon" =>
        [
            new() { Id = Editing.NewId(), Name = "Tma",    Kind = "ambient", Color = "#1A1A24", Intensity = 1.0 },
            new() { Id = Editing.NewId(), Name = "Ruzova", Kind = "point",   Color = "#FF3DB5", Intensity = 1.4, Position = new(-120, -80, 90),  Range = 500 },
            new() { Id = Editing.NewId(), Name = "Tyrkysova", Kind = "point", Color = "#2EE6FF", Intensity = 1.4, Position = new(120, -60, 60), Range = 500 },
        ],
        "spot" =>
        [
            new() { Id = Editing.NewId(), Name = "Slabe okolie", Kind = "ambient", Color = "#26262E", Intensity = 1.0 },
            new() { Id = Editing.NewId(), Name = "Reflektor", Kind = "spot", Color = "#FFFFFF", Intensity = 1.5,
                    Position = new(0, -160, 220), Azimuth = 0, Elevation = 55, Range = 900, SpotAngle = 35 },
        ],
        // default aj pre neznamy preset: kopie predvolenych svetiel s novymi Id
        _ => DefaultLights().Select(l => { var c = l.Clone(); c.Id = Editing.NewId(); return c; }).ToList(),
    };
}
