/*
 * Keeps application settings as indented JSON in settings.json under SceneStore.Root. Load falls
 * back to default values, and Save ignores any I/O or serialization error.
 */
using System.IO;
using System.Text.Json;
using ThreeDCore.Core;

namespace ThreeDCore.App;

/// <summary>Globálne nastavenia aplikácie (settings.json).</summary>
public sealed class Settings
{
    static string PathFile => System.IO.Path.Combine(SceneStore.Root, "settings.json");

    public static Settings Load()
    {
        // If the file holds the JSON literal null, deserialization gives null and defaults are
        // returned. Read or parse exceptions are swallowed and also end in defaults.
        try { if (File.Exists(PathFile)) return JsonSerializer.Deserialize<Settings>(File.ReadAllText(PathFile)) ?? new(); }
        catch { }
        return new();
    }

    public void Save()
    {
        try
        {
            // Creates the folder first, since the root may not exist yet.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PathFile)!);
            File.WriteAllText(PathFile, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public string? PrusaSlicerPath { get; set; }           // vlastná cesta k prusa-slicer
    public string? LastPrintProfile { get; set; }
    public List<string> LastFilamentProfiles { get; set; } = new();
    public bool Wireframe { get; set; }
    public bool ShowGrid { get; set; } = true;

    // Vzdialená tlač
    public string? PrinterHost { get; set; }
    public string? PrinterApiKey { get; set; }
    /// <summary>
    /// Initializers apply when a property is missing from the file.
    /// </summary>
    public string PrinterStorage { get; set; } = "usb";
}
