// Stand-in for the geometry library's mesh writers (namespace g4): OBJ and STL (binary or
// ASCII), chosen by the file's extension.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace g4
{
    public struct WriteOptions
    {
        public bool bWriteBinary;
        public bool bPerVertexColors;
        public bool bPerVertexUVs;
        public bool bWriteGroups;
        public static readonly WriteOptions Defaults = new WriteOptions();
    }

    public struct WriteMesh
    {
        public IMesh Mesh;
        public string Name;
        public WriteMesh(IMesh mesh, string name = "") { Mesh = mesh; Name = name; }
    }

    public class OBJWriter
    {
        /// <summary>Writes each mesh's vertices, normals and faces; with bWriteGroups, one
        /// OBJ group per triangle group.</summary>
        public void Write(TextWriter writer, List<WriteMesh> vMeshes, WriteOptions options)
        {
            var ci = CultureInfo.InvariantCulture;
            int offset = 1;
            // bPerVertexColors and bPerVertexUVs are never read by this stub, which writes
            // positions and faces only and no normals; the library's OBJ writer can also write
            // per-vertex normals, colors and UVs.
            foreach (var wm in vMeshes)
            {
                var mesh = (DMesh3)wm.Mesh;
                if (!string.IsNullOrEmpty(wm.Name)) writer.WriteLine("o " + wm.Name);
                var map = new Dictionary<int, int>();
                foreach (int v in mesh.VertexIndices())
                {
                    Vector3d p = mesh.GetVertex(v);
                    writer.WriteLine(string.Format(ci, "v {0} {1} {2}", p.x, p.y, p.z));
                    map[v] = offset + map.Count;
                }
                int group = int.MinValue;
                foreach (int t in mesh.TriangleIndices())
                {
                    if (options.bWriteGroups && mesh.GetTriangleGroup(t) != group)
                        writer.WriteLine("g " + (group = mesh.GetTriangleGroup(t)));
                    Index3i tri = mesh.GetTriangle(t);
                    writer.WriteLine($"f {map[tri.a]} {map[tri.b]} {map[tri.c]}");
                }
                offset += map.Count;
            }
        }
    }

    public class StandardMeshWriter
    {
        public static void WriteMesh(string sFilename, IMesh mesh, WriteOptions options) =>
            WriteFile(sFilename, new List<g4.WriteMesh> { new g4.WriteMesh(mesh) }, options);

        /// <summary>Writes an .obj or .stl file; any other extension is refused.</summary>
        public static void WriteFile(string sFilename, List<g4.WriteMesh> vMeshes, WriteOptions options)
        {
            // An extension other than .obj or .stl throws here; the library's writer returns an
            // error result instead, and both WriteFile and WriteMesh there return that result
            // rather than void.
            string ext = Path.GetExtension(sFilename).ToLowerInvariant();
            if (ext == ".obj")
            {
                using (var w = new StreamWriter(sFilename, false))
                    new OBJWriter().Write(w, vMeshes, options);
            }
            else if (ext == ".stl")
            {
                var tris = new List<Vector3d[]>();
                foreach (var wm in vMeshes)
                {
                    var mesh = (DMesh3)wm.Mesh;
                    foreach (int t in mesh.TriangleIndices())
                    {
                        Index3i tri = mesh.GetTriangle(t);
                        tris.Add(new[] { mesh.GetTriNormal(t), mesh.GetVertex(tri.a), mesh.GetVertex(tri.b), mesh.GetVertex(tri.c) });
                    }
                }
                if (options.bWriteBinary) WriteBinarySTL(sFilename, tris);
                else WriteAsciiSTL(sFilename, tris);
            }
            else throw new NotSupportedException("StandardMeshWriter: unknown file type " + ext);
        }

        static void WriteBinarySTL(string path, List<Vector3d[]> tris)
        {
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(new byte[80]);
                w.Write((uint)tris.Count);
                foreach (var t in tris)
                {
                    foreach (var v in t) { w.Write((float)v.x); w.Write((float)v.y); w.Write((float)v.z); }
                    w.Write((ushort)0);
                }
            }
        }

        static void WriteAsciiSTL(string path, List<Vector3d[]> tris)
        {
            var ci = CultureInfo.InvariantCulture;
            using (var w = new StreamWriter(path, false))
            {
                w.WriteLine("solid mesh");
                foreach (var t in tris)
                {
                    w.WriteLine(string.Format(ci, "facet normal {0} {1} {2}", t[0].x, t[0].y, t[0].z));
                    w.WriteLine("outer loop");
                    foreach (var v in t.Skip(1)) w.WriteLine(string.Format(ci, "vertex {0} {1} {2}", v.x, v.y, v.z));
                    w.WriteLine("endloop");
                    w.WriteLine("endfacet");
                }
                w.WriteLine("endsolid mesh");
            }
        }
    }
}
