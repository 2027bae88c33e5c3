/*
 * Adds fire protection shared parameters to a Revit family document, choosing which ones by the
 * family's category. Execute points the application at a fixed shared parameter file, opens it,
 * runs all additions inside one transaction, and then restores the previous file name; the helpers
 * rely on the fields Execute sets. Each parameter is added as an instance parameter under Fire
 * Protection. A parameter that already exists, or is missing from the file, is logged and skipped.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.ProjectIterator
{
    public class FireBIM_SPs_to_Model_Families : IProjectIteratorExecutable
    {
        // Constants
        private const string SharedParameterPath = @"C:\DMRevit\Deployment\32310-Brivotra\Base\FireBIM Shared Parameters.txt";

        // Member variables
        private DefinitionFile _definitionFile;
        private FamilyManager _familyManager;
        private Document _doc;
        public bool SaveIfNotModified() => false;

        public void Execute(Document doc)
        {
            _doc = doc;
            // Only operate on family documents
            if (!_doc.IsFamilyDocument) return;
            DesktopLog.Log("Executing FireBIM_SPs_to_Model_Families...");
            _familyManager = _doc.FamilyManager;
            // The shared parameter file setting belongs to the application, so the previous value
            // is saved here. It is restored on the failed-open path and after the transaction,
            // leaving other documents with their usual file.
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
            string fileName = Path.GetFileName(_doc.PathName ?? "");
            DesktopLog.Log($"Processing file: {fileName}");

            // Get the family category name
            string familyCategoryName = _doc.OwnerFamily?.FamilyCategory?.Name ?? "<unknown>";
            DesktopLog.Log($"Family Category: {familyCategoryName}");

            using (Transaction tOuter = new Transaction(_doc, "FBIM SPs by Category"))
            {
                tOuter.Start();
                try
                {
                    // For example, an Electrical Equipment family gets FBIM_LastModified plus the
                    // two load parameters. A Fire Alarm Devices family gets FBIM_LastModified plus
                    // every external definition in the Device group. Names must match exactly, so
                    // any other category only commits an empty transaction.
                    if (familyCategoryName == "Electrical Equipment")
                    {
                        AddByNameFromGroup("Other", "FBIM_LastModified");
                        AddByNameFromGroup("Device", "FBIM_AlarmLoad");
                        AddByNameFromGroup("Device", "FBIM_StandbyLoad");
                    }
                    else if (familyCategoryName == "Fire Alarm Devices")
                    {
                        AddByNameFromGroup("Other", "FBIM_LastModified");
                        AddAllFromGroup("Device");
                    }
                    else
                    {
                        DesktopLog.Log($"Skipping family: category not eligible ({familyCategoryName})");
                    }
                    tOuter.Commit();
                }
                catch (Exception ex)
                {
                    DesktopLog.Log($"Exception inside transaction: {ex}");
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
            // A name absent from the group yields no definition, so this test also covers the
            // not-found case.
            if (!(d is ExternalDefinition def))
            {
                DesktopLog.Log($"Parameter not found: {paramName} in group {groupName}");
                return;
            }
            // Checking for an existing family parameter first keeps reruns on the same family from
            // failing.
            FamilyParameter existing = _familyManager.get_Parameter(def);
            if (existing != null)
            {
                DesktopLog.Log($"Parameter already exists: {paramName}");
                return;
            }
            try
            {
                AddParameterToGeneralGroup(_doc, def);
                DesktopLog.Log($"Added parameter: {paramName}");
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
            DesktopLog.Log($"Adding parameters from group: {groupName}");
            foreach (Definition d in group.Definitions)
            {
                if (!(d is ExternalDefinition def)) continue;
                if (_familyManager.get_Parameter(def) != null) continue;
                try
                {
                    AddParameterToGeneralGroup(_doc, def);
                    DesktopLog.Log($"Added parameter: {def.Name}");
                }
                catch (Exception ex)
                {
                    DesktopLog.Log($"Failed to add parameter '{def.Name}': {ex.Message}");
                }
            }
        }

        private void AddParameterToGeneralGroup(Document doc, ExternalDefinition def)
        {
            // The final true makes it an instance parameter rather than a type parameter.
            doc.FamilyManager.AddParameter(def, BuiltInParameterGroup.PG_FIRE_PROTECTION, true);
        }
    }
}
