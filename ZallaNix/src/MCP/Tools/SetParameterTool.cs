using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.MCP.Tools;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class SetParameterTool
    {
        // One entry of a batch write. A row without its own parameter uses the top-level one.
        private sealed class BatchEdit
        {
            public long ElementId;
            public string Parameter;
            public string Value;
        }

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrors.InvalidParams, "request is required.");

            bool hasSingle = args["elementId"] != null && args["elementId"].Type != JTokenType.Null;
            bool hasIds = args["elementIds"] != null && args["elementIds"].Type != JTokenType.Null;
            bool hasEdits = args["edits"] != null && args["edits"].Type != JTokenType.Null;
            if ((hasSingle ? 1 : 0) + (hasIds ? 1 : 0) + (hasEdits ? 1 : 0) > 1)
                throw new McpException(McpErrors.InvalidParams,
                    "Pass ONE of elementId (one element), elementIds (the same value on several) or edits (a value per element).");
            if (hasIds || hasEdits) return ExecuteBatchAsync(args, hasEdits);

            // One element, NAMED by elementId.
            long elementId = args.Value<long?>("elementId") ?? throw new McpException(McpErrors.InvalidParams,
                "elementId is required (or elementIds / edits for several elements).");
            string paramName = args.Value<string>("parameter") ?? throw new McpException(McpErrors.InvalidParams,
                "parameter is required (a BuiltInParameter name, a shared-parameter GUID, or the parameter's display name).");
            JToken valueTok = args["value"];
            if (valueTok == null || valueTok.Type == JTokenType.Undefined)
                throw new McpException(McpErrors.InvalidParams, "value is required.");
            // Numbers keep their invariant text (see ValueText).
            string value = ValueText(valueTok);

            return RevitDispatcher.RunAsync(uiapp =>
            {
                // The target document comes from the arguments, not only from the active tab.
                UIDocument uidoc = DocumentTarget.ResolveAny(uiapp, args);
                Document doc = uidoc.Document;

                Element el = doc.GetElement(elementId.MakeElementId());
                if (el == null)
                    throw new McpException(McpErrorCodes.NotFound, $"elementId {elementId} not found.", new JObject { ["kind"] = "NotFound" });

                Parameter p = ArgParse.ResolveParameterOnElement(el, paramName)
                              ?? throw new McpException(McpErrors.InvalidParams, $"parameter '{paramName}' not found on element {elementId}. Use get_element_data (AllParameters) to see available parameters.");
                RejectManagedOutput(p);

                // Parameters that drive panel logic route to the panel writer; everything else
                // writes the parameter directly.
                if (IsRoutedPanelParameter(doc, el, p, out string fieldKey))
                {
                    if (!HasPanelRoute(fieldKey)) throw ManagedInputRefusal(p);
                    // The panel writer needs a configured project.
                    DocumentTarget.EnsureDmConfigured(uidoc);
                    var scoped = new[] { new McpFieldEdit(elementId, new JObject { [fieldKey] = value }) };
                    JObject panelResult = PanelEdit.PanelEditService.SetMany(uidoc, scoped, "panel",
                        false, "compact", false);

                    var panels = panelResult["panels"] as JArray;
                    var row = panels?.FirstOrDefault() as JObject;
                    var err = row?["error"] as JObject;
                    if (err != null)
                        throw new McpException(McpErrorCodes.ServerError, $"Routing '{paramName}' through {McpServerHost.Tools.SetPanel} failed: {err["message"]}",
                            new JObject { ["kind"] = err["kind"]?.DeepClone() ?? "RoutedWriteFailed" });

                    return new JObject
                    {
                        ["elementId"] = elementId,
                        ["parameter"] = paramName,
                        ["routedTo"] = McpServerHost.Tools.SetPanel,
                        ["fieldKey"] = fieldKey,
                        ["applied"] = row?["applied"],
                        ["recalculateNeeded"] = false,
                    };
                }
                RejectOwnedOrReadOnly(doc, p);

                // One transaction inside a group, committed through the write scope.
                McpWriteScope scope = null;
                JToken after;
                using (scope = new McpWriteScope(uiapp))
                {
                    using (var group = new TransactionGroup(doc, "Set parameter (MCP)"))
                    {
                        group.Start();
                        try
                        {
                            using (var t = new Transaction(doc, "Set parameter (MCP)")) { t.Start(); after = SetTyped(p, value); scope.Commit(t, "Set parameter (MCP)"); }
                            group.Assimilate();
                        }
                        catch (McpException) { try { group.RollBack(); } catch { } throw; }
                        catch (Exception ex) { try { group.RollBack(); } catch { } throw new McpException(McpErrorCodes.ServerError, "Set parameter failed: " + ex.Message, new JObject { ["kind"] = "RevitApiFailed" }); }
                    }
                }
                var res = new JObject { ["elementId"] = elementId, ["parameter"] = p.Definition?.Name, ["storageType"] = p.StorageType.ToString(), ["value"] = after };
                AddUnitApplied(res, doc, p, value);
                scope.AttachWarnings(res);
                return res;
            });
        }

        /// <summary>
        /// The raw string a value is written from: a JSON float as its invariant round-trip text,
        /// any other token as its own text, and null as an empty string.
        /// </summary>
        internal static string ValueText(JToken tok)
            => tok == null || tok.Type == JTokenType.Null ? ""
               : tok.Type == JTokenType.Float ? ((double)tok).ToString("R", CultureInfo.InvariantCulture)
               : tok.ToString();

        // Output parameters computed by the product can't be set.
        private static void RejectManagedOutput(Parameter p)
        {
            if (ManagedParameters.IsManagedOutput(p))
                throw new McpException(McpErrorCodes.ParameterInvalidElementType, "'" + (p.Definition?.Name) +
                    "' is an output/display parameter computed by " + McpServerHost.Product +
                    " — it is derived from the model's inputs and can't be set directly. " + InputHint(),
                    new JObject { ["kind"] = "ManagedOutputParameter" });
        }

        // Product-owned stock parameters and read-only ones are refused before a transaction opens.
        private static void RejectOwnedOrReadOnly(Document doc, Parameter p)
        {
            if (ManagedParameters.TryGetNativeRule(p, out ManagedParameters.NativeParameterRule nativeRule))
                throw new McpException(McpErrorCodes.ParameterInvalidElementType, "'" + (p.Definition?.Name) +
                    "' is a stock Revit parameter whose value " + McpServerHost.Product + " owns — writing it here would not change the design. " +
                    ManagedParameters.GuidanceFor(nativeRule, doc),
                    new JObject { ["kind"] = "ProductOwnedParameter" });

            if (p.IsReadOnly)
            {
                string hint = RenameHint(p);
                throw new McpException(McpErrors.InvalidParams, "parameter '" + (p.Definition?.Name) + "' is read-only." + hint,
                    new JObject { ["kind"] = "ReadOnly" });
            }
        }

        // True for a managed panel field on a panel instance in a configured project.
        private static bool IsRoutedPanelParameter(Document doc, Element elem, Parameter p, out string fieldKey)
        {
            fieldKey = null;
            return DocumentTarget.IsDmProject(doc)
                   && ManagedParameters.TryGetSetPanelField(p, out fieldKey)
                   && elem is FamilyInstance fi && DistributionEquipment.IsPanel(fi);
        }

        // Every field the resolver returns has a route.
        private static bool HasPanelRoute(string fieldKey) => true;

        // Refusal for a raw write to a parameter that drives panel logic.
        private static McpException ManagedInputRefusal(Parameter p)
        {
            string host = McpServerHost.Product;
            return new McpException(McpErrorCodes.ParameterInvalidElementType,
                $"'{p.Definition?.Name}' drives {host} panel logic — setting it as a raw parameter would skip its {host} side effects. " + InputHint(),
                new JObject { ["kind"] = "ManagedInputParameter" });
        }

        // The batch form: the SAME parameter on several elements, or a value per element. Each
        // write is its own transaction inside one group around the whole batch; with
        // `stopOnError` the group rolls back at the first failure, otherwise it is assimilated
        // when anything was written.
        private static Task<JToken> ExecuteBatchAsync(JObject args, bool hasEdits)
        {
            string paramName = args.Value<string>("parameter");
            string value = null;
            bool stopOnError = args.Value<bool?>("stopOnError") ?? false;

            // Validate the whole request BEFORE the dispatcher is touched: a malformed batch must
            // fail as a parameter error, not after earlier writes already happened.
            var edits = new List<BatchEdit>();
            if (hasEdits)
            {
                JArray arr = args["edits"] as JArray
                    ?? throw new McpException(McpErrors.InvalidParams,
                        "edits must be an array of {elementId, parameter?, value}.");
                if (arr.Count == 0)
                    throw new McpException(McpErrors.InvalidParams, "edits must contain at least one {elementId, value}.");
                // With per-id values there is no single value left for the top level to mean.
                if (args["value"] != null && args["value"].Type != JTokenType.Undefined
                                          && args["value"].Type != JTokenType.Null)
                    throw new McpException(McpErrors.InvalidParams,
                        "`edits` carries a value per element, so it cannot be combined with a top-level value.");
                for (int i = 0; i < arr.Count; i++)
                {
                    var row = arr[i] as JObject
                        ?? throw new McpException(McpErrors.InvalidParams,
                            $"edits[{i}] must be an object {{elementId, parameter?, value}}.");
                    long? rowId = row.Value<long?>("elementId");
                    if (rowId == null) throw new McpException(McpErrors.InvalidParams, $"edits[{i}].elementId is required.");
                    string rowParam = row.Value<string>("parameter");
                    // Optional per row: otherwise the batch's own parameter applies to every entry.
                    if (string.IsNullOrWhiteSpace(rowParam)) rowParam = paramName;
                    if (string.IsNullOrWhiteSpace(rowParam))
                        throw new McpException(McpErrors.InvalidParams, $"edits[{i}].parameter is required (or pass a top-level `parameter` that every entry uses).");
                    if (row["value"] == null || row["value"].Type == JTokenType.Undefined)
                        throw new McpException(McpErrors.InvalidParams, $"edits[{i}].value is required.");
                    // The invariant text; see ValueText.
                    edits.Add(new BatchEdit { ElementId = rowId.Value, Parameter = rowParam, Value = ValueText(row["value"]) });
                }
            }
            else
            {
                var ids = ArgParse.RequireElementIds(args, "elementIds");
                if (string.IsNullOrWhiteSpace(paramName))
                    throw new McpException(McpErrors.InvalidParams, "parameter is required (a BuiltInParameter name, a shared-parameter GUID, or the parameter's display name).");
                JToken valueTok = args["value"];
                if (valueTok == null || valueTok.Type == JTokenType.Undefined)
                    throw new McpException(McpErrors.InvalidParams, "value is required.");
                value = ValueText(valueTok);
                // The same id twice would be a second write of the same parameter; each id once.
                foreach (long id in System.Linq.Enumerable.Distinct(ids))
                    edits.Add(new BatchEdit { ElementId = id, Parameter = paramName, Value = value });
            }

            return RevitDispatcher.RunAsync(uiapp =>
            {
                // The target document comes from the arguments, not only from the active tab.
                UIDocument uidoc = DocumentTarget.ResolveAny(uiapp, args);
                Document doc = uidoc.Document;

                var col = new McpEditCollection();
                bool anyFailed = false;

                // The same effective (element, parameter) twice carries two values for one
                // parameter, and the outcome would depend on edit order. Each pair once.
                if (hasEdits)
                {
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    foreach (BatchEdit chk in edits)
                    {
                        Element chkEl = doc.GetElement(chk.ElementId.MakeElementId());
                        Parameter chkP = chkEl == null ? null : ArgParse.ResolveParameterOnElement(chkEl, chk.Parameter);
                        if (chkP == null) continue;
                        if (!seen.Add(chk.ElementId + ":" + chkP.Id.GetIdValue()))
                            throw new McpException(McpErrors.InvalidParams,
                                $"edits lists parameter '{chkP.Definition?.Name ?? chk.Parameter}' of element {chk.ElementId} more than once. " +
                                "Nothing was written.",
                                new JObject { ["kind"] = "DuplicateEdit", ["elementId"] = chk.ElementId });
                    }
                }

                // One group around the whole batch, one transaction per write.
                using (var mcp = new McpWriteScope(uiapp))
                using (var group = new TransactionGroup(doc, "Set parameters (MCP)"))
                {
                    group.Start();
                    try
                    {
                        foreach (BatchEdit item in edits)
                        {
                            Element el = doc.GetElement(item.ElementId.MakeElementId());
                            if (el == null)
                            {
                                col.Reject("notFoundElementIds", item.ElementId);
                                anyFailed = true;
                                if (stopOnError) break; else continue;
                            }
                            col.ResolvedCount++;
                            var result = new JObject { ["elementId"] = item.ElementId, ["parameter"] = item.Parameter };

                            try
                            {
                                Parameter p = ArgParse.ResolveParameterOnElement(el, item.Parameter)
                                              ?? throw new McpException(McpErrors.InvalidParams, $"parameter '{item.Parameter}' not found on element {item.ElementId}. Use get_element_data (AllParameters) to see available parameters.",
                                                  new JObject { ["kind"] = "ParameterNotFound" });
                                result["parameter"] = p.Definition?.Name ?? item.Parameter;

                                RejectManagedOutput(p);
                                if (IsRoutedPanelParameter(doc, el, p, out string fieldKey))
                                {
                                    if (!HasPanelRoute(fieldKey)) throw ManagedInputRefusal(p);
                                    throw new McpException(McpErrorCodes.ParameterInvalidElementType,
                                        "'" + p.Definition?.Name + "' on a panel carries " + McpServerHost.Product + " side effects, which the list form does not run. " +
                                        "Set it with " + McpServerHost.Tools.SetPanel + " (it takes panelIds / edits), or with set_parameter and a single elementId.",
                                        new JObject { ["kind"] = "PanelParameterNotBatchable" });
                                }
                                RejectOwnedOrReadOnly(doc, p);

                                JToken after;
                                using (var t = new Transaction(doc, "Set parameter (MCP)")) { t.Start(); after = SetTyped(p, item.Value); mcp.Commit(t, "Set parameter (MCP)"); }

                                result["storageType"] = p.StorageType.ToString();
                                result["value"] = after;
                                AddUnitApplied(result, doc, p, item.Value);
                                col.Succeeded(result);
                            }
                            catch (McpException ex)
                            {
                                col.Failed(result, ex.Message, ex.ErrorData);
                                anyFailed = true;
                                if (stopOnError) break;
                            }
                            catch (Exception ex)
                            {
                                col.Failed(result, "Set parameter failed: " + ex.Message, new JObject { ["kind"] = "RevitApiFailed" });
                                anyFailed = true;
                                if (stopOnError) break;
                            }
                        }
                        int written = col.ResolvedCount - col.FailedCount;
                        if (stopOnError && anyFailed) { group.RollBack(); col.MarkAllRolledBack(); }
                        else if (written > 0) group.Assimilate(); else group.RollBack();
                    }
                    catch { try { if (group.HasStarted() && !group.HasEnded()) group.RollBack(); } catch { } throw; }
                    var reply = col.ToJson("elements", new JObject { ["stopOnError"] = stopOnError });
                    if (col.RolledBack)
                        reply["note"] = "stopOnError rolled the whole call back on the first failure: nothing was changed, including the elements whose rows show a value.";
                    mcp.AttachWarnings(reply);
                    return reply;
                }
            });
        }

        // Stamps a measurable write with the unit it was interpreted in.
        internal static void AddUnitApplied(JObject result, Document doc, Parameter p, string value)
        {
            if (p != null) AddUnitApplied(result, doc, p.Definition, p.StorageType, value);
        }

        // The family-parameter form.
        internal static void AddUnitApplied(JObject result, Document doc, FamilyParameter fp, string value)
        {
            if (fp != null) AddUnitApplied(result, doc, fp.Definition, fp.StorageType, value);
        }

        // The symbol for a unit: the one this document displays for the spec, else a lettered
        // valid symbol, else a fractional one, else the unit's label.
        internal static string UnitSymbol(Document doc, ForgeTypeId spec, ForgeTypeId unit)
        {
            if (unit == null || unit.Empty()) return null;
            // The symbol THIS DOCUMENT displays for the unit (FormatOptions of the spec).
            try
            {
                FormatOptions fo = doc?.GetUnits().GetFormatOptions(spec);
                ForgeTypeId sym = fo != null && unit.Equals(fo.GetUnitTypeId()) ? fo.GetSymbolTypeId() : null;
                if (sym != null && !sym.Empty())
                {
                    string s = LabelUtils.GetLabelForSymbol(sym);
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            }
            catch { }
            // Prefer a textual symbol, fall back to a fractional one only when nothing else exists.
            string fractional = null;
            try
            {
                foreach (ForgeTypeId sym in FormatOptions.GetValidSymbols(unit))
                {
                    if (sym == null || sym.Empty()) continue;
                    string s2 = LabelUtils.GetLabelForSymbol(sym);
                    if (string.IsNullOrEmpty(s2)) continue;
                    if (s2.Any(char.IsLetter)) return s2;
                    fractional = fractional ?? s2;
                }
            }
            catch { }
            if (fractional != null) return fractional;
            try { return LabelUtils.GetLabelForUnit(unit); } catch { return null; }
        }

        private static void AddUnitApplied(JObject result, Document doc, Definition def, StorageType storage, string value)
        {
            try
            {
                if (storage != StorageType.Double) return; // measurable writes are the double ones
                ForgeTypeId spec = def?.GetDataType();
                if (spec == null || spec.Empty() || !UnitUtils.IsMeasurableSpec(spec)) return;
                // A bare number is stamped with the document's unit symbol; anything else as written.
                bool known;
                double knownValue;
                known = McpUnits.TryParseBareNumber((value ?? "").Trim(), out knownValue);
                result["unitApplied"] = known ? McpUnits.For(doc, spec)?.Symbol : "as written";
            }
            catch { }
        }

        // ---- shared hints ----------------------------------------------

        // Where a refused change belongs.
        internal static string InputHint()
        {
            return "Change the underlying value with " + McpServerHost.Tools.SetPanel +
                " (" + McpServerHost.Tools.DescribePanel + " shows the fields), then recalculate.";
        }

        private static string RenameHint(Parameter p)
        {
            // The common trap: "Type Name" and "Family Name" are read-only. Both have a real
            // setter — steer to it instead of leaving a dead end.
            var builtIn = BuiltInParameter.INVALID;
            try { if (p.Definition is InternalDefinition id) builtIn = id.BuiltInParameter; } catch { }
            if (builtIn == BuiltInParameter.ALL_MODEL_TYPE_NAME || builtIn == BuiltInParameter.SYMBOL_NAME_PARAM)
                return " To rename the type, use rename_type (pass the TYPE's id) — placed instances follow it.";
            if (builtIn == BuiltInParameter.ALL_MODEL_FAMILY_NAME || builtIn == BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM)
                return " To rename the family, use " + McpServerHost.Tools.ManageFamilies + " op rename.";
            return "";
        }

        // A name resolves to a type's id only when exactly one of the element's valid types
        // carries it — never a guess.
        private static bool TryResolveTypeIdByName(Parameter p, string name, out ElementId id)
        {
            id = ElementId.InvalidElementId;
            if (string.IsNullOrWhiteSpace(name)) return false;
            Element el = p?.Element;
            Document doc = el?.Document;
            if (doc == null) return false;
            string want = name.Trim();
            var hits = new List<ElementId>();
            try
            {
                foreach (ElementId tid in el.GetValidTypes())
                {
                    if (!(doc.GetElement(tid) is ElementType et)) continue;
                    string tn = et.Name ?? "";
                    string label = et.FamilyName + ": " + tn;
                    if (tn.Equals(want, StringComparison.OrdinalIgnoreCase) ||
                        label.Equals(want, StringComparison.OrdinalIgnoreCase))
                        hits.Add(tid);
                }
            }
            catch { return false; }
            if (hits.Count != 1) return false;
            id = hits[0];
            return true;
        }

        // Whether the id is one of the element's valid types.
        private static bool IsValidTypeId(Parameter p, ElementId id)
        {
            if (id == null) return false;
            try
            {
                ICollection<ElementId> valid = p?.Element?.GetValidTypes();
                return valid != null && valid.Contains(id);
            }
            catch { return false; }
        }

        // ---- value conversion (single source of truth; handles unit-aware double writes) ----

        internal static JToken SetTyped(Parameter p, string value)
        {
            switch (p.StorageType)
            {
                case StorageType.String: p.Set(value); break;
                case StorageType.Integer:
                    if (!ArgParse.TryParseInteger(value, out int iv))
                        throw new McpException(McpErrors.InvalidParams, "'" + value + "' is not an integer for parameter '" + p.Definition?.Name + "'. Yes/No parameters also accept true/false.");
                    p.Set(iv); break;
                case StorageType.Double: p.Set(ParseDouble(p.Element?.Document, p.Definition, value, p.Definition?.Name)); break;
                case StorageType.ElementId:
                {
                    bool isNum = long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long idv);
                    ElementId numericId = isNum ? idv.MakeElementId() : ElementId.InvalidElementId;
                    // A number that is no valid type may still be the name of one.
                    if (isNum && !IsValidTypeId(p, numericId) && TryResolveTypeIdByName(p, value, out ElementId idByName)) p.Set(idByName);
                    else if (isNum) p.Set(numericId);
                    else if (TryResolveTypeIdByName(p, value, out ElementId idFromName)) p.Set(idFromName);
                    else throw new McpException(McpErrors.InvalidParams, "'" + value + "' is not an ElementId for parameter '" + p.Definition?.Name + "', and no valid type of this element has that name. Pass a numeric ElementId, or the exact type name (list_family_symbols shows both).");
                    break;
                }
                default: throw new McpException(McpErrors.InvalidParams, "parameter '" + p.Definition?.Name + "' has no settable storage type.");
            }
            p.Element?.Document?.Regenerate();
            return ReadValue(p);
        }

        // Measurable specs go through the unit parser; other doubles parse as invariant numbers.
        internal static double ParseDouble(Document doc, Definition def, string value, string what)
        {
            ForgeTypeId spec = null;
            try { spec = def?.GetDataType(); } catch { }
            bool measurable = false;
            try { measurable = spec != null && !spec.Empty() && UnitUtils.IsMeasurableSpec(spec); } catch { }

            if (measurable)
            {
                return McpUnits.ParseQuantity(doc, spec, value, "'" + what + "'", out _);
            }

            if (double.TryParse((value ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double inv)) return inv;
            throw new McpException(McpErrors.InvalidParams, "'" + value + "' is not a number for '" + what + "'.");
        }

        // Best-effort typed read after a Set (exhaustive enough for params we touch).
        private static JToken ReadValue(Parameter p)
        {
            switch (p.StorageType)
            {
                case StorageType.String: return p.AsString();
                case StorageType.Integer: return ProjectSettingsShared.IsYesNo(p.Definition) ? p.AsInteger() != 0 : (JToken)p.AsInteger();
                case StorageType.Double: return McpUnits.ParamValue(p) ?? new JValue(p.AsDouble());
                case StorageType.ElementId: return p.AsElementId().GetIdValue();
                default: return null;
            }
        }
    }
}
