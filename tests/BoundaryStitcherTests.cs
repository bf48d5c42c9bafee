using System;
using System.Linq;
using g4;
using Xunit;

public class BoundaryStitcherTests
{
    // A closed 1.2 x 0.9 x 1 block cut apart across x = 0.5: each half has its own vertices
    // along the cut.
    static DMesh3 Block() => CutMeshes.Extrude(CutMeshes.Grid(0, 0, 4, 3, 0.3, 0), 0, 1);

    static DMesh3 Half(double sign)
    {
        var cut = new MeshPlaneCut(Block(), new Vector3d(0.5, 0, 0), new Vector3d(sign, 0, 0));
        cut.Cut();
        return cut.Mesh;
    }

    static void AssertClosedWithoutDuplicates(DMesh3 m)
    {
        m.CheckValidity();
        Assert.Equal(0, new MeshBoundaryLoops(m).Count);
        var pts = m.VertexIndices().Select(m.GetVertex).ToList();
        for (int i = 0; i < pts.Count; i++)
            for (int j = i + 1; j < pts.Count; j++) Assert.True(pts[i].Distance(pts[j]) > 0.01);
        Assert.Equal(m.VertexCount - 1, m.VertexIndices().Last()); // compacted
    }

    [Fact]
    public void StitchMeshes_JoinsTwoHalvesIntoOneClosedMesh()
    {
        DMesh3 a = Half(1), b = Half(-1);
        int aV = a.VertexCount, bV = b.VertexCount, seam = new MeshBoundaryLoops(a).Loops[0].VertexCount;

        DMesh3 joined = BoundaryStitcher.StitchMeshes(a, b, 0.01);

        AssertClosedWithoutDuplicates(joined);
        Assert.Equal(aV + bV - seam, joined.VertexCount);
        Assert.Equal(a.TriangleCount + b.TriangleCount, joined.TriangleCount);
        Assert.Equal(1.2 * 0.9 * 2 + (1.2 + 0.9) * 2, CutMeshes.Area(joined), 9);
        Assert.Equal(aV, a.VertexCount); // inputs untouched
        Assert.Equal(bV, b.VertexCount);
        Assert.Single(new MeshBoundaryLoops(a).Loops);
    }

    [Fact]
    public void StitchMeshes_MovesEachSeamVertexForItsClosestPairOnly()
    {
        // A's seam gets an extra vertex 0.01 from a corner, so two A vertices pick the same B
        // corner; only the coincident pair acts and the corner stays where it is.
        DMesh3 a = Half(1), b = Half(-1);
        int[] seam = new MeshBoundaryLoops(a).Loops[0].Vertices;
        Vector3d corner = a.GetVertex(seam[0]);
        int e = a.FindEdge(seam[0], seam[1]);
        a.SplitEdge(e, out _, a.GetEdgeV(e).a == seam[0] ? 0.05 : 0.95);

        DMesh3 joined = BoundaryStitcher.StitchMeshes(a, b, 0.01);

        joined.CheckValidity();
        Assert.Contains(joined.VertexIndices(), v => joined.GetVertex(v).Distance(corner) < 1e-9);
    }

    [Fact]
    public void StitchMeshes_LeavesClosedOrDistantPartsApartAndRejectsNull()
    {
        Assert.Throws<ArgumentNullException>(() => BoundaryStitcher.StitchMeshes(null, Block()));
        Assert.Throws<ArgumentNullException>(() => BoundaryStitcher.StitchMeshes(Block(), null));

        // Two closed blocks: nothing to stitch, just both together.
        DMesh3 both = BoundaryStitcher.StitchMeshes(Block(), Block());
        Assert.Equal(2 * Block().TriangleCount, both.TriangleCount);

        // Halves 0.1 apart are farther than twice the tolerance: both seams stay open.
        DMesh3 b = Half(-1);
        foreach (int v in b.VertexIndices().ToList()) b.SetVertex(v, b.GetVertex(v) + new Vector3d(0.1, 0, 0));
        DMesh3 apart = BoundaryStitcher.StitchMeshes(Half(1), b, 0.01);
        Assert.Equal(2, new MeshBoundaryLoops(apart).Count);
        Assert.Equal(Half(1).VertexCount + b.VertexCount, apart.VertexCount);

        // A hole no wider than three tolerances is filled (0.3 across, tolerance 0.2).
        DMesh3 holed = Block();
        holed.RemoveTriangle(0);
        DMesh3 filled = BoundaryStitcher.StitchMeshes(holed, new DMesh3(), 0.2);
        filled.CheckValidity();
        Assert.Equal(0, new MeshBoundaryLoops(filled).Count);
        Assert.Single(new MeshBoundaryLoops(BoundaryStitcher.StitchMeshes(holed, new DMesh3(), 0.05)).Loops);
    }

    [Fact]
    public void CleanupMesh_WeldsTheDuplicatedSeamAndCompacts()
    {
        DMesh3 m = Half(1), b = Half(-1);
        int seam = new MeshBoundaryLoops(m).Loops[0].VertexCount, total = m.VertexCount + b.VertexCount;
        MeshEditor.Append(m, b);
        m.RemoveTriangle(0); // a gap in the ids for compacting to close
        BoundaryStitcher.CleanupMesh(m);

        m.CheckValidity();
        Assert.Equal(total - seam, m.VertexCount);
        Assert.Single(new MeshBoundaryLoops(m).Loops); // the one open triangle
        Assert.Equal(m.VertexCount - 1, m.VertexIndices().Last());
    }
}
