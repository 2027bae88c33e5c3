using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Kind sniffing shared by connect_runs and split_run, which take an
    /// elementId and dispatch on whichever run kind it names.
    /// </summary>
    internal static class RunKinds
    {
        private const string Kinds = "conduit or cable tray";

        /// <summary>Dispatches the request to the handler for the run named by elementId.</summary>
        public static async Task<JToken> RouteAsync(
            JObject args, string tool,
            System.Func<string, System.Func<JObject, Task<JToken>>> byKind)
        {
            if (args == null)
                throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

            // A missing or null elementId reads as null here and is reported as required.
            long? raw = ((JToken)args).Value<long?>("elementId");
            if (!raw.HasValue) throw new McpException(McpErrorCodes.InvalidParams, "elementId is required.");
            long id = raw.Value;

            // Only the kind leaves this Revit-thread call. The handler runs afterwards as a
            // separate step and resolves the document and element again from args.
            string kind = await RevitDispatcher.RunAsync(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                Element element = doc.GetElement(id.MakeElementId());
                if (element == null)
                    throw new McpException(-32002, $"elementId {id} does not exist.",
                        new JObject { ["kind"] = "NotFound" });

                string found = KindOf(element);
                // Elements other than conduit or cable tray fail with kind "NotARun" and the id,
                // so callers can tell this apart from a missing element.
                if (found == null)
                    throw new McpException(-32002,
                        $"{tool}: elementId {id} ({element.Category?.Name ?? element.GetType().Name}) is not a {Kinds}.",
                        new JObject { ["kind"] = "NotARun", ["elementId"] = id });

                return found;
            }).ConfigureAwait(false);

            // byKind picks the handler from the kind string, and it receives the untouched args.
            return await byKind(kind)(args).ConfigureAwait(false);
        }

        /// <returns>Canonical kind, or null for any other element.</returns>
        private static string KindOf(Element e)
        {
            // These strings must match the switch arms in connect_runs and split_run.
            if (e is Conduit) return "conduit";
            if (e is CableTray) return "cableTray";
            return null;
        }
    }
}
