using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace DskCapSk
{
	/// <summary>
	/// VersionDialog の概要の説明です。
	/// </summary>
	public class VersionDialog : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label_AppIcon;
		private System.Windows.Forms.Button button_OK;
		private System.Windows.Forms.Label label_Description;
		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;

		public VersionDialog()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
			
			this.Icon = new Icon(this.GetType(),"Resources.App.ico");
			// The bitmap made from the icon belongs to this dialog and is disposed in Dispose.
			this.label_AppIcon.Image = this.Icon.ToBitmap();
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
				
				// The image and icon are detached before base disposal, then disposed.
				Image image = this.label_AppIcon.Image;
				Icon icon = this.Icon;
				this.label_AppIcon.Image = null;
				this.Icon = null;
				image.Dispose();
				icon.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード 
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。
		/// このメソッドの内容をコード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.label_AppIcon = new System.Windows.Forms.Label();
			this.label_Description = new System.Windows.Forms.Label();
			this.button_OK = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label_AppIcon
			// 
			this.label_AppIcon.Location = new System.Drawing.Point(8, 8);
			this.label_AppIcon.Name = "label_AppIcon";
			this.label_AppIcon.Size = new System.Drawing.Size(32, 32);
			this.label_AppIcon.TabIndex = 0;
			// 
			// label_Description
			// 
			this.label_Description.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(128)));
			this.label_Description.Location = new System.Drawing.Point(48, 8);
			this.label_Description.Name = "label_Description";
			this.label_Description.Size = new System.Drawing.Size(248, 40);
			this.label_Description.TabIndex = 1;
			// 
			// button_OK
			// 
			this.button_OK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.button_OK.Location = new System.Drawing.Point(208, 56);
			this.button_OK.Name = "button_OK";
			this.button_OK.Size = new System.Drawing.Size(88, 23);
			this.button_OK.TabIndex = 2;
			this.button_OK.Text = "OK";
			this.button_OK.Click += new System.EventHandler(this.button_OK_Click);
			// 
			// VersionDialog
			// 
			this.AcceptButton = this.button_OK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.CancelButton = this.button_OK;
			this.ClientSize = new System.Drawing.Size(306, 88);
			this.Controls.Add(this.button_OK);
			this.Controls.Add(this.label_Description);
			this.Controls.Add(this.label_AppIcon);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "VersionDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "バージョン情報";
			this.Load += new System.EventHandler(this.VersionDialog_Load);
			this.ResumeLayout(false);
		}
		#endregion

		private void VersionDialog_Load(object sender, System.EventArgs e)
		{
			// バージョン情報を取得する

			// コピーライト情報はアセンブリに登録されているので、そこから取得する
			// アセンブリを取得
			System.Reflection.Assembly asm = System.Reflection.Assembly.GetEntryAssembly();
			// アセンブリに登録されている属性を取得
			object[] attrs = asm.GetCustomAttributes(typeof(System.Reflection.AssemblyCopyrightAttribute),false);
			// アセンブリのコピーライト
			string copyright="";
			if(attrs != null && attrs.Length > 0)
				copyright = ((System.Reflection.AssemblyCopyrightAttribute)attrs[0]).Copyright;

			System.Version ver = asm.GetName().Version;

			this.label_Description.Text = string.Format("{0}\n{1}\nVersion {2}.{3}.{4:D02} - {5}",Application.ProductName,copyright,ver.Major,ver.Minor,ver.Build,ver.Revision);
		}

		private void button_OK_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}
	}
}
