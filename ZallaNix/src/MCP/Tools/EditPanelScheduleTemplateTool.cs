/*
 * Checks a JSON request, then edits an existing Revit panel schedule template or creates one, by
 * applying a batch of operations. ExecuteAsync validates the shape of the request on the caller's
 * thread and hands Run to RevitDispatcher. Run opens a transaction group and one transaction,
 * optionally creates the template, and passes each operation through Apply to one handler. Every
 * handler works on that same template, reading and writing its section data. Run then regenerates,
 * commits and reads back a summary. The group is rolled back on a dry run or on any exception;
 * otherwise drawn schedules are redrawn or reported stale, and the group is assimilated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.PanelScheduleMakerNS;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// edit_panel_schedule_template: change a panel schedule template, or create one.
    ///
    /// All operations of a call run in one transaction inside a transaction group: the batch is
    /// kept in full or rolled back, and a dry run rolls the group back after reporting.
    ///
    ///   rename, setSlots, setSectionHidden
    ///   setCell (text / parameter / clear), setCellStyle
    ///   insertRow, removeRow, insertColumn, removeColumn
    ///   setColumnWidth, setRowHeight, merge, unmerge
    ///   insertBodyColumn, setBodyColumn, removeBodyColumn   (on a two-column template the
    ///                                                         mirror column is changed too)
    /// </summary>
    internal static class EditPanelScheduleTemplateTool
    {
        /// <summary>
        /// Upper bound on the operations array, checked in ExecuteAsync before any Revit work: 200
        /// operations pass and 201 are refused.
        /// </summary>
        private const int MaxOperations = 200;
        /// <summary>
        /// Width given to an inserted body column when neither widthInches nor widthMm is passed;
        /// like every paper size here it is divided by MepCurveShared.InchesPerFoot before it
        /// reaches SetColumnWidth.
        /// </summary>
        private const double DefaultBodyColumnWidthInches = 0.5;

        /// <summary>
        /// Accepted op names; each one has a matching case in Apply. ExecuteAsync checks every
        /// operation against this set before dispatching, and joins its contents into the error
        /// message for an unknown op.
        /// </summary>
        private static readonly HashSet<string> Ops = new HashSet<string>
        {
            "rename", "setSlots", "setSectionHidden",
            "setCell", "setCellStyle",
            "insertRow", "removeRow", "insertColumn", "removeColumn",
            "setColumnWidth", "setRowHeight", "merge", "unmerge",
            "insertBodyColumn", "setBodyColumn", "removeBodyColumn"
        };

        /// <summary>Checks the request and runs the edit on Revit's thread.</summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null request is refused before any key is read, so the lookups below never run on
            // null.
            if (args == null) throw new McpException(McpError.InvalidParams, "request is required.");

            // Exactly one of templateId and create must be present: the equality of the two null
            // tests is true when both are missing or both are given. For example, templateId 5
            // with no create compares false with true, so it passes.
            long? templateId = args.Value<long?>("templateId");
            JObject create = args["create"] as JObject;
            if ((templateId == null) == (create == null))
                throw new McpException(McpError.InvalidParams,
                    "Pass templateId (an existing template) OR create {name, copyFromTemplateId | scheduleType + configuration}, not both.");

            // A missing or non-array operations value becomes an empty array. A create call may
            // then have no operations and only create; an edit call must have at least one.
            var ops = args["operations"] as JArray ?? new JArray();
            if (create == null && ops.Count == 0)
                throw new McpException(McpError.InvalidParams, "operations is required: [{op, ...}, ...].");
            if (ops.Count > MaxOperations)
                throw new McpException(McpError.InvalidParams, $"operations: at most {MaxOperations} per call.");

            // Every operation is checked here, before the dispatcher runs, so a malformed item or
            // style fails without touching the document.
            for (int i = 0; i < ops.Count; i++)
            {
                if (!(ops[i] is JObject o)) throw new McpException(McpError.InvalidParams, $"operations[{i}] must be an object.");
                string op = o.Value<string>("op");
                if (op == null || !Ops.Contains(op))
                    throw new McpException(McpError.InvalidParams, $"operations[{i}].op '{op}' is not an operation. Operations: {string.Join(", ", Ops)}.");
                if (o["style"] is JObject style) PanelScheduleTemplateShared.ValidateStyle(style, $"operations[{i}].style");
            }

            // dryRun is on only when it is explicitly true. redrawSchedules defaults to true when
            // it is absent or null.
            bool dryRun = args.Value<bool?>("dryRun") == true;
            bool redraw = args.Value<bool?>("redrawSchedules") ?? true;

            // The edit itself runs through RevitDispatcher, because the Revit API is called on
            // Revit's thread; the returned task completes with Run's result or its exception.
            return RevitDispatcher.RunAsync(uiapp => Run(uiapp, args, templateId, create, ops, dryRun, redraw));
        }

        private static JToken Run(UIApplication uiapp, JObject args, long? templateId, JObject create,
            JArray ops, bool dryRun, bool redraw)
        {
            Document doc = DocumentTarget.Resolve(uiapp, args).Document;

            // An existing template is looked up before any transaction starts, so an unknown
            // templateId fails before the group opens.
            PanelScheduleTemplate t = templateId != null
                ? PanelScheduleTemplateShared.RequireTemplate(doc, templateId.Value, "templateId") : null;

            // Collects one formatted result per applied operation, in request order, each tagged
            // with its index and op.
            var applied = new JArray();
            bool createdNew = false;

            using (var scope = new McpWriteScope(uiapp, 1))
            using (var group = new TransactionGroup(doc, "Edit panel schedule template"))
            {
                group.Start();
                try
                {
                    using (var tx = new Transaction(doc, "Edit panel schedule template"))
                    {
                        tx.Start();
                        // Creating inside the transaction puts the new template under the group's
                        // rollback, so a dry run or a failure leaves no template behind.
                        if (create != null) { t = Create(doc, create); createdNew = true; }

                        // Start by writing the template's own data back untouched.
                        t.SetTableData(t.GetTableData());

                        // Operations run in order against the same template, so each one sees the
                        // earlier ones' effects. For example, column numbers after an insertColumn
                        // refer to the shifted columns.
                        for (int i = 0; i < ops.Count; i++)
                        {
                            var o = (JObject)ops[i];
                            string op = o.Value<string>("op");
                            string where = $"operations[{i}] ({op})";
                            // An McpException passes through unchanged. Any other exception from
                            // Revit is turned into InvalidParams carrying operationIndex. Either
                            // way it leaves the transaction uncommitted and reaches the outer
                            // catch, which rolls back the whole group, so no partial batch is
                            // kept.
                            try
                            {
                                JObject formatted = Apply(doc, t, o, where);
                                // index and op are written after the handler returns, so they
                                // replace any keys of the same name in the handler's result.
                                formatted["index"] = i;
                                formatted["op"] = op;
                                applied.Add(formatted);
                            }
                            catch (McpException) { throw; }
                            catch (Exception ex)
                            {
                                throw new McpException(McpError.InvalidParams,
                                    $"{where} was refused by Revit: {ex.Message} Nothing was changed.",
                                    new JObject { ["kind"] = "OperationRefused", ["operationIndex"] = i });
                            }
                        }

                        // Validate before committing: a table Revit would not accept must not be
                        // written back at all.
                        doc.Regenerate();
                        scope.Commit(tx, "Edit panel schedule template");
                    }

                    // Drawn schedules that use this template are gathered once. The same list
                    // feeds the dry-run report, the redraw loop and the stale report.
                    var drawn = PanelScheduleMakerOperations.DrawnSchedules(doc)
                        .Where(x => x.TemplateId == t.Id).ToList();

                    var result = new JObject
                    {
                        ["templateId"] = t.Id.GetIdValue(),
                        ["name"] = t.Name,
                        ["created"] = createdNew,
                        ["dryRun"] = dryRun,
                        ["applied"] = applied
                    };

                    var neverFilled = PanelScheduleTemplateShared.NeverWrittenNotes(doc, applied);
                    // The neverWrittenParameters key appears only when NeverWrittenNotes finds
                    // something; an empty list adds nothing to the response.
                    if (neverFilled.Count > 0) result["neverWrittenParameters"] = neverFilled;

                    // Sections to describe in detail come from each operation's section value, or
                    // "body" for the three body-column ops, whose names contain "Body". Ops with
                    // neither, such as rename or setSlots, add nothing. For example, setCell on
                    // header plus insertBodyColumn gives header and body.
                    var touched = ops.Select(o => o.Value<string>("section")
                        ?? (o.Value<string>("op").Contains("Body") ? "body" : null))
                        .Where(s => s != null).Distinct().Select(s => PanelScheduleTemplateShared.ParseSection(s, "section")).ToList();
                    // A template created by the call reports every section.
                    if (createdNew) touched = PanelScheduleTemplateShared.AllSections.ToList();

                    // The summary is read inside the group, before any dry-run rollback, so it
                    // shows the template as edited even when the edit is about to be discarded.
                    result["template"] = PanelScheduleTemplateShared.Read(doc, () => {
                        var after = PanelScheduleTemplateShared.Summary(doc, t, PanelScheduleTemplateShared.RevitViewCounts(doc), drawn, false);
                        if (touched.Count > 0)
                            after["sections"] = PanelScheduleTemplateShared.Detail(doc, t, touched, false, false);
                        return after;
                    });

                    var widths = PanelScheduleTemplateShared.Read(doc, () => PanelScheduleTemplateShared.UnequalSectionWidths(t));
                    // UnequalSectionWidths returns null when there is nothing to report, and then
                    // neither the widths nor the note are added.
                    if (widths != null)
                    {
                        result[McpUnits.PaperKey("sectionWidths")] = widths;
                        result["sectionWidthsNote"] = "The visible sections are no longer the same width, so the drawn schedule's boxes won't line up. Widen or narrow columns in the other sections (setColumnWidth) to match.";
                    }

                    // On a dry run the response is complete before the group is rolled back. The
                    // rollback undoes the committed transaction, including a newly created
                    // template, and no schedule is redrawn.
                    if (dryRun)
                    {
                        result["wouldRedraw"] = PanelScheduleTemplateShared.DrawnJson(drawn);
                        group.RollBack();
                    }
                    else
                    {
                        // Redraws happen inside the still-open group, before Assimilate, so they
                        // are kept together with the template edit.
                        if (redraw && drawn.Count > 0)
                        {
                            // Each schedule is redrawn on its own; one that fails is reported with
                            // its error and the others still go.
                            var redrawn = new JArray();
                            var redrawFailures = new JArray();
                            foreach (var d in drawn)
                            {
                                // Each redraw has its own try, so one schedule's exception is
                                // recorded and the loop continues to the next one.
                                try
                                {
                                    PanelScheduleMakerOperations.Update(d.Panel, true, d.View.Id);
                                    redrawn.Add(PanelScheduleTemplateShared.DrawnJson(new[] { d })[0]);
                                }
                                catch (Exception ex)
                                {
                                    // A failure entry is the schedule's usual DrawnJson entry with
                                    // an error field added.
                                    var f = (JObject)PanelScheduleTemplateShared.DrawnJson(new[] { d })[0];
                                    f["error"] = ex.Message;
                                    redrawFailures.Add(f);
                                }
                            }
                            result["redrawnSchedules"] = redrawn;
                            if (redrawFailures.Count > 0) result["redrawFailures"] = redrawFailures;
                        }
                        else if (drawn.Count > 0)
                        {
                            // With redraw turned off, schedules drawn from this template are
                            // listed as stale instead of being redrawn.
                            result["staleSchedules"] = PanelScheduleTemplateShared.DrawnJson(drawn);
                            result["staleNote"] = "These DorleRa schedules are drawn from this template and still show it as it was. Run again with redrawSchedules:true, or recalculate (which redraws schedules).";
                        }

                        // Assimilate merges the group's transactions into one undoable entry named
                        // after the group.
                        group.Assimilate();
                    }

                    // Warnings are attached on both the dry-run path and the committed path.
                    scope.AttachWarnings(result);
                    return result;
                }
                catch (McpException)
                {
                    // Any error from RollBack itself is swallowed, so the caller sees the original
                    // exception rather than one raised by the rollback.
                    try { group.RollBack(); } catch { }
                    throw;
                }
                catch (Exception ex)
                {
                    try { group.RollBack(); } catch { }
                    // Unexpected failures are reported as ServerError with kind RevitApiFailed,
                    // after the group has been rolled back.
                    throw new McpException(McpErrorCodes.ServerError,
                        $"Edit panel schedule template failed; nothing was changed (rolled back): {ex.Message}",
                        new JObject { ["kind"] = "RevitApiFailed" });
                }
            }
        }

        // ---------- create ----------

        private static PanelScheduleTemplate Create(Document doc, JObject create)
        {
            // The name is trimmed, so a whitespace-only name counts as missing.
            string name = create.Value<string>("name")?.Trim();
            if (string.IsNullOrEmpty(name)) throw new McpException(McpError.InvalidParams, "create.name is required.");

            // Names are compared ignoring case, so "Panel A" clashes with an existing "panel a".
            var existing = PanelScheduleTemplateShared.AllTemplates(doc)
                .FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                throw new McpException(McpError.InvalidParams, $"A panel schedule template named '{name}' already exists.",
                    new JObject { ["kind"] = "DuplicateName" });

            long? copyFrom = create.Value<long?>("copyFromTemplateId");
            // When copyFromTemplateId is given it takes precedence, and any scheduleType or
            // configuration in the request is ignored.
            if (copyFrom != null)
            {
                var source = PanelScheduleTemplateShared.RequireTemplate(doc, copyFrom.Value, "create.copyFromTemplateId");
                // The copy is created with the source's type and configuration, then takes its
                // content from the source.
                var neu = PanelScheduleTemplate.Create(doc, source.GetPanelScheduleType(),
                    source.GetTableData().PanelConfiguration, name);
                neu.CopyFrom(doc, source);
                // The name is assigned again after CopyFrom, so the requested name is the one the
                // copy ends with, whatever CopyFrom carried over.
                neu.Name = name;
                return neu;
            }

            // Without a source, scheduleType is required, and configuration falls back to
            // oneColumn when it is missing or null.
            var type = ParseType(create.Value<string>("scheduleType"));
            var config = ParseConfig(create.Value<string>("configuration") ?? "oneColumn");
            // Revit decides which type and configuration pairs are valid; a refused pair is
            // reported with kind InvalidConfiguration before any template is created.
            if (!PanelScheduleTemplate.IsValidPanelConfiguration(type, config))
                throw new McpException(McpError.InvalidParams,
                    $"A {PanelScheduleTemplateShared.TypeName(type)} template cannot have configuration {PanelScheduleTemplateShared.ConfigName(config)} (switchboard and data templates are oneColumn).",
                    new JObject { ["kind"] = "InvalidConfiguration" });

            return PanelScheduleTemplate.Create(doc, type, config, name);
        }

        /// <summary>
        /// Matching ignores case and surrounding whitespace. A null input gives a null switch
        /// value, which falls to the discard arm and throws.
        /// </summary>
        private static PanelScheduleType ParseType(string s) => s?.Trim().ToLowerInvariant() switch
        {
            "branch" => PanelScheduleType.Branch,
            "switchboard" => PanelScheduleType.Switchboard,
            "data" => PanelScheduleType.Data,
            _ => throw new McpException(McpError.InvalidParams, "create needs copyFromTemplateId, or scheduleType: branch, switchboard or data.")
        };

        /// <summary>
        /// The input is compared, ignoring case, with ConfigName of each of the three
        /// configurations, and the first match is returned. The caller always passes a non-null
        /// string because it defaults to oneColumn.
        /// </summary>
        private static PanelConfiguration ParseConfig(string s)
        {
            foreach (var c in new[] { PanelConfiguration.OneColumn, PanelConfiguration.TwoColumnsCircuitsAcross, PanelConfiguration.TwoColumnsCircuitsDown })
                if (string.Equals(PanelScheduleTemplateShared.ConfigName(c), s.Trim(), StringComparison.OrdinalIgnoreCase)) return c;
            throw new McpException(McpError.InvalidParams, $"create.configuration '{s}' is not oneColumn, twoColumnsCircuitsAcross or twoColumnsCircuitsDown.");
        }

        // ---------- operations ----------

        private static JObject Apply(Document doc, PanelScheduleTemplate t, JObject o, string where)
        {
            string op = o.Value<string>("op");
            // Every name in Ops has a case here, so the default arm is reached only if the two
            // lists stop matching.
            switch (op)
            {
                case "rename": return Rename(doc, t, o, where);
                case "setSlots": return SetSlots(t, o, where);
                case "setSectionHidden": return SetSectionHidden(t, o, where);
                case "setCell": return SetCell(doc, t, o, where);
                case "setCellStyle": return SetCellStyle(doc, t, o, where);
                case "insertRow": return RowOrColumn(t, o, where, row: true, insert: true);
                case "removeRow": return RowOrColumn(t, o, where, row: true, insert: false);
                case "insertColumn": return RowOrColumn(t, o, where, row: false, insert: true);
                case "removeColumn": return RowOrColumn(t, o, where, row: false, insert: false);
                case "setColumnWidth": return SetColumnWidth(t, o, where);
                case "setRowHeight": return SetRowHeight(t, o, where);
                case "merge": return Merge(t, o, where);
                case "unmerge": return Unmerge(t, o, where);
                case "insertBodyColumn": return InsertBodyColumn(doc, t, o, where);
                case "setBodyColumn": return SetBodyColumn(doc, t, o, where);
                case "removeBodyColumn": return RemoveBodyColumn(t, o, where);
                default: throw new McpException(McpError.InvalidParams, $"{where}: unknown operation.");
            }
        }

        private static JObject Rename(Document doc, PanelScheduleTemplate t, JObject o, string where)
        {
            string name = o.Value<string>("name")?.Trim();
            if (string.IsNullOrEmpty(name)) throw new McpException(McpError.InvalidParams, $"{where}: name is required.");
            // The template being renamed is excluded from the clash check, so changing only the
            // case of its own name is allowed.
            bool taken = PanelScheduleTemplateShared.AllTemplates(doc)
                .Any(x => x.Id != t.Id && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (taken)
                throw new McpException(McpError.InvalidParams, $"{where}: a template named '{name}' already exists.",
                    new JObject { ["kind"] = "DuplicateName" });

            string old = t.Name;
            t.Name = name;
            return new JObject { ["from"] = old, ["to"] = t.Name };
        }

        private static JObject SetSlots(PanelScheduleTemplate t, JObject o, string where)
        {
            // Slots must lie in 1..1000; values outside that range are refused before the table
            // data is touched.
            int n = o.Value<int?>("slots") ?? throw new McpException(McpError.InvalidParams, $"{where}: slots is required.");
            if (n < 1 || n > 1000) throw new McpException(McpError.InvalidParams, $"{where}: slots must be between 1 and 1000.");
            // GetTableData returns data to modify; changes take effect only when written back
            // through SetTableData.
            var data = t.GetTableData();
            int old = data.NumberOfSlots;
            // UpdateCircuitTableForTemplate re-derives the body's circuit rows from the slot count.
            data.UpdateCircuitTableForTemplate(data.PhaseLoadType, n, data.PhasesAsCurrents);
            t.SetTableData(data);
            // to is read back after SetTableData, so it reports the slot count the template
            // actually holds.
            return new JObject { ["from"] = old, ["to"] = t.GetTableData().NumberOfSlots };
        }

        private static JObject SetSectionHidden(PanelScheduleTemplate t, JObject o, string where)
        {
            var st = PanelScheduleTemplateShared.ParseSection(o.Value<string>("section"), $"{where}.section");
            // The body is refused, so only the other sections can be hidden or shown.
            if (st == SectionType.Body) throw new McpException(McpError.InvalidParams, $"{where}: the body cannot be hidden.");
            bool hidden = o.Value<bool?>("hidden") ?? throw new McpException(McpError.InvalidParams, $"{where}: hidden is required.");
            var data = t.GetTableData();
            data.UpdateIsSectionHidden(st, hidden);
            t.SetTableData(data);
            return new JObject { ["section"] = PanelScheduleTemplateShared.SectionName(st), ["hidden"] = hidden };
        }

        /// <summary>
        /// Parses the section name, then returns both the section type and that section's table
        /// data. Every cell, row and column handler uses the data to check bounds and make its
        /// edits.
        /// </summary>
        private static (SectionType st, TableSectionData s) Section(PanelScheduleTemplate t, JObject o, string where)
        {
            var st = PanelScheduleTemplateShared.ParseSection(o.Value<string>("section"), $"{where}.section");
            return (st, t.GetSectionData(st));
        }

        /// <summary>
        /// Reads a required row number and checks it against the section's inclusive range.
        /// allowEnd also accepts one past the last row, for inserting at the end. For example, with
        /// rows 0..5, allowEnd accepts 6 and refuses 7, and the message still names 0..5.
        /// </summary>
        private static int Row(TableSectionData s, JObject o, string key, string where, bool allowEnd = false)
        {
            int r = o.Value<int?>(key) ?? throw new McpException(McpError.InvalidParams, $"{where}: {key} is required.");
            int end = s.LastRowNumber + (allowEnd ? 1 : 0);
            if (r < s.FirstRowNumber || r > end)
                throw new McpException(McpError.InvalidParams, $"{where}: {key} {r} is outside the section (rows {s.FirstRowNumber}..{s.LastRowNumber}).",
                    new JObject { ["kind"] = "OutOfRange" });
            return r;
        }

        /// <summary>
        /// Same check as Row, for columns: the range is inclusive, and allowEnd also accepts
        /// LastColumnNumber + 1.
        /// </summary>
        private static int Col(TableSectionData s, JObject o, string key, string where, bool allowEnd = false)
        {
            int c = o.Value<int?>(key) ?? throw new McpException(McpError.InvalidParams, $"{where}: {key} is required.");
            int end = s.LastColumnNumber + (allowEnd ? 1 : 0);
            if (c < s.FirstColumnNumber || c > end)
                throw new McpException(McpError.InvalidParams, $"{where}: {key} {c} is outside the section (columns {s.FirstColumnNumber}..{s.LastColumnNumber}).",
                    new JObject { ["kind"] = "OutOfRange" });
            return c;
        }

        /// <summary>
        /// Only body rows are checked. A row inside the body's circuit range is refused, because
        /// those cells are changed through the body-column operations.
        /// </summary>
        private static void RefuseCircuitRow(SectionType st, TableSectionData s, int r, string where)
        {
            if (st != SectionType.Body) return;
            var rows = PanelScheduleTemplateShared.ReadBodyRows(s);
            if (rows.IsCircuitRow(r))
                throw new McpException(McpError.InvalidParams,
                    $"{where}: row {r} is a circuit row of the body ({rows.FirstCircuitRow}..{rows.LastCircuitRow}). Circuit rows are edited a whole column at a time: insertBodyColumn / setBodyColumn / removeBodyColumn.",
                    new JObject { ["kind"] = "BodyCircuitRow" });
        }

        private static JObject SetCell(Document doc, PanelScheduleTemplate t, JObject o, string where)
        {
            var (st, s) = Section(t, o, where);
            int r = Row(s, o, "row", where);
            int c = Col(s, o, "column", where);
            RefuseCircuitRow(st, s, r, where);

            // Counts the given choices, where clear only counts when it is true. For example, text
            // "A" with clear:true gives 2 and is refused, and clear:false on its own gives 0.
            int choices = (o["text"] != null ? 1 : 0) + (o["parameter"] != null ? 1 : 0)
                + ((o.Value<bool?>("clear") ?? false) ? 1 : 0);
            if (choices != 1)
                throw new McpException(McpError.InvalidParams, $"{where}: pass exactly one of text, parameter or clear:true.");

            var formatted = new JObject { ["section"] = PanelScheduleTemplateShared.SectionName(st), ["row"] = r, ["column"] = c };
            if (o["parameter"] != null)
            {
                // The cell is bound with the section's own category.
                var pid = PanelScheduleTemplateShared.ResolveParam(doc, s, st, c, o["parameter"], where);
                // The cell is bound to the resolved parameter, using the category that
                // SectionCategory reports for this section.
                s.SetCellParamIdAndCategoryId(r, c, pid, PanelScheduleTemplateShared.SectionCategory(s, st));
                formatted["parameter"] = PanelScheduleTemplateShared.ParamJson(doc, pid);
            }
            else
            {
                // The text path and the clear path share this branch: clear writes an empty Text
                // cell, and a JSON null text also becomes "".
                string text = o["text"] == null ? "" : o.Value<string>("text") ?? "";
                s.SetCellType(r, c, CellType.Text);
                s.SetCellText(r, c, text);
                formatted["text"] = text;
            }
            return formatted;
        }

        private static JObject SetCellStyle(Document doc, PanelScheduleTemplate t, JObject o, string where)
        {
            var (st, s) = Section(t, o, where);
            var style = o["style"] as JObject;
            if (style == null || style.Count == 0) throw new McpException(McpError.InvalidParams, $"{where}: style is required.");

            int r = Row(s, o, "row", where);
            int c = Col(s, o, "column", where);
            // toRow and toColumn default to row and column, so the range defaults to a single
            // cell.
            int toR = o["toRow"] != null ? Row(s, o, "toRow", where) : r;
            int toC = o["toColumn"] != null ? Col(s, o, "toColumn", where) : c;
            if (toR < r || toC < c) throw new McpException(McpError.InvalidParams, $"{where}: toRow / toColumn must not be before row / column.");

            // Every row is checked before any cell is styled, so a range that touches a circuit
            // row is refused without styling any of its cells.
            for (int rr = r; rr <= toR; rr++) RefuseCircuitRow(st, s, rr, where);

            for (int rr = r; rr <= toR; rr++)
                for (int cc = c; cc <= toC; cc++)
                    PanelScheduleTemplateShared.ApplyStyle(doc, s, rr, cc, style, where);

            // cellCount is the rectangle's area: rows 2..4 and columns 1..3 give 3 × 3 = 9 cells.
            return new JObject
            {
                ["section"] = PanelScheduleTemplateShared.SectionName(st),
                ["rows"] = $"{r}..{toR}", ["columns"] = $"{c}..{toC}",
                ["cellCount"] = (toR - r + 1) * (toC - c + 1)
            };
        }

        private static JObject RowOrColumn(PanelScheduleTemplate t, JObject o, string where, bool row, bool insert)
        {
            var (st, s) = Section(t, o, where);
            // The body is refused for both rows and columns, with a message pointing to setSlots
            // or the body-column operations.
            if (st == SectionType.Body)
                throw new McpException(McpError.InvalidParams,
                    (row
                        ? (where + ": the body's rows come from the slot count (setSlots), not from inserting or removing rows.")
                        : (where + ": body columns go through insertBodyColumn / removeBodyColumn, which keep a two-column template's halves matched.")),
                    new JObject { ["kind"] = "UseBodyOperation" });

            var formatted = new JObject { ["section"] = PanelScheduleTemplateShared.SectionName(st) };
            // A refusal names the row or column it was refused at.
            string rowOrColumn = row ? "row" : "column";
            if (row)
            {
                // An insert may go at the end: a new last row. A remove must name an existing row.
                int r = insert ? (o["at"] != null ? Row(s, o, "at", where, true) : s.LastRowNumber + 1) : Row(s, o, "row", where);
                // CanInsertRow and CanRemoveRow are checked first, so a refusal comes back as
                // OperationRefused naming the position, not as a Revit exception.
                if (insert) { if (!s.CanInsertRow(r)) throw Refused(where, $"{rowOrColumn} {r}"); s.InsertRow(r); }
                else { if (!s.CanRemoveRow(r)) throw Refused(where, $"{rowOrColumn} {r}"); s.RemoveRow(r); }
                formatted["row"] = r;
            }
            else
            {
                // Columns follow the same rules as rows: at is optional for an insert and defaults
                // to after the last column, while a remove needs column.
                int c = insert ? (o["at"] != null ? Col(s, o, "at", where, true) : s.LastColumnNumber + 1) : Col(s, o, "column", where);
                if (insert) { if (!s.CanInsertColumn(c)) throw Refused(where, $"{rowOrColumn} {c}"); s.InsertColumn(c); }
                else { if (!s.CanRemoveColumn(c)) throw Refused(where, $"{rowOrColumn} {c}"); s.RemoveColumn(c); }
                formatted["column"] = c;
            }
            return formatted;
        }

        /// <summary>
        /// Builds the refusal exception without throwing it; each caller throws what this returns.
        /// </summary>
        private static McpException Refused(string where, string what) => new McpException(McpError.InvalidParams,
            $"{where}: Revit does not allow this at {what}. Nothing was changed.",
            new JObject { ["kind"] = "OperationRefused" });

        private static JObject SetColumnWidth(PanelScheduleTemplate t, JObject o, string where)
        {
            var (st, s) = Section(t, o, where);
            // The body is refused here, so a body column's width is changed only through
            // setBodyColumn, which can also change its mirror.
            if (st == SectionType.Body)
                throw new McpException(McpError.InvalidParams, $"{where}: body column widths go through setBodyColumn widthInches / widthMm, which keeps a two-column template's halves matched.",
                    new JObject { ["kind"] = "UseBodyOperation" });
            int c = Col(s, o, "column", where);
            double inches = RequirePaper(o, "width", where);
            // The width is taken in paper inches and stored in feet.
            s.SetColumnWidth(c, inches / MepCurveShared.InchesPerFoot);
            return new JObject { ["section"] = PanelScheduleTemplateShared.SectionName(st), ["column"] = c, [McpUnits.PaperKey("width")] = McpUnits.Paper(inches) };
        }

        /// <summary>
        /// Applies to any section; unlike setCell and merge, it does not refuse the body's circuit
        /// rows.
        /// </summary>
        private static JObject SetRowHeight(PanelScheduleTemplate t, JObject o, string where)
        {
            var (st, s) = Section(t, o, where);
            int r = Row(s, o, "row", where);
            double inches = RequirePaper(o, "height", where);
            s.SetRowHeight(r, inches / MepCurveShared.InchesPerFoot);
            return new JObject { ["section"] = PanelScheduleTemplateShared.SectionName(st), ["row"] = r, [McpUnits.PaperKey("height")] = McpUnits.Paper(inches) };
        }

        /// <summary>
        /// Reads the stem as inches or millimetres through McpUnits.ReadPaper and requires more
        /// than 0 and at most 120 inches, so 0 and 121 are both refused.
        /// </summary>
        private static double RequirePaper(JObject o, string stem, string where)
        {
            var inches = McpUnits.ReadPaper(o, stem, where)
                ?? throw new McpException(McpError.InvalidParams, $"{where}: {stem}Inches (or {stem}Mm) is required.");
            if (inches <= 0 || inches > 120) throw new McpException(McpError.InvalidParams, $"{where}: {stem} must be a positive paper size, at most 120 in (3048 mm).");
            return inches;
        }

        private static JObject Merge(PanelScheduleTemplate t, JObject o, string where)
        {
            var (st, s) = Section(t, o, where);
            // All four corners are required. row and column are the top-left corner, and toRow and
            // toColumn the bottom-right.
            int r = Row(s, o, "row", where), c = Col(s, o, "column", where);
            int rr = Row(s, o, "toRow", where), cc = Col(s, o, "toColumn", where);
            // The rectangle must run forward and hold more than one cell. For example, (1,1) to
            // (1,1) is refused, while (1,1) to (1,3) merges three cells.
            if (rr < r || cc < c || (r == rr && c == cc))
                throw new McpException(McpError.InvalidParams, $"{where}: toRow / toColumn must cover more than one cell, after row / column.");
            for (int row = r; row <= rr; row++) RefuseCircuitRow(st, s, row, where);
            // Circuit rows are refused first, row by row, so the merge is attempted only outside
            // the body's circuit range.
            s.MergeCells(new TableMergedCell(r, c, rr, cc));
            return new JObject { ["section"] = PanelScheduleTemplateShared.SectionName(st), ["from"] = $"{r},{c}", ["to"] = $"{rr},{cc}" };
        }

        private static JObject Unmerge(PanelScheduleTemplate t, JObject o, string where)
        {
            var (st, s) = Section(t, o, where);
            int r = Row(s, o, "row", where), c = Col(s, o, "column", where);
            // The merge containing the cell; a cell that is not merged changes nothing.
            var m = s.GetMergedCell(r, c);
            // A null result or a one-cell extent means the cell is not merged; that returns
            // wasMerged false and changes nothing.
            if (m == null || (m.Bottom == m.Top && m.Right == m.Left))
                return new JObject { ["section"] = PanelScheduleTemplateShared.SectionName(st), ["row"] = r, ["column"] = c, ["wasMerged"] = false };
            // The merge is undone by setting a one-cell merged cell at the merge's top-left
            // corner. The response reports the extent the merge had before.
            s.SetMergedCell(m.Top, m.Left, new TableMergedCell(m.Top, m.Left, m.Top, m.Left));
            return new JObject { ["section"] = PanelScheduleTemplateShared.SectionName(st), ["from"] = $"{m.Top},{m.Left}", ["to"] = $"{m.Bottom},{m.Right}", ["wasMerged"] = true };
        }


        // ---------- body columns ----------
        //
        // A body column is one circuit column: the heading, the parameter each circuit cell shows, and
        // the width.

        private static void SetColumnParam(TableSectionData b, int c, ElementId pid, ElementId cat)
        {
            // The text and the parameter-free state of each heading and trailing cell are recorded
            // before the column-wide binding. Afterwards the cells that had no parameter get their
            // text back as Text cells, so only cells that were already bound keep the new binding.
            var b0 = PanelScheduleTemplateShared.ReadBodyRows(b);
            var rows = b0.HeadingRows.Concat(b0.TrailingRows)
                .Select(r => (r, text: PanelScheduleTemplateShared.Safe(() => b.GetCellText(r, c)) ?? "",
                              plain: PanelScheduleTemplateShared.CellParam(b, r, c) == null)).ToList();
            b.SetCellParamIdAndCategoryId(c, pid, cat);
            foreach (var (r, text, plain) in rows)
            {
                if (!plain) continue;
                b.SetCellType(r, c, CellType.Text);
                b.SetCellText(r, c, text);
            }
        }

        private static void SetHeading(TableSectionData b, int c, string heading)
        {
            var b0 = PanelScheduleTemplateShared.ReadBodyRows(b);
            // A negative HeadingRow means the body has no heading row, and then nothing is
            // written. A null heading is written as "".
            if (b0.HeadingRow < 0) return;
            b.SetCellType(b0.HeadingRow, c, CellType.Text);
            b.SetCellText(b0.HeadingRow, c, heading ?? "");
        }

        private static void StyleColumn(Document doc, TableSectionData b, int c, JObject style, string where)
        {
            var b0 = PanelScheduleTemplateShared.ReadBodyRows(b);
            // Styles only the circuit rows. The r >= 0 test stops the loop at once when
            // FirstCircuitRow is negative, which means there are no circuit rows.
            for (int r = b0.FirstCircuitRow; r >= 0 && r <= b0.LastCircuitRow; r++)
                PanelScheduleTemplateShared.ApplyStyle(doc, b, r, c, style, where);
        }

        private static int BodyColumn(TableSectionData b, JObject o, string key, string where, bool allowEnd = false)
            => Col(b, o, key, where, allowEnd);

        /// <summary>
        /// mirror defaults to true, so two-column templates change both halves unless the request
        /// sets mirror to false.
        /// </summary>
        private static bool Mirror(JObject o) => o.Value<bool?>("mirror") ?? true;

        private static JObject InsertBodyColumn(Document doc, PanelScheduleTemplate t, JObject o, string where)
        {
            var b = t.GetSectionData(SectionType.Body);
            var rows = PanelScheduleTemplateShared.ReadBodyRows(b);
            // A body without circuit rows has no column for the new parameter to fill, so the
            // insert is refused.
            if (rows.FirstCircuitRow < 0) throw new McpException(McpError.InvalidParams, $"{where}: this template's body has no circuit rows to add a column to.");

            int at = BodyColumn(b, o, "at", where, allowEnd: true);
            if (o["parameter"] == null) throw new McpException(McpError.InvalidParams, $"{where}: parameter is required (the circuit parameter the column shows).");
            // A missing width falls back to DefaultBodyColumnWidthInches; the same 0..120 inch
            // bound as RequirePaper then applies.
            double inches = McpUnits.ReadPaper(o, "width", where) ?? DefaultBodyColumnWidthInches;
            if (inches <= 0 || inches > 120) throw new McpException(McpError.InvalidParams, $"{where}: the width must be a positive paper size (widthInches, or widthMm), at most 120 in.");

            var cat = PanelScheduleTemplateShared.SectionCategory(b, SectionType.Body);
            // The parameter is resolved against the body's first column, because the new column
            // does not exist yet.
            var pid = PanelScheduleTemplateShared.ResolveParam(doc, b, SectionType.Body, b.FirstColumnNumber, o["parameter"], where);

            // On a two-column template a column also goes in at its mirror position, with the
            // same parameter, heading and width.
            var cols = new List<int> { at };
            if (Mirror(o) && PanelScheduleTemplateShared.IsTwoColumn(t))
            {
                // The mirror position counts from the right as at counts from the left. With
                // columns 0..9, at 2 gives 0 + 9 + 1 - 2 = 8. At the centre, at 5 gives 5, so only
                // one column is inserted.
                int mirror = b.FirstColumnNumber + b.LastColumnNumber + 1 - at;
                if (mirror != at) cols.Add(mirror);
            }
            // Right to left, so an earlier insert does not shift the next one's position.
            cols = cols.OrderByDescending(p => p).ToList();
            foreach (int c in cols)
            {
                // If the second insert is refused after the first has succeeded, the exception
                // makes Run roll back the whole group.
                if (!b.CanInsertColumn(c)) throw Refused(where, $"column {c}");
                b.InsertColumn(c);
            }

            // Of a mirrored pair the right column was moved one along by the left one's insert.
            var results = cols.Count == 2 ? new List<int> { cols[1], cols[0] + 1 } : new List<int> { cols[0] };
            foreach (int c in results)
            {
                SetColumnParam(b, c, pid, cat);
                // The heading falls back to the parameter's name when none is given.
                SetHeading(b, c, o.Value<string>("heading") ?? PanelScheduleTemplateShared.ParamName(doc, pid));
                b.SetColumnWidth(c, inches / MepCurveShared.InchesPerFoot);
                if (o["style"] is JObject st) StyleColumn(doc, b, c, st, where);
            }

            return new JObject { ["columns"] = new JArray(results), ["parameter"] = PanelScheduleTemplateShared.ParamJson(doc, pid), [McpUnits.PaperKey("width")] = McpUnits.Paper(inches) };
        }

        private static JObject SetBodyColumn(Document doc, PanelScheduleTemplate t, JObject o, string where)
        {
            var b = t.GetSectionData(SectionType.Body);
            var rows = PanelScheduleTemplateShared.ReadBodyRows(b);
            if (rows.FirstCircuitRow < 0) throw new McpException(McpError.InvalidParams, $"{where}: this template's body has no circuit rows.");

            int c = BodyColumn(b, o, "column", where);
            // At least one of the four changes is required; a request with none of them is
            // refused.
            if (o["parameter"] == null && o["heading"] == null && !McpUnits.HasPaper(o, "width") && o["style"] == null)
                throw new McpException(McpError.InvalidParams, $"{where}: pass at least one of parameter, heading, widthInches (or widthMm), style.");

            var cols = new List<int> { c };
            // A negative result from MirrorColumn means there is no matching column, and then only
            // the named column is changed.
            int mirror = Mirror(o) ? PanelScheduleTemplateShared.MirrorColumn(t, b, rows, c) : -1;
            if (mirror >= 0) cols.Add(mirror);

            var cat = PanelScheduleTemplateShared.SectionCategory(b, SectionType.Body);
            // The parameter is resolved against the named column. It stays null when no parameter
            // is given, and the binding step is then skipped.
            var pid = o["parameter"] != null ? PanelScheduleTemplateShared.ResolveParam(doc, b, SectionType.Body, c, o["parameter"], where) : null;
            double? width = McpUnits.ReadPaper(o, "width", where);
            if (width != null && (width <= 0 || width > 120)) throw new McpException(McpError.InvalidParams, $"{where}: the width must be a positive paper size (widthInches, or widthMm), at most 120 in.");

            // Each requested change is applied to the named column and to its mirror alike, so
            // both halves stay matched.
            foreach (var col in cols)
            {
                if (pid != null) SetColumnParam(b, col, pid, cat);
                if (o["heading"] != null) SetHeading(b, col, o.Value<string>("heading"));
                if (width != null) b.SetColumnWidth(col, width.Value / MepCurveShared.InchesPerFoot);
                if (o["style"] is JObject st) StyleColumn(doc, b, col, st, where);
            }

            var result = new JObject { ["columns"] = new JArray(cols) };
            if (pid != null) result["parameter"] = PanelScheduleTemplateShared.ParamJson(doc, pid);
            // The note appears only when a mirror was wanted on a two-column template but none was
            // found.
            if (mirror < 0 && PanelScheduleTemplateShared.IsTwoColumn(t) && Mirror(o))
                result["note"] = "No mirror column was changed: the column across from this one shows a different parameter (or this is a middle phase column).";
            return result;
        }

        private static JObject RemoveBodyColumn(PanelScheduleTemplate t, JObject o, string where)
        {
            var b = t.GetSectionData(SectionType.Body);
            var rows = PanelScheduleTemplateShared.ReadBodyRows(b);
            int c = BodyColumn(b, o, "column", where);
            // The named column and, when a mirror is found and wanted, the mirror are removed
            // together.
            var cols = new List<int> { c };
            int mirror = Mirror(o) ? PanelScheduleTemplateShared.MirrorColumn(t, b, rows, c) : -1;
            if (mirror >= 0) cols.Add(mirror);

            // Removing the higher index first keeps the lower one in place. For example, 9 is
            // removed before 2, so column 2 is still the intended column.
            foreach (int col in cols.OrderByDescending(x => x))
            {
                if (!b.CanRemoveColumn(col)) throw Refused(where, $"column {col}");
                b.RemoveColumn(col);
            }
            // The response lists the removed columns by their original numbers, in ascending
            // order.
            return new JObject { ["columns"] = new JArray(cols.OrderBy(x => x)) };
        }
    }
}
