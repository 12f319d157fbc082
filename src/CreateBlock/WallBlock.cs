using System;
using System.Collections.Generic;
using System.Linq;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

using Rhino;
using Rhino.Geometry;

using QuikGraph;

using System.Drawing;
using Grasshopper;
using BoxFish.Properties;

namespace BoxFish.CreateBlock
{
    public class WallBlock : GH_Component
    {
        public WallBlock()
          : base("CreateWall", "WallBlock",
              "Create wall blocks from the pointcloud",
              "BoxFish", "Construct Geometry")
        {
        }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Wall Points", "W", "Input segmented wall points from Segment Geoemtry Component", GH_ParamAccess.tree);
            pManager.AddPointParameter("Corner Points", "C", "Input the corner  points from the Create Corner Component", GH_ParamAccess.tree);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Wall Points", "W", "Output tree of Wall points to input into GenerateBlock Component", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Wall Points", "WB", "Output tree of Wall points to input into GenerateBlock Component", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<GH_Point> treeWallPointsPosition = new GH_Structure<GH_Point>();
            GH_Structure<GH_Point> treePossibleCornersPosition = new GH_Structure<GH_Point>();


            // This single tolerance of 1 is used as the corner distance, the same-height test, the
            // neighbour slack, the offset tolerance and the planarity tolerance, so changing it
            // shifts all five at once.
            double errorPlanarity = 1;

            // If either tree cannot be read, the method returns before anything is set, so both
            // outputs stay empty for this solve.
            if (!DA.GetDataTree(0, out treeWallPointsPosition)) return;
            if (!DA.GetDataTree(1, out treePossibleCornersPosition)) return;

            // Define block dimensions
            int blockLength = 8;  // Total length of the block in voxels 
            int blockWidth = 4;   // Total width of the block in voxels 
            int blockHeight = 2;  // Total height of the block in voxels 
            double voxelSize = 300;  //should align with wall thickness so that the vertices are straight 

            // Collapse data trees to simple lists
            GH_Structure<GH_Point> flatDataTreeWallPointsPosition = new GH_Structure<GH_Point>();
            // Null and invalid points are dropped, and branches left empty are not copied. Later
            // loops therefore count branches of this copy, not of the input tree.
            for (int i = 0; i < treeWallPointsPosition.PathCount; i++)
            {
                var validPoints = treeWallPointsPosition.get_Branch(i)
                    .Cast<GH_Point>()
                    .Where(point => point != null && point.IsValid).ToList();

                if (validPoints.Count > 0)
                {
                    flatDataTreeWallPointsPosition.AppendRange(validPoints, treeWallPointsPosition.get_Path(i));
                }
            }
            GH_Structure<GH_Point> flatDataTreePossibleCornersPosition = new GH_Structure<GH_Point>();
            for (int i = 0; i < treePossibleCornersPosition.PathCount; i++)
            {
                var validPoints = treePossibleCornersPosition.get_Branch(i)
                    .Cast<GH_Point>()
                    .Where(point => point != null && point.IsValid).ToList();

                if (validPoints.Count > 0)
                {
                    flatDataTreePossibleCornersPosition.AppendRange(validPoints, treePossibleCornersPosition.get_Path(i));
                }
            }
            var graph = new UndirectedGraph<GH_Point, Edge<GH_Point>>();

            var pointLabels = new Dictionary<GH_Point, string>();

            for (int i = 0; i < flatDataTreeWallPointsPosition.Branches.Count; i++)
            {
                var Wall = flatDataTreeWallPointsPosition.Branches[i];
                string indexLabel = "Wall" + i.ToString();

                foreach (var point in Wall)
                {
                    graph.AddVertex(point);

                    // A point that turns up in several branches keeps the label of the first
                    // branch it was seen in. Calling Add without this check would throw on a
                    // duplicate key.
                    if (!pointLabels.ContainsKey(point))
                    {
                        pointLabels.Add(point, indexLabel); // Create new Dictionary Entry for Point and Branch Index.
                    }
                }
            }

            // Calculate number of voxels in each direction
            int lengthVoxels = blockLength / 2 + 1;
            int widthVoxels = blockWidth / 2 + 1;
            int heightVoxels = blockHeight / 2 + 1;

            // Create modified data tree
            var modifiedDataTree = new DataTree<GH_Point>();

            // For each branch, filter points not close to GH_Points in treePossibleCornersPosition
            for (int branchIndex = 0; branchIndex < flatDataTreeWallPointsPosition.Branches.Count; branchIndex++)
            {
                var branch = flatDataTreeWallPointsPosition.Branches[branchIndex];
                for (int i = 0; i < branch.Count; i++)
                {
                    var currentPoint = branch[i];
                    bool isCloseToCorner = false;
                    // Each wall point is tested against the corners of every branch, not only its
                    // own. One match within errorPlanarity is enough to drop it.
                    foreach (var listOfCorner in flatDataTreePossibleCornersPosition.Branches)
                    {
                        foreach (var corner in listOfCorner)
                        {
                            if (corner.Value.DistanceTo(currentPoint.Value) <= errorPlanarity)
                            {
                                isCloseToCorner = true;
                                break;
                            }
                        }
                        if (isCloseToCorner)
                        {
                            break;
                        }
                    }
                    if (!isCloseToCorner)
                    {
                        // The new path is the position in the flattened tree, so original path
                        // indices are not kept.
                        modifiedDataTree.Add(currentPoint, new GH_Path(branchIndex)); // Add as a new point
                    }
                }
            }

            var edgeGraph = new UndirectedGraph<GH_Point, Edge<GH_Point>>();

            // Initialize graph vertices
            for (int i = 0; i < modifiedDataTree.BranchCount; i++)
            {
                foreach (var point in modifiedDataTree.Branches[i])
                {
                    edgeGraph.AddVertex(point);
                }
            }

            // Connect edges within the same branch if they are within the threshold
            for (int branchIndex = 0; branchIndex < modifiedDataTree.BranchCount; branchIndex++)
            {
                var branch = modifiedDataTree.Branches[branchIndex];
                for (int i = 0; i < branch.Count; i++)
                {
                    var pointA = branch[i];
                    for (int j = i + 1; j < branch.Count; j++)
                    {
                        var pointB = branch[j];

                        // Check if points are on the same Z-level
                        if (Math.Abs(pointA.Value.Z - pointB.Value.Z) < errorPlanarity)
                        {
                            // Check if points are within the threshold distance
                            if (pointA.Value.DistanceTo(pointB.Value) <= voxelSize + errorPlanarity)
                            {
                                edgeGraph.AddEdge(new Edge<GH_Point>(pointA, pointB));
                            }
                        }
                    }
                }
            }

            // Group connected points (formerly columns, now branches)
            var flatTreeCoherantPoints = new GH_Structure<GH_Point>();
            for (int branchIndex = 0; branchIndex < modifiedDataTree.BranchCount; branchIndex++)
            {
                var branch = modifiedDataTree.Branches[branchIndex];
                // Visited is tracked per branch, because edges only ever join points of the same
                // branch.
                var visited = new List<GH_Point>();

                for (int i = 0; i < branch.Count; i++)
                {
                    var point = branch[i];
                    if (!visited.Contains(point))
                    {
                        var connectedPoints = new List<GH_Point> { point };
                        visited.Add(point);

                        // Breadth-first traversal to explore connected points
                        var queue = new Queue<GH_Point>();
                        queue.Enqueue(point);

                        while (queue.Count > 0)
                        {
                            var currentPoint = queue.Dequeue();
                            foreach (var edge in edgeGraph.AdjacentEdges(currentPoint))
                            {
                                var neighbor = edge.Source.Equals(currentPoint) ? edge.Target : edge.Source;
                                // The visited check with a List and the queue scan are linear, so
                                // a branch of n points costs about n² comparisons.
                                if (!visited.Contains(neighbor) && !queue.Contains(neighbor))
                                {
                                    visited.Add(neighbor);
                                    connectedPoints.Add(neighbor);
                                    queue.Enqueue(neighbor);
                                }
                            }
                        }

                        // Identify unused branch index
                        int newBranchIndex = 0;
                        while (flatTreeCoherantPoints.get_Branch(new GH_Path(branchIndex, newBranchIndex)) != null) newBranchIndex++;

                        // Reassign to tree
                        flatTreeCoherantPoints.AppendRange(connectedPoints, new GH_Path(branchIndex, newBranchIndex));
                    }
                }
            }

            // Sort the columns (branches) by X value of their points or formerly columns 
            var columns = flatTreeCoherantPoints.Branches
                .OrderBy(b => b.Select(p => p.Value.X).Average())  // Average X value for each column 
                .ToList();

            GH_Structure<GH_Point> orderedFlatTreeCoherantPoints = new GH_Structure<GH_Point>();

            // Using dynamic path approach for a flat structure
            for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                var columnPoints = columns[columnIndex];
                var columnPath = flatTreeCoherantPoints.Paths[flatTreeCoherantPoints.Branches.IndexOf(columnPoints)];
                int totalPointsInColumn = columnPoints.Count;

                // Dynamically define block distribution based on points available
                List<int> blockSizes = new List<int> { lengthVoxels, widthVoxels, heightVoxels }; // Start with basic block size
                int totalBlockSize = blockSizes.Sum();
                // Worked example: 23 points give 2 full blocks and a remainder of 3. 21 points
                // give 2 blocks and a remainder of 1, which the step below turns into 1 block and
                // a remainder of 11.
                int numFullBlocks = totalPointsInColumn / totalBlockSize;
                int remainder = totalPointsInColumn % totalBlockSize;

                // Adjust block sizes dynamically to avoid single-point blocks
                if (remainder == 1 && numFullBlocks > 0)
                {
                    numFullBlocks -= 1;  // Reduce one block to include the remainder
                    remainder += totalBlockSize; // Add the full block size to remainder
                }

                // Check if an alternative orientation is needed (for zig-zag structures )
                List<int> axisOrder = new List<int> { 0, 1, 2 }; // Default axis order
                // On odd columns the parts come in the order 2, 3, 5 instead of 5, 3, 2, so joints
                // do not line up between neighbouring columns.
                if (columnIndex % 2 != 0) // Apply alternate orientation for odd columns
                {
                    axisOrder.Reverse(); // Reverses the orientation to create a zigzag pattern
                }

                // Each part of each block gets its own sub-branch under the column path, numbered
                // on from 0 with no reset between blocks.
                int branchIndex = 0; // Start with the first sub-branch
                int currentPointIndex = 0;

                // Add full blocks
                for (int blockIndex = 0; blockIndex < numFullBlocks; blockIndex++)
                {
                    for (int axisIndex = 0; axisIndex < axisOrder.Count; axisIndex++)
                    {
                        int axis = axisOrder[axisIndex];
                        int blockSize = blockSizes[axis];

                        // Create a new branch for the current axis part
                        var subBranchPath = new GH_Path(new List<int>(columnPath.Indices) { branchIndex }.ToArray());

                        // Append points to this new branch
                        for (int voxelCount = 0; voxelCount < blockSize; voxelCount++)
                        {
                            // Inside full blocks this check always holds, because numFullBlocks ×
                            // 10 never exceeds the point count.
                            if (currentPointIndex < totalPointsInColumn)
                            {
                                orderedFlatTreeCoherantPoints.Append(columnPoints[currentPointIndex], subBranchPath);
                                currentPointIndex++;
                            }
                        }

                        branchIndex++; // Move to the next branch for the next axis part
                    }
                }

                // Handle the leftover points (remainder) by assigning them to a new sub-branch
                if (remainder > 0)
                {
                    // The whole remainder goes into one sub-branch, even when it grows to 11
                    // points after the adjustment above.
                    var remainderPath = new GH_Path(new List<int>(columnPath.Indices) { branchIndex }.ToArray());
                    for (int voxelCount = 0; voxelCount < remainder; voxelCount++)
                    {
                        if (currentPointIndex < totalPointsInColumn)
                        {
                            orderedFlatTreeCoherantPoints.Append(columnPoints[currentPointIndex], remainderPath);
                            currentPointIndex++;
                        }
                    }
                }
            }

            // Build the curves
            // Initialize the new GH_Structure
            GH_Structure<GH_Curve> blockBoundaryWall= new GH_Structure<GH_Curve>();
            GH_Structure<GH_Curve> blockFaceWall = new GH_Structure<GH_Curve>();
            GH_Structure<GH_Brep> treeOfBrep = new GH_Structure<GH_Brep>();
            GH_Structure<GH_Curve> faceCurves = new GH_Structure<GH_Curve>();

            // Iterate through the branches of the orderedFlatTreeCoherantPoints
            for (int i = 0; i < orderedFlatTreeCoherantPoints.Branches.Count; i++)
            {
                //BOUNDARY CURVE CREATION 
                double offsetAmount = voxelSize / 2;


                var branchPath = orderedFlatTreeCoherantPoints.Paths[i];
                var branchPoints = orderedFlatTreeCoherantPoints.get_Branch(branchPath).OfType<GH_Point>().ToList();
                // Sub-branches with fewer than two points give no boundary curve and no solid.
                if (branchPoints.Count < 2) continue; // Need at least 2 points to create a curve

                // Get the first and last points of the branch
                Point3d lastPoint = branchPoints[branchPoints.Count - 1].Value;
                Point3d firstPoint = branchPoints[0].Value;



                // Only the two end points are used, so the points in between do not bend the
                // segment.
                Line line = new Line(firstPoint, lastPoint);

                // Extend the line by half the voxelSize in both directions along the line
                Line extendedLine = new Line(line.From - line.UnitTangent * offsetAmount, line.To + line.UnitTangent * offsetAmount);

                // Create the base curve as a PolylineCurve and convert it to a NurbsCurve
                Curve baseCurve = new PolylineCurve(new Point3d[] { extendedLine.From, extendedLine.To }).ToNurbsCurve();

                // Joining a single curve returns it in an array, so [0] always exists for a valid
                // input curve.
                baseCurve = Curve.JoinCurves(new[] { baseCurve })[0];
                blockBoundaryWall.Append(new GH_Curve(baseCurve), branchPath);

                // Create two offset curves: one offset inward and one outward by half the voxel size
                // Define a plane for the offset based on the branch path (using the first point as the plane origin)
                // The run is level, so the offset plane is horizontal: its normal is world Z
                Vector3d normalVector = Vector3d.ZAxis;

                // Create the plane with the computed normal
                Plane planeXY = new Plane(firstPoint, normalVector);

                // Create the first side by moving 150 mm inward
                Curve[] internalCurves = baseCurve.Offset(planeXY, offsetAmount, errorPlanarity, CurveOffsetCornerStyle.Sharp);
                // The two offsets of ±150 lie 300 apart, giving a strip one voxel wide around the
                // run line.
                Curve[] externalCurves = baseCurve.Offset(planeXY, -offsetAmount, errorPlanarity, CurveOffsetCornerStyle.Sharp);

                // Proceed only if offsets were successful
                if (internalCurves.Length > 0 && externalCurves.Length > 0)
                {
                    Curve joinedInternal = internalCurves[0];
                    Curve joinedExternal = externalCurves[0];

                    if (internalCurves.Length > 1)
                    {
                        joinedInternal = Curve.JoinCurves(internalCurves)[0];
                    }
                    if (externalCurves.Length > 1)
                    {
                        joinedExternal = Curve.JoinCurves(externalCurves)[0];
                    }

                    // Create lines to connect the ends of the two curves
                    var segment0 = new Line(joinedInternal.PointAtStart, joinedExternal.PointAtStart);
                    var segment1 = new Line(joinedInternal.PointAtEnd, joinedExternal.PointAtEnd);

                    // Combine the offset curves and connecting lines into a closed curve
                    Curve[] curvesFaceToBeJoined =
                        Curve.JoinCurves(new Curve[] {
                    joinedInternal, joinedExternal, segment0.ToNurbsCurve(), segment1.ToNurbsCurve()
                        });

                    if (curvesFaceToBeJoined != null && curvesFaceToBeJoined.Length > 0)
                    {
                        foreach (Curve endCrv in curvesFaceToBeJoined)
                        {
                            if (endCrv == null) continue;

                            // Ensure the curve is planar within error tolerance
                            if (endCrv.IsPlanar(errorPlanarity))
                            {
                                blockFaceWall.Append(new GH_Curve(endCrv), branchPath);
                                faceCurves.Append(new GH_Curve(endCrv), branchPath);

                                // The sign of the extrusion height follows the loop orientation,
                                // so the 300 deep solid (capped by the true argument) is meant to
                                // come out on one consistent side whatever way the loop runs.
                                var extrusion = (endCrv.ClosedCurveOrientation() == CurveOrientation.Clockwise) ?
                                    Extrusion.Create(endCrv, voxelSize, true) : Extrusion.Create(endCrv, -voxelSize, true);
                                var closedBrep = extrusion?.ToBrep();

                                if (closedBrep != null)
                                {
                                    // Displace the Brep along the Z-axis to position it correctly relative to the base curve
                                    Transform displacement = Transform.Translation(0, 0, offsetAmount);

                                    // Apply the transformation
                                    closedBrep.Transform(displacement);

                                    // Each solid stays under the path of its sub-branch, so output
                                    // 1 lines up with output 0 branch by branch, except for
                                    // skipped sub-branches.
                                    treeOfBrep.Append(new GH_Brep(closedBrep), branchPath);
                                }

                            }
                            else
                            {
                                RhinoApp.WriteLine("Non-planar curve detected."); // Handle non-planar detection
                            } 
                        }
                    }
                }
            }

            DA.SetDataTree(0, orderedFlatTreeCoherantPoints);
            DA.SetDataTree(1, treeOfBrep);
        }


        protected override Bitmap Icon => Properties.Resources.Wall_01;

        public override Guid ComponentGuid
        {
            // Grasshopper identifies the component in saved definitions by this GUID, so it must
            // not change.
            get { return new Guid("CD93EF76-B734-4ED8-9F36-2840991503D0"); }
        }
    }
}
