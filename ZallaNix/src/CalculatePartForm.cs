/*
 * Shows a dialog where the user picks one piece of distribution equipment from a feeder tree and
 * sets calculation options, then hands the chosen panel back through returnPanel. On load, the
 * tree is built by recursing from the root panels down through their downstream panels. The panel
 * the selection helper reports is pre-selected, and the four checkboxes are restored from saved
 * settings. Calculate, Enter or a double-click on a node stores that node's downstream panel,
 * saves the checkbox states and closes with OK. Cancel closes with returnPanel left null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;


namespace ZallaNix
{
    public class CalculatePartForm : DMForm
    {
        UIDocument uidoc;
        Document doc;
        /// <summary>
        /// Read by the caller after the dialog closes; it stays null on Cancel or when the form
        /// closes without a valid selection.
        /// </summary>
        public FamilyInstance returnPanel;

        private System.Windows.Forms.Button buttonCalculate;
        private TreeViewNoExpand treePanel;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.CheckBox cbCalcDE;
        private System.Windows.Forms.CheckBox cbCalcBC;
        private System.Windows.Forms.CheckBox cbUpdateOneLine;
        private System.Windows.Forms.CheckBox syncAndRelinquish;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public CalculatePartForm(UIDocument _uidoc, System.Drawing.Rectangle rectMainWindow) : base("CalculatePartForm")
        {
            InitializeComponent();
            Restore(rectMainWindow);
            uidoc = _uidoc;
            doc = uidoc.Document;
            // Stays null until OnCalculate assigns the selected node's panel.
            returnPanel = null;
        }

        private void CalculatePartForm_Load(object sender, EventArgs e)
        {
            // The returned id is only compared with panel.Id.GetIntValue() in AddPanelToTree to
            // choose which node starts selected.
            int iPanelId = DistributionEquipment.GetSelectedPanel(uidoc);

            LoadPanelTree(iPanelId);

            // Each option falls back to the given default when nothing is saved; OnCalculate
            // writes the states back under the same keys.
            cbCalcDE.Checked = DMUtil.RegGetBool(Calculate.DoDistributionEquipment, true);
            cbCalcBC.Checked = DMUtil.RegGetBool(Calculate.DoBranchCircuits, true);
            cbUpdateOneLine.Checked = DMUtil.RegGetBool(Calculate.UpdateOneLine, true);
            // The sync option only applies to workshared documents; otherwise it is disabled and
            // OnCalculate does not save it.
            if (doc.IsWorkshared) {
                syncAndRelinquish.Checked = DMUtil.RegGetBool(Calculate.SyncAndRelinquish, false);
            }
            else
            {
                syncAndRelinquish.Enabled = false;
            }
        }

        /// <summary>
        /// Returns false when there are no root panels. If no node matches iActivePanelId, the
        /// first root is selected instead.
        /// </summary>
        private bool LoadPanelTree(int iActivePanelId)
        {
            treePanel.BeginUpdate();
            treePanel.Nodes.Clear();
            TreeNode node = null;
            // Unused top-level panels are held back so they are listed after all in-use roots.
            List<FamilyInstance> alsoList = new List<FamilyInstance>();

            List<FamilyInstance> pSet = DistributionEquipment.FindRootPanels(doc, true, true);
            foreach (FamilyInstance panel in pSet)
            {
                if (DistributionEquipment.IsUnusedTopLevelPanel(panel))
                {
                    alsoList.Add(panel);
                }
                else
                {
                    TreeNode nodeExpanded = AddPanelToTree(treePanel.Nodes, panel, null, iActivePanelId);
                    if (nodeExpanded != null)
                    {
                        node = nodeExpanded;
                    }
                }
            }

            foreach (FamilyInstance panel in alsoList)
            {
                TreeNode nodeExpanded = AddPanelToTree(treePanel.Nodes, panel, null, iActivePanelId);
                // The node just added is always the last root, so this greys the unused panel's
                // entry.
                treePanel.Nodes[treePanel.Nodes.Count - 1].ForeColor = System.Drawing.Color.DarkGray;
                if (nodeExpanded != null)
                {
                    node = nodeExpanded;
                }
            }

            treePanel.EndUpdate();

            if (treePanel.Nodes.Count > 0)
            {
                // Falls back to the first root when the active panel id matched no node.
                if (node == null)
                {
                    node = treePanel.Nodes[0];
                }

                treePanel.SelectedNode = node;
                treePanel.ExpandAll();
                treePanel.TopNode = node;
                treePanel.Select();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Adds panel under nodes, recursing into its downstream panels, and returns the node whose
        /// panel id equals iActivePanelId, or null. Among several matches in a subtree, the last
        /// one found wins.
        /// </summary>
        private TreeNode AddPanelToTree(TreeNodeCollection nodes, FamilyInstance panel, FamilyInstance upstreamPanel, int iActivePanelId)
        {
            List<ElectricalSystem> feederSet = DistributionEquipment.FindFeeders(panel);
            TreeNode node;

            TreeNode nodeExpanded = null;

            int feederNumber = 1;
            // The panel's first feeder comes from another panel, so this is its second-feeder
            // entry. It is labelled and not expanded, so its children appear only once, under the
            // first feeder's parent. Setting the id to -1 keeps this duplicate from ever being the
            // returned selection.
            if (feederSet.Count > 0 && feederSet[0].BaseEquipment.Id != upstreamPanel.Id)
            {
                node = nodes.Add(panel.Name + " (Feeder 2)");
                iActivePanelId = -1;
                nodeExpanded = null;
                feederNumber = 2;
            }
            else
            {
                // Both feeders start at the same upstream panel, so one node stands for both.
                if (feederSet.Count > 1 && feederSet[1].BaseEquipment.Id == upstreamPanel.Id)
                {
                    node = nodes.Add(panel.Name + " (Feeder 1 & Feeder 2)");
                }
                else
                {
                    node = nodes.Add(panel.Name);
                }

                List<FamilyInstance> pSet = DistributionEquipment.FindDownstreamPanels(panel, DistributionEquipment.SortOrder.equipmentName, false);

                foreach (FamilyInstance downstreamPanel in pSet)
                {
                    TreeNode newNodeExpanded = AddPanelToTree(node.Nodes, downstreamPanel, panel, iActivePanelId);
                    if (newNodeExpanded != null)
                    {
                        nodeExpanded = newNodeExpanded;
                    }
                }
            }

            // The edge describes how this panel is fed. buttonCalculate_Click and the double-click
            // handler read it back from the node's Tag.
            OneLineEdge oneLineEdge = new OneLineEdge();
            oneLineEdge.downstreamPanel = panel;
            oneLineEdge.upstreamPanel1 = upstreamPanel;
            oneLineEdge.feederNumber = feederNumber;

            if (feederSet.Count > 0)
            {
                oneLineEdge.feeder1 = feederSet[0];
                if (feederSet.Count > 1)
                {
                    oneLineEdge.feeder2 = feederSet[1];
                    // The second upstream panel comes from the second feeder's base equipment, not
                    // from the tree parent.
                    oneLineEdge.upstreamPanel2 = feederSet[1].BaseEquipment;
                    List<ElectricalSystem> feederSetTmp = DistributionEquipment.FindFeeders(panel);
                }
                else
                {
                    oneLineEdge.feeder2 = null;
                }
            }
            else
            {
                oneLineEdge.feeder1 = null;
                oneLineEdge.feeder2 = null;
            }

            node.Tag = oneLineEdge;

            // A match on this panel takes precedence over any match found among its descendants.
            if (panel.Id.GetIntValue() == iActivePanelId)
            {
                return node;
            }
            else
            {
                return nodeExpanded;
            }
        }

        private void buttonCalculate_Click(object sender, EventArgs e)
        {
            // SelectedNode can be null, and Tag is only a OneLineEdge for nodes created in
            // AddPanelToTree.
            OneLineEdge edge = treePanel.SelectedNode?.Tag as OneLineEdge;
            if (edge == null)
            {
                DMUtil.MessageBox("Select a piece of distribution equipment to calculate.");
                return;
            }

            // DialogResult is set before OnCalculate closes the form, so the caller sees OK.
            this.DialogResult = DialogResult.OK;
            OnCalculate(edge);
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.returnPanel = null;
            this.Close();
        }

        private void treePanel_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // Reads SelectedNode rather than e.Node. TreeViewNoExpand drops double-clicks outside
            // the node's bounds, so this only runs for clicks on the node itself.
            OneLineEdge edge = treePanel.SelectedNode?.Tag as OneLineEdge;
            if (edge == null)
            {
                return;  // Ignore if no Panel was selected
            }
            this.DialogResult = DialogResult.OK;
            OnCalculate(edge);
        }

        /// <summary>
        /// Saves the options only on a confirmed calculation, so Cancel leaves the stored settings
        /// unchanged.
        /// </summary>
        private void OnCalculate(OneLineEdge edge)
        {
            this.returnPanel = edge.downstreamPanel;
            DMUtil.RegPut(Calculate.DoDistributionEquipment, cbCalcDE.Checked);
            DMUtil.RegPut(Calculate.DoBranchCircuits, cbCalcBC.Checked);
            DMUtil.RegPut(Calculate.UpdateOneLine, cbUpdateOneLine.Checked);
            if (doc.IsWorkshared) {
                DMUtil.RegPut(Calculate.SyncAndRelinquish, syncAndRelinquish.Checked);
            }
            this.Close();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CalculatePartForm));
            this.buttonCalculate = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.cbCalcDE = new System.Windows.Forms.CheckBox();
            this.cbCalcBC = new System.Windows.Forms.CheckBox();
            this.cbUpdateOneLine = new System.Windows.Forms.CheckBox();
            this.treePanel = new ZallaNix.TreeViewNoExpand();
            this.syncAndRelinquish = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // buttonCalculate
            // 
            this.buttonCalculate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom)));
            this.buttonCalculate.Location = new System.Drawing.Point(90, 667);
            this.buttonCalculate.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.buttonCalculate.Name = "buttonCalculate";
            this.buttonCalculate.Size = new System.Drawing.Size(148, 27);
            this.buttonCalculate.TabIndex = 5;
            this.buttonCalculate.Text = "Ca&lculate";
            this.buttonCalculate.UseVisualStyleBackColor = true;
            this.buttonCalculate.Click += new System.EventHandler(this.buttonCalculate_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom)));
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(245, 667);
            this.buttonCancel.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(148, 27);
            this.buttonCancel.TabIndex = 6;
            this.buttonCancel.Text = "&Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // cbCalcDE
            // 
            this.cbCalcDE.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.cbCalcDE.AutoSize = true;
            this.cbCalcDE.Location = new System.Drawing.Point(14, 555);
            this.cbCalcDE.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.cbCalcDE.Name = "cbCalcDE";
            this.cbCalcDE.Size = new System.Drawing.Size(201, 19);
            this.cbCalcDE.TabIndex = 2;
            this.cbCalcDE.Text = "Calculate Distribution Equipment";
            this.cbCalcDE.UseVisualStyleBackColor = true;
            // 
            // cbCalcBC
            // 
            this.cbCalcBC.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.cbCalcBC.AutoSize = true;
            this.cbCalcBC.Location = new System.Drawing.Point(14, 583);
            this.cbCalcBC.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.cbCalcBC.Name = "cbCalcBC";
            this.cbCalcBC.Size = new System.Drawing.Size(158, 19);
            this.cbCalcBC.TabIndex = 3;
            this.cbCalcBC.Text = "Calculate Branch Circuits";
            this.cbCalcBC.UseVisualStyleBackColor = true;
            // 
            // cbUpdateOneLine
            // 
            this.cbUpdateOneLine.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.cbUpdateOneLine.AutoSize = true;
            this.cbUpdateOneLine.Location = new System.Drawing.Point(14, 611);
            this.cbUpdateOneLine.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.cbUpdateOneLine.Name = "cbUpdateOneLine";
            this.cbUpdateOneLine.Size = new System.Drawing.Size(174, 19);
            this.cbUpdateOneLine.TabIndex = 4;
            this.cbUpdateOneLine.Text = "Update Single-Line Diagram";
            this.cbUpdateOneLine.UseVisualStyleBackColor = true;
            // 
            // treePanel
            // 
            this.treePanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.treePanel.HideSelection = false;
            this.treePanel.Location = new System.Drawing.Point(14, 12);
            this.treePanel.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.treePanel.Name = "treePanel";
            this.treePanel.Size = new System.Drawing.Size(455, 526);
            this.treePanel.TabIndex = 1;
            this.treePanel.NodeMouseDoubleClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.treePanel_NodeMouseDoubleClick);
            // 
            // syncAndRelinquish
            // 
            this.syncAndRelinquish.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.syncAndRelinquish.AutoSize = true;
            this.syncAndRelinquish.Location = new System.Drawing.Point(14, 636);
            this.syncAndRelinquish.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.syncAndRelinquish.Name = "syncAndRelinquish";
            this.syncAndRelinquish.Size = new System.Drawing.Size(261, 19);
            this.syncAndRelinquish.TabIndex = 7;
            this.syncAndRelinquish.Text = "Synchronize and Relinquish after Calculation";
            this.syncAndRelinquish.UseMnemonic = false;
            this.syncAndRelinquish.UseVisualStyleBackColor = true;
            // 
            // CalculatePartForm
            // 
            this.AcceptButton = this.buttonCalculate;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(484, 707);
            this.Controls.Add(this.syncAndRelinquish);
            this.Controls.Add(this.cbUpdateOneLine);
            this.Controls.Add(this.cbCalcBC);
            this.Controls.Add(this.cbCalcDE);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonCalculate);
            this.Controls.Add(this.treePanel);
            this.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.MinimumSize = new System.Drawing.Size(491, 721);
            this.Name = "CalculatePartForm";
            this.Text = "Calculate Part of Project";
            this.Load += new System.EventHandler(this.CalculatePartForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
