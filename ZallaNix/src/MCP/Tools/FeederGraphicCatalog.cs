/*
 * Reads the feeder graphics of the single-line feeder customization file as flat entries and turns
 * caller references into a graphic, a type and a loaded symbol. EnsureLoaded checks that the file
 * exists in the customization folder and calls FeederGraphics.Load, reporting a missing or
 * unreadable file as a StateConflict error with a kind and the path. All, Resolve and ResolveType
 * read FeederGraphics' group and graphic lists, so they see whatever the last load left there.
 * Resolve picks an entry by file or name, ResolveType picks a type of that file's family, and Load
 * brings the symbol into the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Customization;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    // The feeder graphics of the single-line feeder customization file
    // (OneLineDiagram.FeedersFileName), as the catalog and the tools read them.
    internal static class FeederGraphicCatalog
    {
        /// <summary>
        /// One graphic, flattened together with the id, name and kind of the group it sits in.
        /// </summary>
        internal sealed class Entry
        {
            public string Name;
            public string File;
            public string GroupName;
            public string Kind;   // ocp | feederId | segment | other
            public int GroupId;
        }

        /// <summary>
        /// A null group or any group type other than the three listed maps to "other".
        /// </summary>
        public static string KindOf(OneLineDiagram.FeederGraphics.Group g)
        {
            switch (g?.Type)
            {
                case OneLineDiagram.FeederGraphics.Group.GroupType.OCP:     return "ocp";
                case OneLineDiagram.FeederGraphics.Group.GroupType.ID:      return "feederId";
                case OneLineDiagram.FeederGraphics.Group.GroupType.SEGMENT: return "segment";
                default:                                                    return "other";
            }
        }

        public static void EnsureLoaded(Document doc)
        {
            var folder = UserOptions.CustomizationPath();
            // The null check keeps Path.Combine from throwing on a null folder, so the error below
            // can still report a path.
            var path = System.IO.Path.Combine(folder ?? "", OneLineDiagram.FeedersFileName);
            // A missing folder or file is reported before any load is tried.
            if (string.IsNullOrEmpty(folder) || !System.IO.File.Exists(path))
                throw new McpException(McpErrorCodes.StateConflict,
                    "The feeder graphic catalog " + OneLineDiagram.FeedersFileName +
                    " was not found in the customization folder ('" + folder +
                    "'). The customization folder is set in the desktop's User Options; until it points at a folder holding that file, feeder graphics cannot be listed or placed.",
                    new JObject { ["kind"] = "FeederGraphicsFileMissing", ["path"] = path });
            // Reaching this point means the file exists but the loader still returned false.
            if (!OneLineDiagram.FeederGraphics.Load(doc))
                throw new McpException(McpErrorCodes.StateConflict,
                    path + " could not be read (see the desktop's single-line feeder graphics customization).",
                    new JObject { ["kind"] = "FeederGraphicsFileUnreadable", ["path"] = path });
        }

        /// <summary>
        /// Groups are visited in GroupList order and each group's graphics in list order; a group
        /// with no entry in GraphicList adds nothing.
        /// </summary>
        public static List<Entry> All()
        {
            var list = new List<Entry>();
            foreach (var g in OneLineDiagram.FeederGraphics.GroupList)
            {
                if (!OneLineDiagram.FeederGraphics.GraphicList.TryGetValue(g.Id, out var graphics)) continue;
                foreach (var x in graphics)
                    list.Add(new Entry { Name = x.Name, File = x.File, GroupId = g.Id, GroupName = g.Name, Kind = KindOf(g) });
            }
            return list;
        }

        /// <summary>
        /// Trims and ignores case, so " OCP.rfa" equals "ocp.rfa"; two nulls are equal, while a
        /// null and a non-null string are not.
        /// </summary>
        private static bool Eq(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

        // By file or by name; a name held by several graphics is ambiguous, and the caller
        // is given their files rather than a guess.
        public static Entry Resolve(string graphicRef)
        {
            var all = All();
            // A file match wins over any name match, and the first matching entry is returned.
            var hit = all.FirstOrDefault(e => Eq(e.File, graphicRef));
            if (hit != null) return hit;

            var byName = all.Where(e => Eq(e.Name, graphicRef)).ToList();
            // Ambiguity counts distinct files, so one file listed under the same name in two
            // groups is not ambiguous and its first entry is returned; a name on A.rfa and B.rfa
            // throws an error listing both files.
            if (byName.Select(e => e.File).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
                throw new McpException(McpException.InvalidParams,
                    $"graphic '{graphicRef}' names {byName.Count} different graphics; pass the graphic's file instead.",
                    new JObject { ["kind"] = "GraphicAmbiguous",
                        ["files"] = new JArray(byName.Select(e => e.File).Distinct().Cast<object>().ToArray()) });
            if (byName.Count > 0) return byName[0];
            throw new McpException(McpException.InvalidParams,
                "No feeder graphic '" + graphicRef + "' in " + OneLineDiagram.FeedersFileName + ". list_feeder_graphics lists them.",
                new JObject { ["kind"] = "GraphicNotFound" });
        }

        // The type as the family holds it; an empty reference takes the family's default
        // type, else its first one.
        public static string ResolveType(Document doc, string file, string typeRef)
        {
            // A null type list is treated as empty.
            var types = OneLineDiagram.FeederGraphics.TypeList(file, doc) ?? new List<string>();
            if (string.IsNullOrWhiteSpace(typeRef))
            {
                string def = null;
                // A failure reading the default is ignored; the default then stays null, which
                // matches no type, so the first type is used, or "" when the family has none.
                try { def = OneLineDiagram.GetDefaultTypeFromFamily(file, doc); } catch { }
                return types.FirstOrDefault(t => Eq(t, def)) ?? types.FirstOrDefault() ?? "";
            }
            // An explicit reference must match a type after trimming and ignoring case, and the
            // family's own spelling is returned.
            var hit = types.FirstOrDefault(t => Eq(t, typeRef));
            // The error carries the available types so the caller can pick one.
            if (hit == null)
                throw new McpException(McpException.InvalidParams,
                    "'" + typeRef + "' is not a type of feeder graphic '" + file + "'.",
                    new JObject { ["kind"] = "BadGraphicType", ["types"] = new JArray(types.Cast<object>().ToArray()) });
            return hit;
        }

        // The symbol to place and, beside it, the base line symbol the loader returns with it.
        public static (FamilySymbol symbol, FamilySymbol baseLine) Load(Document doc, string file, string type)
        {
            // Only the symbol is checked; the base line symbol is passed back as the loader gave
            // it.
            OneLineDiagram.LoadFeederSegmentGraphic(file, type, doc, out var symbol, out var baseLine, false);
            if (symbol == null || !symbol.IsValidObject)
                throw new McpException(McpErrorCodes.StateConflict,
                    "Feeder graphic '" + file + "' type '" + type + "' could not be loaded (its file is missing from the customization folder, or the type is not in it).",
                    new JObject { ["kind"] = "GraphicLoadFailed", ["file"] = file, ["type"] = type });
            return (symbol, baseLine);
        }
    }
}
