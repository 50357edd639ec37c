/*
 * Opens model-sharing sites in the default browser and, while the window is open, watches the
 * user's Downloads folder for STL, 3MF, OBJ or ZIP files. On load, ListRecent lists up to 20 such
 * files written in the last 7 days, then StartWatch hooks a FileSystemWatcher whose events are
 * passed to Candidate on the UI thread. Candidate polls each new path until its download looks
 * finished, then Arrived puts it at the top of the list. The shared _seen set keeps any path from
 * being listed twice. OpenModel hands a model to the hub, extracting ZIP archives first.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PhotoCore.Editor;

namespace ThreeDCore.App;

/// <summary>Modely z internetu: okno nahodi prehliadac s Printables / MakerWorld / Thingiverse / Thangs; ked je otvorene,
/// sleduje priecinok Stiahnute a novy model (STL/3MF/OBJ alebo v ZIP-e) ponukne na otvorenie v editore.</summary>
public sealed class WebModelsWindow : Window
{
    private readonly HubWindow _hub;
    private readonly StackPanel _found = new();
    private readonly TextBlock _status = new() { Style = Ui.Style("Dim"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Created only when Downloads exists, and disposed when the window closes, so events stop with
    /// the window.
    /// </summary>
    private FileSystemWatcher? _watch;
    /// <summary>
    /// Full paths already listed, compared case-insensitively. Both the startup list and the
    /// watcher fill it.
    /// </summary>
    private readonly HashSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);

    public WebModelsWindow(HubWindow hub)
    {
        _hub = hub;
        Title = "Modely z internetu";
        Owner = hub;
        Width = 640; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = Ui.Brush("Surface"); Foreground = Ui.Brush("Text");
        var root = new StackPanel { Margin = new Thickness(20) };
        root.Children.Add(new TextBlock
        {
            Text = "Vyber model na stranke a stiahni ho (STL, 3MF, OBJ alebo ZIP). Kym je toto okno otvorene, 3DCore " +
                   "sleduje priecinok Stiahnute a novy model ti hned ponukne na otvorenie. Dodrzuj licenciu modelu " +
                   "(casto len na osobne pouzitie).",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12),
        });
        var sites = new WrapPanel();
        foreach (var (name, url) in new[] { ("Printables (Prusa)", "https://www.printables.com/model"), ("MakerWorld", "https://makerworld.com/en"),
                     ("Thingiverse", "https://www.thingiverse.com/"), ("Thangs", "https://thangs.com/") })
        {
            var b = Ui.Btn(name, () =>
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }, primary: name.StartsWith("Printables"));
            b.Margin = new Thickness(0, 0, 8, 8);
            sites.Children.Add(b);
        }
        root.Children.Add(sites);
        root.Children.Add(new TextBlock { Text = "Nedavno stiahnute modely (Stiahnute, poslednych 7 dni):", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4) });
        root.Children.Add(new ScrollViewer { Content = _found, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        root.Children.Add(_status);
        Content = root;
        // The list is filled before watching starts, so files already present are in _seen and a
        // later Changed event on them is ignored.
        Loaded += (_, _) => { ListRecent(); StartWatch(); };
        Closed += (_, _) => { _watch?.Dispose(); _watch = null; };
    }

    private static string Downloads => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    private static readonly string[] ModelExt = { ".stl", ".3mf", ".obj", ".zip" };

    private void ListRecent()
    {
        _found.Children.Clear();
        if (!Directory.Exists(Downloads)) { _status.Text = "Priecinok Stiahnute sa nenasiel: " + Downloads; return; }
        // The extension is lowercased so "Model.STL" matches ".stl". Newest files come first,
        // capped at 20 rows.
        var rows = new DirectoryInfo(Downloads).GetFiles().Where(f => ModelExt.Contains(f.Extension.ToLowerInvariant()) && f.LastWriteTime > DateTime.Now.AddDays(-7))
            .OrderByDescending(f => f.LastWriteTime).Take(20).ToList();
        foreach (var f in rows) { _seen.Add(f.FullName); _found.Children.Add(Row(f.FullName, false)); }
        if (rows.Count == 0) _found.Children.Add(Ui.Dim("Zatial nic - stiahni model zo stranky vyssie."));
        _status.Text = "Sledujem: " + Downloads;
    }

    /// <summary>
    /// The size shown is whole kilobytes by integer division, so a 1500-byte file shows as 1 kB.
    /// </summary>
    private UIElement Row(string path, bool isNew)
    {
        var fi = new FileInfo(path);
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        var open = Ui.Btn(isNew ? "Otvorit (nove)" : "Otvorit", () => OpenModel(path), primary: isNew);
        DockPanel.SetDock(open, Dock.Right); row.Children.Add(open);
        row.Children.Add(new TextBlock { Text = $"{fi.Name}   ({fi.Length / 1024} kB, {fi.LastWriteTime:d. M. HH:mm})", VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        return row;
    }

    private void StartWatch()
    {
        if (!Directory.Exists(Downloads)) return;
        _watch = new FileSystemWatcher(Downloads) { IncludeSubdirectories = false, EnableRaisingEvents = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite };
        // The watcher raises events off the UI thread, so each path is queued to the dispatcher
        // before it touches any controls.
        FileSystemEventHandler h = (_, e) => Dispatcher.BeginInvoke(() => Candidate(e.FullPath));
        _watch.Created += h; _watch.Changed += h;
        _watch.Renamed += (_, e) => Dispatcher.BeginInvoke(() => Candidate(e.FullPath));
    }

    private void Candidate(string path)
    {
        // A download can raise several Created or Changed events, so one path may start more than
        // one timer. Arrived drops the repeats through _seen.
        if (!ModelExt.Contains(Path.GetExtension(path).ToLowerInvariant()) || _seen.Contains(path)) return;
        // Pockat, kym prehliadac model domaze: velkost sa medzi dvoma tikmi nezmeni a subor sa da otvorit.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Starting at -1 means the first tick only records the size. A finished file is accepted
        // on the second tick at the earliest, about two seconds after the event.
        long last = -1; int tries = 0;
        timer.Tick += (_, _) =>
        {
            tries++;
            try
            {
                var len = new FileInfo(path).Length;
                // An empty file, or one whose size still changed since the last tick, counts as
                // still downloading.
                if (len > 0 && len == last)
                {
                    // Opening with read sharing throws while another process holds the file open
                    // for writing. The catch below then swallows this, and polling goes on.
                    using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { }
                    timer.Stop(); Arrived(path); return;
                }
                last = len;
            }
            catch { }
            // With a one-second interval the timer gives up after 121 ticks, about two minutes,
            // and the file is never listed.
            if (tries > 120) timer.Stop();
        };
        timer.Start();
    }

    private void Arrived(string path)
    {
        // The Add fails for a path that is already listed, so a second timer for the same download
        // shows nothing.
        if (!_seen.Add(path)) return;
        // A lone TextBlock can only be the "nothing yet" placeholder, since real rows are
        // DockPanels.
        if (_found.Children.Count == 1 && _found.Children[0] is TextBlock) _found.Children.Clear();
        _found.Children.Insert(0, Row(path, true));
        _status.Text = "Stiahnute: " + Path.GetFileName(path);
        Activate();
        System.Media.SystemSounds.Asterisk.Play();
    }

    private void OpenModel(string path)
    {
        try
        {
            // Extracts to a folder under ApplicationData named after the archive. For "robot.zip"
            // that is 3DCore\web\robot.
            if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                var outDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "3DCore", "web",
                    Path.GetFileNameWithoutExtension(path));
                // ExtractToDirectory throws if a file already exists, so an earlier extraction of
                // the same name is deleted first.
                if (Directory.Exists(outDir)) Directory.Delete(outDir, true);
                System.IO.Compression.ZipFile.ExtractToDirectory(path, outDir);
                var found = Directory.GetFiles(outDir, "*.*", SearchOption.AllDirectories)
                    .Where(f => f.EndsWith(".3mf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".stl", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".obj", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (found.Count == 0) { _status.Text = "V ZIP-e nie je STL / 3MF / OBJ."; return; }
                // A 3MF inside the archive is picked first. Otherwise the first STL or OBJ found
                // is opened.
                var pick = found.FirstOrDefault(m => m.EndsWith(".3mf", StringComparison.OrdinalIgnoreCase)) ?? found[0];
                _hub.OpenFile(pick);
                _status.Text = found.Count > 1
                    ? $"Otvorene {Path.GetFileName(pick)} - v ZIP-e je spolu {found.Count} modelov (v editore Import... z {outDir})."
                    : "Otvorene " + Path.GetFileName(pick);
            }
            else
            {
                // Non-ZIP paths go straight to the hub. Any exception from either branch ends up
                // as a status message.
                _hub.OpenFile(path);
            }
        }
        catch (Exception ex) { _status.Text = "Otvorenie zlyhalo: " + ex.Message; }
    }
}
