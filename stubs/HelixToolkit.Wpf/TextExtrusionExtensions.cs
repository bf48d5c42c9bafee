// Stand-in for the WPF 3D toolkit's text extrusion (HelixToolkit.Wpf): the glyph outlines of a
// text in a font, as a closed solid with outward faces.
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public static class TextExtrusionExtensions
    {
        /// <summary>
        /// Adds the text as a solid: its glyph outlines (em size fontSize) with the baseline
        /// starting at p0 and running along textDirection, extruded from p0 to p1. The letters
        /// read upright seen from the p1 side; their up direction is (p1 - p0) x textDirection.
        /// </summary>
        public static void ExtrudeText(this MeshBuilder builder, string text, string font, FontStyle fontStyle,
            FontWeight fontWeight, double fontSize, Vector3D textDirection, Point3D p0, Point3D p1)
        {
            var typeface = new Typeface(new FontFamily(font), fontStyle, fontWeight, FontStretches.Normal);
            var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                typeface, fontSize, Brushes.Black, 1.0);
            PathGeometry outline = formatted.BuildGeometry(new Point(0, 0))
                .GetFlattenedPathGeometry(fontSize * 0.005, ToleranceType.Absolute);

            // Glyph space has y down; (u, v) has the baseline at v = 0 and v up.
            double baseline = formatted.Baseline;
            var outlines = new List<IList<(double u, double v)>>();
            foreach (PathFigure figure in outline.Figures)
            {
                var points = new List<(double u, double v)> { (figure.StartPoint.X, baseline - figure.StartPoint.Y) };
                foreach (PathSegment segment in figure.Segments)
                {
                    if (segment is PolyLineSegment poly)
                        foreach (Point p in poly.Points) points.Add((p.X, baseline - p.Y));
                    else if (segment is LineSegment line)
                        points.Add((line.Point.X, baseline - line.Point.Y));
                }
                outlines.Add(points);
            }
            var (caps, triangles) = OutlineSolid.Build(outlines, outline.FillRule == FillRule.EvenOdd, 1e6 / fontSize);

            Vector3D depth = p1 - p0;
            Vector3D n = depth;
            n.Normalize();
            Vector3D d = textDirection - Vector3D.DotProduct(textDirection, n) * n;
            d.Normalize();
            Vector3D up = Vector3D.CrossProduct(n, d);

            int first = -1;
            foreach (Vector3D offset in new[] { new Vector3D(), depth })
                foreach (var (u, v) in caps)
                {
                    int id = builder.AddPosition(p0 + u * d + v * up + offset, new Point(u, v));
                    if (first < 0) first = id;
                }
            for (int i = 0; i < triangles.Count; i += 3)
                builder.AddTriangle(first + triangles[i], first + triangles[i + 1], first + triangles[i + 2]);
        }
    }
}
