/*
 * Applies display-format changes for individual specs, plus document-wide number symbols, to a
 * Revit document's units. ExecuteAsync first checks that at least one change was requested. On the
 * Revit side it reads the document's Units, builds a FormatOptions for each spec entry and checks
 * every field against what the chosen unit allows, storing the result back into that Units object.
 * Global symbols are set next, and the whole object is written with one SetUnits call. Any invalid
 * input throws McpException before SetUnits is reached, and the reply holds before and after rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Edit how Revit displays quantities: one specArg — {spec, unit?, accuracy?, rounding?, symbol?,
    /// suppressTrailingZeros?, suppressLeadingZeros?, suppressSpaces?, usePlusPrefix?, useDigitGrouping?}
    /// — per UnitTypeId to change, plus optional decimalSymbol / digitGroupingSymbol / digitGroupingAmount
    /// at the document level.
    /// </summary>
    internal static class EditUnitsTool
    {
        // The two fractional units only accept an accuracy of 1/2^n (n from 0 to 8) of an inch, expressed in
        // their display unit (feet for FeetFractionalInches, inches for FractionalInches): 1" … 1/256" is
        // 1/12 … 1/3072 ft, and 1 … 1/256 in. A matching accuracy is snapped to the exact value; other units pass.
        private static bool FractionOk(ForgeTypeId unit, ref double acc)
        {
            // display is one display unit expressed in inches, so f becomes the accuracy in
            // inches. For FeetFractionalInches an input of 0.0104166667 gives f = 0.125 = 1/8, and
            // acc is snapped to exactly 1/96.
            double display;
            if (unit.Equals(UnitTypeId.FeetFractionalInches))
                display = 1.0 / 12;
            else if (unit.Equals(UnitTypeId.FractionalInches))
                display = 1.0;
            else
                return true;
            double f = acc / display;
            // exp steps through 1, 2, 4 … 256, which is nine candidates, and each is compared with
            // a tolerance of 1e-6 on the inch ratio.
            for (int exp = 1; exp <= 256; exp *= 2)
                if (Math.Abs(f - 1.0 / exp) < 1e-6) { acc = display / exp; return true; }
            // No power of two matched, for example 0.1 with FractionalInches.
            return false;
        }

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            args = args ?? new JObject();
            // Entries in specs that are not JSON objects are dropped without an error.
            var specArgs = (args["specs"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            var dec = args.Value<string>("decimalSymbol");
            var grp = args.Value<string>("digitGroupingSymbol");
            var amt = args.Value<string>("digitGroupingAmount");
            if (specArgs.Count == 0 && dec == null && grp == null && amt == null)
                throw new McpException(JsonRpc.ERR_INVALID_PARAMS,
                    "Pass specs [{spec, unit?, accuracy?, …}] and/or decimalSymbol / digitGroupingSymbol / digitGroupingAmount.");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var units = doc.GetUnits();
                // Only specs in this list can be resolved, so a spec whose format cannot be
                // changed fails inside ResolveSpec.
                var modifiable = Units.GetModifiableSpecs().ToList();

                var before = new JArray();
                var touched = new List<ForgeTypeId>();
                // Captured before any change so the reply can show what the globals were.
                var globalsBefore = ProjectSettingsShared.UnitGlobals(units);

                for (int i = 0; i < specArgs.Count; i++)
                {
                    var a = specArgs[i];
                    var at = $"specs[{i}]";
                    var spec = ProjectSettingsShared.ResolveSpec(a.Value<string>("spec"), modifiable, at + ".spec");
                    // The before row is read from units before this spec's options are changed.
                    before.Add(ProjectSettingsShared.UnitRow(units, spec));

                    // Starting from the current options keeps every field the entry does not
                    // mention.
                    var fo = new FormatOptions(units.GetFormatOptions(spec));
                    fo.UseDefault = false; // the project units are overridden for this spec explicitly
                    var unitName = a.Value<string>("unit");
                    if (unitName != null)
                    {
                        var unit = ProjectSettingsShared.ResolveUnit(unitName, spec, at + ".unit");
                        fo.SetUnitTypeId(unit);
                        // Checked only when no symbol is passed, because an explicit symbol is
                        // resolved and set further down.
                        if (a["symbol"] == null && fo.GetSymbolTypeId() is var st && st != null && !st.Empty() && !fo.IsValidSymbol(st))
                            fo.SetSymbolTypeId(new ForgeTypeId()); // drop a symbol the new unit does not accept
                        // A unit change without a new accuracy is rejected here if the old
                        // accuracy does not suit the new unit, rather than failing later in
                        // SetFormatOptions.
                        if (a["accuracy"] == null && !fo.IsValidAccuracy(fo.Accuracy))
                            throw new McpException(JsonRpc.ERR_INVALID_PARAMS,
                                $"{at}: the current accuracy {fo.Accuracy} does not suit {ProjectSettingsShared.UnitName(unit)}; pass accuracy too.",
                                new JObject { ["kind"] = "BadAccuracy" });
                    }
                    if (a["accuracy"] != null)
                    {
                        double acc = a.Value<double>("accuracy");
                        // The unit is already updated at this point, so the accuracy is checked
                        // against the new unit. FractionOk may rewrite acc to its exact fraction,
                        // and that snapped value is the one stored below.
                        if (!fo.IsValidAccuracy(acc) || !FractionOk(fo.GetUnitTypeId(), ref acc))
                            throw new McpException(JsonRpc.ERR_INVALID_PARAMS,
                                at + ".accuracy " + acc + " is not valid for " + ProjectSettingsShared.UnitName(fo.GetUnitTypeId()) +
                                ". It is in the display unit: 0.01 for two decimals; for a feet-and-fractional-inches or " +
                                "fractional-inches unit one of 1\", 1/2\" … 1/256\" (1/8\" = 0.0104166667 ft or 0.125 in).",
                                new JObject { ["kind"] = "BadAccuracy" });
                        fo.Accuracy = acc;
                    }
                    if (a["rounding"] != null)
                    {
                        RoundingMethod r;
                        // Parsing ignores case, so "nearest" and "Nearest" are both accepted.
                        if (!Enum.TryParse(a.Value<string>("rounding"), true, out r))
                            throw new McpException(JsonRpc.ERR_INVALID_PARAMS, at + ".rounding: use Nearest, Up or Down.");
                        fo.RoundingMethod = r;
                    }
                    if (a["symbol"] != null)
                    {
                        // Symbol support is checked against the unit in effect after any unit
                        // change.
                        if (!fo.CanHaveSymbol())
                            throw new McpException(JsonRpc.ERR_INVALID_PARAMS,
                                at + ".symbol: " + ProjectSettingsShared.UnitName(fo.GetUnitTypeId()) + " takes no symbol.",
                                new JObject { ["kind"] = "UnknownSymbol" });
                        fo.SetSymbolTypeId(ProjectSettingsShared.ResolveSymbol(a.Value<string>("symbol"), fo.GetUnitTypeId(), at + ".symbol"));
                    }

                    // Leaves the option untouched when its key is missing. It throws NotApplicable
                    // when the unit does not support the flag, and otherwise stores the boolean
                    // value.
                    void FlagIf(string key, Func<bool> can, Action<bool> set)
                    {
                        if (a[key] == null) return;
                        if (!can())
                            throw new McpException(JsonRpc.ERR_INVALID_PARAMS,
                                at + "." + key + ": not available for " + ProjectSettingsShared.UnitName(fo.GetUnitTypeId()) + ".",
                                new JObject { ["kind"] = "NotApplicable" });
                        set(a.Value<bool>(key));
                    }
                    FlagIf("suppressTrailingZeros", fo.CanSuppressTrailingZeros, v => fo.SuppressTrailingZeros = v);
                    FlagIf("suppressLeadingZeros", fo.CanSuppressLeadingZeros, v => fo.SuppressLeadingZeros = v);
                    FlagIf("suppressSpaces", fo.CanSuppressSpaces, v => fo.SuppressSpaces = v);
                    FlagIf("usePlusPrefix", fo.CanUsePlusPrefix, v => fo.UsePlusPrefix = v);
                    // Digit grouping is never checked against the unit.
                    FlagIf("useDigitGrouping", () => true, v => fo.UseDigitGrouping = v);

                    // This only changes the in-memory units. Any Revit exception is turned into a
                    // FormatRefused error that names the entry.
                    try { units.SetFormatOptions(spec, fo); }
                    catch (Exception ex)
                    {
                        throw new McpException(JsonRpc.ERR_INVALID_PARAMS,
                            at + ": Revit refused the format for " + ProjectSettingsShared.SpecName(spec) + ": " + ex.Message,
                            new JObject { ["kind"] = "FormatRefused" });
                    }
                    // Keeps the spec order so the after rows line up with the before rows.
                    touched.Add(spec);
                }

                // Globals are applied after every spec entry has passed, so a bad symbol name
                // still aborts before anything is written.
                if (dec != null) { DecimalSymbol ds; if (!Enum.TryParse(dec, true, out ds)) throw new McpException(JsonRpc.ERR_INVALID_PARAMS, "decimalSymbol: use Dot or Comma."); units.DecimalSymbol = ds; }
                if (grp != null) { DigitGroupingSymbol gs; if (!Enum.TryParse(grp, true, out gs)) throw new McpException(JsonRpc.ERR_INVALID_PARAMS, "digitGroupingSymbol: use Comma, Dot, Space, Apostrophe or Tick."); units.DigitGroupingSymbol = gs; }
                if (amt != null) { DigitGroupingAmount va; if (!Enum.TryParse(amt, true, out va)) throw new McpException(JsonRpc.ERR_INVALID_PARAMS, "digitGroupingAmount: use Three (1,234,567) or Two (12,34,567)."); units.DigitGroupingAmount = va; }
                // The two enums are different types, so they are compared by name. A Comma decimal
                // with a Comma grouping fails here. The check runs only when one of those two
                // symbols was passed.
                if ((dec != null || grp != null) && units.DecimalSymbol.ToString() == units.DigitGroupingSymbol.ToString())
                    throw new McpException(JsonRpc.ERR_INVALID_PARAMS,
                        $"The decimal symbol and the digit grouping symbol would both be {units.DecimalSymbol}; change digitGroupingSymbol too (e.g. Dot or Space with a Comma decimal).",
                        new JObject { ["kind"] = "SameSymbols" });

                // The single SetUnits call runs inside McpWriteScope.Write. The object it returns
                // is the reply, which is extended below.
                var res = McpWriteScope.Write(uiapp, doc, "Edit project units", () =>
                {
                    try { doc.SetUnits(units); }
                    catch (Autodesk.Revit.Exceptions.ArgumentException ex)
                    {
                        // Revit's ArgumentException is reported as an UnitsRefused error with a
                        // hint about the two symbols.
                        throw new McpException(JsonRpc.ERR_INVALID_PARAMS,
                            "Revit refused the units: " + ex.Message + " (the decimal symbol and the digit grouping symbol must differ).",
                            new JObject { ["kind"] = "UnitsRefused" });
                    }
                    return new JObject();
                });

                // The units are read again after the write, so the after rows show what Revit
                // actually stored.
                var nowUnits = doc.GetUnits();
                res["before"] = before;
                res["after"] = new JArray(touched.Select(s => ProjectSettingsShared.UnitRow(nowUnits, s)).ToArray());
                // Globals are reported only when the caller changed at least one of them.
                if (dec != null || grp != null || amt != null)
                {
                    res["globalsBefore"] = globalsBefore;
                    res["globals"] = ProjectSettingsShared.UnitGlobals(nowUnits);
                }
                return (JToken)res;
            });
        }
    }
}
