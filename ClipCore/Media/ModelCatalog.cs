/*
 * Keeps a fixed list of downloadable model files, each with a source address and a minimum byte
 * size, and fetches one on demand into the shared models folder. EnsureAsync returns at once when
 * the target file already exists. Otherwise it streams the download into a ".part" file, reports
 * progress, checks the size against the minimum and moves the file into place. Network and I/O
 * failures are retried up to three attempts in all.
 */
namespace ClipCore.Media;

/// <summary>Model na stiahnutie do Captions.ModelsDir.</summary>
/// <param name="MinBytes">Mensi stiahnuty subor je neuplny a stahuje sa znova.</param>
public sealed record ModelCatalogEntry(string File, string Url, long MinBytes);

/// <summary>Zoznam modelov, ktore pouzivaju editory, a ich stahovanie.</summary>
public static class ModelCatalog
{
    /// <summary>
    /// MinBytes is the size below which a finished download is treated as incomplete.
    /// </summary>
    static readonly ModelCatalogEntry[] Entries =
    [
        new("u2net.onnx", "https://github.com/danielgatis/rembg/releases/download/v0.0.0/u2net.onnx", 150_000_000),
        new("segformer-ade-b0.onnx", "https://huggingface.co/Xenova/segformer-b0-finetuned-ade-512-512/resolve/main/onnx/model.onnx", 10_000_000),
        new("swin2sr-x4.onnx", "https://huggingface.co/Xenova/swin2SR-realworld-sr-x4-64-bsrgan-psnr/resolve/main/onnx/model_quantized.onnx", 15_000_000),
        new("lama_fp32.onnx", "https://huggingface.co/Carve/LaMa-ONNX/resolve/main/lama_fp32.onnx", 150_000_000),
    ];

    static readonly HttpClient Http = new();

    /// <summary>
    /// The lookup is by exact file name; an unknown name returns null.
    /// </summary>
    public static ModelCatalogEntry? Find(string file) => Entries.FirstOrDefault(e => e.File == file);

    /// <summary>Stiahne model do docasneho suboru, skontroluje velkost (az 3 pokusy) a presunie ho do ModelsDir.
    /// Subor v ModelsDir je teda vzdy uplny.</summary>
    public static async Task EnsureAsync(ModelCatalogEntry entry, IProgress<(double P, string Detail)>? progress, CancellationToken ct)
    {
        string target = Path.Combine(Captions.ModelsDir, entry.File);
        // Any existing file with the target name ends the call, and its size is not checked.
        if (File.Exists(target)) return;
        Directory.CreateDirectory(Captions.ModelsDir);
        string tmp = target + ".part";
        for (int attempt = 1; ; attempt++)
        {
            // After every attempt the finally block deletes the ".part" file, whether the attempt
            // succeeded, failed or was cancelled.
            try
            {
                // Reading only the headers first lets the body stream to disk instead of being
                // buffered in memory.
                using (var resp = await Http.GetAsync(entry.Url, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    resp.EnsureSuccessStatusCode();
                    // Without a Content-Length, MinBytes serves as an estimated total, and
                    // Math.Min keeps the reported progress at 1 or below.
                    long total = resp.Content.Headers.ContentLength ?? entry.MinBytes;
                    await using var src = await resp.Content.ReadAsStreamAsync(ct);
                    await using var dst = File.Create(tmp);
                    var buf = new byte[1 << 16];
                    long done = 0, shown = 0;
                    for (int n; (n = await src.ReadAsync(buf, ct)) > 0;)
                    {
                        await dst.WriteAsync(buf.AsMemory(0, n), ct);
                        done += n;
                        // Progress is reported after at least 1 MiB more data, which with 64 KiB
                        // reads is about every 16 reads, and again once the total is reached.
                        if (done - shown < (1 << 20) && done < total) continue;
                        shown = done;
                        progress?.Report((Math.Min(1, (double)done / total), $"Stahujem {entry.File} {done / 1048576.0:0.0} / {total / 1048576.0:0.0} MB"));
                    }
                }
                // The size is read after the using block has closed both streams, so the file
                // length is final.
                long size = new FileInfo(tmp).Length;
                if (size < entry.MinBytes) throw new IOException($"Stiahnuty subor {entry.File} je neuplny ({size} B).");
                File.Move(tmp, target, overwrite: true);
                progress?.Report((1, $"Model {entry.File} stiahnuty."));
                return;
            }
            catch (Exception e) when (e is HttpRequestException or IOException && attempt < 3)
            {
                progress?.Report((0, $"Stahovanie {entry.File} zlyhalo ({e.Message}), pokus {attempt + 1}..."));
                // The wait grows by one second per attempt, first 1 s and then 2 s. A failure on
                // the third attempt does not match the filter and propagates, and cancellation
                // propagates as well.
                await Task.Delay(1000 * attempt, ct);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
    }
}
