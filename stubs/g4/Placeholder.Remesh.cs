// Placeholder: the remeshing members (issue "Remeshing in the geometry stand-in") are still to be written.
using System;
using System.Collections.Generic;

namespace g4
{
    [Flags] public enum EdgeRefineFlags { NoConstraint = 0, NoFlip = 1, NoSplit = 2, NoCollapse = 4 }
    public struct EdgeConstraint { public EdgeConstraint(EdgeRefineFlags rflags) { } }
    public struct VertexConstraint { public VertexConstraint(bool isFixed, int setID = -1) { } }
    public class MeshConstraints
    {
        public void SetOrUpdateEdgeConstraint(int eid, EdgeConstraint ec) => throw new NotImplementedException("remeshing issue");
        public void SetOrUpdateVertexConstraint(int vid, VertexConstraint vc) => throw new NotImplementedException("remeshing issue");
    }
    public class DMeshAABBTree3
    {
        public DMeshAABBTree3(DMesh3 m, bool autoBuild = false) { }
        public void Build() => throw new NotImplementedException("remeshing issue");
    }
    public class MeshProjectionTarget
    {
        public MeshProjectionTarget() { }
        public MeshProjectionTarget(DMesh3 mesh) { }
        public DMesh3 Mesh { get; set; }
        public DMeshAABBTree3 Spatial { get; set; }
    }
    public class Remesher
    {
        public Remesher(DMesh3 m) { }
        public bool EnableFlips, EnableCollapses, EnableSplits, EnableSmoothing, PreventNormalFlips, AllowCollapseFixedVertsWithSameSetID;
        public double MinEdgeLength, MaxEdgeLength, SmoothSpeedT;
        public double EdgeFlipTolerance { get; set; }
        public void SetTargetEdgeLength(double fLength) => throw new NotImplementedException("remeshing issue");
        public void SetProjectionTarget(MeshProjectionTarget target) => throw new NotImplementedException("remeshing issue");
        public void SetExternalConstraints(MeshConstraints cons) => throw new NotImplementedException("remeshing issue");
        public void Precompute() => throw new NotImplementedException("remeshing issue");
        public void BasicRemeshPass() => throw new NotImplementedException("remeshing issue");
    }
    public class RegionRemesher : Remesher
    {
        public RegionRemesher(DMesh3 mesh, IEnumerable<int> regionTris) : base(mesh) { }
        public void BackPropropagate() => throw new NotImplementedException("remeshing issue");
    }
}
