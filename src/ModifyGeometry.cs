using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;


namespace BoxFish
{
    /// <summary>
    /// Grasshopper component that slices an input brep into horizontal contours, snaps each
    /// contour's turning angles to a fixed set of values, then lofts each contour up by a fixed
    /// height and merges and caps the result.
    /// </summary>
    public class ModifyGeometry : GH_Component
    {

        public ModifyGeometry() : base("ModifyGeometry", "Modify", "Modify your non-orthogonal geometry",
            "BoxFish", "Deconstruct Geometry")
        { }
        
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("InputGeometry", "Input", "Input geometry for modification as a brep", GH_ParamAccess.item);

        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("OutputGeomtry", "Output", "Modified brep", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {

            Brep inputBrep = new Brep();


            if (!DA.GetData(0, ref inputBrep))
            {
                return;
            }

            inputBrep.MergeCoplanarFaces(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

            Plane worldXY = Plane.WorldXY;

            BoundingBox brepbbox = inputBrep.GetBoundingBox(true);

            double zStart = brepbbox.Min.Z;
            double zEnd = brepbbox.Max.Z;

            List<Curve> contourCurves = new List<Curve>();

            // Slices every 300 model units from the lowest to the highest bounding-box Z. A slice
            // lands exactly on the top only when the height is a multiple of 300; for a height of
            // 1000, slices fall at 0, 300, 600 and 900.
            for (double z = zStart; z <= zEnd; z += 300)
            {
                worldXY.OriginZ = z;
                Curve[] zContour = Brep.CreateContourCurves(inputBrep, worldXY);
                contourCurves.AddRange(zContour);
            }
            
            //let's convert these curves into a planar polyline
            List<Polyline> cPolyline = new List<Polyline>();

            foreach (Curve crv in contourCurves)
            {
                // Only contours that are exactly polylines are kept. Curved contours fail
                // TryGetPolyline and are dropped without any warning.
                if (crv.TryGetPolyline(out Polyline polyline))
                {
                    cPolyline.Add(polyline);
                }
            }

            // Each contour gets 50 snapping passes, because moving one vertex changes the angle at
            // the neighbouring vertex. Repeating the passes lets the corrections settle.
            int iterations = 50;
           
            // Now, we can have a math operation to check which angles are closer to 30,45 or 60
            List<Polyline> straightenedPolylines = new List<Polyline>(); // Create a list to store straightened polylines

            // These are the snap targets in degrees. VectorAngle returns 0 to 180, so 270 and 300
            // are never the closest value. 0 keeps a straight run straight. On an equal tie the
            // earlier entry wins, because the comparison is strict. For example, 52.5 rounds to
            // 52, which is 7 from 45 and 8 from 60, so it snaps to 45.
            List<double> anglesToCheck = new List<double>() {0,30,45,60,90,120,270,300};

            for (int z = 0; z < cPolyline.Count; z++)
            {

                Polyline currentPolyline = new Polyline(cPolyline[z]);
                double angle = 0;
                int counter = 0;

                do
                {
                    counter++;
                    // The loop stops two vertices short: a closed polyline repeats its first point
                    // at the end, and the segment after that closing point has no length, so the
                    // turn there is not snapped.
                    for (int i = 0; i < currentPolyline.Count - 2; i++)
                    {
                        Vector3d vecStart = currentPolyline[(i + 1) % currentPolyline.Count] - currentPolyline[i];
                        Vector3d vecEnd = currentPolyline[(i + 2) % currentPolyline.Count] - currentPolyline[(i + 1) % currentPolyline.Count];

                        // This is the unsigned turning angle between consecutive segments, not the
                        // interior angle. A straight run measures 0.
                        angle = Vector3d.VectorAngle(vecStart, vecEnd);
                        angle = RhinoMath.ToDegrees(angle);

                        double roundedAngle = Math.Round(angle);

                        double angleToUse = anglesToCheck[0];
                        double closestSoFar = Math.Abs(roundedAngle - angleToUse);

                        foreach(double a in anglesToCheck)
                        {
                            double roundedAngleDiff = Math.Abs(roundedAngle - a);

                            if (roundedAngleDiff < closestSoFar)
                            {
                                closestSoFar = roundedAngleDiff;
                                angleToUse = a;
                            }

                        }

                        if (Math.Abs(roundedAngle - angleToUse) > 0.001)
                        {
                            Vector3d newVec = new Vector3d(vecStart);
                            // The rotation is about world Z by the gap to the target, against the
                            // turn's sense (a left turn is opened by turning vecStart right). The
                            // next vertex is moved so that the segment keeps its length and
                            // changes only its direction. This assumes the contour lies in a
                            // horizontal plane.
                            newVec.Rotate(-Math.Sign(Vector3d.CrossProduct(vecStart, vecEnd).Z) * (angleToUse - roundedAngle) * Math.PI / 180.0, Vector3d.ZAxis);
                            currentPolyline[(i + 1) % currentPolyline.Count] = currentPolyline[i] + newVec;
                        }
                    }
                }
                while(counter < iterations);

                
                // Optional: Ensure the polyline is closed
                var modifiedPolyline = new Polyline(currentPolyline);

                // Compares points for exact equality, so an end point that is off by rounding gets
                // a duplicate closing point added.
                if (modifiedPolyline[0] != modifiedPolyline[modifiedPolyline.Count - 1])
                {
                    modifiedPolyline.Add(modifiedPolyline[0]);
                }

                if (z < cPolyline.Count - 1) straightenedPolylines.Add(modifiedPolyline);

            }



            // Now, let's loft between these polylines
            
            // Create a list to store breps created from lofting
          List<Brep> resultBreps = new List<Brep>();

            // Height for the translation
            double height = 300;


            // Each snapped contour is turned into a slab that is 300 units tall. This matches the
            // slice spacing, so neighbouring slabs touch.
            foreach (Polyline polyline in straightenedPolylines)
            {
                Curve polyCurve = polyline.ToNurbsCurve();

                // Check if the curve is closed
                if (polyCurve.IsClosed)
                {
                    // Get copy of curve, project to a plane, translate it, then loft with original curve
                    // Define plane for projection, can be based on polyCurve or any other valid plane
                    Plane targetPlane;
                    // The result of TryGetPlane is not checked. For a contour that is not planar,
                    // targetPlane keeps whatever value the call leaves in it.
                    polyCurve.TryGetPlane(out targetPlane);

                    // translate the plane up by your desired height
                    targetPlane.Translate(Vector3d.ZAxis * height);

                    Polyline projectedPolyline = new Polyline(polyline);

                    // Project the polyline onto the new plane
                    projectedPolyline.Transform(Transform.PlanarProjection(targetPlane));

                    Curve projectedPolyCurve = projectedPolyline.ToNurbsCurve();

                    // Loft between the original polyCurve and the projectedPolyCurve
                    Brep[] loftedBreps = Brep.CreateFromLoft(new[] { polyCurve, projectedPolyCurve }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false);

                    if (loftedBreps != null && loftedBreps.Length > 0)
                    {
                        resultBreps.AddRange(loftedBreps);
                    }
                    

                }
            }
            // Join resulting Breps together
            Brep finalResult = Brep.MergeBreps(resultBreps,RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

            // Cap the top and bottom to make it a solid
            if (finalResult != null)
            {
                Brep cappedResult = finalResult.CapPlanarHoles(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

                if (cappedResult != null)
                {
                    DA.SetData(0, cappedResult);
                }
                else
                {
                    DA.SetData(0, null);
                }
            }
            else
            {
                DA.SetData(0, null);
            }
        }


        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return Properties.Resources.mofy_geo_01;
            }
        }

        public override Guid ComponentGuid
        {
            get
            {
                return new Guid("7DA80393-3FCB-4873-B86C-4CF9E71C585A");
            }
        }
    }
}
