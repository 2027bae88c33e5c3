using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Writes sheets and views of a document to disk as PDF or DWG, returning each absolute path so the caller can hand it back verbatim.
    /// <list type="bullet">
    /// <item><description>PDF: one file per view, or with <c>combine</c> one file for the whole set, named from <c>fileName</c> or the document title.</description></item>
    /// <item><description>DWG: one file per view with merged views, optionally from a named export setup.</description></item></list>
    /// <para>What the caller gets back: <c>fileCount</c> and <c>files[]</c> are the result, <c>otherFiles</c> lists new files in the folder
    /// that are not one of the results, and <c>failures</c> lists the exports that did not produce a file.</para></summary>
    internal static class ExportSheetsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) { throw new McpException(JsonRpc.InvalidParams, "request is required."); }

            var sheetIds = ArgParse.ReadIdList(args["sheetIds"]);
            var viewIds = ArgParse.ReadIdList(args["viewIds"]);
            // Both lists may be given together; sheets come first in the export order, then views.
            if (sheetIds.Count + viewIds.Count == 0) { throw new McpException(JsonRpc.InvalidParams, "Pass sheetIds and/or viewIds (list_views viewType:'DrawingSheet' lists the sheets)."); }
            // A cap on one call keeps a single request from running an unbounded batch inside
            // Revit.
            if (sheetIds.Count + viewIds.Count > 500) { throw new McpException(JsonRpc.InvalidParams, "At most 500 sheets and views per call."); }

            var format = (args.Value<string>("format") ?? "pdf").Trim().ToLowerInvariant();
            if (format != "pdf" && format != "dwg") { throw new McpException(JsonRpc.InvalidParams, "format '" + format + "' is not pdf or dwg."); }

            var combine = args.Value<bool?>("combine") ?? false;
            if (combine && format != "pdf") { throw new McpException(JsonRpc.InvalidParams, "combine applies to PDF only."); }

            var fileName = args.Value<string>("fileName");
            var depthText = (args.Value<string>("colorDepth") ?? "color").Trim().ToLowerInvariant();
            var depth = depthText == "color" ? ColorDepthType.Color
                      : depthText == "grayscale" ? ColorDepthType.GrayScale
                      : depthText == "blackline" ? ColorDepthType.BlackLine
                      : throw new McpException(JsonRpc.InvalidParams, "colorDepth '" + depthText + "' is not color, grayscale or blackLine.");

            var dwgSetup = args.Value<string>("dwgSetupName");
            var folderArg = args.Value<string>("folder");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                var doc = uidoc.Document;
                // Every id is resolved before any file is written, so a bad id fails the whole
                // call with nothing exported.
                var views = sheetIds.Select(id => SheetShared.RequireSheet(doc, id, "sheetIds entry"))
                    .Concat(viewIds.Select(id => ViewToolsShared.RequireView(doc, id, "viewIds entry", false)))
                    .ToList();

                // A view that cannot be printed on its own is rejected, naming the view.
                foreach (var v in views)
                {
                    if (v.CanBePrinted) continue;
                    throw new McpException(JsonRpc.InvalidParams,
                        $"'{v.Name}' ({v.ViewType}) cannot be printed or exported on its own"
                        + (v is ViewSchedule ? "; edit_sheets op place it and export the sheet." : "."),
                        new JObject { ["kind"] = "NotPrintable", ["viewId"] = v.Id.GetIdValue() });
                }

                // With no folder given, output goes to a per-project folder under the user's
                // Documents, named from the sanitised document title.
                var folder = string.IsNullOrWhiteSpace(folderArg)
                    ? Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                        "Revit Exports", SheetShared.SafeFileName(doc.Title))
                    : folderArg!.Trim();

                try { Directory.CreateDirectory(folder); }
                catch (Exception ex)
                {
                    throw new McpException(JsonRpc.InvalidParams, "Could not create or open folder '" + folder + "': " + ex.Message, new JObject { ["kind"] = "FolderUnavailable" });
                }

                // Directory listing taken before any export, so files that already existed are
                // never reported as otherFiles; comparison ignores case as Windows paths do.
                var before = new HashSet<string>(Directory.GetFiles(folder), StringComparer.OrdinalIgnoreCase);
                var files = new JArray();
                var failures = new JArray();

                // All exports run inside one write scope so warnings raised while exporting can be
                // attached to the result.
                using (var s = new McpWriteScope(uiapp, 1))
                {
                    if (format == "pdf")
                    {
                        // `combine` is one plan for the whole set; otherwise one per view.
                        List<(string Name, List<View> Views)> plans;
                        if (combine)
                        {
                            // The combined document carries no per-sheet naming at all, which is exactly why the file is named from the caller's `fileName`, falling back to the project's `Title`.
                            plans = new List<(string, List<View>)> { (SheetShared.SafeFileName(string.IsNullOrWhiteSpace(fileName) ? doc.Title : fileName!), views) };
                        }
                        else
                        {
                            // Per-view plans reuse the same number-and-name base as DWG, so a
                            // sheet "A101" named "Plan" is written as "A101 - Plan.pdf".
                            plans = views.Select(v => (ExportSheetsTool.SafeViewFileBase(v), new List<View> { v })).ToList();
                        }

                        foreach (var plan in plans)
                        {
                            // Must match the name PdfOptions passes to Revit, or a written file is
                            // reported as missing and then listed again under otherFiles.
                            var target = Path.Combine(folder, plan.Name + ".pdf");
                            try
                            {
                                // Revit picks the file name from the options, not the target path,
                                // so success is judged by the returned flag and the expected file
                                // both holding; a true flag with no file on disk still counts as a
                                // failure.
                                var ok = doc.Export(folder, plan.Views.Select(v => v.Id).ToList(), PdfOptions(plan.Name, depth));
                                if (ok && File.Exists(target)) files.Add(ExportSheetsTool.FileEntry(target, plan.Views));
                                else failures.Add(new JObject { ["name"] = plan.Name, ["reason"] = ok ? "Revit reported success but wrote no file" : "Revit reported the export failed", });
                            }
                            catch (Exception ex)
                            {
                                // One failing export is recorded and the loop goes on, so the rest
                                // of the set is still written.
                                failures.Add(new JObject { ["name"] = plan.Name, ["reason"] = ex.Message });
                            }
                        }
                    }
                    else
                    {
                        DWGExportOptions? options = null;
                        if (!string.IsNullOrWhiteSpace(dwgSetup))
                        {
                            // A lookup that throws is treated the same as one that finds nothing,
                            // so both give the UnknownExportSetup error rather than a raw Revit
                            // exception.
                            try { options = DWGExportOptions.GetPredefinedOptions(doc, dwgSetup); }
                            catch { }
                            if (options == null)
                            {
                                throw new McpException(JsonRpc.InvalidParams, "No DWG export setup named '" + dwgSetup + "' in this project.", new JObject { ["kind"] = "UnknownExportSetup" });
                            }
                        }
                        options ??= new DWGExportOptions();
                        // Set even on a named setup, so every DWG is one file with no separate
                        // xref files for its views.
                        options.MergedViews = true;

                        foreach (var v in views)
                        {
                            var name = ExportSheetsTool.SafeViewFileBase(v);
                            var target = Path.Combine(folder, name + ".dwg");
                            try
                            {
                                // DWG export takes the file name as an argument, unlike PDF, so
                                // the target path is known before the call.
                                var ok = doc.Export(folder, name, new List<ElementId> { v.Id }, options);
                                if (ok && File.Exists(target)) files.Add(ExportSheetsTool.FileEntry(target, new[] { v }));
                                else failures.Add(new JObject { ["name"] = name, ["reason"] = ok ? "Revit reported success but wrote no file" : "Revit reported the export failed" });
                            }
                            catch (Exception ex)
                            {
                                failures.Add(new JObject { ["name"] = name, ["reason"] = ex.Message });
                            }
                        }
                    }

                    var result = new JObject { ["format"] = format, ["folder"] = folder, ["fileCount"] = files.Count, ["files"] = files };

                    // "What the exporter wrote that is not one of the result files" is the sibling set the result did not cover.
                    var owned = new HashSet<string>(files.Select(f => (string)f!["path"]!), StringComparer.OrdinalIgnoreCase);
                    // Anything new in the folder that is not a result file, such as side files the
                    // exporter writes, is listed by name only.
                    var otherFiles = Directory.GetFiles(folder).Where(p => !before.Contains(p) && !owned.Contains(p)).ToList();
                    if (otherFiles.Count > 0) result["otherFiles"] = new JArray(otherFiles.Select(p => (JToken?)Path.GetFileName(p)).ToArray());
                    if (failures.Count > 0) result["failures"] = failures;

                    s.AttachWarnings(result);
                    return (JToken?)result;
                }
            });
        }

        /// <summary>
        /// A sheet is named from its own number and name rather than <c>view.Name</c>, so two sheets that share a name still give two distinct files.
        /// Everything else reaching here is what <c>CanBePrinted</c> already allowed past: a drawing, a 3D view, an area plan.</summary>
        internal static string SafeViewFileBase(View view)
            => SheetShared.SafeFileName(view is ViewSheet sheet ? sheet.SheetNumber + " - " + sheet.Name : view.Name);

        /// <summary>Path, size and the view ids a file holds, so a caller matches a file to its view directly rather than by reconstructing the number-and-name scheme above.</summary>
        internal static JObject FileEntry(string path, IEnumerable<View> views)
        {
            var entry = new JObject { ["path"] = path, ["viewIds"] = McpJson.Ids(views.Select(v => v.Id.GetIdValue())) };
            // Size is optional; a file that cannot be read still produces an entry without bytes.
            try { entry["bytes"] = new FileInfo(path).Length; } catch { }
            return entry;
        }

        /// <summary>One combined, named PDF in the requested colour depth, with crop boundaries, scope boxes and reference planes hidden.</summary>
        private static PDFExportOptions PdfOptions(string name, ColorDepthType depth) => new PDFExportOptions
        {
            Combine = true,
            FileName = name,
            ColorDepth = depth,
            HideCropBoundaries = true,
            HideScopeBoxes = true,
            HideReferencePlane = true,
            HideUnreferencedViewTags = false,
        };
    }
}
