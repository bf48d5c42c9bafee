using System;
using System.IO;
using System.Linq;
using g4;

// Small closed meshes and measures for the tests of the implicit-surface classes (MeshLatticer,
// PrintingSupportBlockout, SDFBlockout).
internal static class ImplicitShapes
{
    /// <summary>Appends a box of 12 outward-facing triangles; withoutTop leaves the +Z face open.</summary>
    public static DMesh3 AddBox(this DMesh3 m, Vector3d min, Vector3d max, bool withoutTop = false)
    {
        var v = new int[8];
        for (int c = 0; c < 8; c++)
            v[c] = m.AppendVertex(new Vector3d((c & 1) == 0 ? min.x : max.x, (c & 2) == 0 ? min.y : max.y, (c & 4) == 0 ? min.z : max.z));
        int[][] faces = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
        foreach (int[] f in faces.Where(f => !(withoutTop && f[0] == 4)))
        {
            m.AppendTriangle(v[f[0]], v[f[1]], v[f[2]]);
            m.AppendTriangle(v[f[0]], v[f[2]], v[f[3]]);
        }
        return m;
    }

    /// <summary>A T: a 2 x 2 x 4 stem under a 6 x 2 x 1 bar (two closed boxes meeting at z = 4).</summary>
    public static DMesh3 T() => new DMesh3()
        .AddBox(new Vector3d(-1, -1, 0), new Vector3d(1, 1, 4))
        .AddBox(new Vector3d(-3, -1, 4), new Vector3d(3, 1, 5));

    /// <summary>A flat T, 6 x 0.5 x 1.5: thin sides keep the grids that span it small.</summary>
    public static DMesh3 FlatT() => new DMesh3()
        .AddBox(new Vector3d(-1, -0.25, 0), new Vector3d(1, 0.25, 1))
        .AddBox(new Vector3d(-3, -0.25, 1), new Vector3d(3, 0.25, 1.5));

    /// <summary>Enclosed volume: positive when a closed mesh faces outward, negative inward.</summary>
    public static double SignedVolume(DMesh3 m) => m.TriangleIndices().Sum(t =>
    {
        Index3i tri = m.GetTriangle(t);
        return m.GetVertex(tri.a).Dot(m.GetVertex(tri.b).Cross(m.GetVertex(tri.c))) / 6;
    });

    /// <summary>Winding number about p: 1 inside a closed outward-facing mesh, -1 inward, 0 outside.</summary>
    public static double Winding(DMesh3 m, Vector3d p) => m.TriangleIndices().Sum(t =>
    {
        Index3i tri = m.GetTriangle(t);
        Vector3d a = m.GetVertex(tri.a) - p, b = m.GetVertex(tri.b) - p, c = m.GetVertex(tri.c) - p;
        double la = a.Length, lb = b.Length, lc = c.Length;
        return Math.Atan2(a.Dot(b.Cross(c)), la * lb * lc + a.Dot(b) * lc + b.Dot(c) * la + c.Dot(a) * lb);
    }) / (2 * Math.PI);

    public static bool IsClosed(DMesh3 m) => m.TriangleCount > 0 && !m.BoundaryEdgeIndices().Any();

    public static void AssertBox(AxisAlignedBox3d b, Vector3d min, Vector3d max, double tol)
    {
        for (int a = 0; a < 3; a++)
        {
            Xunit.Assert.InRange(b.Min[a], min[a] - tol, min[a] + tol);
            Xunit.Assert.InRange(b.Max[a], max[a] - tol, max[a] + tol);
        }
    }

    /// <summary>What action writes to the console.</summary>
    public static string Captured(Action action)
    {
        var old = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(old); }
        return log.ToString();
    }
}
