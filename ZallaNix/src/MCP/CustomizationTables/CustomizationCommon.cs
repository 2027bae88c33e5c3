using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP.Tools;

namespace ZallaNix.MCP.CustomizationTables
{
    /// <summary>
    /// What the customization-table services share: the target project, argument checks, refusals,
    /// the document's table entities, the group tables (sName: id → name, plus the reverse
    /// name → id field) and the panels and circuits that store a table key.
    /// </summary>
    internal static class CustomizationCommon
    {
        /// <summary>The set-up project the call targets; a family document has no customization tables.</summary>
        public static Document ResolveDmDocument(UIApplication uiapp, JObject args)
        {
            UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
            if (uidoc.Document.IsFamilyDocument)
                throw Refuse("NotAProject", "'" + uidoc.Document.Title + "' is a family document; the customization tables live in a project.");
            DocumentTarget.EnsureDmConfigured(uidoc);
            return uidoc.Document;
        }

        public static McpException BadArg(string message, JObject data = null) =>
            new McpException(McpErrorCodes.InvalidParams, message, data);

        /// <summary>A refusal for the table's state: -32003 with data.kind.</summary>
        public static McpException Refuse(string kind, string message, JObject data = null)
        {
            var d = new JObject { ["kind"] = kind };
            if (data != null) foreach (var p in data.Properties()) d[p.Name] = p.Value;
            return new McpException(McpErrorCodes.StateConflict, message, d);
        }

        /// <summary>Refuses to drop or rename away a key that something still stores.</summary>
        public static void RefuseIfUsed(string what, string name, List<string> users, string kind)
        {
            if (users == null || users.Count == 0) return;
            throw Refuse(kind, what + " '" + name + "' is used by " + users.Count + ": " + string.Join(", ", users.Take(10))
                + (users.Count > 10 ? ", …" : "") + ". Point them elsewhere first.",
                new JObject { ["usedBy"] = new JArray(users) });
        }

        public static string RequiredName(JObject args, string key)
        {
            string s = args?.Value<string>(key)?.Trim();
            if (string.IsNullOrEmpty(s)) throw BadArg(key + " is required.", new JObject { ["kind"] = "MissingField", ["argument"] = key });
            return s;
        }

        public static int RequiredInt(JObject args, string key)
        {
            JToken t = args?[key];
            if (t == null || t.Type == JTokenType.Null) throw BadArg(key + " is required.", new JObject { ["kind"] = "MissingField", ["argument"] = key });
            if (t.Type != JTokenType.Integer && !(t.Type == JTokenType.String && ArgParse.TryParseInteger((string)t, out _)))
                throw BadArg(key + " must be a whole number (got " + t + ").", new JObject { ["kind"] = "InvalidNumber", ["argument"] = key });
            return t.Value<int>();
        }

        /// <summary>The document's entity of this schema, or a new empty one.</summary>
        public static Entity GetEntity(Document doc, Schema schema)
        {
            Entity e = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schema);
            return e.IsValid() ? e : new Entity(schema);
        }

        // ---- group tables ------------------------------------------------------------

        private static IDictionary<int, string> Names(Entity e, Schema schema) => e.Get<IDictionary<int, string>>(schema.GetField("sName"));

        /// <summary>The group names in id order.</summary>
        public static List<string> GroupNames(Document doc, Schema groupSchema) =>
            Names(GetEntity(doc, groupSchema), groupSchema).OrderBy(p => p.Key).Select(p => p.Value).ToList();

        /// <summary>The stored spelling of a group name matched ignoring case; null when there is none.</summary>
        public static string CanonicalGroupName(Document doc, Schema groupSchema, string name) =>
            GroupNames(doc, groupSchema).FirstOrDefault(n => string.Equals(n, name?.Trim(), StringComparison.OrdinalIgnoreCase));

        public static bool GroupExists(Document doc, Schema groupSchema, string name) => CanonicalGroupName(doc, groupSchema, name) != null;

        /// <summary>Adds a group under the next free id; the entity is left for the caller to save.</summary>
        public static int AddGroup(Document doc, Schema groupSchema, string reverseField, string name, out Entity entity)
        {
            entity = GetEntity(doc, groupSchema);
            IDictionary<int, string> names = Names(entity, groupSchema);
            IDictionary<string, int> ids = entity.Get<IDictionary<string, int>>(groupSchema.GetField(reverseField));
            int ix = names.Count == 0 ? 1 : names.Keys.Max() + 1;
            names.Add(ix, name);
            ids.Add(name, ix);
            entity.Set("sName", names);
            entity.Set(reverseField, ids);
            return ix;
        }

        /// <summary>Renames a group, keeping its id; the entity is left for the caller to save.</summary>
        public static void RenameGroup(Document doc, Schema groupSchema, string reverseField, string name, string newName, out Entity entity)
        {
            entity = GetEntity(doc, groupSchema);
            IDictionary<int, string> names = Names(entity, groupSchema);
            IDictionary<string, int> ids = entity.Get<IDictionary<string, int>>(groupSchema.GetField(reverseField));
            int ix = ids[name];
            names.Remove(ix);
            ids.Remove(name);
            names.Add(ix, newName);
            ids.Add(newName, ix);
            entity.Set("sName", names);
            entity.Set(reverseField, ids);
        }

        /// <summary>Removes a group; the entity is left for the caller to save.</summary>
        public static void RemoveGroup(Document doc, Schema groupSchema, string reverseField, string name, out Entity entity)
        {
            entity = GetEntity(doc, groupSchema);
            IDictionary<int, string> names = Names(entity, groupSchema);
            IDictionary<string, int> ids = entity.Get<IDictionary<string, int>>(groupSchema.GetField(reverseField));
            if (ids.TryGetValue(name, out int ix)) names.Remove(ix);
            ids.Remove(name);
            entity.Set("sName", names);
            entity.Set(reverseField, ids);
        }

        // ---- users of a key ------------------------------------------------------------

        /// <summary>The names of the panels whose record stores one of <paramref name="keys"/> in one of <paramref name="fields"/>.</summary>
        public static IEnumerable<string> PanelsUsing(Document doc, ISet<string> keys, IEnumerable<string> fields)
        {
            foreach (FamilyInstance panel in DistributionEquipment.FindAllPanels(doc, false, false, false))
            {
                DMElementInfo info = ElementInfo.GetPanelInfo(panel);
                if (fields.Any(f => keys.Contains(info.GetString(f) ?? ""))) yield return PanelConnectivityShared.PanelName(panel);
            }
        }

        /// <summary>The circuits (panel/number) whose record stores one of <paramref name="keys"/> in one of <paramref name="fields"/>.</summary>
        public static IEnumerable<string> CircuitsUsing(Document doc, ISet<string> keys, IEnumerable<string> fields)
        {
            foreach (ElectricalSystem circuit in Circuit.FindAllCircuits(doc).OfType<ElectricalSystem>())
            {
                DMElementInfo info = ElementInfo.GetCircuitInfo(circuit);
                if (fields.Any(f => keys.Contains(info.GetString(f) ?? "")))
                    yield return McpJson.StrOrNull(() => circuit.PanelName + "/" + circuit.CircuitNumber) ?? circuit.Id.ToString();
            }
        }
    }
}
