namespace ClipCore.Core;

/// <summary>Efekt vrstvy (Effect.Kind) s predvolenou silou 0..1.</summary>
public sealed record EffectDef(string Id, string Name, double Default);
