using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// <c>rotate_elements</c>: rotate elements IN PLACE about an axis.
    /// <para>
    /// The rotation is a plain, literal geometric transform about the
    /// axis the caller asked for, and nothing else.
    /// </para>
    /// </summary>
    internal static class RotateElementsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(JsonRpcCodes.InvalidParams, "request is required.");

            // Duplicate ids are collapsed so an element is never rotated twice in one call.
            List<long> requestedIds = ArgParse.RequireElementIds(args, "elementIds").Distinct().ToList();

            // A bare "angle" is refused; the caller must name the unit through angleDegrees or
            // angleRadians.
            ArgParse.RejectUnitlessAngle(args, "angle", "angleDegrees", "angleRadians");
            // Passing required as true makes .Value safe here; the reader is relied on to throw
            // rather than return null.
            double angle = ArgParse.ReadAngleRadians(args, "angleDegrees", "angleRadians", true).Value;

            XYZ? axisPoint = ArgParse.ReadPoint(args["axisPoint"] as JObject, "axisPoint", required: false);
            // With no axisPoint, each element turns about its own pivot; with one, every element
            // swings about the same shared axis.
            bool selfPivot = axisPoint == null;

            // An omitted direction defaults to world vertical, which is a plan rotation.
            XYZ rawAxis = ArgParse.ReadVector(args["axisDirection"] as JObject, "axisDirection",
                                              required: false, allowZero: false) ?? XYZ.BasisZ;
            // Near-zero vectors are rejected before Normalize, which would otherwise produce a
            // meaningless direction.
            if (rawAxis.GetLength() < 1e-9)
                throw new McpException(JsonRpcCodes.InvalidParams, "axisDirection must be a non-zero vector.");

            XYZ axisDir = rawAxis.Normalize();

            // Taken from the raw argument, because after defaulting, an omitted axis and an
            // explicit (0,0,1) look identical. Host-face substitution depends on telling them
            // apart.
            bool axisDirExplicit = args["axisDirection"] is JObject;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                UIDocument uiDoc = DocumentTarget.ResolveAny(uiapp, args);
                Document doc = uiDoc.Document;

                TransformHelpers.SplitFoundNotFound(doc, requestedIds, out List<ElementId> foundIds, out List<long> notFoundIds);
                if (foundIds.Count == 0)
                {
                    throw new McpException(JsonRpcCodes.InvalidParams,
                        "None of the requested elementIds resolved in the target document; nothing to rotate.",
                        new JObject { ["kind"] = "NoElements" });
                }

                var rotated = new JArray();
                var warnings = new List<string>();
                var skippedIds = new List<long>();
                var usedAxisDirs = new List<XYZ>();

                // How many elements had their axis SUBSTITUTED with their own
                // host face normal. Counted on its own so a caller has a
                // machine-readable handle on it besides the prose warning.
                int hostAxisSubstituted = 0;

                // Snapshot family parameters BEFORE the transaction opens.
                // Rotating a device can change its family parameters; diffing
                // against this snapshot after the rotation is what lets us
                // surface that to the agent.
                var paramSnapshot = TransformHelpers.FamilyParameterSnapshot(doc);

                // Write-capable MCP path.
                McpWriteScope writeScope;
                using (writeScope = new McpWriteScope(uiapp))
                using (var group = new TransactionGroup(doc, "Rotate elements"))
                {
                    group.Start();
                    try
                    {
                        using (var txn = new Transaction(doc, "Rotate elements"))
                        {
                            txn.Start();

                            if (selfPivot)
                            {
                                // Regenerate once up front so every element's
                                // bounding box reflects what the document says
                                // right now. A single batched
                                // ElementTransformUtils.RotateElements call
                                // about ONE shared axis cannot handle this —
                                // it is point-agnostic about WHERE each
                                // element happens to sit.
                                doc.Regenerate();

                                foreach (ElementId id in foundIds)
                                {
                                    Element element = doc.GetElement(id);

                                    // Elements without a usable pivot are skipped rather than
                                    // failing the batch. They are listed in skippedElementIds and
                                    // warned about after the transaction.
                                    XYZ? pivot = TransformHelpers.PivotOf(element);
                                    if (pivot == null)
                                    {
                                        skippedIds.Add(id.GetIdValue());
                                        continue;
                                    }

                                    bool curveDriven = TransformHelpers.IsCurveDriven(element);

                                    // For a face-hosted device a plan
                                    // rotation (default 0,0,1) is geometrically
                                    // wrong: the device sits on its host face,
                                    // and rotating about the world vertical tips
                                    // it OUT of that face. Revit does not fault
                                    // the transaction, so this is a silent wrong
                                    // answer unless it is intercepted here.
                                    //
                                    // When the caller did NOT name an axis, use
                                    // the element's own host face normal, and
                                    // report that axis honestly in
                                    // appliedRotation rather than letting the
                                    // agent read a plan spin back out.
                                    XYZ effectiveAxis = axisDir;
                                    TransformHelpers.HostBinding binding = TransformHelpers.HostBindingOf(element);
                                    // The host face normal replaces the axis only when the caller
                                    // left axisDirection unset. An explicit axis is always
                                    // honoured, at most with a warning.
                                    if (binding.Constrains && !axisDirExplicit)
                                    {
                                        effectiveAxis = binding.FaceNormal;
                                        // Counted only when the face normal actually differs from
                                        // the default. A floor-hosted device whose normal is
                                        // already (0,0,1) is neither counted nor warned about.
                                        if (!effectiveAxis.IsAlmostEqualTo(axisDir))
                                        {
                                            hostAxisSubstituted++;
                                            warnings.Add(
                                                $"Element {id.GetIdValue()} is face-hosted, so it was rotated " +
                                                $"about its HOST FACE NORMAL ({McpGeom.Vec(effectiveAxis.X)}, "
                                                + $"{McpGeom.Vec(effectiveAxis.Y)}, {McpGeom.Vec(effectiveAxis.Z)}) " +
                                                "rather than the default vertical axis — a plan rotation would " +
                                                "have turned it out of the face it is mounted on. The axis used " +
                                                "is echoed in appliedRotation.axisDirection; positive angles " +
                                                "are counter-clockwise looking down that axis. Pass axisDirection " +
                                                "explicitly to override this.");
                                        }
                                    }
                                    else if (binding.Constrains &&
                                             Math.Abs(Math.Abs(effectiveAxis.DotProduct(binding.FaceNormal)) - 1d) > 1e-6)
                                    {
                                        // The parallel test ignores sign: for a normal of (0,0,-1)
                                        // and an axis of (0,0,1), |dot| is 1, so no warning is
                                        // raised.
                                        warnings.Add(
                                            $"Element {id.GetIdValue()} is face-hosted but the axisDirection " +
                                            "given is not parallel to its host face normal, so the rotation " +
                                            "turns it OUT of the face it is mounted on. Revit does not reject " +
                                            "this — verify the device in Revit, or omit axisDirection to rotate " +
                                            "it about its own host face normal.");
                                    }

                                    // Every element that is actually rotated records its axis;
                                    // axisDirectionVaries is derived from this list.
                                    usedAxisDirs.Add(effectiveAxis);

                                    JObject appliedRotation = TransformHelpers.RotateInPlace(
                                        doc, element, pivot, effectiveAxis, angle,
                                        binding.Constrains, warnings);

                                    if (curveDriven)
                                    {
                                        // A curve-driven element is re-trimmed
                                        // by Revit at its joins, so its endpoints
                                        // may not end up where the naive rotation
                                        // says. Say so instead of implying the
                                        // rotation is trustworthy.
                                        warnings.Add(
                                            $"Element {id.GetIdValue()} is curve-driven (a wall/pipe/line): " +
                                            "it was rotated about its curve midpoint, but Revit re-trims such " +
                                            "elements at their joins, so its endpoints may shift further than " +
                                            "the rotation alone. The result is NOT verified — check it in Revit.");
                                    }

                                    // Reports EXACTLY the rotation that was
                                    // applied alongside the element's location.
                                    var entry = new JObject
                                    {
                                        ["elementId"] = id.GetIdValue(),
                                        ["hostConstrained"] = binding.Constrains,
                                    };
                                    // A face-hosted element also reports its host.
                                    if (binding.Constrains) entry.Merge(TransformHelpers.HostJson(binding));
                                    // The element is fetched again after the rotation so the
                                    // reported location is current.
                                    entry.Merge(TransformHelpers.DescribeLocation(doc.GetElement(id)));
                                    entry["appliedRotation"] = appliedRotation;
                                    rotated.Add(entry);
                                }
                            }
                            else
                            {
                                // Axis-pivot batch: one axis and one angle
                                // for everything.
                                IList<long> hostConstrained = foundIds
                                    .Where(id => TransformHelpers.HostBindingOf(doc.GetElement(id)).Constrains)
                                    .Select(id => id.GetIdValue())
                                    .ToList();

                                // At most the first 10 ids are listed in the prose, followed by
                                // "..."; the count is always exact.
                                if (hostConstrained.Count > 0)
                                {
                                    warnings.Add(
                                        $"{hostConstrained.Count} of these elements are FACE-HOSTED " +
                                        $"({string.Join(", ", hostConstrained.Take(10))}" +
                                        (hostConstrained.Count > 10 ? ", ..." : "") + "). " +
                                        "Rotating about an explicit axisPoint swings them around " +
                                        "that axis, and Revit keeps them hosted to the face they " +
                                        "started on while their geometry moves — verify them in " +
                                        "Revit. Omit axisPoint to spin each device in place about " +
                                        "its own host face normal instead.");
                                }

                                // A zero angle skips the Revit call, but every element is still
                                // reported below with the zero rotation.
                                if (Math.Abs(angle) > 1e-9)
                                {
                                    // axisPoint is non-null here because this branch runs only
                                    // when selfPivot is false.
                                    var axisLine = Line.CreateUnbound(axisPoint!, axisDir);
                                    ElementTransformUtils.RotateElements(doc, foundIds, axisLine, angle);
                                }

                                // Regenerate so each element's reported
                                // location reflects the rotation.
                                doc.Regenerate();

                                // In axis-pivot mode no element is skipped, so rotatedCount equals
                                // the number of found ids.
                                foreach (ElementId id in foundIds)
                                {
                                    var entry = new JObject { ["elementId"] = id.GetIdValue() };
                                    entry.Merge(TransformHelpers.DescribeLocation(doc.GetElement(id)));
                                    entry["appliedRotation"] = TransformHelpers.AngleJson(angle, axisPoint, axisDir);
                                    usedAxisDirs.Add(axisDir);
                                    rotated.Add(entry);
                                }
                            }

                            // Commit runs only after all the per-element reporting above, so a
                            // throw anywhere in the loop rolls back every rotation.
                            writeScope.Commit(txn, "Rotate elements");
                        }

                        group.Assimilate();
                    }
                    catch (McpException)
                    {
                        try { group.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        try { group.RollBack(); } catch { }
                        throw new McpException(JsonRpcCodes.ServerError,
                            $"Rotate failed; no elements were rotated (rolled back). Attempted {foundIds.Count} element(s): {ex.Message}",
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }

                if (skippedIds.Count > 0)
                {
                    warnings.Add(
                        $"{skippedIds.Count} element(s) have no location or bounding box to rotate about and were skipped " +
                        $"({string.Join(", ", skippedIds)}). Pass an explicit axisPoint to rotate them about a known axis.");
                }

                // Only a fully-uniform set of axes is reported as "the" axis. A mixed
                // batch (self-pivot mode rotating some elements about a host face
                // normal and others about vertical) has no single correct value to
                // echo back, so report null + a flag rather than arbitrarily picking
                // the first element's axis and leaving the agent to guess the rest.
                XYZ firstAxis = usedAxisDirs.Count > 0 ? usedAxisDirs[0] : axisDir;
                // If nothing was rotated, the list is empty, firstAxis falls back to the requested
                // axis, and axisDirectionVaries stays false.
                bool axisDirectionVaries = usedAxisDirs.Any(a => !a.IsAlmostEqualTo(firstAxis));

                var payload = new JObject
                {
                    ["requestedCount"] = requestedIds.Count,
                    ["rotatedCount"] = rotated.Count,
                    // Echoes back the angle that was applied.
                    ["angleRadians"] = angle,
                    ["angleDegrees"] = ArgParse.Degrees(angle),
                    ["pivotMode"] = selfPivot ? "self" : "axisPoint",
                    ["axisPoint"] = selfPivot ? (JToken)JValue.CreateNull() : TransformHelpers.Pt(axisPoint!),
                    ["requestedAxisDirection"] = McpGeom.Direction(axisDir),
                    ["axisDirection"] = axisDirectionVaries ? (JToken)JValue.CreateNull() : McpGeom.Direction(firstAxis),
                    ["elements"] = rotated,
                    ["skippedElementIds"] = TransformHelpers.ToArray(skippedIds),
                    ["notFoundElementIds"] = TransformHelpers.ToArray(notFoundIds),
                };
                // The key is present only when at least one substitution happened.
                if (hostAxisSubstituted > 0) payload["hostAxisSubstitutedCount"] = hostAxisSubstituted;
                if (axisDirectionVaries)
                {
                    payload["axisDirectionVaries"] = true;
                    payload["axisDirectionNote"] =
                        "These elements were not all rotated about the same axis (face-hosted " +
                        "devices are rotated about their own host face normal), so there is no " +
                        "single axisDirection to report and it is null rather than a value that " +
                        "would be wrong for some of them. Read each element's appliedRotation.axisDirection; " +
                        "requestedAxisDirection is what was asked for.";
                }
                if (warnings.Count > 0) payload["warnings"] = new JArray(warnings.Select(w => (JToken)w).ToArray());
                // This diff runs against the pre-transaction snapshot, so it reports only
                // parameter changes caused by this rotation.
                TransformHelpers.AttachFamilyParameterChanges(payload, paramSnapshot, doc);
                writeScope.AttachWarnings(payload);
                return payload;
            });
        }
    }
}
