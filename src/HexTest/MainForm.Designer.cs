namespace HexTest
{
    partial class MainForm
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.toolsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.openButton = new System.Windows.Forms.Button();
            this.recentBox = new System.Windows.Forms.ComboBox();
            this.chipsLabel = new System.Windows.Forms.Label();
            this.chipsBox = new System.Windows.Forms.NumericUpDown();
            this.shiftLabel = new System.Windows.Forms.Label();
            this.shiftBox = new System.Windows.Forms.NumericUpDown();
            this.modeLabel = new System.Windows.Forms.Label();
            this.modeBox = new System.Windows.Forms.ComboBox();
            this.detectButton = new System.Windows.Forms.Button();
            this.readButton = new System.Windows.Forms.Button();
            this.verifyCaseBox = new System.Windows.Forms.ComboBox();
            this.verifyButton = new System.Windows.Forms.Button();
            this.attemptsLabel = new System.Windows.Forms.Label();
            this.attemptsBox = new System.Windows.Forms.NumericUpDown();
            this.startTimeLabel = new System.Windows.Forms.Label();
            this.startTimeBox = new System.Windows.Forms.NumericUpDown();
            this.laterTimeLabel = new System.Windows.Forms.Label();
            this.laterTimeBox = new System.Windows.Forms.NumericUpDown();
            this.preVerifyBox = new System.Windows.Forms.CheckBox();
            this.intRefBox = new System.Windows.Forms.CheckBox();
            this.noVerifyBox = new System.Windows.Forms.CheckBox();
            this.writeButton = new System.Windows.Forms.Button();
            this.stopButton = new System.Windows.Forms.Button();
            this.clearButton = new System.Windows.Forms.Button();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.progressBar = new System.Windows.Forms.ToolStripProgressBar();
            this.splitContainer = new System.Windows.Forms.SplitContainer();
            this.imageView = new System.Windows.Forms.ListView();
            this.addressColumn = new System.Windows.Forms.ColumnHeader();
            this.bytesColumn = new System.Windows.Forms.ColumnHeader();
            this.logBox = new System.Windows.Forms.RichTextBox();
            this.openDialog = new System.Windows.Forms.OpenFileDialog();
            this.toolsPanel.SuspendLayout();
            this.statusStrip.SuspendLayout();
            this.splitContainer.Panel1.SuspendLayout();
            this.splitContainer.Panel2.SuspendLayout();
            this.splitContainer.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolsPanel
            // 
            this.toolsPanel.AutoSize = true;
            this.toolsPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.openButton, this.recentBox, this.chipsLabel, this.chipsBox, this.shiftLabel, this.shiftBox,
            this.modeLabel, this.modeBox, this.detectButton, this.readButton, this.verifyCaseBox, this.verifyButton,
            this.attemptsLabel, this.attemptsBox, this.startTimeLabel, this.startTimeBox, this.laterTimeLabel,
            this.laterTimeBox, this.preVerifyBox, this.intRefBox, this.noVerifyBox, this.writeButton,
            this.stopButton, this.clearButton});
            this.toolsPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.toolsPanel.Name = "toolsPanel";
            // 
            // openButton
            // 
            this.openButton.AutoSize = true;
            this.openButton.Name = "openButton";
            this.openButton.Text = "Open HEX…";
            this.openButton.Click += new System.EventHandler(this.openButton_Click);
            // 
            // recentBox
            // 
            this.recentBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.recentBox.Name = "recentBox";
            this.recentBox.Width = 360;
            this.recentBox.SelectionChangeCommitted += new System.EventHandler(this.recentBox_SelectionChangeCommitted);
            // 
            // chipsLabel
            // 
            this.chipsLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chipsLabel.AutoSize = true;
            this.chipsLabel.Name = "chipsLabel";
            this.chipsLabel.Text = "Chips";
            // 
            // chipsBox
            // 
            this.chipsBox.Maximum = new decimal(new int[] { 8, 0, 0, 0 });
            this.chipsBox.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.chipsBox.Name = "chipsBox";
            this.chipsBox.Value = new decimal(new int[] { 1, 0, 0, 0 });
            this.chipsBox.Width = 45;
            this.chipsBox.ValueChanged += new System.EventHandler(this.chipsBox_ValueChanged);
            // 
            // shiftLabel
            // 
            this.shiftLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.shiftLabel.AutoSize = true;
            this.shiftLabel.Name = "shiftLabel";
            this.shiftLabel.Text = "Shift";
            // 
            // shiftBox
            // 
            this.shiftBox.Maximum = new decimal(new int[] { 0, 0, 0, 0 });
            this.shiftBox.Name = "shiftBox";
            this.shiftBox.Width = 45;
            this.shiftBox.ValueChanged += new System.EventHandler(this.splitParam_Changed);
            // 
            // modeLabel
            // 
            this.modeLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.modeLabel.AutoSize = true;
            this.modeLabel.Name = "modeLabel";
            this.modeLabel.Text = "Address mode";
            // 
            // modeBox
            // 
            this.modeBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.modeBox.Items.AddRange(new object[] { "0", "INT_ADDR" });
            this.modeBox.Name = "modeBox";
            this.modeBox.Width = 90;
            this.modeBox.SelectedIndexChanged += new System.EventHandler(this.splitParam_Changed);
            // 
            // detectButton
            // 
            this.detectButton.AutoSize = true;
            this.detectButton.Name = "detectButton";
            this.detectButton.Text = "Detect";
            this.detectButton.Click += new System.EventHandler(this.detectButton_Click);
            // 
            // readButton
            // 
            this.readButton.AutoSize = true;
            this.readButton.Name = "readButton";
            this.readButton.Text = "Read";
            this.readButton.Click += new System.EventHandler(this.readButton_Click);
            // 
            // verifyCaseBox
            // 
            this.verifyCaseBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.verifyCaseBox.Items.AddRange(new object[] { "RT", "Vcc", "Vcc low" });
            this.verifyCaseBox.Name = "verifyCaseBox";
            this.verifyCaseBox.Width = 80;
            // 
            // verifyButton
            // 
            this.verifyButton.AutoSize = true;
            this.verifyButton.Name = "verifyButton";
            this.verifyButton.Text = "Verify";
            this.verifyButton.Click += new System.EventHandler(this.verifyButton_Click);
            // 
            // attemptsLabel
            // 
            this.attemptsLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.attemptsLabel.AutoSize = true;
            this.attemptsLabel.Name = "attemptsLabel";
            this.attemptsLabel.Text = "Attempts";
            // 
            // attemptsBox
            // 
            this.attemptsBox.Maximum = new decimal(new int[] { 255, 0, 0, 0 });
            this.attemptsBox.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.attemptsBox.Name = "attemptsBox";
            this.attemptsBox.Value = new decimal(new int[] { 1, 0, 0, 0 });
            this.attemptsBox.Width = 50;
            // 
            // startTimeLabel
            // 
            this.startTimeLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.startTimeLabel.AutoSize = true;
            this.startTimeLabel.Name = "startTimeLabel";
            this.startTimeLabel.Text = "Start time";
            // 
            // startTimeBox
            // 
            this.startTimeBox.Hexadecimal = true;
            this.startTimeBox.Maximum = new decimal(new int[] { 255, 0, 0, 0 });
            this.startTimeBox.Name = "startTimeBox";
            this.startTimeBox.Width = 50;
            // 
            // laterTimeLabel
            // 
            this.laterTimeLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.laterTimeLabel.AutoSize = true;
            this.laterTimeLabel.Name = "laterTimeLabel";
            this.laterTimeLabel.Text = "Later time";
            // 
            // laterTimeBox
            // 
            this.laterTimeBox.Hexadecimal = true;
            this.laterTimeBox.Maximum = new decimal(new int[] { 255, 0, 0, 0 });
            this.laterTimeBox.Name = "laterTimeBox";
            this.laterTimeBox.Width = 50;
            // 
            // preVerifyBox
            // 
            this.preVerifyBox.AutoSize = true;
            this.preVerifyBox.Name = "preVerifyBox";
            this.preVerifyBox.Text = "Pre-verification";
            // 
            // intRefBox
            // 
            this.intRefBox.AutoSize = true;
            this.intRefBox.Name = "intRefBox";
            this.intRefBox.Text = "Internal reference only";
            // 
            // noVerifyBox
            // 
            this.noVerifyBox.AutoSize = true;
            this.noVerifyBox.Name = "noVerifyBox";
            this.noVerifyBox.Text = "Without verification";
            // 
            // writeButton
            // 
            this.writeButton.AutoSize = true;
            this.writeButton.Name = "writeButton";
            this.writeButton.Text = "Write";
            this.writeButton.Click += new System.EventHandler(this.writeButton_Click);
            // 
            // stopButton
            // 
            this.stopButton.AutoSize = true;
            this.stopButton.Name = "stopButton";
            this.stopButton.Text = "Stop";
            this.stopButton.Click += new System.EventHandler(this.stopButton_Click);
            // 
            // clearButton
            // 
            this.clearButton.AutoSize = true;
            this.clearButton.Name = "clearButton";
            this.clearButton.Text = "Clear log";
            this.clearButton.Click += new System.EventHandler(this.clearButton_Click);
            // 
            // statusStrip
            // 
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.statusLabel, this.progressBar });
            this.statusStrip.Name = "statusStrip";
            // 
            // statusLabel
            // 
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Text = "Programmer not found";
            // 
            // progressBar
            // 
            this.progressBar.Maximum = 1023;
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(300, 16);
            // 
            // splitContainer
            // 
            this.splitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer.Name = "splitContainer";
            this.splitContainer.Panel1.Controls.Add(this.imageView);
            this.splitContainer.Panel2.Controls.Add(this.logBox);
            this.splitContainer.Size = new System.Drawing.Size(1100, 560);
            this.splitContainer.SplitterDistance = 560;
            // 
            // imageView
            // 
            this.imageView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.addressColumn, this.bytesColumn });
            this.imageView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.imageView.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9F);
            this.imageView.FullRowSelect = true;
            this.imageView.Name = "imageView";
            this.imageView.View = System.Windows.Forms.View.Details;
            this.imageView.VirtualMode = true;
            this.imageView.RetrieveVirtualItem += new System.Windows.Forms.RetrieveVirtualItemEventHandler(this.imageView_RetrieveVirtualItem);
            // 
            // addressColumn
            // 
            this.addressColumn.Text = "Address";
            this.addressColumn.Width = 80;
            // 
            // bytesColumn
            // 
            this.bytesColumn.Text = "Bytes";
            this.bytesColumn.Width = 450;
            // 
            // logBox
            // 
            this.logBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.logBox.Name = "logBox";
            this.logBox.ReadOnly = true;
            // 
            // openDialog
            // 
            this.openDialog.Filter = "Intel HEX (*.hex)|*.hex|All files (*.*)|*.*";
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(1100, 650);
            this.Controls.Add(this.splitContainer);
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.toolsPanel);
            this.Name = "MainForm";
            this.Text = "HexTest 1645RT3";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.toolsPanel.ResumeLayout(false);
            this.toolsPanel.PerformLayout();
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.splitContainer.Panel1.ResumeLayout(false);
            this.splitContainer.Panel2.ResumeLayout(false);
            this.splitContainer.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.FlowLayoutPanel toolsPanel;
        private System.Windows.Forms.Button openButton;
        private System.Windows.Forms.ComboBox recentBox;
        private System.Windows.Forms.Label chipsLabel;
        private System.Windows.Forms.NumericUpDown chipsBox;
        private System.Windows.Forms.Label shiftLabel;
        private System.Windows.Forms.NumericUpDown shiftBox;
        private System.Windows.Forms.Label modeLabel;
        private System.Windows.Forms.ComboBox modeBox;
        private System.Windows.Forms.Button detectButton;
        private System.Windows.Forms.Button readButton;
        private System.Windows.Forms.ComboBox verifyCaseBox;
        private System.Windows.Forms.Button verifyButton;
        private System.Windows.Forms.Label attemptsLabel;
        private System.Windows.Forms.NumericUpDown attemptsBox;
        private System.Windows.Forms.Label startTimeLabel;
        private System.Windows.Forms.NumericUpDown startTimeBox;
        private System.Windows.Forms.Label laterTimeLabel;
        private System.Windows.Forms.NumericUpDown laterTimeBox;
        private System.Windows.Forms.CheckBox preVerifyBox;
        private System.Windows.Forms.CheckBox intRefBox;
        private System.Windows.Forms.CheckBox noVerifyBox;
        private System.Windows.Forms.Button writeButton;
        private System.Windows.Forms.Button stopButton;
        private System.Windows.Forms.Button clearButton;
        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.ToolStripStatusLabel statusLabel;
        private System.Windows.Forms.ToolStripProgressBar progressBar;
        private System.Windows.Forms.SplitContainer splitContainer;
        private System.Windows.Forms.ListView imageView;
        private System.Windows.Forms.ColumnHeader addressColumn;
        private System.Windows.Forms.ColumnHeader bytesColumn;
        private System.Windows.Forms.RichTextBox logBox;
        private System.Windows.Forms.OpenFileDialog openDialog;
    }
}
