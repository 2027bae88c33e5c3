/*
 * Gives the project-side rename tools shared helpers. They check that the target is a writable
 * project document, validate and trim a new name against a set of forbidden characters, and read
 * element names and categories without letting exceptions escape. They also list a family's types
 * sorted by name and count a type's placed instances, using -1 to mean unknown.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>Shared helpers for the tools that rename in a PROJECT document.</summary>
    internal static class ProjectRenameCommon
    {
        /// <summary>
        /// Any of these characters anywhere in a new name makes ValidateNewName reject it.
        /// </summary>
        private static readonly char[] Forbidden = { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' };

        /// <summary>
        /// familySideTool is only used in the error message, to point the caller at the tool that
        /// works inside a family. The family-document check runs before the read-only check, so a
        /// read-only family reports NotAProjectDocument.
        /// </summary>
        public static Document ResolveProject(UIApplication uiapp, JObject args, string familySideTool)
        {
            var doc = DocumentTarget.Resolve(uiapp, args).Document;
            if (doc.IsFamilyDocument)
                throw new McpException(McpErrorCodes.StateConflict,
                    "'" + doc.Title + "' is a family document. This tool renames in a PROJECT; inside an open family use " + familySideTool + ".",
                    new JObject { ["kind"] = "NotAProjectDocument" });
            if (doc.IsReadOnly)
                throw new McpException(McpErrorCodes.StateConflict, "'" + doc.Title + "' is read-only, so nothing in it can be renamed.",
                    new JObject { ["kind"] = "DocumentReadOnly" });
            return doc;
        }

        /// <summary>
        /// Returns "" for a null element or when reading Name throws, so callers can compare and
        /// sort without null checks.
        /// </summary>
        public static string SafeName(Element e)
        {
            try { return e?.Name ?? ""; } catch { return ""; }
        }

        public static string CategoryName(Element e)
        {
            try { return e?.Category?.Name; } catch { return null; }
        }

        /// <summary>
        /// The name is trimmed before the character check, and the trimmed value is returned. For
        /// "A:B", IndexOfAny returns 1, so the error names ':'.
        /// </summary>
        public static string ValidateNewName(JObject args)
        {
            string name = args.Value<string>("newName");
            if (string.IsNullOrWhiteSpace(name))
                throw new McpException(McpErrorCodes.InvalidParams, "newName is required.");
            name = name.Trim();
            int bad = name.IndexOfAny(Forbidden);
            if (bad >= 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"'{name}' contains '{name[bad]}', which Revit does not allow in a name. Forbidden: {new string(Forbidden)}",
                    new JObject { ["kind"] = "NameInvalid" });
            return name;
        }

        /// <summary>
        /// If collecting the symbols throws partway through, the types found so far are still
        /// returned. Sorting is by name, ignoring case.
        /// </summary>
        public static JArray TypesJson(Family family)
        {
            var doc = family.Document;
            var symbols = new List<FamilySymbol>();
            try
            {
                foreach (var id in family.GetFamilySymbolIds())
                {
                    if (doc.GetElement(id) is FamilySymbol fs) symbols.Add(fs);
                }
            }
            catch { }

            var list = new JArray();
            foreach (var fs in symbols.OrderBy(s => SafeName(s), System.StringComparer.OrdinalIgnoreCase))
                list.Add(new JObject { ["id"] = fs.Id.GetIdValue(), ["name"] = SafeName(fs) });
            return list;
        }

        /// <summary>
        /// Returns -1 for a null symbol or a failed count, which callers use to mean unknown. 0 is
        /// a real count.
        /// </summary>
        public static int InstanceCount(Document doc, FamilySymbol symbol)
        {
            if (symbol == null) return -1;
            try
            {
                return new FilteredElementCollector(doc)
                    .WherePasses(new FamilyInstanceFilter(doc, symbol.Id))
                    .GetElementCount();
            }
            catch
            {
                return -1;
            }
        }
    }
}
