// Stand-in for the geometry library's plane fit, ray queries and cylinder generator
// (namespace g4).
using System;
using System.Collections.Generic;
using System.Linq;

namespace g4
{
    /// <summary>The least-squares plane through a point set: Normal is the direction of least spread.</summary>
    public class OrthogonalPlaneFit3
    {
        public Vector3d Normal;

        public OrthogonalPlaneFit3(IEnumerable<Vector3d> points)
        {
            var pts = points.ToList();
            Vector3d origin = Vector3d.Zero;
            foreach (var p in pts) origin += p;
            origin /= Math.Max(pts.Count, 1);
            var c = new double[3, 3];
            foreach (var p in pts)
            {
                Vector3d d = p - origin;
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++) c[i, j] += d[i] * d[j];
            }
            // Jacobi rotations diagonalize the covariance; the eigenvectors gather in v.
            var v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int sweep = 0; sweep < 50; sweep++)
            {
                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (Math.Abs(c[p, q]) < 1e-15) continue;
                        double theta = 0.5 * Math.Atan2(2 * c[p, q], c[q, q] - c[p, p]);
                        double cs = Math.Cos(theta), sn = Math.Sin(theta);
                        for (int k = 0; k < 3; k++)
                        {
                            double a = c[k, p], b = c[k, q];
                            c[k, p] = cs * a - sn * b; c[k, q] = sn * a + cs * b;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double a = c[p, k], b = c[q, k];
                            c[p, k] = cs * a - sn * b; c[q, k] = sn * a + cs * b;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double a = v[k, p], b = v[k, q];
                            v[k, p] = cs * a - sn * b; v[k, q] = sn * a + cs * b;
                        }
                    }
            }
            int min = 0;
            for (int i = 1; i < 3; i++) if (c[i, i] < c[min, min]) min = i;
            Normal = new Vector3d(v[0, min], v[1, min], v[2, min]).Normalized;
        }
    }

    public class IntrRay3Triangle3
    {
        public IntersectionType Type = IntersectionType.Empty;
        public double RayParameter;
    }

    public static class MeshQueries
    {
        /// <summary>The triangle the ray hits first, or -1 when it hits none.</summary>
        public static int FindHitTriangle_LinearSearch(DMesh3 mesh, Ray3d ray)
        {
            int best = DMesh3.InvalidID;
            double bestT = double.MaxValue;
            foreach (int t in mesh.TriangleIndices())
            {
                var hit = TriangleIntersection(mesh, t, ray);
                if (hit.Type == IntersectionType.Point && hit.RayParameter < bestT) { bestT = hit.RayParameter; best = t; }
            }
            return best;
        }

        /// <summary>Where the ray meets triangle ti, from either side.</summary>
        public static IntrRay3Triangle3 TriangleIntersection(DMesh3 mesh, int ti, Ray3d ray)
        {
            var result = new IntrRay3Triangle3();
            Index3i tri = mesh.GetTriangle(ti);
            Vector3d a = mesh.GetVertex(tri.a);
            Vector3d e1 = mesh.GetVertex(tri.b) - a, e2 = mesh.GetVertex(tri.c) - a;
            Vector3d p = ray.Direction.Cross(e2);
            double det = e1.Dot(p);
            if (Math.Abs(det) < 1e-14) return result;
            Vector3d s = ray.Origin - a;
            double u = s.Dot(p) / det;
            if (u < 0 || u > 1) return result;
            Vector3d q = s.Cross(e1);
            double v = ray.Direction.Dot(q) / det;
            if (v < 0 || u + v > 1) return result;
            double t = e2.Dot(q) / det;
            if (t < 0) return result;
            result.Type = IntersectionType.Point;
            result.RayParameter = t;
            return result;
        }
    }

    /// <summary>
    /// A capped cone or cylinder along +Y from 0 to Height, BaseRadius at the bottom and
    /// TopRadius at the top. Its triangles face inward unless Clockwise is set.
    /// </summary>
    public class CappedCylinderGenerator
    {
        public bool NoSharedVertices;
        public int Slices = 16;
        public float BaseRadius = 1, TopRadius = 1, Height = 1;
        public bool Clockwise;
        List<Vector3d> verts = new List<Vector3d>();
        List<Index3i> tris = new List<Index3i>();

        /// <summary>
        /// Only vertex positions and triangles are built here. The library's generator also fills
        /// vertex normals and UVs, and its MakeMesh passes them on to the mesh; the MakeMesh below
        /// appends positions alone.
        /// </summary>
        public void Generate()
        {
            verts.Clear(); tris.Clear();
            int n = Slices;
            int ring(double r, double y)
            {
                int start = verts.Count;
                for (int i = 0; i < n; i++)
                {
                    double a = 2 * Math.PI * i / n;
                    verts.Add(new Vector3d(r * Math.Cos(a), y, r * Math.Sin(a)));
                }
                return start;
            }
            int sideBottom = ring(BaseRadius, 0), sideTop = ring(TopRadius, Height);
            int capBottom = NoSharedVertices ? ring(BaseRadius, 0) : sideBottom;
            int capTop = NoSharedVertices ? ring(TopRadius, Height) : sideTop;
            int cBottom = verts.Count; verts.Add(Vector3d.Zero);
            int cTop = verts.Count; verts.Add(new Vector3d(0, Height, 0));
            void add(int a, int b, int c) => tris.Add(Clockwise ? new Index3i(a, c, b) : new Index3i(a, b, c));
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                add(sideBottom + i, sideBottom + j, sideTop + i);
                add(sideBottom + j, sideTop + j, sideTop + i);
                add(cBottom, capBottom + j, capBottom + i);
                add(cTop, capTop + i, capTop + j);
            }
        }

        public void MakeMesh(DMesh3 m)
        {
            int start = m.MaxVertexID;
            foreach (var v in verts) m.AppendVertex(v);
            foreach (var t in tris) m.AppendTriangle(start + t.a, start + t.b, start + t.c);
        }
    }
}
