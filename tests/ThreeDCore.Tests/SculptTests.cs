/*
 * Exercises Mesh.Refine and the Sculpt operations Push, Smooth and Simplify on a sphere of radius
 * 10 built by Ball. Roughness measures bumpiness as the standard deviation of vertex distances
 * from the origin divided by their mean. Push and Smooth results are compared with the input
 * vertex by vertex, which relies on both keeping the vertex order.
 */
using System.Numerics;
using ThreeDCore.Core;
using Xunit;

namespace ThreeDCore.Tests;

public class SculptTests
{
    // gula r = 10 z jemne rozdelenej kocky; noise > 0 ju zdrsni
    static Mesh Ball(float noise)
    {
        // The later checks need more than 4000 triangles from this refinement; the face map it
        // returns is not used.
        var m = Primitives.Box(2, 2, 2).Refine(0.15f, 100000, out _);
        // The seed is fixed, so the noisy sphere and its roughness ratio are the same on every
        // run.
        var rnd = new Random(7);
        for (int i = 0; i < m.Positions.Count; i++)
            m.Positions[i] = Vector3.Normalize(m.Positions[i] - Vector3.UnitZ) * 10 * (1 + noise * (float)(rnd.NextDouble() - 0.5));
        return m;
    }

    static double Roughness(Mesh m)
    {
        var r = m.Positions.Select(p => (double)p.Length()).ToList();
        double mean = r.Average();
        return Math.Sqrt(r.Average(x => (x - mean) * (x - mean))) / mean;
    }

    [Fact]
    public void Refine_maps_triangles_past_a_collapsed_one_and_keeps_extruders_where_a_t_junction_splits()
    {
        // a collapsed triangle first, then a triangle whose long edge has the other two's shared corner (1,1) on it
        var m = new Mesh { FaceExtruder = [9, 1, 2, 3] };
        m.Positions.AddRange([new(0, 0, 0), new(2, 0, 0), new(0, 2, 0), new(2, 2, 0), new(1, 1, 0)]);
        // Face 0 repeats vertex 0. Vertex 4 at (1,1) is the midpoint of face 1's edge from (2,0)
        // to (0,2) and a corner of faces 2 and 3.
        m.Indices.AddRange([0, 0, 1, 0, 1, 2, 1, 3, 4, 4, 3, 2]);
        // The expected map shows face 0 dropped, face 1 split in two at the T-junction, and faces
        // 2 and 3 kept. FaceExtruder holds each face's own index for faces 1 to 3, so the
        // extruders come out equal to the map and the 9 is gone.
        var fine = m.Refine(10, 1000, out var map);
        Assert.Equal([1, 1, 2, 3], map);
        Assert.Equal([1, 1, 2, 3], fine.FaceExtruder);
    }

    [Fact]
    public void Push_moves_only_vertices_near_the_centre_along_the_normal()
    {
        var m = Ball(0);
        var top = new Vector3(0, 0, 10);
        // The brush sits at the top pole with normal +Z, radius 3 and amount -1.5, so the centre
        // vertex goes from Z 10 to about 8.5. The final check takes the lowest Z among vertices
        // within √0.5 of the axis, with 99 standing in for all others.
        var res = Sculpt.Push(m, top, Vector3.UnitZ, 3, -1.5);

        Assert.Equal(m.Positions.Count, res.Positions.Count);
        Assert.Equal(res.Positions.Count, res.Normals.Count);
        for (int i = 0; i < m.Positions.Count; i++)
        {
            var d = Vector3.Distance(m.Positions[i], top);
            var moved = res.Positions[i] - m.Positions[i];
            // Vertices at distance 3 or more must not move at all; those inside may only move
            // straight down, with no sideways drift.
            if (d >= 3) Assert.Equal(Vector3.Zero, moved);
            else Assert.True(moved.Z < 0 && MathF.Abs(moved.X) + MathF.Abs(moved.Y) < 1e-5f);
        }
        // najhlbsie sa vtlaci stred stetca
        Assert.InRange(res.Positions.Min(p => p.Z > 0 && p.X * p.X + p.Y * p.Y < 0.5f ? p.Z : 99), 8.4f, 8.8f);
    }

    [Fact]
    public void Smooth_reduces_the_roughness_of_a_noisy_sphere_and_keeps_it_closed()
    {
        var m = Ball(0.1f);
        // A null region smooths every vertex; the next call limits smoothing to vertex 0.
        var res = Sculpt.Smooth(m, 2, 0.5, null);

        Assert.True(Roughness(res) < Roughness(m) / 2, $"{Roughness(m)} -> {Roughness(res)}");
        Assert.True(res.Check().Closed);
        // oblast: hybu sa len vybrane vrcholy
        var region = Sculpt.Smooth(m, 2, 0.5, new HashSet<int> { 0 });
        // This is exact equality: every vertex except 0 must be bit-for-bit unchanged.
        Assert.Equal(m.Positions.Count - 1, Enumerable.Range(0, m.Positions.Count).Count(i => region.Positions[i] == m.Positions[i]));
    }

    [Fact]
    public void Simplify_reaches_about_the_target_and_stays_closed()
    {
        var m = Ball(0);
        Assert.True(m.TriangleCount > 4000);
        var res = Sculpt.Simplify(m, 600);

        // The result must not go over 600 triangles and may fall at most 40 below it.
        Assert.InRange(res.TriangleCount, 560, 600);
        Assert.True(res.Check().Closed);
        // tvar ostava gulou
        Assert.All(res.Positions, p => Assert.InRange(p.Length(), 9f, 10.3f));
    }
}
