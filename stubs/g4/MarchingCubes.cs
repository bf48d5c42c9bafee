// Stand-in for the geometry library's marching cubes (g4.MarchingCubes) and its seeded variant
// (gs.MarchingCubesPro): meshes the zero level of an implicit function over a grid of cubes, one
// shared vertex per crossed grid edge, triangles facing toward positive values.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using g4;

namespace g4
{
    public class MarchingCubes
    {
        public enum RootfindingModes { SingleLerp, LerpSteps }

        public BoundedImplicitFunction3d Implicit;
        public AxisAlignedBox3d Bounds;
        public double CubeSize = 0.1;
        public RootfindingModes RootMode = RootfindingModes.SingleLerp;
        public int RootModeSteps = 5;
        public DMesh3 Mesh;

        // Cubes along each axis.
        protected int nx, ny, nz;
        // Vertex ids of crossed grid edges: in Generate, the x and y edges of the lower and upper
        // corner slices and the z edges between them; in GenerateContinuation, all by key.
        int[] xLo, yLo, xHi, yHi, zMid;
        protected Dictionary<long, int> edgeVertices;

        protected bool Setup()
        {
            Mesh = new DMesh3();
            nx = Count(Bounds.Max.x - Bounds.Min.x);
            ny = Count(Bounds.Max.y - Bounds.Min.y);
            nz = Count(Bounds.Max.z - Bounds.Min.z);
            return nx > 0 && ny > 0 && nz > 0;
        }

        int Count(double width) => width > 0 && CubeSize > 0 ? Math.Max(1, (int)Math.Ceiling(width / CubeSize - 1e-9)) : 0;

        protected Vector3d Corner(int i, int j, int k) =>
            new Vector3d(Bounds.Min.x + i * CubeSize, Bounds.Min.y + j * CubeSize, Bounds.Min.z + k * CubeSize);

        /// <summary>
        /// Meshes the whole grid, a few corner slices at a time (evaluated in parallel, each
        /// corner once), keeping vertex ids only for the edges of the slices in hand.
        /// </summary>
        public void Generate()
        {
            edgeVertices = null;
            if (!Setup()) return;
            int sx = nx + 1, n = sx * (ny + 1), batch = Math.Max(1, (1 << 20) / n);
            var slab = new double[batch + 1][];
            for (int s = 0; s <= batch; s++) slab[s] = new double[n];
            xLo = Fresh(n); yLo = Fresh(n); xHi = new int[n]; yHi = new int[n]; zMid = new int[n];
            Evaluate(0, 1, slab);
            var vals = new double[8];
            for (int k0 = 0; k0 < nz; k0 += batch)
            {
                int count = Math.Min(batch, nz - k0);
                Evaluate(k0 + 1, count, slab);
                for (int s = 0; s < count; s++)
                {
                    double[] lo = slab[s], hi = slab[s + 1];
                    Fill(xHi); Fill(yHi); Fill(zMid);
                    for (int j = 0; j < ny; j++)
                    {
                        int r0 = j * sx, r1 = r0 + sx;
                        // Corner bits of the cube's x = i side sit at even positions, x = i + 1 at odd.
                        int left = Neg(lo[r0]) | Neg(lo[r1]) << 2 | Neg(hi[r0]) << 4 | Neg(hi[r1]) << 6;
                        for (int i = 0; i < nx; i++)
                        {
                            int right = Neg(lo[r0 + i + 1]) << 1 | Neg(lo[r1 + i + 1]) << 3 | Neg(hi[r0 + i + 1]) << 5 | Neg(hi[r1 + i + 1]) << 7;
                            int cfg = left | right;
                            left = right >> 1;
                            if (cfg == 0 || cfg == 255) continue;
                            for (int c = 0; c < 8; c++) vals[c] = ((c & 4) == 0 ? lo : hi)[i + (c & 1) + (j + (c >> 1 & 1)) * sx];
                            EmitCube(cfg, i, j, k0 + s, vals);
                        }
                    }
                    (xLo, xHi) = (xHi, xLo);
                    (yLo, yHi) = (yHi, yLo);
                }
                (slab[0], slab[count]) = (slab[count], slab[0]);
            }
        }

        static int Neg(double v) => v < 0 ? 1 : 0;
        static int[] Fresh(int n) { var a = new int[n]; Fill(a); return a; }
        static void Fill(int[] a) { for (int q = 0; q < a.Length; q++) a[q] = -1; }

        /// <summary>Corner values of slices k .. k + count - 1 into slab[first slot ..].</summary>
        void Evaluate(int k, int count, double[][] slab)
        {
            int sx = nx + 1, rows = ny + 1, slot = k == 0 ? 0 : 1;
            Parallel.For(0, count * rows, r =>
            {
                int s = r / rows, j = r % rows;
                double[] values = slab[slot + s];
                for (int i = 0; i < sx; i++)
                {
                    Vector3d p = Corner(i, j, k + s);
                    values[i + j * sx] = Implicit.Value(ref p);
                }
            });
        }

        /// <summary>Adds the triangles of cube (i, j, k), whose corners have values vals.</summary>
        protected void EmitCube(int cfg, int i, int j, int k, double[] vals)
        {
            int[][] loops = Loops[cfg];
            for (int l = 0; l < loops.Length; l++)
            {
                int[] loop = loops[l];
                int m = loop.Length, r = FanRoots[cfg][l];
                var ids = new int[m];
                for (int q = 0; q < m; q++) ids[q] = EdgeVertex(loop[q], i, j, k, vals);
                if (r >= 0)
                {
                    for (int q = 1; q < m - 1; q++) Mesh.AppendTriangle(ids[r], ids[(r + q) % m], ids[(r + q + 1) % m]);
                    continue;
                }
                var centre = Vector3d.Zero;
                foreach (int id in ids) centre += Mesh.GetVertex(id);
                int cv = Mesh.AppendVertex(centre / m);
                for (int q = 0; q < m; q++) Mesh.AppendTriangle(cv, ids[q], ids[(q + 1) % m]);
            }
        }

        int EdgeVertex(int e, int i, int j, int k, double[] vals)
        {
            int c0 = EdgeCorner[e], axis = EdgeAxis[e], c1 = c0 | 1 << axis;
            int gi = i + (c0 & 1), gj = j + (c0 >> 1 & 1), gk = k + (c0 >> 2 & 1);
            int[] slot = null;
            int idx = gi + gj * (nx + 1);
            long key = (((long)gk * (ny + 1) + gj) * (nx + 1) + gi) * 3 + axis;
            if (edgeVertices == null)
            {
                slot = axis == 2 ? zMid : axis == 0 ? (gk == k ? xLo : xHi) : (gk == k ? yLo : yHi);
                if (slot[idx] >= 0) return slot[idx];
            }
            else if (edgeVertices.TryGetValue(key, out int found)) return found;
            Vector3d p0 = Corner(gi, gj, gk), p1 = Corner(gi + (c1 & 1) - (c0 & 1), gj + (c1 >> 1 & 1) - (c0 >> 1 & 1), gk + (c1 >> 2 & 1) - (c0 >> 2 & 1));
            int v = Mesh.AppendVertex(Root(p0, vals[c0], p1, vals[c1]));
            if (slot != null) slot[idx] = v; else edgeVertices[key] = v;
            return v;
        }

        /// <summary>
        /// The crossing on segment p0-p1: the linear estimate, refined with LerpSteps by up to
        /// RootModeSteps false-position steps (halving a stale end's value, so both ends move).
        /// </summary>
        Vector3d Root(Vector3d p0, double f0, Vector3d p1, double f1)
        {
            double ta = 0, tb = 1, fa = f0, fb = f1, t = fa / (fa - fb);
            if (RootMode == RootfindingModes.LerpSteps)
            {
                int kept = 0;
                for (int s = 0; s < RootModeSteps; s++)
                {
                    Vector3d p = Vector3d.Lerp(p0, p1, t);
                    double f = Implicit.Value(ref p);
                    if (Math.Abs(f) < 1e-9 * CubeSize) break;
                    if ((f < 0) == (fa < 0)) { ta = t; fa = f; if (kept == 1) fb *= 0.5; kept = 1; }
                    else { tb = t; fb = f; if (kept == -1) fa *= 0.5; kept = -1; }
                    t = ta + (tb - ta) * fa / (fa - fb);
                }
            }
            return Vector3d.Lerp(p0, p1, t);
        }

        // Corner c sits at (c & 1, c >> 1 & 1, c >> 2 & 1); bit c of a configuration is set when
        // corner c is inside (negative). Edge e runs from EdgeCorner[e] along EdgeAxis[e]; face f
        // is the side (f & 1) of axis f / 2. Loops[cfg] are the cube's surface loops as edge
        // lists; FanRoots gives the loop position fanned from, or -1 for a fan around the centre.
        static readonly int[] EdgeCorner = new int[12], EdgeAxis = new int[12], EdgeFaces = new int[12];
        protected static readonly int[] FaceMask = new int[6];
        static readonly int[][][] Loops = new int[256][][];
        static readonly int[][] FanRoots = new int[256][];

        static MarchingCubes()
        {
            var edgeOf = new int[8, 8];
            for (int a = 0, e = 0; a < 3; a++)
                for (int c = 0; c < 8; c++)
                    if ((c >> a & 1) == 0) { EdgeCorner[e] = c; EdgeAxis[e] = a; edgeOf[c, c | 1 << a] = edgeOf[c | 1 << a, c] = e; e++; }
            var faces = new int[6][];
            for (int f = 0; f < 6; f++)
            {
                int a = f / 2, s = (f & 1) << a, b = 1 << (a + 1) % 3, c = 1 << (a + 2) % 3;
                faces[f] = new[] { s, s | b, s | b | c, s | c };
                for (int q = 0; q < 4; q++)
                {
                    FaceMask[f] |= 1 << faces[f][q];
                    EdgeFaces[edgeOf[faces[f][q], faces[f][(q + 1) % 4]]] |= 1 << f;
                }
            }
            for (int cfg = 0; cfg < 256; cfg++)
            {
                var next = new int[12];
                for (int e = 0; e < 12; e++) next[e] = -1;
                for (int f = 0; f < 6; f++)
                {
                    int[] fc = faces[f];
                    bool In(int q) => (cfg >> fc[q % 4] & 1) == 1;
                    int Edge(int q) => edgeOf[fc[q % 4], fc[(q + 1) % 4]];
                    var cut = new List<int>();
                    for (int q = 0; q < 4; q++) if (In(q) != In(q + 1)) cut.Add(q);
                    int inside = In(0) ? 0 : In(1) ? 1 : In(2) ? 2 : 3;
                    // A face with four crossings keeps its inside corners apart: one segment
                    // cuts off each. Both cubes sharing the face decide alike.
                    if (cut.Count == 2) Link(f, Edge(cut[0]), Edge(cut[1]), fc[inside], next);
                    else if (cut.Count == 4)
                        for (int q = 0; q < 4; q++)
                            if (In(q)) Link(f, Edge(q + 3), Edge(q), fc[q], next);
                }
                var loops = new List<int[]>();
                var roots = new List<int>();
                var seen = new bool[12];
                for (int e = 0; e < 12; e++)
                {
                    if (next[e] < 0 || seen[e]) continue;
                    var loop = new List<int>();
                    for (int x = e; !seen[x]; x = next[x]) { seen[x] = true; loop.Add(x); }
                    loops.Add(loop.ToArray());
                    roots.Add(FanRoot(loop));
                }
                Loops[cfg] = loops.ToArray();
                FanRoots[cfg] = roots.ToArray();
            }
        }

        static Vector3d Position(int c) => new Vector3d(c & 1, c >> 1 & 1, c >> 2 & 1);
        static Vector3d Midpoint(int e) => Position(EdgeCorner[e]) + 0.5 * Position(1 << EdgeAxis[e]);

        /// <summary>
        /// Joins crossings ea and eb on face f, directed so that the direction crossed with the
        /// face's outward normal points to the inside corner: the loops then run so that their
        /// triangles face the outside.
        /// </summary>
        static void Link(int f, int ea, int eb, int insideCorner, int[] next)
        {
            Vector3d n = Position(1 << f / 2) * ((f & 1) == 1 ? 1 : -1);
            Vector3d pa = Midpoint(ea), pb = Midpoint(eb);
            if ((pb - pa).Cross(n).Dot(Position(insideCorner) - 0.5 * (pa + pb)) > 0) next[ea] = eb;
            else next[eb] = ea;
        }

        /// <summary>
        /// A fan root none of whose diagonals joins two crossings on one face: such a diagonal
        /// lies in the face, where the neighbouring cube might use it too.
        /// </summary>
        static int FanRoot(List<int> loop)
        {
            int m = loop.Count;
            for (int r = 0; r < m; r++)
            {
                bool ok = true;
                for (int q = 2; q <= m - 2 && ok; q++) ok = (EdgeFaces[loop[r]] & EdgeFaces[loop[(r + q) % m]]) == 0;
                if (ok) return r;
            }
            return -1;
        }
    }
}

namespace gs
{
    public class MarchingCubesPro : MarchingCubes
    {
        /// <summary>
        /// Meshes only the surface connected to the crossed cubes that hold a seed, walking from
        /// cube to cube through faces the surface crosses. No such cube gives an empty Mesh.
        /// </summary>
        public void GenerateContinuation(IEnumerable<Vector3d> seeds)
        {
            edgeVertices = new Dictionary<long, int>();
            if (!Setup()) return;
            var values = new Dictionary<long, double>();
            var vals = new double[8];
            var queue = new Queue<(int i, int j, int k)>();
            var queued = new HashSet<long>();
            void Visit(int i, int j, int k)
            {
                if (i < 0 || j < 0 || k < 0 || i >= nx || j >= ny || k >= nz) return;
                int cfg = Config(i, j, k, vals, values);
                if (cfg != 0 && cfg != 255 && queued.Add(((long)k * ny + j) * nx + i)) queue.Enqueue((i, j, k));
            }
            foreach (Vector3d s in seeds)
                Visit((int)Math.Floor((s.x - Bounds.Min.x) / CubeSize), (int)Math.Floor((s.y - Bounds.Min.y) / CubeSize), (int)Math.Floor((s.z - Bounds.Min.z) / CubeSize));
            while (queue.Count > 0)
            {
                var (i, j, k) = queue.Dequeue();
                int cfg = Config(i, j, k, vals, values);
                EmitCube(cfg, i, j, k, vals);
                for (int f = 0; f < 6; f++)
                {
                    int on = cfg & FaceMask[f], d = (f & 1) == 1 ? 1 : -1;
                    if (on == 0 || on == FaceMask[f]) continue;
                    if (f / 2 == 0) Visit(i + d, j, k);
                    else if (f / 2 == 1) Visit(i, j + d, k);
                    else Visit(i, j, k + d);
                }
            }
            edgeVertices = null;
        }

        int Config(int i, int j, int k, double[] vals, Dictionary<long, double> values)
        {
            int cfg = 0;
            for (int c = 0; c < 8; c++)
            {
                int ci = i + (c & 1), cj = j + (c >> 1 & 1), ck = k + (c >> 2 & 1);
                long key = ((long)ck * (ny + 1) + cj) * (nx + 1) + ci;
                if (!values.TryGetValue(key, out double v))
                {
                    Vector3d p = Corner(ci, cj, ck);
                    values[key] = v = Implicit.Value(ref p);
                }
                vals[c] = v;
                if (v < 0) cfg |= 1 << c;
            }
            return cfg;
        }
    }
}
