/*
 * Builds the start window, a library of saved scenes shown as cards with a toolbar for creating,
 * opening and importing models, plus settings and update install. Every path into the editor ends
 * in OpenSession, which hides this window and rebuilds the card grid when the editor closes. That
 * keeps the library in step with whatever the editor saved. Cards are built from
 * SceneStore.ListAll by Rebuild, which also runs after each change made from a card's context
 * menu.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PhotoCore.Editor;
using ThreeDCore.Core;

namespace ThreeDCore.App;

/// <summary>Uvodne okno: knihovna ulozenych modelov.</summary>
public sealed class HubWindow : Window
{
    /// <summary>
    /// Holds one card per stored scene; Rebuild clears and refills it, so it never keeps stale
    /// cards.
    /// </summary>
    readonly WrapPanel _grid = new() { Margin = new Thickness(16, 8, 16, 16) };
    /// <summary>
    /// Shared message line above the grid: it shows the scene count, open and update errors,
    /// download progress and the slicer lookup result after settings are saved.
    /// </summary>
    readonly TextBlock _status = new() { Style = Ui.Style("Dim"), Margin = new Thickness(16, 0, 16, 10) };
    /// <summary>
    /// Starts collapsed and only becomes visible from the UpdateChecked handler once an update is
    /// known.
    /// </summary>
    readonly System.Windows.Controls.Button _update = new() { Content = "Aktualizacia", Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 8, 0) };

    public HubWindow()
    {
        Title = "3DCore"; Width = 1100; Height = 720; MinWidth = 720; MinHeight = 480;
        Background = Ui.Brush("Bg"); WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // A missing or unreadable icon file is ignored so the window still opens with the default
        // icon.
        try { Icon = BitmapFrame.Create(new Uri(Path.Combine(AppContext.BaseDirectory, "assets", "3dcore.png"))); } catch { }

        var root = new DockPanel();
        var top = new DockPanel { Background = Ui.Brush("Surface"), Height = 56 };
        var acts = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        _update.Click += async (_, _) => await InstallUpdate();
        acts.Children.Add(_update);
        acts.Children.Add(Ui.Btn("Modely z internetu", () => new WebModelsWindow(this).Show(), false, "Printables, MakerWorld, Thingiverse - stiahnuty model sa hned ponukne na otvorenie"));
        acts.Children.Add(Ui.Btn("Archiv tlaci", () => new HistoryWindow(this).ShowDialog(), false, "Narezane a odoslane tlace so statistikou"));
        acts.Children.Add(Ui.Btn("Sledovat tlac", () => MonitorWindow.Open(this), false, "Stav tlace cez PrusaLink: priebeh, zostavajuci cas, teploty, pauza a zastavenie"));
        acts.Children.Add(Ui.Btn("Nastavenia", OpenSettings, false, "Cesta k PrusaSliceru"));
        acts.Children.Add(Ui.Btn("Otvorit model...", OpenModel, false, "STL / OBJ / 3MF -> nova scena"));
        acts.Children.Add(Ui.Btn("Otvorit .3dcore...", OpenPackage));
        // The accent button goes last in the row, so it ends up at the right edge.
        var ns = Ui.Btn("Nova scena", NewScene, accent: true);
        ns.Margin = new Thickness(0);
        acts.Children.Add(ns);
        // Gives every toolbar button the same 8-pixel right gap, including the accent button whose
        // margin was set just above.
        foreach (System.Windows.Controls.Button b in acts.Children.OfType<System.Windows.Controls.Button>()) b.Margin = new Thickness(0, 0, 8, 0);
        // Docked children must be added before the undocked title stack, which then fills the
        // remaining width of the bar.
        DockPanel.SetDock(acts, Dock.Right);
        top.Children.Add(acts);
        top.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0),
            Children =
            {
                new TextBlock { Text = "3DCore", FontSize = 20, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) },
                new TextBlock { Text = "3D modelovanie a priprava tlace pre Prusa CORE One", Style = Ui.Style("Dim"), VerticalAlignment = VerticalAlignment.Center }
            }
        });
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        var foot = new DockPanel { Background = Ui.Brush("Surface"), Height = 30 };
        // The slicer lookup runs once here, so this footer text does not change after the path is
        // edited in settings.
        foot.Children.Add(new TextBlock { Text = $"v{App.Version} (build {App.Build}) - Example Labs - PrusaSlicer: {(Prusa.FindConsole() != null ? "najdeny" : "nenajdeny (Nastavenia)")}", Style = Ui.Style("Dim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) });
        DockPanel.SetDock(foot, Dock.Bottom);
        root.Children.Add(foot);

        var sv = new StackPanel();
        sv.Children.Add(_status);
        sv.Children.Add(_grid);
        // Added last and undocked, the scroll area fills the space between header and footer.
        root.Children.Add(new ScrollViewer { Content = sv, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        AllowDrop = true;
        // Each dropped path goes through OpenFile on its own, so dropping three files opens three
        // separate scenes.
        Drop += (_, e) => { if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] fs) foreach (string f in fs) OpenFile(f); };
        // The handler only ever shows the button; if no update is available it leaves the button
        // collapsed.
        App.UpdateChecked += () =>
        {
            if (App.UpdateAvailable != null)
            {
                _update.Visibility = Visibility.Visible;
                _update.Content = $"Aktualizovat na {App.UpdateAvailable.Version}";
            }
        };
        KeyDown += (_, e) =>
        {
            // HasFlag also matches when Shift or Alt are held with Ctrl, so Ctrl+Shift+N still
            // creates a scene.
            if (e.Key == System.Windows.Input.Key.N && System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control)) NewScene();
            if (e.Key == System.Windows.Input.Key.O && System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control)) OpenModel();
        };
        Rebuild();
    }

    /// <summary>
    /// Discards all cards and re-reads the store, so any change made elsewhere appears after the
    /// next call.
    /// </summary>
    void Rebuild()
    {
        _grid.Children.Clear();
        var scenes = SceneStore.ListAll();
        _status.Text = scenes.Count == 0
            ? "Zatial ziadne sceny - zacni tlacidlom Nova scena alebo Otvorit model (alebo pretiahni STL sem)."
            : $"{scenes.Count} scen";

        foreach (Scene s in scenes)
        {
            var card = new Border
            {
                Width = 220, Margin = new Thickness(0, 0, 14, 14), Background = Ui.Brush("Surface"),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(10), Cursor = System.Windows.Input.Cursors.Hand
            };
            var stack = new StackPanel();
            var thumb = new Border
            {
                Height = 120, CornerRadius = new CornerRadius(6), ClipToBounds = true, Background = Ui.Brush("SurfaceHigh")
            };
            // Thumbnails are looked up by convention inside the scene's folder; without one a
            // placeholder glyph is shown instead.
            string th = Path.Combine(SceneStore.SceneDir(s.Id), "thumb.png");
            if (File.Exists(th))
            {
                try
                {
                    var bmp = new BitmapImage();
                    // OnLoad reads the whole image into memory at EndInit, so the PNG file is not
                    // held open and can be overwritten later.
                    bmp.BeginInit(); bmp.UriSource = new Uri(th); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.EndInit();
                    thumb.Child = new System.Windows.Controls.Image { Source = bmp, Stretch = Stretch.UniformToFill };
                }
                catch { }
            }
            else
            {
                thumb.Child = new TextBlock { Text = "▣", FontSize = 44, Foreground = Ui.Brush("TextDim"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            }
            stack.Children.Add(thumb);
            stack.Children.Add(new TextBlock { Text = s.Name, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 2), TextTrimming = TextTrimming.CharacterEllipsis });
            // Counts distinct extruders among nodes that carry a mesh, e.g. meshes on extruders 1,
            // 1 and 2 plus a group node without a mesh give 2.
            int filaments = s.Nodes.Where(n => n.MeshId != null).Select(n => n.Extruder).Distinct().Count();
            stack.Children.Add(new TextBlock
            {
                Text = $"{s.Nodes.Count} objektov - {filaments} filament(ov) - {DateTimeOffset.FromUnixTimeMilliseconds(s.UpdatedAt).ToLocalTime():d. M. yyyy HH:mm}",
                Style = Ui.Style("Dim"), FontSize = 11, TextWrapping = TextWrapping.Wrap
            });
            card.Child = stack;
            // Each loop pass has its own s, so every card and menu item opens its own scene.
            card.MouseLeftButtonUp += (_, _) => Open(s);
            var menu = new ContextMenu();
            var open = new MenuItem { Header = "Otvorit" }; open.Click += (_, _) => Open(s);
            var dup = new MenuItem { Header = "Duplikovat" }; dup.Click += (_, _) =>
            {
                // Duplication round-trips the scene through a package written to this fixed cache
                // path, which is overwritten on every duplicate.
                string tmp = Path.Combine(SceneStore.CacheDir, "dup.3dcore");
                Directory.CreateDirectory(SceneStore.CacheDir);
                SceneStore.ExportPackage(s, tmp);
                var copy = SceneStore.ImportPackage(tmp);
                // The imported copy is renamed before saving so the two cards can be told apart.
                copy.Name += " (kopia)";
                SceneStore.Save(copy);
                Rebuild();
            };
            var ren = new MenuItem { Header = "Premenovat" }; ren.Click += (_, _) => Rename(s);
            var exp = new MenuItem { Header = "Exportovat balik .3dcore..." };
            exp.Click += (_, _) =>
            {
                // The suggested file name comes from the scene name passed through
                // Export.Sanitize.
                var sd = new Microsoft.Win32.SaveFileDialog { Filter = "3DCore balik|*.3dcore", FileName = Export.Sanitize(s.Name) + ".3dcore" };
                if (sd.ShowDialog(this) == true) SceneStore.ExportPackage(s, sd.FileName);
            };
            var del = new MenuItem { Header = "Zmazat" };
            del.Click += (_, _) =>
            {
                // Deletion only happens after an explicit Yes; any other answer leaves the scene
                // untouched.
                if (MessageBox.Show(this, $"Zmazat scenu \"{s.Name}\"?", "3DCore", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    SceneStore.Delete(s.Id);
                    Rebuild();
                }
            };
            menu.Items.Add(open);
            menu.Items.Add(dup);
            menu.Items.Add(ren);
            menu.Items.Add(exp);
            menu.Items.Add(new Separator());
            menu.Items.Add(del);
            card.ContextMenu = menu;
            _grid.Children.Add(card);
        }
    }

    void Rename(Scene s)
    {
        // Prompt returns null on cancel, which leaves the scene unchanged.
        string? name = Dialogs.Prompt(this, "Premenovat", s.Name);
        if (name == null) return;
        s.Name = name;
        // Editing.Touch runs before saving, as the only step between the new name and the store.
        Editing.Touch(s);
        SceneStore.Save(s);
        Rebuild();
    }

    void NewScene()
    {
        // The default name carries the current day and time, so scenes made in the same minute
        // share a name.
        string? name = Dialogs.Prompt(this, "Nova scena", "Model " + DateTime.Now.ToString("d. M. HH:mm"));
        if (name == null) return;
        var s = Editing.CreateScene(name);
        SceneStore.Save(s);
        OpenSession(new Session(s));
    }

    void OpenModel()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "3D modely|*.stl;*.obj;*.3mf|STL|*.stl|OBJ|*.obj|3MF|*.3mf|Vsetky subory|*.*",
            Multiselect = true
        };
        // With multiselect each chosen file is opened as its own scene.
        if (dialog.ShowDialog(this) == true)
            foreach (string f in dialog.FileNames) OpenFile(f);
    }

    void OpenPackage()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "3DCore balik|*.3dcore" };
        if (dialog.ShowDialog(this) == true) OpenFile(dialog.FileName);
    }

    void OpenSettings()
    {
        var w = Dialogs.Make(this, "Nastavenia", 620);
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(Ui.Header("PrusaSlicer"));
        // When nothing is saved, the box is filled with the auto-detected path, so saving without
        // edits stores that path explicitly.
        var slicer = new System.Windows.Controls.TextBox { Text = App.Settings.PrusaSlicerPath ?? Prusa.FindConsole() ?? "" };
        panel.Children.Add(Dialogs.Field("prusa-slicer-console.exe", slicer));
        panel.Children.Add(Ui.Dim("Prazdne = hladat automaticky (Program Files, C:\\Dev\\PrusaSlicer, winget)."));
        panel.Children.Add(Ui.Header("Tlaciaren v sieti (PrusaLink)"));
        var host = new System.Windows.Controls.TextBox { Text = App.Settings.PrinterHost ?? "" };
        panel.Children.Add(Dialogs.Field("Adresa (IP / meno)", host));
        var keyBox = new System.Windows.Controls.PasswordBox { Password = App.Settings.PrinterApiKey ?? "" };
        panel.Children.Add(Dialogs.Field("API kluc", keyBox));
        var storage = new ComboBox();
        storage.Items.Add("usb"); storage.Items.Add("local");
        // Any stored value other than "local" selects "usb", index 0.
        storage.SelectedIndex = App.Settings.PrinterStorage == "local" ? 1 : 0;
        panel.Children.Add(Dialogs.Field("Uloziste", storage));
        var test = new TextBlock { Style = Ui.Style("Dim"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        var row = new WrapPanel();
        row.Children.Add(Ui.Btn("Test spojenia", async () =>
        {
            // The test uses the values typed in the dialog, so a connection can be checked before
            // anything is saved.
            if (host.Text.Trim().Length == 0 || keyBox.Password.Length == 0) { test.Text = "Zadaj adresu aj API kluc."; return; }
            test.Text = "Skusam...";
            var (ok, detail, _) = await PrusaLink.StatusAsync(host.Text.Trim(), keyBox.Password);
            test.Text = (ok ? "OK - " : "Nepodarilo sa: ") + detail;
        }));
        panel.Children.Add(row);
        panel.Children.Add(test);
        panel.Children.Add(Ui.Dim("API kluc najdes v tlaciarni: Nastavenia -> Siet -> PrusaLink. Uklada sa len do %APPDATA%\\3DCore\\settings.json v tomto pocitaci."));
        panel.Children.Add(Dialogs.Buttons(w, "Ulozit", () =>
        {
            // An empty box is saved as null, which the hint above treats as automatic search.
            App.Settings.PrusaSlicerPath = slicer.Text.Trim().Length == 0 ? null : slicer.Text.Trim();
            // Copying the path to Prusa.ExePath makes the new choice apply at once, without
            // restarting.
            Prusa.ExePath = App.Settings.PrusaSlicerPath;
            App.Settings.PrinterHost = host.Text.Trim().Length == 0 ? null : host.Text.Trim();
            App.Settings.PrinterApiKey = keyBox.Password.Length == 0 ? null : keyBox.Password;
            App.Settings.PrinterStorage = storage.SelectedIndex == 1 ? "local" : "usb";
            App.Settings.Save();
            // The status line, not the footer, reports the new lookup result.
            _status.Text = Prusa.FindConsole() != null ? "PrusaSlicer: " + Prusa.FindConsole() : "PrusaSlicer sa nenasiel.";
            w.DialogResult = true;
        }));
        w.Content = panel;
        w.ShowDialog();
    }

    public void OpenFile(string path)
    {
        try
        {
            // Packages are imported and opened directly; every other extension is treated as a
            // model file and handed to Import.File.
            if (path.EndsWith(".3dcore", StringComparison.OrdinalIgnoreCase))
            {
                Open(SceneStore.ImportPackage(path));
                return;
            }
            var scene = Editing.CreateScene(Path.GetFileNameWithoutExtension(path));
            // The empty scene is stored before the session is created, so the session works with a
            // scene that already exists in the store.
            SceneStore.Save(scene);
            var s = new Session(scene) { SourcePath = path };
            Import.File(s, path);
            s.History.Clear();    // import nie je krok, ktory sa annuluje
            // Saves the imported content, which writes over the empty scene stored just before.
            s.Save();
            OpenSession(s);
        }
        catch (Exception ex)
        {
            // Failures are shown in the status line and written to the log instead of surfacing as
            // a dialog.
            _status.Text = "Otvorenie zlyhalo: " + ex.Message;
            ClipCore.Services.Log.Error("hub", "otvorenie zlyhalo", ex.ToString());
        }
    }

    /// <summary>Demo model - overenie toku skladam + rozrez + export bez STL suboru.</summary>
    public void OpenDemo() => OpenSession(new Session(App.DemoScene()));

    /// <summary>Otvorenie ulozenej sceny zvonku (Web Models: Naskladat).</summary>
    public void OpenScene(Scene s) => OpenSession(new Session(s));

    /// <summary>
    /// Reloads the scene from the store for its latest saved state, falling back to the passed
    /// object if the load returns null.
    /// </summary>
    void Open(Scene s) => OpenSession(new Session(SceneStore.Load(s.Id) ?? s));

    /// <summary>
    /// Keeps one window visible at a time: the hub hides while the editor is open and reappears,
    /// with refreshed cards, when it closes.
    /// </summary>
    void OpenSession(Session s)
    {
        var w = new EditorWindow(s);
        w.Closed += (_, _) => { Rebuild(); Show(); };
        Hide();
        w.Show();
    }

    async Task InstallUpdate()
    {
        ClipCore.Services.RemoteVersion? v = App.UpdateAvailable;
        if (v == null) return;
        // Disabling the button stops a second download starting while one is running.
        _update.IsEnabled = false;
        try
        {
            _status.Text = "Stahujem aktualizaciu...";
            // Progress reports a fraction, e.g. 0.427 shows as "43 %"; Progress<T> posts each
            // report back to the UI thread, so the text can be set directly.
            await ClipCore.Services.Update.DownloadAndInstallAsync(v, new Progress<double>(p => _status.Text = $"Stahujem aktualizaciu {p * 100:0} %"));
            // The app exits only after the download-and-install call finishes without error.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            _status.Text = "Aktualizacia zlyhala: " + ex.Message;
            // On failure the button is re-enabled so the install can be retried.
            _update.IsEnabled = true;
        }
    }
}
