/*
 * Locates, downloads and loads the ONNX models used by the editor's AI tools, and converts bitmaps
 * into their input tensors. Each Model names a file in the shared models directory. Ready checks
 * that file by size, EnsureAsync fetches it through the model catalog when it is not ready, and
 * Session then opens one cached inference session per file. ToTensor and Resized prepare 4-byte
 * BGRA pixels for the models.
 */
using SkiaSharp;
using ClipCore.Media;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace PhotoCore.Editor;

/// <summary>Spoloce AI modely PhotoCore: realne ONNX modely v ClipCore modelskom cache,
/// rovnaky stav/stahovanie ako titulky.</summary>
public static class AiModels
{
    /// <param name="MinBytes">Najmensia validna velkost stiahnuteho suboru.</param>
    public sealed record Model(string File, string Url, long MinBytes, string Name, string Size);

    public static readonly Model Segmenter = new("segformer-ade-b0.onnx",
        "https://huggingface.co/Xenova/segformer-b0-finetuned-ade-512-512/resolve/main/onnx/model.onnx",
        10_000_000, "SegFormer (segmentacia)", "15 MB");

    /// <summary>INT8-kvantovany variant modelu Swin2SR x4.</summary>
    public static readonly Model Upscaler = new("swin2sr-x4.onnx",
        "https://huggingface.co/Xenova/swin2SR-realworld-sr-x4-64-bsrgan-psnr/resolve/main/onnx/model_quantized.onnx",
        15_000_000, "Swin2SR x4 (zvacsenie)", "21 MB");

    public static readonly Model Inpainter = new("lama_fp32.onnx",
        "https://huggingface.co/Carve/LaMa-ONNX/resolve/main/lama_fp32.onnx",
        150_000_000, "LaMa (doplnenie)", "208 MB");

    public static string Dir => Captions.ModelsDir;

    public static string PathOf(Model m) => Path.Combine(Dir, m.File);

    public static bool Ready(Model m)
    {
        var path = PathOf(m);
        // A file smaller than MinBytes counts as not ready, so a truncated download is fetched
        // again by EnsureAsync rather than loaded.
        return File.Exists(path) && new FileInfo(path).Length >= m.MinBytes;
    }

    /// <summary>Stiahne model ak este nie je, s checkom velkosti a pokusmi (ModelCatalog).</summary>
    public static Task EnsureAsync(Model m, IProgress<string>? progress = null,
                                   CancellationToken ct = default)
    {
        if (Ready(m)) return Task.CompletedTask;
        // A model with no catalog entry for its file name cannot be downloaded, so it throws here.
        var entry = ModelCatalog.Find(m.File) ?? throw new InvalidOperationException(
            "Model mimo katalogu: " + m.File);
        return ModelCatalog.EnsureAsync(entry,
            progress == null ? null : new Progress<(double P, string Detail)>(v => progress.Report(v.Detail)),
            ct);
    }

    private static readonly Dictionary<string, InferenceSession> Sessions = new();

    /// <summary>Relacia modelu — nacita sa len raz, vlakno-bezpecne sa znovupouziva.</summary>
    public static InferenceSession Session(Model m)
    {
        lock (Sessions)
        {
            // Sessions are keyed by file name and created under the dictionary lock, so concurrent
            // first calls load a model only once.
            if (Sessions.TryGetValue(m.File, out var session)) return session;
            var options = new SessionOptions
            {
                IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount - 1),
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            };
            session = new InferenceSession(PathOf(m), options);
            Sessions[m.File] = session;
            return session;
        }
    }

    #region Tenzory obrazka

    /// <summary>Bitmapa do NCHW tenzora 0...1 RGB (volitelne z Image-Net statistikou).
    /// Polopriehladne pixely sa do AI vstupu pocitaju rovne unpremultiplikovane.</summary>
    internal static unsafe DenseTensor<float> ToTensor(SKBitmap b, float[]? mean = null, float[]? std = null)
    {
        int w = b.Width, h = b.Height;
        var tensor = new DenseTensor<float>(new[] { 1, 3, h, w });
        var buffer = tensor.Buffer.Span;
        byte* pixels = (byte*)b.GetPixels();
        int plane = w * h;
        for (int y = 0; y < h; y++)
        {
            byte* row = pixels + y * b.RowBytes;
            for (int x = 0; x < w; x++)
            {
                byte a = row[x * 4 + 3];
                // Pixels are premultiplied, so each color is divided by alpha to get the straight
                // value: alpha 128 with stored red 64 gives 64 × 255/128 ≈ 127.5, then 0.5. Fully
                // transparent pixels become black, and Math.Min caps any overshoot at 255.
                float un = a == 0 ? 0 : 255f / a;
                float r = Math.Min(255f, row[x * 4 + 2] * un) / 255f;
                float g = Math.Min(255f, row[x * 4 + 1] * un) / 255f;
                float bl = Math.Min(255f, row[x * 4] * un) / 255f;
                int idx = y * w + x;
                // Normalization applies only when both mean and std are given; each holds one
                // value per R, G and B channel.
                if (mean != null && std != null)
                {
                    r = (r - mean[0]) / std[0];
                    g = (g - mean[1]) / std[1];
                    bl = (bl - mean[2]) / std[2];
                }
                // Channels are stored as separate planes, red first, in NCHW layout.
                buffer[idx] = r;
                buffer[plane + idx] = g;
                buffer[2 * plane + idx] = bl;
            }
        }
        return tensor;
    }

    /// <summary>Bitmapa na pevne rozmery modelu (SkiaSharp Resize).</summary>
    internal static SKBitmap Resized(SKBitmap src, int w, int h) =>
        src.Resize(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul),
            SKFilterQuality.High) ?? throw new InvalidOperationException("Zmena velkosti zlyhala.");

    #endregion
}
