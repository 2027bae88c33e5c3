using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.MCP.HealthCheck;
using ZallaNix.MCP.PanelEdit;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

// ============================================================================
//  Sets one parameter on one element by name (elementId + parameter + value),
//  or the same parameter on several elements (elementIds with one value, or
//  edits with a value per element). The result echoes the value read back
//  after the Set.
//
//  Output/display parameters and stock Revit parameters whose value the product
//  owns are refused, as are read-only ones. On a panel in a project with a
//  product database, routed fields go through the panel edit service instead
//  of a raw write.
// ============================================================================

/// <summary>Sets a parameter on an element by name.</summary>
internal static class SetParameterTool
{
    public static Task<JToken> ExecuteAsync(JObject args)
    {
        if (args == null) throw new McpException(-32602, "request is required.");
        // The three shapes: elementId (one element), elementIds (the same value
        // on several elements) or edits (a value per element). They never mix.
        bool single = args["elementId"] != null && args["elementId"].Type != JTokenType.Null;
        bool list = args["elementIds"] != null && args["elementIds"].Type != JTokenType.Null;
        bool edits = args["edits"] != null && args["edits"].Type != JTokenType.Null;
        // Only one of the three forms may be present. Passing, say, elementId together with edits
        // is refused before any work is done.
        if ((single ? 1 : 0) + (list ? 1 : 0) + (edits ? 1 : 0) > 1)
            throw new McpException(-32602,
                "Pass ONE of elementId (one element), elementIds (the same value on several) or edits (a value per element).");
        // The batch path checks its own parameter and value rules, because edits may carry a
        // parameter for each entry.
        if (list || edits) return ExecuteBatchAsync(args, edits);
        long elementId = args.Value<long?>("elementId")
            ?? throw new McpException(-32602, "elementId is required (or elementIds / edits for several elements).");
        string paramName = args.Value<string>("parameter")
            ?? throw new McpException(-32602, "parameter is required (a BuiltInParameter name, a shared-parameter GUID, or the parameter's display name).");
        JToken valueToken = args["value"];
        // An explicit JSON null counts as a value. It becomes empty text, which clears a string
        // parameter.
        if (valueToken == null || valueToken.Type == JTokenType.Undefined) throw new McpException(-32602, "value is required.");
        string value = ValueText(valueToken);

        return RevitDispatcher.RunAsync(uiapp =>
        {
            UIDocument target = DocumentTarget.ResolveAny(uiapp, args);
            Document doc = target.Document;
            Element elem = doc.GetElement(elementId.MakeElementId())
                ?? throw new McpException(-32002, $"elementId {elementId} not found.", new JObject { ["kind"] = "NotFound" });
            Parameter p = ArgParse.ResolveParameterOnElement(elem, paramName)
                ?? throw new McpException(-32602,
                    $"parameter '{paramName}' not found on element {elementId}. Use get_element_data (AllParameters) to see available parameters.");

            // Computed outputs are refused before the panel route is tried, so a panel output
            // field never reaches the panel edit service.
            RejectManagedOutput(p);

            // An electrical panel's routed fields carry product side effects, so
            // they go through the panel edit service rather than a raw write.
            if (IsRoutedPanelParameter(doc, elem, p, out string fieldKey))
            {
                if (!HasPanelRoute(fieldKey))
                    throw ManagedInputRefusal(p);
                // The panel edit service needs the product database. This call makes sure the
                // database is set up before SetMany runs.
                DocumentTarget.EnsureDmConfigured(target);
                JObject routed = PanelEditService.SetMany(target,
                    new[] { new McpFieldEdit(elementId, new JObject { [fieldKey] = value }) },
                    "panel", false, "compact", false);
                // Echo the single row's outcome; a row failure throws its kind.
                JArray onlyPanels = routed["panels"] as JArray;
                // A single edit yields at most one row. A missing row leaves "applied" null rather
                // than throwing.
                JObject row = onlyPanels?.FirstOrDefault() as JObject;
                if (row?["error"] is JObject error)
                    throw new McpException(-32000, $"Routing '{paramName}' through set_electrical_panel failed: {error["message"]}",
                        new JObject { ["kind"] = error["kind"]?.DeepClone() ?? "RoutedWriteFailed" });
                return new JObject
                {
                    ["elementId"] = elementId,
                    ["parameter"] = paramName,
                    ["routedTo"] = "set_electrical_panel",
                    ["fieldKey"] = fieldKey,
                    ["applied"] = row?["applied"],
                    ["recalculateNeeded"] = false,
                };
            }

            // This check runs only after the panel branch. A routed panel field that is also
            // read-only or product-owned is still handed to the panel edit service.
            RejectOwnedOrReadOnly(doc, p);

            JToken readBack;
            McpWriteScope scope = null;
            // The scope is declared outside the using so the warnings it gathered can still be
            // attached after disposal.
            using (scope = new McpWriteScope(uiapp, McpWriteKind.Model))
            {
                using (var group = new TransactionGroup(doc, "Set parameter (MCP)"))
                {
                    group.Start();
                    try
                    {
                        using (var t = new Transaction(doc, "Set parameter (MCP)"))
                        {
                            t.Start();
                            readBack = SetTyped(p, value);
                            scope.Commit(t, "Set parameter (MCP)");
                        }
                        // Assimilate merges the inner transaction into one undo entry named by the
                        // group.
                        group.Assimilate();
                    }
                    catch (McpException)
                    {
                        // A rollback that fails must not replace the original error. Only the
                        // first failure is reported.
                        try { group.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        try { group.RollBack(); } catch { }
                        throw new McpException(-32000, "Set parameter failed: " + ex.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }
            }

            var result = new JObject
            {
                ["elementId"] = elementId,
                ["parameter"] = p.Definition?.Name,
                ["storageType"] = p.StorageType.ToString(),
                ["value"] = readBack,
            };
            AddUnitApplied(result, doc, p, value);
            scope.AttachWarnings(result);
            return (JToken)result;
        });
    }

    // A JSON value as parameter text. A quoted "3/0" stays "3/0"; a float is its
    // invariant round-trip text; null/absent is empty.
    internal static string ValueText(JToken tok) =>
        tok == null || tok.Type == JTokenType.Null ? "" :
        tok.Type == JTokenType.Float ? ((double)tok).ToString("R", CultureInfo.InvariantCulture) : tok.ToString();

    /// <summary>
    /// An output/display parameter is computed from the model's inputs and is readable
    /// but must not be set directly; such a write is refused with a -32010 error.
    /// </summary>
    private static void RejectManagedOutput(Parameter p)
    {
        if (ManagedParameters.IsManagedOutput(p))
            throw new McpException(-32010,
                $"'{p.Definition?.Name}' is an output/display parameter computed by {McpServerHost.Product} — "
                + $"it is derived from the model's inputs and can't be set directly. {InputHint()}",
                new JObject { ["kind"] = "ManagedOutputParameter" });
    }

    /// <summary>
    /// Refuses a stock Revit parameter whose value the product owns, and any
    /// read-only parameter, before a transaction opens.
    /// </summary>
    private static void RejectOwnedOrReadOnly(Document doc, Parameter p)
    {
        if (ManagedParameters.TryGetNativeRule(p, out ManagedParameters.NativeParameterRule rule))
            throw new McpException(-32010,
                $"'{p.Definition?.Name}' is a stock Revit parameter whose value {McpServerHost.Product} owns — "
                + $"writing it here would not change the design. {ManagedParameters.GuidanceFor(rule, doc)}",
                new JObject { ["kind"] = "ProductOwnedParameter" });
        if (p.IsReadOnly)
        {
            // Type and family names are read-only; point at the rename tools.
            string hint = RenameHint(p);
            throw new McpException(-32602,
                "parameter '" + p.Definition?.Name + "' is read-only." + hint,
                new JObject { ["kind"] = "ReadOnly" });
        }
    }

    /// <summary>
    /// Read-only hint for type-name and family-name parameters, which are renamed
    /// through rename_type and manage_families instead.
    /// </summary>
    private static string RenameHint(Parameter p)
    {
        // -1 stands for "no built-in parameter". Shared and project parameters keep it, because
        // they have no InternalDefinition.
        BuiltInParameter bip = (BuiltInParameter)(-1L);
        // Reading BuiltInParameter can throw on some definitions. The hint is only a courtesy, so
        // it must not hide the read-only refusal.
        try { if (p.Definition is InternalDefinition id) bip = id.BuiltInParameter; } catch { }
        // Both sides are compared as long, so an invalid definition (-1) never matches a real
        // built-in value.
        if ((long)bip == (long)BuiltInParameter.SYMBOL_NAME_PARAM || (long)bip == (long)BuiltInParameter.ALL_MODEL_TYPE_NAME)
            return " To rename the type, use rename_type (pass the TYPE's id) — placed instances follow it.";
        if ((long)bip == (long)BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM
            || (long)bip == (long)BuiltInParameter.ALL_MODEL_FAMILY_NAME)
            return " To rename the family, use manage_families op rename.";
        return "";
    }

    // ---- ElementId values given as a type name -----

    /// <summary>Finds the one valid type of this parameter's element called <paramref name="name"/>. Exactly one match, or false.</summary>
    private static bool TryResolveTypeIdByName(Parameter p, string name, out ElementId id)
    {
        id = ElementId.InvalidElementId;
        if (string.IsNullOrWhiteSpace(name)) return false;
        Element e = p?.Element;
        Document doc = e?.Document;
        if (doc == null) return false;
        string want = name.Trim();
        var hits = new List<ElementId>();
        try
        {
            foreach (ElementId tid in e.GetValidTypes())
            {
                if (doc.GetElement(tid) is not ElementType t) continue;
                string tn = t.Name ?? "";
                // The qualified form is "FamilyName: TypeName". For example "Pipe Types: Standard"
                // matches the same type as "Standard" does, but only the qualified form tells
                // apart equal names in different families.
                string qualified = t.FamilyName + ": " + tn;
                if (tn.Equals(want, StringComparison.OrdinalIgnoreCase)
                    || qualified.Equals(want, StringComparison.OrdinalIgnoreCase)) hits.Add(tid);
            }
        }
        catch { return false; }
        // If two families both have a type with this bare name, the name is ambiguous and nothing
        // is picked. The caller can pass "Family: Type" to choose one.
        if (hits.Count != 1) return false;
        id = hits[0];
        return true;
    }

    private static bool IsValidTypeId(Parameter p, ElementId id)
    {
        if (id == null) return false;
        try
        {
            ICollection<ElementId> valid = p?.Element?.GetValidTypes();
            return valid != null && valid.Contains(id);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Per-storage-type converting write with refusal-with-why. Returns the value read back.</summary>
    internal static JToken SetTyped(Parameter p, string value)
    {
        switch (p.StorageType)
        {
            case StorageType.String:
                // A string parameter takes the text as given, so a JSON number arrives here as its
                // invariant text.
                p.Set(value); // empty string clears the value (Revit semantics)
                break;
            case StorageType.Integer:
                if (!ArgParse.TryParseInteger(value, out int n))
                    throw new McpException(-32602,
                        $"'{value}' is not an integer for parameter '{p.Definition?.Name}'. Yes/No parameters also accept true/false.");
                p.Set(n);
                break;
            case StorageType.Double:
                p.Set(ParseDouble(p.Element?.Document, p.Definition, value,
                    p.Definition?.Name)); // internal units
                break;
            case StorageType.ElementId:
                bool numeric = long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long lid);
                ElementId asInstance = numeric ? lid.MakeElementId() : ElementId.InvalidElementId;
                // A number that is not a valid type id for this element is tried once more as a
                // type name, so a type called "12" still resolves. If no type has that name, the
                // number is written as a plain id.
                if (numeric && !IsValidTypeId(p, asInstance) && TryResolveTypeIdByName(p, value, out ElementId byName))
                    p.Set(byName);
                else if (numeric) p.Set(asInstance);
                else if (TryResolveTypeIdByName(p, value, out ElementId named)) p.Set(named);
                else throw new McpException(-32602,
                    $"'{value}' is not an ElementId for parameter '{p.Definition?.Name}', and no valid type of "
                    + "this element has that name. Pass a numeric ElementId, or the exact type name (list_family_symbols shows both).");
                break;
            default:
                throw new McpException(-32602, "parameter '" + p.Definition?.Name + "' has no settable storage type.");
        }

        // The document is regenerated before the read-back, so the echoed value is the one Revit
        // actually stored after any rounding or clamping.
        p.Element?.Document?.Regenerate();
        return ReadValue(p);
    }

    /// <summary>
    /// A measurable parameter's text is parsed as a quantity in the project's units;
    /// any other double parameter takes an invariant-culture number.
    /// </summary>
    internal static double ParseDouble(Document doc, Definition def, string value, string what)
    {
        ForgeTypeId spec = null;
        try { spec = def?.GetDataType(); } catch { }
        bool measurable = false;
        try { measurable = spec != null && !spec.Empty() && UnitUtils.IsMeasurableSpec(spec); } catch { }
        // Measurable specs take text with units, such as "10 ft" or "3 m". The spec is passed so a
        // bare number is read in the project's display unit, not in internal units.
        if (measurable) return McpUnits.ParseQuantity(doc, spec, value, $"'{what}'", out _);
        // Invariant culture means "1.5" parses the same on every machine locale, and "1,5" does
        // not parse as one and a half.
        if (double.TryParse((value ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) return number;
        throw new McpException(-32602, $"'{value}' is not a number for '{what}'.");
    }

    private static JToken ReadValue(Parameter p)
    {
        switch (p.StorageType)
        {
            case StorageType.String:
                return p.AsString();
            case StorageType.Integer:
                // Yes/No parameters are echoed as JSON true/false instead of 0/1, to match the
                // true/false input they accept.
                return ProjectSettingsShared.IsYesNo(p.Definition) ? (p.AsInteger() != 0) : (JToken)p.AsInteger();
            case StorageType.Double:
                // A measurable double is echoed in project units when McpUnits can format it.
                // Otherwise the raw internal value comes back.
                return McpUnits.ParamValue(p) ?? new JValue(p.AsDouble());
            case StorageType.ElementId:
                return p.AsElementId().GetIdValue();
            default:
                return null;
        }
    }

    // ---- Batch: elementIds (same value) / edits (one value per element) ------

    /// <summary>One element's contribution to a batch write.</summary>
    private sealed class BatchEdit
    {
        public long ElementId;
        public string Parameter;
        public string Value;
    }

    /// <summary>
    /// set_parameter over several elements in one call, inside one TransactionGroup,
    /// reported through <see cref="McpEditCollection"/>. A failed row does not touch
    /// its element; the rest is committed. With stopOnError the first failure stops
    /// the loop and the whole group is rolled back.
    /// </summary>
    private static Task<JToken> ExecuteBatchAsync(JObject args, bool hasEdits)
    {
        string paramName = args.Value<string>("parameter");
        bool stopOnError = args.Value<bool?>("stopOnError") ?? false;

        var batch = new List<BatchEdit>();
        if (hasEdits)
        {
            JArray editsArray = args["edits"] as JArray
                ?? throw new McpException(-32602, "edits must be an array of {elementId, parameter?, value}.");
            if (editsArray.Count == 0)
                throw new McpException(-32602, "edits must contain at least one {elementId, value}.");
            JToken topValue = args["value"];
            if (topValue != null && topValue.Type != JTokenType.Undefined && topValue.Type != JTokenType.Null)
                throw new McpException(-32602, "`edits` carries a value per element, so it cannot be combined with a top-level value.");
            for (int i = 0; i < editsArray.Count; i++)
            {
                JObject entry = editsArray[i] as JObject
                    ?? throw new McpException(-32602, $"edits[{i}] must be an object {{elementId, parameter?, value}}.");
                long id = entry.Value<long?>("elementId")
                    ?? throw new McpException(-32602, $"edits[{i}].elementId is required.");
                string parameter = entry.Value<string>("parameter");
                // An entry with no parameter of its own inherits the top-level one, so a single
                // name can serve a whole edits array.
                if (string.IsNullOrWhiteSpace(parameter)) parameter = paramName;
                if (string.IsNullOrWhiteSpace(parameter))
                    throw new McpException(-32602, $"edits[{i}].parameter is required (or pass a top-level `parameter` that every entry uses).");
                JToken entryValue = entry["value"];
                if (entryValue == null || entryValue.Type == JTokenType.Undefined)
                    throw new McpException(-32602, $"edits[{i}].value is required.");
                batch.Add(new BatchEdit { ElementId = id, Parameter = parameter, Value = ValueText(entryValue) });
            }
        }
        else
        {
            List<long> ids = ArgParse.RequireElementIds(args, "elementIds");
            if (string.IsNullOrWhiteSpace(paramName))
                throw new McpException(-32602, "parameter is required (a BuiltInParameter name, a shared-parameter GUID, or the parameter's display name).");
            JToken valueToken = args["value"];
            if (valueToken == null || valueToken.Type == JTokenType.Undefined)
                throw new McpException(-32602, "value is required.");
            // In the elementIds form every element takes the same converted value, so it is
            // computed once.
            string value = ValueText(valueToken);
            // Ids that repeat are collapsed here. The same element is therefore written once, not
            // refused the way duplicate edits entries are.
            foreach (long id in ids.Distinct())
                batch.Add(new BatchEdit { ElementId = id, Parameter = paramName, Value = value });
        }

        Task<JToken> task = RevitDispatcher.RunAsync<JToken>(uiapp =>
        {
            UIDocument target = DocumentTarget.ResolveAny(uiapp, args);
            Document doc = target.Document;
            var collection = new McpEditCollection();
            bool anyFailed = false;
            JObject payload;

            // Two entries naming the same (element, parameter) pair are refused
            // before anything is written.
            if (hasEdits)
            {
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (BatchEdit b in batch)
                {
                    Element e = doc.GetElement(b.ElementId.MakeElementId());
                    Parameter p = e == null ? null : ArgParse.ResolveParameterOnElement(e, b.Parameter);
                    // Unresolvable entries are skipped here. They fail in their own row later
                    // instead of aborting the whole call.
                    if (p == null) continue; // the write loop reports not-found rows
                    // The key uses the resolved parameter id, not the given name. A
                    // BuiltInParameter name and a display name for the same parameter therefore
                    // count as a duplicate.
                    string key = b.ElementId + ":" + p.Id.GetIdValue();
                    if (!seen.Add(key))
                        throw new McpException(-32602,
                            $"edits lists parameter '{p.Definition?.Name ?? b.Parameter}' of element {b.ElementId} more than once. " +
                            "Nothing was written.",
                            new JObject { ["kind"] = "DuplicateEdit", ["elementId"] = b.ElementId });
                }
            }

            McpWriteScope scope = null;
            using (scope = new McpWriteScope(uiapp, McpWriteKind.Model))
            {
            using var group = new TransactionGroup(doc, "Set parameters (MCP)");
            group.Start();
            try
            {
                foreach (BatchEdit b in batch)
                {
                    Element e = doc.GetElement(b.ElementId.MakeElementId());
                    if (e == null)
                    {
                        // Report it and keep going, unless stopOnError.
                        collection.Reject("notFoundElementIds", b.ElementId);
                        anyFailed = true;
                        if (stopOnError) break;
                        continue;
                    }
                    // Only elements that were found count toward ResolvedCount. A missing element
                    // is tracked as a rejection, not as a failed row.
                    collection.ResolvedCount++;
                    var row = new JObject { ["elementId"] = b.ElementId, ["parameter"] = b.Parameter };
                    try
                    {
                        Parameter p = ArgParse.ResolveParameterOnElement(e, b.Parameter)
                            ?? throw new McpException(-32602,
                                $"parameter '{b.Parameter}' not found on element {b.ElementId}. " +
                                "Use get_element_data (AllParameters) to see available parameters.",
                                new JObject { ["kind"] = "ParameterNotFound" });
                        row["parameter"] = p.Definition?.Name ?? b.Parameter;

                        RejectManagedOutput(p);
                        if (IsRoutedPanelParameter(doc, e, p, out string panelFieldKey))
                        {
                            if (!HasPanelRoute(panelFieldKey))
                                throw ManagedInputRefusal(p);
                            // The list form does not run the panel side effects.
                            throw new McpException(-32010,
                                $"'{p.Definition?.Name}' on a panel carries {McpServerHost.Product} side effects, which the list form does not run. "
                                + "Set it with set_electrical_panel (it takes panelIds / edits), or with set_parameter and a single elementId.",
                                new JObject { ["kind"] = "PanelParameterNotBatchable" });
                        }
                        RejectOwnedOrReadOnly(doc, p);

                        JToken readBack;
                        // Each row has its own transaction. A row that fails rolls back only its
                        // own change, and the rows already committed stay in the group.
                        using (var t = new Transaction(doc, "Set parameter (MCP)"))
                        {
                            t.Start();
                            readBack = SetTyped(p, b.Value);
                            scope.Commit(t, "Set parameter (MCP)");
                        }
                        row["storageType"] = p.StorageType.ToString();
                        row["value"] = readBack;
                        AddUnitApplied(row, doc, p, b.Value);
                        collection.Succeeded(row);
                    }
                    catch (McpException ex)
                    {
                        collection.Failed(row, ex.Message, ex.ErrorData);
                        anyFailed = true;
                        if (stopOnError) break;
                    }
                    catch (Exception ex)
                    {
                        collection.Failed(row, "Set parameter failed: " + ex.Message, new JObject { ["kind"] = "RevitApiFailed" });
                        anyFailed = true;
                        if (stopOnError) break;
                    }
                }

                // This is the number of found elements whose write succeeded. For example, 5
                // resolved with 2 failed gives 3.
                int logicalApplied = collection.ResolvedCount - collection.FailedCount;
                // The group is assimilated only when at least one row applied. When all rows fail,
                // the group is rolled back, so no empty undo entry is left.
                if (stopOnError && anyFailed)
                {
                    // Commit nothing; the 'set' rows stop claiming applied=true.
                    group.RollBack();
                    collection.MarkAllRolledBack();
                }
                else if (logicalApplied > 0) group.Assimilate();
                else group.RollBack();
            }
            catch
            {
                // If the group already ended through Assimilate or RollBack before the throw, it
                // is not rolled back again.
                try { if (group.HasStarted() && !group.HasEnded()) group.RollBack(); } catch { }
                throw;
            }

            payload = collection.ToJson("elements", new JObject { ["stopOnError"] = stopOnError });
            // RolledBack is true only after MarkAllRolledBack. The note therefore appears only
            // when stopOnError undid the call.
            if (collection.RolledBack)
                payload["note"] = "stopOnError rolled the whole call back on the first failure: " +
                                  "nothing was changed, including the elements whose rows show a value.";
            scope.AttachWarnings(payload);
            }
            return payload;
        });
        return task;
    }

    /// <summary>
    /// Row enrichment for measurable writes: a bare number advertises the unit it was
    /// read in; any other value is marked "as written". No-op for non-measurable parameters.
    /// </summary>
    internal static void AddUnitApplied(JObject result, Document doc, Parameter p, string value)
    {
        if (p != null) AddUnitApplied(result, doc, p.Definition, p.StorageType, value);
    }

    /// <summary>
    /// The family-parameter form of the same row enrichment.
    /// </summary>
    internal static void AddUnitApplied(JObject result, Document doc, FamilyParameter fp,
        string value)
    {
        if (fp != null) AddUnitApplied(result, doc, fp.Definition, fp.StorageType, value);
    }

    // The display symbol for a unit: the project's format symbol when the project
    // formats the spec in this unit, else the first valid symbol with a letter in
    // it, else the first non-blank symbol, else the unit's own label.
    internal static string UnitSymbol(Document doc, ForgeTypeId spec, ForgeTypeId unit)
    {
        if (unit == null || unit.Empty()) return null;
        // GetFormatOptions() throws for a spec the project's units have no entry for.
        try
        {
            FormatOptions options = doc?.GetUnits().GetFormatOptions(spec);
            ForgeTypeId symbol = options != null && unit.Equals(options.GetUnitTypeId())
                ? options.GetSymbolTypeId() : null;
            if (symbol != null && !symbol.Empty())
            {
                string label = LabelUtils.GetLabelForSymbol(symbol);
                if (!string.IsNullOrEmpty(label)) return label;
            }
        }
        catch { }
        string bare = null;
        try
        {
            foreach (ForgeTypeId sym in FormatOptions.GetValidSymbols(unit))
            {
                if (sym == null || sym.Empty()) continue;
                string label = LabelUtils.GetLabelForSymbol(sym);
                if (string.IsNullOrEmpty(label)) continue; // a blank label is no label
                if (label.Any(char.IsLetter)) return label; // a real unit
                // A symbol made only of punctuation, such as a foot mark, is kept as a fallback. A
                // symbol that contains a letter is preferred.
                _ = bare ??= label; // remember, keep looking for a letter
            }
        }
        catch { }
        if (bare != null) return bare;
        try { return LabelUtils.GetLabelForUnit(unit); }
        catch { return null; }
    }

    private static void AddUnitApplied(JObject result, Document doc, Definition def, StorageType storage, string value)
    {
        try
        {
            if (storage != StorageType.Double) return; // only double parameters carry a unit
            ForgeTypeId spec = def?.GetDataType();
            if (spec == null || spec.Empty() || !UnitUtils.IsMeasurableSpec(spec)) return; // non-measurable untouched
            bool bareNumber = McpUnits.TryParseBareNumber((value ?? "").Trim(), out _);
            // A bare number such as "12" is read in the project's unit for the spec, and that
            // unit's symbol is reported. Text that names its own unit is reported as "as written".
            result["unitApplied"] = bareNumber ? McpUnits.For(doc, spec)?.Symbol : "as written";
        }
        catch { }
    }

    // The redirect sentence appended to the managed-parameter refusals.
    internal static string InputHint() =>
        "Change the underlying value with set_electrical_panel (describe_electrical_panel shows the fields), then recalculate.";

    /// <summary>
    /// True when the element is an electrical panel in a product-configured project and
    /// the parameter maps to a panel edit field (returned in <paramref name="fieldKey"/>).
    /// </summary>
    private static bool IsRoutedPanelParameter(Document doc, Element elem, Parameter p, out string fieldKey)
    {
        fieldKey = null;
        return DocumentTarget.IsDmProject(doc) && ManagedParameters.TryGetSetPanelField(p, out fieldKey)
            && elem is FamilyInstance fi && DistributionEquipment.IsPanel(fi);
    }

    /// <summary>Whether a routed panel field can be written through the panel edit service.</summary>
    private static bool HasPanelRoute(string fieldKey)
    {
        return true;
    }

    // Refusal for a panel input parameter that cannot be routed.
    private static McpException ManagedInputRefusal(Parameter p)
    {
        return new McpException(-32010,
            $"'{p.Definition?.Name}' drives {McpServerHost.Product} panel logic — setting it as a raw parameter would skip its {McpServerHost.Product} side effects. {InputHint()}",
            new JObject { ["kind"] = "ManagedInputParameter" });
    }
}
