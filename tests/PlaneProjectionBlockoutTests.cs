using System;
using System.Linq;
using g4;
using Xunit;

public class PlaneProjectionBlockoutTests
{
    [Fact]
    public void FirstHitsFromAbovePointCloudOnTheDome()
    {
        var dome = TestMeshes.Dome(10, 6, 32);
        var cloud = PlaneProjectionBlockout.CreatePlaneProjectionBlockout(dome, Vector3d.AxisZ, 20, 2.0);
        Assert.Equal(0, cloud.TriangleCount);
        Assert.True(cloud.VertexCount > 40);
        foreach (int v in cloud.VertexIndices())
        {
            Vector3d p = cloud.GetVertex(v);
            // Seen from +Z, the first hit is on the dome's outer surface: about radius 10 from its
            // centre, and never below the rim.
            Assert.InRange(p.Length, 9.0, 10.01);
            Assert.True(p.z >= -1e-9);
        }
        // Moved off the origin, the grid and the plane follow the dome.
        var off = new Vector3d(30, -20, 40);
        var away = TestMeshes.Dome(10, 6, 32);
        foreach (int v in away.VertexIndices().ToList()) away.SetVertex(v, away.GetVertex(v) + off);
        var moved = PlaneProjectionBlockout.CreatePlaneProjectionBlockout(away, Vector3d.AxisZ, 20, 2.0);
        Assert.True(moved.VertexCount > 40);
        Assert.All(moved.VertexIndices().Select(moved.GetVertex), p => Assert.InRange((p - off).Length, 9.0, 10.01));
        // Looking along X instead only sees the side facing +X.
        var side = PlaneProjectionBlockout.CreatePlaneProjectionBlockout(dome, Vector3d.AxisX, 20, 2.0);
        Assert.True(side.VertexCount > 0);
        Assert.All(side.VertexIndices().Select(side.GetVertex), p => Assert.True(p.x >= -1e-6));
    }
}
