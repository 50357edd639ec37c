/*
 * Shows a modal WPF dialog asking for lithophane width, thickness range, frame and inversion. The
 * Create button's handler parses each box, clamps it into a fixed range, fills the options and
 * sets DialogResult, which closes the window; Show returns those options only when the dialog ends
 * with true, and null otherwise.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PhotoCore.Editor;
using ThreeDCore.Core;

namespace ThreeDCore.App;

public static class LithophaneDialog
{
    /// <summary>Vrati nastavenia alebo null ak zrusene.</summary>
    public static Lithophane.Options? Show(Window owner)
    {
        var w = Dialogs.Make(owner, "Litofan z obrazka", 520);
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(Ui.Dim("Z jasu obrazka vznikne doska: tmave miesta su hrubsie, takze pri presvieteni je " +
                                  "vidiet obraz. Tlaci sa nastojato, 100 % vypln, bez podpor."));
        var width = NumberBox("100");
        // Both comma and dot decimals are accepted, because ParseNumber replaces ',' with '.' before
        // parsing.
        var min = NumberBox("0,8");
        var max = NumberBox("3");
        var frame = NumberBox("3");
        var invert = new CheckBox { Content = "Invertovat (pre tlac na tmavy filament)" };
        panel.Children.Add(Dialogs.Field("Sirka (mm)", width));
        panel.Children.Add(Dialogs.Field("Najtensie (mm)", min));
        panel.Children.Add(Dialogs.Field("Najhrubsie (mm)", max));
        panel.Children.Add(Dialogs.Field("Ramcek (mm)", frame));
        panel.Children.Add(Dialogs.Field("", invert));
        panel.Children.Add(Ui.Dim("Odporucanie pre CORE One: vrstva 0,1 mm, vypln 100 %, 0,8 az 3 mm hrubka, biely PLA."));

        // Set only inside the button handler, so closing the window any other way leaves it null.
        Lithophane.Options? result = null;
        panel.Children.Add(Dialogs.Buttons(w, "Vytvorit", () =>
        {
            // Unreadable text falls back to the default before clamping, and out-of-range values
            // are pulled in, e.g. width "1000" becomes 400.
            result = new Lithophane.Options
            {
                WidthMm = Math.Clamp(ParseNumber(width, 100), 5, 400),
                MinThickness = Math.Clamp(ParseNumber(min, 0.8), 0.2, 10),
                MaxThickness = Math.Clamp(ParseNumber(max, 3.0), 0.4, 20),
                FrameMm = Math.Clamp(ParseNumber(frame, 3), 0, 30),
                Invert = invert.IsChecked == true,
            };
            // Runs after clamping, e.g. min 3 and max 2 give max 3.5; min's ceiling of 10 keeps
            // the result within max's range.
            if (result.MaxThickness <= result.MinThickness) result.MaxThickness = result.MinThickness + 0.5;
            w.DialogResult = true;
        }));
        w.Content = panel;
        return w.ShowDialog() == true ? result : null;
    }

    internal static TextBox NumberBox(string value) => new() { Text = value, Width = 90, HorizontalAlignment = HorizontalAlignment.Left, TextAlignment = TextAlignment.Right };
    /// <summary>
    /// Commas become dots and parsing uses the invariant culture, so "0,8" and "0.8" both give 0.8,
    /// but "1,000" gives 1.
    /// </summary>
    internal static double ParseNumber(TextBox tb, double def) =>
        double.TryParse(tb.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : def;
}
