using System;
using g4;
using gs;

/// <summary>
/// Main class for 3D printing support structure generation
/// </summary>
public class PrintingSupportBlockout
{
    /// <summary>
    /// Original mesh model
    /// </summary>
    public DMesh3 OriginalMesh { get; private set; }

    /// <summary>
    /// Generated support mesh (extracted from SDF)
    /// </summary>
    public DMesh3 BlockoutMesh { get; private set; }

    /// <summary>
    /// Support structure SDF function
    /// </summary>
    public BoundedImplicitFunction3d BlockoutSDF { get; private set; }

    /// <summary>
    /// Grid resolution (clamped to 128-2048)
    /// </summary>
    private int GridResolution { get; set; }
    /// <summary>
    /// Sets marching-cubes cells across the largest SDF bounds dimension, clamped to 128 to 2048.
    /// </summary>
    private int MeshAccuracy { get; set; }
    private double SupportThickness { get; set; }
    private Vector3d PrintDirection { get; set; }

    /// <summary>
    /// The input mesh is copied, so later edits to the caller's mesh do not affect this generator.
    /// </summary>
    public PrintingSupportBlockout(DMesh3 originalMesh, Vector3d printDirection, int gridResolution = 256, int meshAccuracy = 128, double supportThickness = 1.5)
    {
        OriginalMesh = new DMesh3(originalMesh);
        PrintDirection = printDirection.Normalized;  // Auto-normalize
        GridResolution = Math.Max(128, Math.Min(2048, gridResolution));
        MeshAccuracy = Math.Max(128, Math.Min(2048, meshAccuracy));
        // SupportThickness is clamped to at least 0.1 but used only in PrintStatistics.
        SupportThickness = Math.Max(0.1, supportThickness);
    }


    /// <summary>
    /// Main generation function
    /// </summary>
    public void Generate()
    {
        try
        {
            // Rebuilt on every call, so a retry after memory failure rebuilds the field at the
            // halved resolution.
            DirectionalBlockoutImplicit directionalSDF = new DirectionalBlockoutImplicit(OriginalMesh, PrintDirection, GridResolution);
            BlockoutMesh = ExtractMeshFromSDF(directionalSDF);
        }
        catch (OutOfMemoryException)
        {
            // Memory error: Reduce resolution and retry
            if (GridResolution <= 128 && MeshAccuracy <= 128)
                throw;
            // Halving with a floor of 128 ends the recursion: once both are at 128 the error is
            // rethrown. Example: 512 goes to 256, then 128, then rethrows.
            GridResolution = Math.Max(128, GridResolution / 2);
            MeshAccuracy = Math.Max(128, MeshAccuracy / 2);
            Generate();
        }
        catch (Exception)
        {
            // Other error: Throw exception for caller handling
            throw;
        }
    }

    /// <summary>
    /// Extract mesh from SDF (robust version)
    /// </summary>
    private DMesh3 ExtractMeshFromSDF(BoundedImplicitFunction3d sdf)
    {
        // MeshAccuracy sets cells across the largest dimension. Example: a 60 mm box grown by 1.5
        // to 90 mm at accuracy 256 gives about 0.35 mm cubes.
        AxisAlignedBox3d sdfBounds = sdf.Bounds();

        double oversize = 1.5; // free space for marching cubes
        // Expands each side by a quarter of MaxDim, so the largest dimension grows by half.
        sdfBounds.Expand(sdfBounds.MaxDim * (oversize-1)/2);
        double cubeSize = sdfBounds.MaxDim / this.MeshAccuracy;

        MarchingCubes cubes = new MarchingCubes
        {
            Implicit = sdf,
            Bounds = sdfBounds,
            CubeSize = cubeSize,
            RootMode = MarchingCubes.RootfindingModes.LerpSteps,
            RootModeSteps = 64,
        };

        // Three extra cubes of margin so the surface is not clipped at the grid edge.
        cubes.Bounds.Expand(3 * cubeSize);
        
        try
        {
            cubes.Generate();
            DMesh3 result = cubes.Mesh;

            if (result != null && result.TriangleCount > 0)
            {
                return result;
            }
        }
        catch (Exception e) when (!(e is OutOfMemoryException))
        {
            // MarchingCubes failed, return empty mesh
        }

        // Any failure but running out of memory (which Generate retries at lower resolution), or
        // an empty result, yields an empty mesh instead of an exception, so callers must check
        // TriangleCount.
        return new DMesh3(true, false, false, false);
    }


    /// <summary>
    /// Merge coincident vertices using MergeCoincidentEdges
    /// </summary>
    private void MergeCoincidentVertices(DMesh3 mesh, double tolerance = 0.0001)
    {
        try
        {
            MergeCoincidentEdges merger = new MergeCoincidentEdges(mesh)
            {
                MergeDistance = tolerance,
                OnlyUniquePairs = false
            };
            merger.Apply();
        }
        catch (Exception)
        {
            // If merge fails, continue without it
        }
    }

    /// <summary>
    /// Smooth mesh (using Remesher)
    /// </summary>
    private void SmoothMesh(DMesh3 mesh, int smoothingPasses = 2)
    {
        // Any failure during remeshing is swallowed, leaving the mesh partly processed.
        try
        {
            Remesher remesher = new Remesher(mesh);
            remesher.SmoothSpeedT = 0.1;
            
            for (int i = 0; i < smoothingPasses; i++)
            {
                remesher.BasicRemeshPass();
            }
        }
        catch (Exception)
        {
            // If smoothing fails, continue without it
        }
    }

    /// <summary>
    /// Print support structure statistics
    /// </summary>
    public void PrintStatistics()
    {
        // BlockoutMesh is null if Generate was never called or threw; that line is skipped.
        Console.WriteLine("=== 3D Printing Support Blockout Analysis ===");
        Console.WriteLine($"Original Mesh: {OriginalMesh.TriangleCount} triangles");
        
        if (BlockoutMesh != null)
        {
            Console.WriteLine($"Blockout Mesh: {BlockoutMesh.TriangleCount} triangles");
        }
        
        Console.WriteLine($"Print Direction: {PrintDirection}");
        Console.WriteLine($"Support Thickness: {SupportThickness}mm");
        Console.WriteLine($"Grid Resolution: {GridResolution}");
        Console.WriteLine($"Mesh Accuracy: {MeshAccuracy}");
    }
}
