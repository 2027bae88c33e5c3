namespace ZallaNix
{
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Electrical;
    using ZallaNix.UIForm;
    using ZallaNix.Utilities.Extensions;
    using System.Windows;

    internal partial class DistributionEquipment
    {
        #region Functions for Panelboards

        // ==================================================
        /// <summary>
        /// Test whether the the element is a panel. If yes,
        /// return TRUE; otherwise, return FALSE.
        /// </summary>
        /// <param name="equipmentToCheck"></param>
        /// <param name="cache"></param>
        /// <returns></returns>
        public static bool IsPanel(FamilyInstance equipmentToCheck, Dictionary<int, bool> cache)
        {
            // Results are cached by element id. Every exit path adds exactly one entry, and the
            // lookup runs first, so Add never sees a duplicate key for the same element.
            bool isPanel;

            if (cache != null && cache.TryGetValue(equipmentToCheck.Id.GetIntValue(), out isPanel))
            {
                return isPanel;
            }

            // a panel is not in a superComponent (compound family)
            if (equipmentToCheck.SuperComponent!=null)
            {
                if (cache!=null)
                {
                    cache.Add(equipmentToCheck.Id.GetIntValue(), false);
                }
                return false;
            }

            // a panel must be in the categoy of electrical equipment
            if (equipmentToCheck.Symbol.Family.FamilyCategory.Id.GetIntValue() !=(int) BuiltInCategory.OST_ElectricalEquipment)
            {
                if (cache != null)
                {
                    cache.Add(equipmentToCheck.Id.GetIntValue(), false);
                }
                return false;
            }

            // a panel must have a valid system classification
            Parameter parameter = equipmentToCheck.get_Parameter(BuiltInParameter.RBS_FAMILY_CONTENT_DISTRIBUTION_SYSTEM);
            if (parameter == null)
            {
                if (cache != null)
                {
                    cache.Add(equipmentToCheck.Id.GetIntValue(), false);
                }
                return false;
            }

            // Only the presence of the family's equipment-type parameter is checked here; the
            // value itself is read again just below.
            Parameter parameterFamilyType = equipmentToCheck.Symbol.Family.get_Parameter(BuiltInParameter.FAMILY_ELEC_EQUIP_TYPE);          
            
            if (parameterFamilyType != null)
            {
                // a panel's 'Family Type' must be one of the distribution equipment types
                Parameter paramElectricalEquipType = equipmentToCheck.Symbol.Family.get_Parameter(BuiltInParameter.FAMILY_ELEC_EQUIP_TYPE);
                if (paramElectricalEquipType!=null)
                {
                    // Equipment types 14, 15, 16 and 17 count as panels, and any other value is
                    // cached as false. 15 is also the only type that IsXFMR treats as a
                    // transformer.
                    if (paramElectricalEquipType.AsInteger()== 17)
                    {
                        if (cache != null)
                        {
                            cache.Add(equipmentToCheck.Id.GetIntValue(), true);
                        }
                        return true;
                    }
                    if (paramElectricalEquipType.AsInteger() == 14)
                    {
                        if (cache != null)
                        {
                            cache.Add(equipmentToCheck.Id.GetIntValue(), true);
                        }
                        return true;
                    }
                    if (paramElectricalEquipType.AsInteger() == 16)
                    {
                        if (cache != null)
                        {
                            cache.Add(equipmentToCheck.Id.GetIntValue(), true);
                        }
                        return true;
                    }
                    if (paramElectricalEquipType.AsInteger() == 15)
                    {
                        if (cache != null)
                        {
                            cache.Add(equipmentToCheck.Id.GetIntValue(), true);
                        }
                        return true;
                    }
                }
            }
            if (cache != null)
            {
                cache.Add(equipmentToCheck.Id.GetIntValue(), false);
            }
            return false;
        }

        // ==================================================
        /// <summary>
        /// Get the voltage system
        /// </summary>
        /// <param name="panel"></param>
        /// <returns></returns>
        public static DistributionSysType GetVoltageSystem(FamilyInstance panel)
        {
            // look for parameter "Distribution System" belonging to BuiltParameter "RBS_FAMILY_CONTENT_DISTRIBUTION_SYSTEM"
            Parameter parameter = panel.get_Parameter(BuiltInParameter.RBS_FAMILY_CONTENT_DISTRIBUTION_SYSTEM);

            // if the parameter cannot be found, return nothing
            if (parameter == null || !parameter.HasValue)
            {
                return null;
            }

            // get the id of the distribution system
            ElementId idSystem = parameter.AsElementId();

            // return the distribution system type
            return (DistributionSysType)panel.Document.GetElement(idSystem);
        }

        // ==================================================
        /// <summary>
        /// Get the Secondary voltage system (only for Transformers)
        /// </summary>
        /// <param name="panel"></param>
        /// <returns></returns>
        public static DistributionSysType GetSecondaryVoltageSystem(FamilyInstance panel)
        {
            // look for parameter "Distribution System" belonging to BuiltParameter "RBS_FACILITY_SECONDARY_DISTRIBUTION_SYSTEM"
            Parameter parameter = panel.get_Parameter(BuiltInParameter.RBS_FACILITY_SECONDARY_DISTRIBUTION_SYSTEM);

            // if the parameter cannot be found, return nothing
            if (parameter == null || !parameter.HasValue)
            {
                return null;
            }

            // get the id of the distribution system
            ElementId idSystem = parameter.AsElementId();

            // return the distribution system type
            return (DistributionSysType)panel.Document.GetElement(idSystem);
        }

        // ==================================================
        /// <summary>
        /// Get fault voltage (aka "source voltage", "short circuit voltage")
        /// of a panelboard. The method will return 0 if no voltage
        /// system has been assigned in the panel's info box
        /// </summary>
        /// <param name="panel"></param>
        /// <returns></returns>
        public static double GetVoltageFault(FamilyInstance panel)
        {
            DistributionSysType ds = DistributionEquipment.GetVoltageSystem(panel);

            return DistributionEquipment.GetVoltageFault(ds);
        }

        // ==================================================
        /// <summary>
        /// Get the secondary fault voltage (aka "source voltage", "short circuit voltage")
        /// of a transformer.
        /// </summary>
        /// <param name="panel"></param>
        /// <returns></returns>
        public static double GetSecondaryVoltageFault(FamilyInstance panel)
        {
            DistributionSysType ds = DistributionEquipment.GetSecondaryVoltageSystem(panel);

            return DistributionEquipment.GetVoltageFault(ds);
        }

        // ==================================================
        /// <summary>
        /// Get fault voltage of a voltage system.
        /// </summary>
        /// <param name="ds"></param>
        /// <returns></returns>
        public static double GetVoltageFault(DistributionSysType ds)
        {
            double dVoltageFault = 0;

            if (ds != null)
            {
                // if the voltage system is single phase, return its voltageL-L divided by root3
                // (Vln = Vll /root3)

                if (ds.ElectricalPhase == ElectricalPhase.Single || ds.NumWires == 3)
                {
                    VoltageType vt = ds.VoltageLineToLine;

                    if (vt != null)
                    {
                        dVoltageFault = VT.Actual(vt) / DMUtil.root3;
                    }
                }

                // for 3-phase systems, return voltageL-N if present, otherwise voltage L-L divided by 2
                // (Vln = Vll /root3 * root3/2)
                else
                {
                    VoltageType vt = ds.VoltageLineToGround;
                    if (vt != null)
                    {
                        dVoltageFault = VT.Actual(vt);
                    }
                    else
                    {
                        vt = ds.VoltageLineToLine;
                        if (vt != null)
                        {
                            // When no line-to-ground voltage is set on a multi-wire three-phase
                            // system, Vll/2 is used. This is Vll/√3·√3/2, so 480 V gives 240 V.
                            dVoltageFault = VT.Actual(vt) / 2;
                        }
                    }
                }
            }

            return dVoltageFault;
        }

        // ==================================================
        /// <summary>
        /// Get voltage drop voltage of a panelboard. The method will return 0 if no voltage
        /// system has been assigned in the panel's info box or the feeder is null.
        /// </summary>
        /// <param name="panel">the host panelboard</param>
        /// <param name="feeder">Electrical system sized in DorleRa RT</param>
        /// <returns>Voltage Drop voltage if the Feeder is 3 Phases return the Line 2 Line value if 1 or 2
        /// phases the voltage Line 2 Nuetral</returns>
        public static double GetVoltageVoltageDrop(FamilyInstance panel,ElectricalSystem feeder)
        {
            DistributionSysType ds = DistributionEquipment.GetVoltageSystem(panel);
            return DistributionEquipment.GetVoltageVoltageDrop(ds,feeder);
        }


        // ==================================================
        /// <summary>
        /// Get voltage drop voltage of a distribution system. The method will return 0 if no voltage
        /// system has been assigned in the panel's info box or the feeder is null.
        /// </summary>
        /// <param name="ds">The panelboard distribution system</param>
        /// <param name="feeder">Electrical system sized in DorleRa RT</param>
        /// <returns>Voltage Drop voltage if the Feeder is 3 Phases return the Line 2 Line value if 1 or 2
        /// phases the voltage Line 2 Nuetral</returns>
        public static double GetVoltageVoltageDrop(DistributionSysType ds, ElectricalSystem feeder)
        {
            double dVoltageFault = 0;
            if (feeder == null)
            {
                return dVoltageFault;
            }
            else
            {
                // Three-pole feeders use the fault voltage, two-pole feeders use the line-to-line
                // voltage, and one-pole feeders use the line-to-neutral voltage. Any other pole
                // count returns 0.
                if (feeder.PolesNumber == 3)
                {
                    dVoltageFault = DistributionEquipment.GetVoltageFault(ds);
                }
                else if (feeder.PolesNumber ==2)
                {
                    dVoltageFault = DistributionEquipment.GetVoltageLineToLine(ds);
                }
                else if (feeder.PolesNumber==1)
                {
                    dVoltageFault = DistributionEquipment.GetVoltageLineToNeutral(ds);
                }
            }
            return dVoltageFault;
        }


        // ==================================================
        /// <summary>
        /// Get line-to-neutral voltage of a panelboard. The method will return 0 if no voltage
        /// system has been assigned in the panel's info box.
        /// </summary>
        /// <param name="panel"></param>
        /// <returns></returns>
        public static double GetVoltageLineToNeutral(FamilyInstance panel)
        {
            DistributionSysType ds = DistributionEquipment.GetVoltageSystem(panel);

            return DistributionEquipment.GetVoltageLineToNeutral(ds);
        }

        /// <summary>
        /// Get line-to-neutral voltage of the secondary of a transformer. The method will return 0 if no voltage
        /// system has been assigned in the panel's info box.
        /// </summary>
        /// <param name="panel"></param>
        /// <returns></returns>
        public static double GetSecondaryVoltageLineToNeutral(FamilyInstance panel)
        {
            DistributionSysType ds = DistributionEquipment.GetSecondaryVoltageSystem(panel);

            return DistributionEquipment.GetVoltageLineToNeutral(ds);
        }

        // ==================================================
        /// <summary>
        /// Get line-to-neutral voltage of a voltage system.
        /// </summary>
        /// <param name="ds"></param>
        /// <returns></returns>
        public static double GetVoltageLineToNeutral(DistributionSysType ds)
        {
            double dVLN = 0;
            if (ds != null)
            {
                // if the panel has a VLN parameter, use that

                VoltageType vt = ds.VoltageLineToGround;
                if (vt != null)
                {
                    dVLN = VT.Actual(vt);
                }

                // otherwise, if it has a VLL parameter, use it to calculate 
                // the VLN at 277 V or 347 V

                else
                {
                    vt = ds.VoltageLineToLine;
                    if (vt != null)
                    {
                        // Single-phase systems divide by 2 and three-phase systems by √3, so
                        // 240 V gives 120 V and 480 V gives 277 V.
                        if (ds.ElectricalPhase == ElectricalPhase.Single)
                        {
                            dVLN = VT.Actual(vt) / 2.0;
                        }
                        else
                        {
                            dVLN = VT.Actual(vt) / DMUtil.root3;
                        }
                    }
                }
            }
            return dVLN;
        }

        // ==================================================
        /// <summary>
        /// Get line-to-line voltage of a panelboard. The method will return 0 if no voltage
        /// system has been assigned in the panel's info box.
        /// </summary>
        /// <param name="panel"></param>
        /// <returns></returns>
        public static double GetVoltageLineToLine(FamilyInstance panel)
        {
            DistributionSysType ds = DistributionEquipment.GetVoltageSystem(panel);

            return DistributionEquipment.GetVoltageLineToLine(ds);
        }

        /// <summary>
        /// Get line-to-line voltage of the secondary of a transformer. The method will return 0 if no voltage
        /// system has been assigned in the panel's info box.
        /// </summary>
        /// <param name="panel"></param>
        /// <returns></returns>
        public static double GetSecondaryVoltageLineToLine(FamilyInstance panel)
    {
        DistributionSysType ds = DistributionEquipment.GetSecondaryVoltageSystem(panel);

        return DistributionEquipment.GetVoltageLineToLine(ds);
    }

        // ==================================================
        /// <summary>
        /// Get line-to-line voltage of a panelboard.
        /// </summary>
        /// <param name="ds"></param>
        /// <returns></returns>
        public static double GetVoltageLineToLine(DistributionSysType ds)
        {
            if (ds != null)
            {
                VoltageType vt = ds.VoltageLineToLine;
                if (vt != null)
                {
                    return VT.Actual(vt);
                }
            }
            return 0;
        }

        // ==================================================
        /// <summary>
        /// Get line-to-line voltage of a panelboard.
        /// </summary>
        /// <param name="panel"></param>
        /// <returns></returns>
        public static int GetVoltageLineToLineInt(FamilyInstance panel)
        {
            // Convert.ToInt32 rounds half to even, so a fractional voltage is rounded rather than
            // truncated.
            return System.Convert.ToInt32(DistributionEquipment.GetVoltageLineToLine(panel));
        }

        /// <summary>
        /// Get the number of wires of the panel voltage class
        /// </summary>
        /// <param name="panel"></param>
        /// <returns></returns>
        public static double GetVoltageWires(FamilyInstance panel)
        {
            DistributionSysType typeSys = DistributionEquipment.GetVoltageSystem(panel);
            if (typeSys != null)
            {
                return typeSys.NumWires;
            }

            return 0;
        }

    /// <summary>
    /// Get the number of phases of the Secondary side of a transformer
    /// </summary>
    /// <param name="panel"></param>
    /// <returns></returns>
    public static int GetSecondaryVoltagePhases(FamilyInstance panel)
    {
        // Three is returned when there is no secondary system, and also for three-phase systems.
        // Otherwise the phase count is the number of wires minus one, so a 3-wire system gives 2.
        int iPhase = 3;
        DistributionSysType typeSys = DistributionEquipment.GetSecondaryVoltageSystem(panel);
        if (typeSys != null)
        {
            if (typeSys.ElectricalPhase == ElectricalPhase.ThreePhase)
            {
                iPhase = 3;
            }
            else
            {
                iPhase = typeSys.NumWires - 1;
            }
        }

        return iPhase;
    }

    /// <summary>
    /// Get the number of wires of the Secondary side of a transformer
    /// </summary>
    /// <param name="panel"></param>
    /// <returns></returns>
    public static double GetSecondaryVoltageWires(FamilyInstance panel)
    {
        DistributionSysType typeSys = DistributionEquipment.GetSecondaryVoltageSystem(panel);
        if (typeSys != null)
        {
            return typeSys.NumWires;
        }

        return 0;
    }

        // ==================================================
        /// <summary>
        /// This method calculates the rated current (amps) of a transformer. 
        /// Rated voltage and number of phases are taken from the voltage of the electric panel.
        /// </summary>
        /// <param name="infoXfmr">The DorleRa Electrical RT information associated with the transformer</param>
        /// <param name="xfmr">The RevitAPI transformer family instance</param>
        /// <returns></returns>
        public static double GetXFMRAmps(DMElementInfo infoXfmr, FamilyInstance xfmr)
        {
            double dKVA = DistributionEquipment.GetXFMRkVA(infoXfmr, xfmr);
            return DistributionEquipment.GetXFMRAmps(dKVA, xfmr);
        }

        // ==================================================
        /// <summary>
        /// This method calculates the rated current (amps) of a transformer. 
        /// Rated voltage and number of phases are taken from the voltage of the electric panel.
        /// </summary>
        /// <param name="dKVA">The rated transformer power kVA</param>
        /// <param name="xfmr">The RevitAPI transformer family instance</param>
        /// <returns></returns>
        public static double GetXFMRAmps(double dKVA, FamilyInstance xfmr)
        {
            return DMUtil.kvaToAmps(
                dKVA,
                DistributionEquipment.GetVoltageLineToLine(xfmr),
                DistributionEquipment.GetVoltageLineToNeutral(xfmr),
                DistributionEquipment.GetVoltagePhases(xfmr) == 3);
        }

        // ==================================================
        /// <summary>
        /// Method tests whether the FamilyInstance passed
        /// is a transformer. Returns true if affirmative.
        /// </summary>
        /// <param name="panel"></param>
        /// <returns></returns>
        public static bool IsXFMR(this FamilyInstance panel)
        {
            if (panel != null)
            {
                Parameter parameterFamilyType = panel.Symbol.Family.get_Parameter(BuiltInParameter.FAMILY_ELEC_EQUIP_TYPE);

                if (parameterFamilyType != null)
                {
                    int iFamilyType = parameterFamilyType.AsInteger();

                    if (iFamilyType == 15)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // ==================================================
        /// <summary>
        /// Get the impedance of a transformer, based on KVA.
        /// </summary>
        /// <param name="dkVA"></param>
        /// <returns></returns>
        public static double GetXFMRZ(double dkVA)
        {
            // The impedance is a step function of kVA. For example, 300 kVA gives 2.0, 600 kVA
            // gives 2.5 and 1000 kVA gives 5.75. Values between 499 and 500, or between 749 and
            // 750, fall into the next higher band.
            if (dkVA <= 100)
                return 1.75;
            else if (dkVA <= 499) // 500 kVA and lower
                return 2.0;
            else if (dkVA <= 749) // 750 kVA
                return 2.5;
            else // over 750 kVA
                return 5.75;
        }

        // ==================================================
        /// <summary>
        /// Always returns false; a second feeder is not considered.
        /// </summary>
        /// <param name="panel"></param>
        /// <returns></returns>
        public static bool HasFeeder2(FamilyInstance panel)
        {
            return false;
        }

        // ==================================================
        /// <summary>
        /// Retrieve the electrical feeder length from the panelboard's info box.
        /// </summary>
        /// <param name="panel">The panelboard instance</param>
        /// <param name="infoPanel">The DorleRa information associated with the panelboard</param>
        /// <param name="feeder">The feeder</param>
        /// <param name="iFeederNumber">Feeder 1 or Feeder 2</param>
        /// <returns></returns>
        public static double GetFeederLength(FamilyInstance panel, DMElementInfo infoPanel, ElectricalSystem feeder, int iFeederNumber = 1)
        {
            // -3 means the length is taken from the feeder's circuit-length parameter, -2 means a
            // manual length, -1 means inherit a default, 0 means straight-line distance and 1
            // means distance at the building angle.
            int iFeederLengthBasis = -3;
            double dBuildingAngle = 0;

            if (iFeederNumber == 1)
            {
                iFeederLengthBasis = infoPanel.GetInt("iFeederLengthBasis");
                dBuildingAngle = infoPanel.GetDouble("dBuildingAngle");

                // if the value in the panel is manually specified, use it

                if (iFeederLengthBasis == iFeederDistanceMethodCustom)
                {
                    return infoPanel.GetDouble("dFeederLength");
                }
            }
            else
            {
                iFeederLengthBasis = infoPanel.GetInt("iFeederLengthBasis2");
                dBuildingAngle = infoPanel.GetDouble("dBuildingAngle2");

                // if the value in the panel is manually specified, use it

                if (iFeederLengthBasis == iFeederDistanceMethodCustom)
                {
                    return infoPanel.GetDouble("dFeederLength2");
                }
            }

            if (feeder != null)
            {
                // get default if appropriate
                if (iFeederLengthBasis == iFeederDistanceMethodDefault)
                {
                    // The inherited default is taken from the supplying equipment's settings. If
                    // that setting is also -1, the document-wide method and building angle are
                    // used instead.
                    DMElementInfo infoPanelDefault = ElementInfo.GetPanelInfo(feeder.BaseEquipment);
                    int iFeederDistanceMethod = infoPanelDefault.GetInt("iFeederDistanceMethod");
                    dBuildingAngle = infoPanelDefault.GetDouble("dCircuitBuildingAngle");

                    if (iFeederDistanceMethod == iFeederDistanceMethodDefault)
                    {
                        DMElementInfo infoDocument = ElementInfo.GetDocumentInfo(panel);
                        iFeederLengthBasis = infoDocument.GetInt("iFeederDistanceMethod");
                        dBuildingAngle = infoDocument.GetDouble("dBuildingAngle");
                    }
                    else
                    {
                        iFeederLengthBasis = iFeederDistanceMethod;
                    }
                }
                // The supplying equipment becomes panel2, so the length runs between the two
                // insertion points.
                return DistributionEquipment.GetFeederLength(panel, feeder.BaseEquipment, feeder, iFeederLengthBasis, dBuildingAngle, iFeederNumber);
            }
            return 0;
        }

        // ==================================================
        /// <summary>
        /// Get the feeder makeup length, either from the panelboard (when specified there)
        /// or from the document defaults.
        /// </summary>
        /// <param name="panel">The panelboard supplied by the feeder</param>
        /// <param name="iFeederNum">1 or 2 indicating the first (default) or second feeder</param>
        /// <returns>The makeup length of the feeder in feet.</returns>
        private static double getFeederMakeup(FamilyInstance panel, int iFeederNum)
        {
            double dFeederMakeup = 0;
            string sAppend = "";
            if (iFeederNum == 2)
            {
                sAppend = "2";
            }

            DMElementInfo infoPanel = ElementInfo.GetPanelInfo(panel);
            int iFeederMakeup = infoPanel.GetInt("iFeederMakeup" + sAppend);
            // Only a makeup option of 2 uses the panel's own length. Every other value falls back
            // to the document's makeup length.
            if (iFeederMakeup == iFeederMakeupCustom)
            {
                dFeederMakeup = infoPanel.GetDouble("dFeederMakeup" + sAppend);
            }
            else
            {
                DMElementInfo infoDocument = ElementInfo.GetDocumentInfo(panel);
                dFeederMakeup = infoDocument.GetDouble("dFeederMakeupLength");
            }
            return dFeederMakeup;
        }

        // ==================================================
        /// <summary>
        /// Get the feeder length, including wire makeup length (i.e., conduit elbow length), based on input options.
        /// </summary>
        /// <param name="panel1">The panelboard supplied by the feeder</param>
        /// <param name="panel2">The panelboard feeding the panel, feeder is supplied by panel2</param>
        /// <param name="iFeederLengthBasis">The method of calculating the length (linear, building angle, or custom)</param>
        /// <param name="dBuildingAngle">The angle of the building in degrees</param>
        /// <param name="iFeederNum">1 or 2 indicating the feeder is the first (default) or second feeder</param>
        /// <returns>The length of the feeder in feet.</returns>
        public static double GetFeederLength(FamilyInstance panel1, FamilyInstance panel2, ElectricalSystem feeder, int iFeederLengthBasis, double dBuildingAngle, int iFeederNum)
        {
            if (panel2 == null)
            {
                return 0;
            }

            DMElementInfo infoDocument = ElementInfo.GetDocumentInfo(panel1);
            DMElementInfo infoPanel = ElementInfo.GetPanelInfo(panel1);
            double dFeederMakeup = DistributionEquipment.getFeederMakeup(panel1, iFeederNum);

            XYZ pointSource = DMUtil.InsertionPoint(panel1);
            XYZ pointTarget = DMUtil.InsertionPoint(panel2);

            // The per-axis absolute differences are summed as horizontal distance plus vertical
            // rise, because conductors run horizontally and then vertically rather than
            // diagonally.
            double dX = System.Math.Abs(pointSource.X - pointTarget.X);

            double dY = System.Math.Abs(pointSource.Y - pointTarget.Y);

            double dZ = System.Math.Abs(pointSource.Z - pointTarget.Z);

            // Basis is the building angle in degrees
            if (iFeederLengthBasis == 1)
            {
                Vector vector = new Vector(dX, dY);
                double dLength= DMUtil.VectorDistanceWithAngle(vector,dBuildingAngle)+dZ;
                dLength+=dFeederMakeup;
                return dLength;
            }

            // Basis is horizonal points distance
            else if (iFeederLengthBasis == 0)
            {
                // For example, dX = 30, dY = 40 and dZ = 10 give 50 + 10 = 60 ft, and the makeup
                // length is then added.
                double dLength= System.Math.Sqrt(dX * dX + dY * dY)+dZ;
                dLength += dFeederMakeup;
                return dLength;
            }

            // Basis is customized
            else if (iFeederLengthBasis == iFeederDistanceMethodCustom)
            {
                // This reads only the feeder-1 manual length and adds no makeup length.
                return infoPanel.GetDouble("dFeederLength");
            }

            // Basis is wire length stored as a parameter
            else if (iFeederLengthBasis == -3)
            {
                Parameter parameter = feeder.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_LENGTH_PARAM);
                if (parameter != null)
                {
                    // The circuit-length parameter is returned as stored, with no makeup length
                    // added.
                    return parameter.AsDouble();
                }
            }

            return 0;
        }

        // ==================================================
        /// <summary>
        /// Test whether the panelboard/switchboard has a custom set of impedance values
        /// for the specified feeder number.
        /// </summary>
        /// <param name="infoPanel"></param>
        /// <param name="iFeederNumber"></param>
        /// <param name="_dX"></param>
        /// <param name="_dR"></param>
        /// <returns></returns>
        public static bool GetCustomFeederImpedance(DMElementInfo infoPanel, int iFeederNumber, out double _dX, out double _dR)
        {
            _dX = 0;
            _dR = 0;
            string sAppend = "";

            if (iFeederNumber == 2)
            {
                sAppend = "2";
            }

            if (infoPanel.GetInt("iSizeConductor" + sAppend) == 3)
            {
                _dX = infoPanel.GetDouble("dCustomX1000" + sAppend);
                _dR = infoPanel.GetDouble("dCustomR1000" + sAppend);
            }

            // Both values must be positive; a zero or negative value in either is reported as no
            // custom impedance.
            return _dX > 0 && _dR > 0;
        }

        // ==================================================
        /// <summary>
        /// Test whether the panelboard/swtichboard has a custom feeder size. If yes,
        /// return TRUE and also get the wire gauge, impedance X (reactance) and
        /// R (resistance) values. If no, return FALSE.
        /// </summary>
        /// <param name="infoPanel"></param>
        /// <param name="iFeederNumber"></param>
        /// <param name="_sFeeder"></param>
        /// <param name="_dX"></param>
        /// <param name="_dR"></param>
        /// <returns></returns>
        public static bool GetCustomFeederConductor(DMElementInfo infoPanel, int iFeederNumber, out string _sFeeder, out double _dX, out double _dR)
        {
            _sFeeder = "";
            _dX = 0;
            _dR = 0;

            string sAppend = "";
            if (iFeederNumber == 2)
            {
                sAppend = "2";
            }
            if (infoPanel.GetInt("iSizeConductor" + sAppend) == 3)
            {
                _dX = infoPanel.GetDouble("dCustomX1000" + sAppend);
                _dR = infoPanel.GetDouble("dCustomR1000" + sAppend);
                _sFeeder = infoPanel.GetString("sCustomFeeder" + sAppend);
                // This overload returns true whenever sizing option 3 is set, even if the stored
                // values are empty or zero.
                return true;
            }
            return false;
        }

        // ==================================================
        /// <summary>
        /// Test whether the panelboard/switchboard has a custom feeder size. If yes,
        /// return TRUE and also get gauge of the feeder (feederwire). If no,
        /// return FALSE.
        /// </summary>
        /// <param name="infoPanel"></param>
        /// <param name="iFeederNumber"></param>
        /// <param name="_sFeeder"></param>
        /// <returns></returns>
        public static bool GetCustomFeederConductor(DMElementInfo infoPanel, int iFeederNumber, out string _sFeeder)
        {
            _sFeeder = "";

            string sAppend = "";
            if (iFeederNumber == 2)
            {
                sAppend = "2";
            }
            if (infoPanel.GetInt("iSizeConductor" + sAppend) == 3)
            {
                _sFeeder = infoPanel.GetString("sCustomFeeder" + sAppend);
            }

            // This overload returns true only if the custom feeder text is non-empty.
            return !string.IsNullOrEmpty(_sFeeder);
        }

        // ==================================================
        /// <summary>
        /// Test whether there is a custom value assigned to the parallel run for 
        /// the specified feeder.
        /// </summary>
        /// <param name="infoPanel"></param>
        /// <param name="iFeederNumber"></param>
        /// <param name="iCustomParallelRuns"></param>
        /// <returns></returns>
        public static bool GetCustomParallelRuns(DMElementInfo infoPanel, int iFeederNumber, out int iCustomParallelRuns)
        {
            iCustomParallelRuns = 1;

            string sAppend = "";
            if (iFeederNumber == 2)
            {
                sAppend = "2";
            }
            if (infoPanel.GetInt("iSizeConductor" + sAppend) == 3)
            {
                iCustomParallelRuns = infoPanel.GetInt("iCustomParallelRuns" + sAppend);
                return true;
            }
            return false;
        }

        // ==================================================
        /// <summary>
        /// Test whether there is a custom value assigned to the conduit inside diameter for 
        /// the specified feeder.
        /// </summary>
        /// <param name="infoPanel"></param>
        /// <param name="iFeederNumber"></param>
        /// <param name="sxCustomConduitSize"></param>
        /// <returns></returns>
        public static bool GetCustomConduit(DMElementInfo infoPanel, int iFeederNumber, out string sxCustomConduitSize)
        {
            sxCustomConduitSize = "";

            string sAppend = "";
            if (iFeederNumber == 2)
            {
                sAppend = "2";
            }
            if (infoPanel.GetInt("iSizeConductor" + sAppend) == 3)
            {
                sxCustomConduitSize = infoPanel.GetString("sxCustomConduitSize" + sAppend);
            }

            return !sxCustomConduitSize.IsNullOrEmpty();
        }

    /// <summary>
    /// Test whether there is a custom value assigned to the conduit Identification for 
    /// the specified feeder.
    /// </summary>
    /// <param name="infoPanel"></param>
    /// <param name="iFeederNumber"></param>
    /// <param name="sCustomFeederId"></param>
    /// <returns></returns>
    public static bool GetCustomFeederId(this DMElementInfo infoPanel, int iFeederNumber, out string sCustomFeederId)
    {
        sCustomFeederId = "";

        string sAppend = "";
        if (iFeederNumber == 2)
        {
            sAppend = "2";
        }
        if (infoPanel.GetInt("iSizeConductor" + sAppend) == 3)
        {
            sCustomFeederId = infoPanel.GetString("sCustomFeederId" + sAppend);
        }

        return !sCustomFeederId.IsNullOrEmpty();
    }

        // ==================================================
        /// <summary>
        /// Get feeder impedance. It is looked up from the feeder conductor,
        /// or the user's custom value is used.
        /// </summary>
        /// <param name="infoPanel"></param>
        /// <param name="panel"></param>
        /// <param name="iFeederNumber">
        /// 1 or 2, indicating the first (default) or second feeder.     
        /// </param>
        /// <param name="dX">Reactance in ohms/1000 ft</param>
        /// <param name="dR">Resistance in ohms/1000 ft</param>
        public static void GetFeederImpedance(DMElementInfo infoPanel, FamilyInstance panel, int iFeederNumber,
            out double dX, out double dR, ref bool bDisplayError)
        {

            dX = 0;
            dR = 0;

            string sFeeder;
            string sFeederCircuit;
            bool bSE = false;
            // When the conductor lookup succeeds, the impedance comes from the wire size.
            // Otherwise it falls back to custom X and R, which stay at 0 if none are set.
            if (DistributionEquipment.GetFeederConductor(infoPanel, panel, iFeederNumber, true, out sFeeder, out sFeederCircuit, ref bSE))
            {
                Circuit.WireImpedance(panel.Document, sFeeder, out dX, out dR, panel.Name, ref bDisplayError);
            }
            else
            {
                GetCustomFeederImpedance(infoPanel, iFeederNumber, out dX, out dR);
            }
        }

        // ==================================================
        /// <summary>
        /// Get feeder impedance. User may have a custom value for this, or
        /// it will be looked up.
        /// </summary>
        /// <param name="infoPanel"></param>
        /// <param name="panel"></param>
        /// <param name="iFeederNumber">
        /// 1 or 2, indicating the first (default) or second feeder.     
        /// </param>
        public static double GetFeederEffectiveZ(DMElementInfo infoPanel, FamilyInstance panel, int iFeederNumber, ref bool bDisplayError)
        {

            double dX = 0;
            double dR = 0;
            DistributionEquipment.GetFeederImpedance(infoPanel, panel, iFeederNumber, out dX, out dR, ref bDisplayError);

            List<ElectricalSystem> listFeeders = DistributionEquipment.FindFeeders(panel);

            // 0.85 is used when the panel has no feeder matching the requested number; feeder 1
            // reads the first entry of FindFeeders and feeder 2 reads the second.
            double dPF = 0.85;
            if (iFeederNumber == 1 && listFeeders.Count > 0)
            {
                dPF = listFeeders[0].PowerFactor;
            }

            else if (iFeederNumber == 2 && listFeeders.Count > 1)
            {
                dPF = listFeeders[1].PowerFactor;
            }


            DMElementInfo infoDocument = ElementInfo.GetDocumentInfo(panel);

            if (dPF > 1 || dPF < -1 || infoDocument.GetInt("iVoltageDropPowerFactor", 0) == 1)
            {
                // With a power factor outside -1..1 or the document option iVoltageDropPowerFactor
                // set to 1, a fixed 0.85 power factor is used; 0.526783 is sin(acos(0.85)), so the
                // result equals the general formula below evaluated at 0.85.
                return dR * 0.85 + dX * 0.526783;
            }
            else
            {
                // Effective impedance is R·cosθ + X·sinθ. For example, with PF 0.9, R 0.1 and X
                // 0.05 ohms per 1000 ft: 0.1·0.9 + 0.05·0.436 ≈ 0.112.
                return dR * dPF + dX * System.Math.Sin(System.Math.Acos(dPF));
            }

        }

        // ==================================================
        /// <summary>
        /// Get feeder callout to display them in a table.
        /// </summary>
        /// <param name="panel"></param>
        /// <param name="iFeederNumber">1 or 2; 1 = first feeder reading from the top (default); 2 = second feeder</param>
        /// <param name="sFeeder"></param>
        /// <param name="sFeederCompact"></param>
        /// <param name="sConduitFill"></param>
        /// <param name="sNeutral"></param>
        public static void GetFeederCalloutWithSizes(FamilyInstance panel, int iFeederNumber, out string sFeeder, out string sFeederCompact,
            out string sFeederHR, out string sConduitFill, out string sNeutral, out string sGround, ref bool bDisplayError)
        {
            DMElementInfo info = ElementInfo.GetPanelInfo(panel);
            string _sConduitSize;
            string _sxConduitSize;
            FeederTagOptions tagOptions = new FeederTagOptions(panel.Document);
            int _iAmpacity;
            string _sxWireSizeGround;

            DistributionEquipment.GetFeederCalloutFromInfoSimple(info, panel, iFeederNumber, out sFeeder,
                out sFeederCompact, out sFeederHR, tagOptions, out _iAmpacity,
                out sConduitFill, out _sConduitSize, out _sxConduitSize, out sNeutral, out sGround, out _sxWireSizeGround, ref bDisplayError);
        }

        // ==================================================
        /// <summary>
        /// Get the automatically sized feeder wire based on the UI.
        /// </summary>
        /// <param name="infoPanel">
        /// The panelboard data
        /// </param>
        /// <param name="panel">
        /// The panelboard
        /// </param>
        /// <param name="iFeederNumber">
        /// 1 or 2, indicating the first (default) or second euqipment
        /// </param>
        /// <param name="bDerateWire"></param>
        /// <returns>True or false based on feeder is within sizing OCP limitations</returns>
        public static bool GetFeederConductorAuto(DMElementInfo infoPanel, FamilyInstance panel, int iFeederNumber,
            bool bDerateWire, out string sxWireAmpacityActual, out string sxWireAmpacityAutomatic, ref bool bDisplayError)
        {
                    //  Get main disconnect rating for feeder OCP sizing
            int iSizeMainBreakerTrip, iMainBreakerTrip;
                    DistributionEquipment.GetMainDisconnectTrip(infoPanel, panel, out iSizeMainBreakerTrip, out iMainBreakerTrip, ref bDisplayError);
                                     
                    string sAppend = "";
                    if (iFeederNumber == 2)
                    {
                        sAppend = "2";
                    }

                    string sWireAmpacityOCPf = DMUtil.StripNegativeSign(infoPanel.GetString("sxWireAmpacityOCP" + sAppend));

                    int iOCPRating = 0;
                    if (sWireAmpacityOCPf != "")
                    {
                        DMTable tWAS = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(panel.Document));

                        int iWA = tWAS.GetFieldInt("sxWireAmpacity", sWireAmpacityOCPf, "", ref bDisplayError);

                        iOCPRating = tWAS.GetFieldInt("iAmpacity", iWA);
                    }

                    int iSizeNeutral = infoPanel.GetInt("iSizeNeutral" + sAppend);
                    if (!DistributionEquipment.HasNeutral(panel))
                    {
                        iSizeNeutral = 2;
                    }
                    Circuit.WireAmpacityConvertOptions convertOptions = new Circuit.WireAmpacityConvertOptions();
                    convertOptions.iAmbientTemp = infoPanel.GetInt("iAmbientTemp" + sAppend);
                    convertOptions.dAmbientTemp = infoPanel.GetDouble("dAmbientTemp" + sAppend);
                    convertOptions.bDisplayAmbientTempError = false;
                    convertOptions.bStandardFeeder = true;
                    // Neutral options 1 and 5 size the conductors for a double neutral. Equipment
                    // without a neutral is forced to option 2, so it is never doubled.
                    convertOptions.bDoubleNeutral = iSizeNeutral == 1 || iSizeNeutral == 5;
                    convertOptions.iPoles = DistributionEquipment.GetVoltagePhases(panel);
                    convertOptions.bUserSelectedConductor = infoPanel.GetInt("iSizeConductor" + sAppend) == 2;
                    convertOptions.ixSizingOptionConductor = infoPanel.GetInt("iSizeConductorOption" + sAppend);
                    // Without derating, ambient temperature is reset to 30 and the double neutral
                    // is cleared, so only the base ampacity applies.
                    if (!bDerateWire)
                    {
                        convertOptions.dAmbientTemp = 30;
                        convertOptions.bDoubleNeutral = false;
                    }

            // iSizeConductor is passed as 0, so this path always uses the automatic size.
            return DistributionEquipment.GetFeederConductor(panel, iFeederNumber, infoPanel.GetInt("iSizeOCP" + sAppend), iOCPRating,
                0,
                infoPanel.GetInt("iSizeConductorOption" + sAppend), infoPanel.GetString("sxWireAmpacityConductor" + sAppend), convertOptions, DistributionEquipment.GetXFMRkVA(infoPanel, panel),
                DistributionEquipment.GetMainDisconnectType(infoPanel, panel), 0,
                iSizeMainBreakerTrip, iMainBreakerTrip, out sxWireAmpacityActual, out sxWireAmpacityAutomatic, ref bDisplayError
                );
        }

        // ==================================================
        /// <summary>
        /// Get the feeder wire size based on the UI.
        /// </summary>
        /// <param name="infoPanel">
        /// The panelboard data
        /// </param>
        /// <param name="panel">
        /// The panelboard
        /// </param>
        /// <param name="iFeederNumber">
        /// 1 or 2, indicating the first (default) or second euqipment
        /// </param>
        /// <param name="bDerateWire"></param>
        /// <returns>True or false based on feeder is within sizing OCP limitations</returns>
        public static bool GetFeederConductor(DMElementInfo infoPanel, FamilyInstance panel, int iFeederNumber, bool bDerateWire,
            out string sxWireAmpacityActual, out string sxWireAmpacityAutomatic, ref bool bDisplayError)
        {
            //  Get main disconnect rating for feeder OCP sizing
            int iSizeMainBreakerTrip, iMainBreakerTrip;
            DistributionEquipment.GetMainDisconnectTrip(infoPanel, panel, out iSizeMainBreakerTrip, out iMainBreakerTrip, ref bDisplayError);

            string sAppend = "";
            if (iFeederNumber == 2)
            {
                sAppend = "2";
            }

            //  Get amps of feeder's existing or assigned OCP device

            string sWireAmpacityOCPf = DMUtil.StripNegativeSign(infoPanel.GetString("sxWireAmpacityOCP" + sAppend));

            int iOCPRating = 0;
            if (sWireAmpacityOCPf != "")
            {
                DMTable tWAS = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(panel.Document));

                int iWA = tWAS.GetFieldInt("sxWireAmpacity", sWireAmpacityOCPf, panel.Name, ref bDisplayError);
                
                iOCPRating = tWAS.GetFieldInt("iAmpacity", iWA);
            }

            int iSizeNeutral = infoPanel.GetInt("iSizeNeutral" + sAppend);
            if (!DistributionEquipment.HasNeutral(panel))
            {
                iSizeNeutral = 2;
            }
            Circuit.WireAmpacityConvertOptions convertOptions = new Circuit.WireAmpacityConvertOptions();
            convertOptions.iAmbientTemp = infoPanel.GetInt("iAmbientTemp" + sAppend);
            convertOptions.dAmbientTemp = infoPanel.GetDouble("dAmbientTemp" + sAppend);
            convertOptions.bDisplayAmbientTempError = false;
            convertOptions.bStandardFeeder = true;
            convertOptions.bDoubleNeutral = iSizeNeutral == 1 || iSizeNeutral == 5;
            convertOptions.iPoles = DistributionEquipment.GetVoltagePhases(panel);
            convertOptions.bUserSelectedConductor = infoPanel.GetInt("iSizeConductor" + sAppend) == 2;
            convertOptions.ixSizingOptionConductor = infoPanel.GetInt("iSizeConductorOption" + sAppend);
            if (!bDerateWire)
            {
                convertOptions.dAmbientTemp = 30;
                convertOptions.bDoubleNeutral = false;
            }

            int iSizeOCPValue = infoPanel.GetInt("iSizeOCP" + sAppend);
            // When the OCP size comes from a shared parameter, sizing switches to mode 2 and the
            // parameter's absolute value replaces the table rating.
            if (infoPanel.GetInt(PanelFields.iSizeOCP_SharedParameter + sAppend)== FamilyOptions.iSharedParameter_UseParameter)
            {
                iSizeOCPValue = 2;
                iOCPRating =System.Math.Abs(DMUtil.GetParamReturnInt(panel, infoPanel.GetString(PanelFields.sSizeOCP_SharedParameter + sAppend),false));
            }

            return DistributionEquipment.GetFeederConductor(panel, iFeederNumber, iSizeOCPValue, iOCPRating,
                infoPanel.GetInt("iSizeConductor" + sAppend),
                infoPanel.GetInt("iSizeConductorOption" + sAppend), infoPanel.GetString("sxWireAmpacityConductor" + sAppend), convertOptions, DistributionEquipment.GetXFMRkVA(infoPanel, panel),
                DistributionEquipment.GetMainDisconnectType(infoPanel, panel), 0,
                iSizeMainBreakerTrip, iMainBreakerTrip, out sxWireAmpacityActual, out sxWireAmpacityAutomatic, ref bDisplayError
                );
        }

        // ==================================================
        /// <summary>
        /// Get the conductor size to use for sizing feeder OCP
        /// </summary>
        /// <param name="panel"></param>
        /// <param name="iSizeOCP"></param>
        /// <param name="iOCPRating"></param>
        /// <param name="iSizeConductor"></param>
        /// <param name="ixSizeOption"></param>
        /// <param name="convertOptions"></param>
        /// <param name="iMainDisconnectType"></param>
        /// <param name="iBusAmps"></param>
        /// <param name="iSizeMainBreakerTrip"></param>
        /// <param name="iMainBreakerTrip"></param>
        /// <returns>True if feeder sizing was automatic (i.e., conductors not too large for main OCP; false otherwise</returns>
        public static bool GetFeederConductor(FamilyInstance panel, int iFeederNumber, int iSizeOCP, int iOCPRating, int iSizeConductor, int ixSizeOption,
            string sxWireAmpacityConductor, Circuit.WireAmpacityConvertOptions convertOptions, double dXFMRkVA, int iMainDisconnectType, int iBusAmps, int iSizeMainBreakerTrip,
            int iMainBreakerTrip, out string sxWireAmpacityActual, out string sxWireAmpacityAutomatic, ref bool bDisplayError)
        {
            //  Determine size of OCP device
            //      For now, feeder OCP is not well supported, so we will size it as if it were a Main OCP (i.e., as if a fictitious system main)
            sxWireAmpacityAutomatic = "";

            // Modes 0, 1, 3 and 4 size from the default main breaker, mode 2 sizes from the OCP
            // rating, and any other mode yields "-3".
            if (iSizeOCP == 0 ||
                iSizeOCP == 1 ||
                iSizeOCP == 3 ||
                iSizeOCP == 4)
            {
                int iFeederMinAmps = DistributionEquipment.GetDefaultMainBreaker(panel, dXFMRkVA, iMainDisconnectType, iBusAmps, iSizeMainBreakerTrip, iMainBreakerTrip, ixSizeOption, ref bDisplayError);

                int iWireAmp = WireAmpacity.GetIxWireAmpacityFromAmps(iFeederMinAmps, panel.Document, true, false, false, ixSizeOption, panel.Name, ref bDisplayError);

                // Check wire size for ambient temp
                if (!Circuit.getAmbientTempWireSize(panel.Document, iFeederMinAmps, convertOptions, ref iWireAmp) && convertOptions.bDisplayAmbientTempError)
                {
                    string sMessage = "No wire ampacity found for this temperature. Wires will be set to the largest in the project.";
                    DMUtil.MessageBox(sMessage);
                    bDisplayError = false;
                }

                // 	iWireAmp is number of wire ampacity (WA) schema
                DMTable tWAS = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(panel.Document));
                sxWireAmpacityAutomatic = tWAS.GetStringKeyFromInt("sxWireAmpacity", iWireAmp);
            }

            //  Option to use feeder OCP size to specify wire ampacity value
            else if (iSizeOCP == 2 && DistributionEquipment.FindFeeders(panel) != null)
            {
                sxWireAmpacityAutomatic = WireAmpacity.GetSxWireAmpacityFromAmps(iOCPRating, panel.Document, true, false, false, ixSizeOption, panel.Name, ref bDisplayError);
            }
            else
            {
                sxWireAmpacityAutomatic = "-3";       // “-NA”
            }

            sxWireAmpacityActual = "";
            // Conductor mode 0 uses the automatic size and returns false when that size is "-3".
            // Mode 2 uses the user's conductor and always returns true. Any other mode yields "-4"
            // and returns false.
            if (iSizeConductor == 0)
            {
                sxWireAmpacityActual = sxWireAmpacityAutomatic;
                if (sxWireAmpacityActual == "-3")
                {
                    return false;
                }
                return true;
            }

            else if (iSizeConductor == 2)
            {
                sxWireAmpacityActual = sxWireAmpacityConductor;
                return true;
            }
            else
            {
                sxWireAmpacityActual = "-4";      // “-NC”
                return false;
            }
        }

        // ==================================================
        /// <summary>
        /// Get the secondary OCP Trip for transfomer
        /// </summary>
        /// <param name="panel"></param>
        /// <param name="iFeederNumber"></param>
        /// <returns></returns>
        public static int GetFeederOCPTrip(FamilyInstance panel, int iFeederNumber, ref bool bDisplayError)
        {
            DMElementInfo info = ElementInfo.GetPanelInfo(panel);
            return DistributionEquipment.GetFeederOCPTrip(info, panel, iFeederNumber, ref bDisplayError);
        }
        #endregion // Functions for Panelboards
    }
}
