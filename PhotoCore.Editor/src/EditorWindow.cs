/*
 * Hosts a photo editor window built around a shared Session: a top bar with file, history, view,
 * AI and output actions, a left toolbox, a right column with the layers, history and properties
 * panels, a status bar, and a CanvasView that takes the remaining space. The window subscribes to
 * the Session's Message and Changed events and to the canvas's view and tool events, and uses them
 * to refresh the status text, title, undo/redo buttons, size readout, zoom text and button styles.
 * Edits go through Session methods such as Edit, WriteLayerBitmap and AddBitmapLayer, and every
 * result or error is reported through Say. When a result path is passed in, the window runs
 * embedded: cancel and apply buttons replace save and export, and applying renders the document to
 * that PNG and records the path in ResultPng.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using PhotoCore.Core;
using SkiaSharp;

namespace PhotoCore.Editor;

public sealed class EditorWindow : Window
{
    /// <summary>
    /// The Session shared with the canvas, the panels and every dialog opened from here; it is set
    /// once in the constructor.
    /// </summary>
    public Session S { get; }
    public CanvasView Canvas { get; }
    /// <summary>
    /// Set only by Apply, after the PNG has been written; the embedded cancel button clears it
    /// before closing, so null means no result file was produced.
    /// </summary>
    public string? ResultPng { get; private set; }

    private readonly PropertiesPanel _props;
    private readonly LayersPanel _layers;
    private readonly TextBlock _status, _zoom, _title;
    /// <summary>
    /// Maps each tool to its toolbox button so UpdateTools can restyle them; it is filled once in
    /// Build.
    /// </summary>
    private readonly Dictionary<Tool, Button> _toolButtons = new();
    /// <summary>
    /// True when a result path was given; it decides which buttons Build adds and what Ctrl+S,
    /// Ctrl+E and closing do.
    /// </summary>
    private readonly bool _embedded;
    private Button? _undoBtn, _redoBtn;
    /// <summary>
    /// Created in Build; each click on the AI button asks it for its menu and opens that menu under
    /// the button.
    /// </summary>
    private AiTools? _ai;

    /// <summary>
    /// The owner is used for centering, but it is only assigned as Owner when it has already
    /// loaded.
    /// </summary>
    public EditorWindow(Session session, Window? owner = null, string? embeddedResultPath = null)
    {
        S = session;
        _embedded = embeddedResultPath is not null;
        _resultPath = embeddedResultPath;
        Title = "PhotoCore - " + S.Doc.Name;
        Width = 1400; Height = 900; MinWidth = 900; MinHeight = 600;
        WindowStartupLocation = owner is not null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        if (owner is not null && owner.IsLoaded) Owner = owner;
        Background = Ui.Brush("Bg");

        // The order matters: the panels take Canvas in their constructors, and Build places
        // Canvas, the panels and the three text blocks, so all of them must exist before Content =
        // Build().
        Canvas = new CanvasView(S);
        _props = new PropertiesPanel(S, Canvas);
        _layers = new LayersPanel(S, Canvas);
        _status = new TextBlock { Style = Ui.Style("Dim"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        _zoom = new TextBlock { Style = Ui.Style("Dim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        _title = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 16, 0) };

        Content = Build();

        // Session events are routed through Dispatcher.Invoke so that controls are only touched on
        // the UI thread, whichever thread raises the event.
        S.Message += m => Dispatcher.Invoke(() => _status.Text = m);
        S.Changed += () => Dispatcher.Invoke(UpdateBar);
        // Zoom is a factor, so 1.5 shows as "150 %".
        Canvas.ViewChanged += () => _zoom.Text = Math.Round(Canvas.Zoom * 100) + " %";
        Canvas.ToolChanged += UpdateTools;
        // A new text layer rebuilds the properties panel; the event argument is ignored.
        Canvas.TextCreated += _ => _props.Rebuild(true);
        KeyDown += OnKey;
        // In embedded mode the user is asked only if no result exists yet, at least one layer
        // exists and there is something to undo. Cancel keeps the window open, Yes renders through
        // Apply, and No closes without a result. Every close that goes ahead then saves quietly
        // and prunes the document store.
        Closing += (_, e) =>
        {
            if (_embedded && ResultPng is null && S.Doc.Layers.Count > 0 && S.History.CanUndo)
            {
                var ans = System.Windows.MessageBox.Show(this, "Pouzit upravy v ClipCore?", "PhotoCore", MessageBoxButton.YesNoCancel);
                if (ans == MessageBoxResult.Cancel) { e.Cancel = true; return; }
                if (ans == MessageBoxResult.Yes) Apply();
            }
            S.SaveQuiet();
            DocStore.Prune(S.Doc);
        };
        // Focusing the canvas lets single-key tool shortcuts work at once. AutoOpenDialog is
        // static and used once: it is cleared before use, and BeginInvoke queues the dialog so
        // that it opens after the Loaded handler has returned.
        Loaded += (_, _) =>
        {
            Canvas.Focus();
            UpdateBar();
            UpdateTools();
            if (AutoOpenDialog is not null)
            {
                var which = AutoOpenDialog;
                AutoOpenDialog = null;
                Dispatcher.BeginInvoke(new Action(() => OpenDialog(which)));
            }
        };
    }

    /// <summary>
    /// Docking order matters here: the top bar, status bar, toolbox and right panel column are
    /// added with their docks first, and the canvas is added last so that it fills what is left.
    /// </summary>
    private UIElement Build()
    {
        var root = new DockPanel();

        var top = new DockPanel { Background = Ui.Brush("Surface"), Height = 46 };
        var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        // Only the standalone window gets this leading Close button; an embedded window ends
        // through its cancel and apply buttons.
        if (!_embedded)
            left.Children.Add(Ui.IconButton(59179, "Spat do hubu", Close));
        left.Children.Add(_title);
        left.Children.Add(Ui.IconButton(59621, "Vlozit obrazok zo suboru (Ctrl+O)", ImportImage));
        left.Children.Add(Ui.IconButton(59263, "Vlozit zo schranky (Ctrl+V)", PasteImage));
        // Undo and redo rebuild the properties panel so that it shows the restored values.
        _undoBtn = Ui.IconButton(59303, "Spat (Ctrl+Z)", () => { S.Undo(); _props.Rebuild(true); });
        _redoBtn = Ui.IconButton(59302, "Vpred (Ctrl+Y)", () => { S.Redo(); _props.Rebuild(true); });
        left.Children.Add(_undoBtn);
        left.Children.Add(_redoBtn);
        left.Children.Add(new Border { Width = 1, Height = 22, Background = Ui.Brush("Border"), Margin = new Thickness(6, 0, 6, 0) });
        left.Children.Add(Ui.Btn("Platno...", ResizeDialog, false, "Rozmer platna / velkost obrazka"));
        left.Children.Add(Ui.Btn("Kniznica", () => new LibraryWindow(this, S, Canvas).ShowDialog(), false, "Tvary, nalepky, vlastne prvky (SVG / PNG) a farby - oblubene aj paleta z obrazka"));
        // The button is created with an empty action; the real click handler below opens the
        // AiTools menu anchored to this button.
        var aiBtn = Ui.Btn("AI", () => { }, false,
            "Vyber oblohy / osoby..., odstranenie objektu, generativne doplnenie, rozsirenie platna, zvacsenie, vylepsenie, popis");
        _ai = new AiTools(this);
        aiBtn.Click += (_, _) => { var m = _ai.Menu(); m.PlacementTarget = aiBtn; m.IsOpen = true; };
        left.Children.Add(aiBtn);
        // This StackPanel must exist before ViewButton is called, because ViewButton adds to it
        // through a null-forgiving access.
        _viewBtns = new StackPanel { Orientation = Orientation.Horizontal };
        ViewButton("Pravitka", "Pravitka a vodidla (R) - tahaj z pravitka, prave tlacidlo na pravitku vodidla zmaze",
            () => Canvas.Options.ShowRulers, () => Canvas.Options.ShowRulers = !Canvas.Options.ShowRulers);
        ViewButton("Mriezka", "Mriezka na platne", () => Canvas.Options.ShowGrid, () => Canvas.Options.ShowGrid = !Canvas.Options.ShowGrid);
        ViewButton("Prichytit", "Prilepenie na vodidla, okraje a stred (Alt pri tahani docasne vypne)", () => Canvas.Options.Snap, () => Canvas.Options.Snap = !Canvas.Options.Snap);
        left.Children.Add(_viewBtns);
        // Only direct Button children get this right margin, so icon buttons keep their style's
        // spacing. The view toggles sit inside the _viewBtns StackPanel and are not reached here;
        // ViewButton sets their margin.
        foreach (var b in left.Children.OfType<Button>().Where(b => b.Style != Ui.Style("Icon"))) b.Margin = new Thickness(0, 0, 6, 0);

        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        // Zoom steps by a factor of 1.25 in each direction: 100 % to 125 % to 156 %, and 125 % /
        // 1.25 is back to 100 %.
        right.Children.Add(Ui.IconButton(59167, "Oddialit (Ctrl+-)", () => Canvas.SetZoom(Canvas.Zoom / 1.25)));
        right.Children.Add(_zoom);
        right.Children.Add(Ui.IconButton(59555, "Priblizit (Ctrl++)", () => Canvas.SetZoom(Canvas.Zoom * 1.25)));
        right.Children.Add(Ui.IconButton(59814, "Cele platno (Ctrl+0)", Canvas.FitToView));
        right.Children.Add(new Border { Width = 1, Height = 22, Background = Ui.Brush("Border"), Margin = new Thickness(6, 0, 6, 0) });
        // The embedded Apply button writes the PNG before calling Close, so the Closing handler
        // already sees a result and does not ask.
        if (_embedded)
        {
            var cancel = Ui.Btn("Zrusit", () => { ResultPng = null; Close(); });
            cancel.Margin = new Thickness(0, 0, 6, 0);
            right.Children.Add(cancel);
            var apply = Ui.Btn("Pouzit v ClipCore", () => { Apply(); Close(); }, primary: true); apply.Margin = new Thickness(0);
            right.Children.Add(apply);
        }
        else
        {
            var toClip = Ui.Btn("Do ClipCore", SendToClipCore, tip: "Zlozeny obrazok (s priehladnostou) do spolocnej kniznice - v ClipCore: Kniznica -> Nalepky -> Moje grafiky");
            toClip.Margin = new Thickness(0, 0, 6, 0);
            right.Children.Add(toClip);
            // CloudUpload is a static hook read when the window is built; if it is assigned later,
            // this window has no cloud button.
            if (CloudUpload is not null)
            {
                var cloud = Ui.Btn("Do cloudu", async () =>
                {
                    // The document is saved quietly before the upload. Progress texts, the
                    // returned message and any exception message all go to the status line.
                    S.SaveQuiet();
                    try
                    {
                        var progress = new Progress<(double v, string t)>(x => S.Say(x.t));
                        var msg = await CloudUpload(S.Doc, progress);
                        S.Say(msg);
                    }
                    catch (Exception e) { S.Say("Cloud: " + e.Message); }
                }, tip: "Nahrat dokument (s vrstvami) do cloudu - ten isty ucet ako ClipCore");
                cloud.Margin = new Thickness(0, 0, 6, 0);
                right.Children.Add(cloud);
            }
            var save = Ui.Btn("Ulozit .photocore", SavePackage, tip: "Balik s vrstvami (Ctrl+S)"); save.Margin = new Thickness(0, 0, 6, 0);
            var export = Ui.Btn("Export", () => ExportDialog(), primary: true, tip: "PNG / JPG / WebP (Ctrl+E)"); export.Margin = new Thickness(0);
            right.Children.Add(save);
            right.Children.Add(export);
        }

        // Docking the right group first lets the left group, added after it, fill the rest of the
        // top bar.
        DockPanel.SetDock(right, Dock.Right);
        top.Children.Add(right);
        top.Children.Add(left);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        var statusBar = new DockPanel { Background = Ui.Brush("Surface"), Height = 26 };
        var size = new TextBlock { Style = Ui.Style("Dim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        // This handler updates the size text through the dispatcher, like the Changed handler in
        // the constructor.
        S.Changed += () => Dispatcher.Invoke(() => size.Text = $"{S.Doc.Width} x {S.Doc.Height} px");
        // The initial text, because the handler above only runs on the next change.
        size.Text = $"{S.Doc.Width} x {S.Doc.Height} px";
        // The size is docked right before _status is added, so the status text fills the remaining
        // width and trims with an ellipsis.
        DockPanel.SetDock(size, Dock.Right);
        _status.Margin = new Thickness(12, 0, 0, 0);
        statusBar.Children.Add(size);
        statusBar.Children.Add(_status);
        DockPanel.SetDock(statusBar, Dock.Bottom);
        root.Children.Add(statusBar);

        var toolbox = new StackPanel { Background = Ui.Brush("Surface"), Width = 44 };
        // The list order is the toolbox order from top to bottom; each entry pairs a tool with the
        // icon code passed to Ui.IconButton.
        foreach (var (t, icon) in new[] {
            (Tool.Move, 59330), (Tool.Crop, 59304), (Tool.SelectRect, 61216),
            (Tool.SelectEllipse, 59962), (Tool.Lasso, 59333), (Tool.MagnetLasso, 59334),
            (Tool.Wand, 59717), (Tool.Brush, 61014), (Tool.Eraser, 59228),
            (Tool.Clone, 59592), (Tool.Heal, 59663), (Tool.Text, 59602), (Tool.Shape, 59513),
            (Tool.Eyedropper, 61244), (Tool.Fill, 59249), (Tool.Gradient, 59280), (Tool.Perspective, 59304),
            (Tool.Pen, 60923), (Tool.Hand, 59337)
        })
        {
            // A foreach gives each iteration its own t, so every button's lambda selects its own
            // tool.
            var btn = Ui.IconButton(icon, PropertiesPanel.ToolName(t), () => Canvas.Tool = t);
            btn.Width = 36; btn.Height = 34; btn.Margin = new Thickness(4, 4, 4, 0);
            _toolButtons[t] = btn;
            toolbox.Children.Add(btn);
        }
        DockPanel.SetDock(toolbox, Dock.Left);
        root.Children.Add(toolbox);

        var panel = new StackPanel { Margin = new Thickness(10, 4, 10, 10) };
        panel.Children.Add(_layers);
        panel.Children.Add(new HistoryPanel(S));
        panel.Children.Add(_props);
        var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Width = 340, Background = Ui.Brush("Surface") };
        DockPanel.SetDock(scroll, Dock.Right);
        root.Children.Add(scroll);

        root.Children.Add(Canvas);
        return root;
    }

    /// <summary>
    /// Runs on every session change. The tooltips name the step that undo or redo would apply, or
    /// "-" when history gives no label.
    /// </summary>
    private void UpdateBar()
    {
        _title.Text = S.Doc.Name;
        Title = "PhotoCore - " + S.Doc.Name;
        if (_undoBtn is not null) { _undoBtn.IsEnabled = S.History.CanUndo; _undoBtn.ToolTip = "Spat: " + (S.History.UndoLabel ?? "-") + " (Ctrl+Z)"; }
        if (_redoBtn is not null) { _redoBtn.IsEnabled = S.History.CanRedo; _redoBtn.ToolTip = "Vpred: " + (S.History.RedoLabel ?? "-") + " (Ctrl+Y)"; }
    }

    /// <summary>
    /// Only the canvas's current tool gets the "IconOn" style; the view toggles are refreshed as
    /// well.
    /// </summary>
    private void UpdateTools()
    {
        foreach (var (t, btn) in _toolButtons)
            btn.Style = Ui.Style(t == Canvas.Tool ? "IconOn" : "Icon");
        UpdateViewButtons();
    }

    /// <summary>
    /// Window-level shortcuts. Ctrl+Shift+E flattens and Ctrl+E without Shift exports, but only in
    /// standalone mode; embedded, Ctrl+S applies instead of saving. Any key not handled here, while
    /// focus is outside the canvas, is passed on to the canvas.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        // Textove polia v paneli (text vrstvy) si klavesy spracuju sami.
        if (e.OriginalSource is TextBox) return;
        if (ctrl && e.Key == Key.Z) { S.Undo(); _props.Rebuild(true); e.Handled = true; }
        else if (ctrl && e.Key == Key.Y) { S.Redo(); _props.Rebuild(true); e.Handled = true; }
        else if (ctrl && e.Key == Key.O) { ImportImage(); e.Handled = true; }
        else if (ctrl && e.Key == Key.V) { PasteImage(); e.Handled = true; }
        else if (ctrl && e.Key == Key.C) { CopyImage(); e.Handled = true; }
        else if (ctrl && e.Key == Key.J)
        {
            // With a selection, the selected pixels are copied into a new layer. Otherwise the
            // active layer is duplicated in one undoable Edit and the copy becomes active; with no
            // active layer, nothing happens.
            if (S.HasSelection) Canvas.LayerViaCopy(false);
            else { Layer? nl = null; if (S.Active is { } a) S.Edit("Duplikovat", d => nl = Editing.Duplicate(d, a.Id)); if (nl is not null) S.Select(nl.Id); }
            e.Handled = true;
        }
        else if (ctrl && e.Key == Key.S) { if (_embedded) Apply(); else SavePackage(); e.Handled = true; }
        else if (ctrl && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && e.Key == Key.E) { if (!_embedded) ExportDialog(); e.Handled = true; }
        else if (ctrl && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && e.Key == Key.E) { S.FlattenAll(); e.Handled = true; }
        else if (e.Key == Key.F1)
        {
            Help();
            e.Handled = true;
        }
        else if (!e.Handled && !Canvas.IsKeyboardFocusWithin && !(e.OriginalSource is TextBox))
        {
            // Klavesove skratky (V, C, M, ...) musia fungovat aj po kliknuti do panela.
            Canvas.Focus();
            // After the canvas is focused, the key is raised again on it as a fresh KeyDown with
            // the same device, source, timestamp and key.
            Canvas.RaiseEvent(new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, e.Key) { RoutedEvent = KeyDownEvent });
        }
    }

    /// <summary>
    /// Holds the toggles made by ViewButton; each toggle's Tag stores the getter that reads its
    /// option.
    /// </summary>
    private StackPanel? _viewBtns;

    /// <summary>
    /// Restyles each toggle from its getter, "Primary" when on and "Ghost" when off; buttons
    /// without a Func&lt;bool&gt; Tag are left alone.
    /// </summary>
    private void UpdateViewButtons()
    {
        if (_viewBtns is null) return;
        foreach (var b in _viewBtns.Children.OfType<Button>())
            if (b.Tag is Func<bool> get) b.Style = Ui.Style(get() ? "Primary" : "Ghost");
    }

    /// <summary>
    /// A click flips the option, restyles every toggle and repaints the canvas. The option's
    /// starting value is passed to Ui.Btn as its primary flag, and the getter is kept in Tag for
    /// later refreshes.
    /// </summary>
    private void ViewButton(string name, string tip, Func<bool> get, Action toggle)
    {
        var b = Ui.Btn(name, () => { toggle(); UpdateViewButtons(); Canvas.Invalidate(); }, get(), tip);
        b.Tag = get; b.Margin = new Thickness(0, 0, 6, 0);
        _viewBtns!.Children.Add(b);
    }

    // ------------------------------------------------------------- actions

    private readonly string? _resultPath;

    /// <summary>"curves" / "warp" - otvori dialog po nacitani okna (z ClipCore).</summary>
    public static string? AutoOpenDialog { get; set; }

    /// <summary>
    /// The known names are "curves" and "warp"; any other name, or no active layer, does nothing.
    /// </summary>
    public void OpenDialog(string which)
    {
        var l = S.Active;
        switch (which)
        {
            case "curves":
                if (l is not null) new CurvesDialog(this, S, l).ShowDialog();
                break;
            case "warp":
                if (l is not null) Warp();
                break;
        }
    }

    /// <summary>
    /// The chosen files are imported one after another in the dialog's order; names ending in .psd,
    /// in any letter case, go to the PSD importer.
    /// </summary>
    public void ImportImage()
    {
        var dlg = new OpenFileDialog { Filter = PhotoInput.OpenFilter, Multiselect = true };
        if (dlg.ShowDialog(this) != true) return;
        foreach (var f in dlg.FileNames)
        {
            if (f.EndsWith(".psd", StringComparison.OrdinalIgnoreCase)) S.ImportPsd(f);
            else S.ImportImage(f);
        }
    }

    /// <summary>
    /// Clipboard formats are tried in a fixed order, bitmap, then file list, then text, and the
    /// first one present is used alone. Any exception is shown on the status line.
    /// </summary>
    public void PasteImage()
    {
        try
        {
            if (System.Windows.Clipboard.ContainsImage())
            {
                if (System.Windows.Clipboard.GetImage() is { } src)
                {
                    // The WPF bitmap is encoded to PNG in memory so that SkiaSharp can decode it.
                    var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
                    using var ms = new MemoryStream();
                    enc.Save(ms);
                    ms.Position = 0;
                    using var raw = SKBitmap.Decode(ms);
                    if (raw is not null)
                    {
                        // A bitmap that decodes to another colour type is copied to Bgra8888
                        // before it becomes a layer.
                        var bmp = raw.ColorType == SKColorType.Bgra8888 ? raw : raw.Copy(SKColorType.Bgra8888)!;
                        S.AddBitmapLayer(bmp, "Zo schranky");
                    }
                }
                return;
            }
            if (System.Windows.Clipboard.ContainsFileDropList())
            {
                foreach (var f in System.Windows.Clipboard.GetFileDropList())
                    if (f is not null && File.Exists(f)) S.ImportImage(f);
                return;
            }
            if (System.Windows.Clipboard.ContainsText())
            {
                Layer? nl = null;
                var text = System.Windows.Clipboard.GetText();
                // Text longer than 200 characters is cut: a 1000-character paste becomes a
                // 200-character text layer, which is then selected.
                S.Edit("Text zo schranky", d => nl = Editing.AddTextLayer(d, text.Length > 200 ? text[..200] : text));
                S.Select(nl!.Id);
            }
        }
        catch (Exception e) { S.Say("Schranka: " + e.Message); }
    }

    public void CopyImage()
    {
        try
        {
            // With an active layer, only that layer is rendered on a transparent background;
            // without one, the whole document is rendered.
            SKBitmap bmp = S.Active is not null
                ? S.Renderer.RenderBitmap(S.Doc, onlyLayerIds: [S.Active.Id], transparentBg: true)
                : S.Renderer.RenderBitmap(S.Doc);
            using (bmp)
            {
                var src = Ui.ToBitmapSource(bmp);
                if (src is not null) System.Windows.Clipboard.SetImage(src);
            }
            S.Say("Skopirovane do schranky.");
        }
        catch (Exception e) { S.Say("Schranka: " + e.Message); }
    }

    /// <summary>
    /// The layer's image file goes to the background remover, and the cutout is written back as the
    /// layer's bitmap. Because the method is async void, every failure is caught here and reported,
    /// and the temporary file is deleted in every case.
    /// </summary>
    public async void RemoveBackground(Layer l)
    {
        if (l.Image is null) return;
        var source = DocStore.Resolve(S.Doc, l.Image.File);
        // Editing.NewId gives each run its own temporary file name.
        var tmp = Path.Combine(DocStore.CacheDir, "cutout-" + Editing.NewId() + ".png");
        Directory.CreateDirectory(DocStore.CacheDir);
        try
        {
            S.Say("Odstranujem pozadie...");
            var progress = new Progress<(double p, string t)>(pr => S.Say(pr.t));
            var r = await ClipCore.Media.BackgroundRemover.RemoveAsync(source, tmp, progress, default, 2048, true);
            using var bmp = Raster.Decode(r.Path);
            if (bmp is null) { S.Say("Vysledok sa nepodarilo nacitat."); return; }
            // A photo over 2048 px comes back smaller; the layer scale grows by the same ratio, as
            // in ResizeLayer, so the layer keeps its size on the canvas.
            double kx = (double)l.Image.Width / bmp.Width, ky = (double)l.Image.Height / bmp.Height;
            S.WriteLayerBitmap(l, bmp, "Odstranit pozadie");
            // Example: a 4000 x 3000 image returned as 2048 x 1536 gives kx = ky = 1.953125, so a
            // scale of 1 becomes 1.953125. When the sizes match, no second Edit is recorded.
            if (kx != 1 || ky != 1)
                S.Edit("Odstranit pozadie", d => { var dl = d.Find(l.Id)!; dl.ScaleX *= kx; dl.ScaleY *= ky; });
            S.Say("Pozadie odstranene.");
        }
        catch (Exception e) { S.Say("Odstranenie pozadia zlyhalo: " + e.Message); }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>AI vyber predmetu - maska podla vykresleneho dokumentu.</summary>
    public async void SelectSubject()
    {
        // The whole document is rendered flat on an opaque background to a temporary PNG. The
        // remover's transparency becomes the selection mask, and both temporary files are deleted
        // afterwards.
        var tmpIn = Path.Combine(DocStore.CacheDir, "sel-" + Editing.NewId() + ".png");
        var tmpOut = Path.Combine(DocStore.CacheDir, "sel-" + Editing.NewId() + "-out.png");
        Directory.CreateDirectory(DocStore.CacheDir);
        try
        {
            S.Say("Hladam predmet na obrazku...");
            using (var flat = S.Renderer.RenderBitmap(S.Doc, transparentBg: false)) Raster.SavePng(flat, tmpIn);
            var progress = new Progress<(double p, string t)>(pr => S.Say(pr.t));
            var r = await ClipCore.Media.BackgroundRemover.RemoveAsync(tmpIn, tmpOut, progress, default, 2048, false);
            using var cut = Raster.Decode(r.Path);
            if (cut is null) { S.Say("Vysledok sa nepodarilo nacitat."); return; }
            // The alpha channel of the cutout becomes a mask bitmap.
            var mask = Raster.FromAlpha(cut);
            // A mask smaller than the document is stretched to full size with high-quality
            // filtering; for example, a 2048 x 2048 mask on a 4096 x 4096 document is drawn at
            // twice its size.
            if (mask.Width != S.Doc.Width || mask.Height != S.Doc.Height)
            {
                // The undersized mask is disposed after drawing, and the stretched bitmap is
                // passed to SetSelection.
                using (mask)
                {
                    var fit = new SKBitmap(S.Doc.Width, S.Doc.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
                    using (var c = new SKCanvas(fit)) { c.Clear(SKColors.Transparent); c.DrawBitmap(mask, new SKRect(0, 0, S.Doc.Width, S.Doc.Height), new SKPaint { FilterQuality = SKFilterQuality.High }); }
                    S.SetSelection(fit);
                }
            }
            else S.SetSelection(mask);
            S.Say("Predmet vybraty - okraj sa da doladit (Vylepsit okraj...).");
        }
        catch (Exception e) { S.Say("Vyber predmetu zlyhal: " + e.Message); }
        finally { try { File.Delete(tmpIn); File.Delete(tmpOut); } catch { } }
    }

    /// <summary>
    /// A non-image layer is rasterized first, and the active layer is then read again so that the
    /// code works on the layer Rasterize left active.
    /// </summary>
    public void Warp()
    {
        var l = S.Active;
        if (l is null) { S.Say("Vyber vrstvu."); return; }
        if (l.Kind != "image") { S.Rasterize(l); l = S.Active!; }
        // Stops with a message when the layer's image file cannot be loaded.
        if (S.Renderer.File(S.Doc, l.Image!.File) is not { } src) { S.Say("Obrazok vrstvy sa nenacital."); return; }
        new WarpDialog(this, S, l, src).ShowDialog();
    }

    /// <summary>
    /// Needs an active layer and a selection. Non-image layers are rasterized, the selection is
    /// mapped onto the layer, and the inpainting runs on a worker thread over copies of the image
    /// and the mask.
    /// </summary>
    public async void RemoveObject()
    {
        var l = S.Active;
        if (l is null || !S.HasSelection) { S.Say("Najprv oznac objekt vyberom."); return; }
        if (l.Kind != "image") { S.Rasterize(l); l = S.Active!; }
        var src = S.Renderer.File(S.Doc, l.Image!.File);
        using var mask = S.SelectionForLayer(l);
        if (src is null || mask is null) return;
        var rect = Raster.Bounds(mask);
        if (rect is not { } r) { S.Say("Vyber je prazdny."); return; }
        // The selection's bounding box is limited to 1,500,000 pixels: 1000 x 1500 passes and 1000
        // x 1501 is refused. The cast to long keeps the product from overflowing int.
        if ((long)r.Width * r.Height > 1_500_000) { S.Say("Vyber je prilis velky (skus mensiu oblast)."); return; }
        S.Say("Odstranujem objekt...");
        // Pracovne kopie - vypln sa pocita na pozadi.
        using var copy = src.Copy()!; using var maskCopy = mask.Copy()!;
        try
        {
            // Progress is reported from the worker thread, so it is sent back through
            // Dispatcher.Invoke; a value of 0.42 shows as 42 %.
            using var filled = await System.Threading.Tasks.Task.Run(() =>
                Inpaint.Fill(copy, maskCopy, 9, 140, new Progress<double>(v => Dispatcher.Invoke(() => S.Say($"Odstranujem objekt... {v * 100:0} %")))));
            // The filled bitmap replaces the layer image as one history step, and the selection is
            // cleared after that.
            S.WriteLayerBitmap(l, filled, "Odstranit objekt");
            S.ClearSelection();
            S.Say("Objekt odstraneny (Ctrl+Z vrati).");
        }
        catch (Exception e) { S.Say("Odstranenie zlyhalo: " + e.Message); }
    }

    /// <summary>
    /// Resamples the layer image to the size chosen in the dialog; cancelling, or an image file
    /// that fails to load, changes nothing.
    /// </summary>
    public void ResizeLayer(Layer l)
    {
        if (l.Image is null) return;
        var (ok, w, h) = SizeDialog.Show(this, "Rozmer obrazka vrstvy", l.Image.Width, l.Image.Height, false);
        if (!ok) return;
        var src = S.Renderer.File(S.Doc, l.Image.File);
        if (src is null) return;
        using var scaled = src.Resize(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul), SKFilterQuality.High);
        // The scale is multiplied by old size / new size: shrinking a 1200-pixel-wide image to 600
        // gives kx = 2. The change is recorded as two history steps, the bitmap first and then the
        // scale.
        double kx = (double)l.Image.Width / w, ky = (double)l.Image.Height / h;
        S.WriteLayerBitmap(l, scaled, "Rozmer vrstvy");
        // zachova vizualnu velkost vrstvy
        S.Edit("Rozmer vrstvy", d => { var dl = d.Find(l.Id)!; dl.ScaleX *= kx; dl.ScaleY *= ky; });
    }

    /// <summary>
    /// The "scale" mode resamples the whole document; any other mode changes only the canvas size.
    /// The view is refitted afterwards.
    /// </summary>
    private void ResizeDialog()
    {
        var d = S.Doc;
        var (ok, w, h, mode) = SizeDialog.ShowCanvas(this, d.Width, d.Height);
        if (!ok) return;
        if (mode == "scale") S.Edit("Velkost obrazka", dd => Editing.ScaleDocument(dd, w, h));
        else S.Edit("Rozmer platna", dd => Editing.ResizeCanvas(dd, w, h));
        Canvas.FitToView();
    }

    /// <summary>
    /// A static hook that takes the document and an optional progress sink and returns the message
    /// shown when the upload is done.
    /// </summary>
    public static Func<Document, IProgress<(double p, string t)>?, Task<string>>? CloudUpload { get; set; }

    /// <summary>Flat PNG (priehladnost zachovana) do spolocnej kniznice nalepiek.</summary>
    public void SendToClipCore()
    {
        // Renders with a transparent background only when the document background is
        // "transparent", writes a temporary PNG named after the document id, registers it with
        // SharedGraphics, and then deletes the file; failures go to the status line.
        try
        {
            using var bmp = S.Renderer.RenderBitmap(S.Doc, transparentBg: S.Doc.Background == "transparent");
            var path = System.IO.Path.Combine(DocStore.CacheDir, "clipcore-" + S.Doc.Id + ".png");
            System.IO.Directory.CreateDirectory(DocStore.CacheDir);
            Raster.SavePng(bmp, path);
            var g = ClipCore.Core.SharedGraphics.Add(path, S.Doc.Name, bmp.Width, bmp.Height, "photocore", S.Doc.Id);
            try { System.IO.File.Delete(path); } catch { }
            S.Say($"Poslane do ClipCore: {g.Name} ({g.Width} x {g.Height}) - v ClipCore Kniznica -> Nalepky -> Moje grafiky.");
        }
        catch (Exception e) { S.Say("Poslanie do ClipCore zlyhalo: " + e.Message); }
    }

    /// <summary>
    /// Renders the picked sticker into a square bitmap and adds it as a layer; nothing happens if
    /// the picker is cancelled or the sticker cannot be loaded.
    /// </summary>
    private void StickerDialog()
    {
        var dlg = new StickerPicker(this);
        if (dlg.ShowDialog() != true || dlg.Picked is null) return;
        var pic = ClipCore.Media.MediaAssets.Sticker(dlg.Picked);
        if (pic is null) return;
        // The side is a third of the document's shorter side, with a minimum of 64: a 1920 x 1080
        // document gives 360, and a 150 x 150 one gives 64. The picture is scaled per axis to fill
        // the square.
        var side = Math.Max(64, Math.Min(S.Doc.Width, S.Doc.Height) / 3);
        var bmp = new SKBitmap(side, side, SKColorType.Bgra8888, SKAlphaType.Premul);
        try
        {
            using (var c = new SKCanvas(bmp))
            {
                c.Clear(SKColors.Transparent);
                var r = pic.CullRect;
                c.Scale(side / r.Width, side / r.Height);
                c.DrawPicture(pic);
            }
            S.AddBitmapLayer(bmp, "Nalepka " + dlg.Picked, false);
        }
        finally { bmp.Dispose(); }
    }

    /// <summary>
    /// Suggests the document name, with invalid characters replaced, in the exports folder,
    /// creating that folder if needed, and then writes the layered package.
    /// </summary>
    private void SavePackage()
    {
        var dlg = new SaveFileDialog { Filter = "PhotoCore balik|*.photocore", FileName = Safe(S.Doc.Name) + ".photocore", InitialDirectory = DocStore.ExportsDir };
        Directory.CreateDirectory(DocStore.ExportsDir);
        if (dlg.ShowDialog(this) != true) return;
        try { DocStore.ExportPackage(S.Doc, dlg.FileName); S.Say("Ulozene: " + dlg.FileName); }
        catch (Exception e) { S.Say("Ulozenie zlyhalo: " + e.Message); }
    }

    /// <summary>
    /// Writes one cropped PNG per visible layer into the chosen folder and skips adjustment and
    /// group layers. Files are numbered as they are written, 01-Name.png, 02-Name.png and so on, so
    /// skipped layers leave no gaps; the folder is opened afterwards, and failures to open it are
    /// ignored.
    /// </summary>
    public void ExportLayers()
    {
        var dlg = new OpenFolderDialog { Title = "Kam ulozit vrstvy", InitialDirectory = DocStore.ExportsDir };
        Directory.CreateDirectory(DocStore.ExportsDir);
        if (dlg.ShowDialog(this) != true) return;
        var i = 0;
        try
        {
            foreach (var l in S.Doc.Layers)
            {
                if (l.Kind is "adjust" or "group" || !l.Visible) continue;
                using var full = S.Renderer.RenderBitmap(S.Doc, transparentBg: true, onlyLayerIds: [l.Id]);
                // Bounds gives no rectangle for a render with no visible pixels, so that layer is
                // skipped and uses no number.
                if (Raster.Bounds(full) is not { } r) continue;
                using var crop = Raster.Crop(full, r);
                var file = $"{i + 1:00}-{Safe(l.Name)}.png";
                Raster.SavePng(crop, Path.Combine(dlg.FolderName, file));
                i++;
            }
            S.Say($"Ulozenych {i} vrstiev do {dlg.FolderName}");
            try { Process.Start(new ProcessStartInfo(dlg.FolderName) { UseShellExecute = true }); } catch { }
        }
        catch (Exception e) { S.Say("Export vrstiev zlyhal: " + e.Message); }
    }

    /// <summary>
    /// Writes the document as a PSD file to the chosen path in the exports folder, creating that
    /// folder if needed.
    /// </summary>
    public void ExportPsd()
    {
        var dlg = new SaveFileDialog { Filter = "Photoshop|*.psd", FileName = Safe(S.Doc.Name) + ".psd", InitialDirectory = DocStore.ExportsDir };
        Directory.CreateDirectory(DocStore.ExportsDir);
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            PsdWriter.Write(S.Renderer, S.Doc, dlg.FileName);
            // The size uses integer division: 1,500,000 bytes shows as 1464 kB.
            S.Say($"Ulozene: {dlg.FileName} ({new FileInfo(dlg.FileName).Length / 1024} kB)");
        }
        catch (Exception e) { S.Say("Export PSD zlyhal: " + e.Message); }
    }

    private void ExportDialog()
    {
        var dlg = new ExportDialog(this, S);
        dlg.ShowDialog();
    }

    /// <summary>
    /// Acts only in embedded mode. It renders the flattened document, transparent only when the
    /// background is "transparent", overwrites the result path and then records that path in
    /// ResultPng.
    /// </summary>
    private void Apply()
    {
        if (_resultPath is null) return;
        using var bmp = S.Renderer.RenderBitmap(S.Doc, transparentBg: S.Doc.Background == "transparent");
        Raster.SavePng(bmp, _resultPath);
        ResultPng = _resultPath;
    }

    /// <summary>
    /// Shows a fixed shortcut reference in a message box; the text is not generated from OnKey.
    /// </summary>
    private void Help()
    {
        System.Windows.MessageBox.Show(this,
            """
            Nastroje: V presun, C orez, M vyber, L laso, W palicka, B stetec, E guma, S peciatka, J retus, T text, U tvar, I pipeta, G vyplnenie / gradient (G prepina), H ruka.
            Ctrl+O obrazok, Ctrl+V schranka, Ctrl+J duplikovat / vyber do vrstvy, Delete zmazat, Ctrl+A vsetko, Ctrl+D zrusit vyber, Ctrl+Shift+I invertovat vyber.
            Ctrl+Z / Ctrl+Y spat / vpred, Ctrl+S ulozit balik, Ctrl+E export, Ctrl+0 cele platno, koliesko = zoom, stredne tlacidlo = posun.
            R pravitka: tahaj z pravitka = vodidlo, prave tlacidlo na pravitku = zmazat vodidla; Prichytit = prilepenie na vodidla / okraje / stred (Alt docasne vypne).
            Upravove vrstvy (ikona v zozname vrstiev) upravia vsetko pod sebou; zaskrtnutim Orezat plati uprava len na vrstvu pod nou.
            Vrstvy: text, tvar a kresba su nedestruktivne (upravuju sa kedykolvek); obrazok sa meni gumou, vyplnenim, orezom, auto urovnami a odstranenim pozadia (kazda zmena = novy subor, Undo funguje).
            """, "PhotoCore - pomoc");
    }

    /// <summary>
    /// Replaces every character that is invalid in file names with '_', so "a/b:c" becomes "a_b_c".
    /// </summary>
    private static string Safe(string s) => string.Concat(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
}
