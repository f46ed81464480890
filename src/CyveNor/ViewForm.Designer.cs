namespace CyveNor
{
	partial class ViewForm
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
			this.tbView = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// tbView
			// 
			this.tbView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tbView.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9F);
			this.tbView.Multiline = true;
			this.tbView.Name = "tbView";
			this.tbView.ReadOnly = true;
			this.tbView.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.tbView.TabIndex = 0;
			this.tbView.WordWrap = false;
			// 
			// ViewForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(520, 360);
			this.Controls.Add(this.tbView);
			this.Name = "ViewForm";
			this.Text = "View";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private System.Windows.Forms.TextBox tbView;
	}
}
