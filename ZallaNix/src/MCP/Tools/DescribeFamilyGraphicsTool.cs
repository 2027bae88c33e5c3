/*
 * Builds a JSON table of the graphics in a family document in answer to a tool call. ExecuteAsync
 * checks the requested sections first. Then, inside RevitDispatcher.RunAsync, it resolves the
 * family document and its drawing view, writes a header, and calls one collector per requested
 * section. Every collector except Planes passes each element through a shared keep closure, which
 * applies the optional owner-view filter and tags rows with their owner view. Dimensions fills
 * both the dimensions and the alignments lists in one pass. Most Revit property reads are wrapped
 * in try/catch, so a read that throws only leaves that field out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// describe_family_graphics — dump every placed graphic of the loaded family document: reference
    /// planes, detail/3D curves, filled regions, nested instances, aligned & other dimensions, text/labels —
    /// with ids, geometry, parameter bindings, owner view and (optionally) per-detail-level visibility. It is
    /// the *mechanically* readable graphics table next to describe_family: the same things appear as reference
    /// tokens (`id:name`, plane names, `stable:…`) that the annotate ops accept.
    /// </summary>
    internal static class DescribeFamilyGraphicsTool
    {
        /// <summary>
        /// Section names accepted in "include". A missing or empty include array selects all of
        /// them.
        /// </summary>
        private static readonly string[] AllSections = { "planes", "lines", "fills", "instances", "dimensions", "alignments", "text" };

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            args = args ?? new JObject();
            // The case-insensitive set lets "Lines" select the lines section and collapses
            // duplicate entries.
            var include = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var inc = args["include"] as JArray;
            if (inc != null && inc.Count > 0)
            {
                foreach (var s in inc)
                {
                    var name = s?.ToString();
                    // Names are checked before dispatching to Revit, so a bad name throws
                    // InvalidParams without opening the document. A null entry gives a null name,
                    // which matches no section and also throws.
                    if (!AllSections.Contains(name, StringComparer.OrdinalIgnoreCase))
                        throw new McpException(McpException.InvalidParams,
                            $"include '{name}' is not one of {string.Join(", ", AllSections)}.", null);
                    include.Add(name);
                }
            }
            else
            {
                foreach (var s in AllSections) include.Add(s);
            }
            // A missing or null viewId gives null, which turns off owner-view filtering below.
            long? viewIdArg = args.Value<long?>("viewId");
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.ResolveFamilyDocument(uiapp, args, "familyDocument");
                var drawingView = DocumentTarget.FamilyDrawingView(doc);
                var viewFilter = viewIdArg.HasValue ? viewIdArg.Value.MakeElementId() : null;
                // A viewId whose element is missing or is not a View throws, with kind "NotAView"
                // in the error data.
                if (viewFilter != null && !(doc.GetElement(viewFilter) is View))
                    throw new McpException(McpException.InvalidParams,
                        $"viewId {viewIdArg} is not a view in '{doc.Title}'.", new JObject { ["kind"] = "NotAView" });

                // If reading the category throws, familyCategory is written as null instead of
                // aborting the call.
                Category fc = null; try { fc = doc.OwnerFamily?.FamilyCategory; } catch { }
                var output = new JObject
                {
                    ["familyDocument"] = doc.Title,
                    ["ownerFamilyName"] = DocumentTarget.FamilyNameOf(doc),
                    ["familyCategory"] = fc?.Name,
                    ["drawingViewId"] = drawingView?.Id.GetIdValue(),
                    ["drawingViewName"] = drawingView?.Name,
                };
                // The currentType key is left out if reading the family manager throws.
                try { output["currentType"] = doc.FamilyManager.CurrentType?.Name; } catch { }

                // Optional element filter by owner view.
                Func<Element, JObject, bool> keep = (e, row) =>
                {
                    // Elements with no owner view always pass, even when a filter is set. Example:
                    // with filter 500, owner 500 is kept, owner 600 is dropped, and an invalid
                    // owner is kept. The viewId key is written only for owner views other than the
                    // drawing view, so rows drawn in the drawing view carry no viewId.
                    ElementId ov = ElementId.InvalidElementId; try { ov = e.OwnerViewId; } catch { }
                    if (viewFilter != null && ov != ElementId.InvalidElementId && ov != viewFilter) return false;
                    if (ov != ElementId.InvalidElementId && (drawingView == null || ov != drawingView.Id))
                        row["viewId"] = ov.GetIdValue();
                    return true;
                };

                // Reference planes bypass keep, so the viewId filter never removes them.
                if (include.Contains("planes")) output["planes"] = Planes(doc);
                if (include.Contains("lines")) output["lines"] = Lines(doc, keep);
                if (include.Contains("fills")) output["fills"] = Fills(doc, keep);
                if (include.Contains("instances")) output["instances"] = Instances(doc, keep);
                // One call serves both sections. The count of uncounted-category dimensions is
                // reported only when it is above zero.
                if (include.Contains("dimensions") || include.Contains("alignments"))
                {
                    Dimensions(doc, keep, out var dims, out var aligns, out var skipped);
                    if (include.Contains("dimensions")) output["dimensions"] = dims;
                    if (include.Contains("alignments")) output["alignments"] = aligns;
                    if (skipped > 0) output["automaticSketchDimensionsSkipped"] = skipped;
                }
                if (include.Contains("text")) output["text"] = Texts(doc, keep);

                // This hint is added to every response, whichever sections were requested.
                output["referenceTokens"] = "Pass these to annotate ops dimension / alignment: a plane or line id (\"123\"), a line end (\"123:start\" / \"123:end\"), a nested instance's reference (\"123:<name>\" from its references list), a plane name, or the \"stable:…\" token a dimension reports.";
                // The cast makes the lambda's return type JToken to match Task<JToken>.
                return (JToken)output;
            });
        }

        /// <summary>Reference planes → id, name, orientation (vertical/horizontal/angled + normal), span.</summary>
        private static JArray Planes(Document doc)
        {
            var arr = new JArray();
            foreach (var rp in new FilteredElementCollector(doc).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>())
            {
                // Orientation is read from the normal. With a normal of (1,0,0) the plane is
                // "vertical" and reports the bubble end's X. With (0,1,0) it is "horizontal" and
                // reports Y. With a normal of |Z| > 0.999999999 it is "level". Any other normal,
                // e.g. (0.707,0.707,0), is "angled" and the normal is reported.
                XYZ n = rp.Normal;
                XYZ e0 = rp.BubbleEnd, e1 = rp.FreeEnd;
                var r = new JObject
                {
                    ["id"] = rp.Id.GetIdValue(),
                    ["name"] = rp.Name,
                };
                if (Math.Abs(n.Z) < 1e-9 && Math.Abs(n.Y) < 1e-9) { r["orientation"] = "vertical"; r["x"] = McpGeom.Len(e0.X); }
                else if (Math.Abs(n.Z) < 1e-9 && Math.Abs(n.X) < 1e-9) { r["orientation"] = "horizontal"; r["y"] = McpGeom.Len(e0.Y); }
                else { r["orientation"] = Math.Abs(n.Z) > 0.999999999 ? "level" : "angled"; r["normal"] = McpGeom.Direction(n); }
                r["from"] = McpGeom.Point2D(e0);
                r["to"] = McpGeom.Point2D(e1);
                try
                {
                    // The plane's reference setting is read as display text and stored only when
                    // non-empty.
                    var is3D = ((Element)rp).get_Parameter(BuiltInParameter.ELEM_REFERENCE_NAME)?.AsValueString();
                    if (!string.IsNullOrEmpty(is3D)) r["isReference"] = is3D;
                }
                catch { }
                // A missing parameter yields 0, so definesOrigin and pinned appear only when true.
                // Their absence means false or unreadable.
                try { if ((((Element)rp).get_Parameter(BuiltInParameter.DATUM_PLANE_DEFINES_ORIGIN)?.AsInteger() ?? 0) == 1) r["definesOrigin"] = true; } catch { }
                try { if (rp.Pinned) r["pinned"] = true; } catch { }
                arr.Add(r);
            }
            return arr;
        }

        /// <summary>Detail / model lines + arcs + splines → endpoints, kind, line style, pattern flags. 3D lines carry xyz.</summary>
        private static JArray Lines(Document doc, Func<Element, JObject, bool> keep)
        {
            var arr = new JArray();
            foreach (var ce in new FilteredElementCollector(doc).OfClass(typeof(CurveElement)).Cast<CurveElement>())
            {
                // Curves with no category are skipped as well as sketch lines.
                if (ce.Category == null || ce.Category.Id.GetIdValue() == (long)BuiltInCategory.OST_SketchLines) continue; // skip the automatic sketch scaffolding
                Curve c;
                // A curve element whose geometry throws or is null is left out entirely.
                try { c = ce.GeometryCurve; } catch { continue; }
                if (c == null) continue;
                var row = new JObject { ["id"] = ce.Id.GetIdValue() };
                // Because keep runs after the id is set, viewId follows id in the row.
                if (!keep(ce, row)) continue;
                string kind;
                // If the curve element type cannot be read, the .NET type name is used.
                // DetailCurve, the common case, is omitted.
                try { kind = ce.CurveElementType.ToString(); } catch { kind = ce.GetType().Name; }
                if (kind != "DetailCurve") row["kind"] = kind;
                // The shared curve description is flattened into the row rather than nested.
                foreach (var p in FamilyGraphicsShared.Curve(c).Properties()) row[p.Name] = p.Value;
                // The style's category name is preferred, with the graphics style name as the
                // fallback.
                try { if (ce.LineStyle is GraphicsStyle gs) row["lineStyle"] = gs.GraphicsStyleCategory?.Name ?? gs.Name; } catch { }
                FamilyGraphicsShared.AddDetailLevels(ce, row);
                FamilyGraphicsShared.AddAssociations(doc, ce, row);
                arr.Add(row);
            }
            return arr;
        }

        /// <summary>Filled regions → masking flag, fill type, and the boundary as loops of point/curve segments.</summary>
        private static JArray Fills(Document doc, Func<Element, JObject, bool> keep)
        {
            var arr = new JArray();
            foreach (var fr in new FilteredElementCollector(doc).OfClass(typeof(FilledRegion)).Cast<FilledRegion>())
            {
                var row = new JObject { ["id"] = fr.Id.GetIdValue() };
                if (!keep(fr, row)) continue;
                // If IsMasking throws, the region is treated as non-masking and its fill type is
                // still reported.
                bool masking = false; try { masking = fr.IsMasking; } catch { }
                row["masking"] = masking;
                if (!masking) row["fillType"] = FamilyGraphicsShared.TypeName(doc, fr);
                var loops = new JArray();
                try
                {
                    foreach (var cl in fr.GetBoundaries())
                    {
                        var curves = cl.ToList();
                        // An all-line loop is written as the start point of each segment, since a
                        // closed loop's last end repeats the first start. A rectangle gives 4
                        // points. Loops containing arcs or splines keep full segment descriptions.
                        if (curves.All(s => s is Line)) loops.Add(new JObject { ["points"] = new JArray(curves.Select(s => FamilyGraphicsShared.P(s.GetEndPoint(0)))) });
                        else loops.Add(new JObject { ["segments"] = new JArray(curves.Select(s => (JToken)FamilyGraphicsShared.Curve(s))) });
                    }
                }
                catch { }
                // If reading boundaries throws, the loops gathered before the throw are still
                // written, possibly none.
                row["loops"] = loops;
                FamilyGraphicsShared.AddAssociations(doc, fr, row);
                arr.Add(row);
            }
            return arr;
        }

        /// <summary>Nested family instances → symbol family/type, position, rotation, mirrored flag, and the references they offer (host-side anchors for alignments).</summary>
        private static JArray Instances(Document doc, Func<Element, JObject, bool> keep)
        {
            var arr = new JArray();
            foreach (var fi in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                var row = new JObject { ["id"] = fi.Id.GetIdValue() };
                // Family and type are written before keep, so they precede viewId in the row.
                row["family"] = fi.Symbol?.Family?.Name;
                row["type"] = fi.Symbol?.Name;
                row["typeId"] = fi.Symbol?.Id.GetIdValue();
                if (!keep(fi, row)) continue;
                try { row["category"] = fi.Category?.Name; } catch { }
                // Instances without a point location get no location or rotation.
                if (fi.Location is LocationPoint lp)
                {
                    row["location"] = FamilyGraphicsShared.P(lp.Point);
                    // Rotation is omitted when its absolute value is at most 1e-9. Otherwise it is
                    // converted to degrees and rounded to 4 places.
                    try { var rot = lp.Rotation; if (Math.Abs(rot) > 1e-9) row["rotationDegrees"] = Math.Round(ArgParse.Degrees(rot), 4); } catch { }
                }
                try { if (fi.Mirrored) row["mirrored"] = true; } catch { }
                var refs = FamilyRefs.InstanceReferences(fi);
                if (refs.Count > 0)
                    row["references"] = new JArray(refs.Select(r => new JObject
                    {
                        ["ref"] = $"{fi.Id.GetIdValue()}:{r.Name}",
                        ["type"] = r.Type,
                    }));
                FamilyGraphicsShared.AddAssociations(doc, fi, row);
                arr.Add(row);
            }
            return arr;
        }

        /// <summary>Aligned dimensions + other linear/angular dimensions → value (+ per-segment values for chained dims), label, type, references. Automatic sketch dims are counted, not listed.</summary>
        private static void Dimensions(Document doc, Func<Element, JObject, bool> keep, out JArray dims, out JArray aligns, out int helpers)
        {
            dims = new JArray();
            aligns = new JArray();
            helpers = 0;
            foreach (var dim in new FilteredElementCollector(doc).OfClass(typeof(Dimension)).Cast<Dimension>())
            {
                // Spot dimensions are skipped and are not counted.
                if (dim is SpotDimension) continue;
                // A null category gives 0, so that dimension falls into the counted-only group.
                var catId = dim.Category?.Id.GetIdValue() ?? 0;
                bool isAlign = catId == (long)BuiltInCategory.OST_Constraints;
                bool isDim = catId == (long)BuiltInCategory.OST_Dimensions;
                // Counting happens before keep, so the count ignores the viewId filter.
                if (!isAlign && !isDim) { helpers++; continue; } // other dimension categories are counted, not listed

                var row = new JObject { ["id"] = dim.Id.GetIdValue() };
                if (!keep(dim, row)) continue;
                var refs = new JArray();
                // If reading references throws partway through, the references described so far
                // are kept.
                try { foreach (Reference rf in dim.References) refs.Add(FamilyRefs.Describe(doc, rf)); } catch { }

                if (isAlign)
                {
                    row["references"] = refs; // alignments carry no value/label — just the connected graphics
                    aligns.Add(row);
                    continue;
                }

                row["dimensionType"] = FamilyGraphicsShared.TypeName(doc, dim);
                try { row["shape"] = dim.DimensionShape.ToString(); } catch { }
                row["references"] = refs;

                // If NumberOfSegments cannot be read, segs stays 0 and the single-value branch is
                // taken.
                int segs = 0; try { segs = dim.NumberOfSegments; } catch { }
                bool angular = false; try { angular = dim.DimensionShape == DimensionShape.Angular; } catch { }
                // Angular values are radians converted to degrees and rounded to 4 places, so π/2
                // becomes 90. Linear values go through McpGeom.Len.
                JToken Conv(double v) => angular ? (JToken)Math.Round(ArgParse.Degrees(v), 4) : McpGeom.Len(v);
                if (segs > 1) // chained dimension: per-segment breakdown
                {
                    var list = new JArray();
                    foreach (DimensionSegment seg in dim.Segments)
                        list.Add(seg.Value.HasValue ? Conv(seg.Value.Value) : JValue.CreateNull());
                    row[angular ? "segmentValuesDegrees" : "segmentValues"] = list;
                    try { if (dim.AreSegmentsEqual) row["equal"] = true; } catch { }
                }
                else
                {
                    try { if (dim.Value.HasValue) row[angular ? "valueDegrees" : "value"] = Conv(dim.Value.Value); } catch { }
                }
                try { if (!string.IsNullOrEmpty(dim.ValueString)) row["valueString"] = dim.ValueString; } catch { }

                try
                {
                    // Labels are read only for single-segment dimensions, so chained dimensions
                    // never report one.
                    FamilyParameter lbl = segs > 1 ? null : dim.FamilyLabel;
                    if (lbl != null)
                    {
                        row["label"] = lbl.Definition.Name;
                        var f = FamilyManagerCommon.FormulaOf(lbl);
                        if (f != null) row["labelFormula"] = f;
                        row["labelIsInstance"] = lbl.IsInstance;
                    }
                }
                catch { }
                try { if (dim.IsLocked) row["locked"] = true; } catch { }
                try
                {
                    // Origin and direction are written only when the dimension's curve is a Line.
                    // Other curve shapes, and a curve read that throws, add nothing.
                    if (dim.Curve is Line lin)
                    {
                        row["lineOrigin"] = FamilyGraphicsShared.P(lin.Origin);
                        row["lineDirection"] = McpGeom.Direction(lin.Direction);
                    }
                }
                catch { }
                dims.Add(row);
            }
        }

        /// <summary>Text notes + element annotations ("labels") → id, text, position, type, owner view.</summary>
        private static JArray Texts(Document doc, Func<Element, JObject, bool> keep)
        {
            var arr = new JArray();
            IEnumerable<TextElement> texts;
            // If collecting TextElement throws, only TextNote elements are gathered, and labels
            // are absent from the result.
            try { texts = new FilteredElementCollector(doc).OfClass(typeof(TextElement)).Cast<TextElement>().ToList(); }
            catch { texts = new FilteredElementCollector(doc).OfClass(typeof(TextNote)).Cast<TextElement>().ToList(); }
            foreach (var te in texts)
            {
                var row = new JObject
                {
                    ["id"] = te.Id.GetIdValue(),
                    ["kind"] = te is TextNote ? "textNote" : "label",
                };
                if (!keep(te, row)) continue;
                try { row["text"] = te.Text; } catch { }
                try { row["location"] = FamilyGraphicsShared.P(te.Coord); } catch { }
                // The text type name comes from the shared TypeName helper, which the fill and
                // dimension rows also use.
                row["textType"] = FamilyGraphicsShared.TypeName(doc, te);
                FamilyGraphicsShared.AddAssociations(doc, te, row);
                arr.Add(row);
            }
            return arr;
        }
    }
}
