/*
 * Shows the document's layers as rows, top layer first, and turns clicks, drags and header buttons
 * into Session calls. Each change to the document goes through _s.Edit with an undo label and a
 * lambda over the document. Each Session.Changed event rebuilds every row, so row handlers only
 * capture layers from the latest rebuild. The press and move handlers of the rows share two drag
 * fields, and a drop passes the dragged id to Editing.MoveTo. Actions that create a layer select
 * it after the edit returns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PhotoCore.Core;

namespace PhotoCore.Editor;

/// <summary>
/// Zoznam vrstiev (navrchu horna vrstva): klik vyber, Ctrl+klik pridat, Shift+klik rozsah, tahanie
/// meni poradie; oko / zamok na riadku; ikony: upravova vrstva, skupina, vyssie / nizsie,
/// duplikovat, zlucit nadol, zmazat.
/// </summary>
public sealed class LayersPanel : StackPanel
{
    private readonly Session _s;
    private readonly CanvasView _cv;
    private readonly StackPanel _rows = new();
    /// <summary>
    /// Id of the row pressed last. MouseMove starts a drag only for this row and clears the field,
    /// so one press starts at most one drag.
    /// </summary>
    private string? _dragId;
    /// <summary>
    /// Press point relative to the panel, used for the drag threshold.
    /// </summary>
    private Point _dragStart;

    public LayersPanel(Session s, CanvasView cv)
    {
        _s = s;
        _cv = cv;
        Margin = new Thickness(0, 6, 0, 0);

        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var icons = new StackPanel { Orientation = Orientation.Horizontal };
        // The button starts with an empty action and then gets a Click handler that opens the
        // adjustment menu anchored at the button itself.
        var adjust = Ui.IconButton(59142, "Nova upravova vrstva (upravi vsetko pod sebou)", () => { });
        adjust.Click += (_, _) => AdjustMenu(adjust);
        icons.Children.Add(adjust);
        icons.Children.Add(Ui.IconButton(59636, "Skupina (z oznacenych vrstiev, inak prazdna)", Group));
        // Up and down pass +1 and -1, and Move picks its undo label from the sign.
        icons.Children.Add(Ui.IconButton(59150, "Vyssie", () => Move(1)));
        icons.Children.Add(Ui.IconButton(59149, "Nizsie", () => Move(-1)));
        icons.Children.Add(Ui.IconButton(59592, "Duplikovat (Ctrl+J)", Duplicate));
        // Merge acts only on the active layer and does nothing when no layer is active.
        icons.Children.Add(Ui.IconButton(59662, "Zlucit s vrstvou pod nou", () => { if (_s.Active is { } l) _s.MergeDown(l); }));
        icons.Children.Add(Ui.IconButton(59213, "Zmazat vrstvy", Delete));
        DockPanel.SetDock(icons, Dock.Right);
        head.Children.Add(icons);
        head.Children.Add(Ui.Header("Vrstvy"));
        Children.Add(head);
        Children.Add(new ScrollViewer { Content = _rows, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        // Riadky sa stavaju znova po kazdej zmene sedenia (vyber, uprava, undo).
        s.Changed += () => Dispatcher.Invoke(Rebuild);
        Rebuild();
    }

    private void Rebuild()
    {
        _rows.Children.Clear();
        var layers = _s.Doc.Layers;
        if (layers.Count == 0) { _rows.Children.Add(Ui.Dim("Ziadne vrstvy - vloz obrazok (Ctrl+O) alebo kresli.")); return; }
        // Zoznam dokumentu ma spodnu vrstvu na indexe 0, panel ukazuje hornu ako prvu.
        for (int i = layers.Count - 1; i >= 0; i--) _rows.Children.Add(Row(layers[i]));
    }

    private Border Row(Layer l)
    {
        bool selected = _s.SelectedIds.Contains(l.Id);
        var row = new DockPanel();
        // The eye and lock handlers find the layer by id in the document that Edit passes in,
        // rather than changing the captured l. They do nothing when the layer is no longer there.
        var eye = Ui.IconButton(l.Visible ? 59536 : 60698, l.Visible ? "Skryt" : "Zobrazit",
            () => _s.Edit(l.Visible ? "Skryt" : "Zobrazit", d => { if (d.Find(l.Id) is { } x) x.Visible = !x.Visible; }));
        var lck = Ui.IconButton(l.Locked ? 59182 : 59269, l.Locked ? "Odomknut" : "Zamknut",
            () => _s.Edit(l.Locked ? "Odomknut" : "Zamknut", d => { if (d.Find(l.Id) is { } x) x.Locked = !x.Locked; }), l.Locked);
        DockPanel.SetDock(eye, Dock.Left);
        DockPanel.SetDock(lck, Dock.Right);
        row.Children.Add(eye);
        row.Children.Add(lck);
        // Unknown kinds fall through to the raw kind string in the tooltip.
        var kind = l.Kind switch
        {
            "image" => "obrazok", "text" => "text", "shape" => "tvar", "drawing" => "kresba", "gradient" => "prechod",
            "adjust" => "uprava", "group" => "skupina", _ => l.Kind
        };
        var name = new TextBlock
        {
            Text = l.Name + (l.Clipped ? "  ↲" : ""), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
            Foreground = Ui.Brush(l.Visible ? "Text" : "TextDim"), FontWeight = l.Kind == "group" ? FontWeights.SemiBold : FontWeights.Normal,
            Margin = new Thickness(l.ParentId is null ? 4 : 20, 0, 4, 0), ToolTip = kind,
        };
        row.Children.Add(name);
        // The border thickness is always 1, with a transparent brush when the layer is inactive,
        // so the active layer's accent border does not change the row size.
        var b = new Border
        {
            Child = row, Padding = new Thickness(2), Margin = new Thickness(0, 0, 0, 2), CornerRadius = new CornerRadius(4),
            Background = selected ? Ui.Brush("SurfaceHigh") : Brushes.Transparent, AllowDrop = true,
            BorderBrush = l.Id == _s.ActiveLayerId ? Ui.Brush("Accent") : Brushes.Transparent, BorderThickness = new Thickness(1),
        };
        b.MouseLeftButtonDown += (_, e) =>
        {
            // Control is checked before Shift, so Ctrl+Shift+click toggles the layer instead of
            // extending the range.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) _s.ToggleSelect(l.Id);
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) _s.SelectRange(l.Id);
            else _s.Select(l.Id);
            _dragId = l.Id;
            _dragStart = e.GetPosition(this);
            // Klavesove skratky (Delete, sipky) potom idu na platno.
            _cv.Focus();
        };
        b.MouseMove += (_, e) =>
        {
            if (_dragId != l.Id || e.LeftButton != MouseButtonState.Pressed) return;
            // A drag begins only after the pointer moves at least 6 units from the press point. A
            // press at (10,10) followed by a move to (13,14) has length 5 and is ignored.
            if ((e.GetPosition(this) - _dragStart).Length < 6) return;
            // Cleared before DoDragDrop, which blocks until the drop ends, so later moves during
            // the same press do not start a second drag.
            _dragId = null;
            DragDrop.DoDragDrop(b, l.Id, DragDropEffects.Move);
        };
        b.Drop += (_, e) =>
        {
            // Pustena na riadok: vrstva sa presunie na miesto tejto vrstvy v zozname dokumentu.
            if (e.Data.GetData(typeof(string)) is not string id || id == l.Id) return;
            // The target index is read from the current document before the edit. The dragged
            // layer takes that slot in the bottom-to-top list, which is where the target row's
            // layer was.
            int to = _s.Doc.IndexOf(l.Id);
            _s.Edit("Poradie vrstiev", d => Editing.MoveTo(d, id, to));
        };
        return b;
    }

    private void AdjustMenu(UIElement target)
    {
        var m = new ContextMenu { PlacementTarget = target };
        // Each item captures its own p, so each handler adds its own adjustment kind.
        foreach (var p in new[] { "levels", "curves", "bw", "tint", "exposure", "look", "blur" })
        {
            var item = new MenuItem { Header = Editing.AdjustName(p) };
            item.Click += (_, _) =>
            {
                Layer? nl = null;
                _s.Edit("Upravova vrstva", d => nl = Editing.AddAdjustLayer(d, p));
                // nl is set inside the edit lambda. The new layer is selected only when the edit
                // produced one.
                if (nl is not null) _s.Select(nl.Id);
            };
            m.Items.Add(item);
        }
        m.IsOpen = true;
    }

    private void Group()
    {
        // The selection is copied before the edit, so the ids passed to GroupLayers are fixed when
        // Edit runs.
        List<string> ids = [.. _s.SelectedIds];
        Layer? g = null;
        // With a selection, the selected layers are grouped. Without one, an empty group is added.
        _s.Edit("Skupina", d => g = ids.Count > 0 ? Editing.GroupLayers(d, ids) : Editing.AddGroup(d));
        if (g is not null) _s.Select(g.Id);
    }

    private void Move(int delta)
    {
        if (_s.Active is not { } l) return;
        _s.Edit(delta > 0 ? "Vyssie" : "Nizsie", d => Editing.Move(d, l.Id, delta));
    }

    private void Duplicate()
    {
        if (_s.Active is not { } l) return;
        Layer? nl = null;
        _s.Edit("Duplikovat", d => nl = Editing.Duplicate(d, l.Id));
        if (nl is not null) _s.Select(nl.Id);
    }

    private void Delete()
    {
        // Bez oznacenych vrstiev plati aktivna (ako Session.EditSelected), napr. hned po otvoreni.
        List<string> ids = _s.SelectedIds.Count > 0 ? [.. _s.SelectedIds] : _s.ActiveLayerId is { } a ? [a] : [];
        // With no selection and no active layer, the method returns without calling Edit.
        if (ids.Count == 0) return;
        // All ids are removed inside a single Edit call under one label.
        _s.Edit("Zmazat vrstvy", d => { foreach (string id in ids) Editing.Remove(d, id); });
        // Afterwards the last layer in the list, which Rebuild shows as the top row, is selected.
        // With no layers left, null is passed.
        _s.Select(_s.Doc.Layers.LastOrDefault()?.Id);
    }
}
