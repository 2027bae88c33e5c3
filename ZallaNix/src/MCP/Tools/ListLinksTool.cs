/*
 * Builds a read-only JSON index of the Revit link types and CAD link types in a resolved document,
 * each with its placed instances. ExecuteAsync checks the "kind" and "includeImports" arguments
 * first, then does the collection inside RevitDispatcher.RunAsync, and "kind" decides which of the
 * two sections goes into the result. Instances are grouped into dictionaries keyed by type id, so
 * each type row can look up its placements without a second collector. AddPath and AddWorkset fill
 * optional fields on a row. Most property reads sit in empty catches, so a property that fails to
 * read leaves out only that key and the rest of the listing is still returned.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// The index of what a project is built on top of, so a link or CAD layer is no longer an unseen input.
    ///
    /// READ-ONLY: lists Revit link types and their loaded instances, and CAD link types with their instances.
    /// </summary>
    internal static class ListLinksTool
    {
        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            // A missing args object or a missing kind falls back to "all". The value is trimmed
            // but compared case-sensitively, so "Revit" is rejected.
            var kind = (args?.Value<string>("kind") ?? "all").Trim();
            if (kind != "all" && kind != "revit" && kind != "cad")
                throw new McpException(McpException.InvalidParams, "kind must be 'all', 'revit' or 'cad'.");
            // Defaults to true, so imported (unlinked) CAD types are listed unless the caller
            // passes false.
            bool includeImports = args?.Value<bool?>("includeImports") ?? true;
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var info = new JObject();

                // ---- Revit links -------------------------------------------------------
                if (kind != "cad")
                {
                    // Instances grouped by their type, so each link type carries its own list of placements in one pass.
                    var allInstances = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>();
                    // Each group is sorted by instance id, so a type's placements come out in a
                    // stable order.
                    var instancesByType = allInstances.GroupBy(i => (long)i.GetTypeId().GetIdValue()).ToDictionary(g => g.Key, g => g.OrderBy(i => i.Id.GetIdValue()).ToList());

                    var revitLinks = new JArray();
                    foreach (var type in McpSort.ByName(new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>(), t => RoomToolsShared.SafeName(t)))
                    {
                        var o = new JObject { ["typeId"] = type.Id.GetIdValue(), ["name"] = RoomToolsShared.SafeName(type) };
                        AddPath(doc, type, o);

                        bool loaded = false;
                        // If the IsLoaded check throws, the type is still listed and is reported
                        // as not loaded.
                        try { loaded = RevitLinkType.IsLoaded(doc, type.Id); } catch { }
                        o["isLoaded"] = loaded;

                        try { o["attachmentType"] = type.AttachmentType.ToString(); } catch { }
                        try { if (type.IsNestedLink) o["isNested"] = true; } catch { }
                        // A link type owns the room bounding of the model it draws; a link can contribute nothing to rooms while still looking loaded.
                        try { var rb = type.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING); if (rb != null) o["roomBounding"] = rb.AsInteger() != 0; } catch { }

                        var instances = new JArray();
                        // A link type with no placed instances still gets a row, with an empty
                        // instances array.
                        if (instancesByType.TryGetValue(type.Id.GetIdValue(), out var group))
                        {
                            foreach (var inst in group)
                            {
                                var io = new JObject { ["instanceId"] = inst.Id.GetIdValue(), ["name"] = RoomToolsShared.SafeName(inst) };
                                Document linkedDoc = null;
                                try { linkedDoc = inst.GetLinkDocument(); } catch { }
                                // documentTitle is written only when the instance's linked
                                // document is available, so rows for unloaded links have no title.
                                if (linkedDoc != null) io["documentTitle"] = linkedDoc.Title;

                                // If reading the total transform throws, the transform key is
                                // simply absent for that instance.
                                try { io["transform"] = LinkScope.TransformJson(inst.GetTotalTransform()); } catch { }
                                // pinned is written only when true, so its absence means either
                                // unpinned or unreadable.
                                try { if (inst.Pinned) io["pinned"] = true; } catch { }
                                AddWorkset(doc, inst, io);
                                instances.Add(io);
                            }
                        }
                        o["instances"] = instances;
                        revitLinks.Add(o);
                    }
                    info["revitLinkCount"] = revitLinks.Count;
                    info["revitLinks"] = revitLinks;
                }

                // ---- CAD links (and CAD-format imports) ---------------------------------
                if (kind != "revit")
                {
                    var allImports = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>();
                    // The ImportInstance collector covers placements of both linked and imported
                    // CAD. They are told apart per type below through IsExternalFileReference.
                    var importsByType = allImports.GroupBy(i => i.GetTypeId().GetIdValue()).ToDictionary(g => g.Key, g => g.OrderBy(i => i.Id.GetIdValue()).ToList());

                    var cad = new JArray();
                    foreach (var type in McpSort.ByName(new FilteredElementCollector(doc).OfClass(typeof(CADLinkType)).Cast<CADLinkType>(), t => RoomToolsShared.SafeName(t)))
                    {
                        importsByType.TryGetValue(type.Id.GetIdValue(), out var group);
                        // A type with no placements has no group, and the empty list makes the
                        // instance loop below run zero times.
                        group = group ?? new System.Collections.Generic.List<ImportInstance>();

                        bool isLinked = false;
                        try { isLinked = ExternalFileUtils.IsExternalFileReference(doc, type.Id); } catch { }
                        // With includeImports false, an imported type with three placements is
                        // skipped here. With it true, an imported type with zero placements is
                        // still dropped by the next check, while a linked type with zero
                        // placements is kept.
                        if (!isLinked && !includeImports) continue;
                        // A CAD link with no placements is indistinguishable from "linked but never placed" — emit it; an imported CAD format with no placements was never usable, so it is noise.
                        if (!isLinked && group.Count == 0) continue;

                        var o = new JObject { ["typeId"] = type.Id.GetIdValue(), ["name"] = RoomToolsShared.SafeName(type), ["isLinked"] = isLinked };
                        if (isLinked) AddPath(doc, type, o);
                        else o["note"] = "Imported (not linked): the geometry lives in this project and cannot be reloaded.";

                        var instances = new JArray();
                        foreach (var inst in group)
                        {
                            var io = new JObject { ["instanceId"] = inst.Id.GetIdValue() };
                            try
                            {
                                io["viewSpecific"] = inst.ViewSpecific;
                                // Owner view fields are added only when the import is
                                // view-specific and its owner id resolves to a View. A throw here
                                // keeps the row but drops the remaining view fields.
                                if (inst.ViewSpecific && doc.GetElement(inst.OwnerViewId) is View ownerView)
                                {
                                    io["ownerViewId"] = ownerView.Id.GetIdValue();
                                    io["ownerViewName"] = ownerView.Name;
                                }
                            }
                            catch { }
                            try { io["transform"] = LinkScope.TransformJson(inst.GetTotalTransform()); } catch { }
                            try { if (inst.Pinned) io["pinned"] = true; } catch { }
                            AddWorkset(doc, inst, io);
                            instances.Add(io);
                        }
                        o["instances"] = instances;
                        cad.Add(o);
                    }
                    info["cadLinkCount"] = cad.Count;
                    info["cadLinks"] = cad;
                }

                // The cast makes the lambda's return type JToken, matching the Task<JToken> that
                // ExecuteAsync returns.
                return (JToken)info;
            });
        }

        // An external reference's path is returned both as resolved and as stored (when they differ), with its path type and linked-file status.
        private static void AddPath(Document doc, Element type, JObject row)
        {
            try
            {
                var refr = ExternalFileUtils.GetExternalFileReference(doc, type.Id);
                // A type with no external file reference gets none of the path, pathType or status
                // fields.
                if (refr == null) return;
                try { row["path"] = ModelPathUtils.ConvertModelPathToUserVisiblePath(refr.GetAbsolutePath()); } catch { }
                try
                {
                    var stored = ModelPathUtils.ConvertModelPathToUserVisiblePath(refr.GetPath());
                    // storedPath is added only when it differs, ignoring case, from the resolved
                    // path. If reading the absolute path failed, row["path"] is null, the
                    // comparison is false, and storedPath is still written.
                    if (!string.Equals(stored, (string)row["path"], StringComparison.OrdinalIgnoreCase)) row["storedPath"] = stored;
                }
                catch { }
                try { row["pathType"] = refr.PathType.ToString(); } catch { }
                try { row["status"] = refr.GetLinkedFileStatus().ToString(); } catch { }
            }
            catch { }
        }

        private static void AddWorkset(Document doc, Element e, JObject o)
        {
            // Documents that are not workshared get no workset key at all. A workset lookup that
            // returns null or throws also leaves the key out.
            if (!doc.IsWorkshared) return;
            try
            {
                var ws = doc.GetWorksetTable().GetWorkset(e.WorksetId);
                if (ws != null) o["workset"] = ws.Name;
            }
            catch { }
        }
    }
}
