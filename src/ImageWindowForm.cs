/*
 * Shows an image stretched in a black PictureBox and sizes the window around it from a context
 * menu: free size, a fixed scale from 25% to 200% of the image, an auto-size toggle, aspect-ratio
 * locking and always-on-top. Resizes made by this class set _autosizing, so that
 * ImageWindowForm_SizeChanged can tell them apart from a user drag, which switches back to free
 * size. Closing and double clicks go to the owning main form. SaveSettings and LoadSettings copy
 * the window state to and from ImageWinSettings.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace DskCapSk
{
	/// <summary>		
	/// ImageWindowForm の概要の説明です。
	/// </summary>
	public class ImageWindowForm : System.Windows.Forms.Form
	{
		private DskCapSkMainForm _owner;
		private string _caption;

		private System.Windows.Forms.PictureBox pbox_Receive;
		private System.Windows.Forms.ContextMenu contextMenu1;
		private System.Windows.Forms.MenuItem menu_WinSizeMode;
		private System.Windows.Forms.MenuItem menuItem13;
		private System.Windows.Forms.MenuItem menu_WinSizeUser;
		private System.Windows.Forms.MenuItem menu_WinSize25P;
		private System.Windows.Forms.MenuItem menu_WinSize50P;
		private System.Windows.Forms.MenuItem menu_WinSize75P;
		private System.Windows.Forms.MenuItem menu_WinSize100P;
		private System.Windows.Forms.MenuItem menu_WinSize125P;
		private System.Windows.Forms.MenuItem menu_WinSize150P;
		private System.Windows.Forms.MenuItem menu_WinSize200P;
		private System.Windows.Forms.MenuItem menu_WinSizeReset;
		private System.Windows.Forms.MenuItem menuItem11;
		private System.Windows.Forms.MenuItem menu_FixAspect;
		private System.Windows.Forms.MenuItem menu_AlwaysTop;

		/// <summary>
		/// Scales for the fixed size items. Entry i belongs to the menu item at index i + 2, so 25%
		/// (menu index 2) maps to entry 0 and 200% (menu index 8) maps to entry 6.
		/// </summary>
		private float[] _winsize_scale_array = new float[] { 
			0.25f,
			0.50f,
			0.75f,
			1.00f,
			1.25f,
			1.50f,
			2.00f
		};
		
		/// <summary>
		/// Index of the scale entry in use, or a negative value for free size. The start value -2
		/// corresponds to menu index 0, the free-size item, which the designer checks.
		/// </summary>
		private int _winsize_scale_index = -2;

		private System.Windows.Forms.MenuItem menu_AutoSize;
		/// <summary>
		/// True while this class changes the size itself, so ImageWindowForm_SizeChanged does not
		/// treat that change as a user resize.
		/// </summary>
		private bool _autosizing = false;

		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;
		
		public ImageWindowForm(DskCapSkMainForm owner,string caption,Point location)
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();

			this.Owner = owner;
			_owner = owner;
			_caption = caption;
			
			this.Text = caption;
			this.Location = location;
			this.Icon = new Icon(this.GetType(),"Resources.App.ico");
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();

				this.Icon = null;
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
			this.pbox_Receive = new System.Windows.Forms.PictureBox();
			this.contextMenu1 = new System.Windows.Forms.ContextMenu();
			this.menu_WinSizeMode = new System.Windows.Forms.MenuItem();
			this.menu_WinSizeUser = new System.Windows.Forms.MenuItem();
			this.menuItem13 = new System.Windows.Forms.MenuItem();
			this.menu_WinSize25P = new System.Windows.Forms.MenuItem();
			this.menu_WinSize50P = new System.Windows.Forms.MenuItem();
			this.menu_WinSize75P = new System.Windows.Forms.MenuItem();
			this.menu_WinSize100P = new System.Windows.Forms.MenuItem();
			this.menu_WinSize125P = new System.Windows.Forms.MenuItem();
			this.menu_WinSize150P = new System.Windows.Forms.MenuItem();
			this.menu_WinSize200P = new System.Windows.Forms.MenuItem();
			this.menuItem11 = new System.Windows.Forms.MenuItem();
			this.menu_WinSizeReset = new System.Windows.Forms.MenuItem();
			this.menu_AutoSize = new System.Windows.Forms.MenuItem();
			this.menu_FixAspect = new System.Windows.Forms.MenuItem();
			this.menu_AlwaysTop = new System.Windows.Forms.MenuItem();
			this.SuspendLayout();
			// 
			// pbox_Receive
			// 
			this.pbox_Receive.BackColor = System.Drawing.Color.Black;
			this.pbox_Receive.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pbox_Receive.Location = new System.Drawing.Point(0, 0);
			this.pbox_Receive.Name = "pbox_Receive";
			this.pbox_Receive.Size = new System.Drawing.Size(320, 240);
			this.pbox_Receive.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.pbox_Receive.TabIndex = 0;
			this.pbox_Receive.TabStop = false;
			this.pbox_Receive.DoubleClick += new System.EventHandler(this.pbox_Receive_DoubleClick);
			// 
			// contextMenu1
			// 
			this.contextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.menu_WinSizeMode,
																						 this.menu_AutoSize,
																						 this.menu_FixAspect,
																						 this.menu_AlwaysTop});
			// 
			// menu_WinSizeMode
			// 
			this.menu_WinSizeMode.Index = 0;
			this.menu_WinSizeMode.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																							  this.menu_WinSizeUser,
																							  this.menuItem13,
																							  this.menu_WinSize25P,
																							  this.menu_WinSize50P,
																							  this.menu_WinSize75P,
																							  this.menu_WinSize100P,
																							  this.menu_WinSize125P,
																							  this.menu_WinSize150P,
																							  this.menu_WinSize200P,
																							  this.menuItem11,
																							  this.menu_WinSizeReset});
			this.menu_WinSizeMode.Text = "ウィンドウサイズ";
			// 
			// menu_WinSizeUser
			// 
			this.menu_WinSizeUser.Checked = true;
			this.menu_WinSizeUser.Index = 0;
			this.menu_WinSizeUser.RadioCheck = true;
			this.menu_WinSizeUser.Text = "任意サイズ";
			this.menu_WinSizeUser.Click += new System.EventHandler(this.menu_WinSizeModeItem_Click);
			// 
			// menuItem13
			// 
			this.menuItem13.Index = 1;
			this.menuItem13.Text = "-";
			// 
			// menu_WinSize25P
			// 
			this.menu_WinSize25P.Index = 2;
			this.menu_WinSize25P.RadioCheck = true;
			this.menu_WinSize25P.Text = "25%";
			this.menu_WinSize25P.Click += new System.EventHandler(this.menu_WinSizeModeItem_Click);
			// 
			// menu_WinSize50P
			// 
			this.menu_WinSize50P.Index = 3;
			this.menu_WinSize50P.RadioCheck = true;
			this.menu_WinSize50P.Text = "50%";
			this.menu_WinSize50P.Click += new System.EventHandler(this.menu_WinSizeModeItem_Click);
			// 
			// menu_WinSize75P
			// 
			this.menu_WinSize75P.Index = 4;
			this.menu_WinSize75P.RadioCheck = true;
			this.menu_WinSize75P.Text = "75%";
			this.menu_WinSize75P.Click += new System.EventHandler(this.menu_WinSizeModeItem_Click);
			// 
			// menu_WinSize100P
			// 
			this.menu_WinSize100P.Index = 5;
			this.menu_WinSize100P.RadioCheck = true;
			this.menu_WinSize100P.Text = "100%";
			this.menu_WinSize100P.Click += new System.EventHandler(this.menu_WinSizeModeItem_Click);
			// 
			// menu_WinSize125P
			// 
			this.menu_WinSize125P.Index = 6;
			this.menu_WinSize125P.RadioCheck = true;
			this.menu_WinSize125P.Text = "125%";
			this.menu_WinSize125P.Click += new System.EventHandler(this.menu_WinSizeModeItem_Click);
			// 
			// menu_WinSize150P
			// 
			this.menu_WinSize150P.Index = 7;
			this.menu_WinSize150P.RadioCheck = true;
			this.menu_WinSize150P.Text = "150%";
			this.menu_WinSize150P.Click += new System.EventHandler(this.menu_WinSizeModeItem_Click);
			// 
			// menu_WinSize200P
			// 
			this.menu_WinSize200P.Index = 8;
			this.menu_WinSize200P.RadioCheck = true;
			this.menu_WinSize200P.Text = "200%";
			this.menu_WinSize200P.Click += new System.EventHandler(this.menu_WinSizeModeItem_Click);
			// 
			// menuItem11
			// 
			this.menuItem11.Index = 9;
			this.menuItem11.Text = "-";
			// 
			// menu_WinSizeReset
			// 
			this.menu_WinSizeReset.Index = 10;
			this.menu_WinSizeReset.Text = "リセット";
			this.menu_WinSizeReset.Click += new System.EventHandler(this.menu_WinSizeReset_Click);
			// 
			// menu_AutoSize
			// 
			this.menu_AutoSize.Checked = true;
			this.menu_AutoSize.Enabled = false;
			this.menu_AutoSize.Index = 1;
			this.menu_AutoSize.Text = "自動サイズ調整";
			this.menu_AutoSize.Click += new System.EventHandler(this.menu_AutoSize_Click);
			// 
			// menu_FixAspect
			// 
			this.menu_FixAspect.Index = 2;
			this.menu_FixAspect.Text = "アスペクト比を維持する";
			this.menu_FixAspect.Click += new System.EventHandler(this.menu_FixAspect_Click);
			// 
			// menu_AlwaysTop
			// 
			this.menu_AlwaysTop.Index = 3;
			this.menu_AlwaysTop.Text = "常に最前面に表示する";
			this.menu_AlwaysTop.Click += new System.EventHandler(this.menu_AlwaysTop_Click);
			// 
			// ImageWindowForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(320, 240);
			this.ContextMenu = this.contextMenu1;
			this.Controls.Add(this.pbox_Receive);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(164, 137);
			this.Name = "ImageWindowForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Closing += new System.ComponentModel.CancelEventHandler(this.ImageWindowForm_Closing);
			this.SizeChanged += new System.EventHandler(this.ImageWindowForm_SizeChanged);
			this.ResumeLayout(false);

		}
		#endregion

		public void SaveSettings(DskCapSk.IO.ImageWinSettings iws)
		{
			iws.Location	 = this.Location;
			iws.Size		 = this.Size;
			// The value is stored as a menu index (scale index + 2), which is the form
			// LoadSettings expects.
			iws.WinSizeIndex = _winsize_scale_index + 2;
			iws.AutoSize	 = menu_AutoSize.Checked;
			iws.FixAspect  	 = menu_FixAspect.Checked;
			iws.AlwaysTop	 = menu_AlwaysTop.Checked;
		}

		public void LoadSettings(DskCapSk.IO.ImageWinSettings iws)
		{
			this.Location					  = iws.Location;
			this.Size						  = iws.Size;
			// The stored menu index picks both the checked item and the scale: 0 restores free
			// size, and 2 to 8 select a fixed scale.
			this.CheckWinSizeMode(menu_WinSizeMode.MenuItems[iws.WinSizeIndex]);
			this.SetWinSizeIndex(iws.WinSizeIndex);
			menu_AutoSize.Checked			  = iws.AutoSize;
			menu_FixAspect.Checked			  = iws.FixAspect;
			menu_AlwaysTop.Checked			  = iws.AlwaysTop;
			this.TopMost				      = iws.AlwaysTop;
		}

		public System.Drawing.Image Image
		{
			set
			{
				this.pbox_Receive.Image = value;
				// value must be non-null, because its size goes into the title, for example
				// "caption 640x480". When auto-size is both enabled and checked, the window is
				// rescaled. Otherwise the aspect is corrected only if it is locked.
				this.Text = string.Format("{0} {1}x{2}",_caption,value.Width,value.Height);
				
				// サイズ調整
				if( menu_AutoSize.Enabled && menu_AutoSize.Checked )
					this.SetWinSize();
				else if( menu_FixAspect.Checked )
						this.FixAspect();
			}
			get
			{
				return this.pbox_Receive.Image;
			}
		}

		private void ImageWindowForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			_owner.OnImageWinClosing(this);
			// Cancelling keeps the form alive. What follows is left to the owner's
			// OnImageWinClosing.
			e.Cancel = true;	// このformはクローズしない
		}

		private void pbox_Receive_DoubleClick(object sender, System.EventArgs e)
		{
			_owner.OnImageWinDoubleClick(this);
		}

		private void menu_WinSizeModeItem_Click(object sender, System.EventArgs e)
		{
			MenuItem clickedItem = (MenuItem)sender;
			// チェック
			this.CheckWinSizeMode(clickedItem);
			// サイズ変更
			this.SetWinSizeIndex(clickedItem.Index);
		}

		private void CheckWinSizeMode(MenuItem item)
		{
			// チェックをクリア
			this.ClearWinSizeCheckes();
			item.Checked = true;
		}

		private void ClearWinSizeCheckes()
		{
			foreach( MenuItem item in menu_WinSizeMode.MenuItems )
			{
				item.Checked = false;
			}
		}

		
		private void SetWinSizeIndex(int index)
		{
			// Converts a menu index to a scale index: 0 (free size) becomes -2, and 5 (100%)
			// becomes 3.
			_winsize_scale_index = index - 2;
			
			this.SetWinSize();
		}

		private void SetWinSize()
		{
			_autosizing = true;
			
			// Auto-size can only be toggled while a fixed scale is chosen. At free size it is
			// disabled and the window keeps its size.
			if( _winsize_scale_index < 0 )
				menu_AutoSize.Enabled = false;
			else
			{
				menu_AutoSize.Enabled = true;

				if( this.pbox_Receive.Image != null )
				{
					// Example: a 320x240 image at 0.75 gives a 240x180 client area. The casts drop
					// fractions, so 321 * 0.25 gives 80.
					float scale = _winsize_scale_array[_winsize_scale_index];
					int width  = (int)(pbox_Receive.Image.Width * scale);
					int height = (int)(pbox_Receive.Image.Height * scale);
					this.ClientSize = new Size(width,height);
				}
			}
			
			_autosizing = false;
		}

		private void menu_WinSizeReset_Click(object sender, System.EventArgs e)
		{
			_autosizing = true;
			// The new size is twice the minimum, which is 328x274 with the designer's 164x137.
			this.Size = new Size(this.MinimumSize.Width*2,this.MinimumSize.Height*2);
			_autosizing = false;
			
			// The click checks the free-size item and, through SetWinSize, disables auto-size.
			menu_WinSizeUser.PerformClick();	// 無条件で任意サイズモードに
			menu_FixAspect.Checked = false;
		}

		private void menu_FixAspect_Click(object sender, System.EventArgs e)
		{
			MenuItem item = (MenuItem)sender;
			item.Checked = !item.Checked;
			if( item.Checked )
				this.FixAspect();
		}

		private void menu_AlwaysTop_Click(object sender, System.EventArgs e)
		{
			MenuItem item = (MenuItem)sender;
			item.Checked = !item.Checked;
			this.TopMost = item.Checked;
		}

		private void menu_AutoSize_Click(object sender, System.EventArgs e)
		{
			MenuItem item = (MenuItem)sender;
			item.Checked = !item.Checked;
		}

		private void ImageWindowForm_SizeChanged(object sender, System.EventArgs e)
		{
			// サイズ自動調整中でなければ任意サイズに戻す
			if( _autosizing == false )
			{
				// A user resize drops any fixed scale, because this click runs SetWinSizeIndex(0).
				menu_WinSizeUser.PerformClick();
				
				if( menu_FixAspect.Checked )
					this.FixAspect();
			}
		}

		private void FixAspect()
		{
			if( this.pbox_Receive.Image != null )
			{
				_autosizing = true;
				float x = pbox_Receive.Image.Width;
				float y = pbox_Receive.Image.Height;
				float rate;
				// The longer side of the client area is kept and the other side is derived from
				// it. For example, a 640x480 image in a client area 400 wide gets a height of
				// (int)(400 * 0.75) = 300.
				if( x >= y )
				{
					// 幅で調整
					rate = y / x;
					this.ClientSize = new Size(this.ClientSize.Width,(int)(this.ClientSize.Width * rate));
				}
				else
				{
					// 高さで調整
					rate = x / y;
					this.ClientSize = new Size((int)(this.ClientSize.Height * rate),this.ClientSize.Height);
				}
				_autosizing = false;
			}
		}
	}
}
