/*
 * Routes viewport gestures (moving, sculpting, painting, face picking) and window events into
 * edits on the session `_s`, then refreshes the tree, the property panel and the viewport. Gesture
 * handlers are called repeatedly while a drag runs with `final` false, and once more with `final`
 * true. That last call breaks the history so the next gesture becomes a separate undo step. Fields
 * shared across calls include `_sculptMeshId` (the mesh copy for the current sculpt drag),
 * `_propsStale` (a property-panel refresh held back while the user types) and
 * `_faceNode`/`_faceTris` (the picked planar face).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PhotoCore.Editor;

namespace ThreeDCore.App;

public sealed partial class EditorWindow : Window
{
    /// <summary>
    /// Builds a label followed by three numeric fields. All three callbacks share the captured
    /// `cur`, so editing X and then Y keeps the new X, and every change passes the full vector to
    /// `set`.
    /// </summary>
    private static DockPanel Vec3Row(string label, Vector3 v, Action<Vector3> set, string unit = "")
    {
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        row.Children.Add(new TextBlock { Text = label + (unit.Length > 0 ? " " + unit : ""), Style = Ui.Style("Dim"), FontSize = 12, Width = 88, VerticalAlignment = VerticalAlignment.Center });
        var grid = new UniformGrid { Columns = 3 };
        var cur = v;
        grid.Children.Add(NumBox(v.X, x => { cur = new Vector3((float)x, cur.Y, cur.Z); set(cur); }, double.NaN));
        grid.Children.Add(NumBox(v.Y, y => { cur = new Vector3(cur.X, (float)y, cur.Z); set(cur); }, double.NaN));
        grid.Children.Add(NumBox(v.Z, z => { cur = new Vector3(cur.X, cur.Y, (float)z); set(cur); }, double.NaN));
        foreach (TextBox t in grid.Children) t.Margin = new Thickness(0, 0, 3, 0);
        row.Children.Add(grid);
        return row;
    }

    /// <summary>
    /// Commas become dots, so "2,5" parses as 2.5 under the invariant culture. Text that fails to
    /// parse, and values that are zero or negative, return `def`: "0" and "-1" both give `def`.
    /// </summary>
    internal static double NumValue(TextBox t, double def)
        => double.TryParse(t.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0 ? v : def;

    private void Rebuild() { _vp.Rebuild(); RefreshTree(); }

    /// <summary>
    /// Renders the viewport at its current size into a fixed file in the cache directory,
    /// overwriting the previous thumbnail, and returns that path. Each dimension is clamped to at
    /// least 1, because a viewport that has not been laid out has an ActualWidth of 0.
    /// </summary>
    private string WriteThumb()
    {
        var p = Path.Combine(ThreeDCore.Core.SceneStore.CacheDir, "print-thumb.png");
        Directory.CreateDirectory(ThreeDCore.Core.SceneStore.CacheDir);
        var rtb = new RenderTargetBitmap(Math.Max(1, (int)_vp.ActualWidth), Math.Max(1, (int)_vp.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        rtb.Render(_vp);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        using var fs = File.Create(p); enc.Save(fs);
        return p;
    }


    private void OnSelect(object? sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised while the tree is being rebuilt are ignored, so repopulating
        // the list does not re-select nodes.
        if (_building) return;
        // The item's Tag holds the node id; with no selected item or a non-string tag, null is
        // passed.
        _s.Select((_tree.SelectedItem as ListBoxItem)?.Tag as string);
    }

    private void OnSelectNode(string id) => _s.Select(id);

    /// <summary>Priame premiestnenie 3D uchopom.</summary>
    private void OnMoveNode(string id, Vector3 pos, bool final)
    {
        // Every drag step edits under the same per-node mergeKey with `light` set. On the final
        // step the history is broken, and the property panel is refreshed even if it was marked
        // stale.
        _s.Edit("Posunut", sc => { var n = sc.Find(id); if (n != null) n.Position = pos; }, mergeKey: "move:" + id, light: true);
        if (final) { _s.History.Break(); _propsStale = false; RefreshProps(); }
    }

    /// <summary>Zjemni geometriu. Ak je na povrchu namalovany filament alebo podpory,
    /// premapuju sa na novu siet. Vracia ci sa zjemnilo.</summary>
    private bool RefineNodeMesh(string nodeId, double target)
    {
        var node = _s.Scene.Find(nodeId);
        var mesh = node != null ? _s.MeshOf(node) : null;
        if (node == null || mesh == null) return false;
        // `srcOf` maps each triangle of the refined mesh to the index of the source triangle it
        // came from, and 300000 is passed as a cap.
        var refined = mesh.Refine((float)target, 300000, out var srcOf);
        // An unchanged triangle count is treated as nothing refined, so no mesh is kept and no
        // edit is made.
        if (refined.TriangleCount == mesh.TriangleCount) return false; // nie je co zjemnovat
        refined.Id = ThreeDCore.Core.Editing.NewId();
        _s.RegisterMesh(refined);
        var old = ThreeDCore.Core.Paint.Decode(node.FacePaint, mesh.TriangleCount);
        // Each new triangle inherits its source triangle's paint; a negative or out-of-range
        // source gets 0. For example, `srcOf` [0,0,1] with old paint [2,3] gives [2,2,3].
        var moved = old == null ? null : srcOf.Select(src => src >= 0 && src < old.Count ? old[src] : (byte)0).ToList();
        var oldSup = ThreeDCore.Core.Paint.Decode(node.FaceSupport, mesh.TriangleCount);
        var movedSup = oldSup == null ? null : srcOf.Select(src => src >= 0 && src < oldSup.Count ? oldSup[src] : (byte)0).ToList();
        _s.Edit("Zjemnit na malovanie", sc =>
        {
            var nd = sc.Find(nodeId); if (nd == null) return;
            nd.MeshId = refined.Id; nd.Source = null;
            // A node with no decodable paint or support data keeps its existing field unchanged.
            nd.FacePaint = moved != null ? ThreeDCore.Core.Paint.Encode(moved) : nd.FacePaint;
            nd.FaceSupport = movedSup != null ? ThreeDCore.Core.Paint.Encode(movedSup) : nd.FaceSupport;
        }, mergeKey: null, light: false);
        _status.Text = $"{node.Name}: siet zjemnena na {refined.TriangleCount:N0} trojuholnikov (kvoli malovaniu).";
        return true;
    }

    /// <summary>Stetec v rezime Sochat: posunie vrcholy v okoli bodu a okamzite prekresli tvar plynulo.</summary>
    private void OnSculpt(string nodeId, Vector3 center, Vector3 normal, bool final)
    {
        // The final call saves the mesh copy edited during this drag and clears `_sculptMeshId`,
        // so the next drag clones the mesh again.
        if (final)
        {
            // posledne potiahnutie: uloz dotknutu siet; novy potah = dalsi krok v historii
            if (_sculptMeshId != null && _s.Meshes.TryGetValue(_sculptMeshId, out var done))
                ThreeDCore.Core.SceneStore.SaveMesh(_s.Scene, done);
            _sculptMeshId = null;
            _s.History.Break();
            RefreshProps();
            return;
        }

        var node = _s.Scene.Find(nodeId);
        var mesh = node != null ? _s.MeshOf(node) : null;
        if (node == null || mesh == null) return;

        // Only the first step of a drag clones the mesh and records an edit; later steps modify
        // that copy in place without adding history entries.
        if (_sculptMeshId == null)
        {
            // prvy zasah tohto potiahnutia: dupne siet a odpoj ju od parametrickej definicie (Source -> null)
            var copy = mesh.Clone();
            copy.Id = ThreeDCore.Core.Editing.NewId();
            _s.RegisterMesh(copy);
            _sculptMeshId = copy.Id;
            _s.Edit("Sochat", sc => { var n = sc.Find(nodeId); if (n != null) { n.MeshId = copy.Id; n.Source = null; } }, mergeKey: "sculpt:" + nodeId, light: false);
            mesh = copy;
        }

        // Shift = opacny smer
        var amount = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -_vp.SculptAmount : _vp.SculptAmount;
        var result = ThreeDCore.Core.Sculpt.Push(mesh, center, normal, _vp.SculptRadius, amount);
        // aplikuj okamzite na existujucu siet a prekresli
        for (int i = 0; i < mesh.Positions.Count && i < result.Positions.Count; i++) mesh.Positions[i] = result.Positions[i];
        mesh.Normals.Clear();
        mesh.Normals.AddRange(result.Normals);
        _vp.InvalidateMesh(mesh.Id);
        _vp.Rebuild();
    }

    /// <summary>Malovanie vrstvou/podporou na tele (klik alebo tah). Maluje na Node.FacePaint,
    /// pri podporach na Node.FaceSupport. Final = koniec tahu (zapis do historie).</summary>
    private void OnPaintTriangle(string nodeId, IReadOnlyList<int> tris, bool final)
    {
        // Ending a stroke only breaks the history and refreshes the panel; no paint is applied.
        if (final) { _s.History.Break(); RefreshProps(); return; }
        var node = _s.Scene.Find(nodeId);
        var mesh = node != null ? _s.MeshOf(node) : null;
        if (node == null || mesh == null) return;
        // Values at or above PaintSupportEnforce select support painting, and lower values are
        // filament numbers.
        if (_vp.PaintExtruder >= Viewport.PaintSupportEnforce) // podporky na tlac
        {
            // Any other value in the support range maps to 0, which writes state 0 over the
            // stroked triangles.
            byte state = _vp.PaintExtruder switch { Viewport.PaintSupportEnforce => ThreeDCore.Core.Supports.Enforce, Viewport.PaintSupportBlock => ThreeDCore.Core.Supports.Block, _ => 0 };
            _s.Edit("Malovat podpory", sc =>
            {
                var nd = sc.Find(nodeId); if (nd == null) return;
                // When no data decodes, painting starts from all zeros sized to the mesh's
                // triangle count. Triangle indices outside that range are skipped.
                var cur = ThreeDCore.Core.Paint.Decode(nd.FaceSupport, mesh.TriangleCount) ?? Enumerable.Repeat((byte)0, mesh.TriangleCount).ToList();
                foreach (int t in tris) if (t >= 0 && t < cur.Count) cur[t] = state;
                nd.FaceSupport = ThreeDCore.Core.Paint.Encode(cur);
            }, mergeKey: "paintsup:" + nodeId, light: false);
            return;
        }

        _s.Edit("Malovat filament", sc =>
        {
            var nd = sc.Find(nodeId); if (nd == null) return;
            var cur = ThreeDCore.Core.Paint.Decode(nd.FacePaint, mesh.TriangleCount) ?? Enumerable.Repeat((byte)0, mesh.TriangleCount).ToList();
            // The current extruder number is cast to a byte and stored per triangle.
            foreach (int t in tris) if (t >= 0 && t < cur.Count) cur[t] = (byte)_vp.PaintExtruder;
            nd.FacePaint = ThreeDCore.Core.Paint.Encode(cur);
        }, mergeKey: "paint:" + nodeId, light: false);
    }

    /// <summary>Klik na trojuholnik vyberie celu rovinnu plochu okolo neho a zvyrazni ju.</summary>
    private void OnPickFace(string nodeId, int tri)
    {
        var node = _s.Scene.Find(nodeId);
        var mesh = node != null ? _s.MeshOf(node) : null;
        if (node == null || mesh == null) return;
        // The node is selected only if it is not already selected, avoiding a redundant selection
        // change.
        if (_s.SelectedId != nodeId) _s.Select(nodeId);
        _faceNode = nodeId;
        // The region grown from the clicked triangle is kept in fields for other handlers,
        // highlighted in the viewport, and its area is reported in the status text.
        _faceTris = ThreeDCore.Core.MeshOps.PlanarRegion(mesh, tri, 2f);
        _vp.SetHighlight(_faceNode, _faceTris);
        float area = ThreeDCore.Core.MeshOps.RegionInfo(mesh, _faceTris).area;
        _status.Text = $"Plocha: {_faceTris.Count} trojuholnikov, {area:0.#} mm2 (v mierke objektu) - nastav vzdialenost a zuzenie v liste, potom Vytiahnut.";
    }

    /// <summary>Ked fokus opusti panel vlastnosti, obnovi ho, ak medzitym zastaral.</summary>
    private void OnFocusChanged(object? sender, KeyboardFocusChangedEventArgs e)
    {
        // The check is deferred through the dispatcher so that Keyboard.FocusedElement reflects
        // the new focus target. A stale panel is rebuilt only once focus has left its text boxes,
        // so it is never rebuilt under the user's typing.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_propsStale) return;
            var tb = Keyboard.FocusedElement as TextBox;
            if (tb == null || !_props.IsAncestorOf(tb)) { _propsStale = false; RefreshProps(); }
        }));
    }

    private void OnSessionChanged()
    {
        RefreshTree();
        RefreshProps();
        _vp.UpdateSelection();
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        // Each dropped file is imported in order; drops that carry no file list are ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            foreach (var f in files) DoImport(f);
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e) => SaveAll();

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        _vp.Fit();
        // Both start flags are one-shot and are cleared when used, so reloading the window does
        // not repeat them.
        if (StartWithAnimation && _anim != null)
        {
            StartWithAnimation = false;
            _vp.MaterialView = true;
            if (_matBtn != null) _matBtn.Style = Ui.Style("Primary");
            _vp.Rebuild();
            _anim.Visibility = Visibility.Visible;
        }
        if (StartWithTemplates)
        {
            StartWithTemplates = false;
            // Opening the templates is queued so that it runs after the Loaded handler has
            // finished.
            Dispatcher.BeginInvoke(new Action(OpenTemplates));
        }
    }
}
