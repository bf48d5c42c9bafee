using System;
using System.Collections.Generic;
using System.Linq;
using g4;

namespace DorveFen.CAD
{
    /// <summary>
    /// Provides functionality to boolean cut a text mesh with a box mesh
    /// and stitch the result with a cut plane mesh.
    /// </summary>
    public class TextPlaneCutBoolean
    {
        /// <summary>
        /// The text mesh to be cut
        /// </summary>
        public DMesh3 TextMesh;

        /// <summary>
        /// The box mesh used as the cutting tool
        /// </summary>
        public DMesh3 BoxMesh;

        /// <summary>
        /// The plane mesh to be cut
        /// </summary>
        public DMesh3 PlaneMesh;

        /// <summary>
        /// The result of the top half of the cut text mesh
        /// </summary>
        public DMesh3 TopTextMesh { get; private set; }

        /// <summary>
        /// The plane mesh result that was cut by the text mesh
        /// </summary>
        public DMesh3 CutPlaneMesh { get; private set; }

        /// <summary>
        /// Tolerance for considering vertices to be connected (matches MeshMeshCut.VertexSnapTol)
        /// </summary>
        public double VertexSnapTol = 1e-5;

        /// <summary>
        /// Origin and normal of the infinite plane used by ComputeWithPlaneCut
        /// </summary>
        public Vector3d PlaneOrigin;
        /// <summary>
        /// ComputeWithPlaneCut normalizes this field in place. A normal with squared length below
        /// 1e-10, meaning length under 1e-5, is rejected.
        /// </summary>
        public Vector3d PlaneNormal;

        /// <summary>
        /// The final combined and stitched result
        /// </summary>
        public DMesh3 Result;

        /// <summary>
        /// Whether to use edge stitching to strongly connect the meshes
        /// </summary>
        public bool UseEdgeStitching = true;

        /// <summary>
        /// These are kept as fields so the last cut operations stay reachable after Compute
        /// returns.
        /// </summary>
        private MeshMeshCut cutTextWithBoxOp;
        private MeshMeshCut cutPlaneWithTextOp;

        /// <summary>
        /// Performs the complete boolean operation:
        /// 1. Cut text mesh with box mesh to get top half
        /// 2. Cut plane mesh with text mesh result
        /// 3. Stitch the two results together by resolving shared vertices
        /// </summary>
        /// <returns>True if the operation succeeded</returns>
        public bool Compute()
        {
            // Returns false before any cutting, leaving Result and the intermediate meshes as they
            // were.
            if (TextMesh == null || BoxMesh == null || PlaneMesh == null)
            {
                Console.WriteLine("TextMesh, BoxMesh, or PlaneMesh is null");
                return false;
            }

            // Step 1: Cut text mesh with box mesh to get top half
            cutTextWithBoxOp = new MeshMeshCut()
            {
                Target = new DMesh3(TextMesh, false, true, true, true),
                CutMesh = BoxMesh,
                VertexSnapTol = VertexSnapTol,
            };
            // The cut runs on a copy, so TextMesh itself is never modified. RemoveContained then
            // drops the triangles of that copy that lie inside BoxMesh.
            cutTextWithBoxOp.Compute();
            cutTextWithBoxOp.RemoveContained();
            TopTextMesh = cutTextWithBoxOp.Target;

            // Step 2: Cut plane mesh with text mesh
            cutPlaneWithTextOp = new MeshMeshCut()
            {
                Target = new DMesh3(PlaneMesh, false, true, true, true),
                CutMesh = TextMesh,
                VertexSnapTol = VertexSnapTol,
            };
            // The plane is cut by the full TextMesh, not by TopTextMesh. Removing the contained
            // part leaves openings in the plane where the text passes through.
            cutPlaneWithTextOp.Compute();
            cutPlaneWithTextOp.RemoveContained();
            CutPlaneMesh = cutPlaneWithTextOp.Target;

            // IMPORTANT: Weld boundary vertices before stitching!
            // Use larger tolerance to ensure proper boundary duplicate detection
            TopTextMesh = WeldBoundaryDuplicates(TopTextMesh, VertexSnapTol * 10);
            CutPlaneMesh = WeldBoundaryDuplicates(CutPlaneMesh, VertexSnapTol * 10);

            // Step 3: Stitch the two results together
            if (UseEdgeStitching)
            {
                // Use edge stitching approach for stronger connection
                Console.WriteLine("Using edge stitching to connect meshes...");
                // Matching in SimpleStitch relies on the two welds above, which leave at most one
                // boundary vertex per position on each side.
                Result = SimpleStitch(TopTextMesh, CutPlaneMesh);
                
                // Check if we still have boundaries and provide detailed diagnostics
                g4.MeshBoundaryLoops finalBoundaries = new g4.MeshBoundaryLoops(Result);
                if (finalBoundaries.Count > 0)
                {
                    Console.WriteLine($"\n========== FINAL BOUNDARY CHECK ==========");
                    Console.WriteLine($"Remaining boundary loops: {finalBoundaries.Count}");
                    for (int i = 0; i < Math.Min(finalBoundaries.Count, 5); i++)
                    {
                        var loop = finalBoundaries.Loops[i];
                        Console.WriteLine($"  Loop {i+1}: {loop.VertexCount} vertices, {loop.EdgeCount} edges");
                    }
                    
                    // Filling only starts when more than two loops remain. With one or two loops,
                    // nothing is filled and the loops are only reported.
                    if (finalBoundaries.Count > 2)
                    {
                        Console.WriteLine($"⚠️  WARNING: Multiple boundary loops remain!");
                        Console.WriteLine($"   Attempting to fill boundaries automatically...");
                        
                        // Find the largest boundary loop (likely the outer edge we want to keep open)
                        int maxLoopVertices = 0;
                        // The largest loop is picked by vertex count. On a tie the first one found
                        // is kept, and that loop is never filled.
                        g4.EdgeLoop largestLoop = null;
                        foreach (var loop in finalBoundaries.Loops)
                        {
                            if (loop.VertexCount > maxLoopVertices)
                            {
                                maxLoopVertices = loop.VertexCount;
                                largestLoop = loop;
                            }
                        }
                        
                        Console.WriteLine($"   Excluding largest loop ({maxLoopVertices} vertices) - outer boundary");
                        
                        // Try to fill smaller boundaries
                        int filledCount = 0;
                        int failedCount = 0;
                        int skippedCount = 0;
                        foreach (var loop in finalBoundaries.Loops)
                        {
                            // Skip the largest loop (outer boundary)
                            if (loop == largestLoop) 
                            {
                                skippedCount++;
                                continue;
                            }
                            
                            // Only fill smaller loops (likely gaps)
                            if (loop.VertexCount >= 3 && loop.VertexCount <= 100)
                            {
                                try
                                {
                                    // The loops were found before any filling, and each fill adds
                                    // triangles to Result. A failure is caught per loop, so the
                                    // remaining loops are still tried.
                                    var filler = new g4.SimpleHoleFiller(Result, loop);
                                    filler.Fill(-1);
                                    filledCount++;
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine($"   Failed to fill loop ({loop.VertexCount} verts): {ex.Message}");
                                    failedCount++;
                                }
                            }
                            else if (loop.VertexCount > 100)
                            {
                                Console.WriteLine($"   Skipped large loop ({loop.VertexCount} vertices)");
                                skippedCount++;
                            }
                        }
                        
                        // skippedCount covers both the largest loop and any loop over 100
                        // vertices.
                        Console.WriteLine($"   Filled {filledCount} boundaries, {failedCount} failed, {skippedCount} skipped (outer boundary)");
                        
                        // Re-check after filling
                        var afterFill = new g4.MeshBoundaryLoops(Result);
                        Console.WriteLine($"   Boundaries after filling: {afterFill.Count} (should be 1 for outer plane)");
                    }
                    
                    Console.WriteLine($"==========================================\n");
                }
                else
                {
                    Console.WriteLine($"\n✅ SUCCESS: Mesh is watertight (no boundaries)!\n");
                }
            }
            else
            {
                // Original approach: resolve shared vertices
                Console.WriteLine("Using traditional vertex resolution...");
                // New vertices are inserted on both boundaries so that every boundary position
                // exists on each side. Append then copies CutPlaneMesh's vertices as new ones, so
                // the two parts meet at the same positions without sharing vertex ids.
                resolve_vtx_pairs(TopTextMesh, CutPlaneMesh);

                // Combine the meshes
                Result = new DMesh3(TopTextMesh, false, true, true, true);
                MeshEditor.Append(Result, CutPlaneMesh);
            }

            // Compacting renumbers vertices and triangles, so ids taken from Result before this
            // point no longer apply. Normals are recomputed after the renumbering.
            Result.CompactInPlace(false);
            MeshNormals.QuickCompute(Result);

            Console.WriteLine($"Stitching complete: {Result.VertexCount} vertices, {Result.TriangleCount} triangles");
            return true;
        }

        /// <summary>
        /// Simple stitching: properly merge boundary loops when possible, otherwise append
        /// </summary>
        private DMesh3 SimpleStitch(DMesh3 mesh1, DMesh3 mesh2)
        {
            Console.WriteLine($"========== STITCHING DIAGNOSTICS ==========");
            
            // Use larger tolerance for stitching to connect nearly-coincident edges
            double stitchTolerance = VertexSnapTol * 10;
            
            // Get boundary loops from both meshes
            var loops1 = new g4.MeshBoundaryLoops(mesh1);
            var loops2 = new g4.MeshBoundaryLoops(mesh2);
            
            Console.WriteLine($"Mesh1 (TopText) has {loops1.Count} boundary loops");
            Console.WriteLine($"Mesh2 (CutPlane) has {loops2.Count} boundary loops");
            
            // If we have boundary loops, try to match and stitch them
            if (loops1.Count > 0 && loops2.Count > 0)
            {
                Console.WriteLine($"Attempting proper boundary loop stitching...");
                return StitchBoundaryLoops(mesh1, mesh2, loops1, loops2, stitchTolerance);
            }
            else
            {
                // No boundaries or simple append as fallback
                Console.WriteLine($"No boundaries found, using simple append...");
                var stitched = new DMesh3(mesh1, false, true, true, true);
                MeshEditor.Append(stitched, mesh2);
                return stitched;
            }
        }
        
        /// <summary>
        /// Properly stitch boundary loops by merging coincident vertices
        /// </summary>
        private DMesh3 StitchBoundaryLoops(DMesh3 mesh1, DMesh3 mesh2, 
            g4.MeshBoundaryLoops loops1, g4.MeshBoundaryLoops loops2, double tolerance)
        {
            // The copy is not compacted, so mesh1's vertex ids stay valid in stitched. This is
            // what lets mesh1BoundaryVerts be keyed by those ids.
            var stitched = new DMesh3(mesh1, false, true, true, true);
            
            // Build a vertex mapping from mesh2 to stitched mesh
            var vertexMap = new Dictionary<int, int>();
            // Squared values are compared to avoid square roots, e.g. a tolerance of 1e-4 becomes
            // 1e-8.
            var tolSq = tolerance * tolerance;
            
            // Get all boundary vertices from mesh1 for quick lookup
            var mesh1BoundaryVerts = new Dictionary<int, g4.Vector3d>();
            foreach (var loop in loops1.Loops)
            {
                foreach (int vid in loop.Vertices)
                {
                    mesh1BoundaryVerts[vid] = stitched.GetVertex(vid);
                }
            }
            
            Console.WriteLine($"Mesh1 has {mesh1BoundaryVerts.Count} total boundary vertices");
            
            // Process vertices from mesh2
            int welded = 0;
            int appended = 0;
            
            // Every mesh2 vertex gets an entry in vertexMap. Interior vertices are always
            // appended. A boundary vertex is welded to the nearest mesh1 boundary vertex, found by
            // scanning all of them, so several mesh2 vertices can map onto the same mesh1 vertex.
            foreach (int vid2 in mesh2.VertexIndices())
            {
                var pos2 = mesh2.GetVertex(vid2);
                bool isBnd = mesh2.IsBoundaryVertex(vid2);
                
                int matchedVertex = -1;
                
                // If this is a boundary vertex, try to find a match
                if (isBnd)
                {
                    // Search for nearby vertex in mesh1
                    double minDistSq = double.MaxValue;
                    int bestMatch = -1;
                    
                    foreach (var pair in mesh1BoundaryVerts)
                    {
                        double distSq = pair.Value.DistanceSquared(pos2);
                        if (distSq < minDistSq)
                        {
                            minDistSq = distSq;
                            bestMatch = pair.Key;
                        }
                    }
                    
                    // If we found a good match, use it (weld)
                    if (minDistSq < tolSq && bestMatch != -1)
                    {
                        matchedVertex = bestMatch;
                        welded++;
                    }
                }
                
                // If no match, append as new vertex
                if (matchedVertex == -1)
                {
                    matchedVertex = stitched.AppendVertex(pos2);
                    appended++;
                }
                
                vertexMap[vid2] = matchedVertex;
            }
            
            Console.WriteLine($"Vertices welded: {welded}");
            Console.WriteLine($"New vertices added: {appended}");
            
            // Add triangles from mesh2
            int trisAdded = 0;
            int degenerates = 0;
            foreach (int tid in mesh2.TriangleIndices())
            {
                var tri = mesh2.GetTriangle(tid);
                int v0 = vertexMap[tri.a];
                int v1 = vertexMap[tri.b];
                int v2 = vertexMap[tri.c];
                
                // Check for degenerate triangle
                if (v0 == v1 || v1 == v2 || v0 == v2)
                {
                    degenerates++;
                    continue;
                }
                
                stitched.AppendTriangle(v0, v1, v2);
                trisAdded++;
            }
            
            Console.WriteLine($"Triangles added: {trisAdded}");
            Console.WriteLine($"Degenerate triangles skipped: {degenerates}");
            
            // Verify the result
            var finalLoops = new g4.MeshBoundaryLoops(stitched);
            Console.WriteLine($"Final mesh has {finalLoops.Count} boundary loops (should be 0 or minimal)");
            
            // Additional validation
            if (finalLoops.Count > loops1.Count + loops2.Count - 2)
            {
                Console.WriteLine($"⚠️  WARNING: Stitching may not have connected boundaries properly!");
                Console.WriteLine($"   Consider using BoundaryZipperBridger for remaining boundaries.");
            }
            else if (finalLoops.Count == 0)
            {
                Console.WriteLine($"✅ SUCCESS: Mesh is watertight (no boundaries remaining)!");
            }
            
            Console.WriteLine($"===========================================");
            
            return stitched;
        }

        /// <summary>
        /// Alternative Compute method that cuts the plane mesh using MeshPlaneCut
        /// instead of boolean operation (useful if plane needs to be cut by an infinite plane)
        /// </summary>
        public bool ComputeWithPlaneCut()
        {
            if (TextMesh == null || BoxMesh == null || PlaneMesh == null)
            {
                Console.WriteLine("TextMesh, BoxMesh, or PlaneMesh is null");
                return false;
            }

            // Same null check as Compute, plus a check on the normal, which is then normalized in
            // place before the cut.
            if (PlaneNormal.LengthSquared < 1e-10)
            {
                Console.WriteLine("PlaneNormal is not set or invalid");
                return false;
            }

            // Normalize plane normal
            PlaneNormal.Normalize();

            // Step 1: Cut text mesh with box mesh to get top half
            cutTextWithBoxOp = new MeshMeshCut()
            {
                Target = new DMesh3(TextMesh, false, true, true, true),
                CutMesh = BoxMesh,
                VertexSnapTol = VertexSnapTol,
            };
            cutTextWithBoxOp.Compute();
            cutTextWithBoxOp.RemoveContained();
            TopTextMesh = cutTextWithBoxOp.Target;

            // Step 2: Cut plane mesh with infinite plane
            MeshPlaneCut planeCut = new MeshPlaneCut(
                new DMesh3(PlaneMesh, false, true, true, true),
                PlaneOrigin,
                PlaneNormal
            );
            // Unlike Compute, the plane is cut by the infinite plane rather than by the text, so
            // no openings are made for the text here.
            planeCut.Cut();
            CutPlaneMesh = new DMesh3(planeCut.Mesh, false, true, true, true);

            // Step 3: Stitch the two results together
            if (UseEdgeStitching)
            {
                Result = SimpleStitch(TopTextMesh, CutPlaneMesh);
            }
            else
            {
                Result = new DMesh3(TopTextMesh, false, true, true, true);
                MeshEditor.Append(Result, CutPlaneMesh);
            }

            Result.CompactInPlace(false);
            MeshNormals.QuickCompute(Result);

            return true;
        }

        /// <summary>
        /// Makes the boundaries of both meshes share vertex positions by splitting edges where a match is missing
        /// </summary>
        private void resolve_vtx_pairs(DMesh3 topTextMesh, DMesh3 cutPlaneMesh)
        {
            var topVerts = new HashSet<int>(MeshIterators.BoundaryVertices(topTextMesh));
            var planeVerts = new HashSet<int>(MeshIterators.BoundaryVertices(cutPlaneMesh));
            // The first call inserts text boundary points into the plane mesh, and the second does
            // the reverse. Vertices added to planeVerts in the first pass already count as matches
            // in the second.
            split_missing(topTextMesh, cutPlaneMesh, topVerts, planeVerts);
            split_missing(cutPlaneMesh, topTextMesh, planeVerts, topVerts);
        }

        /// <summary>
        /// Handles the case where one mesh has boundary vertices that don't exist in the other mesh.
        /// If a vertex from fromMesh doesn't have a matching vertex in toMesh, we split an edge in toMesh at that point.
        /// </summary>
        /// <param name="fromMesh">Mesh containing vertices to check</param>
        /// <param name="toMesh">Mesh that needs to be modified to accommodate missing vertices</param>
        /// <param name="fromVerts">Boundary vertices in fromMesh</param>
        /// <param name="toVerts">Boundary vertices in toMesh (will be modified if edge splits occur)</param>
        private void split_missing(DMesh3 fromMesh, DMesh3 toMesh, HashSet<int> fromVerts, HashSet<int> toVerts)
        {
            var missingVerts = new List<int>();

            // Find vertices in fromMesh that don't have matching vertices in toMesh
            foreach (var vId in fromVerts)
            {
                Vector3d v = fromMesh.GetVertex(vId);
                if (find_nearest_vertex(toMesh, v, toVerts) == -1)
                {
                    missingVerts.Add(vId);
                }
            }

            // For each missing vertex, find the nearest edge in toMesh and split it
            foreach (var vId in missingVerts)
            {
                Vector3d v = fromMesh.GetVertex(vId);
                int nearEid = find_nearest_edge(toMesh, v, toVerts);
                if (nearEid == -1)
                {
                    Console.WriteLine("Could not find edge to split for vertex connectivity");
                    continue;
                }

                DMesh3.EdgeSplitInfo splitInfo;
                // The split happens at the midpoint, and the new vertex is then moved exactly onto
                // v.
                if (toMesh.SplitEdge(nearEid, out splitInfo, 0.5) != MeshResult.Ok)
                {
                    Console.WriteLine("Edge split failed during vertex resolution");
                    continue;
                }

                toMesh.SetVertex(splitInfo.vNew, v);
                // Adding the new vertex to the set makes it a candidate for later edge searches
                // and for the reverse pass.
                toVerts.Add(splitInfo.vNew);
            }
        }

        /// <summary>
        /// Find the nearest vertex within VertexSnapTol
        /// </summary>
        private int find_nearest_vertex(DMesh3 mesh, Vector3d v, HashSet<int> vertices)
        {
            int vid = -1;
            // Starting the minimum at the squared tolerance means only vertices strictly within
            // VertexSnapTol can match. Returns -1 when none do.
            double minDistSq = VertexSnapTol * VertexSnapTol;
            foreach (var candidate in vertices)
            {
                double distSq = mesh.GetVertex(candidate).DistanceSquared(ref v);
                if (distSq < minDistSq)
                {
                    vid = candidate;
                    minDistSq = distSq;
                }
            }
            return vid;
        }

        /// <summary>
        /// Find the nearest boundary edge whose endpoints are both in the vertices set
        /// </summary>
        private int find_nearest_edge(DMesh3 mesh, Vector3d v, HashSet<int> vertices)
        {
            int eid = -1;
            double minDistSq = VertexSnapTol * VertexSnapTol;

            // Only boundary edges with both endpoints in the set are considered. If none passes
            // within VertexSnapTol of v, the result is -1 and that vertex is left unmatched.
            foreach (var candidate in mesh.BoundaryEdgeIndices())
            {
                Index2i ev = mesh.GetEdgeV(candidate);
                if (!vertices.Contains(ev.a) || !vertices.Contains(ev.b))
                    continue;

                Segment3d edgeSegment = new Segment3d(mesh.GetVertex(ev.a), mesh.GetVertex(ev.b));
                double distSq = edgeSegment.DistanceSquared(v);
                if (distSq < minDistSq)
                {
                    eid = candidate;
                    minDistSq = distSq;
                }
            }
            return eid;
        }

        /// <summary>
        /// Weld boundary vertices that are at the same position (duplicates created by separate boolean operations)
        /// This is critical for edge stitching to work properly!
        /// </summary>
        private DMesh3 WeldBoundaryDuplicates(DMesh3 mesh, double weldTolerance)
        {
            // Only boundary vertices take part, so interior vertices are never merged, however
            // close they are.
            var boundaryVerts = new HashSet<int>(MeshIterators.BoundaryVertices(mesh));
            
            if (boundaryVerts.Count == 0)
            {
                Console.WriteLine($"  No boundary vertices to weld");
                return mesh;
            }
            
            Console.WriteLine($"  Found {boundaryVerts.Count} boundary vertices");
            
            // For each boundary vertex, find nearby duplicates and merge them
            double weldTolSq = weldTolerance * weldTolerance;
            var boundaryList = boundaryVerts.ToList();
            var mergeMap = new Dictionary<int, int>(); // maps duplicate vertex -> master vertex
            var processed = new HashSet<int>();
            int welded = 0;
            
            // This compares every pair, so cost grows with the square of the boundary vertex
            // count. Each vertex joins at most one master, and groups form from whichever vertex
            // comes first in list order. Points chained within tolerance of each other can still
            // end up in separate groups when the later ones are not within tolerance of the first.
            for (int i = 0; i < boundaryList.Count; i++)
            {
                int vid = boundaryList[i];
                if (!mesh.IsVertex(vid) || processed.Contains(vid))
                    continue;
                
                var pos = mesh.GetVertex(vid);
                var duplicates = new List<int>();
                
                // Find all boundary vertices that are too close
                for (int j = i + 1; j < boundaryList.Count; j++)
                {
                    int otherVid = boundaryList[j];
                    if (!mesh.IsVertex(otherVid) || processed.Contains(otherVid))
                        continue;
                    
                    var otherPos = mesh.GetVertex(otherVid);
                    if (pos.DistanceSquared(otherPos) < weldTolSq)
                    {
                        duplicates.Add(otherVid);
                        mergeMap[otherVid] = vid;
                        processed.Add(otherVid);
                        welded++;
                    }
                }
                
                processed.Add(vid);
            }
            
            Console.WriteLine($"  Found {welded} duplicate vertices to weld");
            
            // Returns the input instance itself when nothing is close enough to merge.
            if (welded == 0)
                return mesh;
            
            // Create a new mesh with welded vertices by rebuilding from scratch
            var weldedMesh = new DMesh3(true, false, false, false);
            var vertexMapping = new Dictionary<int, int>();
            
            // Add all vertices, but map duplicates to their masters
            foreach (var vid in mesh.VertexIndices())
            {
                // A duplicate whose master has not been added yet gets no mapping here. The
                // triangle loop resolves it through mergeMap instead.
                if (mergeMap.ContainsKey(vid))
                {
                    // This is a duplicate, map it to the master vertex
                    int masterVid = mergeMap[vid];
                    if (vertexMapping.ContainsKey(masterVid))
                    {
                        vertexMapping[vid] = vertexMapping[masterVid];
                    }
                    // If master not yet added, we'll handle it later
                }
                else
                {
                    // This is a master or non-boundary vertex, add it
                    var pos = mesh.GetVertex(vid);
                    int newVid = weldedMesh.AppendVertex(pos);
                    vertexMapping[vid] = newVid;
                }
            }
            
            // Now add all triangles with remapped vertex indices
            int degenerates = 0;
            foreach (var tid in mesh.TriangleIndices())
            {
                var tri = mesh.GetTriangle(tid);
                
                // Get the new vertex indices (resolving duplicates to masters)
                int newV0 = vertexMapping.ContainsKey(tri.a) ? vertexMapping[tri.a] : vertexMapping[mergeMap.ContainsKey(tri.a) ? mergeMap[tri.a] : tri.a];
                int newV1 = vertexMapping.ContainsKey(tri.b) ? vertexMapping[tri.b] : vertexMapping[mergeMap.ContainsKey(tri.b) ? mergeMap[tri.b] : tri.b];
                int newV2 = vertexMapping.ContainsKey(tri.c) ? vertexMapping[tri.c] : vertexMapping[mergeMap.ContainsKey(tri.c) ? mergeMap[tri.c] : tri.c];
                
                // Check for degenerate triangle
                if (newV0 == newV1 || newV1 == newV2 || newV0 == newV2)
                {
                    degenerates++;
                    continue;
                }
                
                weldedMesh.AppendTriangle(newV0, newV1, newV2);
            }
            
            Console.WriteLine($"  Successfully welded {welded} duplicate vertices (skipped {degenerates} degenerate triangles)");
            
            // Compacting removes index gaps, so the returned mesh is numbered from zero.
            weldedMesh.CompactInPlace(false);
            
            return weldedMesh;
        }
    }
}
