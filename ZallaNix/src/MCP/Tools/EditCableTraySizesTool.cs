/*
 * Adds and removes project cable tray sizes by nominal value and reports the outcome as JSON. The
 * request is checked before any Revit work. Inside one write scope on the resolved document,
 * removals run first, then additions. Each requested value is matched against the existing sizes
 * within a small tolerance rather than by exact equality. The result always carries the added and
 * removed lists and the full size list after both passes, and carries alreadyPresent and notFound
 * only when they are non-empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Edits the project's cable tray sizes: removes by nominal, adds by nominal,
    /// and reports what was added, removed, already present or not found.
    /// </summary>
    internal static class EditCableTraySizesTool
    {
        /// <summary>
        /// Match tolerance in the same units as NominalDiameter. For example, a request of 0.5003
        /// matches a stored 0.5 because the gap of 0.0003 is below 0.0005, but 0.5006 does not
        /// match.
        /// </summary>
        private const double TolFt = 0.0005;

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null)
            {
                throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            }

            ForgeTypeId spec = SpecTypeId.CableTraySize;
            var add = CurveTypeShared.ReadLengthList(args, "add", 120.0, spec);
            var remove = CurveTypeShared.ReadLengthList(args, "remove", 120.0, spec);
            // A missing or null flag counts as true, so new sizes are offered in size lists and
            // used in sizing unless the caller opts out.
            bool usedInSizeLists = args.Value<bool?>("usedInSizeLists") ?? true;
            bool usedInSizing = args.Value<bool?>("usedInSizing") ?? true;

            // Rejecting an empty request here means no dispatch to Revit happens and no write
            // scope is opened.
            if (add.Count == 0 && remove.Count == 0)
            {
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Nothing to change: pass add (or addInches / addMm) and/or remove (or removeInches / removeMm).");
            }

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;

                return McpWriteScope.Write(uiapp, doc, "Edit cable tray sizes", () =>
                {
                    CableTraySizes container = CableTraySizes.GetCableTraySizes(doc);

                    var added = new List<double>();
                    var alreadyPresent = new List<double>();
                    var removed = new List<double>();
                    var notFound = new List<double>();

                    // Removals run first, so a removed nominal can be re-added.
                    foreach (double d in remove)
                    {
                        // The size list is queried afresh for every entry instead of once before
                        // the loop.
                        MEPSize s = CableTrayShared.Sizes(doc)
                            .FirstOrDefault(x => Math.Abs(x.NominalDiameter - d) < TolFt);

                        if (s == null)
                        {
                            notFound.Add(d);
                            continue;
                        }

                        container.RemoveSize(s);
                        // The stored nominal is recorded, not the requested one. A request of
                        // 0.5003 that removes 0.5 reports 0.5.
                        removed.Add(s.NominalDiameter);
                    }

                    foreach (double d in add)
                    {
                        bool exists = CableTrayShared.Sizes(doc)
                            .Any(s => Math.Abs(s.NominalDiameter - d) < TolFt);

                        if (exists)
                        {
                            alreadyPresent.Add(d);
                            continue;
                        }

                        // Inner = outer = nominal; the flags come from the caller.
                        container.AddSize(new MEPSize(d, d, d, usedInSizeLists, usedInSizing));
                        // New sizes use the requested value exactly as given. Only the presence
                        // check above uses the tolerance.
                        added.Add(d);
                    }

                    // cableTraySizes is read after both loops, so it reflects the removals and the
                    // additions together.
                    var result = new JObject
                    {
                        ["added"] = SizeList(added, spec),
                        ["removed"] = SizeList(removed, spec),
                        ["cableTraySizes"] = CurveTypeShared.SizeListJson(CableTrayShared.Sizes(doc), spec)
                    };

                    if (alreadyPresent.Count > 0)
                    {
                        result["alreadyPresent"] = SizeList(alreadyPresent, spec);
                    }

                    if (notFound.Count > 0)
                    {
                        result["notFound"] = SizeList(notFound, spec);
                    }

                    return result;
                });
            });
        }

        private static JObject SizeList(List<double> l, ForgeTypeId spec) => MepCurveShared.SizeList(spec, l);
    }
}
