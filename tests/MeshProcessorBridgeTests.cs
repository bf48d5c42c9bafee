using System;
using System.Collections.Generic;
using System.Linq;
using g4;
using Xunit;

public class MeshProcessorBridgeTests
{
    /// <summary>
    /// Appends an open half-sphere facing outward, its rim (slices vertices) at height yRim and
    /// its pole at yRim + dir * radius.
    /// </summary>
    static void AddDome(DMesh3 m, double yRim, double dir, int slices = 16, int rings = 4, double radius = 1)
    {
        var center = new Vector3d(0, yRim, 0);
        var ids = new List<int[]>();
        for (int r = 0; r < rings; r++)
        {
            double phi = Math.PI / 2 * r / rings;   // 0 at the rim
            ids.Add(Enumerable.Range(0, slices).Select(i =>
            {
                double a = 2 * Math.PI * i / slices;
                return m.AppendVertex(center + radius * new Vector3d(Math.Cos(phi) * Math.Cos(a), dir * Math.Sin(phi), Math.Cos(phi) * Math.Sin(a)));
            }).ToArray());
        }
        int pole = m.AppendVertex(center + new Vector3d(0, dir * radius, 0));
        void tri(int a, int b, int c)
        {
            Vector3d pa = m.GetVertex(a), n = (m.GetVertex(b) - pa).Cross(m.GetVertex(c) - pa);
            if (n.Dot(pa - center) < 0) (b, c) = (c, b);
            m.AppendTriangle(a, b, c);
        }
        for (int i = 0; i < slices; i++)
        {
            int j = (i + 1) % slices;
            for (int r = 0; r + 1 < rings; r++)
            {
                tri(ids[r][i], ids[r][j], ids[r + 1][i]);
                tri(ids[r][j], ids[r + 1][j], ids[r + 1][i]);
            }
            tri(ids[rings - 1][i], ids[rings - 1][j], pole);
        }
    }

    static void AssertClosedAndValid(DMesh3 m)
    {
        m.CheckValidity(false, FailMode.Throw);
        Assert.Empty(m.BoundaryEdgeIndices());
        var cc = new MeshConnectedComponents(m);
        cc.FindConnectedT();
        Assert.Single(cc.Components);
    }

    // The two methods remesh to edges of 0.4 and 1.0 mesh units, so they get parts of matching size.
    [Theory]
    [InlineData(false, 1.0)]
    [InlineData(true, 5.0)]
    public void TwoRims_AreBridgedIntoOneClosedMesh(bool robustly, double r)
    {
        var m = new DMesh3();
        AddDome(m, r, 1, radius: r);
        AddDome(m, -r, -1, slices: 20, radius: r);   // rims of different sizes
        bool ok = robustly ? new MeshProcessor().BridgeMainMeshLoopsRobustly(m) : new MeshProcessor().BridgeMainMeshPart(m);

        Assert.True(ok);
        AssertClosedAndValid(m);
        // The bridge spans the gap as a tube: vertices all round near the middle height.
        var mid = m.VertexIndices().Select(m.GetVertex).Where(p => Math.Abs(p.y) < 0.3 * r).ToList();
        Assert.True(mid.Count >= 8);
        Assert.All(mid, p => Assert.InRange(Math.Sqrt(p.x * p.x + p.z * p.z), 0.6 * r, r));
        // The region was remeshed: no edge there is longer than the remesher's upper bound.
        double target = robustly ? 1.0 : 0.4;
        foreach (int e in m.EdgeIndices())
        {
            Vector3d a = m.GetVertex(m.GetEdgeV(e).a), b = m.GetVertex(m.GetEdgeV(e).b);
            if (Math.Abs(a.y) < 0.5 * r && Math.Abs(b.y) < 0.5 * r) Assert.True(a.Distance(b) <= 1.34 * target);
        }
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(3)]
    public void OtherRimCounts_ReturnFalseAndLeaveTheMesh(int rims)
    {
        var m = new DMesh3();
        if (rims == 0) { AddDome(m, 0, 1); AddDome(m, 0, -1); new gs.MergeCoincidentEdges(m).Apply(); }
        for (int i = 0; i < rims; i++) AddDome(m, 3 * i, 1);
        m.CompactInPlace();
        int verts = m.VertexCount, tris = m.TriangleCount, loops = new MeshBoundaryLoops(m).Count;
        Assert.Equal(rims, loops);

        Assert.False(new MeshProcessor().BridgeMainMeshLoopsRobustly(m));
        Assert.False(new MeshProcessor().BridgeMainMeshPart(m));
        Assert.Equal(verts, m.VertexCount);
        Assert.Equal(tris, m.TriangleCount);
    }

    [Fact]
    public void BaseBuilderThenBridge_GivesOneClosedMesh()
    {
        // An open scan-like dome, rim down at y = 0; the base builder adds a capped base below it
        // whose open top rim (124 vertices by default) is separate from the scan's rim.
        var scan = new DMesh3();
        AddDome(scan, 0, 1, slices: 24, rings: 5);
        var plane = new Frame3f(new Vector3f(0, 0, 0), new Vector3f(0, 1, 0));
        var opt = new SimpleBaseBuilderV2.Options { BaseWidth = 0.3, Height = 1 };
        Assert.NotNull(SimpleBaseBuilderV2.Build(scan, plane, new Vector3d(0, 1, 0), opt, out _));
        Assert.Equal(2, new MeshBoundaryLoops(scan).Count);

        Assert.True(new MeshProcessor().BridgeMainMeshLoopsRobustly(scan));

        AssertClosedAndValid(scan);
    }
}
