using System;
using System.IO;
using System.Linq;
using g4;
using Xunit;
using static ImplicitShapes;

// PrintingSupportBlockout and its examples, on a T whose bar overhangs its stem.
public class PrintingSupportBlockoutTests
{
    [Fact]
    public void Generate_FillsUnderTheOverhangDownToTheLowestPoint_AndPrintStatisticsReportsIt()
    {
        var blockout = new PrintingSupportBlockout(T(), -Vector3d.AxisZ, gridResolution: 128, meshAccuracy: 128);
        blockout.Generate();

        DMesh3 m = blockout.BlockoutMesh;
        Assert.True(IsClosed(m));
        // The T holds 28; swept down from its top it becomes the 6 x 2 x 5 block, 60 (the sides
        // sit up to half a map cell, 0.05, out).
        Assert.InRange(SignedVolume(m), 58, 63);
        AssertBox(m.CachedBounds, new Vector3d(-3, -1, 0), new Vector3d(3, 1, 5), 0.08);

        string printed = Captured(blockout.PrintStatistics);
        Assert.Contains("Original Mesh: 24 triangles", printed);
        Assert.Contains($"Blockout Mesh: {m.TriangleCount} triangles", printed);
        Assert.Contains("Grid Resolution: 128", printed);
    }

    [Fact]
    public void Generate_SweepsAlongTheGivenDirection()
    {
        // Along -X the rays meet the stem's and the bar's +X faces; swept to x = -3 that is
        // 4 x 2 x 4 beside the stem's top plus the 6 x 2 x 1 bar, 44.
        var blockout = new PrintingSupportBlockout(T(), -Vector3d.AxisX, gridResolution: 128, meshAccuracy: 128);
        blockout.Generate();

        Assert.True(IsClosed(blockout.BlockoutMesh));
        Assert.InRange(SignedVolume(blockout.BlockoutMesh), 43, 47);
        AssertBox(blockout.BlockoutMesh.CachedBounds, new Vector3d(-3, -1, 0), new Vector3d(3, 1, 5), 0.08);
    }

    [Fact]
    public void Examples_AllRunToTheirEnd()
    {
        // The examples fix their resolutions; a flat input keeps their grids small.
        DMesh3 t = FlatT();
        DMesh3[] returned = null;
        string stl = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".stl");
        string printed = Captured(() =>
        {
            returned = new[]
            {
                PrintingSupportBlockoutExamples.Example1_BasicSupport(t),
                PrintingSupportBlockoutExamples.Example2_HighQualitySupport(t),
                PrintingSupportBlockoutExamples.Example3_FastPreview(t),
                PrintingSupportBlockoutExamples.Example4_CustomPrintDirection(t, new Vector3d(1, 0, -1)),
                PrintingSupportBlockoutExamples.Example6_ThinSupports(t),
                PrintingSupportBlockoutExamples.Example7_ThickSupports(t),
                PrintingSupportBlockoutExamples.Example9_DentalModelSupport(t),
            };
            PrintingSupportBlockoutExamples.Example5_SeparateMeshes(t);
            PrintingSupportBlockoutExamples.Example8_MultiOrientationAnalysis(t);
            PrintingSupportBlockoutExamples.Example10_ThicknessComparison(t);
            PrintingSupportBlockoutExamples.Example11_PerformanceComparison(t);
            PrintingSupportBlockoutExamples.Example12_FullWorkflow(t, stl);
            PrintingSupportBlockoutExamples.EstimatePrintStats(t);
        });

        Assert.All(returned, m => Assert.True(IsClosed(m)));
        // Example 8: the three directions sweep three different solids.
        var counts = printed.Split('\n').Where(l => l.Contains("Blockout triangles:")).ToList();
        Assert.Equal(3, counts.Distinct().Count());
        // Example 10: a row for each of the five thicknesses, all at Example 1's settings.
        Assert.Equal(5, printed.Split('\n').Count(l => l.Contains($"| {returned[0].TriangleCount,-18} |")));
        Assert.Contains("Recommendation: Use 512/256", printed);
        Assert.Contains("Workflow complete!", printed);
        Assert.True(new FileInfo(stl).Length > 84); // Example 12 wrote its blockout
        File.Delete(stl);
    }
}
