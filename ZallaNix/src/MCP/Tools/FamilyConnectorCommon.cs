using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Everything the connector tools agree on: reading a family's connectors,
    /// and turning a Parameter or a Definition into something a tool can hand
    /// the LLM.
    /// </summary>
    internal static class FamilyConnectorCommon
    {
        /// <summary>
        /// A family's connectors, in ElementId order — the order every
        /// connector tool addresses them by.
        /// </summary>
        public static List<ConnectorElement> Connectors(Document famDoc)
        {
            // Sorted by id value so the same family always lists its connectors in the same order,
            // which connector tools use as an index.
            return new FilteredElementCollector(famDoc).OfClass(typeof(ConnectorElement))
                .Cast<ConnectorElement>()
                .OrderBy(c => c.Id.GetIdValue()).ToList();
        }

        /// <summary>AssociatedFamilyParameter, or null when unassociated.</summary>
        public static FamilyParameter AssociatedOf(FamilyManager fm, Parameter p)
        {
            // Revit throws for parameters that cannot be associated; this is read as "no
            // association".
            try { return fm.GetAssociatedFamilyParameter(p); } catch { return null; }
        }

        /// <summary>
        /// Whether Revit allows the element parameter to be associated with a
        /// family parameter; false when Revit cannot answer.
        /// </summary>
        public static bool CanAssociate(FamilyManager fm, Parameter p)
        {
            try { return fm.CanElementParameterBeAssociated(p); } catch { return false; }
        }

        /// <summary>A definition's spec label ("Length", "Yes/No" …).</summary>
        public static string SpecLabel(Definition d)
        {
            try
            {
                ForgeTypeId spec = d?.GetDataType();
                // Only a real spec gets a label; empty ids and non-spec data types give null
                // rather than an exception.
                if (spec != null && !spec.Empty() && SpecUtils.IsSpec(spec))
                    return LabelUtils.GetLabelForSpec(spec);
            }
            catch { }
            return null;
        }

        private static ForgeTypeId DataType(Definition d)
        {
            try
            {
                ForgeTypeId spec = d?.GetDataType();
                return spec != null && !spec.Empty() ? spec : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Whether an element parameter and a family parameter have the same
        /// data type, with the storage type as the fallback when a data type
        /// cannot be read.
        /// </summary>
        public static bool Compatible(Parameter p, FamilyParameter fp)
        {
            ForgeTypeId a = DataType(p.Definition), b = DataType(fp.Definition);
            // Data types are compared when both can be read; otherwise only storage types are,
            // which is looser, e.g. Length and Area both store Double.
            if (a != null && b != null) return McpTypeIds.Same(a, b);
            return p.StorageType == fp.StorageType;
        }

        /// <summary>A member Parameter, summarised for the LLM.</summary>
        public static JObject ParameterJson(FamilyManager fm, Parameter p)
        {
            var o = new JObject { ["name"] = p.Definition?.Name ?? "" };
            try
            {
                if (p.Definition is InternalDefinition internalDef && internalDef.BuiltInParameter != BuiltInParameter.INVALID)
                    o["builtInParameter"] = internalDef.BuiltInParameter.ToString();
            }
            catch { }
            o["storageType"] = p.StorageType.ToString();
            string spec = SpecLabel(p.Definition);
            if (spec != null) o["parameterType"] = spec;
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.Double:
                        // Values with a unit are reported through McpUnits; otherwise the raw
                        // internal double is rounded to 9 places, e.g. 0.1234567895 becomes
                        // 0.12345679.
                        if (McpUnits.ParamValue(p) is JObject dim) { o["value"] = dim["value"]; if (dim["unit"] != null) o["unit"] = dim["unit"]; }
                        else o["value"] = Math.Round(p.AsDouble(), 9, MidpointRounding.AwayFromZero);
                        break;
                    case StorageType.Integer: o["value"] = p.AsInteger(); break;
                    case StorageType.String: o["value"] = p.AsString(); break;
                    // An unreadable ElementId is reported as -1.
                    case StorageType.ElementId: o["value"] = p.AsElementId()?.GetIdValue() ?? -1L; break;
                }
            }
            catch { }
            try { string vs = p.AsValueString(); if (!string.IsNullOrEmpty(vs)) o["valueString"] = vs; } catch { }
            try { o["isReadOnly"] = p.IsReadOnly; } catch { }
            FamilyParameter assoc = AssociatedOf(fm, p);
            // An explicit JSON null marks "not associated", so the key is always present.
            o["associatedFamilyParameter"] = assoc == null ? null : FamilyParameterRef(assoc);
            return o;
        }

        /// <summary>
        /// An AssociatedFamilyParameter, summarised: name and kind, plus
        /// whether it is an instance parameter, its data type and its formula
        /// when it has them.
        /// </summary>
        public static JObject FamilyParameterRef(FamilyParameter fp)
        {
            var o = new JObject
            {
                ["name"] = FamilyManagerCommon.DefName(fp) ?? "",
                ["kind"] = FamilyManagerCommon.KindOf(fp)
            };
            try { o["isInstance"] = fp.IsInstance; } catch { }
            string spec = SpecLabel(fp.Definition);
            if (spec != null) o["parameterType"] = spec;
            string formula = FamilyManagerCommon.FormulaOf(fp);
            if (formula != null) o["formula"] = formula;
            return o;
        }

        /// <summary>A connector's Domain, stripped of its "Domain" prefix.</summary>
        public static string DomainOf(ConnectorElement c)
        {
            // Strips every "Domain" in the enum name, e.g. DomainHvac becomes Hvac.
            try { return c.Domain.ToString().Replace("Domain", ""); }
            catch { return null; }
        }
    }
}
