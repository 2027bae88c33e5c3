/*
 * Adds two shared parameters from a fixed shared-parameter file to a family document as instance
 * parameters under Identity Data. Execute points the application at that file and opens it. It
 * then adds both definitions from the Device group in one transaction and restores the previous
 * file name afterwards. AddByNameFromGroup reads the definition file and FamilyManager that
 * Execute stores in fields, so it only works after Execute has set them.
 */
using Autodesk.Revit.DB;
using System;
using System.IO;

namespace ZallaNix.Utilities.ProjectIterator
{
    /// <summary>
    /// Device builder: add FBIM_Mounting and FBIM_Note shared parameters to family (Identity Data).
    /// </summary>
    public class FireBIM_Mounting_Note_SPs_to_Families : IProjectIteratorExecutable
    {
        /// <summary>
        /// Placed into the application's SharedParametersFilename only while Execute runs.
        /// </summary>
        private const string SharedParameterPath =
            @"C:\GarbeMex\Deployment\32310-Brivotra\Base\FireBIM Shared Parameters.txt";

        private DefinitionFile _definitionFile;
        private FamilyManager _familyManager;
        private Document _doc;

        /// <summary>
        /// Returns false regardless of whether the parameters were added.
        /// </summary>
        public bool SaveIfNotModified() => false;

        public void Execute(Document doc)
        {
            _doc = doc;

            // Only process family documents; silent skip for project docs.
            if (!_doc.IsFamilyDocument)
                return;

            DesktopLog.Log("Executing FireBIM_Mounting_Note_SPs_to_Families...");

            _familyManager = _doc.FamilyManager;

            // Saved so the application setting is put back both on the early failure return and
            // after the transaction.
            string originalSharedParametersFilename = _doc.Application.SharedParametersFilename;

            _doc.Application.SharedParametersFilename = SharedParameterPath;
            DesktopLog.Log($"Set shared parameter file to: {SharedParameterPath}");

            _definitionFile = _doc.Application.OpenSharedParameterFile();

            if (_definitionFile == null)
            {
                DesktopLog.Log("Failed to open shared parameter file.");
                _doc.Application.SharedParametersFilename = originalSharedParametersFilename;
                return;
            }

            string filename = Path.GetFileName(_doc.PathName ?? "");
            DesktopLog.Log($"Processing file: {filename}");

            using (Transaction trans = new Transaction(_doc, "FBIM Mounting + Note SPs"))
            {
                trans.Start();

                try
                {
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

            // Runs after the transaction whether it committed or rolled back.
            _doc.Application.SharedParametersFilename = originalSharedParametersFilename;
        }

        private void AddByNameFromGroup(string groupName, string paramName)
        {
            // If the group is missing, or the name is not an external definition, the step is
            // logged and skipped; the transaction is not failed.
            var definitionGroup = _definitionFile.Groups[groupName];

            if (definitionGroup == null)
            {
                DesktopLog.Log($"Missing group: {groupName}");
                return;
            }

            var definition = definitionGroup.Definitions[paramName] as ExternalDefinition;

            if (definition == null)
            {
                DesktopLog.Log($"Parameter not found: {paramName} in group {groupName}");
                return;
            }

            // A parameter already bound to this definition is left alone, so rerunning over the
            // same family adds nothing.
            if (_familyManager.get_Parameter(definition) != null)
            {
                DesktopLog.Log($"Parameter already exists: {paramName}");
                return;
            }

            try
            {
                // With isInstance set to true, each placed instance carries its own value instead
                // of sharing one per type.
                _doc.FamilyManager.AddParameter(
                    definition,
                    BuiltInParameterGroup.PG_IDENTITY_DATA,
                    isInstance: true);

                DesktopLog.Log($"Added parameter: {paramName} to Identity Data");
            }
            catch (Exception ex)
            {
                // The error is caught here, so one failed add still lets the other parameter be
                // tried and the transaction commit.
                DesktopLog.Log($"Failed to add parameter '{paramName}': {ex.Message}");
            }
        }
    }
}
