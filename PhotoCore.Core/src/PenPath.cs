using System.Text.Json;
using System.Text.Json.Serialization;

namespace PhotoCore.Core;

/// <summary>
/// Vektorová cesta z pera (Bézierova cesta s uzly a úchyty).
///
/// Souřadnice jsou v pixelech plátna. Úchyty jsou v absolutních souřadnicích plátna (ne relativní ke
/// svému uzlu), proto se při posunu uzlu posouvají spolu s ním.
/// </summary>
public sealed class PenPath
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "Cesta";
    public List<PathNode> Nodes { get; set; } = [];
    public bool Closed { get; set; }

    // Neznámé sourozenecké klíče (např. z cizí verze) se nesmí tiše zahodit při přepsání dokumentu.
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    public PenPath Clone() => new()
    {
        Id = Id,
        Name = Name,
        Nodes = Nodes.Select(n => n.Clone()).ToList(),
        Closed = Closed,
        Extra = Extra,
    };
}

/// <summary>
/// Vrcholový bod cesty. X,Y je samotný uzel (x,y); InX,InY je úchyt, kterým se cesta do uzlu přichází,
/// OutX,OutY úchyt, kterým z něj odchází. Úchyt ve stejném bodě jako samotný uzel znamená
/// ostrý roh.
/// </summary>
public sealed class PathNode
{
    public double X { get; set; }
    public double Y { get; set; }
    public double InX { get; set; }
    public double InY { get; set; }
    public double OutX { get; set; }
    public double OutY { get; set; }

    /// <summary>Bod bez úchytů — ostrý roh.</summary>
    public static PathNode Corner(double x, double y) => new()
    {
        X = x, Y = y,
        InX = x, InY = y,
        OutX = x, OutY = y,
    };

    [JsonIgnore]
    public bool IsCorner => Math.Abs(InX - X) < 1e-9 && Math.Abs(InY - Y) < 1e-9
        && Math.Abs(OutX - X) < 1e-9 && Math.Abs(OutY - Y) < 1e-9;

    public PathNode Clone() => (PathNode)MemberwiseClone();

    /// <summary>
    /// Nastaví výstupní úchyt a vstupní úchyt zrcadlí přes uzel — křivka zůstane ve
    /// vrcholu hladká.
    /// </summary>
    public void SetSmooth(double outX, double outY)
    {
        OutX = outX; OutY = outY;
        // The in handle is the out handle reflected through the node: node 10,10 with out 14,12
        // gives in 6,8.
        InX = 2 * X - outX; InY = 2 * Y - outY;
    }

    /// <summary>Posun celého bodu s oběma jeho úchyty.</summary>
    public void Move(double dx, double dy)
    {
        // Handles are absolute canvas coordinates, so they are shifted by the same amount to keep
        // the curve's shape.
        X += dx; Y += dy;
        InX += dx; InY += dy;
        OutX += dx; OutY += dy;
    }
}
