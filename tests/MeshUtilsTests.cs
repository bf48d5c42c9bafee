/*
 * Checks that AppendVertices returns consecutive ids from an empty mesh. It also checks that
 * MergeInto copies a mesh with a hole in its vertex ids and ignores a null source. Finally it
 * checks that Combine returns a new mesh holding both inputs' triangles, copies a lone non-null
 * input and returns null when both are null.
 */
using System.Linq;
using ClipperG4Offset;
using g4;
using Xunit;

public class MeshUtilsTests
{
    [Fact]
    public void AppendMergeAndCombineKeepEveryPiece()
    {
        var mesh = MeshUtils.CreateEmptyMesh();
        int[] ids = MeshUtils.AppendVertices(mesh, new[] { new Vector3d(0, 0, 0), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0) });
        Assert.Equal(new[] { 0, 1, 2 }, ids);
        mesh.AppendTriangle(0, 1, 2);

        // The source has a gap in its vertex ids after a removal: the merge maps, not offsets.
        var box = TestMeshes.Box(new Vector3d(5, 5, 5), new Vector3d(6, 6, 6));
        var withGap = new DMesh3(box);
        // Passing true also drops vertex 0 once its triangles are gone, so id 0 is left unused in
        // the source.
        new MeshEditor(withGap).RemoveTriangles(withGap.VtxTrianglesItr(0).ToList(), true);
        MeshUtils.MergeInto(mesh, withGap);
        Assert.Equal(1 + withGap.TriangleCount, mesh.TriangleCount);
        Assert.Equal(3 + withGap.VertexCount, mesh.VertexCount);
        mesh.CheckValidity(true);

        // A null source must leave the target unchanged.
        MeshUtils.MergeInto(mesh, null);
        Assert.Equal(1 + withGap.TriangleCount, mesh.TriangleCount);

        var combined = MeshUtils.Combine(mesh, box);
        Assert.Equal(mesh.TriangleCount + box.TriangleCount, combined.TriangleCount);
        Assert.Equal(12, box.TriangleCount);
        Assert.NotSame(box, MeshUtils.Combine(null, box));
        Assert.Null(MeshUtils.Combine(null, null));
    }
}
