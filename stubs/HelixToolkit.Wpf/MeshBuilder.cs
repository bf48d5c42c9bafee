// Stand-in for the WPF 3D toolkit's MeshBuilder (HelixToolkit.Wpf): collects positions and
// triangles and hands them out as a WPF MeshGeometry3D.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class MeshBuilder
    {
        readonly Point3DCollection positions = new Point3DCollection();
        readonly Int32Collection triangleIndices = new Int32Collection();
        readonly PointCollection textureCoordinates;
        readonly bool generateNormals;

        public MeshBuilder() : this(true, true, false) { }

        /// <summary>Normals are computed from the triangles in ToMesh. MeshGeometry3D has no
        /// place for tangents, so tangentSpace adds nothing.</summary>
        public MeshBuilder(bool generateNormals, bool generateTexCoords, bool tangentSpace)
        {
            this.generateNormals = generateNormals;
            if (generateTexCoords) textureCoordinates = new PointCollection();
        }

        internal int AddPosition(Point3D p, Point uv)
        {
            positions.Add(p);
            textureCoordinates?.Add(uv);
            return positions.Count - 1;
        }

        internal void AddTriangle(int a, int b, int c)
        {
            triangleIndices.Add(a);
            triangleIndices.Add(b);
            triangleIndices.Add(c);
        }

        /// <summary>Adds the quad p0 p1 p2 p3 (counterclockwise seen from its front) as the two
        /// triangles p0 p1 p2 and p0 p2 p3.</summary>
        public void AddQuad(Point3D p0, Point3D p1, Point3D p2, Point3D p3)
        {
            int i0 = AddPosition(p0, new Point(0, 0));
            int i1 = AddPosition(p1, new Point(1, 0));
            int i2 = AddPosition(p2, new Point(1, 1));
            int i3 = AddPosition(p3, new Point(0, 1));
            AddTriangle(i0, i1, i2);
            AddTriangle(i0, i2, i3);
        }

        public MeshGeometry3D ToMesh(bool freeze)
        {
            var mesh = new MeshGeometry3D
            {
                Positions = positions.Clone(),
                TriangleIndices = triangleIndices.Clone(),
            };
            if (textureCoordinates != null) mesh.TextureCoordinates = textureCoordinates.Clone();
            if (generateNormals)
            {
                // Each vertex gets the sum of its triangles' cross products (area weighted), normalized.
                var normals = new Vector3D[positions.Count];
                for (int i = 0; i + 2 < triangleIndices.Count; i += 3)
                {
                    int a = triangleIndices[i], b = triangleIndices[i + 1], c = triangleIndices[i + 2];
                    Vector3D n = Vector3D.CrossProduct(positions[b] - positions[a], positions[c] - positions[a]);
                    normals[a] += n; normals[b] += n; normals[c] += n;
                }
                var collection = new Vector3DCollection(normals.Length);
                foreach (Vector3D n in normals)
                {
                    Vector3D unit = n;
                    if (unit.LengthSquared > 0) unit.Normalize();
                    collection.Add(unit);
                }
                mesh.Normals = collection;
            }
            if (freeze) mesh.Freeze();
            return mesh;
        }
    }
}
