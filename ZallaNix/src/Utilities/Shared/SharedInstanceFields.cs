/*
 * Holds the parameter-name keys for instance-level standby, alarm and general load settings, each
 * key's text equal to its field name. The nested Values class supplies integer option codes from
 * -1 to 4.
 */
namespace ZallaNix.Utilities.Shared
{
    public class SharedInstanceFields
    {
        #region parameter name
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

        public class Values
        {
            #region values
            /// <summary>
            /// The codes are all distinct, so a stored integer matches at most one option; Default
            /// is -1 and Custom is 0, so zero does not mean default.
            /// </summary>
            public static int iDefault = -1;
            public static int iCustom = 0;
            public static int iYes = 1;
            public static int iNo = 2;
            public static int iUseSharedParameter = 3;
            public static int iStandardInput = 4;
            #endregion
        }
    }
}
