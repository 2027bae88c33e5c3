/*
 * Holds string keys for per-instance settings, grouped by topic: circuit description, FLA, MCA,
 * MOCP, breaker size, wire size, IG and show-on-one-line.
 */
namespace ZallaNix.UIForm
{
    public class InstanceFields
    {
        /// <summary>
        /// Every member is static, so an instance carries no state.
        /// </summary>
        public InstanceFields()
        {
            
        }
        // editinstancecircuitdescription
        public static string bInstanceCircuitDescription = "bInstanceCircuitDescription";
        /// <summary>
        /// These circuit-description keys equal their field names; sCircuitDescription, for
        /// example, holds "sCircuitDescription".
        /// </summary>
        public static string sCircuitDescription = "sCircuitDescription";
        public static string sCircuitDescription_SharedParameter = "sCircuitDescription_SharedParameter";
        public static string iCircuitDescription_SharedParameter = "iCircuitDescription_SharedParameter";

        //editinstanceFla
        public static string iFLAOverride = "iFI.FLA";
        /// <summary>
        /// In the FLA, MCA, MOCP, breaker and wire groups the stored key differs from the field
        /// name. dFLA holds "dFI.FLA", so code must use the fields instead of retyping their names.
        /// </summary>
        public static string dFLA = "dFI.FLA";
        public static string sFLA_SharedParameter = "sFI.FLA_SharedParameter";
        public static string iFLA_SharedParameter = "iFI.FLA_SharedParameter";

        //editinstanceMca
        public static string iMCAOverride = "iFI.MCA";
        public static string dMCA = "dFI.MCA";
        public static string sMCA_SharedParameter = "sFI.MCA_SharedParameter";
        public static string iMCA_SharedParameter = "iFI.MCA_SharedParameter";

        //editinstancemocp
        public static string iMOCPOverride = "iFI.MOCP";
        public static string dMOCP = "dFI.MOCP";
        public static string sMOCP_SharedParameter = "sFI.MOCP_SharedParameter";
        public static string iMOCP_SharedParameter = "iFI.MOCP_SharedParameter";

        //editinstanceocp
        public static string iBreakerSizeOverride = "iFI.Bkr";
        /// <summary>
        /// sxBreakerSize holds "sFI.Bkr", which differs from the override key "iFI.Bkr" only in its
        /// first letter. A one-character slip therefore swaps the two settings.
        /// </summary>
        public static string sxBreakerSize = "sFI.Bkr";
        public static string iBreakerSize_SharedParameter= "iFI.Bkr_SharedParameter";
        public static string sBreakerSize_SharedParameter = "sFI.Bkr_SharedParameter";

        //editinstanceFiwess
        public static string iWireSizeOverride = "iFI.Wire";
        /// <summary>
        /// The wire keys follow the breaker pattern, with Wire in place of Bkr.
        /// </summary>
        public static string sxWireSize = "sFI.Wire";
        public static string iWireSize_SharedParameter = "iFI.Wire_SharedParameter";
        public static string sWireSize_SharedParameter = "sFI.Wire_SharedParameter";

        //editinstanceig
        public static string device_iIG = "device_iIG";
        /// <summary>
        /// The IG and show-on-one-line settings use two keys each, and again each key matches its
        /// field name.
        /// </summary>
        public static string device_sIG_SharedParameter = "device_sIG_SharedParameter";

        //editinstanceoneline
        public static string iShowOnOneLine = "iShowOnOneLine";
        public static string sShowOnOneLine_SharedParameter = "sShowOnOneLine_SharedParameter";

    }
}
