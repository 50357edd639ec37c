using System.Numerics;
using ThreeDCore.Core;
using Xunit;

namespace ThreeDCore.Tests;

public class FilletTests
{
    // L profil: podlaha 30×20×10 a stena 10×20×20 na jej konci, spojene prekrytim (ako Merge v sablonach)
    static Mesh LShape()
    {
        var m = Primitives.Box(30, 20, 10);
        m.Append(Primitives.Box(10, 20, 20), Matrix4x4.CreateTranslation(10, 0, 0));
        return m;
    }

    static float Nearest(Mesh m, Vector3 p) => m.Positions.Min(v => Vector3.Distance(v, p));

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    [InlineData(true, true)]
    public void Round_rounds_the_edges_asked_for_and_stays_closed(bool outer, bool inner)
    {
        var res = Fillet.Round(LShape(), 4, outer, inner, 0f, 120);

        Assert.True(res.Check().Closed);
        Assert.Equal(0, Fillet.LastUnbalanced);
        // vypukly roh podlahy (-15,-10,0): gula r = 4 ho odsunie o r(sqrt3 - 1) ~ 2.9 mm
        var convex = Nearest(res, new Vector3(-15, -10, 0));
        // vnutorny kut (5, y, 10): zaoblenie ho vyplni, povrch je od neho r(sqrt2 - 1) ~ 1.7 mm
        var concave = Nearest(res, new Vector3(5, 0, 10));
        if (outer) Assert.True(convex > 2f, $"convex {convex}"); else Assert.True(convex < 0.6f, $"convex {convex}");
        if (inner) Assert.True(concave > 1.2f, $"concave {concave}"); else Assert.True(concave < 0.6f, $"concave {concave}");
        // plochy steny ostavaju na mieste
        var (lo, hi) = res.Bounds();
        Assert.InRange(hi.X - lo.X, 29.4f, 30.6f);
        Assert.InRange(hi.Z - lo.Z, 19.4f, 20.6f);
    }

    [Fact]
    public void Round_counts_unbalanced_columns_of_an_open_mesh_and_empties_a_too_thin_one()
    {
        var open = Primitives.Box(20, 20, 20);
        open.Indices.RemoveRange(0, 6); // bez spodku
        Fillet.Round(open, 2, true, false, 0f, 60);
        Assert.True(Fillet.LastUnbalanced > 100);

        Assert.Equal(0, Fillet.Round(Primitives.Box(20, 20, 3), 2, true, false, 0f, 60).TriangleCount);
    }
}
