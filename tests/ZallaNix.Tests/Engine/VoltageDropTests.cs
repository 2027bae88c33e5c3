using Xunit;

namespace ZallaNix.Tests.Engine
{
    /// <summary>Voltage drop: k·I·Z·L/1000 over the system voltage, k = √3 three-phase else 2.</summary>
    public class VoltageDropTests
    {
        [Fact]
        public void ThreePhaseRunUsesRootThree()
        {
            // 1.7320508 × 100 A × 0.05 ohm/1000 ft × 200 ft / 1000 / 480 V
            Assert.Equal(0.003608, VoltageDrop.Percent(100, 0.05, 200, 480, true), 6);
        }

        [Fact]
        public void SinglePhaseRunCountsOutAndBack()
        {
            // 2 × 20 A × 0.2 ohm/1000 ft × 100 ft / 1000 / 120 V
            Assert.Equal(0.0066667, VoltageDrop.Percent(20, 0.2, 100, 120, false), 6);
        }

        [Fact]
        public void NoVoltageGivesNoDrop()
        {
            Assert.Equal(0, VoltageDrop.Percent(100, 0.05, 200, 0, true));
        }
    }
}
