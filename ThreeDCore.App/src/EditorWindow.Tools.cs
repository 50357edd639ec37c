/*
 * Holds the editor window's tool actions: face selection and extrusion, overhang detection for
 * supports, thread holes, ISO fastener sizing, mesh smoothing, simplifying and filleting,
 * templates, lithophanes, help, saving and the reaction to scene changes. The mesh-replacing tools
 * share one pattern. They compute a new mesh from the node's current one, give it an Editing.NewId
 * id and register it with _s.RegisterMesh. Then, inside an _s.Edit callback, they look the node up
 * again by id and point its MeshId at the new mesh, clearing Source, FacePaint and FaceSupport.
 * OnChanged is the common refresh path: it chooses between a transform-only update and a full
 * rebuild, and holds back the property panel while it is being typed in or dragged.
 */
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PhotoCore.Editor;
using ThreeDCore.Core;
using ClipCore.Services;
using Microsoft.Win32;

namespace ThreeDCore.App;

/// <summary>Editor 3D objektu: 3D nahìad + strom objektov + vlastnosti + tlaè + pomoc. Vlastný Esc/Ctrl+Z, bez Simple chrome.</summary>
public sealed partial class EditorWindow : Window
{
    /// <summary>
    /// Face mode cannot be on together with paint or sculpt mode, so switching it on turns either
    /// of them off through its own toggle. Switching it off forgets the picked node and triangles
    /// and clears the viewport highlight, so ExtrudeFace afterwards stops at its "click a face
    /// first" message.
    /// </summary>
    private void ToggleFace()
    {
        _vp.FaceMode = !_vp.FaceMode;
        if (_vp.FaceMode && _vp.PaintMode) TogglePaint();
        if (_vp.FaceMode && _vp.SculptMode) ToggleSculpt();
        _faceBar.Visibility = _vp.FaceMode ? Visibility.Visible : Visibility.Collapsed;
        if (_faceToggle is not null) _faceToggle.FontWeight = _vp.FaceMode ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
        if (!_vp.FaceMode) { _faceNode = null; _faceTris = null; _vp.SetHighlight(null, null); }
        _status.Text = _vp.FaceMode
            ? "Plocha: klikni na rovnu plochu objektu (vyberie sa cela rovina), potom Vytiahnut. Esc = koniec."
            : "Vyber plochy vypnuty.";
    }

    /// <summary>
    /// Clears the bar before adding its controls, so calling this again does not duplicate them.
    /// The distance box stores its value as typed, and negative values push the face inward. The
    /// taper box is clamped to 0..95 percent, so typing 120 stores 95.
    /// </summary>
    private void BuildFaceBar()
    {
        _faceBar.Children.Clear();
        _faceBar.Children.Add(new TextBlock { Text = "o mm", Style = Ui.Style("Dim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) });
        _faceBar.Children.Add(NumBox(_faceDist, v => _faceDist = v, 56));
        _faceBar.Children.Add(new TextBlock { Text = "zuzenie %", Style = Ui.Style("Dim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) });
        _faceBar.Children.Add(NumBox(_faceTaper, v => _faceTaper = Math.Clamp(v, 0, 95), 44));
        var go = Ui.Btn("Vytiahnut", ExtrudeFace, true, "Zaporne cislo = zatlacit dnu (vybranie); zuzenie = zosikmene boky (zrazena hrana)");
        go.Margin = new Thickness(6, 0, 0, 0);
        _faceBar.Children.Add(go);
    }

    private void ExtrudeFace()
    {
        // Extrusion needs a node and a non-empty triangle set picked in face mode; without them it
        // only prints a hint and changes nothing.
        if (_faceNode is null || _faceTris is null || _faceTris.Count == 0) { _status.Text = "Najprv klikni na plochu objektu."; return; }
        var node = _s.Scene.Find(_faceNode);
        var mesh = node is null ? null : _s.MeshOf(node);
        if (node is null || mesh is null) return;
        // zadané mm platí v mieste objektu - prepoèítaj ich do jeho lokálnych súradníc (škála!)
        var normal = MeshOps.RegionInfo(mesh, _faceTris).normal;
        var world = Editing.WorldMatrix(_s.Scene, node);
        float scale = Vector3.TransformNormal(normal, world).Length();
        float dist = (float)(_faceDist / Math.Max(1e-4f, scale));
        // Taper is passed as a fraction, so 20 % becomes 0.2.
        var res = MeshOps.ExtrudeRegion(mesh, _faceTris, dist, (float)(_faceTaper / 100.0));
        // An unchanged triangle count is treated as a no-op, for example distance 0. Nothing is
        // registered and no edit is recorded.
        if (res.TriangleCount == mesh.TriangleCount) { _status.Text = "Nic sa nezmenilo (vzdialenost 0?)."; return; }
        res.Id = Editing.NewId();
        _s.RegisterMesh(res);
        var nid = node.Id;
        var tris = _faceTris;
        _s.Edit("Vytiahnut plochu", sc =>
        {
            var n = sc.Find(nid);
            if (n is null) return;
            // The node switches to the extruded mesh. Its parametric Source and per-triangle paint
            // are dropped because they refer to the old mesh.
            n.MeshId = res.Id; n.Source = null; n.FacePaint = null; n.FaceSupport = null;  // premiestnené stetce by nesedeli
        });
        _faceNode = nid; _faceTris = tris;            // plocha zostáva vybratá - da sa èaha? znova
        _vp.SetHighlight(nid, tris);
        // The open-edge check only adds a warning to the status text; the extrusion is kept even
        // if the result is not closed.
        var chk = res.Check();
        _status.Text = $"Vytiahnute o {_faceDist:0.##} mm" + (_faceTaper > 0 ? $", zuzenie {_faceTaper:0} %" : "")
            + (chk.Closed ? "." : $" - POZOR: {chk.OpenEdges} otvorenych hran.");
    }

    /// <summary>PrusaSlicer štýl: ktoré plochy treba podoprie a každá vrstva sa rie?e len pod nimi. Detekciu si môže pozrie? a ?achom upravi? každý (stetec P+ / P- / Px).</summary>
    private void AutoSupports()
    {
        var d = Dialogs.Make(this, "Automaticke podpory", 460);
        var p = new StackPanel { Margin = new Thickness(16) };
        p.Children.Add(new TextBlock { Text = "Plochy, ktore sa od zvislice odklanaju viac nez uhol nizsie a nelezia na podlozke, sa oznacia na podporu (zelene). PrusaSlicer potom postavi podpory len pod nimi. Upravit sa daju stetcom (Malovat -> P+ / P- / Px).", Style = Ui.Style("Dim"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        var angle = new TextBox { Text = _s.Scene.Print.OverhangAngle.ToString("0", CultureInfo.InvariantCulture) };
        p.Children.Add(Dialogs.Field("Uhol bez podpory", angle));
        var scope = new ComboBox();
        scope.Items.Add("Vsetky objekty"); scope.Items.Add("Len vybraty objekt");
        scope.SelectedIndex = _s.SelectedId is null ? 0 : 1;
        p.Children.Add(Dialogs.Field("Kde", scope));
        p.Children.Add(new TextBlock { Text = "45 stupnov je bezny prah pre PLA; pri PETG skus 40, pri jemnych detailoch 50-55.", Style = Ui.Style("Dim"), TextWrapping = TextWrapping.Wrap });
        p.Children.Add(Dialogs.Buttons(d, "Najst previsy", () =>
        {
            // Accepts a comma as the decimal separator and clamps to 10..85 degrees. So "50,5"
            // gives 50.5 and "5" gives 10, while unparsable text falls back to 45.
            double ang = double.TryParse(angle.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? Math.Clamp(v, 10, 85) : 45;
            // Choosing "only selected" takes effect only when something is selected; with no
            // selection, every qualifying node is processed.
            bool only = scope.SelectedIndex == 1 && _s.SelectedId is not null;
            string? sel = _s.SelectedId;
            int count = 0, objects = 0; double area = 0;
            // All nodes are processed inside one edit, and the angle is stored in the scene's
            // print settings as part of the same edit. The counters are updated from inside the
            // callback and read after Edit returns.
            _s.Edit("Automaticke podpory", sc =>
            {
                sc.Print.OverhangAngle = ang;                 // nastavenie zoh¾adòujú aj pri r¾úžkovaní (stetce VNÚTRI - ruèné P+/Px ostávajú)
                foreach (var n in sc.Nodes)
                {
                    if (n.MeshId is null || n.VolumeType != "part" || !n.Visible) continue;  // modifikátory/maska nič netlaèia
                    if (only && n.Id != sel) continue;
                    var mesh = _s.MeshOf(n);
                    if (mesh is null) continue;
                    var world = Editing.WorldMatrix(sc, n);
                    // The node's current support paint is decoded to one entry per triangle and
                    // passed to Detect together with the world matrix, the angle and 0.3f. The
                    // result is encoded back into FaceSupport.
                    var paint = Paint.Decode(n.FaceSupport, mesh.TriangleCount);
                    var auto = Supports.Detect(mesh, world, ang, 0.3f, paint);
                    // Stats gives the number of flagged triangles and their area. The area is
                    // summed across objects and divided by 100 for the cm2 shown, so 250 becomes
                    // 2.5 cm2.
                    var (c, a) = Supports.Stats(mesh, world, auto);
                    n.FaceSupport = Paint.Encode(auto);
                    // An object counts toward the total only when at least one of its triangles
                    // was flagged.
                    if (c > 0) { count += c; area += a; objects++; }
                }
            });
            d.DialogResult = true;
            _status.Text = count == 0
                ? "Ziadne previsy - model sa vytlaci bez podpor."
                : $"Podpory: {objects} objekt(y), {count} plosok, {(area / 100.0):0.#} cm2. Reze sa s podporami len pod nimi" + (_s.Scene.Print.Supports ? " (POZOR: v paneli Tlac su zapnute podpory vsade - vypni ich)." : ".");
        }));
        d.Content = p;
        d.ShowDialog();
    }

    private void ThreadHoleDialog()
    {
        var d = Dialogs.Make(this, "Diera so zavitom", 440);
        var p = new StackPanel { Margin = new Thickness(16) };
        var size = new ComboBox();
        // The combo is filled from IsoSizes in order, so SelectedIndex indexes IsoSizes directly.
        // The default index 4 assumes at least five entries.
        foreach (var s in IsoSizes) size.Items.Add(s.Name);
        size.SelectedIndex = 4;
        var depth = new TextBox { Text = "10" };
        var clr = new TextBox { Text = "0.3" };
        p.Children.Add(Dialogs.Field("Velkost", size));
        p.Children.Add(Dialogs.Field("Hlbka (mm)", depth));
        p.Children.Add(Dialogs.Field("Vola (mm)", clr));
        p.Children.Add(Ui.Dim("Vola 0,2-0,4 mm podla tlaciarne (PLA 0,3). Diera ide zhora do stredu vybrateho objektu, da sa posunut ako ina cast. Zavity tlac s vrstvou 0,15 mm a bez podpor v diere."));
        p.Children.Add(Dialogs.Buttons(d, "Pridat", () =>
        {
            // Unreadable depth falls back to 10 mm and unreadable clearance to 0.3 mm. Clearance
            // is capped at 1 mm, so typing 2 sends 1. The current selection id is passed as it is,
            // including null, and AddThreadHole's result goes to Report.
            Report(MeshTools.AddThreadHole(_s, _s.SelectedId, IsoSizes[size.SelectedIndex].Name, NumValue(depth, 10), Math.Min(NumValue(clr, 0.3), 1), IsoSizes));
            d.Close();
        }));
        d.Content = p; d.ShowDialog();
    }

    private static void ApplyIso(Primitive p, string size, double length)
    {
        // First throws if no ISO entry has this name, so the size must come from IsoSizes.
        var iso = IsoSizes.First(s => s.Name == size);
        // The primitive's radius is half the nominal diameter, so M8 gives 4. Width takes the
        // across-flats size used by hexagon heads and nuts.
        p.Radius = iso.Nominal / 2;
        p.Pitch = iso.Pitch;
        p.Width = iso.AcrossFlats;
        p.Segments = 48;
        // For a nut, the height is the ISO nut thickness. Other kinds use the given length and the
        // head height.
        if (p.Kind == "nut") p.Height = iso.Thickness;
        else { p.Height = length; p.Depth = iso.HeadHeight; }
    }

    private void ShowHelp()
    {
        // Static help text. It describes the tools in this window, so it should change when their
        // behaviour changes.
        Dialogs.Text(this, "3DCore - pomoc",
            "Mys v 3D pohlade: laveho tlacidlo = otacanie (na prazdnom mieste) alebo tahanie "
            + "objektu po podlozke, prave/stredne = posun, koliesko = zoom, dvojklik = stred pohladu. Shift pri tahani = na cele mm.\n\n"
            + "Klavesy: Ctrl+Z/Y spat/znova, Ctrl+S ulozit, Ctrl+D duplikovat, Delete zmazat, F cele, 1 iso, 7 zhora, 3 spredu, Esc zrusit vyber.\n\n"
            + "Filament (MMU): kazdy objekt ma cislo filamentu 1-5 (farby v paneli Tlac). Tlacidlo Malovat zapne malovanie po plochach - tahanim urcis, ktora cast objektu sa vytlaci ktorym filamentom (do 3MF ide ako mmu_segmentation, PrusaSlicer to pozna).\n\n"
            + "Plocha: klik vyberie celu rovnu plochu objektu; Vytiahnut ju posunie von (zaporne cislo = dnu), zuzenie v % zosikmi boky - vytiahnutie o 1 mm so zuzenim = zrazena hrana. Plocha ostane vybrata, da sa tahat znova.\n\n"
            + "Podpory: Nastroje -> Automaticke podpory najde previsy (plochy odklonene od zvislice viac nez uhol, predvolene 45 stupnov) a oznaci ich zelenou; PrusaSlicer potom postavi podpory len pod nimi. Stetcom (Malovat -> P+ / P- / Px) sa daju pridat, zakazat alebo zmazat. Styl podpor (mriezka / tesne / stromove) je v paneli Tlac.\n\n"
            + "Mechanicke telesa (+ Pridat -> Mechanicke): hranol, ihlan, rura, pruzina, zavitova tyc, skrutka a matica s metrickym zavitom ISO (M3-M16, matica ma volu na tlac).\n\n"
            + "Nastroje: Booleovska operacia (zlucit / odobrat / prienik dvoch objektov), Rez rovinou (rozdeli objekt, obe casti ostanu uzavrete), Pridat modifikator (ine nastavenia tlace vnutri kvadra), Negativny objem (odobere sa az pri rezani), Vynutit / Zakazat podpory. Casti sa pridavaju ako deti objektu a v 3MF idu ako jeho volumes.\n\n"
            + "Tvary z predlohy: + Pridat -> Litofan z obrazka (fotka ako doska s premenlivou hrubkou, tlaci sa nastojato bez podpor) alebo Tvar zo SVG (logo vytlacene do vysky). Sochat = tahanie povrchu von, so Shiftom dnu; Nastroje -> Vyhladit / Zjednodusit siet.\n\n"
            + "Po rezani: Nahlad vrstiev (G-code po vrstvach), cena tlace (cena filamentu za kg + prevadzka za hodinu sa nastavuje v paneli Tlac) a Poslat do tlaciarne cez PrusaLink (adresa a API kluc v hube -> Nastavenia).\n\n"
            + "Materialy a svetla (na ucenie): prepinac Materialy v liste zobrazi render - pri objekte predvolby (plast, kov, zlato, chrom, sklo, neon, drevo, mramor, tehly, sachovnica, UV mriezka), kovovost, drsnost (hladky = ostry odlesk), priehladnost a samosvietenie; textura sa opakuje po mm (kubicka projekcia, funguje aj na STL). Bez vyberu su vpravo svetla sceny: predvolby Studio / Slnko / Vecer / Neon / Reflektor, kazde svetlo s farbou, silou a smerom.\n\n"
            + "Animacia: tlacidlo Animacia otvori casovu os - otocny stolik, rozlozenie dielov, kluce objektu (vyber objekt, posun cas, zmen polohu, Kluc objektu) a kamery. Export videa: MP4, WebM s priehladnostou, GIF, PNG snimky; Do ClipCore = video na zelenom platne do Kniznice -> Nalepky -> Moje grafiky.\n\n"
            + "Tlac: Rezat = PrusaSlicer CLI s profilmi z jeho vendor bundle (printer / print / filament per extruder) -> G-code + odhad casu a spotreby. Otvorit v PrusaSliceri = 3MF v GUI, kde sa da doladit a poslat do tlaciarne.\n\n"
            + "Textura: v paneli objektu vyber obrazok alebo ho nakresli v PhotoCore (UV: kvader po stenach, valec/gula po obvode). Textura je len pre nahlad a export OBJ - tlac farby nepozna.");
    }

    /// <summary>Reakcia na prekreslenie scény. light = len zmena polohy (èaha? v 3D), update = nový/premenovaný/zmazaný strom - stromová lišta sa v drag-e NEPRESTAVIA.</summary>
    private void OnChanged(bool light)
    {
        // A light change only moves existing objects, so just the transforms are updated. Any
        // other change rebuilds the viewport and the object tree.
        if (light) _vp.UpdateTransforms(); else
        {
            _vp.Rebuild();
            RefreshTree();
        }
        // textové pole v ¾avej lište NIKDY neprestavuj pod rukami (úprava právve otvá¾aného súboru strácala udalos? LostFocus)
        if (Keyboard.FocusedElement is TextBox fb && _props.IsAncestorOf(fb)) _propsStale = true;
        else if (!light || Mouse.LeftButton != MouseButtonState.Pressed) RefreshProps();
        else _propsStale = true;
        // The undo and redo buttons can be null before the toolbar exists, so they are updated
        // only when present.
        if (_undo is not null) _undo.IsEnabled = _s.History.CanUndo;
        if (_redo is not null) _redo.IsEnabled = _s.History.CanRedo;
        // The printability check runs on every change, and its message replaces the status text,
        // prefixed with a warning when the scene is not printable.
        var (ok, info) = Editing.CheckPrintable(_s.Scene);
        _status.Text = (ok ? "" : "Pozor: ") + info;
        _print.RefreshCheck();
    }
    private bool SaveAll()
    {
        try
        {
            // The scene is saved before the thumbnail is written. A failure in either step is
            // logged, shown in the status bar and reported as false, even if the scene itself was
            // already saved.
            _s.Save();
            // RenderTargetBitmap needs positive pixel sizes, so a viewport that has not been laid
            // out yet still gets a 1x1 thumbnail.
            var thumb = new RenderTargetBitmap(Math.Max(1, (int)_vp.ActualWidth), Math.Max(1, (int)_vp.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            thumb.Render(_vp);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(thumb));
            using var fs = File.Create(Path.Combine(SceneStore.SceneDir(_s.Scene.Id), "thumb.png"));
            png.Save(fs);
            return true;
        }
        catch (Exception ex) { Log.Error("editor", "ulozenie zlyhalo", ex.ToString()); _status.Text = "Ulozenie zlyhalo: " + ex.Message; return false; }
    }

    private void AddPrimitive(string kind, string label, Action<Primitive>? cfg)
    {
        var prim = new Primitive { Kind = kind };
        cfg?.Invoke(prim);
        // Numbers names per kind: the nodes already built from this kind are counted before
        // adding, so the first cube gets the plain label and the third gets the label plus " 3".
        int n = _s.Scene.Nodes.Count(a => a.Source?.Kind == kind) + 1;
        var node = _s.AddPrimitive(prim, label + (n > 1 ? " " + n : ""), TextMesh.Build);
        var overall = Editing.SceneBounds(_s.Scene);
        var own = _s.Bounds(node);
        if (overall is not null && own is not null && _s.Scene.Nodes.Count > 1)  // novy tvar vedla uz hotovych - inak leti do stredu (0,0,0)
        {
            // Bounds of every other node are collected, skipping nodes without bounds, to find the
            // rightmost occupied X.
            var others = _s.Scene.Nodes.Where(x => x.Id != node.Id).Select(x => _s.Bounds(x)).Where(x => x is not null).Select(x => x!.Value).ToList();
            if (others.Count > 0)
            {
                float maxX = others.Max(o => o.max.X);
                _s.Edit("Umiestnit", sc =>
                {
                    var placed = sc.Find(node.Id);
                    // Shifts the node along X by maxX + 8 - own min X, so its left edge ends 8 mm
                    // right of the rightmost other node. For example, with maxX 20, own min X -5
                    // and position 0, the new X is 33.
                    placed.Position = new Vector3(maxX + 8 - own.Value.min.X + placed.Position.X, placed.Position.Y, placed.Position.Z);
                }, "place");
            }
        }
        _s.History.Break();
    }

    /// <summary>Vyhladí vybraný objekt (pár prejazdov), nový sieh nahradí pôvodný; Source a malovanie sa zahodia.</summary>
    private void SmoothMesh()
    {
        // Need guards the selection, so the id below is not null. A node without a mesh ends the
        // action silently.
        if (!Need()) return;
        string nodeId = _s.SelectedId!;
        var node = _s.Scene.Find(nodeId);
        var mesh = _s.MeshOf(node);
        if (mesh is null) return;
        // Smooths with the arguments 2, 0.5 and null. The result always replaces the node's mesh,
        // even if it barely differs.
        var smoothed = Sculpt.Smooth(mesh, 2, 0.5, null);
        smoothed.Id = Editing.NewId();
        _s.RegisterMesh(smoothed);
        _s.Edit("Vyhladit", sc =>
        {
            var n = sc.Find(nodeId);
            if (n is null) return;
            n.MeshId = smoothed.Id;
            // Face paint and support flags are per triangle, so they are dropped along with
            // Source.
            n.Source = null;                 // dopomocný sieh: Source ukazoval na parametrický tvar, dialóg by ho zvrhol
            n.FacePaint = null; n.FaceSupport = null;
        });
        Report(null);
    }

    private void SimplifyMesh()
    {
        if (!Need()) return;
        string nodeId = _s.SelectedId!;
        var node = _s.Scene.Find(nodeId);
        var mesh = _s.MeshOf(node);
        if (mesh is null) return;
        // The prompt suggests half the current triangle count, so 10,000 triangles suggest 5000.
        string? input = Dialogs.Prompt(this, $"Na kolko trojuholnikov zjednodusit? (teraz {mesh.TriangleCount:N0})", (mesh.TriangleCount / 2).ToString());
        // Cancelling, a non-integer or a target below 4 ends the action without any change.
        if (input is null || !int.TryParse(input.Trim(), out int target) || target < 4) return;
        var simplified = Sculpt.Simplify(mesh, target);
        simplified.Id = Editing.NewId();
        _s.RegisterMesh(simplified);
        _s.Edit("Zjednodusit", sc =>
        {
            var n = sc.Find(nodeId);
            if (n is null) return;
            n.MeshId = simplified.Id;
            n.Source = null;
            n.FacePaint = null; n.FaceSupport = null;
        });
        _status.Text = $"Zjednodusene: {mesh.TriangleCount:N0} -> {simplified.TriangleCount:N0} trojuholnikov.";
        // Unlike SmoothMesh, this refreshes the viewport, tree and property panel directly after
        // the edit.
        _vp.Rebuild(); RefreshTree(); RefreshProps();
    }

    private void FilletMesh()
    {
        if (!Need()) return;
        string nodeId = _s.SelectedId!;
        var node = _s.Scene.Find(nodeId);
        var mesh = _s.MeshOf(node);
        if (mesh is null) return;
        string? input = Dialogs.Prompt(this, "Polomer zaoblenia v mm (pridaj slovo 'dnu' = len vnutorne kuty, 'oboje' = vonkajsie aj vnutorne)", "2");
        if (input is null) return;
        // The first word is the radius and later words are mode keywords. No keyword rounds outer
        // edges only, "dnu" rounds inner corners only, and "oboje" rounds both. So "1,5 oboje"
        // gives radius 1.5 with outer and inner set.
        var parts = input.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A missing, unparsable or non-positive radius ends the action silently.
        if (parts.Length == 0 || !float.TryParse(parts[0].Replace(',', '.'), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float radius) || radius <= 0)
        {
            return;
        }
        bool inner = parts.Contains("dnu") || parts.Contains("oboje");
        bool outer = !parts.Contains("dnu");
        _status.Text = "Zaoblujem hrany...";
        Mesh res;
        // A failure inside Round is shown in the status bar and leaves the node untouched.
        try { res = Fillet.Round(mesh, radius, outer, inner, 0f, 200); }
        catch (Exception ex)
        {
            _status.Text = "Zaoblenie zlyhalo: " + ex.Message;
            return;
        }
        // An empty result means rounding consumed the whole model, so the original mesh is kept.
        if (res.TriangleCount == 0)
        {
            _status.Text = "Zaoblenie: model je mensi nez polomer - nic neostalo.";
            return;
        }
        res.Id = Editing.NewId();
        _s.RegisterMesh(res);
        _s.Edit("Zaoblit hrany", sc =>
        {
            var n = sc.Find(nodeId);
            if (n is null) return;
            n.MeshId = res.Id;
            n.Source = null;
            n.FacePaint = null; n.FaceSupport = null;
        });
        var chk = res.Check();
        _status.Text = $"Zaoblene r = {radius} mm: {mesh.TriangleCount:N0} -> {res.TriangleCount:N0} trojuholnikov"
            + (chk.Closed ? "." : " (siet nie je uzavreta!)");
        _vp.Rebuild(); RefreshTree(); RefreshProps();
    }

    private void OpenTemplates()
    {
        var dlg = new TemplatesWindow(this, _s);
        // The view is fitted only when the dialog confirms and reports an inserted object;
        // cancelling leaves the view as it was.
        if (dlg.ShowDialog() is true && dlg.InsertedId is not null)
        {
            _status.Text = "Sablona vlozena - casti su v zozname objektov ako deti (v Animacii sa daju otacat, napr. ruky postavicky).";
            _vp.Fit();
        }
    }

    /// <summary>Litofan z obrazka: fotka ako plochá doska s premenlivou hrubkou. Pre tlaè sa položí na podlož¾u nastojato a neti?e sa - bez podpier, detail vzniká hrubkou materiálu.</summary>
    private void AddLithophane()
    {
        // The user picks the image first and then the options; cancelling either step ends the
        // action with nothing added.
        var pick = new OpenFileDialog { Filter = "Obrazky|*.png;*.jpg;*.jpeg;*.webp;*.bmp" };
        if (pick.ShowDialog(this) is not true) return;
        var opts = LithophaneDialog.Show(this);
        if (opts is null) return;
        try
        {
            var mesh = ImportArt.Lithophane(pick.FileName, opts);
            var node = _s.AddMesh(mesh, Path.GetFileNameWithoutExtension(pick.FileName));
            // The flat plate is rotated 90 degrees about X to stand upright. Dropping to the bed
            // happens in a separate edit after that, so it uses the standing pose.
            _s.Edit("Postavit litofan", sc =>
            {
                var n = sc.Find(node.Id);
                if (n is null) return;
                n.RotationDeg = new Vector3(90, 0, 0);
            });
            _s.Edit("Polozit", sc => Editing.DropToBed(sc, sc.Find(node.Id)));
            _status.Text = $"Litofan: {mesh.TriangleCount:N0} trojuholnikov.";
            _vp.Fit();
        }
        catch (Exception ex)
        {
            // Errors from reading the image, building the mesh or the edits are shown in the
            // status bar and logged; a node that was already added stays in the scene.
            _status.Text = "Litofan zlyhal: " + ex.Message;
            Log.Error("editor", "litofan", ex.ToString());
        }
    }
}
