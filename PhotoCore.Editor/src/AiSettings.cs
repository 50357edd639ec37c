using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PhotoCore.Editor;

/// <summary>Nastavenia AI sluzieb v %APPDATA%\PhotoCore\ai.json. Kluce sa ukladaju sifrovane pre
/// pouzivatela (DPAPI); mimo Windows (Linux, testy) DPAPI nie je, tam ostavaju citatelne.</summary>
public sealed class AiSettings
{
    /// <summary>"openai" (vlastny kluc) alebo "solvedor" (licencny kluc, poziadavky cez nas server).</summary>
    public string Provider { get; set; } = "openai";
    public string? ApiKey { get; set; }
    public string? LicenseKey { get; set; }
    public string ImageModel { get; set; } = "gpt-image-1";
    public string VisionModel { get; set; } = "gpt-4.1-mini";

    /// <summary>Kluc zvoleneho providera je vyplneny.</summary>
    [JsonIgnore]
    public bool HasKey => !string.IsNullOrWhiteSpace(Provider == "solvedor" ? LicenseKey : ApiKey);

    [JsonIgnore]
    public string MissingText => Provider == "solvedor"
        ? "Chyba licencny kluc SolveDor - zadaj ho v Nastaveniach AI (kluc / licencia)."
        : "Chyba OpenAI API kluc - zadaj ho v Nastaveniach AI (kluc / licencia).";

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PhotoCore", "ai.json");

    public static AiSettings Load()
    {
        if (!File.Exists(FilePath)) return new AiSettings();
        var s = JsonSerializer.Deserialize<AiSettings>(File.ReadAllText(FilePath)) ?? new AiSettings();
        s.ApiKey = Open(s.ApiKey);
        s.LicenseKey = Open(s.LicenseKey);
        return s;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var sealedCopy = (AiSettings)MemberwiseClone();
        sealedCopy.ApiKey = Seal(ApiKey);
        sealedCopy.LicenseKey = Seal(LicenseKey);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(sealedCopy, new JsonSerializerOptions { WriteIndented = true }));
    }

    // DPAPI (CurrentUser) len na Windows; inde sa kluc zapise tak, ako je.
    private static string? Seal(string? key) => string.IsNullOrEmpty(key) || !OperatingSystem.IsWindows() ? key
        : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser));

    private static string? Open(string? key) => string.IsNullOrEmpty(key) || !OperatingSystem.IsWindows() ? key
        : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(key), null, DataProtectionScope.CurrentUser));
}
