/*
 * Collects a cut plane for one object, passes it to MeshTools.Cut and reports the returned message
 * through done. The object's world bounds seed the position field with the midpoint along the
 * chosen axis and are shown as a hint. Changing the axis recomputes that midpoint. Without bounds
 * the field starts at 10, and axis changes leave it alone.
 */
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using ThreeDCore.Core;
using Editing = ThreeDCore.Core.Editing;

namespace ThreeDCore.App;

/// <summary>Dialog na rez rovinou.</summary>
public static class CutDialog
{
    public static void Show(Window owner, Session s, string nodeId, Action<string> done)
    {
        var n = s.Scene.Find(nodeId);
        if (n == null) { done("Najprv vyber objekt."); return; }
        var b = Editing.WorldBounds(s.Scene, n);

        var w = Dialogs.Make(owner, "Rez rovinou", 460);
        var panel = new StackPanel { Margin = new Thickness(16) };

        var axis = new ComboBox();
        foreach (var o in new[] { "Vodorovne (rovina Z)", "Zvisle (rovina X)", "Zvisle (rovina Y)" }) axis.Items.Add(o);
        axis.SelectedIndex = 0;
        panel.Children.Add(Dialogs.Field("Rovina", axis));

        // The default is the Z midpoint because the first axis entry is the Z plane; bounds with Z
        // from 0 to 30 give 15.
        double start = b != null ? (b.Value.min.Z + b.Value.max.Z) / 2 : 10;
        var pos = new TextBox { Text = start.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) };
        panel.Children.Add(Dialogs.Field("Poloha (mm)", pos));
        if (b != null)
            panel.Children.Add(PhotoCore.Editor.Ui.Dim(
                $"Objekt: X {b.Value.min.X:0.#} az {b.Value.max.X:0.#}, Y {b.Value.min.Y:0.#} az {b.Value.max.Y:0.#}, Z {b.Value.min.Z:0.#} az {b.Value.max.Z:0.#} mm."));

        var keep = new ComboBox();
        foreach (var o in new[] { "Ponechat obe casti", "Ponechat spodnu / lavu", "Ponechat vrchnu / pravu" }) keep.Items.Add(o);
        keep.SelectedIndex = 0;
        panel.Children.Add(Dialogs.Field("Co ostane", keep));

        axis.SelectionChanged += (_, _) =>
        {
            if (b == null) return;
            double mid = axis.SelectedIndex switch
            {
                1 => (b.Value.min.X + b.Value.max.X) / 2,
                2 => (b.Value.min.Y + b.Value.max.Y) / 2,
                _ => (b.Value.min.Z + b.Value.max.Z) / 2,
            };
            pos.Text = mid.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        };

        panel.Children.Add(Dialogs.Buttons(w, "Rezat", () =>
        {
            char ax = axis.SelectedIndex switch { 1 => 'x', 2 => 'y', _ => 'z' };
            // A comma is read as a decimal point, so "12,5" becomes 12.5. Text that does not parse
            // falls back to start, the initial Z-based value, even if another axis was chosen
            // since.
            double d = double.TryParse(pos.Text.Replace(',', '.'),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) ? x : start;
            // Entry 1 maps to "back" and entry 2 to "front". MeshTools.Cut then keeps the matching
            // half returned by Csg.Cut.
            string mode = keep.SelectedIndex switch { 1 => "back", 2 => "front", _ => "both" };
            w.DialogResult = true;
            done(MeshTools.Cut(s, nodeId, ax, d, mode));
        }));
        w.Content = panel;
        w.ShowDialog();
    }
}
