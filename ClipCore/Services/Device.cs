namespace ClipCore.Services;

/// <summary>Verzia a build beziacej aplikacie (nastavuje ju aplikacia pri starte).</summary>
public static class Device
{
    /// <summary>Napr. "3DCore 1.4.2".</summary>
    public static string Version { get; set; } = "";
    public static int Build { get; set; }
}
