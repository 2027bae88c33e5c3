using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    using ConduitSize = Autodesk.Revit.DB.Electrical.ConduitSize;
    // --- Conduit tools -----------------------------------------------------------------------
    //
    // A ConduitType fixes its standard, and its size comes from that standard's conduit-size
    // table, surfaced here as a nominal trade size. Elbows can be swept to a bend radius
    // through their Bend Radius parameter; ApplySweep fails the request when the family
    // keeps that radius read-only.
    internal static class ConduitShared
    {
        private const double SizeTolFt = 0.0005; // ~0.15 mm — below any real trade size

        // Trade size (nominal diameter); MEPCurve.Diameter is the fallback when the parameter
        // is missing.
        public static double TradeSize(MEPCurve c) =>
            c.get_Parameter(BuiltInParameter.RBS_CONDUIT_NOMINAL_DIAM_PARAM)?.AsDouble() ?? c.Diameter;

        public static string StandardOf(ConduitType t)
        {
            try
            {
                Parameter p = t.get_Parameter(BuiltInParameter.RBS_CONDUIT_STANDARD);
                string s = p?.AsValueString();
                // AsValueString is tried first. AsString is the fallback when the parameter yields
                // no display text.
                if (string.IsNullOrEmpty(s)) s = p?.AsString();
                return string.IsNullOrEmpty(s) ? null : s;
            }
            catch { return null; }
        }

        public static List<double> Sizes(Document doc, ConduitType t)
        {
            string standard = StandardOf(t);
            var used = new List<double>();
            if (standard == null) return used;
            try
            {
                foreach (var kv in ConduitSizeSettings.GetConduitSizeSettings(doc))
                {
                    // Standard names are matched ignoring case, because the standard parameter's
                    // text may not match the settings key's casing.
                    if (!string.Equals(kv.Key, standard, StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (ConduitSize s in kv.Value)
                        if (s.UsedInSizeLists) used.Add(s.NominalDiameter);
                }
            }
            catch { }
            // Sizes are sorted ascending so the error message lists the legal sizes in order.
            return used.OrderBy(x => x).ToList();
        }

        // Match sizeFt to a listed trade size within tolerance. A size the standard doesn't
        // carry is a -32602 naming the legal sizes — silently snapping would hide a typo'd
        // trade size.
        public static double MatchSize(Document doc, ConduitType t, double sizeFt, bool mm)
        {
            List<double> sizes = Sizes(doc, t);
            // A type with no readable standard, or whose standard lists no sizes, accepts any
            // diameter unchecked.
            if (sizes.Count == 0) return sizeFt; // standard with no size list to check against

            // Sizes are shown in mm to 2 places or in inches to 4 places. For example, 0.0625 ft
            // shows as 19.05 mm or 0.75 in.
            string Show(double ft) =>
                McpUnits.Inv(mm ? Math.Round(ft * MepCurveShared.MmPerFoot, 2) : Math.Round(ft * MepCurveShared.InchesPerFoot, 4));

            // Only a size within SizeTolFt of a listed size matches, and the listed value is
            // returned. This stores the table's exact size, not the caller's rounded input. For
            // example, 0.75 in from input matches the 0.0625 ft entry.
            double? hit = sizes.Where(s => Math.Abs(s - sizeFt) < SizeTolFt)
                               .Select(s => (double?)s).FirstOrDefault();
            if (hit.HasValue) return hit.Value;

            throw new McpException(McpErrorCodes.InvalidParams,
                Show(sizeFt) + " " + (mm ? "mm" : "in") + " is not a trade size of conduit type '" +
                t.Name + "' (" + StandardOf(t) + "). Its sizes are " + (mm ? "(mm)" : "(in)") + ": " +
                string.Join(", ", sizes.Select(Show)) + ".",
                new JObject
                {
                    ["kind"]          = "SizeNotAvailable",
                    ["conduitTypeId"] = t.Id.GetIdValue(),
                });
        }

        // diameterMm → mm; diameterInches → in; bare diameter → follows the spec's length
        // symbol; no diameter → false (the conduit type's size stands).
        public static bool ReadInMm(JObject args)
        {
            // An explicit diameterMm wins over diameterInches when both are given.
            if (args["diameterMm"] != null && args["diameterMm"].Type != JTokenType.Null) return true;
            if (args["diameterInches"] != null && args["diameterInches"].Type != JTokenType.Null) return false;
            JToken b = args["diameter"];
            return b != null && b.Type != JTokenType.Null &&
                   MepCurveShared.SizeSymbol(SpecTypeId.ConduitSize) == "mm";
        }

        // The ConduitType to place under: an explicit conduitTypeId, must be a ConduitType;
        // else the document default ConduitType; else the first. Fail fast when there's none.
        public static ConduitType ResolveConduitType(Document doc, long? id)
        {
            if (id.HasValue)
            {
                var e = doc.GetElement(id.Value.MakeElementId()) as ConduitType;
                if (e == null)
                    throw new McpException(McpErrorCodes.NotFound,
                        $"conduitTypeId {id.Value} is not a ConduitType (got {AnnotationShared.Describe(doc, id.Value)}). See list_conduit_types.",
                        new JObject { ["kind"] = "NotAConduitType" });
                return e;
            }
            ElementId def = doc.GetDefaultElementTypeId(ElementTypeGroup.ConduitType);
            // A default id that no longer resolves to a ConduitType falls through to the first
            // type in the document.
            if (def != null && doc.GetElement(def) is ConduitType d) return d;
            var first = new FilteredElementCollector(doc).OfClass(typeof(ConduitType)).Cast<ConduitType>()
                .FirstOrDefault();
            if (first == null)
                throw new McpException(McpErrorCodes.StateConflict, "The document has no conduit types.",
                    new JObject { ["kind"] = "NoConduitType" });
            return first;
        }

        public static void ApplySize(Conduit c, double sizeFt) =>
            MepCurveShared.SetOrFail(c, Kind, BuiltInParameter.RBS_CONDUIT_NOMINAL_DIAM_PARAM,
                "the trade size", p => p.Set(sizeFt));

        private static MEPCurve Break(Document doc, MEPCurve m, XYZ at)
        {
            // The size is read before the break, because BreakByRedraw replaces m and the tail
            // must copy the original's trade size.
            double size = TradeSize(m);
            return MepCurveShared.BreakByRedraw(doc, Kind, m, at, (a, b, levelId) =>
            {
                // The trade size lives on the instance, so the re-drawn tail repeats it.
                Conduit c = Conduit.Create(doc, m.GetTypeId(), a, b, levelId);
                ApplySize(c, size);
                return c;
            });
        }

        // The run's report shape: the common identity fields plus the trade size in real units.
        public static JObject ConduitJson(Conduit c)
        {
            JObject o = MepCurveShared.BaseJson(c, Kind);
            // A failure to format the diameter drops only that field and still returns the rest of
            // the report.
            try { MepCurveShared.AddLength(o, "diameter", TradeSize(c), SpecTypeId.ConduitSize); } catch { }
            return o;
        }

        // Bend radius of an elbow, from its own Bend Radius parameter (ft). Null when the
        // fitting has no such double parameter — writability is a further question handled
        // by ApplySweep.
        public static double? BendRadiusOf(FamilyInstance f)
        {
            try
            {
                Parameter p = f.LookupParameter("Bend Radius");
                return p?.StorageType == StorageType.Double ? p.AsDouble() : (double?)null;
            }
            catch { return null; }
        }

        // Sweep the elbows to the run's bendRadius. An elbow whose Bend Radius is missing,
        // read-only or refuses the value fails the request, suggesting a conduit type of the
        // same standard without fittings when there is one.
        public static void ApplySweep(Document doc, ConduitType type, double? radiusFt, JArray fittings)
        {
            if (radiusFt != null)
            {
                foreach (JObject fit in fittings.OfType<JObject>())
                {
                    if ((string)fit["kind"] != "elbow") continue;
                    // This hard cast expects each elbow entry to name a FamilyInstance that
                    // exists. AddBendRadii uses a soft cast on the same id instead.
                    var f = (FamilyInstance)doc.GetElement(((long)fit["fittingId"]).MakeElementId());
                    Parameter p = f.LookupParameter("Bend Radius");
                    // Set returning false counts as a refusal, the same as a read-only or
                    // non-double parameter. Any of the three stops the whole request at the first
                    // such elbow.
                    if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double &&
                        p.Set(radiusFt.Value)) continue;

                    // The bend family keeps its own radius; steer to a conduit type of the same
                    // standard without fittings.
                    string standard = StandardOf(type);
                    // A type whose StandardOf throws is skipped, not allowed to fail the search. A
                    // null standard matches other types with no standard.
                    ConduitType alt = new FilteredElementCollector(doc)
                        .OfClass(typeof(ConduitType)).Cast<ConduitType>()
                        .FirstOrDefault(t => { try { return !t.IsWithFitting && StandardOf(t) == standard; } catch { return false; } });
                    throw new McpException(McpErrorCodes.StateConflict,
                        "The bends of conduit type '" + type.Name + "' cannot be swept: its bend family '" +
                        f.Symbol?.FamilyName + "' sets its own radius (Bend Radius is read-only). Sweeps need a conduit type WITHOUT fittings" +
                        (alt != null
                            ? " — e.g. '" + alt.Name + "' (conduitTypeId " + alt.Id.GetIdValue() + "), the same " + standard + " standard."
                            : "; list_conduit_types shows withFittings per type."),
                        new JObject
                        {
                            ["kind"]                 = "BendRadiusFixed",
                            ["conduitTypeId"]        = type.Id.GetIdValue(),
                            ["suggestedConduitTypeId"] = alt != null ? (JToken)alt.Id.GetIdValue() : JValue.CreateNull(),
                        });
                }
                // Regenerate runs after every elbow has taken its radius and before AddBendRadii
                // reads them back, so the conduits the bends trimmed pick up their new ends.
                doc.Regenerate();
            }
            // Radii are reported even when no sweep was asked for. Every elbow then shows its
            // family's own radius.
            AddBendRadii(doc, fittings);
        }

        // Sweep sanity, before the first point exists: the bends at the ends of leg i swallow
        // roughly radius·(tan(b_start/2)+tan(b_end/2)) of it, so a leg shorter than that is
        // refused up front.
        public static void CheckSweepsFit(List<XYZ> pts, double radiusFt)
        {
            var deg = new double[pts.Count];
            for (int k = 1; k + 1 < pts.Count; k++)
            {
                // Two consecutive identical points would make Normalize work on a zero vector. The
                // caller passes the vertices returned by RunVertices, and the collapse check runs
                // on those same vertices.
                XYZ a = (pts[k] - pts[k - 1]).Normalize(), b = (pts[k + 1] - pts[k]).Normalize();
                // The dot product is clamped to [-1, 1] because rounding on near-parallel legs can
                // push it just past 1, and Acos would then return NaN.
                double ang = Math.Acos(Math.Max(-1.0, Math.Min(1.0, a.DotProduct(b))));
                // This holds the tangent length of the bend at vertex k, not an angle. At a 90°
                // turn with a 1 ft radius it is 1·tan(45°) = 1 ft, and a straight-through vertex
                // gives 0. The end points k = 0 and Count-1 keep 0 because no bend sits there.
                deg[k] = radiusFt * Math.Tan(ang / 2.0);
            }
            for (int k = 0; k + 1 < pts.Count; k++)
            {
                double leg = pts[k].DistanceTo(pts[k + 1]);
                double trim = deg[k] + deg[k + 1];
                // The 0.05 ft margin refuses a leg that would keep less than about 15 mm of
                // straight conduit between its two bends; trim equal to the leg length is also
                // refused.
                if (trim >= leg - 0.05)
                {
                    McpUnits.ReportUnit lu = McpUnits.ForInput().Length;
                    string V(XYZ q) => FormattableString.Invariant($"({lu.ToReport(q.X)}, {lu.ToReport(q.Y)}, {lu.ToReport(q.Z)})");
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"The sweeps do not fit: leg {k} {V(pts[k])} → {V(pts[k + 1])} {lu.Symbol} is {LengthText(leg)} long, but the " +
                        LengthText(radiusFt) + "-radius bends at its ends need " + LengthText(trim) + " of it. Lengthen that leg or use a smaller bendRadius.",
                        new JObject { ["kind"] = "SweepDoesNotFit", ["leg"] = k });
                }
            }
        }

        // The AfterConnect for sweeping a run joined to its host after placement: sweep the
        // placed fitting and re-read the conduit, whose endpoints moved. Null bendRadius = no
        // sweeps.
        public static Action<Document, MEPCurve, JObject> SweepAfterConnect(JObject args)
        {
            // The number passed here is the same one insert_conduits uses for bendRadius, so both
            // read the radius the same way.
            double? bendRadius = MepCurveShared.ReadLengthFeet(args, "bendRadius", 600.0, SpecTypeId.ConduitSize);
            return (doc, conduit, result) =>
            {
                var fits = new JArray();
                // The fitting is deep-cloned into a local array so ApplySweep and AddBendRadii can
                // add fields to it. The clone then replaces result["fitting"], so the response
                // carries the bend radius.
                if (result["fitting"] is JObject f) fits.Add(f.DeepClone());
                ApplySweep(doc, (ConduitType)doc.GetElement(conduit.GetTypeId()), bendRadius, fits);
                if (fits.Count > 0) result["fitting"] = fits[0];
                // The run is re-read after the sweep because the new radius moves the conduit's
                // endpoints. The copy taken before the sweep would report stale geometry.
                result["run"] = ConduitJson((Conduit)conduit);
            };
        }

        // Radius fields onto each elbow — after the sweep wrote them, they read the written
        // value back.
        public static void AddBendRadii(Document doc, JArray fittings)
        {
            foreach (JObject fit in fittings.OfType<JObject>())
            {
                if ((string)fit["kind"] != "elbow") continue;
                var f = doc.GetElement(((long)fit["fittingId"]).MakeElementId()) as FamilyInstance;
                double? r = f != null ? BendRadiusOf(f) : null;
                if (r != null) MepCurveShared.AddLength(fit, "bendRadius", (double)r, SpecTypeId.ConduitSize);
            }
        }

        internal static string LengthText(double ft) => MepCurveShared.SizeText(SpecTypeId.ConduitSize, ft);

        public static readonly MepCurveKind Kind = new MepCurveKind
        {
            Noun       = "conduit",
            ListTool   = "list_conduit_types",
            ConnectTool = "connect_runs",
            Domain     = Domain.DomainCableTrayConduit,
            SameSize   = (a, b) => Math.Abs(TradeSize(a) - TradeSize(b)) < 1e-6,
            Break      = Break,
            PrefersTap = c => false,
            Json       = m => ConduitJson((Conduit)m),
        };
    }

    // --- list_conduit_types: document conduit types ------------------------------------------
    internal static class ListConduitTypesTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            // Standard sizes are returned only when asked for, which keeps the default listing
            // small.
            bool standardSizes = args.Value<bool?>("standardSizes") ?? false;

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;

                ElementId defaultCtId = doc.GetDefaultElementTypeId(ElementTypeGroup.ConduitType);
                var conduitTypes = new JArray();
                foreach (ConduitType t in McpSort.ByName(new FilteredElementCollector(doc).OfClass(typeof(ConduitType))
                             .Cast<ConduitType>(), ct => ct.Name))
                    conduitTypes.Add(CurveTypeShared.ConduitTypeJson(doc, t, defaultCtId));

                List<string> standards = CurveTypeShared.ConduitStandards(doc);
                var o = new JObject
                {
                    ["conduitTypeCount"] = conduitTypes.Count,
                    ["conduitTypes"]     = conduitTypes,
                    ["standards"]        = new JArray(standards.Cast<object>().ToArray()),
                };
                if (standardSizes)
                {
                    var sizes = new JObject();
                    foreach (string standard in standards)
                        sizes[standard] = CurveTypeShared.ConduitStandardSizesJson(doc, standard);
                    o["standardSizes"] = sizes;
                }
                return o;
            });
        }
    }

    // --- insert_conduits: polyline of conduit ------------------------------------------------
    internal static class InsertConduitsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

            List<XYZ> points = MepCurveShared.ReadPoints(args["points"], "points");
            long? startElementId = args.Value<long?>("startElementId");
            long? endElementId = args.Value<long?>("endElementId");
            long? conduitTypeId = args.Value<long?>("conduitTypeId");
            long? levelId = args.Value<long?>("levelId");
            double? offset = ArgParse.ReadNamedLength(args, "offsetFromLevel");
            double? sizeFt = MepCurveShared.ReadLengthFeet(args, "diameter", 12.0, SpecTypeId.ConduitSize);
            bool mm = ConduitShared.ReadInMm(args);
            // Null = unswept conduit.
            double? bendRadius = MepCurveShared.ReadLengthFeet(args, "bendRadius", 600.0, SpecTypeId.ConduitSize);

            // Each end element contributes one connector point, so a single point plus a start
            // element is already a valid run.
            int provided = points.Count + (startElementId.HasValue ? 1 : 0) + (endElementId.HasValue ? 1 : 0);
            if (provided < 2)
                throw new McpException(McpErrorCodes.InvalidParams, "A run needs at least 2 points in total (points, plus the start/end element's connector when given).");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                MepCurveKind K = ConduitShared.Kind;

                ConduitType type = ConduitShared.ResolveConduitType(doc, conduitTypeId);
                double? size = sizeFt.HasValue ? (double?)ConduitShared.MatchSize(doc, type, sizeFt.Value, mm) : null;

                Element e = null, f = null;
                Connector startCon = null, endCon = null;
                if (startElementId.HasValue) e = MepCurveShared.RequireElement(doc, startElementId.Value, "startElementId");
                if (endElementId.HasValue) f = MepCurveShared.RequireElement(doc, endElementId.Value, "endElementId");
                // With no points given, the start connector is picked by a hint drawn from both
                // elements. The end connector is then chosen near the start connector's origin.
                if (e != null) startCon = MepCurveShared.OpenConnector(e, K, points.FirstOrDefault() ?? MepCurveShared.PairedStartHint(e, f, K), "startElementId");
                if (f != null) endCon = MepCurveShared.OpenConnector(f, K, points.LastOrDefault() ?? startCon?.Origin, "endElementId");

                // The level is resolved from the start connector's height when there is one.
                // Otherwise the first point's Z is used.
                double startZ = startCon?.Origin.Z ?? points.First().Z;
                Level level = MepCurveShared.ResolveLevel(doc, levelId, e ?? f, startZ);
                List<XYZ> pts = MepCurveShared.RunVertices(points, startCon, endCon, level, offset);
                // RunVertices may merge coincident points, so the count is checked again after
                // resolving connectors and level.
                if (pts.Count < 2) throw new McpException(McpErrorCodes.InvalidParams, "The points collapse to a single location; a conduit needs length.");
                // The fit check runs before the write scope opens. A refused sweep then leaves no
                // half-drawn run behind.
                if (bendRadius.HasValue) ConduitShared.CheckSweepsFit(pts, (double)bendRadius);

                return McpWriteScope.Write(uiapp, doc, "Insert conduits", () =>
                {
                    var fittings = new JArray();
                    var connections = new JArray();
                    List<MEPCurve> made = MepCurveShared.DrawRun(doc, K, pts,
                        (a, b) =>
                        {
                            Conduit c = Conduit.Create(doc, type.Id, a, b, level.Id);
                            if (size.HasValue) ConduitShared.ApplySize(c, (double)size);
                            return c;
                        }, startCon, endCon, fittings, connections);

                    var o = new JObject
                    {
                        ["conduitTypeId"]    = type.Id.GetIdValue(),
                        ["conduitTypeName"]  = type.Name,
                        ["levelId"]          = level.Id.GetIdValue(),
                        ["levelName"]        = level.Name,
                        ["conduitCount"]    = made.Count,
                        ["conduits"]        = new JArray(made.Select(c => (JToken)ConduitShared.ConduitJson((Conduit)c))),
                        ["fittings"]         = fittings,
                        ["connections"]      = connections,
                    };
                    // The sweep runs after the report object is built. The conduit entries are
                    // re-read afterwards because the sweep moves their endpoints, while the
                    // fittings array is updated in place by ApplySweep.
                    ConduitShared.ApplySweep(doc, type, bendRadius, fittings);
                    o["conduits"] = new JArray(made.Select(c => (JToken)ConduitShared.ConduitJson((Conduit)c)));
                    return o;
                });
            });
        }
    }
}
