/*
 * Edits the print graphics of categories and their subcategories through two entry points that
 * share one routine. Object-style mode takes category rows with optional subcategory, cut weight
 * and material. Line-style mode targets subcategories of the Lines category by name. Work runs in
 * two phases. First every style row and delete entry is checked outside any transaction, errors
 * are gathered, and one exception carries all of them. Then a single write scope creates missing
 * subcategories, applies the edits, runs the deletions, regenerates and builds the reply rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Edit how model categories and line styles print: projection and cut line weight, line colour,
    /// material, and line pattern — for existing categories and their subcategories. Subcategories
    /// can be created on request; those that are not built into Revit can be deleted.
    /// </summary>
    internal static class EditObjectStylesTool
    {
        public static Task<JToken> ObjectStyleAsync(JObject? args) => Run(args, lineStyles: false);
        public static Task<JToken> LineStyleAsync(JObject? args) => Run(args, lineStyles: true);

        /// <summary>
        /// lineStyles switches the input keys, the target parent, which fields are read and the
        /// shape of the reply.
        /// </summary>
        private static Task<JToken> Run(JObject? args, bool lineStyles)
        {
            args ??= new JObject();
            // Entries in "styles" that are not JSON objects are silently dropped rather than
            // reported.
            var rows = (args["styles"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            var deletes = (args[lineStyles ? "delete" : "deleteSubcategories"] as JArray)?.ToList() ??
                          new List<JToken>();
            if (rows.Count == 0 && deletes.Count == 0)
                throw new McpException(JsonRpc.InvalidParams,
                    lineStyles ? "Pass styles [{name, …}] and/or delete [names]." :
                        "Pass styles [{category, subcategory?, …}] and/or deleteSubcategories.");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;

                // In line-style mode every row and delete resolves against this one parent
                // category.
                Category? linesCat = lineStyles ? ProjectSettingsShared.LinesCategory(doc) : null;

                // ── decide what each row targets ─────────────────────────────
                var edits = new List<StyleEdit>();
                var errors = new List<string>();
                // Each row's McpException is caught and recorded, so one call reports every bad
                // row instead of stopping at the first.
                for (int i = 0; i < rows.Count; i++)
                {
                    JObject r = rows[i];
                    var e = new StyleEdit { At = $"styles[{i}]" };
                    try
                    {
                        if (lineStyles)
                        {
                            // A line-style row always names a subcategory; the Lines category
                            // itself is never the target.
                            e.Parent = linesCat!;
                            e.SubName = (r.Value<string>("name") ?? "").Trim();
                            if (e.SubName.Length == 0)
                                throw new McpException(JsonRpc.InvalidParams, $"{e.At}.name is required.");
                        }
                        else
                        {
                            e.Parent = ProjectSettingsShared.ResolveCategory(doc, r.Value<string>("category"),
                                $"{e.At}.category");
                            // A subcategory given as the category is edited through its parent, by name.
                            if (e.Parent.Parent is not null)
                            {
                                // For example, a category that resolves to a subcategory X under
                                // Walls becomes Parent = Walls, SubName = "X". An explicit
                                // "subcategory" below then replaces that name.
                                e.SubName = e.Parent.Name;
                                e.Parent = e.Parent.Parent;
                            }
                            var sub = r.Value<string>("subcategory");
                            if (!string.IsNullOrWhiteSpace(sub)) e.SubName = sub.Trim();
                        }
                        e.Create = r.Value<bool?>("create") == true;
                        // A missing subcategory is only accepted with create:true under a parent
                        // that allows subcategories. The creation itself waits for the write
                        // phase.
                        if (e.SubName is not null && ProjectSettingsShared.FindSubcategory(e.Parent, e.SubName) is null)
                        {
                            if (!e.Create)
                                throw new McpException(JsonRpc.InvalidParams,
                                    $"{e.At}: '{e.Parent.Name}' has no subcategory '{e.SubName}'; " +
                                    "pass create:true to make it.");
                            if (!e.Parent.CanAddSubcategory)
                                throw new McpException(JsonRpc.InvalidParams,
                                    $"{e.At}: Revit does not allow subcategories under '{e.Parent.Name}'.");
                        }

                        var proj = r.Value<int?>(lineStyles ? "lineWeight" : "projectionLineWeight");
                        if (proj is not null)
                            e.Projection = ProjectSettingsShared.CheckLineWeight(proj.Value,
                                e.At + (lineStyles ? ".lineWeight" : ".projectionLineWeight"));
                        if (!lineStyles)
                        {
                            var cut = r.Value<int?>("cutLineWeight");
                            if (cut is not null) e.Cut = ProjectSettingsShared.CheckLineWeight(cut.Value,
                                e.At + ".cutLineWeight");
                            // Checked only when a cut weight was actually given, so rows for uncut
                            // categories still pass without one.
                            if (e.Cut is not null && !e.Parent.IsCuttable)
                                throw new McpException(JsonRpc.InvalidParams,
                                    $"{e.At}.cutLineWeight: '{e.Parent.Name}' is not cut by views, so it " +
                                    "has no cut line weight.");
                            // 0 or less clears the material.
                            if (r["materialId"] is not null)
                            {
                                // InvalidElementId is kept as a sentinel meaning "clear", distinct
                                // from null, which means "leave the material alone".
                                long mid = r.Value<long>("materialId");
                                e.Material = mid > 0
                                    ? doc.GetElement(mid.MakeElementId()) is Autodesk.Revit.DB.Material m
                                        ? m.Id
                                        : throw new McpException(JsonRpc.InvalidParams,
                                            $"{e.At}.materialId {mid} is not a material.",
                                            new JObject { ["kind"] = "NotAMaterial" })
                                    : ElementId.InvalidElementId;
                            }
                        }
                        if (r["lineColor"] is not null)
                            e.Color = ProjectSettingsShared.ParseColor(r.Value<string>("lineColor"),
                                e.At + ".lineColor");
                        if (r["linePattern"] is not null)
                            e.Pattern = ProjectSettingsShared.ResolveLinePattern(doc, r.Value<string>("linePattern"),
                                e.At + ".linePattern");

                        edits.Add(e);
                    }
                    catch (McpException ex) { errors.Add(ex.Message); }
                }

                // Each delete target is paired with the label used in the reply: the bare name for
                // line styles, "Parent: Sub" for object styles.
                var toDelete = new List<(string Name, Category Cat)>();
                var notFound = new JArray();
                for (int i = 0; i < deletes.Count; i++)
                {
                    try
                    {
                        Category parent;
                        string? subName;
                        if (lineStyles)
                        {
                            parent = linesCat!;
                            // Line-style deletes are plain names; any token is turned into text
                            // and trimmed.
                            subName = deletes[i]?.ToString()?.Trim();
                        }
                        else
                        {
                            var item = deletes[i] as JObject ??
                                       throw new McpException(JsonRpc.InvalidParams,
                                           $"deleteSubcategories[{i}] must be {{category, subcategory}}.");
                            parent = ProjectSettingsShared.ResolveCategory(doc, item.Value<string>("category"),
                                $"deleteSubcategories[{i}].category");
                            subName = item.Value<string>("subcategory")?.Trim();
                        }
                        var sub = ProjectSettingsShared.FindSubcategory(parent, subName);
                        // A name that is not found goes to notFound instead of errors, so it does
                        // not block the other changes.
                        if (sub is null) { notFound.Add(lineStyles ? subName : $"{parent.Name}: {subName}"); continue; }
                        // Built-in categories have negative ids.
                        if (sub.Id.GetIdValue() < 0)
                            throw new McpException(JsonRpc.InvalidParams,
                                $"'{sub.Name}' is built into Revit and cannot be deleted.");
                        toDelete.Add((lineStyles ? sub.Name : $"{parent.Name}: {sub.Name}", sub));
                    }
                    catch (McpException ex) { errors.Add(ex.Message); }
                }

                // The call is all or nothing: any row or delete error aborts before the write
                // scope opens, so nothing in the document changes. Messages are joined with
                // spaces.
                if (errors.Count > 0)
                    throw new McpException(JsonRpc.InvalidParams, string.Join(" ", errors),
                        new JObject { ["kind"] = "BadStyle" });

                var after = new JArray();
                var created = new JArray();
                var deleted = new JArray();
                var applied = new List<Category>();

                JObject body = McpWriteScope.Write(uiapp, doc, lineStyles ? "Edit line styles" : "Edit object styles", () =>
                {
                    foreach (StyleEdit e in edits)
                    {
                        Category target = e.Parent;
                        if (e.SubName is not null)
                        {
                            // Looked up again because an earlier row in this same call may already
                            // have created the subcategory. Two rows creating the same name
                            // therefore create it once.
                            target = ProjectSettingsShared.FindSubcategory(e.Parent, e.SubName);
                            if (target is null)
                            {
                                target = doc.Settings.Categories.NewSubcategory(e.Parent, e.SubName);
                                created.Add(lineStyles ? e.SubName : $"{e.Parent.Name}: {e.SubName}");
                            }
                        }
                        if (e.Projection is { } p)
                            target.SetLineWeight(p, GraphicsStyleType.Projection);
                        if (e.Cut is { } c)
                            target.SetLineWeight(c, GraphicsStyleType.Cut);
                        if (e.Color is not null) target.LineColor = e.Color;
                        // The pattern is applied to projection graphics only.
                        if (e.Pattern is not null) target.SetLinePatternId(e.Pattern, GraphicsStyleType.Projection);
                        // Null leaves the material as it is; the InvalidElementId sentinel clears
                        // it to null.
                        if (e.Material is not null)
                            target.Material = e.Material == ElementId.InvalidElementId
                                ? null
                                : doc.GetElement(e.Material) as Autodesk.Revit.DB.Material;
                        // A category edited by two rows is listed twice and so gets two rows in
                        // the reply.
                        applied.Add(target);
                    }

                    // Deletions run after all edits, inside the same transaction.
                    foreach (var doomed in toDelete)
                    {
                        string name = doomed.Name;
                        Category sub = doomed.Cat;
                        int lines = 0;
                        if (lineStyles)
                        {
                            // Count the lines drawn in this style before it goes.
                            ElementId? gs = sub.GetGraphicsStyle(GraphicsStyleType.Projection)?.Id;
                            // A line counts when its LineStyle is the subcategory's projection
                            // graphics style.
                            if (gs is not null)
                                lines = new FilteredElementCollector(doc).OfClass(typeof(CurveElement))
                                    .Cast<CurveElement>().Count(x => x.LineStyle?.Id == gs);
                        }
                        // The returned ids include whatever Revit removed along with the
                        // subcategory, so the count can exceed one.
                        var removed = doc.Delete(sub.Id);
                        var row = new JObject { ["name"] = name };
                        if (lineStyles) row["linesUsingIt"] = lines;
                        row["deletedElementCount"] = removed.Count;
                        deleted.Add(row);
                    }

                    // Regenerate before reading the reply rows so they show the applied values.
                    doc.Regenerate();
                    foreach (Category s in applied)
                        after.Add(lineStyles ? ProjectSettingsShared.LineStyleRow(doc, s)
                                             : ProjectSettingsShared.StyleRow(doc, s));
                    return new JObject();
                });

                // "created" and "deleted" appear only when non-empty, and "notFound" is added when
                // any name was missing.
                if (created.Count > 0) body["created"] = created;
                body[lineStyles ? "lineStyles" : "styles"] = after;
                if (deleted.Count > 0)
                {
                    body["deleted"] = deleted;
                    if (lineStyles)
                        body["deleteNote"] = "Lines drawn in a deleted style are kept and Revit gives them " +
                            "another line style; deletedElementCount counts everything Revit deleted with " +
                            "the style (its graphics styles), so a count above 2 means more went.";
                }
                if (notFound.Count > 0) body["notFound"] = notFound;
                return body;
            });
        }

        /// <summary>
        /// One checked style row. A null field means leave that setting unchanged, and a null
        /// SubName means the parent category itself is edited. At is the row's path, used in error
        /// messages.
        /// </summary>
        private sealed class StyleEdit
        {
            public string At = "";
            public Category Parent = null!;
            public string? SubName;
            public bool Create;
            public int? Projection, Cut;
            public Autodesk.Revit.DB.Color? Color;
            public ElementId? Pattern, Material;
        }
    }
}
