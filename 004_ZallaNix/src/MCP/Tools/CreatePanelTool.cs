/*
 * Validates the create_panel arguments on the calling thread, then hands all Revit work to
 * RevitDispatcher.RunAsync, where the target document, family symbol, level and distribution
 * systems are resolved before anything is written. Placing the equipment and each follow-up
 * parameter write run as separate transactions committed through one McpWriteScope inside a
 * TransactionGroup. The group is assimilated on success and rolled back on any exception, so the
 * user gets a single undo step or nothing. After the group closes, the result is built by reading
 * the created element's parameters back through small helpers that turn any read failure into null
 * or an empty string. Per-step problems are returned as entries in a warnings array rather than as
 * errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// create_panel — creates an instance of a FamilySymbol on a Level through
    /// OneLineDiagram.CreateModelDevice, all inside one TransactionGroup (one undo batch).
    ///
    /// For Electrical Equipment families the optional inputs are then written, each in its own
    /// transaction inside the same group: panelName ("Panel Name"), maxSinglePoleBreakers
    /// ("Max #1 Pole Breakers", inherited from existing instances of the same type when omitted),
    /// distributionSystemId and, for transformers only, secondaryDistributionSystemId. A missing
    /// or read-only parameter, or a distribution system Revit does not accept, is reported as a
    /// warning rather than failing the creation.
    /// </summary>
    internal static class CreatePanelTool
    {
        /// <summary>
        /// Parameter keys are built from raw integer values rather than named BuiltInParameter
        /// members. Each is read through get_Parameter, and every use in this class checks the
        /// returned Parameter for null before using it.
        /// </summary>
        private const BuiltInParameter PanelNameParam = (BuiltInParameter)(-1140078);
        private const BuiltInParameter MaxSinglePoleBreakersParam = (BuiltInParameter)(-1140079);
        private const BuiltInParameter DistributionSystemParam = (BuiltInParameter)(-1140064);
        private const BuiltInParameter SecondaryDistributionSystemParam = (BuiltInParameter)(-1140088);
        private const BuiltInParameter FamilyPartTypeParam = (BuiltInParameter)(-1114206);

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null args object is rejected before any field is read, since symbolId and levelId
            // have no defaults.
            if (args == null) throw new McpException(ErrorCodes.InvalidParams, "request is required.");

            // symbolId is required and must be a FamilySymbol.
            long symbolId = args.Value<long?>("symbolId")
                ?? throw new McpException(ErrorCodes.InvalidParams,
                    "symbolId is required (a FamilySymbol id — discover with list_family_symbols).");

            // The optional inputs stay null when absent. A null or empty panelName later skips the
            // name write entirely.
            string panelName = args.Value<string>("panelName");
            var distributionSystemId = args.Value<long?>("distributionSystemId");
            var secondaryDistributionSystemId = args.Value<long?>("secondaryDistributionSystemId");
            int? maxSinglePoleBreakers = args.Value<int?>("maxSinglePoleBreakers");
            // Zero or negative breaker counts are rejected here, before Revit is touched. For
            // example, 0 fails with InvalidParams while 1 passes.
            if (maxSinglePoleBreakers.HasValue && maxSinglePoleBreakers.Value < 1)
            {
                throw new McpException(ErrorCodes.InvalidParams,
                    $"maxSinglePoleBreakers must be at least 1 (got {maxSinglePoleBreakers.Value}).");
            }

            // levelId is checked after the optional fields. A request with maxSinglePoleBreakers =
            // 0 and no levelId therefore reports the breaker error, not the missing level.
            long levelId = args.Value<long?>("levelId")
                ?? throw new McpException(ErrorCodes.InvalidParams,
                    "levelId is required (a Level id to place the equipment on). Discover levels " +
                    "by querying categories=[\"OST_Levels\"]. There is no default level — Design " +
                    "Master's \"DM Electrical Equipment\" fallback is not used by this tool.");

            // Everything from here runs inside the dispatcher callback, and the JToken the
            // callback returns becomes the task's result.
            return RevitDispatcher.RunAsync(uiApp =>
            {
                var uiDoc = DocumentTarget.Resolve(uiApp, args);
                DocumentTarget.EnsureDmConfigured(uiDoc);
                var doc = uiDoc.Document;

                // Lookups happen before any transaction starts, so a bad symbolId or levelId fails
                // with -32002 and a kind tag without leaving anything to roll back. The element is
                // fetched a second time only to name its actual type in the message.
                var symbol = doc.GetElement(symbolId.MakeElementId()) as FamilySymbol;
                if (symbol == null)
                {
                    throw new McpException(-32002,
                        $"symbolId {symbolId} is not a FamilySymbol (got " +
                        $"{doc.GetElement(symbolId.MakeElementId())?.GetType().Name ?? "no such element"}). " +
                        "Use list_family_symbols to find the model family/type to create.",
                        new JObject { ["kind"] = "NotAFamilySymbol" });
                }

                var level = doc.GetElement(levelId.MakeElementId()) as Level;
                if (level == null)
                {
                    throw new McpException(-32002,
                        $"levelId {levelId} is not a Level (got " +
                        $"{doc.GetElement(levelId.MakeElementId())?.GetType().Name ?? "no such element"}). " +
                        "Discover levels by querying categories=[\"OST_Levels\"].",
                        new JObject { ["kind"] = "NotALevel" });
                }

                // Both ids are resolved before the family category is tested. An id that is not a
                // DistributionSysType therefore fails the request even for a family whose panel
                // inputs would then be ignored.
                var distributionSystem = ResolveDistributionSystem(doc, distributionSystemId,
                    "distributionSystemId");
                var secondaryDistributionSystem = ResolveDistributionSystem(doc, secondaryDistributionSystemId,
                    "secondaryDistributionSystemId");

                // A family counts as a panel here only when its category id equals
                // OST_ElectricalEquipment. A symbol whose Family is null is treated as a plain
                // instance.
                bool isPanel = symbol.Family != null
                    && symbol.Family.FamilyCategoryId.GetIdValue() == (long)BuiltInCategory.OST_ElectricalEquipment;
                var notes = new List<string>();
                // Non-panel families get one combined warning when any panel-only input was
                // supplied. panelName is tested for null here, so an empty string still triggers
                // the warning even though it would never be written.
                if (!isPanel && (panelName != null || distributionSystem != null
                    || secondaryDistributionSystem != null || maxSinglePoleBreakers.HasValue))
                {
                    notes.Add($"'{symbol.FamilyName}' is not Electrical Equipment; panelName/" +
                        "distribution-system/maxSinglePoleBreakers inputs were ignored (created as a " +
                        "plain family instance).");
                }

                // Precedence: an explicit value wins. Otherwise a panel inherits the most common
                // value among existing instances of the same type. Otherwise nothing is written.
                // maxSource records which branch applied; for example, no request and existing
                // values {42×3, 30×1} give 42 with "inheritedFromExistingInstances".
                int? effectiveMax = maxSinglePoleBreakers
                    ?? (isPanel ? UsualMaxPoleBreakers(doc, symbol) : null);
                var maxSource = maxSinglePoleBreakers.HasValue ? "requested"
                    : effectiveMax.HasValue ? "inheritedFromExistingInstances"
                    : "familyDefault";

                // device is assigned only inside the first transaction. Every path that leaves it
                // unset throws, so the result code below always sees the created instance.
                FamilyInstance device;
                // Inner transactions are committed through scope.Commit rather than directly, and
                // the scope's collected warnings are attached to the result at the end.
                using (var scope = new McpWriteScope(uiApp, 1))
                {
                    using (var tg = new TransactionGroup(doc, "Create Panel (MCP)"))
                    {
                        // The group spans every inner transaction. Assimilate merges them into one
                        // undo entry, and RollBack in either catch discards the equipment and all
                        // parameter writes together.
                        tg.Start();
                        try
                        {
                            using (var t = new Transaction(doc, "Create equipment"))
                            {
                                t.Start();
                                // A null or invalid return throws inside the try, so the group is
                                // rolled back rather than left holding an empty transaction.
                                device = OneLineDiagram.CreateModelDevice(symbol, doc, level);
                                if (device == null || !device.IsValidObject)
                                {
                                    throw new McpException(-32000,
                                        $"Revit could not create an instance of " +
                                        $"'{symbol.FamilyName}:{symbol.Name}'.",
                                        new JObject { ["kind"] = "RevitReturnedNothing" });
                                }
                                scope.Commit(t, "Create equipment");
                            }

                            // Each optional write gets its own transaction inside the group, so a
                            // later exception still rolls back the earlier ones. A missing or
                            // read-only parameter only adds a note, and its transaction is
                            // committed with no change.
                            if (isPanel)
                            {
                                if (!string.IsNullOrEmpty(panelName))
                                {
                                    using var t = new Transaction(doc, "Set panel name");
                                    t.Start();
                                    var p = device.get_Parameter(PanelNameParam);
                                    if (p != null && !p.IsReadOnly) p.Set(panelName);
                                    else notes.Add(p == null
                                        ? "This family has no Panel Name parameter, so panelName was not applied."
                                        : "Panel Name is read-only on this family, so panelName was not applied.");
                                    scope.Commit(t, "Set panel name");
                                }

                                // The value is written even when it was inherited rather than
                                // requested, so a new instance matches its siblings instead of
                                // keeping the family default.
                                if (effectiveMax.HasValue)
                                {
                                    using var t = new Transaction(doc, "Set max single pole breakers");
                                    t.Start();
                                    var p = device.get_Parameter(MaxSinglePoleBreakersParam);
                                    if (p == null)
                                        notes.Add("This family has no 'Max #1 Pole Breakers' parameter, so maxSinglePoleBreakers was not applied.");
                                    else if (p.IsReadOnly)
                                        notes.Add("'Max #1 Pole Breakers' is read-only on this family, so maxSinglePoleBreakers was not applied.");
                                    else p.Set(effectiveMax.Value);
                                    scope.Commit(t, "Set max single pole breakers");
                                }

                                if (distributionSystem != null)
                                {
                                    using var t = new Transaction(doc, "Set distribution system");
                                    t.Start();
                                    // A missing or read-only parameter skips the write without a
                                    // note of its own. The check below reads the value after
                                    // commit, so it reports both a skipped write and a value Revit
                                    // did not keep.
                                    var p = device.get_Parameter(DistributionSystemParam);
                                    if (p != null && !p.IsReadOnly) p.Set(distributionSystem.Id);
                                    scope.Commit(t, "Set distribution system");

                                    if (!DistributionSystemApplied(device, distributionSystem))
                                    {
                                        notes.Add($"Revit did not accept distribution system " +
                                            $"'{Safe(() => distributionSystem.Name)}' on family " +
                                            $"'{symbol.FamilyName}' — the panel has NO distribution system. " +
                                            "This normally means the family's voltage range doesn't cover that " +
                                            "system; pick one that matches the family, or a family that matches the " +
                                            "system (list_distribution_systems shows each system's voltages).");
                                    }
                                }

                                if (secondaryDistributionSystem != null)
                                {
                                    // The secondary system is written only for families
                                    // IsTransformer accepts. Other panels get a warning instead,
                                    // and no transaction is opened.
                                    if (IsTransformer(symbol))
                                    {
                                        using var t = new Transaction(doc, "Set secondary distribution system");
                                        t.Start();
                                        var p = device.get_Parameter(SecondaryDistributionSystemParam);
                                        if (p != null && !p.IsReadOnly) p.Set(secondaryDistributionSystem.Id);
                                        scope.Commit(t, "Set secondary distribution system");

                                        // This is the same read-after-commit comparison as the
                                        // primary system's, done inline with ReadElementIdParam.
                                        if (!(ReadElementIdParam(device, SecondaryDistributionSystemParam)
                                            == secondaryDistributionSystem.Id.GetIdValue()))
                                        {
                                            notes.Add(
                                                $"Revit did not accept secondary distribution system " +
                                                $"'{Safe(() => secondaryDistributionSystem.Name)}' on " +
                                                $"family '{symbol.FamilyName}' — the transformer has NO " +
                                                "secondary distribution system.");
                                        }
                                    }
                                    else
                                    {
                                        notes.Add("secondaryDistributionSystemId was ignored — the family is " +
                                            "not a transformer (FAMILY_CONTENT_PART_TYPE != 15).");
                                    }
                                }
                            }

                            // Assimilate is reached only after every write has succeeded. Any
                            // exception thrown earlier lands in one of the catches below.
                            tg.Assimilate();
                        }
                        catch (McpException)
                        {
                            // The group is rolled back before the McpException is rethrown with
                            // its own code and kind. A failure of the rollback itself is swallowed
                            // so that the original error surfaces.
                            try { tg.RollBack(); } catch { }
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Any other exception is rolled back and rewrapped as -32000 with kind
                            // RevitApiFailed, keeping only its message.
                            try { tg.RollBack(); } catch { }
                            throw new McpException(-32000,
                                "Create panel failed: " + ex.Message,
                                new JObject { ["kind"] = "RevitApiFailed" });
                        }
                    }

                    // The result is built after the group has closed but still inside the write
                    // scope. It reads values back from the element rather than echoing the inputs,
                    // so it shows what Revit actually stored.
                    var result = new JObject
                    {
                        ["elementId"] = device.Id.GetIdValue(),
                        ["name"] = Safe(() => device.Name),
                        ["familyName"] = symbol.FamilyName,
                        ["typeName"] = symbol.Name
                    };
                    result["category"] = symbol.Family?.FamilyCategory?.Name;
                    // This flag comes from DistributionEquipment.IsPanel on the instance, not from
                    // the local category test that decides which of the fields below are filled.
                    result["isPanel"] = DistributionEquipment.IsPanel(device);
                    // Panel-only fields become explicit JSON nulls for other families, so these
                    // keys are present in every result.
                    result["panelName"] = isPanel ? ReadString(device, PanelNameParam)
                        : (JToken)JValue.CreateNull();
                    result["distributionSystem"] = isPanel
                        ? ResolvedElementName(device, DistributionSystemParam)
                        : (JToken)JValue.CreateNull();
                    result["maxSinglePoleBreakers"] = isPanel
                        ? ReadInt(device, MaxSinglePoleBreakersParam)
                        : (JToken)JValue.CreateNull();
                    result["maxSinglePoleBreakersSource"] = isPanel ? maxSource : (JToken)JValue.CreateNull();
                    result["warnings"] = new JArray(notes.ToArray());
                    result["next"] = "Use describe_electrical_panel/set_electrical_panel to edit this " +
                        "equipment, and edit_circuits op create to power it.";

                    scope.AttachWarnings(result);
                    return (JToken)result;
                }
            });
        }

        /// <summary>
        /// distributionSystemId must name a DistributionSysType; any id reported by
        /// list_distribution_systems resolves.
        /// </summary>
        private static DistributionSysType ResolveDistributionSystem(
            Document doc, long? id, string argName)
        {
            // An absent id yields null, meaning leave the system unset. A present id that is
            // missing or of another type throws -32002 with the actual type name.
            if (!id.HasValue) return null;
            var element = doc.GetElement(id.Value.MakeElementId());
            if (element is DistributionSysType distributionSystem) return distributionSystem;
            throw new McpException(-32002,
                $"{argName} {id.Value} is not a DistributionSysType (got " +
                $"{element?.GetType().Name ?? "no such element"}). Call list_distribution_systems " +
                "to find a valid id (it also reports each system's voltage/phase/wires).",
                new JObject { ["kind"] = "NotADistributionSystem" });
        }

        /// <summary>
        /// "Usual" = the most frequent 'Max #1 Pole Breakers' value, counted only over instances
        /// of THIS family type and only over positive values (ties go to the larger value).
        /// null = no instance has the parameter set: the caller then writes nothing and the
        /// family's own default stands.
        /// </summary>
        private static int? UsualMaxPoleBreakers(Document doc, FamilySymbol symbol)
        {
            try
            {
                var counts = new Dictionary<int, int>();
                // Scans every FamilyInstance in the document and keeps those whose Symbol id
                // equals the requested one.
                var instances = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>()
                    .Where(fi => fi != null && fi.IsValidObject && fi.Symbol != null
                        && fi.Symbol.Id == symbol.Id);
                foreach (var fi in instances)
                {
                    Parameter param = null;
                    // Each per-instance read is guarded, so an element whose parameter cannot be
                    // read is skipped rather than aborting the count.
                    try { param = fi.get_Parameter(MaxSinglePoleBreakersParam); } catch { }
                    if (param == null || !param.HasValue) continue;
                    int natural;
                    try { natural = param.AsInteger(); } catch { continue; }
                    if (natural < 1) continue;
                    counts[natural] = counts.TryGetValue(natural, out int c) ? c + 1 : 1;
                }
                if (counts.Count == 0) return (int?)null;
                // Entries are sorted by count, then by value, both descending. For example, values
                // 30, 42, 30, 42, 0 count to {30:2, 42:2} with 0 dropped, and the tie returns 42.
                return counts.OrderByDescending(kv => kv.Value).ThenByDescending(kv => kv.Key)
                    .First().Key;
            }
            catch
            {
                return (int?)null; // a probe failure must never fail creation
            }
        }

        /// <summary>
        /// Returns the integer as JSON, or null when the element, parameter or value is missing or
        /// the read throws.
        /// </summary>
        private static JToken ReadInt(Element e, BuiltInParameter bip)
        {
            try
            {
                var p = e?.get_Parameter(bip);
                if (p == null || !p.HasValue) return JValue.CreateNull();
                return p.AsInteger();
            }
            catch { return JValue.CreateNull(); }
        }

        /// <summary>
        /// Empty text is reported as null too, so a blank Panel Name reads the same as an absent
        /// one.
        /// </summary>
        private static JToken ReadString(Element e, BuiltInParameter bip)
        {
            try
            {
                var p = e?.get_Parameter(bip);
                string s = (p != null && p.HasValue) ? p.AsString() : null;
                return string.IsNullOrEmpty(s) ? JValue.CreateNull() : (JToken)s;
            }
            catch { return JValue.CreateNull(); }
        }

        /// <summary>
        /// Ids are compared as long values via GetIdValue, the same form used in this tool's
        /// output.
        /// </summary>
        private static bool DistributionSystemApplied(Element device, DistributionSysType ds)
            => ReadElementIdParam(device, DistributionSystemParam)
                == ds.Id.GetIdValue(); // unreadable (-1) != any real id

        /// <summary>
        /// Returns -1 when the parameter is missing, has no value or the read throws. Otherwise it
        /// returns the numeric value of the stored ElementId.
        /// </summary>
        private static long ReadElementIdParam(Element e, BuiltInParameter bip)
        {
            try
            {
                var p = e?.get_Parameter(bip);
                if (p == null || !p.HasValue) return -1; // unreadable != "no element"
                return p.AsElementId().GetIdValue();
            }
            catch { return -1; }
        }

        /// <summary>
        /// Follows an ElementId parameter to its element and returns that element's name. It
        /// returns null for a missing parameter, an invalid id or an id with no element, and an
        /// empty string when Name is null.
        /// </summary>
        private static JToken ResolvedElementName(Element e, BuiltInParameter bip)
        {
            try
            {
                var p = e?.get_Parameter(bip);
                if (p == null || !p.HasValue) return JValue.CreateNull();
                var eid = p.AsElementId();
                if (eid == null || eid == ElementId.InvalidElementId) return JValue.CreateNull();
                var el = e.Document.GetElement(eid);
                return el == null ? JValue.CreateNull() : (JToken)(el.Name ?? "");
            }
            catch { return JValue.CreateNull(); }
        }

        /// <summary>
        /// A family is a transformer when its FAMILY_CONTENT_PART_TYPE is 15.
        /// </summary>
        private static bool IsTransformer(FamilySymbol symbol)
        {
            // The part type is read from the Family, not the symbol. A null Family or a missing
            // parameter means not a transformer.
            var p = symbol.Family?.get_Parameter(FamilyPartTypeParam);
            return p != null && p.AsInteger() == 15;
        }

        /// <summary>
        /// Turns a throwing or null string getter into an empty string, so reading a name never
        /// fails result building.
        /// </summary>
        private static JToken Safe(Func<string> f)
        {
            try { return f() ?? ""; }
            catch { return ""; }
        }
    }
}
