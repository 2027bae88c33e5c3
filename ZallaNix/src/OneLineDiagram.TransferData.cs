/*
 * Copies data from a Revit model element onto a one-line diagram detail element, and resets a
 * detail's user-added data. TransferData walks the model element's instance parameters and, for a
 * family instance, its type parameters. It pairs each with a detail parameter by shared GUID, by
 * name and storage type, or, for equipment, by a fixed mapping from built-in parameters to DMP
 * identifiers. It then writes phase indices and names and, for an electrical circuit, overwrites
 * circuit and load fields from the circuit object. Because these steps run in that order, a later
 * step wins when it targets the same detail parameter.
 */
using System;
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {

        /// <summary>
        /// Resets every writable shared parameter on the instance whose definition is not built-in
        /// and whose ParameterGroup is INVALID. Integers become 0 and doubles 0.0. Four named text
        /// fields keep their text wrapped in question marks, so the old value stays visible but
        /// marked. All other text fields are replaced with a single "?". Parameters of any other
        /// storage type, such as ElementId, are left as they are.
        /// </summary>
        public static void ClearData(FamilyInstance fiOneLineNotLinked)
        {

            foreach (Parameter pm in fiOneLineNotLinked.Parameters)
            {
                // Only shared parameters that can be written are considered; the built-in and
                // group tests follow.
                if (pm.IsShared & !pm.IsReadOnly)
                {
                    Definition pmVal = pm.Definition;
                    // Both INVALID tests are needed. A built-in parameter (for example Mark or
                    // Comments) fails the first one, so it is never cleared here, and a parameter
                    // with any group other than INVALID fails the second.
                    if (pmVal is InternalDefinition pmD && pmD.BuiltInParameter == BuiltInParameter.INVALID && pmD.ParameterGroup == BuiltInParameterGroup.INVALID)
                    {
                        if (pm.StorageType == StorageType.Integer)
                        {
                            pm.Set(0);
                        }
                        else if (pm.StorageType == StorageType.Double)
                        {
                            pm.Set(0.0);
                        }
                        else if (pm.StorageType == StorageType.String)
                        {
                            // These four text fields keep their content instead of losing it, so a
                            // reader can still see what the detail last held.
                            if (pmD.Name == "DMER_Panel_Name" ||
                                pmD.Name == "DMER_Panel" ||
                                pmD.Name == "DMER_Circuit_Number" ||
                                pmD.Name == "DMET_Instance_CircuitDescription")
                            {
                                // A null string becomes "" so the Length, First and Last checks
                                // below cannot fail on a parameter with no value.
                                string sBadText = pm.AsString() ?? "";
                                // Skips wrapping only when the text both starts and ends with '?'.
                                // Examples: "LP-1" is wrapped; "? LP-1 ?" is left alone, so
                                // repeated clears do not nest marks; "?LP-1" is wrapped again
                                // because it does not end with '?'. For "" the first test is
                                // already true, so Last() is never called on the empty string.
                                if (!(sBadText.Length > 0 && sBadText.First() == '?') ||
                                    !(sBadText.Last() == '?'))
                                {
                                    // For example "LP-1" becomes "? LP-1 ?", and an empty value
                                    // becomes "?  ?" with two spaces.
                                    pm.Set("? " + sBadText + " ?");
                                }
                            }
                            else
                            {
                                // Any other shared text field loses its old value and shows just
                                // "?".
                                pm.Set("?");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the detail parameter whose name is sName and whose storage type equals stSource,
        /// or null. The name map is built only on the first call, while dictByName is still null.
        /// The caller passes the same variable by ref each time, so one TransferData call scans the
        /// detail's parameters at most once. The map holds every parameter that is not built-in,
        /// whether shared or not.
        /// </summary>
        private static Parameter FindNonSharedByName(Element oneLineDetail, string sName, StorageType stSource, ref Dictionary<string, Parameter> dictByName)
        {
            if (dictByName == null)
            {
                // Building the map here, rather than in TransferData, means a model element with
                // no non-shared user parameters never pays for the scan.
                dictByName = new Dictionary<string, Parameter>();
                foreach (Parameter p in oneLineDetail.Parameters)
                {
                    if (p.Definition is InternalDefinition pd && pd.BuiltInParameter == BuiltInParameter.INVALID)
                    {
                        // When two parameters share a name, the first one seen is kept, and later
                        // ones with that name can never be found.
                        if (!dictByName.ContainsKey(pd.Name))
                        {
                            dictByName.Add(pd.Name, p);
                        }
                    }
                }
            }
            // A name match with a different storage type returns null. For example, a text field
            // on the model and a number field with the same name on the detail are not paired, so
            // nothing is copied between them.
            if (dictByName.TryGetValue(sName, out Parameter parameter) && parameter.StorageType == stSource)
            {
                return parameter;
            }

            return null;
        }

        /// <summary>
        /// Copies values from model onto oneLineDetail in four stages: instance parameters, type
        /// parameters (family instances only), phase information, and, for an electrical circuit,
        /// circuit-specific fields. Built-in parameters are mapped only when bEquipment is true.
        /// Later stages overwrite earlier ones when they write the same detail parameter.
        /// </summary>
        public static void TransferData(Element model, Element oneLineDetail, bool bEquipment)
        {
            // A deleted or otherwise invalid model element is skipped without touching the detail.
            if (!model.IsValidObject)
            {
                return;
            }

            // Returns with nothing written when the extension check on the detail returns false.
            if (!oneLineDetail.CanModifyOrReport())
            {
                return;
            }

            // fi is null when model is not a family instance, for example an ElectricalSystem. In
            // that case the type-parameter stage below is skipped, and the equipment helper
            // receives null.
            FamilyInstance fi = model as FamilyInstance;

            // This will be built on-demand. We might be able to anticipate it, but meh
            Dictionary<string, Parameter> dictNotSharedByName = null;

            foreach (Parameter pm in model.Parameters)
            {
                Definition pmVal = pm.Definition;
                Parameter pmTarget = null;
                if (pmVal is InternalDefinition pmD)
                {
                    // User-defined parameters: shared ones pair by GUID, and other ones pair by
                    // name and storage type.
                    if (pmD.BuiltInParameter == BuiltInParameter.INVALID)
                    {
                        if (pm.IsShared)
                        {
                            // get_Parameter by GUID gives null when the detail lacks that shared
                            // parameter, and the null target then skips the copy.
                            pmTarget = oneLineDetail.get_Parameter(pm.GUID);
                        }
                        else
                        {
                            // The first call builds dictNotSharedByName; later calls in this
                            // method, including those in the type loop, reuse it.
                            pmTarget = FindNonSharedByName(oneLineDetail, pmVal.Name, pm.StorageType, ref dictNotSharedByName);
                        }
                    }
                    else
                    {
                        // Built-in parameters are mapped only for equipment. When bEquipment is
                        // false they are ignored here, and for circuits the ElectricalSystem stage
                        // at the end writes the fields it needs.
                        if (bEquipment)
                        {
                            // Each listed built-in parameter maps to one DMP detail parameter.
                            // When model is an ElectricalSystem, Panel, Circuit_Number, Comments
                            // and the phase load and current fields set here are overwritten again
                            // by the final stage.
                            switch (pmD.BuiltInParameter)
                            {
                                case BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEA: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Apparent_Load_Phase_A); break;
                                case BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEB: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Apparent_Load_Phase_B); break;
                                case BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEC: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Apparent_Load_Phase_C); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_BRANCH_CIRCUIT_APPARENT_LOAD_PHASEA: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Branch_Circuit_Apparent_Load_Phase_A); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_BRANCH_CIRCUIT_APPARENT_LOAD_PHASEB: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Branch_Circuit_Apparent_Load_Phase_B); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_BRANCH_CIRCUIT_APPARENT_LOAD_PHASEC: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Branch_Circuit_Apparent_Load_Phase_C); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_BRANCH_CIRCUIT_CURRENT_PHASEA: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Branch_Circuit_Current_Phase_A); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_BRANCH_CIRCUIT_CURRENT_PHASEB: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Branch_Circuit_Current_Phase_B); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_BRANCH_CIRCUIT_CURRENT_PHASEC: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Branch_Circuit_Current_Phase_C); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_CURRENT_PHASEA_PARAM: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Current_Phase_A); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_CURRENT_PHASEB_PARAM: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Current_Phase_B); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_CURRENT_PHASEC_PARAM: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Current_Phase_C); break;
                                case BuiltInParameter.RBS_ELECTRICAL_DATA: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Electrical_Data); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_FEED_THRU_LUGS_PARAM: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Feed_Through_Lugs); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_FEED_THRU_LUGS_APPARENT_LOAD_PHASEA: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Feed_Through_Lugs_Apparent_Load_Phase_A); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_FEED_THRU_LUGS_APPARENT_LOAD_PHASEB: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Feed_Through_Lugs_Apparent_Load_Phase_B); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_FEED_THRU_LUGS_APPARENT_LOAD_PHASEC: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Feed_Through_Lugs_Apparent_Load_Phase_C); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_FEED_THRU_LUGS_CURRENT_PHASEA: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Feed_Through_Lugs_Current_Phase_A); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_FEED_THRU_LUGS_CURRENT_PHASEB: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Feed_Through_Lugs_Current_Phase_B); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_FEED_THRU_LUGS_CURRENT_PHASEC: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Feed_Through_Lugs_Current_Phase_C); break;
                                case BuiltInParameter.RBS_ELEC_MAINS: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Mains); break;
                                case BuiltInParameter.RBS_ELEC_MAX_POLE_BREAKERS: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Max_1_Pole_Breakers); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_NUMPHASES_PARAM: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Number_of_Phases); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_NUMWIRES_PARAM: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Number_of_Wires); break;
                                case BuiltInParameter.RBS_ELEC_SHORT_CIRCUIT_RATING: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Short_Circuit_Rating); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_SUBFEED_LUGS_PARAM: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_SubFeed_Lugs); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_TOTALLOAD_PARAM: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Total_Connected); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_TOTAL_CONNECTED_CURRENT_PARAM: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Total_Connected_Current); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_TOTAL_DEMAND_FACTOR_PARAM: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Total_Demand_Factor); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_TOTALESTLOAD_PARAM: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Total_Estimated_Demand); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_TOTAL_DEMAND_CURRENT_PARAM: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Total_Estimated_Demand_Current); break;
                                case BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS: pmTarget = oneLineDetail.get_Parameter(DMP.Comments); break;
                                case BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM: pmTarget = oneLineDetail.get_Parameter(DMP.Elevation_from_Level); break;
                                case BuiltInParameter.RBS_ELEC_ENCLOSURE: pmTarget = oneLineDetail.get_Parameter(DMP.Enclosure); break;
                                case BuiltInParameter.INSTANCE_ELEVATION_PARAM: pmTarget = oneLineDetail.get_Parameter(DMP.Height); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_LOCATION_PARAM: pmTarget = oneLineDetail.get_Parameter(DMP.Location); break;
                                case BuiltInParameter.ALL_MODEL_MARK: pmTarget = oneLineDetail.get_Parameter(DMP.Mark); break;
                                case BuiltInParameter.RBS_ELEC_MODIFICATIONS: pmTarget = oneLineDetail.get_Parameter(DMP.Modifications); break;
                                case BuiltInParameter.RBS_ELEC_MOUNTING: pmTarget = oneLineDetail.get_Parameter(DMP.Mounting); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_NAME: pmTarget = oneLineDetail.get_Parameter(DMP.Panel_Name); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_SCHEDULE_FOOTER_NOTES_PARAM: pmTarget = oneLineDetail.get_Parameter(DMP.Schedule_Footer_Notes); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_SCHEDULE_HEADER_NOTES_PARAM: pmTarget = oneLineDetail.get_Parameter(DMP.Schedule_Header_Notes); break;
                                case BuiltInParameter.RBS_ELEC_PANEL_SUPPLY_FROM_PARAM: pmTarget = oneLineDetail.get_Parameter(DMP.Supply_From); break;
                                case BuiltInParameter.RBS_ELEC_CIRCUIT_PANEL_PARAM: pmTarget = oneLineDetail.get_Parameter(DMP.Panel); break;
                                case BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER: pmTarget = oneLineDetail.get_Parameter(DMP.Circuit_Number); break;
                                default:
                                    // Any unlisted built-in parameter goes to
                                    // TransferDataImpl_Equipment. It gets pmTarget by ref so it
                                    // can choose a target; if the helper leaves it null, nothing
                                    // is copied for that parameter.
                                    TransferDataImpl_Equipment(fi, oneLineDetail, pmD, ref pmTarget);
                                    break;
                            }
                        }
                    }

                    // Nothing is written when no detail parameter matched or the matched one is
                    // read-only.
                    if (pmTarget != null && !pmTarget.IsReadOnly)
                    {
                        // The value is read from the source with the accessor that matches the
                        // target's storage type. Targets stored as ElementId match no branch and
                        // are not copied.
                        if (pmTarget.StorageType == StorageType.Integer)
                        {
                            pmTarget.Set(pm.AsInteger());
                        }
                        else if (pmTarget.StorageType == StorageType.Double)
                        {
                            pmTarget.Set(pm.AsDouble());
                        }
                        else if (pmTarget.StorageType == StorageType.String)
                        {
                            // For a shared text target, the source string and the target's GUID go
                            // through DMLicense.DemoValue, and whatever it returns is written.
                            // Non-shared text targets get the source string unchanged.
                            pmTarget.Set(pmTarget.IsShared ? DMLicense.DemoValue(pmTarget.GUID, pm.AsString()) : pm.AsString());
                        }
                    }


                }
            }

            // Type parameters come from the family symbol, so every instance of one type copies
            // the same type values.
            if (fi != null)
            {
                FamilySymbol fs = fi.Symbol;
                foreach (Parameter pm in fs.Parameters)
                {
                    Definition pmVal = pm.Definition;
                    Parameter pmTarget = null;
                    if (pmVal is InternalDefinition pmD)
                    {
                        if (pmD.BuiltInParameter == BuiltInParameter.INVALID)
                        {
                            if (pm.IsShared)
                            {
                                // This uses the same GUID pairing as the instance loop, so a type
                                // parameter can overwrite a value the instance loop wrote to the
                                // same detail parameter.
                                pmTarget = oneLineDetail.get_Parameter(pm.GUID);
                            }
                            else
                            {
                                // This reuses the name map that may already have been built during
                                // the instance loop.
                                pmTarget = FindNonSharedByName(oneLineDetail, pmVal.Name, pm.StorageType, ref dictNotSharedByName);
                            }
                        }
                        else
                        {
                            // Only three built-in type parameters are mapped, and others are
                            // ignored; there is no fallback helper here.
                            if (bEquipment)
                            {
                                switch (pmD.BuiltInParameter)
                                {
                                    // RBS_ELEC_MAINS is mapped in both loops. The type loop runs
                                    // second, so when both the instance and the type carry it, the
                                    // type value is what remains on the detail.
                                    case BuiltInParameter.RBS_ELEC_MAINS: pmTarget = oneLineDetail.get_Parameter(DMP.DMER_Mains); break;
                                    case BuiltInParameter.ALL_MODEL_TYPE_COMMENTS: pmTarget = oneLineDetail.get_Parameter(DMP.Type_Comments); break;
                                    case BuiltInParameter.ALL_MODEL_TYPE_MARK: pmTarget = oneLineDetail.get_Parameter(DMP.Type_Mark); break;
                                }
                            }
                        }
                        
                        if (pmTarget != null && !pmTarget.IsReadOnly)
                        {
                            if (pmTarget.StorageType == StorageType.Integer)
                            {
                                pmTarget.Set(pm.AsInteger());
                            }
                            else if (pmTarget.StorageType == StorageType.Double)
                            {
                                pmTarget.Set(pm.AsDouble());
                            }
                            else if (pmTarget.StorageType == StorageType.String)
                            {
                                // Unlike the instance loop, type text values are written directly,
                                // without DMLicense.DemoValue.
                                pmTarget.Set(pm.AsString());
                            }
                        }
                    }
                }
            }

            // Each phase field is written only if the detail has that parameter, so details
            // without phase fields are left untouched.
            if (oneLineDetail.get_Parameter(DMP.PhaseCreatedIndex) != null)
            {
                DMUtil.SetParam(oneLineDetail, DMP.PhaseCreatedIndex, GetPhaseIndex(model.CreatedPhaseId, model.Document));
            }

            if (oneLineDetail.get_Parameter(DMP.PhaseCreatedName) != null)
            {
                // When the created phase id does not resolve to a Phase, the name is set to "", so
                // a name from an earlier transfer does not remain.
                Phase pCreate = model.Document.GetElement(model.CreatedPhaseId) as Phase;
                if (pCreate != null)
                {
                    DMUtil.SetParam(oneLineDetail, DMP.PhaseCreatedName, pCreate.Name, true);
                }
                else
                {
                    DMUtil.SetParam(oneLineDetail, DMP.PhaseCreatedName, "", true);
                }
            }

            if (oneLineDetail.get_Parameter(DMP.PhaseDemolishedIndex) != null)
            {
                // The demolished index comes from the same GetPhaseIndex helper used for the
                // created phase.
                DMUtil.SetParam(oneLineDetail, DMP.PhaseDemolishedIndex, GetPhaseIndex(model.DemolishedPhaseId, model.Document));
            }

            if (oneLineDetail.get_Parameter(DMP.PhaseDemolishedName) != null)
            {
                // This follows the same rule as the created phase: no resolvable Phase gives an
                // empty name.
                Phase pDemo = model.Document.GetElement(model.DemolishedPhaseId) as Phase;
                if (pDemo != null)
                {
                    DMUtil.SetParam(oneLineDetail, DMP.PhaseDemolishedName, pDemo.Name, true);
                }
                else
                {
                    DMUtil.SetParam(oneLineDetail, DMP.PhaseDemolishedName, "", true);
                }
            }

            // Circuit fields are written last, so they replace any values the parameter loops
            // copied to the same detail parameters.
            if (model is ElectricalSystem es)
            {
                // Prefers the name of the circuit's base equipment and otherwise falls back to the
                // circuit's own panel parameter text.
                if (es.BaseEquipment != null)
                {
                    DMUtil.SetParam(oneLineDetail, DMP.Panel, es.BaseEquipment.Name, true);
                }
                else
                {
                    DMUtil.SetParam(oneLineDetail, DMP.Panel, DMUtil.GetParamString(model, BuiltInParameter.RBS_ELEC_CIRCUIT_PANEL_PARAM), true);
                }
                DMUtil.SetParam(oneLineDetail, DMP.DMER_Load_Classification, es.LoadClassifications, true);
                DMUtil.SetParam(oneLineDetail, DMP.DMER_Load_Name, es.LoadName, true);
                DMUtil.SetParam(oneLineDetail, DMP.Number_of_Elements, DMUtil.GetParamInt(model, BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER_OF_ELEMENTS_PARAM));
                DMUtil.SetParam(oneLineDetail, DMP.Schedule_Circuit_Notes, DMUtil.GetParamString(model, BuiltInParameter.RBS_ELEC_CIRCUIT_NOTES_PARAM), true);
                DMUtil.SetParam(oneLineDetail, DMP.Comments, DMUtil.GetParamString(model, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS), true);
                DMUtil.SetParam(oneLineDetail, DMP.Length, DMUtil.GetParamDouble(model, BuiltInParameter.RBS_ELEC_CIRCUIT_LENGTH_PARAM));
                DMUtil.SetParam(oneLineDetail, DMP.Circuit_Number, es.CircuitNumber, true);
                // Electrical values are copied only for the three power system types; every other
                // type takes the zeroing branch below.
                if (es.SystemType == ElectricalSystemType.PowerBalanced ||
                    es.SystemType == ElectricalSystemType.PowerCircuit ||
                    es.SystemType == ElectricalSystemType.PowerUnBalanced)
                {
                    
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Apparent_Load, es.ApparentLoad);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Apparent_Load_Phase_A, es.ApparentLoadPhaseA);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Apparent_Load_Phase_B, es.ApparentLoadPhaseB);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Apparent_Load_Phase_C, es.ApparentLoadPhaseC);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Current_Phase_A, es.TrueCurrentPhaseA);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Current_Phase_B, es.TrueCurrentPhaseB);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Current_Phase_C, es.TrueCurrentPhaseC);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Num_of_Ground_Conductors, es.GroundConductorsNumber);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Num_of_Hot_Conductors, es.HotConductorsNumber);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Num_of_Neutral_Conductors, es.NeutralConductorsNumber);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Num_of_Runs, es.RunsNumber);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Apparent_Current, es.ApparentCurrent);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Apparent_Current_Phase_A, es.ApparentCurrentPhaseA);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Apparent_Current_Phase_B, es.ApparentCurrentPhaseB);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Apparent_Current_Phase_C, es.ApparentCurrentPhaseC);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Balanced_Load, es.BalancedLoad);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_True_Current, es.TrueCurrent);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_True_Current_Phase_A, es.TrueCurrentPhaseA);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_True_Current_Phase_B, es.TrueCurrentPhaseB);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_True_Current_Phase_C, es.TrueCurrentPhaseC);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_True_Load, es.TrueLoad);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_True_Load_Phase_A, es.TrueLoadPhaseA);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_True_Load_Phase_B, es.TrueLoadPhaseB);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_True_Load_Phase_C, es.TrueLoadPhaseC);
                    // A spare circuit writes 0 for frame instead of the circuit's Frame value;
                    // every other field in this branch is still copied.
                    if (es.CircuitType != CircuitType.Spare)
                    {
                        DMUtil.SetParam(oneLineDetail, DMP.DMER_Frame, es.Frame);
                    }
                    else
                    {
                        // The detail shows 0 for frame on spare circuits.
                        DMUtil.SetParam(oneLineDetail, DMP.DMER_Frame, 0);
                    }
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Number_of_Poles, es.PolesNumber);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Power_Factor, es.PowerFactor);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Rating, es.Rating);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Voltage, es.Voltage);
                }
                else
                {
                    // Non-power circuits get every electrical field set to 0. This clears values
                    // left by an earlier transfer, for example from a power circuit.
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Apparent_Load, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Apparent_Load_Phase_A, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Apparent_Load_Phase_B, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Apparent_Load_Phase_C, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Current_Phase_A, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Current_Phase_B, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Current_Phase_C, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Num_of_Ground_Conductors, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Num_of_Hot_Conductors, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Num_of_Neutral_Conductors, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Num_of_Runs, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Apparent_Current, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Apparent_Current_Phase_A, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Apparent_Current_Phase_B, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Apparent_Current_Phase_C, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Balanced_Load, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_True_Current, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_True_Current_Phase_A, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_True_Current_Phase_B, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_True_Current_Phase_C, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_True_Load, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_True_Load_Phase_A, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_True_Load_Phase_B, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_True_Load_Phase_C, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Frame, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Number_of_Poles, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Power_Factor, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Rating, 0);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Voltage, 0);
                }

                // For spare and space circuits, every field in the circuit text and
                // number lists is reset, to "" and 0 respectively. Any values a previous transfer
                // left on the detail are cleared. Other circuit types leave those fields alone.
                if (es.CircuitType == CircuitType.Spare || es.CircuitType == CircuitType.Space)
                {
                    // This runs after all the writes above, so for spare and space circuits it
                    // also clears any fields in these lists that earlier stages set.
                    foreach (Guid g in DMP.circuit_Text_Guid_List)
                    {
                        DMUtil.SetParam(oneLineDetail, g, "", true);
                    }
                    // Numeric fields in this list are reset to 0, matching the text reset above.
                    foreach (Guid g in DMP.circuit_Number_Guid_List)
                    {
                        DMUtil.SetParam(oneLineDetail, g, 0);
                    }
                }               
            }
        }
    }
}
