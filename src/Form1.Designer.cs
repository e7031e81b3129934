namespace Wintermute
{
    partial class Form1
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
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
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.mainSplit = new System.Windows.Forms.SplitContainer();
            this.showTree = new System.Windows.Forms.TreeView();
            this.rightSplit = new System.Windows.Forms.SplitContainer();
            this.logBox = new System.Windows.Forms.TextBox();
            this.optionsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.logLevelLabel = new System.Windows.Forms.Label();
            this.logLevel = new System.Windows.Forms.NumericUpDown();
            this.rehearsalCheck = new System.Windows.Forms.CheckBox();
            this.backupCheck = new System.Windows.Forms.CheckBox();
            this.commandBox = new System.Windows.Forms.TextBox();
            this.chatText = new System.Windows.Forms.TextBox();
            this.chatGrid = new System.Windows.Forms.DataGridView();
            this.loopTimer = new System.Windows.Forms.Timer(this.components);
            this.mainSplit.Panel1.SuspendLayout();
            this.mainSplit.Panel2.SuspendLayout();
            this.mainSplit.SuspendLayout();
            this.rightSplit.Panel1.SuspendLayout();
            this.rightSplit.Panel2.SuspendLayout();
            this.rightSplit.SuspendLayout();
            this.optionsPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.logLevel)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chatGrid)).BeginInit();
            this.SuspendLayout();
            // 
            // mainSplit
            // 
            this.mainSplit.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainSplit.Name = "mainSplit";
            this.mainSplit.Panel1.Controls.Add(this.showTree);
            this.mainSplit.Panel2.Controls.Add(this.rightSplit);
            this.mainSplit.Size = new System.Drawing.Size(1200, 760);
            this.mainSplit.SplitterDistance = 450;
            // 
            // showTree
            // 
            this.showTree.Dock = System.Windows.Forms.DockStyle.Fill;
            this.showTree.Name = "showTree";
            this.showTree.ShowNodeToolTips = true;
            // 
            // rightSplit
            // 
            this.rightSplit.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rightSplit.Name = "rightSplit";
            this.rightSplit.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.rightSplit.Panel1.Controls.Add(this.logBox);
            this.rightSplit.Panel1.Controls.Add(this.optionsPanel);
            this.rightSplit.Panel1.Controls.Add(this.commandBox);
            this.rightSplit.Panel2.Controls.Add(this.chatText);
            this.rightSplit.Panel2.Controls.Add(this.chatGrid);
            this.rightSplit.Size = new System.Drawing.Size(746, 760);
            this.rightSplit.SplitterDistance = 480;
            // 
            // logBox
            // 
            this.logBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.logBox.Multiline = true;
            this.logBox.Name = "logBox";
            this.logBox.ReadOnly = true;
            this.logBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            // 
            // optionsPanel
            // 
            this.optionsPanel.AutoSize = true;
            this.optionsPanel.Controls.Add(this.logLevelLabel);
            this.optionsPanel.Controls.Add(this.logLevel);
            this.optionsPanel.Controls.Add(this.rehearsalCheck);
            this.optionsPanel.Controls.Add(this.backupCheck);
            this.optionsPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.optionsPanel.Name = "optionsPanel";
            // 
            // logLevelLabel
            // 
            this.logLevelLabel.AutoSize = true;
            this.logLevelLabel.Name = "logLevelLabel";
            this.logLevelLabel.Text = "Log level";
            // 
            // logLevel
            // 
            this.logLevel.Maximum = new decimal(new int[] { 5, 0, 0, 0 });
            this.logLevel.Name = "logLevel";
            this.logLevel.Size = new System.Drawing.Size(50, 23);
            this.logLevel.Value = new decimal(new int[] { 3, 0, 0, 0 });
            this.logLevel.ValueChanged += new System.EventHandler(this.LogLevel_ValueChanged);
            // 
            // rehearsalCheck
            // 
            this.rehearsalCheck.AutoSize = true;
            this.rehearsalCheck.Name = "rehearsalCheck";
            this.rehearsalCheck.Text = "Rehearsal";
            this.rehearsalCheck.CheckedChanged += new System.EventHandler(this.RehearsalCheck_CheckedChanged);
            // 
            // backupCheck
            // 
            this.backupCheck.AutoSize = true;
            this.backupCheck.Name = "backupCheck";
            this.backupCheck.Text = "Use Backup";
            this.backupCheck.CheckedChanged += new System.EventHandler(this.BackupCheck_CheckedChanged);
            // 
            // commandBox
            // 
            this.commandBox.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.commandBox.Name = "commandBox";
            this.commandBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.CommandBox_KeyDown);
            // 
            // chatText
            // 
            this.chatText.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chatText.Multiline = true;
            this.chatText.Name = "chatText";
            this.chatText.ReadOnly = true;
            this.chatText.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            // 
            // chatGrid
            // 
            this.chatGrid.AllowUserToAddRows = false;
            this.chatGrid.AllowUserToDeleteRows = false;
            this.chatGrid.Dock = System.Windows.Forms.DockStyle.Left;
            this.chatGrid.MultiSelect = false;
            this.chatGrid.Name = "chatGrid";
            this.chatGrid.ReadOnly = true;
            this.chatGrid.RowHeadersVisible = false;
            this.chatGrid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.chatGrid.Size = new System.Drawing.Size(400, 276);
            this.chatGrid.SelectionChanged += new System.EventHandler(this.ChatGrid_SelectionChanged);
            // 
            // loopTimer
            // 
            this.loopTimer.Interval = 100;
            this.loopTimer.Tick += new System.EventHandler(this.LoopTimer_Tick);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1200, 760);
            this.Controls.Add(this.mainSplit);
            this.Name = "Form1";
            this.Text = "Wintermute";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.mainSplit.Panel1.ResumeLayout(false);
            this.mainSplit.Panel2.ResumeLayout(false);
            this.mainSplit.ResumeLayout(false);
            this.rightSplit.Panel1.ResumeLayout(false);
            this.rightSplit.Panel1.PerformLayout();
            this.rightSplit.Panel2.ResumeLayout(false);
            this.rightSplit.Panel2.PerformLayout();
            this.rightSplit.ResumeLayout(false);
            this.optionsPanel.ResumeLayout(false);
            this.optionsPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.logLevel)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chatGrid)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.SplitContainer mainSplit;
        private System.Windows.Forms.TreeView showTree;
        private System.Windows.Forms.SplitContainer rightSplit;
        private System.Windows.Forms.TextBox logBox;
        private System.Windows.Forms.FlowLayoutPanel optionsPanel;
        private System.Windows.Forms.Label logLevelLabel;
        private System.Windows.Forms.NumericUpDown logLevel;
        private System.Windows.Forms.CheckBox rehearsalCheck;
        private System.Windows.Forms.CheckBox backupCheck;
        private System.Windows.Forms.TextBox commandBox;
        private System.Windows.Forms.TextBox chatText;
        private System.Windows.Forms.DataGridView chatGrid;
        private System.Windows.Forms.Timer loopTimer;
    }
}
