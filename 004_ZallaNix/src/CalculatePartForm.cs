/*
 * Shows the project's distribution equipment as a tree and hands the chosen panel back to the
 * caller. The tree is built from the root panels downward. Each node's Tag is a OneLineEdge that
 * records the panel, its upstream panel and up to two feeders. On load, the panel id from the
 * current selection picks the starting node, and the checkboxes are filled from the registry.
 * Calculate or a double-click stores the edge's downstream panel in returnPanel, writes the
 * checkbox states back to the registry and closes with DialogResult.OK.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    public partial class CalculatePartForm : DMForm
    {
        private UIDocument uidoc;
        private Document doc;

        /// <summary>
        /// Stays null after Cancel; it is set only in OnCalculate, so the caller should read it
        /// after the dialog closes.
        /// </summary>
        public FamilyInstance returnPanel;
        public CalculatePartForm(UIDocument _uidoc, Rectangle rectMainWindow)
            : base("CalculatePartForm")
        {
            InitializeComponent();
            Restore(rectMainWindow);

            uidoc = _uidoc;
            doc = uidoc.Document;

            returnPanel = null;
        }

        private void CalculatePartForm_Load(object sender, System.EventArgs e)
        {
            int iRet;

            // The returned id is matched against each panel's GetIntValue() while the tree is
            // built, to choose the node selected at start.
            iRet = DistributionEquipment.GetSelectedPanel(uidoc);

            LoadPanelTree(iRet);

            cbCalcDE.Checked = DMUtil.RegGetBool(Calculate.DoDistributionEquipment, true);
            cbCalcBC.Checked = DMUtil.RegGetBool(Calculate.DoBranchCircuits, true);
            cbUpdateOneLine.Checked = DMUtil.RegGetBool(Calculate.UpdateOneLine, true);
            // The sync option applies only to workshared documents; otherwise it is disabled, and
            // OnCalculate likewise skips saving it.
            if (doc.IsWorkshared)
            {
                syncAndRelinquish.Checked = DMUtil.RegGetBool(Calculate.SyncAndRelinquish, false);
            }
            else
            {
                syncAndRelinquish.Enabled = false;
            }

        }

        /// <summary>
        /// Returns true when at least one root node was added; the Load handler ignores the result.
        /// </summary>
        private bool LoadPanelTree(int iActivePanelId)
        {
            treePanel.BeginUpdate();
            treePanel.Nodes.Clear();

            TreeNode nodeActive = null;
            List<FamilyInstance> unusedPanels = new List<FamilyInstance>();

            foreach (FamilyInstance panel in DistributionEquipment.FindRootPanels(doc, true, true))
            {
                // Unused top-level panels are held back so they are added after all other roots,
                // greyed out.
                if (DistributionEquipment.IsUnusedTopLevelPanel(panel))
                {
                    unusedPanels.Add(panel);
                    continue;
                }

                TreeNode node = AddPanelToTree(treePanel.Nodes, panel, null, iActivePanelId);

                if (node != null)
                {
                    nodeActive = node;
                }
            }

            foreach (FamilyInstance panel in unusedPanels)
            {
                TreeNode node = AddPanelToTree(treePanel.Nodes, panel, null, iActivePanelId);
                // nodes.Add appends, so the last root is the node just created for this panel,
                // whatever AddPanelToTree returned.
                treePanel.Nodes[treePanel.Nodes.Count - 1].ForeColor = Color.DarkGray;

                if (node != null)
                {
                    nodeActive = node;
                }
            }

            treePanel.EndUpdate();

            if (treePanel.Nodes.Count > 0)
            {
                // With no match for the selection id (for example, nothing selected), the first
                // root node becomes the selection.
                if (nodeActive == null)
                {
                    nodeActive = treePanel.Nodes[0];
                }

                treePanel.SelectedNode = nodeActive;
                treePanel.ExpandAll(); // all nodes
                treePanel.TopNode = nodeActive;
                treePanel.Select();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Recursively adds a panel and its downstream panels under nodes. It returns the node
        /// whose panel id equals iActivePanelId, looking first at this panel and then at the last
        /// matching descendant, or null if none matches. Roots are added with a null upstreamPanel.
        /// </summary>
        private TreeNode AddPanelToTree(TreeNodeCollection nodes, FamilyInstance panel, FamilyInstance upstreamPanel, int iActivePanelId)
        {
            List<ElectricalSystem> circuits = DistributionEquipment.FindFeeders(panel);
            TreeNode node;
            TreeNode nodeActive = null;
            int feederNumber = 1;

            // When the first feeder's base equipment is not this upstream panel, the panel is
            // reached here through its second feeder. It is labelled Feeder 2, its children are
            // not added under it, and it can never be returned as the active node.
            if (circuits.Count > 0 && circuits[0].BaseEquipment.Id != upstreamPanel.Id)
            {
                node = nodes.Add(panel.Name + " (Feeder 2)");
                iActivePanelId = -1; // deactivate active id, flagging that a feeder is already present
                nodeActive = null; // don't return active node if we see that a feeder2 exists
                feederNumber = 2;
            }
            else
            {
                // Both feeders start at the same upstream panel, so one node stands for both.
                if (circuits.Count > 1 && circuits[1].BaseEquipment.Id == upstreamPanel.Id)
                {
                    node = nodes.Add(panel.Name + " (Feeder 1 & Feeder 2)");
                }
                else
                {
                    node = nodes.Add(panel.Name);
                }

                foreach (FamilyInstance downPanel in DistributionEquipment.FindDownstreamPanels(panel, DistributionEquipment.SortOrder.equipmentName, false))
                {
                    TreeNode nodeChild = AddPanelToTree(node.Nodes, downPanel, panel, iActivePanelId);

                    if (nodeChild != null)
                    {
                        nodeActive = nodeChild;
                    }
                }
            }

            // The edge describes how this panel is fed; buttonCalculate_Click and the double-click
            // handler read it back from node.Tag.
            OneLineEdge edge = new OneLineEdge();
            edge.downstreamPanel = panel;
            edge.upstreamPanel1 = upstreamPanel;
            edge.feederNumber = feederNumber;

            if (circuits.Count > 0)
            {
                edge.feeder1 = circuits[0];

                if (circuits.Count > 1)
                {
                    edge.feeder2 = circuits[1];
                    edge.upstreamPanel2 = circuits[1].BaseEquipment;

                    DistributionEquipment.FindFeeders(panel);
                }
                else
                {
                    edge.feeder2 = null;
                }
            }
            else
            {
                edge.feeder1 = null;
                edge.feeder2 = null;
            }

            node.Tag = edge;

            // Example: with iActivePanelId 42 and this panel's id 42, this node wins even if a
            // child also matched.
            if (panel.Id.GetIntValue() == iActivePanelId)
            {
                return node;
            }
            else
            {
                return nodeActive;
            }
        }

        private void buttonCalculate_Click(object sender, System.EventArgs e)
        {
            // Every node carries a OneLineEdge, so edge is null only when no node is selected.
            OneLineEdge edge = treePanel.SelectedNode?.Tag as OneLineEdge;
            if (edge == null)
            {
                DMUtil.MessageBox("Select a piece of distribution equipment to calculate.");
                return;
            }

            // DialogResult is set before OnCalculate calls Close, so the caller sees OK.
            DialogResult = DialogResult.OK;

            OnCalculate(edge);
        }

        private void buttonCancel_Click(object sender, System.EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            returnPanel = null;
            Close();
        }

        private void treePanel_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            OneLineEdge edge = treePanel.SelectedNode?.Tag as OneLineEdge;
            if (edge == null) return;

            DialogResult = DialogResult.OK;

            OnCalculate(edge);
        }

        private void OnCalculate(OneLineEdge edge)
        {
            returnPanel = edge.downstreamPanel;

            DMUtil.RegPut(Calculate.DoDistributionEquipment, cbCalcDE.Checked);
            DMUtil.RegPut(Calculate.DoBranchCircuits, cbCalcBC.Checked);
            DMUtil.RegPut(Calculate.UpdateOneLine, cbUpdateOneLine.Checked);
            if (doc.IsWorkshared)
            {
                DMUtil.RegPut(Calculate.SyncAndRelinquish, syncAndRelinquish.Checked);
            }

            Close();
        }
    }

    /// <summary>
    /// A TreeView whose double-click does not expand or collapse nodes, while still raising
    /// NodeMouseDoubleClick.
    /// </summary>
    public class TreeViewNoExpand : TreeView
    {
        protected override void DefWndProc(ref Message m)
        {
            // Swallowing the double-click message stops the default TreeView handling that toggles
            // expansion.
            if (m.Msg == 0x203) //Filter double click message
            {

            }
            else //Call the base TreeView handler
            {
                base.DefWndProc(ref m);
            }
        }

        protected override void OnNodeMouseDoubleClick(TreeNodeMouseClickEventArgs e)
        {
            // Double-clicks to the left or right of the node's bounds, such as on blank row space,
            // are ignored and do not start a calculation.
            if (e.X < e.Node.Bounds.Left || e.X > e.Node.Bounds.Right)
            {
                return;
            }

            base.OnNodeMouseDoubleClick(e);
        }
    }
}
