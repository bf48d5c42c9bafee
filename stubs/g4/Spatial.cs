// Stand-in for the geometry library's triangle bounding-box tree DMeshAABBTree3 and the
// projection target MeshProjectionTarget (namespace g4): nearest-triangle queries on a mesh.
using System;
using System.Collections.Generic;
using System.Linq;

namespace g4
{
    /// <summary>A bounding-box hierarchy over a mesh's triangles for nearest-point queries.</summary>
    public class DMeshAABBTree3
    {
        public DMesh3 Mesh { get; }
        int[] tris;                        // triangle ids, grouped by leaf
        readonly List<AxisAlignedBox3d> boxes = new List<AxisAlignedBox3d>();
        readonly List<int> first = new List<int>(), count = new List<int>(), child = new List<int>();
        const int LeafSize = 4;

        public DMeshAABBTree3(DMesh3 m, bool autoBuild = false)
        {
            Mesh = m;
            if (autoBuild) Build();
        }

        public void Build()
        {
            tris = Mesh.TriangleIndices().ToArray();
            var centers = new Vector3d[Mesh.MaxTriangleID];
            foreach (int t in tris)
            {
                Index3i tri = Mesh.GetTriangle(t);
                centers[t] = (Mesh.GetVertex(tri.a) + Mesh.GetVertex(tri.b) + Mesh.GetVertex(tri.c)) / 3.0;
            }
            boxes.Clear(); first.Clear(); count.Clear(); child.Clear();
            AddNode();
            Fill(0, 0, tris.Length, centers);
        }

        void AddNode() { boxes.Add(default); first.Add(0); count.Add(0); child.Add(-1); }

        /// <summary>Makes node the one for tris[from..from+n); a node's two children are
        /// child[node] and child[node] + 1, or child[node] is -1 at a leaf.</summary>
        void Fill(int node, int from, int n, Vector3d[] centers)
        {
            var box = AxisAlignedBox3d.Empty;
            for (int i = from; i < from + n; i++)
            {
                Index3i tri = Mesh.GetTriangle(tris[i]);
                for (int j = 0; j < 3; j++) box.Contain(Mesh.GetVertex(tri[j]));
            }
            boxes[node] = box; first[node] = from; count[node] = n;
            if (n <= LeafSize) return;
            int axis = box.Width >= box.Height && box.Width >= box.Depth ? 0 : box.Height >= box.Depth ? 1 : 2;
            Array.Sort(tris, from, n, Comparer<int>.Create((p, q) => centers[p][axis].CompareTo(centers[q][axis])));
            int left = boxes.Count;
            AddNode(); AddNode();
            child[node] = left;
            Fill(left, from, n / 2, centers);
            Fill(left + 1, from + n / 2, n - n / 2, centers);
        }

        /// <summary>The triangle nearest to p (InvalidID for an empty mesh) and the nearest point on it.</summary>
        internal int FindNearestTriangle(Vector3d p, out Vector3d nearest)
        {
            if (tris == null) Build();
            int best = DMesh3.InvalidID;
            double bestD2 = double.MaxValue;
            nearest = p;
            if (tris.Length == 0) return best;
            var stack = new Stack<int>();
            stack.Push(0);
            while (stack.Count > 0)
            {
                int node = stack.Pop();
                if (BoxDistanceSquared(boxes[node], p) >= bestD2) continue;
                if (child[node] < 0)
                {
                    for (int i = first[node]; i < first[node] + count[node]; i++)
                    {
                        Vector3d q = ClosestPointOnTriangle(Mesh, tris[i], p);
                        double d2 = p.DistanceSquared(q);
                        if (d2 < bestD2) { bestD2 = d2; best = tris[i]; nearest = q; }
                    }
                    continue;
                }
                int l = child[node], r = l + 1;
                // Visit the nearer child first (pushed last).
                if (BoxDistanceSquared(boxes[l], p) < BoxDistanceSquared(boxes[r], p)) { stack.Push(r); stack.Push(l); }
                else { stack.Push(l); stack.Push(r); }
            }
            return best;
        }

        static double BoxDistanceSquared(AxisAlignedBox3d b, Vector3d p)
        {
            double dx = Math.Max(0, Math.Max(b.Min.x - p.x, p.x - b.Max.x));
            double dy = Math.Max(0, Math.Max(b.Min.y - p.y, p.y - b.Max.y));
            double dz = Math.Max(0, Math.Max(b.Min.z - p.z, p.z - b.Max.z));
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>The point of triangle tid nearest to p, found from the Voronoi region of p.</summary>
        internal static Vector3d ClosestPointOnTriangle(DMesh3 mesh, int tid, Vector3d p)
        {
            Index3i t = mesh.GetTriangle(tid);
            Vector3d a = mesh.GetVertex(t.a), b = mesh.GetVertex(t.b), c = mesh.GetVertex(t.c);
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab.Dot(ap), d2 = ac.Dot(ap);
            if (d1 <= 0 && d2 <= 0) return a;
            Vector3d bp = p - b;
            double d3 = ab.Dot(bp), d4 = ac.Dot(bp);
            if (d3 >= 0 && d4 <= d3) return b;
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            Vector3d cp = p - c;
            double d5 = ab.Dot(cp), d6 = ac.Dot(cp);
            if (d6 >= 0 && d5 <= d6) return c;
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            double sum = va + vb + vc;
            if (sum <= 0) return a;        // a degenerate triangle: its edges were handled above
            return a + ab * (vb / sum) + ac * (vc / sum);
        }
    }

    /// <summary>Projects points onto the nearest point of a mesh.</summary>
    public class MeshProjectionTarget
    {
        public DMesh3 Mesh { get; set; }
        public DMeshAABBTree3 Spatial { get; set; }

        public MeshProjectionTarget() { }
        public MeshProjectionTarget(DMesh3 mesh) { Mesh = mesh; Spatial = new DMeshAABBTree3(mesh, true); }

        internal Vector3d Project(Vector3d p)
        {
            // This stub builds a new tree whenever Spatial is unset or was built over another
            // mesh; the library's Project queries Spatial as given and does not replace it.
            if (Spatial == null || Spatial.Mesh != Mesh) Spatial = new DMeshAABBTree3(Mesh, true);
            return Spatial.FindNearestTriangle(p, out Vector3d q) == DMesh3.InvalidID ? p : q;
        }
    }
}
