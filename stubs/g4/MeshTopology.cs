// Stand-in for the geometry library's mesh topology helpers (namespace g4): boundary loops,
// connected components, appending and removing, normals, iterators and the opening angle.
using System;
using System.Collections.Generic;
using System.Linq;

namespace g4
{
    public class EdgeLoop
    {
        public int[] Vertices;
        public int[] Edges;

        public EdgeLoop(DMesh3 mesh, int[] vertices, int[] edges, bool isBoundary)
        {
            Vertices = vertices; Edges = edges;
        }

        public int VertexCount => Vertices.Length;
        public int EdgeCount => Edges.Length;
    }

    /// <summary>
    /// The mesh's open boundaries as closed loops. Each loop runs the way its boundary edges run
    /// in their own triangles.
    /// </summary>
    public class MeshBoundaryLoops
    {
        readonly DMesh3 Mesh;
        public List<EdgeLoop> Loops = new List<EdgeLoop>();

        public MeshBoundaryLoops(DMesh3 mesh, bool autoCompute = true)
        {
            Mesh = mesh;
            if (autoCompute) Compute();
        }

        public int Count => Loops.Count;

        void Compute()
        {
            Loops.Clear();
            // Each boundary edge, keyed by the vertex it starts from in its triangle.
            var outgoing = new Dictionary<int, List<int>>();
            foreach (int e in Mesh.BoundaryEdgeIndices())
            {
                int from = BoundaryEdgeStart(e);
                if (!outgoing.TryGetValue(from, out var list)) outgoing[from] = list = new List<int>();
                list.Add(e);
            }
            var used = new HashSet<int>();
            foreach (int e0 in Mesh.BoundaryEdgeIndices())
            {
                if (used.Contains(e0)) continue;
                var verts = new List<int>();
                var edges = new List<int>();
                int e = e0;
                while (e != DMesh3.InvalidID && used.Add(e))
                {
                    int from = BoundaryEdgeStart(e);
                    Index2i ev = Mesh.GetEdgeV(e);
                    int to = ev.a == from ? ev.b : ev.a;
                    verts.Add(from);
                    edges.Add(e);
                    // Where boundaries touch at a vertex, the sharpest turn closes the smallest loop
                    // (back at the start, the first edge counts too: taking it closes this loop).
                    Vector3d dir = (Mesh.GetVertex(to) - Mesh.GetVertex(from)).Normalized;
                    e = DMesh3.InvalidID;
                    double best = double.MaxValue;
                    if (outgoing.TryGetValue(to, out var next))
                        foreach (int n in next)
                        {
                            Index2i nv = Mesh.GetEdgeV(n);
                            double turn = dir.Dot((Mesh.GetVertex(nv.a == to ? nv.b : nv.a) - Mesh.GetVertex(to)).Normalized);
                            if ((!used.Contains(n) || n == e0) && turn < best) { best = turn; e = n; }
                        }
                }
                Loops.Add(new EdgeLoop(Mesh, verts.ToArray(), edges.ToArray(), true));
            }
        }

        int BoundaryEdgeStart(int e)
        {
            Index2i ev = Mesh.GetEdgeV(e);
            return Mesh.EdgeRunsForward(Mesh.GetEdgeT(e).a, ev.a, ev.b) ? ev.a : ev.b;
        }
    }

    /// <summary>Groups the triangles into pieces joined through shared edges.</summary>
    public class MeshConnectedComponents
    {
        public struct Component { public int[] Indices; }

        readonly DMesh3 Mesh;
        public List<Component> Components = new List<Component>();

        public MeshConnectedComponents(DMesh3 mesh) { Mesh = mesh; }

        public void FindConnectedT()
        {
            Components.Clear();
            var seen = new HashSet<int>();
            foreach (int start in Mesh.TriangleIndices())
            {
                if (!seen.Add(start)) continue;
                var piece = new List<int>();
                var stack = new Stack<int>();
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int t = stack.Pop();
                    piece.Add(t);
                    Index3i tri = Mesh.GetTriangle(t);
                    for (int j = 0; j < 3; j++)
                    {
                        Index2i et = Mesh.GetEdgeT(Mesh.FindEdge(tri[j], tri[(j + 1) % 3]));
                        int other = et.a == t ? et.b : et.a;
                        if (other != DMesh3.InvalidID && seen.Add(other)) stack.Push(other);
                    }
                }
                Components.Add(new Component { Indices = piece.ToArray() });
            }
        }
    }

    public class MeshEditor
    {
        readonly DMesh3 Mesh;
        public MeshEditor(DMesh3 mesh) { Mesh = mesh; }

        public void RemoveTriangles(IEnumerable<int> triangles, bool bRemoveIsolatedVerts)
        {
            foreach (int t in triangles.ToList())
                if (Mesh.IsTriangle(t)) Mesh.RemoveTriangle(t, bRemoveIsolatedVerts);
        }

        /// <summary>
        /// Appends every vertex of appendMesh in order (each gets the next free id) and its
        /// triangles, in group appendGID when that is set.
        /// </summary>
        public void AppendMesh(IMesh appendMesh, int appendGID = -1)
        {
            var source = (DMesh3)appendMesh;
            var map = new Dictionary<int, int>();
            foreach (int v in source.VertexIndices())
            {
                map[v] = Mesh.AppendVertex(source.GetVertex(v));
                Mesh.SetVertexNormal(map[v], (Vector3f)source.GetVertexNormal(v));
            }
            foreach (int t in source.TriangleIndices())
            {
                Index3i tri = source.GetTriangle(t);
                Mesh.AppendTriangle(map[tri.a], map[tri.b], map[tri.c], appendGID >= 0 ? appendGID : source.GetTriangleGroup(t));
            }
        }

        public static void Append(DMesh3 appendTo, DMesh3 append) => new MeshEditor(appendTo).AppendMesh(append);
    }

    public static class MeshNormals
    {
        /// <summary>Sets each vertex normal to the area-weighted mean of its triangles' normals.</summary>
        public static void QuickCompute(DMesh3 mesh)
        {
            var sums = new Vector3d[mesh.MaxVertexID];
            foreach (int t in mesh.TriangleIndices())
            {
                Index3i tri = mesh.GetTriangle(t);
                Vector3d a = mesh.GetVertex(tri.a);
                Vector3d n = (mesh.GetVertex(tri.b) - a).Cross(mesh.GetVertex(tri.c) - a);
                sums[tri.a] += n; sums[tri.b] += n; sums[tri.c] += n;
            }
            foreach (int v in mesh.VertexIndices())
                mesh.SetVertexNormal(v, (Vector3f)sums[v].Normalized);
        }
    }

    public static class MeshIterators
    {
        public static IEnumerable<int> BoundaryVertices(DMesh3 mesh) => mesh.VertexIndices().Where(mesh.IsBoundaryVertex);
    }

    public static class MeshUtil
    {
        /// <summary>
        /// The angle in degrees between the normals of the edge's two triangles (0 where flat);
        /// an open boundary edge gives 180.
        /// </summary>
        public static double OpeningAngleD(DMesh3 mesh, int eid)
        {
            Index2i et = mesh.GetEdgeT(eid);
            if (et.b == DMesh3.InvalidID) return 180;
            double d = mesh.GetTriNormal(et.a).Dot(mesh.GetTriNormal(et.b));
            return Math.Acos(Math.Max(-1, Math.Min(1, d))) * 180.0 / Math.PI;
        }
    }
}
