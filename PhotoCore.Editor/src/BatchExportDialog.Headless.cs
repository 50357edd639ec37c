/*
 * Runs a batch export without a window. It gathers sources from an image folder and from stored
 * document ids, applies the job's edits to each one, renders every requested size, saves the files
 * and returns their paths. Folder images become one-layer documents under a shared temporary id,
 * optionally after background removal and AI upscaling. ApplyJob refits the document to a square
 * canvas and adds shadow, look and watermark changes, and returns the temporary files that
 * RunHeadless deletes after rendering. Edited documents are changed only in memory, because
 * nothing here calls DocStore.Save. The temporary document folder is removed at the end, and
 * errors during cleanup are ignored.
 */
using ClipCore.Media;
using PhotoCore.Core;
using SkiaSharp;

namespace PhotoCore.Editor;

/// <summary>Davkovy export bez okna: RunHeadless a pomocne metody, ktore pouziva aj okno.</summary>
public sealed partial class BatchExportDialog
{
    /// <summary>
    /// Every folder image gets this id, so all their layer files land in one folder that
    /// RunHeadless deletes when it finishes.
    /// </summary>
    const string TempId = "_batch";

    /// <summary>Spustenie akcie bez okna (z prikazoveho riadku). srcFolder = priecinok s obrazkami,
    /// k nim sa pridaju dokumenty s danymi id.</summary>
    public static List<string> RunHeadless(BatchAction job, string? srcFolder, IEnumerable<string>? docIds = null)
    {
        // When the job has no folder, output goes to the exports folder under Documents.
        string dir = job.Folder ?? DocStore.ExportsDir;
        Directory.CreateDirectory(dir);
        var created = new List<string>();
        // Loaders are deferred, so each document is built only when its turn comes; for folder
        // images, background removal and upscaling therefore run one file at a time.
        var srcItems = new List<(string Name, Func<Document> Load)>();
        if (srcFolder != null)
        {
            var exts = new[] { ".png", ".jpg", ".jpeg", ".webp", ".bmp" };
            // Only these extensions are accepted, compared after lowercasing; files are processed
            // in sorted path order.
            foreach (var path in Directory.GetFiles(srcFolder).Where(f => exts.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(x => x))
            {
                srcItems.Add((Path.GetFileNameWithoutExtension(path), () => DocumentFromImage(path, job.AiUpscale, job.RemoveBackground)));
            }
        }
        foreach (string id in docIds ?? Enumerable.Empty<string>())
        {
            var cur = DocStore.Load(id);
            // Ids that fail to load are skipped. A valid id is loaded here once for its name and
            // loaded again by the deferred loader, which gives ApplyJob a separate copy.
            if (cur != null) srcItems.Add((cur.Name, () => DocStore.Load(id)));
        }
        foreach (var (name, load) in srcItems)
        {
            var d = load();
            var temps = ApplyJob(d, job);
            using (var renderer = new Renderer())
            {
                foreach (string sizeName in job.Sizes)
                {
                    var (w, h) = SizeOf(d, sizeName);
                    // Transparency is requested only if the job asks for it and the format is not
                    // jpg; png keeps alpha, while jpg always gets an opaque render.
                    using var result = renderer.RenderBitmap(d, w, h, job.Transparent && job.Format != "jpg");
                    // The file name is the expanded pattern plus the format as the extension; for
                    // example, pattern "{nazov}-{sirka}" for "foto" at 800 px gives foto-800.png.
                    string path = Path.Combine(dir, FileName(job.Pattern, name, w, h, sizeName) + "." + job.Format);
                    Raster.Save(result, path, job.Format, job.Quality);
                    created.Add(path);
                }
            }
            // The watermark copies for this document are removed right after its sizes are saved;
            // failures to delete are ignored.
            foreach (string f in temps) try { File.Delete(f); } catch { }
        }
        // Deletes the shared temporary document folder, including every folder image's layer PNG;
        // a failure here does not affect the returned list.
        try { if (Directory.Exists(DocStore.DocDir(TempId))) Directory.Delete(DocStore.DocDir(TempId), true); } catch { }
        return created;
    }

    /// <summary>Velkost cieloveho suboru - rovnaka logika ako v okne: sirka v % alebo pevna sirka.</summary>
    static (int W, int H) SizeOf(Document d, string sizeName)
    {
        // A name starting with "sirka" turns all its digits into a fixed width, and the height
        // keeps the aspect ratio; "sirka 800" on 1600×900 gives 800 × round(900·800/1600) =
        // 800×450, with the height at least 1.
        if (sizeName.StartsWith("sirka", StringComparison.OrdinalIgnoreCase) && int.TryParse(new string(sizeName.Where(char.IsDigit).ToArray()), out int px))
            return (px, Math.Max(1, (int)Math.Round(d.Height * (double)px / d.Width)));
        // Otherwise the digits are a percentage, or 100 when there are none; "50 %" on 1600×900
        // gives 800×450 by integer division, with each side at least 1.
        int percent = int.TryParse(new string(sizeName.Where(char.IsDigit).ToArray()), out int p) ? p : 100;
        return (Math.Max(1, d.Width * percent / 100), Math.Max(1, d.Height * percent / 100));
    }

    /// <summary>Obrazok z disku ako jednovrstvovy dokument (zdroj pre akciu nad priecinkom).
    /// removeBackground = najprv odstrihnut produkt od pozadia, aiUpscale 2/4 = potom AI zvacsenie.</summary>
    static Document DocumentFromImage(string path, int aiUpscale = 0, bool removeBackground = false)
    {
        string? cut = null;
        if (removeBackground)
        {
            // The cut-out is written to a uniquely named temporary PNG, which is decoded and then
            // deleted.
            cut = Path.Combine(Path.GetTempPath(), "photocore-cut-" + Guid.NewGuid().ToString("N") + ".png");
            string target = cut;
            // The async removal runs on the thread pool and is waited on synchronously, so this
            // method blocks until it finishes.
            Task.Run(() => BackgroundRemover.RemoveAsync(path, target, null, default, 2048, true)).GetAwaiter().GetResult();
        }
        // Decodes the cut-out if one was made, otherwise the original file; a failed decode throws
        // with the file name.
        SKBitmap bmp = Raster.Decode(cut ?? path) ?? throw new InvalidDataException("nepodarilo sa nacitat " + Path.GetFileName(path));
        if (cut != null) try { File.Delete(cut); } catch { }
        // Only factors 2 and 4 upscale; 0 or any other value keeps the decoded size.
        if (aiUpscale is 2 or 4)
        {
            AiModels.EnsureAsync(AiModels.Upscaler).GetAwaiter().GetResult();
            // AiUpscale reads BGRA with premultiplied alpha; Raster.Decode gives RGBA without it.
            using var bgra = new SKBitmap(bmp.Width, bmp.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            // The target has the same dimensions, so this call only converts the colour type and
            // alpha type.
            bmp.ScalePixels(bgra, SKFilterQuality.None);
            var up = AiUpscale.Upscale(bgra, aiUpscale);
            // The decoded bitmap is released and replaced by the upscaled one, which the using
            // below then owns.
            bmp.Dispose(); bmp = up;
        }
        using var image = bmp;
        var d = Editing.CreateDocument(Path.GetFileNameWithoutExtension(path), image.Width, image.Height, "transparent");
        d.Id = TempId;
        Directory.CreateDirectory(DocStore.LayersDir(d.Id));
        // The layer file gets a fresh random id, and its PNG is written before the layer that
        // refers to it is added.
        string file = DocStore.NewLayerFile(d, Editing.NewId());
        Raster.SavePng(image, DocStore.Resolve(d, file));
        Editing.AddImageLayer(d, file, image.Width, image.Height, d.Name);
        return d;
    }

    /// <summary>Aplikuje na dokument upravy akcie (stvorcove platno, tien, look, vodoznak);
    /// vrati docasne subory, ktore treba po exporte zmazat.</summary>
    static List<string> ApplyJob(Document d, BatchAction job)
    {
        var temps = new List<string>();
        if (job.SquareSize > 0)
        {
            int s = job.SquareSize;
            // Fits the longer side into the square minus the padding on both sides, with padding
            // clamped to 0..40 percent; a 1000 square with 10 % padding on 2000×1000 gives
            // 1000·0.8/2000 = 0.4.
            double scale = s * (1 - 2 * Math.Clamp(job.SquarePadding, 0, 40) / 100.0) / Math.Max(d.Width, d.Height);
            foreach (var l in d.Layers)
            {
                // Each offset from the old centre is scaled and added to the new centre; X 1500
                // becomes 500 + (1500 − 1000)·0.4 = 700.
                l.X = s / 2.0 + (l.X - d.Width / 2.0) * scale;
                l.Y = s / 2.0 + (l.Y - d.Height / 2.0) * scale;
                l.ScaleX *= scale; l.ScaleY *= scale;
            }
            // The canvas size changes only after the loop, which still needs the old Width and
            // Height.
            d.Width = d.Height = s;
            d.Background = job.SquareBackground;
        }
        // Replaces any existing style on image layers. Because it runs after the square step, it
        // scales to the new height; 1000 px gives a Y offset of 12 and a blur of 30.
        if (job.ProductShadow)
        {
            // len na obrazkove vrstvy
            foreach (var l in d.Layers.Where(x => x.Kind == "image"))
                l.Style = new LayerStyle
                {
                    Shadow = new StyleShadow
                    {
                        X = 0, Y = d.Height * 0.012, Blur = d.Height * 0.03,
                        Opacity = 0.28, Color = "#000000",
                    },
                };
        }
        // upravovy vrstvovy efekt (auto levels + filter + LUT) hore - pouzije sa len na tomto export dokumente
        if (job.AutoLevels || job.FilterId != null || job.LutId != null)
        {
            PhotoCore.Core.Levels? lv = null;
            if (job.AutoLevels)
            {
                using var r = new Renderer();
                // Levels are measured on a preview at most 400 px wide, with the aspect ratio
                // kept, to keep the histogram cheap. Index 3 of the histogram is the channel
                // passed to AutoLevels.
                int pw = Math.Min(400, d.Width);
                // A 2000×1000 document gives a 400×200 preview, using integer division with a
                // height of at least 1.
                using var preview = r.RenderBitmap(d, pw, Math.Max(1, d.Height * pw / d.Width), true);
                lv = Tone.AutoLevels(Raster.Histogram(preview)[3]);
            }
            var fx = Editing.AddAdjustLayer(d, "look");
            fx.FilterId = job.FilterId;
            fx.LutId = job.LutId;
            // The LUT strength is set to full whenever a LUT is chosen.
            if (job.LutId != null) fx.LutStrength = 1;
            if (lv != null) fx.Adjust.Levels = lv;
        }
        // A text watermark takes priority; the image branch runs only for mode "image", and a
        // missing or unreadable file adds no layer.
        if (job.Watermark == "text" && !string.IsNullOrWhiteSpace(job.WatermarkText))
        {
            var wm = Editing.AddTextLayer(d, job.WatermarkText, 64);
            wm.Name = "Vodoznak";
            wm.Opacity = job.Opacity;
            wm.Text.Color = job.Color;
            wm.Text.ShadowBlur = 10;
            wm.Text.ShadowColor = "#00000080";
            // Measuring happens before NaturalWidth is read for the scale below.
            Renderer.MeasureText(wm);
            double targetWidth = d.Width * job.SizePercent / 100.0;
            // Scales the text to SizePercent of the canvas width, never below 0.05; a 1000 px
            // canvas at 20 % with text 400 wide gives 0.5.
            wm.ScaleX = wm.ScaleY = Math.Max(0.05, targetWidth / Math.Max(1, wm.NaturalWidth));
            Place(d, wm, job);
        }
        else if (job.Watermark == "image" && !string.IsNullOrWhiteSpace(job.WatermarkFile) && File.Exists(job.WatermarkFile))
        {
            using var logo = Raster.Decode(job.WatermarkFile);
            if (logo != null)
            {
                Directory.CreateDirectory(DocStore.LayersDir(d.Id));
                // The logo is re-saved as PNG in the document's layers folder and recorded in
                // temps so it is deleted after export.
                string file = DocStore.NewLayerFile(d, "watermark");
                string path = DocStore.Resolve(d, file);
                Raster.SavePng(logo, path);
                temps.Add(path);
                var wm = Editing.AddImageLayer(d, file, logo.Width, logo.Height, "Vodoznak");
                wm.Opacity = job.Opacity;
                // Uses the same width rule as the text watermark but without the 0.05 floor; 1000
                // px at 20 % with a 100 px logo gives 2.
                wm.ScaleX = wm.ScaleY = d.Width * job.SizePercent / 100.0 / Math.Max(1, logo.Width);
                Place(d, wm, job);
            }
        }
        return temps;
    }

    /// <summary>
    /// Sets the layer centre so that its scaled box sits at the requested edge or corner, inset by
    /// the margin. Position holds the vertical letter ('t' or 'b') and then the horizontal letter
    /// ('l' or 'r'); any other letter centres that axis, and a value that is not two characters
    /// long falls back to "br".
    /// </summary>
    static void Place(Document d, Layer l, BatchAction job)
    {
        double w = l.NaturalWidth * Math.Abs(l.ScaleX), h = l.NaturalHeight * Math.Abs(l.ScaleY);
        // The margin is a percentage of the canvas width and is also used for the vertical inset.
        double margin = d.Width * job.Margin / 100.0;
        string pos = job.Position.Length == 2 ? job.Position : "br";
        // For a 1000 px canvas with a 2 % margin and a 200 px wide layer, 'r' gives X = 1000 − 20
        // − 100 = 880.
        l.X = pos[1] switch { 'l' => margin + w / 2, 'r' => d.Width - margin - w / 2, _ => d.Width / 2.0 };
        l.Y = pos[0] switch { 'b' => d.Height - margin - h / 2, 't' => margin + h / 2, _ => d.Height / 2.0 };
    }

    /// <summary>
    /// Placeholders are replaced in turn and SafeName is applied last; {mierka} drops spaces and
    /// turns % into pct, so "50 %" becomes 50pct, and {datum} is today's date.
    /// </summary>
    static string FileName(string pattern, string docName, int w, int h, string sizeName) =>
        BatchAction.SafeName(pattern.Replace("{nazov}", docName)
            .Replace("{sirka}", w.ToString()).Replace("{vyska}", h.ToString())
            .Replace("{mierka}", sizeName.Replace(" ", "").Replace("%", "pct"))
            .Replace("{datum}", DateTime.Now.ToString("yyyy-MM-dd")));
}
