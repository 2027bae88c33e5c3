/*
 * Adds shared parameters to a family document according to markers in its file name. Execute
 * temporarily points the application at a fixed shared parameter file, performs every addition in
 * one transaction, and restores the previous file name. Parameters requested by name from the
 * Revit Duplicate group go to a Revit property group chosen by GetGroupForRevitDuplicate. All
 * others, including every one added by AddAllFromGroup, go to Fire Protection as instance
 * parameters. Missing groups, missing definitions and parameters the family already has are logged
 * and skipped.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.ProjectIterator
{
    public class FireBIM_SPs_to_Riser_Families : IProjectIteratorExecutable
    {
        private const string SharedParameterPath = @"C:\DMRevit\Deployment\32310-Brivotra\Base\FireBIM Shared Parameters.txt";

        /// <summary>
        /// These fields are set by Execute for the helpers below, so the helpers must not run
        /// before Execute assigns them.
        /// </summary>
        private DefinitionFile _definitionFile;
        private FamilyManager _familyManager;
        private Document _doc;
        public bool SaveIfNotModified() => false;

        public void Execute(Document doc)
        {
            _doc = doc;
            if (!_doc.IsFamilyDocument) return;
            DesktopLog.Log("Executing FireBIM_SPs_to_Riser_Families...");
            _familyManager = _doc.FamilyManager;
            // Saved so the application-wide setting can be put back on the failed-open path, on
            // the FBIM-TAG path and after the transaction.
            string originalSharedParamFile = _doc.Application.SharedParametersFilename;
            _doc.Application.SharedParametersFilename = SharedParameterPath;
            DesktopLog.Log($"Set shared parameter file to: {SharedParameterPath}");
            _definitionFile = _doc.Application.OpenSharedParameterFile();
            if (_definitionFile == null)
            {
                DesktopLog.Log("Failed to open shared parameter file.");
                _doc.Application.SharedParametersFilename = originalSharedParamFile;
                return;
            }
            // An unsaved family has an empty PathName, which gives an empty file name that matches
            // no marker, so such a family only receives FBIM_LastModified.
            string fileName = Path.GetFileName(_doc.PathName ?? "");
            DesktopLog.Log($"Processing file: {fileName}");
            // Tag families are skipped before any transaction starts, so nothing in them changes.
            if (fileName.Contains("FBIM-TAG"))
            {
                DesktopLog.Log("Skipping FBIM-TAG family: no shared parameters added.");
                _doc.Application.SharedParametersFilename = originalSharedParamFile;
                return;
            }
            // All marker blocks share one transaction, which still commits when some individual
            // additions failed and were logged.
            using (Transaction tOuter = new Transaction(_doc, "FBIM SPs -> Families"))
            {
                tOuter.Start();
                try
                {
                    // Every other family gets FBIM_LastModified first, whatever its markers.
                    AddByNameFromGroup("Other", "FBIM_LastModified");
                    // Markers are tested independently with case-sensitive substring matches, so a
                    // name containing several markers gets each set, and parameters an earlier
                    // block added are logged as already present. For example, a file named with
                    // FBIM-DEV gets FBIM_LastModified, every Device definition and twelve Revit
                    // Duplicate parameters.
                    if (fileName.Contains("FBIM-PAN"))
                    {
                        // Panels get only the two load parameters from Device, not the whole
                        // group, plus eighteen Revit Duplicate parameters.
                        AddByNameFromGroup("Device", "FBIM_AlarmLoad");
                        AddByNameFromGroup("Device", "FBIM_StandbyLoad");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Comments");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Elevation_from_Level");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Enclosure");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Location");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Mark");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Modifications");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Mounting");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Panel_Name");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_PhaseCreatedIndex");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_PhaseCreatedName");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_PhaseDemolishedIndex");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_PhaseDemolishedName");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Schedule_Footer_Notes");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Schedule_Header_Notes");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Supply_From");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Type_Comments");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Type_Mark");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Type_Name");
                    }
                    if (fileName.Contains("FBIM-DEV"))
                    {
                        AddAllFromGroup("Device");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Circuit_Number");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Comments");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Elevation_from_Level");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Mark");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Panel");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_PhaseCreatedIndex");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_PhaseCreatedName");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_PhaseDemolishedIndex");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_PhaseDemolishedName");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Type_Comments");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Type_Mark");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Type_Name");
                    }
                    // This marker uses a space, not a hyphen, unlike the others.
                    if (fileName.Contains("FBIM WIRING"))
                    {
                        AddAllFromGroup("Circuit");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Circuit_Number");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Comments");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Length");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Number_of_Elements");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Panel");
                        AddByNameFromGroup("Revit Duplicate", "FBIM_Revit_Schedule_Circuit_Notes");
                    }
                    if (fileName.Contains("FBIM-EOL"))
                    {
                        // When the name also contains FBIM WIRING, the whole Circuit group was
                        // already added above. This call then finds the end-of-line label already
                        // present and logs that.
                        AddByNameFromGroup("Circuit", "FBIM_EndOfLineLabel");
                    }
                    tOuter.Commit();
                }
                catch (Exception ex)
                {
                    DesktopLog.Log($"Exception inside transaction: {ex}");
                    // Each helper catches its own add failures, so only an exception outside them
                    // rolls back all additions from this run. The previous file name is still
                    // restored below.
                    tOuter.RollBack();
                }
            }
            _doc.Application.SharedParametersFilename = originalSharedParamFile;
        }

        private void AddByNameFromGroup(string groupName, string paramName)
        {
            DefinitionGroup group = _definitionFile.Groups[groupName];
            if (group == null)
            {
                DesktopLog.Log($"Missing group: {groupName}");
                return;
            }
            Definition d = group.Definitions[paramName];
            // A missing name yields no definition, so this one test covers both absent and
            // non-external definitions.
            if (!(d is ExternalDefinition def))
            {
                DesktopLog.Log($"Parameter not found: {paramName} in group {groupName}");
                return;
            }
            // The existing-parameter check lets several marker blocks request the same name, or
            // the tool be rerun, without failing.
            FamilyParameter existing = _familyManager.get_Parameter(def);
            if (existing != null)
            {
                DesktopLog.Log($"Parameter already exists: {paramName}");
                return;
            }
            try
            {
                // For Revit Duplicate group, use appropriate group
                if (groupName == "Revit Duplicate")
                {
                    var groupForRD = GetGroupForRevitDuplicate(paramName);
                    AddParameterToGroup(_doc, def, groupForRD);
                    DesktopLog.Log($"Added Revit Duplicate parameter: {paramName} to group {groupForRD}");
                }
                else
                {
                    AddParameterToGeneralGroup(_doc, def);
                    DesktopLog.Log($"Added parameter: {paramName} to Fire Protection");
                }
            }
            catch (Exception ex)
            {
                DesktopLog.Log($"Failed to add parameter '{paramName}': {ex.Message}");
            }
        }

        private void AddAllFromGroup(string groupName)
        {
            DefinitionGroup group = _definitionFile.Groups[groupName];
            if (group == null)
            {
                DesktopLog.Log($"Missing group: {groupName}");
                return;
            }
            // Each external definition in the group is added unless the family already has it. One
            // failure is logged without stopping the rest.
            foreach (Definition d in group.Definitions)
            {
                if (!(d is ExternalDefinition def)) continue;
                if (_familyManager.get_Parameter(def) != null) continue;
                try
                {
                    AddParameterToGeneralGroup(_doc, def);
                    DesktopLog.Log($"Added parameter: {def.Name} to Fire Protection");
                }
                catch (Exception ex)
                {
                    DesktopLog.Log($"Failed to add parameter '{def.Name}': {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Every Revit Duplicate name that Execute requests has a case here. A name added to
        /// Execute without a case falls to the default, is logged and lands in Fire Protection. For
        /// example, FBIM_Revit_Supply_From goes to Electrical Analysis, and FBIM_Revit_Length goes
        /// to Electrical Circuiting.
        /// </summary>
        private BuiltInParameterGroup GetGroupForRevitDuplicate(string paramName)
        {
            switch (paramName)
            {
                case "FBIM_Revit_Elevation_from_Level":
                    return BuiltInParameterGroup.PG_CONSTRAINTS;
                case "FBIM_Revit_Mark":
                case "FBIM_Revit_Comments":
                case "FBIM_Revit_Type_Comments":
                case "FBIM_Revit_Type_Mark":
                case "FBIM_Revit_Type_Name":
                    return BuiltInParameterGroup.PG_IDENTITY_DATA;
                case "FBIM_Revit_PhaseCreatedIndex":
                case "FBIM_Revit_PhaseCreatedName":
                case "FBIM_Revit_PhaseDemolishedIndex":
                case "FBIM_Revit_PhaseDemolishedName":
                    return BuiltInParameterGroup.PG_PHASING;
                case "FBIM_Revit_Enclosure":
                case "FBIM_Revit_Location":
                case "FBIM_Revit_Mounting":
                case "FBIM_Revit_Panel_Name":
                    return BuiltInParameterGroup.PG_ELECTRICAL;
                case "FBIM_Revit_Modifications":
                case "FBIM_Revit_Supply_From":
                    return BuiltInParameterGroup.PG_ELECTRICAL_ANALYSIS;
                case "FBIM_Revit_Circuit_Number":
                case "FBIM_Revit_Length":
                case "FBIM_Revit_Number_of_Elements":
                case "FBIM_Revit_Panel":
                    return BuiltInParameterGroup.PG_ELECTRICAL_CIRCUITING;
                case "FBIM_Revit_Schedule_Circuit_Notes":
                case "FBIM_Revit_Schedule_Footer_Notes":
                case "FBIM_Revit_Schedule_Header_Notes":
                    return BuiltInParameterGroup.PG_DATA;
                default:
                    DesktopLog.Log($"No explicit BuiltInParameterGroup mapping for Revit Duplicate parameter '{paramName}', defaulting to Fire Protection.");
                    return BuiltInParameterGroup.PG_FIRE_PROTECTION;
            }
        }

        private void AddParameterToGroup(Document doc, ExternalDefinition def, BuiltInParameterGroup group)
        {
            // The final true adds the parameter as an instance parameter rather than a type
            // parameter.
            doc.FamilyManager.AddParameter(def, group, true);
        }

        private void AddParameterToGeneralGroup(Document doc, ExternalDefinition def)
        {
            AddParameterToGroup(doc, def, BuiltInParameterGroup.PG_FIRE_PROTECTION);
        }
    }
}
