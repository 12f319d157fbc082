using System;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace BoxFish
{
    /// <summary>
    /// Library metadata that Grasshopper reads to list the BoxFish plug-in.
    /// </summary>
    public class BoxFishInfo : GH_AssemblyInfo
    {
        public override string Name => "BoxFish";

        //Return a 24x24 pixel bitmap to represent this GH library.
        public override Bitmap Icon => Properties.Resources.boxfish;

        //Return a short string describing the purpose of this GH library.
        public override string Description => "BoxFish is a plug-in that discretizes your input geometry into building blocks";

        /// <summary>
        /// Identifies the library to Grasshopper, so it must stay the same across builds.
        /// </summary>
        public override Guid Id => new Guid("b353e9ec-83a8-493e-80aa-55f8ede526a8");

        //Return a string identifying you or your company.
        public override string AuthorName => "Jane Example";

        //Return a string representing your preferred contact details.
        public override string AuthorContact => "jane@mail.example";
    }
}
