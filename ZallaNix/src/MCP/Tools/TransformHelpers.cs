using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Shared plumbing for the spatial transform tools: resolving multiple ElementIds, rotating
    /// an element in place, pairing copied/mirrored elements back to their sources, and
    /// extracting a point or curve from a generic element.
    /// </summary>
    internal static class TransformHelpers
    {
        /// <summary>
        /// True when the element is placed by a LocationCurve (walls, ducts, pipes, conduits)
        /// rather than by a LocationPoint.
        /// </summary>
        public static bool IsCurveDriven(Element e)
        {
            // A deleted or stale element reports false instead of throwing, so callers can treat
            // it as point-driven or skip it.
            if (e == null || !e.IsValidObject) return false;
            // Reading Location can throw on some element kinds; that is treated as not
            // curve-driven.
            try { return e.Location is LocationCurve; } catch { return false; }
        }

        /// <summary>
        /// Splits <paramref name="requested"/> (deduplicated, first occurrence kept) into elements
        /// that resolve to a live element in <paramref name="doc"/> and the ids that do not.
        /// </summary>
        public static void SplitFoundNotFound(Document doc, List<long> requested, out List<ElementId> found, out List<long> notFound)
        {
            found = new List<ElementId>();
            notFound = new List<long>();
            HashSet<long> seen = new HashSet<long>();
            foreach (long id in requested)
            {
                // Only the first occurrence of a duplicate id is considered, so a repeated id is
                // neither transformed twice nor reported twice as missing.
                if (!seen.Add(id)) continue;
                // An id that resolves to no element goes to notFound with its original long value,
                // so the caller can echo it back unchanged.
                if (doc.GetElement(id.MakeElementId()) != null) found.Add(id.MakeElementId());
                else notFound.Add(id);
            }
        }

        public static JObject Pt(XYZ p) { return McpGeom.Point(p); }

        public static JObject AngleJson(double radians, XYZ pivot, XYZ axisDir)
        {
            return new JObject
            {
                ["radians"] = radians,
                ["degrees"] = ArgParse.Degrees(radians),
                ["pivot"] = Pt(pivot),
                ["axisDirection"] = McpGeom.Direction(axisDir),
            };
        }

        /// <summary>
        /// The element's "pivot" for rotation/placement purposes: its LocationPoint for most
        /// components/annotations, or the midpoint of its LocationCurve's curve for curve-driven
        /// elements (walls, ducts). Falls back to the bounding-box center when there is neither.
        /// </summary>
        public static XYZ PivotOf(Element e)
        {
            if (e == null || !e.IsValidObject) return null;
            try
            {
                switch (e.Location)
                {
                    case LocationPoint lp:
                        return lp.Point;
                    case LocationCurve lc:
                        // The normalized parameter 0.5 is the curve's midpoint whatever its
                        // length; for a line from (0,0,0) to (10,0,0) it gives (5,0,0).
                        return lc.Curve?.Evaluate(0.5, normalized: true);
                }
            }
            catch { }
            // Reached when there is no location or reading it threw; the bounding box in model
            // coordinates (null view) stands in for a pivot.
            try
            {
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                // Box center, e.g. Min (0,0,0) and Max (2,4,6) give (1,2,3).
                if (bb != null) return (bb.Min + bb.Max) * 0.5;
            }
            catch { }
            return null;
        }

        /// <summary>The element's own location point only (null for curve-driven elements without one), used when measuring post-rotation placement.</summary>
        public static XYZ PointLocationOf(Element e)
        {
            if (e == null || !e.IsValidObject) return null;
            try { return (e.Location as LocationPoint)?.Point; } catch { return null; }
        }

        /// <summary>
        /// How a <see cref="FamilyInstance"/> is attached to its host: <see cref="IsHosted"/> for
        /// any host, <see cref="IsFaceHosted"/> when it is placed on a host face, and
        /// <see cref="FaceNormal"/>, the instance's unit Z axis taken as that face's normal.
        /// Each part is resolved in its own try, so an unresolvable host leaves its fields unset
        /// rather than making the element untransformable.
        /// </summary>
        internal sealed class HostBinding
        {
            public bool IsHosted;
            public bool IsFaceHosted;
            public XYZ FaceNormal;
            public long? HostId;
            public long? HostLinkInstanceId;
            public long? HostLinkedElementId;

            /// <summary>True when there is an actual face to project onto; false when hosted but nothing to project onto.</summary>
            public bool Constrains => IsFaceHosted && FaceNormal != null;
        }

        public static HostBinding HostBindingOf(Element e)
        {
            HostBinding b = new HostBinding();
            // A non-FamilyInstance or invalid element comes back with every field unset, so
            // Constrains is false and nothing is projected.
            if (!(e is FamilyInstance fi) || !e.IsValidObject) return b;

            Element host = null;
            // An element can have a host without a host face, so host and face are probed
            // separately.
            try { host = fi.Host; } catch { } // Revit throws on an unresolved detached host; that must not stop the transform.
            if (host != null)
            {
                b.IsHosted = true;
                b.HostId = host.Id.GetIdValue();
            }

            Reference hostRef = null;
            try { hostRef = fi.HostFace; } catch { }
            // Without a face reference the element counts as hosted but not face-hosted, so moves
            // are not projected.
            if (hostRef == null) return b;
            // A face reference implies hosting even when Host itself could not be read.
            b.IsHosted = true;
            b.IsFaceHosted = true;

            try
            {
                ElementId linked = hostRef.LinkedElementId;
                if (linked != null && linked != ElementId.InvalidElementId)
                {
                    b.HostLinkedElementId = linked.GetIdValue();
                    // With a linked element on the face reference, hostRef.ElementId is the
                    // link instance.
                    if (hostRef.ElementId != null && hostRef.ElementId != ElementId.InvalidElementId)
                        b.HostLinkInstanceId = hostRef.ElementId.GetIdValue();
                }
            }
            catch { }

            try
            {
                // The instance's Z axis stands in for the host face normal.
                XYZ nrm = fi.GetTotalTransform()?.BasisZ;
                // A near-zero basis vector is left unset rather than normalized, which keeps
                // Constrains false instead of projecting onto a meaningless direction.
                if (nrm != null && nrm.GetLength() > 1e-9) b.FaceNormal = nrm.Normalize();
            }
            catch { }
            return b;
        }

        /// <summary>
        /// Removes from a translation its component along the host face normal, the part that
        /// would move a face-hosted element off its face; <paramref name="offHost"/> receives
        /// that component.
        /// </summary>
        public static XYZ ProjectOntoHostPlane(XYZ translation, XYZ normal, out double offHost)
        {
            // Assumes normal is a unit vector; otherwise offHost and the removed part are scaled
            // by its length.
            offHost = translation.DotProduct(normal);
            // With normal (0,0,1) and translation (3,4,5), offHost is 5 and the result is (3,4,0).
            return translation - normal * offHost;
        }

        public static JObject HostJson(HostBinding b)
        {
            // FaceNormal may be null here; Direction receives it unchanged.
            JObject o = new JObject { ["hostFaceNormal"] = McpGeom.Direction(b.FaceNormal) };
            if (b.HostId.HasValue) o["hostId"] = b.HostId.Value;
            if (b.HostLinkInstanceId.HasValue) o["hostLinkInstanceId"] = b.HostLinkInstanceId.Value;
            if (b.HostLinkedElementId.HasValue) o["hostLinkedElementId"] = b.HostLinkedElementId.Value;
            return o;
        }

        /// <summary>
        /// Distance in feet within which a measured position counts as reached.
        /// </summary>
        public const double OffHostTolerance = 0.001;

        /// <summary>
        /// Rotates <paramref name="element"/> by <paramref name="radians"/> about the axis through
        /// <paramref name="pivot"/> along <paramref name="axisDir"/>, then measures the element's
        /// location point against the pivot. Any drift (without its along-axis part when
        /// <paramref name="keepAxisOffset"/> is true) is corrected by a follow-up move, and the
        /// remaining residual is reported rather than swallowed.
        /// </summary>
        public static JObject RotateInPlace(Document doc, Element element, XYZ pivot, XYZ axisDir,
            double radians, bool keepAxisOffset, List<string> warnings)
        {
            JObject angle = AngleJson(radians, pivot, axisDir);
            // Normalized once so the axis line and the along-axis strip below both use a unit
            // direction.
            XYZ axisUnit = axisDir.Normalize();

            // Below 1e-9 rad no rotation call is made, so a zero request cannot produce a drift or
            // a correcting move.
            if (Math.Abs(radians) < 1e-9)
            {
                // A zero angle leaves the element where it is.
                angle["verified"] = true;
                return angle;
            }
            ElementTransformUtils.RotateElement(doc, element.Id, Line.CreateUnbound(pivot, axisUnit), radians);

            // Without regeneration the location point would still read the pre-rotation position
            // and no drift would ever be detected.
            doc.Regenerate(); // Re-read placement and location against the ROTATED element, so the same call performs, verifies, and corrects the move.
            XYZ afterPoint = PointLocationOf(element);
            if (afterPoint == null)
            {
                // Rotation happened (the element could still turn without a location point), but
                // there is nothing left to measure against the pivot — say so rather than defaulting
                // to a consistent-looking but meaningless "verified: false".
                angle["verified"] = false;
                angle["verifiable"] = false;
                angle["notVerifiableReason"] = IsCurveDriven(element)
                    ? "curve-driven element: Revit re-trims it at its joins, so its geometry is not a rotation invariant"
                    : "element has no location point to measure";
                return angle;
            }

            // Rotation about an axis through the pivot should leave a point at the pivot fixed;
            // this is how far the element's point ended up from the pivot.
            XYZ drift = pivot - afterPoint;
            if (keepAxisOffset)
            {
                // Strip the along-axis component, leaving only what lifts the element off the
                // axis line.
                drift -= axisUnit * drift.DotProduct(axisUnit);
            }
            // The 0.0001 ft acceptance here is tighter than OffHostTolerance used after
            // correcting.
            if (drift.GetLength() <= 0.0001)
            {
                angle["verified"] = true;
                return angle;
            }

            ElementTransformUtils.MoveElement(doc, element.Id, drift);
            doc.Regenerate();
            XYZ finalPoint = PointLocationOf(element);
            // -1 marks that the point vanished after the move, and verified is then false.
            double residual = finalPoint == null ? -1.0 : (pivot - finalPoint).GetLength();
            angle["correctedBy"] = Pt(drift);
            angle["residual"] = residual < 0.0 ? -1.0 : McpGeom.Len(residual);
            // Verified means the corrected point is within OffHostTolerance of the pivot.
            angle["verified"] = residual >= 0.0 && residual <= OffHostTolerance;
            warnings.Add(string.Format(
                "Rotating element {0} displaced it by {1} {2} (the rotation axis did ",
                element.Id.GetIdValue(), McpUnits.Inv(McpGeom.Len(drift.GetLength())), McpUnits.LengthSymbol)
                + "not pass through it); the element was moved back to its requested position"
                + (angle.Value<bool>("verified")
                    ? "."
                    : ", but is still " + McpUnits.Inv(McpGeom.Len(residual)) + " " + McpUnits.LengthSymbol +
                      " off — verify it in Revit."));
            return angle;
        }

        public static JArray ToArray(IEnumerable<long> values)
        {
            var arr = new JArray();
            foreach (long v in values) arr.Add(v);
            return arr;
        }

        /// <summary>Best-effort location description for a generic placed element — FamilyInstance, annotation, or ReferencePlane.</summary>
        public static JObject DescribeLocation(Element e)
        {
            JObject o = new JObject();
            if (e == null || !e.IsValidObject)
            {
                o["location"] = JValue.CreateNull();
                return o;
            }

            Location loc = null;
            try { loc = e.Location; } catch { }
            switch (loc)
            {
                case LocationPoint lp:
                    o["location"] = Pt(lp.Point);
                    // Some LocationPoint elements throw on Rotation; both rotation keys are then
                    // written as null so the shape of the result stays the same.
                    try { o["rotationRadians"] = lp.Rotation; o["rotationDegrees"] = ArgParse.Degrees(lp.Rotation); } catch { o["rotationRadians"] = JValue.CreateNull(); o["rotationDegrees"] = JValue.CreateNull(); }
                    break;
                case LocationCurve lc:
                    // Curve-driven elements always carry a null location and report their end
                    // points instead.
                    o["location"] = JValue.CreateNull();
                    try { Curve c = lc.Curve; o["startPoint"] = Pt(c.GetEndPoint(0)); o["endPoint"] = Pt(c.GetEndPoint(1)); } catch { }
                    break;
                // Elements without a usable Location fall back on their own geometry: reference
                // planes first, then curve elements.
                default:
                    switch (e)
                    {
                        case ReferencePlane rp:
                            o["location"] = JValue.CreateNull();
                            try { o["bubbleEnd"] = Pt(rp.BubbleEnd); o["freeEnd"] = Pt(rp.FreeEnd); o["normal"] = McpGeom.Direction(rp.Normal); } catch { }
                            break;
                        case CurveElement cve:
                            o["location"] = JValue.CreateNull();
                            try { Curve c = cve.GeometryCurve; o["startPoint"] = Pt(c.GetEndPoint(0)); o["endPoint"] = Pt(c.GetEndPoint(1)); } catch { }
                            break;
                        default:
                            o["location"] = JValue.CreateNull();
                            break;
                    }
                    break;
            }
            return o;
        }

        /// <summary>Best-effort point extraction for a generic placed element — mirrors DescribeLocation's case order.</summary>
        public static XYZ ProbePosition(Element e)
        {
            try
            {
                // Same precedence as DescribeLocation, so the probed point is the one reported
                // there; curves use the start point, planes the bubble end.
                if (e?.Location is LocationPoint lp) return lp.Point;
                if (e?.Location is LocationCurve lc) return lc.Curve.GetEndPoint(0);
                if (e is ReferencePlane rp) return rp.BubbleEnd;
                if (e is CurveElement cve) return cve.GeometryCurve.GetEndPoint(0);
            }
            catch { }
            return null;
        }

        /// <summary>Best-effort measurement line extraction — an unbound copy of the element's location curve, if it has one.</summary>
        public static Curve ProbeLine(Element e)
        {
            try
            {
                if (e?.Location is LocationCurve lc)
                {
                    // Cloned before MakeUnbound so the element's own curve is never modified.
                    Curve c = lc.Curve.Clone();
                    if (c != null) { c.MakeUnbound(); return c; }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Value (as a formatted string plus a quantity when the parameter is a double) of every
        /// family parameter in every family type — only meaningful in a Family document; returns
        /// null outside one. Keyed by "TypeName\u0001ParameterName".
        /// </summary>
        public static Dictionary<string, (string valueString, JToken quantity)> FamilyParameterSnapshot(Document doc)
        {
            if (doc == null || !doc.IsFamilyDocument) return null;
            // Ordinal comparison keeps keys that differ only by case or culture as distinct
            // type/parameter pairs.
            var result = new Dictionary<string, (string, JToken)>(StringComparer.Ordinal);
            try
            {
                FamilyManager fm = doc.FamilyManager;
                foreach (FamilyType type in fm.Types)
                    foreach (FamilyParameter p in fm.Parameters)
                    {
                        string valueString = null;
                        string formatted = null;
                        JToken quantity = null;
                        try
                        {
                            // Captured before the storage switch so an unreadable typed value can
                            // still fall back to the display string.
                            formatted = type.AsValueString(p);
                            switch (p.StorageType)
                            {
                                case StorageType.Double:
                                    double? d = type.AsDouble(p);
                                    // Round-trip "R" format makes the before/after comparison
                                    // sensitive to any change in the stored double, not just the
                                    // displayed one.
                                    valueString = d?.ToString("R", CultureInfo.InvariantCulture);
                                    if (d.HasValue)
                                    {
                                        ForgeTypeId dataType = null;
                                        try { dataType = p.Definition?.GetDataType(); } catch { }
                                        quantity = McpUnits.Quantity(doc, dataType, d.Value, formatted);
                                    }
                                    break;
                                case StorageType.Integer:
                                    int? i = type.AsInteger(p);
                                    valueString = i?.ToString(CultureInfo.InvariantCulture);
                                    break;
                                case StorageType.String:
                                    valueString = type.AsString(p);
                                    break;
                                case StorageType.ElementId:
                                    ElementId refEid = type.AsElementId(p);
                                    valueString = refEid?.GetIdValue().ToString(CultureInfo.InvariantCulture);
                                    break;
                            }
                        }
                        catch { }
                        result[type.Name + "\u0001" + p.Definition.Name] = (valueString, quantity ?? (JToken)(formatted ?? valueString));
                    }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// The family parameters this operation changed: the moved geometry is measured by a
        /// labeled dimension or locked to a parameter-driven reference, and Revit changes that
        /// parameter to absorb the move rather than refuse it. Returns null when the document is
        /// not a family document or nothing changed.
        /// </summary>
        public static JArray FamilyParameterChanges(Dictionary<string, (string valueString, JToken quantity)> before, Document doc)
        {
            if (before == null) return null;
            Dictionary<string, (string valueString, JToken quantity)> after = FamilyParameterSnapshot(doc);
            if (after == null) return null;
            JArray changed = new JArray();
            foreach (KeyValuePair<string, (string valueString, JToken quantity)> kvp in after)
            {
                // Keys only in the after snapshot, such as newly created types, are not reported
                // as changes.
                if (!before.TryGetValue(kvp.Key, out (string valueString, JToken quantity) prior)) continue;
                // Compared on the raw string, so a change hidden by display rounding is still
                // caught.
                if (prior.valueString == kvp.Value.valueString) continue;
                string[] parts = kvp.Key.Split(new[] { '\u0001' });
                changed.Add(new JObject
                {
                    ["familyType"] = parts[0],
                    ["parameter"] = parts[1],
                    ["before"] = prior.quantity,
                    ["after"] = kvp.Value.quantity,
                });
            }
            return changed.Count > 0 ? changed : null;
        }

        /// <summary>
        /// Adds the family-parameter warning and result key for a transform that just ran against a
        /// family document; see <see cref="FamilyParameterChanges"/>. A no-op outside a family
        /// document or when the transform left every parameter as it found it.
        /// </summary>
        public static void AttachFamilyParameterChanges(JObject result,
            Dictionary<string, (string valueString, JToken quantity)> before, Document doc)
        {
            JArray changed = FamilyParameterChanges(before, doc);
            if (changed == null) return;
            result["familyParameterChanges"] = changed;
            var names = changed.Select(t => (string)t["parameter"]).Distinct().ToList();
            string warning = "This transform changed family parameter value(s) — "
                + string.Join(", ", names) + " — because the moved geometry is measured by a labeled dimension or locked to a parameter-driven reference. "
                + "Revit changes the parameter to fit rather than refusing the move. If that was not intended, undo, and change the parameter with edit_family op set_parameter instead.";
            // Appends to an existing warnings array when present instead of replacing it.
            if (result["warnings"] is JArray w) w.Add(warning); else result["warnings"] = new JArray(warning);
        }

        /// <summary>
        /// Pairs copy/mirror results back to their sources. <paramref name="news"/> are the actual
        /// new elements; when it does not parallel <paramref name="sources"/> one-to-one, the new
        /// elements' location is still reported but the source pairing is omitted rather than
        /// guessing.
        /// </summary>
        public static JArray PairCopies(Document doc, List<ElementId> sources, List<ElementId> news)
        {
            JArray pairs = new JArray();
            // Pairing by index relies on news being in the same order as sources when counts
            // match.
            if (news.Count == sources.Count)
            {
                for (int i = 0; i < sources.Count; i++)
                {
                    JObject pair = new JObject
                    {
                        ["sourceElementId"] = sources[i].GetIdValue(),
                        ["newElementId"] = news[i].GetIdValue(),
                    };
                    pair.Merge(DescribeLocation(doc.GetElement(news[i])));
                    pairs.Add(pair);
                }
            }
            else
            {
                foreach (ElementId newId in news)
                {
                    JObject pair = new JObject { ["newElementId"] = newId.GetIdValue() };
                    pair.Merge(DescribeLocation(doc.GetElement(newId)));
                    pairs.Add(pair);
                }
            }
            return pairs;
        }

        public static Level ResolveLevel(Document doc, long id) { return doc.GetElement(id.MakeElementId()) as Level; }

        /// <summary>
        /// The level a translation or copy's source sits on: the explicit <paramref name="sourceLevelId"/>
        /// when given, otherwise read off the first <paramref name="found"/> element that yields one —
        /// its LevelId first, then its level parameters. Throws McpException when nothing resolves.
        /// </summary>
        public static Level ResolveSourceLevel(Document doc, List<ElementId> found, long? sourceLevelId)
        {
            if (sourceLevelId.HasValue)
            {
                // An explicit id that is not a Level fails outright rather than falling back to
                // inference.
                if (!(doc.GetElement(sourceLevelId.Value.MakeElementId()) is Level lvl))
                    throw new McpException(McpErrorCodes.NotFound,
                        "sourceLevelId " + sourceLevelId.Value + " is not a Level.",
                        new JObject { ["kind"] = "NotALevel" });
                return lvl;
            }
            foreach (ElementId id in found)
            {
                Element e = doc.GetElement(id);
                if (e == null) continue;
                ElementId levelId = e.LevelId;
                if (levelId == null || levelId == ElementId.InvalidElementId)
                {
                    // Tried in this order; the first parameter holding a valid id wins.
                    BuiltInParameter[] shapes =
                    {
                        BuiltInParameter.LEVEL_PARAM,
                        BuiltInParameter.ROOF_BASE_LEVEL_PARAM,
                        BuiltInParameter.FAMILY_BASE_LEVEL_PARAM,
                        BuiltInParameter.FAMILY_LEVEL_PARAM,
                    };
                    foreach (BuiltInParameter bip in shapes)
                    {
                        ElementId eid = e.get_Parameter(bip)?.AsElementId();
                        if (eid != null && eid != ElementId.InvalidElementId) { levelId = eid; break; }
                    }
                }
                // A level id that does not resolve to a Level moves on to the next element rather
                // than failing.
                if (levelId != null && levelId != ElementId.InvalidElementId
                    && doc.GetElement(levelId) is Level lvl) return lvl;
            }
            throw new McpException(McpErrorCodes.InvalidParams,
                "Could not infer the source level from the elements; pass sourceLevelId explicitly.",
                new JObject { ["kind"] = "SourceLevelRequired" });
        }
    }
}
