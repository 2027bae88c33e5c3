/*
 * Encodes a project's electrical configuration as JSON rows and resolves tool arguments back to
 * elements for the settings tools. General reads through Settings, which rejects a document with
 * no electrical settings. The row encoders wrap most property reads in the Safe* helpers, so one
 * failing property becomes a JSON null or an absent key instead of aborting the whole row.
 * Voltages and loads leave as volts or volt-amperes rounded to three decimals, and ToVA turns
 * incoming VA back into internal units. The lookups try a numeric id first, then a
 * case-insensitive name, and throw an McpException whose message lists the available choices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Project-level electrical configuration (voltages, distribution systems, load classifications, demand
    /// factor tables, circuit naming, and the global general settings): the shared row encoders and lookups
    /// behind the settings tools. A document without Electrical Settings (a family document) is rejected;
    /// numeric values cross the boundary in display units.
    /// </summary>
    internal static class ElectricalSettingsShared
    {
        public static ElectricalSetting Settings(Document doc)
        {
            // GetElectricalSettings returns null for a document without electrical settings; that
            // case becomes a StateConflict error tagged NoElectricalSettings, so callers never
            // receive null.
            ElectricalSetting s = ElectricalSetting.GetElectricalSettings(doc);
            if (s == null)
                throw new McpException(McpErrorCodes.StateConflict, "This document has no Electrical Settings (a family document).",
                                       new JObject { ["kind"] = "NoElectricalSettings" });
            return s;
        }

        // ---- Unit conversions at the boundary ---------------------------------------------------------

        public static double V(double internalValue) =>
            Math.Round(UnitUtils.ConvertFromInternalUnits(internalValue, UnitTypeId.Volts), 3);

        /// <summary>
        /// Converts an internal value to volt-amperes and rounds it to three decimals, so small
        /// conversion noise does not appear in the JSON output.
        /// </summary>
        public static double VA(double internalValue) =>
            Math.Round(UnitUtils.ConvertFromInternalUnits(internalValue, UnitTypeId.VoltAmperes), 3);

        /// <summary>
        /// Inverse of VA for incoming values, but left unrounded so that a value that was written
        /// and then read back keeps full precision.
        /// </summary>
        public static double ToVA(double va) => UnitUtils.ConvertToInternalUnits(va, UnitTypeId.VoltAmperes);

        private static double Param(Element e, BuiltInParameter b)
        {
            Parameter p = e.get_Parameter(b);
            // A missing or unset parameter reads as 0.0 rather than failing, so a voltage type
            // without min/max values reports 0 for them.
            return p != null && p.HasValue ? p.AsDouble() : 0.0;
        }

        // ---- Row encoders -----------------------------------------------------------------------------

        public static JObject VoltageRow(VoltageType v) => new JObject
        {
            ["voltageId"] = v.Id.GetIdValue(),
            ["name"] = v.Name,
            ["volts"] = V(Param(v, BuiltInParameter.RBS_VOLTAGETYPE_VOLTAGE_PARAM)),
            ["minVolts"] = V(Param(v, BuiltInParameter.RBS_VOLTAGETYPE_MINVOLTAGE_PARAM)),
            ["maxVolts"] = V(Param(v, BuiltInParameter.RBS_VOLTAGETYPE_MAXVOLTAGE_PARAM)),
            ["inUse"] = SafeBool(() => v.IsInUse),
        };

        /// <summary>
        /// Any phase other than ThreePhase is reported as "single". The configuration is the enum
        /// name in lower case, and each voltage is a compact reference built by VoltRef.
        /// </summary>
        public static JObject DistributionRow(DistributionSysType d)
        {
            JObject o = new JObject
            {
                ["distributionSystemId"] = d.Id.GetIdValue(),
                ["name"] = d.Name,
                ["phase"] = SafeStr(() => d.ElectricalPhase == ElectricalPhase.ThreePhase ? "three" : "single"),
                ["configuration"] = SafeStr(() => d.ElectricalPhaseConfiguration.ToString().ToLowerInvariant()),
                ["wires"] = SafeInt(() => d.NumWires),
                ["lineToLine"] = VoltRef(() => d.VoltageLineToLine),
                ["lineToGround"] = VoltRef(() => d.VoltageLineToGround),
                ["inUse"] = SafeBool(() => d.IsInUse),
            };
            return o;
        }

        private static JToken VoltRef(Func<VoltageType> get)
        {
            try
            {
                // Both a null voltage (no line-to-ground voltage on the system) and an exception
                // while reading it produce a JSON null, so the two cases look the same to callers.
                VoltageType v = get();
                return v == null ? (JToken)JValue.CreateNull()
                    : new JObject { ["voltageId"] = v.Id.GetIdValue(), ["name"] = v.Name,
                                    ["volts"] = V(Param(v, BuiltInParameter.RBS_VOLTAGETYPE_VOLTAGE_PARAM)) };
            }
            catch { return JValue.CreateNull(); }
        }

        public static JObject LoadClassRow(Document doc, ElectricalLoadClassification c)
        {
            // The demand factor id goes through SafeId, so a failed read hands
            // ProjectSettingsShared.Ref ElementId.InvalidElementId instead of throwing.
            JObject o = new JObject
            {
                ["loadClassificationId"] = c.Id.GetIdValue(),
                ["name"] = c.Name,
                ["abbreviation"] = SafeStr(() => c.Abbreviation),
                ["demandFactor"] = ProjectSettingsShared.Ref(doc, SafeId(() => c.DemandFactorId)),
                ["motor"] = SafeBool(() => c.Motor),
            };
            // If SpaceLoadClass cannot be read, the key is left out instead of being set to null.
            try { o["spaceLoadClass"] = c.SpaceLoadClass.ToString(); } catch { }
            return o;
        }

        /// <summary>A demand rule is a power rule iff it uses VA ranges (LoadTable / LoadTablePerPortion) —
        /// decided structurally, never by matching a name against the active language.</summary>
        public static bool IsPowerRule(ElectricalDemandFactorRule r) =>
            r == ElectricalDemandFactorRule.LoadTable || r == ElectricalDemandFactorRule.LoadTablePerPortion;

        /// <summary>
        /// The rule type decides the shape of each value row. Constant rows carry only the factor,
        /// power rules add minVA/maxVA converted to VA, and other rules add minQuantity/maxQuantity
        /// as plain rounded counts.
        /// </summary>
        public static JObject DemandRow(ElectricalDemandFactorDefinition d)
        {
            ElectricalDemandFactorRule rule = d.RuleType;
            bool power = IsPowerRule(rule);
            JArray values = new JArray();
            foreach (ElectricalDemandFactorValue v in d.GetValues())
            {
                // The factor is rounded to six decimals, finer than the three used for volts and
                // VA, so fractional factors such as 0.125 survive exactly.
                JObject o = new JObject { ["factor"] = Math.Round(v.Factor, 6) };
                if (rule != ElectricalDemandFactorRule.Constant)
                {
                    o[power ? "minVA" : "minQuantity"] = power ? (JToken)VA(v.MinRange) : Math.Round(v.MinRange, 3);
                    // A top of range above 1e20, or an infinite one, means the band has no upper
                    // limit and is written as null. For example, a LoadTable value with MinRange 0
                    // and MaxRange 1e30 encodes as minVA 0, maxVA null.
                    o[power ? "maxVA" : "maxQuantity"] = v.MaxRange > 1e20 || double.IsInfinity(v.MaxRange)
                        ? (JToken)JValue.CreateNull() : (power ? (JToken)VA(v.MaxRange) : Math.Round(v.MaxRange, 3));
                }
                values.Add(o);
            }
            JObject row = new JObject
            {
                ["demandFactorId"] = d.Id.GetIdValue(),
                ["name"] = d.Name,
                ["rule"] = rule.ToString(),
                ["values"] = values,
            };
            // additionalLoadVA appears only when IncludeAdditionalLoad is true. If either property
            // throws, the key is simply missing.
            try { if (d.IncludeAdditionalLoad) row["additionalLoadVA"] = VA(d.AdditionalLoad); } catch { }
            return row;
        }

        public static JObject NamingRow(Document doc, CircuitNamingScheme s, ElementId defaultId)
        {
            // Each combined parameter becomes a part carrying its parameter label and only the
            // non-empty prefix, suffix and separator. If enumeration throws partway, the parts
            // already added are kept.
            JArray parts = new JArray();
            try
            {
                foreach (TableCellCombinedParameterData p in s.GetCombinedParameters())
                {
                    JObject o = new JObject { ["parameter"] = ParamName(doc, p.ParamId) };
                    if (!string.IsNullOrEmpty(p.Prefix)) o["prefix"] = p.Prefix;
                    if (!string.IsNullOrEmpty(p.Suffix)) o["suffix"] = p.Suffix;
                    if (!string.IsNullOrEmpty(p.Separator)) o["separator"] = p.Separator;
                    parts.Add(o);
                }
            }
            catch { }
            JObject row = new JObject
            {
                ["circuitNamingSchemeId"] = s.Id.GetIdValue(),
                ["name"] = s.Name,
                ["parts"] = parts,
            };
            // The key is present only on the scheme whose id matches defaultId and is never
            // written as false.
            if (s.Id == defaultId) row["isProjectDefault"] = true;
            return row;
        }

        /// <summary>A parameter id as a label: system parameters render as their localized label plus the
        /// BuiltInParameter name (locale-stable lookup key); other parameters as their element name.</summary>
        public static string ParamName(Document doc, ElementId id)
        {
            // Negative id values are treated as built-in parameters. The value is cast to the
            // enum, giving for example "Label (RBS_ELEC_CIRCUIT_NUMBER)", or just the enum name if
            // the label lookup throws.
            long v = id.GetIdValue();
            if (v < 0)
            {
                var bip = (BuiltInParameter)(int)v;
                try { return string.Format("{0} ({1})", LabelUtils.GetLabelFor(bip), bip); }
                catch { return bip.ToString(); }
            }
            Element el = doc.GetElement(id);
            // For a non-negative id with no element behind it, the raw id digits are returned,
            // formatted culture-invariantly.
            return el?.Name ?? v.ToString(CultureInfo.InvariantCulture);
        }

        // ---- General-settings encoder ----------------------------------------------------------------

        public static JObject General(Document doc)
        {
            ElectricalSetting es = Settings(doc);
            // Each general setting is read on its own, so one failing property gives that key a
            // null while the others still appear.
            JObject g = new JObject
            {
                ["phaseNameA"] = SafeStr(() => es.CircuitNamePhaseA),
                ["phaseNameB"] = SafeStr(() => es.CircuitNamePhaseB),
                ["phaseNameC"] = SafeStr(() => es.CircuitNamePhaseC),
                ["circuitRatingAmps"] = SafeNum(() => Math.Round(
                    UnitUtils.ConvertFromInternalUnits(es.CircuitRating, UnitTypeId.Amperes), 3)),
                ["circuitPathOffset"] = SafeObj(() => McpUnits.Q(SpecTypeId.Length, es.CircuitPathOffset, null)),
                ["circuitSequence"] = SafeStr(() => es.CircuitSequence.ToString()),
                ["loadCalculationMethod"] = SafeStr(() => es.CircuitLoadCalculationMethod.ToString()),
            };
            try
            {
                // If ProjectSettingsShared.Ref gives a JSON null token for the scheme id, a bare
                // {"id": …} object is written instead, and the id is null when the id itself is
                // null. Any exception leaves defaultCircuitNamingScheme out.
                ElementId cn = CircuitNamingSchemeSettings.GetCircuitNamingSchemeSettings(doc).CircuitNamingSchemeId;
                JToken v = ProjectSettingsShared.Ref(doc, cn);
                g["defaultCircuitNamingScheme"] = v.Type == JTokenType.Null
                    ? (JToken)new JObject { ["id"] = cn?.GetIdValue() } : v;
            }
            catch { }
            return g;
        }

        // ---- Resolution helpers ----------------------------------------------------------------------

        public static List<VoltageType> Voltages(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(VoltageType)).Cast<VoltageType>().ToList();

        /// <summary>
        /// A null token becomes an empty string, which fails both the id match and the name match
        /// and so ends in the not-found error.
        /// </summary>
        public static VoltageType FindVoltage(Document doc, JToken t, string arg)
        {
            string s = t == null ? "" : t.ToString().Trim();
            List<VoltageType> all = Voltages(doc);
            VoltageType v = null;
            long id;
            // A numeric string is first tried as an element id. If no voltage has id 120, then
            // "120" falls through to the name match and can still find a voltage named "120".
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                v = all.FirstOrDefault(x => x.Id.GetIdValue() == id);
            v = v ?? all.FirstOrDefault(x => string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase));
            if (v == null)
                throw new McpException(McpErrorCodes.InvalidParams, arg + ": no voltage definition '" + s + "'. Voltages: " +
                    string.Join(", ", all.Select(x => string.Format(
                        "{0} ({1})", x.Name, x.Id.GetIdValue()))) + ".",
                    new JObject { ["kind"] = "VoltageNotFound" });
            return v;
        }

        /// <summary>Locate an element of class T by id (…Id) or name (name); null when neither given.</summary>
        public static T Find<T>(Document doc, JObject args, string idKey, string noun) where T : Element
        {
            // idKey is caller-specific, but the name is always read from the fixed "name" key.
            long? id = args.Value<long?>(idKey);
            string name = args.Value<string>("name")?.Trim();
            List<T> all = new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();
            // An id takes precedence over a name. An id that matches nothing throws NotFound with
            // the full list, while an unmatched or empty name only returns null, the same result
            // as passing neither.
            if (id.HasValue)
            {
                T hit = all.FirstOrDefault(x => x.Id.GetIdValue() == id.Value);
                if (hit == null)
                    throw new McpException(McpErrorCodes.InvalidParams, string.Format(
                        "{0} {1} is not a {2}. {3}s: {4}.", idKey, id.Value, noun, noun,
                        string.Join(", ", all.Select(x => string.Format(
                            "{0} ({1})", x.Name, x.Id.GetIdValue())))),
                        new JObject { ["kind"] = "NotFound" });
                return hit;
            }
            return string.IsNullOrEmpty(name) ? null
                : all.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static void CheckNewName<T>(Document doc, string newName, ElementId self, string noun) where T : Element
        {
            // A null or empty name means no rename was requested, so no check is made.
            if (string.IsNullOrEmpty(newName)) return;
            // The element being renamed is excluded, so keeping its own name passes. The
            // comparison ignores case, so "Lighting" clashes with an existing "lighting".
            bool clash = new FilteredElementCollector(doc).OfClass(typeof(T)).Any(
                x => x.Id != self && string.Equals(x.Name, newName, StringComparison.OrdinalIgnoreCase));
            if (clash) throw new McpException(McpErrorCodes.InvalidParams, "A " + noun + " named '" + newName + "' already exists.",
                new JObject { ["kind"] = "NameInUse" });
        }

        /// <summary>circuitNamingParameter : a BuiltInParameter name, a shared-parameter GUID, or a parameter
        /// name (resolved on an existing circuit).</summary>
        public static ElementId ResolveCircuitParameter(Document doc, string s, string arg)
        {
            s = (s ?? "").Trim();
            BuiltInParameter bip;
            // The enum parse is case-sensitive and also accepts numeric strings, so an integer
            // maps straight to a BuiltInParameter value. INVALID is rejected so it cannot be
            // chosen as a parameter.
            if (Enum.TryParse<BuiltInParameter>(s, out bip) && bip != BuiltInParameter.INVALID)
                return new ElementId(bip);
            Guid g;
            // A well-formed GUID with no matching shared parameter does not fail here; it falls
            // through to name resolution.
            if (Guid.TryParse(s, out g))
            {
                SharedParameterElement sp = SharedParameterElement.Lookup(doc, g);
                if (sp != null) return sp.Id;
            }
            // Name resolution: pick any existing circuit and ask it which parameter reads that name.
            Element sample = new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)).FirstElement();
            if (sample != null)
            {
                // The first circuit found in the collector acts as the sample, so name lookup
                // works only when the project already has at least one circuit. The error message
                // below says so when there is none.
                Parameter p = ArgParse.ResolveParameterOnElement(sample, s);
                if (p != null) return p.Id;
            }
            throw new McpException(McpErrorCodes.InvalidParams, arg + ": no circuit parameter '" + s +
                "'. Pass a BuiltInParameter name (RBS_ELEC_CIRCUIT_PANEL_PARAM, RBS_ELEC_CIRCUIT_NUMBER, " +
                "RBS_ELEC_CIRCUIT_START_SLOT, RBS_ELEC_CIRCUIT_NAME…), a shared-parameter GUID, or a circuit " +
                "parameter's name" + (sample == null ? " (names need a circuit in the project to look them up on; there is none)." : "."),
                new JObject { ["kind"] = "ParameterNotFound" });
        }

        // ---- Small helpers ---------------------------------------------------------------------------

        private static JToken SafeStr(Func<string> f) { try { return f(); } catch { return JValue.CreateNull(); } }
        /// <summary>
        /// The Safe* helpers catch every exception and return a JSON null, so encoders can read
        /// properties that may throw on some elements or API versions without losing the whole row.
        /// </summary>
        private static JToken SafeInt(Func<int> f) { try { return f(); } catch { return JValue.CreateNull(); } }
        private static JToken SafeNum(Func<double> f) { try { return f(); } catch { return JValue.CreateNull(); } }
        private static JToken SafeObj(Func<JObject> f) { try { return f(); } catch { return JValue.CreateNull(); } }
        private static JToken SafeBool(Func<bool> f) { try { return f(); } catch { return JValue.CreateNull(); } }
        /// <summary>
        /// The id variant returns ElementId.InvalidElementId rather than null, so callers always
        /// get an ElementId to pass on.
        /// </summary>
        private static ElementId SafeId(Func<ElementId> f) { try { return f(); } catch { return ElementId.InvalidElementId; } }

        /// <summary>Parse an enum name (case-insensitive, defined values only); the error names the allowed set.</summary>
        public static T ParseEnum<T>(string s, string arg) where T : struct
        {
            T v;
            // Enum.TryParse accepts numbers and comma lists. IsDefined then rejects undefined
            // values, so "999" fails even though it parses.
            if (Enum.TryParse<T>(s?.Trim(), true, out v) && Enum.IsDefined(typeof(T), v)) return v;
            throw new McpException(McpErrorCodes.InvalidParams, arg + " '" + s + "': use " +
                string.Join(", ", Enum.GetNames(typeof(T)).Where(n => n != "Undefined")) + ".", null);
        }

        public static readonly string[] Sections = {
            "general", "voltages", "distribution_systems", "load_classifications", "demand_factors", "circuit_naming",
        };

        public static string Action(JObject args, params string[] allowed)
        {
            // The action is trimmed and lower-cased before matching, so the allowed entries must
            // be lower case to ever match. A missing action becomes "" and is rejected with the
            // list of allowed actions.
            string a = (args.Value<string>("action") ?? "").Trim().ToLowerInvariant();
            if (!allowed.Contains(a))
                throw new McpException(McpErrorCodes.InvalidParams, "action is required: " + string.Join(", ", allowed) + ".", null);
            return a;
        }
    }
}
