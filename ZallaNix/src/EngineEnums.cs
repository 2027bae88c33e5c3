using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix
{
    /// <summary>Bits of a family's iDeviceType that mark distribution equipment.</summary>
    public static class DMDeviceType
    {
        public const int iPDU = 4;
        public const int iPanel = 8;
        public const int iXFMR = 16;
    }

    /// <summary>Stored as text in FeederId_format.</summary>
    public enum FeederTagFormat { Short, Long, Sequential, SizeLetter }

    public static class FeederTagFormatList
    {
        public static List<string> GetNames() => Enum.GetNames(typeof(FeederTagFormat)).ToList();
    }

    /// <summary>Why a conductor was set above its sized value; anything above None is upsized.</summary>
    public enum ConductorUpsizeReason { None = 0, VoltageDrop = 1 }

    /// <summary>Values of iSizeConductor: automatic sizing, none, a chosen wire, custom X and R.</summary>
    public enum ConductorOptionType { Sizing = 0, None = 1, Wire = 2, Custom = 3 }

    /// <summary>Default choices of the feeder sizing pulldowns: Cn is the n-th stored code.</summary>
    public static class FeederSizingSimple
    {
        public enum Conductor { C1 = 1, C4 = 4, C5 = 5 }
        public enum Neutral { AtOrLargerThan = 0 }
        public enum Ground { GES = 0 }
    }

    public enum NeutralGroundIG { Conductor = 0, IG = 2 }

    public static class WireSort
    {
        public enum Method { BreakerSize, CircuitNumber, EquipmentName }
    }

    /// <summary>iInstType of a breaker trip in the breaker database.</summary>
    public enum BreakerInstType { eType1Time = 1, eType2Short = 2, eType3Ground = 3, eType4Adjustable = 4 }

    public enum DMVoltageDropPowerFactor { None = 0 }

    public enum DMCircuitDescriptionType { Format = 1 }

    public enum WireAmpacityStandard { BranchCircuit, Feeder, Equipment }

    /// <summary>Breaker sizing codes, as the circuit's iSizeBreaker stores them.</summary>
    public static class BreakerSize
    {
        public const int Auto = 0, None = 1, UserSelect = 2;
    }

    public static class Constants
    {
        public static class Utility
        {
            public const double TWOPI = 2 * Math.PI;
        }
    }
}
