using System;
using g4;

/// <summary>
/// Ray-casting blockout, the counterpart SDFBlockout.CompareWithRayCasting times: rays along the
/// direction from a resolution x resolution grid across the mesh. The first hits, joined into a
/// height field over the grid cells whose four corners all hit, are WrappedMesh.
/// </summary>
public class HeightWrapBlockout
{
    /// <summary>
    /// The wrapped surface, open at its rim and facing back along the direction, toward where
    /// the rays come from.
    /// </summary>
    public DMesh3 WrappedMesh { get; private set; }

    public HeightWrapBlockout(DMesh3 mesh, Vector3d direction, int resolution)
    {
        DirectionalBlockoutImplicit.MakeFrame(direction, out Vector3d u, out Vector3d v, out Vector3d w);
        DirectionalBlockoutImplicit.Extents(mesh, u, v, w, out double aMin, out double aMax, out double bMin, out double bMax, out _, out _);
        int n = Math.Max(2, resolution);
        double da = (aMax - aMin) / (n - 1), db = (bMax - bMin) / (n - 1);
        float[] first = DirectionalBlockoutImplicit.FirstHits(mesh, u, v, w, aMin, bMin, da, db, n, n);

        WrappedMesh = new DMesh3();
        var ids = new int[n * n];
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
            {
                float s = first[i + j * n];
                ids[i + j * n] = float.IsPositiveInfinity(s) ? -1
                    : WrappedMesh.AppendVertex(u * (aMin + i * da) + v * (bMin + j * db) + w * s);
            }
        for (int j = 0; j + 1 < n; j++)
            for (int i = 0; i + 1 < n; i++)
            {
                int c00 = ids[i + j * n], c10 = ids[i + 1 + j * n], c01 = ids[i + (j + 1) * n], c11 = ids[i + 1 + (j + 1) * n];
                if (c00 < 0 || c10 < 0 || c01 < 0 || c11 < 0) continue;
                WrappedMesh.AppendTriangle(c00, c11, c10);
                WrappedMesh.AppendTriangle(c00, c01, c11);
            }
    }
}
