/*
 * Cleans a mesh in place in three stages. First it collapses edges shorter than 0.15·el, for up to
 * three passes. Then it deletes triangles with area below 0.02·el² and any connected component
 * with fewer than six triangles. Finally it runs five remesh passes that are projected back onto a
 * copy of the cleaned shape, then compacts indices and recomputes normals. For example, with el =
 * 2 the thresholds are edges under 0.3 and areas under 0.08.
 */
using g4;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClipperG4Offset
{
    public class MeshCleanUp
    {
        public void CleanupSliversAndFloaters(DMesh3 m, double el)
        {
            double tinyEdge = 0.15 * el;
            double tinyArea = 0.02 * el * el;
            int minIsland = 6;

            // 1) collapse tiny edges a few passes
            for (int pass = 0; pass < 3; ++pass)
            {
                bool changed = false;
                // The edge list is copied first because each collapse deletes edges while the loop
                // is running.
                foreach (int eid in new List<int>(m.EdgeIndices()))
                {
                    // An earlier collapse in the same pass may already have removed this edge.
                    if (!m.IsEdge(eid)) continue;
                    Index2i ev = m.GetEdgeV(eid);
                    Vector3d a = m.GetVertex(ev.a), b = m.GetVertex(ev.b);
                    if (a.Distance(b) < tinyEdge)
                    {
                        DMesh3.EdgeCollapseInfo info;
                        if (m.CollapseEdge(ev.a, ev.b, out info) == MeshResult.Ok) changed = true;
                    }
                }
                // A pass that collapses nothing ends the loop before the third pass.
                if (!changed) break;
            }

            // 2) kill tiny triangles and tiny islands
            var tinyTriIds = new List<int>();
            foreach (int t in m.TriangleIndices())
            {
                if (!m.IsTriangle(t)) continue;
                if (m.GetTriArea(t) < tinyArea) tinyTriIds.Add(t);
            }
            if (tinyTriIds.Count > 0)
            {
                var ed = new MeshEditor(m);
                // Removal happens after the scan so the triangle enumeration is not changed while
                // it is being read.
                ed.RemoveTriangles(tinyTriIds, true);
            }

            var cc = new MeshConnectedComponents(m);
            cc.FindConnectedT();
            foreach (var comp in cc.Components)
            {
                if (comp.Indices.Count() < minIsland)
                {
                    var ed2 = new MeshEditor(m);
                    ed2.RemoveTriangles(comp.Indices, true);
                }
            }

            // 3) small remesh pass to normalize edge lengths and smooth needles
            var orig = new DMesh3(m);
            var rem = new Remesher(m)
            {
                MaxEdgeLength = el,           // keep edge length controlled
                SmoothSpeedT = 0.25,         // gentle smoothing
                EdgeFlipTolerance = 0.0
            };
            // The projection target is the copy made just before remeshing, so vertices are pulled
            // back toward the cleaned surface rather than the raw input.
            rem.SetProjectionTarget(new MeshProjectionTarget(orig));

            for (int i = 0; i < 5; ++i) rem.BasicRemeshPass();

            // Compacting closes the index gaps left by the collapses and deletions before normals
            // are computed.
            m.CompactInPlace(false);
            MeshNormals.QuickCompute(m);
        }

    }

}
