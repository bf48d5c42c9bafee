using g4;
using Xunit;
using static ImplicitShapes;

// SDFBlockout on a T inserted along -Z; its blockout is the 6 x 2 x 5 block under the
// bar. The map has 32 cells across, so the sides sit up to 0.1 out.
public class SDFBlockoutTests
{
    static readonly Vector3d Min = new Vector3d(-3, -1, 0), Max = new Vector3d(3, 1, 5);

    [Fact]
    public void Constructor_BuildsTheBlockout_SmoothingGrowsIt_RetentionShrinksIt_UnionAddsAMesh_RayCastingCounts()
    {
        DMesh3 t = T();
        var plain = new SDFBlockout(t, -Vector3d.AxisZ, 32);
        Assert.IsType<DirectionalBlockoutImplicit>(plain.BlockoutSDF);
        Assert.True(IsClosed(plain.BlockoutMesh));
        AssertBox(plain.BlockoutMesh.CachedBounds, Min, Max, 0.15);
        double volume = SignedVolume(plain.BlockoutMesh);
        Assert.InRange(volume, 59, 66);

        var smooth = new SDFBlockout(t, -Vector3d.AxisZ, 32, smoothingOffset: 0.5);
        Assert.True(IsClosed(smooth.BlockoutMesh));
        AssertBox(smooth.BlockoutMesh.CachedBounds, Min - new Vector3d(0.5, 0.5, 0.5), Max + new Vector3d(0.5, 0.5, 0.5), 0.15);
        Assert.True(SignedVolume(smooth.BlockoutMesh) > volume + 20);

        // The retention field is the distance to the blockout mesh, less 0.5.
        var kept = new SDFBlockout(t, -Vector3d.AxisZ, 32, retentionOffset: 0.5);
        Assert.Equal(-0.5, Assert.IsType<ImplicitOffset3d>(kept.BlockoutSDF).Offset);
        Assert.True(IsClosed(kept.BlockoutMesh));
        AssertBox(kept.BlockoutMesh.CachedBounds, Min + new Vector3d(0.5, 0.5, 0.5), Max - new Vector3d(0.5, 0.5, 0.5), 0.15);
        Assert.True(SignedVolume(kept.BlockoutMesh) < volume - 20);

        DMesh3 union = plain.UnionWithMesh(new DMesh3().AddBox(new Vector3d(4, -1, 0), new Vector3d(6, 1, 2)));
        Assert.True(IsClosed(union));
        AssertBox(union.CachedBounds, Min, new Vector3d(6, 1, 5), 0.15);
        Assert.InRange(SignedVolume(union) - volume, 7.5, 8.5);

        // Every one of the 32 x 32 rays from above meets the T, so all 31 x 31 cells are wrapped.
        var comparison = SDFBlockout.CompareWithRayCasting(t, -Vector3d.AxisZ, 32);
        Assert.Equal(plain.BlockoutMesh.TriangleCount, comparison.SDFTriangleCount);
        Assert.Equal(2 * 31 * 31, comparison.RayTriangleCount);
    }
}
