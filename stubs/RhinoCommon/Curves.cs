// Stand-in for Rhino (RhinoCommon), not the real library: curves, extrusions and mass properties
// as BoxFish calls them. Every curve is a polyline that holds its vertices in order; a closed one
// repeats its first vertex at the end. See README.md.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public abstract class GeometryBase
    {
        public abstract bool Transform(Transform xform);
        public bool Translate(Vector3d translationVector) => Transform(Geometry.Transform.Translation(translationVector));
        public abstract BoundingBox GetBoundingBox(bool accurate);
    }

    public abstract class Curve : GeometryBase
    {
        internal List<Point3d> Vertices;

        protected Curve(IEnumerable<Point3d> vertices) { Vertices = vertices.ToList(); }

        internal static double Tolerance => RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

        public bool IsClosed => Vertices.Count > 2 && Vertices[0].DistanceTo(Vertices[Vertices.Count - 1]) <= RhinoMath.ZeroTolerance;
        public Point3d PointAtStart => Vertices[0];
        public Point3d PointAtEnd => Vertices[Vertices.Count - 1];

        /// <summary>The vertices without the closing repeat of a closed curve.</summary>
        internal List<Point3d> OpenVertices => IsClosed ? Vertices.Take(Vertices.Count - 1).ToList() : Vertices.ToList();

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.Count; i++) Vertices[i] = xform * Vertices[i];
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Vertices);

        public double GetLength()
        {
            double length = 0;
            for (int i = 0; i + 1 < Vertices.Count; i++) length += Vertices[i].DistanceTo(Vertices[i + 1]);
            return length;
        }

        public Point3d PointAtNormalizedLength(double length)
        {
            double target = length * GetLength();
            for (int i = 0; i + 1 < Vertices.Count; i++)
            {
                double seg = Vertices[i].DistanceTo(Vertices[i + 1]);
                if (target <= seg && seg > 0) return Vertices[i] + (Vertices[i + 1] - Vertices[i]) * (target / seg);
                target -= seg;
            }
            return PointAtEnd;
        }

        public bool Reverse() { Vertices.Reverse(); return true; }
        /// <summary>
        /// Always returns a PolylineCurve, whatever the subclass. Rhino's duplicate keeps the
        /// curve's own type, so a duplicated NurbsCurve or LineCurve is no longer one here.
        /// </summary>
        public Curve DuplicateCurve() => new PolylineCurve(Vertices);
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(Vertices);
        /// <summary>
        /// Always succeeds, since every curve here is held as a polyline. Rhino returns false for a
        /// curve that is not one.
        /// </summary>
        public bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline(Vertices); return true; }

        /// <summary>
        /// Every argument is ignored and the vertices come back unchanged. Rhino divides the curve
        /// by these angle, chord, aspect and edge-length limits.
        /// </summary>
        public PolylineCurve ToPolyline(int mainSegmentCount, int subSegmentCount, double maxAngleRadians, double maxChordLengthRatio,
            double maxAspectRatio, double tolerance, double minEdgeLength, double maxEdgeLength, bool keepStartPoint) =>
            new PolylineCurve(Vertices);

        /// <summary>Twice the area vector of the loop (right-hand rule); zero for a straight run.</summary>
        internal static Vector3d AreaVector(IList<Point3d> loop)
        {
            var sum = new Vector3d();
            for (int i = 1; i + 1 < loop.Count; i++) sum += Vector3d.CrossProduct(loop[i] - loop[0], loop[i + 1] - loop[0]);
            return sum;
        }

        /// <summary>The plane that holds the curve, its normal taken from the winding.</summary>
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, Tolerance);

        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            var loop = OpenVertices;
            Vector3d normal = AreaVector(loop);
            for (int i = 1; normal.Length <= RhinoMath.ZeroTolerance && i + 1 < loop.Count; i++)
                normal = Vector3d.CrossProduct(loop[1] - loop[0], loop[i + 1] - loop[0]);
            plane = new Plane(Vertices[0], normal);
            if (!normal.Unitize()) return false;
            var p = plane;
            return Vertices.All(v => Math.Abs((v - p.Origin) * p.ZAxis) <= tolerance);
        }

        public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance) || AreaVector(OpenVertices).Length <= RhinoMath.ZeroTolerance;

        public CurveOrientation ClosedCurveOrientation() => ClosedCurveOrientation(Vector3d.ZAxis);

        /// <summary>The winding seen from the tip of the direction.</summary>
        public CurveOrientation ClosedCurveOrientation(Vector3d direction)
        {
            if (!IsClosed || !direction.Unitize()) return CurveOrientation.Undefined;
            double s = AreaVector(OpenVertices) * direction;
            if (Math.Abs(s) <= RhinoMath.ZeroTolerance) return CurveOrientation.Undefined;
            return s > 0 ? CurveOrientation.CounterClockwise : CurveOrientation.Clockwise;
        }

        /// <summary>Inside, Outside or Coincident, for a closed flat curve, with p put into its plane.</summary>
        public PointContainment Contains(Point3d testPoint)
        {
            if (!IsClosed || !TryGetPlane(out Plane plane)) return PointContainment.Unset;
            Point3d q = plane.ClosestPoint(testPoint);
            var loop = OpenVertices;
            bool inside = false;
            for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
            {
                if (DistanceToSegment(q, loop[j], loop[i]) <= Tolerance) return PointContainment.Coincident;
                double yi = (loop[i] - plane.Origin) * plane.YAxis, yj = (loop[j] - plane.Origin) * plane.YAxis;
                double xi = (loop[i] - plane.Origin) * plane.XAxis, xj = (loop[j] - plane.Origin) * plane.XAxis;
                double x = (q - plane.Origin) * plane.XAxis, y = (q - plane.Origin) * plane.YAxis;
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
            }
            return inside ? PointContainment.Inside : PointContainment.Outside;
        }

        internal static double DistanceToSegment(Point3d p, Point3d a, Point3d b)
        {
            Vector3d ab = b - a;
            double len2 = ab * ab;
            double t = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p - a) * ab) / len2));
            return p.DistanceTo(a + ab * t);
        }

        /// <summary>Moves every segment sideways by distance in the plane (positive to the left seen from
        /// the plane's normal, +Z where the normal has no length); neighbours meet at their crossing.</summary>
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            // tolerance and cornerStyle take no part here: corners always meet at the crossing of
            // neighbouring offset lines. Rhino rounds, smooths or chamfers them as cornerStyle
            // asks.
            Vector3d n = plane.ZAxis;
            if (!n.Unitize()) n = Vector3d.ZAxis;
            bool closed = IsClosed;
            var pts = new List<Point3d>();
            foreach (var v in OpenVertices) if (pts.Count == 0 || pts[pts.Count - 1] != v) pts.Add(v);
            if (closed && pts.Count > 1 && pts[0] == pts[pts.Count - 1]) pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 2 || GetLength() == 0) return new Curve[0];

            int segments = closed ? pts.Count : pts.Count - 1;
            var starts = new List<Point3d>();
            var dirs = new List<Vector3d>();
            for (int i = 0; i < segments; i++)
            {
                Vector3d dir = pts[(i + 1) % pts.Count] - pts[i];
                Vector3d left = Vector3d.CrossProduct(n, dir);
                left.Unitize();
                starts.Add(pts[i] + left * distance);
                dirs.Add(dir);
            }

            var result = new List<Point3d>();
            if (!closed) result.Add(starts[0]);
            for (int i = closed ? 0 : 1; i < segments; i++)
            {
                int prev = (i - 1 + segments) % segments;
                result.Add(Crossing(starts[prev], dirs[prev], starts[i], dirs[i]));
            }
            if (closed) result.Add(result[0]);
            else result.Add(starts[segments - 1] + dirs[segments - 1]);
            return new Curve[] { new PolylineCurve(result) };
        }

        /// <summary>Where line (p1, d1) crosses line (p2, d2); p2 where they run parallel.</summary>
        internal static Point3d Crossing(Point3d p1, Vector3d d1, Point3d p2, Vector3d d2)
        {
            Vector3d w = p1 - p2;
            double a = d1 * d1, b = d1 * d2, c = d2 * d2, d = d1 * w, e = d2 * w;
            double denom = a * c - b * b;
            if (Math.Abs(denom) <= 1e-12 * a * c) return p2;
            return p1 + d1 * ((b * e - c * d) / denom);
        }

        /// <summary>Chains curves whose ends meet within tolerance, turning them round where needed.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves) => JoinCurves(inputCurves, 2.1 * Tolerance);

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance)
        {
            var pool = inputCurves.Where(c => c != null && c.Vertices.Count >= 2).Select(c => new List<Point3d>(c.Vertices)).ToList();
            bool Near(Point3d a, Point3d b) => a.DistanceTo(b) <= joinTolerance;
            bool Closed(List<Point3d> c) => c.Count > 2 && Near(c[0], c[c.Count - 1]);
            var result = new List<Curve>();
            while (pool.Count > 0)
            {
                var chain = pool[0];
                pool.RemoveAt(0);
                for (bool grown = true; grown && !Closed(chain);)
                {
                    grown = false;
                    for (int i = 0; i < pool.Count && !grown; i++)
                    {
                        var c = pool[i];
                        grown = true;
                        if (Near(chain[chain.Count - 1], c[c.Count - 1]) || Near(chain[0], c[0])) c.Reverse();
                        if (Near(chain[chain.Count - 1], c[0])) chain.AddRange(c.Skip(1));
                        else if (Near(chain[0], c[c.Count - 1])) chain.InsertRange(0, c.Take(c.Count - 1));
                        else grown = false;
                        if (grown) pool.RemoveAt(i);
                    }
                }
                if (Closed(chain)) chain[chain.Count - 1] = chain[0];
                result.Add(new PolylineCurve(chain));
            }
            return result.ToArray();
        }
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points) : base(points) { }
        public Polyline ToPolyline() => new Polyline(Vertices);
    }

    public class NurbsCurve : Curve
    {
        public NurbsCurve(IEnumerable<Point3d> points) : base(points) { }
    }

    public class LineCurve : Curve
    {
        public LineCurve(Point3d from, Point3d to) : base(new[] { from, to }) { }
    }

    public class Extrusion
    {
        private Brep brep;

        /// <summary>Sweeps a closed flat curve by height along its plane's normal; capped it is a
        /// closed prism, uncapped an open tube; null where the curve is not closed or not flat.</summary>
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            // An open curve gives null here. Rhino extrudes an open curve into an open surface and
            // ignores cap.
            if (planarCurve == null || !planarCurve.IsClosed || height == 0 || !planarCurve.TryGetPlane(out Plane plane)) return null;
            return new Extrusion { brep = Brep.Prism(planarCurve.OpenVertices, plane.ZAxis * height, cap) };
        }

        public Brep ToBrep() => brep.DuplicateBrep();
    }

    public class AreaMassProperties
    {
        public Point3d Centroid { get; private set; }

        /// <summary>The centroid of the area that a closed flat curve encloses; null for none.</summary>
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed) return null;
            var loop = closedPlanarCurve.OpenVertices;
            Vector3d n = Curve.AreaVector(loop);
            if (!n.Unitize()) return null;
            double area = 0;
            var sum = new Vector3d();
            for (int i = 1; i + 1 < loop.Count; i++)
            {
                double a = Vector3d.CrossProduct(loop[i] - loop[0], loop[i + 1] - loop[0]) * n / 2;
                area += a;
                sum += ((loop[i] - loop[0]) + (loop[i + 1] - loop[0])) * (a / 3);
            }
            return new AreaMassProperties { Centroid = loop[0] + sum / area };
        }

        /// <summary>The centre of the rectangle that the surface spans.</summary>
        public static AreaMassProperties Compute(Surface surface) =>
            new AreaMassProperties { Centroid = surface.PointAt(surface.Domain(0).Mid, surface.Domain(1).Mid) };
    }

    public class VolumeMassProperties
    {
        public double Volume { get; private set; }

        /// <summary>The enclosed volume of a closed brep whose faces point out.</summary>
        public static VolumeMassProperties Compute(Brep brep)
        {
            var origin = brep.GetBoundingBox(true).Min;
            double six = 0;
            foreach (var loop in brep.loops)
                for (int i = 1; i + 1 < loop.Count; i++)
                    six += (loop[0] - origin) * Vector3d.CrossProduct(loop[i] - origin, loop[i + 1] - origin);
            return new VolumeMassProperties { Volume = six / 6 };
        }
    }
}
