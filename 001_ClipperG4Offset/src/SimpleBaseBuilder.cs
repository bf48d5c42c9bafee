/*
 * Builds a ring-shaped base under a mesh's open rim. The longest boundary loop is projected into a
 * plane, resampled to a fixed count, smoothed, made counter-clockwise and offset into a 2D
 * footprint, and every later ring is derived from that footprint so that index i means the same
 * place on each ring. Rings are stacked from an optional bevel, through the bottom footprint sunk
 * by Height, interpolated mid rings and the top ring, to an optional restore ring and a copy
 * lifted above it. Consecutive rings are joined by quad strips, and the lowest ring is optionally
 * extended and hole-filled. Build appends all of this straight into the given mesh, while
 * BuildToNewMesh builds into a fresh mesh, tags triangles near the top for later remeshing,
 * appends that mesh to the source and shifts the returned bottom ring ids to match; both write the
 * static cap plane origin and normal.
 */
using g4;
using gs;
using System;
using System.Collections.Generic;
using System.Linq;

public class SimpleBaseBuilder
{
    /// <summary>
    /// Tuning values read by both Build and BuildToNewMesh; lengths share the units of the mesh and
    /// plane.
    /// </summary>
    public class Options
    {
        /// <summary>
        /// Gates both the footprint offset and the opposite offset of the restore ring; either is
        /// also skipped when BaseWidth's magnitude is at most 1e-6.
        /// </summary>
        public bool ApplyOffset = true;
        /// <summary>
        /// Offset distance of the footprint from the smoothed rim: positive moves outward from the
        /// counter-clockwise loop, negative inward; the restore ring uses its negation.
        /// </summary>
        public double BaseWidth = 3.0;
        /// <summary>
        /// Depth of the bottom ring below the plane along -normal; it also sets the lower clamp of
        /// TopNormalShift (-0.9 × Height) and the wall height used for MinBridgeAngleDeg.
        /// </summary>
        public double Height = 6.0;
        /// <summary>
        /// Point count of every ring; a value of zero or less keeps the rim's own vertex count, and
        /// any count is raised to at least 3.
        /// </summary>
        public int ResampleCount = 124;
        /// <summary>
        /// Passes of Laplacian smoothing; zero or less leaves the loop as resampled.
        /// </summary>
        public int SmoothIterations = 12;
        /// <summary>
        /// Blend weight toward the neighbour midpoint per pass; 0.5 moves a point halfway there.
        /// </summary>
        public double SmoothAlpha = 0.5;
        /// <summary>
        /// When false the lowest ring stays open with no fill, and in Build the bottomRing out
        /// parameter also stays null.
        /// </summary>
        public bool CapBottom = true;
        /// <summary>
        /// Number of wall bands from bottom ring to top ring; Bands - 1 interpolated rings are
        /// inserted, and values below 1 act as 1.
        /// </summary>
        public int Bands = 32;

        /// <summary>
        /// Cap extension needs this, ExtendBaseForHollow and HollowThickness + 0.5 &gt; 0 all at
        /// once.
        /// </summary>
        public bool ExtrudeCapIfHollow = true;

        public bool ExtendBaseForHollow = false;
        /// <summary>
        /// The extension depth is HollowThickness + 0.5 along -normal, so the default of 0 gives
        /// 0.5.
        /// </summary>
        public double HollowThickness = 0.0;

        /// <summary>
        /// Adds a ring below the bottom ring, placed Height + BevelHeight below the plane; it then
        /// becomes the lowest ring, the cap ring and, with at least 3 vertices, the source of the
        /// cap plane origin.
        /// </summary>
        public bool UseBevel = false;
        /// <summary>
        /// This is a vertex-locked offset of the footprint. The bevel ring then sits Height +
        /// BevelHeight below the plane.
        /// </summary>
        public double BevelOffset = -1.0;
        /// <summary>
        /// Extra depth of the bevel ring beyond the bottom ring's Height.
        /// </summary>
        public double BevelHeight = 2;
        /// <summary>
        /// The top ring is the footprint scaled about its vertex centroid by Top2DScale, then
        /// shifted by Top2DTranslate in plane UV.
        /// </summary>
        public double Top2DScale = 1.0;
        public Vector2d Top2DTranslate = Vector2d.Zero;


        public double TargetEdgeLength = 0.3;
        /// <summary>
        /// Only tested for being above zero: it decides whether BuildToNewMesh gives the triangles
        /// near the top a shared group id.
        /// </summary>
        public double RemeshIters = 10;
        /// <summary>
        /// Adds the restore ring and a ring lifted RestoreBandLift above it, both after the top
        /// ring.
        /// </summary>
        public bool AddRestoreRingAtTop = true;
        /// <summary>
        /// Moves the top and restore rings along the normal; values below -0.9 × Height are clamped
        /// to that.
        /// </summary>
        public double TopNormalShift = 0.0;
        /// <summary>
        /// Minimum wall slope in degrees, clamped to 0..89; 0 turns the check off.
        /// </summary>
        public double MinBridgeAngleDeg = 0.0;

    }

    // 下底平面中心與方向（供後續 NestGroupsInPlace 使用）
    public static Vector3d LastCapPlaneOrigin { get; private set; } = Vector3d.Zero;
    /// <summary>
    /// Static, shared by all callers and overwritten by each Build or BuildToNewMesh call: the
    /// normal passed in, and the vertex average of the lowest ring taken before any cap extension.
    /// </summary>
    public static Vector3d LastCapPlaneNormal { get; private set; } = Vector3d.AxisZ;

    public static List<Vector3d> LastBottomRimPositions { get; private set; } = new List<Vector3d>();

    // 避免 Y 字關節（上窄下寬）— 沿平面外法向輕微上浮一層
    private const double RestoreBandLift = 1.0;


    /// <summary>
    /// 建立 Restore-only 底座（直接修改傳入的 mesh），並輸出底座下緣的平面頂點環 bottomRing
    /// </summary>
    public static DMesh3 Build(DMesh3 mesh, Frame3f plane, Vector3d normal, Options opt, out int[] bottomRing)
    {
        // bottomRing stays null on every early return and whenever CapBottom is false.
        bottomRing = null;
        if (mesh == null)
            return null;

        // 1) 抓取 mesh 邊界，轉換成平面 loop
        List<Vector3d> loop3D = GetMainBoundaryLoop(mesh, out int nVerts);
        // A mesh with no boundary, or whose longest loop has fewer than 3 vertices, yields null
        // and is left untouched.
        if (loop3D == null || nVerts < 3)
            return null;

        // UV uses the frame's first two axes, axis 2 being the normal; positions pass through
        // float here and again when mapped back.
        List<Vector2d> base2D = ProjectLoopToPlane(loop3D, plane);
        // 允許 Options.ResampleCount <= 0 時沿用原始節點數
        int targetCount = opt.ResampleCount > 0
            ? Math.Max(3, opt.ResampleCount)
            : Math.Max(3, nVerts);
        // Resampling first gives evenly spaced points, so index i sits at the same arc-length
        // fraction on every ring derived later.
        base2D = ResampleLoopToCount(base2D, targetCount);

        // Measured before smoothing, which shrinks the loop; the restore ring is scaled back to
        // this perimeter further down.
        double basePerimeter = ComputeLoopPerimeter(base2D);

        // 4) 平滑 & CCW
        base2D = LaplacianSmoothLoop(base2D, opt.SmoothIterations, opt.SmoothAlpha);
        // Counter-clockwise order makes VertexLockedOffset2D's right-hand normals point outward,
        // so a positive BaseWidth grows the loop.
        base2D = EnsureCCW2D(base2D);

        // 5) Offset（用頂點鎖定＋清自交），並 r聚 CCW
        List<Vector2d> footprint2D = base2D;
        if (opt.ApplyOffset && Math.Abs(opt.BaseWidth) > 1e-6)
        {
            // The per-vertex offset can fold at concave spots; the union removes folds and
            // resamples back to targetCount, so the footprint keeps base2D's count.
            footprint2D = ResolveSelfIntersections(
                               VertexLockedOffset2D(base2D, opt.BaseWidth),
                               targetCount);
            // Clipper's output orientation is not relied on, so the loop is made counter-clockwise
            // again.
            footprint2D = EnsureCCW2D(footprint2D);
        }
        // === 關鍵修正：用最終 footprint2D 當骨幹，後面兩個 loop 都從它生 ===
        if (footprint2D == null || footprint2D.Count < 3) return null;

        // 之後所有 loopA（bottom）皆用 footprint3D 作為骨幹
        List<Vector3d> footprint3D = footprint2D
            .Select(uv => (Vector3d)plane.FromPlaneUV((Vector2f)uv, 2))
            .ToList();



        // === 在 Bottom footprint 算完之後、產生 Top loop 之前 ===
        List<Vector2d> top2D = ApplyTop2DTransform(footprint2D, opt.Top2DScale, opt.Top2DTranslate);

        // 依 BaseWidth 往「外/內」擴張到等周長
        List<Vector2d> restore2D = null;
        // The restore ring offsets the footprint the other way and is then scaled so its perimeter
        // equals basePerimeter, the rim's perimeter before smoothing.
        if (opt.AddRestoreRingAtTop)
        {
            if (opt.ApplyOffset && Math.Abs(opt.BaseWidth) > 1e-6)
            {
                // 會自行完成「頂點鎖定 + 清自交 + CCW」
                restore2D = EnsureCCW2D(ResolveSelfIntersections(
                    VertexLockedOffset2D(footprint2D, -opt.BaseWidth), footprint2D.Count));
            }
            else
            {
                restore2D = new List<Vector2d>(footprint2D);
            }

            restore2D = ScaleLoopToMatchPerimeter(restore2D, basePerimeter);
        }

        // 可選：在 3D 緩和「梯台太尖」- 讓 Top 稍微往上拉一點
        double topShift = opt.TopNormalShift;
        // Example: Height 6 gives minShift -5.4, so a TopNormalShift of -8 becomes -5.4 and the
        // top ring stays 0.6 above the bottom ring.
        double minShift = -0.9 * opt.Height;            // 避免過度反向把環推進腔內
        if (topShift < minShift) topShift = minShift;
        // === 在產生 Top 前強制側壁最小水平跨距，避免「中間變細」 ===
        if (opt.MinBridgeAngleDeg > 0.0)
        {
            double deg = Math.Max(0.0, Math.Min(89.0, opt.MinBridgeAngleDeg));
            // Lateral run needed for the slope over the wall height Height + topShift: Height 6,
            // shift 0 and 45° give 6 × tan 45° = 6.
            double reqLateral = Math.Max(1e-6, opt.Height + topShift) * Math.Tan(deg * Math.PI / 180.0);
            // Runs before top2D is lifted into 3D, so loopB3D, the mid rings and the walls all use
            // the widened top; the restore ring is not affected.
            EnsureMinLateralGap(ref top2D, footprint2D, reqLateral);
        }

        // Top（用原始 base plane，沿平面法線）
        List<Vector3d> loopB3D = top2D
            .Select(uv => (Vector3d)plane.FromPlaneUV((Vector2f)uv, 2) + normal * topShift)
            .ToList();

        // 右邊：restore-only 上環也要做平面位移
        List<Vector3d> restore3D = null;
        List<Vector3d> restoreLift3D = null;
        if (restore2D != null)
        {
            // Restore sits at the same height as the top ring, so the band between them lies in
            // that shifted plane.
            restore3D = restore2D.Select(uv =>
                (Vector3d)plane.FromPlaneUV((Vector2f)uv, 2) + normal * topShift).ToList();

            // The lifted copy is RestoreBandLift units further along the normal, giving an upright
            // band above the restore ring.
            restoreLift3D = restore3D.Select(p => p + normal * RestoreBandLift).ToList();
        }

        // Bottom（沿 normal 方向往內移動 Height）
        List<Vector3d> loopA3D = footprint3D   // ← 用 footprint3D，不要再用 base2D 重投影
    .Select(p => p - normal * opt.Height)
    .ToList();

        // Bevel（可選）
        List<Vector3d> loopBevel3D = null;
        // Unlike the footprint and restore rings, the bevel offset is not passed through
        // ResolveSelfIntersections; it keeps footprint2D's count directly.
        if (opt.UseBevel)
        {
            // 建議：先都做一次 EnsureCCW2D(...)，避免方向混亂
            List<Vector2d> bevel2D = EnsureCCW2D(VertexLockedOffset2D(footprint2D, opt.BevelOffset));
            loopBevel3D = bevel2D
                .Select(uv => (Vector3d)plane.FromPlaneUV((Vector2f)uv, 2) - normal * (opt.Height + opt.BevelHeight))
                .ToList();
        }

        // -------- Append vertices --------
        List<int[]> allLoops = new List<int[]>();

        // Ring order in allLoops is bottom to top: bevel if any, bottom, mid rings, top, restore,
        // lifted restore; bands are built only between neighbours in this list.
        int[] loopBevelIdx = null;
        if (opt.UseBevel && loopBevel3D != null)
            loopBevelIdx = AppendVertices(mesh, loopBevel3D);
        if (loopBevelIdx != null)
            allLoops.Add(loopBevelIdx);

        int[] loopAIdx = AppendVertices(mesh, loopA3D);
        allLoops.Add(loopAIdx);

        // 中間層（Bands >= 2）
        int bands = Math.Max(1, opt.Bands);
        if (bands > 1)
        {
            int N = footprint2D.Count; // 用與上面三個 loop 相同的維度骨幹，避免長度錯亂

            for (int k = 1; k < bands; k++)
            {
                // Example: Bands 4 gives t = 0.25, 0.5 and 0.75, three rings evenly spaced on
                // straight lines from each bottom point to the matching top point.
                double t = (double)k / bands;
                List<Vector3d> midLoop = new List<Vector3d>(N);
                for (int ii = 0; ii < N; ii++)
                {
                    // The per-index blend relies on loopA3D and loopB3D sharing count and start
                    // point; both come from footprint2D.
                    midLoop.Add(((1.0 - t) * loopA3D[ii]) + (t * loopB3D[ii]));
                }
                allLoops.Add(AppendVertices(mesh, midLoop));
            }
        }


        int[] loopBIdx = AppendVertices(mesh, loopB3D);
        allLoops.Add(loopBIdx);


        // ---- Add Restore rings ----
        // 兩圈：restore（等周長輪廓）與 restoreLift（再上浮 RestoreBandLift）
        int idxRestore = -1;
        int idxRestoreLift = -1;

        // idxRestore is set to the top ring's index, not the restore ring's; with both restore
        // rings added, idxRestoreLift always equals idxRestore + 2.
        if (restore2D != null)
        {
            // 目前 allLoops 的最後一個索引（對應 loopBIdx）
            idxRestore = allLoops.Count - 1;

            // 1) restore
            int[] loopRIdx = AppendVertices(mesh, restore3D);
            allLoops.Add(loopRIdx);

            // 2) restoreLift
            if (restoreLift3D != null)
            {
                int[] loopLIdx = AppendVertices(mesh, restoreLift3D);
                allLoops.Add(loopLIdx);
            }
            idxRestoreLift = allLoops.Count - 1;
        }

        // ---- Skin bands ----
        int[] centroidRing = loopBevelIdx != null && loopBevelIdx.Length >= 3 ? loopBevelIdx : loopAIdx;

        // The origin is the vertex average of the lowest ring (bevel if it has at least 3
        // vertices, else bottom), taken before any cap extension.
        LastCapPlaneNormal = normal;
        LastCapPlaneOrigin = ComputeRingCentroid(mesh, centroidRing);

        // top→restore 條帶沿 normal 對齊；restore → restoreLift 那一帶用一般條帶
        for (int i = 0; i < allLoops.Count - 1; i++)
        {
            // This covers only the top→restore band, which lies in the plane and is oriented
            // against the plane normal. The upright restore→lift band faces away from the ring
            // centroid like the walls.
            bool touchesRestore =
                idxRestore >= 0 && idxRestoreLift > idxRestore && i >= idxRestore && i < idxRestoreLift - 1;

            // With idxRestoreLift = idxRestore + 2 this test holds only for i = idxRestore, the
            // top→restore band.
            if (touchesRestore)
            {
                // That band is nearly flat in the plane, so a test against directions in the plane
                // cannot tell its sides apart; the fixed normal picks the winding instead.
                BuildBandAlignToNormal(mesh, allLoops[i], allLoops[i + 1], normal);
            }
            else
            {
                // Every other band picks its winding by facing away from the centroid of its lower
                // ring.
                BuildBand(mesh, allLoops[i], allLoops[i + 1]);
            }
        }




        // ---- Bottom cap（依是否需要「延伸 +0.5mm 」決策）----
        int[] capRingForCap = loopBevelIdx != null ? loopBevelIdx : loopAIdx;
        int[] bottomRingOut = capRingForCap; // 初始為原本的下底環

        // Example: HollowThickness 2 gives a new ring 2.5 below the cap ring, joined to it by one
        // band; the cap then closes the new ring.
        if (opt.ExtrudeCapIfHollow && opt.ExtendBaseForHollow && (opt.HollowThickness + 0.5) > 0)
        {
            // 把 cap 環整體再往 -normal 延伸 (HollowThickness + 0.5)
            double extra = opt.HollowThickness + 0.5;
            List<Vector3d> ringWorld = capRingForCap.Select(id => mesh.GetVertex(id)).ToList();
            List<Vector3d> capExtended = ringWorld.Select(p => p - normal * extra).ToList();

            int[] capLoopExtended = AppendVertices(mesh, capExtended);
            BuildBand(mesh, capRingForCap, capLoopExtended);   // ★ 補上一圈延伸帶
            bottomRingOut = capLoopExtended;                   // ★ 下底改用「延伸後」環
        }

        if (opt.CapBottom)
        {
            // The out ring is the unextended lowest ring even when the cap closes the extended
            // one.
            bottomRing = capRingForCap;      // 輸出原始下底 loop 給後面 NEST
            CapFlat(mesh, bottomRingOut);    // 下底封面：延伸後或原始環
        }

        // 6) 重算法向，回傳（原 mesh 被就地修改）
        MeshNormals.QuickCompute(mesh);
        return mesh;
    }

    public static void SaveMeshAsSTL(DMesh3 mesh, string filePath, bool binary = true)
    {
        // Normals are recomputed first, which changes the mesh passed in; the writer is picked by
        // StandardMeshWriter from filePath's extension, and binary only sets the binary flag.
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        MeshNormals.QuickCompute(mesh);
        WriteOptions opts = WriteOptions.Defaults;
        opts.bWriteBinary = binary;
        StandardMeshWriter.WriteFile(filePath, new List<WriteMesh> { new WriteMesh(mesh) }, opts);
    }

    public static DMesh3 BuildToNewMesh(
    DMesh3 sourceMesh,
    Frame3f plane,
    Vector3d normal,
    Options opt,
    out int[] bottomRing)
    {
        // Same ring pipeline as Build, but into a separate mesh created with triangle groups
        // enabled, which the group tagging below relies on.
        bottomRing = null;
        if (sourceMesh == null) return null;

        // 先輸出一個新的底座網格（不動原 mesh）
        DMesh3 newMesh = new DMesh3(true, false, false, true);

        // 1) 解析來源邊界，投到平面
        List<Vector3d> loop3D = GetMainBoundaryLoop(sourceMesh, out int nVerts);
        // Returns null without touching the source when it has no usable boundary loop.
        if (loop3D == null || nVerts < 3) return null;

        List<Vector2d> base2D = ProjectLoopToPlane(loop3D, plane);

        // （可選）重新取樣成你想要的點數
        int targetCount = opt.ResampleCount > 0
            ? Math.Max(3, opt.ResampleCount)
            : Math.Max(3, nVerts);
        base2D = ResampleLoopToCount(base2D, targetCount);

        double basePerimeter = ComputeLoopPerimeter(base2D);

        // 2) 平滑/整向
        base2D = LaplacianSmoothLoop(base2D, opt.SmoothIterations, opt.SmoothAlpha);
        base2D = EnsureCCW2D(base2D);

        // 3) offset（頂點鎖定 + 清自交 + 再整理向）——這個就是「底部 2D 足跡」
        List<Vector2d> footprint2D = base2D;
        if (opt.ApplyOffset && Math.Abs(opt.BaseWidth) > 1e-6)
        {
            footprint2D = ResolveSelfIntersections(
                               VertexLockedOffset2D(base2D, opt.BaseWidth),
                               targetCount);
            footprint2D = EnsureCCW2D(footprint2D);
        }
        if (footprint2D == null || footprint2D.Count < 3) return null;

        // === 骨幹：之後所有底層 loop 皆用同一條平面 2D 足跡，避免長度/角點不一致才補骨幹 ===
        List<Vector3d> footprint3D = footprint2D
            .Select(uv => (Vector3d)plane.FromPlaneUV((Vector2f)uv, 2))
            .ToList();



        // === 在 Bottom footprint 算完之後、產生 Top loop 之前 ===
        List<Vector2d> top2D = ApplyTop2DTransform(footprint2D, opt.Top2DScale, opt.Top2DTranslate);

        // 依 BaseWidth 往「外/內」擴張到等周長
        List<Vector2d> restore2D = null;
        if (opt.AddRestoreRingAtTop)
        {
            if (opt.ApplyOffset && Math.Abs(opt.BaseWidth) > 1e-6)
            {
                // 會自行完成「頂點鎖定 + 清自交 + CCW」
                restore2D = EnsureCCW2D(ResolveSelfIntersections(
                    VertexLockedOffset2D(footprint2D, -opt.BaseWidth), footprint2D.Count));
            }
            else
            {
                restore2D = new List<Vector2d>(footprint2D);
            }

            restore2D = ScaleLoopToMatchPerimeter(restore2D, basePerimeter);
        }

        // 可選：在 3D 緩和「梯台太尖」- 讓 Top 稍微往上拉一點
        double topShift = opt.TopNormalShift;
        double minShift = -0.9 * opt.Height;            // 避免過度反向把環推進腔內
        if (topShift < minShift) topShift = minShift;

        // === 在產生 Top 前強制側壁最小水平跨距，避免「中間變細」 ===
        if (opt.MinBridgeAngleDeg > 0.0)
        {
            double deg = Math.Max(0.0, Math.Min(89.0, opt.MinBridgeAngleDeg));
            double reqLateral = Math.Max(1e-6, opt.Height + topShift) * Math.Tan(deg * Math.PI / 180.0);
            EnsureMinLateralGap(ref top2D, footprint2D, reqLateral);
        }

        // 4) Top / Restore / Bottom / Bevel（底部 2D 足跡 footprint2D 同前面邏輯）
        // Top
        List<Vector3d> loopB3D = top2D
            .Select(uv => (Vector3d)plane.FromPlaneUV((Vector2f)uv, 2) + normal * topShift)
            .ToList();

        // 右邊：restore-only 上環也要做平面位移
        List<Vector3d> restore3D = null;
        List<Vector3d> restoreLift3D = null;
        if (restore2D != null)
        {
            restore3D = restore2D.Select(uv =>
                (Vector3d)plane.FromPlaneUV((Vector2f)uv, 2) + normal * topShift).ToList();

            restoreLift3D = restore3D.Select(p => p + normal * RestoreBandLift).ToList();
        }

        // Bottom（沿 normal 方向往內移動 Height）
        List<Vector3d> loopA3D = footprint3D   // ← 用 footprint3D，不要再用 base2D 重投影
    .Select(p => p - normal * opt.Height)
    .ToList();

        // Bevel（可選）
        List<Vector3d> loopBevel3D = null;
        if (opt.UseBevel)
        {
            // 建議：先都做一次 EnsureCCW2D(...)，避免方向混亂
            List<Vector2d> bevel2D = EnsureCCW2D(VertexLockedOffset2D(footprint2D, opt.BevelOffset));
            loopBevel3D = bevel2D
                .Select(uv => (Vector3d)plane.FromPlaneUV((Vector2f)uv, 2) - normal * (opt.Height + opt.BevelHeight))
                .ToList();
        }

        // -------- Append vertices --------
        List<int[]> allLoops = new List<int[]>();

        int[] loopBevelIdx = null;
        if (opt.UseBevel && loopBevel3D != null)
            loopBevelIdx = AppendVertices(newMesh, loopBevel3D);
        if (loopBevelIdx != null)
            allLoops.Add(loopBevelIdx);

        int[] loopAIdx = AppendVertices(newMesh, loopA3D);
        allLoops.Add(loopAIdx);

        // 中間層（Bands >= 2）
        int bands = Math.Max(1, opt.Bands);
        if (bands > 1)
        {
            for (int k = 1; k < bands; k++)
            {
                double t = (double)k / bands;
                List<Vector3d> midLoop = new List<Vector3d>(loopA3D.Count);
                for (int ii = 0; ii < loopA3D.Count; ii++)
                {
                    midLoop.Add(((1 - t) * loopA3D[ii]) + (t * loopB3D[ii]));
                }
                allLoops.Add(AppendVertices(newMesh, midLoop));
            }
        }


        int[] loopBIdx = AppendVertices(newMesh, loopB3D);
        allLoops.Add(loopBIdx);


        // ---- Add Restore rings ----
        // 兩圈：restore（等周長輪廓）與 restoreLift（再上浮 RestoreBandLift）
        int idxRestore = -1;
        int idxRestoreLift = -1;

        if (restore2D != null)
        {
            // 目前 allLoops 的最後一個索引（對應 loopBIdx）
            idxRestore = allLoops.Count - 1;

            // 1) restore
            int[] loopRIdx = AppendVertices(newMesh, restore3D);
            allLoops.Add(loopRIdx);

            // 2) restoreLift
            if (restoreLift3D != null)
            {
                int[] loopLIdx = AppendVertices(newMesh, restoreLift3D);
                allLoops.Add(loopLIdx);
            }
            idxRestoreLift = allLoops.Count - 1;
        }

        // ---- Skin bands ----
        int[] centroidRing = loopBevelIdx != null && loopBevelIdx.Length >= 3 ? loopBevelIdx : loopAIdx;

        LastCapPlaneNormal = normal;
        LastCapPlaneOrigin = ComputeRingCentroid(newMesh, centroidRing);

        // restore → restoreLift 那一帶用一般條帶，其餘 restore 區段沿 normal 對齊
        int idxBridge = -1;
        // idxBridge is the restore→lift band at idxRestore + 1; together with the touchesRestore
        // range this gives the same band choices as Build.
        if (restore2D != null && idxRestore >= 0)
            idxBridge = idxRestoreLift - 1;

        for (int i = 0; i < allLoops.Count - 1; i++)
        {
            bool isBridge = idxBridge >= 0 && i == idxBridge;

            bool touchesRestore =
                idxRestore >= 0 && i >= idxRestore && i < idxBridge;

            if (isBridge)
            {
                BuildBand(newMesh, allLoops[i], allLoops[i + 1]);
            }
            else if (touchesRestore)
            {
                BuildBandAlignToNormal(newMesh, allLoops[i], allLoops[i + 1], normal);
            }
            else
            {
                BuildBand(newMesh, allLoops[i], allLoops[i + 1]);
            }
        }


        // ---- Bottom cap（依是否需要「延伸 +0.5mm 」決策）----
        int[] capRingForCap = loopBevelIdx != null ? loopBevelIdx : loopAIdx;
        int[] bottomRingOut = capRingForCap; // 初始為原本的下底環

        // ---- 標記 restore 附近的三角形群組（供後續重網格）----
        // 邊界頂點與下底環不列入
        HashSet<int> boundaryVerts = new HashSet<int>();
        // Caps are not built yet, so the boundary edges here are those of the lowest and highest
        // rings; their vertices are kept out of the remesh region.
        foreach (int eid in newMesh.EdgeIndices())
        {
            if (newMesh.IsBoundaryEdge(eid))
            {
                Index2i ev = newMesh.GetEdgeV(eid);
                boundaryVerts.Add(ev.a);
                boundaryVerts.Add(ev.b);
            }
        }
        // The cap ring is added explicitly as well; it is normally already among the boundary
        // vertices.
        if (capRingForCap != null)
        {
            foreach (int vid in capRingForCap)
                boundaryVerts.Add(vid);
        }

        HashSet<int> remeshVerts = new HashSet<int>();
        // Seeds are every non-boundary vertex from the top ring upward plus up to ten rings below
        // it; e.g. with no bevel and Bands 4 the top ring is index 4, rings 0–3 are taken, and
        // ring 0 drops out as boundary.
        if (restore2D != null && idxRestore >= 0)
        {
            for (int li = idxRestore; li < allLoops.Count; li++)
            {
                foreach (int vid in allLoops[li])
                    if (!boundaryVerts.Contains(vid)) remeshVerts.Add(vid);
            }

            // restore 之下最多再取 10 圈
            int ringsBelow = Math.Min(10, idxRestore);
            for (int li = idxRestore - ringsBelow; li < idxRestore; li++)
            {
                if (li >= 0 && li < allLoops.Count)
                {
                    foreach (int vid in allLoops[li])
                        if (!boundaryVerts.Contains(vid)) remeshVerts.Add(vid);
                }
            }
        }

        HashSet<int> remeshTris = new HashSet<int>();
        // Every triangle touching a seed vertex joins the set.
        foreach (int vid in remeshVerts)
        {
            foreach (int tid in newMesh.VtxTrianglesItr(vid))
                if (newMesh.IsTriangle(tid)) remeshTris.Add(tid);
        }

        // Two passes widen the set by two one-ring layers of triangles.
        GrowRegionByVertexOneRing(newMesh, remeshTris, 2);

        // The group id comes from a new GUID's hash, so it differs between calls and is not
        // returned.
        if (remeshTris.Count > 0 && opt.RemeshIters > 0)
        {
            int groupId = Math.Abs(Guid.NewGuid().GetHashCode());
            foreach (int tid in remeshTris)
                if (newMesh.IsTriangle(tid)) newMesh.SetTriangleGroup(tid, groupId);
        }

        // Cap extension happens after tagging, so the extension band is not in the tagged region.
        if (opt.ExtrudeCapIfHollow && opt.ExtendBaseForHollow && (opt.HollowThickness + 0.5) > 0)
        {
            // 把 cap 環整體再往 -normal 延伸 (HollowThickness + 0.5)
            double extra = opt.HollowThickness + 0.5;
            List<Vector3d> ringWorld = capRingForCap.Select(id => newMesh.GetVertex(id)).ToList();
            List<Vector3d> capExtended = ringWorld.Select(p => p - normal * extra).ToList();

            int[] capLoopExtended = AppendVertices(newMesh, capExtended);
            BuildBand(newMesh, capRingForCap, capLoopExtended);   // ★ 補上一圈延伸帶
            bottomRingOut = capLoopExtended;                   // ★ 下底改用「延伸後」環
        }

        // Unlike Build, bottomRing is set further down whether or not the cap is built.
        if (opt.CapBottom)
        {
            CapFlat(newMesh, bottomRingOut);    // 下底封面：延伸後或原始環
        }

        // 5) 法向/整理
        MeshNormals.QuickCompute(newMesh);

        // 先記下「加入到 sourceMesh 前」的下一個頂點 id（移除留下的空號之後），用來校正 NEST 的 ring
        int ringOffset = sourceMesh.MaxVertexID;

        // 6) 把底座 mesh 併入來源 mesh（不幫你解三角形）
        new MeshEditor(sourceMesh).AppendMesh(newMesh);

        // 7) 回傳的 bottomRing（原始下底環）亦需加上 offset
        if (capRingForCap != null && capRingForCap.Length > 0)
        {
            // Each ring id is shifted by the source's MaxVertexID read before the append; e.g.
            // MaxVertexID 5000 turns id 12 into 5012.
            bottomRing = new int[capRingForCap.Length];
            for (int i = 0; i < capRingForCap.Length; i++)
                bottomRing[i] = capRingForCap[i] + ringOffset;
        }

        // The source mesh, now holding the base, is returned; newMesh itself is not kept.
        return sourceMesh;
    }





    private static List<Vector2d> ApplyTop2DTransform(
    List<Vector2d> loop,
    double scale,
    Vector2d translate)
    {
        // Each point maps to c + scale(p − c) + translate around the vertex centroid c; with scale
        // 1 and zero translate the result is a copy, and a null or empty loop is returned as is.
        if (loop == null || loop.Count == 0) return loop;
        Vector2d c = Centroid2D(loop);
        var outLoop = new List<Vector2d>(loop.Count);

        foreach (var p in loop)
        {
            Vector2d q = c + scale * (p - c) + translate;
            outLoop.Add(q);
        }
        return outLoop;
    }

    private static Vector2d Centroid2D(List<Vector2d> loop)
    {
        // Vertex average, not area centroid; an empty loop gives zero because the divisor is at
        // least 1.
        Vector2d c = Vector2d.Zero; foreach (var p in loop) c += p;
        return c / Math.Max(1, loop.Count);
    }

    // === 強制 Top/Base 的平均水平偏移 ≥ reqLateral（避免中間變細） ===
    private static void EnsureMinLateralGap(
        ref List<Vector2d> top2D,
        List<Vector2d> base2D,
        double reqLateral)
    {
        // Works in place on top2D through its indexer; only the first min(top, base) points are
        // compared and moved.
        if (top2D == null || base2D == null) return;
        int n = Math.Min(top2D.Count, base2D.Count);
        if (n < 3) return;

        // 1) 估平均水平間距
        double sum = 0.0;
        for (int i = 0; i < n; i++) sum += (top2D[i] - base2D[i]).Length;
        // The gap is the mean distance between index-paired top and base points, so it depends on
        // both rings sharing start and count.
        double avgGap = sum / n;

        // 2) 不足就沿「top2D 相對自己質心」的外法向推到需求值
        if (avgGap < reqLateral - 1e-6)
        {
            // Example: mean gap 2 and reqLateral 6 push each top point 4 units away from the top
            // centroid; since the push is radial, the new mean gap need not equal reqLateral.
            double push = reqLateral - avgGap;
            Vector2d c = Centroid2D(top2D);
            for (int i = 0; i < n; i++)
            {
                Vector2d radial = top2D[i] - c;        // 外法向
                double L = radial.Length;
                // A point exactly on the centroid is pushed along +x.
                radial = (L < 1e-12) ? new Vector2d(1, 0) : (radial / L);
                top2D[i] = top2D[i] + push * radial;
            }
        }
    }

    // =============================
    // 1) 邊界 Loop 抓取 / 投影 / 正規化
    // =============================

    private static List<Vector3d> GetMainBoundaryLoop(DMesh3 mesh, out int nVerts)
    {
        // An empty loop list means the mesh has no open boundary, which yields null.
        MeshBoundaryLoops loops = new MeshBoundaryLoops(mesh, true);
        if (loops.Loops.Count == 0)
        {
            nVerts = 0;
            return null;
        }

        // The loop with the longest perimeter is used as the base rim.
        EdgeLoop largest = loops.Loops.OrderByDescending(l => l.Vertices.Select((v, i) =>
            mesh.GetVertex(v).Distance(mesh.GetVertex(l.Vertices[(i + 1) % l.Vertices.Length]))).Sum()).First();
        nVerts = largest.Vertices.Length;
        if (nVerts < 3)
            return null;

        return largest.Vertices
            .Select(vId => mesh.GetVertex(vId))
            .ToList();
    }

    private static List<Vector2d> ProjectLoopToPlane(List<Vector3d> loop3D, Frame3f plane)
    {
        return loop3D
            .Select(v => (Vector2d)plane.ToPlaneUV((Vector3f)v, 2))
            .ToList();
    }

    private static bool IsCCW(List<Vector2d> pts)
    {
        // Shoelace sum, twice the signed area; positive means counter-clockwise in UV, and a
        // zero-area loop counts as clockwise.
        double signed = 0.0;
        int N = pts.Count;
        for (int i = 0; i < N; i++)
        {
            Vector2d p0 = pts[i];
            Vector2d p1 = pts[(i + 1) % N];
            signed += (p0.x * p1.y - p1.x * p0.y);
        }
        return signed > 0;
    }

    private static List<Vector2d> EnsureCCW2D(List<Vector2d> loop)
    {
        if (loop == null || loop.Count < 3)
            return loop;
        // Reverses the given list in place and returns the same instance, so callers holding it
        // see the change.
        if (!IsCCW(loop))
            loop.Reverse();
        return loop;
    }

    // =============================
    // 2) Offset / 平滑 / Resample（2D）
    // =============================

    /// <summary>
    /// 用「相鄰邊單位外法向量平均」將每個頂點各自位移 offset（正往外、負往內）。
    /// </summary>
    private static List<Vector2d> VertexLockedOffset2D(List<Vector2d> loop, double offset)
    {
        // Each output point depends only on its input neighbours, so count and order match the
        // input.
        int n = loop.Count;
        var result = new List<Vector2d>(n);

        for (int i = 0; i < n; i++)
        {
            Vector2d prev = loop[(i - 1 + n) % n];
            Vector2d curr = loop[i];
            Vector2d next = loop[(i + 1) % n];

            Vector2d dir_prev = (curr - prev).Normalized;
            Vector2d dir_next = (next - curr).Normalized;

            // These are the right normals of the incoming and outgoing edges, outward on the CCW
            // loop. The offset follows their averaged bisector at a fixed length, so at sharp
            // corners the distance to the edges is less than the offset.
            Vector2d n_prev = new Vector2d(dir_prev.y, -dir_prev.x);
            Vector2d n_next = new Vector2d(dir_next.y, -dir_next.x);

            // Example: at a 90° square corner the bisector is diagonal, so the point moves the
            // full offset along it but only offset × 0.707 from each edge.
            Vector2d n_bisector = (n_prev + n_next).Normalized;
            result.Add(curr + offset * n_bisector);
        }
        return result;
    }

    private static List<Vector2d> ResolveSelfIntersections(List<Vector2d> loop, int targetCount)
    {
        // === 1. 轉 Clipper Path64 ===
        Clipper2Lib.Path64 subj = new Clipper2Lib.Path64(loop.Count);
        // Coordinates are scaled by 1e5 and rounded, giving an integer grid of 1e-5 loop units.
        foreach (var p in loop)
            subj.Add(new Clipper2Lib.Point64(
                (long)Math.Round(p.x * 1e5),
                (long)Math.Round(p.y * 1e5)));

        // === 2. Union（不是 Offset！而是 Clipper.Union）==========
        Clipper2Lib.Paths64 subj2 = new Clipper2Lib.Paths64();
        // A NonZero union of the single path returns the outlines of its filled area, splitting it
        // where edges cross.
        subj2.Add(subj);

        // Full-loop union → 清除自交
        var unioned = Clipper2Lib.Clipper.Union(
                          subj2,
                          Clipper2Lib.FillRule.NonZero
                      );

        // === 3. Simplify ========================================
        var simplified = Clipper2Lib.Clipper.SimplifyPaths(unioned,
                         /*epsilon*/ 1.0,
                         true);

        // SimplifyPaths used epsilon 1 in scaled units, i.e. 1e-5 in loop units; if nothing
        // survives, the input is returned unchanged.
        if (simplified.Count == 0)
            return loop; // fallback

        // === 4. 取最大面積的 loop ===============================
        var largest = simplified
            .Where(p => p.Count >= 3 && Math.Abs(Clipper2Lib.Clipper.Area(p)) > 1)
            .OrderByDescending(p => Math.Abs(Clipper2Lib.Clipper.Area(p)))
            .FirstOrDefault();

        // Paths with scaled area of 1 or less (1e-10 in loop units) are ignored, and only the
        // largest remaining outline is kept, so holes and smaller islands are dropped.
        if (largest == null || largest.Count < 3)
            return loop;

        // === 5. 轉回 2D List<Vector2d> ===========================
        var result = largest.Select(p => new Vector2d(p.X / 1e5, p.Y / 1e5)).ToList();
        // Clipper picks its own start point, so the loop is started at the point nearest loop[0],
        // which keeps index i beside index i of the input ring.
        int start = result.IndexOf(result.OrderBy(p => (p - loop[0]).Length).First());
        result = result.Skip(start).Concat(result.Take(start)).ToList();

        // 用你現成的 ResampleLoopToCount 維持點數
        result = ResampleLoopToCount(result, Math.Max(3, targetCount));
        // The first resample lies at arc length 0, i.e. on result[0], so the rotation above
        // survives resampling.
        return result;
    }


    /// <summary>
    /// Laplacian 平滑，iterations 次，alpha ∈ (0,1) 控制收斂速度
    /// </summary>
    private static List<Vector2d> LaplacianSmoothLoop(
        List<Vector2d> loop,
        int iterations,
        double alpha)
    {
        if (loop == null || loop.Count < 3 || iterations <= 0)
            return loop;

        int n = loop.Count;
        List<Vector2d> current = new List<Vector2d>(loop);

        for (int iter = 0; iter < iterations; iter++)
        {
            // Each pass reads only current and writes next, so updates within one pass do not feed
            // each other.
            List<Vector2d> next = new List<Vector2d>(current);
            for (int i = 0; i < n; i++)
            {
                Vector2d prev = current[(i - 1 + n) % n];
                Vector2d succ = current[(i + 1) % n];
                Vector2d avg = (prev + succ) * 0.5;
                // Example: alpha 0.5 moves point (0,1) with neighbours (−1,0) and (1,0) to
                // (0,0.5); repeated passes shrink the loop.
                next[i] = (1 - alpha) * current[i] + alpha * avg;
            }
            current = next;
        }
        return current;
    }

    /// <summary>
    /// 等弧長重採樣，將 Loop 均勻化到 targetCount 個索引。
    /// </summary>
    private static List<Vector2d> ResampleLoopToCount(List<Vector2d> loop, int targetCount)
    {
        // Null gives an empty list; a count of zero or less, an equal count, or a loop of
        // near-zero length returns a copy with the input's own count.
        if (loop == null) return new List<Vector2d>();
        if (targetCount <= 0 || loop.Count == targetCount)
            return new List<Vector2d>(loop);

        int n = loop.Count;
        double totalLen = 0.0;

        // segLen holds cumulative arc length with n + 1 entries, the last being the full closed
        // perimeter including the closing edge.
        var segLen = new List<double> { 0.0 };
        for (int i = 0; i < n; i++)
        {
            double len = (loop[(i + 1) % n] - loop[i]).Length;
            totalLen += len;
            segLen.Add(totalLen);
        }
        if (totalLen < 1e-9) return new List<Vector2d>(loop);

        var result = new List<Vector2d>(targetCount);
        for (int m = 0; m < targetCount; m++)
        {
            // Example: a unit square with 4 points and targetCount 8 has total 4, so samples fall
            // every 0.5, at each corner and each edge midpoint.
            double tDist = (double)m / targetCount * totalLen;
            int idx = segLen.FindLastIndex(d => d <= tDist);
            // The clamp keeps idx + 1 inside segLen; a zero-length segment gives alpha 0.
            idx = Math.Max(0, Math.Min(idx, n - 1));
            Vector2d P0 = loop[idx % n];
            Vector2d P1 = loop[(idx + 1) % n];
            double segLenOnly = segLen[idx + 1] - segLen[idx];
            double alpha = (segLenOnly < 1e-12) ? 0.0 : ((tDist - segLen[idx]) / segLenOnly);
            result.Add(P0 + alpha * (P1 - P0));
        }
        return result;
    }

    // =============================
    // 4) Mesh 操作：把 2D/3D loop 填進 DMesh3、做帶狀三角化、下底封面
    // =============================

    /// <summary>
    /// 把 3D loop 全部加入 mesh，回傳它們的 vertex index 陣列
    /// </summary>
    private static int[] AppendVertices(DMesh3 mesh, List<Vector3d> verts)
    {
        // Ids are returned in input order, so a ring's array index matches its 2D index.
        return verts.Select(v => mesh.AppendVertex(v)).ToArray();
    }

    /// <summary>
    /// 兩環之間建立三角帶 (quad strip)。
    /// </summary>
    private static void BuildBand(DMesh3 mesh, int[] loopA, int[] loopB)
    {
        BuildBand(mesh, loopA, loopB, false);
    }


    /// <summary>
    /// Builds two triangles from loopA[i], loopA[i+1], loopB[i] and loopB[i+1] for each i, so both
    /// rings must share start and direction; only the first min(nA, nB) indices are used, and fewer
    /// than 3 adds nothing.
    /// </summary>
    private static void BuildBand(DMesh3 mesh, int[] loopA, int[] loopB, bool unusedFlag)
    {
        int nA = loopA.Length;
        int nB = loopB.Length;
        int n = Math.Min(nA, nB);
        if (n < 3) return;

        // 以 loopA 的中心為參考
        Vector3d cA = Vector3d.Zero;
        for (int i = 0; i < n; i++) cA += mesh.GetVertex(loopA[i]);
        cA /= n;

        double scoreA = 0.0, scoreB = 0.0;

        for (int i = 0; i < n; i++)
        {
            int a0 = loopA[i];
            int a1 = loopA[(i + 1) % n];
            int b0 = loopB[i];
            int b1 = loopB[(i + 1) % n];

            Vector3d a0P = mesh.GetVertex(a0);
            Vector3d a1P = mesh.GetVertex(a1);
            Vector3d b0P = mesh.GetVertex(b0);
            Vector3d b1P = mesh.GetVertex(b1);

            // The outward direction runs from loopA's vertex centroid to each a0.
            Vector3d dir = (a0P - cA).Normalized;

            // 版型 A: (a0,b0,b1) + (a0,b1,a1)
            Vector3d nA_ = (b0P - a0P).Cross(b1P - a0P);
            Vector3d nB_ = (b1P - a0P).Cross(a1P - a0P);
            scoreA += nA_.Dot(dir) + nB_.Dot(dir);

            // 版型 B: (a0,b1,b0) + (a0,a1,b1)
            Vector3d nC_ = (b1P - a0P).Cross(b0P - a0P);
            Vector3d nD_ = (a1P - a0P).Cross(b1P - a0P);
            scoreB += nC_.Dot(dir) + nD_.Dot(dir);
        }

        // Layout B is layout A with every triangle flipped, so scoreB = −scoreA and B wins exactly
        // when A's summed area-weighted normals point toward the centroid; a tie keeps A.
        bool chooseB = scoreB > scoreA;

        for (int i = 0; i < n; i++)
        {
            int a0 = loopA[i];
            int a1 = loopA[(i + 1) % n];
            int b0 = loopB[i];
            int b1 = loopB[(i + 1) % n];

            if (!chooseB)
            {
                // 版型 A：與 patch 一致
                mesh.AppendTriangle(a0, b0, b1, -1);
                mesh.AppendTriangle(a0, b1, a1, -1);
            }
            else
            {
                // 版型 B：翻轉
                mesh.AppendTriangle(a0, b1, b0, -1);
                mesh.AppendTriangle(a0, a1, b1, -1);
            }
        }
    }


    /// <summary>
    /// Same strip as BuildBand, but both windings are scored against one fixed direction, so the
    /// band's normals end up pointing along alignNormal rather than away from a centroid.
    /// </summary>
    private static void BuildBandAlignToNormal(
    DMesh3 mesh, int[] loopA, int[] loopB, Vector3d alignNormal)
    {
        int n = Math.Min(loopA.Length, loopB.Length);
        if (n < 3) return;

        // 目標法向：以給定 normal 為準（仍以其方向去配）
        alignNormal.Normalize(MathUtil.Epsilon);

        double scoreA = 0.0;
        double scoreB = 0.0;

        for (int i = 0; i < n; i++)
        {
            int a0 = loopA[i];
            int a1 = loopA[(i + 1) % n];
            int b0 = loopB[i];
            int b1 = loopB[(i + 1) % n];

            Vector3d a0P = mesh.GetVertex(a0);
            Vector3d a1P = mesh.GetVertex(a1);
            Vector3d b0P = mesh.GetVertex(b0);
            Vector3d b1P = mesh.GetVertex(b1);

            // 版型 A : [a0,b0,b1] + [a0,b1,a1]
            Vector3d nA_1 = (b0P - a0P).Cross(b1P - a0P);
            Vector3d nA_2 = (b1P - a0P).Cross(a1P - a0P);
            scoreA += nA_1.Dot(alignNormal) + nA_2.Dot(alignNormal);

            // 版型 B : [a0,b1,b0] + [a0,a1,b1]
            Vector3d nB_1 = (b1P - a0P).Cross(b0P - a0P);
            Vector3d nB_2 = (a1P - a0P).Cross(b1P - a0P);
            scoreB += nB_1.Dot(alignNormal) + nB_2.Dot(alignNormal);
        }

        // Again scoreB = −scoreA, so layout B is chosen when layout A's normals point against
        // alignNormal; rescaling alignNormal would not change the choice.
        bool chooseB = scoreB > scoreA;

        for (int i = 0; i < n; i++)
        {
            int a0 = loopA[i];
            int a1 = loopA[(i + 1) % n];
            int b0 = loopB[i];
            int b1 = loopB[(i + 1) % n];

            if (!chooseB)
            {
                // 版型 A (與 patch check 一致)
                mesh.AppendTriangle(a0, b0, b1, -1);
                mesh.AppendTriangle(a0, b1, a1, -1);
            }
            else
            {
                // 版型 B：翻轉
                mesh.AppendTriangle(a0, b1, b0, -1);
                mesh.AppendTriangle(a0, a1, b1, -1);
            }
        }
    }




    private static void CapFlat(DMesh3 mesh, int[] ring)
    {
        if (ring == null || ring.Length < 3)
            return;

        // The ring must already be edge-connected by a band, or MakeEdgeLoop throws.
        EdgeLoop ringLoop = MakeEdgeLoop(mesh, ring);

        gs.MinimalHoleFill fillHole = new gs.MinimalHoleFill(mesh, ringLoop);
        fillHole.Apply();
    }



    private static EdgeLoop MakeEdgeLoop(DMesh3 mesh, int[] ring)
    {
        List<int> edges = new List<int>();
        int nloop = ring.Length;
        for (int i = 0; i < nloop; i++)
        {
            int v0 = ring[i];
            int v1 = ring[(i + 1) % nloop];
            // Consecutive ring vertices, including last to first, must share a mesh edge; a
            // missing edge throws with both vertex ids.
            int edgeID = mesh.FindEdge(v0, v1);
            if (edgeID == DMesh3.InvalidID)
                throw new Exception($"Edge not found between {v0} and {v1}");
            edges.Add(edgeID);
        }
        return new EdgeLoop(mesh, ring, edges.ToArray(), true);
    }

    // 取得 ring（頂點索引環）在目前三角網中的平均位置，當作「下底平面」的中心點
    private static Vector3d ComputeRingCentroid(DMesh3 m, int[] ring)
    {
        Vector3d c = Vector3d.Zero; int n = 0;
        // Ids that are not live vertices are skipped; with none left the result is the origin.
        foreach (var vi in ring)
            if (m.IsVertex(vi)) { c += m.GetVertex(vi); n++; }
        return (n > 0) ? (c / n) : Vector3d.Zero;
    }



    private static void GrowRegionByVertexOneRing(DMesh3 mesh, HashSet<int> triSet, int rings)
    {
        // Negative ring counts act as 0.
        rings = Math.Max(0, rings);
        // 迭代長/寬圈數；rings=4 就再加 4 圈
        for (int r = 0; r < rings; r++)
        {
            // New triangles are gathered separately and merged after the scan, because triSet
            // cannot change while it is being enumerated.
            var newly = new HashSet<int>();
            foreach (int ti in triSet)
            {
                if (!mesh.IsTriangle(ti)) continue;
                var tri = mesh.GetTriangle(ti);                  // a,b,c: 三個頂點
                foreach (int v in new[] { tri.a, tri.b, tri.c }) // 收該頂點的一圈三角
                    foreach (int nb in mesh.VtxTrianglesItr(v))  // nb 是「頂點的週圍三角」索引
                        if (nb >= 0) newly.Add(nb);
            }
            foreach (int t in newly) triSet.Add(t);
        }
    }

    // =============================
    // 5) 工具：計算 Loop 長度 + 等長縮放（補償 offset）
    // =============================
    private static double ComputeLoopPerimeter(List<Vector2d> loop)
    {
        // Closed length including the last-to-first edge; fewer than 2 points give 0.
        if (loop == null || loop.Count < 2) return 0.0;
        double sum = 0.0;
        int n = loop.Count;
        for (int i = 0; i < n; i++)
        {
            Vector2d A = loop[i];
            Vector2d B = loop[(i + 1) % n];
            sum += (B - A).Length;
        }
        return sum;
    }

    /// <summary>
    /// 將 loop 相對於中心等比例放大/縮小，使得它的周長與 targetPerimeter 一致。
    /// </summary>
    private static List<Vector2d> ScaleLoopToMatchPerimeter(List<Vector2d> loop, double targetPerimeter)
    {
        if (loop == null || loop.Count < 3) return loop;
        double currentPerim = ComputeLoopPerimeter(loop);
        // A near-zero perimeter leaves the loop unscaled.
        if (currentPerim < 1e-9) return loop;

        // Perimeter scales linearly with a uniform scale, so the result matches exactly; e.g.
        // perimeter 90 and target 100 give scale ≈ 1.111 about the vertex centroid.
        double scale = targetPerimeter / currentPerim;

        // 中心 = 目前 loop 的平均座標
        Vector2d center = Centroid2D(loop);

        var scaledLoop = new List<Vector2d>(loop.Count);
        foreach (var P in loop)
        {
            Vector2d offset = P - center;
            scaledLoop.Add(center + offset * scale);
        }
        return scaledLoop;
    }
}
