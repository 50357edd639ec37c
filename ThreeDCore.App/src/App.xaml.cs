/*
 * Starts the WPF application. It first sets up the shared services: version, logging, asset
 * directory, slicer path, crash handling and the scene store. It then reads the command-line
 * switches, and each windowless batch mode either finishes with an exit code or falls through to
 * the next check. The `--gcode` switch opens a viewer whose closing ends the run. With no matching
 * mode, the hub window opens, optionally loading a file, stored scene or demo. Export and slice
 * share a local helper that loads a scene or imports a package and deletes any imported copy
 * afterwards. The static demo builders create and save sample scenes through a `Session`; the
 * samples mode, the animation export and the hub options reuse them.
 */
using System.Numerics;
using System.Windows;
using ClipCore.Services;
using ThreeDCore.Core;

namespace ThreeDCore.App
{
    public partial class App : Application
    {
        /// <summary>Verzia aplikácie.</summary>
        public static string Version => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

        /// <summary>Interné číslo buildu pre aktualizácie.</summary>
        public static int Build { get { var v = typeof(App).Assembly.GetName().Version ?? new System.Version(0, 0, 0); return v.Major * 10000 + v.Minor * 100 + v.Build; } }

        /// <summary>Adresár assets vedľa aplikácie.</summary>
        public static string AssetsDir => Path.Combine(AppContext.BaseDirectory, "assets");

        /// <summary>Vzdialená verzia, ak je dostupná novšia; inak null. Načíta sa v štarte na pozadí.</summary>
        public static RemoteVersion? UpdateAvailable { get; private set; }

        /// <summary>Vyvolá sa v hlavnom vlákne, keď skončí kontrola aktualizácie.</summary>
        public static event Action? UpdateChecked;

        /// <summary>Nastavenia aplikácie.</summary>
        public static Settings Settings { get; } = Settings.Load();

        /// <summary>
        /// Shared setup runs first, then each batch switch is tested in a fixed order. The first
        /// switch that is present and followed by enough arguments runs, calls `Shutdown` and
        /// returns, so no later mode and no hub window start. A switch with too few arguments is
        /// skipped, and control continues to the later checks and finally the hub.
        /// </summary>
        void App_Startup(object sender, StartupEventArgs e)
        {
            string[] args = e.Args;
            // With CLIPCORE_SOFT set to "1", WPF rendering switches to software for the whole
            // process; it is set here before any window is created.
            if (Environment.GetEnvironmentVariable("CLIPCORE_SOFT") == "1")
                System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

            // Identity values for the shared services are assigned before logging starts and
            // before the background update check reads them.
            Device.Version = "3DCore " + Version;
            Device.Build = Build;
            Update.VersionUrl = "https://updates.example/downloads/clipcore/version-3dcore.json";
            // Any of these switches turns logging off, even if that mode is then skipped for lack
            // of arguments. `--gcode` and the demo switches are not listed, so those runs log
            // normally.
            bool headlessArg = args.Contains("--samples") || args.Contains("--anim-export") || args.Contains("--export") || args.Contains("--slice") || args.Contains("--litho") || args.Contains("--svg") || args.Contains("--templates") || args.Contains("--thread-test") || args.Contains("--fillet");
            // CLIPCORE_NOLOG set to "1" also turns logging off for interactive runs.
            Log.Enabled = !headlessArg && Environment.GetEnvironmentVariable("CLIPCORE_NOLOG") != "1";
            if (!headlessArg) Log.Start();

            PhotoCore.Editor.PhotoCoreApi.Configure(AssetsDir);

            // The slicer executable path comes from the settings loaded in the static initializer,
            // before `--slice` below may need it.
            ThreeDCore.Core.Prusa.ExePath = Settings.PrusaSlicerPath;

            // Exceptions raised on the UI dispatcher are logged, shown in a message box and marked
            // handled, so the application keeps running after them.
            DispatcherUnhandledException += (_, ex) =>
            {
                Log.Crash("neosetrena vynimka", ex.Exception);
                MessageBox.Show(ex.Exception.Message, "3DCore - chyba");
                ex.Handled = true;
            };
            // The scenes directory must exist before any mode below loads, saves, imports or
            // deletes a scene.
            Directory.CreateDirectory(SceneStore.ScenesDir);

            // bez okna pre CI: načítať scénu (alebo balík .3dcore), vykonať a skončiť, ukončovací kód podá zlyhanie
            static int headless(string sceneRef, Action<Scene> op)
            {
                // Exit code contract: 0 on success, 2 when the scene cannot be found, and 1 for
                // any exception, including one thrown by the operation.
                try
                {
                    // A path ending in ".3dcore" (any case) is imported as a package, which adds a
                    // temporary scene to the store. Any other argument is loaded as a stored scene
                    // reference.
                    bool temp = sceneRef.EndsWith(".3dcore", StringComparison.OrdinalIgnoreCase);
                    var scene = temp ? SceneStore.ImportPackage(sceneRef) : SceneStore.Load(sceneRef);
                    if (scene is null) { Console.Error.WriteLine("scena nenajdena"); return 2; }
                    // The finally block removes the imported copy even when the operation throws;
                    // the exception then reaches the outer catch and yields 1. Scenes loaded by
                    // reference are left in the store.
                    try { op(scene); }
                    finally { if (temp) SceneStore.Delete(scene.Id); }
                    return 0;
                }
                catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
            }

            // `--export <scene> <output>`: `ei + 2 < args.Length` guarantees both values. For
            // example, {"--export","a","b.3mf"} gives ei=0 and 2<3.
            int ei = Array.IndexOf(args, "--export");
            if (ei >= 0 && ei + 2 < args.Length)
            {
                Shutdown(headless(args[ei + 1], scene =>
                {
                    Export.Write(new Session(scene), args[ei + 2], false);
                    Console.Error.WriteLine("export -> " + args[ei + 2]);
                }));
                return;
            }
            int si = Array.IndexOf(args, "--slice");
            if (si >= 0 && si + 2 < args.Length)
            {
                Shutdown(headless(args[si + 1], scene =>
                {
                    // The wait below blocks the UI thread. Running the slice through `Task.Run`
                    // keeps its continuations off that thread while it waits for the result.
                    var result = System.Threading.Tasks.Task.Run(() => Export.SliceAsync(new Session(scene), args[si + 2])).GetAwaiter().GetResult();
                    Console.Error.WriteLine(result.Ok ? $"G-code {result.GcodePath}: {result.Time}, {result.FilamentG:0.#} g" : "chyba: " + result.Error + "\n" + result.Log);
                    // After printing the error and the slicer log, a failed slice is rethrown so
                    // the helper reports exit code 1.
                    if (!result.Ok) throw new Exception(result.Error);
                }));
                return;
            }

            // `--samples <dir>`: each demo scene is written both as a .3dcore package and as a
            // copy of its stored folder under dir/scenes/<id>. The stored scene is then deleted so
            // the demos do not stay in the local store.
            int sm = Array.IndexOf(args, "--samples");
            if (sm >= 0 && sm + 1 < args.Length)
            {
                try
                {
                    string dir = args[sm + 1];
                    Directory.CreateDirectory(Path.Combine(dir, "scenes"));
                    // Every builder saves its scene into the store, which is why its folder can be
                    // copied and must be deleted afterwards.
                    var demos = new[] { (DemoScene(), "ukazka-filamenty"), (DemoM4Scene(), "ukazka-skrutky-a-podpory"), (DemoM5Scene(), "ukazka-materialy-a-animacia"), (DemoTemplatesScene(), "ukazka-sablony") };
                    foreach (var (scene, baseName) in demos)
                    {
                        SceneStore.ExportPackage(scene, Path.Combine(dir, baseName + ".3dcore"));
                        CopyDir(SceneStore.SceneDir(scene.Id), Path.Combine(dir, "scenes", scene.Id));
                        SceneStore.Delete(scene.Id);
                        Console.Error.WriteLine("ukazka " + scene.Name);
                    }
                    Shutdown(0);
                }
                catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); Shutdown(1); }
                return;
            }

            // stl -> zaoblený stl + overenie uzavretosti, bez okna
            int fi = Array.IndexOf(args, "--fillet");
            // `--fillet <in.stl> <radius token> <out.stl>` needs three values after the switch.
            if (fi >= 0 && fi + 3 < args.Length)
            {
                try
                {
                    var m = Stl.Read(args[fi + 1]);
                    // "2dnu" = len dnu, "1.5" (bez príznaku) = len von, "2oboje" = von aj dnu
                    string tok = args[fi + 2].ToLowerInvariant();
                    // Token examples: "2dnu" gives inward only with r=2. "1.5" gives outward only
                    // with r=1.5. "2oboje" gives both directions with r=2. Because the token is
                    // lowercased first, the suffix case does not matter.
                    bool dnu = tok.EndsWith("dnu") || tok.EndsWith("oboje");
                    bool von = !tok.EndsWith("dnu");
                    // The suffixes are removed and a comma is turned into a dot before invariant
                    // parsing, so "1,5" parses as 1.5.
                    float r = float.Parse(tok.Replace("dnu", "").Replace("oboje", "").Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    var rounded = Fillet.Round(m, r, von, dnu);
                    // The closedness check runs on the rounded mesh. Exit code 3 signals an open
                    // result, which keeps it apart from 1 for exceptions.
                    var check = rounded.Check();
                    Stl.Write(rounded, args[fi + 3]);
                    // `LastUnbalanced` is static and read right after `Round`, so it reflects this
                    // call only.
                    Console.Error.WriteLine($"zaoblene r={r} ({(von ? "von" : "")}{(dnu ? " dnu" : "")}): {m.TriangleCount} -> {rounded.TriangleCount} trojuholnikov, {sw.ElapsedMilliseconds} ms, uzavrete: {check.Closed} (open {check.OpenEdges}, bad {check.BadEdges}), nevyvazene stlpce {Fillet.LastUnbalanced}");
                    Shutdown(check.Closed ? 0 : 3);
                }
                catch (Exception ex) { Console.Error.WriteLine("chyba: " + ex.Message); Shutdown(1); }
                return;
            }

            // `--thread-test <dir>`: builds a plain 30x30x20 box and the same box with an M8
            // threaded hole. Each is exported as a package and as 3MF, then removed from the
            // store.
            int ti = Array.IndexOf(args, "--thread-test");
            if (ti >= 0 && ti + 1 < args.Length)
            {
                try
                {
                    string dir = args[ti + 1];
                    Directory.CreateDirectory(dir);
                    foreach (bool zavit in new[] { false, true })
                    {
                        var ses = new Session(Editing.CreateScene(zavit ? "kocka-zavit" : "kocka"));
                        var kocka = ses.AddPrimitive(new Primitive { Kind = "box", Width = 30, Depth = 30, Height = 20 }, "Kocka");
                        if (zavit)
                        {
                            // `AddThreadHole` reports failure by returning a message. A non-null
                            // message is turned into an exception, so the run ends with exit code
                            // 1.
                            var err = MeshTools.AddThreadHole(ses, kocka.Id, "M8", 15, 0.3, EditorWindow.IsoSizes);
                            if (err is not null) throw new Exception(err);
                        }
                        ses.Save();
                        SceneStore.ExportPackage(ses.Scene, Path.Combine(dir, ses.Scene.Name + ".3dcore"));
                        Export.Write(ses, Path.Combine(dir, ses.Scene.Name + ".3mf"), true);
                        Console.Error.WriteLine($"{ses.Scene.Name}: {ses.Scene.Nodes.Count} uzlov");
                        SceneStore.Delete(ses.Scene.Id);
                    }
                    Shutdown(0);
                }
                catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); Shutdown(1); }
                return;
            }

            // `--templates <dir> [id]`: each template, or only the one with the given id, produces
            // a 480x360 PNG preview, a 3MF and a package. An unknown id produces no files and
            // still exits with 0.
            int ti2 = Array.IndexOf(args, "--templates");
            if (ti2 >= 0 && ti2 + 1 < args.Length)
            {
                try
                {
                    string dir = args[ti2 + 1];
                    Directory.CreateDirectory(dir);
                    // voliteľný druhý argument zúži výstup na jednu šablónu
                    string? only = ti2 + 2 < args.Length ? args[ti2 + 2] : null;
                    foreach (var t in ModelTemplates.All.Where(x => only is null || x.Id == only))
                    {
                        // A fresh context is created for every template, so nothing is shared
                        // between them.
                        var ctx = new TemplateContext { TextBuilder = TextMesh.Build };
                        // The preview and the inserted model are both built from the template's
                        // default values, so the PNG matches the exported model.
                        var img = TemplatesWindow.Render(t.Build(t.Defaults(), t.TextDefaults(), ctx), 480, 360);
                        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(img));
                        using (var fs = File.Create(Path.Combine(dir, t.Id + ".png"))) encoder.Save(fs);
                        var ses = new Session(Editing.CreateScene(t.Name));
                        TemplatesWindow.InsertInto(ses, t, t.Defaults(), t.TextDefaults(), ctx);
                        // The 3MF is written from the session before saving, and the package is
                        // exported after saving. The stored scene is deleted at the end of each
                        // pass.
                        Export.Write(ses, Path.Combine(dir, t.Id + ".3mf"), false);
                        ses.Save();
                        SceneStore.ExportPackage(ses.Scene, Path.Combine(dir, t.Id + ".3dcore"));
                        Console.Error.WriteLine($"{t.Id}: {ses.Scene.Nodes.Count} uzlov, {ses.Scene.Materials.Count} materialov");
                        SceneStore.Delete(ses.Scene.Id);
                    }
                    Shutdown(0);
                }
                catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); Shutdown(1); }
                return;
            }

            // `--anim-export <out> [w h]` renders the M5 demo scene.
            int ai = Array.IndexOf(args, "--anim-export");
            if (ai >= 0 && ai + 1 < args.Length)
            {
                string outFile = args[ai + 1];
                // A custom size applies only when both width and height follow (`ai + 3 <
                // args.Length`); otherwise the size is 640x360. For example, "--anim-export a.webm
                // 800" still renders at 640x360. A non-numeric value falls back for that dimension
                // alone.
                int w = ai + 3 < args.Length && int.TryParse(args[ai + 2], out int pw) ? pw : 640;
                int h = ai + 3 < args.Length && int.TryParse(args[ai + 3], out int ph) ? ph : 360;
                // The export is asynchronous and uses a viewport, so it is queued on the
                // dispatcher and startup returns at once. The process keeps running until the
                // queued code calls `Shutdown`.
                Dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        var ses = new Session(DemoM5Scene());
                        var vp = new Viewport { MaterialView = true };
                        vp.Bind(ses); vp.Fit();
                        // The format is taken from the output extension. "webm" gets a transparent
                        // background and every other format uses the scene background.
                        string fmt = Path.GetExtension(outFile).TrimStart('.').ToLowerInvariant();
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        var res = await AnimationExport.RunAsync(vp, ses.Scene, new AnimationExport.Options(fmt, w, h, fmt == "webm" ? "transparent" : "scene", false), outFile, new Progress<string>(_ => { }));
                        // The result may be a folder or a single file; for a file, its size is
                        // printed in kB.
                        Console.Error.WriteLine($"animacia {res.Frames} snimok {w}x{h} za {sw.Elapsed.TotalSeconds:0.#} s -> {res.Path} ({(Directory.Exists(res.Path) ? "priecinok" : new FileInfo(res.Path).Length / 1024 + " kB")}), nahlad {res.Thumb}");
                        Shutdown(0);
                    }
                    catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); Shutdown(1); }
                });
                return;
            }

            // `--litho <image> <width mm> <out.stl>`: the width is parsed with the invariant
            // culture, so "80.5" reads the same on any system locale.
            int li = Array.IndexOf(args, "--litho");
            if (li >= 0 && li + 3 < args.Length)
            {
                try
                {
                    double wmm = double.Parse(args[li + 2], System.Globalization.CultureInfo.InvariantCulture);
                    var mesh = ImportArt.Lithophane(args[li + 1], new Lithophane.Options { WidthMm = wmm });
                    Stl.Write(mesh, args[li + 3]);
                    var (mn, mx) = mesh.Bounds();
                    Console.Error.WriteLine($"litofan {mesh.TriangleCount} trojuholnikov, {mx.X - mn.X:0.#} x {mx.Y - mn.Y:0.#} x {mx.Z:0.##} mm, uzavrety={mesh.Check().Closed} -> {args[li + 3]}");
                }
                catch (Exception ex) { Console.Error.WriteLine(ex.Message); Shutdown(1); return; }
                // The catch shuts down with 1 and returns itself, so only a successful run reaches
                // this exit code 0.
                Shutdown(0);
                return;
            }

            // SVG -> vytiahnutý rovinný tvar v STL
            int vi = Array.IndexOf(args, "--svg");
            // This mode needs four values: the SVG, the width in mm, the extrusion height in mm and
            // the output STL.
            if (vi >= 0 && vi + 4 < args.Length)
            {
                try
                {
                    // Both sizes are parsed invariantly. `widthMm` goes to the SVG import, and
                    // `heightMm`, narrowed to float, goes to `Extrude`.
                    double widthMm = double.Parse(args[vi + 2], System.Globalization.CultureInfo.InvariantCulture);
                    double heightMm = double.Parse(args[vi + 3], System.Globalization.CultureInfo.InvariantCulture);
                    var mesh = Primitives.Extrude(ImportArt.SvgFlat(args[vi + 1], widthMm), (float)heightMm);
                    Stl.Write(mesh, args[vi + 4]);
                    var (mn, mx) = mesh.Bounds();
                    Console.Error.WriteLine($"svg {mesh.TriangleCount} trojuholnikov, {mx.X - mn.X:0.#} x {mx.Y - mn.Y:0.#} x {mx.Z - mn.Z:0.##} mm, uzavrety={mesh.Check().Closed} -> {args[vi + 4]}");
                }
                catch (Exception ex) { Console.Error.WriteLine(ex.Message); Shutdown(1); return; }
                Shutdown(0);
                return;
            }

            int gi = Array.IndexOf(args, "--gcode");
            if (gi >= 0 && gi + 2 < args.Length)
            {
                var scene = args[gi + 1].EndsWith(".3dcore", StringComparison.OrdinalIgnoreCase) ? SceneStore.ImportPackage(args[gi + 1]) : SceneStore.Load(args[gi + 1]);
                if (scene is null || !File.Exists(args[gi + 2])) { Console.Error.WriteLine("scena alebo G-code nenajdeny"); Shutdown(2); return; }
                // The layer count is printed before the viewer opens, so it appears even if the
                // window fails to show.
                var layers = Gcode.Read(args[gi + 2]);
                Console.Error.WriteLine($"vrstiev: {layers.Count}");
                // The owner is never shown and would keep the application alive, so closing the
                // viewer ends the run.
                var viewer = new GcodeWindow(new Window(), scene, args[gi + 2], layers);
                viewer.Closed += (_, _) => Shutdown(0);
                viewer.Show();
                return;
            }

            // inak sa otvorí úvodné okno
            var hub = new HubWindow();
            // The hub is shown before the update check starts, and the check is not awaited, so
            // startup never waits on the network.
            hub.Show();
            _ = CheckUpdateAsync(); // na pozadí po spustení, nič sa nečaká

            // An existing file argument that is not a switch wins over every demo switch. Each
            // later option is tried only if the earlier ones did not apply; for example,
            // "--demo-m4 --demo" opens only the M4 demo.
            string? path = args.FirstOrDefault(a => !a.StartsWith("--") && File.Exists(a));
            if (path is not null) { hub.OpenFile(path); return; }
            if (args.Contains("--demo-m4")) { hub.OpenScene(DemoM4Scene()); return; }
            int os = Array.IndexOf(args, "--open-scene");
            // If the stored scene cannot be loaded, control falls through to the remaining
            // switches.
            if (os >= 0 && os + 1 < args.Length && SceneStore.Load(args[os + 1]) is Scene opened) { hub.OpenScene(opened); return; }
            // The editor flag is set before the scene opens, and the static flag stays set for the
            // rest of the process.
            if (args.Contains("--templates-ui")) { EditorWindow.StartWithTemplates = true; hub.OpenScene(DemoTemplatesScene()); return; }
            if (args.Contains("--demo-m5")) { EditorWindow.StartWithAnimation = true; hub.OpenScene(DemoM5Scene()); return; }
            if (args.Contains("--demo")) hub.OpenDemo();
        }

        /// <summary>
        /// `UpdateAvailable` holds the remote version only when a newer one is reported, otherwise
        /// null. `UpdateChecked` is raised through the dispatcher so its subscribers run on the UI
        /// thread. No event is raised if no application instance exists.
        /// </summary>
        static async Task CheckUpdateAsync()
        {
            var (remote, hasUpdate) = await Update.CheckAsync();
            UpdateAvailable = hasUpdate ? remote : null;
            Application.Current?.Dispatcher.BeginInvoke(() => UpdateChecked?.Invoke());
        }

        // ukážka skrutky, matice, pružiny, rúry a stĺpa s ramenom s vytiahnutou hornou plochou a podperami
        public static Scene DemoM4Scene()
        {
            // Builds an M8 primitive from the ISO table. A nut takes the table thickness and a 0.2
            // bevel; any other kind uses `len` as height and the head height as depth. `First`
            // throws if the table has no M8 entry.
            static Primitive Iso(string kind, double len)
            {
                var sizes = EditorWindow.IsoSizes.First(x => x.Name == "M8");
                var p = new Primitive { Kind = kind, Radius = sizes.Nominal / 2, Pitch = sizes.Pitch, Width = sizes.AcrossFlats, Segments = 48 };
                if (kind == "nut") { p.Height = sizes.Thickness; p.Bevel = 0.2; } else { p.Height = len; p.Depth = sizes.HeadHeight; }
                return p;
            }
            var s = new Session(Editing.CreateScene("Ukazka M4"));
            var screw = s.AddPrimitive(Iso("bolt", 25), "Skrutka M8");
            screw.Position = new Vector3(-40, 0, 0);
            screw.Extruder = 1;
            var nut = s.AddPrimitive(Iso("nut", 0), "Matica M8");
            nut.Position = new Vector3(-15, 0, 0);
            nut.Extruder = 2;
            var spring = s.AddPrimitive(new Primitive { Kind = "spring", Radius = 9, Radius2 = 1.2, Pitch = 5, Turns = 5, Segments = 36 }, "Pruzina");
            spring.Position = new Vector3(15, 0, 0);
            spring.Extruder = 3;
            var tube = s.AddPrimitive(new Primitive { Kind = "tube", Radius = 9, Radius2 = 6.5, Height = 18, Segments = 64 }, "Rura");
            tube.Position = new Vector3(42, 0, 0);
            tube.Extruder = 4;

            // stĺp s ramenom ako boolovské zjednotenie dvoch kvádrov
            var leg = Primitives.Box(10, 10, 30);
            var cap = Primitives.Box(20, 10, 6);
            // The cap is shifted 13 along X and 24 up before the union, and that offset relative
            // to the leg decides where the arm sits. `FixTJunctions` then cleans the union result.
            cap.Transform(Matrix4x4.CreateTranslation(13, 0, 24));
            var tee = Csg.Union(leg, cap).FixTJunctions();
            var column = s.AddMesh(tee, "Stlp s ramenom", extruder: 1);
            column.Position = new Vector3(-20, 40, 0);
            // The later assignment replaces the extruder value passed to `AddMesh`, so the column
            // ends on extruder 5.
            column.Extruder = 5;
            // horná rovná plocha sa vytiahne o 4 mm
            var m = s.MeshOf(column);
            // Finds a triangle whose normal points up (Z above 0.9 after normalizing) and whose
            // centroid lies above 29.9, the top of the 30-high leg. Zero-area triangles are
            // skipped before `Normalize`, and `First` throws if no triangle matches.
            int topFace = Enumerable.Range(0, m.TriangleCount).First(t =>
            {
                var p0 = m.Positions[m.Indices[t * 3]];
                var p1 = m.Positions[m.Indices[t * 3 + 1]];
                var p2 = m.Positions[m.Indices[t * 3 + 2]];
                var nv = Vector3.Cross(p1 - p0, p2 - p0);
                return nv.LengthSquared() > 0 && Vector3.Normalize(nv).Z > 0.9f && (p0.Z + p1.Z + p2.Z) / 3 > 29.9f;
            });
            // The flat region grown from that triangle is extruded by 4 into a new mesh. That mesh
            // needs its own id and registration with the session before a node can point to it.
            var topRegion = MeshOps.PlanarRegion(m, topFace, 2);
            var plate = MeshOps.ExtrudeRegion(m, topRegion, 4);
            plate.Id = Editing.NewId();
            s.RegisterMesh(plate);
            // The column node is switched to the extruded mesh inside a named edit step rather
            // than by direct assignment.
            s.Edit("Vytiahnut", sc =>
            {
                sc.Find(column!.Id).MeshId = plate.Id;
            });
            // podpery sa vypočítajú z hotového dielu
            var placed = s.Scene.Find(column!.Id);
            // Supports are detected on the extruded mesh, using the node's world matrix after the
            // mesh swap. The result is encoded into the node's per-face support data.
            placed.FaceSupport = Paint.Encode(Supports.Detect(plate, Editing.WorldMatrix(s.Scene, placed), 45, 0.3f));
            s.Save();
            return s.Scene;
        }

        /// <summary>
        /// Recursive copy that creates the destination first and overwrites files that already
        /// exist there.
        /// </summary>
        static void CopyDir(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (var f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
            foreach (var d in Directory.GetDirectories(src)) CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
        }

        // ukážka materiálov, svetiel a animácie
        public static Scene DemoM5Scene()
        {
            // Same M8 primitive helper as in the M4 demo, with the same lookup and the same
            // failure when M8 is missing.
            static Primitive Iso(string kind, double len)
            {
                var sizes = EditorWindow.IsoSizes.First(x => x.Name == "M8");
                var p = new Primitive { Kind = kind, Radius = sizes.Nominal / 2, Pitch = sizes.Pitch, Width = sizes.AcrossFlats, Segments = 48 };
                if (kind == "nut") { p.Height = sizes.Thickness; p.Bevel = 0.2; } else { p.Height = len; p.Depth = sizes.HeadHeight; }
                return p;
            }
            var s = new Session(Editing.CreateScene("Ukazka M5"));
            var plinth = s.AddPrimitive(new Primitive { Kind = "box", Width = 60, Depth = 40, Height = 6, Bevel = 1.5 }, "Podstavec");
            var bolt = s.AddPrimitive(Iso("bolt", 25), "Skrutka M8");
            // The bolt and nut are placed at Z 6, the plinth's height.
            bolt.Position = new Vector3(-12, 0, 6);
            var nut = s.AddPrimitive(Iso("nut", 0), "Matica M8");
            nut.Position = new Vector3(14, 0, 6);

            // Presets are looked up by id, and `First` throws if one is missing.
            Materials.Apply(s, plinth.Id, Materials.Presets.First(p => p.Id == "wood"));
            Materials.Apply(s, bolt.Id, Materials.Presets.First(p => p.Id == "chrome"));
            Materials.Apply(s, nut.Id, Materials.Presets.First(p => p.Id == "gold"));
            // The studio light preset replaces the scene lights, then a blue point light is added.
            // The animation lasts 4 s at 30 fps with one turntable turn and an explode factor of
            // 0.6.
            s.Edit("Svetla", sc =>
            {
                sc.Lights = Animator.LightPreset("studio");
                sc.Lights.Add(new SceneLight { Id = Editing.NewId(), Name = "Modre zozadu", Kind = "point", Color = "#4C8DFF", Intensity = 1.2, Position = new Vector3(-40, 80, 60), Range = 400 });
                sc.Background = "#101418";
                sc.Animation = new SceneAnimation { Duration = 4, Fps = 30, Turntable = true, Turns = 1, Explode = 0.6 };
            });
            s.Save();
            return s.Scene;
        }

        public static Scene DemoTemplatesScene()
        {
            var s = new Session(Editing.CreateScene("Ukazka sablon"));
            var ctx = new TemplateContext { TextBuilder = TextMesh.Build };
            // Three templates are inserted and then spread apart with a spacing of 8 by the
            // Arrange step.
            foreach (var id in new[] { "airplane", "sailboat", "figure" })
            {
                var t = ModelTemplates.Find(id);
                TemplatesWindow.InsertInto(s, t, t.Defaults(), t.TextDefaults(), ctx);
            }
            s.Edit("Rozlozit", sc => Editing.Arrange(sc, 8));
            s.Edit("Animacia", sc =>
            {
                sc.Lights = Animator.LightPreset("studio");
                sc.Animation = new SceneAnimation { Duration = 2, Fps = 30, Smooth = true };
                // The node "Prava ruka" must come from one of the inserted templates, or `First`
                // throws.
                var flap = sc.Nodes.First(n => n.Name == "Prava ruka");
                var rot0 = flap.RotationDeg;
                double[] angles = { 0, -150, -120, -150, -120, 0 };
                // Six keys at 0, 0.4, 0.8, 1.2, 1.6 and 2.0 s span the 2 s animation. Each key
                // adds its angle to the base rotation around Y, starting and ending at 0.
                for (int i = 0; i < angles.Length; i++)
                {
                    flap.RotationDeg = rot0 + new Vector3(0, (float)angles[i], 0);
                    Animator.SetKey(sc.Animation, flap, i * 0.4);
                }
                // The base rotation is restored after keying, so the static pose stays as
                // inserted.
                flap.RotationDeg = rot0;
            });
            s.Save();
            return s.Scene;
        }

        public static Scene DemoScene()
        {
            // Each part gets its own extruder so the filament view shows colours in the sample.
            // The cylinder and text sit at Z 8, the plate's height, and the torus stands apart at
            // Y 40.
            var s = new Session(Editing.CreateScene("Ukazka"));
            // each part on its own extruder so the filament view shows colors in the sample too
            var plate = s.AddPrimitive(new Primitive { Kind = "box", Width = 40, Depth = 30, Height = 8 }, "Podstavec");
            plate.Extruder = 1;
            var cyl = s.AddPrimitive(new Primitive { Kind = "cylinder", Radius = 6, Radius2 = 6, Height = 20, Segments = 48 }, "Valec");
            cyl.Extruder = 2;
            cyl.Position = new Vector3(12, 0, 8);
            // A text primitive also needs the `TextMesh.Build` builder to produce its mesh.
            var txt = s.AddPrimitive(new Primitive { Kind = "text", Text = "3D", FontId = "poppins-bold", FontSize = 14, Height = 3 }, "Text", TextMesh.Build);
            txt.Extruder = 3;
            txt.Position = new Vector3(-16, -4, 8);
            var tor = s.AddPrimitive(new Primitive { Kind = "torus", Radius = 8, Radius2 = 2.5, Segments = 48 }, "Prstenec");
            tor.Extruder = 4;
            tor.Position = new Vector3(0, 40, 0);
            s.Save();
            return s.Scene;
        }
    }
}
