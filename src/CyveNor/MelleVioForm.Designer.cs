namespace CyveNor
{
	partial class MelleVioForm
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MelleVioForm));
			this.menuStrip1 = new System.Windows.Forms.MenuStrip();
			this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.openToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.viewToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.terminalToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.cbxComSelect = new System.Windows.Forms.ToolStripComboBox();
			this.cbxTarget = new System.Windows.Forms.ToolStripComboBox();
			this.lbFileName = new System.Windows.Forms.Label();
			this.btPrgrm = new System.Windows.Forms.Button();
			this.cbxSubAddr = new System.Windows.Forms.ComboBox();
			this.lbSubAddr = new System.Windows.Forms.Label();
			this.statusStrip1 = new System.Windows.Forms.StatusStrip();
			this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.tbFileInfo = new System.Windows.Forms.TextBox();
			this.menuStrip1.SuspendLayout();
			this.statusStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// menuStrip1
			// 
			this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.fileToolStripMenuItem,
			this.cbxComSelect,
			this.cbxTarget});
			this.menuStrip1.Location = new System.Drawing.Point(0, 0);
			this.menuStrip1.Name = "menuStrip1";
			this.menuStrip1.Size = new System.Drawing.Size(311, 27);
			this.menuStrip1.TabIndex = 0;
			this.menuStrip1.Text = "menuStrip1";
			// 
			// fileToolStripMenuItem
			// 
			this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.openToolStripMenuItem,
			this.viewToolStripMenuItem,
			this.terminalToolStripMenuItem,
			this.toolStripSeparator1,
			this.exitToolStripMenuItem});
			this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
			this.fileToolStripMenuItem.Size = new System.Drawing.Size(65, 23);
			this.fileToolStripMenuItem.Text = "&Program";
			// 
			// openToolStripMenuItem
			// 
			this.openToolStripMenuItem.Name = "openToolStripMenuItem";
			this.openToolStripMenuItem.Size = new System.Drawing.Size(129, 22);
			this.openToolStripMenuItem.Text = "&Open...";
			this.openToolStripMenuItem.Click += new System.EventHandler(this.openToolStripMenuItem_Click);
			// 
			// viewToolStripMenuItem
			// 
			this.viewToolStripMenuItem.Name = "viewToolStripMenuItem";
			this.viewToolStripMenuItem.Size = new System.Drawing.Size(129, 22);
			this.viewToolStripMenuItem.Text = "&View ...";
			this.viewToolStripMenuItem.Click += new System.EventHandler(this.viewToolStripMenuItem_Click);
			// 
			// terminalToolStripMenuItem
			// 
			this.terminalToolStripMenuItem.Name = "terminalToolStripMenuItem";
			this.terminalToolStripMenuItem.Size = new System.Drawing.Size(129, 22);
			this.terminalToolStripMenuItem.Text = "Terminal...";
			this.terminalToolStripMenuItem.Click += new System.EventHandler(this.terminalToolStripMenuItem_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(126, 6);
			// 
			// exitToolStripMenuItem
			// 
			this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
			this.exitToolStripMenuItem.Size = new System.Drawing.Size(129, 22);
			this.exitToolStripMenuItem.Text = "E&xit";
			this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
			// 
			// cbxComSelect
			// 
			this.cbxComSelect.DropDownHeight = 424;
			this.cbxComSelect.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxComSelect.IntegralHeight = false;
			this.cbxComSelect.Name = "cbxComSelect";
			this.cbxComSelect.Size = new System.Drawing.Size(75, 23);
			// 
			// cbxTarget
			// 
			this.cbxTarget.DropDownHeight = 424;
			this.cbxTarget.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxTarget.IntegralHeight = false;
			this.cbxTarget.Name = "cbxTarget";
			this.cbxTarget.Size = new System.Drawing.Size(75, 23);
			// 
			// lbFileName
			// 
			this.lbFileName.AutoSize = true;
			this.lbFileName.Location = new System.Drawing.Point(12, 34);
			this.lbFileName.Name = "lbFileName";
			this.lbFileName.Size = new System.Drawing.Size(51, 13);
			this.lbFileName.TabIndex = 1;
			this.lbFileName.Text = "FileName";
			// 
			// btPrgrm
			// 
			this.btPrgrm.Enabled = false;
			this.btPrgrm.Location = new System.Drawing.Point(15, 139);
			this.btPrgrm.Name = "btPrgrm";
			this.btPrgrm.Size = new System.Drawing.Size(75, 23);
			this.btPrgrm.TabIndex = 2;
			this.btPrgrm.Text = "Program";
			this.btPrgrm.UseVisualStyleBackColor = true;
			this.btPrgrm.Click += new System.EventHandler(this.btPrgrm_Click);
			// 
			// cbxSubAddr
			// 
			this.cbxSubAddr.FormattingEnabled = true;
			this.cbxSubAddr.Location = new System.Drawing.Point(98, 52);
			this.cbxSubAddr.Name = "cbxSubAddr";
			this.cbxSubAddr.Size = new System.Drawing.Size(74, 21);
			this.cbxSubAddr.TabIndex = 3;
			// 
			// lbSubAddr
			// 
			this.lbSubAddr.AutoSize = true;
			this.lbSubAddr.Location = new System.Drawing.Point(12, 55);
			this.lbSubAddr.Name = "lbSubAddr";
			this.lbSubAddr.Size = new System.Drawing.Size(67, 13);
			this.lbSubAddr.TabIndex = 4;
			this.lbSubAddr.Text = "Sub-Address";
			// 
			// statusStrip1
			// 
			this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.toolStripStatusLabel1});
			this.statusStrip1.Location = new System.Drawing.Point(0, 171);
			this.statusStrip1.Name = "statusStrip1";
			this.statusStrip1.Size = new System.Drawing.Size(311, 22);
			this.statusStrip1.TabIndex = 5;
			this.statusStrip1.Text = "statusStrip1";
			// 
			// toolStripStatusLabel1
			// 
			this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
			this.toolStripStatusLabel1.Size = new System.Drawing.Size(0, 17);
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point(98, 139);
			this.progressBar1.Maximum = 101;
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(202, 23);
			this.progressBar1.Step = 1;
			this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
			this.progressBar1.TabIndex = 6;
			// 
			// tbFileInfo
			// 
			this.tbFileInfo.BackColor = System.Drawing.SystemColors.Control;
			this.tbFileInfo.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.tbFileInfo.Enabled = false;
			this.tbFileInfo.Location = new System.Drawing.Point(15, 79);
			this.tbFileInfo.Multiline = true;
			this.tbFileInfo.Name = "tbFileInfo";
			this.tbFileInfo.Size = new System.Drawing.Size(285, 54);
			this.tbFileInfo.TabIndex = 7;
			// 
			// MelleVioForm
			// 
			this.AllowDrop = true;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(311, 193);
			this.Controls.Add(this.tbFileInfo);
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.statusStrip1);
			this.Controls.Add(this.lbSubAddr);
			this.Controls.Add(this.cbxSubAddr);
			this.Controls.Add(this.btPrgrm);
			this.Controls.Add(this.lbFileName);
			this.Controls.Add(this.menuStrip1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MainMenuStrip = this.menuStrip1;
			this.Name = "MelleVioForm";
			this.Text = "Programmer 3.3";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MelleVioForm_FormClosing);
			this.DragDrop += new System.Windows.Forms.DragEventHandler(this.MelleVioForm_DragDrop);
			this.DragEnter += new System.Windows.Forms.DragEventHandler(this.MelleVioForm_DragEnter);
			this.menuStrip1.ResumeLayout(false);
			this.menuStrip1.PerformLayout();
			this.statusStrip1.ResumeLayout(false);
			this.statusStrip1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private System.Windows.Forms.MenuStrip menuStrip1;
		private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem openToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
		private System.Windows.Forms.ToolStripComboBox cbxComSelect;
		private System.Windows.Forms.Label lbFileName;
		private System.Windows.Forms.Button btPrgrm;
		private System.Windows.Forms.ToolStripComboBox cbxTarget;
		private System.Windows.Forms.ComboBox cbxSubAddr;
		private System.Windows.Forms.Label lbSubAddr;
		private System.Windows.Forms.StatusStrip statusStrip1;
		private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.ToolStripMenuItem viewToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem terminalToolStripMenuItem;
		private System.Windows.Forms.TextBox tbFileInfo;
	}
}
