/*
 * Builds JSON descriptions of views, elements and window zoom state for the view tools. Most Revit
 * reads are wrapped so that a throwing property blanks or drops its one field instead of failing
 * the whole object. ViewInfo has a lean form used for listings. ZoomCorners returns null rather
 * than throwing, so callers add the field only when it is non-null.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;
using ZallaNix.MCP.Tools;

namespace ZallaNix.MCP.Tools {

    // Shared read-back helpers for the view tools.
    internal static class ViewContextShared {

        // One view's identity + placement.
        // lean=true emits ONLY id/name/viewType/isActive.
        public static JObject ViewInfo(View v, ElementId activeId, bool lean = false) {
            // isActive needs a non-null activeId, so a caller passes null to mark no view as
            // active.
            JObject o = new JObject {
                ["id"] = DmExtensions.GetIdValue(v.Id), ["name"] = Safe(() => v.Name),
                ["viewType"] = Safe(() => v.ViewType.ToString()),
                ["isActive"] = activeId != null && activeId == v.Id
            };
            if (lean) return o;
            o["isTemplate"] = v.IsTemplate;
            // When the CanBePrinted read throws, the field is simply omitted.
            try { o["canBePrinted"] = v.CanBePrinted; } catch { }
            ViewSheet sheet = v as ViewSheet;
            // Sheets report sheetNumber in place of scale; other views report scale only when it
            // is positive.
            if (sheet != null) {
                try { o["sheetNumber"] = sheet.SheetNumber; } catch { }
            } else {
                try { int scale = v.Scale; if (scale > 0) o["scale"] = scale; } catch { }
            }
            try {
                Level level = v.GenLevel;               // null for 3D / legend / drafting
                if (level != null) {
                    o["levelId"] = DmExtensions.GetIdValue(level.Id);
                    o["levelName"] = level.Name;
                }
            } catch { }
            return o;
        }

        // Id + name + category + CLR type for an element.
        public static JObject ElementInfo(Document doc, ElementId id) {
            // id is always present; name, category and class are added only when the element
            // exists.
            JObject o = new JObject { ["id"] = DmExtensions.GetIdValue(id) };
            Element e = doc.GetElement(id);
            if (e != null) {
                o["name"] = Safe(() => e.Name);
                // A null category becomes an empty string through Safe.
                o["category"] = Safe(() => e.Category?.Name);
                o["class"] = e.GetType().Name;
            }
            return o;
        }

        // UIView.GetZoomCorners() as minXYZ / maxXYZ; null when the corners cannot be read.
        public static JObject ZoomCorners(UIView uv) {
            try {
                IList<XYZ> corners = uv.GetZoomCorners();
                // Fewer than two corners gives null; the first corner is reported as minXYZ and
                // the second as maxXYZ.
                if (corners == null || corners.Count < 2) return null;
                return new JObject {
                    ["minXYZ"] = McpGeom.Point(corners[0]),
                    ["maxXYZ"] = McpGeom.Point(corners[1])
                };
            } catch { return null; }
        }

        /// <summary>
        /// Both a null result and an exception become an empty string, so these fields are always
        /// strings.
        /// </summary>
        private static JToken Safe(System.Func<string> f) {
            try { return f() ?? ""; } catch { return ""; }
        }
    }
}
