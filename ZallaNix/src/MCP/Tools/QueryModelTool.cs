/*
 * Answers a query_model request by collecting Revit elements from the host document or from a
 * linked model, then returning per-category, type, level, design option and phase counts plus an
 * id-sorted, capped list of element ids. ExecuteAsync first rebuilds the arguments under canonical
 * key names. Inside RevitDispatcher.RunAsync it validates the scope options and builds one or two
 * FilteredElementCollectors with category, bounding-box and parameter filters. It then narrows the
 * matches with name and level post-filters, the plan view range and finally the selection, in that
 * order. Parameter filters become Revit filter rules once the parameter's storage type and unit
 * spec are looked up, so numeric values can be converted from the reporting unit into internal
 * units. Warnings from the view range check and the level-name check are collected in one array
 * and attached to the reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Runs a filtered Revit element query on the Revit main thread and summarises the matches.
    /// </summary>
    internal static class QueryModelTool
    {
        /// <summary>
        /// Caps three things: the family breakdown, the element-id lists inside view range
        /// warnings, and the second argument handed to ArgParse.ReadMaxResults.
        /// </summary>
        private const int FamilyBreakdownCap = 50;

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // Only keys listed in InputKeys survive, so later reads use the canonical camelCase
            // names even when the caller sent snake_case; the raw args are still what
            // DocumentTarget.ResolveAny receives.
            JObject input = ResolveInput(args);
            return RevitDispatcher.RunAsync(uiapp =>
            {
                // The query runs against the targeted document.
                UIDocument uidoc = DocumentTarget.ResolveAny(uiapp, args);
                Document doc = uidoc.Document;
                // A missing document ends the query before any option is read or validated.
                if (doc == null) throw new McpException(McpErrorCode.ServerError,
                    "No active document.", new JObject { ["kind"] = "NoActiveDocument" });
                bool isFamilyDoc = doc.IsFamilyDocument;

                // A null linkInstanceId means the host document is queried; a value makes
                // LinkScope.Open supply the linked document and its host transform.
                var linkInstanceId = input.Value<long?>("linkInstanceId");
                string bbSpaceRaw  = input.Value<string>("boundingBoxSpace");
                // A missing boundingBoxSpace defaults to "host", and the comparison ignores case
                // and surrounding spaces, so " Link " becomes "link"; the error message still
                // echoes the raw value.
                string bbSpace     = (bbSpaceRaw ?? "host").Trim().ToLowerInvariant();
                if (bbSpace != "host" && bbSpace != "link")
                    throw new McpException(McpErrorCode.InvalidParams,
                        $"Unknown boundingBoxSpace '{bbSpaceRaw}'. Use 'host' (default) or 'link'.");
                if (bbSpace == "link" && !linkInstanceId.HasValue)
                    throw new McpException(McpErrorCode.InvalidParams,
                        "boundingBoxSpace=\"link\" applies only when linkInstanceId is set — a host-document query's boundingBox is already in host coordinates. Drop it, or pass linkInstanceId.");
                // Collectors, post-filters, the level note and the analysis all read scopeDoc,
                // while the view lookups and the selection keep using the host document.
                var scope = LinkScope.Open(doc, linkInstanceId);
                Document scopeDoc = scope.Doc;
                // The inverse transform is needed only when a link is queried with a box given in
                // host coordinates, because BuildCollector then maps that box into the link's
                // space; in link space, or for host queries, the box is used unchanged.
                Transform? hostToLinkXform = (scope.IsLink && bbSpace == "host")
                    ? scope.ToHost.Inverse : (Transform?)null;

                // The AllViews default leaves scopeViewId null, so the collector spans the whole
                // document.
                string searchScope = input.Value<string>("searchScope") ?? "AllViews";
                bool selectedOnly  = input.Value<bool?>("selectedOnly") ?? false;
                // Parsing of maxResults is delegated to ArgParse; further down, a value of zero or
                // less withholds the ids and int.MaxValue is reported as "all".
                int maxResults     = ArgParse.ReadMaxResults(input, FamilyBreakdownCap);
                string inclusionMode = input.Value<string>("elementInclusionMode") ?? "InstancesOnly";

                ElementId? scopeViewId = null;
                // These checks read the raw searchScope, and the remaining scope branches are
                // reached only for host queries, so scopeViewId stays null whenever a link is
                // queried.
                if (linkInstanceId.HasValue)
                {
                    if (selectedOnly) throw new McpException(McpErrorCode.InvalidParams,
                        "selectedOnly applies only to the host document — selection is a host-UI concept, and a linked model's elements cannot be selected. Drop selectedOnly, or query without linkInstanceId.");
                    if (input.Value<string>("searchScope") == "CurrentView")
                        throw new McpException(McpErrorCode.InvalidParams,
                            "searchScope='CurrentView' applies only to the host document — views are a host concept and cannot scope a linked model's collector. Drop searchScope, or query without linkInstanceId.");
                }
                else if (searchScope == "CurrentView")
                {
                    // Reading the active view may throw; a throw and a null result both end in the
                    // NoActiveView error below.
                    try { scopeViewId = uidoc.ActiveView?.Id; } catch { scopeViewId = null; }
                    if (scopeViewId == null)
                        throw new McpException(McpErrorCode.DocumentConstraintViolated,
                            isFamilyDoc
                                ? "'" + doc.Title + "' is a family document open in the BACKGROUND, so it has no active view to scope to. Use searchScope='AllViews' (the default) — a family's elements are not view-scoped the way a project's are."
                                : "searchScope=CurrentView requires an active view.",
                            new JObject { ["kind"] = "NoActiveView" });
                }
                else if (searchScope == "SpecificView")
                {
                    long? id = input.Value<long?>("viewId");
                    if (id == null) throw new McpException(McpErrorCode.InvalidParams,
                        "searchScope=SpecificView requires viewId.");
                    // The view is looked up in the host document, which is the collector's
                    // document here, because this branch runs only without linkInstanceId.
                    scopeViewId = id.Value.MakeElementId();
                    View v = doc.GetElement(scopeViewId) as View;
                    if (v == null) throw new McpException(McpErrorCode.ViewNotFound,
                        $"viewId {id.Value} is not a view.", new JObject { ["kind"] = "NotAView" });
                    // Rejecting templates here means the view-scoped collector constructor is
                    // never handed one.
                    if (v.IsTemplate) throw new McpException(McpErrorCode.DocumentConstraintViolated,
                        $"viewId {id.Value} is a view template; cannot collect from it.",
                        new JObject { ["kind"] = "ViewIsTemplate" });
                }
                else if (searchScope != "AllViews")
                {
                    throw new McpException(McpErrorCode.InvalidParams,
                        $"Unknown searchScope '{searchScope}'.");
                }

                ICollection<Element> results;
                // One collector can be limited either to element types or to non-types, so both
                // are run and joined. GroupBy on the id keeps the first occurrence of each
                // element, which places instances before types.
                if (inclusionMode == "TypesAndInstances")
                {
                    ICollection<Element> insts = BuildCollector(scopeDoc, scopeViewId, input, isTypes: false, hostToLinkXform);
                    ICollection<Element> types = BuildCollector(scopeDoc, scopeViewId, input, isTypes: true, hostToLinkXform);
                    results = insts.Concat(types).GroupBy(e => e.Id.GetIdValue()).Select(g => g.First()).ToList();
                }
                else if (inclusionMode == "TypesOnly")
                {
                    results = BuildCollector(scopeDoc, scopeViewId, input, isTypes: true, hostToLinkXform);
                }
                else if (inclusionMode == "InstancesOnly")
                {
                    results = BuildCollector(scopeDoc, scopeViewId, input, isTypes: false, hostToLinkXform);
                }
                else
                {
                    throw new McpException(McpErrorCode.InvalidParams,
                        $"Unknown elementInclusionMode '{inclusionMode}'.");
                }

                // Name and level post-filters run against scopeDoc, so level names are those of
                // the linked model when linkInstanceId is set.
                results = ApplyPostFilters(results, scopeDoc, input);

                // Shared by ApplyPlanViewRange and the level-name note; the warnings key is only
                // written when this array is non-empty.
                var warnings = new JArray();
                bool includeOutsideViewRange = input.Value<bool?>("includeOutsideViewRange") ?? false;
                // The view range check needs a plan view in the host document. ReferenceEquals
                // rules out link queries, and a CurrentView or SpecificView id that is not a
                // ViewPlan skips the check.
                if (scopeViewId != null && ReferenceEquals(scopeDoc, doc) &&
                    doc.GetElement(scopeViewId) is ViewPlan planView)
                    results = ApplyPlanViewRange(doc, planView, results, includeOutsideViewRange, warnings);

                if (selectedOnly)
                {
                    // A family document without focus yields no selection, so the query stops with
                    // an explicit error instead of returning an empty result.
                    if (isFamilyDoc && !DocumentTarget.IsActiveDocument(uiapp, doc))
                        throw new McpException(McpErrorCode.DocumentConstraintViolated,
                            "selectedOnly needs a selection, and '" + doc.Title + "' is a family document open in the BACKGROUND — Revit only reports a selection for the document that has focus. Drop selectedOnly, or open the family in the Revit UI.",
                            new JObject { ["kind"] = "SelectionUnavailable" });
                    // Ids are compared as numeric values, so matching does not depend on which
                    // ElementId instance each side holds.
                    var selSet = new HashSet<long>(uidoc.Selection.GetElementIds().Select(id => id.GetIdValue()));
                    results = results.Where(e => selSet.Contains(e.Id.GetIdValue())).ToList();
                    // The filter runs before this test, so with an empty selection results is
                    // already empty. The early reply then reports zero elements in its analysis
                    // and carries no elementIds and no warnings.
                    if (selSet.Count == 0)
                        return (JToken)new JObject
                        {
                            ["outcome"] = "No elements selected.",
                            ["results"] = new JObject { ["analysis"] = BuildAnalysis(scopeDoc, results) }
                        };
                }

                JObject analysis = BuildAnalysis(scopeDoc, results);
                var resultsObj = new JObject { ["analysis"] = analysis };

                // totalCount is taken after every filter, so it counts the same elements the
                // analysis describes, not what the collector first returned.
                int totalCount = results.Count;
                string outcome;
                // A zero or negative limit still returns the analysis; only the id list is
                // withheld.
                if (maxResults <= 0)
                {
                    outcome = $"Found {totalCount} elements; returning no ids because maxResults is 0. " +
                              "Set maxResults to a positive number (or \"all\") to retrieve ids.";
                }
                else
                {
                    // Sorting by id value makes truncation repeatable. With 120 matches and
                    // maxResults 50, the 50 lowest ids are returned and the outcome reports 50 of
                    // 120.
                    List<Element> ordered = results.OrderBy(e => e.Id.GetIdValue()).ToList();
                    List<long> take = ordered.Take(maxResults).Select(e => e.Id.GetIdValue()).ToList();
                    resultsObj["elementIds"] = new JArray(take.Cast<object>().ToArray());
                    outcome = take.Count < totalCount
                        ? $"Found {totalCount} elements; returning the first {take.Count} by ElementId ascending (truncated by MaxResults={(maxResults == int.MaxValue ? "all" : maxResults.ToString())})."
                        : $"Found {totalCount} elements, and returning all of them.";
                }

                JObject outcomeObj = new JObject { ["outcome"] = outcome, ["results"] = resultsObj };
                // Replies from a family document carry its title and a flag, so callers can tell a
                // family query from a project query.
                if (isFamilyDoc) { outcomeObj["familyDocument"] = doc.Title; outcomeObj["documentIsFamily"] = true; }
                JObject? levelNote = UnmatchedLevelNameNote(scopeDoc, input);
                // The level-name note is inserted at index 0, so it comes before any view range
                // warnings already collected.
                if (levelNote != null) warnings.Insert(0, levelNote);
                if (warnings.Count > 0) outcomeObj["warnings"] = warnings;
                return outcomeObj;
            });
        }

        /// <summary>
        /// In a floor, engineering or area plan, leaves out matches whose bounding box lies wholly
        /// above the view's Top or below its View Depth (unless <paramref name="keep"/> is set) and
        /// reports them, together with family instances lying below the Bottom, as warnings.
        /// </summary>
        private static ICollection<Element> ApplyPlanViewRange(Document doc, ViewPlan plan,
            ICollection<Element> matches, bool keep, JArray warnings)
        {
            // Only these three plan types are checked; other ViewPlan kinds, such as ceiling
            // plans, get their matches back untouched and no warning.
            if (plan.ViewType != ViewType.FloorPlan
                && plan.ViewType != ViewType.EngineeringPlan
                && plan.ViewType != ViewType.AreaPlan) return matches;

            PlanViewRange range;
            // An unreadable view range keeps every match and records one ViewRangeNotChecked
            // warning.
            try { range = plan.GetViewRange(); }
            catch
            {
                NotChecked("its view range could not be read, so results were not checked against it");
                return matches;
            }
            // When a plane is Unlimited, Top falls back to +infinity and View Depth and Bottom to
            // -infinity, so an unlimited plane never excludes anything.
            double top    = PlaneZ(doc, plan, range, PlanViewPlane.TopClipPlane,    double.PositiveInfinity);
            double low    = PlaneZ(doc, plan, range, PlanViewPlane.ViewDepthPlane,  double.NegativeInfinity);
            double bottom = PlaneZ(doc, plan, range, PlanViewPlane.BottomClipPlane, double.NegativeInfinity);
            // The check is abandoned only when both Top and View Depth fail to resolve; a single
            // NaN is replaced below by its open bound.
            if (double.IsNaN(top) && double.IsNaN(low))
            {
                NotChecked("the levels its view range refers to could not be resolved, so results were not checked against it");
                return matches;
            }
            // An unresolved plane bounds nothing, so the check still runs on the planes that resolved.
            if (double.IsNaN(top)) { NotChecked("the level of its Top plane could not be resolved, so results were not checked against the Top"); top = double.PositiveInfinity; }
            if (double.IsNaN(low)) { NotChecked("the level of its View Depth plane could not be resolved, so results were not checked against the lower bound"); low = double.NegativeInfinity; }
            // Bottom feeds only the below-Bottom warning, so an unresolved Bottom switches that
            // warning off without adding a note.
            if (double.IsNaN(bottom)) bottom = double.NegativeInfinity;

            // Plan regions change the view range locally, so the check is skipped for them.
            bool hasRegions;
            // Counts the plan regions the view-scoped collector finds; if counting throws, the
            // check runs as though there were none.
            try { hasRegions = new FilteredElementCollector(doc, plan.Id)
                    .OfCategory(BuiltInCategory.OST_PlanRegion).GetElementCount() > 0; }
            catch { hasRegions = false; }
            if (hasRegions)
            {
                NotChecked("it has plan regions, which change the view range locally, so results were not checked against the view range");
                return matches;
            }

            var kept = new List<Element>(matches.Count);
            var outside = new List<long>();
            var below = new List<long>();
            foreach (Element e in matches)
            {
                BoundingBoxXYZ bb = null;
                // Element types are not given a box, so they always stay in the results.
                if (!(e is ElementType))
                {
                    try { bb = e.get_BoundingBox(null); } catch { bb = null; }
                }
                // A 1e-3 margin keeps elements that touch a plane. With Top at 10.0, a box whose
                // Min.Z is 10.0005 counts as inside, while 10.002 counts as above. Boxes are read
                // with a null view, so they are model extents rather than view-specific boxes.
                bool wholly = bb != null && (bb.Min.Z > top + 1e-3 || bb.Max.Z < low - 1e-3);
                if (wholly) outside.Add(e.Id.GetIdValue());
                else if (bb != null && e is FamilyInstance && bb.Max.Z < bottom - 1e-3) below.Add(e.Id.GetIdValue());

                // Without keep, only wholly outside elements are dropped; elements whose box could
                // not be read are kept.
                if (!wholly || keep) kept.Add(e);
            }

            if (below.Count > 0)
            {
                // Ids are sorted and then capped at FamilyBreakdownCap inside the warning, while
                // count still gives the full number.
                below.Sort();
                warnings.Add(new JObject
                {
                    ["kind"]      = "BelowBottomClip",
                    ["message"]   = $"{below.Count} family instance(s) lie wholly below the Bottom of '{plan.Name}' but within " +
                                    "its View Depth. Revit normally draws only floors, stairs and similar there, so these are " +
                                    "probably not drawn in the plan; they are included in the results.",
                    ["count"]     = below.Count,
                    ["elementIds"]= new JArray(below.Take(FamilyBreakdownCap).Cast<object>().ToArray()),
                    ["viewBottomElevation"]   = double.IsInfinity(bottom) ? JValue.CreateNull() : McpGeom.Len(bottom),
                    ["viewDepthElevation"] = double.IsInfinity(low) ? JValue.CreateNull() : McpGeom.Len(low)
                });
            }
            // The message wording depends on keep, but the same ids are listed either way.
            if (outside.Count > 0)
            {
                outside.Sort();
                warnings.Add(new JObject
                {
                    ["kind"]                 = "OutsideViewRange",
                    ["message"]              = keep
                        ? $"{outside.Count} result(s) lie wholly outside the view range of '{plan.Name}' and are NOT drawn in it; " +
                          "they are included because includeOutsideViewRange=true."
                        : $"{outside.Count} element(s) the view collector returned lie wholly outside the view range of '{plan.Name}' " +
                          "(above its Top or below its View Depth), so the plan does not draw them; they were left out. " +
                          "Pass includeOutsideViewRange=true to keep them.",
                    ["count"]                = outside.Count,
                    ["elementIds"]           = new JArray(outside.Take(FamilyBreakdownCap).Cast<object>().ToArray()),
                    ["viewTopElevation"]     = double.IsInfinity(top) ? JValue.CreateNull() : McpGeom.Len(top),
                    ["viewBottomElevation"]     = double.IsInfinity(bottom) ? JValue.CreateNull() : McpGeom.Len(bottom),
                    ["viewDepthElevation"]   = double.IsInfinity(low) ? JValue.CreateNull() : McpGeom.Len(low)
                });
            }
            // The kept list holds the matches in their original order.
            return kept;

            // A local helper, so every skip reason shares one warning kind and names the view.
            void NotChecked(string why)
            {
                warnings.Add(new JObject
                {
                    ["kind"]    = "ViewRangeNotChecked",
                    ["message"] = $"View '{plan.Name}': {why}; some results may not be drawn in the plan."
                });
            }
        }

        /// <summary>
        /// Elevation of a range plane: the level it refers to plus the range's offset for that
        /// plane. Double.NaN when the level cannot be resolved; <paramref name="unlimited"/> when
        /// the plane is unlimited or has no adjacent story to refer to.
        /// </summary>
        private static double PlaneZ(Document doc, ViewPlan plan, PlanViewRange range,
                                     PlanViewPlane which, double unlimited)
        {
            // GetLevelId returns either a real level id or one of the PlanViewRange alias ids
            // handled below.
            ElementId levelId = range.GetLevelId(which);
            if (levelId == PlanViewRange.Unlimited) return unlimited;

            // Current, LevelAbove and LevelBelow are aliases, not level element ids.
            Level level;
            // Current resolves to the plan's own level; if GenLevel is null, the NaN check below
            // catches it.
            if (levelId == PlanViewRange.Current) level = plan.GenLevel;
            else if (levelId == PlanViewRange.LevelAbove || levelId == PlanViewRange.LevelBelow)
            {
                if (plan.GenLevel == null) return double.NaN;
                level = AdjacentStory(doc, plan.GenLevel, above: levelId == PlanViewRange.LevelAbove);
                // An alias with no neighbouring storey behaves like Unlimited, as with LevelAbove
                // on the topmost storey.
                if (level == null) return unlimited;  // nothing above the top/below the bottom storey
            }
            else level = doc.GetElement(levelId) as Level;
            // A level id that does not resolve to a Level gives NaN, which the caller reports as
            // an unresolved plane.
            if (level == null) return double.NaN;

            // For example, a level at ProjectElevation 3.0 with an offset of 2.3 gives a plane at
            // 5.3, in Revit internal units.
            return level.ProjectElevation + range.GetOffset(which);
        }

        /// <summary>
        /// The storey immediately above (or below) <paramref name="from"/>, ignoring levels that
        /// are not building stories.
        /// </summary>
        private static Level AdjacentStory(Document doc, Level from, bool above)
        {
            // Levels within 1e-6 of the starting elevation are ignored in both directions, so a
            // second level at the same height is never taken as the neighbour.
            double elev = from.ProjectElevation;
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .Where(l => l.Id != from.Id && IsLevelAStory(l));
            // Above returns the lowest storey strictly higher, below returns the highest storey
            // strictly lower, and null is returned when there is none.
            return above
                ? levels.Where(l => l.ProjectElevation > elev + 1e-6).OrderBy(l => l.ProjectElevation).FirstOrDefault()
                : levels.Where(l => l.ProjectElevation < elev - 1e-6).OrderByDescending(l => l.ProjectElevation).FirstOrDefault();
        }

        /// <summary>
        /// Whether a level is marked as a building story; a level whose flag cannot be read counts
        /// as one.
        /// </summary>
        internal static bool IsLevelAStory(Level l)
        {
            try
            {
                // A missing parameter yields null, and null != 0 is true, so such a level also
                // counts as a story.
                return l.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY)?.AsInteger() != 0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// The keys query_model reads.
        /// </summary>
        private static readonly string[] InputKeys = new[]
        {
            "searchScope", "viewId", "selectedOnly", "maxResults", "elementInclusionMode",
            "categories", "elementNameFilters", "familyNameFilters", "levelNameFilters",
            "parameterFilters", "boundingBox", "boundingBoxFilteringMode", "boundingBoxSpace",
            "linkInstanceId", "includeOutsideViewRange"
        };

        /// <summary>
        /// Rebuild the input from the known query keys, matching each argument name regardless of
        /// case and separators (so snake_case spellings are accepted). Anything else is dropped.
        /// </summary>
        private static JObject ResolveInput(JObject args)
        {
            // Each known key is copied at most once, and DeepClone detaches the value so input
            // shares no tokens with the caller's args.
            var input = new JObject();
            foreach (string key in InputKeys)
            {
                // Pick returns the first property whose normalised name matches, so if args holds
                // both "maxResults" and "max_results", whichever comes first wins.
                JToken v = Pick(args, key);
                if (v != null) input[key] = v.DeepClone();
            }
            return input;
        }

        private static JToken Pick(JObject o, string canonical)
        {
            if (o == null) return null;
            // The canonical key is normalised the same way as each argument name, so both sides
            // are compared in one form.
            string want = NormalizeKey(canonical);
            foreach (JProperty p in o.Properties())
                if (NormalizeKey(p.Name) == want) return p.Value;
            return null;
        }

        private static string NormalizeKey(string s)
        {
            // Keeps only letters and digits and lower-cases them, so "search_scope",
            // "Search-Scope" and "searchScope" all become "searchscope"; a null name becomes an
            // empty string.
            return new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        }

        private static ICollection<Element> BuildCollector(Document doc, ElementId? scopeViewId,
                                                          JObject input, bool isTypes,
                                                          Transform hostToTarget = null)
        {
            // With a view id, only elements the view-scoped collector returns are considered;
            // otherwise the whole document is searched.
            FilteredElementCollector a = scopeViewId != null
                ? new FilteredElementCollector(doc, scopeViewId)
                : new FilteredElementCollector(doc);

            // The split between types and instances is applied first, so every later filter sees
            // only one kind of element.
            a = isTypes ? a.WhereElementIsElementType() : a.WhereElementIsNotElementType();

            // Category names parse case-insensitively, so "ost_walls" matches OST_Walls. Blank
            // entries are skipped and an unknown name stops the whole query, while a list holding
            // only blanks adds no category filter.
            if (input["categories"] is JArray cats && cats.Count > 0)
            {
                var catList = new List<BuiltInCategory>();
                foreach (JToken t in cats)
                {
                    string name = t?.Value<string>();
                    if (string.IsNullOrEmpty(name)) continue;
                    if (!Enum.TryParse(name, ignoreCase: true, out BuiltInCategory bic))
                        throw new McpException(McpErrorCode.InvalidParams,
                            $"Unknown BuiltInCategory '{name}'. Use enum names like OST_Walls, OST_Rooms.");
                    catList.Add(bic);
                }
                if (catList.Count > 0)
                    a = a.WherePasses(new ElementMulticategoryFilter(catList));
            }

            if (input["boundingBox"] is JObject bb)
            {
                // The corners are read in the caller's coordinates; for a link queried in host
                // space they are transformed next.
                XYZ min = ArgParse.ReadPoint(bb["minXYZ"] as JObject, "boundingBox.minXYZ", qualityChecks: true);
                XYZ max = ArgParse.ReadPoint(bb["maxXYZ"] as JObject, "boundingBox.maxXYZ", qualityChecks: true);
                // With hostToTarget set, the box becomes an axis-aligned outline in the link's
                // coordinates.
                Outline outline = hostToTarget != null
                    ? AxisAlignedHull(min, max, hostToTarget)
                    : new Outline(min, max);
                // Any mode other than exactly "ElementsInside", including a misspelt one, falls
                // back to intersection.
                string bbFilteringMode = input.Value<string>("boundingBoxFilteringMode") ?? "ElementsIntersecting";
                ElementFilter filter = bbFilteringMode == "ElementsInside"
                    ? (ElementFilter)new BoundingBoxIsInsideFilter(outline)
                    : new BoundingBoxIntersectsFilter(outline);
                a = a.WherePasses(filter);
            }

            if (input["parameterFilters"] is JArray pfs)
            {
                // Each parameter filter adds its own WherePasses, so several filters must all
                // match; entries that are not objects are skipped.
                foreach (JToken t in pfs)
                {
                    if (t is not JObject pf) continue;
                    FilterRule rule = BuildParameterRule(doc, pf, input, scopeViewId, isTypes);
                    a = a.WherePasses(new ElementParameterFilter(rule));
                }
            }

            // ToElements materialises the collector, so later LINQ steps can enumerate the list
            // more than once.
            return a.ToElements();
        }

        private static FilterRule BuildParameterRule(Document doc, JObject pf, JObject input,
                                                     ElementId? scopeViewId, bool isTypes)
        {
            // parameterName and comparisonType are required, while a missing value becomes empty
            // text that the rules then match literally.
            string paramName = pf.Value<string>("parameterName")
                               ?? throw new McpException(McpErrorCode.InvalidParams, "parameterFilters[].parameterName is required.");
            string comparison = pf.Value<string>("comparisonType")
                                ?? throw new McpException(McpErrorCode.InvalidParams, "parameterFilters[].comparisonType is required.");
            string value = pf.Value<string>("value") ?? "";

            // The parameter id and its metadata are resolved before the switch, so each rule can
            // be typed to the parameter's storage.
            ElementId paramId = ResolveParameterId(doc, paramName);
            ParamMeta meta = ResolveParamMeta(doc, paramId, paramName, input, scopeViewId, isTypes);
            StorageType? st = meta.Storage;

            switch (comparison)
            {
                // Equals on a String parameter is settled here; every other storage type falls
                // through to the typed equality rules after the switch.
                case "Equals":
                    if (st == StorageType.String) return StrEqualsRule(paramId, value);
                    break;

                // Contains, StartsWith and EndsWith always build case-sensitive text rules,
                // whatever the parameter's storage type.
                case "Contains":
                    return StrContainsRule(paramId, value);

                case "StartsWith":
                    return StrBeginsWithRule(paramId, value);

                case "EndsWith":
                    return StrEndsWithRule(paramId, value);

                // Integer parameters compare against an integer, Double parameters against a value
                // converted into internal units, and parameters of unknown storage against a bare
                // number with no conversion. String and ElementId storage are rejected.
                case "GreaterThan":
                    if (st == StorageType.Integer) return ParameterFilterRuleFactory.CreateGreaterRule(paramId, ParseInt(value));
                    if (st == StorageType.Double)  return ParameterFilterRuleFactory.CreateGreaterRule(paramId, QuantityOrThrow(doc, meta.Spec, value), 1e-6);
                    if (st == null)                return ParameterFilterRuleFactory.CreateGreaterRule(paramId, ParseDouble(value), 1e-6);
                    throw new McpException(McpErrorCode.InvalidParams,
                        $"Comparison '{comparison}' not supported for parameter storage type {(st.HasValue ? st.ToString() : "unknown")}.");

                case "LessThan":
                    if (st == StorageType.Integer) return ParameterFilterRuleFactory.CreateLessRule(paramId, ParseInt(value));
                    if (st == StorageType.Double)  return ParameterFilterRuleFactory.CreateLessRule(paramId, QuantityOrThrow(doc, meta.Spec, value), 1e-6);
                    if (st == null)                return ParameterFilterRuleFactory.CreateLessRule(paramId, ParseDouble(value), 1e-6);
                    throw new McpException(McpErrorCode.InvalidParams,
                        $"Comparison '{comparison}' not supported for parameter storage type {(st.HasValue ? st.ToString() : "unknown")}.");

                default:
                    throw new McpException(McpErrorCode.InvalidParams, $"Unknown comparisonType '{comparison}'.");
            }

            // Equality on ElementId storage parses the value as a numeric id, for example "12345".
            if (st == StorageType.Integer) return ParameterFilterRuleFactory.CreateEqualsRule(paramId, ParseInt(value));
            if (st == StorageType.ElementId) return ParameterFilterRuleFactory.CreateEqualsRule(paramId, ParseLong(value).MakeElementId());
            if (st == StorageType.Double)
            {
                // A value that looks numeric but is not a bare number is read as a units-qualified quantity.
                if (McpUnits.LooksLikeNumber(value) && !TryParseDouble(value, out _))
                    return ParameterFilterRuleFactory.CreateEqualsRule(paramId,
                        QuantityOrThrow(doc, meta.Spec, value), 1e-6);
                // A bare number is converted from the reporting unit. The match tolerance comes
                // from McpUnits for the spec, or 1e-6 when no spec resolved.
                if (TryQuantity(doc, meta.Spec, value, out double equalsIn))
                    return ParameterFilterRuleFactory.CreateEqualsRule(paramId, equalsIn,
                        meta.Spec != null ? McpUnits.MatchTolerance(doc, meta.Spec) : 1e-6);
                // Text that is neither a number nor a readable quantity falls back to a text
                // equality rule.
                return StrEqualsRule(paramId, value);
            }
            // Unknown storage, and any storage type not handled above, is compared as exact text.
            return StrEqualsRule(paramId, value);
        }

        /// <summary>
        /// All four string rules are case-sensitive, unlike the case-insensitive substring matching
        /// of the name post-filters.
        /// </summary>
        private static FilterRule StrEqualsRule(ElementId id, string v)
            => ParameterFilterRuleFactory.CreateEqualsRule(id, v, caseSensitive: true);

        internal static FilterRule StrContainsRule(ElementId id, string v)
            => ParameterFilterRuleFactory.CreateContainsRule(id, v, caseSensitive: true);

        private static FilterRule StrBeginsWithRule(ElementId id, string v)
            => ParameterFilterRuleFactory.CreateBeginsWithRule(id, v, caseSensitive: true);

        private static FilterRule StrEndsWithRule(ElementId id, string v)
            => ParameterFilterRuleFactory.CreateEndsWithRule(id, v, caseSensitive: true);

        /// <summary>
        /// Resolve a parameter by BuiltInParameter enum-name, GUID (as a string), or project-parameter name.
        /// </summary>
        private static ElementId ResolveParameterId(Document doc, string name)
        {
            // Enum.TryParse is called without ignoreCase, so a built-in parameter name must match
            // the enum's exact casing; other spellings fall through to the GUID and name lookups.
            if (Enum.TryParse(name, out BuiltInParameter bip) && bip != BuiltInParameter.INVALID)
            {
                // Built-in parameters that ManagedParameters marks hidden are refused with
                // guidance instead of being filtered on.
                if (ManagedParameters.TryGetNativeRule(bip, out ManagedParameters.NativeParameterRule nat) && nat.Hide)
                    throw new McpException(McpErrorCode.ParameterInvalidElementType,
                        $"Cannot filter on '{name}': it is a stock Revit parameter {McpServerHost.Product} never writes, so filtering on it would match on a stale value. {ManagedParameters.GuidanceFor(nat, doc)}",
                        new JObject { ["kind"] = "ProductOwnedParameter" });
                return new ElementId(bip);
            }
            // A GUID that matches no shared parameter is not an error; the name lookup is still
            // tried.
            if (Guid.TryParse(name, out Guid guid))
            {
                SharedParameterElement sp = new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement))
                    .Cast<SharedParameterElement>()
                    .FirstOrDefault(s => s.GuidValue == guid);
                if (sp != null) return sp.Id;
            }
            // The project-parameter name match ignores case and takes the first ParameterElement
            // found.
            Element pe = new FilteredElementCollector(doc).OfClass(typeof(ParameterElement))
                .FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (pe != null) return pe.Id;
            throw new McpException(McpErrorCode.InvalidParams,
                $"Parameter '{name}' not found (tried BuiltInParameter, GUID, project parameter name).");
        }

        /// <summary>
        /// The filtered parameter's storage type and measurable unit spec, when they can be resolved.
        /// </summary>
        private struct ParamMeta
        {
            /// <summary>
            /// Null means the storage type could not be determined, and callers then treat the
            /// value as text or as a bare number.
            /// </summary>
            public StorageType? Storage;
            /// <summary>
            /// Null unless the data type is measurable, so unit conversion is skipped for text,
            /// integer and Yes/No parameters.
            /// </summary>
            public ForgeTypeId Spec;
        }

        private static ParamMeta ResolveParamMeta(Document doc, ElementId paramId, string originalName,
                                                  JObject input, ElementId scopeViewId, bool isTypes)
        {
            // A ParameterElement carries its definition's data type. An id that does not resolve
            // to one, or whose definition cannot be read, moves on to the sample lookup.
            if (doc.GetElement(paramId) is ParameterElement pe)
            {
                try
                {
                    ForgeTypeId dataType = pe.GetDefinition().GetDataType();
                    return new ParamMeta { Storage = StorageFromSpec(dataType), Spec = MeasurableOrNull(dataType) };
                }
                catch { /* fall through to the built-in parameter lookup */ }
            }

            // A built-in parameter's storage type and spec are borrowed from a real element's
            // parameter.
            if (Enum.TryParse(originalName, out BuiltInParameter bip) && bip != BuiltInParameter.INVALID)
            {
                Parameter sample = FindSampleParameter(doc, bip, input, scopeViewId, isTypes);
                if (sample != null)
                {
                    ForgeTypeId spec = null;
                    try { spec = sample.Definition?.GetDataType(); }
                    catch { /* unreadable */ }
                    return new ParamMeta { Storage = sample.StorageType, Spec = MeasurableOrNull(spec) };
                }
            }

            // When nothing resolved, both fields are null, so comparisons fall back to bare
            // numbers or text.
            return new ParamMeta { Storage = null, Spec = null };
        }

        private static StorageType? StorageFromSpec(ForgeTypeId spec)
        {
            try
            {
                // Text specs map to String, integer and Yes/No specs to Integer, and any
                // measurable spec to Double; every other spec gives null.
                if (spec == SpecTypeId.String.Text || spec == SpecTypeId.String.MultilineText)
                    return StorageType.String;
                if (spec == SpecTypeId.Int.Integer || spec == SpecTypeId.Boolean.YesNo)
                    return StorageType.Integer;
                if (UnitUtils.IsMeasurableSpec(spec))
                    return StorageType.Double;
            }
            catch { /* unrecognised spec */ }
            return null;
        }

        /// <summary>A data type's spec when it is measurable (unit-bearing); null otherwise.</summary>
        private static ForgeTypeId MeasurableOrNull(ForgeTypeId spec)
        {
            // A null spec, a non-measurable spec and a throwing check all give null.
            try { return spec != null && UnitUtils.IsMeasurableSpec(spec) ? spec : null; }
            catch { return null; }
        }

        private static Parameter FindSampleParameter(Document doc, BuiltInParameter bip, JObject input,
                                                     ElementId scopeViewId, bool isTypes)
        {
            try
            {
                // The sample collector repeats BuildCollector's view, type and category limits, so
                // the sample comes from the same kind of element that is being filtered.
                FilteredElementCollector c = scopeViewId != null
                    ? new FilteredElementCollector(doc, scopeViewId)
                    : new FilteredElementCollector(doc);
                c = isTypes ? c.WhereElementIsElementType() : c.WhereElementIsNotElementType();

                if (input["categories"] is JArray cats && cats.Count > 0)
                {
                    var catList = new List<BuiltInCategory>();
                    foreach (JToken t in cats)
                    {
                        string name = t?.Value<string>();
                        if (string.IsNullOrEmpty(name)) continue;
                        // Unknown names are just skipped here, because BuildCollector has already
                        // rejected them before this runs.
                        if (Enum.TryParse(name, ignoreCase: true, out BuiltInCategory bic)) catList.Add(bic);
                    }
                    if (catList.Count > 0)
                        c = c.WherePasses(new ElementMulticategoryFilter(catList));
                }

                // The first element that carries the parameter decides storage and spec for every
                // element the rule will test.
                foreach (Element e in c)
                {
                    Parameter p = null;
                    try { p = e.get_Parameter(bip); } catch { /* not on this element */ }
                    if (p != null) return p;
                }
            }
            catch { /* treat as unavailable; fall through to string semantics */ }
            return null;
        }

        /// <summary>All eight corners of a box mapped and hulled axis-aligned (exact for axis-aligned
        /// source boxes; an over-approximation when the source is already rotated).</summary>
        private static Outline AxisAlignedHull(XYZ min, XYZ max, Transform t)
        {
            // Starting the extremes at MaxValue and MinValue lets the first mapped corner set
            // every bound.
            double xMin = double.MaxValue, yMin = double.MaxValue, zMin = double.MaxValue;
            double xMax = double.MinValue, yMax = double.MinValue, zMax = double.MinValue;
            double[] xs = { min.X, max.X }, ys = { min.Y, max.Y }, zs = { min.Z, max.Z };
            // All eight corners are mapped because a rotation can move any of them to an extreme.
            // For example, the box (0,0,0)-(2,1,0) rotated 90° about Z maps its corners to (0,0),
            // (0,2), (-1,0) and (-1,2), giving the outline (-1,0,0)-(0,2,0).
            foreach (double x in xs)
                foreach (double y in ys)
                    foreach (double z in zs)
                    {
                        XYZ p = t.OfPoint(new XYZ(x, y, z));
                        if (p.X < xMin) xMin = p.X; if (p.Y < yMin) yMin = p.Y; if (p.Z < zMin) zMin = p.Z;
                        if (p.X > xMax) xMax = p.X; if (p.Y > yMax) yMax = p.Y; if (p.Z > zMax) zMax = p.Z;
                    }
            return new Outline(new XYZ(xMin, yMin, zMin), new XYZ(xMax, yMax, zMax));
        }

        /// <summary>A value in the parameter's reporting unit converted to the internal unit. A
        /// parameter with no resolvable unit spec passes the number through unchanged.</summary>
        private static double ToInternal(Document doc, ForgeTypeId spec, double reportValue)
        {
            if (spec != null)
            {
                // McpUnits.For picks the document's reporting unit for the spec; when it returns
                // null, the value passes through unchanged.
                McpUnits.ReportUnit u = McpUnits.For(doc, spec);
                if (u != null) return u.ToInternal(reportValue);
            }
            return reportValue;
        }

        /// <summary>Strict number -> report value. See McpUnits.TryParseBareNumber.</summary>
        private static bool TryParseDouble(string s, out double d) => McpUnits.TryParseBareNumber(s, out d);

        /// <summary>A parameterFilters value for a measurable parameter: either a bare number in the
        /// reporting unit or a units-qualified quantity ("20in"). False when it cannot be read, so
        /// the caller falls back to plain text matching.</summary>
        private static bool TryQuantity(Document doc, ForgeTypeId spec, string value, out double internalValue)
        {
            // A bare number is tried first and converted from the reporting unit; only non-bare
            // text reaches the quantity parser.
            if (TryParseDouble(value, out double d)) { internalValue = ToInternal(doc, spec, d); return true; }
            internalValue = 0;
            // Without a spec there is no unit to parse against, so non-bare text counts as
            // unreadable.
            if (spec == null) return false;
            // Any parse error becomes false, which lets the Equals path fall back to text
            // matching.
            try { internalValue = McpUnits.ParseQuantity(doc, spec, value, "parameterFilters value", out _); return true; }
            catch { return false; }
        }

        /// <summary>Number for comparison filters; a value that cannot be read is rejected.</summary>
        private static double QuantityOrThrow(Document doc, ForgeTypeId spec, string value)
        {
            // Ordering comparisons have no text fallback, so unreadable input is an error here.
            if (!TryQuantity(doc, spec, value, out double d))
                throw new McpException(McpErrorCode.InvalidParams,
                    $"parameterFilters value '{value}' must be a number (in the reporting unit " +
                    $"get_element_data uses, with '.' as the decimal point and no digit grouping) or "+
                    $"a number with its unit for a numeric comparison.");
            return d;
        }

        /// <summary>
        /// Used for comparisons on parameters of unknown storage, where no unit conversion is
        /// applied.
        /// </summary>
        private static double ParseDouble(string s)
        {
            if (!TryParseDouble(s, out double d))
                throw new McpException(McpErrorCode.InvalidParams,
                    $"parameterFilters value '{s}' must be a number for a numeric comparison.");
            return d;
        }

        private static int ParseInt(string s)
        {
            if (!ArgParse.TryParseInteger(s, out int i))
                throw new McpException(McpErrorCode.InvalidParams,
                    $"parameterFilters value '{s}' must be an integer (true/false for a Yes/No parameter) for a numeric comparison.");
            return i;
        }

        private static long ParseLong(string s)
        {
            // Invariant culture with the Integer style accepts a leading sign but rejects group
            // separators and decimals.
            if (!long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v))
                throw new McpException(McpErrorCode.InvalidParams,
                    $"parameterFilters value '{s}' must be an integer (ElementId) for this comparison.");
            return v;
        }

        private static ICollection<Element> ApplyPostFilters(ICollection<Element> elements, Document doc, JObject input)
        {
            // Each list drops null and empty entries, so a list holding only blanks applies no
            // filter.
            List<string> elemNameFilters = ReadStringArray(input["elementNameFilters"]);
            List<string> famNameFilters  = ReadStringArray(input["familyNameFilters"]);
            List<string> lvlNameFilters  = ReadStringArray(input["levelNameFilters"]);
            // With no name filters, the incoming collection is returned as it is, without copying.
            if (elemNameFilters.Count == 0 && famNameFilters.Count == 0 && lvlNameFilters.Count == 0)
                return elements;

            var filtered = new List<Element>(elements.Count);
            foreach (Element e in elements)
            {
                // Within one list any entry may match as a case-insensitive substring, and across
                // lists all must match. For example, elementNameFilters ["door","win"] keep
                // "Single Door" and "Window 1" but drop "Wall".
                if (elemNameFilters.Count > 0)
                {
                    string name = e.Name ?? "";
                    if (!elemNameFilters.Any(f => name.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                }
                if (famNameFilters.Count > 0)
                {
                    string fam = FamilyNameOf(e);
                    // Elements with no family name, such as walls and other elements that are
                    // neither FamilyInstance nor ElementType, fail any familyNameFilters.
                    if (fam == null || !famNameFilters.Any(f => fam.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                }
                if (lvlNameFilters.Count > 0)
                {
                    string lvl = LevelNameOf(doc, e);
                    // Elements whose level name cannot be resolved fail any levelNameFilters.
                    if (lvl == null || !lvlNameFilters.Any(f => lvl.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                }
                filtered.Add(e);
            }
            return filtered;
        }

        private static List<string> ReadStringArray(JToken tok)
        {
            // A non-array token, including a missing key, yields an empty list.
            if (tok is not JArray arr) return new List<string>();
            return arr.Select(t => t?.Value<string>()).Where(s => !string.IsNullOrEmpty(s)).ToList();
        }

        private static string FamilyNameOf(Element e)
        {
            // For an instance the family comes from its symbol, and a null symbol gives null.
            if (e is FamilyInstance fi) return fi.Symbol?.FamilyName;
            if (e is ElementType et) return et.FamilyName;
            return null;
        }

        private static string LevelNameOf(Document doc, Element e) => ArgParse.ResolveLevelName(doc, e);

        /// <summary>
        /// A levelNameFilters value that names no level in the model filters every element out.
        /// Flag the unmatched filter values and list the levels that do exist, so callers can
        /// correct the query.
        /// </summary>
        private static JObject UnmatchedLevelNameNote(Document doc, JObject input)
        {
            // Uses the same case-insensitive substring test as ApplyPostFilters, so a filter
            // counts as matched when any level name contains it.
            List<string> filters = ReadStringArray(input["levelNameFilters"]);
            if (filters.Count == 0) return null;
            List<string> available;
            try
            {
                // Null and unreadable names are dropped before sorting; the levels come from
                // scopeDoc, so for a link they are the link's own levels.
                available = McpSort.Names(
                    new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                        .Select(l => { try { return l.Name ?? ""; } catch { return ""; } })
                        .Where(n => n.Length > 0));
            }
            catch { return null; }   // a level-enumeration hiccup must not fail the whole query
            // For example, levels "Level 1" and "Level 2" with filters ["level 1","L9"] leave only
            // "L9" unmatched.
            List<string> unmatched = filters
                .Where(f => !available.Any(n => n.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            // When every filter matches some level, no note is returned and no warning is added.
            if (unmatched.Count == 0) return null;
            return new JObject
            {
                ["kind"] = "LevelNameFilterMatchedNothing",
                ["unmatchedLevelNameFilters"] = new JArray(unmatched.Select(u => (JToken)u).ToArray()),
                ["availableLevelNames"] = new JArray(available.Select(n => (JToken)n).ToArray()),
                ["message"] = "levelNameFilters " + string.Join(", ", unmatched.Select(u => "'" + u + "'"))
                    + " match no level name in '" + doc.Title + "', so those filters can only exclude "
                    + "everything. The level names in that document are listed in availableLevelNames. "
                    + "NOTE a linked model has its OWN level names, which commonly differ from the host's "
                    + "— list them with list_levels + the same linkInstanceId."
            };
        }

        private static JObject BuildAnalysis(Document doc, ICollection<Element> elements)
        {
            var cats = new Dictionary<string, int>();
            var levels = new Dictionary<string, int>();
            var designOpts = new Dictionary<string, int>();
            var phases = new Dictionary<string, int>();
            var families = new Dictionary<string, int>();
            // Caches each type id's label, so elements sharing a type need only one GetElement
            // lookup; a null label is cached as well.
            var typeCache = new Dictionary<ElementId, string>();

            foreach (Element e in elements)
            {
                string typeLabel = null;
                try
                {
                    ElementId tid = e.GetTypeId();
                    if (tid != null && tid != ElementId.InvalidElementId)
                    {
                        if (!typeCache.TryGetValue(tid, out typeLabel))
                        {
                            var et = doc.GetElement(tid) as ElementType;
                            // Labels read "Family: Type", or just the type name when the family
                            // name is empty; elements without a type are counted under "(no
                            // type)".
                            typeLabel = et != null ? (string.IsNullOrEmpty(et.FamilyName) ? et.Name : et.FamilyName + ": " + et.Name) : null;
                            typeCache[tid] = typeLabel;
                        }
                    }
                }
                catch { /* tolerant */ }
                // Every element is counted exactly once in the family breakdown, so before capping
                // its totals sum to totalElements.
                Bump(families, string.IsNullOrEmpty(typeLabel) ? "(no type)" : typeLabel);

                string catKey;
                if (e.Category != null)
                {
                    BuiltInCategory bic = e.Category.GetBuiltInCategory();
                    // Categories are keyed by BuiltInCategory name when there is one, otherwise by
                    // the category's display name.
                    catKey = bic != BuiltInCategory.INVALID ? bic.ToString() : e.Category.Name;
                }
                else catKey = "(no category)";
                Bump(cats, catKey);

                string lvlName = LevelNameOf(doc, e);
                // Elements without a level name are left out of the level breakdown, so its totals
                // can be below totalElements.
                if (!string.IsNullOrEmpty(lvlName)) Bump(levels, lvlName);

                // Each tally has its own try block, so a property that throws for one element
                // leaves that element's other tallies intact.
                try
                {
                    DesignOption dop = e.DesignOption;
                    if (dop != null && dop.Id != ElementId.InvalidElementId)
                    {
                        string setName = null;
                        // The option set name comes from OPTION_SET_ID; if it cannot be read, the
                        // option name is used alone.
                        try { setName = doc.GetElement(dop.get_Parameter(BuiltInParameter.OPTION_SET_ID)?.AsElementId() ?? ElementId.InvalidElementId)?.Name; }
                        catch { /* tolerant */ }
                        Bump(designOpts, string.IsNullOrEmpty(setName) ? dop.Name : setName + ": " + dop.Name);
                    }
                }
                catch { /* tolerant */ }

                try
                {
                    // Keys combine the created and demolished phases, for example "A (demolished
                    // in B)", and elements with neither phase are not counted.
                    string created = PhaseName(doc, e.CreatedPhaseId);
                    string demo = PhaseName(doc, e.DemolishedPhaseId);
                    if (created != null || demo != null)
                        Bump(phases, demo == null ? created : (created ?? "(no phase created)") + " (demolished in " + demo + ")");
                }
                catch { /* tolerant */ }
            }

            var a = new JObject
            {
                ["totalElements"]         = elements.Count,
                ["categoryBreakdown"]     = ToJObject(cats),
                ["familyBreakdown"]       = ToJObject(families, FamilyBreakdownCap),
                ["levelBreakdown"]        = ToJObject(levels),
                ["designOptionBreakdown"] = ToJObject(designOpts),
                ["phaseBreakdown"]        = ToJObject(phases)
            };
            // For example, 73 distinct type labels keep the 50 most frequent in familyBreakdown
            // and set familyBreakdownOmitted to 23.
            if (families.Count > FamilyBreakdownCap)
                a["familyBreakdownOmitted"] = families.Count - FamilyBreakdownCap;
            return a;
        }

        private static string PhaseName(Document doc, ElementId id)
        {
            if (id == null || id == ElementId.InvalidElementId) return null;
            // A phase id that resolves to no element is shown as its numeric id, and so is one
            // whose lookup throws.
            try { return doc.GetElement(id)?.Name ?? id.GetIdValue().ToString(CultureInfo.InvariantCulture); }
            catch { return id.GetIdValue().ToString(CultureInfo.InvariantCulture); }
        }

        private static void Bump<TKey>(Dictionary<TKey, int> map, TKey key)
        {
            // A missing key starts at 1; an existing key is incremented.
            if (map.TryGetValue(key, out int n)) map[key] = n + 1;
            else map[key] = 1;
        }

        private static JObject ToJObject(Dictionary<string, int> map, int cap = int.MaxValue)
        {
            var o = new JObject();
            // Entries are written in descending count order and cap keeps only the first ones;
            // with the default cap every entry is written.
            foreach (var kvp in map.OrderByDescending(p => p.Value).Take(cap)) o[kvp.Key] = kvp.Value;
            return o;
        }
    }
}
