/*
 * Tests SimpleBaseBuilderV2 on the open dome from TestMeshes, whose rim lies in the z = 0 plane
 * given as Plane. Each test counts the dome's vertices before building, so that the checks can
 * tell scan vertices from the base's appended ones. Build and BuildToNewMesh both return the very
 * mesh they were given, grown in place. Further tests cover a small hole at the scan's top, a
 * removed floater's leftover ids, and a closed dome, which has no rim, so both calls give null.
 */
using System;
using g4;
using Xunit;

public class SimpleBaseBuilderV2Tests
{
    static readonly Frame3f Plane = new Frame3f(new Vector3f(0, 0, 0), new Vector3f(0, 0, 1));

    /// <summary>Small options (Height 6) with the one named option set so that it changes the base.</summary>
    static SimpleBaseBuilderV2.Options Opt(string option) => new SimpleBaseBuilderV2.Options
    {
        ResampleCount = 24, Bands = 2, SmoothIterations = 2, BaseWidth = 2, Height = 6,
        UseBevel = option == "UseBevel", ExtendBaseForHollow = option == "ExtendBaseForHollow", HollowThickness = 1,
        MinBridgeAngleDeg = option == "MinBridgeAngleDeg" ? 30 : 0, Top2DScale = option == "Top2DScale" ? 1.2 : 1,
    };

    [Theory]
    [InlineData("")]
    [InlineData("UseBevel")]
    [InlineData("ExtendBaseForHollow")]
    [InlineData("MinBridgeAngleDeg")]
    [InlineData("Top2DScale")]
    public void Build_AppendsCappedBaseToTheSameMesh(string option)
    {
        var mesh = TestMeshes.Dome();
        int scanVerts = mesh.VertexCount;
        Assert.Same(mesh, SimpleBaseBuilderV2.Build(mesh, Plane, Vector3d.AxisZ, Opt(option), out int[] bottomRing));
        BaseChecks.CheckSimple(mesh, scanVerts, bottomRing, option);
    }

    [Fact]
    public void BuildToNewMesh_AppendsCappedBase_AndSavesAsStl()
    {
        var mesh = TestMeshes.Dome();
        int scanVerts = mesh.VertexCount;
        Assert.Same(mesh, SimpleBaseBuilderV2.BuildToNewMesh(mesh, Plane, Vector3d.AxisZ, Opt(""), out int[] bottomRing));
        BaseChecks.CheckSimple(mesh, scanVerts, bottomRing, "");
        BaseChecks.CheckStl(mesh, (m, path) => SimpleBaseBuilderV2.SaveMeshAsSTL(m, path));

        // A removed floater's unused ids do not shift the returned ring.
        mesh = TestMeshes.Dome(floaterRemoved: true);
        // scanVerts from the plain dome still fits here, since the floater leaves no live vertex,
        // only unused ids.
        SimpleBaseBuilderV2.BuildToNewMesh(mesh, Plane, Vector3d.AxisZ, Opt(""), out bottomRing);
        BaseChecks.CheckSimple(mesh, scanVerts, bottomRing, "");
    }

    /// <summary>A small hole at the top of the scan: the base goes under the rim, not the hole.</summary>
    [Fact]
    public void ScanWithSmallHole_BaseGoesUnderTheRim()
    {
        var mesh = TestMeshes.Dome();
        mesh.RemoveTriangle(0);
        int scanVerts = mesh.VertexCount;
        SimpleBaseBuilderV2.Build(mesh, Plane, Vector3d.AxisZ, Opt(""), out _);
        // Removing triangle 0 opens the top fan, whose ring lies at radius 10 · sin 22.5° ≈ 3.8,
        // while the rim lies at 10. A radius above 7 at z = -6, Height 6 below the plane, so tells
        // a base under the rim from one under the hole.
        Assert.True(BaseChecks.Radius(mesh, scanVerts, -6) > 7);
    }

    [Fact]
    public void ClosedMesh_HasNoRim_GivesNull()
    {
        Assert.Null(SimpleBaseBuilderV2.Build(TestMeshes.Dome(closed: true), Plane, Vector3d.AxisZ, Opt(""), out int[] ring));
        Assert.Null(ring);
        Assert.Null(SimpleBaseBuilderV2.BuildToNewMesh(TestMeshes.Dome(closed: true), Plane, Vector3d.AxisZ, Opt(""), out ring));
    }
}
