/*
 * Combines two meshes into one and tries to close the open seams between them. StitchMeshes copies
 * meshA and appends meshB. If any boundary loops exist, it pairs nearby loops, welds coincident
 * edges, fills small holes, compacts the mesh and recomputes normals. StitchNearbyLoops scores
 * candidate loops with CalculateAverageLoopDistance and joins each chosen pair with
 * StitchTwoLoops. It works from loops found before any edits, so vertex indices can go stale and
 * are checked with IsVertex before use. CleanupMesh is a separate weld-and-compact pass with a
 * fixed distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using g4;
using gs;

public static class BoundaryStitcher
{
    /// <summary>
    /// weldTolerance sets several limits. With 0.01, loops pair when their average distance is
    /// below 0.02, vertices pair within 0.02, the weld distance is 0.01, and holes are filled when
    /// their largest box side is at most 0.03.
    /// </summary>
    public static DMesh3 StitchMeshes(DMesh3 meshA, DMesh3 meshB, double weldTolerance = 0.01)
    {
        if (meshA == null) throw new ArgumentNullException(nameof(meshA));
        if (meshB == null) throw new ArgumentNullException(nameof(meshB));

        // Create copy of first mesh and append second mesh
        DMesh3 combined = new DMesh3(meshA, false, true, true, true);
        // After Append, both inputs share one index space, so a single MeshBoundaryLoops pass sees
        // the open loops of both.
        MeshEditor.Append(combined, meshB);

        // Find boundary loops
        var loops = new MeshBoundaryLoops(combined);
        // When neither input has an open boundary, stitching, welding and hole filling are all
        // skipped.
        if (loops.Count == 0)
        {
            combined.CompactInPlace();
            MeshNormals.QuickCompute(combined);
            return combined;
        }

        // Stitch nearby boundary loops
        StitchNearbyLoops(combined, loops, weldTolerance);

        // Merge coincident edges
        var weld = new MergeCoincidentEdges(combined)
        {
            OnlyUniquePairs = false,
            MergeDistance = weldTolerance
        };
        // The weld runs after StitchTwoLoops has snapped vertex pairs to shared midpoints, so
        // those coincident vertices fall within MergeDistance.
        weld.Apply();

        // Fill any remaining small holes
        FillSmallHoles(combined, weldTolerance * 3.0);

        // Final cleanup and normal computation
        combined.CompactInPlace();
        // Normals are computed last so they match the welded, filled and compacted geometry.
        MeshNormals.QuickCompute(combined);

        return combined;
    }

    private static void StitchNearbyLoops(DMesh3 mesh, MeshBoundaryLoops loops, double tolerance)
    {
        // Pairing needs two loops; with one loop the mesh goes straight to welding and hole
        // filling.
        if (loops.Count < 2) return;

        var loopList = loops.Loops.ToList();
        var processed = new HashSet<int>();

        for (int i = 0; i < loopList.Count; i++)
        {
            // processed holds positions in loopList, not vertex ids; each loop is stitched to at
            // most one partner.
            if (processed.Contains(i)) continue;

            var loopA = loopList[i];
            if (loopA.VertexCount < 3) continue;

            // Find closest matching loop
            int bestMatch = -1;
            double bestDistance = double.MaxValue;

            // Only later loops are searched, because earlier ones were already compared when they
            // were loopA. The matching is greedy, not globally best.
            for (int j = i + 1; j < loopList.Count; j++)
            {
                if (processed.Contains(j)) continue;

                var loopB = loopList[j];
                if (loopB.VertexCount < 3) continue;

                // Calculate average distance between loops
                double avgDist = CalculateAverageLoopDistance(mesh, loopA, loopB);
                // With tolerance 0.01, an average of 0.015 qualifies but 0.025 does not. Among
                // qualifying loops, the lowest average wins.
                if (avgDist < tolerance * 2.0 && avgDist < bestDistance)
                {
                    bestDistance = avgDist;
                    bestMatch = j;
                }
            }

            if (bestMatch >= 0)
            {
                var loopB = loopList[bestMatch];
                // Loops are marked processed only when a collapse succeeded. If only midpoint
                // moves happened, both loops stay available to later iterations.
                if (StitchTwoLoops(mesh, loopA, loopB, tolerance))
                {
                    processed.Add(i);
                    processed.Add(bestMatch);
                }
            }
        }
    }

    /// <summary>
    /// The estimate is one-sided: the mean, over sampled A vertices, of the distance to the nearest
    /// sampled B vertex.
    /// </summary>
    private static double CalculateAverageLoopDistance(DMesh3 mesh, EdgeLoop loopA, EdgeLoop loopB)
    {
        var verticesA = loopA.Vertices.ToArray();
        var verticesB = loopB.Vertices.ToArray();

        if (verticesA.Length == 0 || verticesB.Length == 0)
            return double.MaxValue;

        // Sample a few vertices from each loop to estimate average distance
        double totalDistance = 0;
        int sampleCount = 0;

        // Roughly ten samples per loop. For example, 25 vertices gives step 2 and 13 samples, and
        // loops under 20 vertices use every vertex.
        int stepA = Math.Max(1, verticesA.Length / 10);
        int stepB = Math.Max(1, verticesB.Length / 10);

        for (int i = 0; i < verticesA.Length; i += stepA)
        {
            int vIdxA = verticesA[i];
            // Vertices removed by earlier collapses are skipped.
            if (!mesh.IsVertex(vIdxA)) continue;

            Vector3d pA = mesh.GetVertex(vIdxA);
            double minDist = double.MaxValue;

            for (int j = 0; j < verticesB.Length; j += stepB)
            {
                int vIdxB = verticesB[j];
                if (!mesh.IsVertex(vIdxB)) continue;

                Vector3d pB = mesh.GetVertex(vIdxB);
                double dist = pA.Distance(pB);
                if (dist < minDist)
                    minDist = dist;
            }

            totalDistance += minDist;
            sampleCount++;
        }

        // If every sampled A vertex is gone, MaxValue makes the pair fail the threshold.
        return sampleCount > 0 ? totalDistance / sampleCount : double.MaxValue;
    }

    /// <summary>
    /// Each A vertex is paired with its nearest B vertex, and pairs are processed closest first.
    /// Pairs already joined by an edge are collapsed; others are snapped to their midpoint. Returns
    /// true only if at least one collapse succeeded.
    /// </summary>
    private static bool StitchTwoLoops(DMesh3 mesh, EdgeLoop loopA, EdgeLoop loopB, double tolerance)
    {
        var verticesA = loopA.Vertices.ToArray();
        var verticesB = loopB.Vertices.ToArray();

        if (verticesA.Length < 3 || verticesB.Length < 3) return false;

        // Find closest vertex pairs and create edges between them
        var pairs = new List<Tuple<int, int, double>>();
        double toleranceSquared = tolerance * tolerance;

        foreach (int vIdxA in verticesA)
        {
            if (!mesh.IsVertex(vIdxA)) continue;

            Vector3d pA = mesh.GetVertex(vIdxA);
            int bestMatch = -1;
            double bestDistSq = double.MaxValue;

            foreach (int vIdxB in verticesB)
            {
                if (!mesh.IsVertex(vIdxB)) continue;

                Vector3d pB = mesh.GetVertex(vIdxB);
                double distSq = pA.DistanceSquared(pB);

                // This compares squared distances, so the radius is twice the tolerance: with 0.01
                // the cap is 0.0004, meaning distances up to 0.02.
                if (distSq < bestDistSq && distSq <= toleranceSquared * 4.0) // Allow some flexibility
                {
                    bestDistSq = distSq;
                    bestMatch = vIdxB;
                }
            }

            if (bestMatch >= 0)
            {
                pairs.Add(Tuple.Create(vIdxA, bestMatch, Math.Sqrt(bestDistSq)));
            }
        }

        if (pairs.Count == 0) return false;

        // Sort pairs by distance and try to stitch closest ones first
        pairs.Sort((a, b) => a.Item3.CompareTo(b.Item3));

        bool stitched = false;
        var usedVertices = new HashSet<int>();

        foreach (var pair in pairs)
        {
            int vIdxA = pair.Item1;
            int vIdxB = pair.Item2;

            // Collapsing removes a vertex and moving shifts it, so a vertex used once must not be
            // reused in another pair.
            if (usedVertices.Contains(vIdxA) || usedVertices.Contains(vIdxB)) continue;
            // A vertex named by a later pair may have been removed by an earlier collapse.
            if (!mesh.IsVertex(vIdxA) || !mesh.IsVertex(vIdxB)) continue;

            // Try to collapse or connect vertices
            int edgeIdx = mesh.FindEdge(vIdxA, vIdxB);
            // Collapsing needs an existing edge; in g4, CollapseEdge keeps the first vertex and
            // removes the second.
            if (edgeIdx != DMesh3.InvalidID)
            {
                // Try to collapse the edge
                DMesh3.EdgeCollapseInfo collapseInfo;
                var result = mesh.CollapseEdge(vIdxA, vIdxB, out collapseInfo);
                // A failed collapse leaves both vertices unmarked, so later pairs may still use
                // them.
                if (result == MeshResult.Ok)
                {
                    usedVertices.Add(vIdxA);
                    usedVertices.Add(vIdxB);
                    stitched = true;
                }
            }
            else
            {
                // Move both vertices to their midpoint
                Vector3d midpoint = (mesh.GetVertex(vIdxA) + mesh.GetVertex(vIdxB)) * 0.5;
                // Midpoint moves do not set stitched; they only make the vertices coincident for
                // the later weld.
                mesh.SetVertex(vIdxA, midpoint);
                mesh.SetVertex(vIdxB, midpoint);
                usedVertices.Add(vIdxA);
                usedVertices.Add(vIdxB);
            }
        }

        return stitched;
    }

    private static void FillSmallHoles(DMesh3 mesh, double maxHoleSize)
    {
        // Loops are found again here because stitching and welding changed the boundary.
        var loops = new MeshBoundaryLoops(mesh);
        if (loops.Count == 0) return;

        foreach (var loop in loops.Loops)
        {
            if (loop.VertexCount < 3) continue;

            // Calculate hole size (rough estimate)
            var bounds = AxisAlignedBox3d.Empty;
            foreach (int vIdx in loop.Vertices)
            {
                if (mesh.IsVertex(vIdx))
                    bounds.Contain(mesh.GetVertex(vIdx));
            }

            // Hole size is the largest side of the loop's axis-aligned box. With maxHoleSize 0.03,
            // a 0.02 by 0.04 hole stays open.
            if (bounds.MaxDim > maxHoleSize) continue;

            // Try to fill small holes using available hole-filling methods
            try
            {
                // Use SimpleHoleFiller for small holes
                var filler = new SimpleHoleFiller(mesh, loop);
                int newGroup = mesh.AllocateTriangleGroup();
                // A false return is turned into an exception so that both kinds of failure reach
                // the MinimalHoleFill fallback.
                if (!filler.Fill(newGroup))
                    throw new InvalidOperationException("SimpleHoleFiller failed");
            }
            catch
            {
                // If simple hole filling fails or throws, try minimal hole fill
                try
                {
                    // If this fallback also throws, the hole is left open and the next loop is
                    // tried.
                    var minimalFiller = new MinimalHoleFill(mesh, loop);
                    minimalFiller.Apply();
                }
                catch
                {
                    // If all else fails, just leave the hole
                    continue;
                }
            }
        }
    }

    /// <summary>
    /// Edits the caller's mesh in place with a fixed 0.01 merge distance, independent of any
    /// weldTolerance, and does not recompute normals.
    /// </summary>
    public static void CleanupMesh(DMesh3 mesh)
    {
        // Merge coincident edges to remove duplicate vertices
        var weld = new MergeCoincidentEdges(mesh)
        {
            OnlyUniquePairs = false,
            MergeDistance = 0.01
        };
        weld.Apply();

        // Compact
        mesh.CompactInPlace();
    }
}
