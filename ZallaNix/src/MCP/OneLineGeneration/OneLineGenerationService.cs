/*
 * Generates one-line or riser diagrams below a panel on a Revit drafting view, and inserts a
 * single one-line symbol linked to a model element, returning the results as JObject. Both
 * operations run inside a TransactionGroup wrapped in using-scoped helpers that suppress Revit
 * warnings and dialogs. On failure they roll back the group and rethrow as McpException. Generate
 * seeds GenerateSingleLine's static fields, runs the generator from a progress dialog's
 * ContentRendered event and clears those fields in finally. In dry-run it measures the new view
 * items with Preview and then rolls back. Created elements are found by diffing the view's owned
 * element ids taken before and after the work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.MCP.Tools;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using static ZallaNix.MCP.Tools.OneLineViewShared;

namespace ZallaNix.MCP.OneLineGeneration
{
    /// <summary>
    /// MCP access to the one-line / riser generators (GenerateSingleLine), with a dry-run
    /// (generate, record, rollback), plus inserting a feeder or branch-circuit symbol
    /// (OneLineDiagram.InsertGraphicFamilyAtPoint) with explicit graphic/type and optional drawing
    /// of its feeders or circuits.
    /// </summary>
    internal static class OneLineGenerationService
    {
        // ------------------------------------------------------------------ one_line / riser

        /// <summary>
        /// Generate a one-line or riser below a panel, on a DRAFTING view. With dryRun the whole thing
        /// happens inside a transaction group that is rolled back; the returned object then
        /// describes what the generation would produce.
        /// </summary>
        public static JObject Generate(UIDocument uidoc, FamilyInstance fiPanel, ViewDrafting view, XYZ locationOrNull,
                                       bool oneLine, bool dryRun = false)
        {
            Document doc = uidoc.Document;

            // (1) panel / insertion point. A panel already inserted on this view is generated from
            // its current position; otherwise it is inserted at the supplied point.
            FamilyInstance fiStart = OneLineDiagram.DeviceFromModel(fiPanel, view.Id);
            // A symbol counts as present only when it is non-null and still valid. This flag
            // decides the insertion point, the startingPanelAlreadyInserted output and which
            // symbol Preview exempts from overlaps.
            bool startExists = fiStart != null && fiStart.IsValidObject;

            XYZ pInsertion;
            bool locationAssumed = false;
            if (startExists)
            {
                BoundingBoxXYZ bb = DMUtil.BoundingBoxWithLabels(fiStart, view, false);
                // Uses the top-left corner of the existing symbol's box, labels included, with Z
                // forced to 0. Example: a box from (2,1) to (5,4) gives an insertion point of
                // (2,4,0).
                pInsertion = new XYZ(bb.Min.X, bb.Max.Y, 0.0);
            }
            else
            {
                // Only a dry-run may omit the point, and it then uses the origin. Sizes in the
                // preview stay meaningful, but absolute extents are relative to (0,0). A real run
                // with no point and no existing symbol throws LocationRequired.
                locationAssumed = locationOrNull == null && dryRun;
                if (locationAssumed) locationOrNull = XYZ.Zero; // dry-run only estimates the size
                if (locationOrNull == null)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "Panel '" + fiPanel.Name + "' is not yet inserted on drafting view '" + view.Name +
                        "', so a 'location' (where to place it) is required.", new JObject { ["kind"] = "LocationRequired" });
                pInsertion = locationOrNull;
            }

            // (2) make it the active view.
            if (uidoc.ActiveView == null || uidoc.ActiveView.Id != view.Id)
                uidoc.ActiveView = view;

            int panelsDrawn = 0, devicesDrawn = 0;
            JObject dryRunData = null;

            // Snapshot taken before the group starts. Any view-owned id missing from it afterwards
            // counts as created, and both Preview and AddCreatedIds rely on this set.
            HashSet<ElementId> idsBefore = new HashSet<ElementId>(ViewItemIds(view));

            // Declared outside the using statements so the same instances can still be read after
            // the block, when their collected warnings are attached to the result.
            SuppressRevitWarnings suppressWarnings;
            SuppressRevitDialogs suppressDialogs;
            using (GraphicDocCleanup graphicCleanup = new GraphicDocCleanup(uidoc.Application.Application))
            using (suppressWarnings = new SuppressRevitWarnings(uidoc.Application.Application, true))
            using (suppressDialogs = new SuppressRevitDialogs(uidoc.Application, 1))
            using (TransactionGroup tg = new TransactionGroup(doc, oneLine ? "Generate One-Line (MCP)" : "Generate Riser (MCP)"))
            {
                tg.Start();
                try
                {
                    // The type-issue cache is cleared so each run reports only its own issues.
                    // FixTypeAndLogError stays true only until the finally block resets it.
                    OneLineDiagram.FamilyTypeErrorSingleton.Instance.ClearFamilyTypeCache();
                    OneLineDiagram.FamilyTypeErrorSingleton.Instance.FixTypeAndLogError = true;

                    // ---- the GenerateSingleLine static state.
                    GenerateSingleLine.RootPanels = new List<Tuple<FamilyInstance, XYZ>>();
                    GenerateSingleLine.PanelsSeen = new List<int>();
                    GenerateSingleLine.DevicesInserted = new List<ElementId>();
                    GenerateSingleLine.DownstreamPanelsDictionary = new Dictionary<int, List<FamilyInstance>>();
                    GenerateSingleLine.PanelInsertionOrder = new List<FamilyInstance>();
                    GenerateSingleLine.DevicesAlreadyInserted = null;
                    GenerateSingleLine.FeedersInserted = new List<Tuple<int, int, int>>();
                    GenerateSingleLine._view = view;
                    GenerateSingleLine._status = 0;
                    GenerateSingleLine.RootPanels.Add(new Tuple<FamilyInstance, XYZ>(fiPanel, pInsertion));
                    // The generation itself runs in the ContentRendered handler of this modal
                    // dialog. ShowDialog therefore blocks until the work finishes or is canceled,
                    // and the Cancel flag is read afterwards.
                    ZallaNix.UIForm.DMProgressBar dMProgressBar = new ZallaNix.UIForm.DMProgressBar(
                        oneLine ? "Generating one-line. . ." : "Generating riser. . .");
                    GenerateSingleLine.progressBar = dMProgressBar;
                    if (oneLine)
                        dMProgressBar.ContentRendered += new EventHandler(GenerateSingleLine.GenerateOneLineEvent);
                    else
                        dMProgressBar.ContentRendered += new EventHandler(GenerateSingleLine.GenerateRiserEvent);
                    dMProgressBar.ShowDialog();
                    bool ok = !dMProgressBar.Cancel;

                    // The counts are read here, before finally nulls the lists. The null checks
                    // keep them at 0 if the generator cleared a list.
                    panelsDrawn = GenerateSingleLine.PanelsSeen == null ? 0 : GenerateSingleLine.PanelsSeen.Count;
                    devicesDrawn = GenerateSingleLine.DevicesInserted == null ? 0 : GenerateSingleLine.DevicesInserted.Count;
                    GenerateSingleLine.progressBar = null;

                    if (!ok)
                    {
                        // Rolling back here leaves the group no longer Started, so SafeRollback in
                        // the McpException catch skips a second rollback.
                        tg.RollBack();
                        throw new McpException(McpErrorCodes.ServerError, "One-line/riser generation was canceled.",
                            new JObject { ["kind"] = "GenerationCanceled" });
                    }

                    if (dryRun)
                    {
                        // Must run before the rollback, because it reads the bounding boxes of
                        // elements created inside the group. The existing starting symbol's id is
                        // passed only when one existed before the run.
                        dryRunData = Preview(view, idsBefore, pInsertion, startExists ? fiStart.Id : null);
                        // Each collected type issue becomes an object holding its issue, graphic
                        // and type. Element name and substituted type are added only when present.
                        dryRunData["graphicIssues"] = new JArray(OneLineDiagram.FamilyTypeErrorSingleton.Instance.IssueList().Select(i =>
                        {
                            JObject o = new JObject
                            {
                                ["issue"] = i.Issue,
                                ["graphic"] = i.GraphicFamily,
                                ["type"] = i.GraphicType
                            };
                            if (!string.IsNullOrEmpty(i.ElementName)) o["element"] = i.ElementName;
                            if (i.SubstitutedType != null) o["substitutedType"] = i.SubstitutedType;
                            return (object)o;
                        }).ToArray());
                        // Rolling back the group undoes every transaction the generator committed,
                        // so a dry-run leaves the document as it was.
                        tg.RollBack();
                    }
                    else
                    {
                        // Assimilate merges the generator's inner transactions into one undoable
                        // entry before the type changes are reported.
                        tg.Assimilate();
                        OneLineDiagram.FamilyTypeErrorSingleton.Instance.ReportChanges();
                    }
                }
                catch (McpException)
                {
                    SafeRollback(tg);
                    throw;
                }
                catch (Exception e)
                {
                    // Any other failure is rolled back and surfaced as ServerError with kind
                    // RevitApiFailed, carrying the original message.
                    SafeRollback(tg);
                    throw new McpException(McpErrorCodes.ServerError,
                        (oneLine ? "Generate one-line failed: " : "Generate riser failed: ") + e.Message,
                        new JObject { ["kind"] = "RevitApiFailed" });
                }
                finally
                {
                    // Runs on success, cancel and error alike, so the next call never sees stale
                    // static state. It also nulls fields this method never set, such as
                    // OverlapBoxes, DeviceLevel, LevelHeight and settings.
                    OneLineDiagram.FamilyTypeErrorSingleton.Instance.FixTypeAndLogError = false;
                    GenerateSingleLine.progressBar = null;
                    GenerateSingleLine.RootPanels = null;
                    GenerateSingleLine.PanelsSeen = null;
                    GenerateSingleLine.DevicesInserted = null;
                    GenerateSingleLine.DevicesAlreadyInserted = null;
                    GenerateSingleLine.DownstreamPanelsDictionary = null;
                    GenerateSingleLine.PanelInsertionOrder = null;
                    GenerateSingleLine.FeedersInserted = null;
                    GenerateSingleLine.OverlapBoxes = null;
                    GenerateSingleLine.DeviceLevel = null;
                    GenerateSingleLine.LevelHeight = null;
                    GenerateSingleLine.settings = null;
                    GenerateSingleLine._view = null;
                    GenerateSingleLine._status = 0;
                }
            }

            // Queried again after the group has ended. After a real run this finds the placed
            // panel symbol; after a dry-run it reflects the rolled-back state.
            FamilyInstance fiStartNow = OneLineDiagram.DeviceFromModel(fiPanel, view.Id);

            JObject result = new JObject
            {
                ["mode"] = oneLine ? "oneLine" : "riser",
                ["startingPanelId"] = fiPanel.Id.GetIdValue(),
                ["viewId"] = view.Id.GetIdValue(),
                ["viewName"] = SafeName(view),
                ["startingPanelAlreadyInserted"] = startExists,
                ["startingSymbolId"] = fiStartNow != null && fiStartNow.IsValidObject ? (JToken)fiStartNow.Id.GetIdValue() : JValue.CreateNull(),
                ["panelsDrawn"] = panelsDrawn,
                ["devicesDrawn"] = devicesDrawn
            };
            if (dryRun)
            {
                result["dryRun"] = true;
                result["locationAssumed"] = locationAssumed;
                // Copies every preview property into the result, replacing any same-named key.
                foreach (JProperty p in dryRunData.Properties()) result[p.Name] = p.Value;
                // Reports the pre-run symbol, because anything the dry-run placed has been rolled
                // back.
                result["startingSymbolId"] = startExists ? (JToken)fiStart.Id.GetIdValue() : JValue.CreateNull();
            }
            else
            {
                // Only real runs list created ids, since a dry-run's elements no longer exist at
                // this point.
                AddCreatedIds(result, view, idsBefore);
            }
            suppressWarnings.AttachWarnings(result);
            suppressDialogs.AttachWarnings(result);
            return result;
        }

        /// <summary>
        /// Unions the XY boxes, labels included, of items created since the snapshot and lists the
        /// older items those boxes cover. Example: new boxes (0,0)-(2,1) and (1,-3)-(4,0) give
        /// extents (0,-3)-(4,1), with width 4 and height 4.
        /// </summary>
        private static JObject Preview(View view, HashSet<ElementId> before, XYZ pInsertion, ElementId startingSymbolId)
        {
            Document doc = view.Document;
            List<BoundingBoxXYZ> newBoxes = new List<BoundingBoxXYZ>();
            foreach (ElementId id in ViewItemIds(view))
            {
                if (before.Contains(id)) continue;
                Element e = doc.GetElement(id);
                // New items for which BoxWithLabels yields no box are left out of the extents.
                BoundingBoxXYZ bb = BoxWithLabels(e, view);
                if (bb != null) newBoxes.Add(bb);
            }
            BoundingBoxXYZ extents = null;
            foreach (BoundingBoxXYZ b in newBoxes)
            {
                // The first box seeds the union and later boxes widen it. Z is dropped to 0
                // because only the drafting plane matters.
                extents = extents == null
                    ? new BoundingBoxXYZ { Min = b.Min, Max = b.Max }
                    : new BoundingBoxXYZ
                    {
                        Min = new XYZ(Math.Min(extents.Min.X, b.Min.X), Math.Min(extents.Min.Y, b.Min.Y), 0),
                        Max = new XYZ(Math.Max(extents.Max.X, b.Max.X), Math.Max(extents.Max.Y, b.Max.Y), 0)
                    };
            }
            // Pre-existing view items the new content now sits on top of.
            JArray overlaps = new JArray();
            int overlapCount = 0;
            // Pre-existing tags are skipped, as is the starting symbol, since the new content is
            // drawn below it.
            foreach (ElementId id in before)
            {
                Element e = doc.GetElement(id);
                if (e == null || e is IndependentTag) continue;
                if (startingSymbolId != null && startingSymbolId.Equals(id)) continue;
                BoundingBoxXYZ bb = null;
                // A failing box query is treated like a missing box, and the element is skipped.
                try { bb = e.get_BoundingBox(view); } catch { }
                // A cheap check against the overall extents comes first. Each individual new box
                // is then tested, so items sitting in gaps inside the union are not reported.
                if (bb == null || extents == null || !BoxesOverlap(bb, extents) || !newBoxes.Any(b => BoxesOverlap(b, bb))) continue;
                overlapCount++;
                // The list stops at 50 entries, but overlapCount still counts every overlapping
                // item.
                if (overlaps.Count < 50)   // preview summary — bounded
                    overlaps.Add(new JObject
                    {
                        ["elementId"] = id.GetIdValue(),
                        ["category"] = McpJson.StrOrNull(() => e.Category?.Name),
                        ["box"] = Box2D(bb)
                    });
            }
            return new JObject
            {
                ["insertionPoint"] = McpGeom.Point2D(pInsertion),
                ["extents"] = extents != null ? Box2D(extents) : (JToken)JValue.CreateNull(),
                ["size"] = extents != null ? (JToken)new JObject
                {
                    ["width"] = McpGeom.Len(extents.Max.X - extents.Min.X),
                    ["height"] = McpGeom.Len(extents.Max.Y - extents.Min.Y)
                } : JValue.CreateNull(),
                ["extentsFromInsertion"] = extents != null
                    ? Box2D(new BoundingBoxXYZ { Min = extents.Min - pInsertion, Max = extents.Max - pInsertion })
                    : (JToken)JValue.CreateNull(),
                ["overlapCount"] = overlapCount,
                ["overlaps"] = overlaps
            };
        }

        private static IEnumerable<ElementId> ViewItemIds(View view)
        {
            // Collects only non-type elements owned by the view, which is the set diffed before
            // and after each operation.
            return new FilteredElementCollector(view.Document, view.Id).OwnedByView(view.Id).WhereElementIsNotElementType().ToElementIds();
        }

        /// <summary>
        /// Sorts new view items into symbols, feeder segments, tags and anything else, using
        /// Classify. Id lists are sorted ascending, and createdOtherCount appears only when it is
        /// non-zero.
        /// </summary>
        private static void AddCreatedIds(JObject result, View view, HashSet<ElementId> before)
        {
            List<long> symbols = new List<long>(), feeders = new List<long>();
            int labels = 0, other = 0;
            foreach (ElementId id in ViewItemIds(view))
            {
                if (before.Contains(id)) continue;
                Element e = view.Document.GetElement(id);
                // Only family instances are classified. A non-null Item whose IsSymbol is false
                // counts as a feeder segment.
                Item it = (e as FamilyInstance) == null ? null : Classify(e as FamilyInstance);
                if (it != null && it.IsSymbol) symbols.Add(id.GetIdValue());
                else if (it != null) feeders.Add(id.GetIdValue());
                else if (e is IndependentTag) labels++;
                else other++;
            }
            result["createdSymbolIds"] = new JArray(symbols.OrderBy(v => v).Cast<object>().ToArray());
            result["createdFeederSegmentIds"] = new JArray(feeders.OrderBy(v => v).Cast<object>().ToArray());
            result["createdLabelCount"] = labels;
            if (other > 0) result["createdOtherCount"] = other;
        }

        // ------------------------------------------------------------------ insert_link (feeders & branch circuits)

        /// <summary>
        /// Insert a feeder or branch-circuit ONE-LINE symbol for an existing model element and
        /// link the two. Refuses if the model is already inserted on this view. Optionally draws
        /// its feeders or circuits.
        /// </summary>
        public static JObject InsertLink(UIDocument uidoc, FamilyInstance fiModel, bool isPanel,
                                         ViewDrafting view, XYZ pInsertion,
                                         string graphicRef, string typeRef, bool drawFeeders)
        {
            Document doc = uidoc.Document;
            FamilyInstance existing = OneLineDiagram.DeviceFromModel(fiModel, view.Id);
            // Refuses a second symbol for the same model element on this view, and returns the
            // existing symbol's id in the error data.
            if (existing != null && existing.IsValidObject)
                throw new McpException(McpErrorCodes.StateConflict,
                    "'" + fiModel.Name + "' is already inserted on drafting view '" + view.Name + "'; it cannot be inserted again. Delete the existing symbol first.",
                    new JObject { ["kind"] = "AlreadyInserted", ["existingSymbolId"] = existing.Id.GetIdValue() });

            string file, type;
            int groupId;
            string graphicName;
            // These caches and suppressors live only for this call and are disposed when the block
            // ends.
            using (GraphicDocCleanup graphicCleanup = new GraphicDocCleanup(uidoc.Application.Application))
            using (SuppressRevitWarnings suppressWarnings = new SuppressRevitWarnings(uidoc.Application.Application, true))
            using (SuppressRevitDialogs suppressDialogs = new SuppressRevitDialogs(uidoc.Application, 1))
            using (DMUtil.WorkeshareCaches workesharecache = new DMUtil.WorkeshareCaches())
            using (OneLineDiagram.Caches cache = new OneLineDiagram.Caches())
            using (DistributionEquipment.Caches equipCache = new DistributionEquipment.Caches(true))
            using (ElementInfo.FamilyInfoCache familyInfoCache = new ElementInfo.FamilyInfoCache())
            using (TransactionGroup tg = new TransactionGroup(doc, "Insert Link (MCP)"))
            {
                (string f, string t, int g, string n) = ResolveGraphic(uidoc, fiModel, isPanel, graphicRef, typeRef);
                // Resolution happens before the group starts and outside the try, so its
                // InvalidParams errors propagate unchanged and the group is never opened.
                file = f; type = t; groupId = g; graphicName = n;
                tg.Start();
                try
                {
                    bool loadSucceeded = true;
                    FamilyInstance fiNew = OneLineDiagram.InsertGraphicFamilyAtPoint(file, type, pInsertion, view, ref loadSucceeded);
                    // Placement failure is detected only through a null or invalid instance. The
                    // group is rolled back before throwing InsertFailed.
                    if (fiNew == null || !fiNew.IsValidObject)
                    {
                        tg.RollBack();
                        throw new McpException(McpErrorCodes.ServerError,
                            "Failed to place one-line graphic '" + graphicName + "' (file '" + file + "', type '" + type + "').",
                            new JObject { ["kind"] = "InsertFailed" });
                    }
                    // Links the new symbol to the model element with the group id and file chosen
                    // during resolution.
                    OneLineDiagram.LinkNewGraphicToDistributionEquipment(fiModel, fiNew, groupId, file);
                    if (drawFeeders)
                    {
                        // Erasing comes first, so the element's circuits and feeders are redrawn
                        // from a view that no longer holds the previous ones.
                        OneLineDiagram.EraseCircuitsAndFeeders(fiModel, view);
                        OneLineDiagram.InsertCircuitsAndFeeders(fiModel, fiNew, view);
                    }
                    tg.Assimilate();
                    JObject result = new JObject();
                    // The key naming the model element depends on whether it is a panel.
                    result[isPanel ? "panelId" : "instanceId"] = fiModel.Id.GetIdValue();
                    result["viewId"] = view.Id.GetIdValue();
                    result["viewName"] = SafeName(view);
                    result["symbolId"] = fiNew.Id.GetIdValue();
                    result["graphic"] = graphicName;             // ONE LINE GRAPHIC NAME
                    result["file"] = file;
                    // An empty resolved type is reported as "Default".
                    result["type"] = string.IsNullOrEmpty(type) ? "Default" : type;
                    result["groupId"] = groupId;
                    result["drewFeeders"] = drawFeeders;
                    suppressWarnings.AttachWarnings(result);
                    suppressDialogs.AttachWarnings(result);
                    return result;
                }
                catch (McpException) { SafeRollback(tg); throw; }
                catch (Exception e)
                {
                    SafeRollback(tg);
                    throw new McpException(McpErrorCodes.ServerError, "Insert link failed: " + e.Message,
                        new JObject { ["kind"] = "RevitApiFailed" });
                }
            }
        }

        /// <summary>
        /// Resolve a requested one-line graphic. With an explicit ref: exact file first, else exact
        /// display name. Without one: the model's configured default. Throws when nothing or
        /// something ambiguous matches.
        /// </summary>
        internal static (string file, string type, int groupId, string graphicName) ResolveGraphic(
            UIDocument uidoc, FamilyInstance fiModel, bool isPanel, string graphicRef, string typeRef)
        {
            // Graphic and type names are compared case-insensitively through Eq throughout.
            Document doc = uidoc.Document;

            // One-line graphics available for the model element.
            List<(string name, string file, int groupId)> graphics = GraphicList(uidoc, isPanel);

            string file;
            string graphicName;
            int groupId;
            if (!string.IsNullOrWhiteSpace(graphicRef))
            {
                // A file match wins even when several entries share the file, and the first one is
                // taken. A name match must be unique: two entries with the requested name throw
                // GraphicAmbiguous, and none throws GraphicNotFound.
                var byFile = graphics.Where(g => Eq(g.file, graphicRef)).ToList();
                if (byFile.Count >= 1) { var g = byFile[0]; graphicName = g.name; file = g.file; groupId = g.groupId; }
                else
                {
                    var byName = graphics.Where(g => Eq(g.name, graphicRef)).ToList();
                    if (byName.Count == 1) { var g = byName[0]; graphicName = g.name; file = g.file; groupId = g.groupId; }
                    else if (byName.Count > 1)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            string.Format("graphic name '{0}' matches {1} graphics; pass the graphic's file to disambiguate.", graphicRef, byName.Count),
                            new JObject { ["kind"] = "GraphicAmbiguous" });
                    else
                        throw new McpException(McpErrorCodes.InvalidParams,
                            "no one-line graphic '" + graphicRef + "' is available for this element. Call list_single_line_graphics to see valid graphics.",
                            new JObject { ["kind"] = "GraphicNotFound" });
                }
            }
            else
            {
                // With no graphic requested, the default comes from the document's one-line
                // settings. Panels also pass their downstream panel count; other elements pass 0.
                GenerateSingleLine.GenerateSettings.GenerateOneLineFamilySettings gSettings =
                    new GenerateSingleLine.GenerateSettings.GenerateOneLineFamilySettings(ElementInfo.GetDocumentInfo(doc), true);
                int downstreamPanelCount = isPanel ? DistributionEquipment.FindDownstreamPanels(fiModel, DistributionEquipment.SortOrder.equipmentName, true).Count : 0;
                string defaultType;
                DistributionEquipment.GetOneLineGraphicType(fiModel, downstreamPanelCount, gSettings, out file, out defaultType);
                if (string.IsNullOrEmpty(file))
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "No default one-line graphic is configured for this element; pass 'graphic' explicitly (see list_single_line_graphics).",
                        new JObject { ["kind"] = "GraphicRequired" });
                // FirstOrDefault on a value tuple yields a null name and group id 0 when the file
                // is not listed. The name then falls back to the file, and the group id stays 0.
                var g = graphics.FirstOrDefault(x => Eq(x.file, file));
                graphicName = g.name ?? file;   // falls back to the file when the graphic is not listed
                groupId = g.groupId;
                // A type passed by the caller takes precedence over the configured default type.
                if (string.IsNullOrWhiteSpace(typeRef)) typeRef = defaultType;
            }

            // A null type list is treated as empty, which sends every explicitly requested type to
            // BadType.
            List<string> types = (isPanel ? OneLineDiagram.EquipmentGraphics.TypeList(file, doc)
                                           : OneLineDiagram.FeederGraphics.TypeList(file, doc))
                                 ?? new List<string>();
            string chosenType;
            if (string.IsNullOrWhiteSpace(typeRef))
            {
                // With no type, the family's default is used if it appears in the list, then the
                // first listed type, then an empty string. Safe turns exceptions and null into "".
                string def = Safe(() => OneLineDiagram.GetDefaultTypeFromFamily(file, doc));
                chosenType = types.FirstOrDefault(t => Eq(t, def)) ?? types.FirstOrDefault() ?? "";
            }
            else
            {
                // The returned spelling is the list's own, not the caller's. On a miss, the error
                // lists the valid types.
                string t = types.FirstOrDefault(x => Eq(x, typeRef));
                if (t == null)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "'" + typeRef + "' is not a valid type for graphic '" + graphicName + "'.",
                        new JObject { ["kind"] = "BadType", ["types"] = new JArray(types.ToArray()) });
                chosenType = t;
            }
            return (file, chosenType, groupId, graphicName);
        }

        /// <summary>
        /// Panels read their graphic list from PanelEditModel, and other elements from
        /// EditInstanceModel. Both are flattened to name, file and group id.
        /// </summary>
        private static List<(string name, string file, int groupId)> GraphicList(UIDocument uidoc, bool isPanel)
        {
            List<(string name, string file, int groupId)> list = new List<(string, string, int)>();
            if (isPanel)
            {
                ZallaNix.UIForm.PanelEditModel model = new ZallaNix.UIForm.PanelEditModel(uidoc);
                foreach (OneLineDiagram.EquipmentGraphics.OneLine g in model.oneLineOneLines)
                    list.Add((g.Name, g.File, g.GroupId));
            }
            else
            {
                ZallaNix.UIForm.EditInstanceModel model = new ZallaNix.UIForm.EditInstanceModel(uidoc.Document);
                foreach (OneLineDiagram.EquipmentGraphics.OneLine g in model.oneLineOneLines)
                    list.Add((g.Name, g.File, g.GroupId));
            }
            return list;
        }

        private static void SafeRollback(TransactionGroup tg)
        {
            // Rolls back only a group that is still Started and swallows errors, so the caller's
            // original exception is the one rethrown.
            try { if (tg.GetStatus() == TransactionStatus.Started) tg.RollBack(); } catch { }
        }

        private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Maps both exceptions and a null result to an empty string.
        /// </summary>
        private static string Safe(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }
        private static string SafeName(Element e) { try { return e != null ? e.Name ?? "" : ""; } catch { return ""; } }
        /// <summary>
        /// Tests XY overlap only, with strict comparisons, so boxes that merely touch do not count.
        /// Example: a (0,0)-(2,2) and b (2,0)-(3,1) fail because 2 &lt; 2 is false.
        /// </summary>
        internal static bool BoxesOverlap(BoundingBoxXYZ a, BoundingBoxXYZ b) => a.Min.X < b.Max.X && b.Min.X < a.Max.X && a.Min.Y < b.Max.Y && b.Min.Y < a.Max.Y;
    }
}
