using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>edit_units — change display units: per spec, the unit, the accuracy
/// (rounding to the nearest multiple), the rounding method and the symbol; and the
/// document-wide decimal symbol (Dot/Comma) with the digit-grouping symbol (Comma/Dot/
/// Space/Apostrophe/Tick) and amount (Two/Three) — "1,234.56" is Three digits grouped
/// with commas. Every change is applied in one write; the response echoes each spec
/// before and after.</summary>
internal static class EditUnitsTool
{
    // Feet-and-fractional-inches and fractional-inches accuracy must be a 1/2^n part
    // of an inch — 1", 1/2" … 1/256". Anything that doesn't land on such a step is
    // turned away here; a value within float noise of one is snapped onto it.
    private static bool FractionOk(Autodesk.Revit.DB.ForgeTypeId unit, ref double acc)
    {
        double fullUnit;
        if (unit.Equals(Autodesk.Revit.DB.UnitTypeId.FeetFractionalInches)) fullUnit = 1.0 / 12; // value is in feet, a unit is 1/12 ft
        else if (unit.Equals(Autodesk.Revit.DB.UnitTypeId.FractionalInches)) fullUnit = 1.0;     // value is in inches
        else return true; // a plain unit — 0.01 "two decimals" needn't divide into any 1/2^n
        // Accuracy is in the display unit, so dividing by one whole inch gives the fraction of an
        // inch: 0.0104166667 ft / (1/12) = 0.125, which matches 1/8.
        double n = acc / fullUnit;
        // Only the nine steps 1, 1/2 … 1/256 are tried; on a match acc is rewritten as fullUnit /
        // rd, so 0.0104166 ft is stored as exactly 1/96 ft.
        for (int rd = 1; rd <= 256; rd *= 2) if (Math.Abs(n - 1.0 / rd) < 1e-6) { acc = fullUnit / rd; return true; }
        return false;
    }

    /// <summary>validates the arguments, then applies the edit through the Revit dispatcher.</summary>
    public static Task<JToken> ExecuteAsync(JObject args)
    {
        args = args ?? new JObject();
        var specArgs = args["specs"] as JArray != null
            ? ((JArray)args["specs"]).OfType<JObject>().ToList() : new List<JObject>();
        string dec = (string)args["decimalSymbol"];
        string grp = (string)args["digitGroupingSymbol"];
        string amt = (string)args["digitGroupingAmount"];
        if (specArgs.Count == 0 && dec == null && grp == null && amt == null)
            throw new McpException(-32602, "Pass specs [{spec, unit?, accuracy?, …}] and/or " +
                                           "decimalSymbol / digitGroupingSymbol / " +
                                           "digitGroupingAmount.");
        return RevitDispatcher.RunAsync(uiapp =>
        {
            // resolve + validate EVERYTHING first — one bad accuracy must not leave half the
            // specs changed behind a throw.
            var doc = DocumentTarget.Resolve(uiapp, args).Document;
            var units = doc.GetUnits();
            var modSpecs = Autodesk.Revit.DB.Units.GetModifiableSpecs().ToList();
            var before = new JArray();
            // Holds spec ids in the order they were applied; a spec named twice appears twice, and
            // the second pass starts from the first pass's options.
            var fmts = new List<Autodesk.Revit.DB.ForgeTypeId>(); // per-spec, parallel to specArgs — read AFTER SetUnits so the echoed changes are what Revit actually stored
            var globalsBefore = ProjectSettingsShared.UnitGlobals(units);
            for (int i = 0; i < specArgs.Count; i++)
            {
                var so = specArgs[i];
                string at = $"specs[{i}]";
                var spec = ProjectSettingsShared.ResolveSpec(
                    (string)so.Value<string>("spec"), modSpecs, at + ".spec");
                before.Add(ProjectSettingsShared.UnitRow(units, spec));
                // Edits a copy built from the working Units, so nothing reaches the document until
                // SetUnits below.
                var fo = new Autodesk.Revit.DB.FormatOptions(units.GetFormatOptions(spec));
                fo.UseDefault = false; // setting a field must not flip a non-overridden one

                string us = (string)so.Value<string>("unit");
                if (us != null)
                {
                    var fid = ProjectSettingsShared.ResolveUnit(us, spec, at + ".unit");
                    fo.SetUnitTypeId(fid);
                    // drop a symbol the new unit can't use (unless one was passed with it),
                    // and refuse when the current accuracy doesn't suit the new unit and
                    // no accuracy was passed.
                    if (so["symbol"] == null)
                    {
                        // Symbol cleanup runs after the new unit is set, because validity is
                        // judged against the unit now in fo.
                        var oldSym = fo.GetSymbolTypeId();
                        if (oldSym != null && !oldSym.Empty() && !fo.IsValidSymbol(oldSym))
                            fo.SetSymbolTypeId(new Autodesk.Revit.DB.ForgeTypeId());
                    }
                    // Checked only when no accuracy comes with the request; a passed accuracy is
                    // validated in the next block against the new unit.
                    if (so["accuracy"] == null && !fo.IsValidAccuracy(fo.Accuracy))
                        throw new McpException(-32602, $"{at}: the current accuracy {fo.Accuracy} " +
                            $"does not suit {ProjectSettingsShared.UnitName(fid)}; pass accuracy too.",
                            new JObject { ["kind"] = "BadAccuracy" });
                }

                // Runs after the unit block, so both checks use the unit that will be stored, not
                // the old one.
                if (so["accuracy"] != null)
                {
                    // For a feet-and-fractional-inches unit the value is in feet: 1/8" must be
                    // sent as 0.0104166667, not 0.125.
                    double acc = (double)so.Value<double>("accuracy");
                    // fractional-inch units want an exact 1/2^n step; FractionOk snaps
                    // float noise onto it and refuses anything else.
                    if (!fo.IsValidAccuracy(acc) || !FractionOk(fo.GetUnitTypeId(), ref acc))
                        throw new McpException(-32602, $"{at}.accuracy {acc} is not valid for " +
                            $"{ProjectSettingsShared.UnitName(fo.GetUnitTypeId())}. It is in the display unit: " +
                            "0.01 for two decimals; for a feet-and-fractional-inches or fractional-inches unit " +
                            "one of 1\", 1/2\" … 1/256\" (1/8\" = 0.0104166667 ft or 0.125 in).",
                            new JObject { ["kind"] = "BadAccuracy" });
                    fo.Accuracy = acc;
                }
                if (so["rounding"] != null)
                {
                    if (!Enum.TryParse((string)so.Value<string>("rounding"), true, out Autodesk.Revit.DB.RoundingMethod rm))
                        throw new McpException(-32602, $"{at}.rounding: use Nearest, Up or Down.");
                    fo.RoundingMethod = rm;
                }
                // Applied after a unit change, so the symbol is resolved against the new unit.
                if (so["symbol"] != null)
                {
                    if (!fo.CanHaveSymbol())
                        throw new McpException(-32602, $"{at}.symbol: " +
                            $"{ProjectSettingsShared.UnitName(fo.GetUnitTypeId())} takes no symbol.",
                            new JObject { ["kind"] = "UnknownSymbol" });
                    fo.SetSymbolTypeId(ProjectSettingsShared.ResolveSymbol(
                        (string)so.Value<string>("symbol"), fo.GetUnitTypeId(), at + ".symbol"));
                }
                // Each flag is optional; a missing key leaves the current value, and one that was
                // given but doesn't apply is refused rather than ignored.
                foreach (var (key, can, set) in new (string key, Func<bool> can, Action<bool> set)[] {
                    ("suppressTrailingZeros", fo.CanSuppressTrailingZeros, v => fo.SuppressTrailingZeros = v),
                    ("suppressLeadingZeros", fo.CanSuppressLeadingZeros, v => fo.SuppressLeadingZeros = v),
                    ("suppressSpaces", fo.CanSuppressSpaces, v => fo.SuppressSpaces = v),
                    ("usePlusPrefix", fo.CanUsePlusPrefix, v => fo.UsePlusPrefix = v),
                    ("useDigitGrouping", () => true, v => fo.UseDigitGrouping = v),
                })
                {
                    if (so[key] == null) continue;
                    if (!can()) throw new McpException(-32602, $"{at}.{key}: not available for " +
                        $"{ProjectSettingsShared.UnitName(fo.GetUnitTypeId())}.",
                        new JObject { ["kind"] = "NotApplicable" });
                    set((bool)so.Value<bool>(key));
                }
                // Only the in-memory Units is touched here; a refusal aborts the whole request
                // before any write.
                try { units.SetFormatOptions(spec, fo); }
                catch (Exception ex) { throw new McpException(-32602, $"{at}: Revit refused the format for " +
                    $"{ProjectSettingsShared.SpecName(spec)}: {ex.Message}",
                    new JObject { ["kind"] = "FormatRefused" }); }
                fmts.Add(spec);
            }
            // The global symbols are parsed case-insensitively; a bad name throws before anything
            // is written, like a bad spec.
            if (dec != null)
            {
                if (!Enum.TryParse(dec, true, out Autodesk.Revit.DB.DecimalSymbol d))
                    throw new McpException(-32602, "decimalSymbol: use Dot or Comma.");
                units.DecimalSymbol = d;
            }
            if (grp != null)
            {
                if (!Enum.TryParse(grp, true, out Autodesk.Revit.DB.DigitGroupingSymbol g))
                    throw new McpException(-32602,
                        "digitGroupingSymbol: use Comma, Dot, Space, Apostrophe or Tick.");
                units.DigitGroupingSymbol = g;
            }
            if (amt != null)
            {
                if (!Enum.TryParse(amt, true, out Autodesk.Revit.DB.DigitGroupingAmount a))
                    throw new McpException(-32602,
                        "digitGroupingAmount: use Three (1,234,567) or Two (12,34,567).");
                units.DigitGroupingAmount = a;
            }
            // refuse a decimal symbol that equals the digit grouping symbol before writing.
            if ((dec != null || grp != null)
                // the two are different enum types — compare BY NAME.
                && units.DecimalSymbol.ToString() == units.DigitGroupingSymbol.ToString())
                throw new McpException(-32602, $"The decimal symbol and the digit grouping symbol " +
                    $"would both be {units.DecimalSymbol}; change digitGroupingSymbol too (e.g. Dot or Space " +
                    "with a Comma decimal).", new JObject { ["kind"] = "SameSymbols" });
            // All specs and global symbols go in one write; a failure here leaves the document as
            // it was.
            var r = McpWriteScope.Write(uiapp, doc, "Edit project units", () =>
            {
                try { doc.SetUnits(units); }
                catch (Autodesk.Revit.Exceptions.ArgumentException ex)
                { throw new McpException(-32602, "Revit refused the units: " + ex.Message +
                    " (the decimal symbol and the digit grouping symbol must differ).",
                    new JObject { ["kind"] = "UnitsRefused" }); }
                return new JObject();
            });
            // Read again after the write so the after rows show what Revit stored, including any
            // adjustment it made.
            var nowUnits = doc.GetUnits();
            r["before"] = before;
            // Read each spec back FROM REVIT so the echo shows what was actually stored.
            r["after"] = new JArray(fmts.Select(s => ProjectSettingsShared.UnitRow(nowUnits, s)).ToArray());
            // Global before/after values are returned only when a global setting was requested.
            if (dec != null || grp != null || amt != null) { r["globalsBefore"] = globalsBefore; r["globals"] = ProjectSettingsShared.UnitGlobals(nowUnits); }
            return r;
        });
    }
}
