using System.IO.Compression;
using System.Text.Json;

namespace PhotoCore.Core;

/// <summary>
/// Úložisko dokumentov: %APPDATA%\PhotoCore\documents\&lt;id&gt;\ s document.json a priečinkom
/// layers\ s PNG súbormi vrstiev; dokument na ne odkazuje relatívnou cestou.
/// </summary>
public static class DocStore
{
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PhotoCore");
    public static string DocsDir => Path.Combine(Root, "documents");
    public static string CacheDir => Path.Combine(Root, "cache");
    /// <summary>Dokumenty\PhotoCore – sem idú exporty.</summary>
    public static string ExportsDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PhotoCore");

    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    public static string DocDir(string docId) => Path.Combine(DocsDir, docId);
    public static string LayersDir(string docId) => Path.Combine(DocDir(docId), "layers");
    static string DocFilePath(string docId) => Path.Combine(DocDir(docId), "document.json");

    /// <summary>Nový (ešte neexistujúci) súbor vrstvy pri každej úprave pixelov, aby staršie kroky
    /// histórie ukazovali na svoje nezmenené obrázky. Vráti relatívnu cestu.</summary>
    public static string NewLayerFile(Document d, string id, string suffix = "") =>
        "layers/" + id + suffix + "-" + Editing.NewId() + ".png";

    public static string Resolve(Document d, string relativePath) =>
        Path.GetFullPath(Path.Combine(DocDir(d.Id), relativePath.Replace('\\', '/')));

    /// <summary>Skopíruje pôvodný súbor do layers\ (prípona ostane); vráti relatívnu cestu.</summary>
    public static string ImportFile(Document d, string id, string sourcePath)
    {
        string rel = "layers/" + id + "-" + Editing.NewId() + Path.GetExtension(sourcePath).ToLowerInvariant();
        Directory.CreateDirectory(LayersDir(d.Id));
        File.Copy(sourcePath, Resolve(d, rel));
        return rel;
    }

    public static string ToJson(Document d) => JsonSerializer.Serialize(new DocumentFile { Document = d }, JsonOptions);
    public static Document FromJson(string json) => JsonSerializer.Deserialize<DocumentFile>(json, JsonOptions)!.Document;

    public static void Save(Document d)
    {
        Directory.CreateDirectory(DocDir(d.Id));
        File.WriteAllText(DocFilePath(d.Id), ToJson(d));
    }

    public static Document? Load(string docId)
    {
        string p = DocFilePath(docId);
        if (!File.Exists(p)) return null;
        return FromJson(File.ReadAllText(p));
    }

    /// <summary>Všetky uložené dokumenty, najnovšie prvé.</summary>
    public static List<Document> ListAll()
    {
        if (!Directory.Exists(DocsDir)) return new();
        return Directory.GetDirectories(DocsDir)
            .Select(dir => Load(Path.GetFileName(dir)))
            .OfType<Document>()
            .OrderByDescending(d => d.UpdatedAt)
            .ToList();
    }

    /// <summary>Súbory, na ktoré odkazujú vrstvy dokumentu (obrázky a rastrové masky).</summary>
    static HashSet<string> Files(Document d) => d.Layers
        .SelectMany(l => new[] { l.Image?.File, l.Mask?.File })
        .Where(f => !string.IsNullOrEmpty(f))
        .Select(f => Resolve(d, f!))
        .ToHashSet();

    /// <summary>Zmaže súbory vrstiev, ktoré nepoužíva žiadna vrstva (pri zatvorení editora; história sa zahodí).</summary>
    public static void Prune(Document d)
    {
        var dir = LayersDir(d.Id);
        if (!Directory.Exists(dir)) return;
        var used = Files(d);
        foreach (var f in Directory.GetFiles(dir))
            if (!used.Contains(Path.GetFullPath(f))) File.Delete(f);
    }

    /// <summary>Balík .photocore: zip s document.json a súbormi vrstiev, ktoré dokument používa.</summary>
    public static void ExportPackage(Document d, string path)
    {
        if (File.Exists(path)) File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        var e = zip.CreateEntry("document.json");
        using (var w = new StreamWriter(e.Open())) w.Write(ToJson(d));
        foreach (var f in Files(d).Where(File.Exists))
            zip.CreateEntryFromFile(f, Path.GetRelativePath(DocDir(d.Id), f).Replace('\\', '/'));
    }
}
