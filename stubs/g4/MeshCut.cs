// Stand-in for the geometry library's mesh cutters (namespace g4): MeshMeshCut puts into a target
// mesh the curves where another mesh's surface crosses it and can then drop the target's part
// inside that (closed) mesh; MeshPlaneCut cuts a mesh along a plane and drops the side the normal
// points to.
using System;
using System.Collections.Generic;
using System.Linq;

namespace g4
{
    public class MeshMeshCut
    {
        public DMesh3 Target, CutMesh;
        public double VertexSnapTol = 1e-6;

        double tol;
        List<int> origin;                     // the original Target triangle each triangle was split from
        Dictionary<int, List<int>> pieces;    // the triangles split from each original triangle
        Dictionary<int, Vector3d> planeN;     // the unit normal of each original triangle
        HashSet<(int, int)> curve;            // the edges the inserted curves run along

        /// <summary>
        /// Splits Target's triangles and edges so that the curves where CutMesh crosses it run
        /// along Target's edges. A crossing point within VertexSnapTol of a vertex or edge reuses it.
        /// </summary>
        public void Compute()
        {
            tol = Math.Max(VertexSnapTol, 1e-12);
            origin = Enumerable.Range(0, Target.MaxTriangleID).ToList();
            pieces = new Dictionary<int, List<int>>();
            planeN = new Dictionary<int, Vector3d>();
            curve = new HashSet<(int, int)>();
            var cutTris = CutMesh.TriangleIndices().Select(c => (c, Bounds(CutMesh, c))).ToList();
            var segs = new List<(int t, Vector3d p, Vector3d q)>();
            foreach (int t in Target.TriangleIndices().ToList())
            {
                pieces[t] = new List<int> { t };
                planeN[t] = Target.GetTriNormal(t);
                var box = Bounds(Target, t);
                foreach (var (c, cbox) in cutTris)
                    if (Overlap(box, cbox) && Intersect(t, c, out var p, out var q)) segs.Add((t, p, q));
            }
            // Every end first, so that each walk runs between two vertices that stay put.
            var ends = segs.Select(s => (s.t, Insert(s.t, s.p), Insert(s.t, s.q))).ToList();
            foreach (var (t, a, b) in ends) Walk(t, a, b);
        }

        /// <summary>Removes the Target triangles inside CutMesh (by winding number, either orientation).</summary>
        public void RemoveContained()
        {
            var box = CutMesh.CachedBounds;
            var tris = CutMesh.TriangleIndices().Select(CutMesh.GetTriangle).ToList();
            foreach (int t in Target.TriangleIndices().ToList())
            {
                Index3i tri = Target.GetTriangle(t);
                Vector3d c = (Target.GetVertex(tri.a) + Target.GetVertex(tri.b) + Target.GetVertex(tri.c)) / 3;
                if (c.x < box.Min.x || c.y < box.Min.y || c.z < box.Min.z || c.x > box.Max.x || c.y > box.Max.y || c.z > box.Max.z)
                    continue;
                double w = 0;
                foreach (Index3i ct in tris)
                {
                    Vector3d a = CutMesh.GetVertex(ct.a) - c, b = CutMesh.GetVertex(ct.b) - c, d = CutMesh.GetVertex(ct.c) - c;
                    double la = a.Length, lb = b.Length, ld = d.Length;
                    w += 2 * Math.Atan2(a.Dot(b.Cross(d)), la * lb * ld + a.Dot(b) * ld + a.Dot(d) * lb + b.Dot(d) * la);
                }
                if (Math.Abs(w) > 2 * Math.PI) Target.RemoveTriangle(t, true);
            }
        }

        static AxisAlignedBox3d Bounds(DMesh3 m, int t)
        {
            var box = AxisAlignedBox3d.Empty;
            Index3i tri = m.GetTriangle(t);
            for (int j = 0; j < 3; j++) box.Contain(m.GetVertex(tri[j]));
            return box;
        }

        bool Overlap(AxisAlignedBox3d a, AxisAlignedBox3d b) =>
            a.Min.x <= b.Max.x + tol && b.Min.x <= a.Max.x + tol && a.Min.y <= b.Max.y + tol &&
            b.Min.y <= a.Max.y + tol && a.Min.z <= b.Max.z + tol && b.Min.z <= a.Max.z + tol;

        /// <summary>The segment where Target triangle t and CutMesh triangle c cross, if it is longer than tol.</summary>
        bool Intersect(int t, int c, out Vector3d p, out Vector3d q)
        {
            p = q = Vector3d.Zero;
            Vector3d nT = planeN[t], nC = CutMesh.GetTriNormal(c), dir = nT.Cross(nC);
            if (dir.LengthSquared < 1e-20
                || !PlaneCrossing(CutMesh, c, nC, Target, t, out var a0, out var a1)
                || !PlaneCrossing(Target, t, nT, CutMesh, c, out var b0, out var b1))
                return false;
            if (a0.Dot(dir) > a1.Dot(dir)) (a0, a1) = (a1, a0);
            if (b0.Dot(dir) > b1.Dot(dir)) (b0, b1) = (b1, b0);
            p = a0.Dot(dir) >= b0.Dot(dir) ? a0 : b0;
            q = a1.Dot(dir) <= b1.Dot(dir) ? a1 : b1;
            return q.Dot(dir) > p.Dot(dir) && p.Distance(q) > tol;
        }

        /// <summary>
        /// The segment where triangle x of mx crosses the plane of triangle pt of mp (normal n).
        /// Vertices within tol of the plane count as on it; an edge's crossing is measured from its
        /// lower vertex id, so the triangles on both sides of an edge get the very same point.
        /// </summary>
        bool PlaneCrossing(DMesh3 mp, int pt, Vector3d n, DMesh3 mx, int x, out Vector3d x0, out Vector3d x1)
        {
            x0 = x1 = Vector3d.Zero;
            Vector3d o = mp.GetVertex(mp.GetTriangle(pt).a);
            Index3i tri = mx.GetTriangle(x);
            var d = new double[3];
            for (int j = 0; j < 3; j++)
            {
                d[j] = (mx.GetVertex(tri[j]) - o).Dot(n);
                if (Math.Abs(d[j]) <= tol) d[j] = 0;
            }
            int zeros = d.Count(v => v == 0);
            // Coplanar, or all on one side touching the plane at one vertex at most: no segment.
            if (zeros == 3 || (d.All(v => v >= 0) || d.All(v => v <= 0)) && zeros < 2) return false;
            var pts = new List<Vector3d>();
            for (int j = 0; j < 3; j++)
            {
                int k = (j + 1) % 3, lo = tri[j] < tri[k] ? j : k, hi = lo == j ? k : j;
                if (d[j] == 0) pts.Add(mx.GetVertex(tri[j]));
                else if (d[j] * d[k] < 0)
                    pts.Add(Vector3d.Lerp(mx.GetVertex(tri[lo]), mx.GetVertex(tri[hi]), d[lo] / (d[lo] - d[hi])));
            }
            if (pts.Count != 2) return false;
            x0 = pts[0]; x1 = pts[1];
            return true;
        }

        /// <summary>The vertex for point p of original triangle t0: an existing one within tol, a
        /// split of a side within tol, or a new vertex poked into the piece holding p.</summary>
        int Insert(int t0, Vector3d p)
        {
            int best = -1;
            double bd = tol;
            foreach (int t in pieces[t0])
            {
                Index3i tri = Target.GetTriangle(t);
                for (int j = 0; j < 3; j++)
                {
                    double dist = Target.GetVertex(tri[j]).Distance(p);
                    if (dist <= bd) { bd = dist; best = tri[j]; }
                }
            }
            if (best >= 0) return best;
            // The piece that holds p best: the largest smallest barycentric coordinate.
            Vector3d n = planeN[t0];
            int bt = -1;
            double bs = double.MinValue;
            foreach (int t in pieces[t0])
            {
                Index3i tri = Target.GetTriangle(t);
                Vector3d A = Target.GetVertex(tri.a), B = Target.GetVertex(tri.b), C = Target.GetVertex(tri.c);
                double area = (B - A).Cross(C - A).Dot(n);
                double s = Math.Min((B - p).Cross(C - p).Dot(n), Math.Min((C - p).Cross(A - p).Dot(n), (A - p).Cross(B - p).Dot(n))) / area;
                if (s > bs) { bs = s; bt = t; }
            }
            Index3i bTri = Target.GetTriangle(bt);
            int ea = -1, eb = -1;
            double ed = double.MaxValue, eu = 0;
            for (int j = 0; j < 3; j++)
            {
                Vector3d A = Target.GetVertex(bTri[j]), AB = Target.GetVertex(bTri[(j + 1) % 3]) - A;
                double u = Math.Max(0, Math.Min(1, (p - A).Dot(AB) / AB.LengthSquared));
                double dist = (A + AB * u).Distance(p);
                if (dist < ed) { ed = dist; eu = u; ea = bTri[j]; eb = bTri[(j + 1) % 3]; }
            }
            if (ed > tol && bs > 0)
            {
                int v = Target.PokeTriangle(bt, p);
                Track(bt, Target.MaxTriangleID - 2);
                Track(bt, Target.MaxTriangleID - 1);
                return v;
            }
            // On a side (or just outside the piece): reuse an end of that side or split it.
            Vector3d X = Vector3d.Lerp(Target.GetVertex(ea), Target.GetVertex(eb), eu);
            if (X.Distance(Target.GetVertex(ea)) <= tol) return ea;
            if (X.Distance(Target.GetVertex(eb)) <= tol) return eb;
            return Split(Target.FindEdge(ea, eb), ea, eu);
        }

        /// <summary>Splits edge e at parameter u measured from its end a; the new triangles keep
        /// the origin of the ones they were split from.</summary>
        int Split(int e, int a, double u)
        {
            Index2i ev = Target.GetEdgeV(e), et = Target.GetEdgeT(e);
            Target.SplitEdge(e, out var info, ev.a == a ? u : 1 - u);
            Track(et.a, info.tNew0);
            if (et.b != DMesh3.InvalidID) Track(et.b, info.tNew1);
            return info.vNew;
        }

        void Track(int parent, int t)
        {
            while (origin.Count <= t) origin.Add(-1);
            origin[t] = origin[parent];
            pieces[origin[t]].Add(t);
        }

        /// <summary>
        /// Makes the straight line from vertex cur to vertex to (both in original triangle t0) run
        /// along edges: steps through the pieces of t0 and flips each edge the line crosses, or
        /// splits it where a flip cannot be made. Flips keep the curve's vertices to the crossings
        /// of the two meshes, so two targets cut the same way get the same points.
        /// </summary>
        void Walk(int t0, int cur, int to)
        {
            Vector3d n = planeN[t0], Q = Target.GetVertex(to);
            for (int guard = 0; guard < 1000 && cur != to && Target.FindEdge(cur, to) == DMesh3.InvalidID; guard++)
            {
                Vector3d P = Target.GetVertex(cur), d = Q - P;
                int next = -1;
                foreach (int t in Target.VtxTrianglesItr(cur).ToList())
                {
                    if (origin[t] != t0) continue;
                    Index3i tri = Target.GetTriangle(t);
                    int j = tri.a == cur ? 0 : tri.b == cur ? 1 : 2, b = tri[(j + 1) % 3], c = tri[(j + 2) % 3];
                    Vector3d pb = Target.GetVertex(b) - P, pc = Target.GetVertex(c) - P;
                    double sb = pb.Cross(d).Dot(n), sc = d.Cross(pc).Dot(n);
                    // The line runs along a side of this piece to its other end.
                    if (Math.Abs(sb) <= 1e-9 * pb.Length * d.Length && pb.Dot(d) > 0 && pb.Length <= d.Length + tol) { next = b; break; }
                    if (Math.Abs(sc) <= 1e-9 * pc.Length * d.Length && pc.Dot(d) > 0 && pc.Length <= d.Length + tol) { next = c; break; }
                    if (sb > 0 && sc > 0)
                    {
                        // It leaves this piece through the opposite side (b, c).
                        double u = sb / (sb + sc);
                        Vector3d B = P + pb, X = B + (pc - pb) * u;
                        if (X.Distance(B) <= tol) next = b;
                        else if (X.Distance(P + pc) <= tol) next = c;
                        else if (Flip(t, cur, b, c, n)) next = cur;
                        else
                        {
                            // A curve already on (b, c) keeps both halves.
                            bool onCurve = curve.Contains(Key(b, c));
                            next = Split(Target.FindEdge(b, c), b, u);
                            if (onCurve) { curve.Add(Key(b, next)); curve.Add(Key(next, c)); }
                        }
                        break;
                    }
                }
                if (next < 0) return; // lost to rounding: this bit of the curve is left out
                if (next != cur) curve.Add(Key(cur, next));
                cur = next;
            }
            if (cur != to && Target.FindEdge(cur, to) != DMesh3.InvalidID) curve.Add(Key(cur, to));
        }

        static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);

        /// <summary>
        /// Turns side (b, c) of piece t = (cur, b, c) into the other diagonal (cur, o) of the two
        /// pieces beside it, where both are pieces of the same original triangle, (b, c) carries no
        /// curve and the two make a convex quad. This moves the line on without a new vertex.
        /// </summary>
        bool Flip(int t, int cur, int b, int c, Vector3d n)
        {
            if (curve.Contains(Key(b, c))) return false;
            Index2i et = Target.GetEdgeT(Target.FindEdge(b, c));
            int t2 = et.a == t ? et.b : et.a;
            if (t2 == DMesh3.InvalidID || origin[t2] != origin[t]) return false;
            int o = Target.OtherVertex(t2, b, c);
            if (Target.FindEdge(cur, o) != DMesh3.InvalidID) return false;
            Vector3d P = Target.GetVertex(cur), po = Target.GetVertex(o) - P, pb = Target.GetVertex(b) - P, pc = Target.GetVertex(c) - P;
            double eps = 1e-9 * po.Length;
            if (po.Cross(pb).Dot(n) >= -eps * pb.Length || po.Cross(pc).Dot(n) <= eps * pc.Length) return false;
            Target.ReplaceTrianglePair(t, new Index3i(cur, b, o), t2, new Index3i(cur, o, c));
            return true;
        }
    }

    public class MeshPlaneCut
    {
        public DMesh3 Mesh;
        Vector3d origin, normal;

        public MeshPlaneCut(DMesh3 mesh, Vector3d origin, Vector3d normal)
        {
            Mesh = mesh;
            this.origin = origin;
            this.normal = normal.Normalized;
        }

        /// <summary>Splits the edges that cross the plane at the plane and removes the triangles on
        /// the side the normal points to.</summary>
        public void Cut()
        {
            double side(int v)
            {
                double d = (Mesh.GetVertex(v) - origin).Dot(normal);
                return Math.Abs(d) <= 1e-8 ? 0 : d;
            }
            // Edges made by the splits end on the plane, so they never need a split themselves.
            for (int e = 0; e < Mesh.edgeV.Count; e++)
            {
                if (!Mesh.IsEdge(e)) continue;
                Index2i ev = Mesh.GetEdgeV(e);
                double da = side(ev.a), db = side(ev.b);
                if (da * db < 0) Mesh.SplitEdge(e, out _, da / (da - db));
            }
            foreach (int t in Mesh.TriangleIndices().ToList())
            {
                Index3i tri = Mesh.GetTriangle(t);
                if (side(tri.a) > 0 || side(tri.b) > 0 || side(tri.c) > 0) Mesh.RemoveTriangle(t, true);
            }
        }
    }
}
