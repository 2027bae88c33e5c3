/*
 * Gathers a family document's 2D graphics, keeps those visible in the current family type, and
 * unions their plan extents into a flat box that Extents2D turns into JSON. GraphicElements feeds
 * VisibleExtents, which filters each element through IsVisible and records the visible ids.
 * Connection families are recognised by loose name matching through Norm against two name lists.
 * Smaller helpers format lengths and points, look up family parameters by candidate names, and
 * turn a string-or-array argument into a list. FailureCollector is attached to a transaction so
 * that warnings are recorded and deleted while any error rolls the transaction back.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using StringComparison = System.StringComparison;
using Math = System.Math;

namespace ZallaNix.MCP.Tools
{
    /// <summary>Shared helpers for the graphic-family tools.</summary>
    internal static class GraphicFamilyShared
    {
        internal const string NewName = "DME_New";

        internal static readonly string[] ExistingNames = { "DME_Existing", "Existing" };

        internal static readonly string[] StandardLineTypes =
        {
            "Light Solid", "Light Dashed", "Medium Solid", "Medium Dashed"
        };

        internal static string LenText(double internalFeet)
        {
            // Invariant formatting keeps a period as the decimal separator whatever the thread
            // culture is.
            return System.FormattableString.Invariant($"{McpGeom.Len(internalFeet)} {McpUnits.LengthSymbol}");
        }

        internal static string XyText(XYZ p)
        {
            return System.FormattableString.Invariant($"({McpGeom.Len(p.X)}, {McpGeom.Len(p.Y)})");
        }

        /// <summary>Loose-name normalization: letters and digits only, lower case.</summary>
        internal static string Norm(string s)
        {
            // Null becomes empty, and e.g. "Top Lugs-2" becomes "toplugs2", so spacing,
            // punctuation and case differences do not block a match.
            return new string((s ?? "").Where(char.IsLetterOrDigit)
                                       .Select(char.ToLowerInvariant)
                                       .ToArray());
        }

        /// <summary>
        /// Returns the first name in order that resolves to a parameter; a lookup that throws is
        /// treated like a missing name, and null means none matched.
        /// </summary>
        internal static FamilyParameter FindYesNo(FamilyManager fm, IEnumerable<string> names)
        {
            foreach (string n in names)
            {
                FamilyParameter fp = null;
                try { fp = fm.get_Parameter(n); } catch { }
                if (fp != null)
                    return fp;
            }
            return null;
        }

        internal static bool IsYesNo(FamilyParameter fp)
        {
            try
            {
                // Compares the parameter's spec type id with Boolean.YesNo through
                // McpTypeIds.Same.
                return McpTypeIds.Same(fp.Definition.GetDataType(), SpecTypeId.Boolean.YesNo);
            }
            catch
            {
                return false;   // definition unavailable: treat as not Yes/No
            }
        }

        internal static bool IsConnectionFamily(string familyName)
        {
            string n = Norm(familyName);
            // An empty normalized name would match any entry that also normalizes to empty, so
            // blank names are rejected up front.
            if (n.Length == 0) return false;
            // Both the known names and this module's own connection family names are normalized on
            // each comparison, so the match ignores case and punctuation.
            return CheckGraphicFamilyTool.AllConnectionFamilyNames.Concat(OurConnectionFamilies()).Any(c => Norm(c) == n);
        }

        internal static string[] OurConnectionFamilies()
        {
            return new[] { OneLineDiagram.ConnectionFamily,
                           OneLineDiagram.ConnectionFamilyBranchCircuit,
                           OneLineDiagram.ConnectionFamilyTopLugs,
                           OneLineDiagram.ConnectionFamilyBottomLugs };
        }

        /// <summary>All loaded connection-family instances (any type).</summary>
        internal static List<FamilyInstance> ConnectionPoints(Document doc)
        {
            // Instances with a null symbol or family pass a null name, which IsConnectionFamily
            // rejects.
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_DetailComponents)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(fi => IsConnectionFamily(fi.Symbol?.Family?.Name))
                .ToList();
        }

        /// <summary>Detail and symbolic lines + filled regions + non-connection detail
        /// component instances: the graphics that define the family's 2D footprint.</summary>
        internal static List<Element> GraphicElements(Document doc)
        {
            var list = new List<Element>();
            foreach (CurveElement ce in new FilteredElementCollector(doc)
                                             .OfClass(typeof(CurveElement)).Cast<CurveElement>())
            {
                // Each curve is checked inside a try, so an element whose properties throw is
                // skipped instead of aborting the scan.
                try
                {
                    // Uncategorized curves are skipped too.
                    if (ce.Category == null || ce.Category.Id.GetIdValue() == (long)BuiltInCategory.OST_SketchLines)
                        continue;   // sketch rectangles / temp geometry are not designed graphics
                    // Only detail and symbolic curves count; every other curve element type is
                    // dropped.
                    if (ce.CurveElementType != CurveElementType.DetailCurve &&
                        ce.CurveElementType != CurveElementType.SymbolicCurve)
                        continue;
                    // Lines on invisible line styles are not designed graphics.
                    string styleCat = (ce.LineStyle as GraphicsStyle)?.GraphicsStyleCategory?.Name ?? "";
                    // This is a case-insensitive substring test on the style category name; a
                    // curve with no readable style gives "" and is kept.
                    if (styleCat.IndexOf("Invisible", StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;
                    list.Add(ce);
                }
                catch
                {
                }
            }
            // Filled regions are added without filtering, after the curves and before the
            // non-connection detail components.
            list.AddRange(new FilteredElementCollector(doc).OfClass(typeof(FilledRegion)).ToElements());
            list.AddRange(new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_DetailComponents)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(fi => !IsConnectionFamily(fi.Symbol?.Family?.Name)));
            return list;
        }

        /// <summary>Visibility from the family parameter bound to the element;
        /// elements with no visibility binding are treated as visible.</summary>
        internal static bool IsVisible(Document doc, Element e)
        {
            Parameter visP = null;
            try { visP = e.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM); } catch { }
            // An element without a visibility parameter counts as visible.
            if (visP == null)
                return true;
            try
            {
                FamilyManager fm = doc.FamilyManager;
                // When Visible is tied to a family parameter, the current type's value decides and
                // takes precedence over the element's own stored value.
                FamilyParameter bound = fm.GetAssociatedFamilyParameter(visP);
                FamilyType ct = fm.CurrentType;
                if (bound != null && ct != null && ct.HasValue(bound))
                    return ct.AsInteger(bound) == 1;   // 1 = visible in this type
            }
            catch
            {
            }
            // Fallback to the element's own value, where 1 means visible; a read failure counts as
            // visible.
            try { return visP.AsInteger() == 1; }
            catch { return true; }
        }

        /// <summary>Plan union of the visible graphic elements' extents, with their ids;
        /// null when none of them has a bounding box.</summary>
        internal static BoundingBoxXYZ VisibleExtents(Document doc, View view, out List<long> visibleIds)
        {
            visibleIds = new List<long>();
            XYZ min = null, max = null;
            foreach (Element e in GraphicElements(doc))
            {
                if (!IsVisible(doc, e))
                    continue;
                // The id is recorded before the bounding-box check, so visibleIds can include
                // elements that add nothing to the extents.
                visibleIds.Add(e.Id.GetIdValue());
                BoundingBoxXYZ bb = null;
                // The view-specific box is tried first, and the model box is used when the view is
                // null or gives none.
                try { bb = (view != null ? e.get_BoundingBox(view) : null) ?? e.get_BoundingBox(null); }
                catch { }
                if (bb == null)
                    continue;
                // Only X and Y are unioned; e.g. boxes (0,0)-(1,2) and (-1,1)-(3,1.5) give min
                // (-1,0) and max (3,2).
                min = min == null ? bb.Min : new XYZ(Math.Min(min.X, bb.Min.X), Math.Min(min.Y, bb.Min.Y), 0);
                max = max == null ? bb.Max : new XYZ(Math.Max(max.X, bb.Max.X), Math.Max(max.Y, bb.Max.Y), 0);
            }
            // The first box's corners were kept with their Z, so both corners are rebuilt here
            // with Z forced to 0.
            return min == null ? null : new BoundingBoxXYZ { Min = new XYZ(min.X, min.Y, 0), Max = new XYZ(max.X, max.Y, 0) };
        }

        internal static JObject Extents2D(BoundingBoxXYZ bb)
        {
            // A null box gives null, which matches VisibleExtents returning null when no element
            // had a box.
            return bb == null ? null : new JObject
            {
                ["min"] = McpGeom.Point2D(bb.Min),
                ["max"] = McpGeom.Point2D(bb.Max)
            };
        }

        /// <summary>family_name-or-array argument to List (argument name in error messages).</summary>
        internal static List<string> StringList(JToken tok, string argName)
        {
            // A missing argument or a JSON null gives null, not an empty list.
            if (tok == null || tok.Type == JTokenType.Null)
                return null;
            // A single string is wrapped as is, without the trimming and blank removal that array
            // entries get.
            if (tok.Type == JTokenType.String)
                return new List<string> { (string)tok };
            if (tok.Type != JTokenType.Array)
                throw new McpException(McpErrorCodes.InvalidParams, argName + " must be an array of strings.", null);
            // Array entries are trimmed and blanks dropped; e.g. ["A ", "", null] gives ["A"].
            return tok.Select(t => ((string)t ?? "").Trim()).Where(s => s.Length > 0).ToList();
        }
    }

    /// <summary>Collects warning-severity failures and deletes them so they do not
    /// escalate; errors roll back.</summary>
    internal sealed class FailureCollector : IFailuresPreprocessor
    {
        /// <summary>
        /// Entries accumulate over every PreprocessFailures call, so a collector reused across
        /// transactions keeps earlier messages.
        /// </summary>
        public readonly List<string> Errors = new List<string>();
        public readonly List<string> Warnings = new List<string>();

        public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
        {
            bool hasError = false;
            foreach (FailureMessageAccessor f in fa.GetFailureMessages())
            {
                string text;
                // A failure whose description cannot be read is still recorded, under placeholder
                // text.
                try { text = f.GetDescriptionText(); } catch { text = "(no description)"; }
                // Anything not of Warning severity counts as an error and is kept rather than
                // deleted.
                if (f.GetSeverity() == FailureSeverity.Warning)
                {
                    Warnings.Add(text);
                    try { fa.DeleteWarning(f); } catch { }
                }
                else
                {
                    Errors.Add(text);
                    hasError = true;
                }
            }
            // A single error rolls back the whole transaction; otherwise processing continues with
            // the warnings already removed.
            return hasError ? FailureProcessingResult.ProceedWithRollBack
                            : FailureProcessingResult.Continue;
        }

        /// <summary>
        /// Call this before committing t so the preprocessor sees that transaction's failures.
        /// </summary>
        public void Attach(Transaction t)
        {
            FailureHandlingOptions o = t.GetFailureHandlingOptions();
            o.SetFailuresPreprocessor(this);
            // Failures are cleared after a rollback, so they are not reported again once the
            // transaction has been undone.
            o.SetClearAfterRollback(true);
            // Writes the changed options back to the transaction.
            t.SetFailureHandlingOptions(o);
        }
    }
}
