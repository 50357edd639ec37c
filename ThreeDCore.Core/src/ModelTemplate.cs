using System.Numerics;

namespace ThreeDCore.Core;

/// <summary>
/// Jedna časť šablóny. Pozícia a rotácia sú relatívne k rodičovi.
/// Materiál je len <c>id</c> z katalógu.
/// </summary>
public sealed class TemplatePart
{
    public string Name = "";
    public Mesh Mesh = new();
    public string Material = "matte";    // id materiálu v katalógu
    public string? Color;               // null = farba z katalógu
    public int Extruder = 1;
    /// <summary>Index rodiča v zozname častí; -1 = koreň.</summary>
    public int Parent = -1;
    public Vector3 Position;            // relat. k Parent-u (alebo scéne ak Parent==-1)
    public Vector3 RotationDeg;
    public TemplatePart(string name, Mesh mesh, string material = "matte",
        string? color = null, int extruder = 1, int parent = -1,
        Vector3? pos = null, Vector3? rot = null)
    {
        Name = name; Mesh = mesh; Material = material; Color = color;
        Extruder = extruder; Parent = parent;
        Position = pos ?? Vector3.Zero; RotationDeg = rot ?? Vector3.Zero;
    }
}

/// <summary>Jeden parameter šablóny (dĺžka, sklon, text, ...).</summary>
public sealed record TemplateParam(
    string Key, string Label, double Default,
    double Min = 0, double Max = 1000, string? TextDefault = null)
{
    /// <summary>
    /// Whether a parameter is text depends only on TextDefault being non-null, and its numeric
    /// Default is then not used.
    /// </summary>
    public bool IsText => TextDefault != null;
}

/// <summary>
/// Šablóna jedného typu predmetu s parametrami. Build zostaví časti
/// z aktuálnych hodnôt parametrov.
/// </summary>
public sealed class ModelTemplate
{
    public string Id = "";
    public string Name = "";
    public string Category = "";          // kvôli zoskupeniu v knižnici
    public string Description = "";
    public List<TemplateParam> Params = new();

    /// <summary>Predvolené číselné hodnoty parametrov.</summary>
    public Dictionary<string, double> Defaults() => Params.Where(p => !p.IsText).ToDictionary(p => p.Key, p => p.Default);
    /// <summary>Predvolené textové hodnoty parametrov.</summary>
    public Dictionary<string, string> TextDefaults() => Params.Where(p => p.IsText).ToDictionary(p => p.Key, p => p.TextDefault!);

    /// <summary>
    /// Build defaults to an empty part list, so a template that never sets it produces nothing.
    /// </summary>
    public Func<Dictionary<string, double>, Dictionary<string, string>, TemplateContext, List<TemplatePart>>
        Build = (_, _, _) => new();
}

/// <summary>Kontext pre zostavenie šablón, nastavený zvonku.</summary>
public sealed class TemplateContext
{
    /// <summary>Zostaví sieť z textu.</summary>
    public Func<string, string, double, Mesh>? TextBuilder { get; set; }
}
