/*
 * Shows a live printer monitor window that polls the printer's PrusaLink status every three
 * seconds and displays state, file, progress, temperatures, a 15-minute temperature chart and the
 * job thumbnail. A static Open method allows only one window at a time, and the constructor builds
 * the whole UI in code. RefreshAsync is the single update path, called on load, on each timer tick
 * and after each pause, resume or stop command. The latest status is kept in _last so the buttons
 * know the job id and whether the job is paused.
 */
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using ThreeDCore.Core;
using static PhotoCore.Editor.Ui;

namespace ThreeDCore.App;

// Priebeh tlace na tlaciarni: stav, posun, teploty, nahľad obrazu, stop/pauza.
// Dotazuje sa priamo na tlaciaren cez PrusaLink.
public sealed class MonitorWindow : Window
{
    private readonly string _host, _key;
    private readonly TextBlock _state, _file, _progress, _temps, _error;
    private readonly ProgressBar _bar;
    private readonly Image _thumb;
    private readonly Canvas _chart;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Each entry is a timestamp with nozzle and bed temperature. Entries older than 15 minutes are
    /// pruned on every successful poll, so this list is exactly what DrawChart plots.
    /// </summary>
    private readonly List<(DateTime T, double Noz, double Bed)> _hist = new();
    private readonly Button _pause, _stop;
    private PrusaLink.Status? _last;
    private string? _thumbPath;
    /// <summary>
    /// Set while a refresh is in flight, so a timer tick or command that arrives meanwhile is
    /// skipped rather than overlapped.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Holds the one open instance, or null. The Closed handler in Open resets it so a later Open
    /// creates a fresh window.
    /// </summary>
    private static MonitorWindow? _open;

    // Po jednom oknom naraz.
    public static void Open(Window owner)
    {
        var host = App.Settings.PrinterHost;
        var key = App.Settings.PrinterApiKey;
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(key))
        {
            MessageBox.Show(owner, "Chyba adresa tlaciarne alebo API kluc - hub -> Nastavenia " +
                                   "(tlaciaren: Nastavenia -> Siet -> PrusaLink).", "3DCore");
            return;
        }
        // Host and key are checked first, so missing settings show the message even when a window
        // is already open.
        if (_open != null) { _open.Activate(); return; }
        _open = new MonitorWindow(owner, host, key);
        _open.Closed += (_, _) => _open = null;
        _open.Show();
    }

    public MonitorWindow(Window owner, string host, string key)
    {
        _host = host;
        _key = key;
        Title = "Sledovanie tlace - " + host;
        Width = 640;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner
                                              : WindowStartupLocation.CenterScreen;
        if (owner != null && owner.IsLoaded) Owner = owner;
        Background = Brush("Surface");
        Foreground = Brush("Text");

        _state = new TextBlock { FontSize = 22, FontWeight = FontWeights.SemiBold };
        _file = new TextBlock { Style = Style("Dim"), TextTrimming = TextTrimming.CharacterEllipsis };
        _bar = new ProgressBar { Height = 14, Minimum = 0, Maximum = 100, Margin = new(0, 10, 0, 4) };
        _progress = new TextBlock { FontSize = 14 };
        _temps = new TextBlock { FontSize = 13, Margin = new(0, 8, 0, 0) };
        _error = new TextBlock { Foreground = Brushes.OrangeRed, TextWrapping = TextWrapping.Wrap };
        _thumb = new Image { Width = 160, Height = 120, Stretch = Stretch.Uniform };
        _chart = new Canvas { Height = 110, Background = Brushes.Transparent, ClipToBounds = true, Margin = new(0, 8, 0, 0) };
        // The actions are empty placeholders because the real async handlers are attached to Click
        // further down, once the window exists to act as the dialog owner.
        _pause = Btn("Pauza", () => { }, false);
        _stop = Btn("Zastavit tlac", () => { }, false);

        var panel = new StackPanel { Margin = new(20) };
        var row = new DockPanel();
        var thumbBox = new Border
        {
            Child = _thumb,
            Background = Brush("Bg"),
            CornerRadius = new(8),
            Margin = new(0, 0, 16, 0),
        };
        DockPanel.SetDock(thumbBox, Dock.Left);
        row.Children.Add(thumbBox);
        var right = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        right.Children.Add(_state);
        right.Children.Add(_file);
        right.Children.Add(_bar);
        right.Children.Add(_progress);
        right.Children.Add(_temps);
        row.Children.Add(right);
        panel.Children.Add(row);
        panel.Children.Add(new TextBlock
        {
            Text = "Teploty (15 min): tryska oranzova, podlozka modra",
            Style = Style("Dim"), FontSize = 11, Margin = new(0, 12, 0, 0)
        });
        panel.Children.Add(new Border
        {
            Child = _chart,
            Background = Brush("Bg"),
            CornerRadius = new(6),
            Padding = new(4)
        });
        panel.Children.Add(_error);

        var buttons = new WrapPanel { Margin = new(0, 12, 0, 0) };
        // The command is chosen from the last known state, so a paused job is resumed and any
        // other state is paused.
        _pause.Click += async (_, _) => await CommandAsync(_last?.State == "PAUSED" ? "resume" : "pause");
        _stop.Click += async (_, _) =>
        {
            if (MessageBox.Show(this, "Naozaj zastavit tlac? Rozpracovany vytlacok sa uz neda dokoncit.",
                    "Zastavit tlac", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                await CommandAsync("stop");
        };
        buttons.Children.Add(_pause);
        buttons.Children.Add(_stop);
        buttons.Children.Add(Btn("Otvorit PrusaLink v prehliadaci",
            () => Process.Start(new ProcessStartInfo(PrusaLink.Normalize(_host)) { UseShellExecute = true }),
            false));
        // The cast assumes every child of this panel is a Button, which holds because only the
        // three Btn results are added.
        foreach (var c in buttons.Children) ((Button)c).Margin = new(0, 0, 8, 0);
        panel.Children.Add(buttons);
        Content = panel;

        _timer.Tick += async (_, _) => await RefreshAsync();
        // The first poll runs before the timer starts, so the window is filled at once instead of
        // after the first three-second interval.
        Loaded += async (_, _) => { await RefreshAsync(); _timer.Start(); };
        Closed += (_, _) => _timer.Stop();
    }

    private async Task RefreshAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            var (s, err) = await PrusaLink.GetStatusAsync(_host, _key);
            // On failure _last and the chart keep their previous values, and only the error and
            // state text change.
            if (s == null)
            {
                _error.Text = "Tlaciaren neodpoveda: " + err;
                _state.Text = "Bez spojenia";
                return;
            }
            _error.Text = "";
            // The previous status is kept to detect the moment a print ends, further down.
            var prev = _last;
            _last = s;
            _state.Text = s.StateText;
            _file.Text = s.FileName ?? (s.Printing ? "" : "Ziadna uloha");
            // When the printer reports no progress, a finished job shows a full bar and anything
            // else shows an empty one.
            _bar.Value = s.Progress ?? (s.State == "FINISHED" ? 100 : 0);
            if (s.TimeRemaining is int rem)
            {
                // For example, rem = 5400 shows "zostava 1 h 30 min" and a finish time 90 minutes
                // from now, with a day and month suffix only if that time falls after midnight.
                var readyAt = DateTime.Now.AddSeconds(rem);
                if (s.Printing)
                    _progress.Text = $"{s.Progress ?? 0:0} %   zostava {Fmt(rem)}   " +
                                     $"hotovo o {readyAt:HH:mm}" +
                                     (readyAt.Date != DateTime.Today ? $" ({readyAt:d. M.})" : "") +
                                     (s.TimePrinting is int tp ? $"   tlaci {Fmt(tp)}" : "");
                else
                    _progress.Text = s.Progress is double pr ? $"{pr:0} %" : "";
            }
            else
                _progress.Text = s.Progress is double p ? $"{p:0} %" : "";

            _temps.Text = $"Tryska {s.Nozzle:0} / {s.NozzleTarget:0} C" +
                          $"    Podlozka {s.Bed:0} / {s.BedTarget:0} C" +
                          (s.Z is double z ? $"    Z {z:0.00} mm" : "") +
                          (s.Speed is int v ? $"    rychlost {v} %" : "");

            _pause.Content = s.State == "PAUSED" ? "Pokracovat" : "Pauza";
            // Both buttons need a job id because CommandAsync addresses the job by it.
            _pause.IsEnabled = _stop.IsEnabled = s.JobId != null && s.Printing;

            // Body grafu.
            if (s.Nozzle is double n && s.Bed is double bd)
            {
                _hist.Add((DateTime.Now, n, bd));
                _hist.RemoveAll(h => h.T < DateTime.Now.AddMinutes(-15));
                DrawChart();
            }

            if (s.ThumbnailPath != null && s.ThumbnailPath != _thumbPath)
            {
                // The path is stored before the download, so a failed or undecodable thumbnail is
                // not fetched again until the path changes.
                _thumbPath = s.ThumbnailPath;
                var png = await PrusaLink.ThumbnailAsync(_host, _key, s.ThumbnailPath);
                if (png != null)
                {
                    try
                    {
                        var bi = new BitmapImage();
                        bi.BeginInit();
                        bi.StreamSource = new MemoryStream(png);
                        // OnLoad decodes the whole image during EndInit, so the memory stream is
                        // not needed afterwards. Freeze then makes the bitmap read-only.
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.EndInit();
                        bi.Freeze();
                        _thumb.Source = bi;
                    }
                    catch { }
                }
            }

            // Zachyten koniec tlace.
            if (prev is { Printing: true } && s.State is "FINISHED" or "STOPPED" or "ERROR")
            {
                SystemSounds.Asterisk.Play();
                Title = (s.State == "FINISHED" ? "HOTOVO - " : "") + Title;
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Activate();
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Uses integer division, so seconds below a minute are dropped. For example, 59 gives "0 min"
    /// and 3720 gives "1 h 02 min".
    /// </summary>
    private static string Fmt(int sec)
    {
        if (sec < 3600) return $"{sec / 60} min";
        return $"{sec / 3600} h {(sec % 3600) / 60:00} min";
    }

    // Kresli graf teplot za posledných 15 minút.
    private void DrawChart()
    {
        _chart.Children.Clear();
        // Before the canvas has been laid out, ActualWidth is 0, so 580 is used as an approximate
        // width.
        var w = Math.Max(100, _chart.ActualWidth > 0 ? _chart.ActualWidth : 580);
        var h = _chart.Height;
        var max = Math.Max(60, _hist.Max(x => Math.Max(x.Noz, x.Bed)) * 1.1);
        var t0 = DateTime.Now.AddMinutes(-15);

        // Mriežka + popisky vľavo.
        foreach (var g in new[] { 50, 100, 150, 200, 250 }.Where(g => g < max))
        {
            var ln = new Line { X1 = 0, X2 = w, Y1 = h - g / max * h, Y2 = h - g / max * h,
                Stroke = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)) };
            _chart.Children.Add(ln);
            var lbl = new TextBlock { Text = $"{g}", FontSize = 9,
                Foreground = Brush("TextDim") };
            Canvas.SetLeft(lbl, 2);
            Canvas.SetTop(lbl, h - g / max * h - 12);
            _chart.Children.Add(lbl);
        }
        // The bed line is added before the nozzle line, so the nozzle line is drawn on top where
        // they overlap.
        _chart.Children.Add(MakeLine(p => p.Bed, Color.FromRgb(0x4C, 0x8D, 0xFF)));
        _chart.Children.Add(MakeLine(p => p.Noz, Color.FromRgb(0xFF, 0x8C, 0x42)));

        Polyline MakeLine(Func<(DateTime T, double Noz, double Bed), double> sel, Color c)
        {
            var pl = new Polyline { Stroke = new SolidColorBrush(c), StrokeThickness = 2 };
            foreach (var p in _hist)
                pl.Points.Add(new Point((p.T - t0).TotalSeconds / 900.0 * w,
                    h - sel(p) / max * h));
            return pl;
        }
    }

    private async Task CommandAsync(string cmd)
    {
        // Without a job id from the last status there is nothing to address, so the command is
        // silently dropped.
        if (_last?.JobId is not int id) return;
        var (ok, err) = await PrusaLink.JobCommandAsync(_host, _key, id, cmd);
        _error.Text = ok ? "" : "Prikaz zlyhal: " + err;
        // The follow-up refresh shows the new state at once, unless a poll is already running, in
        // which case the next tick shows it.
        await RefreshAsync();
    }
}
