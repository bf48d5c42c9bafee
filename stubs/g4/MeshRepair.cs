// Stand-in for the geometry library's loop smoother (g4.MeshLoopSmooth) and automatic mesh
// repair (gs.MeshAutoRepair), as MiniLabel calls them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace g4
{
    /// <summary>Smooths a vertex loop: each round moves every loop vertex halfway toward the
    /// midpoint of its two loop neighbours. Only the loop's vertices move.</summary>
    public class MeshLoopSmooth
    {
        const int Rounds = 3;
        readonly DMesh3 mesh;
        readonly EdgeLoop loop;

        public MeshLoopSmooth(DMesh3 mesh, EdgeLoop loop) { this.mesh = mesh; this.loop = loop; }

        public void Smooth()
        {
            int[] v = loop.Vertices;
            int n = v.Length;
            if (n < 3) return;
            Vector3d[] p = v.Select(mesh.GetVertex).ToArray();
            for (int round = 0; round < Rounds; round++)
                p = Enumerable.Range(0, n)
                    .Select(i => 0.5 * p[i] + 0.25 * (p[(i + n - 1) % n] + p[(i + 1) % n])).ToArray();
            for (int i = 0; i < n; i++) mesh.SetVertex(v[i], p[i]);
        }
    }
}

namespace gs
{
    using g4;

    /// <summary>
    /// Repairs a mesh in place: drops degenerate (zero-area) and duplicate triangles, makes the
    /// winding of each edge-connected piece consistent (closed pieces facing outward), and with
    /// RemoveMode Large keeps only the piece with the largest area.
    /// </summary>
    public class MeshAutoRepair
    {
        public enum RemoveModes { None, Large }

        public RemoveModes RemoveMode = RemoveModes.None;
        readonly DMesh3 mesh;

        public MeshAutoRepair(DMesh3 mesh3) { mesh = mesh3; }

        public void Apply()
        {
            var box = mesh.CachedBounds;
            double minArea = 1e-14 * Math.Max((box.Max - box.Min).LengthSquared, 1e-300);
            var seen = new HashSet<(int, int, int)>();
            foreach (int t in mesh.TriangleIndices().ToList())
            {
                Index3i tri = mesh.GetTriangle(t);
                var key = new[] { tri.a, tri.b, tri.c }.OrderBy(i => i).ToArray();
                if (mesh.GetTriArea(t) <= minArea || !seen.Add((key[0], key[1], key[2])))
                    mesh.RemoveTriangle(t);
            }

            var pieces = new List<List<int>>();
            var done = new HashSet<int>();
            foreach (int start in mesh.TriangleIndices())
            {
                if (!done.Add(start)) continue;
                var piece = new List<int>();
                var stack = new Stack<int>();
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int t = stack.Pop();
                    piece.Add(t);
                    Index3i tri = mesh.GetTriangle(t);
                    for (int j = 0; j < 3; j++)
                    {
                        int a = tri[j], b = tri[(j + 1) % 3];
                        Index2i et = mesh.GetEdgeT(mesh.FindEdge(a, b));
                        int other = et.a == t ? et.b : et.a;
                        if (other == DMesh3.InvalidID || !done.Add(other)) continue;
                        // A neighbour walking the shared edge the same way as t is turned round.
                        if (mesh.EdgeRunsForward(other, a, b)) Flip(other);
                        stack.Push(other);
                    }
                }
                pieces.Add(piece);
            }

            foreach (var piece in pieces)
                if (IsClosed(piece) && SignedVolume(piece) < 0)
                    foreach (int t in piece) Flip(t);

            if (RemoveMode == RemoveModes.Large && pieces.Count > 1)
            {
                var largest = pieces.OrderByDescending(p => p.Sum(mesh.GetTriArea)).First();
                foreach (var piece in pieces)
                    if (piece != largest)
                        foreach (int t in piece) mesh.RemoveTriangle(t);
            }
        }

        void Flip(int t)
        {
            Index3i tri = mesh.GetTriangle(t);
            mesh.ReplaceTriangle(t, new Index3i(tri.a, tri.c, tri.b));
        }

        bool IsClosed(List<int> piece) => piece.All(t =>
        {
            Index3i tri = mesh.GetTriangle(t);
            return Enumerable.Range(0, 3).All(j => !mesh.IsBoundaryEdge(mesh.FindEdge(tri[j], tri[(j + 1) % 3])));
        });

        double SignedVolume(List<int> piece) => piece.Sum(t =>
        {
            Index3i tri = mesh.GetTriangle(t);
            return mesh.GetVertex(tri.a).Dot(mesh.GetVertex(tri.b).Cross(mesh.GetVertex(tri.c))) / 6;
        });
    }
}
