namespace SimpleAdventureGameMaker
{
	partial class Main
	{
		private System.ComponentModel.IContainer components = null;
		
		protected override void Dispose(bool disposing)
		{
			if(disposing && (components != null)) { components.Dispose(); }
			base.Dispose(disposing);
		}
		
		#region フォーム デザイナで生成されたコード
		
		internal System.Windows.Forms.RichTextBox richText;
		
		private void InitializeComponent()
		{
			this.richText = new System.Windows.Forms.RichTextBox();
			this.SuspendLayout();
			//
			// richText
			//
			this.richText.Location = new System.Drawing.Point(129, 32);
			this.richText.Name = "richText";
			this.richText.Size = new System.Drawing.Size(109, 48);
			this.richText.TabIndex = 0;
			this.richText.Text = "";
			this.richText.Visible = false;
			//
			// Main
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(292, 125);
			this.Controls.Add(this.richText);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "Main";
			this.Text = "Form1";
			this.Load += new System.EventHandler(this.Main_Load);
			this.ResumeLayout(false);
		}
		#endregion
	}
	
	public partial class Main : System.Windows.Forms.Form
	{
		public Main()
		{
			InitializeComponent();
		}
		
		private void Main_Load(object sender, System.EventArgs e)
		{
			SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint, true);
		}
	}
}
