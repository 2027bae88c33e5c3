using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// create_schedule — add a Revit schedule for a category inside one <c>McpWriteScope</c> write.
    ///
    ///   - <b>Takeoff auto:</b> with no <c>fields</c> given, the takeoff candidate fields are added,
    ///     rows are not itemized unless <c>itemize</c> says so, and the default total fields (and
    ///     Count) are marked to total.
    ///   - <b>Sorted by default:</b> in takeoff mode the non-total fields become sort/group fields.
    ///   - <b>Honest refusals:</b> unknown field/sort/total/filter names are rejected with the
    ///     available list; no field could be added → NoFields; more than 8 filters → error;
    ///     duplicate schedule name → DuplicateViewName.
    /// </summary>
    internal static class CreateScheduleTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            var category = args.Value<string>("category");
            if (string.IsNullOrWhiteSpace(category))
                throw new McpException(McpErrorCodes.InvalidParams, "category is required (e.g. OST_PipeCurves, Conduits, Lighting Fixtures).");
            var name = args.Value<string>("name");
            var fieldNames = (args["fields"] as JArray)?.Select(t => t?.ToString()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            var areaScheme = args["areaScheme"]?.ToString();
            var sortNames = (args["sortBy"] as JArray)?.Select(t => t?.ToString()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            // Absent means itemized with explicit fields and grouped in takeoff mode.
            bool? itemizeArg = args.Value<bool?>("itemize");    // null → itemized only when fields were given
            var totalNames = (args["totalFields"] as JArray)?.Select(t => t?.ToString()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            // Defaults to true when the argument is absent.
            bool grandTotal = args.Value<bool?>("showGrandTotal") ?? true;
            var filterArgs = args["filters"] as JArray;
            // Checked before any Revit work so an oversized filter list fails without touching the
            // document.
            if (filterArgs != null && filterArgs.Count > 8)
                throw new McpException(McpErrorCodes.InvalidParams, "Revit allows at most 8 schedule filters.");
            // Parsed here, outside the Revit dispatch, so a bad argument fails before any model
            // work; only used for the read-back after creation.
            int maxRows = ArgParse.ReadMaxResults(args, 50);

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var cat = ViewFilterShared.ResolveCategory(doc, category, "category");

                if (!ViewSchedule.IsValidCategoryForSchedule(cat.Id))
                    throw new McpException(McpErrorCodes.InvalidParams, "Revit cannot schedule the " + cat.Name + " category.",
                        new JObject { ["kind"] = "NotSchedulable" });
                // The name check runs before the write so a clash is refused without opening a
                // change; the comparison is case-insensitive and on the trimmed name.
                if (!string.IsNullOrWhiteSpace(name) && new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewSchedule)).Any(v => string.Equals(v.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)))
                    throw new McpException(McpErrorCodes.InvalidParams, "A schedule named '" + name.Trim() + "' already exists. Pick another name, or read it with read_schedule.",
                        new JObject { ["kind"] = "DuplicateViewName" });

                // No explicit fields → takeoff mode with the candidate fields.
                bool takeoff = fieldNames == null || fieldNames.Count == 0;

                // Captured from inside the write delegate so the finished schedule can be read
                // after the write returns.
                ViewSchedule created = null;
                // The view, its fields, sorts, totals, filters and name all change inside this one
                // write, so any throw below leaves nothing behind in the model.
                var transact = McpWriteScope.Write(uiapp, doc, "Create schedule", () =>
                {
                    var view = RevitScheduleShared.Create(doc, cat, areaScheme, false);
                    created = view;
                    var def = view.Definition;
                    var available = RevitScheduleShared.Fields(doc, def);   // the category's schedulable fields

                    // 1) columns: the discovered list (takeoff) or the explicit fields
                    var addedFields = new List<ScheduleField>();
                    var fieldWanted = takeoff ? RevitScheduleShared.TakeoffFieldCandidates.ToList() : fieldNames;
                    foreach (var fn in fieldWanted)
                    {
                        var sf = RevitScheduleShared.FindField(available, fn);
                        if (sf == null)
                        {
                            // Takeoff candidates missing from this category are skipped silently;
                            // an explicit field name that is missing fails the whole request
                            // instead.
                            if (takeoff) continue;   // a candidate this project/category doesn't expose
                            throw RevitScheduleShared.UnknownField(fn, "fields", available, cat);
                        }
                        // Skips a field already in the definition, so the same field named twice
                        // becomes one column.
                        if (RevitScheduleShared.FieldInDefinition(def, sf) != null) continue;   // dup candidates collapse
                        addedFields.Add(def.AddField(sf));
                    }
                    // Thrown inside the write, so the empty schedule view created above is
                    // discarded with it.
                    if (addedFields.Count == 0)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            "None of the fields could be added to a " + cat.Name + " schedule. Pass `fields` (list_schedule_fields lists them).",
                            new JObject { ["kind"] = "NoFields" });

                    // 2) sorting/grouping — honest refusal on unknown names, never a guess
                    var sortFields = new List<ScheduleField>();
                    // Explicit sortBy wins even in takeoff mode; each name may add a hidden field
                    // if it is not already a column.
                    if (sortNames != null && sortNames.Count > 0)
                        foreach (var sn in sortNames)
                        {
                            sortFields.Add(ResolveFilterField(def, available, sn, "sortBy", cat));
                        }
                    else if (takeoff)
                        sortFields = addedFields.Where(f =>
                            !RevitScheduleShared.DefaultTotalFields.Contains(f.GetName(), StringComparer.OrdinalIgnoreCase) &&
                            f.FieldType != ScheduleFieldType.Count).ToList();
                    // Sort order follows list order, so the first name is the outermost grouping;
                    // all sorts are ascending.
                    foreach (var f in sortFields)
                        def.AddSortGroupField(new ScheduleSortGroupField(f.FieldId, ScheduleSortOrder.Ascending));

                    // 3) itemized rows + grand total
                    def.IsItemized = itemizeArg ?? !takeoff;

                    // 4) totals: candidates take takeoff-auto; explicit names must be total-able
                    var totals = new List<string>();
                    foreach (var f in addedFields)
                    {
                        // An explicit totalFields list fully replaces the defaults, including the
                        // automatic Count total; an empty list totals nothing.
                        bool wantTotal = totalNames != null
                            ? totalNames.Contains(f.GetName(), StringComparer.OrdinalIgnoreCase)
                            : RevitScheduleShared.DefaultTotalFields.Contains(f.GetName(), StringComparer.OrdinalIgnoreCase)
                              || f.FieldType == ScheduleFieldType.Count;
                        if (!wantTotal) continue;
                        // A field that cannot total is skipped here and reported by the check
                        // below only when it was asked for by name.
                        if (f.CanTotal())
                        {
                            f.DisplayType = ScheduleFieldDisplayType.Totals;
                            totals.Add(f.GetName());
                        }
                    }
                    // Names are matched against fields already added as columns, so a field
                    // reached only through sortBy or filters cannot be totalled.
                    if (totalNames != null)
                        foreach (var tn in totalNames.Where(tn => !totals.Contains(tn, StringComparer.OrdinalIgnoreCase)))
                            throw new McpException(McpErrorCodes.InvalidParams,
                                "totalFields: '" + tn + "' is not a visible field that Revit can total.",
                                new JObject { ["kind"] = "CannotTotal", ["field"] = tn });

                    def.ShowGrandTotal = grandTotal;
                    if (grandTotal)
                    {
                        def.ShowGrandTotalTitle = true;
                        // With no summed column, the grand total row shows a row count so it still
                        // carries a value.
                        def.ShowGrandTotalCount = totals.Count == 0;   // nothing summed → count rows instead
                    }

                    // 5) filters — a filter field not yet in the schedule is added hidden
                    var appliedFilters = new JArray();
                    if (filterArgs != null)
                    {
                        foreach (var fa in filterArgs.OfType<JObject>())
                        {
                            // Missing field or value aborts the whole write; entries that are not
                            // objects are skipped.
                            var fn = fa.Value<string>("field") ?? throw new McpException(McpErrorCodes.InvalidParams, "filters[].field is required.");
                            var val = fa.Value<string>("value") ?? throw new McpException(McpErrorCodes.InvalidParams, "filters[].value is required.");
                            var comp = RevitScheduleShared.ParseComparison(fa.Value<string>("comparison"));
                            var sfield = ResolveFilterField(def, available, fn, "filters[].field", cat);
                            RevitScheduleShared.AddFilter(doc, def, sfield, comp, val);
                            appliedFilters.Add(new JObject { ["field"] = fn, ["comparison"] = comp.ToString(), ["value"] = val });
                        }
                    }

                    // Renamed last, after every step that can throw, so a failing request never
                    // needs to undo a name.
                    if (!string.IsNullOrWhiteSpace(name)) view.Name = name.Trim();

                    return new JObject
                    {
                        ["fields"] = new JArray(def.GetFieldOrder().Select(id => def.GetField(id)).Select(f => (JToken)new JObject
                        {
                            ["name"] = f.GetName(),
                            ["hidden"] = f.IsHidden,
                            ["totals"] = f.DisplayType == ScheduleFieldDisplayType.Totals
                        }).ToArray()),
                        ["sortBy"] = new JArray(sortFields.Select(f => (JToken)f.GetName()).ToArray()),
                        ["filters"] = appliedFilters
                    };
                });

                // Runs after the write has returned, reading back the saved schedule up to maxRows
                // rows.
                var created2 = RevitScheduleShared.Read(created, maxRows);
                // Write results are layered over the read payload, so the keys fields, sortBy and
                // filters from the write replace any of the same name.
                foreach (var p in transact.Properties().ToList()) created2[p.Name] = p.Value;
                created2["created"] = true;
                return created2;
            });
        }

        /// <summary>
        /// Resolve a filter or sort field: look it up among the definition's CURRENT fields first (a field
        /// already added), else among the schedulable set (add it, hidden). Unknown → honest list.
        /// </summary>
        private static ScheduleField ResolveFilterField(ScheduleDefinition def,
            List<(string Name, SchedulableField Field)> available, string name, string argName, Category cat)
        {
            // Unknown names throw with the available list rather than falling back to a near
            // match.
            var sf = RevitScheduleShared.FindField(available, name)
                     ?? throw RevitScheduleShared.UnknownField(name, argName, available, cat);
            var added = RevitScheduleShared.FieldInDefinition(def, sf);
            // Reuses a field already in the schedule, which keeps its visibility as it was.
            if (added != null) return added;
            var f = def.AddField(sf);
            // A field added only for a sort or filter is kept hidden so it does not appear as a
            // column.
            f.IsHidden = true;   // added only for a filter or sort: present in the view, off-screen
            return f;
        }
    }
}
