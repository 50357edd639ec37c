/*
 * Resolves fonts, parses colour strings and draws built-in stickers for the editors. Font reads
 * the id prefix to search a system family, the PhotoCore user font folder or the assets fonts
 * folder, then falls back to the default typeface. Whatever it finds, the fallback included, is
 * cached under the id. FromFolder matches files by a normalised name, Color turns hex notations
 * into SKColor, and Sticker records a filled path into a 100 x 100 picture, adding face strokes
 * for the smile.
 */
using SkiaSharp;

namespace ClipCore.Media;

/// <summary>Pisma, farby a nalepky, ktore pouzivaju editory (3DCore, PhotoCore).</summary>
public static class MediaAssets
{
    /// <summary>Priecinok assets aplikacie (pisma v podpriecinku "fonts"); nastavuje PhotoCoreApi.Configure.</summary>
    public static string? AssetsDir { get; set; }

    /// <summary>Vlastne pisma PhotoCore (ten isty priecinok ako PhotoCore.Core.UserLibrary.FontsDir).</summary>
    static string UserFontsDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PhotoCore", "library", "fonts");

    /// <summary>
    /// The cache is shared across threads under its own lock; a null id is stored under the key "".
    /// </summary>
    static readonly Dictionary<string, SKTypeface> Fonts = new();

    /// <summary>Pismo podla id: "poppins-bold" (subor v assets/fonts), "user:Meno", "sys:Rodina";
    /// bez suboru predvolene pismo.</summary>
    public static SKTypeface Font(string fontId)
    {
        lock (Fonts)
        {
            if (Fonts.TryGetValue(fontId ?? "", out var cached)) return cached;
            SKTypeface? tf = null;
            // Prefixes are checked in order, and the text after "sys:" or "user:" is passed on as
            // the family name or the file id.
            if (fontId?.StartsWith("sys:") == true)
                tf = SKTypeface.FromFamilyName(fontId[4..]);
            else if (fontId?.StartsWith("user:") == true)
                tf = FromFolder(UserFontsDir, fontId[5..]);
            else if (!string.IsNullOrEmpty(fontId) && AssetsDir is not null)
                tf = FromFolder(Path.Combine(AssetsDir, "fonts"), fontId);
            // A fallback is cached too, so later requests for the same id return the default
            // without searching the folders again.
            tf ??= SKTypeface.Default;
            Fonts[fontId ?? ""] = tf;
            return tf;
        }
    }

    /// <summary>Subor pisma, ktoreho meno (bez pripony, pomlciek a medzier) sedi s id, napr. "bebasneue" → BebasNeue-Regular.ttf.</summary>
    static SKTypeface? FromFolder(string dir, string id)
    {
        // A missing folder yields null, and Font then uses the default typeface.
        if (!Directory.Exists(dir)) return null;
        // Key lowercases and keeps only letters and digits, so "my-font" and "My Font-Regular"
        // become "myfont" and "myfontregular".
        static string Key(string s) => new(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        string k = Key(id);
        // Only .ttf and .otf files are considered. Exact name matches sort first, so they win over
        // a "regular" variant of the same name.
        var file = Directory.GetFiles(dir)
            .Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => Key(Path.GetFileNameWithoutExtension(f)) == k ? 0 : 1)
            .FirstOrDefault(f => Key(Path.GetFileNameWithoutExtension(f)) is var n && (n == k || n == k + "regular"));
        // SKTypeface.FromFile can yield null for an unreadable file, and Font then uses the
        // default.
        return file is null ? null : SKTypeface.FromFile(file);
    }

    /// <summary>Farba z "#RGB", "#RRGGBB", "#RRGGBBAA" alebo "transparent"; inak fallback.</summary>
    public static SKColor Color(string s, SKColor fallback)
    {
        if (string.IsNullOrWhiteSpace(s)) return fallback;
        s = s.Trim();
        if (s.Equals("transparent", StringComparison.OrdinalIgnoreCase)) return SKColors.Transparent;
        // A missing '#', non-hex digits or more than eight hex digits make the parse fail and
        // return the fallback.
        if (!s.StartsWith('#') || !uint.TryParse(s[1..], System.Globalization.NumberStyles.HexNumber, null, out uint v)) return fallback;
        return (s.Length - 1) switch
        {
            3 => new SKColor((byte)((v >> 8 & 0xF) * 17), (byte)((v >> 4 & 0xF) * 17), (byte)((v & 0xF) * 17)),
            6 => new SKColor(0xFF000000 | v),
            8 => new SKColor((v & 0xFF) << 24 | v >> 8),
            _ => fallback,
        };
    }

    /// <summary>Nalepka ako jednoducha vektorova kresba 100 x 100; null pre nezname id.</summary>
    public static SKPicture? Sticker(string id)
    {
        // The path is only needed while recording; the finished picture keeps its own copy of the
        // drawing.
        using var path = new SKPath();
        SKColor fill;
        switch (id)
        {
            case "heart":
                fill = new SKColor(0xFFE53950);
                path.MoveTo(50, 88);
                path.CubicTo(10, 60, 2, 38, 14, 22); path.CubicTo(26, 8, 44, 12, 50, 28);
                path.CubicTo(56, 12, 74, 8, 86, 22); path.CubicTo(98, 38, 90, 60, 50, 88);
                path.Close();
                break;
            case "star":
                fill = new SKColor(0xFFFFC531);
                for (int i = 0; i < 10; i++)
                {
                    // Ten vertices, one every 36° starting at the top, alternate between an outer
                    // radius of 48 and an inner radius of 20 around (50, 52).
                    double a = -Math.PI / 2 + i * Math.PI / 5, r = i % 2 == 0 ? 48 : 20;
                    var p = new SKPoint(50 + (float)(Math.Cos(a) * r), 52 + (float)(Math.Sin(a) * r));
                    if (i == 0) path.MoveTo(p); else path.LineTo(p);
                }
                path.Close();
                break;
            case "arrow":
                fill = new SKColor(0xFF2F80ED);
                path.AddPoly(new SKPoint[] { new(6, 38), new(58, 38), new(58, 18), new(94, 50), new(58, 82), new(58, 62), new(6, 62) });
                break;
            case "smile":
                fill = new SKColor(0xFFFFD23F);
                path.AddCircle(50, 50, 46);
                break;
            case "sun":
                fill = new SKColor(0xFFFFA726);
                path.AddCircle(50, 50, 24);
                for (int i = 0; i < 8; i++)
                {
                    double a = i * Math.PI / 4;
                    float co = (float)Math.Cos(a), sn = (float)Math.Sin(a), pc = (float)Math.Cos(a + Math.PI / 2), ps = (float)Math.Sin(a + Math.PI / 2);
                    // Each of the eight rays is a triangle with its base at radius 30, 6 units to
                    // either side across the ray, and its tip at radius 48.
                    path.AddPoly(new SKPoint[] { new(50 + co * 30 + pc * 6, 50 + sn * 30 + ps * 6), new(50 + co * 48, 50 + sn * 48), new(50 + co * 30 - pc * 6, 50 + sn * 30 - ps * 6) });
                }
                break;
            case "cloud":
                fill = new SKColor(0xFFB3D4F5);
                // The overlapping circles and the rectangle fill as one shape under the path's
                // default winding fill.
                path.AddCircle(32, 58, 20); path.AddCircle(54, 44, 26); path.AddCircle(74, 60, 18);
                path.AddRect(new SKRect(32, 58, 74, 78));
                break;
            case "bolt":
                fill = new SKColor(0xFFFFD600);
                path.AddPoly(new SKPoint[] { new(58, 4), new(20, 56), new(46, 56), new(38, 96), new(80, 40), new(54, 40), new(64, 4) });
                break;
            case "check":
                fill = new SKColor(0xFF2EB872);
                path.AddPoly(new SKPoint[] { new(8, 52), new(22, 38), new(40, 56), new(80, 14), new(94, 28), new(40, 84) });
                break;
            default:
                // An unknown id returns before any recording starts.
                return null;
        }
        using var rec = new SKPictureRecorder();
        var c = rec.BeginRecording(new SKRect(0, 0, 100, 100));
        using (var p = new SKPaint { Color = fill, IsAntialias = true }) c.DrawPath(path, p);
        if (id == "smile")
        {
            using var ink = new SKPaint { Color = new SKColor(0xFF3A2A00), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 6, StrokeCap = SKStrokeCap.Round };
            c.DrawLine(36, 34, 36, 44, ink); c.DrawLine(64, 34, 64, 44, ink);
            // The mouth is an arc starting at 20° and sweeping 140°; because y points down, it
            // bends as a smile.
            c.DrawArc(new SKRect(28, 36, 72, 76), 20, 140, false, ink);
        }
        // The caller owns the returned picture and must dispose it.
        return rec.EndRecording();
    }
}
