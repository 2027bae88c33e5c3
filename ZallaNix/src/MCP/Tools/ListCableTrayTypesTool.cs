/*
 * Reads the document's cable tray types and its cable tray size table on Revit's thread and
 * returns both as JSON, with no write. The types are sorted by name, and each one is built
 * together with the document's default type id so that its row can show the default. Sizes come
 * from CableTrayShared.Sizes, which gives an empty list when the size table can't be read.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Lists the document's cable tray types, sorted by name, and its cable tray sizes.
    /// </summary>
    internal static class ListCableTrayTypesTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null request is rejected here instead of being treated as empty, because
            // DocumentTarget.Resolve reads args.
            if (args == null) throw new McpException(McpErrorCode.InvalidParams, "request is required.");
            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                ElementId defaultId = doc.GetDefaultElementTypeId(ElementTypeGroup.CableTrayType);
                JArray types = new JArray();
                foreach (CableTrayType t in McpSort.ByName(new FilteredElementCollector(doc).OfClass(typeof(CableTrayType)).Cast<CableTrayType>(), t => t.Name))
                    types.Add(CurveTypeShared.CableTrayTypeJson(doc, t, defaultId));
                return new JObject
                {
                    { "cableTrayTypeCount", types.Count }, { "cableTrayTypes", types },
                    { "cableTraySizes", CurveTypeShared.SizeListJson(CableTrayShared.Sizes(doc), SpecTypeId.CableTraySize) }
                };
            });
        }
    }
}
