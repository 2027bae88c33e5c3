/*
 * Changes the type, width/height and offset from level of a list of cable trays in one write
 * scope. Arguments are parsed and checked before work is handed to the Revit dispatcher, so bad
 * input is rejected early. Inside the write, each tray's JSON is captured first. Then the type
 * change, the resize and the elevation are applied in that order. Each tray is reported with its
 * before and after state.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;
using static ZallaNix.MCP.Tools.MepCurveShared;
using static ZallaNix.MCP.Tools.CableTrayShared;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Retypes and resizes cable trays, and moves their elevation (Revit "Offset from Level").
    /// </summary>
    internal static class SetCableTraysTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(ErrorCodes.InvalidParams, "request is required.");
            var ids = ArgParse.RequireElementIds(args, "cableTrayIds");
            var size = ReadSize(args);
            var offset = ArgParse.ReadNamedLength(args, "offsetFromLevel");
            var typeId = args.Value<long?>("cableTrayTypeId");
            // A request that names only ids and no change is rejected here.
            if (!size.Any && !offset.HasValue && !typeId.HasValue)
                throw new McpException(ErrorCodes.InvalidParams,
                    "Nothing to set: pass at least one of a width/height (bare in the document size unit, or Inches / Mm), "
                    + "offsetFromLevel (or offsetFromLevelFeet/Meters), cableTrayTypeId.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                var kind = Kind;
                // Distinct drops repeated ids, so each tray is changed and reported once.
                var trays = ids.Distinct()
                    .Select(id => RequireCurve<CableTray>(doc, id, "cableTrayIds entry", kind))
                    .ToList();
                // The target type is resolved before the write scope opens, so a bad id fails
                // before anything is changed.
                CableTrayType newType = typeId.HasValue ? ResolveType(doc, typeId) : null;

                return McpWriteScope.Write(uiapp, doc, "Set cable trays", () =>
                {
                    // This snapshot is taken before any change, so "before" holds the original
                    // state.
                    var before = trays.ToDictionary(t => t.Id, t => TrayJson(t));

                    // Trays that already have the target type are skipped.
                    if (newType != null)
                        foreach (CableTray t in trays)
                            if (t.GetTypeId() != newType.Id) t.ChangeTypeId(newType.Id);

                    JArray refit = size.Any
                        ? ResizeKeepingFittings(doc, kind, trays.Cast<MEPCurve>().ToList(), t => ApplySize((CableTray)t, size))
                        : new JArray();

                    // Regenerating here means the elevation step and the "after" JSON see the new
                    // type and size.
                    doc.Regenerate();

                    var results = new JArray();
                    foreach (CableTray t in trays)
                    {
                        if (offset.HasValue) SetMiddleElevation(doc, t, kind, offset.Value);
                        doc.Regenerate();
                        results.Add(new JObject
                        {
                            ["cableTrayId"] = t.Id.GetIdValue(),
                            ["before"]      = before[t.Id],
                            ["after"]       = TrayJson(t)
                        });
                    }
                    // Because results gets one entry per tray, updatedCount always equals
                    // requestedCount.
                    return new JObject
                    {
                        ["requestedCount"]  = trays.Count,
                        ["updatedCount"]    = results.Count,
                        ["cableTrays"]      = results,
                        ["refittedFittings"]= refit
                    };
                });
            });
        }
    }
}
