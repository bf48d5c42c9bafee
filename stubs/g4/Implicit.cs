// Stand-in for the geometry library's implicit surfaces (namespace g4): the bounded implicit
// function interface, offset/union/difference, a dense float grid with trilinear sampling, a
// mesh signed-distance grid computed at once, and a lazily sampled, cached mesh distance field.
// Values are negative inside, positive outside.
using System;
using System.Threading.Tasks;

namespace g4
{
    public interface BoundedImplicitFunction3d
    {
        double Value(ref Vector3d pt);
        /// <summary>A box around the inside (the negative region).</summary>
        AxisAlignedBox3d Bounds();
    }

    /// <summary>A's surface moved out by Offset (in when negative).</summary>
    public class ImplicitOffset3d : BoundedImplicitFunction3d
    {
        public BoundedImplicitFunction3d A;
        public double Offset;
        public double Value(ref Vector3d pt) => A.Value(ref pt) - Offset;
        public AxisAlignedBox3d Bounds()
        {
            var b = A.Bounds();
            if (Offset > 0) b.Expand(Offset);
            return b;
        }
    }

    /// <summary>Inside A or inside B.</summary>
    public class ImplicitUnion3d : BoundedImplicitFunction3d
    {
        public BoundedImplicitFunction3d A, B;
        public double Value(ref Vector3d pt) => Math.Min(A.Value(ref pt), B.Value(ref pt));
        public AxisAlignedBox3d Bounds()
        {
            var b = A.Bounds();
            b.Contain(B.Bounds());
            return b;
        }
    }

    /// <summary>Inside A and outside B.</summary>
    public class ImplicitDifference3d : BoundedImplicitFunction3d
    {
        public BoundedImplicitFunction3d A, B;
        public double Value(ref Vector3d pt) => Math.Max(A.Value(ref pt), -B.Value(ref pt));
        public AxisAlignedBox3d Bounds() => A.Bounds();
    }

    /// <summary>Float values on an ni x nj x nk grid, x fastest.</summary>
    public class DenseGrid3f
    {
        internal readonly int ni, nj, nk;
        internal readonly float[] Buffer;
        internal DenseGrid3f(int ni, int nj, int nk) { this.ni = ni; this.nj = nj; this.nk = nk; Buffer = new float[ni * nj * nk]; }
    }

    /// <summary>
    /// Trilinear interpolation of grid node values. Outside the grid the value at the nearest
    /// grid point plus the distance to the grid, which stays positive when the border is.
    /// </summary>
    internal static class Trilinear
    {
        /// <summary>Interpolates buffer values; a NaN (not yet sampled) value comes from missing.</summary>
        public static double Value(float[] buffer, Func<int, float> missing, Vector3d origin, double cell, int ni, int nj, int nk, Vector3d p)
        {
            double outside = 0;
            Axis(p.x - origin.x, cell, ni, ref outside, out int i, out double u);
            Axis(p.y - origin.y, cell, nj, ref outside, out int j, out double v);
            Axis(p.z - origin.z, cell, nk, ref outside, out int k, out double w);
            int n = i + ni * (j + nj * k), up = ni * nj;
            double At(int q) { float f = buffer[q]; return float.IsNaN(f) ? missing(q) : f; }
            double lo = (1 - v) * ((1 - u) * At(n) + u * At(n + 1)) + v * ((1 - u) * At(n + ni) + u * At(n + ni + 1));
            n += up;
            double hi = (1 - v) * ((1 - u) * At(n) + u * At(n + 1)) + v * ((1 - u) * At(n + ni) + u * At(n + ni + 1));
            return (1 - w) * lo + w * hi + Math.Sqrt(outside) * cell;
        }

        static void Axis(double d, double cell, int n, ref double outside, out int c, out double t)
        {
            double f = d / cell, g = Math.Max(0, Math.Min(n - 1, f));
            outside += (f - g) * (f - g);
            c = Math.Min((int)g, n - 2);
            t = g - c;
        }

        public static AxisAlignedBox3d Box(Vector3d origin, double cell, int ni, int nj, int nk) =>
            new AxisAlignedBox3d(origin, origin + new Vector3d(ni - 1, nj - 1, nk - 1) * cell);
    }

    public class DenseGridTrilinearImplicit : BoundedImplicitFunction3d
    {
        readonly DenseGrid3f grid;
        readonly Vector3d origin;
        readonly double cell;
        public DenseGridTrilinearImplicit(DenseGrid3f grid, Vector3d gridOrigin, double cellSize)
        {
            this.grid = grid; origin = gridOrigin; cell = cellSize;
        }
        public double Value(ref Vector3d pt) => Trilinear.Value(grid.Buffer, null, origin, cell, grid.ni, grid.nj, grid.nk, pt);
        public AxisAlignedBox3d Bounds() => Trilinear.Box(origin, cell, grid.ni, grid.nj, grid.nk);
    }

    /// <summary>
    /// Signed distance to a closed mesh on a grid around it: exact within the band (the larger of
    /// NarrowBandMaxDistance and ExactBandWidth cells), the band distance with its sign beyond.
    /// </summary>
    public class MeshSignedDistanceGrid
    {
        readonly DMesh3 mesh;
        public double NarrowBandMaxDistance;
        public int ExactBandWidth = 1;
        public float CellSize;
        public DenseGrid3f Grid { get; private set; }
        public Vector3f GridOrigin { get; private set; }

        public MeshSignedDistanceGrid(DMesh3 mesh, double cellSize) { this.mesh = mesh; CellSize = (float)cellSize; }

        public void Compute()
        {
            double h = CellSize, band = Math.Max(NarrowBandMaxDistance, ExactBandWidth * h);
            var b = mesh.CachedBounds;
            double pad = band + 2 * h;
            GridOrigin = (Vector3f)(b.Min - new Vector3d(pad, pad, pad));
            int ni = (int)Math.Ceiling((b.Width + 2 * pad) / h) + 1;
            int nj = (int)Math.Ceiling((b.Height + 2 * pad) / h) + 1;
            int nk = (int)Math.Ceiling((b.Depth + 2 * pad) / h) + 1;
            var grid = new DenseGrid3f(ni, nj, nk);
            var dist = new MeshGridDistance(mesh, GridOrigin, h, ni, nj);
            // Walking up each column, a query that finds nothing within band + 2 cells proves
            // the next two nodes lie beyond the band, so they are not queried.
            double reach = band + 2 * h;
            Parallel.For(0, nj, j =>
            {
                for (int i = 0; i < ni; i++)
                {
                    int next = 0;
                    for (int k = 0; k < nk; k++)
                    {
                        var p = dist.Origin + new Vector3d(i, j, k) * h;
                        double d = band;
                        if (k >= next)
                        {
                            d = Math.Sqrt(dist.NearestSq(p, reach * reach));
                            next = k + 1 + (int)Math.Max(0, Math.Floor((d - band) / h));
                            d = Math.Min(d, band);
                        }
                        grid.Buffer[i + ni * (j + nj * k)] = (float)(dist.Inside(i, j, p.z) ? -d : d);
                    }
                }
            });
            Grid = grid;
        }
    }

    /// <summary>
    /// The signed distance to a closed mesh, sampled on demand on a grid of cellSize over the
    /// mesh bounds grown by MaxOffsetDistance; each node is computed once and cached. Sizes are
    /// exact up to MaxOffsetDistance plus two cells and capped there.
    /// </summary>
    public class CachingMeshSDF
    {
        public float MaxOffsetDistance;
        readonly DMesh3 mesh;
        readonly double cell;
        internal MeshGridDistance Distance;
        internal int ni, nj, nk;
        internal float[] Cache;

        /// <summary>spatial is accepted for the caller's sake; this class keeps its own tree.</summary>
        public CachingMeshSDF(DMesh3 mesh, double cellSize, DMeshAABBTree3 spatial) { this.mesh = mesh; cell = cellSize; }

        internal double Cell => cell;
        internal AxisAlignedBox3d MeshBounds { get; private set; }

        public void Initialize()
        {
            MeshBounds = mesh.CachedBounds;
            double pad = MaxOffsetDistance + 2 * cell;
            var b = MeshBounds;
            ni = (int)Math.Ceiling((b.Width + 2 * pad) / cell) + 1;
            nj = (int)Math.Ceiling((b.Height + 2 * pad) / cell) + 1;
            nk = (int)Math.Ceiling((b.Depth + 2 * pad) / cell) + 1;
            Distance = new MeshGridDistance(mesh, b.Min - new Vector3d(pad, pad, pad), cell, ni, nj);
            Cache = new float[ni * nj * nk];
            for (int n = 0; n < Cache.Length; n++) Cache[n] = float.NaN;
        }

        /// <summary>Computes and caches node n; concurrent callers may both compute it, to the same result.</summary>
        internal float Sample(int n) =>
            Cache[n] = (float)Distance.Signed(n % ni, n / ni % nj, n / (ni * nj), MaxOffsetDistance + 2 * cell);
    }

    public class CachingMeshSDFImplicit : BoundedImplicitFunction3d
    {
        readonly CachingMeshSDF sdf;
        readonly Func<int, float> sample;
        public CachingMeshSDFImplicit(CachingMeshSDF sdf) { this.sdf = sdf; sample = sdf.Sample; }
        public double Value(ref Vector3d pt) =>
            Trilinear.Value(sdf.Cache, sample, sdf.Distance.Origin, sdf.Cell, sdf.ni, sdf.nj, sdf.nk, pt);
        public AxisAlignedBox3d Bounds() => sdf.MeshBounds;
    }
}
