/*
 * Reads and writes Photoshop PSD files (version 1) for the editor. PsdReader parses the header,
 * then tries to turn each layer record and its channel data into a premultiplied BGRA SKBitmap. It
 * falls back to the flattened composite stored after the layer section when the depth or color
 * mode rules out layer reading, or when layer reading fails. PsdWriter renders each document
 * layer, together with the clipped layers above it, into its own cropped bitmap. It then writes
 * those as uncompressed four-channel layers followed by an uncompressed RGB composite, using the
 * same big-endian layout, name padding and blend keys the reader expects.
 */
using System.IO;
using System.Text;
using PhotoCore.Core;
using SkiaSharp;

namespace PhotoCore.Editor;

/// <summary>
/// X and Y are the layer's left and top offsets on the canvas. Blend holds the editor's blend name
/// as returned by MapBlend, not the four-character PSD key.
/// </summary>
public sealed record PsdLayer(string Name, SKBitmap Bitmap, int X, int Y, double Opacity, string Blend, bool Visible);

public sealed class PsdDocument
{
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>
    /// Set only when no layers were read; it can stay null if the composite itself could not be
    /// decoded.
    /// </summary>
    public SKBitmap? Merged { get; set; }
    /// <summary>
    /// Holds the reason for the fallback to the composite. When several checks fail, the later
    /// assignment overwrites the earlier one.
    /// </summary>
    public string? Note { get; set; }
    public List<PsdLayer> Layers { get; } = new();
}

/// <summary>Čítanie PSD — vrstvy len pre 8-bitové RGB a sivé, inak sa otvára zložený obraz.</summary>
public static class PsdReader
{
    /// <summary>
    /// Truncated files mostly do not throw, because the reader returns zeros past the end of the
    /// stream and clamps seeks to its length. The composite is decoded only when the layer list
    /// ends up empty, so a caller gets either Layers or Merged.
    /// </summary>
    public static PsdDocument Read(string path)
    {
        using var fs = File.OpenRead(path);
        using var r = new BigEndianReader(fs);
        if (r.Ascii(4) != "8BPS") throw new InvalidDataException("Toto nie je PSD subor.");
        // Version 2 is the large-document variant, whose wider length fields this parser does not
        // handle.
        var version = r.U16();
        if (version != 1) throw new InvalidDataException("PSB (velky format) zatial nevieme otvorit.");
        // The header continues with six reserved bytes, then channel count, height, width, bit
        // depth and color mode, in that order.
        r.Skip(6);
        var channels = r.U16();
        var height = r.I32();
        var width = r.I32();
        var depth = r.U16();
        var mode = r.U16();
        var doc = new PsdDocument { Width = width, Height = height };
        if (depth != 8) doc.Note = $"PSD ma {depth} bitov na kanal - vrstvy sa nedaju rozlozit, otvara sa zlozeny obraz.";
        // In the PSD spec, mode 3 is RGB and mode 1 is grayscale; only these two go through
        // ReadLayers.
        if (mode != 3 && mode != 1) doc.Note = "PSD nie je v RGB - otvara sa zlozeny obraz.";
        r.Skip(r.I32()); // color mode data
        r.Skip(r.I32()); // image resources
        // The section length is read as unsigned, and sectionEnd is fixed before parsing. The
        // composite can then be found even if ReadLayers stops part way.
        var layerMaskLength = r.U32();
        var sectionEnd = r.Position + layerMaskLength;
        if (depth == 8 && (mode == 3 || mode == 1) && layerMaskLength > 0)
        {
            // Any exception from the layer parser is turned into a fallback. Layers already
            // decoded are disposed and dropped, so the document never mixes a partial layer list
            // with the composite.
            try { ReadLayers(r, doc, sectionEnd); }
            catch (Exception ex)
            {
                doc.Note = $"Vrstvy sa necitali cele ({ex.Message}) - pouzity zlozeny obraz.";
                foreach (var l in doc.Layers) l.Bitmap.Dispose();
                doc.Layers.Clear();
            }
        }
        // zložený obraz je uložený v PSD na konci (používa sa ako náhrada, keď vrstvy nevieme čítať)
        r.Seek(sectionEnd);
        try
        {
            if (doc.Layers.Count == 0)
            {
                // The composite block starts with a single compression code shared by all its
                // planes.
                var compression = r.U16();
                // 16-bit samples are read as byte pairs and reduced to their high bytes.
                var sampleBytes = depth == 16 ? 2 : 1;
                // With 16-bit samples the plane is treated as twice as wide in bytes, so a
                // 100-pixel row becomes 200 one-byte columns before HighBytes narrows it back.
                CheckArea(width * sampleBytes, height, r.Length - r.Position);
                // At most four planes are decoded: color, or gray, plus one alpha. Extra channels
                // stored after them are ignored.
                var merged = ReadPlane(r, compression, width * sampleBytes, height, Math.Min(channels, 4));
                doc.Merged = sampleBytes == 2 ? HighBytes(merged, width, height) : merged;
            }
        }
        catch { /* zložený obraz je kozmetika */ }
        return doc;
    }

    /// <summary>
    /// Layer records all come first, and channel image data for every record follows in the same
    /// record and channel order. Records are therefore collected before any pixels are read. The
    /// final seek to dataEnd skips any padding or unread tail.
    /// </summary>
    private static void ReadLayers(BigEndianReader r, PsdDocument doc, long layerInfoEnd)
    {
        var infoLength = r.U32();
        var dataEnd = Math.Min(r.Position + infoLength, layerInfoEnd);
        // The count is a signed 16-bit value, so it is cast through short before the sign is
        // checked.
        int count = (short)r.U16();
        if (count < 0) count = -count; // záporné = alfa kanál v merged alfa
        var records = new List<Rec>();
        for (var i = 0; i < count; i++)
        {
            var rec = new Rec();
            rec.Top = r.I32(); rec.Left = r.I32(); rec.Bottom = r.I32(); rec.Right = r.I32();
            var channels = r.U16();
            for (var c = 0; c < channels; c++)
            {
                var id = (short)r.U16();
                // The stored length covers the 2-byte compression code plus the channel data,
                // which the pixel loop relies on when it computes each channel's end.
                var length = r.U32();
                rec.Channels.Add((id, length));
            }
            if (r.Ascii(4) != "8BIM") throw new InvalidDataException("poskodeny zaznam vrstvy");
            rec.Blend = r.Ascii(4);
            rec.Opacity = r.U8() / 255.0;
            r.U8(); // clipping
            var flags = r.U8();
            // Bit value 2 in the flags byte marks the layer hidden, so a cleared bit means
            // visible.
            rec.Visible = (flags & 2) == 0;
            r.U8(); // priplnok
            var extraLen = r.U32();
            // recEnd bounds everything after this point, so unknown mask, blend-range or extra
            // blocks cannot shift the next record.
            var recEnd = r.Position + extraLen;
            var maskLen = r.U32(); r.Skip(maskLen);
            var blendRangesLen = r.U32(); r.Skip(blendRangesLen);
            var nameLen = r.U8();
            rec.Name = Encoding.Latin1.GetString(r.Bytes(nameLen));
            // The Pascal name, with its length byte, is padded to a multiple of 4. For example,
            // nameLen 5 gives (5+1)%4 = 2, so 2 bytes are skipped and 8 bytes are used in total.
            var pad = (nameLen + 1) % 4;
            if (pad != 0) r.Skip(4 - pad);
            // rozšírené bloky — unicode názov je tam typicky
            while (r.Position + 12 <= recEnd)
            {
                var sig = r.Ascii(4);
                if (sig != "8BIM" && sig != "8B64") break;
                var key = r.Ascii(4);
                var len = r.U32();
                var next = r.Position + len + (len % 2);
                if (key == "luni")
                {
                    var blockEnd = Math.Min(r.Position + len, recEnd);
                    var n = r.I32();
                    // The declared character count is clamped to what fits in the block's bytes at
                    // two per UTF-16 unit, so an oversized count cannot read past the block.
                    var maxChars = Math.Max(0, (blockEnd - r.Position) / 2);
                    if (n > maxChars) n = (int)maxChars;
                    var sb = new StringBuilder();
                    for (var j = 0; j < n; j++) sb.Append((char)r.U16());
                    // An empty Unicode name keeps the Latin-1 Pascal name read above.
                    if (sb.Length > 0) rec.Name = sb.ToString();
                }
                r.Seek(Math.Min(next, recEnd));
            }
            r.Seek(recEnd);
            records.Add(rec);
        }

        foreach (var rec in records)
        {
            // Inverted or empty rectangles give a zero size. Their channels are still skipped by
            // length, so the stream stays aligned for the next layer.
            var w = Math.Max(0, rec.Right - rec.Left);
            var h = Math.Max(0, rec.Bottom - rec.Top);
            var planes = new Dictionary<int, byte[]>();
            foreach (var (channelId, length) in rec.Channels)
            {
                var end = r.Position + length;
                // The user mask channel (-2) has its own rectangle, not the layer's, so decoding
                // it with w and h would be wrong. It is skipped.
                if (w == 0 || h == 0 || channelId == -2) { r.Seek(end); continue; } // maska vrstvy — neuvažujeme
                var compression = r.U16();
                try
                {
                    // A bad channel, such as one with an unsupported compression or sizes that do
                    // not fit its byte length, is dropped on its own. The seek to end keeps the
                    // following channels aligned.
                    CheckArea(w, h, length);
                    planes[channelId] = ReadChannel(r, compression, w, h);
                }
                catch { /* poškodený kanál — vrstva sa poskladá bez neho */ }
                r.Seek(end);
            }
            // A layer without a decodable red or gray channel (key 0) gets no bitmap from Compose
            // and is left out of Layers.
            if (w == 0 || h == 0 || planes.Count == 0) continue;
            var bmp = Compose(planes, w, h);
            if (bmp == null) continue;
            doc.Layers.Add(new PsdLayer(rec.Name, bmp, rec.Left, rec.Top, rec.Opacity, MapBlend(rec.Blend), rec.Visible));
        }
        r.Seek(dataEnd);
    }

    /// <summary>Rozmery musia zodpovedať dátam: RLE rozbalí z 2 bajtov najviac 128 bajtov.</summary>
    private static void CheckArea(int w, int h, long available)
    {
        // Array.MaxLength / 4 keeps the BGRA bitmap, at 4 bytes per pixel, within array limits.
        // The factor 64 comes from RLE, where 2 input bytes expand to at most 128. For example,
        // 100 available bytes allow at most 6400 pixels.
        var area = (long)w * h;
        if (w < 0 || h < 0 || area > Array.MaxLength / 4 || area > Math.Max(0, available) * 64)
            throw new InvalidDataException("rozmery obrazu nezodpovedaju datam");
    }

    /// <summary>
    /// The wide bitmap holds each 16-bit sample as two adjacent pixels, high byte first in
    /// big-endian order. Copying every even pixel as a whole uint keeps only the high bytes of all
    /// four components at once. The wide bitmap is disposed here, so callers must not use it
    /// afterwards.
    /// </summary>
    private static unsafe SKBitmap HighBytes(SKBitmap wide, int w, int h)
    {
        var bmp = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
        var src = (byte*)wide.GetPixels();
        var dst = (byte*)bmp.GetPixels();
        for (var y = 0; y < h; y++)
        {
            var srow = (uint*)(src + y * wide.RowBytes);
            var drow = (uint*)(dst + y * bmp.RowBytes);
            for (var x = 0; x < w; x++) drow[x] = srow[x * 2];
        }
        wide.Dispose();
        return bmp;
    }

    private static byte[] ReadChannel(BigEndianReader r, int compression, int w, int h)
    {
        var data = new byte[w * h];
        // Compression 0 is raw bytes, one per pixel, row after row.
        if (compression == 0) { r.Read(data, 0, data.Length); return data; }
        if (compression != 1) throw new InvalidDataException($"kompresia {compression} (zip) sa nepodporuje");
        var rowLengths = new int[h];
        // For RLE, the channel starts with h row byte counts, 16 bits each in version 1, before
        // the packed rows.
        for (var i = 0; i < h; i++) rowLengths[i] = r.U16();
        for (var y = 0; y < h; y++)
            UnpackBits(r.Bytes(rowLengths[y]), data, y * w, w);
        return data;
    }

    /// <summary>Zložený obraz: kompresia, potom roviny po sebe (R, G, B, A).</summary>
    private static SKBitmap ReadPlane(BigEndianReader r, int compression, int w, int h, int channels)
    {
        // Keys follow Compose's convention: 0, 1 and 2 for color and -1 for alpha.
        var planes = new Dictionary<int, byte[]>();
        if (compression == 0)
        {
            for (var c = 0; c < channels; c++)
            {
                var data = new byte[w * h];
                r.Read(data, 0, data.Length);
                // The fourth merged plane (or the second of a two-plane gray image) is stored under
                // key -1, so Compose treats it as alpha, just like a layer's alpha channel.
                planes[c == 3 || (channels == 2 && c == 1) ? -1 : c] = data;
            }
        }
        else if (compression == 1)
        {
            // In the composite, the RLE row counts for all channels come before any packed data,
            // indexed channel by channel. Row y of channel c is therefore at c * h + y.
            var rowLengths = new int[channels * h];
            for (var i = 0; i < rowLengths.Length; i++) rowLengths[i] = r.U16();
            for (var c = 0; c < channels; c++)
            {
                var data = new byte[w * h];
                for (var y = 0; y < h; y++)
                    UnpackBits(r.Bytes(rowLengths[c * h + y]), data, y * w, w);
                planes[c == 3 || (channels == 2 && c == 1) ? -1 : c] = data;
            }
        }
        else throw new InvalidDataException($"kompresia {compression}");
        // Compose returns null only without plane 0, which cannot happen once at least one plane
        // was read. The fallback still guarantees a non-null bitmap.
        return Compose(planes, w, h) ?? new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
    }

    /// <summary>
    /// PackBits decoding into one row of dst. A header n from 0 to 127 copies n + 1 literal bytes.
    /// A header from -127 to -1 repeats the next byte 1 - n times; for example, -2 followed by one
    /// byte writes it 3 times. -128 is a no-op. Output stops at count bytes, and a short row leaves
    /// its remaining bytes zero.
    /// </summary>
    private static void UnpackBits(byte[] src, byte[] dst, int dstOffset, int count)
    {
        var si = 0;
        var di = dstOffset;
        var end = dstOffset + count;
        while (si < src.Length && di < end)
        {
            var n = (sbyte)src[si++];
            if (n >= 0)
            {
                var len = Math.Min(n + 1, Math.Min(src.Length - si, end - di));
                Array.Copy(src, si, dst, di, len);
                // si advances by the full literal length even when the copy was truncated, so the
                // loop ends rather than treating leftover literal bytes as headers.
                si += n + 1; di += len;
            }
            else if (n != -128)
            {
                if (si >= src.Length) break;
                var b = src[si++];
                var len = Math.Min(1 - n, end - di);
                for (var i = 0; i < len; i++) dst[di + i] = b;
                di += len;
            }
        }
    }

    /// <summary>PSD kanály nesú farby bez prenásobenia alfou; <c>Bitmap</c> držíme ako premultiplied BGRA.</summary>
    private static unsafe SKBitmap? Compose(Dictionary<int, byte[]> planes, int w, int h)
    {
        // Missing green or blue planes fall back to the red or gray plane. A missing alpha plane
        // means fully opaque.
        if (!planes.TryGetValue(0, out var r)) return null;
        planes.TryGetValue(1, out var g);
        planes.TryGetValue(2, out var b);
        planes.TryGetValue(-1, out var a);
        // Jednokanálové PSD (grayscale/bitmap) — sivá
        g ??= r;
        b ??= r;
        var bmp = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
        var p = (byte*)bmp.GetPixels();
        for (var i = 0; i < w * h; i++)
        {
            var alpha = a != null ? a[i] : (byte)255;
            var rr = r[i];
            var gg = g[i];
            var bb = b[i];
            // Premultiplying uses integer division. For example, red 200 with alpha 128 stores 200
            // * 128 / 255 = 100.
            p[i * 4 + 0] = (byte)(bb * alpha / 255);
            p[i * 4 + 1] = (byte)(gg * alpha / 255);
            p[i * 4 + 2] = (byte)(rr * alpha / 255);
            p[i * 4 + 3] = alpha;
        }
        return bmp;
    }

    /// <summary>
    /// Four-character PSD blend keys are mapped to the editor's names. Any key not listed,
    /// including "norm", becomes normal, and BlendKey is the inverse table for the writer.
    /// </summary>
    public static string MapBlend(string key) => key switch
    {
        "mul " => "multiply",
        "scrn" => "screen",
        "over" => "overlay",
        "dark" => "darken",
        "lite" => "lighten",
        "diff" => "difference",
        "lddg" => "add",
        "sLit" => "softlight",
        "hLit" => "hardlight",
        _ => "normal"
    };

    private sealed class Rec
    {
        public int Top, Left, Bottom, Right;
        public List<(int ChannelId, long Length)> Channels = new();
        /// <summary>
        /// These defaults apply only until the record's fields are read.
        /// </summary>
        public string Blend = "norm";
        public double Opacity = 1;
        public bool Visible = true;
        public string Name = "";
    }

    private sealed class BigEndianReader : IDisposable
    {
        private readonly Stream _s;
        public BigEndianReader(Stream s) => _s = s;
        public long Position => _s.Position;
        public long Length => _s.Length;
        /// <summary>
        /// Seeks are clamped to the stream length, so oversized skips from corrupt lengths land at
        /// end of file instead of beyond it.
        /// </summary>
        public void Seek(long pos) => _s.Position = Math.Min(pos, _s.Length);
        public void Skip(long n) => Seek(_s.Position + n);
        /// <summary>
        /// Past the end of the stream every read yields 0, so multi-byte values at end of file read
        /// as zero rather than throwing.
        /// </summary>
        public int U8() { var b = _s.ReadByte(); return b < 0 ? 0 : b; }
        public int U16() => (U8() << 8) | U8();
        public int I32() => (U8() << 24) | (U8() << 16) | (U8() << 8) | U8();
        public long U32() => (uint)I32();
        public string Ascii(int n) => Encoding.ASCII.GetString(Bytes(n));
        /// <summary>
        /// A short read leaves the rest of the buffer zero-filled while keeping the requested
        /// length. A negative n gives an empty array.
        /// </summary>
        public byte[] Bytes(int n)
        {
            var buf = new byte[Math.Max(0, n)];
            var got = 0;
            while (got < buf.Length)
            {
                var read = _s.Read(buf, got, buf.Length - got);
                if (read <= 0) break;
                got += read;
            }
            return buf;
        }
        public void Read(byte[] buf, int offset, int count)
        {
            var got = 0;
            while (got < count)
            {
                var read = _s.Read(buf, offset + got, count - got);
                if (read <= 0) break;
                got += read;
            }
        }
        /// <summary>
        /// The underlying stream is owned and disposed by Read's own using, so there is nothing to
        /// release here.
        /// </summary>
        public void Dispose() { }
    }
}

/// <summary>Zápis PSD — vrstvy sa vykreslia do vlastných plátien, takže ich aplikácia
/// vie čítať naspäť; ostatné programy vidia normálne pixelové vrstvy.</summary>
public static class PsdWriter
{
    /// <summary>
    /// Every rendered bitmap goes into the rendered list as soon as it exists. The outer finally
    /// can then dispose all of them even if a later render or the file write throws. The file is
    /// created only after all layers are rendered.
    /// </summary>
    public static void Write(Renderer renderer, Document doc, string path)
    {
        var rendered = new List<(string Name, SKBitmap Image, int X, int Y, double Opacity, string Blend, bool Visible)>();
        try
        {
            // Pozadie, ak je nepriehľadné, je vlastná vrstva (iné programy ho tak čítajú)
            if (doc.Background != "transparent")
            {
                // The background render is passed the IDs of visible, unclipped adjustment layers.
                var ids = new HashSet<string>(doc.Layers.Where(x => x.Kind == "adjust" && x.Visible && !x.Clipped).Select(x => x.Id));
                var bg = renderer.RenderBitmap(doc, null, null, false, ids);
                rendered.Add(("Pozadie", bg, 0, 0, 1, "normal", true));
            }
            for (var i = 0; i < doc.Layers.Count; i++)
            {
                var l = doc.Layers[i];
                // Only a layer that starts a clip chain is written as its own PSD layer. Clipped
                // layers are merged into their leader, and adjustment and group layers have no
                // pixels of their own here.
                if (l.Kind == "adjust" || l.Kind == "group" || l.Clipped) continue;
                // Render = líder + všetky nasledujúce orezané vrstvy (kým reťaz orezania nepreruší neorezaná vrstva)
                var ids = new HashSet<string> { l.Id };
                var clipped = true;
                for (var j = i + 1; j < doc.Layers.Count; j++)
                {
                    var c = doc.Layers[j];
                    // A hidden unclipped layer still ends the chain, because the chain check runs
                    // before the visibility skip. Unclipped adjustment layers are collected from
                    // anywhere above, not just inside the chain.
                    if (clipped && !c.Clipped) clipped = false;
                    if (!c.Visible) continue;
                    if (c.Clipped) { if (clipped) ids.Add(c.Id); }
                    else if (c.Kind == "adjust") ids.Add(c.Id);
                }
                double opacity;
                // The layer is drawn shown and opaque: a hidden layer is written too, marked
                // hidden, and its opacity goes into the opacity field only.
                var (wasVisible, wasOpacity) = (l.Visible, l.Opacity);
                (l.Visible, l.Opacity) = (true, 1);
                SKBitmap full;
                try { full = renderer.RenderBitmap(doc, null, null, true, ids); }
                finally { (l.Visible, l.Opacity) = (wasVisible, wasOpacity); }
                using (full)
                {
                    var bounds = Raster.Bounds(full);
                    // A render with no non-transparent pixels produces no PSD layer.
                    if (bounds == null) continue;
                    var img = Raster.Crop(full, bounds.Value);
                    opacity = l.Opacity;
                    // Only the direct parent group is looked up, and its opacity is multiplied in.
                    // For example, 0.5 inside a group at 0.8 is written as 0.4.
                    if (l.ParentId != null && doc.Find(l.ParentId) is { } group) opacity *= group.Opacity;
                    // If the parent ID does not resolve, only the layer's own visibility counts.
                    var visible = l.Visible && (l.ParentId == null || doc.Find(l.ParentId) is not { } g || g.Visible);
                    rendered.Add((string.IsNullOrWhiteSpace(l.Name) ? "Vrstva" : l.Name,
                        img, bounds.Value.Left, bounds.Value.Top, opacity, l.Blend, visible));
                }
            }
            var merged = renderer.RenderBitmap(doc, null, null, doc.Background == "transparent", null);
            try
            {
                using var fs = File.Create(path);
                using var w = new BigEndianWriter(fs);
                // WriteDocument takes the layer list and the composite as already rendered
                // bitmaps.
                WriteDocument(w, doc, rendered, merged);
            }
            finally { merged.Dispose(); }
        }
        finally
        {
            foreach (var r in rendered) r.Image.Dispose();
        }
    }

    /// <summary>
    /// The header fields follow the order PsdReader expects. The layer section is fully buffered
    /// because its length fields must be written before its content.
    /// </summary>
    private static void WriteDocument(BigEndianWriter w, Document doc, List<(string Name, SKBitmap Image, int X, int Y, double Opacity, string Blend, bool Visible)> layers, SKBitmap merged)
    {
        // Header
        w.Ascii("8BPS");
        w.U16(1);
        w.Bytes(new byte[6]);
        // This is the channel count field; it says three, matching the three composite planes
        // written at the end.
        w.U16(3); // RGB
        w.I32(doc.Height);
        w.I32(doc.Width);
        w.U16(8); // bitov na kanál
        w.U16(3); // RGB
        w.U32(0); // color mode data
        w.U32(0); // image resources
        // Layer and mask info — veľkosť treba poznať vopred, takže sekciu najprv postavíme do pamäti
        using var section = new MemoryStream();
        using (var sw = new BigEndianWriter(section, leaveOpen: true))
        {
            using var info = new MemoryStream();
            using (var lw = new BigEndianWriter(info, leaveOpen: true))
            {
                // The count is written as a positive value even though every layer carries an
                // alpha channel.
                lw.U16(layers.Count);
                var channelData = new List<byte[]>();
                foreach (var l in layers)
                {
                    var image = l.Image;
                    var right = l.X + image.Width;
                    var bottom = l.Y + image.Height;
                    lw.I32(l.Y); lw.I32(l.X); lw.I32(bottom); lw.I32(right);
                    // Each layer declares four channels: alpha as -1, then red, green and blue.
                    // Their data is written later in this same order.
                    lw.U16(4);
                    // Vzorka image je BGRA premultiplied -> PSD kanály R, G, B + alfa maska vrstvy
                    var planes = Planes(image);
                    foreach (var channel in new[] { -1, 0, 1, 2 })
                    {
                        var plane = planes[channel == -1 ? 3 : channel];
                        // Each channel block is a zero compression code (raw) followed by width ×
                        // height bytes, and its length counts those 2 bytes, as the reader
                        // assumes.
                        var block = new byte[2 + plane.Length]; // 2 B kompresia 0
                        Buffer.BlockCopy(plane, 0, block, 2, plane.Length);
                        channelData.Add(block);
                        lw.I16((short)channel);
                        lw.U32((uint)block.Length);
                    }
                    lw.Ascii("8BIM");
                    lw.Ascii(BlendKey(l.Blend));
                    // Opacity is clamped and scaled to a byte. For example, 0.5 gives 127.5, which
                    // Math.Round rounds to even as 128.
                    lw.U8((byte)Math.Round(Math.Clamp(l.Opacity, 0, 1) * 255));
                    lw.U8(0); // clipping
                    lw.U8((byte)(l.Visible ? 0 : 2));
                    lw.U8(0);
                    var extra = Extra(l.Name);
                    lw.U32((uint)extra.Length);
                    lw.Bytes(extra);
                }
                // The channel data for all layers follows all records, in record order.
                foreach (var cd in channelData) lw.Bytes(cd);
            }
            var infoBytes = info.ToArray();
            // dĺžka info sa zaokrúhľuje hore na párny počet bajtov
            sw.U32((uint)(infoBytes.Length + infoBytes.Length % 2));
            sw.Bytes(infoBytes);
            if (infoBytes.Length % 2 == 1) sw.U8(0);
            // This writes the global layer mask info length as 0, that is, an empty block.
            sw.U32(0); // globálna maska vrstiev — nepoužívame
        }
        var sectionBytes = section.ToArray();
        w.U32((uint)sectionBytes.Length);
        w.Bytes(sectionBytes);
        // Zložený obraz (pre programy bez vrstiev): nekomprimovaný
        w.U16(0);
        var mp = Planes(merged);
        w.Bytes(mp[0]);
        w.Bytes(mp[1]);
        w.Bytes(mp[2]);
    }

    private static unsafe byte[][] Planes(SKBitmap src)
    {
        // Layers come from Raster.Crop as RGBA without premultiplied alpha; the loop reads BGRA
        // premultiplied, so every input is converted to that first.
        using var b = new SKBitmap(src.Width, src.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        // ScalePixels into a same-size bitmap converts the source to premultiplied BGRA, so the
        // loop below can read one fixed layout.
        src.ScalePixels(b, SKFilterQuality.None);
        var n = b.Width * b.Height;
        var r = new byte[n]; var g = new byte[n]; var bb = new byte[n]; var a = new byte[n];
        var p = (byte*)b.GetPixels();
        for (var y = 0; y < b.Height; y++)
        {
            var row = p + y * b.RowBytes;
            for (var x = 0; x < b.Width; x++)
            {
                var i = y * b.Width + x;
                var alpha = row[x * 4 + 3];
                a[i] = alpha;
                // Fully transparent pixels get zero color, since their premultiplied values carry
                // no color to recover.
                if (alpha == 0) { r[i] = g[i] = bb[i] = 0; continue; }
                // unpremultiply, PSD chce nepremultiplied farby vzorky
                bb[i] = alpha == 255 ? row[x * 4] : (byte)Math.Min(255, row[x * 4] * 255 / alpha);
                g[i] = alpha == 255 ? row[x * 4 + 1] : (byte)Math.Min(255, row[x * 4 + 1] * 255 / alpha);
                r[i] = alpha == 255 ? row[x * 4 + 2] : (byte)Math.Min(255, row[x * 4 + 2] * 255 / alpha);
            }
        }
        // The planes come back in order R, G, B, A, so index 3 is alpha.
        return new[] { r, g, bb, a };
    }

    /// <summary>
    /// This builds the layer record's extra data: empty mask and blend-range blocks, the padded
    /// Pascal name, and a luni block with the full UTF-16 name. Characters that do not fit Latin-1
    /// are lost in the Pascal name but kept in the luni block.
    /// </summary>
    private static byte[] Extra(string name)
    {
        using var ms = new MemoryStream();
        using var w = new BigEndianWriter(ms, leaveOpen: true);
        w.U32(0); // masks
        w.U32(0); // blending ranges
        // The Pascal name has a single length byte, so it is cut to 255 characters.
        var bytes = Encoding.Latin1.GetBytes(name.Length > 255 ? name[..255] : name);
        w.U8((byte)bytes.Length);
        w.Bytes(bytes);
        var pad = (bytes.Length + 1) % 4;
        if (pad != 0) w.Bytes(new byte[4 - pad]);
        // Unicode názov — s diakritikou nevnútíme „?"
        w.Ascii("8BIM");
        w.Ascii("luni");
        using (var inner = new MemoryStream())
        using (var lw = new BigEndianWriter(inner, leaveOpen: true))
        {
            // The luni payload is a 32-bit character count followed by one big-endian UTF-16 unit
            // per char. Its block data is padded to an even length, matching the reader's next
            // calculation.
            lw.I32(name.Length);
            foreach (var ch in name) lw.U16(ch);
            var data = inner.ToArray();
            w.U32((uint)data.Length);
            w.Bytes(data);
            if (data.Length % 2 == 1) w.U8(0);
        }
        var result = ms.ToArray();
        // The whole extra block is padded to an even size.
        return result.Length % 2 == 1 ? result.Append((byte)0).ToArray() : result;
    }

    /// <summary>
    /// Inverse of MapBlend: unknown names become norm, so a read then write round trip keeps each
    /// of the nine mapped modes.
    /// </summary>
    private static string BlendKey(string blend) => blend switch
    {
        "multiply" => "mul ",
        "screen" => "scrn",
        "overlay" => "over",
        "darken" => "dark",
        "lighten" => "lite",
        "difference" => "diff",
        "add" => "lddg",
        "softlight" => "sLit",
        "hardlight" => "hLit",
        _ => "norm"
    };

    private sealed class BigEndianWriter : IDisposable
    {
        private readonly Stream _s;
        private readonly bool _leaveOpen;
        /// <summary>
        /// With leaveOpen set, disposing the writer leaves the stream open. The nested
        /// MemoryStreams rely on this so ToArray can be called afterwards.
        /// </summary>
        public BigEndianWriter(Stream s, bool leaveOpen = false) { _s = s; _leaveOpen = leaveOpen; }
        public void U8(byte v) => _s.WriteByte(v);
        public void U16(int v) { _s.WriteByte((byte)(v >> 8)); _s.WriteByte((byte)v); }
        /// <summary>
        /// Casting to ushort keeps the two's-complement bits. For example, -1 is written as 0xFFFF.
        /// </summary>
        public void I16(short v) => U16((ushort)v);
        public void I32(int v) { _s.WriteByte((byte)(v >> 24)); _s.WriteByte((byte)(v >> 16)); _s.WriteByte((byte)(v >> 8)); _s.WriteByte((byte)v); }
        public void U32(uint v) => I32((int)v);
        public void Ascii(string s) => _s.Write(Encoding.ASCII.GetBytes(s));
        public void Bytes(byte[] b) => _s.Write(b, 0, b.Length);
        public void Dispose() { if (!_leaveOpen) _s.Dispose(); }
    }
}
