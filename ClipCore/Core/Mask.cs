namespace ClipCore.Core;

/// <summary>Tvarova maska vrstvy; poloha a rozmery su zlomky obdlznika vrstvy (0..1).</summary>
public sealed class Mask
{
    /// <summary>"rect" | "rounded" | "ellipse" | "circle"</summary>
    public string? Shape { get; set; } = "ellipse";
    /// <summary>Stred masky.</summary>
    public double X { get; set; } = 0.5;
    public double Y { get; set; } = 0.5;
    public double Width { get; set; } = 0.8;
    public double Height { get; set; } = 0.8;
    /// <summary>Makky okraj ako zlomok polovice dlhsej strany.</summary>
    public double Feather { get; set; }
    public double RotationDeg { get; set; }
    public bool Invert { get; set; }

    public Mask Clone() => (Mask)MemberwiseClone();
}
