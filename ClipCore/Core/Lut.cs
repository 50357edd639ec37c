/*
 * Lists six built-in colour looks by id and display name; ById returns the look whose id matches
 * exactly, or null.
 */
namespace ClipCore.Core;

/// <summary>Farebny vzhlad (LUT); tabulku k id dava ClipCore.Media.LutAssets.</summary>
public sealed record Lut(string Id, string Name)
{
    public static readonly Lut[] All =
    [
        new("warm", "Teply"), new("cool", "Studeny"), new("vintage", "Vintage"),
        new("teal-orange", "Tyrkys a oranzova"), new("fade", "Vybledly"), new("noir", "Noir"),
    ];

    public static Lut? ById(string id) => All.FirstOrDefault(l => l.Id == id);
}
