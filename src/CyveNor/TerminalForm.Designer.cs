namespace CyveNor
{
	partial class TerminalForm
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
			this.tbReceived = new System.Windows.Forms.TextBox();
			this.tbSend = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// tbReceived
			// 
			this.tbReceived.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tbReceived.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9F);
			this.tbReceived.Multiline = true;
			this.tbReceived.Name = "tbReceived";
			this.tbReceived.ReadOnly = true;
			this.tbReceived.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.tbReceived.TabIndex = 1;
			// 
			// tbSend
			// 
			this.tbSend.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.tbSend.Name = "tbSend";
			this.tbSend.TabIndex = 0;
			this.tbSend.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbSend_KeyPress);
			// 
			// TerminalForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(400, 260);
			this.Controls.Add(this.tbReceived);
			this.Controls.Add(this.tbSend);
			this.Name = "TerminalForm";
			this.Text = "Terminal";
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.TerminalForm_FormClosed);
			this.Load += new System.EventHandler(this.TerminalForm_Load);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private System.Windows.Forms.TextBox tbReceived;
		private System.Windows.Forms.TextBox tbSend;
	}
}
