/*
 * Returns per-element data for a batch of element ids as a JSON response, with each section chosen
 * by caller options: basic info, class name, bounding box, parameters and electrical connectors.
 * ExecuteAsync checks the arguments first, then runs inside RevitDispatcher.RunAsync, where it
 * resolves the document and an optional link and builds one result entry per requested id. The
 * parameter section goes through BuildParameters to one of three serializers, which all route each
 * parameter through Withhold and then SerializeOne. The GuidanceScope created per call is shared
 * by every Withhold call in that call.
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
    /// get_element_data.
    /// Output sections: basicElementInfo, elementClass, boundingBox,
    ///   parameters (AllParameters / KeyParameters / SpecificParameters),
    ///   electricalConnectors (Type = Electrical only).
    /// Batches of more than one element also get a `summary` grouped by
    /// category and family type.
    /// </summary>
    internal static class GetElementDataTool
    {
        // The "main" parameter set used when the element's category has no
        // entry in KeyParametersByCategory.
        private static readonly BuiltInParameter[] DefaultKeyParameters = new[]
        {
            BuiltInParameter.ALL_MODEL_MARK,
            BuiltInParameter.HOST_AREA_COMPUTED,
            BuiltInParameter.HOST_VOLUME_COMPUTED,
        };

        /// <summary>
        /// Base key-parameter set shared by most electrical and device categories, and also
        /// mechanical equipment, in KeyParametersByCategory; only electrical equipment gets the
        /// larger EquipmentKeyParameters set.
        /// </summary>
        private static readonly BuiltInParameter[] ElectricalKeyParameters = new[]
        {
            BuiltInParameter.ALL_MODEL_MARK,
            (BuiltInParameter)(-1140078),
            (BuiltInParameter)(-1140103),
            (BuiltInParameter)(-1140002),
            (BuiltInParameter)(-1140004),
        };

        // Electrical equipment — adds panel-specific parameters on top of the
        // electrical base set.
        private static readonly BuiltInParameter[] EquipmentKeyParameters = new[]
        {
            BuiltInParameter.ALL_MODEL_MARK,
            (BuiltInParameter)(-1140078),
            (BuiltInParameter)(-1140082),
            (BuiltInParameter)(-1140064),
            (BuiltInParameter)(-1140079),
            (BuiltInParameter)(-1140152),
            (BuiltInParameter)(-1140153),
            (BuiltInParameter)(-1140103),
        };

        // Per-category key-parameter sets. Keys are BuiltInCategory — the
        // dictionary lookup falls back to DefaultKeyParameters when the
        // element's category isn't listed.
        private static readonly Dictionary<BuiltInCategory, BuiltInParameter[]> KeyParametersByCategory =
            new Dictionary<BuiltInCategory, BuiltInParameter[]>
        {
            [BuiltInCategory.OST_Walls] = new[]
            {
                (BuiltInParameter)(-1001107),
                (BuiltInParameter)(-1001103),
                (BuiltInParameter)(-1001105),
                BuiltInParameter.HOST_AREA_COMPUTED,
                BuiltInParameter.HOST_VOLUME_COMPUTED,
                BuiltInParameter.ALL_MODEL_MARK,
            },
            [BuiltInCategory.OST_Doors] = new[]
            {
                (BuiltInParameter)(-1001362),
                (BuiltInParameter)(-1001361),
                (BuiltInParameter)(-1001301),
                (BuiltInParameter)(-1001300),
                (BuiltInParameter)(-1001006),
                BuiltInParameter.ALL_MODEL_MARK,
            },
            [BuiltInCategory.OST_Rooms] = new[]
            {
                (BuiltInParameter)(-1006902),
                (BuiltInParameter)(-1006921),
                (BuiltInParameter)(-1006920),
                (BuiltInParameter)(-1006907),
                (BuiltInParameter)(-1006909),
                (BuiltInParameter)(-1006901),
            },
            [BuiltInCategory.OST_Floors] = new[]
            {
                BuiltInParameter.HOST_AREA_COMPUTED,
                BuiltInParameter.HOST_VOLUME_COMPUTED,
                (BuiltInParameter)(-1001952),
                (BuiltInParameter)(-1001951),
                BuiltInParameter.ALL_MODEL_MARK,
            },
            [BuiltInCategory.OST_Ceilings] = new[]
            {
                (BuiltInParameter)(-1002300),
                BuiltInParameter.HOST_AREA_COMPUTED,
                BuiltInParameter.HOST_VOLUME_COMPUTED,
                (BuiltInParameter)(-1001952),
            },
            [BuiltInCategory.OST_Levels] = new[]
            {
                (BuiltInParameter)(-1007102),
            },
            [BuiltInCategory.OST_ElectricalEquipment] = EquipmentKeyParameters,
            [BuiltInCategory.OST_ElectricalFixtures] = ElectricalKeyParameters,
            [BuiltInCategory.OST_LightingFixtures] = ElectricalKeyParameters,
            [BuiltInCategory.OST_LightingDevices] = ElectricalKeyParameters,
            [BuiltInCategory.OST_MechanicalEquipment] = ElectricalKeyParameters,
            [BuiltInCategory.OST_CommunicationDevices] = ElectricalKeyParameters,
            [BuiltInCategory.OST_DataDevices] = ElectricalKeyParameters,
            [BuiltInCategory.OST_FireAlarmDevices] = ElectricalKeyParameters,
            [BuiltInCategory.OST_NurseCallDevices] = ElectricalKeyParameters,
            [BuiltInCategory.OST_SecurityDevices] = ElectricalKeyParameters,
            [BuiltInCategory.OST_TelephoneDevices] = ElectricalKeyParameters,
        };

        /// <summary>
        /// Reads ids and output options from the JSON args, then builds a response with outcome,
        /// counts, an optional summary and a results array with one entry per requested id in
        /// request order. Duplicate ids give duplicate entries.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null args object becomes empty, so the elementIds check below reports the missing
            // list instead of failing on a null.
            args = args ?? new JObject();
            // Any elementIds value that is not a JSON array is rejected before any Revit work
            // starts.
            if (!(args["elementIds"] is JArray)) throw new McpException(McpException.InvalidParams, "elementIds is required.");

            // A missing outputOptions object means defaults: basic info on, every other section
            // off, parameters mode "None".
            JObject outputOptions = args["outputOptions"] as JObject ?? new JObject();
            long? linkInstanceId = args.Value<long?>("linkInstanceId");
            bool wantBasic = outputOptions.Value<bool?>("basicElementInfo") ?? true;
            bool wantClass = outputOptions.Value<bool?>("elementClass") ?? false;
            bool wantBoundingBox = outputOptions.Value<bool?>("boundingBox") ?? false;
            string paramsMode = outputOptions.Value<string>("parametersOutputType") ?? "None";
            bool wantElecConn = outputOptions.Value<bool?>("electricalConnectors") ?? false;
            // Blank and null names are dropped here, so a list holding only empty strings counts
            // as empty for the SpecificParameters check below.
            List<string> specificParamNames = (outputOptions["specificParameterNames"] as JArray)?
                .Select(t => t?.Value<string>()).Where(s => !string.IsNullOrEmpty(s)).ToList() ?? new List<string>();

            // Enum values are case-sensitive; accept only the canonical casing.
            if (paramsMode != "None" && paramsMode != "AllParameters" && paramsMode != "KeyParameters" && paramsMode != "SpecificParameters")
                throw new McpException(McpException.InvalidParams,
                    $"Unknown parametersOutputType '{paramsMode}'. Use 'None' (default), 'KeyParameters', 'SpecificParameters', or 'AllParameters' (case-sensitive).");
            // SpecificParameters with no usable names is rejected; otherwise it would always
            // return an empty parameter list.
            if (paramsMode == "SpecificParameters" && specificParamNames.Count == 0)
                throw new McpException(McpException.InvalidParams, "SpecificParameterNames must be provided when ParametersOutputType is SpecificParameters.");

            // Ids are parsed outside the dispatcher lambda, so the lambda only captures the
            // finished list.
            List<long> elementIds = ArgParse.ReadIdList(args["elementIds"]);

            return RevitDispatcher.RunAsync(uiapp =>
            {
                // The document is resolved from the same args object; the link, if any, is then
                // opened inside that document, and `doc` is the one queried for elements.
                Document baseDoc = DocumentTarget.ResolveAny(uiapp, args).Document;
                LinkScope scope = LinkScope.Open(baseDoc, linkInstanceId);
                Document doc = scope.Doc;
                // linkToHost stays null for a non-link scope, and the bounding-box branch uses
                // that null to decide whether corners need mapping to host coordinates.
                Transform linkToHost = scope.IsLink ? scope.ToHost : null;

                JArray results = new JArray();
                // Expected data points are ids times enabled sections, with at least one per id.
                // Example: 3 ids with basic info and parameters on gives 3 × 2 = 6; with every
                // section off, Math.Max keeps it at 3.
                int requested = elementIds.Count * Math.Max(
                    (wantBasic ? 1 : 0) + (wantClass ? 1 : 0) + (wantBoundingBox ? 1 : 0)
                    + (paramsMode != "None" ? 1 : 0) + (wantElecConn ? 1 : 0), 1);
                // Counts only sections that finished; failed sections, and bounding boxes that
                // came back null, are left out of this count.
                int retrieved = 0;
                int resolved = 0;
                // The native parameters the model group withholds on this server,
                // with what to store instead — collected while we already walk them.
                ManagedParameters.GuidanceScope guidance = new ManagedParameters.GuidanceScope();

                // Collect resolved Element references so we can aggregate them
                // into a `summary` block at the end when more than one resolved.
                List<Element> resolvedForSummary = new List<Element>();

                // The entry is added to results before the lookup, so ids that do not resolve
                // still appear in order, marked found = false.
                foreach (long id in elementIds)
                {
                    JObject entry = new JObject { ["elementId"] = id };
                    results.Add(entry);

                    Element elem = doc.GetElement(id.MakeElementId());
                    if (elem == null)
                    {
                        entry["found"] = false;
                        continue;
                    }
                    entry["found"] = true;
                    // resolved counts duplicates too, since a repeated id resolves again.
                    resolved++;
                    resolvedForSummary.Add(elem);

                    if (wantBasic)
                    {
                        // A failed basic-info build still writes an object, with processingStatus
                        // "Failed" and the exception message, but does not raise retrieved.
                        try { entry["basicElementInfo"] = BuildBasicInfo(doc, elem); retrieved++; }
                        catch (Exception ex) { entry["basicElementInfo"] = new JObject { ["processingStatus"] = "Failed", ["reason"] = ex.Message }; }
                    }

                    if (wantClass)
                    {
                        // The element's runtime class name, such as the API type it was returned
                        // as, not its category.
                        try { entry["elementClass"] = elem.GetType().Name; retrieved++; }
                        catch { }
                    }

                    if (wantBoundingBox)
                    {
                        try
                        {
                            // Passing null asks for the element's model bounding box rather than a
                            // view-specific one; a null result leaves the key out.
                            BoundingBoxXYZ bb = elem.get_BoundingBox(null);
                            if (bb != null)
                            {
                                // For a link the bbox comes back in the link's own coordinates; map its 8 corners
                                // through the link-to-host transform so the result is in host-file coordinates.
                                entry["boundingBox"] = linkToHost == null
                                    ? new JObject { ["minXYZ"] = XyzToJson(bb.Min), ["maxXYZ"] = XyzToJson(bb.Max) }
                                    : BBoxToHostJson(bb, linkToHost);
                                // Counted only when a box was actually written.
                                retrieved++;
                            }
                        }
                        catch { }
                    }

                    if (paramsMode != "None")
                    {
                        try
                        {
                            // hidden collects parameters withheld while serializing this element;
                            // it is attached only when non-empty.
                            JArray hidden = new JArray();
                            entry["parameters"] = BuildParameters(elem, paramsMode, specificParamNames, hidden, guidance);
                            // The native parameters this server withholds: the rules' reason, and what to store instead.
                            if (hidden.Count > 0) entry["hiddenParameters"] = hidden;
                            // A failure anywhere in the parameter build leaves an empty array plus
                            // parametersError, and does not raise retrieved.
                            retrieved++;
                        }
                        catch (Exception ex) { entry["parameters"] = new JArray(); entry["parametersError"] = ex.Message; }
                    }

                    if (wantElecConn)
                    {
                        // Connector failures are swallowed and leave the key absent, with no error
                        // field.
                        try { entry["electricalConnectors"] = BuildElectricalConnectors(elem); retrieved++; }
                        catch { }
                    }
                }

                // Example: 2 ids, one missing, basic info only → "Retrieved 1 out of 2 data points
                // for 1 of 2 requested elements."
                string outcome = elementIds.Count == 0
                    ? "No elements requested."
                    : $"Retrieved {retrieved} out of {requested} data points for {resolved} of {elementIds.Count} requested elements.";

                JObject response = new JObject
                {
                    ["outcome"] = outcome,
                    ["requestedCount"] = elementIds.Count,
                    ["resolvedCount"] = resolved,
                };

                // The grouped summary needs at least two resolved elements; a repeated id counts
                // twice here.
                if (resolvedForSummary.Count > 1)
                    AddGroupSummary(response, doc, resolvedForSummary);

                response["results"] = results;

                // Family status comes from the base document, not the linked one, so a link opened
                // from a family still reports the family's title.
                if (baseDoc.IsFamilyDocument)
                {
                    response["familyDocument"] = baseDoc.Title;
                    response["documentIsFamily"] = true;
                }

                // Trial-mode warning whenever parameters were requested.
                if (paramsMode != "None" && McpServerHost.IsTrialMode)
                    response["trialModeWarning"] = McpServerHost.TrialModeWarning();

                // The cast gives the lambda a JToken result, matching the Task<JToken> the method
                // returns.
                return (JToken)response;
            });
        }

        /// <summary>
        /// Build a `summary` block grouped by category and family type.
        /// Only the 20 largest groups are listed in `groups`.
        /// </summary>
        private static void AddGroupSummary(JObject response, Document doc, List<Element> elements)
        {
            // Builds the group key from category and family/type. Example: category "Furniture",
            // family "Desk", type "1500" → "Furniture, Desk: 1500". With no family it uses the
            // type alone; with nothing known it uses "(no category)".
            string Describe(Element e)
            {
                string cat = null, fam = null, typ = null;
                try { cat = e.Category?.Name; } catch { }
                try
                {
                    // Type lookups that throw, or return something that is not an ElementType,
                    // leave family and type null, so the key falls back to category only.
                    if (doc.GetElement(e.GetTypeId()) is ElementType et)
                    {
                        typ = et.Name;
                        fam = et.FamilyName;
                    }
                } catch { }
                string typeBit = string.IsNullOrEmpty(fam)
                    ? typ
                    : (string.IsNullOrEmpty(typ) ? fam : $"{fam}: {typ}");
                return string.Join(", ", new[] { cat ?? "(no category)", typeBit }.Where(s => !string.IsNullOrEmpty(s)));
            }

            // Describes where a group sits. A single level gives "level L1", or "no level".
            // Several give counts, ordered by count and then by name, e.g. "levels L1 (3), L2
            // (1)".
            string LevelPhrase(IEnumerable<Element> group)
            {
                var byLevel = group
                    .GroupBy(e => ArgParse.ResolveLevelName(doc, e) ?? "(no level)")
                    .OrderByDescending(g => g.Count())
                    .ThenBy(g => g.Key)
                    .ToList();
                if (byLevel.Count == 1)
                    return byLevel[0].Key == "(no level)" ? "no level" : $"level {byLevel[0].Key}";
                return "levels " + string.Join(", ",
                    byLevel.Select(g => $"{g.Key} ({g.Count()})"));
            }

            // Groups are sorted by size, with ties broken by key, so the cap below keeps the
            // largest groups and the output order is stable.
            List<IGrouping<string, Element>> groups = elements
                .GroupBy(Describe)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key)
                .ToList();

            const int Cap = 20;
            // One group gives only a sentence, e.g. "All 5 are Doors, Single: 900x2100; level
            // L1.", with no groups array.
            if (groups.Count == 1)
            {
                response["summary"] = $"All {elements.Count} are {groups[0].Key}; {LevelPhrase(groups[0])}.";
            }
            else
            {
                // Example: 45 elements in 23 groups → "45 elements in 23 groups by category and
                // family type (the 20 largest listed)."; the summary still counts all groups,
                // while the array holds at most 20.
                response["summary"] = $"{elements.Count} elements in {groups.Count} groups by category and family type"
                    + (groups.Count > Cap ? $" (the {Cap} largest listed)." : ".");
                response["groups"] = new JArray(groups.Take(Cap).Select(g => (object)new JObject
                {
                    ["group"] = g.Key,
                    ["count"] = g.Count(),
                    ["levels"] = LevelPhrase(g),
                    ["elementIds"] = new JArray(g.Select(e => (object)e.Id.GetIdValue()).ToArray()),
                }).ToArray());
            }
        }

        // ------------------------------------------------------------------
        // Section builders — one per output option.
        // ------------------------------------------------------------------
        private static JObject BuildBasicInfo(Document doc, Element elem)
        {
            // Name and status are always set; every other key below is added only when its value
            // is known.
            JObject info = new JObject
            {
                ["name"] = elem.Name ?? "",
                ["processingStatus"] = "Success",
            };

            if (elem.Category != null)
                info["category"] = elem.Category.Name;

            ElementId typeId = elem.GetTypeId();
            // Elements with no type report typeId -1 and no typeName.
            if (typeId != null && typeId != ElementId.InvalidElementId)
            {
                info["typeId"] = typeId.GetIdValue();
                Element type = doc.GetElement(typeId);
                if (type != null) info["typeName"] = type.Name ?? "";
            }
            else
            {
                info["typeId"] = -1;
            }

            string familyName = null;
            // Family name comes from the symbol for family instances, or directly for a type
            // element; other elements get no familyName key.
            if (elem is FamilyInstance fi) familyName = fi.Symbol?.FamilyName;
            else if (elem is ElementType et) familyName = et.FamilyName;
            if (!string.IsNullOrEmpty(familyName)) info["familyName"] = familyName;

            string level = ArgParse.ResolveLevelName(doc, elem);
            if (level != null) info["levelName"] = level;

            // Text notes (TextNote and derived) carry their content on
            // properties rather than parameters. Surface them here so an
            // agent can read a note's text without a second call.
            if (elem is TextElement te)
            {
                // Each text property is read in its own try, so one failing read does not drop the
                // others.
                try { info["text"] = te.Text; } catch { }
                try { info["textLocation"] = McpGeom.Point(te.Coord); } catch { }
                try { if (te.OwnerViewId != ElementId.InvalidElementId) info["ownerViewId"] = te.OwnerViewId.GetIdValue(); } catch { }
            }

            return info;
        }

        // ------------------------------------------------------------------
        private static JArray BuildElectricalConnectors(Element elem)
        {
            JArray arr = new JArray();
            // No connector manager means no connectors, so an empty array is returned, not an
            // error.
            ConnectorManager cm = GetConnectorsTool.GetConnectorManager(elem);
            if (cm == null) return arr;

            ConnectorSet set;
            try { set = cm.Connectors; } catch { return arr; }

            foreach (Connector c in set)
            {
                Domain domain;
                // A connector whose domain cannot be read is skipped; only electrical-domain
                // connectors are reported.
                try { domain = c.Domain; } catch { continue; }
                if (domain != Domain.DomainElectrical) continue;

                JObject conn = new JObject();
                try { conn["connectorId"] = c.Id; } catch { }
                try { conn["systemType"] = c.ElectricalSystemType.ToString(); } catch { }
                try { conn["isConnected"] = c.IsConnected; } catch { }

                // isCircuited needs both a found system and a still-valid API object; all circuit
                // fields below are written only in that case.
                ElectricalSystem sys = GetConnectorsTool.FindConnectedElectricalSystem(c);
                bool isCircuited = sys != null && sys.IsValidObject;
                conn["isCircuited"] = isCircuited;

                if (isCircuited)
                {
                    try { conn["circuitId"] = sys.Id.GetIdValue(); } catch { }
                    try
                    {
                        string circuitNumber = sys.CircuitNumber;
                        if (!string.IsNullOrEmpty(circuitNumber)) conn["circuitNumber"] = circuitNumber;
                    }
                    catch { }

                    // Walk the system to find its panel (BaseEquipment).
                    Element panel = null;
                    // The panel is the system's BaseEquipment; when it is null, connectedToPanel
                    // is false and the panel fields are left out.
                    try { panel = sys.BaseEquipment; } catch { }
                    bool connectedToPanel = panel != null;
                    conn["connectedToPanel"] = connectedToPanel;

                    if (connectedToPanel)
                    {
                        try { conn["panelId"] = panel.Id.GetIdValue(); } catch { }
                        try
                        {
                            string panelName = sys.PanelName;
                            if (!string.IsNullOrEmpty(panelName)) conn["panelName"] = panelName;
                        }
                        catch { }
                    }

                    try
                    {
                        // Voltage is stored in internal units and converted to volts; NaN or
                        // infinite results are left out, because JSON cannot hold them as numbers.
                        double volts = UnitUtils.ConvertFromInternalUnits(sys.Voltage, UnitTypeId.Volts);
                        if (!double.IsNaN(volts) && !double.IsInfinity(volts)) conn["voltage"] = volts;
                    }
                    catch { }
                }

                arr.Add(conn);
            }

            return arr;
        }

        /// <summary>
        /// Points go through McpGeom.Point, so non-link boxes come out in that helper's format,
        /// while the link branch uses McpGeom.Len per coordinate.
        /// </summary>
        private static JObject XyzToJson(XYZ p) => McpGeom.Point(p);

        // 8-corner transform of a bbox's (possibly rotated) Transform + extents,
        // then link-space → host, folded back into an axis-aligned box.
        private static JObject BBoxToHostJson(BoundingBoxXYZ bb, Transform linkXf)
        {
            // A box with no transform is treated as identity, so its corners are already in link
            // model space.
            Transform bbT = bb.Transform ?? Transform.Identity;
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity, minZ = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity, maxZ = double.NegativeInfinity;
            // Bits 0, 1 and 2 of i pick Min or Max for X, Y and Z, so i = 0..7 covers each corner
            // once. Example: i = 5 (binary 101) gives Max.X, Min.Y, Max.Z.
            for (int i = 0; i < 8; i++)
            {
                double lx = (i & 1) == 0 ? bb.Min.X : bb.Max.X;
                double ly = (i & 2) == 0 ? bb.Min.Y : bb.Max.Y;
                double lz = (i & 4) == 0 ? bb.Min.Z : bb.Max.Z;
                XYZ w = bbT.OfPoint(new XYZ(lx, ly, lz));
                // The box's own transform is applied first, then link-to-host. Reversing the order
                // would place corners wrongly when either transform rotates or moves.
                w = linkXf.OfPoint(w);
                // Taking min and max over all eight mapped corners gives the axis-aligned box that
                // encloses a rotated one.
                if (w.X < minX) minX = w.X; if (w.X > maxX) maxX = w.X;
                if (w.Y < minY) minY = w.Y; if (w.Y > maxY) maxY = w.Y;
                if (w.Z < minZ) minZ = w.Z; if (w.Z > maxZ) maxZ = w.Z;
            }
            return new JObject
            {
                ["minXYZ"] = new JObject { ["x"] = McpGeom.Len(minX), ["y"] = McpGeom.Len(minY), ["z"] = McpGeom.Len(minZ) },
                ["maxXYZ"] = new JObject { ["x"] = McpGeom.Len(maxX), ["y"] = McpGeom.Len(maxY), ["z"] = McpGeom.Len(maxZ) },
            };
        }

        // ------------------------------------------------------------------
        // Parameters section
        // ------------------------------------------------------------------

        /// <summary>
        /// Build the parameters section under the requested output mode:
        ///  - AllParameters   → every parameter on the element, in Revit's order
        ///  - KeyParameters   → per-category curated list (with
        ///    DefaultKeyParameters as fallback)
        ///  - SpecificParameters → named list passed in by the caller
        /// Read-only parameters are still returned but flagged via isReadOnly
        /// so an agent can decide whether to write back.
        /// </summary>
        private static JArray BuildParameters(Element elem, string mode, List<string> specificNames, JArray hidden, ManagedParameters.GuidanceScope guidance)
        {
            // The mode has already been checked in ExecuteAsync; the default branch rejects any
            // other value if this is called from elsewhere.
            switch (mode)
            {
                case "AllParameters":
                    return SerializeParameters(elem.GetOrderedParameters(), hidden, guidance);
                case "KeyParameters":
                    return SerializeKeyParameters(elem, hidden, guidance);
                case "SpecificParameters":
                    return SerializeSpecificParameters(elem, specificNames, hidden, guidance);
                default:
                    throw new McpException(McpException.InvalidParams, $"Unknown parametersOutputType '{mode}'.");
            }
        }

        /// <summary>
        /// One parameter the native model can return but this server deliberately
        /// withholds — see <see cref="ManagedParameters.NativeParameterRule"/>.
        /// <paramref name="hidden"/>, when given, records it on the element's
        /// <c>hiddenParameters</c>; the native value is dropped from every mode.
        /// </summary>
        private static bool Withhold(Parameter p, JArray hidden, ManagedParameters.GuidanceScope guidance)
        {
            // Parameters with no hidden rule pass through; a rule means the value is never
            // serialized, in any mode.
            ManagedParameters.NativeParameterRule rule = ManagedParameters.GetHiddenRule(p);
            if (rule == null) return false;

            // A null hidden array still withholds the parameter, just without recording a reason.
            if (hidden != null)
                hidden.Add(new JObject
                {
                    ["name"] = p.Definition?.Name ?? rule.Name,
                    ["reason"] = $"Not used by {McpServerHost.Product}; Revit's value here is stale.",
                    ["setWith"] = guidance.For(rule, p.Element?.Document),
                });
            return true;
        }

        /// <summary>
        /// Each parameter is tried on its own, so one that throws while serializing is dropped
        /// without losing the rest.
        /// </summary>
        private static JArray SerializeParameters(IEnumerable<Parameter> parameters, JArray hidden, ManagedParameters.GuidanceScope guidance)
        {
            JArray arr = new JArray();
            foreach (Parameter p in parameters)
            {
                if (p == null) continue;
                try
                {
                    if (Withhold(p, hidden, guidance)) continue;
                    arr.Add(SerializeOne(p));
                }
                catch { }
            }
            return arr;
        }

        private static JObject SerializeOne(Parameter p)
        {
            // The display string is read up front because the Double, Integer and ElementId
            // branches all compare or attach it.
            string displayString = null;
            try { displayString = p.AsValueString(); } catch { }

            JObject obj = new JObject
            {
                ["name"] = p.Definition?.Name ?? "",
            };

            switch (p.StorageType)
            {
                case StorageType.Double:
                    // Convert the raw internal-unit value through McpUnits for its
                    // spec type; fall back to the raw rounded value with a
                    // `display` string only when it differs.
                    ForgeTypeId dataType = null;
                    try { dataType = p.Definition?.GetDataType(); } catch { }
                    // With no value, or when McpUnits returns null, it falls back to the raw
                    // internal value; when it does convert, the returned keys are copied onto this
                    // object.
                    JObject qv = p.HasValue ? McpUnits.Quantity(p.Element?.Document, dataType, p.AsDouble(), displayString) : null;
                    if (qv != null)
                    {
                        foreach (var kv in qv) obj[kv.Key] = kv.Value;
                    }
                    else
                    {
                        // Rounded to six decimals. Example: 3.28083989501 → 3.28084; the display
                        // string is kept only when it differs from that invariant-culture text.
                        double dv = Math.Round(p.AsDouble(), 6);
                        obj["value"] = p.HasValue ? (JToken)dv : JValue.CreateNull();
                        if (!string.IsNullOrEmpty(displayString) &&
                            displayString != dv.ToString(System.Globalization.CultureInfo.InvariantCulture))
                            obj["display"] = displayString;
                    }
                    break;
                case StorageType.Integer:
                    // AsInteger is outside any try here; if it throws, the calling serializer's
                    // catch drops the whole parameter.
                    int iv = p.AsInteger();
                    bool yesNo = false;
                    try
                    {
                        yesNo = McpTypeIds.Same(p.Definition?.GetDataType(),
                                                SpecTypeId.Boolean.YesNo);
                    }
                    catch { }
                    // Yes/No parameters become true/false, with any nonzero integer counting as
                    // true, and get no display string.
                    obj["value"] = yesNo ? (JToken)(iv != 0) : iv;
                    if (!yesNo && !string.IsNullOrEmpty(displayString)
                        && displayString != iv.ToString(System.Globalization.CultureInfo.InvariantCulture))
                        obj["display"] = displayString;
                    break;
                case StorageType.String:
                    obj["value"] = p.AsString() ?? "";
                    break;
                case StorageType.ElementId:
                    // A null id or the -1 sentinel both become JSON null with no display; other
                    // ids keep the referenced element's display text.
                    long eidv = p.AsElementId()?.GetIdValue() ?? -1;
                    obj["value"] = eidv == -1 ? JValue.CreateNull() : (JToken)eidv;
                    if (eidv != -1 && !string.IsNullOrEmpty(displayString)) obj["display"] = displayString;
                    break;
                case StorageType.None:
                default:
                    obj["value"] = JValue.CreateNull();
                    break;
            }

            obj["storageType"] = p.StorageType.ToString();
            obj["isReadOnly"] = p.IsReadOnly;
            obj["isShared"] = p.IsShared;

            return obj;
        }

        private static JArray SerializeSpecificParameters(Element elem, List<string> names, JArray hidden, ManagedParameters.GuidanceScope guidance)
        {
            JArray arr = new JArray();
            foreach (string name in names)
            {
                // Names that do not resolve on this element are skipped silently, so the output
                // can be shorter than the request and carries no marker for misses.
                Parameter p = ArgParse.ResolveParameterOnElement(elem, name);
                if (p == null) continue;
                try
                {
                    if (Withhold(p, hidden, guidance)) continue;
                    arr.Add(SerializeOne(p));
                }
                catch { }
            }
            return arr;
        }

        private static JArray SerializeKeyParameters(Element elem, JArray hidden, ManagedParameters.GuidanceScope guidance)
        {
            // An element with no category uses INVALID, which has no entry in the table, so it
            // falls back to DefaultKeyParameters.
            BuiltInCategory cat = elem.Category?.GetBuiltInCategory() ?? BuiltInCategory.INVALID;
            BuiltInParameter[] list = KeyParametersByCategory.TryGetValue(cat, out BuiltInParameter[] hit)
                ? hit
                : DefaultKeyParameters;

            JArray arr = new JArray();
            // Output follows the list order of the chosen set, not Revit's parameter order.
            foreach (BuiltInParameter bip in list)
            {
                // Some elements don't carry every parameter in the list —
                // those return null and we silently skip them.
                Parameter p = elem.get_Parameter(bip);
                if (p == null) continue;
                try
                {
                    if (Withhold(p, hidden, guidance)) continue;
                    arr.Add(SerializeOne(p));
                }
                catch { }
            }
            return arr;
        }
    }
}
