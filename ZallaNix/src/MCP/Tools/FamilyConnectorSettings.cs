/*
 * Reads and writes the settings of the MEP connectors in a family document, in both directions
 * between a JSON body and Revit parameters. Apply works through a write_family_connector body in a
 * fixed order: system classification, shape and sizes, flow configuration and loss method and then
 * their values, flow direction, description, electrical values, primary and linked connector,
 * flip, and finally the linkTo bindings that Link makes. Domain-neutral field names such as "flow"
 * or "diameter" are turned into built-in parameters by Bips and Param. Writing, the
 * linked-parameter checks and the read-back in Json all share that mapping. Apply regenerates the
 * document after a shape, flow configuration or loss method change, so that the writes after it
 * see the parameters those choices make writable. Json reports one connector, including the solid
 * it sits on, which FindHost and SolidAt find among the family's generic forms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZallaNix.MCP;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;
using static ZallaNix.MCP.Tools.McpUnits;
using static ZallaNix.MCP.Tools.MepConnectivity;
using static ZallaNix.MCP.Tools.MepCurveShared;
using static ZallaNix.MCP.Tools.FamilyManagerCommon;
using static ZallaNix.MCP.Tools.FamilyConnectorCommon;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Writing a connector family's connectors: their system classification, a pipe or
    /// duct connector's shape and sizes and flow, an electrical connector's voltage,
    /// poles, apparent load, power factor and load classification, a description, which
    /// way the flow runs, and their primary and linked connectors. Every value can also
    /// be driven by a family parameter: linkTo binds the connector's own parameter to
    /// one in the family (created if it is not there).
    /// </summary>
    internal static class FamilyConnectorSettings
    {
        // --- the connector parameter behind a domain-neutral field ------------

        private static BuiltInParameter[] Bips(string field, bool duct) => field switch
        {
            // the diameter, else the round connector's radius
            "diameter" => new BuiltInParameter[] { BuiltInParameter.CONNECTOR_DIAMETER, BuiltInParameter.CONNECTOR_RADIUS },
            "width" => new[] { BuiltInParameter.CONNECTOR_WIDTH },
            "height" => new[] { BuiltInParameter.CONNECTOR_HEIGHT },
            "flow" => new[] { duct ? BuiltInParameter.RBS_DUCT_FLOW_PARAM : BuiltInParameter.RBS_PIPE_FLOW_PARAM },
            "fixtureUnits" => new[] { BuiltInParameter.RBS_PIPE_FIXTURE_UNITS_PARAM },
            "flowFactor" => new[] { BuiltInParameter.RBS_FLOW_FACTOR_PARAM },
            "lossCoefficient" => new[] { duct ? BuiltInParameter.RBS_DUCT_LOSS_COEFFICIENT : BuiltInParameter.RBS_PIPE_LOSS_COEFFICIENT },
            "pressureDrop" => new[] { duct ? BuiltInParameter.RBS_DUCT_PRESSURE_DROP_PARAM : BuiltInParameter.RBS_PIPE_PRESSURE_DROP_PARAM },
            "voltage" => new[] { BuiltInParameter.RBS_ELEC_VOLTAGE },
            "poles" => new[] { BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES },
            "apparentLoad" => new[] { BuiltInParameter.RBS_ELEC_APPARENT_LOAD },
            "powerFactor" => new[] { BuiltInParameter.RBS_ELEC_POWER_FACTOR },
            "loadClassification" => new[] { BuiltInParameter.RBS_ELEC_LOAD_CLASSIFICATION_PARAM },
            "motor" => new[] { BuiltInParameter.RBS_ELEC_MOTOR },
            "description" => new[] { BuiltInParameter.RBS_CONNECTOR_DESCRIPTION },
            _ => Array.Empty<BuiltInParameter>()
        };

        /// <summary>
        /// The connector's parameter for a domain-neutral field, or null when the
        /// connector has none.
        /// </summary>
        public static Autodesk.Revit.DB.Parameter Param(ConnectorElement ce, string field)
        {
            // The domain picks the duct or the pipe variant of flow, loss coefficient and pressure
            // drop. A domain that cannot be read counts as undefined and so gets the pipe ones.
            bool duct = SafeDomain(ce) == Domain.DomainHvac;
            // Candidates are tried in order. For "diameter", CONNECTOR_DIAMETER comes first and
            // CONNECTOR_RADIUS second, so a connector that exposes only a radius still returns a
            // parameter. An unknown field yields an empty array, and the method falls through to
            // null.
            foreach (var bip in Bips(field, duct))
            {
                var p = ce.get_Parameter(bip);
                if (p is not null) return p;
            }
            return null;
        }

        /// <summary>
        /// Reading Domain can throw. Any exception becomes DomainUndefined, so callers treat the
        /// connector as none of piping, HVAC, electrical or cable tray/conduit instead of failing.
        /// </summary>
        private static Domain SafeDomain(ConnectorElement ce)
        {
            try { return ce.Domain; } catch { return Domain.DomainUndefined; }
        }

        /// <summary>
        /// Builds the exception but does not throw it. Callers write `throw Bad(...)` or use it
        /// after `??`. The data object carries a "kind" tag that tells the client which rule was
        /// broken.
        /// </summary>
        private static McpException Bad(string message, string kind) => new McpException(McpErrorCodes.InvalidParams, message,
            new JObject { ["kind"] = kind });

        /// <summary>Refuse an edit of a value a family parameter drives.</summary>
        private static void RefuseIfLinked(ConnectorElement ce, string field, Autodesk.Revit.DB.Parameter p)
        {
            // A missing parameter is never linked. Otherwise AssociatedOf asks the family manager
            // which family parameter, if any, drives p.
            FamilyParameter linked = p is null ? null
                : AssociatedOf(ce.Document.FamilyManager, p);
            // Raised as StateConflict rather than InvalidParams because the request is well formed
            // and only the family's current binding blocks it. The message names the driving
            // family parameter and the two ways out.
            if (linked is not null)
                throw new McpException(McpErrorCodes.StateConflict,
                    "The connector's " + field + " is linked to the family parameter '" + DefName(linked) +
                    "': set that with edit_family op set_parameter, or unlink it (edit_family op associate_parameter unlink:true).",
                    new JObject { ["kind"] = "FieldLinked", ["field"] = field, ["familyParameter"] = DefName(linked) });
        }

        /// <summary>Write a connector parameter (or refuse: no such parameter, or read-only here).</summary>
        private static void Write(ConnectorElement ce, string field, Action<Autodesk.Revit.DB.Parameter> set, string whyReadOnly)
        {
            // The checks run in this order: no such parameter (InvalidParams, FieldNotApplicable),
            // then linked (FieldLinked), then read-only (FieldReadOnly). The setter runs only
            // after all three pass.
            Autodesk.Revit.DB.Parameter p = Param(ce, field)
                                  ?? throw Bad("This " + DomainOf(ce) + " connector has no " + field + ".", "FieldNotApplicable");
            RefuseIfLinked(ce, field, p);
            // whyReadOnly, when given, is appended to say which configuration makes the field
            // writable. For example, flow carries the hint to use flowConfiguration 'preset'.
            if (p.IsReadOnly)
                throw new McpException(McpErrorCodes.StateConflict,
                    "The connector's " + field + " is read-only here" + (whyReadOnly is null ? "." : ": " + whyReadOnly),
                    new JObject { ["kind"] = "FieldReadOnly", ["field"] = field });
            set(p);
        }

        /// <summary>
        /// Values reach here already in Revit's internal units. Parameter.Set returning false is
        /// turned into a ParameterNotSet error instead of being ignored, so a rejected value never
        /// passes silently.
        /// </summary>
        private static void SetDouble(ConnectorElement ce, string field, double v, string why = null) =>
            Write(ce, field, p =>
            {
                if (!p.Set(v)) throw new McpException(McpErrorCodes.StateConflict, "Revit would not set the connector's " + field + ".",
                    new JObject { ["kind"] = "ParameterNotSet", ["field"] = field });
            }, why);

        /// <summary>
        /// Takes a parameter the caller fetched, which may be null. A null, a read-only parameter
        /// and a rejected Set all give the same ParameterNotSet error, labelled with the field.
        /// Unlike Write, it does not check for a family-parameter link.
        /// </summary>
        private static void SetInt(Autodesk.Revit.DB.Parameter p, int v, string label)
        {
            if (p is null || p.IsReadOnly || !p.Set(v))
                throw new McpException(McpErrorCodes.StateConflict, "Revit would not set the connector's " + label + ".",
                    new JObject { ["kind"] = "ParameterNotSet", ["field"] = label });
        }

        /// <summary>One field in its unit, converted to Revit's internal unit; null absent.</summary>
        private static double? ReadUnit(JObject o, string key, ForgeTypeId unit)
        {
            // A key missing from the body gives null, which callers read as "leave this field
            // alone".
            double? v = o.Value<double?>(key);
            // The number is taken in the unit paired with its key, e.g. flowLitersPerSecond in
            // litres per second, and converted to Revit's internal unit for that quantity.
            return v is null ? null : UnitUtils.ConvertToInternalUnits(v.Value, unit);
        }

        /// <summary>The one of these keys the body carries, converted; null if none, a refusal if more than one.</summary>
        private static double? OneOf(JObject o, params (string key, ForgeTypeId unit)[] keys)
        {
            // Presence is judged by the token not being C# null. A key sent as JSON null is still
            // a token, so it counts as present and can trigger the conflict below.
            var present = keys.Where(k => o[k.key] is not null).ToList();
            // For example, a duct body that sends both flowCfm and flowLitersPerSecond is refused
            // as ConflictingFields, and both keys are listed in the message.
            if (present.Count > 1)
                throw Bad("pass only one of " + string.Join(", ", present.Select(k => k.key)) + ".", "ConflictingFields");
            // With exactly one key present its value is converted. With none the result is null
            // and the field is not written.
            return present.Count == 1 ? ReadUnit(o, present[0].key, present[0].unit) : null;
        }

        // --- sizes -------------------------------------------------------------

        /// <summary>The spec a connector's size is in: duct, pipe, conduit (round) or cable tray.</summary>
        public static ForgeTypeId SizeSpecOf(ConnectorElement ce)
        {
            // The spec sets the unit in which sizes are read from a body (PositiveLength) and
            // written back out (Json).
            var d = SafeDomain(ce);
            if (d == Domain.DomainHvac) return SpecTypeId.DuctSize;
            if (d == Domain.DomainPiping) return SpecTypeId.PipeSize;
            // Electrical and undefined connectors have no size spec, and null is passed on to the
            // length reader.
            if (d != Domain.DomainCableTrayConduit) return null;
            // Within cable tray/conduit, a round profile means conduit and any other profile means
            // cable tray. If Shape cannot be read, conduit is assumed.
            try { return ce.Shape == ConnectorProfileType.Round ? SpecTypeId.ConduitSize : SpecTypeId.CableTraySize; }
            catch { return SpecTypeId.ConduitSize; }
        }

        private static double? PositiveLength(JObject o, string name, ForgeTypeId sizeSpec)
        {
            // Reads the named value as a length in the connector's size spec. Zero and negatives
            // are refused as BadValue, and an absent key stays null.
            double? v = OpArgs.Length(o, name, sizeSpec);
            if (v is not null && v.Value <= 0) throw Bad(name + " must be positive.", "BadValue");
            return v;
        }

        /// <summary>A length built from a connector's shape parameter; false if this one does not take it.</summary>
        private static bool SetLength(ConnectorElement ce, BuiltInParameter bip, double v)
        {
            // Returns false instead of throwing, so Apply can try the radius and then the diameter
            // and report a single SizeNotApplicable when neither takes the value.
            var p = ce.get_Parameter(bip);
            // A missing parameter, a read-only one or one that does not store a double all count
            // as "does not take this length".
            if (p is null || p.IsReadOnly || p.StorageType != StorageType.Double) return false;
            try { return p.Set(v); } catch { return false; }   // a shape it cannot take is this parameter's absence
        }

        /// <summary>
        /// Every value one write_family_connector body carries.
        /// <paramref name="creating"/>: a new connector; its system classification,
        /// shape and flip are left alone.
        /// </summary>
        public static void Apply(Document doc, ConnectorElement ce, JObject o, bool creating, JArray notes)
        {
            var dom = SafeDomain(ce);
            bool pipe = dom == Domain.DomainPiping, duct = dom == Domain.DomainHvac, elec = dom == Domain.DomainElectrical;
            string domainWord = DomainOf(ce);

            // 1. the system classification
            string system = o.Value<string>("systemType");
            // On a new connector systemType is ignored, even if one is given. On an existing one,
            // an unknown name fails in ParseClassification (BadSystemType). A name that is known
            // but not allowed for this connector fails here, listing the classifications it does
            // take.
            if (!creating && !string.IsNullOrWhiteSpace(system))
            {
                var c = ParseClassification(system);
                if (!ce.IsSystemClassificationValid(c))
                    throw Bad("systemType '" + system + "' is not valid on a " + domainWord + " connector. Valid: "
                              + string.Join(", ", ValidClassifications(ce)) + ".", "SystemTypeNotForDomain");
                ce.SystemClassification = c;
            }

            // 2. the shape (regenerates the connector's own sizes), then the sizes
            string shape = o.Value<string>("shape");
            // Like systemType, shape is ignored while creating.
            if (!creating && !string.IsNullOrWhiteSpace(shape))
            {
                // Only duct connectors may change shape. Any other domain gets FieldNotApplicable,
                // even when the shape asked for is the one it already has.
                if (!duct) throw Bad("shape applies to duct connectors only (pipe and conduit are round, cable tray rectangular).", "FieldNotApplicable");
                var s = ParseShape(shape);
                // the shape is set and regenerated before the sizes are written
                SetInt(ce.get_Parameter(BuiltInParameter.CONNECTOR_PROFILE_TYPE), (int)s, "shape");
                // Regenerating here lets the size parameters for the new profile appear before the
                // sizes below are looked up. Without it, width and height could be read against
                // the old profile.
                doc.Regenerate();
            }
            // The spec is read after any shape change. For a duct connector it is DuctSize
            // whatever the profile.
            var spec = SizeSpecOf(ce);
            // All three sizes are parsed and validated before any of them is written. A bad height
            // therefore stops the call before a diameter or width is changed.
            double? dia = PositiveLength(o, "diameter", spec);
            double? wide = PositiveLength(o, "width", spec);
            double? high = PositiveLength(o, "height", spec);
            // a size a family parameter drives is refused before any size is written
            if (dia is not null) RefuseIfLinked(ce, "diameter", Param(ce, "diameter"));
            if (wide is not null) RefuseIfLinked(ce, "width", Param(ce, "width"));
            if (high is not null) RefuseIfLinked(ce, "height", Param(ce, "height"));
            // a diameter goes to the round connector's radius, else to the diameter itself
            if (dia is not null
                && !SetLength(ce, BuiltInParameter.CONNECTOR_RADIUS, dia.Value / 2)
                && !SetLength(ce, BuiltInParameter.CONNECTOR_DIAMETER, dia.Value))
                throw new McpException(McpErrorCodes.StateConflict, "This connector does not take a diameter (a rectangular one takes width + height, or it is linked to a family parameter).",
                    new JObject { ["kind"] = "SizeNotApplicable" });
            // The diameter chain above writes half the value to the radius first, e.g. 0.5 ft
            // becomes a radius of 0.25 ft. CONNECTOR_DIAMETER gets 0.5 only if the radius cannot
            // be set. Width and height each have one parameter and fail straight to
            // SizeNotApplicable.
            if (wide is not null && !SetLength(ce, BuiltInParameter.CONNECTOR_WIDTH, wide.Value))
                throw new McpException(McpErrorCodes.StateConflict, "This connector does not take a width (a round one takes diameter, or it is linked to a family parameter).",
                    new JObject { ["kind"] = "SizeNotApplicable" });
            if (high is not null && !SetLength(ce, BuiltInParameter.CONNECTOR_HEIGHT, high.Value))
                throw new McpException(McpErrorCodes.StateConflict, "This connector does not take a height (a round one takes diameter, or it is linked to a family parameter).",
                    new JObject { ["kind"] = "SizeNotApplicable" });

            // 3. flow, and what it is read from (calculated, a flow of its own ('preset'),
            //    fixture units or the system). Which one decides which value can be set.
            double? flowIn = duct
                ? OneOf(o, ("flowCfm", UnitTypeId.CubicFeetPerMinute), ("flowLitersPerSecond", UnitTypeId.LitersPerSecond))
                : OneOf(o, ("flowGpm", UnitTypeId.UsGallonsPerMinute), ("flowLitersPerSecond", UnitTypeId.LitersPerSecond));
            // OneOf only looks at the keys of this connector's own domain, so the other domain's
            // unit key is checked separately. Without these two checks, a pipe body's flowCfm or a
            // duct body's flowGpm would be silently ignored.
            if (!duct && o["flowCfm"] is not null) throw Bad("flowCfm is for duct connectors; a pipe connector takes flowGpm or flowLitersPerSecond.", "FieldNotApplicable");
            if (duct && o["flowGpm"] is not null) throw Bad("flowGpm is for pipe connectors; a duct connector takes flowCfm or flowLitersPerSecond.", "FieldNotApplicable");
            // Fixture units and flow factor are plain numbers with no unit conversion.
            double? fixtureUnits = o.Value<double?>("fixtureUnits");
            double? flowFactor = o.Value<double?>("flowFactor");
            // the losses: a K coefficient or a pressure drop
            double? lossCoefficient = o.Value<double?>("lossCoefficient");
            // Pressure drop keys differ by domain: duct takes inches of water or pascals, pipe
            // takes psi or kilopascals. Each is converted to Revit's internal pressure unit.
            double? pressureDropIn = duct
                ? OneOf(o, ("pressureDropInchesOfWater", UnitTypeId.InchesOfWater60DegreesFahrenheit), ("pressureDropPascals", UnitTypeId.Pascals))
                : OneOf(o, ("pressureDropPsi", UnitTypeId.PoundsForcePerSquareInch), ("pressureDropKilopascals", UnitTypeId.Kilopascals));
            // flowConfiguration and lossMethod count by presence alone, so even an explicit null
            // for them makes a non-pipe, non-duct body fail the check below.
            bool networkField = flowIn is not null || fixtureUnits is not null || flowFactor is not null
                                || lossCoefficient is not null || pressureDropIn is not null
                                || o["flowConfiguration"] is not null || o["lossMethod"] is not null;
            if (networkField && !pipe && !duct)
                throw Bad("Flow, fixture units, flow factor, flow configuration and loss method apply to pipe and duct connectors only.", "FieldNotApplicable");
            // Fixture units are for pipe only, so a duct body carrying fixtureUnits passes the
            // network check above and is refused here.
            if (fixtureUnits is not null && !pipe)
                throw Bad("fixtureUnits applies to pipe connectors only.", "FieldNotApplicable");

            // flowConfiguration, when omitted, follows from the value given: 'fixtureUnits'
            // for fixture units, 'system' for a flow factor, 'preset' for a flow (unless it
            // is preset already); the choice is reported in the notes.
            string flowCfg = o.Value<string>("flowConfiguration")?.Trim();
            // Inference happens only when flowConfiguration is missing or blank after trimming.
            if (string.IsNullOrEmpty(flowCfg))
            {
                // Precedence is fixture units, then flow factor, then flow. A body with both
                // fixtureUnits and flowGpm implies 'fixtureUnits', and the flow write further down
                // is then judged against that configuration.
                var implied = fixtureUnits is not null ? "fixtureUnits"
                              : flowFactor is not null ? "system" : null;
                if (implied is null && flowIn is not null)
                {
                    // For a plain flow, the configuration the connector already has is read, so an
                    // already-preset connector is left as it is.
                    var cur = ce.get_Parameter(duct ? BuiltInParameter.RBS_DUCT_FLOW_CONFIGURATION_PARAM
                                              : BuiltInParameter.RBS_PIPE_FLOW_CONFIGURATION_PARAM);
                    int currentCfg = -1;
                    // A missing or unreadable parameter leaves -1. That is not 1, so 'preset' is
                    // implied.
                    try { currentCfg = cur?.AsInteger() ?? -1; } catch { }
                    if (currentCfg != 1) implied = "preset";
                }
                if (implied is not null)
                {
                    flowCfg = implied;
                    // The note names the input that caused the choice, so the caller can see why
                    // the configuration changed.
                    notes.Add("flowConfiguration set to '" + implied + "' (the " +
                              (fixtureUnits is not null ? "fixtureUnits" : flowFactor is not null ? "flowFactor" : "flow")
                              + " value needs it).");
                }
            }
            if (!string.IsNullOrEmpty(flowCfg))
            {
                // Accepted spellings are matched in lower case. "fixtureunits", "fixture units"
                // and "demand" all map to Demand, which is for pipe only. The
                // PipeFlowConfigurationType numbers are written for duct connectors as well.
                int cfg = flowCfg.ToLowerInvariant() switch
                {
                    "calculated" => (int)PipeFlowConfigurationType.Calculated,
                    "preset" => (int)PipeFlowConfigurationType.Preset,
                    "system" => (int)PipeFlowConfigurationType.System,
                    "fixtureunits" or "fixture units" or "demand" =>
                        pipe ? (int)PipeFlowConfigurationType.Demand
                             : throw Bad("flowConfiguration 'fixtureUnits' applies to pipe connectors only.", "FieldNotApplicable"),
                    _ => throw Bad("flowConfiguration must be calculated, preset, system" + (pipe ? " or fixtureUnits" : "") + ".", "BadValue")
                };
                // SetInt refuses if this connector has no configuration parameter or it is
                // read-only.
                SetInt(ce.get_Parameter(duct ? BuiltInParameter.RBS_DUCT_FLOW_CONFIGURATION_PARAM
                                             : BuiltInParameter.RBS_PIPE_FLOW_CONFIGURATION_PARAM), cfg, "flowConfiguration");
                // Regenerates so that the read-only state of flow, fixture units and flow factor
                // follows the new configuration before those values are written below.
                doc.Regenerate();
            }
            // lossMethod, when omitted, follows from the value given: 'coefficient' for a
            // loss coefficient, 'specificLoss' for a pressure drop; reported in the notes.
            string lossMethod = o.Value<string>("lossMethod")?.Trim();
            // Inference happens only when a loss value is given. If both a coefficient and a
            // pressure drop are sent, the coefficient decides the method.
            if (string.IsNullOrEmpty(lossMethod) && (lossCoefficient is not null || pressureDropIn is not null))
            {
                lossMethod = lossCoefficient is not null ? "coefficient" : "specificLoss";
                notes.Add("lossMethod set to '" + lossMethod + "' (the " +
                          (lossCoefficient is not null ? "lossCoefficient" : "pressure drop") + " value needs it).");
            }
            if (!string.IsNullOrEmpty(lossMethod))
            {
                // Spaces are removed and the text lower-cased, so "Specific Loss" and "K
                // Coefficient" are accepted. "notDefined" and "none" write 0 in either domain, and
                // "table" is for pipe only.
                int lm = lossMethod.ToLowerInvariant().Replace(" ", "") switch
                {
                    "notdefined" or "none" => 0,
                    "coefficient" or "kcoefficient" => duct ? (int)DuctLossMethodType.Coefficient : (int)PipeLossMethodType.Coefficient,
                    "specificloss" => duct ? (int)DuctLossMethodType.SpecificLoss : (int)PipeLossMethodType.SpecificLoss,
                    "table" or "kcoefficientfromtable" =>
                        pipe ? (int)PipeLossMethodType.KCoefficientFromTable
                             : throw Bad("lossMethod 'table' applies to pipe connectors only.", "FieldNotApplicable"),
                    _ => throw Bad("lossMethod must be notDefined, coefficient, specificLoss" + (pipe ? " or table" : "") + ".", "BadValue")
                };
                SetInt(ce.get_Parameter(duct ? BuiltInParameter.RBS_DUCT_LOSS_METHOD_PARAM : BuiltInParameter.RBS_PIPE_LOSS_METHOD_PARAM), lm, "lossMethod");
                // Regenerates for the same reason as after the flow configuration: the loss
                // coefficient and pressure drop become writable or read-only according to the
                // method.
                doc.Regenerate();
            }
            // The values are written last, after both configurations are in place. Each passes the
            // hint shown when Revit still holds its parameter read-only.
            if (flowIn is not null) SetDouble(ce, "flow", flowIn.Value, "with flowConfiguration 'calculated' or 'system' Revit works the flow out; use 'preset'.");
            if (fixtureUnits is not null) SetDouble(ce, "fixtureUnits", fixtureUnits.Value, "fixture units need flowConfiguration 'fixtureUnits'.");
            if (flowFactor is not null) SetDouble(ce, "flowFactor", flowFactor.Value, "a flow factor needs flowConfiguration 'system'.");
            if (lossCoefficient is not null) SetDouble(ce, "lossCoefficient", lossCoefficient.Value, "a coefficient needs lossMethod 'coefficient'.");
            if (pressureDropIn is not null) SetDouble(ce, "pressureDrop", pressureDropIn.Value, "a pressure drop needs lossMethod 'specificLoss'.");

            // 4. the direction the flow runs through the connector
            string dir = o.Value<string>("flowDirection");
            // flowDirection is not checked against the domain up front. A connector without a pipe
            // or duct direction parameter fails at the set with FlowNotApplicable.
            if (!string.IsNullOrWhiteSpace(dir))
            {
                // Trimmed and lower-cased, so "In" and " OUT " are accepted.
                int fd = dir.Trim().ToLowerInvariant() switch
                {
                    "in" => (int)Autodesk.Revit.DB.FlowDirectionType.In,
                    "out" => (int)Autodesk.Revit.DB.FlowDirectionType.Out,
                    "bidirectional" => (int)Autodesk.Revit.DB.FlowDirectionType.Bidirectional,
                    _ => throw Bad("flowDirection must be in, out or bidirectional.", "BadValue")
                };
                // the pipe connector's direction, else the duct's
                var p = ce.get_Parameter(BuiltInParameter.RBS_PIPE_FLOW_DIRECTION_PARAM)
                        ?? ce.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_DIRECTION_PARAM);
                // A missing parameter, a read-only one and a rejected value all give the same
                // error.
                if (p is null || p.IsReadOnly || !p.Set(fd))
                    throw new McpException(McpErrorCodes.StateConflict, "This connector has no flow direction to set (only pipe and duct connectors do).",
                        new JObject { ["kind"] = "FlowNotApplicable" });
            }

            // 5. a description
            if (o["description"] is not null && o["description"].Type != JTokenType.Null)
            {
                // An explicit JSON null is skipped by the check above. On an existing connector an
                // empty string is written and clears the description.
                string desc = o.Value<string>("description") ?? "";
                // a new connector keeps its own description when an empty one is given
                if (!(creating && desc.Length == 0))
                    Write(ce, "description", p => p.Set(desc), null);
            }

            // 6. electrical values
            double? voltageIn = o.Value<double?>("voltage");
            int? poles = o.Value<int?>("poles");
            double? apparentVA = o.Value<double?>("apparentLoadVA");
            double? powerFactor = o.Value<double?>("powerFactor");
            string lcName = o.Value<string>("loadClassification");
            bool? motor = o.Value<bool?>("motor");
            // Any electrical key on a connector that is not electrical is refused before any
            // electrical value is written.
            bool electricalField = voltageIn is not null || poles is not null || apparentVA is not null
                                   || powerFactor is not null || lcName is not null || motor is not null;
            if (electricalField && !elec)
                throw Bad("voltage, poles, apparentLoadVA, powerFactor, loadClassification and motor apply to electrical connectors only.", "FieldNotApplicable");
            if (voltageIn is not null)
            {
                // The voltage must be above zero. It is given in volts and converted to Revit's
                // internal unit.
                if (voltageIn.Value <= 0) throw Bad("voltage must be positive.", "BadValue");
                SetDouble(ce, "voltage", UnitUtils.ConvertToInternalUnits(voltageIn.Value, UnitTypeId.Volts));
            }
            if (poles is not null)
            {
                // Only 1, 2 or 3 poles are accepted, e.g. 4 is refused as BadValue.
                if (poles.Value < 1 || poles.Value > 3) throw Bad("poles must be 1, 2 or 3.", "BadValue");
                Write(ce, "poles", p => p.Set(poles.Value), null);
            }
            if (apparentVA is not null)
            {
                // Zero VA is allowed, but a negative load is not.
                if (apparentVA.Value < 0) throw Bad("apparentLoadVA must not be negative.", "BadValue");
                SetDouble(ce, "apparentLoad", UnitUtils.ConvertToInternalUnits(apparentVA.Value, UnitTypeId.VoltAmperes));
            }
            if (powerFactor is not null)
            {
                // The accepted range is greater than 0 and at most 1: 0.85 and 1 pass, 0 and 1.2
                // fail.
                if (powerFactor.Value <= 0 || powerFactor.Value > 1) throw Bad("powerFactor must be greater than 0 and at most 1.", "BadValue");
                SetDouble(ce, "powerFactor", powerFactor.Value);
            }
            if (lcName is not null)
            {
                // Resolved by name before Write, so an unknown name fails with the list of
                // classifications even if the parameter turns out to be linked or read-only.
                var lcId = ResolveLoadClassification(doc, lcName);
                Write(ce, "loadClassification", p => p.Set(lcId), null);
            }
            // The boolean is stored as the integer 1 or 0.
            if (motor is not null) Write(ce, "motor", p => p.Set(motor.Value ? 1 : 0), null);

            // 7. primary, then the connector it is linked to
            bool? primary = o.Value<bool?>("primary");
            // primary:true on a connector that is already primary does nothing. primary:false is
            // refused only on a primary connector, and does nothing on one that is not.
            if (primary == true && !ce.IsPrimary) ce.AssignAsPrimary();
            if (primary == false && ce.IsPrimary) throw Bad("A connector stops being primary when another one of its domain is made primary (primary:true on that one).", "CannotUnsetPrimary");
            // A missing or null linkedConnectorId leaves the link as it is. 0 clears it.
            if (o["linkedConnectorId"] is not null && o["linkedConnectorId"].Type != JTokenType.Null)
            {
                // The id is read as a long and turned into an ElementId with MakeElementId.
                long id = o.Value<long>("linkedConnectorId");
                if (id == 0) ce.SetLinkedConnectorElement(null);
                else
                {
                    // The id must resolve to a ConnectorElement in this same document. Any other
                    // element, or none, gives NotAConnector.
                    var other = doc.GetElement(id.MakeElementId()) as ConnectorElement
                               ?? throw Bad("linkedConnectorId " + id + " is not a connector in this family (list_family_connectors).", "NotAConnector");
                    if (other.Id == ce.Id) throw Bad("A connector cannot be linked to itself.", "BadValue");
                    // The domains are compared through SafeDomain, so two connectors whose domain
                    // cannot be read both count as undefined and are allowed.
                    if (SafeDomain(other) != dom)
                        throw Bad("Linked connectors must be of the same domain (the flow passes from one to the other).", "DomainMismatch");
                    ce.SetLinkedConnectorElement(other);
                }
            }

            // 8. flip the connector's direction
            if (!creating && o.Value<bool?>("flip") == true) ce.FlipDirection();

            // 9. link values this connector takes with a value of its own to a family parameter;
            //    one object, connector parameter -> family parameter (isInstance false: a type
            //    parameter, true: an instance one)
            if (o["linkTo"] is JObject links) Link(doc, ce, links, notes);
            else if (o["linkTo"] is not null && o["linkTo"].Type != JTokenType.Null)
                throw Bad("linkTo is an object: {field: \"Family Parameter\"} or {field: {name, isInstance}}, e.g. {\"diameter\": \"Inlet Diameter\"}.", "BadValue");
        }

        // --- linking a connector's own values to a family parameter -----------

        /// <summary>
        /// The fields a connector can take from a family parameter: its own value
        /// stops being written, Revit drives it from the binding. One object,
        /// connector parameter -> family parameter; an entry creates the parameter
        /// (every type keeps the connector's value) and an existing one links to it.
        /// </summary>
        public static readonly string[] LinkFields = { "diameter", "width", "height", "flow",
            "fixtureUnits", "flowFactor", "lossCoefficient", "pressureDrop",
            "voltage", "poles", "apparentLoad", "powerFactor", "loadClassification", "motor", "description" };

        /// <summary>Spellings ParseClassification takes beyond the enum's names.</summary>
        private static readonly Dictionary<string, MEPSystemClassification> ClassAliases =
            new Dictionary<string, MEPSystemClassification>(StringComparer.OrdinalIgnoreCase)
            { ["Data"] = MEPSystemClassification.DataCircuit, ["Conduit"] = MEPSystemClassification.CableTrayConduit,
              ["CableTray"] = MEPSystemClassification.CableTrayConduit };

        private static void Link(Document doc, ConnectorElement ce, JObject links, JArray notes)
        {
            var fm = doc.FamilyManager;
            // Entries are handled one by one in body order. If a later one fails, the links and
            // parameters made for earlier entries stay.
            foreach (var link in links.Properties())
            {
                string field = link.Name;
                // The field name must match a LinkFields entry exactly, case included.
                if (!LinkFields.Contains(field))
                    throw Bad("linkTo field '" + field + "' is not one of: " + string.Join(", ", LinkFields) + ".", "UnknownField");
                string pname;
                bool instance = false;
                // The string form always makes a type parameter. In the object form, isInstance
                // counts only when it is literally true.
                if (link.Value.Type == JTokenType.String) pname = (string)link.Value;
                else if (link.Value is JObject lo)
                {
                    pname = lo.Value<string>("name");
                    instance = lo.Value<bool?>("isInstance") == true;
                }
                else throw Bad("linkTo." + field + " must be a family parameter name or {name, isInstance}.", "BadValue");
                if (string.IsNullOrWhiteSpace(pname)) throw Bad("linkTo." + field + " needs a family parameter name.", "BadValue");
                // The name is trimmed before it is looked up or used to create a parameter.
                pname = pname.Trim();

                // A field this connector does not have, e.g. voltage on a pipe connector, is
                // refused.
                var p = Param(ce, field) ?? throw Bad("This " + DomainOf(ce) + " connector has no " + field + " to link.", "FieldNotApplicable");
                // Asked before any lookup or creation, so a refused link never leaves a new family
                // parameter behind. The hint names the configuration that makes the field
                // linkable.
                if (!CanAssociate(fm, p))
                    throw new McpException(McpErrorCodes.StateConflict, "Revit does not allow the connector's " + field + " to be linked"
                        + (field == "fixtureUnits" ? " unless flowConfiguration is 'fixtureUnits'"
                            : field == "flow" ? " unless flowConfiguration is 'preset'"
                            : field == "flowFactor" ? " unless flowConfiguration is 'system'"
                            : field == "lossCoefficient" ? " unless lossMethod is 'coefficient'"
                            : field == "pressureDrop" ? " unless lossMethod is 'specificLoss'"
                            : "") + ".",
                        new JObject { ["kind"] = "CannotAssociate", ["field"] = field });

                // An existing family parameter with this name is reused. Otherwise one is created
                // below.
                var fp = FindParameter(doc, pname);
                bool created = false;
                if (fp is null)
                {
                    // a name the family does not yet have: made with the data type of the connector's parameter
                    ForgeTypeId datatype = null;
                    // If the data type cannot be read, it stays null and the creation is refused
                    // below.
                    try { datatype = p.Definition.GetDataType(); } catch { }
                    // Parameters stored as an ElementId, such as the load classification, and ones
                    // without a data type are not created here. The family parameter must be added
                    // first and then linked.
                    if (datatype == null || datatype.Empty() || p.StorageType == StorageType.ElementId)
                        throw Bad("There is no family parameter '" + pname + "', and one for " + field
                                  + " cannot be created here: add it with edit_family op add_parameter, then link it.", "ParameterNotFound");
                    // The new parameter takes the connector parameter's data type, the group
                    // chosen by GroupFor and the instance flag from the body.
                    fp = fm.AddParameter(pname, GroupFor(field, SafeDomain(ce)), datatype, instance);
                    created = true;
                    // The value is copied into every type before the association, so each type
                    // starts with the value the connector had.
                    CopyValueToAllTypes(doc, fm, fp, p, notes);
                }
                else if (!Compatible(p, fp))
                {
                    // Compatibility is only checked for an existing parameter. The labels fall
                    // back to the storage type's name when no spec label is found.
                    string elementType = SpecLabel(p.Definition) ?? p.StorageType.ToString();
                    string familyType = SpecLabel(fp.Definition) ?? fp.StorageType.ToString();
                    throw new McpException(McpErrorCodes.StateConflict, "The connector's " + field + " is " + elementType
                        + " but family parameter '" + pname + "' is " + familyType
                        + "; Revit only links parameters of the same type.",
                        new JObject { ["kind"] = "IncompatibleParameterType", ["elementParameterType"] = elementType, ["familyParameterType"] = familyType });
                }
                // Both paths end here. From now on Revit drives the connector's value from fp, and
                // Apply's Write refuses direct edits to it.
                fm.AssociateElementParameterToFamilyParameter(p, fp);
                notes.Add(created
                    ? field + " linked to the new " + (instance ? "instance" : "type") + " parameter '" + pname + "' (each type holds the connector's value)."
                    : field + " linked to '" + pname + "'; the connector now takes that parameter's value.");
            }
        }

        /// <summary>The parameter group a parameter built for a domain-neutral <paramref name="field"/> is filed under.</summary>
        private static ForgeTypeId GroupFor(string field, Domain dom) => field switch
        {
            "diameter" or "width" or "height" => GroupTypeId.Geometry,
            "description" => GroupTypeId.Text,
            "voltage" or "poles" or "apparentLoad" or "powerFactor" or "loadClassification" or "motor" => GroupTypeId.ElectricalLoads,
            _ => dom == Domain.DomainHvac ? GroupTypeId.MechanicalAirflow : GroupTypeId.Plumbing
        };

        /// <summary>
        /// Give a new family parameter the connector's value in every family type; a
        /// family without types and without a current type gets one named after the document.
        /// </summary>
        private static void CopyValueToAllTypes(Document doc, FamilyManager fm, FamilyParameter fp,
                                                Autodesk.Revit.DB.Parameter p, JArray notes)
        {
            // The current type is remembered because the loop below switches CurrentType. It is
            // put back at the end.
            var current = fm.CurrentType;
            var types = TypeList(doc);
            // If the family has no types and no current type, one named after the document title
            // is created first. The value is then set once on whatever type is current.
            if (types.Count == 0)
            {
                if (current == null)
                {
                    var t = fm.NewType(doc.Title);
                    notes.Add("The family had no type; created '" + NameOf(t) + "' to hold '" + DefName(fp) + "'.");
                }
                SetFamilyParameterValue(fm, fp, p);
                return;
            }
            foreach (var t in types)
            {
                // Making each type current in turn is what makes fm.Set write into that type.
                fm.CurrentType = t;
                SetFamilyParameterValue(fm, fp, p);
            }
            // The current type is restored only if there was one at the start.
            if (current != null) fm.CurrentType = current;
        }

        private static void SetFamilyParameterValue(FamilyManager fm, FamilyParameter fp, Autodesk.Revit.DB.Parameter p)
        {
            // Only double, integer and string values are copied. Link never creates a parameter
            // for ElementId storage, so that case does not reach here.
            switch (p.StorageType)
            {
                case StorageType.Double: fm.Set(fp, p.AsDouble()); break;
                case StorageType.Integer: fm.Set(fp, p.AsInteger()); break;
                // A null string is written as an empty string.
                case StorageType.String: fm.Set(fp, p.AsString() ?? ""); break;
            }
        }

        /// <summary>A stated classification name, accepted beyond the enum's own names.</summary>
        public static MEPSystemClassification ParseClassification(string s)
        {
            // Spaces are removed first, so "Domestic Hot Water" becomes "DomesticHotWater". The
            // aliases are checked before the enum, case-insensitively.
            var key = s.Trim().Replace(" ", "");
            if (ClassAliases.TryGetValue(key, out var alias)) return alias;
            // Enum.TryParse also accepts numeric text. IsDefined rejects numbers that name no
            // member, while a number that does name one is accepted as that member.
            if (Enum.TryParse<MEPSystemClassification>(key, true, out var hit) && Enum.IsDefined(typeof(MEPSystemClassification), hit))
                return hit;
            throw Bad("systemType '" + s + "' is not a system classification. Names: "
                      + string.Join(", ", Enum.GetNames(typeof(MEPSystemClassification))) + ".", "BadSystemType");
        }

        /// <summary>Every classification a connector takes (IsSystemClassificationValid asks per name).</summary>
        public static IEnumerable<string> ValidClassifications(ConnectorElement ce)
        {
            // This is a lazy sequence. Each enum value is asked of the connector in turn, and a
            // value whose check throws is left out.
            foreach (MEPSystemClassification c in Enum.GetValues(typeof(MEPSystemClassification)))
            {
                bool ok = false;
                try { ok = ce.IsSystemClassificationValid(c); } catch { }
                if (ok) yield return c.ToString();
            }
        }

        /// <summary>
        /// Trimmed and lower-cased. Only round, rectangular and oval are accepted, and anything
        /// else is BadValue.
        /// </summary>
        public static ConnectorProfileType ParseShape(string s) => s.Trim().ToLowerInvariant() switch
        {
            "round" => ConnectorProfileType.Round,
            "rectangular" => ConnectorProfileType.Rectangular,
            "oval" => ConnectorProfileType.Oval,
            _ => throw Bad("shape must be round, rectangular or oval.", "BadValue")
        };

        private static ElementId ResolveLoadClassification(Document doc, string want)
        {
            // Looks at every ElectricalLoadClassification in the family. The first whose name
            // equals the trimmed input, ignoring case, is used.
            var all = new FilteredElementCollector(doc).OfClass(typeof(ElectricalLoadClassification)).ToElements();
            var hit = all.FirstOrDefault(e => string.Equals(e.Name, want.Trim(), StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit.Id;
            // The refusal lists every classification name in the family, sorted, so the caller can
            // choose one.
            throw Bad("No load classification '" + want + "' in this family. It has: "
                      + string.Join(", ", all.Select(e => e.Name).OrderBy(n => n)) + ".", "LoadClassificationNotFound");
        }

        // --- what is behind an edge connector ----------------------------------

        /// <summary>
        /// A connector disc: an extrusion 1/16 inch thick whose single profile loop
        /// is made of arcs only.
        /// </summary>
        public static bool IsConnectorDisc(Autodesk.Revit.DB.Element e)
        {
            // Any exception while reading the extrusion makes the answer false.
            try
            {
                var x = e as Autodesk.Revit.DB.Extrusion;
                if (x == null) return false;
                // a disc is 1/16 inch thick
                if (Math.Abs(Math.Abs(x.EndOffset - x.StartOffset) - 0.005208333333333333) > 0.00001) return false;
                var loops = x.Sketch.Profile;
                // Exactly one profile loop is required.
                if (loops.Size != 1) return false;
                // Any curve in the loop that is not an arc disqualifies it. A circle drawn as two
                // arcs passes.
                foreach (Autodesk.Revit.DB.Curve c in loops.get_Item(0))
                    if (!(c is Autodesk.Revit.DB.Arc)) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The solid a connector sits on: a generic form with a face square to the
        /// connector's Z through its origin (a connector disc is preferred);
        /// <paramref name="faceNormal"/> is that face's normal, null when no solid is met.
        /// </summary>
        public static Autodesk.Revit.DB.Element FindHost(Document doc, ConnectorElement ce, out XYZ faceNormal)
        {
            // If the origin or the coordinate system cannot be read, there is no host and
            // faceNormal stays null.
            faceNormal = null;
            XYZ origin, z;
            try { origin = ce.Origin; z = ce.CoordinateSystem.BasisZ; }
            catch { return null; }
            // Nothing is skipped here. The search uses the connector's own Z axis.
            return SolidAt(doc, origin, z, ElementId.InvalidElementId, out faceNormal);
        }

        private static Autodesk.Revit.DB.Element SolidAt(Document doc, XYZ point, XYZ dir, ElementId skip, out XYZ faceNormal)
        {
            faceNormal = null;
            Autodesk.Revit.DB.Element best = null;
            // Only GenericForm elements (extrusions, blends and the like) are considered as hosts.
            foreach (var e in new FilteredElementCollector(doc).OfClass(typeof(GenericForm)).ToElements())
            {
                if (e.Id == skip) continue;                                 // the disc itself
                foreach (var face in ShapeProfiles.Faces(e))
                {
                    // The face normal must be parallel or opposite to dir within a dot product of
                    // 0.999, about 2.6 degrees.
                    if (Math.Abs(face.FaceNormal.DotProduct(dir)) < 0.999) continue;   // square with the connector
                    var pr = face.Project(point);
                    // The point must project onto the face within 0.0001 ft. A null projection
                    // means it falls outside the face.
                    if (pr == null || pr.Distance > 0.0001) continue;                  // the point lies on the face
                    // The first matching face sets the result. Later faces replace it only if they
                    // belong to a connector disc, so among several discs the last one met wins.
                    if (best == null || IsConnectorDisc(e))   // a connector disc wins
                    { best = e; faceNormal = face.FaceNormal; }
                }
            }
            return best;
        }

        /// <summary>A generic model a connector disc sits against: the one its connector points into.</summary>
        public static Autodesk.Revit.DB.Element SolidBehindDisc(Document doc, Autodesk.Revit.DB.Element disc,
                                                       XYZ connectorOrigin, XYZ faceNormal, out XYZ solidFaceNormal)
            => SolidAt(doc, connectorOrigin - faceNormal * 0.005208333333333333, faceNormal,
                       disc.Id, out solidFaceNormal);

        private static string ValueString(Autodesk.Revit.DB.Parameter p)
        {
            // A null parameter and a read that throws both give null.
            try { return p?.AsValueString(); } catch { return null; }
        }

        // --- reading a family's connectors -------------------------------------

        /// <summary>One connector of the family, for list_family_connectors: system classification, description, primary and linked connector, position and direction, the solid behind it, shape and size(s), flow, fixture units, losses, electrical values and linked family parameters.</summary>
        public static JObject Json(Document doc, ConnectorElement ce)
        {
            var fm = doc.FamilyManager;
            var dom = SafeDomain(ce);
            // Every row has the id and the domain. Each other key is read inside its own try, so a
            // value that cannot be read drops only that key.
            var row = new JObject { ["connectorId"] = ce.Id.GetIdValue(), ["domain"] = DomainOf(ce) };
            try { row["systemClassification"] = ce.SystemClassification.ToString(); } catch { }
            try
            {
                var desc = ce.get_Parameter(BuiltInParameter.RBS_CONNECTOR_DESCRIPTION)?.AsString();
                // An empty description is left out of the row.
                if (!string.IsNullOrEmpty(desc)) row["description"] = desc;
            }
            catch { }
            try { row["isPrimary"] = ce.IsPrimary; } catch { }
            try
            {
                var linkedConnector = ce.GetLinkedConnectorElement();
                if (linkedConnector != null) row["linkedConnectorId"] = linkedConnector.Id.GetIdValue();
            }
            catch { }
            // where it is, and which way it points
            try { row["origin"] = McpGeom.Point(ce.Origin); } catch { }
            try { row["direction"] = McpGeom.Direction(ce.CoordinateSystem.BasisZ); } catch { }
            // the solid it sits on: a connector disc, and the solid behind that disc
            var behind = FindHost(doc, ce, out var faceDir);
            if (behind != null)
            {
                var host = behind;
                // When the element found is a disc, its id is reported and the solid behind it is
                // looked for. The search point is 1/16 inch back from the connector origin,
                // against the face normal.
                if (IsConnectorDisc(behind))
                {
                    row["discElementId"] = behind.Id.GetIdValue();
                    try
                    {
                        // With nothing behind the disc, the host stays the disc itself.
                        host = SolidBehindDisc(doc, behind, ce.Origin, faceDir, out var solidDir)
                               ?? behind;
                        // The reported normal becomes that of the solid's face when one was met.
                        if (solidDir != null) faceDir = solidDir;
                    }
                    catch { }
                }
                // hostElementId is left out only when the host is a disc with no solid behind it.
                // A host that is not a disc is always reported.
                if (host != behind || !IsConnectorDisc(behind))
                    row["hostElementId"] = host.Id.GetIdValue();
                if (faceDir != null) row["faceNormal"] = McpGeom.Direction(faceDir);
            }
            if (dom == Domain.DomainHvac || dom == Domain.DomainPiping || dom == Domain.DomainCableTrayConduit)
            {
                try
                {
                    var profile = ce.Shape;
                    row["shape"] = profile.ToString();
                    var spec = SizeSpecOf(ce);
                    // A round profile reports its diameter as twice the radius, e.g. a radius of
                    // 0.25 ft gives 0.5 ft, in the connector's size spec. Every other profile
                    // reports width and height.
                    if (profile == ConnectorProfileType.Round) MepCurveShared.AddLength(row, "diameter", ce.Radius * 2, spec);
                    else { MepCurveShared.AddLength(row, "width", ce.Width, spec); MepCurveShared.AddLength(row, "height", ce.Height, spec); }
                }
                catch { }
            }
            if (dom == Domain.DomainHvac || dom == Domain.DomainPiping)
            {
                bool duct = dom == Domain.DomainHvac;
                // Adds the key only for a non-empty value.
                void AddIf(string key, string v) { if (!string.IsNullOrEmpty(v)) row[key] = v; }
                // The direction and configuration are Revit's display strings (AsValueString), not
                // the spellings Apply accepts.
                AddIf("flowDirection", ValueString(ce.get_Parameter(duct ? BuiltInParameter.RBS_DUCT_FLOW_DIRECTION_PARAM : BuiltInParameter.RBS_PIPE_FLOW_DIRECTION_PARAM)));
                AddIf("flowConfiguration", ValueString(ce.get_Parameter(duct ? BuiltInParameter.RBS_DUCT_FLOW_CONFIGURATION_PARAM : BuiltInParameter.RBS_PIPE_FLOW_CONFIGURATION_PARAM)));
                try
                {
                    // The internal flow value is formatted by MepConnectivity.Flow, with the duct
                    // flag choosing the duct or pipe form.
                    var f = Param(ce, "flow"); if (f != null) row["flow"] = MepConnectivity.Flow(f.AsDouble(), duct);
                }
                catch { }
                if (!duct)
                {
                    // Fixture units apply to pipe only and are rounded to 3 decimals.
                    try { var fu = Param(ce, "fixtureUnits"); if (fu != null) row["fixtureUnits"] = Math.Round(fu.AsDouble(), 3); }
                    catch { }
                }
                // The flow factor, loss coefficient and pressure drop are reported only while
                // writable, which is when the current configuration or loss method uses them.
                try { var ff = Param(ce, "flowFactor"); if (ff != null && !ff.IsReadOnly) row["flowFactor"] = Math.Round(ff.AsDouble(), 4); }
                catch { }
                // The loss method uses the same names Apply accepts where LossMethodName
                // recognises the number.
                AddIf("lossMethod", LossMethodName(ce, duct));
                try { var lc = Param(ce, "lossCoefficient"); if (lc != null && !lc.IsReadOnly) row["lossCoefficient"] = Math.Round(lc.AsDouble(), 4); }
                catch { }
                try
                {
                    var pd = Param(ce, "pressureDrop");
                    if (pd != null && !pd.IsReadOnly)
                    {
                        // McpUnits.ParamValue can return null, and then the key is left out.
                        var value = McpUnits.ParamValue(pd);
                        if (value != null) row["pressureDrop"] = value;
                    }
                }
                catch { }
            }
            // An electrical connector always gets an "electrical" object, which may be empty if
            // nothing could be read.
            if (dom == Domain.DomainElectrical)
            {
                var e = new JObject();
                // Voltage and apparent load are converted from internal units to volts and VA and
                // rounded to 2 decimals.
                try { var v = Param(ce, "voltage"); if (v != null) e["voltage"] = Math.Round(UnitUtils.ConvertFromInternalUnits(v.AsDouble(), UnitTypeId.Volts), 2); }
                catch { }
                try { var pl = Param(ce, "poles"); if (pl != null) e["poles"] = pl.AsInteger(); }
                catch { }
                try { var a = Param(ce, "apparentLoad"); if (a != null) e["apparentLoadVA"] = Math.Round(UnitUtils.ConvertFromInternalUnits(a.AsDouble(), UnitTypeId.VoltAmperes), 2); }
                catch { }
                try { var pf = Param(ce, "powerFactor"); if (pf != null) e["powerFactor"] = Math.Round(pf.AsDouble(), 4); }
                catch { }
                try { var lc = Param(ce, "loadClassification"); if (lc != null) e["loadClassification"] = ValueString(lc); }
                catch { }
                // Motor is true only when the stored integer is exactly 1.
                try { var m = Param(ce, "motor"); if (m != null) e["motor"] = m.AsInteger() == 1; }
                catch { }
                row["electrical"] = e;
            }
            // the family parameter each of the connector's values is linked to, by domain-neutral field
            var linked = new JObject();
            // Each field resolves through Param, so a pipe connector is checked for its pipe flow
            // parameter and a duct one for its duct flow parameter.
            foreach (var field in LinkFields)
            {
                var p = Param(ce, field);
                if (p is null) continue;
                var fp = AssociatedOf(fm, p);
                if (fp != null) linked[field] = DefName(fp);
            }
            // linkedParameters appears only when at least one field is driven by a family
            // parameter.
            if (linked.Count > 0) row["linkedParameters"] = linked;
            return row;
        }
        private static string LossMethodName(ConnectorElement ce, bool duct)
        {
            var p = ce.get_Parameter(duct ? BuiltInParameter.RBS_DUCT_LOSS_METHOD_PARAM : BuiltInParameter.RBS_PIPE_LOSS_METHOD_PARAM);
            if (p is null) return null;
            int i;
            try { i = p.AsInteger(); }
            catch { return null; }
            // 0 is reported as notDefined in both domains, matching what Apply writes for
            // "notDefined" or "none".
            if (i == 0) return "notDefined";
            if (duct)
            {
                if (i == (int)DuctLossMethodType.Coefficient) return "coefficient";
                if (i == (int)DuctLossMethodType.SpecificLoss) return "specificLoss";
            }
            else
            {
                if (i == (int)PipeLossMethodType.Coefficient) return "coefficient";
                if (i == (int)PipeLossMethodType.SpecificLoss) return "specificLoss";
                if (i == (int)PipeLossMethodType.KCoefficientFromTable) return "table";
            }
            // Any other number falls back to Revit's display string, or to the bare integer if
            // there is none.
            return ValueString(p) ?? i.ToString();
        }
    }
}
