/*
 * Keeps a read-only, timestamped log in a text box and can also mirror each line to a file under
 * temp/. A context menu offers copy, select all, clear, file output and always-on-top. Append is
 * the entry point for new lines. Closing is cancelled and reported to the owning main form.
 * SaveSettings and LoadSettings carry position, size and both toggles through LogWinSettings.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace DskCapSk
{
	/// <summary>
	/// LogWindow の概要の説明です。
	/// </summary>
	public class LogForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox tbox_DbgLog;
		private System.Windows.Forms.ContextMenu contextMenu1;
		private System.Windows.Forms.MenuItem menu_LogDelete;
		private System.Windows.Forms.MenuItem menu_LogCopy;
		private System.Windows.Forms.MenuItem menu_AlwaysTop;
		private System.Windows.Forms.MenuItem menu_SelectAll;
		private DskCapSkMainForm _owner;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem menu_SaveLogFile;

		/// <summary>
		/// The name comes from the creation time in ticks, padded to 19 digits so that names sort
		/// by time. A new name is chosen whenever the log is cleared.
		/// </summary>
		private string _log_filename;

		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;

		public LogForm(DskCapSkMainForm owner,Point location)
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();

			this.Owner = owner;
			_owner = owner;
			this.Location = location;
			this.Icon = new Icon(this.GetType(),"Resources.App.ico");

			_log_filename = string.Format("temp/{0}.log",DateTime.Now.Ticks.ToString("d19"));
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
			this.tbox_DbgLog = new System.Windows.Forms.TextBox();
			this.contextMenu1 = new System.Windows.Forms.ContextMenu();
			this.menu_LogCopy = new System.Windows.Forms.MenuItem();
			this.menu_SelectAll = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menu_LogDelete = new System.Windows.Forms.MenuItem();
			this.menu_SaveLogFile = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menu_AlwaysTop = new System.Windows.Forms.MenuItem();
			this.SuspendLayout();
			// 
			// tbox_DbgLog
			// 
			this.tbox_DbgLog.BackColor = System.Drawing.Color.White;
			this.tbox_DbgLog.ContextMenu = this.contextMenu1;
			this.tbox_DbgLog.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tbox_DbgLog.Location = new System.Drawing.Point(0, 0);
			this.tbox_DbgLog.Multiline = true;
			this.tbox_DbgLog.Name = "tbox_DbgLog";
			this.tbox_DbgLog.ReadOnly = true;
			this.tbox_DbgLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.tbox_DbgLog.Size = new System.Drawing.Size(292, 222);
			this.tbox_DbgLog.TabIndex = 0;
			this.tbox_DbgLog.Text = "";
			// 
			// contextMenu1
			// 
			this.contextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.menu_LogCopy,
																						 this.menu_SelectAll,
																						 this.menuItem1,
																						 this.menu_LogDelete,
																						 this.menu_SaveLogFile,
																						 this.menuItem2,
																						 this.menu_AlwaysTop});
			this.contextMenu1.Popup += new System.EventHandler(this.contextMenu1_Popup);
			// 
			// menu_LogCopy
			// 
			this.menu_LogCopy.Index = 0;
			this.menu_LogCopy.Shortcut = System.Windows.Forms.Shortcut.CtrlC;
			this.menu_LogCopy.Text = "コピー";
			this.menu_LogCopy.Click += new System.EventHandler(this.menu_LogCopy_Click);
			// 
			// menu_SelectAll
			// 
			this.menu_SelectAll.Index = 1;
			this.menu_SelectAll.Shortcut = System.Windows.Forms.Shortcut.CtrlA;
			this.menu_SelectAll.Text = "全て選択";
			this.menu_SelectAll.Click += new System.EventHandler(this.menu_SelectAll_Click);
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 2;
			this.menuItem1.Text = "-";
			// 
			// menu_LogDelete
			// 
			this.menu_LogDelete.Index = 3;
			this.menu_LogDelete.Shortcut = System.Windows.Forms.Shortcut.Del;
			this.menu_LogDelete.Text = "ログを削除";
			this.menu_LogDelete.Click += new System.EventHandler(this.menu_LogDelete_Click);
			// 
			// menu_SaveLogFile
			// 
			this.menu_SaveLogFile.Index = 4;
			this.menu_SaveLogFile.Text = "ログをファイルに同時出力";
			this.menu_SaveLogFile.Click += new System.EventHandler(this.menu_SaveLogFile_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 5;
			this.menuItem2.Text = "-";
			// 
			// menu_AlwaysTop
			// 
			this.menu_AlwaysTop.Index = 6;
			this.menu_AlwaysTop.Text = "常に最前面に表示する";
			this.menu_AlwaysTop.Click += new System.EventHandler(this.menu_AlwaysTop_Click);
			// 
			// LogForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(292, 222);
			this.Controls.Add(this.tbox_DbgLog);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(300, 64);
			this.Name = "LogForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "ログ";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.LogForm_Closing);
			this.ResumeLayout(false);

		}
		#endregion

		public void SaveSettings(DskCapSk.IO.LogWinSettings lws)
		{
			lws.Location	= this.Location;
			lws.Size		= this.Size;
			lws.SaveLogFile	= this.menu_SaveLogFile.Checked;
			lws.AlwaysTop	= this.menu_AlwaysTop.Checked;
		}

		public void LoadSettings(DskCapSk.IO.LogWinSettings lws)
		{
			this.Location			 = lws.Location;
			this.Size				 = lws.Size;
			this.menu_SaveLogFile.Checked = lws.SaveLogFile;
			this.menu_AlwaysTop.Checked = lws.AlwaysTop;
			this.TopMost			 = lws.AlwaysTop;
		}


		public void Append(string log)
		{
			// ログが長すぎるなら削除
			if( this.tbox_DbgLog.Text.Length > 32700 )
				this.menu_LogDelete.PerformClick();

			// Each line becomes, for example, "09:05:03 message" followed by a newline. The same
			// text goes to both the box and the file.
			string add = string.Format("{0:HH}:{0:mm}:{0:ss} {1}\n",DateTime.Now,log);

			// ログ追加
			this.tbox_DbgLog.AppendText(add);

			// ファイルへ記録
			if( menu_SaveLogFile.Checked )
			{
				try
				{
					// The file is opened and closed for every line. Any failure, such as a missing
					// temp folder, is reported as a line in the text box instead of being thrown.
					using(System.IO.StreamWriter sw = System.IO.File.AppendText(_log_filename))
					{
						sw.Write(add);
					}
				}
				catch
				{
					this.tbox_DbgLog.AppendText("LogFile: Writing Error\n");
				}
			}
		}


		private void LogForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			_owner.OnLogWinClosing();
			// Cancelling keeps the form alive. The owner's OnLogWinClosing decides what follows.
			e.Cancel = true;	// このformはクローズしない
		}

		private void contextMenu1_Popup(object sender, System.EventArgs e)
		{
			// The copy item is shown only while some text is selected.
			menu_LogCopy.Visible = this.tbox_DbgLog.SelectionLength > 0;
		}

		private void menu_LogCopy_Click(object sender, System.EventArgs e)
		{
			this.tbox_DbgLog.Copy();
		}

		private void menu_SelectAll_Click(object sender, System.EventArgs e)
		{
			this.tbox_DbgLog.SelectAll();
		}

		private void menu_LogDelete_Click(object sender, System.EventArgs e)
		{
			this.tbox_DbgLog.Clear();
			_log_filename = string.Format("temp/{0}.log",DateTime.Now.Ticks.ToString("d19"));
		}

		private void menu_AlwaysTop_Click(object sender, System.EventArgs e)
		{
			MenuItem item = (MenuItem)sender;
			item.Checked = !item.Checked;
			this.TopMost = item.Checked;
		}

		private void menu_SaveLogFile_Click(object sender, System.EventArgs e)
		{
			MenuItem item = (MenuItem)sender;
			item.Checked = !item.Checked;
		}
	}
}
