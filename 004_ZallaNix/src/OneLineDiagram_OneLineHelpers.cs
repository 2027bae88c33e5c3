/*
 * Copies values from a Revit model element (an equipment instance or an electrical circuit) onto
 * its one-line detail element, resets a detail's shared data, and stores a per-panel choice of
 * one-line graphic. TransferData is the core routine. It first walks the model's instance
 * parameters, then its type parameters. For each one it finds a matching detail parameter: by GUID
 * for shared parameters, by name and storage type for other non-built-in ones, or through a fixed
 * built-in table when the element is equipment. It then writes phase data, and for circuits it
 * writes electrical values that replace anything the loops set on the same targets. UpdateCircuit
 * wraps that transfer in a transaction for every feeder of a circuit. SaveGraphicsToPanel compares
 * a graphic against the defaults chosen by downstream panel count before saving it to the panel's
 * stored info.
 */
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        #region Get one-line and modify data

        /// <summary>
        ///     Clear linked data as a preventative measure to keep from having invalid data after changing
        ///     what template one-line files are loaded
        /// </summary>
        /// <param name="fiOneLineNotLinked"></param>
        public static void ClearData(FamilyInstance fiOneLineNotLinked)
        {
            // Every parameter on the instance is examined, but only those that pass the filter
            // below are reset; all others keep their values.
            var parameters = fiOneLineNotLinked.Parameters;

            foreach (Parameter param in parameters)
            {
                // A parameter is reset only if it is shared, writable, not built in, and its group
                // type id does not report itself as a valid object. Built-in and read-only
                // parameters are never touched, so calling this on any detail cannot fail on a
                // locked value.
                if (param.IsShared && !param.IsReadOnly && param.Definition is InternalDefinition elParamId
                    && elParamId.BuiltInParameter == BuiltInParameter.INVALID && !elParamId.GetGroupTypeId().IsValidObject) // shared only
                {
                    // Integer and double parameters go to zero. Parameters with ElementId or no
                    // storage type match none of these branches and keep their value.
                    if (param.StorageType == StorageType.Integer)
                    {
                        param.Set(0);
                    }
                    else if (param.StorageType == StorageType.Double)
                    {
                        param.Set(0.0);
                    }
                    else if (param.StorageType == StorageType.String)
                    {
                        // These four names keep their current text but wrapped in question marks
                        // rather than lost, so the old panel or circuit identity stays visible.
                        // For example, "LP-1" becomes "? LP-1 ?".
                        if (elParamId.Name == "DMER_Panel_Name" || elParamId.Name == "DMET_Instance_CircuitDescription" ||
                            elParamId.Name == "DMER_Panel" || elParamId.Name == "DMER_Circuit_Number")
                        {
                            // A null value is treated as empty, so the length test and the
                            // First/Last calls below never see null.
                            var sVal = param.AsString() ?? "";

                            // Text that already starts and ends with '?' is left as is, so
                            // repeated clears do not nest markers: "? LP-1 ?" stays unchanged, and
                            // so does a lone "?". Empty text fails the first test and becomes "?
                            // ?" with two spaces.
                            if (sVal.Length == 0 || !(sVal.First() == '?' && sVal.Last() == '?'))
                            {
                                param.Set($"? {sVal} ?");
                            }
                        }
                        else
                        {
                            // Every other shared string parameter is replaced outright by a single
                            // "?".
                            param.Set("?");
                        }
                    }
                }
            }
        }

        /// <summary>
        ///     Find a non-shared parameter by its name
        /// </summary>
        /// <param name="oneLineDetail"></param>
        /// <param name="sName">Name of the parameter to return</param>
        /// <param name="stSource">StorageType of parameter to return</param>
        /// <param name="dictByName">If passed in, call will use this lookup rather than create a new one</param>
        /// <returns></returns>
        static Parameter FindNonSharedByName(Element oneLineDetail, string sName, StorageType stSource, ref Dictionary<string, Parameter> dictByName)
        {
            // The lookup is built lazily on the first call that passes null, then handed back
            // through ref. TransferData reuses it for both its instance and type loops, so the
            // detail's parameters are enumerated only once. The cache belongs to the element it
            // was built from; reusing it with another element would return the first element's
            // parameters.
            if (dictByName == null)
            {
                dictByName = new Dictionary<string, Parameter>();

                foreach (Parameter ol in oneLineDetail.Parameters)
                {
                    // Only non-built-in parameters are indexed, shared or not. When two share a
                    // name the first one enumerated wins, and ContainsKey keeps Add from throwing
                    // on the duplicate.
                    if (ol.Definition is InternalDefinition ilOl && ilOl.BuiltInParameter == BuiltInParameter.INVALID && !dictByName.ContainsKey(ilOl.Name))
                    {
                        dictByName.Add(ilOl.Name, ol);
                    }
                }
            }

            // Both name and storage type must match. A same-named parameter of another type
            // returns null, so the caller never writes, for example, a string into a double
            // parameter.
            if (dictByName.TryGetValue(sName, out var found) && found.StorageType == stSource)
            {
                return found;
            }

            return null;
        }

        /// <summary>
        ///     Transfer required data from model to OneLineDetail
        /// </summary>
        /// <param name="model"></param>
        /// <param name="oneLineDetail"></param>
        public static void TransferData(Element model, Element oneLineDetail, bool bEquipment)
        {
            // A deleted or otherwise invalid model element ends the call before anything on the
            // detail is read or written.
            if (!model.IsValidObject)
            {
                return;
            }

            // The detail must pass the CanModifyOrReport extension check; when it fails, nothing
            // is transferred, not even phase data.
            if (!oneLineDetail.CanModifyOrReport())
            {
                return;
            }

            // The cast yields null for elements that are not family instances, such as an
            // ElectricalSystem; then the type-parameter pass below is skipped and the default
            // handler receives null.
            var fi = model as FamilyInstance;
            // Starts null on purpose so FindNonSharedByName builds the name lookup only on the
            // first non-shared match and reuses it for the rest of this call.
            Dictionary<string, Parameter> dictNonSharedByName = null;

            // First pass: instance parameters. Each one resolves to at most one target on the
            // detail, olParam, which the shared write block below fills in.
            foreach (Parameter modelParam in model.Parameters)
            {
                #region Transfer data from model to one-line device            
                var modelParamDef = modelParam.Definition;
                Parameter olParam = null;

                // A parameter whose definition is not internal never gets a target, so olParam
                // stays null and nothing is written for it.
                if (modelParamDef is InternalDefinition modelInternalDef)
                {
                    var modelPId = modelInternalDef.BuiltInParameter;

                    // Non-built-in parameters are matched whatever bEquipment is: shared ones by
                    // GUID, others by name plus storage type through the cached lookup.
                    if (modelPId == BuiltInParameter.INVALID)
                    {
                        if (modelParam.IsShared)
                        {
                            olParam = oneLineDetail.get_Parameter(modelParam.GUID);
                        }
                        else
                        {
                            olParam = FindNonSharedByName(oneLineDetail, modelParamDef.Name, modelParam.StorageType, ref dictNonSharedByName);
                        }
                    }
                    else if (bEquipment) // Electrical equipment
                    {
                        // Built-in parameters are mapped only for equipment. Circuits are passed
                        // with bEquipment false, so for them only user-defined parameters transfer
                        // in this loop, and their electrical values come from the ElectricalSystem
                        // block further down. Each case names the exact DMP target on the detail.
                        // If the detail lacks that parameter, get_Parameter returns null and the
                        // value is skipped.
                        switch (modelInternalDef.BuiltInParameter)
                        {
                            case BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASE_A:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Apparent_Load_Phase_A);
                                break;
                            case BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASE_B:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Apparent_Load_Phase_B);
                                break;
                            case BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASE_C:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Apparent_Load_Phase_C);
                                break;
                            case BuiltInParameter.RBS_ELEC_BRANCH_CIRCUIT_APPARENT_LOAD_PHASE_A:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Branch_Circuit_Apparent_Load_Phase_A);
                                break;
                            case BuiltInParameter.RBS_ELEC_BRANCH_CIRCUIT_APPARENT_LOAD_PHASE_B:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Branch_Circuit_Apparent_Load_Phase_B);
                                break;
                            case BuiltInParameter.RBS_ELEC_BRANCH_CIRCUIT_APPARENT_LOAD_PHASE_C:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Branch_Circuit_Apparent_Load_Phase_C);
                                break;
                            case BuiltInParameter.RBS_ELEC_BRANCH_CIRCUIT_TRUE_CURRENT_PHASE_A:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Branch_Circuit_Current_Phase_A);
                                break;
                            case BuiltInParameter.RBS_ELEC_BRANCH_CIRCUIT_TRUE_CURRENT_PHASE_B:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Branch_Circuit_Current_Phase_B);
                                break;
                            case BuiltInParameter.RBS_ELEC_BRANCH_CIRCUIT_TRUE_CURRENT_PHASE_C:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Branch_Circuit_Current_Phase_C);
                                break;
                            case BuiltInParameter.RBS_ELEC_TRUE_CURRENT_PHASE_A:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Current_Phase_A);
                                break;
                            case BuiltInParameter.RBS_ELEC_TRUE_CURRENT_PHASE_B:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Current_Phase_B);
                                break;
                            case BuiltInParameter.RBS_ELEC_TRUE_CURRENT_PHASE_C:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Current_Phase_C);
                                break;
                            case BuiltInParameter.RBS_ELEC_PANEL_SCHEDULE_DATA:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Electrical_Data);
                                break;
                            case BuiltInParameter.RBS_ELEC_TRANSFORMER_SUBFEED_TO_PANEL:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Feed_Through_Lugs);
                                break;
                            case BuiltInParameter.RBS_ELEC_APPARENT_LOAD_TO_PANEL_PHASE_A:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Feed_Through_Lugs_Apparent_Load_Phase_A);
                                break;
                            case BuiltInParameter.RBS_ELEC_APPARENT_LOAD_TO_PANEL_PHASE_B:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Feed_Through_Lugs_Apparent_Load_Phase_B);
                                break;
                            case BuiltInParameter.RBS_ELEC_APPARENT_LOAD_TO_PANEL_PHASE_C:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Feed_Through_Lugs_Apparent_Load_Phase_C);
                                break;
                            case BuiltInParameter.RBS_ELEC_CURRENT_TO_PANEL_PHASE_A:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Feed_Through_Lugs_Current_Phase_A);
                                break;
                            case BuiltInParameter.RBS_ELEC_CURRENT_TO_PANEL_PHASE_B:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Feed_Through_Lugs_Current_Phase_B);
                                break;
                            case BuiltInParameter.RBS_ELEC_CURRENT_TO_PANEL_PHASE_C:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Feed_Through_Lugs_Current_Phase_C);
                                break;
                            case BuiltInParameter.RBS_ELEC_PANEL_FEED_THROUGH_LUGS:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Mains);
                                break;
                            case BuiltInParameter.RBS_ELEC_AVAIL_MAX_POLE_CKT:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Max_1_Pole_Breakers);
                                break;
                            case BuiltInParameter.RBS_ELEC_CIRCUIT_PHASES_QTY:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Number_of_Phases);
                                break;
                            case BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_SIZE_PARAM:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Number_of_Wires);
                                break;
                            case BuiltInParameter.RBS_ELEC_AVAIL_FAULT_CURRENT_AT_PANEL:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Short_Circuit_Rating);
                                break;
                            case BuiltInParameter.RBS_ELEC_PANEL_SUBFEED_LUGS:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_SubFeed_Lugs);
                                break;
                            case BuiltInParameter.RBS_ELEC_PANEL_TOTAL_CONNECTED_LOAD:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Total_Connected);
                                break;
                            case BuiltInParameter.RBS_ELEC_PANEL_TOTAL_CONNECTED_CURRENT_PARAM:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Total_Connected_Current);
                                break;
                            case BuiltInParameter.RBS_ELEC_PANEL_TOTAL_DEMAND_FACTOR_PARAM:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Total_Demand_Factor);
                                break;
                            case BuiltInParameter.RBS_ELEC_PANEL_TOTAL_ESTIMATED_DEMAND:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Total_Estimated_Demand);
                                break;
                            case BuiltInParameter.RBS_ELEC_PANEL_TOTAL_ESTIMATED_DEMAND_CURRENT_PARAM:
                                olParam = oneLineDetail.get_Parameter(DMP.DMER_Total_Estimated_Demand_Current);
                                break;
                            case BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS:
                                olParam = oneLineDetail.get_Parameter(DMP.Comments);
                                break;
                            case BuiltInParameter.DISPLAYED_ELEVATION:
                                olParam = oneLineDetail.get_Parameter(DMP.Elevation_from_Level);
                                break;
                            case BuiltInParameter.RBS_ELEMENT_TYPE_PARAM:
                                olParam = oneLineDetail.get_Parameter(DMP.Enclosure);
                                break;
                            case BuiltInParameter.INSTANCE_ELEVATION_PARAM:
                                olParam = oneLineDetail.get_Parameter(DMP.Height);
                                break;
                            case BuiltInParameter.DOOR_NUMBER:
                                olParam = oneLineDetail.get_Parameter(DMP.Location);
                                break;
                            case BuiltInParameter.ALL_MODEL_MARK:
                                olParam = oneLineDetail.get_Parameter(DMP.Mark);
                                break;
                            case BuiltInParameter.RBS_ELEM_DESCRIPTION_PARAM:
                                olParam = oneLineDetail.get_Parameter(DMP.Modifications);
                                break;
                            case BuiltInParameter.RBS_ELEC_PANEL_TYPE_PARAM:
                                olParam = oneLineDetail.get_Parameter(DMP.Mounting);
                                break;
                            case BuiltInParameter.RBS_ELEC_PANEL_NAME:
                                olParam = oneLineDetail.get_Parameter(DMP.Panel_Name);
                                var preservedName = modelParam.AsString();
                                break;
                            case BuiltInParameter.RBS_ELEC_PANEL_SCHEDULE_CIRCUIT_NOTES:
                                olParam = oneLineDetail.get_Parameter(DMP.Schedule_Footer_Notes);
                                break;
                            case BuiltInParameter.RBS_ELEC_PANEL_SCHEDULE_NOTES:
                                olParam = oneLineDetail.get_Parameter(DMP.Schedule_Header_Notes);
                                break;
                            case BuiltInParameter.RBS_ELEC_PANEL_MCB_TRANS_PARAM:
                                olParam = oneLineDetail.get_Parameter(DMP.Supply_From);
                                break;
                            case BuiltInParameter.FABRICATION_PART_MARK:
                                olParam = oneLineDetail.get_Parameter(DMP.Panel);
                                break;
                            case BuiltInParameter.RBS_CIRCUIT_NAME:
                                olParam = oneLineDetail.get_Parameter(DMP.Circuit_Number);
                                break;
                            default:
                                // Built-ins not in this table go to TransferDataImpl_Equipment. It
                                // receives olParam by ref, so any target it assigns is written by
                                // the same block below; fi may be null here.
                                TransferDataImpl_Equipment(fi, oneLineDetail, modelInternalDef, ref olParam);
                                break;
                        }
                    }
                }
                else
                {
                    ExternalDefinition modelExternalDefinition = (ExternalDefinition)modelParamDef;
                }

                // The write uses the accessor that matches the target's storage type, not the
                // source's. A target that is missing, read-only, or stores an ElementId is left
                // unchanged.
                if (olParam != null && !olParam.IsReadOnly)
                {
                    if (olParam.StorageType == StorageType.Integer)
                    {
                        olParam.Set(modelParam.AsInteger());
                    }
                    else if (olParam.StorageType == StorageType.Double)
                    {
                        olParam.Set(modelParam.AsDouble());
                    }
                    else if (olParam.StorageType == StorageType.String)
                    {
                        // Shared string targets get the model text passed through
                        // DMLicense.DemoValue together with the target's GUID; non-shared string
                        // targets receive the model text directly.
                        olParam.Set(olParam.IsShared ? DMLicense.DemoValue(olParam.GUID, modelParam.AsString()) : modelParam.AsString());
                    }
                }
                #endregion
            }

            // Type parameters
            if (fi != null)
            {
                // Second pass: the parameters of the instance's family type, matched by the same
                // GUID or name rules as the first pass.
                var fs = fi.Symbol;

                foreach (Parameter typeModelParam in fs.Parameters)
                {
                    #region Transfer data from model to one-line device            
                    var modelParamDef = typeModelParam.Definition;
                    Parameter olParam = null;

                    if (modelParamDef is InternalDefinition modelInternalDef)
                    {
                        var modelPId = modelInternalDef.BuiltInParameter;

                        if (modelPId == BuiltInParameter.INVALID)
                        {
                            if (typeModelParam.IsShared)
                            {
                                olParam = oneLineDetail.get_Parameter(typeModelParam.GUID);
                            }
                            else
                            {
                                olParam = FindNonSharedByName(oneLineDetail, modelParamDef.Name, typeModelParam.StorageType, ref dictNonSharedByName);
                            }
                        }
                        else if (bEquipment) // Electrical equipment
                        {
                            // Only three type-level built-ins are mapped, and there is no default
                            // handler, so other type built-ins are ignored even for equipment.
                            switch (modelInternalDef.BuiltInParameter)
                            {
                                // This also targets DMER_Mains, the same target the instance pass
                                // uses for RBS_ELEC_PANEL_FEED_THROUGH_LUGS. Because the type pass
                                // runs second, when both exist the type value is the one left on
                                // the detail.
                                case BuiltInParameter.RBS_ELEC_TRANSFORMER_FAULT_CURRENT_PARAM
                                    : // "Available transformer short circuit rating" - short circuit rating for equipment
                                    olParam = oneLineDetail.get_Parameter(DMP.DMER_Mains);
                                    break;
                                case BuiltInParameter.ALL_MODEL_TYPE_COMMENTS
                                    : // "Type comments" - set panel under-schedule notes to type comments of linked panel
                                    olParam = oneLineDetail.get_Parameter(DMP.Type_Comments);
                                    break;
                                case BuiltInParameter.ALL_MODEL_TYPE_MARK: // "Type Mark" - catalog number
                                    olParam = oneLineDetail.get_Parameter(DMP.Type_Mark);
                                    break;
                            }
                        }

                        // Unlike the instance pass, strings here are written straight from the
                        // type parameter, without DemoValue, and the write sits inside the
                        // internal-definition branch.
                        if (olParam != null && !olParam.IsReadOnly)
                        {
                            if (olParam.StorageType == StorageType.Integer)
                            {
                                olParam.Set(typeModelParam.AsInteger());
                            }
                            else if (olParam.StorageType == StorageType.Double)
                            {
                                olParam.Set(typeModelParam.AsDouble());
                            }
                            else if (olParam.StorageType == StorageType.String)
                            {
                                olParam.Set(typeModelParam.AsString());
                            }
                        }
                    }
                    else
                    {
                        ExternalDefinition modelExternalDefinition = (ExternalDefinition)modelParamDef;
                    }
                    #endregion
                }
            }

            // Each phase field is written only when the detail actually has that parameter. The
            // index is the 1-based position from GetPhaseIndex, or -1 when no phase matches.
            var pic = oneLineDetail.get_Parameter(DMP.PhaseCreatedIndex);
            if (pic != null)
            {
                DMUtil.SetParam(oneLineDetail, DMP.PhaseCreatedIndex,
                    GetPhaseIndex(model.CreatedPhaseId, model.Document));
            }

            pic = oneLineDetail.get_Parameter(DMP.PhaseCreatedName);
            if (pic != null)
            {
                // The name comes from the Phase element. When the id resolves to no Phase, empty
                // text is stored so an old name is not left behind.
                var phaseCreated = model.Document.GetElement(model.CreatedPhaseId) as Phase;
                if (phaseCreated != null)
                {
                    DMUtil.SetParam(oneLineDetail, DMP.PhaseCreatedName, phaseCreated.Name, true);
                }
                else
                {
                    DMUtil.SetParam(oneLineDetail, DMP.PhaseCreatedName, "", true);
                }
            }

            pic = oneLineDetail.get_Parameter(DMP.PhaseDemolishedIndex);
            if (pic != null)
            {
                DMUtil.SetParam(oneLineDetail, DMP.PhaseDemolishedIndex,
                    GetPhaseIndex(model.DemolishedPhaseId, model.Document));
            }

            pic = oneLineDetail.get_Parameter(DMP.PhaseDemolishedName);
            if (pic != null)
            {
                // Elements that were never demolished have an id that resolves to no Phase, which
                // takes the empty-name branch below.
                var phaseDemoed = model.Document.GetElement(model.DemolishedPhaseId) as Phase;
                if (phaseDemoed != null)
                {
                    DMUtil.SetParam(oneLineDetail, DMP.PhaseDemolishedName, phaseDemoed.Name, true);
                }
                else
                {
                    DMUtil.SetParam(oneLineDetail, DMP.PhaseDemolishedName, "", true);
                }
            }

            // Circuit-only data. Because this runs after both parameter loops, its values replace
            // anything those loops wrote to the same detail parameters.
            if (model is ElectricalSystem es)
            {
                // Panel takes the base equipment's name. With no base equipment it falls back to
                // text read from a built-in parameter of the circuit itself.
                if (es.BaseEquipment != null)
                {
                    DMUtil.SetParam(oneLineDetail, DMP.Panel, es.BaseEquipment.Name, true);
                }
                else
                {
                    DMUtil.SetParam(oneLineDetail, DMP.Panel,
                        DMUtil.GetParamString(model, unchecked((BuiltInParameter)(-1140104L))), true);
                }

                // Load classification and load name are copied as text from the circuit's
                // properties, not from its parameters.
                DMUtil.SetParam(oneLineDetail, DMP.DMER_Load_Classification, es.LoadClassifications, true);
                DMUtil.SetParam(oneLineDetail, DMP.DMER_Load_Name, es.LoadName, true);
                DMUtil.SetParam(oneLineDetail, DMP.Number_of_Elements,
                    DMUtil.GetParamInt(model, unchecked((BuiltInParameter)(-1140327L))));

                DMUtil.SetParam(oneLineDetail, DMP.Schedule_Circuit_Notes,
                    DMUtil.GetParamString(model, unchecked((BuiltInParameter)(-1140156L))), true);

                DMUtil.SetParam(oneLineDetail, DMP.Comments,
                    DMUtil.GetParamString(model, unchecked((BuiltInParameter)(-1010106L))), true);
                DMUtil.SetParam(oneLineDetail, DMP.Length,
                    DMUtil.GetParamDouble(model, unchecked((BuiltInParameter)(-1140039L))));
                DMUtil.SetParam(oneLineDetail, DMP.Circuit_Number, es.CircuitNumber, true);

                // Only the three power system types carry load, current, conductor and rating
                // values. Every other system type gets the same fields zeroed in the else branch,
                // so a detail that once showed a power circuit keeps no stale numbers.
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

                    // A Space circuit's frame is written as zero instead of reading es.Frame.
                    if (es.CircuitType != CircuitType.Space)
                    {
                        DMUtil.SetParam(oneLineDetail, DMP.DMER_Frame, es.Frame);
                    }
                    else
                    {
                        DMUtil.SetParam(oneLineDetail, DMP.DMER_Frame, 0);
                    }

                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Number_of_Poles, es.PolesNumber);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Power_Factor, es.PowerFactor);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Rating, es.Rating);
                    DMUtil.SetParam(oneLineDetail, DMP.DMER_Voltage, es.Voltage);
                }
                else
                {
                    // Non-power circuits get zero in every field the power branch sets, keeping
                    // both branches in step; a field added to one branch needs its twin in the
                    // other.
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

                // Space and spare circuits then have every text field in circuit_Text_Guid_List
                // emptied and every field in circuit_Number_Guid_List zeroed. This runs last, so
                // it overrides values set above: a spare's rating written from es.Rating ends as 0
                // if its GUID is in the number list.
                if (es.CircuitType == CircuitType.Space || es.CircuitType == CircuitType.Spare)
                {
                    foreach (Guid guidText in DMP.circuit_Text_Guid_List)
                    {
                        DMUtil.SetParam(oneLineDetail, guidText, "", true);
                    }

                    foreach (Guid guidInteger in DMP.circuit_Number_Guid_List)
                    {
                        DMUtil.SetParam(oneLineDetail, guidInteger, 0);
                    }
                }
            }
        }

        public static void UpdateCircuit(ElectricalSystem es)
        {
            // A null or deleted circuit returns before any transaction is opened.
            if (es == null || !es.IsValidObject)
            {
                return;
            }

            // Revit refuses to start a transaction while another is open on the same document, so
            // this method must be called outside one.
            using (Transaction t = new Transaction(es.Document, "Saved circuit information"))
            {
                t.Start();

                // Every one-line device fed from this circuit is refreshed. With bEquipment false,
                // only non-built-in parameters and the circuit block of TransferData apply.
                foreach (FamilyInstance feeder in FeederFromCircuit(es, null))
                {
                    OneLineDiagram.TransferData(es, feeder, false);
                }

                // The commit happens before the segment update, which therefore runs outside this
                // transaction.
                t.Commit();
            }

            // Segment graphics are refreshed on all views only after the parameter data has been
            // committed.
            OneLineDiagram.UpdateAllOCPSegmentsOnAllViews(es, null);
        }

        static int GetPhaseIndex(ElementId idPhase, Document doc)
        {
            // The result is the 1-based position of the phase in doc.Phases order. For a document
            // with phases "Existing" and "New", the id of "New" gives 2. A null id, or one that
            // matches no phase, gives -1.
            if (idPhase != null)
            {
                var index = 0;
                foreach (Phase phase in doc.Phases)
                {
                    // The counter increments before the comparison, which makes the first phase 1
                    // rather than 0.
                    index++;
                    if (phase.Id == idPhase)
                    {
                        return index;
                    }
                }
            }
            return -1;
        }
        #endregion

        #region Panel/model lookup
        /// <summary>
        ///     Find the one-line device for the model element with the given id
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="idModel"></param>
        /// <param name="idViewToCheckOn">If non-null, will return the device lacking view specific overrides for the view with idViewToCheckOn</param>
        /// <returns></returns>
        public static FamilyInstance DeviceFromModel(Document doc, ElementId idModel, ElementId idViewToCheckOn)
        {
            // A null id returns null right away. An id whose element is not a FamilyInstance casts
            // to null and is still passed to the overload.
            if (idModel != null)
            {
                var model = doc.GetElement(idModel) as FamilyInstance;
                // The lookup itself, including the per-view override check, is done by the
                // overload that takes the model element.
                return DeviceFromModel(model, idViewToCheckOn);
            }

            return null;
        }
        #endregion

        #region Panel_OneLineGraphic update
        /// <summary>
        /// Overload without one-line settings; makes no changes
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="panel"></param>
        /// <param name="olGraphic"></param>
        /// <param name="olType"></param>
        public static void SaveGraphicsToPanel(Document doc, FamilyInstance panel, string olGraphic, string olType)
        {
        }

        /// <summary>
        /// Sets the flag to notice which panels pick up linked graphic settings, and which ones don't
        /// based on system type and how many subpanels that panel supports
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="settings">Current built-in one-line general settings, which have the graphics for each system type</param>
        /// <param name="panel"></param>
        /// <param name="olGraphic">default empty, which means (null or empty) don't save linked graphics to panel</param>
        /// <param name="olType">default empty</param>
        /// <returns></returns>
        public static void SaveGraphicsToPanel(Document doc, GenerateSingleLine.GenerateSettings.GenerateOneLineFamilySettings settings, FamilyInstance panel, string olGraphic, string olType)
        {
            // Nothing happens when the document or panel is missing or olGraphic is null or empty,
            // so this path can never clear a stored graphic through an empty argument.
            if (doc != null && panel != null && !string.IsNullOrEmpty(olGraphic))
            {
                var olToSet = olGraphic;
                // A null type is stored as empty text.
                var olTypeSet = olType ?? "";

                // The panel's stored info holds the current custom graphic, which is read back so
                // an unchanged value causes no write.
                DMElementInfo panelInfo = ElementInfo.GetPanelInfo(panel);
                var existingOlGraphic = panelInfo.GetString("sCustomOneLineFamily");

                // When the graphic equals the stored one, no transaction is started and nothing is
                // saved.
                if (olToSet != existingOlGraphic)
                {
                    // The number of downstream panels picks which default graphic to compare
                    // against: none uses Panel0Graphic, one uses Panel1Graphic, two or more use
                    // Panel2Graphic.
                    var panels = DistributionEquipment.FindDownstreamPanels(panel, DistributionEquipment.SortOrder.equipmentName, true);
                    // Starting from the Panel0 comparison covers the case of zero downstream
                    // panels, which neither branch below changes.
                    var useLinkedGraphic = olToSet != settings.Panel0Graphic;
                    if (panels.Count == 1)
                    {
                        useLinkedGraphic = olToSet != settings.Panel1Graphic;
                    }
                    else if (panels.Count >= 2)
                    {
                        useLinkedGraphic = olToSet != settings.Panel2Graphic;
                    }

                    // A graphic equal to the default for its panel count is stored as a false flag
                    // with empty names, so the panel follows the built-in setting. For example, a
                    // panel feeding three panels and given Panel2Graphic stores "" for both names.
                    if (!useLinkedGraphic)
                    {
                        olToSet = "";
                        olTypeSet = "";
                    }

                    using (var tRenameOneLines = new Transaction(doc, $"Set {panel.Name} one-line graphics"))
                    {
                        // StartIfModifiable reports whether this code started the transaction. The
                        // writes below run either way, inside whatever transaction is active.
                        var startedT = tRenameOneLines.StartIfModifiable(doc);
                        panelInfo.SetBool("bCustomOneLineFamily", useLinkedGraphic);
                        panelInfo.SetString("sCustomOneLineFamily", olToSet);
                        panelInfo.SetString("sCustomOneLineType", olTypeSet);
                        // The three values set above are saved to the panel through
                        // SaveDuringTransaction, which is why a transaction must be active at this
                        // point.
                        panelInfo.SaveDuringTransaction();

                        if (startedT)
                        {
                            // The commit runs only for a transaction started here; otherwise the
                            // caller's own transaction keeps ownership and commits the change.
                            tRenameOneLines.CommitIfStarted(doc, true);
                        }
                    }
                }
            }
        }
        #endregion

        
    }
}
