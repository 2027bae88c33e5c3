/*
 * Writes a document's electrical sizing tables and option settings, held in Revit extensible
 * storage, out to a line-based text file. DoExport shows the export options dialog and creates the
 * file. It writes the version number, then calls the section writers in a fixed order: header,
 * then conduit, wire, ampacity and sizing tables when selected, then options, then transformer OCP
 * when selected. Each record is a tag line such as <WIRESIZE> followed by one line per field, so
 * the order of writes inside each method is the file layout. The table writers pull column maps
 * keyed by row number from the document's data storage entity and write one record per row.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.IO;

namespace ZallaNix
{
    /// <summary>
    /// Manual transaction mode leaves transaction handling to the code, which is why DoExport opens
    /// and closes its own Transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    internal class ExportCustomization
    {
        /// <summary>
        /// Written as the first line of each export file, ahead of the header lines.
        /// </summary>
        public static int iVersion = 6;

        /// <summary>
        /// Runs the whole export for the active document. The options dialog decides the path and
        /// which sections go in. Every section writer then gets the same StreamWriter, so their
        /// records appear in the file in call order.
        /// </summary>
        static public void DoExport (UIDocument uidoc)
        {
            Document document = uidoc.Document;

            // The transaction wraps the whole export. The cancel and empty-path exits roll it
            // back, while an export that finishes, or fails with one of the two handled
            // exceptions, reaches Commit.
            using (Transaction t = new Transaction(document, "Exported ElectroBIM information"))
            {
                // START TRANSACTION
                t.Start();


                // The model is shared by the dialog and the writers: the dialog fills in FilePath
                // and the Include_ flags, which ExportHeader, ExportOptions and the checks below
                // then read.
                Export_Import_OptionsModel optionsModel = new Export_Import_OptionsModel(uidoc, false);
                Export_Import_Options options_window = new Export_Import_Options(optionsModel);

                // ShowDialog returns a nullable bool, so a window closed without a result (null)
                // and false both count as cancel, and nothing is written.
                if (options_window.ShowDialog() != true)
                {
                    t.RollBack();
                    return;  // User clicked cancel
                }

                string strFilePath = optionsModel.FilePath;

                // An empty path ends the export before File.CreateText is reached, so no file is
                // created; CreateText would throw on an empty path.
                if (strFilePath == "")
                {
                    t.RollBack();
                    return;
                }

                try
                {
                    // CreateText creates the file or overwrites an existing one at the path, and
                    // disposing the writer at the end of the block flushes all records to disk.
                    using (StreamWriter fExport = File.CreateText(strFilePath))
                    {
                        // Write  the  Electrobim version
                        fExport.WriteLine(iVersion.ToString());

                        // The header is written even when no section is selected; in that case it
                        // adds no lines, and with no option group selected the file holds only the
                        // version line.
                        ExportCustomization.ExportHeader(document, fExport, optionsModel);

                        // Export Wire, Conduits and Amps
                        if (optionsModel.Include_Wires_Conduits_Amps)
                        {
                            // The four table sections are written back to back in this order,
                            // giving conduit, wire, ampacity and sizing-option records in that
                            // sequence in the file.
                            ExportCustomization.ExportConduitSize(document, fExport);
                            ExportCustomization.ExportWireSize(document, fExport);
                            ExportCustomization.ExportWireAmpacity(document, fExport);
                            ExportCustomization.ExportSizingOption(document, fExport);
                        }

                        // Export Options
                        ExportCustomization.ExportOptions(document, fExport, optionsModel);

                        // Final Export - OCP
                        if (optionsModel.Include_XFMR_OCP)
                        {
                            // Transformer OCP records come last in the file, after the option
                            // records.
                            ExportCustomization.ExportTransformerOCP(document, fExport);
                        }

                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Only these two exceptions are caught and reported, after which execution
                    // falls through to Commit. Any other exception leaves DoExport with the
                    // transaction not committed.
                    DMUtil.MessageBoxError("You do not have the required permissions to create a file in the selected folder.");
                }
                catch (DirectoryNotFoundException)
                {
                    DMUtil.MessageBoxError("The selected folder cannot be found.");
                }

                // END TRANSACTION
                t.Commit();
            }
        }

        #region Export Transformer OCP

        /// <summary>
        /// Writes two record kinds: one &lt;XFMROCPSIZEGROUP&gt; per entry of the sVoltage map,
        /// then one &lt;XFMROCPSIZE&gt; per row of the transformer size table.
        /// </summary>
        public static void ExportTransformerOCP(Document doc, StreamWriter fExport)
        {
            Schema schXfmrOcpGroup = ElectricalSchemas.GetXfmrSizeGroupSchema();
            Entity entXfmrPanelGroup = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schXfmrOcpGroup);
            // When the document storage holds no valid entity for this schema, a new entity built
            // from the schema is used, so the field reads below still run against the schema's
            // defaults.
            if (!entXfmrPanelGroup.IsValid())
            {
                entXfmrPanelGroup = new Entity(schXfmrOcpGroup);

            }
            // The two maps point opposite ways: sxXfmrSizeGroup goes from name to number, sVoltage
            // from number to name.
            IDictionary<string, int> xXfmrSizeGroup = entXfmrPanelGroup.Get<IDictionary<string, int>>(schXfmrOcpGroup.GetField("sxXfmrSizeGroup"));
            IDictionary<int, string> xVoltage = entXfmrPanelGroup.Get<IDictionary<int, string>>(schXfmrOcpGroup.GetField("sVoltage"));


            // Each name in sVoltage is looked up in sxXfmrSizeGroup. For example, an entry 3
            // holding name N writes the tag, then N, then the number stored under N. A name
            // missing from sxXfmrSizeGroup throws KeyNotFoundException.
            foreach (KeyValuePair<int, string> kvp in xVoltage)
            {
                fExport.WriteLine("<XFMROCPSIZEGROUP>");
                fExport.WriteLine(kvp.Value);
                fExport.WriteLine(xXfmrSizeGroup[kvp.Value]);
            }

            Schema schXfmrOcp = ElectricalSchemas.GetXfmrSizeSchema();
            // DMTable is built over the transformer size schema and the document storage, and each
            // GetMap call below returns one column keyed by row number.
            DMTable tblXfmrOcp = new DMTable(schXfmrOcp, ElementInfo.GetDocumentDataStorage(doc));

            IDictionary<int, double> dkVA = tblXfmrOcp.GetMapDouble("dkVA");
            IDictionary<int, string> sxXfmrSizeGroup = tblXfmrOcp.GetMapString("sxXfmrSizeGroup");
            IDictionary<int, int> iOcpOne = tblXfmrOcp.GetMapInt("iOcpOne");
            IDictionary<int, int> iOcpThree = tblXfmrOcp.GetMapInt("iOcpThree");

            // Rows are driven by the sxXfmrSizeGroup column, and every other column must hold the
            // same row key or its indexer throws. Each record is group name, kVA, then the two OCP
            // integers in that order.
            foreach (KeyValuePair<int, string> kvp in sxXfmrSizeGroup)
            {
                int iRow = kvp.Key;
                fExport.WriteLine("<XFMROCPSIZE>");
                fExport.WriteLine(sxXfmrSizeGroup[iRow].ToString());
                fExport.WriteLine(dkVA[iRow].ToString());
                fExport.WriteLine(iOcpOne[iRow].ToString());
                fExport.WriteLine(iOcpThree[iRow].ToString());


            }


        }

        #endregion Export Transformer OCP

        #region Export Header

        /// <summary>
        /// Lists the included sections as pairs of lines, INCLUDE_display then that section's
        /// display text, checked in a fixed order. With only General and XFMR_OCP selected it
        /// writes four lines; unselected sections write nothing.
        /// </summary>
        public static void ExportHeader(Document doc, StreamWriter fExport, Export_Import_OptionsModel options_model)
        {
            if (options_model.Include_Options_General)
            {
                fExport.WriteLine(options_model.INCLUDE_display);
                fExport.WriteLine(options_model.Options_General_display);
            }
            if (options_model.Include_Options_WireCallouts)
            {
                fExport.WriteLine(options_model.INCLUDE_display);
                fExport.WriteLine(options_model.Options_WireCallouts_display);
            }
            if (options_model.Include_Options_CircuitDescriptions)
            {
                fExport.WriteLine(options_model.INCLUDE_display);
                fExport.WriteLine(options_model.Options_CircuitDescriptions_display);
            }
            if (options_model.Include_Options_Lengths)
            {
                fExport.WriteLine(options_model.INCLUDE_display);
                fExport.WriteLine(options_model.Options_Lengths_display);
            }
            if (options_model.Include_Options_VoltageDrop)
            {
                fExport.WriteLine(options_model.INCLUDE_display);
                fExport.WriteLine(options_model.Options_VoltageDrop_display);
            }
            if (options_model.Include_Options_SCG)
            {
                fExport.WriteLine(options_model.INCLUDE_display);
                fExport.WriteLine(options_model.Options_SCG_display);
            }
            if (options_model.Include_Options_FeederId)
            {
                fExport.WriteLine(options_model.INCLUDE_display);
                fExport.WriteLine(options_model.Options_FeederId_display);
            }
            if (options_model.Include_Options_Schedules)
            {
                fExport.WriteLine(options_model.INCLUDE_display);
                fExport.WriteLine(options_model.Options_Schedules_display);
            }
            // Here the OLD flag yields one header pair, while in ExportOptions the same flag
            // selects three option groups.
            if (options_model.Include_Options_OLD)
            {
                fExport.WriteLine(options_model.INCLUDE_display);
                fExport.WriteLine(options_model.Options_OLD_display);
            }
            // These last two pairs use the same flags that make DoExport write the table and OCP
            // sections, so the header matches the sections that follow it.
            if (options_model.Include_Wires_Conduits_Amps)
            {
                fExport.WriteLine(options_model.INCLUDE_display);
                fExport.WriteLine(options_model.Wires_Conduits_Amps_display);
            }

            if (options_model.Include_XFMR_OCP)
            {
                fExport.WriteLine(options_model.INCLUDE_display);
                fExport.WriteLine(options_model.XFMR_OCP_display);
            }
        }

        #endregion

        #region Export Conduit

        /// <summary>
        /// Writes &lt;CONDUITSIZEGROUP&gt; records, each a group name and its number, followed by
        /// &lt;CONDUITSIZE&gt; records, each holding name, group, area, trade size and the standard
        /// flag.
        /// </summary>
        public static void ExportConduitSize(Document doc, StreamWriter fExport)
        {
            Schema schConduitSizeGroup = ElectricalSchemas.GetConduitSizeGroupSchema();
            Entity entConduitSizeGroup = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schConduitSizeGroup);
            // With no stored entity, a new one from the schema is read instead, as in the other
            // table writers.
            if (!entConduitSizeGroup.IsValid())
            {
                entConduitSizeGroup = new Entity(schConduitSizeGroup);
            }
            // sName maps a number to a group name and sxConduitSizeGroup maps the name back to a
            // number; each loop step writes the name, then the number found under that name.
            IDictionary<int, string> sName = entConduitSizeGroup.Get<IDictionary<int, string>>(schConduitSizeGroup.GetField("sName"));
            IDictionary<string, int> xConduitSizeGroup = entConduitSizeGroup.Get<IDictionary<string, int>>(schConduitSizeGroup.GetField("sxConduitSizeGroup"));

            foreach (KeyValuePair<int, string> kvp in sName)
            {
                fExport.WriteLine("<CONDUITSIZEGROUP>");
                fExport.WriteLine(kvp.Value);
                fExport.WriteLine(xConduitSizeGroup[kvp.Value]);
            }

            Schema schConduitSize = ElectricalSchemas.GetConduitSizeSchema();
            Entity entConduitSize = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schConduitSize);
            if (!entConduitSize.IsValid())
            {
                entConduitSize = new Entity(schConduitSize);
            }
            IDictionary<int, string> xName = entConduitSize.Get<IDictionary<int, string>>(schConduitSize.GetField("sName"));
            IDictionary<int, string> sxConduitSizeGroup = entConduitSize.Get<IDictionary<int, string>>(schConduitSize.GetField("sxConduitSizeGroup"));
            // Area is read converted to square inches, while trade size below is read with
            // UnitTypeId.Custom.
            IDictionary<int, double> dArea = entConduitSize.Get<IDictionary<int, double>>(schConduitSize.GetField("dArea"), UnitTypeId.SquareInches);
            IDictionary<int, double> dRevitTradeSize = entConduitSize.Get<IDictionary<int, double>>(schConduitSize.GetField("dRevitTradeSize"), UnitTypeId.Custom);
            IDictionary<int, bool> bStandard = entConduitSize.Get<IDictionary<int, bool>>(schConduitSize.GetField("bStandard"));

            // Rows follow the sName map of the size entity. Here sxConduitSizeGroup is keyed by
            // row and holds the group name as text.
            foreach (var kvp in xName)
            {
                int iRow = kvp.Key;
                fExport.WriteLine("<CONDUITSIZE>");
                fExport.WriteLine(kvp.Value);
                fExport.WriteLine(sxConduitSizeGroup[iRow]);
                fExport.WriteLine(dArea[iRow].ToString());

                // Trade size is the one column read with GetValueOrDefault, so a row without an
                // entry writes 0. The other columns must contain the row key or their indexer
                // throws.
                fExport.WriteLine(dRevitTradeSize.GetValueOrDefault(iRow, 0).ToString());
                // The standard flag goes through Export.WriteLineBool, the same as every other
                // boolean field in this file.
                Export.WriteLineBool(bStandard[iRow], fExport);
            }
        }

        #endregion

        #region Export Wire

        /// <summary>
        /// Uses the same layout as the conduit writer: &lt;WIRESIZEGROUP&gt; records of name and
        /// number, then &lt;WIRESIZE&gt; records of name, group, area in square inches and
        /// conductor area.
        /// </summary>
        public static void ExportWireSize(Document doc, StreamWriter fExport)
        {
            Schema schWireSizeGroup = ElectricalSchemas.GetWireSizeGroupSchema();
            Entity entWireSizeGroup = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schWireSizeGroup);
            if (!entWireSizeGroup.IsValid())
            {
                entWireSizeGroup = new Entity(schWireSizeGroup);
            }
            IDictionary<int, string> xName = entWireSizeGroup.Get<IDictionary<int, string>>(schWireSizeGroup.GetField("sName"));
            IDictionary<string, int> xWireSizeGroup = entWireSizeGroup.Get<IDictionary<string, int>>(schWireSizeGroup.GetField("sxWireSizeGroup"));

            foreach (KeyValuePair<int, string> kvp in xName)
            {
                fExport.WriteLine("<WIRESIZEGROUP>");
                fExport.WriteLine(kvp.Value);
                fExport.WriteLine(xWireSizeGroup[kvp.Value]);
            }

            Schema schWireSize = ElectricalSchemas.GetWireSizeSchema();
            Entity entWireSize = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schWireSize);
            if (!entWireSize.IsValid())
            {
                entWireSize = new Entity(schWireSize);
            }
            // The 1 suffix keeps the size entity's maps apart from the group entity's maps above.
            // Here sxWireSizeGroup is keyed by row and holds the group name.
            IDictionary<int, string> xName1 = entWireSize.Get<IDictionary<int, string>>(schWireSize.GetField("sName"));
            IDictionary<int, string> xWireSizeGroup1 = entWireSize.Get<IDictionary<int, string>>(schWireSize.GetField("sxWireSizeGroup"));
            IDictionary<int, double> dArea = entWireSize.Get<IDictionary<int, double>>(schWireSize.GetField("dArea"), UnitTypeId.SquareInches);
            IDictionary<int, double> dAreaConductor = entWireSize.Get<IDictionary<int, double>>(schWireSize.GetField("dAreaConductor"), UnitTypeId.Custom);

            // Every row key of sName must also be present in the group, area and conductor area
            // maps, or the indexer throws KeyNotFoundException.
            foreach (var kvp in xName1)
            {
                int iRow = kvp.Key;
                fExport.WriteLine("<WIRESIZE>");
                fExport.WriteLine(kvp.Value);
                fExport.WriteLine(xWireSizeGroup1[iRow]);
                fExport.WriteLine(dArea[iRow].ToString());
                fExport.WriteLine(dAreaConductor[iRow].ToString());
            }
        }

        #endregion

        #region Export Wire Ampacity

        /// <summary>
        /// Writes one &lt;WIREAMPACITY&gt; record per ampacity entry: the tag, then thirteen field
        /// lines.
        /// </summary>
        public static void ExportWireAmpacity(Document doc, StreamWriter fExport)
        {
            Schema schWireAmpacity = ElectricalSchemas.GetWireAmpacitySchema();
            Entity entWireAmpacity = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schWireAmpacity);
            if (!entWireAmpacity.IsValid())
            {
                entWireAmpacity = new Entity(schWireAmpacity);
            }
            IDictionary<string, int> sxWireAmpacity = entWireAmpacity.Get<IDictionary<string, int>>(schWireAmpacity.GetField("sxWireAmpacity"));
            IDictionary<int, int>  iAmpacity = entWireAmpacity.Get<IDictionary<int, int>>(schWireAmpacity.GetField("iAmpacity"));
            IDictionary<int, int> iWireAmpacity = entWireAmpacity.Get<IDictionary<int, int>>(schWireAmpacity.GetField("iWireAmpacity"));
            IDictionary<int, int> iTempRating = entWireAmpacity.Get<IDictionary<int, int>>(schWireAmpacity.GetField("iTempRating"));
            IDictionary<int, int> iSortOrder = entWireAmpacity.Get<IDictionary<int, int>>(schWireAmpacity.GetField("iSortOrder"));
            IDictionary<int, string> sxWireSize = entWireAmpacity.Get<IDictionary<int, string>>(schWireAmpacity.GetField("sxWireSize"));
            IDictionary<int, string>  sxWireSizeSvcGround = entWireAmpacity.Get<IDictionary<int, string>>(schWireAmpacity.GetField("sxWireSizeSvcGround"));
            IDictionary<int, string> sxWireSizeEquGround = entWireAmpacity.Get<IDictionary<int, string>>(schWireAmpacity.GetField("sxWireSizeEquGround"));
            IDictionary<int, int> iParallelRuns = entWireAmpacity.Get<IDictionary<int, int>>(schWireAmpacity.GetField("iParallelRuns"));
            IDictionary<int, string> sxConduitSizeGroup = entWireAmpacity.Get<IDictionary<int, string>>(schWireAmpacity.GetField("sxConduitSizeGroup"));
            IDictionary<int, string>  sDescription = entWireAmpacity.Get<IDictionary<int, string>>(schWireAmpacity.GetField("sDescription"));
            IDictionary<int, double> dX = entWireAmpacity.Get<IDictionary<int, double>>(schWireAmpacity.GetField("dX"), UnitTypeId.Custom);
            IDictionary<int, double> dR = entWireAmpacity.Get<IDictionary<int, double>>(schWireAmpacity.GetField("dR"), UnitTypeId.Custom);


            // Unlike the other tables, this loop runs over sxWireAmpacity, which maps name to row.
            // The key is written as the name and the value is the row that indexes every other
            // column; a name stored with row 4 reads iAmpacity[4], iTempRating[4] and so on.
            foreach (var kvp in sxWireAmpacity)
            {
                int iRow = kvp.Value;
                fExport.WriteLine("<WIREAMPACITY>");
                fExport.WriteLine(kvp.Key);
                fExport.WriteLine(iAmpacity[iRow].ToString());
                fExport.WriteLine(iWireAmpacity[iRow].ToString());
                fExport.WriteLine(iTempRating[iRow].ToString());
                fExport.WriteLine(iSortOrder[iRow].ToString());
                fExport.WriteLine(sxWireSize[iRow]);
                fExport.WriteLine(sxWireSizeSvcGround[iRow]);
                fExport.WriteLine(sxWireSizeEquGround[iRow]);
                fExport.WriteLine(iParallelRuns[iRow].ToString());
                // Description comes before the conduit size group in the record, which is not the
                // order the maps are read above.
                fExport.WriteLine(sDescription[iRow]);
                fExport.WriteLine(sxConduitSizeGroup[iRow]);
                // dX and dR are read with UnitTypeId.Custom and written with the default ToString.
                fExport.WriteLine(dX[iRow].ToString());
                fExport.WriteLine(dR[iRow].ToString());
            }
        }

        #endregion

        #region Export Sizing Options

        /// <summary>
        /// Writes &lt;SIZINGOPTION&gt; records for each sizing option, then
        /// &lt;SIZINGOPTIONSTANDARD&gt; records that refer to their sizing option by name rather
        /// than by row number.
        /// </summary>
        public static void ExportSizingOption(Document doc, StreamWriter fExport)
        {
            Schema schSizingOption = ElectricalSchemas.GetSizingOptionSchema();
            Entity entSizingOption = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schSizingOption);
            if (!entSizingOption.IsValid())
            {
                entSizingOption = new Entity(schSizingOption);
            }
            IDictionary<string, int> xSizingOption = entSizingOption.Get<IDictionary<string, int>>(schSizingOption.GetField("sxSizingOption"));
            IDictionary<int, string> sName = entSizingOption.Get<IDictionary<int, string>>(schSizingOption.GetField("sName"));
            // A single int field, not a map: the row number of the active sizing option.
            int ixSizingOptionActive = entSizingOption.Get<int>(schSizingOption.GetField("ixSizingOptionActive"));
            // A local map from row number to sizing option name. The first loop fills it and the
            // second reads it, so the two loops must stay in this order.
            IDictionary<int, string> xsizingOptionId = new Dictionary<int, string>();

            foreach (KeyValuePair<int, string> kvp in sName)
            {
                int iRow = kvp.Key;
                fExport.WriteLine("<SIZINGOPTION>");
                fExport.WriteLine(kvp.Value);
                fExport.WriteLine(sName[iRow]);


                // The flag is true only for the row whose key equals ixSizingOptionActive. With
                // active 2 and rows 1, 2, 3 the flags written are false, true, false; if no row
                // matches, all are false.
                if (ixSizingOptionActive == iRow)
                {
                    Export.WriteLineBool(true, fExport);
                }
                else
                {
                    Export.WriteLineBool(false, fExport);
                }

                // Keys come from the sName dictionary and are therefore distinct, so Add stores
                // each row once without a duplicate-key exception.
                xsizingOptionId.Add(iRow, kvp.Value);
            }


            Schema schSizingOptionStandard = ElectricalSchemas.GetSizingOptionStandardSchema();
            Entity entStandardSizingOption = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schSizingOptionStandard);
            if (!entStandardSizingOption.IsValid())
            {
                entStandardSizingOption = new Entity(schSizingOptionStandard);
            }

            // ixWireSizingOption maps each standard row to the row number of its sizing option.
            // The other four columns are keyed by the standard row.
            IDictionary<int, int> ixWireSizingOption = entStandardSizingOption.Get<IDictionary<int, int>>(schSizingOptionStandard.GetField("ixWireSizingOption"));
            IDictionary<int, string> sxWireAmpacity = entStandardSizingOption.Get<IDictionary<int, string>>(schSizingOptionStandard.GetField("sxWireAmpacity"));
            IDictionary<int, bool> bStandardBranchCircuit = entStandardSizingOption.Get<IDictionary<int, bool>>(schSizingOptionStandard.GetField("bStandardBranchCircuit"));
            IDictionary<int, bool> bStandardFeeder = entStandardSizingOption.Get<IDictionary<int, bool>>(schSizingOptionStandard.GetField("bStandardFeeder"));
            IDictionary<int, bool> bStandardEquipment = entStandardSizingOption.Get<IDictionary<int, bool>>(schSizingOptionStandard.GetField("bStandardEquipment"));

            foreach (KeyValuePair<int, int> kvp in ixWireSizingOption)
            {
                int iRow = kvp.Key;

                fExport.WriteLine("<SIZINGOPTIONSTANDARD>");
                // The sizing option row number is turned into its name through xsizingOptionId; a
                // number absent from sName throws KeyNotFoundException here.
                fExport.WriteLine(xsizingOptionId[kvp.Value]);
                fExport.WriteLine(sxWireAmpacity[iRow]);


                // Three boolean lines follow in fixed order: branch circuit, feeder, equipment.
                Export.WriteLineBool(bStandardBranchCircuit[iRow], fExport);

                Export.WriteLineBool(bStandardFeeder[iRow], fExport);

                Export.WriteLineBool(bStandardEquipment[iRow], fExport);
            }
        }

        #endregion

        #region Export Options

        /// <summary>
        /// Walks all option rows in their listed order. A header row opens a group, and the rows
        /// after it belong to that group until the next header. An &lt;OPTIONS&gt; record of key,
        /// type and value is written for each value row in a selected group.
        /// </summary>
        public static void ExportOptions(Document doc, StreamWriter fExport, Export_Import_OptionsModel option_model)
        {
            DMElementInfo doc_info = ElementInfo.GetDocumentInfo(doc);

            // Starts false, so any value rows before the first header are skipped.
            bool bWriteRecord = false;

            foreach (var row in Options.OptionsRow.GetAllOptions(doc))
            {
                if (row.IsHeader)
                {
                    // Reset on every header so that an unselected group following a selected one
                    // writes nothing.
                    bWriteRecord = false;

                    // Some flags select several headers: Include_Options_OLD covers OLD,
                    // Generate_OLD and Generate_Riser, and Include_Options_Schedules covers
                    // Schedules and PanelSchedule.
                    if (row.Label == Options.OptionsRow.Header_Strings.General && option_model.Include_Options_General ||
                      row.Label == Options.OptionsRow.Header_Strings.WireCallouts && option_model.Include_Options_WireCallouts ||
                      row.Label == Options.OptionsRow.Header_Strings.CircuitDescriptions && option_model.Include_Options_CircuitDescriptions ||
                      row.Label == Options.OptionsRow.Header_Strings.Lengths && option_model.Include_Options_Lengths ||
                      row.Label == Options.OptionsRow.Header_Strings.VoltageDrop && option_model.Include_Options_VoltageDrop ||
                      row.Label == Options.OptionsRow.Header_Strings.SCG && option_model.Include_Options_SCG ||
                      row.Label == Options.OptionsRow.Header_Strings.OLD && option_model.Include_Options_OLD ||
                      row.Label == Options.OptionsRow.Header_Strings.Generate_OLD && option_model.Include_Options_OLD ||
                      row.Label == Options.OptionsRow.Header_Strings.Generate_Riser && option_model.Include_Options_OLD ||
                      row.Label == Options.OptionsRow.Header_Strings.FeederId && option_model.Include_Options_FeederId ||
                      row.Label == Options.OptionsRow.Header_Strings.Schedules && option_model.Include_Options_Schedules ||
                      row.Label == Options.OptionsRow.Header_Strings.PanelSchedule && option_model.Include_Options_Schedules
                      )
                    {
                        bWriteRecord = true;
                    }
                }

                if (!row.IsHeader & bWriteRecord)
                {
                    // The type checks run in order and the first match wins. Fixed pulldowns are
                    // typed by their keys, INT for integer keys and STR otherwise, and other
                    // pulldowns are STR. The value stays null when no check matches.
                    string strEntryType = null;
                    if (row.IsBool)
                    {
                        strEntryType = "BOOL";
                    }
                    else if (row.IsDouble)
                    {
                        strEntryType = "DOUBLE";
                    }
                    else if (row.IsPercentage)
                    {
                        strEntryType = "PERCENTAGE";
                    }
                    else if (row.IsInt)
                    {
                        strEntryType = "INT";
                    }
                    else if (row.IsString)
                    {
                        strEntryType = "STR";
                    }
                    else if (row.IsFixedPulldown && row.IsIntKeys)
                    {
                        strEntryType = "INT";
                    }
                    else if (row.IsFixedPulldown && !row.IsIntKeys)
                    {
                        strEntryType = "STR";
                    }
                    else if (row.IsPulldown)
                    {
                        strEntryType = "STR";
                    }
                    else if (row.IsLazyPulldown)
                    {
                        strEntryType = "STR";
                    }


                    // Rows with no matching type or an empty key write nothing.
                    if (strEntryType != null && !String.IsNullOrEmpty(row.Key))
                    {
                        fExport.WriteLine("<OPTIONS>");
                        fExport.WriteLine(row.Key);
                        fExport.WriteLine(strEntryType);

                        // For boolean fields
                        if (strEntryType == "BOOL")
                        {
                            // The key and row.IsDefault are passed to GetBool, and the result is
                            // written through WriteLineBool.
                            Export.WriteLineBool(doc_info.GetBool(row.Key, row.IsDefault), fExport);
                        }
                        else if (strEntryType == "INT")
                        {
                            // INT covers both plain integer rows and integer-keyed fixed
                            // pulldowns, so both are read with GetInt.
                            fExport.WriteLine(doc_info.GetInt(row.Key).ToString());
                        }
                        else if (strEntryType == "STR")
                        {
                            // STR rows are written as GetString returns them. DOUBLE and
                            // PERCENTAGE both fall through to the final branch and are read with
                            // GetDouble.
                            fExport.WriteLine(doc_info.GetString(row.Key));
                        }
                        else
                            fExport.WriteLine(doc_info.GetDouble(row.Key).ToString());
                    }
                }
            }
        }

        #endregion
    }
}
