/*
 * In a family document, points the application at a fixed shared parameter file for the duration
 * of the run and adds FBIM_Mounting and FBIM_Note from its Device group as instance parameters
 * under Identity Data. Execute remembers the previous shared parameter file name, switches to the
 * fixed one and opens it into _definitionFile. It then runs AddByNameFromGroup for both names
 * inside one transaction and restores the previous name afterwards. AddByNameFromGroup reads
 * _definitionFile and _familyManager, so it depends on Execute having set them.
 */
using System;
using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.ProjectIterator
{
    public class FireBIM_Mounting_Note_SPs_to_Families : IProjectIteratorExecutable
    {
        private const string SharedParameterPath = @"C:\DMRevit\Deployment\32310-Sampleclient\Base\FireBIM Shared Parameters.txt";

        private DefinitionFile _definitionFile;
        private FamilyManager _familyManager;
        private Document _doc;

        public bool SaveIfNotModified() => false;

        public void Execute(Document doc)
        {
            _doc = doc;
            if (!_doc.IsFamilyDocument) return;

            DesktopLog.Log("Executing FireBIM_Mounting_Note_SPs_to_Families...");

            _familyManager = _doc.FamilyManager;

            // The previous setting is kept so that both the early return and the normal end can
            // give the application its original file back.
            string existingSharedParamFile = _doc.Application.SharedParametersFilename;
            _doc.Application.SharedParametersFilename = SharedParameterPath;
            DesktopLog.Log($"Set shared parameter file to: {SharedParameterPath}");

            // A null result means the file could not be opened. The original file name is restored
            // before returning, and no transaction is started.
            _definitionFile = _doc.Application.OpenSharedParameterFile();
            if (_definitionFile == null)
            {
                DesktopLog.Log("Failed to open shared parameter file.");
                _doc.Application.SharedParametersFilename = existingSharedParamFile;
                return;
            }

            string fileName = System.IO.Path.GetFileName(_doc.PathName ?? "");
            DesktopLog.Log($"Processing file: {fileName}");

            using (Transaction trans = new Transaction(_doc, "FBIM Mounting + Note SPs"))
            {
                trans.Start();
                try
                {
                    // Each call handles its own failures, so a missing or rejected first parameter
                    // does not prevent the second from being added.
                    AddByNameFromGroup("Device", "FBIM_Mounting");
                    AddByNameFromGroup("Device", "FBIM_Note");
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    DesktopLog.Log($"Exception inside transaction: {ex}");
                    trans.RollBack();
                }
            }

            // This runs after either a commit or a rollback, so the application's shared parameter
            // file goes back to what it was before.
            _doc.Application.SharedParametersFilename = existingSharedParamFile;
        }

        /// <summary>
        /// Looks up the group, then the definition. It skips when either is missing or when the
        /// family already has a parameter for that definition, so a rerun adds no duplicates. A
        /// failure in AddParameter is logged rather than rethrown, so the transaction still commits
        /// any other additions.
        /// </summary>
        private void AddByNameFromGroup(string groupName, string paramName)
        {
            DefinitionGroup group = _definitionFile.Groups[groupName];
            if (group == null)
            {
                DesktopLog.Log($"Missing group: {groupName}");
                return;
            }

            ExternalDefinition def = group.Definitions[paramName] as ExternalDefinition;
            if (def == null)
            {
                DesktopLog.Log($"Parameter not found: {paramName} in group {groupName}");
                return;
            }

            if (_familyManager.get_Parameter(def) != null)
            {
                DesktopLog.Log($"Parameter already exists: {paramName}");
                return;
            }

            try
            {
                // The third argument, true, makes it an instance parameter. Its group is always
                // Identity Data, whatever the definition file says.
                _doc.FamilyManager.AddParameter(def, GroupTypeId.IdentityData, true);
                DesktopLog.Log($"Added parameter: {paramName} to Identity Data");
            }
            catch (Exception ex)
            {
                DesktopLog.Log($"Failed to add parameter '{paramName}': {ex.Message}");
            }
        }
    }
}
