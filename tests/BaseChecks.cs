// The checks every base builder's result must pass (a base built under TestMeshes.Dome, whose rim
// lies in the plane z = 0 with normal +Z).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using g4;
using Xunit;

public static class BaseChecks
{
    /// <summary>
    /// The base is appended to the scan (vertex ids from scanVerts on) and is a valid mesh; the
    /// mesh has two boundary loops, the scan's rim and the base's open top, running opposite ways
    /// so that a bridge can join them; the base, closed over its top, encloses positive volume
    /// (faces outward); bottomRing is a ring of ringCount base vertices at z = -depth. Returns the
    /// base's open top loop.
    /// </summary>
    public static int[] Check(DMesh3 mesh, int scanVerts, int[] bottomRing, int ringCount, double depth)
    {
        mesh.CheckValidity(false);
        var loops = new MeshBoundaryLoops(mesh).Loops;
        Assert.Equal(2, loops.Count);
        var rim = loops.Single(l => l.Vertices.All(v => v < scanVerts));
        var top = loops.Single(l => l.Vertices.All(v => v >= scanVerts));
        Assert.True(Area(mesh, rim.Vertices) * Area(mesh, top.Vertices) < 0, "rim and base top run the same way");

        // Signed volume of the base plus a fan over its top, laid against the top loop's direction.
        Vector3d c = Vector3d.Zero;
        foreach (int v in top.Vertices) c += mesh.GetVertex(v);
        c /= top.Vertices.Length;
        double vol = 0;
        foreach (int t in mesh.TriangleIndices())
        {
            Index3i tri = mesh.GetTriangle(t);
            if (tri.a >= scanVerts) vol += Det(mesh.GetVertex(tri.a), mesh.GetVertex(tri.b), mesh.GetVertex(tri.c));
        }
        for (int i = 0; i < top.Vertices.Length; i++)
            vol += Det(c, mesh.GetVertex(top.Vertices[(i + 1) % top.Vertices.Length]), mesh.GetVertex(top.Vertices[i]));
        Assert.True(vol > 0, "base faces inward");

        Assert.NotNull(bottomRing);
        Assert.Equal(ringCount, bottomRing.Length);
        foreach (int v in bottomRing)
        {
            Assert.True(v >= scanVerts && mesh.IsVertex(v));
            Assert.Equal(-depth, mesh.GetVertex(v).z, 4);
        }
        return top.Vertices;
    }

    /// <summary>
    /// For the SimpleBaseBuilder family built with Height 6, BevelHeight 2, HollowThickness 1 and
    /// ResampleCount 24, with at most the one named option set: the base rules (Check) and the
    /// option's effect. The bevel ring, BevelHeight below the bottom ring, is the lowest and the
    /// returned ring; the hollow extension drops the cap HollowThickness + 0.5 further; a minimum
    /// bridge angle of 30° pushes the top ring out by Height·tan 30°; Top2DScale 1.2 scales it.
    /// Without these the top ring sits right above the bottom ring.
    /// </summary>
    public static void CheckSimple(DMesh3 mesh, int scanVerts, int[] bottomRing, string option)
    {
        Check(mesh, scanVerts, bottomRing, 24, option == "UseBevel" ? 8 : 6);
        Assert.Equal(option == "ExtendBaseForHollow" ? -7.5 : option == "UseBevel" ? -8 : -6, mesh.CachedBounds.Min.z, 4);
        double bottom = Radius(mesh, scanVerts, -6), top = Radius(mesh, scanVerts, 0);
        double expected = option == "MinBridgeAngleDeg" ? bottom + 6 * Math.Tan(Math.PI / 6) : option == "Top2DScale" ? 1.2 * bottom : bottom;
        Assert.Equal(expected, top, 1);
    }

    /// <summary>Saves with save(mesh, path) and checks the binary STL holds the mesh's triangles.</summary>
    public static void CheckStl(DMesh3 mesh, Action<DMesh3, string> save)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".stl");
        try
        {
            save(mesh, path);
            byte[] bytes = File.ReadAllBytes(path);
            Assert.Equal(mesh.TriangleCount, (int)BitConverter.ToUInt32(bytes, 80));
            Assert.Equal(84 + 50 * mesh.TriangleCount, bytes.Length);
        }
        finally { File.Delete(path); }
    }

    /// <summary>A flat band of the base at height z folds nowhere: all its triangles face up.</summary>
    public static void CheckFlatFacesUp(DMesh3 mesh, double z)
    {
        foreach (int t in mesh.TriangleIndices())
        {
            Index3i tri = mesh.GetTriangle(t);
            Vector3d a = mesh.GetVertex(tri.a), b = mesh.GetVertex(tri.b), c = mesh.GetVertex(tri.c);
            if (Math.Abs(a.z - z) < 1e-4 && Math.Abs(b.z - z) < 1e-4 && Math.Abs(c.z - z) < 1e-4)
                Assert.True((b - a).Cross(c - a).z > 0, "flat band folds");
        }
    }

    /// <summary>The largest distance from the Z axis among base vertices at height z.</summary>
    public static double Radius(DMesh3 mesh, int scanVerts, double z) =>
        Radius(mesh, mesh.VertexIndices().Where(v => v >= scanVerts && Math.Abs(mesh.GetVertex(v).z - z) < 1e-4));

    /// <summary>The largest distance from the Z axis among the given vertices.</summary>
    public static double Radius(DMesh3 mesh, IEnumerable<int> vs) =>
        vs.Max(v => Math.Sqrt(mesh.GetVertex(v).x * mesh.GetVertex(v).x + mesh.GetVertex(v).y * mesh.GetVertex(v).y));

    static double Area(DMesh3 mesh, int[] loop)
    {
        double a = 0;
        for (int i = 0; i < loop.Length; i++)
        {
            Vector3d p = mesh.GetVertex(loop[i]), q = mesh.GetVertex(loop[(i + 1) % loop.Length]);
            a += p.x * q.y - q.x * p.y;
        }
        return a;
    }

    static double Det(Vector3d a, Vector3d b, Vector3d c) => a.Dot(b.Cross(c));
}
