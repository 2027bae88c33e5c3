/*
 * Sets Project Information parameters from a JSON object of name to value, in two phases inside
 * the Revit dispatcher. First every name is resolved and checked against the document's Project
 * Information, and if any fails, nothing is written. Then all accepted values are set in one
 * McpWriteScope write, recording each parameter's value before and after. A document without
 * Project Information gives StateConflict; bad names or values give InvalidParams.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// edit_project_info: set Project Information parameters by name.
    /// </summary>
    internal static class EditProjectInfoTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // Null args, a values key that is not an object, or an empty object are all refused
            // before any Revit work is dispatched.
            if (!(args?["values"] is JObject values) || !values.HasValues)
                throw new McpException(McpErrorCodes.InvalidParams, "values is required: {parameter: value, …}, e.g. {\"Project Name\": \"Main Street Clinic\"}.");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                ProjectInfo pi = doc.ProjectInformation
                    ?? throw new McpException(McpErrorCodes.StateConflict, "This document has no Project Information.",
                        new JObject { ["kind"] = "NoProjectInformation" });

                // Resolve and check every name before changing anything: a bad one refuses the whole call.
                var targets = new List<(string Name, Parameter Param, string Text)>();
                var problems = new List<string>();
                foreach (JProperty p in values.Properties())
                {
                    Parameter param = ArgParse.ResolveParameterOnElement(pi, p.Name);
                    // Checks run in order (missing, read-only, computed), so each name reports
                    // only its first problem; messages use the definition's name once it is found.
                    if (param == null)                           problems.Add($"'{p.Name}' is not a Project Information parameter");
                    else if (param.IsReadOnly)                   problems.Add($"'{param.Definition.Name}' is read-only");
                    else if (ManagedParameters.IsManagedOutput(param))
                        problems.Add($"'{param.Definition.Name}' is computed by {McpServerHost.Product}");
                    else
                    {
                        string text = ProjectSettingsShared.ValueText(p.Value);
                        // Yes/no text is normalized to "1" or "0" for SetTyped; unrecognized text
                        // records a problem, and continue keeps that name out of targets.
                        if (ProjectSettingsShared.IsYesNo(param.Definition))
                        {
                            bool? yn = ProjectSettingsShared.YesNo(text);
                            if (yn == null) { problems.Add($"'{param.Definition.Name}' is yes/no; '{text}' is neither"); continue; }
                            text = yn.Value ? "1" : "0";
                        }
                        targets.Add((p.Name, param, text));
                    }
                }
                // Every problem is reported in one error, so a caller can correct all names at
                // once.
                if (problems.Count > 0)
                    throw new McpException(McpErrorCodes.InvalidParams, string.Join("; ", problems) + ". describe_project_settings sections ['project_info'] " +
                        "lists the parameters and which are read-only.",
                        new JObject { ["kind"] = "BadParameter" });

                var changes = new JArray();
                // changes is filled by the closure during the write; the counts are added to
                // Write's returned object only after the write scope finishes.
                JObject result = McpWriteScope.Write(uiapp, doc, "Edit project information", () =>
                {
                    foreach (var (_, param, text) in targets)
                    {
                        // before is read just ahead of SetTyped, and after is read back from the
                        // parameter, so it shows the stored value rather than the input text.
                        JToken before = ProjectSettingsShared.ParamValue(doc, param);
                        SetParameterTool.SetTyped(param, text);
                        changes.Add(new JObject
                        {
                            ["parameter"] = param.Definition.Name,
                            ["before"]    = before,
                            ["after"]     = ProjectSettingsShared.ParamValue(doc, param),
                        });
                    }
                    return new JObject();
                });
                result["changedCount"] = changes.Count;
                result["changes"] = changes;
                return (JToken)result;
            });
        }
    }
}
