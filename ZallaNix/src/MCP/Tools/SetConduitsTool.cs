/*
 * Checks the set_conduits request first, so that a bad request fails before any Revit work is
 * queued. Then, on the Revit dispatcher, it resolves the document and conduits and matches each
 * conduit's size before opening the write scope. Inside the transaction it records each conduit's
 * starting state, changes types, resizes while refitting connected fittings, and moves
 * centerlines. Each conduit is reported with before and after JSON.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// <c>set_conduits</c> — edits existing conduits. Resizes the main diameter, moves the
    /// centerline to a Level-relative elevation, or swaps the conduit type. When the size
    /// changes, the connected fittings are re-fitted to the new size (see MepCurveShared).
    /// </summary>
    internal static class SetConduitsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.", null);
            var ids = ArgParse.RequireElementIds(args, "conduitIds");
            var sizeFt = MepCurveShared.ReadLengthFeet(args, "diameter", 12, SpecTypeId.ConduitSize);
            bool mm = ConduitShared.ReadInMm(args);
            var offset = ArgParse.ReadNamedLength(args, "offsetFromLevel");
            var typeId = args.Value<long?>("conduitTypeId");
            // All three edits are optional on their own, but at least one must be given, or the
            // request is rejected.
            if (sizeFt == null && offset == null && typeId == null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Nothing to set: pass at least one of diameter (or diameterInches/diameterMm), offsetFromLevel (or offsetFromLevelFeet/Meters), conduitTypeId.", null);

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var k = ConduitShared.Kind;
                // Distinct drops repeated ids, so [5, 5, 7] edits and counts two conduits.
                // RequireCurve fails on any id that is not a conduit.
                var conduits = ids.Distinct().Select(id => MepCurveShared.RequireCurve<Conduit>(doc, id, "conduitIds entry", k)).ToList();

                ConduitType newType = typeId == null ? null : ConduitShared.ResolveConduitType(doc, typeId);
                var sizeFor = new System.Collections.Generic.Dictionary<ElementId, double>();   // conduit id -> size in its (possibly new) type
                if (sizeFt != null)
                    foreach (var c in conduits) sizeFor[c.Id] = ConduitShared.MatchSize(doc, newType ?? (ConduitType)doc.GetElement(c.GetTypeId()), sizeFt.Value, mm);

                return McpWriteScope.Write(uiapp, doc, "Set conduits", () =>
                {
                    var before = conduits.ToDictionary(c => c.Id, c => ConduitShared.ConduitJson(c));
                    if (newType != null)
                        foreach (var c in conduits) if (c.GetTypeId() != newType.Id) c.ChangeTypeId(newType.Id);
                    // When no diameter was passed, no resizing runs and refittedFittings is an
                    // empty array.
                    var refitted = sizeFor.Count > 0
                        ? MepCurveShared.ResizeKeepingFittings(doc, k, conduits.Cast<MEPCurve>().ToList(), c => ConduitShared.ApplySize((Conduit)c, sizeFor[c.Id]))
                        : new JArray();
                    doc.Regenerate();                                   // so the re-fitted conduits have their real (resized) geometry before we read them below
                    var conduitsOut = new JArray();
                    foreach (var c in conduits)
                    {
                        if (offset != null) MepCurveShared.SetMiddleElevation(doc, c, k, offset.Value);
                        // Regenerating after each elevation move lets ConduitJson read the moved
                        // geometry.
                        doc.Regenerate();
                        conduitsOut.Add(new JObject { ["conduitId"] = c.Id.GetIdValue(), ["before"] = before[c.Id], ["after"] = ConduitShared.ConduitJson(c) });
                    }
                    return new JObject
                    {
                        ["requestedCount"] = conduits.Count,
                        ["updatedCount"] = conduitsOut.Count,
                        ["conduits"] = conduitsOut,
                        ["refittedFittings"] = refitted
                    };
                });
            });
        }
    }
}
