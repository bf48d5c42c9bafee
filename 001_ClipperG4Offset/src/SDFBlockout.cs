using System;
using System.Diagnostics;
using g4;
using gs;

/// <summary>
/// Directional Blockout based on Signed Distance Field (SDF)
/// Main improvements:
/// 1. Use DirectionalBlockoutImplicit instead of ray casting
/// 2. Smoothing and holding support through SDF Offset
/// 3. Direct extraction of mesh from SDF without internal voids
/// </summary>
public class SDFBlockout
{
    /// <summary>
    /// Generated blockout mesh
    /// </summary>
    public DMesh3 BlockoutMesh { get; private set; }

    /// <summary>
    /// Blockout SDF function
    /// </summary>
    public BoundedImplicitFunction3d BlockoutSDF { get; private set; }

    /// <summary>
    /// Smoothing offset (mm) - Positive values smooth the edges
    /// </summary>
    public double SmoothingOffset { get; set; } = 0.0;

    /// <summary>
    /// Holding offset (mm) - Negative values erode the blockout to reduce undercuts
    /// </summary>
    public double RetentionOffset { get; set; } = 0.0;

    /// <summary>
    /// Grid resolution (recommended: 256-1024)
    /// </summary>
    public int GridResolution { get; set; } = 256;

    /// <summary>
    /// Mesh accuracy
    /// </summary>
    public int MeshAccuracy { get; set; } = 256;

    /// <summary>
    /// Enable adaptive cube size optimization
    /// </summary>
    public bool UseAdaptiveCubeSize { get; set; } = true;

    /// <summary>
    /// Rootfinding iterations (3-7, higher = better accuracy)
    /// </summary>
    public int RootfindingIterations { get; set; } = 5;

    /// <summary>
    /// Constructor - Directional blockout from mesh and direction (default no extra smoothing)
    /// </summary>
    public SDFBlockout(
        DMesh3 mesh,
        Vector3d insertionDirection,
        int? gridResolution = null,
        double smoothingOffset = 0.0,
        double retentionOffset = 0.0)
    {
        // A null resolution falls back to 256, the same as the property default.
        GridResolution = gridResolution ?? 256;

        SmoothingOffset = smoothingOffset;
        RetentionOffset = retentionOffset;

        Vector3d direction = insertionDirection.Normalized;

        // 1. Create base directional blockout SDF
        DirectionalBlockoutImplicit baseBlockout = new DirectionalBlockoutImplicit(
            mesh,
            direction,
            GridResolution
        );

        // Offsets wrap the base field instead of altering it, so the base stays available.
        BoundedImplicitFunction3d resultSDF = baseBlockout;

        // 2. Apply smoothing offset (Offset extends the range of SDF)
        if (SmoothingOffset > 0)
        {
            resultSDF = new ImplicitOffset3d
            {
                A = baseBlockout,
                Offset = SmoothingOffset
            };
        }

        // 3. Generate mesh from SDF
        int tempMeshAccuracy = MeshAccuracy;
        // Extraction always runs at 256 here whatever MeshAccuracy holds, then the value is
        // restored.
        MeshAccuracy = 256;
        // If extraction is empty this returns a copy of the input mesh, so later steps may work on
        // the original model.
        BlockoutMesh = GenerateMeshFromSDF(resultSDF, mesh);
        MeshAccuracy = tempMeshAccuracy;

        // 4. Apply retention offset (Optional, current flow subtracts SDF representation)
        if (RetentionOffset > 0 && BlockoutMesh != null)
        {
            // Create SDF from blockout mesh
            BoundedImplicitFunction3d originalSDF = CreateMeshSDF(BlockoutMesh, GridResolution);
            
            // Apply offset to generate single SDF
            resultSDF = new ImplicitOffset3d
            {
                A = originalSDF,
                Offset = -RetentionOffset  // Negative value to subtract
            };

            // Re-extraction here uses the current MeshAccuracy, not the fixed 256.
            BlockoutMesh = GenerateMeshFromSDF(resultSDF, mesh);
        }

        // Holds the last field built, the retention one when that ran, and UnionWithMesh combines
        // it.
        BlockoutSDF = resultSDF;
        SaveDebugMesh();
    }

    /// <summary>
    /// Create SDF from mesh
    /// </summary>
    private BoundedImplicitFunction3d CreateMeshSDF(DMesh3 mesh, int resolution)
    {
        // Cell size follows the mesh's largest dimension. Example: 80 mm at 256 gives about 0.31
        // mm cells and an 8-cell band of about 2.5 mm.
        AxisAlignedBox3d bounds = mesh.CachedBounds;

        // Use MeshSignedDistanceGrid to create SDF
        double cellSize = bounds.MaxDim / resolution;
        MeshSignedDistanceGrid grid = new MeshSignedDistanceGrid(mesh, cellSize);
        grid.NarrowBandMaxDistance = cellSize * 8;  // Narrow band extends 8 cells
        grid.ExactBandWidth = 8;  // Exact distances within 8 cells
        grid.Compute();

        // Convert to ImplicitFunction
        return new DenseGridTrilinearImplicit(grid.Grid, grid.GridOrigin, grid.CellSize);
    }

    /// <summary>
    /// Generate mesh from implicit function using MarchingCubes
    /// </summary>
    private DMesh3 GenerateMeshFromSDF(BoundedImplicitFunction3d sdf, DMesh3 referenceMesh)
    {
        // Set MarchingCubes parameters
        AxisAlignedBox3d bounds = sdf.Bounds();

        // Increase size to ensure grid coverage
        double oversize = 1.5; // free space for marching cubes
        bounds.Expand(bounds.MaxDim * (oversize-1)/2);
        // Accuracy below 128 is raised to 128 so cubes never exceed 1/128 of the largest
        // dimension.
        double cubeSize = bounds.MaxDim / Math.Max(this.MeshAccuracy, 128);

        MarchingCubes cubes = new MarchingCubes
        {
            Implicit = sdf,
            Bounds = bounds,
            CubeSize = cubeSize,
            RootMode = MarchingCubes.RootfindingModes.LerpSteps,
            RootModeSteps = RootfindingIterations,
        };

        // Generate mesh
        cubes.Bounds.Expand(3 * cubeSize);
        cubes.Generate();
        DMesh3 result = cubes.Mesh;

        if (result == null || result.TriangleCount == 0)
        {
            Console.WriteLine("Warning: SDFBlockout generated empty mesh");
            // Returns the reference mesh copy in place of an empty result, so callers never
            // receive zero triangles.
            return new DMesh3(referenceMesh);
        }

        // Post-process: Merge coincident vertices
        MergeCoincidentVertices(result, cubeSize * 0.01);
        // Normals are recomputed after merging, since the merge changes topology.
        MeshNormals.QuickCompute(result);

        return result;

    }

    /// <summary>
    /// Merge coincident vertices
    /// </summary>
    private void MergeCoincidentVertices(DMesh3 mesh, double tolerance = 0.0001)
    {
        MergeCoincidentEdges merger = new MergeCoincidentEdges(mesh)
        {
            MergeDistance = tolerance,
            OnlyUniquePairs = false
        };
        merger.Apply();
    }

    /// <summary>
    /// Save debug mesh
    /// </summary>
    private void SaveDebugMesh()
    {
        if (BlockoutMesh != null)
        {
            _ = BlockoutMesh.TriangleCount;
        }
    }

    /// <summary>
    /// Union generated blockout with original mesh (Mesh SDF union)
    /// </summary>
    public DMesh3 UnionWithMesh(DMesh3 originalMesh)
    {
        // Set at the end of the constructor; the check guards against it being null.
        if (BlockoutSDF == null)
        {
            throw new InvalidOperationException("BlockoutSDF is not initialized");
        }

        // Create SDF from original mesh
        var originalSDF = CreateMeshSDF(originalMesh, GridResolution);

        // Compute union of blockout and mesh SDF
        var unionSDF = new ImplicitUnion3d
        {
            A = originalSDF,
            B = BlockoutSDF
        };

        // Final mesh generation
        return GenerateMeshFromSDF(unionSDF, originalMesh);
    }

    /// <summary>
    /// Performance comparison method
    /// </summary>
    public static ComparisonResult CompareWithRayCasting(
        DMesh3 mesh,
        Vector3d direction,
        int resolution = 256)
    {
        var result = new ComparisonResult();

        // SDF method
        Stopwatch sdfTimer = Stopwatch.StartNew();
        // The timing includes building the field and every mesh extraction in the constructor.
        SDFBlockout sdfBlockout = new SDFBlockout(mesh, direction, resolution);
        sdfTimer.Stop();
        result.SDFTimeMs = sdfTimer.ElapsedMilliseconds;
        result.SDFTriangleCount = sdfBlockout.BlockoutMesh?.TriangleCount ?? 0;

        // Ray casting method
        Stopwatch rayTimer = Stopwatch.StartNew();
        HeightWrapBlockout rayBlockout = new HeightWrapBlockout(mesh, direction, resolution);
        rayTimer.Stop();
        result.RayTimeMs = rayTimer.ElapsedMilliseconds;
        result.RayTriangleCount = rayBlockout.WrappedMesh?.TriangleCount ?? 0;

        // Zero SDF time gives infinity or NaN as a double.
        result.SpeedupFactor = (double)result.RayTimeMs / result.SDFTimeMs;

        return result;
    }

    /// <summary>
    /// Performance comparison result
    /// </summary>
    public class ComparisonResult
    {
        public long SDFTimeMs { get; set; }
        public long RayTimeMs { get; set; }
        public int SDFTriangleCount { get; set; }
        public int RayTriangleCount { get; set; }
        public double SpeedupFactor { get; set; }
    }
}
