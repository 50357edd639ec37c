// Editor scény: horný panel v rovnakom pásri ako PhotoCore — plus, tvary, import/export,
// zarovnanie, pohľady; 3D pohľad v strede; pravý panel: outliner (Group/Mesh/Slice + Model)
// nad inšpektorom. Klávesy ako v LayerCord: Delete, Ctrl+Z/Y, Ctrl+S, Ctrl+D, F=fit, F1=help.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using ThreeDCore.Core;
using PhotoCore.Editor;
using UI = PhotoCore.Editor.Ui;

namespace ThreeDCore.App;

public sealed partial class EditorWindow : Window
{
    /// <summary>
    /// Builds the whole top bar as a DockPanel docked to the top. The first child is a horizontal
    /// row of scene commands, and the second is a view panel set to Dock.Right. Controls that are
    /// kept in fields (title, undo/redo, mode toggles, material button) are created or filled here
    /// so that later code can change their text, weight or visibility.
    /// </summary>
    private UIElement BuildToolbar()
    {
        var bar = new DockPanel { Background = UI.Brush("Surface"), Height = 44 };
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0) };
        // Closing saves everything (Closing -> SaveAll) and the hub shows again on Closed.
        row.Children.Add(UI.IconButton(0xE72B, "Späť na prehľad (uloží)", Close));
        // The title shows the current scene name. Clicking it calls RenameScene, so the title text
        // must be refreshed by whatever completes the rename.
        _title.Text = _s.Scene.Name;
        _title.MouseLeftButtonUp += (_, _) => RenameScene();
        _title.Cursor = System.Windows.Input.Cursors.Hand;
        row.Children.Add(_title);
        // Undo and redo are kept in fields rather than only added to the row, so other code in the
        // class can reach them. Both forward straight to the session, as Ctrl+Z and Ctrl+Y do in
        // OnKey.
        _undo = UI.IconButton(0xE7A7, "Späť (Ctrl+Z)", () => _s.Undo());
        _redo = UI.IconButton(0xE7A6, "Znova (Ctrl+Y)", () => _s.Redo());
        row.Children.Add(_undo);
        row.Children.Add(_redo);
        row.Children.Add(Sep());
        // tvary
        Button add = new() { Content = "+ Pridať", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 4, 0) };
        // The menu is never assigned as the button's ContextMenu. The Click handler added further
        // down opens it by setting IsOpen, so a right-click on the button does nothing special.
        var menu = new ContextMenu();
        var templates = new MenuItem { Header = "Šablóny modelov…", FontWeight = FontWeights.SemiBold,
            ToolTip = "Lietadlá, lode, autá, postavičky, stavby, predmety a funkčné diely s parametrami" };
        templates.Click += (_, _) => OpenTemplates();
        menu.Items.Add(templates);
        menu.Items.Add(new Separator());
        // Local helper that adds a top-level shape entry. A null init leaves the new primitive as
        // AddPrimitive creates it, and a non-null init adjusts its parameters. The menu header
        // doubles as the object name passed to AddPrimitive.
        void Item(string name, string type, Action<Primitive>? init)
        {
            var mi = new MenuItem { Header = name };
            mi.Click += (_, _) => AddPrimitive(type, name, init);
            menu.Items.Add(mi);
        }
        Item("Kvader", "box", null);
        // This uses the same "box" type as the plain box. The only difference is Bevel = 3 set in
        // the init callback.
        Item("Kvader so zaoblením", "box", p => p.Bevel = 3);
        Item("Guľa", "sphere", null);
        Item("Valec", "cylinder", null);
        Item("Kužeľ", "cone", p => p.Radius2 = 0);
        Item("Prstenec (torus)", "torus", p => { p.Radius = 15; p.Radius2 = 4; });
        Item("Doska", "plane", p => { p.Width = 60; p.Depth = 40; });
        Item("Text", "text", p => { p.Text = "3DCore"; p.FontId = "poppins-bold"; p.FontSize = 20; p.Height = 4; });
        var mech = new MenuItem { Header = "Mechanické" };
        // Same as Item, but it adds to the "Mechanické" submenu and always requires an init
        // callback, because every mechanical part sets its own size and segment count.
        void Sub(string name, string type, Action<Primitive> init)
        {
            var sub = new MenuItem { Header = name };
            sub.Click += (_, _) => AddPrimitive(type, name, init);
            mech.Items.Add(sub);
        }
        Sub("Hranol (šesťboký)", "prism", p => { p.Radius = 10; p.Height = 20; p.Segments = 6; });
        Sub("Ihlan", "pyramid", p => { p.Radius = 14; p.Height = 20; p.Segments = 4; });
        Sub("Rúra", "tube", p => { p.Radius = 10; p.Radius2 = 7; p.Height = 20; p.Segments = 64; });
        Sub("Pružina", "spring", p => { p.Radius = 10; p.Radius2 = 1.2; p.Pitch = 5; p.Turns = 5; p.Segments = 36; });
        Sub("Závitová tyč M8", "thread", p => ApplyIso(p, "M8", 30));
        Sub("Skrutka M8", "bolt", p => ApplyIso(p, "M8", 20));
        // ApplyIso runs first with length 0, then Bevel is set afterwards. Whatever bevel ApplyIso
        // may set, the nut ends up with 0.2.
        Sub("Matica M8", "nut", p => { ApplyIso(p, "M8", 0); p.Bevel = 0.2; });
        menu.Items.Add(mech);
        menu.Items.Add(new Separator());
        var litho = new MenuItem { Header = "Litofán z obrázka…",
            ToolTip = "Fotka ako doska s premenlivou hrúbkou (pri presvietení je vidieť obraz)" };
        litho.Click += (_, _) => AddLithophane();
        menu.Items.Add(litho);
        var svg = new MenuItem { Header = "Tvar zo SVG…", ToolTip = "Logo alebo kresba zo SVG vytlačená do výšky" };
        svg.Click += (_, _) => AddSvg();
        menu.Items.Add(svg);
        // Opens the shape menu built above. The menu stays alive because this handler captures it.
        add.Click += (_, _) => menu.IsOpen = true;
        row.Children.Add(add);
        row.Children.Add(UI.Btn("Import…", ImportDialog, false, "STL / OBJ / 3MF do tejto scény"));
        row.Children.Add(UI.Btn("Export…", DoExport, false, "STL / OBJ / 3MF (3MF nesie filamenty pre PrusaSlicer)"));
        row.Children.Add(Sep());
        // Nástroje -> rozbaľovacie menu
        Button toolsButton = new Button { Content = "Nástroje", Padding = new Thickness(10, 4, 10, 4) };
        var tmenu = new ContextMenu();
        // Helper for the Tools menu. Each entry just runs the given action on click, with an
        // optional tooltip.
        void TItem(string h, Action a, string? tip = null)
        { var mi = new MenuItem { Header = h, ToolTip = tip }; mi.Click += (_, _) => a(); tmenu.Items.Add(mi); }
        // These dialogs get the current selection id, or an empty string when nothing is selected.
        // They are opened in either case, and Need() is not consulted here.
        TItem("Booleovská operácia…", () => BooleanDialog.Show(this, _s, _s.SelectedId ?? "", Report), "Zlúčiť, odobrať alebo prienik dvoch objektov");
        TItem("Rez rovinou…", () => CutDialog.Show(this, _s, _s.SelectedId ?? "", Report), "Rozdelí objekt rovinou (obe časti ostanú uzavreté)");
        TItem("Diera so závitom…", () => ThreadHoleDialog(), "Metrický závit M3-M16 zhora do objektu (negatívny objem, odoberie sa pri rezaní) - skrutka sa potom zaskrutkuje priamo do výtlačku");
        tmenu.Items.Add(new Separator());
        TItem("Vyhladiť sieť", () => SmoothMesh(), "Zjemní hrany a schodíky (Laplace, 2 kolá)");
        TItem("Zjednodušiť sieť…", () => SimplifyMesh(), "Menej trojuholníkov (pre veľké skenované modely)");
        TItem("Zaoblit hrany…", () => FilletMesh(), "Zaobli vonkajšie hrany (a voliteľne vnútorné kúty) daným polomerom - funguje na ľubovoľnom uzavretom modeli");
        tmenu.Items.Add(new Separator());
        TItem("Automatické podpory (previsy)…", () => AutoSupports(), "Nájde plochy, ktoré sa bez podpory nevytlačia, a označí ich (PrusaSlicer postaví podpory len tam)");
        // Clears FaceSupport on every node in the scene, not only the selected one. It does this
        // in one session Edit labelled with the same text as the menu entry.
        TItem("Zmazať podpory", () => _s.Edit("Zmazať podpory", sc => { foreach (var n in sc.Nodes) n.FaceSupport = null; }), "Zruší namaľované aj automatické podpory vo všetkých objektoch");
        tmenu.Items.Add(new Separator());
        // MeshTools.AddPart returns an error text or null. Report turns that into the status line
        // and refreshes the viewport, tree and inspector either way.
        TItem("Pridať modifikátor", () => Report(MeshTools.AddPart(_s, _s.SelectedId ?? "", "modifier")), "Kvader, v ktorom platia iné nastavenia tlače (výplň, vrstva, perimetre)");
        TItem("Pridať negatívny objem", () => Report(MeshTools.AddPart(_s, _s.SelectedId ?? "", "negative")), "Tvar, ktorý sa z objektu odobere až pri rezaní");
        TItem("Vynútiť podpory tu", () => Report(MeshTools.AddPart(_s, _s.SelectedId ?? "", "support_enforcer")), null);
        TItem("Zakázať podpory tu", () => Report(MeshTools.AddPart(_s, _s.SelectedId ?? "", "support_blocker")), null);
        toolsButton.Click += (_, _) => tmenu.IsOpen = true;
        row.Children.Add(toolsButton);
        // maľovanie farbou a manuálne podpory - len tu sú
        _paintToggle = UI.Btn("Maľovať", () => TogglePaint(), false, "Maľovanie filamentu po plochách objektu (MMU) - ľavé tlačidlo maľujte, Esc koniec");
        row.Children.Add(_paintToggle);
        _faceToggle = UI.Btn("Plocha", () => ToggleFace(), false, "Výber rovnej plochy kliknutím a jej vytiahnutie von / dnu so zošikmením, Esc koniec");
        row.Children.Add(_faceToggle);
        row.Children.Add(_faceBar);
        BuildFaceBar();
        _sculptToggle = UI.Btn("Sochať", () => ToggleSculpt(), false, "Ťahanie povrchu von (Shift = dnu) - na vybratom objekte, Esc koniec");
        row.Children.Add(_sculptToggle);
        row.Children.Add(_sculptBar);
        BuildSculptBar();
        row.Children.Add(_paintBar);
        BuildPaintBar();
        row.Children.Add(Sep());
        // zarovnanie a pohľady
        row.Children.Add(UI.Btn("Rozložiť", () => _s.Edit("Rozložiť", sc => Editing.Arrange(sc)), false, "Rozloží objekty po podložke"));
        row.Children.Add(UI.Btn("Položiť", () => { var n = _s.Selected; if (n != null) _s.DropOnBed(n.Id); }, false, "Spodok vybratého objektu na podložku"));
        row.Children.Add(UI.Btn("Stred", () => { var sel = _s.Selected; if (sel != null) _s.CenterObject(sel.Id); }));
        // Gives a right margin to every button currently in the row whose style is not the icon
        // style. This covers Add, Tools, mode toggles and the arrange buttons. The icon buttons
        // (back, undo, redo) keep their own spacing, and buttons inside the option bars are not
        // direct children of the row, so they are untouched.
        foreach (var b in row.Children.OfType<Button>().Where(b => b.Style != UI.Style("Icon"))) b.Margin = new Thickness(0, 0, 4, 0);
        bar.Children.Add(row);
        var views = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        views.Children.Add(UI.Btn("Iso", () => _vp.View("iso")));
        views.Children.Add(UI.Btn("Zhora", () => _vp.View("top")));
        views.Children.Add(UI.Btn("Spredu", () => _vp.View("front")));
        views.Children.Add(UI.Btn("Zľava", () => _vp.View("left")));
        views.Children.Add(UI.Btn("Celé (F)", () => _vp.Fit()));
        // The handler refers to _matBtn itself. That works because it only runs on click, after
        // the assignment has finished. The label always names the other mode, so in material view
        // the button reads "Tlač". Rebuild is needed because the viewport draws differently per
        // mode.
        _matBtn = UI.Btn("Materiály", () => { _vp.MaterialView = !_vp.MaterialView;
            _matBtn.Content = _vp.MaterialView ? "Tlač" : "Materiály";
            _vp.Rebuild(); _status.Text = _vp.MaterialView ? "Zobrazenie: materiály (skutočné farby, odlesky, tiene) - fotka aj animácia z toho." : "Zobrazenie: tlač (farbami podľa stetca)."; },
            false, "Prepínač zobrazenia: Tlač (farby filamentov) / Materiály (render so svetlami - aj pre export animácie)");
        views.Children.Add(_matBtn);
        views.Children.Add(UI.Btn("Animácia", () => _anim.Visibility = Visibility.Visible, false, "Časová os: otočný stolík, rozloženie dielov, kľúče objektov a kamery, export videa a Do ClipCore"));
        // The grid state is saved in the app settings so it stays the same the next time the
        // editor opens; Bind redraws the bed with or without the grid.
        views.Children.Add(UI.IconButton(0xE80A, "Mriežka", () => { _vp.ShowGrid = App.Settings.ShowGrid = !_vp.ShowGrid; App.Settings.Save(); _vp.Bind(_s); }));
        views.Children.Add(UI.IconButton(0xE897, "Pomoc (F1)", ShowHelp));
        // Unlike the row above, every button here gets the margin, icon buttons included.
        foreach (var b in views.Children.OfType<Button>()) b.Margin = new Thickness(0, 0, 4, 0);
        DockPanel.SetDock(views, Dock.Right);
        bar.Children.Add(views);
        DockPanel.SetDock(bar, Dock.Top);
        return bar;
    }

    /// <summary>
    /// Thin vertical divider between toolbar groups, 1 px wide and 22 px high.
    /// </summary>
    private static Border Sep() => new Border { Width = 1, Height = 22, Background = UI.Brush("Border"), Margin = new Thickness(6, 0, 10, 0) };

    // ---------- klávesy ----------
    private void OnKey(object sender, KeyEventArgs e)
    {
        // Keys typed into any TextBox (rename, inspector fields) are left alone, so Delete, F or
        // digits edit text instead of acting on the scene.
        if (e.OriginalSource is TextBox) return;
        // HasFlag only checks that Control is among the modifiers, so Ctrl+Shift+Z also counts as
        // undo. The plain-key branches below do not check modifiers at all, so Ctrl+F still fits
        // the view.
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        if (ctrl && e.Key == Key.Z) { _s.Undo(); }
        else if (ctrl && e.Key == Key.Y) { _s.Redo(); }
        else if (ctrl && e.Key == Key.S) { if (SaveAll()) _status.Text = "Uložené."; }
        else if (ctrl && e.Key == Key.D) { var n = _s.Selected; if (n != null) _s.Edit("Duplikovať", s => { var c = Editing.Duplicate(s, n.Id); if (c != null) _s.SelectedId = c.Id; }); }
        else if (e.Key == Key.Delete) DeleteSelected();
        else if (e.Key == Key.F) _vp.Fit();
        else if (e.Key == Key.F1) ShowHelp();
        else if (e.Key == Key.D1) _vp.View("iso");
        else if (e.Key == Key.D7) _vp.View("top");
        else if (e.Key == Key.D3) _vp.View("front");
        else if (e.Key == Key.Escape)
        {
            // Escape leaves only one thing per press, in this priority: paint, then sculpt, then
            // face mode. With no mode active it clears the selection.
            if (_vp.PaintMode) TogglePaint(); else if (_vp.SculptMode) ToggleSculpt(); else if (_vp.FaceMode) ToggleFace(); else _s.Select(null);
        }
        else return;
        // Reached only when a branch matched. Unmatched keys return above without marking the
        // event handled, so they keep routing.
        e.Handled = true;
    }

    // ---------- nástroje ----------
    private bool Need()
    {
        // Both checks are needed. SelectedId may be set while Selected is null (id of a missing
        // node), or the node may carry no MeshId. Either case writes a hint to the status line and
        // returns false.
        if (_s.SelectedId != null && _s.Selected?.MeshId != null) return true;
        _status.Text = "Najprv vyber objekt (klik v 3D alebo v zozname).";
        return false;
    }

    /// <summary>
    /// A null error means success and shows "Hotovo.". In both cases the viewport, outliner and
    /// inspector are refreshed, because the tool may have changed the scene even when it reports a
    /// problem.
    /// </summary>
    private void Report(string? error)
    {
        _status.Text = error ?? "Hotovo.";
        _vp.Rebuild();
        RefreshTree();
        RefreshProps();
    }

    // ---------- sochanie ----------
    private void ToggleSculpt()
    {
        // Sculpt and paint exclude each other. When sculpting turns on while paint is active,
        // TogglePaint switches paint off. Its own check then sees paint already off, so the two
        // methods do not call each other again. Face mode is not touched.
        _vp.SculptMode = !_vp.SculptMode;
        if (_vp.SculptMode && _vp.PaintMode) TogglePaint();
        _sculptBar.Visibility = _vp.SculptMode ? Visibility.Visible : Visibility.Collapsed;
        if (_sculptToggle is not null) _sculptToggle.FontWeight = _vp.SculptMode ? FontWeights.Bold : FontWeights.Normal;
        // Written after the nested TogglePaint, so this sculpt message replaces the "paint off"
        // text that TogglePaint set. Sculpt mode still turns on without a selection, and the text
        // only warns.
        _status.Text = _vp.SculptMode
            ? (_s.SelectedId == null ? "Sochanie: najprv vyber objekt." : "Sochanie: ťahaj po povrchu (Shift = dnu). Veľkosť a silu máš v lište, Esc = koniec.")
            : "Sochanie vypnuté.";
    }

    private void BuildSculptBar()
    {
        // Cleared first so that calling it again does not stack duplicate controls.
        _sculptBar.Children.Clear();
        _sculptBar.Children.Add(new TextBlock { Text = "veľkosť", Style = UI.Style("Dim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) });
        // The sliders start from the viewport's current values and write back on every change. The
        // radius range is 1–30 mm, and the strength range is 0.05–2.0 mm per touch.
        var sR = new Slider { Minimum = 1, Maximum = 30, Value = _vp.SculptRadius, Width = 90, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Polomer v mm" };
        sR.ValueChanged += (_, e) => _vp.SculptRadius = e.NewValue;
        _sculptBar.Children.Add(sR);
        _sculptBar.Children.Add(new TextBlock { Text = "sila", Style = UI.Style("Dim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) });
        var sA = new Slider { Minimum = 0.05, Maximum = 2.0, Value = _vp.SculptAmount, Width = 80, VerticalAlignment = VerticalAlignment.Center, ToolTip = "mm za jeden dotyk (Shift pri ťahaní = dnu)" };
        sA.ValueChanged += (_, e) => _vp.SculptAmount = e.NewValue;
        _sculptBar.Children.Add(sA);
    }

    // ---------- farba (MMU) ----------
    private void TogglePaint()
    {
        // Mirror of ToggleSculpt. Turning paint on switches sculpt off, and the status text set
        // afterwards wins over the one ToggleSculpt wrote.
        _vp.PaintMode = !_vp.PaintMode;
        if (_vp.PaintMode && _vp.SculptMode) ToggleSculpt();
        _paintBar.Visibility = _vp.PaintMode ? Visibility.Visible : Visibility.Collapsed;
        if (_paintToggle is not null) _paintToggle.FontWeight = _vp.PaintMode ? FontWeights.Bold : FontWeights.Normal;
        _status.Text = _vp.PaintMode
            ? "Malovanie filamentu: ťahaj ľavým tlačidlom po objekte. Filament a veľkosť štetca sú v lište, Esc = koniec."
            : "Malovanie vypnuté.";
        // Rebuilt on every toggle so the bar matches the current filament count and highlights the
        // current PaintExtruder.
        BuildPaintBar();
    }

    private void BuildPaintBar()
    {
        // Rebuilt from scratch each time. Every swatch click calls this method again to move the
        // bold text and white border to the new choice.
        _paintBar.Children.Clear();
        // 0 = späť na filament objektu, 1..n = filamenty tlačiarne
        for (int e = 0; e <= _s.Scene.Printer.Filaments.Count; e++)
        {
            // A for-loop variable is shared by all iterations. Without this copy, every handler
            // would read its final value (Count + 1 in the example, 5) instead of its own index.
            int extCapture = e;
            // Button 0 has no filament, so it uses a fixed colour and white text. The others take
            // their colour from the scene's filament list.
            string hex = e == 0 ? "#3A404E" : Export.FilamentColor(_s.Scene, e);
            var b = new Button { Content = e == 0 ? "0" : e.ToString(), Width = 28, Height = 26,
                Margin = new Thickness(0, 0, 3, 0), Padding = new Thickness(0),
                Background = new SolidColorBrush(Viewport.ParseColor(hex)),
                Foreground = e == 0 ? Brushes.White : Brushes.Black,
                FontWeight = _vp.PaintExtruder == e ? FontWeights.Bold : FontWeights.Normal,
                BorderThickness = new Thickness(_vp.PaintExtruder == e ? 2 : 0), BorderBrush = Brushes.White,
                ToolTip = e == 0 ? "Zrušiť maľovanie plošky (filament objektu)" : $"Maľovať filamentom {e}" };
            b.Click += (_, _) => { _vp.PaintExtruder = extCapture; BuildPaintBar(); };
            _paintBar.Children.Add(b);
        }
        // manuálne podpory (prevyšky na objekte): zelená = dať tu podporu, červená = tu žiadna, sivá = zmazať
        _paintBar.Children.Add(new Border { Width = 1, Height = 20, Background = UI.Brush("Border"), Margin = new Thickness(4, 0, 6, 0) });
        // The three support brushes use Viewport constants stored in the same PaintExtruder field
        // as filament numbers. Selecting a support brush therefore deselects any filament, and
        // only one button in the whole bar is highlighted.
        foreach (var (ext, label, hex, tip) in new[] { (Viewport.PaintSupportEnforce, "P+", "#3CD06E", "Vynútiť podporu pod plochou"), (Viewport.PaintSupportBlock, "P-", "#E54B4B", "Zakázať podporu"), (Viewport.PaintSupportClear, "Px", "#3A404E", "Zmazať namaľovanú podporu") })
        {
            int extCapture = ext;
            var b = new Button { Content = label, Width = 30, Height = 26, Margin = new Thickness(0, 0, 3, 0),
                Padding = new Thickness(0), Background = new SolidColorBrush(Viewport.ParseColor(hex)),
                Foreground = ext == Viewport.PaintSupportClear ? Brushes.White : Brushes.Black,
                FontWeight = _vp.PaintExtruder == ext ? FontWeights.Bold : FontWeights.Normal,
                BorderThickness = new Thickness(_vp.PaintExtruder == ext ? 2 : 0), BorderBrush = Brushes.White, ToolTip = tip };
            // Same pattern as the filament swatches: store the choice, then rebuild to move the
            // highlight.
            b.Click += (_, _) => { _vp.PaintExtruder = extCapture; BuildPaintBar(); };
            _paintBar.Children.Add(b);
        }
        _paintBar.Children.Add(new TextBlock { Text = "štetec", Style = UI.Style("Dim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0) });
        // Seeded from PaintRadius, so a rebuild after a swatch click keeps the brush size. The
        // range is 0–15 mm.
        var slider = new Slider { Minimum = 0, Maximum = 15, Value = _vp.PaintRadius, Width = 90, VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Polomer štetca v mm (0 = jedna ploška)" };
        slider.ValueChanged += (_, e) => _vp.PaintRadius = e.NewValue;
        _paintBar.Children.Add(slider);
    }
}
