/*
 * Lists the open view windows of one or more documents, grouped per document. When a document
 * selector is present, one document is resolved. Otherwise every non-linked document in the
 * application is wrapped in a new UIDocument. Each open window that resolves to a View is
 * described with lean ViewInfo plus its zoom corners, and the per-document counts are summed into
 * the top-level openViewCount.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP.Tools;

namespace ZallaNix.MCP.Tools {

    // Enumerates the view windows ACTUALLY OPEN (UIDocument.GetOpenUIViews()) per
    // document, with per-window zoom corners. Without a document selector every
    // non-linked open document is listed.

    internal static class ListOpenViewsTool {

        public static Task<JToken> ExecuteAsync(JObject args) {
            // The null-conditional makes a null args behave as unscoped, so every document is
            // listed.
            bool scoped = args?["document"] != null || args?["familyDocument"] != null;
            return RevitDispatcher.RunAsync(uiapp => {
                List<UIDocument> docs = new List<UIDocument>();
                if (scoped) {
                    docs.Add(DocumentTarget.ResolveAny(uiapp, args));
                } else {
                    foreach (Document d in uiapp.Application.Documents) {
                        bool linked = false;
                        // If reading IsLinked throws, the document is treated as not linked and is
                        // listed.
                        try { linked = d.IsLinked; } catch { }
                        if (!linked) docs.Add(new UIDocument(d));
                    }
                }
                Document activeDoc = uiapp.ActiveUIDocument?.Document;
                // Element ids are per document, so the active view id is passed only for the
                // active document; otherwise a view in another document with the same id would be
                // flagged isActive.
                ElementId activeId = uiapp.ActiveUIDocument?.ActiveView?.Id;
                JArray projects = new JArray();
                int total = 0;
                foreach (UIDocument uidoc in docs) {
                    bool isActiveProject = activeDoc != null && uidoc.Document.Equals(activeDoc);
                    JArray views = new JArray();
                    IList<UIView> uvs;
                    // A document whose windows cannot be read still appears, with openViewCount 0.
                    try { uvs = uidoc.GetOpenUIViews(); } catch { uvs = new List<UIView>(); }
                    foreach (UIView uv in uvs) {
                        // Windows whose ViewId does not resolve to a View are skipped and left out
                        // of every count.
                        if (!(uidoc.Document.GetElement(uv.ViewId) is View v)) continue;
                        JObject o = ViewContextShared.ViewInfo(v, isActiveProject ? activeId : null, lean: true);
                        JObject zc = ViewContextShared.ZoomCorners(uv);   // cheap camera identity
                        if (zc != null) o["zoomCorners"] = zc;
                        views.Add(o);
                    }
                    total += views.Count;
                    projects.Add(new JObject {
                        ["document"] = uidoc.Document.Title, ["isFamily"] = uidoc.Document.IsFamilyDocument,
                        ["isActiveDocument"] = isActiveProject, ["openViewCount"] = views.Count,
                        ["views"] = views
                    });
                }
                return (JToken)new JObject { ["openViewCount"] = total, ["documents"] = projects };
            });
        }
    }
}
