/*
 * Sets the BoxFish category's short name, symbol character and icon when Grasshopper loads the
 * assembly, before its components are loaded.
 */
using Grasshopper.Kernel;
using BoxFish.Properties;

namespace BoxFish.Utils
{
	public class TabProperties :GH_AssemblyPriority
	{
		public override GH_LoadingInstruction PriorityLoad()
		{
			Grasshopper.Instances.ComponentServer.AddCategoryShortName("BoxFish", "BF");
			Grasshopper.Instances.ComponentServer.AddCategorySymbolName("BoxFish", 'B');
			Grasshopper.Instances.ComponentServer.AddCategoryIcon("BoxFish", Resources.boxfish);

			// Proceed lets Grasshopper go on loading this assembly's components.
			return GH_LoadingInstruction.Proceed;
		}
	}
}
