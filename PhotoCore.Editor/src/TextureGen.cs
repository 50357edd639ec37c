/*
 * Paints a procedural texture into an RGBA bitmap and saves it as PNG. Generate picks a painter by
 * kind, and each painter computes every pixel through Pixels from value noise, sine patterns or a
 * grid, tinting the base color with Shade. Each noise call gets a period equal to the number of
 * lattice cells that span the image, so the left edge matches the right and the top matches the
 * bottom, and the texture tiles.
 */
using SkiaSharp;

namespace PhotoCore.Editor;

/// <summary>
/// Procedurne textury pre materialy 3DCore (PhotoCoreApi.CreateProcedural, Materials.Generate).
/// Vsetky druhy sa opakuju bez svu (sum s periodou obrazka), aby sa dali dlazdicovat na modeli.
/// </summary>
public static class TextureGen
{
    /// <summary>
    /// Id and display name of each kind. checker has no case of its own in Generate and is drawn by
    /// the default branch, as is any unknown id.
    /// </summary>
    public static readonly (string Id, string Name)[] Kinds =
    [
        ("wood", "Drevo"), ("marble", "Mramor"), ("bricks", "Tehly"), ("checker", "Sachovnica"), ("uvgrid", "UV mriezka"),
    ];

    /// <summary>Zakladna farba druhu, ked volajuci ziadnu neda.</summary>
    static string DefaultColor(string kind) => kind switch
    {
        "wood" => "#9C6B3F", "marble" => "#E9E6DF", "bricks" => "#A84A32", _ => "#4C8DFF",
    };

    /// <summary>Vytvori texturu w x h druhu kind vo farbe color (#RRGGBB; null = farba druhu) a zapise ju ako PNG.</summary>
    public static void Generate(string kind, string? color, int w, int h, string outputPng)
    {
        var c = Renderer.Color(color ?? DefaultColor(kind), SKColors.Gray);
        using var bmp = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        switch (kind)
        {
            case "wood":
                // letokruhy: vodorovne pruhy rozvlnene sumom, tmavsie a svetlejsie
                Pixels(bmp, (x, y) =>
                {
                    // x and y arrive as doubles, so x / w is a fraction from 0 to 1. Scaled by 4
                    // with period 4, the noise wraps exactly at the image edge.
                    double n = Fbm(x / w * 4, y / h * 4, 4, 4, 4);
                    double v = y / h * 12 + n * 2.5;
                    // v grows by 12 over the height and |sin(v*pi)| repeats every 1, giving 12
                    // rings that meet again at the bottom edge, bent by the noise term. The power
                    // 0.6 widens the bright part of each ring.
                    double ring = Math.Pow(Math.Abs(Math.Sin(v * Math.PI)), 0.6);
                    // The brightness factor spans roughly 0.72 to 1.10 before Shade clamps it. The
                    // second noise has period 8 across and 64 down, giving fine grain.
                    return Shade(c, 0.72 + 0.3 * ring + 0.08 * Fbm(x / w * 8, y / h * 64, 2, 8, 64));
                });
                break;
            case "marble":
                // zily: sinus cez turbulenciu
                Pixels(bmp, (x, y) =>
                {
                    double t = Fbm(x / w * 4, y / h * 4, 5, 4, 4);
                    // The coefficients 3 and 2 are whole numbers, so the sine argument changes by
                    // whole periods across the image and the veins wrap. t shifts them.
                    double vein = Math.Abs(Math.Sin((x / w * 3 + y / h * 2 + t * 3) * Math.PI));
                    // The power 0.35 pulls most values toward 1, leaving thin dark veins where the
                    // sine nears zero.
                    return Shade(c, 0.62 + 0.38 * Math.Pow(vein, 0.35) + 0.04 * t);
                });
                break;
            case "bricks":
                {
                    // 8 radov po 4 tehly, kazdy druhy rad posunuty o pol tehly; spara svetlosiva
                    int rows = 8, cols = 4;
                    // Mortar is h/128 pixels wide but at least 1, so 4 px at h = 512.
                    double bh = (double)h / rows, bw = (double)w / cols, mortar = Math.Max(1, h / 128.0);
                    Pixels(bmp, (x, y) =>
                    {
                        int row = (int)(y / bh);
                        // Odd rows shift by half a brick and wrap with % w. With w = 512 (bw =
                        // 128), row 1 and x = 500 give sx = 52, which is column 0.
                        double sx = (x + (row % 2) * bw / 2) % w;
                        int col = (int)(sx / bw);
                        double lx = sx - col * bw, ly = y - row * bh;
                        // Mortar runs along the left and top edges of each brick, in a fixed light
                        // gray with slight noise.
                        if (lx < mortar || ly < mortar) return Shade(new SKColor(0xC8, 0xC4, 0xBC), 0.9 + 0.1 * Fbm(x / w * 32, y / h * 32, 2, 32, 32));
                        // Each brick gets a fixed brightness from 0.85 to 1.05, taken from its row
                        // and column.
                        double brick = 0.85 + 0.2 * Hash(row, col % cols, 97);
                        return Shade(c, brick + 0.12 * (Fbm(x / w * 16, y / h * 16, 3, 16, 16) - 0.5));
                    });
                    break;
                }
            case "uvgrid":
                {
                    // 8 x 8 poli striedavo farba / tmavsia, s popisom A1..H8 a stredovou ciarou pola
                    Pixels(bmp, (x, y) =>
                    {
                        int cx = (int)(x * 8 / w), cy = (int)(y * 8 / h);
                        return (cx + cy) % 2 == 0 ? c : Shade(c, 0.45);
                    });
                    using var canvas = new SKCanvas(bmp);
                    // Line width scales as w/512 with a minimum of 1 px, and labels are 30% of a
                    // cell's height.
                    using var line = new SKPaint { Color = SKColors.White.WithAlpha(110), StrokeWidth = Math.Max(1, w / 512f) };
                    using var font = new SKFont(SKTypeface.Default, h / 8f * 0.3f);
                    using var text = new SKPaint { Color = SKColors.White, IsAntialias = true };
                    for (int i = 0; i < 8; i++)
                        for (int j = 0; j < 8; j++)
                        {
                            float x0 = i * w / 8f, y0 = j * h / 8f, cw = w / 8f, ch = h / 8f;
                            canvas.DrawLine(x0 + cw / 2, y0 + ch * 0.2f, x0 + cw / 2, y0 + ch * 0.8f, line);
                            canvas.DrawLine(x0 + cw * 0.2f, y0 + ch / 2, x0 + cw * 0.8f, y0 + ch / 2, line);
                            // Column i gives the letters A to H and row j gives the numbers 8 down
                            // to 1, so A1 is the bottom-left cell.
                            canvas.DrawText($"{(char)('A' + i)}{8 - j}", x0 + cw * 0.08f, y0 + ch * 0.35f, font, text);
                        }
                    break;
                }
            default:
                // sachovnica 8 x 8
                Pixels(bmp, (x, y) => ((int)(x * 8 / w) + (int)(y * 8 / h)) % 2 == 0 ? c : Shade(c, 0.55));
                break;
        }
        Raster.SavePng(bmp, outputPng);
    }

    static void Pixels(SKBitmap bmp, Func<double, double, SKColor> at)
    {
        var px = new SKColor[bmp.Width * bmp.Height];
        // Rows run in parallel, and each row writes only its own slice of px. The whole array is
        // then assigned to the bitmap at once.
        Parallel.For(0, bmp.Height, y =>
        {
            for (int x = 0; x < bmp.Width; x++) px[y * bmp.Width + x] = at(x, y);
        });
        bmp.Pixels = px;
    }

    /// <summary>
    /// Channels are scaled and clamped to 0..255. The three-argument SKColor is opaque, so alpha is
    /// always 255.
    /// </summary>
    static SKColor Shade(SKColor c, double k) =>
        new((byte)Math.Clamp(c.Red * k, 0, 255), (byte)Math.Clamp(c.Green * k, 0, 255), (byte)Math.Clamp(c.Blue * k, 0, 255));

    static double Hash(int x, int y, int seed)
    {
        // Mixes the integer inputs and keeps the low 24 bits, giving a value from 0 to 1 that
        // repeats for the same inputs.
        uint h = (uint)(x * 374761393 + y * 668265263 + seed * 1442695041);
        h = (h ^ (h >> 13)) * 1274126177;
        return ((h ^ (h >> 16)) & 0xFFFFFF) / (double)0xFFFFFF;
    }

    /// <summary>Hodnotovy sum 0..1 s periodou px, py (mriezka sa opakuje), hladka interpolacia.</summary>
    static double Noise(double x, double y, int px, int py)
    {
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        double fx = x - x0, fy = y - y0;
        // The smoothstep 3t² - 2t³ flattens the weights at lattice points, so t = 0.5 stays 0.5
        // and t = 0.25 becomes 0.15625.
        fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
        // Lattice indices wrap into 0..p-1, negatives included. With px = 4, index 4 maps to 0 and
        // -1 maps to 3, so the noise repeats every px units.
        int X(int v) => ((v % px) + px) % px;
        int Y(int v) => ((v % py) + py) % py;
        // The period also serves as the seed, so each octave of Fbm draws a different pattern.
        double a = Hash(X(x0), Y(y0), px), b = Hash(X(x0 + 1), Y(y0), px);
        double c = Hash(X(x0), Y(y0 + 1), px), d = Hash(X(x0 + 1), Y(y0 + 1), px);
        // A bilinear blend of the four corner values, written out as one polynomial.
        return a + (b - a) * fx + (c - a) * fy + (a - b - c + d) * fx * fy;
    }

    /// <summary>Sucet oktav sumu (kazda s dvojnasobnou periodou), vysledok 0..1.</summary>
    static double Fbm(double x, double y, int octaves, int px, int py)
    {
        // Each octave doubles frequency and period together, so it still wraps at the same image
        // edge, and halves the amplitude.
        double sum = 0, amp = 0.5, norm = 0;
        for (int o = 0; o < octaves; o++)
        {
            sum += amp * Noise(x, y, px, py);
            norm += amp;
            x *= 2; y *= 2; px *= 2; py *= 2; amp *= 0.5;
        }
        // Dividing by the sum of amplitudes keeps the result in 0..1. Four octaves sum to 0.9375,
        // for example.
        return sum / norm;
    }
}
