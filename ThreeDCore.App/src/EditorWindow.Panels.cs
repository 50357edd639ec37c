/*
 * Rebuilds the property panel `_props` from scratch for whatever `_s.Selected` currently is. With
 * nothing selected it shows a scene summary and the lights section. With a node selected it stacks
 * sections for name, filament, transform, size, primitive parameters, part type, paint and support
 * stats, material, texture, actions and mesh statistics. Every control's callback captures the
 * node id rather than the node and routes edits through `_s`, so the callbacks keep targeting the
 * same node when the panel is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ThreeDCore.Core;
using PhotoCore.Editor;

namespace ThreeDCore.App;

public sealed partial class EditorWindow
{
    /// <summary>
    /// Clearing first means each call produces a full rebuild, so calling it repeatedly never
    /// duplicates rows.
    /// </summary>
    private void RefreshProps()
    {
        _props.Children.Clear();
        // A null selection takes the scene-summary path and returns early, so none of the
        // per-object sections below are built.
        var n = _s.Selected;
        if (n == null)
        {
            _props.Children.Add(Ui.Header("Scena"));
            _props.Children.Add(Ui.Dim($"{_s.Scene.Nodes.Count} objektov. Klikni na objekt v 3D alebo v zozname; + Pridat = nove teleso, Import = STL/OBJ/3MF."));
            var b = Editing.SceneBounds(_s.Scene);
            // Width and depth are printed as max minus min, while height is printed as `max.Z`
            // alone, which measures it from Z = 0.
            if (b != null) _props.Children.Add(Ui.Dim($"Rozmer sceny: {b.Value.max.X - b.Value.min.X:0.#} x {b.Value.max.Y - b.Value.min.Y:0.#} x {b.Value.max.Z:0.#} mm"));
            BuildLightsSection();
            return;
        }
        // The callbacks below use this id, so they look the node up again through `_s` instead of
        // holding the `n` instance.
        var id = n.Id;
        _props.Children.Add(Ui.Header("Objekt"));
        _props.Children.Add(Ui.TextRow("Nazov", n.Name, v => _s.RenameNode(id, v)));
        // filament objektu = extruder pre svoj obsah (mapa Object -> Extruders)
        var fg = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 4, 0, 2) };
        fg.Children.Add(new TextBlock { Text = "Filament", Style = Ui.Style("Dim"), FontSize = 12, Width = 88, VerticalAlignment = VerticalAlignment.Center });
        var fsw = new StackPanel { Orientation = Orientation.Horizontal };
        // Filament buttons are numbered from 1 to match `n.Extruder`. With three filaments you get
        // buttons 1, 2 and 3, and the one equal to the node's extruder is drawn bold with a 2 px
        // white border.
        for (int fi = 1; fi <= _s.Scene.Printer.Filaments.Count; fi++)
        {
            // The loop variable is copied into `k` so each Click lambda captures its own number
            // rather than the shared `fi`.
            int k = fi;
            var f = _s.Scene.Printer.Filaments[k - 1];
            var bt = new System.Windows.Controls.Button
            {
                Content = k.ToString(), Width = 30, Height = 26, Margin = new Thickness(0, 0, 4, 0), Padding = new Thickness(0),
                Background = new System.Windows.Media.SolidColorBrush(Viewport.ParseColor(f.Color)),
                Foreground = System.Windows.Media.Brushes.Black,
                FontWeight = n.Extruder == k ? FontWeights.Bold : FontWeights.Normal,
                BorderThickness = new Thickness(n.Extruder == k ? 2 : 0), BorderBrush = System.Windows.Media.Brushes.White,
                ToolTip = $"Filament {k}: {f.Type} {f.Color}"
            };
            bt.Click += (_, _) => _s.SetExtruder(id, k);
            fsw.Children.Add(bt);
        }
        fg.Children.Add(fsw);
        _props.Children.Add(fg);
        _props.Children.Add(Ui.Header("Poloha (mm)"));
        // Each Vec3Row passes only its own vector to `SetTransform` and nulls for the other two,
        // so editing position leaves rotation and scale untouched.
        _props.Children.Add(Vec3Row("Pozicia", n.Position, v => _s.SetTransform(id, v, null, null), ""));
        _props.Children.Add(Vec3Row("Otocenie", n.RotationDeg, v => _s.SetTransform(id, null, v, null), " "));
        _props.Children.Add(Vec3Row("Mierka", n.Scale, v => _s.SetTransform(id, null, null, v), "x"));
        // The size row appears only when `_s.Bounds` returns a box. The size is the box extent
        // (max minus min), and all three entered components are handed to `SetSize`.
        var bnd = _s.Bounds(n);
        if (bnd != null)
        {
            // relativne ovladanie: zadas si skutocny rozmer objektu
            var size = bnd.Value.max - bnd.Value.min;
            _props.Children.Add(Vec3Row("Rozmer", size, v => _s.SetSize(id, v.X, v.Y, v.Z), ""));
            _props.Children.Add(Ui.Dim("Rozmer = cela velkost objektu; zmena jednej osi skaluje rovnomerne."));
        }
        var rot = new StackPanel { Orientation = Orientation.Horizontal };
        rot.Children.Add(Ui.Btn("X +90", () => _s.Rotate90(id, 0)));
        rot.Children.Add(Ui.Btn("Y +90", () => _s.Rotate90(id, 1)));
        // The Z button reuses `Rotate90` with a factor of 0.5f, matching its +45 label.
        rot.Children.Add(Ui.Btn("Z +45", () => _s.Rotate90(id, 2, 0.5f)));
        rot.Children.Add(Ui.Btn("Zrkadlo X", () => _s.Mirror(id, 0)));
        _props.Children.Add(rot);

        var p = n.Source;
        if (p != null)
        {
            _props.Children.Add(Ui.Header("Parametre telesa"));
            var kind = p.Kind;
            // The listed mechanical kinds get their parameter rows from `MechRows`; box and plane
            // get width and depth here instead.
            bool mech = kind is "prism" or "pyramid" or "tube" or "bolt" or "spring" or "thread" or "nut";
            if (mech) MechRows(p, kind, (f, m) => _s.EditPrimitive(id, f, m));
            else if (kind is "box" or "plane")
            {
                _props.Children.Add(NumRow("Sirka", p.Width, v => _s.EditPrimitive(id, pp => pp.Width = v)));
                _props.Children.Add(NumRow("Hlbka", p.Depth, v => _s.EditPrimitive(id, pp => pp.Depth = v)));
            }
            // The combined pattern limits the height row to box, cylinder, cone and text. The
            // leading exclusion of the mechanical kinds does not remove any of those four.
            if (kind is not ("prism" or "pyramid" or "tube" or "bolt" or "spring" or "thread" or "nut") && kind is "box" or "cylinder" or "cone" or "text")
                _props.Children.Add(NumRow("Vyska", p.Height, v => _s.EditPrimitive(id, pp => pp.Height = v)));
            if (kind is "box") _props.Children.Add(NumRow("Zaoblenie", p.Bevel, v => _s.EditPrimitive(id, pp => pp.Bevel = v)));
            if (kind is "sphere" or "cylinder" or "cone" or "torus") _props.Children.Add(NumRow("Polomer", p.Radius, v => _s.EditPrimitive(id, pp => pp.Radius = v)));
            // Cone and torus both edit `Radius2`, labelled as top radius for a cone and as
            // thickness for a torus.
            if (kind is "cone") _props.Children.Add(NumRow("Horny polomer", p.Radius2, v => _s.EditPrimitive(id, pp => pp.Radius2 = v)));
            if (kind is "torus") _props.Children.Add(NumRow("Hrubka", p.Radius2, v => _s.EditPrimitive(id, pp => pp.Radius2 = v)));
            // Segments appear for every non-mechanical kind except box, plane and text. The
            // entered value is truncated by the int cast, so 24.7 becomes 24.
            if (!mech && kind is not ("box" or "plane" or "text")) _props.Children.Add(NumRow("Segmenty", p.Segments, v => _s.EditPrimitive(id, pp => pp.Segments = (int)v)));
            if (kind is "text")
            {
                _props.Children.Add(Ui.TextRow("Text", p.Text ?? "", v => _s.EditPrimitive(id, pp => pp.Text = v)));
                // Fonts are the .ttf files in the assets fonts folder, using the file name without
                // extension as both value and label. A missing folder gives an empty list.
                var fonts = System.IO.Directory.Exists(System.IO.Path.Combine(App.AssetsDir, "fonts"))
                    ? System.IO.Directory.GetFiles(System.IO.Path.Combine(App.AssetsDir, "fonts"), "*.ttf").Select(f => (Path.GetFileNameWithoutExtension(f), Path.GetFileNameWithoutExtension(f))).ToList()
                    : new System.Collections.Generic.List<(string, string)>();
                _props.Children.Add(Ui.ComboRow("Pismo", fonts, p.FontId, v => _s.EditPrimitive(id, pp => pp.FontId = v)));
                _props.Children.Add(NumRow("Velkost pisma", p.FontSize, v => _s.EditPrimitive(id, pp => pp.FontSize = v)));
            }
        }

        // vnorene objekty (casti / modifikatory / negativy)
        if (n.ParentId != null && _s.Scene.Find(n.ParentId) != null)
        {
            _props.Children.Add(Ui.Header("Cast objektu"));
            _props.Children.Add(Ui.ComboRow("Typ", new[] { ("part", "Teleso (tlaci sa)"), ("modifier", "Modifikator (ine nastavenia)"), ("negative", "Negativny objem (odobere)"), ("support_enforcer", "Vynutit podpory"), ("support_blocker", "Zakazat podpory") }, n.VolumeType, v => _s.SetVolumeType(id, v)));
            if (n.VolumeType == "modifier")
            {
                // A null override map is replaced by an empty one, so each field starts blank. A
                // blank field means no change.
                var ov = n.Overrides ?? new Dictionary<string, string>();
                _props.Children.Add(Ui.Dim("Nastavenia platia len v priesecniku s rodicom (kluce PrusaSliceru)."));
                _props.Children.Add(Ui.TextRow("Vypln", ov.GetValueOrDefault("fill_density", ""), v => _s.SetOverride(id, "fill_density", v)));
                _props.Children.Add(Ui.TextRow("Vyska vrstvy", ov.GetValueOrDefault("layer_height", ""), v => _s.SetOverride(id, "layer_height", v)));
                _props.Children.Add(Ui.TextRow("Perimetre", ov.GetValueOrDefault("perimeters", ""), v => _s.SetOverride(id, "perimeters", v)));
                _props.Children.Add(Ui.Dim("Napriklad vypln 80%, vyska vrstvy 0.1, perimetre 4. Prazdne = bez zmeny."));
            }
        }
        else if (_s.Scene.Nodes.Any(c => c.ParentId == id))
            _props.Children.Add(Ui.Dim($"Objekt ma {_s.Scene.Nodes.Count(c => c.ParentId == id)} cast(i) - v 3MF idu ako jeho volumes."));

        // malovanie filamentu (MMU) - statistika plosok tohto objektu
        if (n.FacePaint != null)
        {
            var pmesh = _s.MeshOf(n);
            // `Decode` is given the mesh's triangle count. No mesh, or a null decode result, skips
            // the section.
            var faces = pmesh == null ? null : Paint.Decode(n.FacePaint, pmesh.TriangleCount);
            if (faces != null)
            {
                // Face index 0 is dropped and the rest sorted by filament number. Percentages
                // still divide by all faces, so with 1000 faces and 250 on filament 2 the text
                // reads "F2: 250 plosok (25%)".
                var st = Paint.Histogram(faces).Where(kv => kv.Key > 0).OrderBy(kv => kv.Key).ToList();
                _props.Children.Add(Ui.Header("Malovanie filamentu"));
                _props.Children.Add(Ui.Dim(string.Join(", ", st.Select(kv => $"F{kv.Key}: {kv.Value} plosok ({(double)kv.Value / faces.Count * 100:0}%)"))));
                _props.Children.Add(Ui.Btn("Zmazat malovanie", () => ClearFacePaint(id)));
            }
        }

        // podpory: vynutene/zakazane plosky (bity 1/2)
        if (n.FaceSupport != null)
        {
            var smesh = _s.MeshOf(n);
            var sup = smesh == null ? null : Paint.Decode(n.FaceSupport, smesh.TriangleCount);
            if (sup != null)
            {
                // Stats receive the world matrix, so area reflects the placed object. The area is
                // in mm² and is divided by 100 for cm²: 450 mm² shows as 4.5 cm2. Only the blocked
                // count is kept; the blocked area is discarded.
                var wm = Editing.WorldMatrix(_s.Scene, n);
                var (enforced, a1) = Supports.Stats(smesh!, wm, sup, Supports.Enforce);
                var (blocked, _) = Supports.Stats(smesh!, wm, sup, Supports.Block);
                _props.Children.Add(Ui.Header("Podpory"));
                _props.Children.Add(Ui.Dim($"Vynutene: {enforced} plosok ({a1 / 100:0.#} cm2)" + (blocked > 0 ? $", zakazane: {blocked}" : "") + ". Upravit: Malovat -> P+ / P- / Px."));
                _props.Children.Add(Ui.Btn("Zmazat podpory objektu", () => ClearFaceSupport(id)));
            }
        }

        BuildMaterialSection(n);

        _props.Children.Add(Ui.Header("Textura (nahlad, OBJ)"));
        // The material is looked up by id only when the node has one; its texture path decides the
        // label and whether a remove button appears.
        var mat = n.MaterialId != null ? _s.Scene.Materials.FirstOrDefault(m => m.Id == n.MaterialId) : null;
        _props.Children.Add(Ui.Dim(mat?.Texture != null ? "Obrazok: " + mat.Texture : "Bez textury - farba filamentu."));
        var tex = new StackPanel { Orientation = Orientation.Horizontal };
        tex.Children.Add(Ui.Btn("Obrazok...", () => PickTexture(id)));
        tex.Children.Add(Ui.Btn("PhotoCore...", () => EditTexture(id), tooltip: "Nakreslit / upravit texturu v PhotoCore"));
        if (mat?.Texture != null) tex.Children.Add(Ui.Btn("Zrusit", () => RemoveTexture(id)));
        _props.Children.Add(tex);

        _props.Children.Add(Ui.Header("Akcie"));
        var acts = new WrapPanel();
        acts.Children.Add(Ui.Btn("Duplikovat", () => _s.Duplicate(id)));
        acts.Children.Add(Ui.Btn("Polozit", () => _s.DropOnBed(id)));
        acts.Children.Add(Ui.Btn("Stred", () => _s.CenterObject(id)));
        acts.Children.Add(Ui.Btn(n.Locked ? "Odomknut" : "Zamknut", () => _s.ToggleLock(id)));
        // Delete uses `DeleteSelected` rather than the captured id, so it acts on the current
        // selection.
        acts.Children.Add(Ui.Btn("Zmazat", DeleteSelected));
        _props.Children.Add(acts);

        var mesh = _s.MeshOf(n);
        if (mesh != null)
        {
            var (vol, _) = mesh.VolumeAndArea();
            // The mesh volume is in local mm³ and is multiplied by the absolute scale product,
            // because a mirrored axis makes the product negative. A 20000 mm³ mesh at scale 2, 1,
            // 1 shows 40 cm3.
            float s3 = MathF.Abs(n.Scale.X * n.Scale.Y * n.Scale.Z);
            // `Check` supplies the closed flag and the open-edge count that is reported when the
            // mesh is not closed.
            var (closed, open, _) = mesh.Check();
            _props.Children.Add(Ui.Dim($"{mesh.TriangleCount:N0} trojuholnikov, objem {vol * s3 / 1000:0.##} cm3" + (closed ? ", uzavrety" : $", NEUZAVRETY ({open} otvorenych hran) - PrusaSlicer to skusi opravit")));
        }
    }
}
