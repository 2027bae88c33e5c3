/*
 * Builds a line-based text export of the project's electrical data in a folder the user picks.
 * DoExport settles the folder, either from a value stored in the document or from a file dialog,
 * and may run DistributionEquipment.Calculate first. Inside one transaction group it writes a
 * version line, the option tables, the panels and links, and assigns equipment export indexes.
 * Equipment records are written after that transaction commits. UsedIxEquExport is static and is
 * shared by SetEquipmentExportIndexes and GetIxEquExport, so the indexes must be assigned before
 * ExportEquipment reads them back from element storage.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace ZallaNix
{
    /// <summary>
    /// Manual mode is needed because DoExport opens its own TransactionGroup and Transaction around
    /// every change it makes to the document.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class Export
    {
        /// <summary>
        /// Holds the equipment export indexes handed out during the current run; each key equals
        /// its value. SetEquipmentExportIndexes clears it, so its contents only mean something
        /// within one export.
        /// </summary>
        public static Dictionary<int, int> UsedIxEquExport = new Dictionary<int, int>();

        /// <summary>
        /// Returns without writing anything when the dialog is cancelled or no folder is picked.
        /// Otherwise the whole export runs under a TransactionGroup named commandName.
        /// </summary>
        public static void DoExport(UIDocument uidoc, string commandName)
        {
            Autodesk.Revit.DB.Document doc = uidoc.Document;
            DMElementInfo infoProj = ElementInfo.GetDocumentInfo(doc);
            string sExportFolder = infoProj.GetString("sExportFolder");
            // A stored folder that no longer exists is treated as unset, which sends the user to
            // the folder prompt below.
            if (!Directory.Exists(sExportFolder))
            {
                sExportFolder = "";
            }

            if (sExportFolder != "")
            {
                Autodesk.Revit.UI.TaskDialog dlg = new Autodesk.Revit.UI.TaskDialog("ElectroBIM");
                dlg.TitleAutoPrefix = false;
                dlg.MainInstruction = "Export single-line diagram information to AutoCAD";
                dlg.MainContent = "Export location:\n" + sExportFolder;
                dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Calculate then export");
                dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Export");
                dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Choose new export location");
                dlg.DefaultButton = TaskDialogResult.CommandLink1;
                dlg.CommonButtons = TaskDialogCommonButtons.Cancel;
                // CommandLink2 matches none of the branches, so the export then runs on the
                // existing calculation results.
                TaskDialogResult res = dlg.Show();
                if (res == TaskDialogResult.CommandLink3)
                {
                    // Clearing the folder sends control into the prompt block below, and that
                    // block also calculates before exporting.
                    sExportFolder = "";
                }
                else if (res == TaskDialogResult.CommandLink1)
                {
                    DistributionEquipment.Calculate(doc);
                }
                else if (res == TaskDialogResult.Cancel)     // Cancel
                {
                    return;
                }
            }

            if (sExportFolder == "")
            {
                // Reached when no folder was stored, when the stored folder is missing, or when
                // the user asked for a new location. Choosing a folder always triggers a
                // calculation, and an empty result ends the command.
                sExportFolder = PromptForExportFolder(uidoc);
                if (sExportFolder != "")
                {
                    DistributionEquipment.Calculate(doc);
                }
                else
                {
                    return;
                }
            }

            // The group is assimilated at the end, so the sub-transaction's changes show up as a
            // single undo entry named commandName.
            using (Autodesk.Revit.DB.TransactionGroup trans = new Autodesk.Revit.DB.TransactionGroup(doc, commandName))
            {
                trans.Start();
                try
                {
                    // All output first goes to a working file. The final dm_elec-rt-export.txt is
                    // only replaced once every section has been written, so an exception partway
                    // through leaves the previous export file as it was.
                    StreamWriter fExport = System.IO.File.CreateText(sExportFolder + "\\dm_elec-rt-export-working.txt");
                    fExport.WriteLine("10");    // version 10

                    using (Transaction transSub = new Transaction(doc, "Exported ElectroBIM information"))
                    {
                        transSub.Start();

                        // Saves the chosen folder in the document's info. The next run then offers
                        // it in the dialog above.
                        infoProj.SetString("sExportFolder", sExportFolder);
                        infoProj.SaveDuringTransaction();

                        // The section order in the file is fixed: options first, then panels, then
                        // links. Equipment records are appended after the transaction.
                        ExportCustomization(doc, fExport);

                        // Cleared before the panel loop, so values gathered in an earlier run do
                        // not carry into this one.
                        DistributionEquipment.UsedIxPanelExport.Clear();
                        foreach (FamilyInstance fi in DistributionEquipment.FindAllPanels(doc, false, false, false))
                        {
                            DistributionEquipment.DoExport(fi, infoProj, fExport);
                        }

                        DistributionEquipment.DoExportLinks(doc, fExport);
                        // This runs inside the open transaction because GetIxEquExport may save
                        // new indexes to elements and to the document. It has to come before
                        // ExportEquipment, which reads equ_ixEquExport back.
                        SetEquipmentExportIndexes(doc);

                        transSub.Commit();
                    }

                    // This runs after the commit, so the equipment indexes it reads are the ones
                    // just saved.
                    ExportEquipment(doc, fExport);

                    fExport.Close();

                    // The copy overwrites the previous export, and the working file is then
                    // removed.
                    System.IO.File.Copy(sExportFolder + "\\dm_elec-rt-export-working.txt", sExportFolder + "\\dm_elec-rt-export.txt", true);
                    System.IO.File.Delete(sExportFolder + "\\dm_elec-rt-export-working.txt");
                }
                catch (System.UnauthorizedAccessException)
                {
                    // Only these two exceptions are caught here. After the message, the group is
                    // still assimilated.
                    DMUtil.MessageBoxError("You do not have the required permissions to export to the selected folder.");
                }
                catch (DirectoryNotFoundException)
                {
                    DMUtil.MessageBoxError("The selected folder cannot be found.");
                }

                trans.Assimilate();
            }
        }

        /// <summary>
        /// Shows a file picker filtered to database files but returns only the folder of the chosen
        /// file. It returns an empty string when the dialog is not confirmed.
        /// </summary>
        private static string PromptForExportFolder(UIDocument uidoc)
        {
            Autodesk.Revit.DB.Document doc = uidoc.Document;
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "Select database to export to";
            try
            {
                // If the document's directory cannot be obtained, the exception is swallowed and
                // the dialog opens at its own default folder.
                openFileDialog.InitialDirectory = DMUtil.GetDirectoryPath(doc) + "\\";
            }
            catch (System.Exception)
            {
            }
            // The pattern matches file names that contain dm_elec and end in .dm.
            openFileDialog.Filter = "DM Database|*dm_elec*.dm";
            openFileDialog.RestoreDirectory = true;

            if (openFileDialog.ShowDialog(new RevitWindowHandle(uidoc.Application)) == DialogResult.OK)
            {
                return Path.GetDirectoryName(openFileDialog.FileName);
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Returns "" when the parameter is missing or has no value. Numbers come from AsDouble()
        /// in Revit internal units and are formatted with the current culture, so 2.5 may appear as
        /// "2,5".
        /// </summary>
        public static string GetParameter(FamilyInstance e, BuiltInParameter pName, bool bIsString = false)
        {
            Parameter parm = e.get_Parameter(pName);
            if (parm != null)
            {
                if (parm.HasValue)
                {
                    if (bIsString)
                    {
                        return parm.AsString();
                    }
                    else
                    {
                        return parm.AsDouble().ToString();
                    }
                }
                else
                {
                    return "";
                }
            }
            else
            {
                return "";
            }
        }
 
        /// <summary>
        /// Writes the &lt;OPTIONS&gt; section. It starts with the neutral flag and the conduit
        /// location number, followed by conduit size, wire size, sizing option name and wire
        /// ampacity records. Each record is a marker line followed by a fixed number of value
        /// lines, so the reader depends on this order. When a storage entity is invalid, a fresh
        /// Entity of the same schema is read instead.
        /// </summary>
        public static void ExportCustomization(Autodesk.Revit.DB.Document doc, StreamWriter fExport)
        {
            fExport.WriteLine("<OPTIONS>");
            DMElementInfo infoProj = ElementInfo.GetDocumentInfo(doc);
            // The neutral flag defaults to true and the conduit location defaults to 0 when the
            // values are absent.
            WriteLineBool(infoProj.GetBool("bNeutralSeparate", true), fExport);
            fExport.WriteLine(infoProj.GetInt("iConduitLocation", 0));

            #region Conduit Size
            Autodesk.Revit.DB.ExtensibleStorage.Schema schemaConduitSize = ElectricalSchemas.GetConduitSizeSchema();
            Entity eConduitSize = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schemaConduitSize);
            if (!eConduitSize.IsValid())
            {
                eConduitSize = new Entity(schemaConduitSize);
            }
            IDictionary<int, string> dConduitSizeName = eConduitSize.Get<IDictionary<int, string>>(schemaConduitSize.GetField("sName"));
            // Areas are read in square inches.
            IDictionary<int, double> dConduitSizeArea = eConduitSize.Get<IDictionary<int, double>>(schemaConduitSize.GetField("dArea"), UnitTypeId.SquareInches);
            IDictionary<int, bool> dConduitSizeSizeStandard = eConduitSize.Get<IDictionary<int, bool>>(schemaConduitSize.GetField("bStandard"));

            foreach (KeyValuePair<int, string> row in dConduitSizeName)
            {
                int ix = row.Key;
                fExport.WriteLine("<CONDUITSIZE>");
                fExport.WriteLine(row.Value);
                // Each key of the name map must also exist in the area map and the standard map; a
                // missing key throws KeyNotFoundException and aborts the export.
                fExport.WriteLine(dConduitSizeArea[ix].ToString());
                WriteLineBool(dConduitSizeSizeStandard[ix], fExport);
            }
            #endregion

            #region Wire Size
            Autodesk.Revit.DB.ExtensibleStorage.Schema schemaWireSize = ElectricalSchemas.GetWireSizeSchema();
            Entity eWireSize = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schemaWireSize);
            if (!eWireSize.IsValid())
            {
                eWireSize = new Entity(schemaWireSize);
            }
            IDictionary<int, string> dWireSizeName = eWireSize.Get<IDictionary<int, string>>(schemaWireSize.GetField("sName"));
            IDictionary<int, double> dWireSizeArea = eWireSize.Get<IDictionary<int, double>>(schemaWireSize.GetField("dArea"), UnitTypeId.SquareInches);
            // The conductor area is read with UnitTypeId.Custom, unlike the overall area above.
            IDictionary<int, double> dWireSizeConductorArea = eWireSize.Get<IDictionary<int, double>>(schemaWireSize.GetField("dAreaConductor"), UnitTypeId.Custom);
            foreach (KeyValuePair<int, string> row in dWireSizeName)
            {
                int ix = row.Key;
                fExport.WriteLine("<WIRESIZE>");
                fExport.WriteLine(row.Value);
                fExport.WriteLine(dWireSizeArea[ix].ToString());
                fExport.WriteLine(dWireSizeConductorArea[ix].ToString());
            }
            #endregion

            DMTable table = new DMTable(ElectricalSchemas.GetSizingOptionSchema(), ElementInfo.GetDocumentDataStorage(doc));
            int ixSizingOptionActive = table.GetFieldInt("ixSizingOptionActive");
            IDictionary<int, string> sxSizingOptions = table.GetMapString("sName");
            string sSizingOptions_Name;
            // When the active index has no name entry, the literal "Revit Import" is written
            // instead.
            if (!sxSizingOptions.TryGetValue(ixSizingOptionActive, out sSizingOptions_Name))
            {
                sSizingOptions_Name = "Revit Import";
            }
            fExport.WriteLine("<SIZINGOPTIONNAME>");
            fExport.WriteLine(sSizingOptions_Name);

            Autodesk.Revit.DB.ExtensibleStorage.Schema schemaSizingOptionStandard = ElectricalSchemas.GetSizingOptionStandardSchema();
            Entity eSizingOptionStandard = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schemaSizingOptionStandard);
            if (!eSizingOptionStandard.IsValid())
            {
                eSizingOptionStandard = new Entity(schemaSizingOptionStandard);
            }
            IDictionary<int, int> ixSizingOptions = eSizingOptionStandard.Get<IDictionary<int, int>>(schemaSizingOptionStandard.GetField("ixWireSizingOption"));
            IDictionary<int, string> sxWireAmpacity = eSizingOptionStandard.Get<IDictionary<int, string>>(schemaSizingOptionStandard.GetField("sxWireAmpacity"));
            IDictionary<int, bool> bStandardBranch = eSizingOptionStandard.Get<IDictionary<int, bool>>(schemaSizingOptionStandard.GetField("bStandardBranchCircuit"));
            IDictionary<int, bool> bStandardFeeder = eSizingOptionStandard.Get<IDictionary<int, bool>>(schemaSizingOptionStandard.GetField("bStandardFeeder"));
            IDictionary<int, bool> bStandardEquipment = eSizingOptionStandard.Get<IDictionary<int, bool>>(schemaSizingOptionStandard.GetField("bStandardEquipment"));
            // Maps an ampacity name to its three flags in the order branch, equipment, feeder.
            // Only rows belonging to the active sizing option are taken. For a name seen twice,
            // the first row enumerated wins; with active rows 3 and 7 both naming "A", row 3's
            // flags are kept if it comes first.
            Dictionary<string, Tuple<bool, bool, bool>> standards = new Dictionary<string, Tuple<bool, bool, bool>>();
            foreach (KeyValuePair<int, int> row in ixSizingOptions)
            {
                if (row.Value == ixSizingOptionActive)
                {
                    int ix = row.Key;
                    string sWireSize;
                    bool bBranch = false;
                    bool bFeeder = false;
                    bool bEqu = false;
                    if (sxWireAmpacity.TryGetValue(ix, out sWireSize))
                    {
                        // TryGetValue leaves a flag false when its map has no entry for ix.
                        bStandardBranch.TryGetValue(ix, out bBranch);
                        bStandardFeeder.TryGetValue(ix, out bFeeder);
                        bStandardEquipment.TryGetValue(ix, out bEqu);
                        if (!standards.ContainsKey(sWireSize))
                        {
                            standards.Add(sWireSize, new Tuple<bool, bool, bool>(bBranch, bEqu, bFeeder));
                        }
                    }
                }
            }
            Autodesk.Revit.DB.ExtensibleStorage.Schema schemaWire = ElectricalSchemas.GetWireAmpacitySchema();
            Entity eWire = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schemaWire);
            if (!eWire.IsValid())
            {
                eWire = new Entity(schemaWire);
            }
            // This map runs from name to index, the reverse of the other maps. The loop below
            // looks up every other field by that index, and a missing key throws.
            IDictionary<string, int> ixAmpacities = eWire.Get<IDictionary<string, int>>(schemaWire.GetField("sxWireAmpacity"));
            IDictionary<int, int> dAmpacity = eWire.Get<IDictionary<int, int>>(schemaWire.GetField("iAmpacity"));
            IDictionary<int, int> dSortOrder = eWire.Get<IDictionary<int, int>>(schemaWire.GetField("iSortOrder"));
            IDictionary<int, string> sxWireSize = eWire.Get<IDictionary<int, string>>(schemaWire.GetField("sxWireSize"));
            IDictionary<int, string> sxWireSizeSvcGround = eWire.Get<IDictionary<int, string>>(schemaWire.GetField("sxWireSizeSvcGround"));
            IDictionary<int, string> sxWireSizeEquGround = eWire.Get<IDictionary<int, string>>(schemaWire.GetField("sxWireSizeEquGround"));
            IDictionary<int, int> iParallelRuns = eWire.Get<IDictionary<int, int>>(schemaWire.GetField("iParallelRuns"));
            IDictionary<int, string> sxWireDescription = eWire.Get<IDictionary<int, string>>(schemaWire.GetField("sDescription"));
            IDictionary<int, double> dWireReactance = eWire.Get<IDictionary<int, double>>(schemaWire.GetField("dX"), UnitTypeId.Custom);
            IDictionary<int, double> dWireResistance = eWire.Get<IDictionary<int, double>>(schemaWire.GetField("dR"), UnitTypeId.Custom);


            // Each record is the marker, name, ampacity, sort order, wire size, service ground
            // size, equipment ground size, parallel runs, description, X and R. It ends with three
            // flags, or three nil lines when the name has no active sizing row.
            foreach (KeyValuePair<string, int> row in ixAmpacities)
            {
                int ix = row.Value;
                fExport.WriteLine("<WIREAMPACITY>");
                fExport.WriteLine(row.Key);
                fExport.WriteLine(dAmpacity[ix].ToString());
                fExport.WriteLine(dSortOrder[ix].ToString());
                fExport.WriteLine(sxWireSize[ix]);
                fExport.WriteLine(sxWireSizeSvcGround[ix]);
                fExport.WriteLine(sxWireSizeEquGround[ix]);
                fExport.WriteLine(iParallelRuns[ix].ToString());
                fExport.WriteLine(sxWireDescription[ix]);
                fExport.WriteLine(dWireReactance[ix].ToString());
                fExport.WriteLine(dWireResistance[ix].ToString());
                Tuple<bool, bool, bool> std;
                if (standards.TryGetValue(row.Key, out std))
                {
                    WriteLineBool(std.Item1, fExport);
                    WriteLineBool(std.Item2, fExport);
                    WriteLineBool(std.Item3, fExport);
                }
                else
                {
                    WriteLineBool(false, fExport);
                    WriteLineBool(false, fExport);
                    WriteLineBool(false, fExport);
                }
            }
        }

        #region Equipment

        /// <summary>
        /// Sets ixEquExport sequentially for all exported equipment
        /// </summary>
        private static void SetEquipmentExportIndexes(Autodesk.Revit.DB.Document doc)
        {
            // Assigns indexes to every family instance for which DisplayOnOneLine is true.
            // ExportEquipment applies the extra IsPanel test and the electrical-system test, so
            // some instances may get an index without producing a record.
            UsedIxEquExport.Clear();

            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfClass(typeof(FamilyInstance));

            // For each BranchCircuitDevice that will be exported as equipment (not panels & iswitches)
            foreach (FamilyInstance equ in collector.ToElements())
            {
                if (BranchCircuitDevice.DisplayOnOneLine(equ))
                {
                    DMElementInfo infoEqu = ElementInfo.GetFamilyInstanceInfo(equ);
                    // The returned index is not needed here; only its side effects on storage and
                    // on UsedIxEquExport matter.
                    GetIxEquExport(equ, infoEqu);
                }
            }
        }

        /// <summary>
        /// Keeps the element's stored index unless it is 0 or already taken in this run. Otherwise
        /// it takes the document counter plus one and steps past used values. With a counter of 5
        /// and used indexes {6,7}, the candidate moves from 6 to 7 to 8, and both the counter and
        /// the element become 8.
        /// </summary>
        private static int GetIxEquExport(FamilyInstance equ, DMElementInfo infoEqu)
        {
            int ixEquExport = infoEqu.GetInt("equ_ixEquExport");

            // Make sure we have a UNIQUE ixEquExport
            if (Export.UsedIxEquExport.ContainsKey(ixEquExport))
            {
                // A duplicate goes to whichever element is reached second. The first keeps the
                // value and the second is reassigned.
                ixEquExport = 0;
            }

            // Assign if needed
            if (ixEquExport == 0)
            {
                DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(equ);
                ixEquExport = infoDoc.GetInt("ixEquExportNext") + 1;
                while (Export.UsedIxEquExport.ContainsKey(ixEquExport))
                {
                    ixEquExport++;
                }
                // The counter is advanced to the value just issued, so later runs continue above
                // it. These saves need the transaction that DoExport holds open.
                infoDoc.SetInt("ixEquExportNext", ixEquExport);
                infoDoc.SaveDuringTransaction();

                infoEqu.SetInt("equ_ixEquExport", ixEquExport);
                infoEqu.SaveDuringTransaction();
            }

            // Save as in use
            Export.UsedIxEquExport.Add(ixEquExport, ixEquExport);

            return ixEquExport;
        }
        #endregion

        #region Equipment
        /// <summary>
        /// Writes an &lt;EQUIPMENT&gt; record for each non-panel instance shown on the one-line
        /// diagram that has at least one electrical system. Instances with no system are skipped
        /// entirely, and only the first system returned is used.
        /// </summary>
        private static void ExportEquipment(Autodesk.Revit.DB.Document doc, StreamWriter fExport)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfClass(typeof(FamilyInstance));

            // For each BranchCircuitDevice that will be exported as equipment (not panels & iswitches)
            foreach (FamilyInstance equ in collector.ToElements())
            {
                if (!DistributionEquipment.IsPanel(equ)
                    && (BranchCircuitDevice.DisplayOnOneLine(equ)))
                {
                    Autodesk.Revit.DB.Electrical.ElectricalSystem es = null;
                    MEPModel mp = equ.MEPModel;
                    if (mp != null)
                    {
                        foreach (Autodesk.Revit.DB.Electrical.ElectricalSystem esFound in mp.GetElectricalSystems())
                        {
                            es = esFound;
                            break;
                        }
                    }

                    if (es == null)
                    {
                        continue;
                    }

                    DMElementInfo infoEqu = ElementInfo.GetFamilyInstanceInfo(equ);
                    fExport.WriteLine("<EQUIPMENT>");
                    // This line carries the index assigned by SetEquipmentExportIndexes, which
                    // must already be saved.
                    fExport.WriteLine(infoEqu.GetInt("equ_ixEquExport"));
                    fExport.WriteLine("<NAME>");
                    fExport.WriteLine(equ.Name);
                    fExport.WriteLine("</NAME>");
                    // A circuited record carries the full circuit data below. An uncircuited one
                    // stops after the NOT CIRCUITED line.
                    if (es.BaseEquipment != null)
                    {
                        fExport.WriteLine("CIRCUITED");
                        DMElementInfo infoPanel = ElementInfo.GetPanelInfo(es.BaseEquipment);
                        // The feeding panel's ixPanelExport ties this record to the panel record
                        // written earlier.
                        fExport.WriteLine(infoPanel.GetInt("ixPanelExport"));
                        fExport.WriteLine(es.StartSlot);
                        fExport.WriteLine(DMUtil.RevitGetVoltsConversion(es.Voltage));
                        fExport.WriteLine(es.PolesNumber);
                        fExport.WriteLine(DMUtil.GetParamString(es, DMP.DMET_Circuit_WireCallout));

                        string sWireCallout, sCopperOrAluminum, sCircuitWirePhase, sCircuitLength, sCircuitWireGround, sCircuitWireOther, sCircuitWire1Ph, sCircuitWireNeutral, sCircuitWire3Ph;
                        double dVoltageSys, dUnused1, dUnused2, dUnused3, dUnused4;
                        FeederTagOptions fo = new FeederTagOptions(es.Document);
                        int ixConductor, iCircuitWire2Ph, iWire_SizeOfANumber;
                        bool bSeparateNeutral, bSeparateGround;

                        DMElementInfo infoCircuit = ElementInfo.GetCircuitInfo(es);
                        bool bDummy = false;
                        // Only some of the outputs are written. The same bDummy variable is passed
                        // by reference in both flag positions.
                        Circuit.GetWireCalloutComplete(es, infoCircuit, out sWireCallout, out sCopperOrAluminum, out sCircuitWirePhase, fo, out iWire_SizeOfANumber, out sCircuitLength, out dVoltageSys, out sCircuitWireGround, out sCircuitWireOther, out sCircuitWire1Ph, out sCircuitWireNeutral, out sCircuitWire3Ph, out bSeparateNeutral, out bSeparateGround, out dUnused1, out dUnused2, out dUnused3, out iCircuitWire2Ph, out dUnused4, out ixConductor, ref bDummy, ref bDummy);

                        fExport.WriteLine(iWire_SizeOfANumber.ToString());
                        fExport.WriteLine(sCircuitWire1Ph);
                        fExport.WriteLine(sCircuitWireNeutral);
                        fExport.WriteLine(iCircuitWire2Ph);
                        fExport.WriteLine(sCircuitWire3Ph);
                        fExport.WriteLine(sCircuitWireGround);
                        fExport.WriteLine(Circuit.GetBreakerSize(es, infoCircuit, ref bDummy));
                        fExport.WriteLine(Circuit.GetBreakerFrameSize(es, infoCircuit, ref bDummy));
                        double dVoltageDrop;
                        double dVoltageDropPercent;
                        VoltageDrop.CalculateCircuit(es, infoCircuit, es.BaseEquipment, out dVoltageDropPercent, out dVoltageDrop);
                        // The drop is multiplied by 12 and rounded to at most two decimals, so
                        // 0.4567 becomes 5.4804 and is written as "5.48". The percent value times
                        // 100 turns 0.0315 into "3.15".
                        fExport.WriteLine((dVoltageDrop * 12).ToString("0.##"));
                        fExport.WriteLine((dVoltageDropPercent * 100).ToString());
                        fExport.WriteLine(Circuit.GetDeviceDescription(equ, es));

                        double load;
                        bool bTransformer;
                        Device.GetLoad(equ, doc, out load, out bTransformer);
                        // Load is written with at most two decimals, and the location block always
                        // closes the circuited record.
                        fExport.WriteLine(load.ToString("0.##"));
                        WriteLineLocation(equ, fExport);
                    }
                    else
                    {
                        fExport.WriteLine("NOT CIRCUITED");
                        // OK to export an equipment that's not circuited. Just the information about it won't export.
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Always writes three lines: &lt;NAME&gt;, a name, and &lt;/NAME&gt;. Phases are checked
        /// in document order, and only those where the element is New or Existing count. A room in
        /// any such phase wins; spaces are checked only when no room is found. With neither, an
        /// empty line is written.
        /// </summary>
        public static void WriteLineLocation(FamilyInstance fi, StreamWriter fExport)
        {
            fExport.WriteLine("<NAME>");
            foreach (Phase ph in fi.Document.Phases)
            {
                ElementOnPhaseStatus eOPS = fi.GetPhaseStatus(ph.Id);
                if (eOPS == ElementOnPhaseStatus.New || eOPS == ElementOnPhaseStatus.Existing)
                {
                    Autodesk.Revit.DB.Architecture.Room room = fi.get_Room(ph);
                    if (room != null)
                    {
                        fExport.WriteLine(room.Name);
                        fExport.WriteLine("</NAME>");
                        return;
                    }
                }
            }
            foreach (Phase ph in fi.Document.Phases)
            {
                ElementOnPhaseStatus eOPS = fi.GetPhaseStatus(ph.Id);
                if (eOPS == ElementOnPhaseStatus.New || eOPS == ElementOnPhaseStatus.Existing)
                {
                    Autodesk.Revit.DB.Mechanical.Space space = fi.get_Space(ph);
                    if (space != null)
                    {
                        fExport.WriteLine(space.Name);
                        fExport.WriteLine("</NAME>");
                        return;
                    }
                }
            }
            fExport.WriteLine("");
            fExport.WriteLine("</NAME>");
        }

        /// <summary>
        /// Writes "T" for true and "nil" for false. Every boolean in the export uses these two
        /// tokens.
        /// </summary>
        public static void WriteLineBool(bool bVal, StreamWriter fExport)
        {
            if (bVal)
            {
                fExport.WriteLine("T");
            }
            else
            {
                fExport.WriteLine("nil");
            }
        }
    }
}
