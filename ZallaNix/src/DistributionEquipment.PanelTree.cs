/*
 * Connects distribution equipment and other electrical devices to Revit electrical systems, builds
 * trees of panels from the root equipment downward, runs the multi-panel edit command, and
 * provides helpers for main-disconnect codes, one-line graphic choice, feeder connection type and
 * one-line visibility. The connection code reads a device's first two electrical connectors. It
 * then decides which connector is free, or which existing feeder to take a connector from, and
 * makes each model change inside its own Revit transaction. The two tree builders recurse from
 * each panel to its downstream panels and use FindFeeders to tell whether a panel is being shown
 * under its first or its second source. The edit command turns a selection into panel ids,
 * replaces branch-circuit devices with their panels, and shows the edit dialog inside one
 * transaction group so the transactions made during the dialog are assimilated together.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.PanelScheduleMakerNS;
using ZallaNix.UIForm;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ZallaNix
{
    partial class DistributionEquipment
    {
        #region ConnectMultiple Device
        /// <summary>
        /// Attaches the downstream device to es through one of its electrical connectors and
        /// returns es on success, or null when the user cancels or no usable connector is found.
        /// bSecondConnectionPossible is true only when the device has two electrical connectors,
        /// the first was free and is now used, and the second is still free.
        /// </summary>
        public static ElectricalSystem Connect(ElectricalSystem es, FamilyInstance deviceDownstream, out bool bSecondConnectionPossible)
        {
            // Defaults to false so that every return path except the first-connector-free case
            // reports no second connection.
            bSecondConnectionPossible = false;
            Document doc = deviceDownstream.Document;
            Connector conn1 = null;
            Connector conn2 = null;

            // Keeps the first two electrical-domain connectors in enumeration order.
            // Non-electrical connectors are skipped, and any electrical connectors after the
            // second are ignored.
            foreach (Connector conn in deviceDownstream.MEPModel.ConnectorManager.Connectors)
            {
                if (conn.Domain == Domain.DomainElectrical)
                {
                    if (conn1 == null)
                        conn1 = conn;
                    else if (conn2 == null)
                        conn2 = conn;
                }
            }

            // Two-connector case: prefer the first free connector, and only take over an existing
            // connection when both are in use.
            if (conn2 != null)
            {
                // An empty AllRefs set means the connector has no references at all, so it can
                // join es without disturbing another system.
                if (conn1.AllRefs.Size == 0)
                {
                    using (Transaction tx = new Transaction(doc, "Connected distribution equipment"))
                    {
                        tx.Start();
                        ConnectorSet connectorSet_To = new ConnectorSet();
                        connectorSet_To.Insert(conn1);
                        // Adding to the system changes the model, so it happens inside the started
                        // transaction and takes effect on Commit.
                        es.Add(connectorSet_To);
                        tx.Commit();
                        // Read after the commit so it reflects the model once conn1 belongs to es.
                        bSecondConnectionPossible = (conn2.AllRefs.Size == 0);
                        if (bSecondConnectionPossible)
                        {
                            // Records feeder number 1 in the stored circuit information of es,
                            // then writes it back with Save. This only happens when the second
                            // connector is still open for another source.
                            DMElementInfo eInfo = ElementInfo.GetCircuitInfo(es);
                            eInfo.SetInt("iFeederNumber", 1);
                            eInfo.Save();
                        }
                        return es;
                    }                    
                }
                else if (conn2.AllRefs.Size == 0)
                {
                    using (Transaction tx = new Transaction(doc, "Connected distribution equipment"))
                    {
                        tx.Start();
                        ConnectorSet connectorSet_To = new ConnectorSet();
                        connectorSet_To.Insert(conn2);
                        es.Add(connectorSet_To);
                        tx.Commit();
                        return es;
                    }                    
                }
                else
                {
                    // Both connectors are referenced. With exactly two feeders the user picks
                    // which source to replace; any other feeder count falls back to a connector
                    // scan.
                    List<ElectricalSystem> ESs = FindFeeders(deviceDownstream);
                    if (ESs.Count == 2)
                    {
                        List<FamilyInstance> upstreamPanels = FindUpstreamPanels(deviceDownstream);
                        // The dialog result is compared with 1 and 2 for the two sources. Any
                        // other result returns null without changing the model.
                        int iWhichConnector = DMUtil.DoTaskDialog("Distribution equipment already connected to two sources.", "Which source do you want to connect to?", 
                            "Source 1 (Currently connected to " + ESs[0].BaseEquipment.Name + ")",
                            "Source 2 (Currently connected to " + ESs[1].BaseEquipment.Name +")");

                        if (iWhichConnector == 1)
                        {
                            ConnectorSet connSet = new ConnectorSet();
                            // The connector to move is the one whose MEPSystem is the chosen
                            // feeder. The null-conditional treats a connector with no system as a
                            // non-match. If neither connector matches, the user is told to use the
                            // standard commands and nothing changes.
                            if (conn1.MEPSystem?.Id == ESs[0].Id)
                                connSet.Insert(conn1);
                            else if (conn2.MEPSystem?.Id == ESs[0].Id)
                                connSet.Insert(conn2);
                            else
                            {
                                DMUtil.MessageBox("Error connecting device.\n\nUse standard Revit commands to connect this device.");
                                return null;
                            }
                            using (Transaction tx = new Transaction(doc, "Connected distribution equipment"))
                            {
                                tx.Start();
                                // Removal from the old feeder and addition to es happen in one
                                // transaction, so both changes commit together.
                                ESs[0].Remove(connSet);
                                es.Add(connSet);
                                tx.Commit();
                                return es;
                            }
                        }
                        else if (iWhichConnector == 2)
                        {
                            ConnectorSet connSet = new ConnectorSet();
                            // Same matching as for source 1, but against the second feeder in the
                            // FindFeeders list.
                            if (conn1.MEPSystem?.Id == ESs[1].Id)
                                connSet.Insert(conn1);
                            else if (conn2.MEPSystem?.Id == ESs[1].Id)
                                connSet.Insert(conn2);
                            else
                            {
                                DMUtil.MessageBox("Error connecting device.\n\nUse standard Revit commands to connect this device.");
                                return null;
                            }
                            using (Transaction tx = new Transaction(doc, "Connected distribution equipment"))
                            {
                                tx.Start();
                                ESs[1].Remove(connSet);
                                es.Add(connSet);
                                tx.Commit();
                                return es;
                            }
                        }
                        else
                            return null;
                    }
                    else
                    {
                        // Fallback when the device does not have exactly two feeders: try each
                        // connector in order and use the first one that has no reference owned by
                        // an ElectricalSystem.
                        List<Connector> connectors = new List<Connector>();
                        connectors.Add(conn1);
                        connectors.Add(conn2);

                        foreach (Connector connector in connectors)
                        {
                            bool bIsTargetConnected = false;
                            // A connector counts as connected as soon as any of its references is
                            // owned by an ElectricalSystem. Further references are still visited
                            // but cannot change the flag back.
                            foreach (Connector otherConnect in connector.AllRefs)
                            {
                                ElectricalSystem otherES = otherConnect.Owner as ElectricalSystem;
                                if (otherES != null)
                                {
                                    bIsTargetConnected = true;
                                    continue;
                                }
                            }
                            if (!bIsTargetConnected)
                            {
                                // Connect_ToElectricalSystem opens its own transaction, so no
                                // transaction is open here.
                                Connect_ToElectricalSystem(connector, es);
                                return es;
                            }
                        }
                        // After this message, control falls through to the method's closing
                        // message and null return.
                        DMUtil.MessageBox("Error connecting device.\n\nUse standard Revit commands to connect this device.");
                    }
                }
            }
            else if (conn1 != null)
            {
                // A free connector is added to es directly.
                if (conn1.AllRefs.Size == 0)
                {
                    Connect_ToElectricalSystem(conn1, es);
                    return es;
                }
                else
                {
                    // Only the first feeder in the list is ever examined, because both branches of
                    // the loop body return. The reference scan below runs only when FindFeeders
                    // returns an empty list.
                    List<ElectricalSystem> ESs = FindFeeders(deviceDownstream);
                    foreach (ElectricalSystem esFeeder in ESs)
                    {
                        // Moves the connector when the current feeder is a different system or has
                        // no base equipment. Example: a device fed by circuit F from panel A, with
                        // es a circuit from panel B, gives F != es, so conn1 moves from F to es.
                        // If the feeder is es itself and has base equipment, the else branch
                        // reports it and returns null.
                        if (esFeeder.BaseEquipment == null || esFeeder != es)
                        {
                            using (Transaction tx = new Transaction(doc, "Connected distribution equipment"))
                            {
                                tx.Start();
                                ConnectorSet connSet = new ConnectorSet();
                                connSet.Insert(conn1);
                                esFeeder.Remove(connSet);
                                es.Add(connSet);
                                tx.Commit();
                                return es;
                            }
                        }
                        else
                        {
                            // The message names the source panel when es has one; otherwise it
                            // only says the device is already on this circuit.
                            if (es.BaseEquipment != null)
                            {
                                DMUtil.MessageBox(deviceDownstream.Name + " is already fed from " + es.BaseEquipment.Name + ".");
                            }
                            else
                            {
                                DMUtil.MessageBox(deviceDownstream.Name + " is already connected to this circuit.");
                            }
                            return null;
                        }
                    }
                    // Applies the same rule as the feeder loop, but to the ElectricalSystem owners
                    // of the connector's references. The first such owner decides the outcome.
                    foreach (Connector conn in conn1.AllRefs)
                    {
                        ElectricalSystem esOther = conn.Owner as ElectricalSystem;
                        if (esOther != null)
                        {
                            if (esOther.BaseEquipment == null || esOther != es)
                            {
                                using (Transaction tx = new Transaction(doc, "Connected distribution equipment"))
                                {
                                    tx.Start();
                                    ConnectorSet connSet = new ConnectorSet();
                                    connSet.Insert(conn1);
                                    esOther.Remove(connSet);
                                    es.Add(connSet);
                                    tx.Commit();
                                }
                                return es;
                            }
                            else
                            {
                                if (es.BaseEquipment != null)
                                {
                                    DMUtil.MessageBox(deviceDownstream.Name + " is already fed from " + es.BaseEquipment.Name + ".");
                                }
                                else
                                {
                                    DMUtil.MessageBox(deviceDownstream.Name + " is already connected to this circuit.");
                                }
                                return null;
                            }
                        }
                    }
                    // Only references not owned by an electrical system were found, so conn1 joins
                    // es without being removed from anything.
                    Connect_ToElectricalSystem(conn1, es);
                    return es;
                }
            }            
            // Reached when the device has no electrical connector, and also after the fallback
            // message in the two-connector branch.
            DMUtil.MessageBox("Error connecting device.\n\nNo connectors found.");
            return null;
        }
        
        /// <summary>
        /// Adds one connector to es in its own transaction. A null es is a silent no-op. The caller
        /// must not already have a transaction open.
        /// </summary>
        public static void Connect_ToElectricalSystem(Connector con1, ElectricalSystem es)
        {
            if (es == null)
            {
                return;
            }

            using (Transaction tx = new Transaction(es.Document, "connection"))
            {
                tx.Start();
                ConnectorSet connectorSet_To = new ConnectorSet();
                connectorSet_To.Insert(con1);
                es.Add(connectorSet_To);
                tx.Commit();
            }
        }
        #endregion ConnectMultiple Device

        #region Device/Panel Equipment Heirarchy
        #region Device/Panel Tree
        /// <summary>
        /// Convenience overload with no active panel; the active-item output is discarded.
        /// </summary>
        public static System.Collections.ObjectModel.ObservableCollection<DistributionEquipmentTreeItem> CreatePanelTree(Document doc, bool bDisplayCircuitNumber)
        {
            DistributionEquipmentTreeItem equipmentTreeViewItem = null;
            return CreatePanelTree(doc, null, bDisplayCircuitNumber, ref equipmentTreeViewItem);
        }

        /// <summary>
        /// Builds one top-level item per root panel from FindRootPanels, and each item recursively
        /// holds its downstream panels. detiActivePanel is set to the item whose panel id equals
        /// idActivePanel, and is left as passed in when no item matches.
        /// </summary>
        public static System.Collections.ObjectModel.ObservableCollection<DistributionEquipmentTreeItem> CreatePanelTree(Document doc, ElementId idActivePanel, bool bDisplayCircuitNumber, ref DistributionEquipmentTreeItem detiActivePanel)
        {
            System.Collections.ObjectModel.ObservableCollection<DistributionEquipmentTreeItem> distributionEquipmentItems = new System.Collections.ObjectModel.ObservableCollection<DistributionEquipmentTreeItem>();

            foreach (FamilyInstance fi in FindRootPanels(doc, true, false))
            {
                DistributionEquipmentTreeItem equipmentTreeViewItem = CreateDistributionEquipmentItem(fi, null, idActivePanel, bDisplayCircuitNumber, ref detiActivePanel);
                distributionEquipmentItems.Add(equipmentTreeViewItem);
            }

            return distributionEquipmentItems;
        }

        /// <summary>
        /// Builds the item for one panel under upstreamPanel and recurses into its downstream
        /// panels. It returns null when the panel should not appear at this position.
        /// </summary>
        private static DistributionEquipmentTreeItem CreateDistributionEquipmentItem(FamilyInstance panel, FamilyInstance upstreamPanel, ElementId idActivePanel, bool bDisplayCircuitNumber, ref DistributionEquipmentTreeItem detiActivePanel)
        {
            List<ElectricalSystem> feeders = FindFeeders(panel);
            // True when the panel's first feeder comes from equipment other than this tree parent,
            // so this position is the panel's second source.
            bool isFed2Places = feeders.Count > 0 && feeders[0].BaseEquipment.Id != upstreamPanel.Id;

            string panelName = panel.Name;
            // Without circuit numbers, the second appearance of a twice-fed panel is left out
            // entirely, and the parent skips the null.
            if (bDisplayCircuitNumber)
                panelName = PanelNameForTree(panel, upstreamPanel, ref feeders);
            else if (isFed2Places)
            {
                idActivePanel = null;
                return null;
            }


            DistributionEquipmentTreeItem equipmentTreeViewItem = new DistributionEquipmentTreeItem();
            equipmentTreeViewItem.Title = panelName;
            int feederNumber = 1;
            // A second appearance becomes a leaf with feederNumber 2, so the panel's downstream
            // subtree is built only under its first source. Clearing idActivePanel means this copy
            // can never become the active item.
            if (isFed2Places)
            {
                idActivePanel = null;
                feederNumber = 2;
            }
            else
            {
                // Children are built with this panel as their upstream. Null results are hidden
                // second appearances and are skipped.
                foreach (FamilyInstance fi in FindDownstreamPanels(panel, true))
                {
                    DistributionEquipmentTreeItem treeItem = CreateDistributionEquipmentItem(fi, panel, idActivePanel, bDisplayCircuitNumber, ref detiActivePanel);

                    if (treeItem != null)
                        equipmentTreeViewItem.Items.Add(treeItem);
                }
            }

            // upstreamPanel1 starts as the tree parent but is replaced below by the first feeder's
            // source whenever a feeder exists. Example: a panel fed from A (feeder 1) and B
            // (feeder 2), shown under B, ends with upstreamPanel1 = A, upstreamPanel2 = B and
            // feederNumber = 2.
            equipmentTreeViewItem.thisDevice = panel;
            equipmentTreeViewItem.upstreamPanel1 = upstreamPanel;
            equipmentTreeViewItem.feederNumber = feederNumber;

            if (feeders.Count > 0)
            {
                equipmentTreeViewItem.feeder1 = feeders[0];
                equipmentTreeViewItem.upstreamPanel1 = feeders[0].BaseEquipment;
                if (feeders.Count > 1)
                {
                    equipmentTreeViewItem.feeder2 = feeders[1];
                    equipmentTreeViewItem.upstreamPanel2 = feeders[1].BaseEquipment;
                    FindFeeders(panel);
                }
                else
                    equipmentTreeViewItem.feeder2 = null;
            }
            else
            {
                equipmentTreeViewItem.feeder1 = null;
                equipmentTreeViewItem.feeder2 = null;
            }

            // ElementId equality. A null idActivePanel, including one cleared for a second
            // appearance, never matches.
            if (panel.Id == idActivePanel)
            {
                detiActivePanel = equipmentTreeViewItem;
            }

            return equipmentTreeViewItem;
        }

        #region TreeView
        /// <summary>
        /// WinForms version of the tree builder. It adds a node for the panel into nodes, recurses
        /// into children sorted by equipment name, and returns the node of the panel whose integer
        /// id equals iActivePanelId found in this subtree, or null.
        /// </summary>
        private static TreeNode AddPanelToTree(TreeNodeCollection nodes, FamilyInstance panel, FamilyInstance upstreamPanel, int iActivePanelId, bool bDisplayCircuitNumber)
        {
            List<ElectricalSystem> feeders = FindFeeders(panel);
            bool isFed2Places = feeders.Count > 0 && feeders[0].BaseEquipment.Id != upstreamPanel.Id;

            TreeNode treeNode;
            TreeNode treeNodeReturn = null;
            string panelName = panel.Name;
            if (bDisplayCircuitNumber)
                panelName = PanelNameForTree(panel, upstreamPanel, ref feeders);
            else if (isFed2Places)
            {
                iActivePanelId = -1;
                return null;
            }

            // The node is added before its children are built so that the recursive calls can add
            // theirs under treeNode.Nodes. It is added for a second appearance too.
            treeNode = nodes.Add(panelName);
            int feederNumber = 1;
            OneLineEdge oneLineEdge;
            if (isFed2Places)
            {
                // Setting the local id to -1 keeps this second-appearance copy from being returned
                // as the active node.
                iActivePanelId = -1;
                treeNodeReturn = null;
                feederNumber = 2;
            }
            else
            {
                foreach (FamilyInstance fi in FindDownstreamPanels(panel, SortOrder.equipmentName, false))
                {
                    // When more than one child subtree returns a node, the last one in sort order
                    // is kept.
                    TreeNode tnReturn = AddPanelToTree(treeNode.Nodes, fi, panel, iActivePanelId, bDisplayCircuitNumber);

                    if (tnReturn != null)
                        treeNodeReturn = tnReturn;
                }
            }

            oneLineEdge = new OneLineEdge();
            oneLineEdge.downstreamPanel = panel;
            oneLineEdge.upstreamPanel1 = upstreamPanel;
            oneLineEdge.feederNumber = feederNumber;
            if (feeders.Count > 0)
            {
                oneLineEdge.feeder1 = feeders[0];
                oneLineEdge.upstreamPanel1 = feeders[0].BaseEquipment;
                if (feeders.Count > 1)
                {
                    oneLineEdge.feeder2 = feeders[1];
                    oneLineEdge.upstreamPanel2 = feeders[1].BaseEquipment;
                    FindFeeders(panel);
                }
                else
                    oneLineEdge.feeder2 = null;
            }
            else
            {
                oneLineEdge.feeder1 = null;
                oneLineEdge.feeder2 = null;
            }

            // The edge describing the panel's feeders and its position in the tree travels with
            // the node in Tag.
            treeNode.Tag = oneLineEdge;

            // Compares integer ids. A matching panel returns its own node in place of any node
            // found among its children.
            if (panel.Id.GetIntValue() == iActivePanelId)
            {
                return treeNode;
            }
            return treeNodeReturn;
        }
        #endregion TreeView
        #endregion Device/Panel Tree

        #region Panel/Tree Utilities
        /// <summary>
        /// Replaces each non-panel id in PanelIdList with the ids of the base equipment of its
        /// branch circuits. Example: [panel 5, device 10 on panel 7] becomes [5, 7]. Ids that do
        /// not resolve to a FamilyInstance are kept. Two devices on the same panel add that panel's
        /// id twice.
        /// </summary>
        private static void PanelEditMultipleCommand_checkforBranchCircuitDevices(Document doc, List<int> PanelIdList)
        {
            // Iterates over a ToList copy so the original list can be changed inside the loop. Ids
            // added during the loop are not revisited.
            foreach (int panelId in PanelIdList.ToList())
            {
                FamilyInstance fi = doc.GetElement(new ElementId(panelId)) as FamilyInstance;
                if (fi == null)
                    continue;
                if (IsPanel(fi))
                    continue;
                else
                {
                    PanelIdList.Remove(panelId);
                    MEPModel mepm = fi.MEPModel;
                    if (mepm != null)
                    {
                        foreach (ElectricalSystem elecSystem in mepm.GetElectricalSystems())
                        {
                            if (elecSystem.CircuitType == CircuitType.Circuit && elecSystem.BaseEquipment != null)
                                PanelIdList.Add(elecSystem.BaseEquipment.Id.GetIntValue());
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Collects panel ids from the current selection, or from a picked element in a drafting
        /// view. It then replaces branch devices with their panels and shows the panel edit dialog.
        /// Transactions run while the dialog is open are merged into one group named commandName.
        /// </summary>
        public static void PanelEditMultipleCommand(ExternalCommandData commandData, string commandName)
        {
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Document doc = uiDoc.Document;
            Autodesk.Revit.DB.View activeView = doc.ActiveView;
            PanelEditModel pem = new PanelEditModel(commandData.Application.ActiveUIDocument);
            Element selElement = null;
            List<int> PanelIdList;
            if (doc.ActiveView.ViewType == ViewType.DraftingView)
            {
                PanelIdList = GetSelectedPanels(uiDoc);
                // A -1 entry or an empty list from GetSelectedPanels makes the user pick one
                // element, which is then resolved to a single panel id.
                if (PanelIdList.Any(x => (x == -1)) || PanelIdList.Count == 0)
                {
                    try
                    {
                        // If the pick is cancelled or the operation is not allowed, the matching
                        // catch leaves PanelIdList as GetSelectedPanels returned it.
                        Reference selection = uiDoc.Selection.PickObject
                            (Autodesk.Revit.UI.Selection.ObjectType.Element, "Select distribution equipment to edit:");
                        Element viewElem = doc.GetElement(selection.ElementId);
                        // Panel schedule elements are checked first, then one-line family
                        // instances, then time-current curve elements.
                        FamilyInstance fiSelected = PanelScheduleMakerOperations.PanelFromScheduleElement(viewElem);
                        if (fiSelected != null)
                        {
                            PanelIdList = new List<int>() { fiSelected.Id.GetIntValue() };
                        }
                        else if (viewElem != null)
                        {
                            FamilyInstance fi = DMUtil.GetFamilyInstanceFromElement(viewElem);
                            if (fi != null)
                            {
                                DMElementInfo eiOneLine = ElementInfo.GetOneLineInstanceDeviceInfo(fi);
                                // A one-line feeder graphic stores the id of its downstream
                                // device, and that device becomes the panel to edit.
                                if (eiOneLine.GetBool("bOneLineFeeder"))
                                {
                                    ElementId idFamilyInstance = eiOneLine.GetId("idDeviceDownstream");
                                    FamilyInstance fiDownstream = doc.GetElement(idFamilyInstance) as FamilyInstance;
                                    if (fiDownstream != null)
                                    {
                                        PanelIdList = new List<int>() { fiDownstream.Id.GetIntValue() };
                                    }
                                }
                                else
                                {
                                    // Other one-line symbols are mapped to their model device. A
                                    // non-panel device is replaced by the base equipment of its
                                    // circuits; when it has several, the last matching circuit
                                    // wins.
                                    FamilyInstance fiPanel = OneLineDiagram.DeviceModelFromOneLine(fi);
                                    if (fiPanel != null)
                                    {
                                        if (IsPanel(fiPanel))
                                        {
                                            PanelIdList = new List<int>() { fiPanel.Id.GetIntValue() };
                                        }
                                        else
                                        {
                                            MEPModel mepm = fiPanel.MEPModel;
                                            if (mepm != null)
                                            {
                                                foreach (ElectricalSystem elecSystem in mepm.GetElectricalSystems())
                                                {
                                                    if (elecSystem.CircuitType == CircuitType.Circuit && elecSystem.BaseEquipment != null)
                                                    {
                                                        PanelIdList = new List<int>() { elecSystem.BaseEquipment.Id.GetIntValue() };
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                DMElementInfo eiTCC = ElementInfo.GetSCGInfo(viewElem);
                                // Only elements whose stored information holds an iCurveNum value
                                // are treated as curves, and the curve info's Id becomes the panel
                                // id.
                                if (eiTCC.TryGetInt("iCurveNum", out int iCurveNum))
                                {
                                    UIForm.SCGInfo scgInfo = TimeCurrentCurve.GetCurveInfo(viewElem);
                                    PanelIdList = new List<int>() { scgInfo.Id.GetIntValue() };
                                    selElement = viewElem;
                                }

                            }
                        }
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
                }
            }
            else
                PanelIdList = GetSelectedPanels(uiDoc);

            // Must run before the view model is built so the dialog receives panels only.
            PanelEditMultipleCommand_checkforBranchCircuitDevices(doc, PanelIdList);

            PanelEditView pev = null;

            // Both caches live for as long as the dialog and are disposed when the command ends,
            // including on the early returns.
            using (new Caches(true))
            {
                using (new ElementInfo.FamilyInfoCache())
                {
                    PanelEditViewModel vm = new PanelEditViewModel(pem, PanelIdList);
                    pev = new PanelEditView(vm);

                    // Assimilate merges the transactions committed inside the group into one undo
                    // entry named commandName.
                    using (TransactionGroup tg = new TransactionGroup(doc, commandName))
                    {
                        tg.Start();
                        // If the group did not start, the dialog is never shown.
                        if (tg.GetStatus() != TransactionStatus.Started)
                        {
                            DMUtil.MessageBox("Error preparing the model for changes.\n\nTry the command again.");
                            return;
                        }

                        // The default feeder tag family is set before the dialog opens, inside the
                        // group.
                        FeederTagGroupModel fgtm = new FeederTagGroupModel();
                        fgtm.SetDefaultFamily(doc);

                        pev.ShowDialog();


                        // The status is checked again after the dialog closes. If the group is no
                        // longer started, the user is warned and Assimilate is skipped.
                        if (tg.GetStatus() != TransactionStatus.Started)
                        {
                            DMUtil.MessageBox("Error in Revit saving changes.\n\nChanges made during this command may not have been saved.\n\nTransaction Status: " + tg.GetStatus());
                            return;
                        }
                        tg.Assimilate();

                    }
                }
            }
        }
        #endregion Panel/Tree Utilities
        #endregion Device/Panel Equipment Heirarchy

        #region Main Disconnect
        /// <summary>
        /// Maps a stored main-disconnect code to its display string. Default and explicit codes
        /// give the same string, and unknown codes give the MLO string.
        /// </summary>
        public static string ConvertiMainDisconnectType(int iMainDisconnectType)
        {
            if (iMainDisconnectType == iMainDefaultMLO || iMainDisconnectType == iMainMLO)
                return sMainMLO;
            else if (iMainDisconnectType == iMainDefaultBreaker || iMainDisconnectType == iMainBreaker)
                return sMainBreaker;
            else if (iMainDisconnectType == iMainDefaultFuse || iMainDisconnectType == iMainFuse)
                return sMainFuse;
            else
                return sMainMLO;
        }

        /// <summary>
        /// Reverse of ConvertiMainDisconnectType. Plain strings give explicit codes,
        /// FamilyDefault-wrapped strings give default codes, and anything else gives the default
        /// MLO code. Example: iMainDefaultBreaker converts to sMainBreaker and back to
        /// iMainBreaker, so the default flag is not kept through a round trip of plain strings.
        /// </summary>
        public static int ConvertsMainDisconnectType(string sMainDisconnectType)
        {
            if (sMainDisconnectType == sMainMLO)
                return iMainMLO;
            else if (sMainDisconnectType == sMainBreaker)
                return iMainBreaker;
            else if (sMainDisconnectType == sMainFuse)
                return iMainFuse;
            else if (sMainDisconnectType == DMFamily.FamilyDefault(sMainMLO))
                return iMainDefaultMLO;
            else if (sMainDisconnectType == DMFamily.FamilyDefault(sMainBreaker))
                return iMainDefaultBreaker;
            else if (sMainDisconnectType == DMFamily.FamilyDefault(sMainFuse))
                return iMainDefaultFuse;
            else
                return iMainDefaultMLO;
        }
        #endregion Main Disconnect

        #region One Line Graphics
        /// <summary>
        /// Chooses the one-line or riser family and type names for a device. The order of
        /// preference is a custom family stored on the panel, then an instance-level custom field,
        /// then a type-level custom field, then the defaults in settings. Which field set is used
        /// depends on how many devices lie downstream.
        /// </summary>
        public static void GetOneLineGraphicType(FamilyInstance fiPanelModel,
            int downstreamDevices, GenerateSingleLine.GenerateSettings.GenerateOneLineFamilySettings settings,
            out string sOneLineGraphic, out string sOneLineType)
        {
            sOneLineGraphic = "";
            sOneLineType = "";
            DMElementInfo eiPanel = ElementInfo.GetPanelOrFamilyInstanceInfo(fiPanelModel);
            if (eiPanel.GetBool("bCustomOneLineFamily"))
            {
                sOneLineGraphic = eiPanel.GetString("sCustomOneLineFamily");
                sOneLineType = eiPanel.GetString("sCustomOneLineType");
            }
            else
            {
                FamilySymbol fSymbol = fiPanelModel.Symbol;
                DMElementInfo eiFamilyType = ElementInfo.GetFamilyInfo(fSymbol.Family);
                // Index of this symbol's type within the family information, passed as the first
                // argument to every type-scoped lookup below.
                int iFamilyType = eiFamilyType.GetInt(DMFamily.TypeName(fSymbol.Name));

                // Devices with no downstream devices, and every non-panel whatever its count, use
                // the "0" fields.
                if (downstreamDevices < 1 || !IsPanel(fiPanelModel))
                {
                    DMElementInfo eiFamilyInstance = ElementInfo.GetFamilyInstanceInfo(fiPanelModel);
                    string sOneLineFamily0FieldName;
                    // settings.oneLine chooses between the one-line and riser field names. The
                    // same choice is repeated in each branch below.
                    if (settings.oneLine)
                        sOneLineFamily0FieldName = OneLineDiagram.OneLineFieldName.iOneLineFamily0;
                    else
                        sOneLineFamily0FieldName = OneLineDiagram.OneLineFieldName.iRiserFamily0;

                    // An instance-level custom setting takes precedence over the family-type
                    // setting.
                    if (eiFamilyInstance.GetInt(sOneLineFamily0FieldName) == OneLineDiagram.OneLineFieldValue.iCustom)
                    {
                        if (settings.oneLine)
                        {
                            sOneLineGraphic = eiFamilyInstance.GetString(OneLineDiagram.OneLineFieldName.sOneLineFamily0);
                            sOneLineType = eiFamilyInstance.GetString(OneLineDiagram.OneLineFieldName.sOneLineType0);

                        }
                        else
                        {
                            sOneLineGraphic = eiFamilyInstance.GetString(OneLineDiagram.OneLineFieldName.sRiserFamily0);
                            sOneLineType = eiFamilyInstance.GetString(OneLineDiagram.OneLineFieldName.sRiserType0);
                        }
                    }
                    else if (eiFamilyType.GetInt(iFamilyType, sOneLineFamily0FieldName) == OneLineDiagram.OneLineFieldValue.iCustom)
                    {
                        if (settings.oneLine)
                        {
                            sOneLineGraphic = eiFamilyType.GetString(iFamilyType, OneLineDiagram.OneLineFieldName.sOneLineFamily0);
                            sOneLineType = eiFamilyType.GetString(iFamilyType, OneLineDiagram.OneLineFieldName.sOneLineType0);
                        }
                        else
                        {
                            sOneLineGraphic = eiFamilyType.GetString(iFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily0);
                            sOneLineType = eiFamilyType.GetString(iFamilyType, OneLineDiagram.OneLineFieldName.sRiserType0);
                        }
                    }
                    else
                    {
                        // Default graphics: transformers use Transformer0, other panels Panel0,
                        // and non-panels BranchCircuit.
                        if (IsPanel(fiPanelModel))
                        {
                            if (IsXFMR(fiPanelModel))
                            {
                                sOneLineGraphic = settings.Transformer0Graphic;
                                sOneLineType = settings.Transformer0Type;
                            }
                            else
                            {
                                sOneLineGraphic = settings.Panel0Graphic;
                                sOneLineType = settings.Panel0Type;
                            }
                        }
                        else
                        {
                            sOneLineGraphic = settings.BranchCircuitGraphic;
                            sOneLineType = settings.BranchCircuitType;
                        }
                    }
                }
                else if (downstreamDevices == 1 || !IsPanel(fiPanelModel))
                {
                    string sOneLineFamily1FieldName;
                    if (settings.oneLine)
                        sOneLineFamily1FieldName = OneLineDiagram.OneLineFieldName.iOneLineFamily1;
                    else
                        sOneLineFamily1FieldName = OneLineDiagram.OneLineFieldName.iRiserFamily1;

                    DMElementInfo eiFamilyInstance = ElementInfo.GetFamilyInstanceInfo(fiPanelModel);
                    if (eiFamilyInstance.GetInt(sOneLineFamily1FieldName) == OneLineDiagram.OneLineFieldValue.iCustom)
                    {
                        if (settings.oneLine)
                        {
                            sOneLineGraphic = eiFamilyInstance.GetString(OneLineDiagram.OneLineFieldName.sOneLineFamily1);
                            sOneLineType = eiFamilyInstance.GetString(OneLineDiagram.OneLineFieldName.sOneLineType1);
                        }
                        else
                        {
                            sOneLineGraphic = eiFamilyInstance.GetString(OneLineDiagram.OneLineFieldName.sRiserFamily1);
                            sOneLineType = eiFamilyInstance.GetString(OneLineDiagram.OneLineFieldName.sRiserType1);
                        }
                    }
                    else if (eiFamilyType.GetInt(iFamilyType, sOneLineFamily1FieldName) == OneLineDiagram.OneLineFieldValue.iCustom)
                    {
                        if (settings.oneLine)
                        {
                            sOneLineGraphic = eiFamilyType.GetString(iFamilyType, OneLineDiagram.OneLineFieldName.sOneLineFamily1);
                            sOneLineType = eiFamilyType.GetString(iFamilyType, OneLineDiagram.OneLineFieldName.sOneLineType1);
                        }
                        else
                        {
                            sOneLineGraphic = eiFamilyType.GetString(iFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily1);
                            sOneLineType = eiFamilyType.GetString(iFamilyType, OneLineDiagram.OneLineFieldName.sRiserType1);
                        }
                    }
                    else
                    {
                        if (IsPanel(fiPanelModel))
                        {
                            if (IsXFMR(fiPanelModel))
                            {
                                // Transformers keep the Transformer0 defaults here; only
                                // non-transformer panels switch to Panel1.
                                sOneLineGraphic = settings.Transformer0Graphic;
                                sOneLineType = settings.Transformer0Type;
                            }
                            else
                            {
                                sOneLineGraphic = settings.Panel1Graphic;
                                sOneLineType = settings.Panel1Type;
                            }
                        }
                        else
                        {
                            sOneLineGraphic = settings.BranchCircuitGraphic;
                            sOneLineType = settings.BranchCircuitType;
                        }
                    }
                }
                else
                {
                    // Panels with two or more downstream devices. In this branch only the
                    // family-type field is consulted for a custom graphic, with no instance-level
                    // check.
                    string sOneLineFamily2FieldName;
                    if (settings.oneLine)
                        sOneLineFamily2FieldName = OneLineDiagram.OneLineFieldName.iOneLineFamily2;
                    else
                        sOneLineFamily2FieldName = OneLineDiagram.OneLineFieldName.iRiserFamily2;
                    if (eiFamilyType.GetInt(iFamilyType, sOneLineFamily2FieldName) == OneLineDiagram.OneLineFieldValue.iCustom)
                    {
                        if (settings.oneLine)
                        {
                            sOneLineGraphic = eiFamilyType.GetString(iFamilyType, OneLineDiagram.OneLineFieldName.sOneLineFamily2);
                            sOneLineType = eiFamilyType.GetString(iFamilyType, OneLineDiagram.OneLineFieldName.sOneLineType2);
                        }
                        else
                        {
                            sOneLineGraphic = eiFamilyType.GetString(iFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily2);
                            sOneLineType = eiFamilyType.GetString(iFamilyType, OneLineDiagram.OneLineFieldName.sRiserType2);
                        }
                    }
                    else
                    {
                        // Default graphics here are Transformer2 for transformers and Panel2 for
                        // other panels.
                        if (IsXFMR(fiPanelModel))
                        {
                            sOneLineGraphic = settings.Transformer2Graphic;
                            sOneLineType = settings.Transformer2Type;
                        }
                        else
                        {
                            sOneLineGraphic = settings.Panel2Graphic;
                            sOneLineType = settings.Panel2Type;
                        }
                    }
                }
            }
        }
        #endregion One Line Graphics

        #region Feeder Connection Type
        /// <summary>
        /// Returns the lug connection type of the source equipment only for circuits whose
        /// connection type is Menu and that have base equipment. Every other case, including a null
        /// es, returns iConnectionTypeStandard.
        /// </summary>
        public static int GetFeederConnectionType(ElectricalSystem es)
        {
            if (es != null && es.BaseEquipment != null && es.CircuitConnectionType == CircuitConnectionType.Menu)
            {
                return GetLugs(es.BaseEquipment);
            }
            return iConnectionTypeStandard;
        }

        #endregion Feeder Connection Type

        #region One-Line Visibility
        /// <summary>
        /// Decides whether a panel is shown on the single-line diagram from its stored display
        /// mode. Mode 3 reads a yes/no shared parameter named in the panel info, mode 0 defers to
        /// the family, and any other mode uses the stored bDisplayOneLine flag.
        /// </summary>
        public static bool CanPanelDisplayOnSingleLine(FamilyInstance fi)
        {
            DMElementInfo eInfo = ElementInfo.GetPanelOrFamilyInstanceInfo(fi);
            int iDisplay = eInfo.GetInt(PanelFields.iDisplayOneLine);
            if (iDisplay == 3)
            {
                return Circuit.ResolveYesNoSharedParameter(fi, eInfo.GetString(PanelFields.sDisplayOneLine_SharedParameter));
            }
            else if (iDisplay == 0)
            {
                DMElementInfo eiFamily = ElementInfo.GetFamilyInfo(fi.Symbol.Family);
                // Only an explicit false from the family hides the panel. Example: a null result,
                // where the family gives no answer, returns true.
                bool? bChange = Circuit.ResolveShowOnOneLineFromFamily(eiFamily, fi);
                if (bChange == false)
                    return false;
                else
                    return true;
            }
            else if (eInfo.GetBool(PanelFields.bDisplayOneLine))
                return true;
            return false;
        }
        #endregion
    }
}
