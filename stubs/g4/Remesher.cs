// Stand-in for the geometry library's remeshing (namespace g4): edge refine flags, edge and
// vertex constraints, the Remesher (split, collapse, flip, smooth, project) and the
// RegionRemesher that remeshes a part of a mesh and puts it back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace g4
{
    [Flags] public enum EdgeRefineFlags { NoConstraint = 0, NoFlip = 1, NoSplit = 2, NoCollapse = 4 }

    public struct EdgeConstraint
    {
        internal EdgeRefineFlags Flags;
        public EdgeConstraint(EdgeRefineFlags rflags) { Flags = rflags; }
    }

    public struct VertexConstraint
    {
        internal bool Fixed;
        internal int SetID;
        public VertexConstraint(bool isFixed, int setID = -1) { Fixed = isFixed; SetID = setID; }
    }

    /// <summary>
    /// Edge constraints are given by edge id, but kept by the edge's two vertices: edge ids change
    /// as the remesher edits the mesh, vertex ids do not.
    /// </summary>
    public class MeshConstraints
    {
        readonly Dictionary<int, EdgeConstraint> byEdgeId = new Dictionary<int, EdgeConstraint>();
        internal readonly Dictionary<long, EdgeRefineFlags> Edges = new Dictionary<long, EdgeRefineFlags>();
        internal readonly Dictionary<int, VertexConstraint> Vertices = new Dictionary<int, VertexConstraint>();

        public void SetOrUpdateEdgeConstraint(int eid, EdgeConstraint ec) => byEdgeId[eid] = ec;
        public void SetOrUpdateVertexConstraint(int vid, VertexConstraint vc) => Vertices[vid] = vc;

        internal static long Key(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

        /// <summary>Ties the constraints given by edge id to the vertices those edges have now.</summary>
        internal void Resolve(DMesh3 mesh)
        {
            foreach (var kv in byEdgeId)
                if (mesh.IsEdge(kv.Key))
                {
                    Index2i ev = mesh.GetEdgeV(kv.Key);
                    Edges[Key(ev.a, ev.b)] = kv.Value.Flags;
                }
            byEdgeId.Clear();
        }

        internal EdgeRefineFlags EdgeFlags(int a, int b) => Edges.TryGetValue(Key(a, b), out var f) ? f : 0;
        internal bool IsFixed(int v) => Vertices.TryGetValue(v, out var c) && c.Fixed;
        internal int SetID(int v) => Vertices.TryGetValue(v, out var c) ? c.SetID : -1;
    }

    /// <summary>
    /// Evens out a mesh's edges. Each pass splits edges longer than MaxEdgeLength, collapses edges
    /// shorter than MinEdgeLength, flips edges to even out valences, smooths vertices toward their
    /// neighbours' average and projects moved vertices onto the projection target. Open
    /// boundary edges are never flipped or collapsed, and boundary or fixed vertices never move.
    /// </summary>
    public class Remesher
    {
        protected DMesh3 mesh;
        MeshConstraints cons = new MeshConstraints();
        MeshProjectionTarget target;

        public bool EnableFlips = true, EnableCollapses = true, EnableSplits = true, EnableSmoothing = true;
        /// <summary>Also skips smoothing moves that would turn a triangle around; collapses and
        /// flips that would do so are always skipped.</summary>
        public bool PreventNormalFlips;
        public bool AllowCollapseFixedVertsWithSameSetID;
        public double MinEdgeLength = 0, MaxEdgeLength = double.MaxValue, SmoothSpeedT = 0.1;
        /// <summary>A flip must lower the valence error by more than this.</summary>
        public double EdgeFlipTolerance { get; set; }

        // A flip may turn no triangle normal by more than about 20 degrees, so creases stay put.
        const double FlipMinNormalDot = 0.94;

        public Remesher(DMesh3 m) { mesh = m; }

        public void SetTargetEdgeLength(double fLength) { MinEdgeLength = 0.66 * fLength; MaxEdgeLength = 1.33 * fLength; }
        public void SetProjectionTarget(MeshProjectionTarget target) => this.target = target;
        public void SetExternalConstraints(MeshConstraints cons) { this.cons = cons ?? new MeshConstraints(); Precompute(); }
        public void Precompute() => cons.Resolve(mesh);

        public void BasicRemeshPass()
        {
            Precompute();
            var moved = new HashSet<int>();
            if (EnableSplits)
                foreach (int e in mesh.EdgeIndices().ToList()) TrySplit(e, moved);
            if (EnableCollapses && MinEdgeLength > 0)
                foreach (int e in mesh.EdgeIndices().ToList()) TryCollapse(e, moved);
            if (EnableFlips)
                foreach (int e in mesh.EdgeIndices().ToList()) TryFlip(e);
            SmoothAndProject(moved);
        }

        Vector3d P(int v) => mesh.GetVertex(v);
        double Length(Index2i ev) => P(ev.a).Distance(P(ev.b));
        bool Free(int v) => !cons.IsFixed(v) && mesh.vEdges[v].Count > 0 && !mesh.IsBoundaryVertex(v);
        static Vector3d Normal(Vector3d a, Vector3d b, Vector3d c) => (b - a).Cross(c - a).Normalized;
        static bool TurnsAround(Vector3d before, Vector3d after) => before.LengthSquared > 0 && before.Dot(after) <= 0;

        void TrySplit(int e, HashSet<int> moved)
        {
            if (!mesh.IsEdge(e)) return;
            Index2i ev = mesh.GetEdgeV(e);
            EdgeRefineFlags flags = cons.EdgeFlags(ev.a, ev.b);
            if (Length(ev) <= MaxEdgeLength || (flags & EdgeRefineFlags.NoSplit) != 0) return;
            if (mesh.SplitEdge(e, out var info, 0.5) != MeshResult.Ok) return;
            int v = info.vNew;
            if (flags == 0) { moved.Add(v); return; }
            // Both halves keep the flags, and the new vertex stays where it is on the edge.
            cons.Edges.Remove(MeshConstraints.Key(ev.a, ev.b));
            cons.Edges[MeshConstraints.Key(ev.a, v)] = flags;
            cons.Edges[MeshConstraints.Key(v, ev.b)] = flags;
            int set = cons.SetID(ev.a);
            cons.Vertices[v] = new VertexConstraint(true, set == cons.SetID(ev.b) ? set : -1);
        }

        void TryCollapse(int e, HashSet<int> moved)
        {
            if (!mesh.IsEdge(e) || mesh.IsBoundaryEdge(e)) return;
            Index2i ev = mesh.GetEdgeV(e);
            int a = ev.a, b = ev.b;
            EdgeRefineFlags flags = cons.EdgeFlags(a, b);
            if (Length(ev) >= MinEdgeLength || (flags & EdgeRefineFlags.NoCollapse) != 0) return;
            bool fa = cons.IsFixed(a), fb = cons.IsFixed(b);
            int keep = a;
            if (fa && fb)
            {
                // Only along a constrained edge, so that a feature line is shortened, not pinched.
                int set = cons.SetID(a);
                if (!AllowCollapseFixedVertsWithSameSetID || flags == 0 || set < 0 || set != cons.SetID(b)) return;
            }
            else if (fb || (!fa && mesh.IsBoundaryVertex(b))) keep = b;
            int remove = keep == a ? b : a;
            // A fixed or boundary vertex stays where it is; two free vertices meet halfway.
            Vector3d pos = fa || fb || mesh.IsBoundaryVertex(keep) ? P(keep) : 0.5 * (P(a) + P(b));
            if (!CollapseKeepsShape(keep, remove, pos)) return;
            var removedEdges = mesh.VtxVerticesItr(remove).Where(n => n != keep)
                .Select(n => (n, f: cons.EdgeFlags(remove, n))).ToList();
            if (mesh.CollapseEdge(keep, remove, out _) != MeshResult.Ok) return;
            mesh.SetVertex(keep, pos);
            cons.Edges.Remove(MeshConstraints.Key(keep, remove));
            foreach (var (n, f) in removedEdges)
            {
                if (f == 0) continue;
                cons.Edges.Remove(MeshConstraints.Key(remove, n));
                cons.Edges[MeshConstraints.Key(keep, n)] = cons.EdgeFlags(keep, n) | f;
            }
            moved.Add(keep);
        }

        /// <summary>No new edge longer than MaxEdgeLength and no triangle turned around.</summary>
        bool CollapseKeepsShape(int keep, int remove, Vector3d pos)
        {
            foreach (int n in mesh.VtxVerticesItr(keep).Concat(mesh.VtxVerticesItr(remove)))
                if (n != keep && n != remove && P(n).Distance(pos) > MaxEdgeLength) return false;
            foreach (int t in mesh.VtxTrianglesItr(keep).Concat(mesh.VtxTrianglesItr(remove)).Distinct())
            {
                Index3i tri = mesh.GetTriangle(t);
                bool hasKeep = tri.a == keep || tri.b == keep || tri.c == keep;
                bool hasRemove = tri.a == remove || tri.b == remove || tri.c == remove;
                if (hasKeep && hasRemove) continue;          // removed by the collapse
                Vector3d at(int v) => v == keep || v == remove ? pos : P(v);
                if (TurnsAround(Normal(P(tri.a), P(tri.b), P(tri.c)), Normal(at(tri.a), at(tri.b), at(tri.c)))) return false;
            }
            return true;
        }

        void TryFlip(int e)
        {
            if (!mesh.IsEdge(e) || mesh.IsBoundaryEdge(e)) return;
            Index2i ev = mesh.GetEdgeV(e), et = mesh.GetEdgeT(e);
            if ((cons.EdgeFlags(ev.a, ev.b) & EdgeRefineFlags.NoFlip) != 0) return;
            int a = ev.a, b = ev.b;
            if (!mesh.EdgeRunsForward(et.a, a, b)) { a = ev.b; b = ev.a; }
            int c = mesh.OtherVertex(et.a, a, b), d = mesh.OtherVertex(et.b, a, b);
            if (c == d || mesh.FindEdge(c, d) != DMesh3.InvalidID) return;
            double before = ValenceError(a, 0) + ValenceError(b, 0) + ValenceError(c, 0) + ValenceError(d, 0);
            double after = ValenceError(a, -1) + ValenceError(b, -1) + ValenceError(c, 1) + ValenceError(d, 1);
            if (before - after <= EdgeFlipTolerance) return;
            Vector3d n0 = Normal(P(a), P(b), P(c)), n1 = Normal(P(b), P(a), P(d));
            Vector3d m0 = Normal(P(c), P(a), P(d)), m1 = Normal(P(d), P(b), P(c));
            if (Math.Min(Math.Min(m0.Dot(n0), m0.Dot(n1)), Math.Min(m1.Dot(n0), m1.Dot(n1))) < FlipMinNormalDot) return;
            if (mesh.FlipEdge(e) == MeshResult.Ok) cons.Edges.Remove(MeshConstraints.Key(a, b));
        }

        /// <summary>Squared distance of the vertex's valence (changed by delta) from the regular
        /// one: 6 inside, 4 on a boundary.</summary>
        double ValenceError(int v, int delta)
        {
            int d = mesh.vEdges[v].Count + delta - (mesh.IsBoundaryVertex(v) ? 4 : 6);
            return d * d;
        }

        void SmoothAndProject(HashSet<int> moved)
        {
            var newPos = new Dictionary<int, Vector3d>();
            if (EnableSmoothing && SmoothSpeedT > 0)
                foreach (int v in mesh.VertexIndices())
                {
                    if (!Free(v)) continue;
                    Vector3d sum = Vector3d.Zero;
                    int n = 0;
                    foreach (int u in mesh.VtxVerticesItr(v)) { sum += P(u); n++; }
                    newPos[v] = Vector3d.Lerp(P(v), sum / n, SmoothSpeedT);
                }
            if (target != null)
                foreach (int v in moved)
                    if (mesh.IsVertex(v) && Free(v) && !newPos.ContainsKey(v)) newPos[v] = P(v);
            foreach (var kv in newPos)
            {
                Vector3d p = target != null ? target.Project(kv.Value) : kv.Value;
                if (PreventNormalFlips && MoveTurnsTriangle(kv.Key, p)) continue;
                mesh.SetVertex(kv.Key, p);
            }
        }

        bool MoveTurnsTriangle(int v, Vector3d pos)
        {
            foreach (int t in mesh.VtxTrianglesItr(v))
            {
                Index3i tri = mesh.GetTriangle(t);
                Vector3d at(int u) => u == v ? pos : P(u);
                if (TurnsAround(Normal(P(tri.a), P(tri.b), P(tri.c)), Normal(at(tri.a), at(tri.b), at(tri.c)))) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Remeshes a copy of some triangles of a mesh, with the vertices and edges where the region
    /// meets the rest of the mesh held fixed; BackPropropagate puts the result in their place.
    /// </summary>
    public class RegionRemesher : Remesher
    {
        readonly DMesh3 baseMesh;
        readonly int[] baseTris;
        readonly Dictionary<int, int> borderToBase = new Dictionary<int, int>();

        public RegionRemesher(DMesh3 mesh, IEnumerable<int> regionTris) : base(new DMesh3(false, false, false, true))
        {
            baseMesh = mesh;
            baseTris = regionTris.Where(mesh.IsTriangle).Distinct().ToArray();
            var inRegion = new HashSet<int>(baseTris);
            var toSub = new Dictionary<int, int>();
            int Sub(int v) => toSub.TryGetValue(v, out int s) ? s : toSub[v] = this.mesh.AppendVertex(mesh.GetVertex(v));
            foreach (int t in baseTris)
            {
                Index3i tri = mesh.GetTriangle(t);
                this.mesh.AppendTriangle(Sub(tri.a), Sub(tri.b), Sub(tri.c), mesh.GetTriangleGroup(t));
            }
            var cons = new MeshConstraints();
            foreach (var kv in toSub)
                if (mesh.VtxTrianglesItr(kv.Key).Any(t => !inRegion.Contains(t)))
                {
                    cons.Vertices[kv.Value] = new VertexConstraint(true);
                    borderToBase[kv.Value] = kv.Key;
                }
            // Edges the region shares with the rest of the mesh are never split, so it still fits.
            foreach (int e in this.mesh.BoundaryEdgeIndices())
            {
                Index2i ev = this.mesh.GetEdgeV(e);
                if (borderToBase.TryGetValue(ev.a, out int a) && borderToBase.TryGetValue(ev.b, out int b)
                    && !mesh.IsBoundaryEdge(mesh.FindEdge(a, b)))
                    cons.Edges[MeshConstraints.Key(ev.a, ev.b)] = EdgeRefineFlags.NoSplit | EdgeRefineFlags.NoFlip | EdgeRefineFlags.NoCollapse;
            }
            SetExternalConstraints(cons);
        }

        /// <summary>Replaces the region's triangles in the mesh by the remeshed ones.</summary>
        public void BackPropropagate()
        {
            foreach (int t in baseTris)
                if (baseMesh.IsTriangle(t)) baseMesh.RemoveTriangle(t, true);
            var map = new Dictionary<int, int>(borderToBase);
            foreach (int v in mesh.VertexIndices())
                if (!map.ContainsKey(v)) map[v] = baseMesh.AppendVertex(mesh.GetVertex(v));
            foreach (int t in mesh.TriangleIndices())
            {
                Index3i tri = mesh.GetTriangle(t);
                baseMesh.AppendTriangle(map[tri.a], map[tri.b], map[tri.c], mesh.GetTriangleGroup(t));
            }
        }
    }
}
