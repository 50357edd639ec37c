/*
 * Shows one tile per catalog sticker whose asset loads, as a dialog that reports the chosen
 * sticker's id in Picked. Clicking a tile sets Picked and sets DialogResult to true, which ends
 * ShowDialog. Escape closes the dialog and leaves Picked null.
 */
using System.Windows;
using System.Windows.Controls;
using PhotoCore.Core;

namespace PhotoCore.Editor;

/// <summary>Vyber nalepky z katalogu (nahlady ako v Kniznici); Picked = id zvolenej.</summary>
public sealed class StickerPicker : Window
{
    public string? Picked { get; private set; }

    public StickerPicker(Window owner)
    {
        Title = "Nalepky";
        Width = 460; Height = 420;
        Background = Ui.Brush("Surface");
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        if (owner.IsLoaded) Owner = owner;
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };

        var wrap = new WrapPanel { Margin = new Thickness(8) };
        foreach (var st in Catalog.Stickers)
        {
            var pic = ClipCore.Media.MediaAssets.Sticker(st.Id);
            // Stickers whose asset is missing get no tile. If no tiles remain, a hint is shown
            // instead.
            if (pic == null) continue;
            // The thumbnail is disposed at the end of each iteration, after Tile has used it.
            using var bmp = LibraryWindow.StickerThumb(pic);
            wrap.Children.Add(LibraryWindow.Tile(bmp, st.Name, () => { Picked = st.Id; DialogResult = true; }));
        }
        if (wrap.Children.Count == 0) wrap.Children.Add(Ui.Dim("Ziadne nalepky (chyba priecinok assets?)."));
        Content = new ScrollViewer { Content = wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
