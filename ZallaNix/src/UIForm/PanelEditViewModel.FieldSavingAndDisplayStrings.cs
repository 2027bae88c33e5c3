/*
 * Links the panel edit form to the stored data of the selected panels. SaveField writes one form
 * value to every editable selected panel inside a single Revit transaction group. For a "Varies"
 * value, it restores each panel's own starting value from InitPanelState_dict, keyed by element id
 * and save delegate. InitPanelState_Clear must create that dictionary before anything reads it or
 * adds to it. InitPanelState_Load loads panel info and family info for each panel, using the key
 * lists built here, and then runs the per-field init methods. Mcp_IsSharedParamMode reports
 * whether a field of the first selected panel is bound to a shared parameter, and Display_Strings
 * holds the fixed texts and choice lists the form shows.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.UIForm
{
    // Contains the UI binding mechanics for the PanelEdit UI
    public partial class PanelEditViewModel : PanelTreeListMultiViewModelBase
    {
        /// <summary>
        /// Returns true only when the mode integer stored for the field on the first selected panel
        /// equals that field's shared-parameter option. With several panels selected, only the
        /// first one decides the answer.
        /// </summary>
        internal bool Mcp_IsSharedParamMode(string fieldKey)
        {
            PanelListItem modelData = this.FirstSelectedPanelListItem;
            // With nothing selected there is no panel info to read, so no field counts as
            // shared-parameter bound.
            if (modelData == null) return false;
            PanelListItem.InfoClass classInfoPanel = modelData.InfoPanelClassObject;

            // Each case reads a separate mode key for its field, so one field can be bound to a
            // shared parameter while the others are not.
            switch (fieldKey)
            {
                case "upstreamDescription": return (classInfoPanel.GetInt(PanelFields.iUpstreamDescription_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter);
                case "busAmps": return (classInfoPanel.GetInt(PanelFields.iBusAmps_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter);
                case "mainDisconnectType": return (classInfoPanel.GetInt(PanelFields.iMainDisconnectType_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter);
                case "mainDisconnectTrip": return (classInfoPanel.GetInt(PanelFields.iSizeMainBreakerTrip_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter);
                case "mainDisconnectFrame": return (classInfoPanel.GetInt(PanelFields.iSizeMainBreakerFrame_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter);
                case "xfmrKva": return (classInfoPanel.GetInt(PanelFields.iXFMRkVA_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter);
                case "xfmrKFactor": return (classInfoPanel.GetInt(PanelFields.iXFMRkFactor_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter);
                case "ocpTrip": return (classInfoPanel.GetInt(PanelFields.iSizeOCP_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter);
                case "ocpFrame": return (classInfoPanel.GetInt(PanelFields.iSizeFrame_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter);
                case "ocpTrip2": return (classInfoPanel.GetInt(PanelFields.iSizeOCP_SharedParameter2) == FamilyOptions.iSharedParameter_UseParameter);
                case "ocpFrame2": return (classInfoPanel.GetInt(PanelFields.iSizeFrame_SharedParameter2) == FamilyOptions.iSharedParameter_UseParameter);
                case "xfmrImpedance": return (classInfoPanel.GetInt(PanelFields.iXFMRImpedance_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter);
                case "xfmrXR": return (classInfoPanel.GetInt(PanelFields.iXFMRXRRatio_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter);
                // This field compares against FamilyOptions.IntegerIndex.SharedParameter rather
                // than iSharedParameter_UseParameter. Keep the constant each case uses when adding
                // fields.
                case "displayOneLine": return (classInfoPanel.GetInt(PanelFields.iDisplayOneLine) == FamilyOptions.IntegerIndex.SharedParameter);
                // The isolated-ground keys are written as literals. They must match the "iIG" and
                // "iIG2" entries in dictPanelKeyList, or GetInt reads a field that was never
                // loaded.
                case "igConductor": return (classInfoPanel.GetInt("iIG") == Circuit.iIsoGround_SharedParameter);
                case "igConductor2": return (classInfoPanel.GetInt("iIG2") == Circuit.iIsoGround_SharedParameter);
            }

            // An unknown field key falls through to false, so a misspelled key reads as "not
            // shared parameter" and raises no error.
            return false;
        }

        /// <summary>
        /// Writes one value from the form to every selected panel. savefunc is the field-specific
        /// writer, and it is also the key used to look up each panel's starting value when the form
        /// shows "Varies".
        /// </summary>
        private void SaveField(Action<PanelListItem, string> savefunc, string value)
        {
            // While IgnoreSave_UpdatingField is set, nothing is written. A null value is also
            // ignored, so the early returns skip the transaction group entirely.
            if (IgnoreSave_UpdatingField) return;
            if (value == null) return;

            // The inner transaction is assimilated into this group, so the whole multi-panel edit
            // appears as one undo entry named after DeviceNameLabel.
            using (TransactionGroup tg = new TransactionGroup(doc, "Panel Edit:" + DeviceNameLabel))
            {
                try
                {
                    // If Revit refuses to start the group, the edit is dropped silently and no
                    // panel changes.
                    tg.Start();
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    // Returning here leaves the using block, which disposes a group that never
                    // started, so nothing is rolled back or kept.
                    return;
                }
                using (Transaction t = new Transaction(doc, "Panel Edit: " + DeviceNameLabel))
                {
                    try
                    {
                        // A failure here happens after the group has started. The early return
                        // disposes the started group, and Revit rolls it back rather than
                        // assimilating it.
                        t.Start();
                    }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                    {
                        return;
                    }
                    foreach (var PLI in SelectedPanels)
                    {
                        // Panels that fail IsEditable are skipped and get no timestamp. The other
                        // panels are still written in the same transaction.
                        if (!PLI.fi.IsEditable()) continue;

                        // A concrete value is written unchanged to every editable panel, for
                        // example "225" for bus amps on all three selected panels.
                        if (value != EditMultiUtil.Varies)
                        {
                            savefunc(PLI, value);
                            PLI.fi.SetModifiedTimeStamp();
                        }
                        // "Varies" means the selected panels held different values when loaded.
                        // Each panel gets back its own recorded starting value, for example 100
                        // and 225 for two panels. A panel with no recorded value gets "" passed to
                        // savefunc.
                        if (value == EditMultiUtil.Varies)
                        {
                            savefunc(PLI, InitPanelState_Value(PLI.fi, savefunc));
                            PLI.fi.SetModifiedTimeStamp();
                        }
                    }
                    // The commit must come before Assimilate, because the group can only merge
                    // transactions that are already committed.
                    t.Commit();
                }
                tg.Assimilate();

                // Runs only on the success path. Every early return above skips it.
                ClearFirstSelectedPanelInfo();
            }
        }

        /// <summary>
        /// Writes a built-in parameter, skipping it when the instance lacks the parameter or it is
        /// read-only. A null value clears it to "" for text and 0 for numbers.
        /// </summary>
        private void SaveParameterValue(FamilyInstance panel, object objValue, BuiltInParameter pName, bool bIsString)
        {
            Parameter p = panel.get_Parameter(pName);
            if (p != null && p.IsReadOnly == false)
            {
                if (objValue != null)
                {
                    if (bIsString)
                    {
                        // Text parameters receive objValue.ToString(), so any object type is
                        // accepted for text.
                        p.Set(objValue.ToString());
                    }
                    else
                    {
                        // Numeric values are converted with the atof extension before being
                        // written.
                        p.Set(objValue.atof());
                    }
                }
                else
                {
                    if (bIsString)
                    {
                        p.Set("");
                    }
                    else
                    {
                        p.Set(0);
                    }
                }
            }
        }

        /// <summary>
        /// Reads a built-in parameter back as a string and returns "" both when the parameter is
        /// missing and when it has no value. Callers cannot tell those two cases apart.
        /// </summary>
        private string LoadParameterValue(FamilyInstance panel, BuiltInParameter pName, bool bIsString)
        {
            Parameter p = panel.get_Parameter(pName);
            if (p != null)
            {
                if (p.HasValue)
                {
                    if (bIsString)
                    {
                        return p.AsString();
                    }
                    else
                    {
                        // AsDouble returns the value in Revit's internal units, and ToString()
                        // formats it with the current culture, so the decimal separator depends on
                        // the machine's locale.
                        return p.AsDouble().ToString();
                    }
                }
                else
                    return "";
            }
            else
                return "";
        }

        /// <summary>
        /// Maps element id to save delegate to starting value string. Delegate keys compare by
        /// target and method, so a new delegate for the same instance method finds the same entry.
        /// It stays null until InitPanelState_Clear runs.
        /// </summary>
        private IDictionary<ElementId, IDictionary<Action<PanelListItem, string>, string>> InitPanelState_dict{get;set;}
        /// <summary>
        /// For each selected panel, this loads the panel info and family info, then runs every
        /// per-field init method. The init methods run only after both loads for that same panel
        /// are done.
        /// </summary>
        private void InitPanelState_Load()
        {
            foreach (PanelListItem pli in SelectedPanels)
            {
                // Panel fields are loaded by name and type from the list built by
                // dictPanelKeyList.
                pli.GetInfoPanel(dictPanelKeyList);
                // Copies the family key list so this panel's type-specific keys can be added
                // without affecting the other panels in the loop.
                Dictionary<string, Type> dictFamilyKeyList_Temp = new Dictionary<string, Type>(dictFamilyKeyList);
                // Reads the panel's family type index from the family info, using the key
                // DMFamily.TypeName derives from the symbol name.
                int ixType = ElementInfo.GetFamilyInfo(pli.fi).GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
                // The type-name key is added before prefixing, so it also gets the type index
                // prefix on the next line.
                dictFamilyKeyList_Temp.Add(DMFamily.TypeName(pli.fi.Symbol.Name), typeof(int));
                // Every key becomes "index::key". For example, with ixType 3,
                // "iPanel_DisconnectType" becomes "3::iPanel_DisconnectType". This way family
                // fields are read per family type.
                dictFamilyKeyList_Temp = UpdateTypeKeyListForixFamilyType(dictFamilyKeyList_Temp, pli, ixType);
                // Added after prefixing, so "iDeviceType" is the only key in this load without a
                // type prefix.
                dictFamilyKeyList_Temp.Add("iDeviceType", typeof(int));
                pli.GetInfoFamily(dictFamilyKeyList_Temp);
                dictFamilyKeyList_Temp.Add(DMFamily.TypeName(pli.fi.Symbol.Name), typeof(int));
                
                // Some init methods take the list item and others only the FamilyInstance. Keep
                // each signature as it is.
                DeviceNameInitValue(pli); BusAmpsInitValue(pli); UpstreamDescriptionIsCustomInitValue(pli); UpstreamDescriptionInitValue(pli); MountingInitValue(pli.fi); EnclosureInitValue(pli.fi);
                MainDisconnectTypeInitValue(pli); MainDisconnectAmpsTripInitValue(pli); MainDisconnectAmpsFrameInitValue(pli);
                XFMRkVAInitValue(pli); XFMRkFactorInitValue(pli); XFMRkFactorCustomTextInitValue(pli);
                DisplayVDInitValue(pli); DisplayFaultInitValue(pli);

                OCPTripInitValue(pli); OCPFrameInitValue(pli); OCPTrip2InitValue(pli); OCPFrame2InitValue(pli);
                ConductorAmpsInitValue(pli); CustomFeederTextInitValue(pli.fi); CustomXTextInitValue(pli.fi); CustomRTextInitValue(pli.fi);
                SizeNeutralInitValue(pli); SizeGroundInitValue(pli); IGInitValue(pli); SizeConduitInitValue(pli); AmbientTempInitValue(pli); AmbientTempCustomInitValue(pli);
                FeederLengthInitValue(pli); FeederLengthCustomInitValue(pli);
                BuildingAngleInitValue(pli);
                FeederMakeupInitValue(pli);
                FeederMakeupCustomInitValue(pli);
                FeederDistanceMethodInitValue(pli);
                CircuitDistanceMethodInitValue(pli);
                CircuitBuildingAngleInitValue(pli);
                CircuitMakeupInitValue(pli);
                CircuitMakeupCustomInitValue(pli);
                CircuitMakeupEachDeviceInitValue(pli);

                // These calls cover the one-line display, fault current, transformer impedance and
                // X/R ratio, and AIC rating, each with its text or custom variant.
                DisplayOneLineInitValue(pli);
                FaultInitValue(pli);
                FaultTextInitValue(pli);
                FaultXRRatioInitValue(pli);
                XFMRImpedanceInitValue(pli);
                XFMRXRRatioInitValue(pli);
                XFMRImpedanceTextInitValue(pli);
                XFMRXRRatioTextInitValue(pli);
                AICRatingInitValue(pli);

                // The arc-flash init methods are grouped here. Most numeric fields have a paired
                // text variant, for example depth, gap and working distance.
                ArcCalcFaultInitValue(pli);
                ArcEnclosureSizeInitValue(pli);
                ArcElectrodeConfigurationInitValue(pli);
                ArcEnclosureWidthInitValue(pli);
                ArcEnclosureHeightInitValue(pli);
                ArcEnclosureDepthInitValue(pli);
                ArcEnclosureDepthTextInitValue(pli);
                ArcGapInitValue(pli);
                ArcGapTextInitValue(pli);
                ArcWorkingDistInitValue(pli);
                ArcWorkingDistTextInitValue(pli);
                ArcCalcManuallyInitValue(pli);
                ArcTime100InitValue(pli);
                ArcTime85InitValue(pli);

                // Family and type pairs for the one-line symbol, the upstream protective devices,
                // the protective device and the feeder id symbols. The first and second sets are
                // listed separately.
                OneLineFamilyInitValue(pli);
                OneLineTypeInitValue(pli);
                UpstreamOcpFamilyInitValue(pli);
                UpstreamOcpTypeInitValue(pli);
                UpstreamOcpFamily2InitValue(pli);
                UpstreamOcpType2InitValue(pli);
                OcpFamilyInitValue(pli);
                OcpTypeInitValue(pli);
                FeederIdFamilyInitValue(pli);
                FeederIdTypeInitValue(pli);
                FeederIdFamily2InitValue(pli);
                FeederIdType2InitValue(pli);

                // The second feeder set mirrors the first one above, with the 2 suffix on every
                // method.
                ConductorAmps2InitValue(pli);
                CustomFeeder2TextInitValue(pli.fi); CustomX2TextInitValue(pli.fi); CustomR2TextInitValue(pli.fi);
                SizeNeutral2InitValue(pli); SizeGround2InitValue(pli); IG2InitValue(pli); SizeConduit2InitValue(pli); AmbientTemp2InitValue(pli); AmbientTemp2CustomInitValue(pli);
                FeederLength2InitValue(pli); FeederLength2CustomInitValue(pli);
                BuildingAngle2InitValue(pli);
                FeederMakeup2InitValue(pli);
                FeederMakeup2CustomInitValue(pli);

                // Custom conduit size, parallel runs and feeder id texts for both feeder sets,
                // followed by the conduit run id and the schedule header and footer note texts.
                CustomConduitSizeInitValue(pli); CustomParallelRunsTextInitValue(pli); CustomFeederIdTextInitValue(pli);
                CustomConduitSize2InitValue(pli); CustomParallelRuns2TextInitValue(pli); CustomFeederId2TextInitValue(pli);
                ConduitRunIdTextInitValue(pli);
                PanelScheduleHeaderNoteTextInitValue(pli);
                PanelScheduleFooterNoteTextInitValue(pli);
            }
        }

        /// <summary>
        /// Replaces the map with an empty one, dropping every recorded starting value. It must run
        /// before InitPanelState_Add or InitPanelState_Value, which dereference the map.
        /// </summary>
        private void InitPanelState_Clear()
        {
            InitPanelState_dict = new Dictionary<ElementId, IDictionary<Action<PanelListItem, string>, string>>();
        }

        /// <summary>
        /// Creates the inner map for a panel the first time that panel is seen. A second add for
        /// the same panel and delegate overwrites the first, so the last value wins.
        /// </summary>
        private void InitPanelState_Add(FamilyInstance fi, Action<PanelListItem, string> savefunc, string value)
        {
            if (!InitPanelState_dict.ContainsKey(fi.Id))
            {
                InitPanelState_dict[fi.Id] = new Dictionary<Action<PanelListItem, string>, string>();
            }
            InitPanelState_dict[fi.Id][savefunc] = value;
        }
        /// <summary>
        /// Returns the recorded starting value, or "" when the panel or the delegate was never
        /// recorded. SaveField passes that "" to savefunc as is.
        /// </summary>
        private string InitPanelState_Value(FamilyInstance fi, Action<PanelListItem, string> savefunc)
        {
            if (InitPanelState_dict.ContainsKey(fi.Id))
            {
                if (InitPanelState_dict[fi.Id].ContainsKey(savefunc))
                {
                    return InitPanelState_dict[fi.Id][savefunc];
                }
            }
            return "";
        }

        /// <summary>
        /// Builds a new name-to-type map on each get, listing the panel info fields to load.
        /// Callers can change the result without affecting later reads.
        /// </summary>
        private Dictionary<string, Type> dictPanelKeyList
        {
            get
            {
                Dictionary<string, Type> dictPanelKeyList = new Dictionary<string, Type>();
                // Indexer assignment is used throughout, so a key listed twice, such as
                // "iSizeOCP2", is overwritten with the same type instead of throwing as Add would.
                dictPanelKeyList["bUpstreamDescription"] = typeof(bool);
                dictPanelKeyList["sUpstreamDescription"] = typeof(string);
                dictPanelKeyList[PanelFields.iUpstreamDescription_SharedParameter] = typeof(int);
                dictPanelKeyList[PanelFields.sUpstreamDescription_SharedParameter] = typeof(string);
                dictPanelKeyList[PanelFields.iBusAmps_SharedParameter] = typeof(int);
                dictPanelKeyList[PanelFields.sBusAmps_SharedParameter] = typeof(string);

                dictPanelKeyList["iMainDisconnectType"] = typeof(int);
                dictPanelKeyList["iSizeMainBreakerTrip"] = typeof(int);
                dictPanelKeyList["sxWireAmpacityMainBreakerTrip"] = typeof(string);
                dictPanelKeyList["iSizeMainBreakerFrame"] = typeof(int);
                dictPanelKeyList["sxWireAmpacityMainBreakerFrame"] = typeof(string);
                dictPanelKeyList["bDisplayVD"] = typeof(bool);
                dictPanelKeyList["bDisplayFault"] = typeof(bool);

                // PanelFields constants and string literals both appear as keys. Entries that
                // resolve to the same string collapse into one entry.
                dictPanelKeyList[PanelFields.iSizeOCP] = typeof(int);
                dictPanelKeyList[PanelFields.iSizeOCP_SharedParameter] = typeof(int);
                dictPanelKeyList[PanelFields.sSizeOCP_SharedParameter] = typeof(string);
                dictPanelKeyList["sxWireAmpacityOCP"] = typeof(string);
                dictPanelKeyList[PanelFields.iSizeFrame] = typeof(int);
                dictPanelKeyList[PanelFields.iSizeFrame_SharedParameter] = typeof(int);
                dictPanelKeyList[PanelFields.sSizeFrame_SharedParameter] = typeof(string);
                dictPanelKeyList["sxWireAmpacityFrame"] = typeof(string);

                dictPanelKeyList[PanelFields.iSizeOCP2] = typeof(int);
                dictPanelKeyList[PanelFields.iSizeOCP_SharedParameter2] = typeof(int);
                dictPanelKeyList[PanelFields.sSizeOCP_SharedParameter2] = typeof(string);
                dictPanelKeyList["sxWireAmpacityOCP2"] = typeof(string);
                dictPanelKeyList[PanelFields.iSizeFrame2] = typeof(int);
                dictPanelKeyList[PanelFields.iSizeFrame_SharedParameter2] = typeof(int);
                dictPanelKeyList[PanelFields.sSizeFrame_SharedParameter2] = typeof(string);
                dictPanelKeyList["sxWireAmpacityFrame2"] = typeof(string);

                // Keys without a 2 suffix belong to the first feeder, and the matching keys with a
                // 2 suffix further down belong to the second feeder.
                dictPanelKeyList["iSizeConductor"] = typeof(int);
                dictPanelKeyList["iSizeConductorOption"] = typeof(int);
                dictPanelKeyList["sxWireAmpacityConductor"] = typeof(string);
                dictPanelKeyList["sCustomFeeder"] = typeof(string);
                dictPanelKeyList["dCustomX1000"] = typeof(double);
                dictPanelKeyList["dCustomR1000"] = typeof(double);
                dictPanelKeyList["iSizeNeutral"] = typeof(int);
                dictPanelKeyList["sxWireSizeNeutral"] = typeof(string);
                dictPanelKeyList["iSizeGround"] = typeof(int);
                dictPanelKeyList["sxWireSizeGround"] = typeof(string);
                dictPanelKeyList["iIG"] = typeof(int);
                dictPanelKeyList["bIG"] = typeof(bool);
                dictPanelKeyList[PanelFields.sIG_SharedParameter] = typeof(string);
                dictPanelKeyList["iSizeConduit"] = typeof(int);
                dictPanelKeyList["sxConduitSize"] = typeof(string);
                dictPanelKeyList["iAmbientTemp"] = typeof(int);
                dictPanelKeyList["dAmbientTemp"] = typeof(double);
                dictPanelKeyList["iFeederLengthBasis"] = typeof(int);
                dictPanelKeyList["dFeederLength"] = typeof(double);
                dictPanelKeyList["dBuildingAngle"] = typeof(double);
                dictPanelKeyList["iFeederMakeup"] = typeof(int);
                dictPanelKeyList["dFeederMakeup"] = typeof(double);
                dictPanelKeyList["iFeederDistanceMethod"] = typeof(int);
                dictPanelKeyList["iCircuitDistanceMethod"] = typeof(int);
                dictPanelKeyList["dCircuitBuildingAngle"] = typeof(double);
                dictPanelKeyList["iCircuitMakeup"] = typeof(int);
                dictPanelKeyList["dCircuitMakeup"] = typeof(double);
                dictPanelKeyList["iCircuitMakeupEachDevice"] = typeof(int);
                dictPanelKeyList["bDisplayOneLine"] = typeof(bool);
                dictPanelKeyList[PanelFields.iDisplayOneLine] = typeof(int);
                dictPanelKeyList[PanelFields.sDisplayOneLine_SharedParameter] = typeof(string);
                dictPanelKeyList["dFaultWithMotor"] = typeof(double);
                dictPanelKeyList["bFault"] = typeof(bool);
                dictPanelKeyList["dFault"] = typeof(double);
                dictPanelKeyList["dFaultXRRatio"] = typeof(double);
                dictPanelKeyList["dMotorX"] = typeof(double);
                dictPanelKeyList["dMotorR"] = typeof(double);
                dictPanelKeyList["dMotorXDownstream"] = typeof(double);
                dictPanelKeyList["dMotorRDownstream"] = typeof(double);
                dictPanelKeyList["bXFMRImpedance"] = typeof(bool);
                dictPanelKeyList["dXFMRImpedance"] = typeof(double);
                dictPanelKeyList["bXFMRXRRatio"] = typeof(bool);
                dictPanelKeyList["dXFMRXRRatio"] = typeof(double);
                dictPanelKeyList["bArcCalcFault"] = typeof(bool);
                dictPanelKeyList["iArcElectrodeConfiguration"] = typeof(int);
                dictPanelKeyList["iArcEnclosureSize"] = typeof(int);
                dictPanelKeyList["dArcEnclosureWidth"] = typeof(double);
                dictPanelKeyList["dArcEnclosureHeight"] = typeof(double);
                dictPanelKeyList["iArcEnclosureDepth"] = typeof(int);
                dictPanelKeyList["dArcEnclosureDepth"] = typeof(double);
                dictPanelKeyList["iArcGap"] = typeof(int);
                dictPanelKeyList["dArcGap"] = typeof(double);
                dictPanelKeyList["iArcWorkingDist"] = typeof(int);
                dictPanelKeyList["dArcWorkingDist"] = typeof(double);
                dictPanelKeyList["dArcCurrent100"] = typeof(double);
                dictPanelKeyList["dArcCurrent85"] = typeof(double);
                dictPanelKeyList["bArcCalcManually"] = typeof(bool);
                dictPanelKeyList["dArcTime100"] = typeof(double);
                dictPanelKeyList["sLeeBasis"] = typeof(string);
                dictPanelKeyList["dArcTime85"] = typeof(double);
                dictPanelKeyList["dArcIncidentEnergy100"] = typeof(double);
                dictPanelKeyList["dArcIncidentEnergy85"] = typeof(double);
                dictPanelKeyList["dArcFPBDistance"] = typeof(double);
                dictPanelKeyList["bCustomOneLineFamily"] = typeof(bool);
                dictPanelKeyList["sCustomOneLineFamily"] = typeof(string);
                dictPanelKeyList["sCustomOneLineType"] = typeof(string);
                dictPanelKeyList["bCustomUpstreamOCPFamily"] = typeof(bool);
                dictPanelKeyList["sCustomUpstreamOCPFamily"] = typeof(string);
                dictPanelKeyList["sCustomUpstreamOCPType"] = typeof(string);
                dictPanelKeyList["bCustomUpstreamOCPFamily2"] = typeof(bool);
                dictPanelKeyList["sCustomUpstreamOCPFamily2"] = typeof(string);
                dictPanelKeyList["sCustomUpstreamOCPType2"] = typeof(string);
                dictPanelKeyList["bCustomOCPFamily"] = typeof(bool);
                dictPanelKeyList["sCustomOCPFamily"] = typeof(string);
                dictPanelKeyList["sCustomOCPType"] = typeof(string);
                dictPanelKeyList["iFeederIdFamily"] = typeof(int);
                dictPanelKeyList["sFeederIdFamily"] = typeof(string);
                dictPanelKeyList["sFeederIdType"] = typeof(string);
                dictPanelKeyList["iFeederIdFamily2"] = typeof(int);
                dictPanelKeyList["sFeederIdFamily2"] = typeof(string);
                dictPanelKeyList["sFeederIdType2"] = typeof(string);
                dictPanelKeyList["iSizeOCP2"] = typeof(int);
                dictPanelKeyList["sxWireAmpacityOCP2"] = typeof(string);
                dictPanelKeyList["iSizeFrame2"] = typeof(int);
                dictPanelKeyList["sxWireAmpacityFrame2"] = typeof(string);

                dictPanelKeyList["iSizeOCP2"] = typeof(int);
                dictPanelKeyList["sxWireAmpacityOCP2"] = typeof(string);
                dictPanelKeyList["iSizeFrame2"] = typeof(int);
                dictPanelKeyList["sxWireAmpacityFrame2"] = typeof(string);

                // The second feeder set repeats the first feeder's keys with a 2 suffix, using the
                // same types.
                dictPanelKeyList["iSizeConductor2"] = typeof(int);
                dictPanelKeyList["iSizeConductorOption2"] = typeof(int);
                dictPanelKeyList["sxWireAmpacityConductor2"] = typeof(string);
                dictPanelKeyList["sCustomFeeder2"] = typeof(string);
                dictPanelKeyList["dCustomX10002"] = typeof(double);
                dictPanelKeyList["dCustomR10002"] = typeof(double);
                dictPanelKeyList["iSizeNeutral2"] = typeof(int);
                dictPanelKeyList["sxWireSizeNeutral2"] = typeof(string);
                dictPanelKeyList["iSizeGround2"] = typeof(int);
                dictPanelKeyList["sxWireSizeGround2"] = typeof(string);
                dictPanelKeyList["iIG2"] = typeof(int);
                dictPanelKeyList["bIG2"] = typeof(bool);
                dictPanelKeyList[PanelFields.sIG2_SharedParameter] = typeof(string);
                dictPanelKeyList["iSizeConduit2"] = typeof(int);
                dictPanelKeyList["sxConduitSize2"] = typeof(string);
                dictPanelKeyList["iAmbientTemp2"] = typeof(int);
                dictPanelKeyList["dAmbientTemp2"] = typeof(double);
                dictPanelKeyList["iFeederLengthBasis2"] = typeof(int);
                dictPanelKeyList["dFeederLength2"] = typeof(double);
                dictPanelKeyList["dBuildingAngle2"] = typeof(double);
                dictPanelKeyList["iFeederMakeup2"] = typeof(int);
                dictPanelKeyList["dFeederMakeup2"] = typeof(double);
                dictPanelKeyList["iFeederDistanceMethod2"] = typeof(int);
                dictPanelKeyList["iCircuitDistanceMethod2"] = typeof(int);
                dictPanelKeyList["dCircuitBuildingAngle2"] = typeof(double);
                dictPanelKeyList["iCircuitMakeup2"] = typeof(int);
                dictPanelKeyList["dCircuitMakeup2"] = typeof(double);
                dictPanelKeyList["iCircuitMakeupEachDevice2"] = typeof(int);
                dictPanelKeyList["sxCustomConduitSize"] = typeof(string);
                dictPanelKeyList["sxCustomConduitSize2"] = typeof(string);
                dictPanelKeyList["iCustomParallelRuns"] = typeof(int);
                dictPanelKeyList["iCustomParallelRuns2"] = typeof(int);
                dictPanelKeyList["sCustomFeederId"] = typeof(string);
                dictPanelKeyList["sCustomFeederId2"] = typeof(string);
                dictPanelKeyList["sConduitRunId"] = typeof(string);
                dictPanelKeyList["sConduitRunId2"] = typeof(string);
                dictPanelKeyList["iConductorUpsized"] = typeof(int);
                dictPanelKeyList["iConductorUpsized2"] = typeof(int);
                dictPanelKeyList["iXFMR_kFactor"] = typeof(int);
                dictPanelKeyList["sXFMR_kFactor"] = typeof(string);
                dictPanelKeyList["iXFMRkFactor_SharedParameter"] = typeof(int);
                dictPanelKeyList["sXFMRkFactor_SharedParameter"] = typeof(string);

                // Each feeder field from the ElementInfo lists is added under its own name and
                // with a "2" suffix for the second feeder. For example, item "bX" adds "bX" and
                // "bX2" as bool.
                foreach (var item in ElementInfo.PanelInfoFeederBools)
                {
                    // The ContainsKey checks keep any type already set explicitly above. The loops
                    // only add names that are missing.
                    if (!dictPanelKeyList.ContainsKey(item.Item1))
                    {
                        dictPanelKeyList[item.Item1] = typeof(bool);
                    }
                    if (!dictPanelKeyList.ContainsKey(item.Item1 + "2"))
                    {
                        dictPanelKeyList[item.Item1 + "2"] = typeof(bool);
                    }
                }
                foreach (var item in ElementInfo.PanelInfoFeederStrings)
                {
                    if (!dictPanelKeyList.ContainsKey(item.Item1))
                    {
                        dictPanelKeyList[item.Item1] = typeof(string);
                    }
                    if (!dictPanelKeyList.ContainsKey(item.Item1 + "2"))
                    {
                        dictPanelKeyList[item.Item1 + "2"] = typeof(string);
                    }
                }
                foreach (var item in ElementInfo.PanelInfoFeederDoubles)
                {
                    if (!dictPanelKeyList.ContainsKey(item.Item1))
                    {
                        dictPanelKeyList[item.Item1] = typeof(double);
                    }
                    if (!dictPanelKeyList.ContainsKey(item.Item1 + "2"))
                    {
                        dictPanelKeyList[item.Item1 + "2"] = typeof(double);
                    }
                }
                foreach (var item in ElementInfo.PanelInfoFeederInts)
                {
                    if (!dictPanelKeyList.ContainsKey(item.Item1))
                    {
                        dictPanelKeyList[item.Item1] = typeof(int);
                    }
                    if (!dictPanelKeyList.ContainsKey(item.Item1 + "2"))
                    {
                        dictPanelKeyList[item.Item1 + "2"] = typeof(int);
                    }
                }

                return dictPanelKeyList;
            }
        }
        /// <summary>
        /// Returns a new map whose keys carry the family type index as a prefix, with types
        /// unchanged. For example, index 2 turns "sFeederIdType" into "2::sFeederIdType".
        /// </summary>
        private Dictionary<string, Type> UpdateTypeKeyListForixFamilyType(Dictionary<string, Type> dict, PanelListItem pli, int ixFamilyType)
        {
            var dictUpdate = new Dictionary<string, Type>();
            foreach (var item in dict)
            {
                dictUpdate[ixFamilyType.ToString() + "::" + item.Key] = item.Value;
            }
            return dictUpdate;
        }
        /// <summary>
        /// Builds a new map on each get listing the family-level fields. InitPanelState_Load copies
        /// it and prefixes every key with the panel's family type index before loading.
        /// </summary>
        private Dictionary<string, Type> dictFamilyKeyList
        {
            get
            {
                Dictionary<string, Type> dictFamilyKeyList = new Dictionary<string, Type>();
                dictFamilyKeyList["iPanel_DisconnectType"] = typeof(int);
                dictFamilyKeyList[ElementInfo.FamilyFields.iPanel_DisconnectType_SharedParameter] = typeof(int);
                dictFamilyKeyList[ElementInfo.FamilyFields.sPanel_DisconnectType_SharedParameter] = typeof(string);
                dictFamilyKeyList["iPanel_DisconnectTripSetting"] = typeof(int);
                dictFamilyKeyList["iPanel_DisconnectTripAmpacity"] = typeof(int);
                dictFamilyKeyList[ElementInfo.FamilyFields.iPanel_DisconnectTrip_SharedParameter] = typeof(int);
                dictFamilyKeyList[ElementInfo.FamilyFields.sPanel_DisconnectTrip_SharedParameter] = typeof(string);
                dictFamilyKeyList["iPanel_DisconnectFrameSetting"] = typeof(int);
                dictFamilyKeyList["iPanel_DisconnectFrameAmpacity"] = typeof(int);
                dictFamilyKeyList[ElementInfo.FamilyFields.iPanel_DisconnectFrame_SharedParameter] = typeof(int);
                dictFamilyKeyList[ElementInfo.FamilyFields.sPanel_DisconnectFrame_SharedParameter] = typeof(string);
                dictFamilyKeyList[OneLineDiagram.OCPFieldName.sFamily] = typeof(string);
                dictFamilyKeyList[OneLineDiagram.OCPFieldName.sType] = typeof(string);
                dictFamilyKeyList[OneLineDiagram.DownstreamOCPFieldName.iFamily] = typeof(int);
                dictFamilyKeyList[OneLineDiagram.DownstreamOCPFieldName.sFamily] = typeof(string);
                dictFamilyKeyList[OneLineDiagram.DownstreamOCPFieldName.sType] = typeof(string);
                dictFamilyKeyList["iFeederIdFamily"] = typeof(int);
                dictFamilyKeyList["sFeederIdFamily"] = typeof(string);
                dictFamilyKeyList["sFeederIdType"] = typeof(string);

                // The show-on-one-line field is read from the family with the same type-index
                // prefix as the rest of this list.
                dictFamilyKeyList[ElementInfo.FamilyFields.iShowOnOneLine] = typeof(int);
                return dictFamilyKeyList;
            }
        }

        /// <summary>
        /// Bundles a list of group names with two delegates: one maps a string to a group name, and
        /// the other returns the OneLine graphics for a string.
        /// </summary>
        private sealed class GraphicGroupSet
        {
            public List<string> GroupNames;
            public Func<string, string> GroupNameForFamily;
            public Func<string, List<OneLineDiagram.FeederGraphics.OneLine>> GraphicsInGroup;
        }

        /// <summary>
        /// Fixed display texts and choice lists for the panel edit form. Each list property builds
        /// a new list on every get, so a caller can change its copy without affecting other
        /// callers.
        /// </summary>
        public class Display_Strings
        {
            public static string sUseUpstreamOCP { get => "Use upstream distribution equipment graphic"; }
            public static string sUseProjectOneLineGraphic { get => "Use project options setting"; }
            public static string sUseDefaultFeederGroup { get => "Feeder group default"; }
            public static string Controlled_By_Revit { get => "Controlled by Revit"; }
            public static string Custom { get => "Custom"; }
            public static string Yes { get => "Yes"; }
            public static string Yes_AlreadyInserted { get => "Yes (Already inserted)"; }
            public static string InsertedOnOneLine { get => OneLineDiagram.InsertedOnDiagramPlaceholder; }
            public static string No { get => "No"; }
            public static string Default { get => "Default"; }
            public static string FIXEDSTR { get => "Fixed"; }
            public static string CALCSTR { get => "Calculated"; }
            /// <summary>
            /// Bus sizes in amps are kept as display strings, with "Custom" last so the form can
            /// offer a free value.
            /// </summary>
            public static List<string> sBusAmpsList { get => new List<string> { "60", "100", "125", "150", "200", "225", "250", "300", "400", "600", "800", "1000", "1200", "1600", "2000", "2500", "3000", "3200", "4000", "5000", "6000", "Custom" }; }
            /// <summary>
            /// Same as sBusAmpsList, with the shared-parameter choice inserted just before
            /// "Custom".
            /// </summary>
            public static List<string> sBusAmpsList_withSharedParameters { get => new List<string> { "60", "100", "125", "150", "200", "225", "250", "300", "400", "600", "800", "1000", "1200", "1600", "2000", "2500", "3000", "3200", "4000", "5000", "6000", FamilyOptions.sSharedParameter_UseParameter, "Custom" }; }
            /// <summary>
            /// AIC ratings include thousands separators because they are display text. A numeric
            /// value has to be parsed from them.
            /// </summary>
            public static List<string> sAICRatingList { get => new List<string> { "10,000", "14,000", "18,000", "20,000", "22,000", "25,000", "30,000", "35,000", "42,000", "50,000", "65,000", "100,000", "125,000", "200,000", "300,000", "Custom" }; }

            /// <summary>
            /// Main trip and main frame currently show the same text, "Same as bus size".
            /// </summary>
            public static string sMainTripBusAmps { get => "Same as bus size"; }
            public static string sMainFrameBusAmps { get => "Same as bus size"; }
            /// <summary>
            /// These texts name the automatic sizing choices for the upstream protective device and
            /// frame, and depend on whether the equipment is a panel, a transformer or both.
            /// </summary>
            public static string sUpstreamOCPPanelAutomatic_XFMRLugs { get => "Same as main disconnect or bus size / none if lugs"; }
            public static string sUpstreamOCPPanelAutomatic_XFMRBreaker { get => "Same as main disconnect or bus size / breaker if lugs"; }
            public static string sUpstreamOCPXFMRAutomatic { get => "Size to match kVA"; }
            public static string sUpstreamOCPNone { get => "Lugs or N/A"; }
            public static string sFrameAmpsPanelAutomatic { get => "Same as main disconnect or bus size"; }
            public static string sFrameAmpsXFMRAutomatic { get => "Size to match kVA"; }
            public static string sFrameAmpsXFMRAndPanelAutomatic { get => "Same as main disconnect or bus size / Size to match kVA"; }
            public static string sFrameAmpsNone { get => "None"; }

            /// <summary>
            /// Neutral, ground and conduit choices each end with a "None" option. Ground and
            /// conduit also start with an automatic option.
            /// </summary>
            public static string sNeutralSameAsPhase { get => "Same as phase"; }
            public static string sNeutralDoublePhase { get => "Double phase"; }
            public static string sNeutralNone { get => "None"; }

            public static string sGroundAutomatic { get => "Size automatically"; }
            public static string sGroundEquipment { get => "NEC 250.122 Equipment"; }
            public static string sGroundService { get => "NEC 250.102 Service"; }
            public static string sGroundNone { get => "None"; }

            public static string sConduitAutomatic { get => "Size automatically"; }
            public static string sConduitNone { get => "None"; }

            public static string sNoFeeder { get => "No feeder"; }

            /// <summary>
            /// For example, SetInFamily("200") returns "200 (Set in family)".
            /// </summary>
            public static string SetInFamily(string str) => $"{str} (Set in family)";
            /// <summary>
            /// For example, DefaultWithValue("225") returns "Default (225)". The literal matches
            /// the Default property above.
            /// </summary>
            public static string DefaultWithValue(string str) => $"{"Default"} ({str})";
        }
    }
}
