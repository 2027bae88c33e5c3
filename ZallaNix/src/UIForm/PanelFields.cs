/*
 * Holds the text names of panel fields as public static strings, each set to exactly its own
 * identifier, so code can name a field through a member instead of a literal. Members come in
 * families sharing a stem, such as a plain i- value, an sx- ampacity name, and i- and s- shared
 * parameter names. A trailing 2 marks a second set for the same stem. The b, i, s, sx and d
 * prefixes follow the same pattern as stored field names read elsewhere, such as sName,
 * sxConduitSizeGroup and dArea. The fields are neither const nor readonly, so an assignment
 * anywhere changes the name every later reader gets.
 */
namespace ZallaNix.UIForm
{
    public static class PanelFields
    {
        #region Field Names

        /// <summary>
        /// String comparison is exact and case-sensitive, so each value must be used exactly as
        /// written here for lookups by that name to match.
        /// </summary>
        public static string bDisplayOneLine = "bDisplayOneLine";

        /// <summary>
        /// This stem pairs iDisplayOneLine with sDisplayOneLine_SharedParameter and has no
        /// i-prefixed shared parameter name.
        /// </summary>
        public static string iDisplayOneLine = "iDisplayOneLine";
        public static string sDisplayOneLine_SharedParameter
                                             = "sDisplayOneLine_SharedParameter";

        /// <summary>
        /// The i- counterparts of these two, iIG and iIG2, are in the alphabetical block further
        /// down.
        /// </summary>
        public static string sIG_SharedParameter = "sIG_SharedParameter";
        public static string sIG2_SharedParameter = "sIG2_SharedParameter";

        /// <summary>
        /// Each OCP set has four names: the size value, its sx ampacity name, and the i- and s-
        /// shared parameter names.
        /// </summary>
        public static string iSizeOCP = "iSizeOCP";
        public static string sxWireAmpacityOCP = "sxWireAmpacityOCP";
        public static string iSizeOCP_SharedParameter = "iSizeOCP_SharedParameter";
        public static string sSizeOCP_SharedParameter = "sSizeOCP_SharedParameter";

        public static string iSizeOCP2 = "iSizeOCP2";
        public static string sxWireAmpacityOCP2 = "sxWireAmpacityOCP2";
        /// <summary>
        /// In the shared parameter names the 2 comes after _SharedParameter, while in iSizeOCP2 and
        /// sxWireAmpacityOCP2 it follows OCP, so the two positions must not be mixed up.
        /// </summary>
        public static string iSizeOCP_SharedParameter2 = "iSizeOCP_SharedParameter2";
        public static string sSizeOCP_SharedParameter2 = "sSizeOCP_SharedParameter2";

        /// <summary>
        /// The frame names repeat the OCP layout one for one, including where the 2 is placed.
        /// </summary>
        public static string iSizeFrame = "iSizeFrame";
        public static string sxWireAmpacityFrame = "sxWireAmpacityFrame";
        public static string iSizeFrame_SharedParameter = "iSizeFrame_SharedParameter";
        public static string sSizeFrame_SharedParameter = "sSizeFrame_SharedParameter";

        public static string iSizeFrame2 = "iSizeFrame2";
        public static string sxWireAmpacityFrame2 = "sxWireAmpacityFrame2";
        public static string iSizeFrame_SharedParameter2 = "iSizeFrame_SharedParameter2";
        public static string sSizeFrame_SharedParameter2 = "sSizeFrame_SharedParameter2";

        /// <summary>
        /// Impedance, XRRatio and kVA have only i- and s- shared parameter names, with no plain
        /// value name.
        /// </summary>
        public static string iXFMRImpedance_SharedParameter
                                             = "iXFMRImpedance_SharedParameter";
        public static string sXFMRImpedance_SharedParameter
                                             = "sXFMRImpedance_SharedParameter";

        public static string iXFMRXRRatio_SharedParameter
                                             = "iXFMRXRRatio_SharedParameter";
        public static string sXFMRXRRatio_SharedParameter
                                             = "sXFMRXRRatio_SharedParameter";

        public static string iXFMRkVA_SharedParameter
                                             = "iXFMRkVA_SharedParameter";
        public static string sXFMRkVA_SharedParameter
                                             = "sXFMRkVA_SharedParameter";

        /// <summary>
        /// Two spellings occur for the kFactor stem: iXFMR_kFactor has an underscore, and
        /// iXFMRkFactor_SharedParameter does not.
        /// </summary>
        public static string iXFMR_kFactor = "iXFMR_kFactor";
        public static string sXFMR_kFactor = "sXFMR_kFactor";
        public static string iXFMRkFactor_SharedParameter
                                            = "iXFMRkFactor_SharedParameter";
        public static string sXFMRkFactor_SharedParameter
                                            = "sXFMRkFactor_SharedParameter";

        /// <summary>
        /// Main disconnect type has a plain i- name and shared parameter names but no sx- name,
        /// unlike the trip and frame sets that follow.
        /// </summary>
        public static string iMainDisconnectType = "iMainDisconnectType";
        public static string iMainDisconnectType_SharedParameter
                                            = "iMainDisconnectType_SharedParameter";
        public static string sMainDisconnectType_SharedParameter
                                            = "sMainDisconnectType_SharedParameter";

        /// <summary>
        /// Main breaker trip and frame use the same four-name layout as OCP and frame, with no 2
        /// set.
        /// </summary>
        public static string iSizeMainBreakerTrip = "iSizeMainBreakerTrip";
        public static string sxWireAmpacityMainBreakerTrip
                                             = "sxWireAmpacityMainBreakerTrip";
        public static string iSizeMainBreakerTrip_SharedParameter
                                            = "iSizeMainBreakerTrip_SharedParameter";
        public static string sSizeMainBreakerTrip_SharedParameter
                                            = "sSizeMainBreakerTrip_SharedParameter";

        public static string iSizeMainBreakerFrame = "iSizeMainBreakerFrame";
        public static string sxWireAmpacityMainBreakerFrame
                                             = "sxWireAmpacityMainBreakerFrame";
        public static string iSizeMainBreakerFrame_SharedParameter
                                            = "iSizeMainBreakerFrame_SharedParameter";
        public static string sSizeMainBreakerFrame_SharedParameter
                                            = "sSizeMainBreakerFrame_SharedParameter";

        /// <summary>
        /// Only shared parameter names are here; the plain sUpstreamDescription and
        /// bUpstreamDescription names are in the block below.
        /// </summary>
        public static string iUpstreamDescription_SharedParameter
                                            = "iUpstreamDescription_SharedParameter";
        public static string sUpstreamDescription_SharedParameter
                                            = "sUpstreamDescription_SharedParameter";

        /// <summary>
        /// Bus amps has only shared parameter names.
        /// </summary>
        public static string iBusAmps_SharedParameter = "iBusAmps_SharedParameter";
        public static string sBusAmps_SharedParameter = "sBusAmps_SharedParameter";

        /// <summary>
        /// From here on the names are sorted alphabetically by prefix (b, d, i, s, sx), and many
        /// come as a base name plus a copy ending in 2.
        /// </summary>
        public static string bCustomOCPFamily = "bCustomOCPFamily";
        public static string bCustomOneLineFamily = "bCustomOneLineFamily";
        public static string bCustomUpstreamOCPFamily = "bCustomUpstreamOCPFamily";
        public static string bCustomUpstreamOCPFamily2 = "bCustomUpstreamOCPFamily2";
        public static string bFault = "bFault";
        public static string bUpstreamDescription = "bUpstreamDescription";
        public static string bUpstreamDescription2 = "bUpstreamDescription2";
        public static string dAmbientTemp = "dAmbientTemp";
        public static string dAmbientTemp2 = "dAmbientTemp2";
        /// <summary>
        /// The circuit names, such as dCircuitMakeup and iCircuitMakeup, have no 2 copy, while the
        /// feeder names around them do.
        /// </summary>
        public static string dCircuitMakeup = "dCircuitMakeup";
        public static string dFault = "dFault";
        public static string dFeederLength = "dFeederLength";
        public static string dFeederLength2 = "dFeederLength2";
        public static string dFeederMakeup = "dFeederMakeup";
        public static string dFeederMakeup2 = "dFeederMakeup2";
        public static string iAmbientTemp = "iAmbientTemp";
        public static string iAmbientTemp2 = "iAmbientTemp2";
        public static string iCircuitDistanceMethod = "iCircuitDistanceMethod";
        public static string iCircuitMakeup = "iCircuitMakeup";
        public static string iCircuitMakeupEachDevice = "iCircuitMakeupEachDevice";
        public static string iFeederDistanceMethod = "iFeederDistanceMethod";
        public static string iFeederLengthBasis = "iFeederLengthBasis";
        public static string iFeederLengthBasis2 = "iFeederLengthBasis2";
        public static string iFeederMakeup = "iFeederMakeup";
        public static string iFeederMakeup2 = "iFeederMakeup2";
        public static string iIG = "iIG";
        public static string iIG2 = "iIG2";
        public static string iSizeConductor = "iSizeConductor";
        public static string iSizeConductor2 = "iSizeConductor2";
        public static string iSizeConductorOption = "iSizeConductorOption";
        public static string iSizeConductorOption2 = "iSizeConductorOption2";
        public static string iSizeConduit = "iSizeConduit";
        public static string iSizeConduit2 = "iSizeConduit2";
        public static string iSizeGround = "iSizeGround";
        public static string iSizeGround2 = "iSizeGround2";
        public static string iSizeNeutral = "iSizeNeutral";
        public static string iSizeNeutral2 = "iSizeNeutral2";
        /// <summary>
        /// The text of this name ends with another member's full name, iSizeConductor, but the two
        /// are still separate strings.
        /// </summary>
        public static string sComment_iSizeConductor = "sComment_iSizeConductor";
        public static string sCustomFeeder = "sCustomFeeder";
        public static string sCustomFeeder2 = "sCustomFeeder2";
        /// <summary>
        /// The custom OCP and one-line family and type names exist once each, while the custom
        /// upstream OCP names have 2 copies.
        /// </summary>
        public static string sCustomOCPFamily = "sCustomOCPFamily";
        public static string sCustomOCPType = "sCustomOCPType";
        public static string sCustomOneLineFamily = "sCustomOneLineFamily";
        public static string sCustomOneLineType = "sCustomOneLineType";
        public static string sCustomUpstreamOCPFamily = "sCustomUpstreamOCPFamily";
        public static string sCustomUpstreamOCPFamily2 = "sCustomUpstreamOCPFamily2";
        public static string sCustomUpstreamOCPType = "sCustomUpstreamOCPType";
        public static string sCustomUpstreamOCPType2 = "sCustomUpstreamOCPType2";
        public static string sUpstreamDescription = "sUpstreamDescription";
        public static string sUpstreamDescription2 = "sUpstreamDescription2";
        /// <summary>
        /// These sx- names sit beside i- names of the same subject, as with iSizeConduit and
        /// iSizeConductor above.
        /// </summary>
        public static string sxConduitSize = "sxConduitSize";
        public static string sxConduitSize2 = "sxConduitSize2";
        public static string sxWireAmpacityConductor = "sxWireAmpacityConductor";
        public static string sxWireAmpacityConductor2 = "sxWireAmpacityConductor2";



        #endregion
    }
}
