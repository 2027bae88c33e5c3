/*
 * Works out which family and type each overcurrent-protection (OCP) segment and feeder ID segment
 * of a one-line diagram should show, and swaps the segment instances to match. Two resolvers, one
 * for each side of a panel, check a chain of overrides: stored panel choices, rows in family data,
 * upstream equipment settings and document defaults. UpdateOCPFeederGraphic and
 * UpdateFeederIdFeederGraphic compare a segment's current symbol with the chosen one, replace it
 * inside their own transactions while keeping its length and symbol position, and add labels and
 * link ids after committing. The UpdateAll methods apply these updates to every segment of a
 * circuit. SetOCPorIDtoNone writes None choices that the resolvers later return, and the
 * IsOCPSegment and IsFeederIdSegment flags are the state shared between all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Application = Autodesk.Revit.ApplicationServices.Application;
using View = Autodesk.Revit.DB.View;
using ZallaNix.Utilities;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Resolves the OCP graphic shown on the feeder that supplies panelModel. Overrides are
        /// checked in this order: a None size selection, the panel's own custom upstream choice, a
        /// custom row in the panel's family data, then, when the panel has that feeder, the
        /// supplying equipment's custom OCP, its family's downstream OCP row, and finally document
        /// defaults. iFeederNum is 1-based. Returns false only when the panel has fewer feeders
        /// than iFeederNum, after filling in document defaults.
        /// </summary>
        public static bool PanelUpstreamOCPFamilyAndType(FamilyInstance panelModel,
                                                         Int32 iFeederNum,
                                                         out string sFamily,
                                                         out string sType)
        {
            // The outputs start as an empty family and the None type, and that is the result
            // returned when the None size is selected.
            sFamily = "";
            sType = FeederGraphics.NoneName;

            // Feeder 2 reads keys with a "2" suffix, for example "iSizeOCP2". Any other feeder
            // number reads the unsuffixed keys.
            string NumDesc = "";
            if (iFeederNum == 2)
                NumDesc = "2";

            //Check for Size/Type overrides 1st on Panel
            DMElementInfo infoPanel = ElementInfo.GetPanelInfo(panelModel);
            int iSelectionSize = infoPanel.GetInt("iSizeOCP" + NumDesc);

            if (iSelectionSize == 1) //None selected
                return true;

            // A custom choice stored on the panel wins over everything below, including the
            // feedback check, so a None written here by SetOCPorIDtoNone is returned as it is.
            if (infoPanel.GetBool("bCustomUpstreamOCPFamily" + NumDesc))
            {
                sFamily = infoPanel.GetString("sCustomUpstreamOCPFamily" + NumDesc);
                sType = infoPanel.GetString("sCustomUpstreamOCPType" + NumDesc);
                return true;
            }

            //Check for Size/Type overrides on Panel
            DMElementInfo infoPanelFamily = ElementInfo.GetFamilyInfo(panelModel);
            // The family data holds one row per type. The row index is looked up by the cleaned
            // type name, and then that row's OCP fields are read.
            int iRow = infoPanelFamily.GetInt(DMFamily.TypeName(panelModel.Symbol.Name));
            int iFamVal = infoPanelFamily.GetInt(iRow, OCPFieldName.iFamily);

            if (iFamVal == OCPFieldValue.iCustom)
            {
                sFamily = infoPanelFamily.GetString(iRow, OCPFieldName.sFamily);
                sType = infoPanelFamily.GetString(iRow, OCPFieldName.sType);
                return true;
            }

            //Get the Incoming Feeder
            List<ElectricalSystem> Feeders = DistributionEquipment.FindFeeders(panelModel);

            // Example: iFeederNum 2 with only one feeder found goes to the else branch and returns
            // false.
            if (Feeders.Count >= iFeederNum)
            {

                ElectricalSystem feeder = Feeders[iFeederNum - 1];
                FamilyInstance fiUpstream = feeder.BaseEquipment;

                int iFeederType = DistributionEquipment.GetFeederConnectionType(feeder);

                //if feedback then do not place OCP
                if ((DistributionEquipment.IsXFMR(fiUpstream) ||
                    iFeederType == 2 ||
                    iFeederType == 3) &&
                    (iSelectionSize == 0 || iSelectionSize == 3))
                {
                    // With a transformer upstream or connection type 2 or 3, the None result is
                    // returned only while the size selection is 0 or 3. Other selections fall
                    // through to the upstream equipment's settings.
                    sFamily = "";
                    sType = FeederGraphics.NoneName;
                    return true;
                }

                // From here on the settings come from the feeder's base equipment and are read
                // under unsuffixed keys, whatever iFeederNum is.
                DMElementInfo infoOCPPanel = ElementInfo.GetPanelInfo(fiUpstream);

                if (infoOCPPanel.GetBool("bCustomOCPFamily"))
                {
                    sFamily = infoOCPPanel.GetString("sCustomOCPFamily");
                    sType = infoOCPPanel.GetString("sCustomOCPType");
                    return true;
                }

                DMElementInfo infoDownStreamOCPFamily = ElementInfo.GetFamilyInfo(fiUpstream);
                int iOCPRow = infoDownStreamOCPFamily.GetInt(DMFamily.TypeName(fiUpstream.Symbol.Name));
                int iFamilyVal = infoDownStreamOCPFamily.GetInt(iOCPRow, DownstreamOCPFieldName.iFamily);

                if (iFamilyVal == DownstreamOCPFieldValue.iCustom)
                {
                    sFamily = infoDownStreamOCPFamily.GetString(iOCPRow, DownstreamOCPFieldName.sFamily);
                    sType = infoDownStreamOCPFamily.GetString(iOCPRow, DownstreamOCPFieldName.sType);
                    return true;
                }

                //Check for defaults on OCP Panel
                DMElementInfo infoDefault = ElementInfo.GetDocumentInfo(fiUpstream);
                // These defaults come from the upstream equipment's document, and true is still
                // returned because the feeder was found.
                sFamily = infoDefault.GetString("OLD_opc_default");
                sType = infoDefault.GetString("OLD_opcType_default");
                return true;
            }
            else
            {
                //Check for defaults on This Panel
                DMElementInfo infoDefault = ElementInfo.GetDocumentInfo(panelModel);
                // When the requested feeder is missing, the defaults come from this panel's
                // document and false tells the caller the feeder could not be resolved.
                sFamily = infoDefault.GetString("OLD_opc_default");
                sType = infoDefault.GetString("OLD_opcType_default");
                return false;
            }
        }

        /// <summary>
        /// Resolves the OCP graphic a panel shows on its outgoing side. It checks the panel's own
        /// custom OCP choice, then a custom downstream OCP row in its family data, then document
        /// defaults. A null or deleted panel goes straight to the defaults of doc, which is why doc
        /// is passed separately. Unlike the upstream resolver, there is no None-size or feedback
        /// check and no success flag.
        /// </summary>
        public static void PanelDownStreamOCPFamilyAndType(FamilyInstance panel,
                                                         Document doc,
                                                         out string sFamily,
                                                         out string sType)
        {
            sFamily = "";
            sType = FeederGraphics.NoneName;

            // NumDesc stays empty, so the custom keys read below are the unsuffixed ones.
            string NumDesc = "";

            // The defaults are fetched before the null check because doc, not the panel, supplies
            // them.
            DMElementInfo infoDefault = ElementInfo.GetDocumentInfo(doc);

            if (panel == null || !panel.IsValidObject)
            {
                sFamily = infoDefault.GetString("OLD_opc_default");
                sType = infoDefault.GetString("OLD_opcType_default");
                return;
            }
            //Check for Size/Type overrides 1st on Panel
            DMElementInfo infoPanel = ElementInfo.GetPanelInfo(panel);
            if (infoPanel.GetBool("bCustomOCPFamily"))
            {
                sFamily = infoPanel.GetString("sCustomOCPFamily" + NumDesc);
                sType = infoPanel.GetString("sCustomOCPType" + NumDesc);
                return;
            }

            //Check for Size/Type overrides on Panel
            DMElementInfo infoPanelFamily = ElementInfo.GetFamilyInfo(panel);
            // Same row lookup as in the upstream resolver, but here the downstream OCP fields are
            // read.
            int iRow = infoPanelFamily.GetInt(DMFamily.TypeName(panel.Symbol.Name));
            int iFamVal = infoPanelFamily.GetInt(iRow, DownstreamOCPFieldName.iFamily);

            if (iFamVal == DownstreamOCPFieldValue.iCustom)
            {
                sFamily = infoPanelFamily.GetString(iRow, DownstreamOCPFieldName.sFamily);
                sType = infoPanelFamily.GetString(iRow, DownstreamOCPFieldName.sType);
                return;
            }

            sFamily = infoDefault.GetString("OLD_opc_default");
            sType = infoDefault.GetString("OLD_opcType_default");

            return;
        }

        /// <summary>
        /// Shorthand that neither forces type matching nor bypasses the stored OCP flag.
        /// </summary>
        public static void UpdateOCPFeederGraphic(ref FamilyInstance feeder,
                                                  FamilyInstance fiPanelUpstream,
                                                  FamilyInstance fiDeviceDownstream)
        {

            UpdateOCPFeederGraphic(ref feeder, fiPanelUpstream, fiDeviceDownstream, false, false);
        }
        /// <summary>
        /// Shorthand with bIgnoreOCPSegment false.
        /// </summary>
        public static void UpdateOCPFeederGraphic(ref FamilyInstance feeder,
                                                  FamilyInstance fiPanelUpstream,
                                                  FamilyInstance fiDeviceDownstream,
                                                  bool bMatchType)
        {

            UpdateOCPFeederGraphic(ref feeder, fiPanelUpstream, fiDeviceDownstream, bMatchType, false);
        }
        /// <summary>
        /// Replaces the symbol of an OCP feeder segment with the chosen family and type, keeping
        /// its length and symbol position and rebuilding its OCP labels. The choice comes from
        /// PanelUpstreamOCPFamilyAndType when the downstream device is a panel, from the circuit
        /// for other devices, and from PanelDownStreamOCPFamilyAndType when there is no device.
        /// Nothing changes for a null, deleted, flagged or non-editable segment, for one not linked
        /// to the given ends, or for one already showing the choice. It starts its own
        /// transactions, which Revit refuses while another is open.
        /// </summary>
        public static void UpdateOCPFeederGraphic(ref FamilyInstance feeder,
                                                  FamilyInstance fiPanelUpstream,
                                                  FamilyInstance fiDeviceDownstream,
                                                  bool bMatchType,
                                                  bool bIgnoreOCPSegment)
        {

            if (feeder == null || !feeder.IsValidObject)
                return;

            if (NotModifiableSingleton.Instance.SpecialCheck(feeder))
                return;

            //Ensure the element is editable
            if (!feeder.IsEditable())
                return;

            Document doc = feeder.Document;

            ElementId OwnerViewID = feeder.OwnerViewId;
            DMElementInfo info = ElementInfo.GetOneLineInstanceDeviceInfo(feeder);
            ElementId PanelUpStream_ID = info.GetId("idPanelUpstream");
            ElementId Device_ID = info.GetId("idDeviceDownstream");
            bool bIsOCP = info.GetBool("IsOCPSegment");

            // Proceeds only for an OCP segment, or when bIgnoreOCPSegment is set, and only when
            // both ends agree with what the segment stores. The upstream id must equal
            // fiPanelUpstream's id, or both must be absent. The downstream id must equal
            // fiDeviceDownstream's id, or both must be absent, and a non-panel device is accepted
            // even when the ids differ.
            if ((bIsOCP || bIgnoreOCPSegment) && ((PanelUpStream_ID == ElementId.InvalidElementId && (fiPanelUpstream == null || !fiPanelUpstream.IsValidObject))
                || (fiPanelUpstream != null && fiPanelUpstream.IsValidObject && PanelUpStream_ID == fiPanelUpstream.Id))
                && (Device_ID == ElementId.InvalidElementId && (fiDeviceDownstream == null || !fiDeviceDownstream.IsValidObject)
                || (fiDeviceDownstream != null && (Device_ID == fiDeviceDownstream.Id || !DistributionEquipment.IsPanel(fiDeviceDownstream)))))
            {
                int iConnection = info.GetInt("iConnectionNumber");

                // Once accepted, the segment is treated as OCP even when it got here through
                // bIgnoreOCPSegment. The flag is cleared again only when the None family is
                // chosen.
                bIsOCP = true;
                string sOCPFamily;
                string sOCPType;
                if (fiDeviceDownstream != null)
                {
                    if (DistributionEquipment.IsPanel(fiDeviceDownstream))
                    {
                        // The stored connection number picks which feeder of the downstream panel
                        // is resolved. A false result, meaning too few feeders, leaves the segment
                        // unchanged.
                        if (!PanelUpstreamOCPFamilyAndType(fiDeviceDownstream, iConnection, out sOCPFamily, out sOCPType))
                        {
                            return;
                        }
                    }
                    else
                    {
                        // Non-panel devices take their OCP choice from the circuit stored on the
                        // segment. A missing or deleted circuit ends the update.
                        ElectricalSystem circuit = doc.GetElement(info.GetId("idCircuit")) as ElectricalSystem;
                        if (circuit == null || !circuit.IsValidObject)
                            return;

                        GetOCPFamilyAndType(circuit, out sOCPFamily, out sOCPType);
                    }
                }
                else
                {
                    PanelDownStreamOCPFamilyAndType(fiPanelUpstream, doc, out sOCPFamily, out sOCPType);
                }

                // When both the type name and the family name already match, nothing is done and
                // no transaction is opened.
                if (feeder.Symbol.Name != sOCPType || feeder.Symbol.FamilyName != sOCPFamily)
                {
                    FamilySymbol fs_feedback = null;

                    // SegmentLength and SymbolLocation are read before the swap so they can be
                    // written back afterwards. A missing length parameter defaults to 1 and a
                    // missing location to 0.
                    double insulation = 1;
                    Parameter para_ins = feeder.LookupParameter(SegmentLength);
                    if (para_ins != null)
                    {
                        insulation = para_ins.AsDouble();
                    }

                    double origLocation = 0;
                    Parameter paraOrig = feeder.LookupParameter(SymbolLocation);
                    if (paraOrig != null)
                    {
                        origLocation = paraOrig.AsDouble();
                    }

                    FamilySymbol fs;
                    // The None file maps to the default plain segment, and the segment stops being
                    // an OCP segment. fs_feedback stays null in this branch.
                    if (sOCPFamily == FeederGraphics.NoneFile)
                    {
                        fs = LoadDefaultFeederSegmentGraphic(doc, true);
                        bIsOCP = false;
                    }
                    else
                    {
                        LoadFeederSegmentGraphic(sOCPFamily, sOCPType, doc, out fs, out fs_feedback, true);
                    }
                    // If no symbol could be loaded, the segment is left as it is.
                    if (fs != null)
                    {
                        using (Transaction trans = new Transaction(doc, "UpdatingOCP"))
                        {
                            trans.Start();

                            // For plain segments, and whenever the caller passes bMatchType, the
                            // symbol is first adjusted against the current segment by
                            // MatchFamilySymbolType.
                            if (!bIsOCP || bMatchType)
                            {
                                fs = MatchFamilySymbolType(fs, feeder);
                            }

                            feeder.Symbol = fs;

                            // When the assigned type name still differs from the requested one, a
                            // FeederGraphicSegment is captured inside the transaction. The
                            // transaction is then committed so UpdateOCP runs with none open, and
                            // the same Transaction object is restarted for the remaining edits.
                            if (feeder.Symbol.Name != sOCPType && sOCPFamily != FeederGraphics.NoneFile)
                            {
                                FeederGraphicSegment seg = new FeederGraphicSegment(feeder);
                                trans.Commit();

                                seg.UpdateOCP(feeder.Symbol.FamilyName, feeder.Symbol.Name);

                                trans.Start();
                            }

                            DMUtil.SetParam(feeder, SegmentLength, insulation);
                            // The saved location is restored only when it is non-zero and larger
                            // than the location the new symbol reports. Example: a saved 3 with a
                            // new symbol reporting 2 restores 3, while a saved 1 goes to the else
                            // branch.
                            if (origLocation != 0 && origLocation > DMUtil.GetParamDouble(feeder, SymbolLocation))
                            {
                                InitSymbolLocation(feeder, origLocation, trans);
                            }
                            else
                            {
                                // A temporary instance of fs is placed at the origin of the owner
                                // view to find out whether this symbol has the location parameter,
                                // and it is deleted again in the same transaction. If the owner
                                // view is gone, the location is left as the symbol sets it.
                                View OwnerView = doc.GetElement(OwnerViewID) as View;
                                if (OwnerView != null)
                                {
                                    FamilyInstance SegmentPlace = OwnerView.Document.Create.NewFamilyInstance(new XYZ(0, 0, 0), fs, OwnerView);
                                    DMUtil.MarkEditable(SegmentPlace);

                                    DMUtil.SetParam(SegmentPlace, SegmentLength, insulation);

                                    Parameter parafromgraphic = SegmentPlace.LookupParameter(SymbolLocation);
                                    if (parafromgraphic != null)
                                    {
                                        // Only when the probe has that parameter is the location
                                        // centred, for example a length of 4 gives a location of
                                        // 2.
                                        InitSymbolLocation(feeder, insulation * 0.5, trans);
                                    }

                                    doc.Delete(SegmentPlace.Id);
                                }
                            }
                            // Orientation is redone after the symbol change: first the flip, then
                            // SetVertical using the open transaction.
                            OCPFlipSymbol(ref feeder);

                            SetVertical(feeder, trans);
                            //Delete all dependent OCP labels
                            foreach (ElementId id in feeder.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
                            {
                                // Tags flagged by the not-modifiable check, or not editable, are
                                // kept. Only tags whose label info marks them as OCP labels are
                                // deleted, and an ArgumentException from Delete is ignored so the
                                // loop carries on.
                                IndependentTag tag = doc.GetElement(id) as IndependentTag;
                                if (tag != null)
                                {
                                    if (NotModifiableSingleton.Instance.SpecialCheck(tag))
                                    {
                                        continue;
                                    }
                                    if (!tag.IsEditable())
                                    {
                                        continue;
                                    }

                                    DMElementInfo infoLabel = ElementInfo.GetOneLineLabelInfo(tag);
                                    if (infoLabel.GetBool("bOCPLabel"))
                                    {
                                        try
                                        {
                                            doc.Delete(id);
                                        }
                                        catch (ArgumentException) { }

                                    }
                                }
                            }

                            // bLabel is the inverse of bIsOCP and is passed to SetIsDefaultSegment
                            // together with the family and 0.
                            bool bLabel = false;
                            if (!bIsOCP)
                            {
                                bLabel = true;
                            }

                            SetIsDefaultSegment(feeder, bLabel, sOCPFamily, 0);
                            // The OCP flag is saved in the same transaction, so later calls see
                            // whether the segment now shows the None graphic.
                            SetIsOCPSegment(feeder, bIsOCP);
                            trans.Commit();
                        }

                        // Labels and link ids are added after the commit, outside any transaction
                        // opened here. fs_feedback is null when the None graphic was chosen.
                        InsertBreakerLabel(feeder, fs_feedback, OwnerViewID);
                        AddFeederLinkId(feeder);
                    }
                }
            }
        }

        /// <summary>
        /// Updates a feeder ID segment to the graphic that LoadFeederIdGraphic picks for its
        /// circuit. Only segments flagged IsFeederIdSegment with a resolvable circuit are handled.
        /// If no valid symbol can be loaded, the segment becomes a plain default segment and loses
        /// its feeder ID flag, so this method skips it on later calls. Otherwise the symbol is
        /// replaced only when its type or family name differs.
        /// </summary>
        public static void UpdateFeederIdFeederGraphic(ref FamilyInstance fiFeederIdSegment,
                                                       bool bMatchType)
        {

            if (fiFeederIdSegment == null || !fiFeederIdSegment.IsValidObject)
                return;

            Document doc = fiFeederIdSegment.Document;

            DMElementInfo info = ElementInfo.GetOneLineInstanceDeviceInfo(fiFeederIdSegment);
            bool bFeederId = info.GetBool("IsFeederIdSegment");

            ElectricalSystem circuit = doc.GetElement(info.GetId("idCircuit")) as ElectricalSystem;

            if (bFeederId && circuit != null)
            {
                //Get Family Instance to Use and Feedback Instance for Label Value
                String sFamilytoFind;
                FamilySymbol fsFamilyBreakerValue;
                int feedBackType = 0;

                // sFamilytoFind is later stored through SetIsDefaultSegment, and
                // fsFamilyBreakerValue is the symbol to assign.
                LoadFeederIdGraphic(circuit, doc, out sFamilytoFind, out fsFamilyBreakerValue);

                if (fsFamilyBreakerValue == null || !fsFamilyBreakerValue.IsValidObject)
                {
                    fsFamilyBreakerValue = LoadDefaultFeederSegmentGraphic(doc, true);

                    if (fsFamilyBreakerValue == null || !fsFamilyBreakerValue.IsValidObject)
                        return;

                    using (Transaction trans = new Transaction(doc, "trans"))
                    {
                        trans.Start();

                        // In this fallback branch, matching runs inside the open transaction and
                        // before the length is read.
                        fsFamilyBreakerValue = MatchFamilySymbolType(fsFamilyBreakerValue, fiFeederIdSegment);

                        double insulation5 = 1;
                        Parameter para_ins5 = fiFeederIdSegment.LookupParameter(SegmentLength);
                        if (para_ins5 != null)
                        {
                            insulation5 = para_ins5.AsDouble();
                        }

                        fiFeederIdSegment.Symbol = fsFamilyBreakerValue;
                        SetIsDefaultSegment(fiFeederIdSegment, true, "", 0);

                        DMUtil.SetParam(fiFeederIdSegment, SegmentLength, insulation5);
                        // IsFeederIdSegment is cleared in the same transaction that swaps in the
                        // default symbol.
                        DMElementInfo info2 = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeederIdSegment);
                        info2.SetBool("IsFeederIdSegment", false);
                        info2.SaveDuringTransaction();

                        trans.Commit();
                    }
                    AddFeederLinkId(fiFeederIdSegment);
                }
                else if (fiFeederIdSegment.Symbol.Name != fsFamilyBreakerValue.Name || fiFeederIdSegment.Symbol.FamilyName != fsFamilyBreakerValue.FamilyName)
                {
                    // Length and location are saved before the swap, defaulting to 1 and 0 when
                    // the parameters are missing.
                    using (Transaction trans = new Transaction(doc, "trans"))
                    {
                        trans.Start();

                        double insulation = 1;
                        Parameter para_ins = fiFeederIdSegment.LookupParameter(SegmentLength);
                        if (para_ins != null)
                        {
                            insulation = para_ins.AsDouble();
                        }

                        double origLocation = 0;
                        Parameter paraOrig = fiFeederIdSegment.LookupParameter(SymbolLocation);
                        if (paraOrig != null)
                        {
                            origLocation = paraOrig.AsDouble();
                        }

                        // oldsym keeps the requested type name from before any matching, so the
                        // comparison below detects a type change made by MatchFamilySymbolType.
                        string oldsym = fsFamilyBreakerValue.Name;

                        // With bMatchType, the transaction is committed first so
                        // MatchFamilySymbolType runs with none open, unlike the fallback branch
                        // above, and is then restarted.
                        if (bMatchType)
                        {
                            trans.Commit();

                            fsFamilyBreakerValue = MatchFamilySymbolType(fsFamilyBreakerValue, fiFeederIdSegment);

                            trans.Start();
                        }

                        fiFeederIdSegment.Symbol = fsFamilyBreakerValue;

                        // Only when the assigned name differs from oldsym is a
                        // FeederGraphicSegment captured and UpdateFeederId run between commit and
                        // restart, as in the OCP update.
                        if (fiFeederIdSegment.Symbol.Name != oldsym)
                        {
                            FeederGraphicSegment seg = new FeederGraphicSegment(fiFeederIdSegment);
                            trans.Commit();

                            seg.UpdateFeederId(fiFeederIdSegment.Symbol.FamilyName, fiFeederIdSegment.Symbol.Name);

                            trans.Start();
                        }

                        double width = 1;
                        Parameter width_param = fiFeederIdSegment.LookupParameter("DME_SymbolWidth");
                        if (width_param != null)
                            width = width_param.AsDouble();

                        SetVertical(fiFeederIdSegment, trans);

                        DMUtil.SetParam(fiFeederIdSegment, SegmentLength, insulation);
                        // The segment stays a non-default segment and records the family that
                        // LoadFeederIdGraphic looked for.
                        SetIsDefaultSegment(fiFeederIdSegment, false, sFamilytoFind, feedBackType);

                        // A positive saved location is restored with SetSymbolLocation. Otherwise
                        // the symbol is centred with InitSymbolLocation, so a length of 3 gives
                        // 1.5.
                        if (origLocation > 0)
                        {
                            SetSymbolLocation(fiFeederIdSegment, origLocation, trans);
                        }
                        else
                        {
                            InitSymbolLocation(fiFeederIdSegment, insulation * .5, trans);
                        }

                        trans.Commit();
                    }
                    // The link id is added after the commit, outside the transaction.
                    AddFeederLinkId(fiFeederIdSegment);
                }
            }
        }
        /// <summary>
        /// Brings every OCP segment of a circuit up to date in all views except ViewToIgnore.
        /// Feeder circuits hand each segment to UpdateOCPFeederGraphic. Other circuits resolve the
        /// family and type once through GetOCPFamilyAndType and swap each matching segment
        /// directly. es must not be null, since its Document is read first.
        /// </summary>
        public static void UpdateAllOCPSegmentsOnAllViews(ElectricalSystem es, ElementId ViewToIgnore = null)
        {
            Document doc = es.Document;
            if (Circuit.IsFeeder(es))
            {
                // The panel and device stored on the first OCP segment are used for every segment
                // of the feeder. If either no longer resolves, no segment is updated.
                List<FamilyInstance> AllOCPsegs = OCPFeedersFromCircuit(es);
                if (AllOCPsegs.Count < 1)
                    return;

                DMElementInfo info2 = ElementInfo.GetOneLineInstanceDeviceInfo(AllOCPsegs.First());
                FamilyInstance fiDevice = doc.GetElement(info2.GetId("idDeviceDownstream")) as FamilyInstance;
                if (fiDevice == null || !fiDevice.IsValidObject)
                    return;

                FamilyInstance fiPanel = doc.GetElement(info2.GetId("idPanelUpstream")) as FamilyInstance;
                if (fiPanel == null || !fiPanel.IsValidObject)
                {
                    return;
                }

                foreach (FamilyInstance fi in AllOCPsegs)
                {
                    // A foreach iteration variable cannot be passed by ref, so each segment is
                    // copied to a local first.
                    FamilyInstance f1 = fi;

                    if (ViewToIgnore != null && f1.OwnerViewId == ViewToIgnore)
                        continue;

                    // This uses the default overload, so type matching is off and only segments
                    // flagged as OCP and linked to this same panel and device change.
                    OneLineDiagram.UpdateOCPFeederGraphic(ref f1, fiPanel, fiDevice);
                }
            }
            else
            {
                string sFamilytoFind;
                string sTypetoFind;

                GetOCPFamilyAndType(es, out sFamilytoFind, out sTypetoFind);

                FamilySymbol fs;
                FamilySymbol fs_feedback = null;
                bool NonOCP = false;

                // The None file maps to the default graphic, and NonOCP turns on type matching
                // below.
                if (sFamilytoFind == FeederGraphics.NoneFile)
                {
                    fs = LoadDefaultFeederSegmentGraphic(doc, true);
                    NonOCP = true;
                }
                else
                {
                    LoadFeederSegmentGraphic(sFamilytoFind, sTypetoFind, doc, out fs, out fs_feedback, true);
                }

                // Without a loaded symbol, or without base equipment to list the segments, there
                // is nothing to update.
                if (fs == null || !fs.IsValidObject)
                    return;

                if (es.BaseEquipment == null || !es.BaseEquipment.IsValidObject)
                    return;

                DMElementInfo infoBase = ElementInfo.GetPanelOrFamilyInstanceInfo(es.BaseEquipment);
                // Candidate segments come from the "OL_Circuit" id list stored on the base
                // equipment. Each must resolve to a live instance flagged as OCP, lie outside
                // ViewToIgnore and store this circuit's id.
                List<ElementId> ids = infoBase.GetIdList("OL_Circuit");
                foreach (ElementId id in ids)
                {
                    FamilyInstance fi = es.Document.GetElement(id) as FamilyInstance;

                    if (fi == null || !fi.IsValidObject)
                        continue;

                    if (!GetIsOCPSegment(fi))
                        continue;

                    if (ViewToIgnore != null && ViewToIgnore == fi.OwnerViewId)
                        continue;

                    DMElementInfo info2 = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                    if (info2.GetId("idCircuit") != es.Id)
                        continue;

                    // Only segments whose type or family differ are changed, and each one gets its
                    // own transaction.
                    if (fi.Symbol.Name != sTypetoFind || fi.Symbol.FamilyName != sFamilytoFind)
                    {
                        double insulation = 1;
                        Parameter para_ins = fi.LookupParameter(SegmentLength);
                        if (para_ins != null)
                        {
                            insulation = para_ins.AsDouble();
                        }

                        double origLocation = 0;
                        Parameter paraOrig = fi.LookupParameter(SymbolLocation);
                        if (paraOrig != null)
                        {
                            origLocation = paraOrig.AsDouble();
                        }

                        using (Transaction trans = new Transaction(doc, "Updating OCP Graphics"))
                        {
                            trans.Start();

                            // The matched result replaces fs for the rest of the loop, so each
                            // later segment is matched starting from it.
                            if (NonOCP)
                            {
                                fs = MatchFamilySymbolType(fs, fi);
                            }

                            fi.Symbol = fs;

                            DMUtil.SetParam(fi, SegmentLength, insulation);
                            // A non-zero saved location is passed to InitSymbolLocation. Otherwise
                            // the symbol is centred, so a length of 2 gives 1.
                            if (origLocation != 0)
                            {
                                InitSymbolLocation(fi, origLocation, trans);
                            }
                            else
                            {
                                InitSymbolLocation(fi, insulation * 0.5, trans);
                            }


                            SetVertical(fi, trans);
                            //Delete existing labels if they exist.
                            foreach (ElementId eid in fi.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
                            {
                                // Every tag whose label info marks it as an OCP label is deleted,
                                // and an ArgumentException from Delete is ignored so the remaining
                                // tags are still processed.
                                IndependentTag tag = doc.GetElement(eid) as IndependentTag;
                                if (tag != null)
                                {
                                    DMElementInfo infoLabel = ElementInfo.GetOneLineLabelInfo(tag);
                                    if (infoLabel.GetBool("bOCPLabel"))
                                    {
                                        try
                                        {
                                            doc.Delete(eid);
                                        }
                                        catch (ArgumentException) { }
                                    }
                                }
                            }

                            trans.Commit();
                        }

                        // Labels are inserted after the commit in the segment's own view.
                        // fs_feedback is null when the None graphic was chosen.
                        InsertBreakerLabel(fi, fs_feedback, fi.OwnerViewId);
                    }
                }
            }
        }

        /// <summary>
        /// Runs UpdateFeederIdFeederGraphic without type matching for each segment returned by
        /// IDFeedersFromCircuit, skipping those owned by ViewToIgnore. The copy into f2 is what
        /// allows passing it by ref.
        /// </summary>
        public static void UpdateAllFeederIdSegmentsOnAllViews(ElectricalSystem es, ElementId ViewToIgnore = null)
        {
            IEnumerable<FamilyInstance> AllFeederIdSegs = IDFeedersFromCircuit(es);

            foreach (FamilyInstance fi in AllFeederIdSegs)
            {
                FamilyInstance f2 = fi;

                if (ViewToIgnore != null && f2.OwnerViewId == ViewToIgnore)
                    continue;

                OneLineDiagram.UpdateFeederIdFeederGraphic(ref f2, false);
            }
        }

        /// <summary>
        /// Records a None choice for the OCP or feeder ID graphic on the model element downstream
        /// of a one-line segment, so the resolvers later return the None file and type. It writes
        /// only element info, saved with SaveDuringTransaction, and starts no transaction. Nothing
        /// is written when the segment is neither OCP nor feeder ID, or when no downstream model
        /// can be found.
        /// </summary>
        public static void SetOCPorIDtoNone(this FamilyInstance fiSegment, DMElementInfo infoOneLine)
        {
            Document doc = fiSegment.Document;

            bool bOCP = infoOneLine.GetBool("IsOCPSegment");
            bool bID = infoOneLine.GetBool("IsFeederIdSegment");

            if (bOCP || bID)
            {
                ElementId Device_ID = infoOneLine.GetId("idDeviceDownstream");
                Element element = doc.GetElement(Device_ID);

                FamilyInstance fiModel = DMUtil.GetFamilyInstanceFromElement(element);

                ElementId modelID = null;
                if (fiModel != null)
                {
                    // A downstream element in the detail components category is a one-line graphic
                    // and is mapped to its model through DeviceModelFromOneLine. Elements in other
                    // categories are taken as the model itself.
                    if (fiModel.Category.Id == doc.Settings.Categories.get_Item(BuiltInCategory.OST_DetailComponents).Id)
                    {
                        fiModel = DeviceModelFromOneLine(fiModel);
                        if (fiModel != null)
                        {
                            modelID = fiModel.Id;
                        }
                    }
                    else
                    {
                        modelID = fiModel.Id;
                    }
                }

                if (modelID != null)
                {
                    FamilyInstance fi = doc.GetElement(modelID) as FamilyInstance;

                    if (fi != null)
                    {
                        if (DistributionEquipment.IsPanel(fi))
                        {
                            DMElementInfo infoPanel = ElementInfo.GetPanelInfo(fi);

                            if (bOCP)
                            {
                                // Connection 1 writes the unsuffixed keys that
                                // PanelUpstreamOCPFamilyAndType reads for feeder 1, and any other
                                // number writes the "2" keys it reads for feeder 2. Setting the
                                // custom flag makes that resolver return None before its feedback
                                // and upstream checks.
                                if (infoOneLine.GetInt("iConnectionNumber") == 1)
                                {
                                    infoPanel.SetBool("bCustomUpstreamOCPFamily", true);
                                    infoPanel.SetString("sCustomUpstreamOCPFamily", FeederGraphics.NoneFile);
                                    infoPanel.SetString("sCustomUpstreamOCPType", FeederGraphics.NoneName);
                                }
                                else
                                {
                                    infoPanel.SetBool("bCustomUpstreamOCPFamily2", true);
                                    infoPanel.SetString("sCustomUpstreamOCPFamily2", FeederGraphics.NoneFile);
                                    infoPanel.SetString("sCustomUpstreamOCPType2", FeederGraphics.NoneName);
                                }
                            }

                            if (infoOneLine.GetBool("IsFeederIdSegment"))
                            {
                                if (infoOneLine.GetInt("iConnectionNumber") == 1)
                                {
                                    // The feeder ID choice is stored with the same split:
                                    // connection 1 uses the plain fields, and any other number
                                    // uses the fields ending in 2.
                                    infoPanel.SetInt(FeederIdFieldName.iFamily, FeederIdFieldValue.iCustom);
                                    infoPanel.SetString(FeederIdFieldName.sFamily, FeederGraphics.NoneFile);
                                    infoPanel.SetString(FeederIdFieldName.sType, FeederGraphics.NoneName);
                                }
                                else
                                {
                                    infoPanel.SetInt(FeederIdFieldName.iFamily2, FeederIdFieldValue.iCustom);
                                    infoPanel.SetString(FeederIdFieldName.sFamily2, FeederGraphics.NoneFile);
                                    infoPanel.SetString(FeederIdFieldName.sType2, FeederGraphics.NoneName);
                                }
                            }

                            infoPanel.SaveDuringTransaction();
                        }
                        else
                        {
                            // Non-panel devices have a single set of fields, so the connection
                            // number is not consulted.
                            DMElementInfo infoDevice = ElementInfo.GetFamilyInstanceInfo(fi);
                            if (bOCP)
                            {
                                infoDevice.SetInt(OCPFieldName.iFamily, FeederIdFieldValue.iCustom);
                                infoDevice.SetString(OCPFieldName.sFamily, FeederGraphics.NoneFile);
                                infoDevice.SetString(OCPFieldName.sType, FeederGraphics.NoneName);
                            }

                            if (infoOneLine.GetBool("IsFeederIdSegment"))
                            {
                                infoDevice.SetInt(FeederIdFieldName.iFamily, FeederIdFieldValue.iCustom);
                                infoDevice.SetString(FeederIdFieldName.sFamily, FeederGraphics.NoneFile);
                                infoDevice.SetString(FeederIdFieldName.sType, FeederGraphics.NoneName);
                            }

                            infoDevice.SaveDuringTransaction();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saves IsOCPSegment at once with SaveDuringTransaction. UpdateOCPFeederGraphic and the
        /// circuit loop read this flag to decide which segments to change.
        /// </summary>
        public static void SetIsOCPSegment(this FamilyInstance fi, bool isOCP)
        {
            DMElementInfo infoOneLine = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
            infoOneLine.SetBool("IsOCPSegment", isOCP);
            infoOneLine.SaveDuringTransaction();
        }

        /// <summary>
        /// Used by the circuit loop to filter candidate segments.
        /// </summary>
        private static bool GetIsOCPSegment(this FamilyInstance fi)
        {
            DMElementInfo infoOneLine = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
            return infoOneLine.GetBool("IsOCPSegment");
        }

        /// <summary>
        /// Reads the same flag that SetIsFeederIdSegment writes.
        /// </summary>
        private static bool GetIsFeederIdSegment(FamilyInstance fi)
        {
            DMElementInfo infoOneLine = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
            return infoOneLine.GetBool("IsFeederIdSegment");
        }

        /// <summary>
        /// isDefault is stored as the IsFeederIdSegment flag, which UpdateFeederIdFeederGraphic
        /// checks before doing anything.
        /// </summary>
        public static void SetIsFeederIdSegment(FamilyInstance fi, bool isDefault)
        {
            DMElementInfo infoOneLine = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
            infoOneLine.SetBool("IsFeederIdSegment", isDefault);
            infoOneLine.SaveDuringTransaction();
        }

        /// <summary>
        /// Shorthand for the overload that takes false as its second argument.
        /// </summary>
        public static bool OCPFlipSymbol(ref FamilyInstance fi)
        {
            return OCPFlipSymbol(ref fi, false);
        }
    }
}
