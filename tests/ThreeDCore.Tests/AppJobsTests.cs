using ThreeDCore.App;
using ThreeDCore.Core;
using Xunit;

namespace ThreeDCore.Tests;

/// <summary>3DCore's model jobs that need no window, through the App's own WPF-free files.</summary>
public class AppJobsTests
{
    [Fact]
    public void Settings_save_and_load_settings_json_under_the_store_root()
    {
        var s = Settings.Load();
        s.PrinterHost = "127.0.0.1:8080";
        s.ShowGrid = false;
        s.LastFilamentProfiles = ["Prusament PLA"];
        s.Save();

        Assert.True(File.Exists(Path.Combine(SceneStore.Root, "settings.json")));
        var back = Settings.Load();
        Assert.Equal("127.0.0.1:8080", back.PrinterHost);
        Assert.False(back.ShowGrid);
        Assert.Equal(["Prusament PLA"], back.LastFilamentProfiles);
        Assert.Equal("usb", back.PrinterStorage);
    }
}
