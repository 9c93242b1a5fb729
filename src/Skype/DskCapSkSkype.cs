/*
 * Carries an image between two instances as plain-text messages over an App2AppStream.
 * DataTransfer is the receiving side: it gathers the text between START_IMAGE and END_IMAGE into
 * one string and sends short signals back. DataTransferThread is the sending side. Its SendThread
 * is meant to run on its own thread and waits on a locked queue that other threads fill through
 * StartSending, Exit and the reply callbacks. For each transfer it streams the capture file in
 * 4096-character chunks and waits for the peer's reply after every message. It reports the outcome
 * to the owner form through BeginInvoke.
 */
using System;
using System.Text;
using System.IO;
using System.Collections;
using System.Threading;
using SKYPEAPILib;

// application : DskCapSk
// class       : DataTransfer
// function    : Application Communication
namespace DskCapSk.Skype
{
	// Direct Thread Version
	public class DataTransfer
	{
		public const string SEND_REQUEST = "SEND_REQUEST";
		public const string SEND_REQUEST_ACK = "SEND_REQUEST_ACK";
		public const string START_IMAGE = "START_IMAGE";
		public const string END_IMAGE = "END_IMAGE";
		public const string DATA_OK = "DATA_OK";
		public const string DATA_ERROR = "DATA_ERROR";
		public const string REOPEN_REQUEST = "REOPEN_REQUEST";

		/// <summary>
		/// True only between START_IMAGE and END_IMAGE.
		/// </summary>
		private bool _receiving = false;
		private StringBuilder	_sb = new StringBuilder();

		public DataTransfer()
		{
		}

		public bool Receiving
		{
			get { return _receiving; }
		}
		public string GetReceivedData
		{
			get { return _sb.ToString(); }
		}

		public void SendRequest(App2AppStream stream)
		{
			SendMessage(stream, SEND_REQUEST);
		}
		public void SendRequestAck(App2AppStream stream)
		{
			SendMessage(stream, SEND_REQUEST_ACK);
		}
		public void SendDataOK(App2AppStream stream)
		{
			SendMessage(stream, DATA_OK);
		}
		public void SendDataError(App2AppStream stream)
		{
			SendMessage(stream, DATA_ERROR);
		}

		// return true：データ受信完了
		// return false：信号受信 or 受信途中
		// 例外：エラー終了
		public bool ReceiveData(string data)
		{
			// A new START_IMAGE discards any partial data. For example, START_IMAGE, "abc", "def"
			// and END_IMAGE return false, false, false and then true, and GetReceivedData gives
			// "abcdef".
			if(data == START_IMAGE)
			{
				_receiving = true;
				_sb.Remove(0, _sb.Length);
			}
			else if(data == END_IMAGE)
			{
				// An END_IMAGE, or any data, arriving outside a transfer throws.
				if(_receiving)
				{
					_receiving = false;
					return true;
				}
				else	// Data Error
					throw new Exception("Data Error");
			}
			else
			{
				if(_receiving)
					_sb.Append(data);
				else	// Data Error
					throw new Exception("Data Error");
			}
			return false;
		}
		public void StopReceiving()
		{
			_receiving = false;
			_sb.Remove(0, _sb.Length);
		}

		private void SendMessage(App2AppStream stream, string message)
		{
			try
			{
				// Any exception from WriteData is caught and dropped, so the signal-sending
				// methods never throw.
				stream.WriteData(message);
			}
			catch
			{
			}
		}
	}

	public class DataTransferThread
	{
		private DskCapSkMainForm _owner;
		private string _filename;
		private App2AppStream _stream;
		private StringBuilder _sb = null;
		/// <summary>
		/// Serves as both the command queue and the monitor object for every wait and pulse.
		/// </summary>
		private Queue _msg_que = new Queue();
		private bool _end = false;

		private const int BufferSize = 4096;
		private static char[] _buffer = new Char[BufferSize];

		// message name
		public const int RequestTimelimit = 10000;		// miri sec
		/// <summary>
		/// RequestTimelimit bounds the replies to START_IMAGE and END_IMAGE; DataTimelimit bounds
		/// the reply to each data chunk.
		/// </summary>
		public const int DataTimelimit = 20000;			// miri sec
		public const string START_SENDING = "START_SENDING";
		public const string DATA_OK = "DATA_OK";
		public const string DATA_ERROR = "DATA_ERROR";
		public const string CANCEL = "CANCEL";
		public const string EXIT = "EXIT";

		public DataTransferThread(DskCapSkMainForm owner, string filename,
			App2AppStream stream)
		{
			_owner = owner;
			_filename = filename;
			_stream = stream;
			_sb = new StringBuilder(BufferSize);
		}

		public App2AppStream Stream
		{
			set { _stream = value; }
		}

		// Thread Run Function
		public void SendThread()
		{
			// The lock is held for the whole loop except inside Monitor.Wait. Send and
			// WaitResponse take the same lock again, which Monitor allows, and Wait releases every
			// level of it, so PutQueueMessage can still run.
			lock(_msg_que)
			{
				while(!_end)
				{
					// The wait runs with the lock released. A message queued before this thread
					// waits is taken without waiting, since its pulse found no waiter.
					if(_msg_que.Count == 0)
						Monitor.Wait(_msg_que);

					string cmd;
					// GetQueueMessage returns the string "Empty" rather than null for an empty
					// queue, and the switch treats that value as unknown.
					if((cmd = GetQueueMessage()) != null)
					{
						switch(cmd)
						{
							case START_SENDING:
								Send();
								break;
							case EXIT:
								_end = true;
								break;
							default:	// Unknown
								break;
						}
					}
				}
			}
		}

		private void Send()
		{
			StreamReader	sr = null;
			int	c_read;
			int i;

			lock(_msg_que)
			{
				try
				{
					// Example: a 9000-character file is sent as chunks of 4096, 4096 and 808
					// characters, each followed by a wait of up to 20 s. A file that is an exact
					// multiple of 4096 ends with an empty chunk.
					sr = new StreamReader(_filename);

					SendMessage(DataTransfer.START_IMAGE);
					// A reply other than DATA_OK, or a timeout, throws and ends the transfer
					// through the catch below.
					WaitResponse(DataTransferThread.RequestTimelimit);

					// Send the Data
					c_read = 0;
					do
					{
						_sb.Remove(0, _sb.Length);
						c_read = sr.ReadBlock(_buffer, 0, BufferSize);
						for(i = 0; i < c_read; i++)
							_sb.Append(_buffer[i]);
						try
						{
							_stream.WriteData(_sb.ToString());
						}
						catch
						{
							// Unlike SendMessage, a failed chunk write is rethrown, which aborts
							// the transfer.
							throw;
						}
						WaitResponse(DataTransferThread.DataTimelimit);
					}while(c_read == BufferSize);

					SendMessage(DataTransfer.END_IMAGE);

					WaitResponse(DataTransferThread.RequestTimelimit);
					sr.Close();

					// The success callback runs on the form's UI thread; BeginInvoke does not wait
					// for it.
					_owner.BeginInvoke(new System.Windows.Forms.MethodInvoker(_owner.OnSendingDone));
				}
				catch(Exception ex)
				{
					// Every failure path, whether a timeout, DATA_ERROR, CANCEL, EXIT or a write
					// error, ends here and passes only ex.Message to the form.
					if(sr != null)
						sr.Close();
					_owner.BeginInvoke(new Action<string>(_owner.OnSendingError), ex.Message);
				}
			}
		}
		private void WaitResponse(int limit_time)
		{
			lock(_msg_que)
			{
				// A message queued while this thread was not waiting is taken without waiting,
				// since its pulse found no waiter.
				if(_msg_que.Count == 0 &&
					!System.Threading.Monitor.Wait(_msg_que, limit_time))
					// Timeout
					throw new Exception("Response Timeout");

				string cmd;
				// Exactly one message is consumed per wait, and anything other than DATA_OK aborts
				// the transfer.
				if((cmd = GetQueueMessage()) != null)
				{
					switch(cmd)
					{
						case DataTransferThread.DATA_OK:
							return;
						case DataTransferThread.DATA_ERROR:
							throw new Exception("Data Error");
						case DataTransferThread.CANCEL:	// Cancel
							throw new Exception("Cancel");
						case DataTransferThread.EXIT:	// Exit
							// Setting _end also stops SendThread's loop once Send returns.
							_end = true;
							throw new Exception("Exit");
						default:	// Unknown
							break;
					}
					
				}
				throw new Exception("Unknown");	// Unknown
			}
		}

		// Data Sending
		public void StartSending()
		{
			PutQueueMessage(START_SENDING);
		}
		public void Exit()
		{
			PutQueueMessage(EXIT);
		}

		// CallBack from DskCapSkMainForm
		internal void OnReceiveDataOK()
		{
			// The form calls this when the peer's DATA_OK arrives, which wakes the pending
			// WaitResponse.
			PutQueueMessage(DATA_OK);
		}
		internal void OnReceiveDataError()
		{
			PutQueueMessage(DATA_ERROR);
		}
		internal void CancelSending()
		{
			PutQueueMessage(CANCEL);
		}

		private void PutQueueMessage(string message)
		{
			lock(_msg_que)
			{
				// Enqueue and Pulse both run under the lock, so a waiter cannot miss the message
				// between its Count check and its Wait.
				_msg_que.Enqueue(message);
				Monitor.Pulse(_msg_que);
			}
		}
		private string GetQueueMessage()
		{
			// Always called with _msg_que already locked by the caller.
			if(_msg_que.Count > 0)
				return (string)_msg_que.Dequeue();
			return "Empty";
		}
		private void SendMessage(string message)
		{
			try
			{
				_stream.WriteData(message);
			}
			catch
			{
			}
		}
	}
}
