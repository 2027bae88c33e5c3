/*
 * Creates a batch of reference planes in one view within a single write transaction and returns
 * each plane's id, name and ends. Each entry chooses exactly one form: `x` for a vertical plane,
 * `y` for a horizontal one, or explicit `from` and `to` points. The x and y forms span a default
 * range taken from the extent of the existing reference planes, unless rangeFrom or rangeTo
 * override it. The default range is computed once, before the transaction opens. An optional name,
 * Is Reference label and defines-origin flag are applied to each new plane. The label-to-integer
 * table for Is Reference is built once, on the first entry that asks for it, and then reused for
 * the rest of the batch.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// create_reference_plane. Pass x (vertical plane at that x, spanning the range
    /// of the existing reference planes), y (horizontal plane at that y), or
    /// from + to.
    /// </summary>
    internal static class CreateReferencePlaneTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            var items = FamilyDrawingShared.RequireItems(args, "planes");
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var ui = FamilyDrawingShared.Resolve(uiapp, args);
                var doc = ui.Document;
                var view = AnnotationShared.ResolveView(ui, args.Value<long?>("viewId"));
                var (lo, hi) = DefaultRange(doc);
                var result = FamilyDrawingShared.Result(doc, view);

                return McpWriteScope.Write(uiapp, doc, "Create reference planes", () =>
                {
                    var created = new JArray();
                    // Starts out null, so the Is Reference values are probed only if some entry
                    // actually sets isReference.
                    System.Collections.Generic.Dictionary<string, int> isRefValues = null;
                    for (var c = 0; c < items.Count; c++)
                    {
                        var index = c;
                        created.Add(FamilyDrawingShared.Item("planes", index, () =>
                        {
                            if (!(items[index] is JObject o))
                                throw new McpException(McpErrorCodes.InvalidParams, "must be an object.", null);
                            var x = FamilyDrawingShared.Len(o, "x");
                            var y = FamilyDrawingShared.Len(o, "y");
                            // `from` and `to` count together as one choice, so an entry must give
                            // exactly one of x, y or the point pair.
                            if ((x != null ? 1 : 0) + (y != null ? 1 : 0) + (o["from"] != null || o["to"] != null ? 1 : 0) != 1)
                                throw new McpException(McpErrorCodes.InvalidParams,
                                    "pass exactly one of `x` (a vertical plane at that x), `y` (a horizontal plane at that y), or `from` + `to`.", null);
                            // Each end of the range can be overridden on its own, and the other
                            // end keeps the default.
                            var rangeFrom = FamilyDrawingShared.Len(o, "rangeFrom") ?? lo;
                            var rangeTo = FamilyDrawingShared.Len(o, "rangeTo") ?? hi;
                            XYZ from, to;
                            if (x != null)
                            {
                                // A vertical plane at x runs along Y from rangeFrom to rangeTo, at
                                // z = 0.
                                from = new XYZ(x.Value, rangeFrom, 0);
                                to = new XYZ(x.Value, rangeTo, 0);
                            }
                            else if (y != null)
                            {
                                from = new XYZ(rangeFrom, y.Value, 0);
                                to = new XYZ(rangeTo, y.Value, 0);
                            }
                            else
                            {
                                from = FamilyDrawingShared.Pt(o["from"], "from");
                                to = FamilyDrawingShared.Pt(o["to"], "to");
                            }
                            if (from.IsAlmostEqualTo(to))
                                throw new McpException(McpErrorCodes.InvalidParams,
                                    "the plane's two ends coincide.", null);
                            // With Z as the third vector, the plane contains the from–to line and
                            // the vertical direction.
                            var rp = FamilyDrawingShared.Factory(doc).NewReferencePlane(from, to, XYZ.BasisZ, view);
                            var name = o.Value<string>("name");
                            if (!string.IsNullOrWhiteSpace(name)) rp.Name = name;
                            var isRef = o.Value<string>("isReference");
                            if (!string.IsNullOrWhiteSpace(isRef)) SetIsReference(rp, isRef, ref isRefValues);
                            if (o.Value<bool?>("definesOrigin") is bool def)
                                rp.get_Parameter(BuiltInParameter.DATUM_PLANE_DEFINES_ORIGIN)?.Set(def ? 1 : 0);
                            var e = new JObject
                            {
                                ["id"] = (JToken)rp.Id.GetIdValue(),
                                ["name"] = rp.Name,
                                ["from"] = (JToken)FamilyGraphicsShared.P(from),
                                ["to"] = (JToken)FamilyGraphicsShared.P(to)
                            };
                            // The label is read only for reporting, so a failure to read it does
                            // not undo the plane.
                            try { e["isReference"] = rp.get_Parameter(BuiltInParameter.ELEM_REFERENCE_NAME)?.AsValueString(); } catch { }
                            return e;
                        }, "Nothing was created (rolled back)."));
                    }
                    result["planes"] = created;
                    result["note"] = "Each id (or name) is a reference token for annotate ops dimension / alignment.";
                    return result;
                });
            });
        }

        /// <summary>The extent of the existing reference planes — the default range for a new plane.</summary>
        private static (double lo, double hi) DefaultRange(Document doc)
        {
            // Starting from the extreme values lets the first plane's ends set both bounds.
            double lo = double.MaxValue;
            double hi = double.MinValue;
            foreach (var rp in new FilteredElementCollector(doc).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>())
            {
                foreach (var p in new[] { rp.BubbleEnd, rp.FreeEnd })
                {
                    // X and Y are pooled into one range; for example, ends (−2, 0) and (3, 5) give
                    // lo = −2 and hi = 5.
                    lo = System.Math.Min(lo, System.Math.Min(p.X, p.Y));
                    hi = System.Math.Max(hi, System.Math.Max(p.X, p.Y));
                }
            }
            // With no planes, lo stays at MaxValue, and with a single value lo equals hi; both
            // cases fall back to the range −1 to 1.
            return lo < hi ? (lo, hi) : (-1, 1);
        }

        /// <summary>Set the plane's Is Reference by the label Revit shows for it.</summary>
        private static void SetIsReference(ReferencePlane rp, string want,
            ref System.Collections.Generic.Dictionary<string, int> values)
        {
            var p = rp.get_Parameter(BuiltInParameter.ELEM_REFERENCE_NAME);
            if (p == null)
                throw new McpException(McpErrorCodes.StateConflict,
                    "This plane has no Is Reference parameter.", new JObject { ["kind"] = "NoIsReference" });
            // Builds the table by setting the parameter to each integer from 0 to 20 and recording
            // the label Revit shows. Values that Set rejects or that throw are skipped, and the
            // first integer wins when two normalized labels coincide.
            if (values == null)
            {
                var keep = p.AsInteger();
                values = new System.Collections.Generic.Dictionary<string, int>();
                for (var c = 0; c <= 20; c++)
                {
                    try { if (!p.Set(c)) continue; } catch { continue; }
                    var label = p.AsValueString();
                    if (!string.IsNullOrEmpty(label) && !values.ContainsKey(LabelKey(label))) values[LabelKey(label)] = c;
                }
                // Restores the plane's original value after probing, so only the requested value
                // below takes effect.
                p.Set(keep);
            }
            if (!values.TryGetValue(LabelKey(want), out var v))
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"isReference '{want}' is not a value Revit offers. Use one of the labels describe_family_graphics reports, e.g. \"Not a Reference\", \"Weak Reference\", \"Strong Reference\", \"Left\", \"Center (Left/Right)\", \"Right\", \"Top\", \"Bottom\".",
                    new JObject { ["kind"] = "BadIsReference" });
            p.Set(v);
        }

        /// <summary>
        /// Normalizes a label to lowercase letters and digits only; for example, "Center
        /// (Left/Right)" becomes "centerleftright". Null gives an empty key.
        /// </summary>
        internal static string LabelKey(string s) => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    }
}
