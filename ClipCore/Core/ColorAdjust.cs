namespace ClipCore.Core;

/// <summary>Zakladne upravy farieb pre ColorMatrix.Adjust; kazda hodnota -1..1, 0 = bez zmeny.</summary>
public sealed class ColorAdjust
{
    public double Brightness { get; set; }
    public double Contrast { get; set; }
    public double Saturation { get; set; }
    /// <summary>Kladna = teplejsie (viac cervenej, menej modrej), zaporna = chladnejsie.</summary>
    public double Temperature { get; set; }
}
