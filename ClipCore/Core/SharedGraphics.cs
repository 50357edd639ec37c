using System.Text.Json;

namespace ClipCore.Core;

/// <summary>Grafika (obrazok alebo video) v kniznici zdielanej medzi aplikaciami ClipCore, PhotoCore a 3DCore.</summary>
public sealed class SharedGraphic
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Meno skopirovaneho suboru v SharedGraphics.Dir.</summary>
    public string File { get; set; } = "";
    public string? Thumb { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>Dlzka videa v mikrosekundach; 0 pre obrazok.</summary>
    public long DurationUs { get; set; }
    /// <summary>Farba platna, ktoru ma ClipCore vyklucovat (video so zelenym pozadim).</summary>
    public string? KeyColor { get; set; }
    public string SourceApp { get; set; } = "";
    public string SourceId { get; set; } = "";
}

/// <summary>Kniznica zdielanych grafik: priecinok a index.json pod ApplicationData/ClipCore.</summary>
public static class SharedGraphics
{
    static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ClipCore", "shared");
    static string IndexPath => Path.Combine(Dir, "index.json");
    static readonly object Gate = new();

    /// <summary>Skopiruje obrazok do kniznice.</summary>
    public static SharedGraphic Add(string path, string name, int width, int height, string sourceApp, string sourceId)
        => Store(new SharedGraphic { Name = name, Width = width, Height = height, SourceApp = sourceApp, SourceId = sourceId }, path, null);

    /// <summary>Skopiruje video a jeho nahlad do kniznice.</summary>
    public static SharedGraphic AddVideo(string path, string thumbPath, string name, int width, int height, long durationUs,
        string keyColor, string sourceApp, string sourceId)
        => Store(new SharedGraphic { Name = name, Width = width, Height = height, DurationUs = durationUs, KeyColor = keyColor, SourceApp = sourceApp, SourceId = sourceId }, path, thumbPath);

    static SharedGraphic Store(SharedGraphic g, string path, string? thumbPath)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Dir);
            var all = File.Exists(IndexPath)
                ? JsonSerializer.Deserialize<List<SharedGraphic>>(File.ReadAllText(IndexPath)) ?? []
                : [];
            g.Id = Editing.NewId();
            g.File = g.Id + Path.GetExtension(path);
            File.Copy(path, Path.Combine(Dir, g.File));
            if (thumbPath is not null)
            {
                g.Thumb = g.Id + "-thumb" + Path.GetExtension(thumbPath);
                File.Copy(thumbPath, Path.Combine(Dir, g.Thumb));
            }
            all.Add(g);
            File.WriteAllText(IndexPath, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
            return g;
        }
    }
}
