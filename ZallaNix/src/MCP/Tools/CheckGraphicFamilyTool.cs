/*
 * Audits an open family document as a DorleRa diagram graphic and returns a JSON report without
 * changing the family. ExecuteAsync validates the 'kind' argument, resolves the family document
 * through RevitDispatcher, and hands it to Audit, which uses ResolveKind to choose device or wire
 * checks. Each check writes its findings into its own section of one result object and appends
 * problems to a single shared Issues collector. That collector's error and warning counts decide
 * the final verdict. Device graphics get origin, connection-point and parameter-group checks, wire
 * graphics get segment-parameter checks, and both get the category and catalog checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Customization;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Validates a family for use as a DorleRa diagram graphic, without compiling
    /// anything. Two families get here:
    ///
    ///   device graphic — a detail item whose connection-point detail items DorleRa reads.
    ///   wire graphic   — a detail item placed per feeder segment, stretched to the drawn
    ///                    length by its segment-length instance parameter.
    /// </summary>
    internal static class CheckGraphicFamilyTool
    {
        internal const string Prefix = "DME_";

        /// <summary>
        /// Every known connection family name. Used only to tell the caller "that one is a
        /// real connection family, but not one this product reads" versus "this family was never one".
        /// </summary>
        internal static readonly string[] AllConnectionFamilyNames = new[]
        {
            "DME-Connection",
            "FBIM-Connection",
            "DBIM-Connection",
            "EBIM-Connection-BranchCircuit",
            "FBIM-Connection-BranchCircuit",
            "DBIM-Connection-BranchCircuit",
            "DME-Connection-TopLugs",
            "DME-Connection-BottomLugs",
        };

        /// <summary>
        /// Standard upstream (incoming feed) connection type names.
        /// </summary>
        internal static readonly HashSet<string> KnownUpstream = new HashSet<string>(StringComparer.Ordinal)
        {
            OneLineDiagram.Connection_FromAbove,
            OneLineDiagram.Connection_FromBelow,
            OneLineDiagram.Connection_FromLeft,
            OneLineDiagram.Connection_FromRight,
            OneLineDiagram.Connection_FromAbove2,
            OneLineDiagram.Connection_FromBelow2,
            OneLineDiagram.Connection_FromLeft2,
            OneLineDiagram.Connection_FromRight2,
        };

        /// <summary>
        /// Outgoing connection type names, compared ordinally and so case-sensitively. A connection
        /// type whose name starts with "Down" but is not in this set still counts as downstream,
        /// but it raises a NonstandardDownstreamName warning.
        /// </summary>
        internal static readonly HashSet<string> KnownDownstream = new HashSet<string>(StringComparer.Ordinal)
        {
            OneLineDiagram.Connection_ToAboveCentered,
            OneLineDiagram.Connection_ToAboveLeft,
            OneLineDiagram.Connection_ToAboveRight,
            OneLineDiagram.Connection_ToBelowCentered,
            OneLineDiagram.Connection_ToBelowLeft,
            OneLineDiagram.Connection_ToBelowRight,
            OneLineDiagram.Connection_ToLeftCentered,
            OneLineDiagram.Connection_ToLeftUp,
            OneLineDiagram.Connection_ToLeftDown,
            OneLineDiagram.Connection_ToRightCentered,
            OneLineDiagram.Connection_ToRightUp,
            OneLineDiagram.Connection_ToRightDown,
            OneLineDiagram.Connection_ToAboveFromSegment,
            OneLineDiagram.Connection_ToBelowFromSegment,
            OneLineDiagram.Connection_ToLeftFromSegment,
            OneLineDiagram.Connection_ToRightFromSegment,
        };

        /// <summary>
        /// Rejects a bad 'kind' before any Revit work, so invalid input throws McpException without
        /// touching a document. The audit itself runs inside the lambda passed to
        /// RevitDispatcher.RunAsync, and the returned task completes with the report object.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A missing argument object behaves like an empty one, so every option falls back to
            // its default.
            if (args == null) args = new JObject();
            // Normalises the argument before validating it. For example, " Wire " becomes "wire",
            // and an absent value becomes "auto".
            string kindArg = (args.Value<string>("kind") ?? "auto").Trim().ToLowerInvariant();
            if (kindArg != "auto" && kindArg != "device" && kindArg != "wire")
                throw new McpException(McpErrorCodes.InvalidParams,
                    "kind '" + kindArg + "' must be 'auto', 'device' (equipment / device graphic) or 'wire' (wire / feeder segment graphic).", null);

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                // The family document is chosen from the "familyDocument" argument by
                // DocumentTarget; Audit only ever sees the resolved Document.
                Document doc = DocumentTarget.ResolveFamilyDocument(uiapp, args, "familyDocument");
                return Audit(doc, kindArg);
            });
        }

        /// <summary>"auto" resolves to wire exactly when the family carries the segment-length parameter.</summary>
        internal static string ResolveKind(Document doc, string kindArg)
        {
            // Both an explicit kind and an empty string skip detection. An empty string is handled
            // like "auto" and falls through to the parameter test below.
            if (kindArg != "auto" && !string.IsNullOrEmpty(kindArg)) return kindArg;
            // A family that has the segment-length family parameter is treated as a wire graphic,
            // and any other family as a device graphic.
            return doc.FamilyManager.get_Parameter(OneLineDiagram.SegmentLength) != null ? "wire" : "device";
        }

        /// <summary>
        /// Builds the whole report. The header fields come first, then the kind-specific sections,
        /// then the catalog lookup, and the verdict is computed last, after every check has had the
        /// chance to add issues.
        /// </summary>
        internal static JObject Audit(Document doc, string kindArg)
        {
            // One collector shared by every check below; its counters are read only after all
            // checks have run.
            Issues issues = new Issues();
            string lineLength = OneLineDiagram.SegmentLength;
            // An explicit kind wins even if the family contradicts it. If "wire" is passed for a
            // family without the segment-length parameter, CheckWireParameters then reports that
            // parameter as a missing-parameter error.
            string kind = ResolveKind(doc, kindArg);

            // kindDetectedFrom records how the kind was chosen. In auto mode with the parameter
            // present it reads "has " plus the parameter name; with an explicit argument it reads
            // "argument".
            JObject result = new JObject
            {
                ["familyDocument"] = doc.Title,
                ["ownerFamilyName"] = DocumentTarget.FamilyNameOf(doc),
                ["product"] = McpServerHost.Product,
                ["kind"] = kind,
                ["kindDetectedFrom"] = kindArg == "auto"
                    ? (kind == "wire" ? "has " + lineLength : "no " + lineLength + " parameter")
                    : "argument",
            };

            // Diagram graphics are placed into a drafting view as detail items, so the
            // family must be a Detail Items family.
            CheckCategory(doc, issues, result);

            // The device and wire paths are exclusive, so a report carries either origin,
            // connectionPoints and parametersMovingGeometry, or wireParameters, never both.
            if (kind == "device")
            {
                result["origin"] = CheckOrigin(doc, issues);
                result["connectionPoints"] = CheckConnectionPoints(doc, issues);
                result["parametersMovingGeometry"] = CheckPushedParameters(doc, issues);
            }
            else
            {
                result["wireParameters"] = CheckWireParameters(doc, issues);
            }

            result["catalog"] = CheckCatalog(doc, kind, issues);

            // Info-level issues count toward neither total. For example, 0 errors, 2 warnings and
            // 1 info give "warnings", and a single error gives "problems" whatever the warning
            // count.
            result["verdict"] = issues.Errors > 0 ? "problems" : issues.Warnings > 0 ? "warnings" : "ok";
            result["errorCount"] = issues.Errors;
            result["warningCount"] = issues.Warnings;
            result["issues"] = issues.List;
            return result;
        }

        // ------------------------------------------------------------------ checks shared

        private static void CheckCategory(Document doc, Issues issues, JObject result)
        {
            // Stays null when the owner family or its category cannot be read, which the check
            // below reports as an "unknown" category.
            Category category = null;
            try { category = doc.OwnerFamily?.FamilyCategory; } catch { /* no owner family */ }
            result["familyCategory"] = category?.Name;

            // The family's category is compared with the document's Detail Items category by
            // element id. The check also fails if that category cannot be found.
            Category detailItems = Category.GetCategory(doc, BuiltInCategory.OST_DetailComponents);
            if (category == null || detailItems == null || category.Id != detailItems.Id)
                issues.Add("error", "NotADetailItem",
                    "The family's category is '" + (category?.Name ?? "unknown") + "'. Diagram graphics are placed into a drafting view as view-based detail items "
                    + "(Document.Create.NewFamilyInstance(point, symbol, view)), so the family must be a Detail Item family.",
                    "Start from a Detail Item family template, or copy the graphics into one.");
        }

        /// <summary>
        /// Reports every reference plane marked Defines Origin and works out where the
        /// plan-vertical ones cross. That crossing is the point DorleRa subtracts from connection
        /// points, so a non-zero result is flagged.
        /// </summary>
        private static JObject CheckOrigin(Document doc, Issues issues)
        {
            // The origin is the intersection of the first two plan-vertical reference planes
            // flagged "Defines Origin".
            JArray planes = new JArray();
            // The first plan-vertical Defines-Origin plane found; each later vertical plane is
            // tested against this one until a crossing is found.
            ReferencePlane verticalA = null;
            // Once set, no further planes are paired; they are still listed in the report.
            XYZ verticalsMet = null;

            // Reference planes are collected from the OST_CLines category and then filtered down
            // to the ReferencePlane type.
            foreach (ReferencePlane refPlane in new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_CLines).WhereElementIsNotElementType()
                .Cast<Element>().OfType<ReferencePlane>())
            {
                int definesOrigin = 0;
                // A missing parameter or a read failure counts as 0, so that plane is skipped as
                // not defining the origin.
                try { definesOrigin = refPlane.get_Parameter(BuiltInParameter.DATUM_PLANE_DEFINES_ORIGIN)?.AsInteger() ?? 0; }
                catch { /* not present */ }
                if (definesOrigin == 0) continue;

                planes.Add(new JObject
                {
                    ["elementId"] = refPlane.Id.GetIdValue(),
                    ["name"] = refPlane.Name,
                    ["normal"] = McpGeom.Direction(refPlane.Normal),
                    ["usedForOrigin"] = refPlane.Normal.Z == 0, // vertical plane in plan: normal has no Z
                });

                // Non-vertical planes and any plane after the crossing is found take no part in
                // the pairing. For example, with vertical planes A, B and C, where A and B do not
                // cross, C is tested against A.
                if (refPlane.Normal.Z != 0 || verticalsMet != null) continue;
                if (verticalA == null) { verticalA = refPlane; continue; }

                // When DMUtil.Inters returns true, its out point becomes the origin offset and the
                // loop stops pairing.
                if (DMUtil.Inters(refPlane.BubbleEnd, refPlane.FreeEnd, verticalA.BubbleEnd, verticalA.FreeEnd, out XYZ met))
                    verticalsMet = met;
            }

            bool hasOriginPoint = verticalsMet != null;
            // XYZ.Zero is only a placeholder here; it is reported only when hasOriginPoint is
            // true.
            XYZ offset = verticalsMet ?? XYZ.Zero;

            JObject origin = new JObject
            {
                ["definesOriginPlanes"] = planes,
                ["found"] = hasOriginPoint,
            };
            if (hasOriginPoint)
            {
                origin["point"] = McpGeom.Point(offset);
                // A tolerance of 1e-6 in internal length units keeps floating-point noise around
                // (0,0) from producing a warning.
                if (offset.GetLength() > 1e-6)
                    issues.Add("warning", "OriginOffset",
                        "The Defines-Origin planes cross at " + GraphicFamilyShared.XyText(offset) + " (" + McpUnits.LengthSymbol + "), not at the family origin (0,0). "
                        + "DorleRa subtracts this point from every connection point, which is unusual — check the planes.");
            }
            else
            {
                issues.Add("warning", "OriginNotFound",
                    "No two plan-vertical reference planes with Defines Origin = Yes intersect, so DorleRa measures connection points from the raw insertion point instead. "
                    + "That works only while the family origin is where the graphic expects it.",
                    "Set Defines Origin on the two center reference planes (Center (Left/Right) and Center (Front/Back)).");
            }

            return origin;
        }

        /// <summary>
        /// Walks every detail-item instance placed directly in the family and classifies each one
        /// by family name and type name, the same way DorleRa reads them. It collects per-point
        /// roles, counts upstream points by feed priority, downstream points and branch-circuit
        /// points, and then reports diagram-level gaps.
        /// </summary>
        private static JObject CheckConnectionPoints(Document doc, Issues issues)
        {
            string global = OneLineDiagram.ConnectionFamily;
            string branch = OneLineDiagram.ConnectionFamilyBranchCircuit;
            string top = OneLineDiagram.ConnectionFamilyTopLugs;
            string bottom = OneLineDiagram.ConnectionFamilyBottomLugs;
            // Local aliases of the shared ordinal sets; both membership tests are case-sensitive.
            HashSet<string> knownUpstream = KnownUpstream;
            HashSet<string> knownDownstream = KnownDownstream;

            JArray points = new JArray();
            // Maps feed priority (1 or 2) to the ids of every upstream point with that priority,
            // so duplicates and gaps can be reported after the loop.
            Dictionary<int, List<long>> upstreamByPriority = new Dictionary<int, List<long>>();
            int downstreamCount = 0;
            int branchCount = 0;

            // ToList materialises the collector before the loop, so the whole set is gathered
            // before any point is classified.
            foreach (FamilyInstance fi in new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_DetailComponents).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList())
            {
                string familyName = fi.Symbol?.Family?.Name ?? "";
                string typeName = fi.Symbol?.Name ?? "";
                long id = fi.Id.GetIdValue();

                bool isGlobal = familyName == global;
                bool isLugs = familyName == top || familyName == bottom;
                bool isBranch = familyName == branch;
                // Anything that is neither one of the four read families nor accepted by
                // GraphicFamilyShared.IsConnectionFamily is skipped silently. Families that pass
                // only that last test end up in the final else branch as errors.
                bool isOtherProduct = GraphicFamilyShared.IsConnectionFamily(familyName);
                if (!isGlobal && !isLugs && !isBranch && !isOtherProduct) continue;

                JObject point = new JObject
                {
                    ["elementId"] = id,
                    ["family"] = familyName,
                    ["type"] = typeName,
                    ["location"] = McpGeom.Point(DMUtil.InsertionPoint(fi)),
                };

                // Branch-circuit points are accepted whatever their type name, because the name
                // checks below apply only to the connection and lug families.
                if (isBranch)
                {
                    point["role"] = "branch circuit";
                    point["usedByDorleRa"] = true;
                    branchCount++;
                }
                else if (isGlobal || isLugs)
                {
                    // The length test runs before the prefix tests, so a two-character type "Up"
                    // is reported as too short rather than read as upstream.
                    if (typeName.Length < 4)
                    {
                        point["role"] = "invalid";
                        point["usedByDorleRa"] = false;
                        issues.Add("error", "ConnectionTypeNameTooShort",
                            "Connection point " + id + " ('" + familyName + ": " + typeName + "') has a type name shorter than 4 characters. "
                            + "DorleRa reads the first four characters of every connection type name, and this one makes that fail for the whole diagram.",
                            "Swap it to a standard type such as 'Upstream, From Above' or 'Downstream, To Below, Offset Centered'.", id);
                    }
                    else if (isGlobal && typeName.StartsWith("Up", StringComparison.Ordinal))
                    {
                        // A trailing "2" marks the second incoming feed.
                        int priority = typeName.EndsWith("2", StringComparison.Ordinal) ? 2 : 1;
                        // The role text carries the priority. For example, "Upstream, From Above
                        // 2" gives "upstream (incoming feed) 2", while "Upstream, From Above"
                        // gives priority 1.
                        point["role"] = "upstream (incoming feed) " + priority;
                        point["usedByDorleRa"] = true;

                        // Creates the list for a priority on its first point; a second point of
                        // the same priority is appended and later reported as a duplicate.
                        if (!upstreamByPriority.TryGetValue(priority, out List<long> found)) upstreamByPriority[priority] = found = new List<long>();
                        found.Add(id);

                        // A non-standard name is still counted as an upstream feed; it only adds a
                        // warning that lists the standard names in ordinal order.
                        if (!knownUpstream.Contains(typeName))
                            issues.Add("warning", "NonstandardUpstreamName",
                                "Connection point " + id + " '" + typeName + "' is read as incoming feed " + priority + " (it starts with 'Up'), but it is not one of the "
                                + "standard names, and the name is also what tells DorleRa which side the feed arrives from.",
                                "Use one of: " + string.Join(", ", knownUpstream.OrderBy(s => s)) + ".", id);
                    }
                    else if (typeName.StartsWith("Down", StringComparison.Ordinal))
                    {
                        // Lug families reach this branch only with "Down" names. Because the
                        // upstream test requires the global family, a lug type starting with "Up"
                        // falls through to the not-recognized error below.
                        point["role"] = isLugs ? "downstream (outgoing) via " + familyName : "downstream (outgoing)";
                        point["usedByDorleRa"] = true;
                        downstreamCount++;

                        if (!knownDownstream.Contains(typeName))
                            issues.Add("warning", "NonstandardDownstreamName",
                                "Connection point " + id + " '" + typeName + "' is read as an outgoing connection (it starts with 'Down'), but it is not a "
                                + "standard name, so it can never pair into a bus bar or match a direction.",
                                "Use one of: " + string.Join(", ", knownDownstream.OrderBy(s => s)) + ".", id);
                    }
                    else
                    {
                        // Reached by any connection or lug type of at least four characters that
                        // starts with neither "Up" nor "Down", and by lug types starting with
                        // "Up".
                        point["role"] = "ignored";
                        point["usedByDorleRa"] = false;
                        issues.Add("error", "ConnectionTypeNotRecognized",
                            "Connection point " + id + " ('" + familyName + ": " + typeName + "') starts with neither 'Up' nor 'Down', so DorleRa ignores it"
                            + (isLugs ? " (lug connection families are only read as outgoing 'Down…' points)." : "."),
                            "Swap it to a standard 'Upstream, …' or 'Downstream, …' type.", id);
                    }
                }
                else
                {
                    // The lookup ignores case, unlike the exact family-name tests above. It only
                    // changes the issue code and wording; both outcomes are errors.
                    bool knownButWrongProduct = AllConnectionFamilyNames.Contains(familyName, StringComparer.OrdinalIgnoreCase);
                    point["role"] = "ignored";
                    point["usedByDorleRa"] = false;
                    issues.Add("error", knownButWrongProduct ? "OtherProductConnectionFamily" : "ConnectionFamilyNameMismatch",
                        "Detail item " + id + " uses family '" + familyName + "', which " + McpServerHost.Product + " does not read"
                        + (knownButWrongProduct ? " (it is another product's connection family)" : "") + ". "
                        + McpServerHost.Product + " reads only '" + global + "', '" + branch + "', '" + top + "' and '" + bottom + "', matched exactly.",
                        "Load '" + global + "' into this family and place its type at the same point (insert_family_instance with familyDocument), then delete this one.", id);
                }

                points.Add(point);
            }

            // Duplicates: of a priority, last found wins.
            foreach (var kv in upstreamByPriority.Where(k => k.Value.Count > 1))
                issues.Add("warning", "DuplicateUpstream",
                    $"{kv.Value.Count} connection points are incoming feed {kv.Key} ({string.Join(", ", kv.Value)}). DorleRa keeps only "
                    + "the last one it finds, which is not predictable.",
                    "Keep one; name a second feed with a trailing ' 2' (e.g. 'Upstream, From Below 2').");

            // Diagram-level gap, per priority.
            if (!upstreamByPriority.ContainsKey(1))
            {
                // Without a priority-1 feed, a graphic that has outgoing points gets a warning. A
                // graphic with no outgoing and no branch-circuit points gets only an info note.
                if (downstreamCount > 0)
                    issues.Add("warning", "NoUpstreamConnection",
                        "This graphic has outgoing connection points but no incoming-feed point ('Upstream, From …'), so the feeder from upstream will attach at the family's insertion point.",
                        "Place a '" + global + "' instance of type 'Upstream, From Above' (or Below/Left/Right) where the feeder should land.");
                else if (branchCount == 0)
                    issues.Add("info", "NoConnectionPoints",
                        "No connection points at all: every wire to this graphic attaches at its insertion point. Fine for a simple symbol; add '" + branch + "' points to control where circuit wiring lands.");
            }
            // Checked separately from the gap above, so a family whose only upstream point is feed
            // 2 can report this warning alongside the gap message.
            if (upstreamByPriority.ContainsKey(2) && !upstreamByPriority.ContainsKey(1))
                issues.Add("warning", "SecondFeedWithoutFirst", "There is an incoming feed 2 but no feed 1.");

            // upstreamCount sums every list, so duplicates are included. For example, two feed-1
            // points and one feed-2 point give 3.
            return new JObject
            {
                ["connectionFamily"] = global,
                ["branchCircuitFamily"] = branch,
                ["upstreamCount"] = upstreamByPriority.Values.Sum(v => v.Count),
                ["downstreamCount"] = downstreamCount,
                ["branchCircuitCount"] = branchCount,
                ["points"] = points,
                ["note"] = "Only connection points placed directly in this family are read; one inside a nested family is invisible to DorleRa. "
                    + "Branch-circuit wires attach to the nearest branch-circuit point, or the insertion point when there is none.",
            };
        }

        /// <summary>
        /// Lists every geometry-moving instance parameter for the report. It warns for those that
        /// DorleRa would not copy from the placed instance and that no formula drives.
        /// </summary>
        private static JArray CheckPushedParameters(Document doc, Issues issues)
        {
            JArray rows = new JArray();
            foreach (GeometryParameter gp in GeometryParameters(doc))
            {
                rows.Add(new JObject
                {
                    ["name"] = gp.Name,
                    ["group"] = gp.GroupLabel,
                    ["labelsDimension"] = gp.LabelsDimension,
                    ["associatedElementParameters"] = gp.Associated,
                    ["formula"] = gp.Formula,
                    ["copiedFromPlacedInstance"] = gp.Pushed && gp.Formula == null,
                });

                // NeedsRegroup is false for formula-driven parameters, so they are listed but
                // never warned about.
                if (gp.NeedsRegroup)
                    issues.Add("warning", "ParameterNotCopiedToFamily",
                        "Instance parameter '" + gp.Name + "' moves geometry (it " + (gp.LabelsDimension ? "labels a dimension" : "drives nested elements") + ") but is in the '" + (gp.GroupLabel ?? "unknown") + "' group. "
                        + "DorleRa copies only parameters in the Dimensions (Geometry) and Graphics groups into the family before it reads the connection points, so if this one moves a connection point, the point comes from the family default rather than the placed value.",
                        "fix_graphic_family (fixes 'parameterGroups') moves it into Dimensions, or Graphics for a Yes/No.");
            }
            return rows;
        }

        /// <summary>
        /// An instance parameter that moves geometry.
        /// </summary>
        internal sealed class GeometryParameter
        {
            /// <summary>
            /// The family parameter itself, kept alongside the derived fields so callers can act on
            /// it directly.
            /// </summary>
            public FamilyParameter Parameter;
            public string Name;
            public string GroupLabel;
            public string Formula;
            public bool LabelsDimension;
            /// <summary>
            /// Count of element parameters associated with this family parameter; 0 when the count
            /// could not be read.
            /// </summary>
            public int Associated;
            public bool Pushed;   // in the Dimensions (Geometry) group or the Graphics group
            /// <summary>
            /// Marks a Yes/No parameter; the fix hint for this class of issue sends those to
            /// Graphics rather than Dimensions.
            /// </summary>
            public bool IsYesNo;
            /// <summary>Dimensions and Graphics are the two groups DorleRa copies.</summary>
            public bool NeedsRegroup => !Pushed && Formula == null;
        }

        /// <summary>
        /// Every non-built-in instance parameter that actually moves geometry — one that labels
        /// a dimension or has associated element parameters — and whether it sits in a group
        /// DorleRa copies from the placed instance (Dimensions (Geometry) or Graphics).
        /// </summary>
        internal static List<GeometryParameter> GeometryParameters(Document doc)
        {
            // Names of family parameters that label at least one dimension. Ordinal comparison
            // matches how the names are tested below.
            HashSet<string> labelsDimension = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                // If the dimension collector itself fails, the set stays empty and only associated
                // element parameters can qualify a parameter.
                foreach (Dimension dim in new FilteredElementCollector(doc).OfClass(typeof(Dimension)).Cast<Dimension>())
                {
                    FamilyParameter label = null;
                    // Dimensions whose label cannot be read are treated as unlabeled.
                    try { label = dim.FamilyLabel; } catch { /* not driven by a parameter */ }
                    if (label != null) labelsDimension.Add(label.Definition.Name);
                }
            }
            catch { /* no dimensions */ }

            List<GeometryParameter> list = new List<GeometryParameter>();
            foreach (FamilyParameter fp in doc.FamilyManager.Parameters)
            {
                // Only instance parameters are considered, because type parameters are not copied
                // from each placed instance.
                if (!fp.IsInstance) continue;

                // Built-in parameters are skipped.
                if (fp.Definition is InternalDefinition intDef && intDef.BuiltInParameter != BuiltInParameter.INVALID) continue;

                int associated = 0;
                // A failed read counts as no associations, so such a parameter qualifies only if
                // it labels a dimension.
                try { associated = fp.AssociatedParameters.Size; } catch { /* no member parameters */ }
                bool isLabel = labelsDimension.Contains(fp.Definition.Name);
                // A parameter that neither labels a dimension nor has associations does not move
                // geometry and is left out of the list.
                if (!isLabel && associated == 0) continue;

                ForgeTypeId group = null;
                try { group = fp.Definition.GetGroupTypeId(); } catch { /* unsupported group */ }
                string name = fp.Definition.Name;
                // The two named panel parameters count as copied whatever group they sit in, as do
                // parameters in the Geometry or Graphics groups.
                bool pushed = (group != null && (group == GroupTypeId.Geometry || group == GroupTypeId.Graphics))
                    || name == "DMEN_Panel_LugsType"
                    || name == "DMEN_Panel_MainDisconnectType";

                string groupLabel = null;
                // A null or empty group is labelled "Other"; if the label lookup throws,
                // GroupLabel stays null and the warning text shows "unknown".
                try { groupLabel = group == null || group.Empty() ? "Other" : LabelUtils.GetLabelForGroup(group); } catch { /* ignore */ }
                bool yesNo = false;
                // Stays false when the data type cannot be read.
                try { yesNo = McpTypeIds.Same(fp.Definition.GetDataType(), SpecTypeId.Boolean.YesNo); } catch { /* ignore */ }

                list.Add(new GeometryParameter
                {
                    Parameter = fp,
                    Name = name,
                    GroupLabel = groupLabel,
                    Formula = FamilyManagerCommon.FormulaOf(fp),
                    LabelsDimension = isLabel,
                    Associated = associated,
                    Pushed = pushed,
                    IsYesNo = yesNo,
                });
            }
            return list;
        }

        /// <summary>
        /// Checks the parameters DorleRa writes into or reads from each placed wire segment. It
        /// returns one report row per parameter, whether or not the parameter is present.
        /// </summary>
        private static JArray CheckWireParameters(Document doc, Issues issues)
        {
            FamilyManager fm = doc.FamilyManager;
            JArray rows = new JArray();

            // The severity argument decides how a missing parameter is reported: null adds no
            // issue, "info" adds a note, and "error" fails the audit. The wantInstance and
            // wantSpec arguments decide which of the later checks apply.
            void CheckParameter(string name, string severityIfMissing, bool wantInstance, ForgeTypeId wantSpec, string specLabel, string role, string whenMissing)
            {
                FamilyParameter fp = fm.get_Parameter(name);
                JObject row = new JObject { ["name"] = name, ["role"] = role, ["present"] = fp != null };
                // The row is added before the early return, so a missing parameter still appears
                // with present set to false.
                rows.Add(row);
                if (fp == null)
                {
                    if (severityIfMissing != null)
                        issues.Add(severityIfMissing, "MissingParameter", "'" + name + "' is missing. " + whenMissing,
                            "fix_graphic_family (fixes 'parameters') adds it, or edit_family op add_parameter name '" + name + "', parameterType '" + specLabel + "'" + (wantInstance ? ", isInstance true" : "") + ".");
                    return;
                }

                row["isInstance"] = fp.IsInstance;
                ForgeTypeId spec = null;
                try { spec = fp.Definition.GetDataType(); } catch { /* ignore */ }
                // Only a data type that SpecUtils recognises as a spec gets a readable
                // parameterType label.
                try { if (spec != null && SpecUtils.IsSpec(spec)) row["parameterType"] = LabelUtils.GetLabelForSpec(spec); } catch { /* ignore */ }
                string formula = FamilyManagerCommon.FormulaOf(fp);
                if (formula != null) row["formula"] = formula;

                if (wantInstance && !fp.IsInstance)
                    issues.Add("error", "ParameterMustBeInstance", $"'{name}' is a TYPE parameter. DorleRa sets it on each placed segment, which only works on an instance parameter.",
                        "Make it an instance parameter in Revit's Family Types dialog (recreate it with edit_family op add_parameter isInstance true if needed).");
                // The type test runs only when both the expected and the actual spec are known;
                // the message falls back to the raw TypeId when no label was recorded.
                if (wantSpec != null && spec != null && !McpTypeIds.Same(spec, wantSpec))
                    issues.Add("error", "ParameterWrongType", $"'{name}' is a {(string)row["parameterType"] ?? spec.TypeId} parameter; DorleRa writes a {specLabel} value into it.");
                // The formula test is tied to wantInstance, so it is skipped for DME_SymbolWidth,
                // which is checked as a type parameter.
                if (wantInstance && formula != null)
                    issues.Add("error", "ParameterDrivenByFormula", $"'{name}' is driven by the formula '{formula}', so the value DorleRa writes into it is ignored.",
                        $"Clear it: edit_family op set_parameter parameter '{name}' formula null.");
            }

            // The only wire parameter whose absence is an error; without it every segment keeps
            // the family's default length.
            CheckParameter(OneLineDiagram.SegmentLength, "error", true, SpecTypeId.Length, "Length", "set to each segment's drawn length", "Every segment would draw at the family's default length instead of reaching the next device.");
            CheckParameter(OneLineDiagram.SegmentVertical, "info", true, SpecTypeId.Boolean.YesNo, "Yes/No", "set from the segment's direction", "Needed only if the graphic should change between horizontal and vertical runs (e.g. a feeder ID that stays upright).");
            // A missing parameter here, or on the next line, adds no issue; the row simply records
            // that it is absent.
            CheckParameter("DME_SymbolLocation", null, true, SpecTypeId.Length, "Length", "where along the segment the symbol sits (read, never reduced below the family default)", null);
            CheckParameter("DME_SymbolWidth", null, false, SpecTypeId.Length, "Length", "symbol width, used to split segments and space feeder IDs (falls back to the segment length)", null);
            // DME_IDWidth gets only a presence check, with no type, instance or formula test.
            rows.Add(new JObject
            {
                ["name"] = "DME_IDWidth",
                ["role"] = "ID symbol width; keeps the symbol centered on short horizontal segments",
                ["present"] = fm.get_Parameter("DME_IDWidth") != null,
            });
            return rows;
        }

        /// <summary>
        /// Looks for the family name in the customization catalog that matches the kind. A missing
        /// name adds only an info note, and any read failure is recorded in the section rather than
        /// raised.
        /// </summary>
        private static JObject CheckCatalog(Document doc, string kind, Issues issues)
        {
            // Wire graphics are looked up in the feeders catalog, and device graphics in the
            // equipment catalog.
            string fileName = kind == "wire" ? OneLineDiagram.FeedersFileName : OneLineDiagram.EquipmentFileName;
            JObject catalog = new JObject { ["file"] = fileName };
            try
            {
                string path = Path.Combine(UserOptions.CustomizationPath(), fileName);
                catalog["path"] = path;
                // A missing catalog file is reported only through exists=false, with no issue
                // added.
                if (!File.Exists(path)) { catalog["exists"] = false; return catalog; }
                catalog["exists"] = true;

                string name = DocumentTarget.FamilyNameOf(doc);
                // A line counts if it contains the family name anywhere, ignoring case. For
                // example, a family named "Panel" matches a line that names "Panel-Large".
                bool appears = File.ReadAllLines(path).Any(l => l.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
                catalog["familyNameAppears"] = appears;
                if (!appears)
                    issues.Add("info", "NotInCatalog", "'" + name + "' does not appear in " + fileName + ", so it is not offered in the graphics list until it is added there (fine for a family that is selected some other way, or one still being drafted).");
            }
            catch (Exception ex) { catalog["error"] = ex.Message; }
            return catalog;
        }

        /// <summary>
        /// Accumulates issue entries in order and counts them by severity for the verdict.
        /// </summary>
        private sealed class Issues
        {
            public readonly JArray List = new JArray();
            public int Errors, Warnings;
            public void Add(string severity, string code, string message, string fix = null, long? elementId = null)
            {
                JObject entry = new JObject { ["severity"] = severity, ["code"] = code, ["message"] = message };
                // elementId and fix are written only when supplied, so entries without them omit
                // those keys entirely.
                if (elementId.HasValue) entry["elementId"] = elementId.Value;
                if (fix != null) entry["fix"] = fix;
                List.Add(entry);
                // Severities other than "error" and "warning", such as "info", are listed but
                // counted in neither total.
                if (severity == "error") Errors++; else if (severity == "warning") Warnings++;
            }
        }
    }
}
