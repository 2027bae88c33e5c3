/*
 * Points the session-wide shared-parameter file at an absolute path. The path is trimmed and
 * checked against the server's own bundled file before dispatch. On Revit's thread, the code
 * requires an absolute path and records the previous setting. It creates an empty file only when
 * create is true, then assigns Application.SharedParametersFilename and opens the file to report
 * its groups and parameter counts. The file must exist before it is assigned, and the open comes
 * after the assignment because it reads the newly set path.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// <c>set_shared_parameter_file</c> — point Revit's SESSION-level shared-parameter file
    /// (Manage ▸ Shared Parameters) at a named file/path. This touches the user's Revit
    /// installation + every add-in running in the session.
    ///
    /// Two Revit realities this tool deliberately exposes rather than hides:
    ///
    /// - The setting is per Revit session and user profile — not a document setting. The
    ///   response says so plainly.
    /// - Create:true MUST be explicit. A missing file is a hard failure by default with a clear
    ///   message, and a new empty file is only created when the caller asks.
    /// </summary>
    internal static class SetSharedParameterFileTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            string filePath = args.Value<string>("filePath");
            if (string.IsNullOrWhiteSpace(filePath))
                throw new McpException(McpErrorCodes.InvalidParams, "filePath is required (an absolute path to a shared-parameter .txt).");
            // Trimming happens before the bundled-file refusal and the absolute-path check, so
            // both see the cleaned path.
            filePath = filePath.Trim();

            // The server's OWN bundled file may live in a copy directory that is deleted when
            // Revit closes, while this selection persists in the user's Revit profile, so it
            // would be left naming a file that no longer exists.
            DorleRaSharedParameterFile.RefuseFor(
                "manage_parameters op set_shared_file", filePath,
                "the bundled file lives next to the add-in DLL, often in a per-run copy that is deleted when " +
                "Revit closes, and this setting persists in the user's Revit profile — it would be left " +
                "pointing at nothing.");

            // Only a literal true enables creation; a missing value, null or false all mean false.
            bool create = args.Value<bool?>("create") == true;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var app = uiapp.Application;
                // The absolute-path check runs on Revit's thread against the machine running Revit
                // and fails with kind PathNotAbsolute.
                if (!Path.IsPathRooted(filePath))
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"filePath must be an absolute path on the machine running Revit; got '{filePath}'.",
                        new JObject { ["kind"] = "PathNotAbsolute" });

                string previousPath = null;
                // The previous path is read before it is overwritten so the response can show what
                // was replaced; a failed read is reported as "".
                try { previousPath = app.SharedParametersFilename; } catch { }

                bool createdFile = false;
                // An existing file is used as it is, and create is ignored in that case.
                if (!File.Exists(filePath))
                {
                    if (!create)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"No file at '{filePath}'. Pass create:true to start a new (empty) shared-parameter " +
                            "file there, or give the path of an existing one.",
                            new JObject { ["kind"] = "FileNotFound" });

                    try
                    {
                        string dir = Path.GetDirectoryName(filePath);
                        // Missing parent directories are created first; an empty directory name,
                        // as for a root path, skips this step.
                        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                            Directory.CreateDirectory(dir);
                        // The new file is written with empty content, which is why the open below
                        // may report it as empty.
                        File.WriteAllText(filePath, "");
                        createdFile = true;
                    }
                    catch (Exception ex)
                    {
                        // Any I/O error while creating becomes ServerError with kind CreateFailed,
                        // and the session setting is left unchanged.
                        throw new McpException(McpErrorCodes.ServerError,
                            $"Could not create '{filePath}': {ex.Message}",
                            new JObject { ["kind"] = "CreateFailed" });
                    }
                }

                try
                {
                    // The session setting is changed only after the file exists, so it never names
                    // a file that was about to be created but failed.
                    app.SharedParametersFilename = filePath;
                }
                catch (Exception ex)
                {
                    throw new McpException(McpErrorCodes.ServerError,
                        $"Revit would not accept '{filePath}' as the shared-parameter file: {ex.Message}",
                        new JObject { ["kind"] = "SetFileFailed" });
                }

                DefinitionFile opened = null;
                // A failed open is swallowed; a null result leads to the warning branch instead of
                // an error.
                try { opened = app.OpenSharedParameterFile(); } catch { }

                var result = new JObject
                {
                    ["filePath"] = filePath,
                    ["previousFilePath"] = previousPath ?? "",
                    ["created"] = createdFile,
                    ["opened"] = opened != null
                };
                if (opened != null)
                {
                    bool ro = false;
                    // If IsReadOnly cannot be read, the file is reported as not read-only.
                    try { ro = opened.IsReadOnly; } catch { }
                    result["isReadOnly"] = ro;
                    var groups = new JArray();
                    int total = 0;
                    try
                    {
                        // Example: two groups holding 3 and 5 definitions give groupCount 2 and
                        // parameterCount 8.
                        foreach (DefinitionGroup g in opened.Groups)
                        {
                            int defCount = 0;
                            // Definitions are counted by enumerating them; if enumeration throws
                            // partway, the partial count is kept.
                            try { foreach (Definition d in g.Definitions) defCount++; } catch { }
                            total += defCount;
                            groups.Add(new JObject
                            {
                                ["name"] = SharedParameterFileScope.SafeName(g),
                                ["parameterCount"] = defCount
                            });
                        }
                    }
                    catch { }
                    result["groupCount"] = groups.Count;
                    result["parameterCount"] = total;
                    result["groups"] = groups;
                }
                else
                {
                    // The path has already been assigned at this point, so this is a warning and
                    // not a failure.
                    result["warnings"] = new JArray
                    {
                        $"Revit accepted the path but returned no shared-parameter file for '{filePath}'. It " +
                        "may not be a shared-parameter file. A newly created empty file reads as empty until " +
                        "the first parameter is added, which is normal."
                    };
                }

                // The note is attached on both branches, as the setting has already changed either
                // way.
                result["note"] = "This is an APPLICATION-level Revit setting (Manage > Shared Parameters), not a " +
                                 "per-document one: it affects this whole Revit session and every add-in in it, " +
                                 "and it persists after Revit restarts. DorleRa's own commands " +
                                 "temporarily repoint it at their bundled file and restore it, so do not " +
                                 "assume this value is still current later — the shared-parameter tools all " +
                                 "accept a per-call sharedParameterFile for exactly that reason.";
                return result;
            });
        }
    }
}
