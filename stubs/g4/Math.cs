// Stand-in for the geometry library's math types (namespace g4): vectors, index tuples, a
// quaternion, a frame, a box, a ray and a segment. Only the members the project calls, plus
// what the other stand-in files need.
using System;

namespace g4
{
    public static class MathUtil
    {
        /// <summary>The double machine epsilon.</summary>
        public const double Epsilon = 2.2204460492503131e-016;
    }

    public enum MeshResult { Ok = 0, Failed_NotAnEdge = 1, Failed_InvalidNeighbourhood = 2, Failed_WouldCreateNonManifold = 3 }
    public enum FailMode { Throw }
    public enum IntersectionType { Empty, Point }

    public struct Vector2f
    {
        public float x, y;
        public Vector2f(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector2d
    {
        public double x, y;
        public Vector2d(double x, double y) { this.x = x; this.y = y; }
        public static readonly Vector2d Zero = new Vector2d(0, 0);
        public double Length => Math.Sqrt(x * x + y * y);
        public Vector2d Normalized { get { double l = Length; return l > MathUtil.Epsilon ? new Vector2d(x / l, y / l) : Zero; } }
        public static Vector2d operator +(Vector2d a, Vector2d o) => new Vector2d(a.x + o.x, a.y + o.y);
        public static Vector2d operator -(Vector2d a, Vector2d o) => new Vector2d(a.x - o.x, a.y - o.y);
        public static Vector2d operator *(Vector2d a, double f) => new Vector2d(a.x * f, a.y * f);
        public static Vector2d operator *(double f, Vector2d a) => new Vector2d(a.x * f, a.y * f);
        public static Vector2d operator /(Vector2d v, double f) => new Vector2d(v.x / f, v.y / f);
        public static implicit operator Vector2d(Vector2f v) => new Vector2d(v.x, v.y);
        public static explicit operator Vector2f(Vector2d v) => new Vector2f((float)v.x, (float)v.y);
    }

    public struct Vector3f
    {
        public float x, y, z;
        public Vector3f(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3f(Vector3f copy) { x = copy.x; y = copy.y; z = copy.z; }
        /// <summary>
        /// Get-only here; the library's Vector3f indexer also has a setter.
        /// </summary>
        public float this[int key] => key == 0 ? x : key == 1 ? y : z;
    }

    public struct Vector3d
    {
        public double x, y, z;
        public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public static readonly Vector3d Zero = new Vector3d(0, 0, 0);
        public static readonly Vector3d AxisX = new Vector3d(1, 0, 0);
        public static readonly Vector3d AxisY = new Vector3d(0, 1, 0);
        public static readonly Vector3d AxisZ = new Vector3d(0, 0, 1);

        public double this[int key] => key == 0 ? x : key == 1 ? y : z;
        public double Length => Math.Sqrt(x * x + y * y + z * z);
        public double LengthSquared => x * x + y * y + z * z;
        public Vector3d Normalized { get { Vector3d v = this; v.Normalize(); return v; } }

        /// <summary>Scales to unit length; a vector no longer than epsilon becomes zero.</summary>
        public void Normalize(double epsilon = MathUtil.Epsilon)
        {
            // The library's Normalize returns the length the vector had before scaling (zero when
            // it became the zero vector); this one returns nothing, so a caller cannot read that
            // length from it.
            double l = Length;
            if (l > epsilon) { x /= l; y /= l; z /= l; }
            else { x = y = z = 0; }
        }

        public double Dot(Vector3d v2) => x * v2.x + y * v2.y + z * v2.z;
        public Vector3d Cross(Vector3d v2) => new Vector3d(y * v2.z - z * v2.y, z * v2.x - x * v2.z, x * v2.y - y * v2.x);
        public double Distance(Vector3d v2) => (this - v2).Length;
        public double DistanceSquared(Vector3d v2) => (this - v2).LengthSquared;
        public double DistanceSquared(ref Vector3d v2) => (this - v2).LengthSquared;
        public static double Dot(Vector3d v1, Vector3d v2) => v1.Dot(v2);
        public static Vector3d Cross(Vector3d v1, Vector3d v2) => v1.Cross(v2);
        public static Vector3d Lerp(Vector3d a, Vector3d b, double t) => a + (b - a) * t;

        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.x, -v.y, -v.z);
        public static Vector3d operator +(Vector3d v0, Vector3d v1) => new Vector3d(v0.x + v1.x, v0.y + v1.y, v0.z + v1.z);
        public static Vector3d operator -(Vector3d v0, Vector3d v1) => new Vector3d(v0.x - v1.x, v0.y - v1.y, v0.z - v1.z);
        public static Vector3d operator *(Vector3d v, double f) => new Vector3d(v.x * f, v.y * f, v.z * f);
        public static Vector3d operator *(double f, Vector3d v) => new Vector3d(v.x * f, v.y * f, v.z * f);
        public static Vector3d operator /(Vector3d v, double f) => new Vector3d(v.x / f, v.y / f, v.z / f);
        public static implicit operator Vector3d(Vector3f v) => new Vector3d(v.x, v.y, v.z);
        public static explicit operator Vector3f(Vector3d v) => new Vector3f((float)v.x, (float)v.y, (float)v.z);
        public override string ToString() => $"{x:F4} {y:F4} {z:F4}";
    }

    public struct Index2i
    {
        public int a, b;
        public Index2i(int a, int b) { this.a = a; this.b = b; }
        public int this[int key] => key == 0 ? a : b;
    }

    public struct Index3i
    {
        public int a, b, c;
        public Index3i(int a, int b, int c) { this.a = a; this.b = b; this.c = c; }
        public int this[int key] => key == 0 ? a : key == 1 ? b : c;
    }

    public struct Quaterniond
    {
        /// <summary>
        /// The library's Quaterniond has public x, y, z, w fields and a public constructor; both
        /// are private here, so code using this stub can only get a quaternion from FromTo and
        /// apply it with the * operator.
        /// </summary>
        double x, y, z, w;
        Quaterniond(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        /// <summary>The shortest rotation that turns direction vFrom into direction vTo.</summary>
        public static Quaterniond FromTo(Vector3d vFrom, Vector3d vTo)
        {
            Vector3d a = vFrom.Normalized, b = vTo.Normalized;
            double d = a.Dot(b);
            if (d < -1 + 1e-12)
            {
                // Opposite directions: half a turn about any axis perpendicular to a.
                Vector3d axis = Math.Abs(a.x) < 0.9 ? Vector3d.AxisX.Cross(a) : Vector3d.AxisY.Cross(a);
                axis.Normalize();
                return new Quaterniond(axis.x, axis.y, axis.z, 0);
            }
            Vector3d c = a.Cross(b);
            var q = new Quaterniond(c.x, c.y, c.z, 1 + d);
            double l = Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaterniond(q.x / l, q.y / l, q.z / l, q.w / l);
        }

        public static Vector3d operator *(Quaterniond q, Vector3d v)
        {
            var u = new Vector3d(q.x, q.y, q.z);
            Vector3d t = 2.0 * u.Cross(v);
            return v + q.w * t + u.Cross(t);
        }
    }

    /// <summary>An origin and three orthonormal axes; Z is the plane normal.</summary>
    public struct Frame3f
    {
        Vector3d origin, ax, ay, az;

        public Frame3f(Vector3f origin, Vector3f setZ)
        {
            this.origin = origin;
            az = ((Vector3d)setZ).Normalized;
            // The library's constructor sets its axes by the shortest rotation from world Z to
            // setZ; this stub takes X from a helper world axis made perpendicular to Z instead, so
            // X and Y, and with them the coordinates ToPlaneUV gives and FromPlaneUV reads, can be
            // turned about Z relative to the library's while Z is the same.
            Vector3d helper = Math.Abs(az.x) < 0.9 ? Vector3d.AxisX : Vector3d.AxisY;
            ax = (helper - az * helper.Dot(az)).Normalized;
            ay = az.Cross(ax);
        }

        Vector3d Axis(int i) => i == 0 ? ax : i == 1 ? ay : az;

        /// <summary>The point's coordinates along the two axes other than nNormal.</summary>
        public Vector2f ToPlaneUV(Vector3f p, int nNormal = 2)
        {
            Vector3d d = (Vector3d)p - origin;
            int u = nNormal == 0 ? 1 : 0, v = nNormal == 2 ? 1 : 2;
            return new Vector2f((float)d.Dot(Axis(u)), (float)d.Dot(Axis(v)));
        }

        public Vector3f FromPlaneUV(Vector2f v, int nPlaneNormalAxis = 2)
        {
            int iu = nPlaneNormalAxis == 0 ? 1 : 0, iv = nPlaneNormalAxis == 2 ? 1 : 2;
            return (Vector3f)(origin + Axis(iu) * v.x + Axis(iv) * v.y);
        }

        /// <summary>A world point in this frame's coordinates.</summary>
        public Vector3d ToFrameP(ref Vector3d v)
        {
            Vector3d d = v - origin;
            return new Vector3d(d.Dot(ax), d.Dot(ay), d.Dot(az));
        }
    }

    public struct AxisAlignedBox3d
    {
        public Vector3d Min, Max;
        public AxisAlignedBox3d(Vector3d min, Vector3d max) { Min = min; Max = max; }
        public static readonly AxisAlignedBox3d Empty = new AxisAlignedBox3d(
            new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue),
            new Vector3d(-double.MaxValue, -double.MaxValue, -double.MaxValue));

        public double Width => Math.Max(Max.x - Min.x, 0);
        public double Height => Math.Max(Max.y - Min.y, 0);
        public double Depth => Math.Max(Max.z - Min.z, 0);
        public double MaxDim => Math.Max(Width, Math.Max(Height, Depth));
        public double Volume => Width * Height * Depth;
        public Vector3d Center => 0.5 * (Min + Max);

        public void Contain(Vector3d v)
        {
            Min = new Vector3d(Math.Min(Min.x, v.x), Math.Min(Min.y, v.y), Math.Min(Min.z, v.z));
            Max = new Vector3d(Math.Max(Max.x, v.x), Math.Max(Max.y, v.y), Math.Max(Max.z, v.z));
        }

        public void Contain(AxisAlignedBox3d box)
        {
            if (box.Max.x < box.Min.x) return;
            Contain(box.Min);
            Contain(box.Max);
        }

        public bool Contains(Vector3d v) =>
            v.x >= Min.x && v.x <= Max.x && v.y >= Min.y && v.y <= Max.y && v.z >= Min.z && v.z <= Max.z;

        public void Expand(double fRadius)
        {
            var r = new Vector3d(fRadius, fRadius, fRadius);
            Min -= r;
            Max += r;
        }
    }

    public struct Ray3d
    {
        public Vector3d Origin, Direction;
        public Ray3d(Vector3d origin, Vector3d direction) { Origin = origin; Direction = direction.Normalized; }
        public Vector3d PointAt(double d) => Origin + Direction * d;
    }

    public struct Segment3d
    {
        Vector3d p0, p1;
        public Segment3d(Vector3d p0, Vector3d p1) { this.p0 = p0; this.p1 = p1; }

        public double DistanceSquared(Vector3d p)
        {
            Vector3d d = p1 - p0;
            double len2 = d.LengthSquared;
            double t = len2 > 0 ? Math.Max(0, Math.Min(1, (p - p0).Dot(d) / len2)) : 0;
            return p.DistanceSquared(p0 + d * t);
        }
    }
}
