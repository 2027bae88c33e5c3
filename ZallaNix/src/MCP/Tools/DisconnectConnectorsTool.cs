/*
 * Breaks existing joins between MEP connectors inside one model write and returns one JSON row for
 * each join it broke. Arguments are checked before dispatch and the referenced elements are looked
 * up on the Revit side. Each connector of each listed element in the chosen domains is then walked
 * against the connectors it is joined to, with an optional filter on the far element. A canonical
 * key keeps a join between two listed elements from being broken and reported twice, and the
 * document is regenerated once after all disconnects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>Disconnects the joined connectors of the given elements, optionally only those also joined to
    ///  a specific element. Reports exactly the joins it broke.</summary>
    internal static class DisconnectConnectorsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args) {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            List<long> ids = ArgParse.ReadIdList(args["elementIds"]);
            if (ids.Count == 0) throw new McpException(McpErrorCodes.InvalidParams, "elementIds is required: the elements whose connectors to disconnect.");
            // An empty or absent fromElementIds gives an empty set, which the loop treats as
            // permission to disconnect from any element.
            var fromIds = new HashSet<long>(ArgParse.ReadIdList(args["fromElementIds"]));
            string domain = MepConnectivity.ReadDomain(args);
            return RevitDispatcher.RunAsync(uiapp => {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                var elements = ids.Select(id => MepCurveShared.RequireElement(doc, id, "elementIds entry")).ToList();
                // The from elements are looked up only to validate them, and the looked-up
                // elements are discarded.
                foreach (long f in fromIds) MepCurveShared.RequireElement(doc, f, "fromElementIds entry");
                List<Domain> domains = MepConnectivity.Domains(domain);
                return McpWriteScope.Write(uiapp, doc, "Disconnect connectors", () => {
                JArray done = new JArray();
                var joins = new HashSet<string>();   // disconnecting a joined pair visits both ends, so dedupe
                foreach (Element e in elements) foreach (Domain dom in domains) foreach (Connector c in MepConnectivity.Connectors(e, dom)) foreach (Connector other in MepConnectivity.Joined(c)) {
                    long ownerId = other.Owner.Id.GetIdValue();
                    if (fromIds.Count > 0 && !fromIds.Contains(ownerId)) continue;   // only joins to the named elements
                    long selfId = e.Id.GetIdValue();
                    // The key orders the two ends by element id so that both directions of one
                    // join map to the same string. For example, element 10 connector 1 joined to
                    // element 20 connector 3 gives "10:1|20:3" whether it is visited from 10 or
                    // from 20.
                    string key = selfId < ownerId ? $"{selfId}:{c.Id}|{ownerId}:{other.Id}" : $"{ownerId}:{other.Id}|{selfId}:{c.Id}";
                    if (!joins.Add(key)) continue;
                    c.DisconnectFrom(other);
                    done.Add(new JObject { ["elementId"] = selfId, ["connectorId"] = c.Id, ["fromElementId"] = ownerId, ["fromCategory"] = other.Owner.Category?.Name, ["fromConnectorId"] = other.Id, ["point"] = McpGeom.Point(c.Origin) });
                }
                doc.Regenerate();
                var r = new JObject { ["disconnectedCount"] = done.Count, ["disconnected"] = done };
                // The note separates a filter that matched nothing from elements that have no
                // joins at all, so an empty result still explains itself.
                if (done.Count == 0) r["note"] = fromIds.Count > 0 ? "Nothing to disconnect: none of these elements' connectors is joined to fromElementIds." : "Nothing to disconnect: none of these elements' connectors is joined to anything.";
                return r;
                }); });
        }
    }
}
