/*
 * Copies a set of Revit elements onto one or more target levels, shifting each copy vertically by
 * the elevation difference from a source level. Arguments are parsed and validated before any
 * model access; the document work then runs inside the RevitDispatcher callback. A pre-check can
 * refuse the whole request before anything is written. Each target level gets its own transaction
 * inside one TransactionGroup, which is either merged into one undo step or rolled back entirely.
 * A JSON payload then reports, per requested level, what was created, failed or skipped.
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
    /// <c>copy_to_levels</c> — ElementTransformUtils.CopyElements onto chosen levels.
    /// <para>Each target level receives a copy of the elements, moved vertically by the difference
    /// between the target level's elevation and the source level's elevation. Elements hosted on a
    /// face that the vertical offset leaves (a floor or ceiling) are refused unless
    /// <c>allowOffHostTranslation</c> is true. With <c>stopOnError</c>, a failing level rolls the
    /// whole operation back.</para>
    /// </summary>
    internal static class CopyToLevelsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.", null);

            // Duplicate ids are removed here, so requestedCount in the payload counts distinct
            // ids, not raw entries.
            var requestedIds = ArgParse.RequireElementIds(args, "elementIds").Distinct().ToList();

            var target = args["targetLevels"] as JArray
                         ?? throw new McpException(McpErrorCodes.InvalidParams, "targetLevels is required (a list of Level ElementIds, Int64).", null);
            var targetLevelIds = new List<long>();
            foreach (var tok in target)
            {
                // Entries may be JSON integers or strings such as "1234567". Any other entry
                // rejects the whole request before the model is touched.
                if (tok is JValue jv && jv.Value is long l) { targetLevelIds.Add(l); continue; }
                if (tok is JValue jv2 && jv2.Value is int i) { targetLevelIds.Add(i); continue; }
                if (long.TryParse(tok?.ToString(), out var parsed)) { targetLevelIds.Add(parsed); continue; }
                throw new McpException(McpErrorCodes.NotFound,
                    $"targetLevels entry '{tok}' is not a Level ElementId (Int64).",
                    new JObject { ["kind"] = "NotALevel" });
            }
            // Duplicate level ids are kept, so repeating a level in targetLevels copies to it
            // twice.
            if (targetLevelIds.Count == 0) throw new McpException(McpErrorCodes.InvalidParams, "targetLevels must contain at least one Level ElementId.", null);

            // sourceLevelId is optional. A null is passed on to ResolveSourceLevel together with
            // the found elements.
            var sourceLevelId = args.Value<long?>("sourceLevelId");
            // stopOnError defaults to true, which makes the operation all-or-nothing.
            // allowOffHostTranslation defaults to false, which turns on the face-host pre-check.
            var stopOnError = args.Value<bool?>("stopOnError") ?? true;
            var allowOffHost = args.Value<bool?>("allowOffHostTranslation") ?? false;
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                var doc = uidoc.Document;

                // Ids that do not resolve do not fail the request. They are returned as
                // notFoundElementIds, and copying proceeds with the ones that do.
                TransformHelpers.SplitFoundNotFound(doc, requestedIds, out var found, out var notFound);
                if (found.Count == 0)
                    throw new McpException(McpErrorCodes.InvalidParams, "None of the requested elementIds resolved in the target document; nothing to copy.",
                        new JObject { ["kind"] = "NoElements" });

                // Every vertical offset below is measured from this level's elevation.
                var source = TransformHelpers.ResolveSourceLevel(doc, found, sourceLevelId);
                var sourceElevation = source.Elevation;

                if (!allowOffHost)
                {
                    // An element hosted on a face leaves that face when the vertical offset
                    // moves it out of the face's plane; such elements are refused.
                    var targetLevels = targetLevelIds
                        .Select(id => TransformHelpers.ResolveLevel(doc, id)).Where(l => l != null).ToList();
                    var dz = targetLevels.Select(l => l.Elevation - sourceElevation).ToList();

                    var offHostArrivals = new JArray();
                    foreach (var eid in found)
                    {
                        var binding = TransformHelpers.HostBindingOf(doc.GetElement(eid));
                        if (!binding.Constrains) continue;       // not bound to a host face: stays

                        // worst starts at 0, so if no target level resolves, no element is refused
                        // here.
                        double worst = 0;
                        foreach (var z in dz)
                        {
                            TransformHelpers.ProjectOntoHostPlane(new XYZ(0, 0, z), binding.FaceNormal, out var disp);
                            worst = Math.Max(worst, Math.Abs(disp));
                        }
                        // The largest absolute displacement over all target offsets decides. One
                        // target level that moves the element off its face is enough to refuse it.
                        if (worst <= 0.001) continue;   // arrives in the plane

                        var row = new JObject { ["elementId"] = eid.GetIdValue(), ["offHostDistance"] = McpGeom.Len(worst) };
                        row.Merge(TransformHelpers.HostJson(binding));
                        offHostArrivals.Add(row);
                    }
                    // This throws before the TransactionGroup exists, so a refusal leaves the
                    // document unchanged.
                    if (offHostArrivals.Count > 0)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"{offHostArrivals.Count} of {found.Count} element(s) are FACE-HOSTED on a face the level offset leaves (a floor or ceiling, " +
                            "not a wall): each copy would stay hosted to the source level's face with its geometry on the " +
                            "target level, which then has to be repaired by hand. NOTHING was " +
                            "copied. Leave them out of elementIds and place them on the target levels' hosts with " +
                            "insert_family_instance, or pass allowOffHostTranslation=true to copy them anyway.",
                            new JObject { ["kind"] = "OffHostTranslation", ["elements"] = offHostArrivals });
                }

                var results = new JArray();
                var earlyStop = false;

                // scope is declared outside the using statement so that it can still be read after
                // the block closes, when warnings are attached to the payload.
                McpWriteScope scope = null;
                using (scope = new McpWriteScope(uiapp))
                using (var tg = new TransactionGroup(doc, "Copy to levels"))
                {
                    // The group lets the per-level transactions be undone together on stopOnError,
                    // or merged into a single undo entry.
                    tg.Start();

                    for (int ix = 0; ix < targetLevelIds.Count; ix++)
                    {
                        var levelId = targetLevelIds[ix];
                        try
                        {
                            var level = TransformHelpers.ResolveLevel(doc, levelId)
                                        ?? throw new McpException(McpErrorCodes.InvalidParams, $"targetLevels[{ix}] {levelId} is not a Level in this document.", null);
                            // Example: target elevation 12.0 and source elevation 0.0 give dzOne =
                            // 12.0, so the copies move up 12.0. A lower target level gives a
                            // negative offset.
                            var dzOne = level.Elevation - sourceElevation;

                            List<ElementId> created;
                            using (var tx = new Transaction(doc, "Copy to level"))
                            {
                                tx.Start();
                                // All found elements are copied in one call, with a purely
                                // vertical translation.
                                created = ElementTransformUtils.CopyElements(doc, found, new XYZ(0, 0, dzOne)).ToList();
                                doc.Regenerate();
                                scope.Commit(tx, "Copy to level");
                            }

                            results.Add(new JObject
                            {
                                ["levelId"]      = level.Id.GetIdValue(),
                                ["levelName"]    = level.Name,
                                ["elevation"]    = McpGeom.Len(level.Elevation),
                                ["zOffset"]      = McpGeom.Len(dzOne),
                                ["createdCount"] = created.Count,
                                ["paired"]       = created.Count == found.Count,
                                ["copies"]       = TransformHelpers.PairCopies(doc, found, created),
                                ["newElementIds"] = TransformHelpers.ToArray(created.Select(x => x.GetIdValue()))
                            });
                        }
                        catch (Exception ex)
                        {
                            // Each failed level still gets a row. Without stopOnError the loop
                            // continues, and copies committed for earlier levels are kept.
                            results.Add(new JObject
                            {
                                ["levelId"]   = levelId,
                                ["error"]     = ex.Message,
                                ["errorKind"] = McpServerHost.ErrorKindOf(ex)
                            });
                            if (stopOnError)
                            {
                                // Rolling back the group undoes every transaction already
                                // committed in it. An exception from the rollback is swallowed so
                                // that the failure can still be reported.
                                try { tg.RollBack(); } catch { }
                                earlyStop = true;
                                // The successes above were rolled back WITH the transaction — blank the ids they carried.
                                foreach (var okRow in results.OfType<JObject>())
                                {
                                    // Error rows carry no newElementIds, so only success rows are
                                    // rewritten as rolled back.
                                    if (okRow["newElementIds"] == null) continue;
                                    okRow.Remove("newElementIds");
                                    okRow.Remove("copies");
                                    okRow.Remove("paired");
                                    okRow["createdCount"] = 0;
                                    okRow["rolledBack"] = true;
                                    okRow["note"] = "The copies to this level were created successfully, then DESTROYED when a later target level failed and stopOnError=true rolled the whole operation back. Nothing was created; the ids they were given no longer exist.";
                                }
                                // The remaining levels are appended as Skipped, so results always
                                // has one row per requested target level, in request order.
                                for (int rest = ix + 1; rest < targetLevelIds.Count; rest++)
                                    results.Add(new JObject
                                    {
                                        ["levelId"]   = targetLevelIds[rest],
                                        ["error"]     = "Skipped: a prior target level failed and stopOnError=true; entire operation rolled back.",
                                        ["errorKind"] = "Skipped"
                                    });
                                break;
                            }
                        }
                    }

                    // After an early stop the group has already been rolled back, so it is only
                    // disposed. Otherwise the per-level transactions are assimilated into one
                    // "Copy to levels" undo entry.
                    if (!earlyStop) tg.Assimilate();
                }

                var payload = new JObject
                {
                    ["requestedCount"]     = requestedIds.Count,
                    ["sourceCount"]        = found.Count,
                    ["sourceLevelId"]      = source.Id.GetIdValue(),
                    ["sourceLevelName"]    = source.Name,
                    ["stopOnError"]        = stopOnError,
                    ["results"]            = results,
                    ["notFoundElementIds"] = TransformHelpers.ToArray(notFound)
                };
                // With stopOnError=false, failures appear only in the per-level rows, and the
                // payload carries no top-level rolledBack flag.
                if (earlyStop)
                {
                    payload["rolledBack"] = true;
                    payload["note"] = "A target level failed and stopOnError=true, so the ENTIRE operation was rolled back — no copies exist on any level.";
                }
                // Warnings gathered by the write scope are added to the payload after the
                // transaction group has closed.
                scope.AttachWarnings(payload);
                return payload;
            });
        }
    }
}
