/*
 * Checks the request and parses the element ids first, then on the Revit dispatcher resolves the
 * target document, looks up each distinct id, and refits fittings for all of those elements inside
 * one "Resize fittings" write.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// resize_fittings — refits the fittings of each named element (duplicate ids are
    /// ignored) inside a single "Resize fittings" write.
    /// </summary>
    internal static class ResizeFittingsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args is null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            // Ids are parsed before anything is queued on the Revit dispatcher.
            var ids = ArgParse.RequireElementIds(args, "elementIds");
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                // ToList runs every lookup before the write begins, so a lookup that fails does so
                // before any change is made.
                var elements = ids.Distinct().Select(id =>
                    MepCurveShared.RequireElement(doc, id, "elementIds entry")).ToList();
                return McpWriteScope.Write(uiapp, doc, "Resize fittings",
                    () => MepCurveShared.RefitFittings(doc, elements));
            });
        }
    }
}
