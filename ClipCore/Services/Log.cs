/*
 * Appends one timestamped line per entry to a text file named for the current day under the user's
 * application data folder, and does nothing until Enabled is set to true. Start, Error and Crash
 * each format their text and pass it with a kind label to Write. Because FilePath is evaluated on
 * each write, entries after midnight go to the next day's file.
 */
namespace ClipCore.Services;

/// <summary>Dennik chyb aplikacie v ApplicationData/ClipCore/logs; ked je vypnuty, nepise nic.</summary>
public static class Log
{
    public static bool Enabled { get; set; }

    static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ClipCore", "logs");
    /// <summary>Jeden subor na den.</summary>
    public static string FilePath => Path.Combine(Dir, $"log-{DateTime.Now:yyyy-MM-dd}.txt");

    /// <summary>
    /// Only one thread at a time creates the folder and appends, so entries from concurrent calls
    /// in this process are written one after another.
    /// </summary>
    static readonly object Gate = new();

    /// <summary>Zaznam o starte: verzia, build a system.</summary>
    public static void Start() => Write("start", $"{Device.Version} (build {Device.Build}) na {Environment.OSVersion}, .NET {Environment.Version}");

    public static void Error(string area, string message, string detail) => Write("chyba", $"[{area}] {message}\n{detail}");

    public static void Crash(string message, Exception ex) => Write("pad", $"{message}\n{ex}");

    static void Write(string kind, string text)
    {
        if (!Enabled) return;
        lock (Gate)
        {
            Directory.CreateDirectory(Dir);
            File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {kind}: {text}{Environment.NewLine}");
        }
    }
}
