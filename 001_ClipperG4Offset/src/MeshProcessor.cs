/*
 * Builds extra geometry on an open DMesh3 in two ways. AddExtrudedOffsetWallsOrganized takes the
 * longest boundary loop and projects it into a plane. It then offsets it with Clipper, resamples
 * and smooths it, stacks copies of the profile along -normal, joins consecutive rings index by
 * index with BuildBand and optionally caps the last ring with MinimalHoleFill. The two Bridge
 * methods need exactly two boundary loops: they equalize vertex counts by edge splits, choose a
 * start vertex and direction for the second loop, insert interpolated rings, stitch them and
 * remesh the new region. Every ring-joining step relies on rings of equal length whose indices
 * correspond.
 */
using Clipper2Lib;
using g4;
using gs;
using System;
using System.Collections.Generic;
using System.Linq;

public class MeshProcessor
{
    /// <summary>
    /// Each generated ring has nVerts points because every OffsetLoop2D result is resampled to that
    /// count, and BuildBand pairs ring points by index. A failed base offset returns before
    /// anything is added. A failed chamfer offset returns after the base ring's vertices were
    /// appended, with no triangles built.
    /// </summary>
    public void AddExtrudedOffsetWallsOrganized(
    DMesh3 inputMesh,
    Frame3f plane,
    Vector3d normal,
    double modelOffset,
    double chamferOffset,
    double chamferHeight,
    double wallTotalHeight,
    int wallBands,
    double baseChamferOffset,
    double baseChamferHeight,
    bool capBase = true,
    int nVerts = 64,
    int smoothIters = 20,
    double smoothAlpha = 1.0)
    {
        // --- STEP 0: Extract main boundary loop ---
        var mainLoop3D = GetMainBoundaryLoop(inputMesh, out _);
        // No boundary loop, or a longest loop under three vertices, leaves no rim to offset, so
        // nothing is added.
        if (mainLoop3D == null)
            return;

        // --- STEP 1: Project to 2D and create uniformly sampled base profile ---
        var mainLoop2D = ProjectLoopToPlane(mainLoop3D, plane);
        // modelOffset is applied in plane coordinates, scaled by 100000 onto Clipper's integer
        // grid, and the result is resampled to nVerts points.
        var baseLoop2D = OffsetLoop2D(mainLoop2D, modelOffset, 100000, nVerts, out var baseFailed);
        if (baseFailed)
            return;
        // Smoothing keeps the point count, so the ring still has nVerts points. With the default
        // smoothAlpha of 1, each pass moves a point to the midpoint of its two neighbours.
        baseLoop2D = LaplacianSmoothLoop(baseLoop2D, smoothIters, smoothAlpha);
        var baseLoop3D = baseLoop2D.Select(uv => (Vector3d)plane.FromPlaneUV((Vector2f)uv)).ToList();
        // These base vertices are new and lie on the plane itself; this method does not join them
        // to the vertices of mainLoop3D.
        var baseVerts = AppendVertices(inputMesh, baseLoop3D);

        // --- STEP 2: Chamfer from base profile ---
        var chamferLoop2D = OffsetLoop2D(baseLoop2D, chamferOffset, 100000, nVerts, out var chamferFailed);
        if (chamferFailed)
            return;
        // BuildBand pairs index i of one ring with index i of the next, so a ring running the
        // other way would pair opposite sides. Only the direction is matched here; the starting
        // point of each Clipper output is left as it is.
        chamferLoop2D = ForceWindingMatch(baseLoop2D, chamferLoop2D);
        // The chamfer ring sits chamferHeight along -normal from the plane.
        var chamferLoop3D = chamferLoop2D.Select(uv => (Vector3d)plane.FromPlaneUV((Vector2f)uv) + normal * -chamferHeight).ToList();
        var chamferVerts = AppendVertices(inputMesh, chamferLoop3D);

        // --- STEP 3: Build bands from chamfer profile ---
        var wallLoops = new List<int[]> { chamferVerts };

        for (int i = 1; i <= wallBands; i++)
        {
            // Rings stack below the chamfer at equal steps. With chamferHeight 2, wallTotalHeight
            // 10 and wallBands 4, t runs from 0.25 to 1 and the heights are -4.5, -7, -9.5 and
            // -12. With wallBands 0 the loop does not run, and the chamfer ring is the last ring.
            double t = (double)i / wallBands;
            double height = -(chamferHeight + t * wallTotalHeight);
            // Each wall ring reuses the chamfer profile unchanged, so the walls run straight along
            // the normal.
            var loopPts = chamferLoop2D.Select(uv => (Vector3d)plane.FromPlaneUV((Vector2f)uv) + normal * height).ToList();
            wallLoops.Add(AppendVertices(inputMesh, loopPts));
        }

        // Optional: base chamfer band from final loop
        int[] baseChamferVerts = null;
        if (baseChamferOffset != 0)
        {
            // Projecting the last wall ring back into the plane drops its height and recovers its
            // 2D profile, which is then offset by baseChamferOffset.
            var lastLoop3D = wallLoops.Last().Select(id => inputMesh.GetVertex(id)).ToList();
            var lastLoop2D = ProjectLoopToPlane(lastLoop3D, plane);
            var baseExpanded2D = OffsetLoop2D(lastLoop2D, baseChamferOffset, 100000, nVerts, out var expFailed);

            // If this offset fails, the base chamfer is skipped without notice and the last wall
            // ring becomes the ring to cap.
            if (!expFailed)
            {
                baseExpanded2D = ForceWindingMatch(lastLoop2D, baseExpanded2D);
                // The base chamfer ring sits a further baseChamferHeight below the bottom of the
                // walls.
                var expanded3D = baseExpanded2D.Select(uv =>
                    (Vector3d)plane.FromPlaneUV((Vector2f)uv) + normal * -(chamferHeight + wallTotalHeight + baseChamferHeight)).ToList();

                baseChamferVerts = AppendVertices(inputMesh, expanded3D);
            }
        }

        // --- STEP 4: Connect all bands with quads ---
        BuildBand(inputMesh, baseVerts, chamferVerts, nVerts, true);    // base → chamfer

        // Bands are built in ring order from the base ring downward: base to chamfer above, then
        // each wall ring to the next. Each call adds 2*nVerts triangles.
        for (int i = 0; i < wallLoops.Count - 1; i++)
        {
            BuildBand(inputMesh, wallLoops[i], wallLoops[i + 1], nVerts, true);  // chamfer → wall bands
        }

        if (baseChamferVerts != null)
        {
            BuildBand(inputMesh, wallLoops.Last(), baseChamferVerts, nVerts, true); // last wall → base chamfer
        }

        // --- STEP 5: Optional cap ---
        int[] finalLoop = baseChamferVerts ?? wallLoops.Last();
        // Capping walks consecutive ring vertices along edges the bands have just created. The
        // ring capped is the base chamfer ring when it exists, otherwise the last wall ring.
        if (capBase)
            CapFlat(inputMesh, finalLoop);
    }
    /// <summary>
    /// Sums (x2 - x1)(y2 + y1) over every edge, a shoelace form whose sign is opposite to the
    /// signed area. For the square (0,0),(1,0),(1,1),(0,1), only the edge (1,1)-&gt;(0,1)
    /// contributes, giving -2, so the square counts as counter-clockwise. An empty list sums to 0
    /// and returns false.
    /// </summary>
    bool IsCCW(List<Vector2d> pts)
    {
        double sum = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            var p1 = pts[i];
            var p2 = pts[(i + 1) % pts.Count];
            sum += (p2.x - p1.x) * (p2.y + p1.y);
        }
        return sum < 0; // CCW if negative (in right-handed system)
    }
    /// <summary>
    /// Reverses nextLoop in place when its winding differs from prevLoop and returns that same list
    /// object, so the caller's list is changed as well.
    /// </summary>
    private List<Vector2d> ForceWindingMatch(List<Vector2d> prevLoop, List<Vector2d> nextLoop)
    {
        bool prevCCW = IsCCW(prevLoop);
        bool nextCCW = IsCCW(nextLoop);

        if (prevCCW != nextCCW)
        {
            nextLoop.Reverse();
        }

        return nextLoop;
    }
    /// <summary>
    /// Fills the hole bounded by ring with MinimalHoleFill, ignoring rings of fewer than three
    /// vertices. MakeEdgeLoop throws if consecutive ring vertices are not joined by a mesh edge.
    /// </summary>
    public void CapFlat(DMesh3 mesh, int[] ring)
    {
        if (ring.Length < 3)
        {
            return;
        }

        var loop = MakeEdgeLoop(mesh, ring);
        var filler = new global::gs.MinimalHoleFill(mesh, loop);
        filler.Apply();        
    }

    /// <summary>
    /// Looks up the mesh edge between each vertex and the next, wrapping from the last vertex back
    /// to the first, so ring order must follow existing edges. The loop is flagged as a boundary
    /// loop without checking those edges.
    /// </summary>
    private global::g4.EdgeLoop MakeEdgeLoop(global::g4.DMesh3 mesh, int[] ring)
    {
        var edges = new List<int>();
        int N = ring.Length;
        for (int i = 0; i < N; i++)
        {
            int a = ring[i];
            int b = ring[(i + 1) % N];
            int e = mesh.FindEdge(a, b);
            if (e == DMesh3.InvalidID)
            {
                throw new Exception($"Edge not found between {a} and {b}");
            }
            edges.Add(e);
        }

        return new EdgeLoop(mesh, ring, edges.ToArray(), isBoundary: true);
    }
    /// <summary>
    /// nVerts reports the chosen loop's vertex count, even when that count is under three and null
    /// is returned. It is 0 when the mesh has no boundary loops.
    /// </summary>
    private List<Vector3d> GetMainBoundaryLoop(DMesh3 mesh, out int nVerts)
    {
        var loops = new MeshBoundaryLoops(mesh, autoCompute: true);
        if (loops.Loops.Count == 0)
        {
            nVerts = 0;
            return null;
        }

        // Only the longest boundary loop is used; any other holes are ignored.
        var loop = loops.Loops.OrderByDescending(l => l.Vertices.Select((v, i) =>
            mesh.GetVertex(v).Distance(mesh.GetVertex(l.Vertices[(i + 1) % l.Vertices.Length]))).Sum()).First();
        // The length used to pick the loop above is the closed perimeter: the modulo adds the edge
        // from the last vertex back to the first.
        nVerts = loop.Vertices.Length;

        if (nVerts < 3)
        {
            return null;
        }

        return loop.Vertices.Select(vId => mesh.GetVertex(vId)).ToList();
    }

    public List<Vector2d> ProjectLoopToPlane(List<Vector3d> loop3D, Frame3f plane)
    {
        // Points are cast to float for Frame3f, so the 2D coordinates carry single precision.
        return loop3D.Select(v => (Vector2d)plane.ToPlaneUV((Vector3f)v)).ToList();
    }

    /// <summary>
    /// Offsets a closed 2D loop with Clipper and returns the result resampled to nVerts points.
    /// Coordinates are multiplied by scale and stored as Point64 integers, so a scale of 100000
    /// keeps about five decimal places. offset is scaled the same way: an offset of 2.5 becomes a
    /// delta of 250000. failed is set when Clipper returns no path or the kept path has fewer than
    /// three points.
    /// </summary>
    public List<Vector2d> OffsetLoop2D(List<Vector2d> loop2D, double offset, double scale, int nVerts, out bool failed)
    {
        failed = false;

        Path64 inputPath = new Path64();
        foreach (var pt in loop2D)
        {
            inputPath.Add(new Point64(pt.x * scale, pt.y * scale));
        }

        var offsetter = new ClipperOffset();
        // Round joins give arcs at corners, and EndType.Polygon treats the path as closed.
        offsetter.AddPath(inputPath, JoinType.Round, EndType.Polygon);

        Paths64 result = new Paths64();
        offsetter.Execute(offset * scale, result);

        if (result.Count == 0)
        {
            failed = true;
            return null;
        }

        // An offset can split the loop into several paths, so only the path with the largest
        // signed area is kept.
        var largest = result.OrderByDescending(p => Clipper.Area(p)).First();
        var offsetLoop2D = largest.Select(pt => new Vector2d(pt.X / scale, pt.Y / scale)).ToList();

        // Validate the offset loop
        if (offsetLoop2D.Count < 3)
        {
            failed = true;
            return null;
        }

        return ResampleLoopToCount(offsetLoop2D, nVerts);
    }

    /// <summary>
    /// Resample a closed loop to exactly targetCount equally spaced points.
    /// </summary>
    public static List<Vector3d> ResampleLoop(DMesh3 mesh, EdgeLoop loop, int targetCount)
    {
        // lensAccum[k] is the arc length up to vertex k, with a final entry for the full closed
        // perimeter, so it holds pts.Count + 1 values.
        var pts = loop.Vertices.Select(id => mesh.GetVertex(id)).ToList();
        double totalLen = 0;
        var lensAccum = new List<double> { 0 };

        for (int i = 0; i < pts.Count; i++)
        {
            double len = (pts[(i + 1) % pts.Count] - pts[i]).Length;
            totalLen += len;
            lensAccum.Add(totalLen);
        }

        var resampled = new List<Vector3d>();
        for (int i = 0; i < targetCount; i++)
        {
            // Samples are spaced totalLen / targetCount apart starting at vertex 0, and tDist
            // stays below totalLen, so the closing point is not repeated. For example, perimeter
            // 12 with targetCount 4 samples at 0, 3, 6 and 9. FindLastIndex picks the segment
            // starting at or before tDist, and frac places the sample along it; a zero-length
            // segment gives frac 0.
            double tDist = (double)i / targetCount * totalLen;
            int seg = lensAccum.FindLastIndex(d => d <= tDist);
            var p1 = pts[seg % pts.Count];
            var p2 = pts[(seg + 1) % pts.Count];
            double segLen = lensAccum[seg + 1] - lensAccum[seg];
            double frac = segLen < 1e-8 ? 0 : (tDist - lensAccum[seg]) / segLen;
            resampled.Add(p1 + frac * (p2 - p1));
        }

        return resampled;
    }

    /// <summary>
    /// Align two loops by minimizing total squared distance (with best phase and direction).
    /// </summary>
    public static List<Vector3d> AlignLoop(List<Vector3d> A, List<Vector3d> B)
    {
        // n comes from A, so B must have at least n points. With n shifts and two directions, the
        // search sums 2*n*n squared distances.
        int n = A.Count;
        List<Vector3d> bestB = B;
        double bestScore = double.MaxValue;

        // The reversed copy lets a loop running the other way match. Only a strictly lower score
        // replaces the best, so on ties the forward order and the smaller shift win.
        var candidates = new[] { B, B.AsEnumerable().Reverse().ToList() };
        foreach (var candidate in candidates)
        {
            for (int shift = 0; shift < n; shift++)
            {
                double sum = 0;
                for (int i = 0; i < n; i++)
                    sum += (A[i] - candidate[(i + shift) % n]).LengthSquared;

                if (sum < bestScore)
                {
                    bestScore = sum;
                    // bestB is rebuilt as a rotated copy, so bestB[i] is the point paired with
                    // A[i].
                    bestB = Enumerable.Range(0, n).Select(j => candidate[(j + shift) % n]).ToList();
                }
            }
        }

        return bestB;
    }

    /// <summary>
    /// Perform Laplacian smoothing on a closed 2D loop.
    /// </summary>
    /// <param name="loop">Closed loop of 2D points.</param>
    /// <param name="iterations">Number of smoothing passes.</param>
    /// <param name="alpha">Blend factor: 0 = no change, 1 = pure average.</param>
    /// <returns>Smoothed loop of 2D points.</returns>
    public List<Vector2d> LaplacianSmoothLoop(List<Vector2d> loop, int iterations, double alpha = 0.5)
    {
        int count = loop.Count;
        List<Vector2d> current = new List<Vector2d>(loop);

        // Each pass reads only current and writes into next, so every point moves from the
        // previous pass's positions and the visiting order has no effect. With alpha 1, a point at
        // (1,1) between (0,0) and (2,0) moves to (1,0). Repeated passes round corners and pull the
        // loop slightly inward.
        for (int iter = 0; iter < iterations; iter++)
        {
            var next = new List<Vector2d>(current);

            for (int i = 0; i < count; i++)
            {
                var prev = current[(i - 1 + count) % count];
                var next_ = current[(i + 1) % count];
                // Blend between original and average of neighbors
                next[i] = (1 - alpha) * current[i] + (alpha / 2.0) * (prev + next_);
            }

            current = next;
        }

        return current;
    }

    /// <summary>
    /// Reorders a closed loop of vertex IDs to best match a given set of 3D alignment points.
    /// Tries all cyclic rotations and both orientations (clockwise and counterclockwise),
    /// choosing the configuration that minimizes squared distance to the aligned points.
    /// </summary>
    /// <param name="mesh">Mesh associated with the loop.</param>
    /// <param name="loop">Original closed boundary loop.</param>
    /// <param name="aligned">List of 3D points to align to.</param>
    /// <returns>Re-ordered array of vertex IDs.</returns>
    public static int[] ReorderLoopToMatchPoints(DMesh3 mesh, EdgeLoop loop, List<Vector3d> aligned)
    {
        // Positions are used only for scoring. The returned array holds the original vertex ids,
        // rotated and possibly reversed in the same way as the best trial.
        List<int> ids = loop.Vertices.ToList();
        List<Vector3d> loopPoints = ids.Select(id => mesh.GetVertex(id)).ToList();
        int n = loopPoints.Count;
        double bestScore = double.MaxValue;
        int bestShift = 0;
        bool usedReverse = false;

        foreach (bool reverse in new[] { false, true })
        {
            var trial = reverse ? loopPoints.AsEnumerable().Reverse().ToList() : loopPoints;

            for (int shift = 0; shift < n; shift++)
            {
                double sum = 0;
                for (int i = 0; i < n; i++)
                {
                    int idx = (i + shift) % n;
                    // aligned must have at least n points; entry i is compared with trial point i
                    // + shift.
                    sum += (aligned[i] - trial[idx]).LengthSquared;
                }

                if (sum < bestScore)
                {
                    bestScore = sum;
                    bestShift = shift;
                    usedReverse = reverse;
                }
            }
        }

        // Apply best shift and direction
        var ordered = usedReverse ? loop.Vertices.Reverse().ToList() : loop.Vertices.ToList();
        // ordered is built the same way as the winning trial, so applying bestShift to it
        // reproduces the order that was scored.
        return Enumerable.Range(0, n).Select(i => ordered[(i + bestShift) % n]).ToArray();
    }

    /// <summary>
    /// Bridges a mesh with exactly two boundary loops and returns false without changes otherwise.
    /// After MatchLoopCounts gives both loops equal vertex counts, loop B's ids are rotated and
    /// possibly reversed to pair with loop A. Three interpolated rings are then inserted, all rings
    /// are stitched, and the new triangles plus those touching either rim are remeshed.
    /// </summary>
    public bool BridgeMainMeshLoopsRobustly(DMesh3 dmesh)
    {
        var loops = new MeshBoundaryLoops(dmesh, autoCompute: true);
        if (loops.Loops.Count != 2)
        {
            return false;
        }
        // Loops are recomputed during splitting, so loopA and loopB are read from the returned
        // object.
        loops = MatchLoopCounts(dmesh, loops);

        EdgeLoop loopA = loops.Loops[0];
        EdgeLoop loopB = loops.Loops[1];

        // Resample both loops to matching counts
        int count = Math.Max(loopA.VertexCount, loopB.VertexCount);
        // After MatchLoopCounts both counts are equal, so count is that shared count and
        // resampling keeps it.
        List<Vector3d> resampledA = ResampleLoop(dmesh, loopA, count);
        List<Vector3d> resampledB = ResampleLoop(dmesh, loopB, count);

        // Align loopB to loopA in 3D
        List<Vector3d> alignedB = AlignLoop(resampledA, resampledB);

        // Track fixed boundary loops
        int[] loopAids = loopA.Vertices;
        // alignedB holds resampled positions, not vertices. This maps them back to loop B's real
        // ids, so the bridge reuses the existing rim vertices.
        int[] loopBids = ReorderLoopToMatchPoints(dmesh, loopB, alignedB);

        // Create bridging vertex bands
        int numBands = 4;
        List<int[]> vertexBands = new List<int[]>();
        vertexBands.Add(loopAids);

        // With numBands 4, t takes 0.25, 0.5 and 0.75, giving three new rings. Together with both
        // rims that makes five rings and four strips of triangles.
        for (int i = 1; i < numBands; i++)
        {
            double t = (double)i / numBands;
            List<Vector3d> points = new List<Vector3d>();
            for (int j = 0; j < count; j++)
            {
                Vector3d pA = dmesh.GetVertex(loopAids[j]);
                Vector3d pB = dmesh.GetVertex(loopBids[j]);
                // Point j of each ring is a linear blend of rim vertex j on each side, which is
                // why the two rims must pair by index.
                points.Add((1 - t) * pA + t * pB);
            }

            int[] newIds = points.Select(p => dmesh.AppendVertex(p)).ToArray();
            vertexBands.Add(newIds);
        }

        vertexBands.Add(loopBids);

        // Stitch triangle rings
        List<int> newTris = new List<int>();
        for (int ring = 0; ring < vertexBands.Count - 1; ring++)
        {
            var ringA = vertexBands[ring];
            var ringB = vertexBands[ring + 1];

            for (int i = 0; i < count; i++)
            {
                int v0 = ringA[i % count];
                int v1 = ringA[(i + 1) % count];
                int v2 = ringB[i % count];
                int v3 = ringB[(i + 1) % count];

                // Each strip adds two triangles per index, wrapping from count-1 back to 0. The
                // (v0, v2, v1) order ties the orientation of every bridge triangle to loop A's
                // direction.
                newTris.Add(dmesh.AppendTriangle(v0, v2, v1));
                newTris.Add(dmesh.AppendTriangle(v1, v2, v3));
            }
        }

        MeshNormals.QuickCompute(dmesh);

        // === LOCALized Remesh ===

        // Compute region = new triangles + triangles incident to boundary vertices
        HashSet<int> region = new HashSet<int>(newTris);
        // Triangles already around the rim vertices are added, so the remesh can also reshape the
        // seam where the bridge meets the old mesh.
        foreach (int vid in loopAids)
        {
            foreach (int tid in dmesh.VtxTrianglesItr(vid))
            {
                if (!region.Contains(tid))
                {
                    region.Add(tid);
                }
            }
        }

        foreach (int vid in loopBids)
        {
            foreach (int tid in dmesh.VtxTrianglesItr(vid))
            {
                if (!region.Contains(tid))
                {
                    region.Add(tid);
                }
            }
        }

        // Use RegionRemesher instead of Remesher
        var remesher = new RegionRemesher(dmesh, region);
        // The target edge length of 1.0 is in mesh units. Flips, splits, collapses and smoothing
        // are all enabled, and PreventNormalFlips rejects operations that would flip a face.
        remesher.SetTargetEdgeLength(1.0);
        remesher.EnableFlips = true;
        remesher.EnableSplits = true;
        remesher.EnableCollapses = true;
        remesher.EnableSmoothing = true;
        remesher.SmoothSpeedT = 0.6;
        remesher.PreventNormalFlips = true;

        // Optional: control how long to remesh
        for (int i = 0; i < 10; i++)
        {
            // The number of passes is fixed at ten rather than run until the mesh stops changing.
            remesher.BasicRemeshPass();
        }

        // The remesher works on a copy of the region, and BackPropropagate writes the result back
        // into dmesh before normals are recomputed.
        remesher.BackPropropagate();
        MeshNormals.QuickCompute(dmesh);

        return true;
    }

    /// <summary>
    /// Maps plane coordinates back onto the plane with no height offset, the reverse of
    /// ProjectLoopToPlane.
    /// </summary>
    private List<Vector3d> Loop2DTo3D(List<Vector2d> loop2D, Frame3f plane)
    {
        return loop2D.Select(uv => (Vector3d)plane.FromPlaneUV((Vector2f)uv)).ToList();
    }

    /// <summary>
    /// Offsets base2D the same way OffsetLoop2D does and resamples to nVerts. It then lifts the
    /// ring by +chamferHeight along normal, the opposite sign from the chamfer ring in
    /// AddExtrudedOffsetWallsOrganized. No winding is matched here.
    /// </summary>
    private List<Vector3d> BuildChamferLoop(List<Vector2d> base2D, double chamferOffset, double scale, int nVerts, Frame3f plane, Vector3d normal, double chamferHeight, out bool failed)
    {
        failed = false;

        Path64 chamferPath = new Path64();
        foreach (var pt in base2D)
        {
            chamferPath.Add(new Point64(pt.x * scale, pt.y * scale));
        }

        var offsetter = new ClipperOffset();
        offsetter.AddPath(chamferPath, JoinType.Round, EndType.Polygon);

        Paths64 result = new Paths64();
        offsetter.Execute(chamferOffset * scale, result);

        if (result.Count == 0)
        {
            failed = true;
            return null;
        }

        var largest = result.OrderByDescending(p => Clipper.Area(p)).First();
        var chamfer2D = largest.Select(pt => new Vector2d(pt.X / scale, pt.Y / scale)).ToList();

        if (chamfer2D.Count < 3)
        {
            failed = true;
            return null;
        }

        // Resample and convert to 3D
        var resampled2D = ResampleLoopToCount(chamfer2D, nVerts);
        return resampled2D.Select(uv => (Vector3d)plane.FromPlaneUV((Vector2f)uv) + normal * chamferHeight).ToList();
    }
    /// <summary>
    /// Moves every point by distance along normal. normal is not normalized here, so its length
    /// scales the move.
    /// </summary>
    private List<Vector3d> ExtrudeLoop3D(List<Vector3d> loop, Vector3d normal, double distance)
    {
        return loop.Select(v => v + normal * distance).ToList();
    }

    /// <summary>
    /// Returned ids follow the order of verts, which is what lets rings built from ordered points
    /// be paired by index.
    /// </summary>
    private int[] AppendVertices(DMesh3 mesh, List<Vector3d> verts)
    {
        return verts.Select(v => mesh.AppendVertex(v)).ToArray();
    }

    /// <summary>
    /// Joins two rings into a strip of two triangles per index, with index count-1 wrapping to 0.
    /// count comes from loopA, so loopB must be at least as long. outwardWinding only swaps the
    /// vertex order of each triangle, which flips every face of the strip.
    /// </summary>
    public void BuildBand(DMesh3 mesh, int[] loopA, int[] loopB, int nVerts, bool outwardWinding)
    {
        int count = loopA.Length;
        for (int i = 0; i < count; i++)
        {
            int a0 = loopA[i];
            int a1 = loopA[(i + 1) % count];
            int b0 = loopB[i];
            int b1 = loopB[(i + 1) % count];

            if (outwardWinding)
            {
                mesh.AppendTriangle(a0, b0, b1);
                mesh.AppendTriangle(a0, b1, a1);
            }
            else
            {
                mesh.AppendTriangle(a0, b1, b0);
                mesh.AppendTriangle(a0, a1, b1);
            }
        }
    }
    /// <summary>
    /// Finds the boundary loop with the lowest average world z, not height along any plane normal,
    /// and fills it with MinimalHoleFill. With no boundary loops nothing happens.
    /// </summary>
    private void CloseLowestHole(DMesh3 mesh)
    {
        var loops = new MeshBoundaryLoops(mesh, autoCompute: true);
        int bestIndex = -1;
        double lowestZ = double.MaxValue;

        for (int i = 0; i < loops.Loops.Count; i++)
        {
            double avgZ = loops.Loops[i].Vertices.Select(vId => mesh.GetVertex(vId)).Average(v => v.z);
            if (avgZ < lowestZ)
            {
                lowestZ = avgZ;
                bestIndex = i;
            }
        }

        if (bestIndex != -1)
        {
            var bottomLoop = loops.Loops[bestIndex];
            new MinimalHoleFill(mesh, bottomLoop).Apply();
        }
    }
    /// <summary>
    /// Resamples a closed 2D loop to targetCount points spaced evenly by arc length. A loop that
    /// already has targetCount points is copied with its spacing kept as it is. An empty loop or a
    /// non-positive count gives an empty list.
    /// </summary>
    public List<Vector2d> ResampleLoopToCount(List<Vector2d> loop, int targetCount)
    {
        if (loop.Count == targetCount)
        {
            return new List<Vector2d>(loop);
        }

        if (loop.Count == 0 || targetCount <= 0)
        {
            return new List<Vector2d>(); // Return empty list as fallback
        }

        double totalLength = 0;
        List<double> lengths = new List<double> { 0 };
        
        for (int i = 0; i < loop.Count; i++)
        {
            double segLen = (loop[(i + 1) % loop.Count] - loop[i]).Length;
            totalLength += segLen;
            lengths.Add(totalLength);
        }
        
        var resampled = new List<Vector2d>();

        for (int i = 0; i < targetCount; i++)
        {
            // Same scheme as ResampleLoop: perimeter 20 with targetCount 5 samples at 0, 4, 8, 12
            // and 16, starting at loop[0].
            double tDist = (double)i / targetCount * totalLength;
            int seg = lengths.FindLastIndex(d => d <= tDist);
            var p1 = loop[seg % loop.Count];
            var p2 = loop[(seg + 1) % loop.Count];
            double segLen = lengths[seg + 1] - lengths[seg];
            double frac = segLen < 1e-8 ? 0 : (tDist - lengths[seg]) / segLen;
            resampled.Add(p1 + frac * (p2 - p1));
        }
        
        return resampled;
    }

    public void SaveMesh(DMesh3 mesh, string filePath)
    {
        string directory = System.IO.Path.GetDirectoryName(filePath);
        // The target directory is created first when the path names one; a bare file name writes
        // to the current directory.
        if (!string.IsNullOrEmpty(directory) && !System.IO.Directory.Exists(directory))
        {
            System.IO.Directory.CreateDirectory(directory);
        }
        // StandardMeshWriter chooses the file format from the extension of filePath.
        g4.StandardMeshWriter.WriteMesh(filePath, mesh, g4.WriteOptions.Defaults);
    }
    /// <summary>
    /// Returns a frame whose origin is the centroid and whose normal comes from
    /// OrthogonalPlaneFit3, together with that normal in double precision. The frame can serve as
    /// the plane argument of ProjectLoopToPlane.
    /// </summary>
    public (Frame3f, Vector3d) ComputeBestFitPlane(List<Vector3d> points)
    {
        Vector3d origin = Vector3d.Zero;
        foreach (var p in points)
        {
            origin += p;
        }
        origin /= points.Count;

        var fit = new OrthogonalPlaneFit3(points);
        Vector3d normal = fit.Normal;
        normal.Normalize();

        var frame = new Frame3f((Vector3f)origin, (Vector3f)normal);
        return (frame, normal);
    }

    /// <summary>
    /// Sums cross terms over each edge (Newell's method), giving a normal whose direction follows
    /// the loop's winding by the right-hand rule. For (0,0,0),(1,0,0),(1,1,0),(0,1,0), only the z
    /// sum is non-zero (2), giving (0,0,1); the reversed order gives (0,0,-1).
    /// </summary>
    public Vector3d ComputeNewellNormal(List<Vector3d> points)
    {
        Vector3d normal = Vector3d.Zero;
        int n = points.Count;
        for (int i = 0; i < n; i++)
        {
            Vector3d current = points[i];
            Vector3d next = points[(i + 1) % n];
            normal.x += (current.y - next.y) * (current.z + next.z);
            normal.y += (current.z - next.z) * (current.x + next.x);
            normal.z += (current.x - next.x) * (current.y + next.y);
        }
        return normal.Normalized;
    }
    /// <summary>
    /// The bridge pairs the two rims vertex by vertex, so the longest edges of the smaller rim
    /// are split until both rims have the same vertex count.
    /// </summary>
    private static MeshBoundaryLoops MatchLoopCounts(DMesh3 dmesh, MeshBoundaryLoops loops)
    {
        // Each pass splits the longest edge of the smaller loop at its midpoint, adding one
        // vertex. The loops are then recomputed, since the stored loops do not list the new
        // vertex. Loops of 30 and 32 vertices need two passes.
        while (loops.Loops[0].VertexCount != loops.Loops[1].VertexCount)
        {
            int[] small = loops.Loops[0].VertexCount < loops.Loops[1].VertexCount ? loops.Loops[0].Vertices : loops.Loops[1].Vertices;
            int n = small.Length;
            int i = Enumerable.Range(0, n).OrderByDescending(k => dmesh.GetVertex(small[k]).Distance(dmesh.GetVertex(small[(k + 1) % n]))).First();
            dmesh.SplitEdge(dmesh.FindEdge(small[i], small[(i + 1) % n]), out _, 0.5);
            loops = new MeshBoundaryLoops(dmesh, autoCompute: true);
        }
        return loops;
    }

    /// <summary>
    /// Performs the same bridge as BridgeMainMeshLoopsRobustly, with two differences: the remesh
    /// region holds only the new bridge triangles, and the target edge length is 0.4. As a result,
    /// triangles of the existing mesh are not part of the remeshed set.
    /// </summary>
    public bool BridgeMainMeshPart(DMesh3 dmesh)
    {
        var loops = new MeshBoundaryLoops(dmesh, autoCompute: true);
        if (loops.Loops.Count != 2)
        {
            return false;
        }
        loops = MatchLoopCounts(dmesh, loops);

        EdgeLoop loopA = loops.Loops[0];
        EdgeLoop loopB = loops.Loops[1];

        // Resample both loops to matching counts
        int count = Math.Max(loopA.VertexCount, loopB.VertexCount);
        List<Vector3d> resampledA = ResampleLoop(dmesh, loopA, count);
        List<Vector3d> resampledB = ResampleLoop(dmesh, loopB, count);

        // Align loopB to loopA in 3D
        List<Vector3d> alignedB = AlignLoop(resampledA, resampledB);

        // Track fixed boundary loops
        int[] loopAids = loopA.Vertices;
        int[] loopBids = ReorderLoopToMatchPoints(dmesh, loopB, alignedB);

        // Create bridging vertex bands
        int numBands = 4;
        List<int[]> vertexBands = new List<int[]>();
        vertexBands.Add(loopAids);

        for (int i = 1; i < numBands; i++)
        {
            double t = (double)i / numBands;
            List<Vector3d> points = new List<Vector3d>();
            for (int j = 0; j < count; j++)
            {
                Vector3d pA = dmesh.GetVertex(loopAids[j]);
                Vector3d pB = dmesh.GetVertex(loopBids[j]);
                points.Add((1 - t) * pA + t * pB);
            }

            int[] newIds = points.Select(p => dmesh.AppendVertex(p)).ToArray();
            vertexBands.Add(newIds);
        }

        vertexBands.Add(loopBids);

        // Stitch triangle rings
        List<int> newTris = new List<int>();
        for (int ring = 0; ring < vertexBands.Count - 1; ring++)
        {
            var ringA = vertexBands[ring];
            var ringB = vertexBands[ring + 1];

            for (int i = 0; i < count; i++)
            {
                int v0 = ringA[i % count];
                int v1 = ringA[(i + 1) % count];
                int v2 = ringB[i % count];
                int v3 = ringB[(i + 1) % count];

                newTris.Add(dmesh.AppendTriangle(v0, v2, v1));
                newTris.Add(dmesh.AppendTriangle(v1, v2, v3));
            }
        }

        MeshNormals.QuickCompute(dmesh);

        // === LOCALized Remesh ===

        // Compute region = new triangles
        HashSet<int> region = new HashSet<int>(newTris);

        // Use RegionRemesher instead of Remesher
        RegionRemesher remesher = new RegionRemesher(dmesh, region);
        // A smaller target than the 1.0 used in BridgeMainMeshLoopsRobustly gives denser triangles
        // across the bridge.
        remesher.SetTargetEdgeLength(0.4);
        remesher.EnableFlips = true;
        remesher.EnableSplits = true;
        remesher.EnableCollapses = true;
        remesher.EnableSmoothing = true;
        remesher.SmoothSpeedT = 0.6;
        remesher.PreventNormalFlips = true;

        // Optional: control how long to remesh
        for (int i = 0; i < 10; i++)
        {
            remesher.BasicRemeshPass();
        }

        remesher.BackPropropagate();
        MeshNormals.QuickCompute(dmesh);

        return true;
    }
}
