/*
 * Holds the fixed lists the editor offers: colour filters as 4-row by 5-column float matrices,
 * effects with default strengths, shape, sticker and font ids with display names, a colour
 * palette, blend modes with names, and canvas size presets. Everything is static readonly and is
 * built once, when the class is first used; some filter matrices are computed at that point
 * through ColorMatrix.Adjust and ColorMatrix.Multiply. The ids are the keys that the renderer and
 * editing code look up, as the summaries say, so renaming one here breaks the match there.
 */
using ClipCore.Core;

namespace PhotoCore.Core;

/// <summary>
/// Id is the lookup key used by code; Name is the display text, given in Slovak throughout this
/// catalog.
/// </summary>
public sealed record CatalogItem(string Id, string Name);
/// <summary>
/// Width and Height are pixel counts; for example, the first preset is a 1080 × 1080 square.
/// </summary>
public sealed record CanvasPreset(string Name, int Width, int Height);

/// <summary>
/// Ponuky editora: filtre, looky, efekty, tvary, nálepky, písma, farby, režimy miešania a veľkosti plátna.
/// </summary>
public static class Catalog
{
    /// <summary>
    /// The first three rows give R, G and B the same weighted sum of the input colour, so every
    /// pixel turns gray. The fourth row passes alpha through unchanged, and the fifth column (the
    /// offset) is zero. The black-and-white filter uses this matrix directly, and noir multiplies
    /// it with a contrast boost.
    /// </summary>
    static readonly float[] Gray =
    [
        .2126f, .7152f, .0722f, 0, 0,
        .2126f, .7152f, .0722f, 0, 0,
        .2126f, .7152f, .0722f, 0, 0,
        0, 0, 0, 1, 0,
    ];

    /// <summary>Farebné filtre; posun matice je v 0..255.</summary>
    public static readonly FilterDef[] Filters =
    [
        new("none", "Bez", null),
        new("bw", "Ciernobiely", Gray),
        new("noir", "Noir", ColorMatrix.Multiply(ColorMatrix.Adjust(new() { Contrast = 0.35 }), Gray)),
        new("sepia", "Sepia",
        [
            .393f, .769f, .189f, 0, 0,
            .349f, .686f, .168f, 0, 0,
            .272f, .534f, .131f, 0, 0,
            0, 0, 0, 1, 0,
        ]),
        new("warm", "Teply", ColorMatrix.Adjust(new() { Temperature = 0.4 })),
        new("cool", "Studeny", ColorMatrix.Adjust(new() { Temperature = -0.4 })),
        new("vivid", "Zivy", ColorMatrix.Adjust(new() { Saturation = 0.4, Contrast = 0.1 })),
        new("fade", "Vybledly", ColorMatrix.Adjust(new() { Contrast = -0.25, Saturation = -0.3, Brightness = 0.05 })),
    ];

    /// <summary>
    /// The field refers to the same array instance as Lut.All rather than a copy, so both names see
    /// the same elements.
    /// </summary>
    public static readonly Lut[] Luts = Lut.All;

    /// <summary>Efekty, ktoré Renderer pozná (Effect.Kind), s predvolenou silou.</summary>
    public static readonly EffectDef[] Effects =
    [
        new("blur", "Rozmazanie", 0.25), new("sharpen", "Zaostrenie", 0.5), new("emboss", "Relief", 0.5),
        new("invert", "Inverzia", 1), new("sepia", "Sepia", 1), new("grayscale", "Ciernobiele", 1),
        new("posterize", "Posterizacia", 0.5), new("vignette", "Vineta", 0.5), new("pixelate", "Pixelizacia", 0.3),
        new("noise", "Sum", 0.2),
    ];

    /// <summary>Druhy tvarov, ktoré pozná Editing.ShapeName a Renderer.ShapePath.</summary>
    public static readonly CatalogItem[] Shapes =
        new[] { "rect", "ellipse", "line", "arrow", "triangle", "star", "polygon" }
            .Select(k => new CatalogItem(k, Editing.ShapeName(k))).ToArray();

    /// <summary>Nálepky; kreslí ich ClipCore.Media.MediaAssets.Sticker(id).</summary>
    public static readonly CatalogItem[] Stickers =
    [
        new("heart", "Srdce"), new("star", "Hviezda"), new("arrow", "Sipka"), new("smile", "Usmev"),
        new("sun", "Slnko"), new("cloud", "Mrak"), new("bolt", "Blesk"), new("check", "Fajka"),
    ];

    /// <summary>
    /// Ids are lowercase hyphenated keys, and names are the font family names as shown to the user.
    /// </summary>
    public static readonly CatalogItem[] Fonts =
    [
        new("poppins-bold", "Poppins Bold"), new("anton", "Anton"), new("bebasneue", "Bebas Neue"),
        new("abrilfatface", "Abril Fatface"), new("caveat", "Caveat"), new("pacifico", "Pacifico"),
    ];

    /// <summary>
    /// Colours use the #RRGGBB hex form, laid out six per row.
    /// </summary>
    public static readonly string[] Palette =
    [
        "#000000", "#404040", "#808080", "#C0C0C0", "#FFFFFF", "#1E1E28",
        "#FF4D5E", "#FF8C42", "#FFD54A", "#7BD389", "#2EB872", "#26C6DA",
        "#4C8DFF", "#1E3A6E", "#C86BFF", "#FF6FB5", "#8D6E63", "#DCD6CB",
    ];

    /// <summary>Režimy, ktoré pozná Renderer.Blend.</summary>
    public static readonly string[] BlendModes =
        ["normal", "multiply", "screen", "overlay", "darken", "lighten", "difference", "add", "softlight", "hardlight"];

    /// <summary>
    /// Names are keyed by the same strings as BlendModes. A mode added to BlendModes without an
    /// entry here has no name in this map, and looking it up through the indexer throws.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> BlendNames = new Dictionary<string, string>
    {
        ["normal"] = "Normalne", ["multiply"] = "Nasobit", ["screen"] = "Zavoj", ["overlay"] = "Prekryt",
        ["darken"] = "Stmavit", ["lighten"] = "Zosvetlit", ["difference"] = "Rozdiel", ["add"] = "Pridat",
        ["softlight"] = "Makke svetlo", ["hardlight"] = "Tvrde svetlo",
    };

    /// <summary>
    /// Sizes are in pixels; the print entries state their 300 dpi basis in their names.
    /// </summary>
    public static readonly CanvasPreset[] CanvasPresets =
    [
        new("Instagram prispevok", 1080, 1080), new("Instagram 4:5", 1080, 1350), new("Story / Reels", 1080, 1920),
        new("YouTube nahlad", 1280, 720), new("Facebook titulka", 1640, 624), new("Full HD", 1920, 1080),
        new("A4 (300 dpi)", 2480, 3508), new("A5 (300 dpi)", 1748, 2480), new("Textura 1024", 1024, 1024),
        new("Textura 2048", 2048, 2048),
    ];
}
