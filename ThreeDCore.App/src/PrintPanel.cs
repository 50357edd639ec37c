/*
 * Builds the print settings panel for a shared Session: printer and print profile, filament slots
 * with colour, profile and price, slicing options, slicing, sending to the printer and a price
 * estimate. Every control writes through Session.Edit. Build recreates the whole panel from the
 * scene whenever RefreshCheck finds a changed settings signature. Slice saves the session, runs
 * the slicer asynchronously, and keeps the G-code path and log. It then computes the price from
 * per-filament grams and print time, and archives the print; preview, send and log then work on
 * that last result. The _busy flag blocks a second slice and postpones rebuilds while one runs.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ClipCore.Services;
using Microsoft.Win32;
using PhotoCore.Editor;
using ThreeDCore.Core;
using static ThreeDCore.Core.Prusa;
using static PhotoCore.Editor.Ui;

namespace ThreeDCore.App;

/// <summary>Tlač: výber tlačiarne + filamentu (MMU), rezanie cez PrusaSlicer, cena.
/// Biznis: objekty majú priradený filament (1-5) a každá tlač má odhadnutú cenu
/// podľa hmotnosti a času.</summary>
public sealed class PrintPanel : StackPanel
{
    private readonly Window _owner;
    private readonly Session _s;
    private readonly Action _changed;
    /// <summary>
    /// Profile bundle, loaded once in the constructor. It stays null when no bundle path is found
    /// or loading throws. Build then shows a hint instead of the printer and print profile rows,
    /// and the filament profile lists stay empty.
    /// </summary>
    private Bundle? _bundle;
    /// <summary>
    /// Output path of the last slice, set whether or not it succeeded; preview and send check that
    /// the file still exists before using it.
    /// </summary>
    private string? _lastGcode;
    /// <summary>
    /// Log text of the last slice, shown by the Log button; null until the first slice.
    /// </summary>
    private string? _lastLog;
    /// <summary>
    /// _check, _result, _progress and _price are created once and re-added on every Build, so the
    /// slice result, price and upload messages written to them survive a rebuild of the panel.
    /// </summary>
    private readonly TextBlock _check = new() { Style = Ui.Style("Dim"), TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 4, 0, 4) };
    private readonly TextBlock _result = new() { TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 6, 0, 4), FontSize = 12 };
    private readonly TextBlock _progress = new() { Style = Ui.Style("Dim"), TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 11 };
    private readonly TextBlock _price = new() { Style = Ui.Style("Dim"), TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 12, Margin = new System.Windows.Thickness(0, 2, 0, 2), Text = "Cena sa spocita po rezani." };
    /// <summary>
    /// True while Slice runs. Slice returns at once when it is set, and RefreshCheck does not
    /// rebuild, so the controls are not replaced under a running slice.
    /// </summary>
    private bool _busy;

    /// <summary>Najst previsy a navrhnut podpory (hlavne okno).</summary>
    public Action? AutoSupportsRequested { get; set; }
    /// <summary>Nahlad modelu do archivu tlaci (hlavne okno ho fotografuje z 3D sceny).</summary>
    public Func<string>? ThumbnailProvider { get; set; }
    /// <summary>
    /// Signature of the settings that the last Build reflected; an empty value makes the next
    /// RefreshCheck rebuild.
    /// </summary>
    private string _sig = "";

    public PrintPanel(Window owner, Session s, Action changed)
    {
        _owner = owner;
        _s = s;
        _changed = changed;
        Margin = new System.Windows.Thickness(12, 0, 12, 16);
        // A failure to find or load the profiles is only logged, so the panel still opens with the
        // export-only hint.
        try { var p = Prusa.FindBundle(); if (p != null) _bundle = Bundle.Load(p); }
        catch (Exception ex) { Log.Error("print", "bundle", ex.ToString()); }
        Build();
        // Sets the first signature; since _sig starts empty, this call also runs Build once more.
        RefreshCheck();
    }

    private void Build()
    {
        // Clearing first detaches the reused text blocks so they can be added again below; every
        // row and handler is recreated from the current scene.
        Children.Clear();
        Children.Add(Ui.Header("Tlac - Prusa CORE One MMU3"));

        // scene and pr are read once per Build; the handlers change the scene through Edit, and
        // the values shown here update only on the next Build.
        var scene = _s.Scene;
        var pr = scene.Printer;

        if (_bundle == null)
        {
            Children.Add(Ui.Dim("PrusaSlicer sa nenasiel (profily PrusaResearch.ini). Nainstaluj ho (winget install Prusa3D.PrusaSlicer) alebo rozbal ZIP do C:\\Dev\\PrusaSlicer a cestu nastav v hube -> Nastavenia. Bez neho funguje export 3MF/STL."));
        }
        else
        {
            // tlačiareň (FFF, nie SLA)
            var printers = Prusa.PrinterNames(_bundle).Where(n => n.Contains("CORE One") || n.Contains("MK4") || n.Contains("MINI") || n.Contains("XL") || n.Contains("MK3"))
                .Select(n => (n, n)).ToList();
            // Only printer names containing one of the listed model strings are offered, each name
            // serving as both value and label.
            Children.Add(Ui.ComboRow("Tlaciaren", printers, pr.Profile, v =>
            {
                _s.Edit("Tlaciaren", x =>
                {
                    x.Printer.Profile = v;
                    // podložka a max výška podľa profilu tlačiarne
                    var r = _bundle.Resolve("printer", v);
                    // bed_shape is read as comma-separated "XxY" points and the bed size is the
                    // largest X and largest Y, e.g. "0x0,250x0,250x220,0x220" gives BedX 250 and
                    // BedY 220. Fewer than three valid points leave the old size unchanged.
                    if (r.GetValueOrDefault("bed_shape") is { } shape)
                    {
                        var pts = shape.Split(',').Select(p => p.Split('x')).Where(p => p.Length == 2).ToList();
                        if (pts.Count >= 3)
                        {
                            x.Printer.BedX = pts.Max(p => double.Parse(p[0], CultureInfo.InvariantCulture));
                            x.Printer.BedY = pts.Max(p => double.Parse(p[1], CultureInfo.InvariantCulture));
                        }
                    }
                    // MaxZ is kept when max_print_height is missing or not a number.
                    if (double.TryParse(r.GetValueOrDefault("max_print_height"), NumberStyles.Float, CultureInfo.InvariantCulture, out var mz)) x.Printer.MaxZ = mz;
                    // počet filamentov podľa počtu dýz
                    var dyz = (r.GetValueOrDefault("nozzle_diameter") ?? "0.4").Split(',').Length;
                    while (x.Printer.Filaments.Count > Math.Max(1, dyz)) x.Printer.Filaments.RemoveAt(x.Printer.Filaments.Count - 1);
                    // The loop above caps the slot count at the number of comma-separated
                    // nozzle_diameter values: five values keep at most five slots, and a missing
                    // value counts as one. Slots are only removed, never added. Print and filament
                    // profiles are cleared because their lists are filtered by printer, so Build
                    // falls back to the printer's defaults.
                    x.Print.Profile = null;
                    foreach (var fl in x.Printer.Filaments) fl.Profile = null;
                });
            }));
            // profil tlače kompatibilný s vybranou tlačiarňou
            var prints = Prusa.CompatibleNames(_bundle, "print", pr.Profile)
                .Select(n => (n, n.Replace(" @COREONE", "").Replace(" @", " "))).ToList();
            // Used only when the scene has no print profile of its own, e.g. right after a printer
            // change cleared it.
            var def = _bundle.Resolve("printer", pr.Profile).GetValueOrDefault("default_print_profile");
            // Labels drop the suffix named in the Replace call and turn any other " @" into a
            // space, e.g. "Name @X" is shown as "Name X".
            Children.Add(Ui.ComboRow("Profil tlace", prints, scene.Print.Profile ?? def, v =>
                _s.Edit("Profil tlace", x => x.Print.Profile = v)));
        }
        Children.Add(Ui.Dim($"Podlozka {pr.BedX} x {pr.BedY} mm, max. vyska {pr.MaxZ} mm."));

        // filamenty (MMU)
        Children.Add(Ui.Header("Filamenty (MMU)"));
        // Without a bundle the list is empty, so each slot shows its stored type text instead of a
        // profile box.
        var filaments = _bundle != null
            ? Prusa.CompatibleNames(_bundle, "filament", pr.Profile)
            : new List<string>();
        // Trim strips surrounding double quotes from the default filament name so it can match an
        // item id.
        var defF = _bundle?.Resolve("printer", pr.Profile).GetValueOrDefault("default_filament_profile")?.Trim('"');
        var filItems = filaments.Select(n => (n, n.Replace(" @COREONE", "").Replace(" @", " "))).ToList();
        for (int i = 0; i < pr.Filaments.Count; i++)
        {
            // k copies the loop index so each handler edits its own slot instead of the final
            // value of i.
            int k = i;
            var fl = pr.Filaments[i];
            var row = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 2, 0, 2) };
            row.Children.Add(new TextBlock { Text = (k + 1).ToString(), Style = Ui.Style("Dim"), Width = 16, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            // A null colour from the picker is stored as white.
            var colorBtn = Ui.ColorButton(fl.Color, v => _s.Edit("Farba filamentu", x => x.Printer.Filaments[k].Color = v ?? "#FFFFFF"));
            colorBtn.Width = 92;
            System.Windows.Controls.DockPanel.SetDock(colorBtn, System.Windows.Controls.Dock.Left);
            row.Children.Add(colorBtn);
            // koľko objektov tlačí tento filament
            int objectCount = scene.Nodes.Count(n => n.Extruder == k + 1 && n.MeshId != null);
            // Counts nodes that have a mesh and whose extruder number equals this 1-based slot; a
            // count of zero leaves the label empty.
            var usage = new TextBlock
            {
                Text = objectCount > 0 ? objectCount + " obj." : "",
                Style = Ui.Style("Dim"), FontSize = 10, Width = 40, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextAlignment = System.Windows.TextAlignment.Center
            };
            System.Windows.Controls.DockPanel.SetDock(usage, System.Windows.Controls.Dock.Right);
            row.Children.Add(usage);
            if (filItems.Count > 0)
            {
                var cb = new System.Windows.Controls.ComboBox { Margin = new System.Windows.Thickness(6, 0, 4, 0), FontSize = 11 };
                foreach (var it in filItems) cb.Items.Add(it.Item2);
                // A slot without its own profile shows the printer default. When neither is in the
                // list, FindIndex returns -1 and Max selects the first item, without writing that
                // choice to the scene.
                var cur = fl.Profile ?? defF;
                cb.SelectedIndex = Math.Max(0, filItems.FindIndex(x => x.Item1 == cur));
                // SelectedIndex is assigned before the handler is attached, so the initial
                // selection records no edit. The building flag also makes the handler ignore
                // changes until it is cleared.
                bool building = true;
                cb.SelectionChanged += (_, _) =>
                {
                    if (building || cb.SelectedIndex < 0) return;
                    var id = filItems[cb.SelectedIndex].Item1;
                    // Choosing a profile also sets the slot's material type, derived from the
                    // profile name by TypeOf.
                    _s.Edit("Profil filamentu", x => { x.Printer.Filaments[k].Profile = id; x.Printer.Filaments[k].Type = TypeOf(id); });
                };
                building = false;
                row.Children.Add(cb);
            }
            else
            {
                row.Children.Add(new TextBlock { Text = fl.Type, Style = Ui.Style("Dim"), Margin = new System.Windows.Thickness(6, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            }
            Children.Add(row);
        }
        Children.Add(Ui.Dim("Cislo filamentu vyberas pri objekte (1-5). Farby su len pre nahlad; profil urcuje teploty a rychlosti v PrusaSliceri."));

        // nastavenia tlače
        Children.Add(Ui.Header("Nastavenia"));
        var p = scene.Print;
        // The current height is turned into invariant text with up to two decimals to select an
        // item, e.g. 0.2 becomes "0.2"; the chosen value is parsed back the same way.
        Children.Add(Ui.ComboRow("Vrstva", new[] { ("0.1", "0,10 mm (jemna)"), ("0.15", "0,15 mm"), ("0.2", "0,20 mm (bezna)"), ("0.25", "0,25 mm"), ("0.3", "0,30 mm (hruba)") },
            p.LayerHeight.ToString("0.##", CultureInfo.InvariantCulture), v => _s.Edit("Vrstva", x => x.Print.LayerHeight = double.Parse(v, CultureInfo.InvariantCulture))));
        Children.Add(Ui.SliderRow("Vypln", 0, 100, p.InfillPercent, (v, drag) => _s.Edit("Vypln", x => x.Print.InfillPercent = (int)Math.Round(v), mergeKey: "infill"),
            v => Math.Round(v) + " %", 1));
        Children.Add(Ui.ComboRow("Vzor vyplne", new[] { ("gyroid", "Gyroid"), ("grid", "Mriezka"), ("cubic", "Kubicka"), ("honeycomb", "Vcelie platy"), ("rectilinear", "Priamociara"), ("triangles", "Trojuholniky"), ("lightning", "Blesk (uspora)") }, p.InfillPattern ?? "gyroid",
            v => _s.Edit("Vzor", x => x.Print.InfillPattern = v)));
        Children.Add(Ui.ComboRow("Perimetre", new[] { ("1", "1"), ("2", "2 (bezne)"), ("3", "3 (pevnejsie)"), ("4", "4"), ("6", "6") }, p.Perimeters.ToString(),
            v => _s.Edit("Perimetre", x => x.Print.Perimeters = int.Parse(v))));
        // podpory: "oznaceny/none" = podpory postavi slicer len pod zelenymi (vynutenými) plochami,
        // "auto" = slicer sám nájde všetky previsy
        bool enforcers = Supports.HasEnforcers(scene);
        // Print.Supports false maps to "none". When faces are marked, that still means supports
        // under those faces, so the first label changes with HasEnforcers.
        Children.Add(Ui.ComboRow("Podpory", new[] { ("none", enforcers ? "Len oznacene plochy" : "Ziadne"), ("auto", "Vsade (PrusaSlicer)") }, p.Supports ? "auto" : "none",
            v => _s.Edit("Podpory", x => x.Print.Supports = v == "auto")));
        // The empty choice stores null, leaving the support style to the print profile.
        Children.Add(Ui.ComboRow("Styl podpor", new[] { ("", "Podla profilu"), ("grid", "Mriezka"), ("snug", "Tesne"), ("organic", "Organicke (stromove)") }, p.SupportStyle ?? "",
            v => _s.Edit("Styl podpor", x => x.Print.SupportStyle = v.Length == 0 ? null : v)));
        var supportRow = new System.Windows.Controls.WrapPanel();
        // The overhang search runs in the handler supplied from outside; nothing happens when none
        // is set.
        supportRow.Children.Add(Ui.Btn("Najst previsy...", () => AutoSupportsRequested?.Invoke(), action: true,
            tip: "Automaticke podpory: oznaci plochy, ktore sa bez podpory nevytlacia"));
        Children.Add(supportRow);
        Children.Add(Ui.Dim(enforcers
            ? (p.Supports ? "Oznacene plochy su navyse k podporam vsade." : "Podpory sa postavia len pod oznacenymi (zelenymi) plochami.")
            : "Bez oznacenych ploch: Ziadne = bez podpor, Vsade = PrusaSlicer ich najde sam."));
        Children.Add(Ui.CheckRow("Brim (limec 5 mm)", p.Brim, v => _s.Edit("Brim", x => x.Print.Brim = v)));

        // kontrola + rezanie
        Children.Add(Ui.Header("Kontrola a rezanie"));
        Children.Add(_check);
        // Same check as in RefreshCheck, repeated so that a freshly built panel shows current
        // text.
        var (ok, msg) = Editing.CheckPrintable(_s.Scene);
        _check.Text = (ok ? "✓ " : "⚠ ") + msg;
        _check.Foreground = ok ? Ui.Brush("Text") : Ui.Brush("Danger");
        var buttons = new System.Windows.Controls.WrapPanel();
        var slice = Ui.Btn("Rezat (G-code)...", () => Slice(), action: true, tip: "PrusaSlicer CLI: 3MF + profily -> G-code do Dokumenty\\3DCore");
        // Slicing needs both the profile bundle and the command-line slicer; the open button below
        // needs only the GUI executable.
        slice.IsEnabled = _bundle != null && Prusa.FindConsole() != null;
        buttons.Children.Add(slice);
        var open = Ui.Btn("Otvorit v PrusaSliceri", () =>
        {
            // Export failures are shown in the progress line instead of being thrown.
            try { var path = Export.OpenInPrusaSlicer(_s); _progress.Text = "Otvorene: " + path; }
            catch (Exception ex) { _progress.Text = ex.Message; }
        }, tip: "3MF s filamentami per objekt v GUI PrusaSliceru (doladenie, odoslanie do tlaciarne)");
        open.IsEnabled = Prusa.FindGui() != null;
        buttons.Children.Add(open);
        buttons.Children.Add(Ui.Btn("Log", () => Dialogs.Text(_owner, "PrusaSlicer", _lastLog ?? "(este sa nerezalo)")));
        buttons.Children.Add(Ui.Btn("Archiv tlaci...", () => new HistoryWindow(_owner).ShowDialog(), tip: "Vsetky narezane tlace so statistikou, cenou a stavom"));
        Children.Add(buttons);
        Children.Add(_result);
        Children.Add(_progress);

        // po rezaní: náhľad vrstiev + poslanie do tlačiarne (PrusaLink)
        var after = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 6, 0, 0) };
        var preview = Ui.Btn("Nahlad vrstiev...", ShowGcode, tip: "Narezany G-code po vrstvach (farba = filament)");
        // These buttons need _lastGcode to exist on disk, so they become enabled only through the
        // rebuild that follows a slice.
        preview.IsEnabled = _lastGcode != null && File.Exists(_lastGcode);
        after.Children.Add(preview);
        var send = Ui.Btn("Poslat do tlaciarne", () => Send(false), tip: "PrusaLink: nahra G-code do tlaciarne (adresa a kluc v Nastaveniach)");
        // Sending needs a printer host here; the API key is checked inside Send.
        send.IsEnabled = _lastGcode != null && File.Exists(_lastGcode) && !string.IsNullOrWhiteSpace(App.Settings.PrinterHost);
        after.Children.Add(send);
        var sendPrint = Ui.Btn("Poslat a tlacit", () => Send(true), tip: "Nahra a hned spusti tlac");
        sendPrint.IsEnabled = send.IsEnabled;
        after.Children.Add(sendPrint);
        var monitor = Ui.Btn("Sledovat tlac", () => MonitorWindow.Open(_owner), tip: "Stav, priebeh, zostavajuci cas, teploty, pauza a zastavenie (PrusaLink)");
        monitor.IsEnabled = !string.IsNullOrWhiteSpace(App.Settings.PrinterHost);
        after.Children.Add(monitor);
        Children.Add(after);
        if (string.IsNullOrWhiteSpace(App.Settings.PrinterHost))
            Children.Add(Ui.Dim("Odosielanie do tlaciarne: v hube -> Nastavenia zadaj adresu tlaciarne a API kluc (tlaciaren: Nastavenia -> Siet -> PrusaLink)."));

        // cena
        Children.Add(Ui.Header("Cena"));
        Children.Add(_price);
        var prices = new System.Windows.Controls.WrapPanel();
        for (int j = 0; j < pr.Filaments.Count; j++)
        {
            int k = j;
            // Each button shows one slot's price per kg and edits it through a prompt; k keeps the
            // slot index for the closure.
            prices.Children.Add(Ui.Btn($"{k + 1}: {pr.Filaments[k].PricePerKg:0.#} EUR/kg", () =>
            {
                var input = Dialogs.Prompt(_owner, $"Cena filamentu {k + 1} (EUR za kg)", pr.Filaments[k].PricePerKg.ToString("0.##", CultureInfo.InvariantCulture));
                // A comma is accepted as the decimal separator, e.g. "24,90" is parsed as 24.9.
                // Cancel, non-numbers and negatives leave the price unchanged.
                if (input != null && double.TryParse(input.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d >= 0)
                    _s.Edit("Cena filamentu", x => x.Printer.Filaments[k].PricePerKg = d);
            }));
        }
        prices.Children.Add(Ui.Btn($"Prevadzka: {pr.CostPerHour:0.##} EUR/h", () =>
        {
            var input = Dialogs.Prompt(_owner, "Cena prevadzky tlaciarne (EUR za hodinu)", pr.CostPerHour.ToString("0.##", CultureInfo.InvariantCulture));
            if (input != null && double.TryParse(input.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d >= 0)
                _s.Edit("Cena prevadzky", x => x.Printer.CostPerHour = d);
        }));
        Children.Add(prices);
    }

    private static string TypeOf(string profile)
    {
        foreach (var t in new[] { "PETG", "PLA", "ASA", "ABS", "TPU", "PC", "PA", "PVA", "BVOH", "PP", "HIPS", "PVB", "FLEX" })
            if (profile.Contains(t, StringComparison.OrdinalIgnoreCase)) return t;
        return "PLA";
    }

    /// <summary>Prebuduje panel len keď sa zmenilo niečo pod ním (tlačiareň / profily /
    /// počty ... ) - nie pri každej zmene scény.</summary>
    public void RefreshCheck()
    {
        // The check text is refreshed on every call, even when the panel is not rebuilt.
        var (ok, msg) = Editing.CheckPrintable(_s.Scene);
        _check.Text = (ok ? "✓ " : "⚠ ") + msg;
        _check.Foreground = ok ? Ui.Brush("Text") : Ui.Brush("Danger");
        var scene = _s.Scene;
        // The signature covers the printer profile, each node's extruder, filament colours,
        // profiles and prices, the serialized print settings, whether enforcers exist and the
        // hourly cost. A scene edit that changes none of these only refreshes the check text.
        var sig = scene.Printer.Profile + "|"
            + string.Join(",", scene.Nodes.Select(n => n.Extruder)) + "|"
            + string.Join(",", scene.Printer.Filaments.Select(f => f.Color + f.Profile + f.PricePerKg))
            + "|" + SceneStore.JsonOptions.GetHashCode() + System.Text.Json.JsonSerializer.Serialize(scene.Print, SceneStore.JsonOptions)
            + "|" + Supports.HasEnforcers(scene) + "|" + scene.Printer.CostPerHour;
        // No rebuild happens while a slice runs. Slice clears _sig after success and calls this
        // once _busy is false again.
        if (sig != _sig && !_busy) { _sig = sig; Build(); }
    }

    private async Task Slice()
    {
        // A second click during a slice does nothing.
        if (_busy) return;
        // kontrola pred rezaním: pri probléme sa spýta, či rezať aj tak
        var (ok, msg) = Editing.CheckPrintable(_s.Scene);
        // A failed check only asks; answering Yes slices anyway.
        if (!ok && MessageBox.Show(_owner, "Kontrola: " + msg + "\n\nRezat aj tak?", "3DCore",
            MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        Directory.CreateDirectory(SceneStore.ExportsDir);
        // The file name comes from the scene name through Sanitize, in the exports folder created
        // just above.
        var dlg = new SaveFileDialog { Filter = "G-code|*.gcode", FileName = Export.Sanitize(_s.Scene.Name) + ".gcode", InitialDirectory = SceneStore.ExportsDir };
        if (dlg.ShowDialog(_owner) != true) return;

        // _busy is set only after the dialog, so cancelling leaves the panel usable.
        _busy = true;
        _result.Text = "";
        _progress.Text = "Rezem...";
        try
        {
            _s.Save();
            // The Progress instance is created on the UI thread, so its callback runs there and
            // may set the text. Only lines containing "=>" are shown.
            var progress = new Progress<string>(line =>
            {
                if (line.Contains("=>")) _progress.Text = line.Trim();
            });
            var result = await Export.SliceAsync(_s, dlg.FileName, progress);
            _lastLog = result.Log;
            _lastGcode = result.GcodePath;
            if (result.Ok)
            {
                _result.Text = $"Hotovo: {Path.GetFileName(result.GcodePath)}\nCas tlace {Fmt(result.Time)}, filament {result.FilamentG:0.#} g ({(result.FilamentMm ?? 0) / 1000:0.##} m)";
                _progress.Text = result.GcodePath;
                // Per-filament grams come from reading the G-code file rather than from
                // result.FilamentG; they feed both the price split and the archive entry.
                var (_, grams) = Gcode.Stats(result.GcodePath!);
                // Price returns the total, the material part and the running-cost part, all shown
                // in the price line.
                var (total, fc, pc) = Gcode.Price(_s.Scene.Printer, grams!, result.Time);
                _price.Text = $"Cena ~ {total:0.00} EUR (material {fc:0.00} + prevadzka {pc:0.00}); filament per cievku: " + string.Join(", ", grams!.Select((g, i) => $"{i + 1}: {g:0.#} g"));
                try
                {
                    string? thumb = null;
                    // A failing thumbnail is ignored, and the print is archived without one.
                    // Archive errors are logged and do not change the shown result.
                    try { thumb = ThumbnailProvider?.Invoke(); } catch { }
                    PrintHistory.Add(_s.Scene, result.GcodePath, result.Time, grams!, total, Export.LastPrintProfile, thumb);
                }
                catch (Exception ex) { Log.Error("print", "archiv", ex.ToString()); }
                // Clearing the signature forces the rebuild after the finally, once _busy is false,
                // so the preview and send buttons pick up the newly set _lastGcode and become enabled.
                _sig = "";
            }
            else
            {
                _result.Text = "Rezanie zlyhalo: " + result.Error;
                // On failure only the last four non-blank log lines are shown; the whole log stays
                // available behind the Log button.
                _progress.Text = LastLines(result.Log);
            }
        }
        catch (Exception ex)
        {
            _result.Text = "Chyba: " + ex.Message;
            Log.Error("print", "slice", ex.ToString());
        }
        finally { _busy = false; }
        // Runs after the finally block, so _busy is false and a cleared signature leads to a
        // rebuild.
        RefreshCheck();
    }

    private void ShowGcode()
    {
        // Nothing happens if no slice has run or its file has been removed.
        if (_lastGcode == null || !File.Exists(_lastGcode)) return;
        try
        {
            var layers = Gcode.Read(_lastGcode);
            // Zero parsed layers is reported as a hint instead of opening an empty viewer.
            if (layers.Count == 0) { _progress.Text = "V G-code nie su ziadne vrstvy (binarny .bgcode?)."; return; }
            new GcodeWindow(_owner, _s.Scene, _lastGcode, layers).ShowDialog();
        }
        catch (Exception ex)
        {
            _progress.Text = "Nahlad zlyhal: " + ex.Message;
            Log.Error("print", "gcode nahlad", ex.ToString());
        }
    }

    private async Task Send(bool printAfter)
    {
        if (_lastGcode == null || !File.Exists(_lastGcode)) return;
        var host = App.Settings.PrinterHost;
        var key = App.Settings.PrinterApiKey;
        // Both host and API key are required; only the host is checked when the send buttons are
        // enabled.
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(key))
        {
            _progress.Text = "Chyba adresa tlaciarne alebo API kluc (hub -> Nastavenia).";
            return;
        }
        // Upload and print asks for confirmation first; a plain upload does not.
        if (printAfter && MessageBox.Show(_owner, "Nahrat G-code a hned spustit tlac?", "3DCore", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        _progress.Text = "Nahravam do tlaciarne...";
        // Upload progress texts update the progress line; the final message then replaces them.
        var (ok, msg) = await PrusaLink.UploadAsync(host, key, _lastGcode, printAfter, App.Settings.PrinterStorage, new Progress<string>(t => _progress.Text = t));
        _progress.Text = msg;
        if (ok)
        {
            // ak je to tlač z archívu, zapíš stav (odoslaná / tlačí sa)
            var rec = PrintHistory.FindByOriginal(_lastGcode);
            // If the uploaded file belongs to an archived print, its status becomes "printing" or
            // "sent".
            if (rec != null) PrintHistory.SetStatus(rec.Id, printAfter ? "printing" : "sent", null);
        }
        // After starting a print, the monitor window opens.
        if (ok && printAfter) MonitorWindow.Open(_owner); // živý stav + zastavenie/pauza
        if (!ok) Log.Error("print", "prusalink", msg);
    }

    /// <summary>Stav tlačiarne cez PrusaLink.</summary>
    private async Task PrinterStatus()
    {
        var host = App.Settings.PrinterHost;
        var key = App.Settings.PrinterApiKey;
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(key))
        {
            _progress.Text = "Chyba adresa tlaciarne alebo API kluc (hub -> Nastavenia).";
            return;
        }
        _progress.Text = "Zistujem stav...";
        // The third returned value is not displayed; ok only selects which prefix precedes the
        // state text.
        var (ok, state, info) = await PrusaLink.StatusAsync(host, key);
        _progress.Text = (ok ? "Tlaciaren: " : "Tlaciaren nedostupna: ") + state;
    }

    /// <summary>
    /// Times of an hour or more show whole hours and minutes, e.g. 2 h 5 min 30 s gives "2 h 5
    /// min". Shorter times show minutes and seconds, e.g. "45 min 10 s". Null gives "?".
    /// </summary>
    private static string Fmt(TimeSpan? t) =>
        t.HasValue ? (t.Value.TotalHours >= 1 ? $"{(int)t.Value.TotalHours} h {t.Value.Minutes} min" : $"{t.Value.Minutes} min {t.Value.Seconds} s") : "?";

    private static string LastLines(string log)
    {
        var lines = log.Split('\n').Where(x => x.Trim().Length > 0).ToList();
        return string.Join("\n", lines.Skip(Math.Max(0, lines.Count - 4)));
    }
}
