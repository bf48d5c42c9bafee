/*
 * Builds the inner cavity surface for hollowing or lattice-filling a triangle mesh, using implicit
 * (signed-distance) functions. AddHollowOrLatticeCore samples the input into a cached mesh SDF and
 * offsets it inward by the shell thickness to get the cavity. It then excludes optional hole SDFs
 * and a strut lattice from that cavity and polygonizes the result with marching cubes. The lattice
 * classes share one convention: points are moved into an optional lattice frame, values are
 * negative inside struts and a constant 1 outside their box, and that box must be given in the
 * same frame. The static helpers place drain cylinders along a boundary loop, spaced by index and
 * aimed inward.
 */
using gs;
using g4;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClipperG4Offset
{

    /// <summary>
    /// Solid returns an untouched copy of the input; Hollow carves only the offset cavity minus any
    /// hole SDFs; Lattice also leaves the chosen strut pattern uncarved.
    /// </summary>
    public enum CoreFillMode { Solid, Hollow, Lattice }
    /// <summary>
    /// Selects the strut cross-section: round posts, square posts, or hexagonal posts on staggered
    /// rows.
    /// </summary>
    public enum LatticeType { Cylinders, Cubes, Hexes }
    public class MeshLatticer
    {
        /// <summary>
        /// Returns only the cavity surface, not the outer skin. shellResolution sets the SDF grid
        /// density and meshResolution the marching-cubes density, each as divisions of a largest
        /// box dimension.
        /// </summary>
        public DMesh3 AddHollowOrLatticeCore(DMesh3 dMesh, double shellThickness, double latticeSpacing, double latticeRadius, double crossCylinderRadius, bool addCrossCylinders,
       int meshResolution, int shellResolution, CoreFillMode coreMode, LatticeType latticeType, Frame3f? latticeFrame = null, List<BoundedImplicitFunction3d> holeSDFs = null)
        {
            if (coreMode == CoreFillMode.Solid)
                return new DMesh3(dMesh);

            // The SDF band reaches at least shellThickness, or 10% of the largest dimension if
            // that is larger, so values at the inward offset depth are still resolved.
            var implicitMesh = MeshToImplicitCached(dMesh, shellResolution, shellThickness);
            // ImplicitOffset3d subtracts Offset from the SDF, so with -shellThickness a point is
            // negative only when deeper than the thickness; e.g. thickness 2 with SDF -5 gives -3
            // (cavity), with SDF -1 gives +1 (shell).
            var hollowInterior = new ImplicitOffset3d()
            {
                A = implicitMesh,
                Offset = -shellThickness
            };

            // With a lattice frame the box is measured in frame coordinates, and its z extent is
            // replaced by MaxDim plus two shell thicknesses, centred on the mesh's local
            // mid-height.
            var bb= !latticeFrame.HasValue? dMesh.CachedBounds: GetLatticeFrameBounds(dMesh, latticeFrame, dMesh.CachedBounds.MaxDim+shellThickness*2);


            BoundedImplicitFunction3d coreLattice = null;
            if (coreMode == CoreFillMode.Lattice)
            {
                // The default branch is reached only by cast values outside the three named
                // members and falls back to square posts.
                switch (latticeType)
                {
                    case LatticeType.Cylinders:
                        coreLattice = new VerticalCylinderWallImplicit(bb, latticeSpacing, latticeRadius, latticeFrame, crossCylinderRadius, addCrossCylinders);
                        break;
                    case LatticeType.Cubes:
                        coreLattice = new CubeWallImplicit(bb, latticeSpacing, latticeRadius, latticeFrame, crossCylinderRadius, addCrossCylinders);
                        break;
                    case LatticeType.Hexes:
                        coreLattice = new HexPrismWallImplicit(bb, latticeSpacing, latticeRadius, latticeFrame, crossCylinderRadius, addCrossCylinders);
                        break;
                    default:
                        coreLattice = new CubeWallImplicit(bb, latticeSpacing, latticeRadius, latticeFrame, crossCylinderRadius, addCrossCylinders);
                        break;
                }
            }

            BoundedImplicitFunction3d coreImplicit = null;
            if (coreMode == CoreFillMode.Hollow)
            {
                // Combine with no parts yields the hole SDFs alone, or null when there are none,
                // in which case the cavity is used unchanged.
                var drill = Combine();
                if (drill != null)
                {
                    // ImplicitDifference3d keeps points inside A and outside B, so the drill
                    // region is removed from the cavity and the surface wraps around it.
                    coreImplicit = new ImplicitDifference3d { A = hollowInterior, B = drill };
                }
                else
                {
                    coreImplicit = hollowInterior;
                }
            }
            else if (coreMode == CoreFillMode.Lattice)
            {
                // The lattice is unioned with any hole SDFs, so struts and holes are excluded from
                // the cavity together.
                var drill = Combine(new[] { coreLattice });
                if (drill != null)
                {
                    coreImplicit = new ImplicitDifference3d { A = hollowInterior, B = drill };
                }
                else
                {
                    coreImplicit = hollowInterior;
                }
            }
            else
            {
                // Solid has already returned, so only values outside the enum reach this.
                throw new Exception("Unknown core mode.");
            }

            // Marching cubes runs on the combined implicit, seeded from the input's boundary
            // vertices.
            var meshOutline = GenerateMeshProRobust(coreImplicit, meshResolution, dMesh, shellThickness);

            // Flips every triangle's winding relative to the marching-cubes output; true also
            // negates the vertex normals.
            meshOutline.ReverseOrientation(true);

            return meshOutline;

            // Captures holeSDFs; null parts are skipped, no survivors gives null, one is returned
            // as is, and two or more are wrapped in a min-based union.
            BoundedImplicitFunction3d Combine(params BoundedImplicitFunction3d[] parts)
            {
                var list = new List<BoundedImplicitFunction3d>();
                foreach (var part in parts)
                    if (part != null) list.Add(part);

                if (holeSDFs != null)
                    list.AddRange(holeSDFs);

                if (list.Count == 0) return null;
                if (list.Count == 1) return list[0];
                return new ImplicitUnion3d(list);
            }
        }

        /// <summary>
        /// Finite capped cylinder as a distance function: negative inside, zero on the side wall
        /// and caps, with Center at the middle of its axis segment.
        /// </summary>
        public class ImplicitCylinderSDF : BoundedImplicitFunction3d
        {
            public Vector3d Center { get; }
            public Vector3d Axis { get; } // normalized
            public double Radius { get; }
            public double Height { get; }
            private AxisAlignedBox3d bounds;

            public ImplicitCylinderSDF(Vector3d center, Vector3d axis, double radius, double height)
            {
                Center = center;
                // Normalising here makes the dot product in Value a true axial distance.
                Axis = axis.Normalized;
                Radius = radius;
                Height = height;

                // Compute bounds based on oriented cylinder
                var frame = Quaterniond.FromTo(Vector3d.AxisZ, Axis);
                // The eight corners of the local box (radius by radius by height) are rotated from
                // +Z onto Axis and moved to Center; the box holding them encloses the rotated
                // cylinder.
                var corners = new Vector3d[8];
                int c = 0;
                for (int zi = -1; zi <= 1; zi += 2)
                    for (int ri = -1; ri <= 1; ri += 2)
                        for (int yi = -1; yi <= 1; yi += 2)
                            corners[c++] = frame * new Vector3d(ri * Radius, yi * Radius, zi * Height / 2) + Center;

                bounds = AxisAlignedBox3d.Empty;
                foreach (var corner in corners)
                    bounds.Contain(corner);
            }

            /// <summary>
            /// Example with Radius 2, Height 10: a point 7 along the axis and 3 from it gives
            /// radialDist 1, axialDist 2, value √5 ≈ 2.24; at 1 from the axis, radialDist clamps to
            /// 0 and the value is 2.
            /// </summary>
            public double Value(ref Vector3d pt)
            {
                var delta = pt - Center;
                double axisProj = delta.Dot(Axis);
                // The nearest point on the axis line, so dist is the distance from the axis; points
                // beyond an end add the overshoot once, below, and measure from the cap disc.
                var axisClosest = Center + Axis * axisProj;
                var dist = (pt - axisClosest).Length;

                double radialDist = dist - Radius;
                double axialDist = Math.Abs(axisProj) - Height / 2;

                // Within the axial slab only the radial term is returned, which keeps the correct
                // sign on both sides of the side wall.
                if (axialDist > 0) // outside vertically
                    return Math.Sqrt(Math.Max(radialDist, 0) * Math.Max(radialDist, 0) + axialDist * axialDist); // distance to the cap disc
                else
                    return radialDist; // inside or near
            }

            public AxisAlignedBox3d Bounds() => bounds;
        }
        /// <summary>
        /// Each cylinder is centred on its loop vertex, so half its height lies on each side. With
        /// 10 vertices and 3 holes the indices are round(0), round(3.33), round(6.67) = 0, 3, 7;
        /// the modulo folds an index rounded up to count back to 0. numHoles 0 gives an empty list.
        /// </summary>
        public static List<ImplicitCylinderSDF> CreateDrainCylindersFromLoop(
    List<Vector3d> loopVerts, int numHoles, double radius, double height)
        {
            var holes = new List<ImplicitCylinderSDF>();
            int count = loopVerts.Count;

            // Approx. plane normal using Newell’s method
            Vector3d planeNormal = ComputeNewellNormal(loopVerts);
            // If the normal comes back near zero, as for a degenerate loop, +Z is used instead.
            if (planeNormal.LengthSquared < 1e-6)
                planeNormal = Vector3d.AxisZ; // fallback

            planeNormal.Normalize();

            for (int i = 0; i < numHoles; i++)
            {
                int idx = (int)Math.Round((i / (double)numHoles) * count) % count;
                var center = loopVerts[idx];
                var inward = ComputeInwardDirection(loopVerts, idx, planeNormal);

                var hole = new ImplicitCylinderSDF(center, inward, radius, height);
                holes.Add(hole);
            }

            return holes;
        }

        /// <summary>
        /// Per-edge cross terms sum to twice the projected area along each axis, with direction set
        /// by the winding through the right-hand rule. For the square (0,0),(1,0),(1,1),(0,1) only
        /// the edge (1,1)→(0,1) contributes, z sum 2, giving +Z.
        /// </summary>
        public static Vector3d ComputeNewellNormal(List<Vector3d> verts)
        {
            Vector3d sum = Vector3d.Zero;
            int count = verts.Count;
            for (int i = 0; i < count; i++)
            {
                Vector3d curr = verts[i];
                Vector3d next = verts[(i + 1) % count];
                sum.x += (curr.y - next.y) * (curr.z + next.z);
                sum.y += (curr.z - next.z) * (curr.x + next.x);
                sum.z += (curr.x - next.x) * (curr.y + next.y);
            }
            return sum.Normalized;
        }

        /// <summary>
        /// The tangent is the central difference of the two wrapped neighbours; normal × tangent
        /// points left of travel, which is the interior because the Newell normal follows the
        /// winding, e.g. normal +Z and tangent +X give +Y.
        /// </summary>
        public static Vector3d ComputeInwardDirection(List<Vector3d> loop, int idx, Vector3d planeNormal)
        {
            int prev = (idx - 1 + loop.Count) % loop.Count;
            int next = (idx + 1) % loop.Count;

            var direction = (loop[next] - loop[prev]).Normalized;
            var inward = planeNormal.Cross(direction).Normalized;
            return inward;
        }

        /// <summary>
        /// Every vertex is moved into frame coordinates, matching the local points the lattice
        /// classes test against this box. A positive thickness resets the z range around the local
        /// mid-z; z from 0 to 40 with thickness 60 becomes -10 to 50.
        /// </summary>
        private AxisAlignedBox3d GetLatticeFrameBounds(DMesh3 mesh, Frame3f? frame, double thickness = 0)
        {
            if (!frame.HasValue)
                return mesh.CachedBounds;

            AxisAlignedBox3d localBounds = AxisAlignedBox3d.Empty;

            foreach (int vid in mesh.VertexIndices())
            {
                Vector3d v = mesh.GetVertex(vid);
                Vector3d vLocal = frame.Value.ToFrameP(ref v); // transform to lattice frame

                localBounds.Contain(vLocal); // expand if needed
            }
            if (thickness > 0)
            {
                double centerZ = (localBounds.Min.z + localBounds.Max.z) * 0.5;
                localBounds.Min.z = centerZ - thickness / 2;
                localBounds.Max.z = centerZ + thickness / 2;
            }
            return localBounds;
        }
        /// <summary>
        /// Cell size is the largest dimension over numcells; e.g. MaxDim 100, 128 cells and offset
        /// 2 give cells of about 0.78 and a band of 10. Initialize runs before the SDF is wrapped
        /// and sampled.
        /// </summary>
        private CachingMeshSDFImplicit MeshToImplicitCached(DMesh3 meshIn, int numcells, double desired_offset)
        {
            float offsetdist = (float)Math.Max(desired_offset, meshIn.CachedBounds.MaxDim * 0.1);
            double meshcellsize = meshIn.CachedBounds.MaxDim / numcells;
            DMeshAABBTree3 spatial = new DMeshAABBTree3(meshIn, true);
            CachingMeshSDF meshSDF = new CachingMeshSDF(meshIn, meshcellsize, spatial)
            {
                MaxOffsetDistance = offsetdist
            };
            meshSDF.Initialize();

            return new CachingMeshSDFImplicit(meshSDF);
        }

        /// <summary>
        /// Cube size divides the implicit's own bounds, not the input mesh's; the 5-cube margin
        /// lets surfaces touching the box close instead of being cut open.
        /// </summary>
        private DMesh3 GenerateMeshProRobust(BoundedImplicitFunction3d root, int numcells, DMesh3 meshIn, double distance)
        {
            MarchingCubesPro mc = new MarchingCubesPro();
            mc.Implicit = root;
            mc.Bounds = root.Bounds();
            mc.CubeSize = mc.Bounds.MaxDim / numcells;
            mc.Bounds.Expand(5 * mc.CubeSize);

            // 1. Try expanding from the boundary loop seeds
            var seeds = GetOffsetSeeds(meshIn, distance);
            // A closed input has no boundary loops, so it yields no seeds.
            mc.GenerateContinuation(seeds);

            // 2. If nothing found, fall back to full grid scan
            if (mc.Mesh == null || mc.Mesh.TriangleCount == 0)
                mc.Generate();

            return mc.Mesh;
        }

        /// <summary>
        /// Collects the position of each vertex on each boundary loop, in loop order.
        /// </summary>
        private List<Vector3d> GetOffsetSeeds(DMesh3 mesh, double offset)
        {
            var seeds = new List<Vector3d>();

            MeshBoundaryLoops mbl = new MeshBoundaryLoops(mesh, true);
            var boundaryLoops = mbl.Loops;
            foreach (var loop in boundaryLoops)
            {
                foreach (int vid in loop.Vertices)
                {
                    seeds.Add(mesh.GetVertex(vid));
                }
            }

            return seeds;
        }

        /// <summary>
        /// Sums a·(b×c)/6, the signed volume of the tetrahedron each triangle forms with the
        /// origin; for a closed mesh the total is the enclosed volume, positive when triangles wind
        /// counterclockwise seen from outside.
        /// </summary>
        private double SignedVolume(DMesh3 m)
        {
            double vol = 0;
            foreach (var ti in m.TriangleIndices())
            {
                var tri = m.GetTriangle(ti);
                Vector3d a = m.GetVertex(tri.a), b = m.GetVertex(tri.b), c = m.GetVertex(tri.c);
                vol += Vector3d.Dot(a, Vector3d.Cross(b, c));
            }
            return vol / 6.0;
        }
        /// <summary>
        /// Lattice of vertical cylinders on a grid in frame space. It is negative inside the struts,
        /// so the caller carves them out of the cavity and they stay solid.
        /// </summary>
        private class VerticalCylinderWallImplicit : BoundedImplicitFunction3d
        {
            /// <summary>
            /// In frame coordinates when a frame is given, because Value tests the transformed
            /// point against it.
            /// </summary>
            private AxisAlignedBox3d bounds;
            private double spacing,
                radius;
            Frame3f? latticeFrame;

            double crossCylinderRadius;
            bool addCrossCylinders;
            public VerticalCylinderWallImplicit(AxisAlignedBox3d bounds, double spacing, double radius, Frame3f? latticeFrame, double crossCylinderRadius = 0, bool addCrossCylinders = false)
            {
                this.bounds = bounds;
                this.spacing = spacing;
                this.radius = radius;
                this.latticeFrame = latticeFrame;
                this.crossCylinderRadius = crossCylinderRadius;
                this.addCrossCylinders = addCrossCylinders;

            }

            /// <summary>
            /// Cost grows with grid nodes: a 100 by 100 box at spacing 10 checks 11 × 11 = 121
            /// posts per sample, and spacing must be positive for the loops to end.
            /// </summary>
            public double Value(ref Vector3d pt)
            {
                var localPt = latticeFrame.HasValue ? latticeFrame.Value.ToFrameP(ref pt) : pt;

                if (!bounds.Contains(localPt))
                    return 1;

                double minSDF = double.MaxValue;

                // Nodes start at the box minimum and include the maximum only when it lands on a
                // step.
                for (double x = bounds.Min.x; x <= bounds.Max.x; x += spacing)
                {
                    for (double y = bounds.Min.y; y <= bounds.Max.y; y += spacing)
                    {
                        double dx = localPt.x - x;
                        double dy = localPt.y - y;
                        double dist = Math.Sqrt(dx * dx + dy * dy) - radius;

                        // The cross bars are infinite lines along X and Y through each node at
                        // local z = 0 only, forming a single horizontal layer.
                        if (addCrossCylinders && crossCylinderRadius > 0)
                        {
                            // X cylinder component
                            double dz1 = Math.Sqrt(Math.Pow(localPt.y - y, 2) + Math.Pow(localPt.z, 2)) - crossCylinderRadius;
                            double dz2 = Math.Sqrt(Math.Pow(localPt.x - x, 2) + Math.Pow(localPt.z, 2)) - crossCylinderRadius;
                            dist = Math.Min(dist, Math.Min(dz1, dz2));
                        }


                        if (dist < minSDF)
                            minSDF = dist;
                    }
                }

                // Negative inside the struts, so the union in the caller treats them as the region
                // to subtract.
                return minSDF;
            }

            public AxisAlignedBox3d Bounds() => bounds;
        }
        /// <summary>
        /// Square posts of half-width halfWidth, which receives latticeRadius, on the same grid and
        /// with the same optional cross bars.
        /// </summary>
        private class CubeWallImplicit : BoundedImplicitFunction3d
        {
            private AxisAlignedBox3d bounds;
            private double spacing,
                halfWidth;
                
                
            private double cylinderRadius;

            Frame3f? latticeFrame;
            bool addCrossCylinders;
            public CubeWallImplicit(AxisAlignedBox3d bounds, double spacing, double halfWidth, Frame3f? latticeFrame, double cylinderRadius = 0, bool addCrossCylinders = false)
            {
                this.bounds = bounds;
                this.spacing = spacing;
                this.halfWidth = halfWidth;
                this.latticeFrame = latticeFrame;
                this.cylinderRadius = cylinderRadius;
                this.addCrossCylinders = addCrossCylinders;
            }


            public double Value(ref Vector3d pt)
            {
                var localPt = latticeFrame.HasValue ? latticeFrame.Value.ToFrameP(ref pt) : pt;

                if (!bounds.Contains(localPt))
                    return 1;

                double minSDF = double.MaxValue;

                for (double x = bounds.Min.x; x <= bounds.Max.x; x += spacing)
                {
                    for (double y = bounds.Min.y; y <= bounds.Max.y; y += spacing)
                    {
                        double dx = Math.Abs(localPt.x - x) - halfWidth;
                        double dy = Math.Abs(localPt.y - y) - halfWidth;

                        // The larger per-axis excess is the Chebyshev box distance, exact inside
                        // and on faces but low off a corner; halfWidth 1 and offset (3, 0.5) give
                        // dx 2, dy -0.5, value 2.
                        double dist = Math.Max(dx, dy);

                        if (addCrossCylinders && cylinderRadius > 0)
                        {
                            // X cylinder component
                            double dist1 = Math.Sqrt(Math.Pow(localPt.y - y, 2) + Math.Pow(localPt.z, 2)) - cylinderRadius;

                            // Y cylinder component
                            double dist2 = Math.Sqrt(Math.Pow(localPt.x - x, 2) + Math.Pow(localPt.z, 2)) - cylinderRadius;

                            dist = Math.Min(dist, Math.Min(dist1, dist2));
                        }


                        if (dist < minSDF)
                            minSDF = dist;
                    }
                }

                return minSDF;
            }

            public AxisAlignedBox3d Bounds() => bounds;
        }

        /// <summary>
        /// Rows are spacing·√3/2 apart and alternate rows shift half a spacing, so neighbouring
        /// centres in adjacent rows are spacing apart.
        /// </summary>
        private class HexPrismWallImplicit : BoundedImplicitFunction3d
        {
            private AxisAlignedBox3d bounds;
            private double spacing,

                hexRadius;

            private double cylinderRadius;
            Frame3f? latticeFrame;
            bool addCrossCylinders;
            public HexPrismWallImplicit(AxisAlignedBox3d bounds, double spacing, double hexRadius, Frame3f? latticeFrame, double cylinderRadius = 0, bool addCrossCylinders = false)
            {
                this.bounds = bounds;
                this.spacing = spacing;
                this.hexRadius = hexRadius;
                this.latticeFrame = latticeFrame;
                this.cylinderRadius = cylinderRadius;
                this.addCrossCylinders = addCrossCylinders;
            }


            /// <summary>
            /// Hexagon with flat top and bottom: r is the apothem, so (0, r) gives 0 and the
            /// corners lie on the x axis at 2r/√3; folding into the first quadrant lets two planes
            /// cover all six sides.
            /// </summary>
            private double HexSDF(double x, double y, double r)
            {
                const double sqrt3 = 1.7320508075688772;
                x = Math.Abs(x);
                y = Math.Abs(y);
                return Math.Max((sqrt3 * x + y) * 0.5, y) - r;
            }

            public double Value(ref Vector3d pt)
            {
                var localPt = latticeFrame.HasValue ? latticeFrame.Value.ToFrameP(ref pt) : pt;

                if (!bounds.Contains(localPt))
                    return 1;

                double minSDF = double.MaxValue;

                for (double x = bounds.Min.x; x <= bounds.Max.x; x += spacing)
                {
                    for (double y = bounds.Min.y; y <= bounds.Max.y; y += spacing * Math.Sqrt(3) / 2)
                    {
                        // Parity comes from truncating the row's distance from the box minimum by
                        // the row step; spacing 10 gives step about 8.66, row 0 unshifted, row 1
                        // shifted by 5.
                        double offset = ((int)((y - bounds.Min.y) / (spacing * Math.Sqrt(3) / 2)) % 2 == 0) ? 0 : spacing / 2;
                        double dx = localPt.x - (x + offset);
                        double dy = localPt.y - y;

                        double dist = HexSDF(dx, dy, hexRadius);

                        // The Y-direction bar passes through the shifted centre, while the
                        // X-direction bar depends only on the row's y.
                        if (addCrossCylinders && cylinderRadius > 0)
                        {
                            // X cylinder component
                            double dist1 = Math.Sqrt(Math.Pow(localPt.y - y, 2) + Math.Pow(localPt.z, 2)) - cylinderRadius;

                            // Y cylinder component
                            double dist2 = Math.Sqrt(Math.Pow(localPt.x - (x + offset), 2) + Math.Pow(localPt.z, 2)) - cylinderRadius;

                            dist = Math.Min(dist, Math.Min(dist1, dist2));
                        }

                        if (dist < minSDF)
                            minSDF = dist;
                    }
                }

                return minSDF;
            }

            public AxisAlignedBox3d Bounds() => bounds;
        }


        /// <summary>
        /// Minimum of the parts' values, with bounds enclosing each part's box; Combine builds it
        /// only with two or more parts.
        /// </summary>
        private class ImplicitUnion3d : BoundedImplicitFunction3d
        {
            private List<BoundedImplicitFunction3d> parts;
            private AxisAlignedBox3d bounds = AxisAlignedBox3d.Empty;

            public ImplicitUnion3d(List<BoundedImplicitFunction3d> parts)
            {
                this.parts = parts;
                foreach (var part in parts)
                {
                    var bb = part.Bounds();
                    bounds.Contain(bb);
                }
            }

            /// <summary>
            /// An empty part list returns double.MaxValue, outside everywhere.
            /// </summary>
            public double Value(ref Vector3d pt)
            {
                double minVal = double.MaxValue;
                foreach (var part in parts)
                {
                    double val = part.Value(ref pt);
                    if (val < minVal) minVal = val;
                }

                return minVal;
            }

            public AxisAlignedBox3d Bounds() => bounds;
        }
    }
}
