using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Shared plumbing for the family type &amp; parameter editing MCP tools.
    ///
    /// Every tool in this area operates on a family EDITOR document reached through
    /// <see cref="DocumentTarget.ResolveFamilyDocument"/> using the OPTIONAL `familyDocument` argument. A family document
    /// exposes a <see cref="FamilyManager"/>: <c>Types</c> (family types) and <c>Parameters</c> (family parameters + their values).
    /// This helper centralises the enumeration, name/value conversion, element serialisation and a `describe_family_type`-shaped
    /// JSON view so each tool stays a thin "resolve the family document, find FamilyType, run a Transaction, serialise" layer.
    /// </summary>
    internal static class FamilyManagerCommon
    {
        /// <summary>Cap on options returned per list (candidate elements for a Family-Type/Material parameter).</summary>
        private const int MaxOptions = 100;

        /// <summary>
        /// Resolve the target family document and validate it really is an editable family. Throws McpException otherwise.
        /// </summary>
        public static Document Resolve(UIApplication uiapp, JObject args)
        {
            Document fam = DocumentTarget.ResolveFamilyDocument(uiapp, args, "familyDocument");
            // -32602 marks a document that cannot be reached. The -32003 errors below mark a
            // document that is reachable but unsuitable.
            if (fam == null || !fam.IsValidObject)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "That family document is no longer open.", new JObject { ["kind"] = "FamilyDocumentNotFound" });
            if (!fam.IsFamilyDocument)
                throw new McpException(McpErrorCodes.StateConflict,
                    "The target is not a family document. Open a family with manage_families ops open_from_project or open_from_disk first.",
                    new JObject { ["kind"] = "NotAFamilyDocument" });
            if (fam.FamilyManager == null)
                throw new McpException(McpErrorCodes.StateConflict,
                    "'" + fam.Title + "' has no FamilyManager, so it has no family types or family parameters to work with.",
                    new JObject { ["kind"] = "NoFamilyManager" });
            return fam;
        }

        /// <summary>Reject an operation that would mutate a read-only family document.</summary>
        public static void RequireWritable(Document famDoc)
        {
            if (famDoc.IsReadOnly)
                throw new McpException(McpErrorCodes.StateConflict,
                    "Family document '" + famDoc.Title + "' is read-only, so it cannot be edited.",
                    new JObject { ["kind"] = "DocumentReadOnly" });
        }

        // ------------------------------------------------------------------ Types (family types)

        /// <summary>
        /// A FamilyType's name with trailing whitespace removed. Reads go through here and degrade to an empty string
        /// rather than aborting an enumeration part-way when the name cannot be read.
        /// </summary>
        public static string NameOf(FamilyType ft)
        {
            // Only trailing whitespace is removed, so leading whitespace stays part of the name.
            try { return (ft?.Name ?? "").TrimEnd(); } catch { return ""; }
        }

        /// <summary>All family types of the family document.</summary>
        public static List<FamilyType> TypeList(Document famDoc)
        {
            var list = new List<FamilyType>();
            // The list keeps whatever types were gathered before the enumeration threw.
            try { foreach (FamilyType ft in famDoc.FamilyManager.Types) list.Add(ft); }
            catch { /* a failed enumeration yields the types gathered so far */ }
            return list;
        }

        /// <summary>`[{name, index, isCurrent}]` in iteration order, flagging the type that is current.</summary>
        public static JArray TypesJson(Document famDoc)
        {
            string current = CurrentTypeName(famDoc);
            var arr = new JArray();
            int i = 0;
            foreach (FamilyType ft in TypeList(famDoc))
            {
                string n = NameOf(ft);
                arr.Add(new JObject
                {
                    ["name"] = n,
                    ["index"] = i,
                    ["isCurrent"] = current != null && string.Equals(n, current, StringComparison.Ordinal)
                });
                i++;
            }
            return arr;
        }

        /// <summary>The current FamilyType's name, or null if none is current / readable.</summary>
        public static string CurrentTypeName(Document famDoc)
        {
            // NameOf turns a missing current type into an empty string. Null is returned only when
            // reading the current type throws.
            try { return NameOf(famDoc.FamilyManager.CurrentType); } catch { return null; }
        }

        /// <summary>
        /// Restore `FamilyManager.CurrentType` by name, best effort. Parameter value edits implicitly operate on the
        /// CURRENT type, so edit tools put the caller's current type back afterwards.
        /// </summary>
        public static void RestoreCurrentType(Document famDoc, string typeName)
        {
            // A null or empty name leaves the current type unchanged; a name no type has is
            // ignored silently.
            if (string.IsNullOrEmpty(typeName)) return;
            try
            {
                // The match is exact (Ordinal) because typeName is expected to come from
                // CurrentTypeName, which reads names through the same NameOf.
                var ft = TypeList(famDoc).FirstOrDefault(t => string.Equals(NameOf(t), typeName, StringComparison.Ordinal));
                if (ft != null) famDoc.FamilyManager.CurrentType = ft;
            }
            catch { /* best effort: restoring the current type is hygiene, never the success criterion */ }
        }

        /// <summary>
        /// The `familyTypes` argument: 1..n family type names. Not validated against the family document yet —
        /// <see cref="RequireDistinctTypes"/> resolves each one, which is where unknown names fail.
        /// </summary>
        public static List<string> TypeNamesArg(JArray typeNames)
        {
            // An empty array is refused here. A null array is not checked and would fail on Count.
            if (typeNames.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "familyTypes must contain at least one family type name.", null);
            var names = new List<string>();
            for (int i = 0; i < typeNames.Count; i++)
            {
                // Non-string tokens (numbers, objects, null) are treated as missing names and
                // rejected with their index.
                string n = typeNames[i] is { Type: Newtonsoft.Json.Linq.JTokenType.String } ? typeNames[i].Value<string>() : null;
                if (string.IsNullOrWhiteSpace(n))
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"familyTypes[{i}] must be a family type name.", null);
                names.Add(n);
            }
            return names;
        }

        /// <summary>
        /// Resolve every family type named in <paramref name="names"/>, refusing a name the family document does not have
        /// (via <see cref="RequireType"/>) and a type listed more than once. Returned in the order given.
        /// </summary>
        public static List<FamilyType> RequireDistinctTypes(Document famDoc, IEnumerable<string> names, string listArg)
        {
            var types = new List<FamilyType>();
            // The set is keyed by the resolved type's name, not the caller's text, and ignores
            // case like RequireType. So "Door" and "door " both resolve to the same type and are
            // reported as a duplicate.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in names)
            {
                var ft = RequireType(famDoc, name, listArg);
                if (!seen.Add(NameOf(ft)))
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "Family type '" + NameOf(ft) + "' is listed more than once in " + listArg + ".",
                        new JObject { ["kind"] = "DuplicateFamilyType" });
                types.Add(ft);
            }
            return types;
        }

        /// <summary>
        /// Resolve a family type by name, case-insensitively. Throws McpException(-32002) carrying the available names
        /// in <c>error.data.availableFamilyTypes</c> on a miss. A family with no types at all gets a distinct message.
        /// </summary>
        public static FamilyType RequireType(Document famDoc, string want, string argName)
        {
            var types = TypeList(famDoc);
            // This is checked before matching, so an empty family gets NoFamilyTypes rather than a
            // not-found error with an empty list.
            if (types.Count == 0)
                throw new McpException(McpErrorCodes.StateConflict,
                    "'" + famDoc.Title + "' has no family types. Add one with edit_family op create_type first.",
                    new JObject { ["kind"] = "NoFamilyTypes" });
            string trimmed = (want ?? "").Trim();
            // The caller's text is trimmed at both ends, but stored names only lose trailing
            // whitespace (NameOf). The first type whose name matches ignoring case wins.
            var found = types.FirstOrDefault(t => string.Equals(NameOf(t), trimmed, StringComparison.OrdinalIgnoreCase));
            if (found != null) return found;
            throw new McpException(McpErrorCodes.NotFound,
                "No family type named '" + want + "' in '" + famDoc.Title + "'. Available: " +
                    string.Join(", ", types.Select(t => "'" + NameOf(t) + "'")) + ".",
                new JObject
                {
                    ["kind"] = "FamilyTypeNotFound",
                    ["argument"] = argName,
                    ["availableFamilyTypes"] = new JArray(types.Select(t => (JToken)NameOf(t)).ToArray()),
                });
        }

        /// <summary>
        /// The family type a command acts on: the `familyType` argument if given, else `FamilyManager.CurrentType`,
        /// else the first type. Throws when the family has no types at all.
        /// </summary>
        public static FamilyType TargetType(Document famDoc, JObject args, string argName = "familyType")
        {
            // A JSON null, or a blank or whitespace-only string, counts as "not given" and falls
            // through to the current or first type.
            string want = args?[argName] != null && args[argName].Type != Newtonsoft.Json.Linq.JTokenType.Null ? args.Value<string>(argName) : null;
            if (!string.IsNullOrWhiteSpace(want)) return RequireType(famDoc, want, argName);
            var types = TypeList(famDoc);
            if (types.Count == 0)
                throw new McpException(McpErrorCodes.StateConflict,
                    "'" + famDoc.Title + "' has no family types, so there is nothing to read or set. Add one with edit_family op create_type.",
                    new JObject { ["kind"] = "NoFamilyTypes" });
            FamilyType current = null;
            try { current = famDoc.FamilyManager.CurrentType; } catch { /* no current type */ }
            // Fallback order is the named argument, then the current type, then the first type in
            // iteration order. types is known to be non-empty here, so types[0] is safe to index.
            return current ?? types[0];
        }

        // ------------------------------------------------------------------ Parameters

        /// <summary>
        /// Resolve a family parameter by BuiltInParameter enum NAME, GUID, or definition name. Null when unknown.
        /// </summary>
        public static FamilyParameter FindParameter(Document famDoc, string name)
        {
            var fm = famDoc.FamilyManager;
            if (string.IsNullOrWhiteSpace(name)) return null;
            // Each lookup is wrapped independently so a failing overload falls through to the next resolution strategy.
            if (Enum.TryParse(name, out BuiltInParameter bip) && bip != BuiltInParameter.INVALID)
            { try { var fp = fm.get_Parameter(bip); if (fp != null) return fp; } catch { } }
            if (Guid.TryParse(name, out var guid))
            { try { var fp = fm.get_Parameter(guid); if (fp != null) return fp; } catch { } }
            // The exact-name overload runs before the case-insensitive scan below, so an exact
            // match is preferred over one that differs only in case.
            try { var fp = fm.get_Parameter(name); if (fp != null) return fp; } catch { }
            foreach (var fp in ParameterList(famDoc))
            {
                string dn = DefName(fp);
                // The fallback match trims the request and ignores case. The first parameter in
                // iteration order wins when several names differ only in case.
                if (dn != null && dn.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)) return fp;
            }
            return null;
        }

        /// <summary>Resolve or throw NotFound carrying the parameter name.</summary>
        public static FamilyParameter RequireParameter(Document famDoc, string name)
        {
            var fp = FindParameter(famDoc, name);
            if (fp == null)
                throw new McpException(McpErrorCodes.NotFound,
                    "No family parameter '" + name + "' in '" + famDoc.Title + "'. Call describe_family_type to see what this family has.",
                    new JObject { ["kind"] = "FamilyParameterNotFound" });
            return fp;
        }

        /// <summary>Every family parameter. A failing iteration yields the parameters gathered so far rather than
        /// aborting the whole call.</summary>
        public static List<FamilyParameter> ParameterList(Document famDoc)
        {
            var list = new List<FamilyParameter>();
            try { foreach (FamilyParameter fp in famDoc.FamilyManager.Parameters) list.Add(fp); }
            catch { /* iteration failure: return what we have */ }
            return list;
        }

        /// <summary>
        /// A FamilyParameter's definition name, or null when it cannot be read.
        /// </summary>
        public static string DefName(FamilyParameter fp)
        {
            try { return fp?.Definition?.Name; } catch { return null; }
        }

        /// <summary>`FamilyParameter.Formula` — the governing formula, or null when the parameter has none.</summary>
        public static string FormulaOf(FamilyParameter fp)
        {
            try { string f = fp?.Formula; return string.IsNullOrWhiteSpace(f) ? null : f; }
            catch { return null; }
        }

        /// <summary>
        /// How a family parameter is defined: `shared` (bound to a shared parameter), `builtIn` (an internal definition
        /// with a BuiltInParameter), else `family` (a user-defined family parameter).
        /// </summary>
        public static string KindOf(FamilyParameter fp)
        {
            // Shared is tested first, so a parameter that is shared is never reported as builtIn.
            // Each probe that throws simply falls through to the next.
            try { if (fp.IsShared) return "shared"; } catch { }
            try { if (fp.Definition is InternalDefinition id && id.BuiltInParameter != BuiltInParameter.INVALID) return "builtIn"; }
            catch { }
            return "family";
        }

        /// <summary>
        /// The display unit of a Double-stored parameter, or null when there is none.
        /// </summary>
        static ForgeTypeId UnitOf(FamilyParameter fp)
        {
            try
            {
                if (fp.StorageType != StorageType.Double) return null;
                var u = fp.GetUnitTypeId();
                return u != null && !u.Empty() ? u : null;
            }
            catch { return null; }
        }

        /// <summary>Descriptive symbol for <paramref name="unit"/>, delegated to <see cref="SetParameterTool.UnitSymbol"/>.</summary>
        internal static string LabelForUnit(Document famDoc, FamilyParameter fp, ForgeTypeId unit)
        {
            if (unit == null) return null;
            ForgeTypeId dataType = null;
            try { dataType = fp.Definition?.GetDataType(); } catch { }
            return SetParameterTool.UnitSymbol(famDoc, dataType, unit);
        }

        /// <summary>
        /// Keeps 9 decimals and rounds halves away from zero, e.g. 1.0000000005 becomes
        /// 1.000000001. This trims floating-point noise from raw internal values.
        /// </summary>
        private static double Round(double v) => Math.Round(v, 9, MidpointRounding.AwayFromZero);

        /// <summary>
        /// The value a parameter currently holds in one family type → `{hasValue, value, unit?, display?}` typed by STORAGE TYPE.
        /// An ElementId value carries the element's id and a reference to the element, or `isNone` when unset.
        /// </summary>
        public static JObject ValueJson(Document famDoc, FamilyParameter fp, FamilyType ft)
        {
            var o = new JObject();
            bool has;
            // A HasValue that throws reports hasValue=false, but the switch below still tries to
            // read and report a value.
            try { has = ft.HasValue(fp); } catch { has = false; }
            o["hasValue"] = has;
            try
            {
                switch (fp.StorageType)
                {
                    case StorageType.Double:
                    {
                        // This is used only when McpUnits.Quantity gives nothing back. In that
                        // case the raw internal value is reported, rounded, with no unit key.
                        double? raw = ft.AsDouble(fp);
                        if (raw.HasValue)
                        {
                            // Converted to the document's display units where possible; otherwise the raw value, rounded.
                            ForgeTypeId dataType = null;
                            try { dataType = fp.Definition?.GetDataType(); } catch { }
                            var q = McpUnits.Quantity(famDoc, dataType, raw.Value, null);
                            if (q != null) { o["value"] = q["value"]; if (q["unit"] != null) o["unit"] = q["unit"]; }
                            else o["value"] = Round(raw.Value);
                        }
                        break;
                    }
                    case StorageType.Integer:
                    {
                        int? i = ft.AsInteger(fp);
                        if (i.HasValue) o["value"] = i.Value;
                        break;
                    }
                    case StorageType.String:
                    {
                        o["value"] = ft.AsString(fp);
                        break;
                    }
                    case StorageType.ElementId:
                    {
                        ElementId eid = ft.AsElementId(fp);
                        // A null id is reported as -1. Only a positive id is looked up as an
                        // element; zero or negative ids are flagged isNone instead.
                        long idv = eid == null ? -1 : eid.GetIdValue();
                        o["value"] = idv;
                        if (eid != null && idv > 0)
                        {
                            Element e = famDoc.GetElement(eid);
                            // An id that no longer resolves to an element keeps its numeric value
                            // but gets neither valueElement nor isNone.
                            if (e != null) o["valueElement"] = ElementRefJson(e);
                        }
                        else o["isNone"] = true;
                        break;
                    }
                }
            }
            catch (Exception ex) { o["readError"] = ex.Message; }
            // Also report the formatted value where Revit provides one.
            try { string disp = ft.AsValueString(fp); if (!string.IsNullOrEmpty(disp)) o["display"] = disp; } catch { }
            return o;
        }

        /// <summary>Name + id + category for a concrete element (a FamilySymbol / Material / etc.) that a parameter points at.</summary>
        public static JObject ElementRefJson(Element e)
        {
            var o = new JObject { ["id"] = e.Id.GetIdValue() };
            try { o["name"] = e.Name ?? ""; } catch { }
            // familyName is added only for family symbols, which is what lets callers build the
            // "Family: Type" form.
            if (e is FamilySymbol fs)
            {
                try { o["familyName"] = ((ElementType)fs).FamilyName ?? ""; } catch { }
            }
            try { if (e.Category != null) o["category"] = e.Category.Name; } catch { }
            return o;
        }

        /// <summary>
        /// One parameter, either the compact shape (`complete=false`: name/kind/storageType + value) or the
        /// full `describe_family_type` shape (`complete=true`) adding isShared/guid/isReadOnly/isReporting/
        /// canAssignFormula/userModifiable/group/parameterType/associatedParameterCount.
        /// </summary>
        public static JObject ParameterJson(Document famDoc, FamilyParameter fp, FamilyType ft, bool complete)
        {
            var o = new JObject
            {
                ["name"] = DefName(fp) ?? "",
                ["kind"] = KindOf(fp),
                ["storageType"] = fp.StorageType.ToString(),
            };
            try { o["isInstance"] = fp.IsInstance; } catch { }
            string formula = FormulaOf(fp);
            if (formula != null) o["formula"] = formula;
            // A blank or whitespace-only formula counts as no formula (FormulaOf returns null), so
            // the flag is false for it.
            o["isDeterminedByFormula"] = formula != null;
            if (ft != null) o["current"] = ValueJson(famDoc, fp, ft);
            if (complete)
            {
                // guid is written only for shared parameters; it is absent for family and built-in
                // ones.
                try { o["isShared"] = fp.IsShared; if (fp.IsShared) o["guid"] = fp.GUID.ToString(); }
                catch { }
                try { o["isReadOnly"] = fp.IsReadOnly; } catch { }
                try { o["isReporting"] = fp.IsReporting; } catch { }
                try { o["canAssignFormula"] = fp.CanAssignFormula; } catch { }
                try { o["userModifiable"] = fp.UserModifiable; } catch { }
                try
                {
                    var gt = fp.Definition?.GetGroupTypeId();
                    if (gt != null && !gt.Empty())
                    {
                        o["group"] = LabelUtils.GetLabelForGroup(gt);   // localised; raw id preserved below
                        o["groupTypeId"] = gt.TypeId;
                    }
                }
                catch { }
                try
                {
                    var dtId = fp.Definition?.GetDataType();
                    if (dtId != null && !dtId.Empty())
                    {
                        o["dataTypeId"] = dtId.TypeId;
                        if (SpecUtils.IsSpec(dtId)) o["parameterType"] = LabelUtils.GetLabelForSpec(dtId);
                        else if (Category.IsBuiltInCategory(dtId))
                        {
                            // A category data type marks a Family Type parameter.
                            // familyTypeCategory names the category whose loaded types it may
                            // point at.
                            o["parameterType"] = "Family Type";
                            o["familyTypeCategory"] = Category.GetBuiltInCategory(dtId).ToString();
                        }
                    }
                }
                catch { }
                try
                {
                    // AssociatedParameters is counted by enumerating it; a failure leaves the key
                    // out rather than reporting a partial count.
                    int n = 0; foreach (Parameter ap in fp.AssociatedParameters) n++;
                    o["associatedParameterCount"] = n;
                }
                catch { }
            }
            return o;
        }

        /// <summary>
        /// The elements a Family-Type (or Material / Image) parameter CAN point at, from the parameter's own data type.
        /// A category data type gives that category's family types loaded into this family; a Material or Image spec
        /// gives the family's materials or images. Anything else degrades to every family type and material in the
        /// document, flagged by a `source` starting with "unfiltered".
        /// </summary>
        public static List<Element> ElementIdCandidates(Document famDoc, FamilyParameter fp, out string source)
        {
            // source is overwritten before each collector runs. If a collector throws part-way,
            // the reply keeps that branch's source with the elements gathered so far.
            source = "unfiltered";
            BuiltInCategory? cat = null;
            string typeIdShort = "";
            try
            {
                var dt = fp.Definition?.GetDataType();
                if (dt != null && !dt.Empty())
                {
                    if (Category.IsBuiltInCategory(dt)) cat = Category.GetBuiltInCategory(dt);
                    else typeIdShort = Norm(ShortId(dt));
                }
            }
            catch { }
            var set = new List<Element>();
            try
            {
                if (cat.HasValue)
                {
                    source = "familySymbols:" + cat.Value.ToString();
                    foreach (Element e in new FilteredElementCollector(famDoc).OfClass(typeof(FamilySymbol)).OfCategory(cat.Value))
                        set.Add(e);
                }
                else if (typeIdShort == "material")
                {
                    source = "materials";
                    foreach (Element e in new FilteredElementCollector(famDoc).OfClass(typeof(Material)))
                        set.Add(e);
                }
                else if (typeIdShort == "image")
                {
                    source = "images";
                    foreach (Element e in new FilteredElementCollector(famDoc).OfClass(typeof(ImageType)))
                        set.Add(e);
                }
                else
                {
                    // The unfiltered branch lists all family symbols first, then all materials, so
                    // truncation to MaxOptions can cut off every material.
                    source = "unfiltered:familySymbols+materials";
                    foreach (Element e in new FilteredElementCollector(famDoc).OfClass(typeof(FamilySymbol)))
                        set.Add(e);
                    foreach (Element e in new FilteredElementCollector(famDoc).OfClass(typeof(Material)))
                        set.Add(e);
                }
            }
            catch { }
            return set;
        }

        /// <summary>
        /// `{source, count, options:[{id,name,familyName?,category?}], truncated?, note?}` for an ElementId parameter.
        /// Null for non-ElementId parameters.
        /// </summary>
        public static JObject OptionsJson(Document famDoc, FamilyParameter fp)
        {
            if (fp.StorageType != StorageType.ElementId) return null;
            var cands = ElementIdCandidates(famDoc, fp, out string source);
            var opts = new JArray();
            foreach (Element e in cands.Take(MaxOptions)) opts.Add(ElementRefJson(e));
            // count is the full candidate total, even when options holds only the first MaxOptions
            // entries.
            var data = new JObject { ["source"] = source, ["count"] = cands.Count, ["options"] = opts };
            if (cands.Count > MaxOptions) data["truncated"] = true;
            if (source.StartsWith("unfiltered", StringComparison.Ordinal))
                data["note"] = "This parameter's data type does not identify what it can point at, so the list is NOT " +
                    "scoped to valid choices — it is every family type and material in the document. Treat it as " +
                    "candidates to check, not as the valid set.";
            // This runs after the unfiltered note and replaces it, so an empty list always gets
            // the loading guidance.
            if (cands.Count == 0)
                data["note"] = "No candidate elements exist in this family document. A 'Family Type' parameter can " +
                    "only be set to a family type of its category that is LOADED INTO THIS FAMILY — load one with" +
                    " manage_families op load_file, passing THIS family document as `familyDocument`, first.";
            return data;
        }

        /// <summary>
        /// Resolve an element-valued write `value` to an ElementId. Accepts an id (numeric string), an exact element
        /// NAME among the parameter's candidates, or "Family: Type" for a FamilySymbol; an empty value, "none" or "null"
        /// clears it. Anything else is refused with the candidate list.
        /// </summary>
        public static ElementId ResolveElementIdValue(Document famDoc, FamilyParameter fp, string value)
        {
            string v = (value ?? "").Trim();
            // An empty string, "none" or "null" (any case) clears the value by returning
            // InvalidElementId.
            if (v.Length == 0 || v.Equals("none", StringComparison.OrdinalIgnoreCase)
                || v.Equals("null", StringComparison.OrdinalIgnoreCase))
                return ElementId.InvalidElementId;
            // Numeric text is always treated as an id, so an element whose name is all digits
            // cannot be chosen by name. An id is accepted if it exists anywhere in the document,
            // whether or not it is among the candidates.
            if (long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out long idv))
            {
                var byId = famDoc.GetElement(DmExtensions.MakeElementId(idv));
                if (byId == null)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"No element with id {idv} exists in family document '{famDoc.Title}'.",
                        new JObject { ["kind"] = "NotFound" });
                return byId.Id;
            }
            var cands = ElementIdCandidates(famDoc, fp, out string source);
            // A plain name match ignoring case is tried before the "Family: Type" form. Two or
            // more hits are refused as ambiguous rather than picking one.
            var byName = cands.Where(e => SafeName(e).Equals(v, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byName.Count == 1) return byName[0].Id;
            if (byName.Count > 1)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"'{v}' matches {byName.Count} elements in '{famDoc.Title}'. Pass \"Family: Type\" or the element id instead.",
                    new JObject { ["kind"] = "ValueAmbiguous" });
            // "Family: Type" form for a FamilySymbol target.
            var bySym = cands.OfType<FamilySymbol>().Where(fs =>
                (SafeFamilyName(fs) + ": " + SafeName(fs)).Equals(v, StringComparison.OrdinalIgnoreCase)).ToList();
            if (bySym.Count == 1) return bySym[0].Id;
            throw new McpException(McpErrorCodes.InvalidParams,
                $"'{v}' is not an element in '{famDoc.Title}' that '{DefName(fp)}' can be set to. Call get_family_parameter for this parameter to see its valid options (or pass an element id).",
                new JObject
                {
                    ["kind"] = "ValueInvalid",
                    ["validOptions"] = new JArray(cands.Take(MaxOptions).Select(e => (JToken)SafeName(e)).ToArray()),
                });
        }

        private static string SafeName(Element e) { try { return e?.Name ?? ""; } catch { return ""; } }
        private static string SafeFamilyName(FamilySymbol fs) { try { return ((ElementType)fs)?.FamilyName ?? ""; } catch { return ""; } }
        private static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Letters and digits only, lower-cased, so spaces/hyphens/underscores/slashes compare equal.
            return new string(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }

        /// <summary>
        /// The last segment of a ForgeTypeId's bare TypeId: the part after the last ':' and then after the last '.'.
        /// </summary>
        private static string ShortId(ForgeTypeId id)
        {
            string s = McpTypeIds.Bare(id);
            if (string.IsNullOrEmpty(s)) return "";
            int colon = s.LastIndexOf(':');
            // Given "a.b:c.d", the colon cut leaves "c.d" and the dot cut leaves "d". Text with
            // neither separator is returned whole.
            if (colon >= 0) s = s.Substring(colon + 1);
            int dot = s.LastIndexOf('.');
            if (dot >= 0) s = s.Substring(dot + 1);
            return s;
        }

        /// <summary>
        /// Resolve a `parameterType` spec name to a live spec id by ENUMERATING `SpecUtils.GetAllSpecs()`, never by
        /// constructing an id string from the caller's text. Matching is on the exact TypeId, then the spec's localised
        /// label, then its TypeId's final segment, case-insensitively, with spaces/hyphens/underscores/slashes treated as equal.
        /// </summary>
        public static ForgeTypeId ResolveSpec(string want)
        {
            string wantNorm = Norm(want);
            if (wantNorm.Length == 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "parameterType is required (e.g. 'Length', 'Text', 'Number', 'Yes/No', 'Electrical Current').", null);
            IList<ForgeTypeId> specs;
            try { specs = SpecUtils.GetAllSpecs(); }
            catch (Exception e)
            {
                throw new McpException(McpErrorCodes.ServerError,
                    "Revit would not enumerate its parameter specs: " + e.Message, null);
            }
            ForgeTypeId exactId = null, exactLabel = null, suffix = null;
            var close = new List<string>();
            foreach (var sp in specs)
            {
                string id = null; try { id = sp.TypeId; } catch { }
                string label = null; try { label = LabelUtils.GetLabelForSpec(sp); } catch { }
                string tail = ShortId(sp);
                // The exact-id tier compares the trimmed raw text ignoring case, not the
                // normalised form, so it only hits when the full TypeId is passed.
                if (id != null && string.Equals(id, want?.Trim(), StringComparison.OrdinalIgnoreCase)) exactId = sp;
                if (label != null && Norm(label) == wantNorm) exactLabel = sp;
                // Each tier is overwritten on every match, so when several specs match within one
                // tier, the last one enumerated wins.
                if (Norm(tail) == wantNorm) suffix = sp;
                // wantNorm is non-empty here, so a null label (normalised to "") never counts as
                // close. The 25 cap is applied before Distinct, so fewer than 25 names may be
                // listed.
                if (close.Count < 25 && (Norm(label).Contains(wantNorm) || Norm(tail).Contains(wantNorm)))
                    close.Add(label ?? tail);
            }
            // Precedence is exact TypeId, then label, then final segment. This holds regardless of
            // which matched first during enumeration.
            var hit = exactId ?? exactLabel ?? suffix;
            if (hit != null) return hit;
            throw new McpException(McpErrorCodes.InvalidParams,
                "'" + want + "' is not a Revit parameter type (spec). Use the name Revit shows in the Family Types dialog's \"Type of Parameter\" list, e.g. 'Text', 'Integer', 'Number', 'Length', 'Yes/No', 'Electrical Current'." +
                    (close.Count > 0 ? " Close matches: " + string.Join(", ", close.Distinct()) + "." : ""),
                new JObject
                {
                    ["kind"] = "ParameterTypeInvalid",
                    ["closeMatches"] = new JArray(close.Distinct().Select(s => (JToken)s).ToArray()),
                });
        }

        /// <summary>
        /// Resolve a parameter GROUP to a live group id by enumerating `ParameterUtils.GetAllBuiltInGroups()` (limited to
        /// the groups the family manager lets a user assign, when any), matching the same way <see cref="ResolveSpec"/>
        /// does. Defaults to "General" when no group is given.
        /// </summary>
        public static ForgeTypeId ResolveGroup(string want, FamilyManager fm)
        {
            IList<ForgeTypeId> all;
            try { all = ParameterUtils.GetAllBuiltInGroups(); }
            catch (Exception e)
            {
                throw new McpException(McpErrorCodes.ServerError,
                    "Revit would not enumerate its parameter groups: " + e.Message, null);
            }
            var usable = new List<ForgeTypeId>();
            // Groups whose assignability check throws are treated as not assignable.
            if (fm != null) foreach (var g in all) { bool ok = false; try { ok = fm.IsUserAssignableParameterGroup(g); } catch { } if (ok) usable.Add(g); }
            // With no FamilyManager, or when none of the groups reports as assignable, every
            // built-in group is accepted.
            if (usable.Count == 0) usable = all.ToList();
            // A blank request defaults to "General" for label and segment matching. The exact-id
            // tier still compares the caller's raw text, so a blank request never hits by id.
            string wantNorm = Norm(string.IsNullOrWhiteSpace(want) ? "General" : want);
            ForgeTypeId exactId = null, exactLabel = null, suffix = null;
            foreach (var g in usable)
            {
                string id = null; try { id = g.TypeId; } catch { }
                string label = null; try { label = LabelUtils.GetLabelForGroup(g); } catch { }
                if (id != null && string.Equals(id, want?.Trim(), StringComparison.OrdinalIgnoreCase)) exactId = g;
                if (label != null && Norm(label) == wantNorm) exactLabel = g;
                if (Norm(ShortId(g)) == wantNorm) suffix = g;
            }
            var hit = exactId ?? exactLabel ?? suffix;
            if (hit != null) return hit;
            // Listed names are those of the usable groups only, with unreadable labels dropped and
            // duplicates removed.
            var names = usable.Select(g => { try { return LabelUtils.GetLabelForGroup(g); } catch { return null; } })
                .Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
            names = McpSort.Names(names);
            throw new McpException(McpErrorCodes.InvalidParams,
                "'" + want + "' is not a parameter group this family can use. Valid groups: " + string.Join(", ", names) + ".",
                new JObject
                {
                    ["kind"] = "ParameterGroupInvalid",
                    ["validGroups"] = new JArray(names.Select(s => (JToken)s).ToArray()),
                });
        }

        /// <summary>Attach the write scope's warnings (if any) to <paramref name="data"/> and return it.</summary>
        public static JObject WithIntercepted(McpWriteScope guard, JObject data)
        {
            // A failure attaching warnings is swallowed so the already-built result is still
            // returned.
            try { guard?.AttachWarnings(data); } catch { }
            return data;
        }

        /// <summary>Common response header so every result states which family document it acted on.</summary>
        public static JObject Header(Document famDoc)
        {
            string fam = null; try { fam = DocumentTarget.FamilyNameOf(famDoc); } catch { }
            // An unreadable family name is reported as an empty string rather than omitted.
            // familyCategory is omitted when unknown.
            var o = new JObject { ["familyDocument"] = famDoc.Title, ["ownerFamilyName"] = fam ?? "" };
            try { var cat = famDoc.OwnerFamily?.FamilyCategory; if (cat != null) o["familyCategory"] = cat.Name; }
            catch { }
            return o;
        }
    }
}
