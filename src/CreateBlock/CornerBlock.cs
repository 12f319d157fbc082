/*
 * Builds corner blocks from segmented point clouds. Each column point is linked in an undirected
 * graph to every wall point at nearly the same height. From those links it picks wall points about
 * one spacing away to form the two legs of an L-shaped corner path. Input trees are first stripped
 * of null and invalid points; then the graph, a point-to-type map and a results tree with one
 * branch per column point are filled in order, each stage reading what the earlier one wrote.
 * Paths with both legs are grown by up to three more point pairs, trimmed to 9, 5, 3 or 2 points,
 * and those with three or more become closed outlines offset to each side of the L, extruded and
 * raised into Breps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using BoxFish.Properties;
using QuikGraph;

namespace BoxFish.CreateBlock
{
    /// <summary>
    /// Grasshopper component whose computation runs entirely in SolveInstance; the constructor's
    /// strings set its name, nickname, description, tab and panel.
    /// </summary>
    public class CornerBlock : GH_Component
    {
        /// <summary>
        /// Initializes a new instance of the CornerBlock class.
        /// </summary>
        public CornerBlock()
          : base("CreateCorner", "CornerBlock",
              "Create Corner Blocks from the pointcloud",
              "BoxFish", "Construct Geometry")
        {
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Inputs are read as whole trees so each branch keeps its path; SolveInstance reads
            // index 0 as walls, 1 as slabs and 2 as columns, so this registration order must stay
            // in step with its GetDataTree calls.
            pManager.AddPointParameter("Wall Points", "W", "Input segmented wall points from Segment Geoemtry Component", GH_ParamAccess.tree);
            pManager.AddPointParameter("Slab Points", "S", "Input segmented slab points from Segment Geoemtry Component", GH_ParamAccess.tree);
            pManager.AddPointParameter("Column Points", "C", "Input segmented beam points from Segment Geoemtry Component", GH_ParamAccess.tree);
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // SolveInstance writes the trimmed point tree to index 0 and the Breps to index 1, so
            // this order must match its SetDataTree calls.
            pManager.AddPointParameter("Corner Points", "C", "Output tree of corner points to input into GenerateBlock Component", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Corner Blocks", "CB", "Output tree of corner blocks to input into GenerateBlock Component", GH_ParamAccess.tree);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object can be used to retrieve data from input parameters and 
        /// to store data in output parameters.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<GH_Point> wallPoints = new GH_Structure<GH_Point>();
            GH_Structure<GH_Point> slabPoints = new GH_Structure<GH_Point>();
            GH_Structure<GH_Point> columnPoints = new GH_Structure<GH_Point>();

            // If any input tree cannot be read, the method returns before any output is set.
            if (!DA.GetDataTree(0, out wallPoints))
                return;
            if (!DA.GetDataTree(1, out slabPoints))
                return;
            if (!DA.GetDataTree(2, out columnPoints))
                return;

            //Values that can modify the formulation of edges
            double dist_threshold = 10;//value used to manage tolerances during the computation of edges
            // These sizes drive trimming: a path keeps maxColPolylinePoints + 1 = 9 points,
            // midColPolylinePoints + 1 = 5, or 3, and minColPolylinePoints (2) is the smallest
            // branch still passed through.
            var maxColPolylinePoints = 8;
            var midColPolylinePoints = 4;
            var minColPolylinePoints = 2;
            // A candidate matches the spacing when its distance is strictly within dist_threshold
            // of this value, so with 300 and 10 only distances between 290 and 310 count; the same
            // value is also the block width and extrusion height.
            var SpacingIn3d = 300;

            // Each filtered tree keeps only non-null, valid points, drops branches left empty and
            // keeps surviving branches under their original paths; for example a branch {null, p}
            // becomes {p} at the same path.
            GH_Structure<GH_Point> filteredWallTree = new GH_Structure<GH_Point>();


            for (int i = 0; i < wallPoints.PathCount; i++)
            {
                List<GH_Point> branchData = wallPoints.get_Branch(i).Cast<GH_Point>().Where(point => point != null && point.IsValid).ToList();

                if (branchData.Count > 0)
                {
                    filteredWallTree.AppendRange(branchData, wallPoints.get_Path(i));
                }
            }

            GH_Structure<GH_Point> filteredSlabTree = new GH_Structure<GH_Point>();

            for (int i = 0; i < slabPoints.PathCount; i++)
            {
                List<GH_Point> branchData = slabPoints.get_Branch(i).Cast<GH_Point>().Where(point => point != null && point.IsValid).ToList();

                if (branchData.Count > 0)
                {
                    filteredSlabTree.AppendRange(branchData, slabPoints.get_Path(i));
                }
            }

            GH_Structure<GH_Point> filteredColTree = new GH_Structure<GH_Point>();

            for (int i = 0; i < columnPoints.PathCount; i++)
            {
                List<GH_Point> branchData = columnPoints.get_Branch(i).Cast<GH_Point>().Where(point => point != null && point.IsValid).ToList();

                if (branchData.Count > 0)
                {
                    filteredColTree.AppendRange(branchData, columnPoints.get_Path(i));
                }
            }
           // new graph
            var graph = new UndirectedGraph<GH_Point, IEdge<GH_Point>>();
            // ContainsKey keeps the first type recorded for a key, and wall points are recorded
            // before column points.
            var vertexTypes = new Dictionary<GH_Point, string>();

            for (int i = 0; i < filteredWallTree.Branches.Count; i++)
            {
                List<GH_Point> vertices = filteredWallTree.Branches[i];
                string vertexType = "Wall";

                foreach (var vertex in vertices)
                {
                    // Points become vertices as they are; edges come only from the Z-level step
                    // below, so a wall point with no column point at its height stays unconnected.
                    graph.AddVertex(vertex);
                    if (!vertexTypes.ContainsKey(vertex))
                    {
                        vertexTypes.Add(vertex, vertexType);
                    }
                }
            }

            for (int i = 0; i < filteredColTree.Branches.Count; i++)
            {
                List<GH_Point> vertices = filteredColTree.Branches[i];
                string vertexType = "ColumnEdge";

                foreach (var vertex in vertices)
                {
                    graph.AddVertex(vertex);
                    if (!vertexTypes.ContainsKey(vertex))
                    {
                        vertexTypes.Add(vertex, vertexType);
                    }
                }
            }
            GH_Structure<GH_Point> results = new GH_Structure<GH_Point>();
            var angleTolerance = 15.0;
            int pathIndex = 0;
            // Both lists hold the same column points in dictionary order; the first drives edge
            // creation and the second the corner search, so path numbers follow this order.
            List<GH_Point> resultsVertices = vertexTypes.Where(pair => pair.Value.StartsWith("ColumnEdge")).Select(pair => pair.Key).ToList();

            List<GH_Point> ColumnEdgeResults = vertexTypes.Where(pair => pair.Value.StartsWith("ColumnEdge")).Select(pair => pair.Key).ToList();

            // Iterate over each edge vertex in the graph
            foreach (var edgePoint in resultsVertices)
            {
                // Find wall vertices within 10 units of the edge vertex in the Z-coordinate
                foreach (var wallVertex in vertexTypes.Where(pair => pair.Value == "Wall" && Math.Abs(pair.Key.Value.Z - edgePoint.Value.Z) <= dist_threshold).Select(pair => pair.Key).ToList())
                {
                    // The Z bound is inclusive, so a column point at Z = 0 links to a wall point
                    // at Z = 10 but not at Z = 10.5.
                    graph.AddEdge(new Edge<GH_Point>(edgePoint, wallVertex)); // Add edge between the edge vertex and the wall vertex
                }
            }

            
                // For each column point the results tree gains one branch holding the point itself
                // followed by up to two wall neighbours forming the legs of a corner.
                foreach (var edgePoint in ColumnEdgeResults)
                {
                  
                    var adjacentVertices = graph.AdjacentVertices(edgePoint).ToList();
                    
                    var closestVertices = new List<GH_Point>();

                    // Neighbours whose coordinates already appear anywhere in results are dropped,
                    // so a wall point picked as a leg by an earlier column point is not offered to
                    // later ones, and the order of column points decides who gets it.
                    adjacentVertices = adjacentVertices.Where(vertex => !results.AllData(true).Any(p => ((GH_Point)p).Value == vertex.Value)).ToList();
                    GH_Point closestVertex= null;

                    for (int i = 0; i < adjacentVertices.Count; i++)
                    {
                        // Neighbours are tried nearest first and the first inside the spacing
                        // tolerance wins; with neighbours at 150, 295 and 305 the 150 one fails
                        // (|150 - 300| = 150) and the 295 one is chosen.
                        GH_Point closestDistancePoint = adjacentVertices.OrderBy(vertex => vertex.Value.DistanceTo(edgePoint.Value)).ElementAt(i);
                        Point3d closestDistanceVertex = closestDistancePoint.Value;

                        if (Math.Abs(closestDistanceVertex.DistanceTo(edgePoint.Value) - SpacingIn3d) < dist_threshold)
                        {
                            closestVertex = closestDistancePoint;
                            break;
                        }
                    }
                    // Without a first leg, closestVertices stays empty and the branch gets only
                    // the column point.
                    if(closestVertex!=null) 
                    {
                     closestVertices.Add(new GH_Point(closestVertex.Value));
                     adjacentVertices.Remove(new GH_Point(closestVertex.Value));
                    }



                    GH_Point closestVertex1 = null;
                    if (closestVertex != null) 
                    {
                        Vector3d closestVector = edgePoint.Value - closestVertex.Value;
                        // The second leg is searched nearest first among the remaining neighbours
                        // and needs the same spacing test as the first, plus the angle rule that
                        // follows.
                        foreach (var vertex in adjacentVertices.Where(vertex => vertex!= closestVertex).OrderBy(vertex => vertex.Value.DistanceTo(edgePoint.Value)))
                        {
                            Vector3d vertexVector = edgePoint.Value - vertex.Value;
                            // VectorAngle gives radians from 0 to π, turned into degrees here; a
                            // neighbour directly opposite the first leg gives 180 and fails, one
                            // at a right angle gives 90 and passes.
                            double angleClosest = Vector3d.VectorAngle(closestVector, vertexVector) * (180 / Math.PI);
                            // A candidate is kept only if it is more than angleTolerance degrees away
                            // from lying straight opposite the first neighbour, so the two legs
                            // from the edge point form a corner rather than one straight line.
                            if (Math.Abs(180-angleClosest)> angleTolerance)
                            {
                                Point3d closestDistanceVertex1 = vertex.Value;
                                if (Math.Abs(closestDistanceVertex1.DistanceTo(edgePoint.Value) - SpacingIn3d) < dist_threshold)
                                {
                                    closestVertex1 = vertex;
                                    break;

                                }
                            }
                        }
                    }

                    if (closestVertex1 != null)
                    {
                        closestVertices.Add(new GH_Point(closestVertex1.Value));
                        adjacentVertices.Remove(closestVertex1);
                    }

                    // pathIndex grows for every column point, even one with no legs, so branch
                    // order in results matches paths {0}, {1}, {2} and the later loops can pair
                    // Branches[branchIndex] with new GH_Path(branchIndex).
                    results.EnsurePath(new GH_Path(pathIndex));
                    results.AppendRange(new List<GH_Point> { new GH_Point(edgePoint) }.Concat(closestVertices), new GH_Path(pathIndex));

                    pathIndex = pathIndex + 1;
                }

            for (int branchIndex = 0; branchIndex < results.Branches.Count; branchIndex++)
            {

                var branch = results.Branches[branchIndex];

                // Only branches holding a column point and both legs are grown; shorter ones go to
                // trimming unchanged.
                if(branch.Count>=3) 
                {
                var edgeP = branch[0];
                var lastClosestVertex = branch[branch.Count - 2];
                var lastSecondVertex = branch[branch.Count - 1];

                // The column point's vertex is found again in the type map by coordinate; its
                // neighbours are copied into a separate list, so removing candidates below leaves
                // the graph as it is.
                var edgeAdjacentVertices = graph.AdjacentVertices(vertexTypes.Where(pair => pair.Key.Value == edgeP.Value && pair.Value == "ColumnEdge").Select(pair => pair.Key).ToList()[0]).Select(vertex => new GH_Point(vertex.Value)).ToList();
                // Candidates at the coordinates of the column point or either current leg end are
                // removed.
                edgeAdjacentVertices.RemoveAll(vertex => vertex.Value == edgeP.Value || vertex.Value == lastClosestVertex.Value || vertex.Value == lastSecondVertex.Value);

                GH_Point nextVertex1 = null;
                GH_Point nextVertex2 = null;

                // With maxColPolylinePoints = 8 this runs (8 - 2) / 2 = 3 times, adding two points
                // per pass, so a branch can reach at most 3 + 6 = 9 points.
                for (int i = 0, p = (maxColPolylinePoints - 2) / 2; i < p; i++)
                {

                    nextVertex1 = null;
                    nextVertex2 = null;

                    // Each pass scans candidates nearest the column point first and accepts one
                    // lying about SpacingIn3d from either current end, so each new pair sits one
                    // spacing from the previous pair.
                    foreach (var vertex in edgeAdjacentVertices.OrderBy(vertex => vertex.Value.DistanceTo(edgeP.Value)))
                   
                    {
                        var vertexCoord = vertex.Value;
                        var distance_lastNextVertex = vertexCoord.DistanceTo(lastClosestVertex.Value);
                        var distance_lastSecondVertex = vertexCoord.DistanceTo(lastSecondVertex.Value);

                            if (Math.Abs(distance_lastNextVertex - SpacingIn3d) < dist_threshold || Math.Abs(distance_lastSecondVertex - SpacingIn3d) < dist_threshold)
                            {
                            Vector3d originalVector = lastClosestVertex.Value - edgeP.Value;
                            Vector3d vertexVector = vertex.Value - edgeP.Value;
                            double angle1 = Vector3d.VectorAngle(originalVector, vertexVector) * (180 / Math.PI);
                            double angle2 = Vector3d.VectorAngle(lastSecondVertex.Value - edgeP.Value, vertexVector) * (180 / Math.PI);

                            // The test passes when the candidate is not nearly opposite at least
                            // one current end as seen from the column point; with 15 degrees, a
                            // candidate at 170 degrees from one end and 90 from the other is still
                            // accepted.
                            if (Math.Abs(180 - angle1)> angleTolerance || Math.Abs(180 - angle2) > angleTolerance)
                            {
                                
                                //nextVertex1

                            if (nextVertex1 == null && !branch.Contains(vertex))
                            {
                                // The first accepted candidate not in the branch becomes
                                // nextVertex1; later ones compete for nextVertex2, which needs
                                // other coordinates and must not lie nearly opposite nextVertex1
                                // as seen from the column point.
                                nextVertex1 = vertex;
                            }

                            //nextVertex2

                            else if (nextVertex2 == null && nextVertex1.Value != vertex.Value && !branch.Contains(vertex))
                            {
                               
                                double angle3 = Vector3d.VectorAngle(nextVertex1.Value - edgeP.Value, vertexVector) * (180 / Math.PI);
                                if (Math.Abs(180 - angle3) > angleTolerance)
                                {

                                    nextVertex2 = vertex;
                                }
                             }
                            }
                        }
                    }

                    // Points are added only in pairs; if either is missing nothing is appended and
                    // growth ends, so grown branches hold 3, 5, 7 or 9 points.
                    if (nextVertex1 == null || nextVertex2 == null)
                    {
                        break;
                    }

                    results.Append(nextVertex1, new GH_Path(branchIndex));
                    results.Append(nextVertex2, new GH_Path(branchIndex));

                    // The new pair becomes the reference ends for the next pass and is taken out
                    // of the candidates so it cannot be picked again.
                    lastClosestVertex = nextVertex1;
                    lastSecondVertex = nextVertex2;

                    edgeAdjacentVertices.RemoveAll(vertex => vertex.Value == lastClosestVertex.Value);
                    edgeAdjacentVertices.RemoveAll(vertex => vertex.Value == lastSecondVertex.Value);
                }
                }
            }

            // Trimming keeps the first 9, 5 or 3 points of a branch, whichever is the largest that
            // fits; a 7-point branch keeps 5, a 9-point branch keeps all 9.
            GH_Structure<GH_Point> finalOutput = new GH_Structure<GH_Point>();

            for (int branchIndex = 0; branchIndex < results.Branches.Count; branchIndex++)
            {

                List<GH_Point> singleB = results.Branches[branchIndex];
                int totalPoints = singleB.Count;

                    if (totalPoints >= maxColPolylinePoints + 1)
                    {
                        for (int j = 0; j <maxColPolylinePoints + 1; j++)
                        {
                            finalOutput.Append(singleB[j], new GH_Path(branchIndex));
                        }
                    }
                    else if (totalPoints < maxColPolylinePoints + 1 && totalPoints >= midColPolylinePoints + 1)
                    {
                        for (int j = 0; j < midColPolylinePoints + 1; j++)
                        {
                            finalOutput.Append(singleB[j], new GH_Path(branchIndex));
                        }
                    }
                    else if (totalPoints < midColPolylinePoints + 1 && totalPoints >= 3)
                    {
                        for (int j = 0; j < 3; j++)
                        {
                            finalOutput.Append(singleB[j], new GH_Path(branchIndex));
                        }
                    }
                    else if (totalPoints < 3 && totalPoints >= minColPolylinePoints)
                    {
                        // A 2-point branch (column point and one leg) is copied whole; 1-point
                        // branches get no entry here, so finalOutput's path numbers can have gaps.
                        finalOutput.AppendRange(singleB, new GH_Path(branchIndex));
                    }
                
            }

            GH_Structure<GH_Curve> curveStructure = new GH_Structure<GH_Curve>();
            GH_Structure<GH_Curve> finalCurveStructure = new GH_Structure<GH_Curve>();
            GH_Structure<GH_Brep> outputBlock = new GH_Structure<GH_Brep>();
            GH_Structure<GH_Curve> generatedOffsetCrv = new GH_Structure<GH_Curve>();
            for (int branchIndex = 0; branchIndex < finalOutput.Branches.Count; branchIndex++)
            {
                // Integer division gives 150 for a spacing of 300; it serves both as the leg
                // extension and as the offset to each side.
                var depth = SpacingIn3d / 2;

                var path = finalOutput.Paths[branchIndex];
                List<GH_Point> points = finalOutput.get_Branch(path).OfType<GH_Point>().ToList();

                if (points.Count >= 3)
                {
                    // The L runs from the last point through the column point to the
                    // second-to-last point; in a 5-point branch that is points 4, 0 and 3, the
                    // latest grown pair.
                    Point3d startPoint = points[points.Count - 1].Value;
                    Point3d endPoint = points[0].Value;
                    Point3d secondEndPoint = points[points.Count - 2].Value;


                    Line lineA = new Line(startPoint, endPoint);
                    Line lineB = new Line(endPoint, secondEndPoint);

                    // The outer ends are pushed out by depth: lineA starts 150 before its last
                    // point and lineB ends 150 past the second-to-last point, so the block reaches
                    // half its width past each end.
                    Line editedLineA = new Line(lineA.From - depth * lineA.UnitTangent, lineA.To);
                    Line editedLineB = new Line(lineB.From, lineB.To + depth * lineB.UnitTangent);

                    Curve translatedline = new PolylineCurve(new[] { editedLineA.From, editedLineA.To, editedLineB.To }).ToNurbsCurve();
                    translatedline = Curve.JoinCurves(new[] { translatedline })[0];


                    generatedOffsetCrv.Append(new GH_Curve(translatedline), path);


                    // The legs are level, so the offset plane is horizontal: its normal is world Z,
                    // also where the legs are parallel.
                    Vector3d normalDir = Vector3d.ZAxis;
                    Plane plane = new Plane(endPoint, normalDir);
                    // Offsetting by +depth and -depth in a horizontal plane with sharp corners
                    // gives two parallel L's one spacing apart, with dist_threshold as the offset
                    // tolerance.
                    Curve[] outputPositive = translatedline.Offset(plane, depth, dist_threshold, CurveOffsetCornerStyle.Sharp);
                    Curve[] outputNegative = translatedline.Offset(plane, -depth, dist_threshold, CurveOffsetCornerStyle.Sharp);

                    if (outputPositive.Length > 0 && outputNegative.Length > 0)
                    {
                        Curve translatedlineCurveA = outputPositive[0];
                        Curve translatedlineCurveB = outputNegative[0];

                        // An offset returned in several pieces is joined, and only the first
                        // joined curve is kept.
                        if (outputPositive.Length > 1)
                            translatedlineCurveA = Curve.JoinCurves(outputPositive)[0];

                        if (outputNegative.Length > 1)
                            translatedlineCurveB = Curve.JoinCurves(outputNegative)[0];

                        // Straight lines between the matching start points and end points of the
                        // two offsets close the outline before joining.
                        Line connectingLine1 = new Line(translatedlineCurveA.PointAtStart, translatedlineCurveB.PointAtStart);
                        Line connectingLine2 = new Line(translatedlineCurveA.PointAtEnd, translatedlineCurveB.PointAtEnd);

                        Curve[] joinedCurves = Curve.JoinCurves(new[] { translatedlineCurveA, translatedlineCurveB, connectingLine1.ToNurbsCurve(), connectingLine2.ToNurbsCurve() });

                        if (joinedCurves != null && joinedCurves.Length > 0)
                        {
                            foreach (var curve in joinedCurves)
                            {
                                if (curve != null)
                                {
                                    curveStructure.Append(new GH_Curve(curve), path);
                                    finalCurveStructure.Append(new GH_Curve(curve), path);

                                    Extrusion ext;
                                    // ClosedCurveOrientation without a plane judges winding in
                                    // world XY; clockwise outlines take a height of +SpacingIn3d,
                                    // others -SpacingIn3d, so every block is one spacing tall.
                                    if (curve.ClosedCurveOrientation() == CurveOrientation.Clockwise)
                                        ext = Extrusion.Create(curve, SpacingIn3d, true);
                                    else
                                        ext = Extrusion.Create(curve, -SpacingIn3d, true);

                                    // The null-conditional lets a failed extrusion skip the block
                                    // instead of throwing.
                                    Brep brep = ext?.ToBrep();
                                    if (brep != null)
                                    {
                                        // Each block is lifted by depth (150) along Z after
                                        // extrusion.
                                        Transform translation = Transform.Translation(0, 0, depth);
                                        brep.Transform(translation);

                                        outputBlock.Append(new GH_Brep(brep), path);
                                    }

                                }
                            }
                        }
                    }
                }
            }

            // The point output holds every trimmed path, including 2-point ones that produced no
            // block.
            DA.SetDataTree(0, finalOutput);
            DA.SetDataTree(1, outputBlock);
            
            
        }
        

        /// <summary>
        /// Provides an Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {

                // The icon bitmap is read from the project's resources.
                return Resources.Corner_01;
            }
        }
        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid
        {
            // Grasshopper identifies the component by this GUID in saved definitions, so changing
            // it breaks their link to this component.
            get { return new Guid("FB6CB389-5290-4119-9350-C219F806B359"); }
        }
    }
}
