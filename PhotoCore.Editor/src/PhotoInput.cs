/*
 * Reads photo files outside Skia's own decoding. DecodeWic goes through the Windows imaging codecs
 * via raw COM calls. ReadExif extracts a fixed set of EXIF fields from a JPEG APP1 segment or a
 * TIFF-structured file. It first finds where the TIFF header starts, then ExifReader walks the
 * first IFD and the Exif sub-IFD it points to, writing formatted values into one dictionary.
 * Wic.Decode takes the first frame, converts it to 32-bit BGRA, copies it into an unpremultiplied
 * SKBitmap and releases the COM objects it obtained.
 */
using System.Runtime.InteropServices;
using System.Text;
using SkiaSharp;

namespace PhotoCore.Editor;

/// <summary>Vstup fotiek mimo Skia: RAW a dalsie formaty cez WIC (len Windows) a EXIF zo suboru.</summary>
public static class PhotoInput
{
    static readonly string[] RawExtensions =
        [".cr2", ".cr3", ".crw", ".nef", ".nrw", ".arw", ".srf", ".sr2", ".dng", ".orf", ".rw2", ".raf", ".pef", ".srw", ".3fr", ".erf", ".kdc", ".mrw", ".x3f"];

    /// <summary>Formaty, ktore Skia nedekoduje a cita ich WIC (kodeky systemu).</summary>
    public static ISet<string> WicExtensions { get; } =
        new HashSet<string> { ".tif", ".tiff", ".heic", ".heif", ".avif", ".jxr", ".wdp", ".hdp" };

    /// <summary>
    /// Built on each read from both extension lists, giving three filter groups: images, RAW photos
    /// and all files.
    /// </summary>
    public static string OpenFilter =>
        "Obrazky|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.ico;*.psd;" + string.Join(";", WicExtensions.Select(e => "*" + e)) +
        "|RAW fotky|" + string.Join(";", RawExtensions.Select(e => "*" + e)) + "|Vsetky subory|*.*";

    /// <summary>
    /// The comparison uses the lowercased extension, so .NEF and .nef both match.
    /// </summary>
    public static bool IsRaw(string path) => RawExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>Dekoduje subor cez WIC do BGRA (neprenasobena alfa); mimo Windows null a text chyby.</summary>
    public static SKBitmap? DecodeWic(string path, out string? error)
    {
        error = null;
        // Off Windows no decoding is tried, and the caller gets null and a message naming the
        // extension.
        if (!OperatingSystem.IsWindows())
        {
            error = "Format " + Path.GetExtension(path) + " sa da otvorit len vo Windows (WIC kodeky): " + Path.GetFileName(path);
            return null;
        }
        try { return Wic.Decode(path); }
        catch (Exception e)
        {
            // Any failure becomes error text. For RAW extensions a hint about a missing codec is
            // added.
            error = "Obrazok sa nepodarilo nacitat (WIC" + (IsRaw(path) ? ", chyba RAW kodek?" : "") + "): " + Path.GetFileName(path) + " - " + e.Message;
            return null;
        }
    }

    /// <summary>EXIF z JPEG (APP1) alebo z TIFF struktury (TIFF, DNG a vacsina RAW); prazdne, ked nic nie je.</summary>
    public static IReadOnlyDictionary<string, string> ReadExif(string path)
    {
        var result = new Dictionary<string, string>();
        try
        {
            var data = File.ReadAllBytes(path);
            int tiff = -1;
            if (data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8)
            {
                // JPEG: segmenty az po SOS, hladame APP1 "Exif\0\0"
                for (int p = 2; p + 4 < data.Length && data[p] == 0xFF;)
                {
                    // Each JPEG segment is FF, a marker, then a big-endian two-byte length that
                    // counts itself, so the next segment starts 2 + len bytes later. The scan
                    // stops at SOS, after which image data follows, or when no FF sits where a
                    // marker should be.
                    int marker = data[p + 1], len = data[p + 2] << 8 | data[p + 3];
                    if (marker == 0xDA) break;
                    // In an Exif APP1 segment the TIFF header begins 10 bytes after the marker: 2
                    // marker bytes, 2 length bytes and 6 header bytes.
                    if (marker == 0xE1 && p + 10 < data.Length && Encoding.ASCII.GetString(data, p + 4, 4) == "Exif") { tiff = p + 10; break; }
                    p += 2 + len;
                }
            }
            else if (data.Length > 8 && (data[0] == 'I' && data[1] == 'I' || data[0] == 'M' && data[1] == 'M')) tiff = 0;
            // A file starting with II or MM is read as TIFF from offset 0. Otherwise tiff stays -1
            // and the result is empty.
            if (tiff >= 0) new ExifReader(data, tiff, result).Read();
        }
        catch (Exception) { }
        // Any exception, such as an offset beyond the data, is swallowed, and fields read before
        // it stay in the result.
        return result;
    }

    sealed class ExifReader(byte[] d, int start, Dictionary<string, string> result)
    {
        /// <summary>
        /// II at the TIFF start means little-endian. Anything else is read as big-endian.
        /// </summary>
        readonly bool _le = d[start] == 'I';

        /// <summary>
        /// For example, bytes 34 12 give 0x1234 little-endian and 0x3412 big-endian.
        /// </summary>
        int U16(int p) => _le ? d[p] | d[p + 1] << 8 : d[p] << 8 | d[p + 1];
        uint U32(int p) => _le ? (uint)(d[p] | d[p + 1] << 8 | d[p + 2] << 16 | d[p + 3] << 24) : (uint)(d[p] << 24 | d[p + 1] << 16 | d[p + 2] << 8 | d[p + 3]);

        public void Read()
        {
            // Bytes 4 to 7 of the TIFF header hold IFD0's offset relative to start. IFD0 returns
            // the Exif sub-IFD offset, which is read next if it is non-zero. No other IFDs are
            // visited.
            uint exifIfd = Ifd(start + (int)U32(start + 4));
            if (exifIfd != 0) Ifd(start + (int)exifIfd);
        }

        // Precita jeden IFD, vrati offset Exif pod-IFD (0 = nie je).
        uint Ifd(int p)
        {
            uint sub = 0;
            if (p + 2 > d.Length) return 0;
            // An IFD is a two-byte entry count followed by 12-byte entries holding tag, type,
            // count, and a value or an offset.
            int n = U16(p);
            for (int i = 0; i < n; i++)
            {
                int e = p + 2 + i * 12;
                if (e + 12 > d.Length) break;
                int tag = U16(e), type = U16(e + 2);
                uint count = U32(e + 4);
                // Size is the unit size times the count, with the count capped at 1000. Type 3
                // units are 2 bytes, types 4 and 9 are 4, types 5 and 10 are 8, and the rest are
                // 1. A type 5 entry with count 1 has size 8.
                int size = type switch { 3 => 2, 4 or 9 => 4, 5 or 10 => 8, _ => 1 } * (int)Math.Min(count, 1000);
                // Values of up to 4 bytes sit inline in the entry's last field. Larger values sit
                // at an offset relative to the TIFF start.
                int v = size <= 4 ? e + 8 : start + (int)U32(e + 8);
                // Entries whose data would fall outside the file are skipped, including offsets
                // that turn negative as int.
                if (v < 0 || v + size > d.Length) continue;
                // This tag holds the Exif sub-IFD offset, which is returned to Read instead of
                // being stored.
                if (tag == 0x8769) { sub = U32(e + 8); continue; }
                string? name = tag switch
                {
                    0x010F => "Fotoaparat", 0x0110 => "Model", 0x0131 => "Softver", 0x0132 => "Zmenene",
                    0x9003 => "Datum", 0x829A => "Expozicia", 0x829D => "Clona", 0x8827 => "ISO",
                    0x920A => "Ohnisko", 0xA405 => "Ohnisko 35 mm", 0x9209 => "Blesk", 0xA434 => "Objektiv",
                    0x0112 => "Orientacia", _ => null
                };
                // Tags outside the list are dropped.
                if (name is null) continue;
                // Numeric types read only their first unit. Types with no case give an empty
                // string.
                string value = type switch
                {
                    2 => Encoding.ASCII.GetString(d, v, size).TrimEnd('\0', ' '),
                    3 => U16(v).ToString(),
                    4 => U32(v).ToString(),
                    5 => Rational(tag, U32(v), U32(v + 4)),
                    10 => Rational(tag, (int)U32(v), (int)U32(v + 4)),
                    _ => ""
                };
                // Clona gets an f/ prefix and the focal lengths a mm suffix. Blesk becomes ano or
                // nie from bit 0 of its value.
                if (tag == 0x829D) value = "f/" + value;
                else if (tag is 0x920A or 0xA405) value += " mm";
                else if (tag == 0x9209) value = (U16(v) & 1) == 1 ? "ano" : "nie";
                // Empty values are not stored. A later entry with the same name overwrites an
                // earlier one.
                if (value.Length > 0) result[name] = value;
            }
            return sub;
        }

        static string Rational(int tag, double num, double den)
        {
            // A zero denominator gives an empty string.
            if (den == 0) return "";
            // expozicia ako zlomok 1/250 s, ostatne ako cislo
            if (tag == 0x829A) return num / den >= 1 ? (num / den).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " s" : "1/" + Math.Round(den / num) + " s";
            // Other rationals print with at most one decimal in invariant culture, so 28/10 gives
            // 2.8.
            return (num / den).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Minimalne volania WIC cez COM (IWICImagingFactory, dekoder, prevod na 32bppBGRA).</summary>
    static unsafe class Wic
    {
        static readonly Guid ClsidFactory = new("cacaf262-9370-4615-a13b-9f5539da4c0a");
        static readonly Guid IidFactory = new("ec5ec8a9-c395-4314-9c77-54d7a935ff70");
        static readonly Guid Bgra32 = new("6fddc324-4e03-4bfe-b185-3d77768dc90f");

        [DllImport("ole32.dll")] static extern int CoInitializeEx(IntPtr reserved, uint coInit);
        [DllImport("ole32.dll")] static extern int CoCreateInstance(in Guid clsid, IntPtr outer, uint ctx, in Guid iid, out IntPtr obj);

        /// <summary>
        /// Reads an object's vtable pointer, so V(o)[k] is the k-th method of its COM interface.
        /// </summary>
        static void** V(IntPtr o) => *(void***)o;
        static void Check(int hr) { if (hr < 0) Marshal.ThrowExceptionForHR(hr); }
        /// <summary>
        /// Slot 2 of every COM interface is IUnknown Release. Zero pointers are skipped, so finally
        /// can release only what was actually obtained.
        /// </summary>
        static void Release(IntPtr o) { if (o != IntPtr.Zero) ((delegate* unmanaged[Stdcall]<IntPtr, uint>)V(o)[2])(o); }

        public static SKBitmap Decode(string path)
        {
            // The return value is ignored, and decoding proceeds either way.
            CoInitializeEx(IntPtr.Zero, 0);
            // All four pointers start at zero so that Release skips any that were never created.
            IntPtr factory = 0, decoder = 0, frame = 0, conv = 0;
            try
            {
                Check(CoCreateInstance(ClsidFactory, IntPtr.Zero, 1, IidFactory, out factory));
                fixed (char* p = path)
                    Check(((delegate* unmanaged[Stdcall]<IntPtr, char*, Guid*, uint, int, IntPtr*, int>)V(factory)[3])(factory, p, null, 0x80000000, 0, &decoder));
                Check(((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr*, int>)V(decoder)[13])(decoder, 0, &frame));
                Check(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)V(factory)[10])(factory, &conv));
                var fmt = Bgra32;
                // The converter targets the BGRA format GUID, which matches the Bgra8888
                // unpremultiplied bitmap created below.
                Check(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, Guid*, int, IntPtr, double, int, int>)V(conv)[8])(conv, frame, &fmt, 0, 0, 0.0, 0));
                uint w, h;
                Check(((delegate* unmanaged[Stdcall]<IntPtr, uint*, uint*, int>)V(conv)[3])(conv, &w, &h));
                var bmp = new SKBitmap(new SKImageInfo((int)w, (int)h, SKColorType.Bgra8888, SKAlphaType.Unpremul));
                // Pixels go straight into the bitmap's memory. The call passes a null rectangle
                // for the whole image, the bitmap's own row stride and a buffer size of stride
                // times height.
                int hr = ((delegate* unmanaged[Stdcall]<IntPtr, void*, uint, uint, byte*, int>)V(conv)[7])(conv, null, (uint)bmp.RowBytes, (uint)(bmp.RowBytes * h), (byte*)bmp.GetPixels());
                // On a copy failure the bitmap is disposed before the error is thrown, so the
                // method returns a bitmap only after a successful copy.
                if (hr < 0) { bmp.Dispose(); Check(hr); }
                return bmp;
            }
            finally { Release(conv); Release(frame); Release(decoder); Release(factory); }
        }
    }
}
