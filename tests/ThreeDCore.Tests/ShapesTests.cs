/*
 * Checks every model template and the Shapes builders. The theory builds each template from its
 * defaults, with a TextBuilder that makes one flat square per character. It then requires named,
 * closed, outward-facing parts whose combined extent is plausible. The facts test Plate, Lathe,
 * LoftX and Gear against sizes and volumes computed by hand.
 */
using System.Numerics;
using ThreeDCore.Core;
using Xunit;

namespace ThreeDCore.Tests;

public class ShapesTests
{
    // skutocny TextBuilder je v aplikacii; tu plochy stvorec na kazdy znak
    static readonly TemplateContext Ctx = new()
    {
        TextBuilder = (text, font, size) =>
        {
            var contours = new List<IList<Vector2>>();
            float s = (float)size;
            // Character i fills x from i·s to i·s + 0.8s and y from 0 to s; at size 10, "AB" gives
            // squares at x 0 to 8 and 10 to 18.
            for (int i = 0; i < text.Length; i++)
                contours.Add(new List<Vector2> { new(i * s, 0), new(i * s + s * 0.8f, 0), new(i * s + s * 0.8f, s), new(i * s, s) });
            return Primitives.Triangulate(contours, false);
        },
    };

    /// <summary>
    /// One theory case per template, passed by Id, so a failing case names its template.
    /// </summary>
    public static IEnumerable<object[]> Templates => ModelTemplates.All.Select(t => new object[] { t.Id });

    [Theory]
    [MemberData(nameof(Templates))]
    public void Every_template_builds_named_closed_parts_of_plausible_size(string id)
    {
        var t = ModelTemplates.Find(id);
        var parts = t.Build(t.Defaults(), t.TextDefaults(), Ctx);

        Assert.NotEmpty(parts);
        Assert.Contains(t.Category, ModelTemplates.Categories);
        var lo = new Vector3(float.MaxValue); var hi = new Vector3(float.MinValue);
        foreach (var p in parts)
        {
            Assert.False(string.IsNullOrWhiteSpace(p.Name));
            Assert.True(p.Mesh.TriangleCount > 0, p.Name);
            var check = p.Mesh.Check();
            Assert.True(check.Closed, $"{p.Name}: open {check.OpenEdges}, bad {check.BadEdges}");
            Assert.True(p.Mesh.VolumeAndArea().volume > 0, p.Name);
            // Parent is -1 for a root, or the index of another part in the same list.
            Assert.InRange(p.Parent, -1, parts.Count - 1);
            // casti s rodicom maju Position relativne k nemu; velkost celku sa meria z korenovych a ich priamych deti
            var off = p.Position + (p.Parent >= 0 ? parts[p.Parent].Position : Vector3.Zero);
            var (a, b) = p.Mesh.Bounds();
            lo = Vector3.Min(lo, a + off); hi = Vector3.Max(hi, b + off);
        }
        var size = hi - lo;
        // The largest side of the combined box must lie between 40 and 130.
        Assert.InRange(MathF.Max(size.X, MathF.Max(size.Y, size.Z)), 40f, 130f);
        if (id == "keychain") Assert.Contains(parts, p => p.Name == "Text");
    }

    [Fact]
    public void Plate_puts_the_outline_in_its_plane_with_holes_and_lathe_and_loft_close_their_ends()
    {
        // The 20 × 50 outline is 5 thick, with a 24-segment hole of radius 2 at (10, 25). The
        // hole's area is 12 × 4 × sin 15° ≈ 12.42, just under 4π ≈ 12.57, so the volume is about
        // 5000 − 62.1 ≈ 4937.9. That lies between 5000 − 20π − 2 and the bound that uses 0.95 of
        // the hole.
        var hook = Shapes.Plate(new() { new(0, 0), new(20, 0), new(20, 50), new(0, 50) }, 5, "yz", new() { Shapes.Circle(10, 25, 2, 24, true) });
        var (lo, hi) = hook.Bounds();
        // In the yz plane the outline's x becomes Y and its y becomes Z, and the thickness spreads
        // ±2.5 along X.
        Assert.Equal(new Vector3(-2.5f, 0, 0), lo);
        Assert.Equal(new Vector3(2.5f, 20, 50), hi);
        // diera: 20*50*5 minus valec r = 2 cez celu hrubku
        Assert.InRange(hook.VolumeAndArea().volume, 5000 - 5 * MathF.PI * 4 - 2, 5000 - 5 * MathF.PI * 4 * 0.95);
        Assert.True(hook.Check().Closed);

        // A straight profile at radius 10 from height 0 to 20, turned with 48 segments, gives a
        // cylinder with closed ends.
        var cup = Shapes.Lathe(new Vector2[] { new(10, 0), new(10, 20) }, 48);
        Assert.True(cup.Check().Closed);
        // Forty-eight facets keep about 99.7 % of the circle's area, so the volume lands just
        // under 2000π ≈ 6283 and above 99 % of it.
        Assert.InRange(cup.VolumeAndArea().volume, 0.99 * MathF.PI * 100 * 20, MathF.PI * 100 * 20);

        // LoftX s palubou: spodna polovica elipsy, rovna paluba vo vyske stredu
        var hull = Shapes.LoftX(new[] { new Shapes.Section(-10, 20, 10, 0, 8), new Shapes.Section(10, 20, 10, 0, 8) }, 32, true);
        (lo, hi) = hull.Bounds();
        // The deck caps the hull at Z 8, and the lower half of the section reaches down to 3,
        // which is 5 below it.
        Assert.Equal(8, hi.Z, 3);
        Assert.Equal(3, lo.Z, 3);
        Assert.True(hull.Check().Closed);
    }

    [Fact]
    public void Gear_has_the_teeth_and_diameters_of_its_module()
    {
        // The gear has 20 teeth of module 2 and is 6 high, and the 5 gives the bore of radius 2.5
        // checked below. The tip diameter is 2 × (20 + 2) = 44, which the X width must match
        // within 0.5.
        var g = Shapes.Gear(20, 2, 6, 5);
        var (lo, hi) = g.Bounds();
        Assert.Equal(44, hi.X - lo.X, 0.5f);
        Assert.Equal(0, lo.Z, 3);
        Assert.Equal(6, hi.Z, 3);
        Assert.True(g.Check().Closed);
        // diera na hriadel: nic blizsie ako 2.5 od osi; paty zubov na polomere 20 - 2.5
        var radial = g.Positions.Select(p => new Vector2(p.X, p.Y).Length()).ToList();
        Assert.Equal(2.5f, radial.Min(), 2);
        // 20 zubov, na kazdom dva body hlavovej kruznice r = 22, hore aj dole
        Assert.Equal(20 * 2 * 2, radial.Count(r => MathF.Abs(r - 22) < 0.01f));
        // Keeping only radii above 10 leaves out the bore. The smallest remaining radius is the
        // tooth root at 20 − 1.25 × 2 = 17.5.
        Assert.InRange(radial.Where(r => r > 10).Min(), 17.4f, 17.6f);
    }
}
