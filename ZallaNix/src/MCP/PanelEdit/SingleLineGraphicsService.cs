/*
 * Reads and writes the custom single-line graphics stored on an electrical panel, one entry for
 * each of the six slots in a fixed table. Each slot bundles five delegates: Current reports the
 * stored choice, Graphics lists the candidates, Resolve maps a caller's file or name to one
 * candidate, Types lists that family's types, and WriteStored records the choice in the panel
 * info. DescribeAll, ListGraphics, ListTypes and Set look up a slot by key and drive those
 * delegates. Set resolves and checks the graphic and type before it opens a Revit transaction,
 * then reads Current again so the reply shows what was saved. Bad input is reported as
 * McpException with a "kind" tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using static ZallaNix.OneLineDiagram;
using static ZallaNix.OneLineDiagram.FeederGraphics;
using static ZallaNix.DistributionEquipment;

namespace ZallaNix.MCP.PanelEdit
{
    /// <summary>
    /// Backs the MCP <c>list/set_single_line_graphics</c> tools for a panel's single-line
    /// graphic slots: equipment / ocp / upstreamOcp1 / upstreamOcp2 / feederId1 / feederId2.
    /// Graphics and types come from <see cref="ZallaNix.UIForm.PanelEditModel"/>;
    /// a write stores the chosen custom family and type in the panel's info and saves it
    /// inside one transaction.
    /// </summary>
    internal static class SingleLineGraphicsService
    {
        /// <summary>
        /// Holds the delegates for one slot and no logic of its own; the public methods only reach
        /// a slot's behaviour through these fields.
        /// </summary>
        private sealed class Slot
        {
            /// <summary>
            /// ResolveSlot matches this case-insensitively, and it is the value echoed back as
            /// "slot" in every reply.
            /// </summary>
            public string Key;
            /// <summary>
            /// Shown to callers as "label"; it is never used for lookup.
            /// </summary>
            public string Label;
            /// <summary>
            /// Decides whether replies carry a "group" string or JSON null; every slot in the table
            /// sets it true.
            /// </summary>
            public bool HasGroup;
            /// <summary>
            /// Returns (group, label, file, type). CurrentForSlot turns a null group and an empty
            /// label or type into "Default", so these delegates may leave them empty.
            /// </summary>
            public Func<UIForm.PanelEditModel, Document, FamilyInstance,
                (string group, string label, string file, string type)> Current;
            /// <summary>
            /// Each tuple becomes one entry of list_single_line_graphics. Resolve must accept the
            /// file or label from these entries.
            /// </summary>
            public Func<UIForm.PanelEditModel, FamilyInstance, List<(string group, string label, string file)>> Graphics;
            // Resolve a graphic by file or bare name.
            public Func<UIForm.PanelEditModel, FamilyInstance, string, (string label, string file, string group)> Resolve;
            public Func<string, Document, List<string>> Types;     // (file, doc) -> type list
            // Stores the chosen file and type in the panel's info fields.
            public Action<DMElementInfo, string, string> WriteStored;
        }

        // Group reported for a bound family that belongs to no known group.
        private const string OcpCustomGroup = "Custom Graphic";

        /// <summary>
        /// The order of this list sets the order of DescribeAll's output and of SlotKeys in error
        /// messages.
        /// </summary>
        private static readonly List<Slot> Slots = new List<Slot>
        {
            new Slot
            {
                Key = "equipment", Label = "Equipment", HasGroup = true,
                Current = (model, doc, fi) =>
                {
                    // The count of downstream panels found is passed as the index to
                    // GetOneLineGraphicType, so the graphic reported can change with how many
                    // panels this one feeds.
                    int idx = FindDownstreamPanels(fi, SortOrder.equipmentName, true).Count;
                    GetOneLineGraphicType(fi, idx, model.OneLineFamilySettings, out string file, out string type);
                    // An empty file means no custom equipment family is set, so every field is
                    // reported as Default.
                    if (string.IsNullOrEmpty(file))
                        return ("Default", "Default", "", "Default");

                    // The match is on file name, ignoring case. A file missing from the model's
                    // list still reports its file and type, but its group and label fall back to
                    // Default.
                    var match = model.oneLineOneLines.FirstOrDefault(x => string.Equals(x.File, file, StringComparison.OrdinalIgnoreCase));
                    if (match == null) return ("Default", "Default", file, string.IsNullOrEmpty(type) ? "Default" : type);

                    // Transformers and panels use separate group lists. Graphics and Resolve make
                    // the same IsXFMR choice, so all three see the same set.
                    var groups = DistributionEquipment.IsXFMR(fi) ? model.oneLineGroupsTransformer : model.oneLineGroupsPanel;
                    // A graphic whose GroupId is absent from the chosen list reports group
                    // "Default".
                    string group = groups.FirstOrDefault(g => g.Id == match.GroupId)?.Name ?? "Default";
                    return (group, match.Name, file, string.IsNullOrEmpty(type) ? "Default" : type);
                },
                Graphics = (model, fi) =>
                {
                    var groups = DistributionEquipment.IsXFMR(fi) ? model.oneLineGroupsTransformer : model.oneLineGroupsPanel;
                    // ToDictionary throws if two groups share an Id.
                    var groupsById = groups.ToDictionary(g => g.Id, g => g.Name);
                    // Only graphics that belong to one of the chosen groups are listed. Unlike the
                    // grouped OCP and feeder ID lists, no "none" entry is put first.
                    return model.oneLineOneLines
                        .Where(x => groupsById.ContainsKey(x.GroupId))
                        .Select(x => (groupsById[x.GroupId], x.Name, x.File)).ToList();
                },
                Resolve = (model, fi, gref) =>
                {
                    var groups = DistributionEquipment.IsXFMR(fi) ? model.oneLineGroupsTransformer : model.oneLineGroupsPanel;
                    var groupsById = groups.ToDictionary(g => g.Id, g => g.Name);
                    var all = model.oneLineOneLines.Where(x => groupsById.ContainsKey(x.GroupId)).ToList();
                    // A file match wins outright, and the first one found is taken. A bare name
                    // must be unique among the listed graphics.
                    var byFile = all.Where(x => string.Equals(x.File, gref, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (byFile.Count >= 1)
                        return (byFile[0].Name, byFile[0].File, groupsById[byFile[0].GroupId]);
                    var byName = all.Where(x => string.Equals(x.Name, gref, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (byName.Count == 1)
                        return (byName[0].Name, byName[0].File, groupsById[byName[0].GroupId]);
                    if (byName.Count > 1)
                        throw new McpException(McpErrorCodes.InvalidParams, $"graphic name '{gref}' exists in {byName.Count} groups; pass the graphic's file to disambiguate (see list_single_line_graphics).",
                            new JObject { ["kind"] = "GraphicAmbiguous" });
                    // The list is filtered by group, so a graphic outside every group is not found
                    // here, even though Current can still report its file.
                    throw new McpException(McpErrorCodes.InvalidParams, $"no equipment graphic '{gref}'. Call list_single_line_graphics to see valid graphics.",
                        new JObject { ["kind"] = "GraphicNotFound" });
                },
                Types = (file, doc) => EquipmentGraphics.TypeList(file, doc),
                WriteStored = (info, file, type) =>
                {
                    // The flag turns the custom family on; a null type is stored as an empty
                    // string.
                    info.SetBool("bCustomOneLineFamily", true);
                    info.SetString("sCustomOneLineFamily", file);
                    info.SetString("sCustomOneLineType", type ?? "");
                },
            },

            new Slot
            {
                Key = "ocp", Label = "OCP", HasGroup = true,
                Current = (model, doc, fi) =>
                {
                    // SafeStr turns a thrown exception or a null into "", so a failed lookup reads
                    // as "no custom family" and the slot shows Default.
                    string family = SafeStr(() => GetOCPFamily(fi, doc));
                    string type = SafeStr(() => GetOCPType(fi, doc));
                    if (string.IsNullOrEmpty(family))
                        return (null, "Default", "", "Default");
                    // Falls back to the raw family name when the model has no label for it.
                    string label = model.OcpPanelFamilyToLabel.TryGetValue(family, out string l) ? l : family;
                    return (OcpGroupFor(model, family), label, family, string.IsNullOrEmpty(type) ? "Default" : type);
                },
                Graphics = (model, fi) => GraphicsOcp(model),
                Resolve = (model, fi, gref) => ResolveOcp(model, gref, "ocp"),
                Types = (file, doc) => TypeList(file, doc),
                WriteStored = (info, file, type) =>
                {
                    // These three fields are the OCP counterparts of the equipment fields above.
                    info.SetBool("bCustomOCPFamily", true);
                    info.SetString("sCustomOCPFamily", file);
                    info.SetString("sCustomOCPType", type ?? "");
                },
            },

            UpstreamOcpSlot(1),
            UpstreamOcpSlot(2),

            FeederIdSlot(1),
            FeederIdSlot(2),
        };

        /// <summary>
        /// A snapshot of the keys in table order, used in the BadSlot error text and payload.
        /// </summary>
        public static readonly IReadOnlyList<string> SlotKeys = Slots.Select(s => s.Key).ToList();

        /// <summary>
        /// One JSON entry per slot. An exception in any one slot gives that slot a Default entry,
        /// so one bad slot does not fail the whole description.
        /// </summary>
        public static JArray DescribeAll(UIForm.PanelEditModel model, Document doc, FamilyInstance panel)
        {
            var list = new JArray();
            foreach (var slot in Slots)
            {
                try
                {
                    list.Add(CurrentForSlot(slot, model, doc, panel));
                }
                catch
                {
                    // Same shape as CurrentForSlot's output, so callers see one format either way.
                    list.Add(new JObject
                    {
                        ["slot"] = slot.Key,
                        ["label"] = slot.Label,
                        ["group"] = slot.HasGroup ? (JToken)"Default" : JValue.CreateNull(),
                        ["graphic"] = "Default",
                        ["file"] = "",
                        ["type"] = "Default",
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Builds a fresh PanelEditModel on every call, so the list reflects the document at call
        /// time. An unknown slot key throws before the model is built.
        /// </summary>
        public static JObject ListGraphics(UIDocument uidoc, FamilyInstance panel, string slotKey)
        {
            var slot = ResolveSlot(slotKey);
            var model = new UIForm.PanelEditModel(uidoc);
            var graphics = new JArray();
            foreach (var (group, label, file) in slot.Graphics(model, panel))
            {
                var entry = new JObject();
                // A null group is shown as "Unknown". The grouped lists always supply a group;
                // FlatGraphics entries have none.
                if (slot.HasGroup) entry["group"] = group ?? "Unknown";
                entry["graphic"] = label;
                entry["file"] = file;
                graphics.Add(entry);
            }
            return new JObject { ["slot"] = slot.Key, ["label"] = slot.Label, ["graphics"] = graphics };
        }

        /// <summary>
        /// The graphic is resolved through the slot's Resolve, so an unknown or ambiguous name
        /// throws the same errors that Set would.
        /// </summary>
        public static JObject ListTypes(UIDocument uidoc, FamilyInstance panel, string slotKey, string graphic)
        {
            var slot = ResolveSlot(slotKey);
            if (string.IsNullOrWhiteSpace(graphic))
                throw new McpException(McpErrorCodes.InvalidParams, "graphic is required (a graphic/label or file — see list_single_line_graphics).", null);
            var model = new UIForm.PanelEditModel(uidoc);
            var (label, file, _) = slot.Resolve(model, panel, graphic);
            var types = new JArray();
            // A null type list gives an empty "types" array instead of an error.
            foreach (string t in slot.Types(file, uidoc.Document) ?? new List<string>())
                types.Add(t);
            return new JObject { ["slot"] = slot.Key, ["graphic"] = label, ["file"] = file, ["types"] = types };
        }

        /// <summary>
        /// The slot and graphic are checked before any cache or model is set up. The type may be
        /// empty, and a default is then chosen.
        /// </summary>
        public static JObject Set(UIDocument uidoc, FamilyInstance panel, string slotKey, string graphic, string type)
        {
            var slot = ResolveSlot(slotKey);
            if (string.IsNullOrWhiteSpace(graphic))
                throw new McpException(McpErrorCodes.InvalidParams, "graphic is required (see list_single_line_graphics).", null);
            Document doc = uidoc.Document;

            // The four cache objects stay alive until this block exits, so model building,
            // resolution, the write and the re-read all run inside them.
            using (new DMUtil.WorkeshareCaches())
            using (new OneLineDiagram.Caches())
            using (new DistributionEquipment.Caches(true))
            using (new ElementInfo.FamilyInfoCache())
            {
                var model = new UIForm.PanelEditModel(uidoc);
                var (label, file, group) = slot.Resolve(model, panel, graphic);
                var types = slot.Types(file, doc) ?? new List<string>();
                // With no type given, the family's default type is used if it appears in the list,
                // ignoring case. Otherwise the first listed type is used, or "" if there are none.
                // Example: types ["A","B"] with default "b" gives "B"; with a default not in the
                // list it gives "A".
                if (string.IsNullOrWhiteSpace(type))
                {
                    string def = SafeStr(() => GetDefaultTypeFromFamily(file, doc));
                    type = types.FirstOrDefault(t => string.Equals(t, def, StringComparison.OrdinalIgnoreCase))
                        ?? types.FirstOrDefault() ?? "";
                }
                else
                {
                    // A given type must match a listed type, ignoring case. The list's spelling is
                    // what gets stored, so "type 1" is saved as "Type 1".
                    string match = types.FirstOrDefault(t => string.Equals(t, type, StringComparison.OrdinalIgnoreCase));
                    if (match == null)
                        throw new McpException(McpErrorCodes.InvalidParams, $"'{type}' is not a valid type for graphic '{label}'.",
                            new JObject { ["kind"] = "BadType", ["types"] = new JArray(types.ToArray()) });
                    type = match;
                }

                // All checks are done before this point, so bad input never opens a transaction.
                using (var tx = new Transaction(doc, "Set single-line graphics (MCP)"))
                {
                    tx.Start();
                    try
                    {
                        // The info is written and saved while the transaction is open; Commit is
                        // what makes the change stick.
                        var info = ElementInfo.GetPanelInfo(panel);
                        slot.WriteStored(info, file, type);
                        info.SaveDuringTransaction();
                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Rolls back only a transaction that is still open. A rollback failure is
                        // swallowed so that the original exception is the one reported.
                        if (tx.HasStarted() && !tx.HasEnded())
                        {
                            try { tx.RollBack(); } catch { }
                        }
                        // Validation errors raised inside keep their own code and kind. Anything
                        // else becomes ServerError with kind RevitApiFailed.
                        if (ex is McpException) throw;
                        throw new McpException(McpErrorCodes.ServerError, "Set single-line graphics failed: " + ex.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }

                // Reads the slot again through its Current delegate after the commit, with the
                // model built before the write.
                var current = CurrentForSlot(slot, model, doc, panel);
                return new JObject
                {
                    ["panelId"] = panel.Id.GetIdValue(),
                    ["applied"] = new JObject
                    {
                        ["slot"] = slot.Key,
                        ["group"] = slot.HasGroup ? (JToken)(group ?? "Default") : JValue.CreateNull(),
                        ["graphic"] = label,
                        ["type"] = string.IsNullOrEmpty(type) ? "Default" : type,
                    },
                    ["current"] = current,
                };
            }
        }

        /// <summary>
        /// Builds the two upstream OCP slots. feederNum selects the field suffix and appears in the
        /// key, label and error text.
        /// </summary>
        private static Slot UpstreamOcpSlot(int feederNum) => new Slot
        {
            Key = "upstreamOcp" + feederNum, Label = "Upstream OCP " + feederNum, HasGroup = true,
            Current = (model, doc, fi) =>
            {
                string family = "";
                // The lookup runs twice, once for the family and once for the type. Each run is
                // wrapped in SafeRun, so a throw leaves that value as "".
                SafeRun(() => PanelUpstreamOCPFamilyAndType(fi, feederNum, out family, out _));
                if (string.IsNullOrEmpty(family))
                    return (null, "Default", "", "Default");
                string type = "";
                SafeRun(() => PanelUpstreamOCPFamilyAndType(fi, feederNum, out _, out type));
                // Same label fallback as the OCP slot, but taken from the upstream OCP mapping.
                string label = model.UpstreamOcpGraphicFamilyToLabel.TryGetValue(family, out string l) ? l : family;
                return (OcpGroupFor(model, family), label, family, string.IsNullOrEmpty(type) ? "Default" : type);
            },
            Graphics = (model, fi) => GraphicsOcp(model),
            Resolve = (model, fi, gref) => ResolveOcp(model, gref, "upstreamOcp" + feederNum),
            Types = (file, doc) => TypeList(file, doc),
            WriteStored = (info, file, type) =>
            {
                // Feeder 2 writes fields ending in "2", and any other number writes the unsuffixed
                // fields. Example: feederNum 1 sets bCustomUpstreamOCPFamily.
                string n = feederNum == 2 ? "2" : "";
                info.SetBool("bCustomUpstreamOCPFamily" + n, true);
                info.SetString("sCustomUpstreamOCPFamily" + n, file);
                info.SetString("sCustomUpstreamOCPType" + n, type ?? "");
            },
        };

        /// <summary>
        /// Builds the two feeder ID slots. Unlike the OCP slots, these read their state straight
        /// from the panel info fields.
        /// </summary>
        private static Slot FeederIdSlot(int feederNum) => new Slot
        {
            Key = "feederId" + feederNum, Label = "Feeder ID " + feederNum, HasGroup = true,
            Current = (model, doc, fi) =>
            {
                // For the two slots built here (1 and 2), this gives "" and "2", the same suffixes
                // that WriteStored below uses.
                string n = feederNum == 1 ? "" : "2";
                var info = ElementInfo.GetPanelInfo(fi);
                int selection = info.GetInt("iFeederIdFamily" + n);
                // A custom graphic is reported only when the stored selection equals iCustom. Any
                // other selection reports Default for every field.
                if (selection != FeederIdFieldValue.iCustom)
                    return (null, "Default", "", "Default");
                string file = info.GetString("sFeederIdFamily" + n);
                string type = info.GetString("sFeederIdType" + n);
                // The label falls back to the file name, and to "Default" if both are empty.
                string label = model.FeederIdFamilyToLabel.TryGetValue(file, out string l) ? l : file;
                return (FeederIdGroupFor(model, file), string.IsNullOrEmpty(label) ? "Default" : label,
                    file, string.IsNullOrEmpty(type) ? "Default" : type);
            },
            Graphics = (model, fi) => GraphicsGrouped(model.feederIdGroups, model.feederIdOneLines),
            Resolve = (model, fi, gref) => ResolveGrouped(model.feederIdGroups, model.feederIdOneLines, model.FeederIdGroupNameForFamily, gref,
                "feederId" + feederNum),
            Types = (file, doc) => TypeList(file, doc),
            WriteStored = (info, file, type) =>
            {
                string n = feederNum == 2 ? "2" : "";
                // Setting the selection to iCustom is what makes Current report the stored family
                // and type.
                info.SetInt("iFeederIdFamily" + n, FeederIdFieldValue.iCustom);
                info.SetString("sFeederIdFamily" + n, file);
                info.SetString("sFeederIdType" + n, type ?? "");
            },
        };

        /// <summary>
        /// An empty file means the none choice. A family that no group claims is reported as
        /// "Custom Graphic".
        /// </summary>
        private static string GroupFor(Func<string, string> groupNameForFamily, string file)
        {
            if (string.IsNullOrEmpty(file)) return NoneName;
            return groupNameForFamily(file) ?? OcpCustomGroup;   // family outside every group -> custom graphic
        }
        private static string OcpGroupFor(UIForm.PanelEditModel model, string file) => GroupFor(model.OcpGroupNameForFamily, file);
        private static string FeederIdGroupFor(UIForm.PanelEditModel model, string file) => GroupFor(model.FeederIdGroupNameForFamily, file);

        // OCP and both upstream OCP slots share the same grouped graphics.
        private static List<(string group, string label, string file)> GraphicsOcp(UIForm.PanelEditModel model)
            => GraphicsGrouped(model.ocpGroups, model.ocpOneLines);
        /// <summary>
        /// slotKey is only used in the not-found error text.
        /// </summary>
        private static (string label, string file, string group) ResolveOcp(UIForm.PanelEditModel model, string gref, string slotKey)
            => ResolveGrouped(model.ocpGroups, model.ocpOneLines, model.OcpGroupNameForFamily, gref, slotKey);

        /// <summary>
        /// The none entry always comes first. Graphics then follow in group order, and a graphic
        /// whose GroupId matches no group is left out.
        /// </summary>
        private static List<(string group, string label, string file)> GraphicsGrouped(
            List<Group> groups, List<OneLine> oneLines)
        {
            var list = new List<(string, string, string)> { (NoneName, NoneName, NoneFile) };
            foreach (var group in groups)
                foreach (var ol in oneLines.Where(x => x.GroupId == group.Id))
                    list.Add((group.Name, ol.Name, ol.File));
            return list;
        }

        /// <summary>
        /// Searches every graphic, not only those in a group. The group returned comes from
        /// GroupFor on the file, not from the graphic's GroupId.
        /// </summary>
        private static (string label, string file, string group) ResolveGrouped(
            List<Group> groups, List<OneLine> oneLines,
            Func<string, string> groupNameForFamily, string gref, string slotKey)
        {
            // Passing the none name returns the none file, which Set then stores as the chosen
            // family.
            if (string.Equals(gref, NoneName, StringComparison.OrdinalIgnoreCase))
                return (NoneName, NoneFile, NoneName);
            // A file match is checked before names and takes the first hit, so a duplicated file
            // never counts as ambiguous.
            var byFile = oneLines.FirstOrDefault(x => string.Equals(x.File, gref, StringComparison.OrdinalIgnoreCase));
            if (byFile != null)
                return (byFile.Name, byFile.File, GroupFor(groupNameForFamily, byFile.File));
            // A bare name must match exactly one graphic, ignoring case. Two or more matches ask
            // the caller to pass the file instead.
            var byName = oneLines.Where(x => string.Equals(x.Name, gref, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byName.Count == 1)
                return (byName[0].Name, byName[0].File, GroupFor(groupNameForFamily, byName[0].File));
            if (byName.Count > 1)
                throw new McpException(McpErrorCodes.InvalidParams, $"graphic name '{gref}' exists in {byName.Count} groups; pass the graphic's file to disambiguate (see list_single_line_graphics).",
                    new JObject { ["kind"] = "GraphicAmbiguous" });
            throw new McpException(McpErrorCodes.InvalidParams, $"no graphic '{gref}' for slot '{slotKey}'. Call list_single_line_graphics to see valid graphics.",
                new JObject { ["kind"] = "GraphicNotFound" });
        }

        // Labels without a group; each maps to its family file, or to itself when unmapped.
        private static List<(string group, string label, string file)> FlatGraphics(
            List<string> labelList, Dictionary<string, string> labelToFamily)
        {
            // Each entry has a null group. A label with no family mapping uses the label itself as
            // its file.
            var list = new List<(string, string, string)>();
            // A null label list is treated as empty.
            foreach (var l in labelList ?? new List<string>())
                list.Add((null, l, labelToFamily.TryGetValue(l, out string f) ? f : l));
            return list;
        }

        // Label first, then an exact family name.
        private static (string label, string file, string group) ResolveFlat(
            List<string> labelList, Dictionary<string, string> labelToFamily,
            Dictionary<string, string> familyToLabel, string gref, string slotKey)
        {
            // The label search ignores case. The family lookup below relies on the dictionary's
            // own key comparer.
            var byLabel = (labelList ?? new List<string>())
                .FirstOrDefault(l => string.Equals(l, gref, StringComparison.OrdinalIgnoreCase));
            if (byLabel != null)
                return (byLabel, labelToFamily.TryGetValue(byLabel, out string f) ? f : byLabel, null);
            // A family name is accepted only if it has a label mapping, and that label is then
            // reported.
            if (familyToLabel.TryGetValue(gref, out string lbl))
                return (lbl, gref, null);
            throw new McpException(McpErrorCodes.InvalidParams, $"no graphic '{gref}' for slot '{slotKey}'. Call list_single_line_graphics to see valid graphics.",
                new JObject { ["kind"] = "GraphicNotFound" });
        }

        /// <summary>
        /// Turns a slot's raw Current tuple into the shared JSON shape. A null group, label, file
        /// or type never reaches the caller as null except where HasGroup is false.
        /// </summary>
        private static JObject CurrentForSlot(Slot slot, UIForm.PanelEditModel model, Document doc, FamilyInstance panel)
        {
            var cur = slot.Current(model, doc, panel); // ( group,  label,  file,  type)
            return new JObject
            {
                ["slot"] = slot.Key,
                ["label"] = slot.Label,
                ["group"] = slot.HasGroup ? (JToken)(cur.group ?? "Default") : JValue.CreateNull(),
                ["graphic"] = string.IsNullOrEmpty(cur.label) ? "Default" : cur.label,
                ["file"] = cur.file ?? "",
                ["type"] = string.IsNullOrEmpty(cur.type) ? "Default" : cur.type,
            };
        }

        private static Slot ResolveSlot(string slotKey)
        {
            // Slot keys are matched ignoring case, so "OCP" and "ocp" pick the same slot.
            var slot = Slots.FirstOrDefault(s => string.Equals(s.Key, slotKey, StringComparison.OrdinalIgnoreCase));
            if (slot == null)
                throw new McpException(McpErrorCodes.InvalidParams, $"Unknown slot '{slotKey}'. Valid slots: {string.Join(", ", SlotKeys)}.",
                    new JObject { ["kind"] = "BadSlot", ["slots"] = new JArray(SlotKeys.ToArray()) });
            return slot;
        }

        /// <summary>
        /// Any exception or null from f becomes "", so callers test only for an empty string.
        /// </summary>
        private static string SafeStr(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }
        /// <summary>
        /// Swallows every exception from a, and any out values it has not yet assigned stay as they
        /// were.
        /// </summary>
        private static void SafeRun(Action a) { try { a(); } catch { } }
    }
}
