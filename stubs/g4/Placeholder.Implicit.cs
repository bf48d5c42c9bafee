// Placeholder: the implicit-surface members (issue "Implicit surfaces") are still to be written.
using System;
using System.Collections.Generic;
using g4;

namespace g4
{
    public interface BoundedImplicitFunction3d { double Value(ref Vector3d pt); AxisAlignedBox3d Bounds(); }
    public class ImplicitOffset3d : BoundedImplicitFunction3d
    {
        public BoundedImplicitFunction3d A; public double Offset;
        public double Value(ref Vector3d pt) => throw new NotImplementedException("implicit issue");
        public AxisAlignedBox3d Bounds() => throw new NotImplementedException("implicit issue");
    }
    public class ImplicitUnion3d : BoundedImplicitFunction3d
    {
        public BoundedImplicitFunction3d A, B;
        public double Value(ref Vector3d pt) => throw new NotImplementedException("implicit issue");
        public AxisAlignedBox3d Bounds() => throw new NotImplementedException("implicit issue");
    }
    public class ImplicitDifference3d : BoundedImplicitFunction3d
    {
        public BoundedImplicitFunction3d A, B;
        public double Value(ref Vector3d pt) => throw new NotImplementedException("implicit issue");
        public AxisAlignedBox3d Bounds() => throw new NotImplementedException("implicit issue");
    }
    public class CachingMeshSDF
    {
        public float MaxOffsetDistance;
        public CachingMeshSDF(DMesh3 mesh, double cellSize, DMeshAABBTree3 spatial) { }
        public void Initialize() => throw new NotImplementedException("implicit issue");
    }
    public class CachingMeshSDFImplicit : BoundedImplicitFunction3d
    {
        public CachingMeshSDFImplicit(CachingMeshSDF sdf) { }
        public double Value(ref Vector3d pt) => throw new NotImplementedException("implicit issue");
        public AxisAlignedBox3d Bounds() => throw new NotImplementedException("implicit issue");
    }
    public class DenseGrid3f { }
    public class MeshSignedDistanceGrid
    {
        public MeshSignedDistanceGrid(DMesh3 mesh, double cellSize) { }
        public int ExactBandWidth; public double NarrowBandMaxDistance; public float CellSize;
        public void Compute() => throw new NotImplementedException("implicit issue");
        public DenseGrid3f Grid => throw new NotImplementedException("implicit issue");
        public Vector3f GridOrigin => throw new NotImplementedException("implicit issue");
    }
    public class DenseGridTrilinearImplicit : BoundedImplicitFunction3d
    {
        public DenseGridTrilinearImplicit(DenseGrid3f grid, Vector3d gridOrigin, double cellSize) { }
        public double Value(ref Vector3d pt) => throw new NotImplementedException("implicit issue");
        public AxisAlignedBox3d Bounds() => throw new NotImplementedException("implicit issue");
    }
    public class MarchingCubes
    {
        public enum RootfindingModes { SingleLerp, LerpSteps }
        public BoundedImplicitFunction3d Implicit; public AxisAlignedBox3d Bounds; public double CubeSize;
        public RootfindingModes RootMode; public int RootModeSteps; public DMesh3 Mesh;
        public void Generate() => throw new NotImplementedException("implicit issue");
    }
}

namespace gs
{
    public class MarchingCubesPro
    {
        public BoundedImplicitFunction3d Implicit; public AxisAlignedBox3d Bounds; public double CubeSize; public DMesh3 Mesh;
        public void Generate() => throw new NotImplementedException("implicit issue");
        public void GenerateContinuation(IEnumerable<Vector3d> seeds) => throw new NotImplementedException("implicit issue");
    }
}
