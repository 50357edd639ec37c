/*
 * Drives the PrusaLink client against a PrusaLinkPrinter server that Start opens on a free
 * loopback port, using the shared Key and the per-test _storage folder. Gcode writes a small file
 * that carries the Png bytes as an embedded thumbnail, which uploads send and the watching test
 * reads back. The tests check status lines, upload with and without starting, refusals for a wrong
 * key (HTTP 401) and a busy printer (HTTP 409), progress reporting, and the pause, resume and stop
 * job commands.
 */
using PrusaLinkStub;
using ThreeDCore.Core;
using Xunit;

namespace ThreeDCore.Tests;

/// <summary>Printer jobs (PrusaLink) against the stand-in printer in stubs/PrusaLinkStub.</summary>
public class PrinterTests
{
    /// <summary>
    /// Both the server and the client calls use this key; the wrong-key test sends another value
    /// and expects HTTP 401.
    /// </summary>
    const string Key = "test-key";
    static readonly byte[] Png = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 1, 2, 3];

    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own storage folder
    /// and never sees another test's uploads.
    /// </summary>
    readonly string _storage = TestEnv.NewDir("printer");

    (PrusaLinkPrinter printer, string host) Start(double printSeconds = 60)
    {
        // Each Start asks for a port that nothing listened on when probed, so every test's server
        // binds its own port.
        int port = TestEnv.FreePort();
        // The host is a bare address and port with no scheme, the form every PrusaLink call here
        // takes.
        return (new PrusaLinkPrinter(port, Key, _storage, TimeSpan.FromSeconds(printSeconds)), "127.0.0.1:" + port);
    }

    static string Gcode(string name)
    {
        // A new folder per call lets several tests write files with the same name.
        var path = Path.Combine(TestEnv.NewDir("gcode"), name);
        // The header gives the thumbnail's byte count and its base64 text between begin and end
        // markers. The moves end at Z 10.2, the upper bound the watching test allows for the
        // reported Z.
        File.WriteAllText(path, "; thumbnail begin 16x16 " + Png.Length + "\n; " + Convert.ToBase64String(Png) + "\n; thumbnail end\n"
            + "G1 Z0.2 F600\nG1 X10 Y10 E1\nG1 Z10.2\n");
        return path;
    }

    [Fact]
    public async Task Connection_test_reports_the_state_and_refuses_a_wrong_key()
    {
        var (printer, host) = Start();
        using var _ = printer;
        var (ok, line, _) = await PrusaLink.StatusAsync(host, Key);
        Assert.True(ok);
        Assert.Equal("IDLE, tryska 25 C, podlozka 24 C", line);

        var (bad, msg, _) = await PrusaLink.StatusAsync(host, "wrong");
        Assert.False(bad);
        Assert.Equal("HTTP 401 - zly API kluc (tlaciaren: Nastavenia -> Siet -> PrusaLink)", msg);
    }

    [Fact]
    public async Task Send_and_send_and_print_store_the_file_start_the_job_and_mark_the_record()
    {
        var (printer, host) = Start();
        using var _ = printer;
        var scene = Editing.CreateScene("Tlac");
        var gcode = Gcode("kocka.gcode");
        // UploadAsync leaves this record alone; the test sets its status itself after each step,
        // and the later List check confirms the last value was kept.
        var rec = PrintHistory.Add(scene, gcode, TimeSpan.FromMinutes(5), [3.5], 0.2, "0.20mm");

        // "Poslat do tlaciarne": the file arrives, nothing prints.
        var (ok, msg) = await PrusaLink.UploadAsync(host, Key, gcode, false, "usb");
        Assert.True(ok, msg);
        PrintHistory.SetStatus(rec.Id, "sent", null);
        // The storage argument becomes a subfolder of the server's folder, so "usb" lands in
        // _storage/usb under the file's own name.
        Assert.Equal(File.ReadAllText(gcode), File.ReadAllText(Path.Combine(_storage, "usb", "kocka.gcode")));
        // An upload without the print flag leaves the printer IDLE.
        Assert.Equal("IDLE", (await PrusaLink.GetStatusAsync(host, Key)).Status!.State);

        // "Poslat a tlacit": overwritten and started.
        (ok, msg) = await PrusaLink.UploadAsync(host, Key, gcode, true, "usb");
        Assert.True(ok, msg);
        Assert.Equal("Nahrate a spustene: kocka.gcode", msg);
        PrintHistory.SetStatus(rec.Id, "printing", null);
        var (st, _) = await PrusaLink.GetStatusAsync(host, Key);
        Assert.True(st!.Printing);
        Assert.Equal("printing", PrintHistory.List().Single(r => r.Id == rec.Id).Status);

        // A second print while busy is refused with the code's explanation.
        (ok, msg) = await PrusaLink.UploadAsync(host, Key, gcode, true, "usb");
        Assert.False(ok);
        Assert.StartsWith("HTTP 409 - tlaciaren je zaneprazdnena", msg);
    }

    [Fact]
    public async Task Watching_a_print_gives_the_job_name_progress_and_thumbnail()
    {
        // The job lasts 4 seconds. After 0.4 s the progress sits near 10 %, inside 1 to 99, and
        // after 4.4 s in total the job has finished.
        var (printer, host) = Start(printSeconds: 4);
        using var _ = printer;
        var gcode = Gcode("model.gcode");
        Assert.True((await PrusaLink.UploadAsync(host, Key, gcode, true, "local")).Ok);
        await Task.Delay(400);

        var (st, err) = await PrusaLink.GetStatusAsync(host, Key);
        Assert.Null(err);
        Assert.Equal("Tlaci", st!.StateText);
        Assert.Equal("model.gcode", st.FileName);
        Assert.InRange(st.Progress!.Value, 1, 99);
        Assert.InRange(st.Z!.Value, 0.01, 10.2);
        // Reading the thumbnail path from the status must return exactly the Png bytes that were
        // written into the file as base64.
        Assert.Equal(Png, await PrusaLink.ThumbnailAsync(host, Key, st.ThumbnailPath!));

        await Task.Delay(4000);
        Assert.Equal("FINISHED", (await PrusaLink.GetStatusAsync(host, Key)).Status!.State);
    }

    [Fact]
    public async Task Pause_resume_and_stop_change_the_job_state()
    {
        var (printer, host) = Start();
        using var _ = printer;
        // No storage argument is passed here, so the client's default storage is used.
        Assert.True((await PrusaLink.UploadAsync(host, Key, Gcode("a.gcode"), true)).Ok);
        // The job id from the status is needed by every job command below.
        int id = (await PrusaLink.GetStatusAsync(host, Key)).Status!.JobId!.Value;

        Assert.True((await PrusaLink.JobCommandAsync(host, Key, id, "pause")).Ok);
        Assert.Equal("PAUSED", (await PrusaLink.GetStatusAsync(host, Key)).Status!.State);
        Assert.True((await PrusaLink.JobCommandAsync(host, Key, id, "resume")).Ok);
        Assert.Equal("PRINTING", (await PrusaLink.GetStatusAsync(host, Key)).Status!.State);

        Assert.True((await PrusaLink.JobCommandAsync(host, Key, id, "stop")).Ok);
        var st = (await PrusaLink.GetStatusAsync(host, Key)).Status!;
        Assert.Equal("STOPPED", st.State);
        // Stopping clears the job, so JobId goes back to null.
        Assert.Null(st.JobId);
    }
}
