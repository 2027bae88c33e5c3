using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// find_root_panels — the service-entrance equipment: panels nothing else feeds.
    /// These are the starting points for any distribution-system walk.
    ///
    /// Reuses <see cref="DistributionEquipment.FindRootPanels"/>, excluding transformers.
    /// </summary>
    internal static class FindRootPanelsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                // The two flags follow the class summary, which says transformers are excluded.
                var roots = DistributionEquipment.FindRootPanels(doc, true, false);

                var arr = new JArray();
                foreach (var fi in roots)
                {
                    // Roots can be stale or null; skip them rather than fail the whole list.
                    if (fi == null || !fi.IsValidObject) continue;

                    // A root panel that feeds nothing is reported as an orphan.
                    var hasDownstream = false;
                    try
                    {
                        var downstream = DistributionEquipment.FindDownstreamPanels(fi);
                        // A null result counts the same as no downstream panels.
                        hasDownstream = downstream != null && downstream.Count > 0;
                    }
                    catch { /* a single bad neighbour must never drop the whole list */ }

                    // isOrphan is always the negation of hasDownstream; both are written so a
                    // reader needs neither to be derived.
                    arr.Add(new JObject
                    {
                        ["panelId"] = fi.Id.GetIdValue(),
                        ["name"] = PanelConnectivityShared.PanelName(fi),
                        ["hasDownstream"] = hasDownstream,
                        ["isOrphan"] = !hasDownstream,
                    });
                }

                // count is the number written, after invalid roots are skipped, not the raw root
                // count.
                return (JToken)new JObject { ["count"] = arr.Count, ["rootPanels"] = arr };
            });
        }
    }
}
