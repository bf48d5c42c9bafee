// Stand-in for the WPF 3D toolkit's text extrusion (HelixToolkit.Wpf): the WPF-free part that
// turns closed 2D outlines into a closed prism (caps triangulated by Clipper2, walls on the rims).
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace HelixToolkit.Wpf
{
    internal static class OutlineSolid
    {
        /// <summary>
        /// Builds the solid between two caps of the outlines (filled by nonzero or even-odd).
        /// Returns the cap points (u, v), counterclockwise, and the triangles over them as
        /// indices: index i &lt; points.Count is point i on the back cap, i + points.Count the
        /// same point on the front cap. Faces point outward when the front cap lies on the side
        /// the (u, v) plane's normal (u x v) points to.
        /// </summary>
        internal static (List<(double u, double v)> points, List<int> triangles) Build(
            IEnumerable<IList<(double u, double v)>> outlines, bool evenOdd, double scale)
        {
            var paths = new Paths64();
            foreach (var outline in outlines)
            {
                var path = new Path64(outline.Count);
                foreach (var (u, v) in outline)
                    path.Add(new Point64(Math.Round(u * scale), Math.Round(v * scale)));
                paths.Add(path);
            }
            // The union removes overlaps between glyph contours, so the caps get simple polygons.
            Paths64 region = Clipper.Union(paths, evenOdd ? FillRule.EvenOdd : FillRule.NonZero);
            var points = new List<(double u, double v)>();
            var triangles = new List<int>();
            if (region.Count == 0) return (points, triangles);
            if (Clipper.Triangulate(region, out Paths64 tris, true) != TriangulateResult.success)
                throw new InvalidOperationException("The text outline could not be triangulated.");

            var index = new Dictionary<Point64, int>();
            int Id(Point64 p)
            {
                if (!index.TryGetValue(p, out int id))
                {
                    id = points.Count;
                    index[p] = id;
                    points.Add((p.X / scale, p.Y / scale));
                }
                return id;
            }
            var cap = new List<(int a, int b, int c)>();
            var edgeUse = new Dictionary<(int, int), int>();
            foreach (Path64 t in tris)
            {
                if (t.Count != 3) continue;
                double area = Clipper.Area(t);
                if (area == 0) continue;
                int a = Id(t[0]), b = area > 0 ? Id(t[1]) : Id(t[2]), c = area > 0 ? Id(t[2]) : Id(t[1]);
                cap.Add((a, b, c));
                foreach (var (p, q) in new[] { (a, b), (b, c), (c, a) })
                {
                    var key = p < q ? (p, q) : (q, p);
                    edgeUse[key] = edgeUse.TryGetValue(key, out int n) ? n + 1 : 1;
                }
            }

            int n0 = points.Count;
            foreach (var (a, b, c) in cap)
            {
                triangles.AddRange(new[] { a + n0, b + n0, c + n0 }); // front cap
                triangles.AddRange(new[] { a, c, b });                // back cap, reversed
            }
            // A cap edge used by one triangle only lies on an outline; its wall faces away from
            // that triangle (to the right of a -> b, since the triangle runs counterclockwise).
            foreach (var (a, b, c) in cap)
                foreach (var (p, q) in new[] { (a, b), (b, c), (c, a) })
                    if (edgeUse[p < q ? (p, q) : (q, p)] == 1)
                        triangles.AddRange(new[] { p, q, q + n0, p, q + n0, p + n0 });
            return (points, triangles);
        }
    }
}
