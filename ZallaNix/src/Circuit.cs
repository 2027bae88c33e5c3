/*
 * Sizes and describes Revit power circuits. It reads stored settings from DMElementInfo records at
 * three levels: circuit, panel and document. It classifies each circuit's devices and picks rows
 * from the project's wire ampacity table, raising the size for ambient temperature where needed.
 * It then builds the feeder callout text, conduit fill and feeder tag. Most sizing callers go
 * through GetWireCalloutComplete, which settles breaker, neutral and ground choices and hands them
 * to GetWireCallout. Length, description and device-address code walks the circuit's elements and
 * wire connectors, and the lock and unlock routines copy current Revit values into stored settings
 * or reset them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;

using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    /// <summary>
    /// Holds no state of its own beyond constants; the only static fields live in the nested
    /// CircuitAddress class, and every public member works on the element or document it is given.
    /// </summary>
    static class Circuit
    {
        #region static Circuit

        #region Const

        // Device Source of Load
        public const int iSizeOCPAutomatic = 0;
        /// <summary>
        /// Overcurrent protection codes for a panel feeder. LockCircuits writes iSizeOCPValue and
        /// UnlockPanels writes iSizeOCPAutomatic into the panel record under the iSizeOCP and
        /// iSizeOCP2 keys.
        /// </summary>
        public const int iSizeOCPNone = 1;
        public const int iSizeOCPValue = 2;
        public const int iSizeOCPAutomatic_XFMRLugs = 3;
        public const int iSizeOCPAutomatic_XFMRBreaker = 4;

        // Load Wire Sizes
        public const int iSizeConductorOptionDefault = -1;
        /// <summary>
        /// Conductor modes read from the iSizeConductor key. Automatic lets the load pick the
        /// ampacity row, None blanks every callout output, Value keeps the stored
        /// sxWireAmpacityConductor key, and Custom copies the free text in sCustomFeeder. For
        /// Custom, impedance comes from stored values instead of the table.
        /// </summary>
        public const int iSizeConductorAutomatic = 0;
        public const int iSizeConductorNone = 1;
        public const int iSizeConductorValue = 2;
        public const int iSizeConductorCustom = 3;

        /// <summary>
        /// Frame codes written under iSizeFrame and iSizeFrame2: LockCircuits writes Value and
        /// UnlockPanels writes Automatic.
        /// </summary>
        public const int iSizeFrameAutomatic = 0;
        public const int iSizeFrameNone = 1;
        public const int iSizeFrameValue = 2;

        /// <summary>
        /// Neutral codes as GetWireCallout reads them. None gives no neutral, SameAsPhase gives one
        /// neutral of the phase size, DoublePhase gives two, and Value gives one neutral of the
        /// stored size. Each _familyDefault variant is accepted alongside its plain code there.
        /// </summary>
        public const int iSizeNeutralSameAsPhase = 0;
        public const int iSizeNeutralDoublePhase = 1;
        public const int iSizeNeutralNone = 2;
        public const int iSizeNeutralValue = 3;
        public const int iSizeNeutralSameAsPhase_familyDefault = 4;
        public const int iSizeNeutralDoublePhase_familyDefault = 5;
        public const int iSizeNeutralNone_familyDefault = 6;
        public const int iSizeNeutralValue_familyDefault = 7;

        /// <summary>
        /// Ground codes as GetWireCallout reads them. Automatic becomes Service when fed from a
        /// transformer and Equipment otherwise. Equipment reads sxWireSizeEquGround, Service reads
        /// sxWireSizeSvcGround, Value keeps the stored size and None blanks it. Automatic is
        /// numbered 4, out of sequence with the others, and the remapping in the sizing methods
        /// depends on these exact numbers.
        /// </summary>
        public const int iSizeGroundAutomatic = 4;
        public const int iSizeGroundEquipment = 0;
        public const int iSizeGroundService = 1;
        public const int iSizeGroundNone = 2;
        public const int iSizeGroundValue = 3;
        public const int iSizeGroundAutomatic_familyDefault = 5;
        public const int iSizeGroundEquipment_familyDefault = 6;
        public const int iSizeGroundService_familyDefault = 7;
        public const int iSizeGroundNone_familyDefault = 8;
        public const int iSizeGroundValue_familyDefault = 9;

        public const int iIsoGroundNo = 0;
        public const int iIsoGroundYes = 1;
        public const int iIsoGroundNo_familyDefault = 2;
        public const int iIsoGroundYes_familyDefault = 3;
        public const int iIsoGround_SharedParameter = 4;

        /// <summary>
        /// Conduit codes: Automatic sizes the conduit from conductor area, None omits it, and Value
        /// keeps the stored sxConduitSize. The sizing methods map any other stored code to Value.
        /// </summary>
        public const int iSizeConduitAutomatic = 0;
        public const int iSizeConduitNone = 1;
        public const int iSizeConduitValue = 2;

        public const int iSizeCircuitAutomatic = 0;
        public const int iSizeCircuitNone = 1;
        public const int iSizeCircuitValue = 2;
        public const int iSizeCircuitDoubleNeutral = 3;
        public const int iSizeCircuitGroundEquipment = 4;
        public const int iSizeCircuitGroundService = 5;

        /// <summary>
        /// Distance method codes. A value of -1 defers from circuit to panel to document in
        /// GetCircuitDistanceInfo, and -2 uses the stored custom length. The length routines also
        /// read -3 as Revit's circuit length parameter, 0 as straight planar distance and 1 as
        /// planar distance measured against the building angle.
        /// </summary>
        public const int iCircuitDistanceMethodCustom = -2;
        public const int iCircuitDistanceMethodDefault = -1;

        /// <summary>
        /// Makeup length codes. With Default, the circuit uses the panel's value when the panel is
        /// Custom and the document length otherwise; with Custom, the circuit uses its own
        /// dCircuitMakeup.
        /// </summary>
        public const int iCircuitMakeupDefault = 0;
        public const int iCircuitMakeupCustom = 1;

        /// <summary>
        /// Decides whether makeup length is added once per device or once for the whole circuit.
        /// Default defers from circuit to panel to the document flag.
        /// </summary>
        public const int iCircuitMakeupEachDeviceDefault = 0;
        public const int iCircuitMakeupEachDeviceYes = 1;
        public const int iCircuitMakeupEachDeviceNo = 2;

        public const string sCircuitMakeupCustom = "Custom";
        public const string sCircuitMakeupEachDeviceYes = "Yes";
        /// <summary>
        /// The No text also serves as the only string that ResolveYesNoSharedParameter reads as
        /// false, compared in any letter case.
        /// </summary>
        public const string sCircuitMakeupEachDeviceNo = "No";

        /// <summary>
        /// iAmbientTempDefault makes getAmbientTempWireSize use the document's dAmbientTemperature
        /// instead of the circuit's own dAmbientTemp.
        /// </summary>
        public const int iAmbientTempDefault = 0;
        public const int iAmbientTempCustom = 1;
        public const string sAmbientTempDefault = "Default";
        public const string sAmbientTempCustom = "Custom";

        /// <summary>
        /// Sentinel ampacity key. When GetWireCallout receives it as the actual key, the callouts
        /// and fill become N/A and no table is read.
        /// </summary>
        public const string sFeederConductorNone = "-1";

        #endregion

        #region Utilities

        // IG

        public static bool ResolveDeviceIG(DMElementInfo infoInstance, FamilyInstance fi, DMElementInfo infoFamily)
        {
            // Instance settings take priority. Code 3 reads a yes/no shared parameter named by
            // device_sIG_SharedParameter. Any other nonzero code counts as Yes only when it equals
            // 1, so 2 means No. Code 0 falls through to the family type's setting.
            var ig = infoInstance.GetInt(ElementInfo.FamilyFields.device_iIG);
            // family instance parameter is read from a shared parameter
            if (ig == 3)
                return Circuit.ResolveYesNoSharedParameter(fi, infoInstance.GetString(ElementInfo.FamilyFields.device_sIG_SharedParameter));

            // IG set on the instance
            if (ig != 0)
                return ig == 1;

            return Circuit.ResolveDeviceIGFromFamily(infoFamily, fi);
        }

        public static bool ResolveDeviceIGFromFamily(DMElementInfo infoFamily, FamilyInstance fi)
        {
            // Finds the family type row by the symbol's type name and then delegates. fi must be
            // non-null here because fi.Symbol is read; the overload below accepts a null instance.
            var ixFamilyType = infoFamily.GetInt(DMFamily.TypeName(fi.Symbol.Name));
            return ResolveDeviceIGFromFamily(infoFamily, ixFamilyType, fi);
        }

        public static bool ResolveDeviceIGFromFamily(DMElementInfo infoFamily, int ixFamilyType, FamilyInstance fi)
        {
            // At family-type level, code 3 needs an instance to read the shared parameter, so with
            // no instance the answer is false. Otherwise only 1 counts as Yes, and 0, 2 or any
            // other code gives false.
            var ig = infoFamily.GetInt(ixFamilyType, ElementInfo.FamilyFields.device_iIG);

            // family instance parameter is arbitrary in family and was not resolved from infoFamilyInstance
            if (ig == 3)
            {
                if (fi == null)
                    return false;

                return Circuit.ResolveYesNoSharedParameter(fi, infoFamily.GetString(ixFamilyType, ElementInfo.FamilyFields.device_sIG_SharedParameter));
            }

            // per family type IG = Yes
            return ig == 1;
        }

        public static bool? ResolveShowOnOneLine(DMElementInfo infoInstance, FamilyInstance fi, DMElementInfo infoFamily)
        {
            // Follows the same instance-then-family pattern as isolated ground but returns a
            // nullable result: 3 reads the shared parameter, 1 is true, 2 is false, and any other
            // code defers to the family type.
            var show = infoInstance.GetInt(ElementInfo.FamilyFields.iShowOnOneLine);

            // instance parameter is read from a shared parameter
            if (show == 3)
                return Circuit.ResolveYesNoSharedParameter(fi, infoInstance.GetString(ElementInfo.FamilyFields.sShowOnOneLine_SharedParameter));

            // Show = Yes
            if (show == 1)
                return true;

            // Show = No
            if (show == 2)
                return false;

            return Circuit.ResolveShowOnOneLineFromFamily(infoFamily, fi);
        }

        public static bool? ResolveShowOnOneLineFromFamily(DMElementInfo infoFamily, FamilyInstance fi)
        {
            // As with isolated ground, this overload needs a non-null fi for the type-name lookup.
            var ixFamilyType = infoFamily.GetInt(DMFamily.TypeName(fi.Symbol.Name));
            return ResolveShowOnOneLineFromFamily(infoFamily, ixFamilyType, fi);
        }

        public static bool? ResolveShowOnOneLineFromFamily(DMElementInfo infoFamily, int ixFamilyType, FamilyInstance fi)
        {
            // At family level, null means there is no answer. Either the code is 3 with no
            // instance to read, or it is neither 1 nor 2, so the caller's per-category rule
            // decides.
            var show = infoFamily.GetInt(ixFamilyType, ElementInfo.FamilyFields.iShowOnOneLine);

            // Arbitrary, can only be resolved in a family instance
            if (show == 3)
            {
                if (fi == null)
                    return null;

                return Circuit.ResolveYesNoSharedParameter(fi, infoFamily.GetString(ixFamilyType, ElementInfo.FamilyFields.sShowOnOneLine_SharedParameter));
            }

            // Yes
            if (show == 1)
                return true;

            // No
            if (show == 2)
                return false;

            // per Revit Category
            return null;
        }

        public static bool ResolveYesNoSharedParameter(FamilyInstance fi, string paramName)
        {
            // A missing parameter reads as false. For strings, empty and No in any letter case are
            // false and any other text is true, so Yes, True or 1 all count as true. Integers and
            // doubles are true when nonzero, and any other storage type is false.
            var param = LookupParameter(fi, paramName);

            if (param == null)
                return false;

            switch (param.StorageType)
            {
                case StorageType.String:
                    string str = param.AsString();
                    if (string.IsNullOrEmpty(str))
                        return false;
                    return !str.Equals(sCircuitMakeupEachDeviceNo, StringComparison.OrdinalIgnoreCase);
                case StorageType.Integer:
                    return param.AsInteger() != 0;
                case StorageType.Double:
                    return param.AsDouble() != 0d;
                default:
                    break;
            }

            return false;
        }

        private static Parameter LookupParameter(FamilyInstance fi, string paramName)
        {
            // paramName may hold either a GUID or a parameter name; an empty value finds nothing.
            if (string.IsNullOrEmpty(paramName))
                return null;

            // Check parameter GUID before parameter name, allows the IG shared parameter lookup to be invariant to whether the parameter name was changed
            try
            {
                // new Guid throws for a plain name, and the empty catch turns that into "not a
                // GUID". A valid GUID that the instance lacks also falls through to the name
                // search.
                Guid uuid = new Guid(paramName);

                var param = fi.get_Parameter(uuid);
                if (param != null)
                    return param;
            }
            catch { }

            // The name search checks instance parameters first and then the type's parameters,
            // using an exact, case-sensitive match. The first match wins.
            foreach (Parameter p in fi.Parameters)
            {
                if (p.Definition.Name == paramName)
                    return p;
            }

            foreach (Parameter p in fi.Symbol.Parameters)
            {
                if (p.Definition.Name == paramName)
                    return p;
            }

            return null;
        }

        public static int ComparePanel(ElectricalSystem left, ElectricalSystem right)
        {
            return Compare(left, right, false);
        }

        public static int CompareSwitchboard(ElectricalSystem left, ElectricalSystem right)
        {
            return Compare(left, right, true);
        }

        public static int Compare(ElectricalSystem left, ElectricalSystem right, bool bSwitchboard)
        {
            // Non-power circuits compare as equal to anything, so a sort gives them no defined
            // place relative to other circuits.
            if (!(IsPower(left) && IsPower(right)))
                return 0;

            // Switchboards sort purely by ascending start slot. Panels use the odd/even split
            // below.
            var l = left.StartSlot;
            var r = right.StartSlot;

            // sort all circuits on odd poles
            if (bSwitchboard)
                return l.CompareTo(r);
            else
            {
                // Odd start slots come before even ones, and each group is ascending. Example:
                // slots 4, 1, 2, 3 sort to 1, 3, 2, 4.
                if (l % 2 == 1)
                {
                    if (r % 2 == 1)
                        return l.CompareTo(r);
                    return -1;
                }
                else
                {
                    // swap odd and even
                    if (r % 2 == 1)
                        return 1;
                    return l.CompareTo(r);
                }
            }
        }

        public static double CalculateEffectiveZ(double dX, double dR, ElectricalSystem es)
        {
            // Computes Z = R·cosθ + X·sinθ, where cosθ is the circuit's power factor. A power
            // factor outside ±1, or the document option iVoltageDropPowerFactor set to 1, switches
            // to a fixed 0.85; 0.526783 is sin(acos 0.85). Example: R 0.1, X 0.05 and power factor
            // 0.8 give 0.08 + 0.05 × 0.6 = 0.11.
            var eltInfo = ElementInfo.GetDocumentInfo(es);

            if (es.PowerFactor > 1 || es.PowerFactor < -1 ||
                eltInfo.GetInt("iVoltageDropPowerFactor", 0) == 1)
            {
                // fixed power factor of 0.85
                return dR * 0.85 + dX * 0.526783;
            }

            return (dR * es.PowerFactor) + dX * Math.Sin(Math.Acos(es.PowerFactor));
        }

        public static void GetCircuitImpedance(ElectricalSystem es, DMElementInfo infoCircuit, out double dX, out double dR, ref bool bDisplayError, FeederTagOptions tagOptions = null)
        {
            // Custom conductors carry their own reactance and resistance in the circuit record.
            // Every other mode runs the full sizing pass to learn the actual ampacity row, then
            // reads X and R from that row.
            if (infoCircuit.GetInt("iSizeConductor") == iSizeConductorCustom)
            {
                dX = infoCircuit.GetDouble("dCustomX1000");
                dR = infoCircuit.GetDouble("dCustomR1000");
            }
            else
            {
                // A local flag keeps the sizing pass from showing the ambient-temperature warning
                // during an impedance calculation.
                bool bDisplayAmbientTempError = false;

                if (tagOptions == null)
                {
                    // A new FeederTagOptions is built when the caller passes none, because the
                    // sizing pass also resolves, and may create, the feeder tag.
                    tagOptions = new FeederTagOptions(es.Document);
                }

                string sxWireAmpacityActual;
                string sConduitSize, sWireSize, sFeeder, sFeederCompact, sFeederHR, sConduitFill, sNeutral, sGround;
                double dConduitFill;

                bool bServiceGround, bIG;

                double dConduitArea, dConductorArea, dNeutralArea, dGroundArea;
                int iNeutralCount, iParallelRuns;
                int iAmpacity;

                GetWireCalloutComplete(es, infoCircuit, out sFeeder, out sFeederCompact, out sFeederHR, tagOptions, out iAmpacity, out sConduitFill, out dConduitFill, out sConduitSize, out sWireSize, out sxWireAmpacityActual, out sNeutral, out sGround, out bServiceGround, out bIG, out dConduitArea, out dConductorArea, out dNeutralArea, out iNeutralCount, out dGroundArea, out iParallelRuns, ref bDisplayError, ref bDisplayAmbientTempError);

                // An empty actual key, which the None conductor mode produces, reports zero
                // impedance instead of looking up a row.
                if (sxWireAmpacityActual == "")
                {
                    dX = 0;
                    dR = 0;
                }
                else
                {
                    WireImpedance(es.Document, sxWireAmpacityActual, out dX, out dR, GetCircuitCallout(es), ref bDisplayError);
                }
            }
        }

        public static void WireImpedance(Document doc, string sxWireAmpacity, out double dX, out double dR, string sErrorOn, ref bool bDisplayError)
        {
            // Finds the row by its key, reporting a missing key against sErrorOn through the
            // shared bDisplayError flag. Both values are then divided by the row's parallel run
            // count, since identical sets in parallel split the impedance. Example: 0.2 with 2
            // runs gives 0.1.
            var schWires = ElectricalSchemas.GetWireAmpacitySchema();
            var tblWires = new DMTable(schWires, ElementInfo.GetDocumentDataStorage(doc));

            int ixWireAmpacity = tblWires.GetFieldInt("sxWireAmpacity", sxWireAmpacity, sErrorOn, ref bDisplayError);
            dX = tblWires.GetFieldDouble("dX", ixWireAmpacity);
            dR = tblWires.GetFieldDouble("dR", ixWireAmpacity);

            int iParallelRuns = tblWires.GetFieldInt("iParallelRuns", ixWireAmpacity);

            // Dividing the reactance over the number of parallel wires.
            dX = dX / iParallelRuns;
            dR = dR / iParallelRuns;

        }

        public static string GetBreakerSizeAsString(ElectricalSystem es, DMElementInfo infoCircuit, bool bSizeFeeder, bool bStandardBranchCircuit, bool bSizeEquipment, int ixSizingOption, ref bool bDisplayError)
        {
            // Returns a wire ampacity key for the breaker. Code 1 gives an empty string, code 2
            // uses the manually stored key, and any other code sizes from the connected devices.
            // Every numeric path goes through GetSxWireAmpacityFromAmps, so the key suits the
            // requested feeder, branch or equipment flags and sizing option.
            int iSizeBreaker = infoCircuit.GetInt("iSizeBreaker");
            if (iSizeBreaker == 1)
            {
                return "";
            }
            // Manually Entered Value
            else if (iSizeBreaker == 2)
            {
                string sxWireAmpacityFound = infoCircuit.GetString("sxWireAmpacityBreaker");
                
                // This may have to change for users who customize their wire ampacity DMTable.
                var schWires = ElectricalSchemas.GetWireAmpacitySchema();
                var tblWires = new DMTable(schWires, ElementInfo.GetDocumentDataStorage(es));
                int ixFoundAmpacity;
                // A stored key still in the table is turned into amps and back into a key. This
                // places it on a row valid for the current sizing flags instead of returning it
                // unchanged.
                if (tblWires.FieldIntExists("sxWireAmpacity", sxWireAmpacityFound, out ixFoundAmpacity))
                {
                    int iAmpacityFound = tblWires.GetFieldInt("iAmpacity", ixFoundAmpacity);
                    // This may be modified for users who customize their wire ampacity DMTable.
                    return WireAmpacity.GetSxWireAmpacityFromAmps(iAmpacityFound, es.Document, bSizeFeeder, bStandardBranchCircuit, bSizeEquipment, ixSizingOption, GetCircuitCallout(es), ref bDisplayError);
                }
                else
                {
                    // A key no longer in the table is read with DMUtil.atoi and converted to a
                    // current key. The message appears only once, because bDisplayError is cleared
                    // after showing it.
                    int iAmpacityFound = DMUtil.atoi(sxWireAmpacityFound);
                    // This may be modified for users who customize their wire ampacity DMTable.
                    string sNewAmpacity = WireAmpacity.GetSxWireAmpacityFromAmps(iAmpacityFound, es.Document, bSizeFeeder, bStandardBranchCircuit, bSizeEquipment, ixSizingOption, GetCircuitCallout(es), ref bDisplayError);
                    if (bDisplayError)
                    {
                        DMUtil.MessageBox("Wire ampacity in use that no longer exists in project.\n\nUsed on: " + GetCircuitCallout(es) + "\n\nMissing wire ampacity: \"" + sxWireAmpacityFound + "\"\n\nReplacement: \"" + sNewAmpacity + "\"");
                        bDisplayError = false;
                    }
                    return sNewAmpacity;
                }
            }
            // Per Load
            else
            {
                int iAmpacity = GetBreakerSize(es, infoCircuit, ref bDisplayError);
                return WireAmpacity.GetSxWireAmpacityFromAmps(iAmpacity, es.Document, bSizeFeeder, bStandardBranchCircuit, bSizeEquipment, ixSizingOption, GetCircuitCallout(es), ref bDisplayError);
            }
        }
        public static int GetBreakerSize(ElectricalSystem es, DMElementInfo infoCircuit, ref bool bDisplayError)
        {
            // Integer version of GetBreakerSizeAsString. Code 1 returns 0. Code 2 returns the
            // stored row's iAmpacity, or DMUtil.atoi of a key that has vanished, with a one-time
            // message. Other codes ask Device.GetBreakerSize, using the circuit's devices and
            // apparent current.
            int iSizeBreaker = infoCircuit.GetInt("iSizeBreaker");
            if (iSizeBreaker == 1)
            {
                return 0;
            }
            // Manually Entered Value
            else if (iSizeBreaker == 2)
            {
                string sxWireAmpacityFound = infoCircuit.GetString("sxWireAmpacityBreaker");

                // This may have to change for users who customize their wire ampacity DMTable.
                var schWires = ElectricalSchemas.GetWireAmpacitySchema();
                var tblWires = new DMTable(schWires, ElementInfo.GetDocumentDataStorage(es));
                int ixFoundAmpacity;
                if (tblWires.FieldIntExists("sxWireAmpacity", sxWireAmpacityFound, out ixFoundAmpacity))
                {
                    return tblWires.GetFieldInt("iAmpacity", ixFoundAmpacity);
                }
                else
                {
                    int iAmpacityFound = DMUtil.atoi(sxWireAmpacityFound);
                    if (bDisplayError)
                    {
                        DMUtil.MessageBox("Wire ampacity in use that no longer exists in project.\n\nUsed on: " + GetCircuitCallout(es) + "\n\nMissing wire ampacity: \"" + sxWireAmpacityFound + "\"\n\nReplacement: \"" + DMUtil.atoi(iAmpacityFound) + "\"");
                        bDisplayError = false;
                    }
                    return iAmpacityFound;
                }
            }
            // Per Load
            else
            {
                return Device.GetBreakerSize(ElectricalSystem_Elements(es), es.ApparentCurrent, GetCircuitCallout(es), ref bDisplayError);
            }
        }

        public static int GetBreakerFrameSize(ElectricalSystem es, DMElementInfo infoCircuit, ref bool bDisplayError)
        {
            // Frame size has its own code and key. A missing manual key is reported through
            // GetFieldInt's error path rather than parsed. Any code other than 1 or 2 reuses the
            // breaker size, so by default the frame follows the breaker.
            int iSizeBreaker = infoCircuit.GetInt("iSizeBreakerFrame");
            if (iSizeBreaker == 1)
            {
                return 0;
            }
            // Manually Entered Value
            else if (iSizeBreaker == 2)
            {
                string sxWireAmpacityFound = infoCircuit.GetString("sxWireAmpacityBreakerFrame");

                // This may have to change for users who customize their wire ampacity DMTable.
                var schWires = ElectricalSchemas.GetWireAmpacitySchema();
                var tblWires = new DMTable(schWires, ElementInfo.GetDocumentDataStorage(es));
                int ixWireAmpacity = tblWires.GetFieldInt("sxWireAmpacity", sxWireAmpacityFound, GetCircuitCallout(es), ref bDisplayError);
                return tblWires.GetFieldInt("iAmpacity", ixWireAmpacity);
            }
            // Per Load
            else
            {
                return GetBreakerSize(es, infoCircuit, ref bDisplayError);
            }
        }

        public static void GetWireCalloutShort(ElectricalSystem es, DMElementInfo infoCircuit, out string sFeeder, out string sFeederCompact, out string sFeederHR, FeederTagOptions tag, out string sConduitFill, out string sConduitSize, out string sWireSize, out string sNeutral, out string sGround, ref bool bDisplayError)
        {
            double dConduitFill1, dConduitArea, dConductorArea, dNeutralArea, dGroundArea;
            int iNeutralCount, iParallelRuns;

            // These wrappers drop the outputs their callers do not need. This one also keeps
            // ambient warnings off with a local flag; GetWireCalloutWithAreas passes the caller's
            // flag through instead.
            bool bDisplayAmbientTempError = false;
            GetWireCalloutWithAreas(es, infoCircuit, out sFeeder, out sFeederCompact, out sFeederHR, tag, out sConduitFill, out dConduitFill1, out sConduitSize, out sWireSize, out sNeutral, out sGround, out dConduitArea, out dConductorArea, out dNeutralArea, out iNeutralCount, out dGroundArea, out iParallelRuns, ref bDisplayError, ref bDisplayAmbientTempError);
        }

        public static void GetWireCalloutWithAreas(ElectricalSystem es, DMElementInfo infoCircuit, out string sFeeder, out string sFeederCompact, out string sFeederHR, FeederTagOptions tag, out string sConduitFill, out double dConduitFill, out string sConduitSize, out string sWireSize, out string sNeutral, out string sGround, out double dConduitArea, out double dConductorArea, out double dNeutralArea, out int iNeutralCount, out double dGroundArea, out int iParallelRuns, ref bool bDisplayError, ref bool bDisplayAmbientTempError)
        {
            string sxWireAmpacityActual;
            int iAmpacity;
            bool bIG;
            bool bServiceGround;
            GetWireCalloutComplete(es, infoCircuit, out sFeeder, out sFeederCompact, out sFeederHR, tag, out iAmpacity, out sConduitFill, out dConduitFill, out sConduitSize, out sWireSize, out sxWireAmpacityActual, out sNeutral, out sGround, out bServiceGround, out bIG, out dConduitArea, out dConductorArea, out dNeutralArea, out iNeutralCount, out dGroundArea, out iParallelRuns, ref bDisplayError, ref bDisplayAmbientTempError);
        }

        // Sizes the circuit as if the conductor were set to automatic.
        public static void GetWireCalloutCompleteAuto(ElectricalSystem es, DMElementInfo infoCircuit, out string sFeeder, out string sFeederCompact, out string sFeederHR, FeederTagOptions tag, out int iAmpacity, out string sConduitFill, out double dConduitFill, out string sConduitSize, out string sWireSize, out string sxWireAmpacityActual, out string sNeutral, out string sGround, out bool bServiceGround, out bool bIG, out double dConduitArea, out double dConductorArea, out double dNeutralArea, out int iNeutralCount, out double dGroundArea, out int iParallelRuns, ref bool bDisplayError, ref bool bDisplayAmbientTempError)
        {
            // Forcing the conductor mode to Automatic ignores the stored conductor choice and
            // always reads the sizing option. Only the method-4 device path below can still switch
            // it to Value. Unlike GetWireCalloutComplete, a method-4 size missing from the table
            // is passed on without being coerced.
            var iSizeConductor = 0;
            var iSizeBreaker = infoCircuit.GetInt("iSizeBreaker");
            int ixSizingOption = -1;
            if (iSizeConductor == iSizeConductorAutomatic)
                ixSizingOption = infoCircuit.GetInt("iSizeConductorOption");

            // The stored conductor key is the starting value. In this variant it survives only
            // when a method-4 device turns the mode into Value and the computed key is empty.
            sxWireAmpacityActual = infoCircuit.GetString("sxWireAmpacityConductor");

            iAmpacity = 0;
            string sxWireAmpacityTemp;
            // The first estimate sizes a branch circuit for 125% of the circuit's apparent
            // current; device classification below may replace it. Example: 16 A of apparent
            // current asks for a 20 A row.
            double bMCA = es.ApparentCurrent * 1.25;
            sxWireAmpacityTemp = WireAmpacity.GetSxWireAmpacityFromAmps(bMCA, es.Document, false, true, false, ixSizingOption, GetCircuitCallout(es), ref bDisplayError);

            // check panel schedule -- turn off automatic sizing if all devices are flagged as custom sizing or XFMR
            bool bStandardEquipment = false;
            bIG = false;
            bool bXFMR = false;
            bool bManual = false;

            EquipmentSizingInfo sizingInfo = new EquipmentSizingInfo();
            double dMaxFLA = 0;
            // Walks every device on the circuit to decide whether device data, a transformer rule
            // or a manual breaker drives the conductor, and whether an isolated ground is needed.
            foreach (FamilyInstance fi in Circuit.ElectricalSystem_Elements(es))
            {
                // IG
                DMElementInfo infoFamily = ElementInfo.GetFamilyInfo(fi);

                EquipmentSizingInfo tempSizingInfo = new EquipmentSizingInfo();
                tempSizingInfo.Get(fi);

                // Each device's wire-size method places the circuit in a mode. Method 2, or method
                // 5 with breaker method 3, 4 or 5, marks a transformer feed. Method 3, or method 5
                // otherwise, marks manual sizing. The first other device becomes the baseline, and
                // later devices merge with it only when both use method 0 or both use method 1.
                // Any other mix, such as a method-0 baseline followed by a method-1 device, sets
                // manual.
                if (tempSizingInfo.iWireSizeMethod == 5)
                {
                    if (tempSizingInfo.iBreakerSizeMethod == 3 || tempSizingInfo.iBreakerSizeMethod == 4 || tempSizingInfo.iBreakerSizeMethod == 5)
                        bXFMR = true;
                    else
                        bManual = true;
                }
                else if (tempSizingInfo.iWireSizeMethod == 3)
                    bManual = true;
                else if (tempSizingInfo.iWireSizeMethod == 2)
                    bXFMR = true;
                else if (!bStandardEquipment)
                {
                    // The baseline's FLA also seeds the running maximum used by method 1.
                    bStandardEquipment = true;
                    sizingInfo = tempSizingInfo;
                    dMaxFLA = tempSizingInfo.dFLA;
                }
                else if (sizingInfo.iWireSizeMethod == 0 && tempSizingInfo.iWireSizeMethod == 0)
                {
                    // Method 0 sums minimum circuit ampacities; method 1 sums full-load amps and
                    // keeps the largest single FLA. Example: FLAs of 10 A and 20 A give a sum of
                    // 30 A and a maximum of 20 A.
                    dMaxFLA = Math.Max(dMaxFLA, tempSizingInfo.dFLA);
                    sizingInfo.dMCA = sizingInfo.dMCA + tempSizingInfo.dMCA;
                    sizingInfo.dFLA = sizingInfo.dFLA + tempSizingInfo.dFLA;
                }
                else if (sizingInfo.iWireSizeMethod == 1 && tempSizingInfo.iWireSizeMethod == 1)
                {
                    dMaxFLA = Math.Max(dMaxFLA, tempSizingInfo.dFLA);
                    sizingInfo.dMCA = sizingInfo.dMCA + tempSizingInfo.dMCA;
                    sizingInfo.dFLA = sizingInfo.dFLA + tempSizingInfo.dFLA;
                }
                else if (sizingInfo.iWireSizeMethod == 4 && tempSizingInfo.iWireSizeMethod == 4)
                {
                    // Nothing here, handled later
                }
                else
                    bManual = true;


                // Isolated ground becomes true for the whole circuit as soon as one device
                // resolves to Yes; later devices are not checked once it is set.
                if (!bIG)
                {
                    // if fi has an instance override use it; use fi.Symbol otherwise
                    bIG = Circuit.ResolveDeviceIG(ElementInfo.GetFamilyInstanceInfo(fi), fi, infoFamily);
                }
            }

            // if we're not sizing the breaker just set it to something
            string sxBreakerSizeAsString = Circuit.GetBreakerSizeAsString(es, infoCircuit, false, true, bStandardEquipment, ixSizingOption, ref bDisplayError);

            // The ground is normally sized from the breaker key. A method-4 device whose fixed
            // wire size has the same DMUtil.atoi value as the breaker key supplies that size as
            // the ground key instead.
            string sxBreakerAmpacityForGroundSize = "";
            if (bManual)
            { }
            else if (bXFMR)
            { }
            else
            {
                // Device data drives the conductor only when no device forced manual or
                // transformer mode. Method 0 sizes from summed MCA. Method 1 sizes from summed FLA
                // plus 25% of the largest FLA (30 + 0.25 × 20 = 35 A in the example above). Method
                // 4 takes the device's fixed wire size as a Value choice.
                iSizeBreaker = 0;

                if (sizingInfo.iWireSizeMethod == 0)
                    sxWireAmpacityTemp = WireAmpacity.GetSxWireAmpacityFromAmps(sizingInfo.dMCA, es.Document, false, true, bStandardEquipment, ixSizingOption, GetCircuitCallout(es), ref bDisplayError);
                else if (sizingInfo.iWireSizeMethod == 1)
                    sxWireAmpacityTemp = WireAmpacity.GetSxWireAmpacityFromAmps(sizingInfo.dFLA + (dMaxFLA * 0.25), es.Document, false, true, bStandardEquipment, ixSizingOption, GetCircuitCallout(es), ref bDisplayError);
                else if (sizingInfo.iWireSizeMethod == 4)
                {
                    iSizeConductor = iSizeConductorValue;
                    sxWireAmpacityTemp = sizingInfo.sxWireSize;

                    if (DMUtil.atoi(sxBreakerSizeAsString) == DMUtil.atoi(sxWireAmpacityTemp))
                        sxBreakerAmpacityForGroundSize = sxWireAmpacityTemp;
                }
            }

            // The breaker key is read again after classification. It becomes the ground sizing key
            // unless method 4 has already set one.
            sxBreakerSizeAsString = Circuit.GetBreakerSizeAsString(es, infoCircuit, false, true, bStandardEquipment, ixSizingOption, ref bDisplayError);
            if (sxBreakerAmpacityForGroundSize == "")
                sxBreakerAmpacityForGroundSize = sxBreakerSizeAsString;

            // Only an automatic conductor takes the computed key here. Value keeps the stored key,
            // and None or Custom blank it below.
            if (iSizeConductor == iSizeConductorAutomatic)
                sxWireAmpacityActual = sxWireAmpacityTemp;

            // None and Custom both skip all table work, filling every output with empty or zero
            // values and N/A fill. Custom differs only in copying the stored free-text feeder into
            // all three callout strings.
            if (iSizeConductor == iSizeConductorNone)
            {
                sFeeder = "";
                sFeederCompact = "";
                sFeederHR = "";
                sConduitFill = "N/A";
                dConduitFill = 0;
                sConduitSize = "";
                sNeutral = "";
                sGround = "";
                bServiceGround = false;

                // this was added to ease finding the wire in a spreadsheet formula
                sWireSize = "";
                sxWireAmpacityActual = "";
                dConduitArea = 0;
                dConductorArea = 0;
                dNeutralArea = 0;
                dGroundArea = 0;
                iParallelRuns = 0;
                iNeutralCount = 0;
            }
            else if (iSizeConductor == iSizeConductorCustom)
            {
                sFeeder = infoCircuit.GetString("sCustomFeeder");
                sFeederCompact = sFeeder;
                sFeederHR = sFeeder;
                sConduitFill = "N/A";
                dConduitFill = 0;
                sConduitSize = "";
                sNeutral = "";
                sGround = "";
                bServiceGround = false;

                // this was added to ease finding the wire in a spreadsheet formula
                sWireSize = "";
                sxWireAmpacityActual = "";
                dConduitArea = 0;
                dConductorArea = 0;
                dNeutralArea = 0;
                dGroundArea = 0;
                iParallelRuns = 0;
                iNeutralCount = 0;
            }
            else
            {
                // With manual device sizing, the conductor follows the breaker key when one is
                // set. For example, a manual 30 A breaker gives a conductor sized for 30 A.
                if (bManual)
                {
                    if (sxBreakerSizeAsString != "")
                        sxWireAmpacityTemp = sxBreakerSizeAsString;
                }
                else if (bXFMR)
                { }

                // Reaching here means Automatic or Value. Automatic rereads the sizing option and
                // takes the computed key. Value keeps the stored key and falls back to the
                // computed one only when nothing is stored.
                if (iSizeConductor != iSizeConductorValue)
                {
                    ixSizingOption = infoCircuit.GetInt("iSizeConductorOption");
                    sxWireAmpacityActual = sxWireAmpacityTemp;
                }
                else
                {
                    if (sxWireAmpacityActual == "")
                        sxWireAmpacityActual = sxWireAmpacityTemp;
                }

                // Translates the stored neutral choice into the codes GetWireCallout expects; the
                // mapping is spelled out in GetWireCalloutComplete. A circuit with no neutral
                // conductors in Revit always gets None.
                int iSizeNeutral = infoCircuit.GetInt("iSizeNeutral");
                string sxWireSizeNeutral = infoCircuit.GetString("sxWireSizeNeutral");

                if (es.NeutralConductorsNumber == 0)
                    iSizeNeutral = iSizeNeutralNone;
                else
                {
                    if (iSizeNeutral == iSizeNeutralSameAsPhase)
                        iSizeNeutral = iSizeNeutralSameAsPhase;
                    else if (iSizeNeutral == iSizeNeutralDoublePhase)
                        iSizeNeutral = iSizeNeutralNone;
                    else if (iSizeNeutral == iSizeNeutralValue)
                        iSizeNeutral = iSizeNeutralDoublePhase;
                    else
                        iSizeNeutral = iSizeNeutralValue;
                }

                // Translates the stored ground choice using the same mapping as
                // GetWireCalloutComplete.
                int iSizeGround = infoCircuit.GetInt("iSizeGround");
                string sxWireSizeGround = infoCircuit.GetString("sxWireSizeGround");

                if (iSizeGround == iSizeGroundEquipment)
                    iSizeGround = iSizeGroundEquipment;
                else if (iSizeGround == iSizeGroundService)
                    iSizeGround = iSizeGroundNone;
                else if (iSizeGround == iSizeGroundAutomatic_familyDefault)
                    iSizeGround = iSizeGroundService;
                else if (iSizeGround == iSizeGroundAutomatic)
                    iSizeGround = iSizeGroundEquipment;
                else
                    iSizeGround = iSizeGroundValue;

                int iSizeConduit = infoCircuit.GetInt("iSizeConduit");
                string sxConduitSize = infoCircuit.GetString("sxConduitSize");
                if (iSizeConduit == iSizeConduitAutomatic)
                    iSizeConduit = iSizeConduitAutomatic;
                else if (iSizeConduit == iSizeConduitNone)
                    iSizeConduit = iSizeConduitNone;
                else
                    iSizeConduit = iSizeConduitValue;

                // With no base equipment the circuit counts as fed from a transformer. This flag
                // matters only to GetWireCallout's automatic-ground step.
                bool bFedFromXFMR = true;
                Autodesk.Revit.DB.FamilyInstance parent = es.BaseEquipment;
                if (parent != null)
                    bFedFromXFMR = DistributionEquipment.IsXFMR(parent);

                WireAmpacityConvertOptions convertOptions = new WireAmpacityConvertOptions();
                convertOptions.bDisplayAmbientTempError = bDisplayAmbientTempError;
                convertOptions.bStandardBranchCircuit = true;
                convertOptions.bStandardEquipment = bStandardEquipment;
                convertOptions.dAmbientTemp = infoCircuit.GetDouble("dAmbientTemp");
                convertOptions.iAmbientTemp = infoCircuit.GetInt("iAmbientTemp");
                convertOptions.bDoubleNeutral = (iSizeNeutral == iSizeNeutralDoublePhase || iSizeNeutral == iSizeNeutralDoublePhase_familyDefault);
                convertOptions.bUserSelectedConductor = iSizeConductor != iSizeConductorAutomatic;
                convertOptions.ixSizingOptionConductor = ixSizingOption;
                convertOptions.iPoles = es.PolesNumber;

                string sxConduitSizeReturn;
                string sWireCalloutErrors;
                // The error text from GetWireCallout is kept in a local and not returned.
                GetWireCallout(es.Document, GetCircuitCallout(es), out sFeeder, out sFeederCompact, out sFeederHR, tag, out iAmpacity, out sConduitFill, out dConduitFill, out sConduitSize, out sxConduitSizeReturn, out sWireSize, out sNeutral, out sGround, out sWireCalloutErrors, out bServiceGround, out dConduitArea, out dConductorArea, out dNeutralArea, out iNeutralCount, out dGroundArea, out iParallelRuns, sxBreakerAmpacityForGroundSize, ref sxWireAmpacityActual, sxWireAmpacityTemp, iSizeNeutral, sxWireSizeNeutral, iSizeGround, sxWireSizeGround, iSizeConduit, sxConduitSize, bIG, es.PolesNumber, bFedFromXFMR, convertOptions, ref bDisplayError);
            }
        }

        // These functions return the calculated ampacity values for the final wire values. Also sets up the feeder tags.
        public static void GetWireCalloutComplete(ElectricalSystem es, DMElementInfo infoCircuit, out string sFeeder, out string sFeederCompact, out string sFeederHR, FeederTagOptions tag, out int iAmpacity, out string sConduitFill, out double dConduitFill, out string sConduitSize, out string sWireSize, out string sxWireAmpacityActual, out string sNeutral, out string sGround, out bool bServiceGround, out bool bIG, out double dConduitArea, out double dConductorArea, out double dNeutralArea, out int iNeutralCount, out double dGroundArea, out int iParallelRuns, ref bool bDisplayError, ref bool bDisplayAmbientTempError)
        {
            // Unlike the Auto variant, this honours the stored conductor mode, so Value, None and
            // Custom circuits keep their stored choices. A sizing option is read only for
            // Automatic; the others pass -1, which means the project's active option.
            var iSizeConductor = infoCircuit.GetInt("iSizeConductor");
            var iSizeBreaker = infoCircuit.GetInt("iSizeBreaker");
            int ixSizingOption = -1;
            if (iSizeConductor == iSizeConductorAutomatic)
                ixSizingOption = infoCircuit.GetInt("iSizeConductorOption");

            // The stored key survives only for Value conductors; Automatic replaces it, and None
            // or Custom blank it.
            sxWireAmpacityActual = infoCircuit.GetString("sxWireAmpacityConductor");

            iAmpacity = 0;
            string sxWireAmpacityTemp;
            // Gives the same initial 125% estimate as the Auto variant: 16 A of apparent current
            // asks for a 20 A row.
            double bMCA = es.ApparentCurrent * 1.25;
            sxWireAmpacityTemp = WireAmpacity.GetSxWireAmpacityFromAmps(bMCA, es.Document, false, true, false, ixSizingOption, GetCircuitCallout(es), ref bDisplayError);

            // check panel schedule -- turn off automatic sizing if all devices are flagged as custom sizing or XFMR
            bool bStandardEquipment = false;
            bIG = false;
            bool bXFMR = false;
            bool bManual = false;

            EquipmentSizingInfo sizingInfo = new EquipmentSizingInfo();
            double dMaxFLA = 0;
            // Classifies devices exactly as in GetWireCalloutCompleteAuto: transformer and manual
            // flags, one standard baseline, and MCA or FLA totals merged only for matching methods
            // 0 or 1.
            foreach (FamilyInstance fi in Circuit.ElectricalSystem_Elements(es))
            {
                // IG
                DMElementInfo infoFamily = ElementInfo.GetFamilyInfo(fi);

                EquipmentSizingInfo tempSizingInfo = new EquipmentSizingInfo();
                tempSizingInfo.Get(fi);

                if (tempSizingInfo.iWireSizeMethod == 5)
                {
                    if (tempSizingInfo.iBreakerSizeMethod == 3 || tempSizingInfo.iBreakerSizeMethod == 4 || tempSizingInfo.iBreakerSizeMethod == 5)
                        bXFMR = true;
                    else
                        bManual = true;
                
                }
                else if (tempSizingInfo.iWireSizeMethod == 3)
                    bManual = true;
                else if (tempSizingInfo.iWireSizeMethod == 2)
                {
                    bXFMR = true;
                }
                else if (!bStandardEquipment)
                {
                    bStandardEquipment = true;
                    sizingInfo = tempSizingInfo;
                    dMaxFLA = tempSizingInfo.dFLA;
                }
                else if (sizingInfo.iWireSizeMethod == 0 && tempSizingInfo.iWireSizeMethod == 0)
                {
                    dMaxFLA = Math.Max(dMaxFLA, tempSizingInfo.dFLA);
                    sizingInfo.dMCA = sizingInfo.dMCA + tempSizingInfo.dMCA;
                    sizingInfo.dFLA = sizingInfo.dFLA + tempSizingInfo.dFLA;
                }
                else if (sizingInfo.iWireSizeMethod == 1 && tempSizingInfo.iWireSizeMethod == 1)
                {
                    dMaxFLA = Math.Max(dMaxFLA, tempSizingInfo.dFLA);
                    sizingInfo.dMCA = sizingInfo.dMCA + tempSizingInfo.dMCA;
                    sizingInfo.dFLA = sizingInfo.dFLA + tempSizingInfo.dFLA;
                }
                else if (sizingInfo.iWireSizeMethod == 4 && tempSizingInfo.iWireSizeMethod == 4)
                {
                    // Nothing here, handled later
                }
                else
                    bManual = true;


                if (!bIG)
                {
                    // if fi has an instance override use it; use fi.Symbol otherwise
                    bIG = Circuit.ResolveDeviceIG(ElementInfo.GetFamilyInstanceInfo(fi), fi, infoFamily);
                }
            }

            // if we're not sizing the breaker just set it to something
            string sxBreakerSizeAsString = Circuit.GetBreakerSizeAsString(es, infoCircuit, false, true, bStandardEquipment, ixSizingOption, ref bDisplayError);

            string sxBreakerAmpacityForGroundSize = "";
            if (bManual)
            { }
            else if (bXFMR)
            { }
            else
            {
                iSizeBreaker = 0;

                if (sizingInfo.iWireSizeMethod == 0)
                    sxWireAmpacityTemp = WireAmpacity.GetSxWireAmpacityFromAmps(sizingInfo.dMCA, es.Document, false, true, bStandardEquipment, ixSizingOption, GetCircuitCallout(es), ref bDisplayError);
                else if (sizingInfo.iWireSizeMethod == 1)
                    sxWireAmpacityTemp = WireAmpacity.GetSxWireAmpacityFromAmps(sizingInfo.dFLA + (dMaxFLA * 0.25), es.Document, false, true, bStandardEquipment, ixSizingOption, GetCircuitCallout(es), ref bDisplayError);
                else if (sizingInfo.iWireSizeMethod == 4)
                {
                    iSizeConductor = iSizeConductorValue;
                    sxWireAmpacityTemp = sizingInfo.sxWireSize;

                    // Method-4 sizes are stored as wire ampacity keys. A key missing from this
                    // project's table is read with DMUtil.atof and converted to the key
                    // GetSxWireAmpacityFromAmps returns for that current.
                    var tblWires = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(es.Document));
                    int ixWireAmpacity;
                    if (!tblWires.FieldIntExists("sxWireAmpacity", sxWireAmpacityTemp, out ixWireAmpacity))
                    {
                        // NEMA size must be coerced into a pre-existing wire ampacity if it doesn't exist in the current wire ampacity list.
                        sxWireAmpacityTemp = WireAmpacity.GetSxWireAmpacityFromAmps(DMUtil.atof(sxWireAmpacityTemp), es.Document, false, true, bStandardEquipment, ixSizingOption, GetCircuitCallout(es), ref bDisplayError);
                    }
                    // When the breaker key and the device key share the same DMUtil.atoi value,
                    // the device key becomes the ground sizing key, so the ground lookup uses the
                    // row the conductor actually came from.
                    if (DMUtil.atoi(sxBreakerSizeAsString) == DMUtil.atoi(sxWireAmpacityTemp))
                        sxBreakerAmpacityForGroundSize = sxWireAmpacityTemp;
                }
            }

            // The breaker key is read again after classification and fills the ground sizing key
            // when method 4 left it empty.
            sxBreakerSizeAsString = Circuit.GetBreakerSizeAsString(es, infoCircuit, false, true, bStandardEquipment, ixSizingOption, ref bDisplayError);
            if (sxBreakerAmpacityForGroundSize == "")
                sxBreakerAmpacityForGroundSize = sxBreakerSizeAsString;

            // An Automatic conductor takes the computed key. A Value conductor keeps its stored
            // key, which a method-4 device can also supply through the switch above.
            if (iSizeConductor == iSizeConductorAutomatic)
                sxWireAmpacityActual = sxWireAmpacityTemp;

            // None and Custom skip every table lookup. Custom copies its free-text feeder into all
            // three callouts, and both return N/A fill with zero areas and run counts.
            if (iSizeConductor == iSizeConductorNone)
            {
                sFeeder = "";
                sFeederCompact = "";
                sFeederHR = "";
                sConduitFill = "N/A";
                dConduitFill = 0;
                sConduitSize = "";
                sNeutral = "";
                sGround = "";
                bServiceGround = false;
                
                // this was added to ease finding the wire in a spreadsheet formula
                sWireSize = "";
                sxWireAmpacityActual = "";
                dConductorArea = 0;
                dConduitArea = 0;
                dNeutralArea = 0;
                dGroundArea = 0;
                iParallelRuns = 0;
                iNeutralCount = 0;
            }
            else if (iSizeConductor == iSizeConductorCustom)
            {
                sFeeder = infoCircuit.GetString("sCustomFeeder");
                sFeederCompact = sFeeder;
                sFeederHR = sFeeder;
                sConduitFill = "N/A";
                dConduitFill = 0;
                sConduitSize = "";
                sNeutral = "";
                sGround = "";
                bServiceGround = false;

                // this was added to ease finding the wire in a spreadsheet formula
                sWireSize = "";
                sxWireAmpacityActual = "";
                dConductorArea = 0;
                dConduitArea = 0;
                dNeutralArea = 0;
                dGroundArea = 0;
                iParallelRuns = 0;
                iNeutralCount = 0;
            }
            else
            {
                // In manual mode a non-empty breaker key replaces the computed conductor key.
                // Transformer mode keeps the computed key.
                if (bManual)
                {
                    if (sxBreakerSizeAsString != "")
                        sxWireAmpacityTemp = sxBreakerSizeAsString;
                }
                else if (bXFMR)
                { }

                // Automatic takes the computed key after rereading the sizing option. Value keeps
                // the stored key unless it is empty.
                if (iSizeConductor != iSizeConductorValue)
                {
                    ixSizingOption = infoCircuit.GetInt("iSizeConductorOption");
                    sxWireAmpacityActual = sxWireAmpacityTemp;
                }
                else
                {
                    if (sxWireAmpacityActual == "")
                        sxWireAmpacityActual = sxWireAmpacityTemp;
                }

                int iSizeNeutral = infoCircuit.GetInt("iSizeNeutral");
                string sxWireSizeNeutral = infoCircuit.GetString("sxWireSizeNeutral");

                if (es.NeutralConductorsNumber == 0)
                    iSizeNeutral = iSizeNeutralNone;
                else
                {
                    // Stored 0 stays SameAsPhase (0), 1 becomes None (2), 3 becomes DoublePhase
                    // (1), and any other stored value becomes Value (3). The stored numbering is a
                    // different scale from the constants, so changing either side needs this
                    // mapping updated.
                    if (iSizeNeutral == iSizeNeutralSameAsPhase)
                        iSizeNeutral = iSizeNeutralSameAsPhase;
                    else if (iSizeNeutral == iSizeNeutralDoublePhase)
                        iSizeNeutral = iSizeNeutralNone;
                    else if (iSizeNeutral == iSizeNeutralValue)
                        iSizeNeutral = iSizeNeutralDoublePhase;
                    else
                        iSizeNeutral = iSizeNeutralValue;
                }

                int iSizeGround = infoCircuit.GetInt("iSizeGround");
                string sxWireSizeGround = infoCircuit.GetString("sxWireSizeGround");

                // Stored 0 and 4 both become Equipment (0), 1 becomes None (2), 5 becomes Service
                // (1), and anything else becomes Value (3). As a result, GetWireCallout never
                // receives the Automatic code from this path.
                if (iSizeGround == iSizeGroundEquipment)
                    iSizeGround = iSizeGroundEquipment;
                else if (iSizeGround == iSizeGroundService)
                    iSizeGround = iSizeGroundNone;
                else if (iSizeGround == iSizeGroundAutomatic_familyDefault)
                    iSizeGround = iSizeGroundService;
                else if (iSizeGround == iSizeGroundAutomatic)
                    iSizeGround = iSizeGroundEquipment;
                else
                    iSizeGround = iSizeGroundValue;

                // Conduit codes pass through unchanged, except that any value other than Automatic
                // or None is treated as Value.
                int iSizeConduit = infoCircuit.GetInt("iSizeConduit");
                string sxConduitSize = infoCircuit.GetString("sxConduitSize");
                if (iSizeConduit == iSizeConduitAutomatic)
                    iSizeConduit = iSizeConduitAutomatic;
                else if (iSizeConduit == iSizeConduitNone)
                    iSizeConduit = iSizeConduitNone;
                else
                    iSizeConduit = iSizeConduitValue;

                bool bFedFromXFMR = true;
                Autodesk.Revit.DB.FamilyInstance parent = es.BaseEquipment;
                if (parent != null)
                    bFedFromXFMR = DistributionEquipment.IsXFMR(parent);

                // The options carry ambient settings to the derating step. bUserSelectedConductor
                // turns derating off for any conductor that is not Automatic. A double neutral
                // counts only when the neutral maps to one of the DoublePhase codes.
                WireAmpacityConvertOptions convertOptions = new WireAmpacityConvertOptions();
                convertOptions.bDisplayAmbientTempError = bDisplayAmbientTempError;
                convertOptions.bStandardBranchCircuit = true;
                convertOptions.bStandardEquipment = bStandardEquipment;
                convertOptions.dAmbientTemp = infoCircuit.GetDouble("dAmbientTemp");
                convertOptions.iAmbientTemp = infoCircuit.GetInt("iAmbientTemp");
                convertOptions.bDoubleNeutral = (iSizeNeutral == iSizeNeutralDoublePhase || iSizeNeutral == iSizeNeutralDoublePhase_familyDefault);
                convertOptions.bUserSelectedConductor = iSizeConductor != iSizeConductorAutomatic;
                convertOptions.ixSizingOptionConductor = ixSizingOption;
                convertOptions.iPoles = es.PolesNumber;

                string sxConduitSizeReturn;
                // GetWireCallout may replace sxWireAmpacityActual by ref when ambient derating
                // raises the conductor, so the caller sees the raised key. The error text output
                // is discarded.
                GetWireCallout(es.Document, GetCircuitCallout(es), out sFeeder, out sFeederCompact, out sFeederHR, tag, out iAmpacity, out sConduitFill, out dConduitFill, out sConduitSize, out sxConduitSizeReturn, out sWireSize, out sNeutral, out sGround, out _, out bServiceGround, out dConduitArea, out dConductorArea, out dNeutralArea, out iNeutralCount, out dGroundArea, out iParallelRuns, sxBreakerAmpacityForGroundSize, ref sxWireAmpacityActual, sxWireAmpacityTemp, iSizeNeutral, sxWireSizeNeutral, iSizeGround, sxWireSizeGround, iSizeConduit, sxConduitSize, bIG, es.PolesNumber, bFedFromXFMR, convertOptions, ref bDisplayError);
            }
        }

        // Produces the final calculated ampacity values including evaluating phase conductor parallel runs.
        public static void GetWireCallout(Document doc, string sErrorOn, out string sFeeder, out string sFeederCompact, out string sFeederHR, FeederTagOptions tagOptions, out int iAmpacityWire, out string sConduitFill, out double dConduitFill, out string sConduitSize, out string sxConduitSizeReturn, out string sWireSize, out string sNeutral, out string sGround, out string sxWireSizeGroundOutput, out bool bServiceGround, out double dConduitArea, out double dConductorArea, out double dNeutralArea, out int iNeutralCount, out double dGroundArea, out int iParallelRuns, string sxBreakerAmpacityForGroundSize, ref string sxWireAmpacityActual, string sxWireAmpacityAutomatic, int iSizeNeutral, string sxWireSizeNeutral, int iSizeGround, string sxWireSizeGround, int iSizeConduit, string sxConduitSize, bool bIG, int iPhases, bool bFedFromXFMR, WireAmpacityConvertOptions convertOptions, ref bool bDisplayError)
        {
            // Every output is preset, so a field that no later step replaces still holds a defined
            // value. The callout and fill texts remain Error until a table result replaces them.
            sFeeder = "Error";
            sFeederCompact = "Error";
            sFeederHR = "Error";
            sConduitFill = "Error";
            dConduitFill = 0;
            sWireSize = "";
            sNeutral = "";
            sGround = "";
            sxWireSizeGroundOutput = "";
            bServiceGround = false;
            sConduitSize = "";
            dConduitArea = 0;
            dConductorArea = 0;
            dNeutralArea = 0;
            dGroundArea = 0;
            iParallelRuns = 0;
            iNeutralCount = 0;
            iAmpacityWire = 0;

            // sxConduitSizeReturn is assigned only in this sentinel branch and after conduit
            // sizing, which is why it has no preset above.
            if (sxWireAmpacityActual == sFeederConductorNone)
            {
                sFeeder = "N/A";
                sFeederCompact = "N/A";
                sFeederHR = "N/A";
                sConduitFill = "N/A";
                sxConduitSizeReturn = "";
            }
            else
            {
                var infoDoc = ElementInfo.GetDocumentInfo(doc);

                // Open the wire ampacity table
                var schWires = ElectricalSchemas.GetWireAmpacitySchema();
                var tblWires = new DMTable(schWires, ElementInfo.GetDocumentDataStorage(doc));

                var schWireSizes = ElectricalSchemas.GetWireSizeSchema();
                var tblWireSizes = new DMTable(schWireSizes, ElementInfo.GetDocumentDataStorage(doc));

                // A missing key is reported once against sErrorOn through bDisplayError. The phase
                // row found here supplies the wire size, ampacity, parallel run count and conduit
                // group.
                int ixWireAmpacity = tblWires.GetFieldInt("sxWireAmpacity", sxWireAmpacityActual, sErrorOn, ref bDisplayError);

                // Ground conductor must be based sized from breaker, not ampacity of wires sized bigger or smaller for ampacity code.
                int ixGroundAmpacity;
                // Sizes the ground from the breaker row when a breaker key is given, and from the
                // conductor's own row otherwise.
                if (sxBreakerAmpacityForGroundSize != "")
                {
                    ixGroundAmpacity = tblWires.GetFieldInt("sxWireAmpacity", sxBreakerAmpacityForGroundSize, sErrorOn, ref bDisplayError);
                }
                else
                {
                    ixGroundAmpacity = ixWireAmpacity;
                }
                int iAmpacity = tblWires.GetFieldInt("iAmpacity", ixGroundAmpacity);

                iParallelRuns = tblWires.GetFieldInt("iParallelRuns", ixWireAmpacity);

                // bump wires if necessary for ambient
                if (!convertOptions.bUserSelectedConductor)
                {
                    // Derating applies only to automatically chosen conductors.
                    // getAmbientTempWireSize may move ixWireAmpacity to a larger row; when it
                    // does, the actual key and parallel run count are refreshed from that row, and
                    // the new key reaches the caller through the ref parameter. On failure the
                    // index rests on the largest allowed row the search tried.
                    var ixOldAmpacity = ixWireAmpacity;
                    if (!getAmbientTempWireSize(doc, tblWires.GetFieldInt("iAmpacity", ixWireAmpacity), convertOptions, ref ixWireAmpacity))
                    {
                        if (convertOptions.bDisplayAmbientTempError)
                        {
                            var sError = "No wire ampacity found for this temperature. Wires will be set to the largest in the project.";
                            DMUtil.MessageBox(sError);
                        }
                    }

                    if (ixOldAmpacity != ixWireAmpacity)
                    {
                        sxWireAmpacityActual = tblWires.GetStringKeyFromInt("sxWireAmpacity", ixWireAmpacity);
                        iParallelRuns = tblWires.GetFieldInt("iParallelRuns", ixWireAmpacity);
                    }
                }

                // Resolves Automatic ground before the per-kind branches below: Service when fed
                // from a transformer, Equipment otherwise.
                if (iSizeGround == iSizeGroundAutomatic || iSizeGround == iSizeGroundAutomatic_familyDefault)
                {
                    if (bFedFromXFMR)
                        iSizeGround = iSizeGroundService;
                    else
                        iSizeGround = iSizeGroundEquipment;
                }

                if (iSizeGround == iSizeGroundNone || iSizeGround == iSizeGroundNone_familyDefault)
                {
                    sxWireSizeGround = "";
                }
                else if (iSizeGround == iSizeGroundEquipment || iSizeGround == iSizeGroundEquipment_familyDefault)
                {
                    // Equipment ground starts from the breaker row's sxWireSizeEquGround. If that
                    // is None, the phase row's value is used instead. Otherwise the phase row's
                    // own equipment ground is checked, and None there removes the ground entirely.
                    if (sxBreakerAmpacityForGroundSize != null && sxBreakerAmpacityForGroundSize != "")
                    {
                        sxWireSizeGround = tblWires.GetFieldString("sxWireSizeEquGround", tblWires.GetFieldInt("sxWireAmpacity", sxBreakerAmpacityForGroundSize, sErrorOn, ref bDisplayError));
                        if (sxWireSizeGround == "None")
                        {
                            // the breaker size has no equipment ground, so use the one of the phase wires
                            sxWireSizeGround = tblWires.GetFieldString("sxWireSizeEquGround", tblWires.GetFieldInt("sxWireAmpacity", sxWireAmpacityActual, sErrorOn, ref bDisplayError));
                        }
                        else
                        {
                            string wireSizeTemp = tblWires.GetFieldString("sxWireSizeEquGround", tblWires.GetFieldInt("sxWireAmpacity", sxWireAmpacityActual, sErrorOn, ref bDisplayError));

                            if (wireSizeTemp != "None")
                            {
                                // gotta make sure that the ground conductor is the same type
                                int ixWireSize = tblWireSizes.GetFieldInt("sxWireSize", wireSizeTemp, sErrorOn, ref bDisplayError);
                                // Takes the wire-size group of the phase row's ground size. Every
                                // replacement ground chosen below must belong to the same group in
                                // the wire size table's group map.
                                string group = tblWireSizes.GetFieldString("sxWireSizeGroup", ixWireSize);
                                var groupMap = tblWireSizes.table.Get<IDictionary<int, string>>(tblWireSizes.schema.GetField("sxWireSizeGroup"));

                                // When the actual key differs from the automatic one, because of a
                                // stored choice or an ambient bump, the ground is reconsidered
                                // against the total copper area of both rows.
                                if (sxWireAmpacityActual != sxWireAmpacityAutomatic)
                                {
                                    // bump wires if necessary for ampacity code conductor size
                                    int ixAmpacity = tblWires.GetFieldInt("sxWireAmpacity", sxWireAmpacityActual, sErrorOn, ref bDisplayError);
                                    string sxWireSize = tblWires.GetFieldString("sxWireSize", ixAmpacity);
                                    int iAmpacityFor90C = tblWires.GetFieldInt("iAmpacity", ixAmpacity);
                                    int ixWireSizero = 0;

                                    ixWireSizero = tblWireSizes.GetFieldInt("sxWireSize", sxWireSize, sErrorOn, ref bDisplayError);

                                    // A row's total phase area is one conductor's dAreaConductor
                                    // multiplied by the row's parallel runs.
                                    double dArea = tblWireSizes.GetFieldDouble("dAreaConductor", ixWireSizero) * tblWires.GetFieldInt("iParallelRuns", ixAmpacity);

                                    int ixSizeAmpAuto = tblWires.GetFieldInt("sxWireAmpacity", sxWireAmpacityAutomatic, sErrorOn, ref bDisplayError);
                                    string sxSizeAmpAuto = tblWires.GetFieldString("sxWireSize", ixSizeAmpAuto);
                                    int iAmpacityAutoFor90C = tblWires.GetFieldInt("iAmpacity", ixSizeAmpAuto);

                                    int ixSizeAmpAutoZero = tblWireSizes.GetFieldInt("sxWireSize", sxSizeAmpAuto, sErrorOn, ref bDisplayError);

                                    double dArea2 = tblWireSizes.GetFieldDouble("dAreaConductor", ixSizeAmpAutoZero) * tblWires.GetFieldInt("iParallelRuns", ixSizeAmpAuto);

                                    // Only a conductor rated above the automatic one scales the
                                    // ground up, by the ratio of total areas. Example: 2 runs of
                                    // 0.2 against 1 automatic run of 0.2 gives a ratio of 2, so a
                                    // ground of area 0.05 needs at least 0.1, and the smallest
                                    // same-group size of at least 0.1 is chosen.
                                    if (dArea2 != 0 && iAmpacityFor90C > iAmpacityAutoFor90C)
                                    {
                                        // dArea -> selected conductors
                                        // dArea2 -> automatically sized conductors

                                        // get the ratio between the conductors
                                        // grounding conductor = ratio * automatic grounding conductor

                                        double dRelationshipAcrossParallels = dArea / dArea2;
                                        if (dRelationshipAcrossParallels > 1)
                                        {
                                            int ixGroundEquipmentConductor = tblWireSizes.GetFieldInt("sxWireSize", sxWireSizeGround, sErrorOn, ref bDisplayError);
                                            double area3 = tblWireSizes.GetFieldDouble("dAreaConductor", ixGroundEquipmentConductor) * dRelationshipAcrossParallels;

                                            // find the smallest equipment ground in excess of the scaled area
                                            double dMinArea = 0;
                                            bool bFound = false;

                                            // find the maximum equipment ground in the wire group
                                            int ixMaxBedded = 0;
                                            double dMaxArea = 0;
                                            // One pass over the group map tracks both the smallest
                                            // size that meets the scaled area and the largest size
                                            // in the group.
                                            foreach (var kv in groupMap)
                                            {
                                                if (kv.Value == group)
                                                {
                                                    double area4 = tblWireSizes.GetFieldDouble("dAreaConductor", kv.Key);
                                                    if (area4 >= area3 && (dMinArea == 0 || dMinArea > area4))
                                                    {
                                                        dMinArea = area4;
                                                        ixGroundEquipmentConductor = kv.Key;
                                                        bFound = true;
                                                    }
                                                    if (dMaxArea == 0 || area4 >= dMaxArea)
                                                    {
                                                        dMaxArea = area4;
                                                        ixMaxBedded = kv.Key;
                                                    }
                                                }
                                            }

                                            if (!bFound)
                                            {
                                                ixGroundEquipmentConductor = ixMaxBedded;
                                            }
                                            else
                                            {
                                                // A found row index is turned back into its wire
                                                // size key by scanning the sxWireSize key-to-index
                                                // map for that index.
                                                var wiresMap = tblWireSizes.table.Get<IDictionary<string, int>>(tblWireSizes.schema.GetField("sxWireSize"));
                                                foreach (var kv in wiresMap)
                                                {
                                                    if (kv.Value == ixGroundEquipmentConductor)
                                                    {
                                                        sxWireSizeGround = kv.Key;
                                                        break;
                                                    }
                                                }
                                            }

                                        }

                                    }
                                    else if (iAmpacityFor90C == iAmpacityAutoFor90C)
                                    {
                                        // ampacity not bumped, use automatic ground
                                        sxWireSizeGround = wireSizeTemp;
                                    }
                                    else
                                    {
                                        // A conductor rated below the automatic one keeps the
                                        // breaker row's equipment ground.
                                        sxWireSizeGround = tblWires.GetFieldString("sxWireSizeEquGround", tblWires.GetFieldInt("sxWireAmpacity", sxBreakerAmpacityForGroundSize, sErrorOn, ref bDisplayError));
                                    }
                                }

                                // Caps the ground at the total phase area, which is one phase
                                // conductor times the parallel runs. An oversized ground is
                                // replaced by the largest same-group size not exceeding that area,
                                // or by the phase size when none is small enough. Example: 2 runs
                                // × 0.1 = 0.2, so a ground of 0.25 becomes the largest group size
                                // at or below 0.2.
                                string sxWireSizeZero = tblWires.GetFieldString("sxWireSize", ixWireAmpacity);
                                double dArea5G = tblWireSizes.GetFieldDouble("dAreaConductor", tblWireSizes.GetFieldInt("sxWireSize", sxWireSizeGround, sErrorOn, ref bDisplayError));
                                double dArea6P = tblWireSizes.GetFieldDouble("dAreaConductor", tblWireSizes.GetFieldInt("sxWireSize", sxWireSizeZero, sErrorOn, ref bDisplayError)) * iParallelRuns;

                                // limit the ground to be no larger than the phase conductors in area
                                if (dArea5G > 0 && dArea6P > 0 && dArea5G > dArea6P)
                                {
                                    int ixMax = 0;
                                    double dMax = 0;
                                    bool bFound = false;
                                    foreach (var kv in groupMap)
                                    {
                                        if (kv.Value == group)
                                        {
                                            double area = tblWireSizes.GetFieldDouble("dAreaConductor", kv.Key);
                                            if (area <= dArea6P && dMax < area)
                                            {
                                                dMax = area;
                                                ixMax = kv.Key;
                                                bFound = true;
                                            }
                                        }
                                    }

                                    if (!bFound)
                                    {
                                        sxWireSizeGround = sxWireSizeZero;
                                    }
                                    else
                                    {
                                        var wiresMap = tblWireSizes.table.Get<IDictionary<string, int>>(tblWireSizes.schema.GetField("sxWireSize"));
                                        foreach (var kv in wiresMap)
                                        {
                                            if (kv.Value == ixMax)
                                            {
                                                sxWireSizeGround = kv.Key;
                                                break;
                                            }
                                        }
                                    }

                                }
                            }
                            else
                            {
                                // gotta set the ground to none
                                iSizeGround = iSizeGroundNone;
                                sxWireSizeGround = "";
                            }
                        }
                    }
                    else
                    {
                        // An Equipment ground with no breaker key reads the conductor row
                        // directly, skipping the scaling and the cap.
                        sxWireSizeGround = tblWires.GetFieldString("sxWireSizeEquGround", ixWireAmpacity);
                    }
                }
                else if (iSizeGround == iSizeGroundService || iSizeGround == iSizeGroundService_familyDefault)
                {
                    // Service ground comes from the conductor row's sxWireSizeSvcGround and marks
                    // the feeder tag as a service ground.
                    bServiceGround = true;
                    sxWireSizeGround = tblWires.GetFieldString("sxWireSizeSvcGround", ixWireAmpacity);
                }
                else if (iSizeGround == iSizeGroundValue || iSizeGround == iSizeGroundValue_familyDefault)
                {
                    // do not do anything here
                }
                else
                    sxWireSizeGround = "";

                // A table value of None from any branch means the circuit has no ground conductor.
                if (sxWireSizeGround == "None")
                {
                    iSizeGround = iSizeGroundNone;
                    sxWireSizeGround = "";
                }

                // isolated ground
                string sxWireSizeIsolatedGround = "";
                // Any isolated ground takes the same size as the resolved ground, so a circuit
                // with no ground has no isolated ground either.
                if (bIG)
                    sxWireSizeIsolatedGround = sxWireSizeGround;

                // The reported ampacity comes from the phase row after any derating bump, not from
                // the ground row.
                iAmpacityWire = tblWires.GetFieldInt("iAmpacity", ixWireAmpacity);

                string sWireSizeLocal = tblWires.GetFieldString("sxWireSize", ixWireAmpacity);
                sWireSize = sWireSizeLocal;

                // Neutral count follows the code: None 0, SameAsPhase 1, DoublePhase 2, Value 1 at
                // the stored size. SameAsPhase and DoublePhase take the phase wire size.
                if (iSizeNeutral == iSizeNeutralNone || iSizeNeutral == iSizeNeutralNone_familyDefault)
                {
                    sxWireSizeNeutral = "";
                    iNeutralCount = 0;
                }
                else if (iSizeNeutral == iSizeNeutralSameAsPhase || iSizeNeutral == iSizeNeutralSameAsPhase_familyDefault)
                {
                    sxWireSizeNeutral = sWireSizeLocal;
                    iNeutralCount = 1;
                }
                else if (iSizeNeutral == iSizeNeutralDoublePhase || iSizeNeutral == iSizeNeutralDoublePhase_familyDefault)
                {
                    sxWireSizeNeutral = sWireSizeLocal;
                    iNeutralCount = 2;
                }
                else if (iSizeNeutral == iSizeNeutralValue || iSizeNeutral == iSizeNeutralValue_familyDefault)
                {
                    // do not do anything here
                    iNeutralCount = 1;
                }
                else
                {
                    sxWireSizeNeutral = "";
                    iNeutralCount = 0;
                }

                // assemble conductors into callout
                double dPhaseArea = 0;
                string sWireCallout = "";
                string sWireCompact = "";
                string sWireName = "";

                double dNeutralCalloutArea = 0;
                string sNeutralCallout = "";
                string sNeutralCompact = "";
                string sNeutralName = "";

                // Neutrals get their own callout when the document's bNeutralSeparate is on
                // (default true) or the neutral size differs from the phase size. Otherwise phases
                // and neutrals share one count; for example, 3 phases plus 1 neutral of the same
                // size give 4.
                if (infoDoc.GetBool("bNeutralSeparate", true) || sWireSizeLocal != sxWireSizeNeutral)
                {
                    if (sWireSizeLocal != "")
                    {
                        int ixCompareWireSize = tblWireSizes.GetFieldInt("sxWireSize", sWireSizeLocal, sErrorOn, ref bDisplayError);
                        dConductorArea = tblWireSizes.GetFieldArea("dArea", ixCompareWireSize);

                        // dConductorArea is a single conductor's area. dPhaseArea multiplies it by
                        // the phase count for the fill total; parallel runs are not counted in
                        // fill.
                        dPhaseArea = iPhases * tblWireSizes.GetFieldArea("dArea", ixCompareWireSize);
                        sWireName = tblWireSizes.GetFieldString("sName", ixCompareWireSize);
                        sWireCallout = sWireName;

                        // The count is joined with a hyphen only when the size name starts with a
                        // digit, which keeps the two numbers apart: a name 500 becomes 3-500,
                        // while #12 becomes 3#12.
                        if (sWireCallout != "" && Char.IsDigit(sWireCallout[0]))
                            sWireCallout = iPhases.ToString() + "-" + sWireCallout;
                        else
                            sWireCallout = iPhases.ToString() + sWireCallout;
                    }

                    if (sxWireSizeNeutral != "")
                    {
                        int ixNeutralWireSize = tblWireSizes.GetFieldInt("sxWireSize", sxWireSizeNeutral, sErrorOn, ref bDisplayError);
                        dNeutralArea = tblWireSizes.GetFieldArea("dArea", ixNeutralWireSize);

                        dNeutralCalloutArea = iNeutralCount * tblWireSizes.GetFieldArea("dArea", ixNeutralWireSize);
                        sNeutralName = tblWireSizes.GetFieldString("sName", ixNeutralWireSize);
                        sNeutralCallout = sNeutralName;

                        // A name that does not end in a digit gets a space before the label. The
                        // label comes from sNeutralWireLabel, default N, so #12 becomes #12N, and
                        // with two neutrals 2#12N. The full callout is prefixed with a comma and
                        // space, the compact one with a bare comma.
                        if (sNeutralCallout != "" && !Char.IsDigit(sNeutralCallout[sNeutralCallout.Length - 1]))
                            sNeutralCallout = sNeutralCallout + " ";
                        sNeutral = tblWireSizes.GetFieldString("sName", ixNeutralWireSize);

                        if (iNeutralCount == 2)
                        {
                            if (sNeutralCallout != "" && Char.IsDigit(sNeutralCallout[0]))
                                sNeutralCallout = "2-" + sNeutralCallout;
                            else
                                sNeutralCallout = "2" + sNeutralCallout;
                        }

                        sNeutralCallout = sNeutralCallout + infoDoc.GetString("sNeutralWireLabel", "N");
                        sNeutralCompact = "," + sNeutralCallout;
                        sNeutralCallout = ", " + sNeutralCallout;
                    }
                }
                else
                {
                    if (sWireSizeLocal != "")
                    {
                        int ixCompareWireSize = tblWireSizes.GetFieldInt("sxWireSize", sWireSizeLocal, sErrorOn, ref bDisplayError);
                        dConductorArea = tblWireSizes.GetFieldArea("dArea", ixCompareWireSize);
                        dNeutralArea = dConductorArea;

                        int iConductorCount = iPhases + iNeutralCount;
                        dPhaseArea = iConductorCount * tblWireSizes.GetFieldArea("dArea", ixCompareWireSize);
                        sWireName = tblWireSizes.GetFieldString("sName", ixCompareWireSize);

                        sWireCallout = sWireName;
                        sNeutralName = sWireName;
                        sNeutral = sWireName;

                        if (sWireCallout != "" && Char.IsDigit(sWireCallout[0]))
                            sWireCallout = iConductorCount.ToString() + "-" + sWireCallout;
                        else
                            sWireCallout = iConductorCount.ToString() + sWireCallout;
                    }
                }

                // assemble ground conductor into callout
                double dGroundCalloutArea = 0;
                string sGroundCallout = "";
                string sGroundCompact = "";
                string sGroundName = "";
                sxWireSizeGroundOutput = sxWireSizeGround;
                // The ground follows the neutral pattern with sGroundWireLabel, default G, so #12
                // becomes #12G. dGroundArea reports a single ground conductor.
                if (sxWireSizeGround != "")
                {
                    int ixWireSizeGround = tblWireSizes.GetFieldInt("sxWireSize", sxWireSizeGround, sErrorOn, ref bDisplayError);
                    dGroundCalloutArea = tblWireSizes.GetFieldArea("dArea", ixWireSizeGround);
                    dGroundArea = dGroundCalloutArea;

                    sGroundName = tblWireSizes.GetFieldString("sName", ixWireSizeGround);
                    sGroundCallout = sGroundName;
                    sGround = tblWireSizes.GetFieldString("sName", ixWireSizeGround);

                    if (sGroundCallout != "" && !Char.IsDigit(sGroundCallout[sGroundCallout.Length - 1]))
                        sGroundCallout = sGroundCallout + " ";
                    sGroundCallout = sGroundCallout + infoDoc.GetString("sGroundWireLabel", "G");
                    sGroundCompact = "," + sGroundCallout;
                    sGroundCallout = ", " + sGroundCallout;
                }

                // isolated ground
                double dIsolatedGroundCalloutArea = 0;
                string sIsolatedGroundCallout = "";
                string sIsolatedGroundCompact = "";
                string sIsolatedGroundName = "";

                // The isolated ground uses the same pattern with sGroundIsoWireLabel, default IG.
                if (sxWireSizeIsolatedGround != "")
                {
                    int ixWireSizeIsolatedGround = tblWireSizes.GetFieldInt("sxWireSize", sxWireSizeIsolatedGround, sErrorOn, ref bDisplayError);
                    dIsolatedGroundCalloutArea = tblWireSizes.GetFieldArea("dArea", ixWireSizeIsolatedGround);
                    sIsolatedGroundName = tblWireSizes.GetFieldString("sName", ixWireSizeIsolatedGround);

                    sIsolatedGroundCallout = sIsolatedGroundName;

                    if (sIsolatedGroundCallout != "" && !Char.IsDigit(sIsolatedGroundCallout[sIsolatedGroundCallout.Length - 1]))
                        sIsolatedGroundCallout = sIsolatedGroundCallout + " ";
                    sIsolatedGroundCallout = sIsolatedGroundCallout + infoDoc.GetString("sGroundIsoWireLabel", "IG");
                    sIsolatedGroundCompact = "," + sIsolatedGroundCallout;
                    sIsolatedGroundCallout = ", " + sIsolatedGroundCallout;
                }

                // Fill area counts the phases (or the shared phase-and-neutral count), the
                // neutrals, one ground and one isolated ground, each at a single conductor's area.
                double dConduitAreaCallout = dPhaseArea + dNeutralCalloutArea + dGroundCalloutArea + dIsolatedGroundCalloutArea;

                // parse in conduit information
                if (iSizeConduit == iSizeConduitNone)
                    sxConduitSize = "";
                else if (iSizeConduit == iSizeConduitValue)
                {
                    // do not do anything
                }
                else if (iSizeConduit == iSizeConduitAutomatic)
                {
                    // Automatic conduit sizing searches the phase row's conduit group for a size
                    // that fits 2.5 times the total conductor area.
                    sxConduitSize = ConduitSize.GetSxConduitSizeFromArea(tblWires.GetFieldString("sxConduitSizeGroup", ixWireAmpacity), dConduitAreaCallout * 2.5, doc, ref bDisplayError);
                }
                else
                    sxConduitSize = "";

                // feed back conduit size if hidden from callout - like on load selection page
                sxConduitSizeReturn = sxConduitSize;

                string sConduitNameTemp = "";
                string sConduitNameActual = "";
                if (sxConduitSize != "")
                {
                    DMTable tblConduits = new DMTable(ElectricalSchemas.GetConduitSizeSchema(), ElementInfo.GetDocumentDataStorage(doc));
                    int ixConduitSize = tblConduits.GetFieldInt("sxConduitSize", sxConduitSize, sErrorOn, ref bDisplayError);
                    dConduitArea = tblConduits.GetFieldArea("dArea", ixConduitSize);

                    // Fill is total conductor area over conduit area, shown as a whole-number
                    // percentage; for example, 0.3 in a conduit of area 1.0 shows as 30 percent. A
                    // conduit row with zero area leaves the fill at 0 and the text at Error.
                    if (dConduitArea != 0)
                    {
                        dConduitFill = dConduitAreaCallout / dConduitArea;
                        sConduitFill = dConduitFill.ToString("P0");
                    }

                    sConduitNameTemp = tblConduits.GetFieldString("sName", ixConduitSize);
                    sConduitSize = sConduitNameTemp;
                }
                else
                    sConduitFill = "N/A";

                // Callout order depends on iConduitLocation. Code 0 puts parallel runs, the
                // conduit name, then the conductors; any other value puts the conduit last.
                // Example with code 0 and 2 runs: (2), the conduit name, then ", 3#12, #12N,
                // #12G".
                string sParallelRuns = ParallelRunsString(infoDoc, iParallelRuns);
                
                if (infoDoc.GetInt("iConduitLocation", 0) == 0)
                {
                    if (sxConduitSize != "")
                    {
                        sWireCompact = "," + sWireCallout;
                        sWireCallout = ", " + sWireCallout;
                    }
                    else
                    {
                        // Without a conduit the wire callout leads, and a leading space is trimmed
                        // if present.
                        if (sWireCallout != "" && sWireCallout[0] == ' ')
                            sWireCallout = sWireCallout.Substring(1);
                        sWireCompact = sWireCallout;
                    }

                    sFeeder = sParallelRuns + sConduitNameTemp + sWireCallout + sNeutralCallout + sGroundCallout + sIsolatedGroundCallout;
                    sFeederCompact = sParallelRuns + sConduitNameTemp + sWireCompact + sNeutralCompact + sGroundCompact + sIsolatedGroundCompact;
                }
                else
                {
                    if (sxConduitSize != "")
                    {
                        sConduitNameActual = "," + sConduitNameTemp;
                        sConduitNameTemp = ", " + sConduitNameTemp;
                    }
                    sFeeder = sParallelRuns + sWireCallout + sNeutralCallout + sGroundCallout + sIsolatedGroundCallout + sConduitNameTemp;
                    sFeederCompact = sParallelRuns + sWireCallout + sNeutralCompact + sGroundCompact + sIsolatedGroundCompact + sConduitNameActual;
                }

                // The homerun text is derived from the compact callout and the conductor names, so
                // GetFeederHR can blank it for plain #12 circuits.
                sFeederHR = Circuit.GetFeederHR(sFeederCompact, infoDoc.GetInt("iHomerunCallout", 1), sWireName, sNeutralName, sGroundName, sIsolatedGroundName, iPhases);

                // The tag is rebuilt only when there is none or its FeederTagModel.GetSx key
                // (ampacity, feeder text and service-ground flag) differs. Repeated calls for the
                // same feeder therefore reuse the existing tag.
                if (!String.IsNullOrEmpty(sFeeder) && tagOptions != null)
                {
                    if (tagOptions.Tag == null || !tagOptions.Tag.GetSx().Equals(FeederTagModel.GetSx(iAmpacityWire, sFeeder, bServiceGround)))
                    {
                        tagOptions.Tag = new FeederTagModel()
                        {
                            Ampacity = iAmpacityWire,
                            FeederDescription = sFeeder,
                            ServiceGround = bServiceGround,
                            IsoGround = !string.IsNullOrEmpty(sxWireSizeIsolatedGround),
                            Phases = iPhases,
                            NeutralSeparate = infoDoc.GetBool("bNeutralSeparate", true),
                            NeutralWires = iNeutralCount,
                            SxNeutralWireSize = sxWireSizeNeutral,
                            SxGroundWireSize = sxWireSizeGround,
                            IxFeederTagGroup = tagOptions.IxFeederTagGroup
                        };

                        // before looking up our taglist we need to ensure that our index has been updated for Homerun callouts
                        string sFeederId = "";
                        int ixFeederTagGroup = -1;
                        // With ForceAutoCreate, the new tag is matched against the options' tag
                        // list by ToString text; otherwise DmFeederTags.QuickFind searches. A
                        // found id and group are copied onto the tag; with no id,
                        // DmFeederTags.Create supplies a new tag.
                        if (tagOptions.ForceAutoCreate)
                        {
                            if (tagOptions.TagList != null && tagOptions.TagList.Tags.Count > 0)
                            {
                                FeederTagModel newTag = null;

                                newTag = tagOptions.TagList.Tags.FirstOrDefault(a => a.ToString() == tagOptions.Tag.ToString());

                                if (newTag != null)
                                {
                                    tagOptions.Tag = newTag;
                                    sFeederId = newTag.FeederId;
                                    ixFeederTagGroup = newTag.IxFeederTagGroup;
                                }
                            }
                        }
                        else
                            DmFeederTags.QuickFind(tagOptions, out sFeederId, out ixFeederTagGroup);

                        if (!String.IsNullOrEmpty(sFeederId))
                        {
                            tagOptions.Tag.FeederId = sFeederId;
                            tagOptions.Tag.IxFeederTagGroup = ixFeederTagGroup;
                        }
                        else
                            tagOptions.Tag = DmFeederTags.Create(tagOptions);
                    }
                }
            }
        }

        public static bool getAmbientTempWireSize(Document doc, int iWireAmpacity, WireAmpacityConvertOptions convertOptions, ref int ixWireAmpacity)
        {
            // Returns true when no change is needed or a fitting row is found, leaving
            // ixWireAmpacity on that row. The default ambient setting reads the document
            // temperature instead of the circuit's own.
            double dAmbientTemp = convertOptions.dAmbientTemp;
            if (convertOptions.iAmbientTemp == iAmbientTempDefault)
            {
                var infoDoc = ElementInfo.GetDocumentInfo(doc);
                dAmbientTemp = infoDoc.GetDouble("dAmbientTemperature");
            }

            double dCorrectionFactor = 1;
            // A double neutral on a three-pole circuit adds a 0.8 factor. At 30 degrees with no
            // such factor, nothing needs changing and the index is returned untouched.
            if (convertOptions.bDoubleNeutral && convertOptions.iPoles == 3)
                dCorrectionFactor = 0.8;

            if (dAmbientTemp == 30 && dCorrectionFactor == 1)
                return true;

            DMTable tablWireSizingOption = new DMTable(ElectricalSchemas.GetSizingOptionSchema(), ElementInfo.GetDocumentDataStorage(doc));
            int ixWireSizingOption = convertOptions.ixSizingOptionConductor;

            // A negative sizing option means the project's active sizing option.
            if (ixWireSizingOption < 0)
                ixWireSizingOption = tablWireSizingOption.GetFieldInt("ixSizingOptionActive");

            var tableStandards = new DMTable(ElectricalSchemas.GetSizingOptionStandardSchema(), ElementInfo.GetDocumentDataStorage(doc));
            var ixWireSizingOptionMap = tableStandards.GetMapInt("ixWireSizingOption");
            var sxWireAmpacityMap = tableStandards.GetMapString("sxWireAmpacity");

            // wire ampacities allowed by the sizing option
            Dictionary<string, bool> secundary = new Dictionary<string, bool>();

            // The candidate set holds the ampacity keys that the sizing option marks standard for
            // feeders, equipment or branch circuits, checking the option flags in that order.
            var bStandard = tableStandards.GetMapBool("bStandardFeeder");
            if (convertOptions.bStandardFeeder)
                bStandard = tableStandards.GetMapBool("bStandardFeeder");
            else if (convertOptions.bStandardEquipment)
                bStandard = tableStandards.GetMapBool("bStandardEquipment");
            else
                bStandard = tableStandards.GetMapBool("bStandardBranchCircuit");

            foreach (var kv in ixWireSizingOptionMap)
            {
                if (kv.Value == ixWireSizingOption)
                {
                    bool bStandardHere;
                    if (bStandard.TryGetValue(kv.Key, out bStandardHere) && bStandardHere)
                    {
                        string sxWireAmpacity;
                        if (sxWireAmpacityMap.TryGetValue(kv.Key, out sxWireAmpacity))
                        {
                            secundary.Add(sxWireAmpacity, true);
                        }
                    }
                }
            }

            // The ampacity maps are read directly from the document's stored entity. When none is
            // stored, a fresh Entity of the schema is read instead.
            var schWireAmpacity = ElectricalSchemas.GetWireAmpacitySchema();
            var wireAmpacityEntity = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schWireAmpacity);
            if (!wireAmpacityEntity.IsValid())
                wireAmpacityEntity = new Entity(schWireAmpacity);

            var iWireAmpacityMap = wireAmpacityEntity.Get<IDictionary<int, int>>(schWireAmpacity.GetField("iWireAmpacity"));
            var iAmpacityMap = wireAmpacityEntity.Get<IDictionary<int, int>>(schWireAmpacity.GetField("iAmpacity"));
            var iParallelRunsMap = wireAmpacityEntity.Get<IDictionary<int, int>>(schWireAmpacity.GetField("iParallelRuns"));
            var iTempRatingMap = wireAmpacityEntity.Get<IDictionary<int, int>>(schWireAmpacity.GetField("iTempRating"));
            var sDescriptionMap = wireAmpacityEntity.Get<IDictionary<int, string>>(schWireAmpacity.GetField("sDescription"));

            // Rows are tried in ascending iAmpacity order, so the first allowed row that survives
            // derating is the smallest adequate one.
            var sorted = iAmpacityMap.OrderBy(key => key.Value);

            foreach (var kv in sorted)
            {
                string sWireDescription;
                if (sDescriptionMap.TryGetValue(kv.Key, out sWireDescription))
                {
                    if (secundary.Contains(new KeyValuePair<string, bool>(WireAmpacity.sxWireAmpacity(kv.Value, sWireDescription), true)))
                    {
                        int ixWireAmpacityTemp = kv.Key;

                        double ambientTempRating = 30;
                        double elevatedAmbientTemp = dAmbientTemp;
                        int iTempRating;
                        if (iTempRatingMap.TryGetValue(ixWireAmpacityTemp, out iTempRating))
                        {
                            // The derating factor is sqrt((rating − ambient) / (rating − 30)).
                            // Example: a row rated 90 at ambient 40 gives sqrt(50/60) ≈ 0.913, so
                            // 100 A needs 100 / 0.913 ≈ 109.5 A, or ≈ 136.9 A with the 0.8
                            // double-neutral factor. Above the rating the square root is NaN, the
                            // > 0 test fails, and the row is skipped.
                            double dCorrectionFactorTemp = Math.Sqrt((iTempRating - elevatedAmbientTemp) / (iTempRating - ambientTempRating));
                            double dComparisoAmpacity = iWireAmpacity / (dCorrectionFactorTemp * dCorrectionFactor);

                            // The index moves to every candidate tried, so on failure it ends on
                            // the last allowed row that has a temperature rating.
                            ixWireAmpacity = ixWireAmpacityTemp;

                            int iAmpacity;
                            int iParallelRuns;
                            if (iWireAmpacityMap.TryGetValue(ixWireAmpacityTemp, out iAmpacity) && iParallelRunsMap.TryGetValue(ixWireAmpacityTemp, out iParallelRuns))
                            {
                                int ixCircuitAmpacity;
                                // Capacity is the row's iWireAmpacity times its parallel runs,
                                // compared against the derated requirement.
                                ixCircuitAmpacity = iAmpacity * iParallelRuns;

                                if (dCorrectionFactorTemp > 0 && ixCircuitAmpacity >= dComparisoAmpacity)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            // failed to find a wire size that meets the requested standards
            return false;
        }

        private static string GetFeederHR(string sFeederCompact, int iHomerunCallout, string sPhaseWireSize, string sNeutralWireSize, string sGroundWireSize, string sGroundIsoWireSize, int iPoles)
        {
            // Homerun code 0 always returns the compact feeder. Code 1 blanks it when every
            // conductor is #12 or absent. Code 2 blanks it only for such a circuit with one pole.
            // Any other case keeps the compact feeder.
            if (iHomerunCallout == 0)
                return sFeederCompact;
            else if (sPhaseWireSize == "#12" && (sNeutralWireSize == "#12" || sNeutralWireSize == "") &&
                     (sGroundWireSize == "#12" || sGroundWireSize == "") && (sGroundIsoWireSize == "#12" || sGroundIsoWireSize == ""))
            {
                if (iHomerunCallout == 1)
                    return "";
                else if (iHomerunCallout == 2 && iPoles == 1)
                    return "";
                return sFeederCompact;
            }
            return sFeederCompact;
        }

        public static void LockCircuits(Document doc)
        {
            // Freezes Revit's current ratings and load names into stored settings so later
            // automatic sizing leaves them as they are. It opens no transaction of its own, unlike
            // UnlockCircuits and UnlockPanels, and saves each record with SaveDuringTransaction.
            var document = ElementInfo.GetDocumentInfo(doc);
            bool bRoomNameInCircuitDefault = document.GetBool("bRoomNameInCircuit");

            var schDataLists = ElectricalSchemas.GetDataListsSchema();
            foreach (Element el in FindAllPowerCircuits(doc))
            {
                var es = (ElectricalSystem)el;

                var entity = es.GetEntity(schDataLists);
                // Skips non-power circuits and circuits that carry a DataLists entity.
                if (!IsPower(es) || (entity?.Schema != null))
                    continue;

                DMElementInfo infoCircuit = ElementInfo.GetCircuitInfo(es);

                int iSizeConductor = infoCircuit.GetInt("iSizeConductor");
                int ixSizingOption = -1;
                if (iSizeConductor == iSizeConductorAutomatic)
                    ixSizingOption = infoCircuit.GetInt("iSizeConductorOption");

                bool bDisplayError = false;
                // The breaker is pinned as a manual value only when the exact-match key for
                // Revit's rating differs from what automatic sizing gives at 125% of apparent
                // current. Errors stay silent because of the false flag and empty labels. Example:
                // 16 A sizes for 20 A, so a 20 A rating stays automatic and a 30 A rating is
                // stored.
                string sxWireAmpacityOriginal = WireAmpacity.GetSxWireAmpacityFromAmps(es.ApparentCurrent * 1.25, es.Document, false, true, false, ixSizingOption, "", ref bDisplayError);
                string sxWireAmpacityNew = WireAmpacity.GetSxWireAmpacityFromAmpsExactMatch(es.Rating, es.Document, false, true, false, ixSizingOption, "", ref bDisplayError);

                if (sxWireAmpacityOriginal != sxWireAmpacityNew)
                {
                    infoCircuit.SetInt("iSizeBreaker", 2);
                    infoCircuit.SetString("sxWireAmpacityBreaker", sxWireAmpacityNew);
                }

                // Lock breaker frame
                Parameter wireDynamic = es.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_FRAME_PARAM);
                if (wireDynamic != null)
                {
                    // The frame is pinned only when its exact-match key differs from the breaker's
                    // key, so a frame equal to the breaker stays automatic.
                    string sxWireAmpacityNewFrame = WireAmpacity.GetSxWireAmpacityFromAmpsExactMatch(wireDynamic.AsDouble(), es.Document, false, true, false, ixSizingOption, "", ref bDisplayError);
                    if (sxWireAmpacityNewFrame != sxWireAmpacityNew)
                    {
                        infoCircuit.SetInt("iSizeBreakerFrame", 2);
                        infoCircuit.SetString("sxWireAmpacityBreakerFrame", sxWireAmpacityNewFrame);
                    }
                }

                // When the generated description differs from Revit's load name, the load name is
                // stored as the replacement so the current text is kept.
                string sCircuitDescription = GetDescription(es, infoCircuit, bRoomNameInCircuitDefault, true);
                if (sCircuitDescription != es.LoadName)
                    infoCircuit.SetString("sCircuitDescriptionReplacement", es.LoadName);
                infoCircuit.SaveDuringTransaction();

            }

            var tblWires = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(doc));

            // Lock panel frame, OCP
            foreach (FamilyInstance fi in DistributionEquipment.FindAllPanels(doc, false, false, false))
            {
                // Each panel's feeders are counted 0 and 1 here, and the second writes the keys
                // suffixed 2. upstreamPanels is indexed with the same counter, so it needs one
                // entry per feeder.
                List<FamilyInstance> upstreamPanels = DistributionEquipment.FindUpstreamPanels(fi);

                List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(fi);

                int ixFeeder = -1;
                foreach (ElectricalSystem instance in feeders)
                {
                    ixFeeder++;

                    DMElementInfo info = ElementInfo.GetPanelInfo(fi);
                    bool bDisplayError = false;

                    // Lock main breaker frame
                    Parameter wireSizeDynamic = instance.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_FRAME_PARAM);
                    var entity = instance.GetEntity(schDataLists);
                    if (wireSizeDynamic != null && (entity?.Schema == null))
                    {
                        // As for the OCP below, the second feeder writes the fields suffixed "2".
                        string sFrameIndex = ixFeeder == 1 ? "2" : "";
                        info.SetInt("iSizeFrame" + sFrameIndex, iSizeFrameValue);
                        info.SetInt(UIForm.PanelFields.iSizeFrame_SharedParameter + sFrameIndex, FamilyOptions.iSharedParameter_StandardInput);

                        // The main frame is locked with feeder sizing flags and no sizing option.
                        string sxWireAmpacityNew = WireAmpacity.GetSxWireAmpacityFromAmpsExactMatch(wireSizeDynamic.AsDouble(), instance.Document, true, false, false, -1, "", ref bDisplayError);
                        info.SetString("sxWireAmpacityFrame" + sFrameIndex, sxWireAmpacityNew);
                    }

                    // Lock OCP
                    int ixOCPSize = 0;
                    // When the upstream panel is a transformer, the default OCP counts as 0, so
                    // any nonzero rating gets pinned.
                    if (!DistributionEquipment.IsXFMR(upstreamPanels[ixFeeder]))
                        ixOCPSize = DistributionEquipment.GetDefaultMainBreaker(fi, ref bDisplayError, 1);

                    // The OCP is pinned as a manual value only when Revit's rating differs from
                    // the default main breaker size.
                    if (instance.Rating != ixOCPSize)
                    {
                        string sIndex = "";
                        if (ixFeeder == 1)
                            sIndex = "2";

                        string sxWireAmpacityNew = WireAmpacity.GetSxWireAmpacityFromAmpsExactMatch(instance.Rating, instance.Document, true, false, false, -1, "", ref bDisplayError);
                        info.SetString("sxWireAmpacityOCP" + sIndex, sxWireAmpacityNew);
                        info.SetInt("iSizeOCP" + sIndex, iSizeOCPValue);

                        info.SetInt(UIForm.PanelFields.iSizeOCP_SharedParameter + sIndex, FamilyOptions.iSharedParameter_StandardInput);
                    }

                    info.SaveDuringTransaction();

                }

            }

        }

        public static void LockCircuitDescriptions(Document doc)
        {
            // Lock Circuit Descriptions
            foreach (Element el in FindAllPowerCircuits(doc))
            {
                var es = (ElectricalSystem)el;
                if (!IsPower(es))
                    continue;

                DMElementInfo infoCircuit = ElementInfo.GetCircuitInfo(es);
                // Locks only circuits with no replacement yet. Writing the same load name under
                // the Locked key marks the replacement as created by this lock, which
                // UnlockCircuitDescriptions uses to undo only these.
                if (infoCircuit.GetString("sCircuitDescriptionReplacement") == "")
                {
                    infoCircuit.SetString("sCircuitDescriptionReplacement", es.LoadName);
                    infoCircuit.SetString("sCircuitDescriptionReplacementLocked", es.LoadName);
                    infoCircuit.SaveDuringTransaction();
                }
            }
        }

        public static void UnlockCircuitDescriptions(Document doc, bool bAll)
        {
            // Unlock descriptions
            foreach (Element el in FindAllPowerCircuits(doc))
            {
                var es = (ElectricalSystem)el;
                if (!IsPower(es))
                    continue;

                DMElementInfo infoCircuit = ElementInfo.GetCircuitInfo(es);
                // Without bAll, only replacements created by LockCircuitDescriptions are cleared;
                // with bAll, every replacement is cleared. The Locked key itself is not cleared.
                if ((infoCircuit.GetString("sCircuitDescriptionReplacementLocked") != "") || bAll)
                {
                    infoCircuit.SetString("sCircuitDescriptionReplacement", "");
                    infoCircuit.SaveDuringTransaction();
                }
            }

            // Automatically turns off descriptions in the interface.
            if (bAll)
            {
                var infoDoc = ElementInfo.GetDocumentInfo(doc);
                infoDoc.SetInt("iDMCircuitDescriptions", 1);
                infoDoc.SaveDuringTransaction();
            }
        }

        public static void UnlockCircuits(Document doc)
        {
            // Runs inside its own transaction, which Revit cannot start while another is open on
            // the document. It resets breaker and frame to automatic with empty keys, then
            // refreshes each circuit that has base equipment through
            // DistributionEquipment.UpdateCircuit.
            using (Transaction t = new Transaction(doc, "Unlocked circuits"))
            {
                t.Start();

                // Unlock circuits
                foreach (Element el in Circuit.FindAllCircuits(doc))
                {
                    var es = (ElectricalSystem)el;
                    if (!IsPower(es))
                        continue;

                    DMElementInfo infoCircuit = ElementInfo.GetCircuitInfo(es);

                    infoCircuit.SetInt("iSizeBreaker", 0);
                    infoCircuit.SetString("sxWireAmpacityBreaker", "");
                    infoCircuit.SetInt("iSizeBreakerFrame", 0);
                    infoCircuit.SetString("sxWireAmpacityBreakerFrame", "");
                    infoCircuit.SaveDuringTransaction();

                    if (es.BaseEquipment != null)
                        DistributionEquipment.UpdateCircuit(es);
                }

                t.Commit();
            }

        }

        public static void UnlockPanels(Document doc)
        {
            // Unlock Switchboard Frames Panels Ratings
            using (Transaction t = new Transaction(doc, "Unlocked panels"))
            {
                // Resets both feeder slots' frame and OCP codes to automatic, again inside its own
                // transaction. The writes repeat once per feeder with the same values; a panel
                // with no feeders is left unchanged.
                t.Start();

                foreach (FamilyInstance fi in DistributionEquipment.FindAllPanels(doc, false, false, false))
                {
                    List<FamilyInstance> upstreamPanels = DistributionEquipment.FindUpstreamPanels(fi);

                    List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(fi);

                    foreach (ElectricalSystem instance in feeders)
                    {
                        DMElementInfo info = ElementInfo.GetPanelInfo(fi);
                        info.SetInt("iSizeFrame", iSizeFrameAutomatic);
                        info.SetInt(UIForm.PanelFields.iSizeFrame_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);

                        info.SetInt("iSizeFrame2", iSizeFrameAutomatic);
                        info.SetInt(UIForm.PanelFields.iSizeFrame_SharedParameter2, FamilyOptions.iSharedParameter_StandardInput);

                        info.SetInt("iSizeOCP", iSizeOCPAutomatic);
                        info.SetInt(UIForm.PanelFields.iSizeOCP_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);

                        info.SetInt("iSizeOCP2", iSizeOCPAutomatic);
                        info.SetInt(UIForm.PanelFields.iSizeOCP_SharedParameter2, FamilyOptions.iSharedParameter_StandardInput);
                        info.SaveDuringTransaction();
                    }
                }

                t.Commit();
            }
        }

        #endregion

        #region Lookup functions

        public static bool IsFeeder(ElectricalSystem es)
        {
            FamilyInstance panelDowstream;
            // A circuit counts as a feeder when a downstream panel is found on it; the extension
            // overload also returns that panel.
            return IsFeeder(es, out panelDowstream);
        }

        public static bool IsFeeder(this ElectricalSystem es, out FamilyInstance panelDowstream)
        {
            panelDowstream = DistributionEquipment.FindDownstreamPanelOnCircuit(es);
            return panelDowstream != null;
        }

        public static List<Element> FindAllCircuits(Document doc)
        {
            // Collects every electrical circuit element, power or not. Callers cast to
            // ElectricalSystem and filter with IsPower.
            FilteredElementCollector m_COLL_Basic = new FilteredElementCollector(doc);
            m_COLL_Basic.OfCategory(BuiltInCategory.OST_ElectricalCircuit);

            List<Element> m_COLL_Elements = new List<Element>();
            foreach (Element circuit in m_COLL_Basic.ToElements())
            {
                m_COLL_Elements.Add(circuit);
            }

            return m_COLL_Elements;
        }

        public static List<Element> FindAllPowerCircuits(Document doc)
        {
            FilteredElementCollector m_COLL_Basic = new FilteredElementCollector(doc);
            m_COLL_Basic.OfCategory(BuiltInCategory.OST_ElectricalCircuit);

            List<Element> m_COLL_Elements = new List<Element>();
            foreach (Element circuit in m_COLL_Basic.ToElements())
            {
                var es = (ElectricalSystem)circuit;
                if (IsPower(es))
                {
                    m_COLL_Elements.Add(circuit);
                }
            }

            return m_COLL_Elements;
        }

        public static string ParallelRunsString(DMElementInfo infoDoc, int iParallelRuns)
        {
            // A single run, or none, adds no text. Otherwise the count is wrapped in the
            // document's prefix and suffix, which default to parentheses: 2 runs gives (2). A null
            // document info also gives parentheses.
            if (iParallelRuns <= 1)
                return "";

            if (infoDoc == null)
                return "(" + iParallelRuns.ToString() + ")";
            return infoDoc.GetString("sParallelRunsPrefix", "(") + iParallelRuns.ToString() + infoDoc.GetString("sParallelRunsSuffix", ")");
        }

        public static string ParallelRunsString(Document doc, int iParallelRuns)
        {
            if (iParallelRuns <= 1)
                return "";

            return ParallelRunsString(doc == null ? null : ElementInfo.GetDocumentInfo(doc), iParallelRuns);
        }

        public static string ParallelRunsString(Element e, int iParallelRuns)
        {
            if (iParallelRuns <= 1)
                return "";

            return ParallelRunsString(e == null ? null : ElementInfo.GetDocumentInfo(e), iParallelRuns);
        }

        public static void SetFrameSize(ElectricalSystem es, double dFrameSize)
        {
            // Leaves non-editable circuits untouched and swallows any exception while writing, so
            // setting the frame size never interrupts the caller.
            if (!es.IsEditable())
                return;

            try
            {

                DMUtil.SetParam(es, BuiltInParameter.RBS_ELEC_CIRCUIT_FRAME_PARAM, dFrameSize);
            }
            catch (System.Exception) { }
        }

        #endregion

        #region Description(s)

        public static bool GetCustomFeederId(DMElementInfo infoCircuit, int iFeederNumber, out string sCustomFeederId)
        {
            // Feeder 2 reads the keys suffixed 2. An id counts only when that feeder's conductor
            // is Custom and the stored id is not empty.
            sCustomFeederId = "";
            string sIndex = "";
            if (iFeederNumber == 2)
                sIndex = "2";
            if (infoCircuit.GetInt("iSizeConductor" + sIndex) == iSizeConductorCustom)
                sCustomFeederId = infoCircuit.GetString("sCustomFeederId" + sIndex);

            return (!String.IsNullOrEmpty(sCustomFeederId));
        }

        public static string GetFamilySymbolDescription(FamilyInstance fi, ElectricalSystem es)
        {
            // Sources are tried in this order: a shared parameter chosen for the family type, a
            // fixed type description, then the load classification names on the device's
            // connectors.
            FamilySymbol fs = fi.Symbol;

            DMElementInfo family_info = ElementInfo.GetFamilyInfo(fs.Family);
            int ixFamilyType = family_info.GetInt(DMFamily.TypeName(fs.Name));

            if (family_info.GetInt(ixFamilyType, ElementInfo.FamilyFields.iCircuitDescription_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
            {
                var guid = family_info.GetString(ixFamilyType, ElementInfo.FamilyFields.sCircuitDescription_SharedParameter);
                return (DMUtil.GetParamReturnString(fi, guid, false));
            }

            var description = family_info.GetString(ixFamilyType, "sCircuitDescription");
            if (description != "")
                return description;

            // Otherwise build the description from the load classifications of the connectors
            string sDescriptions = "";
            List<string> descriptions = new List<string>();
            if (fi.MEPModel != null)
            {
                foreach (var circuit in fi.MEPModel.GetElectricalSystems())
                {
                    // When a circuit is given, only that circuit contributes; when es is null,
                    // every circuit on the device does.
                    if (es == null || circuit.Id == es.Id)
                    {
                        foreach (Connector connector in circuit.ConnectorManager.Connectors)
                        {
                            foreach (Connector conn2 in connector.AllRefs)
                            {
                                // Only connector references owned by this device count. Apparent
                                // load defaults to 1 when the connector has no value, so only
                                // connectors explicitly set to zero load are skipped. Each entry
                                // is the load classification name passed through Options.filter,
                                // or the device name when no classification is found.
                                if (conn2.Owner.Id == fi.Id)
                                {
                                    var info = conn2.GetMEPConnectorInfo() as MEPFamilyConnectorInfo;
                                    if (info is null)
                                        continue;
                                    double dApparentLoad = 1;
                                    var vv = info.GetConnectorParameterValue(new ElementId(BuiltInParameter.RBS_ELEC_APPARENT_LOAD));
                                    if (vv != null)
                                    {
                                        var doubleParameterValue = vv as DoubleParameterValue;

                                        if (doubleParameterValue != null)
                                            dApparentLoad = doubleParameterValue.Value;
                                    }
                                    if (dApparentLoad != 0)
                                    {
                                        string sxDescription = fi.Name;
                                        var val = info.GetConnectorParameterValue(new ElementId(BuiltInParameter.RBS_ELEC_LOAD_CLASSIFICATION));
                                        if (val != null)
                                        {
                                            var elementIdParameterValue = val as ElementIdParameterValue;

                                            if (elementIdParameterValue != null)
                                            {
                                                Element e = fi.Document.GetElement(elementIdParameterValue.Value);
                                                if (e != null)
                                                    sxDescription = Options.filter(fi, e.Name);
                                            }
                                        }
                                        descriptions.Add(sxDescription);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // read the connectors from the family document
                Document doc = DMUtil.EditFamilyWithoutWarnings(fi.Document, fi.Symbol.Family);
                // With no MEP model, the family is opened for editing, set to this type, and its
                // connectors read; the transaction is then rolled back so the family document is
                // not changed. The finally block closes the document again only if it is still
                // valid after an exception.
                try
                {
                    using (Transaction trans = new Transaction(doc, "t"))
                    {
                        trans.Start();

                        DMUtil.SetFamilyType(doc, fi.Symbol.Name);

                        FilteredElementCollector a = new FilteredElementCollector(doc);
                        a.OfClass(typeof(ConnectorElement));
                        foreach (ConnectorElement conn in a.ToElements())
                        {
                            Parameter p = conn.get_Parameter(BuiltInParameter.RBS_ELEC_LOAD_CLASSIFICATION);
                            if (p != null)
                            {
                                descriptions.Add(Options.filter(fi, p.AsValueString()));
                            }
                        }
                        trans.RollBack();
                    }
                    doc.Close(false);
                }
                finally
                {
                    if (doc != null && doc.IsValidObject)
                    {
                        try
                        {
                            doc.Close(false);
                        }
                        catch { }
                    }
                }
            }

            // No sources give an empty string. Several are sorted with the natural comparer and
            // joined by commas, duplicates included: Receptacle and Lighting become "Lighting,
            // Receptacle".
            if (descriptions.Count == 0)
            {
                return "";
            }
            if (descriptions.Count == 1)
            {
                return (descriptions[0]);
            }
            else
            {
                using (DMUtil.NaturalComparer nc = new DMUtil.NaturalComparer())
                {
                    descriptions.Sort(nc);
                    sDescriptions = descriptions[0];
                    descriptions.RemoveAt(0);
                    foreach (string desc in descriptions)
                    {
                        sDescriptions = sDescriptions + ", " + desc;
                    }
                }
                return (sDescriptions);
            }
        }

        public static string GetDeviceDescription(FamilyInstance device, ElectricalSystem es = null)
        {
            string sReturn = "";
            if (device == null)
                return "";

            // Results are cached by device id and circuit id, with 0 meaning no circuit, and only
            // while DistributionEquipment.deviceDescriptionCache exists. The same device can hold
            // different descriptions for different circuits.
            int es_id = 0;
            if (es != null)
                es_id = es.Id.GetIntValue();

            if (DistributionEquipment.deviceDescriptionCache == null || !DistributionEquipment.deviceDescriptionCache.TryGetValue(new Tuple<int, int>(device.Id.GetIntValue(), es_id), out sReturn))
            {
                // Instance settings come first: a shared parameter, then the instance text when
                // bInstanceCircuitDescription is set, and otherwise the family type's description.
                DMElementInfo info_ifi = ElementInfo.GetFamilyInstanceInfo(device);

                // does this device use a shared parameter for the circuit description?
                if (info_ifi.GetInt(InstanceFields.iCircuitDescription_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
                {
                    var guid = info_ifi.GetString(InstanceFields.sCircuitDescription_SharedParameter);
                    sReturn = (DMUtil.GetParamReturnString(device, guid, false));
                }
                else if (info_ifi.GetBool("bInstanceCircuitDescription"))
                {
                    sReturn = info_ifi.GetString("sCircuitDescription");
                }
                else
                {
                    sReturn = GetFamilySymbolDescription(device, es);
                }

                if (DistributionEquipment.deviceDescriptionCache != null)
                    DistributionEquipment.deviceDescriptionCache.Add(new Tuple<int, int>(device.Id.GetIntValue(), es_id), sReturn);
            }

            return sReturn;
        }

        public static string GetDescription(ElectricalSystem es, DMElementInfo infoCircuit, bool bRoomNameInCircuitDefault, bool bInTransaction)
        {
            return GetDescription(es, infoCircuit, bRoomNameInCircuitDefault, bInTransaction, false);
        }

        public static string GetDescription(ElectricalSystem es, DMElementInfo infoCircuit, bool bRoomNameInCircuitDefault, bool bInTransaction, bool bWithoutPrefixAndSuffux)
        {
            // Only ordinary circuits get a generated description; spares and spaces return Revit's
            // load name. A stored replacement beats generation. Prefix and suffix wrap only the
            // device part, so the room part always comes last.
            if (es.CircuitType != CircuitType.Circuit)
                return es.LoadName;
            string sReplacement = infoCircuit.GetString("sCircuitDescriptionReplacement");
            if (sReplacement != "")
                return sReplacement;

            string sGeneratedDescription, sRoomDescription;
            GetGeneratedDescriptionParts(es, infoCircuit, bRoomNameInCircuitDefault, out sGeneratedDescription, out sRoomDescription);

            if (!bWithoutPrefixAndSuffux)
            {
                string prefix = infoCircuit.GetString("sCircuitDescriptionPrefix");
                string suffix = infoCircuit.GetString("sCircuitDescriptionSuffix");
                sGeneratedDescription = prefix + sGeneratedDescription + suffix;
            }

            return sGeneratedDescription + sRoomDescription;
        }

        public static void GetGeneratedDescriptionParts(ElectricalSystem es, DMElementInfo infoCircuit, bool bRoomNameInCircuitDefault, out string sGeneratedDescription, out string sRoomDescription)
        {
            // Assume we'll use the project defaults unless the user has something set in the interface
            bool roomNameInCircuit = bRoomNameInCircuitDefault;
            // iRoomNameInCircuit 0 follows the project default, 1 forces room names on, and any
            // other value turns them off.
            int iCircuitRoomName = infoCircuit.GetInt("iRoomNameInCircuit");
            if (iCircuitRoomName != 0)
                roomNameInCircuit = iCircuitRoomName == 1;

            var descriptions = new List<string>();
            var rooms = new List<string>();
            var roomNumbers = new List<string>();

            var doc = es.Document;
            foreach (FamilyInstance fi in Circuit.ElectricalSystem_Elements(es))
            {
                string device_description = GetDeviceDescription(fi, es);
                // Device descriptions are collected without duplicates, in order of first
                // appearance, before sorting.
                if (device_description != "" && !descriptions.Contains(device_description))
                    descriptions.Add(device_description);

                if (roomNameInCircuit)
                {
                    // Checks every phase where the device is new, existing or demolished, so a
                    // device can add rooms from several phases. A named room wins; otherwise a
                    // named space is used.
                    foreach (Phase phase in doc.Phases)
                    {
                        var status = fi.GetPhaseStatus(phase.Id);
                        if (status == ElementOnPhaseStatus.New || status == ElementOnPhaseStatus.Existing || status == ElementOnPhaseStatus.Demolished)
                        {
                            Room room = fi.get_Room(phase);
                            if (room != null && room.Name != "")
                            {
                                if (!rooms.Contains(room.Name))
                                    rooms.Add(room.Name);

                                if (!roomNumbers.Contains(room.Number))
                                    roomNumbers.Add(room.Number);
                            }
                            // Check to see if the device is floating in a space outside a room.
                            else
                            {
                                Space space = fi.get_Space(phase);
                                if (space != null && space.Name != "")
                                {
                                    if (!rooms.Contains(space.Name))
                                        rooms.Add(space.Name);

                                    if (!roomNumbers.Contains(space.Number))
                                        roomNumbers.Add(space.Number);
                                }
                            }
                        }
                    }
                }
            }

            string sDescription = "";
            // A single description is used as is; several are natural-sorted and joined with
            // commas.
            if (descriptions.Count == 1)
            {
                sDescription = descriptions.First();
            }
            else if (descriptions.Count > 1)
            {
                using (DMUtil.NaturalComparer nc = new DMUtil.NaturalComparer())
                {
                    descriptions.Sort(nc);
                    sDescription = descriptions.First();
                    descriptions.RemoveAt(0);
                    foreach (string sx in descriptions)
                    {
                        sDescription = sDescription + ", " + sx;
                    }
                }
            }

            sGeneratedDescription = sDescription;
            sRoomDescription = "";
            // Exactly one room name gives ", name". Otherwise the naturally sorted room numbers
            // follow the filtered ", Room " text. Example: numbers 101 and 12 give ", Room 12,
            // 101".
            if (rooms.Count == 1)
            {
                sRoomDescription = ", " + Options.filter(es, rooms[0]);
            }
            else if (roomNumbers.Count > 0)
            {
                // list the sorted room numbers
                using (DMUtil.NaturalComparer nc = new DMUtil.NaturalComparer())
                {
                    roomNumbers.Sort(nc);
                    string sRooms = Options.filter(es, ", Room ") + roomNumbers[0];
                    roomNumbers.RemoveAt(0);
                    foreach (string slt in roomNumbers)
                    {
                        sRooms = sRooms + ", " + slt;
                    }
                    sRoomDescription = sRooms;
                }

            }
        }

        #endregion

        #region Functions

        public static ElementSet ElectricalSystem_Elements(ElectricalSystem es)
        {
            // Returns an empty set for a null circuit, spares, spaces, non-power systems,
            // zero-voltage circuits, and whenever reading Elements throws. Callers can therefore
            // iterate the result without further checks.
            if (es == null)
                return new ElementSet();

            // catching exceptions just to be sure no one kills this code -- it's ok to return no elements for an incomplete system
            bool bIsPowerSystem = es.CircuitType != CircuitType.Spare && es.CircuitType != CircuitType.Space && IsPower(es);
            if (!bIsPowerSystem || es.Voltage == 0)
                return new ElementSet();
            try
            {
                return es.Elements;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                return new ElementSet();
            }
            catch (NullReferenceException)
            {
                // Empty circuits
                return new ElementSet();
            }
        }

        private static int GetiCircuitMakeupEachDevice(ElectricalSystem es, FamilyInstance panel)
        {
            // Checks the circuit setting first, then the panel, then the document's
            // bCircuitMakeupEachDevice flag. The result is Yes or No from the document, or
            // whatever non-default code the panel or circuit stored.
            int iCircuitMakeupEachDevice = iCircuitMakeupEachDeviceNo;

            // get circuit makeup - custom or project setup - for es
            DMElementInfo infoCircuit = ElementInfo.GetCircuitInfo(es);
            if (infoCircuit.GetInt("iCircuitMakeupEachDevice") == iCircuitMakeupEachDeviceDefault)
            {
                DMElementInfo infoPanel = ElementInfo.GetPanelInfo(panel);
                if (infoPanel.GetInt("iCircuitMakeupEachDevice") == iCircuitMakeupEachDeviceDefault)
                {
                    DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(panel);
                    if (infoDoc.GetBool("bCircuitMakeupEachDevice"))
                        iCircuitMakeupEachDevice = iCircuitMakeupEachDeviceYes;
                    else
                        iCircuitMakeupEachDevice = iCircuitMakeupEachDeviceNo;
                }
                else
                    iCircuitMakeupEachDevice = infoPanel.GetInt("iCircuitMakeupEachDevice");
            }
            else
                iCircuitMakeupEachDevice = infoCircuit.GetInt("iCircuitMakeupEachDevice");
            return iCircuitMakeupEachDevice;
        }

        private static double GetCircuitMakeup(ElectricalSystem es, FamilyInstance panel)
        {
            DMElementInfo infoCircuit = ElementInfo.GetCircuitInfo(es);
            DMElementInfo infoPanel = ElementInfo.GetPanelInfo(panel);
            DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(panel);

            // The document length is the default. A circuit left at Default uses the panel's
            // dCircuitMakeup only when the panel is Custom; any other circuit code uses the
            // circuit's own value.
            double dCircuitMakeup = infoDoc.GetDouble("dCircuitMakeupLength");
            if (infoCircuit.GetInt("iCircuitMakeup") == iCircuitMakeupDefault)
            {
                if (infoPanel.GetInt("iCircuitMakeup") == iCircuitMakeupCustom)
                    dCircuitMakeup = infoPanel.GetDouble("dCircuitMakeup");
            }
            else
                dCircuitMakeup = infoCircuit.GetDouble("dCircuitMakeup");
            return dCircuitMakeup;
        }

        public static double GetCircuitMakeupLengthEachDevice(ElectricalSystem es, FamilyInstance panel)
        {
            double dCircuitMakeupEachDevice = 0; 

            // Per-device and whole-circuit makeup exclude each other. Yes gives a per-device
            // length and zero for the whole circuit, No gives the reverse, and any other code
            // gives zero for both.
            if (GetiCircuitMakeupEachDevice(es, panel) == iCircuitMakeupEachDeviceYes)
                dCircuitMakeupEachDevice = GetCircuitMakeup(es, panel);

            return dCircuitMakeupEachDevice;
        }

        public static double GetCircuitMakeupLengthWholeCircuit(ElectricalSystem es, FamilyInstance panel)
        {
            double dCircuitMakeupLength = 0;

            if (GetiCircuitMakeupEachDevice(es, panel) == iCircuitMakeupEachDeviceNo)
                dCircuitMakeupLength = GetCircuitMakeup(es, panel);
            
            return dCircuitMakeupLength;
        }

        public static double GetCustomLength(ElectricalSystem es, DMElementInfo infoCircuit, FamilyInstance panel)
        {
            // Custom length = stored length + whole-circuit makeup + device count × per-device
            // makeup. Example: 50 stored, per-device makeup 5 and 3 devices give 65.
            double dCircuitLength = infoCircuit.GetDouble("dCircuitLength");
            
            dCircuitLength += Circuit.GetCircuitMakeupLengthWholeCircuit(es, panel);
            dCircuitLength += ElectricalSystem_Elements(es).Size * Circuit.GetCircuitMakeupLengthEachDevice(es, panel);

            return dCircuitLength;
        }

        public static void GetCircuitDistanceInfo(DMElementInfo infoCircuit, FamilyInstance panel, out int iCircuitDistanceMethod, out double dBuildingAngle)
        {
            // Method and building angle are taken together from the first level whose method is
            // not -1: the circuit, then the panel (using dCircuitBuildingAngle), then the
            // document.
            iCircuitDistanceMethod = infoCircuit.GetInt("iCircuitDistanceMethod");
            dBuildingAngle = infoCircuit.GetDouble("dBuildingAngle");

            if (iCircuitDistanceMethod == Circuit.iCircuitDistanceMethodDefault)
            {
                DMElementInfo infoPanel = ElementInfo.GetPanelInfo(panel);
                iCircuitDistanceMethod = infoPanel.GetInt("iCircuitDistanceMethod");
                dBuildingAngle = infoPanel.GetDouble("dCircuitBuildingAngle");

                if (iCircuitDistanceMethod == Circuit.iCircuitDistanceMethodDefault)
                {
                    DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(panel);
                    iCircuitDistanceMethod = infoDoc.GetInt("iCircuitDistanceMethod");
                    dBuildingAngle = infoDoc.GetDouble("dBuildingAngle");
                }
            }
        }

        public static double GetClosestDeviceDistance(ElectricalSystem es, DMElementInfo infoCircuit, FamilyInstance panel)
        {
            int iCircuitDistanceMethod;
            double dBuildingAngle;

            // check wire routing parameter
            GetCircuitDistanceInfo(infoCircuit, panel, out iCircuitDistanceMethod, out dBuildingAngle);
            // Method -3 returns Revit's circuit length parameter when it exists and falls through
            // otherwise; method -2 returns the custom length.
            if (iCircuitDistanceMethod == -3)
            {
                Parameter wireRoutingParameter = es.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_LENGTH_PARAM);
                if (wireRoutingParameter != null)
                {
                    return wireRoutingParameter.AsDouble();
                }
            }

            // check schedule parameter
            if (iCircuitDistanceMethod == iCircuitDistanceMethodCustom)
                return GetCustomLength(es, infoCircuit, panel);

            double dDeviceLength = 0; // the minimum circuit length by device
            
            GetCircuitDistanceInfo(infoCircuit, panel, out iCircuitDistanceMethod, out dBuildingAngle);

            XYZ ptBasicEquipment = DMUtil.InsertionPoint(es.BaseEquipment);
            double dCircuitMakeupLength = GetCircuitMakeup(es, panel);
            // Returns the shortest device distance. Each is planar distance (0 straight line, 1
            // through VectorDistanceWithAngle, other codes none) plus vertical offset plus the
            // full makeup length. Devices at zero distance are ignored, and 0 is returned if none
            // remain. Example: devices offset 3,4,0 and 6,8,2 with makeup 10 give 5 + 10 = 15.
            foreach (Element el in ElectricalSystem_Elements(es))
            {
                FamilyInstance fi = el as FamilyInstance;
                if (fi == null)
                    continue;

                XYZ ptDevice = DMUtil.InsertionPoint(fi);

                var dX = Math.Abs(ptDevice.X - ptBasicEquipment.X);
                var dY = Math.Abs(ptDevice.Y - ptBasicEquipment.Y);
                var dZ = Math.Abs(ptDevice.Z - ptBasicEquipment.Z);
                var dLength = 0d;

                switch (iCircuitDistanceMethod)
                {
                    case 1:
                        var vector = new System.Windows.Vector(dX, dY);
                        dLength = DMUtil.VectorDistanceWithAngle(vector, dBuildingAngle);
                        break;
                    case 0:
                        dLength = Math.Sqrt(dX * dX + dY * dY);
                        break;
                }
                dLength += dZ;
                if (dLength != 0)
                {
                    dLength += dCircuitMakeupLength;
                    if (dDeviceLength == 0 || dLength < dDeviceLength)
                        dDeviceLength = dLength;
                }
            }

            return dDeviceLength;
        }

        public static double GetLength(ElectricalSystem es, DMElementInfo infoCircuit, FamilyInstance panel)
        {
            double dCircuitLength = 0.0;

            int iCircuitDistanceMethod = infoCircuit.GetInt("iCircuitDistanceMethod");

            // Only the circuit's own code is tested for custom length here. Otherwise the method
            // is resolved through panel and document, and the geometric length is computed.
            if (iCircuitDistanceMethod == iCircuitDistanceMethodCustom)
            {
                dCircuitLength = GetCustomLength(es, infoCircuit, panel);
            }
            else
            {
                double dBuildingAngle;
                GetCircuitDistanceInfo(infoCircuit, panel, out iCircuitDistanceMethod, out dBuildingAngle);
                dCircuitLength = CalculateCircuitLength(es, iCircuitDistanceMethod, dBuildingAngle);
            }
            return dCircuitLength;
        }

        /// <summary>
        /// Returns the load-weighted average distance from the base equipment, plus per-device
        /// makeup for every element and the whole-circuit makeup. Example: loads of 100 at distance
        /// 10 and 300 at distance 30 give (1000 + 9000) / 400 = 25.
        /// </summary>
        public static double CalculateCircuitLength(ElectricalSystem es, int iCircuitDistanceMethod, double dBuildingAngle)
        {
            var routingMethod = iCircuitDistanceMethod;

            if (routingMethod == -3)
            {
                Parameter wireLength = es.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_LENGTH_PARAM);
                if (wireLength != null)
                    return wireLength.AsDouble();
            }

            var dLength = 0.0;
            var basePoint = DMUtil.InsertionPoint(es.BaseEquipment);

            double totalLoad = 0;
            double totalLoadTimesDistance = 0;
            double dCircuitMakeupLength = GetCircuitMakeupLengthEachDevice(es, es.BaseEquipment);

            foreach (Element element in ElectricalSystem_Elements(es))
            {
                if (element is FamilyInstance fi)
                {
                    var load = Circuit.GetDeviceLoad_NoTransaction(fi);
                    totalLoad += load;

                    XYZ devicePoint = DMUtil.InsertionPoint(fi);

                    var distX = Math.Abs(devicePoint.X - basePoint.X);
                    var distY = Math.Abs(devicePoint.Y - basePoint.Y);
                    var distZ = Math.Abs(devicePoint.Z - basePoint.Z);

                    // Methods other than 0 and 1 add each device's load but no distance, so the
                    // average comes out 0 and only makeup remains. Zero total load also gives an
                    // average of 0.
                    switch (routingMethod)
                    {
                        case 1:
                            var vect = new System.Windows.Vector(distX, distY);
                            dLength = DMUtil.VectorDistanceWithAngle(vect, dBuildingAngle);
                            dLength += distZ;
                            totalLoadTimesDistance += dLength * load;
                            break;

                        case 0:
                            dLength = Math.Sqrt(distX * distX + distY * distY);
                            dLength += distZ;
                            totalLoadTimesDistance += dLength * load;
                            break;

                        default:
                            break;
                    }
                }
            }
            var dTotalLength = 0.0;
            if (totalLoad > 0)
            {
                dTotalLength = totalLoadTimesDistance / totalLoad;
            }

            dTotalLength += ElectricalSystem_Elements(es).Size * dCircuitMakeupLength;

            dTotalLength += GetCircuitMakeupLengthWholeCircuit(es, es.BaseEquipment);

            return dTotalLength;
        }

        public static double GetDeviceLoad_NoTransaction(FamilyInstance device)
        {
            return Device.GetLoad(device);
        }

        public static double LineToNeutralVoltage(ElectricalSystem es)
        {
            // Three poles divide the line voltage by √3, so 208 gives 120. Two poles divide by √3
            // when a neutral is present and halve otherwise, so 240 gives 120. One pole keeps the
            // voltage. Non-power circuits and negative converted voltages give 0.
            if (!IsPower(es))
                return 0;

            double dVoltage = DMUtil.RevitGetVoltsConversion(es.Voltage);
            if (dVoltage < 0)
                return 0;

            if (es.PolesNumber == 3)
                return dVoltage / DMUtil.root3;
            else if (es.PolesNumber == 2)
            {
                if (es.NeutralConductorsNumber > 0)
                    return dVoltage / DMUtil.root3;
                return dVoltage * 0.5;
            }

            return dVoltage;
        }

        // get real volts from a family instance voltage parameter
        public static double DeviceVoltage(FamilyInstance fi)
        {
            // Needs a device with an MEP model. Uses the first electrical connector that carries a
            // voltage value and snaps it to the ActualValue of the first document voltage type
            // whose range contains it. With no matching type, the converted voltage is returned;
            // with no such connector, 0.
            foreach (Connector connector in fi.MEPModel.ConnectorManager.Connectors)
            {
                if (connector.Domain == Domain.DomainElectrical)
                {
                    var info = connector.GetMEPConnectorInfo() as MEPFamilyConnectorInfo;
                    if (info is null)
                        continue;

                    var val = info.GetConnectorParameterValue(new ElementId(BuiltInParameter.RBS_ELEC_VOLTAGE));
                    var voltParameterValue = val as DoubleParameterValue;

                    if (voltParameterValue != null)
                    {
                        double dVoltage = DMUtil.RevitGetVoltsConversion(voltParameterValue.Value);

                        // get the voltage type configured in the document that covers the voltage specified by the equipment
                        foreach (Autodesk.Revit.DB.Electrical.VoltageType voltType in fi.Document.Settings.ElectricalSetting.VoltageTypes)
                        {
                            if (dVoltage >= voltType.MinValue && dVoltage <= voltType.MaxValue)
                            {
                                return voltType.ActualValue;
                            }
                        }

                        return dVoltage;
                    }
                }
            }

            // couldn't find a match
            return 0;
        }

        public static string ConvertCircuitNumberToString(ElectricalSystem es)
        {
            // Feeder connection types 2 and 3 replace the number with fixed text; any other type
            // uses Revit's circuit number.
            int iFeederConnectionType = DistributionEquipment.GetFeederConnectionType(es);
            if (iFeederConnectionType == 2)
                return "TOP LUGS";
            else if (iFeederConnectionType == 3)
                return "FEEDTHROUGH";

            return es.CircuitNumber;
        }

        #endregion

        #endregion

        /// <summary>
        /// Carries sizing flags from the callout code to getAmbientTempWireSize. The defaults are
        /// no standard flags, sizing option -1 for the project's active option, three poles, and
        /// iAmbientTemp 0, which means the document ambient temperature.
        /// </summary>
        public class WireAmpacityConvertOptions
        {
            public bool bStandardBranchCircuit;
            public bool bStandardEquipment;
            public bool bStandardFeeder;
            public bool bDisplayAmbientTempError;
            public int iAmbientTemp;
            public double dAmbientTemp;
            public bool bDoubleNeutral;
            public bool bUserSelectedConductor;
            public int ixSizingOptionConductor;
            public int iPoles;

            public WireAmpacityConvertOptions()
            {
                bStandardBranchCircuit = false;
                bStandardEquipment = false;
                bStandardFeeder = false;
                bDisplayAmbientTempError = false;
                dAmbientTemp = 0;
                iAmbientTemp = 0;
                bDoubleNeutral = false;
                bUserSelectedConductor = false;
                ixSizingOptionConductor = -1;
                iPoles = 3;
            }
        }

        /// <summary>
        /// Writes each device's address, made of panel, circuit number and position on the circuit,
        /// into its DMP.Device_Address parameter. Both maps are static, shared by every instance
        /// and reset at the start of each calculation, so one instance's AssignCircuitAddresses
        /// writes everything gathered since the last reset.
        /// </summary>
        public class CircuitAddress
        {

            #region static CircuitAddress
            /// <summary>
            /// Maps each circuit id to its device ids in traced order; a device's address position
            /// is its index here plus one.
            /// </summary>
            private static Dictionary<ElementId, List<ElementId>> circuit_deviceOrder_map;
            private static Dictionary<ElementId, List<ElementId>> device_circuitsIDConnected_map; //this dictionary will list all the circuits to which each device is connected.

            public static void CalculateAllCircuitAddress(Document doc)
            {
                // For each root panel, the circuit list is first read inside try/catch so that
                // panels whose list throws are skipped. Each power circuit is then traced into the
                // shared maps, and the last tracer writes the addresses for that panel.
                ResetCircuitAddressMaps();

                List<FamilyInstance> baseEquips = DistributionEquipment.FindRootPanels(doc, true, true);
                MEPModel model;
                foreach (FamilyInstance fi in baseEquips)
                {
                    if (fi is null)
                        continue;
                    if (fi.MEPModel is null)
                        continue;
                    model = fi.MEPModel;
                    try
                    {
                        List<ElectricalSystem> circList = model.GetAssignedElectricalSystems().ToList();
                    }
                    catch (Autodesk.Revit.Exceptions.InternalException)
                    {
                        continue;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    CircuitAddress circuitAddress = null;
                    foreach (ElectricalSystem es in model.GetAssignedElectricalSystems())
                    {
                        if (!Circuit.IsPower(es))
                            continue;
                        CircuitAddress temp = new CircuitAddress(es);
                        temp.TraceDevicesOnCircuitLookingForOtherCircuits(es);
                        circuitAddress = temp;
                    }
                    if (!(circuitAddress is null))
                        circuitAddress.AssignCircuitAddresses();
                }
            }

            public static void CalculateCircuitAddress(ElectricalSystem es)
            {
                // Needs base equipment, which the constructor reads. The maps are reset, so only
                // this circuit and circuits reached through its devices are written.
                if (es is null || es.BaseEquipment is null)
                    return;
                ResetCircuitAddressMaps();
                CircuitAddress circuitAddress = new CircuitAddress(es);
                circuitAddress.TraceDevicesOnCircuitLookingForOtherCircuits(es);
                circuitAddress.AssignCircuitAddresses();
            }


            #endregion

            ElectricalSystem circuit = null;
            string separator = "";
            Document doc = null;

            public CircuitAddress(ElectricalSystem es)
            {
                circuit = es;
                // Reads the separator from the document setting Riser_Address_Separator,
                // defaulting to the Options value, then seeds the maps with this circuit's device
                // order. Each device on it gets a circuit list holding just this circuit.
                doc = es.BaseEquipment.Document;
                DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(es.BaseEquipment.Document);
                separator = infoDoc.GetString("Riser_Address_Separator", Options.Riser_Address_Separator);
                SetInitDevice_Circuit_Map();
            }

            private static void ResetCircuitAddressMaps()
            {
                circuit_deviceOrder_map = new Dictionary<ElementId, List<ElementId>>();
                device_circuitsIDConnected_map = new Dictionary<ElementId, List<ElementId>>();
            }

            private void SetInitDevice_Circuit_Map()
            {
                Dictionary<int, int> connectedCircuitLookup = new Dictionary<int, int>();
                List<FamilyInstance> devicesInOrder = Circuit.TraceDevicesOnCircuitSingleList(circuit, ref connectedCircuitLookup);
                circuit_deviceOrder_map[circuit.Id] = devicesInOrder.Select(x => x.Id).ToList();
                foreach (FamilyInstance fi in devicesInOrder)
                {
                    List<ElementId> circuitsIDConnected = new List<ElementId>() { circuit.Id };
                    device_circuitsIDConnected_map[fi.Id] = circuitsIDConnected;
                }
            }

            private void AssignCircuitAddresses()
            {
                using (Transaction t = new Transaction(doc, "trans"))
                {
                    // The flag returned by StartIfModifiable is passed to CommitIfStarted, so the
                    // commit matches the start attempt.
                    bool wasStarted = t.StartIfModifiable(doc);
                    foreach (KeyValuePair<ElementId, List<ElementId>> kvp in device_circuitsIDConnected_map)
                    {
                        Element theDevice = doc.GetElement(kvp.Key);
                        FamilyInstance theDeviceAsFamInst = theDevice as FamilyInstance;
                        if (theDeviceAsFamInst is null)
                            continue;
                        string formattedAddressString = "";
                        bool firstone = true;
                        foreach (ElementId circuitID in kvp.Value)
                        {
                            Element theCircuit = doc.GetElement(circuitID);
                            ElectricalSystem theCircuitAsElecSystem = theCircuit as ElectricalSystem;
                            if (theCircuitAsElecSystem is null)
                                continue;
                            // Positions are one-based, and a device missing from a circuit's order
                            // list gets -1 + 1 = 0. Example: panel LP1, separator "-", circuit 3,
                            // second device gives LP1-3-2. A device on two circuits gets one line
                            // for each.
                            int positionInCircuit = circuit_deviceOrder_map[theCircuitAsElecSystem.Id].IndexOf(theDeviceAsFamInst.Id) + 1;
                            if (!firstone)
                                formattedAddressString += "\n";
                            // A circuit without base equipment shows UNASSIGNED in place of the
                            // panel name.
                            string panelName = theCircuitAsElecSystem.BaseEquipment != null ? theCircuitAsElecSystem.BaseEquipment.Name : "UNASSIGNED";
                            formattedAddressString += string.Format("{0}{1}{2}{3}{4}", panelName, separator, theCircuitAsElecSystem.CircuitNumber, separator, positionInCircuit);
                            firstone = false;
                        }
                        DMUtil.SetParam(theDeviceAsFamInst, DMP.Device_Address, formattedAddressString, true);
                    }
                    t.CommitIfStarted(doc, wasStarted);
                }
            }

            private void TraceDevicesOnCircuitLookingForOtherCircuits(ElectricalSystem circuit_to_trace)
            {
                // Every circuit reached through any connector of a device on this circuit is
                // traced for device order once per reset. It is then added to that device's
                // circuit list without duplicates.
                foreach (Element e in circuit_to_trace.Elements)
                {
                    FamilyInstance fi = e as FamilyInstance;
                    if (fi is null)
                        continue;
                    foreach (Connector conn in fi.MEPModel.ConnectorManager.Connectors)
                    {
                        foreach (Connector conn2 in conn.AllRefs)
                        {
                            Element el = conn2.Owner;
                            ElectricalSystem es = el as ElectricalSystem;
                            if (es is null)
                                continue;
                            List<ElementId> circuits;
                            if (!circuit_deviceOrder_map.ContainsKey(es.Id))
                            {
                                Dictionary<int, int> connectedCircuitLookup = new Dictionary<int, int>();
                                List<FamilyInstance> supportDevicesInOrder = Circuit.TraceDevicesOnCircuitSingleList(es, ref connectedCircuitLookup);
                                circuit_deviceOrder_map[es.Id] = supportDevicesInOrder.Select(x => x.Id).ToList();
                            }
                            circuits = new List<ElementId>();
                            if (device_circuitsIDConnected_map.ContainsKey(fi.Id))
                                circuits = device_circuitsIDConnected_map[fi.Id];
                            if (!circuits.Contains(es.Id))
                                circuits.Add(es.Id);
                            device_circuitsIDConnected_map[fi.Id] = circuits;

                        }
                    }
                }
            }


        }

        /// <summary>
        /// Graph node for TraceDevicesOnCircuit. It holds the neighbours reached by wires of the
        /// same circuit, a homerun flag for a wire with no non-panel device at its far end, and a
        /// count of other circuits seen on its connectors.
        /// </summary>
        private class DeviceConnection
        {
            public FamilyInstance device;
            public Dictionary<ElementId, FamilyInstance> connectedDevices = new Dictionary<ElementId, FamilyInstance>();
            public bool homerun = false;
            public int otherCircuits = 0;
        }

        /// <summary>
        /// Sort key that orders leftover devices by distance from the base equipment, nearest
        /// first.
        /// </summary>
        private class FamilyDistance : IComparable<FamilyDistance>
        {
            public double dist;
            public FamilyInstance fi;

            public int CompareTo(FamilyDistance other)
            {
                return this.dist.CompareTo(other.dist);
            }
        }

        #region UI Utility
        public static ConductorOption GetConductorFromElement(ConductorOptions conductor_options, DMElementInfo info, string feederNum = "")
        {
            // Finds the conductor option matching the stored mode, sizing option and ampacity key
            // for the given feeder suffix. Returns null when there are no options or none match.
            if (conductor_options != null && conductor_options.Conductors.Count > 0)
            {
                string sxWireAmpacityConductorName = info.GetString("sxWireAmpacityConductor" + feederNum);
                int ixSizingOptionConductorName = info.GetInt("iSizeConductorOption" + feederNum);
                int iSizeConductor = info.GetInt("iSizeConductor" + feederNum);
                ConductorOption conductor;
                if (conductor_options.FirstOrDefaultOption(out conductor, iSizeConductor, ixSizingOptionConductorName, sxWireAmpacityConductorName))
                    return conductor;
            }
            return null;
        }

        // Get devices on a circuit based on devices connected in sequential order from the base equipment.
        public static List<FamilyInstance> TraceDevicesOnCircuitSingleList(ElectricalSystem circuit, ref Dictionary<int, int> connectedCircuitLookup)
        {
            // Flattens the sequences from TraceDevicesOnCircuit, keeping each device at its first
            // appearance, so a branch point shared by two lists appears once. Example:
            // [[A,B,C],[B,D]] gives A, B, C, D.
            List<FamilyInstance> devicesOnCircuitSeriesList = new List<FamilyInstance>();
            List<int> devicesThatAreInSeriesList = new List<int>();
            var circuits = TraceDevicesOnCircuit(circuit, ref connectedCircuitLookup);
            foreach (var sequence in circuits)
            {
                foreach (var device in sequence)
                {
                    if (devicesThatAreInSeriesList.Contains(device.Id.GetIntValue()))
                        continue;
                    devicesOnCircuitSeriesList.Add(device);
                    devicesThatAreInSeriesList.Add(device.Id.GetIntValue());
                }
            }
            return devicesOnCircuitSeriesList;
        }

        public static List<List<FamilyInstance>> TraceDevicesOnCircuit(ElectricalSystem circuit, ref Dictionary<int, int> connectedCircuitLookup)
        {
            // get a list of all device connections
            Dictionary<ElementId, DeviceConnection> deviceConnectionLookup = new Dictionary<ElementId, DeviceConnection>();

            // Builds a device graph with panels excluded as nodes. A wire of this circuit links a
            // device to the first non-panel device at the wire's far end; a wire with no such
            // device marks a homerun. Wires of other circuits are counted once per circuit for
            // each connector.
            foreach (Element e in circuit.Elements)
            {
                FamilyInstance fi = e as FamilyInstance;
                if (fi is null)
                    continue;
                if (DistributionEquipment.IsPanel(fi))
                    continue;
                DeviceConnection deviceConnection;
                if (!deviceConnectionLookup.TryGetValue(fi.Id, out deviceConnection))
                    deviceConnection = new DeviceConnection() { device = fi };
                // A device with no MEP model or connector manager is never stored as its own node,
                // though another device's wire can still add it as a neighbour.
                if (fi.MEPModel is null || fi.MEPModel.ConnectorManager is null)
                    continue;
                foreach (Connector conn in fi.MEPModel.ConnectorManager.Connectors)
                {
                    List<int> circuits = new List<int>();
                    foreach (Connector conn2 in conn.AllRefs)
                    {
                        Element el = conn2.Owner;
                        Wire w = el as Wire;

                        if (w is null)
                            continue;
                        MEPSystem system = w.MEPSystem;
                        if (system is null)
                            continue;
                        var circuitId = system.Id.GetIntValue();
                        if (circuitId == circuit.Id.GetIntValue())
                        {
                            FamilyInstance otherSide = null;
                            foreach (Connector conn3 in w.ConnectorManager.Connectors)
                            {
                                foreach (Connector conn4 in conn3.AllRefs)
                                {
                                    Element ele = conn4.Owner;
                                    FamilyInstance wfi = ele as FamilyInstance;
                                    if (wfi is null)
                                        continue;
                                    if (DistributionEquipment.IsPanel(wfi))
                                        continue;

                                    if (wfi.Id != fi.Id)
                                    {
                                        otherSide = wfi;
                                        break;
                                    }
                                }
                            }
                            if (!(otherSide is null))
                            {
                                deviceConnection.connectedDevices.TryAdd(otherSide.Id, otherSide);
                                DeviceConnection deviceConnection2;
                                if (!deviceConnectionLookup.TryGetValue(otherSide.Id, out deviceConnection2))
                                    deviceConnection2 = new DeviceConnection() { device = otherSide };
                                deviceConnection2.connectedDevices.TryAdd(fi.Id, fi);

                                // Stores the neighbour's updated node back into the lookup so the
                                // link is recorded at both ends.
                                deviceConnectionLookup.Replace(otherSide.Id, deviceConnection2);
                            }
                            else
                            {
                                // the wire leads to the base equipment
                                deviceConnection.homerun = true;
                            }
                        }
                        else
                        {
                            if (!circuits.Contains(circuitId))
                            {
                                circuits.Add(circuitId);
                                // found a connection outside this circuit
                                deviceConnection.otherCircuits++;
                            }
                        }
                    }
                }
                deviceConnectionLookup.Replace(fi.Id, deviceConnection);
            }

            List<List<FamilyInstance>> circuitSequenceLists = new List<List<FamilyInstance>>();
            List<List<FamilyInstance>> circuitSequenceListsLoose = new List<List<FamilyInstance>>();

            // start a sequence from every homerun device
            foreach (var kv in deviceConnectionLookup)
            {
                var dc = kv.Value;
                if (dc.homerun)
                {
                    foreach (var _kv in dc.connectedDevices)
                    {
                        var _dc = _kv.Value;
                        var list = new List<FamilyInstance>();
                        list.Add(dc.device);
                        list.Add(_dc);
                        circuitSequenceListsLoose.Add(list);
                    }
                }
                // Every node's other-circuit count goes into connectedCircuitLookup. Add throws on
                // a repeated id, so each call needs a fresh dictionary.
                connectedCircuitLookup.Add(kv.Value.device.Id.GetIntValue(), kv.Value.otherCircuits);
            }

            // Seed heads are removed so a walk stops rather than re-entering a homerun device.
            foreach (var list in circuitSequenceListsLoose)
            {
                var elementId = list.First().Id;
                deviceConnectionLookup.Remove(elementId);
            }

            // Each walk starts from the list's last device. It consumes that device's node,
            // appends the first neighbour other than the one it came from, and queues any further
            // neighbour as a new branch list starting at the branch point. A device with no onward
            // neighbour, or one already consumed, ends the list. Example: homerun A wired to B,
            // and B to C and D, gives [A,B,C] and [B,D].
            while (circuitSequenceListsLoose.Count > 0)
            {
                // pop
                var list = circuitSequenceListsLoose[0];
                circuitSequenceListsLoose.RemoveAt(0);

                // tack on more entries on to the back to the list, unless we start a new list
                var a = list.First();
                var b = list.Last();
                FamilyInstance additional = null;
                while (!(b is null))
                {
                    var id = b.Id;
                    if (deviceConnectionLookup.TryGetValue(id, out var dc))
                    {
                        deviceConnectionLookup.Remove(id);
                        bool first = true;
                        foreach (var kv in dc.connectedDevices)
                        {
                            if (kv.Key == a.Id)
                                continue;
                            if (first)
                            {
                                list.Add(kv.Value);
                                additional = kv.Value;
                                first = false;
                            }
                            else
                            {
                                var list2 = new List<FamilyInstance>();
                                list2.Add(b);
                                list2.Add(kv.Value);
                                circuitSequenceListsLoose.Add(list2);
                            }
                        }
                        if (first) // we didn't find a loose end connection
                        {
                            circuitSequenceLists.Add(list);
                            b = null;
                        }
                        else
                        {
                            a = b;
                            b = additional;
                        }
                    }
                    else
                    {
                        circuitSequenceLists.Add(list);
                        b = null;
                    }
                }
            }

            // the remaining entries in are devices connected in no particular order, so sort them by distance from panel
            if (deviceConnectionLookup.Count > 0)
            {
                FamilyInstance basedevice = circuit.BaseEquipment;
                XYZ basedevicepoint;
                if (!(basedevice is null))
                    basedevicepoint = DMUtil.InsertionPoint(basedevice);
                else
                {
                    // without base equipment, measure from the first device on the circuit
                    ElementSet elements = circuit.Elements;
                    FamilyInstance firstDevice = elements == null ? null : elements.Cast<Element>().OfType<FamilyInstance>().FirstOrDefault();
                    basedevicepoint = firstDevice is null ? XYZ.Zero : DMUtil.InsertionPoint(firstDevice);
                }
                List<FamilyDistance> familyDistances = new List<FamilyDistance>();
                foreach (var kv in deviceConnectionLookup)
                {
                    FamilyDistance fd = new FamilyDistance();
                    fd.dist = DMUtil.InsertionPoint(kv.Value.device).DistanceTo(basedevicepoint);
                    fd.fi = kv.Value.device;
                    familyDistances.Add(fd);
                }
                familyDistances.Sort();
                var ids = new List<FamilyInstance>();
                foreach (var fd in familyDistances)
                {
                    ids.Add(fd.fi);
                }
                if (circuitSequenceLists.Count == 1)
                {
                    var list = circuitSequenceLists.First();
                    list.AddRange(ids);
                    circuitSequenceLists.RemoveAt(0);
                    circuitSequenceLists.Add(list);
                }
                else
                {
                    circuitSequenceLists.Add(ids);
                }
            }
            return circuitSequenceLists;
        }


        #endregion
        #region Identify Elements

        public static bool IsPower(ElectricalSystem es)
        {
            // Power means one of the three power system types. The locking, description, element
            // and address routines skip every other system.
            return es.SystemType == ElectricalSystemType.PowerCircuit || es.SystemType == ElectricalSystemType.PowerBalanced || es.SystemType == ElectricalSystemType.PowerUnBalanced;
        }

        #endregion

        #region classifications
        public static string GetCircuitCallout(ElectricalSystem es)
        {
            // Builds the panel name, a hyphen, then the circuit number or connection text, for
            // labelling error messages. Example: LP1-12, LP1-TOP LUGS for a top-lug feeder, or
            // just 12 with no base equipment.
            string circuitCallout = "";
            if (es.BaseEquipment != null)
                circuitCallout = es.BaseEquipment.Name + "-";
            circuitCallout += ConvertCircuitNumberToString(es);

            return circuitCallout;
        }

        public static void GetCircuitType(ElectricalSystem es)
        {
            if (es == null) return;

            DMElementInfo infoCircuit = ElementInfo.GetCircuitInfo(es);

            if (infoCircuit == null) return;

            int intCircuitType = infoCircuit.GetInt(CircuitFields.iCircuitType);
            string strCircuitType = infoCircuit.GetString(ZallaNix.UIForm.CircuitFields.sCircuitType);
        }



        #endregion
    }
}
