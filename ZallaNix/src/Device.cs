/*
 * Works out electrical load, motor load and breaker size for family instances from Revit's
 * apparent-load parameters. GetLoad reads the instance's total load and then its per-phase
 * parameters, and sums connector loads from GetConnectorLoad only when all of those are zero. It
 * also reports whether any loaded connector is flagged as a motor load. GetMotorLoadOnDevice walks
 * the instance's electrical systems and totals only motor-flagged connector loads. GetBreakerSize
 * combines each device's EquipmentSizingInfo method with the load from GetLoad and hands the
 * chosen amperage to WireAmpacity.GetBreakerAmps.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using DMU = ZallaNix.DMUtil;

namespace ZallaNix
{
    public class Device
    {
        #region Miscellaneous
        #region GetLoad
        /// <summary>
        /// Convenience form for callers that need only the load value; the motor flag is discarded.
        /// </summary>
        public static double GetLoad(FamilyInstance fi)
        {
            double dLoad = 0.0;
            bool bMotorLoad = false;
            GetLoad(fi, fi.Document, out dLoad, out bMotorLoad);

            return dLoad;
        }

        /// <summary>
        /// Fills dLoad from the first source that gives a nonzero value: the total apparent load if
        /// it is positive, else the sum of phases 1 to 3, else the sum of phases A to C, else the
        /// summed connector loads. Example: a total of 0 and phases 1 to 3 of 500, 500 and 0 give
        /// 1000 before conversion. fi.MEPModel must be non-null, because its connectors are
        /// enumerated on both paths.
        /// </summary>
        public static void GetLoad(FamilyInstance fi, Document doc, out double dLoad, out bool bMotorLoad)
        {
            dLoad = 0;
            bMotorLoad = false;

            Parameter param = fi.get_Parameter(BuiltInParameter.RBS_ELEC_APPARENT_LOAD);

            if (param != null && param.AsDouble() > 0.0)
            {
                dLoad = param.AsDouble();
                param = null;
            }
            else
            {
                BuiltInParameter[] bips = { BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASE1,
                                                BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASE2,
                                                BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASE3 };
                foreach (BuiltInParameter bip in bips)
                {
                    param = fi.get_Parameter(bip);

                    if (param != null)
                    {
                        dLoad += param.AsDouble();
                        param = null;
                    }
                }

                // Phases A to C are read only when phases 1 to 3 add up to zero, so the two sets
                // are never added together.
                if (dLoad == 0)
                {
                    bips = new BuiltInParameter[] { BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEA,
                                                        BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEB,
                                                        BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEC };
                    foreach (BuiltInParameter bip in bips)
                    {
                        param = fi.get_Parameter(bip);

                        if (param != null)
                        {
                            dLoad += param.AsDouble();
                            param = null;
                        }
                    }
                }
            }

            // On the fallback path the result is a sum of connector loads that are already
            // converted; on the parameter path the raw sum is converted once, after the motor
            // scan.
            if (dLoad == 0)
            {
                GetConnectorInfo(fi, doc, out dLoad, out bMotorLoad);
            }
            else
            {
                // This loop only decides bMotorLoad; connector loads are not added because the
                // instance parameters already gave the total.
                foreach (Connector connector in fi.MEPModel.ConnectorManager.Connectors)
                {
                    double load = GetConnectorLoad(connector);
                    if (load > 0)
                    {
                        MEPFamilyConnectorInfo connectorInfo = connector.GetMEPConnectorInfo() as MEPFamilyConnectorInfo;
                        if (connectorInfo != null)
                        {
                            ParameterValue pv = connectorInfo.GetConnectorParameterValue(new ElementId(BuiltInParameter.RBS_ELEC_IS_MOTOR_LOAD));
                            IntegerParameterValue ipv = pv as IntegerParameterValue;
                            if (ipv != null)
                            {
                                if (ipv.Value != 0)
                                {
                                    bMotorLoad = true;
                                    // One motor-flagged connector is enough to set the flag, so
                                    // the scan stops.
                                    break;
                                }
                            }
                        }
                    }
                }

                dLoad = DMU.RevitGetKVAConversion(dLoad);
            }
        }

        /// <summary>
        /// Sums GetConnectorLoad over every connector with a positive load, and sets bMotorLoad if
        /// any of those connectors has a nonzero motor-load value. Unlike the scan in GetLoad, this
        /// loop does not stop at the first motor connector, because every load must still be
        /// summed.
        /// </summary>
        public static void GetConnectorInfo(FamilyInstance fi, Document doc, out double dLoad, out bool bMotorLoad)
        {
            dLoad = 0;
            bMotorLoad = false;

            foreach (Connector connector in fi.MEPModel.ConnectorManager.Connectors)
            {
                double load = GetConnectorLoad(connector);
                if (load > 0)
                {
                    dLoad += load;

                    MEPFamilyConnectorInfo connectorInfo = connector.GetMEPConnectorInfo() as MEPFamilyConnectorInfo;
                    if (connectorInfo != null)
                    {
                        ParameterValue pv = connectorInfo.GetConnectorParameterValue(new ElementId(BuiltInParameter.RBS_ELEC_IS_MOTOR_LOAD));
                        IntegerParameterValue ipv = pv as IntegerParameterValue;
                        if (ipv != null)
                        {
                            if (ipv.Value != 0)
                            {
                                bMotorLoad = true;
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region GetConnectorLoad

        /// <summary>
        /// Get the load from an electrical system connected to a connector.
        /// This function will pull the load values from both the connector
        ///  and the family instance, converted to kVA.
        /// </summary>
        /// <param name="connector">Connector element</param>
        /// <param name="fi">Family instance containing the connector</param>
        /// <returns>Load (in kVA)</returns>
        public static double GetConnectorLoad(ConnectorElement connector, FamilyInstance fi)
        {
            // DMParameters.GetFamilyInstanceValue reads each parameter for this connector and
            // instance. The fallback order matches GetLoad: the total, then phases 1 to 3, then
            // phases A to C, each used only if everything before it came to zero.
            double dLoad = DMParameters.GetFamilyInstanceValue(connector, fi, BuiltInParameter.RBS_ELEC_APPARENT_LOAD);

            if (dLoad == 0)
            {
                foreach (BuiltInParameter bip in new BuiltInParameter[]{    BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASE1,
                                                                            BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASE2,
                                                                            BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASE3
                                                                        })
                {
                    dLoad += DMParameters.GetFamilyInstanceValue(connector, fi, bip);
                }

                if (dLoad == 0)
                {
                    foreach (BuiltInParameter bip in new BuiltInParameter[]{    BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEA,
                                                                                BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEB,
                                                                                BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEC
                                                                            })
                    {
                        dLoad += DMParameters.GetFamilyInstanceValue(connector, fi, bip);
                    }
                }
            }

            // Conversion happens once, on whichever sum was chosen.
            return DMU.RevitGetKVAConversion(dLoad);
        }

        /// <summary>
        /// Get the load from an electrical system connected to a connector.
        /// This function will pull the load values from the connector,
        ///  converted to kVA.
        /// </summary>
        /// <param name="connector">Connector element</param>
        /// <returns>Load (in kVA)</returns>
        public static double GetConnectorLoad(Connector connector)
        {
            double dLoad = 0.0;
            // Only connectors whose info is MEPFamilyConnectorInfo are read; any other connector
            // yields the converted value of 0.
            MEPFamilyConnectorInfo connectorInfo = connector.GetMEPConnectorInfo() as MEPFamilyConnectorInfo;

            if (connectorInfo != null)
            {
                ParameterValue pv = connectorInfo.GetConnectorParameterValue
                                        (new ElementId(BuiltInParameter.RBS_ELEC_APPARENT_LOAD));

                    DoubleParameterValue dpv = pv as DoubleParameterValue;
                    // The phase fallbacks are reached only when the total load exists as a double
                    // value and equals 0. If the total is missing or of another type, the phase
                    // values are not read at all.
                    if (dpv != null)
                    {
                        dLoad = dpv.Value;

                        if (dLoad == 0)
                        {
                            foreach (BuiltInParameter bip in new BuiltInParameter[]{    BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASE1,
                                                                                        BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASE2,
                                                                                        BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASE3
                                                                                    })
                            {
                                ParameterValue pv2 = connectorInfo.GetConnectorParameterValue
                                        (new ElementId(bip));
                                DoubleParameterValue dpv2 = pv2 as DoubleParameterValue;
                                if (dpv2 != null)
                                {
                                    dLoad += dpv2.Value;
                                }
                            }

                            if (dLoad == 0)
                            {
                                foreach (BuiltInParameter bip in new BuiltInParameter[]{    BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEA,
                                                                                            BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEB,
                                                                                            BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEC
                                                                                        })
                                {
                                    ParameterValue pv2 = connectorInfo.GetConnectorParameterValue(new ElementId(bip));
                                    DoubleParameterValue dpv2 = pv2 as DoubleParameterValue;
                                    if (dpv2 != null)
                                    {
                                        dLoad += dpv2.Value;
                                    }
                                }
                            }
                        }
                    }
                }

            return DMU.RevitGetKVAConversion(dLoad);
        }
        #endregion

        #region GetMotorLoadOnDevice
        /// <summary>
        /// Adds up the loads of fi's own motor-flagged connectors, as seen from every electrical
        /// system fi belongs to, and returns 0 when fi has no MEPModel.
        /// </summary>
        public static double GetMotorLoadOnDevice(FamilyInstance fi, ElectricalSystem es)
        {
            double dMotorLoad = 0;

            // Get all the connectors
            if (fi.MEPModel != null)
            {
                foreach (ElectricalSystem es2 in fi.MEPModel.GetElectricalSystems())
                {
                    foreach (Connector connector in es2.ConnectorManager.Connectors)
                    {
                        // AllRefs lists the connectors joined to this system connector; only those
                        // owned by fi are considered, which picks fi's side of each connection.
                        foreach (Connector connector2 in connector.AllRefs)
                        {
                            if (connector2.Owner.Id == fi.Id)
                            {
                                double load = GetConnectorLoad(connector2);
                                if (load > 0)
                                {
                                    MEPFamilyConnectorInfo connectorInfo = connector2.GetMEPConnectorInfo() as MEPFamilyConnectorInfo;
                                    if (connectorInfo != null)
                                    {
                                        ParameterValue pv = connectorInfo.GetConnectorParameterValue(new ElementId(BuiltInParameter.RBS_ELEC_IS_MOTOR_LOAD));
                                        IntegerParameterValue ipv = pv as IntegerParameterValue;
                                        if (ipv != null)
                                        {

                                            if (ipv.Value != 0)
                                            {
                                                dMotorLoad += load;
                                                // The break leaves only the AllRefs loop, so each
                                                // system connector adds at most one motor load,
                                                // while other connectors and other systems are still
                                                // visited.
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return dMotorLoad;
        }
        #endregion
        #endregion

        #region GetBreakerSize
        /// <summary>
        /// Sizes a single device from its own load, taken from GetLoad, with an empty error-context
        /// string.
        /// </summary>
        public static int GetBreakerSize(FamilyInstance fi, ref bool bDisplayError)
        {
            ElementSet devices = new ElementSet();
            devices.Insert(fi);
            return GetBreakerSize(devices, GetLoad(fi), "", ref bDisplayError);
        }

        /// <summary>
        /// Combines the sizing methods of every FamilyInstance in devices into one breaker rating.
        /// If any device asks for load-based sizing, the whole set is sized from dLoad; otherwise
        /// the smallest per-device amperage is used. Custom methods return a table value at once
        /// and ignore the rest of the set. bDisplayError is passed by reference to the table lookup
        /// and to WireAmpacity.GetBreakerAmps.
        /// </summary>
        public static int GetBreakerSize(ElementSet devices, double dLoad, string sErrorOn, ref bool bDisplayError)
        {
            Document doc = null;
            // These flags only change one way across the loop: once a device sets bSizeFromLoad or
            // bEquipmentFromLoad, or clears bRoundUp, no later device can undo it.
            bool bSizeFromLoad = false;
            bool bHaveBreaker = false;
            double dBreaker = 0.0;
            bool bRoundUp = true;
            bool bEquipmentFromLoad = false;

            foreach (Element device in devices)
            {
                // The document comes from the first element, whether or not it is a
                // FamilyInstance; doc stays null only for an empty set, which returns 0.
                if (doc == null)
                {
                    doc = device.Document;
                }

                FamilyInstance fi = device as FamilyInstance;
                if (fi != null)
                {
                    EquipmentSizingInfo esi = new EquipmentSizingInfo();
                    esi.Get(fi);

                    if (esi.iBreakerSizeMethod == FamilyOptions.iEqu_breakerSize_auto)
                    {
                        bSizeFromLoad = true;
                    }
                    else
                    {
                        double dAmps = 0.0;

                        // A nonzero MOCP is taken as the amperage with rounding turned off; an
                        // MOCP of 0 falls back to load sizing.
                        if (esi.iBreakerSizeMethod == FamilyOptions.iEqu_breakerSize_MOCP)
                        {
                            if (esi.dMOCP != 0)
                            {
                                dAmps = esi.dMOCP;
                                bRoundUp = false;
                            }
                            else
                            {
                                bSizeFromLoad = true;
                            }
                        }
                        else if (esi.iBreakerSizeMethod == FamilyOptions.iEqu_breakerSize_BCSC175)
                        {
                            // With no MOCP, 1.75 times FLA is used; with an MOCP, the lower of
                            // MOCP and 1.75 times FLA wins, and only the MOCP choice turns
                            // rounding off. Example: FLA 20 with MOCP 30 gives 30 with no
                            // rounding, since 35 exceeds 30, while FLA 20 with MOCP 40 gives 35
                            // with rounding. A nonzero MOCP with an FLA of 0 fails the comparison
                            // and falls back to load sizing.
                            if (esi.dMOCP == 0)
                            {
                                if (esi.dFLA != 0)
                                {
                                    dAmps = esi.dFLA * 1.75;
                                }
                                else
                                {
                                    bSizeFromLoad = true;
                                }
                            }
                            else if (esi.dMOCP < esi.dFLA * 1.75)
                            {
                                dAmps = esi.dMOCP;
                                bRoundUp = false;
                            }
                            else if (esi.dFLA != 0)
                            {
                                dAmps = esi.dFLA * 1.75;
                            }
                            else
                            {
                                bSizeFromLoad = true;
                            }
                        }
                        else if (esi.iBreakerSizeMethod == FamilyOptions.iEqu_breakerSize_BCSC225)
                        {
                            // Follows the same rule as the 175 percent case with a factor of 2.25:
                            // FLA 20 gives 45, so an MOCP of 40 is used as is.
                            if (esi.dMOCP == 0)
                            {
                                if (esi.dFLA != 0)
                                {
                                    dAmps = esi.dFLA * 2.25;
                                }
                                else
                                {
                                    bSizeFromLoad = true;
                                }
                            }
                            else if (esi.dMOCP < esi.dFLA * 2.25)
                            {
                                dAmps = esi.dMOCP;
                                bRoundUp = false;
                            }
                            else if (esi.dFLA != 0)
                            {
                                dAmps = esi.dFLA * 2.25;
                            }
                            else
                            {
                                bSizeFromLoad = true;
                            }
                        }
                        else if (esi.iBreakerSizeMethod == FamilyOptions.iEqu_breakerSize_FLA175)
                        {
                            // The FLA-based methods use FLA times their factor, or load sizing
                            // when FLA is 0; of these, only the 2.25 case clears bRoundUp.
                            if (esi.dFLA != 0)
                            {
                                dAmps = esi.dFLA * 1.75;
                            }
                            else
                            {
                                bSizeFromLoad = true;
                            }
                        }
                        else if (esi.iBreakerSizeMethod == FamilyOptions.iEqu_breakerSize_FLA225)
                        {
                            if (esi.dFLA != 0)
                            {
                                dAmps = esi.dFLA * 2.25;
                                bRoundUp = false;
                            }
                            else
                            {
                                bSizeFromLoad = true;
                            }
                        }
                        else if (esi.iBreakerSizeMethod == FamilyOptions.iEqu_breakerSize_FLA250)
                        {
                            if (esi.dFLA != 0)
                            {
                                dAmps = esi.dFLA * 2.5;
                            }
                            else
                            {
                                bSizeFromLoad = true;
                            }
                        }
                        else
                        {
                            // A custom numeric method returns the stored breaker size directly,
                            // ignoring the other devices and any load.
                            if (esi.iBreakerSizeMethod == FamilyOptions.iEqu_breakerSize_customNumeric)
                            {
                                return esi.iBreakerSize;
                            }

                            // A custom text method, or a breaker size set to come from a shared
                            // parameter, passes esi.sxBreakerSize to the wire-ampacity table
                            // stored with the document to get an index, then returns the iAmpacity
                            // field at that index.
                            if (esi.iBreakerSizeMethod == FamilyOptions.iEqu_breakerSize_custom ||
                                esi.iBreakerSizeMethod == FamilyOptions.iEqu_breakerSize_custom_familyDefault ||
                                esi.iBreakerSize_SharedParameter == FamilyOptions.iSharedParameter_UseParameter)
                            {
                                Autodesk.Revit.DB.ExtensibleStorage.Schema schemaWA = ElectricalSchemas.GetWireAmpacitySchema();
                                Element storage = ElementInfo.GetDocumentDataStorage(device);
                                DMTable tableWireAmpacity = new DMTable(schemaWA, storage);
                                int iIndex = tableWireAmpacity.GetFieldInt("sxWireAmpacity", esi.sxBreakerSize, sErrorOn, ref bDisplayError);
                                return tableWireAmpacity.GetFieldInt("iAmpacity", iIndex);
                            }
                        }

                        // Keeps the smallest amperage across devices with a fixed method. A device
                        // that fell back to load sizing adds 0 here, but bSizeFromLoad then
                        // selects the load path below, so this minimum is not used.
                        if (!bHaveBreaker)
                        {
                            bHaveBreaker = true;
                            dBreaker = dAmps;
                        }
                        else
                        {
                            dBreaker = Math.Min(dBreaker, dAmps);
                        }
                    }

                    // Records when load sizing applies to a family marked as equipment. Because
                    // bSizeFromLoad persists, any equipment device at or after the first
                    // load-sized device also sets it.
                    if (bSizeFromLoad && esi.bFamilyIsEquipment)
                    {
                        bEquipmentFromLoad = true;
                    }
                }
            }

            if (doc != null)
            {
                if (bSizeFromLoad)
                {
                    // Load sizing applies a 1.25 multiplier, so a load of 16 is passed as 20;
                    // bEquipmentFromLoad and its negation fill two of the option arguments.
                    return WireAmpacity.GetBreakerAmps(dLoad * 1.25, doc, false, !bEquipmentFromLoad, bEquipmentFromLoad, true, -1, sErrorOn, ref bDisplayError);
                }
                else
                {
                    // Fixed-method sizing passes the minimum amperage together with bRoundUp; if
                    // no device was a FamilyInstance, dBreaker is still 0.
                    return WireAmpacity.GetBreakerAmps(dBreaker, doc, false, false, true, bRoundUp, -1, sErrorOn, ref bDisplayError);
                }
            }

            return 0;
        }
        #endregion
    }
}
