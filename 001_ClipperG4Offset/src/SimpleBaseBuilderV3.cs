using System;
using System.Collections.Generic;
using System.Linq;
using g4;
using gs;

using Clipper2Lib;

/// <summary>
/// Builds a base (skirt) directly into an existing mesh from its main boundary loop:
/// resamples, smoothens and optionally offsets the outline, then appends rings shifted
/// along the plane normal and bands them together.
///
/// Geometry layout (cross-section):
///
///   top ring  (offset outline, 2D-transformed, shifted by `TopNormalShift` along normal)
///       |
///   base ring (offset outline, lowered by `Height` along normal)
///
/// Quads are built between the rings.
/// </summary>
public class SimpleBaseBuilderV3
{
    /* ------------------------------------------------------------------
       Public coordination fields
       ------------------------------------------------------------------ */
    /// <summary>Origin of the last generated cap plane (3D).</summary>
    public static Vector3d LastCapPlaneOrigin { get; private set; } = Vector3d.Zero;
    /// <summary>Normal of the last generated cap plane (3D), typically +/- plane normal.</summary>
    public static Vector3d LastCapPlaneNormal { get; private set; } = Vector3d.AxisZ;

    /* ------------------------------------------------------------------
       Public API
       ------------------------------------------------------------------ */
    public class Options
    {
        public bool ExtendBaseForHollow;
        public double HollowThickness;
        public bool ApplyOffset = true;
        public double BaseWidth = 3.0;
        public double Height = 6.0;
        public int ResampleCount = 124;
        public int SmoothIterations = 12;
        public double SmoothAlpha = 0.5;
        public bool CapBottom = true;
        public int Bands = 32;
        public bool ExtrudeCapIfHollow = true;

        /* Bevel controls */
        public bool UseBevel;                 // false = no bevel
        public double BevelOffset = -1.0;     // 2D offset distance; sign relative to prior offset
        public double BevelHeight = 2;       // Height in Height to place bevel   
        
        // Separate 2D transform for the TOP ring
        public double Top2DScale = 1.0;              // Uniform 2D scale about base centroid
        public Vector2d Top2DTranslate = Vector2d.Zero; // 2D translate after scaling
        
        /// <summary>
        /// Vertical shift applied to the TOP ring along the plane normal.
        /// Positive pushes the top outward (away from the mesh), negative inward.
        /// Units are same as the mesh.
        /// </summary>
        public double TopNormalShift;
        
        /// <summary>
        /// Minimum allowed angle (degrees) between the outer boundary (top ring after offset by TopNormalShift)
        /// and the base ring. Clamped to 0–89°. Set to 0 to disable.
        /// </summary>
        public double MinBridgeAngleDeg;
    }

    /// <summary>
    /// Vertices and triangles are appended to sourceMesh itself, and that same instance is
    /// returned. It returns null when there is no boundary loop of at least three vertices.
    /// </summary>
    public static DMesh3 BuildToNewMesh(DMesh3 sourceMesh, Frame3f plane, Vector3d normal, Options opt, out int[] bottomRing)
    {
        bottomRing = null;
        if (sourceMesh == null) return null;

        // 1) Fetch hole boundary (main loop only)
        var loop3D = GetMainBoundaryLoop(sourceMesh, out int nVerts);
        if (loop3D == null || nVerts < 3) return null;

        // 2) Project to plane UV
        var base2D = ProjectLoopToPlane(loop3D, plane);

        // 3) Resample to target count
        int targetCount = opt.ResampleCount > 0 ? Math.Max(3, opt.ResampleCount) : Math.Max(3, nVerts);
        // After this step every ring built below has targetCount points, which keeps indices
        // aligned across the bands.
        base2D = ResampleLoopToCount(base2D, targetCount);

        // 4) Smooth
        base2D = LaplacianSmoothLoop(base2D, opt.SmoothIterations, opt.SmoothAlpha);

        // Ensure CCW for consistency
        base2D = EnsureCCW2D(base2D);

        // 5) Optional 2D offset (store as `offsetted`), else keep as-is
        var offsetted = base2D;
        // Offsets of 1e-6 or less are skipped. A failed offset falls back to the un-offset loop so
        // the build can continue.
        if (opt.ApplyOffset && Math.Abs(opt.BaseWidth) > 1e-6)
        {
            offsetted = ApplyPolygonOffset(base2D, opt.BaseWidth, targetCount);
            if (offsetted == null || offsetted.Count < 3)
                offsetted = base2D; // fallback
        }

        int n = offsetted.Count;

        // 2D versions
        var bottom2D = offsetted;
        var top2D = ApplyTop2DTransform(offsetted, opt.Top2DScale, opt.Top2DTranslate);
        
        // Compute requested lateral thickness (top moved straight out along the plane normal)
        // Positive when shifting outward (away from the mesh), negative when shifting inward.
        double topShift = opt.TopNormalShift;
        
        // Safety clamp so the cap lateral thickness never collapses to ~0
        double minShiftAllowed = -0.9 * opt.Height;
        if (topShift < minShiftAllowed)
            topShift = minShiftAllowed;
       
        // 6) Generate rings (world space)
        if (opt.MinBridgeAngleDeg > 0.0)
        {
            // Keep the angle in a usable range
            double angleDeg = Math.Max(0.0, Math.Min(89.0, opt.MinBridgeAngleDeg));
            // Compute an estimate of vertical distance between top and bottom planes
            double dh = Math.Max(1e-6, opt.Height + topShift); // meters if opt.Height is meters
            // Required lateral gap to satisfy angle
            double reqLateral = dh * Math.Tan(angleDeg * Math.PI / 180.0);

            // Expand top2D radially if needed (uniformly)
            EnsureMinLateralGap(ref top2D, bottom2D, reqLateral);
        }
        
        // After EnsureMinLateralGap(ref top2D, bottom2D, reqLateral);
        var topRing = top2D.Select(uv => (Vector3d)plane.FromPlaneUV((Vector2f)uv, 2) + (normal * topShift))
            .ToList();

        var outline3D = bottom2D.Select(uv => (Vector3d)plane.FromPlaneUV((Vector2f)uv, 2)).ToList();
 
        // New bottom (the tunnel/base floor)
        var bottom = outline3D.Select(p => p - (normal * opt.Height)).ToList();
        
        List<Vector3d> bevelPts = null;
        if (opt.UseBevel)
        {
            // The bevel loop is resampled to n points so it lines up index-for-index with the
            // floor ring in BuildBand. A failed or degenerate offset leaves bevelPts null, and no
            // bevel ring is added.
            var bevel2D = ApplyPolygonOffset(bottom2D, opt.BevelOffset, n);
            if (bevel2D != null && bevel2D.Count >= 3)
            {
                // The bevel ring sits BevelHeight below the floor. It goes before the floor in the
                // ring list, so the first band runs from the bevel up to the floor.
                bevelPts = bevel2D
                    .Select(uv => (Vector3d)plane.FromPlaneUV((Vector2f)uv, 2) -
                                  (normal * (opt.Height + opt.BevelHeight)))
                    .ToList();
            }
        }

        // Ring list we will build bands between
        // [ bevel (if any) ] -> bottom -> [ extra bands in the middle ] -> top
        var rings = new List<int[]>();

        int[] ringBevel = null;
        if (opt.UseBevel && bevelPts != null)
        {
            ringBevel = AppendVertices(sourceMesh, bevelPts);
            rings.Add(ringBevel);
        }

        var ringBottom = AppendVertices(sourceMesh, bottom);
        rings.Add(ringBottom);
        
        // Insert extra bands between bottom and top
        int bands = Math.Max(1, opt.Bands);
     
        if (bands > 1)
        {
            // Each middle ring blends the floor ring and the top ring at the same index. With
            // Bands 4 the fractions are 0.25, 0.5 and 0.75, which adds three rings. Bands 1 or
            // less adds none.
            for (int k = 1; k < bands; k++)
            {
                var s = (double)k / bands;

                var mids = new List<Vector3d>(n);
                for (int i = 0; i < n; i++)
                {
                    // bottom -> top
                    var mp = (1 - s) * bottom[i] + s * topRing[i];
                    mids.Add(mp);
                }

                rings.Add(AppendVertices(sourceMesh, mids));
            }
        }

        var ringTop = AppendVertices(sourceMesh, topRing);          // top ring
        rings.Add(ringTop);

        // Reference normal/origin for hole fill (apply to the first vertical segment)
        var ringForCap = (ringBevel != null && ringBevel.Length >= 3) ? ringBevel : ringBottom;
        // These static fields are overwritten on every call, so they only describe the most recent
        // build.
        LastCapPlaneNormal = normal;
        LastCapPlaneOrigin = ComputeRingCentroid(sourceMesh, ringForCap);

        
        // Band the rings in order
        for (int i = 0; i < rings.Count - 1; i++)
            BuildBand(sourceMesh, rings[i], rings[i + 1]);

        // Lowest ring of the skirt
        var ringBevelToBottom = ringBevel ?? ringBottom;

        
        // Track which ring should be used for the bottom cap after optional hollow handling
        int[] ringForCapDownstream = ringBevelToBottom;
        
        // The extra skirt copies the current lowest ring and lowers it by HollowThickness + 0.5.
        // For example, a thickness of 2 drops it another 2.5. The cap then goes on this deeper
        // ring instead.
        if (opt.ExtrudeCapIfHollow && opt.ExtendBaseForHollow && opt.HollowThickness + 0.5 > 0.0)
        {
            // Clone the current base ring as the TOP of the new skirt
            var curBottomPts = ringBevelToBottom.Select(id => sourceMesh.GetVertex(id)).ToList();
            
            double baseExtra = opt.HollowThickness + 0.5;
            
            var extendedPts = curBottomPts
                .Select(p => p - normal * baseExtra) // push bottom of skirt extra down
                .ToList();

            // Create the second skirt band
            var extendedRing = extendedPts
                .Select(p => sourceMesh.AppendVertex(p))
                .ToArray();
            
            // Build the side band between them
            BuildBand(sourceMesh, ringBevelToBottom, extendedRing);

            ringForCapDownstream = extendedRing;
        }

        if (opt.CapBottom)
        {
            CapFlat(sourceMesh, ringForCapDownstream);
        }
        
        // The reported bottom ring is always the bevel or floor ring, even when a hollow extension
        // was added below it.
        bottomRing = ringBevel ?? ringBottom;


        MeshNormals.QuickCompute(sourceMesh);
        return sourceMesh;
    }

    private static List<Vector2d> ApplyPolygonOffset(List<Vector2d> loop, double offset, int targetCount)
    {
        if (loop == null || loop.Count < 3) return loop;

        try
        {
            // Any exception during offsetting returns the input loop, so callers always get a list
            // back.
            var offset2D = VertexLockedOffset2D(loop, offset);
            return ResampleLoopToCount(EnsureCCW2D(offset2D), targetCount);
        }
        catch (Exception)
        {
            return loop;
        }
    }

    // Per-vertex offset along the averaged edge normals
    private static List<Vector2d> VertexLockedOffset2D(List<Vector2d> loop, double offset)
    {
        int n = loop.Count;
        var result = new List<Vector2d>(n);

        for (int i = 0; i < n; i++)
        {
            var p_prev = loop[(i - 1 + n) % n];
            var p_curr = loop[i];
            var p_next = loop[(i + 1) % n];

            // A zero-length edge from duplicate consecutive points has no usable direction, so
            // resampling first helps keep neighbours distinct.
            var edge_prev = (p_curr - p_prev).Normalized;
            var edge_next = (p_next - p_curr).Normalized;

            var normal_prev = new Vector2d(-edge_prev.y, edge_prev.x);
            var normal_next = new Vector2d(-edge_next.y, edge_next.x);

            // Each vertex moves the full offset along the bisector of its two edge normals. The
            // adjoining edges therefore shift by offset times the cosine of half the turn angle,
            // which is less than the offset at sharp corners. Opposite normals at a 180° spike
            // cancel, and the direction becomes undefined.
            var offsetDir = (normal_prev + normal_next).Normalized;
            result.Add(p_curr + offset * offsetDir);
        }

        return result;
    }

    /* ------------------------------------------------------------------
       Step 1: Extract main boundary loop from a mesh
       ------------------------------------------------------------------ */
    private static List<Vector3d> GetMainBoundaryLoop(DMesh3 mesh, out int nVerts)
    {
        var boundary = new MeshBoundaryLoops(mesh, true);
        if (boundary.Loops.Count == 0) // no boundary found
        {
            nVerts = 0;
            return null;
        }

        // Only the longest loop reported by MeshBoundaryLoops is used. Any other holes stay open.
        var mainLoop = boundary.Loops.OrderByDescending(l => l.Vertices.Select((v, i) =>
            mesh.GetVertex(v).Distance(mesh.GetVertex(l.Vertices[(i + 1) % l.Vertices.Length]))).Sum()).First();
        
        nVerts = mainLoop.Vertices.Length;
        if (nVerts < 3) return null;

        return mainLoop.Vertices.Select(vId => mesh.GetVertex(vId)).ToList();
    }

    /* ------------------------------------------------------------------
       Step 2: Project 3D points into plane local UV
       ------------------------------------------------------------------ */
    private static List<Vector2d> ProjectLoopToPlane(List<Vector3d> loop3D, Frame3f plane)
    {
        return loop3D.Select(v => (Vector2d)plane.ToPlaneUV((Vector3f)v, 2)).ToList();
    }

    /* ------------------------------------------------------------------
       Step 3: Resample polyline to targetCount by arc length
       ------------------------------------------------------------------ */
    private static List<Vector2d> ResampleLoopToCount(List<Vector2d> loop, int targetCount)
    {
        if (loop == null) return new List<Vector2d>();
        if (targetCount <= 0 || loop.Count == targetCount)
            return new List<Vector2d>(loop);

        int count = loop.Count;
        double totalLen = 0.0;
        var cumDist = new List<double>(count + 1) { 0.0 };
        for (int i = 0; i < count; i++)
        {
            double segLen = (loop[(i + 1) % count] - loop[i]).Length;
            totalLen += segLen;
            cumDist.Add(totalLen);
        }
        // A loop whose points all coincide has no length to sample along, so it is returned
        // unchanged.
        if (totalLen < 1e-9) return new List<Vector2d>(loop);

        var sampled = new List<Vector2d>(targetCount);
        for (int n = 0; n < targetCount; n++)
        {
            // Samples are spaced evenly by arc length, starting at loop[0]. For example, a unit
            // square with perimeter 4 resampled to 8 places a point every 0.5 units, at corners
            // and midpoints.
            double tDist = (double)n / targetCount * totalLen;
            // The last cumulative distance not beyond tDist identifies the segment. The clamp
            // keeps segIdx + 1 within cumDist.
            int segIdx = cumDist.FindLastIndex(d => d <= tDist);
            segIdx = Math.Max(0, Math.Min(segIdx, count - 1));
            var p0 = loop[segIdx % count];
            var p1 = loop[(segIdx + 1) % count];
            double segLen = cumDist[segIdx + 1] - cumDist[segIdx];
            double a = (segLen < 1e-12) ? 0.0 : (tDist - cumDist[segIdx]) / segLen;
            sampled.Add(p0 + a * (p1 - p0));
        }
        return sampled;
    }

    /* ------------------------------------------------------------------
       Step 4: Laplacian smoothing on closed loop (uniform weights)
       ------------------------------------------------------------------ */
    private static List<Vector2d> LaplacianSmoothLoop(List<Vector2d> loop, int iterations, double alpha)
    {
        if (loop == null || loop.Count < 3 || iterations <= 0) return loop;
        int n = loop.Count;

        var working = new List<Vector2d>(loop);
        for (int iter = 0; iter < iterations; iter++)
        {
            var updated = new List<Vector2d>(working);
            for (int i = 0; i < n; i++)
            {
                var prev = working[(i - 1 + n) % n];
                var next = working[(i + 1) % n];
                // Each pass moves a point toward its neighbours' midpoint by alpha. Alpha 0.5
                // gives 0.5*p + 0.25*(prev + next). Repeated passes shrink the loop toward its
                // centroid.
                updated[i] = (1 - alpha) * working[i] + (alpha / 2.0) * (prev + next);
            }
            working = updated;
        }
        return working;
    }

    /* ------------------------------------------------------------------
       2D winding helper (CCW positive)
       ------------------------------------------------------------------ */
    private static bool IsCCW(List<Vector2d> pts)
    {
        double area = 0.0;
        int n = pts.Count;
        for (int i = 0; i < n; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % n];
            // The shoelace sum is twice the signed area. A zero-area loop counts as not CCW and
            // gets reversed.
            area += (a.x * b.y - b.x * a.y);
        }
        return area > 0; // positive => CCW
    }

    



    private static List<Vector2d> EnsureCCW2D(List<Vector2d> loop)
    {
        if (loop == null || loop.Count < 3) return loop;
        if (!IsCCW(loop))
        {
            // The list is reversed in place, so the caller's list changes as well.
            loop.Reverse();
        }
        return loop;
    }
    

    private static List<Vector2d> ApplyTop2DTransform(List<Vector2d> loop, double scale, Vector2d translate)
    {
        if (loop == null || loop.Count == 0) return loop;
        var c = Centroid2D(loop);
        var scaled = new List<Vector2d>(loop.Count);
        for (int i = 0; i < loop.Count; i++)
        {
            var p = loop[i];
            // The scale is about the vertex average, not the area centroid, so unevenly spaced
            // points pull the centre toward denser sections.
            var q = c + scale * (p - c) + translate;  // uniform 2D scale about centroid + translate
            scaled.Add(q);
        }
        return scaled; // keep original winding
    }

    private static Vector2d Centroid2D(List<Vector2d> loop)
    {
        var c = Vector2d.Zero;
        for (int i = 0; i < loop.Count; i++) c += loop[i];
        return c / Math.Max(1, loop.Count);
    }
    
    /// <summary>
    /// The gap is the average distance between points with the same index, so both loops must share
    /// index order and start point. Both come from the same offset loop in the caller. Points past
    /// the shorter count are never moved. The list is changed in place.
    /// </summary>
    private static void EnsureMinLateralGap(ref List<Vector2d> top2D, List<Vector2d> base2D, double reqLateral)
    {
        if (top2D == null || base2D == null) return;
        int n = Math.Min(top2D.Count, base2D.Count);
        if (n < 3) return;

        // measure average planar gap
        double gapAvg = 0.0;
        for (int i = 0; i < n; i++)
            gapAvg += (top2D[i] - base2D[i]).Length;
        gapAvg /= n;

        if (gapAvg >= reqLateral - 1e-6) return;

        // uniform radial expand about top centroid
        double push = (reqLateral - gapAvg);
        var c = Centroid2D(top2D);
        for (int i = 0; i < n; i++)
        {
            var dir = top2D[i] - c;
            double L = dir.Length;
            // A point that sits on the centroid has no radial direction, so +X is used to avoid
            // dividing by zero.
            dir = (L < 1e-12) ? new Vector2d(1, 0) : (dir / L);
            top2D[i] = top2D[i] + push * dir;
        }
    }
    // Helper: append verts and return their mesh vertex ids
    private static int[] AppendVertices(DMesh3 mesh, List<Vector3d> verts)
    {
        return verts.Select(v => mesh.AppendVertex(v)).ToArray();
    }
    
    // Orientation-preserving band builder
    private static void BuildBand(DMesh3 mesh, int[] loopA, int[] loopB)
    {
        // The band only covers the first min(A, B) indices. Equal-length rings, as every caller
        // here passes, close the loop fully.
        int n = Math.Min(loopA.Length, loopB.Length);
        if (n < 3) return;

        // Compute ring A centroid for consistent outward reference (used to pick alternate diagonal)
        var centroidA = Vector3d.Zero;
        for (int i = 0; i < n; i++) centroidA += mesh.GetVertex(loopA[i]);
        centroidA /= n;

        // Choose between two winding patterns by comparing quad normal alignment with outward direction
        // Pattern A: (a_i, b_i, b_{i+1}) and (a_i, b_{i+1}, a_{i+1})
        // Pattern B: (a_i, b_{i+1}, b_i) and (a_i, a_{i+1}, b_{i+1})
        double scoreA = 0.0, scoreB = 0.0;
        // Each pattern is scored by how well its triangle normals align with the outward direction
        // from ring A's centroid. The unnormalised cross products weight large quads more. One
        // pattern is then used for the whole band so the winding stays consistent.
        for (int i = 0; i < n; i++)
        {
            int ia = loopA[i];
            int ia1 = loopA[(i + 1) % n];
            int ib = loopB[i];
            int ib1 = loopB[(i + 1) % n];

            var A = mesh.GetVertex(ia);
            var A1 = mesh.GetVertex(ia1);
            var B = mesh.GetVertex(ib);
            var B1 = mesh.GetVertex(ib1);

            var outward = (A - centroidA).Normalized;   // approximate outward for loopA

            // Pattern A triangles
            var nA1 = (B - A).Cross(B1 - A);            // T1: a_i, b_i, b_{i+1}
            var nA2 = (B1 - A).Cross(A1 - A);           // T2: a_i, b_{i+1}, a_{i+1}
            scoreA += nA1.Dot(outward) + nA2.Dot(outward);

            // Pattern B triangles
            var nB1 = (B1 - A).Cross(B - A);            // T1: a_i, b_{i+1}, b_i
            var nB2 = (A1 - A).Cross(B1 - A);           // T2: a_i, a_{i+1}, b_{i+1}
            scoreB += nB1.Dot(outward) + nB2.Dot(outward);
        }

        // On a tie, Pattern A is used.
        bool usePatternB = scoreB > scoreA; // pick pattern with better alignment

        for (int i = 0; i < n; i++)
        {
            int ia = loopA[i];
            int ia1 = loopA[(i + 1) % n];
            int ib = loopB[i];
            int ib1 = loopB[(i + 1) % n];

            if (!usePatternB)
            {
                // Pattern A
                mesh.AppendTriangle(ia, ib, ib1, -1);
                mesh.AppendTriangle(ia, ib1, ia1, -1);
            }
            else
            {
                // Pattern B
                mesh.AppendTriangle(ia, ib1, ib, -1);
                mesh.AppendTriangle(ia, ia1, ib1, -1);
            }
        }
    }
    

    /* ------------------------------------------------------------------
       Cap a vertex ring with MinimalHoleFill
       ------------------------------------------------------------------ */
    private static void CapFlat(DMesh3 mesh, int[] ring)
    {
        if (ring == null || ring.Length < 3)
            return;

        var capLoop = MakeEdgeLoop(mesh, ring);
        var filler = new MinimalHoleFill(mesh, capLoop);

        // MinimalHoleFill fills the loop as an open boundary, so the ring must still be a boundary
        // with triangles on one side only.
        filler.Apply(); // uses mesh's boundary topology
    }

    // Build an EdgeLoop from a vertex ring in mesh
    private static EdgeLoop MakeEdgeLoop(DMesh3 mesh, int[] ring)
    {
        var edges = new List<int>();
        int n = ring.Length;
        for (int i = 0; i < n; i++)
        {
            int v0 = ring[i];
            int v1 = ring[(i + 1) % n];

            int eId = mesh.FindEdge(v0, v1);
            if (eId == DMesh3.InvalidID)
                throw new Exception(string.Format("Edge not found between {0} and {1}", v0, v1));

            edges.Add(eId);
        }
        return new EdgeLoop(mesh, ring, edges.ToArray(), true);
    }

    // Utility: ring average position
    private static Vector3d ComputeRingCentroid(DMesh3 m, int[] ring)
    {
        Vector3d sum = Vector3d.Zero; int cnt = 0;
        foreach (var vid in ring)
        {
            if (!m.IsVertex(vid)) continue;
            sum += m.GetVertex(vid);
            cnt++;
        }
        return (cnt > 0) ? sum / cnt : Vector3d.Zero;
    }

    /* ------------------------------------------------------------------
       Helper: Save mesh to file
       ------------------------------------------------------------------ */
    public static void SaveMeshAsSTL(DMesh3 mesh, string filePath, bool binary = true)
    {
        if (mesh == null)
            throw new ArgumentNullException(nameof(mesh));

        // Make sure normals are up to date (cheap)
        g4.MeshNormals.QuickCompute(mesh);

        // WriteOptions is a struct, so setting bWriteBinary only changes this local copy.
        WriteOptions opts = WriteOptions.Defaults;
        opts.bWriteBinary = binary;

        StandardMeshWriter.WriteFile(
            filePath,
            new List<WriteMesh>() { new WriteMesh(mesh, "") },
            opts);
    }
}
