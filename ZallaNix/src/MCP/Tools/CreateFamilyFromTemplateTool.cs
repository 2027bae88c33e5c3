/*
 * Creates a new family file from a family template and saves it, with all Revit work done in one
 * RevitDispatcher.RunAsync call. The arguments are checked first. Then ResolveTemplate turns the
 * template argument into an existing template path: either a rooted path, or a name searched under
 * the application's template folder. The target file is guarded against unrequested overwrite and
 * against being open in Revit. Next the family is created, moved to the requested category in its
 * own transaction, and saved with SaveAs. The category and save failures close the unsaved
 * document before throwing. A successful reply carries the family description, the category
 * details and the write scope's warnings.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// manage_families op create_from_template: start a new family from a .rft, optionally under a
/// given category, and save it as a .rfa.
///
/// `template` is an absolute path to a .rft, or a template file name (for example 'Generic Tag.rft')
/// found under Revit's family template folder (`Application.FamilyTemplatePath`). The category is
/// set through OwnerFamily.FamilyCategory inside a transaction and the family is saved with SaveAs.
/// The new family is not loaded into any project.
/// </summary>
internal static class CreateFamilyFromTemplateTool
{
    public static Task<JToken> ExecuteAsync(JObject args)
    {
        // Validation of template and savePath happens before RevitDispatcher.RunAsync is called,
        // so a malformed request throws without any Revit work.
        if (args is null) throw new McpException(ErrorCodes.InvalidParams, "request is required.");

        string? template = args.Value<string>("template");
        if (string.IsNullOrWhiteSpace(template))
            throw new McpException(ErrorCodes.InvalidParams,
                "template is required: an absolute path to a .rft, or a template file name (e.g. 'Generic Tag.rft') to find under Revit's family template folder.");
        // Trimmed so that ' Generic Tag.rft ' resolves the same as 'Generic Tag.rft'; the trimmed
        // value is what the lambda below captures.
        template = template!.Trim();

        string? savePath = args.Value<string>("savePath");
        if (string.IsNullOrWhiteSpace(savePath))
            throw new McpException(ErrorCodes.InvalidParams,
                "savePath is required: the absolute path of the .rfa to create. The family's name is its file name.");
        savePath = savePath!.Trim();
        // A relative name such as 'Tags\MyTag.rfa' is refused here rather than being resolved
        // against the process's current folder.
        if (!Path.IsPathRooted(savePath))
            throw new McpException(ErrorCodes.InvalidParams,
                $"savePath must be an absolute path; got '{savePath}'.",
                new JObject { ["kind"] = "PathNotAbsolute" });
        // The comparison ignores case, so 'MyTag.RFA' passes.
        if (!savePath.EndsWith(".rfa", System.StringComparison.OrdinalIgnoreCase))
            throw new McpException(ErrorCodes.InvalidParams, "savePath must end in .rfa.",
                new JObject { ["kind"] = "NotRfa" });

        // A missing or null overwrite means false; the same flag later becomes
        // SaveAsOptions.OverwriteExistingFile.
        bool overwrite = args.Value<bool?>("overwrite") ?? false;
        // Left untrimmed here; it is trimmed and given its prefix only when non-blank, inside the
        // dispatch.
        string? categoryName = args.Value<string>("category");

        return RevitDispatcher.RunAsync(uiapp =>
        {
            Autodesk.Revit.ApplicationServices.Application app = uiapp.Application;

            // Resolved inside the dispatch because the search root is the running application's
            // FamilyTemplatePath. ResolveTemplate throws for every unresolved case, so tplPath
            // names an existing file with the .rft extension.
            string tplPath = ResolveTemplate(app.FamilyTemplatePath, template, ".rft", "family template");

            // Refuse to overwrite an existing file unless asked to, and never a file that is open
            // in Revit.
            if (File.Exists(savePath))
            {
                // With overwrite false the call stops here, before any document is created; the
                // open-document scan below runs only when replacing was requested.
                if (!overwrite)
                    throw new McpException(ErrorCodes.InvalidParams,
                        $"'{savePath}' already exists. Pass overwrite:true to replace it, or open it with manage_families op open_from_disk.",
                        new JObject { ["kind"] = "FileExists" });
                // Each open document's PathName is compared with the trimmed savePath, ignoring
                // case only.
                foreach (Document open in app.Documents)
                {
                    if (open is not null && open.IsValidObject
                        && string.Equals(open.PathName, savePath, System.StringComparison.OrdinalIgnoreCase))
                        throw new McpException(McpErrorCodes.StateConflict,
                            $"'{savePath}' is open in Revit ('{open.Title}'), so it cannot be overwritten. Close it first.",
                            new JObject { ["kind"] = "FileOpen" });
                }
            }

            // Create the target folder when it is missing.
            string? dir = Path.GetDirectoryName(savePath);
            // A path with no folder part gives an empty dir and is skipped; CreateDirectory also
            // creates any missing parent folders.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                try { Directory.CreateDirectory(dir); }
                catch (Exception ex) { throw new McpException(McpErrorCodes.ServerError, $"Could not create folder '{dir}': {ex.Message}", new JObject { ["kind"] = "CreateFolderFailed" }); }
            }

            // Opened before NewFamilyDocument so that later failures can pass what it intercepted
            // through WithIntercepted and success can attach its warnings; it is disposed when the
            // lambda returns or throws.
            using var scope = new McpWriteScope(uiapp, 1);

            Document? doc;
            try { doc = app.NewFamilyDocument(tplPath); }
            catch (Exception ex)
            {
                throw new McpException(McpErrorCodes.ServerError,
                    $"Revit could not start a family from '{tplPath}': {ex.Message} (a template authored in a newer Revit, or not a family template).",
                    FamilyManagerCommon.WithIntercepted(scope, new JObject { ["kind"] = "TemplateFailed" }));
            }
            // Past this check doc is a family document, which the Close calls and OwnerFamily uses
            // below rely on.
            if (doc is null || !doc.IsFamilyDocument)
                throw new McpException(McpErrorCodes.ServerError, $"Revit returned no family document for '{tplPath}'.",
                    FamilyManagerCommon.WithIntercepted(scope, new JObject { ["kind"] = "RevitReturnedNothing" }));

            // An optional category replaces the one the template carries.
            if (!string.IsNullOrWhiteSpace(categoryName))
            {
                string catName = categoryName!.Trim();
                // 'DuctTerminal' becomes 'OST_DuctTerminal'. The prefix test ignores case, so
                // 'ost_ductterminal' is kept as is and still parses, because TryParse is called
                // with ignoreCase true.
                if (!catName.StartsWith("OST_", System.StringComparison.OrdinalIgnoreCase))
                    catName = "OST_" + catName;

                Category? cat = null;
                BuiltInCategory bic;
                // INVALID is refused even though it parses; a throw from GetCategory is swallowed
                // and, like a null result, leaves cat null.
                if (Enum.TryParse(catName, true, out bic) && bic != BuiltInCategory.INVALID)
                {
                    try { cat = Category.GetCategory(doc, bic); }
                    catch { }
                }

                // Closing without saving here means an unknown category does not leave the new,
                // never-saved family open in Revit.
                if (cat is null)
                {
                    try { doc.Close(false); } catch { /* best-effort */ }
                    throw new McpException(ErrorCodes.InvalidParams,
                        $"category '{categoryName}' is not a category this family can take (a BuiltInCategory name, e.g. OST_DuctTerminal, OST_MechanicalEquipment).",
                        new JObject { ["kind"] = "UnknownCategory" });
                }

                try
                {
                    // FamilyCategory is changed inside a transaction on the family document; the
                    // using disposes the transaction if Commit is never reached.
                    using var t = new Transaction(doc, "Set family category");
                    t.Start();
                    doc.OwnerFamily.FamilyCategory = cat;
                    t.Commit();
                }
                catch (Exception ex)
                {
                    // Same cleanup as for an unknown category: the unsaved family is closed before
                    // the rejection is reported.
                    try { doc.Close(false); } catch { /* best-effort */ }
                    throw new McpException(McpErrorCodes.StateConflict,
                        $"Revit would not make this family a {cat.Name} family: {ex.Message} (a family can only move between model categories, or between annotation categories).",
                        FamilyManagerCommon.WithIntercepted(scope, new JObject { ["kind"] = "CategoryRejected" }));
                }
            }

            // When overwrite is false, an existing file at savePath was already refused above, so
            // SaveAs replaces a file only when the caller asked for it.
            try { doc.SaveAs(savePath, new SaveAsOptions { OverwriteExistingFile = overwrite }); }
            catch (Exception ex)
            {
                try { doc.Close(false); } catch { /* best-effort */ }
                throw new McpException(McpErrorCodes.ServerError, $"Revit could not save the new family to '{savePath}': {ex.Message}",
                    FamilyManagerCommon.WithIntercepted(scope, new JObject { ["kind"] = "SaveFailed" }));
            }

            // Marks the saved document as disk-origin; open_from_disk tells such copies apart from
            // project copies through FamilyDocOrigin.IsFromProject.
            FamilyDocOrigin.MarkFromDisk(doc);

            JObject res = DocumentTarget.DescribeFamilyDocument(doc);
            // These keys extend the shared family description so the caller sees which template
            // file was used.
            res["openedFrom"] = "template";
            res["templatePath"] = tplPath;
            try
            {
                Category? cat = doc.OwnerFamily?.FamilyCategory;
                if (cat is not null)
                {
                    res["familyCategory"] = cat.Name ?? "";
                    // The category id value is cast to BuiltInCategory; IsDefined drops values
                    // that are not enum members, so builtInCategory appears only for built-in
                    // categories.
                    var bic = (BuiltInCategory)cat.Id.GetIdValue();
                    if (Enum.IsDefined(typeof(BuiltInCategory), bic)) res["builtInCategory"] = bic.ToString();
                    // Labels cannot be created through the API in an annotation family.
                    if (cat.CategoryType == CategoryType.Annotation)
                        res["labelsNote"] = "Annotation family: Revit's API cannot create LABELS (the parameter text a tag shows). Load the shared parameters the labels need with edit_family op add_parameter first, then add the labels in Revit's family editor (open the saved .rfa, Create > Label) — the parameters will already be in its list.";
                }
            }
            catch { /* category details are optional */ }
            // Warnings collected while the family was created, recategorised and saved are
            // attached to the reply.
            scope.AttachWarnings(res);
            return res;
        });
    }

    internal static string ResolveTemplate(string templateRoot, string template, string ext, string what)
    {
        // A rooted path skips the folder search and is only checked for the expected extension and
        // for existence.
        if (Path.IsPathRooted(template))
        {
            if (!template.EndsWith(ext, System.StringComparison.OrdinalIgnoreCase))
                throw new McpException(ErrorCodes.InvalidParams, $"template must be a {ext} {what}.",
                    new JObject { ["kind"] = ext == ".rft" ? "NotRft" : "NotRte" });
            if (!File.Exists(template))
                throw new McpException(ErrorCodes.InvalidParams, $"No template at '{template}'.",
                    new JObject { ["kind"] = "TemplateNotFound" });
            return template;
        }

        // A bare name needs the configured template folder; a blank or missing folder is reported
        // as a state conflict, not as a bad parameter.
        if (string.IsNullOrWhiteSpace(templateRoot) || !Directory.Exists(templateRoot))
            throw new McpException(McpErrorCodes.StateConflict,
                $"Revit's {what} folder is not set or does not exist ('{templateRoot}'), so '{template}' cannot be looked up. Pass the template's absolute path.",
                new JObject { ["kind"] = "NoTemplateFolder" });

        // Adds the extension when it is missing: 'Generic Tag' becomes 'Generic Tag.rft', while
        // 'Generic Tag.RFT' is kept as given.
        string want = template.EndsWith(ext, System.StringComparison.OrdinalIgnoreCase) ? template : template + ext;
        string[] all;
        // Every file with the extension anywhere under the root is listed once, and the list is
        // reused for exact matching and for suggestions.
        try { all = Directory.GetFiles(templateRoot, "*" + ext, SearchOption.AllDirectories); }
        catch (Exception ex) { throw new McpException(McpErrorCodes.ServerError, $"Could not read the template folder '{templateRoot}': {ex.Message}", new JObject { ["kind"] = "TemplateFolderUnreadable" }); }

        // A name with folders in it is tried under the template folder first, before falling back
        // to the bare file name
        if (want.IndexOfAny(new[] { '\\', '/' }) >= 0)
        {
            // Forward slashes become backslashes and GetFullPath resolves the result, so
            // 'Annotations/Generic Tag.rft' is looked for at the root's Annotations\Generic
            // Tag.rft.
            string combined = Path.GetFullPath(Path.Combine(templateRoot, want.Replace('/', '\\')));
            if (File.Exists(combined)) return combined;
        }

        // Only the file-name part of each found path is compared, ignoring case. One hit is
        // returned, and several are refused with every match listed.
        var byName = all.Where(p => string.Equals(Path.GetFileName(p), want, System.StringComparison.OrdinalIgnoreCase)).ToList();
        if (byName.Count == 1) return byName[0];
        if (byName.Count > 1)
            throw new McpException(ErrorCodes.InvalidParams,
                $"'{want}' is in more than one folder under '{templateRoot}'. Pass the absolute path of the one you mean.",
                new JObject { ["kind"] = "TemplateAmbiguous", ["matches"] = new JArray(byName.Select(p => (JToken)p).ToArray()) });

        // Suggestions: every word of the asked name in the file name, then any one of them — so
        // 'annotation tag' offers 'Generic Tag.rft' rather than an empty list
        string nameNoExt = Path.GetFileNameWithoutExtension(want);
        // Splits on spaces, hyphens and underscores, so 'Generic_Tag-Metric' gives three words.
        string[] words = nameNoExt.Split(new[] { ' ', '-', '_' }, System.StringSplitOptions.RemoveEmptyEntries);
        var close = all.Where(p => words.All(w => Contains(p, w))).ToList();
        // The fallback ignores words shorter than three characters, so a word like 'of' cannot by
        // itself make a file a suggestion.
        if (close.Count == 0) close = all.Where(p => words.Any(w => w.Length >= 3 && Contains(p, w))).ToList();
        // Files matching more words come first, ties sort by path ignoring case, and paths are
        // shown relative to the root, 40 at most. For 'metric tag', 'Metric Generic Tag.rft' (2
        // words) is listed before 'Generic Tag.rft' (1 word).
        var names = close.OrderByDescending(p => words.Count(w => Contains(p, w)))
                         .ThenBy(p => p, System.StringComparer.OrdinalIgnoreCase)
                         .Select(p => p.Substring(templateRoot.Length).TrimStart('\\', '/'))
                         .Take(40).ToList();
        throw new McpException(ErrorCodes.InvalidParams,
            $"No template named '{want}' under '{templateRoot}'." +
            (names.Count > 0 ? " Close matches: " + string.Join(", ", names) + "." : "") +
            " Pass a name from closeMatches, or an absolute " + ext + " path.",
            new JObject { ["kind"] = "TemplateNotFound", ["templateFolder"] = templateRoot, ["closeMatches"] = new JArray(names.Select(n => (JToken)n).ToArray()) });
    }

    /// <summary>
    /// Only the file name is searched, so a folder name never makes a path a suggestion.
    /// </summary>
    internal static bool Contains(string path, string w) => Path.GetFileName(path).IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0;
}
