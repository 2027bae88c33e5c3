using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Xunit;

namespace ZallaNix.Tests.Utilities
{
    /// <summary>
    /// The rules of the shared helpers that the calculations and diagrams rest on. (The impedance
    /// sums take WPF's Vector, which cannot load here.)
    /// </summary>
    public class DMUtilTests
    {
        [Theory]
        [InlineData("12.5 kVA", 12.5)]
        [InlineData("  -3e2x", -300)]
        [InlineData(".5", 0.5)]
        [InlineData("4/0 AWG", 4)]
        [InlineData("AWG 4", 0)]
        [InlineData(null, 0)]
        public void AtofReadsTheLeadingNumber(string text, double expected)
        {
            Assert.Equal(expected, DMUtil.atof(text), 9);
        }

        [Theory]
        [InlineData("4/0", 4)]
        [InlineData(" -12 A", -12)]
        [InlineData("2.9", 2)]
        [InlineData("#6", 0)]
        [InlineData("99999999999", 0)]
        public void AtoiReadsTheLeadingWholeNumber(string text, int expected)
        {
            Assert.Equal(expected, DMUtil.atoi(text));
        }

        [Fact]
        public void EnteredNumbersLoseTheirSign()
        {
            Assert.Equal("1200.5", DMUtil.StripToPositiveNumber("-1,200.5 A"));
            Assert.Equal("7 ft", DMUtil.StripNegativeSign("-7 ft"));
        }

        [Fact]
        public void UnitConversions()
        {
            Assert.Equal(10, DMUtil.mmToInch(254), 9);
            Assert.Equal(2, DMUtil.mmToFeet(609.6), 9);
            Assert.Equal(254, DMUtil.inchStrToMM("10 in"), 9);
            Assert.Equal(2, DMUtil.sqIntoSqFt(288), 9);
            Assert.Equal("1'-6\"", DMUtil.millimeterToFootString(457.2));
        }

        [Fact]
        public void KvaAndAmps()
        {
            // Single phase: 24 kVA at 240 V is 100 A. Three phase: 100 A at 480 V is
            // 480 · 100 · √3 / 1000 = 83.1384 kVA, and back.
            Assert.Equal(100, DMUtil.kvaToAmps(24, 240, 0, false), 9);
            Assert.Equal(1.2, DMUtil.ampsToKVA(10, 120, 120, false), 9);
            Assert.Equal(83.1384, DMUtil.ampsToKVA(100, 480, 277, true), 4);
            Assert.Equal(100, DMUtil.kvaToAmps(83.138438763306, 480, 277, true), 6);
            Assert.Equal(0, DMUtil.kvaToAmps(10, 0, 0, true));
        }

        [Fact]
        public void PolarPointsAndAngles()
        {
            XYZ p = DMUtil.Polar(new XYZ(1, 1, 0), Math.PI / 2, 2);
            Assert.Equal(1, p.X, 9);
            Assert.Equal(3, p.Y, 9);
            Assert.Equal(Math.PI, DMUtil.Angle(XYZ.Zero, new XYZ(-1, 0, 0)), 9);
            Assert.Equal(1.5 * Math.PI, DMUtil.Angle(XYZ.Zero, new XYZ(0, -2, 0)), 9);
            // Below a line drawn either way is straight down the page.
            Assert.Equal(1.5 * Math.PI, DMUtil.RotateBelow(0), 9);
            Assert.Equal(1.5 * Math.PI, DMUtil.RotateBelow(Math.PI), 9);
        }

        [Fact]
        public void LineIntersections()
        {
            Assert.True(DMUtil.Inters(XYZ.Zero, new XYZ(2, 2, 0), new XYZ(0, 2, 0), new XYZ(2, 0, 0), out XYZ cross));
            Assert.True(cross.IsAlmostEqualTo(new XYZ(1, 1, 0)));
            Assert.False(DMUtil.Inters(XYZ.Zero, new XYZ(1, 0, 0), new XYZ(0, 1, 0), new XYZ(3, 1, 0), out _));

            // The endless lines meet at (2,0), which lies beyond the first segment.
            Assert.True(DMUtil.Inters(XYZ.Zero, new XYZ(1, 0, 0), new XYZ(2, -1, 0), new XYZ(2, 1, 0), out XYZ beyond));
            Assert.True(beyond.IsAlmostEqualTo(new XYZ(2, 0, 0)));
            Assert.False(DMUtil.SegmentInters(XYZ.Zero, new XYZ(1, 0, 0), new XYZ(2, -1, 0), new XYZ(2, 1, 0), out _));
            Assert.Equal(4, DMUtil.DistanceFromLine(XYZ.Zero, new XYZ(10, 0, 0), new XYZ(3, 4, 0)), 9);
        }

        [Fact]
        public void NaturalOrdering()
        {
            var names = new List<string> { "LP10", "lp2", "LP1A", "LP1" };
            using (var comparer = new DMUtil.NaturalComparer())
                names.Sort(comparer);
            Assert.Equal(new[] { "LP1", "LP1A", "lp2", "LP10" }, names);
            Assert.True(DMUtil.StringCompare("Type 2", "Type 10") < 0);
        }
    }
}
