using System;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace ZallaNix.MCP.Tools
{
    /// <summary>ForgeTypeId comparisons that ignore the version suffix of the TypeId.</summary>
    internal static class McpTypeIds
    {
        private static readonly Regex Version = new Regex(@"-\d+(\.\d+)*$", RegexOptions.CultureInvariant);

        /// <summary>The TypeId without its version: "autodesk.spec.aec:length-2.0.0" gives
        /// "autodesk.spec.aec:length". Null for a null id.</summary>
        public static string Bare(ForgeTypeId id) => id?.TypeId == null ? null : Version.Replace(id.TypeId, "");

        public static bool Same(ForgeTypeId a, ForgeTypeId b) =>
            a != null && b != null && string.Equals(Bare(a), Bare(b), StringComparison.Ordinal);
    }
}
