/*
 * Sends image-edit, image-description and licence-status requests to either the OpenAI API or a
 * licence server, chosen by AiSettings.Provider, over one shared HttpClient. Each public method
 * builds its request through Request, which picks the base address and the matching auth header,
 * then hands it to Send. Send returns the parsed JSON body or throws an HttpRequestException
 * carrying the service's error text and status code. Images are sent as PNG, either as multipart
 * file parts or as a base64 data URL inside a chat completion body.
 */
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using SkiaSharp;

namespace PhotoCore.Editor;

/// <summary>Cloudove AI sluzby: OpenAI (vlastny kluc) alebo server SolveDor (licencny kluc, rovnake
/// poziadavky cez nas server). Adresu OpenAI prepise premenna PHOTOCORE_AI_URL
/// (napr. stand-in zo stubs/AiCloudStub na 127.0.0.1); SolveDor si necha svoju adresu.</summary>
public static class AiCloud
{
    /// <summary>
    /// The single client is reused for every call; HttpClient cancels any request still running
    /// after five minutes, which surfaces as a TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// The licence provider always uses its fixed address. Otherwise a non-empty PHOTOCORE_AI_URL
    /// replaces the default, with trailing slashes trimmed so that appending "/v1/..." does not
    /// produce a double slash.
    /// </summary>
    private static string Base(AiSettings s) =>
        s.Provider == "solvedor" ? "https://ai.solvedor.example"
        : Environment.GetEnvironmentVariable("PHOTOCORE_AI_URL") is { Length: > 0 } url ? url.TrimEnd('/') : "https://api.openai.com";

    /// <summary>Velkost, ktoru obrazkovy model berie: stvorec, na sirku alebo na vysku podla pomeru stran.</summary>
    public static (int w, int h) ImageSize(int w, int h) =>
        w >= h * 1.25 ? (1536, 1024) : h >= w * 1.25 ? (1024, 1536) : (1024, 1024);

    /// <summary>Prekresli oblast, kde ma maska alfu 0 (rovnaka velkost ako obrazok), podla popisu.</summary>
    public static async Task<SKBitmap> EditAsync(AiSettings s, SKBitmap image, SKBitmap mask, string prompt)
    {
        using var req = Request(s, HttpMethod.Post, "/v1/images/edits");
        // The size field is taken from the bitmap itself (a 1536×1024 image sends "1536x1024"),
        // and nothing is resized here.
        req.Content = new MultipartFormDataContent
        {
            { new StringContent(s.ImageModel), "model" },
            { new StringContent(prompt), "prompt" },
            { new StringContent($"{image.Width}x{image.Height}"), "size" },
            { Png(image), "image", "image.png" },
            { Png(mask), "mask", "mask.png" },
        };
        var json = await Send(req);
        // Reads data[0].b64_json; if any level is missing, the chain yields null and the exception
        // is thrown.
        var b64 = json["data"]?[0]?["b64_json"]?.GetValue<string>()
            ?? throw new InvalidOperationException("Sluzba nevratila obrazok.");
        // SKBitmap.Decode returns null for bytes it cannot read, which becomes the exception
        // below; a malformed base64 string throws FormatException from Convert first.
        return SKBitmap.Decode(Convert.FromBase64String(b64))
            ?? throw new InvalidOperationException("Vrateny obrazok sa neda precitat.");
    }

    /// <summary>Jednovetovy popis a znacky obrazka (vision model).</summary>
    public static async Task<(string desc, List<string> tags)> DescribeAsync(AiSettings s, SKBitmap image)
    {
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        // The json_object response format and the prompt both ask for a JSON reply with
        // description and tags keys, which is what the parsing below reads.
        var body = new JsonObject
        {
            ["model"] = s.VisionModel,
            ["response_format"] = new JsonObject { ["type"] = "json_object" },
            ["messages"] = new JsonArray(new JsonObject
            {
                ["role"] = "user",
                ["content"] = new JsonArray(
                    new JsonObject
                    {
                        ["type"] = "text",
                        ["text"] = "Popis obrazok jednou vetou po slovensky a pridaj 3 az 10 kratkych znaciek na vyhladavanie. " +
                                   "Odpovedz len JSON: {\"description\": \"...\", \"tags\": [\"...\"]}",
                    },
                    new JsonObject
                    {
                        ["type"] = "image_url",
                        ["image_url"] = new JsonObject { ["url"] = "data:image/png;base64," + Convert.ToBase64String(png.AsSpan()) },
                    }),
            }),
        };
        using var req = Request(s, HttpMethod.Post, "/v1/chat/completions");
        req.Content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
        var json = await Send(req);
        // The model's answer arrives as a string in choices[0].message.content; that string is
        // itself JSON and is parsed a second time.
        var content = json["choices"]?[0]?["message"]?["content"]?.GetValue<string>()
            ?? throw new InvalidOperationException("Sluzba nevratila popis.");
        // Throws JsonException when the reply text is not valid JSON.
        var answer = JsonNode.Parse(content)!;
        // A missing tags key gives an empty list; a tags value that is not an array makes AsArray
        // throw.
        var tags = answer["tags"]?.AsArray().Select(t => t!.GetValue<string>()).ToList() ?? new List<string>();
        // A missing description becomes an empty string rather than an error.
        return (answer["description"]?.GetValue<string>() ?? "", tags);
    }

    /// <summary>Stav balika na licencnom serveri SolveDor; odmietnutie prichadza ako vynimka so spravou servera.</summary>
    public static async Task<string> SolvedorStatusAsync(AiSettings s)
    {
        using var req = Request(s, HttpMethod.Get, "/v1/license");
        var json = await Send(req);
        // The JSON nodes are interpolated by their text, so a field missing from the reply prints
        // as empty.
        return $"Balik {json["plan"]}: zostava {json["credits"]} z {json["limit"]} kreditov, obnovi sa {json["renews"]}.";
    }

    private static HttpRequestMessage Request(AiSettings s, HttpMethod method, string path)
    {
        // The path is concatenated to the base address, e.g. base plus /v1/chat/completions.
        var req = new HttpRequestMessage(method, Base(s) + path);
        // The licence provider authenticates with an X-License-Key header (an empty string when
        // unset); the other provider uses a Bearer token from ApiKey.
        if (s.Provider == "solvedor") req.Headers.Add("X-License-Key", s.LicenseKey ?? "");
        else req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s.ApiKey);
        return req;
    }

    /// <summary>Odpoved ako JSON; chyba sluzby ako vynimka s jej textom (error.message).</summary>
    private static async Task<JsonNode> Send(HttpRequestMessage req)
    {
        using var res = await Http.SendAsync(req);
        // The body is read as text before the status is checked, so both the success and the error
        // path can use it.
        var text = await res.Content.ReadAsStringAsync();
        // Success bodies are parsed without a guard, so invalid JSON in a 2xx response surfaces as
        // a JsonException.
        if (res.IsSuccessStatusCode) return JsonNode.Parse(text)!;
        string? message = null;
        // A non-JSON error body, or one without error.message, falls back to the raw response
        // text.
        try { message = JsonNode.Parse(text)?["error"]?["message"]?.GetValue<string>(); }
        catch (System.Text.Json.JsonException) { }
        // The message ends with the numeric status, e.g. "Invalid key (401)", and StatusCode is
        // also set on the exception.
        throw new HttpRequestException($"{message ?? text} ({(int)res.StatusCode})", null, res.StatusCode);
    }

    private static ByteArrayContent Png(SKBitmap b)
    {
        using var data = b.Encode(SKEncodedImageFormat.Png, 100);
        // The encoded bytes are copied into an array because the content outlives the disposed
        // SKData.
        var c = new ByteArrayContent(data.ToArray());
        c.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        return c;
    }
}
