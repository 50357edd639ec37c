/*
 * Renders a scene's animation frame by frame into PNG files in a temporary cache folder, then runs
 * the external ffmpeg executable to assemble them into MP4, WebM, GIF or a PNG sequence. RunAsync
 * drives the whole path: it picks the render size and background, renders each frame while
 * yielding to the UI dispatcher, builds per-format ffmpeg arguments and returns the output path, a
 * thumbnail copy, the duration and the frame count. RunFfmpeg launches the process and kills it on
 * cancellation. ToClipCoreAsync calls RunAsync with a fixed square green-background MP4 and
 * registers the result through SharedGraphics.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ClipCore.Core;
using ClipCore.Media;
using ThreeDCore.Core;

namespace ThreeDCore.App;

/// <summary>
/// Export animacie: vyrenderuje ramce v case (Viewport.RenderFrame) a zlozi ich
/// do videa/GIF-u/sekvencie cez ffmpeg.exe. Bezi cely v procese 3D Core, na vlakne UI.
/// </summary>
public static class AnimationExport
{
    /// <summary>Format: kluc a popis.</summary>
    public static readonly (string key, string label)[] Formats = new[]
    {
        ("mp4",  "MP4 video (H.264)"),
        ("webm", "WebM s priehladnostou"),
        ("gif",  "GIF"),
        ("png",  "PNG sekvencia (priecinok)")
    };

    /// <summary>
    /// Each entry is a key, a label and the final output width and height; frames may be rendered
    /// larger when supersampling and scaled down by ffmpeg.
    /// </summary>
    public static readonly (string key, string label, int w, int h)[] Sizes = new[]
    {
        ("720p",   "1280 x 720",    1280, 720),
        ("1080p",  "1920 x 1080",   1920, 1080),
        ("square", "1080 x 1080 (stvorec)", 1080, 1080),
        ("story",  "1080 x 1920 (na vysku)", 1080, 1920),
        ("small",  "640 x 360 (nahlad)", 640, 360)
    };

    /// <summary>Pozadie: farba scenu / zelene platno na kluc / priehladne.</summary>
    public static readonly (string key, string label)[] Backgrounds = new[]
    {
        ("scene",       "Farba sceny"),
        ("green",       "Zelene platno (na kluc v ClipCore)"),
        ("transparent", "Priehladne (WebM, GIF, PNG)")
    };

    /// <summary>
    /// Used as the render background for the green option and passed again to
    /// SharedGraphics.AddVideo in ToClipCoreAsync.
    /// </summary>
    public const string Green = "#00FF00";

    /// <summary>
    /// Format and Background are matched against the keys above; an unknown format falls into the
    /// MP4 argument branch, and an unknown background uses the scene colour.
    /// </summary>
    public sealed record Options(string Format, int Width, int Height, string Background, bool Supersample);

    /// <summary>
    /// DurationUs is in microseconds; Thumb is a PNG path in the cache folder.
    /// </summary>
    public sealed record Result(string Path, string Thumb, long DurationUs, int Frames);

    /// <summary>Vyrenderuje vsetky ramce a zlozi vystup. Vrati vysledok alebo vyhodi
    /// vynimku s cloveku citatelnou spravou (ffmpeg log).</summary>
    public static async Task<Result> RunAsync(Viewport vp, Scene scene, Options o, string outPath, IProgress<string>? progress, CancellationToken ct = default)
    {
        string ffmpeg = FFmpeg.Path_ ?? throw new InvalidOperationException("ffmpeg.exe sa nenasiel (patri vedla 3DCore.exe).");
        var anim = scene.Animation ?? new SceneAnimation();
        int frames = anim.FrameCount;
        // The clamp keeps the frame-time and duration divisions away from zero.
        int fps = Math.Clamp(anim.Fps, 1, 120);

        // Supersampling doubles the render size, so 1920 x 1080 is rendered at 3840 x 2160 and the
        // lanczos scale filter brings it back.
        int scale = o.Supersample ? 2 : 1;
        int rw = o.Width * scale, rh = o.Height * scale;
        // A null colour requests a transparent render; transparent with MP4 skips this arm and
        // uses the scene colour.
        Color? bg = o.Background switch
        {
            "transparent" when o.Format != "mp4" => null,   // MP4 nemá alfu
            "green" => Viewport.ParseColor(Green),
            _ => Viewport.ParseColor(scene.Background)
        };

        // Pracovny adresar pre snimky, zmaze sa po zlozeni.
        string workDir = Path.Combine(SceneStore.CacheDir, "anim-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDir);
        string thumb = Path.Combine(workDir, "thumb.png");
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < frames; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Frame time in seconds, for example frame 30 at 24 fps is 1.25 s.
                double time = (double)i / fps;
                BitmapSource frame = vp.RenderFrame(rw, rh, time, bg);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(frame));
                using (var fs = File.Create(Path.Combine(workDir, $"f{i:D5}.png"))) enc.Save(fs);
                // The thumbnail is taken from the middle frame, for example frame 45 of 90. With
                // zero frames no thumbnail is written, so the copy after ffmpeg checks that the file exists
                // first.
                if (i == frames / 2) File.Copy(Path.Combine(workDir, $"f{i:D5}.png"), thumb, true);
                // Average time per finished frame times frames left, e.g. 10 frames done in 5 s
                // out of 100 gives 0.5 × 90 = 45 s.
                double eta = sw.Elapsed.TotalSeconds / (i + 1) * (frames - i - 1);
                progress?.Report($"Snimka {i + 1} / {frames} (zostava ~{eta:0} s)");
                // Uvolni dispatcher, nech UI reaguje a Cancel prejde.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            }
            // Also repeated in finally, so the cache is reset even when rendering is cancelled or
            // ffmpeg fails.
            vp.ResetAnimationCache();

            progress?.Report("ffmpeg sklada video...");
            string filters = $"scale={o.Width}:{o.Height}:flags=lanczos";
            // The f%05d pattern matches the f00000.png names written above; -y overwrites an
            // existing output.
            string input = $"-y -framerate {fps} -i \"{Path.Combine(workDir, "f%05d.png")}\"";
            string args = o.Format switch
            {
                "webm" => $"{input} -vf \"{filters}\" -c:v libvpx-vp9 -pix_fmt yuva420p -b:v 0 -crf 30 -auto-alt-ref 0 \"{outPath}\"",
                "gif" =>
                    // reserve_transparent drží slot palety pre priehľadnosť.
                    $"{input} -filter_complex \"{filters},split[a][b];[a]palettegen=reserve_transparent=1:stats_mode=diff[p];[b][p]paletteuse=dither=bayer:bayer_scale=4:alpha_threshold=128\" -loop 0 \"{outPath}\"",
                "png" => $"{input} -vf \"{filters}\" \"{Path.Combine(outPath, "snimka_%04d.png")}\"",
                _ => $"{input} -vf \"{filters},format=yuv420p\" -c:v libx264 -crf 18 -preset medium -movflags +faststart \"{outPath}\""
            };
            // For PNG output, outPath is a folder, and ffmpeg writes numbered snimka_ files into
            // it.
            if (o.Format == "png") Directory.CreateDirectory(outPath);

            var (code, log) = await RunFfmpeg(ffmpeg, args, ct);
            // The message keeps only the last three non-empty stderr lines, joined by " | ".
            if (code != 0)
                throw new InvalidOperationException("ffmpeg zlyhal: " + string.Join(" | ", log.Split('\n').Where(l => l.Trim().Length > 0).TakeLast(3)));

            // The thumbnail is copied out of workDir because the finally block deletes that
            // folder.
            string thumbOut = Path.Combine(SceneStore.CacheDir, "anim-thumb-" + Guid.NewGuid().ToString("N") + ".png");
            if (File.Exists(thumb)) File.Copy(thumb, thumbOut, true);
            // 90 frames at 30 fps gives 3,000,000 µs.
            return new Result(outPath, thumbOut, (long)Math.Round(frames * 1_000_000d / fps), frames);
        }
        finally
        {
            vp.ResetAnimationCache();
            // Deletion errors are swallowed so they cannot hide the result or the original
            // exception.
            try { Directory.Delete(workDir, true); } catch { }
        }
    }

    /// <summary>Spustí ffmpeg s argumentmi a vráti (exit kód, stderr).</summary>
    private static async Task<(int code, string log)> RunFfmpeg(string exe, string args, CancellationToken ct)
    {
        using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, args)
        {
            RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false,
            CreateNoWindow = true, StandardErrorEncoding = System.Text.Encoding.UTF8
        }) ?? throw new InvalidOperationException("ffmpeg sa nespustil");
        // Both pipes are drained while waiting so ffmpeg cannot stall on a full buffer; stdout is
        // discarded.
        var errTask = p.StandardError.ReadToEndAsync(ct);
        _ = p.StandardOutput.ReadToEndAsync(ct);
        try { await p.WaitForExitAsync(ct); }
        catch (OperationCanceledException)
        {
            // Kills the whole process tree and waits for it to exit, then rethrows the
            // cancellation.
            try { p.Kill(true); p.WaitForExit(); } catch { }
            throw;
        }
        return (p.ExitCode, await errTask);
    }

    /// <summary>Vyrenderuje animáciu scény do videa so zeleným pozadím
    /// a predá ho ClipCore cez SharedGraphics.</summary>
    public static async Task<SharedGraphic> ToClipCoreAsync(Viewport vp, Scene scene, IProgress<string>? progress, CancellationToken ct = default)
    {
        // The file name depends only on the scene id, so a repeat export reuses the same path and
        // ffmpeg's -y overwrites it.
        var tmp = Path.Combine(SceneStore.CacheDir, "clipcore-" + scene.Id + ".mp4");
        Directory.CreateDirectory(SceneStore.CacheDir);
        var result = await RunAsync(vp, scene, new Options("mp4", 1080, 1080, "green", true), tmp, progress, ct);
        // Size 1080 x 1080 matches the options passed to RunAsync.
        var gfx = SharedGraphics.AddVideo(result.Path, result.Thumb, scene.Name, 1080, 1080, result.DurationUs, Green, "3dcore", scene.Id);
        // Removes the temporary MP4 and thumbnail once AddVideo has returned; deletion failures
        // are ignored.
        try { File.Delete(tmp); File.Delete(result.Thumb); } catch { }
        return gfx;
    }
}
