/*
 * Checks that CreateCylinder.MakeCappedCylinder gives a valid closed mesh for a cylinder and a
 * cone around the Y axis from y = 0 to y = h, and that this mesh faces outward, keeps its vertices
 * on the caps or the faceted side, keeps both rims near full polygon length and has mostly edges
 * 0.25 to 0.5 long. With bHole the same shape must face inward and have one boundary loop; the
 * helpers here measure signed volume, surface membership and rim length.
 */
using System;
using System.Linq;
using ClipperG4Offset;
using g4;
using Xunit;

public class CreateCylinderTests
{
    const int Slices = 16;

    /// <summary>
    /// Sums a·(b×c)/6 over all triangles, the volumes of the tetrahedra they form with the origin;
    /// for a closed mesh this is the enclosed volume, positive when the triangles wind outward and
    /// negative when they wind inward.
    /// </summary>
    static double SignedVolume(DMesh3 m) => m.TriangleIndices().Sum(t =>
    {
        Index3i tri = m.GetTriangle(t);
        return m.GetVertex(tri.a).Dot(m.GetVertex(tri.b).Cross(m.GetVertex(tri.c))) / 6.0;
    });

    /// <summary>Every vertex lies on a cap disc or on the faceted side of the cone.</summary>
    static void AssertOnSurface(DMesh3 m, double r0, double r1, double h)
    {
        // A side face of a 16-slice cone is a chord whose midpoint lies r·cos(π/16), about 0.981r,
        // from the axis; facet is the fraction 1 - cos(π/16) by which a side vertex may fall
        // inside radius r.
        double facet = 1 - Math.Cos(Math.PI / Slices);
        foreach (int v in m.VertexIndices())
        {
            Vector3d p = m.GetVertex(v);
            // Radius is measured in the XZ plane because the axis is Y; r is the cone's radius at
            // the vertex height, taken linearly from r0 at y = 0 to r1 at y = h, so on the
            // 1.2/0.5/1.5 cone a vertex at y = 0.75 has r = 0.85.
            double radial = Math.Sqrt(p.x * p.x + p.z * p.z), r = r0 + (r1 - r0) * p.y / h;
            bool onCap = (Math.Abs(p.y) < 1e-6 && radial <= r0 + 1e-6) || (Math.Abs(p.y - h) < 1e-6 && radial <= r1 + 1e-6);
            bool onSide = p.y > -1e-6 && p.y < h + 1e-6 && radial <= r + 1e-6 && radial >= r * (1 - facet) - 1e-6;
            Assert.True(onCap || onSide, $"vertex {p} is off the surface");
        }
    }

    /// <summary>Total length of the edges running along the rim circle at height y.</summary>
    static double RimLength(DMesh3 m, double y, double r)
    {
        // A rim vertex sits at height y and no nearer the axis than a chord midpoint, r·cos(π/16);
        // only edges with both ends placed like this are summed, so cap edges running further in
        // are left out.
        bool onRim(Vector3d p) => Math.Abs(p.y - y) < 1e-6 && Math.Sqrt(p.x * p.x + p.z * p.z) >= r * Math.Cos(Math.PI / Slices) - 1e-6;
        return m.EdgeIndices().Select(m.GetEdgeV)
            .Where(ev => onRim(m.GetVertex(ev.a)) && onRim(m.GetVertex(ev.b)))
            .Sum(ev => m.GetVertex(ev.a).Distance(m.GetVertex(ev.b)));
    }

    [Theory]
    [InlineData(1.0, 1.0, 2.0)]   // cylinder
    [InlineData(1.2, 0.5, 1.5)]   // cone
    public void Solid_IsClosedOutwardOnItsSurfaceWithSharpRims(double r0, double r1, double h)
    {
        DMesh3 m = new CreateCylinder().MakeCappedCylinder(r0, r1, h, false, Slices);

        m.CheckValidity(false, FailMode.Throw);
        Assert.Empty(m.BoundaryEdgeIndices());
        Assert.True(SignedVolume(m) > 0);
        AssertOnSurface(m, r0, r1, h);
        AxisAlignedBox3d box = m.CachedBounds;
        Assert.Equal(0, box.Min.y, 6);
        Assert.Equal(h, box.Max.y, 6);
        // A regular 16-gon of circumradius r has perimeter 2·16·r·sin(π/16), about 6.243r, giving
        // 6.243 for r = 1 and 7.49 for r = 1.2.
        double perimeter(double r) => 2 * Slices * r * Math.Sin(Math.PI / Slices);
        // Collapses along a short rim may drop rim vertices, which shortens the polygon a little.
        Assert.InRange(RimLength(m, 0, r0), 0.97 * perimeter(r0), perimeter(r0) + 1e-6);
        Assert.InRange(RimLength(m, h, r1), 0.97 * perimeter(r1), perimeter(r1) + 1e-6);
        var lengths = m.EdgeIndices().Select(e => { var ev = m.GetEdgeV(e); return m.GetVertex(ev.a).Distance(m.GetVertex(ev.b)); }).ToList();
        // This is the fraction of all edges whose length lies in [0.25, 0.5], with 1e-9 slack at
        // both ends.
        double inBand = lengths.Count(l => l >= 0.25 - 1e-9 && l <= 0.5 + 1e-9) / (double)lengths.Count;
        Assert.True(inBand > 0.8, $"only {inBand:P0} of the edges are 0.25-0.5 long");
    }

    [Fact]
    public void Hole_FacesInwardWithOneOpening()
    {
        DMesh3 m = new CreateCylinder().MakeCappedCylinder(1, 1, 2, false, Slices, bHole: true);

        m.CheckValidity(false, FailMode.Throw);
        // With bHole the triangles must wind inward, so the summed volume is negative; the one
        // boundary loop is the opening.
        Assert.True(SignedVolume(m) < 0);
        Assert.Single(new MeshBoundaryLoops(m).Loops);
        AssertOnSurface(m, 1, 1, 2);
    }
}
