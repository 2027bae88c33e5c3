/*
 * Checks a request that names one family type or several, then, on Revit's side through
 * RevitDispatcher, resolves the family document and builds one JSON entry per chosen type. Each
 * entry can hold the edit service's per-type fields under dorleRa, the type's parameter table
 * under revitParameters, or both. An edit-service failure other than invalid parameters is
 * recorded on that entry instead of failing the request. Names the family lacks are rejected into
 * the collection rather than thrown. The document header and the list of available types are
 * written once at the response's top level, and the warnings collected by SuppressRevitDialogs are
 * attached last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.MCP.FamilyEdit;
using Newtonsoft.Json.Linq;
using static ZallaNix.MCP.Tools.FamilyManagerCommon;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Describes a family type: DorleRa's per-type fields, the family types that exist, and the type's real
    /// Revit parameters.
    /// </summary>
    internal static class DescribeFamilyTypeTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpError.InvalidParams, "request is required.");
            string single = args.Value<string>("familyType");
            var many = new List<string>();
            if (args["familyTypes"] is JArray list)
            {
                foreach (JToken tok in list)
                {
                    // Every list entry must be a string that is non-empty after trimming, so ["A",
                    // 5] or ["A", "  "] fails the whole request rather than skipping the bad
                    // entry.
                    string n = tok?.Type == JTokenType.String ? ((string)tok)?.Trim() : null;
                    if (string.IsNullOrEmpty(n)) throw new McpException(McpError.InvalidParams, "familyTypes entries must be family type NAMES (strings).");
                    many.Add(n);
                }
            }
            // An empty familyTypes array leaves many empty, so it can be sent alongside familyType
            // without tripping this check.
            if (!string.IsNullOrEmpty(single) && many.Count > 0)
                throw new McpException(McpError.InvalidParams, "Pass familyType (one name) or familyTypes (several), not both.",
                    new JObject { ["kind"] = "ConflictingSelectors" });

            McpDescribeSpec spec = McpDescribeSpec.Parse(args);
            int maxResults = ArgParse.ReadMaxResults(args, 50);
            // Both sections default to on; only an explicit false turns one off.
            bool wantDm = args.Value<bool?>("includeDorleRa") ?? true;
            bool wantParams = args.Value<bool?>("includeParameters") ?? true;
            if (!wantDm && !wantParams)
                throw new McpException(McpError.InvalidParams, "includeDorleRa and includeParameters are both false, which asks for nothing. Leave one on.");
            // Parameter options are validated here, before the work is queued to Revit, so a bad
            // option fails without the document being resolved.
            if (wantParams) FamilyParameterTable.Validate(args);

            return RevitDispatcher.RunAsync(uiapp =>
            {
                using (var revitDialogs = new SuppressRevitDialogs(uiapp, 1))
                {
                Document doc = Resolve(uiapp, args);
                var collection = new McpDescribeCollection();
                var types = new List<FamilyType>();

                if (many.Count == 0)
                {
                    types.Add(TargetType(doc, args, "familyType"));
                }
                else
                {
                    // Lookup ignores case, and when two types differ only in case the later one in
                    // the manager's order wins.
                    var byName = new Dictionary<string, FamilyType>(StringComparer.OrdinalIgnoreCase);
                    foreach (FamilyType ft in doc.FamilyManager.Types)
                    {
                        if (ft != null) byName[NameOf(ft)] = ft;
                    }
                    foreach (string wanted in many)
                    {
                        // A name listed twice is resolved, and later described, twice.
                        if (byName.TryGetValue(wanted, out FamilyType ft)) types.Add(ft);
                        else collection.Reject("notFoundFamilyTypes", wanted, "This family has no type of that name — `availableFamilyTypes` lists the ones it has.");
                    }
                }

                // ResolvedCount is the number of types found before maxResults trims the loop, so
                // it can exceed the number of entries returned.
                collection.ResolvedCount = types.Count;
                foreach (FamilyType ft in types)
                {
                    if (collection.IsFull(maxResults)) break;
                    string typeName = NameOf(ft);
                    // Each type gets its own clone of the spec, so field selection state from one
                    // type does not carry into the next.
                    McpDescribeSpec fieldSpec = spec.CloneForNextTarget();

                    var fromEditService = new JObject { ["familyType"] = typeName };
                    if (wantDm)
                    {
                        try
                        {
                            JObject dm = FamilyEditService.Describe(doc, typeName, fieldSpec);
                            fromEditService["dorleRa"] = StripHeader(dm);
                        }
                        catch (McpException caller) when (caller.Code == McpError.InvalidParams)
                        {
                            // Invalid-parameter errors come from the caller's own arguments, so
                            // they still fail the whole request instead of being recorded per
                            // type.
                            throw;
                        }
                        catch (McpException editServiceFailure)
                        {
                            // The failure's kind is kept when it carries one; otherwise
                            // DorleRaUnavailable is used.
                            JToken kind = (editServiceFailure.ErrorData as JObject)?["kind"]?.DeepClone();
                            fromEditService["dorleRaUnavailable"] = new JObject
                            {
                                ["kind"] = kind ?? "DorleRaUnavailable",
                                ["message"] = editServiceFailure.Message,
                                ["note"] = "DorleRa's per-type fields could not be read for this family, "
                                         + "so only `revitParameters` is populated. The Revit parameter table is "
                                         + "unaffected — it needs no DorleRa setup."
                            };
                        }
                    }
                    // The parameter table is built even when the edit service failed for this
                    // type, since it does not depend on that service.
                    if (wantParams) fromEditService["revitParameters"] = FamilyParameterTable.Build(doc, ft, args);
                    collection.Add(fromEditService, fieldSpec);
                }

                JObject body = collection.ToJson("types", spec, "Pass fewer familyTypes, or add fieldKeys so each type costs less.");
                // Every type read above comes from the one family document, so its header is written once.
                foreach (KeyValuePair<string, JToken> field in Header(doc))
                {
                    body[field.Key] = field.Value;
                }
                body["availableFamilyTypes"] = TypesJson(doc);

                revitDialogs.AttachWarnings(body);
                return body;
                }
            });
        }

        /// <summary>
        /// Removes the header and count keys from a per-type description; the response carries those at its own level.
        /// </summary>
        private static JObject StripHeader(JObject dm)
        {
            // A null description becomes an empty object, so the dorleRa key is always an object.
            if (dm == null) return new JObject();
            // These keys describe the document and the paging, not the type; they are removed here
            // so they do not repeat inside every entry.
            foreach (string managementKey in new[] { "familyDocument", "ownerFamilyName", "familyType", "familyTypes", "availableFamilyTypes", "detail", "count", "totalCount" })
            {
                dm.Remove(managementKey);
            }
            return dm;
        }
    }
}
