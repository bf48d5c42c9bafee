/*
 * Tests SimpleBaseBuilderV3, driven here only through BuildToNewMesh, on the open dome from
 * TestMeshes with its rim in the z = 0 plane. The theory builds once per named option and, besides
 * checking the base, writes the result as STL. The other tests cover a hole at the scan's top and
 * a closed dome, which has no rim and gives null with a null ring.
 */
using System;
using g4;
using Xunit;

public class SimpleBaseBuilderV3Tests
{
    static readonly Frame3f Plane = new Frame3f(new Vector3f(0, 0, 0), new Vector3f(0, 0, 1));

    /// <summary>Small options (Height 6) with the one named option set so that it changes the base.</summary>
    static SimpleBaseBuilderV3.Options Opt(string option) => new SimpleBaseBuilderV3.Options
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
    public void BuildToNewMesh_AppendsCappedBaseToTheSameMesh_AndSavesAsStl(string option)
    {
        var mesh = TestMeshes.Dome();
        int scanVerts = mesh.VertexCount;
        // The same mesh object comes back, so the vertices counted beforehand are the scan's and
        // every later one belongs to the base.
        Assert.Same(mesh, SimpleBaseBuilderV3.BuildToNewMesh(mesh, Plane, Vector3d.AxisZ, Opt(option), out int[] bottomRing));
        BaseChecks.CheckSimple(mesh, scanVerts, bottomRing, option);
        BaseChecks.CheckStl(mesh, (m, path) => SimpleBaseBuilderV3.SaveMeshAsSTL(m, path));
    }

    /// <summary>A small hole at the top of the scan: the base goes under the rim, not the hole.</summary>
    [Fact]
    public void ScanWithSmallHole_BaseGoesUnderTheRim()
    {
        var mesh = TestMeshes.Dome();
        mesh.RemoveTriangle(0);
        int scanVerts = mesh.VertexCount;
        SimpleBaseBuilderV3.BuildToNewMesh(mesh, Plane, Vector3d.AxisZ, Opt(""), out _);
        Assert.True(BaseChecks.Radius(mesh, scanVerts, -6) > 7);
    }

    [Fact]
    public void ClosedMesh_HasNoRim_GivesNull()
    {
        Assert.Null(SimpleBaseBuilderV3.BuildToNewMesh(TestMeshes.Dome(closed: true), Plane, Vector3d.AxisZ, Opt(""), out int[] ring));
        Assert.Null(ring);
    }
}
