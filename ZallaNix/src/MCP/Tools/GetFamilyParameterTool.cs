/*
 * Reports one family parameter across a family document over MCP. After the parameter argument is
 * checked, the dispatched lambda resolves the document, the parameter and the target type. It then
 * returns either a hidden-parameter block with guidance, or the full parameter JSON plus the
 * parameter's value on each family type in list order. Element options are added when
 * FamilyManagerCommon.OptionsJson returns any. Nothing is written, so there is no writable check
 * or transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class GetFamilyParameterTool
    {
        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpServerHost.InvalidParams, "request is required.");

            string paramName = args.Value<string>("parameter");
            if (string.IsNullOrWhiteSpace(paramName))
                throw new McpException(McpServerHost.InvalidParams,
                    "parameter is required (a family parameter name, a shared-parameter GUID, or a "
                    + "BuiltInParameter enum name).");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document famDoc = FamilyManagerCommon.Resolve(uiapp, args);

                FamilyParameter fp = FamilyManagerCommon.RequireParameter(famDoc, paramName);
                Autodesk.Revit.DB.FamilyType famType = FamilyManagerCommon.TargetType(famDoc, args, "familyType");

                var result = FamilyManagerCommon.Header(famDoc);
                result["familyType"] = FamilyManagerCommon.NameOf(famType);

                // For a parameter with a hidden-family rule the response stops here, with no
                // parameter JSON and no per-type values.
                if (ManagedParameters.TryGetHiddenFamilyRule(fp, out var hiddenRule))
                {
                    result["hiddenParameter"] = new JObject
                    {
                        ["name"] = FamilyManagerCommon.DefName(fp) ?? hiddenRule.Name,
                        ["reason"] = "Not used by " + McpServerHost.Product + "; Revit's value here is stale.",
                        ["setWith"] = ManagedParameters.FamilyGuidanceFor(hiddenRule, famDoc)
                    };
                    return result;
                }

                // The last argument asks for the complete detail level, evaluated against the
                // target type.
                result["parameter"] = FamilyManagerCommon.ParameterJson(famDoc, fp, famType, true);

                // The full value table: the same parameter's value on EVERY family type, in type
                // order — schedule-style, one call shows which types differ and which are at
                // their defaults without the caller knowing the type list in advance.
                var valuesByType = new JArray();
                foreach (Autodesk.Revit.DB.FamilyType ft in FamilyManagerCommon.TypeList(famDoc))
                {
                    JObject v = FamilyManagerCommon.ValueJson(famDoc, fp, ft);
                    // Each entry is tagged with its type name so the array reads without the
                    // separate type list.
                    v["familyType"] = FamilyManagerCommon.NameOf(ft);
                    valuesByType.Add(v);
                }
                result["valuesByType"] = valuesByType;

                JObject opts = FamilyManagerCommon.OptionsJson(famDoc, fp);
                // elementOptions is omitted when OptionsJson returns null.
                if (opts != null) result["elementOptions"] = opts;

                return result;
            });
        }
    }
}
