using System;
using System.Linq;
using DorveFen.CAD;
using g4;
using Xunit;

/// <summary>Small meshes for the cutting tests: flat grids, an L-shaped letter and prisms.</summary>
static class CutMeshes
{
    /// <summary>A flat grid of nx by ny squares of side h at height z, facing +Z.</summary>
    public static DMesh3 Grid(double x0, double y0, int nx, int ny, double h, double z)
    {
        var m = new DMesh3();
        for (int j = 0; j <= ny; j++)
            for (int i = 0; i <= nx; i++) m.AppendVertex(new Vector3d(x0 + i * h, y0 + j * h, z));
        for (int j = 0; j < ny; j++)
            for (int i = 0; i < nx; i++)
            {
                int a = j * (nx + 1) + i;
                m.AppendTriangle(a, a + 1, a + nx + 2);
                m.AppendTriangle(a, a + nx + 2, a + nx + 1);
            }
        return m;
    }

    /// <summary>An L, 2 wide and 3 tall with bars 0.6 thick (area 2.64, outline 10), facing +Z.</summary>
    public static DMesh3 LetterL()
    {
        var m = new DMesh3();
        foreach (var (x, y) in new[] { (0.0, 0.0), (2, 0), (2, 0.6), (0.6, 0.6), (0.6, 3), (0, 3) })
            m.AppendVertex(new Vector3d(x, y, 0));
        for (int i = 1; i < 5; i++) m.AppendTriangle(0, i, i + 1);
        return m;
    }

    /// <summary>The closed solid swept by a flat +Z mesh from z0 up to z1, facing outward.</summary>
    public static DMesh3 Extrude(DMesh3 flat, double z0, double z1)
    {
        var m = new DMesh3();
        int n = flat.VertexCount;
        foreach (double z in new[] { z0, z1 })
            foreach (int v in flat.VertexIndices())
                m.AppendVertex(new Vector3d(flat.GetVertex(v).x, flat.GetVertex(v).y, z));
        foreach (int t in flat.TriangleIndices())
        {
            Index3i tri = flat.GetTriangle(t);
            m.AppendTriangle(tri.a, tri.c, tri.b);
            m.AppendTriangle(tri.a + n, tri.b + n, tri.c + n);
        }
        foreach (var loop in new MeshBoundaryLoops(flat).Loops)
            for (int i = 0; i < loop.VertexCount; i++)
            {
                int a = loop.Vertices[i], b = loop.Vertices[(i + 1) % loop.VertexCount];
                m.AppendTriangle(a, b, b + n);
                m.AppendTriangle(a, b + n, a + n);
            }
        return m;
    }

    public static double Area(DMesh3 m) => m.TriangleIndices().Sum(m.GetTriArea);

    public static Vector3d[] BoundaryPoints(DMesh3 m) =>
        MeshIterators.BoundaryVertices(m).Select(m.GetVertex).ToArray();
}

public class TextPlaneCutBooleanTests
{
    const double PlateZ = 1, LetterArea = 2.64, LetterOutline = 10;

    // As MiniLabel sets it up: the letter stands from z 0 to 2 through the plate at its mid
    // height, and the box runs from the plate's plane downward; its top is the plate's grid.
    static TextPlaneCutBoolean MakeOp(bool stitch)
    {
        var plate = CutMeshes.Grid(-0.55, -0.53, 10, 13, 0.3, PlateZ);
        return new TextPlaneCutBoolean
        {
            TextMesh = CutMeshes.Extrude(CutMeshes.LetterL(), 0, 2),
            BoxMesh = CutMeshes.Extrude(plate, PlateZ - 4, PlateZ),
            PlaneMesh = plate,
            VertexSnapTol = 1e-5,
            UseEdgeStitching = stitch,
        };
    }

    static void CheckParts(TextPlaneCutBoolean op)
    {
        // The letter above the plane only, open along the plane: its top and the upper half of
        // its walls.
        DMesh3 top = op.TopTextMesh;
        Assert.All(top.VertexIndices(), v => Assert.True(top.GetVertex(v).z >= PlateZ - 1e-9));
        Assert.Single(new MeshBoundaryLoops(top).Loops);
        Assert.All(CutMeshes.BoundaryPoints(top), p => Assert.Equal(PlateZ, p.z, 9));
        Assert.Equal(LetterArea + LetterOutline * (2 - PlateZ), CutMeshes.Area(top), 6);

        // The plate less the letter's footprint, its outer edge intact (the full 13.8 around).
        DMesh3 plate = op.CutPlaneMesh;
        Assert.Equal(3.0 * 3.9 - LetterArea, CutMeshes.Area(plate), 6);
        var loops = new MeshBoundaryLoops(plate).Loops;
        Assert.Equal(2, loops.Count);
        double outer = loops.Max(l => l.Edges.Sum(e =>
            plate.GetVertex(plate.GetEdgeV(e).a).Distance(plate.GetVertex(plate.GetEdgeV(e).b))));
        Assert.Equal(13.8, outer, 6);
    }

    [Fact]
    public void Compute_CutsTextAndPlateAndStitchesThem()
    {
        var op = MakeOp(true);
        Assert.True(op.Compute());
        CheckParts(op);

        // One valid mesh holding both parts, welded along the letter's outline: only the plate's
        // outer edge stays open.
        DMesh3 result = op.Result;
        result.CheckValidity();
        Assert.Equal(op.TopTextMesh.TriangleCount + op.CutPlaneMesh.TriangleCount, result.TriangleCount);
        Assert.Equal(op.TopTextMesh.VertexCount + op.CutPlaneMesh.VertexCount - CutMeshes.BoundaryPoints(op.TopTextMesh).Length,
            result.VertexCount);
        Assert.Single(new MeshBoundaryLoops(result).Loops);
    }

    [Fact]
    public void Compute_StitchesWhenBoxTopAndPlateAreMeshedDifferently()
    {
        // As in MiniLabel, the box's top is meshed on its own, so the cut points along the text
        // and along the plate's opening mostly differ; the zero-width gaps between them get filled.
        var op = MakeOp(true);
        op.BoxMesh = CutMeshes.Extrude(CutMeshes.Grid(-0.61, -0.49, 8, 11, 0.37, PlateZ), PlateZ - 4, PlateZ);
        Assert.True(op.Compute());
        CheckParts(op);

        DMesh3 result = op.Result;
        result.CheckValidity();
        var loop = Assert.Single(new MeshBoundaryLoops(result).Loops);
        Assert.All(loop.Vertices.Select(result.GetVertex), p => Assert.True(p.x < -0.5 || p.x > 2.4 || p.y < -0.5 || p.y > 3.3));
        Assert.Equal(CutMeshes.Area(op.TopTextMesh) + CutMeshes.Area(op.CutPlaneMesh), CutMeshes.Area(result), 6);
    }

    [Fact]
    public void Compute_WithoutStitching_MatchesTheCutVerticesOfBothParts()
    {
        var op = MakeOp(false);
        Assert.True(op.Compute());
        CheckParts(op);

        // Both parts side by side, unwelded, with a vertex of each at every point of the cut.
        DMesh3 result = op.Result;
        result.CheckValidity();
        Assert.Equal(op.TopTextMesh.VertexCount + op.CutPlaneMesh.VertexCount, result.VertexCount);
        Assert.Equal(3, new MeshBoundaryLoops(result).Count);
        var text = CutMeshes.BoundaryPoints(op.TopTextMesh);
        var hole = CutMeshes.BoundaryPoints(op.CutPlaneMesh).Where(p => p.x > -0.5 && p.x < 2.4 && p.y > -0.5 && p.y < 3.3).ToArray();
        Assert.Equal(text.Length, hole.Length);
        Assert.All(text, p => Assert.Contains(hole, q => q.Distance(p) < 1e-5));
    }

    [Fact]
    public void ComputeWithPlaneCut_KeepsThePlateBehindThePlane()
    {
        var op = MakeOp(true);
        op.PlaneOrigin = new Vector3d(1.3, 0, 0);
        op.PlaneNormal = new Vector3d(0, 2, 0).Cross(new Vector3d(0, 0, 1)); // +X, not unit
        Assert.True(op.ComputeWithPlaneCut());

        Assert.Equal(LetterArea + LetterOutline * (2 - PlateZ), CutMeshes.Area(op.TopTextMesh), 6);
        DMesh3 plate = op.CutPlaneMesh;
        Assert.All(plate.VertexIndices(), v => Assert.True(plate.GetVertex(v).x <= 1.3 + 1e-9));
        Assert.Equal((1.3 + 0.55) * 3.9, CutMeshes.Area(plate), 6);
        op.Result.CheckValidity();
        Assert.Equal(op.TopTextMesh.TriangleCount + plate.TriangleCount, op.Result.TriangleCount);
    }

    [Fact]
    public void Compute_RejectsMissingMeshesAndZeroNormal()
    {
        var op = MakeOp(true);
        op.BoxMesh = null;
        Assert.False(op.Compute());
        Assert.False(op.ComputeWithPlaneCut());
        Assert.Null(op.Result);

        op = MakeOp(true);
        op.PlaneNormal = Vector3d.Zero;
        Assert.False(op.ComputeWithPlaneCut());
        Assert.Null(op.Result);
    }
}
