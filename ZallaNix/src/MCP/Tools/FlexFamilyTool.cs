/*
 * Sweeps a family through a bounded set of switch settings inside a transaction group that is
 * rolled back, and turns what each state draws into a JSON report. ExecuteAsync validates the
 * arguments and then, on the Revit dispatcher, resolves the document, the kind, the types and the
 * two switches. Switch records each switch's outcome in the shared switches object and any problem
 * in the shared Issues. The product of types, lengths and switch values is capped by
 * MaxCombinations, and RunOne runs each combination in its own transaction, capturing measurements
 * into a State before the group is undone. CheckState and CrossCheck then work only on those
 * captured States and feed the deduplicating Issues, whose counts decide the verdict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Drives a family's flex-graphics switches and reports every state's shape.
    /// This tool sets every combination a switch allows — family types × Segment
    /// Vertical × existing × segment lengths — in a TransactionGroup that is
    /// rolled back, regenerates, and reports per state which connection points
    /// sit off the visible graphics, whether the graphics reach the segment line,
    /// whether anything is visible at all, and what Revit warned about.
    ///
    /// The group is rolled back, so the family's types and values are exactly as
    /// they were.
    /// </summary>
    internal static class FlexFamilyTool
    {
        /// <summary>
        /// Caps the product types × vertical values × existing values × lengths. For example, 5
        /// types × 2 × 2 × 10 lengths = 200 is accepted, but 6 types with the same settings gives
        /// 240 and is rejected before any transaction starts.
        /// </summary>
        private const int MaxCombinations = 200;
        /// <summary>
        /// Slack for comparing raw coordinates taken from the extents, the connection points and
        /// the read-back segment length, in whatever units those values carry. A point 0.005
        /// outside the box still counts as on the graphic.
        /// </summary>
        private const double Tol = 0.01;

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A missing argument object becomes an empty one, so every optional argument below
            // falls back to its default.
            if (args == null) args = new JObject();
            // Trimmed and lower-cased before the check, so " Device " is accepted as "device". An
            // absent value means "auto", which is resolved against the document later.
            var kindArg = (args.Value<string>("kind") ?? "auto").Trim().ToLowerInvariant();
            if (kindArg != "auto" && kindArg != "device" && kindArg != "wire")
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"kind '{kindArg}' must be 'auto', 'device' or 'wire'.");
            // The type names are read before RevitDispatcher.RunAsync is called, so a malformed
            // list fails without the dispatcher being used.
            var typeNames = GraphicFamilyShared.StringList(args["familyTypes"], "familyTypes");
            // Both switches are cycled unless the caller explicitly passes false. A passed false
            // still lets Switch report problems with the parameter.
            var cycleVertical = args.Value<bool?>("cycleVertical") ?? true;
            var cycleExisting = args.Value<bool?>("cycleExisting") ?? true;
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = FamilyManagerCommon.Resolve(uiapp, args);
                FamilyManagerCommon.RequireWritable(doc);

                // The lengths stay empty unless segmentLengths is a JSON array. Any other token
                // there is ignored and lengths are not cycled.
                var lengths = new List<double>();
                if (args["segmentLengths"] is JArray arrL)
                {
                    for (int i = 0; i < arrL.Count; i++)
                    {
                        // Each entry is read in the document's length unit. A null or non-positive
                        // entry rejects the whole call, and the message names the index of the bad
                        // entry.
                        var v = McpUnits.ReadLength(arrL[i], $"segmentLengths[{i}]");
                        if (v == null) throw new McpException(McpErrorCodes.InvalidParams,
                            $"segmentLengths[{i}] is null; pass a length in the document's length unit (ft or m).");
                        if (v.Value <= 0) throw new McpException(McpErrorCodes.InvalidParams,
                            $"segmentLengths must be positive lengths in the document's length unit (ft or m); got {arrL[i]}.");
                        lengths.Add(v.Value);
                    }
                }

                var fm = doc.FamilyManager;
                // The "auto" value is resolved here from the document itself. From here on kind is
                // compared against "device" and "wire".
                var kind = CheckGraphicFamilyTool.ResolveKind(doc, kindArg);
                var view = DocumentTarget.FamilyDrawingView(doc);
                // Named types must each exist, and RequireType rejects an unknown name. A missing
                // or empty familyTypes list means every type in the family.
                var types = typeNames != null && typeNames.Count > 0
                    ? typeNames.Select(n => FamilyManagerCommon.RequireType(doc, n, "familyTypes")).ToList()
                    : FamilyManagerCommon.TypeList(doc);
                // With no types, every loop below would run zero times and the report would claim
                // success over nothing, so this is refused up front.
                if (types.Count == 0)
                    throw new McpException(McpErrorCodes.StateConflict,
                        $"'{doc.Title}' has no family types to flex.",
                        new JObject { ["kind"] = "NoFamilyTypes" });

                var issues = new Issues();
                var switches = new JObject();
                // A missing vertical switch is reported as info only for wire families. For any
                // other kind the null severity means Switch just writes a note and adds no issue.
                var vertical = Switch(fm, new[] { OneLineDiagram.SegmentVertical }, "vertical",
                                      cycleVertical, switches, issues,
                                      missingSeverity: kind == "wire" ? "info" : null,
                                      missingWhy: "The engine sets it on every segment from the segment's direction; without it the graphic cannot differ between horizontal and vertical runs.");
                // Unlike the vertical switch, a missing existing switch is always a warning,
                // whatever the kind.
                var existing = Switch(fm, GraphicFamilyShared.ExistingNames, "existing",
                                      cycleExisting, switches, issues,
                                      missingSeverity: "warning",
                                      missingWhy: "Without it the graphic cannot show as existing; fix_graphic_family (fixes 'parameters') adds the " + GraphicFamilyShared.ExistingNames[0] + " / DME_New pair, which then has to be wired to the graphics' visibility.");

                FamilyParameter segLen = null;
                // A lookup that throws is treated the same as a family that has no such parameter.
                try { segLen = fm.get_Parameter(OneLineDiagram.SegmentLength); } catch { }
                // SegmentLength only has to be present and free of a formula when lengths were
                // requested. Without lengths, its absence just shows as a null parameter in the
                // report.
                if (lengths.Count > 0)
                {
                    if (segLen == null)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"segmentLengths was given but the family has no {OneLineDiagram.SegmentLength} parameter.",
                            new JObject { ["kind"] = "ParameterNotFound" });
                    if (FamilyManagerCommon.FormulaOf(segLen) != null)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"{OneLineDiagram.SegmentLength} is driven by a formula, so it cannot be flexed (and the engine's value would be ignored too).",
                            new JObject { ["kind"] = "ParameterDrivenByFormula" });
                }

                // Recorded alongside the two Yes/No switches so that the report lists all three
                // sweep dimensions in the same shape.
                switches["segmentLength"] = new JObject
                {
                    ["parameter"] = segLen == null ? null : OneLineDiagram.SegmentLength,
                    ["values"] = lengths.Count == 0
                        ? null
                        : (JToken)new JArray(lengths.Select(v => (JToken)McpGeom.Len(v)).ToArray()),
                    ["cycled"] = lengths.Count > 0
                };

                // null entry = don't change the switch (the family default)
                var vValues = vertical != null ? new bool?[] { false, true } : new bool?[] { null };
                // A one-element null array keeps a dimension's factor at 1 in the count, and the
                // loop still runs once with "leave unchanged".
                var eValues = existing != null ? new bool?[] { false, true } : new bool?[] { null };
                var lValues = lengths.Count > 0 ? lengths.Select(v => (double?)v).ToArray() : new double?[] { null };
                // The product is taken as a long so that the count reported in the error cannot
                // wrap. For example, 3 types × 2 × 2 × 4 lengths = 48 combinations.
                long count = (long)types.Count * vValues.Length * eValues.Length * lValues.Length;
                if (count > MaxCombinations)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"That is {count} combinations ({types.Count} types × {vValues.Length} × {eValues.Length} × {lValues.Length}); " +
                        $"the limit is {MaxCombinations}. Narrow it with familyTypes or fewer segmentLengths.",
                        new JObject { ["kind"] = "TooManyCombinations" });

                var states = new List<State>();
                using (new McpWriteScope(uiapp, 1))
                using (var group = new TransactionGroup(doc, "Flex family (MCP, rolled back)"))
                {
                    // Every RunOne commits its own transaction inside this group. The group's
                    // rollback in the finally block undoes all of them together, even when a
                    // RunOne call throws midway, and any failure of the rollback itself is
                    // swallowed.
                    group.Start();
                    try
                    {
                        // The loop order (type outermost, then length, vertical, existing) fixes
                        // the order of states, so "combinations" in the output follow it.
                        foreach (var ft in types)
                            foreach (var l in lValues)
                                foreach (var v in vValues)
                                    foreach (var e in eValues)
                                        states.Add(RunOne(doc, view, ft, vertical, v, existing, e, segLen, l));
                    }
                    finally { try { group.RollBack(); } catch { } }
                }

                // These checks run after the rollback, so they read only the values captured in
                // each State and never query the document.
                foreach (var st in states) CheckState(st, kind, issues);
                CrossCheck(states, kind, existing, vertical, issues);

                var arr = new JArray();
                foreach (var st in states)
                {
                    // Only switches that were actually set appear on an item. A null State field
                    // means the family default was left alone.
                    var item = new JObject { ["familyType"] = st.Type };
                    if (st.Vertical != null) item["vertical"] = st.Vertical.Value;
                    if (st.Existing != null) item["existing"] = st.Existing.Value;
                    if (st.Length != null) item["segmentLength"] = McpGeom.Len(st.Length.Value);
                    // A failure covers both a thrown exception and a commit that did not report
                    // Committed, and both leave the measurement fields empty.
                    var failed = !st.Committed;
                    item["status"] = failed ? "failed" : (st.Warnings.Count > 0 ? "warnings" : "ok");
                    if (st.Exception != null) item["exception"] = st.Exception;
                    // The same Revit message can be reported many times while one transaction
                    // runs, so each list is reduced to distinct strings.
                    if (st.Errors.Count > 0) item["revitErrors"] = new JArray(st.Errors.Distinct().ToArray());
                    if (st.Warnings.Count > 0) item["revitWarnings"] = new JArray(st.Warnings.Distinct().ToArray());
                    // Measurements are written only for committed states, because RunOne returns
                    // before measuring anything otherwise.
                    if (!failed)
                    {
                        item["visibleElementCount"] = st.Visible.Count;
                        if (st.Extents != null) item["extents"] = GraphicFamilyShared.Extents2D(st.Extents);
                        // Connection points are recorded for every kind, but they are only
                        // reported for devices.
                        if (kind == "device")
                            item["connectionPoints"] = new JArray(st.Points.Select(p => (JToken)new JObject
                            {
                                ["elementId"] = p.Item1, ["type"] = p.Item2,
                                ["x"] = McpGeom.Len(p.Item3.X), ["y"] = McpGeom.Len(p.Item3.Y)
                            }).ToArray());
                    }
                    arr.Add(item);
                }

                var result = FamilyManagerCommon.Header(doc);
                result["kind"] = kind;
                result["switches"] = switches;
                result["combinationCount"] = states.Count;
                // This counts failed combinations, not distinct issues.
                result["failedCount"] = states.Count(s => !s.Committed);
                // Info-level issues never raise the verdict. A single error makes it "problems",
                // even when there are also warnings.
                result["verdict"] = issues.Errors > 0 ? "problems" : issues.Warnings > 0 ? "warnings" : "ok";
                result["errorCount"] = issues.Errors;
                result["warningCount"] = issues.Warnings;
                result["issues"] = issues.ToJson();
                result["combinations"] = arr;
                result["note"] = "Every combination was rolled back: the family's types and values are exactly as before. " +
                    "Visibility is read from the family parameters linked to each element's Visible parameter; switches inside a NESTED family " +
                    "are not seen. export_view_image with familyDocument shows the family as it stands.";
                return (JToken)result;
            });
        }

        // ---------------------------------------------------------------
        // one switch
        // ---------------------------------------------------------------

        /// <summary>
        /// Resolves a flag parameter, records what was done, and — when the
        /// combinations will set it — checks it can actually switch anything.
        /// Returns null when the family has none (or it cannot be set), after
        /// recording why.
        /// </summary>
        private static FamilyParameter Switch(FamilyManager fm, string[] names, string key, bool wanted,
            JObject switches, Issues issues, string missingSeverity, string missingWhy)
        {
            // The switches entry is registered before any check, so every outcome, including a
            // failed one, leaves a record with a parameter name and a note.
            var p = GraphicFamilyShared.FindYesNo(fm, names);
            var item = new JObject
            {
                ["parameter"] = p != null ? FamilyManagerCommon.DefName(p) : null,
                ["cycled"] = false
            };
            switches[key] = item;
            // With a null missingSeverity the absence is only noted and no issue is raised.
            if (p == null)
            {
                item["note"] = $"No {string.Join(" / ", names)} parameter.";
                if (missingSeverity != null)
                    issues.Add(missingSeverity, key == "vertical" ? "NoVerticalSwitch" : "NoExistingSwitch",
                        $"The family has no {string.Join(" / ", names)} parameter. {missingWhy}");
                return null;
            }
            var name = FamilyManagerCommon.DefName(p);
            if (!GraphicFamilyShared.IsYesNo(p))
            {
                item["note"] = "Not a Yes/No parameter.";
                issues.Add("error", "SwitchNotYesNo",
                    $"'{name}' is not a Yes/No parameter, so it cannot work as the {key} switch.");
                return null;
            }
            // A type parameter is an error, but unlike the other cases it does not return. The
            // parameter can still be cycled, because RunOne sets values per current type. Its note
            // is overwritten if a later branch sets one.
            if (!p.IsInstance)
            {
                item["note"] = "Type parameter.";
                issues.Add("error", "SwitchIsTypeParameter",
                    $"'{name}' is a TYPE parameter. The {key} switch is set per placed graphic, which needs an instance parameter.");
            }
            // A formula-driven switch is returned as null even when cycling was requested, since
            // setting it would have no effect.
            var formula = FamilyManagerCommon.FormulaOf(p);
            if (formula != null)
            {
                item["note"] = $"Driven by the formula '{formula}'.";
                issues.Add("error", "SwitchDrivenByFormula",
                    $"'{name}' is driven by the formula '{formula}', so the value set on a placed graphic is ignored.",
                    fix: $"Clear it: edit_family op set_parameter parameter '{name}' formula null.");
                return null;
            }
            // This is reached only after the checks above, so a switch the caller chose not to
            // cycle is still validated and reported.
            if (!wanted)
            {
                item["note"] = "Not cycled (argument).";
                return null;
            }
            item["cycled"] = true;
            return p;
        }

        // ---------------------------------------------------------------
        // one combination: set, regenerate, measure, (roll back via the group)
        // ---------------------------------------------------------------

        private sealed class State
        {
            /// <summary>
            /// Type, Vertical, Existing and Length describe the inputs of one combination. A null
            /// value means that dimension was left at the family's value.
            /// </summary>
            public string Type;
            public bool? Vertical, Existing;
            public double? Length;
            /// <summary>
            /// This is true only when RunOne's transaction committed. Every measurement below it
            /// stays empty when it is false.
            /// </summary>
            public bool Committed;
            public string Exception;
            public readonly List<string> Errors = new List<string>();
            public readonly List<string> Warnings = new List<string>();
            /// <summary>
            /// These are the ids of the elements visible in this state. RunOne replaces the list
            /// through the out argument of VisibleExtents.
            /// </summary>
            public List<long> Visible = new List<long>();
            public BoundingBoxXYZ Extents;
            public readonly List<(long Id, string Type, XYZ Point)> Points = new List<(long, string, XYZ)>();
            /// <summary>
            /// This is read back from the current type after regeneration. It is filled whenever
            /// the family has the parameter, even if no lengths were cycled.
            /// </summary>
            public double? SegmentLength;

            /// <summary>
            /// Label doubles as the combination key in issues and as the grouping text in
            /// CrossCheck. For example, "'A' / horizontal / new" becomes "'A' / horizontal" there
            /// once " / new" is removed.
            /// </summary>
            public string Label()
            {
                var parts = new List<string> { $"'{Type}'" };
                if (Vertical != null) parts.Add(Vertical.Value ? "vertical" : "horizontal");
                if (Existing != null) parts.Add(Existing.Value ? "existing" : "new");
                if (Length != null) parts.Add("length " + GraphicFamilyShared.LenText(Length.Value));
                return string.Join(" / ", parts);
            }
        }

        private static State RunOne(Document doc, View view, FamilyType ft,
            FamilyParameter vertical, bool? v, FamilyParameter existing, bool? e,
            FamilyParameter segLen, double? l)
        {
            var fm = doc.FamilyManager;
            var st = new State { Type = FamilyManagerCommon.NameOf(ft), Vertical = v, Existing = e, Length = l };
            // The collector is attached before Start, so the failures raised by this transaction,
            // including those during Commit, end up in its lists.
            var fail = new FailureCollector();
            using (var t = new Transaction(doc, "Flex family"))
            {
                fail.Attach(t);
                t.Start();
                try
                {
                    // Type first: switch values are per type.
                    fm.CurrentType = ft;
                    // Yes/No parameters are set as the integers 1 and 0.
                    if (v != null) fm.Set(vertical, v.Value ? 1 : 0);
                    if (e != null) fm.Set(existing, e.Value ? 1 : 0);
                    if (l != null) fm.Set(segLen, l.Value);
                    // Regeneration sits inside the try, so a regeneration that throws becomes a
                    // recorded failed state rather than aborting the whole sweep.
                    doc.Regenerate();
                }
                catch (Exception ex)
                {
                    // On an exception the transaction is rolled back here. The messages collected
                    // so far are still copied over, and the state returns with Committed false.
                    st.Exception = ex.Message;
                    try { t.RollBack(); } catch { }
                    st.Errors.AddRange(fail.Errors);
                    st.Warnings.AddRange(fail.Warnings);
                    return st;
                }
                // Commit can return a status other than Committed when failures roll it back. That
                // case is kept as a failed state, with the collector's messages as the only
                // explanation.
                st.Committed = t.Commit() == TransactionStatus.Committed;
            }
            st.Errors.AddRange(fail.Errors);
            st.Warnings.AddRange(fail.Warnings);
            // Measuring happens here, after the commit and before the group rollback, while the
            // document still holds this combination's values.
            if (!st.Committed) return st;

            st.Extents = GraphicFamilyShared.VisibleExtents(doc, view, out st.Visible);
            foreach (var cp in GraphicFamilyShared.ConnectionPoints(doc))
            {
                try
                {
                    // A point whose symbol is missing gets the empty string as its type.
                    var kind = cp.Symbol?.Name ?? "";
                    // Each point is read in its own try, so a point whose insertion point cannot
                    // be read is silently left out of Points, and so out of every check.
                    st.Points.Add((cp.Id.GetIdValue(), kind, DMUtil.InsertionPoint(cp)));
                }
                catch { }
            }
            if (segLen != null)
                try
                {
                    // The value is read from the type made current at the start of RunOne. It is
                    // stored only when that type holds a value.
                    var ft2 = fm.CurrentType;
                    if (ft2 != null && ft2.HasValue(segLen)) st.SegmentLength = ft2.AsDouble(segLen);
                }
                catch { }
            return st;
        }

        // ---------------------------------------------------------------
        // per-state and cross-state checks
        // ---------------------------------------------------------------

        private static void CheckState(State st, string kind, Issues issues)
        {
            var where = st.Label();
            // A failed state produces one error and stops, because it has no geometry to check.
            // The message prefers the exception text over the joined Revit errors.
            if (!st.Committed)
            {
                var msg = st.Exception ?? string.Join(" ", st.Errors.Distinct());
                issues.Add("error", "RegenerationFailed",
                    "Revit could not regenerate the family in this state: " + (string.IsNullOrWhiteSpace(msg) ? "rolled back with no message" : msg),
                    combination: where,
                    fix: "Usually an over-constrained dimension or a label that cannot reach a value (a length driven to 0 or negative). describe_family_graphics lists the dimensions and their labels.");
                return;
            }
            foreach (var w in st.Warnings.Distinct())
                issues.Add("warning", "RevitWarning", "Revit warned: " + w, combination: where);

            // Nothing visible is reported as an error, and the geometric checks are skipped since
            // they would have no extents.
            if (st.Visible.Count == 0)
            {
                issues.Add("error", "NothingVisible",
                    "No graphics are visible in this state, so the placed graphic would draw nothing.",
                    combination: where,
                    fix: "Check the Visible links (describe_family_graphics visibleWhen) — every element is switched off here.");
                return;
            }
            if (st.Extents == null) return;

            // Only X and Y are tested against the box widened by Tol. For example, with extents
            // from X 0 to 1, a point at X 1.02 is past 1.01 and is flagged.
            if (kind == "device")
            {
                foreach (var cp in st.Points)
                {
                    // The message contains the coordinates, so points at different positions stay
                    // separate issues after deduplication.
                    if (cp.Point.X < st.Extents.Min.X - Tol || cp.Point.X > st.Extents.Max.X + Tol ||
                        cp.Point.Y < st.Extents.Min.Y - Tol || cp.Point.Y > st.Extents.Max.Y + Tol)
                        issues.Add("warning", "ConnectionPointOffGraphic",
                            $"Connection point {cp.Id} ('{cp.Type}') at {GraphicFamilyShared.XyText(cp.Point)} is outside the visible graphics " +
                            $"{GraphicFamilyShared.XyText(st.Extents.Min)}–{GraphicFamilyShared.XyText(st.Extents.Max)} ({McpUnits.LengthSymbol}), so the wire " +
                            "would stop short of (or past) the symbol.",
                            combination: where, elementId: cp.Id,
                            fix: "Lock it to a reference plane the graphics move with (annotate op alignment), or move it (transform_elements op move).");
                }
            }
            else if (st.SegmentLength != null)
            {
                var seg = st.SegmentLength.Value;
                var xmin = st.Extents.Min.X;
                var xmax = st.Extents.Max.X;
                // For example, with a segment of 2, a graphic ending at 1.5 is too short, one
                // ending at 2.05 is too long, and one ending at 2.005 passes both checks.
                if (xmax < seg - Tol)
                    issues.Add("warning", "GraphicShorterThanSegment",
                        $"With {OneLineDiagram.SegmentLength} = {GraphicFamilyShared.LenText(seg)} the graphics end at x = {GraphicFamilyShared.LenText(xmax)}, " +
                        "so the wire stops short of the next device.",
                        combination: where,
                        fix: $"Lock the segment line's end to a reference plane labeled {OneLineDiagram.SegmentLength}.");
                if (xmax > seg + Tol)
                    issues.Add("warning", "GraphicLongerThanSegment",
                        $"With {OneLineDiagram.SegmentLength} = {GraphicFamilyShared.LenText(seg)} the graphics reach x = {GraphicFamilyShared.LenText(xmax)}, past the segment's end, " +
                        "so they overlap the next device.",
                        combination: where);
                // The graphics must start at or after x = 0, the insertion point, within the same
                // 0.01 slack as Tol.
                if (xmin < -0.01)
                    issues.Add("warning", "GraphicBeforeSegmentStart",
                        $"The graphics start at x = {GraphicFamilyShared.LenText(xmin)}, before the insertion point, so they overlap the previous device.",
                        combination: where);
            }
        }

        /// <summary>
        /// The cross-state findings: a switch that changes nothing that is
        /// drawn, and anything that moves between the two states of a switch.
        /// </summary>
        private static void CrossCheck(List<State> states, string kind,
            FamilyParameter existing, FamilyParameter vertical, Issues issues)
        {
            // Failed states are left out, so a pair with one failed side is skipped instead of
            // being compared.
            var ok = states.Where(s => s.Committed).ToList();

            // --- Existing --------------------------------------------------
            if (existing != null)
            {
                // The grouping key holds every dimension except existing, so each group pairs the
                // new and existing versions of one combination.
                foreach (var grp in ok.GroupBy(s => (s.Type, s.Vertical, s.Length)))
                {
                    var falses = grp.FirstOrDefault(s => s.Existing == false);
                    var trues = grp.FirstOrDefault(s => s.Existing == true);
                    if (falses == null || trues == null) continue;
                    var where = falses.Label().Replace(" / new", "");
                    // Comparing element ids means the switch counts as having an effect only if it
                    // changes which elements are visible, not where they sit.
                    if (SameSet(falses.Visible, trues.Visible))
                        issues.Add("warning", "ExistingSwitchHasNoEffect",
                            $"Turning on {FamilyManagerCommon.DefName(existing)} changes nothing that is drawn, so an existing graphic looks exactly like a new one.",
                            combination: where,
                            fix: "Link the new graphics' Visible to the New parameter and the existing graphics' Visible to Existing (visibleParameter on the drawing tools).");
                    foreach (var p in falses.Points)
                    {
                        // The lookup is by element id. A point missing from the existing state
                        // yields the default tuple with a null Type and is skipped. DistanceTo
                        // measures in 3D.
                        var q = trues.Points.FirstOrDefault(x => x.Id == p.Id);
                        if (q.Type != null && q.Point.DistanceTo(p.Point) > Tol)
                            issues.Add("warning", "ConnectionPointMovesWithExisting",
                                $"Connection point {p.Id} ('{p.Type}') moves from {GraphicFamilyShared.XyText(p.Point)} to {GraphicFamilyShared.XyText(q.Point)} ({McpUnits.LengthSymbol}) when the graphic is existing, " +
                                "so feeders attach somewhere else on an existing graphic.",
                                combination: where, elementId: p.Id);
                    }
                }
            }

            // --- Segment Vertical -----------------------------------------
            if (vertical != null && kind == "wire")
            {
                foreach (var grp in ok.GroupBy(s => (s.Type, s.Existing, s.Length)))
                {
                    var h = grp.FirstOrDefault(s => s.Vertical == false);
                    var vr = grp.FirstOrDefault(s => s.Vertical == true);
                    if (h == null || vr == null) continue;
                    // This requires both the same visible elements and extents within Tol. A
                    // change in either counts as an effect.
                    if (SameSet(h.Visible, vr.Visible) && SameBox(h.Extents, vr.Extents))
                        issues.Add("info", "VerticalSwitchHasNoEffect",
                            $"{OneLineDiagram.SegmentVertical} changes nothing that is drawn. Fine for a symmetric symbol; a feeder ID or text that should stay upright on vertical runs needs graphics switched by it.",
                            combination: h.Label().Replace(" / horizontal", ""));
                }
            }
        }

        /// <summary>
        /// The order of elements does not matter, so {1, 2} and {2, 1} count as the same set.
        /// </summary>
        private static bool SameSet(List<long> a, List<long> b) =>
            a.Count == b.Count && !a.Except(b).Any();

        /// <summary>
        /// Two null boxes match and one null box does not. Otherwise both corners must lie within
        /// Tol in 3D.
        /// </summary>
        private static bool SameBox(BoundingBoxXYZ a, BoundingBoxXYZ b) =>
            a == null ? b == null : b != null && a.Min.DistanceTo(b.Min) < Tol && a.Max.DistanceTo(b.Max) < Tol;

        // ---------------------------------------------------------------
        // issues — deduplicated, with the combinations they were seen in
        // ---------------------------------------------------------------

        private sealed class Issues
        {
            /// <summary>
            /// These count distinct issues rather than occurrences, and info-level issues are not
            /// counted.
            /// </summary>
            public int Errors;
            public int Warnings;
            private readonly List<JObject> _list = new List<JObject>();

            public void Add(string severity, string code, string message,
                string combination = null, long? elementId = null, string fix = null)
            {
                // Deduplication is by code and message only. The first occurrence's severity,
                // element id and fix are kept, and later calls can only add combinations.
                var existing = _list.FirstOrDefault(x => (string)x["code"] == code && (string)x["message"] == message);
                if (existing == null)
                {
                    existing = new JObject { ["severity"] = severity, ["code"] = code, ["message"] = message };
                    if (elementId != null) existing["elementId"] = elementId.Value;
                    if (fix != null) existing["fix"] = fix;
                    // The combinations array exists only if the first occurrence had a
                    // combination. Later combinations for an issue created without one are
                    // dropped, because arr is null.
                    if (combination != null) existing["combinations"] = new JArray();
                    _list.Add(existing);
                    if (severity == "error") Errors++; else if (severity == "warning") Warnings++;
                }
                if (combination != null)
                {
                    var arr = existing["combinations"] as JArray;
                    // Each combination label is listed once, in the order it was first seen.
                    if (arr != null && !arr.Any(t => (string)t == combination)) arr.Add(combination);
                }
            }

            /// <summary>
            /// Issues are output in the order they were first raised.
            /// </summary>
            public JArray ToJson() => new JArray(_list.ToArray());
        }
    }
}
