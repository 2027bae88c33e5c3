/*
 * Works out feeder overcurrent trip ratings and feeder conductor callouts for panels and
 * transformers, reads load, amp and kVA values from Revit parameters and family documents, and
 * writes one equipment record to a line-based export stream. Callout requests go from the simple
 * wrapper to the complete method, which reads the panel's stored settings, picks an OCP wire
 * ampacity string plus neutral, ground and isolated-ground choices, and passes them through
 * GetFeederCalloutComplete to Circuit.GetWireCallout. Settings for the second feeder are stored
 * under the same keys with a "2" suffix. DoExport runs the callout path once for each feeder it
 * writes and maps the same options to text for both.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using System;
using System.Collections.Generic;

namespace ZallaNix
{
    partial class DistributionEquipment
    {
        /// <summary>
        /// Returns the feeder's overcurrent protection trip in amps, or 0 when none applies. The
        /// source depends on the stored mode: a named shared parameter on the panel, the wire
        /// ampacity table indexed by the stored OCP wire string, or the default main breaker.
        /// bDisplayError is passed by ref into the table and breaker lookups so they can set it for
        /// the caller.
        /// </summary>
        public static int GetFeederOCPTrip(DMElementInfo infoPanel, Autodesk.Revit.DB.FamilyInstance panel, int iFeederNumber, ref bool bDisplayError)
        {
            // Feeder 2 settings are stored under keys ending in "2", and any other feeder number
            // reads the unsuffixed keys. For example, feeder 1 reads "iSizeOCP" and feeder 2 reads
            // "iSizeOCP2".
            string sFeeder = "";
            if (iFeederNumber == 2)
            {
                sFeeder = "2";
            }

            int iSizeOCP = infoPanel.GetInt("iSizeOCP" + sFeeder);
            int iSizeOCP_Shared = infoPanel.GetInt(UIForm.PanelFields.iSizeOCP_SharedParameter + sFeeder);
            // The stored wire string goes through StripNegativeSign before it is used as a table
            // key. It is read only in the WIRE_AMPACITY branch below.
            string sxWireOCP = DMUtil.StripNegativeSign(infoPanel.GetString("sxWireAmpacityOCP" + sFeeder));

            int iAmpacity = 0;

            // Upstream elements are indexed by feeder number below: feeder n looks at element n -
            // 1, and only when the list holds at least n entries.
            List<FamilyInstance> upstreamPanels = FindUpstreamPanels(panel);

            if (iSizeOCP_Shared == FamilyOptions.iSharedParameter_UseParameter)
            {
                // In shared-parameter mode the trip comes straight from the panel parameter named
                // in the settings, taken as an absolute value, so a stored -200 gives 200. The
                // other OCP settings are not consulted.
                iAmpacity = Math.Abs(DMUtil.GetParamReturnInt(panel, infoPanel.GetString(UIForm.PanelFields.sSizeOCP_SharedParameter + sFeeder), false));
            }
            else
            {
                List<ElectricalSystem> feeders = FindFeeders(panel);
                // The connection type stays standard unless a matching feeder system exists. For
                // example, with two feeder systems found and iFeederNumber 2, feeders[1] is
                // checked.
                int iFeederConnectionType = iConnectionTypeStandard; //standard feeder

                //FIND CONNECTION TYPE
                if (feeders.Count >= iFeederNumber)
                {
                    ElectricalSystem feederSystem = feeders[iFeederNumber - 1];
                    iFeederConnectionType = GetFeederConnectionType(feederSystem);
                }

                // The trip stays 0 when OCP is NONE. It also stays 0 when OCP is automatic and
                // either the matching upstream element is a transformer or the feeder uses a
                // double or feedthrough connection. Automatic settings that fail this test go on
                // to the branches below.
                if (iSizeOCP == FamilyOptions.NONE || ((iSizeOCP == FamilyOptions.AUTOMATIC || iSizeOCP == FamilyOptions.AUTOMATIC_SharedParameter) && upstreamPanels.Count >= iFeederNumber && (IsXFMR(upstreamPanels[iFeederNumber - 1]) || iFeederConnectionType == iConnectionTypeDouble || iFeederConnectionType == iConnectionTypeFeedthrough)))
                {
                    //auto from xfmr
                }
                else if (iSizeOCP == FamilyOptions.WIRE_AMPACITY)
                {
                    // The wire string is first resolved to a row index in the wire ampacity table,
                    // which is held in the document's data storage. That row's iAmpacity field is
                    // the trip.
                    Autodesk.Revit.DB.ExtensibleStorage.Schema schemaWireAmpacity = ElectricalSchemas.GetWireAmpacitySchema();
                    DMTable tableWireAmpacity = new DMTable(schemaWireAmpacity, ElementInfo.GetDocumentDataStorage(panel));

                    int iIndexWireAmpacity = tableWireAmpacity.GetFieldInt("sxWireAmpacity", sxWireOCP, panel.Name, ref bDisplayError);
                    iAmpacity = tableWireAmpacity.GetFieldInt("iAmpacity", iIndexWireAmpacity);
                }
                else
                {
                    // A negative result from the default main breaker lookup is clamped to 0, so
                    // -1 becomes 0.
                    iAmpacity = GetDefaultMainBreaker(panel, ref bDisplayError, iFeederNumber);
                    if (iAmpacity < 0) iAmpacity = 0;
                }
            }

            return iAmpacity;
        }

        /// <summary>
        /// Shorter form of GetFeederCalloutFromInfoComplete that keeps only the text, ampacity,
        /// conduit and ground outputs. The areas, counts, fill ratio, parallel runs, service-ground
        /// and isolated-ground results are computed and then dropped.
        /// </summary>
        public static void GetFeederCalloutFromInfoSimple(DMElementInfo infoPanel, Autodesk.Revit.DB.FamilyInstance panel, int iFeederNumber,
            out string sFeeder, out string sFeederCompact, out string sFeederHR, 
            FeederTagOptions tag,
            out int iAmpacity,
            out string sConduitFill,
            out string sConduitSize, out string sxConduitSize,
            out string sNeutral,
            out string sGround, out string sxWireSizeGround,
            ref bool bDisplayError)
        {
            double dConduitFill;
            double dConductorArea, dNeutralArea, dGroundArea, dConduitArea;
            int iNeutralCount;
            int iParallelRuns;
            bool bIG;
            bool bServiceGround;
            GetFeederCalloutFromInfoComplete(infoPanel, panel, iFeederNumber, 
                out sFeeder, out sFeederCompact, out sFeederHR, 
                tag, 
                out iAmpacity, out sConduitFill, out dConduitFill, 
                out sConduitSize, out sxConduitSize, 
                out sNeutral, out sGround, out sxWireSizeGround, out bServiceGround,
                out bIG,
                out dConduitArea, out dConductorArea, out dNeutralArea, out iNeutralCount, out dGroundArea,
                out iParallelRuns,
                ref bDisplayError);
        }

        /// <summary>
        /// Builds a feeder callout from the panel's stored settings. Every out value is first set
        /// to an empty or zero default, so the early returns for a custom conductor or a failed
        /// conductor lookup still leave the caller with defined values. Otherwise it resolves the
        /// OCP wire ampacity string, the neutral, ground and isolated-ground choices and the
        /// conversion options, then hands the callout work to GetFeederCalloutComplete.
        /// </summary>
        public static void GetFeederCalloutFromInfoComplete(DMElementInfo infoPanel, Autodesk.Revit.DB.FamilyInstance panel, int iFeederNumber,
            out string sFeeder, out string sFeederCompact, out string sFeederHR,
            FeederTagOptions tagOptions,
            out int iAmpacity,
            out string sConduitFill, out double dConduitFill,
            out string sConduitSize, out string sxConduitSize,
            out string sNeutral,
            out string sGround, out string sxWireSizeGround,
            out bool bServiceGround,
            out bool bIG,
            out double dConduitArea, out double dConductorArea, out double dNeutralArea, out int iNeutralCount, out double dGroundArea,
            out int iParallelRuns,
            ref bool bDisplayError)
        {
            sFeeder = "";
            sFeederCompact = "";
            sFeederHR = "";
            sConduitFill = "";
            dConduitFill = 0;
            sConduitSize = "";
            sxConduitSize = "";
            sNeutral = "";
            sGround = "";
            sxWireSizeGround = "";
            bServiceGround = false;
            bIG = false;
            dConduitArea = 0;
            dConductorArea = 0;
            dNeutralArea = 0;
            dGroundArea = 0;
            iParallelRuns = 0;
            iNeutralCount = 0;
            iAmpacity = 0;

            if (tagOptions != null)
            {
                // Clearing Tag stops a Tag left by an earlier call from carrying into this one.
                // DoExport passes one options object for both feeders.
                tagOptions.Tag = null;
            }

            string sFeederCustom = "";
            // A custom conductor string replaces the whole callout. The same text goes into the
            // full, compact and HR outputs, and the ampacity, conduit and ground outputs keep
            // their defaults.
            if (GetCustomFeederConductor(infoPanel, iFeederNumber, out sFeederCustom))
            {
                sFeeder = sFeederCustom;
                sFeederCompact = sFeederCustom;
                sFeederHR = sFeederCustom;
                return;
            }

            string sxWire = "";
            string sxBreakerAmpacityAutomatic = "";
            // If no conductor can be resolved, the method returns with every output still at its
            // default.
            if (!GetFeederConductor(infoPanel, panel,iFeederNumber, false, out sxWire, out sxBreakerAmpacityAutomatic, ref bDisplayError))
            {
                return;
            }

            string sFeederOCP = "";
            if (iFeederNumber == 2)
            {
                sFeederOCP = "2";
            }

            int iSizeOCP = infoPanel.GetInt("iSizeOCP" + sFeederOCP);
            int iSizeOCP_Shared = infoPanel.GetInt(UIForm.PanelFields.iSizeOCP_SharedParameter + sFeederOCP);
            string sxWireOCP = DMUtil.StripNegativeSign(infoPanel.GetString("sxWireAmpacityOCP" + sFeederOCP));
            string sxWireAmpacityActual = "";
            // sxWireAmpacityActual is the wire ampacity string that matches the OCP rating. The
            // shared-parameter, wire-table and default-breaker modes each obtain an amp value and
            // convert it with GetSxWireAmpacityFromAmps under the feeder's conductor sizing
            // option. NONE instead reuses the conductor string returned by GetFeederConductor.
            if (iSizeOCP_Shared == FamilyOptions.iSharedParameter_UseParameter)
            {
                // As in GetFeederOCPTrip, the parameter value is taken as absolute, so -100 and
                // 100 give the same trip.
                int iTripAmps = Math.Abs(DMUtil.GetParamReturnInt(panel, infoPanel.GetString(UIForm.PanelFields.sSizeOCP_SharedParameter + sFeederOCP), false));
                sxWireAmpacityActual = WireAmpacity.GetSxWireAmpacityFromAmps(iTripAmps, panel.Document, true, false, false, infoPanel.GetInt("iSizeConductorOption" + sFeederOCP), panel.Name, ref bDisplayError);
            }
            else if (iSizeOCP == FamilyOptions.NONE)
            {
                sxWireAmpacityActual = sxWire;
            }
            else if (iSizeOCP == FamilyOptions.WIRE_AMPACITY)
            {
                Autodesk.Revit.DB.ExtensibleStorage.Schema schemaWireAmpacity = ElectricalSchemas.GetWireAmpacitySchema();
                DMTable tableWireAmpacity = new DMTable(schemaWireAmpacity, ElementInfo.GetDocumentDataStorage(panel));

                int iIndexWireAmpacity = tableWireAmpacity.GetFieldInt("sxWireAmpacity", sxWireOCP, panel.Name, ref bDisplayError);
                // This round trip turns the stored OCP wire string into amps, then back into a
                // wire string under the current conductor sizing option.
                int iAmpsActual = tableWireAmpacity.GetFieldInt("iAmpacity", iIndexWireAmpacity);
                sxWireAmpacityActual = WireAmpacity.GetSxWireAmpacityFromAmps(iAmpsActual, panel.Document, true, false, false, infoPanel.GetInt("iSizeConductorOption" + sFeederOCP), panel.Name, ref bDisplayError);
            }
            else
            {
                // Maps the suffix back to a feeder number: "2" gives 2 and anything else gives 1,
                // so feeder number 0 is treated as feeder 1 here.
                int iFeederNumberForMainBrkr = 1;
                if (sFeederOCP == "2")
                    iFeederNumberForMainBrkr = 2;
                int iMainBreaker = GetDefaultMainBreaker(panel, ref bDisplayError, iFeederNumberForMainBrkr);
                sxWireAmpacityActual = WireAmpacity.GetSxWireAmpacityFromAmps(iMainBreaker, panel.Document, true, false, false, infoPanel.GetInt("iSizeConductorOption" + sFeederOCP), panel.Name, ref bDisplayError);
            }

            int iSizeNeutral;
            string sxWireSizeNeutral;
            int iSizeGround;
            string sxWireSizeGroundOption;
            // The choice follows the key suffix: feeder 1 settings come from GetNeutral and
            // GetGround, and feeder 2 settings from GetNeutral2 and GetGround2.
            if (sFeederOCP == "")
            {
                GetNeutral(infoPanel, panel, out iSizeNeutral, out sxWireSizeNeutral);
                GetGround(infoPanel, panel, out iSizeGround, out sxWireSizeGroundOption);
            }
            else
            {
                GetNeutral2(infoPanel, panel, out iSizeNeutral, out sxWireSizeNeutral);
                GetGround2(infoPanel, panel, out iSizeGround, out sxWireSizeGroundOption);
            }

            // Equipment without a neutral forces neutral option 2, whatever option was stored.
            if (!HasNeutral(panel))
            {
                iSizeNeutral = 2; //NO NEUTRAL IN SINGLE PHASE TRANSFORMER
            }

            // The isolated-ground choice is keyed on iFeederNumber == 1, so any other number,
            // including 0, reads the feeder 2 setting through GetIG2.
            if (iFeederNumber == 1)
            {
                GetIG(infoPanel, panel, out bIG);
            }
            else
            {
                GetIG2(infoPanel, panel, out bIG);
            }

            // The conversion options carry the feeder's ambient temperature, phase count and
            // conductor sizing option. bDoubleNeutral is set for neutral option DOUBLE or 5, and
            // bUserSelectedConductor is set when the conductor mode is WIRE_AMPACITY. Ambient
            // temperature errors are not displayed on this path.
            Circuit.WireAmpacityConvertOptions convertOptions = new Circuit.WireAmpacityConvertOptions();
            convertOptions.iAmbientTemp = infoPanel.GetInt("iAmbientTemp" + sFeederOCP);
            convertOptions.dAmbientTemp = infoPanel.GetDouble("dAmbientTemp" + sFeederOCP);
            convertOptions.bDisplayAmbientTempError = false;
            convertOptions.bStandardFeeder = true;
            convertOptions.bDoubleNeutral = (iSizeNeutral == FamilyOptions.DOUBLE || iSizeNeutral == 5);
            convertOptions.iPoles = GetVoltagePhases(panel);
            convertOptions.bUserSelectedConductor = infoPanel.GetInt("iSizeConductor" + sFeederOCP) == FamilyOptions.WIRE_AMPACITY;
            convertOptions.ixSizingOptionConductor = infoPanel.GetInt("iSizeConductorOption" + sFeederOCP);
            // Arguments map by position, not by name. sxWireAmpacityActual becomes the callee's
            // sxBreakerAmpacity, sxWire is passed by ref as its sxWireAmpacityActual, and
            // sxBreakerAmpacityAutomatic becomes its sxWireAmpacityAutomatic. Reordering these
            // arguments would silently swap the strings.
            GetFeederCalloutComplete(panel, iFeederNumber, out sFeeder, out sFeederCompact, out sFeederHR,
                tagOptions,
                out iAmpacity, out sConduitFill, out dConduitFill, out sConduitSize, out sxConduitSize,
                out sNeutral, out sGround, out sxWireSizeGround, out bServiceGround,
                out dConduitArea, out dConductorArea, out dNeutralArea, out iNeutralCount, out dGroundArea,
                out iParallelRuns,
                sxWireAmpacityActual,
                ref sxWire,
                sxBreakerAmpacityAutomatic,
                iSizeNeutral, sxWireSizeNeutral,
                iSizeGround, sxWireSizeGroundOption,
                infoPanel.GetInt("iSizeConduit" + sFeederOCP), infoPanel.GetString("sxConduitSize" + sFeederOCP),
                bIG,
                GetVoltagePhases(panel),
                convertOptions,
                ref bDisplayError);
        }

        /// <summary>
        /// Produces the callout through Circuit.GetWireCallout. Before that call it decides whether
        /// the feeder is supplied from a transformer and applies any custom feeder id to the tag.
        /// The method is public and takes explicit sizing options, so it applies the no-neutral
        /// override to iSizeNeutral itself rather than relying on the caller.
        /// </summary>
        public static void GetFeederCalloutComplete(Autodesk.Revit.DB.FamilyInstance panel, int iFeederNumber,
            out string sFeeder, out string sFeederCompact, out string sFeederHR,
            FeederTagOptions tag,
            out int iAmpacity,
            out string sConduitFill, out double dConduitFill,
            out string sConduitSize, out string sxConduitSizeReturn,
            out string sNeutral,
            out string sGround, out string sxWireSizeGroundOutput,
            out bool bServiceGround,
            out double dConduitArea, out double dConductorArea, out double dNeutralArea, out int iNeutralCount, out double dGroundArea,
            out int iParallelRuns,
            string sxBreakerAmpacity,
            ref string sxWireAmpacityActual, string sxWireAmpacityAutomatic,
            int iSizeNeutral, string sxWireSizeNeutral,
            int iSizeGround, string sxWireSizeGround,
            int iSizeConduit, string sxConduitSize,
            bool bIG,
            int iPhases,
            Circuit.WireAmpacityConvertOptions convertOptions,
            ref bool bDisplayError)
        {
            if (!HasNeutral(panel))
            {
                iSizeNeutral = 2;
            }

            string sxWireGroundOutputCustom;

            // bFeedFromXfmr is true when nothing feeds the panel; otherwise it tests the upstream
            // element that matches the feeder number. For example, feeder 2 with only one upstream
            // panel matches neither index test, so the flag stays false.
            List<FamilyInstance> feederPanels = FindUpstreamPanels(panel);
            bool bFeedFromXfmr = false;
            if (feederPanels.Count == 0)
            {
                bFeedFromXfmr = true; //SINGLE FEED
            }
            else if ((iFeederNumber == 0 || iFeederNumber == 1) && feederPanels.Count >= 1)
            {
                bFeedFromXfmr = IsXFMR(feederPanels[0]);
            }
            else if (iFeederNumber == 2 && feederPanels.Count >= 2)
            {
                bFeedFromXfmr = IsXFMR(feederPanels[1]);
            }

            // The custom feeder id is read from the panel's own stored info, which is fetched here
            // because this method receives no info object.
            DMElementInfo infoPanel = ElementInfo.GetPanelInfo(panel);
            string sFeederCustomIdPanel;
            if (GetCustomFeederId(infoPanel, iFeederNumber, out sFeederCustomIdPanel))
            {
                // The feeder id is set only when tag.Tag exists. GetFeederCalloutFromInfoComplete
                // sets Tag to null before it calls this method.
                if (tag!=null && tag.Tag!=null)
                {
                    tag.Tag.FeederId = sFeederCustomIdPanel;
                }
            }

            // Circuit.GetWireCallout produces all the text, sizes and areas. This method adds only
            // the transformer-feed flag, together with the options and phase count the caller
            // passed in.
            Circuit.GetWireCallout(panel.Document, panel.Name,
                out sFeeder, out sFeederCompact, out sFeederHR,
                tag,
                out iAmpacity, out sConduitFill, out dConduitFill, out sConduitSize, out sxConduitSizeReturn,
                out sxWireGroundOutputCustom, out sNeutral, out sGround, out sxWireSizeGroundOutput, out bServiceGround,
                out dConduitArea, out dConductorArea, out dNeutralArea, out iNeutralCount, out dGroundArea,
                out iParallelRuns,
                sxBreakerAmpacity, ref sxWireAmpacityActual, sxWireAmpacityAutomatic,
                iSizeNeutral, sxWireSizeNeutral,
                iSizeGround, sxWireSizeGround,
                iSizeConduit, sxConduitSize,
                bIG,
                iPhases,
                bFeedFromXfmr,
                convertOptions,
                ref bDisplayError);
        }
        
        /// <summary>
        /// Makes sFamilyType the current type of the family document, then returns its summed
        /// connector load. Returns 0 when the document is null or is not a family document. The
        /// document's current type stays changed after the call.
        /// </summary>
        public static double GetConnectedLoad_Family(Autodesk.Revit.DB.Document familyDoc, string sFamilyType)
        {
            double dLoad = 0;

            if (familyDoc != null && familyDoc.IsFamilyDocument)
            {
                DMUtil.SetFamilyType(familyDoc, sFamilyType);
                dLoad = GetConnectedLoad_Family_Helper(familyDoc);
            }

            return dLoad;
        }

        /// <summary>
        /// Same as the string overload, but it selects the type object directly. A null type gives
        /// 0 and leaves the document untouched.
        /// </summary>
        public static double GetConnectedLoad_Family(Autodesk.Revit.DB.Document familyDoc, FamilyType ft)
        {
            double dLoad = 0;

            if (familyDoc != null && familyDoc.IsFamilyDocument && ft != null)
            {
                familyDoc.FamilyManager.CurrentType = ft;
                dLoad = GetConnectedLoad_Family_Helper(familyDoc);
            }

            return dLoad;
        }

        /// <summary>
        /// Adds Device.GetConnectorLoad for every connector element in the family document, under
        /// whatever family type is current. A family with no connector elements gives 0.
        /// </summary>
        public static double GetConnectedLoad_Family_Helper(Autodesk.Revit.DB.Document familyDoc)
        {
            double dLoad = 0;
            FilteredElementCollector fec = new FilteredElementCollector(familyDoc);
            fec.OfClass(typeof(ConnectorElement));

            foreach (ConnectorElement ce in fec.ToElements())
            {
                dLoad += Device.GetConnectorLoad(ce, null);
            }

            return dLoad;
        }

        /// <summary>
        /// Returns the first connector linked to this one that belongs to a different element and
        /// is not a reference connector, or null when there is none.
        /// </summary>
        static Connector GetConnectedConnector(Connector connector)
        {
            Connector connectedConnector = null;
            ConnectorSet allCons = connector.AllRefs;

            foreach (Connector conn in allCons)
            {
                if (ConnectorType.Reference == conn.ConnectorType || conn.Owner.Id.Equals(connector.Owner.Id))
                    continue;
                connectedConnector = conn;
                break;
            }

            return connectedConnector;
        }

        /// <summary>
        /// Reads the element's built-in circuit rating parameter as a raw double, with no unit
        /// conversion. Returns 0 when the element lacks the parameter.
        /// </summary>
        public static double GetCalculatedAmps(FamilyInstance panel)
        {
            Parameter CalcAmpsParam = panel.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_RATING_PARAM);
            double dCalcAmps = 0;
            if (CalcAmpsParam != null)
            {
                dCalcAmps = CalcAmpsParam.AsDouble();
            }
            return dCalcAmps;
        }

        /// <summary>
        /// Reads the panel's total estimated load parameter as a raw double, or 0 when the
        /// parameter is absent.
        /// </summary>
        public static double GetConnectedAmps(FamilyInstance panel)
        {
            Parameter LoadAmpsParam = panel.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_TOTALESTLOAD_PARAM);
            double dLoadAmps = 0;
            if (LoadAmpsParam != null)
            {
                dLoadAmps = LoadAmpsParam.AsDouble();
            }
            return dLoadAmps;
        }

        /// <summary>
        /// Converts the transformer's connected kVA to amps using its line-to-line and
        /// line-to-neutral voltages. The three-phase flag is true only when the phase count is
        /// exactly 3.
        /// </summary>
        public static double GetConnectedAmpsPrimary(FamilyInstance xfmr)
        {
            return DMUtil.kvaToAmps(GetConnectedKVA(xfmr), GetVoltageLineToLine(xfmr), GetVoltageLineToNeutral(xfmr), GetVoltagePhases(xfmr) == 3);
        }

        /// <summary>
        /// Same conversion as GetConnectedAmpsPrimary, but starting from calculated kVA.
        /// </summary>
        public static double GetCalculatedAmpsPrimary(FamilyInstance xfmr)
        {
            return DMUtil.kvaToAmps(GetCalculatedKVA(xfmr), GetVoltageLineToLine(xfmr), GetVoltageLineToNeutral(xfmr), GetVoltagePhases(xfmr) == 3);
        }

        /// <summary>
        /// Reads the calculated kVA parameter in Revit's internal units and converts it with
        /// RevitGetKVAConversion. A missing parameter is converted as 0.
        /// </summary>
        public static double GetCalculatedKVA(FamilyInstance panel)
        {
            Parameter CalcKVAParam = panel.get_Parameter(BuiltInParameter.RBS_ELEC_TRANSFORMER_CALCULATED_KVA);
            double dCalc = 0;
            if (CalcKVAParam != null)
            {
                dCalc = CalcKVAParam.AsDouble();
            }
            return DMUtil.RevitGetKVAConversion(dCalc);
        }

        /// <summary>
        /// Connected kVA is read and converted the same way as calculated kVA, and a missing
        /// parameter is also converted as 0.
        /// </summary>
        public static double GetConnectedKVA(FamilyInstance panel)
        {
            Parameter ConnectedKVAParam = panel.get_Parameter(BuiltInParameter.RBS_ELEC_TRANSFORMER_CONNECTED_KVA);
            double dConnected = 0;
            if (ConnectedKVAParam != null)
            {
                dConnected = ConnectedKVAParam.AsDouble();
            }
            return DMUtil.RevitGetKVAConversion(dConnected);
        }

        /// <summary>
        /// Writes one equipment record as consecutive lines. Apart from a few marker lines the
        /// fields carry no labels, so the position of every WriteLine is part of the format.
        /// Adding, removing or reordering a line shifts every field after it. The shared fields and
        /// feeder blocks come first, and the transformer-only or panel-only fields come last.
        /// </summary>
        public static void DoExport(FamilyInstance distributionEquipment, DMElementInfo infoDoc, System.IO.StreamWriter fExport)
        {
            DMElementInfo infoPanel = ElementInfo.GetPanelInfo(distributionEquipment);

            List<ElectricalSystem> feeders = FindFeeders(distributionEquipment);
            
            // The opening marker and the final trailing block are chosen by the same IsXFMR test,
            // so they always agree.
            if (IsXFMR(distributionEquipment))
            {
                fExport.WriteLine("<TRANSFORMER>");
            }
            else
            {
                fExport.WriteLine("<PANEL>");
            }
            fExport.WriteLine(GetIxPanelExport(distributionEquipment, infoPanel));
            fExport.WriteLine("<NAME>");
            fExport.WriteLine(distributionEquipment.Name);
            fExport.WriteLine("</NAME>");

            Export.WriteLineBool(HasTaps(distributionEquipment), fExport); //BRANCH BREAKER TYPE
            fExport.WriteLine(NumberOfCircuits(distributionEquipment).ToString());

            // A transformer with nothing upstream writes four UTILITY lines in place of the four
            // primary voltage values, which keeps the line count unchanged.
            if (IsXFMR(distributionEquipment) && FindUpstreamPanels(distributionEquipment).Count == 0)
            {
                //SINGLE FEED
                fExport.WriteLine("UTILITY");
                fExport.WriteLine("UTILITY");
                fExport.WriteLine("UTILITY");
                fExport.WriteLine("UTILITY");
            }
            else
            {
                fExport.WriteLine(GetVoltageLineToLine(distributionEquipment).ToString());
                fExport.WriteLine(GetVoltageLineToNeutral(distributionEquipment).ToString());
                fExport.WriteLine(GetVoltagePhases(distributionEquipment).ToString());
                fExport.WriteLine(GetVoltageWires(distributionEquipment).ToString());
            }

            fExport.WriteLine(GetAICRating(distributionEquipment).ToString());
            fExport.WriteLine(Export.GetParameter(distributionEquipment, BuiltInParameter.RBS_ELEC_PANEL_NUMBER_OF_POLES_PARAM));
            // Feeder length is written for the first feeder system, or 0 when the equipment has
            // none.
            if (feeders.Count > 0)
            {
                fExport.WriteLine(GetFeederLength(distributionEquipment, infoPanel, feeders[0], 1).ToString());
            }
            else
            {
                fExport.WriteLine("0");
            }
            // Passing null requests the model bounding box rather than a view-specific one. Its
            // top Z is written, or an empty line when there is no box.
            BoundingBoxXYZ Box3d = distributionEquipment.get_BoundingBox(null);
            if (Box3d != null)
            {
                fExport.WriteLine(Box3d.Max.Z.ToString());
            }
            else
            {
                fExport.WriteLine("");
            }
            // The amp values use the default double ToString, so their decimal separator follows
            // the current culture.
            fExport.WriteLine(GetConnectedAmps(distributionEquipment).ToString());
            fExport.WriteLine(GetCalculatedAmps(distributionEquipment).ToString());

            int iLugs = GetLugs(distributionEquipment);

            // iLugs goes through the int overload of WriteLine, which formats it the same as
            // ToString.
            fExport.WriteLine(iLugs);
            fExport.WriteLine(0); //iGecHub is not used

            Export.WriteLineLocation(distributionEquipment, fExport);
            
            string sFeeder;
            string sFeederCompact;
            string sFeederHR;
            // One tag options object is shared by both feeder calls;
            // GetFeederCalloutFromInfoComplete clears its Tag each time.
            FeederTagOptions feederTag = new FeederTagOptions(distributionEquipment.Document);
            string sConduitSize;
            string sConduitFill;
            string sxConduitSize;
            string sNeutral;
            string sGround;
            bool bFeederError = false;
            int iAmpacity;
            // sGround is passed for both the ground text output and the ground wire size output.
            // Both out parameters therefore alias one variable, which ends up holding whichever
            // value the callee writes last. The feeder 2 call below uses a separate sFeederGround
            // for the second slot.
            GetFeederCalloutFromInfoSimple(infoPanel, distributionEquipment, 1, out sFeeder, out sFeederCompact, out sFeederHR, feederTag, out iAmpacity, out sConduitFill,
                out sConduitSize, out sxConduitSize, out sNeutral, out sGround, out sGround, ref bFeederError);

            fExport.WriteLine(sFeeder);
            fExport.WriteLine(iAmpacity.ToString());

            // The feeder 1 OCP field writes one of: the shared parameter's string value; AUTO for
            // automatic, default or any unrecognised mode; NONE; or the stored wire string for
            // WIRE_AMPACITY. That stored string is written as read, without StripNegativeSign.
            int iSizeOCP = infoPanel.GetInt("iSizeOCP");
            int iSizeOCP_Shared = infoPanel.GetInt(UIForm.PanelFields.iSizeOCP_SharedParameter);

            if (iSizeOCP_Shared == FamilyOptions.iSharedParameter_UseParameter)
            {
                fExport.WriteLine(DMUtil.GetParamReturnString(distributionEquipment, infoPanel.GetString(UIForm.PanelFields.sSizeOCP_SharedParameter)));
            }
            else if (iSizeOCP == FamilyOptions.AUTOMATIC || iSizeOCP == FamilyOptions.DEFAULT || iSizeOCP == FamilyOptions.AUTOMATIC_SharedParameter)
            {
                fExport.WriteLine("AUTO");
            }
            else if (iSizeOCP == FamilyOptions.NONE)
            {
                fExport.WriteLine("NONE");
            }
            else if (iSizeOCP == FamilyOptions.WIRE_AMPACITY)
            {
                string sOCP = infoPanel.GetString("sxWireAmpacityOCP");
                fExport.WriteLine(sOCP);
            }
            else
            {
                fExport.WriteLine("AUTO");
            }

            // The conductor mode maps the same way, with CUSTOM as an extra value and the stored
            // conductor wire string for WIRE_AMPACITY.
            int iSizeE = infoPanel.GetInt("iSizeConductor");
            if (iSizeE == FamilyOptions.AUTOMATIC)
            {
                fExport.WriteLine("AUTO");
            }
            else if (iSizeE == FamilyOptions.NONE)
            {
                fExport.WriteLine("NONE");
            }
            else if (iSizeE == FamilyOptions.WIRE_AMPACITY)
            {
                string sxE = infoPanel.GetString("sxWireAmpacityConductor");
                fExport.WriteLine(sxE);
            }
            else if (iSizeE == FamilyOptions.CUSTOM)
            {
                fExport.WriteLine("CUSTOM");
            }
            else
            {
                fExport.WriteLine("AUTO");
            }

            // The frame size follows the OCP pattern, with the shared parameter taking precedence
            // over the stored mode.
            int iSizeF = infoPanel.GetInt("iSizeFrame");
            int iSizeF_SharedParameter = infoPanel.GetInt(UIForm.PanelFields.iSizeFrame_SharedParameter);
            if (iSizeF_SharedParameter == FamilyOptions.iSharedParameter_UseParameter)
            {
                fExport.WriteLine(DMUtil.GetParamReturnString(distributionEquipment, infoPanel.GetString(UIForm.PanelFields.sSizeFrame_SharedParameter)));
            }
            else if (iSizeF == FamilyOptions.AUTOMATIC)
            {
                fExport.WriteLine("AUTO");
            }
            else if (iSizeF == FamilyOptions.NONE)
            {
                fExport.WriteLine("NONE");
            }
            else if (iSizeF == FamilyOptions.WIRE_AMPACITY)
            {
                string sxF = infoPanel.GetString("sxWireAmpacityFrame");
                fExport.WriteLine(sxF);
            }
            else
            {
                fExport.WriteLine("AUTO");
            }

            // The neutral field is NONE when there is no neutral, DOUBLE for the double option,
            // the stored size string for option 3, and SAME for every other option.
            if (!HasNeutral(distributionEquipment)) //SINGLE PHASE TRANSFORMER
            {
                fExport.WriteLine("NONE");
            }
            else
            {
                int iSizeN;
                string sxN;

                GetNeutral(infoPanel, distributionEquipment, out iSizeN, out sxN);
                if (iSizeN == FamilyOptions.DOUBLE)
                {
                    fExport.WriteLine("DOUBLE");
                }
                else if (iSizeN == 3)
                {
                    fExport.WriteLine(sxN);
                }
                else
                {
                    fExport.WriteLine("SAME");
                }
            }

            // A ground string from the callout is written unchanged. Otherwise the stored ground
            // option is mapped: 0 writes EQUIPMENT, 1 SERVICE, 2 NONE, 3 the stored size string,
            // and 4 or any other value AUTO. In that branch GetGround overwrites sGround with the
            // stored size string.
            if (sGround != "")
            {
                fExport.WriteLine(sGround);
            }
            else
            {
                int iSizeG;
                GetGround(infoPanel, distributionEquipment, out iSizeG, out sGround);
                if (iSizeG == 4)
                {
                    fExport.WriteLine("AUTO");
                }
                else if (iSizeG == 0)
                {
                    fExport.WriteLine("EQUIPMENT");
                }
                else if (iSizeG == 1)
                {
                    fExport.WriteLine("SERVICE");
                }
                else if (iSizeG == 2)
                {
                    fExport.WriteLine("NONE");
                }
                else if (iSizeG == 3)
                {
                    fExport.WriteLine(sGround);
                }
                else
                {
                    fExport.WriteLine("AUTO");
                }
            }

            bool bIGPanel;
            GetIG(infoPanel, distributionEquipment, out bIGPanel);
            Export.WriteLineBool(bIGPanel, fExport);

            // For automatic conduit, the size computed by the callout is written, or NONE when the
            // callout produced no size. WIRE_AMPACITY writes the stored conduit size, and
            // unrecognised modes write AUTO.
            int iSizeConduit = infoPanel.GetInt("iSizeConduit");
            if (iSizeConduit == FamilyOptions.AUTOMATIC)
            {
                if (sxConduitSize != "")
                {
                    fExport.WriteLine(sxConduitSize);
                }
                else
                {
                    fExport.WriteLine("NONE");
                }
            }
            else if (iSizeConduit == FamilyOptions.NONE)
            {
                fExport.WriteLine("NONE");
            }
            else if (iSizeConduit == FamilyOptions.WIRE_AMPACITY)
            {
                fExport.WriteLine(infoPanel.GetString("sxConduitSize"));
            }
            else
            {
                fExport.WriteLine("AUTO");
            }

            // A second feeder system produces the FEEDER2 marker, then a block that repeats the
            // feeder 1 fields in the same order using the suffixed keys and the ...2 getters.
            // Without one, a single NOFEEDER2 line stands in for the whole block.
            if (feeders.Count > 1)
            {
                fExport.WriteLine("FEEDER2");

                fExport.WriteLine(GetFeederLength(distributionEquipment, infoPanel, feeders[1], 2).ToString());
                string sFeederGround;
                // Feeder 2 reuses feeder 1's output variables, so every value written from here to
                // the end of this block belongs to feeder 2.
                GetFeederCalloutFromInfoSimple(infoPanel, distributionEquipment, 2, out sFeeder, out sFeederCompact, out sFeederHR, feederTag, out iAmpacity, out sConduitFill,
                    out sConduitSize, out sxConduitSize, out sNeutral, out sGround, out sFeederGround, ref bFeederError);
                fExport.WriteLine(sFeeder);
                fExport.WriteLine(iAmpacity.ToString());

                iSizeOCP = infoPanel.GetInt("iSizeOCP2");
                iSizeOCP_Shared = infoPanel.GetInt(UIForm.PanelFields.iSizeOCP_SharedParameter2);
                if (iSizeOCP_Shared == FamilyOptions.iSharedParameter_UseParameter)
                {
                    fExport.WriteLine(DMUtil.GetParamReturnString(distributionEquipment, infoPanel.GetString(UIForm.PanelFields.sSizeOCP_SharedParameter2)));
                }
                else if (iSizeOCP == FamilyOptions.AUTOMATIC || iSizeOCP == FamilyOptions.DEFAULT || iSizeOCP == FamilyOptions.AUTOMATIC_SharedParameter)
                {
                    fExport.WriteLine("AUTO");
                }
                else if (iSizeOCP == FamilyOptions.NONE)
                {
                    fExport.WriteLine("NONE");
                }
                else if (iSizeOCP == FamilyOptions.WIRE_AMPACITY)
                {
                    string sOCP = infoPanel.GetString("sxWireAmpacityOCP2");
                    fExport.WriteLine(sOCP);
                }
                else
                {
                    fExport.WriteLine("AUTO");
                }

                iSizeE = infoPanel.GetInt("iSizeConductor2");
                if (iSizeE == FamilyOptions.AUTOMATIC)
                {
                    fExport.WriteLine("AUTO");
                }
                else if (iSizeE == FamilyOptions.NONE)
                {
                    fExport.WriteLine("NONE");
                }
                else if (iSizeE == FamilyOptions.WIRE_AMPACITY)
                {
                    string sxE = infoPanel.GetString("sxWireAmpacityConductor2");
                    fExport.WriteLine(sxE);
                }
                else if (iSizeE == FamilyOptions.CUSTOM)
                {
                    fExport.WriteLine("CUSTOM");
                }
                else
                {
                    fExport.WriteLine("AUTO");
                }

                iSizeF = infoPanel.GetInt("iSizeFrame2");
                iSizeF_SharedParameter = infoPanel.GetInt(UIForm.PanelFields.iSizeFrame_SharedParameter2);
                if (iSizeF_SharedParameter == FamilyOptions.iSharedParameter_UseParameter)
                {
                    fExport.WriteLine(DMUtil.GetParamReturnString(distributionEquipment, infoPanel.GetString(UIForm.PanelFields.sSizeFrame_SharedParameter2)));
                }
                else if (iSizeF == FamilyOptions.AUTOMATIC)
                {
                    fExport.WriteLine("AUTO");
                }
                else if (iSizeF == FamilyOptions.NONE)
                {
                    fExport.WriteLine("NONE");
                }
                else if (iSizeF == FamilyOptions.WIRE_AMPACITY)
                {
                    string sxF = infoPanel.GetString("sxWireAmpacityFrame2");
                    fExport.WriteLine(sxF);
                }
                else
                {
                    fExport.WriteLine("AUTO");
                }

                if (!HasNeutral(distributionEquipment)) //SINGLE PHASE TRANSFORMER
                {
                    fExport.WriteLine("NONE");
                }
                else
                {
                    int iSizeN;
                    string sxN;

                    GetNeutral2(infoPanel, distributionEquipment, out iSizeN, out sxN);
                    if (iSizeN == FamilyOptions.DOUBLE)
                    {
                        fExport.WriteLine("DOUBLE");
                    }
                    else if (iSizeN == 3)
                    {
                        fExport.WriteLine(sxN);
                    }
                    else
                    {
                        fExport.WriteLine("SAME");
                    }
                }

                // sFeederGround holds the ground wire size output of the feeder 2 callout. When it
                // is empty, the stored feeder 2 ground option is mapped the same way as for feeder
                // 1.
                if (sFeederGround != "")
                {
                    fExport.WriteLine(sFeederGround);
                }
                else
                {
                    int iSizeG;
                    GetGround2(infoPanel, distributionEquipment, out iSizeG, out sFeederGround);
                    if (iSizeG == 4)
                    {
                        fExport.WriteLine("AUTO");
                    }
                    else if (iSizeG == 0)
                    {
                        fExport.WriteLine("EQUIPMENT");
                    }
                    else if (iSizeG == 1)
                    {
                        fExport.WriteLine("SERVICE");
                    }
                    else if (iSizeG == 2)
                    {
                        fExport.WriteLine("NONE");
                    }
                    else if (iSizeG == 3)
                    {
                        fExport.WriteLine(sFeederGround);
                    }
                    else
                    {
                        fExport.WriteLine("AUTO");
                    }
                }
                
                bool bIGFeeder2;
                // Isolated ground for feeder 2 is read through GetIG2, which matches the key
                // suffix.
                GetIG2(infoPanel, distributionEquipment, out bIGFeeder2);
                Export.WriteLineBool(bIGFeeder2, fExport);

                iSizeConduit = infoPanel.GetInt("iSizeConduit2");
                if (iSizeConduit == FamilyOptions.AUTOMATIC)
                {
                    // sxConduitSize now holds feeder 2's result from the callout call above.
                    if (sxConduitSize != "")
                    {
                        fExport.WriteLine(sxConduitSize);
                    }
                    else
                    {
                        fExport.WriteLine("NONE");
                    }
                }
                else if (iSizeConduit == FamilyOptions.NONE)
                {
                    fExport.WriteLine("NONE");
                }
                else if (iSizeConduit == FamilyOptions.WIRE_AMPACITY)
                {
                    fExport.WriteLine(infoPanel.GetString("sxConduitSize2"));
                }
                else
                {
                    fExport.WriteLine("AUTO");
                }
            }
            else
            {
                fExport.WriteLine("NOFEEDER2");
            }

            // The custom format "#" rounds to a whole number and writes nothing for zero. For
            // example, 12345.6 becomes 12346 and 0 becomes an empty line.
            Export.WriteLineBool(infoPanel.GetBool("bFault"), fExport);
            fExport.WriteLine(infoPanel.GetDouble("dFault").ToString("#"));

            fExport.WriteLine(infoPanel.GetDouble("dFaultXRRatio").ToString("#"));
            // This document-level setting, defaulting to 1, chooses which pair of stored voltage
            // drops is written. 0 selects the Ignore values, 1 the Reset values, and any other
            // value the Include values. Each pair is written as feeder 1, then feeder 2.
            int iXFMRVoltageDrop = infoDoc.GetInt("iXFMRVoltageDrop", 1);
            if (iXFMRVoltageDrop == 0)
            {
                fExport.WriteLine(infoPanel.GetDouble("dVoltageDropIgnore").ToString());
                fExport.WriteLine(infoPanel.GetDouble("dVoltageDropIgnore2").ToString());
            }
            else if (iXFMRVoltageDrop == 1)
            {
                fExport.WriteLine(infoPanel.GetDouble("dVoltageDropReset").ToString());
                fExport.WriteLine(infoPanel.GetDouble("dVoltageDropReset2").ToString());
            }
            else
            {
                fExport.WriteLine(infoPanel.GetDouble("dVoltageDropInclude").ToString());
                fExport.WriteLine(infoPanel.GetDouble("dVoltageDropInclude2").ToString());
            }
            Export.WriteLineBool(infoPanel.GetBool("bArcCalcFault"), fExport);
            // The format "0.##" keeps at most two decimals and drops trailing zeros. For example,
            // 1.256 becomes 1.26 and 18.0 becomes 18.
            fExport.WriteLine(infoPanel.GetDouble("dArcGap").ToString("0.##")); 
            fExport.WriteLine(infoPanel.GetDouble("dArcWorkingDist").ToString("0.##")); 
            fExport.WriteLine(infoPanel.GetDouble("dArcCurrent100").ToString()); 
            fExport.WriteLine(infoPanel.GetDouble("dArcCurrent85").ToString()); 
            fExport.WriteLine(infoPanel.GetDouble("dArcTime100").ToString()); 
            fExport.WriteLine(infoPanel.GetDouble("dArcTime85").ToString()); 
            fExport.WriteLine(infoPanel.GetDouble("dArcIncidentEnergy100").ToString()); 
            fExport.WriteLine(infoPanel.GetDouble("dArcIncidentEnergy85").ToString()); 
            fExport.WriteLine(infoPanel.GetDouble("dArcFPBDistance").ToString()); 

            // The display flags are written as booleans through Export.WriteLineBool, in the order
            // feeder, voltage drop, fault.
            Export.WriteLineBool(infoPanel.GetBool("bDisplayFeeder"), fExport);
            Export.WriteLineBool(infoPanel.GetBool("bDisplayVD"), fExport);
            Export.WriteLineBool(infoPanel.GetBool("bDisplayFault"), fExport);


            Export.WriteLineBool(CanPanelDisplayOnSingleLine(distributionEquipment), fExport);

            // The trailing block depends on the equipment kind. Transformers write secondary
            // voltages, kVA, impedance, X/R ratio and K-factor. Panels write bus amps and the main
            // disconnect's type, trip and frame.
            if (IsXFMR(distributionEquipment))
            {
                fExport.WriteLine(GetSecondaryVoltageLineToLine(distributionEquipment).ToString());
                fExport.WriteLine(GetSecondaryVoltageLineToNeutral(distributionEquipment).ToString());
                fExport.WriteLine(GetSecondaryVoltagePhases(distributionEquipment).ToString());
                fExport.WriteLine(GetSecondaryVoltageWires(distributionEquipment).ToString());

                double dkVA = GetXFMRkVA(infoPanel, distributionEquipment);
                fExport.WriteLine(dkVA.ToString());

                double dImpedance1;
                // Impedance is derived from the kVA value just written. A constant true line is
                // written before the impedance and again before the X/R ratio.
                XFMRImpedance(infoPanel, distributionEquipment, dkVA, out dImpedance1);

                Export.WriteLineBool(true, fExport);
                fExport.WriteLine(dImpedance1.ToString());


                double dxrRatio;
                XFMRXRRatio(infoPanel, distributionEquipment, out dxrRatio);

                Export.WriteLineBool(true, fExport);
                fExport.WriteLine(dxrRatio.ToString());

                // The stored K-factor defaults to 1. The values 4, 9, 13, 20, 30 and 40 map to
                // labels such as K-13, while 1 and every other value write an empty line.
                switch (infoPanel.GetInt("iXFMR_kFactor",1))
                {
                    case 1:
                        fExport.WriteLine(""); //NONE
                        break;
                    case 4:
                        fExport.WriteLine("K-4");
                        break;
                    case 9:
                        fExport.WriteLine("K-9");
                        break;
                    case 13:
                        fExport.WriteLine("K-13");
                        break;
                    case 20:
                        fExport.WriteLine("K-20");
                        break;
                    case 30:
                        fExport.WriteLine("K-30");
                        break;
                    case 40:
                        fExport.WriteLine("K-40");
                        break;
                    default:
                        fExport.WriteLine(""); //NONE
                        break;
                }
            }
            else
            {
                // The format "N0" rounds to a whole number and adds culture-specific group
                // separators, so 1200.0 becomes 1,200 under en-US.
                fExport.WriteLine(GetBusAmps(distributionEquipment).ToString("N0"));
                fExport.WriteLine(GetMainDisconnectType(infoPanel, distributionEquipment));
                int iTrip;
                int iTripOption;
                // The trip and frame lookups share the bFeederError flag used by the feeder
                // callout calls.
                GetMainDisconnectTrip(infoPanel, distributionEquipment, out iTrip, out iTripOption, ref bFeederError);
                fExport.WriteLine(iTrip.ToString());
                fExport.WriteLine(iTripOption.ToString());
                int iFrame;
                string sxFrame;
                GetMainDisconnectFrame(infoPanel, distributionEquipment, out iFrame, out sxFrame, ref bFeederError);
                fExport.WriteLine(iFrame.ToString());
                fExport.WriteLine(sxFrame);
            }
        }
    }
}
