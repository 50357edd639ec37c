/*
 * Builds the editor's AI context menu and runs each tool against the window's shared session.
 * Tools that use local models go through Begin, which downloads the model and claims the shared
 * _busy flag. The cloud tools check for a key and claim _busy themselves. Each tool copies the
 * pixels it needs, does the heavy work in Task.Run or in an awaited cloud call, and writes the
 * result back through session edits so Ctrl+Z can undo it. It reports progress and errors in the
 * status line, and every tool that claims _busy clears it in its own finally block.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PhotoCore.Core;
using SkiaSharp;

namespace PhotoCore.Editor
{
    /// <summary>AI editing tools: each one downloads its model on first use.</summary>
    public sealed class AiTools
    {
        /// <summary>Error sink - App wires it to its log.</summary>
        public static Action<string, string>? LogError { get; set; }

        /// <summary>
        /// Owning window; S reads _w.S on every access, so the tools always work on whatever
        /// session the window holds at that moment.
        /// </summary>
        private readonly EditorWindow _w;
        private Session S => _w.S;
        /// <summary>
        /// One tool at a time across all tools. It is set before the first await, so a second click
        /// while a tool is running is refused or silently ignored.
        /// </summary>
        private bool _busy;

        public AiTools(EditorWindow w) { _w = w; }

        /// <summary>
        /// A fresh menu is built on each call. The async tools are started from Action lambdas, so
        /// their Tasks are discarded and each tool must catch its own errors inside its try block.
        /// </summary>
        public ContextMenu Menu()
        {
            var m = new ContextMenu();

            // Smart select: "what to select" -> mask from segmentation.
            var sel = new MenuItem { Header = "Vybrat (AI segmentacia)" };
            // One submenu entry per segmentation group; each handler captures its own g because
            // foreach gives every iteration a new variable.
            foreach (var g in AiSegment.Groups)
            {
                var gi = new MenuItem { Header = g.Name };
                gi.Click += (_, _) => SelectGroup(g);
                sel.Items.Add(gi);
            }
            m.Items.Add(sel);
            // Delete and upscale work locally (models); the rest go over the cloud.
            Item(m, "Odstranit objekt (AI)", () => RemoveObject(),
                "Oznac objekt vyberom - model LaMa doplni pozadie (kvalitnejsie ako content-aware)");
            m.Items.Add(new Separator());
            Item(m, "Generativne doplnenie vyberu...", () => GenerativeFill(),
                "Popis, co ma byt vo vybere - OpenAI alebo SolveDor (Nastavenia -> AI sluzby)");
            Item(m, "Rozsirit platno (AI)...", () => Outpaint(),
                "Pridat okraj a domalovat ho podla obrazka - OpenAI");
            m.Items.Add(new Separator());

            Item(m, "Zvacsit fotku 2x (AI)", () => Upscale(2),
                "Aktivna obrazkova vrstva - Swin2SR, ostrejsie ako obycajne zvacsenie");
            Item(m, "Zvacsit fotku 4x (AI)", () => Upscale(4));
            Item(m, "Vylepsit fotku (AI odsumenie a doostrenie)", () => Enhance());
            Item(m, "Auto vylepsenie (rychle)", AutoEnhance,
                "Urovne, farba a ostrost jednym klikom (bez modelu)");
            m.Items.Add(new Separator());
            Item(m, "Popis a znacky (AI)...", () => Describe(),
                "Popis a znacky dokumentu - hub v nich vie hladat");
            Item(m, "Nastavenia AI (kluc / licencia)...", () => AiSettingsDialog.Show(_w));
            return m;
        }

        /// <summary>
        /// With no tooltip text, the ToolTip stays null and no tooltip is shown.
        /// </summary>
        private static void Item(ContextMenu m, string header, Action act, string? tip = null)
        {
            var it = new MenuItem { Header = header, ToolTip = tip };
            it.Click += (_, _) => act();
            m.Items.Add(it);
        }

        /// <summary>
        /// A new Progress is created on each read, and it captures the synchronization context of
        /// the thread that reads it. Begin reads it on the UI thread, so download messages reach
        /// S.Say there.
        /// </summary>
        private IProgress<string> Say => new Progress<string>(t => S.Say(t));

        /// <summary>Downloads everything that is missing; prints why it cannot go on. False = do not.</summary>
        private async Task<bool> Begin(params AiModels.Model[] models)
        {
            // A refusal here leaves _busy untouched, so the tool that is already running keeps its
            // claim on the flag.
            if (_busy) { S.Say("AI este pracuje..."); return false; }
            _busy = true;
            try
            {
                // Models are ensured one after another; the first failure skips the rest and lands
                // in the catch block.
                foreach (var m in models)
                    await AiModels.EnsureAsync(m, Say);
                return true;
            }
            catch (Exception ex)
            {
                S.Say("Model sa nepodarilo stiahnut: " + ex.Message);
                _busy = false;                  // the action never started - do not leave it blocked
                return false;
            }
            // On success it stays _busy: the tool clears it in its own finally.
        }

        // ---------------- removing an object ----------------

        private async Task SelectGroup(AiSegment.Group g)
        {
            // Begin owns the busy flag from here on, and the finally block below releases it.
            if (!await Begin(AiModels.Segmenter)) return;
            try
            {
                S.Say("Hladam: " + g.Name + "...");
                // Renders the whole document; comp is disposed when the method exits, so the
                // background task gets its own copy.
                using var comp = S.Renderer.RenderBitmap(S.Doc);
                var copy = comp.Copy();         // snapshot: the user may work on meanwhile
                var mask = await Task.Run(() =>
                {
                    // The copy is disposed inside the worker once the segmenter has finished with
                    // it.
                    using var _ = copy;
                    return AiSegment.Mask(copy, g.Classes);
                });
                // Coverage is treated as a fraction of the image, since it is shown as cov * 100
                // percent. For example, 0.0015 (0.15 %) counts as nothing found, and the mask is
                // disposed.
                var cov = AiSegment.Coverage(mask);
                if (cov < 0.002)
                {
                    mask.Dispose();
                    S.Say(g.Name + ": na obrazku sa nic nenaslo.");
                    return;
                }
                // On this path the mask is not disposed here, because it is passed on to the
                // session as the new selection.
                S.SetSelection(mask);           // the mask also becomes a layer one
                S.Say($"{g.Name}: vybrate {cov * 100:0.#} % obrazka - okraj sa da doladit (Vylepsit okraj), Vyber -> maska vrstvy.");
            }
            catch (Exception ex)
            {
                S.Say("Segmentacia zlyhala: " + ex.Message);
                LogError?.Invoke("segment", ex.ToString());
            }
            finally { _busy = false; }
        }

        /// <summary>The active layer and the selection; a non-image layer it rasterizes
        /// (the erased object comes back as a new image layer).</summary>
        private (Core.Layer l, SKBitmap src, SKBitmap mask)? LayerAndMask()
        {
            // Requires both an active layer and a selection; otherwise it prompts the user and
            // returns null.
            var l = S.Active;
            if (l == null || !S.HasSelection) { S.Say("Najprv oznac oblast vyberom (a vyber vrstvu)."); return null; }
            if (l.Kind != "image") { S.Rasterize(l); l = S.Active; }   // still the same layer id
            // The layer's source bitmap is taken from the renderer's file cache, not from the
            // rendered composite, so the fill works in the layer's own pixels.
            var src = S.Renderer.File(S.Doc, l!.Image!.File);
            var mask = S.SelectionForLayer(l);
            if (src == null || mask == null) return null;
            // A selection with no bounds has no pixels to fill, so the tool stops before any model
            // download.
            if (Raster.Bounds(mask) == null) { mask.Dispose(); S.Say("Vyber je prazdny."); return null; }
            return (l, src, mask);
        }

        private async Task RemoveObject()
        {
            // The layer and mask are fetched before Begin, so a refused start must dispose the
            // mask itself, as the next lines do.
            var la = LayerAndMask();
            if (la == null) return;
            var (l, src, mask) = la.Value;
            if (!await Begin(AiModels.Inpainter)) { mask.Dispose(); return; }
            var copy = src.Copy();              // snapshot against a parallel undo
            try
            {
                S.Say("LaMa odstranuje objekt...");
                var result = await Task.Run(() => AiInpaint.Fill(copy, mask));
                // The inpainted bitmap is written to the original layer as one undoable edit and
                // then disposed.
                using (result) S.WriteLayerBitmap(l, result, "Odstranit objekt (AI)");
                // The selection is cleared only after a successful write; after a failure it
                // remains, so the user can try again.
                S.ClearSelection();
                S.Say("Objekt odstraneny modelom LaMa (Ctrl+Z vrati).");
            }
            catch (Exception ex)
            {
                S.Say("Odstranenie zlyhalo: " + ex.Message);
                LogError?.Invoke("lama", ex.ToString());
            }
            finally { copy.Dispose(); mask.Dispose(); _busy = false; }
        }

        private async Task GenerativeFill()
        {
            var s = AiSettings.Load();
            // Cloud tools skip Begin because there is nothing to download. Without a key, the tool
            // shows the settings dialog and does nothing else.
            if (!s.HasKey) { S.Say(s.MissingText); AiSettingsDialog.Show(_w); return; }   // only a log-in; cloud does not care about the GPU
            if (!S.HasSelection || S.Selection == null) { S.Say("Najprv oznac oblast vyberom (co sa ma prekreslit)."); return; }
            var prompt = Prompt("Co ma byt v oznacenej oblasti? (napr. \"modra obloha s mrakmi\", \"drevena lavicka\")", "");
            if (string.IsNullOrWhiteSpace(prompt)) return;
            // The busy check comes after the modal prompt, so a tool that is running keeps its
            // claim and this request simply disappears.
            if (_busy) return;
            _busy = true;
            try
            {
                var doc = S.Doc;
                var b = Raster.Bounds(S.Selection)!.Value;
                // Context besides the selection - the model draws better against a known background.
                var margX = Math.Max(32, b.Width / 2);
                var margY = Math.Max(32, b.Height / 2);
                var crop = SKRectI.Intersect(new SKRectI(b.Left - margX, b.Top - margY, b.Right + margX, b.Bottom + margY),
                    new SKRectI(0, 0, doc.Width, doc.Height));
                using var comp = S.Renderer.RenderBitmap(doc);
                using var cropImg = Raster.Crop(comp, crop);
                using var cropSel = Raster.Crop(S.Selection, crop);
                // The image and the selection are both resized to the same API dimensions, so the
                // mask lines up with the picture pixel for pixel.
                var (apiW, apiH) = AiCloud.ImageSize(crop.Width, crop.Height);
                using var img = AiModels.Resized(cropImg, apiW, apiH);
                using var sel = AiModels.Resized(cropSel, apiW, apiH);
                using var apiMask = InvertAlpha(sel);   // the API wants alpha 0 = to be drawn

                S.Say("OpenAI kresli... (desiatky sekund)");
                using var edited = await AiCloud.EditAsync(s, img, apiMask, prompt);
                // The API result is scaled back to the crop's pixel size, so it matches cropSel
                // for masking.
                using var back = AiModels.Resized(edited, crop.Width, crop.Height);
                using var soft = Raster.Blur(cropSel, 2f);   // a feathered layer mask, not a knife cut
                // Only the feathered selection area of the generated image survives; everything
                // else becomes transparent.
                using var result = Masked(back, soft);

                // The result becomes a separate layer, and the original layer is left untouched.
                var nl = S.AddBitmapLayer(result, "AI: " + Short(prompt));
                S.Edit("Umiestnit", d =>
                {
                    var L = d.Find(nl.Id)!;
                    // Layer position is its centre, so centring on the crop's midpoint at scale 1
                    // puts the patch exactly over the area that was sent.
                    L.X = crop.MidX;
                    L.Y = crop.MidY;
                    L.ScaleX = L.ScaleY = 1;
                }, null, true);
                S.Say("Hotovo - nova vrstva nad obrazkom (da sa skryt, upravit alebo zmazat).");
            }
            catch (Exception ex)
            {
                S.Say("Generativne doplnenie zlyhalo: " + ex.Message);
                LogError?.Invoke("fill", ex.ToString());
            }
            finally { _busy = false; }
        }

        private async Task Outpaint()
        {
            var s = AiSettings.Load();
            if (!s.HasKey) { S.Say(s.MissingText); AiSettingsDialog.Show(_w); return; }
            // Percent of the original to the left/right and to the top/bottom.
            var raw = Prompt("O kolko percent rozsirit do stran (vlavo a vpravo spolu) a hore/dole? napr. \"30 0\"", "30 0");
            if (string.IsNullOrWhiteSpace(raw)) return;
            // Parsing example: "30 0" gives px 30 and py 0, "20" gives 20 and 0, and an unparsable
            // first value falls back to 30. Parsing uses the current culture.
            var parts = raw.Split(new[] { ' ', ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
            double px = parts.Length >= 1 && double.TryParse(parts[0], out var a) ? a : 30;
            double py = parts.Length >= 2 && double.TryParse(parts[1], out var b) ? b : 0;
            var what = Prompt("Co ma byt na novych okrajoch? (prazdne = pokracovat v obrazku)", "");
            // Prompt returns null only when the dialog is cancelled, so an empty string still
            // proceeds and uses the default prompt.
            if (what == null) return;   // cancelled - empty text is allowed
            if (_busy) return;
            _busy = true;
            try
            {
                var doc = S.Doc;
                var ow = doc.Width;
                var oh = doc.Height;
                // Each percentage is clamped to 0-200. For example, a 1000x800 document with "30
                // 0" becomes 1300x800.
                var nw = (int)Math.Round(ow * (1 + Math.Clamp(px, 0, 200) / 100));
                var nh = (int)Math.Round(oh * (1 + Math.Clamp(py, 0, 200) / 100));
                if (nw == ow && nh == oh) { S.Say("Nic sa nerozsiruje."); return; }
                // The canvas grows as its own undoable edit before the cloud call, which is why a
                // later failure leaves the canvas enlarged.
                S.Edit("Rozsirit platno (AI)", d =>
                {
                    // New area around the centre, in every layer at its place, transparent.
                    Editing.ResizeCanvas(d, nw, nh, 0.5, 0.5);
                }, null, true);
                // Integer division splits the growth evenly; with 1300 - 1000 the old picture
                // starts at left 150 and top 0.
                var left = (nw - ow) / 2;               // the old picture now sits here
                var top = (nh - oh) / 2;

                using var comp = S.Renderer.RenderBitmap(S.Doc, null, null, true);   // the whole picture, now already enlarged
                var (apiW, apiH) = AiCloud.ImageSize(nw, nh);
                using var img = AiModels.Resized(comp, apiW, apiH);
                // The mask on the API scale: alpha 0 on the new edges plus a strip a few px wide
                // into the old picture (drawn there), 255 where the picture already is (left alone).
                using var apiMask = new SKBitmap(apiW, apiH, SKColorType.Bgra8888, SKAlphaType.Premul);
                // These factors convert canvas coordinates to API coordinates for the mask
                // rectangle.
                float sx = (float)apiW / nw, sy = (float)apiH / nh;
                // The strip is 2 % of the smaller API side. It only shrinks the protected
                // rectangle on sides that actually grew, so unchanged borders stay fully
                // protected.
                var band = Math.Min(apiW, apiH) * 0.02f;
                using (var cv = new SKCanvas(apiMask))
                {
                    cv.Clear(SKColors.Transparent);
                    using var p = new SKPaint { Color = SKColors.White };
                    cv.DrawRect(new SKRect((left * sx + (left > 0 ? band : 0)), (top * sy + (top > 0 ? band : 0)),
                        ((left + ow) * sx - (left > 0 ? band : 0)), ((top + oh) * sy - (top > 0 ? band : 0))), p);
                }

                var prompt = string.IsNullOrWhiteSpace(what)
                    ? "Seamlessly extend the photo beyond its borders, same scene, same lighting and style."
                    : what;
                S.Say("OpenAI domaluje okraje... (desiatky sekund)");
                using var edited = await AiCloud.EditAsync(s, img, apiMask, prompt);
                using var back = AiModels.Resized(edited, nw, nh);
                // The same geometry at canvas scale, inverted: opaque over the new edges and the
                // strip, cleared over the old picture. It decides which generated pixels are kept.
                using var hole = new SKBitmap(nw, nh, SKColorType.Bgra8888, SKAlphaType.Premul);
                using (var cv = new SKCanvas(hole))
                {
                    cv.Clear(SKColors.White);
                    using var p = new SKPaint { BlendMode = SKBlendMode.Clear };
                    var band2 = Math.Min(nw, nh) * 0.02f;
                    cv.DrawRect(new SKRect(left + (left > 0 ? band2 : 0), top + (top > 0 ? band2 : 0),
                        left + ow - (left > 0 ? band2 : 0), top + oh - (top > 0 ? band2 : 0)), p);
                }
                // A blur of 1 % of the smaller side softens the seam between the old picture and
                // the generated edges.
                using var feather = Raster.Blur(hole, Math.Min(nw, nh) * 0.01f);
                using var result = Masked(back, feather);

                // The generated edges go into their own full-canvas layer, and the original layers
                // stay as they are.
                var nl = S.AddBitmapLayer(result, "AI: rozsirenie");
                S.Edit("Umiestnit", d =>
                {
                    var L = d.Find(nl.Id)!;
                    L.X = nw / 2.0;         // full-canvas layer at the origin:
                    L.Y = nh / 2.0;         // the affine places its centre here
                    L.ScaleX = L.ScaleY = 1;
                }, null, true);
                // The canvas is larger now, so the view is refitted to show it all.
                _w.Canvas.FitToView();
                S.Say($"Platno {nw} x {nh} px - okraje domalovane do novej vrstvy.");
            }
            catch (Exception ex)
            {
                S.Say("Rozsirenie zlyhalo: " + ex.Message + " (platno ostalo zvacsene - Ctrl+Z vrati)");
                LogError?.Invoke("outpaint", ex.ToString());
            }
            finally { _busy = false; }
        }

        // ---------------- upscaler / restorer / description ----------------

        private Core.Layer? ActiveImage()
        {
            var l = S.Active;
            if (l == null) { S.Say("Vyber obrazkovu vrstvu."); return null; }
            // A non-image layer is rasterized first. If the active layer still has no image
            // afterwards, the method returns null.
            if (l.Kind != "image") { S.Rasterize(l); l = S.Active; }
            return l?.Image == null ? null : l;
        }

        private async Task Upscale(int factor)
        {
            var l = ActiveImage();
            if (l == null) return;
            var src = S.Renderer.File(S.Doc, l.Image!.File);
            if (src == null) return;
            // Safety limit: the result at most around 64 Mpx (the model output is Mpx * factor^2).
            long srcPixels = (long)src.Width * src.Height;
            if (srcPixels * factor * factor > 64_000_000)
            {
                S.Say($"Vysledok by mal {(srcPixels * factor * factor) / 1e6:0} Mpx - to je privela (najviac 64 Mpx).");
                return;
            }
            if (!await Begin(AiModels.Upscaler)) return;
            var copy = src.Copy();              // snapshot against scribbling while the model runs
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // The model receives the snapshot, not the live cached bitmap, so edits made
                // during the run do not change its input.
                var big = await Task.Run(() => AiUpscale.Upscale(copy, factor,
                    new Progress<double>(v => S.Say($"AI zvacsenie {factor}x... {v * 100:0} %"))));
                using (big)
                {
                    // Keep the apparent size: a factor-times larger file in the same place.
                    var inv = 1.0 / factor;
                    // Writing the bitmap and scaling the layer are two separate edits; the scale
                    // is applied afterwards to the same layer id.
                    S.WriteLayerBitmap(l, big, $"Zvacsit {factor}x (AI)");
                    S.Edit("Zvacsit (AI)", d =>
                    {
                        var L = d.Find(l.Id)!;
                        L.ScaleX *= inv;
                        L.ScaleY *= inv;
                    }, null, true);    // coalesce: the scale changes one property with one value
                    S.Say($"Zvacsene na {big.Width} x {big.Height} px za {sw.Elapsed.TotalSeconds:0} s. Vacsie platno: Platno... -> Velkost obrazka.");
                }
            }
            catch (Exception ex)
            {
                S.Say("Zvacsenie zlyhalo: " + ex.Message);
                LogError?.Invoke("upscale", ex.ToString());
            }
            finally { copy.Dispose(); _busy = false; }
        }

        private async Task Enhance()
        {
            var l = ActiveImage();
            if (l == null) return;
            var src = S.Renderer.File(S.Doc, l.Image!.File);
            if (src == null) return;
            // The size limit is checked before Begin, so a refusal leaves no busy flag or download
            // behind.
            if ((long)src.Width * src.Height > 16_000_000)
            {
                S.Say("Fotka je prilis velka na AI vylepsenie (najviac 16 Mpx).");
                return;
            }
            // Enhance uses the upscaler model, so the download is shared with the zoom tools.
            if (!await Begin(AiModels.Upscaler)) return;
            var copy = src.Copy();              // snapshot against scribbling while the model runs
            try
            {
                var result = await Task.Run(() => AiUpscale.Enhance(copy,
                    new Progress<double>(v => S.Say($"AI vylepsenie... {v * 100:0} %"))));
                // The enhanced bitmap replaces the layer's pixels as one undoable edit and is
                // disposed afterwards.
                using (result) S.WriteLayerBitmap(l, result, "Vylepsit (AI)");
                S.Say("Fotka vylepsena (odsumenie a doostrenie). Ctrl+Z vrati.");
            }
            catch (Exception ex) { S.Say("Vylepsenie zlyhalo: " + ex.Message); }
            finally { copy.Dispose(); _busy = false; }
        }

        /// <summary>
        /// Runs synchronously on the UI thread, makes no copy and does not check or set _busy.
        /// </summary>
        private void AutoEnhance()
        {
            // No model, no download - instant, and usually already enough for a dull photo.
            var l = ActiveImage();
            if (l == null) return;
            var src = S.Renderer.File(S.Doc, l.Image!.File);
            if (src == null) return;
            using (var result = Raster.AutoEnhance(src))
            {
                S.WriteLayerBitmap(l, result, "Auto vylepsenie");
                S.Say("Auto vylepsenie: urovne, sytost a doostrenie.");
            }
        }

        private async Task Describe()
        {
            var s = AiSettings.Load();
            if (!s.HasKey) { S.Say(s.MissingText); AiSettingsDialog.Show(_w); return; }
            if (_busy) return;
            _busy = true;
            try
            {
                S.Say("AI popisuje obrazok...");
                using var comp = S.Renderer.RenderBitmap(S.Doc);
                // The rendered composite is sent to the cloud; comp stays alive until the await
                // returns.
                var (desc, tags) = await AiCloud.DescribeAsync(s, comp);
                // An action like any other - and named after what it was about.
                S.Edit("Popis (AI)", d =>
                {
                    d.Description = desc;
                    d.Tags = tags;
                }, null, true);
                // The tag part is added only when the model returned at least one tag.
                S.Say("Popis: " + desc + (tags.Count > 0 ? "  |  znacky: " + string.Join(", ", tags) : ""));
            }
            catch (Exception ex) { S.Say("Popis zlyhal: " + ex.Message); }
            finally { _busy = false; }
        }

        // ---------------- masks ----------------

        /// <summary>The mask the APIs want: alpha 0 over the selection
        /// and 255 outside it.</summary>
        private static unsafe SKBitmap InvertAlpha(SKBitmap sel)
        {
            // The output has the same size as sel. The source alpha is read at byte 3 of each
            // 4-byte pixel, and RowBytes is used as the stride for both bitmaps.
            var r = new SKBitmap(sel.Width, sel.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            byte* s = (byte*)sel.GetPixels();
            byte* d = (byte*)r.GetPixels();
            for (int y = 0; y < sel.Height; y++)
                for (int x = 0; x < sel.Width; x++)
                {
                    // Selected pixels (alpha 255) become 0 and unselected pixels (alpha 0) become
                    // 255; partial alpha is inverted proportionally.
                    byte a = (byte)(255 - s[y * sel.RowBytes + x * 4 + 3]);
                    byte* o = d + y * r.RowBytes + x * 4;
                    // Writing a into all four channels gives premultiplied white at alpha a, which
                    // keeps the colour values within the alpha.
                    o[0] = a; o[1] = a; o[2] = a; o[3] = a;
                }
            return r;
        }

        /// <summary>The returned picture where the mask is, transparent everywhere else -
        /// so it can become a normal layer over the original.</summary>
        private static SKBitmap Masked(SKBitmap img, SKBitmap mask)
        {
            // Pixels start fully transparent, and the image is then drawn over them at its own
            // size.
            var r = new SKBitmap(img.Width, img.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var cv = new SKCanvas(r);
            cv.Clear(SKColors.Transparent);
            cv.DrawBitmap(img, 0, 0);
            using var p = new SKPaint { BlendMode = SKBlendMode.DstIn };   // keep what the mask keeps
            // DstIn keeps each image pixel in proportion to the mask's alpha, with the mask
            // stretched to the image size. A feathered pixel with alpha 128 is left at about half
            // opacity.
            cv.DrawBitmap(mask, new SKRect(0, 0, img.Width, img.Height), p);
            return r;
        }

        /// <summary>
        /// Layer names are capped at 30 characters; a 35-character prompt keeps its first 30
        /// characters plus "...".
        /// </summary>
        private static string Short(string s) => s.Length <= 30 ? s : s.Substring(0, 30) + "...";

        // ---------------- dialog ----------------

        private string? Prompt(string title, string value)
        {
            // Modal dialog centred on the editor window; it returns null on cancel and the typed
            // text on OK or Enter.
            var w = new Window { Title = "AI", Width = 520, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = _w, Background = Ui.Brush("Surface"), ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false };
            var p = new StackPanel { Margin = new Thickness(14) };
            p.Children.Add(new TextBlock { Text = title, Style = Ui.Style("Dim"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
            var t = new TextBox { Text = value, AcceptsReturn = false };
            var ok = new Button { Content = "OK", Style = Ui.Style("Primary"), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Padding = new Thickness(14, 5, 14, 5) };
            ok.Click += (_, _) => w.DialogResult = true;
            // Enter accepts the text just like the OK button; closing the window without accepting
            // makes ShowDialog return false.
            t.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) w.DialogResult = true; };
            p.Children.Add(t); p.Children.Add(ok);
            w.Content = p;
            // The preset value is selected so that typing replaces it at once.
            t.SelectAll(); t.Focus();
            if (w.ShowDialog() != true) return null;
            return t.Text;
        }
    }
}
