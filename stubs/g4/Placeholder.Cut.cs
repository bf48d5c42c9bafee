// Placeholder: the cutting members (issue "Mesh cutting and stitching") are still to be written.
using System;

namespace g4
{
    public class MeshMeshCut
    {
        public DMesh3 Target, CutMesh;
        public double VertexSnapTol;
        public void Compute() => throw new NotImplementedException("cutting issue");
        public void RemoveContained() => throw new NotImplementedException("cutting issue");
    }
    public class MeshPlaneCut
    {
        public DMesh3 Mesh;
        public MeshPlaneCut(DMesh3 mesh, Vector3d origin, Vector3d normal) { }
        public void Cut() => throw new NotImplementedException("cutting issue");
    }
}
