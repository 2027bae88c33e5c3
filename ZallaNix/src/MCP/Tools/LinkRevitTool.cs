/*
 * Adds a Revit project file to a host document as a linked model, or reports the existing link
 * when that file is already linked. ExecuteAsync checks the path and reads the options before
 * handing the document work to RevitDispatcher.RunAsync. Inside that callback it resolves the
 * target document, rejects family documents and self-links, and looks for a matching link type
 * with FindLinkType. A new link is made by creating the link type and then one instance inside
 * McpWriteScope.Write. Both outcomes are shaped by Describe into the same JSON row, extended with
 * alreadyLinked and a note, plus placement and instanceId for a new link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>op manage_links: <c>link</c>. Loads an RVT into the active document as a linked
    /// model.</summary>
    internal static class LinkRevitTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A missing argument object gets the same message as a missing filePath, because
            // filePath is the only required argument.
            if (args == null)
                throw new McpException(McpErrorCodes.InvalidParams, "filePath is required.");
            string filePath = args.Value<string>("filePath");
            if (string.IsNullOrWhiteSpace(filePath))
                throw new McpException(McpErrorCodes.InvalidParams, "filePath is required.");
            // Relative paths are refused rather than resolved, so the target file does not depend
            // on the process working directory.
            if (!System.IO.Path.IsPathRooted(filePath))
                throw new McpException(McpErrorCodes.InvalidParams, "filePath must be absolute.");
            if (!filePath.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "filePath must be a Revit project (.rvt).");
            // The normalized form is what FindLinkType and the self-link check compare against,
            // ignoring case, so C:\Models\..\Models\A.rvt and c:\models\a.rvt count as the same
            // file.
            filePath = System.IO.Path.GetFullPath(filePath);
            if (!System.IO.File.Exists(filePath))
                throw new McpException(McpErrorCodes.InvalidParams, $"No file at '{filePath}'.",
                    new JObject { ["kind"] = "FileNotFound" });

            // Defaults: the link is placed at the origin, stores a relative path, leaves room
            // bounding unchanged when it is absent, and pins the instance unless pinned is
            // explicitly false. Any placement other than shared places the link at the origin, and
            // any pathType other than relative stores an absolute path.
            var placement = args.Value<string>("placement") ?? "origin";
            var pathType  = args.Value<string>("pathType") ?? "relative";
            bool? roomBounding = args.Value<bool?>("roomBounding");
            bool pinned   = args.Value<bool?>("pinned") ?? true;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                if (doc.IsFamilyDocument)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "A family cannot host Revit links; target a project document.",
                        new JObject { ["kind"] = "NotSupportedInFamily" });
                // The self-link check applies only to a saved document that is not a cloud model,
                // because an unsaved document has an empty PathName.
                if (!string.IsNullOrEmpty(doc.PathName) && !doc.IsModelInCloud
                    && string.Equals(System.IO.Path.GetFullPath(doc.PathName), filePath,
                        StringComparison.OrdinalIgnoreCase))
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "A project cannot link itself.",
                        new JObject { ["kind"] = "SelfLink" });

                // The same file already linked: nothing to do.
                var existing = FindLinkType(doc, filePath);
                if (existing != null)
                {
                    // Lists every instance of the existing type in id order, so the response shows
                    // how many copies are already placed, possibly none.
                    var data = Describe(doc, existing, new FilteredElementCollector(doc)
                        .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
                        .Where(i => i.GetTypeId() == existing.Id)
                        .OrderBy(i => i.Id.GetIdValue()).ToList());
                    data["alreadyLinked"] = true;
                    data["note"] =
                        "This file is already linked, so nothing was added. Reload it with op reload; "
                        + "place another copy with transform_elements op copy.";
                    return data;
                }

                // Only the create path runs inside the write scope; the already-linked answer
                // above changes nothing.
                return McpWriteScope.Write(uiapp, doc, "Link Revit model", () =>
                {
                    // The bool passed to RevitLinkOptions turns on relative path storage, and it
                    // is true only when pathType is exactly relative.
                    var options = new RevitLinkOptions(pathType == "relative");
                    LinkLoadResult load;
                    try
                    {
                        load = RevitLinkType.Create(doc,
                            ModelPathUtils.ConvertUserVisiblePathToModelPath(filePath), options);
                    }
                    catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                    {
                        // A Revit API failure while creating the type becomes a ServerError with
                        // kind LinkFailed and Revit's message in the text.
                        throw new McpException(McpErrorCodes.ServerError,
                            $"Revit could not link '{filePath}': {ex.Message}",
                            new JObject { ["kind"] = "LinkFailed" });
                    }
                    // The open-document result is tested before the generic check below so it gets
                    // its own StateConflict code and a hint to close the file; otherwise it would
                    // be reported as a plain LinkFailed.
                    if (load != null && load.LoadResult == LinkLoadResultType.LinkLoadFailedOpenDocument)
                        throw new McpException(McpErrorCodes.StateConflict,
                            $"'{filePath}' is open in this Revit session as a project, and Revit cannot "
                            + "link a model that is open. Close it in Revit first; nothing was changed.",
                            new JObject
                            {
                                ["kind"]       = "LinkFileIsOpen",
                                ["loadResult"] = load.LoadResult.ToString()
                            });
                    // Anything short of a fully loaded type with a valid id is a failure, and a
                    // null result is reported as no result.
                    if (load == null || load.ElementId == ElementId.InvalidElementId
                                     || load.LoadResult != LinkLoadResultType.LinkLoaded)
                        throw new McpException(McpErrorCodes.ServerError,
                            $"Revit did not load '{filePath}' ({load?.LoadResult.ToString() ?? "no result"}); "
                            + "nothing was changed.",
                            new JObject
                            {
                                ["kind"]       = "LinkFailed",
                                ["loadResult"] = load?.LoadResult.ToString()
                            });

                    RevitLinkInstance instance;
                    try
                    {
                        // The catch filter wraps errors only for shared placement, so an error
                        // while placing at the origin propagates unchanged.
                        instance = RevitLinkInstance.Create(doc, load.ElementId,
                            placement == "shared" ? ImportPlacement.Shared : ImportPlacement.Origin);
                    }
                    catch (Autodesk.Revit.Exceptions.ApplicationException ex) when (placement == "shared")
                    {
                        throw new McpException(McpErrorCodes.ServerError,
                            $"Revit could not place the link by shared coordinates: {ex.Message} "
                            + "The two models may not share coordinates yet; use placement 'origin'.",
                            new JObject { ["kind"] = "SharedPlacementFailed" });
                    }
                    var type = (RevitLinkType)doc.GetElement(load.ElementId);
                    // Room bounding is written only when the caller sent a value; if the type has
                    // no such parameter, the null-conditional call skips the write.
                    if (roomBounding.HasValue)
                        type.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING)
                            ?.Set(roomBounding.Value ? 1 : 0);
                    if (pinned) instance.Pinned = true;

                    // The document is regenerated before Describe, so values read from the new
                    // instance, such as its transform, come from a regenerated document.
                    doc.Regenerate();
                    var data = Describe(doc, type, new List<RevitLinkInstance> { instance });
                    data["alreadyLinked"] = false;
                    data["placement"]     = placement;
                    data["instanceId"]    = instance.Id.GetIdValue();
                    // The last clause depends on roomBounding: true ends the sentence, while false
                    // or absent adds the reminder that spaces see the link's walls only when room
                    // bounding is on.
                    data["note"] =
                        "Read the linked model through linkInstanceId (list_levels, list_grids, "
                        + "list_rooms, query_model). create_levels makes this project's own levels to "
                        + "match; create_spaces mode 'fromRooms' takes the link's rooms"
                        + (roomBounding == true ? "." : ", and spaces see the link's walls only when "
                            + "roomBounding is on.");
                    return data;
                });
            });
        }

        /// <summary>
        /// Returns the first link type whose external reference resolves to the same absolute path
        /// as filePath, compared after GetFullPath and ignoring case, or null when none matches. An
        /// exception while reading a type's reference skips that type instead of failing the
        /// search.
        /// </summary>
        private static RevitLinkType FindLinkType(Document doc, string filePath)
        {
            foreach (var t in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType))
                         .Cast<RevitLinkType>())
            {
                try
                {
                    var ext = ExternalFileUtils.GetExternalFileReference(doc, t.Id);
                    if (ext == null) continue;
                    string visible = ModelPathUtils.ConvertModelPathToUserVisiblePath(ext.GetAbsolutePath());
                    if (!string.IsNullOrEmpty(visible)
                        && string.Equals(System.IO.Path.GetFullPath(visible), filePath,
                            StringComparison.OrdinalIgnoreCase)) return t;
                }
                catch { /* skip an unreadable reference */ }
            }
            return null;
        }

        private static JObject Describe(Document doc, RevitLinkType type,
            List<RevitLinkInstance> instances)
        {
            // Each field after typeId and name is filled on a best-effort basis. A failed read
            // leaves out path and pathType, reports isLoaded as false, or omits roomBounding,
            // instead of failing the whole row.
            var row = new JObject { ["typeId"] = type.Id.GetIdValue(), ["name"] = RoomToolsShared.SafeName(type) };
            try
            {
                var ext = ExternalFileUtils.GetExternalFileReference(doc, type.Id);
                row["path"]     = ModelPathUtils.ConvertModelPathToUserVisiblePath(ext.GetAbsolutePath());
                row["pathType"] = ext.PathType.ToString();
            }
            catch { /* indeterminate reference */ }
            bool loaded = false;
            try { loaded = RevitLinkType.IsLoaded(doc, type.Id); } catch { }
            row["isLoaded"] = loaded;
            try
            {
                var p = type.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING);
                // Room bounding is stored as an integer, and any nonzero value reads as true.
                if (p != null) row["roomBounding"] = p.AsInteger() != 0;
            }
            catch { /* no such parameter on this link type */ }

            var arr = new JArray();
            foreach (var i in instances)
            {
                var row2 = new JObject { ["instanceId"] = i.Id.GetIdValue() };
                Document linked = null;
                // documentTitle appears only when GetLinkDocument returns a document; otherwise
                // the instance row holds only its id, transform and pinned state.
                try { linked = i.GetLinkDocument(); } catch { }
                if (linked != null) row2["documentTitle"] = linked.Title;
                try { row2["transform"] = LinkScope.TransformJson(i.GetTotalTransform()); }
                catch { /* no transform on this instance */ }
                try { row2["pinned"] = i.Pinned; } catch { }
                arr.Add(row2);
            }
            row["instances"] = arr;
            return row;
        }
    }
}
