using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// The unit context of an MCP call. Lengths are read and written in the bound document's
    /// length unit (ft, or m on a metric project), sizes and paper sizes in in or mm, areas in ft²
    /// or m², and any other measurable value in the unit the document displays it in. Every unit a
    /// call reads or writes in is noted and reported on its result as unitsApplied.
    /// </summary>
    internal static class McpUnits
    {
        /// <summary>A unit values are reported and read in.</summary>
        internal sealed class ReportUnit
        {
            public string Key, Symbol;
            public ForgeTypeId Unit;
            public bool Metric;
            public int Decimals = 6;

            public double ToReport(double internalValue)
            {
                Note(this);
                return Math.Round(UnitUtils.ConvertFromInternalUnits(internalValue, Unit), 6) + 0.0;
            }

            public double ToInternal(double reportValue)
            {
                Note(this);
                return UnitUtils.ConvertToInternalUnits(reportValue, Unit);
            }
        }

        /// <summary>The reporting units of one document.</summary>
        internal sealed class UnitProfile
        {
            public Document Doc;
            public string System;
            public ReportUnit Length, Area;
            public readonly Dictionary<string, ReportUnit> BySpec = new Dictionary<string, ReportUnit>(StringComparer.Ordinal);
        }

        /// <summary>The units of one call: the bound document's profile and the units used.</summary>
        internal sealed class CallState
        {
            internal UnitProfile Profile;
            internal readonly SortedDictionary<string, string> Used = new SortedDictionary<string, string>(StringComparer.Ordinal);
        }

        private sealed class Restore : IDisposable
        {
            private readonly CallState _prev;
            public Restore(CallState prev) { _prev = prev; }
            public void Dispose() { _active = _prev; }
        }

        private const double FeetPerMeter = 1 / 0.3048;
        private static readonly ForgeTypeId[] SizeSpecs = { SpecTypeId.PipeSize, SpecTypeId.DuctSize, SpecTypeId.ConduitSize, SpecTypeId.CableTraySize };
        private static readonly Lazy<UnitProfile> _default = new Lazy<UnitProfile>(() => Build(null));
        private static readonly AsyncLocal<CallState> _flow = new AsyncLocal<CallState>();
        [ThreadStatic] private static CallState _active;
        // The active document's profile at the last request, for values read before a request runs.
        private static volatile UnitProfile _lastActive;

        private static CallState State => _active ?? _flow.Value;

        public static UnitProfile Current => State?.Profile ?? _lastActive ?? _default.Value;

        /// <summary>The profile arguments are read in.</summary>
        public static UnitProfile ForInput() => Current;

        public static string LengthSymbol => Current.Length.Symbol;

        // ---- call scope ----------------------------------------------------------

        /// <summary>The unit state of the calling flow (a new one, kept on the flow, when it has none), handed to a request built on it.</summary>
        public static CallState CaptureCall() => State ?? (_flow.Value = new CallState());

        /// <summary>Makes <paramref name="call"/> current on Revit's thread until disposed. A call with
        /// no bound document reads in the active document's units.</summary>
        public static IDisposable Begin(UIApplication uiapp, CallState call)
        {
            var restore = new Restore(_active);
            _active = call ?? new CallState();
            try
            {
                Document doc = uiapp?.ActiveUIDocument?.Document;
                if (doc != null)
                {
                    UnitProfile p = Build(doc);
                    _lastActive = p;
                    if (_active.Profile == null) _active.Profile = p;
                }
            }
            catch { }
            return restore;
        }

        /// <summary>Reads and writes the rest of the call in <paramref name="doc"/>'s units.</summary>
        public static void Bind(Document doc)
        {
            CallState s = State;
            if (s != null && doc != null) s.Profile = Build(doc);
        }

        /// <summary>Adds unitsApplied (the units the call read or wrote in) to a JObject result.</summary>
        public static void AttachReport(object result)
        {
            CallState s = State;
            if (!(result is JObject o) || s == null || o["unitsApplied"] != null) return;
            lock (s.Used)
                if (s.Used.Count > 0) o["unitsApplied"] = JObject.FromObject(s.Used);
        }

        // Off Revit's thread (arguments read before the request is made) the note goes to the calling flow.
        private static void Note(ReportUnit u)
        {
            if (u?.Key == null) return;
            CallState s = State ?? (_flow.Value = new CallState());
            lock (s.Used) s.Used[u.Key] = u.Symbol;
        }

        // ---- profiles ------------------------------------------------------------

        /// <summary>The reporting units of <paramref name="doc"/>; imperial when there is none.</summary>
        public static UnitProfile Build(Document doc)
        {
            Units units = doc?.GetUnits();
            bool metric = units != null && IsMetric(units.GetFormatOptions(SpecTypeId.Length).GetUnitTypeId());
            var p = new UnitProfile
            {
                Doc = doc,
                System = metric ? "metric" : "imperial",
                Length = Fixed("length", metric ? UnitTypeId.Meters : UnitTypeId.Feet, metric ? "m" : "ft", metric, units, SpecTypeId.Length),
                Area = Fixed("area", metric ? UnitTypeId.SquareMeters : UnitTypeId.SquareFeet, metric ? "m²" : "ft²", metric, units, SpecTypeId.Area),
            };
            p.BySpec[McpTypeIds.Bare(SpecTypeId.Length)] = p.Length;
            p.BySpec[McpTypeIds.Bare(SpecTypeId.Area)] = p.Area;
            foreach (ForgeTypeId spec in SizeSpecs)
            {
                bool m = units != null && IsMetric(units.GetFormatOptions(spec).GetUnitTypeId());
                p.BySpec[McpTypeIds.Bare(spec)] = Fixed(KeyOf(spec), m ? UnitTypeId.Millimeters : UnitTypeId.Inches, m ? "mm" : "in", m, units, spec);
            }
            return p;
        }

        /// <summary>The unit a value of <paramref name="spec"/> is reported and read in for
        /// <paramref name="doc"/> (the current document when null); null when not measurable.</summary>
        public static ReportUnit For(Document doc, ForgeTypeId spec)
        {
            if (spec == null || spec.Empty()) return null;
            UnitProfile p = doc == null || doc.Equals(Current.Doc) ? Current : Build(doc);
            string key = McpTypeIds.Bare(spec);
            if (p.BySpec.TryGetValue(key, out ReportUnit u)) return u;
            if (p.Doc == null || !UnitUtils.IsMeasurableSpec(spec)) return null;
            FormatOptions fo = p.Doc.GetUnits().GetFormatOptions(spec);
            ForgeTypeId unit = Plain(fo.GetUnitTypeId());
            u = new ReportUnit
            {
                Key = KeyOf(spec), Unit = unit, Metric = p.Length.Metric,
                Symbol = SetParameterTool.UnitSymbol(p.Doc, spec, unit) ?? ProjectSettingsShared.UnitName(unit),
                Decimals = Decimals(fo, unit),
            };
            p.BySpec[key] = u;
            return u;
        }

        private static ReportUnit Fixed(string key, ForgeTypeId unit, string symbol, bool metric, Units units, ForgeTypeId spec)
        {
            var u = new ReportUnit { Key = key, Unit = unit, Symbol = symbol, Metric = metric };
            if (units != null) u.Decimals = Decimals(units.GetFormatOptions(spec), unit);
            return u;
        }

        private static string KeyOf(ForgeTypeId spec)
        {
            string n = ProjectSettingsShared.SpecName(spec) ?? "value";
            return char.ToLowerInvariant(n[0]) + n.Substring(1);
        }

        // The decimals of one displayed step, measured in the reporting unit.
        private static int Decimals(FormatOptions fo, ForgeTypeId unit)
        {
            try
            {
                ForgeTypeId shown = fo.GetUnitTypeId();
                double step = UnitUtils.ConvertFromInternalUnits(UnitUtils.ConvertToInternalUnits(fo.Accuracy, shown), unit)
                    - UnitUtils.ConvertFromInternalUnits(UnitUtils.ConvertToInternalUnits(0, shown), unit);
                if (step > 0) return Math.Max(0, Math.Min(9, (int)Math.Ceiling(-Math.Log10(step) - 1e-9)));
            }
            catch { }
            return 6;
        }

        private static bool IsMetric(ForgeTypeId unit) =>
            !(unit.Equals(UnitTypeId.Feet) || unit.Equals(UnitTypeId.Inches) || unit.Equals(UnitTypeId.FeetFractionalInches)
              || unit.Equals(UnitTypeId.FractionalInches) || unit.Equals(UnitTypeId.UsSurveyFeet));

        // A compound display unit reports as its first part: ft-in as ft, m-cm as m.
        private static ForgeTypeId Plain(ForgeTypeId unit) =>
            unit.Equals(UnitTypeId.FeetFractionalInches) ? UnitTypeId.Feet
            : unit.Equals(UnitTypeId.FractionalInches) ? UnitTypeId.Inches
            : unit.Equals(UnitTypeId.MetersCentimeters) ? UnitTypeId.Meters : unit;

        // ---- lengths ---------------------------------------------------------------

        public static double Len(double ft) => Current.Length.ToReport(ft);

        /// <summary>A length in the document's length unit with the millimetre figure beside it.</summary>
        public static string LenText(double ft) =>
            Inv(Len(ft)) + " " + LengthSymbol + " (" + Inv(Math.Round(ft * 304.8)) + " mm)";

        public static string Inv(double v) => v.ToString(CultureInfo.InvariantCulture);

        /// <summary>Writes a length as stem + Feet or stem + Meters, in the document's length unit.</summary>
        public static void SetNamedLength(JObject o, string stem, double ft) =>
            o[stem + (Current.Length.Metric ? "Meters" : "Feet")] = Len(ft);

        /// <summary>A length argument in feet: a number in the document's length unit, or a string
        /// with its unit ("10 ft", "3'-6\"", "1200 mm"). Null when absent.</summary>
        public static double? ReadLength(JToken tok, string name)
        {
            if (tok == null || tok.Type == JTokenType.Null) return null;
            if (tok.Type == JTokenType.Integer || tok.Type == JTokenType.Float)
                return Current.Length.ToInternal(tok.Value<double>());
            if (tok.Type == JTokenType.String)
            {
                string s = ((string)tok).Trim();
                if (TryParseBareNumber(s, out double d)) return Current.Length.ToInternal(d);
                if (TryParseLengthText(s, out double ft)) return ft;
            }
            throw new McpException(McpErrorCodes.InvalidParams,
                name + ": '" + tok + "' is not a length. Pass a number in " + LengthSymbol + " (the document's length unit, '.' as the decimal point), "
                + "or a string with its unit: \"10 ft\", \"3'-6\\\"\", \"1200 mm\".",
                new JObject { ["kind"] = "InvalidLength", ["argument"] = name });
        }

        private static readonly Regex LengthTerm = new Regex(
            @"\G(?:\s*-)?\s*(?<n>\d+\s+\d+/\d+|\d+/\d+|\d+(?:\.\d*)?|\.\d+)\s*(?<u>mm|cm|m|ft|feet|foot|in|inch|inches|millimet(?:er|re)s?|centimet(?:er|re)s?|met(?:er|re)s?|'|"")(?![a-z])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>A length written with its unit: "10 ft", "3'-6\"", "1 1/2 in", "1200 mm".</summary>
        public static bool TryParseLengthText(string text, out double ft)
        {
            ft = 0;
            string s = (text ?? "").Trim();
            bool negative = s.StartsWith("-");
            if (negative) s = s.Substring(1);
            int at = 0;
            while (at < s.Length)
            {
                Match m = LengthTerm.Match(s, at);
                double n = m.Success ? Number(m.Groups["n"].Value) : double.NaN;
                if (double.IsNaN(n)) return false;
                ft += n * FeetPer(m.Groups["u"].Value);
                at += m.Length;
            }
            if (at == 0) return false;
            if (negative) ft = -ft;
            return true;
        }

        // "1.5", "3/4" or "1 1/2"; NaN for a zero denominator.
        private static double Number(string s)
        {
            string[] parts = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            double whole = parts.Length == 2 ? double.Parse(parts[0], CultureInfo.InvariantCulture) : 0;
            string last = parts[parts.Length - 1];
            int slash = last.IndexOf('/');
            if (slash < 0) return double.Parse(last, CultureInfo.InvariantCulture);
            double den = double.Parse(last.Substring(slash + 1), CultureInfo.InvariantCulture);
            return den == 0 ? double.NaN : whole + double.Parse(last.Substring(0, slash), CultureInfo.InvariantCulture) / den;
        }

        // Feet in one of a length unit's symbols; 0 when it is none.
        private static double FeetPer(string unit)
        {
            switch (unit.ToLowerInvariant())
            {
                case "'": case "ft": case "feet": case "foot": return 1;
                case "\"": case "in": case "inch": case "inches": return 1 / 12.0;
                case "mm": case "millimeter": case "millimeters": case "millimetre": case "millimetres": return FeetPerMeter / 1000;
                case "cm": case "centimeter": case "centimeters": case "centimetre": case "centimetres": return FeetPerMeter / 100;
                case "m": case "meter": case "meters": case "metre": case "metres": return FeetPerMeter;
                default: return 0;
            }
        }

        // ---- numbers -----------------------------------------------------------------

        /// <summary>A plain number: '.' as the decimal point, no digit grouping, no unit.</summary>
        public static bool TryParseBareNumber(string s, out double d) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && !double.IsNaN(d) && !double.IsInfinity(d);

        /// <summary>True when the text starts like a number ("1,5", "20in"), parsable or not.</summary>
        public static bool LooksLikeNumber(string s) => Regex.IsMatch(s ?? "", @"^\s*[-+]?[.,]?\d");

        /// <summary>A field's number: bare, with the field's own unit ("12 ft"), or a length with its
        /// unit converted to the field's length unit.</summary>
        public static bool TryReadFieldNumber(string requested, string unit, out double n)
        {
            string s = (requested ?? "").Trim();
            if (TryParseBareNumber(s, out n)) return true;
            if (string.IsNullOrEmpty(unit)) return false;
            if (s.EndsWith(unit, StringComparison.OrdinalIgnoreCase) && TryParseBareNumber(s.Substring(0, s.Length - unit.Length).Trim(), out n))
                return true;
            double per = FeetPer(unit);
            if (per > 0 && TryParseLengthText(s, out double ft)) { n = ft / per; return true; }
            n = 0;
            return false;
        }

        /// <summary>The number a product display string starts with ("480 V", "1,234.50 A").</summary>
        public static double? DmNumber(string s)
        {
            Match m = Regex.Match(s ?? "", @"^\s*[-+]?\d[\d.,]*");
            return m.Success && double.TryParse(m.Value, NumberStyles.Number, CultureInfo.CurrentCulture, out double v) ? v : (double?)null;
        }

        /// <summary>A number as the product's dialogs read it back (DMUtil.atof).</summary>
        public static string DmNumberText(double v) => v.ToString(CultureInfo.InvariantCulture);

        /// <summary>The dialog input for a length given in the document's length unit.</summary>
        public static string DocLengthInput(double v, Document doc)
        {
            string s = ConduitSize.GetLengthAsRevitString(doc ?? Current.Doc, Current.Length.ToInternal(v));
            return string.IsNullOrEmpty(s) ? Inv(v) : s;
        }

        // ---- paper sizes -------------------------------------------------------------

        private static bool PaperMetric => Current.Length.Metric;

        public static string PaperKey(string stem) => stem + (PaperMetric ? "Mm" : "Inches");

        /// <summary>A paper size given in inches, in the paper unit (in, or mm on a metric project).</summary>
        public static double Paper(double inches)
        {
            Note(new ReportUnit { Key = "paper", Symbol = PaperMetric ? "mm" : "in" });
            return PaperMetric ? Math.Round(inches * 25.4, 2) : Math.Round(inches, 5);
        }

        public static void SetPaper(JObject o, string stem, double inches) => o[PaperKey(stem)] = Paper(inches);

        public static bool HasPaper(JObject o, string stem) => o?[stem + "Inches"] != null || o?[stem + "Mm"] != null;

        /// <summary>A paper size in inches from stem + Inches or stem + Mm; null when neither is given.</summary>
        public static double? ReadPaper(JObject o, string stem, string where = null)
        {
            JToken inches = o?[stem + "Inches"], mm = o?[stem + "Mm"];
            string at = where == null ? "" : where + ": ";
            if (inches != null && mm != null)
                throw new McpException(McpErrorCodes.InvalidParams, at + "pass " + stem + "Inches or " + stem + "Mm, not both.",
                    new JObject { ["kind"] = "ConflictingFields" });
            JToken t = inches ?? mm;
            if (t == null || t.Type == JTokenType.Null) return null;
            if ((t.Type != JTokenType.Integer && t.Type != JTokenType.Float && !(t.Type == JTokenType.String && TryParseBareNumber((string)t, out _))))
                throw new McpException(McpErrorCodes.InvalidParams, at + (inches != null ? stem + "Inches" : stem + "Mm") + " must be a number.",
                    new JObject { ["kind"] = "InvalidNumber" });
            double v = t.Value<double>();
            return inches != null ? v : v / 25.4;
        }

        // ---- quantities ----------------------------------------------------------------

        /// <summary>{value, unit, display?} for a measurable value; null when the spec is not measurable.</summary>
        public static JObject Quantity(Document doc, ForgeTypeId spec, double internalValue, string formatted)
        {
            ReportUnit u;
            try { u = For(doc, spec); } catch { return null; }
            if (u == null) return null;
            var o = new JObject { ["value"] = u.ToReport(internalValue), ["unit"] = u.Symbol };
            if (!string.IsNullOrEmpty(formatted)) o["display"] = formatted;
            return o;
        }

        public static JObject Q(ForgeTypeId spec, double internalValue, string formatted = null) => Quantity(null, spec, internalValue, formatted);

        /// <summary>A Double parameter's value as a quantity; null when it is not measurable.</summary>
        public static JToken ParamValue(Parameter p)
        {
            if (p == null || p.StorageType != StorageType.Double) return null;
            string display = null;
            try { display = p.AsValueString(); } catch { }
            try { return Quantity(p.Element?.Document, p.Definition?.GetDataType(), p.AsDouble(), display); }
            catch { return null; }
        }

        /// <summary>A size {value, unit} in the document's size unit for the spec.</summary>
        public static JObject Size(ForgeTypeId spec, double ft) => Quantity(null, spec, ft, null);

        /// <summary>Writes a small length as stem + Inches or stem + Mm.</summary>
        public static void SetNamedSize(JObject o, string stem, double ft)
        {
            bool metric = Current.Length.Metric;
            var u = new ReportUnit { Key = "size", Symbol = metric ? "mm" : "in", Metric = metric, Unit = metric ? UnitTypeId.Millimeters : UnitTypeId.Inches };
            o[stem + (metric ? "Mm" : "Inches")] = u.ToReport(ft);
        }

        /// <summary>A small volume {value, unit} in in³, or cm³ on a metric project.</summary>
        public static JObject SmallVolume(double cubicFeet)
        {
            bool metric = Current.Length.Metric;
            var u = new ReportUnit { Key = "volume", Symbol = metric ? "cm³" : "in³", Metric = metric, Unit = metric ? UnitTypeId.CubicCentimeters : UnitTypeId.CubicInches };
            return new JObject { ["value"] = u.ToReport(cubicFeet), ["unit"] = u.Symbol };
        }

        /// <summary>A value for a measurable spec in Revit's internal unit: a bare number in the
        /// reporting unit, or a value with its unit ("10 ft", "1.5 kVA").</summary>
        public static double ParseQuantity(Document doc, ForgeTypeId spec, string text, string what, out string unit)
        {
            ReportUnit u = For(doc, spec);
            string s = (text ?? "").Trim();
            if (TryParseBareNumber(s, out double n))
            {
                unit = u?.Symbol;
                return u != null ? u.ToInternal(n) : n;
            }
            unit = "as written";
            if (u != null && FeetPer(u.Symbol) > 0 && TryParseLengthText(s, out double ft)) return ft;
            Document d = doc ?? Current.Doc;
            try { if (d != null && s.Length > 0 && UnitFormatUtils.TryParse(d.GetUnits(), spec, s, out double v)) return v; }
            catch (NotSupportedException) { }
            throw new McpException(McpErrorCodes.InvalidParams,
                what + ": '" + text + "' is not a value" + (u != null ? " in " + u.Symbol : "") + ". Pass a bare number"
                + (u != null ? " in " + u.Symbol : "") + " ('.' as the decimal point), or the value with its unit ('1.5 kVA', '3000 mm').",
                new JObject { ["kind"] = "ParameterValueInvalid" });
        }

        /// <summary>Half of one displayed step of the spec, in Revit's internal unit, so a value
        /// rounded to display precision still matches.</summary>
        public static double MatchTolerance(Document doc, ForgeTypeId spec)
        {
            ReportUnit u = For(doc, spec);
            if (u == null) return 1e-6;
            return Math.Abs(u.ToInternal(0.5 * Math.Pow(10, -u.Decimals)) - u.ToInternal(0)) + 1e-9;
        }

        /// <summary>Writes the element's built-in parameters named in <paramref name="fields"/>
        /// (Group = the BuiltInParameter name); a parameter with no value is left out.</summary>
        public static void Fields(Element e, JObject o, (string Name, string Group)[] fields)
        {
            foreach (var (name, group) in fields)
            {
                if (!Enum.TryParse(group, out BuiltInParameter bip)) continue;
                try
                {
                    Parameter p = e.get_Parameter(bip);
                    if (p == null || !p.HasValue) continue;
                    switch (p.StorageType)
                    {
                        case StorageType.Double: o[name] = ParamValue(p) ?? Math.Round(p.AsDouble(), 6); break;
                        case StorageType.Integer: o[name] = ProjectSettingsShared.IsYesNo(p.Definition) ? (JToken)(p.AsInteger() != 0) : p.AsInteger(); break;
                        case StorageType.String: o[name] = p.AsString(); break;
                        case StorageType.ElementId: o[name] = p.AsValueString(); break;
                    }
                }
                catch { }
            }
        }
    }
}
