/*
 * Shows a session's scene in a WPF 3D view and turns mouse input into camera moves, picks, drags,
 * paint strokes, sculpt strokes and face picks. Nothing is drawn until Bind supplies a Session;
 * Bind then builds the bed and calls Rebuild. Rebuild builds the lights and one visual per visible
 * node, then redraws the selection box, highlight and HUD. Visuals are kept in a two-way map with
 * node ids so picking and transform updates reach the right node. Frozen WPF geometry is cached by
 * mesh-derived keys until InvalidateMesh drops it. Results leave the class only through its
 * events; this class does not change nodes itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using ThreeDCore.Core;
using Material = System.Windows.Media.Media3D.Material;

namespace ThreeDCore.App;

/// <summary>
/// 3D viewport: renders the scene, orbit camera (LMB orbit, RMB/MMB pan, wheel zoom), object
/// picking (LMB → node) and dragging of the selected object (constrained to its
/// own height).
/// </summary>
public sealed class Viewport : Grid
{
    readonly Viewport3D _vp;
    readonly PerspectiveCamera _cam;
    /// <summary>
    /// Each layer has its own root so it can be cleared and refilled on its own. For example,
    /// moving the selection box never touches scene geometry. The gizmo root is added to the
    /// viewport only by Bind.
    /// </summary>
    readonly ModelVisual3D _sceneRoot, _bedRoot, _selRoot, _hlRoot, _lightsRoot, _gizmoRoot;

    /// <summary>
    /// The last highlight request is kept here so Rebuild and UpdateTransforms can apply it again
    /// after the scene is rebuilt or moved.
    /// </summary>
    string? _hlNode;
    IReadOnlyList<int>? _hlTris;
    /// <summary>
    /// Keys are the mesh id for plain geometry, the id plus "#uv" and the tile size for box-UV
    /// geometry, and the id plus paint state, count and hash for painted subsets. InvalidateMesh
    /// matches all of these by prefix.
    /// </summary>
    readonly Dictionary<string, MeshGeometry3D> _meshCache = new();
    /// <summary>
    /// Filled together by Rebuild. _visualNode turns a hit-tested visual into a node id for Pick,
    /// and _nodeVisual lets UpdateTransforms and ApplyAnimation find a node's visual by id.
    /// </summary>
    readonly Dictionary<ModelVisual3D, string> _visualNode = new();
    readonly Dictionary<string, ModelVisual3D> _nodeVisual = new();
    readonly TextBlock _hud;

    Session? _s;
    Point3D _target;
    /// <summary>
    /// Yaw and pitch are in degrees and distance is in scene units from _target. UpdateCamera turns
    /// these into a camera position and look direction.
    /// </summary>
    double _yaw = -30, _pitch = 30, _dist = 400;
    Point _last;
    /// <summary>
    /// These mode flags are set by OnDown and read by OnMove. OnUp clears all of them, and OnLeave
    /// clears orbit and pan when no drag is running.
    /// </summary>
    bool _orbit, _pan, _drag;
    string? _dragId;
    Vector3D _dragOffset;
    /// <summary>
    /// Height of the horizontal plane the dragged object slides on. It is the bottom of the
    /// object's bounds when the drag starts.
    /// </summary>
    double _dragZ;
    /// <summary>
    /// Stays false until the pointer moves more than half a pixel. OnUp reports a finished move
    /// only when it is true, so a plain click does not raise a move.
    /// </summary>
    bool _dragMoved;
    public const int PaintSupportEnforce = 100, PaintSupportBlock = 101, PaintSupportClear = 102;
    /// <summary>
    /// True only while RenderFrame runs. MaterialFor and RenderMaterial check it to leave the
    /// selection glow out of exported frames.
    /// </summary>
    bool _exporting;
    /// <summary>
    /// World bounds of each node, shared by ApplyAnimation and RenderFrame. They are computed on
    /// first use and cleared by EndAnimation or ResetAnimationCache.
    /// </summary>
    Dictionary<string, (Vector3 mn, Vector3 mx)?>? _animBounds;
    Vector3 _camSaveTarget;
    /// <summary>
    /// NaN means no camera is saved. ApplyAnimation saves the user's camera the first time an
    /// animation key moves it, and EndAnimation restores it and sets the value back to NaN.
    /// </summary>
    double _camSaveYaw = double.NaN, _camSavePitch, _camSaveDist;
    /// <summary>
    /// Set while a paint or sculpt stroke holds the mouse. _paintNode is the node the stroke last
    /// hit, and OnUp names it in the stroke's final event.
    /// </summary>
    bool _painting;
    string? _paintNode;

    public bool MaterialView { get; set; }
    public bool ShowLights { get; set; }
    public double CameraYaw => _yaw;
    public double CameraPitch => _pitch;
    public double CameraDistance => _dist;
    /// <summary>
    /// Converts the double-precision target to a float vector so callers can store it next to other
    /// System.Numerics data.
    /// </summary>
    public Vector3 CameraTarget => new((float)_target.X, (float)_target.Y, (float)_target.Z);

    /// <summary>Called when the user picks an object (null = empty background).</summary>
    public event Action<string?>? Picked;
    /// <summary>Notice object movement: (id, new position, dragging ended).</summary>
    public event Action<string, System.Numerics.Vector3, bool>? Moved;
    /// <summary>Notice painting: node id, painted triangles, dragging ended.</summary>
    public event Action<string, IReadOnlyList<int>, bool>? Painted;
    public bool ShowGrid { get; set; }
    public bool PaintMode { get; set; }
    public int PaintExtruder { get; set; }
    public double PaintRadius { get; set; }

    /// <summary>Called before a paint stroke: ensure a fine-enough mesh; true = changed.</summary>
    public Func<string, double, bool>? EnsureFineMesh { get; set; }
    public bool SculptMode { get; set; }
    public double SculptRadius { get; set; }
    public double SculptAmount { get; set; }
    /// <summary>Sculpt at a point: node id, hit point (local), surface normal (local), drag end.</summary>
    public event Action<string, System.Numerics.Vector3, System.Numerics.Vector3, bool>? Sculpted;
    public bool FaceMode { get; set; }
    /// <summary>Notice a face pick: node id, triangle (source index).</summary>
    public event Action<string, int>? FacePicked;

    public Viewport()
    {
        // The background makes empty space hit-testable, so orbit and pan start anywhere.
        Background = new SolidColorBrush(Color.FromRgb(0x14, 0x17, 0x1e));
        ClipToBounds = true;
        Focusable = true;
        // Z is up, so the bed lies in the XY plane at z = 0 and pitch measures height above it.
        _cam = new PerspectiveCamera { FieldOfView = 45, UpDirection = new Vector3D(0, 0, 1) };
        _vp = new Viewport3D { Camera = _cam };
        _lightsRoot = new(); _bedRoot = new(); _sceneRoot = new(); _selRoot = new(); _hlRoot = new(); _gizmoRoot = new();
        // Lights, bed, scene, selection, then highlight. The gizmo root is added later, by Bind.
        foreach (var v in new[] { _lightsRoot, _bedRoot, _sceneRoot, _selRoot, _hlRoot }) _vp.Children.Add(v);
        // The HUD is not hit-testable, so clicks over its text still reach the viewport handlers.
        _hud = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(0x8a, 0x93, 0xa6)), FontSize = 11, Margin = new Thickness(10, 0, 0, 8),
            VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left, IsHitTestVisible = false };
        Children.Add(_vp);
        Children.Add(_hud);
        MouseDown += OnDown; MouseMove += OnMove; MouseUp += OnUp; MouseWheel += OnWheel; MouseLeave += OnLeave;
        // Brush and sculpt start inside their toolbar slider ranges (0-15, 1-30, 0.05-2 mm).
        PaintRadius = 2; SculptRadius = 8; SculptAmount = 0.5;
        // ShowGrid only takes effect when BuildBed runs, which happens in Bind.
        ShowGrid = App.Settings.ShowGrid;
        // Places the camera from the field defaults: yaw -30, pitch 30, distance 400 around the
        // origin.
        UpdateCamera();
    }

    /// <summary>Triangle highlight (support etc.). nodeId = object, tris = triangle indices.</summary>
    public void SetHighlight(string? nodeId, IReadOnlyList<int>? tris)
    {
        // The request is stored before the checks below, so a highlight that cannot be drawn yet
        // is drawn by the next Rebuild once the node and mesh exist.
        _hlNode = nodeId;
        _hlTris = tris;
        _hlRoot.Children.Clear();
        if (_s is null || nodeId is null || tris is null || tris.Count == 0) return;
        var n = _s.Scene.Find(nodeId);
        var mesh = n is null ? null : _s.MeshOf(n);
        if (n is null || mesh is null) return;
        // The overlay is built in mesh-local coordinates and lifted 0.08 units along each face
        // normal, so it sits in front of the surface rather than on it.
        var g = Overlay(mesh, tris, 0.08f);
        var mat = new MaterialGroup();
        mat.Children.Add(new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(120, 91, 168, 255))));
        mat.Children.Add(new EmissiveMaterial(new SolidColorBrush(Color.FromArgb(150, 47, 123, 255))));
        // Gets the node's world matrix because the overlay vertices are local. UpdateTransforms
        // later replaces this transform as the object moves.
        _hlRoot.Children.Add(new ModelVisual3D { Content = new GeometryModel3D(g, mat) { BackMaterial = mat }, Transform = new MatrixTransform3D(ToWpf(Editing.WorldMatrix(_s.Scene, n))) });
    }

    /// <summary>A mesh copy with only the selected triangles, pushed slightly (pre-offset).</summary>
    static MeshGeometry3D Overlay(Mesh mesh, IEnumerable<int> tris, float offset)
    {
        var g = new MeshGeometry3D();
        var pos = new Point3DCollection();
        var idx = new Int32Collection();
        foreach (var t in tris)
        {
            // Indices outside the mesh are skipped without error, so a stale list from before a
            // remesh draws only the triangles that still exist.
            if (t < 0 || t >= mesh.TriangleCount) continue;
            var a = mesh.Positions[mesh.Indices[t * 3]];
            var b = mesh.Positions[mesh.Indices[t * 3 + 1]];
            var c = mesh.Positions[mesh.Indices[t * 3 + 2]];
            var n = System.Numerics.Vector3.Cross(b - a, c - a);
            // A zero-area triangle has no usable normal. It is copied without an offset instead of
            // being divided by zero.
            n = n.LengthSquared() > 0 ? System.Numerics.Vector3.Normalize(n) * offset : System.Numerics.Vector3.Zero;
            // Each triangle gets three new vertices of its own, not shared ones, so the offset of
            // one face never moves a neighbour.
            int i0 = pos.Count;
            foreach (var v in new[] { a + n, b + n, c + n }) pos.Add(new Point3D(v.X, v.Y, v.Z));
            idx.Add(i0); idx.Add(i0 + 1); idx.Add(i0 + 2);
        }
        g.Positions = pos;
        g.TriangleIndices = idx;
        // Freezing makes the geometry read-only, which is required before it can be cached and
        // reused by several models.
        g.Freeze();
        return g;
    }

    public void InvalidateMesh(string meshId)
    {
        // ToList takes a snapshot first, because removing keys while enumerating the dictionary
        // throws. Example: "m1" removes "m1", "m1#uv20" and "m1#2#…" but not "m10".
        foreach (var k in _meshCache.Keys.Where(k => k == meshId || k.StartsWith(meshId + "#")).ToList()) _meshCache.Remove(k);
    }

    /// <summary>Scene change structure - rebuild the view.</summary>
    public void Bind(Session s)
    {
        _s = s;
        // The Contains check stops repeated Bind calls from adding the gizmo root a second time.
        if (!_vp.Children.Contains(_gizmoRoot)) _vp.Children.Add(_gizmoRoot);
        BuildBed();
        Rebuild();
    }

    /// <summary>WPF lights from the scene's light list (used even when exporting).</summary>
    public static Model3DGroup LightsFor(Scene s)
    {
        var g = new Model3DGroup();
        // A scene with a null light list uses Animator's default lights. An empty list gives no
        // lights at all.
        foreach (var l in s.Lights ?? Animator.DefaultLights())
        {
            if (!l.Enabled) continue;
            var baseC = ParseColor(l.Color);
            double i = Math.Clamp(l.Intensity, 0, 4);
            // Intensity, clamped to 0–4, multiplies each channel, and each result is capped at
            // 255. Example: grey 128 at intensity 3 gives 384, which is stored as 255.
            var c = Color.FromRgb((byte)Math.Min(255, baseC.R * i), (byte)Math.Min(255, baseC.G * i), (byte)Math.Min(255, baseC.B * i));
            var dir = l.Direction;
            var d = new Vector3D(dir.X, dir.Y, dir.Z);
            var p = new Point3D(l.Position.X, l.Position.Y, l.Position.Z);
            switch (l.Kind)
            {
                case "ambient": g.Children.Add(new AmbientLight(c)); break;
                case "point":
                    // WPF divides light by C + L·d + Q·d². With Range 200, L is 0.005, so the
                    // light is at half strength 200 units away. A Range under 50 is treated as 50.
                    g.Children.Add(new PointLight(c, p) { Range = l.Range, ConstantAttenuation = 1, LinearAttenuation = 1 / Math.Max(50, l.Range), QuadraticAttenuation = 0 });
                    break;
                case "spot":
                    // The outer cone is SpotAngle and the bright inner cone is 60 % of it.
                    g.Children.Add(new SpotLight(c, p, d, l.SpotAngle, l.SpotAngle * 0.6) { Range = l.Range, ConstantAttenuation = 1, LinearAttenuation = 1 / Math.Max(50, l.Range) });
                    break;
                // Every kind other than ambient, point and spot, including unknown kinds, becomes
                // a directional light.
                default: g.Children.Add(new DirectionalLight(c, d)); break;
            }
        }
        return g;
    }

    void BuildLights()
    {
        if (_s is null) return;
        // Replaced on every Rebuild so edits to the scene's lights show up. This also happens when
        // gizmos are hidden.
        _lightsRoot.Content = LightsFor(_s.Scene);
        _gizmoRoot.Children.Clear();
        if (!ShowLights || _s.Scene.Lights is null) return;
        foreach (var l in _s.Scene.Lights.Where(l => l.Enabled && l.Kind is "point" or "spot"))
        {
            var p = new Point3D(l.Position.X, l.Position.Y, l.Position.Z);
            var col = ParseColor(l.Color);
            for (int axis = 0; axis < 3; axis++)
            {
                // Three 8-unit bars crossing at the light's position mark point and spot lights.
                var d = axis == 0 ? new Vector3D(4, 0, 0) : axis == 1 ? new Vector3D(0, 4, 0) : new Vector3D(0, 0, 4);
                _gizmoRoot.Children.Add(Bar(p - d, p + d, 0.8, col));
            }
            if (l.Kind == "spot")
            {
                var dir = l.Direction;
                // The line runs 25 times the Direction vector, so its length depends on the length
                // of that vector.
                _gizmoRoot.Children.Add(Bar(p, p + new Vector3D(dir.X, dir.Y, dir.Z) * 25, 0.4, col));
            }
        }
    }

    void BuildBed()
    {
        _bedRoot.Children.Clear();
        if (_s is null) return;
        var pr = _s.Scene.Printer;
        // The bed is centred on the origin and spans ±bx/2 by ±by/2.
        double bx = pr.BedX, by = pr.BedY;
        var floor = new MeshGeometry3D();
        // Placed 0.05 below z = 0, so grid lines at 0 and bars at 0.02 draw above the floor.
        floor.Positions.Add(new Point3D(-bx / 2, -by / 2, -0.05));
        floor.Positions.Add(new Point3D(bx / 2, -by / 2, -0.05));
        floor.Positions.Add(new Point3D(bx / 2, by / 2, -0.05));
        floor.Positions.Add(new Point3D(-bx / 2, by / 2, -0.05));
        floor.TriangleIndices.Add(0); floor.TriangleIndices.Add(1); floor.TriangleIndices.Add(2);
        floor.TriangleIndices.Add(0); floor.TriangleIndices.Add(2); floor.TriangleIndices.Add(3);
        _bedRoot.Children.Add(new ModelVisual3D { Content = new GeometryModel3D(floor, new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(0x22, 0x26, 0x30)))) });

        if (ShowGrid)
        {
            var grid = new MeshGeometry3D();
            // Builds each line as a flat quad 2t wide. When x0 equals x1 the line runs along Y and
            // is widened in X; otherwise it is widened in Y.
            void Line(double x0, double y0, double x1, double y1, double t)
            {
                int i = grid.Positions.Count;
                if (x0 == x1)
                {
                    grid.Positions.Add(new Point3D(x0 - t, y0, 0)); grid.Positions.Add(new Point3D(x0 + t, y0, 0));
                    grid.Positions.Add(new Point3D(x0 + t, y1, 0)); grid.Positions.Add(new Point3D(x0 - t, y1, 0));
                }
                else
                {
                    grid.Positions.Add(new Point3D(x0, y0 - t, 0)); grid.Positions.Add(new Point3D(x1, y0 - t, 0));
                    grid.Positions.Add(new Point3D(x1, y0 + t, 0)); grid.Positions.Add(new Point3D(x0, y0 + t, 0));
                }
                grid.TriangleIndices.Add(i); grid.TriangleIndices.Add(i + 1); grid.TriangleIndices.Add(i + 2);
                grid.TriangleIndices.Add(i); grid.TriangleIndices.Add(i + 2); grid.TriangleIndices.Add(i + 3);
            }
            // Lines are 10 apart, and those on multiples of 50 are thicker. Example: bx 220 gives
            // x = -110, -100, …; -100, -50, 0, 50 and 100 get 0.25 and the others 0.1.
            for (double x = -bx / 2; x <= bx / 2 + 0.01; x += 10) Line(x, -by / 2, x, by / 2, Math.Abs(x % 50) < 0.01 ? 0.25 : 0.1);
            for (double y = -by / 2; y <= by / 2 + 0.01; y += 10) Line(-bx / 2, y, bx / 2, y, Math.Abs(y % 50) < 0.01 ? 0.25 : 0.1);
            _bedRoot.Children.Add(new ModelVisual3D { Content = new GeometryModel3D(grid, new EmissiveMaterial(new SolidColorBrush(Color.FromRgb(0x3a, 0x40, 0x4e)))) });

            // axes X (red), Y (green), Z (blue)
            _bedRoot.Children.Add(Bar(new Point3D(-bx / 2, -by / 2, 0.02), new Point3D(-bx / 2 + 30, -by / 2, 0.02), 0.6, Color.FromRgb(0xe5, 0x4b, 0x4b)));
            _bedRoot.Children.Add(Bar(new Point3D(-bx / 2, -by / 2, 0.02), new Point3D(-bx / 2, -by / 2 + 30, 0.02), 0.6, Color.FromRgb(0x4b, 0xd1, 0x7a)));
            _bedRoot.Children.Add(Bar(new Point3D(-bx / 2, -by / 2, 0), new Point3D(-bx / 2, -by / 2, 30), 0.6, Color.FromRgb(0x4b, 0x8d, 0xff)));
        }

        // bed frame
        _bedRoot.Children.Add(Bar(new Point3D(-bx / 2, -by / 2, 0.02), new Point3D(bx / 2, -by / 2, 0.02), 0.5, Color.FromRgb(0x6a, 0x72, 0x88)));
    }

    /// <summary>
    /// Builds a box of square cross-section with half-width t from a to b. Its material is
    /// emissive, so lighting does not change the bar's colour.
    /// </summary>
    static ModelVisual3D Bar(Point3D a, Point3D b, double t, Color c)
    {
        var g = new MeshGeometry3D();
        var d = b - a; d.Normalize();
        // For a nearly vertical bar, the cross product with Z would vanish, so the X axis is used
        // as the side direction instead.
        var up = Math.Abs(d.Z) > 0.9 ? new Vector3D(1, 0, 0) : Vector3D.CrossProduct(d, new Vector3D(0, 0, 1));
        up.Normalize();
        var right = Vector3D.CrossProduct(up, d); right.Normalize();
        var corners = new[]
        {
            a - up * t - right * t, a + up * t - right * t, a + up * t + right * t, a - up * t + right * t,
            b - up * t - right * t, b + up * t - right * t, b + up * t + right * t, b - up * t + right * t,
        };
        // Six quads, each split into two triangles that share the first corner of the quad.
        int[][] faces = { new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } };
        foreach (var f in faces)
        {
            int i0 = g.Positions.Count;
            foreach (var k in f) g.Positions.Add(corners[k]);
            g.TriangleIndices.Add(i0); g.TriangleIndices.Add(i0 + 1); g.TriangleIndices.Add(i0 + 2);
            g.TriangleIndices.Add(i0); g.TriangleIndices.Add(i0 + 2); g.TriangleIndices.Add(i0 + 3);
        }
        return new ModelVisual3D { Content = new GeometryModel3D(g, new EmissiveMaterial(new SolidColorBrush(c))) };
    }

    /// <summary>Rebuild all geometry (after adding/removing an object).</summary>
    public void Rebuild()
    {
        // The visual maps are cleared together with the visuals, so Pick cannot return a node
        // whose visual is gone.
        _sceneRoot.Children.Clear();
        _visualNode.Clear();
        _nodeVisual.Clear();
        if (_s is null) return;
        BuildLights();
        // The scene's background colour is used only in material view; the editor view keeps the
        // fixed dark colour.
        Background = new SolidColorBrush(MaterialView ? ParseColor(_s.Scene.Background) : Color.FromRgb(0x14, 0x17, 0x1e));
        foreach (var n in _s.Scene.Nodes)
        {
            // Hidden nodes and nodes without a mesh get no visual, so they can be neither picked
            // nor moved by UpdateTransforms.
            if (!n.Visible || n.MeshId is null) continue;
            var content = ContentFor(n);
            if (content is null) continue;
            var visual = new ModelVisual3D { Content = content, Transform = new MatrixTransform3D(ToWpf(Editing.WorldMatrix(_s.Scene, n))) };
            _sceneRoot.Children.Add(visual);
            _visualNode[visual] = n.Id;
            _nodeVisual[n.Id] = visual;
        }
        // The order matters: the selection box and highlight use bounds and transforms of the new
        // visuals, and UpdateSelection also refreshes the materials.
        UpdateSelection();
        SetHighlight(_hlNode, _hlTris);
        UpdateHud();
    }

    /// <summary>
    /// Picks one of three looks: face-paint groups, then material or export rendering, then the
    /// plain editor material. Outside export, support overlays are added on top.
    /// </summary>
    Model3D? ContentFor(Node n, bool forExport = false)
    {
        var mesh = _s!.MeshOf(n);
        if (mesh is null) return null;

        // Back faces use a dark red so inside-out or open areas stand out in the editor.
        var backMat = new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(80, 48, 48)));
        Model3D content;
        var fp = Paint.Decode(n.FacePaint, mesh.TriangleCount);
        if (fp is not null)
        {
            var group = new Model3DGroup();
            // One model per distinct paint state. State 0 means unpainted, so it takes the node's
            // own extruder colour; any other state is used as the extruder number.
            foreach (var state in fp.Distinct().OrderBy(x => x))
            {
                var g = Geometry(mesh, fp, state);
                if (g.TriangleIndices.Count == 0) continue;
                group.Children.Add(new GeometryModel3D(g, MaterialFor(n, state == 0 ? n.Extruder : state)) { BackMaterial = backMat });
            }
            content = group;
        }
        else if (MaterialView || forExport)
        {
            var mat = n.MaterialId is null ? null : _s.Scene.Materials.FirstOrDefault(m => m.Id == n.MaterialId);
            // The tile size is used only with a texture. With a texture, a positive TileMm is
            // used; if there is none, full per-vertex UVs give 0 so the mesh's own UVs are kept;
            // otherwise the tile is 20.
            float tileMm = mat?.Texture is not null ? (float)(mat.TileMm > 0 ? mat.TileMm : (mesh.Uvs.Count == mesh.Positions.Count ? 0 : 20)) : 0;
            var rm = RenderMaterial(n, mat);
            // BackMaterial must also be textured: otherwise the textured mesh shows a RED back side
            // whenever you orbit around it in the view.
            content = new GeometryModel3D(Geometry(mesh, tileMm), rm) { BackMaterial = rm };
        }
        else content = new GeometryModel3D(Geometry(mesh), MaterialFor(n)) { BackMaterial = backMat };

        // support/no-support faces: overlaid only in the editor view
        var sup = forExport ? null : Paint.Decode(n.FaceSupport, mesh.TriangleCount);
        if (sup is not null)
        {
            var group = content as Model3DGroup;
            // A single model is wrapped in a group so the overlays can be added next to it.
            if (group is null) { group = new Model3DGroup(); group.Children.Add(content); }
            foreach (var (state, col) in new (byte State, Color C)[] { (Supports.Enforce, Color.FromArgb(170, 0x3c, 0xd0, 0x6e)), (Supports.Block, Color.FromArgb(170, 0xe5, 0x4b, 0x4b)) })
            {
                // Collects the triangles whose support state equals this entry, so enforcers come
                // out green and blockers red.
                var tris = Enumerable.Range(0, sup.Count).Where(t => sup[t] == state).ToList();
                if (tris.Count == 0) continue;
                var mat = new MaterialGroup();
                mat.Children.Add(new DiffuseMaterial(new SolidColorBrush(col)));
                mat.Children.Add(new EmissiveMaterial(new SolidColorBrush(Color.FromArgb(90, col.R, col.G, col.B))));
                // Offset 0.06, a little less than the 0.08 of the highlight, so a highlight on the
                // same triangle draws in front.
                group.Children.Add(new GeometryModel3D(Overlay(mesh, tris, 0.06f), mat) { BackMaterial = mat });
            }
            content = group;
        }
        return content;
    }

    /// <summary>Update transformation without rebuilding the mesh.</summary>
    public void UpdateTransforms()
    {
        if (_s is null) return;
        foreach (var n in _s.Scene.Nodes)
            if (_nodeVisual.TryGetValue(n.Id, out var v)) v.Transform = new MatrixTransform3D(ToWpf(Editing.WorldMatrix(_s.Scene, n)));
        if (_hlNode is not null)
        {
            var n = _s.Scene.Find(_hlNode);
            // SetHighlight adds at most one child, so the first child is the highlight model.
            if (n is not null && _hlRoot.Children.Count > 0) _hlRoot.Children[0].Transform = new MatrixTransform3D(ToWpf(Editing.WorldMatrix(_s.Scene, n)));
        }
        UpdateSelection();
    }

    /// <summary>Update the materials (edit and paint) without rebuilding the mesh.</summary>
    public void UpdateMaterials()
    {
        if (_s is null) return;
        foreach (var n in _s.Scene.Nodes)
        {
            if (!_nodeVisual.TryGetValue(n.Id, out var v)) continue;
            // Nodes whose content is a group, such as face-paint or support overlays, are skipped
            // here and keep their materials until the next Rebuild.
            if (v.Content is not GeometryModel3D g) continue;
            var mat = n.MaterialId is null ? null : _s.Scene.Materials.FirstOrDefault(m => m.Id == n.MaterialId);
            if (MaterialView)
            {
                var rm = RenderMaterial(n, mat);
                g.Material = rm; g.BackMaterial = rm;
            }
            else
            {
                // In the editor view only the front material is replaced, so the red back material
                // stays as it was.
                g.Material = MaterialFor(n);
            }
        }
    }

    Material MaterialFor(Node n) => MaterialFor(n, null);
    /// <summary>
    /// A null extruder means the node's own extruder is used. ContentFor passes a paint state here
    /// to colour painted parts.
    /// </summary>
    Material MaterialFor(Node n, int? extruder)
    {
        var m = n.MaterialId is null ? null : _s!.Scene.Materials.FirstOrDefault(x => x.Id == n.MaterialId);
        var group = new MaterialGroup();
        Brush baseBrush;
        if (m?.Texture is not null && File.Exists(SceneStore.TexturePath(_s!.Scene, m.Texture)))
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit(); bmp.UriSource = new Uri(SceneStore.TexturePath(_s.Scene, m.Texture)); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.EndInit();
                bmp.Freeze();
                // With absolute units and a 1×1 viewport, each whole texture coordinate is one
                // repeat of the image.
                baseBrush = new ImageBrush(bmp) { ViewportUnits = BrushMappingMode.Absolute, TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 1, 1) };
            }
            catch { baseBrush = new SolidColorBrush(ParseColor(Export.FilamentColor(_s!.Scene, n))); }
        }
        else
        {
            // Example: extruder 2 gives filament 2's colour; a null extruder with node extruder 0
            // gives the material's colour, or #8B9BB4 when there is no material.
            string hex = extruder.GetValueOrDefault(n.Extruder) > 0 ? Export.FilamentColor(_s!.Scene, extruder ?? n.Extruder) : (m?.Color ?? "#8B9BB4");
            baseBrush = new SolidColorBrush(ParseColor(hex));
        }
        group.Children.Add(new DiffuseMaterial(baseBrush));
        group.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)), 40));
        // A fixed blue-grey glow marks the selected node. UpdateSelection refreshes materials so
        // the glow follows the selection.
        if (_s?.SelectedId == n.Id && !_exporting)
            group.Children.Add(new EmissiveMaterial(new SolidColorBrush(Color.FromArgb(255, 42, 58, 85))));
        return group;
    }

    /// <summary>Material based on glossiness/metallicity/transparency/glow — for live preview.</summary>
    Material RenderMaterial(Node n, Core.Material? mat)
    {
        // The material's own colour comes first, then the filament colour when an extruder is set,
        // then the default grey.
        string hex = mat?.Color ?? (n.Extruder > 0 ? Export.FilamentColor(_s!.Scene, n) : "#8B9BB4");
        if (mat is null && n.Extruder > 0) hex = Export.FilamentColor(_s!.Scene, n);
        var baseCol = ParseColor(hex);
        double metallic = Math.Clamp(mat?.Metallic ?? 0, 0, 1);
        double rough = Math.Clamp(mat?.Roughness ?? 0.6, 0, 1);
        // Opacity is never below 0.05, so a fully transparent material still shows a faint
        // outline.
        double opacity = Math.Clamp(mat?.Opacity ?? 1, 0.05, 1);
        double emiss = Math.Clamp(mat?.Emissive ?? 0, 0, 1);

        byte alpha = (byte)Math.Round(opacity * 255);
        Brush diffuse;
        if (mat?.Texture is not null && File.Exists(SceneStore.TexturePath(_s!.Scene, mat.Texture)))
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit(); bmp.UriSource = new Uri(SceneStore.TexturePath(_s.Scene, mat.Texture)); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.EndInit();
                bmp.Freeze();
                diffuse = new ImageBrush(bmp) { ViewportUnits = BrushMappingMode.Absolute, TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 1, 1), Opacity = opacity };
            }
            catch { diffuse = new SolidColorBrush(Color.FromArgb(alpha, baseCol.R, baseCol.G, baseCol.B)); }
        }
        else
        {
            // Metal darkens the diffuse colour. Metallic 1 keeps 35 % of each channel, and
            // metallic 0 keeps all of it.
            double k = 1 - 0.65 * metallic;
            diffuse = new SolidColorBrush(Color.FromArgb(alpha, (byte)(baseCol.R * k), (byte)(baseCol.G * k), (byte)(baseCol.B * k)));
        }

        var group = new MaterialGroup();
        group.Children.Add(new DiffuseMaterial(diffuse));
        // Example with the defaults, roughness 0.6 and metallic 0: the highlight has alpha 0.36 ×
        // 255 ≈ 92 and specular power 4 + 0.4 × 120 = 52.
        double shine = (1 - rough) * 0.9 + metallic * 0.4;
        // Above metallic 0.3 the highlight takes the base colour, as metals do, instead of white.
        var specCol = metallic > 0.3 ? baseCol : Colors.White;
        group.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb((byte)Math.Round(Math.Clamp(shine, 0, 1) * 255), specCol.R, specCol.G, specCol.B)), 4 + (1 - rough) * 120));
        if (emiss > 0)
            group.Children.Add(new EmissiveMaterial(new SolidColorBrush(Color.FromArgb((byte)Math.Round(emiss * 255), baseCol.R, baseCol.G, baseCol.B))));
        if (_s?.SelectedId == n.Id && !_exporting)
            group.Children.Add(new EmissiveMaterial(new SolidColorBrush(Color.FromArgb(255, 0x1a, 0x26, 0x38))));
        return group;
    }

    /// <summary>
    /// A string the converter rejects gives grey 139,155,180. This is the same colour as the
    /// "#8B9BB4" default used elsewhere.
    /// </summary>
    public static Color ParseColor(string hex)
    {
        try { return (Color)ColorConverter.ConvertFromString(hex); }
        catch { return Color.FromRgb(139, 155, 180); }
    }

    MeshGeometry3D Geometry(Mesh mesh, IReadOnlyList<byte> paint, int state)
    {
        // The key includes the state, the paint length and a hash of the encoded paint, so each
        // new painting gets its own entry. Old entries stay until InvalidateMesh.
        string key = mesh.Id + "#" + state + "#" + paint.Count + "#" + (Paint.Encode(paint)?.GetHashCode());
        if (_meshCache.TryGetValue(key, out var gc)) return gc;
        var sub = new Mesh { Id = mesh.Id };
        // All vertices are copied and only triangles are filtered, so the indices stay valid
        // without remapping.
        sub.Positions.AddRange(mesh.Positions);
        if (mesh.Normals.Count == mesh.Positions.Count) sub.Normals.AddRange(mesh.Normals);
        if (mesh.Uvs.Count == mesh.Positions.Count) sub.Uvs.AddRange(mesh.Uvs);
        for (int t = 0; t < mesh.TriangleCount; t++)
        {
            // Triangles past the end of the paint list count as state 0.
            int s = t < paint.Count ? paint[t] : 0;
            if (s != state) continue;
            sub.Indices.Add(mesh.Indices[t * 3]); sub.Indices.Add(mesh.Indices[t * 3 + 1]); sub.Indices.Add(mesh.Indices[t * 3 + 2]);
        }
        var g = Build(sub);
        _meshCache[key] = g;
        return g;
    }

    MeshGeometry3D Geometry(Mesh mesh, float tileMm = 0)
    {
        // Box-UV geometry depends on the tile size, so each size gets its own key, written with
        // invariant culture. A size of 0 uses the plain mesh id.
        string key = tileMm > 0 ? mesh.Id + "#uv" + tileMm.ToString(CultureInfo.InvariantCulture) : mesh.Id;
        if (_meshCache.TryGetValue(key, out var g)) return g;
        g = Build(mesh, tileMm);
        _meshCache[key] = g;
        return g;
    }

    internal static MeshGeometry3D Build(Mesh mesh, float tileMm = 0)
    {
        // smooth normals, split at sharp creases
        mesh = mesh.WithCreaseNormals(30f);
        if (tileMm > 0) mesh = mesh.WithBoxUv(tileMm);
        var g = new MeshGeometry3D();
        var pos = new Point3DCollection(mesh.Positions.Count);
        var nrm = new Vector3DCollection(mesh.Positions.Count);
        var uv = new PointCollection(mesh.Positions.Count);
        bool hasN = mesh.Normals.Count == mesh.Positions.Count;
        bool hasUv = mesh.Uvs.Count == mesh.Positions.Count;
        for (int i = 0; i < mesh.Positions.Count; i++)
        {
            var p = mesh.Positions[i];
            pos.Add(new Point3D(p.X, p.Y, p.Z));
            if (hasN)
            {
                var n = mesh.Normals[i];
                nrm.Add(new Vector3D(n.X, n.Y, n.Z));
            }
            if (hasUv)
            {
                var u = mesh.Uvs[i];
                // V is flipped because WPF texture coordinates grow downward, while mesh UVs are
                // used here with 1 − v.
                uv.Add(new System.Windows.Point(u.X, 1 - u.Y));
            }
        }
        var idx = new Int32Collection(mesh.Indices.Count);
        foreach (int i in mesh.Indices) idx.Add(i);
        g.Positions = pos;
        g.TriangleIndices = idx;
        if (hasN) g.Normals = nrm;
        if (hasUv) g.TextureCoordinates = uv;
        g.Freeze();
        return g;
    }

    /// <summary>
    /// An element-by-element copy. Both System.Numerics and WPF use row vectors with the
    /// translation in the fourth row, so no transpose is needed.
    /// </summary>
    internal static Matrix3D ToWpf(System.Numerics.Matrix4x4 m) =>
        new(m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44);

    // -------------------- animation --------------------

    /// <summary>Applies the animation at time t to the scene view (camera and objects).</summary>
    public void ApplyAnimation(double t)
    {
        if (_s is null) return;
        // bounds are computed once (t-independent), not on every frame
        _animBounds ??= _s.Scene.Nodes.ToDictionary(n => n.Id, n => Editing.WorldBounds(_s.Scene, n));
        // Nodes missing from the cached bounds get null bounds passed to the animator.
        var world = Animator.WorldAt(_s.Scene, t, n => _animBounds!.TryGetValue(n.Id, out var b) ? b : null);
        foreach (var (id, v) in _nodeVisual)
            if (world.TryGetValue(id, out var m)) v.Transform = new MatrixTransform3D(ToWpf(m));
        // The selection box and highlight are removed because they would stay at the static pose
        // while objects move.
        _selRoot.Children.Clear();
        _hlRoot.Children.Clear();
        // camera animation
        var camk = _s.Scene.Animation is null ? null : Animator.CameraAt(_s.Scene.Animation, t);
        if (camk is not null)
        {
            // The user's camera is saved only once, on the first frame that has a camera key, so
            // later frames do not overwrite it.
            if (double.IsNaN(_camSaveYaw)) { _camSaveYaw = _yaw; _camSavePitch = _pitch; _camSaveDist = _dist; _camSaveTarget = CameraTarget; }
            _yaw = camk.Yaw; _pitch = camk.Pitch; _dist = camk.Distance;
            _target = new Point3D(camk.Target.X, camk.Target.Y, camk.Target.Z);
            UpdateCamera();
        }
    }

    public void EndAnimation()
    {
        // Clears the cached bounds so the next playback recomputes them from the current scene.
        _animBounds = null;
        if (!double.IsNaN(_camSaveYaw))
        {
            _yaw = _camSaveYaw; _pitch = _camSavePitch; _dist = _camSaveDist;
            _target = new Point3D(_camSaveTarget.X, _camSaveTarget.Y, _camSaveTarget.Z);
            _camSaveYaw = double.NaN;
            UpdateCamera();
        }
        // Puts every visual back at its static world matrix and redraws the selection after the
        // animated poses.
        UpdateTransforms();
    }

    /// <summary>Renders one frame of the animation to a bitmap (for video export).</summary>
    public BitmapSource RenderFrame(int w, int h, double t, Color? background)
    {
        if (_s is null) throw new InvalidOperationException("scena");
        // The finally block below clears the flag even if rendering throws, so the live view gets
        // its selection glow back.
        _exporting = true;
        try
        {
            _animBounds ??= _s.Scene.Nodes.ToDictionary(n => n.Id, n => Editing.WorldBounds(_s.Scene, n));
            var world = Animator.WorldAt(_s.Scene, t, n => _animBounds!.TryGetValue(n.Id, out var b) ? b : null);
            var vp = new Viewport3D();
            var camk = _s.Scene.Animation is null ? null : Animator.CameraAt(_s.Scene.Animation, t);
            // Without a camera key, a camera saved by ApplyAnimation is used, so an export during
            // playback frames from the user's view rather than the animated one.
            double yaw = camk?.Yaw ?? (double.IsNaN(_camSaveYaw) ? _yaw : _camSaveYaw);
            double pitch = camk?.Pitch ?? (double.IsNaN(_camSaveYaw) ? _pitch : _camSavePitch);
            double dist = camk?.Distance ?? (double.IsNaN(_camSaveYaw) ? _dist : _camSaveDist);
            var target = camk is not null ? new Point3D(camk.Target.X, camk.Target.Y, camk.Target.Z)
                : (double.IsNaN(_camSaveYaw) ? _target : new Point3D(_camSaveTarget.X, _camSaveTarget.Y, _camSaveTarget.Z));
            double a = yaw * Math.PI / 180, p = pitch * Math.PI / 180;
            // Same orbit formula as UpdateCamera. Example: yaw 0, pitch 0 gives dir (0,-1,0), so
            // the camera sits at -Y and looks toward +Y.
            var dir = new Vector3D(Math.Cos(p) * Math.Sin(a), -Math.Cos(p) * Math.Cos(a), Math.Sin(p));
            vp.Camera = new PerspectiveCamera(target + dir * dist, -dir, new Vector3D(0, 0, 1), _cam.FieldOfView)
            {
                NearPlaneDistance = Math.Max(0.5, dist / 200),
                FarPlaneDistance = dist * 20 + 1000,
            };
            vp.Children.Add(new ModelVisual3D { Content = LightsFor(_s.Scene) });
            foreach (var n in _s.Scene.Nodes)
            {
                if (!n.Visible || n.MeshId is null) continue;
                if (n.VolumeType != "part") continue; // modifiers/negative don't render as geometry
                var content = ContentFor(n, forExport: true);
                if (content is null) continue;
                // Nodes the animator did not return keep their static world matrix.
                var wm = world.TryGetValue(n.Id, out var m) ? m : Editing.WorldMatrix(_s.Scene, n);
                vp.Children.Add(new ModelVisual3D { Content = content, Transform = new MatrixTransform3D(ToWpf(wm)) });
            }
            var holder = new Border { Width = w, Height = h, Background = background is { } bg ? new SolidColorBrush(bg) : Brushes.Transparent, Child = vp };
            // An element outside the visual tree gets no layout pass, so Measure, Arrange and
            // UpdateLayout are called by hand before RenderTargetBitmap can draw it at w×h.
            holder.Measure(new Size(w, h));
            holder.Arrange(new Rect(0, 0, w, h));
            holder.UpdateLayout();
            // At 96 DPI one device-independent unit equals one pixel, so the bitmap is exactly w×h
            // pixels.
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(holder);
            rtb.Freeze();
            return rtb;
        }
        finally { _exporting = false; }
    }

    /// <summary>
    /// Lets callers drop the cached bounds after nodes change during an animation session.
    /// </summary>
    public void ResetAnimationCache() => _animBounds = null;

    // -------------------- selection --------------------

    /// <summary>Updates the selection frame (called after changing selection and after movement).</summary>
    public void UpdateSelection()
    {
        _selRoot.Children.Clear();
        // Materials are refreshed first so the selection glow moves to the newly selected node.
        UpdateMaterials();
        var n = _s?.Selected;
        if (n is null) return;
        var b = _s!.Bounds(n);
        if (b is null) return;
        var (mn, mx) = b.Value;
        // Bit 0 of k picks X, bit 1 picks Y and bit 2 picks Z, each min or max. Example: k = 5 is
        // (max X, min Y, max Z).
        Point3D P(int k) => new((k & 1) == 0 ? mn.X : mx.X, (k & 2) == 0 ? mn.Y : mx.Y, (k & 4) == 0 ? mn.Z : mx.Z);
        var col = Color.FromRgb(0x5b, 0xa8, 0xff);
        // The bar grows with zoom so it stays visible. Distance 400 gives about 0.27, and anything
        // under 225 gives 0.15.
        double th = Math.Max(0.15, _dist / 1500);
        // The twelve box edges, each joining two corners that differ in one bit.
        int[][] edges = { new[] { 0, 1 }, new[] { 2, 3 }, new[] { 4, 5 }, new[] { 6, 7 }, new[] { 0, 2 }, new[] { 1, 3 }, new[] { 4, 6 }, new[] { 5, 7 }, new[] { 0, 4 }, new[] { 1, 5 }, new[] { 2, 6 }, new[] { 3, 7 } };
        foreach (var e in edges)
            _selRoot.Children.Add(Bar(P(e[0]), P(e[1]), th, col));
    }

    void UpdateCamera()
    {
        double a = _yaw * Math.PI / 180, p = _pitch * Math.PI / 180;
        var dir = new Vector3D(Math.Cos(p) * Math.Sin(a), -Math.Cos(p) * Math.Cos(a), Math.Sin(p));
        _cam.Position = _target + dir * _dist;
        _cam.LookDirection = -dir;
        // Near and far planes follow the distance. Distance 400 gives near 2 and far 9000, which
        // keeps depth precision close to the target.
        _cam.NearPlaneDistance = Math.Max(0.5, _dist / 200);
        _cam.FarPlaneDistance = _dist * 20 + 1000;
        UpdateHud();
    }

    void UpdateHud()
    {
        int tris = 0;
        // Counts triangles of visible nodes using the session's mesh dictionary by MeshId.
        if (_s is not null)
            foreach (var n in _s.Scene.Nodes)
                if (n.Visible && n.MeshId is not null && _s.Meshes.TryGetValue(n.MeshId, out var m)) tris += m.TriangleCount;
        _hud.Text = $"{tris:N0} trojuholnikov   |   LMB orbit / tahat objekt, RMB posun, koliesko zoom, dvojklik = stred";
    }

    /// <summary>Preset views: "iso", "top", "front", "left", "right".</summary>
    public void View(string preset)
    {
        switch (preset)
        {
            // Pitch is 89.9 rather than 90, since looking straight down would make the look
            // direction parallel to the up direction.
            case "top": _yaw = 0; _pitch = 89.9; break;
            case "front": _yaw = 0; _pitch = 0; break;
            case "left": _yaw = -90; _pitch = 0; break;
            case "right": _yaw = 90; _pitch = 0; break;
            // "iso" and any unknown preset fall to this default.
            default: _yaw = -35; _pitch = 30; break;
        }
        UpdateCamera();
    }

    /// <summary>Frames the scene (or the entire printing area).</summary>
    public void Fit()
    {
        if (_s is null) return;
        var b = Editing.SceneBounds(_s.Scene);
        // With no objects, the camera looks at a point 20 above the bed centre, from 1.7 times the
        // larger bed side.
        if (b is null) { _target = new Point3D(0, 0, 20); _dist = Math.Max(_s.Scene.Printer.BedX, _s.Scene.Printer.BedY) * 1.7; UpdateCamera(); return; }
        var (mn, mx) = b.Value;
        _target = new Point3D((mn.X + mx.X) / 2, (mn.Y + mx.Y) / 2, (mn.Z + mx.Z) / 2);
        double diag = (mx - mn).Length() / 2;
        // Half the diagonal divided by tan(half FOV), plus 30 % margin, at least 30. Example: half
        // diagonal 50 at 45° gives 50 / 0.414 × 1.3 ≈ 157.
        _dist = Math.Max(30, diag / Math.Tan(_cam.FieldOfView / 2 * Math.PI / 180) * 1.3);
        UpdateCamera();
    }

    /// <summary>Frame on a single object (used after double-click).</summary>
    public void FocusOn(Node n)
    {
        var b = _s?.Bounds(n);
        if (b is null) return;
        var (mn, mx) = b.Value;
        // Only the target moves; yaw, pitch and distance are kept.
        _target = new Point3D((mn.X + mx.X) / 2, (mn.Y + mx.Y) / 2, (mn.Z + mx.Z) / 2);
        UpdateCamera();
    }

    (Point3D origin, Vector3D dir) Ray(Point p)
    {
        double w = _vp.ActualWidth, h = _vp.ActualHeight;
        var fwd = _cam.LookDirection; fwd.Normalize();
        var up0 = _cam.UpDirection; up0.Normalize();
        var right = Vector3D.CrossProduct(fwd, up0); right.Normalize();
        var up = Vector3D.CrossProduct(right, fwd); up.Normalize();
        double halfFov = _cam.FieldOfView / 2 * Math.PI / 180;
        // tanY is tanX scaled by h/w, because the WPF FieldOfView is horizontal.
        double tanX = Math.Tan(halfFov), tanY = tanX * h / w;
        // Maps the pixel to -1..1 with Y flipped. Example: the centre gives (0,0), so the ray runs
        // along the look direction.
        double nx = (p.X / w) * 2 - 1, ny = 1 - (p.Y / h) * 2;
        var dir = fwd + right * (nx * tanX) + up * (ny * tanY);
        dir.Normalize();
        return (_cam.Position, dir);
    }

    /// <summary>
    /// Casts the pointer ray at every visible, unlocked node, keeps the nearest hit, and reports
    /// the triangles within the brush. Returns false on a miss so OnDown can fall back to orbit.
    /// </summary>
    bool PaintAt(Point screen)
    {
        if (_s is null) return false;
        var (o, d) = Ray(screen);
        var ro = new System.Numerics.Vector3((float)o.X, (float)o.Y, (float)o.Z);
        var rd = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3((float)d.X, (float)d.Y, (float)d.Z));
        // ray cast over all paintable nodes — nearest hit wins
        string? bestId = null;
        float bestDist = float.MaxValue;
        int bestTri = -1;
        System.Numerics.Vector3 bestLocalHit = default;
        Mesh? bestMeshSnapshot = null;
        foreach (var nn in _s.Scene.Nodes)
        {
            if (!nn.Visible || nn.MeshId is null || nn.Locked) continue;
            var m = _s.MeshOf(nn);
            if (m is null) continue;
            var world = Editing.WorldMatrix(_s.Scene, nn);
            // Nodes whose world matrix cannot be inverted, such as zero scale, are skipped.
            if (!System.Numerics.Matrix4x4.Invert(world, out var inv)) continue;
            var lo = System.Numerics.Vector3.Transform(ro, inv);
            // The ray is moved into mesh-local space so Raycast works on untransformed positions;
            // its distance is then in local units.
            var ld = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.TransformNormal(rd, inv));
            var hit = m.Raycast(lo, ld);
            if (hit is null) continue;
            // measure the distance in world space so units are consistent for objects with different scales
            float worldDist = (System.Numerics.Vector3.Transform(lo + ld * hit.Value.dist, world) - ro).Length();
            if (worldDist >= bestDist) continue;
            bestDist = worldDist;
            bestId = nn.Id;
            bestTri = hit.Value.triangle;
            bestLocalHit = lo + ld * hit.Value.dist;
            bestMeshSnapshot = m;
        }
        if (bestId is null || bestMeshSnapshot is null) return false;

        // Example: PaintRadius 0 uses 2.0, and 0.5 is raised to 0.8. This value is used only for
        // the refinement test and request.
        double radius = Math.Max(0.8, PaintRadius > 0.01 ? PaintRadius : 2.0);
        // "Fine-β" – ak je lokálne trojuholníky na mieste hitu zreteľne dlhšie ako potrebný polomer,
        // najprv sa mesh zjemní (po celom objekte) a tým lúčom sa trafí znova.
        if (EnsureFineMesh is not null && bestMeshSnapshot.LongestEdge(bestTri) > radius * 1.6)
        {
            // After a refinement, only the node already hit is ray-cast again; a miss on the new
            // mesh ends the stroke step.
            if (EnsureFineMesh(bestId, radius))
            {
                var nn2 = _s.Scene.Find(bestId);
                var m2 = nn2 is null ? null : _s.MeshOf(nn2);
                if (nn2 is null || m2 is null) return false;
                var world2 = Editing.WorldMatrix(_s.Scene, nn2);
                if (!System.Numerics.Matrix4x4.Invert(world2, out var inv2)) return false;
                var lo2 = System.Numerics.Vector3.Transform(ro, inv2);
                var ld2 = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.TransformNormal(rd, inv2));
                var hit2 = m2.Raycast(lo2, ld2);
                if (hit2 is null) return false;
                bestMeshSnapshot = m2;
                bestTri = hit2.Value.triangle;
                bestLocalHit = lo2 + ld2 * hit2.Value.dist;
            }
        }

        var tris = new List<int> { bestTri };
        // The spread below uses PaintRadius itself. At 0.01 or less, only the hit triangle is
        // painted.
        if (PaintRadius > 0.01)
        {
            float r2 = (float)(PaintRadius * PaintRadius);
            for (int t = 0; t < bestMeshSnapshot.TriangleCount; t++)
            {
                if (t == bestTri) continue;
                var c = (bestMeshSnapshot.Positions[bestMeshSnapshot.Indices[t * 3]] + bestMeshSnapshot.Positions[bestMeshSnapshot.Indices[t * 3 + 1]] + bestMeshSnapshot.Positions[bestMeshSnapshot.Indices[t * 3 + 2]]) / 3f;
                // Compares the triangle's centroid in local units. Example: radius 2 gives r² = 4,
                // so centroids within 2 of the hit are added.
                if ((c - bestLocalHit).LengthSquared() <= r2) tris.Add(t);
            }
        }
        // Remembered so OnUp can send the end-of-stroke event for this node.
        _paintNode = bestId;
        Painted?.Invoke(bestId, tris, false);
        return true;
    }

    bool SculptAt(Point screen)
    {
        if (_s is null) return false;
        var (o, d) = Ray(screen);
        var ro = new System.Numerics.Vector3((float)o.X, (float)o.Y, (float)o.Z);
        var rd = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3((float)d.X, (float)d.Y, (float)d.Z));
        // Unlike painting, this stops at the first node in scene order that is hit, not the
        // nearest one, and only the selected node is tried when one exists.
        foreach (var nn in _s.Scene.Nodes)
        {
            if (!nn.Visible || nn.MeshId is null || nn.Locked) continue;
            if (_s.SelectedId is not null && nn.Id != _s.SelectedId) continue;
            var m = _s.MeshOf(nn);
            if (m is null) continue;
            var world = Editing.WorldMatrix(_s.Scene, nn);
            if (!System.Numerics.Matrix4x4.Invert(world, out var inv)) continue;
            var lo = System.Numerics.Vector3.Transform(ro, inv);
            var ld = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.TransformNormal(rd, inv));
            var hit = m.Raycast(lo, ld);
            if (hit is null) continue;
            int t = hit.Value.triangle;
            var na = m.Positions[m.Indices[t * 3]];
            var nb = m.Positions[m.Indices[t * 3 + 1]];
            var nc = m.Positions[m.Indices[t * 3 + 2]];
            var nml = System.Numerics.Vector3.Cross(nb - na, nc - na);
            // A degenerate triangle reports +Z as its normal.
            nml = nml.LengthSquared() > 0 ? System.Numerics.Vector3.Normalize(nml) : System.Numerics.Vector3.UnitZ;
            _paintNode = nn.Id;
            // The point and normal are in mesh-local coordinates.
            Sculpted?.Invoke(nn.Id, lo + ld * hit.Value.dist, nml, false);
            return true;
        }
        return false;
    }

    bool FaceAt(Point screen)
    {
        if (_s is null) return false;
        var (o, d) = Ray(screen);
        var ro = new System.Numerics.Vector3((float)o.X, (float)o.Y, (float)o.Z);
        var rd = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3((float)d.X, (float)d.Y, (float)d.Z));
        // Nearest-hit search like PaintAt, without refinement or radius spread.
        string? bestId = null;
        int bestTri = -1;
        float bestDist = float.MaxValue;
        foreach (var nn in _s.Scene.Nodes)
        {
            if (!nn.Visible || nn.MeshId is null || nn.Locked) continue;
            var m = _s.MeshOf(nn);
            if (m is null) continue;
            var world = Editing.WorldMatrix(_s.Scene, nn);
            if (!System.Numerics.Matrix4x4.Invert(world, out var inv)) continue;
            var lo = System.Numerics.Vector3.Transform(ro, inv);
            var ld = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.TransformNormal(rd, inv));
            var hit = m.Raycast(lo, ld);
            if (hit is null) continue;
            float worldDist = (System.Numerics.Vector3.Transform(lo + ld * hit.Value.dist, world) - ro).Length();
            if (worldDist >= bestDist) continue;
            bestDist = worldDist; bestId = nn.Id; bestTri = hit.Value.triangle;
        }
        if (bestId is null) return false;
        FacePicked?.Invoke(bestId, bestTri);
        return true;
    }

    /// <summary>Intersection of a ray with the horizontal plane z = const (mouse → printing area points).</summary>
    Point3D? OnPlane(Point p, double z)
    {
        var (o, dir) = Ray(p);
        // A ray parallel to the plane never meets it, and a negative t means the plane lies behind
        // the camera; both return null.
        if (Math.Abs(dir.Z) < 1e-6) return null;
        double t = (z - o.Z) / dir.Z;
        if (t < 0) return null;
        return o + dir * t;
    }

    string? Pick(Point p)
    {
        string? hit = null;
        // Hits on the bed, selection bars, highlight and gizmos are not in _visualNode, so they
        // are passed over until a node visual is found.
        VisualTreeHelper.HitTest(_vp, null, r =>
        {
            if (r is RayMeshGeometry3DHitTestResult rm && rm.VisualHit is ModelVisual3D mv && _visualNode.TryGetValue(mv, out var id))
            {
                hit = id;
                return HitTestResultBehavior.Stop;
            }
            return HitTestResultBehavior.Continue;
        }, new PointHitTestParameters(p));
        return hit;
    }

    // -------------------- input --------------------

    void OnDown(object? sender, MouseButtonEventArgs e)
    {
        Focus();
        _last = e.GetPosition(this);
        // A double-click focuses the clicked object, or else moves the target to the bed point
        // under the pointer.
        if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
        {
            var id = Pick(_last);
            if (id is not null && _s?.Scene.Find(id) is { } n) { FocusOn(n); return; }
            var p = OnPlane(_last, 0);
            if (p is Point3D tp) { _target = tp; UpdateCamera(); }
            return;
        }
        if (e.ChangedButton == MouseButton.Left && FaceMode && _s is not null)
        {
            // In face mode a miss starts an orbit, so the view can still be turned.
            if (FaceAt(_last)) return;
            _orbit = true; CaptureMouse(); return;
        }
        if (e.ChangedButton == MouseButton.Left && (PaintMode || SculptMode) && _s is not null)
        {
            // Paint or sculpt takes over only when the first point hits a mesh; otherwise the
            // button orbits.
            if (SculptMode ? SculptAt(_last) : PaintAt(_last)) { _painting = true; CaptureMouse(); }
            else { _orbit = true; CaptureMouse(); }
            return;
        }
        if (e.ChangedButton == MouseButton.Left)
        {
            // Holding Ctrl skips picking, so the click orbits without changing or clearing the
            // selection.
            var id = (Keyboard.Modifiers & ModifierKeys.Control) != 0 ? null : Pick(_last);
            if (id is not null && _s is not null)
            {
                // select the object in the app's selection system (so properties + gizmo appear)
                if (_s.SelectedId != id) Picked?.Invoke(id);
                var n = _s.Scene.Find(id)!;
                if (!n.Locked)
                {
                    // dragging: the object slides on a horizontal plane at its lower-face height
                    _dragId = id;
                    _drag = true;
                    _dragMoved = false;
                    var b = _s.Bounds(n);
                    // Objects without bounds drag on z = 0.
                    _dragZ = b is null ? 0 : b.Value.min.Z;
                    var hp = OnPlane(_last, _dragZ);
                    _dragOffset = hp is null ? default : (new Vector3D(n.Position.X, n.Position.Y, n.Position.Z) - (Vector3D)hp.Value);
                    // common offset (position-hp) gives a non-zero jerk on the first movement - keep only the xy delta
                    if (hp is not null) _dragOffset = new Vector3D(n.Position.X - hp.Value.X, n.Position.Y - hp.Value.Y, 0);
                }
                // Capture is taken for locked objects too; no mode flag is set, so moves do
                // nothing until release.
                CaptureMouse();
            }
            else
            {
                if (id is null && (Keyboard.Modifiers & ModifierKeys.Control) == 0) Picked?.Invoke(null); // click on the background deselects
                _orbit = true;
                CaptureMouse();
            }
        }
        else if (e.ChangedButton is MouseButton.Middle or MouseButton.Right)
        {
            // Middle and right buttons both pan.
            _pan = true;
            CaptureMouse();
        }
    }

    void OnMove(object? sender, MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        var d = p - _last;
        // Every move during a stroke casts again and sends another partial event.
        if (_painting) { if (SculptMode) SculptAt(p); else PaintAt(p); _last = p; return; }
        if (_drag && _dragId is not null && _s is not null)
        {
            var hp = OnPlane(p, _dragZ);
            var node = _s.Scene.Find(_dragId);
            if (hp is not null && node is not null)
            {
                // The first update waits for more than half a pixel since the last event; after
                // that, every move updates the position.
                if (d.Length > 0.5 || _dragMoved)
                {
                    _dragMoved = true;
                    // shift = snap to whole millimetres
                    var pos = new System.Numerics.Vector3((float)(hp.Value.X + _dragOffset.X), (float)(hp.Value.Y + _dragOffset.Y), node.Position.Z);
                    if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                        pos = new System.Numerics.Vector3(MathF.Round(pos.X), MathF.Round(pos.Y), pos.Z);
                    Moved?.Invoke(_dragId, pos, false);
                }
            }
            _last = p;
            return;
        }
        if (_orbit)
        {
            _yaw += d.X * 0.4;
            // Pitch is kept between -89 and 89.9 so the camera never flips over the pole. Yaw
            // wraps freely.
            _pitch = Math.Clamp(_pitch + d.Y * 0.4, -89, 89.9);
            UpdateCamera();
        }
        else if (_pan)
        {
            var fwd = _cam.LookDirection; fwd.Normalize();
            var right = Vector3D.CrossProduct(fwd, _cam.UpDirection); right.Normalize();
            var up = Vector3D.CrossProduct(right, fwd); up.Normalize();
            // One pixel moves the target by an amount tied to distance. Example: distance 400 in
            // an 800-pixel-high view moves 0.6 per pixel.
            double f = _dist / Math.Max(1, _vp.ActualHeight) * 1.2;
            _target -= right * d.X * f;
            _target += up * d.Y * f;
            UpdateCamera();
        }
        _last = p;
    }

    void OnUp(object? sender, MouseButtonEventArgs e)
    {
        if (_painting)
        {
            _painting = false;
            if (_paintNode is not null)
            {
                // End events carry final = true; sculpting sends a zero point and +Z as the
                // normal, and painting sends an empty triangle list.
                if (SculptMode) Sculpted?.Invoke(_paintNode, System.Numerics.Vector3.Zero, System.Numerics.Vector3.UnitZ, true);
                else Painted?.Invoke(_paintNode, Array.Empty<int>(), true);
            }
            _paintNode = null;
            ReleaseMouseCapture();
            return;
        }
        if (_drag && _dragId is not null && _s is not null)
        {
            var n = _s.Scene.Find(_dragId);
            // The final move event repeats the node's current position and is sent only if a drag
            // actually moved.
            if (_dragMoved && n is not null) Moved?.Invoke(_dragId, n.Position, true);
        }
        _drag = false;
        _dragId = null;
        _orbit = false;
        _pan = false;
        ReleaseMouseCapture();
    }

    void OnWheel(object? sender, MouseWheelEventArgs e)
    {
        // Each notch scales distance by 0.85 in or 1.18 out, within 5–4000. The two are not exact
        // inverses: 400 goes to 340, then to about 401.
        _dist = Math.Clamp(_dist * (e.Delta > 0 ? 0.85 : 1.18), 5, 4000);
        UpdateCamera();
        // The selection bar thickness depends on distance, so the box is rebuilt after zooming.
        UpdateSelection();
    }

    /// <summary>
    /// A drag is kept when leaving because the mouse is captured.
    /// </summary>
    void OnLeave(object? sender, MouseEventArgs e) { if (!_drag) _orbit = _pan = false; }
}
