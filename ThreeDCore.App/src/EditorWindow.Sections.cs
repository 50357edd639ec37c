/*
 * Builds three parts of the editor's properties panel: the dimension rows for a primitive, the
 * material editor and the lights and background section. It also holds helpers for importing
 * textures and for numeric text rows. Each row shows a value read from `_s.Scene` when the section
 * is built. Primitive rows pass a change to the caller's `rebuild` callback along with a short
 * key. Material and light rows call the `Set*` methods with the node id or light index, and other
 * rows go through `_s.Edit`. A texture is copied into the scene's texture folder under a fresh id
 * and attached to the node as a new material.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using ThreeDCore.Core;
using PhotoCore.Editor;
using Material = ThreeDCore.Core.Material;

namespace ThreeDCore.App;

public sealed partial class EditorWindow : Window
{
    /// <summary>Dimension rows for a primitive; thread/bolt/nut also get a hardware-size dropdown.</summary>
    private void MechRows(Primitive p, string kind,
        Action<Action<Primitive>, string?> rebuild)
    {
        // Threads, bolts and nuts share the ISO size dropdown and the diameter, pitch and height
        // rows, and `kind` picks the extra rows after them.
        if (kind is "thread" or "bolt" or "nut")
        {
            // Each option uses the size name as its value and a label with the pitch in invariant
            // culture with at most two decimals, so a pitch of 1.25 shows as "1.25" and a pitch of
            // 1 shows as "1".
            var opts = IsoSizes.Select(s => (s.Name, $"{s.Name} (stupanie {s.Pitch.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)})")).ToList();
            // Finds the ISO size whose diameter (Nominal is divided by 2 to compare with Radius) and
            // pitch both match the part within tolerance. If nothing matches, Name of the default
            // tuple is null, so the dropdown falls back to the empty "custom" entry.
            var cur = IsoSizes.FirstOrDefault(s => Math.Abs(s.Nominal / 2 - p.Radius) < 0.01
                && Math.Abs(s.Pitch - p.Pitch) < 0.001).Name;
            // The empty-valued "custom" entry goes last. It is the selection when the part's
            // dimensions match no ISO size.
            opts.Add(("", "vlastny"));
            _props.Children.Add(Ui.ComboRow("Velkost", opts, cur ?? "", v =>
            {
                // Picking the custom entry changes nothing, so the current hand-entered dimensions
                // stay as they are.
                if (v.Length == 0) return;
                var len = p.Kind == "nut" ? 0 : p.Height; // keep the model's current length
                // Bevel is saved before ApplyIso and written back after it. The nut clearance,
                // edited below as "Vola" and stored in Bevel, therefore survives a size change.
                rebuild(q => { var bev = q.Bevel; ApplyIso(q, v, len); q.Bevel = bev; }, "iso");
            }));
            // The row shows the diameter, but the part stores a radius. Input is raised to at
            // least 1 before halving, so entering 0.4 gives a radius of 0.5.
            _props.Children.Add(NumRow("Priemer", p.Radius * 2, v => rebuild(q => q.Radius = Math.Max(1, v) / 2, "d")));
            // Pitch is clamped to the range 0.2 to 10 mm.
            _props.Children.Add(NumRow("Stupanie", p.Pitch, v => rebuild(q => q.Pitch = Math.Clamp(v, 0.2, 10), "pitch")));
            // Height holds the nut's thickness or the threaded length, and only the label changes
            // with the kind.
            _props.Children.Add(NumRow(kind == "nut" ? "Vyska" : "Dlzka", p.Height, v => rebuild(q => q.Height = Math.Max(1, v), "h")));
            // Width is the across-flats wrench size, of the nut body for a nut and of the head for
            // a bolt, with a minimum of 2.
            if (kind is "bolt" or "nut")
                _props.Children.Add(NumRow(kind == "nut" ? "Sirka (kluc)" : "Hlava - kluc", p.Width,
                    v => rebuild(q => q.Width = Math.Max(2, v), "w")));
            // For a bolt, Depth holds the head height.
            if (kind == "bolt")
                _props.Children.Add(NumRow("Hlava - vyska", p.Depth, v => rebuild(q => q.Depth = Math.Max(1, v), "hd")));
            // For a nut, Bevel stores the printing clearance, clamped to the range 0 to 1.
            if (kind == "nut")
                _props.Children.Add(NumRow("Vola", p.Bevel, v => rebuild(q => q.Bevel = Math.Clamp(v, 0, 1), "clr")));
            _props.Children.Add(Ui.Dim(kind == "nut"
                ? "Vola 0,15-0,3 mm podla tlaciarne; tlac s vrstvou 0,1-0,15 mm, matica lezi na ploche."
                : "Metricky zavit ISO, pravotocivy. Tlac nastojato, vrstva 0,1-0,15 mm; M3/M4 su na hranici toho, co FDM vytlaci."));
        }
        else if (kind == "spring")
        {
            // For a spring, Radius is the coil radius and Radius2 is the wire radius.
            _props.Children.Add(NumRow("Polomer vinutia", p.Radius, v => rebuild(q => q.Radius = Math.Max(1, v), "r")));
            _props.Children.Add(NumRow("Polomer drotu", p.Radius2, v => rebuild(q => q.Radius2 = Math.Clamp(v, 0.3, 20), "r2")));
            _props.Children.Add(NumRow("Stupanie", p.Pitch, v => rebuild(q => q.Pitch = Math.Max(0.5, v), "pitch")));
            _props.Children.Add(NumRow("Zavity", p.Turns, v => rebuild(q => q.Turns = Math.Clamp(v, 0.25, 100), "turns")));
            // The value is clamped first and then cast to int, which truncates, so 12.7 becomes 12
            // segments.
            _props.Children.Add(NumRow("Segmenty", p.Segments, v => rebuild(q => q.Segments = (int)Math.Clamp(v, 8, 128), "seg")));
            // This hint states a rule that the rows do not enforce. The pitch row itself applies
            // only its 0.5 minimum.
            _props.Children.Add(Ui.Dim("Stupanie aspon 2x polomer drotu + 0,4 mm (zavity sa nesmu dotykat)."));
        }
        else
        {
            // Every other kind gets radius, height and segment count. A tube also gets an inner
            // radius and may use up to 256 segments instead of 64.
            _props.Children.Add(NumRow(kind == "tube" ? "Vonk. polomer" : "Polomer", p.Radius, v => rebuild(q => q.Radius = Math.Max(0.5, v), "r")));
            if (kind == "tube")
                _props.Children.Add(NumRow("Vnut. polomer", p.Radius2, v => rebuild(q => q.Radius2 = Math.Max(0.1, v), "r2")));
            _props.Children.Add(NumRow("Vyska", p.Height, v => rebuild(q => q.Height = Math.Max(0.2, v), "h")));
            _props.Children.Add(NumRow(kind == "tube" ? "Segmenty" : "Pocet stran", p.Segments,
                v => rebuild(q => q.Segments = (int)Math.Clamp(v, 3, kind == "tube" ? 256 : 64), "seg")));
        }
    }

    private void BuildMaterialSection(Node n)
    {
        var id = n.Id;
        // `mat` is null when the node has no MaterialId or the id is not in the scene's list. The
        // rows then show their defaults: metallic 0, roughness 0.6, opacity 1, emissive 0 and the
        // filament colour.
        var mat = n.MaterialId != null ? _s.Scene.Materials.FirstOrDefault(m => m.Id == n.MaterialId) : null;
        _props.Children.Add(Ui.Header("Material (render a animacia)"));
        var ids = Materials.Presets.Select(p => (p.Id, p.Name)).ToList();

        // The placeholder at index 0 has an empty value. Its label names the node's own material
        // if it has one, and otherwise says the filament colour is used.
        ids.Insert(0, ("", mat != null ? "Vlastny: " + mat.Name : "Farba filamentu"));
        // The combo is created with "" selected, so it always shows the placeholder instead of the
        // last preset applied.
        _props.Children.Add(Ui.ComboRow("Predvolba", ids, "", v =>
            {
                // Choosing the placeholder is ignored; only a real preset applies. Every setter below
                // edits the node's own material (Materials.Own), found by its MaterialId.
                if (v.Length > 0) ApplyMaterialPreset(id, v);
            }));

        _props.Children.Add(Ui.ColorRow("Farba", mat?.Color ?? Export.FilamentColor(_s.Scene, n), v => SetMaterialColor(id, v)));

        _props.Children.Add(Ui.SliderRow("Kovovost", 0, 1, mat?.Metallic ?? 0, (v, _) => SetMaterialMetallic(id, v), Ui.Pct, 0.05));

        _props.Children.Add(Ui.SliderRow("Drsnost", 0, 1, mat?.Roughness ?? 0.6, (v, _) => SetMaterialRoughness(id, v), Ui.Pct, 0.05));

        // The opacity slider starts at 0.05, so a material cannot be made fully invisible from
        // this row.
        _props.Children.Add(Ui.SliderRow("Priehladnost", 0.05, 1, mat?.Opacity ?? 1, (v, _) => SetMaterialOpacity(id, v), Ui.Pct, 0.05));

        _props.Children.Add(Ui.SliderRow("Svietenie", 0, 1, mat?.Emissive ?? 0, (v, _) => SetMaterialEmissive(id, v), Ui.Pct, 0.05));

        // texture
        var row = new WrapPanel();
        var kinds = new ComboBox { Width = 130, Margin = new Thickness(0, 0, 6, 4) };
        foreach (var k in Materials.TextureKinds) kinds.Items.Add(k.Name);
        // The first texture kind is preselected so the button always has a kind to use.
        kinds.SelectedIndex = 0;
        row.Children.Add(kinds);
        row.Children.Add(Ui.Btn("Vytvorit texturu", () =>
        {
            // The procedural image is written at 1024×1024 to a uniquely named file in the cache
            // folder. It is imported only if CreateProcedural returns non-null, and SetTexture
            // then copies it into the scene.
            var path = Path.Combine(SceneStore.CacheDir, "tex-" + Editing.NewId() + ".png");
            Directory.CreateDirectory(SceneStore.CacheDir);
            // Math.Max turns a SelectedIndex of -1 into 0, so an empty selection falls back to the
            // first kind.
            var kind = Materials.TextureKinds[Math.Max(0, kinds.SelectedIndex)].Id;
            if (PhotoCoreApi.CreateProcedural(this, kind, 1024, 1024, path) != null) SetTexture(id, path);
        }, false, "Procedurna textura vo farbe materialu"));
        _props.Children.Add(row);
        _props.Children.Add(Ui.SliderRow("Textura po mm", 0, 200, mat?.TileMm ?? 0, (v, _) =>
            // The value is rounded to whole millimetres before storing. Zero means the model's own
            // UV mapping is used, as the formatter shows.
            SetMaterialTile(id, v), v => v < 0.5 ? "UV modelu" : Math.Round(v) + " mm", 1));
        _props.Children.Add(Ui.Dim("Drsnost: 0 = zrkadlovy odlesk, 1 = matne. Kov berie farbu do odlesku. Textura po mm = kubicka projekcia (aj STL bez UV); 0 = UV z modelu (kvader, valec, gula)."));
    }

    private void BuildLightsSection()
    {
        _props.Children.Add(Ui.Header("Svetla (zobrazenie Materialy)"));
        var presets = new WrapPanel();
        // Each preset button replaces the whole light list with Animator.LightPreset as one edit
        // named after the preset.
        foreach (var (pid, name) in new[] { ("studio", "Studio"), ("sun", "Slnko"), ("evening", "Vecer"), ("neon", "Neon"), ("spot", "Reflektor") })
            presets.Children.Add(Ui.Btn(name, () => _s.Edit("Svetla: " + name,
                sc => sc.Lights = Animator.LightPreset(pid))));
        foreach (var c in presets.Children.OfType<Button>()) c.Margin = new Thickness(0, 0, 4, 4);
        _props.Children.Add(presets);

        // With no lights stored, the rows show the defaults; the light edits (EditorWindow.PanelActions.cs)
        // store the default list first and index by position.
        var lights = _s.Scene.Lights ?? Animator.DefaultLights();
        if (_s.Scene.Lights == null)
            _props.Children.Add(Ui.Dim("Predvolene studiove svetla (3 body: okolie, hlavne, doplnkove). Uprava vytvori vlastne."));

        // `k` copies `i` so each handler captures its own index. Without the copy, every handler
        // would see the loop's final value.
        for (int i = 0; i < lights.Count; i++)
        {
            int k = i;
            var l = lights[i];
            var head = new DockPanel { Margin = new Thickness(0, 8, 0, 2) };
            var cb = new CheckBox { IsChecked = l.Enabled, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
            // The handler gets the checkbox so EnableLight can read its new checked state.
            cb.Click += (_, _) => EnableLight(k, cb);
            DockPanel.SetDock(cb, Dock.Left);
            head.Children.Add(cb);
            var del = Ui.Btn("x", () => DeleteLight(k), false, "Zmazat svetlo");
            DockPanel.SetDock(del, Dock.Right);
            head.Children.Add(del);
            head.Children.Add(new TextBlock
            {
                Text = l.Name + "  (" + KindName(l.Kind) + ")",
                FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            });
            _props.Children.Add(head);
            // A disabled light shows only its header row with the toggle and delete button.
            if (!l.Enabled) continue;

            // If the colour row passes null, the light keeps its current colour.
            _props.Children.Add(Ui.ColorRow("Farba", l.Color, v => SetLightColor(k, v ?? l.Color)));
            _props.Children.Add(Ui.SliderRow("Sila", 0, 2, l.Intensity, (v, _) => SetLightIntensity(k, v), Ui.Pct, 0.05));
            // Directional lights and spots get a direction, points and spots get a position and
            // range, and only spots get a cone angle. Ambient lights show just colour and
            // strength.
            if (l.Kind is "directional" or "spot")
            {
                _props.Children.Add(Ui.SliderRow("Smer (azimut)", 0, 360, l.Azimuth, (v, _) => SetLightAzimuth(k, v), Ui.Deg, 1));
                _props.Children.Add(Ui.SliderRow("Vyska", -10, 90, l.Elevation, (v, _) => SetLightElevation(k, v), Ui.Deg, 1));
            }
            if (l.Kind is "point" or "spot")
            {
                _props.Children.Add(Vec3Row("Poloha", l.Position, v => SetLightPosition(k, v), ""));
                _props.Children.Add(Ui.SliderRow("Dosah", 50, 2000, l.Range, (v, _) => SetLightRange(k, v), v => Math.Round(v) + " mm", 10));
            }
            if (l.Kind == "spot")
                _props.Children.Add(Ui.SliderRow("Kuzel", 5, 90, l.SpotAngle, (v, _) => SetLightSpotAngle(k, v), Ui.Deg, 1));
        }

        var add = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // If no lights are stored, the defaults are stored first, so the new light is appended
        // after them and the positions shown above stay valid.
        foreach (var (kind, name) in new[] { ("directional", "+ Smerove"), ("point", "+ Bodove"), ("spot", "+ Reflektor"), ("ambient", "+ Okolie") })
            add.Children.Add(Ui.Btn(name, () => _s.Edit("Pridat svetlo", sc =>
            {
                (sc.Lights ??= Animator.DefaultLights()).Add(new SceneLight
                {
                    Id = Editing.NewId(), Name = KindName(kind), Kind = kind,
                    Color = kind == "ambient" ? "#404048" : "#FFFFFF",
                    Position = new System.Numerics.Vector3(0, -120, 120), Elevation = kind == "spot" ? 45 : 50,
                });
            })));
        foreach (var c in add.Children.OfType<Button>()) c.Margin = new Thickness(0, 0, 4, 4);
        _props.Children.Add(add);
        _props.Children.Add(Ui.Dim("Okolie = rovnomerne svetlo (bez tienov), smerove = slnko (len smer), bodove = ziarovka (poloha, slabne s dosahom), reflektor = kuzel. Svetla sa prejavia v zobrazeni Materialy a v exporte animacie."));

        _props.Children.Add(Ui.Header("Pozadie renderu"));
        // A null colour falls back to the dark default background.
        _props.Children.Add(Ui.ColorRow("Farba", _s.Scene.Background, c => _s.Edit("Pozadie", sc => sc.Background = c ?? "#14171E")));
    }

    /// <summary>
    /// Any kind that is not matched, including "directional", is named "smerove".
    /// </summary>
    private static string KindName(string k) => k switch
    {
        "ambient" => "okolie", "point" => "bodove", "spot" => "reflektor", _ => "smerove",
    };

    private void SetOverride(string id, string key, string value) => _s.SetOverride(id, key, value);

    /// <summary>
    /// Degrees become quarter turns for Rotate90, so 90 gives 1, -180 gives -2 and 45 gives 0.5.
    /// </summary>
    private void Rot(string id, int axis, float deg) => _s.Rotate90(id, axis, deg / 90);

    /// <summary>
    /// Copies the image into the scene under `textures/` with a new id and its extension in lower
    /// case, so "photo.JPG" becomes ".jpg". It then adds a white material carrying that texture and
    /// points the node at it.
    /// </summary>
    private void SetTexture(string id, string imagePath)
    {
        try
        {
            var rel = "textures/" + Editing.NewId() + Path.GetExtension(imagePath).ToLowerInvariant();
            var dest = SceneStore.TexturePath(_s.Scene, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // An existing file at the destination is overwritten. The node's previous material is
            // not removed from the list here.
            File.Copy(imagePath, dest, true);
            _s.Edit("Textura", sc =>
            {
                var n = sc.Find(id);
                var m = new Material { Id = Editing.NewId(), Name = n.Name, Color = "#FFFFFF", Texture = rel };
                sc.Materials.Add(m);
                n.MaterialId = m.Id;
            });
        }
        catch (Exception ex) { _status.Text = "Textura zlyhala: " + ex.Message; }
    }

    private void EditTextureInPhotoCore(string id)
    {
        var n = _s.Scene.Find(id);
        var m = n.MaterialId != null ? _s.Scene.Materials.FirstOrDefault(x => x.Id == n.MaterialId) : null;
        var src = Path.Combine(SceneStore.CacheDir, "tex-" + Editing.NewId() + ".png");
        Directory.CreateDirectory(SceneStore.CacheDir);
        string? path;
        // An existing texture file opens for editing, and the result goes to a new cache file. A
        // node without one gets a blank 1024×1024 canvas. In both cases a saved result is imported
        // through SetTexture as a fresh copy with a new material.
        if (m?.Texture != null && File.Exists(SceneStore.TexturePath(_s.Scene, m.Texture)))
            path = PhotoCoreApi.EditImage(this, SceneStore.TexturePath(_s.Scene, m.Texture), src, n.Name + " - textura") ? src : null;
        else
            path = PhotoCoreApi.CreateImage(this, 1024, 1024, src, n.Name + " - textura");
        if (path != null && File.Exists(path)) SetTexture(id, path);
    }

    private static DockPanel NumRow(string label, double value, Action<double> set)
    {
        // The label takes a fixed 88 pixels, and the number box, as the last child, fills the rest
        // of the row.
        var d = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        d.Children.Add(new TextBlock { Text = label, Style = Ui.Style("Dim"), FontSize = 12, Width = 88, VerticalAlignment = VerticalAlignment.Center });
        d.Children.Add(NumBox(value, set));
        return d;
    }

    private static TextBox NumBox(double value, Action<double> set, double width = double.NaN)
    {
        // The text uses invariant culture with at most three decimals, so 2.5 shows as "2.5" and
        // 1.23456 as "1.235". A NaN width leaves the box to size itself.
        var tb = new TextBox { Text = value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), Width = width, TextAlignment = TextAlignment.Center };
        NumericField(tb, value, set);
        return tb;
    }
}
