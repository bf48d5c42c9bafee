using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using g4;
using Xunit;

public class MeshProcessorTests
{
    static readonly Frame3f XY = new Frame3f(new Vector3f(0, 0, 0), new Vector3f(0, 0, 1));

    static List<Vector2d> Square(double half) => new List<Vector2d>
        { new Vector2d(-half, -half), new Vector2d(half, -half), new Vector2d(half, half), new Vector2d(-half, half) };

    [Fact]
    public void ExtrudedOffsetWallsHangBelowTheRimAndCloseAtTheBottom()
    {
        var dome = TestMeshes.Dome(10, 4, 24);
        int scanTris = dome.TriangleCount;
        new MeshProcessor().AddExtrudedOffsetWallsOrganized(dome, XY, Vector3d.AxisZ,
            modelOffset: 1, chamferOffset: 0.5, chamferHeight: 1, wallTotalHeight: 4, wallBands: 2,
            baseChamferOffset: 0.5, baseChamferHeight: 1, capBase: true, smoothIters: 0);

        dome.CheckValidity(true);
        Assert.True(dome.TriangleCount > scanTris);
        var bounds = dome.CachedBounds;
        // Chamfer, walls and base chamfer end 1 + 4 + 1 below the plane.
        Assert.Equal(-6, bounds.Min.z, 6);
        // Model offset 1, chamfer 0.5, base chamfer 0.5 outward from the rim of radius 10.
        Assert.InRange(bounds.Max.x, 11.8, 12.05);
        // The base's top ring stays open beside the scan's rim; the bottom is capped.
        var loops = new MeshBoundaryLoops(dome);
        Assert.Equal(2, loops.Count);
        Assert.All(loops.Loops, l => Assert.All(l.Vertices, v => Assert.Equal(0, dome.GetVertex(v).z, 6)));

        // A small hole at the scan's top: the walls still hang from the rim.
        var holed = TestMeshes.Dome(10, 4, 24);
        holed.RemoveTriangle(0);
        new MeshProcessor().AddExtrudedOffsetWallsOrganized(holed, XY, Vector3d.AxisZ, 1, 0.5, 1, 4, 2, 0.5, 1, smoothIters: 0);
        Assert.InRange(holed.CachedBounds.Max.x, 11.8, 12.05);

        // Without a base chamfer or cap the last wall ring is the open bottom.
        var open = TestMeshes.Dome(10, 4, 24);
        new MeshProcessor().AddExtrudedOffsetWallsOrganized(open, XY, Vector3d.AxisZ, 1, 0.5, 1, 4, 2, 0, 1, capBase: false);
        Assert.Equal(-5, open.CachedBounds.Min.z, 6);
        Assert.Equal(3, new MeshBoundaryLoops(open).Count);

        // A base chamfer offset that collapses the last ring adds no base chamfer ring; the cap
        // closes the last wall ring.
        var noChamfer = TestMeshes.Dome(10, 4, 24);
        new MeshProcessor().AddExtrudedOffsetWallsOrganized(noChamfer, XY, Vector3d.AxisZ, 1, 0.5, 1, 4, 2, -20, 1);
        Assert.Equal(-5, noChamfer.CachedBounds.Min.z, 6);
        Assert.Equal(2, new MeshBoundaryLoops(noChamfer).Count);
        // A model or chamfer offset that collapses the profile adds no walls.
        foreach (var (model, chamfer) in new[] { (-20.0, 0.5), (1.0, -20.0) })
        {
            var collapsed = TestMeshes.Dome(10, 4, 24);
            new MeshProcessor().AddExtrudedOffsetWallsOrganized(collapsed, XY, Vector3d.AxisZ, model, chamfer, 1, 4, 2, 0.5, 1);
            Assert.Equal(scanTris, collapsed.TriangleCount);
        }
    }

    [Fact]
    public void LoopHelpersProjectOffsetResampleAndSmooth()
    {
        var mp = new MeshProcessor();
        var tilted = new Frame3f(new Vector3f(1, 2, 3), new Vector3f(0, 1, 1));
        var pts3 = Square(2).Select(p => (Vector3d)tilted.FromPlaneUV((Vector2f)p)).ToList();
        var back = mp.ProjectLoopToPlane(pts3, tilted);
        for (int i = 0; i < 4; i++) Assert.Equal(0, (back[i] - Square(2)[i]).Length, 5);

        var grown = mp.OffsetLoop2D(Square(2), 1, 100000, 40, out bool failed);
        Assert.False(failed);
        Assert.Equal(40, grown.Count);
        Assert.All(grown, p => Assert.InRange(Math.Max(Math.Abs(p.x), Math.Abs(p.y)), 2.7, 3.0001));
        mp.OffsetLoop2D(Square(2), -5, 100000, 40, out bool shrunkAway);
        Assert.True(shrunkAway);

        var resampled = mp.ResampleLoopToCount(Square(5), 8);
        Assert.Equal(new Vector2d(0, -5).x, resampled[1].x, 9);
        Assert.Equal(4, mp.ResampleLoopToCount(Square(5), 4).Count);
        Assert.Empty(mp.ResampleLoopToCount(new List<Vector2d>(), 8));

        var smoothed = mp.LaplacianSmoothLoop(Square(5), 3, 0.5);
        Assert.All(smoothed, p => Assert.True(p.Length < Square(5)[0].Length));
        Assert.Equal(Square(5)[2].x, mp.LaplacianSmoothLoop(Square(5), 3, 0)[2].x);
    }

    [Fact]
    public void LoopsOnTheMeshAlignBandAndCap()
    {
        var mesh = new DMesh3();
        var mp = new MeshProcessor();
        int[] top = Square(5).Select(p => mesh.AppendVertex(new Vector3d(p.x, p.y, 0))).ToArray();
        int[] bottom = Square(5).Select(p => mesh.AppendVertex(new Vector3d(p.x, p.y, -3))).ToArray();
        mp.BuildBand(mesh, top, bottom, 4, true);
        Assert.Equal(8, mesh.TriangleCount);
        Assert.Throws<Exception>(() => mp.CapFlat(mesh, new[] { top[0], bottom[2], top[2] }));
        mp.CapFlat(mesh, bottom);
        Assert.Equal(10, mesh.TriangleCount);
        Assert.Single(new MeshBoundaryLoops(mesh).Loops);
        mesh.CheckValidity();

        var loop = new MeshBoundaryLoops(mesh).Loops[0];
        var resampled = MeshProcessor.ResampleLoop(mesh, loop, 8);
        Assert.Equal(8, resampled.Count);
        Assert.All(resampled, p => Assert.Equal(5, Math.Max(Math.Abs(p.x), Math.Abs(p.y)), 9));

        // A copy of the loop turned the other way and shifted by one aligns back onto it.
        var a = loop.Vertices.Select(mesh.GetVertex).ToList();
        var b = a.AsEnumerable().Reverse().Skip(1).Concat(a.AsEnumerable().Reverse().Take(1)).ToList();
        var aligned = MeshProcessor.AlignLoop(a, b);
        for (int i = 0; i < 4; i++) Assert.Equal(0, (aligned[i] - a[i]).Length, 9);
        var reordered = MeshProcessor.ReorderLoopToMatchPoints(mesh, loop, b);
        Assert.Equal(b, reordered.Select(mesh.GetVertex).ToList());
    }

    [Fact]
    public void PlaneFitNewellNormalAndSave()
    {
        var mp = new MeshProcessor();
        var normal = new Vector3d(0, 1, 1).Normalized;
        var frame = new Frame3f(new Vector3f(0, 0, 0), (Vector3f)normal);
        var pts = Square(3).Concat(Square(1)).Select(p => (Vector3d)frame.FromPlaneUV((Vector2f)p)).ToList();
        var (fit, n) = mp.ComputeBestFitPlane(pts);
        Assert.Equal(1, Math.Abs(n.Dot(normal)), 5);
        // The fitted frame sits at the centroid: a point straight above it lands on (0, 0).
        Assert.Equal(0, ((Vector2d)fit.ToPlaneUV((Vector3f)(2 * normal))).Length, 4);
        Assert.Equal(1, mp.ComputeNewellNormal(Square(3).Select(p => (Vector3d)frame.FromPlaneUV((Vector2f)p)).ToList()).Dot(normal), 6);

        var dir = Path.Combine(Path.GetTempPath(), "mp_save_" + Guid.NewGuid().ToString("N"));
        var box = TestMeshes.Box(Vector3d.Zero, new Vector3d(1, 2, 3));
        mp.SaveMesh(box, Path.Combine(dir, "box.obj"));
        var lines = File.ReadAllLines(Path.Combine(dir, "box.obj"));
        Assert.Equal(8, lines.Count(l => l.StartsWith("v ")));
        Assert.Equal(12, lines.Count(l => l.StartsWith("f ")));
        // A folder path that runs through a file cannot be written, and the caller hears of it.
        Assert.ThrowsAny<IOException>(() => mp.SaveMesh(box, Path.Combine(dir, "box.obj", "box.obj")));
        Directory.Delete(dir, true);
    }
}
