using Clipper2Lib;
using g4;

namespace ClipperG4Offset
{
    /// <summary>
    /// Builds a capped cone or cylinder, then remeshes it so its edge lengths come close to a fixed
    /// resolution.
    /// </summary>
    public class CreateCylinder
    {
        //more cylindrically symmetric surface
        public DMesh3 MakeCappedCylinder(double baseRadius, double topRadius, double height, bool bNoSharedVertices, int nSlices = 16, bool bHole = false)
        {
            var mesh = new DMesh3(true, false, false, true);

            CappedCylinderGenerator cylgen = new CappedCylinderGenerator();
            cylgen.NoSharedVertices = bNoSharedVertices;
            cylgen.Slices = nSlices;
            cylgen.BaseRadius = (float)baseRadius;
            cylgen.TopRadius = (float)topRadius;
            cylgen.Height = (float)height;
            // For a hole the winding is generated clockwise, and ReverseOrientation then flips
            // every triangle. A hole therefore always faces the opposite way from a solid with the
            // same inputs.
            cylgen.Clockwise = bHole; 

            cylgen.Generate();
            cylgen.MakeMesh(mesh);

            mesh.ReverseOrientation(true);
            if (bHole)
            {
                mesh.RemoveTriangle(0);
            }
            // Throws right away if generation, reversal or removal left the mesh invalid.
            mesh.CheckValidity(false, FailMode.Throw);

            AxisAlignedBox3d bounds = mesh.CachedBounds;

            //then force certain edges to snap to the cylinder wall
            //similar procedure to heal mesh, but use target to heal mesh, and keep target to snap back.

            DMesh3 targetMesh = new DMesh3(mesh, false, true, true, true);
            targetMesh.CheckValidity(false, FailMode.Throw);
            DMeshAABBTree3 spatial = new DMeshAABBTree3(targetMesh);
            spatial.Build();
            MeshProjectionTarget target = new MeshProjectionTarget()
            {
                Mesh = targetMesh,
                Spatial = spatial
            };
            // find edges that we want to preserve through remeshing
            MeshConstraints cons = new MeshConstraints();
            EdgeRefineFlags useFlags = EdgeRefineFlags.NoFlip;
            foreach (int eid in mesh.EdgeIndices())
            {
                double op = MeshUtil.OpeningAngleD(mesh, eid);
                // Edges with an opening angle above 30 degrees, such as the cap rims, are kept
                // from flipping and their endpoints are pinned. Endpoints above the bounds' centre
                // y get set 1 and the rest set 2, so only fixed vertices in the same set may
                // collapse together.
                if (op > 30)
                { //if the opening angle formed by the edge is greater than thirty degrees, snap tpo the cylindrical shape.
                    cons.SetOrUpdateEdgeConstraint(eid, new EdgeConstraint(useFlags));
                    Index2i ev = mesh.GetEdgeV(eid);

                    //want to keep them along the cylindrical edge, so I added this vertex fix. 
                    int useSetID1 = mesh.GetVertex(ev[0]).y > bounds.Center.y ? 1 : 2;
                    int useSetID2 = mesh.GetVertex(ev[1]).y > bounds.Center.y ? 1 : 2;

                    cons.SetOrUpdateVertexConstraint(ev[0], new VertexConstraint(true, useSetID1));
                    cons.SetOrUpdateVertexConstraint(ev[1], new VertexConstraint(true, useSetID2));

                }
            }

            Remesher r = new Remesher(mesh);
            r.Precompute();
            r.SetExternalConstraints(cons);
            r.SetProjectionTarget(target);            

            // This keeps edge lengths between 0.25 and 0.5.
            double dMeshResolution = 0.5;
            r.EnableFlips = r.EnableSplits = r.EnableCollapses = true;
            r.MinEdgeLength = 0.5 * dMeshResolution;
            r.MaxEdgeLength = 1 * dMeshResolution;
            r.EnableSmoothing = true;
            r.SmoothSpeedT = 0.50;
            r.AllowCollapseFixedVertsWithSameSetID = true;

            // Runs 20 passes and checks validity after each. Any exception ends the loop, and the
            // mesh is returned as the last completed pass left it.
            try
            {
                for (int ri = 0; ri < 20; ++ri)
                {
                    r.BasicRemeshPass();
                    mesh.CheckValidity(false, FailMode.Throw);
                }
            }
            catch { 
                //refine fails 
            }

            return mesh;
        }
    }
}
