// Stand-in for the messenger client's COM API (SKYPEAPILib), which can't be had here.
// It is not the messenger: each running copy of the program is one user, whose handle is
// the environment variable SKYPEAPILIB_HANDLE (the login name when unset). An application
// opened under a name listens on a loopback TCP port, recorded in the file
// <temp>/SKYPEAPILib/<application>/<handle> ("port pid"); another copy that has the same
// application open connects there to open an app-to-app stream. Only the members that the
// program calls are here. Events are raised on the thread that created the AccessClass.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SKYPEAPILib
{
	public enum SkypeAPIAttachmentStatus
	{
		apiAttachUnknown = -1,
		apiAttachSuccess = 0,
		apiAttachPendingAuthorization = 1,
		apiAttachRefused = 2,
		apiAttachNotAvailable = 3,
		apiAttachAvailable = 0x8001
	}

	public enum SkypeConnectionStatus
	{
		conUnknown = -1,
		conOffline = 0,
		conConnecting = 1,
		conPausing = 2,
		conOnline = 3
	}

	public delegate void APIStatusChangedEventHandler(SkypeAPIAttachmentStatus Status);
	public delegate void ConnectionStatusChangedEventHandler(SkypeConnectionStatus Status);
	public delegate void AppStreamEventHandler(App2App Application, App2AppStream Stream);
	public delegate void AppDataReceivedEventHandler(App2AppStream Stream, string Data);

	public class AccessClass
	{
		public event APIStatusChangedEventHandler APIStatusChanged;
		public event ConnectionStatusChangedEventHandler ConnectionStatusChanged;
		public event AppStreamEventHandler AppStreamOpened;
		public event AppStreamEventHandler AppStreamClosed;
		public event AppDataReceivedEventHandler AppDataReceived;

		private readonly SynchronizationContext _context;
		internal readonly string Handle;

		public AccessClass()
		{
			_context = SynchronizationContext.Current ?? new SynchronizationContext();
			Handle = Environment.GetEnvironmentVariable("SKYPEAPILIB_HANDLE");
			if (string.IsNullOrEmpty(Handle))
				Handle = Environment.UserName;
		}

		public void Connect()
		{
			Post(delegate
			{
				if (APIStatusChanged != null)
					APIStatusChanged(SkypeAPIAttachmentStatus.apiAttachSuccess);
				if (ConnectionStatusChanged != null)
					ConnectionStatusChanged(SkypeConnectionStatus.conOnline);
			});
		}

		public App2App OpenApplication(string name)
		{
			App2App app = new App2App(this, name);
			app.CreateApplication();
			return app;
		}

		internal void Post(SendOrPostCallback callback)
		{
			_context.Post(callback, null);
		}

		internal void RaiseStreamOpened(App2App app, App2AppStream stream)
		{
			Post(delegate { if (AppStreamOpened != null) AppStreamOpened(app, stream); });
		}

		internal void RaiseStreamClosed(App2App app, App2AppStream stream)
		{
			Post(delegate { if (AppStreamClosed != null) AppStreamClosed(app, stream); });
		}

		internal void RaiseDataReceived(App2AppStream stream, string data)
		{
			Post(delegate { if (AppDataReceived != null) AppDataReceived(stream, data); });
		}
	}

	public class ConversionClass
	{
		public string SkypeAPIAttachmentStatusAsText(SkypeAPIAttachmentStatus status)
		{
			return "API Attachment: " + status.ToString().Substring("apiAttach".Length);
		}

		public string SkypeConnectionStatusAsText(SkypeConnectionStatus status)
		{
			return "Connection: " + status.ToString().Substring("con".Length);
		}
	}

	public class User
	{
		private readonly string _handle;

		internal User(string handle)
		{
			_handle = handle;
		}

		public string Handle
		{
			get { return _handle; }
		}
	}

	public class UserCollection : IEnumerable
	{
		private readonly ArrayList _users = new ArrayList();

		internal void Add(User user)
		{
			_users.Add(user);
		}

		public IEnumerator GetEnumerator()
		{
			return _users.GetEnumerator();
		}
	}

	public class App2App
	{
		private static int _last_stream_number = 0;
		private readonly AccessClass _access;
		private readonly string _folder;
		private TcpListener _listener;

		internal App2App(AccessClass access, string name)
		{
			_access = access;
			_folder = Path.Combine(Path.Combine(Path.GetTempPath(), "SKYPEAPILib"), name);
		}

		private string HandleFile(string handle)
		{
			return Path.Combine(_folder, handle);
		}

		// The users whose copy has this application open now: their file names a live process.
		public UserCollection ConnectableUsers
		{
			get
			{
				UserCollection users = new UserCollection();
				foreach (string file in Directory.GetFiles(_folder))
				{
					string handle = Path.GetFileName(file);
					if (handle != _access.Handle && ReadPort(handle) > 0)
						users.Add(new User(handle));
				}
				return users;
			}
		}

		private int ReadPort(string handle)
		{
			try
			{
				string[] fields = File.ReadAllText(HandleFile(handle)).Split(' ');
				Process.GetProcessById(int.Parse(fields[1]));
				return int.Parse(fields[0]);
			}
			catch (Exception)
			{
				return 0;
			}
		}

		public void CreateApplication()
		{
			if (_listener != null)
				return;
			_listener = new TcpListener(IPAddress.Loopback, 0);
			_listener.Start();
			Directory.CreateDirectory(_folder);
			File.WriteAllText(HandleFile(_access.Handle), string.Format("{0} {1}",
				((IPEndPoint)_listener.LocalEndpoint).Port, Process.GetCurrentProcess().Id));
			TcpListener listener = _listener;
			StartThread(delegate
			{
				try
				{
					while (true)
						Accept(listener.AcceptTcpClient());
				}
				catch (SocketException)
				{
				}
				catch (ObjectDisposedException)
				{
				}
			});
		}

		public void DeleteApplication()
		{
			if (_listener == null)
				return;
			_listener.Stop();
			_listener = null;
			File.Delete(HandleFile(_access.Handle));
		}

		// The caller sends its handle and the stream's ID first; then both sides hold the stream.
		public void InitiateConnection(string handle)
		{
			int port = ReadPort(handle);
			if (port == 0)
				throw new InvalidOperationException("User not connectable: " + handle);
			TcpClient client = new TcpClient();
			client.Connect(IPAddress.Loopback, port);
			string id = _access.Handle + ":" + Interlocked.Increment(ref _last_stream_number);
			App2AppStream stream = new App2AppStream(_access, this, client, id, handle);
			stream.WriteData(_access.Handle);
			stream.WriteData(id);
			stream.Start();
		}

		private void Accept(TcpClient client)
		{
			try
			{
				BinaryReader reader = new BinaryReader(client.GetStream(), Encoding.UTF8);
				string handle = reader.ReadString();
				string id = reader.ReadString();
				new App2AppStream(_access, this, client, id, handle).Start();
			}
			catch (IOException)
			{
				client.Close();
			}
		}

		internal static void StartThread(ThreadStart start)
		{
			Thread thread = new Thread(start);
			thread.IsBackground = true;
			thread.Start();
		}
	}

	public class App2AppStream
	{
		private readonly AccessClass _access;
		private readonly App2App _app;
		private readonly TcpClient _client;
		private readonly BinaryWriter _writer;
		private readonly string _id;
		private readonly User _user;
		private int _closed = 0;
		private readonly ManualResetEvent _ended = new ManualResetEvent(false);

		internal App2AppStream(AccessClass access, App2App app, TcpClient client, string id,
			string handle)
		{
			_access = access;
			_app = app;
			_client = client;
			_writer = new BinaryWriter(client.GetStream(), Encoding.UTF8);
			_id = id;
			_user = new User(handle);
		}

		public string StreamID
		{
			get { return _id; }
		}

		public User User
		{
			get { return _user; }
		}

		// Opened is posted before the reader starts, so it reaches the program before any data.
		internal void Start()
		{
			_access.RaiseStreamOpened(_app, this);
			App2App.StartThread(delegate
			{
				try
				{
					BinaryReader reader = new BinaryReader(_client.GetStream(), Encoding.UTF8);
					while (true)
						_access.RaiseDataReceived(this, reader.ReadString());
				}
				catch (Exception)
				{
				}
				_ended.Set();
				Close();
			});
		}

		public void WriteData(string data)
		{
			lock (_writer)
			{
				_writer.Write(data);
				_writer.Flush();
			}
		}

		// The other side closes when it sees the end and has posted its AppStreamClosed, so
		// whatever this side does after Disconnect reaches it after that event.
		public void Disconnect()
		{
			try
			{
				_client.Client.Shutdown(SocketShutdown.Send);
			}
			catch (SocketException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
			_ended.WaitOne(1000);
			Close();
		}

		private void Close()
		{
			if (Interlocked.Exchange(ref _closed, 1) != 0)
				return;
			_access.RaiseStreamClosed(_app, this);
			_client.Close();
		}
	}
}
