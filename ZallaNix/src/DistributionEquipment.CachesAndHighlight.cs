/*
 * Provides shared lookup caches and small helpers for distribution-equipment work, plus
 * HighlightClass, which shows the user where circuits, equipment, tags or elements sit in the
 * project. The nested Caches class keeps a live-instance counter, so nested scopes share one set
 * of static dictionaries. They are created when the first instance opens and set back to null when
 * the last one closes. HighlightClass takes its input through one of several constructors, each of
 * which fills at most one of its lists. Highlight then picks a path by which list is set. For
 * equipment and circuits, that path builds a map from owner view id to devices and turns each
 * view, plus any panel schedule, into a target the user can choose to activate.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ZallaNix
{
    partial class DistributionEquipment
    {
        /// <summary>
        /// These static caches are null whenever no Caches instance is alive, so any code that
        /// reads them has to handle null.
        /// </summary>
        public static Dictionary<int, bool> IsPanelCache = null;
        public static Dictionary<int, bool> comparePanelNamesDisplayCache = null;
        public static Dictionary<int, int> comparePanelNamesCircuitNumberCache = null;
        public static Dictionary<int, DMElementInfo> panelInfoCache = null;
        public static Dictionary<int, List<ElectricalSystem>> feederCache = null;
        public static Dictionary<Tuple<int, int>, string> deviceDescriptionCache = null;
        /// <summary>
        /// Counts the Caches instances that are currently alive; only the change from 0 to 1
        /// creates the dictionaries.
        /// </summary>
        private static int iCacheCount = 0;

        public class Caches : IDisposable
        {
            /// <summary>
            /// cachePanelInfo only matters for the outermost instance. With new Caches(false) and
            /// then a nested new Caches(true), the count goes 1 then 2, and panelInfoCache stays
            /// null.
            /// </summary>
            public Caches(bool cachePanelInfo)
            {
                iCacheCount++;
                if (iCacheCount == 1)
                {
                    IsPanelCache = new Dictionary<int, bool>();
                    comparePanelNamesDisplayCache = new Dictionary<int, bool>();
                    comparePanelNamesCircuitNumberCache = new Dictionary<int, int>();
                    if (cachePanelInfo)
                    {
                        panelInfoCache = new Dictionary<int, DMElementInfo>();
                    }
                    feederCache = new Dictionary<int, List<ElectricalSystem>>();
                    deviceDescriptionCache = new Dictionary<Tuple<int, int>, string>();
                }
            }
            /// <summary>
            /// Only the last Dispose clears the caches. With two nested instances, the first
            /// Dispose brings the count from 2 to 1 and the dictionaries stay. The clamp to 0 keeps
            /// an extra Dispose from driving the count negative.
            /// </summary>
            public void Dispose()
            {
                iCacheCount--;
                if (iCacheCount <= 0)
                {
                    iCacheCount = 0;
                    IsPanelCache = null;
                    comparePanelNamesDisplayCache = null;
                    comparePanelNamesCircuitNumberCache = null;
                    panelInfoCache = null;
                    feederCache = null;
                    deviceDescriptionCache = null;
                }
            }
        }

        public enum SortOrder { none, breakerSize, circuitNumber, equipmentName, equipmentNamePlusFaultAndVoltageDrop };

        /// <summary>
        /// Created once at type load and not reset by Caches.Dispose, so its entries persist across
        /// cache scopes.
        /// </summary>
        public static Dictionary<Tuple<int, int>, System.Windows.Vector> cacheMotorPair = new Dictionary<Tuple<int, int>, System.Windows.Vector>();

        /// <summary>
        /// Scoped override: the constructor saves the current s_legacyXfmrOcpSizing and forces it
        /// true, and Dispose restores the saved value. Because each instance keeps its own previous
        /// value, nested using blocks unwind correctly.
        /// </summary>
        internal sealed class LegacyXfmrOcpSizing : IDisposable
        {
            private readonly bool _previous;
            public LegacyXfmrOcpSizing()
            {
                _previous = s_legacyXfmrOcpSizing;
                s_legacyXfmrOcpSizing = true;
            }

            public void Dispose() => s_legacyXfmrOcpSizing = _previous;
        }

        /// <summary>
        /// Like cacheMotorPair, this is created eagerly and is not part of the Caches reset.
        /// </summary>
        public static Dictionary<int, int> UsedIxPanelExport = new Dictionary<int, int>();
    }

    /// <summary>
    /// String keys for conductor counts and sizes, each with a trailing comment that gives its
    /// meaning.
    /// </summary>
    class DistributionEquipmentField
    {
        public static string iGround = "iDE.GND";        // Number of grounding conductors
        public static string iNeutral = "iDE.N";        // Number of neutral conductors
        public static string iIG = "iDE.IG";         // Number of isolated grounding conductors
        
        public static string sGroundSize = "sDE.GND";   // Size of grounding conductors
        public static string sNeutralSize = "sDE.N";    // Size of neutral conductors

        /// <summary>
        /// A second key set with the same meanings as the fields above, told apart by the trailing
        /// 2 in each key.
        /// </summary>
        public static string iGround2 = "iDE.GND2";        // Number of grounding conductors
        public static string iNeutral2 = "iDE.N2";        // Number of neutral conductors
        public static string iIG2 = "iDE.IG2";         // Number of isolated grounding conductors

        public static string sGroundSize2 = "sDE.GND2";    // Size of grounding conductors
        public static string sNeutralSize2 = "sDE.N2";    // Size of neutral conductors


    }

    /// <summary>
    /// Node for a hierarchical view of equipment. It holds the device, up to two upstream panels
    /// and feeders, and its child nodes.
    /// </summary>
    public class DistributionEquipmentTreeItem
    {
        public DistributionEquipmentTreeItem()
        {
            // Items is created here so children can be added at once; an ObservableCollection also
            // notifies bound WPF controls of changes.
            this.Items = new System.Collections.ObjectModel.ObservableCollection<DistributionEquipmentTreeItem>();
        }

        public string Title { get; set; }
        public FamilyInstance thisDevice { get; set; }
        public FamilyInstance upstreamPanel1 { get; set; }
        public FamilyInstance upstreamPanel2 { get; set; }
        public ElectricalSystem feeder1 { get; set; }
        public ElectricalSystem feeder2 { get; set; }
        public int feederNumber { get; set; }
        public System.Collections.ObjectModel.ObservableCollection<DistributionEquipmentTreeItem> Items { get; set; }

    }

    class VT // VoltageType
    {
        /// <summary>
        /// Reads the voltage parameter of a voltage type and passes the raw double through
        /// DMUtil.RevitGetVoltsConversion. A missing parameter or one without a value yields 0.
        /// </summary>
        public static Double Actual(VoltageType vt)       // return actual voltage
        {
            Parameter p = vt.get_Parameter(BuiltInParameter.RBS_VOLTAGETYPE_VOLTAGE_PARAM);
            if (p != null && p.HasValue)
            {
                return DMUtil.RevitGetVoltsConversion(p.AsDouble());
            }
            return 0;
        }
    }

    public class HighlightClass
    {
        /// <summary>
        /// When true, equipment is grouped only by each instance's own owner view, and no panel
        /// schedule targets are offered.
        /// </summary>
        public bool isForNotModifiableReport { get; set; } = false;

        public HighlightClass()
        {
            esCircuitList = null;
            fiEquipmentList = null;
            itLabelList = null;
            elementList = null;
        }

        /// <summary>
        /// Unlike the list constructors, this one leaves idModelView null.
        /// HighlightBranchCircuitDevices later sets it from the owner view of the first circuit
        /// element.
        /// </summary>
        public HighlightClass(ElectricalSystem es)
        {
            esCircuitList = new List<ElectricalSystem> { es };
            doc = es.Document;
            fiEquipmentList = null;
            itLabelList = null;
            elementList = null;
        }

        public HighlightClass(List<ElectricalSystem> esList)
        {
            // An empty list returns at once, leaving every list and doc null, so Highlight falls
            // through to the "Could not locate element." message.
            if (esList.Count == 0) return;
            esCircuitList = esList;
            idModelView = esCircuitList[0].OwnerViewId;
            doc = esCircuitList[0].Document;
            fiEquipmentList = null;
            itLabelList = null;
            elementList = null;
        }

        public HighlightClass(FamilyInstance fiPanel)
        {
            fiEquipmentList = new List<FamilyInstance> { fiPanel };
            idModelView = fiPanel.OwnerViewId;
            doc = fiPanel.Document;
            esCircuitList = null;
            itLabelList = null;
            elementList = null;
        }

        public HighlightClass(List<FamilyInstance> fiList)
        {
            if (fiList.Count == 0) return;
            this.fiEquipmentList = fiList;
            idModelView = fiEquipmentList[0].OwnerViewId;
            doc = fiEquipmentList[0].Document;
            esCircuitList = null;
            itLabelList = null;
            elementList = null;
        }

        public HighlightClass(List<Element> eleList)
        {
            if (eleList.Count == 0) return;
            this.elementList = eleList;
            idModelView = eleList[0].OwnerViewId;
            doc = eleList[0].Document;
            fiEquipmentList = null;
            esCircuitList = null;
            itLabelList = null;
        }

        public HighlightClass(List<IndependentTag> itList)
        {
            if (itList.Count == 0) return;
            this.itLabelList = itList;
            idModelView = itLabelList[0].OwnerViewId;
            doc = itLabelList[0].Document;
            fiEquipmentList = null;
            esCircuitList = null;
            elementList = null;
        }

        /// <summary>
        /// At most one of these four lists is non-null, depending on which constructor ran.
        /// </summary>
        private List<ElectricalSystem> esCircuitList { get; set; }
        private List<FamilyInstance> fiEquipmentList { get; set; }
        private List<Element> elementList { get; set; }
        private List<IndependentTag> itLabelList { get; set; }
        /// <summary>
        /// The view id treated as "the model". Revit reports InvalidElementId as OwnerViewId for
        /// elements that are not view-specific.
        /// </summary>
        private ElementId idModelView { get; set; }
        private Document doc { get; set; }

        /// <summary>
        /// The first non-null list decides the path. If none is set, for example after an
        /// empty-list constructor, the user gets a message instead.
        /// </summary>
        public void Highlight()
        {
            if (fiEquipmentList != null)
            {
                HighlightEquipment();
                return;
            }
            if (esCircuitList != null)
            {
                HighlightBranchCircuitDevices();
                return;
            }
            if (itLabelList != null)
            {
                HighlightLabels();
                return;
            }
            if (elementList != null)
            {
                HighlightElements();
                return;
            }
            DMUtil.MessageBox("Could not locate element.");
        }

        /// <summary>
        /// One choice shown to the user: Button is the task-dialog text, ListName is the text in
        /// the list form, and Go activates and highlights.
        /// </summary>
        private class HighlightTarget
        {
            public string Button { get; set; }
            public string ListName { get; set; }
            public Action Go { get; set; }
        }

        /// <summary>
        /// Builds targets in a fixed order: the model first, then each other key that resolves to a
        /// View, then panel schedules. One target runs directly, two to four go to a task dialog,
        /// and more go to a list form. Canceling any dialog does nothing.
        /// </summary>
        private void SelectView_And_HighlightDevices(IDictionary<ElementId, List<FamilyInstance>> viewId_devices_dict, Document doc, string sMessage, FamilyInstance schedulePanel = null)
        {
            if (viewId_devices_dict == null) return;
            UIDocument uidoc = new UIDocument(doc);

            var targets = new List<HighlightTarget>();
            bool hasModelTarget = idModelView != null && viewId_devices_dict.ContainsKey(idModelView);
            if (hasModelTarget)
            {
                List<FamilyInstance> modelDevices = viewId_devices_dict[idModelView];
                // The lambda reads targets.Count when it runs, after all targets are added. The
                // message therefore ends with "." only when the model was the sole target, and
                // with " in the model." otherwise.
                targets.Add(new HighlightTarget
                {
                    Button = "Highlight in model",
                    ListName = "Model",
                    Go = () => DMUtil.HighlightDevice(uidoc, modelDevices, sMessage + (targets.Count == 1 ? "." : " in the model."))
                });
            }

            bool hasSingleLineTarget = false;
            foreach (KeyValuePair<ElementId, List<FamilyInstance>> kvp in viewId_devices_dict)
            {
                if (kvp.Key == idModelView) continue;          // this is model which is handled above
                // Keys whose element is not a View are skipped, so devices stored under such a key
                // get no target.
                if (!(doc.GetElement(kvp.Key) is Autodesk.Revit.DB.View diagView)) continue;
                hasSingleLineTarget = true;
                List<FamilyInstance> devices = kvp.Value;
                targets.Add(new HighlightTarget
                {
                    Button = "Highlight single-line element on " + diagView.Name,
                    ListName = "Single-line element on " + diagView.Name,
                    Go = () => DMUtil.HighlightDevice(uidoc, devices, sMessage + " on the single-line diagram.")
                });
            }

            // Adds nothing when schedulePanel is null, which is the case for circuits and for
            // multiple or report-mode equipment.
            bool hasScheduleTarget = AddPanelScheduleTargets(targets, uidoc, schedulePanel);

            HighlightTarget selected = null;
            if (targets.Count == 0) return;
            if (targets.Count == 1)
            {
                selected = targets[0];
            }
            else if (targets.Count <= 4)
            {
                var locationParts = new List<string>();
                if (hasModelTarget) locationParts.Add("in the model");
                if (hasSingleLineTarget) locationParts.Add("on the single-line diagram");
                if (hasScheduleTarget) locationParts.Add("on a panel schedule");
                // With all three kinds this gives "in the model, on the single-line diagram and on
                // a panel schedule"; with two it gives "in the model and on a panel schedule".
                string locationSummary = locationParts.Count <= 1
                    ? string.Join("", locationParts)
                    : string.Join(", ", locationParts.Take(locationParts.Count - 1)) + " and " + locationParts.Last();

                // Buttons three and four are passed as empty strings when there are fewer targets.
                int buttonNumber = DMUtil.DoTaskDialog(
                    (hasScheduleTarget ? "Panel" : "Device") + " is " + locationSummary + ".",
                    "Select the view to make active.",
                    targets[0].Button,
                    targets[1].Button,
                    targets.Count > 2 ? targets[2].Button : "",
                    targets.Count > 3 ? targets[3].Button : "",
                    1, false);

                // The returned number is 1-based. Any value outside 1..targets.Count leaves
                // selected null, so nothing is activated.
                if (buttonNumber >= 1 && buttonNumber <= targets.Count)
                {
                    selected = targets[buttonNumber - 1];
                }
            }
            else
            {
                // Targets are keyed by ListName and the first one with a given name wins, so two
                // views with the same name show as a single entry.
                var lookup = new Dictionary<string, HighlightTarget>();
                var listNames = new List<object>();
                foreach (HighlightTarget target in targets)
                {
                    if (lookup.ContainsKey(target.ListName)) continue;
                    lookup.Add(target.ListName, target);
                    listNames.Add(target.ListName);
                }

                var selector = new UIForm.SelectFromListModel();
                var viewModel = new UIForm.SelectFromListViewModel(selector);
                viewModel.TheList = listNames;
                viewModel.ActiveItem = listNames[0];
                var form = new UIForm.SelectFromList("Highlight Device", "Select View to Make Active", "HighlightView", viewModel);
                if (!form.ShowDialog().GetValueOrDefault()) return;
                // The chosen item is mapped back to its target through the name lookup.
                if (!(selector.Item is string selectedName)) return;
                lookup.TryGetValue(selectedName, out selected);
            }

            selected?.Go();
        }

        /// <summary>
        /// Returns true only when at least one schedule target was added. Invalid or null panels
        /// add none.
        /// </summary>
        private bool AddPanelScheduleTargets(List<HighlightTarget> targets, UIDocument uidoc, FamilyInstance panel)
        {
            if (panel == null || !panel.IsValidObject) return false;

            int beforeCount = targets.Count;

            PanelScheduleView psv = DistributionEquipmentShared.FindPanelSchedule(panel);
            if (psv != null)
            {
                targets.Add(new HighlightTarget
                {
                    Button = "Go to panel schedule " + psv.Name,
                    ListName = "Panel schedule " + psv.Name,
                    Go = () => uidoc.ActiveView = psv
                });
            }

            // Each view where the panel's schedule is drawn as elements becomes its own target.
            var drawnView = PanelScheduleMakerNS.PanelScheduleMakerOperations.DrawnScheduleElements(panel);

            foreach (KeyValuePair<Autodesk.Revit.DB.View, List<Element>> kvp in drawnView)
            {
                Autodesk.Revit.DB.View view = kvp.Key;
                List<Element> elements = kvp.Value;
                // view and elements are declared inside the loop, so each lambda captures the pair
                // for its own iteration.
                targets.Add(new HighlightTarget
                {
                    Button = "Go to panel schedule on " + view.Name,
                    ListName = "Panel schedule on " + view.Name,
                    Go = () =>
                    {
                        // The view is switched first, so the highlight applies to the schedule
                        // elements drawn in that view.
                        uidoc.ActiveView = view;
                        DMUtil.HighlightDevice(uidoc, DMUtil.ListToElementSet(elements), panel.Name + " panel schedule is highlighted.");
                    }
                });
            }

            return targets.Count > beforeCount;
        }

        /// <summary>
        /// Changes the passed dictionary in place and returns it. For example, a model device
        /// linked through OL_Device to instances in drafting views A and B ends up listed under its
        /// own owner view, A and B.
        /// </summary>
        private IDictionary<ElementId, List<FamilyInstance>> UpdateViewIdList(IDictionary<ElementId, List<FamilyInstance>> viewId_panel_list, FamilyInstance fiDevice)
        {
            List<Tuple<ElementId, FamilyInstance>> viewIds = GetViewIds(fiDevice);
            if (viewIds.Count == 0) return viewId_panel_list;

            foreach (Tuple<ElementId, FamilyInstance> newPair in viewIds)
            {
                if (viewId_panel_list.ContainsKey(newPair.Item1))
                {
                    List<FamilyInstance> tmpList = viewId_panel_list[newPair.Item1];
                    tmpList.Add(newPair.Item2);
                    viewId_panel_list[newPair.Item1] = tmpList;
                    continue;
                }
                viewId_panel_list[newPair.Item1] = new List<FamilyInstance> { newPair.Item2 };
            }
            return viewId_panel_list;
        }

        /// <summary>
        /// Groups a device only under its own OwnerViewId, ignoring linked one-line instances; a
        /// null device is skipped.
        /// </summary>
        private IDictionary<ElementId, List<FamilyInstance>> UpdateViewIdListForNotModifiable(IDictionary<ElementId, List<FamilyInstance>> viewId_panel_list, FamilyInstance fiDevice)
        {
            if (fiDevice == null) return viewId_panel_list;

            if (viewId_panel_list.ContainsKey(fiDevice.OwnerViewId))
            {
                List<FamilyInstance> tmpList = viewId_panel_list[fiDevice.OwnerViewId];
                tmpList.Add(fiDevice);
                viewId_panel_list[fiDevice.OwnerViewId] = tmpList;
            }
            else
            {
                viewId_panel_list[fiDevice.OwnerViewId] = new List<FamilyInstance> { fiDevice };
            }

            return viewId_panel_list;
        }

        /// <summary>
        /// Returns false only for elements flagged as one-line devices or one-line feeders, and
        /// true for everything else.
        /// </summary>
        private bool IsModelDevice(FamilyInstance fiDevice)
        {
            // 1. 1-line devices (and feeders)
            DMElementInfo dmeDevice = ElementInfo.GetElementInfoReadOnly(fiDevice);
            if (dmeDevice.GetBool("bOneLineDevice") || dmeDevice.GetBool("bOneLineFeeder"))
            {
                return false;
            }

            // 2. Panels (they're not 1-line devices or feeders, and they're all in the model)

            // 3. Model Circuits (they're not 1-line devices or feeders, and they're all in the model)

            return true;
        }

        private void HighlightEquipment()
        {
            IDictionary<ElementId, List<FamilyInstance>> viewId_devices_dict = new Dictionary<ElementId, List<FamilyInstance>>();
            if (isForNotModifiableReport)
            {
                foreach (FamilyInstance fiDevice in fiEquipmentList.ToList())
                {
                    viewId_devices_dict = UpdateViewIdListForNotModifiable(viewId_devices_dict, fiDevice);
                }
                // If the instances span more than one owner view, they are collapsed into a single
                // entry under idModelView that holds the full list. This leaves one model target.
                if (viewId_devices_dict.Count > 1)
                {
                    viewId_devices_dict.Clear();
                    viewId_devices_dict[idModelView] = fiEquipmentList;
                }
            }

            else
            {
                foreach (FamilyInstance fiDevice in fiEquipmentList.ToList())
                {
                    viewId_devices_dict = UpdateViewIdList(viewId_devices_dict, fiDevice);
                }
            }
            // Each instance contributes "Device" or "Feeder" when flagged as one-line, and its
            // name otherwise; for example "Device, LP-1 is highlighted". The verb stays "is" even
            // for several instances.
            string sMessage = "";
            foreach (FamilyInstance fi in fiEquipmentList)
            {
                if (sMessage != "") sMessage += ", ";
                DMElementInfo dmeDevice = ElementInfo.GetElementInfoReadOnly(fi);
                if (dmeDevice.GetBool("bOneLineDevice"))
                {
                    sMessage += "Device";
                }
                else
                {
                    if (dmeDevice.GetBool("bOneLineFeeder"))
                    {
                        sMessage += "Feeder";
                    }
                    else
                    {
                        sMessage += fi.Name;
                    }
                }
            }

            // Panel schedule targets are offered only for a single panel outside report mode.
            FamilyInstance schedulePanel = isForNotModifiableReport == false && fiEquipmentList.Count == 1
                ? fiEquipmentList[0] : null;

            SelectView_And_HighlightDevices(viewId_devices_dict, doc, sMessage + " is highlighted", schedulePanel);
        }

        /// <summary>
        /// Starts with the device under its own owner view, then adds linked OL_Device instances. A
        /// linked instance is added only if its owner view is not already listed, so each view
        /// keeps the first instance found. Ids that are not family instances are skipped.
        /// </summary>
        private List<Tuple<ElementId, FamilyInstance>> GetViewIds(FamilyInstance fiDevice)
        {
            var ret = new List<Tuple<ElementId, FamilyInstance>> { Tuple.Create(fiDevice.OwnerViewId, fiDevice) };

            DMElementInfo dmeDevice = ElementInfo.GetElementInfoReadOnly(fiDevice);
            List<ElementId> ol_device = dmeDevice.GetIdList("OL_Device");
            foreach (ElementId idOlDevice in ol_device)
            {
                if (!(doc.GetElement(idOlDevice) is FamilyInstance fiToCheck)) continue;
                if (ret.Any(x => x.Item1 == fiToCheck.OwnerViewId)) continue;
                ret.Add(Tuple.Create(fiToCheck.OwnerViewId, fiToCheck));
            }
            return ret;
        }

        private void HighlightBranchCircuitDevices()
        {
            IDictionary<ElementId, List<FamilyInstance>> viewId_devices_dict = new Dictionary<ElementId, List<FamilyInstance>>();
            foreach (ElectricalSystem es in esCircuitList)
            {
                // A feeder is located through the instance that Circuit.IsFeeder returns, rather
                // than through the circuit's elements.
                if (Circuit.IsFeeder(es, out FamilyInstance fi))
                {
                    viewId_devices_dict = UpdateViewIdList(viewId_devices_dict, fi);
                    continue;
                }
                foreach (FamilyInstance fiSelected in Circuit.ElectricalSystem_Elements(es))
                {
                    // This fills idModelView for the single-circuit constructor, using the first
                    // circuit element found.
                    if (idModelView == null) idModelView = fiSelected.OwnerViewId;
                    viewId_devices_dict = UpdateViewIdList(viewId_devices_dict, fiSelected);
                }
            }

            string sMessage = "";
            foreach (ElectricalSystem es in esCircuitList)
            {
                if (sMessage != "") sMessage += ", ";
                // Shows "panel-circuit" when the circuit has base equipment, for example "LP-1-3",
                // and the circuit name alone otherwise.
                sMessage += es.BaseEquipment != null ? es.BaseEquipment.Name + "-" + es.Name : es.Name;
            }
            string sIsOrAre = "is";
            if (esCircuitList.Count > 1)
            {
                sIsOrAre = "are";
            }
            SelectView_And_HighlightDevices(viewId_devices_dict, doc, sMessage + " " + sIsOrAre + " highlighted");
        }

        private void HighlightLabels()
        {
            // Tags are highlighted directly, with no view choice, using the first tag's document.
            DMUtil.HighlightDevice(new UIDocument(itLabelList.First().Document), DMUtil.ListToElementSet(itLabelList), "Labels highlighted.");
        }

        private void HighlightElements()
        {
            // Elements are highlighted the same direct way, using the first element's document.
            DMUtil.HighlightDevice(new UIDocument(elementList.First().Document), DMUtil.ListToElementSet(elementList), "Elements highlighted.");
        }
    }
}
