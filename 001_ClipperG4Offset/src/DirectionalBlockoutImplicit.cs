using System;
using g4;

/// <summary>
/// Directional blockout as an implicit function: the mesh swept along a direction from the first
/// surface it meets down to its own far extent along that direction, so undercuts (and, for
/// printing, the room under overhangs) are filled. It rests on a height map in the plane normal
/// to the direction, gridResolution cells across the mesh's wider side.
/// </summary>
public class DirectionalBlockoutImplicit : BoundedImplicitFunction3d
{
    // u and v span the map plane, w is the direction; depths are measured along w.
    private readonly Vector3d u, v, w;
    private readonly double a0, b0, cell, farDepth;
    private readonly int ni, nj;
    // Per map node: depth of the first hit (a node that misses takes its nearest hit's depth),
    // and the signed distance in the plane to the region the rays hit (negative inside it).
    private readonly float[] depth, planeDistance;
    private readonly AxisAlignedBox3d bounds;

    public DirectionalBlockoutImplicit(DMesh3 mesh, Vector3d direction, int gridResolution)
    {
        MakeFrame(direction, out u, out v, out w);
        Extents(mesh, u, v, w, out double aMin, out double aMax, out double bMin, out double bMax, out double sMin, out farDepth);
        cell = Math.Max(aMax - aMin, bMax - bMin) / Math.Max(1, gridResolution);
        if (!(cell > 0)) cell = 1;
        // Two cells of margin, so every hit node has missing nodes around the map's edge.
        a0 = aMin - 2 * cell;
        b0 = bMin - 2 * cell;
        ni = (int)Math.Ceiling((aMax - aMin) / cell) + 5;
        nj = (int)Math.Ceiling((bMax - bMin) / cell) + 5;
        depth = FirstHits(mesh, u, v, w, a0, b0, cell, cell, ni, nj);

        var hit = new bool[ni * nj];
        var miss = new bool[ni * nj];
        bool any = false;
        for (int n = 0; n < hit.Length; n++)
        {
            hit[n] = !float.IsPositiveInfinity(depth[n]);
            miss[n] = !hit[n];
            any |= hit[n];
        }
        Propagate(hit, ni, nj, out float[] toHit, out int[] nearestHit);
        Propagate(miss, ni, nj, out float[] toMiss, out _);
        planeDistance = new float[ni * nj];
        for (int n = 0; n < hit.Length; n++)
        {
            // The edge of the hit region is taken halfway between a hit node and a missing one.
            planeDistance[n] = !any ? (float)cell : (float)((hit[n] ? 0.5 - toMiss[n] : toHit[n] - 0.5) * cell);
            if (!hit[n]) depth[n] = any ? depth[nearestHit[n]] : (float)farDepth;
        }

        bounds = AxisAlignedBox3d.Empty;
        for (int c = 0; c < 8; c++)
            bounds.Contain(u * ((c & 1) == 0 ? aMin : aMax) + v * ((c & 2) == 0 ? bMin : bMax) + w * ((c & 4) == 0 ? sMin : farDepth));
    }

    /// <summary>
    /// Signed distance estimate of the swept solid: the largest of the distance in the plane to
    /// the hit region, the height above the first surface and the depth below the far extent.
    /// </summary>
    public double Value(ref Vector3d pt)
    {
        // Plain arithmetic: this runs for every marching-cubes corner.
        double x = (pt.x * u.x + pt.y * u.y + pt.z * u.z - a0) / cell;
        double y = (pt.x * v.x + pt.y * v.y + pt.z * v.z - b0) / cell;
        double s = pt.x * w.x + pt.y * w.y + pt.z * w.z;
        double cx = x < 0 ? 0 : x > ni - 1 ? ni - 1 : x, cy = y < 0 ? 0 : y > nj - 1 ? nj - 1 : y;
        int i = cx >= ni - 2 ? ni - 2 : (int)cx, j = cy >= nj - 2 ? nj - 2 : (int)cy, n = i + j * ni;
        double tx = cx - i, ty = cy - j;
        double w00 = (1 - tx) * (1 - ty), w10 = tx * (1 - ty), w01 = (1 - tx) * ty, w11 = tx * ty;
        double side = w00 * planeDistance[n] + w10 * planeDistance[n + 1] + w01 * planeDistance[n + ni] + w11 * planeDistance[n + ni + 1];
        if (cx != x || cy != y) side += Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) * cell;
        double top = w00 * depth[n] + w10 * depth[n + 1] + w01 * depth[n + ni] + w11 * depth[n + ni + 1];
        double along = top - s > s - farDepth ? top - s : s - farDepth;
        return side > along ? side : along;
    }

    /// <summary>The box around the mesh's extent in the map frame, which holds the swept solid.</summary>
    public AxisAlignedBox3d Bounds() => bounds;

    /// <summary>
    /// An orthonormal frame with w along direction; the helper axis is X unless the direction is
    /// within about 8 degrees of it.
    /// </summary>
    internal static void MakeFrame(Vector3d direction, out Vector3d u, out Vector3d v, out Vector3d w)
    {
        w = direction.Normalized;
        Vector3d helper = Math.Abs(w.Dot(Vector3d.AxisX)) > 0.99 ? Vector3d.AxisY : Vector3d.AxisX;
        v = w.Cross(helper).Normalized;
        u = v.Cross(w).Normalized;
    }

    internal static void Extents(DMesh3 mesh, Vector3d u, Vector3d v, Vector3d w,
        out double aMin, out double aMax, out double bMin, out double bMax, out double sMin, out double sMax)
    {
        aMin = bMin = sMin = double.MaxValue;
        aMax = bMax = sMax = double.MinValue;
        foreach (int vid in mesh.VertexIndices())
        {
            Vector3d p = mesh.GetVertex(vid);
            aMin = Math.Min(aMin, p.Dot(u)); aMax = Math.Max(aMax, p.Dot(u));
            bMin = Math.Min(bMin, p.Dot(v)); bMax = Math.Max(bMax, p.Dot(v));
            sMin = Math.Min(sMin, p.Dot(w)); sMax = Math.Max(sMax, p.Dot(w));
        }
    }

    /// <summary>
    /// Casts a ray along w through every node (a0 + i*da, b0 + j*db) of the map plane at once, by
    /// rasterizing each triangle over the nodes it covers. Returns per node the depth along w of
    /// the first hit, or positive infinity where the ray misses.
    /// </summary>
    internal static float[] FirstHits(DMesh3 mesh, Vector3d u, Vector3d v, Vector3d w, double a0, double b0, double da, double db, int ni, int nj)
    {
        var first = new float[ni * nj];
        for (int n = 0; n < first.Length; n++) first[n] = float.PositiveInfinity;
        var x = new double[3];
        var y = new double[3];
        var z = new double[3];
        foreach (int tid in mesh.TriangleIndices())
        {
            Index3i t = mesh.GetTriangle(tid);
            for (int c = 0; c < 3; c++)
            {
                Vector3d p = mesh.GetVertex(t[c]);
                x[c] = (p.Dot(u) - a0) / da;
                y[c] = (p.Dot(v) - b0) / db;
                z[c] = p.Dot(w);
            }
            double area = (x[1] - x[0]) * (y[2] - y[0]) - (y[1] - y[0]) * (x[2] - x[0]);
            // Triangles seen edge-on are met by their neighbours at the same depth.
            if (area == 0) continue;
            int i0 = Math.Max(0, (int)Math.Ceiling(Math.Min(x[0], Math.Min(x[1], x[2]))));
            int i1 = Math.Min(ni - 1, (int)Math.Floor(Math.Max(x[0], Math.Max(x[1], x[2]))));
            int j0 = Math.Max(0, (int)Math.Ceiling(Math.Min(y[0], Math.Min(y[1], y[2]))));
            int j1 = Math.Min(nj - 1, (int)Math.Floor(Math.Max(y[0], Math.Max(y[1], y[2]))));
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    double w0 = ((x[1] - i) * (y[2] - j) - (y[1] - j) * (x[2] - i)) / area;
                    double w1 = ((x[2] - i) * (y[0] - j) - (y[2] - j) * (x[0] - i)) / area;
                    double w2 = 1 - w0 - w1;
                    // Nodes on a shared edge count for both triangles, which agree on the depth.
                    if (w0 < -1e-9 || w1 < -1e-9 || w2 < -1e-9) continue;
                    first[i + j * ni] = (float)Math.Min(first[i + j * ni], w0 * z[0] + w1 * z[1] + w2 * z[2]);
                }
        }
        return first;
    }

    /// <summary>
    /// Distance (in nodes) from every node to the nearest seed node, and that seed, by passing
    /// the nearest seed on to neighbours in a forward and a backward sweep.
    /// </summary>
    private static void Propagate(bool[] seed, int ni, int nj, out float[] dist, out int[] nearest)
    {
        dist = new float[ni * nj];
        nearest = new int[ni * nj];
        for (int n = 0; n < seed.Length; n++)
        {
            nearest[n] = seed[n] ? n : -1;
            dist[n] = seed[n] ? 0 : float.MaxValue;
        }
        // The neighbours already visited in a forward sweep; the backward sweep mirrors them.
        int[] di = { -1, -1, 0, 1 }, dj = { 0, -1, -1, -1 };
        for (int pass = 0; pass < 2; pass++)
        {
            int step = pass == 0 ? 1 : -1;
            for (int jj = 0; jj < nj; jj++)
                for (int ii = 0; ii < ni; ii++)
                {
                    int i = pass == 0 ? ii : ni - 1 - ii, j = pass == 0 ? jj : nj - 1 - jj, n = i + j * ni;
                    for (int q = 0; q < 4; q++)
                    {
                        int pi = i + step * di[q], pj = j + step * dj[q];
                        if (pi < 0 || pj < 0 || pi >= ni || pj >= nj || nearest[pi + pj * ni] < 0) continue;
                        int c = nearest[pi + pj * ni];
                        float d = (float)Math.Sqrt((i - c % ni) * (i - c % ni) + (j - c / ni) * (j - c / ni));
                        if (d < dist[n]) { dist[n] = d; nearest[n] = c; }
                    }
                }
        }
    }
}
