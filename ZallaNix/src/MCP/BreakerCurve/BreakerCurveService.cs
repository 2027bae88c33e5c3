/*
 * Reads and writes the breaker-curve choice (catalog leaf plus adjustment settings) of panel main
 * and feeder breakers and of device breakers, reporting each as a JSON row. Describe expands a
 * request into targets, resolves each one to its trip, voltage and poles, and reports the stored
 * leaf. When asked for edit detail, it also opens the catalog and lists the leaves that fit.
 * SetMany resolves each edit, builds a selection from the catalog (find the leaf, read its
 * settings, then pick or default each value), and writes or clears it on the element's record.
 * Each edit runs in its own transaction inside one group that is rolled back whole on a halting
 * failure. The catalog model and its curve exist only inside WithCatalog, so every leaf lookup and
 * selection is built inside its callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Electrical;
using ZallaNix.MCP.CoordinationGraph;
using ZallaNix.MCP.Tools;
using ZallaNix.Utilities.Extensions;
using Model = ZallaNix.UIForm.SelectBreakerCurveModel;

namespace ZallaNix.MCP.BreakerCurve
{
    /// <summary>
    /// Reads and sets the breaker curve of a panel's main / feeder breaker or of a device's own
    /// breaker: the leaf chosen from the breaker catalog and its adjustment settings (long-time
    /// delay, short-time pickup and delay, I²t, instantaneous pickup). The catalog is the one the
    /// breaker curve dialog offers for the breaker's trip, voltage and poles.
    /// </summary>
    internal static class BreakerCurveService
    {
        /// <summary>
        /// Input to Describe: panels are named with an optional position, devices with their
        /// instance ids. Edit adds a catalog per row, which LeafId and Search filter. LeafId also
        /// adds each leaf's settings, and MaxResults caps the catalog rows.
        /// </summary>
        internal sealed class DescribeRequest
        {
            public readonly List<long> PanelIds = new List<long>(), InstanceIds = new List<long>();
            /// <summary>
            /// When null, each panel gets one row per position that
            /// CoordinationGraphService.PanelPositions reports.
            /// </summary>
            public BreakerCurvePosition? Position;
            public bool Edit;
            public int? LeafId;
            public string Search;
            public int MaxResults = 50;
        }

        /// <summary>
        /// One item of SetMany. Breaker holds "leaf" plus any SettingKeys. When Clear is set,
        /// Breaker is not read and the stored curve is cleared.
        /// </summary>
        internal sealed class Edit
        {
            public long Id;
            public bool IsPanel;
            public BreakerCurvePosition Position;
            public JObject Breaker;
            public bool Clear;
        }

        // One adjustment of a leaf: a pick list, a numeric range, or nothing to adjust.
        private sealed class Setting
        {
            /// <summary>
            /// A non-null Options list takes precedence over Range, both in ToJson and in Pick.
            /// </summary>
            public List<Model.BaseClass> Options;
            public bool Range;
            public double Min, Max, Step;

            /// <summary>
            /// For example, a range of 2 to 10 by 0.5 becomes {type:"range", min:2, max:10,
            /// increment:0.5}; a list shows only its display values.
            /// </summary>
            public JObject ToJson() => Options != null
                ? new JObject { ["type"] = "list", ["options"] = new JArray(Options.Select(o => o.DisplayValue)) }
                : Range ? new JObject { ["type"] = "range", ["min"] = Min, ["max"] = Max, ["increment"] = Step }
                : new JObject { ["type"] = "none" };
        }

        /// <summary>
        /// The only keys besides "leaf" that Selection accepts in a breaker object; any other key
        /// is refused as UnknownField.
        /// </summary>
        private static readonly string[] SettingKeys = { "ltDelay", "stPickup", "stDelay", "i2t", "instPickup" };

        /// <summary>
        /// Lowercases the enum name, e.g. Feeder2 gives "feeder2" and Device gives "device".
        /// </summary>
        public static string PositionName(BreakerCurvePosition p) => p.ToString().ToLowerInvariant();

        /// <summary>
        /// Accepts only the three panel positions, trimmed and case-insensitive, with null read as
        /// empty. "device" is refused because device breakers are named by instanceId. where
        /// prefixes the message.
        /// </summary>
        public static BreakerCurvePosition ParsePosition(string text, string where)
        {
            switch ((text ?? "").Trim().ToLowerInvariant())
            {
                case "main": return BreakerCurvePosition.Main;
                case "feeder1": return BreakerCurvePosition.Feeder1;
                case "feeder2": return BreakerCurvePosition.Feeder2;
                default:
                    throw new McpException(McpErrorCodes.InvalidParams,
                        where + "position '" + text + "' is not one of: main, feeder1, feeder2.",
                        new JObject { ["kind"] = "BadValue", ["field"] = "position" });
            }
        }

        // ---- the breaker an element has ------------------------------------------------

        // One breaker of one element, with the rating that picks its catalog.
        private sealed class Target
        {
            public FamilyInstance Fi;
            public bool IsPanel;
            public BreakerCurvePosition Position;
            public DMElementInfo Info;
            /// <summary>
            /// Trip, Voltage and Poles are the rating that WithCatalog passes to the catalog model.
            /// </summary>
            public int Trip, Voltage, Poles;

            public bool IsFeeder => Position == BreakerCurvePosition.Feeder1 || Position == BreakerCurvePosition.Feeder2;
            /// <summary>
            /// 2 only for Feeder2; Main and Device also give 1, which callers pass alongside
            /// IsFeeder false.
            /// </summary>
            public int FeederNum => Position == BreakerCurvePosition.Feeder2 ? 2 : 1;
            /// <summary>
            /// Selects which stored fields (ixBreakerLeaf, iIxT and the rest, plus this suffix)
            /// belong to this position.
            /// </summary>
            public string Suffix => BreakerCurveSelection.Suffix(Position);

            /// <summary>
            /// The id key names the kind of element, and only panels carry a position. The name is
            /// read through StrOrNull, so a failing getter yields null instead of an error.
            /// </summary>
            public JObject Header()
            {
                var o = new JObject { [IsPanel ? "panelId" : "instanceId"] = Fi.Id.GetIdValue(), ["name"] = McpJson.StrOrNull(() => Fi.Name) };
                if (IsPanel) o["position"] = PositionName(Position);
                o["tripAmps"] = Trip; o["voltage"] = Voltage; o["poles"] = Poles;
                return o;
            }
        }

        /// <summary>
        /// Checks in order that the id is a family instance, that being a panel matches isPanel,
        /// and for panels that the position exists. Only then does it read the record, voltage and
        /// trip. where prefixes every message, e.g. "edits[2]: ".
        /// </summary>
        private static Target Resolve(Document doc, long id, bool isPanel, BreakerCurvePosition position, string where)
        {
            var fi = doc.GetElement(id.MakeElementId()) as FamilyInstance
                ?? throw new McpException(McpErrorCodes.NotFound, where + (isPanel ? "panelId " : "instanceId ") + id + " is not a family instance in this document.",
                    new JObject { ["kind"] = "NotFound", ["id"] = id });
            if (DistributionEquipment.IsPanel(fi) != isPanel)
                throw new McpException(McpErrorCodes.InvalidParams, where + id + (isPanel
                        ? " is not a panel or transformer; a device's own breaker is named with instanceId."
                        : " is a panel or transformer; name its breakers with panelId and a position."),
                    new JObject { ["kind"] = isPanel ? "NotDistributionEquipment" : "IsDistributionEquipment", ["id"] = id });
            if (isPanel)
            {
                // none carries a ready message for a panel with no positions; it replaces the
                // default "has no … breaker" text.
                var available = CoordinationGraphService.PanelPositions(fi, out string none);
                if (!available.Contains(position))
                    throw new McpException(McpErrorCodes.StateConflict, where + (none ?? "'" + fi.Name + "' has no " + PositionName(position)
                        + " breaker. It has: " + string.Join(", ", available.Select(PositionName)) + "."),
                        new JObject { ["kind"] = "NoSuchBreaker", ["validPositions"] = new JArray(available.Select(PositionName)) });
            }
            var t = new Target { Fi = fi, IsPanel = isPanel, Position = position };
            t.Info = isPanel ? ElementInfo.GetPanelInfo(fi) : ElementInfo.GetFamilyInstanceInfo(fi);
            bool calculated = true;
            // Panels use the line-to-line voltage, devices their own device voltage.
            t.Voltage = Convert.ToInt32(isPanel ? DistributionEquipment.GetVoltageLineToLine(fi) : Circuit.DeviceVoltage(fi));
            // Device breakers use the device breaker size, feeders the OCP trip of FeederNum, and
            // Main the main disconnect trip.
            t.Trip = !isPanel ? Device.GetBreakerSize(fi, ref calculated)
                : t.IsFeeder ? DistributionEquipment.GetFeederOCPTrip(fi, t.FeederNum, ref calculated)
                : DistributionEquipment.GetMainDisconnectTrip(fi, ref calculated);
            // With several feeders the last one's pole count stays; with none, Poles stays 0.
            foreach (ElectricalSystem feeder in DistributionEquipment.FindFeeders(fi)) t.Poles = feeder.PolesNumber;
            return t;
        }

        // The breakers a describe names: each panel at the asked position (or every one it has), each device.
        private static IEnumerable<(long Id, bool IsPanel, BreakerCurvePosition Position)> Targets(Document doc, DescribeRequest req)
        {
            foreach (long id in req.PanelIds)
            {
                // An explicit position is yielded without any check; Resolve refuses it later if
                // the panel lacks it.
                if (req.Position != null) { yield return (id, true, req.Position.Value); continue; }
                var fi = doc.GetElement(id.MakeElementId()) as FamilyInstance;
                var positions = fi != null && DistributionEquipment.IsPanel(fi) ? CoordinationGraphService.PanelPositions(fi, out _) : null;
                // An id that is no panel, or a panel without positions, still yields one Feeder1
                // target, so Resolve reports the error instead of the id being skipped silently.
                if (positions == null || positions.Count == 0) yield return (id, true, BreakerCurvePosition.Feeder1);
                else foreach (var p in positions) yield return (id, true, p);
            }
            foreach (long id in req.InstanceIds) yield return (id, false, BreakerCurvePosition.Device);
        }

        // ---- catalog ----------------------------------------------------------------------

        private static T WithCatalog<T>(Target t, Func<Model, TimeCurrentCurve, T> use)
        {
            // The curve is handed by ref to the model and disposed in finally, even when the model
            // or the callback throws, so nothing returned may rely on tcc afterwards.
            TimeCurrentCurve tcc = new TimeCurrentCurve();
            try
            {
                var model = new Model(t.Voltage, t.Trip, t.Poles, ref tcc);
                // When the model could not open its database, the call is refused as
                // BreakerDatabaseUnavailable.
                if (!model.IsReady)
                    throw new McpException(McpErrorCodes.StateConflict, "The breaker database could not be opened, so breaker curves cannot be read or set.",
                        new JObject { ["kind"] = "BreakerDatabaseUnavailable" });
                return use(model, tcc);
            }
            finally { tcc.Dispose(); }
        }

        /// <summary>
        /// Climbs the group tree from the leaf's group: a hit in BreakerGroup1List returns that top
        /// group's name, a hit in BreakerGroup2List moves to its ixBreakerGroupAbove, and a miss in
        /// both returns null. The 1000-step guard ends a cyclic chain with null.
        /// </summary>
        private static string Manufacturer(Model m, Model.BreakerLeaf leaf)
        {
            int ix = leaf.ixBreakerGroup;
            for (int guard = 0; guard < 1000; guard++)
            {
                var top = m.BreakerGroup1List.Find(g => g.ixBreakerGroup == ix);
                if (top != null) return top.sName;
                var mid = m.BreakerGroup2List.Find(g => g.ixBreakerGroup == ix);
                if (mid == null) return null;
                ix = mid.ixBreakerGroupAbove;
            }
            return null;
        }

        /// <summary>
        /// A list wins over a range. The list delegate is invoked only for a list, so options are
        /// loaded only when needed. Neither yields an empty Setting, which reports as "none".
        /// </summary>
        private static Setting ListOrRange(bool isList, bool isRange, Func<List<Model.BaseClass>> list, double min, double max, double step) =>
            isList ? new Setting { Options = list() } : isRange ? new Setting { Range = true, Min = min, Max = max, Step = step } : new Setting();

        /// <summary>The adjustments the leaf offers, keyed like <see cref="SettingKeys"/>.</summary>
        private static Dictionary<string, Setting> Settings(Model m, Model.BreakerLeaf leaf, out Model.BreakerBase b, out Model.BreakerTrip trip)
        {
            // The leaf's base and trip are both found by ixBreakerBase. LT, ST and i2t entries
            // exist only for a base marked adjustable that has an adjustable row. A missing group
            // leaves its key out, and Pick then treats that setting as not adjustable.
            var s = new Dictionary<string, Setting>();
            int ixBase = leaf.ixBreakerBase;
            b = m.BreakerBaseList.Find(x => x.ixBreakerBase == ixBase);
            trip = m.BreakerTripList.Find(x => x.ixBreakerBase == ixBase);
            var adj = b != null && b.bAdjustable ? m.BreakerAdjustableList.Find(x => x.ixBreakerBase == ixBase) : null;
            if (adj != null)
            {
                var lt = m.LTDelayGroupList.Find(g => g.ixLTDelayGroup == adj.ixLTDelayGroup);
                if (lt != null) s["ltDelay"] = ListOrRange(BreakerSettingTypes.LTDelayIsList(lt.iLTDelayType), BreakerSettingTypes.LTDelayIsRange(lt.iLTDelayType),
                    () => m.LTDelayListFromGroup(lt.ixLTDelayGroup).Cast<Model.BaseClass>().ToList(), lt.dLTDelayMin, lt.dLTDelayMax, lt.dLTDelayIncrement);
                var sp = m.STPickupGroupList.Find(g => g.ixSTPickupGroup == adj.ixSTPickupGroup);
                if (sp != null) s["stPickup"] = ListOrRange(BreakerSettingTypes.STPickupIsList(sp.iSTPickupType), BreakerSettingTypes.STPickupIsRange(sp.iSTPickupType),
                    () => m.STPickupListFromGroup(sp.ixSTPickupGroup).Cast<Model.BaseClass>().ToList(), sp.dSTPickupMin, sp.dSTPickupMax, sp.dSTPickupIncrement);
                var sd = m.STDelayGroupList.Find(g => g.ixSTDelayGroup == adj.ixSTDelayGroup);
                if (sd != null) s["stDelay"] = ListOrRange(BreakerSettingTypes.STDelayIsList(sd.iSTDelayType), BreakerSettingTypes.STDelayIsRange(sd.iSTDelayType),
                    () => m.STDelayListFromGroup(sd.ixSTDelayGroup).Cast<Model.BaseClass>().ToList(), sd.dSTDelayMin, sd.dSTDelayMax, sd.dSTDelayIncrement);
                var ixt = m.IxTGroupList.Find(g => g.ixIxTGroup == adj.ixIxTGroup);
                // i2t is always a list whenever the adjustable row exists; ixt is passed on even
                // when no group matched.
                s["i2t"] = new Setting { Options = m.IxTListFromGroup(ixt).Cast<Model.BaseClass>().ToList() };
            }
            if (trip != null)
            {
                var tr = trip;
                // The instantaneous setting comes from the trip row whether or not the base is
                // adjustable; types 2 and 3 count as ranges. Min and max are taken as absolute
                // values because such ranges can be stored as negative amps.
                s["instPickup"] = ListOrRange(BreakerSettingTypes.InstIsList(tr.iInstType), tr.iInstType == 2 || tr.iInstType == 3,
                    () => m.BreakerInstListFromGroup(tr.ixBreakerInstGroup).Cast<Model.BaseClass>().ToList(),
                    Math.Abs(tr.dInstMin), Math.Abs(tr.dInstMax), tr.dInstIncrement);
            }
            return s;
        }

        /// <summary>
        /// "adjustable" is false when the leaf's base row is not found.
        /// </summary>
        private static JObject LeafJson(Model m, Model.BreakerLeaf leaf) => new JObject
        {
            ["leafId"] = leaf.ixBreakerLeaf,
            ["name"] = leaf.sName,
            ["displayName"] = leaf.sDisplayName,
            ["manufacturer"] = Manufacturer(m, leaf),
            ["adjustable"] = m.BreakerBaseList.Find(x => x.ixBreakerBase == leaf.ixBreakerBase)?.bAdjustable ?? false,
        };

        /// <summary>
        /// Filters by LeafId first, then by Search. Every space-separated word must appear,
        /// ignoring case, in name + displayName + manufacturer. For example, "sq 225" keeps only
        /// leaves whose combined text contains both "sq" and "225"; a null manufacturer adds
        /// nothing.
        /// </summary>
        private static JObject Catalog(Model m, DescribeRequest req)
        {
            IEnumerable<Model.BreakerLeaf> leaves = m.BreakerLeafList;
            if (req.LeafId != null) leaves = leaves.Where(l => l.ixBreakerLeaf == req.LeafId.Value);
            if (!string.IsNullOrWhiteSpace(req.Search))
            {
                string[] words = req.Search.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                leaves = leaves.Where(l => words.All(w => (l.sName + " " + l.sDisplayName + " " + Manufacturer(m, l)).IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0));
            }
            // Materialized so totalCount counts every match before MaxResults cuts the rows.
            var all = leaves.ToList();
            var rows = new JArray();
            foreach (var leaf in all.Take(req.MaxResults))
            {
                JObject row = LeafJson(m, leaf);
                // Settings are computed only when a single leaf is asked for by LeafId.
                if (req.LeafId != null)
                {
                    var settings = new JObject();
                    foreach (var kv in Settings(m, leaf, out _, out _)) settings[kv.Key] = kv.Value.ToJson();
                    row["settings"] = settings;
                }
                rows.Add(row);
            }
            var o = new JObject { ["count"] = rows.Count, ["totalCount"] = all.Count, ["leaves"] = rows };
            ArgParse.AttachTruncation(o, all.Count, rows.Count, "Narrow with search or leafId.");
            return o;
        }

        // ---- describe -----------------------------------------------------------------------

        private static JObject Current(DmBreakerOps ops, Target t)
        {
            // A stored leaf index of 0 or below means no curve is chosen, and the row's breaker is
            // null. The setting values come from the model built off the equipment; when that
            // model is null, each value is null.
            int leaf = t.Info.GetInt("ixBreakerLeaf" + t.Suffix);
            if (leaf <= 0) return null;
            DMBreakerModel cur = ops.GetModelFromEquipment(t.Fi, t.Info, t.IsFeeder, t.FeederNum);
            return new JObject
            {
                ["leafId"] = leaf,
                ["description"] = cur?.Description,
                ["ltDelay"] = cur?.LTDelay, ["stPickup"] = cur?.STPickup, ["stDelay"] = cur?.STDelay,
                ["i2t"] = cur?.I2T, ["instPickup"] = cur?.InstPickup,
            };
        }

        /// <summary>
        /// Each target is resolved with an empty prefix. Any failure throws out of the whole call,
        /// so there are no per-row errors. The catalog for each row uses that row's own trip,
        /// voltage and poles.
        /// </summary>
        public static JObject Describe(UIDocument ui, DescribeRequest req)
        {
            Document doc = ui.Document;
            var rows = new JArray();
            var ops = new DmBreakerOps();
            foreach (var (id, isPanel, position) in Targets(doc, req))
            {
                Target t = Resolve(doc, id, isPanel, position, "");
                JObject row = t.Header();
                row["breaker"] = Current(ops, t);
                if (req.Edit) row["catalog"] = WithCatalog(t, (m, _) => Catalog(m, req));
                rows.Add(row);
            }
            return new JObject { ["count"] = rows.Count, ["breakers"] = rows };
        }

        // ---- set ------------------------------------------------------------------------------

        /// <summary>The leaf a breaker argument names: a leafId, or name words matching exactly one leaf that fits;
        /// absent, the stored leaf.</summary>
        private static Model.BreakerLeaf FindLeaf(Model m, Target t, JToken leafArg, string where)
        {
            // With no leaf given, the stored leaf must still be in this catalog. Otherwise the
            // message tells apart a stored leaf that no longer fits (stored > 0) from no selection
            // at all.
            if (leafArg == null || leafArg.Type == JTokenType.Null)
            {
                int stored = t.Info.GetInt("ixBreakerLeaf" + t.Suffix);
                return m.BreakerLeafList.Find(l => l.ixBreakerLeaf == stored) ?? throw new McpException(McpErrorCodes.InvalidParams,
                    where + (stored > 0 ? "the stored breaker no longer fits this breaker's trip, voltage and poles" : "no breaker is selected yet")
                    + ", so breaker.leaf is required (a leafId or name words from describe_breaker_curve detail:'edit').",
                    new JObject { ["kind"] = "MissingField", ["field"] = "breaker.leaf" });
            }
            string text = leafArg.ToString().Trim();
            List<Model.BreakerLeaf> hits;
            // An integer, or text that parses as one, is compared as invariant text with each leaf
            // id and is never used as name words. For example, 42 gives "42" and matches only leaf
            // 42.
            if (leafArg.Type == JTokenType.Integer || ArgParse.TryParseInteger(text, out _))
                hits = m.BreakerLeafList.Where(l => l.ixBreakerLeaf.ToString(CultureInfo.InvariantCulture) == text).ToList();
            else
            {
                // Like Catalog's search, but the words are matched against manufacturer first in
                // the combined text.
                string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                hits = m.BreakerLeafList.Where(l => words.All(w =>
                    (Manufacturer(m, l) + " " + l.sName + " " + l.sDisplayName).IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            }
            // Exactly one hit is required. Zero gives LeafNotAvailable; several give
            // LeafAmbiguous, which lists up to 20 of them.
            if (hits.Count == 1) return hits[0];
            throw new McpException(McpErrorCodes.StateConflict, where + (hits.Count == 0
                    ? "leaf '" + text + "' is not in the breaker catalog for this breaker's trip, voltage and poles. describe_breaker_curve detail:'edit' lists the leaves that fit."
                    : "leaf '" + text + "' matches " + hits.Count + " breakers; pass a leafId or more words."),
                new JObject { ["kind"] = hits.Count == 0 ? "LeafNotAvailable" : "LeafAmbiguous",
                    ["matches"] = new JArray(hits.Take(20).Select(l => LeafJson(m, l))) });
        }

        // The option, number or None given for one setting; null when the argument is absent.
        private static (int Ix, double? D)? Pick(Setting s, JToken arg, string key, string where)
        {
            // Returns (Index, null) for a list option and (0, number) for a range. "None" is
            // accepted before any adjustability check: i2t gets (0, null) and every other key gets
            // (0, 0.0).
            if (arg == null || arg.Type == JTokenType.Null) return null;
            string text = arg.ToString().Trim();
            if (string.Equals(text, "None", StringComparison.OrdinalIgnoreCase)) return key == "i2t" ? (0, null) : (0, 0.0);
            if (s == null || (s.Options == null && !s.Range))
                throw new McpException(McpErrorCodes.InvalidParams, where + key + " cannot be adjusted on this leaf.",
                    new JObject { ["kind"] = "NotAdjustable", ["field"] = key });
            if (s.Options != null)
            {
                // Matching order: the trimmed display value ignoring case, then the option index
                // as text, then, for i2t only, "off" for the option with Index 0 and "on" for the
                // first option with a nonzero Index.
                var opt = s.Options.Find(o => string.Equals(o.DisplayValue?.Trim(), text, StringComparison.OrdinalIgnoreCase))
                    ?? s.Options.Find(o => o.Index.ToString(CultureInfo.InvariantCulture) == text)
                    ?? (key == "i2t" && (text.Equals("on", StringComparison.OrdinalIgnoreCase) || text.Equals("off", StringComparison.OrdinalIgnoreCase))
                        ? s.Options.Find(o => (o.Index == 0) == text.Equals("off", StringComparison.OrdinalIgnoreCase)) : null)
                    ?? throw new McpException(McpErrorCodes.InvalidParams,
                        where + key + " '" + text + "' is not one of: " + string.Join(", ", s.Options.Select(o => o.DisplayValue)) + ".",
                        new JObject { ["kind"] = "BadValue", ["field"] = key, ["options"] = new JArray(s.Options.Select(o => o.DisplayValue)) });
                return (opt.Index, null);
            }
            // A Step of 0 or less skips the step test. For example, with Min 2 and Step 0.5, the
            // value 3.5 gives (3.5-2)/0.5 = 3, which is on step, while 3.2 gives 2.4 and is
            // refused.
            bool onStep = s.Step <= 0 || McpUnits.TryParseBareNumber(text, out double q) && Math.Abs((q - s.Min) / s.Step - Math.Round((q - s.Min) / s.Step)) < 1e-6;
            // Bounds allow 1e-9 of slack on each side.
            if (!McpUnits.TryParseBareNumber(text, out double v) || v < s.Min - 1e-9 || v > s.Max + 1e-9 || !onStep)
                throw new McpException(McpErrorCodes.InvalidParams,
                    where + key + " '" + text + "' must be a number from " + s.Min + " to " + s.Max + (s.Step > 0 ? " in steps of " + s.Step : "") + ".",
                    new JObject { ["kind"] = "BadValue", ["field"] = key, ["min"] = s.Min, ["max"] = s.Max, ["increment"] = s.Step });
            return (0, v);
        }

        // A setting's default when a new leaf is chosen without it: the first option or the range's minimum.
        private static (int Ix, double? D)? Default(Setting s) =>
            s?.Options != null ? (s.Options.Count > 0 ? (s.Options[0].Index, (double?)null) : ((int, double?)?)null)
            : s != null && s.Range ? (0, s.Min) : ((int, double?)?)null;

        /// <summary>
        /// null stays null; a number becomes a range value and anything else a list index. So a
        /// non-i2t "None", which is (0, 0.0), becomes the range value 0.
        /// </summary>
        private static BreakerSettingValue Value((int Ix, double? D)? p) =>
            p == null ? null : p.Value.D != null ? BreakerSettingValue.FromRange(p.Value.D.Value) : BreakerSettingValue.FromList(p.Value.Ix);

        /// <summary>
        /// The leaf is found before keys are checked, so a bad leaf is reported ahead of unknown
        /// keys. The stored leaf is compared under this position's suffix.
        /// </summary>
        private static BreakerCurveSelection Selection(Model m, TimeCurrentCurve tcc, Target t, JObject breaker, string where)
        {
            var leaf = FindLeaf(m, t, breaker["leaf"], where);
            var unknown = breaker.Properties().Select(p => p.Name).Where(k => k != "leaf" && !SettingKeys.Contains(k)).ToList();
            if (unknown.Count > 0)
                throw new McpException(McpErrorCodes.InvalidParams, where + "unknown breaker key(s): " + string.Join(", ", unknown) + ". Keys: leaf, " + string.Join(", ", SettingKeys) + ".",
                    new JObject { ["kind"] = "UnknownField" });
            var settings = Settings(m, leaf, out var b, out var trip);
            // Settings left out keep their stored value on the same leaf, and start at the first option / minimum on a new one.
            bool sameLeaf = t.Info.GetInt("ixBreakerLeaf" + t.Suffix) == leaf.ixBreakerLeaf;
            (int Ix, double? D)? Get(string key)
            {
                settings.TryGetValue(key, out var s);
                // Pick is null only when the key is absent; Default can also be null when the new
                // leaf offers nothing for that key.
                return Pick(s, breaker[key], key, where) ?? (sameLeaf ? null : Default(s));
            }
            // LT, ST and i2t are filled only for an adjustable base; the instantaneous pickup is
            // handled for every leaf.
            var sel = new BreakerCurveSelection { ixBreakerLeaf = leaf.ixBreakerLeaf, Adjustable = b?.bAdjustable ?? false };
            if (sel.Adjustable)
            {
                sel.LTDelay = Value(Get("ltDelay"));
                sel.STPickup = Value(Get("stPickup"));
                sel.STDelay = Value(Get("stDelay"));
                var ixt = Get("i2t");
                // Without a chosen i2t option, the position's stored iIxT is carried over, on a
                // new leaf too.
                sel.IxT = ixt?.Ix ?? t.Info.GetInt("iIxT" + t.Suffix);
            }
            var inst = Get("instPickup");
            // For example, a value of 5 on a trip with dInstMin -1 is stored as -5, together with
            // the range row index looked up in tcc.
            if (inst?.D != null && trip != null)
                // A trip whose instantaneous minimum is zero or less stores its range as negative amps.
                sel.Inst = BreakerSettingValue.FromRange(trip.dInstMin <= 0.0 ? -inst.Value.D.Value : inst.Value.D.Value,
                    Model.InstRangeRowIndex(tcc, trip.ixBreakerInstGroup));
            else if (inst != null && inst.Value.Ix > 0) sel.Inst = BreakerSettingValue.FromList(inst.Value.Ix);
            return sel;
        }

        public static JObject SetMany(UIDocument ui, List<Edit> edits, bool refreshDisplay, bool stopOnError)
        {
            Document doc = ui.Document;
            // Every edit is counted as resolved up front, before any of them is tried.
            var collection = new McpEditCollection { ResolvedCount = edits.Count };
            var done = new List<Target>();
            var ops = new DmBreakerOps();
            bool halt = false;
            // Each edit's transaction sits inside this group, so the batch can be assimilated as
            // one undo step or rolled back whole.
            using (var group = new TransactionGroup(doc, "Set breaker curves (MCP)"))
            {
                group.Start();
                for (int i = 0; i < edits.Count && !halt; i++)
                {
                    Edit e = edits[i];
                    // The "edits[i]: " prefix is added only when there are several edits.
                    string where = edits.Count > 1 ? "edits[" + i + "]: " : "";
                    // The raw id serves as the failure row if Resolve throws; once Resolve
                    // succeeds, the header replaces it.
                    var row = new JObject { [e.IsPanel ? "panelId" : "instanceId"] = e.Id };
                    try
                    {
                        Target t = Resolve(doc, e.Id, e.IsPanel, e.Position, where);
                        row = t.Header();
                        // Selection runs inside WithCatalog because it needs tcc live for the
                        // instantaneous range row index.
                        BreakerCurveSelection sel = e.Clear ? null : WithCatalog(t, (m, tcc) => Selection(m, tcc, t, e.Breaker, where));
                        using (var tx = new Transaction(doc, "Breaker Curve Information (MCP)"))
                        {
                            tx.Start();
                            // The record is written and saved first, and only then are the
                            // equipment parameters updated or cleared.
                            if (sel == null) BreakerCurveSelection.ClearFrom(t.Info, t.Suffix);
                            else sel.WriteTo(t.Info, t.Suffix);
                            t.Info.SaveDuringTransaction();
                            // The third argument is true for feeders and device breakers and false
                            // only for a panel's main.
                            if (sel == null) ops.ClearEquipmentParameters(t.Fi, t.Info, t.IsFeeder || !t.IsPanel, t.FeederNum);
                            else ops.UpdateEquipmentParameters(t.Fi, t.Info, t.IsFeeder, t.FeederNum);
                            tx.Commit();
                        }
                        // The row reports the breaker as read back after the commit.
                        row["breaker"] = Current(ops, t);
                        collection.Succeeded(row);
                        done.Add(t);
                    }
                    catch (Exception ex)
                    {
                        // Revit rolls back an uncommitted transaction when it is disposed, so a
                        // failing edit leaves no partial write. Only McpException carries error
                        // data.
                        collection.Failed(row, ex.Message, (ex as McpException)?.ErrorData);
                        // With stopOnError the loop ends here; otherwise the next edit is tried.
                        halt = stopOnError;
                    }
                }
                // A halt also undoes the edits that had succeeded, and every row is marked rolled
                // back.
                if (halt) { group.RollBack(); collection.MarkAllRolledBack(); }
                else group.Assimilate();
            }

            int redrawn = 0;
            // Redrawing is skipped after a halt, and each element is redrawn once even when
            // several of its positions were edited.
            if (refreshDisplay && !halt)
                foreach (var t in done.GroupBy(x => x.Fi.Id).Select(g => g.First()))
                {
                    try
                    {
                        // A panel is passed in the panel slot and a device in the device slot; the
                        // count of graphs each call updated is summed.
                        var r = CoordinationGraphService.Redraw(ui, null, t.IsPanel ? t.Fi : null, t.IsPanel ? null : t.Fi, false);
                        redrawn += r.Value<int?>("updatedCount") ?? 0;
                    }
                    catch (McpException) { /* not on any coordination graph */ }
                }
            // The breaker rows are returned with the stop and refresh flags and the redraw total.
            return collection.ToJson("breakers", new JObject
            {
                ["stopOnError"] = stopOnError,
                ["displayRefreshed"] = refreshDisplay && !halt,
                ["graphsRedrawn"] = redrawn,
            });
        }
    }
}
