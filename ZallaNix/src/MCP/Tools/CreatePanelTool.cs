/*
 * Implements the create_panel tool. Arguments are checked on the calling thread, and the symbol,
 * level and distribution systems are resolved inside RevitDispatcher.RunAsync before any model
 * change, so a bad id fails without leaving anything behind. The instance is created first, and
 * then each panel setting is written in its own transaction. All of these transactions sit in one
 * TransactionGroup, which is assimilated on success or rolled back on any exception, and every
 * commit goes through an McpWriteScope. Settings the family lacks or refuses become warnings, not
 * errors, and the reply reports the values read back from the created instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

using ZallaNix.MCP;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;

using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// `create_panel` — places a new instance of a loaded family on a level
    /// through <see cref="OneLineDiagram.CreateModelDevice"/>.
    ///
    /// `symbolId` is any FamilySymbol, but only Electrical Equipment families
    /// get the panel-specific treatment (panel name, max 1-pole breakers,
    /// distribution systems). When no max 1-pole breakers value is given, the
    /// most common value among the family's existing instances is used.
    /// Any other family is just placed as-is.
    /// </summary>
    internal static class CreatePanelTool
    {
        /// <summary>
        /// Missing or out-of-range arguments throw before dispatch, so malformed requests never
        /// reach Revit. The returned task completes with the JObject built inside the dispatcher
        /// callback.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // Rejected up front so the Value reads below never run against a null object.
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            long symbolId = args.Value<long?>("symbolId")
                ?? throw new McpException(McpErrorCodes.InvalidParams, "symbolId is required (a FamilySymbol id — discover with list_family_symbols).");
            string panelName = args.Value<string>("panelName");
            long? distributionSystemId = args.Value<long?>("distributionSystemId");
            long? secondaryDistributionSystemId = args.Value<long?>("secondaryDistributionSystemId");
            int? maxSinglePoleBreakers = args.Value<int?>("maxSinglePoleBreakers");
            // Only a supplied value is range-checked; 0 gives "must be at least 1 (got 0)". An
            // absent value stays null and may later be inherited from existing instances.
            if (maxSinglePoleBreakers.HasValue && maxSinglePoleBreakers.Value < 1)
                throw new McpException(McpErrorCodes.InvalidParams, $"maxSinglePoleBreakers must be at least 1 (got {maxSinglePoleBreakers.Value}).");
            // There is no fallback level; a request without levelId fails here, before dispatch.
            long levelId = args.Value<long?>("levelId")
                ?? throw new McpException(McpErrorCodes.InvalidParams, "levelId is required (a Level id to place the equipment on). " +
                    "Discover levels by querying categories=[\"OST_Levels\"]. There is no default level — DorleRa's \"DM Electrical Equipment\" fallback is not used by this tool.");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                // The target document comes from the arguments, and EnsureDmConfigured runs before
                // any element lookup.
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                Document doc = uidoc.Document;

                    // If the id is not a FamilySymbol, the element is fetched again only to name
                    // its actual type (or "no such element") in the error message.
                    FamilySymbol symbol = doc.GetElement(symbolId.MakeElementId()) as FamilySymbol
                        ?? throw new McpException(McpErrorCodes.NotFound, $"symbolId {symbolId} is not a FamilySymbol " +
                            $"(got {doc.GetElement(symbolId.MakeElementId())?.GetType().Name ?? "no such element"}). " +
                            "Use list_family_symbols to find the model family/type to create.",
                            new JObject { ["kind"] = "NotAFamilySymbol" });

                    // Same pattern as the symbol lookup, with kind NotALevel in the error data.
                    Level level = doc.GetElement(levelId.MakeElementId()) as Level
                        ?? throw new McpException(McpErrorCodes.NotFound, $"levelId {levelId} is not a Level " +
                            $"(got {doc.GetElement(levelId.MakeElementId())?.GetType().Name ?? "no such element"}). " +
                            "Discover levels by querying categories=[\"OST_Levels\"].",
                            new JObject { ["kind"] = "NotALevel" });

                    // Resolve distribution systems up front so a bad id fails
                    // before any model change.
                    DistributionSysType ds = ResolveDistributionSystem(doc, distributionSystemId, "distributionSystemId");
                    // Both systems are resolved even for non-equipment families; there they only
                    // trigger the ignored-inputs warning below.
                    DistributionSysType sds = ResolveDistributionSystem(doc, secondaryDistributionSystemId, "secondaryDistributionSystemId");

                    // If Family is null, the left side is a null long?, which compares unequal, so
                    // the symbol is treated as a plain family.
                    bool isEquipment = symbol.Family?.FamilyCategoryId.GetIdValue() == (long)BuiltInCategory.OST_ElectricalEquipment;

                    var warnings = new List<string>();
                    // Only an Electrical Equipment family has the panel parameters
                    // this tool sets — warn rather than throw, so the family is
                    // still created.
                    if (!isEquipment && (panelName != null || ds != null || sds != null || maxSinglePoleBreakers.HasValue))
                        warnings.Add($"'{symbol.FamilyName}' is not Electrical Equipment; panelName/distribution-system/maxSinglePoleBreakers inputs were ignored (created as a plain family instance).");

                    // Without a requested value, inherit the most common value
                    // among the family's existing instances.
                    int? usualMaxPoles = (!maxSinglePoleBreakers.HasValue && isEquipment)
                        ? UsualMaxPoleBreakers(doc, symbol)
                        : null;
                    // A requested value wins, then the inherited one; null means the max-poles
                    // parameter is not written at all.
                    int? effectiveMaxPoles = maxSinglePoleBreakers ?? usualMaxPoles;
                    // Example: a request of 42 gives "requested"; no request, with existing
                    // instances mostly at 30, gives "inheritedFromExistingInstances"; no request
                    // and no usable instances gives "familyDefault". Non-equipment always lands on
                    // "familyDefault", but the reply nulls that field.
                    string maxPolesSource = maxSinglePoleBreakers.HasValue
                        ? "requested"
                        : usualMaxPoles.HasValue ? "inheritedFromExistingInstances" : "familyDefault";

                    // Both are declared outside the using blocks because the result code after
                    // them reads device.Id and calls scope.AttachWarnings once the blocks have
                    // closed.
                    FamilyInstance device = null;
                    McpWriteScope scope = null;
                    using (scope = new McpWriteScope(uiapp, 1))
                    {
                        // Grouping lets Assimilate merge every committed transaction into one undo
                        // step, or lets RollBack undo them together if a later step throws.
                        using (TransactionGroup tg = new TransactionGroup(doc, "Create Panel (MCP)"))
                        {
                            tg.Start();
                            try
                            {
                                using (Transaction trans = new Transaction(doc, "Create equipment"))
                                {
                                    trans.Start();
                                    // A null or invalid instance throws an McpException; the catch
                                    // below rolls the group back and rethrows it unchanged.
                                    device = OneLineDiagram.CreateModelDevice(symbol, doc, level);
                                    if (device == null || !device.IsValidObject)
                                        throw new McpException(McpErrorCodes.ServerError, $"Revit could not create an instance of '{symbol.FamilyName}:{symbol.Name}'.",
                                            new JObject { ["kind"] = "RevitReturnedNothing" });
                                    // Transactions are committed through scope.Commit rather than
                                    // directly, here and for every setting below.
                                    scope.Commit(trans, "Create equipment");
                                }

                                // Settings are applied in a fixed order: panel name, max poles,
                                // distribution system, then secondary system. The transactions are
                                // committed even when nothing was written, and their warnings are
                                // collected.
                                if (isEquipment)
                                {
                                    // Each panel setting is written in its own transaction.
                                    if (!string.IsNullOrEmpty(panelName))
                                    {
                                        // An empty panelName is treated the same as an absent one
                                        // and skips this transaction.
                                        using (Transaction t = new Transaction(doc, "Set panel name"))
                                        {
                                            t.Start();
                                            Parameter p = device.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME);
                                            if (p != null && !p.IsReadOnly) p.Set(panelName);
                                            else warnings.Add(p == null
                                                ? "This family has no Panel Name parameter, so panelName was not applied."
                                                : "Panel Name is read-only on this family, so panelName was not applied.");
                                            scope.Commit(t, "Set panel name");
                                        }
                                    }
                                    if (effectiveMaxPoles.HasValue)
                                    {
                                        using (Transaction t = new Transaction(doc, "Set max single pole breakers"))
                                        {
                                            t.Start();
                                            // There are three outcomes: no parameter or a
                                            // read-only one each add a warning, and otherwise the
                                            // requested or inherited value is written.
                                            Parameter p = device.get_Parameter(BuiltInParameter.RBS_ELEC_MAX_POLE_BREAKERS);
                                            if (p == null) warnings.Add("This family has no 'Max #1 Pole Breakers' parameter, so maxSinglePoleBreakers was not applied.");
                                            else if (p.IsReadOnly) warnings.Add("'Max #1 Pole Breakers' is read-only on this family, so maxSinglePoleBreakers was not applied.");
                                            else p.Set(effectiveMaxPoles.Value);
                                            scope.Commit(t, "Set max single pole breakers");
                                        }
                                    }
                                    if (ds != null)
                                    {
                                        using (Transaction t = new Transaction(doc, "Set distribution system"))
                                        {
                                            t.Start();
                                            // A null or read-only parameter is not written either,
                                            // and the check after the commit then fails, so it
                                            // produces the same not-accepted warning.
                                            Parameter p = device.get_Parameter(BuiltInParameter.RBS_FAMILY_CONTENT_DISTRIBUTION_SYSTEM);
                                            // Revit may refuse a system the family's voltage range
                                            // can't carry, so check afterwards that it took.
                                            if (p != null && !p.IsReadOnly) p.Set(ds.Id);
                                            scope.Commit(t, "Set distribution system");
                                            // The read-back happens after the commit, so it
                                            // reflects what Revit actually kept on the instance.
                                            if (!DistributionSystemApplied(device, ds))
                                                warnings.Add($"Revit did not accept distribution system '{Safe(() => ds.Name)}' on family " +
                                                    $"'{symbol.FamilyName}' — the panel has NO distribution system. This normally means the " +
                                                    "family's voltage range doesn't cover that system; pick one that matches the family, or a family that " +
                                                    "matches the system (list_distribution_systems shows each system's voltages).");
                                        }
                                    }
                                    if (sds != null)
                                    {
                                        if (IsTransformer(symbol))
                                        {
                                            using (Transaction t = new Transaction(doc, "Set secondary distribution system"))
                                            {
                                                t.Start();
                                                Parameter p = device.get_Parameter(BuiltInParameter.RBS_FAMILY_CONTENT_SECONDARY_DISTRIBUTION_SYSTEM);
                                                if (p != null && !p.IsReadOnly) p.Set(sds.Id);
                                                // A missing or unreadable parameter reads back as -1
                                                // from ReadElementIdParam, which does not match the
                                                // system's id, so that case also adds the warning.
                                                scope.Commit(t, "Set secondary distribution system");
                                                // Transformer: check that the secondary system took too.
                                                if (ReadElementIdParam(device, BuiltInParameter.RBS_FAMILY_CONTENT_SECONDARY_DISTRIBUTION_SYSTEM)
                                                    != sds.Id.GetIdValue())
                                                    warnings.Add($"Revit did not accept secondary distribution system '{Safe(() => sds.Name)}' on " +
                                                        $"family '{symbol.FamilyName}' — the transformer has NO secondary distribution system.");
                                            }
                                        }
                                        else
                                        {
                                            warnings.Add("secondaryDistributionSystemId was ignored — the family is not a transformer (FAMILY_CONTENT_PART_TYPE != 15).");
                                        }
                                    }
                                }

                                // Reached only when every step succeeded; the committed
                                // transactions become one entry in Revit's undo history.
                                tg.Assimilate();
                            }
                            catch (McpException)
                            {
                                // The empty catch keeps a rollback failure from replacing the
                                // original McpException, and the bare throw rethrows that
                                // original.
                                try { tg.RollBack(); } catch { }
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // Any other exception is rolled back the same way and wrapped as a
                                // ServerError, with the original message prefixed and kind
                                // RevitApiFailed.
                                try { tg.RollBack(); } catch { }
                                throw new McpException(McpErrorCodes.ServerError, "Create panel failed: " + ex.Message,
                                    new JObject { ["kind"] = "RevitApiFailed" });
                            }
                        }
                    }

                    // device is non-null here, because the only path that leaves it null throws
                    // before reaching this point.
                    var result = new JObject
                    {
                        ["elementId"] = device.Id.GetIdValue(),
                        ["name"] = Safe(() => device.Name),
                        ["familyName"] = symbol.FamilyName,
                        ["typeName"] = symbol.Name,
                        ["category"] = symbol.Family?.FamilyCategory?.Name
                    };

                    // Report the values as read back from the instance, so a
                    // setting the family refused is visible.
                    result["isPanel"] = DistributionEquipment.IsPanel(device);
                    // Non-equipment instances report null for every panel field, whatever was
                    // requested.
                    result["panelName"] = isEquipment ? ReadString(device, BuiltInParameter.RBS_ELEC_PANEL_NAME) : JValue.CreateNull();
                    result["distributionSystem"] = isEquipment ? ResolvedElementName(device, BuiltInParameter.RBS_FAMILY_CONTENT_DISTRIBUTION_SYSTEM) : JValue.CreateNull();
                    result["maxSinglePoleBreakers"] = isEquipment ? ReadInt(device, BuiltInParameter.RBS_ELEC_MAX_POLE_BREAKERS) : JValue.CreateNull();
                    // The cast to JToken lets the string and JValue.CreateNull() share one
                    // conditional expression.
                    result["maxSinglePoleBreakersSource"] = isEquipment ? (JToken)maxPolesSource : JValue.CreateNull();
                    result["warnings"] = new JArray(warnings.ToArray());
                    result["next"] = "Use describe_electrical_panel/set_electrical_panel to edit this equipment, and edit_circuits op create to power it.";
                    // This is called after warnings are placed on the result, so both sets of
                    // warnings end up on the same object.
                    scope.AttachWarnings(result);
                    return (JToken)result;
                });
        }

        /// <summary>
        /// Returns null when no id is given; rejects an id that is missing or
        /// not a DistributionSysType.
        /// </summary>
        private static DistributionSysType ResolveDistributionSystem(Document doc, long? id, string argName)
        {
            // Null means "not requested". Callers test for null to decide whether to write the
            // parameter.
            if (!id.HasValue) return null;
            // A missing element and an element of another class both fail with kind
            // NotADistributionSystem; the second lookup only names the found type.
            if (!(doc.GetElement(id.Value.MakeElementId()) is DistributionSysType ds))
                throw new McpException(McpErrorCodes.NotFound,
                    $"{argName} {id.Value} is not a DistributionSysType " +
                    $"(got {doc.GetElement(id.Value.MakeElementId())?.GetType().Name ?? "no such element"}). " +
                    "Call list_distribution_systems to find a valid id (it also reports each system's voltage/phase/wires).",
                    new JObject { ["kind"] = "NotADistributionSystem" });
            return ds;
        }

        /// <summary>
        /// The most common Max #1-pole-breakers value among the family's own
        /// existing instances (ties broken by the larger value); null when
        /// there is none.
        /// </summary>
        private static int? UsualMaxPoleBreakers(Document doc, FamilySymbol symbol)
        {
            // The outer catch turns any collector failure into null, which the caller treats as
            // "no data" and reports as familyDefault.
            try
            {
                var counts = new Dictionary<int, int>();
                // Scans every FamilyInstance in the document but counts only instances whose type
                // id equals this symbol's, so other types of the same family are excluded.
                foreach (FamilyInstance instance in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
                             .Cast<FamilyInstance>()
                             .Where(fi => fi != null && fi.IsValidObject
                                          && fi.Symbol != null && fi.Symbol.Id == symbol.Id))
                {
                    Parameter p = null;
                    // A read that throws, has no value, or is below 1 is skipped, so invalid
                    // values never enter the count.
                    try { p = instance.get_Parameter(BuiltInParameter.RBS_ELEC_MAX_POLE_BREAKERS); } catch { }
                    if (p == null || !p.HasValue) continue;
                    int v; try { v = p.AsInteger(); } catch { continue; }
                    if (v < 1) continue;
                    counts[v] = counts.TryGetValue(v, out int c) ? c + 1 : 1;
                }
                if (counts.Count == 0) return null;
                // Example: values 42, 42, 30, 30 and 24 give counts {42:2, 30:2, 24:1}. The tie at
                // 2 goes to the larger key, so the result is 42.
                return counts.OrderByDescending(kv => kv.Value).ThenByDescending(kv => kv.Key).First().Key;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the parameter's integer, or JSON null when the element or parameter is missing,
        /// has no value, or the read throws.
        /// </summary>
        private static JToken ReadInt(Element e, BuiltInParameter bip)
        {
            try
            {
                Parameter p = e?.get_Parameter(bip);
                if (p == null || !p.HasValue) return JValue.CreateNull();
                return p.AsInteger();
            }
            catch { return JValue.CreateNull(); }
        }

        /// <summary>
        /// An empty string is also reported as JSON null, so an unset name and a blank name look
        /// the same to the caller.
        /// </summary>
        private static JToken ReadString(Element e, BuiltInParameter bip)
        {
            try
            {
                Parameter p = e?.get_Parameter(bip);
                var s = p != null && p.HasValue ? p.AsString() : null;
                return string.IsNullOrEmpty(s) ? JValue.CreateNull() : (JToken)s;
            }
            catch { return JValue.CreateNull(); }
        }

        /// <summary>
        /// This is true only when the read-back element id equals the system's id; -1 from a failed
        /// read never matches.
        /// </summary>
        private static bool DistributionSystemApplied(Element device, DistributionSysType ds) =>
            ReadElementIdParam(device, BuiltInParameter.RBS_FAMILY_CONTENT_DISTRIBUTION_SYSTEM) == ds.Id.GetIdValue();

        /// <summary>
        /// -1 is the sentinel for a missing element, a missing parameter, no value, or a read that
        /// throws.
        /// </summary>
        private static long ReadElementIdParam(Element e, BuiltInParameter bip)
        {
            try
            {
                Parameter p = e?.get_Parameter(bip);
                if (p == null || !p.HasValue) return -1;
                return p.AsElementId().GetIdValue();
            }
            catch { return -1; }
        }

        /// <summary>
        /// Turns an element-id parameter into that element's name. An invalid id, a missing
        /// element, or any exception gives null, and a null Name becomes "".
        /// </summary>
        private static JToken ResolvedElementName(Element e, BuiltInParameter bip)
        {
            try
            {
                Parameter p = e?.get_Parameter(bip);
                if (p == null || !p.HasValue) return JValue.CreateNull();
                ElementId id = p.AsElementId();
                if (id == null || id == ElementId.InvalidElementId) return JValue.CreateNull();
                Element el = e.Document.GetElement(id);
                return el == null ? JValue.CreateNull() : (JToken)(el.Name ?? "");
            }
            catch { return JValue.CreateNull(); }
        }

        /// <summary>
        /// Does this family host a SECONDARY distribution system? Transformer
        /// = FAMILY_CONTENT_PART_TYPE 15.
        /// </summary>
        private static bool IsTransformer(FamilySymbol symbol)
        {
            // The part-type parameter is read from the Family, not the symbol; a missing parameter
            // counts as not a transformer.
            Parameter p = symbol.Family?.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
            return p != null && p.AsInteger() == 15;
        }

        /// <summary>
        /// Both a null result and a thrown exception become "", so callers always get a string
        /// token.
        /// </summary>
        private static JToken Safe(Func<string> f)
        {
            try { return f() ?? ""; } catch { return ""; }
        }
    }
}
