// Stand-in for Rhino (RhinoCommon), not the real library: a Brep here is a list of flat faces,
// each with one outer loop ordered counter-clockwise seen from outside, and only the kernel calls
// that BoxFish makes. See README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{
    public class Surface : GeometryBase
    {
        internal Plane frame;
        internal double width, height;

        internal Surface() { }
        internal Surface(Plane frame, double width, double height) { this.frame = frame; this.width = width; this.height = height; }

        public Interval Domain(int direction) => new Interval(0, direction == 0 ? width : height);
        public Point3d PointAt(double u, double v) => frame.PointAt(u, v);
        public Vector3d NormalAt(double u, double v) => frame.ZAxis;
        public override bool Transform(Transform xform) => frame.Transform(xform);
        public override BoundingBox GetBoundingBox(bool accurate) =>
            new BoundingBox(new[] { PointAt(0, 0), PointAt(width, 0), PointAt(0, height), PointAt(width, height) });
    }

    public class BrepFaceList : List<BrepFace> { }
    public class BrepEdgeList : List<BrepEdge> { }
    public class BrepLoopList : List<BrepLoop> { }

    public class BrepLoop
    {
        public List<BrepTrim> Trims { get; } = new List<BrepTrim>();
    }

    public class BrepTrim
    {
        public BrepEdge Edge { get; internal set; }
    }

    /// <summary>A face of a brep; as a surface it spans the rectangle that bounds the face in its own
    /// frame (X along its first edge, Z its outward normal).</summary>
    public class BrepFace : Surface
    {
        private readonly Brep brep;
        private readonly int index;
        internal List<Point3d> Loop => brep.loops[index];

        internal BrepFace(Brep brep, int index)
        {
            this.brep = brep;
            this.index = index;
            var loop = Loop;
            Vector3d x = loop[1] - loop[0];
            x.Unitize();
            Vector3d z = Brep.UnitNormal(loop);
            Vector3d y = Vector3d.CrossProduct(z, x);
            var us = loop.Select(p => (p - loop[0]) * x).ToList();
            var vs = loop.Select(p => (p - loop[0]) * y).ToList();
            frame = new Plane(loop[0] + x * us.Min() + y * vs.Min(), x, y) { ZAxis = z };
            width = us.Max() - us.Min();
            height = vs.Max() - vs.Min();
        }

        public Surface DuplicateSurface() => new Surface(frame, width, height);
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Loop);

        public BrepLoopList Loops
        {
            get
            {
                var loop = new BrepLoop();
                loop.Trims.AddRange(brep.SegmentEdges[index].Select(e => new BrepTrim { Edge = e }));
                return new BrepLoopList { loop };
            }
        }

        /// <summary>The face swept along the path's start-to-end vector.</summary>
        public Brep CreateExtrusion(Curve pathCurve, bool cap) => Brep.Prism(Loop, pathCurve.PointAtEnd - pathCurve.PointAtStart, cap);
    }

    /// <summary>An edge: the segment between two vertices of a face loop, with the faces that use it.</summary>
    public class BrepEdge : Curve
    {
        internal readonly List<int> FaceIndices = new List<int>();
        internal BrepEdge(Brep brep, Point3d from, Point3d to) : base(new[] { from, to }) { Brep = brep; }
        public Brep Brep { get; }
    }

    public class Brep : GeometryBase
    {
        internal readonly List<List<Point3d>> loops = new List<List<Point3d>>();
        internal readonly List<int> parts = new List<int>();
        private BrepFaceList faces;
        private BrepEdgeList edges;
        private List<List<BrepEdge>> segmentEdges;

        internal static double Tolerance => RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

        public BrepFaceList Faces
        {
            get
            {
                if (faces == null)
                {
                    faces = new BrepFaceList();
                    for (int i = 0; i < loops.Count; i++) faces.Add(new BrepFace(this, i));
                }
                return faces;
            }
        }

        public BrepEdgeList Edges { get { BuildEdges(); return edges; } }
        internal List<List<BrepEdge>> SegmentEdges { get { BuildEdges(); return segmentEdges; } }

        /// <summary>Numbers the edges in face order, each segment listed once per part of the brep.</summary>
        private void BuildEdges()
        {
            if (edges != null) return;
            edges = new BrepEdgeList();
            segmentEdges = new List<List<BrepEdge>>();
            var known = new Dictionary<(int, Point3d, Point3d), BrepEdge>();
            for (int f = 0; f < loops.Count; f++)
            {
                var loop = loops[f];
                var trims = new List<BrepEdge>();
                for (int i = 0; i < loop.Count; i++)
                {
                    Point3d a = loop[i], b = loop[(i + 1) % loop.Count];
                    var key = Less(a, b) ? (parts[f], a, b) : (parts[f], b, a);
                    if (!known.TryGetValue(key, out var edge))
                    {
                        known[key] = edge = new BrepEdge(this, a, b);
                        edges.Add(edge);
                    }
                    edge.FaceIndices.Add(f);
                    trims.Add(edge);
                }
                segmentEdges.Add(trims);
            }
        }

        private static bool Less(Point3d a, Point3d b) => a.X < b.X || (a.X == b.X && (a.Y < b.Y || (a.Y == b.Y && a.Z < b.Z)));

        internal void AddFace(IEnumerable<Point3d> loop, int part)
        {
            var clean = new List<Point3d>();
            foreach (var p in loop) if (clean.Count == 0 || clean[clean.Count - 1].DistanceTo(p) > RhinoMath.ZeroTolerance) clean.Add(p);
            while (clean.Count > 1 && clean[0].DistanceTo(clean[clean.Count - 1]) <= RhinoMath.ZeroTolerance) clean.RemoveAt(clean.Count - 1);
            if (clean.Count < 3 || Curve.AreaVector(clean).Length <= 1e-9) return;
            loops.Add(clean);
            parts.Add(part);
            Changed();
        }

        private void Changed() { faces = null; edges = null; segmentEdges = null; }

        /// <summary>The unit normal of a loop, exactly (0,0,±1) on a level one.</summary>
        internal static Vector3d UnitNormal(IList<Point3d> loop)
        {
            Vector3d n = Curve.AreaVector(loop);
            n.Unitize();
            if (loop.All(p => p.Z == loop[0].Z)) return new Vector3d(0, 0, Math.Sign(n.Z));
            if (Math.Abs(n.X) < 1e-12) n.X = 0;
            if (Math.Abs(n.Y) < 1e-12) n.Y = 0;
            if (Math.Abs(n.Z) < 1e-12) n.Z = 0;
            n.Unitize();
            return n;
        }

        public override bool Transform(Transform xform)
        {
            foreach (var loop in loops)
                for (int i = 0; i < loop.Count; i++) loop[i] = xform * loop[i];
            Changed();
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(loops.SelectMany(l => l));

        public Brep DuplicateBrep()
        {
            var copy = new Brep();
            for (int i = 0; i < loops.Count; i++) { copy.loops.Add(new List<Point3d>(loops[i])); copy.parts.Add(parts[i]); }
            return copy;
        }

        /// <summary>The loop swept by v: side faces, and with cap its two ends, all facing out.</summary>
        internal static Brep Prism(IList<Point3d> loop, Vector3d v, bool cap)
        {
            var b = new List<Point3d>(loop);
            if (Curve.AreaVector(b) * v < 0) b.Reverse();
            var brep = new Brep();
            for (int i = 0; i < b.Count; i++)
                brep.AddFace(new[] { b[i], b[(i + 1) % b.Count], b[(i + 1) % b.Count] + v, b[i] + v }, 0);
            if (cap)
            {
                brep.AddFace(Enumerable.Reverse(b), 0);
                brep.AddFace(b.Select(p => p + v), 0);
            }
            return brep;
        }

        /// <summary>Merges neighbouring faces that lie in one plane and share an edge.</summary>
        public bool MergeCoplanarFaces(double tolerance)
        {
            bool any = false;
            for (bool merged = true; merged;)
            {
                merged = false;
                foreach (var edge in Edges.Where(e => e.FaceIndices.Count == 2 && e.FaceIndices[0] != e.FaceIndices[1]))
                {
                    int f = edge.FaceIndices[0], g = edge.FaceIndices[1];
                    Vector3d nf = UnitNormal(loops[f]), ng = UnitNormal(loops[g]);
                    if (nf * ng < 1 - 1e-9 || Math.Abs((loops[g][0] - loops[f][0]) * nf) > tolerance) continue;
                    var a = StartAfter(loops[f], edge.PointAtStart, edge.PointAtEnd) ?? StartAfter(loops[f], edge.PointAtEnd, edge.PointAtStart);
                    var b = a == null ? null : StartAfter(loops[g], a[0], a[a.Count - 1]);
                    if (b == null) continue;
                    loops[f] = a.Concat(b.Skip(1).Take(b.Count - 2)).ToList();
                    loops.RemoveAt(g);
                    parts.RemoveAt(g);
                    Changed();
                    merged = any = true;
                    break;
                }
            }
            return any;
        }

        /// <summary>The loop turned to start at `to`, where it runs from `from` to `to`, so it ends at `from`.</summary>
        private static List<Point3d> StartAfter(List<Point3d> loop, Point3d from, Point3d to)
        {
            for (int i = 0; i < loop.Count; i++)
                if (loop[i] == from && loop[(i + 1) % loop.Count] == to)
                    return loop.Skip(i + 1).Concat(loop.Take(i + 1)).ToList();
            return null;
        }

        /// <summary>The brep's section by the plane, joined into polylines.</summary>
        public static Curve[] CreateContourCurves(Brep brepToContour, Plane sectionPlane)
        {
            Vector3d n = sectionPlane.ZAxis;
            n.Unitize();
            var segments = new List<Curve>();
            foreach (var loop in brepToContour.loops)
            {
                var d = loop.Select(p => { double s = (p - sectionPlane.Origin) * n; return Math.Abs(s) <= Tolerance ? 0 : s; }).ToList();
                if (d.All(s => s == 0)) continue;
                int m = loop.Count;
                Vector3d along = Vector3d.CrossProduct(UnitNormal(loop), n);
                if (d.All(s => s >= 0) || d.All(s => s <= 0))
                {
                    for (int i = 0; i < m; i++)
                    {
                        Point3d a = loop[i], b = loop[(i + 1) % m];
                        if (d[i] == 0 && d[(i + 1) % m] == 0) segments.Add((b - a) * along >= 0 ? new LineCurve(a, b) : new LineCurve(b, a));
                    }
                    continue;
                }
                var hits = new List<Point3d>();
                for (int i = 0; i < m; i++)
                {
                    Point3d a = loop[i], b = loop[(i + 1) % m];
                    double da = d[i], db = d[(i + 1) % m];
                    if (da == 0) hits.Add(a);
                    if (da * db < 0) hits.Add(a + (b - a) * (da / (da - db)));
                }
                hits = hits.OrderBy(p => (p - sectionPlane.Origin) * along).ToList();
                for (int i = 0; i + 1 < hits.Count; i += 2)
                    if (hits[i].DistanceTo(hits[i + 1]) > Tolerance) segments.Add(new LineCurve(hits[i], hits[i + 1]));
            }
            return Curve.JoinCurves(segments);
        }

        /// <summary>Two polylines with the same number of vertices give the flat quads between matching segments.</summary>
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
        {
            // Only two curves with equal vertex counts are lofted here, and start, end, loftType
            // and closed are ignored. RhinoCommon's loft takes any number of section curves and
            // follows loftType and closed.
            var list = curves.ToList();
            if (list.Count != 2 || list[0].Vertices.Count != list[1].Vertices.Count || list[0].Vertices.Count < 2) return null;
            var a = new List<Point3d>(list[0].Vertices);
            var b = new List<Point3d>(list[1].Vertices);
            if (list[0].IsClosed)
            {
                var rise = new BoundingBox(b).Center - new BoundingBox(a).Center;
                if (Curve.AreaVector(list[0].OpenVertices) * rise < 0) { a.Reverse(); b.Reverse(); }
            }
            var brep = new Brep();
            for (int i = 0; i + 1 < a.Count; i++) brep.AddFace(new[] { a[i], a[i + 1], b[i + 1], b[i] }, 0);
            return new[] { brep };
        }

        /// <summary>One brep holding every face of every part; each part keeps its own edges.</summary>
        public static Brep MergeBreps(IEnumerable<Brep> brepsToMerge, double tolerance)
        {
            var list = brepsToMerge.Where(b => b != null).ToList();
            if (list.Count == 0) return null;
            var merged = new Brep();
            int offset = 0;
            foreach (var brep in list)
            {
                for (int i = 0; i < brep.loops.Count; i++) merged.AddFace(brep.loops[i], brep.parts[i] + offset);
                offset += brep.parts.DefaultIfEmpty(0).Max() + 1;
            }
            return merged;
        }

        /// <summary>A new brep with a flat face in every closed loop of naked edges; null where it capped nothing.</summary>
        public Brep CapPlanarHoles(double tolerance)
        {
            var next = new Dictionary<(int, Point3d), Point3d>();
            foreach (var edge in Edges.Where(e => e.FaceIndices.Count == 1))
            {
                int f = edge.FaceIndices[0];
                bool forward = StartAfter(loops[f], edge.PointAtStart, edge.PointAtEnd) != null;
                next[(parts[f], forward ? edge.PointAtStart : edge.PointAtEnd)] = forward ? edge.PointAtEnd : edge.PointAtStart;
            }
            var capped = DuplicateBrep();
            int added = 0;
            while (next.Count > 0)
            {
                var first = next.Keys.First();
                var hole = new List<Point3d> { first.Item2 };
                var key = first;
                bool closed = false;
                while (!closed && next.TryGetValue(key, out var to))
                {
                    next.Remove(key);
                    closed = to == hole[0];
                    if (!closed) hole.Add(to);
                    key = (first.Item1, to);
                }
                if (!closed || hole.Count < 3 || !new PolylineCurve(hole.Append(hole[0])).TryGetPlane(out _, tolerance)) continue;
                hole.Reverse();
                capped.AddFace(hole, first.Item1);
                added++;
            }
            return added > 0 ? capped : null;
        }

        /// <summary>For a prism standing on a level face: its bottom outline (counter-clockwise from +Z)
        /// and its height range. False where a face is neither level nor upright.</summary>
        private static bool IsLevelPrism(Brep brep, out List<Point3d> outline, out double z0, out double z1)
        {
            var box = brep.GetBoundingBox(true);
            z0 = box.Min.Z; z1 = box.Max.Z;
            double bottom = z0;
            outline = brep.loops.FirstOrDefault(l => l.All(p => Math.Abs(p.Z - bottom) <= Tolerance) && UnitNormal(l).Z < 0);
            if (outline == null || !LevelOrUpright(brep)) return false;
            outline = Enumerable.Reverse(outline).ToList();
            return true;
        }

        /// <summary>True where every face is level or upright.</summary>
        private static bool LevelOrUpright(Brep brep) => brep.loops.Select(l => UnitNormal(l).Z).All(z => z == 0 || Math.Abs(z) == 1);

        /// <summary>Splits a prism standing on a level face by an upright cutter: the pieces inside the
        /// cutter's footprint come first, then those outside, each a closed prism over its height.</summary>
        public static Brep[] CreateBooleanSplit(Brep firstBrep, Brep secondBrep, double tolerance)
        {
            // Any other pair, such as a first brep or a cutter with a slanted face, gives an empty
            // array here, while RhinoCommon's split works on general breps.
            if (firstBrep == null || secondBrep == null || !IsLevelPrism(firstBrep, out var outline, out double z0, out double z1)) return new Brep[0];
            var cutBox = secondBrep.GetBoundingBox(true);
            if (!LevelOrUpright(secondBrep) || cutBox.Max.Z <= z0 || cutBox.Min.Z >= z1) return new Brep[0];
            var floor = new List<Curve>();
            foreach (var loop in secondBrep.loops.Where(l => UnitNormal(l).Z == 0))
            {
                double low = loop.Min(p => p.Z);
                for (int i = 0; i < loop.Count; i++)
                {
                    Point3d a = loop[i], b = loop[(i + 1) % loop.Count];
                    if (Math.Abs(a.Z - low) <= tolerance && Math.Abs(b.Z - low) <= tolerance)
                        floor.Add(new LineCurve(new Point3d(a.X, a.Y, 0), new Point3d(b.X, b.Y, 0)));
                }
            }
            PathD Path(IEnumerable<Point3d> pts) => new PathD(pts.Select(p => new PointD(p.X, p.Y)));
            var subject = new PathsD { Path(outline) };
            var clip = new PathsD(Curve.JoinCurves(floor).Where(c => c.IsClosed).Select(c => Path(c.OpenVertices)));
            var inside = Clipper.Intersect(subject, clip, FillRule.NonZero, 6);
            var outside = Clipper.Difference(subject, clip, FillRule.NonZero, 6);
            if (inside.Count == 0 || outside.Count == 0) return new Brep[0];
            return inside.Concat(outside).Where(p => Clipper.Area(p) > 0)
                .Select(p => Prism(p.Select(q => new Point3d(q.x, q.y, z0)).ToList(), new Vector3d(0, 0, z1 - z0), true)).ToArray();
        }

        /// <summary>For a prism standing on a level face, cuts each chosen edge of its top or bottom face:
        /// Chamfer with one flat face d back along both neighbouring faces, Fillet with a quarter circle of
        /// radius d in four flat steps. Empty for other breps, or where d is half the height or more.</summary>
        public static Brep[] CreateFilletEdges(Brep brep, IEnumerable<int> edgeIndices, IEnumerable<double> startRadii, IEnumerable<double> endRadii,
            BlendType blendType, RailType railType, double tolerance)
        {
            // endRadii and railType are ignored, so each edge keeps its start radius along its
            // whole length, while RhinoCommon's fillet can vary the radius from start to end.
            if (!IsLevelPrism(brep, out var outline, out double z0, out double z1)) return new Brep[0];
            int n = outline.Count;
            var topRadius = new double[n];
            var bottomRadius = new double[n];
            foreach (var (index, radius) in edgeIndices.Zip(startRadii, (i, r) => (i, r)))
            {
                if (radius >= (z1 - z0) / 2) return new Brep[0];
                var edge = brep.Edges[index];
                Point3d a = edge.PointAtStart, b = edge.PointAtEnd;
                bool top = Math.Abs(a.Z - z1) <= tolerance && Math.Abs(b.Z - z1) <= tolerance;
                if (radius <= 0 || !top && (Math.Abs(a.Z - z0) > tolerance || Math.Abs(b.Z - z0) > tolerance)) continue;
                bool Same(Point3d u, Point3d v) => Math.Abs(u.X - v.X) <= tolerance && Math.Abs(u.Y - v.Y) <= tolerance;
                for (int i = 0; i < n; i++)
                {
                    Point3d p = outline[i], q = outline[(i + 1) % n];
                    if (Same(p, a) && Same(q, b) || Same(p, b) && Same(q, a)) (top ? topRadius : bottomRadius)[i] = radius;
                }
            }

            // The profile of one blend: (inset, rise) pairs from where it starts on the side face to the cap.
            int steps = blendType == BlendType.Chamfer ? 1 : 4;
            var profile = Enumerable.Range(0, steps + 1).Select(k => k * Math.PI / 2 / steps)
                .Select(t => blendType == BlendType.Chamfer ? (inset: t / (Math.PI / 2), rise: t / (Math.PI / 2)) : (inset: 1 - Math.Cos(t), rise: Math.Sin(t))).ToList();
            double Inset(double rise)
            {
                if (rise <= 0) return 0;
                for (int k = 1; k < profile.Count; k++)
                    if (rise <= profile[k].rise)
                        return profile[k - 1].inset + (profile[k].inset - profile[k - 1].inset) * (rise - profile[k - 1].rise) / (profile[k].rise - profile[k - 1].rise);
                return 1;
            }
            double EdgeInset(int i, double z) => Math.Max(
                topRadius[i] > 0 ? topRadius[i] * Inset((z - (z1 - topRadius[i])) / topRadius[i]) : 0,
                bottomRadius[i] > 0 ? bottomRadius[i] * Inset(((z0 + bottomRadius[i]) - z) / bottomRadius[i]) : 0);

            var levels = new List<double> { z0, z1 };
            for (int i = 0; i < n; i++)
                foreach (var step in profile)
                {
                    if (topRadius[i] > 0) levels.Add(z1 - topRadius[i] + step.rise * topRadius[i]);
                    if (bottomRadius[i] > 0) levels.Add(z0 + bottomRadius[i] - step.rise * bottomRadius[i]);
                }
            levels = levels.OrderBy(z => z).Aggregate(new List<double>(), (l, z) => { if (l.Count == 0 || z - l[l.Count - 1] > 1e-9) l.Add(z); return l; });

            var rings = levels.Select(z =>
            {
                var starts = new List<Point3d>();
                var dirs = new List<Vector3d>();
                for (int i = 0; i < n; i++)
                {
                    Vector3d dir = outline[(i + 1) % n] - outline[i];
                    Vector3d inward = Vector3d.CrossProduct(Vector3d.ZAxis, dir);
                    inward.Unitize();
                    starts.Add(new Point3d(outline[i].X, outline[i].Y, z) + inward * EdgeInset(i, z));
                    dirs.Add(dir);
                }
                return Enumerable.Range(0, n).Select(j => Curve.Crossing(starts[(j - 1 + n) % n], dirs[(j - 1 + n) % n], starts[j], dirs[j])).ToList();
            }).ToList();

            var result = new Brep();
            result.AddFace(Enumerable.Reverse(rings[0]), 0);
            result.AddFace(rings[rings.Count - 1], 0);
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                if (topRadius[i] == 0 && bottomRadius[i] == 0)
                    result.AddFace(new[] { rings[0][i] }.Concat(rings.Select(r => r[j])).Concat(rings.Skip(1).Select(r => r[i]).Reverse()), 0);
                else
                    for (int k = 0; k + 1 < rings.Count; k++)
                        result.AddFace(new[] { rings[k][i], rings[k][j], rings[k + 1][j], rings[k + 1][i] }, 0);
            }
            return new[] { result };
        }

        /// <summary>An open one-face brep; null where the points enclose no area or are not in one plane.</summary>
        public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4, double tolerance)
        {
            var loop = new List<Point3d> { corner1, corner2, corner3, corner4 };
            if (!new PolylineCurve(loop.Append(corner1)).TryGetPlane(out _, tolerance)) return null;
            var brep = new Brep();
            brep.AddFace(loop, 0);
            return brep.loops.Count == 1 ? brep : null;
        }
    }
}
