/*
 * Chamfers or fillets the long edges of two trees of block breps, wall blocks and corner blocks,
 * with one radius. For each input brep, a copy is made, every edge longer than a fixed length is
 * selected, and the whole selection is blended in one RhinoCommon call at the active document's
 * absolute tolerance. Each result is appended under the same path as its input, so each output
 * tree keeps the branch layout of its input. Where no edge qualifies or blending gives no result,
 * the unblended copy is output instead. Wall results go to the first output and corner results to
 * the second.
 */
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace BoxFish.Visualisation
{
    /// <summary>
    /// Grasshopper component whose whole job is done in SolveInstance; it keeps no state between
    /// solves.
    /// </summary>
    public class EdgeDetailing : GH_Component
    {
        public EdgeDetailing() : base("EdgeDetailing", "Detail", "Chamfer or Fillet the edges of the blocks", "BoxFish", "Visualisation")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Both block inputs use tree access so that their branch paths can be copied onto the
            // outputs unchanged.
            pManager.AddBrepParameter("Wall Blocks", "WB", "Input wall blocks ", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Corner Blocks", "CB ", "Input slab blocks", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Radius", "R ", "Fillet or Chamfer Radius", GH_ParamAccess.item);
            // True selects BlendType.Chamfer and false selects BlendType.Fillet; apart from that
            // the two regions below do the same work.
            pManager.AddBooleanParameter("BlendType", "T", "Toggle true if chamfer, false if fillet",GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The two outputs share a name and nickname, so they are told apart only by index: 0
            // receives wall results and 1 receives corner results.
            pManager.AddBrepParameter("Detailed Blocks", "SB", "Output tree of Slab points to input into GenerateBlock Component", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Detailed Blocks", "SB", "Output tree of Slab points to input into GenerateBlock Component", GH_ParamAccess.tree);
        }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<GH_Brep> inputWallBlocks = new GH_Structure<GH_Brep>();
            GH_Structure<GH_Brep> inputCornerBlocks = new GH_Structure<GH_Brep>();

            double blendRadius = 0;
            bool blendType = true;

            // Any input that cannot be read ends the solve before any output is set.
            if (!DA.GetDataTree(0, out inputWallBlocks))
                return;

            if (!DA.GetDataTree(1, out inputCornerBlocks))
                return;

            if (!DA.GetData(2, ref blendRadius))
                return;

            if (!DA.GetData(3,ref blendType))
                return;

            // function should only apply to an edge that is greater than a certain length

            double minEdgeLen = 320;


            //initialise the structure
            GH_Structure<GH_Brep> detailedWallBlocks = new GH_Structure<GH_Brep>();
            GH_Structure<GH_Brep> detailedCornerBlocks = new GH_Structure<GH_Brep>();

            // Filelting and chamfering cannot be done at the same time, hence we need to condition it basd
            // On a true/false statement
            if (blendType)
            {
                #region Chamfer

                // iterate though every branch in tree
                for (int i = 0; i < inputWallBlocks.Branches.Count; i++)
                {
                    // Paths[i] belongs to Branches[i]; that path is reused on Append so each
                    // result lands in the branch its input came from.
                    GH_Path path = inputWallBlocks.Paths[i];

                    // in the branch, iterate over every brep - there is might be more than one brep

                    foreach (GH_Brep goo_brep in inputWallBlocks.get_Branch(path).Cast<GH_Brep>().ToList())
                    {
                        // The block is blended on a copy so that the brep handed in by the
                        // upstream component is not changed, and this copy is what is output if
                        // blending fails.
                        Brep brep = (goo_brep).Value.DuplicateBrep();
                        // dupliate the brep to make changes

                        List<int> selEdges = new List<int>();
                        // distanceVar and endDistanceVar run parallel to selEdges: entry k holds
                        // the start and end distance for edge selEdges[k], and equal values give a
                        // constant-width blend.
                        List<double> distanceVar = new List<double>();
                        List<double> endDistanceVar = new List<double>();

                        for (int j = 0; j < brep.Edges.Count; j++)
                        {
                            if (brep.Edges[j].GetLength() > minEdgeLen)
                            {
                                selEdges.Add(j);
                                distanceVar.Add(blendRadius);
                                endDistanceVar.Add(blendRadius);

                            }
                        }

                        // All selected edges are blended in a single call; if selEdges is empty or
                        // the call returns null or an empty array, brep stays the unblended copy.
                        var outVar = Brep.CreateFilletEdges(brep, selEdges, distanceVar, endDistanceVar, BlendType.Chamfer, RailType.RollingBall, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

                        if (outVar != null && outVar.Length > 0)
                        {
                            // Only the first returned brep is kept; any further breps in the array
                            // are dropped.
                            brep = outVar[0];
                        }

                        // Exactly one brep is appended per input brep, blended or not, so branch
                        // counts match the input.
                        detailedWallBlocks.Append(new GH_Brep(brep), path);
                    }
                }

                // Same steps as the wall loop, but results go into detailedCornerBlocks.
                for (int i = 0; i < inputCornerBlocks.Branches.Count; i++)
                {
                    GH_Path path = inputCornerBlocks.Paths[i];

                    // in the branch, iterate over every brep - there is might be more than one brep

                    foreach (GH_Brep goo_brep in inputCornerBlocks.get_Branch(path).Cast<GH_Brep>().ToList())
                    {
                        Brep brep = (goo_brep).Value.DuplicateBrep();
                        // dupliate the brep to make changes

                        List<int> selEdges = new List<int>();
                        List<double> distanceVar = new List<double>();
                        List<double> endDistanceVar = new List<double>();

                        for (int j = 0; j < brep.Edges.Count; j++)
                        {
                            if (brep.Edges[j].GetLength() > minEdgeLen)
                            {
                                selEdges.Add(j);
                                distanceVar.Add(blendRadius);
                                endDistanceVar.Add(blendRadius);

                            }

                        }

                        var outVar = Brep.CreateFilletEdges(brep, selEdges, distanceVar, endDistanceVar, BlendType.Chamfer, RailType.RollingBall, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

                        if (outVar != null && outVar.Length > 0)
                        {
                            brep = outVar[0];
                        }

                        detailedCornerBlocks.Append(new GH_Brep(brep), path);


                    }

                }


                #endregion
            }



            // Fillet region: the same edge selection and radii as the chamfer region, passed with
            // BlendType.Fillet.
            if (!blendType)
            {
                #region Fillet
                // iterate though every branch in tree
                for (int i = 0; i < inputWallBlocks.Branches.Count; i++)
                {
                    GH_Path path = inputWallBlocks.Paths[i];

                    // in the branch, iterate over every brep - there is might be more than one brep

                    foreach (GH_Brep goo_brep in inputWallBlocks.get_Branch(path).Cast<GH_Brep>().ToList())

                    {
                        Brep brep = (goo_brep).Value.DuplicateBrep();
                        // dupliate the brep to make changes

                        List<int> selEdges = new List<int>();
                        List<double> distanceVar = new List<double>();
                        List<double> endDistanceVar = new List<double>();

                        for (int j = 0; j < brep.Edges.Count; j++)
                        {
                            if (brep.Edges[j].GetLength() > minEdgeLen)
                            {
                                selEdges.Add(j);
                                distanceVar.Add(blendRadius);
                                endDistanceVar.Add(blendRadius);

                            }

                        }

                        // The rolling-ball rail with equal start and end distances gives a round
                        // blend of constant radius along each selected edge.
                        var outVar = Brep.CreateFilletEdges(brep, selEdges, distanceVar, endDistanceVar, BlendType.Fillet, RailType.RollingBall, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

                        if (outVar != null && outVar.Length > 0)
                        {
                            brep = outVar[0];
                        }

                        detailedWallBlocks.Append(new GH_Brep(brep), path);
                    }
                }

                // Corner blocks are filleted with the same rules as the wall blocks.
                for (int i = 0; i < inputCornerBlocks.Branches.Count; i++)
                {
                    GH_Path path = inputCornerBlocks.Paths[i];

                    // in the branch, iterate over every brep - there is might be more than one brep

                    foreach (GH_Brep goo_brep in inputCornerBlocks.get_Branch(path).Cast<GH_Brep>().ToList())
                    {
                        Brep brep = (goo_brep).Value.DuplicateBrep();
                        // dupliate the brep to make changes

                        List<int> selEdges = new List<int>();
                        List<double> distanceVar = new List<double>();
                        List<double> endDistanceVar = new List<double>();

                        for (int j = 0; j < brep.Edges.Count; j++)
                        {
                            if (brep.Edges[j].GetLength() > minEdgeLen)
                            {
                                selEdges.Add(j);
                                distanceVar.Add(blendRadius);
                                endDistanceVar.Add(blendRadius);

                            }

                        }

                        var outVar = Brep.CreateFilletEdges(brep, selEdges, distanceVar, endDistanceVar, BlendType.Fillet, RailType.RollingBall, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

                        // As in the chamfer region, a failed fillet leaves the unblended copy to
                        // be output.
                        if (outVar != null && outVar.Length > 0)
                        {
                            brep = outVar[0];
                        }

                        detailedCornerBlocks.Append(new GH_Brep(brep), path);
                    }
                }


                #endregion
            }

            // setting our outputs

            DA.SetDataTree(0, detailedWallBlocks);
            // Both trees are always set once the inputs are read, even if empty, for example when
            // an input tree has no branches.
            DA.SetDataTree(1, detailedCornerBlocks);

        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // Bitmap taken from the project resources and shown on the component in the
                // Grasshopper canvas.
                return Properties.Resources.chamfer;
            }
        }

        public override Guid ComponentGuid
        {
            // Grasshopper identifies this component type by this fixed Guid, so it must stay the
            // same for saved definitions to find the component.
            get { return new Guid("8E92364E-D03F-4502-90ED-644C5E6A32E5"); }
        }

    }
}
