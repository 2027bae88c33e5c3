/*
 * Reads stored per-element info records through ElementInfo.GetElementInfo and brings them up to a
 * known field layout. The family-instance getter checks a stored version integer: it writes the
 * full default set when the version is 0 and runs a numbered upgrade chain when it is lower. The
 * SCG, feeder schedule, panel schedule, level and document-user getters only stamp version 1 on
 * first read. Each getter saves only when the element is still valid and its document is
 * modifiable, and clears bDirty before returning. A reference-counted FamilyInfoCache scope
 * controls a shared static dictionary, FamilyFields and the PanelInfoFeeder lists supply field
 * keys and defaults, and NewFamilyTypeCheck writes per-type defaults for family types not yet
 * marked configured.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB.ExtensibleStorage;
using ZallaNix.UIForm;

namespace ZallaNix
{
    partial class ElementInfo
    {
        #region "FamilyInstance"
        /// <summary>
        /// Static DataStorage lookups keyed by int; being static, their entries persist across
        /// calls and documents for the whole session.
        /// </summary>
        private static Dictionary<int, DataStorage> DocumentDataMap = new Dictionary<int, DataStorage>();
        private static Dictionary<int, DataStorage> DocumentUserDataMap = new Dictionary<int, DataStorage>();
        /// <summary>
        /// Null outside any FamilyInfoCache scope, so readers must check for null before using it;
        /// it is created when the first scope opens and dropped when the last one closes.
        /// </summary>
        public static Dictionary<int, DMElementInfo> familyInfoCache = null;
        /// <summary>
        /// Number of FamilyInfoCache objects constructed and not yet disposed; it decides when
        /// familyInfoCache is created and released.
        /// </summary>
        private static int iCacheCount = 0;
        /// <summary>
        /// Reference-counted scope meant for a using block: nested scopes share the one dictionary
        /// made by the outermost scope, so an inner Dispose does not clear entries the outer scope
        /// still relies on.
        /// </summary>
        public class FamilyInfoCache : IDisposable
        {
            public FamilyInfoCache()
            {
                ElementInfo.iCacheCount++;
                // Only the first scope allocates; when a nested scope raises the count to 2, the
                // existing dictionary is kept.
                if (ElementInfo.iCacheCount == 1)
                {
                    // A new empty dictionary is made each time an outermost scope opens, so
                    // nothing carries over between separate scope lifetimes.
                    ElementInfo.familyInfoCache = new Dictionary<int, DMElementInfo>();
                }
            }
            public void Dispose()
            {
                ElementInfo.iCacheCount--;
                // Example: two nested scopes raise the count to 2; the inner Dispose brings it to
                // 1 and the dictionary stays; the outer Dispose brings it to 0 and it is nulled.
                if (ElementInfo.iCacheCount <= 0)
                {
                    // Clamps to 0 so an extra Dispose call cannot leave a negative count; at -1
                    // the next constructor would reach 0 rather than 1 and would not create the
                    // dictionary.
                    ElementInfo.iCacheCount = 0;
                    ElementInfo.familyInfoCache = null;
                }
            }
        }
        /// <summary>
        /// Extension method returning the family-instance record for fi with its fields present at
        /// the current layout. The stored iVersionFamilyInstance picks one of three paths: 0 gets
        /// the full default set, a lower non-zero value runs the upgrade chain, and any other value
        /// returns the record untouched. bDirty is cleared on every path before the return.
        /// </summary>
        public static DMElementInfo GetFamilyInstanceInfo(this FamilyInstance fi)
        {
            // GetElementInfo supplies the record; this method only fills in and versions its
            // family-instance fields.
            DMElementInfo infoFamilyInstance = ElementInfo.GetElementInfo(fi);

            // Version stamped on a record initialised from scratch; the upgrade branch below is
            // entered only for stored versions below this value.
            const int iVersion = 7;
            int iVersionNow = infoFamilyInstance.GetInt("iVersionFamilyInstance");
            // A stored version of 0 is taken as a record that has never been initialised, so all
            // fields are written at once rather than replayed one upgrade step at a time.
            if (iVersionNow == 0)
            {
                infoFamilyInstance.SetInt("iVersionFamilyInstance", iVersion);
                infoFamilyInstance.SetBool("bCircuitDescription", false);
                infoFamilyInstance.SetString("sCircuitDescription", "");
                infoFamilyInstance.SetInt("iShowOnOneLine", 0);

                infoFamilyInstance.SetInt("device_iIG", 0);

                infoFamilyInstance.SetInt("equ_ixEquExport", 0);

                // Each override selector is paired with its value field; the selectors start at
                // fixed codes and the values at 0.0 or an empty string, the same values the
                // version 3 upgrade step writes.
                infoFamilyInstance.SetInt(InstanceFields.iFLAOverride, 2);
                infoFamilyInstance.SetDouble(InstanceFields.dFLA, 0.0);
                infoFamilyInstance.SetInt(InstanceFields.iMCAOverride, 2);
                infoFamilyInstance.SetDouble(InstanceFields.dMCA, 0.0);
                infoFamilyInstance.SetInt(InstanceFields.iMOCPOverride, 2);
                infoFamilyInstance.SetDouble(InstanceFields.dMOCP, 0.0);
                infoFamilyInstance.SetInt(InstanceFields.iBreakerSizeOverride, 14);
                infoFamilyInstance.SetString(InstanceFields.sxBreakerSize, "");
                infoFamilyInstance.SetInt(InstanceFields.iWireSizeOverride, 11);
                infoFamilyInstance.SetString(InstanceFields.sxWireSize, "");
                
                infoFamilyInstance.SetBool("bAdjustable", false);
                
                infoFamilyInstance.SetInt("ixBreakerLeaf", 0);
                infoFamilyInstance.SetInt("ixLTDelay", 0);
                infoFamilyInstance.SetInt("ixSTPickup", 0);
                infoFamilyInstance.SetInt("iIxT", 0);
                infoFamilyInstance.SetInt("ixSTDelay", 0);
                infoFamilyInstance.SetInt("ixBreakerInst", 0);
                infoFamilyInstance.SetDouble("dLTDelay", 0.0);
                infoFamilyInstance.SetDouble("dSTPickup", 0.0);
                infoFamilyInstance.SetDouble("dSTDelay", 0.0);
                infoFamilyInstance.SetDouble("dBreakerInst", 0.0);
                
                // The one-line, riser, OCP and feeder-id family selectors all start at their
                // default codes from OneLineDiagram.
                infoFamilyInstance.SetInt(OneLineDiagram.OneLineFieldName.iOneLineFamily0, OneLineDiagram.OneLineFieldValue.iDefault);
                infoFamilyInstance.SetInt(OneLineDiagram.OneLineFieldName.iRiserFamily0, OneLineDiagram.OneLineFieldValue.iDefault);
                infoFamilyInstance.SetInt(OneLineDiagram.OCPFieldName.iFamily, OneLineDiagram.OCPFieldValue.iDefault);
                infoFamilyInstance.SetInt(OneLineDiagram.FeederIdFieldName.iFamily, OneLineDiagram.FeederIdFieldValue.iDefault);
                
                infoFamilyInstance.SetBool(ZallaNix.UIForm.Quality_Control_Fields.Instance_Fields.QC_Instance.EligibilityString, false);
                
                // Shared-parameter selectors and names are added through the same helper the
                // upgrade chain uses, so fresh and upgraded records get identical values.
                AddSharedParamFamilyFields_v7(infoFamilyInstance);

                // Marked dirty while the new fields are pending save; the flag is cleared again at
                // the end of the method on every path.
                infoFamilyInstance.bDirty = true;

                // Saving needs a live element in a document that is currently modifiable, which in
                // Revit means inside an open transaction; otherwise the defaults are set on the
                // returned record but not saved here.
                if (fi != null && fi.IsValidObject && fi.Document.IsModifiable)
                {
                    infoFamilyInstance.SaveDuringTransaction();
                }
            }
            else if (iVersionNow < iVersion)
            {
                // Steps run in ascending order and each one ends by stamping its own version and
                // updating iVersionNow, so the next condition sees the new value. Example: a
                // stored 4 skips the steps for 2 to 4, runs 5, 6, 7 and 8, and leaves 8 stored.
                if (iVersionNow < 2)
                {
                    // Version 2 adds the one-line visibility and equipment export fields.
                    infoFamilyInstance.SetInt("iShowOnOneLine", 0);
                    infoFamilyInstance.SetInt("equ_ixEquExport", 0);
                    infoFamilyInstance.SetInt("iVersionFamilyInstance", 2);
                    iVersionNow = 2;
                }
                if (iVersionNow < 3)
                {
                    // Version 3 adds the override pairs, using the same starting codes as the
                    // fresh-record path.
                    infoFamilyInstance.SetInt(InstanceFields.iFLAOverride, 2);
                    infoFamilyInstance.SetDouble(InstanceFields.dFLA, 0.0);
                    infoFamilyInstance.SetInt(InstanceFields.iMCAOverride, 2);
                    infoFamilyInstance.SetDouble(InstanceFields.dMCA, 0.0);
                    infoFamilyInstance.SetInt(InstanceFields.iMOCPOverride, 2);
                    infoFamilyInstance.SetDouble(InstanceFields.dMOCP, 0.0);
                    infoFamilyInstance.SetInt(InstanceFields.iBreakerSizeOverride, 14);
                    infoFamilyInstance.SetString(InstanceFields.sxBreakerSize, "");
                    infoFamilyInstance.SetInt(InstanceFields.iWireSizeOverride, 11);
                    infoFamilyInstance.SetString(InstanceFields.sxWireSize, "");
                    infoFamilyInstance.SetInt("iVersionFamilyInstance", 3);
                    iVersionNow = 3;
                }
                if (iVersionNow < 4)
                {
                    // Version 4 adds the isolated-ground device field.
                    infoFamilyInstance.SetInt("device_iIG", 0);
                    infoFamilyInstance.SetInt("iVersionFamilyInstance", 4);
                    iVersionNow = 4;
                }
                if (iVersionNow < 5)
                {
                    // Version 5 adds the adjustable-trip breaker settings plus the OCP and
                    // feeder-id family selectors.
                    infoFamilyInstance.SetBool("bAdjustable", false);
                    infoFamilyInstance.SetInt("ixBreakerLeaf", 0);
                    infoFamilyInstance.SetInt("ixLTDelay", 0);
                    infoFamilyInstance.SetInt("ixSTPickup", 0);
                    infoFamilyInstance.SetInt("iIxT", 0);
                    infoFamilyInstance.SetInt("ixSTDelay", 0);
                    infoFamilyInstance.SetInt("ixBreakerInst", 0);
                    infoFamilyInstance.SetDouble("dLTDelay", 0.0);
                    infoFamilyInstance.SetDouble("dSTPickup", 0.0);
                    infoFamilyInstance.SetDouble("dSTDelay", 0.0);
                    infoFamilyInstance.SetDouble("dBreakerInst", 0.0);
                    infoFamilyInstance.SetInt(OneLineDiagram.OCPFieldName.iFamily, OneLineDiagram.OCPFieldValue.iDefault);
                    infoFamilyInstance.SetInt(OneLineDiagram.FeederIdFieldName.iFamily, OneLineDiagram.FeederIdFieldValue.iDefault);
                    infoFamilyInstance.SetInt("iVersionFamilyInstance", 5);
                    iVersionNow = 5;
                }
                if (iVersionNow < 6)
                {
                    // Version 6 adds the quality-control eligibility flag, off by default.
                    infoFamilyInstance.SetBool(ZallaNix.UIForm.Quality_Control_Fields.Instance_Fields.QC_Instance.EligibilityString, false);
                    infoFamilyInstance.SetInt("iVersionFamilyInstance", 6);
                    iVersionNow = 6;
                }
                if (iVersionNow < 7)
                {
                    AddSharedParamFamilyFields_v7(infoFamilyInstance);
                    infoFamilyInstance.SetInt("iVersionFamilyInstance", 7);
                    iVersionNow = 7;
                }
                // Reached only inside this branch, so it runs only for records upgraded from a
                // stored value below iVersion; it resets the riser family selector to its default.
                if (iVersionNow < 8)
                {
                    UpdateFamilyInstance_v8(infoFamilyInstance);
                    infoFamilyInstance.SetInt("iVersionFamilyInstance", 8);
                    iVersionNow = 8;
                }


                // Same save guard as the fresh path; upgrade results outside a modifiable document
                // stay only on the returned record.
                if (fi != null && fi.IsValidObject && fi.Document.IsModifiable)
                {
                    infoFamilyInstance.SaveDuringTransaction();
                }
            }
            // Cleared on every path, including when nothing changed, so callers start from a clean
            // record.
            infoFamilyInstance.bDirty = false;
            return infoFamilyInstance;
        }
        /// <summary>
        /// Upgrade step 8: writes the default riser family selector code, overwriting any value
        /// already stored under that key.
        /// </summary>
        private static void UpdateFamilyInstance_v8(DMElementInfo infoFamilyInstance)
        {
            infoFamilyInstance.SetInt(OneLineDiagram.OneLineFieldName.iRiserFamily0, OneLineDiagram.OneLineFieldValue.iDefault);
        }
        /// <summary>
        /// Writes five shared-parameter pairs (FLA, MCA, MOCP, breaker size, wire size); each int
        /// selector is set to StandardInput and each parameter name to an empty string.
        /// </summary>
        private static void AddSharedParamFamilyFields_v7(DMElementInfo infoFamilyInstance)
        {
            infoFamilyInstance.SetInt(InstanceFields.iFLA_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            infoFamilyInstance.SetString(InstanceFields.sFLA_SharedParameter, "");
            infoFamilyInstance.SetInt(InstanceFields.iMCA_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            infoFamilyInstance.SetString(InstanceFields.sMCA_SharedParameter, "");
            infoFamilyInstance.SetInt(InstanceFields.iMOCP_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            infoFamilyInstance.SetString(InstanceFields.sMOCP_SharedParameter, "");
            infoFamilyInstance.SetInt(InstanceFields.iBreakerSize_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            infoFamilyInstance.SetString(InstanceFields.sBreakerSize_SharedParameter, "");
            infoFamilyInstance.SetInt(InstanceFields.iWireSize_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            infoFamilyInstance.SetString(InstanceFields.sWireSize_SharedParameter, "");
        }
        #endregion
        #region "SCG"
        /// <summary>
        /// Extension method for SCG records: a stored iVersion of 0 is stamped 1 and saved when
        /// possible; any non-zero version is returned as is, since there is no upgrade chain.
        /// </summary>
        public static DMElementInfo GetSCGInfo(this Element ele)
        {
            DMElementInfo infoSCG = ElementInfo.GetElementInfo(ele);

            const int iVersionDefault = 1;
            int iVersion = infoSCG.GetInt("iVersion");
            if (iVersion == 0)
            {
                infoSCG.SetInt("iVersion", iVersionDefault);
                iVersion = iVersionDefault;

                if (ele != null && ele.IsValidObject && ele.Document.IsModifiable)
                {
                    infoSCG.SaveDuringTransaction();
                }
            }
            infoSCG.bDirty = false;
            return infoSCG;
        }
        #endregion

        #region "Feeder Schedule"
        /// <summary>
        /// Same first-read stamping as GetSCGInfo, for feeder schedule records, but called as a
        /// plain static method rather than an extension.
        /// </summary>
        public static DMElementInfo GetFeederScheduleInfo(Element ele)
        {
            DMElementInfo info = ElementInfo.GetElementInfo(ele);

            const int iVersionDefault = 1;
            int iVersion = info.GetInt("iVersion");
            if (iVersion == 0)
            {
                info.SetInt("iVersion", iVersionDefault);
                iVersion = iVersionDefault;

                if (ele != null && ele.IsValidObject && ele.Document.IsModifiable)
                {
                    info.SaveDuringTransaction();
                }
            }
            info.bDirty = false;
            return info;
        }
        #endregion
        #region "Panel Schedule (tbd)"
        /// <summary>
        /// Panel schedule record with the same version-1 stamping; ele must be non-null and valid
        /// on a first read, because the save condition reads ele.Document directly with no null or
        /// IsValidObject test.
        /// </summary>
        public static DMElementInfo GetPanelScheduleInfo(Element ele)
        {
            DMElementInfo info = ElementInfo.GetElementInfo(ele);

            const int iVersionDefault = 1;
            int iVersion = info.GetInt("iVersion");
            if (iVersion == 0)
            {
                info.SetInt("iVersion", iVersionDefault);
                iVersion = iVersionDefault;

                if (ele.Document.IsModifiable)
                {
                    info.SaveDuringTransaction();
                }
            }
            info.bDirty = false;
            return info;
        }
        #endregion
        #region "Level"
        /// <summary>
        /// Level record: on first read it adds DoesOutlineExist as false alongside the version
        /// stamp.
        /// </summary>
        public static DMElementInfo GetLevelInfo(Level lElement)
        {
            DMElementInfo infoLevel = ElementInfo.GetElementInfo(lElement);

            const int iVersionDefault = 1;
            int iVersion = infoLevel.GetInt("iVersion");
            if (iVersion == 0)
            {
                infoLevel.SetInt("iVersion", iVersionDefault);
                iVersion = iVersionDefault;

                // Written only on the first read, so a value set later is never reset by this
                // getter.
                infoLevel.SetBool("DoesOutlineExist", false);

                if (lElement != null && lElement.IsValidObject && lElement.Document.IsModifiable)
                {
                    infoLevel.SaveDuringTransaction();
                }
            }
            infoLevel.bDirty = false;
            return infoLevel;
        }
        #endregion
        #region "Document Info"
        /// <summary>
        /// When true, GetDocumentUserInfo returns infoDocumentCached at once without reading ds.
        /// </summary>
        private static bool bCachedDocumentInfo = false;
        private static DMElementInfo infoDocumentCached = null;
        /// <summary>
        /// Returns the record stored on a DataStorage element; on first read it sets User to true
        /// and records the user name from ds.Document.Application.Username. ds must be non-null
        /// whenever the record is new, because its document is read for the name before the save
        /// guard runs.
        /// </summary>
        public static DMElementInfo GetDocumentUserInfo(DataStorage ds)
        {
            // The shortcut returns the stored object whatever ds was passed.
            if (ElementInfo.bCachedDocumentInfo)
            {
                return ElementInfo.infoDocumentCached;
            }

            DMElementInfo infoDocument = ElementInfo.GetElementInfo(ds);

            const int iVersionDefault = 1;
            int iVersion = infoDocument.GetInt("iVersion");
            if (iVersion == 0)
            {
                infoDocument.SetInt("iVersion", iVersionDefault);
                iVersion = iVersionDefault;

                infoDocument.SetBool("User", true);
                infoDocument.SetString("UserName", ds.Document.Application.Username);

                if (ds != null && ds.IsValidObject && ds.Document.IsModifiable)
                {
                    infoDocument.SaveDuringTransaction();
                }
            }
            infoDocument.bDirty = false;
            return infoDocument;
        }
        #endregion
        #region "Panel Info Data"
        /// <summary>
        /// Key strings for per-type family data. The string value, not the member name, is what
        /// gets stored, and several differ, such as dFLA holding "dEqu_FLA". Changing a value stops
        /// existing records from being read under that key, while renaming a member leaves stored
        /// data untouched.
        /// </summary>
        public class FamilyFields
        {
            public static string bFamilyTypesConfigured = "bFamilyTypesConfigured";

            /// <summary>
            /// Marker written true by AddDefaultValues; CheckForNewTypes reads it with false as the
            /// fallback to find types that still need defaults.
            /// </summary>
            public static string bIsTypeConfigured = "bIsTypeConfigured";
            public static string iDeviceType = "iDeviceType";
            public static string sCircuitDescription = "sCircuitDescription";
            public static string bTypeCircuitDescription = "bTypeCircuitDescription";
            public static string sCircuitDescription_SharedParameter = "sCircuitDescription_SharedParameter";
            public static string iCircuitDescription_SharedParameter = "iCircuitDescription_SharedParameter";
            /// <summary>
            /// Upstream description, prefix and suffix each have a value key plus an int
            /// shared-parameter selector and a string parameter name, the same triple pattern used
            /// below for the electrical quantities.
            /// </summary>
            public static string iDE_upstreamDescription = "iDE_upstreamDescription";
            public static string sDE_upstreamDescription = "sDE_upstreamDescription";
            public static string sDE_upstreamDescription_SharedParameter = "sDE_upstreamDescription_SharedParameter";
            public static string iDE_upstreamDescription_SharedParameter = "iDE_upstreamDescription_SharedParameter";
            public static string sDE_upstreamPrefix = "sDE_upstreamPrefix";
            public static string sDE_upstreamPrefix_SharedParameter = "sDE_upstreamPrefix_SharedParameter";
            public static string iDE_upstreamPrefix_SharedParameter = "iDE_upstreamPrefix_SharedParameter";
            public static string sDE_upstreamSuffix = "sDE_upstreamSuffix";
            public static string sDE_upstreamSuffix_SharedParameter = "sDE_upstreamSuffix_SharedParameter";
            public static string iDE_upstreamSuffix_SharedParameter = "iDE_upstreamSuffix_SharedParameter";
            public static string dFLA = "dEqu_FLA";
            public static string sFLA_SharedParameter = "sEqu_FLA_SharedParameter";
            public static string iFLA_SharedParameter = "iEqu_FLA_SharedParameter";
            public static string dMCA = "dEqu_MCA";
            public static string sMCA_SharedParameter = "sEqu_MCA_SharedParameter";
            public static string iMCA_SharedParameter = "iEqu_MCA_SharedParameter";
            public static string dMOCP = "dEqu_MOCP";
            public static string sMOCP_SharedParameter = "sEqu_MOCP_SharedParameter";
            public static string iMOCP_SharedParameter = "iEqu_MOCP_SharedParameter";
            public static string sxEqu_customBreakerSize = "sxEqu_customBreakerSize";
            public static string iEqu_breakerSize = "iEqu_breakerSize";
            public static string sEqu_breakerSize_SharedParameter = "sEqu_breakerSize_SharedParameter";
            public static string iEqu_breakerSize_SharedParameter = "iEqu_breakerSize_SharedParameter";
            public static string sxEqu_customWireSize = "sxEqu_customWireSize";
            public static string iEqu_wireSize = "iEqu_wireSize";
            public static string sEqu_wireSize_SharedParameter = "sEqu_wireSize_SharedParameter";
            public static string iEqu_wireSize_SharedParameter = "iEqu_wireSize_SharedParameter";
            public static string iPanel_BusAmps = "iPanel_BusAmps";
            public static string iPanel_BusAmpsSettings = "iPanel_BusAmpsSettings";
            public static string iPanel_BusAmps_SharedParameter = "iPanel_BusAmps_SharedParameter";
            public static string sPanel_BusAmps_SharedParameter = "sPanel_BusAmps_SharedParameter";
            public static string iPanel_DisconnectType = "iPanel_DisconnectType";
            public static string iPanel_DisconnectType_SharedParameter = "iPanel_DisconnectType_SharedParameter";
            public static string sPanel_DisconnectType_SharedParameter = "sPanel_DisconnectType_SharedParameter";
            public static string iPanel_DisconnectTripSetting = "iPanel_DisconnectTripSetting";
            public static string iPanel_DisconnectTripAmpacity = "iPanel_DisconnectTripAmpacity";
            public static string iPanel_DisconnectTrip_SharedParameter = "iPanel_DisconnectTrip_SharedParameter";
            public static string sPanel_DisconnectTrip_SharedParameter = "sPanel_DisconnectTrip_SharedParameter";
            public static string iPanel_DisconnectFrameSetting = "iPanel_DisconnectFrameSetting";
            public static string iPanel_DisconnectFrameAmpacity = "iPanel_DisconnectFrameAmpacity";
            public static string iPanel_DisconnectFrame_SharedParameter = "iPanel_DisconnectFrame_SharedParameter";
            public static string sPanel_DisconnectFrame_SharedParameter = "sPanel_DisconnectFrame_SharedParameter";
            public static string dXFMR_kVAValue = "dXFMR_kVAValue";
            public static string iXFMR_kVAValueSetting = "iXFMR_kVAValueSetting";
            public static string iXFMR_kVAValue_SharedParameter = "iXFMR_kVAValue_SharedParameter";
            public static string sXFMR_kVAValue_SharedParameter = "sXFMR_kVAValue_SharedParameter";
            public static string iXFMR_kFactor = "iXFMR_kFactor";
            public static string sXFMR_kFactor = "sXFMR_kFactor";
            public static string iXFMR_kFactor_SharedParameter = "iXFMR_kFactor_SharedParameter";
            public static string sXFMR_kFactor_SharedParameter = "sXFMR_kFactor_SharedParameter";
            public static string iXFMR_impedance = "iXFMR_impedance";
            public static string dXFMR_customImpedance = "dXFMR_customImpedance";
            public static string iXFMR_impedance_SharedParameter = "iXFMR_impedance_SharedParameter";
            public static string sXFMR_impedance_SharedParameter = "sXFMR_impedance_SharedParameter";
            public static string iXFMR_xr = "iXFMR_xr";
            public static string dXFMR_customXR = "dXFMR_customXR";
            public static string iXFMR_xr_SharedParameter = "iXFMR_xr_SharedParameter";
            public static string sXFMR_xr_SharedParameter = "sXFMR_xr_SharedParameter";
            public static string device_iIG = "device_iIG";
            public static string device_sIG_SharedParameter = "device_sIG_SharedParameter";
            public static string iShowOnOneLine = "iShowOnOneLine";
            public static string sShowOnOneLine_SharedParameter = "sShowOnOneLine_SharedParameter";
            public static string bEqu_custom = "bEqu_custom";
            public static string bDE_overrideFamily = "bDE_overrideFamily";
            public static string bPanel_BusAmps = "bPanel_BusAmps";
            public static string iEqu_motorMultiplier = "iEqu_motorMultiplier";
            public static string dEqu_customMotorMultiplier = "dEqu_customMotorMultiplier";
            public static string iEqu_motorXR = "iEqu_motorXR";
            public static string dEqu_customMotorXR = "dEqu_customMotorXR";
        }

        /// <summary>
        /// Default values by field name for a panel's feeder data, split by type across four lists;
        /// each tuple is (key, default). Only bDisplayFeeder starts true.
        /// </summary>
        public static List<System.Tuple<string, bool>> PanelInfoFeederBools = new List<System.Tuple<string, bool>>()
        {
            new System.Tuple<string, bool>("bUpstreamDescription", false),
            new System.Tuple<string, bool>("bDisplayFeeder", true),
            new System.Tuple<string, bool>("bCustomUpstreamOCPFamily", false)
        };

        /// <summary>
        /// All string defaults are empty, including the shared-parameter name keys taken from
        /// PanelFields.
        /// </summary>
        public static List<System.Tuple<string, string>> PanelInfoFeederStrings = new List<System.Tuple<string, string>>()
        {
            new System.Tuple<string, string>("sUpstreamDescription", ""),
            new System.Tuple<string, string>("sxWireAmpacityOCP", ""), 
            new System.Tuple<string, string>("sxWireAmpacityConductor", ""),
            new System.Tuple<string, string>("sxWireAmpacityFrame", ""), 
            new System.Tuple<string, string>("sxWireSizeNeutral", ""),
            new System.Tuple<string, string>("sxWireSizeGround", ""),
            new System.Tuple<string, string>("sxConduitSize", ""),
            new System.Tuple<string, string>("sConduitFill", ""),
            new System.Tuple<string, string>("sFeederSize", ""),
            new System.Tuple<string, string>("sCustomFeeder", ""),
            new System.Tuple<string, string>("sCustomUpstreamOCPFamily", ""),
            new System.Tuple<string, string>("sCustomUpstreamOCPType", ""),
            new System.Tuple<string, string>("sConduitRunId", ""),
            new System.Tuple<string, string>("sCustomFeederId", ""),
            new System.Tuple<string, string>("sxCustomConduitSize", ""),

            //Shared Parameters
            new System.Tuple<string, string>(ZallaNix.UIForm.PanelFields.sSizeOCP_SharedParameter, ""),
            new System.Tuple<string, string>(ZallaNix.UIForm.PanelFields.sXFMRImpedance_SharedParameter, ""),
            new System.Tuple<string, string>(ZallaNix.UIForm.PanelFields.sXFMRXRRatio_SharedParameter, ""),
            new System.Tuple<string, string>(ZallaNix.UIForm.PanelFields.sXFMRkVA_SharedParameter, ""),
            new System.Tuple<string, string>(ZallaNix.UIForm.PanelFields.sXFMR_kFactor, ""),
            new System.Tuple<string, string>(ZallaNix.UIForm.PanelFields.sXFMRkFactor_SharedParameter, ""),
            new System.Tuple<string, string>(ZallaNix.UIForm.PanelFields.sSizeFrame_SharedParameter, ""),
            new System.Tuple<string, string>(ZallaNix.UIForm.PanelFields.sMainDisconnectType_SharedParameter, ""),
            new System.Tuple<string, string>(ZallaNix.UIForm.PanelFields.sSizeMainBreakerTrip_SharedParameter, ""),
            new System.Tuple<string, string>(ZallaNix.UIForm.PanelFields.sSizeMainBreakerFrame_SharedParameter, ""),
            new System.Tuple<string, string>(ZallaNix.UIForm.PanelFields.sUpstreamDescription_SharedParameter, ""),
            new System.Tuple<string, string>(ZallaNix.UIForm.PanelFields.sBusAmps_SharedParameter, ""),
        };
        /// <summary>
        /// All double defaults are zero except dAmbientTemp, which starts at 30.0.
        /// </summary>
        public static List<System.Tuple<string, double>> PanelInfoFeederDoubles = new List<System.Tuple<string, double>>()
        {
            new System.Tuple<string, double>("dFeederLength", 0.0),
            new System.Tuple<string, double>("dBuildingAngle", 0.0),
            new System.Tuple<string, double>("dVoltageDropIgnore", 0),
            new System.Tuple<string, double>("dVoltageDropInclude", 0),
            new System.Tuple<string, double>("dVoltageDropReset", 0.0),
            new System.Tuple<string, double>("dFeederMakeup", 0.0),
            new System.Tuple<string, double>("dLTDelayOCP", 0.0),
            new System.Tuple<string, double>("dSTPickupOCP", 0.0),
            new System.Tuple<string, double>("dSTDelayOCP", 0.0),
            new System.Tuple<string, double>("dBreakerInstOCP", 0.0),
            new System.Tuple<string, double>("dAmbientTemp", 30.0),
            new System.Tuple<string, double>("dCustomX1000", 0.0),
            new System.Tuple<string, double>("dCustomR1000", 0.0),
        };
        /// <summary>
        /// Int defaults mix plain literals, enum casts and
        /// FamilyOptions.iSharedParameter_StandardInput for each shared-parameter selector;
        /// iFeederLengthBasis and iSizeConductorOption start at -1 and iSizeOCP at 3.
        /// </summary>
        public static List<System.Tuple<string, int>> PanelInfoFeederInts = new List<System.Tuple<string, int>>()
        {
            new System.Tuple<string, int>("iFeederLengthBasis", -1),
            new System.Tuple<string, int>("iSizeOCP", 3),
            new System.Tuple<string, int>(ZallaNix.UIForm.PanelFields.iSizeOCP, 3),
            new System.Tuple<string, int>(ZallaNix.UIForm.PanelFields.iSizeOCP_SharedParameter, FamilyOptions.iSharedParameter_StandardInput),
            new System.Tuple<string, int>(ZallaNix.UIForm.PanelFields.iXFMRImpedance_SharedParameter, FamilyOptions.iSharedParameter_StandardInput),
            new System.Tuple<string, int>(ZallaNix.UIForm.PanelFields.iXFMRXRRatio_SharedParameter, FamilyOptions.iSharedParameter_StandardInput),
            new System.Tuple<string, int>(ZallaNix.UIForm.PanelFields.iXFMRkVA_SharedParameter, FamilyOptions.iSharedParameter_StandardInput),
            new System.Tuple<string, int>(ZallaNix.UIForm.PanelFields.iXFMRkFactor_SharedParameter, FamilyOptions.iSharedParameter_StandardInput),
            new System.Tuple<string, int>(ZallaNix.UIForm.PanelFields.iMainDisconnectType_SharedParameter, FamilyOptions.iSharedParameter_StandardInput),
            new System.Tuple<string, int>(ZallaNix.UIForm.PanelFields.iSizeMainBreakerTrip_SharedParameter, FamilyOptions.iSharedParameter_StandardInput),
            new System.Tuple<string, int>(ZallaNix.UIForm.PanelFields.iSizeMainBreakerFrame_SharedParameter, FamilyOptions.iSharedParameter_StandardInput),
            new System.Tuple<string, int>(ZallaNix.UIForm.PanelFields.iUpstreamDescription_SharedParameter, FamilyOptions.iSharedParameter_StandardInput),
            new System.Tuple<string, int>(ZallaNix.UIForm.PanelFields.iBusAmps_SharedParameter, FamilyOptions.iSharedParameter_StandardInput),
            new System.Tuple<string, int>("iSizeConductor", (int)FeederSizingSimple.Conductor.C1),
            new System.Tuple<string, int>("iSizeFrame", (int)FeederSizingSimple.Conductor.C1),
            new System.Tuple<string, int>(ZallaNix.UIForm.PanelFields.iSizeFrame_SharedParameter, FamilyOptions.iSharedParameter_StandardInput),
            new System.Tuple<string, int>("iSizeGround", (int)FeederSizingSimple.Conductor.C5),
            new System.Tuple<string, int>("iIG", (int)NeutralGroundIG.IG),
            new System.Tuple<string, int>("iSizeConduit", (int)FeederSizingSimple.Conductor.C1),
            new System.Tuple<string, int>("iSizeNeutral", (int)FeederSizingSimple.Conductor.C4),
            new System.Tuple<string, int>("iFeederMakeup", 1),
            new System.Tuple<string, int>("ixBreakerLeafOCP", 0),
            new System.Tuple<string, int>("ixLTDelayOCP", 0),
            new System.Tuple<string, int>("ixSTPickupOCP", 0),
            new System.Tuple<string, int>("iIxTOCP", 0),
            new System.Tuple<string, int>("ixSTDelayOCP", 0),
            new System.Tuple<string, int>("ixBreakerInstOCP", 0),
            new System.Tuple<string, int>("iAmbientTemp", 0),
            new System.Tuple<string, int>("iSizeConductorOption", -1),
            new System.Tuple<string, int>(OneLineDiagram.FeederIdFieldName.iFamily, OneLineDiagram.FeederIdFieldValue.iDefault),
            new System.Tuple<string, int>("ixFeederTagGroup", 0),
            new System.Tuple<string, int>("iCustomParallelRuns", 1),
            new System.Tuple<string, int>("iIxTOCPGroup", 1),
            new System.Tuple<string, int>("iConductorUpsized", 0),
        };
        #endregion
        #region "DeviceInfo"
        #region "NewFamilyTypeCheck"
        public partial class NewFamilyTypeCheck
        {
            /// <summary>
            /// Entry point: builds a checker that collects the family's type indices, then writes
            /// defaults for each type not yet marked configured.
            /// </summary>
            public static void CheckForNewTypes(Family f, DMElementInfo infoFamily)
            {
                var typeCheck = new NewFamilyTypeCheck(f, infoFamily);
                typeCheck.CheckForNewTypes();
            }
            /// <summary>
            /// Per-type indices read from infoFamily under each type's name key. Duplicates are
            /// possible and harmless, because the configured flag is set on the first visit.
            /// </summary>
            private List<int> ixFamilyTypeList { get; set; } = new List<int>();
            /// <summary>
            /// Collects type indices in one of two ways. The family manager path reads each
            /// FamilyType name and keeps only names that have a stored index. If that throws
            /// Revit's InvalidOperationException, the catch path walks the family's symbol ids
            /// instead.
            /// </summary>
            private NewFamilyTypeCheck(Family f, DMElementInfo infoFamily)
            {
                this.infoFamily = infoFamily;
                this.f = f;

                try
                {
                    // If the throw happens after some indices were added, the catch path appends
                    // to the same list rather than starting over.
                    foreach (FamilyType ft in f.Document.FamilyManager.Types)
                    { 
                        // DMFamily.TypeName gives the key under which this type's index is looked
                        // up in infoFamily.
                        var strTypeName = DMFamily.TypeName(ft.Name);
                        int ix;
                        // Types with no stored index are skipped, so on this path a type missing
                        // from infoFamily gets no defaults.
                        if (!infoFamily.TryGetInt(strTypeName, out ix))
                        {
                            continue;
                        }
                        ixFamilyTypeList.Add(ix);
                    }
                    // Records which path filled the list.
                    IsFamily = true;
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {

                    // Ids that do not resolve to a FamilySymbol are passed over.
                    foreach (var id in f.GetFamilySymbolIds())
                    {
                        var fs = f.Document.GetElement(id) as FamilySymbol;
                        if (fs != null)
                        {
                            var strTypeName = DMFamily.TypeName(fs.Name);
                            // Unlike the family manager path, GetInt is used here, so a symbol
                            // with no stored index still adds whatever GetInt returns for a
                            // missing key.
                            int ix =  infoFamily.GetInt(strTypeName); 
                            ixFamilyTypeList.Add(ix);
                        }
                    }
                    IsFamily = false;
                }
            }
            private bool IsFamily { get; set; }
            private DMElementInfo infoFamily { get; set; }
            private Family f { get; set; }
            /// <summary>
            /// Visits each collected index; bIsTypeConfigured is read with false as the fallback,
            /// so an index with no flag stored counts as new. Example: with list [3, 5, 3] and only
            /// 5 configured, defaults are written for 3 once, and the second 3 finds the flag
            /// already true.
            /// </summary>
            private void CheckForNewTypes()
            {
                foreach (int ixFamilyType in ixFamilyTypeList)
                {
                    var bIsTypeConfigured = infoFamily.GetBool(ixFamilyType, FamilyFields.bIsTypeConfigured, false);
                    if (!bIsTypeConfigured)
                    {
                        AddDefaultValues(ixFamilyType);
                    }
                }
            }
            /// <summary>
            /// Sets the configured flag, then writes every default group for that type index in a
            /// fixed order.
            /// </summary>
            private void AddDefaultValues(int ixFamilyType)
            {

                // Because the flag is written first, the type counts as configured even if a later
                // setter throws partway through.
                infoFamily.SetBool(ixFamilyType, FamilyFields.bIsTypeConfigured, true);

                Overrides(ixFamilyType);
                CircuitDescription(ixFamilyType);
                IsolatedGround(ixFamilyType);
                ShowOnOneLine(ixFamilyType);

                SingleLineGraphicAndType(ixFamilyType);
                SingleLineGraphicAndType2(ixFamilyType);
                FeederIdGraphicAndType(ixFamilyType);
                OcpGraphicAndType(ixFamilyType);
                DownstreamGraphicAndType(ixFamilyType);


                Fla(ixFamilyType);
                Mca(ixFamilyType);
                MOCP(ixFamilyType);
                OcpTrip(ixFamilyType);
                Conductor(ixFamilyType);

                MotorXR(ixFamilyType);
                MotorMultiplier(ixFamilyType);
                MotorXR(ixFamilyType);

                BusAmps(ixFamilyType);
                IGConductor(ixFamilyType);
                Ground(ixFamilyType);
                Neutral(ixFamilyType);

                UpstreamSuffix(ixFamilyType);
                DisconnectType(ixFamilyType);
                DisconnectTrip(ixFamilyType);
                DisconnectFrame(ixFamilyType);

                kVA(ixFamilyType);
                kFactor(ixFamilyType);
                Impedance(ixFamilyType);
                XR(ixFamilyType);

                UpstreamPrefix(ixFamilyType);
                UpstreamDescription(ixFamilyType);
            }
            /// <summary>
            /// The isolated-ground option for this type defaults to Conductor.
            /// </summary>
            private void IGConductor(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, DistributionEquipmentField.iIG, (int)NeutralGroundIG.Conductor);
            }
            /// <summary>
            /// Ground sizing defaults to the GES option with an empty custom size string.
            /// </summary>
            private void Ground(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, DistributionEquipmentField.iGround, (int)FeederSizingSimple.Ground.GES);
                infoFamily.SetString(ixFamilyType, DistributionEquipmentField.sGroundSize, "");
            }
            /// <summary>
            /// Neutral sizing defaults to AtOrLargerThan with an empty custom size.
            /// </summary>
            private void Neutral(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, DistributionEquipmentField.iNeutral, (int)FeederSizingSimple.Neutral.AtOrLargerThan);
                infoFamily.SetString(ixFamilyType, DistributionEquipmentField.sNeutralSize, "");
            }
            /// <summary>
            /// Suffix text is empty, and its shared-parameter selector is at StandardInput with no
            /// parameter name.
            /// </summary>
            private void UpstreamSuffix(int ixFamilyType)
            {
                infoFamily.SetString(ixFamilyType, FamilyFields.sDE_upstreamSuffix, "");
                infoFamily.SetInt(ixFamilyType, FamilyFields.iDE_upstreamSuffix_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetString(ixFamilyType, FamilyFields.sDE_upstreamSuffix_SharedParameter, "");
            }
            /// <summary>
            /// Disconnect type defaults to Fusible_TO, with standard input and no shared parameter
            /// name.
            /// </summary>
            private void DisconnectType(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, FamilyFields.iPanel_DisconnectType, (int)FamilyOptions.DisconnectTypeOption.Fusible_TO);
                infoFamily.SetInt(ixFamilyType, FamilyFields.iPanel_DisconnectType_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetString(ixFamilyType, FamilyFields.sPanel_DisconnectType_SharedParameter, "");
            }
            /// <summary>
            /// Trip setting defaults to OtherAmpacity, with the ampacity itself set to 100 and the
            /// shared-parameter fields at standard input with no name.
            /// </summary>
            private void DisconnectTrip(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, FamilyFields.iPanel_DisconnectTripSetting, (int)FamilyOptions.DisconnectTripOption.OtherAmpacity);
                infoFamily.SetInt(ixFamilyType, FamilyFields.iPanel_DisconnectTripAmpacity, 100);
                infoFamily.SetInt(ixFamilyType, FamilyFields.iPanel_DisconnectTrip_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetString(ixFamilyType, FamilyFields.sPanel_DisconnectTrip_SharedParameter, "");
            }
        }
        #endregion

        #endregion
    }
}
