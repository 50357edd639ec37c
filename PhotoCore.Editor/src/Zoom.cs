/*
 * Builds the editor's small modal windows in code. A shared helper makes a fixed-size window
 * centred on its owner that closes on Escape, and the new-document, prompt, text and resize
 * dialogs are assembled from it, from a right-aligned cancel/confirm row and from labelled field
 * rows. Each of those dialogs runs through ShowDialog and reports back through a local result that
 * the confirm callback fills before setting DialogResult, so leaving by Cancel, Escape or the
 * title bar returns the default. ExportDialog is a Window subclass that renders the session's
 * document at a chosen scale, saves it with Raster.Save and reports through the session's Say
 * message. It can also close itself and hand off to batch, per-layer or PSD export.
 */
using System;
using System.IO;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Linq;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using PhotoCore.Core;
using Color = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using WinRect = System.Windows.Rect;
using WinSize = System.Windows.Size;
using WinPoint = System.Windows.Point;
using Size = System.Windows.Size;


namespace PhotoCore.Editor;


/// <summary>Zdielane male okna editora: nove platno, zmena rozmeru, export.</summary>
public static class DialogUi
{
    /// <summary>
    /// The owner is assigned only when it is loaded, because WPF rejects an owner window that has
    /// not been shown; without one the window still opens but is not tied to a parent.
    /// </summary>
    public static Window Make(Window owner, string title, double width = 440)
    {
        var w = new Window { Title = title, Width = width, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Ui.Brush("Surface"),
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false };
        if (owner != null && owner.IsLoaded) w.Owner = owner;
        // Escape closes without setting DialogResult, so ShowDialog returns false and callers keep
        // their default results.
        w.KeyDown += (_, e) => { if (e.Key == Key.Escape) w.Close(); };
        return w;
    }

    /// <summary>
    /// The confirm button does not close the window itself; the ok callback must do that, usually
    /// by setting DialogResult to true, which ends ShowDialog.
    /// </summary>
    public static DockPanel Buttons(Window w, string okText, Action ok)
    {
        var p = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var cancel = new Button { Content = "Zrusit", Padding = new Thickness(12, 5, 12, 5) };
        cancel.Click += (_, _) => w.Close();
        var okBtn = new Button { Content = okText, Style = Ui.Style("Primary"), Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(8, 0, 0, 0) };
        okBtn.Click += (_, _) => ok();
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        row.Children.Add(cancel);
        row.Children.Add(okBtn);
        p.Children.Add(row);
        return p;
    }

    /// <summary>
    /// The label is docked left at a fixed 110 px so labels line up across rows, and the input, as
    /// the last child, fills the remaining width.
    /// </summary>
    public static DockPanel Field(string label, UIElement input)
    {
        var d = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        d.Children.Add(new TextBlock { Text = label, Style = Ui.Style("Dim"), Width = 110, VerticalAlignment = VerticalAlignment.Center });
        d.Children.Add(input);
        return d;
    }


    /// <summary>Jednoducha textova hodnota: vrati null pri zruseni.</summary>
    public static string Prompt(Window owner, string title, string value)
    {
        var w = Make(owner, title, 380);
        var panel = new StackPanel { Margin = new Thickness(16) };
        var tb = new TextBox { Text = value };
        panel.Children.Add(tb);
        panel.Children.Add(Buttons(w, "OK", () => { w.DialogResult = true; }));
        // Enter in the box confirms exactly like the OK button.
        tb.KeyDown += (_, e) => { if (e.Key == Key.Enter) w.DialogResult = true; };
        w.Content = panel;
        // Selecting and focusing after Loaded means typing replaces the initial value at once.
        w.Loaded += (_, _) => { tb.SelectAll(); tb.Focus(); };
        // Returns null on any cancel, but can return an empty string if the user clears the box
        // and confirms.
        return w.ShowDialog() == true ? tb.Text : null;
    }

    /// <summary>Dlhy text na citanie (pomoc, log) s posuvnikom.</summary>
    public static void Text(Window owner, string title, string text)
    {
        var w = Make(owner, title, 640);
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBox { Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 520,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // The OK button only closes here, since this dialog returns nothing.
        panel.Children.Add(Buttons(w, "OK", w.Close));
        w.Content = panel;
        w.ShowDialog();
    }

    /// <summary>
    /// Accepts only a trimmed invariant-culture integer from 1 to 20000; "0", "-5", "25000", "12.5"
    /// or an empty box all yield the fallback.
    /// </summary>
    public static int Int(TextBox tb, int fallback)
        => int.TryParse(tb.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)
            && v > 0 && v <= 20000 ? v : fallback;
}

/// <summary>Nove platno: názov, predvolba alebo vlastny rozmer, pozadie.</summary>
public static class NewDocumentDialog
{
    /// <summary>
    /// Returns null when the dialog is cancelled, because result is filled only by the create
    /// callback.
    /// </summary>
    public static Document Show(Window owner)
    {
        var w = DialogUi.Make(owner, "Novy dokument", 440);
        var panel = new StackPanel { Margin = new Thickness(16) };
        var name = new TextBox { Text = "Bez nazvu" };
        var preset = new ComboBox();
        // Index 0 is the custom entry, so preset i of the catalog sits at list index i + 1.
        preset.Items.Add("Vlastny rozmer");
        foreach (var c in Catalog.CanvasPresets) preset.Items.Add($"{c.Name} ({c.Width} x {c.Height})");
        // The change handler is attached after this, so the initial selection does not overwrite
        // the 1080 defaults.
        preset.SelectedIndex = 1;
        var wTb = new TextBox { Text = "1080", Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
        var hTb = new TextBox { Text = "1080", Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
        var rowSize = new StackPanel { Orientation = Orientation.Horizontal };
        rowSize.Children.Add(wTb);
        rowSize.Children.Add(new TextBlock { Text = " x ", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) });
        rowSize.Children.Add(hTb);
        rowSize.Children.Add(new TextBlock { Text = " px", VerticalAlignment = VerticalAlignment.Center, Style = Ui.Style("Dim") });
        preset.SelectionChanged += (_, _) =>
        {
            // Choosing the custom entry leaves the current numbers for editing; a preset
            // overwrites both fields.
            if (preset.SelectedIndex <= 0) return;
            var c = Catalog.CanvasPresets[preset.SelectedIndex - 1];
            wTb.Text = c.Width.ToString();
            hTb.Text = c.Height.ToString();
        };
        // Holds the last colour picked; a null from the picker resets it to white.
        string bg = "#FFFFFF";
        var bgRow = new StackPanel { Orientation = Orientation.Horizontal };
        var transparent = new CheckBox { Content = "Priehladne", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        bgRow.Children.Add(Ui.ColorButton(bg, c => bg = c ?? "#FFFFFF"));
        bgRow.Children.Add(transparent);
        panel.Children.Add(DialogUi.Field("Nazov", name));
        panel.Children.Add(DialogUi.Field("Predvolba", preset));
        panel.Children.Add(DialogUi.Field("Rozmer", rowSize));
        panel.Children.Add(DialogUi.Field("Pozadie", bgRow));
        Document result = null;
        panel.Children.Add(DialogUi.Buttons(w, "Vytvorit", () =>
        {
            // A blank name falls back to the default, invalid sizes fall back to 1080, and the
            // transparent box overrides the picked colour with the "transparent" string.
            result = Editing.CreateDocument(name.Text.Trim().Length > 0 ? name.Text.Trim() : "Bez nazvu",
                DialogUi.Int(wTb, 1080), DialogUi.Int(hTb, 1080), transparent.IsChecked == true ? "transparent" : bg);
            w.DialogResult = true;
        }));
        w.Content = panel;
        name.SelectAll();
        name.Focus();
        w.ShowDialog();
        return result;
    }
}

/// <summary>Zmena velkosti obrazka alebo platna: vrati (zvolene, sirka, vyska, mod).</summary>
public static class SizeDialog
{
    /// <summary>
    /// Runs the shared dialog without the mode selector and drops the mode from the result.
    /// </summary>
    public static (bool ok, int w, int h) Show(Window owner, string title, int cw, int ch, bool allowMode)
    { var r = Core(owner, title, cw, ch, false); return (r.ok, r.w, r.h); }

    /// <summary>
    /// Shows the mode selector; the returned mode is "scale" or "canvas".
    /// </summary>
    public static (bool ok, int w, int h, string mode) ShowCanvas(Window owner, int cw, int ch)
        => Core(owner, "Platno", cw, ch, true);

    private static (bool ok, int w, int h, string mode) Core(Window owner, string title, int cw, int ch, bool allowMode)
    {
        var w = DialogUi.Make(owner, title, 440);
        var panel = new StackPanel { Margin = new Thickness(16) };
        var mode = new ComboBox();
        mode.Items.Add("Velkost obrazka (preskalovat obsah)");
        mode.Items.Add("Rozmer platna (obsah ostane, pridat/orezat okraje)");
        mode.SelectedIndex = 0;
        // When the selector is not shown it stays at index 0, so the result mode is always
        // "scale".
        if (allowMode) panel.Children.Add(DialogUi.Field("Rezim", mode));
        var wTb = new TextBox { Text = cw.ToString(), Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
        var hTb = new TextBox { Text = ch.ToString(), Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
        var keep = new CheckBox { Content = "Zachovat pomer", IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        // Guards the ratio handlers: setting the other box fires its TextChanged, which would
        // otherwise rewrite this box in turn.
        bool sync = false;
        wTb.TextChanged += (_, _) =>
        {
            if (sync || keep.IsChecked != true) return;
            sync = true;
            // The ratio comes from the original size, not the current fields: with 1920 x 1080,
            // typing 960 sets height to 960 * 1080 / 1920 = 540, never less than 1.
            if (int.TryParse(wTb.Text, out int nv) && nv > 0) hTb.Text = Math.Max(1, (int)Math.Round((double)nv * ch / cw)).ToString();
            sync = false;
        };
        hTb.TextChanged += (_, _) =>
        {
            if (sync || keep.IsChecked != true) return;
            sync = true;
            if (int.TryParse(hTb.Text, out int nv) && nv > 0) wTb.Text = Math.Max(1, (int)Math.Round((double)nv * cw / ch)).ToString();
            sync = false;
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(wTb);
        row.Children.Add(new TextBlock { Text = " x ", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) });
        row.Children.Add(hTb);
        row.Children.Add(keep);
        panel.Children.Add(DialogUi.Field("Rozmer (px)", row));
        var quick = new WrapPanel();
        // Presets use integer math on the original size, e.g. 75 % of 1081 is 81075 / 100 = 810;
        // sync is raised so the ratio handlers do not recompute either field.
        foreach (int p in new[] { 25, 50, 75, 150, 200 })
        {
            quick.Children.Add(Ui.Btn(p + " %", () =>
            {
                sync = true;
                wTb.Text = Math.Max(1, cw * p / 100).ToString();
                hTb.Text = Math.Max(1, ch * p / 100).ToString();
                sync = false;
            }));
        }
        panel.Children.Add(DialogUi.Field("Rychlo", quick));
        (bool ok, int w, int h, string mode) result = (false, cw, ch, "scale");
        // Result starts as not confirmed with the original size and "scale", which is what any
        // cancel returns.
        panel.Children.Add(DialogUi.Buttons(w, "Pouzit", () =>
        {
            // An invalid entry falls back to the current dimension rather than failing.
            result = (true, DialogUi.Int(wTb, cw), DialogUi.Int(hTb, ch),
                mode.SelectedIndex == 1 ? "canvas" : "scale");
            w.DialogResult = true;
        }));
        w.Content = panel;
        w.ShowDialog();
        return result;
    }
}

/// <summary>Format exportu, mierka a vystupny subor.</summary>
public sealed class ExportDialog : Window
{
    /// <summary>
    /// Kept as a field because UpdateInfo reads the selected scale.
    /// </summary>
    private readonly ComboBox scale;
    private readonly TextBlock info;
    private readonly Session s;

    /// <summary>
    /// Builds the whole window; the caller is expected to show it.
    /// </summary>
    public ExportDialog(Window owner, Session s)
    {
        this.s = s;
        Title = "Export";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Owner = owner;
        Background = Ui.Brush("Surface");
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;

        var panel = new StackPanel { Margin = new Thickness(16) };
        var fmt = new ComboBox();
        fmt.Items.Add("PNG (bezstratovy, priehladnost)");
        fmt.Items.Add("JPG (fotky, mensi subor)");
        fmt.Items.Add("WebP");
        fmt.SelectedIndex = 0;
        var quality = new Slider { Minimum = 50, Maximum = 100, Value = 92, TickFrequency = 5, IsSnapToTickEnabled = true };
        scale = new ComboBox();
        foreach (string z in new[] { "100 %", "50 %", "25 %", "200 %" }) scale.Items.Add(z);
        scale.SelectedIndex = 0;
        // Starts checked when the document's background is the "transparent" string.
        var transparent = new CheckBox { Content = "Bez pozadia (len PNG/WebP)", IsChecked = s.Doc.Background == "transparent" };
        info = new TextBlock { Style = Ui.Style("Dim"), Margin = new Thickness(0, 6, 0, 0) };
        scale.SelectionChanged += (_, _) => UpdateInfo();
        // Called once here so the size line is filled before any scale change.
        UpdateInfo();
        panel.Children.Add(DialogUi.Field("Format", fmt));
        panel.Children.Add(DialogUi.Field("Kvalita", quality));
        panel.Children.Add(DialogUi.Field("Mierka", scale));
        panel.Children.Add(DialogUi.Field("", transparent));
        panel.Children.Add(info);
        var alt = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // The batch dialog is created while this window is still open and shown only after this
        // one closes.
        alt.Children.Add(Ui.Btn("Davka a akcie...", () => { var d = new BatchExportDialog(this, s.Doc.Id); Close(); d.ShowDialog(); }, tip: "Viac dokumentov a velkosti naraz, upravy a vodoznak; nastavenie sa da ulozit ako akciu"));
        // Owner is read before Close; if it is not an EditorWindow nothing further happens.
        alt.Children.Add(Ui.Btn("Vrstvy ako PNG...", () => { var o = Owner as EditorWindow; Close(); o?.ExportLayers(); }, tip: "Kazda vrstva do vlastneho suboru"));
        alt.Children.Add(Ui.Btn("Do PSD...", () => { var o = Owner as EditorWindow; Close(); o?.ExportPsd(); }, tip: "Photoshop - vrstvy zapecene s efektmi"));
        panel.Children.Add(alt);
        panel.Children.Add(DialogUi.Buttons(this, "Exportovat...", () =>
        {
            // Any index other than 1 or 2 maps to PNG.
            string ext = fmt.SelectedIndex switch { 1 => "jpg", 2 => "webp", _ => "png" };
            // The exports folder is created so it can serve as the save dialog's starting
            // directory.
            Directory.CreateDirectory(DocStore.ExportsDir);
            // Characters not allowed in file names become underscores, so a document named "a/b"
            // suggests "a_b.png".
            var sfd = new SaveFileDialog
            {
                Filter = ext.ToUpperInvariant() + "|*." + ext,
                FileName = string.Concat(s.Doc.Name.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + "." + ext,
                InitialDirectory = DocStore.ExportsDir
            };
            // Cancelling the save dialog keeps the export dialog open.
            if (sfd.ShowDialog(this) != true) return;
            // The same index-to-percent mapping as UpdateInfo, so the shown size matches the
            // output: 1000 x 750 at 25 % gives 250 x 187.
            int sc = scale.SelectedIndex switch { 1 => 50, 2 => 25, 3 => 200, _ => 100 };
            // Any render or save failure is reported through Say and leaves the dialog open for
            // another try.
            try
            {
                // Transparency is used only when checked and the format is not JPG; the rendered
                // image is disposed once saved.
                using var img = s.Renderer.RenderBitmap(s.Doc,
                    s.Doc.Width * sc / 100, s.Doc.Height * sc / 100,
                    transparent.IsChecked == true && ext != "jpg", null);
                Raster.Save(img, sfd.FileName, ext, (int)quality.Value);
                // The reported size is in whole kilobytes by integer division.
                s.Say($"Exportovane: {sfd.FileName} ({new FileInfo(sfd.FileName).Length / 1024} kB)");
                Close();
            }
            catch (Exception ex) { s.Say($"Export zlyhal: {ex.Message}"); }
        }));
        Content = panel;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    /// <summary>
    /// Recomputes the output size line from the document size and the selected percentage.
    /// </summary>
    private void UpdateInfo()
    {
        int sc = scale.SelectedIndex switch { 1 => 50, 2 => 25, 3 => 200, _ => 100 };
        info.Text = $"Vystup {s.Doc.Width * sc / 100} x {s.Doc.Height * sc / 100} px";
    }
}
