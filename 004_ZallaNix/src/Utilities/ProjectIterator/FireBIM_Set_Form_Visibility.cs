/*
 * Writes one of two fixed visibility values to every solid generic form in a family document. The
 * value depends on whether the family's file name marks it as ceiling or wall mounted. Execute
 * first rejects names in _skipFamilies. It then classifies by _wallOverrides, then by "(Ceiling)",
 * then by "(Wall)", and returns when none of these applies. Solid forms are collected, void forms
 * are counted and logged, and each settable visibility parameter is written in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.ProjectIterator;

namespace ZallaNix.Utilities.ProjectIterator
{
    public class FireBIM_Set_Form_Visibility : IProjectIteratorExecutable
    {
        // Families explicitly excluded from visibility changes regardless of filename convention.
        private static readonly HashSet<string> _skipFamilies = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "FBIM Supervisory Switch.rfa",
        };

        // Wall-mounted filenames that do not follow the (Wall) convention.
        private static readonly HashSet<string> _wallOverrides = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "FBIM Fire Alarm Panel.rfa",
            "FBIM Fire Alarm Annunciator.rfa",
        };

        private Document _doc;

        public bool SaveIfNotModified() => false;

        public void Execute(Document doc)
        {
            _doc = doc;
            if (!_doc.IsFamilyDocument) return;

            DesktopLog.Log("Executing FireBIM_Set_Form_Visibility...");

            // An unsaved document yields "", which matches neither set nor either marker, so it
            // ends in the "cannot determine" skip.
            string fileName = System.IO.Path.GetFileName(_doc.PathName ?? "");

            if (_skipFamilies.Contains(fileName))
            {
                DesktopLog.Log($"Skipping '{fileName}' — excluded from visibility changes.");
                return;
            }

            // Determine whether this is a ceiling or wall device from the filename.
            bool isCeilingDevice;
            // "(Ceiling)" is tested before "(Wall)", so a name containing both counts as ceiling.
            // For example, "FBIM Smoke Detector (Ceiling).rfa" gives isCeilingDevice = true, and
            // "FBIM Horn (Wall).rfa" gives false.
            if (_wallOverrides.Contains(fileName))
            {
                isCeilingDevice = false;
                DesktopLog.Log($"'{fileName}' matched wall-mounted override list.");
            }
            else if (fileName.IndexOf("(Ceiling)", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                isCeilingDevice = true;
                DesktopLog.Log($"'{fileName}' detected as ceiling-mounted from filename.");
            }
            else if (fileName.IndexOf("(Wall)", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                isCeilingDevice = false;
                DesktopLog.Log($"'{fileName}' detected as wall-mounted from filename.");
            }
            else
            {
                DesktopLog.Log($"WARNING: '{fileName}' — cannot determine mounting type from filename. Skipping.");
                return;
            }

            List<GenericForm> forms = new FilteredElementCollector(_doc)
                .OfClass(typeof(GenericForm))
                .Cast<GenericForm>()
                .ToList();

            // Void forms do not carry visibility settings — log and exclude them.
            int voidCount = forms.Count(f => !f.IsSolid);
            List<GenericForm> solidForms = forms.Where(f => f.IsSolid).ToList();

            if (voidCount > 0)
                DesktopLog.Log($"  {voidCount} void form(s) detected and excluded — void forms do not carry visibility settings.");

            DesktopLog.Log($"  {solidForms.Count} solid form(s) found.");

            // Every solid form in the family receives the same value: 57398 for ceiling devices
            // and 57390 for wall devices.
            int visValue = isCeilingDevice ? 57398 : 57390;

            using (Transaction trans = new Transaction(_doc, "Set Form Visibility"))
            {
                trans.Start();
                try
                {
                    foreach (GenericForm form in solidForms)
                    {
                        Parameter p = form.get_Parameter(BuiltInParameter.GENERIC_FORM_VISIBILITY_SET);
                        // A form without the parameter, or with it read-only, is logged and
                        // skipped. The other forms are still written.
                        if (p != null && !p.IsReadOnly)
                        {
                            p.Set(visValue);
                            DesktopLog.Log($"  Set visibility on form '{form.Name}' (id {form.Id}).");
                        }
                        else
                        {
                            DesktopLog.Log($"  WARNING: Form '{form.Name}' (id {form.Id}) — visibility parameter not settable, skipping.");
                        }
                    }

                    // The commit happens even when no solid forms exist or every form was skipped.
                    // In that case nothing in the document changes.
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    DesktopLog.Log($"Exception inside transaction: {ex}");
                    // Rolling back undoes every form already set in this run, so an exception
                    // leaves no partial changes.
                    trans.RollBack();
                }
            }
        }
    }
}
