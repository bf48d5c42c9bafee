// Small meshes that the tests make themselves.
using System;
using g4;

public static class TestMeshes
{
    /// <summary>
    /// A dome (half sphere) of the given radius over the XY plane, facing outward, its rim at z = 0.
    /// With closed, a flat disc closes the rim, so the mesh has no boundary. With floaterRemoved, a
    /// stray triangle was added and removed again, leaving unused ids after the dome's.
    /// </summary>
    public static DMesh3 Dome(double radius = 10, int rings = 4, int slices = 16, bool closed = false, bool floaterRemoved = false)
    {
        var mesh = new DMesh3();
        int top = mesh.AppendVertex(new Vector3d(0, 0, radius));
        for (int r = 1; r <= rings; r++)
            for (int s = 0; s < slices; s++)
            {
                double phi = 0.5 * Math.PI * r / rings, theta = 2 * Math.PI * s / slices;
                mesh.AppendVertex(radius * new Vector3d(Math.Sin(phi) * Math.Cos(theta), Math.Sin(phi) * Math.Sin(theta), Math.Cos(phi)));
            }
        int V(int r, int s) => 1 + (r - 1) * slices + s % slices;
        for (int s = 0; s < slices; s++) mesh.AppendTriangle(top, V(1, s), V(1, s + 1));
        for (int r = 1; r < rings; r++)
            for (int s = 0; s < slices; s++)
            {
                mesh.AppendTriangle(V(r, s), V(r + 1, s), V(r + 1, s + 1));
                mesh.AppendTriangle(V(r, s), V(r + 1, s + 1), V(r, s + 1));
            }
        if (closed)
        {
            int centre = mesh.AppendVertex(Vector3d.Zero);
            for (int s = 0; s < slices; s++) mesh.AppendTriangle(centre, V(rings, s + 1), V(rings, s));
        }
        if (floaterRemoved)
            mesh.RemoveTriangle(mesh.AppendTriangle(mesh.AppendVertex(new Vector3d(20, 0, 0)), mesh.AppendVertex(new Vector3d(21, 0, 0)), mesh.AppendVertex(new Vector3d(20, 1, 0))));
        return mesh;
    }

    /// <summary>A closed axis-aligned box from min to max, facing outward.</summary>
    public static DMesh3 Box(Vector3d min, Vector3d max)
    {
        var mesh = new DMesh3();
        for (int i = 0; i < 8; i++)
            mesh.AppendVertex(new Vector3d((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z));
        int[][] quads = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
        foreach (var q in quads)
        {
            mesh.AppendTriangle(q[0], q[1], q[2]);
            mesh.AppendTriangle(q[0], q[2], q[3]);
        }
        return mesh;
    }
}
