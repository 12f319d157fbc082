// Stand-in for Rhino (RhinoCommon), not the real library: the value types of Rhino.Geometry that
// BoxFish calls, written from its calls. See README.md.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public enum PointContainment { Unset, Inside, Outside, Coincident }
    public enum CurveOrientation { Undefined = 0, Clockwise = -1, CounterClockwise = 1 }
    public enum CurveOffsetCornerStyle { None, Sharp, Round, Smooth, Chamfer }
    public enum LoftType { Normal, Loose, Tight, Straight, Developable, Uniform }
    public enum BlendType { Fillet, Chamfer, Blend }
    public enum RailType { DistanceFromEdge, RollingBall, DistanceBetweenRails }

    public struct Point3d : IEquatable<Point3d>
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        /// <summary>
        /// Only X is compared with UnsetValue, so a point whose Y or Z alone is unset counts as
        /// valid here. Rhino checks every coordinate.
        /// </summary>
        public bool IsValid => !double.IsNaN(X + Y + Z) && !double.IsInfinity(X + Y + Z) && X != RhinoMath.UnsetValue;
        public double DistanceTo(Point3d other) => (this - other).Length;
        public bool EpsilonEquals(Point3d other, double epsilon) =>
            Math.Abs(X - other.X) <= epsilon && Math.Abs(Y - other.Y) <= epsilon && Math.Abs(Z - other.Z) <= epsilon;
        public void Transform(Transform xform) => this = xform * this;
        public static Point3d operator +(Point3d a, Vector3d v) => new Point3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator -(Point3d a, Vector3d v) => new Point3d(a.X - v.X, a.Y - v.Y, a.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Point3d a, double t) => new Point3d(a.X * t, a.Y * t, a.Z * t);
        public static Point3d operator /(Point3d a, double t) => new Point3d(a.X / t, a.Y / t, a.Z / t);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public bool Equals(Point3d other) => this == other;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => (X, Y, Z).GetHashCode();
        /// <summary>
        /// Rounds each coordinate to three decimals, where Rhino writes the full values.
        /// </summary>
        public override string ToString() => $"{X:0.###},{Y:0.###},{Z:0.###}";
    }

    public struct Vector3d
    {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Vector3d v) { X = v.X; Y = v.Y; Z = v.Z; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;

        /// <summary>Scales to length 1; false, leaving it as it is, for a vector of no length.</summary>
        public bool Unitize()
        {
            double l = Length;
            if (l == 0 || double.IsNaN(l)) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }

        /// <summary>Turns the vector about an axis through the origin (right-hand rule).</summary>
        public bool Rotate(double angleRadians, Vector3d axis)
        {
            this = Geometry.Transform.Rotation(angleRadians, axis, Point3d.Origin) * this;
            return true;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        /// <summary>0..π radians; NaN where either vector has no length.</summary>
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            double la = a.Length, lb = b.Length;
            // A zero-length input gives NaN here, where Rhino returns RhinoMath.UnsetValue.
            if (la == 0 || lb == 0) return double.NaN;
            double c = (a * b) / (la * lb);
            return Math.Acos(Math.Max(-1, Math.Min(1, c)));
        }

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double t) => new Vector3d(a.X * t, a.Y * t, a.Z * t);
        public static Vector3d operator *(double t, Vector3d a) => a * t;
        public static Vector3d operator /(Vector3d a, double t) => new Vector3d(a.X / t, a.Y / t, a.Z / t);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public override string ToString() => $"{X:0.###},{Y:0.###},{Z:0.###}";
    }

    public struct Interval
    {
        public double T0, T1;
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Mid => (T0 + T1) / 2;
        public double Length => T1 - T0;
    }

    public struct Plane
    {
        public Point3d Origin;
        public Vector3d XAxis, YAxis, ZAxis;

        /// <summary>A plane through origin with the given normal (unitized; a zero normal stays zero).</summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            ZAxis = normal;
            ZAxis.Unitize();
            Vector3d helper = Math.Abs(ZAxis.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis;
            YAxis = Vector3d.CrossProduct(ZAxis, helper);
            YAxis.Unitize();
            XAxis = Vector3d.CrossProduct(YAxis, ZAxis);
            if (ZAxis.IsZero) { XAxis = Vector3d.XAxis; YAxis = Vector3d.YAxis; }
        }

        public Plane(Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            Origin = origin; XAxis = xAxis; XAxis.Unitize();
            YAxis = yAxis - XAxis * (yAxis * XAxis); YAxis.Unitize();
            ZAxis = Vector3d.CrossProduct(XAxis, YAxis);
        }

        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public double OriginZ { get => Origin.Z; set => Origin.Z = value; }
        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        public Point3d ClosestPoint(Point3d p) => p - ZAxis * ((p - Origin) * ZAxis);
        public bool Translate(Vector3d v) { Origin += v; return true; }
        public bool Transform(Transform xform)
        {
            Point3d o = xform * Origin;
            XAxis = (xform * (Origin + XAxis)) - o; YAxis = (xform * (Origin + YAxis)) - o; ZAxis = (xform * (Origin + ZAxis)) - o;
            Origin = o;
            return true;
        }
    }

    public struct Line
    {
        public Point3d From, To;
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public double Length => From.DistanceTo(To);
        public Vector3d Direction => To - From;
        public Vector3d UnitTangent { get { var v = Direction; v.Unitize(); return v; } }
        /// <summary>t runs 0..1 from From to To.</summary>
        public Point3d PointAt(double t) => From + (To - From) * t;
        public void Flip() { var f = From; From = To; To = f; }
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(new[] { From, To });
    }

    public class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
        public int SegmentCount => Math.Max(0, Count - 1);
        public Line SegmentAt(int i) => new Line(this[i], this[i + 1]);
        public double Length => Enumerable.Range(0, SegmentCount).Sum(i => SegmentAt(i).Length);
        public void Transform(Transform xform) { for (int i = 0; i < Count; i++) this[i] = xform * this[i]; }
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(this);
    }

    public struct BoundingBox
    {
        public Point3d Min, Max;
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(IEnumerable<Point3d> points)
        {
            this = Empty;
            foreach (var p in points) Union(p);
        }
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 1, 1), new Point3d(-1, -1, -1));
        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => (Min + Max) / 2;
        public void Union(Point3d p) => Union(new BoundingBox(p, p));
        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
            Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
        }
        public override string ToString() => $"({Min}) to ({Max})";
    }

    /// <summary>A 4x4 affine transform, applied to points as column vectors.</summary>
    public struct Transform
    {
        private double[,] m;
        /// <summary>
        /// The matrix is made as the identity on first use, so new Transform() and
        /// default(Transform) act as the identity here. In Rhino a default Transform is all zeros,
        /// and only Transform.Identity is the identity.
        /// </summary>
        private double[,] M => m ?? (m = new double[,] { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } });
        public double this[int r, int c] { get => M[r, c]; set => M[r, c] = value; }
        public static Transform Identity => new Transform();

        public static Transform Translation(double x, double y, double z)
        {
            var t = Identity; t[0, 3] = x; t[1, 3] = y; t[2, 3] = z; return t;
        }
        public static Transform Translation(Vector3d v) => Translation(v.X, v.Y, v.Z);

        /// <summary>Rotation about an axis through center; an axis of no length is no rotation.</summary>
        public static Transform Rotation(double angle, Vector3d axis, Point3d center)
        {
            var t = Identity;
            if (!axis.Unitize()) return t;
            double c = Math.Cos(angle), s = Math.Sin(angle), k = 1 - c, x = axis.X, y = axis.Y, z = axis.Z;
            double[,] r = { { c + x * x * k, x * y * k - z * s, x * z * k + y * s }, { y * x * k + z * s, c + y * y * k, y * z * k - x * s }, { z * x * k - y * s, z * y * k + x * s, c + z * z * k } };
            double[] p = { center.X, center.Y, center.Z };
            for (int i = 0; i < 3; i++)
            {
                double shift = p[i];
                for (int j = 0; j < 3; j++) { t[i, j] = r[i, j]; shift -= r[i, j] * p[j]; }
                t[i, 3] = shift;
            }
            return t;
        }

        /// <summary>Projects every point straight onto the plane along its normal.</summary>
        public static Transform PlanarProjection(Plane plane)
        {
            var t = Identity;
            Vector3d n = plane.ZAxis; n.Unitize();
            double[] nv = { n.X, n.Y, n.Z };
            double d = new Vector3d(plane.Origin.X, plane.Origin.Y, plane.Origin.Z) * n;
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++) t[i, j] = (i == j ? 1 : 0) - nv[i] * nv[j];
                t[i, 3] = d * nv[i];
            }
            return t;
        }

        public static Point3d operator *(Transform t, Point3d p) => new Point3d(
            t[0, 0] * p.X + t[0, 1] * p.Y + t[0, 2] * p.Z + t[0, 3],
            t[1, 0] * p.X + t[1, 1] * p.Y + t[1, 2] * p.Z + t[1, 3],
            t[2, 0] * p.X + t[2, 1] * p.Y + t[2, 2] * p.Z + t[2, 3]);
        public static Vector3d operator *(Transform t, Vector3d v) => new Vector3d(
            t[0, 0] * v.X + t[0, 1] * v.Y + t[0, 2] * v.Z,
            t[1, 0] * v.X + t[1, 1] * v.Y + t[1, 2] * v.Z,
            t[2, 0] * v.X + t[2, 1] * v.Y + t[2, 2] * v.Z);
    }
}
