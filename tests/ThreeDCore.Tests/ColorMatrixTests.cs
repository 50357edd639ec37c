using SkiaSharp;
using Xunit;

namespace ThreeDCore.Tests;

public class ColorMatrixTests
{
    [Fact]
    public void Brightness_of_a_layer_lifts_black_by_its_share_of_255()
    {
        // Skia takes the matrix offsets in 0..1 (ColorMatrix.ToSkia): +0.2 brightness is 51, not clamped white.
        using var black = new SKBitmap(1, 1);
        black.Erase(SKColors.Black);
        using var lifted = ClipCoreTests.Render(black, l => l.Adjust = new PhotoCore.Core.Adjust { Brightness = 0.2 });
        Assert.Equal(new SKColor(51, 51, 51), lifted.GetPixel(0, 0));
    }
}
