using System.Text.Json;
using System.Text.Json.Serialization;
using ClipCore.Core;

namespace PhotoCore.Core;

/// <summary>
/// Dokument — plátno s vrstvami, pomocnými čarami a vektorovými cestami.
/// </summary>
public sealed class Document
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "Bez nazvu";
    public string? Description { get; set; }
    public List<string>? Tags { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    public int Width { get; set; } = 1080;
    public int Height { get; set; } = 1080;
    public string Background { get; set; } = "#FFFFFF";
    public List<Layer> Layers { get; set; } = [];
    /// <summary>Vodorovné a svislé pomocné čáry pro zarovnání.</summary>
    public List<Guide> Guides { get; set; } = [];
    /// <summary>Vektorové cesty z pera.</summary>
    public List<PenPath> Paths { get; set; } = [];

    // Neznámé sourozenecké klíče (např. z cizí verze) se nesmí tiše zahodit
    // při přepsání — jinak by uložení ztratilo data víc, než na čem právě pracovalo.
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>
    /// Returns the first layer with this id, or null when none matches.
    /// </summary>
    public Layer? Find(string id) => Layers.FirstOrDefault(l => l.Id == id);
    /// <summary>
    /// Returns -1 when no layer has this id, so check before using it as a list index.
    /// </summary>
    public int IndexOf(string id) => Layers.FindIndex(l => l.Id == id);
}

/// <summary>
/// Pomocná čára pro zarovnání.
/// </summary>
public sealed class Guide
{
    public bool Vertical { get; set; }
    /// <summary>Souřadnice na plátně (v pixelech plátna).</summary>
    public double Pos { get; set; }
}

public sealed class Layer
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>"image" | "text" | "shape"</summary>
    public string Kind { get; set; } = "image";
    public bool Visible { get; set; } = true;
    public bool Locked { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double ScaleX { get; set; } = 1;
    public double ScaleY { get; set; } = 1;
    public double RotationDeg { get; set; }
    /// <summary>Zrcadlení vodorovně a svisle.</summary>
    public bool FlipX { get; set; }
    public bool FlipY { get; set; }
    /// <summary>Sklon ve směru X a Y; chybějící = 0.</summary>
    public double SkewX { get; set; }
    public double SkewY { get; set; }
    /// <summary>Rohy vrstvy (levý horní, pravý horní, pravý dolní, levý dolní; x, y) v poměru 0‥1; chybějící či null = bez perspektivy.</summary>
    public List<double>? Corners { get; set; }
    /// <summary>Určuje, jestli vrstva nese perspektivu (má osm souřadnic rohů a liší se od výchozího obdélníku).</summary>
    [JsonIgnore]
    public bool HasPerspective => Corners is { Count: 8 } && (
        !(Math.Abs(Corners[0]) < 1e-6) || !(Math.Abs(Corners[1]) < 1e-6) ||
        !(Math.Abs(Corners[2] - 1.0) < 1e-6) || !(Math.Abs(Corners[3]) < 1e-6) ||
        !(Math.Abs(Corners[4] - 1.0) < 1e-6) || !(Math.Abs(Corners[5] - 1.0) < 1e-6) ||
        !(Math.Abs(Corners[6]) < 1e-6) || !(Math.Abs(Corners[7] - 1.0) < 1e-6));
    public double Opacity { get; set; } = 1;
    public string Blend { get; set; } = "normal";
    /// <summary>Korekce jen téhle vrstvy; chybějící / null = žádná.</summary>
    public Adjust? Adjust { get; set; }
    /// <summary>LUT jen téhle vrstvy; chybějící / null = žádný.</summary>
    public string? LutId { get; set; }
    /// <summary>Síla LUTu; chybějící = plná.</summary>
    public double? LutStrength { get; set; }
    /// <summary>Vybraný efekt (vrstva). Chybějící / null = bez efektu.</summary>
    public string? FilterId { get; set; }
    /// <summary>Chroma key; chybějící / null = vypnuté.</summary>
    public ChromaKey? ChromaKey { get; set; }
    /// <summary>Maska — omezí vrstvu na určitý tvar. Chybějící / null = bez masky.</summary>
    public LayerMask? Mask { get; set; }
    /// <summary>Styl vrstvy (stín / záře / obvod). Chybějící / null = vrstva se kreslí bez nich.</summary>
    public LayerStyle? Style { get; set; }
    /// <summary>True = vrstva je oříznutá vrstvou pod sebou.</summary>
    public bool Clipped { get; set; }
    /// <summary>Id vrstvy-rodiče; chybějící / null = v kořeni (sourozenci mají stejný ParentId).</summary>
    public string? ParentId { get; set; }
    /// <summary>Obsah pro Kind == "image".</summary>
    public ImageContent? Image { get; set; }
    public TextContent? Text { get; set; }
    public ShapeContent? Shape { get; set; }
    public DrawingContent? Drawing { get; set; }
    public GradientContent? Gradient { get; set; }
    public AreaContent? Area { get; set; }
    // Neznámé sourozenecké klíče (např. z cizí verze) se nesmí tiše zahodit
    // při přepsání dokumentu.
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
    public List<Effect> Effects { get; set; } = [];

    /// <summary>Přirozená šířka obsahu před škálováním.</summary>
    [JsonIgnore]
    public double NaturalWidth => Image?.Width ?? Shape?.Width ?? Drawing?.Width ?? Gradient?.Width ?? Area?.Width ?? Text?.BoxWidth ?? 0;
    /// <summary>Přirozená výška obsahu před škálováním.</summary>
    [JsonIgnore]
    public double NaturalHeight => Image?.Height ?? Shape?.Height ?? Drawing?.Height ?? Gradient?.Height ?? Area?.Height ?? Text?.BoxHeight ?? 0;

    /// <summary>
    /// Deep copy by a JSON round trip with the store's options, so nested content, styles and
    /// extension data come back as fresh objects; properties marked JsonIgnore are recomputed
    /// rather than copied.
    /// </summary>
    public Layer Clone() => System.Text.Json.JsonSerializer.Deserialize<Layer>(
        System.Text.Json.JsonSerializer.Serialize(this, DocStore.JsonOptions), DocStore.JsonOptions)!;
}

/// <summary>Korekce barev vrstvy.</summary>
public sealed class Adjust
{
    public double Brightness { get; set; }
    public double Contrast { get; set; }
    public double Saturation { get; set; }
    public double Temperature { get; set; }
    public double Hue { get; set; }
    public double Gamma { get; set; } = 1;
    public double Exposure { get; set; }
    public Levels? Levels { get; set; }      // null = vypnuté
    public Curves? Curves { get; set; }      // null = vypnuté

    [JsonIgnore]
    public bool IsNeutral => Brightness == 0 && Contrast == 0 && Saturation == 0
                             && Temperature == 0 && Hue == 0 && Exposure == 0 && Math.Abs(Gamma - 1) < 1e-6;
    [JsonIgnore]
    public bool HasTone => (Levels != null && !Levels.IsNeutral) || (Curves != null && !Curves.IsNeutral);
    public Adjust Clone()
    {
        // MemberwiseClone shares the Levels and Curves references, so both are replaced with their
        // own clones below.
        var copy = (Adjust)MemberwiseClone();
        copy.Levels = Levels?.Clone();
        copy.Curves = Curves?.Clone();
        return copy;
    }
}

public sealed class Effect
{
    public string Kind { get; set; } = "blur";
    public double Amount { get; set; } = 0.5;
    /// <summary>
    /// A shallow copy is a full copy here because every property is a value or a string.
    /// </summary>
    public Effect Clone() => (Effect)MemberwiseClone();
}

public sealed class ImageContent
{
    public string File { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>Metadata entries of the picture; null = none.</summary>
    public List<MetaEntry>? Meta { get; set; }
}

/// <summary>
/// Styl vrstvy — stín, záře a obvod.
/// </summary>
public sealed class LayerStyle
{
    public StyleShadow? Shadow { get; set; }
    public StyleGlow? Glow { get; set; }
    public StyleStroke? Stroke { get; set; }

    [JsonIgnore]
    public bool HasShadow => Shadow != null && Shadow.Opacity > 0;
    [JsonIgnore]
    public bool HasGlow => Glow != null && Glow.Opacity > 0 && Glow.Blur > 0;
    [JsonIgnore]
    public bool HasStroke => Stroke != null && Stroke.Opacity > 0 && Stroke.Width > 0;
    [JsonIgnore]
    public bool IsEmpty => !HasShadow && !HasGlow && !HasStroke;

    public LayerStyle Clone() => new()
    {
        Shadow = Shadow?.Clone(),
        Glow = Glow?.Clone(),
        Stroke = Stroke?.Clone(),
    };
}

/// <summary>Stín vrstvy — posunutí, rozmazání, barva a krytí.</summary>
public sealed class StyleShadow
{
    public double X { get; set; } = 10;
    public double Y { get; set; } = 10;
    public double Blur { get; set; } = 16;
    public string Color { get; set; } = "#000000";
    public double Opacity { get; set; } = 0.6;
    public StyleShadow Clone() => (StyleShadow)MemberwiseClone();
}

/// <summary>Záře kolem vrstvy.</summary>
public sealed class StyleGlow
{
    public double Blur { get; set; } = 24;
    public string Color { get; set; } = "#FFD54A";
    public double Opacity { get; set; } = 0.9;
    /// <summary>Síla záře.</summary>
    public double Strength { get; set; } = 2;
    public StyleGlow Clone() => (StyleGlow)MemberwiseClone();
}

/// <summary>Obvod kolem vrstvy.</summary>
public sealed class StyleStroke
{
    public double Width { get; set; } = 8;
    public string Color { get; set; } = "#FFFFFF";
    public double Opacity { get; set; } = 1;
    /// <summary>False = vně, true = dovnitř.</summary>
    public bool Inside { get; set; }
    public StyleStroke Clone() => (StyleStroke)MemberwiseClone();
}

/// <summary>
/// Maska — omezuje vrstvu na určitý tvar nebo obrázek; lze ji rozmazat a obrátit.
/// </summary>
public sealed class LayerMask
{
    /// <summary>Tvar masky.</summary>
    public Mask? Shape { get; set; }
    /// <summary>Cesta k obrázku masky. Null = bez obrázku.</summary>
    public string? File { get; set; }
    /// <summary>Obrátit masku.</summary>
    public bool Invert { get; set; }
    /// <summary>Rozmazat okraj masky.</summary>
    public double Feather { get; set; }
    /// <summary>
    /// File is a string and is shared safely; only the shape is cloned in depth.
    /// </summary>
    public LayerMask Clone() => new()
    {
        Shape = Shape?.Clone(),
        File = File,
        Invert = Invert,
        Feather = Feather,
    };
}

/// <summary>Dvojice klíč/hodnota metadat obrázku.</summary>
public sealed class MetaEntry
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}

public sealed class TextContent
{
    public string Text { get; set; } = "Text";
    public string FontId { get; set; } = "poppins-bold";
    public double Size { get; set; } = 96;
    public string Color { get; set; } = "#FFFFFF";
    public string Align { get; set; } = "center";
    public double LineHeight { get; set; } = 1.15;
    /// <summary>Obrys písma — šířka, 0 = bez obrysu.</summary>
    public double StrokeWidth { get; set; }
    public string StrokeColor { get; set; } = "#000000";
    /// <summary>Stín písma — barva v #RRGGBBAA.</summary>
    public string ShadowColor { get; set; } = "#00000080";
    public double ShadowBlur { get; set; }
    public double ShadowX { get; set; }
    public double ShadowY { get; set; }
    /// <summary>Barva pozadí pod textem — prázdná/null = bez pozadí.</summary>
    public string? BackgroundColor { get; set; }
    public double Padding { get; set; } = 12;

    public double MaxWidth { get; set; }
    public double LetterSpacing { get; set; }
    public double BoxWidth { get; set; }
    public double BoxHeight { get; set; }
}

public sealed class ShapeContent
{
    public string Kind { get; set; } = "rect";   // "rect" | "ellipse" | "star" | "path"
    public double Width { get; set; } = 400;
    public double Height { get; set; } = 300;
    public string Fill { get; set; } = "#4C8DFF";
    public string? Stroke { get; set; }          // null / prázdný = bez obrysu
    public double StrokeWidth { get; set; } = 8;
    public int Points { get; set; } = 5;         // jen pro "star"
    public double Inner { get; set; } = 0.5;     // jen pro "star" — poměr vnitřní poloměr : vnější
    public double CornerRadius { get; set; }     // jen pro "rect"

    /// <summary>Vlastní tvar (SVG path data) — jen Kind == "path".</summary>
    public string? PathData { get; set; }
    /// <summary>Šířka viewboxu, ke kterému je cesta nakreslená (PathWidth × PathHeight).</summary>
    public double PathWidth { get; set; }
    /// <summary>Výška viewboxu, ke kterému je cesta nakreslená (PathWidth × PathHeight).</summary>
    public double PathHeight { get; set; }
}

/// <summary>
/// Kresba štětcem — seznam tahů a rozměry kresby.
/// </summary>
public sealed class DrawingContent
{
    public List<Stroke> Strokes { get; set; } = [];
    public double Width { get; set; }
    public double Height { get; set; }
}

public sealed class Stroke
{
    public string Color { get; set; } = "#FFFFFF";
    public double Width { get; set; } = 24;
    public double Opacity { get; set; } = 1;
    /// <summary>Měkkost okraje tahu; 0 = ostrý.</summary>
    public double Softness { get; set; }
    public List<double> Points { get; set; } = [];
    /// <summary>Nepovinný tlak na bod; null = žádný tlak.</summary>
    public List<double>? Pressure { get; set; }
    /// <summary>True = výmaz — tah maže místo kreslení.</summary>
    public bool Eraser { get; set; }
}

/// <summary>
/// Oblast — rozměry a přednastavení.
/// </summary>
public sealed class AreaContent
{
    public double Width { get; set; }
    public double Height { get; set; }
    public string Preset { get; set; } = "curves";
}

/// <summary>Gradient — lineární/radiální/úhlový, vyplňuje celou vrstvu. Souřadnice 0‥1 relativně k
/// šířce/výšce vrstvy.</summary>
public sealed class GradientContent
{
    public string Kind { get; set; } = "linear";   // "linear" | "radial" | "conic"
    public double Angle { get; set; } = 90;   // stupně
    public double CenterX { get; set; } = 0.5;    // radial/conic
    public double CenterY { get; set; } = 0.5;
    public double Radius { get; set; } = 0.5;     // radial
    /// <summary>
    /// The default is two stops running from black at 0 to white at 1, so a new gradient always has
    /// something to draw.
    /// </summary>
    public List<GradientStop> Stops { get; set; } =
        [new() { Pos = 0, Color = "#000000" }, new() { Pos = 1, Color = "#FFFFFF" }];
    /// <summary>Opakovat za okrajem.</summary>
    public bool Repeat { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}

public sealed class GradientStop
{
    public double Pos { get; set; }
    public string Color { get; set; } = "#FFFFFF";
}

public sealed class DocumentFile
{
    /// <summary>
    /// Version number of the file layout wrapped around the document.
    /// </summary>
    public int Schema { get; set; } = 1;
    public Document Document { get; set; } = new();
}
