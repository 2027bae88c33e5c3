/*
 * Creates a blank Revit drafting view from JSON arguments and returns a description of it.
 * ExecuteAsync checks the arguments on the calling side first, including rejecting fields that
 * only other view kinds use, and then hands the Revit work to RevitDispatcher.RunAsync. There it
 * picks the drafting ViewFamilyType and creates and configures the view in one transaction under
 * an McpWriteScope. Only after that commit does it optionally activate the view. The reply is
 * ViewContextShared.ViewInfo's object, extended with the type, the template and the activation
 * outcome.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// <c>create_drafting_view</c> — a blank 2D drafting canvas.
    /// Takes <c>name</c> / <c>scale</c> / <c>viewFamilyTypeId</c> or
    /// <c>viewFamilyTypeName</c> / <c>viewTemplateId</c> / <c>activate</c>;
    /// a blank <c>name</c> keeps Revit's default name.
    /// <para>A drafting view has no level, no location and no extent, so a
    /// field that only applies to the other view kinds is rejected rather
    /// than silently ignored.</para>
    /// </summary>
    internal static class CreateDraftingViewTool
    {
        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCode.InvalidParams, "request is required.");

            string name = args.Value<string>("name");
            // A name made only of whitespace counts as no name, so renaming is skipped and Revit's
            // default name stays.
            bool hasName = !string.IsNullOrWhiteSpace(name);
            int? scale = args.Value<int?>("scale");
            // Zero and negative values are rejected before any Revit work starts; an absent scale
            // leaves the type's default scale in place.
            if (scale != null && scale.Value <= 0)
                throw new McpException(McpErrorCode.InvalidParams,
                    "scale must be a positive integer (the denominator of the view scale, e.g. 96 for 1/8\"=1'-0\").");
            long? vftId = args.Value<long?>("viewFamilyTypeId");
            string vftName = args.Value<string>("viewFamilyTypeName");
            long? templateId = args.Value<long?>("viewTemplateId");
            // Only an explicit true activates; an absent, null or false value leaves the active
            // view alone.
            bool activate = args.Value<bool?>("activate") == true;

            // A field is stray only if it is present with a non-null value, so {"levelIds": null}
            // passes while {"levelIds": []} is rejected.
            var stray = new[] { "levelIds", "start", "end", "flip", "depthFeet", "depthMeters", "depth",
                "bottomElevation", "topElevation", "point", "lookDirection", "planViewId", "parentViewId", "region",
                "elementIds", "marginFeet", "marginMeters", "margin", "sectionBox" }
                .Where(f => args[f] != null && args[f].Type != JTokenType.Null).ToList();
            // Every stray field is reported in one error, listed in the fields array of the
            // FieldNotForKind data, rather than failing on the first one.
            if (stray.Count > 0)
                throw new McpException(McpErrorCode.InvalidParams,
                    "kind 'drafting' does not take " + string.Join(", ", stray) + ": a drafting view is a blank 2D canvas "
                    + "with no level, location or extent. It takes name, scale, viewFamilyTypeId or viewFamilyTypeName, "
                    + "viewTemplateId and activate.",
                    new JObject { ["kind"] = "FieldNotForKind", ["fields"] = new JArray(stray) });

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var target = DocumentTarget.Resolve(uiapp, args);
                var doc    = target.Document;

                // 1. The ViewFamilyType: by name, by id, or else the first
                //    drafting type in the document.
                ViewFamilyType draftingType;
                // The name lookup runs only when no id is given; if both are sent, the id wins and
                // the name is ignored.
                if (vftId == null && !string.IsNullOrWhiteSpace(vftName))
                    draftingType = ViewToolsShared.ResolveViewFamilyType(
                        doc, new[] { ViewFamily.Drafting }, null, vftName);
                else if (vftId != null)
                {
                    // The `as` cast yields null both for a missing element and for an element of
                    // another class, so both cases produce the same NotADraftingViewType error.
                    draftingType = doc.GetElement(vftId.Value.MakeElementId()) as ViewFamilyType
                        ?? throw new McpException(McpErrorCode.InvalidElementType,
                            $"viewFamilyTypeId {vftId.Value} is not a ViewFamilyType.",
                            new JObject { ["kind"] = "NotADraftingViewType" });
                    if (draftingType.ViewFamily != ViewFamily.Drafting)
                        throw new McpException(McpErrorCode.InvalidElementType,
                            $"viewFamilyTypeId {vftId.Value} is a {draftingType.ViewFamily} type, not Drafting.",
                            new JObject { ["kind"] = "NotADraftingViewType" });
                }
                else
                {
                    // With neither id nor name given, the first drafting type the collector
                    // returns is used, and that order is whatever Revit reports.
                    draftingType = new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                        .FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting)
                        ?? throw new McpException(McpErrorCode.ElementNotFound,
                            "No drafting ViewFamilyType exists in this document, so a drafting view can't be created.",
                            new JObject { ["kind"] = "NoDraftingViewType" });
                }

                // 2-5. One write scope: view creation, scale, template, name.
                ViewDrafting view;
                using (var scope = new McpWriteScope(uiapp))
                using (var t = new Transaction(doc, "Create drafting view"))
                {
                    t.Start();
                    try
                    {
                        // Steps run in the order create, scale, template, name, all inside the
                        // same transaction, so a failure at any step rolls back the whole view.
                        view = ViewDrafting.Create(doc, draftingType.Id);

                        if (scale != null) view.Scale = scale.Value;
                        // A templateId of zero or less is treated as absent rather than rejected.
                        if (templateId != null && templateId.Value > 0)
                            ViewToolsShared.AssignTemplate(doc, view, templateId.Value.MakeElementId());

                        if (hasName)
                        {
                            // Only Revit's ArgumentException is mapped to DuplicateViewName; any
                            // other naming failure falls through to the generic RevitApiFailed
                            // handler below.
                            try { view.Name = name; }
                            catch (Autodesk.Revit.Exceptions.ArgumentException)
                            {
                                throw new McpException(McpErrorCode.InvalidParams,
                                    $"Could not name the view '{name}' — a view with that name already exists, or the name "
                                    + "contains invalid characters.",
                                    new JObject { ["kind"] = "DuplicateViewName" });
                            }
                        }
                        // The commit goes through the write scope rather than straight to the
                        // transaction.
                        scope.Commit(t, "Create drafting view");
                    }
                    catch (McpException)
                    {
                        // Rollback errors are swallowed so that the original McpException reaches
                        // the caller unchanged.
                        try { if (t.HasStarted() && !t.HasEnded()) t.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        try { if (t.HasStarted() && !t.HasEnded()) t.RollBack(); } catch { }
                        // Any non-MCP exception is wrapped as InternalRevitError, keeping Revit's
                        // message text.
                        throw new McpException(McpErrorCode.InternalRevitError,
                            "Failed to create drafting view: " + ex.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }

                // 6. Activate — after the write has committed.
                bool activated = false;
                // Activation happens outside the transaction; if it fails, the view still exists
                // and the call still succeeds, and only activated reports false.
                if (activate)
                {
                    try
                    {
                        using (new SuppressRevitDialogs(uiapp))
                        {
                            target.ActiveView = view;
                        }
                        // The result is checked against the target's actual active view afterwards
                        // rather than assumed from the assignment.
                        activated = target.ActiveView?.Id == view.Id;
                    }
                    catch { }
                }

                // The active view id is read after activation, so ViewInfo reflects the switch.
                var info = ViewContextShared.ViewInfo(view, target.ActiveView?.Id, false);
                info["created"] = true;
                info["viewFamilyTypeId"] = draftingType.Id.GetIdValue();
                info["viewFamilyTypeName"] = ViewToolsShared.NameOf(draftingType);
                if (templateId != null && templateId.Value > 0) info["viewTemplateId"] = templateId.Value;
                if (activate) info["activated"] = activated;
                return info;
            });
        }
    }
}
