/*
 * Shows a three-column window of printable model templates: a category list, a card grid with
 * thumbnails, and a side panel with a large preview and parameter controls. Choosing a category
 * rebuilds the cards. Selecting a card resets the numeric and text parameter dictionaries to the
 * template's defaults and rebuilds the side panel. Parameter edits restart a debounce timer, which
 * re-renders the large preview when it fires. Insertion builds the parts from the current
 * parameters, registers their meshes, creates shared materials and any textures, and adds nodes to
 * the scene in a single edit. The root node's id is returned through InsertedId.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using ClipCore.Services;
using PhotoCore.Editor;
using ThreeDCore.Core;
using Material = ThreeDCore.Core.Material;

namespace ThreeDCore.App;

/// <summary>Galéria tlačiteľných šablón s náhľadom a parametrami.</summary>
public sealed class TemplatesWindow : Window
{
    readonly Session _s;
    readonly WrapPanel _cards = new() { Margin = new Thickness(8) };
    readonly StackPanel _side = new() { Margin = new Thickness(14, 10, 14, 10) };
    readonly Image _big = new() { Width = 360, Height = 270, Stretch = System.Windows.Media.Stretch.Uniform };
    /// <summary>
    /// Starts on the first category, so the constructor's Select call picks that category's first
    /// template; First throws if no template belongs to it.
    /// </summary>
    string _cat = ModelTemplates.Categories[0];
    ModelTemplate? _sel;
    /// <summary>
    /// Current numeric parameter values keyed by parameter key; replaced with a fresh defaults
    /// dictionary on every Select.
    /// </summary>
    Dictionary<string, double> _p = new();
    /// <summary>
    /// Current text parameter values; Select replaces this dictionary in the same way as the
    /// numeric one.
    /// </summary>
    Dictionary<string, string> _t = new();
    /// <summary>
    /// Each parameter change stops and restarts this timer, so only a pause of 180 ms in slider or
    /// text input triggers one RenderBig.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(180) };

    /// <summary>ID koreňového uzla po vložení (null = nič sa nevložilo).</summary>
    public string? InsertedId { get; private set; }

    public TemplatesWindow(Window owner, Session s)
    {
        _s = s;
        Owner = owner;
        Title = "Sablony modelov";
        Width = 1180;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Ui.Brush("Bg");
        Foreground = Ui.Brush("Text");
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400) });
        var cats = new StackPanel { Margin = new Thickness(10) };
        cats.Children.Add(Ui.Header("Kategorie"));
        foreach (var c in ModelTemplates.Categories)
        {
            var b = new Button { Content = c, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 2, 0, 2), Tag = c };
            // Changing the category rebuilds the cards and recolors the buttons, but it keeps the
            // current selection and side panel.
            b.Click += (_, _) => { _cat = c; ShowCards(); MarkCats(cats); };
            cats.Children.Add(b);
        }
        cats.Children.Add(Ui.Dim("Sablony su pripravene na tlac (mm, spodok na podlozke). Casti maju vlastny filament - s MMU3 sa vytlacia farebne."));
        MarkCats(cats);
        Grid.SetColumn(cats, 0);
        grid.Children.Add(cats);
        var scroll = new ScrollViewer { Content = _cards, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Ui.Brush("Surface") };
        Grid.SetColumn(scroll, 1);
        grid.Children.Add(scroll);
        var side = new ScrollViewer { Content = _side, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(side, 2);
        grid.Children.Add(side);
        Content = grid;
        _debounce.Tick += (_, _) => { _debounce.Stop(); RenderBig(); };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        ShowCards();
        // Selecting here builds the side panel and the large preview before the window is first
        // shown.
        Select(ModelTemplates.All.First(t => t.Category == _cat));
    }

    void MarkCats(StackPanel cats)
    {
        // Buttons carry their category in Tag, so the highlight is matched by value rather than by
        // button reference.
        foreach (var b in cats.Children.OfType<Button>())
            b.Background = (string?)b.Tag == _cat ? Ui.Brush("Accent") : Ui.Brush("SurfaceHigh");
    }

    void ShowCards()
    {
        _cards.Children.Clear();
        foreach (var t in ModelTemplates.All.Where(t => t.Category == _cat).ToList())
        {
            var img = new Image { Width = 170, Height = 128, Stretch = System.Windows.Media.Stretch.Uniform };
            var sp = new StackPanel();
            sp.Children.Add(new Border { Background = Ui.Brush("SurfaceHigh"), CornerRadius = new CornerRadius(6), Child = img });
            sp.Children.Add(new TextBlock
            {
                Text = t.Name,
                Margin = new Thickness(2, 6, 2, 0),
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            var card = new Border
            {
                Child = sp,
                Width = 186,
                Padding = new Thickness(8),
                Margin = new Thickness(6),
                CornerRadius = new CornerRadius(8),
                Background = Ui.Brush("Bg"),
                Cursor = Cursors.Hand,
                ToolTip = t.Description,
                Tag = t.Id
            };
            card.MouseLeftButtonUp += (_, _) => Select(t);
            // The first click of a double-click has already selected the template through
            // MouseLeftButtonUp; on the second press it is selected again and inserted
            // immediately.
            card.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) { Select(t); Insert(); } };
            _cards.Children.Add(card);
            // náhľad sa generuje až na pozadí, aby sa okno otvorilo hneď
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() =>
            {
                try { img.Source = Render(t.Build(t.Defaults(), t.TextDefaults(), Ctx()), 340, 256); }
                catch (Exception ex) { Log.Error("templates", "nahlad " + t.Id, ex.ToString()); }
            }));
        }
        MarkCard();
    }

    void MarkCard()
    {
        // Cards carry the template Id in Tag. Every card keeps a 2 px border so that selection
        // changes only the color, and the layout does not shift.
        foreach (Border b in _cards.Children.OfType<Border>())
        {
            b.BorderThickness = new Thickness(2);
            b.BorderBrush = _sel != null && (string?)b.Tag == _sel.Id ? Ui.Brush("Accent") : System.Windows.Media.Brushes.Transparent;
        }
    }

    /// <summary>
    /// A new context is created for every build, with TextMesh.Build supplying the geometry for
    /// text parameters.
    /// </summary>
    static TemplateContext Ctx() => new() { TextBuilder = TextMesh.Build };

    void Select(ModelTemplate t)
    {
        _sel = t;
        _p = t.Defaults();
        _t = t.TextDefaults();
        MarkCard();
        // A WPF element can have only one parent. The shared _big image is therefore detached from
        // the previous panel's Border before it is placed into the new one.
        if (_big.Parent is Border oldHost) oldHost.Child = null;
        _side.Children.Clear();
        _side.Children.Add(new TextBlock { Text = t.Name, FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        _side.Children.Add(new Border { Background = Ui.Brush("Surface"), CornerRadius = new CornerRadius(8), Child = _big, Margin = new Thickness(0, 4, 0, 8) });
        _side.Children.Add(Ui.Dim(t.Description));
        if (t.Params.Count > 0)
        {
            _side.Children.Add(Ui.Header("Parametre"));
            foreach (var p in t.Params)
            {
                if (p.IsText)
                    _side.Children.Add(Ui.TextRow(p.Label, _t[p.Key], v => { _t[p.Key] = v; _debounce.Stop(); _debounce.Start(); }));
                else
                {
                    // Slider step follows the parameter range: a range of 0–100 steps by 1, 0–10
                    // by 0.5, and 0–2 by 0.05.
                    double step = p.Max - p.Min > 50 ? 1 : p.Max - p.Min > 5 ? 0.5 : 0.05;
                    _side.Children.Add(Ui.SliderRow(p.Label, p.Min, p.Max, p.Default,
                        (v, _) => { _p[p.Key] = v; _debounce.Stop(); _debounce.Start(); },
                        v => v.ToString("0.##", CultureInfo.InvariantCulture), step));
                }
            }
        }
        // The Name "Info" is how RenderBig finds this block again to fill in the dimensions and
        // statistics.
        var info = new TextBlock { Style = Ui.Style("Dim"), FontSize = 11, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap, Name = "Info" };
        _side.Children.Add(info);
        var insert = Ui.Btn("Vlozit do sceny", Insert, true, "Dvojklik na kartu robi to iste");
        insert.Margin = new Thickness(0, 12, 0, 0);
        insert.HorizontalAlignment = HorizontalAlignment.Left;
        _side.Children.Add(insert);
        RenderBig();
    }

    void RenderBig()
    {
        // Rebuilds the parts from the current _p and _t, renders them at 720x540 for the 360x270
        // image, and updates the info line.
        if (_sel == null) return;
        try
        {
            var parts = _sel.Build(_p, _t, Ctx());
            _big.Source = Render(parts, 720, 540);
            // rozmery a pocet castok
            var b = _side.Children.OfType<TextBlock>().LastOrDefault(x => x.Name == "Info");
            if (b != null)
            {
                var (mn, mx) = Bounds(parts);
                var size = mx - mn;
                // Lists the overall size in mm from the world-space bounds, the part count, the
                // total triangles, and the distinct extruder numbers in ascending order.
                b.Text = $"{size.X:0} x {size.Y:0} x {size.Z:0} mm, {parts.Count} cast(i), {parts.Sum(p => p.Mesh.TriangleCount):N0} trojuholnikov, filamenty {string.Join(", ", parts.Select(p => p.Extruder).Distinct().OrderBy(x => x))}";
            }
        }
        catch (Exception ex) { Log.Error("templates", "nahlad " + _sel.Id, ex.ToString()); }
    }

    void Insert()
    {
        if (_sel == null) return;
        try
        {
            InsertedId = InsertInto(_s, _sel, _p, _t, Ctx());
            // Setting DialogResult closes a window opened with ShowDialog. If insertion throws,
            // InsertedId stays null and the window stays open with a message box.
            DialogResult = true;
        }
        catch (Exception ex) { Log.Error("templates", "vlozit " + _sel.Id, ex.ToString()); MessageBox.Show(this, ex.Message, "Sablona"); }
    }

    /// <summary>
    /// Composes each part's local matrix with its parent's world matrix. A parent's entry must
    /// already be filled, so a parent index has to be lower than the child's; Parent below zero
    /// marks a root.
    /// </summary>
    static System.Numerics.Matrix4x4[] Worlds(List<TemplatePart> parts)
    {
        var w = new System.Numerics.Matrix4x4[parts.Count];
        for (int i = 0; i < parts.Count; i++)
        {
            var local = new Node { Position = parts[i].Position, RotationDeg = parts[i].RotationDeg }.LocalMatrix;
            w[i] = parts[i].Parent >= 0 ? local * w[parts[i].Parent] : local;
        }
        return w;
    }

    /// <summary>
    /// Transforms every mesh vertex into world space and keeps the per-axis minimum and maximum.
    /// With no vertices the result stays at float.MaxValue and float.MinValue.
    /// </summary>
    static (System.Numerics.Vector3 Min, System.Numerics.Vector3 Max) Bounds(List<TemplatePart> parts)
    {
        var worlds = Worlds(parts);
        var mn = new System.Numerics.Vector3(float.MaxValue);
        var mx = new System.Numerics.Vector3(float.MinValue);
        for (int i = 0; i < parts.Count; i++)
            foreach (var p in parts[i].Mesh.Positions)
            {
                var w = System.Numerics.Vector3.Transform(p, worlds[i]);
                mn = System.Numerics.Vector3.Min(mn, w);
                mx = System.Numerics.Vector3.Max(mx, w);
            }
        return (mn, mx);
    }

    /// <summary>Náhľad ako WPF BitmapSource — šikmý pohľad, zjednodušené materiály bez PBR.</summary>
    public static BitmapSource Render(List<TemplatePart> parts, int w, int h)
    {
        var worlds = Worlds(parts);
        var (mn, mx) = Bounds(parts);
        var center = (mn + mx) / 2f;
        // Half the bounding-box diagonal serves as the model radius, with a floor of 1 so that a
        // tiny or flat model still gets a usable camera distance.
        float radius = MathF.Max(1f, (mx - mn).Length() / 2f);
        var vp = new Viewport3D();
        var dir = new Vector3D(0.62, -0.72, 0.42);
        dir.Normalize();
        // kameru vzdiali tak, aby polomer modelu vliezol do vertikálneho zorného uhla odvodeného zo 40° horizontálneho FOV
        double fov = 2.0 * Math.Atan(Math.Tan(Math.PI / 180 * 20) * h / w);
        double dist = radius / Math.Sin(fov / 2) * 1.02;
        var c = new Point3D(center.X, center.Y, center.Z);
        // The camera looks back along -dir toward the center with Z up. The near plane scales with
        // distance but never drops below 0.5.
        vp.Camera = new PerspectiveCamera(c + dir * dist, -dir, new Vector3D(0, 0, 1), 40) { NearPlaneDistance = Math.Max(0.5, dist / 200), FarPlaneDistance = dist * 10 };
        var lights = new Model3DGroup();
        lights.Children.Add(new AmbientLight(System.Windows.Media.Color.FromRgb(70, 72, 80)));
        lights.Children.Add(new DirectionalLight(System.Windows.Media.Color.FromRgb(230, 228, 220), new Vector3D(-0.5, 0.6, -0.8)));
        lights.Children.Add(new DirectionalLight(System.Windows.Media.Color.FromRgb(90, 100, 130), new Vector3D(0.7, -0.2, -0.3)));
        vp.Children.Add(new ModelVisual3D { Content = lights });
        for (int i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            // Parts with an unknown material id fall back to the second preset, and a part's own
            // Color overrides the preset color.
            var preset = Materials.Presets.FirstOrDefault(x => x.Id == part.Material) ?? Materials.Presets[1];
            var col = Viewport.ParseColor(part.Color ?? preset.Color);
            var group = new MaterialGroup();
            // Opacity is clamped to 0.2–1, so no part renders fully invisible; an opacity of 0.5
            // gives alpha 128.
            byte a = (byte)Math.Round(255 * Math.Clamp(preset.Opacity, 0.2, 1));
            group.Children.Add(new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(a,
                (byte)(col.R * (1 - preset.Metallic * 0.5)), (byte)(col.G * (1 - preset.Metallic * 0.5)), (byte)(col.B * (1 - preset.Metallic * 0.5))))));
            if (preset.Roughness < 0.6)
                group.Children.Add(new SpecularMaterial(new SolidColorBrush(preset.Metallic > 0.5 ? col : Color.FromRgb(200, 200, 200)), 20 + (1 - preset.Roughness) * 60));
            if (preset.Emissive > 0)
                group.Children.Add(new EmissiveMaterial(new SolidColorBrush(Color.FromArgb((byte)(255 * preset.Emissive), col.R, col.G, col.B))));
            // The same material is used on back faces, so open or inward-facing geometry still
            // renders visibly.
            var m = new GeometryModel3D(Viewport.Build(part.Mesh, 0f), group) { BackMaterial = group, Transform = new MatrixTransform3D(Viewport.ToWpf(worlds[i])) };
            vp.Children.Add(new ModelVisual3D { Content = m });
        }
        var host = new Border { Width = w, Height = h, Background = System.Windows.Media.Brushes.Transparent, Child = vp };
        // The Border is never shown on screen, so it is measured and arranged by hand before
        // RenderTargetBitmap captures it at 96 DPI.
        host.Measure(new System.Windows.Size(w, h));
        host.Arrange(new Rect(0, 0, w, h));
        host.UpdateLayout();
        var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(host);
        // Freezing makes the bitmap read-only, so it can be assigned to Image sources like the
        // cached thumbnails.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>Vloží naparametrovanú šablónu do scény vedľa existujúcich objektov, so zdieľanými materiálmi
    /// a vygenerovanými textúrami. Vráti ID koreňového uzla.</summary>
    public static string InsertInto(Session s, ModelTemplate t, Dictionary<string, double> p, Dictionary<string, string> txt, TemplateContext ctx)
    {
        var parts = t.Build(p, txt, ctx);
        // An empty result is rejected before any mesh is registered or any scene edit is made.
        if (parts.Count == 0) throw new InvalidOperationException("Sablona nevytvorila ziadnu geometriu.");
        // Each mesh gets a new id and is registered before the edit, so the nodes created inside
        // the edit can reference it by MeshId.
        foreach (var part in parts) { part.Mesh.Id = Editing.NewId(); s.RegisterMesh(part.Mesh); }
        var (mn, _) = Bounds(parts);
        float shiftX = 0;
        var sceneBounds = Editing.SceneBounds(s.Scene);
        // The shift applies only when the scene already has a node with a mesh. Example: scene max
        // X 50 and template min X -20 give a shift of 80, which places the new model's left edge
        // 10 mm to the right of the scene.
        if (sceneBounds != null && s.Scene.Nodes.Any(n => n.MeshId != null))
            shiftX = sceneBounds.Value.max.X + 10 - mn.X;
        var tex = new Dictionary<string, string?>();
        foreach (var part in parts)
        {
            var preset = Materials.Presets.FirstOrDefault(x => x.Id == part.Material) ?? Materials.Presets[1];
            string key = preset.Id + "|" + (part.Color ?? preset.Color);
            // A texture is generated at most once per preset-and-color combination, and presets
            // without a texture map to null. This happens before the edit and writes the file to
            // the scene's texture path.
            if (!tex.ContainsKey(key))
            {
                string? tx = null;
                if (preset.Texture != null)
                {
                    tx = "textures/" + preset.Texture + "-" + Editing.NewId() + ".png";
                    Materials.Generate(preset.Texture, part.Color ?? preset.Color, SceneStore.TexturePath(s.Scene, tx));
                }
                tex[key] = tx;
            }
        }
        // The edit callback fills this in; it is read after s.Edit returns.
        string rootId = "";
        s.Edit("Sablona " + t.Name, sc =>
        {
            var ids = new string[parts.Count];
            var matIds = new Dictionary<string, string>();
            for (int i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                var preset = Materials.Presets.FirstOrDefault(x => x.Id == part.Material) ?? Materials.Presets[1];
                string key = preset.Id + "|" + (part.Color ?? preset.Color);
                // Parts that share a preset and color share one new Material, so a template with
                // several same-colored parts adds only one material.
                if (!matIds.TryGetValue(key, out var mid))
                {
                    var m = new Material
                    {
                        Id = Editing.NewId(), Name = preset.Name, Color = part.Color ?? preset.Color,
                        Metallic = preset.Metallic, Roughness = preset.Roughness, Opacity = preset.Opacity,
                        Emissive = preset.Emissive, Texture = tex[key], TileMm = preset.TileMm
                    };
                    sc.Materials.Add(m);
                    matIds[key] = mid = m.Id;
                }
                var node = new Node
                {
                    Id = Editing.NewId(), Name = i == 0 ? t.Name : part.Name, MeshId = part.Mesh.Id, MaterialId = mid,
                    ParentId = part.Parent >= 0 ? ids[part.Parent] : null,
                    Extruder = Math.Clamp(part.Extruder, 1, 5),
                    Position = part.Parent < 0 ? part.Position + new System.Numerics.Vector3(shiftX, 0, -mn.Z) : part.Position,
                    RotationDeg = part.RotationDeg
                };
                ids[i] = node.Id;
                sc.Nodes.Add(node);
            }
            rootId = ids[0];
        });
        // The inserted root is selected in the session once the edit has finished.
        s.Select(rootId);
        return rootId;
    }
}
