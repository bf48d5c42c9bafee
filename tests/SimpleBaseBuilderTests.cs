using System;
using g4;
using Xunit;

public class SimpleBaseBuilderTests
{
    static readonly Frame3f Plane = new Frame3f(new Vector3f(0, 0, 0), new Vector3f(0, 0, 1));

    /// <summary>Small options (Height 6) with the one named option set so that it changes the base.</summary>
    static SimpleBaseBuilder.Options Opt(string option) => new SimpleBaseBuilder.Options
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
        Assert.Same(mesh, SimpleBaseBuilder.Build(mesh, Plane, Vector3d.AxisZ, Opt(option), out int[] bottomRing));
        BaseChecks.CheckSimple(mesh, scanVerts, bottomRing, option);
    }

    [Fact]
    public void BuildToNewMesh_AppendsCappedBase_AndSavesAsStl()
    {
        var mesh = TestMeshes.Dome();
        int scanVerts = mesh.VertexCount;
        Assert.Same(mesh, SimpleBaseBuilder.BuildToNewMesh(mesh, Plane, Vector3d.AxisZ, Opt(""), out int[] bottomRing));
        BaseChecks.CheckSimple(mesh, scanVerts, bottomRing, "");
        BaseChecks.CheckStl(mesh, (m, path) => SimpleBaseBuilder.SaveMeshAsSTL(m, path));
    }

    /// <summary>
    /// On a square rim the flat band from the top ring in to the restore ring pairs points side
    /// by side, so it folds nowhere.
    /// </summary>
    [Fact]
    public void SquareRim_RestoreBandDoesNotFold()
    {
        var mesh = TestMeshes.Box(new Vector3d(-10, -10, 0), new Vector3d(10, 10, 5));
        mesh.RemoveTriangle(0); mesh.RemoveTriangle(1); // open bottom: the rim is the square at z = 0
        SimpleBaseBuilder.Build(mesh, Plane, Vector3d.AxisZ, Opt(""), out _);
        BaseChecks.CheckFlatFacesUp(mesh, 0);
    }

    /// <summary>A small hole at the top of the scan: the base goes under the rim, not the hole.</summary>
    [Fact]
    public void ScanWithSmallHole_BaseGoesUnderTheRim()
    {
        var mesh = TestMeshes.Dome();
        mesh.RemoveTriangle(0);
        int scanVerts = mesh.VertexCount;
        SimpleBaseBuilder.Build(mesh, Plane, Vector3d.AxisZ, Opt(""), out _);
        Assert.True(BaseChecks.Radius(mesh, scanVerts, -6) > 7);
    }

    [Fact]
    public void ClosedMesh_HasNoRim_GivesNull()
    {
        Assert.Null(SimpleBaseBuilder.Build(TestMeshes.Dome(closed: true), Plane, Vector3d.AxisZ, Opt(""), out int[] ring));
        Assert.Null(ring);
        Assert.Null(SimpleBaseBuilder.BuildToNewMesh(TestMeshes.Dome(closed: true), Plane, Vector3d.AxisZ, Opt(""), out ring));
    }
}
