using System.Text.Json;

namespace PhotoCore.Core;

/// <summary>
/// The user's own library that outlives any one document — favourite colours,
/// extracted palettes, elements (pictures/SVG files), fonts. Lives at
/// library.json in the DocStore root, with elements/ and fonts/ folders under library/.
/// </summary>
public sealed class UserLibrary
{
    public List<string> Favorites { get; set; } = [];
    public List<List<string>> Palettes { get; set; } = [];

    // Folders under the shared DocStore root.
    public static string Dir => Path.Combine(DocStore.Root, "library");
    public static string ElementsDir => Path.Combine(Dir, "elements");
    public static string FontsDir => Path.Combine(Dir, "fonts");

    static string FilePath => Path.Combine(DocStore.Root, "library.json");

    public static UserLibrary Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<UserLibrary>(File.ReadAllText(FilePath), DocStore.JsonOptions) ?? new();
        }
        catch { }
        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(DocStore.Root);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, DocStore.JsonOptions));
        }
        catch { }
    }

    public void AddFavorite(string hex)
    {
        // Upper-casing lets the same colour typed in a different case match as a duplicate.
        hex = hex.ToUpperInvariant();
        // Removing first then inserting moves an existing favourite to the front instead of
        // duplicating it; the list is capped at the 40 newest.
        Favorites.Remove(hex);
        Favorites.Insert(0, hex);
        if (Favorites.Count > 40) Favorites.RemoveRange(40, Favorites.Count - 40);
    }

    public void AddPalette(List<string> colors)
    {
        if (colors.Count == 0) return;
        // Palettes count as equal only when their colours match in the same order; at most 8 are
        // kept, newest first.
        Palettes.RemoveAll(p => p.SequenceEqual(colors));
        Palettes.Insert(0, colors);
        if (Palettes.Count > 8) Palettes.RemoveRange(8, Palettes.Count - 8);
    }

    /// <summary>Paths of the SVG and PNG files in the elements folder, sorted.</summary>
    public static List<string> Elements()
    {
        if (!Directory.Exists(ElementsDir)) return [];
        return Directory.GetFiles(ElementsDir)
            .Where(f => f.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
                        || f.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Copies a file into elements/ under a free name; returns the stored path.</summary>
    public static string AddElement(string source)
    {
        Directory.CreateDirectory(ElementsDir);
        string name = Path.GetFileNameWithoutExtension(source), ext = Path.GetExtension(source).ToLowerInvariant();
        string dest = Path.Combine(ElementsDir, name + ext);
        int i = 2;
        while (File.Exists(dest)) dest = Path.Combine(ElementsDir, $"{name}-{i++}{ext}");
        File.Copy(source, dest);
        return dest;
    }

    /// <summary>Copies a font file into fonts/. Returns its FontId.</summary>
    public static string AddFont(string source)
    {
        Directory.CreateDirectory(FontsDir);
        string dest = Path.Combine(FontsDir, Path.GetFileName(source));
        // Unlike elements, a font with the same file name replaces the old one, so its FontId
        // stays the same.
        File.Copy(source, dest, overwrite: true);
        // The id comes from the source file name; .ttf and .otf copies with the same base name
        // give the same id.
        return "user:" + Path.GetFileNameWithoutExtension(source);
    }

    /// <summary>Font files from the fonts folder — FontId, display name.</summary>
    public static List<(string FontId, string Name)> UserFonts()
    {
        if (!Directory.Exists(FontsDir)) return [];
        return Directory.GetFiles(FontsDir)
            .Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)
                        || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
            .Select(f => ("user:" + Path.GetFileNameWithoutExtension(f), Path.GetFileNameWithoutExtension(f) + " (vlastne)"))
            .ToList();
    }
}
