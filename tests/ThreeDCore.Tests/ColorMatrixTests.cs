using ClipCore.Core;
using SkiaSharp;
using Xunit;

namespace ThreeDCore.Tests;

public class ColorMatrixTests
{
    static (float r, float g, float b) Apply(float[] m, float r, float g, float b) =>
        (m[0] * r + m[1] * g + m[2] * b + m[3] * 255 + m[4],
         m[5] * r + m[6] * g + m[7] * b + m[8] * 255 + m[9],
         m[10] * r + m[11] * g + m[12] * b + m[13] * 255 + m[14]);

    [Fact]
    public void Adjust_and_multiply_move_known_colours()
    {
        // Saturation -1 turns pure red into its Rec. 709 grey.
        var grey = Apply(ColorMatrix.Adjust(new ColorAdjust { Saturation = -1 }), 255, 0, 0);
        Assert.Equal(0.2126f * 255, grey.r, 1);
        Assert.Equal(grey.r, grey.b, 1);
        // Brightness +0.2 lifts every channel by 51; contrast -1 makes any colour mid grey.
        Assert.Equal(151f, Apply(ColorMatrix.Adjust(new ColorAdjust { Brightness = 0.2 }), 100, 100, 100).g, 1);
        Assert.Equal(128f, Apply(ColorMatrix.Adjust(new ColorAdjust { Contrast = -1 }), 10, 200, 90).g, 1);
        var warm = Apply(ColorMatrix.Adjust(new ColorAdjust { Temperature = 0.5 }), 100, 100, 100);
        Assert.True(warm.r > 100 && warm.b < 100);

        // Multiply(a, b) runs b first: invert, then +51 brightness.
        float[] invert = [-1, 0, 0, 0, 255, 0, -1, 0, 0, 255, 0, 0, -1, 0, 255, 0, 0, 0, 1, 0];
        var both = ColorMatrix.Multiply(ColorMatrix.Adjust(new ColorAdjust { Brightness = 0.2 }), invert);
        Assert.Equal(255 - 40 + 51f, Apply(both, 40, 0, 0).r, 1);
        Assert.Equal(invert, ColorMatrix.Multiply(ColorMatrix.Identity(), invert));

        // Skia takes the offsets in 0..1: black plus 0.2 brightness is 51, not clamped white.
        using var bmp = new SKBitmap(1, 1, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var c = new SKCanvas(bmp))
        using (var p = new SKPaint { Color = SKColors.Black, ColorFilter = SKColorFilter.CreateColorMatrix(ColorMatrix.ToSkia(ColorMatrix.Adjust(new ColorAdjust { Brightness = 0.2 }))) })
            c.DrawRect(0, 0, 1, 1, p);
        Assert.Equal(new SKColor(51, 51, 51), bmp.GetPixel(0, 0));
    }
}
