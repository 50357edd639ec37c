namespace ClipCore.Core;

/// <summary>Farebny filter: farebna matica 5x4 (posun v 0..255); null = bez filtra.</summary>
public sealed record FilterDef(string Id, string Name, float[]? Matrix);
