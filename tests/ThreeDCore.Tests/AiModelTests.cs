using PhotoCore.Editor;
using SkiaSharp;
using Xunit;

namespace ThreeDCore.Tests;

/// <summary>The editor's local AI jobs on tiny ONNX models with the real models' input and output names
/// and shape rules, placed where AiModels looks (the shared ClipCore models folder in the test home).</summary>
public class AiModelTests
{
    private static async Task Place(AiModels.Model m, byte[] onnx)
    {
        Directory.CreateDirectory(AiModels.Dir);
        File.WriteAllBytes(AiModels.PathOf(m), onnx);
        // As AiTools.Begin before every job: a model already on disk needs no download.
        await AiModels.EnsureAsync(m);
    }

    private static SKBitmap Bitmap(int w, int h, Func<int, int, SKColor> colour)
    {
        var b = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++) b.SetPixel(x, y, colour(x, y));
        return b;
    }

    [Fact]
    public async Task Semantic_selection_masks_the_class_the_model_favours()
    {
        // SegFormer shape: pixel_values [1,3,512,512] -> logits [1,150,128,128]; only "sky" (class 2)
        // gets a logit, 5 x (blue - red) of the normalised input.
        var w = new float[150 * 3];
        w[2 * 3] = -5; w[2 * 3 + 2] = 5;
        await Place(AiModels.Segmenter, TinyOnnx.Model(
            [TinyOnnx.Node("AveragePool", ["pixel_values"], ["p"], TinyOnnx.Ints("kernel_shape", 4, 4), TinyOnnx.Ints("strides", 4, 4)),
             TinyOnnx.Node("Conv", ["p", "w"], ["logits"])],
            [TinyOnnx.Tensor("w", [150, 3, 1, 1], w)],
            [TinyOnnx.Value("pixel_values", 1, 3, 512, 512)], [TinyOnnx.Value("logits", 1, 150, 128, 128)]));
        using var img = Bitmap(64, 48, (_, y) => y < 24 ? SKColors.Blue : SKColors.Red);

        using var sky = AiSegment.Mask(img, AiSegment.Groups.First(g => g.Name == "Obloha").Classes);

        Assert.Equal((64, 48), (sky.Width, sky.Height));
        Assert.Equal(255, sky.GetPixel(30, 4).Alpha);
        Assert.Equal(0, sky.GetPixel(30, 44).Alpha);
        Assert.InRange(AiSegment.Coverage(sky), 0.4, 0.6);
        // A group the model never favours stays under the 0.2 % AiTools needs to select anything.
        using var water = AiSegment.Mask(img, AiSegment.Groups.First(g => g.Name.StartsWith("Voda")).Classes);
        Assert.True(AiSegment.Coverage(water) < 0.002);
    }

    [Fact]
    public async Task Upscale_and_enhance_give_the_right_size_and_colours()
    {
        // Swin2SR shape: pixel_values [1,3,h,w] 0...1 -> [1,3,4h,4w]; the tiny model repeats each pixel 4x4.
        await Place(AiModels.Upscaler, TinyOnnx.Model(
            [TinyOnnx.Node("Resize", ["pixel_values", "", "scales"], ["reconstruction"])],
            [TinyOnnx.Tensor("scales", [4], [1, 1, 4, 4])],
            [TinyOnnx.Value("pixel_values", 1, 3, -1, -1)], [TinyOnnx.Value("reconstruction", 1, 3, -1, -1)]));
        // 200 px wide: a full 192 px tile and a narrow padded one.
        using var img = Bitmap(200, 60, (x, _) => x < 100 ? SKColors.Red : SKColors.Blue);

        using var x4 = AiUpscale.Upscale(img, 4);
        Assert.Equal((800, 240), (x4.Width, x4.Height));
        Assert.Equal(SKColors.Red, x4.GetPixel(20, 100));
        Assert.Equal(SKColors.Blue, x4.GetPixel(500, 20));
        Assert.Equal(SKColors.Blue, x4.GetPixel(790, 230));

        using var x2 = AiUpscale.Upscale(img, 2);
        Assert.Equal((400, 120), (x2.Width, x2.Height));
        Assert.Equal(SKColors.Red, x2.GetPixel(10, 60));

        using var enhanced = AiUpscale.Enhance(img);
        Assert.Equal((200, 60), (enhanced.Width, enhanced.Height));
        Assert.Equal(SKColors.Blue, enhanced.GetPixel(190, 30));
    }

    [Fact]
    public async Task Object_removal_fills_the_hole_from_its_surroundings()
    {
        // LaMa shape: image [1,3,512,512] 0...1 and mask [1,1,512,512] 0/1 -> [1,3,512,512] on a 0...255
        // scale; the tiny model fills the hole with the mean colour of the unmasked part.
        await Place(AiModels.Inpainter, TinyOnnx.Model(
            [TinyOnnx.Node("Sub", ["one", "mask"], ["keep"]),
             TinyOnnx.Node("Mul", ["image", "keep"], ["kept"]),
             TinyOnnx.Node("ReduceMean", ["kept"], ["sum"], TinyOnnx.Ints("axes", 2, 3)),
             TinyOnnx.Node("ReduceMean", ["keep"], ["share"], TinyOnnx.Ints("axes", 2, 3)),
             TinyOnnx.Node("Div", ["sum", "share"], ["mean"]),
             TinyOnnx.Node("Mul", ["mean", "mask"], ["fill"]),
             TinyOnnx.Node("Add", ["kept", "fill"], ["filled"]),
             TinyOnnx.Node("Mul", ["filled", "k"], ["output"])],
            [TinyOnnx.Tensor("one", [1], [1]), TinyOnnx.Tensor("k", [1], [255])],
            [TinyOnnx.Value("image", 1, 3, 512, 512), TinyOnnx.Value("mask", 1, 1, 512, 512)],
            [TinyOnnx.Value("output", 1, 3, 512, 512)]));
        bool InObject(int x, int y) => x is >= 200 and < 220 && y is >= 50 && y < 66;
        using var img = Bitmap(300, 160, (x, y) => InObject(x, y) ? SKColors.Lime : SKColors.Red);
        using var sel = Bitmap(300, 160, (x, y) => InObject(x, y) ? SKColors.White : SKColors.Transparent);

        using var result = AiInpaint.Fill(img, sel);

        Assert.Equal((300, 160), (result.Width, result.Height));
        // Points 3 px and more inside the object: at its very edge the feathered seam keeps a trace.
        foreach (var (x, y) in new[] { (210, 58), (203, 53), (216, 62), (20, 150) })
        {
            var c = result.GetPixel(x, y);
            Assert.True(c.Red > 245 && c.Green < 10 && c.Blue < 10, $"{x},{y}: {c}");
        }
    }

    [Fact]
    public async Task A_model_outside_the_catalog_is_refused_until_it_is_on_disk()
    {
        var stray = new AiModels.Model("stray-" + Guid.NewGuid().ToString("N") + ".onnx", "", 4, "Stray", "4 B");
        Assert.False(AiModels.Ready(stray));
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => AiModels.EnsureAsync(stray));
        Assert.Contains("Model mimo katalogu", ex.Message);

        Directory.CreateDirectory(AiModels.Dir);
        File.WriteAllBytes(AiModels.PathOf(stray), new byte[4]);
        Assert.True(AiModels.Ready(stray));
        await AiModels.EnsureAsync(stray);
    }
}
