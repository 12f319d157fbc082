using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Display;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Data;

namespace BoxFish.Visualisation
{
    /// <summary>
    /// Grasshopper component that merges wall, corner and slab block trees, groups parts by rounded
    /// volume, builds a catalogue with one laid-out copy per unique part, and previews the result
    /// in colour.
    /// </summary>
    public class Merge : GH_Component
    {

        /// <summary>
        /// Returned by ClippingBox and reset to empty at the start of every solve.
        /// </summary>
        private BoundingBox _box;
        /// <summary>
        /// Parallel to _materials: the brep at index i is drawn with the material at index i, so
        /// both lists must always grow together.
        /// </summary>
        private readonly List<Brep> _breps = new List<Brep>();
        private readonly List<DisplayMaterial> _materials = new List<DisplayMaterial>();

        public Merge()
          : base("MergeBlocks", "Merge", "Merge the wall, corner and slab blocks into one and visualise them", "BoxFish", "Visualisation")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Wall Blocks", "WB", "Input wall blocks ", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Corner Blocks", "CB ", "Input slab blocks", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Slab Blocks", "SB ", "Input segmented slab points from Segment Geoemtry Component", GH_ParamAccess.tree);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("MergedBlocked", "MB", "Merged Blocks with branches segregated by element type", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Catalogue", "C ", "Catalogue of unique parts", GH_ParamAccess.tree);
            pManager.AddTextParameter("BlockInfo", "I", "Information about the blocks generated", GH_ParamAccess.tree);
        }

        /// <summary>
        /// The steps run in order. First find unique volumes and lay out catalogue copies. Then
        /// centre the catalogue and shift it clear of the input. Then build the info text, group
        /// the matching input branches, and assign preview colours.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {

            // Resetting the data in helper variables

            _box = BoundingBox.Empty;
            // Cleared so the preview does not pile up geometry from earlier solves.
            _breps.Clear();
            _materials.Clear();

            //Define trees to store breps

            var treeWB = new GH_Structure<GH_Brep>();
            var treeCB = new GH_Structure<GH_Brep>();
            var treeSB = new GH_Structure<GH_Brep>();

            // Get data from Tree access
            if (!DA.GetDataTree(0, out treeWB))
                return;

            // The component returns without output unless all three input trees are read.
            if (!DA.GetDataTree(1, out treeCB))
                return;

            if (!DA.GetDataTree(2, out treeSB))
                return;

            //Tolerance setting for unique bocks 

            double tolerance = 1.0e7; // Volume tolerance

            //Define output tree to hold the macthed brep
            var catalogueTree = new GH_Structure<GH_Brep>();

            // Storing the Unique Parts
            var uniqueBreps = new List<Brep>();
            // Maps each first-seen rounded volume to the number of inputs, across all three trees,
            // that fall within tolerance of it.
            var distinctVolumes = new Dictionary<double, int>();
            var volumesList = new List<double>();

            //Part Catalogue function

            double bblockWidth = 0;

            int bitemCount = 0;
            // The number of catalogue parts per row before a new row starts.
            int rowCounter = 3;

            double transformXOffset = 0;
            double transformYOffset = 0;

            var partCatalogue = new List<Brep>();

            // This order fixes the catalogue branch index: {0} for walls, {1} for corners and {2}
            // for slabs.
            var partBlockTrees = new List<GH_Structure<GH_Brep>> { treeWB, treeCB, treeSB };

            // Merging the all the breps of first brep into output tree during the first iteartion
            for (int treeIndex = 0; treeIndex < partBlockTrees.Count; treeIndex++)
            {

                // Store unique parts for current iteration
                var currentIterationUniqueParts = new List<Brep>();

                // Store the volume of unique parts for current iteration
                var currentIterationDistinctVolumes = new List<double>();

                // Treverses each branch of the tree and all the items

                foreach (GH_Path path in partBlockTrees[treeIndex].Paths)
                {

                    // Every item in every branch is counted, so duplicates inside a branch raise
                    // the counts.
                    foreach (GH_Brep ghBrep in partBlockTrees[treeIndex].get_DataList(path))
                    {
                        // Calculating the Volume of the Brep

                        double currentVolume = Math.Round(VolumeMassProperties.Compute(ghBrep.Value).Volume, 3);
                        // Set to true when the volume is already within tolerance of one stored
                        // for this tree. Only parts left false are kept for this tree's catalogue
                        // branch.
                        Boolean currentBrepMatched = false;

                        // Check the stored volume
                        foreach (double storedVolumes in currentIterationDistinctVolumes)
                        {

                            // The comparison is inclusive: a difference exactly equal to the
                            // tolerance counts as a match.
                            if (Math.Abs(currentVolume - storedVolumes) <= tolerance)
                            {

                                currentBrepMatched = true;
                                break;
                            }

                        }

                        if (!currentBrepMatched)
                        {

                            // If the Breps are unique then storing the stats
                            currentIterationDistinctVolumes.Add(currentVolume);
                            currentIterationUniqueParts.Add(ghBrep.Value);

                        }

                        // Loop through the unique Breps found in the tree
                        Boolean matchFound = false;
                        double existingKey = 0;

                        // volumesList spans all trees. A part that matches one from an earlier
                        // tree only raises that tree's count and gets no new catalogue copy.
                        foreach (double existingVolume in volumesList)
                        {

                            if (Math.Abs(currentVolume - existingVolume) <= tolerance)
                            {
                                matchFound = true;
                                existingKey = existingVolume;
                                break;


                            }

                        }
                        // If no match found then adding the Unique brep to output Tree
                        {
                            // A catalogue copy is made only for the first part of each volume
                            // group.
                            if (!matchFound)
                            {
                                volumesList.Add(currentVolume);
                                uniqueBreps.Add(ghBrep.Value);
                                // The key is the part's own rounded volume, so later matches add
                                // to it through existingKey.
                                distinctVolumes[currentVolume] = 1;


                                // Calculating the length of item 

                                Curve longestEdge = null;
                                double longestEdgeLength = 0.0;

                                // The longest edge is taken as the part's length axis, and the
                                // copy is oriented along it.
                                foreach (var edge in ghBrep.Value.Edges)
                                {

                                    var length = edge.GetLength();
                                    if (length > longestEdgeLength)
                                    {
                                        longestEdgeLength = length;
                                        longestEdge = edge;
                                    }
                                }


                                // Doing the transformation 
                                // Get a copy of the brep (duplicate) and transform it (place it on top/beside each other) in the desired position

                                // duplicate
                                var transformedBrep = ghBrep.Value.DuplicateBrep();


                                Point3d edgeStartPoint = longestEdge.PointAtStart;
                                Vector3d edgeDirection = longestEdge.PointAtEnd - edgeStartPoint;

                                // Rotates the copy about the edge's start point so that the
                                // longest edge lies along the world X axis. The axis is
                                // perpendicular to both the edge and X.
                                double rotationAngle = Vector3d.VectorAngle(edgeDirection, Vector3d.XAxis);
                                Vector3d rotationAxis = Vector3d.CrossProduct(edgeDirection, Vector3d.XAxis);
                                Transform rotx = Transform.Rotation(rotationAngle, rotationAxis, edgeStartPoint);

                                transformedBrep.Transform(rotx);

                                // Define translation

                                BoundingBox breptransBox = transformedBrep.GetBoundingBox(false);

                                // The X extent of the rotated copy, which is roughly the part's
                                // length.
                                double boxLength = breptransBox.Max.X - breptransBox.Min.X;

                                // Tracks the widest X extent in the current row. That value sets
                                // the Y step to the next row.
                                if (boxLength > bblockWidth)
                                {
                                    bblockWidth = boxLength;
                                }


                                // Moves the copy to the current row slot. Its minimum X and Y
                                // align with the slot's offsets and its minimum Z sits on zero.
                                Transform translation = Transform.Translation(new Vector3d(transformXOffset - breptransBox.Min.X, transformYOffset - breptransBox.Min.Y, -breptransBox.Min.Z));

                                transformedBrep.Transform(translation);

                                partCatalogue.Add(transformedBrep);

                                // Leaves a 2000-unit gap after each part. For example, a part at X
                                // 0 with a length of 3000 puts the next one at X 5000.
                                transformXOffset = (transformXOffset + boxLength) + 2000.00;


                                bitemCount += 1;

                                // After every third part, X resets to 0 and Y advances by the
                                // row's widest extent plus 2000. For example, a widest extent of
                                // 6000 gives a Y step of 8000.
                                if (bitemCount == rowCounter)
                                {

                                    // Move the next row at a Distance which is a sum of width of that row + 2m 
                                    transformYOffset += bblockWidth + 2000.00;

                                    // Reset variabes 
                                    transformXOffset = 0;
                                    bitemCount = 0;
                                    bblockWidth = 0;


                                }

                            }

                            else
                            {
                                // If a match is found then increment its count
                                distinctVolumes[existingKey] += 1;

                            }



                        }

                    }


                }

                // Each input tree's unique parts go to the branch {treeIndex}.
                var currentPath = new GH_Path(treeIndex);

                // Convert the unique Breps into the GH_Brep and adding it to the tree
                List<GH_Brep> ghBreps = currentIterationUniqueParts.Select(b => new GH_Brep(b)).ToList();


                // Add the unique Breps to the tree
                catalogueTree.AppendRange(ghBreps, currentPath);

            }

            //Calculate the average center of partCatalogue
            Point3d partCatCenter = Point3d.Origin;
            // Averages the bounding-box centres of all catalogue copies.
            foreach (var brep in partCatalogue)
            {
                partCatCenter += brep.GetBoundingBox(false).Center;
            }
            // Divides by the number of unique parts found in all trees.
            partCatCenter /= partCatalogue.Count;

            // Calculate the translation vector to align the brep centers along the X-axis
            var translation_01 = Transform.Translation(new Vector3d(0 - partCatCenter.X, 0 - partCatCenter.Y, 0 - partCatCenter.Z));

            // Apply the translation to each brep in partCatalogue
            foreach (var brep in partCatalogue)
            {
                // Centres the whole catalogue on the origin before it is moved beside the input.
                brep.Transform(translation_01);
            }


            // Getting the Bounding Box for the Breps - this will also be used to transform the items in partCatalogue
            // to avoid overlap during visualisation
            //---------------
            var combinedBox = new BoundingBox();
            // Union of the bounding boxes of every input brep in all three trees.
            foreach (var treeIndex in partBlockTrees)
            {
                foreach (var treePath in treeIndex.Paths)
                {
                    foreach (var ghBrep in treeIndex.get_DataList(treePath))
                    {
                        var brepBox = ghBrep.Value.GetBoundingBox(false);
                        combinedBox.Union(brepBox);
                    }
                }

            }

            // Get the max point from the current Breps and translate a certain distance beyond - resulting translation will be applied
            // to partCatalogue to avoid overlap during visualisation

            Point3d boundingBoxMaxPoint = combinedBox.Max;
            // After this shift, the catalogue centre sits 5000 units past the largest X of the
            // input.
            double offsetDistance = boundingBoxMaxPoint.X + 5000;
            var translationVector = Transform.Translation(new Vector3d(offsetDistance, 0, 0));


            //Apply the transformation
            foreach (Brep brep in partCatalogue)
            {
                brep.Transform(translationVector);
            }

            //---------------

            // Block Count function
            var blockCountDict = new Dictionary<int, string>();
            var catalogueIndex = 0;

            foreach (var catalogueBrep in partCatalogue)
            {
                // Calculate the length of the current brep rounded off to 100
                double breplength = 0;

                // Length is taken from the longest edge of the placed catalogue copy.
                foreach (var edge in catalogueBrep.Edges)
                {
                    var length = edge.GetLength();
                    if (length > breplength)
                    {
                        breplength = length;

                    }

                }

                // Rounding off to the nearest 100
                double blockLength = Math.Round(breplength / 100) * 100;

                // Get the information About the blocks
                // The count is read under the volume key of the part that the copy was made from,
                // at the same index.
                var blockCount = distinctVolumes[volumesList[catalogueIndex]];

                var blocklengthinfo = "Length of Element is ";
                var blockcountinfo = "Total Number of Elements is ";

                blockCountDict.Add(catalogueIndex, blocklengthinfo + blockLength.ToString() + ", " + blockcountinfo + blockCount.ToString());

                catalogueIndex = catalogueIndex + 1;
            }

            // Collect the input branches matching each unique part into one branch per part
            var matchedBlocksTree = new GH_Structure<GH_Brep>();

            for (int uniqueIndex = 0; uniqueIndex < uniqueBreps.Count; uniqueIndex++)
            {
                var uniquePath = new GH_Path(uniqueIndex);

                // Only the first three trees are visited, which are wall, corner and slab.
                for (int partTreeIndex = 0; partTreeIndex < Math.Min(partBlockTrees.Count, 3); partTreeIndex++)
                {
                    var partTree = partBlockTrees[partTreeIndex];

                    foreach (GH_Path branchPath in partTree.Paths)
                    {
                        var branch = partTree.get_Branch(branchPath) as List<GH_Brep>;
                        if (branch == null || branch.Count == 0)
                            continue;

                        // The volume of the first item alone decides whether the whole branch
                        // joins this unique part.
                        double branchVolume = Math.Round(VolumeMassProperties.Compute(branch[0].Value).Volume, 3);
                        double uniqueVolume = volumesList[uniqueIndex];

                        if (Math.Abs(branchVolume - uniqueVolume) <= tolerance)
                        {
                            // Wraps each matched brep in a new GH_Brep before adding it to the
                            // branch {uniqueIndex}.
                            var matchedBreps = branch.Select(b => new GH_Brep(b.Value)).ToList();
                            matchedBlocksTree.AppendRange(matchedBreps, uniquePath);
                        }
                    }
                }
            }

            // Add the blockInfo to the tree

            var blockInfoTree = new GH_Structure<GH_String>();

            foreach (var kvp in blockCountDict)
            {
                var currentPath = new GH_Path(kvp.Key);
                blockInfoTree.Append(new GH_String(kvp.Value), currentPath);

            }

            // Define Tree to hold the part catalogue
            var catalogueBlocksTree = new GH_Structure<GH_Brep>();

            for (int i = 0; i < partCatalogue.Count; i++)
            {
                // Create a new GH_Path for each item in partCatalogue
                var currentPath = new GH_Path(i);

                catalogueBlocksTree.Append(new GH_Brep(partCatalogue[i]), currentPath);

            }

            /// Combine the merged blocks and the part catalogue into a single tree for visualisation

            var mergedPartBlocks = new GH_Structure<GH_Brep>();
            // Both trees use paths {0}, {1}, and so on. Merging them therefore puts the matched
            // input parts and catalogue copy i in the same branch {i}.
            mergedPartBlocks.MergeStructure(matchedBlocksTree);
            mergedPartBlocks.MergeStructure(catalogueBlocksTree);

            /// Assign the materials based on part type for Visualisation

            //Define the tree to hold the assigned color

            GH_Structure<GH_Colour> colorTree = new GH_Structure<GH_Colour>();

            ///Generate the colours
            ///
            var colors = new Color[]
            {

                Color.FromArgb(230, 230, 250), // Lavender
                Color.FromArgb(182, 102, 210), // Orchid
                Color.FromArgb(255, 20, 147), // Deep Pink
                Color.FromArgb(255, 0, 255), // Magenta
                Color.FromArgb(221, 160, 221), // Plum
                Color.FromArgb(255, 192, 203), // Pink
                Color.FromArgb(128, 128, 128), // Gray
                Color.FromArgb(211, 211, 211), // Light Gray
                Color.FromArgb(255, 182, 193), // Light Pink
                Color.FromArgb(112, 41, 99), // Slate Purple
                Color.FromArgb(255, 105, 180), // Hot Pink
                Color.FromArgb(64, 64, 64), // Dim Gray
                Color.FromArgb(64, 0, 64), // Dark Purple
                Color.FromArgb(97, 64, 81), // Mauve
                Color.FromArgb(255, 192, 203) // Pink

            };

            // One colour per branch, with paths {0} to {14}.
            for (int i = 0; i < colors.Length; i++)
            {

                GH_Path colorPath = new GH_Path(i);
                colorTree.Append(new GH_Colour(colors[i]), colorPath);
            }


            // Maximum number of colour branches
            int maxColorBranches = 15;
            // First limit
            int colorBranchCount = Math.Min(mergedPartBlocks.Branches.Count, maxColorBranches);

            //If the tree has less branch than the minimum path levels, then on "Preview" will be no output
            var transformedColorTree = new GH_Structure<GH_Colour>();

            for (int i = 0; i < colorBranchCount; i++)
            {
                // GH_Path for current iteration
                GH_Path currentPath = mergedPartBlocks.Paths[i];
                // Colours are paired with branches by position, not by path value.
                GH_Path corresponingColorPath = colorTree.Paths[i];

                // Retrieving the Colors from the Color Tree
                var branchColors = colorTree.get_Branch(corresponingColorPath).OfType<GH_Colour>().Select(c => c.Value).ToList();

                // Transforming the converted lists to GH_Colour instances
                transformedColorTree.AppendRange(branchColors.Select(c => new GH_Colour(c)), currentPath);

            }


            if (mergedPartBlocks == null || mergedPartBlocks.Branches.Count == 0)
                return;

            if (transformedColorTree == null || transformedColorTree.Branches.Count == 0)
                return;


            _breps.Clear();
            _materials.Clear();

            for (int branchIndex = 0; branchIndex < mergedPartBlocks.Branches.Count; branchIndex++)
            {
                GH_Path path = new GH_Path(branchIndex);

                //Retrieving Preview data 
                var previewBreps = mergedPartBlocks.get_DataList(path).Select(ghBrep => ghBrep.Value).ToList();
                // The modulo cycles the colours when there are more merged branches than colour
                // branches.
                var previewMaterial = transformedColorTree.Branches[branchIndex % transformedColorTree.Branches.Count].Select(c => c.Value).ToList();

                for (int breponBranch = 0; breponBranch < previewBreps.Count; breponBranch++)
                {

                    Brep conBrep = previewBreps[breponBranch];
                    // The modulo reuses the branch's colours when it holds more breps than
                    // colours.
                    Color colorB = previewMaterial[breponBranch % previewMaterial.Count];

                    _breps.Add(conBrep);
                    _box.Union(conBrep.GetBoundingBox(false));
                    _materials.Add(new DisplayMaterial(colorB));

                }

            }




            // The outputs are the grouped input parts, the catalogue with one part per branch, and
            // the info text.
            DA.SetDataTree(0, matchedBlocksTree);
            DA.SetDataTree(1, catalogueBlocksTree);
            DA.SetDataTree(2, blockInfoTree);


        }


        public override BoundingBox ClippingBox
        {
            get { return _box; }
        }

        /// <summary>
        /// Draws each stored brep as a wireframe in the diffuse colour of its paired material.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            for (int i = 0; i < _breps.Count; i++)
            {
                args.Display.DrawBrepWires(_breps[i], _materials[i].Diffuse, 0);
            }
        }

        /// <summary>
        /// Draws each stored brep shaded with its paired material.
        /// </summary>
        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            for (int i = 0; i < _breps.Count; i++)
            {
                args.Display.DrawBrepShaded(_breps[i], _materials[i]);
            }
        }

        protected override System.Drawing.Bitmap Icon => Properties.Resources.merge;

        public override Guid ComponentGuid => new Guid("DA31E1BD-84D9-476F-94BE-0D1A2DB66B8A");
    }
}
