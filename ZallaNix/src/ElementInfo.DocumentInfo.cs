/*
 * Loads the document-wide settings record and brings it up to the program's current schema before
 * returning it. The record is a DMElementInfo read from the document's data storage. A stored
 * version of zero means no settings exist yet, so every option is written with a default; one-line
 * and riser graphics come from the first loaded family groups where available. A nonzero version
 * below the program's runs each later upgrade step in ascending order. Both paths save only when
 * the document is modifiable, so callers that need the changes persisted must call inside an open
 * transaction; a static cache flag skips all of this.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using ZallaNix.Utilities;

namespace ZallaNix
{
    partial class ElementInfo
    {
  
        /// <summary>
        /// Extension method on Document. When the cache flag is set, the cached object is returned
        /// with no storage read, version check or save. Otherwise the result is the info object
        /// read from storage, changed in place by whichever branch applies. When the document is
        /// not modifiable those changes are made on the object but SaveDuringTransaction is not
        /// called here.
        /// </summary>
        public static DMElementInfo GetDocumentInfo(this Document doc)
        {
            // Returning early here means a cached record is never re-checked against the program
            // version, even if storage has changed since it was cached.
            if (bCachedDocumentInfo)
                return infoDocumentCached;

            // GetDocumentDataStorage finds the document's storage element and GetElementInfo wraps
            // it. Every read and write below, including the version stamps, goes through this one
            // object.
            DMElementInfo info = GetElementInfo(GetDocumentDataStorage(doc));

            // A value of 0 is taken to mean that no settings have been written yet, unless the
            // check below finds evidence that they were.
            int nVersion = info.GetInt("iVersion");
            // Document was created with ROCKET RELEASE
            if (nVersion == 0)
            {
                // We need to check if the boolean exists (String is no longer used)
                 Field field = info.schema.GetField("bools");
                 // Reads the whole "bools" map stored on the entity. A "bNeutralSeparate" entry in
                 // it shows that the earliest release already wrote its defaults but left the
                 // version at 0.
                 IDictionary<string, bool> docBools = info.table.Get<IDictionary<string, bool>>(field);
                 bool bValue;
                 // Example: a record with iVersion 0 and a "bNeutralSeparate" entry becomes
                 // version 1. It skips the defaults branch, which would overwrite the user's
                 // values, and enters the upgrade branch, where every step whose threshold is
                 // above 1 runs.
                 if (docBools.TryGetValue("bNeutralSeparate", out  bValue)) 
                 {
                     // The local copy must change as well as the stored field, because both
                     // branches below test nVersion, not the stored value.
                     nVersion = 1;
                     // assign new version so that the next update code will run
                     info.SetInt("iVersion", 1);
                 }
            }
            // Upper bound for the upgrade branch. A record whose version is at or above this
            // passes through both branches untouched.
            int nProgramVersion = DMDocumentVersion.Latest.UpdateNumber;
            // add missing data fields (ROCKET release)
            if (nVersion == 0)
            {
                // update version number
                info.SetInt("iVersion", (int)DMDocumentVersion.Latest);
                // The version stamp just before this sets the record to Latest. Because the
                // upgrade branch is an else-if, none of the stepwise upgrades run on a record that
                // was just filled with current defaults. The program's name and build are recorded
                // alongside it.
                info.SetString("sProjectVersion", Version.Name);
                info.SetString("sProjectBuild", Version.Build);

                
                // These defaults are written only for records with no settings. Older records get
                // values only from the upgrade steps below, so changing a default here does not
                // reach existing documents unless an upgrade step also writes it.
                info.SetBool("bNeutralSeparate", true);
                info.SetInt("iConduitLocation", 0);
                info.SetInt("iHomerunCallout", 1);

                // labeling

                info.SetString("sNeutralWireLabel","N");
                info.SetString("sGroundWireLabel","G");
                info.SetString("sGroundIsoWireLabel","IG");
                info.SetString("sParallelRunsPrefix","(");
                info.SetString("sParallelRunsSuffix",")");
               
                // feeder properties 

                info.SetInt("iXFMRVoltageDrop", 1);
                // The limits are fractions: 0.02 for feeders plus 0.03 for branches gives the 0.05
                // total.
                info.SetDouble("dFeederVoltageDropLimit", 0.02);
                info.SetDouble("dBranchVoltageDropLimit", 0.03);
                info.SetDouble("dTotalVoltageDropLimit", 0.05);

                // circuit description
                //---------------------------
                info.SetInt("iDMCircuitDescriptions", 0);
                info.SetBool("bRoomNameInCircuit", true);

                // circuit distance
                info.SetInt("iFeederDistanceMethod", 1);
                // Feeder and circuit distance methods start equal. The ROCKET_B upgrade below
                // copies the circuit value into the feeder key to reach the same state on older
                // records.
                info.SetInt("iCircuitDistanceMethod", 1);

                // building

                info.SetDouble("dBuildingAngle", 0d);

                // document properties

                info.SetBool("bUppercaseParameter", false);

                // feeder properties

                info.SetDouble("dFeederMakeupLength", 10.0);
                // New records get a feeder makeup length of 10.0, but the ROCKET_C upgrade writes
                // 0.0. The stored value therefore depends on how the record was created.
                info.SetDouble("dCircuitMakeupLength", 0.0);

                info.SetBool("bCircuitMakeupEachDevice", false);

                info.SetBool("bVoltageDrop80", false);
                info.SetBool("bVoltageDrop80Branch", false);

                // The enum is stored as its integer value, so readers must cast the int back to
                // DMVoltageDropPowerFactor.
                info.SetInt("iVoltageDropPowerFactor", (int)DMVoltageDropPowerFactor.None);
                info.SetDouble("dAmbientTemperature", 30.0);

                // selective coordination

                info.SetString("SCG_title", "SELECTIVE COORDINATION");
                info.SetString("SCG_textTitle", "");
                info.SetString("SCG_text", "");
                info.SetInt("SCG_draw_border", 0);
                info.SetString("SCG_border", "DME SC Border");
                info.SetString("SCG_fault", "DME SC Fault");
                info.SetString("SCG_grid_major", "DME SC Major Grid");
                info.SetString("SCG_grid_minor", "DME SC Minor Grid");
                info.SetString("SCG_curve", "DME SC Curve");
                info.SetString("SCG_curve_hatch1", "DME SC Curve 1");
                info.SetString("SCG_curve_hatch2", "DME SC Curve 2");
                info.SetString("SCG_curve_hatch3", "DME SC Curve 3");
                info.SetString("SCG_curve_hatch4", "DME SC Curve 4");

                // one line

                info.SetDouble("OLD_feeder_offset", 0.3);
                info.SetInt("OLD_default_graphics", 0);
                
                // feeder
                if (OneLineDiagram.FeederGraphics.Load(doc))
                {
                    // Load reports whether feeder graphics could be read for this document. If it
                    // fails, or a list is empty, the hard-coded family names are used instead.
                    // Each of the four feeder and OCP keys gets a value on every path.
                    if (OneLineDiagram.FeederGraphics.SegmentGraphicList.Count > 0)
                    {
                        // Only the first entry of each list is used. GetDefaultTypeFromFamily
                        // supplies the type name that is stored alongside that family file.
                        info.SetString("OLD_feeder_default", OneLineDiagram.FeederGraphics.SegmentGraphicList.First().File);
                        info.SetString("OLD_feederType_default", OneLineDiagram.GetDefaultTypeFromFamily(OneLineDiagram.FeederGraphics.SegmentGraphicList.First().File, doc));
                    }
                    else
                    {
                        info.SetString("OLD_feeder_default", "DME-FDR");
                        info.SetString("OLD_feederType_default", "Medium Solid");
                    }
                    if (OneLineDiagram.FeederGraphics.OCPGraphicList.Count > 0)
                    {
                        info.SetString("OLD_opc_default", OneLineDiagram.FeederGraphics.OCPGraphicList.First().File);
                        info.SetString("OLD_opcType_default", OneLineDiagram.GetDefaultTypeFromFamily(OneLineDiagram.FeederGraphics.OCPGraphicList.First().File, doc));
                    }
                    else
                    {
                        info.SetString("OLD_opc_default", "DME-FDR-Circuit Breaker");
                        info.SetString("OLD_opcType_default", "Medium Solid");
                    }
                }
                else
                {
                    info.SetString("OLD_feeder_default", "DME-FDR");
                    info.SetString("OLD_feederType_default", "Medium Solid");
                    info.SetString("OLD_opc_default", "DME-FDR-Circuit Breaker");
                    info.SetString("OLD_opcType_default", "Medium Solid");
                }
                info.SetBool("OLD_ask_user_to_store_default_view", true);
                info.SetString("OLD_drafting_view", "None");

                // generate one line feeders

                info.SetDouble("Generate_OLD_horizontalSpacing", 0.9);
                info.SetDouble("Generate_OLD_verticalSpacing", 1.5);
                info.SetInt("Generate_OLD_sortOrder", 2);
                // The hard-coded one-line equipment defaults are written first, then replaced only
                // where a loaded group supplies a symbol. A group that is empty, or missing from
                // OneLineList, keeps these names. Panel1 has no replacement below and always keeps
                // its hard-coded value.
                info.SetString("Generate_OLD_defaultPanel0Graphic", "DME-EQU-Panel-Top");
                info.SetString("Generate_OLD_defaultPanel0Type", "Solid");
                info.SetString("Generate_OLD_defaultPanel1Graphic", "DME-EQU-Panel with Bus-Top");
                info.SetString("Generate_OLD_defaultPanel1Type", "Solid");
                info.SetString("Generate_OLD_defaultPanel2Graphic", "DME-EQU-Switchboard-Top");
                info.SetString("Generate_OLD_defaultPanel2Type", "Solid");
                info.SetString("Generate_OLD_defaultTransformer0Graphic", "DME-EQU-Transformer-Box-Ground-Top");
                info.SetString("Generate_OLD_defaultTransformer0Type", "Solid");
                info.SetString("Generate_OLD_defaultTransformer2Graphic", "DME-EQU-Transformer-Box-Ground-Top");
                info.SetString("Generate_OLD_defaultTransformer2Type", "Solid");
                info.SetString("Generate_OLD_defaultBranchCircuitGraphic", "DME-EQU-Equipment Connection-Top");
                info.SetString("Generate_OLD_defaultBranchCircuitType", "DME-EQU-Equipment Connection-Top");

                // EquipmentGraphics.Load is called here and again for risers. If it returns false,
                // every one-line equipment key keeps the value written above.
                if (OneLineDiagram.EquipmentGraphics.Load(doc))
                {
                    if (OneLineDiagram.EquipmentGraphics.GroupListPanel.Count > 0)
                    {
                        OneLineDiagram.EquipmentGraphics.Group group = OneLineDiagram.EquipmentGraphics.GroupListPanel.ElementAt(0);
                        List<OneLineDiagram.EquipmentGraphics.OneLine> symbolList = null;
                        // Symbols are looked up by the Id of the first panel group. If that Id is
                        // absent, TryGetValue leaves symbolList null and the block is skipped,
                        // just as it is for an empty list.
                        if (OneLineDiagram.EquipmentGraphics.OneLineList.TryGetValue(group.Id, out symbolList))
                        {
                            if (symbolList.Count > 0)
                            {
                                info.SetString("Generate_OLD_defaultPanel0Graphic", symbolList.ElementAt(0).File);
                                info.SetString("Generate_OLD_defaultPanel0Type", OneLineDiagram.GetDefaultTypeFromFamily(symbolList.ElementAt(0).File, doc));

                                // The horizontal switchboard is found by its exact display name.
                                // If no symbol has that name, Panel2 falls back to the first panel
                                // symbol, the same one Panel0 received.
                                OneLineDiagram.EquipmentGraphics.OneLine symbol = symbolList.FirstOrDefault(x => x.Name == "Switchboard, Horizontal, Fed from Top");
                                if (symbol != null)
                                {
                                    info.SetString("Generate_OLD_defaultPanel2Graphic", symbol.File);
                                    info.SetString("Generate_OLD_defaultPanel2Type", OneLineDiagram.GetDefaultTypeFromFamily(symbol.File, doc));
                                }
                                else
                                {
                                    info.SetString("Generate_OLD_defaultPanel2Graphic", symbolList.ElementAt(0).File);
                                    info.SetString("Generate_OLD_defaultPanel2Type", OneLineDiagram.GetDefaultTypeFromFamily(symbolList.ElementAt(0).File, doc));
                                }
                            }
                        }
                    }                        
                    if (OneLineDiagram.EquipmentGraphics.GroupListTransformer.Count > 0)
                    {
                        OneLineDiagram.EquipmentGraphics.Group group = OneLineDiagram.EquipmentGraphics.GroupListTransformer.ElementAt(0);
                        List<OneLineDiagram.EquipmentGraphics.OneLine> symbolList = null;
                        if (OneLineDiagram.EquipmentGraphics.OneLineList.TryGetValue(group.Id, out symbolList))
                        {
                            if (symbolList.Count > 0)
                            {
                                // Both one-line transformer keys take the first transformer
                                // symbol. The one-line set has no Transformer1 key.
                                info.SetString("Generate_OLD_defaultTransformer0Graphic", symbolList.ElementAt(0).File);
                                info.SetString("Generate_OLD_defaultTransformer0Type", OneLineDiagram.GetDefaultTypeFromFamily(symbolList.ElementAt(0).File, doc));
                                info.SetString("Generate_OLD_defaultTransformer2Graphic", symbolList.ElementAt(0).File);
                                info.SetString("Generate_OLD_defaultTransformer2Type", OneLineDiagram.GetDefaultTypeFromFamily(symbolList.ElementAt(0).File, doc));
                            }
                        }
                    }
                    if (OneLineDiagram.EquipmentGraphics.GroupListOther.Count > 0)
                    {
                        OneLineDiagram.EquipmentGraphics.Group group = OneLineDiagram.EquipmentGraphics.GroupListOther.ElementAt(0);
                        List<OneLineDiagram.EquipmentGraphics.OneLine> symbolList = null;
                        if (OneLineDiagram.EquipmentGraphics.OneLineList.TryGetValue(group.Id, out symbolList))
                        {
                            if (symbolList.Count > 0)
                            {
                                // Branch-circuit defaults take the first symbol of the first group
                                // in the "other" list.
                                info.SetString("Generate_OLD_defaultBranchCircuitGraphic", symbolList.ElementAt(0).File);
                                info.SetString("Generate_OLD_defaultBranchCircuitType", OneLineDiagram.GetDefaultTypeFromFamily(symbolList.ElementAt(0).File, doc));
                            }
                        }
                    }
                }
                
                // generate one line risers

                info.SetDouble("Generate_Riser_verticalScale", 0.4);
                // Riser defaults follow the same write-then-replace pattern as the one-line ones.
                // They add a Transformer1 key and use the vertical switchboard and left-fed
                // transformer families.
                info.SetInt("Generate_Riser_sortOrder", 2);
                info.SetString("Generate_Riser_defaultPanel0Graphic", "DME-EQU-Panel-Top");
                info.SetString("Generate_Riser_defaultPanel0Type", "Solid");
                info.SetString("Generate_Riser_defaultPanel1Graphic", "DME-EQU-Panel with Bus-Top");
                info.SetString("Generate_Riser_defaultPanel1Type", "Solid");
                info.SetString("Generate_Riser_defaultPanel2Graphic", "DME-EQU-Switchboard-Vertical-Top");
                info.SetString("Generate_Riser_defaultPanel2Type", "Solid");
                info.SetString("Generate_Riser_defaultTransformer0Graphic", "DME-EQU-Transformer-Box-Ground-Left");
                info.SetString("Generate_Riser_defaultTransformer0Type", "Solid");
                info.SetString("Generate_Riser_defaultTransformer1Graphic", "DME-EQU-Transformer-Box-Ground-Left");
                info.SetString("Generate_Riser_defaultTransformer1Type", "Solid");
                info.SetString("Generate_Riser_defaultTransformer2Graphic", "DME-EQU-Transformer-Box-Ground-Left");
                info.SetString("Generate_Riser_defaultTransformer2Type", "Solid");
                info.SetString("Generate_Riser_defaultBranchCircuitGraphic", "DME-EQU-Equipment Connection-Top");
                info.SetString("Generate_Riser_defaultBranchCircuitType", "DME-EQU-Equipment Connection-Top");

                // Same walk over the loaded groups as above. A failed Load leaves every riser key
                // at its hard-coded value.
                if (OneLineDiagram.EquipmentGraphics.Load(doc))
                {
                    if (OneLineDiagram.EquipmentGraphics.GroupListPanel.Count > 0)
                    {
                        OneLineDiagram.EquipmentGraphics.Group group = OneLineDiagram.EquipmentGraphics.GroupListPanel.ElementAt(0);
                        List<OneLineDiagram.EquipmentGraphics.OneLine> symbolList = null;
                        if (OneLineDiagram.EquipmentGraphics.OneLineList.TryGetValue(group.Id, out symbolList))
                        {
                            if (symbolList.Count > 0)
                            {
                                info.SetString("Generate_Riser_defaultPanel0Graphic", symbolList.ElementAt(0).File);
                                info.SetString("Generate_Riser_defaultPanel0Type", OneLineDiagram.GetDefaultTypeFromFamily(symbolList.ElementAt(0).File, doc));

                                // This name differs from the one-line search, so the riser Panel2
                                // can resolve to a different family than the one-line Panel2.
                                OneLineDiagram.EquipmentGraphics.OneLine symbol = symbolList.FirstOrDefault(x => x.Name == "Switchboard, Vertical, Fed from Top");
                                if (symbol != null)
                                {
                                    info.SetString("Generate_Riser_defaultPanel2Graphic", symbol.File);
                                    info.SetString("Generate_Riser_defaultPanel2Type", OneLineDiagram.GetDefaultTypeFromFamily(symbol.File, doc));
                                }
                                else
                                {
                                    info.SetString("Generate_Riser_defaultPanel2Graphic", symbolList.ElementAt(0).File);
                                    info.SetString("Generate_Riser_defaultPanel2Type", OneLineDiagram.GetDefaultTypeFromFamily(symbolList.ElementAt(0).File, doc));
                                }
                            }
                        }
                    }
                    if (OneLineDiagram.EquipmentGraphics.GroupListTransformer.Count > 0)
                    {
                        OneLineDiagram.EquipmentGraphics.Group group = OneLineDiagram.EquipmentGraphics.GroupListTransformer.ElementAt(0);
                        List<OneLineDiagram.EquipmentGraphics.OneLine> symbolList = null;
                        if (OneLineDiagram.EquipmentGraphics.OneLineList.TryGetValue(group.Id, out symbolList))
                        {
                            if (symbolList.Count > 0)
                            {
                                // All three riser transformer keys share one symbol. It is the one
                                // named as fed from the left when present, otherwise the first
                                // transformer symbol.
                                OneLineDiagram.EquipmentGraphics.OneLine symbol = symbolList.FirstOrDefault(x => x.Name == "Transformer, Box, Ground, Fed from Left");
                                if (symbol != null)
                                {
                                    info.SetString("Generate_Riser_defaultTransformer0Graphic", symbol.File);
                                    info.SetString("Generate_Riser_defaultTransformer0Type", OneLineDiagram.GetDefaultTypeFromFamily(symbol.File, doc));
                                    info.SetString("Generate_Riser_defaultTransformer1Graphic", symbol.File);
                                    info.SetString("Generate_Riser_defaultTransformer1Type", OneLineDiagram.GetDefaultTypeFromFamily(symbol.File, doc));
                                    info.SetString("Generate_Riser_defaultTransformer2Graphic", symbol.File);
                                    info.SetString("Generate_Riser_defaultTransformer2Type", OneLineDiagram.GetDefaultTypeFromFamily(symbol.File, doc));
                                }
                                else
                                {
                                    info.SetString("Generate_Riser_defaultTransformer0Graphic", symbolList.ElementAt(0).File);
                                    info.SetString("Generate_Riser_defaultTransformer0Type", OneLineDiagram.GetDefaultTypeFromFamily(symbolList.ElementAt(0).File, doc));
                                    info.SetString("Generate_Riser_defaultTransformer1Graphic", symbolList.ElementAt(0).File);
                                    info.SetString("Generate_Riser_defaultTransformer1Type", OneLineDiagram.GetDefaultTypeFromFamily(symbolList.ElementAt(0).File, doc));
                                    info.SetString("Generate_Riser_defaultTransformer2Graphic", symbolList.ElementAt(0).File);
                                    info.SetString("Generate_Riser_defaultTransformer2Type", OneLineDiagram.GetDefaultTypeFromFamily(symbolList.ElementAt(0).File, doc));
                                }
                            }
                        }
                    }
                    if (OneLineDiagram.EquipmentGraphics.GroupListOther.Count > 0)
                    {
                        OneLineDiagram.EquipmentGraphics.Group group = OneLineDiagram.EquipmentGraphics.GroupListOther.ElementAt(0);
                        List<OneLineDiagram.EquipmentGraphics.OneLine> symbolList = null;
                        if (OneLineDiagram.EquipmentGraphics.OneLineList.TryGetValue(group.Id, out symbolList))
                        {
                            if (symbolList.Count > 0)
                            {
                                info.SetString("Generate_Riser_defaultBranchCircuitGraphic", symbolList.ElementAt(0).File);
                                info.SetString("Generate_Riser_defaultBranchCircuitType", OneLineDiagram.GetDefaultTypeFromFamily(symbolList.ElementAt(0).File, doc));
                            }
                        }
                    }
                }

                // ToString("g") stores the enum member's name rather than its number, so readers
                // get the text "Short" back and must parse it by name.
                info.SetString("FeederId_format", FeederTagFormat.Short.ToString("g"));
                // ElementAt(0) needs ServiceGroundLetterList to hold at least one entry. Otherwise
                // it throws ArgumentOutOfRangeException before the save at the end is reached.
                info.SetString("FeederId_serviceGroundLetter", (Options.FeederId.ServiceGroundLetterList.ElementAt(0)).ShortName);
                info.SetBool("FeederId_autoCreate", true);
                info.SetBool("FeederId_copyFromMaster", true);
                info.SetBool("FeederId_copyToMaster", true);
                info.SetBool("FeederId_IncludeId", true);

                // feeder schedule
                info.SetString("FeederId_schedule_defaulTitle", "FEEDER SCHEDULE");
                info.SetString("FeederId_schedule_titleText", "");
                info.SetString("FeederId_schedule_calloutText", "");
                info.SetString("FeederId_schedule_borderStyle", "DME Border");
                info.SetString("FeederId_schedule_cellStyle", "DME Cell");
                info.SetDouble("FeederId_schedule_maxHeight", 12.0);

                // schedule titles

                info.SetString("Schedules_faultTitle", "FAULT CURRENT SCHEDULE"); 
                info.SetString("Schedules_voltageDropTitle", "VOLTAGE DROP SCHEDULE"); 
                info.SetString("Schedules_voltageDropReviewTitle", "VOLTAGE DROP UPSIZE REVIEW"); 
                info.SetString("Schedules_arcFlashTitle", "ARC-FLASH SCHEDULE"); 

                // panel schedule

                info.SetDouble("panel_schedule_padding", 0.041666666666666664);

                // quality control

                info.SetBool(ZallaNix.UIForm.Quality_Control_Fields.Instance_Fields.QC_Instance.EligibilityString, false);

                // export to evolve

                info.SetInt(ZallaNix.Evolve.EvolveConduitRun.IdCounterFieldName, 1);
                // Both Evolve key names come from constants on EvolveConduitRun, so that class
                // reads exactly the keys written here. The counter starts at 1 and the export path
                // starts empty.
                info.SetString(ZallaNix.Evolve.EvolveConduitRun.ExportPathFieldName, "");

                // voltage drop upsize
                info.SetBool("bVoltageDropUpsizeBranch", true);
                info.SetBool("bVoltageDropUpsizeFeeder", true);
                // The feeder and branch upsize multipliers start at 2.0 and 10.0, with upsizing
                // switched on for both.
                info.SetDouble("dVoltageDropUpsizeFeederMultiplier", 2.0);
                info.SetDouble("dVoltageDropUpsizeBranchMultiplier", 10.0);

                // Document.IsModifiable is true only while a transaction is open. Outside one, the
                // defaults exist only on the returned object and are not written back by this
                // method.
                if (doc.IsModifiable)
                {
                    info.SaveDuringTransaction();
                }
            }// end creating data fields
            else if (nVersion < nProgramVersion)
            {               
                // Each step compares against the version read at the start, not the one just
                // written. A record several versions behind therefore runs every later step,
                // oldest first. New steps must be appended in ascending order so the last iVersion
                // written is the highest.
                if (nVersion < (int)DMDocumentVersion.ROCKET_A)
                {
                    info.SetBool("bRoomNameInCircuit", true);
                    info.SetDouble("dBuildingAngle", 0);
                    info.SetInt("iVersion", (int)DMDocumentVersion.ROCKET_A);
                }
                if (nVersion < (int)DMDocumentVersion.ROCKET_B)
                {
                    // Copies the existing circuit distance method into the feeder setting, using 1
                    // if the circuit value is absent. Older records thus keep feeders and circuits
                    // on the same method.
                    info.SetInt("iFeederDistanceMethod", info.GetInt("iCircuitDistanceMethod", 1));
                    info.SetInt("iVersion", (int)DMDocumentVersion.ROCKET_B);
                }
                if (nVersion < (int)DMDocumentVersion.ROCKET_C)
                {
                    // Upgraded records get a 0.0 feeder makeup length, unlike the 10.0 that new
                    // records receive.
                    info.SetDouble("dFeederMakeupLength", 0.0);
                    info.SetBool("bVoltageDrop80", false);
                    info.SetInt("iVoltageDropPowerFactor", (int)DMVoltageDropPowerFactor.None);
                    info.SetInt("iVersion", (int)DMDocumentVersion.ROCKET_C);
                }
                if (nVersion < (int)DMDocumentVersion.LUCIO_A)
                {
                    info.SetDouble("dCircuitMakeupLength", 0.0);
                    info.SetBool("bCircuitMakeupEachDevice", false);
                    info.SetInt("iVersion", (int)DMDocumentVersion.LUCIO_A);
                }
                if (nVersion < (int)DMDocumentVersion.LUCIO_B)
                {
                    // Records older than LUCIO_B are switched to the Format description type. New
                    // records are written with 0 instead.
                    info.SetInt("iDMCircuitDescriptions", (int)DMCircuitDescriptionType.Format);
                    info.SetInt("iVersion", (int)DMDocumentVersion.LUCIO_B);
                }
                if (nVersion < (int)DMDocumentVersion.LUCIO_C) 
                {
                    info.SetBool("bVoltageDrop80Branch", false);
                    info.SetInt("iVersion", (int)DMDocumentVersion.LUCIO_C);
                }
                if (nVersion < (int)DMDocumentVersion.MONSOON_A)
                {
                    info.SetInt("iVersion", (int)DMDocumentVersion.MONSOON_A);
                    // From here on, each step stamps its version first and then hands that
                    // release's changes to a numbered helper that receives the same info and
                    // document. The helper numbers skip values, so match each helper to its
                    // version by reading these blocks, not by counting.
                    CreateDocumentOptions10(info, doc);
                }
                if (nVersion < (int)DMDocumentVersion.MONSOON_B)
                {
                    info.SetInt("iVersion", (int)DMDocumentVersion.MONSOON_B);
                    CreateDocumentOptions11(info, doc);
                }
                if (nVersion < (int)DMDocumentVersion.MONSOON_C)
                {
                    info.SetInt("iVersion", (int)DMDocumentVersion.MONSOON_C);
                    CreateDocumentOptions12(info, doc);
                }
                if (nVersion < (int)DMDocumentVersion.V2_1)
                {
                    info.SetInt("iVersion", (int)DMDocumentVersion.V2_1);
                    CreateDocumentOptions15(info, doc);
                }
                if (nVersion < (int)DMDocumentVersion.V2_1_2) 
                {
                    info.SetInt("iVersion", (int)DMDocumentVersion.V2_1_2);
                    CreateDocumentOptions16(info, doc);
                }
                if (nVersion < (int)DMDocumentVersion.V2_1_3) 
                {
                    info.SetInt("iVersion", (int)DMDocumentVersion.V2_1_3);
                    CreateDocumentOptions17(info, doc);
                }
                if (nVersion < (int)DMDocumentVersion.V2_2_1)
                {
                    info.SetInt("iVersion", (int)DMDocumentVersion.V2_2_1);
                    CreateDocumentOptions20(info, doc);
                }
                if(nVersion < (int)DMDocumentVersion.V2_2_3)
                {
                    info.SetInt("iVersion", (int)DMDocumentVersion.V2_2_3);
                    CreateDocumentOptions21(info, doc);
                }
                if(nVersion < (int)DMDocumentVersion.V2_2_3_BETA2)
                {
                    info.SetInt("iVersion", (int)DMDocumentVersion.V2_2_3_BETA2);
                    CreateDocumentOptions22(info, doc);
                }
                if (nVersion < (int)DMDocumentVersion.V2_8_0)
                {
                    info.SetInt("iVersion", (int)DMDocumentVersion.V2_8_0);
                    CreateDocumentOptions23(info, doc);
                }
                if (nVersion < (int)DMDocumentVersion.V2_8_1)
                {
                    info.SetInt("iVersion", (int)DMDocumentVersion.V2_8_1);
                    CreateDocumentOptions24(info, doc);
                }
                if (nVersion < (int)DMDocumentVersion.V2_8_2)
                {
                    info.SetInt("iVersion", (int)DMDocumentVersion.V2_8_2);
                    CreateDocumentOptions25(info, doc);
                }
                if (nVersion < (int)DMDocumentVersion.V2_8_3)
                {
                    info.SetInt("iVersion", (int)DMDocumentVersion.V2_8_3);
                    CreateDocumentOptions26(info, doc);
                }

                // As in the defaults branch, upgraded values are saved only inside an open
                // transaction. Otherwise they stay on the returned object only.
                if (doc.IsModifiable)
                {
                   info.SaveDuringTransaction();
                }
            
            }
            // exists and has current version
            return info;
        }
    }
}
