/*
 * Reads and writes the single-line, riser and feeder graphic settings of one type in a Revit
 * family document, and reports them as JSON. A static table of nine slots, built once, holds each
 * setting's mode, file and type field keys and the device classes it applies to. Each public entry
 * point builds an EditFamilyModel for the lookup lists, loads the family info, resolves the family
 * type to an index, classifies the device type and picks the slot. Set then resolves a graphic
 * reference to a file, validates or defaults the type name, and writes mode, file and type in one
 * transaction. Caller errors surface as McpException with a "kind" tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB;
using ZallaNix.UIForm;

namespace ZallaNix.MCP.FamilyEdit
{
    /// <summary>
    /// The single-line graphic choices of a Distribution Equipment family type (three single-line
    /// graphics and three riser graphics, applicable by device type) plus its OCP / Feeder ID /
    /// Downstream OCP graphics.
    /// </summary>
    static class FamilyGraphicsService
    {
        /// <summary>
        /// A feeder (OCP / Feeder ID / Downstream OCP) possible value: the "none" entry first, then
        /// every one-line of the slot with its group's name, or the catch-all <c>Custom Graphic</c>
        /// group when the group is unknown.
        /// Item1 = group, Item2 = graphic, Item3 = file.
        /// </summary>
        private static List<(string Group, string Graphic, string File)> FeederTriples(Slot slot, EditFamilyModel model)
        {
            // The "none" entry always comes first, so it is offered by ListGraphics and can be
            // matched by its file in Resolve and CurrentForSlot.
            var list = new List<(string, string, string)> { (OneLineDiagram.FeederGraphics.NoneName, OneLineDiagram.FeederGraphics.NoneName, OneLineDiagram.FeederGraphics.NoneFile) };
            // Group ids must be unique within one slot's group list, since ToDictionary throws on
            // a repeated key.
            var groupName = slot.FeederGroups(model).ToDictionary(g => g.Id, g => g.Name);
            string gname;
            // A one-line whose GroupId is not in the slot's groups is kept and filed under the
            // catch-all group rather than dropped.
            foreach (var ol in slot.FeederOneLines(model))
                list.Add((groupName.TryGetValue(ol.GroupId, out gname) ? gname : FeederCustomGroup, ol.Name, ol.File));
            return list;
        }
        /// <summary>
        /// Group reported for feeder graphics that are found only by label or family rather than
        /// among the slot's one-lines.
        /// </summary>
        private const string FeederCustomGroup = "Custom Graphic";

        /// <summary>
        /// Builds an equipment slot whose field keys carry the index; for example, OneLine(1) gives
        /// key "oneLine1", label "Single-Line Graphic 1" and the iOneLineFamily1, sOneLineFamily1
        /// and sOneLineType1 field names.
        /// </summary>
        private static Slot OneLine(int n, TypeSrc a = TypeSrc.Equipment) => new Slot
        {
            Key = "oneLine" + n, Label = "Single-Line Graphic " + n, HasGroup = true,
            ModeKey = OneLineName("iOneLineFamily" + n), FileKey = OneLineName("sOneLineFamily" + n), TypeKey = OneLineName("sOneLineType" + n),
            ICustom = OneLineDiagram.OneLineFieldValue.iCustom, IDefault = OneLineDiagram.OneLineFieldValue.iDefault,
            Types = TypeSrc.Equipment,
        };

        /// <summary>
        /// Same shape as OneLine, but maps to the riser field names, such as "riser2" to
        /// iRiserFamily2, sRiserFamily2 and sRiserType2.
        /// </summary>
        private static Slot Riser(int n) => new Slot
        {
            Key = "riser" + n, Label = "Riser Graphic " + n, HasGroup = true,
            ModeKey = OneLineName("iRiserFamily" + n), FileKey = OneLineName("sRiserFamily" + n), TypeKey = OneLineName("sRiserType" + n),
            ICustom = OneLineDiagram.OneLineFieldValue.iCustom, IDefault = OneLineDiagram.OneLineFieldValue.iDefault,
            Types = TypeSrc.Equipment,
        };

        /// <summary>
        /// Maps a built name to the matching field-name constant, so only indexes 0 to 2 are valid.
        /// </summary>
        private static string OneLineName(string member)
        {
            switch (member)
            {
                case "iOneLineFamily0": return OneLineDiagram.OneLineFieldName.iOneLineFamily0;
                case "iOneLineFamily1": return OneLineDiagram.OneLineFieldName.iOneLineFamily1;
                case "iOneLineFamily2": return OneLineDiagram.OneLineFieldName.iOneLineFamily2;
                case "sOneLineFamily0": return OneLineDiagram.OneLineFieldName.sOneLineFamily0;
                case "sOneLineFamily1": return OneLineDiagram.OneLineFieldName.sOneLineFamily1;
                case "sOneLineFamily2": return OneLineDiagram.OneLineFieldName.sOneLineFamily2;
                case "sOneLineType0": return OneLineDiagram.OneLineFieldName.sOneLineType0;
                case "sOneLineType1": return OneLineDiagram.OneLineFieldName.sOneLineType1;
                case "sOneLineType2": return OneLineDiagram.OneLineFieldName.sOneLineType2;
                case "iRiserFamily0": return OneLineDiagram.OneLineFieldName.iRiserFamily0;
                case "iRiserFamily1": return OneLineDiagram.OneLineFieldName.iRiserFamily1;
                case "iRiserFamily2": return OneLineDiagram.OneLineFieldName.iRiserFamily2;
                case "sRiserFamily0": return OneLineDiagram.OneLineFieldName.sRiserFamily0;
                case "sRiserFamily1": return OneLineDiagram.OneLineFieldName.sRiserFamily1;
                case "sRiserFamily2": return OneLineDiagram.OneLineFieldName.sRiserFamily2;
                case "sRiserType0": return OneLineDiagram.OneLineFieldName.sRiserType0;
                case "sRiserType1": return OneLineDiagram.OneLineFieldName.sRiserType1;
                case "sRiserType2": return OneLineDiagram.OneLineFieldName.sRiserType2;
                // Slots is a static initializer, so a throw here during BuildSlots would surface
                // as a TypeInitializationException on first use of the class.
                default: throw new InvalidOperationException("Unknown one-line field: " + member);
            }
        }

        // ---------------- slot table ----------------

        private static readonly List<Slot> Slots = BuildSlots();

        /// <summary>
        /// Order matters: DescribeAll and ApplicableKeys report slots in this list order. Worked
        /// example with nine slots: a panel gets all nine, a transformer seven (drops oneLine1 and
        /// riser1), device type 4 gets five, and device types 1 or 2 get four.
        /// </summary>
        private static List<Slot> BuildSlots()
        {
            var s = new List<Slot>();
            // 1. Single-Line Graphics 1–3. Tiers (checked for the selected type's device class):
            //    1 = universal, 2 = panel only, 3 = panel-or-transformer.
            var one0 = OneLine(0, TypeSrc.Equipment); one0.Applies = _ => true; s.Add(one0);
            // Tier 2 slots apply only when Classify set IsPanel.
            var one1 = OneLine(1, TypeSrc.Equipment); one1.Applies = c => c.IsPanel; s.Add(one1);
            // Tier 3 slots apply to panels and transformers.
            var one2 = OneLine(2, TypeSrc.Equipment); one2.Applies = c => c.IsPanel || c.IsTransformer; s.Add(one2);
            // 2. Riser Graphics 1–3 — same tiers as the single-line graphics.
            var riser0 = Riser(0); riser0.Applies = _ => true; s.Add(riser0);
            var riser1 = Riser(1); riser1.Applies = c => c.IsPanel; s.Add(riser1);
            var riser2 = Riser(2); riser2.Applies = c => c.IsPanel || c.IsTransformer; s.Add(riser2);
            // 3. OCP single-line graphic / Feeder ID single-line graphic / Downstream OCP single-line
            //    graphic. Downstream OCP is shown only for distribution equipment.
            s.Add(new Slot
            {
                Key = "ocp", Label = "OCP", HasGroup = true,
                ModeKey = OneLineDiagram.OCPFieldName.iFamily, FileKey = OneLineDiagram.OCPFieldName.sFamily, TypeKey = OneLineDiagram.OCPFieldName.sType,
                ICustom = OneLineDiagram.OCPFieldValue.iCustom, IDefault = OneLineDiagram.OCPFieldValue.iDefault,
                Types = TypeSrc.Feeder,
                LabelToFamily = m => m.ocpFamilyLabelToFamily, FamilyToLabel = m => m.ocpFamilyToLabel,
                FeederGroups = m => m.ocpGroups, FeederOneLines = m => m.ocpOneLines,
                Applies = _ => true,
            });
            s.Add(new Slot
            {
                Key = "feederId", Label = "Feeder ID", HasGroup = true,
                ModeKey = OneLineDiagram.FeederIdFieldName.iFamily, FileKey = OneLineDiagram.FeederIdFieldName.sFamily, TypeKey = OneLineDiagram.FeederIdFieldName.sType,
                ICustom = OneLineDiagram.FeederIdFieldValue.iCustom, IDefault = OneLineDiagram.FeederIdFieldValue.iDefault,
                Types = TypeSrc.Feeder,
                LabelToFamily = m => m.feederIdFamilyLabelToFamily, FamilyToLabel = m => m.feederIdFamilyToLabel,
                FeederGroups = m => m.feederIdGroups, FeederOneLines = m => m.feederIdOneLines,
                Applies = _ => true,
            });
            // Downstream OCP shares the OCP label maps, groups and one-lines, but writes its own
            // field keys.
            s.Add(new Slot
            {
                Key = "downstreamOcp", Label = "Downstream OCP", HasGroup = true,
                ModeKey = OneLineDiagram.DownstreamOCPFieldName.iFamily, FileKey = OneLineDiagram.DownstreamOCPFieldName.sFamily, TypeKey = OneLineDiagram.DownstreamOCPFieldName.sType,
                ICustom = OneLineDiagram.DownstreamOCPFieldValue.iCustom, IDefault = OneLineDiagram.DownstreamOCPFieldValue.iDefault,
                Types = TypeSrc.Feeder,
                LabelToFamily = m => m.ocpFamilyLabelToFamily, FamilyToLabel = m => m.ocpFamilyToLabel,
                FeederGroups = m => m.ocpGroups, FeederOneLines = m => m.ocpOneLines,
                Applies = c => c.IsDistEquip,
            });
            // Equipment slots leave LabelToFamily, FamilyToLabel, FeederGroups and FeederOneLines
            // null, so code paths branch on FeederGroups first and HasGroup second.
            return s;
        }

        /// <summary>
        /// Device-class flags computed by Classify and tested by each slot's Applies predicate and
        /// by GroupSet.
        /// </summary>
        private struct Cls { public bool IsDevice, IsPanel, IsTransformer, IsDistEquip; }
        /// <summary>
        /// Chooses which graphics library TypeList asks for a file's type names.
        /// </summary>
        private enum TypeSrc { Equipment, Feeder }

        /// <summary>
        /// One settable graphic field: its public key and label, the three field keys written
        /// together, the mode values, and the model accessors used for lookups.
        /// </summary>
        private sealed class Slot
        {
            public string Key, Label;
            public bool HasGroup; // choiceSet (group+graphic) vs modeless (just the label family)
            public string ModeKey, FileKey, TypeKey;
            /// <summary>
            /// ICustom is the mode written by Set and required by CurrentForSlot before file and
            /// type are read; other mode values are reported as Default.
            /// </summary>
            public int ICustom, IDefault;
            public TypeSrc Types;
            /// <summary>
            /// Feeder label maps: LabelToFamily goes from label to file, FamilyToLabel from file to
            /// label.
            /// </summary>
            public Func<EditFamilyModel, Dictionary<string, string>> LabelToFamily, FamilyToLabel;
            public Func<EditFamilyModel, List<OneLineDiagram.FeederGraphics.Group>> FeederGroups;
            public Func<EditFamilyModel, List<OneLineDiagram.FeederGraphics.OneLine>> FeederOneLines;
            /// <summary>
            /// Decides whether the slot is listed, describable and settable for the family's device
            /// class.
            /// </summary>
            public Func<Cls, bool> Applies;
        }

        // ---------------- describe ----------------

        /// <summary>Current single-line state of every slot applicable to the family type, one entry per field.</summary>
        public static JArray DescribeAll(Document famDoc, string typeName)
        {
            EditFamilyModel model = new EditFamilyModel(famDoc);
            DMElementInfo info = ElementInfo.GetFamilyInfo(famDoc.OwnerFamily);
            // Type lookup errors are not caught here, so an unknown or uninitialized type fails
            // the whole call.
            int ix = ResolveTypeIndex(famDoc, info, typeName, out _);
            var cls = Classify(info, ix);
            var arr = new JArray();
            // Only slots that apply to the classified device are described, in table order.
            foreach (var s in Slots.Where(s => s.Applies(cls)))
            {
                // A failure while reading one slot reports that slot as Default instead of failing
                // the whole description.
                try { arr.Add(CurrentForSlot(s, model, info, ix)); }
                catch { arr.Add(DefaultJson(s)); }
            }
            return arr;
        }

        // ---------------- list_single_line_graphics ----------------

        /// <summary>List a slot's graphics with their groups and files. The slot must apply to this family's device class.</summary>
        public static JObject ListGraphics(Document famDoc, string typeName, string slotKey)
        {
            EditFamilyModel model = new EditFamilyModel(famDoc);
            DMElementInfo info = ElementInfo.GetFamilyInfo(famDoc.OwnerFamily);
            int ix = ResolveTypeIndex(famDoc, info, typeName, out _);
            var cls = Classify(info, ix);
            // Throws BadSlot or SlotNotApplicable with the applicable slot keys, so callers can
            // retry with a valid key.
            var slot = ResolveSlot(slotKey, cls);

            var graphics = new JArray();
            // Feeder slots list triples; grouped equipment slots list one-lines from the class's
            // group set; any other slot lists its labels.
            if (slot.FeederGroups != null)
            {
                foreach (var (group, word, file) in FeederTriples(slot, model))
                    graphics.Add(new JObject { ["group"] = group, ["graphic"] = word, ["file"] = file });
            }
            else if (slot.HasGroup)
            {
                // The group set follows the device class, so a transformer family lists only
                // transformer groups.
                var groups = GroupSet(model, cls);
                var groupIds = new HashSet<int>(groups.Select(g => g.Id));
                var groupNameById = groups.ToDictionary(g => g.Id, g => g.Name);
                // One-lines outside the chosen group set are skipped here, although Resolve still
                // accepts them by file or name.
                foreach (var ol in model.oneLineOneLines.Where(o => groupIds.Contains(o.GroupId)))
                    graphics.Add(new JObject { ["group"] = groupNameById.TryGetValue(ol.GroupId, out var g) ? g : "Unknown", ["graphic"] = ol.Name, ["file"] = ol.File });
            }
            else
            {
                foreach (var kv in slot.LabelToFamily(model))
                    graphics.Add(new JObject { ["graphic"] = kv.Key, ["file"] = kv.Value });
            }
            return new JObject { ["slot"] = slot.Key, ["label"] = slot.Label, ["graphics"] = graphics };
        }

        // ---------------- list_single_line_types ----------------

        public static JObject ListTypes(Document famDoc, string typeName, string slotKey, string graphic)
        {
            // The graphic may be a name, label or file, as accepted by Resolve.
            if (string.IsNullOrWhiteSpace(graphic)) throw new McpException(McpErrorCodes.InvalidParams, "graphic is required (a graphic/label or file — see list_single_line_graphics).", null);
            EditFamilyModel model = new EditFamilyModel(famDoc);
            DMElementInfo info = ElementInfo.GetFamilyInfo(famDoc.OwnerFamily);
            int ix = ResolveTypeIndex(famDoc, info, typeName, out _);
            var cls = Classify(info, ix);
            var slot = ResolveSlot(slotKey, cls);

            var (resGraphic, resFile, _) = Resolve(slot, model, cls, graphic);

            var types = new JArray();
            // TypeList turns a null library result into an empty list, so types may be empty but
            // never null.
            foreach (var t in TypeList(slot, resFile, famDoc)) types.Add(t);
            return new JObject { ["slot"] = slot.Key, ["graphic"] = resGraphic, ["file"] = resFile, ["types"] = types };
        }

        // ---------------- set_single_line_graphic ----------------

        public static JObject Set(Document famDoc, string typeName, string slotKey, string graphic, string type)
        {
            // Validation happens before any cache scope or transaction is opened.
            if (string.IsNullOrWhiteSpace(graphic)) throw new McpException(McpErrorCodes.InvalidParams, "graphic is required (see list_single_line_graphics).", null);
            // These cache scopes cover the reads, the write and the final re-read of the current
            // state.
            using (new DMUtil.WorkeshareCaches())
            using (new OneLineDiagram.Caches())
            using (new DistributionEquipment.Caches(true))
            using (new ElementInfo.FamilyInfoCache())
            {
            EditFamilyModel model = new EditFamilyModel(famDoc);
            DMElementInfo info = ElementInfo.GetFamilyInfo(famDoc.OwnerFamily);
            // resolvedName carries the family type's actual spelling into the response.
            int ix = ResolveTypeIndex(famDoc, info, typeName, out var resolvedName);
            var cls = Classify(info, ix);
            var slot = ResolveSlot(slotKey, cls);

            // Resolve throws GraphicNotFound or GraphicAmbiguous before anything is written.
            var (gFamily, file, group) = Resolve(slot, model, cls, graphic);

            var types = TypeList(slot, file, famDoc);
            // With no type given, the library default for the file is used when it appears in the
            // list (case-insensitive), else the first listed type, else an empty string. Example:
            // types ["A","B"] and default "b" give "B".
            if (string.IsNullOrWhiteSpace(type))
            {
                // A failing default lookup becomes "" through SafeStr, which then matches no
                // listed type and falls through to the first one.
                string def = SafeStr(() => OneLineDiagram.GetDefaultTypeFromFamily(file, famDoc));
                type = types.FirstOrDefault(t => string.Equals(t, def, StringComparison.OrdinalIgnoreCase)) ?? types.FirstOrDefault() ?? "";
            }
            else
            {
                // An explicit type must appear in the file's type list, so any explicit type is
                // rejected when the list is empty.
                var match = types.FirstOrDefault(t => string.Equals(t, type, StringComparison.OrdinalIgnoreCase));
                if (match == null)
                    throw new McpException(McpErrorCodes.InvalidParams, $"'{type}' is not a valid type for graphic '{gFamily}'.",
                        new JObject { ["kind"] = "BadType", ["types"] = new JArray(types.ToArray()) });
                type = match; // canonicalize case
            }

            // The mode, file and type writes plus the save are committed together or rolled back
            // together.
            using (Transaction t = new Transaction(famDoc, "Set family single-line graphics (MCP)"))
            {
                t.Start();
                try
                {
                    // Setting the mode to ICustom is what makes CurrentForSlot read the file and
                    // type back.
                    info.SetInt(ix, slot.ModeKey, slot.ICustom);
                    info.SetString(ix, slot.FileKey, file);
                    info.SetString(ix, slot.TypeKey, type ?? "");
                    // The info is saved into the document inside the open transaction, before
                    // Commit.
                    info.SaveDuringTransaction();
                    t.Commit();
                }
                catch (Exception ex)
                {
                    // Rolls back only a transaction still open; a rollback failure is swallowed so
                    // the original error is reported.
                    if (t.HasStarted() && !t.HasEnded()) { try { t.RollBack(); } catch { } }
                    // McpException passes through unchanged; any other exception is wrapped as
                    // ServerError with kind RevitApiFailed.
                    if (ex is McpException) throw;
                    throw new McpException(McpErrorCodes.ServerError, "Set family single-line graphics failed: " + ex.Message, new JObject { ["kind"] = "RevitApiFailed" });
                }
            }

            // "applied" echoes the request as resolved, while "current" reads the slot back from
            // family info fetched again after the commit.
            return new JObject
            {
                ["familyDocument"] = famDoc.Title,
                ["familyType"] = resolvedName,
                ["applied"] = new JObject { ["slot"] = slot.Key, ["group"] = slot.HasGroup ? (JToken)(group ?? "Default") : null, ["graphic"] = gFamily, ["type"] = string.IsNullOrEmpty(type) ? "Default" : type },
                ["current"] = CurrentForSlot(slot, model, ElementInfo.GetFamilyInfo(famDoc.OwnerFamily), ix),
            };
            }
        }

        /// <summary>
        /// The graphics library call can return null; the result is normalized to an empty list.
        /// </summary>
        private static List<string> TypeList(Slot slot, string file, Document doc) =>
            (slot.Types == TypeSrc.Equipment ? OneLineDiagram.EquipmentGraphics.TypeList(file, doc) : OneLineDiagram.FeederGraphics.TypeList(file, doc)) ?? new List<string>();

        /// <summary>
        /// Transformer is checked first, then device; every other class, including an unreadable
        /// device type, gets the panel groups.
        /// </summary>
        private static List<OneLineDiagram.EquipmentGraphics.Group> GroupSet(EditFamilyModel model, Cls cls)
        {
            if (cls.IsTransformer) return model.oneLineGroupsTransformer;
            if (cls.IsDevice) return model.oneLineGroupsDevice;
            return model.oneLineGroupsPanel;
        }

        // ---------------- current state ----------------

        private static Cls Classify(DMElementInfo info, int ix)
        {
            // The device type is read without the type index, so each type in the family gets the
            // same classification; a failed read gives int.MinValue, which sets no flag.
            int dev = SafeInt(() => info.GetInt(ElementInfo.FamilyFields.iDeviceType));
            // Value 8 sets IsPanel, 16 sets IsTransformer, and 8, 16 or 4 set IsDistEquip; 1 or 2
            // set IsDevice.
            bool p = dev == 8, t = dev == 16, d = dev == 4;
            return new Cls
            {
                IsPanel = p,
                IsTransformer = t,
                IsDistEquip = p || t || d,
                IsDevice = dev == 1 || dev == 2,
            };
        }

        /// <summary>
        /// Builds a slot's JSON entry from the stored mode, file and type, mapping the file back to
        /// a graphic name and group.
        /// </summary>
        private static JObject CurrentForSlot(Slot slot, EditFamilyModel model, DMElementInfo info, int ix)
        {
            int mode = SafeInt(() => info.GetInt(ix, slot.ModeKey));
            // A mode that is not ICustom, including int.MinValue from a read that throws, reports
            // the slot as Default without reading file or type.
            if (mode != slot.ICustom) return DefaultJson(slot);

            // Failed or null string reads become "" through SafeStr.
            string file = SafeStr(() => info.GetString(ix, slot.FileKey));
            string type = SafeStr(() => info.GetString(ix, slot.TypeKey));
            string graphic, group = null;
            if (slot.FeederGroups != null)
            {
                // A file not among the slot's one-lines falls back to its label and the catch-all group.
                var hit = FeederTriples(slot, model).FirstOrDefault(x => string.Equals(x.File, file, StringComparison.OrdinalIgnoreCase));
                // FirstOrDefault on the tuple list returns a tuple of nulls when nothing matches,
                // so a null Graphic marks a miss.
                if (hit.Graphic != null) { graphic = hit.Graphic; group = hit.Group; }
                else { graphic = slot.FamilyToLabel(model).TryGetValue(file, out var lab) ? lab : file; group = FeederCustomGroup; }
            }
            else if (slot.HasGroup)
            {
                // Searches one-lines of every group, not only the class's set, so a file stored
                // from another class still shows its name.
                var match = model.oneLineOneLines.FirstOrDefault(x => string.Equals(x.File, file, StringComparison.OrdinalIgnoreCase));
                graphic = match?.Name ?? file;
                // A file with no matching one-line, or a group id not found in any list, is
                // reported with group "Unknown".
                group = match == null ? "Unknown" : AllGroups(model).FirstOrDefault(g => g.Id == match.GroupId)?.Name ?? "Unknown";
            }
            else
            {
                // An unmapped file is shown as the raw file value.
                graphic = slot.FamilyToLabel(model).TryGetValue(file, out var lab) ? lab : file;
            }
            // Empty graphic or type values are shown as "Default"; group is null for slots without
            // groups.
            return new JObject
            {
                ["slot"] = slot.Key, ["label"] = slot.Label,
                ["group"] = slot.HasGroup ? (JToken)(group ?? "Unknown") : null,
                ["graphic"] = string.IsNullOrEmpty(graphic) ? "Default" : graphic,
                ["file"] = file,
                ["type"] = string.IsNullOrEmpty(type) ? "Default" : type,
            };
        }

        /// <summary>
        /// Used both for non-custom modes and for slots whose read failed in DescribeAll.
        /// </summary>
        private static JObject DefaultJson(Slot slot) => new JObject
        {
            ["slot"] = slot.Key, ["label"] = slot.Label,
            ["group"] = slot.HasGroup ? (JToken)"Default" : null,
            ["graphic"] = "Default", ["file"] = "", ["type"] = "Default",
        };

        /// <summary>
        /// Panel, transformer and device lists are concatenated, so a repeated id keeps the first
        /// list's entry where callers take First.
        /// </summary>
        private static IEnumerable<OneLineDiagram.EquipmentGraphics.Group> AllGroups(EditFamilyModel model) =>
            model.oneLineGroupsPanel.Concat(model.oneLineGroupsTransformer).Concat(model.oneLineGroupsDevice);

        /// <summary>
        /// Find (graphic, file, group) for a reference: a feeder triple's file or graphic, or a
        /// one-line/riser/label file or graphic.
        /// </summary>
        private static (string Graphic, string File, string Group) Resolve(Slot slot, EditFamilyModel model, Cls cls, string gref)
        {
            // Feeder order: file, then unique graphic name, then label, then file in
            // FamilyToLabel; each string comparison is case-insensitive except the final
            // dictionary lookup, which follows the dictionary's own comparer.
            if (slot.FeederGroups != null)
            {
                var triples = FeederTriples(slot, model);
                // File first; a graphic name found in more than one group must be passed as its file.
                var byF = triples.Where(x => string.Equals(x.File, gref, StringComparison.OrdinalIgnoreCase)).ToList();
                // A file match wins even when several triples share it; the first one is used.
                if (byF.Count >= 1) return (byF[0].Graphic, byF[0].File, byF[0].Group);
                var byG = triples.Where(x => string.Equals(x.Graphic, gref, StringComparison.OrdinalIgnoreCase)).ToList();
                if (byG.Count == 1) return (byG[0].Graphic, byG[0].File, byG[0].Group);
                // A name found in two groups is rejected so the caller must pass the file; for
                // example, two "Breaker" entries produce "exists in 2 groups".
                if (byG.Count > 1) throw new McpException(McpErrorCodes.InvalidParams, $"graphic name '{gref}' exists in {byG.Count} groups; pass the graphic's file to disambiguate.", new JObject { ["kind"] = "GraphicAmbiguous" });
                // Label matches are filed under the catch-all group since they are not among the
                // slot's one-lines.
                var labels = slot.LabelToFamily(model);
                string hitLabel = labels.Keys.FirstOrDefault(l => string.Equals(l, gref, StringComparison.OrdinalIgnoreCase));
                if (hitLabel != null) return (hitLabel, labels[hitLabel], FeederCustomGroup);
                if (slot.FamilyToLabel(model).TryGetValue(gref, out var hitLab)) return (hitLab, gref, FeederCustomGroup);
            }
            else if (slot.HasGroup)
            {
                // GroupBy tolerates the same id in more than one group list, keeping the first
                // name, where a plain ToDictionary would throw.
                var groupName = AllGroups(model).GroupBy(g => g.Id).ToDictionary(g => g.Key, g => g.First().Name);
                // Matches one-lines from every group list, not only GroupSet for the class.
                var byFile = model.oneLineOneLines.Where(x => string.Equals(x.File, gref, StringComparison.OrdinalIgnoreCase)).ToList();
                if (byFile.Count >= 1) return (byFile[0].Name, byFile[0].File, groupName.TryGetValue(byFile[0].GroupId, out var gn) ? gn : "Unknown");
                // Graphic names can collide across groups: a name found in more than one group must be
                // passed as its file. No fallthrough to labels.
                var byGraphic = model.oneLineOneLines.Where(x => string.Equals(x.Name, gref, StringComparison.OrdinalIgnoreCase)).ToList();
                // Exactly one name match resolves; zero matches fall through to GraphicNotFound.
                if (byGraphic.Count == 1) return (byGraphic[0].Name, byGraphic[0].File, groupName.TryGetValue(byGraphic[0].GroupId, out var gn2) ? gn2 : "Unknown");
                if (byGraphic.Count > 1) throw new McpException(McpErrorCodes.InvalidParams, $"graphic name '{gref}' exists in {byGraphic.Count} groups; pass the graphic's file to disambiguate.", new JObject { ["kind"] = "GraphicAmbiguous" });
            }
            else
            {
                // Ungrouped slots accept a label (case-insensitive) or a file already known to
                // FamilyToLabel, returning no group.
                var labels = slot.LabelToFamily(model);
                string hit = labels.Keys.FirstOrDefault(l => string.Equals(l, gref, StringComparison.OrdinalIgnoreCase));
                if (hit != null) return (hit, labels[hit], null);
                if (slot.FamilyToLabel(model).TryGetValue(gref, out var lab)) return (lab, gref, null);
            }
            // Reached by any branch that found no match.
            throw new McpException(McpErrorCodes.InvalidParams, "no graphic '" + gref + "' for slot '" + slot.Key + "'. Call list_single_line_graphics to see valid graphics.", new JObject { ["kind"] = "GraphicNotFound" });
        }

        private static Slot ResolveSlot(string slotKey, Cls cls)
        {
            // Slot keys match case-insensitively, so "OCP" selects "ocp".
            var s = Slots.FirstOrDefault(x => string.Equals(x.Key, slotKey, StringComparison.OrdinalIgnoreCase));
            if (s == null) throw new McpException(McpErrorCodes.InvalidParams, "Unknown slot '" + slotKey + "'. Valid slots for this family type: " + string.Join(", ", ApplicableKeys(cls)) + ".",
                new JObject { ["kind"] = "BadSlot", ["slots"] = new JArray(ApplicableKeys(cls).ToArray()) });
            // An existing slot outside the device class is refused here, so Set cannot write a
            // field DescribeAll would hide.
            if (!s.Applies(cls)) throw new McpException(McpErrorCodes.InvalidParams, "slot '" + slotKey + "' does not apply to this family type's device classification. Applicable slots: " + string.Join(", ", ApplicableKeys(cls)) + ".",
                new JObject { ["kind"] = "SlotNotApplicable", ["slots"] = new JArray(ApplicableKeys(cls).ToArray()) });
            return s;
        }

        private static List<string> ApplicableKeys(Cls cls) => Slots.Where(s => s.Applies(cls)).Select(s => s.Key).ToList();

        /// <summary>
        /// Picks the family type by name and maps it to its row index in the family info; the index
        /// is what every read and write uses.
        /// </summary>
        private static int ResolveTypeIndex(Document famDoc, DMElementInfo info, string typeName, out string resolvedName)
        {
            FamilyType ft = null;
            foreach (FamilyType t in famDoc.FamilyManager.Types)
            {
                // Types with empty names are skipped, so they can neither be matched nor chosen as
                // the default.
                if (string.IsNullOrEmpty(t.Name)) continue;
                // A blank typeName takes the first named type in FamilyManager order.
                if (string.IsNullOrWhiteSpace(typeName)) { ft = t; break; }
                if (string.Equals(t.Name, typeName, StringComparison.OrdinalIgnoreCase)) { ft = t; break; }
            }
            // When the family has no named types and typeName is blank, the message shows an empty
            // name.
            if (ft == null) throw new McpException(McpErrorCodes.InvalidParams, "Family type '" + typeName + "' not found. Omit familyType to use the first type.", new JObject { ["kind"] = "FamilyTypeNotFound" });
            resolvedName = ft.Name;
            // A missing entry or a negative index means the type has no row, reported as
            // ServerError rather than a parameter error.
            if (!info.TryGetInt(DMFamily.TypeName(ft.Name), out int ix) || ix < 0)
                throw new McpException(McpErrorCodes.ServerError, "Family type '" + ft.Name + "' is not initialized for " + McpServerHost.Product + ".", new JObject { ["kind"] = "DorleRaNotInitialized" });
            return ix;
        }

        /// <summary>
        /// Turns a throw or a null into "", so callers compare against an empty string instead of
        /// null.
        /// </summary>
        private static string SafeStr(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }
        /// <summary>
        /// int.MinValue is the failure value that callers get in place of a thrown exception.
        /// </summary>
        private static int SafeInt(Func<int> f) { try { return f(); } catch { return int.MinValue; } }
    }
}
