/*
 * Checks that Primitives.Build turns each kind of Primitive into a closed, outward-facing solid
 * whose bounding box matches a table worked out by hand. Every expected box is centred in X and Y
 * and rests on Z = 0. Text goes through the local Letters builder, which ignores its text, font
 * and size and always returns the same holed rectangle, so the text row's X and Y come from that
 * outline and only Height sets its Z.
 */
using System.Numerics;
using ThreeDCore.Core;
using Xunit;

namespace ThreeDCore.Tests;

public class PrimitivesTests
{
    /// <summary>
    /// Each row pairs a Primitive with its expected min and max corners. Fields left out fall back
    /// to defaults, so the bevel-only box expects 20 × 20 × 20.
    /// </summary>
    [Fact]
    public void Every_kind_builds_a_closed_solid_of_its_size()
    {
        // obdĺžnik 20×10 s dierou 4×4; diera ide v rovnakom smere ako obrys, o diere rozhodne vnorenie
        Mesh Letters(string text, string font, double size) => Primitives.Triangulate(new List<IList<Vector2>>
        {
            new List<Vector2> { new(-10, -5), new(10, -5), new(10, 5), new(-10, 5) },
            new List<Vector2> { new(-2, -2), new(2, -2), new(2, 2), new(-2, 2) },
        }, false);
        // A hexagon 13 across its flats reaches 13/√3 ≈ 7.51 at its corners along X, while Y stays
        // at ±6.5, as the bolt and nut rows expect.
        float hexX = 13 / MathF.Sqrt(3);
        // Worked bounds: the torus reaches 15 + 4 = 19 out and 2 × 4 = 8 high. The spring reaches
        // 10 + 1.2 = 11.2 out and about 5 turns × 5 pitch + 2 × 1.2 ≈ 27.4 high. The bolt is 20 +
        // 5.3 = 25.3 high.
        var table = new (Primitive p, Vector3 min, Vector3 max)[]
        {
            (new() { Kind = "box", Width = 30, Depth = 20, Height = 10 }, new(-15, -10, 0), new(15, 10, 10)),
            (new() { Kind = "box", Bevel = 3 }, new(-10, -10, 0), new(10, 10, 20)),
            (new() { Kind = "plane", Width = 60, Depth = 40 }, new(-30, -20, 0), new(30, 20, 1)),
            (new() { Kind = "sphere", Radius = 10 }, new(-10, -10, 0), new(10, 10, 20)),
            (new() { Kind = "cylinder", Radius = 6, Height = 20 }, new(-6, -6, 0), new(6, 6, 20)),
            (new() { Kind = "cone", Radius = 10, Radius2 = 0, Height = 20 }, new(-10, -10, 0), new(10, 10, 20)),
            (new() { Kind = "pyramid", Radius = 14, Height = 20, Segments = 4 }, new(-14, -14, 0), new(14, 14, 20)),
            (new() { Kind = "torus", Radius = 15, Radius2 = 4 }, new(-19, -19, 0), new(19, 19, 8)),
            (new() { Kind = "tube", Radius = 10, Radius2 = 7, Height = 20, Segments = 64 }, new(-10, -10, 0), new(10, 10, 20)),
            (new() { Kind = "spring", Radius = 10, Radius2 = 1.2, Pitch = 5, Turns = 5, Segments = 36 }, new(-11.2f, -11.2f, 0), new(11.2f, 11.2f, 27.39f)),
            (new() { Kind = "thread", Radius = 4, Pitch = 1.25, Height = 30, Segments = 48 }, new(-4, -4, 0), new(4, 4, 30)),
            (new() { Kind = "bolt", Radius = 4, Pitch = 1.25, Width = 13, Height = 20, Depth = 5.3, Segments = 48 }, new(-hexX, -6.5f, 0), new(hexX, 6.5f, 25.3f)),
            (new() { Kind = "nut", Radius = 4, Pitch = 1.25, Width = 13, Height = 6.8, Bevel = 0.2, Segments = 48 }, new(-hexX, -6.5f, 0), new(hexX, 6.5f, 6.8f)),
            (new() { Kind = "text", Text = "3D", FontId = "poppins-bold", Height = 3 }, new(-10, -5, 0), new(10, 5, 3)),
        };
        foreach (var (p, min, max) in table)
        {
            var m = Primitives.Build(p, Letters);
            var (lo, hi) = m.Bounds();
            Assert.True(m.Check().Closed, p.Kind + " is not closed");
            // Each corner may miss by up to 0.02 in distance, which absorbs faceting such as the
            // spring's 27.39 against 27.4.
            Assert.True(Vector3.Distance(lo, min) < 0.02f && Vector3.Distance(hi, max) < 0.02f, $"{p.Kind}: {lo} {hi}");
            Assert.True(m.VolumeAndArea().volume > 0, p.Kind + " faces inward");
        }
        // diera textu chýba v objeme: (200 - 16) × 3
        Assert.Equal(552, Primitives.Build(table[^1].p, Letters).VolumeAndArea().volume, 2);
    }
}
