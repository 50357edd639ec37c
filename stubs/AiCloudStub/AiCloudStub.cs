// STAND-IN: plain local replacement for the OpenAI services PhotoCore's AiCloud calls with an own
// API key - the image edit (/v1/images/edits) and chat/vision (/v1/chat/completions) endpoints. It is
// not the real service: the edit fills the transparent part of the mask with the mean colour of the
// rest, and the description names the image's size and mean colour. The SolveDor licence provider
// keeps its own address and never reaches it. Start: `dotnet run --project
// stubs/AiCloudStub -- PORT`, then set PHOTOCORE_AI_URL=http://127.0.0.1:PORT; tests start it in-process.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SkiaSharp;

namespace AiCloudStub;

public static class AiCloudServer
{
    public static async Task Main(string[] args)
    {
        var app = await Start(int.Parse(args[0]));
        Console.WriteLine("AiCloudStub on " + app.Urls.First());
        await app.WaitForShutdownAsync();
    }

    /// <summary>Starts the stand-in on 127.0.0.1:port (0 = any free port; the address is in app.Urls).</summary>
    public static async Task<WebApplication> Start(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.MapPost("/v1/images/edits", Edit);
        app.MapPost("/v1/chat/completions", Describe);
        await app.StartAsync();
        return app;
    }

    private static IResult Error(int status, string message) =>
        Results.Json(new JsonObject { ["error"] = new JsonObject { ["message"] = message } }, statusCode: status);

    // Only a request with an API key (Bearer) is served.
    private static IResult? Refused(HttpRequest r) =>
        r.Headers.Authorization.ToString().StartsWith("Bearer ") && r.Headers.Authorization.ToString().Length > 7 ? null
        : Error(401, "Chyba API kluc.");

    private static async Task<IResult> Edit(HttpRequest r)
    {
        if (Refused(r) is { } refused) return refused;
        var form = await r.ReadFormAsync();
        if (form.Files["image"] is not { } imageFile || form.Files["mask"] is not { } maskFile || string.IsNullOrWhiteSpace(form["prompt"]))
            return Error(400, "Chyba image, mask alebo prompt.");
        using var image = Decode(imageFile);
        using var mask = Decode(maskFile);
        if (image.Width != mask.Width || image.Height != mask.Height)
            return Error(400, "Maska musi mat rovnaku velkost ako obrazok.");
        // Transparent mask pixels are repainted with the mean colour of the pixels the mask keeps.
        var mean = Mean(image, (x, y) => mask.GetPixel(x, y).Alpha != 0);
        for (int y = 0; y < image.Height; y++)
            for (int x = 0; x < image.Width; x++)
                if (mask.GetPixel(x, y).Alpha == 0) image.SetPixel(x, y, mean);
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        return Results.Json(new JsonObject
        {
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["data"] = new JsonArray(new JsonObject { ["b64_json"] = Convert.ToBase64String(png.AsSpan()) }),
        });
    }

    private static async Task<IResult> Describe(HttpRequest r)
    {
        if (Refused(r) is { } refused) return refused;
        var body = await JsonNode.ParseAsync(r.Body);
        var url = body?["messages"]?.AsArray().SelectMany(m => m?["content"] as JsonArray ?? new JsonArray())
            .Select(p => p?["image_url"]?["url"]?.GetValue<string>()).FirstOrDefault(u => u != null);
        if (url == null || !url.Contains(";base64,")) return Error(400, "Chyba obrazok (image_url s data URL).");
        using var image = SKBitmap.Decode(Convert.FromBase64String(url[(url.IndexOf(";base64,") + 8)..]));
        if (image == null) return Error(400, "Obrazok sa neda precitat.");
        var name = ColourName(Mean(image, (_, _) => true));
        var shape = image.Width > image.Height ? "na sirku" : image.Width < image.Height ? "na vysku" : "stvorec";
        var answer = new JsonObject
        {
            ["description"] = $"Obrazok {image.Width} x {image.Height} px, prevazuje {name} farba.",
            ["tags"] = new JsonArray(name, $"{image.Width}x{image.Height}", shape),
        };
        return Results.Json(new JsonObject
        {
            ["object"] = "chat.completion",
            ["model"] = body?["model"]?.GetValue<string>(),
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = answer.ToJsonString() },
                ["finish_reason"] = "stop",
            }),
        });
    }

    private static SKBitmap Decode(IFormFile f)
    {
        using var s = f.OpenReadStream();
        return SKBitmap.Decode(s) ?? throw new BadHttpRequestException("Obrazok sa neda precitat: " + f.Name);
    }

    private static SKColor Mean(SKBitmap b, Func<int, int, bool> counted)
    {
        double r = 0, g = 0, bl = 0, n = 0;
        for (int y = 0; y < b.Height; y++)
            for (int x = 0; x < b.Width; x++)
            {
                if (!counted(x, y)) continue;
                var p = b.GetPixel(x, y);
                r += p.Red; g += p.Green; bl += p.Blue; n++;
            }
        return n == 0 ? SKColors.Gray : new SKColor((byte)(r / n + 0.5), (byte)(g / n + 0.5), (byte)(bl / n + 0.5));
    }

    private static readonly (string Name, SKColor Colour)[] Names =
    {
        ("cervena", new SKColor(220, 30, 30)), ("zelena", new SKColor(30, 170, 50)), ("modra", new SKColor(30, 60, 220)),
        ("zlta", new SKColor(240, 220, 40)), ("oranzova", new SKColor(245, 140, 20)), ("fialova", new SKColor(140, 50, 180)),
        ("biela", new SKColor(245, 245, 245)), ("cierna", new SKColor(15, 15, 15)), ("siva", new SKColor(128, 128, 128)),
        ("hneda", new SKColor(120, 75, 35)),
    };

    private static string ColourName(SKColor c) => Names.MinBy(n =>
        Math.Pow(n.Colour.Red - c.Red, 2) + Math.Pow(n.Colour.Green - c.Green, 2) + Math.Pow(n.Colour.Blue - c.Blue, 2)).Name;
}
