// Stand-in for a Prusa printer's PrusaLink HTTP API (api/v1): a device that can't be had here.
// It keeps uploaded G-code files, runs one print job whose progress advances with time, answers
// status / job / thumbnail requests and pause, resume and stop, and checks the X-Api-Key header.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace PrusaLinkStub;

public sealed class PrusaLinkPrinter : IDisposable
{
    readonly HttpListener _http = new();
    readonly string _key, _dir;
    readonly TimeSpan _printTime;
    readonly object _lock = new();
    string _state = "IDLE";
    int _jobId;
    string? _jobStorage, _jobFile;
    DateTime _started;
    TimeSpan _before;   // printing time before the last pause
    double _maxZ;

    public PrusaLinkPrinter(int port, string apiKey, string storageDir, TimeSpan printTime)
    {
        _key = apiKey; _dir = storageDir; _printTime = printTime;
        Directory.CreateDirectory(_dir);
        _http.Prefixes.Add($"http://127.0.0.1:{port}/");
        _http.Start();
        _ = Task.Run(Loop);
    }

    async Task Loop()
    {
        while (_http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); } catch { return; }
            try { Handle(ctx); }
            catch (Exception ex) { Reply(ctx, 500, ex.Message); }
        }
    }

    void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        if (req.Headers["X-Api-Key"] != _key) { Reply(ctx, 401, "Unauthorized"); return; }
        var parts = req.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        lock (_lock)
        {
            Advance();
            switch (req.HttpMethod, parts)
            {
                case ("GET", ["api", "v1", "status"]): Json(ctx, Status()); return;
                case ("GET", ["api", "v1", "job"]):
                    if (_jobFile == null) { Reply(ctx, 204, ""); return; }
                    Json(ctx, new Dictionary<string, object?>
                    {
                        ["id"] = _jobId, ["state"] = _state, ["progress"] = Progress(),
                        ["file"] = new Dictionary<string, object?>
                        {
                            ["name"] = _jobFile, ["display_name"] = _jobFile, ["path"] = "/" + _jobStorage,
                            ["refs"] = new Dictionary<string, object?> { ["thumbnail"] = $"/thumb/l/{_jobStorage}/{Uri.EscapeDataString(_jobFile)}" },
                        },
                    });
                    return;
                case ("GET", ["thumb", _, var storage, var name]):
                    var png = Thumbnail(Path.Combine(_dir, storage, name));
                    if (png == null) { Reply(ctx, 404, "No thumbnail"); return; }
                    ctx.Response.ContentType = "image/png";
                    ctx.Response.OutputStream.Write(png);
                    ctx.Response.Close();
                    return;
                case ("PUT", ["api", "v1", "files", var storage, var name]): Upload(ctx, storage, name); return;
                case ("PUT", ["api", "v1", "job", var id, var cmd]) when cmd is "pause" or "resume": Command(ctx, id, cmd); return;
                case ("DELETE", ["api", "v1", "job", var id]): Command(ctx, id, "stop"); return;
            }
        }
        Reply(ctx, 404, "Not Found");
    }

    void Upload(HttpListenerContext ctx, string storage, string name)
    {
        if (storage is not ("usb" or "local")) { Reply(ctx, 404, "Storage not found"); return; }
        var path = Path.Combine(_dir, storage, name);
        bool print = ctx.Request.Headers["Print-After-Upload"] == "?1";
        if (File.Exists(path) && ctx.Request.Headers["Overwrite"] != "?1") { Reply(ctx, 409, "File already exists"); return; }
        if (print && _jobFile != null) { Reply(ctx, 409, "Printer is busy"); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var fs = File.Create(path)) ctx.Request.InputStream.CopyTo(fs);
        if (print)
        {
            _jobId++; _jobStorage = storage; _jobFile = name;
            _state = "PRINTING"; _started = DateTime.UtcNow; _before = TimeSpan.Zero;
            _maxZ = MaxZ(path);
        }
        Reply(ctx, 201, "");
    }

    void Command(HttpListenerContext ctx, string id, string cmd)
    {
        if (_jobFile == null || id != _jobId.ToString(CultureInfo.InvariantCulture)) { Reply(ctx, 404, "Job not found"); return; }
        switch (cmd)
        {
            case "pause" when _state == "PRINTING": _before = Elapsed(); _state = "PAUSED"; break;
            case "resume" when _state == "PAUSED": _started = DateTime.UtcNow; _state = "PRINTING"; break;
            case "stop": _state = "STOPPED"; _jobFile = null; break;
            default: Reply(ctx, 409, "Not possible in state " + _state); return;
        }
        Reply(ctx, 204, "");
    }

    TimeSpan Elapsed() => _state == "PRINTING" ? _before + (DateTime.UtcNow - _started) : _before;
    /// <summary>
    /// Progress comes from the wall clock, not from G-code being run: with a 120 s print time, 30 s
    /// of printing reports 25. The job finishes by itself once this reaches 100.
    /// </summary>
    double Progress() => Math.Min(100, 100 * Elapsed().TotalSeconds / _printTime.TotalSeconds);

    /// <summary>A job whose time has run out is finished.</summary>
    void Advance()
    {
        if (_jobFile != null && Progress() >= 100) { _state = "FINISHED"; _jobFile = null; }
    }

    Dictionary<string, object?> Status()
    {
        bool hot = _state is "PRINTING" or "PAUSED";
        // Temperatures are fixed numbers chosen by state: 215/60 while printing or paused, near
        // room temperature otherwise. A real printer instead reports measured values that change
        // while it heats.
        var st = new Dictionary<string, object?>
        {
            ["printer"] = new Dictionary<string, object?>
            {
                ["state"] = _state,
                ["temp_nozzle"] = hot ? 215.0 : 25.0, ["target_nozzle"] = hot ? 215.0 : 0.0,
                ["temp_bed"] = hot ? 60.0 : 24.0, ["target_bed"] = hot ? 60.0 : 0.0,
                ["axis_z"] = _jobFile != null ? Math.Round(_maxZ * Progress() / 100, 2) : 0.0,
                ["speed"] = 100,
            },
        };
        if (_jobFile != null)
            st["job"] = new Dictionary<string, object?>
            {
                ["id"] = _jobId, ["progress"] = Math.Round(Progress(), 1),
                ["time_printing"] = (int)Elapsed().TotalSeconds,
                ["time_remaining"] = (int)Math.Max(0, (_printTime - Elapsed()).TotalSeconds),
            };
        return st;
    }

    /// <summary>The highest Z of the G0/G1 moves in the G-code.</summary>
    static double MaxZ(string path)
    {
        double z = 0;
        foreach (var line in File.ReadLines(path))
        {
            if (!line.StartsWith("G1 ") && !line.StartsWith("G0 ")) continue;
            foreach (var w in line.Split(' '))
                if (w.StartsWith('Z') && double.TryParse(w.AsSpan(1), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) z = Math.Max(z, v);
        }
        return z;
    }

    /// <summary>The largest PNG thumbnail embedded in the G-code ("; thumbnail begin WxH len" + base64 lines), as the slicer writes it.</summary>
    static byte[]? Thumbnail(string gcode)
    {
        if (!File.Exists(gcode)) return null;
        byte[]? best = null;
        StringBuilder? b64 = null;
        foreach (var line in File.ReadLines(gcode))
        {
            if (line.StartsWith("; thumbnail begin")) { b64 = new(); continue; }
            if (b64 == null) continue;
            if (line.StartsWith("; thumbnail end"))
            {
                var png = Convert.FromBase64String(b64.ToString());
                if (best == null || png.Length > best.Length) best = png;
                b64 = null;
            }
            else b64.Append(line.TrimStart(';', ' '));
        }
        return best;
    }

    static void Json(HttpListenerContext ctx, object o)
    {
        ctx.Response.ContentType = "application/json";
        Reply(ctx, 200, JsonSerializer.Serialize(o));
    }

    static void Reply(HttpListenerContext ctx, int code, string body)
    {
        ctx.Response.StatusCode = code;
        if (body.Length > 0) ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
        ctx.Response.Close();
    }

    public void Dispose() { _http.Stop(); _http.Close(); }
}
