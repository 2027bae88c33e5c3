using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP.Tools;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// list_documents: the documents open in the Revit session, as DocumentTarget.ListDocuments
/// describes them.
/// </summary>
internal static class ListDocumentsTool
{
    /// <summary>
    /// Runs on Revit's thread through RevitDispatcher, because the document list can only be read
    /// inside the API context.
    /// </summary>
    public static Task<JToken> ExecuteAsync()
        => RevitDispatcher.RunAsync(uiapp => (JToken)new JObject
        {
            ["documents"] = DocumentTarget.ListDocuments(uiapp)
        });
}
