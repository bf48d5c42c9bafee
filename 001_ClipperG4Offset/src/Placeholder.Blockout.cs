// Placeholder: DirectionalBlockoutImplicit and HeightWrapBlockout (issue "Implicit surfaces") are still to be written.
using System;
using g4;

public class DirectionalBlockoutImplicit : BoundedImplicitFunction3d
{
    public DirectionalBlockoutImplicit(DMesh3 mesh, Vector3d direction, int gridResolution) { }
    public double Value(ref Vector3d pt) => throw new NotImplementedException("implicit issue");
    public AxisAlignedBox3d Bounds() => throw new NotImplementedException("implicit issue");
}

public class HeightWrapBlockout
{
    public HeightWrapBlockout(DMesh3 mesh, Vector3d direction, int resolution) { }
    public DMesh3 WrappedMesh => throw new NotImplementedException("implicit issue");
}
