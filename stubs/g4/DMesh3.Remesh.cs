// Stand-in for the geometry library's edge flip on DMesh3 (namespace g4), used by the remesher.
namespace g4
{
    public partial class DMesh3
    {
        /// <summary>
        /// Replaces inner edge (a,b) of triangles (a,b,c) and (b,a,d) by the edge (c,d), keeping
        /// both triangle ids. Fails on a boundary edge or where the edge (c,d) already exists.
        /// </summary>
        internal MeshResult FlipEdge(int eid)
        {
            if (!IsEdge(eid)) return MeshResult.Failed_NotAnEdge;
            Index2i ev = edgeV[eid], et = edgeT[eid];
            if (et.b == InvalidID) return MeshResult.Failed_WouldCreateNonManifold;
            int t0 = et.a, t1 = et.b;
            // Orient so that t0 runs a -> b.
            int a = ev.a, b = ev.b;
            if (!EdgeRunsForward(t0, a, b)) { a = ev.b; b = ev.a; }
            int c = OtherVertex(t0, a, b), d = OtherVertex(t1, a, b);
            if (c == d || FindEdge(c, d) != InvalidID) return MeshResult.Failed_WouldCreateNonManifold;
            // Both are unhooked first: Attach expects each existing edge to have one triangle.
            Detach(t0); Detach(t1);
            triangles[t0] = new Index3i(c, a, d);
            triangles[t1] = new Index3i(d, b, c);
            Attach(t0); Attach(t1);
            return MeshResult.Ok;
        }
    }
}
