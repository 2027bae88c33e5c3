/*
 * Reads and changes four single-line graphics settings of a placed family instance and returns the
 * results as JSON objects, reporting bad input as McpException. Each entry in Slots ties a slot
 * key to three stored field names (mode, file, type) and to a function that builds a (group,
 * graphic, file) catalog from an EditInstanceModel. DescribeAll and Set both report a slot's state
 * through CurrentForSlot. ListTypes and Set first turn a caller's graphic reference into a catalog
 * entry through Resolve, then look up that entry file's types. Set checks all input before it
 * opens a transaction. It then sets the mode to custom, stores the file and type, and reads the
 * stored state back. The catalogs are rebuilt on every call instead of being cached.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.MCP.InstanceEdit
{
    // Single-line graphics of a placed device, exposed per slot:
    //   oneLine  = downstream single-line graphic (iOneLine*)
    //   riser    = riser graphic                  (iRiser*)
    //   ocp      = overcurrent protective device  (iFamily / sFamily / sType) — feeder-OCP catalog
    //   feederId = feeder ID tag                  (iFamily / sFamily / sType) — feeder-ID catalog
    internal static class DeviceSingleLineGraphicsService
    {
        /// <summary>
        /// Describes one setting: ModeKey, FileKey and TypeKey are the field names read and written
        /// through the instance info, and ICustom is the mode value under which the stored file and
        /// type are used.
        /// </summary>
        private sealed class Slot
        {
            public string Key, Label, ModeKey, FileKey, TypeKey;
            public bool HasGroup;
            public int ICustom, IDefault;
            public Func<EditInstanceModel, List<(string group, string graphic, string file)>> GroupedGraphics;
        }

        /// <summary>
        /// The list order sets the order of DescribeAll's output and of SlotKeys. oneLine and riser
        /// share the equipment catalog; ocp and feederId each use their own feeder catalog, which
        /// starts with a None entry.
        /// </summary>
        private static readonly List<Slot> Slots = new List<Slot>
        {
            new Slot {
                Key = "oneLine", Label = "Single-Line Graphic", HasGroup = true,
                ModeKey = OneLineDiagram.OneLineFieldName.iOneLineFamily0,
                FileKey = OneLineDiagram.OneLineFieldName.sOneLineFamily0,
                TypeKey = OneLineDiagram.OneLineFieldName.sOneLineType0,
                ICustom = OneLineDiagram.OneLineFieldValue.iCustom,
                IDefault = OneLineDiagram.OneLineFieldValue.iDefault,
                GroupedGraphics = EquipmentTriples },
            new Slot {
                Key = "riser", Label = "Riser Graphic", HasGroup = true,
                ModeKey = OneLineDiagram.OneLineFieldName.iRiserFamily0,
                FileKey = OneLineDiagram.OneLineFieldName.sRiserFamily0,
                TypeKey = OneLineDiagram.OneLineFieldName.sRiserType0,
                ICustom = OneLineDiagram.OneLineFieldValue.iCustom,
                IDefault = OneLineDiagram.OneLineFieldValue.iDefault,
                GroupedGraphics = EquipmentTriples },
            new Slot {
                Key = "ocp", Label = "OCP", HasGroup = true,
                ModeKey = OneLineDiagram.OCPFieldName.iFamily,
                FileKey = OneLineDiagram.OCPFieldName.sFamily,
                TypeKey = OneLineDiagram.OCPFieldName.sType,
                ICustom = OneLineDiagram.OCPFieldValue.iCustom,
                IDefault = OneLineDiagram.OCPFieldValue.iDefault,
                GroupedGraphics = m => FeederTriples(m.ocpGroups, m.ocpOneLines) },
            new Slot {
                Key = "feederId", Label = "Feeder ID", HasGroup = true,
                ModeKey = OneLineDiagram.FeederIdFieldName.iFamily,
                FileKey = OneLineDiagram.FeederIdFieldName.sFamily,
                TypeKey = OneLineDiagram.FeederIdFieldName.sType,
                ICustom = OneLineDiagram.FeederIdFieldValue.iCustom,
                IDefault = OneLineDiagram.FeederIdFieldValue.iDefault,
                GroupedGraphics = m => FeederTriples(m.feederIdGroups, m.feederIdOneLines) },
        };

        /// <summary>
        /// Named back to the caller in the BadSlot error raised by ResolveSlot.
        /// </summary>
        public static readonly IReadOnlyList<string> SlotKeys =
            Slots.Select(s => s.Key).ToList();

        // (group, graphic, file)
        private static List<(string group, string graphic, string file)> EquipmentTriples(EditInstanceModel m)
        {
            // ToDictionary throws if two groups share an Id. A graphic whose GroupId has no group
            // is labelled "Unknown" instead of failing.
            var groupsById = m.oneLineGroups.ToDictionary(g => g.Id, g => g.Name);   // OneLineDiagram.EquipmentGraphics.Group
            return m.oneLineOneLines                                                  // OneLineDiagram.EquipmentGraphics.OneLine
                    .Select(o => (groupsById.TryGetValue(o.GroupId, out var group) ? group : "Unknown", o.Name, o.File))
                    .ToList();
        }

        // The built-in "None" graphic comes first, followed by the catalog's graphics.
        private static List<(string group, string graphic, string file)> FeederTriples(
            List<OneLineDiagram.FeederGraphics.Group> groups, List<OneLineDiagram.FeederGraphics.OneLine> oneLines)
        {
            // Example: a group {Id 1, "Breakers"} with graphics {GroupId 1, "CB", "cb.rfa"} and
            // {GroupId 9, "X", "x.rfa"} gives None, then ("Breakers", "CB", "cb.rfa"), then
            // ("Unknown", "X", "x.rfa").
            var triples = new List<(string group, string graphic, string file)>
            {
                (OneLineDiagram.FeederGraphics.NoneName, OneLineDiagram.FeederGraphics.NoneName, OneLineDiagram.FeederGraphics.NoneFile)
            };
            var groupsById = groups.ToDictionary(g => g.Id, g => g.Name);
            foreach (var o in oneLines)
                triples.Add((groupsById.TryGetValue(o.GroupId, out var group) ? group : "Unknown", o.Name, o.File));
            return triples;
        }

        /// <summary>
        /// Builds one model and one info object and uses them for all slots, so one catalog
        /// snapshot serves the whole description.
        /// </summary>
        public static JArray DescribeAll(Document doc, FamilyInstance fi)
        {
            var model = new EditInstanceModel(doc);
            var info = ElementInfo.GetFamilyInstanceInfo(fi);
            var result = new JArray();
            foreach (var s in Slots)
            {
                // A slot that throws is reported with the same default values as a slot not in
                // custom mode. The other slots are still described, but the caller cannot tell a
                // failure from a default setting.
                try { result.Add(CurrentForSlot(s, model, info)); }
                catch
                {
                    result.Add(new JObject { ["slot"] = s.Key, ["label"] = s.Label,
                                             ["group"] = s.HasGroup ? (JToken)"Default" : JValue.CreateNull(), ["graphic"] = "Default", ["file"] = "", ["type"] = "Default" });
                }
            }
            return result;
        }

        public static JObject ListGraphics(UIDocument uidoc, FamilyInstance fi, string slotKey)
        {
            // An unknown slot key throws BadSlot before any catalog is built.
            var slot = ResolveSlot(slotKey);
            var doc = uidoc.Document;
            var model = new EditInstanceModel(doc);
            var arr = new JArray();
            // Entries come out in catalog order, so for ocp and feederId the None entry is listed
            // first.
            foreach (var t in slot.GroupedGraphics(model))
            {
                var (group, graphic, file) = t;
                var o = new JObject();
                // Every slot sets HasGroup, so each entry carries a group, and a null group
                // becomes "Unknown".
                if (slot.HasGroup) o["group"] = group ?? "Unknown";
                o["graphic"] = graphic;
                o["file"] = file;
                arr.Add(o);
            }
            return new JObject
            {
                ["slot"] = slot.Key,
                ["label"] = slot.Label,
                ["graphics"] = arr
            };
        }

        public static JObject ListTypes(UIDocument uidoc, FamilyInstance fi, string slotKey, string graphic)
        {
            // Checks the slot before the graphic, so a bad slot is reported even when the graphic
            // is missing too.
            var slot = ResolveSlot(slotKey);
            if (string.IsNullOrWhiteSpace(graphic))
                throw new McpException(McpErrorCode.InvalidParams,
                    "graphic is required (a graphic/label or file — see list_single_line_graphics).");
            var doc = uidoc.Document;
            var model = new EditInstanceModel(doc);
            // A graphic can be given by file or by name; see Resolve for how matches and ambiguity
            // are handled.
            var (gname, file, _) = Resolve(slot, model, graphic);
            var types = new JArray();
            // A null type list gives an empty "types" array instead of an error.
            foreach (var t in OneLineDiagram.FeederGraphics.TypeList(file, doc) ?? new List<string>())
                types.Add(t);
            return new JObject
            {
                ["slot"] = slot.Key,
                ["graphic"] = gname,
                ["file"] = file,
                ["types"] = types
            };
        }

        /// <summary>
        /// All checks (slot, graphic, type) happen before the transaction starts, so bad input
        /// leaves the document unchanged.
        /// </summary>
        public static JObject Set(UIDocument uidoc, FamilyInstance fi, string slotKey, string graphic, string type)
        {
            var slot = ResolveSlot(slotKey);
            if (string.IsNullOrWhiteSpace(graphic))
                throw new McpException(McpErrorCode.InvalidParams,
                    "graphic is required (see list_single_line_graphics).");
            var doc = uidoc.Document;
            // These using declarations stay alive until the method returns, so they cover the
            // transaction and the final read-back.
            using var workeshareCaches = new DMUtil.WorkeshareCaches();
            using var caches = new OneLineDiagram.Caches();
            using var distributionCaches = new DistributionEquipment.Caches(true);
            using var familyInfoCache = new ElementInfo.FamilyInfoCache();

            var model = new EditInstanceModel(doc);
            var (gname, file, group) = Resolve(slot, model, graphic);

            // Fetched once and used both to pick a default type and to check a type the caller
            // supplied.
            var types = OneLineDiagram.FeederGraphics.TypeList(file, doc) ?? new List<string>();
            if (string.IsNullOrWhiteSpace(type))
            {
                // default: the family's default type if it is listed, else the type list's first
                string def = SafeStr(() => OneLineDiagram.GetDefaultTypeFromFamily(file, doc));
                // Example: with types ["A", "B"] and family default "b", the stored type is "B".
                // If the default is empty or not listed, it is "A"; with no types at all, it is
                // "".
                type = types.FirstOrDefault(t => string.Equals(t, def, StringComparison.OrdinalIgnoreCase))
                       ?? types.FirstOrDefault() ?? "";
            }
            else
            {
                // Matching ignores case, but the list's own spelling is the one stored. On a miss,
                // the error returns the valid types.
                string match = types.FirstOrDefault(t => string.Equals(t, type, StringComparison.OrdinalIgnoreCase));
                if (match == null)
                    throw new McpException(McpErrorCode.InvalidParams,
                        "'" + type + "' is not a valid type for graphic '" + gname + "'.",
                        new JObject { ["kind"] = "BadType", ["types"] = new JArray(types.ToArray()) });
                type = match;
            }

            using (var tx = new Transaction(doc, "Set single-line graphics (MCP)"))
            {
                tx.Start();
                try
                {
                    var info = ElementInfo.GetFamilyInstanceInfo(fi);
                    // Setting the mode to ICustom is what makes CurrentForSlot read the stored
                    // file and type; any other mode is reported as Default.
                    info.SetInt(slot.ModeKey, slot.ICustom);
                    info.SetString(slot.FileKey, file);
                    info.SetString(slot.TypeKey, type ?? "");
                    // Saves the info changes while the transaction is still open, before Commit.
                    info.SaveDuringTransaction();

                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // Rolls back only a transaction that is still open, and ignores errors from
                    // the rollback so the first error is the one reported. McpException passes
                    // through unchanged; any other exception becomes a ServerError marked
                    // RevitApiFailed.
                    if (tx.HasStarted() && !tx.HasEnded()) { try { tx.RollBack(); } catch { } }
                    if (ex is McpException) throw;
                    throw new McpException(McpErrorCodes.ServerError,
                        "Set single-line graphics failed: " + ex.Message,
                        new JObject { ["kind"] = "RevitApiFailed" });
                }
            }

            // Fetches fresh instance info after the commit, so "current" shows what was actually
            // stored rather than the requested values.
            var current = CurrentForSlot(slot, model, ElementInfo.GetFamilyInstanceInfo(fi));
            // "applied" repeats the resolved request, with an empty type shown as "Default", while
            // "current" shows the stored state as read back.
            return new JObject
            {
                ["instanceId"] = fi.Id.GetIdValue(),
                ["applied"] = new JObject
                {
                    ["slot"] = slot.Key,
                    ["group"] = slot.HasGroup ? (JToken)(group ?? "Default") : JValue.CreateNull(),
                    ["graphic"] = gname,
                    ["type"] = string.IsNullOrEmpty(type) ? (JToken)"Default" : type
                },
                ["current"] = current
            };
        }

        // Shared between DescribeAll (read) and Set (the "current" echo) so the
        // group/graphic/type resolution logic lives in one place.
        private static JObject CurrentForSlot(Slot slot, EditInstanceModel model, DMElementInfo info)
        {
            // If the mode cannot be read, SafeInt returns int.MinValue, so the slot is reported as
            // Default.
            int mode = SafeInt(() => info.GetInt(slot.ModeKey));
            if (mode != slot.ICustom)
            {
                // effective default: "Default" graphic, no file, "Default" type
                return new JObject
                {
                    ["slot"] = slot.Key,
                    ["label"] = slot.Label,
                    ["group"] = slot.HasGroup ? (JToken)"Default" : JValue.CreateNull(),
                    ["graphic"] = "Default",
                    ["file"] = "",
                    ["type"] = "Default"
                };
            }
            // Missing or unreadable fields become "", so an empty type is reported as "Default".
            string file = SafeStr(() => info.GetString(slot.FileKey));
            string stuType = SafeStr(() => info.GetString(slot.TypeKey));
            var triples = slot.GroupedGraphics(model);                // fresh per call: no group/graphic cache
            // A stored file is matched to the catalog by file, ignoring case. When nothing
            // matches, hit is the default tuple with all null fields.
            var hit = triples.FirstOrDefault(x => string.Equals(x.file, file, StringComparison.OrdinalIgnoreCase));
            // Example: a stored "old.rfa" that is no longer in the catalog is reported with
            // graphic "old.rfa" and group "Unknown". An empty file with no match is reported as
            // graphic "Default".
            string gname = hit.graphic ?? file;
            string grp = hit.graphic == null ? "Unknown" : (hit.group ?? "Unknown");

            return new JObject
            {
                ["slot"] = slot.Key,
                ["label"] = slot.Label,
                ["group"] = slot.HasGroup ? (JToken)(grp ?? "Unknown") : JValue.CreateNull(),
                ["graphic"] = string.IsNullOrEmpty(gname) ? (JToken)"Default" : gname,
                ["file"] = file,
                ["type"] = string.IsNullOrEmpty(stuType) ? (JToken)"Default" : stuType
            };
        }

        private static (string graphic, string file, string group) Resolve(Slot slot, EditInstanceModel model, string gref)
        {
            // A match by file is tried first, and the first entry with that file wins even if
            // several share it. Only then are names tried: one name match resolves, and a name
            // found in several entries throws GraphicAmbiguous.
            var triples = slot.GroupedGraphics(model);
            var byFile = triples.Where(x => string.Equals(x.file, gref, StringComparison.OrdinalIgnoreCase)).ToList();
            // This means the feeder None entry can be chosen by its file as well as by its name,
            // just like any catalog graphic.
            if (byFile.Count >= 1)
                return (byFile[0].graphic, byFile[0].file, byFile[0].group);
            var byName = triples.Where(x => string.Equals(x.graphic, gref, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byName.Count == 1)
                return (byName[0].graphic, byName[0].file, byName[0].group);
            if (byName.Count > 1)
                throw new McpException(McpErrorCode.InvalidParams,
                    "graphic name '" + gref + "' exists in " + byName.Count +
                    " groups; pass the graphic's file to disambiguate.",
                    new JObject { ["kind"] = "GraphicAmbiguous" });
            // Reached when nothing matched by file or by name. The error points the caller to the
            // listing tool.
            throw new McpException(McpErrorCode.InvalidParams,
                "no graphic '" + gref + "' for slot '" + slot.Key +
                "'. Call list_single_line_graphics to see valid graphics.",
                new JObject { ["kind"] = "GraphicNotFound" });
        }

        private static Slot ResolveSlot(string slotKey)
        {
            // Matching ignores case. A null key matches no slot and so produces BadSlot.
            var slot = Slots.FirstOrDefault(s => string.Equals(s.Key, slotKey, StringComparison.OrdinalIgnoreCase));
            if (slot == null)
                throw new McpException(McpErrorCode.InvalidParams,
                    "Unknown slot '" + slotKey + "'. Valid slots: " + string.Join(", ", SlotKeys) + ".",
                    new JObject { ["kind"] = "BadSlot", ["slots"] = new JArray(SlotKeys.ToArray()) });
            return slot;
        }

        /// <summary>
        /// Turns both a null result and an exception into "", so callers only ever have to test for
        /// an empty string.
        /// </summary>
        private static string SafeStr(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }

        // Exceptions -> int.MinValue (which never equals a slot's iCustom, so the default branch is taken).
        private static int SafeInt(Func<int> f) { try { return f(); } catch { return int.MinValue; } }
    }
}
