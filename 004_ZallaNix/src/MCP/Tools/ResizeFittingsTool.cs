using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// `resize_fittings` — refits the fittings of the given elements in a single
    /// "Resize fittings" write and returns the resulting summary.
    /// </summary>
    internal static class ResizeFittingsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A missing request is rejected as invalid params before any work is queued on the
            // Revit thread.
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

            // Duplicate ids are dropped below, so an element listed twice is validated and
            // refitted once.
            List<long> ids = ArgParse.RequireElementIds(args, "elementIds");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;

                // Validate every id up front: one bad element fails the whole call
                // before the write starts.
                List<Element> elements = ids.Distinct().Select(id =>
                    MepCurveShared.RequireElement(doc, id, "elementIds entry")).ToList();

                // All refits run inside one named write, so the whole resize undoes as a single
                // step.
                return McpWriteScope.Write(uiapp, doc, "Resize fittings", () =>
                    MepCurveShared.RefitFittings(doc, elements));
            });
        }
    }
}
