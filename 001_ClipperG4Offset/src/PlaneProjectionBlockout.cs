using System;
using System.Collections.Generic;
using System.Linq;
using g4;

/// <summary>
/// Alternative blockout method: Direct projection example
/// </summary>
public static class PlaneProjectionBlockout
{
    /// <summary>
    /// Builds a point cloud, not a closed surface: rays are cast from a grid on a plane beyond the
    /// mesh back along the direction, and each first hit becomes a vertex with no triangles.
    /// </summary>
    public static DMesh3 CreatePlaneProjectionBlockout(
        DMesh3 inputMesh,
        Vector3d blockoutDirection,
        double planeDistance = 20.0,
        double gridSpacing = 1.5,
        int maxGridSize = 256)
    {
        // Validate parameters
        if (gridSpacing < 0.1) gridSpacing = 0.1; // Prevent division by zero
        
        // Normalize direction
        blockoutDirection = blockoutDirection.Normalized;
        
        // Get mesh bounds
        AxisAlignedBox3d bounds = inputMesh.CachedBounds;
        
        // Create coordinate system on plane (in mesh space)
        Vector3d xAxis = Vector3d.AxisX;
        // Near-parallel axes would give a degenerate cross product, so the helper axis switches to
        // Y when the direction is within about 8 degrees of X.
        if (Math.Abs(blockoutDirection.Dot(xAxis)) > 0.99)
            xAxis = Vector3d.AxisY;
        
        // Two cross products give an orthonormal frame with blockoutDirection as normal; the
        // second re-derives xAxis so it is exactly perpendicular.
        Vector3d yAxis = blockoutDirection.Cross(xAxis).Normalized;
        xAxis = yAxis.Cross(blockoutDirection).Normalized;
        
        // Calculate mesh projection bounds along the plane coordinate system
        double minX = double.MaxValue, maxX = double.MinValue;
        double minY = double.MaxValue, maxY = double.MinValue;
        
        // Project all bounding box corners to plane coordinate system
        for (int i = 0; i < 8; i++)
        {
            // Each bit of i selects min or max on one axis, so i from 0 to 7 visits all eight box
            // corners.
            Vector3d corner = new Vector3d(
                (i & 1) != 0 ? bounds.Min.x : bounds.Max.x,
                (i & 2) != 0 ? bounds.Min.y : bounds.Max.y,
                (i & 4) != 0 ? bounds.Min.z : bounds.Max.z
            );
            
            double x = corner.Dot(xAxis);
            double y = corner.Dot(yAxis);
            
            // Extents of the projected box corners bound the mesh's projection, since the box
            // contains the mesh.
            if (x < minX) minX = x;
            if (x > maxX) maxX = x;
            if (y < minY) minY = y;
            if (y > maxY) maxY = y;
        }
        
        // Calculate required grid size based on mesh extent
        double width = maxX - minX;
        double height = maxY - minY;
        
        // Limit grid count to avoid excessive computation and memory usage
        int nx = Math.Min(maxGridSize, Math.Max(1, (int)Math.Ceiling(width / gridSpacing)));
        // Cells are capped at maxGridSize per axis, so a large mesh is only partly covered.
        // Example: width 600 at spacing 1.5 needs 400 cells but gets 256, covering 384.
        int ny = Math.Min(maxGridSize, Math.Max(1, (int)Math.Ceiling(height / gridSpacing)));

        // Plane origin (aligned in mesh space)
        Vector3d meshCenter = bounds.Center;
        // The in-plane offset comes from the projected min corner and the out-of-plane part from
        // the center, pushed planeDistance plus 5 beyond it along the direction.
        Vector3d planeOrigin = xAxis * minX + yAxis * minY + 
                               (meshCenter - meshCenter.ProjectToPlane(blockoutDirection, Vector3d.Zero)) +
                               blockoutDirection * (planeDistance + 5.0);
        
        // Cast rays from the plane grid back towards the mesh
        List<Vector3d> hitPoints = new List<Vector3d>();
        
        for (int i = 0; i < nx; i++)
        {
            for (int j = 0; j < ny; j++)
            {
                Vector3d planePoint = i * xAxis * gridSpacing + j * yAxis * gridSpacing;
                Vector3d rayStart = planeOrigin + planePoint;
                // Rays travel against blockoutDirection, back toward the mesh from the offset
                // plane.
                Ray3d ray = new Ray3d(rayStart, -blockoutDirection);
                
                // Perform ray-mesh intersection test
                int triHit = MeshQueries.FindHitTriangle_LinearSearch(inputMesh, ray);
                
                // A negative index means no triangle was hit; the ray is skipped.
                if (triHit >= 0)
                {
                    IntrRay3Triangle3 hit = MeshQueries.TriangleIntersection(inputMesh, triHit, ray);
                    // Only single-point hits give a usable ray parameter.
                    if (hit != null && hit.Type == IntersectionType.Point)
                    {
                        Vector3d hitPoint = ray.PointAt(hit.RayParameter);
                        hitPoints.Add(hitPoint);
                    }
                }
            }
        }
        
        // Create blockout mesh from the hit points
        DMesh3 blockoutMesh = new DMesh3(true, false, false, false);
        
        // Add all hit points to mesh
        foreach (Vector3d point in hitPoints)
        {
            // Vertices only; the result has no triangles, so its TriangleCount is zero.
            blockoutMesh.AppendVertex(point);
        }
        
        return blockoutMesh;
    }
}

public static class Vector3dExtensions
{
    /// <summary>
    /// Removes the component along normal measured from planeOrigin; normal must be unit length for
    /// the result to lie on the plane.
    /// </summary>
    public static Vector3d ProjectToPlane(this Vector3d point, Vector3d normal, Vector3d planeOrigin)
    {
        Vector3d v = point - planeOrigin;
        double dist = v.Dot(normal);
        return point - normal * dist;
    }
}
