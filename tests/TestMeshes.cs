// Small meshes that the tests make themselves.
using System;
using g4;

public static class TestMeshes
{
    /// <summary>
    /// A dome (half sphere) of the given radius over the XY plane, facing outward, its rim at z = 0.
    /// With closed, a flat disc closes the rim, so the mesh has no boundary.
    /// </summary>
    public static DMesh3 Dome(double radius = 10, int rings = 4, int slices = 16, bool closed = false)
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
        return mesh;
    }
}
