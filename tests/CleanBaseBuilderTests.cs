using System.Collections.Generic;
using g4;
using Xunit;

public class CleanBaseBuilderTests
{
    static readonly Frame3f Plane = new Frame3f(new Vector3f(0, 0, 0), new Vector3f(0, 0, 1));

    /// <summary>Small options (bottom 2 + 6 below the plane) with the one named option set.</summary>
    static CleanBaseBuilder.Options Opt(string option) => new CleanBaseBuilder.Options
    {
        ResampleCount = 24, WallBands = 2, ProjectionDistance = 2, BaseHeight = 6,
        UseBevel = option == "UseBevel", ExtendBaseForHollow = option == "ExtendBaseForHollow", HollowThickness = 1,
        BaseOffset = option == "BaseOffset" ? 2 : 0,
    };

    /// <summary>
    /// The base rules (BaseChecks) and each option's effect: the bevel ring, BevelHeight 2 below
    /// the bottom ring, is the lowest and the returned ring; the hollow extension drops the cap
    /// HollowThickness + 0.5 further; BaseOffset widens the walls by 2 beyond the base's open top;
    /// a removed floater's unused ids do not shift the returned ids.
    /// The base triangles are the band triangles: all but the cap (22 triangles on a 24-ring) and
    /// the hollow extension's band.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("UseBevel")]
    [InlineData("ExtendBaseForHollow")]
    [InlineData("BaseOffset")]
    [InlineData("floaterRemoved")]
    public void Build_AppendsCappedBase_AndReportsBaseTriangles(string option)
    {
        var mesh = TestMeshes.Dome(floaterRemoved: option == "floaterRemoved");
        int scanVerts = mesh.VertexCount, scanTris = mesh.TriangleCount;
        Assert.Same(mesh, CleanBaseBuilder.Build(mesh, Plane, Vector3d.AxisZ, Opt(option), out int[] bottomRing, out HashSet<int> baseTris));
        int[] topLoop = BaseChecks.Check(mesh, scanVerts, bottomRing, 24, option == "UseBevel" ? 10 : 8);
        Assert.Equal(option == "ExtendBaseForHollow" ? -9.5 : option == "UseBevel" ? -10 : -8, mesh.CachedBounds.Min.z, 4);
        double top = BaseChecks.Radius(mesh, topLoop), bottom = BaseChecks.Radius(mesh, scanVerts, -8);
        Assert.Equal(option == "BaseOffset" ? top + 2 : top, bottom, 1);

        foreach (int t in baseTris)
            Assert.True(mesh.IsTriangle(t) && mesh.GetTriangle(t).a >= scanVerts);
        Assert.Equal(22 + (option == "ExtendBaseForHollow" ? 48 : 0), mesh.TriangleCount - scanTris - baseTris.Count);

        if (option != "") return;
        var other = TestMeshes.Dome();
        CleanBaseBuilder.Build(other, Plane, Vector3d.AxisZ, Opt(option), out int[] ring);
        Assert.Equal(bottomRing, ring);
        Assert.Equal(mesh.TriangleCount, other.TriangleCount);
    }

    /// <summary>
    /// With BaseOffset on a square rim, each ring of the flat cap top starts beside the rim's
    /// start, so the cap top folds nowhere.
    /// </summary>
    [Fact]
    public void BaseOffset_SquareRim_CapTopDoesNotFold()
    {
        var mesh = TestMeshes.Box(new Vector3d(-10, -10, 0), new Vector3d(10, 10, 5));
        mesh.RemoveTriangle(0); mesh.RemoveTriangle(1); // open bottom: the rim is the square at z = 0
        CleanBaseBuilder.Build(mesh, Plane, Vector3d.AxisZ, Opt("BaseOffset"), out _);
        BaseChecks.CheckFlatFacesUp(mesh, -2);
    }

    /// <summary>A small hole at the top of the scan: the base goes under the rim, not the hole.</summary>
    [Fact]
    public void ScanWithSmallHole_BaseGoesUnderTheRim()
    {
        var mesh = TestMeshes.Dome();
        mesh.RemoveTriangle(0);
        int scanVerts = mesh.VertexCount;
        CleanBaseBuilder.Build(mesh, Plane, Vector3d.AxisZ, Opt(""), out _);
        Assert.True(BaseChecks.Radius(mesh, scanVerts, -8) > 9);
    }

    [Fact]
    public void ClosedMesh_HasNoRim_GivesNull()
    {
        Assert.Null(CleanBaseBuilder.Build(TestMeshes.Dome(closed: true), Plane, Vector3d.AxisZ, Opt(""), out int[] ring));
        Assert.Null(ring);
        Assert.Null(CleanBaseBuilder.Build(TestMeshes.Dome(closed: true), Plane, Vector3d.AxisZ, Opt(""), out ring, out var tris));
        Assert.Empty(tris);
    }
}
