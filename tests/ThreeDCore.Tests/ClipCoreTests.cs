/*
 * Tests cover ClipCore services and PhotoCore rendering. The update check and installer download,
 * and the model download with its size check and retry, run against a local HttpListener started
 * by Serve. The rest covers chroma key detection, shape masks, LUTs, colour parsing, the error
 * log, and the ONNX background remover fed a tiny handmade model. Render places a bitmap as a
 * full-document image layer, so the layer settings are tested through the editor's own Renderer.
 */
using System.Net;
using ClipCore.Core;
using ClipCore.Media;
using ClipCore.Services;
using PhotoCore.Editor;
using SkiaSharp;
using Xunit;

namespace ThreeDCore.Tests;

public class ClipCoreTests
{
    /// <summary>Serves answer(path, request number) on 127.0.0.1 until the listener is closed; returns the base address.</summary>
    static string Serve(Func<string, int, byte[]> answer, out HttpListener listener)
    {
        // Serve passes the answer callback the request path and a request counter that starts at
        // 1, so a test can change its reply by attempt.
        int port = TestEnv.FreePort();
        var l = listener = new HttpListener();
        l.Prefixes.Add($"http://127.0.0.1:{port}/");
        l.Start();
        // The loop serves one request at a time for as long as the listener is open.
        _ = Task.Run(async () =>
        {
            for (int n = 1; l.IsListening; n++)
            {
                var ctx = await l.GetContextAsync();
                var body = answer(ctx.Request.Url!.AbsolutePath, n);
                // The length is set before the body is written, so clients see the exact size.
                ctx.Response.ContentLength64 = body.Length;
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        // The trailing slash lets tests append a file name such as "version.json".
        return $"http://127.0.0.1:{port}/";
    }

    static byte[] Utf8(string s) => System.Text.Encoding.UTF8.GetBytes(s);

    [Fact]
    public async Task Update_check_compares_the_remote_build_and_survives_no_server()
    {
        // Every path returns build 20000, whatever file is asked for.
        var url = Serve((_, _) => Utf8("{\"version\":\"2.0.0\",\"build\":20000,\"url\":\"setup.exe\"}"), out var l);
        using var _ = l;
        Update.VersionUrl = url + "version.json";
        // The local build of 10500 is below the remote 20000, so an update is reported.
        Device.Build = 10500;
        var (remote, has) = await Update.CheckAsync();
        Assert.True(has);
        Assert.Equal("2.0.0", remote!.Version);

        // An equal build means no update, so only a higher remote build counts.
        Device.Build = 20000;
        Assert.False((await Update.CheckAsync()).hasUpdate);

        // With the listener closed, CheckAsync returns (null, false) rather than throwing.
        l.Close();
        Assert.Equal((null, false), await Update.CheckAsync());
    }

    [Fact]
    public async Task Update_downloads_the_installer_with_progress_and_starts_it()
    {
        var marker = Path.Combine(TestEnv.NewDir("update"), "ran");
        // The body is a shell script that touches the marker, followed by 300,000 filler
        // characters so the download reports several progress steps.
        var url = Serve((_, _) => Utf8($"#!/bin/sh\ntouch {marker}\n" + new string('#', 300_000) + "\n"), out var l);
        using var _ = l;
        Update.VersionUrl = url + "version.json";
        var seen = new List<double>();
        // A unique installer name keeps each run from reusing an earlier download.
        await Update.DownloadAndInstallAsync(new RemoteVersion { Version = "2.0.0", Build = 20000, Url = "setup-" + Guid.NewGuid().ToString("N") + ".sh" }, new SyncProgress<double>(seen.Add));
        // More than two reports arrive, the first below 1 and the last exactly 1.
        Assert.True(seen.Count > 2 && seen[0] < 1 && seen[^1] == 1);
        // The installer runs separately, so the test polls for up to 50 × 100 ms = 5 s.
        for (int i = 0; i < 50 && !File.Exists(marker); i++) await Task.Delay(100);
        Assert.True(File.Exists(marker));
    }

    /// <summary>
    /// SyncProgress calls the callback directly, so every report is recorded before the awaited
    /// call returns. Progress&lt;T&gt; would post reports elsewhere instead.
    /// </summary>
    sealed class SyncProgress<T>(Action<T> report) : IProgress<T> { public void Report(T v) => report(v); }

    [Fact]
    public async Task Model_download_refuses_a_short_file_and_retries()
    {
        var full = new byte[5000];
        // The first request, and any path containing "short", gets 100 bytes. Other requests get
        // all 5000.
        var url = Serve((path, n) => path.Contains("short") || n == 1 ? full[..100] : full, out var l);
        using var _ = l;
        var details = new List<string>();
        // The entry expects 4000. The 100-byte first answer is refused, and the second attempt
        // gets the full file.
        var entry = new ModelCatalogEntry("tiny-" + Guid.NewGuid().ToString("N") + ".onnx", url + "model.onnx", 4000);
        await ModelCatalog.EnsureAsync(entry, new SyncProgress<(double P, string Detail)>(p => details.Add(p.Detail)), default);
        Assert.Equal(5000, new FileInfo(Path.Combine(Captions.ModelsDir, entry.File)).Length);
        // One progress detail names the second attempt.
        Assert.Contains(details, d => d.Contains("pokus 2"));

        var bad = entry with { File = "short.onnx", Url = url + "short" };
        // The "short" URL never delivers enough bytes, so EnsureAsync throws IOException and
        // leaves no file behind.
        await Assert.ThrowsAsync<IOException>(() => ModelCatalog.EnsureAsync(bad, null, default));
        Assert.False(File.Exists(Path.Combine(Captions.ModelsDir, bad.File)));
    }

    /// <summary>A green screen with a red square in the middle.</summary>
    static SKBitmap GreenScreen()
    {
        // The bitmap is 40 × 40, green with a red square covering 10..30 on both axes.
        var b = new SKBitmap(40, 40, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var c = new SKCanvas(b);
        c.Clear(new SKColor(30, 200, 40));
        using var red = new SKPaint { Color = new SKColor(220, 40, 30) };
        c.DrawRect(10, 10, 20, 20, red);
        return b;
    }

    /// <summary>A picture as the editor places it: an image layer over the whole document, rendered by its Renderer.</summary>
    internal static SKBitmap Render(SKBitmap picture, Action<PhotoCore.Core.Layer> set)
    {
        // The document matches the picture's size and has a transparent background, so unkeyed
        // areas stay see-through.
        var d = PhotoCore.Core.Editing.CreateDocument("obrazok", picture.Width, picture.Height, "transparent");
        string rel = PhotoCore.Core.DocStore.NewLayerFile(d, PhotoCore.Core.Editing.NewId());
        Raster.SavePng(picture, PhotoCore.Core.DocStore.Resolve(d, rel));
        set(PhotoCore.Core.Editing.AddImageLayer(d, rel, picture.Width, picture.Height));
        // The caller's set callback has already changed the layer by the time it renders.
        using var r = new Renderer();
        return r.RenderBitmap(d, transparentBg: true);
    }

    [Fact]
    public void Keying_detects_a_green_screen_and_the_keyed_layer_renders_without_it()
    {
        using var src = GreenScreen();
        var key = Keying.AutoDetect(src)!;
        // 30, 200 and 40 in hex are 1E, C8 and 28, so the detected key is the screen colour
        // exactly.
        Assert.Equal("#1EC828", key.Color);
        using var keyed = Render(src, l => l.ChromaKey = key);
        // The corner pixel is green and is keyed out, while the red centre keeps its colour.
        Assert.Equal(0, keyed.GetPixel(2, 2).Alpha);
        Assert.Equal(new SKColor(220, 40, 30), keyed.GetPixel(20, 20));

        using var plain = new SKBitmap(40, 40);
        plain.Erase(SKColors.Gray);
        // A uniform gray has no green screen, so AutoDetect returns null.
        Assert.Null(Keying.AutoDetect(plain));
    }

    [Fact]
    public void Shape_mask_of_a_layer_is_rotated_about_its_centre()
    {
        using var src = new SKBitmap(100, 100);
        src.Erase(SKColors.Red);
        // A rect 0.8 × 0.2 of the 100-pixel layer, turned 90°, becomes 20 wide and 80 tall about
        // (50, 50). It covers X 40..60 and Y 10..90, so (50, 85) is inside and (85, 50) is
        // outside.
        using var masked = Render(src, l => l.Mask = new PhotoCore.Core.LayerMask { Shape = new Mask { Shape = "rect", Width = 0.8, Height = 0.2, RotationDeg = 90 } });
        Assert.Equal(255, masked.GetPixel(50, 85).Alpha);
        Assert.Equal(0, masked.GetPixel(85, 50).Alpha);
    }

    [Fact]
    public void Lut_noir_greys_the_layer_by_strength()
    {
        using var src = new SKBitmap(2, 2);
        // The source is (200, 60, 40).
        src.Erase(new SKColor(200, 60, 40));
        using var full = Render(src, l => l.LutId = "noir");
        var g = full.GetPixel(1, 1);
        Assert.True(g.Red == g.Green && g.Green == g.Blue);
        using var half = Render(src, l => (l.LutId, l.LutStrength) = ("noir", 0.5));
        // Half strength leaves red strictly between the full noir grey and the source's 200.
        Assert.InRange(half.GetPixel(1, 1).Red, g.Red + 1, 199);
        // Every LUT in the catalogue must have an asset.
        Assert.All(ClipCore.Core.Lut.All, l => Assert.NotNull(LutAssets.Get(l.Id)));
    }

    [Fact]
    public void Media_colour_forms()
    {
        // as the documents store colours, read through the editor
        Assert.Equal(new SKColor(0xFF, 0x00, 0x88), Renderer.Color("#F08", SKColors.Black));
        // The short "#F08" form doubles each digit to FF, 00, 88. An eighth and ninth hex digit
        // pair is taken as alpha, here 0x80.
        Assert.Equal(new SKColor(0x12, 0x34, 0x56), Renderer.Color("#123456", SKColors.Black));
        Assert.Equal(new SKColor(0x12, 0x34, 0x56, 0x80), Renderer.Color("#12345680", SKColors.Black));
        Assert.Equal(SKColors.Transparent, Renderer.Color("transparent", SKColors.Black));
        // An unrecognised name falls back to the given default.
        Assert.Equal(SKColors.Red, Renderer.Color("zelena", SKColors.Red));
    }

    [Fact]
    public void Log_writes_errors_only_when_enabled()
    {
        // The first error is written while logging is off, and "skryta" must not appear in the
        // file.
        Log.Enabled = false;
        Log.Error("test", "skryta", "nic");
        Log.Enabled = true;
        Log.Error("test", "chyba exportu", "detail 42");
        // Logging is switched off again after the test.
        Log.Enabled = false;
        var text = File.ReadAllText(Log.FilePath);
        Assert.Contains("[test] chyba exportu", text);
        Assert.DoesNotContain("skryta", text);
    }

    [Fact]
    public async Task Background_remover_cuts_out_the_subject_a_model_finds()
    {
        // 1x1 convolution: red raises, blue lowers the subject score; U2-Net's input and first output names
        var model = TinyOnnx.Model(
            [TinyOnnx.Node("Conv", ["input.1", "w"], ["s"]), TinyOnnx.Node("Sigmoid", ["s"], ["1959"])],
            [TinyOnnx.Tensor("w", [1, 3, 1, 1], [10, 0, -10])],
            [TinyOnnx.Value("input.1", 1, 3, 320, 320)], [TinyOnnx.Value("1959", 1, 1, 320, 320)]);
        // The model is written under BackgroundRemover.ModelFile in ModelsDir so that RemoveAsync
        // loads it.
        Directory.CreateDirectory(Captions.ModelsDir);
        File.WriteAllBytes(Path.Combine(Captions.ModelsDir, BackgroundRemover.ModelFile), model);
        var dir = TestEnv.NewDir("bg");
        using (var img = new SKBitmap(200, 100))
        {
            img.Erase(SKColors.Blue);
            // A blue 200 × 100 image has a red 40 × 40 square covering 80..120 × 30..70, so its
            // centre (100, 50) is red.
            using (var c = new SKCanvas(img)) c.DrawRect(80, 30, 40, 40, new SKPaint { Color = SKColors.Red });
            File.WriteAllBytes(Path.Combine(dir, "in.png"), img.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        // The 100 caps the output, so 200 × 100 comes back as 100 × 50 with the red square's
        // centre at (50, 25).
        var cut = await BackgroundRemover.RemoveAsync(Path.Combine(dir, "in.png"), Path.Combine(dir, "cut.png"), null, default, 100, true);
        using var c1 = SKBitmap.Decode(cut.Path);
        Assert.Equal((100, 50), (c1.Width, c1.Height));
        Assert.Equal(SKColors.Red, c1.GetPixel(50, 25));
        Assert.Equal(0, c1.GetPixel(5, 5).Alpha);

        // With false and a limit of 2048, the result is a mask at full size. The subject is white
        // and the background is transparent.
        var sel = await BackgroundRemover.RemoveAsync(Path.Combine(dir, "in.png"), Path.Combine(dir, "sel.png"), null, default, 2048, false);
        using var m = SKBitmap.Decode(sel.Path);
        Assert.Equal(SKColors.White, m.GetPixel(100, 50));
        Assert.Equal(0, m.GetPixel(5, 5).Alpha);
    }
}
