using g4;
using System.Collections.Generic;
using System.Linq;

namespace ClipperG4Offset
{
    /// <summary>
    /// Helpers that build meshes by adding to them and by copying whole meshes.
    /// </summary>
    public static class MeshUtils
    {
        /// <summary>
        /// Creates a new empty mesh.
        /// </summary>
        public static DMesh3 CreateEmptyMesh()
        {
            return new DMesh3(); // already allows AppendVertex and AppendTriangle
        }

        /// <summary>
        /// Appends new vertices to the given mesh.
        /// Returns an array of new vertex indices.
        /// </summary>
        public static int[] AppendVertices(DMesh3 mesh, IEnumerable<Vector3d> positions)
        {
            var newIndices = new List<int>();
            foreach (var pos in positions)
            {
                newIndices.Add(mesh.AppendVertex(pos));
            }
            return newIndices.ToArray();
        }

        /// <summary>
        /// Merges another mesh into this one, appending vertices and triangles.
        /// </summary>
        /// <param name="meshA">The mesh to receive the merged data.</param>
        /// <param name="meshB">The source mesh to copy from.</param>
        public static void MergeInto(DMesh3 meshA, DMesh3 meshB)
        {
            // A null on either side does nothing and leaves meshA as it was.
            if (meshA == null || meshB == null) return;

            // Map from meshB vertex IDs to new IDs in meshA
            var vertexMap = new Dictionary<int, int>();

            // Vertex ids in meshB can have gaps after deletions, so a map is needed in place of a
            // fixed offset.
            foreach (int vid in meshB.VertexIndices())
            {
                Vector3d v = meshB.GetVertex(vid);
                int newVid = meshA.AppendVertex(v);
                vertexMap[vid] = newVid;
            }

            foreach (int tid in meshB.TriangleIndices())
            {
                Index3i tri = meshB.GetTriangle(tid);
                int newA = vertexMap[tri.a];
                int newB = vertexMap[tri.b];
                int newC = vertexMap[tri.c];
                // Shared positions are not welded, so the merged parts stay separate pieces in one
                // mesh.
                meshA.AppendTriangle(newA, newB, newC);
            }
            // Normals of the whole target are recomputed, including those meshA had before.
            MeshNormals.QuickCompute(meshA);
        }

        /// <summary>
        /// Returns a new DMesh3 combining the two input meshes.
        /// </summary>
        public static DMesh3 Combine(DMesh3 meshA, DMesh3 meshB)
        {
            // The inputs are never changed; a non-null result is always a new mesh, and null comes
            // back only if both inputs are null.
            if (meshA == null)
                return meshB != null ? new DMesh3(meshB) : null;

            if (meshB == null)
                return new DMesh3(meshA);

            var combined = new DMesh3(meshA); // copy meshA
            MergeInto(combined, meshB);
            return combined;
        }
    }
}
