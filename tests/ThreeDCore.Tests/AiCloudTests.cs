using PhotoCore.Editor;
using SkiaSharp;
using Xunit;

namespace ThreeDCore.Tests;

/// <summary>AiCloud against the AI stand-in (stubs/AiCloudStub) started here.</summary>
public class AiCloudTests
{
    /// <summary>
    /// Lazy runs the start only once for all tests. Each test awaits it first, so the address
    /// variable is set before AiCloud is called.
    /// </summary>
    private static readonly Lazy<Task> Stub = new(async () =>
    {
        var app = await AiCloudStub.AiCloudServer.Start(0);
        Environment.SetEnvironmentVariable("PHOTOCORE_AI_URL", app.Urls.First());
    });

    private static readonly AiSettings Own = new() { Provider = "openai", ApiKey = "sk-test" };

    private static SKBitmap Filled(int w, int h, SKColor c)
    {
        var b = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
        b.Erase(c);
        return b;
    }

    [Fact]
    public async Task Generative_fill_repaints_the_transparent_part_of_the_mask()
    {
        await Stub.Value;
        var (w, h) = AiCloud.ImageSize(300, 200);
        Assert.Equal((1536, 1024), (w, h));
        using var img = Filled(64, 48, SKColors.Red);
        using var mask = Filled(64, 48, SKColors.White);
        // The object to replace (green) sits under the transparent, "repaint" part of the mask.
        for (int y = 10; y < 20; y++)
            for (int x = 10; x < 20; x++) { img.SetPixel(x, y, SKColors.Lime); mask.SetPixel(x, y, SKColors.Transparent); }

        using var edited = await AiCloud.EditAsync(Own, img, mask, "cervena stena");

        Assert.Equal((64, 48), (edited.Width, edited.Height));
        Assert.Equal(SKColors.Red, edited.GetPixel(15, 15));
        Assert.Equal(SKColors.Red, edited.GetPixel(40, 30));
    }

    [Fact]
    public async Task Describe_gives_text_and_tags_from_the_image()
    {
        await Stub.Value;
        using var img = Filled(80, 40, new SKColor(20, 40, 230));

        var (desc, tags) = await AiCloud.DescribeAsync(Own, img);

        Assert.Contains("80 x 40", desc);
        // The mean (20, 40, 230) is nearest to modra (30, 60, 220), at a squared distance of 600.
        // A width of 80 against a height of 40 gives na sirku.
        Assert.Equal(new[] { "modra", "80x40", "na sirku" }, tags);
    }
}
