namespace ThreeDCore.App;

public sealed partial class EditorWindow
{
    /// <summary>
    /// Metric ISO sizes: nominal diameter, pitch, across flats of the hex head and nut (ISO 4017 /
    /// 4032), head height and nut thickness, in mm. The dialogs, the demos and MeshTools read it.
    /// </summary>
    public static readonly (string Name, double Nominal, double Pitch, double AcrossFlats, double HeadHeight, double Thickness)[] IsoSizes =
    {
        ("M3", 3, .5, 5.5, 2.0, 2.4), ("M4", 4, .7, 7, 2.8, 3.2), ("M5", 5, .8, 8, 3.5, 4.7), ("M6", 6, 1.0, 10, 4.0, 5.2),
        ("M8", 8, 1.25, 13, 5.3, 6.8), ("M10", 10, 1.5, 17, 6.4, 8.4), ("M12", 12, 1.75, 19, 7.5, 10.8), ("M16", 16, 2, 24, 10, 14.8)
    };
}
