using System.IO.Compression;
using PhotoCore.Core;
using Xunit;

namespace ThreeDCore.Tests;

public class PhotoStoreTests
{
    /// <summary>
    /// Writes the relative path as the file's text, creating the folder first, and returns that
    /// path.
    /// </summary>
    static string Write(Document d, string rel)
    {
        var path = DocStore.Resolve(d, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, rel);
        return rel;
    }

    [Fact]
    public void Documents_are_saved_loaded_listed_pruned_and_packaged()
    {
        Assert.StartsWith(TestEnv.Home, DocStore.Root);
        var d = Editing.CreateDocument("Ulozeny", 200, 100);
        var src = Path.Combine(TestEnv.NewDir("photo-src"), "Foto.JPG");
        File.WriteAllText(src, "jpeg");
        var img = Editing.AddImageLayer(d, DocStore.ImportFile(d, "img", src), 200, 100);
        // Imported files get the given prefix, 12 hex characters and a lower-cased extension.
        Assert.Matches("^layers/img-[0-9a-f]{12}\\.jpg$", img.Image!.File);
        Assert.Equal("jpeg", File.ReadAllText(DocStore.Resolve(d, img.Image.File)));
        Assert.StartsWith(DocStore.LayersDir(d.Id), DocStore.Resolve(d, img.Image.File));

        // Every pixel edit gets a new file, so undo snapshots keep pointing at the old one.
        string old = img.Image.File, edited = Write(d, DocStore.NewLayerFile(d, img.Id));
        // Each call gives a fresh name, even for the same layer.
        Assert.NotEqual(edited, DocStore.NewLayerFile(d, img.Id));
        Assert.EndsWith(".png", DocStore.NewLayerFile(d, img.Id, "-mask"));
        img.Image.File = edited;
        img.Mask = new LayerMask { File = Write(d, DocStore.NewLayerFile(d, img.Id, "-mask")) };
        // No layer refers to this file, so Prune has to remove it.
        string orphan = Write(d, DocStore.NewLayerFile(d, "zmazana"));
        DocStore.Save(d);

        var back = DocStore.Load(d.Id)!;
        Assert.Equal(("Ulozeny", edited, img.Mask.File), (back.Name, back.Layers[0].Image!.File, back.Layers[0].Mask!.File));
        Assert.Contains(DocStore.ListAll(), x => x.Id == d.Id);
        // An unknown Id loads as null.
        Assert.Null(DocStore.Load("neexistuje"));
        // The schema number is written into document.json.
        Assert.Contains("\"Schema\": 1", File.ReadAllText(Path.Combine(DocStore.DocDir(d.Id), "document.json")));

        DocStore.Prune(d);
        Assert.False(File.Exists(DocStore.Resolve(d, orphan)));
        // The replaced image goes too; only the edited image and the mask remain.
        Assert.False(File.Exists(DocStore.Resolve(d, old)));
        Assert.Equal(2, Directory.GetFiles(DocStore.LayersDir(d.Id)).Length);

        var pkg = Path.Combine(TestEnv.NewDir("photo-pkg"), "a.photocore");
        DocStore.ExportPackage(d, pkg);
        using var zip = ZipFile.OpenRead(pkg);
        // The package holds document.json plus only the files the layers use, under their relative
        // paths.
        Assert.Equal(["document.json", edited, img.Mask.File], zip.Entries.Select(e => e.FullName).Order());
        using var r = new StreamReader(zip.GetEntry("document.json")!.Open());
        Assert.Equal(d.Id, DocStore.FromJson(r.ReadToEnd()).Id);
    }

    [Fact]
    public void An_unfilled_shape_stays_unfilled_when_duplicated_and_reloaded()
    {
        // "Vypln: Bez farby" sets the fill to null; undo and redo take the same JSON path as a reload.
        var d = Editing.CreateDocument("Obrys", 100, 100);
        // Fill is passed as null with a black stroke, giving an outline-only shape.
        var l = Editing.AddShapeLayer(d, "rect", 40, 40, null!, "#000000");
        Assert.Null(Editing.Duplicate(d, l.Id)!.Shape!.Fill);
        DocStore.Save(d);
        Assert.All(DocStore.Load(d.Id)!.Layers, x => Assert.Null(x.Shape!.Fill));
    }

    [Fact]
    public void User_library_keeps_favourites_palettes_elements_and_fonts()
    {
        var lib = UserLibrary.Load();
        for (int i = 0; i < 45; i++) lib.AddFavorite($"#0000{i:x2}");
        lib.AddFavorite("#000001");
        // Favourites are capped at 40, and the colour added last comes first.
        Assert.Equal((40, "#000001"), (lib.Favorites.Count, lib.Favorites[0]));
        for (int i = 0; i < 10; i++) lib.AddPalette(["#FFFFFF", $"#0000{i:X2}"]);
        lib.AddPalette(["#FFFFFF", "#000005"]);
        lib.AddPalette([]);
        // Palettes are capped at 8 and the newest comes first. The empty palette is not stored.
        Assert.Equal((8, "#000005"), (lib.Palettes.Count, lib.Palettes[0][1]));
        lib.Save();
        var back = UserLibrary.Load();
        Assert.Equal(lib.Favorites, back.Favorites);
        Assert.Equal(lib.Palettes, back.Palettes);

        var dir = TestEnv.NewDir("photo-lib");
        foreach (var f in new[] { "logo.svg", "foto.png", "text.txt", "Font-Bold.ttf" }) File.WriteAllText(Path.Combine(dir, f), f);
        var first = UserLibrary.AddElement(Path.Combine(dir, "logo.svg"));
        var second = UserLibrary.AddElement(Path.Combine(dir, "logo.svg"));
        UserLibrary.AddElement(Path.Combine(dir, "foto.png"));
        UserLibrary.AddElement(Path.Combine(dir, "text.txt"));
        // A second copy of the same file is stored as logo-2.svg.
        Assert.Equal("logo-2.svg", Path.GetFileName(second));
        // The library window loads and deletes these, so they are full paths.
        var elements = UserLibrary.Elements();
        // text.txt is not listed, and names come back in order.
        Assert.Equal(["foto.png", "logo-2.svg", "logo.svg"], elements.Select(Path.GetFileName));
        Assert.All(elements, e => Assert.True(File.Exists(e)));
        Assert.Contains(first, elements);

        // A font's Id is "user:" plus its file name without extension.
        Assert.Equal("user:Font-Bold", UserLibrary.AddFont(Path.Combine(dir, "Font-Bold.ttf")));
        Assert.Equal(("user:Font-Bold", "Font-Bold (vlastne)"), UserLibrary.UserFonts().Single());
    }
}
