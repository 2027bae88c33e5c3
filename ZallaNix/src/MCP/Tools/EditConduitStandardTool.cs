/*
 * Validates a request to edit one conduit standard, then on the Revit side either deletes that
 * standard, or copies a new one from an existing standard if asked and then removes and adds sizes
 * in it. ReadSizes turns each add list into NewSize records already in feet and checks every
 * required field before any Revit work is queued. Inside the write callback, names are resolved
 * case-insensitively to Revit's own spelling. Removals run before additions, and each size check
 * re-reads the live size settings. The reply reports what changed, what was skipped, the resulting
 * size list and the conduit types that name the standard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP;

namespace ZallaNix.MCP.Tools
{
    using ConduitSize = Autodesk.Revit.DB.Electrical.ConduitSize;
    // The conduit standard is the list a conduit reads its size options from, and
    // ConduitType.Standard names one. This tool creates a standard from an existing one,
    // adds and removes sizes in it, or deletes it.
    //
    // Add accepts per-unit fields (addInches / addMm) or the generic add in the size unit.
    internal static class EditConduitStandardTool
    {
        // Sizes closer than this (in feet) count as the same size. Unknown or duplicate sizes
        // are reported rather than thrown.
        const double TolFt = 0.0005;

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrors.InvalidParams, "request is required.");
            // A missing or whitespace-only name fails here, before anything is sent to Revit.
            var standard = (args.Value<string>("standard") ?? "").Trim();
            if (standard.Length == 0) throw new McpException(McpErrors.InvalidParams,
                "standard is required: the conduit standard's name (list_conduit_types standards).");
            var createFrom = args.Value<string>("createFromStandard")?.Trim();
            // Delete is on only when the value reads as true; false, null or a missing key all
            // leave it off.
            var delete = args.Value<bool?>("deleteStandard") == true;
            // Each add entry is {trade size, inner diameter, outer diameter, min bend radius, and
            // whether lists / sizing may use it} — all four numbers, or the entry means nothing.
            // usedInSizeLists and usedInSizing are optional and default to true.
            var add = ReadSizes(args, "addInches", MepCurveShared.InchesPerFoot, 1);
            add.AddRange(ReadSizes(args, "addMm", MepCurveShared.MmPerFoot, double.MaxValue));
            if (args["add"] != null && args["add"].Type != JTokenType.Null)
            {
                var perFoot = MepCurveShared.SizeUnit(SpecTypeId.ConduitSize);
                // The generic add is read in the conduit size unit, using the reciprocal of
                // ToInternal(1) as the divisor, with inches assumed when there is no size unit.
                // The one-foot cap still applies, so with millimetres a tradeSize of 400 becomes
                // about 1.31 ft and is rejected.
                add.AddRange(ReadSizes(args, "add", perFoot != null ? 1.0 / perFoot.ToInternal(1) : MepCurveShared.InchesPerFoot, 1));
            }
            // Removals are read as lengths in the conduit size spec. They are matched against
            // stored sizes only later, inside the write.
            var remove = CurveTypeShared.ReadLengthList(args, "remove", 12, SpecTypeId.ConduitSize);
            if (delete && (createFrom != null || add.Count > 0 || remove.Count > 0))
                throw new McpException(McpErrors.InvalidParams,
                    "deleteStandard cannot be combined with createFromStandard, add or remove.");
            if (!delete && createFrom == null && add.Count == 0 && remove.Count == 0)
                throw new McpException(McpErrors.InvalidParams,
                    "Nothing to change: pass createFromStandard, add (or addInches / addMm), remove (or removeInches / removeMm), or deleteStandard.");

            // Formats a list of foot values as conduit-size JSON for the reply fields.
            JObject SizesJson(List<double> sizes) => MepCurveShared.SizeList(SpecTypeId.ConduitSize, sizes);

            // Argument errors above are thrown before this dispatch, so a bad request never
            // reaches the document.
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                return McpWriteScope.Write(uiapp, doc, "Edit conduit standard",
                    () =>
                    {
                        var settings = ConduitSizeSettings.GetConduitSizeSettings(doc);
                        // This snapshot of names is what the delete and create checks test
                        // against; the delete reply reads the list again afterwards.
                        var standards = CurveTypeShared.ConduitStandards(doc);
                        // Error data for an unresolved name lists every standard in the project,
                        // so the caller can retry with a valid one.
                        JObject unknown(string name) => new JObject
                        {
                            ["kind"] = "UnknownStandard",
                            ["standards"] = new JArray(standards.Cast<object>().ToArray()),
                        };
                        // Names match case-insensitively; Revit's exact name is used from here on.
                        string findStandard(string name) => standards.FirstOrDefault(s =>
                            string.Equals(s, name, StringComparison.OrdinalIgnoreCase));

                        if (delete)
                        {
                            // Resolving first means the usage check and RemoveConduitStandardType
                            // both get Revit's exact spelling.
                            standard = findStandard(standard) ??
                                throw new McpException(McpErrors.InvalidParams,
                                    $"There is no conduit standard '{standard}'.", unknown(standard));
                            // A conduit type's Standard is a string, not a link to this object,
                            // so removing the standard under it would leave the type naming
                            // nothing — refuse instead and name the types to switch first.
                            var users = new FilteredElementCollector(doc).OfClass(typeof(ConduitType))
                                .Cast<ConduitType>()
                                .Where(t => string.Equals(ConduitShared.StandardOf(t), standard, StringComparison.OrdinalIgnoreCase))
                                .Select(t => t.Name).ToList();
                            if (users.Count > 0)
                                throw new McpException(McpErrorCodes.StateConflict,
                                    $"Conduit standard '{standard}' is used by conduit type(s) " + string.Join(", ", users.Select(u => "'" + u + "'")) +
                                    "; switch them to another standard first (edit_mep_settings op conduit_type standard).",
                                    new JObject
                                    {
                                        ["kind"] = "StandardInUse",
                                        ["conduitTypes"] = new JArray(users.Cast<object>().ToArray()),
                                    });
                            // This is checked after the usage test, so a sole standard that types
                            // still use reports StandardInUse, not LastStandard.
                            if (standards.Count == 1) throw new McpException(McpErrorCodes.StateConflict,
                                $"'{standard}' is the project's only conduit standard; Revit keeps at least one.",
                                new JObject { ["kind"] = "LastStandard" });
                            settings.RemoveConduitStandardType(doc, standard);
                            // The standards list is read again so the reply shows the list as it
                            // is after removal.
                            return new JObject { ["standard"] = standard, ["deleted"] = true,
                                ["standards"] = new JArray(CurveTypeShared.ConduitStandards(doc).Cast<object>().ToArray()) };
                        }

                        bool created = false;
                        if (createFrom != null)
                        {
                            // The new name must be free under the same case-insensitive match, so
                            // 'emt' is refused when 'EMT' exists.
                            var taken = findStandard(standard);
                            if (taken != null) throw new McpException(McpErrors.InvalidParams,
                                $"A conduit standard named '{taken}' already exists; pick a new name, or drop createFromStandard to edit it.",
                                new JObject { ["kind"] = "NameInUse" });
                            createFrom = findStandard(createFrom) ??
                                throw new McpException(McpErrors.InvalidParams,
                                    $"createFromStandard '{createFrom}' is not a conduit standard.", unknown(createFrom));
                            // A false return becomes a ServerError instead of going on to edit a
                            // standard that may not exist.
                            if (!settings.CreateConduitStandardTypeFromExisingStandardType(doc, standard, createFrom))
                                throw new McpException(McpErrorCodes.ServerError,
                                    $"Revit did not create conduit standard '{standard}' from '{createFrom}'.",
                                    new JObject { ["kind"] = "RevitApiFailed" });
                            created = true;
                            // The size edits below then go through settings read after the copy
                            // exists.
                            settings = ConduitSizeSettings.GetConduitSizeSettings(doc); // refetch
                        }
                        else standard = findStandard(standard) ?? throw new McpException(McpErrors.InvalidParams,
                            $"There is no conduit standard '{standard}'. To make one, pass createFromStandard naming the standard to copy.",
                            unknown(standard));

                        // RemoveSize wants the exact nominal.
                        var knownSizes = new Func<List<double>>(() =>
                        {
                            // Built fresh on every call instead of cached, so each removal or
                            // addition in this request is compared against the settings as they
                            // stand after the earlier ones.
                            var found = new List<double>();
                            // An ordinal key match works here because standard now holds Revit's
                            // exact spelling.
                            foreach (var pair in ConduitSizeSettings.GetConduitSizeSettings(doc))
                                if (string.Equals(pair.Key, standard, StringComparison.Ordinal))
                                    foreach (var s in pair.Value) found.Add(s.NominalDiameter);
                            return found;
                        });
                        var removed = new List<double>();
                        var notFound = new List<double>();
                        // Removals run before additions, so a request that removes and re-adds the
                        // same trade size no longer finds it present when adding.
                        foreach (var size in remove)
                        {
                            // Example: asking to remove 0.08333 ft matches a stored 0.083333… ft,
                            // a difference of about 0.000003, which is under TolFt. The stored
                            // value, not the requested one, goes to RemoveSize and into the reply.
                            var exact = knownSizes().Where(x => Math.Abs(x - size) < TolFt)
                                .Select(x => (double?)x).FirstOrDefault();
                            if (exact == null) { notFound.Add(size); continue; }
                            settings.RemoveSize(standard, exact.Value);
                            removed.Add(exact.Value);
                        }
                        var added = new List<double>();
                        var alreadyPresent = new List<double>();
                        foreach (var entry in add)
                        {
                            // Only the trade size decides a duplicate. An entry whose diameters
                            // differ from the stored size is still reported as alreadyPresent and
                            // not applied. A second entry with the same trade size in one request
                            // is caught once the first is added.
                            if (knownSizes().Any(x => Math.Abs(x - entry.Trade) < TolFt))
                            {
                                alreadyPresent.Add(entry.Trade);
                                continue;
                            }
                            // ReadSizes already converted every field to feet.
                            settings.AddSize(standard, new ConduitSize(
                                entry.Trade, entry.Inner, entry.Outer, entry.Bend, entry.InLists, entry.InSizing));
                            added.Add(entry.Trade);
                        }
                        var result = new JObject { ["standard"] = standard };
                        // createdFrom holds Revit's spelling of the source, assigned when it was
                        // resolved above.
                        if (created) { result["created"] = true; result["createdFrom"] = createFrom; }
                        result["added"] = SizesJson(added);
                        result["removed"] = SizesJson(removed);
                        // Duplicates and unknowns are reported separately, not failed.
                        if (alreadyPresent.Count > 0) result["alreadyPresent"] = SizesJson(alreadyPresent);
                        if (notFound.Count > 0) result["notFound"] = SizesJson(notFound);
                        // Read back from the document, so it shows the final state, including
                        // sizes that were there before this request.
                        result["sizes"] = CurveTypeShared.ConduitStandardSizesJson(doc, standard);
                        // Which conduit types sit on this standard now — a switch is its own
                        // edit_mep_settings op, never a side effect of editing the standard.
                        result["conduitTypesUsingStandard"] = new JArray(new FilteredElementCollector(doc)
                            .OfClass(typeof(ConduitType)).Cast<ConduitType>()
                            .Where(t => string.Equals(ConduitShared.StandardOf(t), standard, StringComparison.OrdinalIgnoreCase))
                            .Select(t => t.Name).Cast<object>().ToArray());
                        return result;
                    });
            });
        }

        /// <summary>
        /// One parsed size with every length in feet. The fields are passed to the ConduitSize
        /// constructor in declaration order at AddSize.
        /// </summary>
        sealed class NewSize
        {
            public double Trade, Inner, Outer, Bend;
            public bool InLists, InSizing;
        }

        static List<NewSize> ReadSizes(JObject args, string name, double perFoot, double maxTrade)
        {
            var sizes = new List<NewSize>();
            // A missing key gives an empty list. A present value that is not an array, including
            // an explicit JSON null, is rejected, which is why the generic add is null-checked
            // before it is read.
            if (args[name] == null) return sizes;
            if (!(args[name] is JArray list)) throw new McpException(McpErrors.InvalidParams,
                name + " must be an array of size objects.");
            foreach (var raw in list)
            {
                if (!(raw is JObject item)) throw new McpException(McpErrors.InvalidParams,
                    "Each " + name + " entry must be an object {tradeSize, innerDiameter, outerDiameter, minBendRadius}.");
                // Reads one required number and rejects it if absent or not positive, then divides
                // by perFoot. For example, with a perFoot of 12, 0.75 becomes 0.0625 ft.
                double field(string key)
                {
                    var v = item.Value<double?>(key);
                    if (v == null) throw new McpException(McpErrors.InvalidParams,
                        name + " entry " + JsonConvert.SerializeObject(item) + " needs " + key + ".");
                    if (v.Value <= 0) throw new McpException(McpErrors.InvalidParams,
                        string.Format("{0} {1} {2} must be positive.", name, key, v.Value));
                    return v.Value / perFoot;
                }
                // Fields are read in initializer order, so the first missing one among tradeSize,
                // innerDiameter, outerDiameter and minBendRadius is the one reported.
                var s = new NewSize
                {
                    Trade = field("tradeSize"), Inner = field("innerDiameter"),
                    Outer = field("outerDiameter"), Bend = field("minBendRadius"),
                    InLists = item.Value<bool?>("usedInSizeLists") ?? true,
                    InSizing = item.Value<bool?>("usedInSizing") ?? true,
                };
                // A trade size past the band can only be a unit mix-up.
                if (s.Trade > maxTrade) throw new McpException(McpErrors.InvalidParams,
                    name + " tradeSize " + McpUnits.Inv(Math.Round(s.Trade * perFoot, 3)) +
                    " is out of range — was a millimetre value put in an inches list? Use addMm.");
                // Only inner and outer are checked against each other; minBendRadius is only
                // checked for being positive. Messages multiply back by perFoot and round to three
                // places, so the caller sees the units they used.
                if (s.Inner >= s.Outer) throw new McpException(McpErrors.InvalidParams,
                    name + " trade size " + McpUnits.Inv(Math.Round(s.Trade * perFoot, 3)) +
                    ": innerDiameter must be smaller than outerDiameter.");
                sizes.Add(s);
            }
            return sizes;
        }
    }
}
