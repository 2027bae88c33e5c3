using Xunit;

namespace ZallaNix.Tests.Engine
{
    /// <summary>Fault current V/|Z| and the split of an impedance into X and R by its X/R ratio.</summary>
    public class FaultTests
    {
        [Fact]
        public void FaultIsVoltsOverImpedance()
        {
            // |Z| = sqrt(0.02² + 0.01²) = 0.02236068; 480 / 0.02236068
            Assert.Equal(21466.25, Fault.CalcFault(480, 0.02, 0.01), 2);
        }

        [Fact]
        public void ZeroImpedanceReadsAsNoFault()
        {
            Assert.Equal(0, Fault.CalcFault(480, 0, 0));
        }

        [Fact]
        public void ImpedanceSplitsByXOverR()
        {
            // X = z/sqrt(1 + 1/25) = 0.980581, R = z/sqrt(26) = 0.196116 for z = 1, X/R = 5
            Assert.Equal(0.980581, Fault.CalcX(1, 5), 6);
            Assert.Equal(0.196116, Fault.CalcR(1, 5), 6);
        }

        [Fact]
        public void SourceFaultBecomesImpedanceAtItsVoltage()
        {
            // z = 480 V / 20 000 A = 0.024 ohm, then split at X/R 5
            Assert.Equal(0.0235339, Fault.CalcX(20000, 480, 5), 7);
            Assert.Equal(0, Fault.CalcR(0, 480, 5));
        }
    }
}
