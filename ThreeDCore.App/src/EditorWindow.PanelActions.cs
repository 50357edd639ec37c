/*
 * Handlers behind the editor's property panel. A shared helper wires a text box so typed numbers
 * are committed on Enter, on focus loss or by wheel steps. Node actions are forwarded to `_s`.
 * Material and light changes each go through `_s.Edit` with an undo label, a lambda over the scene
 * and, for property edits, a key string built from a prefix, a property code and the target.
 * Material edits first pass the node through `Materials.Own`, and light edits create the default
 * lights when the scene has none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Microsoft.Win32;
using ThreeDCore.Core;

namespace ThreeDCore.App;

public sealed partial class EditorWindow : Window
{
    // Parsuje editovane textove pole (bez ohladu na kulturu) a hlasi zmenu.
    // Enter potvrdi, scroll krokuje (Shift = 10).
    private static void NumericField(TextBox tb, double value, Action<double> set)
    {
        // Commits only a parsed number that differs from the last committed value by more than
        // 1e-6, then remembers it, so Enter followed by focus loss calls `set` once; commas become
        // dots, so "1,5" gives 1.5, and unparseable text is left as typed without calling `set`.
        void Commit()
        {
            if (double.TryParse(tb.Text.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var n) &&
                Math.Abs(n - value) > 1e-6) { value = n; set(n); }
        }
        tb.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)   { Commit(); Keyboard.ClearFocus(); e.Handled = true; }
        };
        tb.LostFocus += (_, _) => Commit();
        tb.PreviewMouseWheel += (_, e) =>
        {
            // Returning without setting Handled lets the wheel scroll the panel when the box is
            // not focused.
            if (!tb.IsKeyboardFocused) return;   // scroll ladi aj obsah panela
            double step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
            if (double.TryParse(tb.Text.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var c))
            {
                // Wheel up adds and wheel down subtracts; with Shift held, "2.5" scrolled up
                // becomes 12.5.
                c += e.Delta > 0 ? step : -step;
                // At most three decimals are written back, so 1.23456 shows as "1.235", and Commit
                // parses that rounded text rather than the raw sum.
                tb.Text = c.ToString("0.###",
                    System.Globalization.CultureInfo.InvariantCulture);
                Commit();
            }
            // The wheel is consumed while focused even when the text did not parse.
            e.Handled = true;
        };
    }

    // ---- panel vlastností vybraného uzla ------------------------------------

    static string FilamentShare(KeyValuePair<int, int> kv, List<byte> faces) =>
        $"filament {kv.Key}: {kv.Value * 100d / faces.Count:0.#} % plosok";

    static bool UsesMaterial(Node n, Material m) => m.Id == n.MaterialId;

    void ClearFacePaint(string id) =>
        _s.Edit("Zmazat malovanie", sc => sc.Find(id).FacePaint = null, null, false);

    void ClearFaceSupport(string id) =>
        _s.Edit("Zmazat podpory", sc => sc.Find(id).FaceSupport = null, null, false);

    void PickTexture(string id)
    {
        var dlg = new OpenFileDialog { Filter = "Obrazky|*.png;*.jpg;*.jpeg;*.webp;*.bmp" };
        if (dlg.ShowDialog(this) == true) SetTexture(id, dlg.FileName);
    }

    void EditTexture(string id) => EditTextureInPhotoCore(id);

    void RemoveTexture(string id) =>
        _s.Edit("Bez textury", sc =>
        {
            // Clears the texture on the scene material matched by the node's `MaterialId`, without
            // going through `Materials.Own`, and does nothing when no material matches.
            var m = sc.Materials.FirstOrDefault(x => x.Id == sc.Find(id).MaterialId);
            if (m != null) m.Texture = null;
        }, null, false);

    void DuplicateNode(string id) => _s.Duplicate(id);

    void DropNode(string id) => _s.DropOnBed(id);

    void CenterNode(string id) => _s.CenterObject(id);

    void ToggleLock(string id, Node n) => _s.ToggleLock(id);

    void SetExtruder(string id, int k) => _s.SetExtruder(id, k);

    void ResizeNode(string id, Vector3 size, Vector3 v) => _s.SetSize(id, v.X, v.Y, v.Z);

    // ---- material ------------------------------------------------------------

    void ApplyMaterialPreset(string id, string v)
    {
        var preset = Materials.Presets.FirstOrDefault(x => x.Id == v);
        // An unknown preset id leaves the scene and status unchanged.
        if (preset == null) return;
        Materials.Apply(_s, id, preset);
        // The hint about the material toggle is appended only while the viewport's material view
        // is off.
        _status.Text = preset.Name + ": " + preset.Tip +
            (_vp.MaterialView ? "" : " (zapni Materialy v liste)");
    }

    void EditMaterial(string id, string label, Action<Material> op, string key) =>
        _s.Edit(label, sc =>
        {
            var node = sc.Find(id);
            // A missing node skips `op`; the edit key concatenates "mat:", the property code and
            // the node id, for example "mat:c" followed by the id.
            if (node != null) op(Materials.Own(sc, node));
        }, "mat:" + key + id, false);

    void SetMaterialColor(string id, string? c) =>
        EditMaterial(id, "Farba materialu", m => m.Color = c ?? "#FFFFFF", "c");

    void SetMaterialMetallic(string id, double v) =>
        EditMaterial(id, "Kovovost", m => m.Metallic = v, "m");

    void SetMaterialRoughness(string id, double v) =>
        EditMaterial(id, "Drsnost", m => m.Roughness = v, "r");

    void SetMaterialOpacity(string id, double v) =>
        EditMaterial(id, "Priehladnost", m => m.Opacity = v, "o");

    void SetMaterialEmissive(string id, double v) =>
        EditMaterial(id, "Samosvietenie", m => m.Emissive = v, "e");

    /// <summary>
    /// Tile size is rounded to whole millimetres.
    /// </summary>
    void SetMaterialTile(string id, double v) =>
        EditMaterial(id, "Opakovanie textury", m => m.TileMm = Math.Round(v), "t");

    void GenerateTexture(string id, ComboBox kinds)
    {
        // With no selection, `SelectedIndex` is -1 and is clamped to 0, so the first texture kind
        // is used.
        var kind = Materials.TextureKinds[Math.Max(0, kinds.SelectedIndex)].Id;
        // A fresh id per call gives each generated texture its own file name.
        var file = "textures/" + kind + "-" + Editing.NewId() + ".png";
        var node = _s.Scene.Find(id);
        // Falls back to white when the node is missing, has no material id or its material is not
        // in the list.
        var color = (node == null || node.MaterialId == null
            ? null
            : _s.Scene.Materials.FirstOrDefault(m => m.Id == node.MaterialId)?.Color) ?? "#FFFFFF";
        // The image file is written before the edit runs, so it exists even if the node is gone
        // when the lambda executes.
        Materials.Generate(kind, color, SceneStore.TexturePath(_s.Scene, file));
        _s.Edit("Textura " + kind, sc =>
        {
            var target = sc.Find(id);
            if (target == null) return;
            var m = Materials.Own(sc, target);
            m.Texture = file;
            // A 30 mm tile is set only when the current tile is not positive and the kind is not
            // "uvgrid".
            if (m.TileMm <= 0d && kind != "uvgrid") m.TileMm = 30d;
        }, null, false);
    }

    // ---- svetla --------------------------------------------------------------

    void EditLight(int k, string label, Action<SceneLight> op, string key) =>
        _s.Edit(label, sc =>
        {
            // The lights list is created from defaults on first use; an index beyond the list is
            // ignored.
            sc.Lights ??= Animator.DefaultLights();
            if (k < sc.Lights.Count) op(sc.Lights[k]);
        }, "light:" + key + k, false);

    void EnableLight(int k, CheckBox en) =>
        EditLight(k, "Zapnut svetlo", x => x.Enabled = en.IsChecked == true, "en");

    void DeleteLight(int k) =>
        _s.Edit("Zmazat svetlo", sc =>
        {
            sc.Lights ??= Animator.DefaultLights();
            // Removing a light shifts later lights down one index.
            if (k < sc.Lights.Count) sc.Lights.RemoveAt(k);
        }, null, false);

    void SetLightColor(int k, string? c) =>
        EditLight(k, "Farba svetla", x => x.Color = c ?? "#FFFFFF", "c");

    void SetLightIntensity(int k, double v) =>
        EditLight(k, "Sila svetla", x => x.Intensity = v, "i");

    /// <summary>
    /// Azimuth, elevation, range and spot angle are rounded to whole numbers before being stored.
    /// </summary>
    void SetLightAzimuth(int k, double v) =>
        EditLight(k, "Smer svetla", x => x.Azimuth = Math.Round(v), "az");

    void SetLightElevation(int k, double v) =>
        EditLight(k, "Vyska svetla", x => x.Elevation = Math.Round(v), "el");

    void SetLightPosition(int k, Vector3 v) =>
        EditLight(k, "Poloha svetla", x => x.Position = v, "p");

    void SetLightRange(int k, double v) =>
        EditLight(k, "Dosah svetla", x => x.Range = Math.Round(v), "r");

    void SetLightSpotAngle(int k, double v) =>
        EditLight(k, "Kuzel reflektora", x => x.SpotAngle = Math.Round(v), "sa");
}
