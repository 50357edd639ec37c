/*
 * Builds the right-hand panel as a stack of rows: options of the current canvas tool, then shared
 * actions for a multi-selection, then the properties of the active layer. The panel rebuilds on
 * session, tool, path and color-pick events, but a non-forced rebuild is skipped when a
 * fingerprint of the structure-deciding state has not changed. This lets a slider being dragged
 * survive the model edits it causes. Layer edits go through Session.Edit, which finds the layer by
 * id inside the edit. Slider edits share a merge key, commit only on release and then break
 * history, so one drag becomes one undo step. The _building flag mutes row callbacks while rows
 * are created or synced, and UpdateLive pushes live transform values into registered sliders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ClipCore.Core;
using ClipCore.Media;
using PhotoCore.Core;
using Editing = PhotoCore.Core.Editing;

namespace PhotoCore.Editor;

/// <summary>Right side: options of the active tool and the properties of the selected layer.</summary>
public sealed class PropertiesPanel : StackPanel
{
    /// <summary>
    /// Session holding the document, selection, active layer and undo history; every document
    /// change made from this panel goes through it.
    /// </summary>
    private readonly Session _s;
    /// <summary>
    /// Canvas view supplying the current tool, the tool options, the active pen path and
    /// canvas-side commands such as cropping and selection actions.
    /// </summary>
    private readonly CanvasView _cv;
    /// <summary>
    /// True while rows are being built or sliders are synced from the model; callbacks return early
    /// while it is set, so assigning initial values never writes back into the document.
    /// </summary>
    private bool _building;
    /// <summary>
    /// Set by edits that add or remove rows (effects, mask, style, LUT, stops), so the next
    /// Rebuild(false) rebuilds even if the fingerprint key is unchanged; cleared by each rebuild.
    /// </summary>
    private bool _dirtyStructure;
    /// <summary>
    /// System font list shared by every panel instance, filled on the first FontChoices call and
    /// then reused.
    /// </summary>
    private static List<(string id, string name)>? _systemFonts;
    /// <summary>
    /// Fingerprint of the last built panel; it starts empty, so the first comparison cannot match a
    /// real key.
    /// </summary>
    private string _lastKey = "";

    public PropertiesPanel(Session s, CanvasView cv)
    {
        _s = s;
        _cv = cv;
        // Model edits rebuild without force, so an edit that only changes values (a slider drag)
        // keeps the key and leaves the existing rows alone.
        s.Changed += () => Rebuild(false);
        // A tool switch always rebuilds, because the whole tool-options section differs per tool.
        cv.ToolChanged += () => Rebuild(true);
        // Handle drags on the canvas only refresh values in existing sliders and never rebuild.
        cv.LiveChanged += UpdateLive;
        // The path list is shown only under the pen tool, so path changes under other tools are
        // ignored.
        cv.PathsChanged += () => { if (cv.Tool == Tool.Pen) Rebuild(true); };
        // Forced, because a picked color changes ToolOptions, which is not part of the
        // fingerprint, and color rows must show the new value.
        cv.ColorPicked += _ => Rebuild(true);
        Rebuild(true);
    }

    /// <summary>
    /// Sliders that follow live canvas drags, keyed "x", "y", "sx", "sy" and "rot"; it is cleared
    /// and refilled through LayerSlider's liveKey on every rebuild, so it only holds sliders
    /// currently in the panel.
    /// </summary>
    private readonly Dictionary<string, Slider> _live = [];

    /// <summary>During a drag of handles (immediate model changes) keep the open panel in step
    /// so the user sees the actual values.</summary>
    private void UpdateLive()
    {
        // Nothing to sync when no layer is active.
        Layer? l = _s.Active;
        if (l == null) return;
        // Muted so that setting slider values does not fire edits back into the model while the
        // canvas is already changing it.
        _building = true;
        try
        {
            // Clamping keeps the value inside the slider's own range; a layer at X = 5000 on a
            // 1920-wide canvas shows at the maximum 3840 while the model keeps 5000.
            if (_live.TryGetValue("x", out Slider? sx)) sx.Value = Math.Clamp(l.X, sx.Minimum, sx.Maximum);
            if (_live.TryGetValue("y", out Slider? sy)) sy.Value = Math.Clamp(l.Y, sy.Minimum, sy.Maximum);
            // Scale is stored as a factor but shown in percent, so 1.25 becomes 125.
            if (_live.TryGetValue("sx", out Slider? wx)) wx.Value = Math.Clamp(l.ScaleX * 100, wx.Minimum, wx.Maximum);
            if (_live.TryGetValue("sy", out Slider? wy)) wy.Value = Math.Clamp(l.ScaleY * 100, wy.Minimum, wy.Maximum);
            if (_live.TryGetValue("rot", out Slider? rot)) rot.Value = Math.Clamp(l.RotationDeg, rot.Minimum, rot.Maximum);
        }
        finally { _building = false; }
    }

    /// <summary>
    /// Recreates every row of the panel. force = true always rebuilds; false rebuilds only when the
    /// fingerprint differs from the last one or a structural edit set _dirtyStructure.
    /// </summary>
    public void Rebuild(bool force)
    {
        Layer? l = _s.Active;
        // Collects everything that adds or removes rows: tool, active layer id and kind, effect
        // and gradient stop counts, mask shape and file, chroma, adjust presence, selection state,
        // style parts, clipping, selection count and mask flags. Plain values such as opacity or
        // position are not in it, so changing them leaves the panel untouched.
        string key = $"{_cv.Tool}|{l?.Id}|{l?.Kind}|{l?.Effects.Count}|{l?.Mask?.Shape?.Shape}|{l?.Mask?.File}|{l?.ChromaKey?.Enabled}|{l?.Adjust != null}|{_s.HasSelection}|{l?.Style?.Shadow != null}{l?.Style?.Glow != null}{l?.Style?.Stroke != null}|{l?.Gradient?.Kind}{l?.Gradient?.Stops.Count}|{l?.Clipped}{l?.Area?.Preset}|{_s.SelectedIds.Count}|{_s.MaskPaint}{_s.ShowMask}";
        if (!force && key == _lastKey && !_dirtyStructure) return;
        _lastKey = key;
        _dirtyStructure = false;
        _building = true;
        // Old rows and the live-slider registrations are dropped together so UpdateLive never
        // targets a removed slider.
        Children.Clear();
        _live.Clear();
        try
        {
            // Tool options always come first, then the multi-selection block, then either the
            // active layer's sections or a hint row.
            BuildToolOptions();
            if (_s.MultiSelect) BuildMulti();
            if (l != null) BuildLayer(l);
            else Children.Add(Ui.Dim("Vyber vrstvu v zozname alebo tuknutim na platne (V)."));
        }
        finally { _building = false; }
    }

    // -------------------------------------------------------------- edit helpers

    private void Edit(string label, Action<Layer> a, string? mergeKey = null, bool structure = false)
    {
        // The active layer id is captured at click time and looked up again inside the edit in the
        // document the session passes; if the layer is gone by then, the action is skipped.
        // Without an active layer nothing happens.
        string? id = _s.ActiveLayerId;
        if (id == null) return;
        // Marks the panel for rebuild even when the change does not alter the fingerprint key.
        if (structure) _dirtyStructure = true;
        _s.Edit(label, d => { Layer? x = d.Find(id); if (x != null) a(x); }, mergeKey);
    }

    /// <summary>
    /// Adds a slider row bound to one property of the active layer. Precondition: a layer is
    /// active, since its id is read with the null-forgiving operator; only BuildLayer and the
    /// builders it calls use this.
    /// </summary>
    private void LayerSlider(string label, double min, double max, double value, Action<Layer, double> set, Func<double, string>? fmt = null,
        double step = 0.01, string? liveKey = null, double? resetTo = null)
    {
        string id = _s.ActiveLayerId!;
        Grid row = Ui.SliderRow(label, min, max, value, (v, drag) =>
        {
            // Ignores value changes fired while the panel is built or synced.
            if (_building) return;
            // Every step of one drag uses the merge key "slider-" + layer id + "-" + label, so the
            // steps merge into one history entry; the release (drag false) commits it.
            _s.Edit(label, d => { Layer? x = d.Find(id); if (x != null) set(x, v); }, mergeKey: "slider-" + id + "-" + label, commit: !drag);
            // After release the history is broken, so the next drag starts a new undo step instead
            // of merging into this one.
            if (!drag) _s.History.Break();
        }, fmt, step, resetTo != null ? () => Edit(label, x => set(x, resetTo.Value)) : null);
        // Relies on Ui.SliderRow placing the Slider at child index 1 of its grid.
        if (liveKey != null) _live[liveKey] = (Slider)row.Children[1];
        Children.Add(row);
    }

    /// <summary>
    /// Adds the header and rows for the current tool. Tool settings are written straight into
    /// ToolOptions, not into the document, so they bypass Session.Edit and undo. A
    /// selection-actions row is added under any tool while a selection exists.
    /// </summary>
    private void BuildToolOptions()
    {
        // Options object shared with the canvas; the row callbacks mutate it in place.
        ToolOptions o = _cv.Options;
        Tool tool = _cv.Tool;
        Children.Add(Ui.Header(ToolName(tool)));
        switch (tool)
        {
            case Tool.Brush:
            case Tool.Eraser:
                Children.Add(Ui.SliderRow("Velkost", 1, 400, o.BrushSize, (v, _) => o.BrushSize = v, v => Ui.Num(v) + " px", 1));
                Children.Add(Ui.SliderRow("Makkost", 0, 1, o.BrushSoftness, (v, _) => o.BrushSoftness = v, Ui.Pct, 0.05));
                Children.Add(Ui.SliderRow("Krytie", 0.05, 1, o.BrushOpacity, (v, _) => o.BrushOpacity = v, Ui.Pct, 0.05));
                // The color row disallows "none" here, so a null result falls back to white.
                if (tool == Tool.Brush) Children.Add(Ui.ColorRow("Farba", o.Color, c => o.Color = c ?? "#FFFFFF", allowNone: false));
                Children.Add(Ui.CheckRow("Tlak pera riadi sirku", o.PenPressure, v => o.PenPressure = v));
                // The mask-paint flag lives on the session rather than in ToolOptions, so it is
                // toggled there and followed by Refresh; the hint row below appears only while it
                // is on.
                Children.Add(Ui.CheckRow("Kreslit do masky vrstvy", _s.MaskPaint, v => { _s.MaskPaint = v; _s.Refresh(); }));
                if (_s.MaskPaint)
                    Children.Add(Ui.Dim("Stetec skryva (cierna do masky), guma odkryva. Nahlad masky zapnes nizsie v sekcii Maska."));
                Children.Add(Ui.Dim(tool == Tool.Brush
                    ? "Stetec kresli do kresliacej vrstvy (nedestruktivne) - ak aktivna nie je kresba, vytvori sa nad nou. [ ] = velkost."
                    : "Guma na obrazkovej vrstve maze pixely (nova verzia suboru, Undo funguje), na kresbe maze tahy."));
                break;
            case Tool.Clone:
            case Tool.Heal:
                Children.Add(Ui.SliderRow("Velkost", 1, 400, o.BrushSize, (v, _) => o.BrushSize = v, v => Ui.Num(v) + " px", 1));
                Children.Add(Ui.SliderRow("Makkost", 0, 1, o.BrushSoftness, (v, _) => o.BrushSoftness = v, Ui.Pct, 0.05));
                Children.Add(Ui.SliderRow("Krytie", 0.05, 1, o.BrushOpacity, (v, _) => o.BrushOpacity = v, Ui.Pct, 0.05));
                // Only the clone stamp has the aligned-source option; the healing tool shares the
                // brush sliders.
                if (tool == Tool.Clone) Children.Add(Ui.CheckRow("Zdroj sa posuva so stetcom", o.CloneAligned, v => o.CloneAligned = v));
                Children.Add(Ui.Dim(tool == Tool.Clone
                    ? "Alt+klik urci zdroj (zeleny kriz), potom tahaj - pixely sa kopiruju zo zdroja. Funguje na obrazkovej vrstve (ina sa prevedie na obrazok)."
                    : "Retus: bez zdroja zahladi skvrnu z okolia (rozmazanim), s Alt+klikom kopiruje zo zdroja a dofarbi ju podla okolia."));
                break;
            case Tool.Wand:
            case Tool.Fill:
                Children.Add(Ui.SliderRow("Tolerancia", 0, 0.6, o.WandTolerance, (v, _) => o.WandTolerance = v, Ui.Pct, 0.01));
                Children.Add(Ui.CheckRow("Len suvisla oblast", o.WandContiguous, v => o.WandContiguous = v));
                if (tool == Tool.Fill)
                    Children.Add(Ui.ColorRow("Farba", o.Color, c => o.Color = c ?? "#FFFFFF", allowNone: false));
                Children.Add(Ui.Dim(tool == Tool.Wand
                    ? "Klik vyberie podobne farby (zlozeny obraz). Shift+klik pridava k vyberu."
                    : "Vyplni vyber, alebo suvislu oblast pod kurzorom v aktivnej obrazkovej vrstve."));
                // The magic wand gets the same smart-select buttons as the selection tools.
                if (tool == Tool.Wand) AddSmartSelect();
                break;
            case Tool.SelectRect:
            case Tool.SelectEllipse:
            case Tool.Lasso:
            case Tool.MagnetLasso:
                // Only the magnetic lasso has a snap radius; all four selection tools share the
                // feather slider.
                if (tool == Tool.MagnetLasso)
                {
                    Children.Add(Ui.SliderRow("Dosah magnetu", 4, 60, o.MagnetRadius, (v, _) => o.MagnetRadius = v, v => Ui.Num(v) + " px", 1));
                    Children.Add(Ui.Dim("Ciara sa pri tahani pritahuje k najblizsej hrane v obraze (zlozeny obraz). Kde hrana nie je, ide za kurzorom."));
                }
                Children.Add(Ui.SliderRow("Makky okraj", 0, 60, o.Feather, (v, _) => o.Feather = v, v => Ui.Num(v) + " px", 1));
                Children.Add(Ui.Dim("Tahaj na platne. Shift = stvorec/kruh. Delete zmaze pixely pod vyberom, Ctrl+J = vyber do novej vrstvy, Ctrl+D zrusi."));
                AddSmartSelect();
                break;
            case Tool.Shape:
                // Shape kinds come from the catalog as id and name pairs; the chosen id is stored
                // in ToolOptions for the next drawn shape.
                Children.Add(Ui.ComboRow("Tvar", Catalog.Shapes.Select(x => (x.Id, x.Name)), o.ShapeKind, v => o.ShapeKind = v));
                Children.Add(Ui.ColorRow("Vypln", o.ShapeFill, c => o.ShapeFill = c, allowNone: true));
                Children.Add(Ui.ColorRow("Obrys", o.ShapeStroke, c => o.ShapeStroke = c, allowNone: true));
                Children.Add(Ui.SliderRow("Hrubka obrysu", 0, 80, o.ShapeStrokeWidth, (v, _) => o.ShapeStrokeWidth = v, v => Ui.Num(v) + " px", 1));
                Children.Add(Ui.Dim("Tahaj na platne - vznikne vrstva tvaru (potom sa da menit v jej vlastnostiach)."));
                break;
            case Tool.Gradient:
                // The three gradient kinds use the same ids as the gradient layer's own kind
                // combo.
                Children.Add(Ui.ComboRow("Druh", [("linear", "Linearny"), ("radial", "Kruhovy"), ("conic", "Kuzelovy")], o.GradientKind, v => o.GradientKind = v));
                Children.Add(Ui.ColorRow("Od", o.GradientFrom, c => o.GradientFrom = c ?? "#000000", allowNone: false));
                Children.Add(Ui.ColorRow("Do", o.GradientTo, c => o.GradientTo = c ?? "#FFFFFF", allowNone: false));
                Children.Add(Ui.CheckRow("Do priehladna", o.GradientToTransparent, v => o.GradientToTransparent = v));
                Children.Add(Ui.Dim("Tahaj na platne (smer a dlzka). Vznikne gradientova vrstva - da sa upravovat kedykolvek. S vyberom sa gradient orezhe nan."));
                break;
            case Tool.Perspective:
                Children.Add(Ui.Dim("Tahaj styri rohy vrstvy - obsah sa pokrivi do styruholnika (mockupy, narovnanie fotky dokumentu)."));
                // Perspective presets act on the layer that is active at click time, not the one
                // shown when the panel was built.
                WrapPanel pp = new();
                // Reset sets Corners to null, dropping any custom corners.
                pp.Children.Add(Ui.Btn("Vynulovat rohy", () => { if (_s.Active is not Layer l) return; _s.Edit("Perspektiva", d => { Layer? x = d.Find(l.Id); if (x != null) x.Corners = null; }); }));
                // Each preset writes a fixed eight-value Corners array in a single undoable edit.
                pp.Children.Add(Ui.Btn("Sklonit dozadu", () => { if (_s.Active is not Layer l) return; _s.Edit("Perspektiva", d => { Layer? x = d.Find(l.Id); if (x != null) x.Corners = [0.12, 0, 0.88, 0, 1, 1, 0, 1]; }); }, text: "Horna hrana uzsia"));
                pp.Children.Add(Ui.Btn("Doprava", () => { if (_s.Active is not Layer l) return; _s.Edit("Perspektiva", d => { Layer? x = d.Find(l.Id); if (x != null) x.Corners = [0, 0.1, 1, 0, 1, 1, 0, 0.9]; }); }));
                Children.Add(pp);
                break;
            case Tool.Crop:
                Children.Add(Ui.Dim("Tahaj obdlznik, Enter = orezat platno, Esc = zrusit."));
                WrapPanel cp = new();
                cp.Children.Add(Ui.Btn("Orezat (Enter)", () => _cv.ApplyCrop(), primary: true));
                // Each ratio button fits the largest rectangle of that ratio centered in the
                // canvas, with scale s = min(W/w, H/h). For a 1920 x 1080 canvas and 4:5, s =
                // min(480, 216) = 216, giving 864 x 1080 with its left edge at 528 and top at 0.
                foreach ((string r, double w, double h) in new[] { ("1:1", 1, 1), ("4:5", 4, 5), ("16:9", 16, 9), ("9:16", 9, 16), ("3:2", 3, 2) })
                    cp.Children.Add(Ui.Btn(r, () =>
                    {
                        Document d = _s.Doc;
                        double s = Math.Min(d.Width / w, d.Height / h);
                        float rw = (float)(w * s), rh = (float)(h * s);
                        // Only places the crop rectangle on the canvas; cropping happens later
                        // through Enter or the crop button.
                        _cv.SetCropRect(new SkiaSharp.SKRect((d.Width - rw) / 2, (d.Height - rh) / 2, (d.Width + rw) / 2, (d.Height + rh) / 2));
                    }));
                Children.Add(cp);
                break;
            case Tool.Pen:
                BuildPenOptions();
                break;
            case Tool.Text:
                Children.Add(Ui.Dim("Klik na platno vlozi textovu vrstvu."));
                break;
            case Tool.Eyedropper:
                Children.Add(Ui.Dim("Klik nabera farbu zo zlozeneho obrazu do stetca / vyplne / tvaru."));
                break;
            case Tool.Hand:
                Children.Add(Ui.Dim("Tahaj = posun pohladu (aj stredne tlacidlo alebo medzernik). Koliesko = zoom, Ctrl+0 = cele."));
                break;
            default:
                Children.Add(Ui.Dim("Klik vyberie vrstvu, tahaj = presun, rohy = velkost (Shift = nerovnomerne), kruzok hore = otocenie (Shift = po 15 st.), Ctrl + bocny uchop = skosenie. Sipky = posun o 1 px (Shift 10)."));
                break;
        }
        // Selection commands are shown under every tool while a selection exists.
        if (_s.HasSelection)
        {
            WrapPanel selRow = new() { Margin = new Thickness(0, 4, 0, 0) };
            // Opens a modal dialog that works on the session's current selection.
            selRow.Children.Add(Ui.Btn("Vylepsit okraj...", () => new RefineSelectionDialog(Window.GetWindow(this), _s).ShowDialog(), primary: true, text: "Rozsirit / zuzit, zjemnit, kontrast okraja"));
            selRow.Children.Add(Ui.Btn("Zrusit vyber", () => _s.ClearSelection()));
            selRow.Children.Add(Ui.Btn("Invertovat", () => _cv.InvertSelection()));
            selRow.Children.Add(Ui.Btn("Orezat na vyber", () => _cv.CropToSelection()));
            selRow.Children.Add(Ui.Btn("Do novej vrstvy", () => _cv.LayerViaCopy(false)));
            selRow.Children.Add(Ui.Btn("Vystrihnut do vrstvy", () => _cv.LayerViaCopy(true)));
            selRow.Children.Add(Ui.Btn("Zmazat pixely", () => _cv.DeleteSelectionOrLayer()));
            // The as-cast yields null when the host window is not an EditorWindow, and the click
            // then does nothing.
            selRow.Children.Add(Ui.Btn("Odstranit objekt", () => (Window.GetWindow(this) as EditorWindow)?.RemoveObject(),
                text: "Vyplni vyber zaplatami z okolia (content-aware)"));
            Children.Add(selRow);
        }
    }

    /// <summary>Shared layerwise operations (alignment, spacing, grouping) enabled once more
    /// than one layer is selected.</summary>
    private void BuildMulti()
    {
        // The first selected layer's opacity seeds the shared slider, so this needs a non-empty
        // selection, which MultiSelect is checked for before the call.
        List<Layer> sel = _s.Selected;
        Children.Add(Ui.Header($"Vybranych vrstiev: {sel.Count}"));
        Children.Add(Ui.SliderRow("Krytie vsetkych", 0, 1, sel[0].Opacity, (v, drag) =>
        {
            if (_building) return;
            // One merge key for all layers, so a drag over several layers becomes one undo step.
            _s.EditSelected("Krytie", x => x.Opacity = v, mergeKey: "multi-op");
            if (!drag) _s.History.Break();
        }, Ui.Pct, 0.01));

        WrapPanel align = new();
        // Each tuple gives the button glyph, the mode passed to AlignMany and the tooltip.
        foreach ((string t, string how, string tip) in new[] { ("←", "left", "Zarovnat vlavo"), ("↔", "hcenter", "Na stred vodorovne"), ("→", "right", "Vpravo"),
            ("↑", "top", "Hore"), ("↕", "vcenter", "Na stred zvisle"), ("↓", "bottom", "Dole") })
            align.Children.Add(Ui.Btn(t, () => { List<string> ids = [.. _s.SelectedIds]; _s.Edit("Zarovnat", d =>
                Editing.AlignMany(d, ids.Select(d.Find).Where(x => x != null).ToList()!, how)); }, text: tip));
        Children.Add(align);

        WrapPanel spread = new();
        // Distribution is horizontal with true and vertical with false; the tooltip asks for at
        // least three layers.
        spread.Children.Add(Ui.Btn("Rozlozit vodorovne", () => { List<string> ids = [.. _s.SelectedIds]; _s.Edit("Rozlozit", d => Editing.DistributeMany(d, ids.Select(d.Find).Where(x => x != null).ToList()!, true)); }, text: "Rovnomerne medzery (aspon 3 vrstvy)"));
        spread.Children.Add(Ui.Btn("Rozlozit zvisle", () => { List<string> ids = [.. _s.SelectedIds]; _s.Edit("Rozlozit", d => Editing.DistributeMany(d, ids.Select(d.Find).Where(x => x != null).ToList()!, false)); }));
        Children.Add(spread);

        WrapPanel grp = new();
        grp.Children.Add(Ui.Btn("Do skupiny", () =>
        {
            List<string> ids = [.. _s.SelectedIds];
            Layer? g = null;
            // The new group is captured from inside the edit lambda and is selected only if
            // GroupLayers returned one.
            _s.Edit("Skupina", d => g = Editing.GroupLayers(d, ids));
            if (g != null) _s.Select(g.Id);
        }, primary: true));
        // Hide and lock apply to every selected layer through EditSelected.
        grp.Children.Add(Ui.Btn("Skryt", () => _s.EditSelected("Skryt", x => x.Visible = false)));
        grp.Children.Add(Ui.Btn("Zamknut", () => _s.EditSelected("Zamknut", x => x.Locked = true)));
        grp.Children.Add(Ui.Btn("Zmazat", () =>
        {
            List<string> ids = [.. _s.SelectedIds];
            // All removals happen in one edit, so a single undo restores every deleted layer.
            _s.Edit("Zmazat vrstvy", d => { foreach (string id in ids) Editing.Remove(d, id); });
            // Selection then moves to the document's last layer, or to null when none remain.
            _s.Select(_s.Doc.Layers.LastOrDefault()?.Id);
        }));
        Children.Add(grp);
    }

    /// <summary>Subject selection (U2-Net) and selection by color range.</summary>
    private void AddSmartSelect()
    {
        WrapPanel r = new() { Margin = new Thickness(0, 4, 0, 0) };
        // Subject selection runs on the editor window; the as-cast makes it a no-op elsewhere.
        r.Children.Add(Ui.Btn("Vybrat predmet", () => (Window.GetWindow(this) as EditorWindow)?.SelectSubject(), primary: true,
            text: "Model U2-Net najde hlavny predmet a spravi z neho vyber"));
        // The color-range dialog is seeded with the current tool color.
        r.Children.Add(Ui.Btn("Vybrat podla farby...", () => new ColorRangeDialog(Window.GetWindow(this), _s, _cv.Options.Color).ShowDialog(), text: "Vsetky pixely podobnej farby v celom obraze"));
        Children.Add(r);
    }

    // -------------------------------------------------------------- pen (paths)

    /// <summary>The pen tool: edit the active saved path, create a new one, convert it to a selection / shape / outline.</summary>
    private void BuildPenOptions()
    {
        ToolOptions o = _cv.Options;
        List<PenPath> paths = _s.Doc.Paths;
        Children.Add(Ui.Dim("Klik = ostry bod, klik a tahaj = hladky bod s rukovatami, klik na prvy bod = uzavriet. Tahanie bodu / rukovate upravi cestu (Alt = rukovate zvlast, Alt + klik na bod = ostry roh). Enter / Esc = ukoncit, Backspace = zmazat posledny bod."));
        // The chooser appears only when the document has paths; each entry shows the name, node
        // count and whether it is closed.
        if (paths.Count > 0)
            Children.Add(Ui.ComboRow("Cesta", paths.Select(p => (p.Id, $"{p.Name} ({p.Nodes.Count} bodov{(p.Closed ? ", uzavreta" : "")})")).ToList(),
                _cv.ActivePathId ?? "", v => { _cv.ActivePathId = v; _cv.Invalidate(); Rebuild(true); }));
        PenPath? active = _cv.ActivePath;
        WrapPanel row = new();
        // Clearing ActivePathId makes the next canvas click start a new path.
        row.Children.Add(Ui.Btn("Nova cesta", () => { _cv.ActivePathId = null; _cv.Invalidate(); Rebuild(true); }, text: "Dalsi klik na platno zacne novu cestu"));
        // Conversions and renaming need at least two nodes; a single point has no segment to use.
        if (active is { Nodes.Count: >= 2 })
        {
            row.Children.Add(Ui.Btn("Na vyber", () => _cv.PathToSelection(active), primary: true, text: "Uzavreta oblast cesty ako vyber (makky okraj podla nastrojov vyberu)"));
            // The shape fill falls back to a fixed blue when the shape fill option is none, so a
            // shape from a path is always filled.
            row.Children.Add(Ui.Btn("Na tvar", () => PathToLayer(active, o.ShapeFill ?? "#4C8DFF", o.ShapeStroke, o.ShapeStrokeWidth),
                text: $"Vrstva tvaru s vyplnou (farby nizsie)"));
            // An outline has no fill; the stroke falls back to the brush color and the width is at
            // least 1 px, so a zero width still draws a line.
            row.Children.Add(Ui.Btn("Obrys", () => PathToLayer(active, null, o.ShapeStroke ?? o.Color, Math.Max(1, o.ShapeStrokeWidth)),
                text: "Vrstva len s ciarou pozdlz cesty"));
            row.Children.Add(Ui.Btn("Premenovat", () =>
            {
                // A small rename window is built inline and owned by the panel's window so it
                // opens centered over it.
                var w = new Window { Title = "Nazov cesty", Width = 360, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = Window.GetWindow(this), Background = Ui.Brush("Surface"), ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false };
                var box = new StackPanel { Margin = new Thickness(14) };
                var tb = new TextBox { Text = active.Name };
                var ok = new Button { Content = "OK", Style = Ui.Style("Primary"), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(14, 5, 14, 5) };
                // Setting DialogResult closes the window and makes ShowDialog return true; closing
                // it any other way returns false and nothing changes.
                ok.Click += (_, _) => { w.DialogResult = true; };
                box.Children.Add(tb); box.Children.Add(ok); w.Content = box;
                tb.SelectAll(); tb.Focus();
                // Empty or whitespace-only names are ignored.
                if (w.ShowDialog() == true && tb.Text.Trim().Length > 0)
                {
                    // Id and trimmed name are captured before the edit, so the lambda does not
                    // read the dialog's controls.
                    string pid = active.Id, nn = tb.Text.Trim();
                    _s.Edit("Premenovat cestu", d => d.Paths.First(x => x.Id == pid).Name = nn);
                    Rebuild(true);
                }
            }));
        }
        // Deleting is offered for any active path, even one with a single node; the active path is
        // then cleared.
        if (active != null)
            row.Children.Add(Ui.Btn("Zmazat", () => { string id = active.Id; _s.Edit("Zmazat cestu", d => d.Paths.RemoveAll(x => x.Id == id)); _cv.ActivePathId = null; Rebuild(true); }));
        // Gives every button in the row the same spacing.
        foreach (Button b in row.Children.OfType<Button>()) b.Margin = new Thickness(0, 4, 6, 0);
        Children.Add(row);
        Children.Add(Ui.ColorRow("Vypln", o.ShapeFill, c => o.ShapeFill = c, allowNone: true));
        Children.Add(Ui.ColorRow("Obrys", o.ShapeStroke, c => o.ShapeStroke = c, allowNone: true));
        Children.Add(Ui.SliderRow("Hrubka obrysu", 0, 80, o.ShapeStrokeWidth, (v, _) => o.ShapeStrokeWidth = v, v => Ui.Num(v) + " px", 1));
        if (paths.Count > 0) Children.Add(Ui.Dim($"Cesty sa ukladaju v dokumente ({paths.Count}); vidno ich, ked je zapnute pero."));
    }

    /// <summary>
    /// Builds a shape layer from the path outside the edit, appends it on top of the layer list in
    /// one undoable edit, selects it and reports its rounded size. The size message reads
    /// layer.Shape, so ToShapeLayer must return a layer with shape content.
    /// </summary>
    private void PathToLayer(PenPath p, string? fill, string? stroke, double width)
    {
        Layer layer = PenPaths.ToShapeLayer(p, fill, stroke, width);
        // The undo label tells an outline (no fill) from a filled shape.
        _s.Edit(fill == null ? "Obrys cesty" : "Tvar z cesty", d => d.Layers.Add(layer));
        _s.Select(layer.Id);
        _s.Say($"Vrstva {layer.Name}: {Math.Round(layer.Shape!.Width)} x {Math.Round(layer.Shape!.Height)} px.");
    }

    /// <summary>Catalog fonts, then the user's own fonts, then every system font installed in Windows.</summary>
    private static List<(string id, string name)> FontChoices()
    {
        // The ??= makes the system font enumeration run once. Blank names and names starting with
        // "@" are dropped, duplicates removed, the rest sorted case-insensitively, given ids
        // prefixed "sys:" and names suffixed " (Windows)".
        _systemFonts ??= SkiaSharp.SKFontManager.Default.FontFamilies
            .Where(f => !string.IsNullOrWhiteSpace(f) && !f.StartsWith("@"))
            .Distinct()
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .Select(f => ("sys:" + f, f + " (Windows)"))
            .ToList();
        // Catalog fonts come first, then the user's fonts, then system fonts; a new list is built
        // on every call.
        return Catalog.Fonts.Select(f => (f.Id, f.Name)).Concat(UserLibrary.UserFonts()).Concat(_systemFonts).ToList();
    }

    /// <summary>
    /// Header text for each tool; tools not listed fall back to the enum name.
    /// </summary>
    public static string ToolName(Tool t) => t switch
    {
        Tool.Move => "Presun a transformacia (V)",
        Tool.Crop => "Orez (C)",
        Tool.SelectRect => "Vyber obdlznik (M)",
        Tool.SelectEllipse => "Vyber elipsa",
        Tool.Lasso => "Laso (L)",
        Tool.MagnetLasso => "Magneticke laso (Shift+L)",
        Tool.Wand => "Carovna palicka (W)",
        Tool.Brush => "Stetec (B)",
        Tool.Eraser => "Guma (E)",
        Tool.Clone => "Klonovacia peciatka (S)",
        Tool.Heal => "Retus (J)",
        Tool.Text => "Text (T)",
        Tool.Shape => "Tvar (U)",
        Tool.Eyedropper => "Pipeta (I)",
        Tool.Fill => "Vyplnenie (G)",
        Tool.Gradient => "Gradient (G)",
        Tool.Perspective => "Perspektiva (P)",
        Tool.Hand => "Ruka (H)",
        Tool.Pen => "Pero - cesty (A)",
        _ => t.ToString()
    };

    /// <summary>
    /// Adds the sections for one layer in a fixed order: header, blending and opacity, transform, a
    /// kind-specific section, color adjustments, effects, layer style and mask. Every row writes
    /// through Edit or LayerSlider, so all changes target the layer by id and are undoable.
    /// </summary>
    private void BuildLayer(Layer l)
    {
        Document d = _s.Doc;
        Children.Add(Ui.Header("Vrstva: " + l.Name));

        Children.Add(Ui.ComboRow("Miesanie", Catalog.BlendModes.Select(b => (b, Catalog.BlendNames[b])),
            l.Blend, v => Edit("Miesanie", x => x.Blend = v)));
        // The same opacity property is labelled as strength for adjustment layers; reset returns
        // it to 1.
        LayerSlider(l.Kind == "adjust" ? "Sila upravy" : "Priehladnost", 0, 1, l.Opacity, (x, v) => x.Opacity = v, Ui.Pct, 0.01, resetTo: 1);
        // The clipping checkbox is not shown for the layer at index 0; changing it is structural
        // because the clipped flag is part of the fingerprint.
        if (_s.Doc.IndexOf(l.Id) > 0)
            Children.Add(Ui.CheckRow("Orezat na vrstvu pod (clipping)", l.Clipped, v => Edit("Orezova maska", x => x.Clipped = v, structure: true)));

        // Transform
        Children.Add(Ui.Header("Transformacia"));
        // Position sliders span -W to 2W and reset to the canvas center; for a 1920-wide canvas
        // that is -1920 to 3840 with reset 960. Both are registered as live sliders.
        LayerSlider("X", -d.Width, d.Width * 2, l.X, (x, v) => x.X = v, v => Ui.Num(v) + " px", 1, "x", resetTo: d.Width / 2.0);
        LayerSlider("Y", -d.Height, d.Height * 2, l.Y, (x, v) => x.Y = v, v => Ui.Num(v) + " px", 1, "y", resetTo: d.Height / 2.0);
        // Width also drives height while both scales are equal within 1e-6: at 1.0 and 1.0, moving
        // width to 150 sets both to 1.5. Once the height slider makes them differ, width changes
        // only ScaleX.
        LayerSlider("Sirka", 1, 500, l.ScaleX * 100, (x, v) => { bool link = Math.Abs(x.ScaleX - x.ScaleY) < 1e-6; x.ScaleX = v / 100; if (link) x.ScaleY = v / 100; }, v => Ui.Num(v) + " %", 1, "sx", resetTo: 100);
        LayerSlider("Vyska", 1, 500, l.ScaleY * 100, (x, v) => x.ScaleY = v / 100, v => Ui.Num(v) + " %", 1, "sy", resetTo: 100);
        LayerSlider("Otocenie", -180, 180, l.RotationDeg, (x, v) => x.RotationDeg = v, Ui.Deg, 1, "rot", resetTo: 0);
        LayerSlider("Skosenie X", -80, 80, l.SkewX, (x, v) => x.SkewX = v, Ui.Deg, 1, resetTo: 0);
        LayerSlider("Skosenie Y", -80, 80, l.SkewY, (x, v) => x.SkewY = v, Ui.Deg, 1, resetTo: 0);
        WrapPanel tr = new();
        tr.Children.Add(Ui.Btn("Zrkadlo", () => Edit("Zrkadlo", x => x.FlipX = !x.FlipX)));
        tr.Children.Add(Ui.Btn("Preklopit", () => Edit("Preklopit", x => x.FlipY = !x.FlipY)));
        // Per the tooltips, FitLayer with false fits the whole layer into the canvas and with true
        // makes it cover the canvas.
        tr.Children.Add(Ui.Btn("Vojst", () => Edit("Prisposobit", x => Editing.FitLayer(d, x, false)), text: "Cela vrstva do platna"));
        tr.Children.Add(Ui.Btn("Vyplnit", () => Edit("Vyplnit platno", x => Editing.FitLayer(d, x, true)),
            text: "Vrstva prekryje cele platno"));
        tr.Children.Add(Ui.Btn("Stred", () => Edit("Stred", x => Editing.Center(d, x))));
        // The six buttons call Align on the single layer with the same mode strings used for
        // multi-selection alignment.
        foreach ((string t, string how) in new[] { ("←", "left"), ("↔", "hcenter"), ("→", "right"), ("↑", "top"), ("↕", "vcenter"), ("↓", "bottom") })
            tr.Children.Add(Ui.Btn(t, () => Edit("Zarovnat", x => Editing.Align(d, x, how)), text: "Zarovnat"));
        Children.Add(tr);

        // Type specific
        switch (l.Kind)
        {
            case "text": BuildText(l); break;
            case "shape": BuildShape(l); break;
            case "image": BuildImage(l); break;
            case "gradient": BuildGradient(l); break;
            case "adjust": BuildAdjustLayer(l); break;
            case "group": BuildGroup(l); break;
            case "drawing":
                Children.Add(Ui.Header("Kresba"));
                // Drawing layers are assumed to carry Drawing content; the row shows how many
                // strokes it holds.
                Children.Add(Ui.Dim($"{l.Drawing!.Strokes.Count} tahov. Stetec (B) kresli do tejto vrstvy, guma (E) maze tahy."));
                Children.Add(Ui.Btn("Vymazat kresbu", () => Edit("Vymazat kresbu", x => x.Drawing!.Strokes.Clear())));
                break;
        }

        // Adjustments and filters
        Children.Add(Ui.Header("Upravy farieb"));
        // A layer without adjustments shows the defaults of a fresh Adjust that is only used for
        // display; writes go through Adj, which attaches an Adjust on the first change.
        Adjust adj = l.Adjust ?? new Adjust();
        LayerSlider("Jas", -1, 1, adj.Brightness, (x, v) => Adj(x).Brightness = v, Ui.Pct, 0.01, resetTo: 0);
        LayerSlider("Kontrast", -1, 1, adj.Contrast, (x, v) => Adj(x).Contrast = v, Ui.Pct, 0.01, resetTo: 0);
        LayerSlider("Sytost", -1, 1, adj.Saturation, (x, v) => Adj(x).Saturation = v, Ui.Pct, 0.01, resetTo: 0);
        LayerSlider("Teplota", -1, 1, adj.Temperature, (x, v) => Adj(x).Temperature = v, Ui.Pct, 0.01, resetTo: 0);
        LayerSlider("Expozicia", -1, 1, adj.Exposure, (x, v) => Adj(x).Exposure = v, Ui.Pct, 0.01, resetTo: 0);
        LayerSlider("Odtien", -180, 180, adj.Hue, (x, v) => Adj(x).Hue = v, Ui.Deg, 1, resetTo: 0);
        // The "none" entry stores a null FilterId.
        Children.Add(Ui.ComboRow("Filter", Catalog.Filters.Select(f => (f.Id, f.Name)), l.FilterId ?? "none", v => Edit("Filter", x => x.FilterId = v == "none" ? null : v)));
        // The LUT list is prefixed with a "none" entry. Choosing a look sets its strength to 1 if
        // unset, and the edit is structural because the strength slider exists only while a LUT is
        // set.
        Children.Add(Ui.ComboRow("Look (LUT)", new[] { ("none", "Bez") }.Concat(Catalog.Luts.Select(x => (x.Id, x.Name))), l.LutId ?? "none",
            v => Edit("Look", x => { x.LutId = v == "none" ? null : v; x.LutStrength ??= 1; }, structure: true)));
        if (l.LutId != null)
            LayerSlider("Sila looku", 0, 1, l.LutStrength ?? 1, (x, v) => x.LutStrength = v, Ui.Pct, 0.05, resetTo: 1);

        WrapPanel adjR = new();
        // The dialog opens for the layer active at click time, and the panel is rebuilt after it
        // closes to show the resulting values.
        adjR.Children.Add(Ui.Btn("Krivky a urovne...", () => { if (_s.Active is Layer l) new CurvesDialog(Window.GetWindow(this), _s, l).ShowDialog(); Rebuild(true); },
            primary: l.Adjust?.HasTone ?? false, text: "Histogram, krivka per kanal, cierny/biely bod a gama"));
        // This reset clears adjustments, filter and LUT but keeps effects.
        adjR.Children.Add(Ui.Btn("Vynulovat upravy", () => Edit("Vynulovat", x => { x.Adjust = null; x.FilterId = null; x.LutId = null; }, structure: true)));
        if (l.Kind == "image")
        {
            adjR.Children.Add(Ui.Btn("Deformacia...", () => { (Window.GetWindow(this) as EditorWindow)?.Warp(); Rebuild(true); },
                text: "Mriezka bodov, tahanim sa obraz ohyba (vydutie, vlna, vejar...) - zapecie sa do vrstvy"));
        }
        if (l.Kind == "image")
        {
            adjR.Children.Add(Ui.Btn("Auto urovne", () =>
            {
                // The layer's source bitmap comes from the renderer; when it is null the click
                // does nothing.
                SkiaSharp.SKBitmap? bmp = _s.Renderer.File(d, l.Image!.File);
                if (bmp == null) return;
                using SkiaSharp.SKBitmap res = Raster.AutoLevels(bmp);
                _s.WriteLayerBitmap(l, res, "Auto urovne");
            }, text: "Roztiahne histogram (destruktivne, Undo funguje)"));
        }
        Children.Add(adjR);

        // Effects
        Children.Add(Ui.Header("Efekty"));
        // One row per effect with a remove button and an amount slider; idx copies i so each
        // closure keeps its own index instead of the loop's final value.
        for (int i = 0; i < l.Effects.Count; i++)
        {
            int idx = i;
            Effect e = l.Effects[i];
            // An effect kind missing from the catalog is labelled with its raw Kind.
            EffectDef? def = Catalog.Effects.FirstOrDefault(x => x.Id == e.Kind);
            DockPanel holder = new();
            // Removal is by index and guarded, so an index beyond the current list does nothing.
            Button x = Ui.IconButton(0xE711, "Odstranit efekt", () => Edit("Odstranit efekt", l => { if (idx < l.Effects.Count) l.Effects.RemoveAt(idx); }, structure: true));
            x.Width = 24; x.Height = 22; DockPanel.SetDock(x, Dock.Right);
            holder.Children.Add(x);
            Grid row = Ui.SliderRow(def?.Name ?? e.Kind, 0, 1, e.Amount, (v, drag) =>
            {
                if (_building) return;
                string id = l.Id;
                // Each effect has its own merge key "fx-" + id + idx, so drags on different
                // effects do not merge; the index is guarded again inside the edit.
                _s.Edit("Efekt", dd => { Layer? ll = dd.Find(id); if (ll != null && idx < ll.Effects.Count) ll.Effects[idx].Amount = v; }, mergeKey: "fx-" + id + idx, commit: !drag);
                if (!drag) _s.History.Break();
            }, Ui.Pct, 0.01);
            holder.Children.Add(row);
            Children.Add(holder);
        }
        // Item 0 is a placeholder, so catalog entry k sits at index k + 1; the structural rebuild
        // after adding recreates the combo showing the placeholder again.
        ComboBox addFx = new() { Margin = new Thickness(0, 4, 0, 0) };
        addFx.Items.Add("+ Pridat efekt...");
        foreach (EffectDef ef in Catalog.Effects) addFx.Items.Add(ef.Name);
        addFx.SelectedIndex = 0;
        addFx.SelectionChanged += (_, _) =>
        {
            // Ignores the placeholder and changes made while building.
            if (_building || addFx.SelectedIndex <= 0) return;
            EffectDef ef = Catalog.Effects[addFx.SelectedIndex - 1];
            // A new effect starts at the catalog's default amount.
            Edit("Efekt " + ef.Name, x => x.Effects.Add(new Effect { Kind = ef.Id, Amount = ef.Default }), structure: true);
        };
        Children.Add(addFx);

        // Style and mask
        Children.Add(Ui.Header("Styl vrstvy"));
        LayerStyle? style = l.Style;
        WrapPanel styleRow = new();
        // Each button's label and highlight reflect whether that style part exists; ToggleStyle
        // adds or removes it.
        styleRow.Children.Add(Ui.Btn(style?.Shadow != null ? "Tien - prec" : "+ Tien", () => ToggleStyle("shadow"), primary: style?.Shadow != null));
        styleRow.Children.Add(Ui.Btn(style?.Glow != null ? "Ziara - prec" : "+ Ziara", () => ToggleStyle("glow"), primary: style?.Glow != null));
        styleRow.Children.Add(Ui.Btn(style?.Stroke != null ? "Obrys - prec" : "+ Obrys", () => ToggleStyle("stroke"), primary: style?.Stroke != null));
        Children.Add(styleRow);
        StyleShadow? sh = style?.Shadow;
        if (sh != null)
        {
            // These sliders are built only while the shadow exists, which the null-forgiving
            // accesses rely on.
            LayerSlider("Tien X", -200, 200, sh.X, (x, v) => x.Style!.Shadow!.X = v, v => Ui.Num(v) + " px", 1, resetTo: 10);
            LayerSlider("Tien Y", -200, 200, sh.Y, (x, v) => x.Style!.Shadow!.Y = v, v => Ui.Num(v) + " px", 1, resetTo: 10);
            LayerSlider("Tien - rozmazanie", 0, 200, sh.Blur, (x, v) => x.Style!.Shadow!.Blur = v, v => Ui.Num(v) + " px", 1, resetTo: 16);
            LayerSlider("Tien - krytie", 0, 1, sh.Opacity, (x, v) => x.Style!.Shadow!.Opacity = v, Ui.Pct, 0.05, resetTo: 0.6);
            Children.Add(Ui.ColorRow("Farba tiena", sh.Color, c => Edit("Farba tiena", x => x.Style!.Shadow!.Color = c ?? "#000000")));
        }
        StyleGlow? gl = style?.Glow;
        if (gl != null)
        {
            // Glow sliders exist only while a glow is set; strength is shown as a multiplier from
            // 1 to 8.
            LayerSlider("Ziara - polomer", 1, 300, gl.Blur, (x, v) => x.Style!.Glow!.Blur = v, v => Ui.Num(v) + " px", 1, resetTo: 24);
            LayerSlider("Ziara - sila", 1, 8, gl.Strength, (x, v) => x.Style!.Glow!.Strength = v, v => Ui.Num(v) + "x", 0.1, resetTo: 2);
            LayerSlider("Ziara - krytie", 0, 1, gl.Opacity, (x, v) => x.Style!.Glow!.Opacity = v, Ui.Pct, 0.05, resetTo: 0.9);
            Children.Add(Ui.ColorRow("Farba ziary", gl.Color, c => Edit("Farba ziary", x => x.Style!.Glow!.Color = c ?? "#FFD54A")));
        }
        StyleStroke? so = style?.Stroke;
        if (so != null)
        {
            // Stroke sliders exist only while a stroke is set; the checkbox chooses whether the
            // outline sits inside.
            LayerSlider("Obrys - sirka", 0, 120, so.Width, (x, v) => x.Style!.Stroke!.Width = v, v => Ui.Num(v) + " px", 1, resetTo: 8);
            LayerSlider("Obrys - krytie", 0, 1, so.Opacity, (x, v) => x.Style!.Stroke!.Opacity = v, Ui.Pct, 0.05, resetTo: 1);
            Children.Add(Ui.ColorRow("Farba obrysu", so.Color, c => Edit("Farba obrysu", x => x.Style!.Stroke!.Color = c ?? "#FFFFFF")));
            Children.Add(Ui.CheckRow("Obrys dovnutra", so.Inside, v => Edit("Obrys dovnutra", x => x.Style!.Stroke!.Inside = v)));
        }
        if (style != null) Children.Add(Ui.Dim("Styl sa kresli zo siluety vrstvy (alfa), takze funguje aj na texte a tvare. Rozmery su v px obsahu - menia sa s mierkou vrstvy."));

        Children.Add(Ui.Header("Maska"));
        // Shape mask kinds; the current value falls back to "none" when the layer has no shape
        // mask.
        Children.Add(Ui.ComboRow("Tvar masky", new (string, string)[] { ("none", "Bez"), ("rect", "Obdlznik"), ("rounded", "Zaobleny"), ("ellipse", "Elipsa"), ("circle", "Kruh") },
            l.Mask?.Shape?.Shape ?? "none", v => Edit("Maska", x =>
            {
                // Choosing "none" removes only the shape; the whole LayerMask is dropped only when
                // no raster file remains, so a painted mask stays.
                if (v == "none") { if (x.Mask != null) { x.Mask.Shape = null; if (x.Mask.File == null) x.Mask = null; } return; }
                // The mask container and its shape are created on demand before the kind is set.
                x.Mask ??= new LayerMask();
                x.Mask.Shape ??= new ClipCore.Core.Mask();
                x.Mask.Shape.Shape = v;
            }, structure: true)));
        Mask? lm = l.Mask?.Shape;
        if (lm != null)
        {
            // Center, size and feather are fractions shown in percent; size may reach 1.5 and
            // centers move in 0.005 steps.
            LayerSlider("Stred X", 0, 1, lm.X, (x, v) => x.Mask!.Shape!.X = v, Ui.Pct, 0.005);
            LayerSlider("Stred Y", 0, 1, lm.Y, (x, v) => x.Mask!.Shape!.Y = v, Ui.Pct, 0.005);
            LayerSlider("Sirka masky", 0.05, 1.5, lm.Width, (x, v) => x.Mask!.Shape!.Width = v, Ui.Pct, 0.01);
            LayerSlider("Vyska masky", 0.05, 1.5, lm.Height, (x, v) => x.Mask!.Shape!.Height = v, Ui.Pct, 0.01);
            LayerSlider("Okraj", 0, 0.5, lm.Feather, (x, v) => x.Mask!.Shape!.Feather = v, Ui.Pct, 0.01);
            LayerSlider("Otocenie masky", -180, 180, lm.RotationDeg, (x, v) => x.Mask!.Shape!.RotationDeg = v, Ui.Deg, 1);
            Children.Add(Ui.CheckRow("Obratit masku", lm.Invert, v => Edit("Obratit masku", x => x.Mask!.Shape!.Invert = v)));
        }
        WrapPanel maskR = new();
        // Turning mask painting on also switches the canvas to the brush; the label and highlight
        // reflect the current state.
        maskR.Children.Add(Ui.Btn(_s.MaskPaint ? "Malovanie masky: zapnute" : "Malovat masku", () =>
        {
            _s.MaskPaint = !_s.MaskPaint;
            if (_s.MaskPaint) _cv.Tool = Tool.Brush;
            _s.Refresh();
        }, primary: _s.MaskPaint, text: "Stetec skryva, guma odkryva"));
        // Toggles the session's mask preview and refreshes so the canvas shows it.
        maskR.Children.Add(Ui.Btn(_s.ShowMask ? "Nahlad masky: zapnuty" : "Ukazat masku", () => { _s.ShowMask = !_s.ShowMask; _s.Refresh(); }, primary: _s.ShowMask, text: "Skryte miesta sa ukazu cervenou"));
        // Raster-mask actions appear only when the layer has a mask file.
        if (l.Mask?.File != null)
        {
            maskR.Children.Add(Ui.Btn("Invertovat masku", () =>
            {
                using SkiaSharp.SKBitmap m = _s.MaskBitmap(l);
                using SkiaSharp.SKBitmap res = Raster.Invert(m);
                _s.WriteLayerMask(l, res, "Invertovat masku");
            }));
            // Clears only the raster file; the mask container is dropped when no shape mask is
            // left either.
            maskR.Children.Add(Ui.Btn("Zrusit rastrovu masku", () => Edit("Zrusit masku", x => { if (x.Mask != null) { x.Mask.File = null; if (x.Mask.Shape == null) x.Mask = null; } }, structure: true)));
        }
        Children.Add(maskR);
        if (l.Mask?.File != null) Children.Add(Ui.Dim("Vrstva ma rastrovu masku (stetec / guma / vyber)."));
        else if (_s.HasSelection && l.Kind == "image")
            Children.Add(Ui.Btn("Vyber -> maska vrstvy", () => { using SkiaSharp.SKBitmap? m = _s.SelectionForLayer(l); if (m != null) { _s.WriteLayerMask(l, m, "Maska z vyberu"); _s.ClearSelection(); } },
                text: "Nedestruktivne: mimo vyberu bude vrstva priehladna"));
    }

    /// <summary>
    /// Returns the layer's Adjust, creating and attaching one first when missing, so setters can
    /// write to a layer that had none.
    /// </summary>
    internal static Adjust Adj(Layer x) => x.Adjust ??= new Adjust();

    /// <summary>
    /// Adds the text layer section: content, font, size, color, layout, outline, shadow and
    /// background, each written to the layer's Text content.
    /// </summary>
    private void BuildText(Layer l)
    {
        TextContent t = l.Text!;
        Children.Add(Ui.Header("Text"));
        // The layer name follows the text: longer than 20 characters gives the first 20 plus
        // "...", and empty text gives "Text". The per-layer merge key lets typing merge into one
        // undo step.
        Children.Add(Ui.TextRow("Text", t.Text, v => Edit("Text", x => { x.Text!.Text = v; x.Name = v.Length > 20 ? v.Substring(0, 20) + "..." : (v.Length == 0 ? "Text" : v); }, mergeKey: "text-" + l.Id), multiline: true));
        // The font list includes catalog, user and system fonts from FontChoices.
        Children.Add(Ui.ComboRow("Pismo", FontChoices(), t.FontId, v => Edit("Pismo", x => x.Text!.FontId = v)));
        WrapPanel fontRow = new();
        fontRow.Children.Add(Ui.Btn("Vlastne pismo...", () =>
        {
            Microsoft.Win32.OpenFileDialog d = new() { Filter = "Pisma|*.ttf;*.otf" };
            if (d.ShowDialog(Window.GetWindow(this)) != true) return;
            try
            {
                // AddFont returns the new font id, which is applied to the layer; any failure is
                // reported through Say instead of escaping the click.
                string fid = UserLibrary.AddFont(d.FileName);
                Edit("Pismo", x => x.Text!.FontId = fid);
                // Forced rebuild so the newly added font appears in the list.
                Rebuild(true);
            }
            catch (Exception ex) { _s.Say("Pismo sa nepodarilo pridat: " + ex.Message); }
        }, text: "TTF / OTF subor - skopiruje sa do kniznice PhotoCore (na inom PC ho treba pridat tiez)"));
        Children.Add(fontRow);
        LayerSlider("Velkost pisma", 8, 600, t.Size, (x, v) => x.Text!.Size = v, v => Ui.Num(v) + " px", 1);
        Children.Add(Ui.ColorRow("Farba", t.Color, c => Edit("Farba textu", x => x.Text!.Color = c ?? "#FFFFFF")));
        Children.Add(Ui.ComboRow("Zarovnanie", new[] { ("left", "Vlavo"), ("center", "Na stred"), ("right", "Vpravo") }, t.Align, v => Edit("Zarovnanie", x => x.Text!.Align = v)));
        LayerSlider("Riadkovanie", 0.7, 2.5, t.LineHeight, (x, v) => x.Text!.LineHeight = v, v => Ui.Num(v), 0.05);
        LayerSlider("Rozostup", -10, 60, t.LetterSpacing, (x, v) => x.Text!.LetterSpacing = v, v => Ui.Num(v) + " px", 1);
        // Zero or less is shown as a word instead of a pixel count.
        LayerSlider("Zalomit na", 0, 3000, t.MaxWidth, (x, v) => x.Text!.MaxWidth = v, v => v <= 0 ? "bez" : Ui.Num(v) + " px", 10);
        Children.Add(Ui.Header("Obrys, tien, pozadie"));
        LayerSlider("Obrys", 0, 60, t.StrokeWidth, (x, v) => x.Text!.StrokeWidth = v, v => Ui.Num(v) + " px", 1);
        Children.Add(Ui.ColorRow("Farba obrysu", t.StrokeColor, c => Edit("Obrys", x => x.Text!.StrokeColor = c ?? "#000000")));
        LayerSlider("Tien - rozmazanie", 0, 60, t.ShadowBlur, (x, v) => x.Text!.ShadowBlur = v, v => Ui.Num(v) + " px", 1);
        LayerSlider("Tien - posun X", -60, 60, t.ShadowX, (x, v) => x.Text!.ShadowX = v, v => Ui.Num(v) + " px", 1);
        LayerSlider("Tien - posun Y", -60, 60, t.ShadowY, (x, v) => x.Text!.ShadowY = v, v => Ui.Num(v) + " px", 1);
        Children.Add(Ui.ColorRow("Farba tiena", t.ShadowColor, c => Edit("Tien", x => x.Text!.ShadowColor = c ?? "#00000080")));
        // The background may be set to none, which stores null.
        Children.Add(Ui.ColorRow("Pozadie", t.BackgroundColor, c => Edit("Pozadie textu", x => x.Text!.BackgroundColor = c), allowNone: true));
        LayerSlider("Odsadenie", 0, 120, t.Padding, (x, v) => x.Text!.Padding = v, v => Ui.Num(v) + " px", 1);
    }

    /// <summary>
    /// Adds the shape layer section; rows for corner radius, point count and inner radius appear
    /// only for the kinds that use them.
    /// </summary>
    private void BuildShape(Layer l)
    {
        ShapeContent s = l.Shape!;
        Children.Add(Ui.Header("Tvar"));
        // Changing the kind also renames the layer through ShapeName and is structural because
        // kind-specific rows differ.
        Children.Add(Ui.ComboRow("Druh", Catalog.Shapes.Select(x => (x.Id, x.Name)), s.Kind, v => Edit("Tvar", x => { x.Shape!.Kind = v; x.Name = Editing.ShapeName(v); }, structure: true)));
        LayerSlider("Sirka tvaru", 4, 4000, s.Width, (x, v) => x.Shape!.Width = v, v => Ui.Num(v) + " px", 1);
        LayerSlider("Vyska tvaru", 4, 4000, s.Height, (x, v) => x.Shape!.Height = v, v => Ui.Num(v) + " px", 1);
        Children.Add(Ui.ColorRow("Vypln", s.Fill, c => Edit("Vypln", x => x.Shape!.Fill = c), allowNone: true));
        Children.Add(Ui.ColorRow("Obrys", s.Stroke, c => Edit("Obrys", x => x.Shape!.Stroke = c), allowNone: true));
        LayerSlider("Hrubka obrysu", 0, 100, s.StrokeWidth, (x, v) => x.Shape!.StrokeWidth = v, v => Ui.Num(v) + " px", 1);
        // Corner rounding exists only for rectangles.
        if (s.Kind == "rect")
            LayerSlider("Zaoblenie", 0, 400, s.CornerRadius, (x, v) => x.Shape!.CornerRadius = v, v => Ui.Num(v) + " px", 1);
        // Stars and polygons take a point count from 3 to 16, cast to int when written.
        if (s.Kind is "star" or "polygon")
            LayerSlider("Body", 3, 16, s.Points, (x, v) => x.Shape!.Points = (int)v, v => Ui.Num(v), 1);
        // Only stars have an inner radius, a fraction from 0.1 to 0.9.
        if (s.Kind == "star")
            LayerSlider("Vnutorny polomer", 0.1, 0.9, s.Inner, (x, v) => x.Shape!.Inner = v, Ui.Pct, 0.01);
    }

    /// <summary>
    /// Adds the group section with the number of children and buttons to ungroup or select the
    /// children.
    /// </summary>
    private void BuildGroup(Layer l)
    {
        List<Layer> kids = Editing.ChildrenOf(_s.Doc, l.Id);
        Children.Add(Ui.Header("Skupina"));
        Children.Add(Ui.Dim($"{kids.Count} vrstiev vnutri. Krytie a miesanie plati na celu skupinu, maska nizsie tiez."));
        WrapPanel r = new();
        // After ungrouping nothing is selected.
        r.Children.Add(Ui.Btn("Zrusit skupinu", () => { _s.Edit("Zrusit skupinu", d => Editing.Ungroup(d, l.Id)); _s.Select(null); }));
        // Replaces the selection with the group's children, makes the last one active, adds the
        // children's ids again after Select, and rebuilds the panel.
        r.Children.Add(Ui.Btn("Vybrat obsah", () => { _s.SelectedIds.Clear(); foreach (Layer k in Editing.ChildrenOf(_s.Doc, l.Id)) _s.SelectedIds.Add(k.Id); _s.Select(_s.SelectedIds.LastOrDefault()); foreach (Layer k in Editing.ChildrenOf(_s.Doc, l.Id)) _s.SelectedIds.Add(k.Id); Rebuild(true); }));
        Children.Add(r);
    }

    /// <summary>
    /// Adds the adjustment layer section: a hint depending on clipping, the curves dialog and a
    /// reset.
    /// </summary>
    private void BuildAdjustLayer(Layer l)
    {
        Children.Add(Ui.Header("Upravova vrstva"));
        Children.Add(Ui.Dim(l.Clipped
            ? "Upravuje len vrstvu priamo pod sebou (orezova maska). Sila = Priehladnost, kde = maska nizsie."
            : "Upravuje vsetko pod sebou. Sila = Priehladnost, kde = maska nizsie; zaskrtnutim Orezat plati len na vrstvu pod nou."));
        WrapPanel r = new();
        r.Children.Add(Ui.Btn("Krivky a urovne...", () => { if (_s.Active is Layer l) new CurvesDialog(Window.GetWindow(this), _s, l).ShowDialog(); Rebuild(true); }, primary: true));
        // Unlike the regular reset, this one installs a fresh Adjust instead of null and also
        // clears effects.
        r.Children.Add(Ui.Btn("Vynulovat", () => Edit("Vynulovat upravu", x => { x.Adjust = new Adjust(); x.FilterId = null; x.LutId = null; x.Effects.Clear(); }, structure: true)));
        Children.Add(r);
        Children.Add(Ui.Dim("Poznamka: LUT a rozmazanie na upravovej vrstve sa pocitaju z celeho obrazu pod nou, takze pri velkom platne su pomalsie."));
    }

    /// <summary>
    /// Adds the gradient layer section: kind, geometry, repeat, one row per stop and stop actions.
    /// </summary>
    private void BuildGradient(Layer l)
    {
        GradientContent g = l.Gradient!;
        Children.Add(Ui.Header("Gradient"));
        // Structural because switching kind swaps the angle and radius sliders.
        Children.Add(Ui.ComboRow("Druh", new[] { ("linear", "Linearny"), ("radial", "Kruhovy"), ("conic", "Kuzelovy") }, g.Kind, v => Edit("Druh gradientu", x => x.Gradient!.Kind = v, structure: true)));
        // Angle applies to linear and conic gradients; radius only to radial ones.
        if (g.Kind != "radial")
            LayerSlider("Uhol", -180, 180, g.Angle, (x, v) => x.Gradient!.Angle = v, Ui.Deg, 1, resetTo: 90);
        // Centers may lie outside the layer, from -0.5 to 1.5.
        LayerSlider("Stred X", -0.5, 1.5, g.CenterX, (x, v) => x.Gradient!.CenterX = v, Ui.Pct, 0.01, resetTo: 0.5);
        LayerSlider("Stred Y", -0.5, 1.5, g.CenterY, (x, v) => x.Gradient!.CenterY = v, Ui.Pct, 0.01, resetTo: 0.5);
        if (g.Kind == "radial")
            LayerSlider("Polomer", 0.02, 2, g.Radius, (x, v) => x.Gradient!.Radius = v, Ui.Pct, 0.01, resetTo: 0.5);
        Children.Add(Ui.CheckRow("Opakovat", g.Repeat, v => Edit("Opakovat", x => x.Gradient!.Repeat = v)));
        Children.Add(Ui.Header("Zarazky"));
        // One row per stop with remove, color and position; idx copies i for the closures.
        for (int i = 0; i < g.Stops.Count; i++)
        {
            int idx = i;
            GradientStop s = g.Stops[i];
            DockPanel row = new() { Margin = new Thickness(0, 2, 0, 2) };
            // Removal only while more than two stops remain, so a gradient always keeps at least
            // two.
            Button x = Ui.IconButton(0xE711, "Odstranit zarazku", () => Edit("Zarazka", x => { if (x.Gradient!.Stops.Count > 2 && idx < x.Gradient.Stops.Count) x.Gradient.Stops.RemoveAt(idx); }, structure: true));
            x.Width = 24; x.Height = 22; DockPanel.SetDock(x, Dock.Right);
            row.Children.Add(x);
            // Color changes are marked structural because stop colors are not in the fingerprint,
            // so the forced rebuild redraws the color button.
            Button cb = Ui.ColorButton(s.Color, c => Edit("Farba zarazky", x => x.Gradient!.Stops[idx].Color = c ?? "#FFFFFF", structure: true), allowNone: true);
            cb.Width = 104; DockPanel.SetDock(cb, Dock.Left);
            row.Children.Add(cb);
            row.Children.Add(Ui.SliderRow("", 0, 1, s.Pos, (v, drag) =>
            {
                if (_building) return;
                string id = l.Id;
                // Each stop has its own merge key, and the index is checked inside the edit.
                _s.Edit("Zarazka", d => { Layer? ll = d.Find(id); if (ll?.Gradient != null && idx < ll.Gradient.Stops.Count) ll.Gradient.Stops[idx].Pos = v; }, mergeKey: "stop-" + id + idx, commit: !drag);
                if (!drag) _s.History.Break();
            }, Ui.Pct, 0.01));
            Children.Add(row);
        }
        WrapPanel r = new();
        r.Children.Add(Ui.Btn("+ Zarazka", () => Edit("Zarazka", x =>
        {
            var st = x.Gradient!.Stops;
            // A new stop goes to the mean position clamped to 0.05..0.95: stops at 0 and 1 give
            // 0.5; stops at 0, 0 and 0.1 give 0.033, clamped to 0.05. With no stops it goes to
            // 0.5.
            double p = st.Count > 0 ? Math.Clamp(st.Average(y => y.Pos), 0.05, 0.95) : 0.5;
            st.Add(new GradientStop { Pos = p, Color = "#FF4D5E" });
            // Stops are re-sorted so their index order follows position; the rows are rebuilt in
            // that order.
            x.Gradient.Stops = st.OrderBy(y => y.Pos).ToList();
        }, structure: true)));
        // Reversing mirrors every position (0.2 becomes 0.8) and re-sorts.
        r.Children.Add(Ui.Btn("Obratit", () => Edit("Obratit gradient", x => { foreach (GradientStop y in x.Gradient!.Stops) y.Pos = 1 - y.Pos; x.Gradient.Stops = x.Gradient.Stops.OrderBy(y => y.Pos).ToList(); }, structure: true)));
        // Sizes the gradient to the canvas, centers the layer and resets scale and rotation.
        r.Children.Add(Ui.Btn("Cez cele platno", () => Edit("Gradient na platno", x => { x.Gradient!.Width = _s.Doc.Width; x.Gradient.Height = _s.Doc.Height; x.X = _s.Doc.Width / 2.0; x.Y = _s.Doc.Height / 2.0; x.ScaleX = x.ScaleY = 1; x.RotationDeg = 0; })));
        Children.Add(r);
    }

    /// <summary>
    /// Adds the image layer section: optional photo metadata, background and crop tools, resize,
    /// and chroma keying.
    /// </summary>
    private void BuildImage(Layer l)
    {
        Document d = _s.Doc;
        Children.Add(Ui.Header($"Obrazok {l.Image!.Width} x {l.Image.Height} px"));
        // The metadata expander appears only when there is at least one entry.
        if (l.Image.Meta is { Count: > 0 } meta)
        {
            Expander exp = new() { Header = "Fotka (EXIF)", IsExpanded = false, Margin = new Thickness(0, 0, 0, 4), Foreground = Ui.Brush("TextDim") };
            StackPanel sp = new();
            foreach (MetaEntry m in meta)
            {
                DockPanel dp = new() { Margin = new Thickness(0, 1, 0, 1) };
                dp.Children.Add(new TextBlock { Text = m.Key, Style = Ui.Style("Dim"), FontSize = 11, Width = 96 });
                dp.Children.Add(new TextBlock { Text = m.Value, FontSize = 11, TextWrapping = TextWrapping.Wrap });
                sp.Children.Add(dp);
            }
            exp.Content = sp;
            Children.Add(exp);
        }
        WrapPanel tools = new();
        // Background removal runs on the editor window; the as-cast makes it a no-op elsewhere.
        tools.Children.Add(Ui.Btn("Odstranit pozadie", () => (Window.GetWindow(this) as EditorWindow)?.RemoveBackground(l), primary: true, text: "U2-Net (na tomto PC, model sa raz stiahne)"));
        tools.Children.Add(Ui.Btn("Orezat na obsah", () =>
        {
            SkiaSharp.SKBitmap? bmp = _s.Renderer.File(d, l.Image!.File);
            if (bmp == null) return;
            // Bounds returns null when there is no content rectangle, and the click then does
            // nothing.
            SkiaSharp.SKRectI? rc = Raster.Bounds(bmp);
            if (rc == null) return;
            using SkiaSharp.SKBitmap res = Raster.Crop(bmp, rc.Value);
            (double nx, double ny) = Editing.ToCanvas(l, (rc.Value.MidX), rc.Value.MidY);
            _s.WriteLayerBitmap(l, res, "Orezat na obsah");
            // This position change is a separate edit after WriteLayerBitmap.
            _s.Edit("Stred", dd => { Layer y = dd.Find(l.Id)!; y.X = nx; y.Y = ny; });
        }, text: "Odstrani priehladny okraj"));
        tools.Children.Add(Ui.Btn("Upravit rozmer", () => (Window.GetWindow(this) as EditorWindow)?.ResizeLayer(l), primary: false));
        Children.Add(tools);

        Children.Add(Ui.Header("Kluc (zelene / modre platno)"));
        ChromaKey? ck = l.ChromaKey;
        WrapPanel chrRow = new();
        // The toggle creates a ChromaKey on first use and flips Enabled.
        chrRow.Children.Add(Ui.Btn(ck != null && ck.Enabled ? "Vypnut" : "Zapnut", () => Edit("Kluc", x => { x.ChromaKey ??= new ChromaKey(); x.ChromaKey.Enabled = !x.ChromaKey.Enabled; }, structure: true)));
        chrRow.Children.Add(Ui.Btn("Automaticky", () =>
        {
            SkiaSharp.SKBitmap? bmp = _s.Renderer.File(d, l.Image!.File);
            if (bmp == null) return;
            // AutoDetect returns null when nothing is found; a message is shown and no edit is
            // made.
            ChromaKey? det = Keying.AutoDetect(bmp);
            if (det == null) { _s.Say("Na okraji obrazka nie je zelene ani modre platno."); return; }
            Edit("Kluc auto", x => x.ChromaKey = det, structure: true);
        }));
        // The green and blue presets always enable keying and set the key color.
        chrRow.Children.Add(Ui.Btn("Zelena", () => Edit("Kluc", x => { x.ChromaKey ??= new ChromaKey(); x.ChromaKey.Enabled = true; x.ChromaKey.Color = "#00FF00"; }, structure: true)));
        chrRow.Children.Add(Ui.Btn("Modra", () => Edit("Kluc", x => { x.ChromaKey ??= new ChromaKey(); x.ChromaKey.Enabled = true; x.ChromaKey.Color = "#0000FF"; }, structure: true)));
        Children.Add(chrRow);
        // Color and tuning sliders appear only while keying is enabled.
        if (ck != null && ck.Enabled)
        {
            Children.Add(Ui.ColorRow("Farba platna", ck.Color, c => Edit("Kluc farba", x => x.ChromaKey!.Color = c ?? "#00FF00")));
            LayerSlider("Tolerancia", 0, 0.6, ck.Tolerance, (x, v) => x.ChromaKey!.Tolerance = v, Ui.Pct, 0.01);
            LayerSlider("Makkost", 0.01, 0.5, ck.Softness, (x, v) => x.ChromaKey!.Softness = v, Ui.Pct, 0.01);
            LayerSlider("Potlacenie", 0, 1, ck.Spill, (x, v) => x.ChromaKey!.Spill = v, Ui.Pct, 0.05);
        }
    }

    /// <summary>
    /// Adds the named style part when missing and removes it when present, inside one undoable
    /// edit; unknown names change nothing.
    /// </summary>
    private void ToggleStyle(string what)
    {
        Edit("Styl vrstvy", x =>
        {
            // A style container is created first so the toggle has somewhere to write.
            x.Style ??= new LayerStyle();
            switch (what)
            {
                case "shadow": x.Style.Shadow = x.Style.Shadow == null ? new StyleShadow() : null; break;
                case "glow": x.Style.Glow = x.Style.Glow == null ? new StyleGlow() : null; break;
                case "stroke": x.Style.Stroke = x.Style.Stroke == null ? new StyleStroke() : null; break;
            }
            // When no part remains the container itself is removed, so a layer without parts has
            // no style; the structure flag makes the panel rebuild.
            if (x.Style.Shadow == null && x.Style.Glow == null && x.Style.Stroke == null) x.Style = null;
        }, structure: true);
    }
}
