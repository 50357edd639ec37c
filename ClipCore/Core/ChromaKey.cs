namespace ClipCore.Core;

/// <summary>Kluc farby (zelene / modre platno) vrstvy.</summary>
public sealed class ChromaKey
{
    public bool Enabled { get; set; }
    public string Color { get; set; } = "#00FF00";
    /// <summary>Vzdialenost farby (0..1), do ktorej je pixel uplne priehladny.</summary>
    public double Tolerance { get; set; } = 0.25;
    /// <summary>Sirka prechodu za toleranciou (0..1).</summary>
    public double Softness { get; set; } = 0.1;
    /// <summary>Potlacenie prefarbenia okrajov farbou platna (0..1).</summary>
    public double Spill { get; set; } = 0.5;
}
