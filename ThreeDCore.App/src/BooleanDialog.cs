/*
 * Asks which boolean operation to run and which second object to use, then passes both to
 * MeshTools.Boolean. Whatever that returns goes to done: an error text, or null on success.
 * Candidates for the second object are the other scene nodes that have a mesh. They are added to
 * the combo box in the same order as the others list, so the selected index maps straight back to
 * a node. With no first object or no candidates, done gets a message and no window opens.
 */
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using ThreeDCore.Core;
using Editing = ThreeDCore.Core.Editing;

namespace ThreeDCore.App;

/// <summary>Dialog na spojenie dvoch objektov (zlucit / odobrat / prienik).</summary>
public static class BooleanDialog
{
    public static void Show(Window owner, Session s, string aId, Action<string> done)
    {
        var a = s.Scene.Find(aId);
        if (a == null) { done("Najprv vyber objekt."); return; }
        var others = s.Scene.Nodes.Where(n => n.Id != aId && n.MeshId != null).ToList();
        if (others.Count == 0) { done("V scene nie je druhy objekt."); return; }

        var w = Dialogs.Make(owner, "Booleovska operacia", 460);
        var panel = new StackPanel { Margin = new Thickness(16) };

        panel.Children.Add(PhotoCore.Editor.Ui.Dim($"Prvy objekt: {a.Name}. Vysledok ho nahradi, druhy objekt sa zmaze."));
        var op = new ComboBox();
        foreach (var o in new[] { "Zlucit (A + B)", "Odobrat (A - B)", "Prienik (spolocna cast)" }) op.Items.Add(o);
        // Index 1 (subtract) is preselected. The switch below maps 0 to union, 2 to intersect, and
        // anything else, including -1, to subtract.
        op.SelectedIndex = 1;
        panel.Children.Add(Dialogs.Field("Operacia", op));

        var other = new ComboBox();
        foreach (var n in others) other.Items.Add(n.Name);
        other.SelectedIndex = 0;
        panel.Children.Add(Dialogs.Field("Druhy objekt", other));
        panel.Children.Add(PhotoCore.Editor.Ui.Dim("Pri zlozitych meshoch to chvilu trva; vysledok sa da vratit cez Ctrl+Z."));

        panel.Children.Add(Dialogs.Buttons(w, "Spustit", () =>
        {
            var b = others[Math.Max(0, other.SelectedIndex)];
            string mode = op.SelectedIndex switch { 0 => "union", 2 => "intersect", _ => "subtract" };
            w.DialogResult = true;
            done(MeshTools.Boolean(s, aId, b.Id, mode));
        }));
        w.Content = panel;
        w.ShowDialog();
    }
}
