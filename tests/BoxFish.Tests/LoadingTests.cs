/*
 * Checks that the plugin's priority load registers the BoxFish category with its short name,
 * symbol and 24-pixel icon. It then creates every GH_Component subclass in the assembly by
 * reflection and checks their count, icons and category.
 */
using System;
using System.Linq;
using BoxFish.Utils;
using Grasshopper;
using Grasshopper.Kernel;
using Xunit;

namespace BoxFish.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void LoadingRegistersTheBoxFishTabAndEveryComponentGivesItsIcon()
        {
            Assert.Equal(GH_LoadingInstruction.Proceed, new TabProperties().PriorityLoad());
            Assert.Equal("BF", Instances.ComponentServer.GetCategoryShortName("BoxFish"));
            Assert.Equal('B', Instances.ComponentServer.GetCategorySymbol("BoxFish"));
            Assert.Equal(24, Instances.ComponentServer.GetCategoryIcon("BoxFish").Width);
            Assert.Equal(24, new BoxFishInfo().Icon.Height);

            // Activator.CreateInstance needs a public parameterless constructor on each component
            // type; a new component also raises the expected count of 8.
            var components = typeof(BoxFishInfo).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(GH_Component)))
                .Select(t => (GH_Component)Activator.CreateInstance(t)).ToList();
            Assert.Equal(8, components.Count);
            Assert.All(components, c => Assert.Equal(24, c.Icon_24x24.Width));
            Assert.All(components, c => Assert.Equal("BoxFish", c.Category));
        }
    }
}
