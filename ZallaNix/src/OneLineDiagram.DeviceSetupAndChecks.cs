/*
 * Sets up and checks one-line diagram devices. It pushes circuit data to feeder graphics and
 * stores a panel's custom graphic choice. It tags one-line instances with links to their model
 * devices, and places new model devices at the next free grid slot on a dedicated level. It also
 * handles the default drafting view, view and scale checks, connection points and changing a
 * feeder's segment type. Placing a model device flows from CreateModelDevice through GetLevel and
 * GetCreationInsertion to GetOutline. Several methods write DMElementInfo and call
 * SaveDuringTransaction without opening a transaction, so they need one already open.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Customization;
using ZallaNix.UIForm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Linq.Expressions;
using System.Windows.Markup;
using ZallaNix.Utilities.Extensions;
using static ZallaNix.GenerateSingleLine.GenerateSettings;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        #region Update circuiting

        /// <summary>
        /// Returns silently for a null or deleted system. Otherwise it copies the circuit data to
        /// every feeder segment found for it inside one transaction, then refreshes OCP segments.
        /// </summary>
        public static void UpdateCircuit(ElectricalSystem es)
        {
            if ((es is null) || !es.IsValidObject)
            {
                return;
            }
            // One transaction wraps every TransferData call, so the feeder updates commit or fail
            // together as a single undo step.
            using (Transaction trans = new Transaction(es.Document, "Saved circuit information"))
            {
                trans.Start();
                foreach (FamilyInstance feederNext in FeederFromCircuit(es))
                {
                    TransferData(es, feederNext, false);
                }
                trans.Commit();
            }
            // Runs after the commit, outside the transaction above.
            UpdateAllOCPSegmentsOnAllViews(es);
        }

        #endregion

        /// <summary>
        /// Returns the 1-based position of the phase in doc.Phases order, or -1 when the id is null
        /// or matches no phase. For example, the third phase in the list gives 3.
        /// </summary>
        private static int GetPhaseIndex(ElementId idPhase, Document doc)
        {
            if (!(idPhase is null))
            {
                int iPhase = 0;
                foreach (Phase ph in doc.Phases)
                {
                    iPhase += 1;
                    if (ph.Id == idPhase)
                    {
                        return iPhase;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns null for a null id. If the element is not a FamilyInstance, the cast yields null
        /// and that null is passed on to the view-checking overload.
        /// </summary>
        public static FamilyInstance DeviceFromModel(Document doc, ElementId idModel, Autodesk.Revit.DB.ElementId idViewToCheckOn)
        {
            if (!(idModel is null))
            {
                FamilyInstance fiModel = doc.GetElement(idModel) as FamilyInstance;
                return DeviceFromModel(fiModel, idViewToCheckOn);
            }
            return null;
        }

        #region Save/Load graphics

        public static void SaveGraphicsToPanel(Document doc, FamilyInstance panel, string olGraphic, string olType)
        {
        }
        /// <summary>
        /// Returns without writing if the document or panel is null, the graphic is empty, or it
        /// equals the stored sCustomOneLineFamily. The default graphic depends on how many panels
        /// are downstream: none uses Panel0Graphic, one uses Panel1Graphic, two or more use
        /// Panel2Graphic. Choosing the default stores bCustomOneLineFamily false with empty
        /// strings. For example, a panel feeding two panels set to Panel2Graphic is saved as not
        /// custom.
        /// </summary>
        public static void SaveGraphicsToPanel(Document doc, GenerateOneLineFamilySettings settings, FamilyInstance panel, string olGraphic, string olType)
        {
            if ((doc is null) || (panel is null) || string.IsNullOrEmpty(olGraphic))
            {
                return;
            }
            // A null type becomes empty so the stored type string is never null.
            olType = olType ?? "";

            DMElementInfo info = ElementInfo.GetPanelInfo(panel);
            string graphicPrev = info.GetString("sCustomOneLineFamily");
            if (olGraphic == graphicPrev)
            {
                return; // no change
            }

            List<FamilyInstance> downstream = DistributionEquipment.FindDownstreamPanels(panel, DistributionEquipment.SortOrder.equipmentName, true);
            bool bChange;
            if (downstream.Count < 1)
            {
                bChange = olGraphic != settings.Panel0Graphic;
            }
            else if (downstream.Count == 1)
            {
                bChange = olGraphic != settings.Panel1Graphic;
            }
            else
            {
                bChange = olGraphic != settings.Panel2Graphic;
            }
            if (!bChange)
            {
                olGraphic = "";
                olType = "";
            }
            using (Transaction trans = new Transaction(doc, "Set " + panel.Name + " one-line graphics"))
            {
                // Commits below only when bStarted is true; otherwise the writes stay in whatever
                // transaction is already open.
                bool bStarted = trans.StartIfModifiable(doc);
                info.SetBool("bCustomOneLineFamily", bChange);
                info.SetString("sCustomOneLineFamily", olGraphic);
                info.SetString("sCustomOneLineType", olType);
                info.SaveDuringTransaction();
                if (bStarted)
                {
                    trans.CommitIfStarted(doc, true);
                }
            }
        }
        #endregion

        #region Create device one-line graphics

        /// <summary>
        /// Thin public entry point that delegates all work to CreateDeviceImpl.
        /// </summary>
        public static void CreateDevice(ExternalCommandData commandData, string errorName)
        {
            CreateDeviceImpl(commandData, errorName);
        }

        #endregion

        #region Graphics initialization

        /// <summary>
        /// Opens no transaction of its own. It first saves on the one-line instance its device
        /// flag, the model device id, the group id and the graphic file. Only then does it run
        /// InitOneLineInstanceImpl, and finally it records the one-line id back on the model
        /// device.
        /// </summary>
        public static void InitOneLineInstance(FamilyInstance fiOneLine,
                                               FamilyInstance fiModel,
                                               int Graphic_GroupId, string Graphic_File, bool bCalculate)
        {
            DMElementInfo iOneLine = ElementInfo.GetOneLineInstanceDeviceInfo(fiOneLine);
            iOneLine.SetBool("bOneLineDevice", true);
            iOneLine.SetId("idOneLineDevice", fiModel.Id);
            iOneLine.SetInt("Graphic_GroupId", Graphic_GroupId); 
            iOneLine.SetString("Graphic_File", Graphic_File);
            iOneLine.SaveDuringTransaction();

            InitOneLineInstanceImpl(fiOneLine, fiModel, Graphic_GroupId, Graphic_File, bCalculate);

            DMElementInfo info = ElementInfo.GetPanelOrFamilyInstanceInfo(fiModel);
            // Reverse link of idOneLineDevice: the model device stores the one-line instance id
            // under OL_Device.
            info.SetIdList("OL_Device", fiOneLine.Id);
            info.SaveDuringTransaction();
        }

        /// <summary>
        /// Same tagging as InitOneLineInstance, plus bEOL, but with no model device link and no
        /// InitOneLineInstanceImpl call.
        /// </summary>
        public static void InitOneLineEOLInstance(FamilyInstance fiEOL, int Graphic_GroupId, string Graphic_File)
        {
            DMElementInfo iOneLine = ElementInfo.GetOneLineInstanceDeviceInfo(fiEOL);
            iOneLine.SetBool("bOneLineDevice", true);
            iOneLine.SetBool("bEOL", true);
            iOneLine.SetInt("Graphic_GroupId", Graphic_GroupId);
            iOneLine.SetString("Graphic_File", Graphic_File);
            iOneLine.SaveDuringTransaction();
        }

        #endregion

        #region Device from model

        /// <summary>
        /// Activates the symbol before placing it. A missing or deleted level falls back to
        /// GetLevel(doc, false), which starts no transaction, so the caller must have one open.
        /// One-level-based families are placed on the level at a zero-elevation point; view-based
        /// families use the level's plane, a point at the level elevation and +Y as direction. Any
        /// other placement type leaves fiModel null, and that null is passed to MarkEditable and
        /// returned.
        /// </summary>
        internal static FamilyInstance CreateModelDevice(FamilySymbol familySymbolModel, Document doc,
                                                                Level insertLevel)
        {
            if (!familySymbolModel.IsActive)
            {
                familySymbolModel.Activate();
            }
            FamilyInstance fiModel = null;

            if (insertLevel is null || !insertLevel.IsValidObject)
            {
                insertLevel = GetLevel(doc, false);
            }
            if (familySymbolModel.Family.FamilyPlacementType == FamilyPlacementType.OneLevelBased)
            {
                fiModel = doc.Create.NewFamilyInstance(GetCreationInsertion(doc, false, insertLevel), familySymbolModel, insertLevel, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            }
            else if (familySymbolModel.Family.FamilyPlacementType == FamilyPlacementType.ViewBased)
            {
                fiModel = doc.Create.NewFamilyInstance(insertLevel.GetPlaneReference(), GetCreationInsertion(doc, true, insertLevel), new XYZ(0, 1, 0), familySymbolModel);
            }
            DMUtil.MarkEditable(fiModel);
            return fiModel;
        }

        /// <summary>
        /// Level name that GetLevel matches exactly to find or create the level holding generated
        /// model devices.
        /// </summary>
        public static string DefaultLevelName
        {
            get
            {
                return "DM Electrical Equipment";
            }
        }

        /// <summary>
        /// Returns the first level whose name equals DefaultLevelName. Otherwise it creates one 100
        /// units above the highest level, starting from 0. For example, levels at 0 and 30 give
        /// 130, and if all levels are negative the new level sits at 100. With DoTransaction false
        /// the transaction is never started, so the caller must already have one open.
        /// </summary>
        public static Level GetLevel(Document doc, bool DoTransaction)
        {
            FilteredElementCollector levels = new FilteredElementCollector(doc);
            levels.OfClass(typeof(Level));
            double MaxLevelElevation = 0;
            foreach (Element lElem in levels.ToElements())
            {
                Level lLevel = (Level)lElem;
                if (lLevel.Name == DefaultLevelName)
                {
                    return lLevel;
                }
                MaxLevelElevation = Math.Max(MaxLevelElevation, lLevel.Elevation);
            }
            Level lNew = null;
            using (Transaction trans = new Transaction(doc, "Created " + DefaultLevelName + " Level"))
            {
                if (DoTransaction)
                {
                    trans.Start();
                }
                lNew = Level.Create(doc, MaxLevelElevation + 100.0);
                lNew.Name = DefaultLevelName;
                // Clears the structural flag when the parameter exists and is writable.
                Parameter p = lNew.get_Parameter(BuiltInParameter.LEVEL_IS_STRUCTURAL);
                if ((p != null) && !p.IsReadOnly)
                {
                    p.Set(0);
                }
                if (DoTransaction)
                {
                    trans.Commit();
                }
            }
            return lNew;
        }

        /// <summary>
        /// Region on the level in which devices are laid out. A stored outline wins, with Y2 raised
        /// to at least Y1 + 10000; for example, Y1 = 0 and Y2 = 500 give 10000. The default-named
        /// level gets a 150 by 10000 by 1000 box from its elevation, which is saved, so a
        /// transaction must be open. Any other level uses LevelOutline, falling back to the same
        /// box without saving it.
        /// </summary>
        private static Outline GetOutline(this Level selectLevel)
        {
            DMElementInfo iLevel = ElementInfo.GetLevelInfo(selectLevel);
            if (iLevel.GetBool("DoesOutlineExist"))
            {           
                XYZ pt1 = new XYZ(iLevel.GetDouble("X1"),
                                  iLevel.GetDouble("Y1"),
                                  iLevel.GetDouble("Z1"));
                XYZ pt2 = new XYZ(iLevel.GetDouble("X2"),
                                  Math.Max(iLevel.GetDouble("Y2"), pt1.Y + 10000),
                                  iLevel.GetDouble("Z2"));
                return new Outline(pt1, pt2);
            }
            else if (selectLevel.Name == DefaultLevelName)
            {
                XYZ pt1 = new XYZ(0, 0, selectLevel.Elevation);
                XYZ pt2 = new XYZ(150, 10000, selectLevel.Elevation + 1000);
                iLevel.SetDouble("X1", pt1.X);
                iLevel.SetDouble("Y1", pt1.Y);
                iLevel.SetDouble("Z1", pt1.Z);
                iLevel.SetDouble("X2", pt2.X);
                iLevel.SetDouble("Y2", pt2.Y);
                iLevel.SetDouble("Z2", pt2.Z);
                iLevel.SetBool("DoesOutlineExist", true);
                iLevel.SaveDuringTransaction();
                return new Outline(pt1, pt2);
            }
            else
            {
                LevelOutline outlineLOutline = new LevelOutline(selectLevel);
                outlineLOutline.FindOutline();
                if (!(outlineLOutline.outline is null))
                    return outlineLOutline.outline;
                return new Outline(new XYZ(0, 0, selectLevel.Elevation), new XYZ(150, 10000, selectLevel.Elevation + 1000));
            }
        }

        /// <summary>
        /// Finds the next free slot on a grid with 10-unit spacing. It starts at the outline
        /// minimum and scans circuits, fixtures, equipment and data devices whose bounding box
        /// meets the outline and that are hosted on or leveled at this level. It tracks the highest
        /// row Y and the largest X in that row. Elevation is the level's only when bSetElevation is
        /// true.
        /// </summary>
        private static XYZ GetCreationInsertion(Document doc, bool bSetElevation, Level lEquipment)
        {
            Outline outlineLevelOutline = GetOutline(lEquipment);
            BoundingBoxIntersectsFilter bbf = new BoundingBoxIntersectsFilter(outlineLevelOutline);
            double iMaxX = outlineLevelOutline.MinimumPoint.X;
            double iMaxY = outlineLevelOutline.MinimumPoint.Y;

            List<BuiltInCategory> OnelineCategories = new List<BuiltInCategory>();
            OnelineCategories.Add(BuiltInCategory.OST_ElectricalCircuit);
            OnelineCategories.Add(BuiltInCategory.OST_ElectricalFixtures);
            OnelineCategories.Add(BuiltInCategory.OST_ElectricalEquipment);
            OnelineCategories.Add(BuiltInCategory.OST_DataDevices);
            
            foreach (BuiltInCategory onelineCategory in OnelineCategories)
            {
                FilteredElementCollector fecCircuits = new FilteredElementCollector(doc);
                fecCircuits.OfCategory(onelineCategory);
                fecCircuits.OfClass(typeof(FamilyInstance));
                foreach (FamilyInstance fi in fecCircuits.WherePasses(bbf).ToElements())
                {
                    bool bHosted = !(fi.Host is null) && (fi.Host.Id == lEquipment.Id);
                    bool bLeveled = !(fi.LevelId is null) && (fi.LevelId == lEquipment.Id);
                    if (bHosted || bLeveled)
                    {
                        XYZ pt = DMUtil.InsertionPoint(fi);

                        // Uses the first non-template 3D view to get bounding boxes; this is
                        // repeated for each element. With no such view, the raw insertion point is
                        // used.
                        FilteredElementCollector col3d = new FilteredElementCollector(doc);
                        col3d.OfClass(typeof(View3D));
                        View3D v3d = null;
                        foreach (View3D v in col3d)
                        {
                            if (!(v is null) && !v.IsTemplate)
                            {
                                v3d = v;
                                break;
                            }
                        }
                        if (!(v3d is null))
                        {
                            XYZ pt2 = fi.BoundingBoxNotNull(v3d).Max;
                            double dx = pt.X;
                            double dy = pt.Y;
                            // Steps X and Y in 10s from the insertion point while the next step
                            // stays below the box maximum. For example, insertion X 20 and max X
                            // 45 step 20, 30, 40 and stop at 40, since 50 is not below 45.
                            while ((dx + 10) < pt2.X)
                            {
                                dx += 10;
                            }
                            while ((dy + 10) < pt2.Y)
                            {
                                dy += 10;
                            }
                            pt = new XYZ(dx, dy, 0);
                        }

                        // A point in the current row widens X. A higher row replaces both Y and X.
                        // Lower points are ignored.
                        if (DMUtil.EqualY(pt, iMaxY))
                        {
                            iMaxX = Math.Max(iMaxX, pt.X);
                        }
                        else if (pt.Y > iMaxY)
                        {
                            iMaxY = pt.Y;
                            iMaxX = pt.X;
                        }
                        else if (pt.Y < iMaxY)
                        {
                            continue;
                        }
                    }
                }
            }
            // Once X reaches 90, a new row starts 10 higher at the outline's minimum X; otherwise
            // the slot is 10 to the right. For example, X 80 gives 90, and X 95 wraps to the next
            // row.
            if (iMaxX >= 90)
            {
                iMaxY += 10;
                iMaxX = outlineLevelOutline.MinimumPoint.X;
            }
            else
            {
                iMaxX += 10;
            }
            double iElevation = 0;
            if (bSetElevation)
            {
                iElevation = lEquipment.Elevation;
            }
            return new XYZ(iMaxX, iMaxY, iElevation);
        }

        #endregion

        #region Drafting views

        /// <summary>
        /// Opens its own transaction and acts only while OLD_ask_user_to_store_default_view is set.
        /// When no default view is stored ("None"), choosing the first option stores the view's
        /// name. The flag is cleared either way, so the question is asked once per document. The
        /// transaction commits even when nothing changed.
        /// </summary>
        public static void SetAsDefaultDraftingView(Document doc, ViewDrafting view)
        {
            using (Transaction trans = new Transaction(doc, "SetAsDefaultDraftingView"))
            {
                trans.Start();
                ViewWrapper viewWrapper = new ViewWrapper(view);
                DMElementInfo info = ElementInfo.GetDocumentInfo(doc);
                if (info.GetBool("OLD_ask_user_to_store_default_view"))
                {
                    if (info.GetString("OLD_drafting_view") == "None")
                    {
                        if (DMUtil.DoTaskDialog("Use \"" + viewWrapper.ToString() + "\" as the default " + ViewLabelName + " diagram view during \"Link\" commands?",
                                                "This setting can be changed later in the \"Project Options\" command.",
                                                "Yes, go to this view automatically", "No, continue to prompt for the view to use")
                                                == 1)
                        {
                            info.SetString("OLD_drafting_view", viewWrapper.ToString());
                        }
                    }
                    info.SetBool("OLD_ask_user_to_store_default_view", false);
                    info.SaveDuringTransaction();
                }
                trans.Commit();
            }
        }

        #endregion

        #region User Checks

        /// <summary>
        /// Short-circuits, so the scale dialog appears only when the active view is a drafting
        /// view.
        /// </summary>
        public static bool CheckView(Document doc)
        {
            return DMUtil.IsDraftingView(doc) && CheckScale(doc);
        }

        /// <summary>
        /// Passes at scale 12 or when the user has opted out. Otherwise it shows a dialog whose
        /// default is Cancel. Run returns true and saves the opt-out only if the checkbox was
        /// ticked; Cancel or closing the dialog returns false and ignores the checkbox.
        /// </summary>
        public static bool CheckScale(Document doc)
        {
            View v = doc.ActiveView;
            if ((v.Scale != 12) && !UserOptions.OneLineIgnoreScale)
            {
                TaskDialog td = new TaskDialog("ElectroBIM")
                {
                    TitleAutoPrefix = false,
                    MainInstruction = "Scale Not Set Correctly",
                    MainContent = "Scale set to 1:" + v.Scale + ".\n\nDefault " + ViewLabelName + " diagram customization works best with the scale set to 1:12.",
                    ExtraCheckBoxText = "Do not warn me about " + ViewLabelName + " diagram scale in the future.",
                };
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Run Command");
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Cancel Command");
                td.CommonButtons = TaskDialogCommonButtons.None;
                td.DefaultButton = TaskDialogResult.CommandLink2;
                TaskDialogResult tdr = td.Show();
                if (tdr == TaskDialogResult.CommandLink1)
                {
                    if (td.WasExtraCheckBoxChecked())
                    {
                        UserOptions.OneLineIgnoreScale = true;
                    }
                    return true;
                }
                return false;
            }
            return true;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// OwnerFamily is null outside the family editor, so the category is null and the check
        /// falls through to the implementation. Only Generic Annotation families are stopped, with
        /// an explanatory message.
        /// </summary>
        public static void InsertConnectionPoint(UIApplication uiapp, string commandName)
        {
            Category ownerCategory = uiapp.ActiveUIDocument.Document.OwnerFamily?.FamilyCategory;
            if (ownerCategory != null && ownerCategory.Id.GetIntValue() == (int)BuiltInCategory.OST_GenericAnnotation)
            {
                DMUtil.MessageBox("Connection points cannot be inserted into a Generic Annotation family.\n\nSingle-line graphics must be Detail Item families. To reuse this symbol, create a new family from the Detail Item template, load this Generic Annotation into it, and insert the connection points in the Detail Item family.");
                return;
            }

            InsertConnectionPointImpl(uiapp, commandName);
        }

        #endregion

        #region Feeder Phase

        /// <summary>
        /// Segment endpoints: p1 is the insertion point, and p2 comes from Polar applied to p1 with
        /// the instance rotation and the SegmentLength parameter. An invalid instance or a missing
        /// parameter sets both to null and returns false.
        /// </summary>
        public static bool GetFeederPoints(FamilyInstance fi, out XYZ p1, out XYZ p2)
        {
            if (fi is null || !fi.IsValidObject)
            {
                p1 = null;
                p2 = null;
                return false;
            }

            p1 = fi.InsertionPoint();

            Parameter paramlen = fi.LookupParameter(SegmentLength);
            if (paramlen is null)
            {
                p1 = null;
                p2 = null;
                return false;
            }

            double len = paramlen.AsDouble();
            double dRot = fi.GetRotation();
            p2 = p1.Polar(dRot, len);

            return true;
        }

        /// <summary>
        /// Memoized wrapper around GetFeederPoints(FamilyInstance, ...), keyed by the element id
        /// of the segment. EvictFromPointsCache removes entries for segments that have moved.
        /// </summary>
        public static bool GetFeederPointsCached(FamilyInstance fi,
            Dictionary<int, (Autodesk.Revit.DB.XYZ p1, Autodesk.Revit.DB.XYZ p2, bool ok)> cache,
            out Autodesk.Revit.DB.XYZ p1, out Autodesk.Revit.DB.XYZ p2)
        {
            p1 = p2 = null;
            if (fi is null || !fi.IsValidObject) return false;
            int key = fi.Id.GetIntValue();
            // Failed lookups are cached too, so a segment without a length keeps returning false
            // until it is evicted. The caller owns the cache and its lifetime.
            if (cache.TryGetValue(key, out var hit)) { p1 = hit.p1; p2 = hit.p2; return hit.ok; }
            bool ok = GetFeederPoints(fi, out p1, out p2);
            cache[key] = (p1, p2, ok);
            return ok;
        }

        /// <summary>
        /// Removes cache entries for the segment at iMoved and the segments just before and after
        /// it. Indices outside the list, null entries and deleted elements are skipped, and a null
        /// list does nothing. For example, iMoved 0 in three segments removes indices 0 and 1.
        /// </summary>
        public static void EvictFromPointsCache(Dictionary<int, (Autodesk.Revit.DB.XYZ p1, Autodesk.Revit.DB.XYZ p2, bool ok)> cache,
            List<FamilyInstance> segments, int iMoved)
        {
            if (segments is null) return;
            for (int i = iMoved - 1; i <= iMoved + 1; i++)
            {
                if (i < 0 || i >= segments.Count) continue;
                var s = segments[i];
                if (s is null || !s.IsValidObject) continue;
                cache.Remove(s.Id.GetIntValue());
            }
        }

        /// <summary>
        /// Lets the user pick a new type for a selected feeder segment and applies it to every
        /// segment of that feeder. The list comes from the document's OLD_feeder_default family,
        /// with the current type preselected. Cancelling, a non-string choice or failed graphics
        /// loading returns with no change. All edits sit in one transaction group that is
        /// assimilated into a single undo step, or rolled back if the symbol fails to load.
        /// </summary>
        public static void FeederPhaseCommand(UIDocument uidoc, string sCommandName)
        {
            Document doc = uidoc.Document;
            FamilyInstance fi = SelectOneLineFeeder("Select segment on feeder to change:", uidoc);
            if ((fi is null) || !fi.IsValidObject)
            {
                return;
            }

            DMElementInfo vdd = ElementInfo.GetDocumentInfo(doc);
            string sSegment = vdd.GetString("OLD_feeder_default");

            if (!OneLineDiagram.FeederGraphics.Load(doc))
            {
                return;
            }

            SelectFromListModel model = new SelectFromListModel();
            SelectFromListViewModel viewModel = new SelectFromListViewModel(model)
            {
                TheList = new List<object>(LoadFamilySymbolList(sSegment, doc)),
                ActiveItem = fi.Symbol.Name,
            };

            SelectFromList wnd = new SelectFromList("Feeder Phase", "Segment Type", "FeederPhase", viewModel);
            if (wnd.ShowDialog() != true)
            {
                return;
            }

            if (!(model.Item is string sItem))
            {
                return;
            }

            using (TransactionGroup tgroup = new TransactionGroup(doc, sCommandName))
            {
                tgroup.Start();

                FamilySymbol fs = null;
                // A choice other than the default feeder family loads with guidance text pointing
                // to Project Options; otherwise the simpler overload loads it by name.
                if (DefaultFeederSegmentFamily(doc) != sItem)
                {
                    fs = LoadFamily(doc, sSegment, sItem, "\n\nTrying to load the default feeder segment.\n\nRun the \"Project Options\" command.\nCheck the \"Default feeder segment graphic\" option.\nCheck the \"Default feeder segment type\" option.", true, true);
                }
                else
                {
                    fs = LoadFamily(doc, sItem);
                }

                if ((fs is null) || !fs.IsValidObject)
                {
                    tgroup.RollBack();
                    return;
                }

                List<FamilyInstance> lSegments = FeederFromFeederSegment(fi);

                DMElementInfo refinfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);

                using (Transaction trans = new Transaction(doc, "trans"))
                {
                    trans.Start();

                    foreach (FamilyInstance feeder in lSegments)
                    {
                        DMElementInfo feederinfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(feeder);
                        // Default segments take the loaded symbol directly. Their length is read
                        // before the swap, falling back to 1, and written back afterwards.
                        if (GetIsDefaultSegment(feeder))
                        {
                            double dZ = 1;
                            Parameter paramlen = feeder.LookupParameter(SegmentLength);
                            if (!(paramlen is null))
                            {
                                dZ = paramlen.AsDouble();
                            }

                            feeder.Symbol = fs;
                            DMUtil.SetParam(feeder, SegmentLength, dZ);
                            continue;
                        }

                        // Other segments switch to the type with the same name inside their own
                        // family before the per-segment update. Segments whose family lacks that
                        // name stay unchanged.
                        foreach (ElementId id in feeder.Symbol.Family.GetFamilySymbolIds())
                        {
                            if (doc.GetElement(id) is FamilySymbol fsSub && fsSub.Name == fs.Name)
                            {
                                feeder.Symbol = fsSub;
                                FeederPhaseUpdateSegmentImpl(feeder, feederinfo, trans);
                            }
                        }
                    }

                    trans.Commit();
                }
                tgroup.Assimilate();
            }
        }
        #endregion
    }
}
