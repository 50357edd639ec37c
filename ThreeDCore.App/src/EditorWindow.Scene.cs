/*
 * Implements the editor window's scene commands: importing SVG outlines as extruded meshes and 3D
 * model files, renaming, exporting, deleting the selected node, and rebuilding the object list.
 * Every command works through the session `_s`, and scene changes go through labelled `_s.Edit`
 * calls. Import and export failures are caught and shown in `_status`. `RefreshTree` rebuilds one
 * list row per node from `_s.Scene.Nodes`.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ThreeDCore.Core;
using ClipCore.Media;
using ClipCore.Services;
using PhotoCore.Editor;

namespace ThreeDCore.App;

public sealed partial class EditorWindow : Window
{
    void AddSvg()
    {
        var d = new OpenFileDialog { Filter = "SVG|*.svg" };
        if (d.ShowDialog(this) != true) return;
        var width = Dialogs.Prompt(this, "Sirka v mm", "60");
        // Commas become dots so either decimal separator parses under the invariant culture, e.g.
        // "2,5" gives 2.5. Cancel, unparsable text, zero or a negative value ends the command with
        // no message.
        if (width is null || !double.TryParse(width.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var w) || w <= 0) return;
        var height = Dialogs.Prompt(this, "Vyska (hrubka) v mm", "3");
        if (height is null || !double.TryParse(height.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var h) || h <= 0) return;
        try
        {
            // The outline is scaled to width `w` in mm, then extruded to thickness `h`.
            var flat = ImportArt.SvgFlat(d.FileName, w);
            var mesh = Primitives.Extrude(flat, (float)h);
            _s.AddMesh(mesh, Path.GetFileNameWithoutExtension(d.FileName), 1);
            _status.Text = $"SVG: {mesh.TriangleCount:N0} trojuholnikov.";
            _vp.Fit();
        }
        catch (Exception ex) { _status.Text = "SVG zlyhalo: " + ex.Message; Log.Error("editor", "svg", ex.ToString()); }
    }

    void DoImport(string path)
    {
        try
        {
            // `Import.File` returns the added objects; only their count is reported.
            var added = Import.File(_s, path);
            _status.Text = $"Importovane: {added.Count} objekt(ov) z {Path.GetFileName(path)}";
            _vp.Fit();
        }
        catch (Exception ex) { _status.Text = "Import zlyhal: " + ex.Message; Log.Error("editor", "import zlyhal", ex.ToString()); }
    }

    void ImportDialog()
    {
        var d = new OpenFileDialog { Filter = "3D modely|*.stl;*.obj;*.3mf", Multiselect = true };
        // Each file is imported separately, and `DoImport` catches its own errors, so one failing
        // file does not stop the rest.
        if (d.ShowDialog(this) == true) foreach (var f in d.FileNames) DoImport(f);
    }

    void RenameScene()
    {
        var name = Dialogs.Prompt(this, "Premenovat scenu", _s.Scene.Name);
        // A cancelled prompt (null) or a blank name leaves the scene name unchanged.
        if (string.IsNullOrWhiteSpace(name)) return;
        _s.Rename(name.Trim());
        _title.Text = _s.Scene.Name;
        Title = $"3DCore - {_s.Scene.Name}";
    }

    void DoExport()
    {
        var d = new SaveFileDialog { Filter = "3MF (objekty + filamenty)|*.3mf|STL (jeden mesh)|*.stl|OBJ|*.obj|3DCore balik|*.3dcore",
            FileName = Export.Sanitize(_s.Scene.Name), InitialDirectory = SceneStore.ExportsDir };
        // The exports folder is created before the dialog opens so that `InitialDirectory` exists.
        Directory.CreateDirectory(SceneStore.ExportsDir);
        if (d.ShowDialog(this) != true) return;
        try
        {
            // The extension is matched case-insensitively. A package first saves the session and
            // then writes `_s.Scene`; every other extension goes to `Export.Write`.
            if (d.FileName.EndsWith(".3dcore", StringComparison.OrdinalIgnoreCase)) { _s.Save(); SceneStore.ExportPackage(_s.Scene, d.FileName); }
            else Export.Write(_s, d.FileName);
            _status.Text = "Exportovane: " + d.FileName;
        }
        catch (Exception ex) { _status.Text = "Export zlyhal: " + ex.Message; }
    }

    void DeleteSelected()
    {
        var n = _s.Selected; if (n is null) return;
        // The removal uses the node's id captured here, and the selection is cleared after the
        // edit.
        _s.Edit("Zmazat " + n.Name, scene => Editing.Remove(scene, n.Id));
        _s.Select(null);
    }

    void RefreshTree()
    {
        // The flag stays set while the list is cleared and refilled, including while
        // `SelectedItem` is assigned below.
        _building = true;
        _tree.Items.Clear();
        foreach (var n in _s.Scene.Nodes)
        {
            var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
            var eye = new TextBlock
            {
                Text = n.Visible ? "\uE7B3" : "\uED1A", FontFamily = (FontFamily)FindResource("IconFont"),
                FontSize = 13, Width = 20, VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand, Foreground = n.Visible ? Ui.Brush("Text") : Ui.Brush("TextDim"),
            };
            eye.MouseLeftButtonUp += (_, e) =>
            {
                // Marking the event handled stops the click from being processed further by the
                // row's parent elements.
                e.Handled = true;
                // The edit flips the node found by id in the edited scene. It uses `n.Visible` as
                // read at click time.
                _s.Edit(n.Visible ? "Skryt" : "Ukazat", scene => scene.Find(n.Id).Visible = !n.Visible);
            };
            // Unknown volume types get no suffix.
            var typemark = n.VolumeType switch { "modifier" => "  (modifikator)", "negative" => "  (negativ)",
                "support_blocker" => "  (bez podpor)", "support_enforcer" => "  (podpory)", _ => "" };
            var dot = new Border
            {
                Width = 12, Height = 12, CornerRadius = new CornerRadius(3),
                Margin = new Thickness(4, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Viewport.ParseColor(Export.FilamentColor(_s.Scene, n))),
                ToolTip = "Filament " + n.Extruder,
            };
            var name = new TextBlock
            {
                Text = n.Name + typemark, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = n.Visible ? Ui.Brush("Text") : Ui.Brush("TextDim"),
                Margin = new Thickness(n.ParentId is not null && _s.Scene.Find(n.ParentId) is not null ? 12 : 0, 0, 0, 0),
            };
            var tris = new TextBlock
            {
                Text = _s.MeshOf(n) is { } mm ? (mm.TriangleCount >= 1000 ? $"{mm.TriangleCount / 1000}k" : mm.TriangleCount.ToString()) : "",
                Style = Ui.Style("Dim"), FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0),
            };
            DockPanel.SetDock(eye, Dock.Left); DockPanel.SetDock(dot, Dock.Left); DockPanel.SetDock(tris, Dock.Right);
            // The name is added last so it fills the space left between the docked eye, dot and
            // count.
            row.Children.Add(eye); row.Children.Add(dot); row.Children.Add(tris); row.Children.Add(name);
            // `Tag` holds the node id, which links the row back to its scene node.
            var item = new ListBoxItem { Content = row, Tag = n.Id, Padding = new Thickness(8, 4, 8, 4) };
            _tree.Items.Add(item);
            // Restores the session's selection in the rebuilt list.
            if (n.Id == _s.SelectedId) _tree.SelectedItem = item;
        }
        _building = false;
    }
}
