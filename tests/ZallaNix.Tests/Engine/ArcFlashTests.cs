/*
 * Checks ArcFlash's defaults and entered values for electrode gap and working distance on an empty
 * panel record, and its joule–calorie conversions.
 */
using Autodesk.Revit.DB.ExtensibleStorage;
using Xunit;

namespace ZallaNix.Tests.Engine
{
    /// <summary>Arc flash inputs: electrode gap and working distance, and the energy units.</summary>
    [Collection("Revit")]
    public class ArcFlashTests
    {
        static DMElementInfo NewPanelInfo()
        {
            // A new Entity of the data-lists schema has nothing set, so every lookup falls back to
            // its default.
            Schema schema = ElectricalSchemas.GetDataListsSchema();
            return new DMElementInfo(schema, null, new Entity(schema));
        }

        [Fact]
        public void UnknownGapDependsOnVoltage()
        {
            DMElementInfo info = NewPanelInfo();
            // With no gap entered, the result depends on the voltage passed: 76.2 at 0.48 and 254
            // at 4.16; the working distance has no voltage and defaults to 304.8.
            Assert.Equal(76.2, ArcFlash.GapMM(info, 0.48));
            Assert.Equal(254, ArcFlash.GapMM(info, 4.16));
            Assert.Equal(304.8, ArcFlash.WorkingDistanceMM(info));
        }

        [Fact]
        public void EnteredGapAndDistanceAreUsed()
        {
            DMElementInfo info = NewPanelInfo();
            // Each i flag set to 1 makes the matching d value take over, whatever the voltage.
            info.SetInt("iArcGap", 1);
            info.SetDouble("dArcGap", 32);
            info.SetInt("iArcWorkingDist", 1);
            info.SetDouble("dArcWorkingDist", 455);
            Assert.Equal(32, ArcFlash.GapMM(info, 0.48));
            Assert.Equal(455, ArcFlash.WorkingDistanceMM(info));
        }

        [Fact]
        public void JoulesAndCaloriesConvertBothWays()
        {
            // One calorie is 4.184 J, so 8 cal gives 33.472 J; both are compared to 6 decimal
            // places.
            Assert.Equal(1.0, ArcFlash.JtoCal(4.184), 6);
            Assert.Equal(33.472, ArcFlash.CalToJ(8), 6);
        }
    }
}
