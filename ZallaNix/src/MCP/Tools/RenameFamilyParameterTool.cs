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
    /// Renames a parameter of the family open in the Family Editor
    /// (FamilyManager.RenameParameter — that parameter's own definition only).
    ///
    /// Formulas that used the old name are listed in the response, with whether each
    /// now shows the new name.
    /// </summary>
    internal static class RenameFamilyParameterTool
    {
        /// <summary>
        /// Entry point for the rename tool. newName is trimmed but parameter is not; the lookup
        /// receives the caller's string as given.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject? args)
        {
            if (args == null) throw new McpException(McpErrors.InvalidParams, "request is required.");
            string? paramName = args.Value<string>("parameter");
            if (string.IsNullOrWhiteSpace(paramName))
                throw new McpException(McpErrors.InvalidParams, "parameter is required.");
            string? newName = args.Value<string>("newName")?.Trim();
            if (string.IsNullOrEmpty(newName))
                throw new McpException(McpErrors.InvalidParams, "newName is required.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document famDoc = FamilyManagerCommon.Resolve(uiapp, args);
                FamilyManagerCommon.RequireWritable(famDoc);
                FamilyManager fm = famDoc.FamilyManager;
                FamilyParameter fp = FamilyManagerCommon.RequireParameter(famDoc, paramName);
                // The definition's own spelling is preferred over the caller's, so later
                // comparisons use the family's actual casing.
                string oldName = FamilyManagerCommon.DefName(fp) ?? paramName;
                string kind = FamilyManagerCommon.KindOf(fp);

                if (kind == "builtIn")
                    throw new McpException(McpErrorCodes.StateConflict, $"'{oldName}' is one of Revit's built-in family parameters and cannot be renamed.",
                        new JObject { ["kind"] = "BuiltInParameter" });
                if (kind == "shared")
                    throw new McpException(McpErrorCodes.StateConflict,
                        $"'{oldName}' is a SHARED parameter: its name comes from the shared-parameter definition and cannot be changed in a family. " +
                        "To use another name, add the other shared parameter (edit_family op add_parameter sharedParameterName), move the values and formulas onto it, and delete this one.",
                        new JObject { ["kind"] = "SharedParameter" });

                // Ordinal, so a case-only change such as "width" to "Width" counts as a real
                // rename.
                bool unchanged = string.Equals(oldName, newName, StringComparison.Ordinal);
                if (!unchanged)
                {
                    // Clashes are checked case-insensitively and skip fp itself, which lets a
                    // case-only rename of the same parameter through.
                    FamilyParameter? clash = FamilyManagerCommon.ParameterList(famDoc)
                        .FirstOrDefault(other => other.Id != fp.Id &&
                            string.Equals(FamilyManagerCommon.DefName(other), newName, StringComparison.OrdinalIgnoreCase));
                    if (clash != null)
                        throw new McpException(McpErrors.InvalidParams,
                            $"This family already has a parameter named '{FamilyManagerCommon.DefName(clash)}'.",
                            new JObject { ["kind"] = "NameInUse" });
                }

                // Formula check runs on the ORIGINAL formula strings, before the rename,
                // so it can report whether each formula followed. Matching must not sweep in a longer
                // parameter that merely contains the name: [length] is no part of [length offset].
                var otherNames = FamilyManagerCommon.ParameterList(famDoc)
                    .Where(other => other.Id != fp.Id)
                    .Select(FamilyManagerCommon.DefName)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .ToList();
                // Formula ids are collected before the rename because matching needs oldName in
                // the original strings; the same ids are re-read afterwards.
                var formulaIds = new HashSet<ElementId>();
                foreach (FamilyParameter candidate in FamilyManagerCommon.ParameterList(famDoc))
                {
                    if (FormulaMentions(FamilyManagerCommon.FormulaOf(candidate), oldName, StringComparison.OrdinalIgnoreCase, otherNames))
                        formulaIds.Add(candidate.Id);
                }

                using var scope = new McpWriteScope(uiapp);
                if (!unchanged)
                {
                    // The transaction runs inside a group so that any failure can roll back the
                    // whole group; Assimilate merges it into a single undo step on success.
                    using var group = new TransactionGroup(famDoc, "Rename family parameter (MCP)");
                    group.Start();
                    try
                    {
                        using (var tx = new Transaction(famDoc, "Rename family parameter (MCP)"))
                        {
                            tx.Start();
                            fm.RenameParameter(fp, newName);
                            // Regenerate before commit so the formula strings read below reflect
                            // the rename.
                            famDoc.Regenerate();
                            scope.Commit(tx, "Rename family parameter (MCP)");
                        }
                        group.Assimilate();
                    }
                    catch (McpException)
                    {
                        try { group.RollBack(); } catch { }
                        throw;
                    }
                    catch (Autodesk.Revit.Exceptions.ArgumentException aex)
                    {
                        try { group.RollBack(); } catch { }
                        throw new McpException(McpErrors.InvalidParams,
                            $"Revit refused to rename '{oldName}' to '{newName}': {aex.Message}",
                            new JObject { ["kind"] = "ParameterNotRenamable" });
                    }
                    catch (Exception ex)
                    {
                        try { group.RollBack(); } catch { }
                        throw new McpException(McpErrorCodes.ServerError, $"Could not rename '{oldName}': {ex.Message}",
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }

                JObject result = FamilyManagerCommon.Header(famDoc);
                // The name is read back from Revit rather than assumed, in case Revit stored it
                // differently from newName.
                string appliedName = FamilyManagerCommon.DefName(fp) ?? newName;
                result["parameter"] = appliedName;
                result["previousName"] = oldName;
                result["renamed"] = !unchanged;
                if (unchanged) result["unchanged"] = true;
                result["parameterKind"] = kind;

                // A case-only rename needs an exact comparison to tell whether a formula
                // now spells the new name.
                StringComparison nameCmp = string.Equals(oldName, appliedName, StringComparison.OrdinalIgnoreCase)
                    ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                var formulas = new JArray();
                // lagging counts formulas that named the old parameter but do not show the applied
                // name; it drives the note below.
                int lagging = 0;
                foreach (FamilyParameter candidate in FamilyManagerCommon.ParameterList(famDoc))
                {
                    if (!formulaIds.Contains(candidate.Id)) continue;
                    string formula = FamilyManagerCommon.FormulaOf(candidate);
                    var item = new JObject { ["parameter"] = FamilyManagerCommon.DefName(candidate), ["formula"] = formula };
                    // "followed" is reported only for a real rename; for an unchanged name it
                    // would carry no information.
                    if (!unchanged)
                    {
                        bool followed = FormulaMentions(formula, appliedName, nameCmp, otherNames);
                        item["followed"] = followed;
                        if (!followed) lagging++;
                    }
                    formulas.Add(item);
                }
                if (formulas.Count > 0) result["formulasNamingIt"] = formulas;

                result["note"] = "The rename is in the open family only: manage_families op load_into_project takes it to a project." +
                    (unchanged ? ""
                        : formulas.Count == 0 ? " No formula in the family used the parameter."
                        : lagging == 0 ? " Every formula that used the old name now uses the new one (formulasNamingIt)."
                        : $" {lagging} formula(s) that used the old name do not show the new one (followed:false in " +
                          "formulasNamingIt): read them and correct them with edit_family op set_parameter formula.");
                scope.AttachWarnings(result);
                return result;
            });
        }

        /// <summary>
        /// True when the formula mentions the parameter — not another parameter that merely contains its
        /// name ([length] is contained in [length offset], so a plain Contains would see it there) and
        /// not a quoted piece of text.
        ///
        /// otherParameterNames are the OTHER parameters of the family. Every occurrence of a longer one
        /// that contains the name is masked before the target is looked for, so `A-Width` or
        /// `Panel Width Y` does not count as a mention of `Width` or `Panel Width`.
        /// </summary>
        internal static bool FormulaMentions(string formula, string name, StringComparison cmp, IEnumerable<string>? otherParameterNames)
        {
            if (string.IsNullOrEmpty(formula) || string.IsNullOrEmpty(name)) return false;

            // quoted[i] marks characters inside "..." text, including both quote characters. With
            // an unclosed quote, everything after it counts as quoted.
            bool[] quoted = new bool[formula.Length];
            bool inside = false;
            for (int i = 0; i < formula.Length; i++)
            {
                bool mark = formula[i] == '"';
                quoted[i] = inside || mark;   // the opening quote counts as inside
                if (mark) inside = !inside;
            }

            // Ranges covered by OTHER parameters' names that contain this one.
            var masked = new List<KeyValuePair<int, int>>();
            if (otherParameterNames != null)
            {
                foreach (string other in otherParameterNames)
                {
                    // Only longer names that contain the target can hide it. Equal or shorter
                    // names are skipped, which also excludes the target's own name.
                    if (string.IsNullOrEmpty(other) || other.Length <= name.Length) continue;
                    if (other.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Longer names are masked case-insensitively whatever cmp is, so a case-only
                    // rename still sees "[Length Offset]" as covering "Length".
                    for (int at = formula.IndexOf(other, StringComparison.OrdinalIgnoreCase);
                        at >= 0;
                        at = formula.IndexOf(other, at + 1, StringComparison.OrdinalIgnoreCase))
                        masked.Add(new KeyValuePair<int, int>(at, at + other.Length));
                }
            }

            // Each search advances by one character, so overlapping occurrences are all tried.
            for (int at = formula.IndexOf(name, cmp);
                 at >= 0;
                 at = formula.IndexOf(name, at + 1, cmp))
            {
                int end = at + name.Length;
                if (quoted[at]) continue;                                           // inside "..."
                // Word-boundary tests: "Width" in "Widths" or "_Width" is not a mention. Spaces
                // and hyphens are not name characters.
                if (at > 0 && IsNameChar(formula[at - 1])) continue;                // part of a longer word
                if (end < formula.Length && IsNameChar(formula[end])) continue;     // part of a longer word
                // Another parameter's name covering this occurrence.
                if (masked.Any(c => c.Key <= at && end <= c.Value)) continue;
                // Outside brackets the occurrence is a reference; inside brackets only an exact [name] is.
                int open = at > 0 ? formula.LastIndexOf('[', at - 1) : -1;
                int close = at > 0 ? formula.LastIndexOf(']', at - 1) : -1;
                if (open <= close)
                    return true;
                // Inside brackets only "[name]" counts, so "[Width" inside "[Width X]" returns
                // false unless another occurrence matches.
                if (open == at - 1 && end < formula.Length && formula[end] == ']')
                    return true;
            }
            return false;
        }

        private static bool IsNameChar(char c) => char.IsLetterOrDigit(c) || c == '_';
    }
}
