/*
 * Keeps a history of G-code exports, one folder per record under the scene store root's prints
 * directory, holding print.json, a copy of the G-code and an optional thumb.png. Add snapshots
 * scene settings, copies the files, writes the JSON and then prunes past Limit. List loads every
 * folder through Load and sorts newest first; FindByOriginal, Prune and callers of Summary and
 * ToCsv work from that list. SetStatus reloads a record, changes it and rewrites print.json
 * through Save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ThreeDCore.Core;

public sealed class PrintRecord
{
    public string Id { get; set; } = "";
    public string SceneId { get; set; } = "";
    public string SceneName { get; set; } = "";
    public long CreatedAt { get; set; }
    public long? StatusAt { get; set; }
    /// <summary>
    /// The default matches the first entry of PrintHistory.Statuses, so a new record counts as
    /// sliced.
    /// </summary>
    public string Status { get; set; } = "sliced";
    public string OriginalPath { get; set; }
    public string GcodeFile { get; set; } = "model.gcode";
    public double? TimeSeconds { get; set; }
    /// <summary>
    /// Only TimeSeconds is serialized; this view is rebuilt on read, e.g. 5400 becomes 1 h 30 min,
    /// and stays null when no time was given.
    /// </summary>
    [JsonIgnore] public TimeSpan? Time => TimeSeconds is { } s ? TimeSpan.FromSeconds(s) : null;
    public List<double> Grams { get; set; } = new();
    /// <summary>
    /// Adds up the per-filament weights; an empty list gives 0.
    /// </summary>
    [JsonIgnore] public double TotalGrams => Grams.Sum();
    public double? Price { get; set; }
    public string PrinterProfile { get; set; }
    public string PrintProfile { get; set; }
    public double LayerHeight { get; set; }
    public int InfillPercent { get; set; }
    public bool Supports { get; set; }
    public List<string> FilamentColors { get; set; } = new();
    public long GcodeBytes { get; set; }
    public string Note { get; set; }
    /// <summary>Polia budúcich verzií — aby staré čítačky nemazali neznáme hodnoty.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement> Extra { get; set; }
}

/// <summary>
/// Kniha tlačí — každý export G-kódu ako prehliadateľný záznam. Uloží sa KÓPIA G-kódu,
/// nielen cesta: import ho neskôr môže upraviť, originál musí zostať.
/// Úložisko: &lt;SceneStore.Root&gt;/prints/&lt;id&gt;/ (print.json + model.gcode [+ thumb.png]).
/// </summary>
public static class PrintHistory
{
    /// <summary>
    /// Built from SceneStore.Root on each access, so every path below follows a change of that
    /// root.
    /// </summary>
    public static string Dir => Path.Combine(SceneStore.Root, "prints");

    public static string RecordDir(string id) => Path.Combine(Dir, id);
    public static string GcodePath(PrintRecord r) => Path.Combine(RecordDir(r.Id), r.GcodeFile);
    public static string ThumbPath(PrintRecord r) => Path.Combine(RecordDir(r.Id), "thumb.png");

    /// <summary>Rozsah stavov:
    /// Narezane → Odoslane → Tlaci sa → Vytlacene/Nepodarene.</summary>
    public static readonly string[] Statuses = { "sliced", "sent", "printing", "done", "failed" };

    /// <summary>Cap záznamov — starší sa pri ďalšom zázname zmažú.</summary>
    public static int Limit { get; set; } = 200;

    /// <summary>
    /// Any unknown or null status falls through to the sliced label.
    /// </summary>
    public static string StatusLabel(string s) => s switch
    {
        "sent" => "Odoslane",
        "printing" => "Tlaci sa",
        "done" => "Vytlacene",
        "failed" => "Nepodarene",
        _ => "Narezane",
    };

    /// <summary>Nový záznam = KÓPIA pracovného G-kódu + snapshot metadát.</summary>
    public static PrintRecord Add(Scene scene, string gcodePath, TimeSpan? time, IReadOnlyList<double> grams,
        double? price, string printProfile, string thumbPng = null)
    {
        // Settings are copied now so later scene edits do not change the record; a null
        // printProfile falls back to the scene's profile, and Supports is true if enabled or if
        // support enforcers exist.
        var rec = new PrintRecord
        {
            Id = Editing.NewId(),
            SceneId = scene.Id, SceneName = scene.Name,
            CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            OriginalPath = gcodePath,
            TimeSeconds = time?.TotalSeconds,
            Grams = grams.ToList(), Price = price,
            PrinterProfile = scene.Printer.Profile,
            PrintProfile = printProfile ?? scene.Print.Profile,
            LayerHeight = scene.Print.LayerHeight,
            InfillPercent = scene.Print.InfillPercent,
            Supports = scene.Print.Supports || Supports.HasEnforcers(scene),
            FilamentColors = scene.Printer.Filaments.Select(f => f.Color).ToList(),
        };
        Directory.CreateDirectory(RecordDir(rec.Id));
        // If the source file is missing this throws after the folder is created; that folder has
        // no print.json, so Load returns null for it and List skips it.
        File.Copy(gcodePath, GcodePath(rec), overwrite: true);
        // The size is taken from the copy, not the working file.
        rec.GcodeBytes = new FileInfo(GcodePath(rec)).Length;
        // A missing or failing thumbnail does not stop the record from being saved.
        if (thumbPng != null && File.Exists(thumbPng))
            try { File.Copy(thumbPng, ThumbPath(rec), overwrite: true); } catch { /* náhľad je voliteľný */ }
        // Saving before pruning lets List see the new record, which sorts first and so is never
        // pruned.
        Save(rec);
        Prune();
        return rec;
    }

    public static void Save(PrintRecord r)
    {
        Directory.CreateDirectory(RecordDir(r.Id));
        // The whole print.json is rewritten; unknown fields held in Extra are written back.
        File.WriteAllText(Path.Combine(RecordDir(r.Id), "print.json"),
            JsonSerializer.Serialize(r, SceneStore.JsonOptions));
    }

    public static PrintRecord Load(string id)
    {
        var p = Path.Combine(RecordDir(id), "print.json");
        if (!File.Exists(p)) return null;
        // Unreadable or corrupt JSON is treated like a missing record.
        try { return JsonSerializer.Deserialize<PrintRecord>(File.ReadAllText(p), SceneStore.JsonOptions); }
        catch { return null; }
    }

    /// <summary>Najnovšie prvé.</summary>
    public static List<PrintRecord> List()
    {
        if (!Directory.Exists(Dir)) return new List<PrintRecord>();
        // The folder name is used as the id, so Load looks for print.json inside that same folder.
        return Directory.GetDirectories(Dir)
            .Select(d => Load(Path.GetFileName(d)))
            .Where(r => r != null)
            .OrderByDescending(r => r.CreatedAt)
            .ToList();
    }

    /// <summary>Záznam podľa cesty pracovného G-kódu (import auto-uzatvára späť do histórie).</summary>
    public static PrintRecord FindByOriginal(string gcodePath) =>
        List().FirstOrDefault(r => string.Equals(r.OriginalPath, gcodePath, StringComparison.OrdinalIgnoreCase));

    public static void SetStatus(string id, string status, string note = null)
    {
        var r = Load(id);
        if (r == null) return;
        // A status outside Statuses is stored as sliced instead of failing.
        r.Status = Statuses.Contains(status) ? status : "sliced";
        r.StatusAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A null note keeps the old note, while an empty string clears it.
        if (note != null) r.Note = note.Length == 0 ? null : note;
        Save(r);
    }

    public static bool Delete(string id)
    {
        var dir = RecordDir(id);
        if (!Directory.Exists(dir)) return false;
        // Removes the record folder recursively, with its G-code and thumbnail.
        Directory.Delete(dir, true);
        return true;
    }

    /// <summary>Zmaže záznamy nad limit (najstaršie).</summary>
    public static int Prune()
    {
        var all = List();
        int removed = 0;
        // At least one record is always kept even if Limit is zero or negative; with Limit 200 and
        // 203 records the three oldest go.
        foreach (var old in all.Skip(Math.Max(1, Limit)))
            if (Delete(old.Id)) removed++;
        return removed;
    }

    /// <summary>Agregát pre manažment: (počet, hotové, zlyhané, spolu gramy, spolu hodiny, spolu €).</summary>
    public static (int Count, int Done, int Failed, double Grams, double Hours, double Eur) Summary(IEnumerable<PrintRecord> records)
    {
        // The input is read only once, even though it is counted and summed five times.
        var all = records.ToList();
        return (all.Count,
            all.Count(r => r.Status == "done"),
            all.Count(r => r.Status == "failed"),
            all.Sum(r => r.TotalGrams),
            all.Sum(r => r.TimeSeconds ?? 0) / 3600d,
            all.Sum(r => r.Price ?? 0));
    }

    /// <summary>Export do CSV — pre účtovanie/evidenciu. Čísla sa píšu s bodkou (invariantná kultúra).</summary>
    public static string ToCsv(IEnumerable<PrintRecord> records)
    {
        var inv = CultureInfo.InvariantCulture;
        // Semicolon-separated, with a fixed header and rows ending in a bare newline.
        var sb = new StringBuilder("datum;scena;stav;cas_min;gramy;cena_eur;vrstva;vypln;profil;poznamka\n");
        foreach (var r in records)
            sb.Append(DateTimeOffset.FromUnixTimeMilliseconds(r.CreatedAt).ToLocalTime().ToString("yyyy-MM-dd HH:mm", inv)).Append(';')
              .Append(CsvQuote(r.SceneName)).Append(';').Append(StatusLabel(r.Status)).Append(';')
              .Append(((r.TimeSeconds ?? 0) / 60).ToString("0", inv)).Append(';')
              .Append(r.TotalGrams.ToString("0.##", inv)).Append(';')
              .Append((r.Price ?? 0).ToString("0.00", inv)).Append(';')
              .Append(r.LayerHeight.ToString("0.##", inv)).Append(';').Append(r.InfillPercent).Append(';')
              .Append(CsvQuote(r.PrintProfile)).Append(';').Append(CsvQuote(r.Note)).Append('\n');
        return sb.ToString();
    }
    /// <summary>
    /// Always quotes the value and doubles any inner quote, so a"b becomes "a""b"; null gives two
    /// quotes around nothing.
    /// </summary>
    internal static string CsvQuote(string v) => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";
}
