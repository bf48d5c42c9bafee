using System;
using System.Linq;
using System.Collections.Generic;
using g4;
using Clipper2Lib;
using gs;

/// <summary>
/// Builds the base of the support object:
/// 1) Finds the base boundary loop and projects it onto a plane (Frame3f)
/// 2) Resamples the plane UV loop to N points, Laplacian smoothing
/// 3) Vertex-locked miter offset, resolves self-intersections (Clipper2)
/// 4) Extrudes the loop along the plane normal: the bottom ring is the cut loop moved down by 'Height',
///    the top ring is the 2D-transformed loop moved by 'TopNormalShift', blended linearly in bands,
///    with an optional bevel ring, an optional deeper extension and a flat bottom cap.
/// 5) BuildToNewMesh builds the geometry in a separate new DMesh3 and appends it to the source mesh.
/// </summary>
public class SimpleBaseBuilderV2
{
    public class Options
    {
        // Offset
        public bool ApplyOffset = true;
        public double BaseWidth = 3.0;

        // Vertical extrusion
        public double Height = 6.0;
        public int ResampleCount = 124;      // N samples
        public int SmoothIterations = 12;
        public double SmoothAlpha = 0.5;

        public bool CapBottom = true;
        public int Bands = 32;               // vertical bands (increase for smaller per-band steps)

        // --- Extend base downward if mesh happens to be hollow after slicing ---
        public bool ExtrudeCapIfHollow = true;  // must be true for the hollow extension to apply
        public bool ExtendBaseForHollow = false; // if hollow, make base extend deeper
        public double HollowThickness = 0.0;     // mm deeper for base bottom when hollow

        // Bevel (extra ring below the bottom ring)
        public bool UseBevel = false;
        public double BevelOffset = -1.0;   // outward offset (use negative to push outward with our sign convention)
        public double BevelHeight = 2.0;    // how far below the bottom ring the bevel ring is capped

        // top-only 2D transform (applied to the top ring only)
        public double Top2DScale = 1.0;          // > 1.0 = larger top; < 1.0 = smaller top
        public Vector2d Top2DTranslate = Vector2d.Zero;// xy offset for the top (in plane UV units)

        public double TopNormalShift = 0;      // mm along +normal (negative = pull the top toward the base)
        public double MinBridgeAngleDeg = 0.0; // 0 = disabled; 35 = require ≥ ~35° between later layers
    }

    private const double PointScale = 100000.0;

    /// <summary>
    /// Builds the base directly into the given mesh, using its main boundary loop.
    /// </summary>
    /// <param name="mesh">The mesh whose boundary loop is used; the new geometry is appended to it.</param>
    /// <param name="plane">The plane transform (origin + normal) for projecting the base loop to 2D and back.</param>
    /// <param name="normal">The 3D plane normal used to compute extrude direction and cap position.</param>
    /// <param name="opt">Options controlling offset, height, smoothing and cap/hollow behavior.</param>
    /// <param name="bottomRing">Output: indices of the ring that should be considered the "bottom boundary" for downstream hole-filling.</param>
    /// <returns>The mesh instance (same as <paramref name="mesh"/>), or null on failure.</returns>
    public static DMesh3 Build(DMesh3 mesh, Frame3f plane, Vector3d normal, Options opt, out int[] bottomRing)
    {
        bottomRing = null;

        if (mesh == null) return null;

        // 1) Boundary loop → 3D vertices
        var loop3D = GetMainBoundaryLoop(mesh, out int nVerts);
        if (loop3D == null || nVerts < 3) return null;

        // 2) Project to plane UV
        var loop2D = ProjectLoopToPlane(loop3D, plane);

        // 3) Resample to N points
        int N = (opt.ResampleCount > 0) ? Math.Max(3, opt.ResampleCount) : Math.Max(3, nVerts);
        // Resampling happens before smoothing so the smoothing works on evenly spaced points and
        // each iteration reaches a similar distance everywhere.
        loop2D = ResampleLoopToCount(loop2D, N);

        // 4) Laplacian smoothing
        loop2D = LaplacianSmoothLoop(loop2D, opt.SmoothIterations, opt.SmoothAlpha);

        // CCW orientation for convenience
        loop2D = EnsureCCW2D(loop2D);

        // 5) Vertex-locked offset + Clipper2 self-intersection resolution
        List<Vector2d> poly2D = loop2D;
        // The offset is skipped when the width is almost zero, so the resolve and resample step
        // that would change the point count is skipped too.
        if (opt.ApplyOffset && Math.Abs(opt.BaseWidth) > 1e-6)
        {
            var off2D = VertexLockedOffset2D(loop2D, opt.BaseWidth);
            // Per-vertex miter moves can make the loop cross itself. Union keeps the filled
            // region, and resampling restores N points so all rings stay index-aligned.
            poly2D = ResolveSelfIntersections(off2D, N);
            poly2D = EnsureCCW2D(poly2D);
        }

        // The offset path can fail, so poly2D may be too short to build bands from.
        if (poly2D == null || poly2D.Count < 3) return null;

        int M = poly2D.Count; // resolved count

        // Convert resolved loop back to 3D on the plane (CUT loop)
        var cut3D = poly2D.Select(uv => (Vector3d)plane.FromPlaneUV((Vector2f)uv)).ToList();

        // ---- Unified profile definition (supports uniform OR truncated-cone, and bevel mix) ----
        var top2D = ApplyTop2DTransform(poly2D, opt.Top2DScale, opt.Top2DTranslate);

        // height shift
        double topShift = opt.TopNormalShift;
        // The top may move at most 90% of Height toward the base, so the top ring stays above the
        // bottom ring. For example, with Height 6, the shift is clamped at -5.4.
        double minShift = -0.9 * opt.Height;
        if (topShift < minShift) topShift = minShift;

        // --- enforce minimum bridge angle by limiting the lateral shrink ---
        if (opt.MinBridgeAngleDeg > 0.0)
        {
            // The angle is capped at 89° because tan grows without limit toward 90°.
            double thetaDeg = Math.Max(0.0, Math.Min(89.0, opt.MinBridgeAngleDeg));
            // This is the lateral run needed over the wall's vertical span. For example, Height 6,
            // shift 0 and 35° give 6·tan35° ≈ 4.2.
            double reqLateral = Math.Max(1e-6, (opt.Height + topShift)) * Math.Tan(thetaDeg * Math.PI / 180.0);
            // Enlarge the *given* top2D (already T2D+translate) if its radial footprint
            // is smaller than what the requested bridge angle demands.
            EnsureMinLateralGap(ref top2D, poly2D, reqLateral);
        }

        // Top ring:    shrink 2D *first* (T2D + translate), then lift to the plane + shift
        var topDesired = top2D
            .Select(uv => (Vector3d)plane.FromPlaneUV((Vector2f)uv) + normal * topShift)
            .ToList();

        // Bottom ring: no shrink — purely a translated copy of the CUT loop
        var bottomStart = cut3D
            .Select(p => p - normal * opt.Height)
            .ToList();

        // Optional bevel ring: keep your existing offset2d behavior
        List<Vector3d> bevel3D = null;
        if (opt.UseBevel)
        {
            // Both offset and bevel assume a CCW input; poly2D is CCW at this point, so a negative
            // BevelOffset pushes the ring outward.
            var off2d = EnsureCCW2D(VertexLockedOffset2D(poly2D, opt.BevelOffset));
            bevel3D = off2d
                .Select(uv => (Vector3d)plane.FromPlaneUV((Vector2f)uv) - normal * (opt.Height + opt.BevelHeight))
                .ToList();
        }

        // ---- Build rings where band #1 is the change band ----
        var ringsV = new List<int[]>();

        // Optional inset ring step (unchanged)
        int[] bevelRing = null;
        // The bevel ring comes first in ringsV, so the first band bridges bevel to bottom, and the
        // bevel then becomes the boundary that gets capped.
        if (opt.UseBevel && bevel3D != null)
            bevelRing = AppendVertices(mesh, bevel3D);
        if (bevelRing != null) ringsV.Add(bevelRing);

        // Bottom ring = translated CUT loop (band #1 will shrink this into top2D)
        int[] bottomRingStart = AppendVertices(mesh, bottomStart);
        ringsV.Add(bottomRingStart);

        // Interior bands blending bottom → top linearly in the final plane
        int bands = Math.Max(1, opt.Bands);
        if (bands > 1)
        {
            for (int b = 1; b < bands; b++)
            {
                // t stays strictly between 0 and 1; the end rings are appended separately. For
                // example, with 32 bands, ring b sits b/32 of the way from bottom to top.
                double t = (double)b / bands; // 0..1
                var lerp = new List<Vector3d>(M);
                // Indexing bottomStart and topDesired by k requires both to have M points. Both
                // are built from poly2D, so they match.
                for (int k = 0; k < M; k++)
                    lerp.Add((1.0 - t) * bottomStart[k] + t * topDesired[k]);
                ringsV.Add(AppendVertices(mesh, lerp));
            }
        }

        // Final top ring (exact desired top2D geometry)
        int[] topRing = AppendVertices(mesh, topDesired);
        ringsV.Add(topRing);

        // Remember the cap plane (normal + centroid of the lowest ring)
        int[] capRing = (bevelRing != null && bevelRing.Length >= 3) ? bevelRing : bottomRingStart;
        LastCapPlaneNormal = normal;
        LastCapPlaneOrigin = ComputeRingCentroid(mesh, capRing);

        // Bridge the rings
        for (int i = 0; i < ringsV.Count - 1; i++)
            BuildBand(mesh, ringsV[i], ringsV[i + 1]);

        // ===== CAP THE BOTTOM (optionally extend base deeper when hollow) =====
        int[] finalBottomRing = bevelRing ?? bottomRingStart;
        // The returned bottom ring is the bevel or bottom ring even when a deeper ring is added
        // and capped below.
        int[] finalCapRing = finalBottomRing;
        bottomRing = finalBottomRing;

        // The 0.5 is always added to HollowThickness, so with a thickness of 0 the base still
        // drops 0.5 deeper. A thickness at or below -0.5 skips the extension.
        if (opt.ExtrudeCapIfHollow && opt.ExtendBaseForHollow && (opt.HollowThickness + 0.5) > 0.0)
        {
            // Build new deeper bottom ring from the current bottom ring positions
            double extra = opt.HollowThickness + 0.5;
            var bottomRingPts = finalBottomRing.Select(id => mesh.GetVertex(id)).ToList();
            var deepPts = bottomRingPts.Select(p => p - normal * extra).ToList();
            var deepRing = AppendVertices(mesh, deepPts);

            // Bridge current bottom → new deeper bottom so the cap is lower
            BuildBand(mesh, finalBottomRing, deepRing);
            finalCapRing = deepRing;
        }

        if (opt.CapBottom)
        {
            // Now cap the (possibly deeper) bottom
            CapFlat(mesh, finalCapRing);
        }

        MeshNormals.QuickCompute(mesh);
        return mesh;
    }

    /// <summary>
    /// Builds the base on a separate new child mesh
    /// and APPENDS it into sourceMesh so the result is 
    /// a single mesh. It works by making a new empty mesh, building the base in it, then appending it to the original.
    /// This helps guarantee the new mesh is all clean geometry
    /// </summary>
    /// <param name="sourceMesh">The mesh whose boundary loop is used; the new geometry is appended to it.</param>
    /// <param name="plane">The plane transform (origin + normal) for projecting the base loop to 2D and back.</param>
    /// <param name="normal">The 3D plane normal used to compute extrude direction and cap position.</param>
    /// <param name="opt">Options controlling offset, height, smoothing and cap/hollow behavior.</param>
    /// <param name="bottomRing">Output: indices of the ring that should be considered the "bottom boundary" for downstream hole-filling.</param>
    /// <returns>The merged mesh (same instance as <paramref name="sourceMesh"/>), or null on failure.</returns>
    public static DMesh3 BuildToNewMesh(DMesh3 sourceMesh, Frame3f plane, Vector3d normal, Options opt, out int[] bottomRing)
    {
        bottomRing = null;

        if (sourceMesh == null) return null;
        // The separate mesh is created without normals, colours or UVs; QuickCompute adds normals
        // before the merge.
        var newMesh = new DMesh3(true, false, false, false);

        // 1) Boundary loop → 3D vertices
        var loop3D = GetMainBoundaryLoop(sourceMesh, out int nVerts);
        if (loop3D == null || nVerts < 3) return null;

        // 2) Project to plane UV
        var loop2D = ProjectLoopToPlane(loop3D, plane);

        // 3) Resample to N points
        int N = (opt.ResampleCount > 0) ? Math.Max(3, opt.ResampleCount) : Math.Max(3, nVerts);
        loop2D = ResampleLoopToCount(loop2D, N);

        // 4) Laplacian smoothing
        loop2D = LaplacianSmoothLoop(loop2D, opt.SmoothIterations, opt.SmoothAlpha);

        // CCW orientation for convenience
        loop2D = EnsureCCW2D(loop2D);

        // 5) Vertex-locked offset + Clipper2 self-intersection resolution
        List<Vector2d> poly2D = loop2D;
        if (opt.ApplyOffset && Math.Abs(opt.BaseWidth) > 1e-6)
        {
            var off2D = VertexLockedOffset2D(loop2D, opt.BaseWidth);
            poly2D = ResolveSelfIntersections(off2D, N);
            poly2D = EnsureCCW2D(poly2D);
        }

        if (poly2D == null || poly2D.Count < 3) return null;

        int M = poly2D.Count; // resolved count

        // Convert resolved loop back to 3D on the plane (CUT loop)
        var cut3D = poly2D.Select(uv => (Vector3d)plane.FromPlaneUV((Vector2f)uv)).ToList();

        // ---- Unified profile definition (supports uniform OR truncated-cone, and bevel mix) ----
        var top2D = ApplyTop2DTransform(poly2D, opt.Top2DScale, opt.Top2DTranslate);

        // height shift
        double topShift = opt.TopNormalShift;
        double minShift = -0.9 * opt.Height;
        if (topShift < minShift) topShift = minShift;

        // --- enforce minimum bridge angle by limiting the lateral shrink ---
        if (opt.MinBridgeAngleDeg > 0.0)
        {
            double thetaDeg = Math.Max(0.0, Math.Min(89.0, opt.MinBridgeAngleDeg));
            double reqLateral = Math.Max(1e-6, (opt.Height + topShift)) * Math.Tan(thetaDeg * Math.PI / 180.0);
            // Enlarge the *given* top2D (already T2D+translate) if its radial footprint
            // is smaller than what the requested bridge angle demands.
            EnsureMinLateralGap(ref top2D, poly2D, reqLateral);
        }

        // Top ring:    shrink 2D *first* (T2D + translate), then lift to the plane + shift
        var topDesired = top2D
            .Select(uv => (Vector3d)plane.FromPlaneUV((Vector2f)uv) + normal * topShift)
            .ToList();

        // Bottom ring: no shrink — purely a translated copy of the CUT loop
        var bottomStart = cut3D
            .Select(p => p - normal * opt.Height)
            .ToList();

        // Optional bevel ring: keep your existing offset2d behavior
        List<Vector3d> bevel3D = null;
        if (opt.UseBevel)
        {
            var off2d = EnsureCCW2D(VertexLockedOffset2D(poly2D, opt.BevelOffset));
            bevel3D = off2d
                .Select(uv => (Vector3d)plane.FromPlaneUV((Vector2f)uv) - normal * (opt.Height + opt.BevelHeight))
                .ToList();
        }

        // ---- Build rings where band #1 is the change band ----
        var ringsV = new List<int[]>();

        // Optional inset ring step (unchanged)
        int[] bevelRing = null;
        if (opt.UseBevel && bevel3D != null)
            bevelRing = AppendVertices(newMesh, bevel3D);
        if (bevelRing != null) ringsV.Add(bevelRing);

        // Bottom ring = translated CUT loop (band #1 will shrink this into top2D)
        int[] bottomRingStart = AppendVertices(newMesh, bottomStart);
        ringsV.Add(bottomRingStart);

        // Interior bands blending bottom → top linearly in the final plane
        int bands = Math.Max(1, opt.Bands);
        if (bands > 1)
        {
            for (int b = 1; b < bands; b++)
            {
                double t = (double)b / bands; // 0..1
                var lerp = new List<Vector3d>(M);
                for (int k = 0; k < M; k++)
                    lerp.Add((1.0 - t) * bottomStart[k] + t * topDesired[k]);
                ringsV.Add(AppendVertices(newMesh, lerp));
            }
        }

        // Final top ring (exact desired top2D geometry)
        int[] topRing = AppendVertices(newMesh, topDesired);
        ringsV.Add(topRing);

        // Remember the cap plane (normal + centroid of the lowest ring)
        int[] capRing = (bevelRing != null && bevelRing.Length >= 3) ? bevelRing : bottomRingStart;
        LastCapPlaneNormal = normal;
        LastCapPlaneOrigin = ComputeRingCentroid(newMesh, capRing);

        // Bridge the rings
        for (int i = 0; i < ringsV.Count - 1; i++)
            BuildBand(newMesh, ringsV[i], ringsV[i + 1]);

        // ===== CAP THE BOTTOM (optionally extend base deeper when hollow) =====
        int[] finalBottomRing = bevelRing ?? bottomRingStart;
        int[] finalCapRing = finalBottomRing;

        if (opt.ExtrudeCapIfHollow && opt.ExtendBaseForHollow && (opt.HollowThickness + 0.5) > 0.0)
        {
            // Build new deeper bottom ring from the current bottom ring positions
            double extra = opt.HollowThickness + 0.5;
            var bottomRingPts = finalBottomRing.Select(id => newMesh.GetVertex(id)).ToList();
            var deepPts = bottomRingPts.Select(p => p - normal * extra).ToList();
            var deepRing = AppendVertices(newMesh, deepPts);

            // Bridge current bottom → new deeper bottom so the cap is lower
            BuildBand(newMesh, finalBottomRing, deepRing);
            finalCapRing = deepRing;
        }

        if (opt.CapBottom)
        {
            // Now cap the (possibly deeper) bottom
            CapFlat(newMesh, finalCapRing);
        }

        MeshNormals.QuickCompute(newMesh);

        // 8) Append the new geometry to the original mesh

        // We can get the next vertex id before appending (past any gaps left by removals):
        int ringOffset = sourceMesh.MaxVertexID;

        // Triangles from newMesh are appended in the order they were built, so the winding chosen
        // per band survives the merge.
        new MeshEditor(sourceMesh).AppendMesh(newMesh, -1);

        // bottomRing holds the ring before any hollow extension; the deeper ring, if any, is
        // capped and not returned.
        if (finalBottomRing != null && finalBottomRing.Length > 0)
        {
            bottomRing = new int[finalBottomRing.Length];
            for (int i = 0; i < finalBottomRing.Length; i++)
            {
                // AppendMesh adds the new vertices after the existing ones, so each ring index is
                // shifted by the source mesh's next vertex id.
                bottomRing[i] = finalBottomRing[i] + ringOffset;
            }
        }

        return sourceMesh;
    }

    // top-only 2D transform helpers

    static List<Vector2d> ApplyTop2DTransform(List<Vector2d> loop, double scale, Vector2d translate)
    {
        if (loop == null || loop.Count == 0) return loop;

        Vector2d c = Centroid2D(loop);
        var outUv = new List<Vector2d>(loop.Count);
        for (int i = 0; i < loop.Count; ++i)
        {
            Vector2d p = loop[i];
            // The scale is taken about the vertex centroid and the translate is added afterwards,
            // so a scale of 1 gives a pure shift.
            Vector2d q = c + scale * (p - c) + translate;
            outUv.Add(q);
        }
        return outUv;
    }


    static Vector2d Centroid2D(List<Vector2d> loop)
    {
        Vector2d c = Vector2d.Zero;
        for (int i = 0; i < loop.Count; ++i) c += loop[i];
        // Max(1, …) avoids dividing by zero on an empty loop. This is a vertex average, not an
        // area centroid.
        return c / Math.Max(1, loop.Count);
    }

    // Ensures the top ring keeps an approximate lateral gap from the (offset) base ring.
    // top2D and base2D must correspond to the same loop size; if counts differ, we compare up to min(n).
    static void EnsureMinLateralGap(ref List<Vector2d> top2D, List<Vector2d> base2D, double reqLateral)
    {
        if (top2D == null || base2D == null) return;
        int n = Math.Min(top2D.Count, base2D.Count);
        if (n < 3) return;

        // Estimate current lateral (radial) gap by averaging |top - base|
        double current = 0.0;
        for (int i = 0; i < n; i++) current += (top2D[i] - base2D[i]).Length;
        current /= n;

        // The gap is a mean over points, so individual points may still fall short of reqLateral.
        if (current >= (reqLateral - 1e-6)) return; // already fine

        double deficit = (reqLateral - current);

        // Move top ring radially outward by 'deficit' (mm) from its centroid
        Vector2d c = Centroid2D(top2D);
        for (int i = 0; i < n; i++)
        {
            Vector2d d = top2D[i] - c;
            double L = d.Length;
            // A point sitting on the centroid has no radial direction, so an arbitrary +x
            // direction is used.
            if (L < 1e-12) { d = new Vector2d(1, 0); }
            else { d /= L; }
            top2D[i] = top2D[i] + deficit * d;
        }
    }

    /// <summary>
    /// Finds and returns the main (longest) boundary loop in the input mesh
    /// as a 3D point list. Returns null if none found.
    /// </summary>
    private static List<Vector3d> GetMainBoundaryLoop(DMesh3 mesh, out int nVerts)
    {
        var loops = new MeshBoundaryLoops(mesh, true);
        if (loops.Loops.Count == 0)
        {
            nVerts = 0;
            return null;
        }

        // Only the longest loop is used; any other loops, such as inner holes, are ignored.
        EdgeLoop mainLoop = loops.Loops.OrderByDescending(l => l.Vertices.Select((v, i) =>
            mesh.GetVertex(v).Distance(mesh.GetVertex(l.Vertices[(i + 1) % l.Vertices.Length]))).Sum()).First();
        nVerts = mainLoop.Vertices.Length;
        if (nVerts < 3) return null;

        var loop3D = mainLoop.Vertices.Select(vId => mesh.GetVertex(vId)).ToList();
        return loop3D;
    }

    /// <summary>
    /// Projects a loop of 3D vertices onto a given plane (Frame3f), returning 2D plane coordinates.
    /// </summary>
    private static List<Vector2d> ProjectLoopToPlane(List<Vector3d> loop3D, Frame3f plane)
    {
        return loop3D.Select(v => (Vector2d)plane.ToPlaneUV((Vector3f)v)).ToList();
    }

    /// <summary>
    /// Determines if a polygon (2D) is in CCW (counter clockwise) order. Outputs are easier to handle in this order.
    /// </summary>
    private static bool IsCCW(List<Vector2d> pts)
    {
        double sum = 0.0;
        int n = pts.Count;
        for (int i = 0; i < n; i++)
        {
            var p = pts[i];
            var q = pts[(i + 1) % n];
            sum += (p.x * q.y - q.x * p.y);
        }
        // This is twice the signed area (shoelace formula); it is positive for counter-clockwise
        // order.
        return sum > 0.0;
    }

    /// <summary>
    /// Ensures the given 2D polygon is in CCW order. If it's CW, we reverse it.
    ///     This is especially important if your code relies on consistent orientation.
    /// </summary>
    private static List<Vector2d> EnsureCCW2D(List<Vector2d> loop)
    {
        if (loop == null || loop.Count < 3) return loop;
        // Reversing changes the list in place as well as returning it.
        if (!IsCCW(loop)) loop.Reverse();
        return loop;
    }

    /// <summary>
    /// Vertex-locked miter offset of a polygon in 2D:
    ///   1) For each vertex, compute a miter direction using adjacent edges in a way that
    ///      yields a consistent outward (or inward) direction when the polygon is CCW.
    ///   2) Move that vertex by 'offset' along its miter direction.
    /// Because we reposition the SAME vertex, there's no insertion of new vertices.
    /// </summary>
    private static List<Vector2d> VertexLockedOffset2D(List<Vector2d> loop, double offset)
    {
        int n = loop.Count;
        var result = new List<Vector2d>(n);

        // For a CCW polygon, the 'left' normal points inward, so
        // offset>0 moves vertices inward and offset<0 moves them outward.
        //
        // miter:  sum of the left normals of the incoming/outgoing edges, then normalized.
        for (int i = 0; i < n; i++)
        {
            Vector2d prev = loop[(i - 1 + n) % n];
            Vector2d curr = loop[i];
            Vector2d next = loop[(i + 1) % n];

            Vector2d e0 = (curr - prev).Normalized; // incoming
            Vector2d e1 = (next - curr).Normalized; // outgoing

            // Left normals: rotate each edge direction by +90 deg
            Vector2d n0 = new Vector2d(-e0.y, e0.x);
            Vector2d n1 = new Vector2d(-e1.y, e1.x);

            // On straight runs the two normals match; at a 180° turn they cancel and Normalized
            // gets a zero vector. The move is not scaled by the miter length, so sharp corners
            // shift by less than the offset.
            Vector2d miter = (n0 + n1).Normalized;

            Vector2d newV = curr + offset * miter;
            result.Add(newV);
        }

        return result;
    }

    /// <summary>
    /// Uses Clipper2 to resolve any self-intersections or unify the loop.
    ///     1) Convert loop to Path64 (with integer scaling)
    ///     2) Union and Simplify
    ///     3) Convert largest resulting path back to doubles
    /// </summary>
    private static List<Vector2d> ResolveSelfIntersections(List<Vector2d> loop, int targetCount)
    {
        // Convert to Path64 with a scale factor
        var path = new Path64(loop.Count);
        foreach (var pt in loop)
        {
            // Scaling by 1e5 keeps about 0.00001 of a UV unit of precision in integer coordinates.
            path.Add(new Point64(
                (long)Math.Round(pt.x * PointScale),
                (long)Math.Round(pt.y * PointScale)));
        }

        // Union the single path (NonZero => unify overlapping)
        var subj = new Paths64 { path };
        var solution = Clipper2Lib.Clipper.Union(subj, FillRule.NonZero);

        // Simplify the union slightly
        solution = Clipper2Lib.Clipper.SimplifyPaths(solution, 1.0, true);

        // An empty union returns the unresampled offset loop, and its count still equals N.
        if (solution.Count == 0) return loop;

        // Pick largest area path
        var largest = solution.Where(p => p.Count >= 3 && Math.Abs(Clipper2Lib.Clipper.Area(p)) > 1.0)
                              .OrderByDescending(p => Math.Abs(Clipper2Lib.Clipper.Area(p)))
                              .FirstOrDefault();
        if (largest == null || largest.Count < 3) return loop;

        var resolved = largest.Select(p => new Vector2d(p.X / PointScale, p.Y / PointScale)).ToList();

        // Resample to targetCount to keep consistent
        return ResampleLoopToCount(resolved, Math.Max(3, targetCount));
    }

    /// <summary>
    /// Laplacian smoothing for a closed loop in 2D. This helps remove spikes/jitters.
    /// </summary>
    private static List<Vector2d> LaplacianSmoothLoop(List<Vector2d> loop, int iterations, double alpha)
    {
        if (loop == null || loop.Count < 3 || iterations <= 0)
            return loop;

        int n = loop.Count;
        var current = new List<Vector2d>(loop);

        for (int i = 0; i < iterations; i++)
        {
            // Every point in one pass reads the previous pass's positions, so the result does not
            // depend on loop order.
            var newPos = new List<Vector2d>(current);
            for (int k = 0; k < n; k++)
            {
                var p = current[k];
                var left = current[(k - 1 + n) % n];
                var right = current[(k + 1) % n];
                // alpha 0 leaves points in place, and alpha 1 replaces each point with the
                // midpoint of its neighbours. Each pass also shrinks the loop slightly.
                newPos[k] = (1 - alpha) * p + (alpha / 2) * (left + right);
            }
            current = newPos;
        }
        return current;
    }

    /// <summary>
    /// Resamples the closed loop so that it has exactly 'targetCount' points,
    /// using linear interpolation in polygon space.
    /// </summary>
    private static List<Vector2d> ResampleLoopToCount(List<Vector2d> loop, int targetCount)
    {
        if (loop == null) return new List<Vector2d>();
        // Matching counts return a copy, so callers may reverse or edit the result without
        // touching the input list.
        if (targetCount <= 0 || loop.Count == targetCount) return new List<Vector2d>(loop);

        int n = loop.Count;

        // Accumulate total loop length
        double totalLength = 0.0;
        var cumulativeLengths = new List<double>(n + 1) { 0.0 };
        for (int i = 0; i < n; i++)
        {
            double segLen = (loop[(i + 1) % n] - loop[i]).Length;
            totalLength += segLen;
            cumulativeLengths.Add(totalLength);
        }

        // A loop of coincident points has no length to walk; it is returned unchanged and can keep
        // fewer points than targetCount.
        if (totalLength < 1e-9) return new List<Vector2d>(loop);

        var result = new List<Vector2d>(targetCount);

        for (int i = 0; i < targetCount; i++)
        {
            double tDist = (double)i / targetCount * totalLength;

            // Find the segment that tDist falls into
            int segIdx = cumulativeLengths.FindLastIndex(d => d <= tDist);
            if (segIdx < 0) segIdx = 0;
            if (segIdx >= n) segIdx = n - 1;

            var A = loop[segIdx % n];
            var B = loop[(segIdx + 1) % n];

            // Segment segIdx spans cumulativeLengths[segIdx] to [segIdx+1].
            double segEnd = cumulativeLengths[segIdx + 1];
            double segLen = segEnd - cumulativeLengths[segIdx];

            double ratio = (segLen < 1e-12) ? 0.0 : (tDist - cumulativeLengths[segIdx]) / segLen;

            // Linear interpolation
            var newPt = A + ratio * (B - A);
            result.Add(newPt);
        }

        return result;
    }

    /// <summary>
    /// Exports the given mesh to an STL file (trivial STL format).
    /// </summary>
    public static void SaveMeshAsSTL(DMesh3 mesh, string filePath, bool binary = true)
    {
        if (mesh == null)
            throw new ArgumentNullException(nameof(mesh));

        MeshNormals.QuickCompute(mesh);

        var opts = WriteOptions.Defaults;
        opts.bWriteBinary = binary;

        StandardMeshWriter.WriteFile(filePath, new List<WriteMesh> { new WriteMesh(mesh, "") }, opts);
    }

    private static int[] AppendVertices(DMesh3 mesh, List<Vector3d> verts)
    {
        return verts.Select(v => mesh.AppendVertex(v)).ToArray();
    }

    /// <summary>
    /// Builds triangles bridging two loops of identical length (or min length).
    /// Ensures winding alignment by comparing cross products with the ring centroid.
    /// </summary>
    private static void BuildBand(DMesh3 mesh, int[] loopA, int[] loopB)
    {
        // With unequal lengths only the first n points are bridged, and wrapping at n closes a
        // shorter loop.
        int n = Math.Min(loopA.Length, loopB.Length);
        if (n < 3) return;

        // Gather positions to compute ring centroid
        Vector3d centroid = Vector3d.Zero;
        for (int i = 0; i < n; i++)
        {
            centroid += mesh.GetVertex(loopA[i]);
        }
        centroid /= n;

        // Sum, over all quads, how well each winding's cross products
        // align with the outward direction from the centroid.
        double sumOuter = 0.0;
        double sumInner = 0.0;

        for (int i = 0; i < n; i++)
        {
            int A_i = loopA[i];
            int A_ip1 = loopA[(i + 1) % n];
            int B_i = loopB[i];
            int B_ip1 = loopB[(i + 1) % n];

            Vector3d pA = mesh.GetVertex(A_i);
            Vector3d pA1 = mesh.GetVertex(A_ip1);
            Vector3d pB = mesh.GetVertex(B_i);
            Vector3d pB1 = mesh.GetVertex(B_ip1);

            // The outward reference is radial from the ring centroid, which assumes the centroid
            // is inside the ring.
            Vector3d refVec = (pA - centroid).Normalized;

            // Outer orientation (triA => (pA, pB, pB1) ; triB => (pA, pB1, pA1))
            Vector3d crossOuterA = (pB - pA).Cross(pB1 - pA);
            Vector3d crossOuterB = (pB1 - pA).Cross(pA1 - pA);
            sumOuter += crossOuterA.Dot(refVec) + crossOuterB.Dot(refVec);

            // Inner orientation (triA => (pA, pB1, pB) ; triB => (pA, pA1, pB1))
            Vector3d crossInnerA = (pB1 - pA).Cross(pB - pA);
            Vector3d crossInnerB = (pA1 - pA).Cross(pB1 - pA);
            sumInner += crossInnerA.Dot(refVec) + crossInnerB.Dot(refVec);
        }

        // The result that is "more" aligned with the reference is chosen
        bool useInner = (sumInner > sumOuter);

        for (int i = 0; i < n; i++)
        {
            int A_i = loopA[i];
            int A_ip1 = loopA[(i + 1) % n];
            int B_i = loopB[i];
            int B_ip1 = loopB[(i + 1) % n];

            if (!useInner)
            {
                // Outer orientation
                mesh.AppendTriangle(A_i, B_i, B_ip1);
                mesh.AppendTriangle(A_i, B_ip1, A_ip1);
            }
            else
            {
                // Inner orientation
                mesh.AppendTriangle(A_i, B_ip1, B_i);
                mesh.AppendTriangle(A_i, A_ip1, B_ip1);
            }
        }
    }

    /// <summary>
    /// Close a ring of vertex IDs by forming a MinimalHoleFill from the boundary edges.
    /// The ring is assumed to coincide with a mesh boundary loop.
    /// </summary>
    /// <param name="mesh">Target mesh</param>
    /// <param name="ring">Closed ring of boundary vertex ids, in loop order</param>
    private static void CapFlat(DMesh3 mesh, int[] ring)
    {
        if (ring == null || ring.Length < 3) return;
        var edgeLoop = MakeEdgeLoop(mesh, ring);
        // The ring must be an open boundary: its edges come only from BuildBand, and the cap goes
        // on their free side.
        new MinimalHoleFill(mesh, edgeLoop).Apply();
    }

    /// <summary>
    /// Given a closed ring of vertex indices, collect their connecting
    /// boundary edge IDs to form an EdgeLoop (required by MinimalHoleFill).
    /// </summary>
    /// <param name="mesh">Mesh owning the vertices</param>
    /// <param name="ring">Closed loop of vertex ids in order</param>
    /// <returns>EdgeLoop over the same boundary</returns>
    private static EdgeLoop MakeEdgeLoop(DMesh3 mesh, int[] ring)
    {
        var edgeIds = new List<int>();
        int count = ring.Length;
        for (int i = 0; i < count; ++i)
        {
            int v0 = ring[i];
            int v1 = ring[(i + 1) % count];
            int eId = mesh.FindEdge(v0, v1);
            // A ring that is not joined by existing edges cannot be capped, so this throws instead
            // of capping.
            if (eId == DMesh3.InvalidID)
                throw new Exception($"Edge not found between {v0} and {v1}");
            edgeIds.Add(eId);
        }
        return new EdgeLoop(mesh, ring, edgeIds.ToArray(), true);
    }

    /// <summary>
    /// Compute centroid of a vertex ring (used as a stable plane origin for our cap plane).
    /// </summary>
    private static Vector3d ComputeRingCentroid(DMesh3 m, int[] ring)
    {
        Vector3d sum = Vector3d.Zero;
        int count = 0;
        foreach (var vid in ring)
        {
            // Ids that are not live vertices are skipped; if none are live, the origin falls back
            // to zero.
            if (!m.IsVertex(vid)) continue;
            sum += m.GetVertex(vid);
            ++count;
        }
        if (count <= 0) return Vector3d.Zero;
        return sum / count;
    }

    /// <summary>
    /// These statics are overwritten by every Build call and shared across threads.
    /// </summary>
    public static Vector3d LastCapPlaneOrigin { get; private set; } = Vector3d.Zero;
    public static Vector3d LastCapPlaneNormal { get; private set; } = Vector3d.AxisZ;
}
