/*
 * Gives the panel tools four stateless helpers: reading a panel's display name, finding the
 * circuit that joins two panels, turning a circuit number into JSON, and resolving an id to a
 * panel. Only ResolvePanel throws; the other three swallow Revit exceptions and fall back to a
 * value.
 */
using ZallaNix.Utilities.Extensions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>Distribution-panel lookup + serialization shared by the panel tools.</summary>
    internal static class PanelConnectivityShared
    {
        public static string PanelName(FamilyInstance fi)
        {
            try
            {
                var p = fi.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME);
                // A missing or empty panel-name value falls through to the element's own Name, and
                // a failure there returns "" so callers never get null.
                if (p != null) { var type = p.AsString(); if (!string.IsNullOrEmpty(type)) return type; }
            }
            catch { }
            try { return fi.Name; } catch { return ""; }
        }

        /// <summary>The electrical system on <paramref name="child"/> whose BaseEquipment is
        /// <paramref name="parent"/>. Null if not connected.</summary>
        public static ElectricalSystem ConnectingFeeder(FamilyInstance child, FamilyInstance parent)
        {
            try
            {
                var mep = child?.MEPModel;
                if (mep == null || parent == null) return null;
                // The first match wins, so if the child has several systems based on the same
                // parent, only one is returned; element ids are compared, not object references.
                foreach (var es in mep.GetElectricalSystems())
                {
                    if (es == null || !es.IsValidObject) continue;
                    FamilyInstance baseEq = null;
                    // A system whose BaseEquipment cannot be read is skipped rather than ending
                    // the scan.
                    try { baseEq = es.BaseEquipment; } catch { }
                    if (baseEq != null && baseEq.Id == parent.Id) return es;
                }
            }
            catch { }
            return null;
        }

        public static JToken CircuitNumber(ElectricalSystem es)
        {
            if (es == null) return JValue.CreateNull();
            // A connected circuit with no number gives "", while no circuit or a read failure
            // gives JSON null, so the two cases stay distinguishable.
            try { return (JToken)(es.CircuitNumber ?? ""); } catch { return JValue.CreateNull(); }
        }

        /// <summary>Resolves panelId to a distribution-equipment FamilyInstance, or throws McpException
        /// (-32002) with a pointed hint.</summary>
        public static FamilyInstance ResolvePanel(Document doc, long id)
        {
            var el = doc.GetElement(id.MakeElementId());
            var fi = el as FamilyInstance;
            // This covers both a missing element (el is null) and an element of another type, and
            // the message says which.
            if (fi == null)
                throw new McpException(McpErrorCodes.NotFound,
                    $"panelId {id} is not a family instance (got {el?.GetType().Name ?? "no such element"}).",
                    new JObject { ["kind"] = "NotAFamilyInstance" });

            if (!DistributionEquipment.IsPanel(fi))
                throw new McpException(McpErrorCodes.NotFound,
                    $"Element {id} ('{PanelName(fi)}') is not distribution equipment (a panel/transformer). " +
                    "Pass a panel id — e.g. from list_root_panels or list_circuits.",
                    new JObject { ["kind"] = "NotAPanel" });

            return fi;
        }
    }
}
