/*
 * Builds a window with four tabs: built-in shapes, stickers, the user's own SVG/PNG elements, and
 * colors (extracted palettes plus favorites). Tile clicks push changes into the shared Session as
 * new layers, and color swatches write into the CanvasView's tool options. Every action reports in
 * the bottom status line. Palettes and favorites live in a UserLibrary loaded at construction and
 * saved after each change. Any change to library contents calls Rebuild, which recreates all tabs
 * and reselects the one the user was on.
 */
using PhotoCore.Core;
using Editing = PhotoCore.Core.Editing;
using ClipCore.Core;
using System.Windows;
using System.Windows.Media;
using SkiaSharp;
using Svg.Skia;

namespace PhotoCore.Editor;

/// <summary>Kniznica prvkov (Tvary / Nalepky / Moje) + paleta farieb s oblubenymi.</summary>
public sealed class LibraryWindow : Window
{
    private readonly Session _s;
    private readonly CanvasView _cv;
    private readonly System.Windows.Controls.TabControl _tabs;
    private readonly System.Windows.Controls.TextBlock _status;
    /// <summary>
    /// Holds palettes and favorites; every mutation below is followed by Save and then Rebuild(3),
    /// so the Colors tab redraws from this object.
    /// </summary>
    private UserLibrary _lib;

    public LibraryWindow(Window owner, Session s, CanvasView cv, int tab = 0)
    {
        // Loaded before Rebuild runs, because the Colors tab reads _lib while the tabs are built.
        _lib = UserLibrary.Load();
        _s = s;
        _cv = cv;
        Title = "Kniznica prvkov";
        Width = 640; Height = 620;
        Background = Ui.Brush("Surface");
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // WPF rejects an owner window that has not been shown yet, so an unloaded owner leaves
        // this window unowned.
        if (owner.IsLoaded) Owner = owner;
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };

        var dock = new System.Windows.Controls.DockPanel();
        _status = new System.Windows.Controls.TextBlock
        {
            Style = Ui.Style("Dim"),
            Margin = new System.Windows.Thickness(12, 0, 12, 8),
            TextWrapping = System.Windows.TextWrapping.Wrap,
        };
        // The status line is docked and added before the tabs, so the tabs, as the last DockPanel
        // child, fill the remaining space.
        System.Windows.Controls.DockPanel.SetDock(_status, System.Windows.Controls.Dock.Bottom);
        dock.Children.Add(_status);
        _tabs = new System.Windows.Controls.TabControl { Margin = new System.Windows.Thickness(8) };
        dock.Children.Add(_tabs);
        Content = dock;
        Rebuild(tab);
    }

    /// <summary>
    /// Discards and recreates all four tabs so each reflects the current library and document; the
    /// index is clamped to 0..3, so Rebuild(7) selects the Colors tab.
    /// </summary>
    private void Rebuild(int select)
    {
        _tabs.Items.Clear();
        _tabs.Items.Add(new System.Windows.Controls.TabItem { Header = "Tvary", Content = Scroll(Shapes()) });
        _tabs.Items.Add(new System.Windows.Controls.TabItem { Header = "Nalepky", Content = Scroll(Stickers()) });
        _tabs.Items.Add(new System.Windows.Controls.TabItem { Header = "Moje prvky", Content = Scroll(Mine()) });
        _tabs.Items.Add(new System.Windows.Controls.TabItem { Header = "Farby", Content = Scroll(Colors()) });
        _tabs.SelectedIndex = Math.Clamp(select, 0, 3);
    }

    private static System.Windows.Controls.ScrollViewer Scroll(System.Windows.UIElement e) =>
        new() { Content = e, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };

    /// <summary>
    /// Shows the bitmap at 48x48 inside a 64x64 button; the bitmap is converted here, and callers
    /// dispose it as soon as this returns.
    /// </summary>
    internal static System.Windows.Controls.Button Tile(SKBitmap bmp, string tip, Action click)
    {
        var b = new System.Windows.Controls.Button
        {
            Content = new System.Windows.Controls.Image { Source = Ui.ToBitmapSource(bmp), Width = 48, Height = 48 },
            ToolTip = tip,
            Width = 64, Height = 64, Margin = new System.Windows.Thickness(3),
        };
        b.Click += (_, _) => click();
        return b;
    }

    private System.Windows.UIElement Shapes()
    {
        var wrap = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(8) };
        foreach (var sh in Catalog.Shapes)
        {
            // Only Fill is used by the preview; the drawn path comes from a separate 80x80
            // five-point description.
            var content = new ShapeContent
            {
                Kind = sh.Id, Width = 96, Height = 96,
                Fill = _cv.Options.ShapeFill ?? "#4C8DFF",
                Stroke = _cv.Options.ShapeStroke, StrokeWidth = 4,
            };
            using var bmp = new SKBitmap(96, 96, SKColorType.Bgra8888, SKAlphaType.Premul);
            using (var c = new SKCanvas(bmp))
            {
                c.Clear(SKColors.Transparent);
                using var path = Renderer.ShapePath(new ShapeContent { Kind = sh.Id, Width = 80, Height = 80, Points = 5 });
                // The 80x80 path shifted by 8 leaves an 8-pixel margin on every side of the 96x96
                // preview.
                c.Translate(8, 8);
                // The "line" shape is drawn as a 6-pixel stroke; every other shape is filled.
                using var p = new SKPaint { Color = Renderer.Color(content.Fill, SKColors.White), IsAntialias = true, Style = sh.Id == "line" ? SKPaintStyle.Stroke : SKPaintStyle.Fill, StrokeWidth = 6 };
                c.DrawPath(path, p);
            }

            wrap.Children.Add(Tile(bmp, sh.Name, () =>
            {
                // The new shape is a third of the smaller document side: a 1200x900 document gives
                // 300, and line or arrow shapes get a height of 100.
                double side = Math.Min(_s.Doc.Width, _s.Doc.Height) / 3.0;
                Layer? l = null;
                // The layer is captured from inside the edit callback, so it is selected only if
                // the edit actually created it.
                _s.Edit("Tvar z kniznice", d => l = Editing.AddShapeLayer(d, sh.Id, side,
                    (sh.Id is "line" or "arrow") ? side / 3 : side, _cv.Options.ShapeFill ?? "#4C8DFF", _cv.Options.ShapeStroke), null, true);
                if (l != null) _s.Select(l.Id);
                _status.Text = sh.Name + " pridany do stredu platna.";
            }));
        }

        var sp = new System.Windows.Controls.StackPanel();
        sp.Children.Add(wrap);
        sp.Children.Add(Ui.Dim("Farba = vypln tvaru z nastrojov (U). Rozmer, obrys, zaoblenie a pocet cipov sa menia vo vlastnostiach vrstvy."));
        return sp;
    }

    /// <summary>
    /// Stretches each axis separately to 64 pixels: a 128x64 sticker is scaled by 0.5 and 1. Unlike
    /// the Mine tab and AddPicture, the cull rectangle's left/top offset is not subtracted.
    /// </summary>
    internal static SKBitmap StickerThumb(SKPicture pic)
    {
        var bmp = new SKBitmap(64, 64, SKColorType.Bgra8888, SKAlphaType.Premul);
        using (var c = new SKCanvas(bmp))
        {
            c.Clear(SKColors.Transparent);
            var cull = pic.CullRect;
            c.Scale(64f / cull.Width, 64f / cull.Height);
            c.DrawPicture(pic);
        }
        return bmp;
    }

    private System.Windows.UIElement Stickers()
    {
        var wrap = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(8) };
        foreach (var st in Catalog.Stickers)
        {
            // Stickers with no asset are skipped. The picture is not disposed because the click
            // handler reuses it later.
            var pic = ClipCore.Media.MediaAssets.Sticker(st.Id);
            if (pic == null) continue;
            using var bmp = StickerThumb(pic);

            wrap.Children.Add(Tile(bmp, st.Name, () =>
            {
                AddPicture(pic, "Nalepka " + st.Name);
                _status.Text = st.Name + " pridana.";
            }));
        }
        return wrap;
    }

    private System.Windows.UIElement Mine()
    {
        var sp = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(8) };
        var bar = new System.Windows.Controls.WrapPanel();
        // Each failing file overwrites the status text, so only the last error stays visible;
        // files that succeed are still added before the tab is rebuilt.
        bar.Children.Add(Ui.Btn("Pridat SVG / PNG...", () =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Prvky|*.svg;*.png", Multiselect = true };
            if (dlg.ShowDialog(this) != true) return;
            foreach (var f in dlg.FileNames)
            {
                try { UserLibrary.AddElement(f); }
                catch (Exception ex) { _status.Text = ex.Message; }
            }
            Rebuild(2);
        }, true, "Logo, ikony, vlastne tvary - ulozia sa do kniznice a su k dispozicii vo vsetkych dokumentoch"));
        bar.Children.Add(Ui.Btn("Aktivna vrstva do kniznice", () =>
        {
            var l = _s.Active;
            if (l == null) { _status.Text = "Najprv vyber vrstvu."; return; }
            // Renders the document with only the active layer's id in the visible set;
            // Raster.Bounds returns null when nothing was drawn.
            using var bmp = _s.Renderer.RenderBitmap(_s.Doc, null, null, true, new HashSet<string> { l.Id });
            var box = Raster.Bounds(bmp);
            if (box == null) { _status.Text = "Vrstva je prazdna."; return; }
            using var crop = Raster.Crop(bmp, box.Value);
            // The layer name is made file-safe by Safe. The temporary PNG is removed after
            // AddElement, and a failed delete is ignored.
            var file = Path.Combine(DocStore.CacheDir, Safe(l.Name) + ".png");
            Directory.CreateDirectory(DocStore.CacheDir);
            Raster.SavePng(crop, file);
            UserLibrary.AddElement(file);
            try { File.Delete(file); } catch { }
            Rebuild(2);
        }, false, "Obsah vrstvy (orezany) ako PNG prvok"));
        bar.Children.Add(Ui.Btn("Otvorit priecinok", () =>
        {
            Directory.CreateDirectory(UserLibrary.ElementsDir);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", UserLibrary.ElementsDir) { UseShellExecute = true });
        }));
        // Gives the toolbar buttons uniform right and bottom spacing.
        foreach (var b in bar.Children.OfType<System.Windows.Controls.Button>()) b.Margin = new System.Windows.Thickness(0, 0, 6, 6);
        sp.Children.Add(bar);

        var wrap = new System.Windows.Controls.WrapPanel();
        // Builds one thumbnail per stored element; an element that fails to load or decode
        // produces no tile.
        foreach (var file in UserLibrary.Elements())
        {
            SKBitmap? icon = null;
            try
            {
                if (file.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                {
                    var pic = new SKSvg().Load(file);
                    if (pic == null) continue;
                    icon = new SKBitmap(64, 64, SKColorType.Bgra8888, SKAlphaType.Premul);
                    using var c = new SKCanvas(icon);
                    c.Clear(SKColors.Transparent);
                    var cull = pic.CullRect;
                    // Uniform fit with sizes clamped to at least 1: a 200x100 SVG gives 0.32 and a
                    // 64x32 icon. Translating after scaling moves the cull rectangle's corner to
                    // the origin.
                    float sc = MathF.Min(64 / Math.Max(1, cull.Width), 64 / Math.Max(1, cull.Height));
                    c.Scale(sc);
                    c.Translate(-cull.Left, -cull.Top);
                    c.DrawPicture(pic);
                }
                else
                {
                    using var src = Raster.Decode(file);
                    if (src == null) continue;
                    // Fits inside 64x64 and can enlarge: 300x150 becomes 64x32, while 16x16 is
                    // scaled by 4 to 64x64.
                    float sc = Math.Min(64f / src.Width, 64f / src.Height);
                    icon = src.Resize(new SKImageInfo(Math.Max(1, (int)(src.Width * sc)), Math.Max(1, (int)(src.Height * sc)), SKColorType.Bgra8888, SKAlphaType.Premul),
                        SKFilterQuality.Medium);
                }
            }
            catch { continue; }
            if (icon == null) continue;
            // Copied into a local so each tile's handlers refer to their own file.
            string path = file;
            var tile = Tile(icon, Path.GetFileName(file) + "\nprave tlacidlo = zmazat z kniznice", () => AddElement(path));
            var cm = new System.Windows.Controls.ContextMenu();
            var del = new System.Windows.Controls.MenuItem { Header = "Zmazat z kniznice" };
            // A failed delete is ignored, and after the rebuild the tile reappears if the file is
            // still there.
            del.Click += (_, _) => { try { File.Delete(path); } catch { } Rebuild(2); };
            cm.Items.Add(del);
            tile.ContextMenu = cm;
            wrap.Children.Add(tile);
            // Safe to dispose here because Tile already converted the bitmap.
            icon.Dispose();
        }
        sp.Children.Add(wrap);
        if (wrap.Children.Count == 0)
            sp.Children.Add(Ui.Dim("Zatial ziadne vlastne prvky. SVG sa vklada ostre v rozmere tretiny platna, PNG v povodnej velkosti."));
        return sp;
    }

    private void AddElement(string file)
    {
        // SVGs are rasterized through AddPicture; any other file goes to Session.ImportImage.
        if (file.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
        {
            var pic = new SKSvg().Load(file);
            if (pic != null) AddPicture(pic, Path.GetFileNameWithoutExtension(file));
        }
        else _s.ImportImage(file, false);
        _status.Text = Path.GetFileName(file) + " pridany.";
    }

    private void AddPicture(SKPicture pic, string name)
    {
        var cull = pic.CullRect;
        // The longest side becomes a third of the smaller document side, but at least 64. For a
        // 1500x900 document the target is 300, so a 100x50 picture is scaled by 3 to 300x150.
        float target = Math.Max(64, Math.Min(_s.Doc.Width, _s.Doc.Height) / 3);
        float scale = target / Math.Max(cull.Width, cull.Height);
        // Rounding up keeps fractional edges from being clipped; the minimum of 1 guards against
        // empty pictures.
        int w = Math.Max(1, (int)Math.Ceiling(cull.Width * scale));
        int h = Math.Max(1, (int)Math.Ceiling(cull.Height * scale));
        using var bmp = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
        using (var c = new SKCanvas(bmp))
        {
            c.Clear(SKColors.Transparent);
            c.Scale(scale);
            c.Translate(-cull.Left, -cull.Top);
            c.DrawPicture(pic);
        }
        _s.AddBitmapLayer(bmp, name, false);
    }

    private System.Windows.UIElement Colors()
    {
        var sp = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(8) };
        sp.Children.Add(Ui.Header("Paleta z obrazka"));
        var bar = new System.Windows.Controls.WrapPanel();
        bar.Children.Add(Ui.Btn("Z celeho dokumentu", () => MakePalette(false), true));
        bar.Children.Add(Ui.Btn("Z aktivnej vrstvy", () => MakePalette(true)));
        foreach (var b in bar.Children.OfType<System.Windows.Controls.Button>()) b.Margin = new System.Windows.Thickness(0, 0, 6, 6);
        sp.Children.Add(bar);
        // Each saved palette becomes a swatch row whose right-click adds that color to favorites.
        foreach (var pal in _lib.Palettes) sp.Children.Add(Swatches(pal, true));
        if (_lib.Palettes.Count == 0)
            sp.Children.Add(Ui.Dim("Hlavne farby obrazka (k-means) - klik na farbu ju nastavi stetcu a vyplni, hex ide do schranky."));

        sp.Children.Add(Ui.Header("Oblubene farby"));
        var fav = new System.Windows.Controls.WrapPanel();
        fav.Children.Add(Ui.Btn("Pridat farbu stetca", () => { _lib.AddFavorite(_cv.Options.Color); _lib.Save(); Rebuild(3); }));
        // Picked values longer than seven characters are cut to their first seven characters
        // before being stored.
        fav.Children.Add(Ui.ColorButton(null, c => { if (c != null) { _lib.AddFavorite(c.Length > 7 ? c[..7] : c); _lib.Save(); Rebuild(3); } }));
        foreach (System.Windows.FrameworkElement e in fav.Children) e.Margin = new System.Windows.Thickness(0, 0, 6, 6);
        sp.Children.Add(fav);
        sp.Children.Add(_lib.Favorites.Count > 0 ? Swatches(_lib.Favorites, false) : Ui.Dim("Zatial ziadne. Prave tlacidlo na farbe ju odoberie."));
        return sp;
    }

    private System.Windows.Controls.WrapPanel Swatches(List<string> colors, bool palette)
    {
        var wrap = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 0, 0, 6) };
        foreach (var hex in colors)
        {
            var sw = new System.Windows.Controls.Border
            {
                Width = 40, Height = 40, CornerRadius = new System.Windows.CornerRadius(6),
                Margin = new System.Windows.Thickness(0, 0, 6, 6),
                Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)),
                BorderBrush = Ui.Brush("Border"), BorderThickness = new System.Windows.Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = hex + (palette ? "\nprave tlacidlo = do oblubenych" : "\nprave tlacidlo = odobrat"),
            };
            sw.MouseLeftButtonUp += (_, _) => UseColor(hex);
            // Right-click adds a palette color to favorites or removes a favorite, then saves and
            // rebuilds the Colors tab.
            sw.MouseRightButtonUp += (_, _) => { if (palette) _lib.AddFavorite(hex); else _lib.Favorites.Remove(hex); _lib.Save(); Rebuild(3); };
            wrap.Children.Add(sw);
        }
        return wrap;
    }

    /// <summary>Klik na farbu nastavi nastroje, vyplnenie tvaru aj schranku.</summary>
    private void UseColor(string hex)
    {
        _cv.Options.Color = hex;
        _cv.Options.ShapeFill = hex;
        // Clipboard access can throw while another process holds it; the color is still applied to
        // the tools.
        try { System.Windows.Clipboard.SetText(hex); } catch { }
        _status.Text = hex + " - nastavena pre stetec, vyplnenie a tvar (a v schranke).";
    }

    private void MakePalette(bool activeOnly)
    {
        // With no active layer, the layer set falls back to null even when activeOnly is
        // requested.
        var layers = activeOnly && _s.Active != null ? new HashSet<string> { _s.Active.Id } : null;
        // Downscales so the longest side is at most 400 and never upscales: 2000x1000 gives 0.2
        // and a 400x200 render.
        double sc = Math.Min(1, 400.0 / Math.Max(_s.Doc.Width, _s.Doc.Height));
        using var bmp = _s.Renderer.RenderBitmap(_s.Doc, Math.Max(1, (int)(_s.Doc.Width * sc)), Math.Max(1, (int)(_s.Doc.Height * sc)), activeOnly, layers);
        // The reduced render's pixels go to Palette.Extract; an empty result leaves the library
        // unchanged.
        var pal = Palette.Extract(bmp.GetPixelSpan(), 6, 20000);
        if (pal.Count == 0) { _status.Text = "Obrazok je prazdny."; return; }
        _lib.AddPalette(pal);
        _lib.Save();
        Rebuild(3);
        _status.Text = "Paleta: " + string.Join(" ", pal);
    }

    /// <summary>
    /// Replaces each character invalid in file names with '_' and trims: "a/b " becomes "a_b". A
    /// blank result falls back to "prvok".
    /// </summary>
    private static string Safe(string name)
    {
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name.Trim().Length > 0 ? name.Trim() : "prvok";
    }
}
