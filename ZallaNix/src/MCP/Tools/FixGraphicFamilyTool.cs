/*
 * Repairs an open Revit graphic family so that it passes the checks of CheckGraphicFamilyTool.
 * ExecuteAsync first validates its arguments, then hands the work to RevitDispatcher. There it
 * opens one transaction group and runs the chosen fixes in a fixed order: parameters, parameter
 * groups, type names, connection points. Each fix records JSON action rows through a shared Ctx,
 * whose Act wraps a change in its own sub-transaction and turns exceptions into failed rows, so
 * later changes still run. The family is audited inside the group, which is then rolled back for a
 * dry run or assimilated, and the rows, counts and audit are returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// <c>fix_graphic_family</c> repairs what <c>check_graphic_family</c> reports in the open graphic family.
    /// It adds the parameters the engine reads by name, moves instance parameters that drive geometry into
    /// Dimensions or Graphics, cleans up type names that differ from a standard name only by spacing or case,
    /// and retypes, replaces or adds connection points.
    /// <para>
    /// Each change runs in its own transaction inside one transaction group. A dry run rolls the group back and
    /// reports the check as it would be after the fixes.
    /// </para>
    /// </summary>
    internal static class FixGraphicFamilyTool
    {
        /// <summary>
        /// The valid fix names, used to validate the request and as the default when no fixes are
        /// given. Their order here does not set the run order, which is fixed by the calls inside
        /// the transaction group.
        /// </summary>
        private static readonly string[] AllFixes = {
            "parameters", "parameterGroups", "typeNames", "connectionPoints"};

        /// <summary>
        /// A parameter the engine reads by name, with how it is added when the family lacks it.
        /// </summary>
        private sealed class ParamSpec
        {
            /// <summary>
            /// Key is what the code and addParameters look up and branch on ("Existing", "New",
            /// "SegmentLength"); Name is the parameter actually added and looked up in the family.
            /// </summary>
            public string Key, Name;
            /// <summary>
            /// IsLength picks Length over Yes/No, Instance picks instance over type, and Graphics
            /// picks the Graphics group over Geometry. The ByDefault flags decide which kind of
            /// graphic gets the parameter without being asked.
            /// </summary>
            public bool IsLength, Instance, Graphics, ByDefaultWire, ByDefaultDevice;
            /// <summary>
            /// Reported back in the action row so the caller sees what the engine uses the
            /// parameter for.
            /// </summary>
            public string Why;
        }

        /// <summary>
        /// A fresh list on every call. Existing must come before New, because New's formula needs
        /// Existing to be present and FixParameters adds them in list order. By default a wire gets
        /// six entries and a device gets two (Existing and New); the last four are added only when
        /// named in addParameters.
        /// </summary>
        private static List<ParamSpec> Catalog() => new List<ParamSpec>
        {
            new ParamSpec
            {
                Key = "SegmentLength", Name = OneLineDiagram.SegmentLength, IsLength = true, Instance = true,
                ByDefaultWire = true,
                Why = "set to each segment's drawn length (InsertLine)"
            },
            new ParamSpec
            {
                Key = "SegmentVertical", Name = OneLineDiagram.SegmentVertical, Instance = true, Graphics = true,
                ByDefaultWire = true,
                Why = "set from the segment's direction (SetVertical)"
            },
            new ParamSpec
            {
                Key = "SymbolLocation", Name = "DME_SymbolLocation", IsLength = true, Instance = true,
                ByDefaultWire = true,
                Why = "where along the segment the symbol sits; 0 lets the engine place it"
            },
            new ParamSpec
            {
                Key = "SymbolWidth", Name = "DME_SymbolWidth", IsLength = true, ByDefaultWire = true,
                Why = "symbol width for splitting segments; 0 makes the engine measure the graphic, as when it is absent"
            },
            new ParamSpec
            {
                Key = "Existing", Name = GraphicFamilyShared.ExistingNames[0],
                Instance = true, Graphics = true, ByDefaultWire = true, ByDefaultDevice = true,
                Why = "the New/Existing switch set on the placed graphic"
            },
            new ParamSpec
            {
                Key = "New", Name = "DME_New", Instance = true,
                ByDefaultWire = true, ByDefaultDevice = true,
                Why = "not(" + GraphicFamilyShared.ExistingNames[0] + "), for the new graphics' visibility"
            },
            new ParamSpec
            {
                Key = "IDWidth", Name = "DME_IDWidth", IsLength = true, Instance = true,
                Why = "feeder ID width; read under this DME_ name in every product; 0 = not used"
            },
            new ParamSpec
            {
                Key = "SymbolHeight", Name = "DME_SymbolHeight",
                IsLength = true,
                Why = "feeder ID height read from the family; 0 = fall back to the width"
            },
            new ParamSpec
            {
                Key = "Width", Name = "DME_Width", IsLength = true, Instance = true,
                Why = "box-with-bus width the engine resizes; 0 = never resized"
            },
            new ParamSpec
            {
                Key = "Height", Name = "DME_Height", IsLength = true, Instance = true,
                Why = "box-with-bus height the engine resizes; 0 = never resized"
            },
        };

        /// <summary>
        /// Everything before RevitDispatcher.RunAsync only validates arguments, so a bad request
        /// throws InvalidParams before the document is touched.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A missing argument object behaves like an empty one, so every option takes its
            // default.
            if (args == null) args = new JObject();

            // Trimmed and lower-cased before the check, so " Wire " is accepted as "wire"; an
            // absent value means "auto".
            string kindArg = (args.Value<string>("kind") ?? "auto").Trim().ToLowerInvariant();
            if (kindArg != "auto" && kindArg != "device" && kindArg != "wire")
                throw new McpException(McpErrorCodes.InvalidParams,
                    "kind '" + kindArg + "' must be 'auto', 'device' or 'wire'.");

            // An absent or empty list runs all four fixes; any name outside AllFixes rejects the
            // whole request.
            var fixes = GraphicFamilyShared.StringList(args["fixes"], "fixes") ?? new List<string>();
            if (fixes.Count == 0) fixes = AllFixes.ToList();
            foreach (var f in fixes)
                if (!AllFixes.Contains(f))
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "Unknown fix '" + f + "'. Valid: " + string.Join(", ", AllFixes) + ".",
                        new JObject { ["kind"] = "UnknownFix", ["validFixes"] = new JArray(AllFixes) });

            // Read as a nullable bool so that an absent value defaults to a real run.
            bool dryRun = args.Value<bool?>("dryRun") ?? false;
            var catalog = Catalog();
            // Each name may be a catalog Key or a parameter Name, matched without regard to case,
            // so "segmentlength" and the full parameter name both pick the same spec.
            var extra = new List<string>(GraphicFamilyShared.StringList(args["addParameters"], "addParameters")
                                         ?? new List<string>());
            var extraSpecs = new List<ParamSpec>();
            foreach (var n in extra)
            {
                var spec = catalog.FirstOrDefault(c => string.Equals(c.Key, n, StringComparison.OrdinalIgnoreCase)
                                                       || string.Equals(c.Name, n, StringComparison.OrdinalIgnoreCase));
                // An unknown name fails the whole request rather than being skipped, and the error
                // lists the valid parameter names.
                if (spec == null)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "'" + n + "' is not one of the parameters the engine reads by name. Valid: "
                        + string.Join(", ", catalog.Select(c => c.Name)) + ".",
                        new JObject { ["kind"] = "UnknownParameter", ["validParameters"] = new JArray(catalog.Select(c => c.Name).ToArray()) });
                extraSpecs.Add(spec);
            }

            // addParameters without the fix that adds them would validate and do nothing
            if (extraSpecs.Count > 0 && !fixes.Contains("parameters")) fixes.Insert(0, "parameters");

            // The incoming-feed type added where one is missing; the feed from above unless one is named.
            string upType = args.Value<string>("upstreamType");
            // A given type is matched against the known incoming-feed types after
            // GraphicFamilyShared.Norm on both sides, and the canonical spelling replaces what the
            // caller wrote.
            if (!string.IsNullOrWhiteSpace(upType))
            {
                var knownUp = CheckGraphicFamilyTool.KnownUpstream.FirstOrDefault(
                    k => GraphicFamilyShared.Norm(k) == GraphicFamilyShared.Norm(upType));
                if (knownUp == null)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "upstreamType '" + upType + "' is not an incoming-feed type. Use one of: "
                        + string.Join(", ", CheckGraphicFamilyTool.KnownUpstream.OrderBy(s => s)) + ".");
                upType = knownUp;
            }
            else
            {
                // With no usable upstreamType, a feed added later uses the from-above connection
                // type.
                upType = OneLineDiagram.Connection_FromAbove;
            }

            // Everything inside this lambda runs through RevitDispatcher, where the document is
            // resolved and changed.
            return RevitDispatcher.RunAsync(uiapp =>
            {
                // The target family document comes from the arguments and must be writable before
                // anything else happens.
                var doc = FamilyManagerCommon.Resolve(uiapp, args);
                FamilyManagerCommon.RequireWritable(doc);
                // upstreamPoint is read only when it is a JSON object, in which case it must parse
                // as a point; any other shape leaves it null, and the connection-point fix then
                // places the feed from the graphic's extents.
                XYZ upPoint = args["upstreamPoint"] is JObject pt
                    ? ArgParse.ReadPoint(pt, "upstreamPoint", required: true)
                    : null;

                // Ctx carries the document, family manager, resolved kind and drawing view to
                // every fix and collects their action rows.
                var ctx = new Ctx
                {
                    Doc = doc,
                    Fm = doc.FamilyManager,
                    DryRun = dryRun,
                    Kind = CheckGraphicFamilyTool.ResolveKind(doc, kindArg),
                    View = DocumentTarget.FamilyDrawingView(doc),
                };

                JObject after;
                using (new McpWriteScope(uiapp, 1))
                {
                    // The group makes every change undoable or discardable as a single unit; each
                    // Act opens a sub-transaction inside it.
                    using (var tg = new TransactionGroup(doc, "Fix graphic family (MCP)"))
                    {
                        tg.Start();
                        try
                        {
                            // The fixes run in this order whatever order the caller listed them
                            // in. Type renames therefore happen after parameters are added, and
                            // connection points are handled last.
                            if (fixes.Contains("parameters")) FixParameters(ctx, catalog, extraSpecs);
                            if (fixes.Contains("parameterGroups")) FixParameterGroups(ctx);
                            if (fixes.Contains("typeNames")) FixTypeNames(ctx);
                            // upTypeGiven is true whenever the key is present, even if its value
                            // is blank and the from-above default was used; this alone can trigger
                            // adding a missing incoming feed.
                            if (fixes.Contains("connectionPoints")) FixConnectionPoints(ctx, upPoint, upType,
                                    args["upstreamType"] != null);

                            // Audited inside the group, so the report reflects the fixes, also in a dry run.
                            after = CheckGraphicFamilyTool.Audit(doc, ctx.Kind);

                            // A dry run discards every sub-transaction. A real run uses
                            // Assimilate, so the fixes end up as one undo step.
                            if (dryRun) tg.RollBack(); else tg.Assimilate();
                        }
                        catch (McpException)
                        {
                            // Failures of single changes are already caught by Ctx.Act and become
                            // rows, so exceptions that reach here come from code outside Act, such
                            // as the audit. The group is rolled back before rethrowing.
                            try { tg.RollBack(); } catch { }
                            throw;
                        }
                        catch (Exception ex)
                        {
                            try { tg.RollBack(); } catch { }
                            // Any non-MCP exception is wrapped as a server error; the message
                            // promises a rollback because the group was rolled back above.
                            throw new McpException(McpErrorCodes.ServerError,
                                "fix_graphic_family failed; nothing was changed (rolled back): " + ex.Message,
                                new JObject { ["kind"] = "RevitApiFailed" });
                        }
                    }
                }

                // The response starts from the shared family header and adds the kind, the dry-run
                // flag and the fixes that ran.
                var result = FamilyManagerCommon.Header(doc);
                result["kind"] = ctx.Kind;
                result["dryRun"] = dryRun;
                result["fixes"] = new JArray(fixes.ToArray());
                // A dry-run success ("wouldApply") counts as applied; a sub-transaction that Revit
                // rolled back at commit counts as failed alongside thrown exceptions.
                int applied   = ctx.Actions.Count(a => (string)a["status"] == "applied" || (string)a["status"] == "wouldApply");
                int failed    = ctx.Actions.Count(a => (string)a["status"] == "failed"  || (string)a["status"] == "rolledBack");
                int skippedN  = ctx.Actions.Count(a => (string)a["status"] == "skipped");
                result["appliedCount"] = applied;
                result["failedCount"]  = failed;
                result["skippedCount"] = skippedN;
                result["actions"] = ctx.Actions;
                // The check section copies only the verdict, counts and issues from the audit
                // taken inside the group before rollback.
                result["check"] = new JObject
                {
                    ["state"]        = dryRun ? "as it would be after these fixes (rolled back; parameter group moves are not simulated)" : "after the fixes",
                    ["verdict"]      = after["verdict"],
                    ["errorCount"]   = after["errorCount"],
                    ["warningCount"] = after["warningCount"],
                    ["issues"]       = after["issues"],
                };
                // The note reminds the caller that the fixes change only the open family, not a
                // file on disk or a project.
                result["note"] =
                    (dryRun ? "Dry run: nothing was changed. " : "")
                    + "Changes are in the open family only; save with manage_families op close save=true (disk) or "
                    + "push with manage_families op load_into_project. flex_family then checks every type and the "
                    + "New/Existing and Horizontal/Vertical switches.";
                return (JToken)result;
            });
        }

        // ================================================================== parameters

        private static void FixParameters(Ctx ctx, List<ParamSpec> catalog, List<ParamSpec> extra)
        {
            // existing is the family's current Yes/No New/Existing switch under any of its
            // accepted names, or null when there is none.
            var fm = ctx.Fm;
            var existing = GraphicFamilyShared.FindYesNo(fm, GraphicFamilyShared.ExistingNames);

            // The New switch is added by default only together with Existing, since its formula is
            // not(Existing).
            bool addExisting = false;
            // A kind other than "wire" uses the device defaults. Parameters named in addParameters
            // are included whatever the kind.
            var wanted = catalog.Where(c =>
                (ctx.Kind == "wire" ? c.ByDefaultWire : c.ByDefaultDevice) || extra.Contains(c)).ToList();

            foreach (var spec in wanted)
            {
                // Existing is added only when no accepted switch exists; addExisting then lets the
                // default New follow it.
                if (spec.Key == "Existing")
                {
                    if (existing != null)
                    {
                        // By default nothing is added over an existing switch. When the user asked for it by
                        // name, say why it is not being added.
                        if (!extra.Contains(spec))
                            continue;
                        ctx.Skip("parameters", "add", "The family already has '" + FamilyManagerCommon.DefName(existing)
                                                     + "' as its New/Existing switch.",
                            new JObject { ["parameter"] = spec.Name });
                        continue;
                    }
                    // Set before the later New iteration, which relies on Existing coming earlier
                    // in the catalog.
                    addExisting = true;
                }
                // On a device that already has a switch, the default New is skipped, so a lone New
                // without its source is never added unasked.
                if (spec.Key == "New")
                {
                    // Decided by whether Existing is being added; a New the user asked for by name is added too.
                    if (!addExisting && !extra.Contains(spec)) continue;
                }

                // A parameter is present only if its exact Name already exists; a present
                // parameter is reported only when the user named it.
                var fp = fm.get_Parameter(spec.Name);
                if (fp != null)
                {
                    if (extra.Contains(spec)) ctx.Skip("parameters", "add", "Already present.",
                        new JObject { ["parameter"] = spec.Name });
                    continue;
                }

                // The detail records the type, scope, group and reason whether the parameter ends
                // up added or skipped.
                var detail = new JObject
                {
                    ["parameter"] = spec.Name,
                    ["parameterType"] = spec.IsLength ? "Length" : "Yes/No",
                    ["isInstance"] = spec.Instance,
                    ["group"] = spec.Graphics ? "Graphics" : "Dimensions",
                    ["why"] = spec.Why,
                };
                // A New switch derives from Existing.
                string formula = spec.Key == "New"
                    ? "not(" + GraphicFamilyShared.ExistingNames[0] + ")" : null;
                // The check runs after Existing may have been added in this same loop, so a family
                // getting both passes it.
                if (formula != null && fm.get_Parameter(GraphicFamilyShared.ExistingNames[0]) == null)
                {
                    ctx.Skip("parameters", "add", "Needs '" + GraphicFamilyShared.ExistingNames[0]
                                                  + "' for its formula, and the family has no such parameter.", detail);
                    continue;
                }

                // The segment's length starts at one; every other value at zero or off.
                double length = spec.Key == OneLineDiagram.SegmentLength ? 1.0 : 0;
                length = spec.Key == "SegmentLength" ? 1.0 : 0;

                // A formula-driven parameter reports its formula instead of a starting value.
                if (formula != null) detail["formula"] = formula;
                else detail["value"] = spec.IsLength ? (JToken)McpGeom.Len(length) : false;

                // The lambda reads spec, formula and length from this iteration, so each added
                // parameter keeps its own values.
                ctx.Act("parameters", "add", detail, () =>
                {
                    // Graphics-flagged specs go to the Graphics group; all others go to Geometry,
                    // which the rows call Dimensions.
                    var np = fm.AddParameter(spec.Name,
                        spec.Graphics ? GroupTypeId.Graphics : GroupTypeId.Geometry,
                        spec.IsLength ? SpecTypeId.Length : SpecTypeId.Boolean.YesNo,
                        spec.Instance);

                    if (formula != null)
                    {
                        fm.SetFormula(np, formula);
                    }
                    else
                    {
                        // A starting value is set in every family type, so none is left without
                        // one. The current type is restored afterwards so the user's active type
                        // is unchanged.
                        var current = fm.CurrentType;
                        foreach (var ft in FamilyManagerCommon.TypeList(ctx.Doc))
                        {
                            fm.CurrentType = ft;
                            // Yes/No parameters are set to 0 (off). SegmentLength gets 1.0, and
                            // every other length 0, which the catalog explains as "not used" or
                            // "let the engine decide".
                            if (spec.IsLength) fm.Set(np, length);
                            else fm.Set(np, 0);
                        }
                        if (current != null) fm.CurrentType = current;
                    }
                });
            }

            // Because this fix runs first, the only rows so far are its own; none at all means
            // nothing was missing.
            if (ctx.Actions.All(a => (string)a["fix"] != "parameters"))
                ctx.Skip("parameters", "add", "Nothing missing: every parameter the engine reads by name for this "
                                             + "kind of graphic is present.");

            // A freshly added switch controls nothing yet, so a reminder row is recorded even
            // though the parameters were added.
            if (addExisting)
                ctx.Skip("parameters", "wireVisibility",
                    "'" + GraphicFamilyShared.ExistingNames[0] + "' / 'DME_New"
                    + "' exist now but nothing is linked to them: draw or select the existing graphics with "
                    + "visibleParameter Existing and the new ones with New, then run flex_family.");
        }

        // ================================================================== parameter groups

        /// <summary>
        /// Moves each instance parameter that drives geometry and that
        /// <see cref="CheckGraphicFamilyTool.GeometryParameter"/> marks as needing it into Dimensions (Geometry),
        /// or into Graphics for a Yes/No parameter.
        ///
        /// <para>Not simulated in a dry run: Revit does not roll a change to a parameter's group back, so the
        /// document is untouched and the action is reported as <c>wouldApply</c>.</para>
        /// </summary>
        private static void FixParameterGroups(Ctx ctx)
        {
            // Wire segments return early with a single skipped row.
            if (ctx.Kind == "wire")
            {
                ctx.Skip("parameterGroups", "regroup",
                    "Not needed for a wire segment: the engine sets its parameters on each placed segment directly "
                    + "instead of copying them into the family.");
                return;
            }

            // Only parameters that GeometryParameters flags with NeedsRegroup are moved; the rest
            // are left where they are.
            var movers = CheckGraphicFamilyTool.GeometryParameters(ctx.Doc)
                .Where(g => g.NeedsRegroup).ToList();
            if (movers.Count == 0)
            {
                ctx.Skip("parameterGroups", "regroup",
                    "Every instance parameter that moves geometry is already in Dimensions or Graphics "
                    + "(or formula-driven).");
                return;
            }

            foreach (var g in movers)
            {
                // Yes/No parameters go to Graphics and all others to Geometry, shown to the caller
                // as Dimensions.
                var target = g.IsYesNo ? GroupTypeId.Graphics : GroupTypeId.Geometry;
                var detail = new JObject
                {
                    ["parameter"] = g.Name, ["from"] = g.GroupLabel,
                    ["to"] = g.IsYesNo ? "Graphics" : "Dimensions",
                };
                // In a dry run the row is built by hand in the same shape Act produces (fix and
                // action first, then status), but nothing is executed.
                if (ctx.DryRun)
                {
                    // Cannot be tested without committing (see the method), so say what a real run does.
                    detail.AddFirst(new JProperty("action", "regroup"));
                    detail.AddFirst(new JProperty("fix", "parameterGroups"));
                    detail["status"] = "wouldApply";
                    detail["note"] = "Not executed in a dry run: Revit does not roll a parameter's group change back.";
                    ctx.Actions.Add(detail);
                    continue;
                }
                ctx.Act("parameterGroups", "regroup", detail,
                    () =>
                    {
                        // SetGroupTypeId is available only on an InternalDefinition; throwing here
                        // lets Act record a failed row for this parameter only.
                        if (!(g.Parameter.Definition is InternalDefinition id))
                            throw new InvalidOperationException("Revit gave no internal definition for this "
                                                                + "parameter, so its group cannot be changed.");
                        id.SetGroupTypeId(target);
                    });
            }
        }

        // ================================================================== type names

        private static void FixTypeNames(Ctx ctx)
        {
            // The type list is taken once; renames later in the loop do not change which types are
            // visited.
            var types = FamilyManagerCommon.TypeList(ctx.Doc);
            // before lets the end of the method tell whether this fix added any rows.
            int before = ctx.Actions.Count;
            foreach (var ft in types)
            {
                string n;
                // A type whose name cannot be read is skipped rather than failing the whole fix.
                try { n = ft.Name ?? ""; } catch { continue; }
                if (string.IsNullOrWhiteSpace(n)) continue;

                // Trims and collapses whitespace runs, so "  Medium   Solid " becomes "Medium
                // Solid".
                var collapsed = Regex.Replace(n.Trim(), @"\s+", " ");
                // A standard name that matches under Norm wins over the collapsed spelling.
                // Otherwise the collapsed name is the target.
                var match = GraphicFamilyShared.StandardLineTypes.FirstOrDefault(
                    s => GraphicFamilyShared.Norm(s) == GraphicFamilyShared.Norm(collapsed));
                var target = match ?? collapsed;

                // Nothing is done when the target is already the exact current name.
                if (string.Equals(target, n, StringComparison.Ordinal)) continue;

                var detail = new JObject { ["from"] = n, ["to"] = target };
                // A rename that would collide, case-insensitively, with another type is skipped,
                // and the row asks the user to resolve it. That skipped row also stops the "No
                // type names need fixing" row later.
                if (types.Any(o => !ReferenceEquals(o, ft)
                                   && string.Equals(SafeName(o), target, StringComparison.OrdinalIgnoreCase)))
                {
                    ctx.Skip("typeNames", "rename", "Another type is already named '" + target + "'; merge or delete "
                                                    + "one of them first.", detail);
                    continue;
                }

                // "near-miss" when a standard name matched but differs from the collapsed text;
                // otherwise the only change was whitespace.
                detail["why"] = !(match == null || string.Equals(match, collapsed, StringComparison.Ordinal))
                    ? "near-miss of the standard name '" + match + "', which the engine matches exactly"
                    : "leading / trailing / doubled spaces, which make the engine's exact name match fail";

                // ownTransaction is true because the rename helper manages its own transactions;
                // Act therefore opens no sub-transaction and records no Revit failures for it.
                ctx.Act("typeNames", "rename", detail, () =>
                {
                    EditFamilyShared.RenameFamilyType(ctx.Doc, ft, target);
                    // The name is read back after the rename; a mismatch is thrown so Act records
                    // the row as failed.
                    if (!string.Equals(SafeName(ft), target, StringComparison.Ordinal))
                        throw new InvalidOperationException(
                            "Revit rolled the rename back. Making this type current did not regenerate "
                            + "(flex_family shows why — usually over-constrained reference planes).");
                },
                ownTransaction: true);
            }

            // Conflict skips also count as rows, so this row appears only when every name was
            // already correct.
            if (ctx.Actions.Count == before)
                ctx.Skip("typeNames", "rename", "No type names need fixing.");

            if (ctx.Kind == "wire")
            {
                // Read again after the renames, and compared exactly and case-sensitively with the
                // standard list, so only names still off-standard are listed.
                var offStandard = FamilyManagerCommon.TypeList(ctx.Doc)
                    .Select(SafeName).Where(n => !string.IsNullOrWhiteSpace(n)
                        && !GraphicFamilyShared.StandardLineTypes.Contains(n)).ToList();
                if (offStandard.Count > 0)
                    ctx.Skip("typeNames", "review",
                        "Not a standard line-weight name (" + string.Join(", ", GraphicFamilyShared.StandardLineTypes)
                        + "): " + string.Join(", ", offStandard.Select(n => "'" + n + "'"))
                        + ". Left alone — fine if a project picks it by name; the engine's defaults ask for 'Medium Solid'.");
            }
        }

        /// <summary>
        /// FamilyType.Name may throw; the empty string stands in so that comparisons and lists keep
        /// working.
        /// </summary>
        private static string SafeName(FamilyType ft)
        {
            try { return ft.Name ?? ""; } catch { return ""; }
        }

        // ================================================================== connection points

        /// <summary>
        /// Brings a device family's connection points to the standard ones:
        /// <list type="bullet">
        /// <item><description>a point in the standard connection family or a lug family whose type is not a
        /// standard name is retyped to the standard name it matches apart from spacing and case;</description></item>
        /// <item><description>a point in any other family is replaced, at the same place and rotation, by the
        /// counterpart in the standard family its family name points at;</description></item>
        /// <item><description>duplicate incoming-feed points are reported;</description></item>
        /// <item><description>a missing incoming-feed point is added at <c>upstreamPoint</c>, or at the matching
        /// edge of the visible graphics.</description></item>
        /// </list>
        /// </summary>
        private static void FixConnectionPoints(Ctx ctx, XYZ upPoint, string upType, bool upTypeGiven)
        {
            // Wire segments return early with a single skipped row.
            if (ctx.Kind == "wire")
            {
                ctx.Skip("connectionPoints", "check",
                    "A wire segment has no connection points; the engine joins segments end to end.");
                return;
            }

            var doc = ctx.Doc;
            // before lets the end of the method add a single summary row when no earlier step
            // recorded anything.
            int before = ctx.Actions.Count;
            string conFamily = OneLineDiagram.ConnectionFamily;
            string branchCircuit = OneLineDiagram.ConnectionFamilyBranchCircuit;
            string[] lugs = { OneLineDiagram.ConnectionFamilyTopLugs, OneLineDiagram.ConnectionFamilyBottomLugs };
            // Points in the main connection family may carry any known incoming or outgoing type;
            // lug families accept only outgoing types.
            var standardTypes = CheckGraphicFamilyTool.KnownUpstream
                .Concat(CheckGraphicFamilyTool.KnownDownstream).ToList();

            // -----------------------------------------------------------------
            // 1. Wrong type or wrong family.
            // -----------------------------------------------------------------
            var stray = GraphicFamilyShared.ConnectionPoints(doc);
            // Step 1 works on the points as they are now; steps 2 and 3 query the document again,
            // so they see the retypes and replacements made here.
            foreach (var fi in stray)
            {
                // Null-safe reads, so a point without a symbol or family is handled with empty
                // names rather than throwing.
                string family = fi.Symbol?.Family?.Name ?? "";
                string type = fi.Symbol?.Name ?? "";
                long id = fi.Id.GetIdValue();
                bool inOurFamily = family == conFamily;
                bool inBuildFamily = lugs.Contains(family);
                // Points in the branch-circuit family are left untouched.
                if (family == branchCircuit) continue;

                if (inOurFamily || inBuildFamily)
                {
                    // A type already standard for its family stays; otherwise it is retyped within the family.
                    if (inOurFamily ? standardTypes.Contains(type) : CheckGraphicFamilyTool.KnownDownstream.Contains(type)) continue;
                    var fromFamily = inOurFamily ? standardTypes : CheckGraphicFamilyTool.KnownDownstream.ToList();

                    string target = fromFamily.FirstOrDefault(
                        s => GraphicFamilyShared.Norm(s) == GraphicFamilyShared.Norm(type));
                    // The target type must already be loaded in the same family; ChangeTypeId
                    // keeps the instance, its place and its links.
                    var retyped = target != null ? SymbolNamed(ctx.Doc, fi.Symbol.Family, target) : null;
                    var fromDetail = new JObject { ["elementId"] = id, ["family"] = family, ["from"] = type };
                    // Either no standard name matched, or the matching type is not loaded; both
                    // are skipped, with different reasons.
                    if (retyped == null)
                    {
                        ctx.Skip("connectionPoints", "retype",
                            target == null
                                ? "Not close to any standard connection name, so which side it means is a choice: "
                                  + "set_parameter ELEM_TYPE_PARAM with familyDocument."
                                : "'" + family + "' has no '" + target + "' type loaded.",
                            fromDetail);
                        continue;
                    }
                    fromDetail["to"] = target;
                    ctx.Act("connectionPoints", "retype", fromDetail, () => fi.ChangeTypeId(retyped.Id));
                    continue;
                }

                // Any other family: replaced by the standard family its name points at.
                string un = GraphicFamilyShared.Norm(family);
                string toFamily = un.Contains("branchcircuit") ? branchCircuit
                    : un.Contains("toplugs") ? OneLineDiagram.ConnectionFamilyTopLugs
                    : un.Contains("bottomlugs") ? OneLineDiagram.ConnectionFamilyBottomLugs
                    : conFamily;
                var rep = new JObject { ["elementId"] = id, ["family"] = family, ["type"] = type,
                    ["toFamily"] = toFamily };
                // May load the family from disk, which records its own loadFamily row before this
                // replacement's row.
                var targetFamily = EnsureFamily(ctx, toFamily);
                if (targetFamily == null)
                {
                    ctx.Skip("connectionPoints", "replace",
                        "'" + toFamily + "' is not loaded and its .rfa was not found next to the add-in.", rep);
                    continue;
                }
                // Lookup chain: the same type name in the target family; then, except for branch
                // circuit, a standard name that matches under Norm; then, for branch circuit only,
                // the family's first type.
                var target1 = SymbolNamed(ctx.Doc, targetFamily, type);
                if (target1 == null)
                    target1 = toFamily == branchCircuit ? null
                        : SymbolNamed(ctx.Doc, targetFamily, standardTypes.FirstOrDefault(
                            s => GraphicFamilyShared.Norm(s) == GraphicFamilyShared.Norm(type)));
                if (target1 == null)
                    target1 = toFamily == branchCircuit ? FirstSymbol(ctx.Doc, targetFamily) : null;
                if (target1 == null)
                {
                    ctx.Skip("connectionPoints", "replace",
                        "'" + type + "' has no counterpart in '" + toFamily
                        + "'; place the right type by hand (insert_family_instance) and delete this one.", rep);
                    continue;
                }
                rep["toType"] = target1.Name;
                // The location is recorded before the change, so the row shows it even if the
                // replacement fails.
                rep["location"] = McpGeom.Point2D(DMUtil.InsertionPoint(fi));
                ctx.Act("connectionPoints", "replace", rep, () =>
                {
                    // Position and rotation are read from the old point inside the transaction,
                    // just before the new one is placed in the family's drawing view.
                    var at = DMUtil.InsertionPoint(fi);
                    double rotation = (fi.Location as LocationPoint)?.Rotation ?? 0.0;
                    // A FamilySymbol must be active before instances can be placed from it.
                    if (!target1.IsActive) target1.Activate();
                    var made = doc.FamilyCreate.NewFamilyInstance(at, target1, ctx.View);
                    // Rotates about the vertical axis through the insertion point; angles within
                    // 1e-9 radians are treated as zero and skipped.
                    if (Math.Abs(rotation) > 1e-9)
                        ElementTransformUtils.RotateElement(doc, made.Id,
                            Line.CreateBound(at, at + XYZ.BasisZ), rotation);

                    // The visibility switch the old point was tied to carries over to the new one.
                    var oldRule = fi.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM);
                    // Only a visibility rule tied to a family parameter carries over; a plain
                    // on/off value is not copied.
                    var oldFp = oldRule != null ? ctx.Fm.GetAssociatedFamilyParameter(oldRule) : null;
                    if (oldFp != null)
                        ctx.Fm.AssociateElementParameterToFamilyParameter(
                            made.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM), oldFp);

                    // Delete returns every element removed with the old point; the point's own id
                    // is filtered out and the rest are reported as alsoDeleted.
                    var deleted = doc.Delete(fi.Id);
                    // Writing to rep inside the work still reaches the output, because Act uses
                    // the detail object itself as the row.
                    rep["newElementId"] = made.Id.GetIdValue();
                    var collateral = deleted.Select(d => d.GetIdValue()).Where(d => d != id).ToList();
                    if (collateral.Count > 0) rep["alsoDeleted"] = new JArray(collateral.Cast<object>().ToArray());
                });
            }

            // -----------------------------------------------------------------
            // 2. Duplicate incoming-feed points.
            // -----------------------------------------------------------------
            var all = GraphicFamilyShared.ConnectionPoints(doc).Where(f => f.Symbol?.Family?.Name == conFamily).ToList();
            // Incoming points are counted only in the main connection family; outgoing ones in any
            // family. Both are found by the type-name prefix "Up" or "Down".
            bool hasUp = all.Any(f => (f.Symbol?.Name ?? "").StartsWith("Up", StringComparison.Ordinal));
            bool hasDown = GraphicFamilyShared.ConnectionPoints(doc)
                .Any(f => (f.Symbol?.Name ?? "").StartsWith("Down", StringComparison.Ordinal));

            // Types whose name ends in "2" form feed 2, all others feed 1. Example: two "Up…"
            // points without a trailing "2" form group 1 with count 2 and get one skipped row
            // listing both ids.
            foreach (var group in all
                         .Where(f => (f.Symbol?.Name ?? "").StartsWith("Up", StringComparison.Ordinal))
                         .GroupBy(f => f.Symbol.Name.EndsWith("2", StringComparison.Ordinal) ? 2 : 1)
                         .Where(g => g.Count() > 1))
                ctx.Skip("connectionPoints", "dedupe",
                    group.Count() + " points are incoming feed " + group.Key + " ("
                    + string.Join(", ", group.Select(f => f.Id.GetIdValue())) + "); which one is right is a choice. "
                    + "Delete the extra (delete_elements) or retype it to the ' 2' feed.");

            // -----------------------------------------------------------------
            // 3. Missing incoming feed: placed at upstreamPoint, or at the edge of the visible graphics that
            // matches the feed's direction.
            // -----------------------------------------------------------------
            if (!hasUp && (hasDown || upPoint != null || upTypeGiven))
            {
                // Runs only when no incoming point exists and there is a reason to add one: an
                // outgoing point, or an explicit upstreamPoint or upstreamType.
                var row = new JObject { ["type"] = upType };
                if (upPoint == null)
                {
                    // The extents come from the visible graphics in the drawing view; with none,
                    // nothing can be placed and the method ends.
                    var box = GraphicFamilyShared.VisibleExtents(ctx.Doc, ctx.View, out _);
                    if (box == null)
                    {
                        ctx.Skip("connectionPoints", "addUpstream", "No visible graphics to place it on; pass upstreamPoint.", row);
                        return;
                    }
                    double cx = (box.Min.X + box.Max.X) / 2.0, cy = (box.Min.Y + box.Max.Y) / 2.0;
                    string un = GraphicFamilyShared.Norm(upType);
                    // Picks the centre of the edge the feed comes from. Example: extents
                    // (0,0)-(4,2) with the default from-above type give (2,2,0); a from-left type
                    // gives (0,1,0).
                    upPoint = un.Contains("frombelow") ? new XYZ(cx, box.Min.Y, 0)
                            : un.Contains("fromleft") ? new XYZ(box.Min.X, cy, 0)
                            : un.Contains("fromright") ? new XYZ(box.Max.X, cy, 0)
                            : new XYZ(cx, box.Max.Y, 0);
                    row["placedBy"] = "the matching edge of the visible graphics (current type), at its centre — "
                        + "check it, and lock it with annotate op alignment if the graphic resizes";
                }
                row["location"] = McpGeom.Point2D(upPoint);

                // A local copy of the point for the lambda to use.
                var at = upPoint;
                var targetFamily = EnsureFamily(ctx, conFamily);
                // The exact upType type must exist in the main connection family once it is
                // loaded.
                var sym = targetFamily != null ? SymbolNamed(ctx.Doc, targetFamily, upType) : null;
                if (sym == null)
                {
                    ctx.Skip("connectionPoints", "addUpstream",
                        "'" + conFamily + "' with a '" + upType + "' type could not be loaded.", row);
                    return;
                }
                ctx.Act("connectionPoints", "addUpstream", row, () =>
                {
                    if (!sym.IsActive) sym.Activate();
                    var made = doc.FamilyCreate.NewFamilyInstance(at, sym, ctx.View);
                    row["newElementId"] = made.Id.GetIdValue();
                });
            }

            // The return paths in step 3 skip this summary, but their own skipped rows already
            // explain the outcome.
            if (ctx.Actions.Count == before)
                ctx.Skip("connectionPoints", "check",
                    !hasUp && hasDown
                        ? "No outgoing points, so no incoming feed was added (a device symbol is wired through "
                          + "its branch-circuit points)."
                        : "Connection points need no fixing.");
        }

        /// <summary>
        /// Exact, case-sensitive name match within one family. A null family or an empty name gives
        /// null, which lets callers chain lookups.
        /// </summary>
        private static FamilySymbol SymbolNamed(Document doc, Family family, string name)
        {
            if (family == null || string.IsNullOrEmpty(name)) return null;
            // Ids that do not resolve to a FamilySymbol are ignored.
            return family.GetFamilySymbolIds().Select(i => doc.GetElement(i) as FamilySymbol)
                .FirstOrDefault(s => s != null && s.Name == name);
        }

        /// <summary>
        /// Used only as the last fallback for the branch-circuit family, where any type will do.
        /// </summary>
        private static FamilySymbol FirstSymbol(Document doc, Family family)
            => family == null ? null
               : family.GetFamilySymbolIds().Select(i => doc.GetElement(i) as FamilySymbol)
                   .FirstOrDefault(s => s != null);

        /// <summary>
        /// A family from the document by name, or loaded from the .rfa of that name in the add-in's install
        /// folder; null when neither exists.
        /// </summary>
        private static Family EnsureFamily(Ctx ctx, string name)
        {
            // An already-loaded family with this exact name is reused, and no row is recorded.
            var existing = new FilteredElementCollector(ctx.Doc).OfClass(typeof(Family)).Cast<Family>()
                .FirstOrDefault(f => f.Name == name);
            if (existing != null) return existing;
            // The file must be named exactly after the family.
            string path = DMUtil.InstallFilePath(name + ".rfa");
            if (!File.Exists(path)) return null;

            Family loaded = null;
            // Loading runs through Act, so a load is reported as its own row, and in a dry run it
            // is undone with the group. If the load fails, loaded stays null and the caller skips.
            ctx.Act("connectionPoints", "loadFamily", new JObject { ["family"] = name, ["path"] = path },
                () =>
                {
                    if (!ctx.Doc.LoadFamily(path, out loaded)) throw new InvalidOperationException("Revit did not load it.");
                });
            return loaded;
        }

        // ================================================================== shared surface

        /// <summary>
        /// Records each change as an action row, with its status and the errors and warnings Revit raised.
        /// </summary>
        private sealed class Ctx
        {
            /// <summary>
            /// Doc and Fm are the family document and its FamilyManager, shared by every fix.
            /// </summary>
            public Document Doc;
            public FamilyManager Fm;
            /// <summary>
            /// DryRun only changes the status words; the rollback itself is done by the transaction
            /// group.
            /// </summary>
            public bool DryRun;
            /// <summary>
            /// The resolved kind; "wire" turns off regrouping and connection-point fixes and
            /// selects wire defaults for parameters.
            /// </summary>
            public string Kind;
            /// <summary>
            /// The family's drawing view, where new connection points are placed and visible
            /// extents are measured.
            /// </summary>
            public View View;
            /// <summary>
            /// Every fix appends to this one array, in run order; it becomes the response's actions
            /// list.
            /// </summary>
            public JArray Actions = new JArray();

            /// <param name="ownTransaction">For work that handles its own transactions, such as a type rename
            /// (<see cref="EditFamilyShared.RenameFamilyType"/>).</param>
            public void Act(string fix, string action, JObject detail, Action work, bool ownTransaction = false)
            {
                // The caller's detail object becomes the row itself, so values the work writes
                // into it later still appear in the output.
                var row = detail ?? new JObject();
                row.AddFirst(new JProperty("action", action));
                row.AddFirst(new JProperty("fix", fix));
                // Collects Revit's failure messages from the sub-transaction; with ownTransaction
                // nothing is attached, so those rows never carry revitErrors.
                var failures = new FailureCollector();
                try
                {
                    if (ownTransaction)
                    {
                        // Without a sub-transaction, success means only that the work did not
                        // throw.
                        work();
                        row["status"] = DryRun ? "wouldApply" : "applied";
                    }
                    else
                    {
                        using (var sub = new Transaction(Doc, "Fix graphic family: " + action))
                        {
                            failures.Attach(sub);
                            sub.Start();
                            // Regenerating before commit makes regeneration failures show up
                            // within this change. On an exception the sub-transaction is rolled
                            // back, then the exception reaches the outer catch below.
                            try { work(); Doc.Regenerate(); }
                            catch { try { sub.RollBack(); } catch { } throw; }
                            var status = sub.Commit();
                            // A commit that Revit's failure handling turns into anything but
                            // Committed is recorded as "rolledBack", not as success.
                            row["status"] = status == TransactionStatus.Committed ? (DryRun ? "wouldApply" : "applied") : "rolledBack";
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions stop here and become a failed row, so one failing change does not
                    // end the whole run.
                    row["status"] = "failed";
                    row["error"] = ex.Message;
                }
                // Repeated messages are reduced to one each before being attached to the row.
                if (failures.Errors.Count > 0)
                    row["revitErrors"] = new JArray(failures.Errors.Distinct().ToArray());
                if (failures.Warnings.Count > 0)
                    row["revitWarnings"] = new JArray(failures.Warnings.Distinct().ToArray());
                Actions.Add(row);
            }

            public void Skip(string fix, string action, string reason, JObject detail = null)
            {
                // Skipped rows carry fix, action, status and reason first, followed by the
                // detail's properties copied in.
                var row = new JObject { ["fix"] = fix, ["action"] = action, ["status"] = "skipped", ["reason"] = reason };
                if (detail != null)
                    foreach (var p in detail.Properties()) row[p.Name] = p.Value;
                Actions.Add(row);
            }
        }
    }
}
