// Stand-in for the geometry library's hole fillers and boundary welder (g4.SimpleHoleFiller,
// gs.MinimalHoleFill, gs.MergeCoincidentEdges). Fill triangles wind against the loop, so they
// match the triangles beside the hole.
using System;
using System.Collections.Generic;
using System.Linq;
using g4;

namespace g4
{
    /// <summary>Fills a boundary loop with a fan around a new vertex at the loop's centroid.</summary>
    public class SimpleHoleFiller
    {
        public DMesh3 Mesh;
        public EdgeLoop Loop;
        public SimpleHoleFiller(DMesh3 mesh, EdgeLoop loop) { Mesh = mesh; Loop = loop; }

        public bool Fill(int group_id = -1)
        {
            int[] vs = Loop.Vertices;
            if (vs.Length < 3) return false;
            if (!Mesh.LoopRunsWithBoundary(vs)) vs = vs.Reverse().ToArray();
            Vector3d c = Vector3d.Zero;
            foreach (int v in vs) c += Mesh.GetVertex(v);
            int center = Mesh.AppendVertex(c / vs.Length);
            bool ok = true;
            for (int i = 0; i < vs.Length; i++)
                ok &= Mesh.AppendTriangle(center, vs[(i + 1) % vs.Length], vs[i], group_id) >= 0;
            return ok;
        }
    }
}

namespace gs
{
    /// <summary>
    /// Fills a boundary loop with triangles on the loop's own vertices: the loop is laid flat on
    /// its mean plane and ear-clipped, so concave outlines fill too.
    /// </summary>
    public class MinimalHoleFill
    {
        public DMesh3 Mesh;
        public EdgeLoop FillLoop;
        public MinimalHoleFill(DMesh3 mesh, EdgeLoop fillLoop) { Mesh = mesh; FillLoop = fillLoop; }

        public bool Apply()
        {
            // The fill runs against the boundary, so reverse a loop that runs with it, then
            // ear-clip counter-clockwise about the Newell normal.
            var poly = FillLoop.Vertices.ToList();
            if (poly.Count < 3) return false;
            if (Mesh.LoopRunsWithBoundary(FillLoop.Vertices)) poly.Reverse();
            var pts = poly.Select(Mesh.GetVertex).ToList();
            Vector3d n = Vector3d.Zero;
            for (int i = 0; i < pts.Count; i++)
            {
                Vector3d p = pts[i], q = pts[(i + 1) % pts.Count];
                n += new Vector3d((p.y - q.y) * (p.z + q.z), (p.z - q.z) * (p.x + q.x), (p.x - q.x) * (p.y + q.y));
            }
            n.Normalize();
            Vector3d u = (Math.Abs(n.x) < 0.9 ? Vector3d.AxisX : Vector3d.AxisY).Cross(n).Normalized, w = n.Cross(u);
            var uv = pts.Select(p => new Vector2d(p.Dot(u), p.Dot(w))).ToList();
            var idx = Enumerable.Range(0, poly.Count).ToList();
            bool ok = true;
            while (idx.Count > 3)
            {
                int ear = -1;
                for (int k = 0; k < idx.Count && ear < 0; k++)
                {
                    int a = idx[(k + idx.Count - 1) % idx.Count], b = idx[k], c = idx[(k + 1) % idx.Count];
                    double turn = Cross(uv[a], uv[b], uv[c]);
                    if (turn <= 0) continue;
                    bool empty = true;
                    foreach (int o in idx)
                        if (o != a && o != b && o != c && Inside(uv[o], uv[a], uv[b], uv[c])) { empty = false; break; }
                    if (empty) ear = k;
                }
                // No clean ear (a warped or self-touching outline): clip the most convex corner.
                if (ear < 0)
                    ear = Enumerable.Range(0, idx.Count).OrderByDescending(k =>
                        Cross(uv[idx[(k + idx.Count - 1) % idx.Count]], uv[idx[k]], uv[idx[(k + 1) % idx.Count]])).First();
                ok &= Mesh.AppendTriangle(poly[idx[(ear + idx.Count - 1) % idx.Count]], poly[idx[ear]], poly[idx[(ear + 1) % idx.Count]]) >= 0;
                idx.RemoveAt(ear);
            }
            ok &= Mesh.AppendTriangle(poly[idx[0]], poly[idx[1]], poly[idx[2]]) >= 0;
            return ok;
        }

        static double Cross(Vector2d a, Vector2d b, Vector2d c) => (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);

        static bool Inside(Vector2d p, Vector2d a, Vector2d b, Vector2d c) =>
            Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0;
    }

    /// <summary>
    /// Welds pairs of boundary edges whose ends lie within MergeDistance of each other into
    /// shared edges. With OnlyUniquePairs, an edge is welded only when it has one partner.
    /// </summary>
    public class MergeCoincidentEdges
    {
        public DMesh3 Mesh;
        public double MergeDistance = 1e-5;
        public bool OnlyUniquePairs = false;
        public MergeCoincidentEdges(DMesh3 mesh) { Mesh = mesh; }

        public bool Apply()
        {
            double tol = MergeDistance > 0 ? MergeDistance : 1e-5;
            // Boundary edges as (from, to) in their triangle's direction, bucketed by their start.
            var edges = Mesh.BoundaryEdgeIndices().Select(e =>
            {
                Index2i ev = Mesh.GetEdgeV(e);
                return Mesh.EdgeRunsForward(Mesh.GetEdgeT(e).a, ev.a, ev.b) ? ev : new Index2i(ev.b, ev.a);
            }).ToList();
            var grid = new Dictionary<(long, long, long), List<int>>();
            (long, long, long) cell(Vector3d p) => ((long)Math.Floor(p.x / tol), (long)Math.Floor(p.y / tol), (long)Math.Floor(p.z / tol));
            for (int i = 0; i < edges.Count; i++)
            {
                var key = cell(Mesh.GetVertex(edges[i].a));
                if (!grid.TryGetValue(key, out var list)) grid[key] = list = new List<int>();
                list.Add(i);
            }
            // A partner runs the other way: it starts near this edge's end and ends near its start.
            var merge = new Dictionary<int, int>();
            for (int i = 0; i < edges.Count; i++)
            {
                Vector3d a = Mesh.GetVertex(edges[i].a), b = Mesh.GetVertex(edges[i].b);
                var (cx, cy, cz) = cell(b);
                var partners = new List<int>();
                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                        for (long dz = -1; dz <= 1; dz++)
                            if (grid.TryGetValue((cx + dx, cy + dy, cz + dz), out var list))
                                foreach (int j in list)
                                    if (j != i && Mesh.GetVertex(edges[j].a).Distance(b) <= tol && Mesh.GetVertex(edges[j].b).Distance(a) <= tol)
                                        partners.Add(j);
                if (partners.Count == 0 || (OnlyUniquePairs && partners.Count > 1)) continue;
                int p = partners[0];
                if (p < i) continue;
                Union(merge, edges[p].a, edges[i].b);
                Union(merge, edges[p].b, edges[i].a);
            }
            bool changed = false;
            foreach (int v in merge.Keys.ToList())
            {
                int keep = Find(merge, v);
                if (keep == v || !Mesh.IsVertex(v)) continue;
                foreach (int t in Mesh.VtxTrianglesItr(v).ToList())
                {
                    Index3i tri = Mesh.GetTriangle(t);
                    var moved = new Index3i(tri.a == v ? keep : tri.a, tri.b == v ? keep : tri.b, tri.c == v ? keep : tri.c);
                    Mesh.Detach(t);
                    bool fits = moved.a != moved.b && moved.b != moved.c && moved.a != moved.c && Mesh.CanAttach(moved.a, moved.b, moved.c);
                    Mesh.triangles[t] = fits ? moved : tri;
                    Mesh.Attach(t);
                    changed |= fits;
                }
                if (!Mesh.VtxEdgesItr(v).Any()) Mesh.vAlive[v] = false;
            }
            return changed;
        }

        static int Find(Dictionary<int, int> parent, int v)
        {
            while (parent.TryGetValue(v, out int p) && p != v) v = p;
            return v;
        }

        static void Union(Dictionary<int, int> parent, int a, int b)
        {
            if (!parent.ContainsKey(a)) parent[a] = a;
            if (!parent.ContainsKey(b)) parent[b] = b;
            int ra = Find(parent, a), rb = Find(parent, b);
            if (ra != rb) parent[rb] = ra;
        }
    }
}
