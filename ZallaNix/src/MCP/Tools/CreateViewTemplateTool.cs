using System.Threading.Tasks;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// create_view_template — a view template (isTemplate view) from an existing
    /// view, via View.CreateViewTemplate ("Create view template"). name = the template's
    /// name; assign = true also applies the new template to the source view.
    /// </summary>
    internal static class CreateViewTemplateTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null)
                throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            // viewId must be present; a JSON null is treated the same as a missing value.
            long viewId = args.Value<long?>("viewId")
                ?? throw new McpException(McpErrorCodes.InvalidParams, "viewId is required.");
            string name = args.Value<string>("name");
            if (string.IsNullOrWhiteSpace(name))
                throw new McpException(McpErrorCodes.InvalidParams, "name is required.");
            // Without an assign value, the template is created but the source view keeps its
            // current template.
            bool assign = args.Value<bool?>("assign") ?? false;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                // targeting first: a bad doc/file is a param error before any model touch
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                var doc = uidoc.Document;
                // Here the source view may not be a template, unlike in edit_view where templates
                // are allowed.
                var src = ViewToolsShared.RequireView(doc, viewId, "viewId");
                return McpWriteScope.Write(uiapp, doc, "Create view template", () =>
                {
                    // Creating the template and naming it happen in the same write, so a name that
                    // SetName rejects does not leave an unnamed template behind when the write
                    // fails.
                    var tpl = src.CreateViewTemplate();
                    ViewToolsShared.SetName(tpl, name);
                    if (assign)
                        src.ViewTemplateId = tpl.Id;
                    return new JObject
                    {
                        ["templateId"] = tpl.Id.GetIdValue(),
                        ["templateName"] = tpl.Name,
                        ["viewType"] = tpl.ViewType.ToString(),
                        ["sourceViewId"] = src.Id.GetIdValue(),
                        ["assigned"] = assign
                    };
                });
            });
        }
    }
}
