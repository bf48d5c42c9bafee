using System;
using System.Collections.Generic;
using System.Linq;
using g4;

public static class BoundaryZipperBridger
{
    public sealed class Options
    {
        /// <summary>Triangles considered base (use BaseFinder result or your own set).</summary>
        public HashSet<int> BaseTriangles { get; set; }
        /// <summary>Seam remesh target edge length (world units) — choose ≈ lattice/kiss-spacing.</summary>
        public double TargetEdgeLength { get; set; } = 0.3;
        /// <summary>Remesh smoothing iterations.</summary>
        public int RemeshIters { get; set; } = 16;
        /// <summary>Merge dominantly along both largest loops (vs. keep both boundaries).</summary>
        public bool PickTwoLargest { get; set; } = true;
        /// <summary>Alignment sampling for rotation/direction search.</summary>
        public int AlignSampleCount { get; set; } = 64;
        /// <summary>DP penalties: small per-step cost to reduce jaggy, slight preference away from diagonal.</summary>
        public double StepPenalty { get; set; } = 0.05;
        public double DiagBias { get; set; } = -0.02;
        /// <summary>Optional: DP budget guard (match count ≈ O(n*m)). Use to protect large meshes.</summary>
        public int MaxDP { get; set; } = 4000;
        /// <summary>Extend seam remeshing by this many 1-rings beyond the bridge triangles.</summary>
        public int ExtendRemeshRings { get; set; } = 4;
        /// <summary>Vertical offset for bridge zipping (in world units, 0 = no offset).</summary>
        public double BridgeVerticalOffset { get; set; } = 0.5;
    }

    /// <summary>
    /// Returns both loops rotated so the closest pair of vertices (squared distance, full n*m
    /// search) sits at index 0 of each. On a tie the first pair found wins.
    /// </summary>
    private static (int[] A, int[] B) ReanchorLoopsByNearestPair(DMesh3 mesh, int[] loopA, int[] loopB)
    {
        var a = loopA.Select(mesh.GetVertex).ToArray();
        var b = loopB.Select(mesh.GetVertex).ToArray();
        double best = double.MaxValue; int bi = 0, bj = 0;
        
        for (int i = 0; i < a.Length; i++)
        {
            for (int j = 0; j < b.Length; j++)
            {
                double d = a[i].DistanceSquared(b[j]);
                if (d < best) { best = d; bi = i; bj = j; }
            }
        }
        
        // Rotate arrays so the closest vertices are aligned at index 0
        int[] reAnchoredA = RotateRight(loopA, loopA.Length - bi);
        int[] reAnchoredB = RotateRight(loopB, loopB.Length - bj);
        
        return (reAnchoredA, reAnchoredB);
    }

    /// <summary>
    /// Each ring adds every triangle that shares a vertex with the current set, so the set grows by
    /// one vertex 1-ring per iteration. Negative ring counts act as zero.
    /// </summary>
    private static void GrowRegionByVertexOneRing(DMesh3 mesh, HashSet<int> triSet, int rings)
    {
        rings = Math.Max(0, rings);
        for (int r = 0; r < rings; r++)
        {
            // gather triangles around the vertices of the current set
            var verts = new HashSet<int>();
            foreach (int t in triSet)
            {
                // Ids that are no longer triangles are skipped, so stale ids left in the set do no
                // harm.
                if (!mesh.IsTriangle(t)) continue;
                var tri = mesh.GetTriangle(t);
                foreach(int v in new []{tri.a, tri.b, tri.c}) 
                    foreach (int tv in mesh.VtxTrianglesItr(v)) 
                        if (tv>=0) verts.Add(tv);
                
            }
            // add incident tris of those vertices
            foreach (int tv in verts) triSet.Add(tv);
        }
    }

    private static void AddIncident(DMesh3 mesh, int[] ring, HashSet<int> triSet)
    {
        foreach (int v in ring) 
            foreach (int t in mesh.VtxTrianglesItr(v)) 
                triSet.Add(t);
    }

    private static double LoopPerimeter(DMesh3 m, EdgeLoop lp)
    {
        double p=0.0; var vi=lp.Vertices;
        for(int i=0;i<vi.Length;i++){ var a=m.GetVertex(vi[i]); var b=m.GetVertex(vi[(i+1)%vi.Length]); p+=(b-a).Length; }
        return p;
    }

    /// <summary>
    /// This is Newell's method, so it tolerates non-planar loops. A degenerate loop (all points
    /// collinear or coincident) returns the zero vector rather than NaN.
    /// </summary>
    private static Vector3d LoopNormal(DMesh3 m, EdgeLoop lp)
    {
        var v = lp.Vertices.Select(m.GetVertex).ToArray();
        Vector3d n = Vector3d.Zero;
        for (int i=0;i<v.Length;i++)
        {
            var a = v[i]; var b= v[(i+1)%v.Length];
            n.x += (a.y-b.y)*(a.z+b.z);
            n.y += (a.z-b.z)*(a.x+b.x);
            n.z += (a.x-b.x)*(a.y+b.y);
        }
        if (n.LengthSquared>0) n.Normalize();
        return n;
    }

    /// <summary>
    /// Returns b, possibly reversed, rotated to best line up with a. The score pairs sample i of a
    /// with index floor(i*nb/n)+r of b, so loops of different lengths are compared proportionally.
    /// </summary>
    private static int[] BestRotateReverseToMatch(DMesh3 m,
                                                  int[] a, int[] b,
                                                  int sampleCount)
    {
        // Try two directions
        var bRev = b.Reverse().ToArray();
        int n = a.Length, nb = b.Length;
        var pa = a.Select(m.GetVertex).ToArray();
        var pFwd = b.Select(m.GetVertex).ToArray();
        var pRev = bRev.Select(m.GetVertex).ToArray();

        // Sample indices along A
        int S = Math.Max(8, Math.Min(sampleCount, Math.Min(n, nb)));
        var sampleIdx = EvenlySpaced(n, S);

        // Try all rotations of B in both directions, keep the lowest sum of paired sample distances
        var best = (score: double.MaxValue, rot: 0, rev: false);
        for(int r=0;r<nb;r++){
            double sum=0;
            for(int s=0;s<S;s++){
                int i=sampleIdx[s]; int j=(r + (int)Math.Floor(i*(nb/(double)n)))%nb;
                sum+=pa[i].Distance(pFwd[j]);
            }
            // The strict less-than means the forward direction wins ties against the reverse
            // direction.
            if (sum<best.score) best=(sum, r, false);
        }
        for(int r=0;r<nb;r++){
            double sum=0;
            for(int s=0;s<S;s++){
                int i=sampleIdx[s]; int j=(r + (int)Math.Floor(i*(nb/(double)n)))%nb;
                sum+=pa[i].Distance(pRev[j]);
            }
            if (sum<best.score) best=(sum, r, true);
        }
        return RotateRight(best.rev ? bRev : b, -best.rot);
    }

    /// <summary>
    /// The element at i moves to i+shift. Negative or oversized shifts wrap modulo n, and an empty
    /// array returns a new empty array.
    /// </summary>
    private static int[] RotateRight(int[] arr, int shift)
    {
        int n=arr.Length; if (n==0) return arr.ToArray();
        shift%=n; if (shift<0) shift+=n;
        var outArr=new int[n];
        for(int i=0;i<n;i++) outArr[(i+shift)%n]=arr[i];
        return outArr;
    }

    private static int[] EvenlySpaced(int n, int k)
    {
        var res=new int[k];
        for(int i=0;i<k;i++) res[i] = (int)Math.Floor(i*(n/(double)k));
        return res;
    }
}
