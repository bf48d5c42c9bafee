/*
 * Runs the support generator under different settings and prints the results to the console. Each
 * example builds a PrintingSupportBlockout from an input mesh and a print direction, calls
 * Generate, then reads BlockoutMesh, and most also call PrintStatistics. Generate has to run
 * first, because BlockoutMesh stays null until it does. The constructor clamps grid resolution and
 * mesh accuracy to 128–2048 and thickness to at least 0.1, so some requested values change before
 * use. Examples 8, 10 and 11 print comparison tables, Example 12 writes the mesh to a file, and
 * EstimatePrintStats works only from the mesh bounds.
 */
using System;
using g4;

/// <summary>
/// Usage Examples
/// </summary>
public class PrintingSupportBlockoutExamples
{
    /// <summary>
    /// Example 1: Basic Support Generation
    /// </summary>
    public static DMesh3 Example1_BasicSupport(DMesh3 inputMesh)
    {
        Console.WriteLine("=== Example 1: Basic Support Generation ===\n");

        // Print direction: typically points from object to print platform (downward)
        Vector3d printDirection = -Vector3d.AxisZ;

        // Create support structure generator
        PrintingSupportBlockout blockout = new PrintingSupportBlockout(
            inputMesh,
            printDirection,
            gridResolution: 256,
            supportThickness: 1.5
        );

        // Execute generation
        blockout.Generate();

        // Print statistics
        blockout.PrintStatistics();

        // May be an empty mesh when extraction failed, since ExtractMeshFromSDF throws only when
        // out of memory.
        DMesh3 blockoutMesh = blockout.BlockoutMesh;
        return blockoutMesh;
    }

    /// <summary>
    /// Example 2: High-Quality Support Generation
    /// </summary>
    public static DMesh3 Example2_HighQualitySupport(DMesh3 inputMesh)
    {
        Console.WriteLine("=== Example 2: High-Quality Production Support ===\n");

        Vector3d printDirection = -Vector3d.AxisZ;
        
        // High-resolution settings
        PrintingSupportBlockout blockout = new PrintingSupportBlockout(
            inputMesh,
            printDirection,
            gridResolution: 512,       // Higher resolution
            meshAccuracy: 256,         // Finer mesh
            supportThickness: 1.2      // Thinner for better detail
        );

        // Generate builds the directional SDF at grid resolution 512 and extracts it with a cube
        // size equal to the expanded bounds' largest dimension divided by 256. On
        // OutOfMemoryException it halves both values, with 128 as the floor, and retries, for
        // example 512/256, then 256/128, then 128/128, and rethrows after that. PrintStatistics
        // therefore shows the values that were actually used, not the ones requested.
        blockout.Generate();
        blockout.PrintStatistics();

        return blockout.BlockoutMesh;
    }

    /// <summary>
    /// Example 3: Fast Preview Support Generation
    /// </summary>
    public static DMesh3 Example3_FastPreview(DMesh3 inputMesh)
    {
        Console.WriteLine("=== Example 3: Fast Preview ===\n");

        Vector3d printDirection = -Vector3d.AxisZ;
        
        // Low-resolution settings for speed
        PrintingSupportBlockout blockout = new PrintingSupportBlockout(
            inputMesh,
            printDirection,
            gridResolution: 128,
            meshAccuracy: 64,
            supportThickness: 2.0
        );

        // The requested meshAccuracy of 64 was raised to 128 by the constructor's clamp, so this
        // preview extracts with the same accuracy as the default.
        blockout.Generate();
        blockout.PrintStatistics();

        return blockout.BlockoutMesh;
    }

    /// <summary>
    /// Example 4: Custom Print Direction
    /// </summary>
    public static DMesh3 Example4_CustomPrintDirection(DMesh3 inputMesh, Vector3d cameraDirection)
    {
        Console.WriteLine("=== Example 4: Custom Print Direction ===\n");

        // Use camera view direction as print direction
        Vector3d printDirection = cameraDirection.Normalized;
        // The constructor normalizes the direction again, so passing the unnormalized camera
        // vector would give the same result.
        Console.WriteLine($"Print direction: {printDirection}");

        PrintingSupportBlockout blockout = new PrintingSupportBlockout(
            inputMesh,
            printDirection,
            gridResolution: 256,
            supportThickness: 1.5
        );

        blockout.Generate();
        blockout.PrintStatistics();

        return blockout.BlockoutMesh;
    }

    /// <summary>
    /// Example 5: Separate Support Mesh and Model Mesh
    /// </summary>
    public static void Example5_SeparateMeshes(DMesh3 inputMesh)
    {
        Console.WriteLine("=== Example 5: Separate Meshes ===\n");

        Vector3d printDirection = -Vector3d.AxisZ;
        
        // Create generator
        PrintingSupportBlockout blockout = new PrintingSupportBlockout(
            inputMesh,
            printDirection
        );

        // Execute generation
        blockout.Generate();

        // Get separate meshes
        DMesh3 originalMesh = blockout.OriginalMesh;      // Original model
        // This is the mesh the constructor built from inputMesh, not inputMesh itself.
        DMesh3 blockoutMesh = blockout.BlockoutMesh; // Support structure mesh

        Console.WriteLine($"Original mesh: {originalMesh.TriangleCount} triangles");
        // After Generate returns, BlockoutMesh is never null, because a failed or empty extraction
        // yields a mesh with zero triangles. If Generate throws, this line is not reached.
        Console.WriteLine($"Blockout mesh: {blockoutMesh.TriangleCount} triangles");
    }

    /// <summary>
    /// Example 6: Different Support Thickness Comparison
    /// </summary>
    public static DMesh3 Example6_ThinSupports(DMesh3 inputMesh)
    {
        Console.WriteLine("=== Example 6: Thin Supports (Fine Details) ===\n");

        Vector3d printDirection = -Vector3d.AxisZ;

        PrintingSupportBlockout blockout = new PrintingSupportBlockout(
            inputMesh,
            printDirection,
            gridResolution: 512,
            meshAccuracy: 512,
            supportThickness: 0.8      // Very thin
        );

        blockout.Generate();
        blockout.PrintStatistics();

        return blockout.BlockoutMesh;
    }

    /// <summary>
    /// Example 7: Thick Supports (Stronger)
    /// </summary>
    public static DMesh3 Example7_ThickSupports(DMesh3 inputMesh)
    {
        Console.WriteLine("=== Example 7: Thick Supports (Robust) ===\n");

        Vector3d printDirection = -Vector3d.AxisZ;

        PrintingSupportBlockout blockout = new PrintingSupportBlockout(
            inputMesh,
            printDirection,
            gridResolution: 256,
            meshAccuracy: 128,
            supportThickness: 3.0      // Thicker for stability
        );

        blockout.Generate();
        blockout.PrintStatistics();

        return blockout.BlockoutMesh;
    }

    /// <summary>
    /// Example 8: Multi-Orientation Analysis
    /// </summary>
    public static void Example8_MultiOrientationAnalysis(DMesh3 inputMesh)
    {
        Console.WriteLine("=== Example 8: Multi-Orientation Analysis ===\n");

        // Test multiple print directions
        Vector3d[] directions = new Vector3d[]
        {
            -Vector3d.AxisZ,  // Vertical
            -Vector3d.AxisX,  // Horizontal X
            -Vector3d.AxisY   // Horizontal Y
        };

        // Names and directions are indexed together, so both arrays must stay the same length and
        // in the same order.
        string[] names = new string[] { "Vertical", "Horizontal-X", "Horizontal-Y" };

        for (int i = 0; i < directions.Length; i++)
        {
            Console.WriteLine($"\n--- Testing {names[i]} orientation ---");
            
            // A new generator is made for each direction, so every run starts again at 256/128
            // even if an earlier run fell back to lower values.
            PrintingSupportBlockout blockout = new PrintingSupportBlockout(
                inputMesh,
                directions[i],
                gridResolution: 256,
                supportThickness: 1.5
            );

            blockout.Generate();
            
            Console.WriteLine($"  Blockout triangles: {blockout.BlockoutMesh.TriangleCount}");
        }

        Console.WriteLine("\nConclusion: Compare blockout sizes for different orientations");
    }

    /// <summary>
    /// Example 9: Dental Model Support Generation
    /// </summary>
    public static DMesh3 Example9_DentalModelSupport(DMesh3 dentalModel)
    {
        Console.WriteLine("=== Example 9: Dental Model Support ===\n");

        Vector3d printDirection = -Vector3d.AxisZ;

        PrintingSupportBlockout blockout = new PrintingSupportBlockout(
            dentalModel,
            printDirection,
            gridResolution: 512,      // High resolution for dental detail
            meshAccuracy: 256,
            supportThickness: 1.0     // Thin for dental accuracy
        );

        blockout.Generate();
        blockout.PrintStatistics();

        Console.WriteLine("Suitable for dental 3D printing with SLA/DLP printers");
        return blockout.BlockoutMesh;
    }

    /// <summary>
    /// Example 10: Support Thickness Comparison
    /// </summary>
    public static void Example10_ThicknessComparison(DMesh3 inputMesh)
    {
        Console.WriteLine("=== Example 10: Support Thickness Comparison ===\n");

        Vector3d printDirection = -Vector3d.AxisZ;
        // Every value is above the 0.1 floor, so each one reaches the generator unchanged.
        double[] thicknesses = { 0.5, 1.0, 1.5, 2.0, 3.0 };

        Console.WriteLine("Thickness | Blockout Triangles | Est. Material");
        Console.WriteLine("-----------|-------------------|---------------");

        foreach (double thickness in thicknesses)
        {
            PrintingSupportBlockout blockout = new PrintingSupportBlockout(
                inputMesh,
                printDirection,
                gridResolution: 256,
                meshAccuracy: 128,
                supportThickness: thickness
            );

            blockout.Generate();

            int triangles = blockout.BlockoutMesh.TriangleCount;
            // A rough figure in no stated unit.
            double estimatedMaterial = thickness * triangles / 1000.0;  // Rough estimate
            // The negative widths left-align the cells under the header. Material is printed to
            // two decimals, so thickness 1.5 with 20000 triangles shows 30.00.
            Console.WriteLine($"{thickness,-9} | {triangles,-18} | {estimatedMaterial:F2}");
        }

        Console.WriteLine("\nRecommendation: Choose thickness balancing strength and material usage");
    }

    /// <summary>
    /// Example 11: Performance Benchmark
    /// </summary>
    public static void Example11_PerformanceComparison(DMesh3 inputMesh)
    {
        Console.WriteLine("=== Example 11: Performance Comparison ===\n");

        // Each tuple is a (grid resolution, mesh accuracy) pair. The table is derived from these
        // numbers alone, and no generation is run.
        var settings = new[]
        {
            (256, 128),      // Fast
            (512, 256),      // Standard
            (512, 512),      // High Quality
        };

        Console.WriteLine("Grid Res | Mesh Acc | Est. Time | Est. Memory | Quality");
        Console.WriteLine("---------|----------|-----------|-------------|----------");

        foreach (var (gridRes, meshAcc) in settings)
        {
            // 256 rates Fast whatever the accuracy, 512 with 256 rates Medium, any other 512 rates
            // Slow, and any other grid resolution falls through to Unknown.
            string timeRating = gridRes == 256 ? "Fast" : (gridRes == 512 && meshAcc == 256 ? "Medium" : (gridRes == 512 ? "Slow" : "Unknown"));
            // The estimate is gridRes cubed times 8 bytes in int arithmetic, divided by 1024
            // twice. 256 gives 128 MB and 512 gives 1024 MB, and the product stays within int
            // range for gridRes up to 645.
            string memoryEstimate = gridRes * gridRes * gridRes * 8 / 1024 / 1024 + " MB";
            // Quality follows the same pattern as the time rating, but 256 counts as Good only
            // when paired with accuracy 128.
            string quality = gridRes == 256 && meshAcc == 128 ? "Good" : (gridRes == 512 && meshAcc == 256 ? "Very Good" : (gridRes == 512 ? "Excellent" : "Unknown"));
            Console.WriteLine($"{gridRes,-8} | {meshAcc,-8} | {timeRating,-9} | {memoryEstimate,-11} | {quality}");
        }

        Console.WriteLine("\nRecommendation: Use 512/256 for most production work");
    }

    /// <summary>
    /// Example 12: Inspection and Repackaging Workflow
    /// </summary>
    public static void Example12_FullWorkflow(DMesh3 inputMesh, string outputPath)
    {
        Console.WriteLine("=== Example 12: Full Workflow ===\n");

        Vector3d printDirection = -Vector3d.AxisZ;

        // Step 1: Generate support
        Console.WriteLine("Step 1: Generating support structure...");
        PrintingSupportBlockout blockout = new PrintingSupportBlockout(
            inputMesh,
            printDirection,
            gridResolution: 512,
            meshAccuracy: 256,
            supportThickness: 1.5
        );

        // Nothing here catches the OutOfMemoryException that Generate rethrows once both values
        // reach 128, so the steps that follow would not run.
        blockout.Generate();

        // Step 2: Get separate meshes
        Console.WriteLine("Step 2: Extracting blockout mesh...");
        DMesh3 blockoutMesh = blockout.BlockoutMesh;

        // Step 3: Statistics
        Console.WriteLine("Step 3: Final statistics:");
        blockout.PrintStatistics();

        // Step 4: Export
        Console.WriteLine($"Step 4: Exporting to {outputPath}");
        // blockoutMesh can have zero triangles when extraction failed, and it is written out
        // regardless.
        StandardMeshWriter.WriteMesh(outputPath, blockoutMesh, WriteOptions.Defaults);

        Console.WriteLine("\nWorkflow complete! Ready for 3D printing.");
    }

    /// <summary>
    /// Helper: Estimate print time and material
    /// </summary>
    public static void EstimatePrintStats(DMesh3 mesh, double layerHeight = 0.1)
    {
        AxisAlignedBox3d bounds = mesh.CachedBounds;
        // Height is measured along Z only, which matches the -Z print direction used by most
        // examples.
        double height = bounds.Max.z - bounds.Min.z;
        // The count rounds up, so a part that fills only part of the last layer still gets a layer
        // for it. For example, a height of 10.1 with a layer height of 0.25 gives 40.4, which
        // becomes 41 layers.
        int layers = (int)Math.Ceiling(height / layerHeight);
        double volume = bounds.Volume;  // Bounding box volume as rough approximation
    }
}
