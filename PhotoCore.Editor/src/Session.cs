/*
 * Holds the editing state of one open document: the current Document, the layer selection, the
 * undo history, the renderer, the brush flags and a pixel selection. Every document change goes
 * through Edit, which records a history step, runs the change, marks the session dirty, optionally
 * saves through DocStore and raises Changed. Undo, redo and history jumps swap in the document
 * returned by History and then drop any active or selected ids that no longer exist. Operations
 * that produce pixels first write a new PNG file and then store only its file reference inside an
 * Edit step.
 */
using PhotoCore.Core;
using SkiaSharp;

namespace PhotoCore.Editor;

/// <summary>Stav otvoreného projektu: dokument, história, render, štetec.
/// Prekresľuje sa cez udalosť <see cref="Changed"/>.</summary>
public sealed class Session : IDisposable
{
    public Document Doc { get; private set; }

    /// <summary>Aktívna = posledná vybraná vrstva (kurzor).</summary>
    public string? ActiveLayerId { get; private set; }

    /// <summary>Výber viacerých vrstiev (Ctrl+klik, rozsah) — id vrstiev.
    /// Prázdne = vyberá sa len <see cref="ActiveLayerId"/>.</summary>
    public HashSet<string> SelectedIds { get; } = new();

    public Session(Document doc)
    {
        Doc = doc;
        // The starting active layer is the last one in the list, or null for an empty document;
        // SelectedIds starts empty, so selection-based edits fall back to the active layer.
        ActiveLayerId = doc.Layers.LastOrDefault()?.Id;
    }

    /// <summary>
    /// Resolved by id on every access, so it follows the current Doc after an undo replaces the
    /// document object.
    /// </summary>
    public Layer? Active => ActiveLayerId is null ? null : Doc.Find(ActiveLayerId);

    /// <summary>Vybrané vrstvy v poradí dokumentu.</summary>
    public List<Layer> Selected => Doc.Layers
        .Where(l => SelectedIds.Contains(l.Id)).ToList();

    /// <summary>
    /// True only with two or more ids; a single selected layer behaves like the plain active layer.
    /// </summary>
    public bool MultiSelect => SelectedIds.Count > 1;

    /// <summary>Klik v strome: nahradí výber jednou vrstvou.</summary>
    public void Select(string? id)
    {
        // A null or unknown id clears both the active layer and the selection instead of keeping a
        // stale id.
        ActiveLayerId = id is not null && Doc.Find(id) is not null ? id : null;
        SelectedIds.Clear();
        if (ActiveLayerId is not null) SelectedIds.Add(ActiveLayerId);
        Changed?.Invoke();
    }

    /// <summary>Ctrl+klik: pridá/odoberie z výberu.</summary>
    public void ToggleSelect(string id)
    {
        if (Doc.Find(id) is null) return;
        // HashSet.Add returns false when the id is already present, which is the signal to
        // deselect it instead.
        if (!SelectedIds.Add(id))
        {
            SelectedIds.Remove(id);
            // The new active id is whichever remaining id the set enumerates first, or null once
            // the set is empty.
            if (ActiveLayerId == id)
                ActiveLayerId = SelectedIds.FirstOrDefault();
        }
        else ActiveLayerId = id;
        Changed?.Invoke();
    }

    /// <summary>Shift+klik: celý rozsah od aktívnej.</summary>
    public void SelectRange(string id)
    {
        // The range is taken by index in Doc.Layers, inclusive at both ends; with the active layer
        // at index 1, a click at 4 selects 1 to 4, and a click at 0 selects 0 to 1 because of Min
        // and Max.
        int a = ActiveLayerId is null ? -1 : Doc.IndexOf(ActiveLayerId);
        int b = Doc.IndexOf(id);
        // Without a usable anchor this acts as a plain click, which also clears everything when
        // the clicked id is unknown.
        if (a < 0 || b < 0) { Select(id); return; }
        SelectedIds.Clear();
        for (int i = Math.Min(a, b); i <= Math.Max(a, b); i++)
            SelectedIds.Add(Doc.Layers[i].Id);
        ActiveLayerId = id;
        Changed?.Invoke();
    }

    /// <summary>Zmena stavu — plátno a panely sa prekreslia.</summary>
    public event Action? Changed;
    /// <summary>Hlásenia pre používateľa (chyby, stav).</summary>
    public event Action<string>? Message;
    public void Say(string text) => Message?.Invoke(text);

    /// <summary>Editácia VŠETKÝCH vybraných vrstiev (apply = zmena jednej
    /// vrstvy). Bez výberu aktívnej. Jeden záznam histórie.</summary>
    public void EditSelected(string label, Action<Layer> action,
        string? mergeKey = null)
    {
        // The ids are copied before Edit runs. Each id is looked up again in the document passed
        // to the action, and ids missing there are skipped.
        var ids = SelectedIds.Count > 0
            ? SelectedIds.ToList()
            : ActiveLayerId is null ? new List<string>() : new List<string>
            { ActiveLayerId };
        if (ids.Count == 0) return;
        // All affected layers change inside one Edit call, giving a single history entry, one save
        // and one Changed event.
        Edit(label, d =>
        {
            foreach (var id in ids)
                if (d.Find(id) is { } l) action(l);
        }, mergeKey);
    }

    public History History { get; } = new();
    public Renderer Renderer { get; } = new();

    /// <summary>Štetec maľuje do masky vrstvy.</summary>
    public bool MaskPaint { get; set; }

    /// <summary>Náhľad masky v plátne.</summary>
    public bool ShowMask { get; set; }

    /// <summary>Bitmapa masky zarovnaná na rozmer vrstvy. Bez masky sa
    /// vráti biela (plne viditeľná).</summary>
    public SKBitmap MaskBitmap(Layer l)
    {
        // The size is the layer's natural size rounded and clamped to at least 1, so 99.6 by 0.3
        // gives 100 by 1.
        int w = Math.Max(1, (int)Math.Round(l.NaturalWidth));
        int h = Math.Max(1, (int)Math.Round(l.NaturalHeight));
        if (l.Mask?.File is { } f &&
            Renderer.File(Doc, f) is { } src)
        {
            // A copy is returned so the caller owns it and can paint into or dispose it without
            // touching the bitmap returned by Renderer.File.
            if (src.Width == w && src.Height == h) return src.Copy();
            var dst = new SKBitmap(w, h, SKColorType.Bgra8888,
                SKAlphaType.Premul);
            using var c = new SKCanvas(dst);
            c.Clear(SKColors.Transparent);
            using var p = new SKPaint
            {
                FilterQuality = SKFilterQuality.High
            };
            // A mask file of another size is stretched over the whole w by h area.
            c.DrawBitmap(src, new SKRect(0, 0, w, h), p);
            return dst;
        }
        // A layer without a mask, or whose mask file the renderer cannot provide, gets a fully
        // white bitmap.
        return Raster.Solid(w, h, SKColors.White);
    }

    /// <summary>Po priamej úprave bitmapy (štetec masky/výberu) — vynúti
    /// prekreslenie.</summary>
    public void Refresh()
    {
        Changed?.Invoke();
    }

    public void Edit(string label, Action<Document> action,
        string? mergeKey = null, bool commit = true)
    {
        // The snapshot is pushed before the action runs, so undo returns to the pre-edit state;
        // mergeKey is passed on for History to use when combining edits.
        History.Push(Doc, label, mergeKey);
        action(Doc);
        Editing.Touch(Doc);
        Dirty = true;
        // With commit false the disk write is skipped; ImportPsd uses this to save once after a
        // batch. Dirty then stays true until a SaveQuiet succeeds.
        if (commit) SaveQuiet();

        Changed?.Invoke();
    }

    /// <summary>
    /// Set by every edit and history move and cleared only by a successful SaveQuiet.
    /// </summary>
    public bool Dirty { get; private set; }

    /// <summary>Vráti krok späť: dokument sa berie z histórie, render sa
    /// celý zneplatní a stav sa uloží.</summary>
    public void Undo()
    {
        // Null means there is nothing to undo, and the session stays unchanged.
        var doc = History.Undo(Doc);
        if (doc is null) return;
        Doc = doc;
        Dirty = true;
        // If the active layer does not exist in the restored document, the top-most (last) layer
        // becomes active; selected ids missing from it are pruned.
        if (ActiveLayerId is not null && Doc.Find(ActiveLayerId) is null)
            ActiveLayerId = Doc.Layers.LastOrDefault()?.Id;
        SelectedIds.RemoveWhere(x => Doc.Find(x) is null);
        // The whole renderer is invalidated because any layer may differ in the restored document.
        Renderer.Invalidate();
        SaveQuiet();
        Changed?.Invoke();
    }

    public void Redo()
    {
        // Same repair sequence as Undo, applied to the document History returns for redo.
        var doc = History.Redo(Doc);
        if (doc is null) return;
        Doc = doc;
        Dirty = true;
        if (ActiveLayerId is not null && Doc.Find(ActiveLayerId) is null)
            ActiveLayerId = Doc.Layers.LastOrDefault()?.Id;
        SelectedIds.RemoveWhere(x => Doc.Find(x) is null);
        Renderer.Invalidate();
        SaveQuiet();
        Changed?.Invoke();
    }

    /// <summary>Skok na stav v histórii (klik na položku). Rovnaké
    /// spracovanie ako undo/redo.</summary>
    public void JumpTo(int index)
    {
        // Same repair sequence as Undo; a null result leaves the session unchanged.
        var doc = History.JumpTo(index, Doc);
        if (doc is null) return;
        Doc = doc;
        Dirty = true;
        if (ActiveLayerId is not null && Doc.Find(ActiveLayerId) is null)
            ActiveLayerId = Doc.Layers.LastOrDefault()?.Id;
        SelectedIds.RemoveWhere(x => Doc.Find(x) is null);
        Renderer.Invalidate();
        SaveQuiet();
        Changed?.Invoke();
    }

    public void SaveQuiet()
    {
        // A failure is reported through Message instead of being thrown, and Dirty stays true.
        try { DocStore.Save(Doc); Dirty = false; }
        catch (Exception e) { Say("Ulozenie zlyhalo: " + e.Message); }
    }

    // ---- Výber plochy (maska ako bitmapa, cesta pre obrys) ----

    public SKBitmap? Selection { get; private set; }
    /// <summary>
    /// The selection bitmap is in document space; the optional path is only kept alongside it.
    /// </summary>
    public SKPath? SelectionPath { get; private set; }

    public void SetSelection(SKBitmap? mask, SKPath? path = null)
    {
        // The session owns the selection bitmap: the previous one is disposed here, so a caller
        // must not keep using a bitmap after replacing it. The path is not disposed.
        Selection?.Dispose();
        Selection = mask;
        SelectionPath = path;
        Changed?.Invoke();
    }

    public void ClearSelection() => SetSelection(null, null);
    public bool HasSelection => Selection is not null;

    /// <summary>Maska výberu prevedená do priestoru vrstvy (inverzná
    /// transformácia vrstvy).</summary>
    public SKBitmap? SelectionForLayer(Layer l) =>
        Selection is null ? null : ToLayerSpace(l, Selection);

    /// <summary>
    /// Builds the inverse of the layer's placement on the canvas: a centre offset, the inverse
    /// scale with the flip sign, the inverse skew, a negative rotation and a negative position.
    /// Drawing the document bitmap at 0,0 then lands document pixels in the layer's own pixel grid.
    /// </summary>
    public static SKBitmap? ToLayerSpace(Layer l, SKBitmap docBitmap)
    {
        int w = (int)Math.Round(l.NaturalWidth);
        int h = (int)Math.Round(l.NaturalHeight);
        // Returns null for a layer whose rounded natural size is zero or negative.
        if (w <= 0 || h <= 0) return null;
        var dst = new SKBitmap(w, h, SKColorType.Bgra8888,
            SKAlphaType.Premul);
        using (var c = new SKCanvas(dst))
        {
            c.Clear(SKColors.Transparent);
            c.Translate((float)(w / 2.0), (float)(h / 2.0));
            // The flip is folded into the scale sign; ScaleX 2 with FlipX gives a factor of -0.5.
            c.Scale((float)(1.0 / (l.ScaleX * (l.FlipX ? -1 : 1))),
                (float)(1.0 / (l.ScaleY * (l.FlipY ? -1 : 1))));
            var (sx, sy) = Editing.SkewTan(l); // presne opak editora
            if (sx != 0 || sy != 0)
            {
                // This is the inverse of the shear matrix with rows (1, sx) and (sy, 1); with sx =
                // 0.5 and sy = 0, det is 1 and the rows become (1, -0.5) and (0, 1).
                double det = 1.0 - sx * sy;
                var skew = new SKMatrix((float)(1.0 / det), (float)(-sx / det), 0,
                    (float)(-sy / det), (float)(1.0 / det), 0, 0, 0, 1);
                c.Concat(ref skew);
            }
            c.RotateDegrees((float)-l.RotationDeg);
            c.Translate((float)-l.X, (float)-l.Y);
            // Perspektíva: inverzná matica vrstvy sa predradí k aktuálnej
            // transformácii.
            var m = Editing.PerspectiveMatrix(l);
            // A perspective matrix that cannot be inverted is ignored. Composing it as persp times
            // the current matrix applies the inverse perspective to points after the other inverse
            // steps, in the layer's pixel grid.
            if (m is not null && Editing.Invert3x3(m) is { } inv)
            {
                var persp = new SKMatrix(
                    (float)inv[0], (float)inv[1], (float)inv[2],
                    (float)inv[3], (float)inv[4], (float)inv[5],
                    (float)inv[6], (float)inv[7], (float)inv[8]);
                var cur = c.TotalMatrix;
                c.SetMatrix(SKMatrix.Concat(persp, cur));
            }
            using var p = new SKPaint { FilterQuality = SKFilterQuality.High };
            c.DrawBitmap(docBitmap, 0, 0, p);
        }
        return dst;
    }

    /// <summary>Uloží bitmapu ako NOVÝ súbor vrstvy a zapíše ho do
    /// dokumentu ako krok histórie.</summary>
    public void WriteLayerBitmap(Layer l, SKBitmap bmp, string label)
    {
        // The file is written before the edit step, and the step only swaps the reference. The
        // previous file is not deleted here, so an undo back to the old reference still finds it.
        string rel = DocStore.NewLayerFile(Doc, l.Id);
        Raster.SavePng(bmp, DocStore.Resolve(Doc, rel));
        Edit(label, d =>
        {
            var cur = d.Find(l.Id);
            // A layer that is gone or has no image content is left as it is, but Edit still
            // records the history step.
            if (cur?.Image is null) return;
            cur.Image.File = rel;
            cur.Image.Width = bmp.Width;
            cur.Image.Height = bmp.Height;
        });
        Renderer.Invalidate(l.Id);
    }

    // ---- Masky ----

    /// <summary>Zapíše rasterovú masku vrstvy do NOVÉHO súboru a nastaví ju
    /// vrstve ako krok histórie. Chýbajúcu masku vytvorí.</summary>
    public void WriteLayerMask(Layer l, SKBitmap mask, string label)
    {
        string rel = DocStore.NewLayerFile(Doc, l.Id, "-mask");
        Raster.SavePng(mask, DocStore.Resolve(Doc, rel));
        Edit(label, d =>
        {
            var cur = d.Find(l.Id);
            if (cur is null) return;
            // Creates a LayerMask when the layer had none.
            cur.Mask ??= new LayerMask();
            cur.Mask.File = rel;
        });
    }

    public Layer? ImportImage(string path, bool fit = true)
    {
        // The reader's own error text is preferred over the generic message.
        SKBitmap? bmp = Raster.Decode(path);
        if (bmp is null)
        {
            Say(Raster.LastDecodeError ??
                "Obrazok sa nepodarilo nacitat: " + Path.GetFileName(path));
            return null;
        }
        var exif = PhotoInput.ReadExif(path);
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // Only PNG, JPEG and WebP files can be kept as they are; any other format is stored as a
        // PNG of the decoded bitmap.
        bool native = ext is ".png" or ".jpg" or ".jpeg" or ".webp";
        // Iný formát alebo otočenie podľa EXIF: uloží sa dekódovaná
        // bitmapa ako PNG.
        bool converted = !native;
        {
            using var codec = SKCodec.Create(path);
            // If SKCodec cannot open the file, it counts as having no rotation.
            converted = converted || (codec is not null
                && codec.EncodedOrigin != SKEncodedOrigin.TopLeft);
        }
        string id = Editing.NewId();
        string rel;
        if (converted)
        {
            rel = DocStore.NewLayerFile(Doc, id);
            Raster.SavePng(bmp, DocStore.Resolve(Doc, rel));
        }
        else
        {
            // Otherwise the unchanged source file becomes the layer's asset.
            rel = DocStore.ImportFile(Doc, id, path); // pôvodný súbor ako asset
        }
        Layer? layer = null;
        Edit("Vlozit obrazok", d =>
        {
            // The layer size comes from the decoded bitmap.
            layer = Editing.AddImageLayer(d, rel, bmp.Width, bmp.Height,
                Path.GetFileNameWithoutExtension(path), fit);
            // The id is replaced so it matches the id already used to name the layer's file.
            layer.Id = id;
            if (exif.Count > 0)
                layer.Image!.Meta = exif.Select(e => new MetaEntry
                {
                    Key = e.Key, Value = e.Value
                }).ToList();
        });
        // The bitmap is disposed only after Edit, because the action reads its size.
        bmp.Dispose();
        if (layer is not null) Select(layer.Id);
        return layer;
    }

    /// <summary>Import PSD: každá vrstva ako samostatná obrázková vrstva so
    /// svojou pozíciou, krytím, režimom a viditeľnosťou. Bez vrstiev sa
    /// vloží zlúčený obraz. Voliteľne sa najprv zmení rozmer plátna.</summary>
    /// <returns>Počet vložených vrstiev.</returns>
    public int ImportPsd(string path, bool resizeCanvas = false)
    {
        PsdDocument psd;
        // Any reader exception becomes a user message, and the method returns 0.
        try { psd = PsdReader.Read(path); }
        catch (Exception e)
        {
            Say("PSD sa nepodarilo nacitat: " + e.Message);
            return 0;
        }
        if (psd.Note is not null) Say(psd.Note);
        // The canvas resize is its own history step, recorded before any layer is added.
        if (resizeCanvas && psd.Width > 0 && psd.Height > 0)
            Edit("Rozmer platna", d =>
                Editing.ResizeCanvas(d, psd.Width, psd.Height, 0, 0));
        int assets = 0;
        // The merged image is used only when the file has no layers; it is added unscaled (fit
        // false).
        if (psd.Layers.Count == 0 && psd.Merged is not null)
        {
            AddBitmapLayer(psd.Merged,
                Path.GetFileNameWithoutExtension(path), false);
            psd.Merged.Dispose();
            return 1;
        }
        foreach (var pl in psd.Layers)
        {
            string id = Editing.NewId();
            string rel = DocStore.NewLayerFile(Doc, id);
            Raster.SavePng(pl.Bitmap, DocStore.Resolve(Doc, rel));
            int w = pl.Bitmap.Width, h = pl.Bitmap.Height;
            // PSD positions are top-left corners while layers store centres, so a 100 by 50 layer
            // at (10, 20) is centred at (60, 45). Each layer is its own history step with commit
            // false, so the disk write happens once at the end.
            Edit("PSD vrstva", d => d.Layers.Add(new Layer
            {
                Id = id, Kind = "image",
                Name = string.IsNullOrWhiteSpace(pl.Name) ? "Vrstva" : pl.Name,
                X = pl.X + w / 2.0, Y = pl.Y + h / 2.0,
                Opacity = pl.Opacity, Blend = pl.Blend, Visible = pl.Visible,
                Image = new ImageContent { File = rel, Width = w, Height = h }
            }), null, commit: false);
            // Width and height are already copied into locals, so the bitmap can be released after
            // the step.
            pl.Bitmap.Dispose();
            assets++;
        }
        psd.Merged?.Dispose();
        SaveQuiet();
        // List.Add appends, so the last PSD layer imported, now the top-most, becomes the single
        // selection.
        Select(Doc.Layers.LastOrDefault()?.Id);
        Say($"PSD: vlozenych {assets} vrstiev.");
        return assets;
    }

    /// <summary>Uloží bitmapu ako nový súbor a pridá ju ako obrázkovú
    /// vrstvu (krok histórie).</summary>
    public Layer AddBitmapLayer(SKBitmap bmp, string name, bool fit = true)
    {
        // The caller keeps ownership of bmp; it is not disposed here.
        string id = Editing.NewId();
        string rel = DocStore.NewLayerFile(Doc, id);
        Raster.SavePng(bmp, DocStore.Resolve(Doc, rel));
        Layer? layer = null;
        Edit("Vlozit obrazok", d =>
        {
            layer = Editing.AddImageLayer(d, rel, bmp.Width, bmp.Height,
                name, fit);
            layer.Id = id;
        });
        // Edit runs the action synchronously, so layer is set by the time it is read here.
        Select(layer!.Id);
        return layer;
    }

    /// <summary>Zlúči vrstvu s vrstvou pod ňou do jednej obrázkovej.</summary>
    public void MergeDown(Layer l)
    {
        // Index 0 is the bottom layer, so it has nothing below it to merge with.
        int index = Doc.IndexOf(l.Id);
        if (index <= 0)
        {
            Say("Pod vrstvou nie je s cim zlucit.");
            return;
        }
        var below = Doc.Layers[index - 1];
        // Only these two layers are flattened; the merged layer takes the lower layer's name and
        // is centred on the canvas.
        using var bmp = Raster.Flatten(Renderer, Doc,
            new[] { below.Id, l.Id });
        string id = Editing.NewId();
        string rel = DocStore.NewLayerFile(Doc, id);
        Raster.SavePng(bmp, DocStore.Resolve(Doc, rel));
        Edit("Zlucit dole", d =>
        {
            // The index is found again in the edited document. Removing i first keeps i - 1 valid:
            // merging C in [A, B, C] removes C, then B, and inserts the merged layer at 1, giving
            // [A, merged].
            int i = d.IndexOf(l.Id);
            var merged = new Layer
            {
                Id = id, Kind = "image", Name = below.Name,
                X = d.Width / 2.0, Y = d.Height / 2.0,
                Image = new ImageContent
                {
                    File = rel, Width = bmp.Width, Height = bmp.Height
                }
            };
            d.Layers.RemoveAt(i);
            d.Layers.RemoveAt(i - 1);
            d.Layers.Insert(i - 1, merged);
        });
        Select(id);
    }

    /// <summary>Zlúči všetky viditeľné vrstvy do jednej navrchu.</summary>
    public void FlattenAll()
    {
        // Hidden layers stay where they are; all visible ones are replaced by one new layer
        // appended on top.
        var ids = Doc.Layers.Where(x => x.Visible).Select(x => x.Id).ToList();
        if (ids.Count == 0) return;
        using var bmp = Raster.Flatten(Renderer, Doc, ids);
        string id = Editing.NewId();
        string rel = DocStore.NewLayerFile(Doc, id);
        Raster.SavePng(bmp, DocStore.Resolve(Doc, rel));
        Edit("Zlucit vsetko", d =>
        {
            d.Layers.RemoveAll(x => x.Visible);
            d.Layers.Add(new Layer
            {
                Id = id, Kind = "image", Name = "Zlucene",
                X = d.Width / 2.0, Y = d.Height / 2.0,
                Image = new ImageContent
                {
                    File = rel, Width = bmp.Width, Height = bmp.Height
                }
            });
        });
        Select(id);
    }

    /// <summary>Prevedie textovú/tvarovú vrstvu na obrázok v aktuálnej
    /// mierke; zrkadlenie zostáva v znamienku mierky.</summary>
    public void Rasterize(Layer l)
    {
        // Image layers are left untouched; text is measured first so its natural size is current.
        if (l.Kind == "image") return;
        if (l.Kind == "text") Renderer.MeasureText(l);
        // The bitmap is drawn at the absolute scale, and the sign is restored in the edit below. For
        // example, ScaleX = -2 with width 50 gives a 100-pixel bitmap and ScaleX = -1.
        double sx = Math.Abs(l.ScaleX);
        double sy = Math.Abs(l.ScaleY);
        int w = Math.Max(1, (int)Math.Round(l.NaturalWidth * sx));
        int h = Math.Max(1, (int)Math.Round(l.NaturalHeight * sy));
        var bmp = new SKBitmap(w, h, SKColorType.Bgra8888,
            SKAlphaType.Premul);
        using (var c = new SKCanvas(bmp))
        {
            c.Clear(SKColors.Transparent);
            // Scaling by the absolute factors makes content drawn at natural size fill the w by h
            // bitmap.
            c.Scale((float)sx, (float)sy);
            Renderer.DrawContent(c, Doc, l);
        }
        string id = Editing.NewId();
        string rel = DocStore.NewLayerFile(Doc, id);
        Raster.SavePng(bmp, DocStore.Resolve(Doc, rel));
        Edit("Previest na obrazok", d =>
        {
            var cur = d.Find(l.Id);
            if (cur is null) return;
            cur.Kind = "image";
            cur.Image = new ImageContent { File = rel, Width = w, Height = h };
            cur.Text = null;
            cur.Shape = null;
            cur.Drawing = null;
            cur.ScaleX = l.ScaleX < 0 ? -1 : 1;
            cur.ScaleY = l.ScaleY < 0 ? -1 : 1;
        });
        bmp.Dispose();
    }

    public void Dispose()
    {
        // Releases the selection bitmap and the renderer; the document and history are not
        // disposed here.
        Selection?.Dispose();
        Renderer.Dispose();
    }
}
