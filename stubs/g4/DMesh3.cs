// Stand-in for the geometry library's dynamic triangle mesh DMesh3 (namespace g4): vertices,
// triangles and edges with stable ids (removals leave gaps until CompactInPlace), edge topology
// with at most two triangles an edge, triangle groups and per-vertex normals.
using System;
using System.Collections.Generic;
using System.Linq;

namespace g4
{
    /// <summary>A mesh that can be written out.</summary>
    public interface IMesh { }

    public partial class DMesh3 : IMesh
    {
        public const int InvalidID = -1;
        public const int NonManifoldID = -2;

        public struct EdgeCollapseInfo { }
        public struct EdgeSplitInfo { public int vNew, tNew0, tNew1; }

        // Vertices: position, alive flag, normal (when wanted).
        internal List<Vector3d> vertices = new List<Vector3d>();
        internal List<bool> vAlive = new List<bool>();
        internal List<Vector3f> normals;
        // Triangles: vertex ids, alive flag, group.
        internal List<Index3i> triangles = new List<Index3i>();
        internal List<bool> tAlive = new List<bool>();
        internal List<int> groups;
        // Edges: ends (a < b) and their one or two triangles (t1 = InvalidID at a boundary).
        internal List<Index2i> edgeV = new List<Index2i>();
        internal List<Index2i> edgeT = new List<Index2i>();
        internal List<bool> eAlive = new List<bool>();
        internal List<List<int>> vEdges = new List<List<int>>();
        int maxGroup = 0;

        public DMesh3(bool bWantNormals = true, bool bWantColors = false, bool bWantUVs = false, bool bWantTriGroups = false)
        {
            if (bWantNormals) normals = new List<Vector3f>();
            if (bWantTriGroups) groups = new List<int>();
        }

        public DMesh3(DMesh3 copy, bool bCompact = false, bool bWantNormals = true, bool bWantColors = true, bool bWantUVs = true)
            : this(bWantNormals && copy.normals != null, false, false, copy.groups != null)
        {
            var map = new int[copy.vertices.Count];
            for (int v = 0; v < copy.vertices.Count; v++)
            {
                if (!copy.vAlive[v] && bCompact) { map[v] = InvalidID; continue; }
                map[v] = AppendVertex(copy.vertices[v]);
                if (normals != null) normals[map[v]] = copy.normals[v];
                if (!copy.vAlive[v]) vAlive[map[v]] = false;
            }
            for (int t = 0; t < copy.triangles.Count; t++)
            {
                if (!copy.tAlive[t])
                {
                    if (!bCompact) { triangles.Add(default); tAlive.Add(false); groups?.Add(0); }
                    continue;
                }
                Index3i tri = copy.triangles[t];
                AppendTriangle(map[tri.a], map[tri.b], map[tri.c], copy.GetTriangleGroup(t));
            }
            maxGroup = copy.maxGroup;
        }

        public int VertexCount => vAlive.Count(b => b);
        public int TriangleCount => tAlive.Count(b => b);
        public int MaxVertexID => vertices.Count;
        public int MaxTriangleID => triangles.Count;

        public AxisAlignedBox3d CachedBounds
        {
            get
            {
                var box = AxisAlignedBox3d.Empty;
                foreach (int v in VertexIndices()) box.Contain(vertices[v]);
                return box;
            }
        }

        public bool IsVertex(int vID) => vID >= 0 && vID < vertices.Count && vAlive[vID];
        public bool IsTriangle(int tID) => tID >= 0 && tID < triangles.Count && tAlive[tID];
        public bool IsEdge(int eID) => eID >= 0 && eID < edgeV.Count && eAlive[eID];
        public bool IsBoundaryEdge(int eid) => edgeT[eid].b == InvalidID;
        public bool IsBoundaryVertex(int vID) => vEdges[vID].Any(e => edgeT[e].b == InvalidID);

        public Vector3d GetVertex(int vID) => vertices[vID];
        public void SetVertex(int vID, Vector3d vNewPos) => vertices[vID] = vNewPos;
        public Index3i GetTriangle(int tID) => triangles[tID];
        public Index2i GetEdgeV(int eID) => edgeV[eID];
        internal Index2i GetEdgeT(int eID) => edgeT[eID];
        internal int GetTriangleGroup(int tID) => groups != null ? groups[tID] : 0;
        internal Vector3d GetVertexNormal(int vID) => normals != null ? normals[vID] : Vector3d.Zero;
        internal void SetVertexNormal(int vID, Vector3f n) { if (normals != null) normals[vID] = n; }

        internal Vector3d GetTriNormal(int tID)
        {
            Index3i t = triangles[tID];
            return (vertices[t.b] - vertices[t.a]).Cross(vertices[t.c] - vertices[t.a]).Normalized;
        }

        public double GetTriArea(int tID)
        {
            Index3i t = triangles[tID];
            return 0.5 * (vertices[t.b] - vertices[t.a]).Cross(vertices[t.c] - vertices[t.a]).Length;
        }

        public int FindEdge(int vA, int vB)
        {
            if (!IsVertex(vA)) return InvalidID;
            foreach (int e in vEdges[vA])
            {
                Index2i ev = edgeV[e];
                if ((ev.a == vA && ev.b == vB) || (ev.a == vB && ev.b == vA)) return e;
            }
            return InvalidID;
        }

        public IEnumerable<int> VertexIndices() { for (int i = 0; i < vertices.Count; i++) if (vAlive[i]) yield return i; }
        public IEnumerable<int> TriangleIndices() { for (int i = 0; i < triangles.Count; i++) if (tAlive[i]) yield return i; }
        public IEnumerable<int> EdgeIndices() { for (int i = 0; i < edgeV.Count; i++) if (eAlive[i]) yield return i; }
        public IEnumerable<int> BoundaryEdgeIndices() => EdgeIndices().Where(IsBoundaryEdge);
        internal IEnumerable<int> VtxEdgesItr(int vID) => vEdges[vID];

        public IEnumerable<int> VtxTrianglesItr(int vID)
        {
            var seen = new HashSet<int>();
            foreach (int e in vEdges[vID])
            {
                Index2i et = edgeT[e];
                if (seen.Add(et.a)) yield return et.a;
                if (et.b != InvalidID && seen.Add(et.b)) yield return et.b;
            }
        }

        /// <summary>The other vertices joined to vID by an edge.</summary>
        internal IEnumerable<int> VtxVerticesItr(int vID) =>
            vEdges[vID].Select(e => edgeV[e].a == vID ? edgeV[e].b : edgeV[e].a);

        public int AppendVertex(Vector3d v)
        {
            vertices.Add(v);
            vAlive.Add(true);
            normals?.Add(new Vector3f(0, 0, 0));
            vEdges.Add(new List<int>());
            return vertices.Count - 1;
        }

        /// <summary>
        /// Adds a triangle; returns InvalidID for bad or repeated vertices, NonManifoldID where an
        /// edge would get a third triangle or the triangle repeats an existing one.
        /// </summary>
        public int AppendTriangle(int v0, int v1, int v2, int gid = -1)
        {
            if (!IsVertex(v0) || !IsVertex(v1) || !IsVertex(v2) || v0 == v1 || v1 == v2 || v0 == v2)
                return InvalidID;
            if (!CanAttach(v0, v1, v2)) return NonManifoldID;
            triangles.Add(new Index3i(v0, v1, v2));
            tAlive.Add(true);
            if (groups != null)
            {
                groups.Add(Math.Max(gid, 0));
                maxGroup = Math.Max(maxGroup, gid);
            }
            int tid = triangles.Count - 1;
            Attach(tid);
            return tid;
        }

        /// <summary>True when a triangle on these vertices gives no edge a third triangle and
        /// repeats no existing triangle.</summary>
        internal bool CanAttach(int v0, int v1, int v2)
        {
            int e0 = FindEdge(v0, v1), e1 = FindEdge(v1, v2), e2 = FindEdge(v2, v0);
            foreach (int e in new[] { e0, e1, e2 })
                if (e != InvalidID && edgeT[e].b != InvalidID) return false;
            // A triangle on the same three vertices would hold all three edges, e0 among them.
            if (e0 != InvalidID && e1 != InvalidID && e2 != InvalidID && OtherVertex(edgeT[e0].a, v0, v1) == v2)
                return false;
            return true;
        }

        /// <summary>Hooks triangle tid into the edges of its three sides, making new edges.</summary>
        internal void Attach(int tid)
        {
            Index3i t = triangles[tid];
            for (int j = 0; j < 3; j++)
            {
                int a = t[j], b = t[(j + 1) % 3];
                int e = FindEdge(a, b);
                if (e == InvalidID)
                {
                    edgeV.Add(new Index2i(Math.Min(a, b), Math.Max(a, b)));
                    edgeT.Add(new Index2i(tid, InvalidID));
                    eAlive.Add(true);
                    e = edgeV.Count - 1;
                    vEdges[a].Add(e);
                    vEdges[b].Add(e);
                }
                else edgeT[e] = new Index2i(edgeT[e].a, tid);
            }
        }

        /// <summary>Unhooks triangle tid from its edges, removing edges left with no triangle.</summary>
        internal void Detach(int tid)
        {
            Index3i t = triangles[tid];
            for (int j = 0; j < 3; j++)
            {
                int a = t[j], b = t[(j + 1) % 3];
                int e = FindEdge(a, b);
                Index2i et = edgeT[e];
                if (et.a == tid) et = new Index2i(et.b, InvalidID);
                else if (et.b == tid) et = new Index2i(et.a, InvalidID);
                if (et.a == InvalidID)
                {
                    eAlive[e] = false;
                    vEdges[a].Remove(e);
                    vEdges[b].Remove(e);
                }
                edgeT[e] = et;
            }
        }

        /// <summary>Gives live triangle tid new vertices, keeping its id.</summary>
        internal void ReplaceTriangle(int tid, Index3i tri)
        {
            Detach(tid);
            triangles[tid] = tri;
            Attach(tid);
        }

        public void RemoveTriangle(int tID) => RemoveTriangle(tID, true);

        internal void RemoveTriangle(int tID, bool bRemoveIsolatedVertices)
        {
            Detach(tID);
            tAlive[tID] = false;
            if (!bRemoveIsolatedVertices) return;
            Index3i t = triangles[tID];
            for (int j = 0; j < 3; j++)
                if (vEdges[t[j]].Count == 0) vAlive[t[j]] = false;
        }

        internal void RemoveVertex(int vID)
        {
            foreach (int t in VtxTrianglesItr(vID).ToList()) RemoveTriangle(t, false);
            vAlive[vID] = false;
        }

        public int AllocateTriangleGroup() => ++maxGroup;

        public void SetTriangleGroup(int tid, int group_id)
        {
            if (groups == null) groups = Enumerable.Repeat(0, triangles.Count).ToList();
            groups[tid] = group_id;
            maxGroup = Math.Max(maxGroup, group_id);
        }

        /// <summary>Renumbers vertices and triangles so that the ids have no gaps.</summary>
        public void CompactInPlace(bool bComputeCompactInfo = false)
        {
            var copy = new DMesh3(this, true);
            vertices = copy.vertices; vAlive = copy.vAlive; normals = copy.normals;
            triangles = copy.triangles; tAlive = copy.tAlive; groups = copy.groups;
            edgeV = copy.edgeV; edgeT = copy.edgeT; eAlive = copy.eAlive; vEdges = copy.vEdges;
        }

        public void ReverseOrientation(bool bFlipNormals = true)
        {
            for (int t = 0; t < triangles.Count; t++)
            {
                Index3i tri = triangles[t];
                triangles[t] = new Index3i(tri.a, tri.c, tri.b);
            }
            if (bFlipNormals && normals != null)
                for (int v = 0; v < normals.Count; v++)
                    normals[v] = new Vector3f(-normals[v].x, -normals[v].y, -normals[v].z);
        }

        /// <summary>
        /// Checks that every triangle, edge and vertex agrees with the others and that each edge
        /// is used once in each direction; without bAllowNonManifoldVertices, also that the
        /// triangles around each vertex form one fan.
        /// </summary>
        public void CheckValidity(bool bAllowNonManifoldVertices = false, FailMode eFailMode = FailMode.Throw)
        {
            void check(bool ok, string what) { if (!ok) throw new Exception("DMesh3.CheckValidity: " + what); }
            foreach (int t in TriangleIndices())
            {
                Index3i tri = triangles[t];
                for (int j = 0; j < 3; j++)
                {
                    check(IsVertex(tri[j]), $"triangle {t} uses a removed vertex");
                    int e = FindEdge(tri[j], tri[(j + 1) % 3]);
                    check(e != InvalidID && (edgeT[e].a == t || edgeT[e].b == t), $"triangle {t} is not on its edge");
                }
            }
            foreach (int e in EdgeIndices())
            {
                Index2i et = edgeT[e], ev = edgeV[e];
                check(IsTriangle(et.a) && (et.b == InvalidID || IsTriangle(et.b)), $"edge {e} has a removed triangle");
                if (et.b != InvalidID)
                    check(EdgeRunsForward(et.a, ev.a, ev.b) != EdgeRunsForward(et.b, ev.a, ev.b), $"edge {e} has inconsistent orientation");
            }
            foreach (int v in VertexIndices())
            {
                if (!bAllowNonManifoldVertices && vEdges[v].Count > 0)
                    check(CountFans(v) == 1, $"vertex {v} is non-manifold");
            }
        }

        /// <summary>True when triangle t walks from a to b (rather than from b to a).</summary>
        internal bool EdgeRunsForward(int t, int a, int b)
        {
            Index3i tri = triangles[t];
            for (int j = 0; j < 3; j++)
                if (tri[j] == a) return tri[(j + 1) % 3] == b;
            return false;
        }

        /// <summary>True when the loop's first edge runs the way it does in its own triangle.</summary>
        internal bool LoopRunsWithBoundary(int[] loop)
        {
            int e = FindEdge(loop[0], loop[1]);
            return e == InvalidID || EdgeRunsForward(edgeT[e].a, loop[0], loop[1]);
        }

        /// <summary>The number of edge-connected fans of triangles around vertex v.</summary>
        internal int CountFans(int v)
        {
            var tris = VtxTrianglesItr(v).ToList();
            var seen = new HashSet<int>();
            int fans = 0;
            foreach (int start in tris)
            {
                if (!seen.Add(start)) continue;
                fans++;
                var stack = new Stack<int>();
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int t = stack.Pop();
                    foreach (int e in vEdges[v])
                    {
                        Index2i et = edgeT[e];
                        int other = et.a == t ? et.b : et.b == t ? et.a : InvalidID;
                        if (other != InvalidID && seen.Add(other)) stack.Push(other);
                    }
                }
            }
            return fans;
        }

        /// <summary>
        /// Joins the edge between vKeep and vRemove at its midpoint, keeping vKeep. Fails where the
        /// two are not joined by an edge or where the collapse would change the topology (the ends
        /// share neighbours other than the edge's opposite vertices, an inner edge joins two
        /// boundary vertices, or the mesh would lose its last triangles around the edge).
        /// </summary>
        public MeshResult CollapseEdge(int vKeep, int vRemove, out EdgeCollapseInfo collapse)
        {
            collapse = new EdgeCollapseInfo();
            int eid = FindEdge(vKeep, vRemove);
            if (eid == InvalidID) return MeshResult.Failed_NotAnEdge;
            Index2i et = edgeT[eid];
            int a = vKeep, b = vRemove;
            var opposite = new HashSet<int> { OtherVertex(et.a, a, b) };
            if (et.b != InvalidID) opposite.Add(OtherVertex(et.b, a, b));
            var shared = new HashSet<int>(VtxVerticesItr(a));
            shared.IntersectWith(VtxVerticesItr(b));
            if (!shared.SetEquals(opposite)) return MeshResult.Failed_InvalidNeighbourhood;
            if (et.b != InvalidID && IsBoundaryVertex(a) && IsBoundaryVertex(b)) return MeshResult.Failed_WouldCreateNonManifold;
            // An edge whose opposite vertex would be left with a single edge pair is a fin.
            foreach (int c in opposite)
                if (vEdges[c].Count <= 2) return MeshResult.Failed_WouldCreateNonManifold;
            // Both opposite vertices joined by an edge: the collapse would fold two triangles together.
            if (opposite.Count == 2 && FindEdge(opposite.First(), opposite.Last()) != InvalidID)
                return MeshResult.Failed_WouldCreateNonManifold;
            if (et.b == InvalidID && VtxTrianglesItr(a).Count() == 1 && VtxTrianglesItr(b).Count() == 1)
                return MeshResult.Failed_WouldCreateNonManifold;

            Vector3d mid = 0.5 * (vertices[a] + vertices[b]);
            RemoveTriangle(et.a, false);
            if (et.b != InvalidID) RemoveTriangle(et.b, false);
            foreach (int t in VtxTrianglesItr(b).ToList())
            {
                Index3i tri = triangles[t];
                ReplaceTriangle(t, new Index3i(tri.a == b ? a : tri.a, tri.b == b ? a : tri.b, tri.c == b ? a : tri.c));
            }
            vAlive[b] = false;
            vertices[a] = mid;
            return MeshResult.Ok;
        }

        internal int OtherVertex(int t, int a, int b)
        {
            Index3i tri = triangles[t];
            return tri.a != a && tri.a != b ? tri.a : tri.b != a && tri.b != b ? tri.b : tri.c;
        }

        /// <summary>Splits the edge at parameter split_t from its first end, and each of its
        /// triangles in two.</summary>
        public MeshResult SplitEdge(int eab, out EdgeSplitInfo split, double split_t)
        {
            split = new EdgeSplitInfo { vNew = InvalidID, tNew0 = InvalidID, tNew1 = InvalidID };
            if (!IsEdge(eab)) return MeshResult.Failed_NotAnEdge;
            Index2i ev = edgeV[eab], et = edgeT[eab];
            int a = ev.a, b = ev.b;
            int vNew = AppendVertex(Vector3d.Lerp(vertices[a], vertices[b], split_t));
            if (normals != null) normals[vNew] = (Vector3f)(0.5 * ((Vector3d)normals[a] + normals[b]));
            var newTris = new List<int>();
            foreach (int t in new[] { et.a, et.b })
            {
                if (t == InvalidID) continue;
                Index3i tri = triangles[t];
                // Rotate so that the split edge is (p, q) and r is opposite.
                int j = 0;
                while (!((tri[j] == a || tri[j] == b) && (tri[(j + 1) % 3] == a || tri[(j + 1) % 3] == b))) j++;
                int p = tri[j], q = tri[(j + 1) % 3], r = tri[(j + 2) % 3];
                ReplaceTriangle(t, new Index3i(p, vNew, r));
                triangles.Add(new Index3i(vNew, q, r));
                tAlive.Add(true);
                groups?.Add(groups[t]);
                Attach(triangles.Count - 1);
                newTris.Add(triangles.Count - 1);
            }
            split = new EdgeSplitInfo { vNew = vNew, tNew0 = newTris[0], tNew1 = newTris.Count > 1 ? newTris[1] : InvalidID };
            return MeshResult.Ok;
        }
    }
}
