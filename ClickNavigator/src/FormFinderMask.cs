/*
 * Covers the primary screen with a half-transparent, borderless, topmost form with a cross cursor.
 * A mouse press on its full-size label hides the form, finds the window under the cursor and
 * stores that window's class name in ClassName, then closes with OK. Esc closes with Cancel
 * instead. Callers show it as a dialog and read ClassName afterwards.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace ClickNavigator
{
	/// <summary>
	/// 画面全体を覆い、クリックされたウィンドウのウィンドウ クラスを取得します。
	/// </summary>
	public class FormFinderMask: System.Windows.Forms.Form
	{
		[DllImport( "user32.dll" )]
		private static extern IntPtr WindowFromPoint( Point p );

		private System.Windows.Forms.Label labelDescription;
		/// <summary>
		/// Stays empty unless a click completes.
		/// </summary>
		private string className = "";

		public FormFinderMask()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.labelDescription = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// labelDescription
			// 
			this.labelDescription.Dock = System.Windows.Forms.DockStyle.Fill;
			this.labelDescription.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
			this.labelDescription.Location = new System.Drawing.Point(0, 0);
			this.labelDescription.Name = "labelDescription";
			this.labelDescription.Size = new System.Drawing.Size(400, 300);
			this.labelDescription.TabIndex = 0;
			this.labelDescription.Text = "除外するウィンドウをクリックしてください。Esc キーを押すとキャンセルします。";
			this.labelDescription.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.labelDescription.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FormFinderMask_MouseDown);
			// 
			// FormFinderMask
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(400, 300);
			this.Controls.Add(this.labelDescription);
			this.Cursor = System.Windows.Forms.Cursors.Cross;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.KeyPreview = true;
			this.Name = "FormFinderMask";
			this.Opacity = 0.5;
			this.ShowInTaskbar = false;
			this.Text = "ウィンドウの選択";
			this.TopMost = true;
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FormFinderMask_KeyDown);
			this.Load += new System.EventHandler(this.FormFinderMask_Load);
			this.ResumeLayout(false);
		}

		public string ClassName
		{
			get { return this.className; }
		}

		private void FormFinderMask_Load(object sender, System.EventArgs e)
		{
			// 画面全体を覆う
			this.Bounds = Screen.PrimaryScreen.Bounds;
		}

		private void FormFinderMask_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			Point point = Control.MousePosition;
			// マスク自身が見つからないように、先に隠して画面に反映させる
			this.Visible = false;
			// Without this pump the hide may not be applied yet, so WindowFromPoint would return
			// the mask.
			Application.DoEvents();
			IntPtr ptr = WindowFromPoint(point);
			StringBuilder clsName = new StringBuilder( 256 );
			int nRet = FormMain.GetClassName(ptr, clsName, 256);
			// The returned count limits the 256-character buffer to the characters actually
			// written.
			this.className = clsName.ToString(0, nRet);
			this.DialogResult = DialogResult.OK;
		}

		private void FormFinderMask_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if(e.KeyData == Keys.Escape)
				this.DialogResult = DialogResult.Cancel;
		}
	}
}
