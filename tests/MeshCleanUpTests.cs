/*
 * Builds a closed capped cylinder, splits one upper edge so that a new vertex sits very close to
 * an existing one, and appends two floating pieces: a flat needle triangle and a separate
 * tetrahedron. After CleanupSliversAndFloaters runs with a threshold of 0.5, the test checks that
 * exactly one valid, closed component remains. Its triangle count must stay near the body's, and
 * no triangle may be tiny. Every vertex must still lie on a cap or on the radius-1 side.
 */
using System;
using System.Linq;
using ClipperG4Offset;
using g4;
using Xunit;

public class MeshCleanUpTests
{
    [Fact]
    public void CleanupSliversAndFloaters_DropsSliverAndFloaterAndKeepsTheBody()
    {
        // Body: a remeshed closed cylinder (radius 1, height 2) with one near-duplicate vertex.
        DMesh3 m = new CreateCylinder().MakeCappedCylinder(1, 1, 2, false, 16);
        int bodyTris = m.TriangleCount;
        int eid = m.EdgeIndices().First(e => m.GetVertex(m.GetEdgeV(e).a).y > 0.5);
        // A split parameter of 0.02 puts the new vertex very close to one end of the edge, which
        // creates thin triangles around it.
        Assert.Equal(MeshResult.Ok, m.SplitEdge(eid, out _, 0.02));
        // A floating needle triangle and a floating tetrahedron (4 triangles).
        int n0 = m.AppendVertex(new Vector3d(3, 1, 0)), n1 = m.AppendVertex(new Vector3d(4, 1, 0)), n2 = m.AppendVertex(new Vector3d(3.5, 1, 0.001));
        m.AppendTriangle(n0, n1, n2);
        int[] q = new[] { new Vector3d(0, 4, 0), new Vector3d(1, 4, 0), new Vector3d(0, 4, 1), new Vector3d(0, 5, 0) }.Select(m.AppendVertex).ToArray();
        m.AppendTriangle(q[0], q[2], q[1]); m.AppendTriangle(q[0], q[1], q[3]); m.AppendTriangle(q[1], q[2], q[3]); m.AppendTriangle(q[2], q[0], q[3]);

        new MeshCleanUp().CleanupSliversAndFloaters(m, 0.5);

        m.CheckValidity(false, FailMode.Throw);
        var cc = new MeshConnectedComponents(m);
        cc.FindConnectedT();
        Assert.Single(cc.Components);
        Assert.Empty(m.BoundaryEdgeIndices());
        // The margin of 10 lets the cleanup collapse the sliver edges without the body losing or
        // gaining much.
        Assert.InRange(m.TriangleCount, bodyTris - 10, bodyTris + 10);
        // The needle's area is 1 x 0.001 / 2 = 0.0005, well under this bound, so the test fails if
        // the needle survives.
        Assert.True(m.TriangleIndices().All(t => m.GetTriArea(t) > 0.005), "a sliver is left");
        AxisAlignedBox3d box = m.CachedBounds;
        Assert.Equal(0, box.Min.y, 6);
        Assert.Equal(2, box.Max.y, 6);
        foreach (int v in m.VertexIndices())
        {
            Vector3d p = m.GetVertex(v);
            double radial = Math.Sqrt(p.x * p.x + p.z * p.z);
            bool onCap = (Math.Abs(p.y) < 1e-6 || Math.Abs(p.y - 2) < 1e-6) && radial <= 1 + 1e-6;
            // A side vertex may drift at most 0.03 from radius 1, so any that moved inward or
            // outward is caught.
            Assert.True(onCap || Math.Abs(radial - 1) < 0.03, $"vertex {p} left the body's surface");
        }
    }
}
