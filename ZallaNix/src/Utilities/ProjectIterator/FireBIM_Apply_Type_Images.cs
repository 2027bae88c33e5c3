/*
 * Sets each family type's Type Image from a fixed JSON assignment list, and only acts on family
 * documents. Execute loads and parses the list, keeps the records whose filename matches the open
 * family's file name, and processes them all inside one transaction. ProcessAssignment finds the
 * named type and reuses an ImageType whose stored path matches the PNG, or imports a new one. It
 * then makes that type current and sets its Type Image parameter. Execute caches the document and
 * its FamilyManager in fields, so ProcessAssignment and FindExistingImageType only work after
 * Execute has set them.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace ZallaNix.Utilities.ProjectIterator
{
    /// <summary>
    /// Device builder: reads assignments.json and sets Type Image per type from Symbol Legend Images.
    /// </summary>
    public class FireBIM_Apply_Type_Images : IProjectIteratorExecutable
    {
        /// <summary>
        /// Absolute path; when the file is missing, Execute logs it and returns before any
        /// transaction is opened.
        /// </summary>
        private const string JsonPath = @"C:\GarbeMex\Deployment\32310-Brivotra\CustomizationFire\Embedded\Symbol Legend Images\assignments.json";

        private FamilyManager _familyManager;
        private Document _doc;

        /// <summary>
        /// Mirrors one JSON record through snake_case keys; Filename, TypeName, AssignedPng and
        /// NeedsReview drive the processing below.
        /// </summary>
        private class TypeImageAssignment
        {
            [JsonProperty("filename")]
            public string Filename { get; set; }

            [JsonProperty("type_name")]
            public string TypeName { get; set; }

            [JsonProperty("symbol_value")]
            public string SymbolValue { get; set; }

            [JsonProperty("assigned_png")]
            public string AssignedPng { get; set; }

            [JsonProperty("confidence")]
            public string Confidence { get; set; }

            [JsonProperty("reasoning")]
            public string Reasoning { get; set; }

            [JsonProperty("needs_review")]
            public bool NeedsReview { get; set; }
        }

        /// <summary>
        /// Returns true whether or not any type image was changed.
        /// </summary>
        public bool SaveIfNotModified() => true;

        public void Execute(Document doc)
        {
            _doc = doc;

            // Only process family documents; silent skip for project docs.
            if (!_doc.IsFamilyDocument)
                return;

            DesktopLog.Log("Executing FireBIM_Apply_Type_Images...");

            _familyManager = _doc.FamilyManager;

            if (!File.Exists(JsonPath))
            {
                DesktopLog.Log($"JSON file not found: {JsonPath}");
                return;
            }

            // The read sits outside the try, so an I/O error here goes to the caller instead of
            // being logged.
            string json = File.ReadAllText(JsonPath);
            List<TypeImageAssignment> allAssignments;
            try
            {
                allAssignments = JsonConvert.DeserializeObject<List<TypeImageAssignment>>(json);
            }
            catch (Exception ex)
            {
                DesktopLog.Log($"Failed to parse JSON: {ex.Message}");
                return;
            }

            // A JSON literal null deserializes to a null list, so both null and empty are checked.
            if (allAssignments == null || allAssignments.Count == 0)
            {
                DesktopLog.Log("No assignments found in JSON.");
                return;
            }

            // PathName is empty for an unsaved family, which gives an empty filename that only
            // matches records whose filename is also empty.
            string filename = Path.GetFileName(_doc.PathName ?? "");
            DesktopLog.Log($"Processing file: {filename}");
            // Matching is case-insensitive on the bare file name, so a record "A.rfa" matches a
            // family saved as C:\x\a.RFA.
            var assignments = allAssignments
                .Where(a => string.Equals(a.Filename, filename, StringComparison.OrdinalIgnoreCase))
                .ToList();
            DesktopLog.Log($"Found {assignments.Count} matching records for: {filename}");

            if (assignments.Count == 0)
                return;

            using (Transaction trans = new Transaction(_doc, "FBIM Apply Type Images"))
            {
                trans.Start();

                try
                {
                    // Each record has its own try, so a failing type is logged and skipped while
                    // the other records still commit together.
                    foreach (var assignment in assignments)
                    {
                        try
                        {
                            ProcessAssignment(assignment);
                        }
                        catch (Exception ex)
                        {
                            DesktopLog.Log($"Exception processing type '{assignment.TypeName}': {ex}");
                        }
                    }

                    trans.Commit();
                }
                catch (Exception ex)
                {
                    DesktopLog.Log($"Exception inside transaction: {ex}");
                    // Reached when the loop itself or Commit throws, since per-record errors are
                    // caught above; the rollback discards every record's changes.
                    trans.RollBack();
                }
            }
        }

        /// <summary>
        /// Applies one record: it filters the record out early, resolves the type and the image,
        /// and then writes the parameter only when the value differs.
        /// </summary>
        private void ProcessAssignment(TypeImageAssignment assignment)
        {
            // Skip null or unassigned
            if (string.IsNullOrEmpty(assignment.AssignedPng))
            {
                // A null or empty PNG path is rejected before needs_review is read, so such a
                // record logs only this reason.
                DesktopLog.Log($"Skipping '{assignment.TypeName}': assigned_png is null or empty.");
                return;
            }

            // Skip needs_review
            if (assignment.NeedsReview)
            {
                DesktopLog.Log($"Skipping '{assignment.TypeName}': needs_review is true.");
                return;
            }

            DesktopLog.Log($"Processing type: {assignment.TypeName}");

            // Find the family type by name
            FamilyType familyType = null;
            // The first case-insensitive name match wins, so if two types differ only by case, the
            // one enumerated first is used.
            foreach (FamilyType ft in _familyManager.Types)
            {
                if (string.Equals(ft.Name, assignment.TypeName, StringComparison.OrdinalIgnoreCase))
                {
                    familyType = ft;
                    break;
                }
            }

            if (familyType == null)
            {
                DesktopLog.Log($"Type not found: {assignment.TypeName}");
                return;
            }

            // Check for existing ImageType by path
            ElementId existingImageTypeId = FindExistingImageType(assignment.AssignedPng);

            // FindExistingImageType signals "not found" with InvalidElementId, so that value also
            // sends control to the import branch.
            if (existingImageTypeId != null && !existingImageTypeId.Equals(ElementId.InvalidElementId))
            {
                DesktopLog.Log($"Reusing existing ImageType for: {Path.GetFileName(assignment.AssignedPng)}");
            }
            else
            {
                DesktopLog.Log($"Importing ImageType from: {Path.GetFileName(assignment.AssignedPng)}");

                // With false as the relative-path flag, the absolute PNG path is stored, so a
                // later record naming the same PNG finds this image through FindExistingImageType.
                // A bad path throws, and the per-record catch in Execute logs it.
                ImageTypeOptions options = new ImageTypeOptions(
                    assignment.AssignedPng,
                    false,
                    ImageTypeSource.Import);

                ImageType newImageType = ImageType.Create(_doc, options);
                existingImageTypeId = newImageType.Id;
            }

            // Set CurrentType on the family manager
            _familyManager.CurrentType = familyType;

            // Get the Type Image parameter
            FamilyParameter typeImageParam = _familyManager.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_IMAGE);

            // This check runs after CurrentType has been switched and the image resolved, so
            // returning here leaves both of those changes in the transaction.
            if (typeImageParam == null)
            {
                DesktopLog.Log($"Type Image parameter not found for: {assignment.TypeName}");
                return;
            }

            // Check if already set
            ElementId currentId = _familyManager.CurrentType.AsElementId(typeImageParam);

            // Skipping the Set when the type already points at this image means a rerun over the
            // same family produces no further change.
            if (currentId != null && currentId.Equals(existingImageTypeId))
            {
                DesktopLog.Log($"Type Image already set for: {assignment.TypeName}");
            }
            else
            {
                // FamilyManager.Set writes to the CurrentType chosen above, which is why the type
                // has to be made current before this call.
                _familyManager.Set(typeImageParam, existingImageTypeId);
                DesktopLog.Log($"Set Type Image for: {assignment.TypeName}");
            }
        }

        /// <summary>
        /// Scans every ImageType in the document and compares its stored Path case-insensitively.
        /// It returns the first match, or InvalidElementId when none matches.
        /// </summary>
        private ElementId FindExistingImageType(string pngPath)
        {
            var collector = new FilteredElementCollector(_doc)
                .OfClass(typeof(ImageType));

            foreach (Element elem in collector)
            {
                if (elem is ImageType imageType)
                {
                    if (string.Equals(imageType.Path, pngPath, StringComparison.OrdinalIgnoreCase))
                        return imageType.Id;
                }
            }

            return ElementId.InvalidElementId;
        }
    }
}
