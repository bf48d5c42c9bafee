// Stand-in helpers behind the geometry library's mesh distance fields (MeshSignedDistanceGrid,
// CachingMeshSDF): nearest-triangle distance through a small bounding-volume tree, and
// inside/outside by ray parity along z, with one sorted crossing list per grid column.
using System;
using System.Collections.Generic;

namespace g4
{
    /// <summary>
    /// Signed distance from the nodes of a regular grid to a mesh: magnitude from the tree,
    /// sign from the parity of the mesh crossings below the node in its z column.
    /// </summary>
    internal sealed class MeshGridDistance
    {
        readonly double[] tri;            // a, b - a, c - a of each triangle, in tree order
        readonly double[] box;            // 6 bounds a node
        readonly int[] left, right, first, count;
        int nodes;
        readonly List<double>[] columns;  // sorted z of the mesh crossings, column i + j*ni
        public readonly Vector3d Origin;
        public readonly double Cell;
        public readonly int Ni, Nj;

        public MeshGridDistance(DMesh3 mesh, Vector3d origin, double cell, int ni, int nj)
        {
            Origin = origin; Cell = cell; Ni = ni; Nj = nj;
            var tris = new List<Index3i>();
            foreach (int t in mesh.TriangleIndices()) tris.Add(mesh.GetTriangle(t));
            int n = tris.Count;
            var pos = new double[9 * n];
            var cen = new double[3 * n];
            for (int t = 0; t < n; t++)
                for (int c = 0; c < 3; c++)
                {
                    Vector3d v = mesh.GetVertex(tris[t][c]);
                    for (int a = 0; a < 3; a++) { pos[9 * t + 3 * c + a] = v[a]; cen[3 * t + a] += v[a] / 3; }
                }
            var order = new int[n];
            for (int t = 0; t < n; t++) order[t] = t;
            int maxNodes = Math.Max(1, 2 * n);
            box = new double[6 * maxNodes];
            left = new int[maxNodes]; right = new int[maxNodes]; first = new int[maxNodes]; count = new int[maxNodes];
            if (n > 0) Build(order, pos, cen, 0, n);
            // In tree order, each triangle as a, b - a, c - a.
            tri = new double[9 * n];
            for (int t = 0; t < n; t++)
                for (int a = 0; a < 3; a++)
                {
                    double x = pos[9 * order[t] + a];
                    tri[9 * t + a] = x;
                    tri[9 * t + 3 + a] = pos[9 * order[t] + 3 + a] - x;
                    tri[9 * t + 6 + a] = pos[9 * order[t] + 6 + a] - x;
                }

            columns = new List<double>[ni * nj];
            for (int t = 0; t < n; t++) AddCrossings(pos, 9 * t);
            foreach (var col in columns) col?.Sort();
        }

        int Build(int[] order, double[] pos, double[] cen, int lo, int hi)
        {
            int node = nodes++;
            double[] cmin = { double.MaxValue, double.MaxValue, double.MaxValue }, cmax = { double.MinValue, double.MinValue, double.MinValue };
            for (int a = 0; a < 3; a++) { box[6 * node + a] = double.MaxValue; box[6 * node + 3 + a] = double.MinValue; }
            for (int k = lo; k < hi; k++)
                for (int a = 0; a < 3; a++)
                {
                    for (int c = 0; c < 3; c++)
                    {
                        double x = pos[9 * order[k] + 3 * c + a];
                        box[6 * node + a] = Math.Min(box[6 * node + a], x);
                        box[6 * node + 3 + a] = Math.Max(box[6 * node + 3 + a], x);
                    }
                    cmin[a] = Math.Min(cmin[a], cen[3 * order[k] + a]);
                    cmax[a] = Math.Max(cmax[a], cen[3 * order[k] + a]);
                }
            first[node] = lo; count[node] = hi - lo; left[node] = -1;
            if (hi - lo <= 4) return node;
            // Split at the middle of the centroids' longest side; an all-one-side split halves.
            int axis = 0;
            for (int a = 1; a < 3; a++) if (cmax[a] - cmin[a] > cmax[axis] - cmin[axis]) axis = a;
            double mid = 0.5 * (cmin[axis] + cmax[axis]);
            int m = lo;
            for (int k = lo; k < hi; k++)
                if (cen[3 * order[k] + axis] < mid) { int s = order[k]; order[k] = order[m]; order[m++] = s; }
            if (m == lo || m == hi) m = (lo + hi) / 2;
            left[node] = Build(order, pos, cen, lo, m);
            right[node] = Build(order, pos, cen, m, hi);
            return node;
        }

        /// <summary>Squared distance to the nearest triangle, or bestSq when none is nearer.</summary>
        public double NearestSq(Vector3d p, double bestSq)
        {
            if (nodes > 0 && BoxSq(0, ref p) < bestSq) Visit(0, ref p, ref bestSq);
            return bestSq;
        }

        void Visit(int node, ref Vector3d p, ref double best)
        {
            if (left[node] < 0)
            {
                // A zero-area triangle may give NaN, which the comparison skips.
                for (int k = first[node], end = first[node] + count[node]; k < end; k++)
                {
                    double d = TriangleSq(9 * k, ref p);
                    if (d < best) best = d;
                }
                return;
            }
            int a = left[node], b = right[node];
            double da = BoxSq(a, ref p), db = BoxSq(b, ref p);
            if (db < da) { int s = a; a = b; b = s; double sd = da; da = db; db = sd; }
            if (da < best) Visit(a, ref p, ref best);
            if (db < best) Visit(b, ref p, ref best);
        }

        double BoxSq(int node, ref Vector3d p)
        {
            int o = 6 * node;
            double dx = Math.Max(box[o] - p.x, Math.Max(0, p.x - box[o + 3]));
            double dy = Math.Max(box[o + 1] - p.y, Math.Max(0, p.y - box[o + 4]));
            double dz = Math.Max(box[o + 2] - p.z, Math.Max(0, p.z - box[o + 5]));
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// Squared distance from p to the triangle at o: the closest point is a vertex, a point
        /// on an edge or inside, told apart by the signs of dot products with the edges.
        /// </summary>
        double TriangleSq(int o, ref Vector3d p)
        {
            double ux = tri[o + 3], uy = tri[o + 4], uz = tri[o + 5];   // b - a
            double vx = tri[o + 6], vy = tri[o + 7], vz = tri[o + 8];   // c - a
            double px = p.x - tri[o], py = p.y - tri[o + 1], pz = p.z - tri[o + 2];
            double d1 = ux * px + uy * py + uz * pz, d2 = vx * px + vy * py + vz * pz;
            double s, t;
            if (d1 <= 0 && d2 <= 0) { s = 0; t = 0; }
            else
            {
                double uu = ux * ux + uy * uy + uz * uz, uv = ux * vx + uy * vy + uz * vz, vv = vx * vx + vy * vy + vz * vz;
                double d3 = d1 - uu, d4 = d2 - uv;       // dot products with p - b
                double d5 = d1 - uv, d6 = d2 - vv;       // dot products with p - c
                double wc = d1 * d4 - d3 * d2, wb = d5 * d2 - d1 * d6, wa = d3 * d6 - d5 * d4;
                if (d3 >= 0 && d4 <= d3) { s = 1; t = 0; }
                else if (d6 >= 0 && d5 <= d6) { s = 0; t = 1; }
                else if (wc <= 0 && d1 >= 0 && d3 <= 0) { s = d1 / (d1 - d3); t = 0; }
                else if (wb <= 0 && d2 >= 0 && d6 <= 0) { s = 0; t = d2 / (d2 - d6); }
                else if (wa <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) { t = (d4 - d3) / (d4 - d3 + d5 - d6); s = 1 - t; }
                else { double sum = wa + wb + wc; s = wb / sum; t = wc / sum; }
            }
            double ex = px - s * ux - t * vx, ey = py - s * uy - t * vy, ez = pz - s * uz - t * vz;
            return ex * ex + ey * ey + ez * ez;
        }

        /// <summary>
        /// Records where the triangle at o crosses the z lines through the columns it covers. The column
        /// point is nudged by (e, e^2) with e infinitely small, so a line through an edge or a
        /// vertex is counted by exactly one of the triangles that meet there.
        /// </summary>
        void AddCrossings(double[] pos, int o)
        {
            Vector3d a = new Vector3d(pos[o], pos[o + 1], pos[o + 2]), b = new Vector3d(pos[o + 3], pos[o + 4], pos[o + 5]), c = new Vector3d(pos[o + 6], pos[o + 7], pos[o + 8]);
            double area = Orient(a, b, c.x, c.y);
            if (area == 0) return;
            int i0 = Math.Max(0, (int)Math.Ceiling((Math.Min(a.x, Math.Min(b.x, c.x)) - Origin.x) / Cell));
            int i1 = Math.Min(Ni - 1, (int)Math.Floor((Math.Max(a.x, Math.Max(b.x, c.x)) - Origin.x) / Cell));
            int j0 = Math.Max(0, (int)Math.Ceiling((Math.Min(a.y, Math.Min(b.y, c.y)) - Origin.y) / Cell));
            int j1 = Math.Min(Nj - 1, (int)Math.Floor((Math.Max(a.y, Math.Max(b.y, c.y)) - Origin.y) / Cell));
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    double px = Origin.x + i * Cell, py = Origin.y + j * Cell;
                    double wa = Orient(b, c, px, py), wb = Orient(c, a, px, py), wc = Orient(a, b, px, py);
                    int s = Math.Sign(area);
                    if (Side(b, c, wa) != s || Side(c, a, wb) != s || Side(a, b, wc) != s) continue;
                    var col = columns[i + j * Ni] ?? (columns[i + j * Ni] = new List<double>());
                    col.Add((wa * a.z + wb * b.z + wc * c.z) / area);
                }
        }

        static double Orient(Vector3d e0, Vector3d e1, double px, double py) =>
            (e1.x - e0.x) * (py - e0.y) - (e1.y - e0.y) * (px - e0.x);

        static int Side(Vector3d e0, Vector3d e1, double w) =>
            w != 0 ? Math.Sign(w) : e0.y != e1.y ? Math.Sign(e0.y - e1.y) : Math.Sign(e1.x - e0.x);

        /// <summary>True when the column point at height z has an odd number of crossings below.</summary>
        public bool Inside(int i, int j, double z)
        {
            var col = columns[i + j * Ni];
            if (col == null) return false;
            int below = 0;
            while (below < col.Count && col[below] < z) below++;
            return (below & 1) == 1;
        }

        /// <summary>Signed distance at node (i, j, k), its size capped at maxDist.</summary>
        public double Signed(int i, int j, int k, double maxDist)
        {
            var p = new Vector3d(Origin.x + i * Cell, Origin.y + j * Cell, Origin.z + k * Cell);
            double d = Math.Sqrt(NearestSq(p, maxDist * maxDist));
            return Inside(i, j, p.z) ? -d : d;
        }
    }
}
