/*
 * Shows the print archive as a scrollable list of cards, one per PrintRecord from
 * PrintHistory.List, with a header status filter, summary totals and a footer status line. Rebuild
 * is the single refresh path: it reloads all records, applies the filter, recomputes the summary
 * and recreates every card. Each action that changes a record (status combo, note, delete,
 * successful send) calls Rebuild afterwards. Card buttons open the layer preview, upload the
 * archived G-code through PrusaLink, or open a menu for the note, saving, the record folder and
 * deletion. _filter is the only state shared between the header filter and Rebuild.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using PhotoCore.Editor;
using ThreeDCore.Core;

namespace ThreeDCore.App;

/// <summary>
/// Archiv tlaci: historia vsetkych rezani s miniaturkou, casom, cenou,
/// spotrebou filamentu a stavom (ako Bambu Studio / PrusaSlicer). Zaznam si
/// da oznacit ako vytlacene / nepodarene, vediet poznamku a otvorit cely
/// pripad v priecinku. Z archivu sa zachovany G-code daju posielat tlaciarni
/// znova bez nastavenia (alebo kedykolvek neskor).
/// </summary>
public sealed class HistoryWindow : Window
{
    private readonly StackPanel _list = new() { Margin = new Thickness(16, 4, 16, 16) };
    private readonly TextBlock _summary = new() { Margin = new Thickness(16, 10, 16, 4), TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _status = new() { Style = Ui.Style("Dim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
    /// <summary>
    /// Holds a raw value from PrintHistory.Statuses, not its display label, because Rebuild
    /// compares it with record statuses.
    /// </summary>
    private string _filter = "";             // "" = vsetky, inak stav

    public HistoryWindow(Window owner)
    {
        Title = "3DCore - archiv tlaci";
        Width = 1000;
        Height = 720;
        Background = Ui.Brush("Bg");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // WPF throws if Owner is set to a window that has not been shown yet, so ownership is only
        // taken from a loaded window.
        if (owner.IsLoaded) { Owner = owner; }

        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) { Close(); } };

        var root = new DockPanel();

        var header = new DockPanel { Background = Ui.Brush("Surface"), Height = 48 };
        header.Children.Add(new TextBlock
        {
            Text = "Archiv tlaci",
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 12, 0),
        });
        // filter podla stavu + export + otvorenie priecinka archivu
        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        var filter = new ComboBox { Width = 150, Margin = new Thickness(0, 0, 8, 0) };
        filter.Items.Add("Vsetky stavy");
        // Items are index-aligned with Statuses shifted by one, because index 0 is the "all"
        // entry; the handler below relies on this offset.
        foreach (var s in PrintHistory.Statuses) { filter.Items.Add(PrintHistory.StatusLabel(s)); }
        filter.SelectedIndex = 0;
        filter.SelectionChanged += (_, _) =>
        {
            // An index of -1 (no selection) also means no filtering. Example: picking item 2 sets
            // _filter to Statuses[1].
            _filter = filter.SelectedIndex <= 0 ? "" : PrintHistory.Statuses[filter.SelectedIndex - 1];
            Rebuild();
        };
        right.Children.Add(filter);
        right.Children.Add(Ui.Btn("Export CSV...", ExportCsv, false, "Tabulka vsetkych tlaci (datum, cas, gramy, cena, stav)"));
        right.Children.Add(Ui.Btn("Otvorit priecinok", () =>
        {
            // Creating the directory first lets explorer open it even before any print has been
            // archived.
            Directory.CreateDirectory(PrintHistory.Dir);
            Process.Start(new ProcessStartInfo("explorer.exe", PrintHistory.Dir) { UseShellExecute = true });
        }, false, null));
        // Only buttons get this spacing; the combo keeps its own margin.
        foreach (var b in right.Children.OfType<Button>()) { b.Margin = new Thickness(0, 0, 6, 0); }
        DockPanel.SetDock(right, Dock.Right);
        header.Children.Add(right);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var footer = new DockPanel { Background = Ui.Brush("Surface"), Height = 28 };
        footer.Children.Add(_status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var content = new StackPanel();
        content.Children.Add(_summary);
        content.Children.Add(_list);
        root.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        Content = root;
        Rebuild();
    }

    private void Rebuild()
    {
        _list.Children.Clear();
        var all = PrintHistory.List();
        // Filtering is an exact string match on the stored status.
        var shown = _filter.Length == 0 ? all : all.Where(r => r.Status == _filter).ToList();

        // Totals are computed from all records, so they stay the same under any filter; only the
        // card list and the footer count follow the filter.
        var (total, printed, failed, grams, hours, cost) = PrintHistory.Summary(all);
        // The success rate counts only printed and failed records. Example: 6 printed and 2 failed
        // give 75 %; with neither, that part is left out, which avoids dividing by zero. Grams are
        // shown as kilograms, so 2500 g reads as 2.5 kg.
        _summary.Text = total == 0
            ? "Zatial ziadne tlace - kazde uspesne rezanie v editore (panel Tlac -> Rezat) sa sem ulozi aj s G-codom."
            : $"{total} tlaci ({printed} vytlacenych, {failed} nepodarenych)  |  filament spolu {grams / 1000:0.###} kg  |  cas {hours:0.#} h  |  cena ~ {cost:0.00} EUR"
              + (printed + failed > 0 ? $"  |  uspesnost {printed * 100.0 / (printed + failed):0} %" : "");
        _status.Text = $"{shown.Count} zaznamov, priecinok {PrintHistory.Dir}";

        foreach (var r in shown)
        {
            _list.Children.Add(Row(r));
        }
    }

    private UIElement Row(PrintRecord r)
    {
        var card = new Border
        {
            Background = Ui.Brush("Surface"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 8),
        };
        var row = new DockPanel();

        // miniaturka (ak je)
        var thumb = new Border
        {
            Width = 128, Height = 80, CornerRadius = new CornerRadius(6),
            ClipToBounds = true, Background = Ui.Brush("SurfaceHigh"), Margin = new Thickness(0, 0, 12, 0),
        };
        string thumbPath = PrintHistory.ThumbPath(r);
        if (File.Exists(thumbPath))
        {
            try
            {
                // OnLoad reads the whole image during EndInit, so the file is not kept open
                // afterwards. Decoding at 256 px, twice the 128 px box, keeps memory small for
                // long lists.
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(thumbPath);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.DecodePixelWidth = 256;
                bmp.EndInit();
                thumb.Child = new System.Windows.Controls.Image
                {
                    Source = bmp,
                    Stretch = System.Windows.Media.Stretch.UniformToFill,
                };
            }
            catch
            {
                // poskodena miniaturka nesmie spadnut cely zoznam
            }
        }
        DockPanel.SetDock(thumb, Dock.Left);
        row.Children.Add(thumb);

        // prava strana: ovladacie prvky
        var right = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Width = 190 };

        var status = new ComboBox { Margin = new Thickness(0, 0, 0, 6) };
        foreach (var s in PrintHistory.Statuses)
        {
            status.Items.Add(PrintHistory.StatusLabel(s));
        }
        // A stored status not found in Statuses makes IndexOf return -1, which is clamped to the
        // first entry. Setting the index before subscribing keeps this initial selection from
        // being written back.
        status.SelectedIndex = Math.Max(0, Array.IndexOf(PrintHistory.Statuses, r.Status));
        // Rebuild replaces this whole card, including the combo that raised the event.
        status.SelectionChanged += (_, _) => { PrintHistory.SetStatus(r.Id, PrintHistory.Statuses[Math.Max(0, status.SelectedIndex)], null); Rebuild(); };
        right.Children.Add(status);

        var actions = new WrapPanel();
        actions.Children.Add(Ui.Btn("Vrstvy", () => ShowLayers(r), false, "Nahlad G-codu po vrstvach"));
        // The returned task is discarded; Send reports its progress and result only through the
        // footer text.
        actions.Children.Add(Ui.Btn("Poslat", () => _ = Send(r), false, "Nahrat G-code do tlaciarne (PrusaLink)"));
        actions.Children.Add(Ui.Btn("...", () => More(r), false, null));
        foreach (var b in actions.Children.OfType<Button>()) { b.Margin = new Thickness(0, 0, 4, 0); }
        right.Children.Add(actions);

        DockPanel.SetDock(right, Dock.Right);
        row.Children.Add(right);

        // text
        var texts = new StackPanel();
        texts.Children.Add(new TextBlock
        {
            Text = r.SceneName,
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        // CreatedAt is Unix time in milliseconds, shown in the local time zone.
        var whenLocal = DateTimeOffset.FromUnixTimeMilliseconds(r.CreatedAt).ToLocalTime();
        texts.Children.Add(new TextBlock
        {
            Text = whenLocal.ToString("d. M. yyyy HH:mm") + "  -  " + PrintHistory.StatusLabel(r.Status),
            Style = Ui.Style("Dim"),
            FontSize = 12,
            Margin = new Thickness(0, 2, 0, 4),
        });

        // From one hour up, whole hours plus the minutes component are shown, so 95 minutes reads
        // "1 h 35 min". Under an hour only minutes are shown, so 45 seconds reads "0 min". A
        // missing time shows "?".
        string duration = r.Time is { } t
            ? (t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes} min" : $"{t.Minutes} min")
            : "?";
        // Slots are numbered before near-zero ones are dropped, so numbers stay tied to filament
        // position. Grams [12.3, 0, 4] give "1: 12.3 g, 3: 4 g".
        string gramsPerColor = string.Join(", ",
            r.Grams.Select((g, i) => $"{i + 1}: {g:0.#} g")
                   .Where((_, i) => r.Grams[i] > 0.01));
        texts.Children.Add(new TextBlock
        {
            Text = $"Cas {duration}  |  filament {r.TotalGrams:0.#} g ({gramsPerColor})  |  cena ~ {(r.Price ?? 0):0.00} EUR",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        });

        // A missing profile shows a placeholder, and the " @COREONE" suffix is removed from the
        // name.
        string profile = (r.PrintProfile ?? "profil ?")
            .Replace(" @COREONE", "");
        string supports = r.Supports ? ", s podporami" : "";
        texts.Children.Add(new TextBlock
        {
            Text = $"{profile}, vrstva {r.LayerHeight:0.##} mm, vypln {r.InfillPercent} %"
                + supports + $"  |  {r.GcodeBytes / (1024.0 * 1024):0.#} MB",
            Style = Ui.Style("Dim"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
        });

        if (!string.IsNullOrWhiteSpace(r.Note))
        {
            texts.Children.Add(new TextBlock
            {
                Text = "Poznamka: " + r.Note,
                FontSize = 12,
                FontStyle = FontStyles.Italic,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
            });
        }
        row.Children.Add(texts);

        card.Child = row;
        return card;
    }

    private void More(PrintRecord r)
    {
        var menu = new ContextMenu();
        // The local helper wires each menu item's click to its action.
        void Add(string label, Action act)
        {
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => act();
            menu.Items.Add(item);
        }

        Add("Poznamka...", () =>
        {
            string? text = Dialogs.Prompt(this, "Poznamka k tlaci (co sa podarilo / nepodarilo)", r.Note ?? "");
            // A null result (dialog cancelled) leaves the record untouched. Otherwise the current
            // status is passed back unchanged with the trimmed note.
            if (text != null) { PrintHistory.SetStatus(r.Id, r.Status, text.Trim()); Rebuild(); }
        });
        Add("Ulozit G-code ako...", () =>
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "G-code|*.gcode",
                FileName = Export.Sanitize(r.SceneName) + ".gcode",
            };
            if (dlg.ShowDialog(this) == true)
            {
                // Existence is checked after the user picks a target. A missing archive file is
                // reported in the footer instead of throwing from File.Copy.
                if (!File.Exists(PrintHistory.GcodePath(r))) { _status.Text = "G-code v archive chyba."; return; }
                File.Copy(PrintHistory.GcodePath(r), dlg.FileName, overwrite: true);
                _status.Text = "Ulozene: " + dlg.FileName;
            }
        });
        Add("Otvorit priecinok zaznamu", () =>
            Process.Start(new ProcessStartInfo("explorer.exe", PrintHistory.RecordDir(r.Id)) { UseShellExecute = true }));
        menu.Items.Add(new Separator());
        Add("Zmazat zo zoznamu", () =>
        {
            if (MessageBox.Show(this, "Zmazat zaznam \"" + r.SceneName + "\" aj s G-codom?", "3DCore", MessageBoxButton.YesNo) != MessageBoxResult.Yes) { return; }
            PrintHistory.Delete(r.Id);
            Rebuild();
        });
        // The menu is opened from code with no placement target, so it appears at the mouse
        // position.
        menu.IsOpen = true;
    }

    private void ShowLayers(PrintRecord r)
    {
        string path = PrintHistory.GcodePath(r);
        if (!File.Exists(path)) { _status.Text = "G-code v archive chyba."; return; }
        var layers = Gcode.Read(path, 4000000);
        // An empty layer list stops here, before the preview window is created.
        if (layers.Count == 0) { _status.Text = "V G-code nie su vrstvy."; return; }

        // farby filamentov zo zaznamu pre nahlad vrstiev
        var scene = new Scene { Name = r.SceneName };
        // Colors are copied only up to the shorter of the record's color list and the new scene's
        // filament slots; any extra entries are ignored.
        for (int i = 0; i < r.FilamentColors.Count && i < scene.Printer.Filaments.Count; i++)
        {
            scene.Printer.Filaments[i].Color = r.FilamentColors[i];
        }

        // ShowDialog blocks this window until the preview is closed.
        new GcodeWindow(this, scene, path, layers).ShowDialog();
    }

    /// <summary>Posle zachovany G-code archivu do tlaciarne (len nahratie, alebo
    /// aj ako tlac ak si to pouzivatel vyberie) - bez potreby znova riezat
    /// model v editore.</summary>
    private async Task Send(PrintRecord r)
    {
        string host = App.Settings.PrinterHost;
        string apiKey = App.Settings.PrinterApiKey;
        // Settings are checked before the file and the prompt, so the user is not asked about
        // printing when no upload can happen.
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(apiKey))
        {
            _status.Text = "Chyba adresa tlaciarne alebo API kluc (hub -> Nastavenia).";
            return;
        }
        if (!File.Exists(PrintHistory.GcodePath(r))) { _status.Text = "G-code v archive chyba."; return; }
        // Ano = nahrat a tlacit, Nie = len nahrat, Zrusit = nic
        var answer = MessageBox.Show(this,
            "Hned aj spustit tlac?\n\nAno = nahrat a tlacit, Nie = len nahrat.",
            "3DCore", MessageBoxButton.YesNoCancel);
        // Only Cancel aborts. Closing the box any other way yields No and means upload only.
        if (answer == MessageBoxResult.Cancel) { return; }
        bool print = answer == MessageBoxResult.Yes;

        // G-code z archivu skopirujeme do cache pod menom sceny
        string cache = Path.Combine(SceneStore.CacheDir, Export.Sanitize(r.SceneName) + ".gcode");
        Directory.CreateDirectory(SceneStore.CacheDir);
        File.Copy(PrintHistory.GcodePath(r), cache, overwrite: true);

        _status.Text = "Nahravam...";
        // Progress created on the UI thread posts its callbacks back to that thread, which lets
        // the upload update _status directly.
        var progress = new Progress<string>(t => _status.Text = t);
        var (ok, msg) = await PrusaLink.UploadAsync(host, apiKey, cache, print, App.Settings.PrinterStorage, progress);
        _status.Text = msg;
        // The record changes only on success: "printing" when printing was started, "sent" for
        // upload only. On failure, only the message in the footer shows the outcome.
        if (ok)
        {
            PrintHistory.SetStatus(r.Id, print ? "printing" : "sent", null);
            Rebuild();
        }
    }

    private void ExportCsv()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "CSV|*.csv", FileName = "3dcore-tlace.csv" };
        if (dlg.ShowDialog(this) != true) { return; }
        // Exports all records regardless of the current filter. The UTF-8 byte order mark lets
        // readers that check for it detect the encoding.
        File.WriteAllText(dlg.FileName, PrintHistory.ToCsv(PrintHistory.List()), new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        _status.Text = "Exportovane: " + dlg.FileName;
    }
}
