// Part of the stand-in for the geometry library's DMesh3 (namespace g4): the triangle poke and the
// edge flip the mesh cutter uses.
namespace g4
{
    public partial class DMesh3
    {
        /// <summary>Splits triangle tid into three around a new vertex at pos, keeping its winding;
        /// the two new triangles take the last two ids.</summary>
        internal int PokeTriangle(int tid, Vector3d pos)
        {
            Index3i t = triangles[tid];
            int v = AppendVertex(pos);
            ReplaceTriangle(tid, new Index3i(t.a, t.b, v));
            foreach (var nt in new[] { new Index3i(t.b, t.c, v), new Index3i(t.c, t.a, v) })
            {
                triangles.Add(nt);
                tAlive.Add(true);
                groups?.Add(groups[tid]);
                Attach(triangles.Count - 1);
            }
            return v;
        }

        /// <summary>Gives two neighbouring triangles new vertices at once (an edge flip).</summary>
        internal void ReplaceTrianglePair(int t1, Index3i tri1, int t2, Index3i tri2)
        {
            Detach(t1);
            Detach(t2);
            triangles[t1] = tri1;
            triangles[t2] = tri2;
            Attach(t1);
            Attach(t2);
        }
    }
}
