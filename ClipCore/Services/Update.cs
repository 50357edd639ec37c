using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;

namespace ClipCore.Services;

/// <summary>Verzia na serveri aktualizacii (subor VersionUrl), napr.
/// {"version": "1.5.0", "build": 10500, "url": "3DCore-setup-1.5.0.exe"}.</summary>
public sealed class RemoteVersion
{
    public string Version { get; set; } = "";
    public int Build { get; set; }
    /// <summary>Adresa instalatora, absolutna alebo relativna k VersionUrl.</summary>
    public string Url { get; set; } = "";
}

/// <summary>Kontrola a instalacia aktualizacii aplikacie.</summary>
public static class Update
{
    public static string VersionUrl { get; set; } = "";

    static readonly HttpClient Http = new();
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Verzia na serveri a ci je jej build novsi ako Device.Build; bez siete alebo pri zlej odpovedi (null, false).</summary>
    public static async Task<(RemoteVersion? remote, bool hasUpdate)> CheckAsync()
    {
        try
        {
            var remote = await Http.GetFromJsonAsync<RemoteVersion>(VersionUrl, Json);
            if (remote is null) return (null, false);
            return (remote, remote.Build > Device.Build);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException or InvalidOperationException or NotSupportedException)
        {
            return (null, false);
        }
    }

    /// <summary>Stiahne instalator do docasneho priecinka (progress 0..1) a spusti ho.</summary>
    public static async Task DownloadAndInstallAsync(RemoteVersion v, IProgress<double> progress)
    {
        var url = new Uri(new Uri(VersionUrl), v.Url);
        string file = Path.Combine(Path.GetTempPath(), Path.GetFileName(url.LocalPath));
        using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            long? total = resp.Content.Headers.ContentLength;
            await using var src = await resp.Content.ReadAsStreamAsync();
            await using var dst = File.Create(file);
            var buf = new byte[1 << 16];
            long done = 0;
            for (int n; (n = await src.ReadAsync(buf)) > 0;)
            {
                await dst.WriteAsync(buf.AsMemory(0, n));
                done += n;
                if (total > 0) progress.Report((double)done / total.Value);
            }
        }
        progress.Report(1);
        // mimo Windows sa instalator spusti ako program, musi byt spustitelny
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
    }
}
