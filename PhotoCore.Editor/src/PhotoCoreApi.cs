using System.Windows;
using PhotoCore.Core;

namespace PhotoCore.Editor;

/// <summary>Vstup pre hostitelsku aplikaciu (3DCore): nastavenie, procedurna textura, uprava a nove obrazky.</summary>
public static class PhotoCoreApi
{
    /// <summary>Priecinok assets pre ClipCore (pisma, nalepky) a vzhlad editora do zdrojov aplikacie.</summary>
    public static void Configure(string assetsDir)
    {
        ClipCore.Media.MediaAssets.AssetsDir = assetsDir;
        // Chyby AI nastrojov idu do logu hostitela (ClipCore Log).
        AiTools.LogError = (area, detail) => ClipCore.Services.Log.Error(area, "AI nastroj zlyhal", detail);
        Application.Current?.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/PhotoCore.Editor;component/src/Theme.xaml")
        });
    }

    /// <summary>Vygeneruje texturu druhu kind (TextureGen.Kinds), otvori ju v editore na dopravu
    /// a vrati cestu k PNG; null = zrusene.</summary>
    public static string? CreateProcedural(Window owner, string kind, int w, int h, string outputPath)
    {
        var src = Path.Combine(DocStore.CacheDir, "proc-" + Editing.NewId() + ".png");
        TextureGen.Generate(kind, null, w, h, src);
        try
        {
            var name = TextureGen.Kinds.FirstOrDefault(k => k.Id == kind).Name ?? kind;
            return EditImage(owner, src, outputPath, "Textura - " + name) ? outputPath : null;
        }
        finally { File.Delete(src); }
    }

    /// <summary>Otvori obrazok v editore (vstavany rezim); true, ked sa vysledok zapisal do outputPath.</summary>
    public static bool EditImage(Window owner, string sourcePath, string outputPath, string title)
    {
        using var probe = Raster.Decode(sourcePath);
        if (probe is null) return false;
        var doc = Editing.CreateDocument(title, probe.Width, probe.Height, "transparent");
        using var s = new Session(doc);
        s.ImportImage(sourcePath);
        return Open(owner, s, outputPath) is not null;
    }

    /// <summary>Prazdne platno w x h v editore; vrati cestu k zapisanemu PNG alebo null.</summary>
    public static string? CreateImage(Window owner, int w, int h, string outputPath, string title)
    {
        using var s = new Session(Editing.CreateDocument(title, w, h));
        return Open(owner, s, outputPath);
    }

    private static string? Open(Window owner, Session s, string outputPath)
    {
        var win = new EditorWindow(s, owner, outputPath);
        win.ShowDialog();
        return win.ResultPng;
    }
}
