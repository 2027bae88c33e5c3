/*
 * Writes a family parameter in a Revit family document, either its formula or its value for one,
 * several or all family types. ExecuteAsync checks and normalises the JSON arguments first. It
 * then builds the list of (type name, value text) pairs and hands the rest to
 * RevitDispatcher.RunAsync, where the document and parameter are resolved. Formula writes go
 * through SetFormula. Value writes loop over the target types inside one transaction in a
 * transaction group: each pass switches FamilyManager.CurrentType, writes with SetTyped,
 * regenerates, reads the value back and checks it with VerifyLanded and Matches. The original
 * current type is restored afterwards, and any failure rolls the group back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    // The family-editor counterpart to set_parameter. Params:
    //   {documentTitle?, parameter, value?, familyType?, familyTypes?, applyToAllTypes?, formula?, edits?}
    //
    // Family parameters are driven by FamilyManager, not by DB.Parameter.Set. Every write
    // goes through the document's undo history (McpWriteScope + TransactionGroup).
    internal static class SetFamilyParameterTool
    {
        /// <summary>
        /// The method is not async, so every argument error thrown before the dispatch below
        /// propagates synchronously to the caller instead of faulting the returned task.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            string paramName = args.Value<string>("parameter");
            if (string.IsNullOrWhiteSpace(paramName))
                throw new McpException(McpErrorCodes.InvalidParams, "parameter is required.");

            // A key that is present counts even when it holds JSON null; only a missing key or an
            // Undefined token counts as absent.
            bool hasValue = args["value"] != null && args["value"].Type != JTokenType.Undefined;
            bool hasFormula = args["formula"] != null && args["formula"].Type != JTokenType.Undefined;
            // The cast gives null for a non-array, so a string or object here reads as absent
            // until the checks below turn a present, non-null, non-array token into an error.
            JArray edits = args["edits"] as JArray;
            bool hasEdits = edits != null;
            JArray typesArg = args["familyTypes"] as JArray;
            bool hasTypes = typesArg != null;
            if (args["edits"] != null && args["edits"].Type != JTokenType.Null && !hasEdits)
                throw new McpException(McpErrorCodes.InvalidParams, "edits must be an array of {familyType, value}.");
            // An explicit null for familyTypes or edits is accepted and treated as absent.
            if (args["familyTypes"] != null && args["familyTypes"].Type != JTokenType.Null && !hasTypes)
                throw new McpException(McpErrorCodes.InvalidParams, "familyTypes must be an array of family type names.");

            // A null value or formula beside edits, a null formula beside a value or
            // familyTypes, and a null value beside a formula all read as absent.
            bool valueRepresented = hasValue && args["value"].Type == JTokenType.Null;
            // These two flags are true only when the key was sent as explicit JSON null, which is
            // what the normalisation below keys on.
            bool formulaRepresented = hasFormula && args["formula"].Type == JTokenType.Null;
            // Example: {edits:[...], value:null, formula:null} drops both, so the edits-only
            // conflict check below does not fire.
            if (hasEdits)
            {
                if (valueRepresented) hasValue = false;
                if (formulaRepresented) hasFormula = false;
            }
            else if (formulaRepresented && (hasValue && !valueRepresented || hasTypes))
            {
                // Example: {value:"10", formula:null} drops the formula, so it becomes a plain
                // value write instead of the value-or-formula error; {value:null, formula:"a+b"}
                // instead drops the value; {familyTypes:[...], formula:null} drops the formula and
                // then fails the next check for lack of a value.
                hasFormula = false;
            }
            else if (valueRepresented && hasFormula && !formulaRepresented) hasValue = false;
            // edits[] value-per-type IS the type selector; mixing it with another
            // selector can only be a mistake, so it gets an error, never a silent winner.
            if (hasEdits && (hasValue || hasFormula || hasTypes))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "`edits` carries a value per family type, so it cannot be combined with value, formula or familyTypes.");
            // familyTypes alone is not enough, because it only selects types and still needs a
            // value. formula:null alone passes here and becomes a request to clear the formula.
            if (!hasValue && !hasFormula && !hasEdits)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Provide `value` (the parameter's value: a number in the unit reads report it in, or a value with its unit), "
                    + "`edits` (a value per family type: [{familyType, value}]) or `formula` (the expression that drives it; pass "
                    + "null to clear an existing formula). A parameter driven by a formula rejects a value write — clear the "
                    + "formula first.");
            // Both-present also catches {value:null, formula:null} without edits, because neither
            // normalising branch fires for that pair.
            if (hasValue && hasFormula)
            {
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Provide `value` OR `formula`, not both: a formula-driven parameter computes its value, so setting both is "
                    + "contradictory. Clear the formula (formula:null) in one call, then set the value.");
            }

            // The value stays as text here; SetTyped parses it per storage type once the parameter
            // is known.
            string value = hasValue ? SetParameterTool.ValueText(args["value"]) : null;
            JToken formulaToken = args["formula"];
            // A null formula after this point means clear; SetFormula also treats blank text that
            // way.
            string formula = !hasFormula ? null
                             : formulaToken.Type == JTokenType.Null ? null
                             : formulaToken.Value<string>();
            // Only a literal true selects every type; false, null or a missing key all mean a
            // single-type write.
            bool allTypes = args.Value<bool?>("applyToAllTypes") == true;
            // Only the presence of familyType is checked here; the name is resolved against the
            // document later by TargetType.
            bool namesOneType = args["familyType"] != null && args["familyType"].Type != JTokenType.Null;
            // This covers the list selectors only. familyType beside applyToAllTypes is refused on
            // Revit's thread in the all-types path.
            if ((hasEdits || hasTypes) && (allTypes || namesOneType))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Name the family types ONE way: familyType (one), familyTypes (several, same value), edits (a value per type) "
                    + "or applyToAllTypes.");
            // applyToAllTypes beside a formula is refused later, once the document and parameter
            // have been resolved.
            if (hasFormula && hasTypes)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "familyTypes does not apply to `formula`: a formula belongs to the PARAMETER and governs every type.");

            // The intended write, decided BEFORE the wait for Revit's thread: wrong names
            // must fail cheaply, and the pairing is what Revit will be handed.
            var wanted = new List<KeyValuePair<string, string>>();
            // wanted is filled only for edits or familyTypes. It stays empty for single-type and
            // all-types writes, and the Revit-side code uses that to tell the modes apart.
            if (hasEdits)
            {
                // Without this check an empty edits array would leave wanted empty and fall
                // through to the single-type path.
                if (edits.Count == 0)
                    throw new McpException(McpErrorCodes.InvalidParams, "edits must contain at least one {familyType, value}.");
                for (int i = 0; i < edits.Count; i++)
                {
                    // Each bad entry is reported by its index, e.g. a bare string at position 2
                    // gives edits[2].
                    JObject edit = edits[i] as JObject
                                   ?? throw new McpException(McpErrorCodes.InvalidParams, $"edits[{i}] must be an object {{familyType, value}}.");
                    string typeName = edit.Value<string>("familyType");
                    if (string.IsNullOrWhiteSpace(typeName))
                        throw new McpException(McpErrorCodes.InvalidParams, $"edits[{i}].familyType is required.");
                    // An explicit null value inside an entry is accepted; only a missing or
                    // Undefined value is refused.
                    if (edit["value"] == null || edit["value"].Type == JTokenType.Undefined)
                        throw new McpException(McpErrorCodes.InvalidParams, $"edits[{i}].value is required.");
                    // wanted keeps the order of the edits array, and the index pairing on Revit's
                    // thread relies on that order.
                    wanted.Add(new KeyValuePair<string, string>(typeName, SetParameterTool.ValueText(edit["value"])));
                }
            }
            else if (hasTypes)
            {
                // Every listed type receives the same value text.
                foreach (string typeName in FamilyManagerCommon.TypeNamesArg(typesArg))
                    wanted.Add(new KeyValuePair<string, string>(typeName, value));
            }

            // Everything inside this lambda uses the Revit API. Type names collected above are
            // only checked against the document here.
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document famDoc = FamilyManagerCommon.Resolve(uiapp, args);
                FamilyManagerCommon.RequireWritable(famDoc);
                FamilyManager fm = famDoc.FamilyManager;
                FamilyParameter fp = FamilyManagerCommon.RequireParameter(famDoc, paramName);
                // label falls back to the requested name when DefName gives null, and every
                // message below uses it.
                string label = FamilyManagerCommon.DefName(fp) ?? paramName;

                // A stock Revit parameter whose value the product owns cannot be written here.
                if (ManagedParameters.TryGetNativeRule(fp, out var nativeRule))
                {
                    // The kind field in the error data lets a caller tell this refusal apart from
                    // a read-only or formula conflict.
                    throw new McpException(McpErrorCodes.ParameterInvalidElementType,
                        "'" + label + "' is a stock Revit parameter whose value " + McpServerHost.Product + " owns — writing it here "
                        + "would not change the family. " + ManagedParameters.FamilyGuidanceFor(nativeRule, famDoc),
                        new JObject { ["kind"] = "ProductOwnedParameter" });
                }

                // ---- formula branch ---------------------------------------------------
                if (hasFormula)
                {
                    // This check sits after document and parameter resolution, so a wrong document
                    // or parameter name is reported before this combination.
                    if (allTypes)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            "applyToAllTypes does not apply to `formula`: a formula belongs to the PARAMETER, not to one family "
                            + "type, so setting it already governs every type. Drop applyToAllTypes.");
                    // If reading CanAssignFormula throws, it defaults to true and the write is
                    // still attempted; any refusal from Revit then surfaces in SetFormula as
                    // FormulaInvalid or RevitApiFailed.
                    bool canAssignFormula = true;
                    try { canAssignFormula = fp.CanAssignFormula; } catch { }
                    if (!canAssignFormula && formula != null)
                        // Clearing (formula == null) stays allowed.
                        throw new McpException(McpErrorCodes.StateConflict,
                            "'" + label + "' cannot be driven by a formula (Revit reports CanAssignFormula=false — reporting "
                            + "parameters, shared parameters bound as instance-reporting, and some built-ins are excluded).",
                            new JObject { ["kind"] = "FormulaNotAssignable" });
                    // The formula branch ends here, so the read-only and existing-formula checks
                    // below apply only to value writes.
                    return SetFormula(uiapp, famDoc, fp, label, formula);
                }

                // ---- value branch ------------------------------------------------------
                if (fp.IsReadOnly)
                    throw new McpException(McpErrorCodes.InvalidParams, "Family parameter '" + label + "' is read-only.",
                        new JObject { ["kind"] = "ReadOnly" });
                // A formula-driven parameter ignores a direct set, so a value write to one
                // is refused; the formula has to be cleared first.
                string existingFormula = FamilyManagerCommon.FormulaOf(fp);
                // A non-null result from FormulaOf is treated as an existing formula, and the
                // error data returns that formula text to the caller.
                if (existingFormula != null)
                    throw new McpException(McpErrorCodes.StateConflict,
                        "'" + label + "' is driven by the formula \"" + existingFormula + "\", so its value cannot be set "
                        + "directly (Revit ignores the write silently rather than refusing it). Clear the formula first — "
                        + "edit_family op set_parameter with formula:null — then set the value.",
                        new JObject { ["kind"] = "DeterminedByFormula", ["formula"] = existingFormula });

                // Every (type, value) pair is built before any transaction starts, so a bad
                // selector fails without touching the document.
                var assignments = new List<KeyValuePair<FamilyType, string>>();
                if (wanted.Count > 0)
                {
                    // Resolve every name before anything mutates, so a typo is an error.
                    List<FamilyType> resolved = FamilyManagerCommon.RequireDistinctTypes(
                        famDoc, wanted.Select(w => w.Key), hasEdits ? "edits" : "familyTypes");
                    // Pairs by index. Example: edits [{A,"10"},{B,"20"}] gives (A,"10") and
                    // (B,"20"), which holds only if resolved keeps the order of wanted.
                    for (int i = 0; i < resolved.Count; i++)
                        assignments.Add(new KeyValuePair<FamilyType, string>(resolved[i], wanted[i].Value));
                }
                else if (allTypes)
                {
                    // The argument check before dispatch covered familyType only beside edits or
                    // familyTypes; this closes the same conflict for applyToAllTypes.
                    if (namesOneType)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            "familyType and applyToAllTypes:true contradict each other — one names a single type, the other writes every "
                            + "type. Pass one or the other.");
                    // Every type in TypeList gets the same value text; a family with no types
                    // leaves the list empty, and the check below refuses that.
                    foreach (FamilyType ft in FamilyManagerCommon.TypeList(famDoc))
                        assignments.Add(new KeyValuePair<FamilyType, string>(ft, value));
                }
                else
                {
                    // The single-type path always adds exactly one pair.
                    assignments.Add(new KeyValuePair<FamilyType, string>(FamilyManagerCommon.TargetType(famDoc, args, "familyType"), value));
                }
                if (assignments.Count == 0)
                    throw new McpException(McpErrorCodes.StateConflict,
                        "'" + famDoc.Title + "' has no family types to set a value on. Add one with edit_family op create_type.",
                        new JObject { ["kind"] = "NoFamilyTypes" });

                // The scope commits the inner transaction and attaches collected warnings to the
                // result; the group wraps that transaction so it can be assimilated or rolled
                // back.
                using (var scope = new McpWriteScope(uiapp, 1))
                using (var group = new TransactionGroup(famDoc, "Set family parameter (MCP)"))
                {
                    // TransactionGroup.Assimilate merges the group into a single undo entry, so
                    // the whole set undoes in one step.
                    group.Start();
                    try
                    {
                        var applied = new JArray();

                        // One transaction, so a multi-type set is all-or-nothing.
                        using (var tx = new Transaction(famDoc, "Set family parameter (MCP)"))
                        {
                            tx.Start();
                            // The current type is recorded before the loop starts switching
                            // CurrentType, so it can be put back afterwards.
                            string originalType = FamilyManagerCommon.CurrentTypeName(famDoc);
                            try
                            {
                                foreach (KeyValuePair<FamilyType, string> assignment in assignments)
                                {
                                    FamilyType ftype = assignment.Key;
                                    string text = assignment.Value;
                                    // FamilyManager.Set writes to the current type, so CurrentType
                                    // must be switched before both the before-snapshot and the
                                    // write.
                                    fm.CurrentType = ftype;
                                    // This snapshot is this type's own value, and VerifyLanded
                                    // compares against it to spot an ignored write.
                                    JObject before = FamilyManagerCommon.ValueJson(famDoc, fp, ftype);
                                    JObject entry;
                                    try
                                    {
                                        SetTyped(famDoc, fm, fp, label, text);
                                        // Regenerate THIS type before reading it back.
                                        famDoc.Regenerate();
                                        // The value is read after Regenerate, so it reflects this
                                        // type's rebuilt state.
                                        entry = FamilyManagerCommon.ValueJson(famDoc, fp, ftype);
                                        entry["familyType"] = FamilyManagerCommon.NameOf(ftype);
                                        // With a shared value, requested and unit go once on the
                                        // top-level result instead of on each entry.
                                        if (hasEdits)
                                        {
                                            // Each entry carries its own requested value and unit.
                                            entry["requested"] = text;
                                            SetParameterTool.AddUnitApplied(entry, famDoc, fp, text);
                                        }
                                        // VerifyLanded runs inside this try, so a silently ignored
                                        // write in a bulk set is also reported with the type's
                                        // name.
                                        VerifyLanded(famDoc, fp, label, text, before, entry);
                                    }
                                    catch (McpException ex) when (assignments.Count > 1)
                                    {
                                        // A bulk set must name the type that failed.
                                        var named = (ex.ErrorData as JObject)?.DeepClone() as JObject ?? new JObject();
                                        // The original error data is cloned and keeps its fields,
                                        // with familyType added; a single-type write skips these
                                        // filters and its exception reaches the outer handlers
                                        // unchanged.
                                        named["familyType"] = FamilyManagerCommon.NameOf(ftype);
                                        throw new McpException(ex.Code,
                                            "Family type '" + FamilyManagerCommon.NameOf(ftype) + "': " + ex.Message + " Nothing was written to any type.",
                                            named);
                                    }
                                    catch (Exception ex) when (assignments.Count > 1)
                                    {
                                        // Non-MCP failures in a bulk set are wrapped with kind
                                        // RevitApiFailed and the failing type's name.
                                        throw new McpException(McpErrorCodes.ServerError,
                                            "Family type '" + FamilyManagerCommon.NameOf(ftype) + "': setting '" + label + "' failed: " + ex.Message
                                            + " Nothing was written to any type.",
                                            new JObject { ["kind"] = "RevitApiFailed", ["familyType"] = FamilyManagerCommon.NameOf(ftype) });
                                    }
                                    // An entry is added only after its write and check succeed;
                                    // any throw skips it and abandons the whole transaction.
                                    applied.Add(entry);
                                }
                            }
                            finally
                            {
                                // The restore runs inside the transaction, even when a write
                                // threw, so the family is not left on whichever type was written
                                // last.
                                FamilyManagerCommon.RestoreCurrentType(famDoc, originalType);
                            }
                            // The commit goes through the scope only after every type has been
                            // written and verified.
                            scope.Commit(tx, "Set family parameter (MCP)");
                        }
                        // Assimilate runs only after a successful commit; an error anywhere above
                        // skips it and reaches the rollback handlers.
                        group.Assimilate();

                        JObject result = FamilyManagerCommon.Header(famDoc);
                        result["parameter"] = label;
                        result["storageType"] = fp.StorageType.ToString();
                        // The top-level request names the value ONLY when one value went to
                        // every type — with edits each entry carries its own `requested`.
                        if (!hasEdits) result["requested"] = value;
                        // On success this count equals the number of assignments, because every
                        // failure throws before it is reached.
                        result["appliedToTypeCount"] = applied.Count;
                        result["applied"] = applied;
                        // The unit note is computed from the single shared value text; with edits
                        // it was already added per entry.
                        if (!hasEdits) SetParameterTool.AddUnitApplied(result, famDoc, fp, value);
                        scope.AttachWarnings(result);
                        return result;
                    }
                    catch (McpException) { try { group.RollBack(); } catch { } throw; }
                    catch (Exception ex)
                    {
                        // Rollback errors are swallowed so the caller sees the original failure,
                        // not a secondary one.
                        try { group.RollBack(); } catch { }
                        // Any non-MCP exception is wrapped with kind RevitApiFailed and the
                        // parameter's label.
                        throw new McpException(McpErrorCodes.ServerError,
                            "Setting '" + label + "' failed: " + ex.Message, new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }
            });
        }

        // The parameter's formula, or "" when it has none or it cannot be read.
        private static string SafeFormula(FamilyParameter fp)
        {
            // Used only for the formula reported after SetFormula, so a cleared formula reports ""
            // instead of null.
            try { return fp.Formula ?? ""; } catch { return ""; }
        }

        // Refuses a write that Revit accepted but that left the value unchanged.
        private static void VerifyLanded(Document famDoc, FamilyParameter fp, string label, string requested,
            JObject before, JObject after)
        {
            JToken actual = after["value"];
            // An entry without a value field skips the check entirely.
            if (actual == null) return;                          // no reading to compare
            // Example: requested "10" on a double parameter that reads back 10.0 matches and
            // returns here.
            if (Matches(famDoc, fp, requested, actual)) return;
            // Mismatch: only report an ignored write when the value NEVER moved.
            if (!JToken.DeepEquals(before["value"], actual)) return;
            // Reached only on a mismatch where the value did not move. Example: before 10,
            // requested "20", after 10 throws WriteIgnored; before 10, after 15 returns quietly,
            // because the value did move.
            throw new McpException(McpErrorCodes.ServerError,
                $"Revit accepted the write to '{label}' but its value did not change (still {actual}). The write was "
                + "silently ignored rather than refused, so nothing was applied. A formula on the parameter is the usual "
                + "cause — check `formula` from get_family_parameter; a reporting parameter or one driven by geometry "
                + "behaves the same way.",
                new JObject { ["kind"] = "WriteIgnored", ["parameter"] = label, ["requested"] = requested,
                              ["unchangedValue"] = actual.DeepClone() });
        }

        // Numeric-tolerant compare: doubles match within a relative tolerance or half the
        // parameter's displayed last decimal, whichever is larger; a value that cannot be
        // read as a number here passes.
        private static bool Matches(Document famDoc, FamilyParameter fp, string requested, JToken actual)
        {
            // A null request compares as an empty string.
            string req = (requested ?? "").Trim();
            try
            {
                switch (fp.StorageType)
                {
                    case StorageType.Double:
                        // Text that an invariant-culture TryParse cannot read passes, because no
                        // numeric comparison is possible.
                        if (!double.TryParse(req, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out double want))
                            return true;
                        double got = actual.Value<double>();
                        // The tolerance floor is 1e-6 and it scales with the size: want 2000 gives
                        // 0.002, while want 0.5 stays at 1e-6.
                        double tol = Math.Max(1e-6, Math.Abs(want) * 1e-6);
                        // The parameter's displayed resolution widens the tolerance.
                        try
                        {
                            McpUnits.ReportUnit unit = McpUnits.For(famDoc, fp.Definition?.GetDataType());
                            // Example: Decimals 2 gives 0.5 × 0.01 = 0.005, so want 1.234 against
                            // got 1.23 (difference 0.004) still matches.
                            if (unit != null) tol = Math.Max(tol, 0.5 * Math.Pow(10, -unit.Decimals) + 1e-12);
                        }
                        catch { }
                        return Math.Abs(got - want) <= tol;
                    case StorageType.Integer:
                        int wanted;
                        // These true/yes/false/no spellings mirror SetTyped, so a Yes/No write set
                        // with "yes" compares against 1.
                        if (req.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                            req.Equals("yes", StringComparison.OrdinalIgnoreCase)) wanted = 1;
                        else if (req.Equals("false", StringComparison.OrdinalIgnoreCase) ||
                                 req.Equals("no", StringComparison.OrdinalIgnoreCase)) wanted = 0;
                        else if (!int.TryParse(req, System.Globalization.NumberStyles.Integer,
                                     System.Globalization.CultureInfo.InvariantCulture, out wanted))
                            return true;
                        return actual.Value<int>() == wanted;
                    case StorageType.String:
                        // The comparison is exact and case-sensitive against the trimmed request.
                        return string.Equals(actual.Value<string>() ?? "", req, StringComparison.Ordinal);
                    default:
                        // ElementId and other storage types are not compared and always pass.
                        return true;
                }
            }
            catch { return true; }
        }

        // ---- mutations ----
        private static JObject SetFormula(UIApplication uiapp, Document famDoc, FamilyParameter fp, string label, string formula)
        {
            JObject result;
            // A formula write gets its own scope and transaction group, so it also appears as a
            // single undo entry.
            using (var scope = new McpWriteScope(uiapp, 1))
            using (var group = new TransactionGroup(famDoc, "Set family parameter formula (MCP)"))
            {
                group.Start();
                try
                {
                    using (var tx = new Transaction(famDoc, "Set family parameter formula (MCP)"))
                    {
                        tx.Start();
                        // An empty string clears the formula, same as null.
                        famDoc.FamilyManager.SetFormula(fp, string.IsNullOrWhiteSpace(formula) ? null : formula);
                        // Regenerate before committing, so an edit that will not build fails
                        // here rather than leaving a broken family behind.
                        famDoc.Regenerate();
                        // The commit is reached only after Regenerate has succeeded.
                        scope.Commit(tx, "Set family parameter formula (MCP)");
                    }
                    // An exception before this point skips it and goes to the rollback handlers
                    // below.
                    group.Assimilate();
                }
                catch (McpException) { try { group.RollBack(); } catch { } throw; }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
                {
                    // Formula refusals are deterministic and caller-fixable.
                    try { group.RollBack(); } catch { }
                    // Revit's InvalidOperationException is mapped to InvalidParams with kind
                    // FormulaInvalid; any other exception becomes ServerError.
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "Revit rejected the formula for '" + label + "': " + ex.Message
                        + " (a formula must be valid for the parameter's type, reference only parameters of this family, and must not form a cycle).",
                        new JObject { ["kind"] = "FormulaInvalid" });
                }
                catch (Exception ex)
                {
                    try { group.RollBack(); } catch { }
                    throw new McpException(McpErrorCodes.ServerError,
                        "Setting the formula for '" + label + "' failed: " + ex.Message, new JObject { ["kind"] = "RevitApiFailed" });
                }

                // The result is built after the group is assimilated, so it reads the committed,
                // regenerated state.
                result = FamilyManagerCommon.Header(famDoc);
                result["parameter"] = label;
                // SafeFormula reads the formula back from Revit rather than echoing the request.
                result["formula"] = SafeFormula(fp);
                // formulaCleared is true for null and for blank text, matching how SetFormula
                // passed null to Revit.
                result["formulaCleared"] = string.IsNullOrWhiteSpace(formula);

                // Report the value of every family type, not just the current one.
                var perType = new JArray();
                // ValueJson takes each type directly, so CurrentType does not need to change while
                // reading the per-type values.
                foreach (FamilyType ft in FamilyManagerCommon.TypeList(famDoc))
                {
                    JObject entry = FamilyManagerCommon.ValueJson(famDoc, fp, ft);
                    entry["familyType"] = FamilyManagerCommon.NameOf(ft);
                    perType.Add(entry);
                }
                result["valuesByType"] = perType;
                scope.AttachWarnings(result);
            }
            return result;
        }

        /// <summary>
        /// Writes value text to the parameter on the current family type, parsing it according to
        /// the parameter's storage type; the caller must set CurrentType first. Example: "Yes" on
        /// an Integer parameter writes 1, and "abc" throws ParameterValueInvalid.
        /// </summary>
        private static void SetTyped(Document famDoc, FamilyManager fm, FamilyParameter fp, string label, string value)
        {
            switch (fp.StorageType)
            {
                case StorageType.String:
                    // A null value is written as an empty string.
                    fm.Set(fp, value ?? "");
                    break;
                case StorageType.Integer:
                    // Trimming is applied only to integer parsing; string writes keep the text as
                    // given.
                    string t = (value ?? "").Trim();
                    if (t.Equals("true", StringComparison.OrdinalIgnoreCase) || t.Equals("yes", StringComparison.OrdinalIgnoreCase))
                        fm.Set(fp, 1);
                    else if (t.Equals("false", StringComparison.OrdinalIgnoreCase) || t.Equals("no", StringComparison.OrdinalIgnoreCase))
                        fm.Set(fp, 0);
                    else if (int.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int i))
                        fm.Set(fp, i);
                    else
                        throw new McpException(McpErrorCodes.InvalidParams,
                            "'" + value + "' is not an integer for '" + label + "'. Yes/No parameters also accept true/false.",
                            new JObject { ["kind"] = "ParameterValueInvalid" });
                    break;
                case StorageType.Double:
                    double d;
                    // Unit handling for doubles is delegated to SetParameterTool.ParseDouble with
                    // the parameter's definition.
                    try { d = SetParameterTool.ParseDouble(famDoc, fp.Definition, value, label); }
                    catch (McpException ex)
                    {
                        // The error is rethrown with kind ParameterValueInvalid and a pointer to
                        // get_family_parameter, replacing the original error data.
                        throw new McpException(McpErrorCodes.InvalidParams, ex.Message
                            + " get_family_parameter reports the unit each value is read and written in.",
                            new JObject { ["kind"] = "ParameterValueInvalid" });
                    }
                    fm.Set(fp, d);
                    break;
                case StorageType.ElementId:
                    // Turning the text into an element id is delegated to
                    // FamilyManagerCommon.ResolveElementIdValue.
                    fm.Set(fp, FamilyManagerCommon.ResolveElementIdValue(famDoc, fp, value));
                    break;
                default:
                    // Any storage type not listed above, such as None, cannot be set and is
                    // refused.
                    throw new McpException(McpErrorCodes.InvalidParams, "'" + label + "' has no settable storage type.",
                        new JObject { ["kind"] = "NotSettable" });
            }
        }
    }
}
