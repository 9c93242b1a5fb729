/*
 * Runs the main window of a desktop-capture tool that sends screenshots to a Skype contact over an
 * app-to-app stream and shows the images that contact sends back. A capture is scaled and shown in
 * the send preview, and then offered to the peer with a request. The file itself goes out only
 * after the peer acks, and a worker thread carries it while this form relays the peer's OK and
 * error replies to that thread. Incoming requests and data chunks are answered here, and a
 * finished transfer is decoded into the receive window. The flags `_send_processing` and
 * `_recv_processing`, together with four UI timers, keep sending and receiving from overlapping.
 * Each network wait is bounded by one of those timers.
 */
using System;
using System.IO;
using System.Drawing;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.ComponentModel;
using System.Resources;
using System.Windows.Forms;
using SKYPEAPILib;
using DskCapSk.Capture;
using DskCapSk.Skype;
using DskCapSk.IO;

namespace DskCapSk
{
	/// <summary>
	/// Everything here runs on the UI thread, including `timer_Capture`, because its
	/// `SynchronizingObject` is this form. The form also owns the Skype control, the capture
	/// driver, the transfer helpers and the three child windows.
	/// </summary>
	public class DskCapSkMainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Supplies every localized button and status text by key, such as "btnConnect" or
		/// "sbpTxRun".
		/// </summary>
		internal ResourceManager _res_manager;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.NumericUpDown numUD_Interval;
		private System.Windows.Forms.Button button_Connect;
	    private System.Windows.Forms.StatusBarPanel sbPanel_UserName;
	    private System.Windows.Forms.StatusBarPanel sbPanel_TxStatus;
	    private System.Windows.Forms.StatusBarPanel sbPanel_RxStatus;
	    private System.Windows.Forms.StatusBarPanel sbPanel_Message;
		private System.Windows.Forms.StatusBar statusBar1;
		private System.Windows.Forms.ComboBox cbBox_UserList;
		private System.Timers.Timer timer_Capture;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button button_CaptureSend;
		private System.Windows.Forms.CheckBox checkBox_TimerSend;
		private System.Windows.Forms.Timer timer_SendRequest;
		private System.Windows.Forms.Timer timer_RecvRequest;
		private System.Windows.Forms.GroupBox groupBox5;
		private System.Windows.Forms.ComboBox cbBox_ImageSize;
		private System.Windows.Forms.Timer timer_RecvData;
		private System.Windows.Forms.ContextMenu contextMenu;
		private System.Windows.Forms.RadioButton radButton_Region;
		private System.Windows.Forms.RadioButton radButton_Window;
		private System.Windows.Forms.RadioButton radButton_FullScreen;
		private System.Windows.Forms.GroupBox groupBox6;
		private System.Windows.Forms.CheckBox chkBox_ViewLogWin;
		private System.Windows.Forms.CheckBox chkBox_ViewSendWin;
		private System.Windows.Forms.Button button_Version;
		private System.Windows.Forms.Timer timer_ReopenReq;
		private System.Windows.Forms.MenuItem menu_AlwaysTop;
		private System.Windows.Forms.CheckBox chkBox_ViewRecvWin;

		/// <summary>
		/// Created in Load rather than in the constructor, so it is null until the form loads.
		/// </summary>
		private SkypeControl _skp_ctrl = null;
		private CaptureDriver _cap_drv = null;
		private DataTransfer _data_trans = null;
		/// <summary>
		/// Created on the first stream open and then kept for later streams; only its `Stream` is
		/// swapped when a stream opens again.
		/// </summary>
		private DataTransferThread _data_trans_thread = null;
		/// <summary>
		/// Tracks what the Connect button shows and is flipped only by `ToggleConnectButton`.
		/// `_stream_status` is true only between `OnStreamOpened` and `OnStreamClosed`.
		/// </summary>
		private bool _connect_status = false;
		private bool _stream_status = false;
		/// <summary>
		/// Each warning dialog is shown at most once per run: `_warning` is cleared after the user
		/// answers Yes, and `_warn_tm` after the short-interval notice.
		/// </summary>
		private bool _warning = true;
		private bool _warn_tm = true;
		/// <summary>
		/// At most one of these is meant to be set at a time: an incoming request or chunk cancels
		/// an outgoing send, and a pending receive blocks new sends.
		/// </summary>
		private bool _send_processing = false;
		private bool _recv_processing = false;
		/// <summary>
		/// Starts at 0.5, which matches the default size index 5 (" 50%") set in Load.
		/// </summary>
		private float _cap_scaling_factor = 0.5f;
		private Thread _send_thread = null;
		/// <summary>
		/// Set while the user is choosing a region or a window with the mouse, and cleared on
		/// mouse-up.
		/// </summary>
		private bool _set_region = false;
		private bool _set_window = false;
		private CaptureRegion _cap_region = null;
		private ImageWindowForm _recv_win = null;
		private ImageWindowForm _send_win = null;
		private LogForm _log_win = null;

		public DskCapSkMainForm()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();

			// The resource base name must match the embedded LocalString resources. Otherwise
			// every `GetString` call in the form fails.
			_res_manager = new ResourceManager("DskCapSk.Resources.LocalString", Type.GetType("DskCapSk.DskCapSkMainForm").Assembly);
			_cap_drv = new CaptureDriver();
			_cap_region = new CaptureRegion(this);
			_data_trans = new DataTransfer();
			this.Icon = new Icon(this.GetType(), "Resources.App.ico");
		}

		/// <summary>
		/// 使用中のリソースをすべてクリーンアップします。
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// The icon was created in the constructor, and `components` holds the three Forms
			// timers built with it.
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
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.cbBox_UserList = new System.Windows.Forms.ComboBox();
			this.button_Connect = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.groupBox5 = new System.Windows.Forms.GroupBox();
			this.cbBox_ImageSize = new System.Windows.Forms.ComboBox();
			this.button_CaptureSend = new System.Windows.Forms.Button();
			this.checkBox_TimerSend = new System.Windows.Forms.CheckBox();
			this.label3 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.numUD_Interval = new System.Windows.Forms.NumericUpDown();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.radButton_Region = new System.Windows.Forms.RadioButton();
			this.radButton_Window = new System.Windows.Forms.RadioButton();
			this.radButton_FullScreen = new System.Windows.Forms.RadioButton();
			this.statusBar1 = new System.Windows.Forms.StatusBar();
			this.sbPanel_UserName = new System.Windows.Forms.StatusBarPanel();
			this.sbPanel_TxStatus = new System.Windows.Forms.StatusBarPanel();
			this.sbPanel_RxStatus = new System.Windows.Forms.StatusBarPanel();
			this.sbPanel_Message = new System.Windows.Forms.StatusBarPanel();
			this.timer_Capture = new System.Timers.Timer();
			this.timer_SendRequest = new System.Windows.Forms.Timer(this.components);
			this.timer_RecvRequest = new System.Windows.Forms.Timer(this.components);
			this.contextMenu = new System.Windows.Forms.ContextMenu();
			this.menu_AlwaysTop = new System.Windows.Forms.MenuItem();
			this.timer_RecvData = new System.Windows.Forms.Timer(this.components);
			this.groupBox6 = new System.Windows.Forms.GroupBox();
			this.button_Version = new System.Windows.Forms.Button();
			this.chkBox_ViewLogWin = new System.Windows.Forms.CheckBox();
			this.chkBox_ViewSendWin = new System.Windows.Forms.CheckBox();
			this.chkBox_ViewRecvWin = new System.Windows.Forms.CheckBox();
			this.timer_ReopenReq = new System.Windows.Forms.Timer(this.components);
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.groupBox5.SuspendLayout();
			this.numUD_Interval.BeginInit();
			this.groupBox3.SuspendLayout();
			this.sbPanel_UserName.BeginInit();
			this.sbPanel_TxStatus.BeginInit();
			this.sbPanel_RxStatus.BeginInit();
			this.sbPanel_Message.BeginInit();
			this.timer_Capture.BeginInit();
			this.groupBox6.SuspendLayout();
			this.SuspendLayout();

			// groupBox1
			this.groupBox1.Controls.Add(this.cbBox_UserList);
			this.groupBox1.Controls.Add(this.button_Connect);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Location = new Point(8, 4);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new Size(336, 44);
			this.groupBox1.TabIndex = 4;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Skype";

			// cbBox_UserList
			this.cbBox_UserList.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cbBox_UserList.Location = new Point(48, 16);
			this.cbBox_UserList.Name = "cbBox_UserList";
			this.cbBox_UserList.Size = new Size(224, 20);
			this.cbBox_UserList.Sorted = true;
			this.cbBox_UserList.TabIndex = 8;
			this.cbBox_UserList.Click += new EventHandler(this.cbBox_UserList_Click);
			this.cbBox_UserList.SelectedIndexChanged += new EventHandler(this.cbBox_UserList_SelectedIndexChanged);

			// button_Connect
			this.button_Connect.Enabled = false;
			this.button_Connect.Location = new Point(280, 16);
			this.button_Connect.Name = "button_Connect";
			this.button_Connect.Size = new Size(48, 20);
			this.button_Connect.TabIndex = 7;
			this.button_Connect.Text = "接続";
			this.button_Connect.Click += new EventHandler(this.button_Connect_Click);

			// label1
			this.label1.Location = new Point(8, 18);
			this.label1.Name = "label1";
			this.label1.Size = new Size(40, 16);
			this.label1.TabIndex = 4;
			this.label1.Text = "ユーザ";
			this.label1.TextAlign = ContentAlignment.MiddleLeft;

			// groupBox2
			this.groupBox2.Controls.Add(this.groupBox5);
			this.groupBox2.Controls.Add(this.button_CaptureSend);
			this.groupBox2.Controls.Add(this.checkBox_TimerSend);
			this.groupBox2.Controls.Add(this.label3);
			this.groupBox2.Controls.Add(this.label2);
			this.groupBox2.Controls.Add(this.numUD_Interval);
			this.groupBox2.Controls.Add(this.groupBox3);
			this.groupBox2.Location = new Point(8, 48);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new Size(336, 104);
			this.groupBox2.TabIndex = 5;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "送信";

			// groupBox5
			this.groupBox5.Controls.Add(this.cbBox_ImageSize);
			this.groupBox5.Location = new Point(256, 16);
			this.groupBox5.Name = "groupBox5";
			this.groupBox5.Size = new Size(72, 48);
			this.groupBox5.TabIndex = 8;
			this.groupBox5.TabStop = false;
			this.groupBox5.Text = "サイズ";

			// cbBox_ImageSize
			this.cbBox_ImageSize.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cbBox_ImageSize.Font = new System.Drawing.Font("MS UI Gothic", 9.75f, FontStyle.Regular, GraphicsUnit.Point, ((Byte)(128)));
			this.cbBox_ImageSize.Items.AddRange(new Object[] {
												  "100%",
												  " 90%",
												  " 80%",
												  " 70%",
												  " 60%",
												  " 50%",
												  " 40%",
												  " 30%",
												  " 20%",
												  " 10%"});
			this.cbBox_ImageSize.Location = new Point(8, 16);
			this.cbBox_ImageSize.MaxDropDownItems = 10;
			this.cbBox_ImageSize.Name = "cbBox_ImageSize";
			this.cbBox_ImageSize.Size = new Size(56, 21);
			this.cbBox_ImageSize.TabIndex = 0;
			this.cbBox_ImageSize.SelectedIndexChanged += new EventHandler(this.cbBox_ImageSize_SelectedIndexChanged);

			// button_CaptureSend
			this.button_CaptureSend.Enabled = false;
			this.button_CaptureSend.Location = new Point(8, 72);
			this.button_CaptureSend.Name = "button_CaptureSend";
			this.button_CaptureSend.Size = new Size(112, 23);
			this.button_CaptureSend.TabIndex = 7;
			this.button_CaptureSend.Text = "キャプチャして送信";
			this.button_CaptureSend.Click += new EventHandler(this.button_CaptureSend_Click);

			// checkBox_TimerSend
			this.checkBox_TimerSend.Appearance = Appearance.Button;
			this.checkBox_TimerSend.Enabled = false;
			this.checkBox_TimerSend.Location = new Point(128, 72);
			this.checkBox_TimerSend.Name = "checkBox_TimerSend";
			this.checkBox_TimerSend.Size = new Size(88, 24);
			this.checkBox_TimerSend.TabIndex = 6;
			this.checkBox_TimerSend.TextAlign = ContentAlignment.MiddleLeft;
			this.checkBox_TimerSend.CheckedChanged += new EventHandler(this.checkBox_TimerSend_CheckedChanged);

			// label3
			this.label3.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right))); 
			this.label3.Location = new Point(312, 72);
			this.label3.Name = "label3";
			this.label3.Size = new Size(16, 24);
			this.label3.TabIndex = 5;
			this.label3.Text = "秒";
			this.label3.TextAlign = ContentAlignment.MiddleLeft;

			// label2
			this.label2.Location = new Point(224, 72);
			this.label2.Name = "label2";
			this.label2.Size = new Size(32, 24);
			this.label2.TabIndex = 4;
			this.label2.Text = "間隔";
			this.label2.TextAlign = ContentAlignment.MiddleLeft;

			// numUD_Interval
			this.numUD_Interval.Font = new System.Drawing.Font("MS UI Gothic", 11.25f, FontStyle.Regular, GraphicsUnit.Point, ((Byte)(128)));
			this.numUD_Interval.Location = new Point(256, 72);
			this.numUD_Interval.Maximum = new Decimal(9999);
			this.numUD_Interval.Minimum = new Decimal(20); 
			this.numUD_Interval.Name = "numUD_Interval";
			this.numUD_Interval.Size = new Size(56, 22);
			this.numUD_Interval.TabIndex = 3;
			this.numUD_Interval.TextAlign = HorizontalAlignment.Center;
			this.numUD_Interval.Value = new Decimal(300);
			this.numUD_Interval.ValueChanged += new EventHandler(this.numUD_Interval_ValueChanged);

			// groupBox3
			this.groupBox3.Controls.Add(this.radButton_Region);
			this.groupBox3.Controls.Add(this.radButton_Window);
			this.groupBox3.Controls.Add(this.radButton_FullScreen);
			this.groupBox3.Location = new Point(8, 16);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new Size(240, 48);
			this.groupBox3.TabIndex = 0;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "キャプチャ範囲";

			// radButton_Region
			this.radButton_Region.Appearance = Appearance.Button;
			this.radButton_Region.FlatStyle = FlatStyle.System;
			this.radButton_Region.Location = new Point(168, 16);
			this.radButton_Region.Name = "radButton_Region";
			this.radButton_Region.Size = new Size(64, 24);
			this.radButton_Region.TabIndex = 2;
			this.radButton_Region.Text = "指定座標";
			this.radButton_Region.TextAlign = ContentAlignment.MiddleLeft;
			this.radButton_Region.Click += new EventHandler(this.radButton_Region_Click);

			// radButton_Window
			this.radButton_Window.Appearance = Appearance.Button;
			this.radButton_Window.FlatStyle = FlatStyle.System;
			this.radButton_Window.Location = new Point(72, 16);
			this.radButton_Window.Name = "radButton_Window";
			this.radButton_Window.Size = new Size(88, 24);
			this.radButton_Window.TabIndex = 1;
			this.radButton_Window.Text = "指定ウィンドウ";
			this.radButton_Window.TextAlign = ContentAlignment.MiddleLeft;
			this.radButton_Window.Click += new EventHandler(this.radButton_Window_Click);

			// radButton_FullScreen
			this.radButton_FullScreen.Appearance = Appearance.Button;
			this.radButton_FullScreen.Checked = true;
			this.radButton_FullScreen.FlatStyle = FlatStyle.System;
			this.radButton_FullScreen.Location = new Point(8, 16);
			this.radButton_FullScreen.Name = "radButton_FullScreen";
			this.radButton_FullScreen.Size = new Size(56, 24);
			this.radButton_FullScreen.TabIndex = 0;
			this.radButton_FullScreen.TabStop = true;
			this.radButton_FullScreen.Text = "全画面";
			this.radButton_FullScreen.TextAlign = ContentAlignment.MiddleLeft;
			this.radButton_FullScreen.CheckedChanged += new EventHandler(this.radButton_FullScreen_CheckedChanged);

			// statusBar1
			this.statusBar1.Location = new Point(0, 202);
			this.statusBar1.Name = "statusBar1";
			this.statusBar1.Panels.AddRange(new StatusBarPanel[] {
																	 this.sbPanel_UserName,
																	 this.sbPanel_TxStatus,
																	 this.sbPanel_RxStatus,
																	 this.sbPanel_Message});
			this.statusBar1.ShowPanels = true;
			this.statusBar1.Size = new Size(350, 22);
			this.statusBar1.SizingGrip = false;
			this.statusBar1.TabIndex = 7;
			
			// UserName
			this.sbPanel_UserName.Width = 120;

			// TxStatus
			this.sbPanel_TxStatus.Width = 60;

			// RxStatus
			this.sbPanel_RxStatus.Width = 60;

			// Message
			this.sbPanel_Message.AutoSize = StatusBarPanelAutoSize.Spring;
			this.sbPanel_Message.Width = 110;

			// timer_Capture
			this.timer_Capture.Interval = 300000;
			this.timer_Capture.SynchronizingObject = this;
			this.timer_Capture.Elapsed += new System.Timers.ElapsedEventHandler(this.timer_Capture_Elapsed);

			// timer_SendRequest
			this.timer_SendRequest.Interval = 10000;
			this.timer_SendRequest.Tick += new EventHandler(this.timer_SendRequest_Tick);

			// timer_RecvRequest
			this.timer_RecvRequest.Interval = 10000;
			this.timer_RecvRequest.Tick += new EventHandler(this.timer_RecvRequest_Tick);

			// contextMenu
			this.contextMenu.MenuItems.AddRange(new MenuItem[] {
																   this.menu_AlwaysTop});

			// menu_AlwaysTop
			this.menu_AlwaysTop.Index = 0;
			this.menu_AlwaysTop.Text = "常に最前面に表示する";
			this.menu_AlwaysTop.Click += new EventHandler(this.menu_AlwaysTop_Click);

			// timer_RecvData
			this.timer_RecvData.Interval = 25000;
			this.timer_RecvData.Tick += new EventHandler(this.timer_RecvData_Tick);
			
			// groupBox6
			this.groupBox6.Controls.Add(this.button_Version);
			this.groupBox6.Controls.Add(this.chkBox_ViewLogWin);
			this.groupBox6.Controls.Add(this.chkBox_ViewSendWin);
			this.groupBox6.Controls.Add(this.chkBox_ViewRecvWin);
			this.groupBox6.Location = new Point(8, 152);
			this.groupBox6.Name = "groupBox6";
			this.groupBox6.Size = new Size(336, 48);
			this.groupBox6.TabIndex = 8;
			this.groupBox6.TabStop = false;
			this.groupBox6.Text = "表示";

			// button_Version
			this.button_Version.Location = new Point(192, 16);
			this.button_Version.Name = "button_Version";
			this.button_Version.Size = new Size(88, 24);
			this.button_Version.TabIndex = 3;
			this.button_Version.Text = "バージョン情報";
			this.button_Version.Click += new EventHandler(this.button_Version_Click);

			// chkBox_ViewLogWin
			this.chkBox_ViewLogWin.Appearance = Appearance.Button;
			this.chkBox_ViewLogWin.FlatStyle = FlatStyle.System;
			this.chkBox_ViewLogWin.Location = new Point(288, 16);
			this.chkBox_ViewLogWin.Name = "chkBox_ViewLogWin";
			this.chkBox_ViewLogWin.Size = new Size(40, 24);
			this.chkBox_ViewLogWin.TabIndex = 2;
			this.chkBox_ViewLogWin.Text = "ログ";
			this.chkBox_ViewLogWin.TextAlign = ContentAlignment.MiddleLeft;
			this.chkBox_ViewLogWin.CheckedChanged += new EventHandler(this.chkBox_ViewLogWin_CheckedChanged);

			// chkBox_ViewSendWin
			this.chkBox_ViewSendWin.Appearance = Appearance.Button;
			this.chkBox_ViewSendWin.Checked = true;
			this.chkBox_ViewSendWin.CheckState = CheckState.Checked;
			this.chkBox_ViewSendWin.FlatStyle = FlatStyle.System;
			this.chkBox_ViewSendWin.Location = new Point(96, 16);
			this.chkBox_ViewSendWin.Name = "chkBox_ViewSendWin";
			this.chkBox_ViewSendWin.Size = new Size(88, 24);
			this.chkBox_ViewSendWin.TabIndex = 1;
			this.chkBox_ViewSendWin.Text = "送信プレビュー";
			this.chkBox_ViewSendWin.TextAlign = ContentAlignment.MiddleLeft;
			this.chkBox_ViewSendWin.CheckedChanged += new EventHandler(this.chkBox_ViewSendWin_CheckedChanged);

			// chkBox_ViewRecvWin
			this.chkBox_ViewRecvWin.Appearance = Appearance.Button;
			this.chkBox_ViewRecvWin.Checked = true;
			this.chkBox_ViewRecvWin.CheckState = CheckState.Checked;
			this.chkBox_ViewRecvWin.FlatStyle = FlatStyle.System;
			this.chkBox_ViewRecvWin.Location = new Point(8, 16);
			this.chkBox_ViewRecvWin.Name = "chkBox_ViewRecvWin";
			this.chkBox_ViewRecvWin.Size = new Size(80, 24);
			this.chkBox_ViewRecvWin.TabIndex = 0;
			this.chkBox_ViewRecvWin.Text = "受信イメージ";
			this.chkBox_ViewRecvWin.TextAlign = ContentAlignment.MiddleLeft;
			this.chkBox_ViewRecvWin.CheckedChanged += new EventHandler(this.chkBox_ViewRecvWin_CheckedChanged);

			// timer_ReopenReq
			this.timer_ReopenReq.Interval = 10000;
			this.timer_ReopenReq.Tick += new EventHandler(this.timer_ReopenReq_Tick);

			// DskCapSkMainForm
			this.AutoScaleBaseSize = new Size(5, 12);
			this.ClientSize = new Size(350, 224);
			this.ContextMenu = this.contextMenu;
			this.Controls.Add(this.groupBox6);
			this.Controls.Add(this.statusBar1);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.groupBox1);
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "DskCapSkMainForm";
			this.StartPosition = FormStartPosition.Manual;
			this.Text = "DesktopCapture for Skype";
			this.MouseDown += new MouseEventHandler(this.DskCapSkMainForm_MouseDown);
			this.Closing += new CancelEventHandler(this.DskCapSkMainForm_Closing);
			this.Load += new EventHandler(this.DskCapSkMainForm_Load);
			this.MouseUp += new MouseEventHandler(this.DskCapSkMainForm_MouseUp);
			this.MouseMove += new MouseEventHandler(this.DskCapSkMainForm_MouseMove);
			
			this.groupBox1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.groupBox5.ResumeLayout(false);
			this.numUD_Interval.EndInit();
			this.groupBox3.ResumeLayout(false);
			this.sbPanel_UserName.EndInit();
			this.sbPanel_TxStatus.EndInit();
			this.sbPanel_RxStatus.EndInit();
			this.sbPanel_Message.EndInit();
			this.timer_Capture.EndInit();
			this.groupBox6.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main()
		{
			// A second copy started from the same executable path exits at once, without showing a
			// window.
			if (CheckOtherInstanceExists())
			{
				return;
			}
			// `File.Exists` is false for a directory, so this runs on every start when "temp" is a
			// directory. `CreateDirectory` does nothing if the directory already exists.
			if (!File.Exists("temp"))
			{
				Directory.CreateDirectory("temp");
			}

			Application.Run(new DskCapSkMainForm());
		}

		private static bool CheckOtherInstanceExists()
		{
			Process my_process = Process.GetCurrentProcess();
		
			//同じ名前のプロセスを調べる
			Process[] ps = Process.GetProcessesByName(my_process.ProcessName);

			//プロセス数分ループ
			foreach (Process p in ps)
			{
				//パスを調べる
				if (p.Id != my_process.Id)
				{
					// `Location` may use forward slashes, so they are turned into backslashes
					// before comparing with the other process's module path. A process with the
					// same name but a different path does not count.
					if (Assembly.GetExecutingAssembly().Location.Replace("/", "\\") ==
						p.MainModule.FileName)
					{
						return true;
					}
				}
			}
			return false;
		}
		
		#region Form handler

		/// <summary>
		/// Order matters in this handler. The child windows must exist before `LoadSettings`
		/// restores them, and the Skype control is created last, once the UI is ready for its
		/// status callbacks.
		/// </summary>
		private void DskCapSkMainForm_Load(object sender, System.EventArgs e)
		{
			this.checkBox_TimerSend.Text = _res_manager.GetString("btnTimerSend"); 
			this.button_Connect.Text = _res_manager.GetString("btnConnect"); 
			this.sbPanel_Message.Text = _res_manager.GetString("msgSkypeInitializing");
			this.sbPanel_TxStatus.Text = _res_manager.GetString("sbpTxStop");
			this.sbPanel_RxStatus.Text = _res_manager.GetString("sbpRxStop");
			// Setting the index raises `SelectedIndexChanged`, so the scaling factor becomes 0.5.
			// `LoadSettings` may then override it.
			this.cbBox_ImageSize.SelectedIndex = 5;
			// The receive window is placed just below the main form, and the send window to its
			// right. The log window is placed at the main form's right edge.
			_recv_win = new ImageWindowForm(this, "受信", new Point(0, this.Size.Height));
			_send_win = new ImageWindowForm(this, "送信", new Point(_recv_win.Size.Width, this.Size.Height));
			_log_win = new LogForm(this, new Point(this.Size.Width, 0));
			LoadSettings();
			_skp_ctrl = new SkypeControl(this);
			try
			{
				// If Skype cannot be attached, the user is told and the form closes. Closing still
				// runs `ExitApp` and `SaveSettings`.
				_skp_ctrl.Connect();
			}
			catch
			{
				MessageBox.Show(_res_manager.GetString("msgSkypeInitializingFailure"), this.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Stop);
				this.Close();
			}
		}

		private void DskCapSkMainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Tells the worker to exit and waits up to 30 s. If it has not stopped by then, the
			// user sees an error, but closing continues.
			if (_send_thread != null && _send_thread.IsAlive)
			{
				_data_trans_thread.Exit();
				if (!_send_thread.Join(30000))
				{
					MessageBox.Show(this, "送信スレッドを停止できません", "Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				}
			}
			// Skype is detached before the settings are saved, so a failing save cannot keep the
			// app registered.
			_skp_ctrl.ExitApp();
			SaveSettings();
		}
		
		private void SaveSettings()
		{
			SettingsSerializer serializer = new SettingsSerializer();
			GlobalSettings global_settings = serializer.Settings.GlobalSettings;
			global_settings.Location = SettingSupport.GetNormalWindowLocation(this);
			global_settings.SendSizeIndex = this.cbBox_ImageSize.SelectedIndex;
			global_settings.TimerInterval = this.numUD_Interval.Value;
			global_settings.ViewRecvWin = this.chkBox_ViewRecvWin.Checked;
			global_settings.ViewSendWin = this.chkBox_ViewSendWin.Checked;
			global_settings.AlwaysTop = this.menu_AlwaysTop.Checked;
			_recv_win.SaveSettings(serializer.Settings.RecvWinSettings);
			_send_win.SaveSettings(serializer.Settings.SendWinSettings);
			_log_win.SaveSettings(serializer.Settings.LogWinSettings);
			serializer.Serialize();
		}

		private void LoadSettings()
		{
			SettingsSerializer serializer = new SettingsSerializer();
			// When there is nothing to deserialize, the designer defaults and the Load-time values
			// stay in place.
			if (serializer.Deserialize())
			{
				GlobalSettings global_settings = serializer.Settings.GlobalSettings;
				this.Location = global_settings.Location;
				// Restoring these values raises the same change handlers as user input. The
				// scaling factor and the capture interval are recomputed from them.
				this.cbBox_ImageSize.SelectedIndex = global_settings.SendSizeIndex;
				this.numUD_Interval.Value = global_settings.TimerInterval;
				this.chkBox_ViewRecvWin.Checked = global_settings.ViewRecvWin;
				this.chkBox_ViewSendWin.Checked = global_settings.ViewSendWin;
				this.menu_AlwaysTop.Checked = global_settings.AlwaysTop;
				this.TopMost = global_settings.AlwaysTop;
				_recv_win.LoadSettings(serializer.Settings.RecvWinSettings);
				_send_win.LoadSettings(serializer.Settings.SendWinSettings);
				_log_win.LoadSettings(serializer.Settings.LogWinSettings);
			}
		}

		private string GetApplicationName()
		{
			// This full type name is the application name registered with Skype when the
			// connection comes up.
			return this.GetType().FullName;
		}

		#endregion
	
		#region SkypeControl handler

		internal void OnStatusChanged(string message)
		{
			_log_win.Append(message);
		}

		internal void OnSkypeAttachmentStatusChanged(SkypeControl.SkypeControlStatus status)
		{
			this.UpdateStatus(status);
		}

		private void UpdateStatus(SkypeControl.SkypeControlStatus status)
		{
			// Every status rebuilds the user list. Only `Connected` also registers the app, and
			// anything other than `TryConnect` or `Connected` shows as disconnected.
			switch (status)
			{
				case SkypeControl.SkypeControlStatus.Idle:
					this.sbPanel_Message.Text = _res_manager.GetString("msgSkypeDisconnected");
					this.UpdateUserList();
					break;

				case SkypeControl.SkypeControlStatus.TryConnect:
					this.sbPanel_Message.Text = _res_manager.GetString("msgSkypeConnecting");
					this.UpdateUserList();
					break;
				
				case SkypeControl.SkypeControlStatus.Connected:
					this.sbPanel_Message.Text = _res_manager.GetString("msgSkypeConnected");
					_skp_ctrl.StartApp(this.GetApplicationName());
					this.UpdateUserList();
					break;

				default:
					this.sbPanel_Message.Text = _res_manager.GetString("msgSkypeDisconnected");
					this.UpdateUserList();
					break;
			}
		}

		private void UpdateUserList()
		{
			// The list is cleared on every refresh, so any earlier selection is lost. Connect
			// stays disabled until a user is picked again.
			this.cbBox_UserList.Items.Clear();
			this.button_Connect.Enabled = false;
			if (_skp_ctrl.Status == SkypeControl.SkypeControlStatus.Connected)
			{
				foreach (string str in _skp_ctrl.GetConnectableUsers())
				{
					this.cbBox_UserList.Items.Add(str);
				}
			}
		}
	
		#endregion

		#region Event handler

		private void cbBox_UserList_Click(object sender, System.EventArgs e)
		{
			this.UpdateUserList();
		}
		
		private void cbBox_UserList_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			this.button_Connect.Enabled = true;
		}

		private void cbBox_ImageSize_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// `MaxDropDownItems` is 10, the same as the item count, so index i gives (10 - i) /
			// 10. Index 0 gives 1.0, index 5 gives 0.5, and index 9 (" 10%") gives 0.1.
			float divider = this.cbBox_ImageSize.MaxDropDownItems;
			this._cap_scaling_factor = (divider - this.cbBox_ImageSize.SelectedIndex) / 10.0f;
		}
		
		private void numUD_Interval_ValueChanged(object sender, System.EventArgs e)
		{
			// The box holds seconds, from 20 to 9999, and the timer takes milliseconds. For
			// example, 300 gives 300000, the same as the designer's initial interval.
			this.timer_Capture.Interval = (double)this.numUD_Interval.Value * 1000.0;
		}

		private void button_Connect_Click(object sender, System.EventArgs e)
		{
			// With a stream open, this only closes it. The button text and the flags flip later,
			// in `OnStreamClosed`.
			if (_stream_status)
			{
				timer_SendRequest.Stop();
				timer_RecvRequest.Stop();
				timer_ReopenReq.Stop();
				_skp_ctrl.CloseStream();
				if (this.checkBox_TimerSend.Checked)
				{
					this.checkBox_TimerSend.Checked = false;
					this.checkBox_TimerSend.Text = _res_manager.GetString("btnTimerSend");
					StopCaptureTimer();
				}
			}
			else
			{
				int select_index = this.cbBox_UserList.SelectedIndex;
				if (select_index >= 0)
				{
					// The toggle runs before the request, so a second click while the stream is
					// still opening flips back and closes the pending stream instead.
					this.ToggleConnectButton();
					if (_connect_status)
					{
						_skp_ctrl.OpenStream((string)this.cbBox_UserList.Items[select_index]);
					}
					else
					{
						_skp_ctrl.CloseStream();
					}
				}
			}
		}

		private void ToggleConnectButton()
		{
			_connect_status = !_connect_status;
			if (_connect_status)
			{
				this.button_Connect.Text = _res_manager.GetString("btnDisconnect");
				this.cbBox_UserList.Enabled = false;
				this.button_Connect.Enabled = true;
			}
			else
			{
				this.button_Connect.Text = _res_manager.GetString("btnConnect");
				this.button_Connect.Enabled = (this.cbBox_UserList.SelectedIndex >= 0);
				this.cbBox_UserList.Enabled = true;
			}
		}

		/// <summary>
		/// Recomputes which send controls are enabled from the stream state and the auto-send box.
		/// Every path that ends a send or a receive calls it.
		/// </summary>
		private void ResetCaptureSendButtonStatus()
		{
			if (_stream_status)
			{
				if (this.checkBox_TimerSend.Checked)
				{
					this.button_CaptureSend.Enabled = false;
					this.sbPanel_TxStatus.Text = _res_manager.GetString("sbpTxRun");
					this.numUD_Interval.Enabled = false;
				}
				else
				{
					this.sbPanel_TxStatus.Text = _res_manager.GetString("sbpTxStop");
					this.button_CaptureSend.Enabled = true;
					this.numUD_Interval.Enabled = true;
				}
				this.checkBox_TimerSend.Enabled = true;
			}
			else
			{
				this.button_CaptureSend.Enabled = false;
				this.checkBox_TimerSend.Enabled = false;
			}
		}

		private void StartCaptureTimer()
		{
			this.button_CaptureSend.Enabled = false;
			this.sbPanel_TxStatus.Text = _res_manager.GetString("sbpTxRun");
			this.timer_Capture.Enabled = true;
			_log_win.Append(String.Format("Timer: Start for {0}sec", (int)this.timer_Capture.Interval/1000));
		}

		/// <summary>
		/// `ResetCaptureSendButtonStatus` runs first. If the auto-send box is still checked, it
		/// writes "running"; the next lines then set the panel to "stopped" anyway.
		/// </summary>
		private void StopCaptureTimer()
		{
			ResetCaptureSendButtonStatus();
			this.timer_Capture.Enabled = false;
			this.sbPanel_TxStatus.Text = _res_manager.GetString("sbpTxStop");
			_log_win.Append("Timer: Stop");
		}

		private void ExtendCaptureTimer()
		{
			// Raising `Value` fires `ValueChanged`, so the timer interval grows by one second, for
			// example from 300 s to 301 s. The larger value is also what `SaveSettings` stores
			// later.
			this.numUD_Interval.Value++;
			_log_win.Append(String.Format("Timer: Extended to {0}sec", this.numUD_Interval.Value));
		}

		private void checkBox_TimerSend_CheckedChanged(object sender, System.EventArgs e)
		{
			// Unchecking the box from code, as the No answer and several stop paths do, re-enters
			// this handler through the branch below.
			if (!this.checkBox_TimerSend.Checked)
			{
				// ボタンをはずしたときの動作
				this.checkBox_TimerSend.Text = _res_manager.GetString("btnTimerSend");
				StopCaptureTimer();
				this.numUD_Interval.Enabled = true;
			}
			else
			{
				// ボタンを押したときの動作
				// ダイアログ
				if (_warning)
				{
					string msg = _res_manager.GetString("msgWarning1") + "\n" + 
						_res_manager.GetString("msgWarning2") + "\n" + 
						_res_manager.GetString("msgWarning3");
					DialogResult result = MessageBox.Show(this, msg, _res_manager.GetString("ttlWarning"), 
						MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
					if (result == DialogResult.No)
					{
						// Re-enters this handler with the box unchecked, which stops the timer
						// before this call returns.
						this.checkBox_TimerSend.Checked = false;
						return;
					}
					_warning = false;
				}
				if (_warn_tm)
				{
					// The interval is only flagged as short, below 60 s, and the timer still
					// starts with it.
					if (this.numUD_Interval.Value < 60)
					{
						string msg = _res_manager.GetString("msgWarnTm1") + "\n" + 
							_res_manager.GetString("msgWarnTm2");
						MessageBox.Show(this, msg, _res_manager.GetString("ttlWarning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
						_warn_tm = false;
					}
				}
				// インターバルを無効にする
				this.numUD_Interval.Enabled = false;
				// キャプチャタイマー起動
				this.StartCaptureTimer();
				this.checkBox_TimerSend.Text = _res_manager.GetString("btnTimerStop");
			}
		}

		private void button_CaptureSend_Click(object sender, System.EventArgs e)
		{
			// A manual send is refused while a send or a receive is already running.
			if (_send_processing || _recv_processing)
			{
				return;
			}
			App2AppStream stream = _skp_ctrl.Stream;
			if (stream != null)
			{
				try
				{
					this.button_CaptureSend.Enabled = false;
					this.checkBox_TimerSend.Enabled = false;
					this.numUD_Interval.Enabled = false;
					this.sbPanel_TxStatus.Text = _res_manager.GetString("sbpTxSend");
					// Captures the current region at the current scale. The same image then feeds
					// the preview and the file that the worker thread sends.
					_cap_drv.Capture(_cap_region, _cap_scaling_factor);
					this.ViewSendImage(_cap_drv.GetCapturedImage);
					this.DataSending_Request(stream);
				}
				catch(Exception ex)
				{
					ResetCaptureSendButtonStatus();
					_log_win.Append(ex.Message);
					MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				}
			}
			else
			{
				MessageBox.Show(this, _res_manager.GetString("errStreamNotOpen"), "Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			}
		}

		private void timer_Capture_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			if (_recv_processing)
			{
				timer_Capture.Interval = 1000.0;
				_log_win.Append("Sending: Wait");
				return;
			}
			if (_send_processing)
			{
				// When the previous send has not finished, this tick is skipped and the next one
				// comes one second later than before.
				ExtendCaptureTimer();
				return;
			}
			timer_Capture.Interval = (double)this.numUD_Interval.Value * 1000.0;
			App2AppStream stream = _skp_ctrl.Stream;
			if (stream != null)
			{
				try
				{
					this.checkBox_TimerSend.Enabled = false;
					this.sbPanel_TxStatus.Text = _res_manager.GetString("sbpTxSend");
					_cap_drv.Capture(_cap_region, _cap_scaling_factor);
					this.ViewSendImage(_cap_drv.GetCapturedImage);
					this.DataSending_Request(stream);
				}
				catch(Exception ex)
				{
					// Unchecking the box re-enters its handler, which stops the timer and
					// re-enables the controls.
					this.checkBox_TimerSend.Checked = false;
					_log_win.Append(ex.Message);
					MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				}
			}
		}

		internal void OnStreamOpened(App2AppStream stream)
		{
			// Only the first open starts the worker thread, and it then lives until `Exit` is
			// called in Closing. The 500 ms sleep blocks the UI thread after the start.
			if (_data_trans_thread == null)
			{
				_data_trans_thread = new DataTransferThread(this, _cap_drv.GetCaptureFileName, stream);
				_send_thread = new Thread(new ThreadStart(_data_trans_thread.SendThread));
				_send_thread.Start();
				Thread.Sleep(500);
			}
			else
			{
				_data_trans_thread.Stream = stream;
			}
			// Also flips the button state when the open did not start from a Connect click here,
			// which keeps the button consistent with the stream.
			if (!_connect_status)
			{
				this.ToggleConnectButton();
			}
			this.sbPanel_UserName.Text = stream.User.Handle;
			this.sbPanel_RxStatus.Text = _res_manager.GetString("sbpRxRun");
			this.button_CaptureSend.Enabled = true;
			this.checkBox_TimerSend.Enabled = true;
			this._stream_status = true;
		}

		internal void OnStreamClosed()
		{
			// Does nothing when no stream was marked open, so a second close notice cannot toggle
			// the button back.
			if (_stream_status)
			{
				StopCaptureTimer();
				this.ToggleConnectButton();
				this.sbPanel_UserName.Text = "";
				this.sbPanel_RxStatus.Text = _res_manager.GetString("sbpRxStop");
				this.checkBox_TimerSend.Checked = false;
				this.checkBox_TimerSend.Text = _res_manager.GetString("btnTimerSend");
				this.checkBox_TimerSend.Enabled = false;
				this.button_CaptureSend.Enabled = false;
				this._stream_status = false;
			}
		}

		internal void OnStreamReopened(App2AppStream stream)
		{
			timer_ReopenReq.Stop();
			// The worker gets the new stream before the controls are re-enabled, so the next send
			// uses it.
			_data_trans_thread.Stream = stream;
			ResetCaptureSendButtonStatus();
			// Brings back the timer that the request timeout or the peer's reopen request halted.
			// Its interval is unchanged.
			if (this.checkBox_TimerSend.Checked)
			{
				this.timer_Capture.Enabled = true;
				_log_win.Append(String.Format("Timer: Restart for {0}sec", (int)this.timer_Capture.Interval/1000));
			}
		}

		/// <summary>
		/// Marks the send busy and asks the peer to accept. timer_SendRequest
		/// cancels the send if no ack arrives within 10 s.
		/// </summary>
		private void DataSending_Request(App2AppStream stream)
		{
			this._send_processing = true;
			_log_win.Append("Sending: Request");
			timer_SendRequest.Start();
			_data_trans.SendRequest(stream);
		}

		internal void OnReceiveSendRequestAck()
		{
			// A late ack that arrives after a cancel or a timeout is ignored, because the busy
			// flag is already clear.
			if (_send_processing)
			{
				_log_win.Append("Received: Ack");
				DataSending_Data();
			}
		}

		/// <summary>
		/// The ack came in, so the request timeout is stopped and the worker thread streams
		/// the captured file.
		/// </summary>
		private void DataSending_Data()
		{
			_log_win.Append("Sending: Data");
			timer_SendRequest.Stop();
			_data_trans_thread.StartSending();
		}

		/// <summary>
		/// OK and error replies go to the worker thread only while this side is sending, and the
		/// worker decides whether to continue.
		/// </summary>
		internal void OnReceiveDataOK()
		{
			if (_send_processing)
			{
				_data_trans_thread.OnReceiveDataOK();
			}
		}

		internal void OnReceiveDataError()
		{
			if (_send_processing)
			{
				_data_trans_thread.OnReceiveDataError();
			}
		}

		internal void OnSendingDone()
		{
			_log_win.Append("Sending: Done");
			DataSending_End();
		}

		internal void OnSendingError(string message)
		{
			_log_win.Append("Sending: " + message);
			DataSending_End();
		}

		/// <summary>
		/// Shared by success, failure and cancel paths. It clears the busy flag so the next
		/// capture can start.
		/// </summary>
		private void DataSending_End()
		{
			_send_processing = false;
			ResetCaptureSendButtonStatus();
		}

		private void timer_SendRequest_Tick(object sender, System.EventArgs e)
		{
			// No ack came within 10 s. The send is cancelled, auto-send is halted, and then the UI
			// thread blocks for 5 s before asking the peer to reopen the stream.
			timer_SendRequest.Stop();
			CancelSending("Request Timeout");
			if (timer_Capture.Enabled)
			{
				timer_Capture.Enabled = false;
				_log_win.Append("Timer: Halting");
			}
			Thread.Sleep(5000);
			_skp_ctrl.SendReopenRequest();
			// Waits 10 s for the reopen. `OnStreamReopened` stops this timer when the reopen
			// succeeds.
			timer_ReopenReq.Start();
			ResetCaptureSendButtonStatus();
		}

		private void timer_ReopenReq_Tick(object sender, System.EventArgs e)
		{
			timer_ReopenReq.Stop();
			_log_win.Append("Reopening: Request Timeout");
			_skp_ctrl.CancelReopening();
			// The reopen failed, so the stream is dropped and auto-send is switched off. The user
			// has to connect again.
			_skp_ctrl.CloseStream();
			if(checkBox_TimerSend.Checked)
			{
				checkBox_TimerSend.Checked = false;
				checkBox_TimerSend.Text = _res_manager.GetString("btnTimerSend");
				StopCaptureTimer();
			}
		}

		private void CancelSending(string reason)
		{
			timer_SendRequest.Stop();
			_log_win.Append("Sending: " + reason);
			_data_trans_thread.CancelSending();
			DataSending_End();
		}

		internal void OnReceiveReopenRequest()
		{
			// A reopen request from the peer also wins over a send in progress. The capture timer
			// is halted until `OnStreamReopened` restarts it.
			if (_send_processing)
			{
				CancelSending("Interrupted");
				if (timer_Capture.Enabled)
				{
					ExtendCaptureTimer();
				}
			}
			this.button_CaptureSend.Enabled = false;
			this.checkBox_TimerSend.Enabled = false;
			_log_win.Append("Received: ReopenRequest");
			if (timer_Capture.Enabled)
			{
				timer_Capture.Enabled = false;
				_log_win.Append("Timer: Halting");
			}
			_skp_ctrl.ReopenStream();
		}

		internal void OnReceiveSendRequest(App2AppStream stream)
		{
			// The receive takes priority. Any outgoing send is cancelled, and the capture timer is
			// pushed back one second, so the ack reply below is the only traffic.
			this._recv_processing = true;
			if (_send_processing)
			{
				CancelSending("Interrupted");
				if (timer_Capture.Enabled)
				{
					ExtendCaptureTimer();
				}
			}
			this.button_CaptureSend.Enabled = false;
			this.checkBox_TimerSend.Enabled = false;
			this.sbPanel_RxStatus.Text = _res_manager.GetString("sbpRxRecv");
			_log_win.Append("Received: Request/Sending: Ack");
			timer_RecvRequest.Start();
			_data_trans.SendRequestAck(stream);
		}

		internal void OnReceived(App2AppStream stream, string data)
		{
			timer_RecvRequest.Stop();
			timer_RecvData.Stop();
			if (_send_processing)
			{
				CancelSending("Interrupted");
				if (timer_Capture.Enabled)
				{
					ExtendCaptureTimer();
				}
			}
			// "Receiving: Data" is logged only when the transfer object does not already report a
			// receive in progress.
			if (!_data_trans.Receiving)
			{
				OnStatusChanged("Receiving: Data");
			}
			bool end_of_recv = false;
			try
			{
				end_of_recv = _data_trans.ReceiveData(data);
			}
			catch(Exception e)
			{
				_log_win.Append("Receiving: " + e.Message);
				// A chunk that fails to parse is answered with an error reply, and the receive
				// flag stays set until a later chunk or the data timeout, re-armed here, clears it.
				_data_trans.SendDataError(stream);
				timer_RecvData.Start();
				this.sbPanel_RxStatus.Text = _res_manager.GetString("sbpRxRun");
				this.ResetCaptureSendButtonStatus();
				return;
			}
			// Each chunk that parses is acked with OK. The image is decoded only after the chunk
			// marked as the last one.
			_data_trans.SendDataOK(stream);
			if (end_of_recv)
			{
				// The received data is decoded by the capture driver, which also keeps the image
				// shown in the receive window. `_recv_processing` is cleared only after that, so
				// sends stay blocked until the image is out.
				_cap_drv.DecodeReceivedImage(_data_trans.GetReceivedData);
				this.ViewReceiveImage(_cap_drv.GetReceivedImage);
				this.sbPanel_RxStatus.Text = _res_manager.GetString("sbpRxRun");
				this.ResetCaptureSendButtonStatus();
				_log_win.Append("Receiving: Done");
				this._recv_processing = false;
			} 
			else
			{
				timer_RecvData.Start();
			}
		}

		/// <summary>
		/// No data followed our ack within 10 s. Receiving is released and sending is allowed
		/// again.
		/// </summary>
		private void timer_RecvRequest_Tick(object sender, System.EventArgs e)
		{
			timer_RecvRequest.Stop();
			_log_win.Append("Receiving: Request Timeout");
			this.sbPanel_RxStatus.Text = _res_manager.GetString("sbpRxRun");
			this.ResetCaptureSendButtonStatus();
			this._recv_processing = false;
		}

		/// <summary>
		/// No further chunk came within 25 s, so the partial transfer is dropped and the receive
		/// flag is cleared.
		/// </summary>
		private void timer_RecvData_Tick(object sender, System.EventArgs e)
		{
			timer_RecvData.Stop();
			_data_trans.StopReceiving();
			_log_win.Append("Receiving: Data Timeout");
			this.sbPanel_RxStatus.Text = _res_manager.GetString("sbpRxRun");
			this.ResetCaptureSendButtonStatus();
			this._recv_processing = false;
		}

		private void ViewReceiveImage(Image recv_image)
		{
			_recv_win.Image = recv_image;
			// The image is always replaced. The window is opened only when its checkbox allows it,
			// so a hidden window still holds the latest image.
			if (this.chkBox_ViewRecvWin.Checked && !_recv_win.Visible)
			{
				_recv_win.Show();
			}
		}

		private void ViewSendImage(Image send_image)
		{
			_send_win.Image = send_image;
			if (this.chkBox_ViewSendWin.Checked && !_send_win.Visible)
			{
				_send_win.Show();
			}
		}

		/// <summary>
		/// Also runs when code sets this button checked after a cancelled or failed selection. The
		/// preview then returns to the full screen.
		/// </summary>
		private void radButton_FullScreen_CheckedChanged(object sender, System.EventArgs e)
		{
			if (this.radButton_FullScreen.Checked)
			{
				_cap_region.CaptureMode = CaptureRegion.CaptureModes.FullScreen;
				_cap_drv.CapturePreview(_cap_region, _cap_scaling_factor);
				this.ViewSendImage(_cap_drv.GetCapturedImage);
				_log_win.Append("FullScreen");
			}
		}

		private void radButton_Window_Click(object sender, System.EventArgs e)
		{
			_cap_region.CaptureMode = CaptureRegion.CaptureModes.Window;
			_set_window = true;
			// Mouse capture keeps the following move and up events on this form while the pointer
			// is anywhere on the screen.
			this.Capture = true;
			Cursor.Current = Cursors.Cross;
			CaptureRegion.SetMouseRButtonDown();
		}

		private void radButton_Region_Click(object sender, System.EventArgs e)
		{
			_cap_region.CaptureMode = CaptureRegion.CaptureModes.Region;
			_set_region = true;
			this.Capture = true;
			Cursor.Current = Cursors.Cross;
			CaptureRegion.SetMouseRButtonDown();
		}

		/// <summary>
		/// In region mode, a left press fixes the first corner, in this form's client coordinates.
		/// </summary>
		private void DskCapSkMainForm_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (_set_region)
			{
				if (e.Button == MouseButtons.Left)
				{
					_cap_region.SetStartPosition(new Point(e.X, e.Y));
				}
			}
		}

		private void DskCapSkMainForm_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (_set_region)
			{
				_cap_region.DrawDragBox(new Point(e.X, e.Y));
			}
		}

		private void DskCapSkMainForm_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (_set_window || _set_region)
			{
				this.Capture = false;
				Cursor.Current = Cursors.Default;
				// A right button release cancels either selection mode and returns to full-screen
				// capture.
				if (e.Button == MouseButtons.Right)
				{
					if (_set_region)
					{
						// Clear Drag Box
						_cap_region.ClearDragBox();
					}
					// Set Flags to false
					_set_window = false;
					_set_region = false;
					// Set radBtnFullScreen Checked
					this.radButton_FullScreen.Checked = true;
				}
				else
				{
					if (_set_region)
					{
						_set_region = false;
						CaptureRegion.SetMouseRButtonUp();
						// The release point becomes the second corner, and a preview shows what a
						// send will capture.
						_cap_region.SetEndPosition(new Point(e.X, e.Y));
						_cap_drv.CapturePreview(_cap_region, _cap_scaling_factor);
						this.ViewSendImage(_cap_drv.GetCapturedImage);
						_log_win.Append(String.Format("Region: ({0},{1})-({2},{3})", _cap_region.Region.Left, 
							_cap_region.Region.Top, _cap_region.Region.Right, _cap_region.Region.Bottom));
					}
					else if (_set_window)
					{
						_set_window = false;
						CaptureRegion.SetMouseRButtonUp();
						// If no window is found under the release point, the mode falls back to
						// full screen.
						if (_cap_region.SetWindow(new Point(e.X, e.Y)))
						{
							_cap_drv.CapturePreview(_cap_region, _cap_scaling_factor);
							this.ViewSendImage(_cap_drv.GetCapturedImage);
							_log_win.Append(String.Format("Window: ({0},{1})-({2},{3})", _cap_region.Region.Left, 
								_cap_region.Region.Top, _cap_region.Region.Right, _cap_region.Region.Bottom));
						}
						else
						{
							_log_win.Append("No Target Window");
							this.radButton_FullScreen.Checked = true;
						}
					}
				}
			}
		}

		private void chkBox_ViewRecvWin_CheckedChanged(object sender, System.EventArgs e)
		{
			if (chkBox_ViewRecvWin.Checked)
			{
				_recv_win.Show();
			}
			else
			{
				_recv_win.Hide();
			}
		}
		
		private void chkBox_ViewSendWin_CheckedChanged(object sender, System.EventArgs e)
		{
			if (chkBox_ViewSendWin.Checked)
			{
				_send_win.Show();
			}
			else
			{
				_send_win.Hide();
			}
		}

		/// <summary>
		/// Unchecking the box runs its handler, which hides the window, so the checkbox and the
		/// window stay in step.
		/// </summary>
		internal void OnImageWinClosing(Form sender)
		{
			if (sender == _recv_win)
			{
				this.chkBox_ViewRecvWin.Checked = false;
			}
			else if (sender == _send_win)
			{
				this.chkBox_ViewSendWin.Checked = false;
			}
		}

		internal void OnImageWinDoubleClick(Form sender)
		{
			if (sender == _recv_win)
			{
				// Stays null until something has been received, so a double-click before that does
				// nothing.
				string file_name = _cap_drv.GetReceiveFileName;
				if (file_name != null)
				{
					// Opens the received file with whatever program is associated with its type.
					// Mono's shell execute only starts programs, so there xdg-open is asked.
					if (Environment.OSVersion.Platform == PlatformID.Unix)
						Process.Start("xdg-open", file_name);
					else
						Process.Start(file_name);	// 既関連付け動作
				}
			}
		}

		private void chkBox_ViewLogWin_CheckedChanged(object sender, System.EventArgs e)
		{
			if (chkBox_ViewLogWin.Checked)
			{
				_log_win.Show();
			}
			else
			{
				_log_win.Hide();
			}
		}

		/// <summary>
		/// Unchecking the box hides the log window through its handler.
		/// </summary>
		internal void OnLogWinClosing()
		{
			this.chkBox_ViewLogWin.Checked = false;
		}

		private void button_Version_Click(object sender, System.EventArgs e)
		{
			VersionDialog dlg = new VersionDialog();
			dlg.ShowDialog(this);
			// A form shown with `ShowDialog` is not disposed when it closes, so it is disposed
			// here.
			dlg.Dispose();
		}

		private void menu_AlwaysTop_Click(object sender, System.EventArgs e)
		{
			MenuItem menu = (MenuItem)sender;
			// The menu check mark and `TopMost` change together. `SaveSettings` stores the check
			// mark.
			menu.Checked = !menu.Checked;
			this.TopMost = menu.Checked;
		}
	
		#endregion

	}
}
