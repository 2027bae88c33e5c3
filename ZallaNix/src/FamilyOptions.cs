/*
 * Holds the integer codes that option settings are stored as, together with the display strings
 * shown for them. Most groups pair an int array with a string array in the same order, so a list
 * position maps a label to its code and back; ConvertXFMRKFactor and GetDeviceType rely on that
 * alignment. Device type codes are single bits that OR together into group masks. Several option
 * groups carry a second, family-default set of codes offset from the plain ones, and constants in
 * different groups share values, so a code has meaning only within its own group.
 */
using DMU = ZallaNix.DMUtil;

namespace ZallaNix
{
    #region FamilyOptions
    public static class FamilyOptions
    {
        #region Default/Custom
        public const int iDefault = 0;
        public const int iCustom = 1;
        public const string sDefault = "Default";
        public const string sCustom = "Custom";
        public const string sSameAs = "Same as Family Settings";


        // Spacers
        public static int iFamilySetInInstance_Yes => 10;

        /// <summary>
        /// These codes sit at 10 and 11, apart from the 0 and 1 used for default and custom; like
        /// the other expression-bodied members here, they return the same value on each read.
        /// </summary>
        public static int iFamilySetInInstance_No => 11;

        public static string sSetInInstance => "Set in instance";

        /// <summary>
        /// Parallel arrays: index 0 is Default with code 0, and index 1 is Custom with code 1.
        /// </summary>
        public static int[] iDefaultCustom = new int[] { iDefault, iCustom };
        public static string[] sDefaultCustom = new string[] { sDefault, sCustom };
        #endregion

        #region N/A / Custom
        /// <summary>
        /// iNA shares 0 with iDefault, and iCustom_familyDefault shares 3 with the size code
        /// CUSTOM, so these values mean something only inside their own setting.
        /// </summary>
        public const int iNA = 0, iNA_familyDefault = 2;
        public const int iCustom_familyDefault = 3;
        public const string sNA = "N/A";
        public static int[] iNACustom = new int[] { iNA, iCustom };
        /// <summary>
        /// Family-default variant of the N/A and Custom pair, coded 2 and 3, in the same positions
        /// as sNACustom.
        /// </summary>
        public static int[] iNACustom_familyDefault = new int[] { iNA_familyDefault, iCustom_familyDefault };
        public static string[] sNACustom = new string[] { sNA, sCustom };
        #endregion

        #region Yes/No
        /// <summary>
        /// Yes and No start at 1, leaving 0 free for iDefault, which iDefaultYN lists first.
        /// </summary>
        public const int iYes = 1, iNo = 2;
        public const string sYes = "Yes";
        public const string sNo = "No";
        public static string[] sYN = new string[] { "Yes", "No" };
        public static int[] iYN = new int[] { iYes, iNo };
        /// <summary>
        /// Lists iDefault ahead of Yes and No, giving the codes 0, 1 and 2.
        /// </summary>
        public static int[] iDefaultYN = new int[] { iDefault, iYes, iNo };
        #endregion

        #region IG Shared and 1-line sharedParameterIndex
        /// <summary>
        /// This initializer reads the two label properties below, which return literals, so
        /// declaration order does not matter; positions 0 and 1 match the codes
        /// iSharedParameter_StandardInput and iSharedParameter_UseParameter.
        /// </summary>
        public static string[] sharedParamDefaultComboList = { sSharedParameter_StandardInput, sSharedParameter_UseParameter };

        public static string sSharedParameter_StandardInput => "Standard input";
        public static int iSharedParameter_StandardInput = 0;

        public static string sSharedParameter_UseParameter => "Based on parameter";
        /// <summary>
        /// Device.GetBreakerSize compares esi.iBreakerSize_SharedParameter with this code to decide
        /// that a breaker size comes from a parameter.
        /// </summary>
        public static int iSharedParameter_UseParameter = 1;

        /// <summary>
        /// Code 3 is chained into iShowOnOneLine_SharedParameter, iDisplayOneLine_SharedParameter
        /// and IntegerIndex.SharedParameter, so changing it changes all of them.
        /// </summary>
        public const int iIG_SharedParameter = 3; // iDefaultCustomSharedParameter

        public const int iShowOnOneLine_SharedParameter = iIG_SharedParameter;
        public const int iDisplayOneLine_SharedParameter = iShowOnOneLine_SharedParameter;
        #endregion

        #region Size codes
        // Stored size codes of the OCP, conductor, frame, neutral and conduit pulldowns.
        public const int AUTOMATIC = 0, NONE = 1, WIRE_AMPACITY = 2, CUSTOM = 3, DOUBLE = 1;
        /// <summary>
        /// DEFAULT shares 3 with CUSTOM, and DOUBLE on the line above shares 1 with NONE;
        /// AUTOMATIC_SharedParameter adds a fifth code, 4.
        /// </summary>
        public const int DEFAULT = 3, AUTOMATIC_SharedParameter = 4;

        public static class IntegerIndex
        {
            /// <summary>
            /// FamilyDefault and Use are 0 and 1, and SharedParameter resolves through the chain
            /// above to 3.
            /// </summary>
            public const int FamilyDefault = 0, Use = 1, SharedParameter = iDisplayOneLine_SharedParameter;
        }

        /// <summary>
        /// Each enum names one stored code: 3 for the fusible disconnect type and 2 for the
        /// other-ampacity trip option.
        /// </summary>
        public enum DisconnectTypeOption { Fusible_TO = 3 }
        public enum DisconnectTripOption { OtherAmpacity = 2 }
        #endregion

        /// <summary>
        /// Index-aligned with sDevice; position 2, for example, pairs code 4 with the "Distribution
        /// equipment: Other" label. The members are const, so the array is filled correctly even
        /// though it is declared before them.
        /// </summary>
        public static int[] iDevice = new int[] { iDevice_otherBranchCircuit, iDevice_equipment, iDevice_otherDistributionEquipment, iDevice_panel, iDevice_xfmr };
        public static string[] sDevice = new string[] { sDevice_otherBranchCircuit, sDevice_equipment, sDevice_otherDistributionEquipment, sDevice_panel, sDevice_xfmr };
        public static string GetDeviceType(int iDeviceType)
        {
            // Passes the aligned arrays, with the other-branch-circuit label as the last argument,
            // to DMU.IntKeyToString.
            return DMU.IntKeyToString(iDeviceType, iDevice, sDevice, sDevice_otherBranchCircuit);
        }

        #region Device Definitions

        /// <summary>
        /// iDevice_all is 0 and holds no bit, unlike the single-bit type codes 1, 2, 4, 8 and 16
        /// below.
        /// </summary>
        public const int iDevice_all = 0;

        #region Branch Circuit
        public const int iDevice_otherBranchCircuit = 1;
        public const int iDevice_equipment = 2;
        #endregion
        #region Distribution Equipment
        public const int iDevice_otherDistributionEquipment = 4;
        public const int iDevice_panel = 8;
        public const int iDevice_xfmr = 16;
        #endregion

        #region Combinations
        /// <summary>
        /// Bitwise unions of the type bits: branch circuit devices are 1 | 2 = 3, distribution
        /// equipment is 4 | 8 | 16 = 28, and the non-transformer set is 4 | 8 = 12.
        /// </summary>
        public const int iDevice_branchCircuitDevice = iDevice_otherBranchCircuit | iDevice_equipment;
        public const int iDevice_distributionEquipment = iDevice_otherDistributionEquipment | iDevice_panel | iDevice_xfmr;
        public const int iDevice_notXfmr = iDevice_otherDistributionEquipment | iDevice_panel;
        #endregion

        #region Descriptions (different semantics)
        public const string sDevice_otherBranchCircuit = "Branch circuit device: Other";
        public const string sDevice_equipment = "Branch circuit device: Equipment connection";
        public const string sDevice_otherDistributionEquipment = "Distribution equipment: Other";
        public const string sDevice_panel = "Distribution equipment: Panel";
        public const string sDevice_xfmr = "Distribution equipment: Transformer";
        #endregion
        #endregion

        #region XFMR
        /// <summary>
        /// Transformer kVA choices kept as text, with Custom last.
        /// </summary>
        public static string[] sXFMR_kva = new string[]{"3", "5", "7.5", "10", "15", "25", "30", "37.5", "45", "50",
                                                        "75", "100", "112.5", "150", "225", "300", "500", "750",
                                                        "1000", "1500", "2000", "2500", "3000", "5000", "Custom" };

        /// <summary>
        /// The same list, with the Based on parameter label inserted just before Custom.
        /// </summary>
        public static string[] sXFMR_kva_withSharedParameters = new string[]{"3", "5", "7.5", "10", "15", "25", "30", "37.5", "45", "50",
                                                        "75", "100", "112.5", "150", "225", "300", "500", "750",
                                                        "1000", "1500", "2000", "2500", "3000", "5000", sSharedParameter_UseParameter,
                                                        "Custom"};

        public static string[] sXFMR_kfactor = new string[]{"None", "K-1", "K-4", "K-7", "K-9", "K-13",
                                                                "K-20", "K-30", "K-40" };
        /// <summary>
        /// Eleven entries, index-aligned with iXfmr_kfactor, which both ConvertXFMRKFactor
        /// overloads depend on; the plain sXFMR_kfactor list stops at K-40.
        /// </summary>
        public static string[] sXFMR_kfactor_withSharedParameters = new string[]{"None", "K-1", "K-4", "K-7", "K-9", "K-13",
                                                                "K-20", "K-30", "K-40",
                                                        sSharedParameter_UseParameter, "Custom"};


        /// <summary>
        /// The array reads const fields declared after it, which works because const values are
        /// fixed at compile time.
        /// </summary>
        public static int[] iXfmr_kfactor = new int[] { iXfmr_kfactor_none, iXfmr_kfactor_1, iXfmr_kfactor_4, iXfmr_kfactor_7, iXfmr_kfactor_9,
                                                        iXfmr_kfactor_13, iXfmr_kfactor_20,iXfmr_kfactor_30,
                                                            iXfmr_kfactor_40, iXfmr_kfactor_sharedParameter, iXfmr_kfactor_custom};

        /// <summary>
        /// Each K-factor code is the factor itself, except None, which is 1, and K-1, which is 2;
        /// the parameter, custom and set-in-instance choices use 50, 60 and 70.
        /// </summary>
        public const int iXfmr_kfactor_none = 1;
        public const int iXfmr_kfactor_1 = 2;
        public const int iXfmr_kfactor_4 = 4;
        public const int iXfmr_kfactor_7 = 7;
        public const int iXfmr_kfactor_9 = 9;
        public const int iXfmr_kfactor_13 = 13;
        public const int iXfmr_kfactor_20 = 20;
        public const int iXfmr_kfactor_30 = 30;
        public const int iXfmr_kfactor_40 = 40;
        public const int iXfmr_kfactor_sharedParameter = 50;
        public const int iXfmr_kfactor_custom = 60;
        /// <summary>
        /// Code 70 is not in iXfmr_kfactor, so ConvertXFMRKFactor(70) returns None.
        /// </summary>
        public const int iXfmr_kfactor_setInInstance = 70;


        /// <summary>
        /// Finds the label's position in the shared-parameter list and returns the code at that
        /// position; "K-13" is at index 5, giving 13. Unknown or null text returns code 1, None.
        /// </summary>
        public static int ConvertXFMRKFactor(string sKFactor)
        {
            for (int i = 0; i < sXFMR_kfactor_withSharedParameters.Length; i++)
            {
                if (sXFMR_kfactor_withSharedParameters[i] == sKFactor)
                {
                    return iXfmr_kfactor[i];
                }
            }
            return iXfmr_kfactor[0];
        }

        /// <summary>
        /// Reverse lookup by position: code 9 is at index 4, giving "K-9", and an unknown code
        /// gives "None".
        /// </summary>
        public static string ConvertXFMRKFactor(int iKFactor)
        {
            for (int i = 0; i < iXfmr_kfactor.Length; i++)
            {
                if (iXfmr_kfactor[i] == iKFactor)
                {
                    return sXFMR_kfactor_withSharedParameters[i];
                }
            }
            return sXFMR_kfactor[0];
        }
        #endregion

        #region Panel
        public const string sPanel_disconnect_sameAsBusAmps = "Same as bus size";
        public const string sPanel_disconnect_custom = sCustom;

        /// <summary>
        /// The trip codes 1 and 2 and the frame codes 2 and 3 each pair by position with
        /// sPanel_disconnect, so index 0 is Same as bus size and index 1 is Custom.
        /// </summary>
        public static int[] iPanel_disconnectTrip = new int[] { 1, 2 };
        public static int[] iPanel_disconnectFrame = new int[] { 2, 3 };
        public static string[] sPanel_disconnect = new string[] { sPanel_disconnect_sameAsBusAmps, sPanel_disconnect_custom };
        #endregion

        #region Equipment
        /// <summary>
        /// The plain breaker-size methods take codes 0 to 7, plus 16 for custom numeric. Each
        /// family-default variant below is its plain code plus 8, so MOCP 0 becomes 8 and custom 7
        /// becomes 15. Device.GetBreakerSize tests the plain codes and, of the family-default
        /// codes, only custom_familyDefault.
        /// </summary>
        public const int iEqu_breakerSize_MOCP = 0;
        public const int iEqu_breakerSize_BCSC175 = 1;
        public const int iEqu_breakerSize_BCSC225 = 2;
        public const int iEqu_breakerSize_FLA175 = 3;
        public const int iEqu_breakerSize_FLA225 = 4;
        public const int iEqu_breakerSize_FLA250 = 5;

        public const int iEqu_breakerSize_auto = 6;
        public const int iEqu_breakerSize_custom = 7;
        /// <summary>
        /// 16 lies outside both the plain and the family-default ranges, and it appears in none of
        /// the arrays below.
        /// </summary>
        public const int iEqu_breakerSize_customNumeric = 16;

        public const int iEqu_breakerSize_MOCP_familyDefault   = 8;
        public const int iEqu_breakerSize_BCSC175_familyDefault = 9;
        public const int iEqu_breakerSize_BCSC225_familyDefault = 10;
        public const int iEqu_breakerSize_FLA175_familyDefault  = 11;
        public const int iEqu_breakerSize_FLA225_familyDefault  = 12;
        public const int iEqu_breakerSize_FLA250_familyDefault  = 13;

        public const int iEqu_breakerSize_auto_familyDefault = 14;
        public const int iEqu_breakerSize_custom_familyDefault= 15;

        public const string sEqu_breakerSize_MOCP = "Motor-compressor, <= MOCP                                                   NEC 440.22(C)";
        public const string sEqu_breakerSize_BCSC175 = "Motor-compressor, <= 175% of BCSC, <= MOCP                     NEC 440.22(A) & (C)";
        public const string sEqu_breakerSize_BCSC225 = "Motor-compressor, <= 225% of BCSC, <= MOCP                     NEC 440.22(A)(Ex No.2) & (C)";
        public const string sEqu_breakerSize_FLA175 = "Motor, dual element fuse, <= 175% of FLA                               NEC 430.52";
        public const string sEqu_breakerSize_FLA225 = "Motor, dual element fuse, <= 225% of FLA                               NEC 430.52(C)(1)(b)(2)";
        public const string sEqu_breakerSize_FLA250 = "Motor, inverse time breaker, <= 250% of FLA                           NEC 430.52";

        public const string sEqu_breakerSize_auto = "Size automatically (based upon load)";
        public const string sEqu_breakerSize_custom = sCustom;

        /// <summary>
        /// Auto comes first, then the NEC-based methods, then Custom;
        /// iEqu_breakerSize_familyDefault and sEqu_breakerSize keep the same order, so one index
        /// selects the matching code and label in each.
        /// </summary>
        public static int[] iEqu_breakerSize = new int[] { iEqu_breakerSize_auto, iEqu_breakerSize_MOCP, iEqu_breakerSize_BCSC175, iEqu_breakerSize_BCSC225, 
                                                         iEqu_breakerSize_FLA175, iEqu_breakerSize_FLA225, iEqu_breakerSize_FLA250, iEqu_breakerSize_custom };
        public static int[] iEqu_breakerSize_familyDefault = new int[] { iEqu_breakerSize_auto_familyDefault, iEqu_breakerSize_MOCP_familyDefault, iEqu_breakerSize_BCSC175_familyDefault, 
                                                                      iEqu_breakerSize_BCSC225_familyDefault,
                                                     iEqu_breakerSize_FLA175_familyDefault, iEqu_breakerSize_FLA225_familyDefault, 
                                                     iEqu_breakerSize_FLA250_familyDefault, iEqu_breakerSize_custom_familyDefault };
        public static string[] sEqu_breakerSize = new string[] 
                                                        { sEqu_breakerSize_auto, sEqu_breakerSize_MOCP, sEqu_breakerSize_BCSC175, sEqu_breakerSize_BCSC225,
                                                                    sEqu_breakerSize_FLA175, sEqu_breakerSize_FLA225, sEqu_breakerSize_FLA250, 
                                                                    sEqu_breakerSize_custom };
        /// <summary>
        /// Nine labels: the Based on parameter entry sits before Custom, so from position 7 on they
        /// no longer line up with the eight-entry code arrays.
        /// </summary>
        public static string[] sEqu_breakerSize_withSharedParameter = new string[] 
                                                        { sEqu_breakerSize_auto, sEqu_breakerSize_MOCP, sEqu_breakerSize_BCSC175, sEqu_breakerSize_BCSC225,
                                                                    sEqu_breakerSize_FLA175, sEqu_breakerSize_FLA225, sEqu_breakerSize_FLA250, 
                                                                    sSharedParameter_UseParameter, sEqu_breakerSize_custom };

        /// <summary>
        /// The wire-size methods use codes 0 to 5, and each family-default code is its plain code
        /// plus 6, so MCA 0 becomes 6 and auto 5 becomes 11.
        /// </summary>
        public const int iEqu_wireSize_MCA = 0;
        public const int iEqu_wireSize_BCSC = 1;
        public const int iEqu_wireSize_autoLoads = 2;
        public const int iEqu_wireSize_autoBreaker = 3;
        public const int iEqu_wireSize_custom = 4;

        public const int iEqu_wireSize_auto = 5;

        public const int iEqu_wireSize_MCA_familyDefault = 6;
        public const int iEqu_wireSize_BCSC_familyDefault = 7;
        public const int iEqu_wireSize_autoLoads_familyDefault = 8;
        public const int iEqu_wireSize_autoBreaker_familyDefault = 9;
        public const int iEqu_wireSize_custom_familyDefault = 10;

        public const int iEqu_wireSize_auto_familyDefault = 11;

        public const string sEqu_wireSize_auto = "Size automatically (based upon breaker, or loads if breaker based upon motor)";
        public const string sEqu_wireSize_MCA           = "Multimotor, >= MCA                                     NEC 440.35";
        public const string sEqu_wireSize_BCSC          = "Motor-compressor, >= 100% of BCSC + 25% of max BCSC    NEC 440.32 & 33";
        public const string sEqu_wireSize_autoLoads     = "Size based upon loads";
        public const string sEqu_wireSize_autoBreaker   = "Size based upon breaker";
        public const string sEqu_wireSize_custom        = sCustom;

        /// <summary>
        /// Auto comes first, then MCA, BCSC, loads, breaker and Custom, in the same order as
        /// iEqu_wireSize_familyDefault and sEqu_wireSize; the withSharedParameter list again adds
        /// one label before Custom.
        /// </summary>
        public static int[] iEqu_wireSize = new int[] { iEqu_wireSize_auto, iEqu_wireSize_MCA, iEqu_wireSize_BCSC, iEqu_wireSize_autoLoads, iEqu_wireSize_autoBreaker, iEqu_wireSize_custom };
        public static int[] iEqu_wireSize_familyDefault = new int[] { iEqu_wireSize_auto_familyDefault, iEqu_wireSize_MCA_familyDefault, iEqu_wireSize_BCSC_familyDefault,
                                                            iEqu_wireSize_autoLoads_familyDefault, iEqu_wireSize_autoBreaker_familyDefault, iEqu_wireSize_custom_familyDefault };
        public static string[] sEqu_wireSize = new string[]{ sEqu_wireSize_auto, sEqu_wireSize_MCA, sEqu_wireSize_BCSC, sEqu_wireSize_autoLoads, sEqu_wireSize_autoBreaker,
                                                            sEqu_wireSize_custom };
        public static string[] sEqu_wireSize_withSharedParameter = new string[]{ sEqu_wireSize_auto, sEqu_wireSize_MCA, sEqu_wireSize_BCSC, sEqu_wireSize_autoLoads, sEqu_wireSize_autoBreaker,
                                                            sSharedParameter_UseParameter, sEqu_wireSize_custom };

        #endregion
    }
    #endregion
}
