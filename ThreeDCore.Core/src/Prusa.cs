/*
 * Finds a slicer console executable and its profile bundle on disk, parses that bundle's INI
 * sections with inheritance, and turns a chosen printer, print and filament profile set plus user
 * print settings into one flat INI config. SliceAsync then runs the executable with that config
 * and a 3MF file, streams its output lines to a progress sink, and on success reads print time and
 * filament totals back from the end of the G-code. A Bundle must be loaded before names,
 * compatibility or configs can be produced. ExePath is shared static state that FindConsole and
 * everything built on it consults first.
 */
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using ClipCore;

namespace ThreeDCore.Core;

/// <summary>PrusaSlicer CLI jadro: binarka, PrusaResearch.ini bundle a generovanie
/// INI konfiguracie pre slicovanie.</summary>
public static class Prusa
{
    /// <summary>
    /// Used only when non-empty and pointing to an existing file; otherwise the search in
    /// FindConsole runs.
    /// </summary>
    public static string? ExePath { get; set; }

    /// <summary>
    /// Returns the first existing candidate in a fixed priority: the override, fixed install paths,
    /// subfolders of two developer roots, then a recursive search of package folders; null when
    /// nothing exists.
    /// </summary>
    public static string? FindConsole()
    {
        if (!string.IsNullOrEmpty(ExePath) && File.Exists(ExePath)) return ExePath;
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        List<string> cands =
        [
            Path.Combine(pf, "Prusa3D", "PrusaSlicer", "prusa-slicer-console.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "Programs", "Prusa3D", "PrusaSlicer", "prusa-slicer-console.exe"),
            Path.Combine(pf, "Prusa3D", "PrusaSlicer", "prusa-slicer.exe"),
        ];
        try
        {
            foreach (var root in new[] { @"C:\Dev\PrusaSlicer",
                                         Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PrusaSlicer") })
            {
                if (!Directory.Exists(root)) continue;
                // Subfolders are tried in descending name order, so "2.9" is tried before "2.8";
                // this is string ordering, not version ordering.
                foreach (var sub in Directory.GetDirectories(root).OrderByDescending(x => x))
                    cands.Add(Path.Combine(sub, "prusa-slicer-console.exe"));
            }
        }
        catch { /* nedostupny adresar — nevadi */ }
        // Fixed install paths were added before the root subfolders, so an installed copy wins
        // over a build folder.
        foreach (var c in cands) if (File.Exists(c)) return c;
        // winget balik: %LOCALAPPDATA%\Microsoft\WinGet\Packages\Prusa3D.PrusaSlicer_*\PrusaSlicer-*\prusa-slicer-console.exe
        try
        {
            var wg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                  "Microsoft", "WinGet", "Packages");
            // Returns the first match from the first package folder that contains one; order
            // follows file system enumeration.
            foreach (var pkg in Directory.GetDirectories(wg, "Prusa3D*"))
                foreach (var f in Directory.GetFiles(pkg, "prusa-slicer-console.exe", SearchOption.AllDirectories))
                    return f;
        }
        catch { /* nedostupny adresar — nevadi */ }
        return null;
    }

    /// <summary>
    /// Derived by text replacement without an existence check; a path not containing the console
    /// name comes back unchanged.
    /// </summary>
    public static string? FindGui() => FindConsole()?.Replace("prusa-slicer-console.exe", "prusa-slicer.exe");

    /// <summary>PrusaResearch.ini (bundle profilov). Najprv ten, co GUI sam priniesol
    /// do AppData, inak resources/profiles vedla konzoly.</summary>
    public static string? FindBundle()
    {
        var cands = new List<string>();
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Per-user vendor copies are added before the one shipped beside the executable, so they
        // win in FirstOrDefault.
        if (Directory.Exists(roaming))
            foreach (var d in Directory.GetDirectories(roaming, "PrusaSlicer*"))
                cands.Add(Path.Combine(d, "vendor", "PrusaResearch.ini"));
        var exe = FindConsole();
        if (exe != null)
            cands.Add(Path.Combine(Path.GetDirectoryName(exe)!, "resources", "profiles", "PrusaResearch.ini"));
        return cands.FirstOrDefault(File.Exists);
    }

    /// <summary>Profily kompatibilne s danou tlaciarnou (podla @model tagu v nazve).</summary>
    public static List<string> CompatibleNames(Bundle b, string kind, string printerName)
    {
        // Resolve yields an empty dictionary for an unknown printer, which leaves model empty and
        // returns every name of the kind.
        var printer = b.Resolve("printer", printerName);
        // Removes these markers anywhere in the model string, e.g. "XYZIS" becomes "XYZ", so
        // printer variants share one tag.
        var model = (printer.GetValueOrDefault("printer_model") ?? "")
            .Replace("MMU3", "").Replace("MMU2", "").Replace("IS", "");
        var variant = printer.GetValueOrDefault("printer_variant") ?? "0.4";
        if (model.Length == 0) return b.Names(kind).OrderBy(x => x).ToList();
        // Example: model "M", variant "0.6" gives tags "@M 0.6" and "@M"; "Foo @M 0.6" matches,
        // while "Foo @M" matches only when the variant is "0.4".
        var tagExact = "@" + model + " " + variant;
        var tagPlain = "@" + model;
        var matching = b.Names(kind).Where(n =>
        {
            // Only text from the last '@' counts as the tag; names without '@' never match.
            int at = n.LastIndexOf('@');
            if (at < 0) return false;
            var tag = n[at..];
            if (tag.Equals(tagExact, StringComparison.OrdinalIgnoreCase)) return true;
            return variant == "0.4" && tag.Equals(tagPlain, StringComparison.OrdinalIgnoreCase);
        }).OrderBy(x => x).ToList();
        // Falls back to the full sorted list instead of an empty one.
        return matching.Count > 0 ? matching : b.Names(kind).OrderBy(x => x).ToList();
    }

    /// <summary>Konkretne modely tlaciarni, CORE One prvy.</summary>
    public static List<string> PrinterNames(Bundle b) => b.Names("printer")
        .OrderBy(n => n.Contains("CORE One") ? 0 : 1).ThenBy(n => n).ToList();

    /// <summary>
    /// Keys listed here are joined with ';' in BuildConfig; every other per-filament key is joined
    /// with ','.
    /// </summary>
    static readonly HashSet<string> StringVectorKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "filament_type", "filament_colour", "filament_vendor", "filament_notes",
        "start_filament_gcode", "end_filament_gcode", "filament_ramming_parameters",
        "filament_settings_id", "extruder_colour", "filament_purge_multiplier",
    };

    /// <summary>Vypiseme INI konfig: najprv printer, potom print a nakoniec filament
    /// (per-extruder hodnoty spajane ciarkou alebo bodkociarkou), navrch nastavenia tlace.</summary>
    public static string BuildConfig(Bundle b, string printer, string print,
                                     IList<string> filaments, PrintSettings ps,
                                     IList<string>? filamentColors = null, bool enforcersOnly = false)
    {
        // Case-insensitive; print entries overwrite printer entries with the same key.
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in b.Resolve("printer", printer)) merged[kv.Key] = kv.Value;
        foreach (var kv in b.Resolve("print", print)) merged[kv.Key] = kv.Value;

        var fil = filaments.Select(f => b.Resolve("filament", f)).ToList();
        if (fil.Count > 0)
        {
            // Union of keys across all filaments, so each key gets one value per filament.
            var keys = fil.SelectMany(f => f.Keys).Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var key in keys)
            {
                // Profile bookkeeping keys are not merged per filament.
                if (key.StartsWith("compatible", StringComparison.OrdinalIgnoreCase) ||
                    key is "inherits" or "filament_notes" or "renamed_from" or "filament_settings_id")
                    continue;
                // A filament lacking a key borrows the first filament's value, or "" if that also
                // lacks it; e.g. A{t=215}, B{} give "215,215", but A{}, B{t=230} give ",230".
                var vals = fil.Select(f => f.TryGetValue(key, out var v) ? v : fil[0].GetValueOrDefault(key, "")).ToList();
                merged[key] = string.Join(StringVectorKeys.Contains(key) ? ";" : ",", vals);
            }
        }

        // Overrides any joined colour value; colours are cut to the filament count, at least one.
        if (filamentColors != null)
            merged["extruder_colour"] = string.Join(";", filamentColors.Take(Math.Max(1, filaments.Count)));

        // kluce viazane na profily bundle do vysledneho konfigu nepatria
        foreach (var noise in new[] { "compatible_printers", "compatible_printers_condition",
            "compatible_prints", "compatible_prints_condition", "renamed_from",
            "printer_settings_id", "print_settings_id", "filament_settings_id" })
            merged.Remove(noise);

        // nastavenia tlace prebiju bundle
        merged["layer_height"] = ps.LayerHeight.ToString("0.###", CultureInfo.InvariantCulture);
        merged["fill_density"] = ps.InfillPercent + "%";
        merged["fill_pattern"] = ps.InfillPattern;
        // enforcersOnly turns generation on while automatic placement stays off unless Supports is
        // set.
        merged["support_material"] = (ps.Supports || enforcersOnly) ? "1" : "0";
        merged["support_material_auto"] = ps.Supports ? "1" : "0";
        // Any other style leaves the bundle's value in place.
        if (ps.SupportStyle is "grid" or "snug" or "organic")
            merged["support_material_style"] = ps.SupportStyle;
        merged["brim_width"] = ps.Brim ? "5" : "0";
        merged["perimeters"] = ps.Perimeters.ToString();
        // Forced to text G-code, which ReadGcodeStats reads line by line.
        merged["binary_gcode"] = "0";

        var txt = new StringBuilder();
        // Sorted by key so the same inputs give the same text.
        foreach (var kv in merged.OrderBy(k => k.Key))
            txt.Append(kv.Key).Append(" = ").Append(kv.Value).Append('\n');
        return txt.ToString();
    }

    /// <summary>Posun o polovicu stola v X a Y (z rohu stola do jeho stredu).</summary>
    public static Matrix4x4 BedOffset(Printer p) => Matrix4x4.CreateTranslation(
        (float)(p.BedX / 2.0), (float)(p.BedY / 2.0), 0f);

    /// <summary>
    /// When Ok is false, Error and Log are set and the statistics are null.
    /// </summary>
    public sealed record SliceResult(bool Ok, string GcodePath, string Log,
                                     TimeSpan? Time, double? FilamentMm, double? FilamentG, string? Error);

    /// <summary>Spustenie prusa-slicer-console v --load rezime; progress dostava riadky
    /// vystupu PrusaSliceru.</summary>
    public static async Task<SliceResult> SliceAsync(string threeMfPath, string configIniPath,
                                                     string outGcode, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Throws instead of returning a failed result when no executable is found.
        var exe = FindConsole()
            ?? throw new FileNotFoundException("PrusaSlicer (prusa-slicer-console.exe) sa nenasiel - nainstaluj ho: winget install Prusa3D.PrusaSlicer");
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // Export flag, config to load and output path come before the input 3MF, which is the last
        // argument.
        psi.ArgumentList.Add("--export-gcode");
        psi.ArgumentList.Add("--load"); psi.ArgumentList.Add(configIniPath);
        psi.ArgumentList.Add("--output"); psi.ArgumentList.Add(outGcode);
        psi.ArgumentList.Add(threeMfPath);

        var log = new StringBuilder();
        using var p = Process.Start(psi)!;
        // Handlers run on pool threads, so appends to the shared log are locked; progress is
        // reported outside the lock.
        p.OutputDataReceived += (_, e) => { if (e.Data != null) { lock (log) log.AppendLine(e.Data); progress?.Report(e.Data); } };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) { lock (log) log.AppendLine(e.Data); progress?.Report(e.Data); } };
        p.BeginOutputReadLine(); p.BeginErrorReadLine();
        await p.WaitForExitAsync(ct);

        // A zero exit code without an output file still counts as failure.
        if (p.ExitCode != 0 || !File.Exists(outGcode))
            return new SliceResult(false, outGcode, log.ToString(), null, null, null,
                "PrusaSlicer skoncil s kodom " + p.ExitCode);
        var (dur, mm, grams) = ReadGcodeStats(outGcode);
        return new SliceResult(true, outGcode, log.ToString(), dur, mm, grams, null);
    }

    /// <summary>Odcitanie statistik z chvosta .gcode (PrusaSlicer ich tam pise na koniec).</summary>
    public static (TimeSpan? Time, double? FilamentMm, double? FilamentG) ReadGcodeStats(string path)
    {
        // Each statistic keeps its first match while scanning backwards, which is the one closest
        // to the file's end.
        TimeSpan? t = null; double? mm = null, g = null;
        var ci = CultureInfo.InvariantCulture;
        // Reverse buffers every line of the file before the last 400 are taken.
        foreach (var line in File.ReadLines(path).Reverse().Take(400))
        {
            // Example: "= 1d 2h 3m 4s" gives TimeSpan(1,2,3,4); "= 5m 6s" leaves days and hours
            // unmatched, which Int turns into 0.
            var m = Regex.Match(line, @"estimated printing time \(normal mode\) = (?:(\d+)d )?(?:(\d+)h )?(?:(\d+)m )?(?:(\d+)s)?");
            if (m.Success && t == null)
                t = new TimeSpan(Int(m.Groups[1]), Int(m.Groups[2]), Int(m.Groups[3]), Int(m.Groups[4]));
            var mm2 = Regex.Match(line, @"filament used \[mm\] = ([\d.,\s]+)");
            if (mm2.Success && mm == null)
                mm = mm2.Groups[1].Value.Split(',').Sum(x => double.TryParse(x.Trim(), NumberStyles.Float, ci, out var v) ? v : 0);
            var g2 = Regex.Match(line, @"filament used \[g\] = ([\d.,\s]+)");
            if (g2.Success && g == null)
                g = g2.Groups[1].Value.Split(',').Sum(x => double.TryParse(x.Trim(), NumberStyles.Float, ci, out var v) ? v : 0);
        }
        return (t, mm, g);
    }

    /// <summary>
    /// Unmatched or unparsable groups give 0.
    /// </summary>
    static int Int(Group g) => g.Success && int.TryParse(g.Value, out var v) ? v : 0;

    /// <summary>Nacita PrusaResearch.ini (alebo akykolvek PrusaSlicer bundle):
    /// sekcie [kind:meno], kluce, inheritance cez `inherits`.</summary>
    public sealed class Bundle
    {
        /// <summary>
        /// Keyed by the header text "kind:name", compared case-insensitively.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> Sections { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Names containing '*' are left out; the "kind:" prefix is stripped from the rest.
        /// </summary>
        public IEnumerable<string> Names(string kind) =>
            Sections.Keys.Where(k => k.StartsWith(kind + ":", StringComparison.OrdinalIgnoreCase)
                                     && !k.Contains('*'))
                         .Select(k => k[(kind.Length + 1)..]);

        public static Bundle Load(string path)
        {
            var b = new Bundle();
            Dictionary<string, string>? cur = null;
            foreach (var raw in File.ReadLines(path))
            {
                var line = raw.Trim();
                // Lines before the first header are dropped too, because cur is still null.
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[^1] == ']')
                {
                    cur = new(StringComparer.OrdinalIgnoreCase);
                    // A repeated header replaces the earlier section entirely.
                    b.Sections[line[1..^1]] = cur;
                }
                else
                {
                    int i = line.IndexOf('=');
                    // Splits at the first '=', so values may contain '='; later duplicate keys
                    // overwrite, and lines without a key are dropped.
                    if (i > 0 && cur != null) cur[line[..i].Trim()] = line[(i + 1)..].Trim();
                }
            }
            return b;
        }

        /// <summary>Rekurzivny merge s inheritance; explicitna hodnota potomka prebije
        /// zdedenu.</summary>
        public Dictionary<string, string> Resolve(string kind, string name, int depth = 0)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The depth limit stops inheritance cycles; an unknown section yields an empty result.
            if (depth > 16 || !Sections.TryGetValue(kind + ":" + name, out var sec)) return result;
            // Parents merge in listed order, so with "A; B" both setting x, B wins; the section's
            // own keys then override both.
            if (sec.TryGetValue("inherits", out var inh))
                foreach (var parent in inh.Split(';').Select(x => x.Trim()).Where(x => x.Length > 0))
                    foreach (var kv in Resolve(kind, parent, depth + 1)) result[kv.Key] = kv.Value;
            foreach (var kv in sec)
                if (!kv.Key.Equals("inherits", StringComparison.OrdinalIgnoreCase)) result[kv.Key] = kv.Value;
            return result;
        }
    }
}
