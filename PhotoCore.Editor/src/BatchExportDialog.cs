/*
 * Builds a batch export dialog entirely in code and runs the export from it. Sources are either
 * checked documents or image files from one folder, and each is rendered at every checked size and
 * saved as PNG, JPG or WebP. The constructor fills the controls and wires visibility toggles.
 * Current turns the control state into a BatchAction, Load does the reverse, and SaveAction stores
 * the snapshot under a name. Run takes one snapshot, builds a list of lazy loaders, then applies
 * the edits and renders all sizes per source. Combo box indices map by position onto parallel
 * arrays, so item order and array order must match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClipCore.Core;
using ClipCore.Media;
using Microsoft.Win32;
using PhotoCore.Core;
using Editing = PhotoCore.Core.Editing;
using SkiaSharp;
using Document = PhotoCore.Core.Document;

namespace PhotoCore.Editor;

/// <summary>Davkovy export: sada velkosti na rozne formaty (PNG/JPG/WebP), s volitelnym vodoznakom.</summary>
public sealed partial class BatchExportDialog : Window
{
    /// <summary>
    /// Each listed document paired with its checkbox; Run reads the checked state only when it
    /// starts.
    /// </summary>
    readonly List<(Document Doc, CheckBox Check)> _docs = new();
    /// <summary>
    /// Size presets: Percent is used when Width is null, otherwise Percent is 0 and the fixed width
    /// wins. Name is also the key that saved actions use to refer to a size.
    /// </summary>
    readonly List<(string Name, int Percent, int? Width, CheckBox Check)> _sizes = new();
    readonly TextBlock _status;
    readonly TextBox _folder, _pattern, _srcFolder;
    readonly ComboBox _format, _source, _filter, _lut, _watermark, _position, _actions;
    readonly TextBox _wmText, _wmFile;
    readonly Slider _quality, _wmSize, _wmOpacity;
    readonly CheckBox _transparent, _autoLevels;
    readonly ComboBox _aiUpscale;
    readonly CheckBox _removeBg;
    readonly ComboBox _square;
    readonly CheckBox _shadow;
    /// <summary>
    /// Parallel to the _square items: index 0 (value 0) keeps the rendered size, and the other
    /// indices give the square edge in pixels.
    /// </summary>
    static readonly int[] SquareSizes = { 0, 800, 1000, 1200, 1500, 2000 };
    readonly DockPanel _srcFolderRow;
    readonly ScrollViewer _docScroll;
    readonly WrapPanel _selBtns;
    readonly WrapPanel _sizesPanel;
    readonly DockPanel _wmTextRow, _wmFileRow, _wmPosRow, _wmSizeRow, _wmOpRow;
    /// <summary>
    /// True while Run is working; it blocks a second Run and stops Escape from closing the window
    /// mid-export.
    /// </summary>
    bool _running;

    /// <summary>
    /// When preselectId is given, only the document with that id starts checked; otherwise every
    /// document starts checked when there are at most five.
    /// </summary>
    public BatchExportDialog(Window? owner, string? preselectId = null)
    {
        Title = "Davkovy export a akcie";
        Width = 660; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Owner is set only for a loaded window, since CenterOwner needs a shown owner to position
        // against.
        if (owner is { IsLoaded: true }) Owner = owner;
        Background = Ui.Brush("Surface");
        // Escape is ignored during an export so the dialog stays open until Run resets _running.
        KeyDown += (_, e) => { if (e.Key == Key.Escape && !_running) Close(); };

        // The exports folder is created up front because it is the default output path shown in
        // _folder.
        Directory.CreateDirectory(DocStore.ExportsDir);
        _folder = new TextBox { Text = DocStore.ExportsDir };
        _pattern = new TextBox { Text = "{nazov}-{sirka}x{vyska}" };
        _srcFolder = new TextBox();
        _format = new ComboBox();
        _format.Items.Add("PNG"); _format.Items.Add("JPG"); _format.Items.Add("WebP");
        _format.SelectedIndex = 0;
        _source = new ComboBox();
        _source.Items.Add("Dokumenty v PhotoCore");
        _source.Items.Add("Priecinok s obrazkami");
        _source.SelectedIndex = 0;
        _filter = new ComboBox(); _lut = new ComboBox();
        _watermark = new ComboBox();
        _watermark.Items.Add("Bez vodoznaku"); _watermark.Items.Add("Text"); _watermark.Items.Add("Obrazok");
        _watermark.SelectedIndex = 0;
        _position = new ComboBox();
        string[] positions = { "Vlavo hore", "Hore v strede", "Vpravo hore", "Vlavo", "V strede", "Vpravo", "Vlavo dole", "Dole v strede", "Vpravo dole" };
        foreach (var p in positions) _position.Items.Add(p);
        // Index 8 is the last label, bottom right; it matches "br" in Positions.
        _position.SelectedIndex = 8;
        _actions = new ComboBox();
        _wmText = new TextBox { Text = "PhotoCore" };
        _wmFile = new TextBox();
        _quality = new Slider { Minimum = 50, Maximum = 100, Value = 92, TickFrequency = 5, IsSnapToTickEnabled = true, Width = 180, HorizontalAlignment = HorizontalAlignment.Left };
        _wmSize = new Slider { Minimum = 3, Maximum = 60, Value = 18, Width = 180, HorizontalAlignment = HorizontalAlignment.Left };
        _wmOpacity = new Slider { Minimum = 0.05, Maximum = 1, Value = 0.6, Width = 180, HorizontalAlignment = HorizontalAlignment.Left };
        _transparent = new CheckBox { Content = "Bez pozadia (PNG / WebP)" };
        _autoLevels = new CheckBox { Content = "Auto urovne" };
        _aiUpscale = new ComboBox { Width = 200 };
        _removeBg = new CheckBox { Content = "Odstranit pozadie a orezat na produkt (obrazky zo suboru, U2-Net)" };
        _square = new ComboBox { Width = 200 };
        foreach (int s in SquareSizes) _square.Items.Add(s == 0 ? "Nechat rozmer" : $"Stvorec {s} px (biele pozadie)");
        // Selects "keep size" when nothing has been selected yet.
        if (_square.SelectedIndex < 0) _square.SelectedIndex = 0;
        _shadow = new CheckBox { Content = "Jemny tien pod produktom" };
        Filters.ToList().ForEach(f => _filter.Items.Add(f.Name));
        // The "no filter" entry is inserted at index 0 after the catalog names, so combo index i
        // refers to Filters[i - 1].
        _filter.Items.Insert(0, "Bez filtra"); _filter.SelectedIndex = 0;
        _lut.Items.Add("Bez looku");
        // Same layout as the filter combo: index 0 means no LUT, and index i refers to
        // Catalog.Luts[i - 1].
        Catalog.Luts.ToList().ForEach(l => _lut.Items.Add(l.Name));
        _lut.SelectedIndex = 0;
        _status = new TextBlock { Style = Ui.Style("Dim"), TextWrapping = TextWrapping.Wrap };
        _status.Margin = new Thickness(0, 8, 0, 0);

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(Ui.Header("Zdroj"));
        panel.Children.Add(DialogUi.Field("Odkial", _source));
        var srcRow = new DockPanel();
        var srcBrowse = Ui.Btn("Priecinok...", () => { var d = new OpenFolderDialog { Title = "Priecinok s obrazkami" }; if (d.ShowDialog(this) == true) _srcFolder.Text = d.FolderName; });
        DockPanel.SetDock(srcBrowse, Dock.Right);
        srcRow.Children.Add(srcBrowse); srcRow.Children.Add(_srcFolder);
        _srcFolderRow = DialogUi.Field("Obrazky z", srcRow);
        _srcFolderRow.Visibility = Visibility.Collapsed;
        panel.Children.Add(_srcFolderRow);
        var docList = new StackPanel();
        var docs = DocStore.ListAll();
        foreach (var d in docs)
        {
            var cb = new CheckBox
            {
                Content = $"{d.Name}  ({d.Width} x {d.Height}, {d.Layers.Count} vrstiev)",
                IsChecked = preselectId != null ? d.Id == preselectId : docs.Count <= 5, Margin = new Thickness(0, 2, 0, 2),
            };
            _docs.Add((d, cb)); docList.Children.Add(cb);
        }
        // The placeholder text is added only to the visual list, so _docs stays empty and Run
        // reports that there is no input.
        if (_docs.Count == 0) docList.Children.Add(Ui.Dim("Ziadne dokumenty."));
        _docScroll = new ScrollViewer { Content = docList, MaxHeight = 130, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(_docScroll);
        // zdroj = priecinok -> schovaj riadky dokumentov
        _selBtns = new WrapPanel();
        _selBtns.Children.Add(Ui.Btn("Vsetky", () => { foreach (var (_, c) in _docs) c.IsChecked = true; }));
        _selBtns.Children.Add(Ui.Btn("Ziadny", () => { foreach (var (_, c) in _docs) c.IsChecked = false; }));
        panel.Children.Add(_selBtns);
        // Index 1 means "folder": the folder row is shown and the document list and its select-all
        // buttons are hidden. Index 0 reverses this.
        _source.SelectionChanged += (_, _) =>
        {
            bool folder = _source.SelectedIndex == 1;
            _srcFolderRow.Visibility = folder ? Visibility.Visible : Visibility.Collapsed;
            _docScroll.Visibility = folder ? Visibility.Collapsed : Visibility.Visible;
            _selBtns.Visibility = folder ? Visibility.Collapsed : Visibility.Visible;
        };

        panel.Children.Add(Ui.Header("Velkosti"));
        _sizesPanel = new WrapPanel();
        // Registers a size in _sizes and adds its checkbox, so the list order and the panel order
        // stay the same.
        void addSize(string name, int percent, int? width, bool on = false)
        {
            var cb = new CheckBox { Content = name, IsChecked = on, Margin = new Thickness(0, 2, 14, 2) };
            _sizes.Add((name, percent, width, cb)); _sizesPanel.Children.Add(cb);
        }
        addSize("100 %", 100, null, on: true);
        addSize("50 %", 50, null);
        addSize("25 %", 25, null);
        addSize("sirka 1920", 0, 1920);
        addSize("sirka 1080", 0, 1080);
        addSize("sirka 512", 0, 512);
        addSize("sirka 1600", 0, 1600);
        addSize("sirka 800", 0, 800);
        panel.Children.Add(_sizesPanel);

        panel.Children.Add(Ui.Header("Upravy (na kazdy obrazok)"));
        panel.Children.Add(DialogUi.Field("", _autoLevels));
        string[] aiNames = { "Bez AI zvacsenia", "AI zvacsenie 2x (obrazky zo suboru)", "AI zvacsenie 4x (obrazky zo suboru)" };
        foreach (var n in aiNames) _aiUpscale.Items.Add(n);
        if (_aiUpscale.SelectedIndex < 0) _aiUpscale.SelectedIndex = 0;
        panel.Children.Add(DialogUi.Field("Zvacsenie", _aiUpscale));
        panel.Children.Add(DialogUi.Field("Filter", _filter));
        panel.Children.Add(DialogUi.Field("Look (LUT)", _lut));
        panel.Children.Add(Ui.Header("E-shop (produktove fotky)"));
        panel.Children.Add(DialogUi.Field("", _removeBg));
        panel.Children.Add(DialogUi.Field("Platno", _square));
        panel.Children.Add(DialogUi.Field("", _shadow));
        panel.Children.Add(Ui.Dim("Hotove predvolby (Google Merchant, Heureka, WebP pre web) su v zozname Akcie dole."));

        panel.Children.Add(Ui.Header("Vodoznak"));
        panel.Children.Add(DialogUi.Field("Druh", _watermark));
        _wmTextRow = DialogUi.Field("Text", _wmText);
        var wmFileRow = new DockPanel();
        var wmBrowse = Ui.Btn("Vybrat...", () => { var d = new OpenFileDialog { Filter = "Obrazky|*.png;*.jpg;*.jpeg;*.webp" }; if (d.ShowDialog(this) == true) _wmFile.Text = d.FileName; });
        DockPanel.SetDock(wmBrowse, Dock.Right);
        wmFileRow.Children.Add(wmBrowse); wmFileRow.Children.Add(_wmFile);
        _wmFileRow = DialogUi.Field("Subor", wmFileRow);
        _wmPosRow = DialogUi.Field("Poloha", _position);
        _wmSizeRow = DialogUi.Field("Velkost", _wmSize);
        _wmOpRow = DialogUi.Field("Krytie", _wmOpacity);
        foreach (var row in new[] { _wmTextRow, _wmFileRow, _wmPosRow, _wmSizeRow, _wmOpRow })
        {
            row.Visibility = Visibility.Collapsed;
            panel.Children.Add(row);
        }
        // Position, size and opacity rows apply to both watermark kinds, so they show for any
        // index above 0. The text and file rows each show only for their own kind.
        _watermark.SelectionChanged += (_, _) =>
        {
            bool any = _watermark.SelectedIndex > 0;
            _wmTextRow.Visibility = _watermark.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            _wmFileRow.Visibility = _watermark.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var row in new[] { _wmPosRow, _wmSizeRow, _wmOpRow })
                row.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        };

        panel.Children.Add(Ui.Header("Vystup"));
        panel.Children.Add(DialogUi.Field("Format", _format));
        panel.Children.Add(DialogUi.Field("Kvalita", _quality));
        panel.Children.Add(DialogUi.Field("", _transparent));
        var folderRow = new DockPanel();
        var browse = Ui.Btn("Priecinok...", () => { var d = new OpenFolderDialog { InitialDirectory = _folder.Text, Title = "Kam exportovat" }; if (d.ShowDialog(this) == true) _folder.Text = d.FolderName; });
        DockPanel.SetDock(browse, Dock.Right);
        folderRow.Children.Add(browse); folderRow.Children.Add(_folder);
        panel.Children.Add(DialogUi.Field("Priecinok", folderRow));
        panel.Children.Add(DialogUi.Field("Nazov", _pattern));
        panel.Children.Add(Ui.Dim("Vo vzore sa daju pouzit {nazov}, {sirka}, {vyska}, {mierka}, {datum}."));

        panel.Children.Add(Ui.Header("Akcie (ulozene nastavenia)"));
        _actions.Items.Add("(ziadna)");
        // The combo lists the action names returned by BatchAction.All; the selection handler
        // looks actions up again by that name.
        foreach (var a in BatchAction.All()) _actions.Items.Add(a.Name);
        _actions.SelectedIndex = 0;
        _actions.SelectionChanged += (_, _) =>
        {
            // Index 0 is the "(none)" entry and leaves the current settings untouched.
            if (_actions.SelectedIndex <= 0) return;
            var a = BatchAction.All().FirstOrDefault(x => x.Name == (string?)_actions.SelectedItem);
            if (a != null) Load(a);
        };
        panel.Children.Add(DialogUi.Field("Akcia", _actions));
        var actionRow = new WrapPanel();
        actionRow.Children.Add(Ui.Btn("Ulozit ako akciu...", SaveAction, tip: "Cele nastavenie sa da neskor spustit na inych suboroch"));
        actionRow.Children.Add(Ui.Btn("Priecinok akcii", () =>
        {
            Directory.CreateDirectory(BatchAction.Dir);
            // Shell errors while opening the actions folder are ignored.
            try { Process.Start(new ProcessStartInfo(BatchAction.Dir) { UseShellExecute = true }); } catch { }
        }));
        panel.Children.Add(actionRow);

        panel.Children.Add(_status);
        // Run is started without being awaited; its errors are caught inside and shown in _status.
        panel.Children.Add(DialogUi.Buttons(this, "Spustit", () => _ = Run()));
        Content = new ScrollViewer { Content = panel, MaxHeight = 880, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Rebuilt on every access, excluding the catalog entry with id "none"; the filter combo
    /// indices depend on this order.
    /// </summary>
    static ClipCore.Core.FilterDef[] Filters => Catalog.Filters.Where(f => f.Id != "none").ToArray();
    /// <summary>
    /// Same order as the position labels, from top left to bottom right in rows of three.
    /// </summary>
    static readonly string[] Positions = { "tl", "tc", "tr", "ml", "mc", "mr", "bl", "bc", "br" };

    /// <summary>
    /// Snapshot of every control as a BatchAction. Sizes are stored by display name, an empty name
    /// pattern falls back to the default one, and combo indices become values (AI index 2 becomes
    /// factor 4, square index 3 becomes 1200 px).
    /// </summary>
    BatchAction Current() => new()
    {
        Sizes = _sizes.Where(x => x.Check.IsChecked == true).Select(x => x.Name).ToList(),
        Format = _format.SelectedIndex switch { 1 => "jpg", 2 => "webp", _ => "png" },
        Quality = (int)_quality.Value, Transparent = _transparent.IsChecked == true,
        Pattern = _pattern.Text.Trim().Length > 0 ? _pattern.Text.Trim() : "{nazov}-{sirka}x{vyska}",
        Folder = _folder.Text.Trim(),
        AutoLevels = _autoLevels.IsChecked == true,
        AiUpscale = _aiUpscale.SelectedIndex switch { 1 => 2, 2 => 4, _ => 0 },
        FilterId = _filter.SelectedIndex > 0 ? Filters[_filter.SelectedIndex - 1].Id : null,
        LutId = _lut.SelectedIndex > 0 ? Catalog.Luts[_lut.SelectedIndex - 1].Id : null,
        Watermark = _watermark.SelectedIndex switch { 1 => "text", 2 => "image", _ => "none" },
        WatermarkText = _wmText.Text, WatermarkFile = _wmFile.Text,
        Position = Positions[Math.Max(0, _position.SelectedIndex)],
        SizePercent = _wmSize.Value, Opacity = _wmOpacity.Value,
        RemoveBackground = _removeBg.IsChecked == true,
        SquareSize = SquareSizes[Math.Max(0, _square.SelectedIndex)],
        ProductShadow = _shadow.IsChecked == true,
    };

    /// <summary>
    /// Reverses Current. Unknown format or watermark strings fall back to index 0, slider values
    /// are clamped into the slider range, and a blank folder keeps the current one.
    /// </summary>
    void Load(BatchAction a)
    {
        // Sizes match by name, so a saved name without a matching checkbox is ignored.
        foreach (var (name, _, _, cb) in _sizes) cb.IsChecked = a.Sizes.Contains(name);
        _format.SelectedIndex = a.Format switch { "jpg" => 1, "webp" => 2, _ => 0 };
        _quality.Value = Math.Clamp(a.Quality, _quality.Minimum, _quality.Maximum);
        _transparent.IsChecked = a.Transparent;
        _pattern.Text = a.Pattern;
        if (!string.IsNullOrWhiteSpace(a.Folder)) _folder.Text = a.Folder;
        _autoLevels.IsChecked = a.AutoLevels;
        _aiUpscale.SelectedIndex = a.AiUpscale switch { 2 => 1, 4 => 2, _ => 0 };
        // An unknown FilterId gives FindIndex -1, and +1 selects index 0, "no filter"; the LUT
        // line below works the same way.
        _filter.SelectedIndex = a.FilterId == null ? 0 : Array.FindIndex(Filters, f => f.Id == a.FilterId) + 1;
        _lut.SelectedIndex = a.LutId == null ? 0 : Array.FindIndex(Catalog.Luts, l => l.Id == a.LutId) + 1;
        _watermark.SelectedIndex = a.Watermark switch { "text" => 1, "image" => 2, _ => 0 };
        _wmText.Text = a.WatermarkText; _wmFile.Text = a.WatermarkFile ?? "";
        // An unknown position makes IndexOf return -1, which is raised to 0, top left; the square
        // size line uses the same fallback.
        _position.SelectedIndex = Math.Max(0, Array.IndexOf(Positions, a.Position));
        _wmSize.Value = Math.Clamp(a.SizePercent, _wmSize.Minimum, _wmSize.Maximum);
        _wmOpacity.Value = Math.Clamp(a.Opacity, _wmOpacity.Minimum, _wmOpacity.Maximum);
        _removeBg.IsChecked = a.RemoveBackground;
        _square.SelectedIndex = Math.Max(0, Array.IndexOf(SquareSizes, a.SquareSize));
        _shadow.IsChecked = a.ProductShadow;
        _status.Text = "Nacitana akcia: " + a.Name;
    }

    /// <summary>
    /// Asks for a name, with "Akcia N" offered where N is one more than the number of saved
    /// actions. A blank answer cancels.
    /// </summary>
    void SaveAction()
    {
        string name = DialogUi.Prompt(this, "Nazov akcie", "Akcia " + (BatchAction.All().Count + 1));
        if (string.IsNullOrWhiteSpace(name)) return;
        var a = Current();
        a.Name = name.Trim();
        a.Save();
        // The name is added to the combo only if it is not already there, so saving under an
        // existing name adds no duplicate entry.
        if (!_actions.Items.Contains(a.Name)) _actions.Items.Add(a.Name);
        _status.Text = "Akcia ulozena: " + a.Name;
    }

    /// <summary>
    /// Runs the export on the UI thread, yielding between sizes. Only loading that involves AI
    /// upscaling or background removal runs on a worker thread.
    /// </summary>
    async Task Run()
    {
        if (_running) return;
        var job = Current();
        // Takes the size tuples again, because the job only holds the names, not the percent or
        // width.
        var sizes = _sizes.Where(x => x.Check.IsChecked == true).ToList();
        if (sizes.Count == 0) { _status.Text = "Vyber aspon jednu velkost."; return; }
        // The output folder is created before any source is loaded; a failure stops the run before
        // _running is set.
        string dir = job.Folder ?? DocStore.ExportsDir;
        try { Directory.CreateDirectory(dir); }
        catch (Exception ex) { _status.Text = "Priecinok: " + ex.Message; return; }
        // zdroje: vybrane dokumenty ALEBO obrazky z priecinka
        var srcItems = new List<(string Name, Func<Document> Load)>();
        if (_source.SelectedIndex == 1)
        {
            string folder = _srcFolder.Text.Trim();
            if (!Directory.Exists(folder)) { _status.Text = "Priecinok s obrazkami neexistuje."; return; }
            var exts = new[] { ".png", ".jpg", ".jpeg", ".webp", ".bmp" };
            // Only files directly in the folder are used. The extension match ignores case and the
            // files are sorted by full path.
            foreach (var path in Directory.GetFiles(folder).Where(f => exts.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(x => x))
            {
                // The loader is deferred, so each image is decoded, upscaled or stripped of its
                // background only when its turn comes.
                srcItems.Add((Path.GetFileNameWithoutExtension(path), () => DocumentFromImage(path, job.AiUpscale, job.RemoveBackground)));
            }
        }
        else
        {
            foreach (var d in _docs.Where(x => x.Check.IsChecked == true).Select(x => x.Doc))
            {
                // If DocStore.Load returns null, the listed document instance is rendered instead.
                srcItems.Add((d.Name, () => DocStore.Load(d.Id) ?? d));
            }
        }
        // Returns before _running is set, so the dialog can still be used after the message.
        if (srcItems.Count == 0) { _status.Text = "Ziadny vstup - vyber dokumenty alebo priecinok."; return; }
        _running = true;
        // Progress counts one unit per source and size; for example 3 sources and 2 sizes give a
        // total of 6.
        int done = 0, failed = 0, total = srcItems.Count * sizes.Count;
        foreach (var (name, load) in srcItems)
        {
            if (job.AiUpscale > 0) _status.Text = $"{done + 1} / {total}: {name} - AI zvacsenie {job.AiUpscale}x...";
            Document d;
            try
            {
                // AI zvacsenie aj odstranenie pozadia bezia mimo UI vlakna
                d = (job.AiUpscale > 0 || job.RemoveBackground)
                    ? await Task.Run(load) : load();
            }
            catch (Exception ex) { failed += sizes.Count; done += sizes.Count; _status.Text = "Chyba: " + ex.Message; continue; }
            List<string> temps = new();
            // If ApplyJob throws, the source is still exported without those edits and temps stays
            // empty.
            try { temps = ApplyJob(d, job); }
            catch (Exception ex) { _status.Text = "Upravy: " + ex.Message; }
            // One renderer is created per source and disposed after all of that source's sizes.
            using (var renderer = new Renderer())
            {
                foreach (var (sizeName, percent, width, _) in sizes)
                {
                    // velkost: bud percento, alebo pevna sirka
                    int w = width ?? Math.Max(1, d.Width * percent / 100);
                    // Percent sizes use integer maths, so 25 % of 1001 px gives 250. A fixed width
                    // keeps the aspect ratio: 4000x3000 at width 1920 gives h = round(3000 * 1920
                    // / 4000) = 1440. Both are kept at least 1 px.
                    int h = width != null ? Math.Max(1, (int)Math.Round(d.Height * (double)width.Value / d.Width)) : Math.Max(1, d.Height * percent / 100);
                    _status.Text = $"{done + 1} / {total}: {name} {w} x {h}...";
                    // Yielding at Background priority lets the window draw the new status text
                    // before the synchronous render blocks the thread.
                    await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
                    try
                    {
                        // Transparency is requested only for PNG and WebP; JPG is always rendered
                        // opaque.
                        using var result = renderer.RenderBitmap(d, w, h, job.Transparent && job.Format != "jpg");
                        // The format string is used as the extension, for example pattern output
                        // "foto-800x600" with jpg gives "foto-800x600.jpg".
                        string file = FileName(job.Pattern, name, w, h, sizeName) + "." + job.Format;
                        Raster.Save(result, Path.Combine(dir, file), job.Format, job.Quality);
                    }
                    catch (Exception ex) { failed++; _status.Text = "Chyba: " + ex.Message; }
                    done++;
                }
            }
            // Temporary files listed by ApplyJob are deleted after every size for this source is
            // saved, and delete errors are ignored.
            foreach (string f in temps) try { File.Delete(f); } catch { }
        }
        // After all sources, the document directory for TempId is removed if it exists, and errors
        // are ignored.
        try { if (Directory.Exists(DocStore.DocDir(TempId))) Directory.Delete(DocStore.DocDir(TempId), true); } catch { }
        _running = false;
        // done includes failures, so the success count is done minus failed.
        _status.Text = failed == 0 ? $"Hotovo: {done} suborov v {dir}" : $"Hotovo: {done - failed} suborov, {failed} zlyhalo ({dir})";
        // Opens the output folder in the shell; a failure here is ignored.
        try { Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true }); } catch { }
    }
}
