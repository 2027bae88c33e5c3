/*
 * Helpers for the family drawing tools: argument checks, choosing the target document, choosing
 * the creation factory, line-style lookup, Visible-parameter association and point/length parsing.
 * Item runs one item's work and rewraps any failure as an McpException that carries the item's
 * index, so callers can report which entry failed. Resolve refuses to guess a target while a
 * family is open. ResolveLineStyle and AssociateVisible check their input and throw McpException
 * with a "kind" in the error data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    // Shared primitives for the family-geometry vocabulary. Data only; no UI.
    internal static class FamilyDrawingShared
    {
        /// <summary>
        /// A null args object, a missing key, a non-array value and an empty array all give the
        /// same error.
        /// </summary>
        public static JArray RequireItems(JObject args, string key)
        {
            var arr = args?[key] as JArray;
            if (arr == null || arr.Count == 0)
                throw new McpException(ErrorCodes.InvalidParams, key + " is required and must contain at least one entry.");
            return arr;
        }

        // Fail-fast per item, wrapping inside the delegate; the caller rolls back.
        public static T Item<T>(string key, int index, Func<T> f, string undone = "Nothing was created (rolled back).")
        {
            // An McpException keeps its code and gains the index and the undone text, e.g.
            // "shapes[2]: <message> Nothing was created (rolled back)."; any other exception
            // becomes ServerError with kind RevitApiFailed.
            try { return f(); }
            catch (McpException mex)
            {
                // The index is written into the existing error-data object when there is one, so
                // that object itself is changed.
                var context = (mex.ErrorData as JObject) ?? new JObject();
                context[key + "Index"] = index;
                throw new McpException(mex.Code,
                    $"{key}[{index}]: {mex.Message.TrimEnd()} {undone}", context);
            }
            catch (Exception ex)
            {
                throw new McpException(McpErrorCodes.ServerError,
                    $"{key}[{index}]: {ex.Message.TrimEnd()} {undone}",
                    new JObject { ["kind"] = "RevitApiFailed", [key + "Index"] = index });
            }
        }

        public static UIDocument Resolve(UIApplication uiapp, JObject args)
        {
            // A target counts as explicit only when `document` or `familyDocument` is present and
            // is not JSON null.
            bool explicitTarget = args?["document"] != null && args["document"].Type != JTokenType.Null
                               || args?["familyDocument"] != null && args["familyDocument"].Type != JTokenType.Null;
            if (!explicitTarget)
            {
                var others = new List<string>();
                // Without an explicit target, any open family document causes an error that lists
                // the family titles.
                foreach (Document d in uiapp.Application.Documents)
                    if (d != null && d.IsValidObject && d.IsFamilyDocument) others.Add(d.Title);
                if (others.Count > 0)
                    throw new McpException(ErrorCodes.InvalidParams,
                        "A family is open (" + string.Join(", ", others)
                        + "): pass familyDocument to draw in it, or document to draw in a project view.",
                        new JObject { ["kind"] = "DocumentRequired" });
            }
            return DocumentTarget.ResolveAny(uiapp, args);
        }

        /// <summary>
        /// Family documents create through FamilyCreate, all others through Create.
        /// </summary>
        public static Autodesk.Revit.Creation.ItemFactoryBase Factory(Document doc)
            => doc.IsFamilyDocument ? doc.FamilyCreate : doc.Create;

        // Family-document elements take visibility from the Visible parameter;
        // only Yes/No is a visibility.
        public static void AssociateVisible(Document doc, Element e, string familyParameter)
        {
            // A blank name means no association. The checks then run in order: family document,
            // the parameter exists, it is Yes/No, and the element has a Visible parameter.
            if (string.IsNullOrWhiteSpace(familyParameter)) return;
            if (!doc.IsFamilyDocument)
                throw new McpException(ErrorCodes.InvalidParams, "visibleParameter applies only in a family document.",
                    new JObject { ["kind"] = "ArgumentNotApplicable" });
            var fp = FamilyManagerCommon.RequireParameter(doc, familyParameter);
            if (!FamilyGraphicsShared.IsSpec(fp, SpecTypeId.Boolean.YesNo))
                throw new McpException(ErrorCodes.InvalidParams,
                    $"visibleParameter '{familyParameter}' is not a Yes/No parameter.",
                    new JObject { ["kind"] = "WrongParameterType" });
            var vis = e.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM);
            if (vis == null)
                throw new McpException(ErrorCodes.ElementOperationFailed,
                    $"Element {e.Id.GetIdValue()} has no Visible parameter.",
                    new JObject { ["kind"] = "NoVisibleParameter" });
            doc.FamilyManager.AssociateElementParameterToFamilyParameter(vis, fp);
        }

        public static ElementId ResolveLineStyle(Document doc, string style, ICollection<ElementId> valid)
        {
            if (string.IsNullOrWhiteSpace(style)) return null;
            // A numeric string counts as an id only if that id is among the valid ones; otherwise
            // it is matched as a name.
            if (long.TryParse(style, out var n) && valid.Contains(n.MakeElementId())) return n.MakeElementId();
            string Name(ElementId id) => doc.GetElement(id) is GraphicsStyle g ? g.GraphicsStyleCategory?.Name ?? g.Name : null;
            foreach (var id in valid)
                if (string.Equals(StripBrackets(Name(id)), StripBrackets(style), StringComparison.OrdinalIgnoreCase)) return id;
            // The error lists the available style names in sorted order, skipping ids that have no
            // name.
            throw new McpException(ErrorCodes.InvalidParams,
                "lineStyle '" + style + "' is not a line style available here. Available: "
                + string.Join(", ", valid.Select(Name).Where(s => s != null).OrderBy(s => s)) + ".",
                new JObject { ["kind"] = "LineStyleNotFound" });
        }

        /// <summary>
        /// Returns true only when the reference's stable form differs from both end-point
        /// references, i.e. it points at the curve rather than an end; any exception returns false.
        /// </summary>
        public static bool IsWholeLine(Document doc, CurveElement ce, Reference r)
        {
            try
            {
                var stable = r.ConvertToStableRepresentation(doc);
                var c = ce.GeometryCurve;
                return stable != c.GetEndPointReference(0)?.ConvertToStableRepresentation(doc)
                    && stable != c.GetEndPointReference(1)?.ConvertToStableRepresentation(doc);
            }
            catch { return false; }
        }

        public static XYZ Pt(JToken tok, string name) => ArgParse.ReadPoint(tok as JObject, name, required: true);
        public static XYZ Dir(JToken tok, string name) => ArgParse.ReadVector(tok as JObject, name, required: true);
        public static double Positive(JObject o, string key, string name)
        {
            var d = McpUnits.ReadLength(o[key], name + "." + key)
                ?? throw new McpException(ErrorCodes.InvalidParams, name + "." + key + " is required.");
            // Written as !(d > 1e-9) so that NaN is rejected too, not just zero and negative
            // values.
            if (!(d > 1e-9)) throw new McpException(ErrorCodes.InvalidParams, name + "." + key + " must be greater than 0.");
            return d;
        }
        public static double? Len(JObject o, string key, string name = null) => McpUnits.ReadLength(o[key], name ?? key);

        // Two half-arcs: the fallback when a single full-circle arc is rejected.
        public static List<Curve> Circle(XYZ c, double r) => new List<Curve>
        {
            Arc.Create(c, r, 0, Math.PI, XYZ.BasisX, XYZ.BasisY),
            Arc.Create(c, r, Math.PI, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY)
        };

        // Shape success result: the generic creators drawing shapes share.
        public static JObject Result(Document doc, View view) => new JObject
        {
            ["document"] = doc.Title,
            ["isFamilyDocument"] = doc.IsFamilyDocument,
            ["viewId"] = view?.Id.GetIdValue(),
            ["viewName"] = view?.Name
        };

        /// <summary>
        /// Null becomes "", and "&lt;Lines&gt;" becomes "Lines"; all leading '&lt;' and trailing
        /// '&gt;' characters are removed.
        /// </summary>
        internal static string StripBrackets(string s) => (s ?? "").Trim().TrimStart('<').TrimEnd('>').Trim();
    }
}
