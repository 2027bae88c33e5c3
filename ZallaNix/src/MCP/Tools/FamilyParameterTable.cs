/*
 * Filters and shapes the parameter table of a family document. Validate rejects unknown
 * parameterDetail and parameterKind values without touching a document. Build rereads the same
 * arguments and walks every family parameter, keeping those that match the kind and name filters.
 * Matches with a hidden-family rule go into a separate list with guidance, and the rest are
 * rendered by FamilyManagerCommon.ParameterJson. Build repeats no validation: an unknown detail
 * value reaching it is treated as standard, and an unknown kind is compared directly with each
 * parameter's kind.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Shared;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// The <c>parameterDetail</c> / <c>parameterKind</c> / <c>parameterNameFilter</c> switches on
    /// <c>get_family_parameters</c>.
    /// </summary>
    internal static class FamilyParameterTable
    {
        /// <summary>
        /// The argument keys are shared by Validate and Build so both parse the same request
        /// fields.
        /// </summary>
        public const string DetailArg = "parameterDetail";
        public const string KindArg = "parameterKind";
        public const string NameFilterArg = "parameterNameFilter";

        /// <summary>
        /// Validates the optional filter/detail arguments BEFORE the dispatcher hop and before
        /// anything opens a file: a typo in <c>parameterKind</c> should cost a parse, not a
        /// Revit round-trip.
        /// </summary>
        public static void Validate(JObject args)
        {
            // A missing detail defaults to 'standard'; surrounding spaces and case are ignored, so
            // ' Complete ' passes.
            string detail = (args != null ? args.Value<string>(DetailArg) : null) ?? "standard";
            string normalizedDetail = detail.Trim();
            if (!normalizedDetail.Equals("standard", StringComparison.OrdinalIgnoreCase)
                && !normalizedDetail.Equals("complete", StringComparison.OrdinalIgnoreCase))
                throw new McpException(McpServerHost.InvalidParams,
                    "Unknown parameterDetail '" + normalizedDetail + "'. Use 'standard' or 'complete'.");

            // Kinds are matched case-insensitively, so 'BUILTIN' passes; Build echoes the caller's
            // trimmed spelling in the output kind field.
            string kind = ((args != null ? args.Value<string>(KindArg) : null) ?? "all").Trim();
            string[] knownKinds = { "all", "userCreated", "builtIn", "shared", "family" };
            if (!knownKinds.Any(k => k.Equals(kind, StringComparison.OrdinalIgnoreCase)))
                throw new McpException(McpServerHost.InvalidParams,
                    "Unknown parameterKind '" + kind + "'. Use 'all', 'userCreated', 'builtIn', 'shared' or 'family'.");
        }

        /// <summary>
        /// Builds the parameter block for the given detail level and filters
        /// (<c>parameterDetail</c>, <c>parameterKind</c>, <c>parameterNameFilter</c>).
        /// </summary>
        public static JObject Build(Document famDoc, FamilyType target, JObject args)
        {
            string detail = (args != null ? args.Value<string>(DetailArg) : null) ?? "standard";
            // Any value other than 'complete' means standard here.
            bool complete = detail.Trim().Equals("complete", StringComparison.OrdinalIgnoreCase);

            string kind = ((args != null ? args.Value<string>(KindArg) : null) ?? "all").Trim();
            // The filter is trimmed at each use; a null or blank filter matches every parameter.
            string nameFilter = args != null ? args.Value<string>(NameFilterArg) : null;

            var allParams = FamilyManagerCommon.ParameterList(famDoc);
            var parameters = new JArray();
            var hiddenParameters = new JArray();
            var hideFromHostGuidance = new ManagedParameters.GuidanceScope();
            int returned = 0;
            foreach (FamilyParameter fp in allParams)
            {
                // A missing definition name becomes empty, so any non-blank name filter drops that
                // parameter.
                string backing = FamilyManagerCommon.DefName(fp) ?? "";
                string parameterKind = FamilyManagerCommon.KindOf(fp);

                if (!KindMatches(kind, parameterKind))
                    continue;
                if (!string.IsNullOrWhiteSpace(nameFilter)
                    && backing.IndexOf(nameFilter.Trim(), StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                // returned counts every parameter that passes the filters, hidden ones included,
                // so parameterCount can exceed the length of the parameters array.
                returned++;
                if (ManagedParameters.TryGetHiddenFamilyRule(fp, out var hiddenRule))
                {
                    hiddenParameters.Add(new JObject
                    {
                        ["name"] = string.IsNullOrEmpty(backing) ? hiddenRule.Name : backing,
                        ["reason"] = "Not used by " + McpServerHost.Product + "; Revit's value here is stale.",
                        ["setWith"] = hideFromHostGuidance.ForFamily(hiddenRule, famDoc)
                    });
                    // Hidden parameters appear only in hiddenParameters, with their setWith
                    // guidance, and not in parameters.
                    continue;
                }

                parameters.Add(FamilyManagerCommon.ParameterJson(famDoc, fp, target, complete));
            }

            var result = new JObject
            {
                ["detail"] = complete ? "complete" : "standard",
                ["kind"] = kind,
                ["parameterCount"] = returned,
                ["totalParameterCount"] = allParams.Count,
                ["parameters"] = parameters
            };
            if (hiddenParameters.Count > 0) result["hiddenParameters"] = hiddenParameters;
            // The note appears whenever a filter dropped something; hidden parameters count as
            // returned, so they alone do not trigger it. Example: 40 parameters with 12 passing
            // gives '12 of 40 parameters shown'.
            if (returned < allParams.Count)
                result["filteredNote"] =
                    $"{returned} of {allParams.Count} parameters shown " +
                    "(parameterKind='" + kind + "'" +
                    (string.IsNullOrWhiteSpace(nameFilter) ? "" : ", parameterNameFilter='" + nameFilter.Trim() + "'") +
                    "). Pass parameterKind:'all' with no parameterNameFilter to see the whole table.";
            return result;
        }

        /// <summary>
        /// 'all' matches everything. 'userCreated' matches any kind except the exact,
        /// case-sensitive 'builtIn'. Other wants compare case-insensitively, so 'shared' matches
        /// 'Shared'.
        /// </summary>
        private static bool KindMatches(string want, string actual)
        {
            if (want.Equals("all", StringComparison.OrdinalIgnoreCase)) return true;
            if (want.Equals("userCreated", StringComparison.OrdinalIgnoreCase))
                return !actual.Equals("builtIn", StringComparison.Ordinal);
            return want.Equals(actual, StringComparison.OrdinalIgnoreCase);
        }
    }
}
