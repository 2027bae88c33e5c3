// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>Kinds of value a parameter holds; UnitUtils knows the units each measurable one accepts.</summary>
    public static class SpecTypeId
    {
        /// <summary>
        /// Every id here takes the form spec:name-1.0.0 (Length gives spec:length-1.0.0). Revit's
        /// own ids use other namespaces and versions, so these strings match only each other.
        /// </summary>
        internal static ForgeTypeId Id(string name) => new ForgeTypeId("spec:" + char.ToLowerInvariant(name[0]) + name.Substring(1) + "-1.0.0");

        public static ForgeTypeId Custom => Id(nameof(Custom));
        public static ForgeTypeId Number => Id(nameof(Number));
        public static ForgeTypeId Length => Id(nameof(Length));
        public static ForgeTypeId Distance => Id(nameof(Distance));
        public static ForgeTypeId Area => Id(nameof(Area));
        public static ForgeTypeId Volume => Id(nameof(Volume));
        public static ForgeTypeId ConduitSize => Id(nameof(ConduitSize));
        public static ForgeTypeId CableTraySize => Id(nameof(CableTraySize));
        public static ForgeTypeId DuctSize => Id(nameof(DuctSize));
        public static ForgeTypeId PipeSize => Id(nameof(PipeSize));
        public static ForgeTypeId AirFlow => Id(nameof(AirFlow));
        public static ForgeTypeId Flow => Id(nameof(Flow));
        public static ForgeTypeId Current => Id(nameof(Current));
        public static ForgeTypeId ElectricalPotential => Id(nameof(ElectricalPotential));
        public static ForgeTypeId ApparentPower => Id(nameof(ApparentPower));
        public static ForgeTypeId ElectricalPower => Id(nameof(ElectricalPower));
        public static ForgeTypeId DemandFactor => Id(nameof(DemandFactor));

        public static class Boolean
        {
            public static ForgeTypeId YesNo => Id(nameof(YesNo));
        }

        public static class Int
        {
            public static ForgeTypeId Integer => Id(nameof(Integer));
        }

        public static class String
        {
            public static ForgeTypeId Text => Id(nameof(Text));
            public static ForgeTypeId MultilineText => Id(nameof(MultilineText));
        }
    }
}
