/*
 * Registers, checks and removes the plug-in's shared parameters in Revit projects and families,
 * and shows element parameters in message boxes for diagnosis. The loading methods point the
 * application's shared parameter file at a text file beside the executing assembly and look up
 * definitions by group and name. In a project, BindParameter binds those definitions to
 * categories; in a family, AddParameterToGeneralGroup adds them as instance parameters. One-line
 * family loading opens the family for editing, adds missing parameters, sets a loaded flag and
 * loads the family back into the project. Removal matches parameters by name and runs inside one
 * transaction group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using System.Windows.Forms;
using Autodesk.Revit.ApplicationServices;
using System.IO;
using System.Reflection;
using Autodesk.Revit.Exceptions;
using System.ComponentModel;
using ZallaNix.Utilities.Extensions;
using System.Xml.Linq;
using ZallaNix.UIForm;

namespace ZallaNix
{
    /// <summary>
    /// Static helpers plus one nested job class. The loaders change
    /// Application.SharedParametersFilename, so on their main paths they keep the caller's file
    /// name and set it back afterwards; a caller's own file choice survives only because of that
    /// step.
    /// </summary>
    class DMParameters
    {

        /// <summary>
        /// File name joined to the folder of the executing assembly by every loader before it opens
        /// definitions. Changing this value moves where all methods here look for groups such as
        /// Panel, Fault, Circuit and Revit Duplicate, and the error messages quote the same
        /// combined path.
        /// </summary>
        public static string SharedParametersFilename = "IxdeVo.txt";

        /// <summary>
        /// Binds the project-wide shared parameters to electrical and equipment categories. The
        /// result is an empty string for family documents and after a committed transaction;
        /// otherwise it is user-facing error text. Every Insert and ReInsert happens inside one
        /// transaction, so the bindings are committed or rejected together, and a definition
        /// missing from the file only raises a message box and is skipped.
        /// </summary>
        public static string AddProjectSharedParameters(Document doc)
        {
            // Category bindings exist only in projects; families get their parameters through
            // AddFamilySharedParameters, so a family document returns the empty success string
            // without opening anything.
            if (doc.IsFamilyDocument)
                return "";

            // The user's current shared parameter file is saved so it can be put back once the
            // plug-in's own file has been read.
            string originalFilename = doc.Application.SharedParametersFilename;
            // Path.GetDirectoryName drops the assembly's own file name, and a backslash is joined
            // by hand before the shared file name, so the file must sit in the same folder as the
            // assembly.
            doc.Application.SharedParametersFilename = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + SharedParametersFilename;
            // DMUtil.OpenSharedParameterFile also receives a title string; a null result means the
            // file could not be opened and ends the method.
            DefinitionFile df = DMUtil.OpenSharedParameterFile(doc.Application, "Configure Document");
            if (df == null)
            {
                // On this path the original file name is restored before the message is returned,
                // so the user's setting is unchanged.
                doc.Application.SharedParametersFilename = originalFilename;
                return "Configuration error.\nUnable to open shared parameters file.\n\nFile Location: " + Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + SharedParametersFilename;
            }

            // Group names must match the group headings in the shared parameter file exactly; the
            // null check below treats an unfound name as missing.
            DefinitionGroup group_fault = df.Groups.get_Item("Fault");
            DefinitionGroup group_arc = df.Groups.get_Item("Arc-flash");
            DefinitionGroup group_panel = df.Groups.get_Item("Panel");
            DefinitionGroup group_vd = df.Groups.get_Item("Voltage Drop");
            DefinitionGroup group_wire = df.Groups.get_Item("Circuit");
            DefinitionGroup group_fixture = df.Groups.get_Item("Fixture");
            // If any one of the six groups is absent the method returns before a transaction
            // starts, so no binding at all is made.
            if (group_fault == null || group_arc == null || group_panel == null || group_vd == null || group_wire == null || group_fixture == null)
            {
                return "Configuration error.\nGroups missing from shared parameters file.";
            }

            //Panels
            var setPanels = doc.Application.Create.NewCategorySet();
            // Each category gets a set holding only that category and its own InstanceBinding,
            // built once and reused for every parameter bound to it. BindParameter inserts this
            // binding only for a definition with no binding yet; later categories are merged into
            // whatever binding the document then holds.
            Category catPanels = doc.Settings.Categories.get_Item(BuiltInCategory.OST_ElectricalEquipment);
            setPanels.Insert(catPanels);
            // NewInstanceBinding makes the parameter a per-instance value on elements of the
            // categories in the set, here electrical equipment.
            var bindingPanel = doc.Application.Create.NewInstanceBinding(setPanels);

            //Circuits
            var setCircuits = doc.Application.Create.NewCategorySet();
            Category catCircuits = doc.Settings.Categories.get_Item(BuiltInCategory.OST_ElectricalCircuit);
            setCircuits.Insert(catCircuits);
            // Circuits and wires get separate bindings; every Circuit-group name below is bound to
            // both, so each such definition ends up covering the two categories.
            var bindingCircuits = doc.Application.Create.NewInstanceBinding(setCircuits);

            //Wires
            var setWires = doc.Application.Create.NewCategorySet();
            Category catWires = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Wire);
            setWires.Insert(catWires);
            var bindingWires = doc.Application.Create.NewInstanceBinding(setWires);

            //Devices
            var setDevices = doc.Application.Create.NewCategorySet();
            Category catDevices = doc.Settings.Categories.get_Item(BuiltInCategory.OST_ElectricalFixtures);
            setDevices.Insert(catDevices);
            // Fixtures, lighting devices, lighting fixtures, mechanical and specialty equipment
            // form the five device categories. The OCP, fixture, feeder, voltage-drop, fault and
            // last-modified lists bind to all five, some also to panels, circuits and wires.
            var bindingDevices = doc.Application.Create.NewInstanceBinding(setDevices);

            //Lighting Devices
            var setLightingDevices = doc.Application.Create.NewCategorySet();
            Category catLightingDevices = doc.Settings.Categories.get_Item(BuiltInCategory.OST_LightingDevices);
            setLightingDevices.Insert(catLightingDevices);
            var bindingLightingDevices = doc.Application.Create.NewInstanceBinding(setLightingDevices);

            //Lighting
            var setLighting = doc.Application.Create.NewCategorySet();
            Category catLighting = doc.Settings.Categories.get_Item(BuiltInCategory.OST_LightingFixtures);
            setLighting.Insert(catLighting);
            var bindingLighting = doc.Application.Create.NewInstanceBinding(setLighting);

            //Mechanical Equipment
            var setMechanical = doc.Application.Create.NewCategorySet();
            Category catMechanical = doc.Settings.Categories.get_Item(BuiltInCategory.OST_MechanicalEquipment);
            setMechanical.Insert(catMechanical);
            var bindingMechanical = doc.Application.Create.NewInstanceBinding(setMechanical);

            //Specialty Equipment
            var setSpecialty = doc.Application.Create.NewCategorySet();
            Category catSpecialty = doc.Settings.Categories.get_Item(BuiltInCategory.OST_SpecialityEquipment);
            setSpecialty.Insert(catSpecialty);
            var bindingSpecialty = doc.Application.Create.NewInstanceBinding(setSpecialty);

            // One transaction holds every binding change below; its commit status at the end
            // decides between the empty success string and an error message.
            using (Transaction tr = new Transaction(doc, "Added DME shared parameters"))
            {
                tr.Start();
                // BindParameter appends a newline and the parameter name: to sUpdateError when
                // extending an existing binding fails, to sCreateError when a first insert fails.
                // Both stay empty when every call succeeds.
                string sUpdateError = "";
                string sCreateError = "";

                // Panel-group names bound to electrical equipment only. Each name is looked up in
                // the group, so a name listed here but absent from the file is reported rather
                // than bound.
                List<string> arrParameters = new List<string>
                    {
                    "DMET_PanelTree_Label",
                    "DMET_PanelTree_SortOrder",

                    "DMET_Feeder_WireCallout",
                    "DMET_Feeder_WireCalloutCompact",
                    "DMET_Feeder_FeederID",
                    "DMET_Feeder_WireAmpacity",
                    "DMET_Feeder_TripSize",
                    "DMET_Feeder_Trip_Poles",
                    "DMET_Feeder_FrameSize",
                    "DMET_Feeder_Display",
                    "DMET_Feeder_Length_ft",
                    "DMET_Feeder_Length_m",
                    "DMET_Feeder_ZPer1000ft",
                    "DMET_Feeder_EffectiveZPer1000ft",
                    "DMET_Feeder_XPer1000ft",
                    "DMET_Feeder_RPer1000ft",
                    "DMET_Feeder_ConductorWireSize",
                    "DMET_Feeder_ConductorWireSizeOnly",
                    "DMET_Feeder_ConductorWireArea",
                    "DMET_Feeder_ConduitSize",
                    "DMET_Feeder_NeutralWireSize",
                    "DMET_Feeder_GroundWireSize",
                    "DMET_Feeder_IGConductor",
                    "DMET_Feeder_ParallelRuns",
                    "DMET_Feeder_ConduitFill",

                    "DMET_Feeder1_Length_ft",
                    "DMET_Feeder1_Length_m",
                    "DMET_Feeder1_ZPer1000ft",
                    "DMET_Feeder1_EffectiveZPer1000ft",
                    "DMET_Feeder1_XPer1000ft",
                    "DMET_Feeder1_RPer1000ft",
                    "DMET_Feeder1_ConductorWireSize",
                    "DMET_Feeder1_ConductorWireSizeOnly",
                    "DMET_Feeder1_ConductorWireArea",
                    "DMET_Feeder1_ConduitSize",
                    "DMET_Feeder1_NeutralWireSize",
                    "DMET_Feeder1_GroundWireSize",

                    "DMET_Feeder2_WireCallout",
                    "DMET_Feeder2_WireCalloutCompact",
                    "DMET_Feeder2_FeederID",
                    "DMET_Feeder2_WireAmpacity",
                    "DMET_Feeder2_TripSize",
                    "DMET_Feeder2_FrameSize",
                    "DMET_Feeder2_Display",
                    "DMET_Feeder2_Length_ft",
                    "DMET_Feeder2_Length_m",
                    "DMET_Feeder2_ZPer1000ft",
                    "DMET_Feeder2_EffectiveZPer1000ft",
                    "DMET_Feeder2_XPer1000ft",
                    "DMET_Feeder2_RPer1000ft",
                    "DMET_Feeder2_ConductorWireSize",
                    "DMET_Feeder2_ConductorWireSizeOnly",
                    "DMET_Feeder2_ConductorWireArea",
                    "DMET_Feeder2_ConduitSize",
                    "DMET_Feeder2_NeutralWireSize",
                    "DMET_Feeder2_GroundWireSize",
                    "DMET_Feeder2_IGConductor",
                    "DMET_Feeder2_ParallelRuns",
                    "DMET_Feeder2_ConduitFill",

                    "DMET_Panel_BusAmps",
                    "DMET_Panel_MainDisconnectTripSize",
                    "DMET_Panel_MainDisconnectFrameSize",
                    "DMET_Panel_MainDisconnectPoles",
                    "DMET_Panel_MainDisconnectType",
                    "DMET_Panel_MainDisconnect",
                    "DMET_Panel_Lugs",
                    "DMET_Panel_LineToLineVoltage",
                    "DMET_Panel_LineToNeutralVoltage",
                    "DMET_Panel_Distribution_System",
                    "DMET_Panel_UpstreamDescription",
                    "DMET_Panel_UpstreamDescription2",
                    "DMET_Panel_FedFrom",
                    "DMET_Panel_FedFromCircuit",
                    "DMET_Panel_FedFrom2",
                    "DMET_Panel_FedFromCircuit2",

                    "DMET_Transformer_KFactor",
                    "DMET_Transformer_kVA",
                    "DMET_Transformer_Z",
                    "DMET_Transformer_XRRatio",
                    "DMET_Transformer_Secondary_Distribution_System",

                    "DMEN_Transformer_VA",
                    "DMEN_Transformer_PrimaryCurrent_Connected",
                    "DMEN_Transformer_PrimaryCurrent_Calculated",
                    "DMEN_Transformer_Z",
                    "DMEN_Transformer_XRRatio",

                    "DMET_MainOCP_Setting_Description",
                    "DMET_MainOCP_Setting_LTDelay",
                    "DMET_MainOCP_Setting_STPickup",
                    "DMET_MainOCP_Setting_STDelay",
                    "DMET_MainOCP_Setting_I2T",
                    "DMET_MainOCP_Setting_InstPickup",

                    "DMET_OCP2_Setting_Description",
                    "DMET_OCP2_Setting_LTDelay",
                    "DMET_OCP2_Setting_STPickup",
                    "DMET_OCP2_Setting_STDelay",
                    "DMET_OCP2_Setting_I2T",
                    "DMET_OCP2_Setting_InstPickup",
                    };
                // Every list below runs the same loop: look the name up in one group, show a
                // message box when it is missing, otherwise bind it to one or more categories. A
                // missing name stops neither the loop nor the transaction.
                foreach (string sParameter in arrParameters)
                {
                    Definition def = group_panel.Definitions.get_Item(sParameter);
                    if (def == null)
                    {
                        // The warning appears at once, while the transaction is open, and the name
                        // goes into neither error string, so it has no effect on the returned
                        // message.
                        DMUtil.MessageBox(sParameter + " is null");
                    }
                    else
                    {
                        // First binding for each Panel-group definition; it covers electrical
                        // equipment only, so later lists that name the same definition can widen
                        // its categories.
                        BindParameter(doc, sParameter, def, catPanels, bindingPanel, ref sCreateError, ref sUpdateError);
                    }
                }

                // Fault-group names, bound to electrical equipment; some reappear in
                // faultVDParameters, which extends them to the device categories.
                string[] arrFaultParameters = new string[] {
                        "DMET_Fault_Display",

                        "DMET_Fault_FaultAtDevice",
                        "DMET_Fault_FaultAtDevice_NoWarnings",

                        "DMET_Fault_FedFromFault",

                        "DMET_Fault_Transformer_FaultAtPrimary",

                        "DMET_Fault_FaultUtility",

                        "DMET_Fault_FaultMotorTotal",
                        "DMET_Fault_FaultMotorDirectlyConnected",
                        };
                foreach (string sParameter in arrFaultParameters)
                {
                    Definition def = group_fault.Definitions.get_Item(sParameter);
                    if (def == null)
                    {
                        DMUtil.MessageBox(sParameter + " is null");
                    }
                    else
                    {
                        BindParameter(doc, sParameter, def, catPanels, bindingPanel, ref sCreateError, ref sUpdateError);
                    }
                }

                // Arc-flash group names bound to electrical equipment; the _cal and _J, _ft and
                // _mm, _inch and _mm forms are separate definitions and each is bound on its own.
                string[] arrAFParameters = new string[] {
                        "DMET_ArcFlash_MaximumIncidentEnergy_cal",
                        "DMET_ArcFlash_MaximumIncidentEnergy_J",

                        "DMET_ArcFlash_WorkingDistance_ft",
                        "DMET_ArcFlash_WorkingDistance_mm",

                        "DMET_ArcFlash_ProtectionBoundaryDistance_ft",
                        "DMET_ArcFlash_ProtectionBoundaryDistance_mm",

                        "DMET_ArcFlash_Calculate",
                        "DMET_ArcFlash_ElectrodeConfiguration",
                        "DMET_ArcFlash_EnclosureWidth_inch",
                        "DMET_ArcFlash_EnclosureWidth_mm",
                        "DMET_ArcFlash_EnclosureHeight_inch",
                        "DMET_ArcFlash_EnclosureHeight_mm",
                        "DMET_ArcFlash_EnclosureDepth_inch",
                        "DMET_ArcFlash_EnclosureDepth_mm",
                        "DMET_ArcFlash_ConductorGap_inch",
                        "DMET_ArcFlash_ConductorGap_mm",
                        "DMET_ArcFlash_ArcingCurrentMaximum",
                        "DMET_ArcFlash_ArcingCurrentReduced",
                        "DMET_ArcFlash_IncidentEnergyAtMaximumCurrent_cal",
                        "DMET_ArcFlash_IncidentEnergyAtMaximumCurrent_J",
                        "DMET_ArcFlash_IncidentEnergyAtReducedCurrent_cal",
                        "DMET_ArcFlash_IncidentEnergyAtReducedCurrent_J",
                        "DMET_ArcFlash_TripTime",
                        "DMET_ArcFlash_TripTimeAtMaximumCurrent",
                        "DMET_ArcFlash_TripTimeAtReducedCurrent",
                        };
                foreach (string sParameter in arrAFParameters)
                {
                    Definition def = group_arc.Definitions.get_Item(sParameter);
                    if (def == null)
                    {
                        DMUtil.MessageBox(sParameter + " is null");
                    }
                    else
                    {
                        BindParameter(doc, sParameter, def, catPanels, bindingPanel, ref sCreateError, ref sUpdateError);
                    }
                }

                // Voltage Drop group names bound to electrical equipment; DMET_ and DMEN_ names
                // are distinct definitions and are bound in the same way.
                string[] arrVDParameters = new string[] {
                        "DMET_VoltageDrop_Display",

                        "DMET_VoltageDrop_Feeder",
                        "DMET_VoltageDrop_Feeder_NoWarnings",

                        "DMET_VoltageDrop_Feeder1",
                        "DMET_VoltageDrop_Feeder2",

                        "DMET_VoltageDrop_Transformer",

                        "DMET_VoltageDrop_MaxCircuit_Number",

                        "DMET_VoltageDrop_MaxCircuit_WireCallout",
                        "DMET_VoltageDrop_MaxCircuit_WireCalloutCompact",
                        "DMET_VoltageDrop_MaxCircuit_ConductorWireSize",
                        "DMET_VoltageDrop_MaxCircuit_ConductorWireSizeOnly",
                        "DMET_VoltageDrop_MaxCircuit_Length_ft",
                        "DMET_VoltageDrop_MaxCircuit_Length_m",
                        "DMEN_VoltageDrop_MaxCircuit_Length",

                        "DMET_VoltageDrop_MaxCircuit",
                        "DMET_VoltageDrop_MaxCircuit_NoWarnings",
                        "DMET_VoltageDrop_Total",
                        "DMET_VoltageDrop_Total_NoWarnings",

                        "DMEN_VoltageDrop_MaxCircuit",
                        "DMEN_VoltageDrop_Total",
                        };
                foreach (string sParameter in arrVDParameters)
                {
                    Definition def = group_vd.Definitions.get_Item(sParameter);
                    if (def == null)
                    {
                        DMUtil.MessageBox(sParameter + " is null");
                    }
                    else
                    {
                        BindParameter(doc, sParameter, def, catPanels, bindingPanel, ref sCreateError, ref sUpdateError);
                    }
                }

                // Circuit-group names; each found definition is bound twice, first to electrical
                // circuits and then to wires.
                List<string> arrCircuitParameters = new List<string>
                    {
                    "DMET_Circuit_WireCallout",
                    "DMET_Circuit_WireCalloutCompact",
                    "DMET_Circuit_WireCalloutHR",

                    "DMET_Circuit_FeederID",

                    "DMET_Circuit_ConductorWireSize",
                    "DMET_Circuit_ConductorWireSizeOnly",
                    "DMET_Circuit_GroundWireSize",
                    "DMET_Circuit_NeutralWireSize",
                    "DMET_Circuit_ConduitSize",
                    "DMET_Circuit_ParallelRuns",
                    "DMET_Circuit_ConduitFill",
                    "DMET_Circuit_VoltageDrop",
                    "DMET_Circuit_VoltageDrop_Total",
                    "DMET_Circuit_Length_ft",
                    "DMET_Circuit_Length_m",

                    "DMET_Circuit_FaultAtDevice",
                    "DMET_Circuit_FaultAtDevice_NoWarnings",
                    "DMET_Circuit_FaultUtility",
                    "DMET_Circuit_FaultMotorTotal",
                    "DMET_Circuit_FaultMotorDirectlyConnected",

                    "DMET_Circuit_ConductorWireSize_Original",
                    "DMET_Circuit_VoltageDrop_Original",
                    "DMET_Circuit_VoltageDrop_Total_Original",
                    "DMET_Circuit_VoltageDrop_Upsized",

                    "DMEN_Circuit_VoltageDrop_Upsized",

                    "DMET_Circuit_Type",
                    };
                foreach (string sParameter in arrCircuitParameters)
                {
                    Definition def = group_wire.Definitions.get_Item(sParameter);
                    if (def == null)
                    {
                        DMUtil.MessageBox(sParameter + " is null");
                    }
                    else
                    {
                        // On a new project the first call inserts bindingCircuits; the second
                        // finds that binding, sees that wires are missing and re-inserts it with
                        // both categories. For DMET_Circuit_Type that means Insert with circuits,
                        // then ReInsert with circuits and wires.
                        BindParameter(doc, sParameter, def, catCircuits, bindingCircuits, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catWires, bindingWires, ref sCreateError, ref sUpdateError);
                    }
                }
                // Overcurrent-protection setting names from the Panel group, spread over all eight
                // categories built above.
                List<string> arrOCPParameters = new List<string>
                    {
                    "DMET_OCP_Setting_Description",
                    "DMET_OCP_Setting_LTDelay",
                    "DMET_OCP_Setting_STPickup",
                    "DMET_OCP_Setting_STDelay",
                    "DMET_OCP_Setting_I2T",
                    "DMET_OCP_Setting_InstPickup",
                    };
                // The eight calls run in a fixed order for each name: panels get the first insert,
                // and each of the other seven categories is then added by ReInsert unless already
                // present.
                foreach (string sParameter in arrOCPParameters)
                {
                    Definition def = group_panel.Definitions.get_Item(sParameter);
                    if (def == null)
                    {
                        DMUtil.MessageBox(sParameter + " is null");
                    }
                    else
                    {
                        BindParameter(doc, sParameter, def, catPanels, bindingPanel, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catDevices, bindingDevices, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catLightingDevices, bindingLightingDevices, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catLighting, bindingLighting, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catMechanical, bindingMechanical, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catSpecialty, bindingSpecialty, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catCircuits, bindingCircuits, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catWires, bindingWires, ref sCreateError, ref sUpdateError);
                    }
                }
                // Numeric counterparts of panel and feeder values from the Panel group, bound to
                // electrical equipment. Several of these names appear again in feederParameters,
                // which only widens their categories.
                List<string> newGroupParameters = new List<string>
                        {
                        "DMEN_Panel_LineToNeutralVoltage",
                        "DMEN_Panel_LineToLineVoltage",
                        "DMEN_Feeder_WireAmpacity",
                        "DMEN_Feeder_TripSize",
                        "DMEN_Feeder_FrameSize",
                        "DMEN_Feeder_Length",
                        "DMEN_Feeder_ZPer1000ft",
                        "DMEN_Feeder_EffectiveZPer1000ft",
                        "DMEN_Feeder_XPer1000ft",
                        "DMEN_Feeder_RPer1000ft",
                        "DMEN_Feeder_ConductorWireArea",
                        "DMEN_Feeder_NeutralWireArea",
                        "DMEN_Feeder_NeutralWireCount",
                        "DMEB_Feeder_NeutralDouble",
                        "DMEN_Feeder_GroundWireArea",
                        "DMEN_Feeder_ConduitArea",
                        "DMEN_Feeder_ParallelRuns",
                        "DMEN_Feeder_ConduitFill",

                        "DMEN_Feeder2_WireAmpacity",
                        "DMEN_Feeder2_TripSize",
                        "DMEN_Feeder2_FrameSize",
                        "DMEN_Feeder2_Length",
                        "DMEN_Feeder2_ZPer1000ft",
                        "DMEN_Feeder2_EffectiveZPer1000ft",
                        "DMEN_Feeder2_XPer1000ft",
                        "DMEN_Feeder2_RPer1000ft",
                        "DMEN_Feeder2_ConductorWireArea",
                        "DMEN_Feeder2_NeutralWireArea",
                        "DMEN_Feeder2_NeutralWireCount",
                        "DMEB_Feeder2_NeutralDouble",
                        "DMEN_Feeder2_GroundWireArea",
                        "DMEN_Feeder2_ConduitArea",
                        "DMEN_Feeder2_ParallelRuns",
                        "DMEN_Feeder2_ConduitFill",

                        "DMEN_Panel_MainDisconnectTripSize",
                        "DMEN_Panel_MainDisconnectFrameSize",
                        "DMEN_Panel_MainDisconnectPoles",
                        "DMEN_Panel_MainDisconnectType",
                        "DMEN_Panel_LugsType",
                        };
                foreach (string sParameter in newGroupParameters)
                {
                    Definition def = group_panel.Definitions.get_Item(sParameter);
                    if (def == null)
                    {
                        DMUtil.MessageBox(sParameter + " is null");
                    }
                    else
                    {
                        BindParameter(doc, sParameter, def, catPanels, bindingPanel, ref sCreateError, ref sUpdateError);
                    }
                }
                // Numeric fault values bound to electrical equipment; the first-feeder and
                // second-feeder fed-from names are listed along with the single one.
                string[] faultParameters = new string[] {
                        "DMEN_Fault_FaultAtDevice",

                        "DMEN_Fault_FedFromFault",
                        "DMEN_Fault_FedFromFault1",
                        "DMEN_Fault_FedFromFault2",

                        "DMEN_Fault_Transformer_FaultAtPrimary",

                        "DMEN_Fault_FaultUtility",

                        "DMEN_Fault_FaultMotorTotal",
                        "DMEN_Fault_FaultMotorDirectlyConnected",
                        };
                foreach (string sParameter in faultParameters)
                {
                    Definition def = group_fault.Definitions.get_Item(sParameter);
                    if (def == null)
                    {
                        DMUtil.MessageBox(sParameter + " is null");
                    }
                    else
                    {
                        BindParameter(doc, sParameter, def, catPanels, bindingPanel, ref sCreateError, ref sUpdateError);
                    }
                }
                // Numeric arc-flash values, bound to electrical equipment only.
                string[] arcflashParameters = new string[] {
                        "DMEN_ArcFlash_MaximumIncidentEnergy",
                        "DMEN_ArcFlash_WorkingDistance",
                        "DMEN_ArcFlash_ProtectionBoundaryDistance",

                        "DMEN_ArcFlash_EnclosureWidth",
                        "DMEN_ArcFlash_EnclosureHeight",
                        "DMEN_ArcFlash_EnclosureDepth",

                        "DMEN_ArcFlash_ConductorGap",
                        "DMEN_ArcFlash_ArcingCurrentMaximum",
                        "DMEN_ArcFlash_ArcingCurrentReduced",
                        "DMEN_ArcFlash_IncidentEnergyAtMaximumCurrent",
                        "DMEN_ArcFlash_IncidentEnergyAtReducedCurrent",
                        "DMEN_ArcFlash_TripTime",
                        "DMEN_ArcFlash_TripTimeAtMaximumCurrent",
                        "DMEN_ArcFlash_TripTimeAtReducedCurrent",
                        };
                foreach (string sParameter in arcflashParameters)
                {
                    Definition def = group_arc.Definitions.get_Item(sParameter);
                    if (def == null)
                    {
                        DMUtil.MessageBox(sParameter + " is null");
                    }
                    else
                    {
                        BindParameter(doc, sParameter, def, catPanels, bindingPanel, ref sCreateError, ref sUpdateError);
                    }
                }
                // Numeric voltage-drop values for feeders and transformers, bound to electrical
                // equipment.
                string[] groupVDParameters = new string[] {
                        "DMEN_VoltageDrop_Feeder",
                        "DMEN_VoltageDrop_Feeder1",
                        "DMEN_VoltageDrop_Feeder2",
                        "DMEN_VoltageDrop_Transformer",
                        };
                foreach (string sParameter in groupVDParameters)
                {
                    Definition def = group_vd.Definitions.get_Item(sParameter);
                    if (def == null)
                    {
                        DMUtil.MessageBox(sParameter + " is null");
                    }
                    else
                    {
                        BindParameter(doc, sParameter, def, catPanels, bindingPanel, ref sCreateError, ref sUpdateError);
                    }
                }
                // Numeric Circuit-group names bound to circuits and wires in the same two-call
                // pattern as the text circuit names.
                List<string> circuitNewGroupParameters = new List<string>
                        {
                        "DMEN_Circuit_ConductorWireArea",
                        "DMEN_Circuit_NeutralWireArea",
                        "DMEN_Circuit_GroundWireArea",
                        "DMEN_Circuit_ConduitArea",
                        "DMEN_Circuit_ParallelRuns",
                        "DMEN_Circuit_ConduitFill",
                        "DMEN_Circuit_VoltageDrop",
                        "DMEN_Circuit_VoltageDrop_Total",
                        "DMEN_Circuit_Length",

                        "DMEN_Circuit_FaultAtDevice",
                        "DMEN_Circuit_FaultUtility",
                        "DMEN_Circuit_FaultMotorTotal",
                        "DMEN_Circuit_FaultMotorDirectlyConnected",

                        "DMEN_Circuit_VoltageDrop_Upsized",
                        };
                foreach (string sParameter in circuitNewGroupParameters)
                {
                    Definition def = group_wire.Definitions.get_Item(sParameter);
                    if (def == null)
                    {
                        DMUtil.MessageBox(sParameter + " is null");
                    }
                    else
                    {
                        BindParameter(doc, sParameter, def, catCircuits, bindingCircuits, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catWires, bindingWires, ref sCreateError, ref sUpdateError);
                    }
                }
                // Fixture-group names for devices and equipment. The five device categories come
                // first and electrical equipment last, so on a new project the first insert is for
                // electrical fixtures and the rest arrive by ReInsert.
                List<string> UtilNewGroupParameters = new List<string>
                        {
                        "DMEN_Fixture_Elevation",
                        "DMET_Instance_CircuitDescription",
                        "DMET_Instance_ThisDescription",
                        "DMEN_Equipment_FLA",
                        "DMEN_Equipment_MCA",
                        "DMEN_Equipment_MOCP",
                        };
                foreach (string sParameter in UtilNewGroupParameters)
                {
                    Definition def = group_fixture.Definitions.get_Item(sParameter);
                    if (def == null)
                    {
                        DMUtil.MessageBox(sParameter + " is null");
                    }
                    else
                    {
                        BindParameter(doc, sParameter, def, catDevices, bindingDevices, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catLightingDevices, bindingLightingDevices, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catLighting, bindingLighting, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catMechanical, bindingMechanical, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catSpecialty, bindingSpecialty, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catPanels, bindingPanel, ref sCreateError, ref sUpdateError);
                    }
                }
                // Feeder names that the Panel lists above already bind to electrical equipment
                // when their definitions exist; the calls here add the five device categories,
                // normally through the ReInsert path.
                List<string> feederParameters = new List<string>
                        {
                        "DMET_Feeder_WireCallout",
                        "DMET_Feeder_WireCalloutCompact",
                        "DMET_Feeder_FeederID",
                        "DMET_Feeder_ConductorWireSize",
                        "DMET_Feeder_ConductorWireSizeOnly",
                        "DMET_Feeder_GroundWireSize",
                        "DMET_Feeder_NeutralWireSize",
                        "DMET_Feeder_ConduitSize",
                        "DMET_Feeder_ParallelRuns",
                        "DMET_Feeder_ConduitFill",

                        "DMET_Feeder_Length_ft",
                        "DMET_Feeder_Length_m",

                        "DMET_Feeder_TripSize",
                        "DMET_Feeder_Trip_Poles",
                        "DMET_Feeder_FrameSize",

                        "DMEN_Feeder_ConductorWireArea",
                        "DMEN_Feeder_NeutralWireArea",
                        "DMEN_Feeder_GroundWireArea",
                        "DMEN_Feeder_ConduitArea",
                        "DMEN_Feeder_ParallelRuns",
                        "DMEN_Feeder_ConduitFill",

                        "DMEN_Feeder_Length",

                        "DMEN_Feeder_TripSize",
                        "DMEN_Feeder_FrameSize",
                        };
                // Lookup is in the Panel group again, so a definition that was missing earlier is
                // missing here too and is reported a second time.
                foreach (string sParameter in feederParameters)
                {
                    Definition def = group_panel.Definitions.get_Item(sParameter);
                    if (def == null)
                    {
                        DMUtil.MessageBox(sParameter + " is null");
                    }
                    else
                    {
                        BindParameter(doc, sParameter, def, catDevices, bindingDevices, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catLightingDevices, bindingLightingDevices, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catLighting, bindingLighting, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catMechanical, bindingMechanical, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catSpecialty, bindingSpecialty, ref sCreateError, ref sUpdateError);
                    }
                }
                // Feeder voltage-drop values in text and numeric form, extended to the five device
                // categories.
                List<string> groupVDMEParameters = new List<string>
                        {
                        "DMET_VoltageDrop_Feeder",
                        "DMEN_VoltageDrop_Feeder",
                        };
                foreach (string sParameter in groupVDMEParameters)
                {
                    Definition def = group_vd.Definitions.get_Item(sParameter);
                    if (def == null)
                    {
                        DMUtil.MessageBox(sParameter + " is null");
                    }
                    else
                    {
                        BindParameter(doc, sParameter, def, catDevices, bindingDevices, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catLightingDevices, bindingLightingDevices, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catLighting, bindingLighting, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catMechanical, bindingMechanical, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catSpecialty, bindingSpecialty, ref sCreateError, ref sUpdateError);
                    }
                }
                // Fault names already bound to electrical equipment, extended to the five device
                // categories.
                string[] faultVDParameters = new string[] {
                        "DMET_Fault_FaultAtDevice",
                        "DMET_Fault_FaultAtDevice_NoWarnings",
                        "DMET_Fault_FaultUtility",
                        "DMET_Fault_FaultMotorTotal",
                        "DMET_Fault_FaultMotorDirectlyConnected",

                        "DMEN_Fault_FaultAtDevice",
                        "DMEN_Fault_FaultUtility",
                        "DMEN_Fault_FaultMotorTotal",
                        "DMEN_Fault_FaultMotorDirectlyConnected",
                        };
                foreach (string sParameter in faultVDParameters)
                {
                    Definition def = group_fault.Definitions.get_Item(sParameter);
                    if (def == null)
                    {
                        DMUtil.MessageBox(sParameter + " is null");
                    }
                    else
                    {
                        BindParameter(doc, sParameter, def, catDevices, bindingDevices, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catLightingDevices, bindingLightingDevices, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catLighting, bindingLighting, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catMechanical, bindingMechanical, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catSpecialty, bindingSpecialty, ref sCreateError, ref sUpdateError);
                    }
                }
                // A single name bound to all eight categories; the array form keeps it in the same
                // loop pattern as the other lists.
                string[] MEParameter = new string[] {
                        "DMET_LastModified",
                        };
                foreach (string sParameter in MEParameter)
                {
                    Definition def = group_panel.Definitions.get_Item(sParameter);
                    if (def == null)
                    {
                        DMUtil.MessageBox(sParameter + " is null");
                    }
                    else
                    {
                        BindParameter(doc, sParameter, def, catPanels, bindingPanel, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catDevices, bindingDevices, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catLightingDevices, bindingLightingDevices, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catLighting, bindingLighting, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catMechanical, bindingMechanical, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catSpecialty, bindingSpecialty, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catCircuits, bindingCircuits, ref sCreateError, ref sUpdateError);
                        BindParameter(doc, sParameter, def, catWires, bindingWires, ref sCreateError, ref sUpdateError);
                    }
                }

                // Any status other than Committed means none of the bindings made in this
                // transaction took effect.
                TransactionStatus status = tr.Commit();
                // The user's shared parameter file is restored right after the commit, whether it
                // succeeded or not.
                doc.Application.SharedParametersFilename = originalFilename;
                if (status != TransactionStatus.Committed)
                {
                    // A failed commit with no recorded Insert or ReInsert failure in a workshared
                    // model is treated as a checkout problem, and the message names the users who
                    // own worksets.
                    if (sUpdateError == "" && sCreateError == "" && doc.IsWorkshared)
                    {
                        // The user list can be empty when no workset has an owner; the message is
                        // built either way, with no names under its heading.
                        IList<string> currentUsers = GetCurrentUsers(doc);
                        string sCheckOutPermissionError = "ElectroBIM initialization failed.\n\nTypically, this failure occurs when another user accessed a workshared central model for which ElectroBIM has not been initialized, and that user initialized ElectroBIM but has not synced their changes.\n\nThe following users are currently accessing this model:\n" + string.Join("\n", currentUsers) + "\n\nHave these users sync and relinquish their elements and worksets, then try running an ElectroBIM command again.\n\nIf worksharing is not enabled for this model, or if you continue receiving this error, contact us.";
                        return sCheckOutPermissionError;
                    }

                    // Each error string already starts with a newline, so appended names land one
                    // per line; sUpdateError holding "\nA\nB" prints a heading followed by A and B
                    // on their own lines.
                    string sError = "Error configuring shared parameters." + "\n\nRevit should have displayed additional errors, which need to be resolved. Running the \"Synchronize with Central\" command typically helps." + "\n\nResolve the Revit errors, then run an ElectroBIM command again. If you continue receiving this error, contact us.";
                    if (sUpdateError != "")
                    {
                        sError = sError + "\nError updating shared parameters:" + sUpdateError;
                    }
                    if (sCreateError != "")
                    {
                        sError = sError + "\nError creating shared parameters:" + sCreateError;
                    }
                    return sError;
                }
            }
            // Empty string means success; it is also returned when the commit succeeded even
            // though some names were reported missing by message box.
            return "";
        }

        /// <summary>
        /// Returns the distinct non-empty owner names of the document's worksets; the order comes
        /// from the hash set and is not sorted.
        /// </summary>
        public static List<string> GetCurrentUsers(Document doc)
        {
            // A document without worksharing has no owners to report, so an empty list is returned
            // rather than null.
            if (!doc.IsWorkshared)
            {
                return new List<string>();
            }

            // Get a FilteredWorksetCollector object.
            FilteredWorksetCollector fwc = new FilteredWorksetCollector(doc);

            ICollection<Workset> worksets = fwc.ToWorksets();

            // The set removes repeats when one user owns several worksets: owners A, A and B give
            // the list A, B.
            HashSet<string> users = new HashSet<string>();
            foreach (Workset wset in worksets)
            {
                // Worksets whose owner is null or empty are skipped, so they add nothing to the
                // list.
                if (!string.IsNullOrEmpty(wset.Owner))
                {
                    users.Add(wset.Owner);
                }
            }

            return users.ToList();
        }

        /// <summary>
        /// Job that adds one-line parameters to a distribution-equipment family while a progress
        /// dialog is shown. The constructor stores the target and three switches, StartJob opens
        /// the dialog, and DoWork, run when the dialog has first rendered, does all the document
        /// work.
        /// </summary>
        public class LoadDistributionEquipmentOneLineParametersClass
        {
            /// <summary>
            /// _f may be null, in which case _doc itself is edited as the family document;
            /// _feeder2, _xfmr and _all each queue extra lists in DoWork.
            /// </summary>
            public LoadDistributionEquipmentOneLineParametersClass(Family _f, Document _doc, bool _feeder2, bool _xfmr, bool _all)
            {
                doc = _doc;
                fam = _f;
                feeder2 = _feeder2;
                all = _all;
                xfmr = _xfmr;
            }

            /// <summary>
            /// The handler is attached before ShowDialog so DoWork is already subscribed when the
            /// dialog raises ContentRendered.
            /// </summary>
            public void StartJob()   //Job is created
            {
                DMProgressBar progressBar = new DMProgressBar("Configuring single-line diagram family");
                progressBar.ContentRendered += DoWork;
                progressBar.ShowDialog();
            }

            /// <summary>
            /// Private auto-properties hold the constructor arguments; nothing in the class changes
            /// them afterwards.
            /// </summary>
            private Document doc { get; set; }
            private Family fam { get; set; }
            private bool all { get; set; }
            private bool xfmr { get; set; }
            private bool feeder2 { get; set; }
            /// <summary>
            /// Checks the loaded flag again, opens the shared file and the family, queues
            /// group-and-name pairs according to the switches, adds each missing pair in its own
            /// transaction while updating the percentage, then marks the family, loads it back into
            /// the project and closes the family document.
            /// </summary>
            public void DoWork(object sender, EventArgs e)
            {
                // The dialog that raised the event is used for progress updates and for
                // JobCompleted, which each early exit calls before returning.
                DMProgressBar worker = sender as DMProgressBar;
                DMElementInfo info = null;
                if (fam != null)
                {
                    info = ElementInfo.GetOneLineFamilyInfo(fam);
                }
                // Work is skipped when the family's info already holds a non-zero
                // iParametersLoaded; without a family or without an info object the work always
                // runs.
                if (info == null || info.GetInt("iParametersLoaded") == 0)
                {
                    // Each pair keeps a name with the group its definition comes from, so one loop
                    // can add names from different groups. The same pair may be queued twice; the
                    // second is skipped because the parameter then already exists.
                    List<Tuple<DefinitionGroup, string>> arrParameterGroups = new List<Tuple<DefinitionGroup, string>>();

                    // The caller's shared parameter file is saved here and restored only after the
                    // family has been loaded back.
                    string originalFilename = doc.Application.SharedParametersFilename;
                    doc.Application.SharedParametersFilename = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + SharedParametersFilename;
                    // Unlike the project path, the file is opened straight through the
                    // application, without a title string.
                    DefinitionFile df = doc.Application.OpenSharedParameterFile();
                    if (df == null)
                    {
                        worker.JobCompleted();
                        return;
                    }

                    // docEdit is the document that receives every change below; for a family it is
                    // a separate family document opened for editing.
                    Document docEdit;
                    if (fam != null)
                    {
                        // Changes made in docEdit reach the project only through LoadFamily near
                        // the end.
                        docEdit = DMUtil.EditFamilyWithoutWarnings(doc, fam);
                    }
                    else
                    {
                        docEdit = doc;
                    }
                    // The finally block below runs on every exit from here, including the early
                    // return when a group is missing.
                    try
                    {
                        // Info for the family document itself, separate from the project-side info
                        // read above; it receives the loaded flag after the additions.
                        DMElementInfo info2 = ElementInfo.GetFamilyInfo(docEdit.OwnerFamily);
                        DefinitionGroup group_fault = df.Groups.get_Item("Fault");
                        DefinitionGroup group_arc = df.Groups.get_Item("Arc-flash");
                        DefinitionGroup group_panel = df.Groups.get_Item("Panel");
                        DefinitionGroup group_vd = df.Groups.get_Item("Voltage Drop");
                        DefinitionGroup group_rd = df.Groups.get_Item("Revit Duplicate");
                        // Five groups are required here, including Revit Duplicate; Circuit and
                        // Fixture are not read by this job.
                        if (group_fault == null || group_arc == null || group_panel == null || group_vd == null || group_rd == null)
                        {
                            worker.JobCompleted();
                            return;
                        }

                        // Base set queued for every family: feeder, panel and upstream text values
                        // from the Panel group.
                        List<string> newGeneralParameters = new List<string>
                                {
                                "DMET_Feeder_WireCallout",
                                "DMET_Feeder_WireCalloutCompact",
                                "DMET_Feeder_FeederID",
                                "DMET_Feeder_WireAmpacity",
                                "DMET_Feeder_TripSize",
                                "DMET_Feeder_Trip_Poles",
                                "DMET_Feeder_FrameSize",
                                "DMET_Feeder_ConductorWireSize",
                                "DMET_Feeder_ConductorWireSizeOnly",
                                "DMET_Feeder_ConduitSize",
                                "DMET_Feeder_NeutralWireSize",
                                "DMET_Feeder_GroundWireSize",
                                "DMET_Feeder_ParallelRuns",

                                "DMET_Panel_BusAmps",
                                "DMET_Panel_MainDisconnectTripSize",
                                "DMET_Panel_MainDisconnectFrameSize",
                                "DMET_Panel_MainDisconnectPoles",
                                "DMET_Panel_MainDisconnectType",
                                "DMET_Panel_MainDisconnect",
                                "DMET_Panel_Lugs",
                                "DMET_Panel_LineToLineVoltage",
                                "DMET_Panel_LineToNeutralVoltage",

                                "DMET_Panel_Distribution_System",

                                "DMET_Panel_UpstreamDescription",
                                "DMET_Panel_FedFrom",
                                "DMET_Panel_FedFromCircuit",
                                };
                        // Queuing only records pairs; no definition is looked up until the add
                        // loop runs.
                        foreach (string sParameter in newGeneralParameters)
                        {
                            arrParameterGroups.Add(new Tuple<DefinitionGroup, string>(group_panel, sParameter));
                        }
                        // Fault-group names queued for every family.
                        string[] newFaultGeneralParameters = new string[] {
                                "DMET_Fault_FaultAtDevice",
                                "DMET_Fault_FaultAtDevice_NoWarnings",

                                "DMET_Fault_FedFromFault",

                                "DMET_Fault_FaultUtility",

                                "DMET_Fault_FaultMotorTotal",
                                "DMET_Fault_FaultMotorDirectlyConnected",
                                };
                        foreach (string sParameter in newFaultGeneralParameters)
                        {
                            arrParameterGroups.Add(new Tuple<DefinitionGroup, string>(group_fault, sParameter));
                        }
                        // Arc-flash names queued for every family; the transformer branch queues
                        // this same array a second time.
                        string[] newArcFlashGeneralParameters = new string[] {
                                "DMET_ArcFlash_MaximumIncidentEnergy_cal",
                                "DMET_ArcFlash_MaximumIncidentEnergy_J",

                                "DMET_ArcFlash_ProtectionBoundaryDistance_ft",
                                "DMET_ArcFlash_ProtectionBoundaryDistance_mm",
                                };
                        foreach (string sParameter in newArcFlashGeneralParameters)
                        {
                            arrParameterGroups.Add(new Tuple<DefinitionGroup, string>(group_arc, sParameter));
                        }
                        // Voltage-drop names queued for every family; DMET_VoltageDrop_Transformer
                        // is listed here and again in the transformer branch.
                        string[] voltageDropGeneralParameters = new string[] {
                                "DMET_VoltageDrop_Feeder",
                                "DMET_VoltageDrop_Feeder_NoWarnings",

                                "DMET_VoltageDrop_Transformer",

                                "DMET_VoltageDrop_MaxCircuit_Number",

                                "DMET_VoltageDrop_MaxCircuit",
                                "DMET_VoltageDrop_MaxCircuit_NoWarnings",
                                "DMET_VoltageDrop_Total",
                                "DMET_VoltageDrop_Total_NoWarnings",

                                "DMEN_VoltageDrop_MaxCircuit",
                                "DMEN_VoltageDrop_Total",
                                };
                        foreach (string sParameter in voltageDropGeneralParameters)
                        {
                            arrParameterGroups.Add(new Tuple<DefinitionGroup, string>(group_vd, sParameter));
                        }
                        // Transformer families also get transformer values, primary-side fault
                        // values and transformer voltage-drop names.
                        if (xfmr)
                        {
                            List<string> newTransformerGeneralParameters = new List<string>
                                    {
                                    "DMET_Transformer_KFactor",
                                    "DMET_Transformer_kVA",
                                    "DMET_Transformer_Z",
                                    "DMET_Transformer_XRRatio",
                                    "DMET_Transformer_Secondary_Distribution_System",

                                    "DMEN_Transformer_VA",
                                    "DMEN_Transformer_PrimaryCurrent_Connected",
                                    "DMEN_Transformer_PrimaryCurrent_Calculated",
                                    "DMEN_Transformer_Z",
                                    "DMEN_Transformer_XRRatio",
                                    };
                            foreach (string sParameter in newTransformerGeneralParameters)
                            {
                                arrParameterGroups.Add(new Tuple<DefinitionGroup, string>(group_panel, sParameter));
                            }
                            string[] newTransformerFaultGeneralParameters = new string[] {
                                    "DMET_Fault_Transformer_FaultAtPrimary",
                                    "DMEN_Fault_Transformer_FaultAtPrimary",
                                    };
                            foreach (string sParameter in newTransformerFaultGeneralParameters)
                            {
                                arrParameterGroups.Add(new Tuple<DefinitionGroup, string>(group_fault, sParameter));
                            }

                            // These four pairs repeat ones already queued, and the add loop skips
                            // them on their second appearance because the parameters exist by
                            // then.
                            foreach (string sParameter in newArcFlashGeneralParameters)
                            {
                                arrParameterGroups.Add(new Tuple<DefinitionGroup, string>(group_arc, sParameter));
                            }
                            string[] newTransformerVDGeneralParameters = new string[] {
                                    "DMET_VoltageDrop_Transformer",
                                    "DMEN_VoltageDrop_Transformer",
                                    };
                            foreach (string sParameter in newTransformerVDGeneralParameters)
                            {
                                arrParameterGroups.Add(new Tuple<DefinitionGroup, string>(group_vd, sParameter));
                            }
                        }

                        // Numeric panel and feeder values queued for every family.
                        List<string> panelNewGroupParameters = new List<string>
                                {
                                "DMEN_Panel_LineToNeutralVoltage",
                                "DMEN_Panel_LineToLineVoltage",
                                "DMEN_Feeder_WireAmpacity",
                                "DMEN_Feeder_TripSize",
                                "DMEN_Feeder_FrameSize",
                                "DMEN_Feeder_Length",
                                "DMEN_Panel_MainDisconnectTripSize",
                                "DMEN_Panel_MainDisconnectFrameSize",
                                "DMEN_Panel_MainDisconnectPoles",
                                "DMEN_Panel_MainDisconnectType",
                                "DMEN_Panel_LugsType",
                                };
                        foreach (string sParameter in panelNewGroupParameters)
                        {
                            arrParameterGroups.Add(new Tuple<DefinitionGroup, string>(group_panel, sParameter));
                        }
                        string[] newFaultGroupParameters = new string[] {
                                "DMEN_Fault_FaultAtDevice",

                                "DMEN_Fault_FedFromFault",

                                "DMEN_Fault_FaultUtility",

                                "DMEN_Fault_FaultMotorTotal",
                                "DMEN_Fault_FaultMotorDirectlyConnected",
                                };
                        foreach (string sParameter in newFaultGroupParameters)
                        {
                            arrParameterGroups.Add(new Tuple<DefinitionGroup, string>(group_fault, sParameter));
                        }
                        string[] newArcFlashGroupParameters = new string[] {
                                "DMEN_ArcFlash_MaximumIncidentEnergy",
                                "DMEN_ArcFlash_ProtectionBoundaryDistance",
                                };
                        foreach (string sParameter in newArcFlashGroupParameters)
                        {
                            arrParameterGroups.Add(new Tuple<DefinitionGroup, string>(group_arc, sParameter));
                        }
                        string[] newVDGroupParameters = new string[] {
                                "DMEN_VoltageDrop_Feeder",
                                };
                        foreach (string sParameter in newVDGroupParameters)
                        {
                            arrParameterGroups.Add(new Tuple<DefinitionGroup, string>(group_vd, sParameter));
                        }
                        // Revit Duplicate names queued for every family, looked up in group_rd.
                        List<string> panelGeneralGroupParameters = new List<string>
                                {
                                "DMER_Apparent_Load_Phase_A",
                                "DMER_Apparent_Load_Phase_B",
                                "DMER_Apparent_Load_Phase_C",
                                "DMER_Branch_Circuit_Apparent_Load_Phase_A",
                                "DMER_Branch_Circuit_Apparent_Load_Phase_B",
                                "DMER_Branch_Circuit_Apparent_Load_Phase_C",
                                "DMER_Branch_Circuit_Current_Phase_A",
                                "DMER_Branch_Circuit_Current_Phase_B",
                                "DMER_Branch_Circuit_Current_Phase_C",
                                "DMER_Current_Phase_A",
                                "DMER_Current_Phase_B",
                                "DMER_Current_Phase_C",
                                "DMER_Distribution_System",
                                "DMER_Electrical_Data",
                                "DMER_Enclosure",
                                "DMER_Feed",
                                "DMER_Feed_Through_Lugs",
                                "DMER_Feed_Through_Lugs_Apparent_Load_Phase_A",
                                "DMER_Feed_Through_Lugs_Apparent_Load_Phase_B",
                                "DMER_Feed_Through_Lugs_Apparent_Load_Phase_C",
                                "DMER_Feed_Through_Lugs_Current_Phase_A",
                                "DMER_Feed_Through_Lugs_Current_Phase_B",
                                "DMER_Feed_Through_Lugs_Current_Phase_C",
                                "DMER_Height",
                                "DMER_Location",
                                "DMER_Mains",
                                "DMER_Mark",
                                "DMER_Type_Mark",
                                "DMER_Max_#1_Pole_Breakers",
                                "DMER_Modifications",
                                "DMER_Mounting",
                                "DMER_Number_of_Phases",
                                "DMER_Number_of_Wires",
                                "DMER_Panel_Name",
                                "DMER_Secondary_Distribution_System",
                                "DMER_Short_Circuit_Rating",
                                "DMER_SubFeed_Lugs",
                                "DMER_Supply_From",
                                "DMER_Total_Connected",
                                "DMER_Total_Connected_Current",
                                "DMER_Total_Demand_Factor",
                                "DMER_Total_Estimated_Demand",
                                "DMER_Total_Estimated_Demand_Current",
                                };
                        // These pairs pair each name with the Revit Duplicate group, so a name
                        // missing there is skipped even if another group holds it.
                        foreach (string sParameter in panelGeneralGroupParameters)
                        {
                            arrParameterGroups.Add(new Tuple<DefinitionGroup, string>(group_rd, sParameter));
                        }
                        // Families fed by two feeders get Feeder1 and Feeder2 variants and the
                        // second set of upstream text values.
                        if (feeder2)
                        {
                            List<string> newFeeder2GeneralParameters = new List<string>
                                    {
                                    "DMET_Feeder1_ConductorWireSize",
                                    "DMET_Feeder1_ConductorWireSizeOnly",
                                    "DMET_Feeder1_ConduitSize",
                                    "DMET_Feeder1_NeutralWireSize",
                                    "DMET_Feeder1_GroundWireSize",

                                    "DMET_Feeder2_WireCallout",
                                    "DMET_Feeder2_WireCalloutCompact",
                                    "DMET_Feeder2_FeederID",
                                    "DMET_Feeder2_WireAmpacity",
                                    "DMET_Feeder2_TripSize",
                                    "DMET_Feeder2_FrameSize",
                                    "DMET_Feeder2_ConductorWireSize",
                                    "DMET_Feeder2_ConductorWireSizeOnly",
                                    "DMET_Feeder2_ConduitSize",
                                    "DMET_Feeder2_NeutralWireSize",
                                    "DMET_Feeder2_GroundWireSize",
                                    "DMET_Feeder2_ParallelRuns",

                                    "DMET_Panel_UpstreamDescription2",
                                    "DMET_Panel_FedFrom2",
                                    "DMET_Panel_FedFromCircuit2",
                                    };
                            foreach (string sParameter in newFeeder2GeneralParameters)
                            {
                                arrParameterGroups.Add(new Tuple<DefinitionGroup, string>(group_panel, sParameter));
                            }
                            string[] feeder2VoltageGeneralParameters = new string[] {
                                    "DMET_VoltageDrop_Feeder1",
                                    "DMET_VoltageDrop_Feeder2",
                                    };
                            foreach (string sParameter in feeder2VoltageGeneralParameters)
                            {
                                arrParameterGroups.Add(new Tuple<DefinitionGroup, string>(group_vd, sParameter));
                            }
                            List<string> feeder2NewGroupParameters = new List<string>
                                    {
                                    "DMEN_Feeder2_WireAmpacity",
                                    "DMEN_Feeder2_TripSize",
                                    "DMEN_Feeder2_FrameSize",
                                    "DMEN_Feeder2_Length",
                                    };
                            foreach (string sParameter in feeder2NewGroupParameters)
                            {
                                arrParameterGroups.Add(new Tuple<DefinitionGroup, string>(group_panel, sParameter));
                            }
                            string[] newFeeder2FaultGroupParameters = new string[] {
                                    "DMEN_Fault_FedFromFault1",
                                    "DMEN_Fault_FedFromFault2",
                                    };
                            foreach (string sParameter in newFeeder2FaultGroupParameters)
                            {
                                arrParameterGroups.Add(new Tuple<DefinitionGroup, string>(group_fault, sParameter));
                            }
                            string[] newFeeder2VDGroupParameters = new string[] {
                                    "DMEN_VoltageDrop_Feeder1",
                                    "DMEN_VoltageDrop_Feeder2",
                                    };
                            foreach (string sParameter in newFeeder2VDGroupParameters)
                            {
                                arrParameterGroups.Add(new Tuple<DefinitionGroup, string>(group_vd, sParameter));
                            }
                        }

                        // The all switch queues longer detail lists. The list variables are
                        // reassigned instead of appended to, but each new list is queued into
                        // arrParameterGroups, so nothing queued earlier is lost.
                        if (all)
                        {
                            // Extended feeder, Feeder1 and Feeder2 values from the Panel group;
                            // the Feeder2 names are queued here even when feeder2 is false.
                            newGeneralParameters = new List<string>
                                    {
                                    "DMET_Feeder_Length_ft",
                                    "DMET_Feeder_Length_m",
                                    "DMET_Feeder_ZPer1000ft",
                                    "DMET_Feeder_EffectiveZPer1000ft",
                                    "DMET_Feeder_XPer1000ft",
                                    "DMET_Feeder_RPer1000ft",
                                    "DMET_Feeder_ConductorWireArea",

                                    "DMET_Feeder_IGConductor",
                                    "DMET_Feeder_ConduitFill",

                                    "DMET_Feeder1_Length_ft",
                                    "DMET_Feeder1_Length_m",
                                    "DMET_Feeder1_ZPer1000ft",
                                    "DMET_Feeder1_EffectiveZPer1000ft",
                                    "DMET_Feeder1_XPer1000ft",
                                    "DMET_Feeder1_RPer1000ft",
                                    "DMET_Feeder1_ConductorWireArea",

                                    "DMET_Feeder2_Length_ft",
                                    "DMET_Feeder2_Length_m",
                                    "DMET_Feeder2_ZPer1000ft",
                                    "DMET_Feeder2_EffectiveZPer1000ft",
                                    "DMET_Feeder2_XPer1000ft",
                                    "DMET_Feeder2_RPer1000ft",
                                    "DMET_Feeder2_ConductorWireArea",
                                    "DMET_Feeder2_IGConductor",
                                    "DMET_Feeder2_ConduitFill",
                                    };
                            foreach (string sParameter in newGeneralParameters)
                            {
                                arrParameterGroups.Add(new Tuple<DefinitionGroup, string>(group_panel, sParameter));
                            }
                            string[] newArcFlashParameters = new string[] {
                                    "DMET_ArcFlash_WorkingDistance_ft",
                                    "DMET_ArcFlash_WorkingDistance_mm",

                                    "DMET_ArcFlash_ElectrodeConfiguration",
                                    "DMET_ArcFlash_EnclosureWidth_inch",
                                    "DMET_ArcFlash_EnclosureWidth_mm",
                                    "DMET_ArcFlash_EnclosureHeight_inch",
                                    "DMET_ArcFlash_EnclosureHeight_mm",
                                    "DMET_ArcFlash_EnclosureDepth_inch",
                                    "DMET_ArcFlash_EnclosureDepth_mm",
                                    "DMET_ArcFlash_ConductorGap_inch",
                                    "DMET_ArcFlash_ConductorGap_mm",
                                    "DMET_ArcFlash_ArcingCurrentMaximum",
                                    "DMET_ArcFlash_ArcingCurrentReduced",
                                    "DMET_ArcFlash_IncidentEnergyAtMaximumCurrent_cal",
                                    "DMET_ArcFlash_IncidentEnergyAtMaximumCurrent_J",
                                    "DMET_ArcFlash_IncidentEnergyAtReducedCurrent_cal",
                                    "DMET_ArcFlash_IncidentEnergyAtReducedCurrent_J",
                                    "DMET_ArcFlash_TripTime",
                                    "DMET_ArcFlash_TripTimeAtMaximumCurrent",
                                    "DMET_ArcFlash_TripTimeAtReducedCurrent",
                                    };
                            foreach (string sParameter in newArcFlashParameters)
                            {
                                arrParameterGroups.Add(new Tuple<DefinitionGroup, string>(group_arc, sParameter));
                            }
                            string[] newVDParameters = new string[] {
                                    "DMET_VoltageDrop_MaxCircuit_WireCallout",
                                    "DMET_VoltageDrop_MaxCircuit_WireCalloutCompact",
                                    "DMET_VoltageDrop_MaxCircuit_ConductorWireSize",
                                    "DMET_VoltageDrop_MaxCircuit_ConductorWireSizeOnly",
                                    "DMET_VoltageDrop_MaxCircuit_Length_ft",
                                    "DMET_VoltageDrop_MaxCircuit_Length_m",
                                    "DMEN_VoltageDrop_MaxCircuit_Length",
                                    };
                            foreach (string sParameter in newVDParameters)
                            {
                                arrParameterGroups.Add(new Tuple<DefinitionGroup, string>(group_vd, sParameter));
                            }
                            // Extended numeric feeder values; the reassigned
                            // panelNewGroupParameters is queued just like the first list.
                            panelNewGroupParameters = new List<string>
                                    {
                                    "DMEN_Feeder_ZPer1000ft",
                                    "DMEN_Feeder_EffectiveZPer1000ft",
                                    "DMEN_Feeder_XPer1000ft",
                                    "DMEN_Feeder_RPer1000ft",
                                    "DMEN_Feeder_ConductorWireArea",
                                    "DMEN_Feeder_NeutralWireArea",
                                    "DMEN_Feeder_NeutralWireCount",
                                    "DMEB_Feeder_NeutralDouble",
                                    "DMEN_Feeder_GroundWireArea",
                                    "DMEN_Feeder_ConduitArea",
                                    "DMEN_Feeder_ParallelRuns",
                                    "DMEN_Feeder_ConduitFill",

                                    "DMEN_Feeder2_ZPer1000ft",
                                    "DMEN_Feeder2_EffectiveZPer1000ft",
                                    "DMEN_Feeder2_XPer1000ft",
                                    "DMEN_Feeder2_RPer1000ft",
                                    "DMEN_Feeder2_ConductorWireArea",
                                    "DMEN_Feeder2_NeutralWireArea",
                                    "DMEN_Feeder2_NeutralWireCount",
                                    "DMEB_Feeder2_NeutralDouble",
                                    "DMEN_Feeder2_GroundWireArea",
                                    "DMEN_Feeder2_ConduitArea",
                                    "DMEN_Feeder2_ParallelRuns",
                                    "DMEN_Feeder2_ConduitFill",
                                    };
                            foreach (string sParameter in panelNewGroupParameters)
                            {
                                arrParameterGroups.Add(new Tuple<DefinitionGroup, string>(group_panel, sParameter));
                            }
                            newArcFlashGroupParameters = new string[] {
                                    "DMEN_ArcFlash_WorkingDistance",

                                    "DMEN_ArcFlash_EnclosureWidth",
                                    "DMEN_ArcFlash_EnclosureHeight",
                                    "DMEN_ArcFlash_EnclosureDepth",

                                    "DMEN_ArcFlash_ConductorGap",
                                    "DMEN_ArcFlash_ArcingCurrentMaximum",
                                    "DMEN_ArcFlash_ArcingCurrentReduced",
                                    "DMEN_ArcFlash_IncidentEnergyAtMaximumCurrent",
                                    "DMEN_ArcFlash_IncidentEnergyAtReducedCurrent",
                                    "DMEN_ArcFlash_TripTime",
                                    "DMEN_ArcFlash_TripTimeAtMaximumCurrent",
                                    "DMEN_ArcFlash_TripTimeAtReducedCurrent",
                                    };
                            foreach (string sParameter in newArcFlashGroupParameters)
                            {
                                arrParameterGroups.Add(new Tuple<DefinitionGroup, string>(group_arc, sParameter));
                            }
                            // Extra Revit Duplicate names added only with the all switch.
                            panelGeneralGroupParameters = new List<string>
                                    {
                                    "DMER_Comments",
                                    "DMER_Type_Comments",
                                    "DMER_Elevation_from_Level",
                                    "DMER_Schedule_Footer_Notes",
                                    "DMER_Schedule_Header_Notes",
                                    };
                            foreach (string sParameter in panelGeneralGroupParameters)
                            {
                                arrParameterGroups.Add(new Tuple<DefinitionGroup, string>(group_rd, sParameter));
                            }
                        }

                        // count is the full queue length, repeats included, and is the denominator
                        // of the percentage.
                        int count = arrParameterGroups.Count;
                        int completed = 0;
                        foreach (var tupleGroupParameter in arrParameterGroups)
                        {
                            completed += 1;
                            // Integer division truncates: with 120 pairs the first gives 100/120 =
                            // 0, the thirtieth 3000/120 = 25, the last 100. count is never zero
                            // here because the base lists are always queued.
                            int percent = Convert.ToInt32((completed * 100) / count);

                            // Each pair gets its own transaction, committed before progress is
                            // reported.
                            using (Transaction tr = new Transaction(docEdit, "Added DME Parameters"))
                            {
                                tr.Start();

                                DefinitionGroup group = tupleGroupParameter.Item1;
                                string sParameter = tupleGroupParameter.Item2;
                                // Looking up by name first means any existing parameter with that
                                // name, shared or not, is left as it is and nothing is added.
                                FamilyParameter para = docEdit.FamilyManager.get_Parameter(sParameter);
                                if (para == null)
                                {
                                    // A name absent from its group gives null after the cast and
                                    // is skipped without a message, unlike the project loader.
                                    ExternalDefinition def = group.Definitions.get_Item(sParameter) as ExternalDefinition;
                                    if (def != null)
                                    {
                                        // The definition is added as an instance parameter through
                                        // AddParameterToGeneralGroup; an exception there leaves
                                        // the loop and goes straight to the finally block.
                                        DMParameters.AddParameterToGeneralGroup(docEdit, def);
                                    }
                                }
                                tr.Commit();
                            }

                            // Progress is reported once per pair, after that pair's transaction
                            // has closed.
                            worker.UpdatePercent(percent);
                        }

                        // The loaded flag is stored only when a family was opened; when doc itself
                        // was edited nothing marks it.
                        if (fam != null)
                        {
                            using (Transaction t = new Transaction(docEdit, "Added DME Parameters"))
                            {
                                t.Start();
                                // Setting and saving the flag in its own transaction means it is
                                // written only after every pair has been processed.
                                info2.SetInt("iParametersLoaded", 1);
                                info2.SaveDuringTransaction();
                                t.Commit();
                            }
                        }

                        // The dialog is told the job is done before the family is loaded back into
                        // the project.
                        worker.JobCompleted();

                        if (fam != null)
                        {
                            // DMFamilyLoadOptions is passed as the load options for putting the
                            // edited family back into doc.
                            Family fam2 = docEdit.LoadFamily(doc, new DMFamilyLoadOptions());
                        }
                        // The caller's shared parameter file name is put back only on this path.
                        doc.Application.SharedParametersFilename = originalFilename;
                    }
                    finally
                    {
                        // docEdit is closed only when it was opened here and is still valid; after
                        // LoadFamily the family document is discarded without saving.
                        if (fam != null && docEdit != null && docEdit.IsValidObject)
                        {
                            try
                            {
                                // Exceptions from closing are swallowed so cleanup cannot replace
                                // an earlier exception or fail the job.
                                docEdit.Close(false);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a shared definition to the family as an instance parameter (the true argument) with
        /// BuiltInParameterGroup.INVALID as its group. A transaction must be open in a family
        /// document.
        /// </summary>
        public static void AddParameterToGeneralGroup(Document doc, ExternalDefinition def)
        {
            doc.FamilyManager.AddParameter(def, BuiltInParameterGroup.INVALID, true);
        }

        /// <summary>
        /// Family counterpart of AddProjectSharedParameters: adds transformer values from the Panel
        /// group and equipment values from the Fixture group as instance parameters, skipping ones
        /// already present. Returns an empty string for project documents and after a committed
        /// transaction, otherwise error text.
        /// </summary>
        public static string AddFamilySharedParameters(Document doc)
        {
            // Project documents take category bindings instead, so they return the success string
            // untouched.
            if (!doc.IsFamilyDocument)
                return "";

            // The caller's shared parameter file is saved so it can be restored after the commit.
            string originalFilename = doc.Application.SharedParametersFilename;
            doc.Application.SharedParametersFilename = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + SharedParametersFilename;
            // The file is opened straight through the application; a null result returns the same
            // configuration message as the project path.
            DefinitionFile df = doc.Application.OpenSharedParameterFile();
            if (df == null)
            {
                return "Configuration error.\nUnable to open shared parameters file.\n\nFile Location: " + Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + SharedParametersFilename;
            }

            // Only the Panel and Fixture groups are needed; the other groups are not checked for
            // families.
            DefinitionGroup group_panel = df.Groups.get_Item("Panel");
            DefinitionGroup group_fixture = df.Groups.get_Item("Fixture");
            if (group_panel == null || group_fixture == null)
            {
                return "Configuration error.\nGroups missing from shared parameters file.";
            }

            // One transaction covers both lists; each failed add is caught and recorded, so one
            // bad definition does not stop the rest.
            using (Transaction tr = new Transaction(doc, "Added DME shared parameters"))
            {
                tr.Start();
                string sUpdateError = "";
                string sCreateError = "";

                string[] dmTransformerParameters = new string[] {
                        "DMEN_Transformer_VA",
                        "DMEN_Transformer_PrimaryCurrent_Connected",
                        "DMEN_Transformer_PrimaryCurrent_Calculated",
                        };
                // Transformer values from the Panel group.
                foreach (string sParameter in dmTransformerParameters)
                {
                    // A name absent from the group gives null after the cast and is skipped
                    // silently.
                    ExternalDefinition def = group_panel.Definitions.get_Item(sParameter) as ExternalDefinition;
                    if (def != null)
                    {
                        // Lookup is by definition rather than by name, so a same-named parameter
                        // that is not this shared definition does not count as present; in that
                        // case the add may throw, and the name is recorded below.
                        FamilyParameter fp = doc.FamilyManager.get_Parameter(def);
                        if (fp == null)
                        {
                            try
                            {
                                AddParameterToGeneralGroup(doc, def);
                            }
                            catch (Exception)
                            {
                                // The failure is recorded and the loop goes on; whether it is
                                // reported depends on the commit result.
                                sCreateError += "\n" + sParameter;
                            }
                        }
                    }
                }

                // Equipment values from the Fixture group, handled the same way as the transformer
                // list.
                string[] dmUnitElectricalFamilySharedParameters = new string[] {
                        "DMEN_Equipment_FLA",
                        "DMEN_Equipment_MCA",
                        "DMEN_Equipment_MOCP",
                        };
                foreach (string sParameter in dmUnitElectricalFamilySharedParameters)
                {
                    ExternalDefinition def = group_fixture.Definitions.get_Item(sParameter) as ExternalDefinition;
                    if (def != null)
                    {
                        FamilyParameter fp = doc.FamilyManager.get_Parameter(def);
                        if (fp == null)
                        {
                            try
                            {
                                AddParameterToGeneralGroup(doc, def);
                            }
                            catch (Exception)
                            {
                                sCreateError += "\n" + sParameter;
                            }
                        }
                    }
                }
                // Names in sCreateError are reported only when the commit itself fails; a
                // committed transaction returns an empty string even if some names could not be
                // added.
                TransactionStatus status = tr.Commit();
                doc.Application.SharedParametersFilename = originalFilename;
                // The error string starts with a generic line, and each recorded name follows on
                // its own line.
                if (status != TransactionStatus.Committed)
                {
                    string sError = "Error configuring shared parameters.";
                    if (sUpdateError != "")
                    {
                        sError = sError + "\nError updating shared parameters:" + sUpdateError;
                    }
                    if (sCreateError != "")
                    {
                        sError = sError + "\nError creating shared parameters:" + sCreateError;
                    }
                    return sError;
                }
            }
            return "";
        }

        /// <summary>
        /// Entry point for distribution-equipment one-line families: if the family is not yet
        /// marked as loaded, it runs the progress-dialog job, which checks the same flag again
        /// before doing anything.
        /// </summary>
        public static void LoadDistributionEquipmentOneLineParameters(Family fam, Document doc, bool bFeeder2, bool bXFMR, bool bAll)
        {
            DMElementInfo info = null;
            // With no family, info stays null and the job always runs against doc itself.
            if (fam != null)
            {
                info = ElementInfo.GetOneLineFamilyInfo(fam);
            }
            if (info == null || info.GetInt("iParametersLoaded") == 0)
            {
                LoadDistributionEquipmentOneLineParametersClass job = new LoadDistributionEquipmentOneLineParametersClass(fam, doc, bFeeder2, bXFMR, bAll);
                job.StartJob();
            }
        }

        /// <summary>
        /// Adds circuit, fixture, feeder, OCP, voltage-drop and fault parameters to the family
        /// being edited in doc, all in one transaction, skipping names already present.
        /// FamilyManager and OwnerFamily are used, so doc must be a family document.
        /// </summary>
        public static void LoadParams(Document doc)
        {
            // The caller's shared parameter file is saved and restored after the commit.
            string originalFilename = doc.Application.SharedParametersFilename;
            doc.Application.SharedParametersFilename = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + SharedParametersFilename;
            DefinitionFile df = doc.Application.OpenSharedParameterFile();
            if (df == null)
            {
                return;
            }

            // One transaction covers every batch below.
            using (Transaction tr = new Transaction(doc, "Added DME Parameters"))
            {
                tr.Start();

                DMElementInfo info2 = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
                DefinitionGroup group_fault = df.Groups.get_Item("Fault");
                DefinitionGroup group_arc = df.Groups.get_Item("Arc-flash");
                DefinitionGroup group_panel = df.Groups.get_Item("Panel");
                DefinitionGroup group_vd = df.Groups.get_Item("Voltage Drop");
                DefinitionGroup group_wire = df.Groups.get_Item("Circuit");
                DefinitionGroup group_fixture = df.Groups.get_Item("Fixture");
                DefinitionGroup group_rd = df.Groups.get_Item("Revit Duplicate");
                // Seven groups are required; returning here leaves the transaction uncommitted
                // before anything has been added.
                if (group_fault == null || group_arc == null || group_panel == null || group_vd == null || group_wire == null || group_fixture == null || group_rd == null)
                {
                    return;
                }
                // Revit Duplicate names are handled first.
                string[] arrGroupParameters = new string[] {
                            "DMER_Panel",
                            "DMER_Circuit_Number",
                };
                // Each batch follows the same pattern: check by name, look up only missing names,
                // announce absent definitions and move on.
                foreach (string sParameter in arrGroupParameters)
                {
                    FamilyParameter para = doc.FamilyManager.get_Parameter(sParameter);
                    if (para == null)
                    {
                        // The definition is looked up only when no family parameter of that name
                        // exists.
                        ExternalDefinition def = group_rd.Definitions.get_Item(sParameter) as ExternalDefinition;
                        if (def == null)
                        {
                            // The message box appears inside the open transaction and the loop
                            // moves on to the next name.
                            DMUtil.MessageBox(sParameter + " is null");
                            continue;
                        }
                        DMParameters.AddParameterToGeneralGroup(doc, def);
                    }
                }
                // Fixture-group names for circuit descriptions and equipment values.
                List<string> newGeneralParameters = new List<string>
                        {
                        "DMET_Instance_CircuitDescription",
                        "DMET_Instance_ThisDescription",
                        "DMEN_Equipment_FLA",
                        "DMEN_Equipment_MCA",
                        "DMEN_Equipment_MOCP",
                        };
                foreach (string sParameter in newGeneralParameters)
                {
                    FamilyParameter para = doc.FamilyManager.get_Parameter(sParameter);
                    if (para == null)
                    {
                        ExternalDefinition def = group_fixture.Definitions.get_Item(sParameter) as ExternalDefinition;
                        if (def == null)
                        {
                            DMUtil.MessageBox(sParameter + " is null");
                            continue;
                        }
                        DMParameters.AddParameterToGeneralGroup(doc, def);
                    }
                }
                // The list variable is reused for each batch; each batch has its own group in
                // which names are looked up.
                newGeneralParameters = new List<string>
                        {
                        "DMET_Feeder_WireCallout",
                        "DMET_Feeder_WireCalloutCompact",
                        "DMET_Feeder_FeederID",
                        "DMET_Feeder_ConductorWireSize",
                        "DMET_Feeder_ConductorWireSizeOnly",
                        "DMET_Feeder_GroundWireSize",
                        "DMET_Feeder_NeutralWireSize",
                        "DMET_Feeder_ConduitSize",
                        "DMET_Feeder_ParallelRuns",
                        "DMET_Feeder_Length_ft",
                        "DMET_Feeder_Length_m",
                        "DMET_Feeder_TripSize",
                        "DMET_Feeder_Trip_Poles",
                        "DMET_Feeder_FrameSize",

                        "DMEN_Feeder_ParallelRuns",
                        "DMEN_Feeder_Length",
                        "DMEN_Feeder_TripSize",
                        "DMEN_Feeder_FrameSize",

                        "DMET_Panel_MainDisconnectPoles",
                        "DMEN_Panel_MainDisconnectPoles",

                        "DMET_OCP_Setting_Description",
                        "DMET_OCP_Setting_LTDelay",
                        "DMET_OCP_Setting_STPickup",
                        "DMET_OCP_Setting_STDelay",
                        "DMET_OCP_Setting_I2T",
                        "DMET_OCP_Setting_InstPickup",

                        "DMET_OCP2_Setting_Description",
                        "DMET_OCP2_Setting_LTDelay",
                        "DMET_OCP2_Setting_STPickup",
                        "DMET_OCP2_Setting_STDelay",
                        "DMET_OCP2_Setting_I2T",
                        "DMET_OCP2_Setting_InstPickup",

                        "DMET_MainOCP_Setting_Description",
                        "DMET_MainOCP_Setting_LTDelay",
                        "DMET_MainOCP_Setting_STPickup",
                        "DMET_MainOCP_Setting_STDelay",
                        "DMET_MainOCP_Setting_I2T",
                        "DMET_MainOCP_Setting_InstPickup",
                        };
                // Feeder, pole and OCP names are looked up in the Panel group.
                foreach (string sParameter in newGeneralParameters)
                {
                    FamilyParameter para = doc.FamilyManager.get_Parameter(sParameter);
                    if (para == null)
                    {
                        ExternalDefinition def = group_panel.Definitions.get_Item(sParameter) as ExternalDefinition;
                        if (def == null)
                        {
                            DMUtil.MessageBox(sParameter + " is null");
                            continue;
                        }
                        DMParameters.AddParameterToGeneralGroup(doc, def);
                    }
                }
                // Feeder voltage-drop values from the Voltage Drop group.
                newGeneralParameters = new List<string>
                        {
                        "DMET_VoltageDrop_Feeder",
                        "DMEN_VoltageDrop_Feeder",
                        };
                foreach (string sParameter in newGeneralParameters)
                {
                    FamilyParameter para = doc.FamilyManager.get_Parameter(sParameter);
                    if (para == null)
                    {
                        ExternalDefinition def = group_vd.Definitions.get_Item(sParameter) as ExternalDefinition;
                        if (def == null)
                        {
                            DMUtil.MessageBox(sParameter + " is null");
                            continue;
                        }
                        DMParameters.AddParameterToGeneralGroup(doc, def);
                    }
                }
                // Fault values from the Fault group, in text and numeric form.
                string[] arrFaultParameters = new string[] {
                        "DMET_Fault_FaultAtDevice",
                        "DMET_Fault_FaultAtDevice_NoWarnings",
                        "DMET_Fault_FaultUtility",
                        "DMET_Fault_FaultMotorTotal",
                        "DMET_Fault_FaultMotorDirectlyConnected",

                        "DMEN_Fault_FaultAtDevice",
                        "DMEN_Fault_FaultUtility",
                        "DMEN_Fault_FaultMotorTotal",
                        "DMEN_Fault_FaultMotorDirectlyConnected",
                };
                foreach (string sParameter in arrFaultParameters)
                {
                    FamilyParameter para = doc.FamilyManager.get_Parameter(sParameter);
                    if (para == null)
                    {
                        ExternalDefinition def = group_fault.Definitions.get_Item(sParameter) as ExternalDefinition;
                        if (def == null)
                        {
                            DMUtil.MessageBox(sParameter + " is null");
                            continue;
                        }
                        DMParameters.AddParameterToGeneralGroup(doc, def);
                    }
                }
                // A single commit covers every batch; an exception thrown by AddParameter leaves
                // the using block before this line.
                tr.Commit();
            }
            doc.Application.SharedParametersFilename = originalFilename;
        }

        /// <summary>
        /// Smaller variant of LoadParams that only adds the main-disconnect pole count parameters
        /// from the Panel group.
        /// </summary>
        public static void LoadParamsUtil(Document doc)
        {
            string originalFilename = doc.Application.SharedParametersFilename;
            doc.Application.SharedParametersFilename = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + SharedParametersFilename;
            DefinitionFile df = doc.Application.OpenSharedParameterFile();
            if (df == null)
            {
                return;
            }

            using (Transaction tr = new Transaction(doc, "Added DME Parameters"))
            {
                tr.Start();
                DefinitionGroup group_panel = df.Groups.get_Item("Panel");
                // Returning here leaves the transaction uncommitted before any parameter has been
                // added.
                if (group_panel == null)
                {
                    return;
                }

                // Both names are checked by name first, so a parameter already present is left as
                // it is.
                List<string> newGeneralParameters = new List<string>
                        {
                        "DMET_Panel_MainDisconnectPoles",
                        "DMEN_Panel_MainDisconnectPoles",
                        };
                foreach (string sParameter in newGeneralParameters)
                {
                    FamilyParameter para = doc.FamilyManager.get_Parameter(sParameter);
                    if (para == null)
                    {
                        ExternalDefinition def = group_panel.Definitions.get_Item(sParameter) as ExternalDefinition;
                        if (def == null)
                        {
                            DMUtil.MessageBox(sParameter + " is null");
                            continue;
                        }
                        DMParameters.AddParameterToGeneralGroup(doc, def);
                    }
                }
                tr.Commit();
            }
            doc.Application.SharedParametersFilename = originalFilename;
        }

        /// <summary>
        /// Adds circuit one-line parameters to a family, or to doc itself when fam is null. Unlike
        /// the distribution-equipment job it shows no progress dialog, uses a single transaction,
        /// and sets the loaded flag whenever family info exists, also when doc is edited directly.
        /// </summary>
        public static void LoadElectricalSystemOneLineParameters(Family fam, Document doc, bool bAll)
        {
            DMElementInfo info = null;
            if (fam != null)
            {
                info = ElementInfo.GetOneLineFamilyInfo(fam);
            }
            // The same loaded-flag test as the distribution-equipment entry point; a marked family
            // is left alone.
            if (info == null || info.GetInt("iParametersLoaded") == 0)
            {
                string originalFilename = doc.Application.SharedParametersFilename;
                doc.Application.SharedParametersFilename = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + SharedParametersFilename;
                DefinitionFile df = doc.Application.OpenSharedParameterFile();
                if (df == null)
                {
                    return;
                }

                // docEdit receives every change; for a family it is a separate family document
                // opened for editing.
                Document docEdit;
                if (fam != null)
                {
                    docEdit = DMUtil.EditFamilyWithoutWarnings(doc, fam);
                }
                else
                {
                    docEdit = doc;
                }
                try
                {
                    // All additions and the flag share this one transaction, so they are committed
                    // together or not at all.
                    using (Transaction tr = new Transaction(docEdit, "Added DME Parameters"))
                    {
                        tr.Start();
                        DMElementInfo info2 = ElementInfo.GetFamilyInfo(docEdit.OwnerFamily);
                        DefinitionGroup group_wire = df.Groups.get_Item("Circuit");
                        DefinitionGroup group_rd = df.Groups.get_Item("Revit Duplicate");
                        // Returning here goes through finally, which closes the opened family
                        // document; nothing has been added yet.
                        if (group_wire == null || group_rd == null)
                        {
                            return;
                        }

                        // Circuit-group names added for every family.
                        List<string> arrLoadParameters = new List<string>
                            {
                            "DMET_Circuit_WireCallout",
                            "DMET_Circuit_WireCalloutCompact",
                            "DMET_Circuit_FeederID",
                            "DMET_Circuit_ConductorWireSize",
                            "DMET_Circuit_ConductorWireSizeOnly",
                            "DMET_Circuit_GroundWireSize",
                            "DMET_Circuit_NeutralWireSize",
                            "DMET_Circuit_ConduitSize",
                            "DMET_Circuit_ParallelRuns",
                            "DMET_Circuit_VoltageDrop",
                            "DMET_Circuit_VoltageDrop_Total",
                            "DMET_Circuit_Length_ft",
                            "DMET_Circuit_Length_m",

                            "DMET_Circuit_FaultAtDevice",
                            "DMET_Circuit_FaultAtDevice_NoWarnings",
                            "DMET_Circuit_FaultUtility",
                            "DMET_Circuit_FaultMotorTotal",
                            "DMET_Circuit_FaultMotorDirectlyConnected",

                            "DMEN_Circuit_ParallelRuns",
                            "DMEN_Circuit_ConduitFill",
                            "DMEN_Circuit_VoltageDrop",
                            "DMEN_Circuit_VoltageDrop_Total",
                            "DMEN_Circuit_Length",

                            "DMEN_Circuit_FaultAtDevice",
                            "DMEN_Circuit_FaultUtility",
                            "DMEN_Circuit_FaultMotorTotal",
                            "DMEN_Circuit_FaultMotorDirectlyConnected",

                            "DMET_Circuit_ConductorWireSize_Original",
                            "DMET_Circuit_VoltageDrop_Original",
                            "DMET_Circuit_VoltageDrop_Total_Original",
                            "DMET_Circuit_VoltageDrop_Upsized",

                            "DMEN_Circuit_VoltageDrop_Upsized",

                            "DMET_Circuit_Type",
                            };
                        // Names missing from their group are skipped without a message, so an
                        // incomplete shared file still lets the rest load.
                        foreach (string sParameter in arrLoadParameters)
                        {
                            FamilyParameter para = docEdit.FamilyManager.get_Parameter(sParameter);
                            if (para == null)
                            {
                                ExternalDefinition def = group_wire.Definitions.get_Item(sParameter) as ExternalDefinition;
                                if (def == null)
                                {
                                    continue;
                                }
                                DMParameters.AddParameterToGeneralGroup(docEdit, def);
                            }
                        }
                        // Revit Duplicate names added for every family.
                        string[] panelRDParameters = new string[]
                        {
                        "DMER_Num_of_Ground_Conductors",
                        "DMER_Num_of_Hot_Conductors",
                        "DMER_Num_of_Neutral_Conductors",
                        "DMER_Num_of_Runs",
                        "DMER_Circuit_Number",
                        "DMER_Frame",
                        "DMER_Length",
                        "DMER_Load_Classification",
                        "DMER_Load_Name",
                        "DMER_Number_of_Poles",
                        "DMER_Panel",
                        "DMER_Rating",
                        "DMER_Voltage"
                        };
                        foreach (string sParameter in panelRDParameters)
                        {
                            FamilyParameter para = docEdit.FamilyManager.get_Parameter(sParameter);
                            if (para == null)
                            {
                                ExternalDefinition def = group_rd.Definitions.get_Item(sParameter) as ExternalDefinition;
                                if (def == null)
                                {
                                    continue;
                                }
                                DMParameters.AddParameterToGeneralGroup(docEdit, def);
                            }
                        }
                        // bAll adds conduit and area values plus extra Revit Duplicate names;
                        // everything before this runs regardless of it.
                        if (bAll == true)
                        {

                            arrLoadParameters = new List<string>
                            {
                            "DMET_Circuit_WireCalloutHR",

                            "DMET_Circuit_ConduitFill",

                            "DMEN_Circuit_ConductorWireArea",
                            "DMEN_Circuit_NeutralWireArea",
                            "DMEN_Circuit_GroundWireArea",
                            "DMEN_Circuit_ConduitArea",
                            };
                            foreach (string sParameter in arrLoadParameters)
                            {
                                FamilyParameter para = docEdit.FamilyManager.get_Parameter(sParameter);
                                if (para == null)
                                {
                                    ExternalDefinition def = group_wire.Definitions.get_Item(sParameter) as ExternalDefinition;
                                    if (def == null)
                                    {
                                        continue;
                                    }
                                    DMParameters.AddParameterToGeneralGroup(docEdit, def);
                                }
                            }
                            // Extended Revit Duplicate names for current, load, power factor and
                            // type.
                            panelRDParameters = new string[]
                            {
                                "DMER_Apparent_Current",
                                "DMER_Apparent_Current_Phase_A",
                                "DMER_Apparent_Current_Phase_B",
                                "DMER_Apparent_Current_Phase_C",
                                "DMER_Apparent_Load",
                                "DMER_Apparent_Load_Phase_A",
                                "DMER_Apparent_Load_Phase_B",
                                "DMER_Apparent_Load_Phase_C",
                                "DMER_Balanced_Load",
                                "DMER_Number_of_Elements",
                                "DMER_Power_Factor",
                                "DMER_Schedule_Circuit_Notes",
                                "DMER_True_Current" ,
                                "DMER_True_Current_Phase_A",
                                "DMER_True_Current_Phase_B",
                                "DMER_True_Current_Phase_C",
                                "DMER_True_Load",
                                "DMER_True_Load_Phase_A",
                                "DMER_True_Load_Phase_B",
                                "DMER_True_Load_Phase_C",
                                "DMER_Type_Name",
                            };
                            foreach (string sParameter in panelRDParameters)
                            {
                                FamilyParameter para = docEdit.FamilyManager.get_Parameter(sParameter);
                                if (para == null)
                                {
                                    ExternalDefinition def = group_rd.Definitions.get_Item(sParameter) as ExternalDefinition;
                                    if (def == null)
                                    {
                                        continue;
                                    }
                                    DMParameters.AddParameterToGeneralGroup(docEdit, def);
                                }
                            }
                        }

                        // The flag is set in the same transaction as the additions, so it is
                        // committed only together with them.
                        if (info2 != null)
                        {
                            info2.SetInt("iParametersLoaded", 1);
                            info2.SaveDuringTransaction();
                        }
                        tr.Commit();
                    }

                    // Reload happens only after the transaction has been committed.
                    if (fam != null)
                    {
                        Family fam2 = docEdit.LoadFamily(doc, new DMFamilyLoadOptions());
                    }
                    doc.Application.SharedParametersFilename = originalFilename;
                }
                finally
                {
                    // docEdit is closed only when it was opened here and is still valid;
                    // exceptions from closing are swallowed.
                    if (fam != null && docEdit != null && docEdit.IsValidObject)
                    {
                        try
                        {
                            docEdit.Close(false);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        //RemoveSharedParameters
        public static bool RemoveSharedParameters(Document doc, string commandName)
        {
            // Names to remove, including some that none of the loaders here add, and some listed
            // twice. Repeats are harmless: project removal tests membership by name, and in a
            // family the second lookup of a removed name finds nothing.
            List<string> arrParameterNamesToRemove = new List<string>
                    {
                    "DMET_Fault_Display",
                    "DMET_Fault_LineToLineVoltage",
                    "DMET_Fault_FaultAtDevice",
                    "DMET_Fault_FaultAtDevice_NoWarnings",
                    "DMET_Fault_FedFromFault",

                    "DMET_Fault_Transformer_FaultAtPrimary",
                    "DMET_Transformer_KFactor",
                    "DMET_Fault_Transformer_kVA",
                    "DMET_Fault_Transformer_Z",
                    "DMET_Fault_Transformer_XRRatio",
                    "DMET_Transformer_kVA",
                    "DMET_Transformer_Z",
                    "DMET_Transformer_XRRatio",
                    "DMET_Transformer_Secondary_Distribution_System",

                    "DMET_Fault_FaultUtility",

                    "DMET_Fault_FaultMotorTotal",
                    "DMET_Fault_FaultMotorDirectlyConnected",

                    "DMEN_Fault_FaultAtDevice",

                    "DMEN_Fault_FedFromFault",
                    "DMEN_Fault_FedFromFault1",
                    "DMEN_Fault_FedFromFault2",

                    "DMEN_Fault_Transformer_FaultAtPrimary",
                    "DMEN_Fault_Transformer_VA",
                    "DMEN_Fault_Transformer_Z",
                    "DMEN_Fault_Transformer_XRRatio",
                    "DMEN_Transformer_VA",
                    "DMEN_Transformer_PrimaryCurrent_Connected",
                    "DMEN_Transformer_PrimaryCurrent_Calculated",
                    "DMEN_Transformer_Z",
                    "DMEN_Transformer_XRRatio",

                    "DMEN_Fault_FaultUtility",

                    "DMEN_Fault_FaultMotorTotal",
                    "DMEN_Fault_FaultMotorDirectlyConnected",

                    "DMET_ArcFlash_RequiredPPE",
                    "DMET_ArcFlash_LineToLineVoltage",
                    "DMET_ArcFlash_MaximumIncidentEnergy_cal",
                    "DMET_ArcFlash_MaximumIncidentEnergy_J",
                    "DMET_ArcFlash_WorkingDistance_ft",
                    "DMET_ArcFlash_WorkingDistance_mm",
                    "DMET_ArcFlash_ProtectionBoundaryEnergy_cal",
                    "DMET_ArcFlash_ProtectionBoundaryEnergy_J",
                    "DMET_ArcFlash_ProtectionBoundaryDistance_ft",
                    "DMET_ArcFlash_ProtectionBoundaryDistance_mm",

                    "DMET_ArcFlash_Calculate",
                    "DMET_ArcFlash_ElectrodeConfiguration",
                    "DMET_ArcFlash_EnclosureWidth_inch",
                    "DMET_ArcFlash_EnclosureWidth_mm",
                    "DMET_ArcFlash_EnclosureHeight_inch",
                    "DMET_ArcFlash_EnclosureHeight_mm",
                    "DMET_ArcFlash_EnclosureDepth_inch",
                    "DMET_ArcFlash_EnclosureDepth_mm",
                    "DMET_ArcFlash_ConductorGap_inch",
                    "DMET_ArcFlash_ConductorGap_mm",
                    "DMET_ArcFlash_ArcingCurrentMaximum",
                    "DMET_ArcFlash_ArcingCurrentReduced",
                    "DMET_ArcFlash_IncidentEnergyAtMaximumCurrent_cal",
                    "DMET_ArcFlash_IncidentEnergyAtMaximumCurrent_J",
                    "DMET_ArcFlash_IncidentEnergyAtReducedCurrent_cal",
                    "DMET_ArcFlash_IncidentEnergyAtReducedCurrent_J",

                    "DMEN_ArcFlash_MaximumIncidentEnergy",
                    "DMEN_ArcFlash_WorkingDistance",
                    "DMEN_ArcFlash_ProtectionBoundaryEnergy",
                    "DMEN_ArcFlash_ProtectionBoundaryDistance",

                    "DMEN_ArcFlash_EnclosureWidth",
                    "DMEN_ArcFlash_EnclosureHeight",
                    "DMEN_ArcFlash_EnclosureDepth",

                    "DMEN_ArcFlash_ConductorGap",
                    "DMEN_ArcFlash_ArcingCurrentMaximum",
                    "DMEN_ArcFlash_ArcingCurrentReduced",
                    "DMEN_ArcFlash_IncidentEnergyAtMaximumCurrent",
                    "DMEN_ArcFlash_IncidentEnergyAtReducedCurrent",

                    "DMET_ArcFlash_TripTime",
                    "DMET_ArcFlash_TripTimeAtMaximumCurrent",
                    "DMET_ArcFlash_TripTimeAtReducedCurrent",
                        };

            // More names are appended one by one; the whole list goes unchanged to the general
            // overload, so adding a name here is enough for it to be removed.
            arrParameterNamesToRemove.Add("DMEN_ArcFlash_TripTime");
            arrParameterNamesToRemove.Add("DMEN_ArcFlash_TripTimeAtMaximumCurrent");
            arrParameterNamesToRemove.Add("DMEN_ArcFlash_TripTimeAtReducedCurrent");

            arrParameterNamesToRemove.Add("DMET_PanelTree_Label");
            arrParameterNamesToRemove.Add("DMET_PanelTree_SortOrder");

            arrParameterNamesToRemove.Add("DMEN_Panel_LineToNeutralVoltage");
            arrParameterNamesToRemove.Add("DMEN_Panel_LineToLineVoltage");
            arrParameterNamesToRemove.Add("DMET_Feeder_WireCallout");
            arrParameterNamesToRemove.Add("DMET_Feeder_WireCalloutCompact");
            arrParameterNamesToRemove.Add("DMET_Feeder_FeederID");
            arrParameterNamesToRemove.Add("DMET_Feeder_WireAmpacity");
            arrParameterNamesToRemove.Add("DMET_Feeder_TripSize");
            arrParameterNamesToRemove.Add("DMET_Feeder_Trip_Poles");
            arrParameterNamesToRemove.Add("DMET_Feeder_FrameSize");
            arrParameterNamesToRemove.Add("DMET_Feeder_Display");
            arrParameterNamesToRemove.Add("DMET_Feeder_Length_ft");
            arrParameterNamesToRemove.Add("DMET_Feeder_Length_m");
            arrParameterNamesToRemove.Add("DMET_Feeder_ZPer1000ft");
            arrParameterNamesToRemove.Add("DMET_Feeder_EffectiveZPer1000ft");
            arrParameterNamesToRemove.Add("DMET_Feeder_XPer1000ft");
            arrParameterNamesToRemove.Add("DMET_Feeder_RPer1000ft");
            arrParameterNamesToRemove.Add("DMET_Feeder_ConductorWireSize");
            arrParameterNamesToRemove.Add("DMET_Feeder_ConductorWireSizeOnly");
            arrParameterNamesToRemove.Add("DMET_Feeder_ConductorWireArea");
            arrParameterNamesToRemove.Add("DMET_Feeder_ConduitSize");
            arrParameterNamesToRemove.Add("DMET_Feeder_NeutralWireSize");
            arrParameterNamesToRemove.Add("DMET_Feeder_GroundWireSize");
            arrParameterNamesToRemove.Add("DMET_Feeder_IGConductor");
            arrParameterNamesToRemove.Add("DMET_Feeder_ParallelRuns");
            arrParameterNamesToRemove.Add("DMET_Feeder_ConduitFill");

            arrParameterNamesToRemove.Add("DMET_Feeder1_Length_ft");
            arrParameterNamesToRemove.Add("DMET_Feeder1_Length_m");
            arrParameterNamesToRemove.Add("DMET_Feeder1_ZPer1000ft");
            arrParameterNamesToRemove.Add("DMET_Feeder1_EffectiveZPer1000ft");
            arrParameterNamesToRemove.Add("DMET_Feeder1_XPer1000ft");
            arrParameterNamesToRemove.Add("DMET_Feeder1_RPer1000ft");
            arrParameterNamesToRemove.Add("DMET_Feeder1_ConductorWireSize");
            arrParameterNamesToRemove.Add("DMET_Feeder1_ConductorWireSizeOnly");
            arrParameterNamesToRemove.Add("DMET_Feeder1_ConductorWireArea");
            arrParameterNamesToRemove.Add("DMET_Feeder1_ConduitSize");
            arrParameterNamesToRemove.Add("DMET_Feeder1_NeutralWireSize");
            arrParameterNamesToRemove.Add("DMET_Feeder1_GroundWireSize");

            arrParameterNamesToRemove.Add("DMET_Feeder2_WireCallout");
            arrParameterNamesToRemove.Add("DMET_Feeder2_WireCalloutCompact");
            arrParameterNamesToRemove.Add("DMET_Feeder2_FeederID");
            arrParameterNamesToRemove.Add("DMET_Feeder2_WireAmpacity");
            arrParameterNamesToRemove.Add("DMET_Feeder2_TripSize");
            arrParameterNamesToRemove.Add("DMET_Feeder2_FrameSize");
            arrParameterNamesToRemove.Add("DMET_Feeder2_Display");
            arrParameterNamesToRemove.Add("DMET_Feeder2_Length_ft");
            arrParameterNamesToRemove.Add("DMET_Feeder2_Length_m");
            arrParameterNamesToRemove.Add("DMET_Feeder2_ZPer1000ft");
            arrParameterNamesToRemove.Add("DMET_Feeder2_EffectiveZPer1000ft");
            arrParameterNamesToRemove.Add("DMET_Feeder2_XPer1000ft");
            arrParameterNamesToRemove.Add("DMET_Feeder2_RPer1000ft");
            arrParameterNamesToRemove.Add("DMET_Feeder2_ConductorWireSize");
            arrParameterNamesToRemove.Add("DMET_Feeder2_ConductorWireSizeOnly");
            arrParameterNamesToRemove.Add("DMET_Feeder2_ConductorWireArea");
            arrParameterNamesToRemove.Add("DMET_Feeder2_ConduitSize");
            arrParameterNamesToRemove.Add("DMET_Feeder2_NeutralWireSize");
            arrParameterNamesToRemove.Add("DMET_Feeder2_GroundWireSize");
            arrParameterNamesToRemove.Add("DMET_Feeder2_IGConductor");
            arrParameterNamesToRemove.Add("DMET_Feeder2_ParallelRuns");
            arrParameterNamesToRemove.Add("DMET_Feeder2_ConduitFill");

            arrParameterNamesToRemove.Add("DMET_Panel_BusAmps");
            arrParameterNamesToRemove.Add("DMET_Panel_MainDisconnect");
            arrParameterNamesToRemove.Add("DMET_Panel_MainDisconnectType");
            arrParameterNamesToRemove.Add("DMET_Panel_MainDisconnectTripSize");
            arrParameterNamesToRemove.Add("DMET_Panel_MainDisconnectFrameSize");
            arrParameterNamesToRemove.Add("DMET_Panel_MainDisconnectPoles");
            arrParameterNamesToRemove.Add("DMET_Panel_Lugs");
            arrParameterNamesToRemove.Add("DMET_Panel_LineToNeutralVoltage");
            arrParameterNamesToRemove.Add("DMET_Panel_LineToLineVoltage");
            arrParameterNamesToRemove.Add("DMET_Panel_Distribution_System");
            arrParameterNamesToRemove.Add("DMET_Panel_UpstreamDescription");
            arrParameterNamesToRemove.Add("DMET_Panel_UpstreamDescription2");
            arrParameterNamesToRemove.Add("DMET_Panel_FedFrom");
            arrParameterNamesToRemove.Add("DMET_Panel_FedFromCircuit");
            arrParameterNamesToRemove.Add("DMET_Panel_FedFrom2");
            arrParameterNamesToRemove.Add("DMET_Panel_FedFromCircuit2");

            arrParameterNamesToRemove.Add("DMEN_Feeder_WireAmpacity");
            arrParameterNamesToRemove.Add("DMEN_Feeder_TripSize");
            arrParameterNamesToRemove.Add("DMEN_Feeder_FrameSize");
            arrParameterNamesToRemove.Add("DMEN_Feeder_Length");
            arrParameterNamesToRemove.Add("DMEN_Feeder_ZPer1000ft");
            arrParameterNamesToRemove.Add("DMEN_Feeder_EffectiveZPer1000ft");
            arrParameterNamesToRemove.Add("DMEN_Feeder_XPer1000ft");
            arrParameterNamesToRemove.Add("DMEN_Feeder_RPer1000ft");
            arrParameterNamesToRemove.Add("DMEN_Feeder_ConductorWireArea");
            arrParameterNamesToRemove.Add("DMEN_Feeder_NeutralWireArea");
            arrParameterNamesToRemove.Add("DMEN_Feeder_NeutralWireCount");
            arrParameterNamesToRemove.Add("DMEB_Feeder_NeutralDouble");
            arrParameterNamesToRemove.Add("DMEN_Feeder_GroundWireArea");
            arrParameterNamesToRemove.Add("DMEN_Feeder_ConduitArea");
            arrParameterNamesToRemove.Add("DMEN_Feeder_ParallelRuns");
            arrParameterNamesToRemove.Add("DMEN_Feeder_ConduitFill");

            arrParameterNamesToRemove.Add("DMEN_Feeder2_WireAmpacity");
            arrParameterNamesToRemove.Add("DMEN_Feeder2_TripSize");
            arrParameterNamesToRemove.Add("DMEN_Feeder2_FrameSize");
            arrParameterNamesToRemove.Add("DMEN_Feeder2_Length");
            arrParameterNamesToRemove.Add("DMEN_Feeder2_ZPer1000ft");
            arrParameterNamesToRemove.Add("DMEN_Feeder2_EffectiveZPer1000ft");
            arrParameterNamesToRemove.Add("DMEN_Feeder2_XPer1000ft");
            arrParameterNamesToRemove.Add("DMEN_Feeder2_RPer1000ft");
            arrParameterNamesToRemove.Add("DMEN_Feeder2_ConductorWireArea");
            arrParameterNamesToRemove.Add("DMEN_Feeder2_NeutralWireArea");
            arrParameterNamesToRemove.Add("DMEN_Feeder2_NeutralWireCount");
            arrParameterNamesToRemove.Add("DMEB_Feeder2_NeutralDouble");
            arrParameterNamesToRemove.Add("DMEN_Feeder2_GroundWireArea");
            arrParameterNamesToRemove.Add("DMEN_Feeder2_ConduitArea");
            arrParameterNamesToRemove.Add("DMEN_Feeder2_ParallelRuns");
            arrParameterNamesToRemove.Add("DMEN_Feeder2_ConduitFill");

            arrParameterNamesToRemove.Add("DMEN_Panel_MainDisconnectTripSize");
            arrParameterNamesToRemove.Add("DMEN_Panel_MainDisconnectFrameSize");
            arrParameterNamesToRemove.Add("DMEN_Panel_MainDisconnectPoles");
            arrParameterNamesToRemove.Add("DMEN_Panel_MainDisconnectType");
            arrParameterNamesToRemove.Add("DMEN_Panel_LugsType");

            arrParameterNamesToRemove.Add("DMET_VoltageDrop_Display");
            arrParameterNamesToRemove.Add("DMET_VoltageDrop_Feeder");
            arrParameterNamesToRemove.Add("DMET_VoltageDrop_Feeder1");
            arrParameterNamesToRemove.Add("DMET_VoltageDrop_Feeder2");
            arrParameterNamesToRemove.Add("DMET_VoltageDrop_Transformer");
            arrParameterNamesToRemove.Add("DMET_VoltageDrop_Feeder_IgnoreXFMR");
            arrParameterNamesToRemove.Add("DMET_VoltageDrop_Feeder_ResetAtXFMR");
            arrParameterNamesToRemove.Add("DMET_VoltageDrop_Feeder_IncludeXFMR");
            arrParameterNamesToRemove.Add("DMET_VoltageDrop_Feeder_NoWarnings");
            arrParameterNamesToRemove.Add("DMET_VoltageDrop_Feeder_IgnoreXFMR_NoWarnings");
            arrParameterNamesToRemove.Add("DMET_VoltageDrop_Feeder_ResetAtXFMR_NoWarnings");
            arrParameterNamesToRemove.Add("DMET_VoltageDrop_Feeder_IncludeXFMR_NoWarnings");
            arrParameterNamesToRemove.Add("DMET_VoltageDrop_MaxCircuit_WireCallout");
            arrParameterNamesToRemove.Add("DMET_VoltageDrop_MaxCircuit_WireCalloutCompact");
            arrParameterNamesToRemove.Add("DMET_VoltageDrop_MaxCircuit_ConductorWireSize");
            arrParameterNamesToRemove.Add("DMET_VoltageDrop_MaxCircuit_ConductorWireSizeOnly");
            arrParameterNamesToRemove.Add("DMET_VoltageDrop_MaxCircuit_Length_ft");
            arrParameterNamesToRemove.Add("DMET_VoltageDrop_MaxCircuit_Length_m");
            arrParameterNamesToRemove.Add("DMET_VoltageDrop_MaxCircuit");
            arrParameterNamesToRemove.Add("DMET_VoltageDrop_MaxCircuit_NoWarnings");
            arrParameterNamesToRemove.Add("DMET_VoltageDrop_MaxCircuit_Number");
            arrParameterNamesToRemove.Add("DMET_VoltageDrop_Total");
            arrParameterNamesToRemove.Add("DMET_VoltageDrop_Total_NoWarnings");
            arrParameterNamesToRemove.Add("DMEN_VoltageDrop_MaxCircuit_Length");
            arrParameterNamesToRemove.Add("DMEN_VoltageDrop_Feeder");
            arrParameterNamesToRemove.Add("DMEN_VoltageDrop_Feeder1");
            arrParameterNamesToRemove.Add("DMEN_VoltageDrop_Feeder2");
            arrParameterNamesToRemove.Add("DMEN_VoltageDrop_Transformer");
            arrParameterNamesToRemove.Add("DMEN_VoltageDrop_Feeder_IgnoreXFMR");
            arrParameterNamesToRemove.Add("DMEN_VoltageDrop_Feeder_ResetAtXFMR");
            arrParameterNamesToRemove.Add("DMEN_VoltageDrop_Feeder_IncludeXFMR");
            arrParameterNamesToRemove.Add("DMEN_VoltageDrop_MaxCircuit");
            arrParameterNamesToRemove.Add("DMEN_VoltageDrop_Total");

            arrParameterNamesToRemove.Add("DMET_Circuit_WireCallout");
            arrParameterNamesToRemove.Add("DMEX_Circuit_WireCallout_Comparison");
            arrParameterNamesToRemove.Add("DMET_Circuit_WireCalloutCompact");
            arrParameterNamesToRemove.Add("DMET_Circuit_WireCalloutHR");

            arrParameterNamesToRemove.Add("DMET_Circuit_FeederID");

            arrParameterNamesToRemove.Add("DMET_Circuit_ConductorWireSize");
            arrParameterNamesToRemove.Add("DMET_Circuit_ConductorWireSizeOnly");
            arrParameterNamesToRemove.Add("DMET_Circuit_GroundWireSize");
            arrParameterNamesToRemove.Add("DMET_Circuit_NeutralWireSize");
            arrParameterNamesToRemove.Add("DMET_Circuit_ConduitSize");
            arrParameterNamesToRemove.Add("DMET_Circuit_Number");
            arrParameterNamesToRemove.Add("DMET_Circuit_ParallelRuns");
            arrParameterNamesToRemove.Add("DMET_Circuit_ConduitFill");
            arrParameterNamesToRemove.Add("DMET_Circuit_VoltageDrop");
            arrParameterNamesToRemove.Add("DMET_Circuit_VoltageDrop_Total");
            arrParameterNamesToRemove.Add("DMET_Circuit_Length_ft");
            arrParameterNamesToRemove.Add("DMET_Circuit_Length_m");

            arrParameterNamesToRemove.Add("DMEN_Circuit_Poles");
            arrParameterNamesToRemove.Add("DMEN_Circuit_ConductorWireArea");
            arrParameterNamesToRemove.Add("DMEN_Circuit_NeutralWireArea");
            arrParameterNamesToRemove.Add("DMEN_Circuit_GroundWireArea");
            arrParameterNamesToRemove.Add("DMEN_Circuit_ConduitArea");
            arrParameterNamesToRemove.Add("DMEN_Circuit_ParallelRuns");
            arrParameterNamesToRemove.Add("DMEN_Circuit_ConduitFill");
            arrParameterNamesToRemove.Add("DMEN_Circuit_VoltageDrop");
            arrParameterNamesToRemove.Add("DMEN_Circuit_VoltageDrop_Total");
            arrParameterNamesToRemove.Add("DMEN_Circuit_VoltageDrop_Upsized");
            arrParameterNamesToRemove.Add("DMEN_Circuit_Length");

            arrParameterNamesToRemove.Add("DMEN_Fixture_Elevation");
            arrParameterNamesToRemove.Add("DMEN_Fixture_FLA");
            arrParameterNamesToRemove.Add("DMEN_Fixture_MCA");
            arrParameterNamesToRemove.Add("DMEN_Fixture_MOCP");


            arrParameterNamesToRemove.Add("DMET_Instance_CircuitDescription");
            arrParameterNamesToRemove.Add("DMET_Instance_ThisDescription");

            // These feeder names were already added above; the repeats change nothing.
            arrParameterNamesToRemove.Add("DMET_Feeder_WireCallout");
            arrParameterNamesToRemove.Add("DMET_Feeder_WireCalloutCompact");
            arrParameterNamesToRemove.Add("DMET_Feeder_FeederID");
            arrParameterNamesToRemove.Add("DMET_Feeder_ConductorWireSize");
            arrParameterNamesToRemove.Add("DMET_Feeder_ConductorWireSizeOnly");
            arrParameterNamesToRemove.Add("DMET_Feeder_GroundWireSize");
            arrParameterNamesToRemove.Add("DMET_Feeder_NeutralWireSize");
            arrParameterNamesToRemove.Add("DMET_Feeder_ConduitSize");
            arrParameterNamesToRemove.Add("DMET_Feeder_ParallelRuns");
            arrParameterNamesToRemove.Add("DMET_Feeder_ConduitFill");
            arrParameterNamesToRemove.Add("DMET_VoltageDrop_Feeder");
            arrParameterNamesToRemove.Add("DMET_Feeder_Length_ft");
            arrParameterNamesToRemove.Add("DMET_Feeder_Length_m");

            arrParameterNamesToRemove.Add("DMEN_Feeder_ConductorWireArea");
            arrParameterNamesToRemove.Add("DMEN_Feeder_NeutralWireArea");
            arrParameterNamesToRemove.Add("DMEN_Feeder_GroundWireArea");
            arrParameterNamesToRemove.Add("DMEN_Feeder_ConduitArea");
            arrParameterNamesToRemove.Add("DMEN_Feeder_ParallelRuns");
            arrParameterNamesToRemove.Add("DMEN_Feeder_ConduitFill");

            arrParameterNamesToRemove.Add("DMEN_VoltageDrop_Feeder");
            arrParameterNamesToRemove.Add("DMEN_Feeder_Length");

            arrParameterNamesToRemove.Add("DMEN_Feeder_TripSize");
            arrParameterNamesToRemove.Add("DMEN_Feeder_FrameSize");
            arrParameterNamesToRemove.Add("DMET_Feeder_Trip_Poles");

            arrParameterNamesToRemove.Add("DMEN_Circuit_FaultAtDevice");
            arrParameterNamesToRemove.Add("DMEN_Circuit_FaultUtility");
            arrParameterNamesToRemove.Add("DMEN_Circuit_FaultMotorTotal");
            arrParameterNamesToRemove.Add("DMEN_Circuit_FaultMotorDirectlyConnected");

            arrParameterNamesToRemove.Add("DMEX_Circuit_OldRating");
            arrParameterNamesToRemove.Add("DMEX_Circuit_OldLoadName");
            arrParameterNamesToRemove.Add("DMEX_Circuit_OldValue_Filter");
            arrParameterNamesToRemove.Add("DMEX_Transformer_OldOCP");


            arrParameterNamesToRemove.Add("DMET_Circuit_FaultAtDevice");
            arrParameterNamesToRemove.Add("DMET_Circuit_FaultAtDevice_NoWarnings");
            arrParameterNamesToRemove.Add("DMET_Circuit_FaultUtility");
            arrParameterNamesToRemove.Add("DMET_Circuit_FaultMotorTotal");
            arrParameterNamesToRemove.Add("DMET_Circuit_FaultMotorDirectlyConnected");

            arrParameterNamesToRemove.Add("DMEN_Family_FLA");
            arrParameterNamesToRemove.Add("DMEN_Family_MCA");
            arrParameterNamesToRemove.Add("DMEN_Family_MOCP");
            arrParameterNamesToRemove.Add("DMEN_Family_TransformerVA");
            arrParameterNamesToRemove.Add("DMEN_Equipment_FLA");
            arrParameterNamesToRemove.Add("DMEN_Equipment_MCA");
            arrParameterNamesToRemove.Add("DMEN_Equipment_MOCP");

            arrParameterNamesToRemove.Add("DMEN_Transformer_VA");
            arrParameterNamesToRemove.Add("DMEN_Transformer_PrimaryCurrent_Connected");
            arrParameterNamesToRemove.Add("DMEN_Transformer_PrimaryCurrent_Calculated");

            arrParameterNamesToRemove.Add("DMER_Apparent_Load_Phase_A");
            arrParameterNamesToRemove.Add("DMER_Apparent_Load_Phase_B");
            arrParameterNamesToRemove.Add("DMER_Apparent_Load_Phase_C");
            arrParameterNamesToRemove.Add("DMER_Branch_Circuit_Apparent_Load_Phase_A");
            arrParameterNamesToRemove.Add("DMER_Branch_Circuit_Apparent_Load_Phase_B");
            arrParameterNamesToRemove.Add("DMER_Branch_Circuit_Apparent_Load_Phase_C");
            arrParameterNamesToRemove.Add("DMER_Branch_Circuit_Current_Phase_A");
            arrParameterNamesToRemove.Add("DMER_Branch_Circuit_Current_Phase_B");
            arrParameterNamesToRemove.Add("DMER_Branch_Circuit_Current_Phase_C");
            arrParameterNamesToRemove.Add("DMER_Comments");
            arrParameterNamesToRemove.Add("DMER_Type_Comments");
            arrParameterNamesToRemove.Add("DMER_Cooling_Connected");
            arrParameterNamesToRemove.Add("DMER_Cooling_Connected_Current");
            arrParameterNamesToRemove.Add("DMER_Cooling_Demand_Factor");
            arrParameterNamesToRemove.Add("DMER_Cooling_Estimated_Demand");
            arrParameterNamesToRemove.Add("DMER_Cooling_Estimated_Demand_Current");
            arrParameterNamesToRemove.Add("DMER_Current_Phase_A");
            arrParameterNamesToRemove.Add("DMER_Current_Phase_B");
            arrParameterNamesToRemove.Add("DMER_Current_Phase_C");
            arrParameterNamesToRemove.Add("DMER_Distribution_System");
            arrParameterNamesToRemove.Add("DMER_Electrical_Data");
            arrParameterNamesToRemove.Add("DMER_Elevation");
            arrParameterNamesToRemove.Add("DMER_Elevation_from_Level");
            arrParameterNamesToRemove.Add("DMER_Enclosure");
            arrParameterNamesToRemove.Add("DMER_Feed");
            arrParameterNamesToRemove.Add("DMER_Feed_Through_Lugs");
            arrParameterNamesToRemove.Add("DMER_Feed_Through_Lugs_Apparent_Load_Phase_A");
            arrParameterNamesToRemove.Add("DMER_Feed_Through_Lugs_Apparent_Load_Phase_B");
            arrParameterNamesToRemove.Add("DMER_Feed_Through_Lugs_Apparent_Load_Phase_C");
            arrParameterNamesToRemove.Add("DMER_Feed_Through_Lugs_Current_Phase_A");
            arrParameterNamesToRemove.Add("DMER_Feed_Through_Lugs_Current_Phase_B");
            arrParameterNamesToRemove.Add("DMER_Feed_Through_Lugs_Current_Phase_C");
            arrParameterNamesToRemove.Add("DMER_Height");
            arrParameterNamesToRemove.Add("DMER_HVAC_Connected");
            arrParameterNamesToRemove.Add("DMER_HVAC_Connected_Current");
            arrParameterNamesToRemove.Add("DMER_HVAC_Demand_Factor");
            arrParameterNamesToRemove.Add("DMER_HVAC_Estimated_Demand");
            arrParameterNamesToRemove.Add("DMER_HVAC_Estimated_Demand_Current");
            arrParameterNamesToRemove.Add("DMER_Location");
            arrParameterNamesToRemove.Add("DMER_Mains");
            arrParameterNamesToRemove.Add("DMER_Mark");
            arrParameterNamesToRemove.Add("DMER_Type_Mark");
            arrParameterNamesToRemove.Add("DMER_Max_#1_Pole_Breakers");
            arrParameterNamesToRemove.Add("DMER_Modifications");
            arrParameterNamesToRemove.Add("DMER_Motor_Connected");
            arrParameterNamesToRemove.Add("DMER_Motor_Connected_Current");
            arrParameterNamesToRemove.Add("DMER_Motor_Demand_Factor");
            arrParameterNamesToRemove.Add("DMER_Motor_Estimated_Demand");
            arrParameterNamesToRemove.Add("DMER_Motor_Estimated_Demand_Current");
            arrParameterNamesToRemove.Add("DMER_Mounting");
            arrParameterNamesToRemove.Add("DMER_Number_of_Phases");
            arrParameterNamesToRemove.Add("DMER_Number_of_Wires");
            arrParameterNamesToRemove.Add("DMER_Panel_Name");
            arrParameterNamesToRemove.Add("DMER_Receptacles_Connected");
            arrParameterNamesToRemove.Add("DMER_Receptacles_Connected_Current");
            arrParameterNamesToRemove.Add("DMER_Receptacles_Demand_Factor");
            arrParameterNamesToRemove.Add("DMER_Receptacles_Estimated_Demand");
            arrParameterNamesToRemove.Add("DMER_Receptacles_Estimated_Demand_Current");
            arrParameterNamesToRemove.Add("DMER_Schedule_Footer_Notes");
            arrParameterNamesToRemove.Add("DMER_Schedule_Header_Notes");
            arrParameterNamesToRemove.Add("DMER_Secondary_Distribution_System");
            arrParameterNamesToRemove.Add("DMER_Short_Circuit_Rating");
            arrParameterNamesToRemove.Add("DMER_SubFeed_Lugs");
            arrParameterNamesToRemove.Add("DMER_Supply_From");
            arrParameterNamesToRemove.Add("DMER_Total_Connected");
            arrParameterNamesToRemove.Add("DMER_Total_Connected_Current");
            arrParameterNamesToRemove.Add("DMER_Total_Demand_Factor");
            arrParameterNamesToRemove.Add("DMER_Total_Estimated_Demand");
            arrParameterNamesToRemove.Add("DMER_Total_Estimated_Demand_Current");

            arrParameterNamesToRemove.Add("DMER_Num_of_Ground_Conductors");
            arrParameterNamesToRemove.Add("DMER_Num_of_Hot_Conductors");
            arrParameterNamesToRemove.Add("DMER_Num_of_Neutral_Conductors");
            arrParameterNamesToRemove.Add("DMER_Num_of_Runs");
            arrParameterNamesToRemove.Add("DMER_Apparent_Current");
            arrParameterNamesToRemove.Add("DMER_Apparent_Current_Phase_A");
            arrParameterNamesToRemove.Add("DMER_Apparent_Current_Phase_B");
            arrParameterNamesToRemove.Add("DMER_Apparent_Current_Phase_C");
            arrParameterNamesToRemove.Add("DMER_Apparent_Load");
            arrParameterNamesToRemove.Add("DMER_Balanced_Load");
            arrParameterNamesToRemove.Add("DMER_Circuit_Number");
            arrParameterNamesToRemove.Add("DMER_Frame");
            arrParameterNamesToRemove.Add("DMER_Length");
            arrParameterNamesToRemove.Add("DMER_Load_Classification");
            arrParameterNamesToRemove.Add("DMER_Load_Name");
            arrParameterNamesToRemove.Add("DMER_Number_of_Elements");
            arrParameterNamesToRemove.Add("DMER_Number_of_Poles");
            arrParameterNamesToRemove.Add("DMER_Panel");
            arrParameterNamesToRemove.Add("DMER_Power_Factor");
            arrParameterNamesToRemove.Add("DMER_Rating");
            arrParameterNamesToRemove.Add("DMER_Schedule_Circuit_Notes");
            arrParameterNamesToRemove.Add("DMER_True_Current");
            arrParameterNamesToRemove.Add("DMER_True_Current_Phase_A");
            arrParameterNamesToRemove.Add("DMER_True_Current_Phase_B");
            arrParameterNamesToRemove.Add("DMER_True_Current_Phase_C");
            arrParameterNamesToRemove.Add("DMER_True_Load");
            arrParameterNamesToRemove.Add("DMER_True_Load_Phase_A");
            arrParameterNamesToRemove.Add("DMER_True_Load_Phase_B");
            arrParameterNamesToRemove.Add("DMER_True_Load_Phase_C");
            arrParameterNamesToRemove.Add("DMER_Type_Name");
            arrParameterNamesToRemove.Add("DMER_Voltage");

            arrParameterNamesToRemove.Add("DMER_PhaseCreatedIndex");
            arrParameterNamesToRemove.Add("DMER_PhaseDemolishedIndex");
            arrParameterNamesToRemove.Add("DMET_OCP_Setting_Description");
            arrParameterNamesToRemove.Add("DMET_OCP_Setting_LTDelay");
            arrParameterNamesToRemove.Add("DMET_OCP_Setting_STPickup");
            arrParameterNamesToRemove.Add("DMET_OCP_Setting_STDelay");
            arrParameterNamesToRemove.Add("DMET_OCP_Setting_I2T");
            arrParameterNamesToRemove.Add("DMET_OCP_Setting_InstPickup");

            arrParameterNamesToRemove.Add("DMET_OCP2_Setting_Description");
            arrParameterNamesToRemove.Add("DMET_OCP2_Setting_LTDelay");
            arrParameterNamesToRemove.Add("DMET_OCP2_Setting_STPickup");
            arrParameterNamesToRemove.Add("DMET_OCP2_Setting_STDelay");
            arrParameterNamesToRemove.Add("DMET_OCP2_Setting_I2T");
            arrParameterNamesToRemove.Add("DMET_OCP2_Setting_InstPickup");

            arrParameterNamesToRemove.Add("DMET_MainOCP_Setting_Description");
            arrParameterNamesToRemove.Add("DMET_MainOCP_Setting_LTDelay");
            arrParameterNamesToRemove.Add("DMET_MainOCP_Setting_STPickup");
            arrParameterNamesToRemove.Add("DMET_MainOCP_Setting_STDelay");
            arrParameterNamesToRemove.Add("DMET_MainOCP_Setting_I2T");
            arrParameterNamesToRemove.Add("DMET_MainOCP_Setting_InstPickup");

            arrParameterNamesToRemove.Add("DMET_Circuit_ConductorWireSize_Original");
            arrParameterNamesToRemove.Add("DMET_Circuit_VoltageDrop_Original");
            arrParameterNamesToRemove.Add("DMET_Circuit_VoltageDrop_Total_Original");
            arrParameterNamesToRemove.Add("DMET_Circuit_VoltageDrop_Upsized");
            arrParameterNamesToRemove.Add("DMET_Circuit_Type");

            // Passes the program name used in dialog titles and text; the result is false when the
            // user stops and true once removal has run.
            return RemoveSharedParameters(doc, commandName, "ElectroBIM", arrParameterNamesToRemove);
        }

        /// <summary>
        /// Shows every parameter of an element, sorted with ParamPair.Compare, in message boxes of
        /// up to 31 lines. 70 parameters give boxes of 31, 31 and 8 lines; 62 give 31, 31 and then
        /// an empty box, because the last box is always shown.
        /// </summary>
        public static void DisplayParameters(Element element)
        {
            StringBuilder sbuilder = new StringBuilder();
            List<ParamPair> arrParameters = new List<ParamPair>();
            // The name is stored next to the parameter so the list can be sorted with
            // ParamPair.Compare.
            foreach (Parameter para in element.Parameters)
            {
                ParamPair pp = new ParamPair();
                pp.sName = para.Definition.Name;
                pp.param = para;
                arrParameters.Add(pp);
            }
            arrParameters.Sort(ParamPair.Compare);
            int iCount = 0;
            foreach (ParamPair pp in arrParameters)
            {
                sbuilder.AppendLine(GetParameterInformation(pp.param, element.Document));
                iCount += 1;
                // The count is checked after each append, so a box opens on the 31st line and the
                // builder and count start over.
                if (iCount > 30)
                {
                    MessageBox.Show(sbuilder.ToString(), "Element Parameters", MessageBoxButtons.OK);
                    sbuilder = new StringBuilder();
                    iCount = 0;
                }
            }
            MessageBox.Show(sbuilder.ToString(), "Element Parameters", MessageBoxButtons.OK);
        }

        /// <summary>
        /// Same paging as the Element overload for the instance and, when bDoFamily is true, also
        /// for its type (Symbol) and that type's Family, each under its own title.
        /// </summary>
        public static void DisplayParameters(FamilyInstance element, bool bDoFamily)
        {
            StringBuilder sbuilder = new StringBuilder();
            List<ParamPair> arrParameters = new List<ParamPair>();
            foreach (Parameter para in element.Parameters)
            {
                ParamPair pp = new ParamPair();
                pp.sName = para.Definition.Name;
                pp.param = para;
                arrParameters.Add(pp);
            }
            arrParameters.Sort(ParamPair.Compare);
            int iCount = 0;
            foreach (ParamPair pp in arrParameters)
            {
                sbuilder.AppendLine(GetParameterInformation(pp.param, element.Document));
                iCount += 1;
                if (iCount > 30)
                {
                    MessageBox.Show(sbuilder.ToString(), "FamilyInstance Parameters", MessageBoxButtons.OK);
                    sbuilder = new StringBuilder();
                    iCount = 0;
                }
            }
            MessageBox.Show(sbuilder.ToString(), "FamilyInstance Parameters", MessageBoxButtons.OK);

            // The type and family boxes follow only after the instance boxes have all been closed.
            if (bDoFamily == true)
            {
                if (element != null)
                {
                    // The symbol's parameters are type values, shared by every instance of that
                    // type.
                    FamilySymbol familysymbol = element.Symbol;
                    sbuilder = new StringBuilder();
                    arrParameters = new List<ParamPair>();
                    foreach (Parameter para in familysymbol.Parameters)
                    {
                        ParamPair pp = new ParamPair();
                        pp.sName = para.Definition.Name;
                        pp.param = para;
                        arrParameters.Add(pp);
                    }
                    arrParameters.Sort(ParamPair.Compare);
                    iCount = 0;
                    foreach (ParamPair pp in arrParameters)
                    {
                        sbuilder.AppendLine(GetParameterInformation(pp.param, element.Document));
                        iCount += 1;
                        if (iCount > 30)
                        {
                            MessageBox.Show(sbuilder.ToString(), "FamilySymbol Parameters", MessageBoxButtons.OK);
                            sbuilder = new StringBuilder();
                            iCount = 0;
                        }
                    }
                    MessageBox.Show(sbuilder.ToString(), "FamilySymbol Parameters", MessageBoxButtons.OK);

                    // Family-level parameters are read from the Family element the symbol belongs
                    // to.
                    Family family = familysymbol.Family;
                    sbuilder = new StringBuilder();
                    arrParameters = new List<ParamPair>();
                    foreach (Parameter para in family.Parameters)
                    {
                        ParamPair pp = new ParamPair();
                        pp.sName = para.Definition.Name;
                        pp.param = para;
                        arrParameters.Add(pp);
                    }
                    arrParameters.Sort(ParamPair.Compare);
                    iCount = 0;
                    foreach (ParamPair pp in arrParameters)
                    {
                        sbuilder.AppendLine(GetParameterInformation(pp.param, element.Document));
                        iCount += 1;
                        if (iCount > 30)
                        {
                            MessageBox.Show(sbuilder.ToString(), "Family Parameters", MessageBoxButtons.OK);
                            sbuilder = new StringBuilder();
                            iCount = 0;
                        }
                    }
                    MessageBox.Show(sbuilder.ToString(), "Family Parameters", MessageBoxButtons.OK);
                }
            }
        }

        /// <summary>
        /// Formats one parameter as name, separator, value and id. Doubles use the display string,
        /// element ids show the referenced element's name, yes/no integers show True or False, and
        /// any other storage type replaces the whole text.
        /// </summary>
        private static string GetParameterInformation(Parameter para, Document document)
        {
            string sName = para.Definition.Name;
            switch (para.StorageType)
            {
                // AsValueString gives the value as the document formats it for display, not the
                // raw internal double.
                case StorageType.Double:
                    sName += "  ---  " + para.AsValueString();
                    break;
                case StorageType.ElementId:
                    //this is the ElementId of the Element.
                    ElementId eID = para.AsElementId();
                    // GetIntValue comes from the extensions namespace; only zero and positive ids
                    // are passed to GetElement.
                    if (eID.GetIntValue() < 0)
                    {
                        // Rather than worrying about every built-in parameter returning a negative ElementId, this just filters it out
                        sName += "  ---  " + eID.GetIntValue();
                    }
                    else
                    {
                        // The referenced element's Name is shown instead of the id number.
                        Element pElement = document.GetElement(eID);
                        sName += "  ---  " + pElement.Name;
                    }
                    break;
                case StorageType.Integer:
                    // Yes/no parameters store integers; any non-zero value prints True, so 1 gives
                    // "  ---  True".
                    if (SpecTypeId.Boolean.YesNo == para.Definition.GetDataType())
                    {
                        if (para.AsInteger() == 0)
                        {
                            sName += "  ---  False";
                        }
                        else
                        {
                            sName += "  ---  True";
                        }
                    }
                    else
                    {
                        sName += "  ---  " + para.AsInteger();
                    }
                    break;
                // String values are appended as they are.
                case StorageType.String:
                    sName += "  ---  " + para.AsString();
                    break;
                default:
                    // For any storage type not listed, the name is replaced instead of appended
                    // to; the id is still added after it.
                    sName = "Unexposed parameter.";
                    break;
            }
            // A text parameter named Mark with value A1 gives "Mark  ---  A1 --- ID: " followed by
            // the parameter id.
            sName += " --- ID: " + para.Id;
            return sName;
        }

        /// <summary>
        /// Shows parameters of each selected element: family instances together with their type and
        /// family, other elements on their own.
        /// </summary>
        public static void ViewElement(Document doc)
        {
            UIDocument udoc = new UIDocument(doc);

            // The selection is read from a UIDocument made from doc, so it reflects that
            // document's current selection.
            foreach (ElementId eid in udoc.Selection.GetElementIds())
            {
                Element ele = doc.GetElement(eid);
                FamilyInstance fi;
                fi = fi = DMUtil.GetFamilyInstanceFromElement(ele);
                if (fi != null)
                {
                    DisplayParameters(fi, true);
                }
                else
                {
                    DisplayParameters(ele);
                }
            }
        }

        /// <summary>
        /// Lists the parameters of each selected family instance, except those starting with DME,
        /// as quoted tab-separated PARAM lines with a DMER_ prefix and a type token, in pages of up
        /// to 101 lines. For an instance with electrical systems the user may choose a system's
        /// parameters instead.
        /// </summary>
        public static void PrintParams(Document doc)
        {
            UIDocument udoc = new UIDocument(doc);

            foreach (ElementId eid in udoc.Selection.GetElementIds())
            {
                Element ele = doc.GetElement(eid);
                // Elements that give no family instance are skipped entirely.
                FamilyInstance fi = DMUtil.GetFamilyInstanceFromElement(ele);
                if (fi != null)
                {
                    ParameterSet pset = fi.Parameters;
                    // Only instances with an MEP model and at least one electrical system get the
                    // panel-or-circuit question.
                    if (fi.MEPModel != null && fi.MEPModel.GetElectricalSystems().Count > 0)
                    {
                        ElectricalSystem ee = null;
                        // The loop keeps only the last system enumerated; with several systems,
                        // the earlier ones are never offered.
                        foreach (ElectricalSystem e in fi.MEPModel.GetElectricalSystems())
                        {
                            ee = e;
                        }
                        if (ee != null)
                        {
                            // Yes keeps the instance's own parameters; No switches to the chosen
                            // system's parameters.
                            if (MessageBox.Show("Panel or Circuit?\nPanel = Yes, Circuit = No", "ElectroBIM", MessageBoxButtons.YesNo) == DialogResult.No)
                            {
                                pset = ee.Parameters;
                            }
                        }
                    }
                    StringBuilder sbuilder = new StringBuilder();
                    List<ParamPair> arrParameters = new List<ParamPair>();
                    foreach (Parameter para in pset)
                    {
                        ParamPair pp = new ParamPair();
                        pp.sName = para.Definition.Name;
                        pp.param = para;
                        // Names starting with DME, the prefix every name in the lists above
                        // carries, are left out of the output.
                        if (pp.sName.Substring(0, 3) != "DME")
                        {
                            arrParameters.Add(pp);
                        }
                    }

                    arrParameters.Sort(ParamPair.Compare);
                    int iCount = 0;
                    foreach (ParamPair pp in arrParameters)
                    {
                        Parameter para = pp.param;

                        string sName = para.Definition.Name;
                        // Spaces become underscores, so Load Name becomes Load_Name and then
                        // DMER_Load_Name.
                        sName = sName.Replace(" ", "_");
                        bool bSkip = false;
                        // Data types are compared with SpecTypeId values in turn; the first match
                        // appends a tab and the type token.
                        if (para.Definition.GetDataType() == SpecTypeId.String.Text)
                        {
                            sName = sName + "\tTEXT";
                        }
                        else if (para.Definition.GetDataType() == SpecTypeId.ApparentPower)
                        {
                            sName = sName + "\tELECTRICAL_APPARENT_POWER";
                        }
                        else if (para.Definition.GetDataType() == SpecTypeId.Current)
                        {
                            sName = sName + "\tELECTRICAL_CURRENT";
                        }
                        else if (para.Definition.GetDataType() == SpecTypeId.Current)
                        {
                            sName = sName + "\tELECTRICAL_CURRENT";
                        }
                        else if (para.Definition.GetDataType() == SpecTypeId.ElectricalPotential)
                        {
                            sName = sName + "\tELECTRICAL_POTENTIAL";
                        }
                        else if (para.Definition.GetDataType() == SpecTypeId.DemandFactor)
                        {
                            sName = sName + "\tELECTRICAL_DEMAND_FACTOR";
                        }
                        else if (para.Definition.GetDataType() == SpecTypeId.Boolean.YesNo)
                        {
                            sName = sName + "\tYESNO";
                        }
                        else if (para.Definition.GetDataType() == SpecTypeId.Length)
                        {
                            sName = sName + "\tLENGTH";
                        }
                        else if (para.Definition.GetDataType() == SpecTypeId.Area)
                        {
                            sName = sName + "\tAREA";
                        }
                        else if (para.Definition.GetDataType() == SpecTypeId.Number)
                        {
                            sName = sName + "\tNUMBER";
                        }
                        else if (para.Definition.GetDataType() == SpecTypeId.String.MultilineText)
                        {
                            sName = sName + "\tMULTILINETEXT";
                        }
                        else if (para.Definition.GetDataType() == SpecTypeId.Int.Integer)
                        {
                            sName = sName + "\tINTEGER";
                        }
                        else if (para.Definition.GetDataType() == SpecTypeId.Volume)
                        {
                            sName = sName + "\tVOLUME";
                        }
                        else if (para.Definition.GetDataType() == SpecTypeId.ElectricalPower)
                        {
                            sName = sName + "\tELECTRICAL_POWER";
                        }
                        else
                        {
                            // Unmatched types are marked with " !!! " and the type's text; a type
                            // whose text is Invalid is left out of the output.
                            if (para.Definition.GetDataType().ToString() == "Invalid")
                                bSkip = true;
                            sName = sName + " !!! " + para.Definition.GetDataType().ToString();
                        }
                        if (bSkip == false)
                        {
                            // A text parameter Load Name becomes
                            // "PARAM<tab>GUID<tab>DMER_Load_Name<tab>TEXT<tab><tab>8<tab>1", the
                            // quotes included.
                            sName = "\"PARAM\tGUID\tDMER_" + sName + "\t\t8\t1\"";
                            sbuilder.AppendLine(sName);
                            iCount += 1;
                            // Pages hold up to 101 lines, because the count is checked after each
                            // append; skipped parameters are not counted.
                            if (iCount > 100)
                            {
                                MessageBox.Show(sbuilder.ToString(), "FamilyInstance Parameters", MessageBoxButtons.OK);
                                sbuilder = new StringBuilder();
                                iCount = 0;
                            }
                        }
                    }
                    MessageBox.Show(sbuilder.ToString(), "FamilyInstance Parameters", MessageBoxButtons.OK);
                }
            }
        }

        /// <summary>
        /// Reads a built-in double parameter of ele, taking the matching instance value from fi
        /// when a family instance parameter drives it. Returns 0 when ele lacks the parameter.
        /// </summary>
        public static double GetFamilyInstanceValue(Element ele, FamilyInstance fi, BuiltInParameter pName)
        {
            Parameter p = ele.get_Parameter(pName);
            if (p != null)
            {
                // Without a family instance the element's own value is returned straight away.
                if (fi != null)
                {
                    // Finds the family parameter, if any, that drives p; a null result or a type
                    // parameter falls back to p itself.
                    FamilyParameter fp = ele.Document.FamilyManager.GetAssociatedFamilyParameter(p);
                    if (fp != null)
                    {
                        if (fp.IsInstance == true)
                        {
                            // Instance values are looked up by the family parameter's name; the
                            // first double-valued match wins, and when none matches, p is used.
                            IList<Parameter> arrP = fi.GetParameters(fp.Definition.Name);
                            foreach (var p2 in arrP)
                            {
                                if (p2.StorageType == StorageType.Double)
                                {
                                    return p2.AsDouble();
                                }
                            }
                        }
                    }
                }
                // AsDouble gives the value in internal units, not display units.
                return p.AsDouble();
            }
            return 0;
        }

        /// <summary>
        /// Checks that the document is set up for programName (or lets the user go on anyway), asks
        /// for confirmation, then removes project bindings or family parameters in one transaction
        /// group. Returns false whenever the user stops and true once the group has been
        /// assimilated.
        /// </summary>
        public static bool RemoveSharedParameters(Document doc, string commandName, string programName, List<string> parameterNamesToRemove)
        {
            // Families and projects are checked with different schema tests and get their own
            // dialog wording.
            if (doc.IsFamilyDocument)
            {
                if (!ElectricalSchemas.CheckIfIsDMERTFamily(doc))
                {
                    // A DoTaskDialog result of 2 ends the method with no changes; any other result
                    // goes on to the confirmation dialog.
                    if (DMUtil.DoTaskDialog("Not a " + programName + " family.", "This family is not currently configured as a " + programName + " family.", "Attempt to remove parameters anyway", "Do not make any changes", (int)TaskDialogResult.Cancel, false) == 2)
                    {
                        return false;
                    }
                }
            }
            else
            {
                if (!ElectricalSchemas.CheckIfIsDMERTProject(doc))
                {
                    if (DMUtil.DoTaskDialog("Not a " + programName + " project.", "This project is not currently configured as a " + programName + " project.", "Attempt to remove parameters anyway", "Do not make any changes", (int)TaskDialogResult.Cancel, false) == 2)
                    {
                        return false;
                    }
                }
            }

            // The second confirmation is always shown; TitleAutoPrefix false keeps the title
            // exactly programName.
            Autodesk.Revit.UI.TaskDialog td = new Autodesk.Revit.UI.TaskDialog(programName);
            td.TitleAutoPrefix = false;
            if (doc.IsFamilyDocument)
            {
                td.MainInstruction = "Remove family information?";
                td.MainContent = "This command removes all " + programName + " information from this family.";
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Remove family information");
            }
            else
            {
                td.MainInstruction = "Remove shared parameters?";
                td.MainContent = "This command removes all " + programName + " shared parameters from your project.\n\n" + 
                    "Only use this command if you do not intend to continue to use " + programName + " in this project.";
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Remove shared parameters");
            }
            // Cancel is both the only common button and the default, so pressing Enter does not
            // remove anything.
            td.CommonButtons = TaskDialogCommonButtons.Cancel;
            td.DefaultButton = TaskDialogResult.Cancel;
            TaskDialogResult tResult = td.Show();
            // Only Cancel stops here; choosing the command link goes on to removal.
            if (tResult == TaskDialogResult.Cancel)
            {
                return false;
            }
            // Assimilate merges the inner transaction into a single undo entry named commandName.
            using (TransactionGroup tg = new TransactionGroup(doc, commandName))
            {
                tg.Start();
                using (Transaction tr = new Transaction(doc, $"Removed {programName} shared parameters"))
                {
                    tr.Start();
                    // Projects lose category bindings; families lose family parameters and their
                    // stored info.
                    if (!doc.IsFamilyDocument)
                    {
                        BindingMap map = doc.ParameterBindings;
                        DefinitionBindingMapIterator iter = map.ForwardIterator();

                        // Matching definitions are collected first and removed after the loop, so
                        // the binding map is not changed while its iterator walks it. Matching is
                        // by name only, so any bound parameter with a listed name is removed,
                        // whichever file its definition came from.
                        List<Definition> arrDef = new List<Definition>();
                        while (iter.MoveNext())
                        {
                            Definition definition = iter.Key;
                            if (parameterNamesToRemove.Contains(definition.Name))
                            {
                                arrDef.Add(definition);
                            }
                        }
                        foreach (Definition definition in arrDef)
                        {
                            map.Remove(definition);
                        }
                    }
                    else
                    {
                        // Family parameters are removed by name; names not present give null and
                        // are skipped.
                        foreach (string name in parameterNamesToRemove)
                        {
                            FamilyParameter p = doc.FamilyManager.get_Parameter(name);
                            if (p != null)
                            {
                                doc.FamilyManager.RemoveParameter(p);
                            }
                        }
                        // The family's info is cleared and saved in the same transaction as the
                        // removals.
                        DMElementInfo info = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
                        info.Clear();
                        info.SaveDuringTransaction();
                    }
                    tr.Commit();
                }
                // Assimilating after the commit leaves one undo step for the whole removal.
                tg.Assimilate();
            }
            return true;
        }

        /// <summary>
        /// Overload without a parameter group; it passes null so the Insert and ReInsert calls
        /// without a group are used.
        /// </summary>
        public static void BindParameter(Document doc, string sParameter, Definition def, Category cat, InstanceBinding groupInstanceBinding, ref string sCreateError, ref string sUpdateError)
        {
            BindParameter (doc, sParameter, def, cat, groupInstanceBinding, null, ref sCreateError, ref sUpdateError);
        }
            /// <summary>
            /// Binds def to cat. A definition with no binding gets groupInstanceBinding inserted;
            /// one with a binding gets cat added to that binding's categories and the binding
            /// re-inserted. Nothing happens when the category is already there, so repeated calls
            /// are harmless. Failures append "\n" and the name to sCreateError or sUpdateError.
            /// </summary>
            public static void BindParameter(Document doc, string sParameter, Definition def, Category cat, InstanceBinding groupInstanceBinding, ForgeTypeId group, ref string sCreateError, ref string sUpdateError)
        {
            // Indexing ParameterBindings by definition gives the current binding, or null when the
            // definition is not bound yet.
            var exisitingBinding = doc.ParameterBindings[def];

            if (exisitingBinding != null)
            {
                {
                    // The existing binding is treated as an InstanceBinding so its category set
                    // can be extended.
                    var exisitingInstanceBinding = (InstanceBinding)exisitingBinding;

                    // A category already present leaves both the binding and the error strings
                    // untouched.
                    if (!exisitingInstanceBinding.Categories.Contains(cat))
                    {
                        // Inserting the category changes only the retrieved binding object;
                        // ReInsert is what applies the wider set to the document.
                        exisitingInstanceBinding.Categories.Insert(cat);
                                // With a group, ReInsert also places the parameter in that group;
                                // without one, the group-less overload is used.
                                if (group == null)
                                {
                                    if (!doc.ParameterBindings.ReInsert(def, exisitingInstanceBinding))
                                    {
                                        sUpdateError += "\n" + sParameter;
                                    }
                                }
                                else
                                {
                                    if (!doc.ParameterBindings.ReInsert(def, exisitingInstanceBinding, group))
                                    {
                                        sUpdateError += "\n" + sParameter;
                                    }
                                }
                    }
                }
            }
            else
            {
                // groupInstanceBinding already carries its category set, so cat is not read on
                // this path; the caller must pass a matching category and binding.
                if (group == null)
                {
                    // Insert returns false on failure, which is recorded in sCreateError; two
                    // failures give "\nA\nB".
                    if (!doc.ParameterBindings.Insert(def, groupInstanceBinding))
                    {
                        sCreateError += "\n" + sParameter;
                    }
                }
                else
                {
                    if (!doc.ParameterBindings.Insert(def, groupInstanceBinding, group))
                    {
                        sCreateError += "\n" + sParameter;
                    }
                }
            }
        }
    }
}
