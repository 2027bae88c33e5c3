/*
 * Defines string keys for family-level load and flag parameters, plus a type that pairs a name
 * with a Guid and one fixed instance of it.
 */
using System;

namespace ZallaNix.Utilities.Shared
{
    /// <summary>
    /// Each key's text equals its field name; CustomConnectorLoad passes iAlarmLoad to
    /// DMElementInfo.GetInt.
    /// </summary>
    public class SharedFamilyFields
    {
        #region parameter name
        public static string bIsFire = "bIsFire";
        public static string bIsData = "bIsData";
        public static string bIsElec = "bIsElec";
        public static string iStandbyLoad = "iStandbyLoad";

        public static string sStandbyLoad_SharedParameter = "sStandbyLoad_SharedParameter";

        public static string dStandbyLoad = "dStandbyLoad";

        public static string iAlarmLoad = "iAlarmLoad";

        public static string sAlarmLoad_SharedParameter = "sAlarmLoad_SharedParameter";

        public static string dAlarmLoad = "dAlarmLoad";

        public static string iLoad = "iLoad";

        public static string sLoad_SharedParameter = "sLoad_SharedParameter";

        public static string dLoad = "dLoad";
        #endregion
    }

    public class NamedGuid
    {
        public string Name { get; set; }

        public Guid Guid { get; set; }

        public NamedGuid(string name, Guid guid)
        {
            Name = name;
            Guid = guid;
        }

        /// <summary>
        /// The Guid appears in its default hyphenated form after the name, inside parentheses.
        /// </summary>
        public override string ToString() => $"{Name} ({Guid})";
    }

    public static class DMPShared
    {
        /// <summary>
        /// readonly fixes only the reference; Name and Guid remain settable on this shared
        /// instance.
        /// </summary>
        public static readonly NamedGuid DMBIMN_ElementId = new NamedGuid("DMBIMN_ElementId", new Guid("5FCDC8EA-913A-41A2-A084-5D3BD9C8F0E0"));
    }
}
