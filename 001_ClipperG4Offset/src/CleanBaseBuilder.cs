using System;
using System.Collections.Generic;
using System.Linq;

using Clipper2Lib;
using g4;
using gs;

public class CleanBaseBuilder
{
    /// <summary>
    /// Clipper works on integer coordinates, so UV values are multiplied by this before conversion
    /// and divided after, which keeps 5 decimal places. For example, 1.234567 becomes 123457 and
    /// reads back as 1.23457.
    /// </summary>
    private const double SCALE = 100000.0;

    /// <summary>
    /// Build clean base geometry and append it to the provided mesh.
    /// </summary>
    /// <param name="sourceMesh">The mesh to append the base geometry to (modified in place)</param>
    /// <param name="plane">Best-fit plane frame for the loop</param>
    /// <param name="normal">Normal direction of the plane</param>
    /// <param name="opt">Options controlling bevel, band counts, and offsets</param>
    /// <param name="bottomRing">Outputs the vertex IDs along the bottom cap (after append)</param>
    public static DMesh3 Build(DMesh3 sourceMesh, Frame3f plane, Vector3d normal, Options opt,
                               out int[] bottomRing)
    {
        // The base triangle set is discarded here, so callers that need it must use the overload
        // with the extra out parameter.
        return Build(sourceMesh, plane, normal, opt, out bottomRing, out _);
    }

    /// <summary>
    /// Vertex rings are appended bottom-up and stitched pairwise. This relies on every ring having
    /// exactly the same vertex count, so that index i lines up across rings.
    /// </summary>
    public static DMesh3 Build(DMesh3 sourceMesh, Frame3f plane, Vector3d normal, Options opt,
                               out int[] bottomRing, out HashSet<int> baseTriangles)
    {
        bottomRing = null;
        baseTriangles = new HashSet<int>();
        if (sourceMesh == null)
            return null;
        // Get the boundary loop (for initial projection)
        var boundaryLoop = GetMainBoundaryLoop(sourceMesh, out int nVerts);
        if (boundaryLoop == null || nVerts < 3)
            return null;

        // Project to UV for 2D processing
        List<Vector2d> loopUV = ProjectLoopToPlane(boundaryLoop, plane);

        // Resample
        int n = opt.ResampleCount > 0 ? Math.Max(3, opt.ResampleCount) : Math.Max(3, nVerts);
        // The loop is resampled to a fixed count here. Every later ring is built or resampled to
        // this count, because the bands pair vertex i with vertex i.
        List<Vector2d> resampled = ResampleLoopToCount(loopUV, n);

        // Compute target perimeter before fixIntersections / smoothing
        double targetPerimeter = ComputeLoopPerimeter(resampled);

        // Fix self-intersections on the loop (with perimeter scaling)
        List<Vector2d> fixedBoundary = FixIntersectionsPreserveSize(resampled, targetPerimeter);

        int segs = fixedBoundary.Count;

        // Outer loop with normal offset
        List<Vector3d> outerLoop = fixedBoundary.Select(uv =>
            (Vector3d)plane.FromPlaneUV((Vector2f)uv) - normal * opt.ProjectionDistance).ToList();

        // Inner loop
        List<Vector2d> innerUV;
        if (Math.Abs(opt.BaseOffset) > 1e-6)
        {
            innerUV = ClipperOffset2D(fixedBoundary, opt.BaseOffset, segs);
            innerUV = EnsureCCW2D(innerUV);
        }
        else
        {
            innerUV = new List<Vector2d>(fixedBoundary);
        }
        // Offsetting and fallbacks can return a different point count. Resampling restores segs so
        // the Lerp and band loops below can index every ring with the same i.
        if (innerUV.Count != segs)
            innerUV = ResampleLoopToCount(innerUV, segs);

        List<Vector3d> innerLoop = innerUV.Select(uv =>
            (Vector3d)plane.FromPlaneUV((Vector2f)uv) - normal * opt.ProjectionDistance).ToList();

        // Bottom loop
        double totalDepth = opt.ProjectionDistance + opt.BaseHeight;
        // The bottom ring reuses the inner UV outline, so the wall from bottom to inner runs
        // straight along the normal.
        List<Vector3d> bottomLoop = innerUV.Select(uv =>
            (Vector3d)plane.FromPlaneUV((Vector2f)uv) - normal * totalDepth).ToList();

        // Optional bevel loop
        List<Vector3d> bevelLoop = null;
        if (opt.UseBevel)
        {
            // The bevel is offset from the inner outline, not the rim, and then sits BevelHeight
            // below the bottom.
            var bevelUV = ClipperOffset2D(innerUV, opt.BevelOffset, segs);
            bevelUV = EnsureCCW2D(bevelUV);
            bevelLoop = bevelUV.Select(uv =>
                (Vector3d)plane.FromPlaneUV((Vector2f)uv) - normal * (totalDepth + opt.BevelHeight)).ToList();
        }

        // ------------ Build a temporary mesh for the base only ------------
        var baseMesh = new DMesh3(true,false,false,false);

        // Append vertex rings bottom-up, remembering IDs
        var loopIDs = new List<int[]>();
        int[] bevelLoopID = null;

        // When present, the bevel ring is appended first, so it becomes the lowest ring and is
        // stitched to the bottom ring by the first band.
        if (opt.UseBevel && bevelLoop != null)
        {
            bevelLoopID = AppendVertices(baseMesh, bevelLoop);
            loopIDs.Add(bevelLoopID);
        }
        int[] bottomLoopID = AppendVertices(baseMesh, bottomLoop);
        loopIDs.Add(bottomLoopID);

        // Interpolated wall rings from bottom loop to inner loop
        int wallBands = Math.Max(1, opt.WallBands);
        for (int t = 1; t < wallBands; t++)
        {
            // With WallBands = 8, frac takes the values 1/8 through 7/8. That adds 7 intermediate
            // rings between the bottom and inner rings, giving 8 wall bands.
            double frac = (double)t / wallBands;
            var ringAtFrac = new List<Vector3d>(segs);
            for (int i = 0; i < segs; i++)
            {
                ringAtFrac.Add(Vector3d.Lerp(bottomLoop[i], innerLoop[i], frac));
            }
            loopIDs.Add(AppendVertices(baseMesh, ringAtFrac));
        }

        int[] innerLoopID = AppendVertices(baseMesh, innerLoop);
        loopIDs.Add(innerLoopID);

        int capTopLoopID = -1;
        int capTopLoop2ID = -1;

        if (Math.Abs(opt.BaseOffset) > 1e-6)
        {
            // These are positions in loopIDs, not vertex IDs. Bands whose lower index falls in
            // [capTopLoopID, capTopLoop2ID) form the flat cap top between the inner and outer
            // rings.
            capTopLoopID = loopIDs.Count - 1; // inner ring

            // Add intermediate band segments on cap top, from inner loop to outer loop
            int capTopBands = 3;
            for (int t = 1; t < capTopBands; t++)
            {
                // With 3 bands, intermediate rings sit at 1/3 and 2/3 of the way from the inner
                // ring to the outer ring.
                double frac = (double)t / capTopBands;
                var ringAtFrac = new List<Vector3d>(segs);
                for (int i = 0; i < segs; i++)
                {
                    ringAtFrac.Add(Vector3d.Lerp(innerLoop[i], outerLoop[i], frac));
                }
                loopIDs.Add(AppendVertices(baseMesh, ringAtFrac));
            }

            capTopLoop2ID = loopIDs.Count;
            int[] outerLoopID = AppendVertices(baseMesh, outerLoop);
            loopIDs.Add(outerLoopID);
        }

        // Build bands
        for (int i = 0; i < loopIDs.Count - 1; i++)
        {
            // Cap-top bands lie roughly in the plane, so the outward-from-centroid test in
            // BuildBand cannot orient them. Their winding is instead chosen against the plane
            // normal.
            if (capTopLoopID >= 0 && i >= capTopLoopID && i < capTopLoop2ID)
            {
                BuildBandAlignToNormal(baseMesh, loopIDs[i], loopIDs[i + 1], normal);
            }
            else
            {
                BuildBand(baseMesh, loopIDs[i], loopIDs[i + 1]);
            }
        }

        // Decide which ring the cap should close; prefer the bevel loop if present
        int[] bottomCapRing = bevelLoopID ?? bottomLoopID;
        // Store cap plane for external use by clipping stage
        LastCapPlaneNormal = normal;
        // These are static and are overwritten by every call. They describe the most recent Build
        // only, and concurrent calls share them.
        LastCapPlaneOrigin = ComputeRingCentroid(baseMesh, bottomCapRing);

        // Record count before any extension or cap triangles are added.
        int outerWallTriEnd = baseMesh.TriangleCount;

        int[] capRingBeforeExtend = bottomCapRing;
        int[] capRing = capRingBeforeExtend;
        // Both flags must be set. With HollowThickness = 1.5, the ring is pushed 2.0 further along
        // the negative normal.
        if (opt.ExtrudeCapIfHollow && opt.ExtendBaseForHollow && opt.HollowThickness + 0.5 > 0)
        {
            double hollowExtension = opt.HollowThickness + 0.5;
            var extendedLoop = capRingBeforeExtend
                .Select(id => baseMesh.GetVertex(id))
                .Select(p => p - normal * hollowExtension)
                .ToList();
            int[] extLoopID = AppendVertices(baseMesh, extendedLoop);
            BuildBand(baseMesh, capRingBeforeExtend, extLoopID);
            capRing = extLoopID;
        }

        if (opt.CapBottom)
        {
            CapFlat(baseMesh, capRing);
        }

        // Only IDs that are still valid triangles are collected. This assumes the band triangles
        // occupy IDs 0 to outerWallTriEnd-1 in the fresh mesh.
        for (int tid = 0; tid < outerWallTriEnd; tid++)
            if (baseMesh.IsTriangle(tid))
                baseTriangles.Add(tid);

        // Compute normals for the base mesh
        MeshNormals.QuickCompute(baseMesh);

        // ------------ Append the base mesh into the source mesh ------------
        // Appended ids follow the highest id in use, past any gaps left by removals.
        int vertexIdOffset = sourceMesh.MaxVertexID;
        int triangleIdOffset = sourceMesh.MaxTriangleID;
        
        // Append the base mesh using MeshEditor
        MeshEditor editor = new MeshEditor(sourceMesh);
        editor.AppendMesh(baseMesh);

        // Remap baseTriangles indices: base mesh triangles now start at triangleIdOffset in sourceMesh
        var adjustedTris = new HashSet<int>();
        foreach (int tIdx in baseTriangles)
            adjustedTris.Add(tIdx + triangleIdOffset);
        baseTriangles = adjustedTris;


        // Remap cap ring indices to source mesh indices
        if (capRingBeforeExtend != null && capRingBeforeExtend.Length > 0)
        {
            // This reports the ring from before the hollow extension, so when an extension was
            // added, bottomRing is not the ring that was capped.
            bottomRing = new int[capRingBeforeExtend.Length];
            for (int i = 0; i < capRingBeforeExtend.Length; i++)
            {
                // The base mesh vertices start after original vertices
                bottomRing[i] = capRingBeforeExtend[i] + vertexIdOffset;
            }
        }

        return sourceMesh;
    }

    private static List<Vector2d> FixIntersectionsPreserveSize(List<Vector2d> loop, double targetPerimeter)
    {
        if (loop == null || loop.Count < 3) return loop;
        var path = new Path64(loop.Count);
        foreach (var p in loop) path.Add(new Point64((long)Math.Round(p.x * SCALE), (long)Math.Round(p.y * SCALE)));
        var subj = new Paths64 { path };
        // A NonZero union of the single path resolves self-crossings into separate non-overlapping
        // polygons.
        var fixedP = Clipper.Union(subj, FillRule.NonZero);
        // The tolerance of 1.0 is in scaled units, which is 0.00001 in UV units.
        var simp = Clipper.SimplifyPaths(fixedP, 1.0, true);
        if (simp.Count == 0) return loop;
        // The area is in scaled units squared, so a threshold of 1.0 equals 1e-10 square UV units.
        // Only the largest piece is kept, and smaller islands are dropped.
        var best = simp.Where(p => p.Count >= 3 && Math.Abs(Clipper.Area(p)) > 1.0).OrderByDescending(p => Math.Abs(Clipper.Area(p))).FirstOrDefault();
        if (best == null || best.Count < 3) return loop;
        // The result is resampled back to the input count, so the size of the cleaned loop stays
        // equal to segs.
        var resampled = ResampleLoopToCount(best.Select(p => new Vector2d(p.X / SCALE, p.Y / SCALE)).ToList(), loop.Count);
        var smoothed = LightSmooth(resampled, 2, 0.25);
        return ScaleLoopToMatchPerimeter(smoothed, targetPerimeter);
    }

    private static List<Vector2d> ClipperOffset2D(List<Vector2d> loop, double offset, int targetVertexCount)
    {
        if (loop == null || loop.Count < 3) return loop;
        var path = new Path64(loop.Count);
        foreach (var p in loop) path.Add(new Point64((long)Math.Round(p.x * SCALE), (long)Math.Round(p.y * SCALE)));
        // The miter limit is 2.0. Round joins are requested, so corners become arcs.
        var offsetter = new ClipperOffset(2.0, 0, false, false);
        offsetter.AddPath(path, JoinType.Round, EndType.Polygon);
        var outPaths = new Paths64();
        // In Clipper, a positive delta grows the polygon and a negative delta shrinks it. A shrink
        // past the polygon's size yields no paths, and the input loop is then returned unchanged.
        offsetter.Execute(offset * SCALE, outPaths);
        if (outPaths.Count == 0) return loop;
        // An offset can split one polygon into several. Only the one with the largest area
        // survives.
        var best = outPaths.Where(p => p.Count >= 3).OrderByDescending(p => Math.Abs(Clipper.Area(p))).FirstOrDefault();
        if (best == null || best.Count < 3) return loop;
        var raw = best.Select(p => new Vector2d(p.X / SCALE, p.Y / SCALE)).ToList();
        var ordered = EnsureCCW2D(raw);
        // Clipper picks its own start point, so the result is started at the point nearest
        // loop[0], which keeps index i of the offset ring beside index i of the input ring.
        int start = ordered.IndexOf(ordered.OrderBy(p => (p - loop[0]).Length).First());
        return ResampleLoopToCount(ordered.Skip(start).Concat(ordered.Take(start)).ToList(), targetVertexCount);
    }

    // Light Laplacian smoothing to keep corner points and avoid over-cleaning base
    private static List<Vector2d> LightSmooth(List<Vector2d> loop, int iterations, double alpha)
    {
        if (loop == null || loop.Count < 3 || iterations <= 0) return loop;
        int n = loop.Count;
        var pts = new List<Vector2d>(loop);
        for (int it = 0; it < iterations; it++)
        {
            var next = new List<Vector2d>(n);
            for (int i = 0; i < n; i++)
            {
                Vector2d prev = pts[(i - 1 + n) % n];
                Vector2d cur = pts[i];
                Vector2d after = pts[(i + 1) % n];
                Vector2d avg = (prev + after) * 0.5;
                // With alpha 0.25, each point moves a quarter of the way toward the midpoint of
                // its neighbours. A point at 0 between neighbours at 0 and 4 moves to 0.5.
                next.Add(cur + alpha * (avg - cur));
            }
            pts = next;
        }
        return pts;
    }

    private static List<Vector3d> GetMainBoundaryLoop(DMesh3 mesh, out int nVerts)
    {
        var loops = new MeshBoundaryLoops(mesh, true);
        if (loops.Loops.Count == 0) { nVerts = 0; return null; }
        // Only the longest boundary loop is used. Any other holes in the mesh are ignored.
        var loop = loops.Loops.OrderByDescending(l => l.Vertices.Select((v, i) =>
            mesh.GetVertex(v).Distance(mesh.GetVertex(l.Vertices[(i + 1) % l.Vertices.Length]))).Sum()).First();
        nVerts = loop.Vertices.Length;
        if (nVerts < 3) return null;
        return loop.Vertices.Select(vId => mesh.GetVertex(vId)).ToList();
    }

    private static List<Vector2d> ProjectLoopToPlane(List<Vector3d> loop3D, Frame3f plane)
    {
        return loop3D.Select(v => (Vector2d)plane.ToPlaneUV((Vector3f)v)).ToList();
    }

    private static List<Vector2d> ResampleLoopToCount(List<Vector2d> loop, int targetCount)
    {
        if (loop == null) return new List<Vector2d>();
        // Each early return gives a copy, so callers can reverse the result in place without
        // touching the input.
        if (targetCount <= 0 || loop.Count == targetCount) return new List<Vector2d>(loop);
        int n = loop.Count;
        double total = 0.0;
        var cum = new List<double>(n + 1) { 0.0 };
        for (int i = 0; i < n; i++)
        {
            double len = (loop[(i + 1) % n] - loop[i]).Length;
            total += len;
            cum.Add(total);
        }
        if (total < 1e-9) return new List<Vector2d>(loop);

        var outPts = new List<Vector2d>(targetCount);
        for (int i = 0; i < targetCount; i++)
        {
            // The output points are spaced evenly by arc length. With a total of 10 and 4 targets,
            // they fall at distances 0, 2.5, 5 and 7.5.
            double tDist = i / (double)targetCount * total;
            int idx = cum.FindLastIndex(d => d <= tDist);
            // The clamp keeps idx+1 inside cum, which has n+1 entries.
            idx = Math.Max(0, Math.Min(idx, n - 1));

            var A = loop[idx % n];
            var B = loop[(idx + 1) % n];
            double seg = cum[idx + 1] - cum[idx];
            // A zero-length segment would divide by zero, so its start point is used instead.
            double t = seg < 1e-12 ? 0.0 : (tDist - cum[idx]) / seg;
            outPts.Add(A + t * (B - A));
        }
        return outPts;
    }

    private static double ComputeLoopPerimeter(List<Vector2d> loop)
    {
        if (loop == null || loop.Count < 2) return 0.0;
        double perim = 0.0;
        int n = loop.Count;
        for (int i = 0; i < n; i++)
        {
            perim += (loop[(i + 1) % n] - loop[i]).Length;
        }
        return perim;
    }

    private static List<Vector2d> ScaleLoopToMatchPerimeter(List<Vector2d> loop, double targetPerimeter)
    {
        if (loop == null || loop.Count < 3) return loop;
        double cur = ComputeLoopPerimeter(loop);
        if (cur < 1e-9) return loop;
        // The loop is scaled about its vertex centroid. A perimeter of 90 with a target of 100
        // gives a factor of about 1.111.
        double scaleFactor = targetPerimeter / cur;
        var centroid = Centroid2D(loop);
        return loop.Select(p => centroid + (p - centroid) * scaleFactor).ToList();
    }

    private static Vector2d Centroid2D(List<Vector2d> loop)
    {
        Vector2d sum = Vector2d.Zero;
        foreach (var p in loop) sum += p;
        // Math.Max avoids division by zero on an empty list, which returns the zero vector.
        return sum / Math.Max(1, loop.Count);
    }

    private static bool IsCCW(List<Vector2d> pts)
    {
        double sum = 0;
        int n = pts.Count;
        for (int i = 0; i < n; i++)
        {
            var p0 = pts[i];
            var p1 = pts[(i + 1) % n];
            sum += p0.x * p1.y - p1.x * p0.y;
        }
        // This is the shoelace sum. A positive signed area means counter-clockwise in UV, and a
        // degenerate loop with zero area counts as not CCW.
        return sum > 0;
    }

    private static List<Vector2d> EnsureCCW2D(List<Vector2d> loop)
    {
        if (loop == null || loop.Count < 3) return loop;
        // This reverses the caller's list in place and returns the same instance.
        if (!IsCCW(loop)) loop.Reverse();
        return loop;
    }

    private static int[] AppendVertices(DMesh3 mesh, List<Vector3d> verts)
    {
        return verts.Select(v => mesh.AppendVertex(v)).ToArray();
    }


    private static void BuildBand(DMesh3 mesh, int[] loopA, int[] loopB)
    {
        int loopAVertCount = loopA.Length;
        int loopBVertCount = loopB.Length;
        int nVerts = Math.Min(loopAVertCount, loopBVertCount);

        if (nVerts < 3)
            return;

        // Compute centroid of loopA for consistent normal direction
        Vector3d centroid = Vector3d.Zero;
        for (int i = 0; i < nVerts; i++)
        {
            centroid += mesh.GetVertex(loopA[i]);
        }
        // The centroid uses only the first nVerts of loopA, matching the vertices that get
        // stitched.
        centroid /= nVerts;

        // Choose triangulation diagonal so faces consistently point AWAY from centroid (outward).
        // Compare summed cross-product normals for both diagonals; pick the one whose total
        // normal has the larger dot product with the outward direction.
        double scoreA = 0, scoreB = 0;
        for (int i = 0; i < nVerts; i++)
        {
            var pa = mesh.GetVertex(loopA[i]);
            var pa1 = mesh.GetVertex(loopA[(i + 1) % nVerts]);
            var pb = mesh.GetVertex(loopB[i]);
            var pb1 = mesh.GetVertex(loopB[(i + 1) % nVerts]);

            // The direction from the ring centroid to each vertex approximates an outward normal
            // for a wall around the ring.
            var outDir = (pa - centroid).Normalized;

            // Diagonal A: triangles (A[i], B[i], B[i+1]) and (A[i], B[i+1], A[i+1])
            var nc0 = (pb - pa).Cross(pb1 - pa);
            var nc1 = (pb1 - pa).Cross(pa1 - pa);
            scoreA += nc0.Dot(outDir) + nc1.Dot(outDir);

            // Diagonal B: triangles (A[i], B[i+1], B[i]) and (A[i], A[i+1], B[i+1])
            var nd0 = (pb1 - pa).Cross(pb - pa);
            var nd1 = (pa1 - pa).Cross(pb1 - pa);
            scoreB += nd0.Dot(outDir) + nd1.Dot(outDir);
        }

        // Pick the diagonal option with higher alignment score to outward direction
        bool useDiagB = scoreB > scoreA;

        for (int i = 0; i < nVerts; i++)
        {
            int a0 = loopA[i];
            int a1 = loopA[(i + 1) % nVerts];
            int b0 = loopB[i];
            int b1 = loopB[(i + 1) % nVerts];

            if (!useDiagB)
            {
                // Diagonal A triangles
                mesh.AppendTriangle(a0, b0, b1);
                mesh.AppendTriangle(a0, b1, a1);
            }
            else
            {
                // Diagonal B triangles
                mesh.AppendTriangle(a0, b1, b0);
                mesh.AppendTriangle(a0, a1, b1);
            }
        }
    }

    /// <summary>
    /// Band version which forces the triangle winding so cross-product normals align (mostly)
    /// with a supplied direction (e.g., the cap plane normal). For each quad (loopA[i], loopA[i+1], loopB[i+1], loopB[i]),
    /// we compute the summed cross products of the two candidate triangulations and pick the diagonal whose sum
    /// has the larger dot with <paramref name="alignNormal"/>. This ensures the B ring edge orientation becomes
    /// compatible for hole capping while preserving the visible band shape.
    /// </summary>
    private static void BuildBandAlignToNormal(DMesh3 mesh, int[] loopA, int[] loopB, Vector3d alignNormal)
    {
        int nVerts = Math.Min(loopA.Length, loopB.Length);
        if (nVerts < 3) return;

        // The threshold is the double machine epsilon, which guards against normalizing a
        // near-zero vector.
        alignNormal.Normalize(MathUtil.Epsilon);

        // Evaluate both triangulations against the desired normal direction
        double scoreDiagA = 0, scoreDiagB = 0;

        for (int i = 0; i < nVerts; i++)
        {
            var pa = mesh.GetVertex(loopA[i]);
            var pa1 = mesh.GetVertex(loopA[(i + 1) % nVerts]);
            var pb = mesh.GetVertex(loopB[i]);
            var pb1 = mesh.GetVertex(loopB[(i + 1) % nVerts]);

            // Diagonal A triangles
            var nA0 = (pb - pa).Cross(pb1 - pa);
            var nA1 = (pb1 - pa).Cross(pa1 - pa);
            scoreDiagA += nA0.Dot(alignNormal) + nA1.Dot(alignNormal);

            // Diagonal B triangles
            var nB0 = (pb1 - pa).Cross(pb - pa);   // tri (A[i], B[i+1], B[i])
            var nB1 = (pa1 - pa).Cross(pb1 - pa);  // tri (A[i], A[i+1], B[i+1])
            scoreDiagB += nB0.Dot(alignNormal) + nB1.Dot(alignNormal);
        }

        bool useDiagB = scoreDiagB > scoreDiagA;

        for (int i = 0; i < nVerts; i++)
        {
            int a0 = loopA[i];
            int a1 = loopA[(i + 1) % nVerts];
            int b0 = loopB[i];
            int b1 = loopB[(i + 1) % nVerts];

            if (!useDiagB)
            {
                // Diagonal A triangles
                mesh.AppendTriangle(a0, b0, b1);
                mesh.AppendTriangle(a0, b1, a1);
            }
            else
            {
                // Diagonal B triangles
                mesh.AppendTriangle(a0, b1, b0);
                mesh.AppendTriangle(a0, a1, b1);
            }
        }
    }

    private static void CapFlat(DMesh3 mesh, int[] ring)
    {
        if (ring == null || ring.Length < 3) return;

        EdgeLoop loop = MakeEdgeLoop(mesh, ring);
        MinimalHoleFill filler = new MinimalHoleFill(mesh, loop);
        filler.Apply();
    }

    private static EdgeLoop MakeEdgeLoop(DMesh3 mesh, int[] ring)
    {
        // Build the list of edge IDs for this ring loop
        List<int> edgeIDs = new List<int>();

        int L = ring.Length;
        for (int i = 0; i < L; i++)
        {
            int vA = ring[i];
            int vB = ring[(i + 1) % L];

            int eid = mesh.FindEdge(vA, vB);
            if (eid == DMesh3.InvalidID)
            {
                // A ring whose consecutive vertices are not joined by an edge cannot be capped, so
                // this throws rather than returning.
                throw new Exception($"Edge not found between {vA} and {vB}");
            }
            edgeIDs.Add(eid);
        }

        return new EdgeLoop(mesh, ring, edgeIDs.ToArray(), true);
    }

    /// <summary>
    /// Compute average 3D position of vertices in the provided ring.
    /// </summary>
    private static Vector3d ComputeRingCentroid(DMesh3 mesh, int[] ring)
    {
        Vector3d sum = Vector3d.Zero;
        int count = 0;
        foreach (int vid in ring)
        {
            // Vertex IDs that are no longer valid are skipped. If none are valid, the result is
            // the zero vector.
            if (!mesh.IsVertex(vid)) continue;
            sum += mesh.GetVertex(vid);
            count++;
        }
        return count > 0 ? sum / count : Vector3d.Zero;
    }

    // Record the cap plane so external clipping can reuse it without re-fitting
    public static Vector3d LastCapPlaneOrigin { get; private set; } = Vector3d.Zero;
    public static Vector3d LastCapPlaneNormal { get; private set; } = Vector3d.AxisZ;

    public class Options
    {
        public double BaseOffset = 0.0;
        public bool UseBevel = false;
        public bool ExtendBaseForHollow = false;
        public bool ExtrudeCapIfHollow = true;
        public double HollowThickness = 0.0;
        public double ProjectionDistance = 2;
        public double BaseHeight = 6;
        public int ResampleCount = 64;
        public int WallBands = 8;
        public bool CapBottom = true;
        public double BevelOffset = -1.0;
        public double BevelHeight = 2.0;
    }
}
