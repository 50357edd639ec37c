/*
 * Slices a saved scene holding one box with the PrusaSlicer found on PATH. It first runs without
 * vendor profiles to check the error message, then copies PrusaResearch.ini in and checks the
 * time, filament and extrusion lines of the result.
 */
using ThreeDCore.App;
using ThreeDCore.Core;
using Xunit;

namespace ThreeDCore.Tests;

/// <summary>Slice to G-code (--slice, print panel) through the real PrusaSlicer (Debian prusa-slicer, installed by .ci/run).</summary>
[Collection("App")]
public class SliceTests
{
    [Fact]
    public async Task Slice_a_scene_to_gcode_through_PrusaSlicer()
    {
        // Splits PATH on ':' and takes the first folder that holds prusa-slicer; First throws if
        // none does, which fails the test at once.
        Prusa.ExePath = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':')
            .Select(d => Path.Combine(d, "prusa-slicer")).First(File.Exists);
        var s = new Session(Editing.CreateScene("Rez"));
        s.Scene.Printer.Profile = "Original Prusa i3 MK3S & MK3S+";   // 2.5.0's bundle has no CORE One
        TestEnv.Box(s);
        s.Save();
        var gcode = Path.Combine(TestEnv.NewDir("slice"), "kocka.gcode");

        // ApplicationData follows XDG_CONFIG_HOME, which TestEnv points at its temp home, so
        // deleting this folder leaves the user's own profiles alone.
        var vendor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrusaSlicer", "vendor");
        if (Directory.Exists(vendor)) Directory.Delete(vendor, true);
        var missing = await Assert.ThrowsAsync<FileNotFoundException>(() => Export.SliceAsync(s, gcode));
        Assert.Equal("Profily PrusaSliceru (PrusaResearch.ini) sa nenasli - nainstaluj PrusaSlicer.", missing.Message);

        Directory.CreateDirectory(vendor);
        File.Copy("/usr/share/PrusaSlicer/profiles/PrusaResearch.ini", Path.Combine(vendor, "PrusaResearch.ini"));
        var r = await Export.SliceAsync(s, gcode);
        Assert.True(r.Ok, r.Error + "\n" + r.Log);
        Assert.True(r.Time > TimeSpan.Zero);
        Assert.True(r.FilamentG > 0);
        Assert.NotNull(Export.LastPrintProfile);
        Assert.True(Gcode.Read(gcode).Count(l => l.Extrusions > 0) >= 40);   // 10 mm in 0.2 mm layers
    }
}
