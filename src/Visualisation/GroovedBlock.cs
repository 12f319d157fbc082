/*
 * Builds groove solids for Grasshopper block geometry. The wall and corner block trees are merged
 * branch by branch, and each face of each block whose sampled normal is horizontal is scanned for
 * edges longer than 320 units. Within each face loop, the qualifying edges whose midpoints sit
 * highest are copied down 60 and 120 units. The quad between those copies becomes a strip, a
 * second strip is placed 120 units lower, and both are extruded 30 units along the face normal
 * into capped solids. Solids are buffered per block and moved into the output tree after each
 * block.
 */
using QuikGraph;
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino;
using Grasshopper;



namespace BoxFish.Visualisation
{
    public class GroovedBlock : GH_Component
    {
        /// <summary>
        /// The last two strings place the component under the BoxFish tab in the Visualisation
        /// group.
        /// </summary>
        public GroovedBlock() : base("GroovedBlock", "Grooves", "Detail your blocks out with grooves", "BoxFish", "Visualisation") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Tree access hands over the whole branch structure at once, so branch indices can be
            // carried into the output paths.
            pManager.AddBrepParameter("Wall Blocks", "WB", "Input wall blocks", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Corner Blocks", "CB ", "Input corner blocks", GH_ParamAccess.tree);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Grooved Blocks", "GB ", "Blocks with grooves ", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<GH_Brep> blocks = new GH_Structure<GH_Brep>();
            GH_Structure<GH_Brep> cornerBlocks = new GH_Structure<GH_Brep>();

            if (!DA.GetDataTree(0, out blocks)) return;
            // Both inputs must deliver data; if the corner input is empty the component outputs
            // nothing, even when wall blocks are present.
            if (!DA.GetDataTree(1, out cornerBlocks)) return;

            if (blocks is null) return;

            GH_Structure<GH_Curve> curveStructure = new GH_Structure<GH_Curve>();
            // Holds the solids of one block at a time; it is emptied after each block is moved
            // into groovedBreps.
            GH_Structure<GH_Brep> groovedBrepsMiddle = new GH_Structure<GH_Brep>();
            GH_Structure<GH_Brep> groovedBreps = new GH_Structure<GH_Brep>();


            // Because corner branches follow the wall branches, their index i is shifted by the
            // wall branch count. For example, with 3 wall branches and 2 corner branches, the
            // corner branches get i = 3 and 4.
            var allBranches = blocks.Branches.Concat(cornerBlocks.Branches).ToList(); // wall blocks, then corner blocks
            for (int i = 0; i < allBranches.Count; i++)
            {
                List<GH_Brep> block = allBranches[i]; // all the blocks

                // identify the edges that you want to trim
                // get a list of the edges
                foreach (GH_Brep brep in block)
                {
                    Brep realbrep = brep.Value; // wall block's brep 
                    for (int j = 0; j < realbrep.Faces.Count; j++)
                    {
                        //patches
                        BrepFace realface = realbrep.Faces[j];
                        // Created fresh for each face, so the highest-edge search below only
                        // compares edges of this face.
                        GH_Structure<GH_Curve> edgeCurves = new GH_Structure<GH_Curve>();
                        // NormalAt takes raw surface parameters in the face's own domain. The same
                        // normal later sets the direction of the groove extrusion.
                        Vector3d normalAtPoint = realface.NormalAt(0.5, 0.5);
                        Point3d centerOfFace;
                        BoundingBox boundingBox = realface.GetBoundingBox(false);
                        // The box centre is the start point of the 30-unit extrusion line used for
                        // both strips.
                        centerOfFace = boundingBox.Center;

                        // Only faces whose normal at the parameter midpoint is horizontal, within
                        // rounding, are processed.
                        if (Math.Abs(normalAtPoint.Z) <= RhinoMath.ZeroTolerance)
                        {
                            for (var k = 0; k < realface.Loops.Count; k++)
                            {
                                foreach (var trim in realface.Loops[k].Trims) // exterior
                                {
                                    BrepEdge edge = trim.Edge; // edges                                                          
                                    if (edge.GetLength() > 320) // more than one cell                          
                                    {           
                                        // What is stored is a copy of the edge itself, so every
                                        // later step works on that edge alone.
                                        GH_Curve edgeCurve = new GH_Curve(edge.DuplicateCurve());
                                        // Entries are keyed by branch, block, face and loop index,
                                        // so qualifying edges from the same loop collect under one
                                        // path.
                                        edgeCurves.Append(edgeCurve, new GH_Path(i, block.IndexOf(brep), j, k)); // conserves the order of the block                     
                                    }
                                }
                            }
                        }

                        foreach (GH_Path path in edgeCurves.Paths)
                        {
                            List<GH_Curve> topCandidates = edgeCurves.get_DataList(path);
                            if (topCandidates.Count > 0)
                            {
                                // maxZ is the highest edge midpoint Z over the path.
                                double maxZ = topCandidates.Max(edge => edge.Value
                                      .PointAtNormalizedLength(0.5).Z);

                                // Exact equality with maxZ keeps only the edges that reach the top
                                // value.
                                foreach (GH_Curve edge in topCandidates.Where(edge => edge.Value.PointAtNormalizedLength(0.5).Z == maxZ))
                                {
                                   
                                    if (edge.Value != null)
                                    {
                                        Curve e = edge.Value;
                                        Curve offset1 = e.DuplicateCurve();
                                        // Example: for a top edge at Z = 500, offset1 lies at Z =
                                        // 440 and offset2 at Z = 380.
                                        offset1.Translate(Vector3d.ZAxis * -60);

                                        Curve offset2 = e.DuplicateCurve();
                                        offset2.Translate(Vector3d.ZAxis * -120);


                                        curveStructure.Append(new GH_Curve(offset1), path); // can also get the two original curves 
                                        curveStructure.Append(new GH_Curve(offset2), path); // can also get the two original curves 

                                        Point3d a = offset1.PointAtStart;
                                        Point3d b = offset1.PointAtEnd;
                                        Point3d c = offset2.PointAtStart;
                                        Point3d d = offset2.PointAtEnd;

                                        // The corners are added as a, b, d, c so they run around
                                        // the quad instead of crossing diagonally. In the example,
                                        // a and b lie at Z = 440 and d and c at Z = 380.
                                        Polyline pline = new Polyline();
                                        pline.Add(a);
                                        pline.Add(b);
                                        pline.Add(d);
                                        pline.Add(c);

                                        // Only the four corner points are used, so a curved edge
                                        // still yields a flat four-sided strip. The tolerance
                                        // comes from the active Rhino document, which must
                                        // therefore exist.
                                        Brep upperStrip = Brep.CreateFromCornerPoints(pline[0], pline[1], pline[2], pline[3], Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                                        // If the strip could not be built, both strips stay null
                                        // and neither solid is produced for this edge.
                                        Brep lowerStrip = upperStrip?.DuplicateBrep();
                                        // In the example, the lower strip spans Z = 260 to 320,
                                        // leaving a 60-unit gap below the upper strip's 380 to
                                        // 440.
                                        lowerStrip?.Translate(Vector3d.ZAxis * -120);


                                        if (upperStrip is not null)
                                        {
                                            LineCurve line = new LineCurve(centerOfFace, centerOfFace + normalAtPoint * 30);
                                            // Passing true caps the extrusion, so the strip
                                            // becomes a closed solid 30 units deep. The result
                                            // replaces the flat strip in the same variable.
                                            upperStrip = upperStrip.Faces[0].CreateExtrusion(line, true);
                                            groovedBrepsMiddle.Append(new GH_Brep(upperStrip), path);
                                        }


                                        if (lowerStrip is not null)
                                        {
                                            LineCurve line = new LineCurve(centerOfFace, centerOfFace + normalAtPoint * 30);
                                            lowerStrip = lowerStrip.Faces[0].CreateExtrusion(line, true);

                                            groovedBrepsMiddle.Append(new GH_Brep(lowerStrip), path);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The solids keep their {branch; block; face; loop} paths when they are copied
                    // into the output tree.
                    foreach (GH_Path path in groovedBrepsMiddle.Paths)
                    {
                        List<GH_Brep> breps = groovedBrepsMiddle.get_DataList(path); // get EVERY brep
                        groovedBreps.AppendRange(breps, path);
                    }
                    // Clearing here stops one block's solids from being appended again while the
                    // next block is processed.
                    groovedBrepsMiddle.Clear();


                }


            }

            // Output paths are {branch; block; face; loop}, wall blocks' branches first, then
            // corner blocks'.
            DA.SetDataTree(0, groovedBreps);
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // The toolbar icon is read from the project's embedded resources.
                return Properties.Resources.Grooves;
            }

        }
        public override Guid ComponentGuid
        {
            // Grasshopper recognises the component in saved definitions by this fixed GUID. If it
            // changes, existing files no longer match the component.
            get { return new Guid("340A7559-404C-464B-BF56-86AA0D266419"); }
        }
    }
}
