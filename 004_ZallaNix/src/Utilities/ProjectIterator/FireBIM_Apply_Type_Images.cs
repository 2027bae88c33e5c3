/*
 * Reads a JSON list of type-image assignments and, in a family document, sets the Type Image
 * parameter of each listed family type to an image loaded from a PNG path. Execute keeps only the
 * entries whose filename matches the document's file name and runs ProcessAssignment on each
 * inside one transaction. A failing entry is logged and the others still run. ProcessAssignment
 * finds the type by name, reuses an ImageType with the same path or imports a new one, makes the
 * type current and writes the parameter. Execute sets _doc and _familyManager first, and the
 * helpers read them, so the helpers only work after Execute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.ProjectIterator;
using Newtonsoft.Json;

namespace ZallaNix.Utilities.ProjectIterator
{
    public class FireBIM_Apply_Type_Images : IProjectIteratorExecutable
    {
        /// <summary>
        /// The location is fixed. When the file is missing, Execute logs it and returns without
        /// opening a transaction.
        /// </summary>
        private const string JsonPath = @"C:\DMRevit\Deployment\32310-Sampleclient\CustomizationFire\Embedded\Symbol Legend Images\assignments.json";

        /// <summary>
        /// Assigned at the start of Execute and read by ProcessAssignment, so it refers to the
        /// family being processed at the time.
        /// </summary>
        private FamilyManager _familyManager;
        private Document _doc;

        public bool SaveIfNotModified() => true;

        // ------------------------------------------------------------------ //
        //  JSON schema expected:                                               //
        //  [                                                                   //
        //    {                                                                 //
        //      "filename": "FBIM Alarm Bell.rfa",                             //
        //      "type_name": "Standard",                                        //
        //      "symbol_value": "A",                                            //
        //      "assigned_png": "C:/.../A.png",                                 //
        //      "confidence": "high",                                           //
        //      "reasoning": "...",                                             //
        //      "needs_review": false                                           //
        //    }                                                                 //
        //  ]                                                                   //
        // ------------------------------------------------------------------ //

        public void Execute(Document doc)
        {
            _doc = doc;
            // Project documents return at once, before the JSON is read, because only family
            // documents have a FamilyManager with types to change.
            if (!_doc.IsFamilyDocument) return;

            DesktopLog.Log("Executing FireBIM_Apply_Type_Images...");

            _familyManager = _doc.FamilyManager;

            if (!File.Exists(JsonPath))
            {
                DesktopLog.Log($"JSON file not found: {JsonPath}");
                return;
            }

            // The read sits outside the try block, so an I/O error leaves Execute as an exception,
            // while a parse error is only logged.
            string jsonText = File.ReadAllText(JsonPath);
            List<TypeImageAssignment> assignments;
            try
            {
                assignments = JsonConvert.DeserializeObject<List<TypeImageAssignment>>(jsonText);
            }
            catch (Exception ex)
            {
                DesktopLog.Log($"Failed to parse JSON: {ex.Message}");
                return;
            }

            // A JSON text of "null" deserializes to null and "[]" to an empty list, and both end
            // here.
            if (assignments == null || assignments.Count == 0)
            {
                DesktopLog.Log("No assignments found in JSON.");
                return;
            }

            // An unsaved document has an empty PathName, so fileName is "" and no entry matches.
            // For a document saved as ...\FBIM Alarm Bell.rfa, fileName is "FBIM Alarm Bell.rfa",
            // which matches an entry "fbim alarm bell.RFA" because the comparison ignores case.
            string fileName = Path.GetFileName(_doc.PathName ?? "");
            DesktopLog.Log($"Processing file: {fileName}");

            // filter to entries matching this family
            var matchingEntries = assignments
                .Where(a => string.Equals(a.Filename, fileName, StringComparison.OrdinalIgnoreCase))
                .ToList();

            DesktopLog.Log($"Found {matchingEntries.Count} matching records for: {fileName}");

            if (matchingEntries.Count == 0)
                return;

            // One transaction covers every matching entry, so all image imports and parameter
            // changes are committed together.
            using (Transaction trans = new Transaction(_doc, "FBIM Apply Type Images"))
            {
                trans.Start();
                try
                {
                    foreach (var assignment in matchingEntries)
                    {
                        try
                        {
                            // The inner try/catch lets one bad entry, such as an unreadable PNG,
                            // be logged without stopping the loop or rolling back earlier entries.
                            ProcessAssignment(assignment);
                        }
                        catch (Exception ex)
                        {
                            DesktopLog.Log($"Exception processing type '{assignment.TypeName}': {ex}");
                        }
                    }

                    // The commit happens even when some entries failed, and keeps whatever the
                    // successful entries changed.
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    DesktopLog.Log($"Exception inside transaction: {ex}");
                    trans.RollBack();
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order: empty PNG path, needs_review, unknown type name, missing
        /// Type Image parameter, value already set. Each check logs and returns before anything is
        /// written. It must run inside the transaction that Execute opens, because ImageType.Create
        /// and FamilyManager.Set change the document.
        /// </summary>
        private void ProcessAssignment(TypeImageAssignment assignment)
        {
            if (string.IsNullOrEmpty(assignment.AssignedPng))
            {
                DesktopLog.Log($"Skipping '{assignment.TypeName}': assigned_png is null or empty.");
                return;
            }

            if (assignment.NeedsReview)
            {
                DesktopLog.Log($"Skipping '{assignment.TypeName}': needs_review is true.");
                return;
            }

            DesktopLog.Log($"Processing type: {assignment.TypeName}");

            // --- 1. Find FamilyType ---
            FamilyType targetType = null;
            // The first type whose name matches, ignoring case, is used. Type names later in the
            // list are never considered.
            foreach (FamilyType ft in _familyManager.Types)
            {
                if (string.Equals(ft.Name, assignment.TypeName, StringComparison.OrdinalIgnoreCase))
                {
                    targetType = ft;
                    break;
                }
            }

            if (targetType == null)
            {
                DesktopLog.Log($"Type not found: {assignment.TypeName}");
                return;
            }

            // --- 2. Check / create ImageType ---
            ElementId imageTypeId = FindExistingImageType(assignment.AssignedPng);

            // FindExistingImageType returns InvalidElementId when nothing matches, so that result
            // falls through to an import.
            if (imageTypeId != null && imageTypeId != ElementId.InvalidElementId)
            {
                DesktopLog.Log($"Reusing existing ImageType for: {Path.GetFileName(assignment.AssignedPng)}");
            }
            else
            {
                DesktopLog.Log($"Importing ImageType from: {Path.GetFileName(assignment.AssignedPng)}");
                // The path is stored as given (useRelativePath is false) and the image is imported
                // from it.
                var imgOptions = new ImageTypeOptions(
                    assignment.AssignedPng,
                    false,
                    ImageTypeSource.Import);
                // An exception thrown here for a bad file reaches the per-entry catch in Execute,
                // so only this entry is skipped.
                ImageType imageType = ImageType.Create(_doc, imgOptions);
                imageTypeId = imageType.Id;
            }

            // --- 3. Assign Type Image to the FamilyType ---
            _familyManager.CurrentType = targetType;

            FamilyParameter typeImageParam = _familyManager.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_IMAGE);
            if (typeImageParam == null)
            {
                DesktopLog.Log($"Type Image parameter not found for: {assignment.TypeName}");
                return;
            }

            // An unchanged value is detected and skipped, so running the same JSON again logs
            // "already set" and does not write again.
            ElementId currentImageId = _familyManager.CurrentType.AsElementId(typeImageParam);
            if (currentImageId != null && currentImageId.Equals(imageTypeId))
            {
                DesktopLog.Log($"Type Image already set for: {assignment.TypeName}");
                return;
            }

            _familyManager.Set(typeImageParam, imageTypeId);
            DesktopLog.Log($"Set Type Image for: {assignment.TypeName}");
        }

        /// <summary>
        /// Scans every ImageType in the document and returns the Id of the first one whose Path
        /// equals pngPath, ignoring case. The comparison is a plain string comparison, so
        /// "C:/img/A.png" and "C:\img\A.png" do not match and the second would be imported as a new
        /// ImageType.
        /// </summary>
        private ElementId FindExistingImageType(string pngPath)
        {
            var collector = new FilteredElementCollector(_doc)
                .OfClass(typeof(ImageType));

            foreach (Element el in collector)
            {
                if (!(el is ImageType imgType))
                    continue;

                if (string.Equals(imgType.Path, pngPath, StringComparison.OrdinalIgnoreCase))
                    return imgType.Id;
            }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Maps one JSON object by its snake_case keys. When needs_review is absent it stays false,
        /// so the entry is processed.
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
    }
}
