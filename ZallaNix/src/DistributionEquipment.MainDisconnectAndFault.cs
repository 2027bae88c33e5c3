/*
 * Works out a panel's main disconnect trip and frame settings from several sources: the panel's
 * stored settings, a shared parameter on the panel, the family type table, or the document's wire
 * ampacity table. It also derives pole and phase counts from the panel's distribution system. It
 * writes fault current and voltage drop results to panel parameters as numbers and as formatted
 * text, wrapping the text in "!!!" when a limit is exceeded. Another method copies those values
 * onto the feeding circuit and its matching wires. That copy reads back the fault parameters
 * SetFault writes on the panel, so SetFault must run first for the copy to carry current values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    partial class DistributionEquipment
        {
        //iMainBreakerTrip
        public static int GetMainDisconnectTrip(DMElementInfo infoPanel, FamilyInstance panel, ref bool bDisplayError)
            {
            // Both outputs start at zero; the out overload below assigns them, and if no source
            // supplies amps the trip stays 0.
            int iSizeMainBreakerTrip = 0;
            int iMainBreakerTrip = 0;
            GetMainDisconnectTrip(infoPanel, panel, out iSizeMainBreakerTrip, out iMainBreakerTrip, ref bDisplayError);
            // An automatic setting has no amps of its own, so the bus amps from GetBusAmps are
            // returned instead of whatever the lookup found.
            if (iSizeMainBreakerTrip == iMainTripAutomatic || iSizeMainBreakerTrip == iMainTripDefaultAutomatic)
                {
                iMainBreakerTrip = GetBusAmps(panel);
                }
            return iMainBreakerTrip;
            }

        /// <summary>
        /// Returns the raw stored setting alongside the resolved values, so a caller can tell
        /// "default" apart from the concrete setting it resolved to.
        /// </summary>
        public static void GetTrueMainDisconnectTrip(DMElementInfo infoPanel, FamilyInstance panel, out int iTrueSizeMainBreakerTrip, out int iSizeMainBreakerTrip, out int iMainBreakerTrip, ref bool bDisplayError)
            {
            // In shared-parameter mode the stored setting is ignored and the true setting is
            // reported as iMainTripValue, matching what the resolver reports for that mode.
            if (infoPanel.GetInt(PanelFields.iSizeMainBreakerTrip_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
                {
                iTrueSizeMainBreakerTrip = iMainTripValue;
                }
            else
                {
                iTrueSizeMainBreakerTrip = infoPanel.GetInt("iSizeMainBreakerTrip");
                }
            GetMainDisconnectTrip(infoPanel, panel, out iSizeMainBreakerTrip, out iMainBreakerTrip, ref bDisplayError);
            }

        public static void GetMainDisconnectTrip(DMElementInfo infoPanel, FamilyInstance panel, out int iSizeMainBreakerTrip, out int iMainBreakerTrip, ref bool bDisplayError)
            {
            // Start from the panel's own stored setting; trip amps stay 0 unless a branch below
            // finds a source.
            iSizeMainBreakerTrip = infoPanel.GetInt("iSizeMainBreakerTrip");
            iMainBreakerTrip = 0;
            // Shared-parameter mode overrides every other source: the amps come from the panel
            // parameter whose name is stored in the panel settings.
            if (infoPanel.GetInt(PanelFields.iSizeMainBreakerTrip_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
                {
                //param
                string sxWireAmpacityMainBreakerTrip = infoPanel.GetString(PanelFields.sSizeMainBreakerTrip_SharedParameter);
                // Math.Abs turns a negative parameter value into amps, e.g. -225 becomes 225; the
                // setting is then forced to iMainTripValue.
                iMainBreakerTrip = Math.Abs(DMUtil.GetParamReturnInt(panel, sxWireAmpacityMainBreakerTrip, false));
                iSizeMainBreakerTrip = iMainTripValue;
                }
            else
                {
                // Either default sentinel defers to the family's per-type data or, for non-panel
                // families, to the wire ampacity table.
                if (iSizeMainBreakerTrip == iMainTripDefaultAutomatic ||
                    iSizeMainBreakerTrip == iMainTripDefaultValue)
                    {
                    // Family data records the device type; only panel families carry per-type
                    // disconnect columns.
                    DMElementInfo family = ElementInfo.GetFamilyInfo(panel);
                    int iDeviceType = family.GetInt("iDeviceType");
                    // Panel families read their disconnect setting and amps from the row for this
                    // instance's type.
                    if (iDeviceType == DMDeviceType.iPanel)
                        {
                        // The row index is found by looking up the type name built from the symbol
                        // name.
                        int index = family.GetInt(DMFamily.TypeName(panel.Symbol.Name));
                        iSizeMainBreakerTrip = family.GetInt(index, "iPanel_DisconnectTripSetting");
                        // The family row can name its own shared parameter, which then replaces
                        // the table ampacity read just below.
                        int iSharedParam = family.GetInt(index, ElementInfo.FamilyFields.iPanel_DisconnectTrip_SharedParameter);
                        string sSharedParam = family.GetString(index, ElementInfo.FamilyFields.sPanel_DisconnectTrip_SharedParameter);
                        // Table ampacity for this type; it is kept unless the row is in
                        // shared-parameter mode.
                        iMainBreakerTrip = family.GetInt(index, "iPanel_DisconnectTripAmpacity");
                        if (iSharedParam == FamilyOptions.iSharedParameter_UseParameter)
                            {
                            // Same sign stripping as the panel-level shared parameter; the setting
                            // becomes iMainTripValue.
                            iMainBreakerTrip = Math.Abs(DMUtil.GetParamReturnInt(panel, sSharedParam, false));
                            iSizeMainBreakerTrip = iMainTripValue;
                            }
                        }
                    else
                        {
                        // Non-panel families use the panel's stored wire ampacity key; an empty
                        // key leaves the trip at 0.
                        string sxWireAmpacityMainBreakerTrip = infoPanel.GetString("sxWireAmpacityMainBreakerTrip");
                        if (sxWireAmpacityMainBreakerTrip != string.Empty)
                            {
                            // The wire ampacity table is loaded from the document's data storage
                            // on each call.
                            DMTable tableWire = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(panel.Document));
                            // Finds the row index for the key; the lookup gets the panel name and
                            // can change bDisplayError through ref.
                            int ixWireAmpacity = tableWire.GetFieldInt("sxWireAmpacity", sxWireAmpacityMainBreakerTrip, panel.Name, ref bDisplayError);
                            // The amps come from the iAmpacity column of the row found above.
                            iMainBreakerTrip = tableWire.GetFieldInt("iAmpacity", ixWireAmpacity);
                            }
                        }
                    //set the true values
                    if (iSizeMainBreakerTrip == iMainTripDefaultValue)
                        {
                        // Default sentinels become their concrete counterparts, so neither default
                        // form leaves this branch; a concrete setting taken from the family row
                        // passes through unchanged.
                        iSizeMainBreakerTrip = iMainTripValue;
                        }
                    else if (iSizeMainBreakerTrip == iMainTripDefaultAutomatic)
                        {
                        iSizeMainBreakerTrip = iMainTripAutomatic;
                        }
                    }
                else
                    {
                    // An explicit non-default setting keeps its value and takes its amps from the
                    // wire ampacity table, keyed by the panel's stored key.
                    string sxWireAmpacityMainBreakerTrip = infoPanel.GetString("sxWireAmpacityMainBreakerTrip");
                    if (sxWireAmpacityMainBreakerTrip != string.Empty)
                        {
                        DMTable tableWire = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(panel.Document));
                        int ixWireAmpacity = tableWire.GetFieldInt("sxWireAmpacity", sxWireAmpacityMainBreakerTrip, panel.Name, ref bDisplayError);
                        iMainBreakerTrip = tableWire.GetFieldInt("iAmpacity", ixWireAmpacity);
                        }
                    }
                }
            }

        /// <summary>
        /// Frame counterpart of GetTrueMainDisconnectTrip: the raw stored frame setting, or
        /// iMainFrameValue in shared-parameter mode, plus the resolved outputs.
        /// </summary>
        public static void GetTrueMainDisconnectFrame(DMElementInfo infoPanel, FamilyInstance panel, out int iTrueSizeMainBreakerFrame, out int iSizeMainBreakerFrame, out string sxWireAmpacityMainBreakerFrame, ref bool bDisplayError)
            {
            if (infoPanel.GetInt(PanelFields.iSizeMainBreakerFrame_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
                {
                iTrueSizeMainBreakerFrame = iMainFrameValue;
                }
            else
                {
                iTrueSizeMainBreakerFrame = infoPanel.GetInt("iSizeMainBreakerFrame");
                }
            GetMainDisconnectFrame(infoPanel, panel, out iSizeMainBreakerFrame, out sxWireAmpacityMainBreakerFrame, ref bDisplayError);
            }

        /// <summary>
        /// Unlike the trip resolver, the frame comes out as a wire ampacity key string rather than
        /// as amps.
        /// </summary>
        public static void GetMainDisconnectFrame(DMElementInfo infoPanel, FamilyInstance panel, out int iSizeMainBreakerFrame, out string sxWireAmpacityMainBreakerFrame, ref bool bDisplayError)
            {
            // The key starts empty and the setting starts as stored; each branch below sets the
            // key.
            iSizeMainBreakerFrame = infoPanel.GetInt("iSizeMainBreakerFrame");
            sxWireAmpacityMainBreakerFrame = string.Empty;
            // In shared-parameter mode the parameter's text, with any minus sign stripped, becomes
            // the key, and the setting is forced to iMainFrameValue.
            if (infoPanel.GetInt(PanelFields.iSizeMainBreakerFrame_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
                {
                string sSizeMainBreakerFrame_SharedParameter = infoPanel.GetString(PanelFields.sSizeMainBreakerFrame_SharedParameter);
                sxWireAmpacityMainBreakerFrame = DMUtil.StripNegativeSign(DMUtil.GetParamReturnString(panel, sSizeMainBreakerFrame_SharedParameter, false));
                iSizeMainBreakerFrame = iMainFrameValue;
                }
            else if (iSizeMainBreakerFrame == iMainFrameDefaultAutomatic ||
                iSizeMainBreakerFrame == iMainFrameDefaultValue)
                {
                // The default sentinels again defer to the family's per-type row for panel
                // families.
                DMElementInfo family = ElementInfo.GetFamilyInfo(panel);
                int iDeviceType = family.GetInt("iDeviceType");
                if (iDeviceType == DMDeviceType.iPanel)
                    {
                    int index = family.GetInt(DMFamily.TypeName(panel.Symbol.Name));
                    iSizeMainBreakerFrame = family.GetInt(index, "iPanel_DisconnectFrameSetting");
                    int iSharedParam = family.GetInt(index, ElementInfo.FamilyFields.iPanel_DisconnectFrame_SharedParameter);
                    string sSharedParam = family.GetString(index, ElementInfo.FamilyFields.sPanel_DisconnectFrame_SharedParameter);
                    // The family row's frame ampacity in amps, which the branches below turn into
                    // a key.
                    int iBusAmps = family.GetInt(index, "iPanel_DisconnectFrameAmpacity");//busamps
                    if (iSharedParam == FamilyOptions.iSharedParameter_UseParameter)
                        {
                        iBusAmps = Math.Abs(DMUtil.GetParamReturnInt(panel, sSharedParam, false));
                        iSizeMainBreakerFrame = iMainFrameValue;
                        // With a family-level shared parameter, the key is the parameter's text
                        // with the minus sign stripped, not a table lookup.
                        sxWireAmpacityMainBreakerFrame = DMUtil.StripNegativeSign(DMUtil.GetParamReturnString(panel, sSharedParam, false));
                        }
                    else
                        {
                        // Otherwise the family amps are turned into a wire ampacity key; the
                        // helper's name says it needs an exact match on amps, and it gets the
                        // panel name and the ref error flag.
                        sxWireAmpacityMainBreakerFrame = WireAmpacity.GetSxWireAmpacityFromAmpsExactMatch(iBusAmps, panel.Document, true, false, false, -1, panel.Name, ref bDisplayError);
                        }
                    }
                else
                    {
                    //use panel's ampacity
                    sxWireAmpacityMainBreakerFrame = infoPanel.GetString("sxWireAmpacityMainBreakerFrame");
                    }
                //set the true values
                if (iSizeMainBreakerFrame == iMainFrameDefaultValue)
                    {
                    // Default value maps to iMainFrameValue.
                    iSizeMainBreakerFrame = iMainFrameValue;
                    }
                else if (iSizeMainBreakerFrame == iMainFrameDefaultAutomatic)
                    {
                    // Default automatic maps to iMainFrameAutomaticBusAmps, not to a plain
                    // automatic constant as the trip resolver does.
                    iSizeMainBreakerFrame = iMainFrameAutomaticBusAmps;
                    }
                }
            else
                {
                    //use panel's ampacity
                    sxWireAmpacityMainBreakerFrame = infoPanel.GetString("sxWireAmpacityMainBreakerFrame");
                
                }
            }

        //iPoles
        public static int GetPoles(FamilyInstance panel)
            {
            //get user selected distribution system to determine if it's 2-pole or 3-pole
            DistributionSysType distSys = GetVoltageSystem(panel);
            // With no distribution system assigned the pole count is 0.
            if (distSys != null)
                {
                if (distSys.ElectricalPhase == ElectricalPhase.ThreePhase)
                    {
                    // A three-phase system always gives 3 poles, whatever HasNeutral says.
                    return 3;
                    }
                else
                    {
                    // Single-phase systems give 2 poles when grounded, with a neutral, and 1 when
                    // ungrounded, as decided by HasNeutral.
                    if (HasNeutral(panel))
                        {
                        return 2;
                        }
                    else
                        {
                        return 1;
                        }
                    }

                }
            return 0;
            }

        //iVoltagePhases
        public static int GetVoltagePhases(FamilyInstance panel)
            {
            // Starts at 3, so a panel with no distribution system reports three phases.
            int iReturnVoltagePhases = 3;
            //get user selected distribution system to determine if it's 2-pole or 3-pole
            DistributionSysType distSys = GetVoltageSystem(panel);
            if (distSys != null)
                {
                if (distSys.ElectricalPhase == ElectricalPhase.ThreePhase)
                    {
                    iReturnVoltagePhases = 3;
                    }
                else
                    {
                    // For non-three-phase systems the count is the wire count minus one, e.g. 3
                    // wires gives 2 and 2 wires gives 1.
                    iReturnVoltagePhases = distSys.NumWires - 1;
                    }
                }
            return iReturnVoltagePhases;
            }

        public static double GetAICRating(FamilyInstance panel)
            {
            // The built-in AIC parameter holds text, which DMUtil.atof parses; a missing or unset
            // parameter yields 0.
            Parameter para = panel.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_AIC_PARAM);
            if (para != null)
                {
                if (para.HasValue)
                    {
                    // A rating of 0 makes SetFault skip its over-rating warning, so an unparsable
                    // or empty value disables the check.
                    return DMUtil.atof(para.AsString());
                    }
                else
                    {
                    return 0;
                    }
                }
            return 0;
            }

        /// <summary>
        /// Single-feeder form: the second-feeder values are zero and the text shows only feeder 1.
        /// </summary>
        public static void SetFault(FamilyInstance panel, double dFault, double dFaultWithMotor)
            {
            SetFault(panel,
                dFault, 0,
                dFaultWithMotor, 0,
                false);
            }

        /// <summary>
        /// Two-feeder form: both feeders' values appear in the text and the larger drives the
        /// numbers.
        /// </summary>
        public static void SetFault(FamilyInstance panel,
            double dFault1, double dFault2,
            double dFault1WithMotor, double dFault2WithMotor)
            {
            SetFault(panel,
                dFault1, dFault2,
                dFault1WithMotor, dFault2WithMotor,
                true);
            }

        /// <summary>
        /// Writes utility fault, fault at device including motor contribution, and the motor
        /// contribution itself, each as filtered text (DMET) and as a number (DMEN).
        /// </summary>
        public static void SetFault
            (FamilyInstance panel,
            double dFault1, double dFault2,
            double dFault1WithMotor, double dFault2WithMotor,
            bool bFeeder2)
            {
            //fault utility////////////////////////
            double dFaultUtility;
            string sFault;
            // With two feeders the text shows both values and the number is the larger, e.g.
            // 12345.6 and 9876 give "12,346 / 9,876" in en-US and 12345.6 as the number.
            if (bFeeder2)
                {
                // "N0" rounds to whole numbers with group separators from the current culture.
                sFault = dFault1.ToString("N0") + " / " + dFault2.ToString("N0");
                dFaultUtility = Math.Max(dFault1, dFault2);
                }
            else
                {
                sFault = dFault1.ToString("N0");
                dFaultUtility = dFault1;
                }

            // Text parameters pass through Options.filter for the panel before being set; the
            // numeric parameter is set unfiltered.
            DMUtil.SetParam(panel, DMP.DMET_Fault_FaultUtility, Options.filter(panel, sFault), true);
            DMUtil.SetParam(panel, DMP.DMEN_Fault_FaultUtility, dFaultUtility);

            //fault motor/////////////////////////
            double dFaultWithMotor;
            string sFaultWithMotor;
            if (bFeeder2)
                {
                // Same two-feeder rule as above, applied to the with-motor values.
                sFaultWithMotor = dFault1WithMotor.ToString("N0") + " / " + dFault2WithMotor.ToString("N0");
                dFaultWithMotor = Math.Max(dFault1WithMotor, dFault2WithMotor);
                }
            else
                {
                sFaultWithMotor = dFault1WithMotor.ToString("N0");
                dFaultWithMotor = dFault1WithMotor;
                }

            // The device rating is re-read from the panel on every call, not passed in.
            double dAICRating = GetAICRating(panel);
            // A known rating below the with-motor fault marks the text, e.g. 22,000 against a
            // rating of 10,000 becomes "!!! 22,000 !!!"; a rating of 0 never warns.
            if (dFaultWithMotor > dAICRating && dAICRating > 0)
                {
                DMUtil.SetParam(panel,
                    DMP.DMET_Fault_FaultAtDevice,
                    Options.filter(panel, "!!! " + sFaultWithMotor + " !!!"),
                    true);

                // The old-style parameter always receives the same text as the current one,
                // warning marks included.
                DMUtil.SetOldParam(panel,
                        DMP.old_DMET_Fault_FaultAtDevice,
                        Options.filter(panel, "!!! " + sFaultWithMotor + " !!!")
                        );
                }
            else
                {
                // Within the rating, or with no rating, the text is written without marks to both
                // the current and old parameters.
                DMUtil.SetParam(panel,
                    DMP.DMET_Fault_FaultAtDevice,
                    Options.filter(panel, sFaultWithMotor),
                    true);

                DMUtil.SetOldParam(panel,
                        DMP.old_DMET_Fault_FaultAtDevice,
                        Options.filter(panel, sFaultWithMotor)
                        );
                }

            //parameter without warning, for format exclusion rules
            DMUtil.SetParam(panel,
                DMP.DMET_Fault_FaultAtDevice_NoWarnings,
                Options.filter(panel,sFaultWithMotor),
                true);

            // The numeric value is the larger with-motor fault when there are two feeders.
            DMUtil.SetParam(panel, DMP.DMEN_Fault_FaultAtDevice, dFaultWithMotor);

            //parameter without warning, for format exclusion rules
            DMUtil.SetOldParam(panel,
                        DMP.old_DMET_Fault_FaultAtDevice_NoWarnings,
                        Options.filter(panel, sFaultWithMotor)
                        );

            //motor fault
            DMUtil.SetParam(panel, DMP.DMET_Fault_FaultMotorTotal, Options.filter(panel, (dFaultWithMotor - dFaultUtility).ToString("N0")), true);
            // Motor contribution is with-motor minus utility, each the larger of two feeders, e.g.
            // max(21000, 18000) - max(20000, 15000) = 1000.
            DMUtil.SetParam(panel, DMP.DMEN_Fault_FaultMotorTotal, dFaultWithMotor - dFaultUtility);
            }

        /// <summary>
        /// Copies the panel's fault results and the circuit's own voltage drops into text and
        /// numeric parameters on the circuit and on each wire of that circuit.
        /// </summary>
        public static void CopyFaultAndVoltageDropToCircuit(FamilyInstance panel, ElectricalSystem es)
            {
            // Does nothing when either argument is null.
            if (panel != null && es != null)
                {
                List<ElectricalSystem> feeders = FindFeeders(es.BaseEquipment);
                // Numeric fault values are read back from the panel parameters SetFault writes, so
                // they are only as current as the last SetFault call.
                double dFaultAtDevice = DMUtil.GetParamDouble(panel, DMP.DMEN_Fault_FaultAtDevice);
                double dFaultUtility = DMUtil.GetParamDouble(panel, DMP.DMEN_Fault_FaultUtility);
                double dFaultMotorTotal = DMUtil.GetParamDouble(panel, DMP.DMEN_Fault_FaultMotorTotal);
                double dFaultMotorDirectlyConnected = DMUtil.GetParamDouble(panel, DMP.DMEN_Fault_FaultMotorDirectlyConnected);


                // Only the two fault-at-device texts pass through DMLicense.RealValue; the other
                // texts are copied as read.
                string sDMET_Circuit_FaultAtDevice = DMLicense.RealValue(DMUtil.GetParamString(panel, DMP.DMET_Fault_FaultAtDevice));
                string sDMET_Circuit_FaultAtDeviceNoWarnings = DMLicense.RealValue(DMUtil.GetParamString(panel, DMP.DMET_Fault_FaultAtDevice_NoWarnings));
                string sDMET_Circuit_FaultUtility = DMUtil.GetParamString(panel, DMP.DMET_Fault_FaultUtility);
                string sDMET_Circuit_FaultMotorTotal = DMUtil.GetParamString(panel, DMP.DMET_Fault_FaultMotorTotal);
                string sDMET_Circuit_FaultMotorDirectlyConnected = DMUtil.GetParamString(panel, DMP.DMET_Fault_FaultMotorDirectlyConnected);

                // Numbers are copied to the circuit as is; texts are filtered again below for the
                // circuit element.
                DMUtil.SetParam(es, DMP.DMEN_Circuit_FaultAtDevice, dFaultAtDevice);
                DMUtil.SetParam(es, DMP.DMEN_Circuit_FaultUtility, dFaultUtility);
                DMUtil.SetParam(es, DMP.DMEN_Circuit_FaultMotorTotal, dFaultMotorTotal);
                DMUtil.SetParam(es, DMP.DMEN_Circuit_FaultMotorDirectlyConnected, dFaultMotorDirectlyConnected);

                DMUtil.SetParam(es, DMP.DMET_Circuit_FaultAtDevice, Options.filter(es,sDMET_Circuit_FaultAtDevice), true);
                DMUtil.SetParam(es, DMP.DMET_Circuit_FaultAtDevice_NoWarnings, Options.filter(es, sDMET_Circuit_FaultAtDeviceNoWarnings), true);
                DMUtil.SetParam(es, DMP.DMET_Circuit_FaultUtility, Options.filter(es, sDMET_Circuit_FaultUtility), true);
                DMUtil.SetParam(es, DMP.DMET_Circuit_FaultMotorTotal, Options.filter(es, sDMET_Circuit_FaultMotorTotal), true);
                DMUtil.SetParam(es, DMP.DMET_Circuit_FaultMotorDirectlyConnected, Options.filter(es, sDMET_Circuit_FaultMotorDirectlyConnected), true);

                // The voltage drops come from the circuit's own numeric parameters and are
                // re-formatted as percentages, e.g. 0.0234 shows as "2.34%" in en-US.
                double dVoltageDropFeeder = DMUtil.GetParamDouble(es, DMP.DMEN_Circuit_VoltageDrop);
                double dVoltageDropCircuit = DMUtil.GetParamDouble(es, DMP.DMEN_Circuit_VoltageDrop_Total);
                string sVoltageDropFeeder = (dVoltageDropFeeder).ToString("P2");
                string sVoltageDropCircuit = (dVoltageDropCircuit).ToString("P2");
                DMUtil.SetParam(es, DMP.DMET_Circuit_VoltageDrop, Options.filter(es, sVoltageDropFeeder), true);
                DMUtil.SetParam(es, DMP.DMET_Circuit_VoltageDrop_Total, Options.filter(es, sVoltageDropCircuit), true);
                // Wires are found by walking each circuit element's connectors and whatever those
                // connectors reference.
                foreach (Element item in Circuit.ElectricalSystem_Elements(es))
                    {
                    // Elements that are not family instances or have no MEP model are skipped.
                    FamilyInstance circuitChild = item as FamilyInstance;
                    if (circuitChild != null && circuitChild.MEPModel != null)
                        {
                        foreach (Connector conn1 in circuitChild.MEPModel.ConnectorManager.Connectors)
                            {
                            foreach (Connector conn2 in conn1.AllRefs)
                                {
                                // Connected owners other than wires are skipped.
                                Element e = conn2.Owner;
                                Wire wire = e as Wire;
                                if (wire != null)
                                    {
                                    Parameter paraPanel = wire.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME);
                                    Parameter paraCircuit = wire.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER);
                                    if (paraPanel != null && paraCircuit != null)
                                        {
                                        // A connected wire is updated only when its panel name and
                                        // circuit number match this circuit, so wires of other
                                        // circuits sharing a connector are left alone.
                                        if (es.PanelName == paraPanel.AsString() && es.CircuitNumber == paraCircuit.AsString())
                                            {
                                            //copy fault to wire
                                            DMUtil.SetParam(wire, DMP.DMEN_Circuit_FaultAtDevice, dFaultAtDevice);
                                            DMUtil.SetParam(wire, DMP.DMEN_Circuit_FaultUtility, dFaultUtility);
                                            DMUtil.SetParam(wire, DMP.DMEN_Circuit_FaultMotorTotal, dFaultMotorTotal);
                                            DMUtil.SetParam(wire, DMP.DMEN_Circuit_FaultMotorDirectlyConnected, dFaultMotorDirectlyConnected);

                                            DMUtil.SetParam(wire, DMP.DMET_Circuit_FaultAtDevice, Options.filter(wire, sDMET_Circuit_FaultAtDevice), true);
                                            DMUtil.SetParam(wire, DMP.DMET_Circuit_FaultAtDevice_NoWarnings, Options.filter(wire, sDMET_Circuit_FaultAtDeviceNoWarnings), true);
                                            DMUtil.SetParam(wire, DMP.DMET_Circuit_FaultUtility, Options.filter(wire, sDMET_Circuit_FaultUtility), true);
                                            DMUtil.SetParam(wire, DMP.DMET_Circuit_FaultMotorTotal, Options.filter(wire, sDMET_Circuit_FaultMotorTotal), true);
                                            DMUtil.SetParam(wire, DMP.DMET_Circuit_FaultMotorDirectlyConnected, Options.filter(wire, sDMET_Circuit_FaultMotorDirectlyConnected), true);

                                            DMUtil.SetParam(wire, DMP.DMEN_Circuit_VoltageDrop, dVoltageDropFeeder);
                                            DMUtil.SetParam(wire, DMP.DMET_Circuit_VoltageDrop, Options.filter(wire, sVoltageDropFeeder), true);

                                            DMUtil.SetParam(wire, DMP.DMEN_Circuit_VoltageDrop_Total, dVoltageDropCircuit);
                                            DMUtil.SetParam(wire, DMP.DMET_Circuit_VoltageDrop_Total, Options.filter(wire, sVoltageDropCircuit), true);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

        /// <summary>
        /// Picks the feeder voltage drop by the document's transformer mode, writes it and the
        /// total drop with limit warnings, writes the effective impedances, and fills the old-style
        /// parameters for all three modes.
        /// </summary>
        public static void SetVoltageDrop(FamilyInstance panel, 
            double dVoltageDropIgnore1,
            double dVoltageDropInclude1,
            double dVoltageDropReset1,
            bool bFeeder2,
            double dVoltageDropIgnore2,
            double dVoltageDropInclude2,
            double dVoltageDropReset2,
            double dVoltageDropCircuit,
            double dEffectiveZ1,
            double dEffectiveZ2)
            {
            // Limits and mode come from document-level info; unset limits default to 3% feeder and
            // 5% total.
            DMElementInfo infoPanel = ElementInfo.GetDocumentInfo(panel);
            double dFeederVoltageDropLimit = infoPanel.GetDouble("dFeederVoltageDropLimit", .03);
            // Mode 0 ignores the transformer, mode 1 resets at it, and any other value uses the
            // include values; unset defaults to 1.
            int iXFMRVoltageDrop = infoPanel.GetInt("iXFMRVoltageDrop", 1);
            double dVoltageDrop1 = dVoltageDropInclude1;
            double dVoltageDrop2 = dVoltageDropInclude2;
            if (iXFMRVoltageDrop == 0)
                {
                dVoltageDrop1 = dVoltageDropIgnore1;
                dVoltageDrop2 = dVoltageDropIgnore2;
                }
            else if (iXFMRVoltageDrop == 1)
                {
                dVoltageDrop1 = dVoltageDropReset1;
                dVoltageDrop2 = dVoltageDropReset2;
                }

            // The second feeder's values enter the maximum even when bFeeder2 is false.
            double dVoltageDrop = Math.Max(dVoltageDrop1, dVoltageDrop2);
            string sVoltageDrop;
            string sEffectiveZ;
            // With two feeders both drops and both impedances appear in the text, e.g. "2.10% /
            // 3.40%" and "0.0512 / 0.0498".
            if (bFeeder2)
                {
                sVoltageDrop = dVoltageDrop1.ToString("P2") + " / " + dVoltageDrop2.ToString("P2");
                sEffectiveZ = dEffectiveZ1.ToString("N4") + " / " + dEffectiveZ2.ToString("N4");
                }
            else
                {
                sVoltageDrop = dVoltageDrop1.ToString("P2");
                sEffectiveZ = dEffectiveZ1.ToString("N4");
                }

            // A drop above the limit is marked, e.g. 0.035 against 0.03 becomes "!!! 3.50% !!!"; a
            // drop equal to the limit is not.
            if (dVoltageDrop > dFeederVoltageDropLimit)
                {
                DMUtil.SetParam(panel,
                    DMP.DMET_VoltageDrop_Feeder,
                    Options.filter(panel, "!!! " + sVoltageDrop + " !!!"),
                    true
                    );
                }
            else
                {
                DMUtil.SetParam(panel,
                    DMP.DMET_VoltageDrop_Feeder,
                    Options.filter(panel, sVoltageDrop),
                    true
                    );
                }

            // The no-warnings text holds only the larger drop, not the per-feeder pair.
            DMUtil.SetParam(panel,
                DMP.DMET_VoltageDrop_Feeder_NoWarnings,
                Options.filter(panel, dVoltageDrop.ToString("P2")),
                true
                );

            DMUtil.SetParam(panel, DMP.DMEN_VoltageDrop_Feeder, dVoltageDrop);

            // Total is the chosen feeder drop plus the circuit drop, e.g. 0.031 + 0.022 = 0.053,
            // which is above the default 0.05 and gets marked.
            double dVoltageDropTotalLimit = infoPanel.GetDouble("dTotalVoltageDropLimit", .05);
            double dActualVoltageDropTotal = dVoltageDrop + dVoltageDropCircuit;
            if (dActualVoltageDropTotal > dVoltageDropTotalLimit)
                {
                string sVoltageDropTotal = "!!! " + dActualVoltageDropTotal.ToString("P2") + " !!!";
                DMUtil.SetParam(panel,
                    DMP.DMET_VoltageDrop_Total,
                    Options.filter(panel, sVoltageDropTotal),
                    true
                    );
                }
            else
                {
                DMUtil.SetParam(panel,
                    DMP.DMET_VoltageDrop_Total,
                    Options.filter(panel, dActualVoltageDropTotal.ToString("P2")),
                    true
                    );
                }
            

            // The no-warnings total is the same percentage without marks.
            DMUtil.SetParam(panel,
                DMP.DMET_VoltageDrop_Total_NoWarnings,
                Options.filter(panel, dActualVoltageDropTotal.ToString("P2")),
                true
                );

            DMUtil.SetParam(panel, DMP.DMEN_VoltageDrop_Total, dActualVoltageDropTotal);

            // The combined impedance text shows both feeders when bFeeder2 is set, while the
            // numeric impedance parameter holds feeder 1 only.
            DMUtil.SetParam(panel,
                DMP.DMET_Feeder_EffectiveZPer1000ft,
                Options.filter(panel, sEffectiveZ),
                true
                );

            DMUtil.SetParam(panel,
                DMP.DMET_Feeder1_EffectiveZPer1000ft,
                Options.filter(panel, dEffectiveZ1.ToString("N4")),
                true
                );

            DMUtil.SetParam(panel, DMP.DMEN_Feeder_EffectiveZPer1000ft, dEffectiveZ1);

            // Feeder 2's impedance is written even when bFeeder2 is false.
            DMUtil.SetParam(panel,
                DMP.DMET_Feeder2_EffectiveZPer1000ft,
                Options.filter(panel, dEffectiveZ2.ToString("N4")),
                true
                );

            DMUtil.SetParam(panel, DMP.DMEN_Feeder2_EffectiveZPer1000ft, dEffectiveZ2);

            //old////////////////////////
            double dVoltageDropIgnore = Math.Max(dVoltageDropIgnore1, dVoltageDropIgnore2);
            // Old parameters store all three modes whatever iXFMRVoltageDrop is, each mode as the
            // larger of its two feeder values, checked against the feeder limit.
            if (dVoltageDropIgnore > dFeederVoltageDropLimit)
                {
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_VoltageDrop_Feeder_IgnoreXFMR,
                    Options.filter(panel, "!!! " + dVoltageDropIgnore.ToString("P2") + " !!!")
                    );

                // Both old names of each mode get the same text.
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_VoltageDrop_Feeder_IgnoreXFMR2,
                    Options.filter(panel, "!!! " + dVoltageDropIgnore.ToString("P2") + " !!!")
                    );
                }
            else
                {
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_VoltageDrop_Feeder_IgnoreXFMR,
                    Options.filter(panel, dVoltageDropIgnore.ToString("P2"))
                    );

                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_VoltageDrop_Feeder_IgnoreXFMR2,
                    Options.filter(panel, dVoltageDropIgnore.ToString("P2"))
                    );
                }

            double dVoltageDropInclude = Math.Max(dVoltageDropInclude1, dVoltageDropInclude2);
            // Include-transformer values follow the same pattern as the ignore values above.
            if (dVoltageDropInclude > dFeederVoltageDropLimit)
                {
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_VoltageDrop_Feeder_IncludeXFMR,
                    Options.filter(panel, "!!! " + dVoltageDropInclude.ToString("P2") + " !!!")
                    );

                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_VoltageDrop_Feeder_IncludeXFMR2,
                    Options.filter(panel, "!!! " + dVoltageDropInclude.ToString("P2") + " !!!")
                    );
                }
            else
                {
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_VoltageDrop_Feeder_IncludeXFMR,
                    Options.filter(panel, dVoltageDropInclude.ToString("P2"))
                    );

                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_VoltageDrop_Feeder_IncludeXFMR2,
                    Options.filter(panel, dVoltageDropInclude.ToString("P2"))
                    );
                }

            double dVoltageDropReset = Math.Max(dVoltageDropReset1, dVoltageDropReset2);
            // Reset-transformer values follow the same pattern.
            if (dVoltageDropReset > dFeederVoltageDropLimit)
                {
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_VoltageDrop_Feeder_ResetXFMR,
                    Options.filter(panel, "!!! " + dVoltageDropReset.ToString("P2") + " !!!")
                    );

                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_VoltageDrop_Feeder_ResetXFMR2,
                    Options.filter(panel, "!!! " + dVoltageDropReset.ToString("P2") + " !!!")
                    );
                }
            else
                {
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_VoltageDrop_Feeder_ResetXFMR,
                    Options.filter(panel, dVoltageDropReset.ToString("P2"))
                    );

                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_VoltageDrop_Feeder_ResetXFMR2,
                    Options.filter(panel, dVoltageDropReset.ToString("P2"))
                    );
                }

            //set a non-warning parameter for rendering
            DMUtil.SetOldParam(panel, DMP.old_DMET_VoltageDrop_Feeder_IgnoreXFMR_NoWarnings, Options.filter(panel, dVoltageDropIgnore.ToString("P2")));
            // The no-warnings old texts are unmarked percentages; their numeric counterparts
            // follow.
            DMUtil.SetOldParam(panel, DMP.old_DMET_VoltageDrop_Feeder_IncludeXFMR_NoWarnings, Options.filter(panel, dVoltageDropInclude.ToString("P2")));
            DMUtil.SetOldParam(panel, DMP.old_DMET_VoltageDrop_Feeder_ResetXFMR_NoWarnings, Options.filter(panel, dVoltageDropReset.ToString("P2")));
            DMUtil.SetOldParam(panel, DMP.old_DMEN_VoltageDrop_Feeder_IgnoreXFMR, dVoltageDropIgnore);
            DMUtil.SetOldParam(panel, DMP.old_DMEN_VoltageDrop_Feeder_IncludeXFMR, dVoltageDropInclude);
            DMUtil.SetOldParam(panel, DMP.old_DMEN_VoltageDrop_Feeder_ResetXFMR, dVoltageDropReset);

            //non-augmented
            DMUtil.SetOldParam(panel, DMP.old_DMET_VoltageDrop_Feeder_IgnoreXFMR_NoWarnings, Options.filter(panel, dVoltageDropIgnore.ToString("P2")));
            // The 2-suffixed no-warning names receive the same three unmarked texts.
            DMUtil.SetOldParam(panel, DMP.old_DMET_VoltageDrop_Feeder_IgnoreXFMR_NoWarnings2, Options.filter(panel, dVoltageDropIgnore.ToString("P2")));
            DMUtil.SetOldParam(panel, DMP.old_DMET_VoltageDrop_Feeder_IncludeXFMR_NoWarnings, Options.filter(panel, dVoltageDropInclude.ToString("P2")));
            DMUtil.SetOldParam(panel, DMP.old_DMET_VoltageDrop_Feeder_IncludeXFMR_NoWarnings2, Options.filter(panel, dVoltageDropInclude.ToString("P2")));
            DMUtil.SetOldParam(panel, DMP.old_DMET_VoltageDrop_Feeder_ResetXFMR_NoWarnings, Options.filter(panel, dVoltageDropReset.ToString("P2")));
            DMUtil.SetOldParam(panel, DMP.old_DMET_VoltageDrop_Feeder_ResetXFMR_NoWarnings2, Options.filter(panel, dVoltageDropReset.ToString("P2")));
            }

        /// <summary>
        /// GetPoles relies on this for single-phase systems.
        /// </summary>
        public static bool HasNeutral(FamilyInstance panel)
            {
            //get user selected distribution system to determine if it's 2-pole or 3-pole
            DistributionSysType distSys = GetVoltageSystem(panel);
            // With no distribution system the panel is assumed to have a neutral.
            if (distSys != null)
                {
                if (distSys.ElectricalPhase == ElectricalPhase.ThreePhase)
                    {
                    // A three-phase system has a neutral only when it has 4 wires.
                    return distSys.NumWires == 4;
                    }
                else
                    {
                    // Single-phase systems count as having a neutral when a line-to-ground voltage
                    // is defined.
                    if (distSys.VoltageLineToGround == null) //ungrounded
                        {
                        return false;
                        }
                    else
                        {
                        return true; //grounded (with neutral)
                        }
                    }

                }
            return true;
            }

        public static bool IsPanel(Family family)
            {
            // A family is a panel when its category is Electrical Equipment, compared by integer
            // id.
            return family.FamilyCategory.Id.GetIntValue() == (int)BuiltInCategory.OST_ElectricalEquipment;
            }

        public static bool IsPanel(FamilyInstance equipmentToCheck)
            {
            // The instance overload defers to the overload that takes IsPanelCache.
            return IsPanel(equipmentToCheck, IsPanelCache);
            }
        }
    }
