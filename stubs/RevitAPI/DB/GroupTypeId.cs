// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>The groups parameters are listed under.</summary>
    public static class GroupTypeId
    {
        internal static ForgeTypeId Id(string name) => new ForgeTypeId("group:" + char.ToLowerInvariant(name[0]) + name.Substring(1) + "-1.0.0");

        public static ForgeTypeId ElectricalLoads => Id(nameof(ElectricalLoads));
        public static ForgeTypeId General => Id(nameof(General));
        public static ForgeTypeId Geometry => Id(nameof(Geometry));
        public static ForgeTypeId Graphics => Id(nameof(Graphics));
        public static ForgeTypeId MechanicalAirflow => Id(nameof(MechanicalAirflow));
        public static ForgeTypeId Plumbing => Id(nameof(Plumbing));
        public static ForgeTypeId Text => Id(nameof(Text));
    }
}
