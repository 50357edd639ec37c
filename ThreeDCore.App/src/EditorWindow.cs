/*
 * Builds the editor window in three columns: the object list, the 3D viewport, and the properties
 * and print panels, with a toolbar, an animation strip and a status bar around them. Viewport
 * events for picking, moving, sculpting, painting, face picking and mesh refinement become edits
 * on the shared Session. Continuous drags pass a per-node key to Session.Edit and call
 * History.Break on their final event. The Session's SelectionChanged refreshes the tree,
 * properties and viewport. Both static start flags are read once on Loaded and then reset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using PhotoCore.Editor;
using ThreeDCore.Core;

namespace ThreeDCore.App;

public sealed partial class EditorWindow : Window
{
    private readonly Session _s;
    private readonly Viewport _vp;
    private readonly ListBox _tree;
    private readonly StackPanel _props;
    private readonly PrintPanel _print;
    private readonly TextBlock _status = new() { Style = Ui.Style("Dim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    private readonly TextBlock _title = new() { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 12, 0) };
    private Button _undo = null!, _redo = null!, _paintToggle = null!, _sculptToggle = null!, _faceToggle = null!;
    private readonly StackPanel _faceBar = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    /// <summary>
    /// The face selection: the node and the planar triangle set from FacePicked, shown with
    /// SetHighlight.
    /// </summary>
    private string? _faceNode;
    private List<int>? _faceTris;
    private double _faceDist = 5, _faceTaper;
    /// <summary>
    /// Id of the copy mesh that the current sculpt stroke changes. It is null between strokes, set
    /// on the first non-final Sculpted event and cleared on the final one.
    /// </summary>
    private string? _sculptMeshId;
    private readonly StackPanel _paintBar = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    private readonly StackPanel _sculptBar = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    /// <summary>
    /// While set, selection changes in the tree are not forwarded to the Session, so the list can
    /// be refilled without feeding back into Select.
    /// </summary>
    private bool _building;
    /// <summary>Predvolí režim materiálov a rovno otvorí animáciu (ešte pred zobrazením okna).</summary>
    public static bool StartWithAnimation { get; set; }
    /// <summary>Rozpracovaný projekt: po otvorení hneď ukáže dlaždice šablón.</summary>
    public static bool StartWithTemplates { get; set; }
    private AnimationPanel _anim = null!;
    private Button _matBtn = null!;
    /// <summary>
    /// Marks the properties panel for a rebuild that waits until keyboard focus leaves its text
    /// boxes.
    /// </summary>
    private bool _propsStale;

    public EditorWindow(Session s)
    {
        _s = s;
        Title = $"3DCore - {s.Scene.Name}";
        Width = 1400; Height = 860; MinWidth = 1000; MinHeight = 600;
        Background = Ui.Brush("Bg");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowState = WindowState.Maximized;
        // If the icon file is missing or unreadable, the exception is swallowed and the default
        // icon stays.
        try { Icon = BitmapFrame.Create(new Uri(System.IO.Path.Combine(AppContext.BaseDirectory, "assets", "3dcore.png"))); } catch { }

        _vp = new Viewport();
        _tree = new ListBox { Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0) };
        _props = new StackPanel { Margin = new Thickness(12, 4, 12, 12) };
        // PrintPanel calls this after it changes the scene, so both the viewport and the object
        // list show the change.
        _print = new PrintPanel(this, s, () => { _vp.Rebuild(); RefreshTree(); });
        _print.AutoSupportsRequested = AutoSupports;
        // Renders the viewport at its current pixel size into one fixed cache file, replacing it
        // on each call. Math.Max gives at least 1x1, so a viewport that is not laid out yet
        // (ActualWidth 0) still gives a valid bitmap.
        _print.ThumbnailProvider = () =>
        {
            string path = Path.Combine(SceneStore.CacheDir, "print-thumb.png"); Directory.CreateDirectory(SceneStore.CacheDir);
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(Math.Max(1, (int)_vp.ActualWidth), Math.Max(1, (int)_vp.ActualHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(_vp);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using (var fs = File.Create(path)) enc.Save(fs);
            return path;
        };

        var dock = new DockPanel();
        dock.Children.Add(BuildToolbar());

        var status = new DockPanel { Background = Ui.Brush("Surface"), Height = 26 };
        status.Children.Add(_status);
        DockPanel.SetDock(status, Dock.Bottom);
        dock.Children.Add(status);

        // The animation panel writes its messages through the callback into the shared status bar.
        _anim = new AnimationPanel(this, s, _vp, t => _status.Text = t) { Visibility = Visibility.Collapsed };
        DockPanel.SetDock(_anim, Dock.Bottom);
        dock.Children.Add(_anim);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });

        var left = new DockPanel { Background = Ui.Brush("Surface") };
        var head = new DockPanel { Margin = new Thickness(12, 10, 8, 4) };
        head.Children.Add(new TextBlock { Text = "Objekty", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        DockPanel.SetDock(head, Dock.Top);
        left.Children.Add(head);
        _tree.SelectionChanged += (_, _) =>
        {
            if (_building) return;
            // The item Tag holds the node id. If nothing is selected this is null, and
            // Select(null) clears the selection.
            _s.Select((_tree.SelectedItem as ListBoxItem)?.Tag as string);
        };
        left.Children.Add(new ScrollViewer { Content = _tree, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Grid.SetColumn(left, 0); grid.Children.Add(left);

        Grid.SetColumn(_vp, 1); grid.Children.Add(_vp);

        var rightStack = new StackPanel();
        rightStack.Children.Add(_props);
        rightStack.Children.Add(_print);
        var rightScroll = new ScrollViewer { Content = rightStack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Ui.Brush("Surface") };
        Grid.SetColumn(rightScroll, 2); grid.Children.Add(rightScroll);
        // The grid is added last, so the DockPanel fills the space left over by the docked
        // children with it.
        dock.Children.Add(grid);
        Content = dock;

        _vp.Bind(_s);
        _vp.Picked += id => _s.Select(id);
        _vp.Moved += (id, pos, final) =>
        {
            // Moves are recorded as light edits under the key "move:" plus the node id.
            _s.Edit("Posunut", sc => { var n = sc.Find(id); if (n != null) n.Position = pos; }, "move:" + id, light: true);
            // On release the history step is closed, so the next drag gets its own step, and the
            // properties are rebuilt at once.
            if (final) { _s.History.Break(); _propsStale = false; RefreshProps(); }
        };
        // Returns false when the node or mesh is missing or Refine added no triangles. Otherwise
        // map[i] is the source triangle of new triangle i, and paint and support bytes are copied
        // through it, with 0 for a negative or out-of-range source. Example: map [0,0,1] with
        // paint [2,3] gives [2,2,3].
        _vp.EnsureFineMesh = (nodeId, target) =>
        {
            var n = _s.Scene.Find(nodeId); var mesh = n != null ? _s.MeshOf(n) : null;
            if (n == null || mesh == null) return false;
            var refined = mesh.Refine((float)target, 300000, out var map);
            if (refined.TriangleCount == mesh.TriangleCount) return false;
            refined.Id = Editing.NewId(); _s.RegisterMesh(refined);
            var old = Paint.Decode(n.FacePaint, mesh.TriangleCount);
            var moved = old == null ? null : map.Select(src => src >= 0 && src < old.Count ? old[src] : (byte)0).ToList();
            var oldSup = Paint.Decode(n.FaceSupport, mesh.TriangleCount);
            var movedSup = oldSup == null ? null : map.Select(src => src >= 0 && src < oldSup.Count ? oldSup[src] : (byte)0).ToList();
            _s.Edit("Zjemnit na malovanie", sc =>
            {
                var nn = sc.Find(nodeId); if (nn == null) return;
                nn.MeshId = refined.Id; nn.Source = null;
                // If Decode returned null, the stored encoded value is kept as it is.
                nn.FacePaint = moved != null ? Paint.Encode(moved) : nn.FacePaint;
                nn.FaceSupport = movedSup != null ? Paint.Encode(movedSup) : nn.FaceSupport;
            }, null, light: false);
            _status.Text = $"{n.Name}: siet zjemnena na {refined.TriangleCount:N0} trojuholnikov (kvoli malovaniu).";
            return true;
        };
        _vp.Sculpted += (nodeId, center, normal, final) =>
        {
            if (final)
            {
                // The final event saves the sculpted copy and clears the id, so the next stroke
                // starts on a fresh copy.
                if (_sculptMeshId != null && _s.Meshes.TryGetValue(_sculptMeshId, out var sm)) SceneStore.SaveMesh(_s.Scene, sm);
                _sculptMeshId = null;
                _s.History.Break();
                RefreshProps();
                return;
            }
            var n = _s.Scene.Find(nodeId);
            var mesh = n != null ? _s.MeshOf(n) : null;
            if (n == null || mesh == null) return;
            if (_sculptMeshId == null)
            {
                // kópiu do nového MeshId - pred-sochaný tvar zostane v istori ako je
                var copy = mesh.Clone(); copy.Id = Editing.NewId(); _s.RegisterMesh(copy);
                _sculptMeshId = copy.Id;
                // Only the switch to the copy goes through Edit. Later events in the stroke change
                // the copy in place.
                _s.Edit("Sochat", sc => { var nn = sc.Find(nodeId); if (nn != null) { nn.MeshId = copy.Id; nn.Source = null; } }, "sculpt:" + nodeId, light: false);
                mesh = copy;
            }
            // Holding Shift sculpts in the opposite direction.
            double amt = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -_vp.SculptAmount : _vp.SculptAmount;
            var pushed = Sculpt.Push(mesh, center, normal, _vp.SculptRadius, amt);
            // Positions are overwritten in place up to the shorter of the two counts, while
            // normals are replaced as a whole.
            for (int i = 0; i < mesh.Positions.Count && i < pushed.Positions.Count; i++) mesh.Positions[i] = pushed.Positions[i];
            mesh.Normals.Clear(); mesh.Normals.AddRange(pushed.Normals);
            // The mesh changed in place under the same id, so the viewport is told about it before
            // rebuilding.
            _vp.InvalidateMesh(mesh.Id);
            _vp.Rebuild();
        };
        _vp.Painted += (nodeId, tris, final) =>
        {
            if (final) { _s.History.Break(); RefreshProps(); return; }
            var n = _s.Scene.Find(nodeId); var mesh = n != null ? _s.MeshOf(n) : null;
            if (n == null || mesh == null) return;
            // Values from PaintSupportEnforce upward are support brushes, and lower values are
            // extruder indices. Enforce maps to Supports.Enforce, Block to Supports.Block, and any
            // other such value to 0.
            if (_vp.PaintExtruder >= Viewport.PaintSupportEnforce)
            {
                byte state = _vp.PaintExtruder switch { Viewport.PaintSupportEnforce => Supports.Enforce, Viewport.PaintSupportBlock => Supports.Block, _ => 0 };
                _s.Edit("Malovat podpory", sc =>
                {
                    var nn = sc.Find(nodeId); if (nn == null) return;
                    // With no stored support data, the list starts as all zeros sized to the
                    // triangle count. Triangle indices outside the list are skipped.
                    var f = Paint.Decode(nn.FaceSupport, mesh.TriangleCount) ?? Enumerable.Repeat<byte>(0, mesh.TriangleCount).ToList();
                    foreach (var t in tris) if (t >= 0 && t < f.Count) f[t] = state;
                    nn.FaceSupport = Paint.Encode(f);
                }, "paintsup:" + nodeId, light: false);
                return;
            }
            _s.Edit("Malovat filament", sc =>
            {
                var nn = sc.Find(nodeId); if (nn == null) return;
                var f = Paint.Decode(nn.FacePaint, mesh.TriangleCount) ?? Enumerable.Repeat<byte>(0, mesh.TriangleCount).ToList();
                // The extruder index is stored as one byte per triangle.
                foreach (var t in tris) if (t >= 0 && t < f.Count) f[t] = (byte)_vp.PaintExtruder;
                nn.FacePaint = Paint.Encode(f);
            }, "paint:" + nodeId, light: false);
        };
        _vp.FacePicked += (nodeId, tri) =>
        {
            var n = _s.Scene.Find(nodeId); var mesh = n != null ? _s.MeshOf(n) : null;
            if (n == null || mesh == null) return;
            // Picking a face on another node selects that node first.
            if (_s.SelectedId != nodeId) _s.Select(nodeId);
            _faceNode = nodeId;
            _faceTris = MeshOps.PlanarRegion(mesh, tri, 2f);
            _vp.SetHighlight(_faceNode, _faceTris);
            float area = MeshOps.RegionInfo(mesh, _faceTris).area;
            _status.Text = $"Plocha: {_faceTris.Count} trojuholnikov, {area:0.#} mm2 (v mierke objektu) - nastav vzdialenost a zuzenie v liste, potom Vytiahnut.";
        };

        _s.Changed += OnChanged;
        // Runs after the focus change has finished, so FocusedElement is the new target. If focus
        // moved to another TextBox inside the panel, the rebuild waits, so the box being edited is
        // not replaced.
        _props.LostKeyboardFocus += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_propsStale)
            {
                if (Keyboard.FocusedElement is not TextBox fb || !_props.IsAncestorOf(fb)) { _propsStale = false; RefreshProps(); }
            }
        }));
        _s.SelectionChanged += () => { RefreshTree(); RefreshProps(); _vp.UpdateSelection(); };
        AllowDrop = true;
        // Each dropped file is imported in turn.
        Drop += (_, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] fs) foreach (var f in fs) DoImport(f); };
        KeyDown += OnKey;
        // Everything is saved when the window closes.
        Closing += (_, _) => SaveAll();
        RefreshTree(); RefreshProps();
        Loaded += (_, _) =>
        {
            // Fit runs here because the viewport only has a size once it is loaded.
            _vp.Fit();
            if (StartWithAnimation && _anim != null)
            {
                // predvolba pre rozpracovaný projekt: režim materiálov + rovno Animácia
                StartWithAnimation = false;
                _vp.MaterialView = true;
                // The toolbar toggle shows the mode it switches to, as its click handler sets it.
                if (_matBtn != null) _matBtn.Content = "Tlač";
                _vp.Rebuild();
                _anim.Visibility = Visibility.Visible;
            }
            if (StartWithTemplates)
            {
                StartWithTemplates = false;
                // Deferred so the template tiles open after loading has finished.
                Dispatcher.BeginInvoke(new Action(OpenTemplates));
            }
        };
    }
}
