/*
 * Reports a Revit model's worksharing state as JSON: whether it is workshared, its central path,
 * its user worksets and, on request, per-element ownership. DescribeWorksharingTool checks the
 * size of the id list before anything runs on the Revit side, then resolves the target document
 * inside RevitDispatcher.RunAsync and builds the whole reply in one pass. For each requested
 * element that exists, it hands off to WorksharingShared.ElementStatus. WorksharingShared also
 * holds a workset lookup by id or name and a guard that throws for non-workshared documents. Each
 * worksharing query sits in its own try block, so a failure drops only that query's fields.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class WorksharingShared
    {
        /// <summary>Resolves a workset by id, then name; null when neither was supplied (caller decides
        /// whether that is an error). Throws InvalidParams when a supplied key matches nothing -
        /// "close enough" does not apply to which user workset an element moves to.</summary>
        public static Workset ResolveWorkset(Document doc, JObject args, string idKey, string nameKey)
        {
            var id = args.Value<long?>(idKey);
            var name = args.Value<string>(nameKey);
            // Returns null only when both keys are absent or blank; when both are supplied, the id
            // wins and the name is ignored.
            if (id == null && string.IsNullOrWhiteSpace(name)) return null;

            // Only user worksets are candidates, so an id that belongs to a view, family or
            // standard workset ends in the not-found error.
            var worksets = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToWorksets();
            // The name match trims the supplied name and ignores case, and the first match in
            // collector order wins.
            var hit = id != null
                ? worksets.FirstOrDefault(w => w.Id.IntegerValue == id.Value)
                : worksets.FirstOrDefault(w => string.Equals(w.Name, name.Trim(),
                    StringComparison.OrdinalIgnoreCase));
            // The message lists every user workset as "Name (id)", for example "Shell (105)", so
            // the caller can pick a valid key on the next call.
            if (hit == null)
                throw new McpException(McpErrors.InvalidParams,
                    $"No user workset {(id != null ? $"with id {id.Value}" : $"named '{name}'")}. " +
                    $"Worksets: {string.Join(", ", worksets.Select(w => $"{w.Name} ({w.Id.IntegerValue})"))}.",
                    new JObject { ["kind"] = "WorksetNotFound" });
            return hit;
        }

        public static void RequireWorkshared(Document doc)
        {
            // Throws with kind NotWorkshared when the document has no worksets and returns
            // silently otherwise.
            if (!doc.IsWorkshared)
                throw new McpException(McpErrorCodes.StateConflict,
                    $"'{doc.Title}' is not workshared, so it has no worksets.",
                    new JObject { ["kind"] = "NotWorkshared" });
        }

        /// <summary>
        /// A field is added only when its query succeeds, so an absent key means unknown, not
        /// false.
        /// </summary>
        public static JObject ElementStatus(Document doc, Element e)
        {
            // elementId and category are always present, and category is null for elements that
            // have none.
            var o = new JObject { ["elementId"] = e.Id.GetIdValue(), ["category"] = e.Category?.Name };
            try
            {
                var ws = doc.GetWorksetTable().GetWorkset(e.WorksetId);
                if (ws != null)
                {
                    o["worksetId"] = ws.Id.IntegerValue;
                    o["workset"] = ws.Name;
                    o["worksetIsEditable"] = ws.IsEditable;
                }
            }
            catch { /* not every category sits in a workset */ }

            // Ownership is a fact about Revit's LOCAL cache of the central model, and an out-of-date
            // cache is reported as "editable" right up until someone tries to change it.
            try
            {
                var cs = WorksharingUtils.GetCheckoutStatus(doc, e.Id, out var owner);
                o["checkoutStatus"] = cs.ToString();
                if (!string.IsNullOrEmpty(owner)) o["owner"] = owner;
                // True for every status except OwnedByOtherUser, including NotOwned, so it
                // reflects only the cached checkout status above.
                o["editableByMe"] = cs != CheckoutStatus.OwnedByOtherUser;
            }
            catch { /* status is unknowable for an unsaved / non-central model */ }

            try
            {
                var info = WorksharingUtils.GetWorksharingTooltipInfo(doc, e.Id);
                if (!string.IsNullOrEmpty(info.Creator)) o["creator"] = info.Creator;
                if (!string.IsNullOrEmpty(info.LastChangedBy)) o["lastChangedBy"] = info.LastChangedBy;
                // Requesters are added only when at least one exists, so an empty list never
                // appears in the output.
                var requesters = info.GetRequesters();
                if (requesters != null && requesters.Count > 0)
                    o["requestedBy"] = new JArray(requesters.Cast<object>().ToArray());
            }
            catch { /* tooltip info needs a central model */ }

            try
            {
                // Reported as the enum name, like checkoutStatus.
                o["modelUpdatesStatus"] =
                    WorksharingUtils.GetModelUpdatesStatus(doc, e.Id).ToString();
            }
            catch { /* same */ }
            return o;
        }
    }

    /// <summary>Who owns what, and what the model's user workset layout is.</summary>
    internal static class DescribeWorksharingTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            var ids = ArgParse.ReadIdList(args?["elementIds"]);
            // The cap is checked before dispatch, so a list of 501 ids throws without touching the
            // document.
            if (ids.Count > 500)
                throw new McpException(McpErrors.InvalidParams, "At most 500 elementIds per call.");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var result = new JObject { ["document"] = doc.Title, ["isWorkshared"] = doc.IsWorkshared };
                // A non-workshared model returns only document, isWorkshared and note, with no
                // workset or element rows even when elementIds were given.
                if (!doc.IsWorkshared)
                {
                    result["note"] = "This model is not workshared: there are no worksets, owners or " +
                        "central model, and every element is editable.";
                    return result;
                }

                // username is omitted when the application cannot supply it.
                try { result["username"] = doc.Application.Username; } catch { }
                try
                {
                    var central = doc.GetWorksharingCentralModelPath();
                    var centralPath = central == null ? null : ModelPathUtils.ConvertModelPathToUserVisiblePath(central);
                    if (!string.IsNullOrEmpty(centralPath)) result["centralPath"] = centralPath;
                }
                catch { /* a brand-new workshared model has no central yet */ }
                // Without centralPath the detached note is set; otherwise isCentral compares the
                // local path to the central path, ignoring case.
                if (result["centralPath"] == null)
                    result["note"] = "No central model: this copy was opened detached (or saved as a new " +
                        "central). Ownership is all yours until it is saved as a central.";
                else
                    result["isCentral"] = SafeBool(() => string.Equals(doc.PathName, (string)result["centralPath"],
                        StringComparison.OrdinalIgnoreCase));

                var table = doc.GetWorksetTable();
                // The active workset id is read once, then used to flag isActive rows and to fill
                // activeWorkset.
                var activeId = table.GetActiveWorksetId();
                var worksets = new JArray();
                // Rows are ordered by workset name through McpSort.ByName.
                foreach (var w in McpSort.ByName(new FilteredWorksetCollector(doc)
                    .OfKind(WorksetKind.UserWorkset).ToWorksets(), ws => ws.Name))
                {
                    var row = new JObject
                    {
                        ["id"] = w.Id.IntegerValue,
                        ["name"] = w.Name,
                        ["isOpen"] = w.IsOpen,
                        ["isEditable"] = w.IsEditable,
                        ["isActive"] = w.Id == activeId
                    };
                    // Only non-default values are written: owner when set, isDefault only when
                    // true, visibleByDefault only when false.
                    if (!string.IsNullOrEmpty(w.Owner)) row["owner"] = w.Owner;
                    if (w.IsDefaultWorkset) row["isDefault"] = true;
                    if (!w.IsVisibleByDefault) row["visibleByDefault"] = false;
                    worksets.Add(row);
                }
                // If the active id resolves to no workset, activeWorkset keeps its id with a null
                // name.
                var active = table.GetWorkset(activeId);
                result["activeWorkset"] = new JObject
                {
                    ["id"] = activeId.IntegerValue,
                    ["name"] = active?.Name
                };
                result["worksets"] = worksets;

                if (ids.Count > 0)
                {
                    var rows = new JArray();
                    foreach (var id in ids)
                    {
                        var e = doc.GetElement(id.MakeElementId());
                        // A missing id yields a found:false row instead of an error, and rows
                        // follow the input order.
                        rows.Add(e == null
                            ? new JObject { ["elementId"] = id, ["found"] = false }
                            : WorksharingShared.ElementStatus(doc, e));
                    }
                    result["elements"] = rows;
                    // Counts only rows where editableByMe is explicitly false; not-found rows and
                    // rows whose status query failed lack the key and are not counted.
                    var blocked = rows.OfType<JObject>().Count(r => (bool?)r["editableByMe"] == false);
                    if (blocked > 0)
                        result["warning"] = $"{blocked} element(s) are owned by another user: an edit " +
                            "to them will fail until that user syncs and relinquishes (the owner is " +
                            "named per element).";
                }
                // Attached to every workshared reply, whether or not elements were requested.
                result["statusNote"] =
                    "Ownership is Revit's locally cached view of the central model: it can be out of " +
                    "date until the next sync or reload latest.";
                return result;
            });
        }

        private static bool SafeBool(Func<bool> f)
        {
            // Any exception becomes false, so an isCentral of false can also mean the comparison
            // itself failed.
            try { return f(); } catch { return false; }
        }
    }
}
