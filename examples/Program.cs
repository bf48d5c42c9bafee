// A short example of the library: makes an open dome (a stand-in for a scan), builds a base
// under it with SimpleBaseBuilder, saves the result as STL and prints what it built.
using System;
using System.IO;
using g4;

class Program
{
    static void Main(string[] args)
    {
        // An open dome of radius 10 over the XY plane, rim at z = 0, facing outward (+Z).
        var mesh = new DMesh3();
        int rings = 8, slices = 48;
        int top = mesh.AppendVertex(new Vector3d(0, 0, 10));
        for (int r = 1; r <= rings; r++)
        {
            double phi = 0.5 * Math.PI * r / rings;
            for (int s = 0; s < slices; s++)
            {
                double theta = 2 * Math.PI * s / slices;
                mesh.AppendVertex(new Vector3d(10 * Math.Sin(phi) * Math.Cos(theta), 10 * Math.Sin(phi) * Math.Sin(theta), 10 * Math.Cos(phi)));
            }
        }
        int V(int r, int s) => 1 + (r - 1) * slices + (s % slices);
        for (int s = 0; s < slices; s++) mesh.AppendTriangle(top, V(1, s), V(1, s + 1));
        for (int r = 1; r < rings; r++)
            for (int s = 0; s < slices; s++)
            {
                mesh.AppendTriangle(V(r, s), V(r + 1, s), V(r + 1, s + 1));
                mesh.AppendTriangle(V(r, s), V(r + 1, s + 1), V(r, s + 1));
            }
        int scanTriangles = mesh.TriangleCount;

        // The base goes below the rim's plane (normal +Z), 6 units high.
        var plane = new Frame3f(new Vector3f(0, 0, 0), new Vector3f(0, 0, 1));
        var opt = new SimpleBaseBuilder.Options { Height = 6, BaseWidth = 2 };
        SimpleBaseBuilder.Build(mesh, plane, Vector3d.AxisZ, opt, out int[] bottomRing);

        string path = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "dome_with_base.stl");
        SimpleBaseBuilder.SaveMeshAsSTL(mesh, path);
        var bounds = mesh.CachedBounds;
        Console.WriteLine($"scan: {scanTriangles} triangles; with base: {mesh.TriangleCount} triangles, {mesh.VertexCount} vertices");
        Console.WriteLine($"bottom ring: {bottomRing?.Length ?? 0} vertices; base reaches z = {bounds.Min.z:F2}");
        Console.WriteLine($"boundary loops left: {new MeshBoundaryLoops(mesh).Count} (the scan's rim and the base's open top)");
        Console.WriteLine($"saved {path} ({new FileInfo(path).Length} bytes)");
    }
}
