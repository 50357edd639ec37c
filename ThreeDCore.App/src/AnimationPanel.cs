/*
 * Builds the animation panel: a timeline slider with key markers, playback, settings for the scene
 * animation, key recording, and export to video or to ClipCore. Every setting and key change goes
 * through Set, which runs a Session.Edit. The session's Changed event then schedules Build, which
 * tears down and rebuilds all controls from the current animation, except while playback is
 * running. The _building flag mutes control handlers while values are set from code, so a rebuild
 * or a playback tick never writes edits back. The _busy flag keeps the two export paths from
 * overlapping, and both stop playback first and end the viewport animation afterwards.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using ClipCore.Services;
using PhotoCore.Editor;
using ThreeDCore.Core;

namespace ThreeDCore.App;

/// Animacny panel: casova os s klucmi, prehravanie, nastavenia animacie a export videa.
public sealed class AnimationPanel : DockPanel
{
    private readonly Window _owner;
    private readonly Session _s;
    private readonly Viewport _vp;
    private readonly Action<string> _say;
    private readonly Slider _time;
    private readonly TextBlock _timeText;
    private readonly Canvas _marks;
    /// <summary>
    /// Playback clock; its enabled state also serves as the "playing" flag that TogglePlay, the
    /// Changed handler and Stop check.
    /// </summary>
    private readonly DispatcherTimer _timer = new();
    private readonly Button _play;
    /// <summary>
    /// Wall-clock start of playback; Tick adds the elapsed seconds to _playFrom to get the timeline
    /// position.
    /// </summary>
    private DateTime _playStart;
    private double _playFrom;
    /// <summary>
    /// True while Build fills controls or Tick moves the slider, so ValueChanged and
    /// SelectionChanged handlers do not treat those values as user edits.
    /// </summary>
    private bool _building;
    private bool _busy;
    /// <summary>
    /// Ensures the SizeChanged handler that redraws markers is attached at most once.
    /// </summary>
    private bool _marksHooked;

    /// <summary>
    /// Falls back to a new default instance when the scene has none, so reads never see null.
    /// Changes made to that fallback are not stored in the scene; writes must go through Set.
    /// </summary>
    private SceneAnimation Anim => _s.Scene.Animation ?? new SceneAnimation();

    public AnimationPanel(Window owner, Session s, Viewport vp, Action<string> say)
    {
        _owner = owner; _s = s; _vp = vp; _say = say;
        Background = Ui.Brush("Surface");
        _play = Ui.Btn("Prehrat", TogglePlay, true, "Prehrat / zastavit (medzernik v 3D pohlade nie - tlacidlo)");
        _timer.Tick += (_, _) => Tick();
        _time = new Slider { Minimum = 0, Maximum = 4, SmallChange = 0.05, VerticalAlignment = VerticalAlignment.Center };
        _timeText = new TextBlock { Width = 90, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0), FontFamily = new System.Windows.Media.FontFamily("Consolas") };
        _marks = new Canvas { Height = 10, IsHitTestVisible = false };
        _time.ValueChanged += (_, e) => { if (!_building) ShowTime(e.NewValue); };
        Build();
        // The rebuild is posted through the dispatcher rather than run inside the event. It is
        // skipped while the timer runs, so scene changes during playback leave the controls as
        // they are.
        s.Changed += _ => { if (!_timer.IsEnabled) Dispatcher.BeginInvoke(Build); };
    }

    private void Build()
    {
        _building = true;
        // The same _play, _timeText, _marks and _time instances are reused across rebuilds. They
        // must be detached from their old parent panels first, because a WPF element can belong to
        // only one panel and adding it again would throw.
        Children.Clear();
        foreach (FrameworkElement f in new FrameworkElement[] { _play, _timeText, _marks, _time })
            if (f.Parent is Panel p) p.Children.Remove(f);
        var anim = Anim;

        var head = new DockPanel { Margin = new Thickness(10, 6, 10, 2) };
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(_play);
        left.Children.Add(Ui.Btn("|<", () => { Stop(); _time.Value = 0; ShowTime(0); }, false, "Na zaciatok"));
        left.Children.Add(_timeText);
        foreach (var b in left.Children.OfType<Button>()) b.Margin = new Thickness(0, 0, 4, 0);
        DockPanel.SetDock(left, Dock.Left);
        head.Children.Add(left);

        var right = new StackPanel { Orientation = Orientation.Horizontal };
        right.Children.Add(Ui.Btn("Export videa...", () => _ = ExportDialog(), true, "MP4 / WebM s priehladnostou / GIF / PNG sekvencia"));
        right.Children.Add(Ui.Btn("Do ClipCore", () => _ = ToClipCore(), false, "Animacia na zelenom platne do ClipCore (Kniznica -> Nalepky -> Moje grafiky) - tam sa odklucuje ako vrstva"));
        right.Children.Add(Ui.Btn("Zavriet", () => { Stop(); _vp.EndAnimation(); Visibility = Visibility.Collapsed; }, false));
        foreach (var b in right.Children.OfType<Button>()) b.Margin = new Thickness(4, 0, 0, 0);
        DockPanel.SetDock(right, Dock.Right);
        head.Children.Add(right);

        // Keeps the slider range above zero even when Duration is 0, so Minimum and Maximum never
        // coincide.
        _time.Maximum = Math.Max(0.1, anim.Duration);
        var slider = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        slider.Children.Add(_marks);
        slider.Children.Add(_time);
        head.Children.Add(slider);
        DockPanel.SetDock(head, Dock.Top);
        Children.Add(head);

        var settings = new WrapPanel { Margin = new Thickness(10, 2, 10, 8) };
        settings.Children.Add(Label("Dlzka s"));
        // Out-of-range input is clamped; typing 200 stores 120 and typing 0.1 stores 0.5.
        settings.Children.Add(Num(anim.Duration, v => Set("Dlzka animacie", x => x.Duration = Math.Clamp(v, 0.5, 120))));
        settings.Children.Add(Label("fps"));
        var fps = new ComboBox { Width = 58, Margin = new Thickness(0, 0, 10, 0) };
        foreach (int f in new[] { 24, 30, 60 }) fps.Items.Add(f);
        // An fps outside 24/30/60 is displayed as 30 without writing anything to the scene.
        fps.SelectedItem = anim.Fps is 24 or 30 or 60 ? anim.Fps : 30;
        // Assigning SelectedItem above raises SelectionChanged during Build; the _building check
        // keeps that from creating an edit.
        fps.SelectionChanged += (_, _) => { if (!_building && fps.SelectedItem is int fv) Set("fps", x => x.Fps = fv); };
        settings.Children.Add(fps);
        var tt = new CheckBox { Content = "Otocny stolik", IsChecked = anim.Turntable, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0), ToolTip = "Cela scena sa otoci okolo zvislej osi (produktove video)" };
        tt.Click += (_, _) => Set("Otocny stolik", x => x.Turntable = tt.IsChecked == true);
        settings.Children.Add(tt);
        settings.Children.Add(Num(anim.Turns, v => Set("Otacky", x => x.Turns = Math.Clamp(v, -10, 10)), 40, "otacok za celu dlzku (zaporne = opacne)"));
        settings.Children.Add(Label("  Rozlozenie"));
        var exp = new Slider { Minimum = 0, Maximum = 2, Value = anim.Explode, Width = 110, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Diely sa rozidu od stredu a vratia (0 = vypnute)" };
        // Rounds the value to two decimals. Unlike the other settings, it passes "explode" as the
        // merge argument of Session.Edit.
        exp.ValueChanged += (_, e) => { if (!_building) Set("Rozlozenie", x => x.Explode = Math.Round(e.NewValue, 2), "explode"); };
        settings.Children.Add(exp);
        var sm = new CheckBox { Content = "Plynulo", IsChecked = anim.Smooth, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0), ToolTip = "Nabeh a dobeh medzi klucmi (inak rovnomerne)" };
        sm.Click += (_, _) => Set("Plynulo", x => x.Smooth = sm.IsChecked == true);
        settings.Children.Add(sm);
        settings.Children.Add(Ui.Btn("Kluc objektu", KeyNode, false, "Zapise polohu / otocenie / mierku vybrateho objektu v aktualnom case"));
        settings.Children.Add(Ui.Btn("Kluc kamery", KeyCamera, false, "Zapise aktualny pohlad kamery v aktualnom case"));
        // Clears object keys and camera keys together in a single edit.
        settings.Children.Add(Ui.Btn("Zmazat kluce", () => Set("Zmazat kluce", x => { x.Keys.Clear(); x.CameraKeys.Clear(); }), false));
        foreach (var b in settings.Children.OfType<Button>()) b.Margin = new Thickness(4, 0, 0, 0);
        Children.Add(settings);

        // The flag is cleared before DrawMarks and ShowTime so that later user changes to the
        // slider are handled again.
        _building = false;
        DrawMarks();
        ShowTime(_time.Value);
    }

    private static TextBlock Label(string t) => new() { Text = t, Style = Ui.Style("Dim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };

    /// <summary>
    /// Builds a numeric text box that calls set on Enter or when focus is lost. A comma is accepted
    /// as the decimal mark, so "2,5" commits 2.5. Text that cannot be parsed is ignored, and so is
    /// a value within 1e-6 of the last committed one. Updating v after a commit stops repeated
    /// Enter presses from sending the same value again.
    /// </summary>
    private static TextBox Num(double v, Action<double> set, double width = 48, string? tip = null)
    {
        var tb = new TextBox { Text = v.ToString("0.##", CultureInfo.InvariantCulture), Width = width, Margin = new Thickness(0, 0, 10, 0), ToolTip = tip, TextAlignment = TextAlignment.Center };
        void Commit()
        {
            if (double.TryParse(tb.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double x) && Math.Abs(x - v) > 1e-6)
            {
                v = x;
                set(x);
            }
        }
        tb.LostFocus += (_, _) => Commit();
        tb.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Commit(); };
        return tb;
    }

    /// <summary>
    /// Creates the scene's Animation on the first edit, so any setting or key turns a missing
    /// animation into a real one inside the same labelled edit.
    /// </summary>
    private void Set(string label, Action<SceneAnimation> op, string? merge = null)
    {
        _s.Edit(label, sc => { sc.Animation ??= new SceneAnimation(); op(sc.Animation); }, merge);
    }

    // ---- znacky klucov na lište ----
    private void DrawMarks()
    {
        _marks.Children.Clear();
        // Before layout, ActualWidth is 0, so a 600 px width is assumed until SizeChanged triggers
        // a redraw.
        double w = Math.Max(1, _time.ActualWidth > 0 ? _time.ActualWidth : 600);
        var a = Anim;
        void M(double t, Brush b)
        {
            var r = new Rectangle { Width = 6, Height = 6, Fill = b, RenderTransform = new RotateTransform(45, 3, 3) };
            // Maps a key time onto the track with a 5 px inset at each end and centers the 6 px
            // diamond. For example, w=600, Duration=4 and t=1 give 5 + 590×0.25 − 3 = 144.5. Times
            // past the duration are pinned to the right end.
            Canvas.SetLeft(r, 5 + (w - 10) * Math.Clamp(t / Math.Max(0.1, a.Duration), 0, 1) - 3);
            Canvas.SetTop(r, 2);
            _marks.Children.Add(r);
        }
        foreach (var k in a.Keys) M(k.T, new SolidColorBrush(Color.FromRgb(255, 176, 58)));
        foreach (var k in a.CameraKeys) M(k.T, new SolidColorBrush(Color.FromRgb(91, 168, 255)));
        // This runs only when the slider has not been measured yet; later redraws use the width
        // that SizeChanged reports.
        if (_time.ActualWidth <= 0 && !_marksHooked)
        {
            _marksHooked = true;
            _time.SizeChanged += (_, _) => DrawMarks();
        }
    }

    private void ShowTime(double t)
    {
        _timeText.Text = $"{t:0.00} / {Anim.Duration:0.##} s";
        // The viewport is driven only when a real, non-empty animation exists and the panel is
        // open: a scene edit rebuilds the closed panel too, and must not pose the view again after
        // Zavriet ended the animation. The default instance from Anim never reaches the viewport.
        if (_s.Scene.Animation is { IsEmpty: false } && IsVisible) _vp.ApplyAnimation(t);
    }

    private void TogglePlay()
    {
        if (_timer.IsEnabled) { Stop(); return; }
        if (_s.Scene.Animation is null || _s.Scene.Animation.IsEmpty) { _say("Animacia je prazdna - zapni otocny stolik, rozlozenie alebo zapis kluce."); return; }
        // When the slider sits at the end (within 0.01 s), playback restarts from 0 instead of
        // from the end.
        _playFrom = _time.Value >= Anim.Duration - 0.01 ? 0 : _time.Value;
        _playStart = DateTime.UtcNow;
        // The tick rate follows fps, clamped to 10–60. At 30 fps the interval is about 33.3 ms.
        _timer.Interval = TimeSpan.FromMilliseconds(1000.0 / Math.Clamp(Anim.Fps, 10, 60));
        _timer.Start();
        _play.Content = "Zastavit";
    }

    private void Stop()
    {
        _timer.Stop();
        _play.Content = "Prehrat";
    }

    private void Tick()
    {
        // Position wraps modulo the duration, so playback loops. Starting from 3.5 with Duration
        // 4, after 1.2 s the position is 4.7 % 4 = 0.7.
        double t = (_playFrom + (DateTime.UtcNow - _playStart).TotalSeconds) % Math.Max(0.1, Anim.Duration);
        // The flag keeps the slider's ValueChanged from calling ShowTime a second time; ShowTime
        // is called once, explicitly, below.
        _building = true;
        _time.Value = t;
        _building = false;
        ShowTime(t);
    }

    /// Zapise pre aktivny objekt kluc v aktualnom case.
    private void KeyNode()
    {
        var n = _s.Selected;
        if (n is null) { _say("Vyber objekt - kluc zapise jeho aktualnu polohu, otocenie a mierku."); return; }
        // Key times are rounded to 0.01 s.
        double t = Math.Round(_time.Value, 2);
        Set("Kluc objektu", a => Animator.SetKey(a, n, t));
        // Counted after the edit, through Anim, so the new key is included.
        int count = Anim.Keys.Count(k => k.NodeId == n.Id);
        _say($"Kluc {n.Name} v case {t:0.00} s ({count} kluc(ov)). Posun cas, zmen polohu objektu a zapis dalsi.");
    }

    /// Zapise aktualny pohlad kamery v case.
    private void KeyCamera()
    {
        double t = Math.Round(_time.Value, 2);
        Set("Kluc kamery", a => Animator.SetCameraKey(a, t, _vp.CameraYaw, _vp.CameraPitch, _vp.CameraDistance, _vp.CameraTarget));
        _say($"Kluc kamery v case {t:0.00} s. Pri prehravani kamera prejde medzi klucmi.");
    }

    /// Export videa/sekvencie animacie.
    private async Task ExportDialog()
    {
        // Ignores the request while another export or ClipCore send is running.
        if (_busy) return;
        if (_s.Scene.Animation is null || _s.Scene.Animation.IsEmpty) { _say("Animacia je prazdna - zapni otocny stolik, rozlozenie alebo zapis kluce."); return; }
        var w = Dialogs.Make(_owner, "Export animacie", 460);
        var p = new StackPanel { Margin = new Thickness(16) };
        var fmt = new ComboBox();
        foreach (var (_, l) in AnimationExport.Formats) fmt.Items.Add(l);
        fmt.SelectedIndex = 0;
        var size = new ComboBox();
        foreach (var (_, l, _, _) in AnimationExport.Sizes) size.Items.Add(l);
        size.SelectedIndex = 0;
        var bg = new ComboBox();
        foreach (var (_, l) in AnimationExport.Backgrounds) bg.Items.Add(l);
        bg.SelectedIndex = 0;
        var aa = new CheckBox { Content = "Vyhladit hrany (kresli v dvojnasobnom rozliseni, pomalsie)", IsChecked = true };
        p.Children.Add(Dialogs.Field("Format", fmt));
        p.Children.Add(Dialogs.Field("Rozlisenie", size));
        p.Children.Add(Dialogs.Field("Pozadie", bg));
        p.Children.Add(aa);
        p.Children.Add(Ui.Dim($"{Anim.FrameCount} snimok ({Anim.Duration:0.##} s pri {Anim.Fps} fps). Pouzije sa zobrazenie Materialy a svetla sceny; kamera podla klucov, inak aktualny pohlad."));
        bool ok = false;
        p.Children.Add(Dialogs.Buttons(w, "Exportovat", () => { ok = true; w.DialogResult = true; }));
        w.Content = p;
        w.ShowDialog();
        if (!ok) return;
        // Math.Max turns a selection index of -1 into the first entry.
        string format = AnimationExport.Formats[Math.Max(0, fmt.SelectedIndex)].key;
        var (_, _, baseW, baseH) = AnimationExport.Sizes[Math.Max(0, size.SelectedIndex)];
        string background = AnimationExport.Backgrounds[Math.Max(0, bg.SelectedIndex)].key;
        Directory.CreateDirectory(SceneStore.ExportsDir);
        string output;
        if (format == "png")
        {
            var fd = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Priecinok pre snimky",
                InitialDirectory = SceneStore.ExportsDir
            };
            if (fd.ShowDialog(_owner) != true) return;
            // For a PNG sequence, the output is a subfolder named after the sanitized scene name
            // inside the chosen folder.
            output = System.IO.Path.Combine(fd.FolderName, Export.Sanitize(_s.Scene.Name) + "-snimky");
        }
        else
        {
            var sd = new Microsoft.Win32.SaveFileDialog
            {
                Filter = format == "gif" ? "GIF|*.gif" : format == "webm" ? "WebM|*.webm" : "MP4|*.mp4",
                FileName = Export.Sanitize(_s.Scene.Name) + "." + format,
                InitialDirectory = SceneStore.ExportsDir
            };
            if (sd.ShowDialog(_owner) != true) return;
            output = sd.FileName;
        }
        // Playback is stopped before rendering so the timer does not pose the viewport while
        // frames are produced.
        _busy = true;
        Stop();
        try
        {
            var opts = new AnimationExport.Options(format, baseW, baseH, background, aa.IsChecked == true);
            var r = await AnimationExport.RunAsync(_vp, _s.Scene, opts, output, new Progress<string>(_say));
            // Failures while deleting the thumbnail are swallowed so they cannot turn a finished
            // export into an error message.
            try { File.Delete(r.Thumb); } catch { }
            _say($"Exportovane: {r.Path} ({r.Frames} snimok).");
        }
        catch (Exception ex)
        {
            _say("Export zlyhal: " + ex.Message);
            Log.Error("anim", "export", ex.ToString());
        }
        finally
        {
            _busy = false;
            // Ends the export's viewport animation, then ShowTime poses the view again at the
            // slider time, but only if the panel is visible and the animation is not empty.
            _vp.EndAnimation();
            ShowTime(_time.Value);
        }
    }

    /// Posle aktualnu animaciu ako nalepku do ClipCore.
    private async Task ToClipCore()
    {
        if (_busy) return;
        if (_s.Scene.Animation is null || _s.Scene.Animation.IsEmpty) { _say("Animacia je prazdna - zapni otocny stolik, rozlozenie alebo zapis kluce."); return; }
        _busy = true;
        Stop();
        try
        {
            var g = await AnimationExport.ToClipCoreAsync(_vp, _s.Scene, new Progress<string>(_say));
            // DurationUs is in microseconds; dividing by 1e6 shows seconds, for example 4 000 000
            // → "4 s".
            _say($"Poslane do ClipCore: {g.Name} ({g.DurationUs / 1e6:0.#} s) - v ClipCore Kniznica -> Nalepky -> Moje grafiky (zelene platno sa odklucuje).");
        }
        catch (Exception ex)
        {
            _say("Do ClipCore zlyhalo: " + ex.Message);
            Log.Error("anim", "clipcore", ex.ToString());
        }
        finally
        {
            // Cleared in finally so a failed send does not block later exports.
            _busy = false;
            _vp.EndAnimation();
            ShowTime(_time.Value);
        }
    }
}
