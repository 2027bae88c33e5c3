using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>Read-only. Lists a family's connectors and — the point of the
    /// exercise — which instance/type parameter each one is linked to, so an
    /// agent can see BEFORE editing whether a device's electrical results are
    /// driven by a shared family parameter.</summary>
    /// <remarks>connectorCount = 0 is itself the finding that matters for DM:
    /// a family with no connector has no load at all.</remarks>
    internal static class ListFamilyConnectorsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            bool allParameters = args?.Value<bool?>("allParameters") == true;
            // null = every connector; otherwise restrict to these element ids.
            HashSet<long> only = null;
            if (args?["connectorIds"] is JArray ids && ids.Count > 0)
                only = new HashSet<long>(ids.Select(t => t.Value<long>()));

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = FamilyManagerCommon.Resolve(uiapp, args);
                var fm  = doc.FamilyManager;

                var body = FamilyManagerCommon.Header(doc);
                // A failure reading the current type drops familyType from the reply instead of
                // failing the whole listing.
                try { body["familyType"] = FamilyManagerCommon.NameOf(fm.CurrentType); } catch { }

                var connectors = FamilyConnectorCommon.Connectors(doc);
                var list       = new JArray();
                // Copy of the requested ids; each id seen below is removed, so what remains is
                // reported as notFoundConnectorIds.
                var pending    = only == null ? null : new HashSet<long>(only);

                foreach (var c in connectors)
                {
                    long id = c.Id.GetIdValue();
                    if (only != null && !only.Contains(id)) continue;
                    pending?.Remove(id);

                    var item = FamilyConnectorSettings.Json(doc, c);
                    var parameters = new JArray();
                    int linked = 0;
                    foreach (var p in c.GetOrderedParameters())
                    {
                        if (p?.Definition == null) continue;
                        bool canAssociate = FamilyConnectorCommon.CanAssociate(fm, p);
                        // Without allParameters, only parameters that can be linked are listed;
                        // linkedParameterCount then counts links among the listed parameters only.
                        if (!canAssociate && !allParameters) continue;

                        var pj = FamilyConnectorCommon.ParameterJson(fm, p);
                        pj["canAssociate"] = canAssociate;
                        if (pj["associatedFamilyParameter"].Type != JTokenType.Null) linked++;
                        parameters.Add(pj);
                    }
                    item["linkedParameterCount"] = linked;
                    item["parameters"]           = parameters;
                    list.Add(item);
                }

                body["connectorCount"] = list.Count;
                body["connectors"]     = list;
                if (pending != null && pending.Count > 0)
                    body["notFoundConnectorIds"] = new JArray(pending.Select(n => (JToken)n).ToArray());
                // Checked against every connector in the family, not the filtered list, so a
                // filter that matches nothing does not produce this note.
                if (connectors.Count == 0)
                    body["note"] = "This family has no connectors. A device needs an electrical connector before Revit or DorleRa can see any load for it.";

                return body;
            });
        }
    }
}
