using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// The dispatcher every multi-op ("compound") tool uses. Each tool carries an
    /// <c>op</c> field from a fixed vocabulary; this turns that op into a call on a
    /// handler.
    ///
    /// Three things hang off the op:
    ///   Dispatch   — the op's arguments go to the handler named by the op
    ///   Help       — <c>op = help</c> prints the ops' typed specs, nothing runs
    ///   Error help — a bad call carries the op's fields, so the next try can
    ///                succeed without a separate help round trip
    /// </summary>
    internal static class OpTool
    {
        public static async Task<JToken> RunAsync(string tool, JObject args, Func<string, JObject, Task<JToken>> run)
        {
            args = args ?? new JObject();
            IReadOnlyList<JObject> ops = ToolManifest.OpsOf(tool);

            if (IsHelp(args)) return Help(tool, ops, args);

            JObject spec = Find(tool, ops, args);
            string op = (string)spec["op"];

            // Everything but the routing arguments, which stay at this level.
            // Not cloned: run() is awaited before return.
            JObject opArgs = new JObject();
            foreach (JProperty p in args.Properties())
                if (p.Name != "op" && p.Name != "ops") opArgs[p.Name] = p.Value;
            try
            {
                return await run(op, opArgs).ConfigureAwait(false);
            }
            catch (McpException ex) when (ex.Code == McpErrorCodes.InvalidParams)
            {
                // Argument-shaped rejections from inside the op say exactly what is wrong;
                // the op's spec is attached so the caller can fix it. Whatever a handler
                // attached is kept.
                JObject data = ex.ErrorData as JObject ?? new JObject();
                // Handler data is kept; only missing keys are filled, so a handler's own kind or
                // opHelp stays as it set them.
                if (data["kind"] == null) data["kind"] = "BadArgument";
                if (data["opHelp"] == null) data["opHelp"] = ErrorHelpFor(spec);
                // Rethrown as a new exception with the same code and message, so the original
                // stack trace is dropped.
                throw new McpException(ex.Code, ex.Message, data);
            }
            // Anything else propagates untouched.
        }

        public static Task<JToken> RunAsync(string tool, JObject args, IReadOnlyDictionary<string, Func<JObject, Task<JToken>>> handlers)
        {
            // An op in the manifest with no handler in the dictionary is a -32603 server error,
            // not an argument error, because the call itself was valid.
            return RunAsync(tool, args, (op, a) => handlers.TryGetValue(op, out Func<JObject, Task<JToken>> h)
                ? h(a)
                : throw Unhandled(tool, op));
        }

        /// <summary>
        /// True when the caller is asking the op dispatcher for help — <c>{"op":"help"}</c>,
        /// in any case and padding — on a tool that has ops.
        /// </summary>
        public static bool IsHelpCall(string tool, JObject args)
            => args != null && tool != null && ToolManifest.OpsOf(tool).Count > 0 && IsHelp(args);

        /// <summary>
        /// The op name exactly as the tool's manifest declares it — matched trimmed and
        /// case-insensitively — or null. <c>"help"</c> is reported as <c>help</c>.
        /// Returns null for a tool with no ops.
        /// </summary>
        public static string KnownOpName(string tool, string op)
        {
            if (tool == null || string.IsNullOrWhiteSpace(op)) return null;
            IReadOnlyList<JObject> ops = ToolManifest.OpsOf(tool);
            if (ops.Count == 0) return null;
            string want = op.Trim();
            // help is accepted for any tool that has ops, even though no manifest entry declares
            // it.
            if (string.Equals(want, "help", StringComparison.OrdinalIgnoreCase)) return "help";
            JObject spec = ops.FirstOrDefault(o => string.Equals((string)o["op"], want, StringComparison.OrdinalIgnoreCase));
            return spec == null ? null : (string)spec["op"];
        }

        /// <summary>
        /// The <c>op = help</c> answer for one tool's manifest — the same structure
        /// <see cref="RunAsync(string, JObject, Func{string, JObject, Task{JToken}})"/>
        /// returns when op is help: the op list, narrowed by <c>args.ops</c>, with
        /// <c>unknownOps[]</c> for names it does not know.
        /// </summary>
        public static JObject HelpOf(string tool, JObject args) => Help(tool, ToolManifest.OpsOf(tool), args ?? new JObject());

        /// <summary>
        /// The exact check a dispatch would make, so a caller can decide without
        /// sending whether a request is valid. Throws the same
        /// <see cref="McpException"/> a dispatch would.
        /// </summary>
        public static void Validate(string tool, JObject args)
        {
            IReadOnlyList<JObject> ops = ToolManifest.OpsOf(tool);
            // A tool with no ops has nothing to route, so any arguments pass here.
            if (ops.Count == 0) return;
            args = args ?? new JObject();
            if (IsHelp(args)) return;
            Find(tool, ops, args);
        }

        /// <summary>
        /// The listed-but-not-implemented error — one exception type for the
        /// whole op vocabulary.
        /// </summary>
        public static McpException Unhandled(string tool, string op)
        {
            return new McpException(McpErrorCodes.InternalError, $"{tool}: op '{op}' is listed but not implemented in this build.",
                new JObject { ["kind"] = "OpNotImplemented" });
        }

        // ---- dispatch mechanics ----

        static bool IsHelp(JObject args)
            => (args.Value<string>("op") ?? "").Trim().Equals("help", StringComparison.OrdinalIgnoreCase);

        static JArray Names(IReadOnlyList<JObject> ops)
            => new JArray(ops.Select(o => (string)o["op"]).Concat(new[] { "help" }).ToArray());

        static JObject Help(string tool, IReadOnlyList<JObject> ops, JObject args)
        {
            // "ops" as an ARRAY names ops. Trimmed.
            JArray named = args["ops"] as JArray;
            // Array entries are taken with ToString, so a number 5 names op "5"; blank entries are
            // dropped.
            List<string> only = named?.Select(t => t.ToString().Trim()).Where(s => s.Length > 0).ToList();

            // As a STRING, "ops" is a comma-separated list.
            // An EMPTY string means no filter — full help.
            if (only == null && args["ops"] is JValue v && v.Type == JTokenType.String)
                only = ((string)v).Split(',')
                    .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

            // A filter that leaves no names, such as [] or " , ", gives the full help, not an
            // empty list.
            IEnumerable<JObject> shown = (only == null || only.Count == 0)
                ? ops
                : ops.Where(o => only.Any(n => IsOpNamed(o, n)));
            var help = new JObject
            {
                ["tool"] = tool,
                ["usage"] = "Call the tool with op = one of these and that op's fields at the top level, beside op.",
                ["ops"] = new JArray(shown.Select(o => HelpFor(o)).ToArray()),
            };
            // With no filter, only is null, so unknownOps is left out rather than sent empty.
            IEnumerable<string> missed = only?.Where(n => !ops.Any(o => IsOpNamed(o, n)));
            string[] miss = missed == null ? null : System.Linq.Enumerable.ToArray(missed);
            if (miss?.Length > 0) help["unknownOps"] = new JArray(miss);
            return help;
        }

        static JObject HelpFor(JObject spec)
        {
            // Every op spec is assumed to have an inputSchema object; one without it fails here
            // with a null reference.
            var input = (JObject)spec["inputSchema"];
            var o = new JObject
            {
                ["op"] = spec["op"],
                ["summary"] = spec["summary"],
                ["fields"] = input["properties"]?.DeepClone() ?? new JObject(),
            };
            if (input["required"] is JArray req && req.Count > 0) o["required"] = req.DeepClone();
            if (spec["example"] != null) o["example"] = spec["example"].DeepClone();
            if (spec["idempotent"] != null) o["idempotent"] = spec["idempotent"].DeepClone();
            return o;
        }

        /// <summary>
        /// The op spec a bad call carries — <see cref="HelpFor"/> without the summary
        /// and the idempotent flag, plus a pointer to the full help.
        /// </summary>
        static JObject ErrorHelpFor(JObject spec)
        {
            JObject h = HelpFor(spec);
            h.Remove("summary");
            h.Remove("idempotent");
            h["fullHelp"] = string.Format(
                "op 'help' with ops:[\"{0}\"] describes the op in full.", spec["op"]);
            return h;
        }

        static McpException Bad(JObject spec, Problems found)
        {
            var messages = found.List.Select(p => p.message).ToList();
            foreach (KeyValuePair<string, List<string>> nest in found.FieldsAt)
                messages.Add(string.Format("Fields of op {0}{1}: {2}.",
                    spec["op"], nest.Key.Length > 0 ? " in '" + nest.Key + "'" : "",
                    string.Join(", ", nest.Value)));
            // With several problems the message begins with a count, for example "3 problems with
            // op move's arguments: "; the field-list lines are added after the problems.
            string text = found.List.Count == 1
                ? string.Join(" ", messages)
                : string.Format("{0} problems with op {1}'s arguments: ", found.List.Count, spec["op"])
                  + string.Join(" ", messages);
            var data = new JObject
            {
                ["kind"] = found.List[0].kind,
                ["problems"] = new JArray(found.List.Select(p => new JObject { ["field"] = p.path, ["kind"] = p.kind, ["message"] = p.message }).ToArray()),
                ["opHelp"] = ErrorHelpFor(spec),
            };
            return new McpException(McpErrorCodes.InvalidParams, text, data);
        }

        static JObject Find(string tool, IReadOnlyList<JObject> ops, JObject args)
        {
            // A non-string op, such as a number, is read as text; an object or array op throws
            // from Value<string> instead.
            string want = (args.Value<string>("op") ?? "").Trim();
            string list = string.Join(", ", Names(ops));

            if (want.Length == 0)
                throw new McpException(McpErrorCodes.InvalidParams, tool + ": op is required — one of " + list + ". op 'help' lists each op's fields.",
                    new JObject { ["kind"] = "OpRequired", ["ops"] = Names(ops) });

            JObject spec = ops.FirstOrDefault(o => string.Equals((string)o["op"], want, StringComparison.OrdinalIgnoreCase));
            if (spec == null)
            {
                // An unknown op is not an unknown tool: the tool exists, the op inside it
                // is the problem, and this says so with the legal op names.
                throw new McpException(McpErrorCodes.InvalidParams, tool + ": op '" + want + "' is not one of " + list + ".",
                    new JObject { ["kind"] = "UnknownOp", ["ops"] = Names(ops) });
            }

            // The manifest's spelling of the op replaces the caller's.
            string fullName = (string)spec["op"];
            // The args object passed in is changed in place, so Validate also rewrites the
            // caller's op spelling and coerced values.
            args["op"] = fullName;

            // The whole call, every problem in it, before anything runs.
            var problems = new Problems((string)spec["op"]);
            // 'ops' is on the Routing list and would pass the unknown-field check, so it is
            // rejected here by hand for every op except help.
            if (args["ops"] != null)
                problems.Add("ops", "UnknownField", "'ops' belongs to op 'help' only.");
            // Check writes coerced values back into args; RunAsync copies them into opArgs after
            // this returns, so handlers see them converted.
            Check(args, (JObject)spec["inputSchema"], "", Routing, problems);
            // All problems are reported in one exception; nothing runs while any is left.
            if (problems.List.Count > 0) throw Bad(spec, problems);
            return spec;
        }

        /// <summary>Arguments that route the call rather than being op input, so they
        /// must never trip the unknown-field check.</summary>
        static readonly HashSet<string> Routing = new HashSet<string>(StringComparer.Ordinal)
        {
            "revitInstanceId", "op", "ops",
        };

        /// <summary>Every argument problem in a call, collected before anything
        /// runs — at this level and in nested objects whose spec declares properties.</summary>
        static void Check(JObject value, JObject schema, string path, HashSet<string> skip, Problems found)
        {
            var properties = schema["properties"] as JObject ?? new JObject();
            // Only a literal `false` in additionalProperties closes the object.
            bool closed = schema["additionalProperties"] is JValue ap && ap.Type == JTokenType.Boolean && !(bool)ap;

            // ToList takes a snapshot, because CheckValue's result is written back to p.Value
            // during the loop.
            foreach (JProperty p in value.Properties().ToList())
            {
                // skip is only passed at the top level; nested objects check every name, so an
                // "op" inside a nested object is reported as unknown there.
                if (skip != null && skip.Contains(p.Name)) continue;

                if (!(properties[p.Name] is JObject sub))
                {
                    // An open object, or one whose additionalProperties is a schema instead of
                    // false, lets unknown fields through unchecked.
                    if (!closed) continue;
                    string where = path.TrimEnd('.');
                    found.Add(path + p.Name, "UnknownField", "'" + path + p.Name + "' is not a field of op " + found.Op + (where.Length > 0 ? " in '" + where + "'" : "") + ".");
                    // Keyed by the nesting path, so repeated unknown fields at one level produce a
                    // single field-list line in the message.
                    found.FieldsAt[where] = properties.Properties().Select(x => x.Name).ToList();
                    continue;
                }

                p.Value = CheckValue(p.Value, sub, path + p.Name, found);
            }

            if (schema["required"] is JArray req)
                foreach (string name in req.Select(t => (string)t))
                    // present but null counts as absent
                    if (name != "revitInstanceId" && (value[name] == null || value[name].Type == JTokenType.Null))
                        found.Add(path + name, "MissingField", "'" + path + name + "' is required by op " + found.Op + ".");
        }

        /// <summary>
        /// One argument's type guard — or full descent, when the value is an
        /// object whose spec declares properties, or an array whose spec declares items.
        /// </summary>
        static JToken CheckValue(JToken v, JObject ps, string path, Problems found)
        {
            if (v.Type == JTokenType.Null) return v;

            var types = TypesOf(ps);
            // Text coercion only runs when the spec has a type and string is not one of them; a
            // spec that accepts strings keeps the caller's text exactly, quotes and all.
            if (v.Type == JTokenType.String && !types.Contains("string") && types.Count > 0)
            {
                string raw = ((string)v).Trim();
                // Quoting is peeled first, so a value that arrives as "\"42\"" becomes 42 before
                // it is parsed as a number.
                string unquoted = Unquote(raw);
                if (unquoted != raw)
                {
                    raw = unquoted;
                    v = raw;
                }

                // A string that wraps a complete JSON array or object and parses as one
                // IS that value. Anything that looks like JSON but does not parse is
                // reported.
                if (raw.Length >= 2 && ((raw[0] == '[' && raw[raw.Length - 1] == ']')
                    || (raw[0] == '{' && raw[raw.Length - 1] == '}'))
                    && (types.Contains("array") || types.Contains("object")))
                {
                    try
                    {
                        v = JToken.Parse(raw);
                    }
                    catch (JsonException ex)
                    {
                        found.Add(path, "BadArgument", "'" + path + "' looks like JSON but does not parse: " + ex.Message);
                        return v;
                    }
                }
                // Numbers and booleans in text form are recovered; anything else
                // stays a string and fails the type check below.
                else if (types.Contains("integer") && long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out long asInt))
                    v = asInt;
                else if (types.Contains("integer") && !types.Contains("number")
                    && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double asWhole) && IsWhole(asWhole))
                    v = (long)Math.Round(asWhole);
                else if (types.Contains("number") && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double asNumber))
                    v = asNumber;
                else if (types.Contains("boolean") && bool.TryParse(raw, out bool asBool))
                    v = asBool;
            }

            bool wrongType = types.Count > 0 && !TypeMatches(v, types);
            if (wrongType)
            {
                // Name the bad value, not just its type.
                string got = v.Type == JTokenType.String
                    ? "'" + Clip((string)v) + "'"
                    : v.Type.ToString().ToLowerInvariant();
                found.Add(path, "BadType", "'" + path + "' must be " + string.Join(" or ",
                    types.Where(t => t != "null")) + "; got " + got + ".");
                return v;
            }
            // A whole-number real where the spec wants an integer is an integer.
            if (v.Type == JTokenType.Float && types.Contains("integer") && !types.Contains("number")
                && IsWhole((double)v))
                v = (long)Math.Round((double)v);

            // A fixed string vocabulary, matched case-insensitively after quotes are stripped.
            var vocabulary = ps["enum"] as JArray;
            if (vocabulary != null && v is JValue scalar)
            {
                // Numbers and booleans are matched by their invariant text, so an enum of
                // ["1","2"] accepts the integer 1.
                string given = Unquote(scalar.ToString(CultureInfo.InvariantCulture).Trim());
                JToken match = vocabulary.FirstOrDefault(e => string.Equals(e.ToString(), given, StringComparison.OrdinalIgnoreCase));
                if (match == null)
                    found.Add(path, "BadValue", "'" + path + "' must be one of " +
                        string.Join(", ", vocabulary.Select(e => e.ToString())) + "; got '" + Clip(given) + "'.");
                else
                    v = match.DeepClone();
            }

            if (v is JObject obj && ps["properties"] is JObject objSchema)
                Check(obj, ps, path + ".", null, found);
            else if (v is JArray arr && ps["items"] is JObject itemSchema)
                for (int i = 0; i < arr.Count; i++)
                    arr[i] = CheckValue(arr[i], itemSchema, path + "[" + i + "]", found);

            return v;
        }

        static bool TypeMatches(JToken v, HashSet<string> types)
        {
            switch (v.Type)
            {
                case JTokenType.Integer:
                    // An integer or boolean is accepted where a string is allowed; the value is
                    // passed on as given, not converted to text.
                    return types.Contains("integer") || types.Contains("number") || types.Contains("string");
                case JTokenType.Float:
                    // Mirrors IsWhole's tolerance, so 2.0000000001 passes as an integer and is
                    // then rounded to 2 above.
                    return types.Contains("number") || types.Contains("string") || (types.Contains("integer") && Math.Abs((double)v - Math.Round((double)v)) < 1e-9);
                case JTokenType.Boolean:
                    return types.Contains("boolean") || types.Contains("string");
                case JTokenType.String:
                    return types.Contains("string");
                case JTokenType.Array:
                    return types.Contains("array");
                case JTokenType.Object:
                    return types.Contains("object");
                default:
                    return true;
            }
        }

        /// <summary>
        /// Peels JSON string quoting off a scalar argument value, up to a fixed
        /// number of times or until nothing changes.
        /// </summary>
        static string Unquote(string s)
        {
            const int MaximumStringDoubling = 4;
            // Four passes undo a quote wrapped up to four times; any deeper wrapping stays and
            // then fails the type or enum check.
            for (int i = 0; i < MaximumStringDoubling; i++)
            {
                string peeled = UnquoteOnce(s);
                if (peeled == s) { return s; }
                s = peeled;
            }
            return s;
        }

        static string UnquoteOnce(string s)
        {
            // A double-quoted string value materialised as a backslash-escaped quote.
            if (s.Length >= 4 && s.StartsWith("\\\"", StringComparison.Ordinal) && s.EndsWith("\\\"", StringComparison.Ordinal))
                return s.Substring(2, s.Length - 4).Trim();
            if (s.Length < 2 || s[0] != '"' || s[s.Length - 1] != '"') return s;

            // Prefer real JSON unquoting when the value is itself a JSON string;
            // otherwise just drop the outer quotes.
            try {
                // Parsing as JSON decodes escapes inside the value, so "a\"b" becomes a"b instead
                // of keeping the backslash.
                JToken t = JToken.Parse(s);
                if (t is JValue jv && jv.Type == JTokenType.String) return ((string)jv).Trim();
            } catch (JsonException) { /* fall through */ }
            // A quoted value that is not valid JSON, such as one with a raw control character,
            // still loses its outer quotes.
            return s.Substring(1, s.Length - 2).Trim();
        }

        /// <summary>True for a real whose value is exactly integral.</summary>
        static bool IsWhole(double d) => !double.IsNaN(d) && Math.Abs(d) < 9.0e18 && Math.Abs(d - Math.Round(d)) < 1e-9;

        /// <summary>A flagged value rendered for the reply without getting out of
        /// hand: a long string shorter, so the problem text stays one line.</summary>
        static string Clip(string s) => s.Length <= 60 ? s : s.Substring(0, 57) + "...";

        /// <summary>A spec's type(s) as a set — JSON Schema's two shapes:
        /// type:"integer" and type:["string","integer"].</summary>
        static HashSet<string> TypesOf(JObject ps)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            JToken t = ps["type"];
            if (t is JArray list) foreach (JToken x in list) set.Add((string)x);
            else if (t != null) set.Add((string)t);
            return set;
        }

        internal static bool IsOpNamed(JObject o, string n) => string.Equals(n, (string)o["op"], StringComparison.OrdinalIgnoreCase);

        /// <summary>The argument problems found in one call.</summary>
        sealed class Problems
        {
            public readonly string Op;
            public readonly List<(string path, string kind, string message)> List = new List<(string path, string kind, string message)>();
            public readonly Dictionary<string, List<string>> FieldsAt = new Dictionary<string, List<string>>(StringComparer.Ordinal);

            public Problems(string op)
            {
                Op = op;
            }

            public void Add(string path, string kind, string message) => List.Add((path, kind, message));
        }
    }

    // ---- shared argument gates ----
    internal static class OpArgs
    {
        public static JArray RequireArray(JObject args, string key)
        {
            if (!(args?[key] is JArray a) || a.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams, key + " is required and must contain at least one entry.");
            return a;
        }

        public static double RequirePositive(JObject o, string key, string where = null)
        {
            double? v = o.Value<double?>(key);
            if (v == null) throw new McpException(McpErrorCodes.InvalidParams, (where != null ? where + "." : "") + key + " is required.");
            // Written as !(v > 1e-6) so NaN is rejected along with zero and negatives.
            if (!(v.Value > 1e-6)) throw new McpException(McpErrorCodes.InvalidParams, (where != null ? where + "." : "") + key + " must be greater than 0.");
            return v.Value;
        }

        /// <summary>A length given as <c>nameInches</c>, <c>nameMm</c> or, when a size
        /// spec is passed, a bare <c>name</c> — at most one of them. Returns feet, or
        /// null when none is given.</summary>
        public static double? Length(JObject o, string name, Autodesk.Revit.DB.ForgeTypeId bareSizeSpec = null)
        {
            double? inches = o.Value<double?>(name + "Inches");
            double? mm = o.Value<double?>(name + "Mm");
            // The bare name is read only when a size spec is passed; without one a bare value is
            // ignored.
            JToken bare = bareSizeSpec != null ? o[name] : null;
            bool hasBare = bare != null && bare.Type != JTokenType.Null && bare.Type != JTokenType.Undefined;
            // Giving more than one unit is an error, not a precedence rule, so a caller cannot be
            // surprised by which one won.
            int specified = (inches.HasValue ? 1 : 0) + (mm.HasValue ? 1 : 0) + (hasBare ? 1 : 0);
            if (specified > 1)
                throw new McpException(McpErrorCodes.InvalidParams, hasBare ? "pass one of " + name + "Inches, " + name + "Mm or " + name + ", not several." : "pass " + name + "Inches OR " + name + "Mm, not both.");
            if (inches.HasValue) return inches.Value / MepCurveShared.InchesPerFoot;
            // 304.8 mm per foot; 609.6 mm gives 2.0 feet, and 18 inches gives 1.5 feet.
            if (mm.HasValue) return mm.Value / MepCurveShared.MmPerFoot;
            if (hasBare) return MepCurveShared.ReadSize(bare, name, bareSizeSpec);
            return null;
        }
    }
}
