/*
 * Validates a batch of level entries, then creates each level and the plan views it asks for, and
 * returns a JSON summary. Every check runs before the write callback, so a bad entry throws before
 * Level.Create is reached for any level. This includes name clashes with existing levels and with
 * earlier entries in the same call. The floor and ceiling view family types are looked up once and
 * shared by all levels. When a type is missing, the result gets a note instead of an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// <c>create_levels</c> — add building storeys at the elevations given and, optionally, a floor
    /// and ceiling plan view of each.
    /// </summary>
    internal static class CreateLevelsTool
    {
        /// <summary>
        /// Size checks run before dispatching, so an empty or oversized list never reaches the
        /// document. A missing or non-array levels value is rejected the same way as an empty one.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            JToken raw = args?["levels"];
            JArray items = raw as JArray;
            if (items == null || items.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "levels is required: [{elevation, name?, planViews?, isBuildingStory?}].");
            // The cap of 100 entries also bounds the plan views one call can create, at two per
            // level, to 200.
            if (items.Count > 100)
                throw new McpException(McpErrorCodes.InvalidParams, "At most 100 levels per call.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;

                // Seeded with the existing level names and compared case-insensitively. A false
                // result from Add below therefore catches both a clash with the model and a repeat
                // within this call; for example 'Level 2' and 'level 2' collide.
                HashSet<string> taken = new HashSet<string>(
                    new FilteredElementCollector(doc).OfClass(typeof(Level))
                        .Select(l => GridShared.NameOf(l)), StringComparer.OrdinalIgnoreCase);

                List<(double Elevation, string Name, List<string> PlanViews, bool? IsStory)> specs =
                    new List<(double, string, List<string>, bool?)>();
                foreach (JToken token in items)
                {
                    JObject o = token as JObject;
                    if (o == null)
                        throw new McpException(McpErrorCodes.InvalidParams, "Each levels entry must be an object.");
                    // Stays null when elevation is absent, which is the only case rejected here.
                    double? elevation = McpUnits.ReadLength(o["elevation"], "elevation");
                    if (!elevation.HasValue)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            "Each level needs elevation (in the document's length unit, " + McpUnits.LengthSymbol + ").");

                    double z = elevation.Value;
                    // The name is optional; without one, the level keeps the name Level.Create
                    // gives it. A given name is trimmed before the duplicate check, so ' L1 ' and
                    // 'L1' count as the same name.
                    string name = o.Value<string>("name");
                    if (name != null)
                    {
                        name = name.Trim();
                        if (name.Length == 0)
                            throw new McpException(McpErrorCodes.InvalidParams, "A level name cannot be empty.");
                        if (!taken.Add(name))
                            throw new McpException(McpErrorCodes.InvalidParams,
                                "A level named '" + name + "' already exists (or is named twice in this call).",
                                new JObject { ["kind"] = "NameInUse" });
                    }

                    // When planViews is absent or not an array, both kinds are made, while an
                    // empty array makes no views. Entries are compared exactly, so 'FloorPlan' or
                    // a null entry is rejected.
                    JArray plans = o["planViews"] as JArray;
                    List<string> views = plans?.Select(v => v?.ToString()).ToList()
                                         ?? new List<string> { "floorPlan", "ceilingPlan" };
                    foreach (string v in views)
                    {
                        if (v != "floorPlan" && v != "ceilingPlan")
                            throw new McpException(McpErrorCodes.InvalidParams,
                                "planViews entry '" + v + "' must be 'floorPlan' or 'ceilingPlan'.");
                    }

                    // IsStory stays null when isBuildingStory is absent, which leaves that
                    // parameter untouched below.
                    specs.Add((z, name, views, o.Value<bool?>("isBuildingStory")));
                }

                // Only the first type of each family is used, and either may be null when the
                // project has none.
                ViewFamilyType floorType = ViewToolsShared.TypesOf(doc, ViewFamily.FloorPlan).FirstOrDefault();
                ViewFamilyType ceilingType = ViewToolsShared.TypesOf(doc, ViewFamily.CeilingPlan).FirstOrDefault();
                JToken written = McpWriteScope.Write(uiapp, doc, "Create levels", () =>
                {
                    JArray done = new JArray();
                    JArray notes = new JArray();
                    foreach (var spec in specs)
                    {
                        Level level = Level.Create(doc, spec.Elevation);
                        // The requested elevation is re-applied when the created level's elevation
                        // differs from it by more than 1e-9.
                        if (Math.Abs(level.Elevation - spec.Elevation) > 1e-9)
                            level.Elevation = spec.Elevation;
                        if (spec.Name != null)
                            level.Name = spec.Name;
                        if (spec.IsStory.HasValue)
                            level.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY)?.Set(spec.IsStory.Value ? 1 : 0);

                        JArray views = new JArray();
                        foreach (string kind in spec.PlanViews)
                        {
                            ViewFamilyType t = kind == "floorPlan" ? floorType : ceilingType;
                            if (t == null)
                            {
                                notes.Add("No " + kind + " view type in this project; level '" + level.Name + "' got no " + kind + ".");
                                continue;
                            }
                            ViewPlan vp = ViewPlan.Create(doc, t.Id, level.Id);
                            views.Add(new JObject
                            {
                                ["kind"] = kind,
                                ["viewId"] = vp.Id.GetIdValue(),
                                ["name"] = vp.Name,
                            });
                        }

                        string formatted = null;
                        // The formatted elevation is best-effort: any exception leaves it null,
                        // and it is then reported as an empty string.
                        try { formatted = level.get_Parameter(BuiltInParameter.LEVEL_ELEV)?.AsValueString(); }
                        catch { }

                        done.Add(new JObject
                        {
                            ["levelId"] = level.Id.GetIdValue(),
                            ["name"] = level.Name,
                            ["elevation"] = McpGeom.Len(level.Elevation),
                            ["elevationFormatted"] = formatted ?? "",
                            ["projectElevation"] = McpGeom.Len(level.ProjectElevation),
                            ["views"] = views,
                        });
                    }
                    JObject outLevels = new JObject { ["createdCount"] = done.Count, ["levels"] = done };
                    // Notes appear only when a requested view was skipped for lack of a view type.
                    if (notes.Count > 0) outLevels["notes"] = notes;
                    return outLevels;
                });
                return written;
            });
        }
    }
}
