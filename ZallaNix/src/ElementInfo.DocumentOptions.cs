/*
 * Fills a document-level settings store (DMElementInfo) with default option values, one static
 * step per numbered CreateDocumentOptions method. Some steps add a key only when it is absent or
 * empty, so existing user values survive. Others overwrite their keys unconditionally. Several
 * steps derive values from keys written by earlier steps: step 21 copies the Generate_OLD_* keys
 * set by step 16 into Generate_Riser_* keys, and step 22 reads the Riser and OLD index-0 keys, so
 * these steps give meaningful results only in ascending order. ResetPanelInfoIfCopy works per
 * panel: it rewrites a panel's stored id when it no longer matches the element carrying it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using static Autodesk.Revit.DB.SpecTypeId;
using ZallaNix.UIForm;
using static ZallaNix.OneLineDiagram;
using ZallaNix.Evolve;

namespace ZallaNix
{
    partial class ElementInfo
    {     
        /// <summary>
        /// Adds the schedule padding only when TryGetDouble finds no stored value, so any existing
        /// value is kept, including zero.
        /// </summary>
        static void CreateDocumentOptions26(DMElementInfo infoDocument, Document doc)
        {
            double dValueOut;

            // Padding for New schedules
            // default value = 0.25 / 6 = 0.04166666666666666666666666666667
            if (!infoDocument.TryGetDouble("panel_schedule_padding", out dValueOut))
            {
                infoDocument.SetDouble("panel_schedule_padding", 0.25 / 6);
            }
        }

        /// <summary>
        /// Adds the parallel-run prefix and suffix only when TryGetString reports the key absent,
        /// so a stored empty string is kept as empty. Steps 23 and 24 treat an empty string as
        /// missing instead.
        /// </summary>
        static void CreateDocumentOptions25(DMElementInfo infoDocument, Document doc)
        {
            string sValue;

            // Prefix used in PerParallel Number
            if (!infoDocument.TryGetString("sParallelRunsPrefix", out sValue))
            {
                // With the default prefix "(" and suffix ")", the per-parallel number is set off
                // by round brackets.
                infoDocument.SetString("sParallelRunsPrefix", "(");
            }

            // Suffix used in PerParallel Number
            if (!infoDocument.TryGetString("sParallelRunsSuffix", out sValue))
            {
                infoDocument.SetString("sParallelRunsSuffix", ")");
            }


        }

        /// <summary>
        /// Each title is replaced only when GetString yields an empty string, so a blank stored
        /// title is refilled with its default and a non-empty one is left alone.
        /// </summary>
        static void CreateDocumentOptions24(DMElementInfo infoDocument, Document doc)
        {
            // Fault Current Schedule Title
            if (infoDocument.GetString("Schedules_faultTitle") == "")
                infoDocument.SetString("Schedules_faultTitle", "FAULT CURRENT SCHEDULE");
            // Voltage Drop Schedule Title
            if (infoDocument.GetString("Schedules_voltageDropTitle") == "")
                infoDocument.SetString("Schedules_voltageDropTitle", "VOLTAGE DROP SCHEDULE");
            // Voltage Drop Upsize Review Title
            if (infoDocument.GetString("Schedules_voltageDropReviewTitle") == "")
                infoDocument.SetString("Schedules_voltageDropReviewTitle", "VOLTAGE DROP UPSIZE REVIEW");
            // Arc-Flash Schedule Title
            if (infoDocument.GetString("Schedules_arcFlashTitle") == "")
                infoDocument.SetString("Schedules_arcFlashTitle", "ARC-FLASH SCHEDULE");

        }

        /// <summary>
        /// Uses the same empty-string test as step 24, so a label the user cleared is reset to its
        /// one- or two-letter default.
        /// </summary>
        static void CreateDocumentOptions23(DMElementInfo infoDocument, Document doc)
        {
            // Neutral wire label
            if (infoDocument.GetString("sNeutralWireLabel") == "")
                infoDocument.SetString("sNeutralWireLabel", "N");
            // Ground wire label; it defaults to "G" when empty.
            if (infoDocument.GetString("sGroundWireLabel") == "")
                infoDocument.SetString("sGroundWireLabel", "G");
            // Isolated ground wire label; it defaults to "IG" when empty.
            if (infoDocument.GetString("sGroundIsoWireLabel") == "")
                infoDocument.SetString("sGroundIsoWireLabel", "IG");
        }
        /// <summary>
        /// Creates the index-1 panel and transformer defaults for both OLD and Riser by copying the
        /// index-0 settings. All writes are unconditional, so any existing index-1 values are
        /// overwritten. It reads the Riser index-0 keys that step 21 fills.
        /// </summary>
        static void CreateDocumentOptions22(DMElementInfo infoDocument, Document doc)
        {
            // V7.5 - OLD
            string sGraphic = infoDocument.GetString("Generate_OLD_defaultPanel0Graphic");
            // The one special case: the plain top-fed panel graphic maps to its "with Bus"
            // counterpart, and any other value, including empty, is copied as is.
            if (sGraphic == "DME-EQU-Panel-Top")
                infoDocument.SetString("Generate_OLD_defaultPanel1Graphic", "DME-EQU-Panel with Bus-Top");
            else
                infoDocument.SetString("Generate_OLD_defaultPanel1Graphic", sGraphic);
            // The type is always copied from index 0, even when the graphic was swapped to the bus
            // variant above.
            infoDocument.SetString("Generate_OLD_defaultPanel1Type", infoDocument.GetString("Generate_OLD_defaultPanel0Type"));

            // V7.5 - Riser
            sGraphic = infoDocument.GetString("Generate_Riser_defaultPanel0Graphic");
            if (sGraphic == "DME-EQU-Panel-Top")
                infoDocument.SetString("Generate_Riser_defaultPanel1Graphic", "DME-EQU-Panel with Bus-Top");
            else
                infoDocument.SetString("Generate_Riser_defaultPanel1Graphic", sGraphic);
            infoDocument.SetString("Generate_Riser_defaultPanel1Type", infoDocument.GetString("Generate_Riser_defaultPanel0Type"));

            // V7.5 - OLD
            infoDocument.SetString("Generate_OLD_defaultTransformer1Graphic", infoDocument.GetString("Generate_OLD_defaultTransformer0Graphic"));
            infoDocument.SetString("Generate_OLD_defaultTransformer1Type", infoDocument.GetString("Generate_OLD_defaultTransformer0Type"));

            // V7.5 - Riser
            infoDocument.SetString("Generate_Riser_defaultTransformer1Graphic", infoDocument.GetString("Generate_Riser_defaultTransformer0Graphic"));
            infoDocument.SetString("Generate_Riser_defaultTransformer1Type", infoDocument.GetString("Generate_Riser_defaultTransformer0Type"));
        }
        /// <summary>
        /// Turns OLD_default_graphics off and creates the Riser defaults. It copies each OLD
        /// graphic and type for panel 0, panel 2, transformer 0, transformer 2 and the branch
        /// circuit into the matching Riser key. It then re-orients the copied graphics so they suit
        /// a vertical riser layout.
        /// </summary>
        static void CreateDocumentOptions21(DMElementInfo infoDocument, Document doc)
        {
            // V7.5 - OLD
            infoDocument.SetInt("OLD_default_graphics", 0);

            // Riser-only layout values; they are written unconditionally on every run of this
            // step.
            infoDocument.SetDouble("Generate_Riser_verticalScale", 0.4);
            infoDocument.SetInt("Generate_Riser_sortOrder", 2);
            // Panel
            infoDocument.SetString("Generate_Riser_defaultPanel0Graphic", infoDocument.GetString("Generate_OLD_defaultPanel0Graphic"));
            infoDocument.SetString("Generate_Riser_defaultPanel0Type", infoDocument.GetString("Generate_OLD_defaultPanel0Type"));
            infoDocument.SetString("Generate_Riser_defaultPanel2Graphic", infoDocument.GetString("Generate_OLD_defaultPanel2Graphic"));
            infoDocument.SetString("Generate_Riser_defaultPanel2Type", infoDocument.GetString("Generate_OLD_defaultPanel2Type"));
            // Transformer
            infoDocument.SetString("Generate_Riser_defaultTransformer0Graphic", infoDocument.GetString("Generate_OLD_defaultTransformer0Graphic"));
            infoDocument.SetString("Generate_Riser_defaultTransformer0Type", infoDocument.GetString("Generate_OLD_defaultTransformer0Type"));
            infoDocument.SetString("Generate_Riser_defaultTransformer2Graphic", infoDocument.GetString("Generate_OLD_defaultTransformer2Graphic"));
            infoDocument.SetString("Generate_Riser_defaultTransformer2Type", infoDocument.GetString("Generate_OLD_defaultTransformer2Type"));
            // Branch Circuit
            infoDocument.SetString("Generate_Riser_defaultBranchCircuitGraphic", infoDocument.GetString("Generate_OLD_defaultBranchCircuitGraphic"));
            infoDocument.SetString("Generate_Riser_defaultBranchCircuitType", infoDocument.GetString("Generate_OLD_defaultBranchCircuitType"));

            // Only graphic keys are re-oriented. The matching Type keys keep the values copied
            // from OLD even when the graphic name changes below.
            List<string> lParameters = new List<string>() {
                "Generate_Riser_defaultPanel0Graphic",
                "Generate_Riser_defaultPanel2Graphic",
                "Generate_Riser_defaultTransformer0Graphic",
                "Generate_Riser_defaultTransformer2Graphic",
                "Generate_Riser_defaultBranchCircuitGraphic"
            };

            // All three checks test sValue as read before any write in this iteration. Because the
            // switchboard and transfer-switch names do not start with "DME-EQU-Transformer", at
            // most one of the three rewrites applies to a key.
            foreach (string sParameter in lParameters)
            {
                string sValue = infoDocument.GetString(sParameter);
                // The four switchboard variants, top or bottom and with or without a tab, all
                // collapse to the single vertical top-fed switchboard.
                if (sValue == "DME-EQU-Switchboard-Top" || sValue == "DME-EQU-Switchboard-Bottom" ||
                    sValue == "DME-EQU-Switchboard-Tab-Top" || sValue == "DME-EQU-Switchboard-Tab-Bottom")
                {
                    infoDocument.SetString(sParameter, "DME-EQU-Switchboard-Vertical-Top");
                }
                // Both vertical transfer-switch variants become the left-fed one.
                if (sValue == "DME-EQU-Transfer Switch-Top" || sValue == "DME-EQU-Transfer Switch-Bottom")
                {
                    infoDocument.SetString(sParameter, "DME-EQU-Transfer Switch-Left");
                }
                // Any transformer graphic ending in "-Top" or "-Bottom" becomes its "-Left" form.
                // Example: "DME-EQU-Transformer-Box-Ground-Top" becomes
                // "DME-EQU-Transformer-Box-Ground-Left".
                bool bIsTransformer = sValue.StartsWith("DME-EQU-Transformer");
                bool bIsVertical = (sValue.EndsWith("-Top") || sValue.EndsWith("-Bottom"));
                if (bIsTransformer && bIsVertical)
                {
                    // Replace changes every occurrence of "-Top" or "-Bottom" in the name, not
                    // only the trailing one.
                    string sNewValue = sValue.Replace("-Top", "-Left");
                    sNewValue = sNewValue.Replace("-Bottom", "-Left");
                    infoDocument.SetString(sParameter, sNewValue);
                }
            }
        }

        /// <summary>
        /// Disables voltage-drop upsizing for branches and feeders and sets the upsize multipliers.
        /// It then replaces the integer feeder limit with fractional limits for feeder, branch and
        /// total.
        /// </summary>
        static void CreateDocumentOptions20(DMElementInfo infoDocument, Document doc)
        {
            // Voltage Drop Upsize
            infoDocument.SetBool("bVoltageDropUpsizeBranch", false);
            infoDocument.SetBool("bVoltageDropUpsizeFeeder", false);
            infoDocument.SetDouble("dVoltageDropUpsizeFeederMultiplier", 2.0);
            infoDocument.SetDouble("dVoltageDropUpsizeBranchMultiplier", 10.0);


            // Voltage Drop Limits
            int iOut = infoDocument.GetInt("iFeederVoltageDropLimit", 1);
            double dFeederVoltageDropLimit = (iOut == 1) ? 0.03 : 0.02;
            infoDocument.SetDouble("dFeederVoltageDropLimit", dFeederVoltageDropLimit);
            // Branch and total limits do not depend on the legacy value: 3% and 5%.
            infoDocument.SetDouble("dBranchVoltageDropLimit", 0.03);
            infoDocument.SetDouble("dTotalVoltageDropLimit", 0.05);
            // Removed only after it has been read above, so later reads of the feeder limit use
            // dFeederVoltageDropLimit.
            infoDocument.RemoveInt("iFeederVoltageDropLimit");
        }

        /// <summary>
        /// Stores the ShortName of the entry at index 1 of ServiceGroundLetterList. The list must
        /// hold at least two entries, or the indexer throws.
        /// </summary>
        static void CreateDocumentOptions17(DMElementInfo infoDocument, Document doc)
        {
            // FeederId - Service Ground Letter
            infoDocument.SetString("FeederId_serviceGroundLetter", Options.FeederId.ServiceGroundLetterList[1].ShortName);

        }
        /// <summary>
        /// Sets the OLD layout spacing and sort order and writes hard-coded graphic and type names
        /// first. Then, if EquipmentGraphics.Load succeeds, it overrides them with the first
        /// graphic of the first panel, transformer and other group found in the document. Any
        /// category whose group or graphic list is empty keeps its literal default.
        /// </summary>
        static void CreateDocumentOptions16(DMElementInfo infoDocument, Document doc)
        {
            // One Line Graphic and Type - OLD Panels
            infoDocument.SetDouble("Generate_OLD_horizontalSpacing", 0.9);
            infoDocument.SetDouble("Generate_OLD_verticalSpacing", 1.5);
            infoDocument.SetInt("Generate_OLD_sortOrder", 2);
            // Panel
            infoDocument.SetString("Generate_OLD_defaultPanel0Graphic", "DME-EQU-Panel-Top");
            infoDocument.SetString("Generate_OLD_defaultPanel0Type", "Solid");
            infoDocument.SetString("Generate_OLD_defaultPanel2Graphic", "DME-EQU-Switchboard-Top");
            infoDocument.SetString("Generate_OLD_defaultPanel2Type", "Solid");
            // Transformer
            infoDocument.SetString("Generate_OLD_defaultTransformer0Graphic", "DME-EQU-Transformer-Box-Ground-Top");
            infoDocument.SetString("Generate_OLD_defaultTransformer0Type", "Solid");
            infoDocument.SetString("Generate_OLD_defaultTransformer2Graphic", "DME-EQU-Transformer-Box-Ground-Top");
            infoDocument.SetString("Generate_OLD_defaultTransformer2Type", "Solid");
            // Load
            infoDocument.SetString("Generate_OLD_defaultBranchCircuitGraphic", "DME-EQU-Equipment Connection-Top");
            infoDocument.SetString("Generate_OLD_defaultBranchCircuitType", "DME-EQU-Equipment Connection-Top");
            // When Load returns false, none of the overrides below run and the literal names above
            // remain.
            if (OneLineDiagram.EquipmentGraphics.Load(doc))
            {
                // Panel
                if (OneLineDiagram.EquipmentGraphics.GroupListPanel.Count > 0)
                {
                    // Only the first panel group is considered; its graphics are looked up in
                    // OneLineList by the group's Id.
                    EquipmentGraphics.Group group = OneLineDiagram.EquipmentGraphics.GroupListPanel.ElementAt(0);
                    List<EquipmentGraphics.OneLine> lGraphic = null;
                    if (OneLineDiagram.EquipmentGraphics.OneLineList.TryGetValue(group.Id, out lGraphic))
                    {
                        if (lGraphic.Count > 0)
                        {
                            // Each type is resolved from the chosen family through
                            // GetDefaultTypeFromFamily, so graphic and type stay paired.
                            infoDocument.SetString("Generate_OLD_defaultPanel0Graphic", lGraphic.ElementAt(0).File);
                            infoDocument.SetString("Generate_OLD_defaultPanel0Type", OneLineDiagram.GetDefaultTypeFromFamily(lGraphic.ElementAt(0).File, doc));
                            // Panel 2 prefers the graphic whose Name exactly matches this string.
                            // If there is no such graphic, it falls back to the same first graphic
                            // used for panel 0.
                            EquipmentGraphics.OneLine graphic_switchboard =  lGraphic.FirstOrDefault(x => x.Name == "Switchboard, Horizontal, Fed from Top");
                            if (graphic_switchboard != null)
                            {
                                infoDocument.SetString("Generate_OLD_defaultPanel2Graphic", graphic_switchboard.File);
                                infoDocument.SetString("Generate_OLD_defaultPanel2Type", OneLineDiagram.GetDefaultTypeFromFamily(graphic_switchboard.File, doc));
                            }
                            else
                            {
                                infoDocument.SetString("Generate_OLD_defaultPanel2Graphic", lGraphic.ElementAt(0).File);
                                infoDocument.SetString("Generate_OLD_defaultPanel2Type", OneLineDiagram.GetDefaultTypeFromFamily(lGraphic.ElementAt(0).File, doc));
                            }
                        }
                    }
                }
                // Transformer
                if (OneLineDiagram.EquipmentGraphics.GroupListTransformer.Count > 0)
                {
                    EquipmentGraphics.Group group = OneLineDiagram.EquipmentGraphics.GroupListTransformer.ElementAt(0);
                    List<EquipmentGraphics.OneLine> lGraphic = null;
                    if (OneLineDiagram.EquipmentGraphics.OneLineList.TryGetValue(group.Id, out lGraphic))
                    {
                        if (lGraphic.Count > 0)
                        {
                            // Both transformer slots, 0 and 2, receive the same first graphic of
                            // the first transformer group.
                            infoDocument.SetString("Generate_OLD_defaultTransformer0Graphic", lGraphic.ElementAt(0).File);
                            infoDocument.SetString("Generate_OLD_defaultTransformer0Type", OneLineDiagram.GetDefaultTypeFromFamily(lGraphic.ElementAt(0).File, doc));
                            infoDocument.SetString("Generate_OLD_defaultTransformer2Graphic", lGraphic.ElementAt(0).File);
                            infoDocument.SetString("Generate_OLD_defaultTransformer2Type", OneLineDiagram.GetDefaultTypeFromFamily(lGraphic.ElementAt(0).File, doc));
                        }
                    }
                }
                // Load
                if (OneLineDiagram.EquipmentGraphics.GroupListOther.Count > 0)
                {
                    EquipmentGraphics.Group group = OneLineDiagram.EquipmentGraphics.GroupListOther.ElementAt(0);
                    List<EquipmentGraphics.OneLine> lGraphic = null;
                    if (OneLineDiagram.EquipmentGraphics.OneLineList.TryGetValue(group.Id, out lGraphic))
                    {
                        if (lGraphic.Count > 0)
                        {
                            // Branch-circuit (load) defaults come from the first group in
                            // GroupListOther.
                            infoDocument.SetString("Generate_OLD_defaultBranchCircuitGraphic", lGraphic.ElementAt(0).File);
                            infoDocument.SetString("Generate_OLD_defaultBranchCircuitType", OneLineDiagram.GetDefaultTypeFromFamily(lGraphic.ElementAt(0).File, doc));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Clears the quality-control eligibility flag and initialises the conduit-run settings.
        /// The ID counter starts at 1 and the export path is empty.
        /// </summary>
        static void CreateDocumentOptions15(DMElementInfo infoDocument, Document doc )
        {

            // FQS
            infoDocument.SetBool(UIForm.Quality_Control_Fields.Instance_Fields.QC_Instance.EligibilityString, false);

            // Conduit Run
            infoDocument.SetInt(EvolveConduitRun.IdCounterFieldName, 1);
            // Field names come from EvolveConduitRun, so these keys match the ones that class
            // reads.
            infoDocument.SetString(EvolveConduitRun.ExportPathFieldName, "");
        }

        /// <summary>
        /// Sets the feeder schedule's default title, blank title and callout text, and the
        /// text-note styles and height limit it uses. All are written unconditionally.
        /// </summary>
        static void CreateDocumentOptions12(DMElementInfo infoDocument, Document doc)
        {
            // Text and Title
            infoDocument.SetString("FeederId_schedule_defaulTitle", "FEEDER SCHEDULE");
            infoDocument.SetString("FeederId_schedule_titleText", "");
            infoDocument.SetString("FeederId_schedule_calloutText", "");
            // Textnote Parameters
            infoDocument.SetString("FeederId_schedule_borderStyle", "DME Border");
            infoDocument.SetString("FeederId_schedule_cellStyle", "DME Cell");
            infoDocument.SetDouble("FeederId_schedule_maxHeight", 12);

        }

        /// <summary>
        /// Enables feeder IDs, including auto-create and copying to and from the master, and stores
        /// the short tag format. It stamps the project version and build and picks the default
        /// feeder-segment graphic.
        /// </summary>
        static void CreateDocumentOptions11(DMElementInfo infoDocument, Document doc)
        {
            // FeederId
            infoDocument.SetBool("FeederId_IncludeId", true);
            // The "g" format stores the enum member's name, here "Short", rather than its numeric
            // value.
            infoDocument.SetString("FeederId_format", FeederTagFormat.Short.ToString("g"));
            infoDocument.SetBool("FeederId_autoCreate", true);
            infoDocument.SetBool("FeederId_copyFromMaster", true);
            infoDocument.SetBool("FeederId_copyToMaster", true);

            // Project Version
            infoDocument.SetString("sProjectVersion", Version.Name);
            infoDocument.SetString("sProjectBuild", Version.Build);


            // The document's feeder graphics are used only when Load succeeds and at least one
            // segment graphic exists. The first one becomes the default, with its type resolved
            // from that family. Otherwise the literal "DME-FDR" / "Medium Solid" pair is stored.
            if (FeederGraphics.Load(doc) == true && FeederGraphics.SegmentGraphicList.Count > 0)
            {
                infoDocument.SetString("OLD_feeder_default", FeederGraphics.SegmentGraphicList.First().File);
                infoDocument.SetString("OLD_feederType_default", OneLineDiagram.GetDefaultTypeFromFamily(FeederGraphics.SegmentGraphicList.First().File, doc));
            }
            else
            {
                infoDocument.SetString("OLD_feeder_default", "DME-FDR");
                infoDocument.SetString("OLD_feederType_default", "Medium Solid");
            }
        }

        /// <summary>
        /// Sets the selective-coordination graph title, text and line or fill style names, and the
        /// feeder offset. It picks the default overcurrent-protection graphic and sets homerun
        /// callout, ambient temperature, border and drafting-view options.
        /// </summary>
        static void CreateDocumentOptions10(DMElementInfo infoDocument, Document doc)
        {
            // SCG - Graph var
            infoDocument.SetString("SCG_title", "SELECTIVE COORDINATION");
            infoDocument.SetString("SCG_textTitle", "");
            infoDocument.SetString("SCG_text", "");
            infoDocument.SetString("SCG_border", "DME SC Border");
            infoDocument.SetString("SCG_curve", "DME SC Curve");
            infoDocument.SetString("SCG_curve_hatch1", "DME SC Curve 1");
            infoDocument.SetString("SCG_curve_hatch2", "DME SC Curve 2");
            infoDocument.SetString("SCG_curve_hatch3", "DME SC Curve 3");
            infoDocument.SetString("SCG_curve_hatch4", "DME SC Curve 4");
            infoDocument.SetString("SCG_fault", "DME SC Fault");
            infoDocument.SetString("SCG_grid_major", "DME SC Major Grid");
            infoDocument.SetString("SCG_grid_minor", "DME SC Minor Grid");
            infoDocument.SetDouble("OLD_feeder_offset", 0.3);


            // Same fallback pattern as for feeder segments: the first OCP graphic from a
            // successful Load wins, otherwise the literal breaker family with "Medium Solid" is
            // stored.
            if (FeederGraphics.Load(doc) == true && FeederGraphics.OCPGraphicList.Count > 0)
            {
                infoDocument.SetString("OLD_opc_default", FeederGraphics.OCPGraphicList.First().File);
                infoDocument.SetString("OLD_opcType_default", OneLineDiagram.GetDefaultTypeFromFamily(FeederGraphics.OCPGraphicList.First().File, doc));
            }
            else
            {
                infoDocument.SetString("OLD_opc_default", "DME-FDR-Circuit Breaker");
                infoDocument.SetString("OLD_opcType_default", "Medium Solid");
            }

            infoDocument.SetInt("iHomerunCallout", 1);

            // Selective Coordination - Non US
            infoDocument.SetDouble("dAmbientTemperature", 30);

            // Double border on schedule
            infoDocument.SetInt("SCG_draw_border", 0);
            // Starts with the prompt to store a default view enabled and no drafting view chosen
            // ("None").
            infoDocument.SetBool("OLD_ask_user_to_store_default_view", true);
            infoDocument.SetString("OLD_drafting_view", "None");
        }

        /// <summary>
        /// Ensures a panel's stored data belongs to that panel. If the stored iPanelId differs from
        /// the element's own id, the data came from another element. The id is then rewritten and
        /// both conduit-run ids are cleared, so the panel is not tied to the other element's
        /// conduit runs.
        /// </summary>
        public static DMElementInfo ResetPanelInfoIfCopy(FamilyInstance panel, DMElementInfo infoPanel)
        {
            // A null argument makes the method look the info up from the panel itself. If that
            // lookup also yields null, nothing is changed and null is returned.
            if (infoPanel == null) infoPanel = GetElementInfo(panel);
            if (infoPanel != null)
            {
                int iPanelId = infoPanel.GetInt("iPanelId");
                // Compares against the element id as an integer. When the ids already match, the
                // info is returned untouched.
                if ( panel.Id.GetIntValue() != iPanelId )
                {
                    // Make sure PanelId is reset to current Id
                    infoPanel.SetInt("iPanelId", panel.Id.GetIntValue());

                    // Make sure ConduitRunId are empty
                    infoPanel.SetString("sConduitRunId", "");
                    infoPanel.SetString("sConduitRunId2", "");
                }
            }
            // Returns the same instance that was passed in or looked up, possibly modified in
            // place.
            return infoPanel;
        }

    }
}
