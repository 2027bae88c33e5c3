/*
 * Holds the shared connector logic behind the connectivity tools: which domains may be requested,
 * which connectors of an element count, what they are joined to, and how a connector is written
 * out as JSON. ReadDomain validates the request text and Domains turns it into Revit domains.
 * Connectors lists an element's non-reference connectors in one domain, Joined narrows a
 * connector's references to connectors of other elements (excluding systems and insulation or
 * lining), and IsOpen combines the two. ConnectorRow builds a report row from the size, level and
 * domain helpers, and the category arrays drive the model-wide search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Shared connector helpers for the connectivity tools: domain resolution, openness,
    /// connector rows, and the category sets that are searched.
    /// </summary>
    internal static class MepConnectivity
    {
        /// <summary>
        /// Of these switches only conduit is enabled, so DomainNames and Domains produce only
        /// conduit and DomainCableTrayConduit.
        /// </summary>
        public const bool AllowPipe = false;
        public const bool AllowConduit = true;
        public const bool AllowDuct = false;
        public static string[] DomainNames() { var a = new List<string>(); if (AllowConduit) a.Add("conduit"); return a.ToArray(); }
        /// <summary>
        /// Both "all" and "conduit" map to the single cable tray and conduit domain, and any other
        /// string yields an empty list.
        /// </summary>
        public static List<Domain> Domains(string domain) { var l = new List<Domain>(); if ((domain == "all" || domain == "conduit") && AllowConduit) l.Add(Domain.DomainCableTrayConduit); return l; }
        public static string ReadDomain(JObject args) {
            // A missing domain defaults to "all", and case and surrounding spaces are ignored, so
            // " Conduit " reads as "conduit".
            var d = (args.Value<string>("domain") ?? "all").Trim().ToLowerInvariant();
            var names = DomainNames();
            if (d != "all" && !names.Contains(d))
                throw new McpException(McpErrorCodes.InvalidParams, "domain must be 'all' or " + string.Join(" / ", names.Select(n => "'" + n + "'")) + ".");
            return d;
        }
        public static List<Connector> Connectors(Element e, Domain domain) {
            var list = new List<Connector>();
            // An element without a connector manager gives an empty list rather than an error.
            ConnectorManager cm = MepCurveShared.Manager(e); if (cm == null) return list;
            foreach (Connector c in cm.Connectors) {
                // Reference connectors are dropped, and a connector whose properties throw is
                // skipped silently while the rest are still listed.
                try { if (c.Domain != domain || c.ConnectorType == ConnectorType.Reference) continue; list.Add(c); }
                catch { /* invalid connector object */ }
            }
            return list;
        }
        /// <summary>The connectors c is physically joined to, i.e. <see cref="Connector.AllRefs"/> minus c's own owner's connectors,
        ///  MEP systems and insulation/lining.</summary>
        public static List<Connector> Joined(Connector c) {
            var list = new List<Connector>();
            try {
                // The try wraps the whole loop, so an exception partway through returns the
                // connectors gathered up to that point.
                foreach (Connector r in c.AllRefs) {
                    Element o = r.Owner;
                    if (o == null || o.Id == c.Owner.Id) continue;          // the host's own connectors
                    if (o is MEPSystem) continue;                           // the host's system
                    if (o is global::Autodesk.Revit.DB.InsulationLiningBase) continue;
                    if (r.ConnectorType == ConnectorType.Reference) continue;   // not a real, joinable service
                    list.Add(r);
                }
            } catch { }
            return list;
        }
        /// <summary>An open end: a real service line (<see cref="ConnectorType.End"/>) joined to nothing.</summary>
        public static bool IsOpen(Connector c) { return c.ConnectorType == ConnectorType.End && Joined(c).Count == 0; }
        /// <summary>The size spec a connector's owner's size is read with (cable tray has its own spec).</summary>
        public static ForgeTypeId SizeSpec(Connector c) {
            // Any failure while reading the domain or category falls back to the pipe size spec.
            try {
                if (c.Domain == Domain.DomainCableTrayConduit) {
                    // Cable tray and conduit share one domain, so the owner's category selects the
                    // cable tray spec, and conduit falls through to the domain's spec.
                    long cat = c.Owner?.Category?.Id.GetIdValue() ?? 0;
                    if (cat == (long) BuiltInCategory.OST_CableTray || cat == (long) BuiltInCategory.OST_CableTrayFitting) return SpecTypeId.CableTraySize;
                }
                return MepCurveShared.SizeSpec(c.Domain);
            }
            catch { return SpecTypeId.PipeSize; }
        }
        public static void AddSize(JObject o, Connector c) {
            // Round connectors report diameter as twice the radius, and other shapes report width
            // and height. A failure keeps the fields already written, so a row can carry width
            // without height.
            try {
                ForgeTypeId spec = SizeSpec(c);
                // describe the connector itself (its radius/width/height), not the owner's primary size
                if (c.Shape == ConnectorProfileType.Round) MepCurveShared.AddLength(o, "diameter", c.Radius * 2, spec);
                else { MepCurveShared.AddLength(o, "width", c.Width, spec); MepCurveShared.AddLength(o, "height", c.Height, spec); }
            } catch { }
        }
        /// <summary>
        /// When duct is true the air flow spec is used; otherwise the general flow spec is used.
        /// </summary>
        public static JObject Flow(double v, bool duct) { return McpUnits.Q(duct ? SpecTypeId.AirFlow : SpecTypeId.Flow, v); }
        /// <summary>The name of the level (elevation) an element belongs to - for a MEP curve this is its
        ///  reference level, not <see cref="Element.LevelId"/>.</summary>
        public static string LevelName(Document doc, Element e) { try { ElementId lid = e is MEPCurve mc ? mc.ReferenceLevel?.Id : e.LevelId; return lid != null && lid != ElementId.InvalidElementId ? doc.GetElement(lid)?.Name : null; } catch { return null; } }
        /// <summary>The domain name reported for a connector.</summary>
        public static string DomainName(Element e, Connector c) {
            // HVAC and piping are named by domain alone. Every other domain is told apart by the
            // owner's category, with "conduitOrCableTray" when the category is neither.
            if (c.Domain == Domain.DomainHvac) return "duct";
            if (c.Domain == Domain.DomainPiping) return "piping";
            long cat = e.Category?.Id.GetIdValue() ?? 0;
            if (cat == (long) BuiltInCategory.OST_Conduit || cat == (long) BuiltInCategory.OST_ConduitFitting) return "conduit";
            if (cat == (long) BuiltInCategory.OST_CableTray || cat == (long) BuiltInCategory.OST_CableTrayFitting) return "cableTray";
            return "conduitOrCableTray";
        }
        public static JObject ConnectorRow(Document doc, Element e, Connector c) {
            // Properties that can throw are read field by field, so one unreadable property drops
            // only its own key and the row is still returned.
            var o = new JObject { ["elementId"] = e.Id.GetIdValue(), ["category"] = e.Category?.Name };
            if (e is FamilyInstance fi) { o["familyName"] = fi.Symbol?.FamilyName; o["typeName"] = fi.Symbol?.Name; }
            o["connectorId"] = c.Id;
            o["point"] = McpGeom.Point(c.Origin);
            try { o["direction"] = McpGeom.Direction(c.CoordinateSystem.BasisZ); } catch { }   // the outward flow direction
            o["domain"] = DomainName(e, c);
            string cls = MepCurveShared.ConnectorClassification(c); if (cls != null) o["classification"] = cls;
            try { string desc = c.Description; if (!string.IsNullOrEmpty(desc)) o["description"] = desc; } catch { }
            if (c.Domain != Domain.DomainCableTrayConduit) {        // tray/conduit connectors are reported without a system
                try { MEPSystem sys = c.MEPSystem; if (sys != null) { o["systemId"] = sys.Id.GetIdValue(); o["systemName"] = sys.Name; } } catch { }
            }
            AddSize(o, c);
            string lvl = LevelName(doc, e); if (lvl != null) o["levelName"] = lvl;
            return o;
        }

        /// <summary>
        /// These are the categories searched for each domain when no elementIds are given, and
        /// EquipmentCats is added only when requested.
        /// </summary>
        public static readonly BuiltInCategory[] PipeNetworkCats = { BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_PlaceHolderPipes };
        public static readonly BuiltInCategory[] DuctNetworkCats = { BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_FlexDuctCurves, BuiltInCategory.OST_PlaceHolderDucts };
        public static readonly BuiltInCategory[] ConduitNetworkCats = { BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting, BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting };
        public static readonly BuiltInCategory[] EquipmentCats = { BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_LightingDevices, BuiltInCategory.OST_CommunicationDevices, BuiltInCategory.OST_DataDevices, BuiltInCategory.OST_FireAlarmDevices, BuiltInCategory.OST_SecurityDevices, BuiltInCategory.OST_NurseCallDevices, BuiltInCategory.OST_TelephoneDevices, BuiltInCategory.OST_MechanicalEquipment };
    }
}
