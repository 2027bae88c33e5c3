/*
 * Two MCP tools edit electrical settings by the same pattern: read the action, resolve the
 * document on the Revit dispatcher, look up the existing element by id or name, enforce the
 * preconditions for create, edit or delete, then apply changes inside McpWriteScope.Write and
 * return rows from before and after. The load-classification tool can link a classification to a
 * demand factor given by id or name. The demand-factor tool parses a rule and a table of ranges,
 * scaling percentages and converting load bounds before calling SetValues. Deleting a demand
 * factor is refused while any load classification still points at it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Electrical load classifications (create/edit/delete: name, abbreviation, demand factor).
    /// </summary>
    internal static class EditLoadClassificationTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            args = args ?? new JObject();
            string action = ElectricalSettingsShared.Action(args, "create", "edit", "delete");
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                // current is the existing classification found from loadClassificationId or name:
                // for create it is a name clash, for edit and delete the target.
                var current = ElectricalSettingsShared.Find<ElectricalLoadClassification>(doc, args, "loadClassificationId", "load classification");
                string name = args.Value<string>("name")?.Trim();
                ElementId demand = null;
                if (args["demandFactor"] != null)
                {
                    // demandFactor may be a number or a name; NameArg turns it into the id or name
                    // argument that Find reads, so 42 and "42" both search by id.
                    var d = ElectricalSettingsShared.Find<ElectricalDemandFactorDefinition>(doc, NameArg(args["demandFactor"]), "id", "demand factor");
                    if (d == null) throw new McpException(McpErrorCodes.InvalidParams, "demandFactor: no demand factor '" + args["demandFactor"] + "' (describe_electrical_settings sections ['demand_factors']).", new JObject { ["kind"] = "NotFound" });
                    demand = d.Id;
                }

                if (action == "create")
                {
                    if (string.IsNullOrEmpty(name)) throw new McpException(McpErrorCodes.InvalidParams, "create needs name.");
                    if (current != null) throw new McpException(McpErrorCodes.InvalidParams, "A load classification named '" + current.Name + "' already exists; use action 'edit'.",
                        new JObject { ["kind"] = "NameInUse" });
                }
                else if (current == null) throw new McpException(McpErrorCodes.InvalidParams, "Pass loadClassificationId or name.", new JObject { ["kind"] = "NotFound" });
                // before stays null on create, which is why the response adds before only when it
                // is present.
                var before = current == null ? null : ElectricalSettingsShared.LoadClassRow(doc, current);

                if (action == "delete")
                {
                    var deleted = McpWriteScope.Write(uiapp, doc, "Delete load classification", () => { doc.Delete(current.Id); return new JObject(); });
                    deleted["deleted"] = before;
                    return deleted;
                }

                string newName = args.Value<string>("newName")?.Trim();
                // On create there is no element yet, so InvalidElementId is passed as the id to
                // leave out of the clash check.
                ElectricalSettingsShared.CheckNewName<ElectricalLoadClassification>(doc, newName, current?.Id ?? ElementId.InvalidElementId, "load classification");
                var data = McpWriteScope.Write(uiapp, doc, action == "create" ? "Create load classification" : "Edit load classification", () =>
                {
                    // Create and edit share one body: create first makes the element under name,
                    // then the same optional fields apply, so a newName given on create renames it
                    // right away.
                    if (current == null) current = ElectricalLoadClassification.Create(doc, name);
                    if (!string.IsNullOrEmpty(newName) && newName != current.Name) current.Name = newName;
                    // abbreviation is applied whenever the key is present, even when its value is
                    // empty.
                    if (args["abbreviation"] != null) current.Abbreviation = args.Value<string>("abbreviation");
                    if (demand != null) current.DemandFactorId = demand;
                    return new JObject();
                });
                data["created"] = action == "create";
                if (before != null) data["before"] = before;
                data["after"] = ElectricalSettingsShared.LoadClassRow(doc, current);
                return data;
            });
        }

        /// <summary>
        /// Integer text, after trimming, becomes {id: n} and any other text becomes {name: s}; for
        /// example " 123 " gives id 123, "Lighting" gives a name, and a number too large for long
        /// stays a name.
        /// </summary>
        private static JObject NameArg(JToken t)
        {
            string s = t.ToString().Trim();
            return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                ? new JObject { ["id"] = long.Parse(s, CultureInfo.InvariantCulture) }
                : new JObject { ["name"] = s };
        }
    }

    /// <summary>
    /// Electrical demand factors (create/edit/delete). A table needs values the way Revit needs
    /// them: Constant = one row, Number of devices = Quantity ranges, load rules = VA ranges
    /// — and 0.75 is 75%, 75 is 75%.
    /// </summary>
    internal static class EditDemandFactorTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            args = args ?? new JObject();
            string action = ElectricalSettingsShared.Action(args, "create", "edit", "delete");
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                // current is the existing definition found from demandFactorId or name, with the
                // same clash and target roles as in the load-classification tool.
                var current = ElectricalSettingsShared.Find<ElectricalDemandFactorDefinition>(doc, args, "demandFactorId", "demand factor");
                string name = args.Value<string>("name")?.Trim();

                if (action == "create")
                {
                    if (string.IsNullOrEmpty(name)) throw new McpException(McpErrorCodes.InvalidParams, "create needs name.");
                    if (current != null) throw new McpException(McpErrorCodes.InvalidParams, "A demand factor named '" + current.Name + "' already exists; use action 'edit'.",
                        new JObject { ["kind"] = "NameInUse" });
                    if (args["rule"] == null) throw new McpException(McpErrorCodes.InvalidParams, "create needs rule and values.");
                }
                else if (current == null) throw new McpException(McpErrorCodes.InvalidParams, "Pass demandFactorId or name.", new JObject { ["kind"] = "NotFound" });
                var before = current == null ? null : ElectricalSettingsShared.DemandRow(current);

                if (action == "delete")
                {
                    // Scans every load classification in the document for one whose DemandFactorId
                    // equals this definition; any match is listed by name and blocks the delete.
                    var users = new FilteredElementCollector(doc).OfClass(typeof(ElectricalLoadClassification)).Cast<ElectricalLoadClassification>()
                        .Where(x => x.DemandFactorId == current.Id).Select(x => x.Name).ToList();
                    if (users.Count > 0) throw new McpException(McpErrorCodes.StateConflict,
                        "'" + current.Name + "' is the demand factor of load classification(s) " + string.Join(", ", users) + "; point them at another first (op load_classification demandFactor).",
                        new JObject { ["kind"] = "InUse" });
                    var deleted = McpWriteScope.Write(uiapp, doc, "Delete demand factor", () => { doc.Delete(current.Id); return new JObject(); });
                    deleted["deleted"] = before;
                    return deleted;
                }

                // Without a rule argument the current rule is kept; create has already required
                // rule, so current is non-null whenever this fallback runs.
                var rule = args["rule"] != null ? ElectricalSettingsShared.ParseEnum<ElectricalDemandFactorRule>(args.Value<string>("rule"), "rule")
                         : current.RuleType;
                var arr = args["values"] as JArray;
                var values = arr != null ? ReadValues(arr, rule) : null;
                // A change of rule needs a new table, but passing the unchanged rule without
                // values is allowed.
                if (args["rule"] != null && values == null && current != null && current.RuleType != rule)
                    throw new McpException(McpErrorCodes.InvalidParams, "Changing rule needs values too (the old table's ranges mean something else under the new rule).");
                if (action == "create" && values == null) throw new McpException(McpErrorCodes.InvalidParams, "create needs values.");
                // An additionalLoadVA of 0 or less turns the additional load off; a positive value
                // turns it on and is stored through ToVA; leaving it out touches neither setting.
                double? additional = args.Value<double?>("additionalLoadVA");
                string newName = args.Value<string>("newName")?.Trim();
                ElectricalSettingsShared.CheckNewName<ElectricalDemandFactorDefinition>(doc, newName, current?.Id ?? ElementId.InvalidElementId, "demand factor");
                var data = McpWriteScope.Write(uiapp, doc, action == "create" ? "Create demand factor" : "Edit demand factor", () =>
                {
                    if (current == null) current = ElectricalDemandFactorDefinition.Create(doc, name);
                    if (!string.IsNullOrEmpty(newName) && newName != current.Name) current.Name = newName;
                    // RuleType is always reassigned, even when unchanged, and ahead of SetValues.
                    current.RuleType = rule;
                    if (values != null) current.SetValues(values);
                    if (additional.HasValue)
                    {
                        current.IncludeAdditionalLoad = additional.Value > 0;
                        if (additional.Value > 0) current.AdditionalLoad = ElectricalSettingsShared.ToVA(additional.Value);
                    }
                    return new JObject();
                });
                data["created"] = action == "create";
                if (before != null) data["before"] = before;
                data["after"] = ElectricalSettingsShared.DemandRow(current);
                return data;
            });
        }

        private static List<ElectricalDemandFactorValue> ReadValues(JArray arr, ElectricalDemandFactorRule rule)
        {
            // Power rules read minVA and maxVA and convert them with ToVA; the other rules read
            // minQuantity and maxQuantity as plain numbers.
            bool power = ElectricalSettingsShared.IsPowerRule(rule);
            string minN = power ? "minVA" : "minQuantity", maxN = power ? "maxVA" : "maxQuantity";
            var list = new List<ElectricalDemandFactorValue>();
            for (int i = 0; i < arr.Count; i++)
            {
                var o = arr[i] as JObject ?? throw new McpException(McpErrorCodes.InvalidParams, "values[" + i + "] must be an object.");
                // Factors above 1.5 are taken as percentages, so 75 becomes 0.75 while 1.2 stays
                // 120%; the negative check runs after this scaling.
                double f = o.Value<double?>("factor") ?? throw new McpException(McpErrorCodes.InvalidParams, "values[" + i + "].factor is required (1 = 100%).");
                if (f > 1.5) f /= 100.0; // 75 means 75%
                if (f < 0) throw new McpException(McpErrorCodes.InvalidParams, "values[" + i + "].factor must not be negative.");
                // A bound key that belongs to the other rule family is rejected, for example
                // maxQuantity under a VA rule.
                foreach (var p in new[] { "minVA", "maxVA", "minQuantity", "maxQuantity" })
                    if (o[p] != null && p != minN && p != maxN)
                        throw new McpException(McpErrorCodes.InvalidParams, "values[" + i + "]." + p + " does not apply to rule " + rule + "; use " + minN + " / " + maxN + ".");
                // Constant ignores bounds: the array must hold exactly one row, which is stored as
                // 0 to unlimited.
                if (rule == ElectricalDemandFactorRule.Constant)
                {
                    if (arr.Count != 1) throw new McpException(McpErrorCodes.InvalidParams, "rule Constant takes exactly one value: [{factor}].");
                    var only = new ElectricalDemandFactorValue(0, 0, f);
                    only.SetMaxRangeToUnlimited();
                    list.Add(only);
                    continue;
                }
                // Only the first row may leave out its minimum, which then defaults to 0. For
                // example, [{factor:1, maxVA:3000}, {minVA:3000, factor:0.35}] gives 0 to 3000 at
                // 100% and 3000 to unlimited at 35%, with the bounds converted by ToVA.
                double lo = o.Value<double?>(minN) ?? (i == 0 ? 0 : throw new McpException(McpErrorCodes.InvalidParams, "values[" + i + "]." + minN + " is required."));
                double? up = o.Value<double?>(maxN);
                // The maximum must be strictly greater, so a row from 100 to 100 is rejected.
                if (up.HasValue && up.Value <= lo) throw new McpException(McpErrorCodes.InvalidParams, "values[" + i + "]: " + maxN + " must be greater than " + minN + ".");
                var v = new ElectricalDemandFactorValue(power ? ElectricalSettingsShared.ToVA(lo) : lo,
                                                        up.HasValue ? (power ? ElectricalSettingsShared.ToVA(up.Value) : up.Value) : 0,
                                                        f);
                // With no maximum the row is open-ended, and the 0 passed as the maximum is
                // replaced by unlimited.
                if (!up.HasValue) v.SetMaxRangeToUnlimited();
                list.Add(v);
            }
            // Only an empty values array reaches here with no rows, and it is rejected.
            if (list.Count == 0) throw new McpException(McpErrorCodes.InvalidParams, "values must have at least one row.");
            return list;
        }
    }
}
