using System;
using System.Collections.Generic;
using ZallaNix.Utilities.Extensions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Where an electrical component's load comes from.
    ///
    /// The source is one of four:
    ///   * fixedInFamily        — the family's MEPFamilyConnectorInfo load field
    ///                            holds a literal number; nothing links it.
    ///   * typeParameter        — linked to a family TYPE parameter.
    ///   * instanceParameter    — linked to a family INSTANCE parameter (so each
    ///                            placed device can carry its own load).
    ///   * unexposedFamilyParameter — linked to a family parameter that the
    ///                            element does not carry as one of its parameters.
    /// </summary>
    internal static class ElectricalLoadSource
    {
        /// <summary>
        /// The note attached to a connector's load (family-owned fixtures).
        /// </summary>
        public const string ConnectorNote =
            "ElectroBIM has no load override of its own: this load is the " +
            "connector's Apparent Load as the family defines it — fixed in the " +
            "family (drivenBy='fixedInFamily'), or linked to a type or instance " +
            "family parameter. Change it in the family (list_family_connectors / " +
            "edit_family op associate_parameter), or through the linked parameter.";

        /// <summary>
        /// The note attached to a device (project instance); it adds how circuit
        /// loads are totalled.
        /// </summary>
        public const string DeviceNote =
            "ElectroBIM has no load override of its own: this load is the " +
            "connector's Apparent Load as the family defines it — fixed in the " +
            "family (drivenBy='fixedInFamily'), or linked to a type or instance " +
            "family parameter. Change it in the family (list_family_connectors / " +
            "edit_family op associate_parameter), or through the linked parameter. " +
            "Each circuit's apparentLoadVA is Revit's total for the whole circuit " +
            "(every device on it); breaker and wire auto-sizing use that circuit's " +
            "apparent current × 1.25.";

        /// <summary>
        /// A list function reports the note on every row's "loadSource". Strip the
        /// per-item copies; when any was removed, the result envelope carries the
        /// note once.
        /// </summary>
        public static void HoistNote(JObject result, string collectionKey)
        {
            // A missing result or a key that is not an array leaves the result untouched.
            if (!(result?[collectionKey] is JArray items)) return;
            bool any = false;
            foreach (JToken item in items)
            {
                if (!(item?["loadSource"] is JObject ls)) continue;
                // Only rows whose note was actually removed count, so a list with no notes gets no
                // envelope note.
                if (ls.Remove("note")) any = true;
            }
            if (any) result["loadSourceNote"] = DeviceNote;
        }

        /// <summary>
        /// The rank of a source, most specific highest —
        /// instance &gt; type &gt; family parameter &gt; fixed.
        /// </summary>
        private static int DrivenByRank(string drivenBy)
        {
            // Ties keep the earlier source, since a link replaces the current source only when it
            // ranks strictly higher.
            switch (drivenBy)
            {
                case "instanceParameter":         return 3;
                case "typeParameter":             return 2;
                case "unexposedFamilyParameter":  return 1;
                default:                          return 0;
            }
        }

        /// <summary>
        /// The load of ONE connector as the family defines it on this instance:
        /// the Apparent Load field resolved through its associated family
        /// parameter (instance binding, else type binding). Null if the connector
        /// is not an electrical family connector.
        /// </summary>
        public static JObject ForConnector(FamilyInstance fi, Connector c)
        {
            // Any Revit API failure on this connector yields null, so the caller skips it as if it
            // were not electrical.
            try
            {
                if (c.Domain != Domain.DomainElectrical) return null;
                MEPFamilyConnectorInfo info = c.GetMEPConnectorInfo() as MEPFamilyConnectorInfo;
                if (info == null) return null;

                var j = new JObject();
                // Each optional field is guarded on its own so one failing property does not drop
                // the whole row.
                try { j["connectorId"] = c.Id; } catch { }
                try { if (!string.IsNullOrEmpty(c.Description)) j["description"] = c.Description; } catch { }

                // The overall Apparent Load field.
                var overall = new BuiltInParameter[] { BuiltInParameter.RBS_ELEC_APPARENT_LOAD };
                // Read once here; it is compared against the resolved total at the end to expose a
                // literal family value that differs.
                double? overallField = ConnectorDouble(info, BuiltInParameter.RBS_ELEC_APPARENT_LOAD);

                // The field group that carries the load: the first one linked to a
                // family parameter, else the overall field, else the first
                // per-phase group with a non-zero total.
                BuiltInParameter[] field = null;
                // A link wins over any literal value, and the overall field is checked first, so a
                // linked overall field is never passed over for a phase group.
                foreach (BuiltInParameter[] group in new[] { overall, Phase123, PhaseAbc })
                {
                    foreach (BuiltInParameter bip in group)
                        if (IsLinked(info, bip)) { field = group; break; }
                    if (field != null) break;
                }
                if (field == null)
                {
                    field = overall;
                    // Per-phase groups are only considered when the overall field is missing or
                    // zero; 123 sums a group with missing entries counted as zero.
                    if (overallField == null || overallField.Value == 0)
                        foreach (BuiltInParameter[] group in new[] { Phase123, PhaseAbc })
                        {
                            double t = 0;
                            foreach (BuiltInParameter bip in group) t += ConnectorDouble(info, bip) ?? 0;
                            if (t != 0) { field = group; break; }
                        }
                }

                // For a per-phase field, the family's value is the per-phase total,
                // unless that total is zero and the overall field carries a number.
                if (!ReferenceEquals(field, overall))
                {
                    double fieldTotal = 0;
                    foreach (BuiltInParameter bip in field) fieldTotal += ConnectorDouble(info, bip) ?? 0;
                    // Example: overall 0 and phases 100+100+0 gives 200; overall 500 and phases
                    // all 0 keeps 500.
                    if (overallField == null || overallField.Value == 0 || fieldTotal != 0) overallField = fieldTotal;
                }

                double total = 0;
                string drivenBy = "fixedInFamily";
                var linkedParams = new JArray();
                foreach (BuiltInParameter bip in field)
                {
                    // A linked parameter's value replaces the literal only when the link resolves
                    // to a Double; otherwise the family literal still counts.
                    double internalValue = ConnectorDouble(info, bip) ?? 0;
                    double effective = internalValue;
                    Link l = ResolveLink(fi, info, bip);
                    if (l != null)
                    {
                        linkedParams.Add(l.Json);
                        if (l.Value.HasValue) effective = l.Value.Value;
                        // Across a multi-phase group the reported source is the most specific link
                        // found on any phase.
                        if (DrivenByRank(l.DrivenBy) > DrivenByRank(drivenBy)) drivenBy = l.DrivenBy;
                    }
                    total += effective;
                }

                j["apparentLoadVA"] = Va(total);
                // One-element groups name the field; phase groups are labelled by their first
                // member.
                j["loadField"] = field.Length == 1
                    ? field[0].ToString()
                    : "per-phase (" + field[0].ToString() + "..)";
                j["drivenBy"] = drivenBy;
                // Only an instance binding counts as an override, because only it lets each placed
                // device differ.
                j["isOverride"] = drivenBy == "instanceParameter";
                j["linkedParameters"] = linkedParams;

                // Compared after rounding to 0.1 VA so rounding noise does not add the field;
                // example 1200.0 family vs 1500.0 resolved adds 1200.0.
                if (overallField.HasValue && Math.Abs(Va(overallField.Value) - Va(total)) >= 0.5)
                    j["familyConnectorValueVA"] = Va(overallField.Value);

                // Load classification name, when resolvable.
                try
                {
                    var cv = info.GetConnectorParameterValue(new ElementId(BuiltInParameter.RBS_ELEC_LOAD_CLASSIFICATION))
                             as ElementIdParameterValue;
                    if (cv != null && cv.Value != ElementId.InvalidElementId)
                    {
                        Element cls = fi.Document.GetElement(cv.Value);
                        if (cls != null) j["loadClassification"] = cls.Name;
                    }
                }
                catch { /* not resolvable */ }

                try
                {
                    var m = info.GetConnectorParameterValue(new ElementId(BuiltInParameter.RBS_ELEC_IS_MOTOR)) as IntegerParameterValue;
                    if (m != null) j["isMotor"] = m.Value != 0;
                }
                catch { /* not resolvable */ }

                return j;
            }
            catch { return null; }
        }

        /// <summary>
        /// The per-phase connector load fields.
        /// </summary>
        private static readonly BuiltInParameter[] PhaseAbc = new BuiltInParameter[]
        {
            BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEA,
            BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEB,
            BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEC
        };
        /// <summary>
        /// Phase123 is tried before PhaseAbc in both group searches.
        /// </summary>
        private static readonly BuiltInParameter[] Phase123 = new BuiltInParameter[]
        {
            BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASE1,
            BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASE2,
            BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASE3
        };

        /// <summary>
        /// The load of a whole device: the sum over ALL its electrical connectors,
        /// with the circuits they are connected to.
        /// </summary>
        public static JObject ForDevice(FamilyInstance fi)
        {
            var o = new JObject();
            try
            {
                var conns = new JArray();
                double sum = 0;
                var circuits = new JArray();
                // Tracks circuit ids so a device with several connectors on one circuit lists that
                // circuit once.
                var inCircuits = new System.Collections.Generic.HashSet<long>();
                ConnectorManager cm = fi.MEPModel?.ConnectorManager;
                if (cm != null)
                    foreach (Connector c in cm.Connectors)
                    {
                        JObject cj = ForConnector(fi, c);
                        if (cj == null) continue;
                        // Connectors that are not electrical or fail to read are skipped and add
                        // nothing to the sum.
                        sum += cj.Value<double?>("apparentLoadVA") ?? 0;
                        ElectricalSystem sys = GetConnectorsTool.FindConnectedElectricalSystem(c);
                        cj["isCircuited"] = sys != null;
                        if (sys != null)
                        {
                            long cid = sys.Id.GetIdValue();
                            cj["circuitId"] = cid;
                            if (inCircuits.Add(cid))
                            {
                                // One entry per distinct circuit the device hangs on.
                                var cir = new JObject { ["circuitId"] = cid };
                                try { cir["circuitNumber"] = sys.CircuitNumber; } catch { }
                                // The circuit's load is Revit's total for every device on it, so
                                // it can exceed this device's sum.
                                try { cir["apparentLoadVA"] = Va(sys.ApparentLoad); } catch { }
                                circuits.Add(cir);
                            }
                        }
                        conns.Add(cj);
                    }
                // Rounded again because the per-connector values are already rounded to 0.1 VA and
                // the sum can drift.
                o["apparentLoadVA"] = Math.Round(sum, 1);
                o["connectors"] = conns;
                if (circuits.Count > 0) o["circuits"] = circuits;
                // The instance's own Apparent Load parameter, where it carries one.
                try
                {
                    Parameter p = fi.get_Parameter(BuiltInParameter.RBS_ELEC_APPARENT_LOAD);
                    // Zero or negative values are left out, so an absent and a zero parameter look
                    // the same.
                    if (p != null && p.AsDouble() > 0)
                        o["instanceApparentLoadParameterVA"] = Va(p.AsDouble());
                }
                catch { /* not present on this family */ }
                o["note"] = DeviceNote;
            }
            catch { /* leave empty */ }
            // On failure the partially filled object is returned rather than null.
            return o;
        }

        /// <summary>
        /// A family-parameter binding on a connector's load field; null when the
        /// field is not associated.
        ///
        /// drivenBy reports how the value is bound:
        ///   * instanceParameter  — bound to a parameter the instance carries.
        ///   * typeParameter      — bound to a parameter of the family type.
        ///   * unexposedFamilyParameter — bound to a family parameter that neither
        ///                          carries.
        /// </summary>
        private static Link ResolveLink(FamilyInstance fi, MEPFamilyConnectorInfo info, BuiltInParameter field)
        {
            ElementId paramId;
            // A throw from the association lookup is treated as no link.
            try { paramId = info.GetAssociateFamilyParameterId(new ElementId(field)); }
            catch { return null; }
            if (paramId == null || paramId == ElementId.InvalidElementId) return null;

            string name = null;
            // The name is kept as a fallback lookup key and label when the id does not match any
            // parameter the element carries.
            try { name = fi.Document.GetElement(paramId) is ParameterElement pe ? pe.GetDefinition()?.Name : null; }
            catch { /* deleted */ }

            Parameter instance = Find(fi, paramId, name);
            // The type is searched only when the instance lacks the parameter, so an instance
            // binding always wins.
            Parameter type = instance == null ? Find(fi.Symbol, paramId, name) : null;
            Parameter bound = instance ?? type;

            var j = new JObject { ["field"] = field.ToString() };
            // Falls back from the bound name to the family name to the raw id, so the field is
            // always filled.
            j["parameter"] = bound?.Definition?.Name ?? name ?? "(parameter id " + paramId.GetIdValue() + ")";
            if (bound != null) j["isInstance"] = instance != null;

            double? value = null;
            // A bound parameter of another storage type reports no value, leaving the family
            // literal in effect.
            if (bound != null && bound.StorageType == StorageType.Double)
            {
                try { value = bound.AsDouble(); j["valueVA"] = Va(value.Value); } catch { }
                try { j["isReadOnly"] = bound.IsReadOnly; } catch { }
            }
            else if (bound == null)
            {
                j["note"] = "Linked to a family parameter that is not exposed on this element; " +
                            "open the family (manage_families op open_from_project) and use " +
                            "list_family_connectors to see it.";
            }

            string drivenBy = bound == null
                ? "unexposedFamilyParameter"
                : (instance != null ? "instanceParameter" : "typeParameter");
            return new Link { Json = j, DrivenBy = drivenBy, Value = value };
        }

        private static bool IsLinked(MEPFamilyConnectorInfo info, BuiltInParameter field)
        {
            try
            {
                ElementId id = info.GetAssociateFamilyParameterId(new ElementId(field));
                return id != null && id != ElementId.InvalidElementId;
            }
            catch { return false; }
        }

        /// <summary>
        /// The bound parameter as the element carries it, found by id and
        /// then by name.
        /// </summary>
        private static Parameter Find(Element e, ElementId id, string name)
        {
            if (e == null) return null;
            try
            {
                foreach (Parameter p in e.Parameters)
                {
                    // Id comparison is tried first; a name match alone could hit a different
                    // parameter of the same name.
                    try { if (p.Id == id) return p; } catch { }
                }
            }
            catch { }
            if (!string.IsNullOrEmpty(name))
            {
                try { return e.LookupParameter(name); } catch { }
            }
            return null;
        }

        private sealed class Link
        {
            public JObject Json;
            public string DrivenBy;
            public double? Value;
        }

        private static double? ConnectorDouble(MEPFamilyConnectorInfo info, BuiltInParameter bip)
        {
            try { return (info.GetConnectorParameterValue(new ElementId(bip)) as DoubleParameterValue)?.Value; }
            catch { return null; }
        }

        private static double Va(double internalValue)
        {
            // If conversion fails the raw internal value is returned unrounded.
            try { return Math.Round(UnitUtils.ConvertFromInternalUnits(internalValue, UnitTypeId.VoltAmperes), 1); }
            catch { return internalValue; }
        }
    }
}
