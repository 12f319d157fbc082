using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using BoxFish.Properties;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;



namespace BoxFish.Building_Segmentation
{
    public class Building_Segmentation : GH_Component
    {
        public Building_Segmentation() : base("BuildingSegment", "Segment", "Segment your building into a pointcloud",
            "BoxFish", "Deconstruct Geometry")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("InputGeometry", "Input", "Input geometry as a brep", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Wall Points", "W", "Input segmented wall points from Segment Geoemtry Component",
                GH_ParamAccess.tree);
            pManager.AddPointParameter("Slab Points", "S", "Input segmented slab points from Segment Geoemtry Component",
                GH_ParamAccess.tree);
            pManager.AddPointParameter("Column Points", "C",
                "Input segmented beam points from Segment Geoemtry Component", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Polylines", "P", "Surfaces to input into the Create Slab component",
                GH_ParamAccess.tree);
        }

        /// <summary>
        /// Every point hashes to the same value, so hashed collections always fall back to the
        /// tolerance-based Equals. Points within the tolerance then count as equal, but each lookup
        /// becomes a linear scan.
        /// </summary>
        public class GH_PointEqualityComparer : IEqualityComparer<GH_Point>
        {
            private double _tolerance;

            public GH_PointEqualityComparer(double tolerance)
            {
                _tolerance = tolerance;
            }

            public bool Equals(GH_Point x, GH_Point y)
            {
                return x.Value.EpsilonEquals(y.Value, _tolerance);
            }

            public int GetHashCode(GH_Point obj)
            {
                return 0;
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            //Get the brep geometry
            Brep brepGeometry = new Brep();
            if (!DA.GetData(0, ref brepGeometry)) return;
            // Merging coplanar faces first makes each flat floor or ceiling a single face, so the
            // face loop below yields one centre per horizontal surface.
            brepGeometry.MergeCoplanarFaces(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
            var slicingPlane = Plane.WorldXY;
            var boundingBox = brepGeometry.GetBoundingBox(true);
            double minZ = boundingBox.Min.Z;
            double maxZ = boundingBox.Max.Z;
            var contourList = new List<Curve>();
            // Slice the Brep every 300mm and extract contour curves
            for (var i = minZ; i <= maxZ; i += 300)
            {
                slicingPlane.OriginZ = i;
                var contours = Brep.CreateContourCurves(brepGeometry, slicingPlane);
                contourList.AddRange(contours);
            }

            //Place points along all the contours
            var lineEndPoints = new List<Point3d>();
            var allSegments = new List<Line>();
            var linepoints = new List<Point3d>();
            foreach (var contour in contourList)
            {
                // Extract the polyline from the contour
                var polyline = contour.ToPolyline(0, 0, 0, 0, 0, 0, 0, 0, true);
                if (polyline.TryGetPolyline(out var currentPolylineLines))
                    for (var i = 0; i < currentPolylineLines.SegmentCount; i++)
                    {
                        // Extract a single line segment from the polyline
                        var segment = currentPolylineLines.SegmentAt(i);
                        allSegments.Add(segment);
                        lineEndPoints.Add(segment.From);
                        lineEndPoints.Add(segment.To);

                        var length = segment.Length;
                        // Ceiling keeps the spacing at or under 300. A 1000-long segment gets 4
                        // points, spaced 250 apart at t = 0, 0.25, 0.5 and 0.75. The end point at
                        // t = 1 is never sampled here. A zero-length segment gives 0 points, so
                        // the inner loop does not run.
                        var numPoints = (int)Math.Ceiling(length / 300);
                        var spacing = length / numPoints;

                        for (var j = 0; j < numPoints; j++)
                        {
                            // Line.PointAt takes a normalized 0..1 parameter, so the distance
                            // along the segment is divided by its length.
                            var t = j * spacing / length; // Normalized parameter
                            var point = segment.PointAt(t);
                            linepoints.Add(point);
                        }
                    }
            }

            var filteredLinepoints = new List<Point3d>(linepoints);
            // Contains and Remove use exact coordinate equality and remove one match per end
            // point. The j = 0 sample is segment.From itself, so those start samples are the ones
            // removed.
            foreach (var point in lineEndPoints)
                if (filteredLinepoints.Contains(point))
                    filteredLinepoints.Remove(point);
            
            //Select Normal faces
            var faceNormals = new List<Vector3d>();
            var selectedFaces = new List<Surface>();
            foreach (var face in brepGeometry.Faces)
            {
                var normal = face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid);
                faceNormals.Add(normal);
                // Only faces whose normal at the domain midpoint is vertical, up or down, within
                // rounding, pass this check.
                if (Math.Abs(Math.Abs(normal.Z) - 1) <= RhinoMath.ZeroTolerance) selectedFaces.Add(face.DuplicateSurface());
            }
            //Calculate faceCenters
            var faceCenters = new List<Point3d>();
            foreach (var face in selectedFaces)
            {
                var areaProperties = AreaMassProperties.Compute(face);
                var center = areaProperties.Centroid;
                faceCenters.Add(center);
            }
            //Calculate centerlines centers
            var curveCenters = new List<Point3d>();
            foreach (var curve in contourList)
            {
                var areaProperties = AreaMassProperties.Compute(curve);
                // An open contour encloses no area, so it has no centre.
                if (areaProperties == null) continue;
                var center = areaProperties.Centroid;
                curveCenters.Add(center);
            }
            // Filter centerlines based on Z-height difference from face centers
            double lowerBound = 0;
            double upperBound = 250;

            var matchedCurveCenters = new List<Point3d>();

            foreach (var curveCenter in curveCenters)
            {
                bool isWithinRange = false;

                foreach (var faceCenter in faceCenters)
                {
                    // A contour matches when it lies from 0 to 250 units below some horizontal
                    // face centre. Contours above the face, or further below it, are dropped.
                    double zDifference = faceCenter.Z - curveCenter.Z;
                    if (zDifference >= lowerBound && zDifference <= upperBound)
                    {
                        isWithinRange = true;
                        break;
                    }
                }

                if (isWithinRange)
                {
                    matchedCurveCenters.Add(curveCenter);
                }
            }
            
            // Sorting and other operations
            var unsortedFaces = new List<Surface>(selectedFaces);
            var unsortedFaceCenters = new List<Point3d>(faceCenters);
            // The comparer looks up each surface's centre through the unsorted copies. That lets
            // selectedFaces and faceCenters, each sorted by Z, keep the same face at the same
            // index.
            selectedFaces.Sort((a, b) =>
            {
                Point3d centerA = unsortedFaceCenters[unsortedFaces.IndexOf(a)];
                Point3d centerB = unsortedFaceCenters[unsortedFaces.IndexOf(b)];
                return centerA.Z.CompareTo(centerB.Z);
            });

            faceCenters.Sort((a, b) => a.Z.CompareTo(b.Z));
            matchedCurveCenters.Sort((a, b) => a.Z.CompareTo(b.Z));

            // Calculate level differences
            var levelDifferences = new List<double>();
            // Pairs each face with the matched contour 0 to 250 below it. A face with none stays
            // where it is.
            for (int i = 0; i < selectedFaces.Count; i++)
            {
                double faceZ = faceCenters[i].Z;
                double curveCenterZ = matchedCurveCenters.Select(c => c.Z).Where(z => faceZ - z >= lowerBound && faceZ - z <= upperBound).DefaultIfEmpty(faceZ).First();
                double difference = faceZ - curveCenterZ;
                levelDifferences.Add(difference);
            }
            //Move the faces
            for (int i = 0; i < selectedFaces.Count; i++)
            {
               // Moves each face down by its gap, so the face sits at the height of its paired
               // contour centre.
               Vector3d moveVector = new Vector3d(0, 0, -levelDifferences[i]);
               selectedFaces[i].Translate(moveVector);
            }
            
            // Initialize a structure to store all the 3D points for walls
            var wallPointsStructure = new GH_Structure<GH_Point>();
            // Initialize a structure to store normals for each point
            var wallPointNormalsStructure = new GH_Structure<GH_Vector>();
            
            // Loop through each surface and its corresponding closed curves
            for (int i = 0; i < selectedFaces.Count; i++)
            {
                var srf = selectedFaces[i];
                var domainU = srf.Domain(0);
                var domainV = srf.Domain(1);
            
                // Calculate the dimensions of the surface for the grid
                var point1 = srf.PointAt(domainU.Min, domainV.Min);
                var point2 = srf.PointAt(domainU.Max, domainV.Min);
                var point3 = srf.PointAt(domainU.Min, domainV.Max);
                // Calculate the length of each side
                double lengthU = point1.DistanceTo(point2);
                double lengthV = point1.DistanceTo(point3);
            
                // Calculate the number of points to be distributed along U and V
                int numPointsU = Math.Max(1, (int)Math.Round((lengthU / 300.0)));
                int numPointsV = Math.Max(1, (int)Math.Round((lengthV / 300.0)));
            
                // Calculate the increments for U and V
                double incrementU = domainU.Length / numPointsU;
                double incrementV = domainV.Length / numPointsV;
            
                for (int uStep = 0; uStep <= numPointsU; uStep++)
                {
                    double u = domainU.T0 + (uStep * incrementU);
            
                    for (int vStep = 0; vStep <= numPointsV; vStep++)
                    {
                        double v = domainV.T0 + (vStep * incrementV);
            
                        // Get the 3D point at the specified (u, v)
                        Point3d point = srf.PointAt(u, v);
            
                        // Loop through each closed curve for this surface
                        foreach (var curve in contourList)
                        {
                            Plane plane;
                            // The return value is not checked. A non-planar curve leaves plane
                            // unset before the projection.
                            curve.TryGetPlane(out plane);
                            Point3d projectedPoint = plane.ClosestPoint(point);

                            // Check if the point is inside the current closed curve
                            if (curve.Contains(projectedPoint) == PointContainment.Inside)
                            {
                                Vector3d normal = srf.NormalAt(u, v);

                                // Map the points to one tree, with one branch per surface.
                                var gh_point = new GH_Point(point);
                                var gh_vector = new GH_Vector(normal);
                                var path = new GH_Path(i);

                                wallPointsStructure.Append(gh_point, path);
                                wallPointNormalsStructure.Append(gh_vector, path);
                            }
                        }
                    }
                }
            }
            
            
                        // Initialize a structure to store all the points for slabs and columns
            var slabPointsStructure = new GH_Structure<GH_Point>();
            var columnPointsStructure = new GH_Structure<GH_Point>();

            // Append linepoints to the slab structure and end points to the column structure
            for (int i = 0; i < filteredLinepoints.Count; i++)
            {
                var gh_point = new GH_Point(filteredLinepoints[i]);
                var path = new GH_Path(0);
                slabPointsStructure.Append(gh_point, path);
            }

            for (int i = 0; i < lineEndPoints.Count; i++)
            {
                var gh_point = new GH_Point(lineEndPoints[i]);
                var path = new GH_Path(0);
                columnPointsStructure.Append(gh_point, path);
            }

            // Collect curves based on centroid position
            var collectedCurves = new GH_Structure<GH_Curve>();
            for (int i = 0; i < matchedCurveCenters.Count; ++i)
            {
                var centroidPoint = matchedCurveCenters[i];
                var curvesAtPoint = new List<Curve>();
            
                foreach (var curve in contourList)
                {
                    var curveCentroid = AreaMassProperties.Compute(curve)?.Centroid ?? Point3d.Unset;
                    // A contour is collected for a matched centre when its own centroid is within
                    // 1 unit. Contours whose centroids coincide all land in that centre's branch.
                    if (curveCentroid.DistanceTo(centroidPoint) < 1.0)
                    {
                        curvesAtPoint.Add(curve);
                    }
                }
            
                foreach (var curve in curvesAtPoint)
                {
                    collectedCurves.Append(new GH_Curve(curve), new GH_Path(i));
                }
            }
            
            // Remove duplicate points in structures while preserving the branch structure.
            // Process slabPointsStructure
            var cleanSlabPointsStructure = slabPointsStructure.Duplicate();
            cleanSlabPointsStructure.Clear();

            foreach (var path in slabPointsStructure.Paths)
            {
                var branch = slabPointsStructure.get_Branch(path);
                // Keeps the first point of each group that lies within 0.001 units, and preserves
                // the original order. Each new point is compared against every kept point, so the
                // cost grows with the square of the branch size.
                var distinctBranch = branch.Cast<GH_Point>().Aggregate(new List<GH_Point>(), (list, point) =>
                {
                    if (!list.Any(p => p.Value.DistanceTo(point.Value) <= 0.001))
                    {
                        list.Add(point);
                    }
                    return list;
                });
                cleanSlabPointsStructure.AppendRange(distinctBranch, path);
            }

            // Process columnPointsStructure
            var cleanColumnPointsStructure = columnPointsStructure.Duplicate();
            cleanColumnPointsStructure.Clear();

            foreach (var path in columnPointsStructure.Paths)
            {
                var branch = columnPointsStructure.get_Branch(path);
                var distinctBranch = branch.Cast<GH_Point>().Aggregate(new List<GH_Point>(), (list, point) =>
                {
                    if (!list.Any(p => p.Value.DistanceTo(point.Value) <= 0.001))
                    {
                        list.Add(point);
                    }
                    return list;
                });
                cleanColumnPointsStructure.AppendRange(distinctBranch, path);
            }
            
            // Process wallPointsStructure
            var cleanWallPointsStructure = wallPointsStructure.Duplicate();
            cleanWallPointsStructure.Clear();

            foreach (var path in wallPointsStructure.Paths)
            {
                var branch = wallPointsStructure.get_Branch(path);
                var distinctBranch = branch.Cast<GH_Point>().Aggregate(new List<GH_Point>(), (list, point) =>
                {
                    if (!list.Any(p => p.Value.DistanceTo(point.Value) <= 0.001))
                    {
                        list.Add(point);
                    }
                    return list;
                });
                cleanWallPointsStructure.AppendRange(distinctBranch, path);
            }
            
            // Initialize a new GH_Structure to store the results
            var sortedStructure = new GH_Structure<GH_Point>();

            // Find the halfway point in the data
            int halfwayPoint = cleanWallPointsStructure.DataCount / 2;

            // Define a counter to track the number of GH_Points processed
            int counter = 0;

            // Loop over each path and each GH_Point in the structure
            foreach (var path in cleanWallPointsStructure.Paths)
            {
                // Paths are walked in the structure's stored order, so the split follows the face
                // index order set by the sort above.
                foreach (GH_Point point in cleanWallPointsStructure.get_Branch(path))
                {
                    // Determine the path based on the position of the counter relative to the halfway point
                    GH_Path newPath;
        
                    if (counter < halfwayPoint)
                    {
                        newPath = new GH_Path(0);
                    }
                    else
                    {
                        newPath = new GH_Path(1);
                    }

                    // Append the point to the sortedStructure under the new path
                    sortedStructure.Append(point, newPath);

                    counter++;
                }
            }

            DA.SetDataTree(0, sortedStructure);
            DA.SetDataTree(1, cleanSlabPointsStructure);
            DA.SetDataTree(2, cleanColumnPointsStructure);
            DA.SetDataTree(3, collectedCurves);
        }

        protected override Bitmap Icon => Resources.BuildingSegment_01;

        public override Guid ComponentGuid => new Guid("A99507C1-95A4-418D-A0E1-E4A3F6E1A97F");
    }
}
