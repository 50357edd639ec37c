// Tlaciaren Prusa (MK4S / XL, firmware >= 6.x) pocuje v LAN na PrusaLink REST API (port 80).
// Moja apka posla G-code subor na USB ulozisko tlaciarne a tlaciaren ho sama spusti.
// Autentifikacia: HTTP hlavicka X-Api-Key (prevezme sa v tlaciarni zo vstavanej obrazovky).
using System.Text.Json;

namespace ThreeDCore.Core;

public static class PrusaLink
{
    /// <summary>
    /// Each call builds its own client, and every caller disposes it with using. UploadAsync passes
    /// no timeout, so it gets five minutes; the status, command and thumbnail calls pass 8 to 15
    /// seconds. The key header rides on every request the client sends.
    /// </summary>
    static HttpClient Client(string host, string apiKey, TimeSpan? timeout = null)
    {
        var c = new HttpClient { BaseAddress = new Uri(Normalize(host)), Timeout = timeout ?? TimeSpan.FromMinutes(5) };
        c.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
        return c;
    }

    /// <summary>"192.168.1.30" alebo "http://prusa-mini.local" -> zakoncene lomkou.</summary>
    public static string Normalize(string host)
    {
        host = host.Trim();
        if (!host.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            host = "http://" + host;
        return host.TrimEnd('/') + "/";
    }

    /// <summary>
    /// Returns null when the property is missing or is not a JSON number, so strings or nulls from
    /// the printer turn into empty values instead of exceptions.
    /// </summary>
    static double? D(JsonElement o, string n)
        => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    /// <summary>
    /// Same rule as D, but rounds to the nearest int with Math.Round's default midpoint-to-even
    /// rule, so 12.6 gives 13 and 12.5 gives 12.
    /// </summary>
    static int? I(JsonElement o, string n)
        => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? (int)Math.Round(v.GetDouble()) : null;

    /// <summary>
    /// A malformed statusJson throws JsonException to the caller. GetStatusAsync catches it and
    /// returns it as an error message. A bad or missing jobJson only leaves the file name and
    /// thumbnail null.
    /// </summary>
    public static Status ParseStatus(string statusJson, string? jobJson = null)
    {
        using var st = JsonDocument.Parse(statusJson);
        var root = st.RootElement;
        // When "printer" is absent, default(JsonElement) has ValueKind Undefined, so hasPrinter is
        // false. All later reads are gated on it, because TryGetProperty on a non-object element
        // would throw.
        var printer = root.TryGetProperty("printer", out var p) ? p : default;
        var hasPrinter = printer.ValueKind == JsonValueKind.Object;
        var job = root.TryGetProperty("job", out var j0) && j0.ValueKind == JsonValueKind.Object ? j0 : default;
        var hasJob = job.ValueKind == JsonValueKind.Object;

        // "?" stands for an unknown state, both when the printer object or its "state" field is
        // missing and when the value is JSON null.
        var state = hasPrinter && printer.TryGetProperty("state", out var s) ? s.GetString() ?? "?" : "?";

        // nazov suboru a thumbnail z /job (ak sa podarilo nacitat)
        string? fileName = null, thumb = null;
        if (jobJson != null)
        {
            try
            {
                using var jd = JsonDocument.Parse(jobJson);
                if (jd.RootElement.TryGetProperty("file", out var f) && f.ValueKind == JsonValueKind.Object)
                {
                    // "display_name" wins over "name" when both are present.
                    fileName = f.TryGetProperty("display_name", out var dn) ? dn.GetString()
                             : (f.TryGetProperty("name", out var nn) ? nn.GetString() : null);
                    if (f.TryGetProperty("refs", out var refs) && refs.TryGetProperty("thumbnail", out var t))
                        thumb = t.GetString();
                }
            }
            catch { }
        }
        // The argument order must match the Status record's positional parameters. Each printer or
        // job field is null when its parent object or the field itself is missing.
        return new Status(state,
            hasPrinter ? D(printer, "temp_nozzle") : null,
            hasPrinter ? D(printer, "target_nozzle") : null,
            hasPrinter ? D(printer, "temp_bed") : null,
            hasPrinter ? D(printer, "target_bed") : null,
            hasPrinter ? D(printer, "axis_z") : null,
            hasPrinter ? I(printer, "speed") : null,
            hasJob ? I(job, "id") : null,
            hasJob ? D(job, "progress") : null,
            hasJob ? I(job, "time_remaining") : null,
            hasJob ? I(job, "time_printing") : null,
            fileName, thumb);
    }

    /// <summary>Status aj s infom o aktualnej tlacovej ulohe a nahladom. Pri chybe: (null, dovod).</summary>
    public static async Task<(Status? Status, string? Error)> GetStatusAsync(string host, string apiKey, CancellationToken ct = default)
    {
        try
        {
            // Both requests share this client and its 8-second timeout.
            using var c = Client(host, apiKey, TimeSpan.FromSeconds(8));
            using var r = await c.GetAsync("api/v1/status", ct);
            var body = await r.Content.ReadAsStringAsync(ct);
            // The body is read before the status check but used only on success.
            if (!r.IsSuccessStatusCode)
                return (null, $"HTTP {(int)r.StatusCode} - {Hint(r.StatusCode)}");

            // detail tlacovej ulohy je v samostatnom endpointe /api/v1/job
            string? jobJson = null;
            try
            {
                // Job details are only taken from an exact 200 reply. Any other status or an
                // exception leaves jobJson null, and the status result still succeeds.
                using var jr = await c.GetAsync("api/v1/job", ct);
                if (jr.StatusCode == System.Net.HttpStatusCode.OK)
                    jobJson = await jr.Content.ReadAsStringAsync(ct);
            }
            catch { /* nezavazne */ }
            return (ParseStatus(body, jobJson), null);
        }
        catch (Exception ex) { return (null, ex.Message); }
    }

    /// <summary>Prikaz nad aktualnou tlacovou ulohou: pause / resume / stop.</summary>
    public static async Task<(bool Ok, string Msg)> JobCommandAsync(string host, string apiKey, int jobId, string command, CancellationToken ct = default)
    {
        try
        {
            using var c = Client(host, apiKey, TimeSpan.FromSeconds(15));
            // "stop" maps to DELETE on the job. Any other command string is inserted unescaped
            // into the URL as a PUT with no body, for example "pause" gives PUT
            // api/v1/job/7/pause.
            using var r = command == "stop"
                ? await c.DeleteAsync($"api/v1/job/{jobId}", ct)
                : await c.PutAsync($"api/v1/job/{jobId}/{command}", null, ct);
            return r.IsSuccessStatusCode ? (true, "ok") : (false, $"HTTP {(int)r.StatusCode} - {Hint(r.StatusCode)}");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>Stiahne nahlad (thumbnail) tlacovej ulohy; null ked sa nepodari.</summary>
    public static async Task<byte[]?> ThumbnailAsync(string host, string apiKey, string path, CancellationToken ct = default)
    {
        try
        {
            using var c = Client(host, apiKey, TimeSpan.FromSeconds(10));
            // Trimming the leading slash keeps the path relative to BaseAddress. A non-success
            // HTTP status makes GetByteArrayAsync throw, and that also ends in null.
            return await c.GetByteArrayAsync(path.TrimStart('/'), ct);
        }
        catch { return null; }
    }

    /// <summary>Live stav: stav, teploty, priebeh tlace. Pri chybe: (false, dovod, null).</summary>
    public static async Task<(bool Ok, string Line, string? Raw)> StatusAsync(string host, string apiKey, CancellationToken ct = default)
    {
        try
        {
            using var c = Client(host, apiKey, TimeSpan.FromSeconds(10));
            using var r = await c.GetAsync("api/v1/status", ct);
            var body = await r.Content.ReadAsStringAsync(ct);
            if (!r.IsSuccessStatusCode)
                return (false, $"HTTP {(int)r.StatusCode} - {Hint(r.StatusCode)}", body);

            // If parsing fails partway, the line keeps whatever was built so far, at least
            // "pripojene", and the result still counts as Ok.
            var line = "pripojene";
            try
            {
                using var d = JsonDocument.Parse(body);
                var root = d.RootElement;
                if (root.TryGetProperty("printer", out var pr))
                {
                    var state = pr.TryGetProperty("state", out var s) ? s.GetString() : null;
                    var noz = pr.TryGetProperty("temp_nozzle", out var n) ? n.GetDouble() : (double?)null;
                    var bed = pr.TryGetProperty("temp_bed", out var b) ? b.GetDouble() : (double?)null;
                    // Produces text such as "PRINTING, tryska 215 C, podlozka 60 C". Temperatures
                    // are rounded to whole degrees.
                    line = $"{state ?? "?"}" + (noz != null ? $", tryska {noz:0} C" : "") + (bed != null ? $", podlozka {bed:0} C" : "");
                }
                if (root.TryGetProperty("job", out var jb) && jb.ValueKind == JsonValueKind.Object &&
                    jb.TryGetProperty("progress", out var pg))
                    line += $", tlac {pg.GetDouble():0} %";
            }
            catch { }
            return (true, line, body);
        }
        catch (Exception ex) { return (false, ex.Message, null); }
    }

    /// <summary>
    /// Posle G-code na tlaciaren. printAfter = tlaciaren ho ihned spusti.
    /// </summary>
    public static async Task<(bool Ok, string Msg)> UploadAsync(string host, string apiKey, string gcodePath, bool printAfter,
        string storage = "usb", IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // A missing file is reported before any network traffic.
        if (!File.Exists(gcodePath)) return (false, "Subor neexistuje: " + gcodePath);
        var name = Path.GetFileName(gcodePath);

        try
        {
            using var c = Client(host, apiKey);
            // Integer division first gives whole KB. For example, 5,767,168 bytes becomes 5632 KB,
            // and 5632 / 1024.0 shows "5.5 MB".
            progress?.Report($"Nahravam {name} ({new FileInfo(gcodePath).Length / 1024 / 1024.0:0.#} MB)...");

            // The file is streamed into the request body rather than loaded into memory. The
            // stream stays open until the send completes.
            await using var fs = File.OpenRead(gcodePath);
            using var content = new StreamContent(fs);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            // Only the file name is escaped; the storage segment is used as given.
            using var req = new HttpRequestMessage(HttpMethod.Put, "api/v1/files/" + storage + "/" + Uri.EscapeDataString(name)) { Content = content };
            // "?1" is the structured-header boolean true, sent to allow replacing an existing file
            // of the same name.
            req.Headers.Add("Overwrite", "?1");
            if (printAfter) req.Headers.Add("Print-After-Upload", "?1");

            using var r = await c.SendAsync(req, ct);
            var body = await r.Content.ReadAsStringAsync(ct);
            if (!r.IsSuccessStatusCode)
                return (false, $"HTTP {(int)r.StatusCode} - {Hint(r.StatusCode)}" + (body.Length > 0 ? " | " + Short(body) : ""));
            return (true, printAfter ? "Nahrate a spustene: " + name : "Nahrate do tlaciarne (" + storage + "): " + name);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }


    /// <summary>
    /// Bodies of 200 characters or fewer come back with newlines turned into spaces. Longer ones
    /// are cut to 200 characters plus "...".
    /// </summary>
    static string Short(string s) => s.Length <= 200 ? s.Replace("\n", " ") : s[..200] + "...";

    /// <summary>
    /// Codes not listed fall back to the HttpStatusCode enum name, for example
    /// "InternalServerError" for 500, or to the bare number when the enum has no name for it.
    /// </summary>
    static string Hint(System.Net.HttpStatusCode code) => (int)code switch
    {
        401 or 403 => "zly API kluc (tlaciaren: Nastavenia -> Siet -> PrusaLink)",
        404 => "tlaciaren toto API nepozna (stara firmveria) alebo zle uloziste",
        409 => "tlaciaren je zaneprazdnena (tlaci)",
        507 => "na ulozisku nie je miesto",
        _ => code.ToString(),
    };

    /// <summary>
    /// Numeric fields are null when the printer did not report them. State holds the raw printer
    /// state string, or "?" when it was unknown.
    /// </summary>
    public sealed record Status(string State, double? Nozzle, double? NozzleTarget, double? Bed, double? BedTarget, double? Z, int? Speed,
        int? JobId, double? Progress, int? TimeRemaining, int? TimePrinting,
        string? FileName, string? ThumbnailPath)
    {
        /// <summary>Tlaciaren je prave zaneprazdnena tlacou (nema zmysel posielat dalsiu ulohu).</summary>
        public bool Printing => State is "PRINTING" or "PAUSED" or "ATTENTION" or "BUSY";

        /// <summary>
        /// Unknown states, including "?", are shown unchanged.
        /// </summary>
        public string StateText => State switch
        {
            "IDLE" => "Necinna",
            "READY" => "Pripravena",
            "PRINTING" => "Tlaci",
            "PAUSED" => "Pozastavena",
            "FINISHED" => "Dotlacene",
            "STOPPED" => "Zastavena",
            "ERROR" => "Chyba",
            "ATTENTION" => "Vyzaduje pozornost",
            "BUSY" => "Zaneprazdnena",
            _ => State,
        };
    }
}
