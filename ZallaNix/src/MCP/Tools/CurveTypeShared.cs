using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;
using static ZallaNix.MCP.Tools.MepCurveShared;

namespace ZallaNix.MCP.Tools
{
    using ConduitSize = Autodesk.Revit.DB.Electrical.ConduitSize;
    /// <summary>
    /// Shared core of the conduit / cable-tray type tools: JSON descriptions of conduit and
    /// cable tray types (sizes, shape, fittings), picking or duplicating the type an edit targets,
    /// renaming it, and assigning its fittings.
    ///
    /// Fittings are never created by these tools; they are SELECTED from the document's
    /// Conduit Fittings / Cable Tray Fittings families, as a symbol id.
    /// </summary>
    internal static class CurveTypeShared
    {
        /// <summary>Conduit fitting family-type parameters, keyed by the request field name. A slot
        /// may be carried by more than one BuiltInParameter; the first one present is read and all
        /// present ones are written.</summary>
        public static readonly (string key, BuiltInParameter[] bips)[] ConduitFittings =
        {
            ("bend",       new[] { BuiltInParameter.RBS_CURVETYPE_DEFAULT_ELBOW_PARAM, BuiltInParameter.RBS_CURVETYPE_DEFAULT_BEND_PARAM,
                                   BuiltInParameter.RBS_CURVETYPE_DEFAULT_HORIZONTAL_BEND_PARAM }),
            ("tee",        new[] { BuiltInParameter.RBS_CURVETYPE_DEFAULT_TEE_PARAM }),
            ("cross",      new[] { BuiltInParameter.RBS_CURVETYPE_DEFAULT_CROSS_PARAM }),
            ("transition", new[] { BuiltInParameter.RBS_CURVETYPE_DEFAULT_TRANSITION_PARAM }),
            ("union",      new[] { BuiltInParameter.RBS_CURVETYPE_DEFAULT_UNION_PARAM })
        };

        /// <summary>Cable tray fitting family-type parameters, keyed by the request field name.</summary>
        public static readonly (string key, BuiltInParameter[] bips)[] CableTrayFittings =
        {
            ("horizontalBend", new[] { BuiltInParameter.RBS_CURVETYPE_DEFAULT_HORIZONTAL_BEND_PARAM,
                                      BuiltInParameter.RBS_CURVETYPE_DEFAULT_BEND_PARAM,
                                      BuiltInParameter.RBS_CURVETYPE_DEFAULT_ELBOW_PARAM }),
            ("verticalInsideBend",  new[] { BuiltInParameter.RBS_CURVETYPE_DEFAULT_VERTICAL_INNER_BEND_PARAM }),
            ("verticalOutsideBend", new[] { BuiltInParameter.RBS_CURVETYPE_DEFAULT_VERTICAL_OUTER_BEND_PARAM }),
            ("tee",        new[] { BuiltInParameter.RBS_CURVETYPE_DEFAULT_TEE_PARAM }),
            ("cross",      new[] { BuiltInParameter.RBS_CURVETYPE_DEFAULT_CROSS_PARAM }),
            ("transition", new[] { BuiltInParameter.RBS_CURVETYPE_DEFAULT_TRANSITION_PARAM }),
            ("union",      new[] { BuiltInParameter.RBS_CURVETYPE_DEFAULT_UNION_PARAM })
        };

        /// <summary>The element-id parameters of <paramref name="t"/> for the given slots, in the
        /// given order; absent ones are skipped.</summary>
        private static List<Parameter> Params(ElementType t, BuiltInParameter[] bips)
        {
            // Order follows the table, so callers that take the first entry get the preferred
            // parameter.
            var found = new List<Parameter>();
            foreach (BuiltInParameter bip in bips)
            {
                Parameter p = null;
                // A lookup that throws is treated the same as an absent parameter.
                try { p = t.get_Parameter(bip); } catch { }
                // Only element-id parameters can hold a fitting symbol; any other storage type is
                // skipped.
                if (p != null && p.StorageType == StorageType.ElementId) found.Add(p);
            }
            return found;
        }

        /// <summary>Current fittings of a ConduitType or CableTrayType, keyed by the request field
        /// name; value is the family-type symbol, or JSON null when none is set.</summary>
        public static JObject FittingsJson(Document doc, ElementType t, (string key, BuiltInParameter[] bips)[] table)
        {
            var o = new JObject();
            foreach (var (key, bips) in table)
            {
                // Reads only the first present parameter of a slot, matching the read rule stated
                // on the tables.
                Parameter p = Params(t, bips).FirstOrDefault();
                if (p == null) continue; // the element simply does not carry this fitting

                ElementId id = p.AsElementId();
                // An unset slot and an id that is not a family symbol both come out as JSON null.
                FamilySymbol sym = id != null && id != ElementId.InvalidElementId
                    ? doc.GetElement(id) as FamilySymbol : null;
                o[key] = sym == null ? (JToken)JValue.CreateNull() : new JObject
                {
                    ["symbolId"] = sym.Id.GetIdValue(),
                    ["family"]   = sym.FamilyName,
                    ["type"]     = sym.Name
                };
            }
            return o;
        }

        /// <summary>Names of every conduit size standard defined in the document, via the static
        /// ConduitSizeSettings.GetConduitSizeSettings(Document). Empty when they cannot be read.</summary>
        public static List<string> ConduitStandards(Document doc)
        {
            var list = new List<string>();
            try
            {
                // Only the standard names are kept; sizes are read per standard by
                // ConduitStandardSizesJson.
                foreach (KeyValuePair<string, ConduitSizes> kv in ConduitSizeSettings.GetConduitSizeSettings(doc))
                    list.Add(kv.Key);
            }
            catch { /* empty settings is a supported state */ }
            return list;
        }

        /// <summary>The catalogue for one standard, sorted by nominal diameter, no dedup.
        /// A standard absent from the document yields an empty array, not an error.</summary>
        public static JArray ConduitStandardSizesJson(Document doc, string standard)
        {
            var sizes = new List<ConduitSize>();
            // Names are matched exactly and case-sensitively. Unlike ConduitStandards, a failure
            // to read the settings is not caught here.
            foreach (KeyValuePair<string, ConduitSizes> kv in ConduitSizeSettings.GetConduitSizeSettings(doc))
                if (string.Equals(kv.Key, standard, StringComparison.Ordinal))
                    foreach (ConduitSize s in kv.Value) sizes.Add(s);

            ForgeTypeId spec = SpecTypeId.ConduitSize;
            string unit = SizeSymbol(spec);
            // Lengths are stored internally in feet and are converted to the conduit-size display
            // unit for output.
            Func<double, double> fmt = ft => SizeValue(spec, ft);
            return new JArray(sizes.OrderBy(s => s.NominalDiameter).Select(s => (JToken)new JObject
            {
                ["unit"]           = unit,
                ["tradeSize"]      = fmt(s.NominalDiameter),
                ["innerDiameter"]  = fmt(s.InnerDiameter),
                ["outerDiameter"]  = fmt(s.OuterDiameter),
                ["minBendRadius"]  = fmt(s.BendRadius),
                ["usedInSizeLists"]= s.UsedInSizeLists,
                ["usedInSizing"]   = s.UsedInSizing
            }).ToArray());
        }

        /// <summary>Size list JSON built from the nominal diameters of the given sizes.</summary>
        public static JObject SizeListJson(IEnumerable<MEPSize> sizes, ForgeTypeId sizeSpec)
            => SizeList(sizeSpec, sizes.Select(s => s.NominalDiameter));

        /// <summary>JSON for a conduit type: id, name, default flag, standard, whether it uses
        /// fittings, its sizes and its fittings.</summary>
        public static JObject ConduitTypeJson(Document doc, ConduitType ct, ElementId defaultId)
        {
            // If IsWithFitting cannot be read, the type is reported as having no fittings.
            bool withFittings = false; try { withFittings = ct.IsWithFitting; } catch { }
            var sizes = ConduitShared.Sizes(doc, ct);
            return new JObject
            {
                ["conduitTypeId"]     = ct.Id.GetIdValue(),
                ["name"]              = ct.Name,
                ["isDefault"]         = defaultId != null && ct.Id == defaultId,
                ["standard"]          = ConduitShared.StandardOf(ct),
                ["withFittings"]      = withFittings,
                ["sizes"]             = SizeList(SpecTypeId.ConduitSize, sizes),
                ["fittings"]          = FittingsJson(doc, ct, ConduitFittings)
            };
        }

        /// <summary>
        /// JSON for a cable tray type. withFittings and bendRadiusMultiplier are left out when
        /// Revit will not return them, rather than given a guessed value.
        /// </summary>
        public static JObject CableTrayTypeJson(Document doc, CableTrayType ct, ElementId defaultId)
        {
            var o = new JObject
            {
                ["cableTrayTypeId"]     = ct.Id.GetIdValue(),
                ["name"]                = ct.Name,
                ["isDefault"]           = defaultId != null && ct.Id == defaultId,
                ["shape"]               = CableTrayShared.ShapeName(ct)
            };
            try { o["withFittings"] = ct.IsWithFitting; } catch { }
            try { o["bendRadiusMultiplier"] = Math.Round(ct.BendMultiplier, 4); } catch { }
            o["fittings"] = FittingsJson(doc, ct, CableTrayFittings);
            return o;
        }

        /// <summary>The single type an edit call targets. EXACTLY ONE of typeId / duplicateFromTypeId.</summary>
        public static T TypeToEdit<T>(Document doc, long? typeId, long? duplicateFromTypeId,
            string name, string typeIdArg, string listTool, out bool created) where T : ElementType
        {
            created = false;
            // Equal HasValue means both were passed or neither was; exactly one is allowed.
            if (typeId.HasValue == duplicateFromTypeId.HasValue)
                throw new McpException(ErrorCodes.InvalidParams,
                    "Pass " + typeIdArg + " (edit that type) OR duplicateFromTypeId + name (make a new type from a copy of one), not both and not neither.");

            // In both modes the id names the existing type: the type to edit, or the source to
            // copy.
            long tid = typeId ?? duplicateFromTypeId.Value;
            T src = doc.GetElement(DmExtensions.MakeElementId(tid)) as T;
            if (src == null)
                throw new McpException(McpErrorCodes.NotFound,
                    string.Format("{0} {1} is not a {2} (got {3}). See {4}.",
                        typeId.HasValue ? typeIdArg : "duplicateFromTypeId", tid, typeof(T).Name,
                        AnnotationShared.Describe(doc, tid), listTool),
                    new JObject { ["kind"] = "Not" + typeof(T).Name });

            // In edit mode, name is not used here; the caller applies it through Rename.
            if (!duplicateFromTypeId.HasValue) return src;

            if (string.IsNullOrWhiteSpace(name))
                throw new McpException(ErrorCodes.InvalidParams,
                    "name is required with duplicateFromTypeId: it is the new type's name.");
            // created is set before Duplicate; if Duplicate throws, the exception propagates, so
            // the out value is never seen by the caller.
            try { created = true; return (T)src.Duplicate(name.Trim()); }
            catch (Autodesk.Revit.Exceptions.ArgumentException ex)
            {
                throw new McpException(McpErrorCodes.StateConflict,
                    "Revit would not create a type named '" + name.Trim() + "': " + ex.Message,
                    new JObject { ["kind"] = "NameRejected" });
            }
        }

        /// <summary>
        /// Renames a type. A blank name, or one equal to the current name after trimming, is a
        /// no-op, so an unchanged name never errors.
        /// </summary>
        public static void Rename(ElementType t, string name)
        {
            if (string.IsNullOrWhiteSpace(name) || t.Name == name.Trim()) return;
            try { t.Name = name.Trim(); }
            catch (Exception ex)
            {
                throw new McpException(McpErrorCodes.StateConflict,
                    string.Format("Revit would not rename type {0} to '{1}': {2}", t.Id.GetIdValue(), name.Trim(), ex.Message),
                    new JObject { ["kind"] = "NameRejected" });
            }
        }

        /// <summary>Sets the fittings named in <paramref name="fittings"/>. A null map or a missing key
        /// leaves that slot alone; a null value clears the slot; otherwise the value is a FamilySymbol
        /// id that must belong to <paramref name="fittingCategory"/>.</summary>
        public static void SetFittings(Document doc, ElementType t, JObject fittings,
            (string key, BuiltInParameter[] bips)[] table, BuiltInCategory fittingCategory)
        {
            if (fittings == null) return;
            foreach (JProperty prop in fittings.Properties())
            {
                // A key missing from the table and a slot the type does not carry both give the
                // same error, which lists the slots the type does carry.
                var slot = table.FirstOrDefault(f => f.key == prop.Name);
                List<Parameter> slots = slot.key != null ? Params(t, slot.bips) : new List<Parameter>();
                if (slots.Count == 0)
                    throw new McpException(ErrorCodes.InvalidParams,
                        "Type '" + t.Name + "' has no '" + prop.Name + "' fitting. Its fittings are: "
                        + string.Join(", ", table.Where(f => Params(t, f.bips).Count > 0).Select(f => f.key)) + ".",
                        new JObject { ["kind"] = "UnknownFitting", ["fitting"] = prop.Name });

                // InvalidElementId is what a JSON null value writes, which clears the slot.
                ElementId sym = ElementId.InvalidElementId;
                if (prop.Value.Type != JTokenType.Null)
                {
                    long tid = prop.Value.Value<long>();
                    // The symbol's category must match the fitting category exactly, so a fitting
                    // from another MEP category is refused.
                    if (!(doc.GetElement(DmExtensions.MakeElementId(tid)) is FamilySymbol fs)
                        || fs.Category == null || fs.Category.GetBuiltInCategory() != fittingCategory)
                        throw new McpException(ErrorCodes.InvalidParams,
                            $"fittings.{prop.Name} = {tid} is not a {fittingCategory.ToString().Replace("OST_", "")} family type (got {AnnotationShared.Describe(doc, tid)}). "
                            + $"list_family_symbols with category {fittingCategory} lists them; manage_families op load_file loads more.",
                            new JObject { ["kind"] = "NotAFittingType", ["fitting"] = prop.Name });
                    sym = fs.Id;
                }

                bool wrote = false;
                foreach (Parameter p in slots)
                {
                    // Every present parameter of the slot is written, so aliases such as bend,
                    // elbow and horizontal bend stay in step; failures on individual aliases are
                    // ignored.
                    try { if (!p.IsReadOnly && p.Set(sym)) wrote = true; } catch { }
                }
                // Success is checked by reading back the first parameter, the same one
                // FittingsJson reports. The message relies on the enclosing write scope rolling
                // back on error.
                if (!wrote || slots[0].AsElementId() != sym)
                    throw new McpException(McpErrorCodes.StateConflict,
                        "Revit would not set the '" + prop.Name + "' fitting of type '" + t.Name + "'; nothing was changed (rolled back).",
                        new JObject { ["kind"] = "ParameterNotSet", ["field"] = prop.Name });
            }
        }

        /// <summary>Reads a list of lengths in feet from <paramref name="name"/> (bare values in
        /// <paramref name="sizeSpec"/>'s unit), <paramref name="name"/>Inches and <paramref name="name"/>Mm,
        /// in that order. Bare and inch values must lie in (0, <paramref name="maxInches"/>] inches;
        /// millimetre values must be positive.</summary>
        public static List<double> ReadLengthList(JObject args, string name, double maxInches, ForgeTypeId sizeSpec)
        {
            // All three lists are appended in order: bare, then inches, then millimetres.
            // Duplicates are kept.
            var feet = new List<double>();
            if (args[name] != null && args[name].Type != JTokenType.Null)
            {
                var bare = args[name] as JArray;
                if (bare == null) throw new McpException(ErrorCodes.InvalidParams,
                    name + " must be an array of sizes in " + SizeSymbol(sizeSpec) + ".");
                foreach (JToken v in bare)
                {
                    double f = ReadSize(v, name, sizeSpec);
                    // Bare values are converted to feet first; e.g. 0.5 ft = 6 in, which must be
                    // no more than maxInches.
                    if (f <= 0 || f * MepCurveShared.InchesPerFoot > maxInches)
                        throw new McpException(ErrorCodes.InvalidParams,
                            $"{name} value {v} is out of range (read in {SizeSymbol(sizeSpec)}); pass {name}Inches or {name}Mm to give the unit explicitly.");
                    feet.Add(f);
                }
            }
            if (args[name + "Inches"] is JArray inches)
                foreach (JToken v in inches)
                {
                    double val = v.Value<double>();
                    if (val <= 0 || val > maxInches)
                        throw new McpException(ErrorCodes.InvalidParams, $"{name}Inches value {val} is out of range (0, {maxInches}] — was a millimetre value put in the inches list?");
                    // Example: 6 in / 12 = 0.5 ft.
                    feet.Add(val / MepCurveShared.InchesPerFoot);
                }
            if (args[name + "Mm"] is JArray mm)
                foreach (JToken v in mm)
                {
                    double val = v.Value<double>();
                    // Millimetre values have no upper limit, only a positivity check; e.g. 152.4
                    // mm / 304.8 = 0.5 ft.
                    if (val <= 0) throw new McpException(ErrorCodes.InvalidParams, $"{name}Mm value {val} must be positive.");
                    feet.Add(val / MepCurveShared.MmPerFoot);
                }
            return feet;
        }
    }
}
