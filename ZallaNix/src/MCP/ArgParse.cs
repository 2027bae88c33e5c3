using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Reads tool arguments. A missing or malformed argument is a -32602 McpException whose data
    /// carries a kind and the argument's name. Lengths are in the document's length unit (see
    /// <see cref="McpUnits"/>).
    /// </summary>
    internal static class ArgParse
    {
        private static McpException Bad(string message, string kind, string argument) =>
            new McpException(McpErrorCodes.InvalidParams, message, new JObject { ["kind"] = kind, ["argument"] = argument });

        private static bool Given(JToken t) => t != null && t.Type != JTokenType.Null;

        private static double Number(JToken t, string name)
        {
            if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) return t.Value<double>();
            if (t.Type == JTokenType.String && McpUnits.TryParseBareNumber(((string)t).Trim(), out double d)) return d;
            throw Bad(name + ": '" + t + "' is not a number.", "InvalidNumber", name);
        }

        // ---- ids ----------------------------------------------------------------

        /// <summary>Element ids from an array of integers (or integer strings); empty when absent.</summary>
        public static List<long> ReadIdList(JToken tok)
        {
            var ids = new List<long>();
            if (!Given(tok)) return ids;
            string name = string.IsNullOrEmpty(tok.Path) ? "ids" : tok.Path;
            foreach (JToken t in tok is JArray arr ? (IEnumerable<JToken>)arr : new[] { tok })
            {
                if (t.Type == JTokenType.Integer) ids.Add(t.Value<long>());
                else if (t.Type == JTokenType.String && long.TryParse(((string)t).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long id)) ids.Add(id);
                else throw Bad(name + ": '" + t + "' is not an element id. Pass an array of integer ids.", "InvalidElementId", name);
            }
            return ids;
        }

        /// <summary>The non-empty id list under <paramref name="key"/>.</summary>
        public static List<long> RequireElementIds(JObject args, string key)
        {
            List<long> ids = ReadIdList(args?[key]);
            if (ids.Count == 0) throw Bad(key + " is required: a non-empty array of element ids.", "MissingField", key);
            return ids;
        }

        /// <summary>maxResults: a count (0 = counts only), "all" for no cap, or the default when absent.</summary>
        public static int ReadMaxResults(JObject args, int defaultMax = 100)
        {
            JToken t = args?["maxResults"];
            if (!Given(t)) return defaultMax;
            if (t.Type == JTokenType.String && string.Equals(((string)t).Trim(), "all", StringComparison.OrdinalIgnoreCase)) return int.MaxValue;
            if ((t.Type == JTokenType.Integer || t.Type == JTokenType.String) && TryParseInteger((string)t, out int n) && n >= 0) return n;
            throw Bad("maxResults must be a whole number of 0 or more, or \"all\" (got " + t.ToString(Newtonsoft.Json.Formatting.None) + ").", "InvalidMaxResults", "maxResults");
        }

        /// <summary>Marks a list cut to <paramref name="shown"/> of <paramref name="total"/> items.</summary>
        public static void AttachTruncation(JObject o, int total, int shown, string hint)
        {
            if (o == null || shown >= total) return;
            o["truncated"] = true;
            o["truncatedNote"] = total + " matched; the first " + shown + " are listed." + (string.IsNullOrEmpty(hint) ? "" : " " + hint);
        }

        public static bool TryParseInteger(string s, out int i) =>
            int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out i);

        // ---- points, vectors, lengths -------------------------------------------

        /// <summary>A point {x, y, z?} in feet; a missing z is <paramref name="defaultZ"/> unless
        /// <paramref name="allowMissingZ"/> is false. Null when absent and not required.
        /// <paramref name="qualityChecks"/> also refuses keys other than x, y, z.</summary>
        public static XYZ ReadPoint(JToken tok, string name, bool required = true, double defaultZ = 0d, bool qualityChecks = false, bool allowMissingZ = true)
        {
            if (!Given(tok))
            {
                if (required) throw Bad(name + " is required: {x, y, z?} in the document's length unit (" + McpUnits.LengthSymbol + ").", "MissingField", name);
                return null;
            }
            JObject o = tok as JObject ?? throw Bad(name + " must be an object {x, y, z?}.", "InvalidPoint", name);
            if (qualityChecks)
            {
                var unknown = o.Properties().Select(p => p.Name).Where(k => k != "x" && k != "y" && k != "z").ToList();
                if (unknown.Count > 0)
                    throw Bad(name + ": unknown key(s) " + string.Join(", ", unknown) + "; a point has x, y and z.", "UnknownField", name);
            }
            double x = McpUnits.ReadLength(o["x"], name + ".x") ?? throw Bad(name + ".x is required.", "MissingField", name + ".x");
            double y = McpUnits.ReadLength(o["y"], name + ".y") ?? throw Bad(name + ".y is required.", "MissingField", name + ".y");
            double? z = McpUnits.ReadLength(o["z"], name + ".z");
            if (z == null && !allowMissingZ) throw Bad(name + ".z is required.", "MissingField", name + ".z");
            return new XYZ(x, y, z ?? defaultZ);
        }

        /// <summary>A vector {x, y, z?} read like a point; a zero vector is refused unless allowed.</summary>
        public static XYZ ReadVector(JObject o, string name, bool required = true, bool allowZero = false)
        {
            XYZ v = ReadPoint(o, name, required);
            if (v != null && !allowZero && v.GetLength() < 1e-9)
                throw Bad(name + " must not be the zero vector.", "ZeroVector", name);
            return v;
        }

        /// <summary>A length given as stem + Feet, stem + Meters, or stem (the document's length unit, or a
        /// string with its unit), in feet; null when none is given.</summary>
        public static double? ReadNamedLength(JObject args, string stem)
        {
            var given = new[] { stem + "Feet", stem + "Meters", stem }.Where(k => Given(args?[k])).ToList();
            if (given.Count > 1) throw Bad("pass only one of " + string.Join(", ", given) + ".", "ConflictingFields", stem);
            if (given.Count == 0) return null;
            string key = given[0];
            if (key == stem) return McpUnits.ReadLength(args[key], key);
            double v = Number(args[key], key);
            return key == stem + "Feet" ? v : v / 0.3048;
        }

        // ---- angles -------------------------------------------------------------

        public static double Degrees(double radians) => radians * 180.0 / Math.PI;

        /// <summary>An angle in radians from its degrees or its radians key; null when neither is given.</summary>
        public static double? ReadAngleRadians(JObject args, string degreesKey, string radiansKey, bool required = false)
        {
            bool deg = Given(args?[degreesKey]), rad = Given(args?[radiansKey]);
            if (deg && rad) throw Bad("pass " + degreesKey + " or " + radiansKey + ", not both.", "ConflictingFields", degreesKey);
            if (deg) return Number(args[degreesKey], degreesKey) * Math.PI / 180.0;
            if (!rad)
            {
                if (required) throw Bad(degreesKey + " (or " + radiansKey + ") is required.", "MissingField", degreesKey);
                return null;
            }
            double r = Number(args[radiansKey], radiansKey);
            if (Math.Abs(r) > 2 * Math.PI + 1e-9)
                throw Bad(radiansKey + " " + r.ToString(CultureInfo.InvariantCulture) + " is more than a full turn (6.2832); for degrees pass " + degreesKey + ".",
                    "AngleLooksLikeDegrees", radiansKey);
            return r;
        }

        /// <summary>Refuses an angle under a key that names no unit.</summary>
        public static void RejectUnitlessAngle(JObject args, string bareKey, string degreesKey, string radiansKey)
        {
            if (Given(args?[bareKey]))
                throw Bad("'" + bareKey + "' names no unit: pass " + degreesKey + " (degrees) or " + radiansKey + " (radians).", "UnitlessAngle", bareKey);
        }

        // ---- model lookups --------------------------------------------------------

        /// <summary>The level an element stands on: its own or reference level, a level parameter, else
        /// its host's level. Null when it has none.</summary>
        public static Level ResolveLevel(Document doc, Element e)
        {
            if (doc == null || e == null) return null;
            try
            {
                if (doc.GetElement((e as MEPCurve)?.ReferenceLevel?.Id ?? e.LevelId ?? ElementId.InvalidElementId) is Level own) return own;
                foreach (var bip in new[] { BuiltInParameter.FAMILY_LEVEL_PARAM, BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM,
                                            BuiltInParameter.SCHEDULE_LEVEL_PARAM, BuiltInParameter.RBS_START_LEVEL_PARAM })
                {
                    ElementId id = e.get_Parameter(bip)?.AsElementId();
                    if (id != null && doc.GetElement(id) is Level byParam) return byParam;
                }
                Element host = (e as FamilyInstance)?.Host;
                if (host is Level hostLevel) return hostLevel;
                if (host != null && host.Document.Equals(doc)) return ResolveLevel(doc, host);
            }
            catch { }
            return null;
        }

        public static string ResolveLevelName(Document doc, Element e) => ResolveLevel(doc, e)?.Name;

        /// <summary>A parameter of the element by BuiltInParameter name, shared-parameter GUID, or name.</summary>
        public static Parameter ResolveParameterOnElement(Element e, string name)
        {
            if (e == null || string.IsNullOrWhiteSpace(name)) return null;
            name = name.Trim();
            if (!int.TryParse(name, out _) && Enum.TryParse(name, out BuiltInParameter bip) && bip != BuiltInParameter.INVALID
                && e.get_Parameter(bip) is Parameter builtIn)
                return builtIn;
            if (Guid.TryParse(name, out Guid guid) && e.get_Parameter(guid) is Parameter shared) return shared;
            return e.LookupParameter(name);
        }
    }
}
