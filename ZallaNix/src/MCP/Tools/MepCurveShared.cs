using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Helpers shared by the MEP-curve tools (<see cref="ConduitShared"/> and
    /// <see cref="CableTrayShared"/>): reading sizes and points, joining runs
    /// with <see cref="FamilyInstance"/> fittings, splitting a run in two, and
    /// re-making the fittings after a resize.
    /// <para>
    /// Two ends are joined with <c>NewElbowFitting</c> /
    /// <c>NewTransitionFitting</c> / <c>NewUnionFitting</c>, depending on how the
    /// ends meet and how their sizes compare. A branch is added with
    /// <c>NewTakeoffFitting</c> or, after splitting the main in two,
    /// <c>NewTeeFitting</c>.
    /// </para>
    /// </summary>
    internal static class MepCurveShared
    {
        public const double MmPerFoot = 304.8;
        public const double InchesPerFoot = 12.0;
        public const double PointTolFt = 0.01;       // 3 mm
        public const double EndFraction = 0.02;      // how far along the middle a "point along the run" may be before it counts as the end
        public const double EndSnapFt = 1.0;

        private const int ErrInvalidParams = -32602;
        private const int ErrNotFound = -32002;
        private const int ErrInvalidOperation = -32003;
        private const int ErrRevitFailed = -32000;

        /// <summary>
        /// Point-interface tools read a JSON array of points: every entry is an
        /// object (rejected otherwise), and <c>z</c> is optional. A missing or
        /// null array gives an empty list — callers decide what that means.
        /// </summary>
        public static List<XYZ> ReadPoints(JToken tok, string name)
        {
            var pts = new List<XYZ>();
            if (tok == null || tok.Type == JTokenType.Null) return pts;
            if (!(tok is JArray arr))
                throw new McpException(ErrInvalidParams, name + " must be an array of {x,y,z} points (in the document's length unit).");
            for (int i = 0; i < arr.Count; i++)
            {
                if (!(arr[i] is JObject o))
                    throw new McpException(ErrInvalidParams, name + "[" + i + "] must be an {x,y,z} object.");
                pts.Add(ArgParse.ReadPoint(o, name + "[" + i + "]", allowMissingZ: true));
            }
            return pts;
        }

        /// <summary>
        /// Reads a size in whatever unit the caller gave — millimetres directly,
        /// inches directly, or a single value in the document's size unit — and
        /// returns internal feet, or null when none was given. <paramref
        /// name="maxInches"/> rejects a value so large it was clearly a
        /// millimetre figure put in an inches-or-project-unit field.
        /// </summary>
        public static double? ReadLengthFeet(JObject args, string name, double maxInches,
            ForgeTypeId sizeSpec = null)
        {
            var ins = args.Value<double?>(name + "Inches");
            var mm = args.Value<double?>(name + "Mm");
            var tok = args[name];
            bool bare = tok != null && tok.Type != JTokenType.Null;
            // At most one of the three fields may be given; none returns null.
            int given = (ins.HasValue ? 1 : 0) + (mm.HasValue ? 1 : 0) + (bare ? 1 : 0);
            if (given > 1)
                throw new McpException(ErrInvalidParams, "Pass one of " + name + "Inches, " + name + "Mm or " + name + " (in the document's size unit), not several — they can disagree.");
            if (ins.HasValue)
            {
                if (ins.Value <= 0) throw new McpException(ErrInvalidParams, name + "Inches must be positive.");
                // No such upper limit is applied to the Mm field, since a millimetre value there
                // is already explicit.
                if (ins.Value > maxInches)
                    throw new McpException(ErrInvalidParams,
                        name + "Inches " + ins.Value + " is too large — was a millimetre value put in the inches field? Use " + name + "Mm.");
                return ins.Value / InchesPerFoot;
            }
            if (mm.HasValue)
            {
                if (mm.Value <= 0) throw new McpException(ErrInvalidParams, name + "Mm must be positive.");
                return mm.Value / MmPerFoot;
            }
            if (bare)
            {
                double v = ReadSize(tok, name, sizeSpec);
                if (v <= 0) throw new McpException(ErrInvalidParams, name + " must be positive.");
                // A bare value is checked in inches, whatever unit it was read in, so one
                // maxInches limit covers every unit.
                if (v * InchesPerFoot > maxInches)
                    throw new McpException(ErrInvalidParams,
                        name + " " + tok + " is too large (" + FormattableString.Invariant($"{Math.Round(v * InchesPerFoot, 1)}") + " in). "
                        + "It is read in " + SizeSymbol(sizeSpec) + "; "
                        + "pass " + name + "Inches or " + name + "Mm to give the unit explicitly.");
                return v;
            }
            return null;
        }

        /// <summary>
        /// A size: a bare number in the document's size unit ('.' as the decimal
        /// point), or a string with its own unit ("150 mm", "6 in",
        /// "1 1/2 in"). Rejects anything that does not parse.
        /// </summary>
        public static double ReadSize(JToken tok, string name, ForgeTypeId sizeSpec)
        {
            var unit = SizeUnit(sizeSpec);
            double dv;
            // JSON numbers are taken as-is; strings are tried as bare numbers first, so "150"
            // keeps the document's size unit.
            if (tok.Type == JTokenType.Integer || tok.Type == JTokenType.Float)
                dv = tok.Value<double>();
            else if (!McpUnits.TryParseBareNumber(tok.ToString().Trim(), out dv))
            {
                // A value WITH its unit ("150 mm", "1 1/2 in") is tried second so
                // a bare number keeps its documented meaning.
                if (McpUnits.TryParseLengthText(tok.ToString(), out var fromUnit)) return fromUnit;
                throw new McpException(ErrInvalidParams,
                    name + ": '" + tok + "' is not a size. Pass a number in " + SizeSymbol(sizeSpec)
                    + " (the document's size unit, '.' as the decimal point), or a "
                    + "value with its unit: \"150 mm\", \"6 in\", \"3/4 in\".",
                    new JObject { ["kind"] = "InvalidLength" });
            }
            // With no size unit in the profile, a bare number is read as inches: 6 gives 0.5 ft.
            return unit != null ? unit.ToInternal(dv) : dv / InchesPerFoot;
        }

        /// <summary>The Revit size spec for a kind of run — cable tray size for cable tray, else by domain.</summary>
        public static ForgeTypeId SizeSpec(MepCurveKind k)
            => k?.Key == "cableTray" ? SpecTypeId.CableTraySize : SizeSpec(k?.Domain ?? Domain.DomainPiping);

        /// <summary>The Revit size spec for a domain — duct, conduit, else pipe.</summary>
        public static ForgeTypeId SizeSpec(Domain d) =>
            d == Domain.DomainHvac ? SpecTypeId.DuctSize
            : d == Domain.DomainCableTrayConduit ? SpecTypeId.ConduitSize
            : SpecTypeId.PipeSize;

        /// <summary>
        /// The unit a size of this kind is reported and accepted in — the
        /// document's size unit; null when the profile has none for the spec.
        /// </summary>
        public static McpUnits.ReportUnit SizeUnit(ForgeTypeId sizeSpec) =>
            McpUnits.ForInput().BySpec.TryGetValue(McpTypeIds.Bare(sizeSpec ?? SpecTypeId.PipeSize),
                out var u) ? u : null;

        public static double SizeValue(ForgeTypeId sizeSpec, double ft) =>
            SizeUnit(sizeSpec)?.ToReport(ft) ?? Math.Round(ft * InchesPerFoot, 4);

        public static string SizeSymbol(ForgeTypeId sizeSpec) => SizeUnit(sizeSpec)?.Symbol ?? "in";

        public static string SizeText(ForgeTypeId sizeSpec, double ft) =>
            FormattableString.Invariant($"{SizeValue(sizeSpec, ft)} {SizeSymbol(sizeSpec)}");

        /// <summary>{ unit, values } — a list of sizes in the document's size unit.</summary>
        public static JObject SizeList(ForgeTypeId sizeSpec, IEnumerable<double> ft) => new JObject
        {
            ["unit"] = SizeSymbol(sizeSpec),
            ["values"] = new JArray(ft.Select(x => (object)SizeValue(sizeSpec, x)).ToArray())
        };

        /// <summary>A length in the project length unit with the millimetre figure beside it.</summary>
        public static string LenText(double ft) => McpUnits.LenText(ft);

        /// <summary>Writes a size into an observation under <paramref name="name"/>.</summary>
        public static void AddLength(JObject o, string name, double ft, ForgeTypeId sizeSpec = null)
        {
            o[name] = McpUnits.Size(sizeSpec ?? SpecTypeId.PipeSize, ft);
        }

        /// <summary>
        /// The level a placement refers to: the given <c>levelId</c> (which must
        /// be a level), else the level of <paramref name="near"/>, else the
        /// highest level at or below <paramref name="z"/>, else the lowest level.
        /// </summary>
        public static Level ResolveLevel(Document doc, long? id, Element near, double z)
        {
            if (id != null)
            {
                if (!(doc.GetElement(DmExtensions.MakeElementId(id.Value)) is Level g))
                    throw new McpException(ErrNotFound, "levelId " + id.Value + " is not a Level (got " + AnnotationShared.Describe(doc, id.Value) + ").",
                        new JObject { ["kind"] = "NotALevel" });
                return g;
            }
            if (near != null && ArgParse.ResolveLevel(doc, near) is Level l) return l;
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level))
                .Cast<Level>().OrderBy(x => x.ProjectElevation).ToList();
            if (levels.Count == 0)
                throw new McpException(ErrInvalidOperation, "The document has no levels.", new JObject { ["kind"] = "NoLevel" });
            // With no level at or below z (plus a 1e-6 ft allowance), the lowest level is used.
            return levels.LastOrDefault(x => x.ProjectElevation <= z + 0.000001) ?? levels.First();
        }

        /// <summary>A run of this kind by id, or a precise error.</summary>
        public static T RequireCurve<T>(Document doc, long id, string role, MepCurveKind kind) where T : MEPCurve
        {
            if (!(doc.GetElement(DmExtensions.MakeElementId(id)) is T m))
                throw new McpException(ErrNotFound, role + " " + id + " is not a " + kind.Noun + " (got " + AnnotationShared.Describe(doc, id) + ").",
                    new JObject { ["kind"] = "Not" + kind.IdCap, ["elementId"] = id });
            return m;
        }

        /// <summary>Any element by id, or a precise error.</summary>
        public static Element RequireElement(Document doc, long id, string role)
        {
            var e = doc.GetElement(DmExtensions.MakeElementId(id));
            if (e == null) throw new McpException(ErrNotFound, role + " " + id + " does not exist.", new JObject { ["kind"] = "NotFound" });
            return e;
        }

        /// <summary>The connectors of a run or of a fitting, whichever the element is.</summary>
        public static ConnectorManager Manager(Element e) =>
            (e as FamilyInstance)?.MEPModel?.ConnectorManager ?? (e as MEPCurve)?.ConnectorManager;

        /// <summary>The end connectors of a run or fitting, on one domain.</summary>
        public static List<Connector> EndConnectors(Element e, Domain domain)
        {
            var list = new List<Connector>();
            var cm = Manager(e);
            if (cm == null) return list;
            foreach (Connector c in cm.Connectors)
            {
                // A connector that throws when read is skipped rather than failing the whole list.
                try { if (c.Domain == domain && c.ConnectorType == ConnectorType.End) list.Add(c); } catch { }
            }
            return list;
        }

        /// <summary>
        /// The system classification of a piping or duct connector, as the name
        /// of its system type — or null for fitting, global and undefined
        /// connectors and for the domains that have none (conduit, cable tray).
        /// </summary>
        public static string ConnectorClassification(Connector c)
        {
            try
            {
                if (c.Domain == Domain.DomainPiping)
                {
                    var t = c.PipeSystemType;
                    return t == PipeSystemType.Global
                        || t == PipeSystemType.Fitting
                        || t == PipeSystemType.UndefinedSystemType
                        ? null : t.ToString();
                }
                if (c.Domain == Domain.DomainHvac)
                {
                    var t = c.DuctSystemType;
                    return t == DuctSystemType.Global
                        || t == DuctSystemType.Fitting
                        || t == DuctSystemType.UndefinedSystemType
                        ? null : t.ToString();
                }
            }
            catch { }
            return null;
        }

        /// <summary>True when a connector may carry a system of this type (unclassified connectors always may).</summary>
        public static bool Accepts(Connector c, MEPSystemType t)
        {
            if (t == null) return true;
            var cls = ConnectorClassification(c);
            // Classification names are compared without regard to case.
            return cls == null || string.Equals(cls, t.SystemClassification.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The system type of a run; null when the run has none (conduit,
        /// cable tray).
        /// </summary>
        public static MEPSystemType SystemTypeOf(MEPCurve m)
        {
            foreach (var bip in new[] { BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM })
            {
                try
                {
                    var id = m.get_Parameter(bip)?.AsElementId();
                    if (id != null && id != ElementId.InvalidElementId
                        && m.Document.GetElement(id) is MEPSystemType st) return st;
                }
                catch { }
            }
            return null;
        }

        private static string ClassificationMismatch(Element e, string role, MEPSystemType prefer, Connector used)
            => role + " " + e.Id.GetIdValue() + " (" + AnnotationShared.Describe(e.Document, e.Id.GetIdValue()) + ") has no open connector of the run's "
               + "system (" + prefer.SystemClassification + ", system type '" + prefer.Name + "'), so the nearest open one was used, a "
               + (ConnectorClassification(used) ?? "other") + " connector. Check that is the port you meant (get_connectors lists them).";

        /// <summary>An open end connector of <paramref name="e"/>; the one nearest <paramref name="near"/> when a world point is given, preferring ends whose system classification matches <paramref name="prefer"/> when there is a choice.</summary>
        public static Connector OpenConnector(Element e, MepCurveKind kind, XYZ near, string role,
            MEPSystemType prefer = null, JArray notes = null)
        {
            var candidates = OpenConnectors(e, kind, role, prefer, out var mismatch);
            // With no point given, the first candidate is used, in ConnectorManager order.
            var c = near == null ? candidates[0]
                : candidates.OrderBy(x => x.Origin.DistanceTo(near)).First();
            if (mismatch) notes?.Add(ClassificationMismatch(e, role, prefer, c));
            return c;
        }

        /// <summary>
        /// The open end of <paramref name="startEl"/> that lies nearest any open
        /// end of <paramref name="endEl"/>; null unless both elements are given.
        /// </summary>
        public static XYZ PairedStartHint(Element startEl, Element endEl, MepCurveKind kind, MEPSystemType prefer = null)
        {
            if (startEl == null || endEl == null) return null;
            var starts = OpenConnectors(startEl, kind, "startElementId", prefer, out _);
            var ends = OpenConnectors(endEl, kind, "endElementId", prefer, out _);
            // Each start candidate is ranked by its distance to the nearest end candidate.
            var s = starts.OrderBy(x => ends.Min(e => x.Origin.DistanceTo(e.Origin))).First();
            return s.Origin;
        }

        /// <summary>
        /// The open end of the source run paired with the open end of the target
        /// that are nearest each other. Reports a classification mismatch in the
        /// notes the same way <see cref="OpenConnector"/> does.
        /// </summary>
        public static (Connector source, Connector target) NearestOpenPair(
            MEPCurve src, Element target, MepCurveKind k, JArray notes)
        {
            // Only the source's open ends take part.
            var srcEnds = EndConnectors(src, k.Domain).Where(c => { try { return !c.IsConnected; } catch { return false; } }).ToList();
            if (srcEnds.Count == 0)
                throw new McpException(ErrInvalidOperation, k.Noun + " " + src.Id.GetIdValue() + " has no open end.",
                    new JObject { ["kind"] = "NoOpenConnector" });
            var prefer = SystemTypeOf(src);
            var targets = OpenConnectors(target, k, "targetId", prefer, out bool mismatch);
            Connector bestS = null, bestT = null;
            double best = double.MaxValue;
            // Every open source end is tried against every target candidate; on equal distances
            // the first pair found is kept.
            foreach (var s in srcEnds) foreach (var t in targets)
                {
                    double d = s.Origin.DistanceTo(t.Origin);
                    if (d < best) { best = d; bestS = s; bestT = t; }
                }
            if (mismatch) notes?.Add(ClassificationMismatch(target, "targetId", prefer, bestT));
            return (bestS, bestT);
        }

        private static List<Connector> OpenConnectors(Element e, MepCurveKind kind, string role,
            MEPSystemType prefer, out bool mismatch)
        {
            mismatch = false;
            var all = EndConnectors(e, kind.Domain).Where(c => { try { return !c.IsConnected; } catch { return false; } }).ToList();
            if (all.Count == 0)
                throw new McpException(ErrInvalidOperation,
                    role + " " + e.Id.GetIdValue() + " (" + AnnotationShared.Describe(e.Document, e.Id.GetIdValue()) + ") has no OPEN " + kind.Noun + " connector "
                    + "(none at all, or all already connected)."
                    + (SurfaceConnectors(e, kind.Domain).Count > 0
                        ? " Its " + kind.Noun + " connections are FACE connectors (connect anywhere on a face): end the "
                        + "run near the element, pointing at the face, and " + kind.ConnectTool + " it to "
                        + e.Id.GetIdValue() + " to land it on the face."
                        : ""),
                    new JObject { ["kind"] = "NoOpenConnector", ["elementId"] = e.Id.GetIdValue() });
            if (prefer == null) return all;
            // Connectors that match the system are preferred; when none matches, all open ones are
            // returned and the mismatch flag is set for the caller's note.
            var match = all.Where(c => Accepts(c, prefer)).ToList();
            if (match.Count > 0) return match;
            mismatch = true;
            return all;
        }

        /// <summary>The end connector of <paramref name="m"/> nearest a world point.</summary>
        public static Connector EndNear(MEPCurve m, Domain domain, XYZ pt) =>
            EndConnectors(m, domain).OrderBy(c => c.Origin.DistanceTo(pt)).First();

        /// <summary>The other end connector of a run.</summary>
        public static Connector OtherEnd(MEPCurve m, Domain domain, Connector c) =>
            EndConnectors(m, domain).OrderByDescending(x => x.Origin.DistanceTo(c.Origin)).First();

        /// <summary>A run's centerline, as the straight Line Revit stores for it.</summary>
        public static Line CurveOf(MEPCurve m) => (Line)((LocationCurve)m.Location).Curve;

        /// <summary>
        /// Moves one end of a run to a new point by turning it about its fixed
        /// (other) end. If the run is joined at that fixed end and the move would
        /// turn it by more than a degree, the move is refused and nothing is
        /// changed.
        /// </summary>
        public static void MoveEnd(MEPCurve m, Domain domain, Connector end, XYZ to)
        {
            // A target within 1e-9 ft of the current end needs no move.
            if (end.Origin.DistanceTo(to) <= 1e-9) return;
            var fixedEnd = OtherEnd(m, domain, end);
            var oldDir = (end.Origin - fixedEnd.Origin).Normalize();
            var newVec = to - fixedEnd.Origin;
            // A target on the fixed end counts as a half turn (pi), so it is refused whenever that
            // end is joined.
            double swing = newVec.GetLength() < 1e-9 ? Math.PI
                : Math.Acos(Math.Max(-1, Math.Min(1, oldDir.DotProduct(newVec.Normalize()))));
            var held = Partners(fixedEnd);
            // More than one degree of turn is refused only when the fixed end is joined; a free
            // run may be swung any amount.
            if (swing > Math.PI / 180.0 && held.Count > 0)
            {
                string noun = m.GetType().Name == "CableTray" ? "cable tray" : m.GetType().Name.ToLowerInvariant();
                throw new McpException(ErrInvalidOperation,
                    "Reaching " + Xyz(to) + " would swing " + noun + " " + m.Id.GetIdValue() + " "
                    + McpUnits.Inv(Math.Round(swing * 180.0 / Math.PI, 1)) + "° about its other end, "
                    + "which is joined to " + string.Join(", ", held.Select(p => p.Owner.Category?.Name + " " + p.Owner.Id.GetIdValue()))
                    + "; Revit cannot keep that joint. "
                    + "Either draw the " + noun + " so its end lies in line with the target, or leave it and "
                    + "run a connecting leg from its open end (the insert tool with startElementId = "
                    + m.Id.GetIdValue() + " and the target as endElementId, or a short run then connect). "
                    + "Nothing was changed.",
                    new JObject
                    {
                        ["kind"] = "WouldSwingJoinedCurve",
                        ["elementId"] = m.Id.GetIdValue(),
                        ["swingDegrees"] = Math.Round(swing * 180.0 / Math.PI, 2),
                        ["heldBy"] = McpJson.Ids(held.Select(p => p.Owner.Id.GetIdValue()).ToList())
                    });
            }
            // The end is moved by setting the connector origin; the caller regenerates.
            end.Origin = to;
        }

        /// <summary>A note for a direct connection whose connector and run sizes
        /// differ (pipe and duct only); null when they agree, for other domains,
        /// or when the sizes cannot be compared.</summary>
        public static string SizeMismatch(MepCurveKind k, Connector target, MEPCurve curve)
        {
            if (k.Domain != Domain.DomainPiping && k.Domain != Domain.DomainHvac) return null;
            try
            {
                var spec = SizeSpec(k);
                var unit = SizeSymbol(spec);
                string A(double ft) => FormattableString.Invariant($"{SizeValue(spec, ft)}");
                string unitText, runText;
                if (target.Shape == ConnectorProfileType.Round)
                {
                    double dia = target.Radius * 2;
                    double? runDia = null;
                    try { runDia = curve.Diameter; } catch { }
                    // Round connector: no note when the run's diameter matches within 1e-6 ft.
                    if (runDia.HasValue && SameLength(dia, runDia.Value)) return null;
                    unitText = A(dia) + " " + unit + " round";
                    runText = runDia.HasValue
                        ? A(runDia.Value) + " " + unit
                        : A(curve.Width) + " x " + A(curve.Height) + " " + unit;
                }
                else
                {
                    double w = target.Width, h = target.Height;
                    double rw, rh;
                    bool round = false;
                    try { rw = curve.Width; rh = curve.Height; }
                    catch { rw = rh = curve.Diameter; round = true; }
                    // A rectangle matches in either orientation, width against width or width
                    // against height.
                    if (!round && ((SameLength(w, rw) && SameLength(h, rh)) || (SameLength(w, rh) && SameLength(h, rw))))
                        return null;
                    unitText = A(w) + " x " + A(h) + " " + unit;
                    runText = round ? A(rw) + " " + unit + " round" : A(rw) + " x " + A(rh) + " " + unit;
                }
                return "The connector is " + unitText + " but the " + k.Noun + " is " + runText
                     + "; Revit connected them as-is, with no transition.";
            }
            catch { return null; }
        }

        /// <summary>The connectors on the other ends of all of <paramref name="c"/>'s
        /// references — empty for a connection that is only spatial.</summary>
        public static List<Connector> Partners(Connector c)
        {
            var list = new List<Connector>();
            try
            {
                foreach (Connector r in c.AllRefs)
                    if (r.Owner.Id != c.Owner.Id && r.ConnectorType == ConnectorType.End)
                        list.Add(r);
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Joins the two connectors: a direct connection unless both belong to
        /// runs of the same class; otherwise an elbow where the runs are not
        /// collinear, a union where they are collinear and the same size, and a
        /// transition where they are collinear and differ. Placeholder runs are
        /// joined through the kind's placeholder path.
        /// </summary>
        public static (string kind, FamilyInstance fitting) Join(
            Document doc, MepCurveKind k, Connector a, Connector b)
        {
            var ca = a.Owner as MEPCurve;
            var cb = b.Owner as MEPCurve;
            // Only two runs of the same class get a fitting; a run against a fitting, equipment,
            // or a run of another class is connected directly.
            if (ca == null || cb == null || ca.GetType() != cb.GetType())
            {
                a.ConnectTo(b);
                return ("direct", null);
            }
            var da = CurveOf(ca).Direction;
            var db = CurveOf(cb).Direction;
            // Directions with |dot| within 0.0001 of 1 count as collinear (either way round); any
            // other angle needs an elbow.
            string kind = Math.Abs(Math.Abs(da.DotProduct(db)) - 1.0) >= 0.0001 ? "elbow"
                : k.SameSize(ca, cb) ? "union" : "transition";
            if (Placeholders(k, ca, cb))
            {
                PlaceholderJoin(doc, k, a, b, ca, cb, kind);
                return (kind, null);
            }
            try
            {
                FamilyInstance fitting = kind == "elbow" ? doc.Create.NewElbowFitting(a, b)
                    : kind == "transition" ? doc.Create.NewTransitionFitting(a, b)
                    : doc.Create.NewUnionFitting(a, b);
                return (kind, fitting);
            }
            catch (Exception ex)
            {
                string fromType = null;
                try { fromType = doc.GetElement(ca.GetTypeId())?.Name; } catch { }
                throw new McpException(ErrRevitFailed,
                    "Revit could not place the " + kind + " between " + k.Noun + "s "
                    + ca.Id.GetIdValue() + " and " + cb.Id.GetIdValue() + ": " + ex.Message + " "
                    + "The fitting comes from " + k.Noun + " type '" + fromType + "' — "
                    + k.ListTool + " shows which fittings it has.",
                    new JObject { ["kind"] = "FittingFailed", ["fittingKind"] = kind });
            }
        }

        /// <summary>True for a placeholder run of this kind; false when the kind
        /// has no placeholder test or the test fails.</summary>
        public static bool IsPlaceholder(MepCurveKind k, MEPCurve m)
        {
            if (k.IsPlaceholder == null || m == null) return false;
            try { return k.IsPlaceholder(m); }
            catch { return false; }
        }

        /// <summary>True when both runs are placeholders, false when neither is;
        /// refuses a join that mixes a placeholder with a finished run.</summary>
        public static bool Placeholders(MepCurveKind k, MEPCurve a, MEPCurve b)
        {
            bool pa = IsPlaceholder(k, a);
            bool pb = IsPlaceholder(k, b);
            // Two placeholders give true and two real runs false; a mix throws, so callers never
            // join across the two.
            if (pa == pb) return pa;
            var ph = pa ? a : b;
            var real = pa ? b : a;
            throw new McpException(ErrInvalidOperation,
                k.Noun + " " + ph.Id.GetIdValue() + " is a PLACEHOLDER and " + k.Noun + " " + real.Id.GetIdValue()
                + " is not; Revit cannot join the two. "
                + "Convert the placeholders first (convert_" + k.Id + "_placeholders), then connect the real "
                + k.Noun + "s.",
                new JObject { ["kind"] = "PlaceholderMix", ["placeholderId"] = ph.Id.GetIdValue(), [k.Id + "Id"] = real.Id.GetIdValue() });
        }

        /// <summary>A join between placeholder runs: an elbow goes through
        /// <see cref="MepCurveKind.PlaceholderElbow"/>, anything else is a direct
        /// connection. A failure is a clear error rather than a silently
        /// unjoined joint.</summary>
        private static void PlaceholderJoin(Document doc, MepCurveKind k, Connector a, Connector b,
            MEPCurve ma, MEPCurve mb, string kind)
        {
            string why = null;
            try
            {
                if (kind == "elbow")
                {
                    if (!k.PlaceholderElbow(doc, a, b)) why = "Revit reported the join failed";
                }
                else a.ConnectTo(b);
            }
            catch (Exception ex) { why = ex.Message; }
            if (why != null)
                throw new McpException(ErrRevitFailed,
                    "Revit could not join placeholder " + k.Noun + "s " + ma.Id.GetIdValue() + " and " + mb.Id.GetIdValue()
                    + " at an " + kind + ": " + why + ". "
                    + "Placeholder ends must meet (or be coplanar so they can be extended to meet) and share a system type.",
                    new JObject { ["kind"] = "PlaceholderJoinFailed", ["joinKind"] = kind });
        }

        private static HashSet<ElementId> PlaceholderIds(Document doc, MepCurveKind k, Type cls) =>
            new HashSet<ElementId>(new FilteredElementCollector(doc).OfClass(cls)
                .Cast<MEPCurve>().Where(m => IsPlaceholder(k, m)).Select(m => m.Id));

        /// <summary>
        /// Tees a placeholder branch into a placeholder main through
        /// <see cref="MepCurveKind.PlaceholderTee"/>, and reports the placeholder
        /// the main was split into, if one was made.
        /// </summary>
        public static void PlaceholderTee(Document doc, MepCurveKind k, MEPCurve main, MEPCurve branch, JObject result)
        {
            // The placeholder set is taken before the tee, so the run the tee splits off can be
            // found by difference.
            var before = PlaceholderIds(doc, k, main.GetType());
            string why = null;
            try
            {
                if (!k.PlaceholderTee(doc, main.Id, branch.Id)) why = "Revit reported the join failed";
            }
            catch (Exception ex) { why = ex.Message; }
            if (why != null)
                throw new McpException(ErrRevitFailed,
                    "Revit could not tee placeholder " + k.Noun + " " + branch.Id.GetIdValue() + " into placeholder " + k.Noun + " " + main.Id.GetIdValue()
                    + ": " + why + ". The branch must end on the main's centerline (it was moved there) and share its system type.",
                    new JObject { ["kind"] = "PlaceholderJoinFailed", ["joinKind"] = "tee" });
            doc.Regenerate();
            result["kind"] = "tee";
            result["placeholder"] = true;
            var after = PlaceholderIds(doc, k, main.GetType());
            var created = after.Where(id => !before.Contains(id)).ToList();
            // Only the first new placeholder is reported as the split piece.
            if (created.Count > 0) result["splitNewId"] = created[0].GetIdValue();
        }

        /// <summary>
        /// Converts a kind's placeholders into real runs — the shared body of
        /// the conduit/cable-tray <c>convert_*_placeholders</c> tools. The
        /// placeholders are converted in groups of one system type, and every
        /// placeholder joint that was left without a fitting is reported.
        /// </summary>
        public static Task<JToken> ConvertPlaceholdersAsync<T>(JObject args, MepCurveKind k,
            string editTool, Func<T, ElementId> systemTypeOf,
            Func<Document, ICollection<ElementId>, ICollection<ElementId>> convert) where T : MEPCurve
        {
            if (args == null) throw new McpException(ErrInvalidParams, "request is required.");
            string idsKey = k.Id + "Ids";
            bool all = args.Value<bool?>("all") ?? false;
            // A missing or null id list counts as empty, so "neither" and "both" are both rejected
            // by the check below.
            var ids = !(args[idsKey] is JToken jt && jt.Type != JTokenType.Null)
                ? new List<long>() : ArgParse.RequireElementIds(args, idsKey);
            if (all == (ids.Count > 0))
                throw new McpException(ErrInvalidParams,
                    "Pass " + idsKey + " (the placeholders to convert) OR all=true (every "
                    + k.Noun + " placeholder in the document), not both and not neither.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var phs = all
                    ? PlaceholderIds(doc, k, typeof(T)).Select(id => (T)doc.GetElement(id)).ToList()
                    : ids.Distinct().Select(id => RequireCurve<T>(doc, id, idsKey + " entry", k)).ToList();
                if (all == false)
                {
                    var notP = phs.Where(m => !IsPlaceholder(k, m)).Select(m => m.Id.GetIdValue()).ToList();
                    if (notP.Count > 0)
                        throw new McpException(ErrInvalidParams,
                            k.Noun + "s [" + string.Join(",", notP) + "] are not placeholders (already real " + k.Noun + "s).",
                            new JObject { ["kind"] = "NotAPlaceholder", ["elementIds"] = McpJson.Ids(notP) });
                }
                if (phs.Count == 0)
                    throw new McpException(ErrInvalidOperation,
                        "The document has no " + k.Noun + " placeholders.",
                        new JObject { ["kind"] = "NoPlaceholders" });

                // ends where a placeholder is joined to another placeholder —
                // the joints that want a fitting.
                var joints = new List<XYZ>();
                // Placeholder-to-placeholder joints are recorded before converting, because
                // conversion replaces the placeholders and their connections cannot be read
                // afterwards.
                foreach (var m in phs)
                    foreach (var c in EndConnectors(m, k.Domain))
                    {
                        bool hit = false;
                        try { hit = Partners(c).Any(p => p.Owner is MEPCurve pm && IsPlaceholder(k, pm)); }
                        catch { }
                        // Joints within PointTolFt of one already listed are one joint: each joint
                        // is seen from both of its runs.
                        if (hit && !joints.Any(j => j.DistanceTo(c.Origin) < PointTolFt))
                            joints.Add(c.Origin);
                    }

            return McpWriteScope.Write(uiapp, doc, "Convert " + k.Noun + " placeholders", () =>
            {
                var created = new List<ElementId>();
                // Placeholders are converted one system-type group per call; those without a
                // system type share the group key -1.
                foreach (var grp in phs.GroupBy(m => systemTypeOf(m)?.GetIdValue() ?? -1L))
                {
                    var idsOfGroup = grp.Select(m => m.Id).ToList();
                    try { created.AddRange(convert(doc, idsOfGroup) ?? new List<ElementId>()); }
                    catch (Exception ex)
                    {
                        // A failure in any group throws, and the write scope rolls back the groups
                        // already converted.
                        throw new McpException(ErrRevitFailed,
                            "Revit could not convert the " + k.Noun + " placeholders ["
                            + string.Join(",", idsOfGroup.Select(i => i.GetIdValue())) + "]: " + ex.Message
                            + " Usually a fitting the " + k.Noun + " type's routing preferences cannot supply at some joint — check them with "
                            + "describe_routing_preferences / " + k.ListTool + " and add the missing rule with " + editTool + ". Nothing was changed.",
                            new JObject { ["kind"] = "ConvertFailed" });
                    }
                    doc.Regenerate();
                }
                doc.Regenerate();

                var stillPh = phs.Where(m => m.IsValidObject && IsPlaceholder(k, m)).Select(m => m.Id.GetIdValue()).ToList();
                var made = created
                    .Select(id => doc.GetElement(id)).OfType<T>().Cast<MEPCurve>().ToList();
                var fits = created.Select(id => doc.GetElement(id))
                    .OfType<FamilyInstance>().Select(f => (object)FittingJson(f, PartKind(f))).ToArray();

                // A joint whose runs still have open ends there got no fitting;
                // report it rather than let the result read as done-and-joined.
                var unjoined = new JArray();
                foreach (var j in joints)
                {
                    var ctx = made
                        .SelectMany(m => EndConnectors(m, k.Domain))
                        .Where(c => { try { return !c.IsConnected && c.Origin.DistanceTo(j) < 1.0; } catch { return false; } })
                        .Select(c => c.Owner.Id.GetIdValue()).Distinct().ToList();
                    if (ctx.Count > 0)
                        unjoined.Add(new JObject { ["point"] = McpGeom.Point(j), [k.Id + "Ids"] = McpJson.Ids(ctx) });
                }

                var converted = new JObject
                {
                    ["convertedCount"] = phs.Count - stillPh.Count,
                    [k.Id + "Count"] = made.Count,
                    [k.Id + "s"] = new JArray(made.Select(m => k.Json(m)).ToArray()),
                    ["fittingCount"] = fits.Length,
                    ["fittings"] = new JArray(fits),
                    ["unjoined"] = unjoined
                };
                if (stillPh.Count > 0) converted["stillPlaceholders"] = McpJson.Ids(stillPh);
                if (unjoined.Count > 0)
                    converted["note"] = unjoined.Count + " joint(s) got no fitting, so the " + k.Noun + "s there are not "
                        + "connected — usually a fitting the " + k.Noun + " type's routing preferences cannot supply (that kind, "
                        + "size or angle). Check describe_routing_preferences, add the rule with " + editTool
                        + ", then join each with " + k.ConnectTool + ".";
                return converted;
            });
            });
        }

        /// <summary>The kind name of a fitting's part type, as the observations
        /// report it: elbow, tee, cross, transition, union, tap, or the part
        /// type's own name in lower case.</summary>
        private static string PartKind(FamilyInstance f)
        {
            // -1 stands for "no part type", so that default prints it through ToString.
            var p = unchecked((PartType)(-1));
            try { p = (f.MEPModel as MechanicalFitting)?.PartType ?? unchecked((PartType)(-1)); } catch { }
            switch (p)
            {
                case PartType.Elbow: return "elbow";
                case PartType.Tee: return "tee";
                case PartType.Cross: return "cross";
                case PartType.Transition: return "transition";
                case PartType.Union: return "union";
                case PartType.TapPerpendicular:
                case PartType.TapAdjustable:
                case PartType.SpudPerpendicular:
                case PartType.SpudAdjustable: return "tap";
                default: return p.ToString().ToLowerInvariant();
            }
        }

        /// <summary>The observation shape of a fitting this tool placed.</summary>
        public static JObject FittingJson(FamilyInstance f, string kind)
        {
            var j = new JObject { ["fittingId"] = f.Id.GetIdValue(), ["kind"] = kind };
            try
            {
                j["familyName"] = f.Symbol?.FamilyName;
                j["typeName"] = f.Symbol?.Name;
            }
            catch { }
            return j;
        }

        /// <summary>Sets a parameter or explains why it was not set — a built-in
        /// parameter that is missing, read-only or refuses the value is
        /// otherwise silent.</summary>
        public static void SetOrFail(MEPCurve m, MepCurveKind k, BuiltInParameter bip, string field, Func<Parameter, bool> set)
        {
            var prm = m.get_Parameter(bip);
            bool ro = prm != null && prm.IsReadOnly;
            if (prm == null || ro || !set(prm))
                throw new McpException(ErrInvalidOperation,
                    "Revit would not set " + field + " on " + k.Noun + " " + m.Id.GetIdValue()
                    + (prm == null ? " (the " + k.Noun + " has no such parameter)" : ro ? " (the parameter is read-only on this " + k.Noun + ")" : "")
                    + "; nothing was changed (rolled back).",
                    new JObject { ["kind"] = "ParameterNotSet", ["elementId"] = m.Id.GetIdValue(), ["field"] = field });
        }

        /// <summary>Sets the middle elevation above the reference level, and
        /// corrects it once if the run's middle does not land there.</summary>
        public static void SetMiddleElevation(Document doc, MEPCurve m, MepCurveKind k, double offset)
        {
            SetOrFail(m, k, BuiltInParameter.RBS_OFFSET_PARAM, "the middle elevation (offsetFromLevel)", prm => prm.Set(offset));
            doc.Regenerate();
            var lvl = m.ReferenceLevel;
            if (lvl == null) return;                 // not level-based: no elevation to honour
            var line = CurveOf(m);
            // The middle elevation is read back from the line's endpoint heights, because the
            // first set can leave the run's middle off the wanted height.
            double mid = (line.GetEndPoint(0).Z + line.GetEndPoint(1).Z) / 2;
            double wanted = lvl.ProjectElevation + offset;
            double error = mid - wanted;
            if (Math.Abs(error) < 1e-6) return;      // already there: no second pass needed
            SetOrFail(m, k, BuiltInParameter.RBS_OFFSET_PARAM, "the middle elevation (offsetFromLevel)",
                prm => prm.Set(offset - error));
            doc.Regenerate();
        }

        /// <summary>The observation shape every run tool answers with.</summary>
        public static JObject BaseJson(MEPCurve m, MepCurveKind k)
        {
            var j = new JObject { [k.Id + "Id"] = m.Id.GetIdValue() };
            try { j[k.Id + "TypeId"] = m.GetTypeId().GetIdValue(); } catch { }
            try { j["levelId"] = m.ReferenceLevel?.Id.GetIdValue(); } catch { }
            try
            {
                var line = CurveOf(m);
                j["startPoint"] = McpGeom.Point(line.GetEndPoint(0));
                j["endPoint"] = McpGeom.Point(line.GetEndPoint(1));
                McpUnits.SetNamedLength(j, "length", line.Length);
            }
            catch { }
            return j;
        }

        /// <summary>
        /// Turns the flat vertex list into a connected run: vertices within
        /// <see cref="PointTolFt"/> of the previous one are dropped (a zero-length
        /// segment is rejected by Revit) and collinear interior vertices are
        /// dropped too.
        /// </summary>
        public static List<XYZ> RunVertices(List<XYZ> points, Connector startCon, Connector endCon,
            Level level, double? offset)
        {
            var pts = new List<XYZ>();
            if (startCon != null) pts.Add(startCon.Origin);
            foreach (var p in points)
                pts.Add(offset == null ? p : new XYZ(p.X, p.Y, level.ProjectElevation + offset.Value));
            if (endCon != null) pts.Add(endCon.Origin);
            var clean = new List<XYZ>();
            foreach (var p in pts)
                if (clean.Count == 0 || clean[clean.Count - 1].DistanceTo(p) > PointTolFt) clean.Add(p);
            // Backwards from the second-to-last vertex, so RemoveAt does not shift the points
            // still to be checked.
            for (int i = clean.Count - 2; i >= 1; i--)
            {
                var v1 = (clean[i] - clean[i - 1]).Normalize();
                var v2 = (clean[i + 1] - clean[i]).Normalize();
                // Vertices whose segments on each side point the same way (dot above 1-1e-6) are
                // dropped; a reversal has a dot near -1 and is kept.
                if (v1.DotProduct(v2) > 1 - 1e-6) clean.RemoveAt(i);
            }
            return clean;
        }

        /// <summary>
        /// Draws a run through its vertices, joins the pieces at every vertex,
        /// and joins its ends to the given start and end connectors. Returns the
        /// run pieces in order; a <see cref="McpException"/> names the segment
        /// Revit refused.
        /// </summary>
        public static List<MEPCurve> DrawRun(Document doc, MepCurveKind k, List<XYZ> pts,
            Func<XYZ, XYZ, MEPCurve> create, Connector startCon, Connector endCon,
            JArray fittings, JArray connections)
        {
            var made = new List<MEPCurve>();
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                MEPCurve m;
                try { m = create(pts[i], pts[i + 1]); }
                catch (McpException) { throw; }
                catch (Exception ex)
                {
                    throw new McpException(ErrRevitFailed,
                        "Revit refused " + k.Noun + " segment " + i + " (" + Xyz(pts[i]) + " → " + Xyz(pts[i + 1]) + "): " + ex.Message,
                        new JObject { ["kind"] = "RevitApiFailed", ["segment"] = i });
                }
                made.Add(m);
            }
            // A regenerate after drawing all pieces makes the connectors of the new runs available
            // for joining.
            doc.Regenerate();
            for (int i = 0; i + 1 < made.Count; i++)
            {
                // Piece i ends and piece i+1 starts at vertex i+1, so the ends nearest that vertex
                // are joined.
                var vertex = pts[i + 1];
                var (fkind, fitting) = Join(doc, k, EndNear(made[i], k.Domain, vertex), EndNear(made[i + 1], k.Domain, vertex));
                if (fitting != null)
                    fittings.Add(FittingJson(fitting, fkind));
            }
            if (startCon != null)
                EndAtConnector(doc, k, startCon, made[0], pts[0], "start", fittings, connections);
            if (endCon != null)
                EndAtConnector(doc, k, endCon, made[made.Count - 1], pts[pts.Count - 1], "end", fittings, connections);
            doc.Regenerate();
            return made;
        }

        /// <summary>
        /// Joins a placed run to another element and reports what was made.
        /// A run of the same class is joined end to end when the run reaches
        /// its end, else tapped or teed into it; a tee whose three ends are all
        /// joined becomes a cross; an element with only face connectors gets
        /// the run landed on its face; anything else is joined at the nearest
        /// pair of open connectors, moving the run's end onto the target's.
        /// </summary>
        public static void Connect(Document doc, MepCurveKind k, MEPCurve src, Element target, JObject result)
        {
            long runId = src.Id.GetIdValue(), targetId = target.Id.GetIdValue();

            if (target is MEPCurve tm && tm.GetType() == src.GetType())
            {
                var mainLine = CurveOf(tm);
                var end = EndConnectors(src, k.Domain).Where(c => !c.IsConnected)
                    .OrderBy(c => mainLine.Distance(c.Origin)).FirstOrDefault();
                if (end == null)
                    throw new McpException(ErrInvalidOperation, k.Noun + " " + runId + " has no open end.",
                        new JObject { ["kind"] = "NoOpenConnector" });
                var from = end.Origin;
                var towards = Line.CreateUnbound(mainLine.GetEndPoint(0), mainLine.Direction);
                var q = towards.Project(from).XYZPoint;
                double t = (q - mainLine.GetEndPoint(0)).DotProduct(mainLine.Direction) / mainLine.Length;
                // t is the fraction along the target: 0 at its start and 1 at its end. With
                // EndFraction 0.02 on a 10 ft main, within 0.2 ft of an end counts as reaching
                // that end.
                Connector other = null;
                if (t < EndFraction || t > 1 - EndFraction)
                {
                    // Near an end of the target run: join to that end.
                    var taken = EndNear(tm, k.Domain, t < 0.5 ? mainLine.GetEndPoint(0) : mainLine.GetEndPoint(1));
                    if (taken.IsConnected)
                    {
                        var held = Partners(taken).Select(p => p.Owner).OfType<FamilyInstance>().FirstOrDefault(IsTee);
                        // A taken end held by a tee may still accept the run as the tee's fourth
                        // leg; TryCross with refuse=false returns false instead of throwing, so
                        // the error below follows.
                        if (held != null && !IsPlaceholder(k, src) && TryCross(doc, k, src, end, held, result, false))
                            return;
                        var owners = Partners(taken)
                            .Select(p => p.Owner.Id.GetIdValue()).ToList();
                        throw new McpException(ErrInvalidOperation,
                            k.Noun + " " + runId + " reaches the end of " + k.Noun + " " + targetId + ", but that end is already connected "
                            + "(to [" + string.Join(",", owners) + "]). Connect to the element that is actually there, or pick a point along a "
                            + k.Noun + " for a tee.",
                            new JObject { ["kind"] = "EndAlreadyConnected", ["connectedElementIds"] = McpJson.Ids(owners) });
                    }
                    other = taken;
                }
                else
                {
                    // In the middle of the main, an open end of the target within 1 ft of the
                    // run's end is still preferred to a tee.
                    other = EndConnectors(tm, k.Domain).Where(c => !c.IsConnected && c.Origin.DistanceTo(from) < 1.0)
                        .OrderBy(c => c.Origin.DistanceTo(from)).FirstOrDefault();
                }
                if (other != null)
                {
                    // A run in line with the target is moved onto the target's
                    // end so the join is straight.
                    var src0 = CurveOf(src).Direction;
                    bool onLine = Math.Abs(Math.Abs(src0.DotProduct(mainLine.Direction)) - 1.0) < 0.0001;
                    var onto = other.Origin;
                    if (onLine && from.DistanceTo(onto) > PointTolFt)
                    {
                        MoveEnd(src, k.Domain, end, onto);
                        result["movedEnd"] = new JObject { ["from"] = McpGeom.Point(from), ["to"] = McpGeom.Point(onto) };
                        doc.Regenerate();
                        end = EndNear(src, k.Domain, onto);
                    }
                    var (kind, fitting) = Join(doc, k, end, other);
                    result["kind"] = kind;
                    if (IsPlaceholder(k, src)) result["placeholder"] = true;
                    if (fitting != null) result["fitting"] = FittingJson(fitting, kind);
                }
                else
                {
                    // With no end to join, the run's end is moved to its foot on the main's
                    // centreline, so the tap or tee lands where the branch meets the main.
                    if (from.DistanceTo(q) > PointTolFt)
                    {
                        MoveEnd(src, k.Domain, end, q);
                        result["movedEnd"] = new JObject { ["from"] = McpGeom.Point(from), ["to"] = McpGeom.Point(q) };
                        doc.Regenerate();
                    }
                    var take = EndNear(src, k.Domain, q);
                    if (Placeholders(k, src, tm))
                    {
                        PlaceholderTee(doc, k, tm, src, result);
                    }
                    else
                    {
                      bool tap = k.PrefersTap(tm);
                      try
                      {
                        if (tap)
                        {
                            var made = doc.Create.NewTakeoffFitting(take, tm);
                            result["kind"] = "tap";
                            result["fitting"] = FittingJson(made, "tap");
                        }
                        else
                        {
                            // For a tee the main is split at the branch point first; the tee joins
                            // both pieces and the branch.
                            var broken = k.Break(doc, tm, q);
                            doc.Regenerate();
                            var made = doc.Create.NewTeeFitting(EndNear(tm, k.Domain, q), EndNear(broken, k.Domain, q), take);
                            result["kind"] = "tee";
                            result["fitting"] = FittingJson(made, "tee");
                            result["splitNewId"] = broken.Id.GetIdValue();
                        }
                      }
                      catch (McpException) { throw; }
                      catch (Exception ex)
                      {
                          string fromType = null;
                          try { fromType = doc.GetElement(tm.GetTypeId())?.Name; } catch { }
                          throw new McpException(ErrRevitFailed,
                              "Revit could not place the " + (tap ? "tap" : "tee") + " on " + k.Noun + " " + targetId + ": " + ex.Message + " "
                              + "The fitting comes from " + k.Noun + " type '" + fromType + "' (" + k.ListTool + " shows its fittings); "
                              + "a branch that meets the main at an angle the tee family does not support also fails.",
                              new JObject { ["kind"] = "FittingFailed", ["fittingKind"] = tap ? "tap" : "tee" });
                      }
                    }
                }
            }
            else if (target is FamilyInstance tee && IsTee(tee)
                && EndConnectors(target, k.Domain).All(c => { try { return c.IsConnected; } catch { return true; } }))
            {
                // A tee with all three ends joined: the new run comes in as the
                // fourth leg and the tee is replaced by a cross.
                var src2 = EndConnectors(src, k.Domain).Where(c => !c.IsConnected)
                    .OrderBy(c => EndConnectors(tee, k.Domain).Min(e => e.Origin.DistanceTo(c.Origin))).FirstOrDefault();
                if (src2 == null)
                    throw new McpException(ErrInvalidOperation, k.Noun + " " + runId + " has no open end.",
                        new JObject { ["kind"] = "NoOpenConnector" });
                TryCross(doc, k, src, src2, tee, result, true);
            }
            else if (EndConnectors(target, k.Domain).All(c => { try { return c.IsConnected; } catch { return true; } })
                && SurfaceConnectors(target, k.Domain).Count > 0)
            {
                // An element whose open connections are face connectors: the
                // run's end is landed on the face its last segment points at.
                ConnectToSurface(doc, k, src, target, result);
            }
            else
            {
                var like = new JArray();
                // The run's open end and the target's open connector with the
                // shortest gap between them.
                var (cs, ct) = NearestOpenPair(src, target, k, like);
                if (like.Count > 0) result["notes"] = like;
                var aim = cs.Origin;
                if (aim.DistanceTo(ct.Origin) > PointTolFt)
                {
                    // The run's end is moved onto the target's connector before joining, so a
                    // direct join does not leave a gap; MoveEnd refuses if this would swing a run
                    // that is joined at its other end.
                    MoveEnd(src, k.Domain, cs, ct.Origin);
                    result["movedEnd"] = new JObject { ["from"] = McpGeom.Point(aim), ["to"] = McpGeom.Point(ct.Origin) };
                    doc.Regenerate();
                    cs = EndNear(src, k.Domain, ct.Origin);
                }
                var (kind, fitting) = Join(doc, k, cs, ct);
                result["kind"] = kind;
                if (fitting != null) result["fitting"] = FittingJson(fitting, kind);
                if (kind == "direct" && SizeMismatch(k, ct, src) is string note)
                    result["sizeNote"] = note;
            }
        }

        /// <summary>A point the user would recognise in the length unit they gave.</summary>
        private static string Xyz(XYZ p)
        {
            var u = McpUnits.ForInput().Length;
            return FormattableString.Invariant($"({u.ToReport(p.X)}, {u.ToReport(p.Y)}, {u.ToReport(p.Z)}) {u.Symbol}");
        }

        private static JObject WithLength(JObject o, string stem, double ft)
        {
            McpUnits.SetNamedLength(o, stem, ft);
            return o;
        }

        /// <summary>The part type of a fitting — from its MEP model, else from
        /// its family's part type parameter; null when neither gives one.</summary>
        public static PartType? PartTypeOf(FamilyInstance fi)
        {
            if (fi == null) return null;
            try
            {
                if (fi.MEPModel is MechanicalFitting mf) return mf.PartType;
            }
            catch { }
            try
            {
                var p = fi.Symbol?.Family?.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
                if (p != null && p.StorageType == StorageType.Integer) return (PartType)p.AsInteger();
            }
            catch { }
            return null;
        }

        /// <summary>True for a fitting whose part type is a tee.</summary>
        public static bool IsTee(FamilyInstance fi)
        {
            var p = PartTypeOf(fi);
            // PartType.Tee or one of three other numeric part types that RefitKind also maps to
            // "tee"; keep the two lists in step or TryCross and refits will disagree on what a tee
            // is.
            return p == PartType.Tee || p == (PartType)30 || p == (PartType)38 || p == (PartType)46;
        }

        /// <summary>
        /// Replaces a tee whose three ends are all joined to runs by a cross
        /// whose fourth leg is <paramref name="src"/>, which must come in
        /// opposite the tee's branch; transitions between the tee and its runs
        /// are removed with it. When the tee cannot become a cross this throws
        /// if <paramref name="refuse"/> is set and returns false otherwise.
        /// </summary>
        public static bool TryCross(Document doc, MepCurveKind k, MEPCurve src, Connector srcEnd, FamilyInstance tee, JObject result, bool refuse)
        {
            long teeId = tee.Id.GetIdValue();
            var teeEnds = EndConnectors(tee, k.Domain);
            if (teeEnds.Count != 3)
                return CrossRefusal(refuse, teeId, "it has " + teeEnds.Count + " " + k.Noun + " ends, not 3.", "NotATee");
            var legs = new List<(Connector end, MEPCurve run, XYZ at)>();
            var transitions = new List<ElementId>();
            foreach (var w in teeEnds)
            {
                var partner = Partners(w).FirstOrDefault();
                if (partner?.Owner is FamilyInstance tr && PartTypeOf(tr) == PartType.Transition)
                {
                    // Through a transition, the leg used is the run beyond its other (outer)
                    // connector; the transition is removed along with the tee.
                    var outer = EndConnectors(tr, k.Domain).FirstOrDefault(c => c.Origin.DistanceTo(partner.Origin) > 1e-6);
                    partner = outer == null ? null : Partners(outer).FirstOrDefault();
                    if (partner != null) transitions.Add(tr.Id);
                }
                if (!(partner?.Owner is MEPCurve run) || run.GetType() != src.GetType())
                    return CrossRefusal(refuse, teeId, "its end at " + Xyz(w.Origin) + " is not joined to a " + k.Noun
                        + "; a cross is placed between four " + k.Noun + "s.", "CrossNeedsCurves");
                legs.Add((w, run, partner.Origin));
            }

            int branch = -1;
            // The branch is the leg whose two other legs point opposite ways (dot below -0.999,
            // within about 2.6 degrees); the first such leg wins, and when none qualifies the tee
            // is refused.
            for (int i = 0; i < 3 && branch < 0; i++)
            {
                var a = legs[(i + 1) % 3].end.CoordinateSystem.BasisZ;
                var b = legs[(i + 2) % 3].end.CoordinateSystem.BasisZ;
                if (a.DotProduct(b) < -0.999) branch = i;
            }
            if (branch < 0)
                return CrossRefusal(refuse, teeId, "its ends are not two straight mains and a branch.", "NotATee");

            var main1 = legs[(branch + 1) % 3];
            var main2 = legs[(branch + 2) % 3];
            var side = legs[branch];
            var mainAxis = Line.CreateUnbound(main1.end.Origin, (main2.end.Origin - main1.end.Origin).Normalize());
            var centre = mainAxis.Project(side.end.Origin).XYZPoint;
            var branchDir = side.end.CoordinateSystem.BasisZ;
            var srcLine = CurveOf(src);
            var far = srcLine.GetEndPoint(0).DistanceTo(srcEnd.Origin) > srcLine.GetEndPoint(1).DistanceTo(srcEnd.Origin)
                ? srcLine.GetEndPoint(0) : srcLine.GetEndPoint(1);
            var toFar = far - centre;
            // facing must be near -1: the new run's far end has to lie on the side opposite the
            // branch's outward direction, and offLine allows it at most 0.05 ft off the branch's
            // line.
            double facing = toFar.GetLength() > 1e-9 ? toFar.Normalize().DotProduct(branchDir) : 0;
            double offLine = Line.CreateUnbound(centre, branchDir).Distance(far);
            if (facing > -0.999 || offLine > 0.05)
                return CrossRefusal(refuse, teeId,
                    k.Noun + " " + src.Id.GetIdValue() + " does not come in opposite the tee's branch. A cross's branches are in line: draw the new "
                    + k.Noun + " along the branch's line "
                    + "(through " + Xyz(centre) + ", heading (" + McpUnits.Inv(Math.Round(-branchDir.X, 3) + 0.0) + ", "
                    + McpUnits.Inv(Math.Round(-branchDir.Y, 3) + 0.0) + ", " + McpUnits.Inv(Math.Round(-branchDir.Z, 3) + 0.0)
                    + ") away from it) on the other side of the main, ending near the tee.",
                    "NotOppositeBranch");

            // For conduit and cable tray, a missing default cross is caught before anything is
            // deleted, so the refusal leaves the model untouched.
            if (k.Domain == Domain.DomainCableTrayConduit)
            {
                Parameter crossParam = null;
                try { crossParam = doc.GetElement(main1.run.GetTypeId())?.get_Parameter(BuiltInParameter.RBS_CURVETYPE_DEFAULT_CROSS_PARAM); } catch { }
                if (crossParam != null && crossParam.StorageType == StorageType.ElementId
                    && (crossParam.AsElementId() == null || crossParam.AsElementId() == ElementId.InvalidElementId))
                {
                    string typeName = null;
                    try { typeName = doc.GetElement(main1.run.GetTypeId())?.Name; } catch { }
                    string setTool = k.Noun == "conduit" ? "edit_mep_settings op conduit_type" : "edit_mep_settings op cable_tray_type";
                    throw new McpException(ErrInvalidOperation,
                        "Cannot make tee " + teeId + " a cross: " + k.Noun + " type '" + typeName + "' has no cross fitting set ("
                        + k.ListTool + ": fittings.cross is null). Set one with " + setTool + " fittings.cross, then connect again; nothing was changed.",
                        new JObject { ["kind"] = "FittingFailed", ["fittingKind"] = "cross", ["teeId"] = teeId });
                }
            }

            var srcPoint = srcEnd.Origin;
            // The tee and its absorbed transitions are deleted before the cross is made, since the
            // runs' ends have to be free for NewCrossFitting; a later failure depends on the write
            // scope rolling back.
            doc.Delete(tee.Id);
            foreach (var id in transitions) doc.Delete(id);
            doc.Regenerate();
            // The new run's end is moved to the main centreline point under the old branch so all
            // four ends meet at one centre.
            if (srcPoint.DistanceTo(centre) > PointTolFt)
            {
                MoveEnd(src, k.Domain, EndNear(src, k.Domain, srcPoint), centre);
                result["movedEnd"] = new JObject { ["from"] = McpGeom.Point(srcPoint), ["to"] = McpGeom.Point(centre) };
                doc.Regenerate();
            }
            FamilyInstance cross;
            try
            {
                cross = doc.Create.NewCrossFitting(EndNear(main1.run, k.Domain, main1.at), EndNear(main2.run, k.Domain, main2.at),
                    EndNear(side.run, k.Domain, side.at), EndNear(src, k.Domain, centre));
            }
            catch (Exception ex)
            {
                string typeName = null;
                try { typeName = doc.GetElement(main1.run.GetTypeId())?.Name; } catch { }
                throw new McpException(ErrRevitFailed,
                    "Revit could not place a cross at tee " + teeId + ": " + ex.Message + " The cross comes from " + k.Noun + " type '" + typeName
                    + "' (" + k.ListTool + " shows its fittings: a cross rule / cross fitting must be set); nothing was changed.",
                    new JObject { ["kind"] = "FittingFailed", ["fittingKind"] = "cross", ["teeId"] = teeId });
            }
            result["kind"] = "cross";
            result["fitting"] = FittingJson(cross, "cross");
            result["replacedTeeId"] = teeId;
            if (transitions.Count > 0)
                result["replacedTransitionIds"] = new JArray(transitions.Select(x => (object)x.GetIdValue()).ToArray());
            return true;
        }

        /// <summary>The face connectors of an element, on one domain.</summary>
        public static List<Connector> SurfaceConnectors(Element e, Domain domain)
        {
            var list = new List<Connector>();
            var cm = Manager(e);
            if (cm == null) return list;
            foreach (Connector c in cm.Connectors)
            {
                try
                {
                    string type = c.ConnectorType.ToString();
                    if (c.Domain == domain && (type == "MainSurface" || type == "MasterSurface")) list.Add(c);
                }
                catch { }
            }
            return list;
        }

        /// <summary>
        /// Moves the run's open end nearest the element onto the first face its
        /// centerline meets, then tries each face connector; reports whether
        /// Revit actually connected it.
        /// </summary>
        private static void ConnectToSurface(Document doc, MepCurveKind k, MEPCurve src, Element target, JObject result)
        {
            long runId = src.Id.GetIdValue(), targetId = target.Id.GetIdValue();
            var end = EndConnectors(src, k.Domain).Where(c => !c.IsConnected)
                .OrderBy(c => DistanceToBox(target, c.Origin)).FirstOrDefault();
            if (end == null)
                throw new McpException(ErrInvalidOperation, k.Noun + " " + runId + " has no open end.",
                    new JObject { ["kind"] = "NoOpenConnector" });
            var back = OtherEnd(src, k.Domain, end).Origin;
            var dir = (end.Origin - back).Normalize();
            // The ray goes from the run's far end along the run, through the open end and on
            // toward the element.
            var hit = FirstFaceHit(target, back, dir);
            if (hit == null)
                throw new McpException(ErrInvalidOperation,
                    k.Noun + " " + runId + " does not point at " + targetId + " (" + AnnotationShared.Describe(doc, targetId) + "): its "
                    + k.Noun + " connections are "
                    + "faces, so the " + k.Noun + " must run straight at the face it should land on — its centerline, extended past its open end, "
                    + "never meets the element. Redraw the last segment so it heads into the face (e.g. straight down into the top of a panel).",
                    new JObject { ["kind"] = "SurfaceNotReached", ["elementId"] = targetId });
            var from = end.Origin;
            if (from.DistanceTo(hit) > PointTolFt)
            {
                MoveEnd(src, k.Domain, end, hit);
                result["movedEnd"] = new JObject { ["from"] = McpGeom.Point(from), ["to"] = McpGeom.Point(hit) };
                doc.Regenerate();
                end = EndNear(src, k.Domain, hit);
            }
            // Each face connector is tried in turn; success is confirmed by IsConnected after a
            // regenerate, since ConnectTo may leave it unjoined without throwing.
            foreach (var face in SurfaceConnectors(target, k.Domain))
            {
                try
                {
                    end.ConnectTo(face);
                    doc.Regenerate();
                    end = EndNear(src, k.Domain, hit);
                    if (end.IsConnected)
                    {
                        result["kind"] = "surface";
                        result["connected"] = true;
                        result["surfacePoint"] = McpGeom.Point(hit);
                        return;
                    }
                }
                catch { }
            }
            // With no face accepted, the end stays on the face unconnected and the result says so.
            result["kind"] = "landedOnFace";
            result["connected"] = false;
            result["surfacePoint"] = McpGeom.Point(hit);
            result["note"] = targetId + "'s conduit connections are face connectors, which Revit's API cannot join a " + k.Noun + " to. "
                + "The " + k.Noun + "'s end now sits on the face at the point above but is not connected (it will not move with the element). "
                + "To make Revit's own surface connection, in Revit drag the conduit end off the face and back on, or redraw the last segment "
                + "from the face. Wiring and circuits are unaffected.";
        }

        /// <summary>The nearest point ahead of <paramref name="from"/> along
        /// <paramref name="dir"/> where the ray meets a face of the element's
        /// solids; null when it meets none.</summary>
        private static XYZ FirstFaceHit(Element e, XYZ from, XYZ dir)
        {
            // The ray is 1000 ft long, so faces farther than that along it are never found.
            var ray = Line.CreateBound(from, from + dir * 1000.0);
            XYZ best = null;
            double bestT = double.MaxValue;
            var opts = new Autodesk.Revit.DB.Options { DetailLevel = ViewDetailLevel.Fine };
            foreach (var solid in Solids(e.get_Geometry(opts)))
                foreach (Face face in solid.Faces)
                {
                    if (face.Intersect(ray, out IntersectionResultArray hits) != SetComparisonResult.Overlap || hits == null) continue;
                    foreach (IntersectionResult h in hits)
                    {
                        double t = (h.XYZPoint - from).DotProduct(dir);
                        // Only hits strictly ahead of the start (more than 1e-6 ft) count; the
                        // nearest is kept.
                        if (t > 1e-6 && t < bestT) { bestT = t; best = h.XYZPoint; }
                    }
                }
            return best;
        }

        private static IEnumerable<Solid> Solids(GeometryElement g)
        {
            if (g == null) yield break;
            foreach (GeometryObject o in g)
            {
                // Empty or zero-volume solids are skipped; instance geometry is searched
                // recursively in its placed position.
                if (o is Solid s && s.Faces.Size > 0 && s.Volume > 1e-9) yield return s;
                else if (o is GeometryInstance gi)
                    foreach (var inner in Solids(gi.GetInstanceGeometry())) yield return inner;
            }
        }

        /// <summary>The distance from a point to an element's bounding box; 0 inside it or when it has none.</summary>
        private static double DistanceToBox(Element e, XYZ p)
        {
            var box = e.get_BoundingBox(null);
            if (box == null) return 0;
            double dx = Math.Max(0, Math.Max(box.Min.X - p.X, p.X - box.Max.X));
            double dy = Math.Max(0, Math.Max(box.Min.Y - p.Y, p.Y - box.Max.Y));
            double dz = Math.Max(0, Math.Max(box.Min.Z - p.Z, p.Z - box.Max.Z));
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Resizes runs WITHOUT losing the fittings between them: the fittings
        /// the resized runs pass through are read first — each one's kind and
        /// the runs it joins — then deleted, the runs resized, and the fittings
        /// re-made with the kind's own call. Fittings with no resized run through
        /// them are untouched; <see cref="RefitFittings"/> is the tool for those.
        /// Returns what was re-made.
        /// </summary>
        public static JArray ResizeKeepingFittings(Document doc, MepCurveKind k, List<MEPCurve> curves,
            Action<MEPCurve> resize)
        {
            var resized = new HashSet<ElementId>(curves.Select(c => c.Id));
            var refits = new List<Refit>();
            foreach (var f in FittingsAround(curves, k))
            {
                // Refit.Plan decides with the resized set as members, so a tee or cross is re-made
                // only when both of its mains are being resized.
                var r = Refit.Plan(f, k, resized, out _);
                if (r != null) refits.Add(r);
            }
            // A transition that another refit looks through is deleted by that refit, so its own
            // refit is dropped; otherwise it would be deleted twice.
            refits = WithoutAbsorbed(refits);
            // Every fitting is deleted before any run is resized, so Revit never has to stretch an
            // old fitting to a new size.
            foreach (var r in refits) r.Delete(doc);
            foreach (var m in curves) resize(m);
            doc.Regenerate();
            // Fittings are placed only after a regenerate, so connector positions and sizes
            // reflect the resize.
            return PlaceAll(doc, refits);
        }

        /// <summary>
        /// Re-makes the named fittings at the sizes their runs carry. A named
        /// run stands for the fittings at its ends. A fitting that cannot be
        /// re-made, or already matches its runs, is left untouched and reported
        /// by id with the reason; everything is decided before the first
        /// element is deleted.
        /// </summary>
        public static JObject RefitFittings(Document doc, List<Element> elements)
        {
            var skipped = new JArray();
            var planned = new List<(FamilyInstance f, MepCurveKind k)>();
            var seen = new HashSet<ElementId>();
            foreach (var e in elements)
            {
                if (e is MEPCurve m)
                {
                    var kind = KindOfCurve(m);
                    if (kind == null)
                    {
                        skipped.Add(new JObject { ["elementId"] = e.Id.GetIdValue(),
                            ["reason"] = e.Category?.Name + " is not a kind of run this product draws." });
                        continue;
                    }
                    foreach (var f in FittingsAround(new List<MEPCurve> { m }, kind))
                        if (seen.Add(f.Id)) planned.Add((f, kind));
                }
                else if (e is FamilyInstance f && PartTypeOf(f) != null)
                {
                    var kind = KindOfFitting(f);
                    if (kind == null)
                    {
                        skipped.Add(new JObject { ["elementId"] = e.Id.GetIdValue(),
                            ["reason"] = "it is not joined to a pipe, duct, conduit or cable tray this product draws." });
                        continue;
                    }
                    if (seen.Add(f.Id)) planned.Add((f, kind));
                }
                else
                    skipped.Add(new JObject { ["elementId"] = e.Id.GetIdValue(), ["reason"] = "not a fitting or a run (" + e.Category?.Name + ")." });
            }
            var refits = new List<Refit>();
            var refused = new List<(FamilyInstance f, string why)>();
            foreach (var (f, kind) in planned)
            {
                // Plan with null members: in refit mode a fitting is re-made only when it is out
                // of step with its runs.
                var r = Refit.Plan(f, kind, null, out var why);
                if (r != null) refits.Add(r);
                else refused.Add((f, why));
            }
            // Absorbed ids are collected before WithoutAbsorbed, so a transition that another
            // refit removes is not also reported as skipped.
            var absorbed = new HashSet<ElementId>(refits.SelectMany(r => r.Absorbed));
            refits = WithoutAbsorbed(refits);
            foreach (var (f, why) in refused)
                if (!absorbed.Contains(f.Id))
                    skipped.Add(new JObject { ["elementId"] = f.Id.GetIdValue(), ["familyName"] = f.Symbol?.FamilyName, ["reason"] = why });
            // All deletions happen before any placement, so nothing is deleted once a new fitting
            // exists; every skip reason is already decided here.
            foreach (var r in refits) r.Delete(doc);
            doc.Regenerate();
            var placed = PlaceAll(doc, refits);
            return new JObject { ["refittedCount"] = placed.Count, ["refitted"] = placed, ["skipped"] = skipped };
        }

        /// <summary>The kind of a run, for what the batch tools accept.</summary>
        public static MepCurveKind KindOfCurve(MEPCurve m)
        {
            if (m is Conduit) return ConduitShared.Kind;
            if (m is CableTray) return CableTrayShared.Kind;
            return null;
        }

        /// <summary>
        /// The kind of a fitting, read off the first run of a known kind joined
        /// to it — directly, or through a transition fitting.
        /// </summary>
        public static MepCurveKind KindOfFitting(FamilyInstance f)
        {
            var cm = Manager(f);
            if (cm == null) return null;
            foreach (Connector c in cm.Connectors)
                foreach (var p in Partners(c))
                {
                    if (p.Owner is MEPCurve m1 && KindOfCurve(m1) is MepCurveKind k1) return k1;
                    // run → transition → fitting: read the run through the transition
                    if (p.Owner is FamilyInstance f1 && IsTransitionPart(PartTypeOf(f1)))
                        foreach (Connector c2 in Manager(f1)?.Connectors ?? new ConnectorSet())
                            foreach (var p2 in Partners(c2))
                                if (p2.Owner is MEPCurve m2 && KindOfCurve(m2) is MepCurveKind k2) return k2;
                }
            return null;
        }

        private static List<FamilyInstance> FittingsAround(List<MEPCurve> curves, MepCurveKind k)
        {
            var all = new List<FamilyInstance>();
            var seen = new HashSet<ElementId>();
            foreach (var m in curves)
                foreach (var c in EndConnectors(m, k.Domain))
                    foreach (var p in Partners(c))
                    {
                        // A fitting reached by two runs is listed once.
                        if (!(p.Owner is FamilyInstance f) || !seen.Add(f.Id)) continue;
                        all.Add(f);
                        // Through a transition, the fitting beyond it is
                        // collected too.
                        if (!IsTransitionPart(PartTypeOf(f))) continue;
                        foreach (Connector c2 in EndConnectors(f, k.Domain))
                            foreach (var p2 in Partners(c2))
                                if (p2.Owner is FamilyInstance f2 && seen.Add(f2.Id))
                                    all.Add(f2);
                    }
            return all;
        }

        /// <summary>
        /// Drops the refits of fittings that another refit already removes
        /// with it.
        /// </summary>
        private static List<Refit> WithoutAbsorbed(List<Refit> refits)
        {
            var absorbed = new HashSet<ElementId>(refits.SelectMany(r => r.Absorbed));
            return refits.Where(r => !absorbed.Contains(r.OldId)).ToList();
        }

        /// <summary>Measures every refit, then places each and reports the old
        /// and new fitting.</summary>
        private static JArray PlaceAll(Document doc, List<Refit> refits)
        {
            // All refits are prepared (run ends moved to their meeting points) and regenerated
            // once before any fitting is placed, so one placement cannot shift the geometry
            // another refit measured.
            foreach (var r in refits) r.Prepare();
            doc.Regenerate();
            var placed = new JArray();
            foreach (var r in refits)
            {
                var f = r.Place(doc);
                var o = new JObject
                {
                    ["oldFittingId"] = r.OldId.GetIdValue(),
                    ["newFittingId"] = f.Id.GetIdValue(),
                    ["kind"] = r.PlacedKind
                };
                // wasKind appears only when Prepare changed the kind, for example when a union's
                // legs now differ so it became a transition.
                if (r.PlacedKind != r.Kind) o["wasKind"] = r.Kind;
                if (r.Absorbed.Count > 0)
                    o["removedTransitionIds"] = new JArray(r.Absorbed.Select(x => (object)x.GetIdValue()).ToArray());
                try
                {
                    o["familyName"] = f.Symbol?.FamilyName;
                    o["typeName"] = f.Symbol?.Name;
                }
                catch { }
                placed.Add(o);
            }
            doc.Regenerate();
            return placed;
        }

        /// <summary>
        /// The numeric part types here must match the "transition" cases in RefitKind, or a
        /// transition looked through when collecting fittings would not be re-made as one.
        /// </summary>
        private static bool IsTransitionPart(PartType? p) =>
            p == PartType.Transition || p == (PartType)39 || p == (PartType)47;

        /// <summary>
        /// The kind a fitting is re-made as, read from its part type; null for
        /// part types that are not re-made.
        /// </summary>
        private static string RefitKind(PartType? part)
        {
            // Several numeric part types map to each kind so fittings with part-type variants are
            // still re-made with the same kind's call; anything unlisted gives null and the
            // fitting is reported as not re-made.
            switch (part)
            {
                case PartType.Elbow: case (PartType)34: case (PartType)35: case (PartType)36:
                case (PartType)43: case (PartType)44: return "elbow";
                case PartType.Union: case (PartType)40:
                case (PartType)48: case (PartType)60: return "union";
                case PartType.Transition: case (PartType)39:
                case (PartType)47: return "transition";
                case PartType.Tee: case (PartType)30:
                case (PartType)38: case (PartType)46: return "tee";
                case PartType.Cross: case (PartType)31:
                case (PartType)37: case (PartType)45: return "cross";
                default: return null;
            }
        }

        /// <summary>Connector sizes agree within 0.01 in; round to round,
        /// rectangle to rectangle.</summary>
        private static bool SameConnectorSize(Connector a, Connector b)
        {
            try
            {
                if (a.Shape != b.Shape) return false;
                if (a.Shape == ConnectorProfileType.Round)
                    return Math.Abs(a.Radius - b.Radius) < 0.01 / InchesPerFoot;
                return Math.Abs(a.Width - b.Width) < 0.01 / InchesPerFoot
                    && Math.Abs(a.Height - b.Height) < 0.01 / InchesPerFoot;
            }
            catch { return false; }
        }

        private static bool SameLegSize(MepCurveKind k, (MEPCurve c, XYZ e, bool m) a, (MEPCurve c, XYZ e, bool m) b)
            => SameConnectorSize(EndNear(a.c, k.Domain, a.e), EndNear(b.c, k.Domain, b.e));

        private static bool Collinear(Line a, Line b)
            => Math.Abs(Math.Abs(a.Direction.DotProduct(b.Direction)) - 1.0) < 0.0001;

        /// <summary>Two lengths in internal feet that agree within 1e-6.</summary>
        internal static bool SameLength(double a, double b) => Math.Abs(a - b) < 1e-6;

        /// <summary>
        /// Splits a run at a point by shortening it to the point and drawing a
        /// new run from there to its old far end; the far end's connections move
        /// to the new run, which is returned.
        /// </summary>
        public static MEPCurve BreakByRedraw(Document doc, MepCurveKind k, MEPCurve m, XYZ at,
            Func<XYZ, XYZ, ElementId, MEPCurve> create)
        {
            var line = CurveOf(m);
            var farEnd = line.GetEndPoint(1);
            var end = EndNear(m, k.Domain, farEnd);
            var partners = Partners(end);
            // The far end's links are released and remembered first; after the run is shortened
            // they are joined again to the new piece's far end.
            foreach (var p in partners) end.DisconnectFrom(p);
            MoveEnd(m, k.Domain, end, at);
            // Without a reference level, the new piece takes the level at the split point's
            // height.
            var levelId = m.ReferenceLevel?.Id ?? ResolveLevel(doc, null, null, at.Z).Id;
            var piece = create(at, farEnd, levelId);
            doc.Regenerate();
            var pieceEnd = EndNear(piece, k.Domain, farEnd);
            foreach (var p in partners) pieceEnd.ConnectTo(p);
            return piece;
        }

        /// <summary>
        /// The point on a run where it is to be split: at a distance from its
        /// start, or the projection of a world point. Refuses a point within
        /// 0.1 ft of either end.
        /// </summary>
        public static XYZ SplitPoint(MEPCurve m, MepCurveKind k, XYZ point, double? dist, string atEndReason = "nothing to split")
        {
            var line = CurveOf(m);
            XYZ at;
            if (dist.HasValue)
            {
                if (dist.Value <= 0 || dist.Value >= line.Length)
                    throw new McpException(ErrInvalidParams,
                        "distanceFromStart must be between 0 and the " + k.Noun + "'s length (" + LenText(line.Length) + ").");
                // Evaluate with normalized=true takes a 0–1 fraction, so the distance is divided
                // by the length.
                at = line.Evaluate(dist.Value / line.Length, true);
            }
            else at = line.Project(point).XYZPoint;
            double fromStart = at.DistanceTo(line.GetEndPoint(0));
            // A split within 0.1 ft of either end is refused, even when distanceFromStart is
            // strictly between 0 and the length.
            if (fromStart < 0.1 || line.Length - fromStart < 0.1)
                throw new McpException(ErrInvalidParams,
                    "The point is at (or within " + LenText(0.1) + " of) an end of the " + k.Noun + "; " + atEndReason + ".",
                    new JObject { ["kind"] = "SplitAtEnd" });
            return at;
        }

        /// <summary>The connect tool shared by the run kinds: joins run
        /// <c>elementId</c> to element <c>targetId</c> (see <see cref="Connect"/>).</summary>
        public static Task<JToken> ConnectRunAsync<T>(JObject args, MepCurveKind k,
            Action<Document, MEPCurve, JObject> finish = null) where T : MEPCurve
        {
            if (args == null) throw new McpException(ErrInvalidParams, "request is required.");
            var runIdArg = args.Value<long?>("elementId");
            if (!runIdArg.HasValue) throw new McpException(ErrInvalidParams, "elementId is required.");
            long runId = runIdArg.Value;
            var targetIdArg = args.Value<long?>("targetId");
            if (!targetIdArg.HasValue) throw new McpException(ErrInvalidParams, "targetId is required.");
            long targetId = targetIdArg.Value;
            if (runId == targetId) throw new McpException(ErrInvalidParams, "elementId and targetId are the same element.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var run = RequireCurve<T>(doc, runId, "elementId", k);
                var target = RequireElement(doc, targetId, "targetId");
                return McpWriteScope.Write(uiapp, doc, "Connect " + k.Noun + "s", () =>
                {
                    var result = new JObject { ["elementId"] = runId, ["targetId"] = targetId };
                    Connect(doc, k, run, target, result);
                    doc.Regenerate();
                    result["run"] = k.Json(run);
                    finish?.Invoke(doc, run, result);
                    return result;
                });
            });
        }

        /// <summary>The split tool shared by the run kinds: splits run
        /// <c>elementId</c> at a point or distance, optionally joining the two
        /// pieces with a union.</summary>
        public static Task<JToken> SplitRunAsync<T>(JObject args, MepCurveKind k) where T : MEPCurve
        {
            if (args == null) throw new McpException(ErrInvalidParams, "request is required.");
            var runIdArg = args.Value<long?>("elementId");
            if (!runIdArg.HasValue) throw new McpException(ErrInvalidParams, "elementId is required.");
            long runId = runIdArg.Value;
            var pointObj = args["point"] as JObject;
            var point = pointObj != null ? ArgParse.ReadPoint(pointObj, "point", true) : null;
            var dist = ArgParse.ReadNamedLength(args, "distanceFromStart");
            // Exactly one of point and distanceFromStart: both given or neither given is an error.
            if ((point == null) == !dist.HasValue)
                throw new McpException(ErrInvalidParams,
                    "Pass exactly one of point {x,y,z} or distanceFromStart (distanceFromStartFeet / distanceFromStartMeters).");
            string connectWith = (args.Value<string>("connectWith") ?? "none").Trim().ToLowerInvariant();
            if (connectWith != "none" && connectWith != "union")
                throw new McpException(ErrInvalidParams, "connectWith must be 'none' (default) or 'union'.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var run = RequireCurve<T>(doc, runId, "elementId", k);
                var at = SplitPoint(run, k, point, dist);
                return McpWriteScope.Write(uiapp, doc, "Split " + k.Noun, () =>
                {
                    var newRun = (T)k.Break(doc, run, at);
                    doc.Regenerate();
                    var result = new JObject
                    {
                        ["elementId"] = runId,
                        ["newElementId"] = newRun.Id.GetIdValue(),
                        ["splitPoint"] = McpGeom.Point(at),
                        ["runs"] = new JArray(k.Json(run), k.Json(newRun))
                    };
                    if (connectWith == "union")
                    {
                        var (kind, fitting) = Join(doc, k, EndNear(run, k.Domain, at), EndNear(newRun, k.Domain, at));
                        if (fitting != null) result["fitting"] = FittingJson(fitting, kind);
                    }
                    return result;
                });
            });
        }

        private static string SetTool(MepCurveKind k) => "set_" + (k.Key == "cableTray" ? "cable_trays" : k.Noun + "s");

        /// <summary>
        /// The two legs of a tee or cross whose runs are collinear — its mains.
        /// With <paramref name="preferMembers"/>, a pair whose runs are both
        /// members is taken first. Null when no pair is collinear.
        /// </summary>
        private static List<int> MainPair(MepCurveKind k, List<(MEPCurve c, XYZ e, bool m)> ends, bool preferMembers)
        {
            var pairs = new List<List<int>>();
            for (int i = 0; i < ends.Count; i++)
                for (int j = i + 1; j < ends.Count; j++)
                    if (Collinear(CurveOf(ends[i].c), CurveOf(ends[j].c)))
                        pairs.Add(new List<int> { i, j });
            if (pairs.Count == 0) return null;
            if (preferMembers)
            {
                foreach (var p in pairs)
                    if (p.All(i => ends[i].m)) return p;
            }
            // With no all-member pair, the first collinear pair in index order is taken as the
            // mains.
            return pairs[0];
        }

        /// <summary>Joins a run's end to a given connector and records the
        /// connection and any fitting made.</summary>
        private static void EndAtConnector(Document doc, MepCurveKind k, Connector target, MEPCurve m, XYZ at, string which,
            JArray fittings, JArray connections)
        {
            var (kind, fitting) = Join(doc, k, EndNear(m, k.Domain, at), target);
            var c = new JObject { ["end"] = which, ["elementId"] = target.Owner.Id.GetIdValue(), ["kind"] = kind };
            if (fitting != null)
            {
                c["fittingId"] = fitting.Id.GetIdValue();
                fittings.Add(FittingJson(fitting, kind));
            }
            if (kind == "direct" && SizeMismatch(k, target, m) is string note)
                c["sizeNote"] = note;
            connections.Add(c);
        }

        /// <summary>False, or — when <paramref name="refuse"/> is set — the error
        /// saying why the tee cannot become a cross.</summary>
        private static bool CrossRefusal(bool refuse, long teeId, string why, string kind)
        {
            if (!refuse) return false;
            throw new McpException(ErrInvalidOperation, "Cannot make tee " + teeId + " a cross: " + why,
                new JObject { ["kind"] = kind, ["teeId"] = teeId });
        }

        /// <summary>One fitting to re-make, remembered as its kind and the runs
        /// it joins rather than as the fitting itself.</summary>
        private sealed class Refit
        {
            public ElementId OldId;
            public string Kind, PlacedKind;
            public MepCurveKind K;
            public List<(MEPCurve c, XYZ e, bool m)> Ends;     // each joined run, with the point it meets the fitting
            public double? BendRadius;
            /// <summary>Transition fittings looked through to reach a run —
            /// removed with the fitting.</summary>
            public List<ElementId> Absorbed = new List<ElementId>();
            private List<int> _mains;
            private XYZ _meet;

            public static Refit Plan(FamilyInstance f, MepCurveKind k, HashSet<ElementId> members, out string why)
            {
                why = null;
                string kind = RefitKind(PartTypeOf(f));
                if (kind == null)
                {
                    why = "only elbows, couplings, transitions, tees and crosses are re-made (this is a "
                        + (PartTypeOf(f)?.ToString() ?? "fitting with no part type") + ").";
                    return null;
                }
                var ends = new List<(MEPCurve c, XYZ e, bool m)>();
                var absorbed = new List<ElementId>();
                bool differ = false;
                foreach (var c in EndConnectors(f, k.Domain))
                {
                    var ps = Partners(c);
                    if (ps.Count == 0)
                    { why = "its port at " + Xyz(c.Origin) + " is open — connect it first."; return null; }
                    if (ps.Count != 1)
                    { why = "a port is joined to more than one element."; return null; }
                    var p = ps[0];
                    // A transition between the port and a run collinear with
                    // the port is looked through; it goes with the fitting.
                    if (!(kind == "transition")
                        && p.Owner is FamilyInstance fp && IsTransitionPart(PartTypeOf(fp)))
                    {
                        var outer = EndConnectors(fp, k.Domain).FirstOrDefault(c2 => c2.Origin.DistanceTo(p.Origin) > 1e-6);
                        var up = outer == null ? null : Partners(outer).FirstOrDefault();
                        // A transition is looked through only when the run beyond it lies along
                        // the port's own axis and is of the same curve class as the fitting's
                        // runs; otherwise it stays a separate fitting.
                        if (up != null && up.Owner is MEPCurve m && m.GetType() == FirstCurveType(f, k) && Collinear(CurveOf(m), LegLine(c)))
                        {
                            absorbed.Add(fp.Id);
                            // An absorbed transition means the sizes differed, so the fitting
                            // counts as out of step and is re-made.
                            differ = true; p = up;
                        }
                    }
                    if (!(p.Owner is MEPCurve pm))
                    { why = "its port at " + Xyz(c.Origin) + " is joined to " + p.Owner.Category?.Name + " " + p.Owner.Id.GetIdValue() + ", not a " + k.Noun + "."; return null; }
                    if (KindOfCurve(pm) != k)
                    { why = "a port is joined to a " + pm.GetType().Name + ", not a " + k.Noun + "."; return null; }
                    if (IsPlaceholder(k, pm))
                    { why = "it joins placeholders."; return null; }
                    ends.Add((pm, p.Origin, members == null || members.Contains(pm.Id)));
                    if (!SameConnectorSize(c, p)) differ = true;
                }
                // A tee must have exactly 3 joined legs, a cross 4, and elbows, unions and
                // transitions 2.
                int need = kind == "tee" ? 3 : kind == "cross" ? 4 : 2;
                if (ends.Count != need)
                { why = "it has " + ends.Count + " " + k.Noun + " ports, not " + need + "."; return null; }
                var r = new Refit { OldId = f.Id, Kind = kind, K = k, Ends = ends, Absorbed = absorbed };
                if (kind == "tee" || kind == "cross")
                {
                    r._mains = MainPair(k, ends, members != null);
                    if (r._mains == null)
                    { why = "its legs are not two straight mains" + (kind == "cross" ? " and two branches." : " and a branch."); return null; }
                }
                // A resize re-makes only a fitting whose runs (a tee's or
                // cross's mains) were all resized. A refit re-makes only a
                // fitting out of step with its runs, and refuses one whose
                // straight-through runs differ in size.
                if (members != null)
                {
                    bool member = (kind == "tee" || kind == "cross")
                        ? r._mains.All(i => ends[i].m) : ends.All(e => e.m);
                    if (!member) return null;
                }
                else
                {
                    // Even when every port matches its run, a transition between equal runs or a
                    // union between unequal runs is still the wrong kind and gets re-made.
                    bool compare = (kind == "transition" && SameLegSize(k, ends[0], ends[1]))
                        || (kind == "union" && !SameLegSize(k, ends[0], ends[1]));
                    if (!differ && !compare)
                    { why = "it already matches its " + k.Noun + "s."; return null; }
                    // A fitting that carries a run straight through (an elbow's two legs, a tee's
                    // or cross's mains) must join equal sizes, or the re-made fitting could not
                    // keep them.
                    if ((kind == "elbow" || kind == "tee" || kind == "cross")
                        && !SameLegSize(k, ends[kind == "elbow" ? 0 : r._mains[0]], ends[kind == "elbow" ? 1 : r._mains[1]]))
                    { why = "the " + k.Noun + "s it carries the run through are different sizes; make them one "
                            + "size with " + SetTool(k) + " (which re-makes this fitting too), or leave the transition."; return null; }
                }
                r.PlacedKind = kind;
                try
                {
                    var bend = f.LookupParameter("Bend Radius");
                    if (kind == "elbow" && bend != null && !bend.IsReadOnly && bend.StorageType == StorageType.Double)
                        r.BendRadius = bend.AsDouble();
                }
                catch { }
                return r;
            }

            private static Type FirstCurveType(FamilyInstance f, MepCurveKind k)
            {
                foreach (var c in EndConnectors(f, k.Domain))
                    foreach (var p in Partners(c))
                    {
                        if (p.Owner is MEPCurve m) return m.GetType();
                        // a fitting between this fitting and the run: read the
                        // run beyond it
                        if (p.Owner is FamilyInstance f1)
                            foreach (Connector c2 in EndConnectors(f1, k.Domain))
                                foreach (var p2 in Partners(c2))
                                    if (p2.Owner is MEPCurve m2) return m2.GetType();
                    }
                return null;
            }

            /// <summary>The leg as a line pointing out of the port — a leg
            /// collinear with it continues the fitting's own straight line.</summary>
            private static Line LegLine(Connector fc) => Line.CreateUnbound(fc.Origin, fc.CoordinateSystem.BasisZ);

            public void Delete(Document doc)
            {
                doc.Delete(OldId);
                foreach (var id in Absorbed)
                    if (doc.GetElement(id) != null) doc.Delete(id);
            }

            /// <summary>Decides the fitting that will be made and where it must
            /// go — both from the runs as they are after the resize — and moves
            /// the runs' ends to that point.</summary>
            public void Prepare()
            {
                // A union or transition is chosen again from the resized legs: equal sizes give a
                // union, unequal give a transition.
                if (Kind == "union" || Kind == "transition")
                    PlacedKind = SameLegSize(K, Ends[0], Ends[1]) ? "union" : "transition";
                if (_mains != null)
                {
                    // a tee or cross is made where the branch's end projects
                    // onto the mains' centreline
                    var a0 = CurveOf(Ends[_mains[0]].c);
                    // The branch of a tee is the one end that is not a main; for a cross First
                    // takes the first of its two branches, which is enough to fix the centre.
                    int bi = Enumerable.Range(0, Ends.Count).First(i => !_mains.Contains(i));
                    _meet = Line.CreateUnbound(a0.GetEndPoint(0), a0.Direction)
                        .Project(Ends[bi].e).XYZPoint;
                }
                else if (PlacedKind == "elbow")
                    _meet = Intersection(CurveOf(Ends[0].c), CurveOf(Ends[1].c));
                else
                    // a union or transition is made midway between the two
                    // ends it joins
                    _meet = (Ends[0].e + Ends[1].e) / 2.0;
                foreach (var (c, e, _) in Ends)
                {
                    var c1 = EndNear(c, K.Domain, e);
                    // The run's end is moved to the meeting point only when it lies more than 1e-6
                    // ft away, to skip needless edits.
                    if (c1.Origin.DistanceTo(_meet) > 1e-6) c1.Origin = _meet;
                }
            }

            public FamilyInstance Place(Document doc)
            {
                FamilyInstance fitting;
                try
                {
                    var con = Ends.Select(e => EndNear(e.c, K.Domain, _meet)).ToList();
                    if (PlacedKind == "tee" || PlacedKind == "cross")
                    {
                        var side = Enumerable.Range(0, Ends.Count).Where(i => !_mains.Contains(i)).ToList();
                        fitting = PlacedKind == "tee"
                            ? doc.Create.NewTeeFitting(con[_mains[0]], con[_mains[1]], con[side[0]])
                            : doc.Create.NewCrossFitting(con[_mains[0]], con[_mains[1]], con[side[0]], con[side[1]]);
                    }
                    else
                        fitting = PlacedKind == "elbow" ? doc.Create.NewElbowFitting(con[0], con[1])
                            : PlacedKind == "transition" ? doc.Create.NewTransitionFitting(con[0], con[1])
                            : doc.Create.NewUnionFitting(con[0], con[1]);
                    // The recorded bend radius is set again only on elbows where the parameter was
                    // writable; if the new family lacks it, the lookup returns null and nothing is
                    // set.
                    if (BendRadius.HasValue) fitting.LookupParameter("Bend Radius")?.Set(BendRadius.Value);
                }
                catch (McpException) { throw; }
                catch (Exception ex)
                {
                    throw new McpException(ErrRevitFailed,
                        "After the resize, Revit could not place the " + PlacedKind + " again (replacing fitting " + OldId.GetIdValue() + "): " + ex.Message + " "
                        + "Nothing was changed (rolled back). The fitting comes from the " + K.Noun + " type — " + K.ListTool + " shows its fittings; "
                        + "it may have none at the new size.",
                        new JObject { ["kind"] = "FittingFailed", ["fittingKind"] = PlacedKind, ["fittingId"] = OldId.GetIdValue() });
                }
                return fitting;
            }

            /// <summary>The point midway between the closest points of two runs'
            /// lines; for parallel lines, midway between their facing ends.</summary>
            private static XYZ Intersection(Line a, Line b)
            {
                var p1 = a.GetEndPoint(0); var d1 = a.Direction;
                var p2 = b.GetEndPoint(0); var d2 = b.Direction;
                var w = p1 - p2;
                double aa = d1.DotProduct(d1), bb = d1.DotProduct(d2), cc = d2.DotProduct(d2);
                double dd = d1.DotProduct(w), ee = d2.DotProduct(w);
                double denom = aa * cc - bb * bb;
                // For parallel lines the denominator is zero (for unit directions, 1 - cos²θ), so
                // the midpoint of a's end and b's start is used instead.
                if (Math.Abs(denom) < 1e-12) return (a.GetEndPoint(1) + b.GetEndPoint(0)) / 2;
                double s = (bb * ee - cc * dd) / denom;
                double t = (aa * ee - bb * dd) / denom;
                // Closest-points formula: with s and t, the points p1+s·d1 and p2+t·d2 are
                // nearest; the fitting goes at their midpoint. Crossing lines give the same point
                // twice.
                return (p1 + d1 * s + (p2 + d2 * t)) / 2;
            }
        }

        /// <summary>The routing preference rule groups listed as fittings, with
        /// the key each is reported under.</summary>
        private static readonly (RoutingPreferenceRuleGroupType g, string key)[] FittingGroups =
        {
            (RoutingPreferenceRuleGroupType.Elbows, "elbows"),
            (RoutingPreferenceRuleGroupType.Junctions, "junctions"),
            (RoutingPreferenceRuleGroupType.Crosses, "crosses"),
            (RoutingPreferenceRuleGroupType.Transitions, "transitions"),
            (RoutingPreferenceRuleGroupType.Unions, "unions"),
            (RoutingPreferenceRuleGroupType.Caps, "caps"),
        };

        /// <summary>Adds the fitting rules of a run type's routing preferences,
        /// one "family: type" list per group.</summary>
        public static void AddRoutingFittings(Document doc, RoutingPreferenceManager rpm, JObject fittings)
        {
            foreach (var (g, key) in FittingGroups)
            {
                int n = rpm.GetNumberOfRules(g);
                var list = new JArray();
                for (int i = 0; i < n; i++)
                    if (doc.GetElement(rpm.GetRule(g, i).MEPPartId) is FamilySymbol s)
                        list.Add(s.FamilyName + ": " + s.Name);
                fittings[key] = list;
            }
        }
    }
}
