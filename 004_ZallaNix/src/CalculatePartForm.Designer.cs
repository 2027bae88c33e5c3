namespace ZallaNix
{
    partial class CalculatePartForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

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
            this.buttonCalculate.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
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
            this.buttonCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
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
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.MinimumSize = new System.Drawing.Size(491, 721);
            this.Name = "CalculatePartForm";
            this.Text = "Calculate Part of Project";
            this.Load += new System.EventHandler(this.CalculatePartForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Button buttonCalculate;
        private TreeViewNoExpand treePanel;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.CheckBox cbCalcDE;
        private System.Windows.Forms.CheckBox cbCalcBC;
        private System.Windows.Forms.CheckBox cbUpdateOneLine;
        private System.Windows.Forms.CheckBox syncAndRelinquish;
    }
}
