/*
 * Holds window and timer preferences in a tree of public-field classes, which XmlSerializer writes
 * to and reads from Settings.xml in the working directory. SettingsSerializer starts with default
 * values; Deserialize replaces them with the file's contents when the file exists, and Serialize
 * overwrites the file with whatever is currently held. SettingSupport reads a form's restored
 * position through GetWindowPlacement, so a minimized or maximized form still reports where it
 * would reappear. Failures are shown in a message box rather than thrown.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using DskCapSk.Capture;

// application : DskCapSk
// class       : Settings
// function    : Setting Values
namespace DskCapSk.IO
{
	public class Settings
	{
		/// <summary>
		/// The initialisers give zero and false defaults when no file exists. XmlSerializer needs
		/// these public fields and the parameterless constructors.
		/// </summary>
		public GlobalSettings	GlobalSettings = new GlobalSettings();
		public ImageWinSettings	RecvWinSettings = new ImageWinSettings();
		public ImageWinSettings	SendWinSettings = new ImageWinSettings();
		public LogWinSettings	LogWinSettings = new LogWinSettings();
	}

	public class GlobalSettings
	{
		public Point	Location;
		public int		SendSizeIndex;			// index value
		public decimal	TimerInterval;
		public bool		ViewRecvWin;
		public bool		ViewSendWin;
		public bool		AlwaysTop;
	}
	public class ImageWinSettings
	{
		public Point	Location;
		public Size		Size;
		public int		WinSizeIndex;			// index value
		public bool		AutoSize;
		public bool		FixAspect;
		public bool		AlwaysTop;
	}
	public class LogWinSettings
	{
		public Point	Location;
		public Size		Size;
		public bool		SaveLogFile;
		public bool		AlwaysTop;
	}

	public class SettingsSerializer
	{
		private const string SettingFileName = "Settings.xml";
		private Settings _settings;

		public SettingsSerializer()
		{
			_settings = new Settings();
		}

		public Settings Settings
		{
			get { return _settings; }
		}

		public void Serialize()
		{
			FileStream fs = null;
			try
			{
				XmlSerializer serializer = new XmlSerializer(typeof(Settings));
				// FileMode.Create truncates an existing file before the new XML is written.
				fs = new FileStream(SettingsSerializer.SettingFileName, FileMode.Create);
				serializer.Serialize(fs, _settings);
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.ToString(), "Error",
					MessageBoxButtons.OK, MessageBoxIcon.Error);
			}finally
			{
				if(fs != null)
					fs.Close();
			}
		}
		/// <summary>
		/// Returns false when the file is missing or cannot be parsed; in both cases the settings
		/// held before remain. _settings is replaced only after deserialisation succeeds.
		/// </summary>
		public bool Deserialize()
		{
			bool flag = false;
			FileStream fs = null;
			try
			{
				if(System.IO.File.Exists(SettingsSerializer.SettingFileName))
				{
					XmlSerializer serializer = new XmlSerializer(typeof(Settings));
					fs = new FileStream(SettingsSerializer.SettingFileName, FileMode.Open);
					_settings = (Settings)serializer.Deserialize(fs);
					flag = true;
				}
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.ToString(), "Error",
					MessageBoxButtons.OK, MessageBoxIcon.Error);
			}finally
			{
				if(fs != null)
					fs.Close();
			}
			return flag;
		}
	}

	public class SettingSupport
	{
		// get Normal Window Location
		public static Point GetNormalWindowLocation(Form form)
		{
			NativeMethods.WINDOWPLACEMENT wi;
			
			wi = new NativeMethods.WINDOWPLACEMENT();
			// The API requires Length to be set to the structure's size before the call.
			wi.Length = Marshal.SizeOf(wi);
			// If the call fails, wi keeps its zeroed fields and the returned point is (0,0).
			NativeMethods.GetWindowPlacement((int)form.Handle, ref wi);

			return new Point(wi.rcNormalPosition.left, wi.rcNormalPosition.top);
		}
		// Native Methods Import
		internal class NativeMethods
		{
			//=====================================================
			// for getting normal position
			//=====================================================
			// window alignment (Left, Top, Right, Bottom)
			[StructLayout(LayoutKind.Sequential)]
			public struct WINDOWPLACEMENT
			{
				public int Length;
				public int flags;
				public int showCmd;
				/// <summary>
				/// The field order and sequential layout must match the Win32 WINDOWPLACEMENT
				/// structure, or the normal-position rectangle is read from the wrong offsets.
				/// </summary>
				public Capture.CaptureRegion.NativeMethods.POINT ptMinPosition;
				public Capture.CaptureRegion.NativeMethods.POINT ptMaxPosition;
				public Capture.CaptureRegion.NativeMethods.RECT rcNormalPosition;
			}

			[DllImport("user32")]
			public static extern bool GetWindowPlacement(int hWnd,
				ref WINDOWPLACEMENT lpwndpl);
		}

	}
}
