/*
 * Turns segmented slab points into rectangular slab blocks, one block per run of points that share
 * roughly the same Y and Z. With orthogonality on, the input points are used as given. With it
 * off, each branch's points are first rotated and shifted into the frame of the matching outline
 * polyline. The points of each run are then sorted by X and cut into short runs. A line through
 * each short run is widened into a 300-wide rectangle and extruded 300 high. In the non-orthogonal
 * case, blocks are also built at each row's two ends, trimmed against a solid raised from the
 * nearest outline, and merged into per-height groups with the inner blocks.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using QuikGraph;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace BoxFish.CreateBlock
{
    /// <summary>
    /// Grasshopper component. All its work happens in SolveInstance, which reads the three inputs,
    /// builds the point runs and blocks in one pass, and writes two output trees.
    /// </summary>
    public class SlabBlocks : GH_Component
    {
        /// <summary>
        /// Sets the name, nickname, description, tab and panel shown in the Grasshopper ribbon.
        /// </summary>
        public SlabBlocks()
          : base("CreateSlabBlocks", "SlabBlock",
              "Create Slab Blocks from the pointcloud",
              "BoxFish", "Construct Geometry")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Tree access keeps the segmented branches apart; in non-orthogonal mode each branch
            // is paired with the polyline branch that has the same path.
            pManager.AddPointParameter("Slab Points", "S", "Input segmented slab points from Segment Geoemtry Component", GH_ParamAccess.tree);
            // Only the first curve of each branch is read, and only when it is a PolylineCurve;
            // its branch path must match a point branch to be used.
            pManager.AddCurveParameter("Polylines", "P", "Input segmented slab points from Segment Geoemtry Component", GH_ParamAccess.tree);
            // Read as an item; true uses the points as they are, false aligns each branch to its
            // outline first and adds the trimmed edge blocks.
            pManager.AddBooleanParameter("Orthogonality", "O", "Toggle true if geometry is orthogonal", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Receives dividedPoints: one branch per short run, plus the end pairs in
            // non-orthogonal mode.
            pManager.AddPointParameter("Slab Points", "S", "Output tree of Slab points to input into GenerateBlock Component", GH_ParamAccess.tree);
            // Receives the extruded blocks; in non-orthogonal mode there is one branch per height
            // level, numbered from low to high.
            pManager.AddBrepParameter("Orthogonal Blocks", "SB", "Output tree of Slab points to input into GenerateBlock Component", GH_ParamAccess.tree);
        }

        /// <summary>
        /// Runs in three stages. Points are gathered into allPts, then grouped into rows, then the
        /// rows are cut into runs and extruded. Later stages read the trees filled by earlier ones,
        /// so their order matters.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The default is overwritten by input 2; if that input is missing, the method returns
            // before using it.
            bool orthogonality = true;
            GH_Structure<GH_Point> pointTree = new GH_Structure<GH_Point>();
            GH_Structure<GH_Curve> polylineTree = new GH_Structure<GH_Curve>();

            // Serves both as the bin width for grouping points by Y and Z and as the tolerance
            // passed to Curve.Offset.
            double tolerance = 5.0;

            // Any missing input ends the solve early, so both outputs stay empty for that run.
            if (!DA.GetDataTree(0, out pointTree)) { return; }
            if (!DA.GetDataTree(1, out polylineTree))
            { return; }
            if (!DA.GetData(2, ref orthogonality)) { return; }

            // Block height. Half of it (150) is reused as the run end extension, the offset to
            // each side (giving a block width of 300) and the upward shift of each block.
            double heightBrep = 300;

            GH_Structure<GH_Point> allPts = new GH_Structure<GH_Point>();


            // Orthogonal mode copies each branch under its own path, dropping null and invalid
            // points, so that the grouping below sees every usable point.
            if (orthogonality == true)
            {
                for (int i = 0; i < pointTree.PathCount; i++)
                {
                    // Cast and filter drop null and invalid entries, so points with no geometry
                    // never reach the bounding boxes or grouping.
                    var pts = pointTree.get_Branch(i).Cast<GH_Point>().ToList()
                             .Where(point => point != null && point.IsValid)
                             .ToList();

                    // Empty branches are skipped, so no empty path is added to allPts.
                    if (pts.Count > 0)
                    {
                        allPts.AppendRange(pts, pointTree.get_Path(i));
                    }
                }
            }

            // These trees are filled only in non-orthogonal mode. extrudedCurves later supplies
            // the outlines used to build the cutters.
            GH_Structure<GH_Curve> extrudedCurves = new GH_Structure<GH_Curve>();
            GH_Structure<GH_Vector> axisTree = new GH_Structure<GH_Vector>();
            GH_Structure<GH_Point> transPtsTree = new GH_Structure<GH_Point>();
            GH_Structure<GH_Vector> transVectorTree = new GH_Structure<GH_Vector>();

            if (orthogonality == false)
            {
                // Holds the filtered points under their original paths, so each one can be looked
                // up by the path of its outline branch.
                GH_Structure<GH_Point> outputPts = new GH_Structure<GH_Point>();
                for (int i = 0; i < pointTree.PathCount; i++)

                {
                    {
                        var pts = pointTree.get_Branch(i).Cast<GH_Point>().ToList()
                             .Where(point => point != null && point.IsValid)
                             .ToList();

                        if (pts.Count > 0)
                        {
                            outputPts.AppendRange(pts, pointTree.get_Path(i));
                        }
                    }
                }
                // Walks the outline tree and pairs each outline with the point branch that has the
                // same path.
                for (int i = 0; i < polylineTree.PathCount; i++)
                {
                    GH_Path path = polylineTree.Paths[i];

                    var curves = polylineTree.get_Branch(path).Cast<GH_Curve>().ToList();
                    // When the point tree has no branch at this path, the null-conditional gives
                    // null and the check below skips the branch.
                    var pts = outputPts.get_Branch(path)?.Cast<GH_Point>().ToList();

                    // A branch contributes nothing unless it has at least one curve and at least
                    // one point, and the first curve is a PolylineCurve.
                    if (curves != null && curves.Count > 0 && pts != null && pts.Count > 0)
                    {
                        // Cast the geometry of the GH_Curve to PolylineCurve if possible
                        if (curves[0].Value is PolylineCurve polylineCurve)
                        {
                            PolylineCurve curve;
                            Polyline newpolyline = polylineCurve.ToPolyline(); // Convert to Polyline
                            // Finds the longest segment. The strict comparison keeps the first of
                            // several equal-length segments.
                            int longestSegmentIndex = 0;
                            double maxLength = 0;

                            // Loop through each segment of the polyline
                            for (int j = 0; j < newpolyline.SegmentCount; j++)
                            {
                                Line segment = newpolyline.SegmentAt(j);
                                double segmentLength = segment.Length;

                                if (segmentLength > maxLength)
                                {
                                    maxLength = segmentLength;
                                    longestSegmentIndex = j;
                                }
                            }

                            // Get the longest line segment
                            Line longestLine = newpolyline.SegmentAt(longestSegmentIndex);
                            // Orients the segment so it runs toward larger X, or toward larger Y
                            // when vertical. This keeps its direction within a half-turn, so the
                            // rotation below always brings it to +X. For example, a direction of
                            // (0,-1) is flipped to (0,1).
                            if (longestLine.From.X > longestLine.To.X || (longestLine.From.X == longestLine.To.X && longestLine.From.Y > longestLine.To.Y))
                            {
                                longestLine.Flip();
                            }

                            // Calculate direction of the longest line
                            Vector3d direction = longestLine.To - longestLine.From;
                            // Must be unit length, because its X and Y feed Atan2 and it is stored
                            // in axisTree.
                            direction.Unitize();

                            // Calculate transformation to align the longest line along the X-axis
                            Transform transformation = Transform.Rotation(-Math.Atan2(direction.Y, direction.X), Vector3d.ZAxis, longestLine.From);

                            // Transform the polyline curve to align and fix with this transformation
                            newpolyline.Transform(transformation);

                            //Change curveValue to aligned Polyline 
                            curve = new PolylineCurve(newpolyline);

                            //adding to the TreeList to CurveList
                            extrudedCurves.Append(new GH_Curve(curve), path);

                            //Now getting the new Pointssss!!

                            Point3d avgVec = Point3d.Origin;
                            var vectors = pts.Select(p => p.Value).ToList();
                            // Applies the same rotation to every point so the points stay
                            // registered with the rotated outline.
                            for (int j = 0; j < vectors.Count; j++)
                            {
                                Point3d pt = vectors[j];
                                pt.Transform(transformation);
                                avgVec += pt;
                                vectors[j] = pt; // Update the point in the list if needed elsewhere
                            }
                            avgVec /= vectors.Count;

                            //Transforming to the polyline vectors
                            BoundingBox bBoxValue = curve.GetBoundingBox(false);
                            Point3d cenCur = bBoxValue.Center;

                            // After rotation, the points' bounding-box centre is moved onto the
                            // outline's centre. For example, an outline centre of (500,200,3000)
                            // and a point centre of (480,210,2990) give a translation of
                            // (20,-10,10). Z is included in that shift.
                            BoundingBox box = new BoundingBox(vectors);
                            Point3d cenPoints = box.Center;
                            Vector3d translation = cenCur - cenPoints;

                            for (int j = 0; j < vectors.Count; j++)
                            {
                                Point3d pt = vectors[j];
                                pt += translation; // Apply the translation
                                vectors[j] = pt;   // Update the point in the list if needed
                            }

                            //adding the vectors tp the GHPoints and AppendRanges to the structure.
                            var ghPts = vectors.Select(p => new GH_Point(p)).ToList();
                            // allPts gets the aligned points under the outline's path, so both
                            // modes feed the grouping below the same way.
                            allPts.AppendRange(ghPts, path);
                            axisTree.Append(new GH_Vector(direction), path);

                            // The rotation pivots on this point, so it stays fixed, and the stored
                            // point is just the segment start moved by the translation.
                            Point3d transLongLine = longestLine.From;
                            transLongLine.Transform(transformation);
                            transLongLine += translation;
                            transPtsTree.Append(new GH_Point(transLongLine), path);
                            transVectorTree.Append(new GH_Vector(translation), path);
                        }
                    }
                }
            }

            //First Groupin the points tha are in the situate: 
            var groupedPoints = allPts.FlattenData()
                                     .GroupBy(pt => new
                                     {
                                         Y = Math.Round(pt.Value.Y / tolerance),
                                         Z = Math.Round(pt.Value.Z / tolerance)
                                     })
                                     .ToList();

            // Each row becomes branch {i}, numbered in the order its first point appeared in the
            // flattened data.
            GH_Structure<GH_Point> outputPointTree = new GH_Structure<GH_Point>();

            for (int i = 0; i < groupedPoints.Count; i++)
            {
                outputPointTree.AppendRange(groupedPoints[i], new GH_Path(i));
            }

            // Every grouped point becomes a vertex. Points that are adjacent in each row's stored
            // order (not X order) are linked by an edge.
            UndirectedGraph<GH_Point, Edge<GH_Point>> graph = new UndirectedGraph<GH_Point, Edge<GH_Point>>();

            for (int i = 0; i < outputPointTree.PathCount; i++)
            {
                var path = outputPointTree.Paths[i];
                var points = outputPointTree.get_Branch(path).Cast<GH_Point>().ToList();

                foreach (var point in points)
                {
                    graph.AddVertex(point);
                }
            }

            for (int i = 0; i < outputPointTree.PathCount; i++)
            {
                var points = outputPointTree.get_Branch(i).Cast<GH_Point>().ToList();
                for (int j = 0; j < points.Count - 1; j++)
                {
                    graph.AddEdge(new Edge<GH_Point>(points[j], points[j + 1]));
                }
            }



            // Orthobreps collects the run blocks; edgeBlocks collects only the blocks built at row
            // ends in non-orthogonal mode.
            GH_Structure<GH_Brep> Orthobreps = new GH_Structure<GH_Brep>();
            GH_Structure<GH_Brep> edgeBlocks = new GH_Structure<GH_Brep>();
            // Declared once and reassigned for each height level in the trimming loop below.
            Brep cutter = new Brep();

            GH_Structure<GH_Brep> breps2 = new GH_Structure<GH_Brep>();
            GH_Structure<GH_Curve> newCurves = new GH_Structure<GH_Curve>();
            GH_Structure<GH_Brep> breps3 = new GH_Structure<GH_Brep>();
            GH_Structure<GH_Brep> breps4 = new GH_Structure<GH_Brep>();
            GH_Structure<GH_Curve> newCurves2 = new GH_Structure<GH_Curve>();
            GH_Structure<GH_Curve> newCurvesAxis = new GH_Structure<GH_Curve>();
            GH_Structure<GH_Curve> newCurvesFinal = new GH_Structure<GH_Curve>();
            GH_Structure<GH_Curve> newCurvesFinal2 = new GH_Structure<GH_Curve>();
            GH_Structure<GH_Curve> newCurvesFinalAxis = new GH_Structure<GH_Curve>();


            GH_Structure<GH_Point> dividedPoints = new GH_Structure<GH_Point>();
            GH_Structure<GH_Point> dividedPoints2 = new GH_Structure<GH_Point>();
            GH_Structure<GH_Point> finalPoints = new GH_Structure<GH_Point>();

            if (orthogonality == true)
            {
                for (int i = 0; i < outputPointTree.PathCount; i++)
                {
                    // Sorting by X makes the first and last points of each short run its extreme
                    // points along the row.
                    var pts = outputPointTree.get_Branch(i).Cast<GH_Point>()
                           .OrderBy(pt => pt.Value.X)
                           .ToList();

                    // Check if there are at least 2 points to process
                    while (pts.Count >= 2)
                    {
                        List<GH_Point> chunk = new List<GH_Point>();

                        // The appropriate condition for chunk size adjustment
                        if (pts.Count >= 5 && pts.Count % 5 != 1)
                        {
                            chunk = pts.Take(5).ToList();
                            pts = pts.Skip(5).ToList();
                        }
                        else if (pts.Count >= 3 && pts.Count % 3 != 1)
                        {
                            chunk = pts.Take(3).ToList();
                            pts = pts.Skip(3).ToList();
                        }
                        else if (pts.Count == 2) // Handles the case with exactly 2 points left
                        {
                            chunk = pts;
                            pts = new List<GH_Point>(); // End loop
                        }
                        else // Handles last remainder with 1 point or unexpected cases
                        {
                            chunk.AddRange(pts);
                            pts = new List<GH_Point>(); // Prevent unnecessary loops
                        }

                        // The second index is the running branch count across all rows, so every
                        // run gets a unique path {row, n}.
                        dividedPoints.AppendRange(chunk, new GH_Path(i, dividedPoints.PathCount));
                    }
                }

                for (int i = 0; i < dividedPoints.Branches.Count; i++)
                {
                    // This loop builds one block from each short run.
                    double dist = heightBrep / 2;
                    // A run always has at least two points, so the last and first indices below are
                    // valid.
                    var path = dividedPoints.Paths[i];
                    var pts = dividedPoints.get_Branch(path).OfType<GH_Point>().ToList();

                    if (pts.Count >= 2)
                    {
                        var near1 = pts[pts.Count - 1].Value;
                        var near2 = pts[0].Value;

                        // For example, run ends at X = 0 and X = 1000 give a line from -150 to
                        // 1150 along the row.
                        Line line = new Line(near2, near1);
                        Line lineCurve = new Line(line.From - dist * line.UnitTangent, line.To + dist * line.UnitTangent);
                        Curve curve = new PolylineCurve(new Point3d[] { lineCurve.From, lineCurve.To }).ToNurbsCurve();
                        // Joining a single curve returns it as one curve, so index 0 is the
                        // extended line.
                        curve = Curve.JoinCurves(new[] { curve })[0];
                        newCurves.Append(new GH_Curve(curve), path);

                        // The run is level, so the offset plane is horizontal: its normal is world Z.
                        Vector3d normal = Vector3d.ZAxis;

                        Plane workingPlane = new Plane(near2, normal);

                        // Offsets of ±150 in the horizontal plane give the long sides of a
                        // rectangle 300 wide. For example, a row at Y = 0 gives sides at Y = 150
                        // and Y = -150.
                        Curve[] offsetCurve1 = curve.Offset(workingPlane, dist, tolerance, CurveOffsetCornerStyle.Sharp);
                        Curve[] offsetCurve2 = curve.Offset(workingPlane, -dist, tolerance, CurveOffsetCornerStyle.Sharp);

                        // If either offset fails, the run gets no block.
                        if (offsetCurve1.Length > 0 && offsetCurve2.Length > 0)
                        {
                            Curve newCurve1 = offsetCurve1[0];
                            Curve newCurve2 = offsetCurve2[0];

                            // Join all segments into a single curve if multiple segments exist
                            if (offsetCurve1.Length > 1)
                            {
                                newCurve1 = Curve.JoinCurves(offsetCurve1)[0];
                            }
                            if (offsetCurve2.Length > 1)
                            {
                                newCurve2 = Curve.JoinCurves(offsetCurve2)[0];
                            }
                            // Connecting the matching start points and the matching end points
                            // closes the two offsets into a rectangle.
                            Line connectionLine1 = new Line(newCurve1.PointAtStart, newCurve2.PointAtStart);
                            Line connectionLine2 = new Line(newCurve1.PointAtEnd, newCurve2.PointAtEnd);

                            // The join can return several curves; each non-null one is kept and
                            // extruded separately.
                            var curves = Curve.JoinCurves(new Curve[] { newCurve1, newCurve2, connectionLine1.ToNurbsCurve(), connectionLine2.ToNurbsCurve() });
                            if (curves != null && curves.Length > 0)
                            {
                                foreach (Curve joinedCurve in curves)
                                {
                                    if (joinedCurve != null)
                                    {
                                        newCurves2.Append(new GH_Curve(joinedCurve), path);
                                        newCurvesAxis.Append(new GH_Curve(joinedCurve), path);
                                        Extrusion extrusion;
                                        // The sign of the 300 height follows the outline's
                                        // winding.
                                        if (joinedCurve.ClosedCurveOrientation() == CurveOrientation.Clockwise)
                                        {
                                            extrusion = Extrusion.Create(joinedCurve, heightBrep, true);
                                        }
                                        else
                                        {
                                            extrusion = Extrusion.Create(joinedCurve, -heightBrep, true);
                                        }
                                        Brep block = extrusion?.ToBrep();
                                        if (block != null)
                                        {
                                            // The finished block is lifted by 150, half its
                                            // height.
                                            var transform = Transform.Translation(0, 0, dist);
                                            block.Transform(transform);  // Transform the cloned Brep
                                            Orthobreps.Append(new GH_Brep(block), path);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else if (orthogonality == false)
            {
                // Loop through each component and extract the two points of lowest x and highest x
                for (int i = 0; i < outputPointTree.PathCount; i++)
                {
                    // Extract and sort points based on the x-coordinate
                    var pts = outputPointTree.get_Branch(i).Cast<GH_Point>()
                           .OrderBy(pt => pt.Value.X)
                           .ToList();

                    // Rows with fewer than two points add no end pair. Their single point is not
                    // enough to start the chunking loop below either.
                    if (pts.Count >= 2)
                    {
                        // Get the first two points after sorting
                        var nearZeroPtsList = pts.Take(2).ToList();

                        // Reverse the sorted list to get the last two points (highest X)
                        var nearHundredPtsList = pts.Skip(Math.Max(0, pts.Count - 2)).Reverse().ToList();

                        // End pairs go under {row,0} for the low end and {row,1} for the high end.
                        // They are written both to dividedPoints2, for the edge blocks, and to the
                        // output points.
                        dividedPoints2.AppendRange(nearZeroPtsList, new GH_Path(i, 0));
                        dividedPoints2.AppendRange(nearHundredPtsList, new GH_Path(i, 1));

                        dividedPoints.AppendRange(nearZeroPtsList, new GH_Path(i, 0));
                        dividedPoints.AppendRange(nearHundredPtsList, new GH_Path(i, 1));
                    }

                    // Removes every point already used in any end pair, so only the inner points
                    // are cut into runs. In the example above, that leaves 200 to 700.
                    var minRemainingPts = pts.Except(dividedPoints2.Branches.SelectMany(b => b)).ToList();

                    while (minRemainingPts.Count >= 2)
                    {
                        List<GH_Point> chunk = new List<GH_Point>();

                        // The appropriate condition for chunk size adjustment
                        if (minRemainingPts.Count >= 5 && minRemainingPts.Count % 5 != 1)
                        {
                            chunk = minRemainingPts.Take(5).ToList();
                            minRemainingPts = minRemainingPts.Skip(5).ToList();
                        }
                        else if (minRemainingPts.Count >= 3 && minRemainingPts.Count % 3 != 1)
                        {
                            chunk = minRemainingPts.Take(3).ToList();
                            minRemainingPts = minRemainingPts.Skip(3).ToList();
                        }
                        else if (minRemainingPts.Count == 2) // Handles the case with exactly 2 points left
                        {
                            chunk = minRemainingPts;
                            minRemainingPts = new List<GH_Point>(); // End loop
                        }
                        else // Handles last remainder with 1 point or unexpected cases
                        {
                            chunk.AddRange(minRemainingPts);
                            minRemainingPts = new List<GH_Point>(); // Prevent unnecessary loops
                        }

                        // Inner runs go to finalPoints for blocks and to dividedPoints for output.
                        // Indexing by dividedPoints.PathCount keeps their paths clear of the
                        // end-pair paths.
                        finalPoints.AppendRange(chunk, new GH_Path(i, finalPoints.PathCount));
                        dividedPoints.AppendRange(chunk, new GH_Path(i, dividedPoints.PathCount));
                    }
                }

                // Builds the inner-run blocks exactly as in orthogonal mode and adds them to
                // Orthobreps.
                for (int i = 0; i < finalPoints.Branches.Count; i++)
                {
                    double dist = heightBrep / 2;
                    var path = finalPoints.Paths[i];
                    var pts = finalPoints.get_Branch(path).OfType<GH_Point>().ToList();

                    if (pts.Count >= 2)
                    {
                        var near1 = pts[pts.Count - 1].Value;
                        var near2 = pts[0].Value;

                        Line line = new Line(near2, near1);
                        Line lineCurve = new Line(line.From - dist * line.UnitTangent, line.To + dist * line.UnitTangent);
                        Curve curve = new PolylineCurve(new Point3d[] { lineCurve.From, lineCurve.To }).ToNurbsCurve();
                        curve = Curve.JoinCurves(new[] { curve })[0];
                        newCurves.Append(new GH_Curve(curve), path);

                        Vector3d normal = Vector3d.ZAxis;

                        Plane workingPlane = new Plane(near2, normal);

                        Curve[] offsetCurve1 = curve.Offset(workingPlane, dist, tolerance, CurveOffsetCornerStyle.Sharp);
                        Curve[] offsetCurve2 = curve.Offset(workingPlane, -dist, tolerance, CurveOffsetCornerStyle.Sharp);

                        if (offsetCurve1.Length > 0 && offsetCurve2.Length > 0)
                        {
                            Curve newCurve1 = offsetCurve1[0];
                            Curve newCurve2 = offsetCurve2[0];

                            // Join all segments into a single curve if multiple segments exist
                            if (offsetCurve1.Length > 1)
                            {
                                newCurve1 = Curve.JoinCurves(offsetCurve1)[0];
                            }
                            if (offsetCurve2.Length > 1)
                            {
                                newCurve2 = Curve.JoinCurves(offsetCurve2)[0];
                            }

                            Line connectionLine1 = new Line(newCurve1.PointAtStart, newCurve2.PointAtStart);
                            Line connectionLine2 = new Line(newCurve1.PointAtEnd, newCurve2.PointAtEnd);

                            var curves = Curve.JoinCurves(new Curve[] { newCurve1, newCurve2, connectionLine1.ToNurbsCurve(), connectionLine2.ToNurbsCurve() });
                            if (curves != null && curves.Length > 0)
                            {
                                foreach (Curve joinedCurve in curves)
                                {
                                    if (joinedCurve != null)
                                    {
                                        newCurves2.Append(new GH_Curve(joinedCurve), path);
                                        newCurvesAxis.Append(new GH_Curve(joinedCurve), path);
                                        Extrusion extrusion;
                                        if (joinedCurve.ClosedCurveOrientation() == CurveOrientation.Clockwise)
                                        {
                                            extrusion = Extrusion.Create(joinedCurve, heightBrep, true);
                                        }
                                        else
                                        {
                                            extrusion = Extrusion.Create(joinedCurve, -heightBrep, true);
                                        }
                                        Brep block = extrusion?.ToBrep();
                                        if (block != null)
                                        {
                                            var transform = Transform.Translation(0, 0, dist);
                                            block.Transform(transform);  // Transform the cloned Brep
                                            Orthobreps.Append(new GH_Brep(block), path);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Builds one block for each end pair; these go to edgeBlocks rather than
                // Orthobreps.
                for (int i = 0; i < dividedPoints2.Branches.Count; i++)
                {
                    double dist = heightBrep / 2;
                    var path = dividedPoints2.Paths[i];
                    var pts = dividedPoints2.get_Branch(path).OfType<GH_Point>().ToList();

                    if (pts.Count >= 2)
                    {
                        var near1 = pts[pts.Count - 1].Value;
                        var near2 = pts[0].Value;

                        Line line = new Line(near2, near1);
                        // The pair's first point is the outermost one, so the 2000 extension
                        // reaches past the row end. For {row,1} = [900,800], the line runs from X
                        // = 2900 down to 650. The extra length is later cut back by the outline
                        // cutter.
                        Line lineCurve = new Line(line.From - 2000 * line.UnitTangent, line.To + dist * line.UnitTangent);
                        Curve curve = new PolylineCurve(new Point3d[] { lineCurve.From, lineCurve.To }).ToNurbsCurve();
                        curve = Curve.JoinCurves(new[] { curve })[0];
                        newCurvesFinal.Append(new GH_Curve(curve), path);

                        Vector3d normal = Vector3d.ZAxis;

                        Plane workingPlane = new Plane(near2, normal);

                        Curve[] offsetCurve1 = curve.Offset(workingPlane, dist, tolerance, CurveOffsetCornerStyle.Sharp);
                        Curve[] offsetCurve2 = curve.Offset(workingPlane, -dist, tolerance, CurveOffsetCornerStyle.Sharp);

                        if (offsetCurve1.Length > 0 && offsetCurve2.Length > 0)
                        {
                            Curve newCurve1 = offsetCurve1[0];
                            Curve newCurve2 = offsetCurve2[0];

                            // Join all segments into a single curve if multiple segments exist
                            if (offsetCurve1.Length > 1)
                            {
                                newCurve1 = Curve.JoinCurves(offsetCurve1)[0];
                            }
                            if (offsetCurve2.Length > 1)
                            {
                                newCurve2 = Curve.JoinCurves(offsetCurve2)[0];
                            }

                            Line connectionLine1 = new Line(newCurve1.PointAtStart, newCurve2.PointAtStart);
                            Line connectionLine2 = new Line(newCurve1.PointAtEnd, newCurve2.PointAtEnd);

                            var curves = Curve.JoinCurves(new Curve[] { newCurve1, newCurve2, connectionLine1.ToNurbsCurve(), connectionLine2.ToNurbsCurve() });
                            if (curves != null && curves.Length > 0)
                            {
                                foreach (Curve joinedCurve in curves)
                                {
                                    if (joinedCurve != null)
                                    {
                                        newCurvesFinal2.Append(new GH_Curve(joinedCurve), path);
                                        newCurvesFinalAxis.Append(new GH_Curve(joinedCurve), path);
                                        Extrusion extrusion;
                                        if (joinedCurve.ClosedCurveOrientation() == CurveOrientation.Clockwise)
                                        {
                                            extrusion = Extrusion.Create(joinedCurve, heightBrep, true);
                                        }
                                        else
                                        {
                                            extrusion = Extrusion.Create(joinedCurve, -heightBrep, true);
                                        }
                                        Brep block = extrusion?.ToBrep();
                                        if (block != null)
                                        {
                                            var transform = Transform.Translation(0, 0, dist);
                                            block.Transform(transform);  // Transform the cloned Brep
                                            // Edge blocks are kept apart in edgeBlocks because only
                                            // these are trimmed against the outline.
                                            edgeBlocks.Append(new GH_Brep(block), path);
                                        }
                                    }
                                }
                            }
                        }

                    }
                }

                // Buckets the edge blocks by the exact Z of their bounding-box centres, so only
                // blocks at identical heights share a layer.
                var edgeBlocksFlattened = edgeBlocks.FlattenData();
                var layerDictionary = new Dictionary<double, List<GH_Brep>>();

                foreach (var ghBrep in edgeBlocksFlattened)
                {
                    var boundingBox = ghBrep.Value.GetBoundingBox(true);
                    var center = boundingBox.Center;
                    double layerKey = center.Z;

                    if (layerDictionary.ContainsKey(layerKey))
                    {
                        layerDictionary[layerKey].Add(ghBrep);
                    }
                    else
                    {
                        var newList = new List<GH_Brep> { ghBrep };
                        layerDictionary.Add(layerKey, newList);
                    }
                }

                foreach (var kvp in layerDictionary)
                {
                    double layerHeight = kvp.Key;
                    List<GH_Brep> layerBreps = kvp.Value;
                    // The layer path is the height truncated to an integer, for example 1234.7
                    // becomes {1234]. Two heights with the same integer part append into one
                    // branch.
                    var path = new GH_Path((int)layerHeight);

                    breps3.AppendRange(layerBreps, path);
                }

                // These are the rotated outlines from the alignment step; one of them is chosen
                // per layer as the cutting boundary.
                var newCurvesList = extrudedCurves.FlattenData().ToList();

                for (int i = 0; i < breps3.PathCount; i++)
                {
                    GH_Path path = breps3.Paths[i];
                    IList<GH_Brep> brepBranch = breps3.get_Branch(path).Cast<GH_Brep>().ToList();

                    if (brepBranch != null && brepBranch.Count > 0)
                    {
                        var brepList = brepBranch.Select(ghBrep => ghBrep.Value).ToList();

                        // Averages the bounding-box centres of the layer's blocks to get one
                        // reference height for the layer.
                        var boundingBox = brepList[0].GetBoundingBox(false);
                        Point3d avgPoint = boundingBox.Center;

                        for (int l = 1; l < brepList.Count; l++)
                        {
                            boundingBox = brepList[l].GetBoundingBox(false);
                            avgPoint += boundingBox.Center;
                        }
                        avgPoint /= brepList.Count;

                        GH_Curve closestCurve = null;
                        double minDist = double.MaxValue;

                        // Picks the outline whose centre height is nearest to the layer's,
                        // ignoring any more than 300 away. If none qualifies, the layer's edge
                        // blocks are left out of breps2.
                        foreach (var ghCurve in newCurvesList)
                        {
                            var curve = ghCurve.Value;
                            var curveBox = curve.GetBoundingBox(false);
                            double curveHeight = curveBox.Center.Z;
                            double heightDistance = Math.Abs(avgPoint.Z - curveHeight);

                            if (heightDistance < minDist && heightDistance <= 300)
                            {
                                minDist = heightDistance;
                                closestCurve = ghCurve;
                            }
                        }

                        if (closestCurve != null)
                        {
                            // Works on a copy, so the stored outline is not moved.
                            Curve curveValue = closestCurve.Value.DuplicateCurve();

                            // Create and apply translation
                            Vector3d translationDirection = new Vector3d(0, 0, 600);
                            // Lifts the outline by 600 and forces it clockwise about Z before
                            // extruding. This fixes the side the 1000-high extrusion grows toward.
                            curveValue.Transform(Transform.Translation(translationDirection));

                            if (curveValue.ClosedCurveOrientation(Vector3d.ZAxis) == CurveOrientation.CounterClockwise)
                            {
                                curveValue.Reverse();
                            }

                            // Create a Brep
                            double largeNumber = 1000;
                            cutter = Extrusion.Create(curveValue, largeNumber, false)?.ToBrep(); //? -- if the above calculation is null.
                            if (cutter != null)
                            {
                                // Capping the open extrusion turns it into a closed solid, which
                                // the split needs as a cutter.
                                cutter = cutter.CapPlanarHoles(0.001);
                            }

                            // Split original Brep using the new Brep
                            for (int b = 0; b < brepList.Count; ++b)
                            {
                                // Each edge block is split by the cutter. Its pieces are stored at
                                // {layer, block index, piece index}, so the piece number is the
                                // path's last index.
                                var splitBreps = Brep.CreateBooleanSplit(brepList[b], cutter, 0.001);

                                if (splitBreps.Length != 0)
                                {
                                    for (int s = 0; s < splitBreps.Length; s++)
                                    {
                                        var resultBrep = splitBreps[s];
                                        var resultPath = new GH_Path(path.AppendElement(b)).AppendElement(s);
                                        breps2.Append(new GH_Brep(resultBrep), resultPath);
                                    }
                                }
                            }
                        }
                    }
                }

                for (int i = 0; i < breps2.PathCount; i++)
                {
                    GH_Path path = breps2.Paths[i];
                    IList<GH_Brep> brepBranch = breps2.get_Branch(path).Cast<GH_Brep>().ToList();

                    // Keeps only pieces with an even piece index (0, 2, …). Which side survives
                    // therefore depends on the order in which the split returns its pieces.
                    if (path.Indices.Last() % 2 == 0)
                    {
                        for (int j = 0; j < brepBranch.Count; j++)
                        {
                            var keptPiece = brepBranch[j];


                            breps4.Append(keptPiece, path);
                        }
                    }

                }
                //-----------------//
                //Volume Reconstruction Code

                GH_Structure<GH_Brep> breps5 = new GH_Structure<GH_Brep>();

                // Collects all inner-run blocks and sorts them by centre height, so the groups
                // below are numbered from low to high.
                List<GH_Brep> HorizontalSet = new List<GH_Brep>();
                foreach (var path in Orthobreps.Paths)
                {
                    HorizontalSet.AddRange(Orthobreps.get_Branch(path).Cast<GH_Brep>());
                }
                HorizontalSet.Sort((a, b) =>
                {
                    var ACenter = a.Value.GetBoundingBox(true).Center.Z;
                    var BCenter = b.Value.GetBoundingBox(true).Center.Z;
                    return ACenter.CompareTo(BCenter);
                });

                foreach (GH_Brep val in HorizontalSet)
                {
                    var fVal = val.Value.GetBoundingBox(true).Center;
                    double heightVal = fVal.Z;

                    bool groupFound = false;

                    for (int i = 0; i < breps5.PathCount; i++)
                    {
                        var storedPath = breps5.Paths[i];
                        IList<GH_Brep> storedGroup = breps5.get_Branch(storedPath).Cast<GH_Brep>().ToList();

                        if (storedGroup.Count > 0)
                        {
                            var boundingBox = storedGroup[0].Value.GetBoundingBox(true);
                            var centerPoint = boundingBox.Center;
                            double referenceHeight = centerPoint.Z;

                            // A block joins the first group whose first member's centre height is
                            // within 0.001; otherwise it starts the next group.
                            if (Math.Abs(heightVal - referenceHeight) < 0.001)
                            {
                                breps5.Append(val, storedPath); // Add to existing group
                                groupFound = true;
                                break;
                            }
                        }
                    }

                    if (!groupFound)
                    {
                        int newGroupIndex = breps5.PathCount;
                        breps5.Append(val, new GH_Path(newGroupIndex)); // Create a new group
                    }
                }


                GH_Structure<GH_Brep> breps6 = new GH_Structure<GH_Brep>();

                foreach (var path in breps4.Paths)
                {
                    // HorizontalSet keeps the slab blocks from above, so each group of breps6 holds
                    // one height's blocks and kept edge pieces, and a height with no edge piece still
                    // gets a group. Its groups are again numbered from low to high.
                    HorizontalSet.AddRange(breps4.get_Branch(path).Cast<GH_Brep>());
                }
                // Re-sorts the combined list, because the appended edge pieces can sit at any
                // height.
                HorizontalSet.Sort((a, b) =>
                {
                    var ACenter = a.Value.GetBoundingBox(true).Center.Z;
                    var BCenter = b.Value.GetBoundingBox(true).Center.Z;
                    return ACenter.CompareTo(BCenter);
                });

                foreach (GH_Brep val in HorizontalSet)
                {
                    var fVal = val.Value.GetBoundingBox(true).Center;
                    double heightVal = fVal.Z;

                    bool groupFound = false;

                    for (int i = 0; i < breps6.PathCount; i++)
                    {
                        var storedPath = breps6.Paths[i];
                        IList<GH_Brep> storedGroup = breps6.get_Branch(storedPath).Cast<GH_Brep>().ToList();

                        if (storedGroup.Count > 0)
                        {
                            var boundingBox = storedGroup[0].Value.GetBoundingBox(true);
                            var centerPoint = boundingBox.Center;
                            double referenceHeight = centerPoint.Z;

                            // Groups are formed with the same 0.001 test as breps5.
                            if (Math.Abs(heightVal - referenceHeight) < 0.001)
                            {
                                breps6.Append(val, storedPath); // Add to existing group
                                groupFound = true;
                                break;
                            }
                        }
                    }

                    if (!groupFound)
                    {
                        int newGroupIndex = breps6.PathCount;
                        breps6.Append(val, new GH_Path(newGroupIndex)); // Create a new group
                    }
                }

                GH_Structure<GH_Brep> mergedTree = new GH_Structure<GH_Brep>();

                // Group k of breps5 takes branch k of breps6. The two line up by height when every
                // kept edge piece shares its centre height with some inner-run group. breps6
                // groups beyond breps5's count are not carried over.
                for (int i = 0; i < breps5.PathCount; i++)
                {
                    var orthoPath = breps5.Paths[i];
                    int branchIndex = orthoPath.Indices[0];
                    var brepBranch = breps6.Branches[branchIndex].Cast<GH_Brep>().ToList();

                    mergedTree.AppendRange(brepBranch, orthoPath);
                }
                // The merged groups replace the inner-run blocks, so output 1 holds, for each
                // height, the inner blocks and their trimmed edge pieces together.
                Orthobreps = mergedTree;
            }

            // In orthogonal mode these are the short runs; in non-orthogonal mode they are the end
            // pairs plus the inner runs.
            DA.SetDataTree(0, dividedPoints);
            DA.SetDataTree(1, Orthobreps);
        }

        /// <summary>
        /// Icon image that Grasshopper shows for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return BoxFish.Properties.Resources.floor_icon;
            }
        }

        /// <summary>
        /// Grasshopper uses this fixed GUID to find the component when a saved definition is
        /// reopened, so it must not change.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("797D0FA7-00A9-4180-B72A-798F86CF7470"); }
        }
    }
}
