using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DskCapSk.Tests
{
	// Runs the program's forms in a fresh working folder, as the program is started from one.
	public static class Ui
	{
		public static readonly string Run = Guid.NewGuid().ToString("N").Substring(0, 8);

		public static void NewWorkFolder()
		{
			SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
			string folder = Path.Combine(Path.GetTempPath(), "dskcapsk-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(folder, "temp"));
			Environment.CurrentDirectory = folder;
		}

		// Shows a main form attached to the messenger as the given user.
		public static DskCapSkMainForm OpenMain(string handle)
		{
			Environment.SetEnvironmentVariable("SKYPEAPILIB_HANDLE", handle + Run);
			DskCapSkMainForm form = new DskCapSkMainForm();
			form.Show();
			PumpUntil(() => Panel(form, 3).Text == "Skype に接続しました");
			return form;
		}

		// Runs the message loop, as the program's Application.Run does, until done or the time is up.
		public static void PumpUntil(Func<bool> done, int seconds = 30)
		{
			DateTime limit = DateTime.Now.AddSeconds(seconds);
			ApplicationContext loop = new ApplicationContext();
			using (System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer())
			{
				poll.Interval = 10;
				poll.Tick += delegate { if (done() || DateTime.Now >= limit) loop.ExitThread(); };
				poll.Start();
				Application.Run(loop);
			}
			Assert.True(done(), "timed out");
		}

		public static T Find<T>(Control form, string name) where T : Control
		{
			return (T)form.Controls.Find(name, true)[0];
		}

		public static StatusBarPanel Panel(Form form, int index)
		{
			return Find<StatusBar>(form, "statusBar1").Panels[index];
		}

		public static T Field<T>(object owner, string name)
		{
			return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
		}

		public static void SetField(object owner, string name, object value)
		{
			owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(owner, value);
		}

		public static void Call(object owner, string name, params object[] args)
		{
			owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);
		}

		// Opens a stream from a to b with the user list and the 接続 button.
		public static void Connect(DskCapSkMainForm a, DskCapSkMainForm b)
		{
			ComboBox users = Find<ComboBox>(a, "cbBox_UserList");
			Call(users, "OnClick", EventArgs.Empty);
			Assert.Contains("bob" + Run, users.Items.Cast<object>());
			users.SelectedItem = "bob" + Run;
			Find<Button>(a, "button_Connect").PerformClick();
			PumpUntil(() => Panel(a, 0).Text == "bob" + Run && Panel(b, 0).Text == "alice" + Run);
		}

		// Runs the body with a main form attached as the given user, and closes it after it.
		public static void WithMain(string handle, Action<DskCapSkMainForm> body)
		{
			DskCapSkMainForm form = OpenMain(handle);
			try
			{
				body(form);
			}
			finally
			{
				Close(form);
			}
		}

		// Runs the body with alice connected to bob, and closes both after it.
		public static void WithConnectedPair(Action<DskCapSkMainForm, DskCapSkMainForm> body)
		{
			DskCapSkMainForm bob = OpenMain("bob");
			DskCapSkMainForm alice = OpenMain("alice");
			try
			{
				Connect(alice, bob);
				body(alice, bob);
			}
			finally
			{
				Close(alice, bob);
			}
		}

		public static void Close(params Form[] forms)
		{
			foreach (Form form in forms)
				form.Close();
			Application.DoEvents();
		}
	}
}
