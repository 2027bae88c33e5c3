/*
 * Works out the electrical sizing values for a Revit family instance: full-load amps, minimum
 * circuit amps, maximum overcurrent protection, breaker size and wire size, plus whether it shows
 * on a one-line diagram. Get(FamilySymbol) loads the family type's stored defaults when the family
 * is marked as equipment. Get(FamilyInstance) calls it first and then lets the instance's stored
 * settings override each value, reading Revit parameters by name where a shared-parameter flag is
 * set. Results live in the public fields, so one object holds the state left by its last call.
 * FixCustom stands apart: it rewrites stored override codes across a whole document inside one
 * transaction.
 */
using System;
using System.Text;
using ZallaNix.UIForm;

namespace ZallaNix {
    public class EquipmentSizingInfo {
        public bool bDisplayOnOneLine;
        /// <summary>
        /// Each amp value comes as a triple: the number, a flag that equals
        /// FamilyOptions.iSharedParameter_UseParameter when the number must be read from a Revit
        /// parameter, and that parameter's name.
        /// </summary>
        public double dFLA;
        public int iFLA_SharedParameter;
        public string sFLA_SharedParameter;
        public double dMCA;
        public int iMCA_SharedParameter;
        public string sMCA_SharedParameter;
        public double dMOCP;
        public int iMOCP_SharedParameter;
        public string sMOCP_SharedParameter;

        /// <summary>
        /// Get(FamilyInstance) maps the stored codes onto 0–7 or 16, where 16 means iBreakerSize
        /// holds a number read from a parameter or converted from sxBreakerSize.
        /// </summary>
        public int iBreakerSizeMethod;
        public int iBreakerSize_SharedParameter;
        public string sBreakerSize_SharedParameter;
        /// <summary>
        /// Custom breaker text, taken from the instance for method 7 and converted into
        /// iBreakerSize when the type's method is 15.
        /// </summary>
        public string sxBreakerSize;
        public int iBreakerSize;

        public int iFrameSizeMethod;
        public double dFrameSize;

        /// <summary>
        /// Resolved wire sizing choice; method 4 goes with a size string in sxWireSize, taken from
        /// a parameter, the instance or the type.
        /// </summary>
        public int iWireSizeMethod;
        public string sxWireSize;
        public int iWireSize_SharedParameter;
        public string sWireSize_SharedParameter;

        /// <summary>
        /// Result of Get(FamilySymbol); the instance rules below accept the extra shifted override
        /// codes (3, 8–15, 6–11) only when this is false.
        /// </summary>
        public bool bFamilyIsEquipment;
        /// <summary>
        /// The type defaults must be loaded first because several branches fall back to them,
        /// reading fields such as iFLA_SharedParameter, sBreakerSize_SharedParameter and
        /// iBreakerSizeMethod as the type left them. For a non-equipment family Get(fi.Symbol)
        /// changes nothing, so those fields keep their defaults or the values from an earlier call
        /// on this object.
        /// </summary>
        public void Get(Autodesk.Revit.DB.FamilyInstance fi) {
            bFamilyIsEquipment = Get(fi.Symbol);
            DMElementInfo fiInfo = ElementInfo.GetFamilyInstanceInfo(fi);
            DMElementInfo dmFamilyInfo = ElementInfo.GetFamilyInfo(fi);
            // A null result means the instance decides nothing, so bDisplayOnOneLine keeps the
            // type's value.
            bool? ss = Circuit.ResolveShowOnOneLine(fiInfo, fi, dmFamilyInfo);
            if (ss != null) bDisplayOnOneLine = (bool)ss;

            // Precedence for FLA, and identically for MCA and MOCP below: the instance's own
            // shared-parameter flag, then override 1 (or 3 on non-equipment) taking the instance's
            // stored number, then the type's shared parameter for equipment, then 0 for
            // non-equipment with override 0 or 2. Any other case keeps the earlier value; for
            // example, an equipment instance with override 0 keeps dFLA from the type.
            int iFLAOverride = fiInfo.GetInt(InstanceFields.iFLAOverride);
            if (fiInfo.GetInt(InstanceFields.iFLA_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter) {
                iFLA_SharedParameter = FamilyOptions.iSharedParameter_UseParameter;
                sFLA_SharedParameter = fiInfo.GetString(InstanceFields.sFLA_SharedParameter);
                // Math.Abs drops the sign, so a parameter holding -12.5 yields 12.5.
                dFLA = Math.Abs(DMUtil.GetParamReturnDouble(fi, sFLA_SharedParameter, false, false));
            } else if (iFLAOverride == 1 || (!bFamilyIsEquipment && iFLAOverride == 3))
                dFLA = fiInfo.GetDouble(InstanceFields.dFLA);
            else if (bFamilyIsEquipment && iFLA_SharedParameter == FamilyOptions.iSharedParameter_UseParameter) {
                // Uses the parameter name loaded from the type, since the instance flag was not
                // set.
                dFLA = Math.Abs(DMUtil.GetParamReturnDouble(fi, sFLA_SharedParameter, false, false));
            } else if ((!bFamilyIsEquipment && iFLAOverride == 0) || (!bFamilyIsEquipment && iFLAOverride == 2))
                dFLA = 0;

            int iMCAOverride = fiInfo.GetInt(InstanceFields.iMCAOverride);
            if (fiInfo.GetInt(InstanceFields.iMCA_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter) {
                iMCA_SharedParameter = FamilyOptions.iSharedParameter_UseParameter;
                sMCA_SharedParameter = fiInfo.GetString(InstanceFields.sMCA_SharedParameter);
                dMCA = Math.Abs(DMUtil.GetParamReturnDouble(fi, sMCA_SharedParameter, false, false));
            } else if (iMCAOverride == 1 || (!bFamilyIsEquipment && iMCAOverride == 3))
                dMCA = fiInfo.GetDouble(InstanceFields.dMCA);
            else if (bFamilyIsEquipment && iMCA_SharedParameter == FamilyOptions.iSharedParameter_UseParameter) {
                dMCA = Math.Abs(DMUtil.GetParamReturnDouble(fi, sMCA_SharedParameter, false, false));
            } else if ((!bFamilyIsEquipment && iMCAOverride == 0) || (!bFamilyIsEquipment && iMCAOverride == 2))
                dMCA = 0;

            int iMOCPOverride = fiInfo.GetInt(InstanceFields.iMOCPOverride);
            if (fiInfo.GetInt(InstanceFields.iMOCP_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter) {
                iMOCP_SharedParameter = FamilyOptions.iSharedParameter_UseParameter;
                sMOCP_SharedParameter = fiInfo.GetString(InstanceFields.sMOCP_SharedParameter);
                dMOCP = Math.Abs(DMUtil.GetParamReturnDouble(fi, sMOCP_SharedParameter, false, false));
            } else if (iMOCPOverride == 1 || (!bFamilyIsEquipment && iMOCPOverride == 3))
                dMOCP = fiInfo.GetDouble(InstanceFields.dMOCP);
            else if (bFamilyIsEquipment && iMOCP_SharedParameter == FamilyOptions.iSharedParameter_UseParameter) {
                dMOCP = Math.Abs(DMUtil.GetParamReturnDouble(fi, sMOCP_SharedParameter, false, false));
            } else if ((!bFamilyIsEquipment && iMOCPOverride == 0) || (!bFamilyIsEquipment && iMOCPOverride == 2))
                dMOCP = 0;

            // Breaker codes 8–13 and 14 fold to 0–5 and 6 in two places: as instance overrides,
            // but only on non-equipment, and as type methods in the last branches, after every
            // instance override has been tried.
            int iBreakerSizeOverride = fiInfo.GetInt(InstanceFields.iBreakerSizeOverride);

            if (fiInfo.GetInt(InstanceFields.iBreakerSize_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter) {
                // 16 marks that a numeric size is already in iBreakerSize.
                iBreakerSizeMethod = 16;
                iBreakerSize_SharedParameter = FamilyOptions.iSharedParameter_UseParameter;
                sBreakerSize_SharedParameter = fiInfo.GetString(InstanceFields.sBreakerSize_SharedParameter);
                iBreakerSize = Math.Abs(DMUtil.GetParamReturnInt(fi, sBreakerSize_SharedParameter, false));
            } else if (iBreakerSizeOverride == 6 || (!bFamilyIsEquipment && iBreakerSizeOverride == 14)) {
                iBreakerSizeMethod = 6;
            } else if (iBreakerSizeOverride == 7 || (!bFamilyIsEquipment && iBreakerSizeOverride == 15)) {
                iBreakerSizeMethod = 7;
                sxBreakerSize = fiInfo.GetString(InstanceFields.sxBreakerSize);
            } else if (iBreakerSizeMethod == 15) {
                iBreakerSizeMethod = 16;
                iBreakerSize = DMUtil.atoi(sxBreakerSize);
            } else if (iBreakerSizeOverride == 0 || (!bFamilyIsEquipment && iBreakerSizeOverride == 8)) {
                iBreakerSizeMethod = 0;
            } else if (iBreakerSizeOverride == 1 || (!bFamilyIsEquipment && iBreakerSizeOverride == 9)) {
                iBreakerSizeMethod = 1;
            } else if (iBreakerSizeOverride == 2 || (!bFamilyIsEquipment && iBreakerSizeOverride == 10)) {
                iBreakerSizeMethod = 2;
            } else if (iBreakerSizeOverride == 3 || (!bFamilyIsEquipment && iBreakerSizeOverride == 11)) {
                iBreakerSizeMethod = 3;
            } else if (iBreakerSizeOverride == 4 || (!bFamilyIsEquipment && iBreakerSizeOverride == 12)) {
                iBreakerSizeMethod = 4;
            } else if (iBreakerSizeOverride == 5 || (!bFamilyIsEquipment && iBreakerSizeOverride == 13)) {
                iBreakerSizeMethod = 5;
            } else if (bFamilyIsEquipment && iBreakerSize_SharedParameter == FamilyOptions.iSharedParameter_UseParameter) {
                iBreakerSizeMethod = 16;
                iBreakerSize = Math.Abs(DMUtil.GetParamReturnInt(fi, sBreakerSize_SharedParameter, false));
            } else if (iBreakerSizeMethod == 14) {
                iBreakerSizeMethod = 6;
            } else if (iBreakerSizeMethod == 8) {
                iBreakerSizeMethod = 0;
            } else if (iBreakerSizeMethod == 9) {
                iBreakerSizeMethod = 1;
            } else if (iBreakerSizeMethod == 10) {
                iBreakerSizeMethod = 2;
            } else if (iBreakerSizeMethod == 11) {
                iBreakerSizeMethod = 3;
            } else if (iBreakerSizeMethod == 12) {
                iBreakerSizeMethod = 4;
            } else if (iBreakerSizeMethod == 13) {
                iBreakerSizeMethod = 5;
            }

            // Wire Size
            int iWireSizeOverride = fiInfo.GetInt(InstanceFields.iWireSizeOverride);
            // Wire size follows the breaker pattern, with codes 6–9, 10 and 11 as the shifted
            // forms of 0–3, 4 and 5.
            if (fiInfo.GetInt(InstanceFields.iWireSize_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter) {
                iWireSizeMethod = 4;
                iWireSize_SharedParameter = FamilyOptions.iSharedParameter_UseParameter;
                sWireSize_SharedParameter = fiInfo.GetString(InstanceFields.sWireSize_SharedParameter);
                sxWireSize = DMUtil.StripNegativeSign(DMUtil.GetParamReturnString(fi, sWireSize_SharedParameter, false));
            } else if (iWireSizeOverride == 5 || (!bFamilyIsEquipment && iWireSizeOverride == 11)) {
                iWireSizeMethod = 5;
            } else if (iWireSizeOverride == 4 || (!bFamilyIsEquipment && iWireSizeOverride == 10)) {
                iWireSizeMethod = 4;
                sxWireSize = fiInfo.GetString(InstanceFields.sxWireSize);
            } else if (iWireSizeMethod == 10) {
                iWireSizeMethod = 4;
            } else if (iWireSizeOverride == 0 || (!bFamilyIsEquipment && iWireSizeOverride == 6)) {
                iWireSizeMethod = 0;
            } else if (iWireSizeOverride == 1 || (!bFamilyIsEquipment && iWireSizeOverride == 7)) {
                iWireSizeMethod = 1;
            } else if (iWireSizeOverride == 2 || (!bFamilyIsEquipment && iWireSizeOverride == 8)) {
                iWireSizeMethod = 2;
            } else if (iWireSizeOverride == 3 || (!bFamilyIsEquipment && iWireSizeOverride == 9)) {
                iWireSizeMethod = 3;
            } else if (bFamilyIsEquipment && iWireSize_SharedParameter == FamilyOptions.iSharedParameter_UseParameter) {
                iWireSizeMethod = 4;
                sxWireSize = DMUtil.StripNegativeSign(DMUtil.GetParamReturnString(fi, sWireSize_SharedParameter, false));
            } else if (iWireSizeMethod == 11) {
                iWireSizeMethod = 5;
            } else if (iWireSizeMethod == 6) {
                iWireSizeMethod = 0;
            } else if (iWireSizeMethod == 7) {
                iWireSizeMethod = 1;
            } else if (iWireSizeMethod == 8) {
                iWireSizeMethod = 2;
            } else if (iWireSizeMethod == 9) {
                iWireSizeMethod = 3;
            }

        }
        /// <summary>
        /// Returns false and leaves every field untouched when the family is not marked as
        /// equipment. Otherwise each value is read from the family's per-type storage, keyed by the
        /// id stored under the symbol's type name.
        /// </summary>
        public bool Get(Autodesk.Revit.DB.FamilySymbol fs) {
            DMElementInfo eiFamily = ElementInfo.GetFamilyInfo(fs.Family);
            if (eiFamily.GetInt( "iDeviceType") == FamilyOptions.iDevice_equipment) {
                bDisplayOnOneLine = eiFamily.GetInt("iShowOnOneLine") == 1;
                int iTypeNameID = eiFamily.GetInt(DMFamily.TypeName(fs.Name));
                dFLA = eiFamily.GetDouble(iTypeNameID, ElementInfo.FamilyFields.dFLA);
                iFLA_SharedParameter = eiFamily.GetInt(iTypeNameID, ElementInfo.FamilyFields.iFLA_SharedParameter);
                sFLA_SharedParameter = eiFamily.GetString(iTypeNameID, ElementInfo.FamilyFields.sFLA_SharedParameter);
                dMCA = eiFamily.GetDouble(iTypeNameID, ElementInfo.FamilyFields.dMCA);
                iMCA_SharedParameter = eiFamily.GetInt(iTypeNameID, ElementInfo.FamilyFields.iMCA_SharedParameter);
                sMCA_SharedParameter = eiFamily.GetString(iTypeNameID, ElementInfo.FamilyFields.sMCA_SharedParameter);
                dMOCP = eiFamily.GetDouble(iTypeNameID, ElementInfo.FamilyFields.dMOCP);
                iMOCP_SharedParameter = eiFamily.GetInt(iTypeNameID, ElementInfo.FamilyFields.iMOCP_SharedParameter);
                sMOCP_SharedParameter = eiFamily.GetString(iTypeNameID, ElementInfo.FamilyFields.sMOCP_SharedParameter);
                // A missing breaker method defaults to 6, and missing custom strings default to
                // empty.
                iBreakerSizeMethod = eiFamily.GetInt(iTypeNameID, ElementInfo.FamilyFields.iEqu_breakerSize, 6);
                sxBreakerSize = eiFamily.GetString(iTypeNameID, "sxEqu_customBreakerSize", "");
                iBreakerSize_SharedParameter = eiFamily.GetInt(iTypeNameID, ElementInfo.FamilyFields.iEqu_breakerSize_SharedParameter);
                sBreakerSize_SharedParameter = eiFamily.GetString(iTypeNameID, ElementInfo.FamilyFields.sEqu_breakerSize_SharedParameter);
                // Cleared so that a size from an earlier call does not survive;
                // Get(FamilyInstance) fills it again only on the paths that set method 16.
                iBreakerSize = 0;

                iWireSizeMethod = eiFamily.GetInt(iTypeNameID, "iEqu_wireSize");
                sxWireSize = eiFamily.GetString(iTypeNameID, "sxEqu_customWireSize", "");
                iWireSize_SharedParameter = eiFamily.GetInt(iTypeNameID, ElementInfo.FamilyFields.iEqu_wireSize_SharedParameter);
                sWireSize_SharedParameter = eiFamily.GetString(iTypeNameID, ElementInfo.FamilyFields.sEqu_wireSize_SharedParameter);
                return true;
            } else return false;
        }
        /// <summary>
        /// Rewrites override code 3 to 1 for FLA, MCA and MOCP on every family instance in the
        /// document, inside the transaction that Revit requires for model changes.
        /// Get(FamilyInstance) already treats 3 as 1 for non-equipment families, so their results
        /// stay the same. An equipment instance with code 3 moves from the type's value to its
        /// stored instance value, unless a shared parameter takes precedence.
        /// </summary>
        public static void FixCustom(Autodesk.Revit.DB.Document doc) {
            using (Autodesk.Revit.DB.Transaction tr = new Autodesk.Revit.DB.Transaction(doc, "Fixed equipment values")) {
                tr.Start();
                Autodesk.Revit.DB.FilteredElementCollector fec = new Autodesk.Revit.DB.FilteredElementCollector(doc);
                fec.OfClass(typeof(Autodesk.Revit.DB.FamilyInstance));
                foreach (Autodesk.Revit.DB.FamilyInstance fi in fec.ToElements()) {
                    DMElementInfo ei = ElementInfo.GetFamilyInstanceInfo(fi);

                    int iFLAOverride = ei.GetInt(InstanceFields.iFLAOverride);
                    if (iFLAOverride == 3) ei.SetInt(InstanceFields.iFLAOverride, 1);
                    int iMCAOverride = ei.GetInt(InstanceFields.iMCAOverride);
                    if (iMCAOverride == 3) ei.SetInt(InstanceFields.iMCAOverride, 1);
                    int iMOCPOverride = ei.GetInt(InstanceFields.iMOCPOverride);
                    if (iMOCPOverride == 3) ei.SetInt(InstanceFields.iMOCPOverride, 1);
                    // Saved for each instance even when nothing changed; if an exception skips
                    // Commit, disposing the transaction rolls all of these changes back.
                    ei.SaveDuringTransaction();

                }
                tr.Commit();
            }
        }

    }
}
