/*
 * Wraps the Skype COM API for the capture tool. Connect creates the access and conversion objects
 * and subscribes to their events, StartApp opens an app-to-app application, and OpenStream starts
 * a connection whose stream later arrives through the AppStreamOpened handler. The event handlers
 * turn attachment status into a local state, keep at most one current stream, and pass stream open
 * and close events and incoming text on to the owner form. _stream_reopening links ReopenStream
 * and SendReopenRequest to the closed and opened handlers, so that a deliberate disconnect and
 * reconnect is reported as a reopen and not as a close. Connect must run before StartApp, because
 * StartApp calls into _skp_acc.
 */
using System;
using System.Collections.Specialized;

using SKYPEAPILib;

namespace DskCapSk.Skype
{
    public class SkypeControl
    {
        /// <summary>
        /// Receives every status text, attachment state, stream notification and received message
        /// that this class produces.
        /// </summary>
        private DskCapSkMainForm _owner;

        /// <summary>
        /// Skype API を使用するクラス群の定義
        /// </summary>
        /// <param name="owner">キャプチャーツールのホームウィンドウハンドラ</param>
        public SkypeControl(DskCapSkMainForm owner)
        {
            _owner = owner;
        }


        ////////////////////////////////////////////////////////////////////////
        // Skype制御用データ
        private SkypeControlStatus _status = SkypeControlStatus.Idle;
        private SKYPEAPILib.AccessClass _skp_acc = null;     // Skype APIのメイン部分を受け持つ
        private SKYPEAPILib.ConversionClass _skp_conv = null; // 文字列とオブジェクトの相互変換を受け持つ
        /// <summary>
        /// Stays null until OpenApplication succeeds in StartApp, and ExitApp sets it back to null;
        /// OpenStream and GetConnectableUsers do nothing without it.
        /// </summary>
        private SKYPEAPILib.App2App _skp_app = null;          // アプリケーションのインスタンス
        /// <summary>
        /// The single current stream. Only _skp_acc_AppStreamOpened sets it; CloseStream or a
        /// matching AppStreamClosed event clears it.
        /// </summary>
        private SKYPEAPILib.App2AppStream _skp_appstream = null; // ストリームオブジェクト
        /// <summary>
        /// With 1, the closed handler reconnects to the same user. With 1 or 2, the close is not
        /// reported to the owner and the next opened stream is reported as reopened. The opened
        /// handler or CancelReopening resets it to 0.
        /// </summary>
        private int _stream_reopening = 0; // 0 - stream closed by unknown
                                           // 1 - stream closed by reopening
                                           // 2 - stream closed by reopen_request

        /// <summary>
        /// Skype制御クラスの状態
        /// </summary>
        public enum SkypeControlStatus
        {
            Idle,
            TryConnect,
            Connected,
            Error,
        }

        /// <summary>
        /// Skype APIのアクセスオブジェクト
        /// </summary>
        public SKYPEAPILib.AccessClass SkypeAPI
        {
            get { return _skp_acc; }
        }

        public SKYPEAPILib.ConversionClass Conversion
        {
            get { return _skp_conv; }
        }
        public SKYPEAPILib.App2AppStream Stream
        {
            get { return _skp_appstream; }
        }
        /// <summary>
        /// Skype制御クラスの状態
        /// </summary>
        public SkypeControlStatus Status
        {
            get { return _status; }
        }
        
        /// <summary>
        /// Skype API に接続 (接続できなければ例外)
        /// </summary>
        public void Connect()
        {
            // The handlers are attached before _skp_acc.Connect is called, so attachment status
            // changes raised after that call reach _skp_acc_APIStatusChanged.
            _skp_acc = new SKYPEAPILib.AccessClass();
            _skp_conv = new SKYPEAPILib.ConversionClass();
            _skp_acc.APIStatusChanged += new APIStatusChangedEventHandler(_skp_acc_APIStatusChanged);
            _skp_acc.ConnectionStatusChanged += new ConnectionStatusChangedEventHandler(_skp_acc_ConnectionStatusChanged);
            _skp_acc.AppStreamOpened += new AppStreamEventHandler(_skp_acc_AppStreamOpened);
            _skp_acc.AppStreamClosed += new AppStreamEventHandler(_skp_acc_AppStreamClosed);
            _skp_acc.AppDataReceived += new AppDataReceivedEventHandler(_skp_acc_AppDataReceived);
            _skp_acc.Connect();
        }

        /// <summary>
        /// 接続可能なユーザのハンドルを取得
        /// </summary>
        /// <returns>ハンドルの文字列コレクション</returns>
        public StringCollection GetConnectableUsers()
        {
            StringCollection sc = new StringCollection();
            // Returns an empty collection when no application is open. On an exception the message
            // goes to the owner as status text, and any handles already collected are still
            // returned.
            if (_skp_app != null)
            {
                try
                {
                    UserCollection userc = _skp_app.ConnectableUsers;
                    foreach (User user in userc)
                    {
                        sc.Add(user.Handle);
                    }
                }
                catch (Exception ex)
                {
                    _owner.OnStatusChanged(ex.Message);
                }

            }
            return sc;
        }

        /// <summary>
        /// ストリームから IDを取り出す
        /// </summary>
        /// <param name="Stream">ストリーム</param>
        /// <returns>IDの文字列</returns>
        static public string GetStreamID(SKYPEAPILib.App2AppStream Stream)
        {
            // The substring starts at the last colon and keeps it, so a StreamID of "abc:1" yields
            // "stream:1".
            return "stream" + Stream.StreamID.Substring(Stream.StreamID.LastIndexOf(':'));
        }


        /// <summary>
        /// アプリケーションの起動
        /// </summary>
        /// <param name="app_name">アプリケーション名</param>
        public void StartApp(String app_name)
        {
            // The first call opens the application by name. Later calls run CreateApplication on
            // the existing object. If opening fails, a message box is shown and _skp_app stays
            // null, so the next call tries OpenApplication again.
            if (_skp_app == null)
            {
                try
                {
                    _skp_app = _skp_acc.OpenApplication(app_name);
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(
                        ex.ToString(), 
                        "Error", 
                        System.Windows.Forms.MessageBoxButtons.OK, 
                        System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
            else
            {
                _skp_app.CreateApplication();
            }
        }

        /// <summary>
        /// アプリケーションの終了
        /// </summary>
        public void ExitApp()
        {
            // Runs only while attached. The stream is closed first so the owner gets
            // OnStreamClosed. Errors are ignored, and _skp_app is cleared even if
            // DeleteApplication throws.
            if ((_skp_app != null) &&
                (_status == SkypeControlStatus.Connected))
            {
                try
                {
                    CloseStream();
                    _skp_app.DeleteApplication();
                }
                catch { }
                _skp_app = null;
            }
        }

        /// <summary>
        /// 接続待ち状態にするメソッド
        /// </summary>
        /// <param name="user_handle">相手のハンドル文字列</param>
        public void OpenStream(String user_handle)
        {
            // Does nothing unless an application is open and the API is attached. No stream is
            // returned here; it arrives later through _skp_acc_AppStreamOpened.
            if ((_skp_app != null) && (_status == SkypeControlStatus.Connected))
            {
                try
                {
                    _skp_app.InitiateConnection(user_handle);
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(
                        ex.ToString(),
                        "Error",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// ストリームを閉じるメソッド
        /// </summary>
        public void CloseStream()
        {
            if (_skp_appstream != null)
            {
                try
                {
                    // The field is cleared and the owner notified only if Disconnect returns
                    // normally. Because the field is then null, the later AppStreamClosed event
                    // for this stream only logs status text.
                    _skp_appstream.Disconnect();
                    _skp_appstream = null;
                    _owner.OnStreamClosed();
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(
                        ex.ToString(),
                        "Error",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// ストリームを閉じてOpenをコールするまでブロック
        /// Closedイベントが呼ばれたときに、Openしたいときにコールすることにより、
        /// 排他的にストリームを再オープンします
        /// </summary>
        public void ReopenStream()
        {
            if (_skp_appstream != null)
            {
                // The flag is set before Disconnect so that the closed handler, on matching the
                // stream ID, reconnects to the same user instead of reporting a close. It is reset
                // to 0 if Disconnect throws.
                _stream_reopening = 1;
                try
                {
                    _skp_appstream.Disconnect();
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(
                        ex.ToString(),
                        "Error",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                    _stream_reopening = 0;
                }
            }
        }

        /// <summary>
        /// 再接続を求めるメソッド 
        /// (相手のReceiveRequestというイベントが発生する)
        /// </summary>
        public void SendReopenRequest()
        {
            if (_skp_appstream != null)
            {
                // Mode 2 makes the closed handler stay silent without reconnecting itself, and the
                // next opened stream is reported as reopened. Write errors are swallowed and the
                // flag stays at 2.
                _stream_reopening = 2;
                try
                {
                    _owner.OnStatusChanged("Sending: ReopenRequest");
                    _skp_appstream.WriteData(DataTransfer.REOPEN_REQUEST);
                }
                catch { }
            }
        }

        /// <summary>
        /// Reopen状態をキャンセルするメソッド
        /// </summary>
        public void CancelReopening()
        {
            // If a pending flag were left set, the next close would be hidden from the owner and
            // the next open would be reported as a reopen.
            _stream_reopening = 0;
            _owner.OnStatusChanged("Reopening: Cancel");
        }


        ////////////////////////////////////////////////////////////////////////
        /////  イベント

        private void _skp_acc_APIStatusChanged(SkypeAPIAttachmentStatus status)
        {
            // Attach success becomes Connected, pending authorization becomes TryConnect,
            // available becomes Idle, and every other status becomes Error.
            switch (status)
            {
                case SkypeAPIAttachmentStatus.apiAttachSuccess:
                    _status = SkypeControlStatus.Connected;
                    break;
                case SkypeAPIAttachmentStatus.apiAttachPendingAuthorization:
                    _status = SkypeControlStatus.TryConnect;
                    break;
                case SkypeAPIAttachmentStatus.apiAttachAvailable:
                    // An "available" notification while authorization is pending does not drop the
                    // state back to Idle.
                    if (_status != SkypeControlStatus.TryConnect)
                    {
                        _status = SkypeControlStatus.Idle;
                    }
                    break;
                default:
                    _status = SkypeControlStatus.Error;
                    break;
            }
            _owner.OnStatusChanged(
                _skp_conv.SkypeAPIAttachmentStatusAsText(status));
            _owner.OnSkypeAttachmentStatusChanged(_status);
            // The owner sees Error once, for this notification only. Status then returns to Idle,
            // so later Connected checks fail until a new attach succeeds.
            if (_status == SkypeControlStatus.Error)
            {
                _status = SkypeControlStatus.Idle;
            }
        }

        private void _skp_acc_ConnectionStatusChanged(
            SKYPEAPILib.SkypeConnectionStatus status)
        {
            _owner.OnStatusChanged(
                _skp_conv.SkypeConnectionStatusAsText(status));
        }

        /// <summary>
        /// ストリームが開いたとき発生するイベント
        /// </summary>
        /// <param name="Application">アプリケーションの名前</param>
        /// <param name="Stream">ストリームオブジェクト</param>
        private void _skp_acc_AppStreamOpened(
            SKYPEAPILib.App2App Application, SKYPEAPILib.App2AppStream Stream)
        {
            // Only one stream is held at a time. A second stream opened while one is held is
            // disconnected, and the owner is not told about it.
            if (_skp_appstream != null)
            {
                try
                {
                    Stream.Disconnect();
                }
                catch { }
                return;
            }
            _skp_appstream = Stream;
            // The reopen flag is used up here, whether it was set by ReopenStream (1) or
            // SendReopenRequest (2).
            if (_stream_reopening > 0)
            {
                _stream_reopening = 0;
                _owner.OnStatusChanged("Stream Reopened: " + GetStreamID(Stream));
                _owner.OnStreamReopened(Stream);
            }
            else
            {
                _owner.OnStatusChanged("Stream Opened: " + GetStreamID(Stream));
                _owner.OnStreamOpened(Stream);
            }
        }

        /// <summary>
        /// ストリームが閉じたとき発生するイベント
        /// </summary>
        /// <param name="Application">アプリケーションの名前</param>
        /// <param name="Stream">ストリームオブジェクト</param>
        private void _skp_acc_AppStreamClosed(
            SKYPEAPILib.App2App Application, SKYPEAPILib.App2AppStream Stream)
        {
            // Only the close of the held stream, matched by StreamID, changes state. Other closes
            // just log status text, for example a rejected extra stream or a stream already
            // cleared by CloseStream.
            if (_skp_appstream != null && _skp_appstream.StreamID == Stream.StreamID)
            {
                _skp_appstream = null;
                if (_stream_reopening == 1)
                {
                    try
                    {
                        // Reconnects to the user of the closed stream. OpenStream does nothing
                        // unless the state is Connected and an application is open; in that case
                        // the flag stays at 1 until CancelReopening.
                        OpenStream(Stream.User.Handle);
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show(
                            ex.ToString(),
                            "Error",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Error);
                    }
                }
                // With the flag at 1 or 2 the owner is not told of the close, because the
                // replacement stream is expected through _skp_acc_AppStreamOpened.
                if (_stream_reopening <= 0)
                {
                    _owner.OnStatusChanged("Stream Closed: " + GetStreamID(Stream));
                    _owner.OnStreamClosed();
                }
            }
            else
            {
                _owner.OnStatusChanged("Stream Closed: " + GetStreamID(Stream));
            }
        }

        /// <summary>
        /// データを受け取ったとき発生するイベント
        /// </summary>
        /// <param name="Stream">送ってきたストリームオブジェクト</param>
        /// <param name="Data">文字列データ</param>
        private void _skp_acc_AppDataReceived(
            App2AppStream Stream, string Data)
        {
            // Incoming text is compared exactly against the DataTransfer control strings, and any
            // other text goes to OnReceived as payload. Only the send request and payload paths
            // pass the stream on, so the owner can reply on it.
            switch (Data)
            {
                case DataTransfer.SEND_REQUEST:
                    _owner.OnReceiveSendRequest(Stream);
                    break;
                case DataTransfer.SEND_REQUEST_ACK:
                    _owner.OnReceiveSendRequestAck();
                    break;
                case DataTransfer.DATA_OK:
                    _owner.OnReceiveDataOK();
                    break;
                case DataTransfer.DATA_ERROR:
                    _owner.OnReceiveDataError();
                    break;
                case DataTransfer.REOPEN_REQUEST:
                    _owner.OnReceiveReopenRequest();
                    break;
                default:
                    _owner.OnReceived(Stream, Data);
                    break;
            }
        }
    }
}
