using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZallaNix.Utilities.ProjectIterator
{
    /// <summary>
    /// Device builder: set solid Generic Form view visibility by mounting type (wall vs ceiling).
    /// Void forms are excluded — only solid forms carry the visibility parameter.
    ///
    /// Parameter: GEOM_VISIBILITY_PARAM (BuiltInParameter). Values:
    ///   57398 = ceiling-mounted visibility
    ///   57390 = wall-mounted visibility
    /// </summary>
    public class FireBIM_Set_Form_Visibility : IProjectIteratorExecutable
    {
        private Document _doc;

        /// <summary>
        /// Files that should never receive a visibility change.
        /// </summary>
        private static readonly HashSet<string> _skipFamilies = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "FBIM Supervisory Switch.rfa"
        };

        /// <summary>
        /// Specific wall-mounted devices that don't follow the standard naming pattern
        /// and need to be forced to wall visibility.
        /// </summary>
        private static readonly HashSet<string> _wallOverrides = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "FBIM Fire Alarm Panel.rfa",
            "FBIM Fire Alarm Annunciator.rfa"
        };

        public bool SaveIfNotModified() => false;

        public void Execute(Document doc)
        {
            _doc = doc;

            // Only process family documents; silent skip for project docs.
            if (!_doc.IsFamilyDocument)
                return;

            DesktopLog.Log("Executing FireBIM_Set_Form_Visibility...");

            // With no saved path the name is empty, matches no list or pattern, and the file is
            // skipped.
            string filename = Path.GetFileName(_doc.PathName ?? "");

            // Check skip list first
            if (_skipFamilies.Contains(filename))
            {
                DesktopLog.Log($"Skipping '{filename}' — excluded from visibility changes.");
                return;
            }

            // Determine wall vs ceiling from filename
            bool isCeiling;
            // Overrides are checked before the name patterns, so these files are wall-mounted
            // whatever their names contain.
            if (_wallOverrides.Contains(filename))
            {
                isCeiling = false; // Wall view
                DesktopLog.Log($"'{filename}' matched wall-mounted override list.");
            }
            else if (filename.IndexOf("(Ceiling)", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                isCeiling = true;
                DesktopLog.Log($"'{filename}' detected as ceiling-mounted from filename.");
            }
            else if (filename.IndexOf("(Wall)", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                isCeiling = false;
                DesktopLog.Log($"'{filename}' detected as wall-mounted from filename.");
            }
            else
            {
                DesktopLog.Log($"WARNING: '{filename}' — cannot determine mounting type from filename. Skipping.");
                return;
            }

            // Collect and split into solid vs void
            var allForms = new FilteredElementCollector(_doc)
                .OfClass(typeof(GenericForm))
                .Cast<GenericForm>()
                .ToList();

            // Void forms are counted only for the log; they are never given a value.
            int voidCount = allForms.Count(f => !f.IsSolid);
            var solidForms = allForms.Where(f => f.IsSolid).ToList();

            if (voidCount > 0)
                DesktopLog.Log($"  {voidCount} void form(s) detected and excluded — void forms do not carry visibility settings.");

            DesktopLog.Log($"  {solidForms.Count} solid form(s) found.");

            // Determine target visibility value
            int visibilityValue = isCeiling ? 57398 : 57390;

            using (Transaction trans = new Transaction(_doc, "Set Form Visibility"))
            {
                trans.Start();

                try
                {
                    foreach (GenericForm form in solidForms)
                    {
                        Parameter param = form.get_Parameter(BuiltInParameter.GEOM_VISIBILITY_PARAM);

                        // Forms whose parameter is missing or read-only are logged and skipped
                        // without failing the transaction.
                        if (param != null && !param.IsReadOnly)
                        {
                            param.Set(visibilityValue);
                            DesktopLog.Log($"  Set visibility on form '{form.Name}' (id {form.Id}).");
                        }
                        else
                        {
                            DesktopLog.Log($"  WARNING: Form '{form.Name}' (id {form.Id}) — visibility parameter not settable, skipping.");
                        }
                    }

                    // Every solid form is overwritten, including ones already holding the target
                    // value.
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    DesktopLog.Log($"Exception inside transaction: {ex}");
                    trans.RollBack();
                }
            }
        }
    }
}
