/*
 * Resolves electrical settings for distribution equipment (panels, PDUs and transformers) by
 * choosing between the stored instance record, the family-type record and named shared parameters
 * on the Revit element. Most getters follow the same chain: if the instance or family record says
 * to use a shared parameter, its value is read from the element; otherwise a stored custom value
 * is used; failing that, a computed or hard-coded default applies. Family-type values are looked
 * up by first turning the symbol's type name into an index with DMFamily.TypeName, then reading
 * per-type fields at that index. The neutral, ground and IG getters come in overload chains where
 * the widest overload reports the instance, family and effective values together. The device-type
 * bit test for panel, PDU or transformer decides whether family-type data is allowed to override
 * the instance.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.UIForm;
using static System.Math;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace ZallaNix {
    internal partial class DistributionEquipment {
        /// <summary>
        /// Writes the panel's first and second feeder ID parameters from the feeder tags found by
        /// DmFeederTags.QuickFind, and clears a parameter to an empty string when no tag is found.
        /// </summary>
        public static void UpdatePanelIdParameters(FamilyInstance panel) {
            var panelInfo = ElementInfo.GetPanelInfo(panel);

            var feeders = FindFeeders(panel);

            string sDMId;
            int iFeederNum;
            // The empty suffix selects the first feeder's tag; the call below passes "2" for the
            // second feeder.
            if (DmFeederTags.QuickFind(panel, out sDMId, out iFeederNum, "")) {
                DMUtil.SetParam(panel, DMP.DMET_Feeder_FeederID, sDMId, true);
            }
            else {
                DMUtil.SetParam(panel, DMP.DMET_Feeder_FeederID, "", true);
            }

            // The second feeder ID is only written when more than one feeder is found, so with
            // zero or one feeder the existing Feeder2 value is left as it is.
            if (feeders.Count > 1) {
                if (DmFeederTags.QuickFind(panel, out sDMId, out iFeederNum, "2")) {
                    DMUtil.SetParam(panel, DMP.DMET_Feeder2_FeederID, sDMId, true);
                }
                else { // Only one feeder tag
                    DMUtil.SetParam(panel, DMP.DMET_Feeder2_FeederID, "", true);
                }
            }
        }

        /// <summary>
        /// Returns the text a downstream panel shows for this equipment in its upstream panel, in
        /// priority order: a shared parameter, then a stored custom description, then the
        /// family-built default.
        /// </summary>
        public static string GetDescriptionInUpstreamPanel(FamilyInstance panel, DMElementInfo infoPanel, int iFeederNum) {
            string sx = "";
            // Field names for the second feeder are the first feeder's names with "2" appended, so
            // any feeder number other than 2 reads the first feeder's fields.
            if (iFeederNum == 2) {
                sx = "2";
            }

            // A named shared parameter on the element takes precedence over any stored text.
            if (infoPanel.GetInt(PanelFields.iUpstreamDescription_SharedParameter + sx) == FamilyOptions.iSharedParameter_UseParameter) {
                string sParameter = infoPanel.GetString(PanelFields.sUpstreamDescription_SharedParameter + sx);
                return DMUtil.GetParamReturnString(panel, sParameter, false);
            }
            else if (infoPanel.GetBool("bUpstreamDescription" + sx)) {
                return infoPanel.GetString("sUpstreamDescription" + sx);
            }
            else {
                // With neither a shared parameter nor a custom description, the default of prefix,
                // description and suffix from the family is used.
                return GetDefaultUpstreamDescription(panel);
            }
        }

        /// <summary>
        /// Resolves the panel's bus rating in amps, first from the family type or panel settings
        /// and otherwise from the built-in Revit bus amps parameter on the instance, then on its
        /// type.
        /// </summary>
        public static int GetBusAmps(FamilyInstance panel) {
            var infoFamily = ElementInfo.GetFamilyInfo(panel);
            var iDeviceType = infoFamily.GetInt(ElementInfo.FamilyFields.iDeviceType);
            // Only devices whose family marks them as panels read family-type bus amps; other
            // devices fall through to the panel record.
            if (iDeviceType == DMDeviceType.iPanel) {
                int ixFamilyType = infoFamily.GetInt(DMFamily.TypeName(panel.Symbol.Name));
                // Shared parameter values are passed through Abs, so a stored -225 is returned as
                // 225.
                if (infoFamily.GetInt(ixFamilyType, ElementInfo.FamilyFields.iPanel_BusAmps_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter) {
                    return Abs(DMUtil.GetParamReturnInt(panel, infoFamily.GetString(ixFamilyType, ElementInfo.FamilyFields.sPanel_BusAmps_SharedParameter)));
                }
                else if (infoFamily.GetInt(ixFamilyType, ElementInfo.FamilyFields.iPanel_BusAmpsSettings) == FamilyOptions.iFamilySetInInstance_No) {
                    return infoFamily.GetInt(ixFamilyType, ElementInfo.FamilyFields.iPanel_BusAmps);
                }
            }
            else {
                // For non-panel devices the panel record may name a shared parameter; if it does
                // not, the built-in parameter is read below.
                var infoPanel = ElementInfo.GetPanelInfo(panel);
                if (infoPanel.GetInt(PanelFields.iBusAmps_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter) {
                    return Abs(DMUtil.GetParamReturnInt(panel, infoPanel.GetString(PanelFields.sBusAmps_SharedParameter)));
                }
            }

            // The instance parameter is tried first and the type parameter second; if neither has
            // a value the result is 0.
            var parstr = panel.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_BUS_AMPS_PARAM);
            double dPara = 0;
            if (parstr != null && parstr.HasValue)
                dPara = parstr.AsDouble();
            else {
                parstr = panel.Symbol.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_BUS_AMPS_PARAM);
                if (parstr != null && parstr.HasValue)
                    dPara = parstr.AsDouble();
                else
                    dPara = 0.0;
            }
            // Convert.ToInt32 throws OverflowException for values outside the Int32 range, so such
            // values are replaced by 0 before the conversion.
            if (dPara > 2147483647 || dPara < -2147483648) dPara = 0.0;
            // Convert.ToInt32 rounds to the nearest integer with ties to even, so 224.5 becomes
            // 224 and 225.5 becomes 226.
            return Convert.ToInt32(dPara);
        }

        /// <summary>
        /// Reports whether the bus amps value is fixed by the element or family and cannot be
        /// chosen per instance; callers can use this to decide whether GetBusAmps' value may be
        /// edited.
        /// </summary>
        public static bool IsBusAmpsFixed(FamilyInstance panel) {
            var para = panel.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_BUS_AMPS_PARAM);
            // An instance parameter that has a value counts as fixed only when it is read-only; a
            // writable one does not return here and falls through to the family checks.
            if (para != null && para.HasValue) {
                if (para.IsReadOnly)
                    return true;
            }
            else {
                // With no instance value, any value on the type parameter makes the rating fixed,
                // because it comes from the type and not the instance.
                var para2 = panel.Symbol.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_BUS_AMPS_PARAM);
                if (para2 != null && para2.HasValue) {
                    return true;
                }
            }
            // Family-type bus amps only apply to devices marked as panels; every other device type
            // ends at the final return false.
            var infoFamily = ElementInfo.GetFamilyInfo(panel);
            var iDeviceType = infoFamily.GetInt(ElementInfo.FamilyFields.iDeviceType);
            if (iDeviceType == DMDeviceType.iPanel) {
                int ixFamilyType = infoFamily.GetInt(DMFamily.TypeName(panel.Symbol.Name));
                // A family type that lets the instance set bus amps leaves the rating free.
                if (infoFamily.GetInt(ixFamilyType, ElementInfo.FamilyFields.iPanel_BusAmpsSettings) == FamilyOptions.iFamilySetInInstance_Yes) {
                    return false;
                }
                else {
                    int iPanelBusAmps;
                    // Otherwise the rating is fixed exactly when the family type has a stored bus
                    // amps value.
                    return infoFamily.TryGetInt(ixFamilyType, ElementInfo.FamilyFields.iPanel_BusAmps, out iPanelBusAmps);
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the default upstream description as prefix + description + suffix, each part
        /// taken from the family type or from a shared parameter it names. For example, a stored
        /// prefix "P-", instance name "LP1" and empty suffix give "P-LP1".
        /// </summary>
        public static string GetDefaultUpstreamDescription(FamilyInstance fiDE) {
            DMElementInfo infoFamilyDE = ElementInfo.GetFamilyInfo(fiDE);

            int iDE = infoFamilyDE.GetInt("iDeviceType");
            // Device types are bit flags, so this is true when the family's type has any of the
            // panel, PDU or transformer bits set.
            if ((iDE & (DMDeviceType.iPanel | DMDeviceType.iPDU | DMDeviceType.iXFMR)) != 0) {
                int ixFamilyDE = infoFamilyDE.GetInt(DMFamily.TypeName(fiDE.Symbol.Name));
                
                // The stored prefix is the default and is replaced when the family type points at
                // a shared parameter; the suffix below follows the same rule.
                string sDE_upstreamPrefix = infoFamilyDE.GetString(ixFamilyDE, ElementInfo.FamilyFields.sDE_upstreamPrefix);
                if (infoFamilyDE.GetInt(ixFamilyDE, ElementInfo.FamilyFields.iDE_upstreamPrefix_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter) {
                    sDE_upstreamPrefix = DMUtil.GetParamReturnString(fiDE, infoFamilyDE.GetString(ixFamilyDE, ElementInfo.FamilyFields.sDE_upstreamPrefix_SharedParameter), false);
                }
                string sDE_upstreamSuffix = infoFamilyDE.GetString(ixFamilyDE, ElementInfo.FamilyFields.sDE_upstreamSuffix);
                if (infoFamilyDE.GetInt(ixFamilyDE, ElementInfo.FamilyFields.iDE_upstreamSuffix_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter) {
                    sDE_upstreamSuffix = DMUtil.GetParamReturnString(fiDE, infoFamilyDE.GetString(ixFamilyDE, ElementInfo.FamilyFields.sDE_upstreamSuffix_SharedParameter), false);
                }
                // The element's name is the fallback description when the family type supplies
                // neither a shared parameter nor a custom description.
                string sDE_UpstreamDescription = fiDE.Name;
                if (infoFamilyDE.GetInt(ixFamilyDE, ElementInfo.FamilyFields.iDE_upstreamDescription_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter) {
                    sDE_UpstreamDescription = DMUtil.GetParamReturnString(fiDE, infoFamilyDE.GetString(ixFamilyDE, ElementInfo.FamilyFields.sDE_upstreamDescription_SharedParameter), false);
                }
                else if (infoFamilyDE.GetInt(ixFamilyDE, ElementInfo.FamilyFields.iDE_upstreamDescription) == 1) {
                    sDE_UpstreamDescription = infoFamilyDE.GetString(ixFamilyDE, ElementInfo.FamilyFields.sDE_upstreamDescription);
                }
                return sDE_upstreamPrefix + sDE_UpstreamDescription + sDE_upstreamSuffix;
            }
            // Equipment that is not a panel, PDU or transformer family uses its plain element
            // name, with no prefix or suffix.
            return fiDE.Name;
        }
        
        /// <summary>
        /// Returns the transformer kVA from the family type when the family is a transformer whose
        /// kVA is not set per instance; otherwise from the instance record or a shared parameter it
        /// names.
        /// </summary>
        public static double GetXFMRkVA(DMElementInfo infoXfmr, FamilyInstance xfmr) {
            var infoFamily = ElementInfo.GetFamilyInfo(xfmr);
            var iDeviceType = infoFamily.GetInt("iDeviceType");
            var ixFamilyType = infoFamily.GetInt(DMFamily.TypeName(xfmr.Symbol.Name));
            var iXFMR_kVAValueSetting = infoFamily.GetInt(ixFamilyType, ElementInfo.FamilyFields.iXFMR_kVAValueSetting);

            // Both conditions are needed: a transformer family whose kVA setting allows
            // per-instance values still reads from the instance record in the else branch.
            if (iDeviceType == DMDeviceType.iXFMR && iXFMR_kVAValueSetting == FamilyOptions.iFamilySetInInstance_No) {
                if (infoFamily.GetInt(ixFamilyType, ElementInfo.FamilyFields.iXFMR_kVAValue_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter) {
                    return Abs(DMUtil.GetParamReturnDouble(xfmr, infoFamily.GetString(ixFamilyType, ElementInfo.FamilyFields.sXFMR_kVAValue_SharedParameter), true, false));
                }
                else {
                    return infoFamily.GetDouble(ixFamilyType, "dXFMR_kVAValue");
                }
            }
            else {
                // Shared parameter values are made positive with Abs; without a shared parameter
                // the stored dXFMRkVA is returned as is.
                if (infoXfmr.GetInt(PanelFields.iXFMRkVA_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter) {
                    return Abs(DMUtil.GetParamReturnDouble(xfmr, infoXfmr.GetString(PanelFields.sXFMRkVA_SharedParameter), true, false));
                }
                else {
                    return infoXfmr.GetDouble("dXFMRkVA");
                }
            }
        }

        /// <summary>
        /// The K-factor comes from the family type for transformer families and from the instance
        /// record for all other devices, with no shared parameter option.
        /// </summary>
        public static int GetXFMRkFactor(DMElementInfo infoXfmr, FamilyInstance xfmr) {
            var infoFamily = ElementInfo.GetFamilyInfo(xfmr);
            var iDeviceType = infoFamily.GetInt("iDeviceType");
            if (iDeviceType == DMDeviceType.iXFMR) {
                int ixFamilyType = infoFamily.GetInt(DMFamily.TypeName(xfmr.Symbol.Name));
                return infoFamily.GetInt(ixFamilyType, ElementInfo.FamilyFields.iXFMR_kFactor);
            }
            else {
                return infoXfmr.GetInt("iXFMR_kFactor");
            }
        }

        /// <summary>
        /// Same source choice as GetXFMRkFactor, but returns the stored K-factor text instead of
        /// the numeric setting.
        /// </summary>
        public static string GetXFMRkFactorCustomText(DMElementInfo infoXfmr, FamilyInstance xfmr) {
            var infoFamily = ElementInfo.GetFamilyInfo(xfmr);
            var iDeviceType = infoFamily.GetInt("iDeviceType");
            if (iDeviceType == DMDeviceType.iXFMR) {
                int ixFamilyType = infoFamily.GetInt(DMFamily.TypeName(xfmr.Symbol.Name));
                return infoFamily.GetString(ixFamilyType, ElementInfo.FamilyFields.sXFMR_kFactor);
            }
            else {
                return infoXfmr.GetString("sXFMR_kFactor");
            }
        }

        /// <summary>
        /// True when the family's device type has any of the panel, PDU or transformer bits set,
        /// meaning its distribution settings come from the family type.
        /// </summary>
        public static bool IsDEInfoFixed(FamilyInstance fi) {
            var infoFamily = ElementInfo.GetFamilyInfo(fi);
            var iDeviceType = infoFamily.GetInt("iDeviceType");
            if ((iDeviceType & (DMDeviceType.iPanel | DMDeviceType.iPDU | DMDeviceType.iXFMR)) != 0) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses exact equality with the panel flag, not the bit test used by IsDEInfoFixed, so only
        /// a device type equal to iPanel counts.
        /// </summary>
        public static bool IsPanelInfoFixed(FamilyInstance fi) {
            var infoFamily = ElementInfo.GetFamilyInfo(fi);
            var iDeviceType = infoFamily.GetInt("iDeviceType");
            if (iDeviceType == DMDeviceType.iPanel) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses exact equality with the transformer flag, in the same way as IsPanelInfoFixed.
        /// </summary>
        public static bool IsXFMRInfoFixed(FamilyInstance fi) {
            var infoFamily = ElementInfo.GetFamilyInfo(fi);
            var iDeviceType = infoFamily.GetInt(ElementInfo.FamilyFields.iDeviceType);
            if (iDeviceType == DMDeviceType.iXFMR) {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Resolves the transformer's impedance into dImpedance; dKVA may be passed as 0, in which
        /// case the kVA is looked up only when the impedance has to be computed from it.
        /// </summary>
        public static bool XFMRImpedance(DMElementInfo infoXfmr, FamilyInstance fi, double dKVA, out double dImpedance) {
            var infoFamily = ElementInfo.GetFamilyInfo(fi);
            var iDeviceType = infoFamily.GetInt("iDeviceType");
            var ixFamilyType = infoFamily.GetInt(DMFamily.TypeName(fi.Symbol.Name));
            // This flag is read with the family type index, like the per-type fields below,
            // so it decides the path for this family type. Returns true when the family supplies
            // the value and false when the instance does.
            if (iDeviceType == DMDeviceType.iXFMR && infoFamily.GetInt(ixFamilyType, ElementInfo.FamilyFields.iXFMR_impedance) != FamilyOptions.iFamilySetInInstance_Yes) {
                var iXFMR_impedance = infoFamily.GetInt(ixFamilyType, ElementInfo.FamilyFields.iXFMR_impedance);
                var iXFMR_impedance_SharedParameter = infoFamily.GetInt(ixFamilyType, ElementInfo.FamilyFields.iXFMR_impedance_SharedParameter);
                var sXFMR_impedance_SharedParameter = infoFamily.GetString(ixFamilyType, ElementInfo.FamilyFields.sXFMR_impedance_SharedParameter);
                // The family's custom impedance is the starting value and stays the result unless
                // a shared parameter is named or the impedance setting is 0.
                dImpedance = infoFamily.GetDouble(ixFamilyType, "dXFMR_customImpedance");
                if (iXFMR_impedance_SharedParameter == FamilyOptions.iSharedParameter_UseParameter) {
                    dImpedance = Abs(DMUtil.GetParamReturnDouble(fi, sXFMR_impedance_SharedParameter, false, false));
                }
                else if (iXFMR_impedance == 0) {
                    if (dKVA == 0)
                        dKVA = GetXFMRkVA(infoXfmr, fi);
                    dImpedance = GetXFMRZ(dKVA);
                }
                return true;
            }
            else {
                // Instance path priority: shared parameter, then the stored custom impedance when
                // bXFMRImpedance is set, then the value computed from the kVA.
                if (infoXfmr.GetInt(PanelFields.iXFMRImpedance_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter) {
                    dImpedance = Abs(DMUtil.GetParamReturnDouble(fi, infoXfmr.GetString(PanelFields.sXFMRImpedance_SharedParameter), false, false));
                }
                else if (infoXfmr.GetBool("bXFMRImpedance")) {
                    dImpedance = infoXfmr.GetDouble("dXFMRImpedance");
                }
                else {
                    if (dKVA == 0)
                        dKVA = GetXFMRkVA(infoXfmr, fi);
                    dImpedance = GetXFMRZ(dKVA);
                }
                return false;
            }
        }

        /// <summary>
        /// return false:common
        /// return true:Family Setting    
        /// </summary>
        /// <param name="infoXfmr"></param>
        /// <param name="fi"></param>
        /// <param name="dXRRatio"></param>
        /// <returns></returns>
        public static bool XFMRXRRatio(DMElementInfo infoXfmr, FamilyInstance fi, out double dXRRatio) {
            // Mirrors XFMRImpedance: a transformer family uses its family-type settings, while any
            // other device uses the instance record. Both paths fall back to an X/R ratio of 5
            // when no value is configured.
            var infoFamily = ElementInfo.GetFamilyInfo(fi);
            var iDeviceType = infoFamily.GetInt("iDeviceType");
            if (iDeviceType == DMDeviceType.iXFMR) {
                var ixFamilyType = infoFamily.GetInt(DMFamily.TypeName(fi.Symbol.Name));
                var iXFMR_xr = infoFamily.GetInt(ixFamilyType, "iXFMR_xr");
                var iXFMR_xr_SharedParameter = infoFamily.GetInt(ixFamilyType, ElementInfo.FamilyFields.iXFMR_xr_SharedParameter);
                var sXFMR_xr_SharedParameter = infoFamily.GetString(ixFamilyType, ElementInfo.FamilyFields.sXFMR_xr_SharedParameter);
                // The family's custom X/R ratio is kept unless a shared parameter is named or the
                // family's X/R setting is 0.
                dXRRatio = infoFamily.GetDouble(ixFamilyType, "dXFMR_customXR");
                if (iXFMR_xr_SharedParameter == FamilyOptions.iSharedParameter_UseParameter) {
                    dXRRatio = Abs(DMUtil.GetParamReturnDouble(fi, sXFMR_xr_SharedParameter, false, false));
                }
                else if (iXFMR_xr == 0) {
                    // With the family X/R setting at 0, the instance's custom ratio is used if
                    // flagged, else 5, but the method still returns true because the family
                    // decided the path.
                    if (infoXfmr.GetBool("bXFMRXRRatio"))
                        dXRRatio = infoXfmr.GetDouble("dXFMRXRRatio");
                    else dXRRatio = 5;
                }
                return true;
            }
            else if (infoXfmr.GetInt(PanelFields.iXFMRXRRatio_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter) {
                dXRRatio = Abs(DMUtil.GetParamReturnDouble(fi, infoXfmr.GetString(PanelFields.sXFMRXRRatio_SharedParameter), false, false));
            }
            else if (infoXfmr.GetBool("bXFMRXRRatio")) {
                dXRRatio = infoXfmr.GetDouble("dXFMRXRRatio");
            }
            else dXRRatio = 5;
            return false;
        }

        /// <summary>
        /// Widest overload: the _use outputs are the effective neutral after family matching, the
        /// _family outputs are the family-type values, and the _instance outputs are the raw stored
        /// instance values before any remapping.
        /// </summary>
        public static void GetNeutral(DMElementInfo infoDE, FamilyInstance de, out int iNeutral_instance, out string sxWireSizeNeutral_instance, out int iNeutral_family, out string sxWireSizeNeutral_family, out int iNeutral_use, out string sxWireSizeNeutral_use) {
            GetNeutral(infoDE, de, out iNeutral_use, out sxWireSizeNeutral_use, out iNeutral_family, out sxWireSizeNeutral_family);
            iNeutral_instance = infoDE.GetInt("iSizeNeutral");
            sxWireSizeNeutral_instance = infoDE.GetString("sxWireSizeNeutral");
        }

        /// <summary>
        /// Returns only the effective neutral setting and wire size, discarding the family values.
        /// </summary>
        public static void GetNeutral(DMElementInfo infoDE, FamilyInstance de, out int iNeutral, out string sxWireSizeNeutral) {
            int iNeutral_family;
            string sxWireSizeNeutral_family;
            GetNeutral(infoDE, de, out iNeutral, out sxWireSizeNeutral, out iNeutral_family, out sxWireSizeNeutral_family);
        }

        /// <summary>
        /// Resolves the effective neutral setting; stored codes 4 to 7 are follow-the-family codes
        /// that are replaced by the family value on panel, PDU or transformer devices and then
        /// reduced to 0 to 3.
        /// </summary>
        public static void GetNeutral(DMElementInfo infoDE, FamilyInstance de, out int iNeutral, out string sxWireSizeNeutral, out int iNeutral_family, out string sxWireSizeNeutral_family) {
            iNeutral = infoDE.GetInt("iSizeNeutral");
            var infoFamily = ElementInfo.GetFamilyInfo(de);
            var ixFamilyType = infoFamily.GetInt(DMFamily.TypeName(de.Symbol.Name));
            iNeutral_family = infoFamily.GetInt(ixFamilyType, DistributionEquipmentField.iNeutral);
            sxWireSizeNeutral_family = infoFamily.GetString(ixFamilyType, DistributionEquipmentField.sNeutralSize);

            //if new project, wire size was not remembered, assign wire size from family
            //else keep  wire size
            if ((iNeutral == 4 || iNeutral == 5 || iNeutral == 6 || iNeutral == 7)) {
                // For panel, PDU or transformer devices the family's setting and wire size replace
                // the instance ones; other devices keep the instance wire size.
                int iDeviceType = infoFamily.GetInt("iDeviceType");
                if ((iDeviceType & (DMDeviceType.iPanel | DMDeviceType.iPDU | DMDeviceType.iXFMR)) != 0) {
                    iNeutral = iNeutral_family;
                    sxWireSizeNeutral = sxWireSizeNeutral_family;
                }
                else {
                    sxWireSizeNeutral = infoDE.GetString("sxWireSizeNeutral");
                }
                // After the family step the code is reduced to the 0 to 3 range: for example a
                // non-panel device with stored 6 ends at 2, while a panel whose family holds 1
                // keeps 1, since only 4 to 7 are changed here.
                if (iNeutral == 4)
                    iNeutral = 0;
                else if (iNeutral == 5)
                    iNeutral = 1;
                else if (iNeutral == 6)
                    iNeutral = 2;
                else if (iNeutral == 7)
                    iNeutral = 3;//use the same as pcbkr panel
            }
            else {
                // Codes outside 4 to 7 are used as stored, along with the instance wire size.
                sxWireSizeNeutral = infoDE.GetString("sxWireSizeNeutral");
            }
        }

        /// <summary>
        /// Same as the widest GetNeutral overload, but for the second neutral, read from the
        /// instance fields suffixed with "2".
        /// </summary>
        public static void GetNeutral2(DMElementInfo infoDE, FamilyInstance de, out int iNeutral_instance, out string sxWireSizeNeutral_instance, out int iNeutral_family, out string sxWireSizeNeutral_family, out int iNeutral_use, out string sxWireSizeNeutral_use) {
            GetNeutral2(infoDE, de, out iNeutral_use, out sxWireSizeNeutral_use, out iNeutral_family, out sxWireSizeNeutral_family);
            iNeutral_instance = infoDE.GetInt("iSizeNeutral2");
            sxWireSizeNeutral_instance = infoDE.GetString("sxWireSizeNeutral2");
        }

        public static void GetNeutral2(DMElementInfo infoDE, FamilyInstance de, out int iNeutral, out string sxWireSizeNeutral) {
            int iNeutral_family;
            string sxWireSizeNeutral_family;
            GetNeutral2(infoDE, de, out iNeutral, out sxWireSizeNeutral, out iNeutral_family, out sxWireSizeNeutral_family);
        }

        /// <summary>
        /// Second-neutral version of GetNeutral: instance values come from the "2" fields, while
        /// the family values come from the same family-type neutral fields that GetNeutral reads.
        /// </summary>
        public static void GetNeutral2(DMElementInfo infoDE, FamilyInstance de, out int iNeutral, out string sxWireSizeNeutral, out int iNeutral_family, out string sxWireSizeNeutral_family) {
            iNeutral = infoDE.GetInt("iSizeNeutral2");
            var infoFamily = ElementInfo.GetFamilyInfo(de);
            var ixFamilyType = infoFamily.GetInt(DMFamily.TypeName(de.Symbol.Name));
            iNeutral_family = infoFamily.GetInt(ixFamilyType, DistributionEquipmentField.iNeutral);
            sxWireSizeNeutral_family = infoFamily.GetString(ixFamilyType, DistributionEquipmentField.sNeutralSize);

            //if new project, wire size was not remembered, assign wire size from family
            //else keep  wire size
            if ((iNeutral == 4 || iNeutral == 5 || iNeutral == 6 || iNeutral == 7)) {
                // As in GetNeutral, panel, PDU and transformer devices take the family setting and
                // wire size in place of the instance ones.
                int iDeviceType = infoFamily.GetInt("iDeviceType");
                if ((iDeviceType & (DMDeviceType.iPanel | DMDeviceType.iPDU | DMDeviceType.iXFMR)) != 0) {
                    iNeutral = iNeutral_family;
                    sxWireSizeNeutral = sxWireSizeNeutral_family;
                }
                else {
                    sxWireSizeNeutral = infoDE.GetString("sxWireSizeNeutral2");
                }
                // Codes 4 to 7 are reduced by 4; a family value already between 0 and 3 is left
                // unchanged.
                if (iNeutral == 4)
                    iNeutral = 0;
                else if (iNeutral == 5)
                    iNeutral = 1;
                else if (iNeutral == 6)
                    iNeutral = 2;
                else if (iNeutral == 7)
                    iNeutral = 3;//use the same as pcbkr panel
            }
            else {
                sxWireSizeNeutral = infoDE.GetString("sxWireSizeNeutral2");
            }
        }

        /// <summary>
        /// if new project, wire size was not remembered, assign wire size from family
        /// off: instance:off(0) family:off(0) X=off(0) 
        ///      instance:off(0) family:match(4) X=match(4)[1]=>off(0) 
        ///                                             [2]=>1/0G(1) 
        ///                                             [3]=>PROT GND PART(2)
        ///                                             NORMAL GND PART(3)
        /// match: instance:match(4) family:off(0)
        ///                                  off(0)=>1/0G(1)
        ///                                          [2]=>PROT GND PART(2)
        ///                                          [3]=>NORMAL GND PART(3)
        /// 1/0G :                                   1/0G(1)
        /// match:                                   PROT GND PART(2)
        /// match:                                   NORMAL GND PART(3)
        /// </summary>
        /// <param name="infoDE"></param>
        /// <param name="de"></param>
        /// <param name="iGround_instance"></param>
        /// <param name="sxWireSizeGround_instance"></param>
        /// <param name="iGround_family"></param>
        /// <param name="sxWireSizeGround_family"></param>
        /// <param name="iGround_use"></param>
        /// <param name="sxWireSizeGround_use"></param>
        public static void GetGround(DMElementInfo infoDE, FamilyInstance de, out int iGround_instance, out string sxWireSizeGround_instance, out int iGround_family, out string sxWireSizeGround_family, out int iGround_use, out string sxWireSizeGround_use) {
            // The _use outputs hold the effective ground after family matching; the instance
            // outputs below are the raw stored values, so a caller can compare what is stored with
            // what applies.
            GetGround(infoDE, de, out iGround_use, out sxWireSizeGround_use, out iGround_family, out sxWireSizeGround_family);
            iGround_instance = infoDE.GetInt("iSizeGround");
            sxWireSizeGround_instance = infoDE.GetString("sxWireSizeGround");
        }

        public static void GetGround(DMElementInfo infoDE, FamilyInstance de, out int iGround, out string sxWireSizeGround) {
            int iGround_family;
            string sxWireSizeGround_family;
            GetGround(infoDE, de, out iGround, out sxWireSizeGround, out iGround_family, out sxWireSizeGround_family);
        }

        /// <summary>
        /// Resolves the effective ground setting; stored codes 5 to 9 follow the family, unlike the
        /// neutral's 4 to 7, because 4 is itself a normal ground value.
        /// </summary>
        public static void GetGround(DMElementInfo infoDE, FamilyInstance de, out int iGround, out string sxWireSizeGround, out int iGround_family, out string sxWireSizeGround_family) {
            iGround = infoDE.GetInt("iSizeGround");
            var infoFamily = ElementInfo.GetFamilyInfo(de);
            var ixFamilyType = infoFamily.GetInt(DMFamily.TypeName(de.Symbol.Name));
            iGround_family = infoFamily.GetInt(ixFamilyType, DistributionEquipmentField.iGround);
            sxWireSizeGround_family = infoFamily.GetString(ixFamilyType, DistributionEquipmentField.sGroundSize);

            //if new project, wire size was not remembered, assign wire size from family
            //else keep  wire size
            if ((iGround == 5 || iGround == 6 ||
                iGround == 7 || iGround == 8 || iGround == 9)) {
                // Panel, PDU and transformer devices take the family's ground setting and wire
                // size; other devices keep the instance wire size but still have their code
                // remapped below.
                int iDeviceType = infoFamily.GetInt("iDeviceType");
                if ((iDeviceType & (DMDeviceType.iPanel | DMDeviceType.iPDU | DMDeviceType.iXFMR)) != 0) {
                    iGround = iGround_family;
                    sxWireSizeGround = sxWireSizeGround_family;
                }
                else {
                    sxWireSizeGround = infoDE.GetString("sxWireSizeGround");
                }
                // Mapping: 5 to 4, 6 to 0, 7 to 1, 8 to 2, 9 to 3. For example a non-panel device
                // storing 8 ends at 2, while a panel whose family holds 4 keeps 4.
                if (iGround == 5)
                    iGround = 4;
                else if (iGround == 6)
                    iGround = 0;
                else if (iGround == 7)
                    iGround = 1;
                else if (iGround == 8)
                    iGround = 2;
                else if (iGround == 9)
                    iGround = 3;
            }
            else {
                sxWireSizeGround = infoDE.GetString("sxWireSizeGround");
            }
        }

        /// <summary>
        /// Widest second-ground overload; the instance outputs are the raw "2" fields, read after
        /// the effective and family values are resolved.
        /// </summary>
        public static void GetGround2(DMElementInfo infoDE, FamilyInstance de, out int iGround2_instance, out string sxWireSizeGround2_instance, out int iGround2_family, out string sxWireSizeGround2_family, out int iGround2_use, out string sxWireSizeGround2_use) {
            GetGround2(infoDE, de, out iGround2_use, out sxWireSizeGround2_use, out iGround2_family, out sxWireSizeGround2_family);
            iGround2_instance = infoDE.GetInt("iSizeGround2");
            sxWireSizeGround2_instance = infoDE.GetString("sxWireSizeGround2");
        }

        public static void GetGround2(DMElementInfo infoDE, FamilyInstance de, out int iGround2, out string sxWireSizeGround2) {
            int iGround2_family;
            string sxWireSizeGround2_family;
            GetGround2(infoDE, de, out iGround2, out sxWireSizeGround2, out iGround2_family, out sxWireSizeGround2_family);
        }

        public static void GetGround2(DMElementInfo infoDE, FamilyInstance de, out int iGround2, out string sxWireSizeGround2, out int iGround2_family, out string sxWireSizeGround2_family) {
            // Same resolution as GetGround, using the second ground's instance fields. The family
            // type holds one ground setting, which both feeders follow, as in GetNeutral2.
            iGround2 = infoDE.GetInt("iSizeGround2");
            var infoFamily = ElementInfo.GetFamilyInfo(de);
            var ixFamilyType = infoFamily.GetInt(DMFamily.TypeName(de.Symbol.Name));
            iGround2_family = infoFamily.GetInt(ixFamilyType, DistributionEquipmentField.iGround);
            sxWireSizeGround2_family = infoFamily.GetString(ixFamilyType, DistributionEquipmentField.sGroundSize);

            //if new project, wire size was not remembered, assign wire size from family
            //else keep  wire size
            if ((iGround2 == 5 || iGround2 == 6 ||
                iGround2 == 7 || iGround2 == 8 || iGround2 == 9)) {
                // Panel, PDU and transformer devices take the family ground in place of the second
                // ground's instance values.
                int iDeviceType = infoFamily.GetInt("iDeviceType");
                if ((iDeviceType & (DMDeviceType.iPanel | DMDeviceType.iPDU | DMDeviceType.iXFMR)) != 0) {
                    iGround2 = iGround2_family;
                    sxWireSizeGround2 = sxWireSizeGround2_family;
                }
                else {
                    sxWireSizeGround2 = infoDE.GetString("sxWireSizeGround2");
                }
                // Same code mapping as GetGround: 5 to 4 and 6 to 9 down to 0 to 3.
                if (iGround2 == 5)
                    iGround2 = 4;
                else if (iGround2 == 6)
                    iGround2 = 0;
                else if (iGround2 == 7)
                    iGround2 = 1;
                else if (iGround2 == 8)
                    iGround2 = 2;
                else if (iGround2 == 9)
                    iGround2 = 3;
            }
            else {
                sxWireSizeGround2 = infoDE.GetString("sxWireSizeGround2");
            }

        }
        /// <summary>
        /// Widest IG overload: reports the raw stored instance code, the family's resolved 0 or 1
        /// value, and the effective yes or no.
        /// </summary>
        public static void GetIG(DMElementInfo infoDE, FamilyInstance de, out int iIG_instance, out int iIG_family, out bool bIG_use) {
            GetIG(infoDE, de, out bIG_use, out iIG_family);
            iIG_instance = infoDE.GetInt("iIG");
        }

        public static void GetIG(DMElementInfo infoDE, FamilyInstance de, out bool bIG) {
            int iIG_family;
            GetIG(infoDE, de, out bIG, out iIG_family);
        }

        /// <summary>
        /// Resolves whether IG applies, from the instance code: 4 reads a yes or no shared
        /// parameter named in the panel record; 2 and 3 follow the family on panel, PDU or
        /// transformer devices; otherwise 1 or 3 mean yes.
        /// </summary>
        public static void GetIG(DMElementInfo infoDE, FamilyInstance de, out bool bIG, out int iIG_family) {
            int iIG = infoDE.GetInt("iIG");
            var infoFamily = ElementInfo.GetFamilyInfo(de);
            var ixFamilyType = infoFamily.GetInt(DMFamily.TypeName(de.Symbol.Name));
            // The family value is resolved even when the instance does not use it, so that callers
            // of the wider overloads always receive it.
            iIG_family = ResolveFamilyIG(infoFamily, ixFamilyType, de,
                DistributionEquipmentField.iIG,
                ElementInfo.FamilyFields.device_sIG_SharedParameter);

            // Code 4 ignores the family entirely and takes the answer from the instance's shared
            // parameter.
            if (iIG == 4) {
                bIG = Circuit.ResolveYesNoSharedParameter(de,
                    infoDE.GetString(PanelFields.sIG_SharedParameter));
            }
            else {
                // On panel, PDU and transformer devices codes 2 and 3 are replaced by the family's
                // resolved value, which is 0 or 1 when device_iIG is 1, 2 or 3, and otherwise the
                // raw family field.
                if (iIG == 3 || iIG == 2) {
                    var iDeviceType = infoFamily.GetInt("iDeviceType");
                    if ((iDeviceType & (DMDeviceType.iPanel | DMDeviceType.iPDU | DMDeviceType.iXFMR)) != 0) {
                        iIG = iIG_family;
                    }
                }
                // For a non-panel device the codes stay as stored, so 3 gives true and 2 gives
                // false; for example a panel with code 2 and a family value of 1 gives true.
                bIG = iIG == 1 || iIG == 3;
            }
        }

        /// <summary>
        /// Resolve the effective integer IG type from a device family definition.
        /// If the family setting is a Shared Parameter (type 3), interprets the
        /// shared IG parameter value as YES/NO.
        /// </summary>
        private static int ResolveFamilyIG(DMElementInfo infoFamily, int ixFamilyType,
            FamilyInstance de, string sFallbackField, string sSharedParamField) {
            // Family codes: 3 reads the yes or no shared parameter, 1 forces 1, 2 forces 0, and
            // any other code returns the family's stored IG field named by sFallbackField.
            int familyIG = infoFamily.GetInt(ixFamilyType, ElementInfo.FamilyFields.device_iIG);
            if (familyIG == 3) {
                string fallback = infoFamily.GetString(ixFamilyType,
                    ElementInfo.FamilyFields.device_sIG_SharedParameter);
                return Circuit.ResolveYesNoSharedParameter(de, fallback) ? 1 : 0;
            }
            if (familyIG == 1) return 1;
            if (familyIG == 2) return 0;
            return infoFamily.GetInt(ixFamilyType, sFallbackField);
        }

        /// <summary>
        /// Second-IG version of the widest GetIG overload, using the "iIG2" instance field.
        /// </summary>
        public static void GetIG2(DMElementInfo infoDE, FamilyInstance de, out int iIG2_instance, out int iIG2_family, out bool bIG2_use) {
            GetIG2(infoDE, de, out bIG2_use, out iIG2_family);
            iIG2_instance = infoDE.GetInt("iIG2");
        }

        public static void GetIG2(DMElementInfo infoDE, FamilyInstance de, out bool bIG2) {
            int iIG2_family;
            GetIG2(infoDE, de, out bIG2, out iIG2_family);
        }

        /// <summary>
        /// Same rules as GetIG for the second IG: the instance reads "iIG2" and
        /// sIG2_SharedParameter, and the family value is resolved from
        /// DistributionEquipmentField.iIG2.
        /// </summary>
        public static void GetIG2(DMElementInfo infoDE, FamilyInstance de, out bool bIG2, out int iIG2_family) {
            int iIG2 = infoDE.GetInt("iIG2");
            var infoFamily = ElementInfo.GetFamilyInfo(de);
            var ixFamilyType = infoFamily.GetInt(DMFamily.TypeName(de.Symbol.Name));
            iIG2_family = ResolveFamilyIG(infoFamily, ixFamilyType, de,
                DistributionEquipmentField.iIG2,
                ElementInfo.FamilyFields.device_sIG_SharedParameter);

            // Code 4 takes the answer from the instance's second IG shared parameter, ignoring the
            // family.
            if (iIG2 == 4) {
                bIG2 = Circuit.ResolveYesNoSharedParameter(de,
                    infoDE.GetString(PanelFields.sIG2_SharedParameter));
            }
            else {
                if (iIG2 == 3 || iIG2 == 2) {
                    var iDeviceType = infoFamily.GetInt("iDeviceType");
                    if ((iDeviceType & (DMDeviceType.iPanel | DMDeviceType.iPDU | DMDeviceType.iXFMR)) != 0) {
                        iIG2 = iIG2_family;
                    }
                }
                // For example a panel with code 3 and a family value of 0 gives false, since code
                // 3 was replaced by the family's 0.
                bIG2 = iIG2 == 1 || iIG2 == 3;
            }
        }
        /// <summary>
        /// The out parameter receives the fully resolved disconnect type from
        /// GetMainDisconnectType, while the return value is the instance's own choice before family
        /// defaults are applied, so it can still be one of the iMainDefault codes.
        /// </summary>
        public static int GetTrueMainDisconnectType(DMElementInfo infoPanel, FamilyInstance panel, out int iMainDisconnectType) {
            iMainDisconnectType = GetMainDisconnectType(infoPanel, panel);
            // The stored instance code is returned unchanged unless a shared parameter replaces it
            // below.
            int iMainDisconnectType_ = infoPanel.GetInt("iMainDisconnectType");
            int iMainDisconnectType_SharedParameter = infoPanel.GetInt(PanelFields.iMainDisconnectType_SharedParameter);
            if (iMainDisconnectType_SharedParameter == FamilyOptions.iSharedParameter_UseParameter) {
                string sMainDisconnectType_SharedParameter = infoPanel.GetString(PanelFields.sMainDisconnectType_SharedParameter);
                iMainDisconnectType_ = DMUtil.GetParamReturnInt(panel, sMainDisconnectType_SharedParameter, false);
                if (iMainDisconnectType_ == 1) {
                    iMainDisconnectType_ = iMainBreaker;
                }
                else if (iMainDisconnectType_ == 2) {
                    iMainDisconnectType_ = iMainFuse;
                }
                else {
                    iMainDisconnectType_ = iMainMLO;
                }
            }
            // Unlike GetMainDisconnectType, default codes are not mapped here, which lets a caller
            // tell that the panel follows its family default.
            return iMainDisconnectType_;
        }

        /// <summary>
        /// Resolves the panel's main disconnect to iMainBreaker, iMainFuse or iMainMLO, from a
        /// shared parameter, from the stored instance code, or by expanding a default code through
        /// the family type.
        /// </summary>
        public static int GetMainDisconnectType(DMElementInfo infoPanel, FamilyInstance panel) {
            int iMainDisconnectType_ = infoPanel.GetInt("iMainDisconnectType");
            int iMainDisconnectType_SharedParameter = infoPanel.GetInt(PanelFields.iMainDisconnectType_SharedParameter);
            // Shared parameter values map 1 to breaker, 2 to fuse and any other value, including
            // 0, to MLO.
            if (iMainDisconnectType_SharedParameter == FamilyOptions.iSharedParameter_UseParameter) {
                string sMainDisconnectType_SharedParameter = infoPanel.GetString(PanelFields.sMainDisconnectType_SharedParameter);
                iMainDisconnectType_ = DMUtil.GetParamReturnInt(panel, sMainDisconnectType_SharedParameter, false);
                if (iMainDisconnectType_ == 1) {
                    iMainDisconnectType_ = iMainBreaker;
                }
                else if (iMainDisconnectType_ == 2) {
                    iMainDisconnectType_ = iMainFuse;
                }
                else {
                    iMainDisconnectType_ = iMainMLO;
                }
            }
            else {
                // The three default codes mean the disconnect type follows the family; a code that
                // is already concrete is returned as stored.
                if (iMainDisconnectType_ == iMainDefaultMLO || iMainDisconnectType_ == iMainDefaultBreaker || iMainDisconnectType_ == iMainDefaultFuse) {
                    var infoFamily = ElementInfo.GetFamilyInfo(panel);
                    var iDeviceType = infoFamily.GetInt("iDeviceType");
                    // Only panel families can supply a disconnect type; for other devices the
                    // default code stays and is converted to its concrete type below.
                    if (iDeviceType == DMDeviceType.iPanel) {
                        int ixFamilyType = infoFamily.GetInt(DMFamily.TypeName(panel.Symbol.Name));
                        var iPanel_DisconnectType_SharedParameter =
                            infoFamily.GetInt(ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectType_SharedParameter);
                        
                        if (iPanel_DisconnectType_SharedParameter == FamilyOptions.iSharedParameter_UseParameter) {
                            string sPanel_DisconnectType_SharedParameter =
                                infoFamily.GetString(ixFamilyType, ElementInfo.FamilyFields.sPanel_DisconnectType_SharedParameter);
                            var iMainDisconnectType = DMUtil.GetParamReturnInt(panel, sPanel_DisconnectType_SharedParameter, false);
                            // MLO is the fallback when the family's shared parameter is neither 1
                            // nor 2.
                            iMainDisconnectType_ = iMainMLO;
                            if (iMainDisconnectType == 1) {
                                iMainDisconnectType_ = iMainBreaker;
                            }
                            if (iMainDisconnectType == 2) {
                                iMainDisconnectType_ = iMainFuse;
                            }
                        }
                        else {
                            iMainDisconnectType_ = infoFamily.GetInt(ixFamilyType, "iPanel_DisconnectType");
                        }
                    }
                    // These mappings also cover a family whose stored iPanel_DisconnectType is
                    // itself a default code, so the result is never left at a default code.
                    if (iMainDisconnectType_ == iMainDefaultMLO) {
                        iMainDisconnectType_ = iMainMLO;
                    }
                    if (iMainDisconnectType_ == iMainDefaultBreaker) {
                        iMainDisconnectType_ = iMainBreaker;
                    }
                    if (iMainDisconnectType_ == iMainDefaultFuse) {
                        iMainDisconnectType_ = iMainFuse;
                    }
                }
            }
            return iMainDisconnectType_;
        }

        /// <summary>
        /// Convenience overload that loads the panel record and forwards to the overload taking it;
        /// bDisplayError is passed by reference so that overload can change it.
        /// </summary>
        public static int GetMainDisconnectTrip(FamilyInstance panel, ref bool bDisplayError) {
            var infoPanel = ElementInfo.GetPanelInfo(panel);
            return GetMainDisconnectTrip(infoPanel, panel, ref bDisplayError);
        }
    }
}
