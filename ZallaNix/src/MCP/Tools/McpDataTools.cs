using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ADB = Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Opens Revit's shared-parameter file, optionally swapping in another file for one call
    /// and putting the session's previous file back on dispose.
    /// </summary>
    internal sealed class SharedParameterFileScope : IDisposable
    {
        private readonly Autodesk.Revit.ApplicationServices.Application _app;
        private readonly string _previous;
        private readonly bool _swapped;

        public ADB.DefinitionFile File { get; }
        public string FilePath { get; }
        public bool UsedOverride { get { return _swapped; } }
        public string RestoresTo { get { return _previous; } }
        /// <summary>True when the '<see cref="DorleRaSharedParameterFile.Keyword"/>' keyword
        /// was resolved to the add-in folder's copy.</summary>
        public bool IsDorleRaFile { get; }

        public SharedParameterFileScope(Autodesk.Revit.ApplicationServices.Application app, string overridePath)
        {
            if (app == null) throw new McpException(McpErrorCodes.ServerError, "No Revit application.");
            _app = app;
            // Captured before any override so Dispose can put the session's file back; a getter
            // that throws is read as null, and Restore then writes an empty filename.
            _previous = SafeGet();

            if (DorleRaSharedParameterFile.IsKeyword(overridePath))
            {
                // The keyword becomes an absolute path to the add-in's copy and then goes through
                // the same rooted and existence checks as any path; Resolve throws before anything
                // is swapped.
                overridePath = DorleRaSharedParameterFile.Resolve();
                IsDorleRaFile = true;
            }

            if (!string.IsNullOrWhiteSpace(overridePath))
            {
                // Only surrounding whitespace is trimmed; a relative path is refused because
                // Revit's working directory is not the caller's.
                string full = overridePath.Trim();
                if (!Path.IsPathRooted(full)) throw new McpException(McpErrorCodes.InvalidParams,
                    "sharedParameterFile must be an absolute path on the machine running Revit; got '" + full + "'.",
                    new JObject { ["kind"] = "PathNotAbsolute" });
                if (!System.IO.File.Exists(full)) throw new McpException(McpErrorCodes.InvalidParams,
                    "No shared-parameter file at '" + full + "'. Create it with manage_parameters op set_shared_file(create:true), or pass the path of an existing one.",
                    new JObject { ["kind"] = "FileNotFound" });
                try { _app.SharedParametersFilename = full; }
                catch (Exception ex) { throw new McpException(McpErrorCodes.ServerError,
                    "Revit would not accept '" + full + "' as the shared-parameter file: " + ex.Message,
                    new JObject { ["kind"] = "SetFileFailed" }); }
                // Set only after the filename assignment succeeds, so a rejected override leaves
                // Restore with nothing to undo and the session file untouched.
                _swapped = true;
            }

            // Read back from Revit rather than reusing the override, so with no override the
            // session's own setting is what gets checked and reported.
            string path = SafeGet();
            if (string.IsNullOrWhiteSpace(path))
            {
                // Every failure after a swap restores first, because a constructor that throws is
                // never disposed by a using block and the override would otherwise stay set for
                // the session.
                Restore();
                throw new McpException(McpErrorCodes.StateConflict,
                    "Revit has no shared-parameter file set. Pass sharedParameterFile with an absolute path, or set one for the session with manage_parameters op set_shared_file.",
                    new JObject { ["kind"] = "NoSharedParameterFile" });
            }
            FilePath = path;

            ADB.DefinitionFile df = null;
            try { df = _app.OpenSharedParameterFile(); }
            catch (Exception ex) { Restore(); throw new McpException(McpErrorCodes.ServerError,
                "Revit could not open the shared-parameter file '" + path + "': " + ex.Message,
                new JObject { ["kind"] = "OpenFailed" }); }
            // Only report "no file set" when we genuinely saw none. If the API handed
            // back nothing for a non-empty filename (missing file, empty/non-shared
            // file, permissions), say so — misreporting it as "no file set" sends the
            // caller hunting for a setting that isn't the problem.
            if (df == null) { Restore(); throw new McpException(McpErrorCodes.StateConflict,
                "Revit returned nothing for the shared-parameter file '" + path + "'. It is missing, unreadable, or not a shared-parameter file (Revit writes these as a tab-delimited .txt with a *META header).",
                new JObject { ["kind"] = "OpenReturnedNothing", ["filePath"] = path }); }
            File = df;
        }

        private string SafeGet() { try { return _app.SharedParametersFilename; } catch { return null; } }

        private void Restore()
        {
            if (!_swapped) return;
            // Swallowed so Dispose never throws while another exception may already be unwinding;
            // a null previous value becomes an empty string.
            try { _app.SharedParametersFilename = _previous ?? ""; } catch { }
        }
        public void Dispose() { Restore(); }

        // ---------- groups & definitions ----------

        public List<ADB.DefinitionGroup> Groups()
        {
            var list = new List<ADB.DefinitionGroup>();
            try { foreach (ADB.DefinitionGroup g in File.Groups) list.Add(g); } catch { }
            return list;
        }

        public List<KeyValuePair<ADB.DefinitionGroup, ADB.ExternalDefinition>> Definitions(string groupName = null)
        {
            var list = new List<KeyValuePair<ADB.DefinitionGroup, ADB.ExternalDefinition>>();
            foreach (ADB.DefinitionGroup g in Groups())
            {
                string grp = SafeName(g);
                // An empty or whitespace group name means every group; otherwise the match is
                // case-insensitive on the trimmed name.
                if (!string.IsNullOrWhiteSpace(groupName) && !string.Equals(grp, groupName.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    // A group that throws while enumerating is skipped as a whole, so the result
                    // may silently omit its definitions.
                    foreach (ADB.Definition d in g.Definitions)
                    {
                        // Only ExternalDefinition entries are kept, since the GUID and the other
                        // shared-parameter properties used here live on that type.
                        var ext = d as ADB.ExternalDefinition;
                        if (ext != null) list.Add(new KeyValuePair<ADB.DefinitionGroup, ADB.ExternalDefinition>(g, ext));
                    }
                }
                catch { }
            }
            return list;
        }

        public ADB.DefinitionGroup FindGroup(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            // The indexer is tried first as an exact lookup; when it returns nothing or throws, a
            // case-insensitive scan over all groups follows.
            try { ADB.DefinitionGroup g = File.Groups[name.Trim()]; if (g != null) return g; }
            catch { }
            return Groups().FirstOrDefault(g => string.Equals(SafeName(g), name.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Resolves a shared parameter to exactly one definition. Failures are typed so an
        /// agent can branch: -32002 the name is not in the file (with close matches), and
        /// -32602 when the name is missing or ambiguous — two groups can hold
        /// two DIFFERENT parameters that share a name, and writing the wrong one is silent.
        /// Never guesses among several groups.
        /// </summary>
        public ADB.ExternalDefinition RequireDefinition(string nameOrGuid, string groupName)
        {
            if (string.IsNullOrWhiteSpace(nameOrGuid)) throw new McpException(McpErrorCodes.InvalidParams, "The shared parameter's name (or GUID) is required.");
            string want = nameOrGuid.Trim();
            var all = Definitions(groupName);

            Guid asGuid;
            // Text that parses as a GUID is matched on GUID only and never on name, so a parameter
            // whose name looks like a GUID is not found this way.
            if (Guid.TryParse(want, out asGuid))
            {
                // SafeGuid turns a read failure into Guid.Empty, so a request for the empty GUID
                // can match definitions whose GUID could not be read.
                var byGuid = all.Where(p => SafeGuid(p.Value) == asGuid).ToList();
                if (byGuid.Count == 1) return byGuid[0].Value;
                if (byGuid.Count == 0) throw new McpException(McpErrorCodes.NotFound,
                    string.Format("No shared parameter with GUID {0} in '{1}'", asGuid, FilePath) +
                    (string.IsNullOrWhiteSpace(groupName) ? "." : " group '" + groupName + "'.") +
                    " Call list_shared_parameters to see what the file holds.",
                    new JObject { ["kind"] = "SharedParameterNotFound" });
                // A GUID should be unique anyway; if the file somehow repeats it, take the first.
                return byGuid[0].Value;
            }

            // Exact name match, case-insensitive; a name in two groups yields two entries here,
            // and the ambiguity check below refuses to choose.
            var matches = all.Where(p => string.Equals(SafeDefName(p.Value), want, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 0)
            {
                // Close matches are names containing the request as a substring, with
                // case-insensitive duplicates removed and capped at 15; for example "Load" can
                // suggest "Panel Load" and "Load Class".
                var near = all.Select(p => SafeDefName(p.Value)).Where(n => n != null && n.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Take(15).ToList();
                throw new McpException(McpErrorCodes.NotFound,
                    "No shared parameter named '" + want + "' in '" + FilePath + "'" +
                    (string.IsNullOrWhiteSpace(groupName) ? "." : " group '" + groupName + "'.") +
                    (near.Count > 0 ? " Close matches: " + string.Join(", ", near) + "." : "") +
                    " Call list_shared_parameters (with nameFilter) to search the file.",
                    new JObject { ["kind"] = "SharedParameterNotFound", ["closeMatches"] = new JArray(near.Select(n => (JToken)n).ToArray()) });
            }
            // More than one match means several groups hold that name, since groups were already
            // filtered by groupName when one was given.
            if (matches.Count > 1) throw new McpException(McpErrorCodes.InvalidParams,
                string.Format("'{0}' appears in {1} groups of '{2}' ", want, matches.Count, FilePath) +
                "(" + string.Join(", ", matches.Select(m => "'" + SafeName(m.Key) + "'")) + "), and they are different parameters with different GUIDs. Pass sharedParameterGroup to say which.",
                new JObject { ["kind"] = "SharedParameterAmbiguous", ["groups"] = new JArray(matches.Select(m => (JToken)SafeName(m.Key)).ToArray()) });
            return matches[0].Value;
        }

        /// <summary>
        /// Returns an empty string on null or failure so message building and comparisons never
        /// meet null.
        /// </summary>
        public static string SafeName(ADB.DefinitionGroup g) { try { return g?.Name ?? ""; } catch { return ""; } }
        /// <summary>
        /// Unlike SafeName this returns null when reading the name throws, which is why the
        /// close-match filter and DefinitionJson check for null.
        /// </summary>
        public static string SafeDefName(ADB.ExternalDefinition d) { try { return d?.Name ?? ""; } catch { return null; } }
        private static Guid SafeGuid(ADB.ExternalDefinition d) { try { return d.GUID; } catch { return Guid.Empty; } }

        public static JObject DefinitionJson(ADB.DefinitionGroup group, ADB.ExternalDefinition def, bool complete)
        {
            string grp = SafeName(group);
            // When the caller passes no group, or its name is empty, the definition's OwnerGroup
            // is used so the JSON still names a group.
            if (string.IsNullOrEmpty(grp))
            {
                try { grp = SafeName(def.OwnerGroup); } catch { }
            }
            var o = new JObject { ["name"] = SafeDefName(def) ?? "", ["sharedParameterGroup"] = grp };
            try { o["guid"] = def.GUID.ToString(); } catch { }
            try
            {
                ADB.ForgeTypeId ft = def.GetDataType();
                // An empty ForgeTypeId carries no type, so no dataTypeId is written; parameterType
                // is added only when the id is a spec that has a display label.
                if (ft != null && !ft.Empty())
                {
                    o["dataTypeId"] = ft.TypeId;
                    if (ADB.SpecUtils.IsSpec(ft)) o["parameterType"] = ADB.LabelUtils.GetLabelForSpec(ft);
                }
            }
            catch { }
            // Each optional property is read in its own try so one failing getter drops only that
            // field, not the whole object.
            if (complete)
            {
                try { o["visible"] = def.Visible; } catch { }
                try { o["userModifiable"] = def.UserModifiable; } catch { }
                try { o["hideWhenNoValue"] = def.HideWhenNoValue; } catch { }
                try { if (!string.IsNullOrEmpty(def.Description)) o["description"] = def.Description; } catch { }
                try { ADB.ForgeTypeId gt = def.GetGroupTypeId(); if (gt != null && !gt.Empty()) o["defaultGroup"] = ADB.LabelUtils.GetLabelForGroup(gt); } catch { }
            }
            return o;
        }

        /// <summary>A sentence-ready list of what the file's groups actually are.</summary>
        public string GroupsForMessage()
        {
            var names = Groups().Select(g => "'" + SafeName(g) + "'").ToList();
            // The empty-file wording points the caller toward createGroup:true, because with no
            // groups there is nothing to choose from.
            return names.Count == 0 ? "the file has no groups yet — pass createGroup:true to add the first one" : "existing groups: " + string.Join(", ", names);
        }

        public JObject Header()
        {
            bool ro = false; try { ro = File.IsReadOnly; } catch { }
            var h = new JObject { ["filePath"] = FilePath, ["isReadOnly"] = ro };
            if (IsDorleRaFile) h["dorleRaFile"] = true;
            // The note is added only when this call swapped the file, reminding the caller that
            // the change lasted for this call alone.
            if (_swapped) h["note"] = "sharedParameterFile was applied for this call only; Revit's session-wide shared-parameter file is back to '" + _previous + "'. Use manage_parameters op set_shared_file to change it for the session.";
            return h;
        }
    }

    /// <summary>
    /// The keyword <c>sharedParameterFile</c> accepts instead of a path:
    /// <code>"sharedParameterFile": "DorleRa"</code>.
    /// It resolves to <see cref="DMParameters.SharedParametersFilename"/> in the add-in's own folder.
    /// </summary>
    internal static class DorleRaSharedParameterFile
    {
        /// <summary>The string an agent passes. Case-insensitive, space-insensitive.</summary>
        public const string Keyword = "DorleRa";

        /// <summary>
        /// True when <paramref name="value"/> names the keyword rather than a path — trimmed and
        /// case/space-insensitive — so the agent cannot skip the expansion by
        /// writing "DorleRa" instead of "DorleRa".
        /// </summary>
        public static bool IsKeyword(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            // Spaces anywhere are removed before the comparison, so "Galva To" and " dorlera "
            // both count as the keyword.
            return string.Equals(value.Trim().Replace(" ", ""), Keyword, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The copy in the add-in folder. Throws when the folder or the file cannot be found.
        /// </summary>
        public static string Resolve()
        {
            string name = DMParameters.SharedParametersFilename;
            string dir = null;
            // Assembly.Location can be empty or throw for some load contexts; both end in the
            // missing-folder error below.
            try { dir = Path.GetDirectoryName(typeof(DMParameters).Assembly.Location); } catch { }
            if (string.IsNullOrEmpty(dir)) throw new McpException(McpErrorCodes.ServerError,
                "Could not find the " + McpServerHost.Product + " add-in folder (the assembly reports no location), so '" + name +
                "' cannot be located. Pass its absolute path instead.",
                new JObject { ["kind"] = "DorleRaFileNotFound", ["fileName"] = name });
            string path = Path.Combine(dir, name);
            // This check is repeated later in the scope constructor, but here the error names the
            // add-in's file and points to reinstalling.
            if (!File.Exists(path)) throw new McpException(McpErrorCodes.ServerError,
                "The DorleRa shared-parameter file is missing: '" + path + "'. The " + McpServerHost.Product +
                " installation is incomplete; reinstall, or pass the path of a copy.",
                new JObject { ["kind"] = "DorleRaFileNotFound", ["filePath"] = path });
            return path;
        }

        /// <summary>
        /// For tools that WRITE a shared-parameter file: the keyword is refused with an error.
        /// </summary>
        public static void RefuseFor(string toolName, string value, string why)
        {
            // Values that are not the keyword, including null or blank, pass through untouched for
            // the tool's own path handling.
            if (!IsKeyword(value)) return;
            throw new McpException(McpErrorCodes.StateConflict, toolName + " does not accept 'DorleRa': " + why +
                " Use 'DorleRa' with list_shared_parameters, edit_family op add_parameter or manage_parameters op bind, which read it for one call only.",
                new JObject { ["kind"] = "DorleRaFileReadOnly" });
        }
    }
}
