/*
 * Reports a Revit document's electrical settings as JSON, split into named sections the caller can
 * choose. The requested section names are checked and normalised on the calling thread. The
 * document work then runs through RevitDispatcher, and each chosen section adds one key to the
 * result object. Each list section collects elements of one class, sorts them by name through
 * McpSort.ByName and turns each into a row through ElectricalSettingsShared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// describe_electrical_settings — the electrical settings model (VoltageType /
    /// DistributionSysType / ElectricalLoadClassification / ElectricalDemandFactorDefinition /
    /// CircuitNamingScheme + the ElectricalSetting block).
    /// </summary>
    internal static class DescribeElectricalSettingsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            args = args ?? new JObject();
            var sections = new List<string>();
            // A missing or non-array sections value leaves the list empty, which later means every
            // section.
            var requested = args["sections"] as JArray;
            if (requested != null)
                foreach (var t in requested)
                {
                    string s = t?.ToString().Trim();
                    // The match returns the spelling stored in ElectricalSettingsShared.Sections,
                    // so a request for "Voltages" is stored as "voltages" and reaches the
                    // lowercase switch cases. A null entry shows as an empty name in the error,
                    // and any unknown name throws before the Revit work is queued.
                    sections.Add(ElectricalSettingsShared.Sections.FirstOrDefault(x =>
                        string.Equals(x, s, StringComparison.OrdinalIgnoreCase))
                        ?? throw new McpException(McpErrorCodes.InvalidParams,
                            "sections: unknown section '" + s + "'. Sections: " +
                            string.Join(", ", ElectricalSettingsShared.Sections) + ".", null));
                }
            // An empty or absent request falls back to the full section list.
            if (sections.Count == 0) sections.AddRange(ElectricalSettingsShared.Sections);

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                var result = new JObject { ["document"] = doc.Title };
                // Distinct stops a section named twice from being computed twice, and result keys
                // are added in the order the sections were requested.
                foreach (string section in sections.Distinct())
                    switch (section)
                    {
                        case "general":
                            result["general"] = ElectricalSettingsShared.General(doc);
                            break;
                        case "voltages":
                            result["voltages"] = new JArray(
                                McpSort.ByName(ElectricalSettingsShared.Voltages(doc), v => v.Name)
                                    .Select(v => ElectricalSettingsShared.VoltageRow(v)));
                            break;
                        case "distribution_systems":
                            result["distributionSystems"] = new JArray(
                                McpSort.ByName(Collect<DistributionSysType>(doc), d => d.Name)
                                    .Select(d => ElectricalSettingsShared.DistributionRow(d)));
                            break;
                        case "load_classifications":
                            result["loadClassifications"] = new JArray(
                                McpSort.ByName(Collect<ElectricalLoadClassification>(doc), c => c.Name)
                                    .Select(c => ElectricalSettingsShared.LoadClassRow(doc, c)));
                            break;
                        case "demand_factors":
                            result["demandFactors"] = new JArray(
                                McpSort.ByName(Collect<ElectricalDemandFactorDefinition>(doc), d => d.Name)
                                    .Select(d => ElectricalSettingsShared.DemandRow(d)));
                            break;
                        case "circuit_naming":
                            // If reading the document's naming scheme settings throws, the default
                            // stays InvalidElementId. The schemes are still listed and handed to
                            // NamingRow with that id.
                            ElementId defaultId = ElementId.InvalidElementId;
                            try { defaultId = CircuitNamingSchemeSettings
                                .GetCircuitNamingSchemeSettings(doc).CircuitNamingSchemeId; }
                            catch { }
                            result["circuitNamingSchemes"] = new JArray(
                                McpSort.ByName(Collect<CircuitNamingScheme>(doc), n => n.Name)
                                    .Select(n => ElectricalSettingsShared.NamingRow(doc, n, defaultId)));
                            break;
                    }
                return (JToken)result;
            });
        }

        /// <summary>
        /// Lists the document's elements whose class is T; the cast relies on the OfClass filter
        /// having already restricted the elements to that type.
        /// </summary>
        private static List<T> Collect<T>(Document doc) where T : Element =>
            new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();
    }
}
