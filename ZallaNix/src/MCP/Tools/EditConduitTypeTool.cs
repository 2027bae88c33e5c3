/*
 * Edits an existing conduit type or creates one by duplication, with an optional conduit standard.
 * It follows the same order as the cable tray type tool: argument check, TypeToEdit, a before
 * snapshot for existing types, rename, fittings, regenerate and an after snapshot. Before the
 * write scope opens, a requested standard is compared case-insensitively with the keys of the
 * project's conduit size settings. If those settings cannot be read, or hold no keys, that check
 * is skipped. SetStandard then writes the standard parameter according to its storage type and
 * confirms each attempt through ConduitShared.StandardOf. If no attempt reads back as the
 * requested standard, it throws StateConflict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class EditConduitTypeTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null)
            {
                throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            }

            long? typeId = args.Value<long?>("conduitTypeId");
            long? fromId = args.Value<long?>("duplicateFromTypeId");
            string name = args.Value<string>("name");
            var fittings = args["fittings"] as JObject;
            string standard = args.Value<string>("standard");

            // As with cable trays, this check applies only when an existing type id is given. A
            // standard of null means no standard change, while an empty string still counts as a
            // requested standard.
            if (typeId != null && string.IsNullOrWhiteSpace(name) && fittings == null && standard == null)
            {
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Nothing to change: pass name, fittings and/or standard.");
            }

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;

                // Check the requested standard against the project's own list first.
                if (standard != null)
                {
                    var standards = new List<string>();
                    // Any exception while reading the size settings is swallowed, and the
                    // standards collected so far decide whether the check below runs.
                    try
                    {
                        foreach (KeyValuePair<string, ConduitSizes> s
                            in ConduitSizeSettings.GetConduitSizeSettings(doc))
                        {
                            standards.Add(s.Key);
                        }
                    }
                    catch
                    {
                        // An empty list simply skips the check rather than failing.
                    }

                    // The comparison ignores case, so "abc" passes when the project lists "ABC".
                    // An unknown standard fails before any write, and the error message lists the
                    // project's standard names.
                    if (standards.Count > 0
                        && !standards.Any(s => string.Equals(s, standard, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new McpException(McpErrorCodes.InvalidParams,
                            "'" + standard + "' is not a conduit standard of this project. Its standards are: "
                                + string.Join(", ", standards) + ".",
                            new JObject { ["kind"] = "UnknownStandard" });
                    }
                }

                ElementId defaultId = doc.GetDefaultElementTypeId(ElementTypeGroup.ConduitType);

                return McpWriteScope.Write(uiapp, doc, "Edit conduit type", () =>
                {
                    bool created;
                    ConduitType type = CurveTypeShared.TypeToEdit<ConduitType>(
                        doc, typeId, fromId, name, "conduitTypeId", "list_conduit_types", out created);

                    JObject before = created ? null : CurveTypeShared.ConduitTypeJson(doc, type, defaultId);

                    if (!created)
                    {
                        CurveTypeShared.Rename(type, name);
                    }

                    CurveTypeShared.SetFittings(doc, type, fittings,
                        CurveTypeShared.ConduitFittings, BuiltInCategory.OST_ConduitFitting);

                    // The standard is set after fittings and before regeneration, so the after
                    // snapshot shows it.
                    if (standard != null)
                    {
                        SetStandard(type, standard);
                    }

                    doc.Regenerate();

                    var result = new JObject
                    {
                        ["created"] = created,
                        ["conduitTypeId"] = type.Id.GetIdValue()
                    };

                    if (before != null)
                    {
                        result["before"] = before;
                    }

                    result["after"] = CurveTypeShared.ConduitTypeJson(doc, type, defaultId);
                    return result;
                });
            });
        }

        /// <summary>
        /// Tries each representation of the standard parameter in turn, verifying
        /// the resulting standard's name after each, and throws if none takes.
        /// </summary>
        private static void SetStandard(ConduitType t, string standard)
        {
            // A missing or read-only standard parameter fails at once with kind ParameterNotSet,
            // before any attempt is made.
            Parameter p = t.get_Parameter(BuiltInParameter.CONDUIT_STANDARD_TYPE_PARAM);
            if (p == null || p.IsReadOnly)
            {
                throw new McpException(McpErrorCodes.StateConflict,
                    "Revit would not set conduit type '" + t.Name + "' to the " + standard
                        + " standard; nothing was changed (rolled back).",
                    new JObject { ["kind"] = "ParameterNotSet", ["field"] = "standard" });
            }

            // Is() re-reads the type's current standard on every call. A Set that reports success
            // therefore only counts when the standard actually reads back as requested.
            bool Is() => string.Equals(ConduitShared.StandardOf(t), standard, StringComparison.OrdinalIgnoreCase);

            // Already the requested standard.
            if (Is()) return;

            // 1. By the standard's name, as a string.
            if (p.StorageType == StorageType.String)
            {
                // The storage-type branches are mutually exclusive. If this attempt fails, control
                // ends at the final throw.
                if (p.Set(standard) && Is()) return;
            }

            // 2. By ElementId of the standard, found by walking the document's conduit types.
            if (p.StorageType == StorageType.ElementId)
            {
                Document doc = t.Document;
                ElementId id = null;
                // The first conduit type whose standard parameter points to an element with the
                // requested name supplies the id to write.
                foreach (ConduitType other in new FilteredElementCollector(doc).OfClass(typeof(ConduitType)).Cast<ConduitType>())
                {
                    ElementId o = other.get_Parameter(BuiltInParameter.CONDUIT_STANDARD_TYPE_PARAM)?.AsElementId();
                    // Null and invalid ids are skipped, so types without a standard value are
                    // never used as the source.
                    if (o != null && o != ElementId.InvalidElementId
                        && string.Equals(doc.GetElement(o)?.Name, standard, StringComparison.OrdinalIgnoreCase))
                    {
                        id = o;
                        break;
                    }
                }

                // Fall back to an element of the current value's class that has the name.
                Element current = doc.GetElement(p.AsElementId());
                if (id == null && current != null)
                {
                    try
                    {
                        // This looks for an element of the same runtime class as the current value
                        // that has the requested name. Any exception from the collector leaves id
                        // null, and the later Set is skipped.
                        id = new FilteredElementCollector(doc).OfClass(current.GetType())
                            .FirstOrDefault(e => string.Equals(e.Name, standard, StringComparison.OrdinalIgnoreCase))?.Id;
                    }
                    catch
                    {
                    }
                }

                if (id != null && p.Set(id) && Is()) return;
            }

            // 3. An integer: try the value string, then scan the indices.
            if (p.StorageType == StorageType.Integer)
            {
                // The original value is saved so the index scan below can restore it when nothing
                // matches.
                int original = p.AsInteger();
                try
                {
                    // The standard's name is tried first as a display string. An exception here
                    // falls through to the index scan.
                    if (p.SetValueString(standard) && Is()) return;
                }
                catch
                {
                    // Fall through to the index scan.
                }

                // Values 0 to 63 are tried in order, and the scan stops at the first one that
                // reads back as the requested standard. If that is 3, then 0, 1 and 2 are set and
                // rejected first. Exceptions on individual values are ignored.
                for (int i = 0; i < 64; ++i)
                {
                    try
                    {
                        if (p.Set(i) && Is()) return;
                    }
                    catch
                    {
                    }
                }

                // When no index matched, the value saved before the scan is written back.
                p.Set(original);
            }

            // This is reached after every failed path, including a parameter whose storage type
            // none of the branches handle.
            throw new McpException(McpErrorCodes.StateConflict,
                "Revit would not set conduit type '" + t.Name + "' to the " + standard
                    + " standard; nothing was changed (rolled back).",
                new JObject { ["kind"] = "ParameterNotSet", ["field"] = "standard" });
        }
    }
}
