/*
 * Captures a rectangle of the desktop through GDI, scales it into a reusable bitmap and, for
 * sending, saves it as JPEG base64 text inside an XML element in a temp file. Received XML strings
 * take the reverse path: the base64 is decoded into a JPEG file, which is then loaded as an Image.
 * CaptureRegion supplies the rectangle: the whole primary screen, a window picked by a point, or a
 * mouse-dragged box whose outline is drawn on the desktop with XOR. Capture and CapturePreview
 * both read CaptureRegion.Region, which throws in Window or Region mode until SetWindow or
 * SetStartPosition and SetEndPosition have run. Encoding and decoding share one 4096-byte staging
 * buffer, so the two must not run at the same time on different threads.
 */
using System;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Xml;

// application : DskCapSk
// class       : CaptureDriver
// function    : Image Capture & Recover
namespace DskCapSk.Capture
{
	public class CaptureDriver
	{
		/// <summary>
		/// Both paths are relative to the current working directory, and the temp folder must
		/// already exist; otherwise the writer or file stream throws, and that error is shown in a
		/// message box.
		/// </summary>
		private const string CaptureXmlFileName = @"temp/TxImageB64.xml";
		private const string ReceiveImageFileName = @"temp/RxImage.jpg";
		private const int StreamBufferSize = 4096;
		/// <summary>
		/// Stays null until a decode succeeds; GetReceiveFileName uses it to tell whether the file
		/// on disk holds a loaded image.
		/// </summary>
		private Image _recv_image = null;
		/// <summary>
		/// Holds the unscaled grab; it is recreated only when the region size changes, so repeated
		/// captures of one size reuse it.
		/// </summary>
		private Image _image_buf;
		/// <summary>
		/// Holds the scaled result; it is replaced whenever the scaled size changes.
		/// </summary>
		private Image _cap_image;
		/// <summary>
		/// Its origin stays at (0,0). Only its size follows the last scaled output, so it serves
		/// both as the size-change check and as the DrawImage target.
		/// </summary>
		private Rectangle _cap_scaled_rect;
		/// <summary>
		/// Chunk buffer reused by both the base64 writer and the base64 reader.
		/// </summary>
		private byte[] _buf = new byte[StreamBufferSize];

		public CaptureDriver()
		{
			// These 1x1 placeholders let the first CaptureDesktop compare sizes and call Dispose
			// without null checks.
			_image_buf = new Bitmap(1, 1);
			_cap_image = new Bitmap(1, 1);
		}

		// public properties
		public string GetCaptureFileName
		{
			get { return CaptureXmlFileName; }
		}
		public string GetReceiveFileName
		{
			get
			{
				// Returns null until a decode has succeeded, or after a decode has failed.
				if(_recv_image == null)
					return null;
				return ReceiveImageFileName;
			}
		}
		public Image GetReceivedImage
		{
			get { return _recv_image; }
		}
		public Image GetCapturedImage
		{
			get { return _cap_image; }
		}

		// Native Methods Import
		internal class NativeMethods
		{
			public const int SRCCOPY = 0x00CC0020;

			[DllImport("user32.dll")]
			public static extern IntPtr GetDesktopWindow();

			[DllImport("user32.dll")]
			public static extern IntPtr GetWindowDC(IntPtr hWnd);

			[DllImport("user32.dll")]
			public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

			[DllImport("gdi32.dll")]
			public static extern ulong BitBlt(IntPtr hDestDC
				, int x, int y, int nWidth
				, int nHeight, IntPtr hSrcDC
				, int xSrc, int ySrc, int dwRop);
		}

		// Capture the region and write it to the file
		public void Capture(CaptureRegion region, float scaling_factor)
		{
			// Reading Region can throw here, before anything is captured or written.
			CaptureDesktop(region.Region, scaling_factor);	// capture to the buffer
			XmlFileEncodeByBase64(_cap_image);				// write buffer to the file
		}
		// Capture to the preview form
		public void CapturePreview(CaptureRegion region, float scaling_factor)
		{
			CaptureDesktop(region.Region, scaling_factor);	// capture to the buffer
		}

		/// <summary>
		/// The scaled size is truncated. For example, an 800x600 rect at 0.5 gives 400x300, and a
		/// 100-wide rect at 0.333 gives 33. A factor that yields a width or height of 0 makes the
		/// Bitmap constructor throw.
		/// </summary>
		private void CaptureDesktop(Rectangle rect, float scaling_factor)
		{
			// check the buffer size
			if((_image_buf.Width != rect.Width) ||
				(_image_buf.Height != rect.Height))
			{
				// Disposing the old bitmap before replacing it frees its GDI+ resources at once
				// instead of at finalization.
				_image_buf.Dispose();
				_image_buf = new Bitmap(rect.Width, rect.Height);
			}

			int width = (int)(rect.Width * scaling_factor);
			int height = (int)(rect.Height * scaling_factor);
			// check the output buffer size
			if((width != _cap_scaled_rect.Width) ||
				(height != _cap_scaled_rect.Height))
			{
				_cap_scaled_rect.Width = width;
				_cap_scaled_rect.Height = height;
				// Any Image obtained earlier from GetCapturedImage is disposed here when the
				// scaled size changes, so callers should read the property again after each
				// capture.
				_cap_image.Dispose();
				_cap_image = new Bitmap(_cap_scaled_rect.Width,
					_cap_scaled_rect.Height);
			}

			// capture to the buffer
			CopyDesktopToBuffer(rect, _image_buf);

			// scaling
			ScalingImage(_image_buf, _cap_image, _cap_scaled_rect);
		}

		// copy the desktop image to the buffer
		private void CopyDesktopToBuffer(Rectangle rect, Image buffer)
		{
			Graphics g = Graphics.FromImage(buffer);
			// While the HDC is held, the Graphics object must not be used for drawing; ReleaseHdc
			// below ends that state.
			IntPtr hdc = g.GetHdc();
			IntPtr desktophDC = NativeMethods.GetWindowDC(NativeMethods.GetDesktopWindow());

			// The buffer is exactly rect-sized, so this copies rect 1:1 from the desktop's screen
			// coordinates into the bitmap at (0,0).
			NativeMethods.BitBlt(hdc, 0, 0, buffer.Width, buffer.Height,
				desktophDC, rect.X, rect.Y, NativeMethods.SRCCOPY);

			// Each device context is released in reverse order of acquisition. The desktop DC is
			// released against the same desktop window handle it came from.
			g.ReleaseHdc(hdc);
			NativeMethods.ReleaseDC(NativeMethods.GetDesktopWindow(), desktophDC);
			g.Dispose();
		}
		
		// scaling
		private void ScalingImage(Image src_image, Image dst_image,
			Rectangle dst_rect)
		{
			Graphics g = Graphics.FromImage(dst_image);
			// DrawImage with a destination rectangle stretches the whole source into it. Because
			// dst_rect covers the full destination bitmap from (0,0), this call does the scaling.
			g.DrawImage(src_image, dst_rect);		// scaling by the DrawImage
			g.Dispose();
		}

		// Encode the image and output to the base64 file
		private void XmlFileEncodeByBase64(Image dst_image)
		{
			MemoryStream ms = null;
			XmlTextWriter xwriter = null;
			BinaryReader reader = null;
			try
			{
				ms = new MemoryStream();

				dst_image.Save(ms, ImageFormat.Jpeg);
				// The stream must be rewound after Save; otherwise the reader starts at the end,
				// reads 0 bytes, and the element is written empty.
				ms.Position = 0;

				xwriter = new XmlTextWriter(CaptureXmlFileName, Encoding.UTF8);
				xwriter.WriteStartDocument();
				xwriter.WriteStartElement("image");

				reader = new BinaryReader(ms);
				int size = 0;
				try
				{
					// Consecutive WriteBase64 calls form one continuous base64 text. The loop
					// stops after the first short read; for example, a 10000-byte JPEG is read as
					// 4096, 4096 and 1808 bytes. When the length is an exact multiple of 4096, the
					// last read returns 0 and writes nothing.
					do
					{
						size = reader.Read(_buf, 0, StreamBufferSize);
						xwriter.WriteBase64(_buf, 0, size);
					}while(size == StreamBufferSize);
				}
				catch(EndOfStreamException)
				{
				}
				finally
				{
					// Running in finally closes the element and the document even if reading fails
					// partway.
					xwriter.WriteEndElement();
					xwriter.WriteEndDocument();
					xwriter.Flush();
				}


			}
			catch(Exception ex)
			{
				// Errors are shown to the user and not rethrown, so Capture returns normally
				// whether or not the file was written.
				System.Windows.Forms.MessageBox.Show(ex.ToString(),
					"Error", System.Windows.Forms.MessageBoxButtons.OK,
					System.Windows.Forms.MessageBoxIcon.Error);
			}finally
			{
				if(reader != null)
					reader.Close();
				if(xwriter != null)
					xwriter.Close();
				if(ms != null)
					ms.Close();
			}
		}
		/// <summary>
		/// The previous image is disposed first because Image.FromFile keeps its file open. Without
		/// this, the FileMode.Create in XmlStringDecode could not reopen the same file. Exceptions
		/// from Image.FromFile are not caught here and reach the caller.
		/// </summary>
		public void DecodeReceivedImage(string data)
		{
			if(_recv_image != null)
				_recv_image.Dispose();

			if(XmlStringDecode(data))
				_recv_image = Image.FromFile(ReceiveImageFileName);
			else
				_recv_image = null;
		}
		// Decode the base64 data
		private bool XmlStringDecode(string xml_string)
		{
			// Becomes true only when the whole decode loop and flush finish without an exception.
			bool flag = false;

			StringReader sr = new StringReader(xml_string);
			FileStream fs = null;
			XmlTextReader xreader = null;
			BinaryWriter writer = null;

			try
			{
				// Read XML
				fs = new FileStream(ReceiveImageFileName, FileMode.Create);
				xreader = new XmlTextReader(sr);
				// Moves to the root element, whose text content ReadBase64 then decodes.
				xreader.MoveToContent();
				
				// Write Image file
				writer = new BinaryWriter(fs);
				
				int size = 0;
				// Decoded bytes go out in 4096-byte chunks until the first short read. A payload
				// of 5000 bytes, for example, is written as 4096 and then 904.
				do
				{
					size = xreader.ReadBase64(_buf, 0, StreamBufferSize);
					writer.Write(_buf, 0, size);
				}while(size == StreamBufferSize);

				writer.Flush();
				flag = true;
			}
			catch(XmlException ex)
			{
				System.Windows.Forms.MessageBox.Show(ex.Message,
					"Error", System.Windows.Forms.MessageBoxButtons.OK,
					System.Windows.Forms.MessageBoxIcon.Error);
			}
			catch(Exception ex)
			{
				System.Windows.Forms.MessageBox.Show(ex.ToString(),
					"Error", System.Windows.Forms.MessageBoxButtons.OK,
					System.Windows.Forms.MessageBoxIcon.Error);
			}finally
			{
				if(writer != null)
					writer.Close();
				if(xreader != null)
					xreader.Close();
				if(fs != null)
					fs.Close();
				sr.Close();
			}
			return flag;
		}
	}
}

// application : DskCapSk
// class       : CaptureRegion
// function    : Capture Region Setting
namespace DskCapSk.Capture
{
	public class CaptureRegion
	{
		/// <summary>
		/// Measured once at construction, from the primary screen only; FullScreen mode always
		/// starts at (0,0).
		/// </summary>
		private readonly int _sc_height;
		private readonly int _sc_width;
		private DskCapSkMainForm _owner;
		private CaptureModes _cap_mode;
		private Rectangle _region;			// rectangle dimension
		/// <summary>
		/// Together with _end_set, this tells whether a drag box is on screen and whether Region
		/// may be read in Region mode.
		/// </summary>
		private bool _start_set = false;	// start position was setted
		private bool _end_set = false;		// end position was setted
		/// <summary>
		/// Zero means no window has been picked.
		/// </summary>
		private int _win_hdl;				// window handle
		private NativeMethods.RECT _win_rect;				// for setting the window

		public CaptureRegion(DskCapSkMainForm owner)
		{
			_owner = owner;
			_sc_width = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
			_sc_height = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;
			// Goes through the property setter so that the flags and _region are initialised the
			// same way as on any later mode change.
			CaptureMode = CaptureModes.FullScreen;
		}

		public CaptureModes CaptureMode
		{
			get { return _cap_mode; }
			set
			{
				// Every mode change discards the picked window and any drag state, even when the
				// same mode is set again.
				_start_set = false;
				_end_set = false;
				_win_hdl = 0;
				_cap_mode = value;

				switch (_cap_mode)
				{
					case CaptureModes.FullScreen:
						// For example, a 1920x1080 primary screen gives the region
						// (0,0,1920,1080).
						_region.X = 0;
						_region.Y = 0;
						_region.Width = _sc_width;
						_region.Height = _sc_height;
						break;
					case CaptureModes.Window:
						ResetRegion();
						break;
					case CaptureModes.Region:
						ResetRegion();
						break;
				}
			}
		}

		public Rectangle Region
		{
			get
			{
				switch (_cap_mode)
				{
					case CaptureModes.FullScreen:
						return _region;
					case CaptureModes.Window:
						// The window rectangle is read again on every access, so a window that has
						// moved or been resized is followed. The getter overwrites _region as a
						// side effect. It throws when no window is picked or when GetWindowRect
						// fails.
						if(_win_hdl != 0 &&
							NativeMethods.GetWindowRect(_win_hdl, ref _win_rect))
						{
							_region.X = _win_rect.left;
							_region.Y = _win_rect.top;
							_region.Width = _win_rect.right - _win_rect.left;
							_region.Height = _win_rect.bottom - _win_rect.top;
							return _region;
						}
						else
							throw new Exception("No Target Window");
					case CaptureModes.Region:
						// Requires both a start point and an end point; a start alone is not
						// enough.
						if(!_start_set || !_end_set)
							throw new Exception("No Region");
						return _region;
					default:
						// Reached only by a CaptureModes value outside the three declared members.
						throw new InvalidOperationException();
				}
			}
		}

		public enum CaptureModes
		{
			FullScreen = 0,
			Window,
			Region
		}

		// Window set alignment (Left, Top, Right, Bottom)
		internal class NativeMethods
		{
			/// <summary>
			/// These layouts match the Win32 POINT and RECT structures. The settings code reuses
			/// them inside WINDOWPLACEMENT.
			/// </summary>
			public struct POINT
			{
				public int x;
				public int y;
			}
			public struct RECT
			{
				public int left;
				public int top;
				public int right;
				public int bottom;
			}

			// for Mouse Event
			public const int MOUSEEVENTF_RIGHTDOWN = 0x0008;
			public const int MOUSEEVENTF_RIGHTUP = 0x0010;

			// for DrawDragBox
			public const int R2_XORPEN = 7;

			// Import Mouse API
			[DllImport("user32.dll")]
			public static extern void mouse_event(int dwFlags, int dx, int dy,
				int dwData, int dwExtraInfo);
			[DllImport("user32.dll")]
			public static extern int GetMessageExtraInfo();

			/// <summary>
			/// Under the XOR mix mode, drawing the same rectangle twice restores the pixels beneath
			/// it. The drag-box methods erase an outline this way.
			/// </summary>
			[DllImport("gdi32.dll")]
			public static extern int SetROP2(IntPtr hdc, int fnDrawMode);
			[DllImport("gdi32.dll")]
			public static extern bool Rectangle(IntPtr hdc, int nLeftRect,
				int nTopRect, int nRightRect, int nBottomRect);

			// window set
			[DllImport("user32.dll")]
			public static extern int WindowFromPoint(POINT point);
			[DllImport("user32.dll")]
			public static extern bool GetWindowRect(int hWnd, ref RECT lpRect);
		}

		/// <summary>
		/// pos is in the owner's client coordinates and is converted to screen coordinates.
		/// WindowFromPoint may return the owner form itself or a child window under that point.
		/// When it returns 0, the earlier handle is kept. A nonzero handle replaces _win_hdl even
		/// if GetWindowRect then fails.
		/// </summary>
		public bool SetWindow(Point pos)
		{
			bool flag = false;
			
			Point pt = _owner.PointToScreen(pos);
			NativeMethods.POINT point = new NativeMethods.POINT();
			point.x = pt.X;
			point.y = pt.Y;
			int window_handle = 
				NativeMethods.WindowFromPoint(point);

			if(window_handle != 0)
			{
				_win_hdl = window_handle;
				if(NativeMethods.GetWindowRect(_win_hdl, ref _win_rect))
					flag = true;
			}

			return flag;
		}

		public void SetStartPosition(Point pos)
		{
			// Only the location is set; width and height keep their old values until
			// SetRectangleSize runs.
			_region.Location = _owner.PointToScreen(pos);

			_start_set = true;
			// Clearing this flag means the next DrawDragBox draws without first XOR-erasing an
			// earlier box.
			_end_set = false;
		}
		public void SetEndPosition(Point pos)
		{
			int saveROP;
			if(!_start_set)
				throw new Exception();
			
			Point pt = _owner.PointToScreen(pos);
			// Width and height are measured from the start point and may be negative here.
			SetRectangleSize(pt);

			_end_set = true;

			// end position set
			IntPtr hdc = CaptureDriver.NativeMethods.GetWindowDC(
				CaptureDriver.NativeMethods.GetDesktopWindow());
			// Draws the final rectangle with XOR; when DrawDragBox last drew this same rectangle,
			// this second pass removes it from the screen.
			saveROP = NativeMethods.SetROP2(hdc, NativeMethods.R2_XORPEN);
			NativeMethods.Rectangle(hdc, _region.Left, _region.Top,
				_region.Right, _region.Bottom);
			NativeMethods.SetROP2(hdc, saveROP);
			CaptureDriver.NativeMethods.ReleaseDC(
				CaptureDriver.NativeMethods.GetDesktopWindow(), hdc);

			// for a invert rectangle setting
			if(this._region.Width < 0)
			{
				_region.X = _region.Right;
				_region.Width = -_region.Width;
			}
			if(this._region.Height < 0)
			{
				_region.Y = _region.Bottom;
				_region.Height = -_region.Height;
			}
		}

		public void DrawDragBox(Point pos)
		{
			int saveROP;

			// Moves before a start point are ignored.
			if(!_start_set)
				return;

			IntPtr hdc = CaptureDriver.NativeMethods.GetWindowDC(
				CaptureDriver.NativeMethods.GetDesktopWindow());
			saveROP = NativeMethods.SetROP2(hdc, NativeMethods.R2_XORPEN);

			// clear the dragging box
			if(_end_set)
			{
				NativeMethods.Rectangle(hdc,
					_region.Left, _region.Top,
					_region.Right, _region.Bottom);
			}

			// draw the dragging box
			Point pt = _owner.PointToScreen(pos);
			SetRectangleSize(pt);
			// Marks the region as complete even without SetEndPosition, so Region mode can be read
			// after a drag alone.
			_end_set = true;

			NativeMethods.Rectangle(hdc,
				_region.Left, _region.Top,
				_region.Right, _region.Bottom);

			NativeMethods.SetROP2(hdc, saveROP);
			CaptureDriver.NativeMethods.ReleaseDC(
				CaptureDriver.NativeMethods.GetDesktopWindow(), hdc);
		}
		
		// support function
		public void ClearDragBox()
		{
			// Acts only when a box has been drawn. It XOR-draws the current rectangle once, which
			// removes it only if it is on screen at exactly this size.
			if(!_start_set || !_end_set)
				return;

			IntPtr hdc = CaptureDriver.NativeMethods.GetWindowDC(
				CaptureDriver.NativeMethods.GetDesktopWindow());
			int saveROP = NativeMethods.SetROP2(hdc, NativeMethods.R2_XORPEN);
			NativeMethods.Rectangle(hdc,
				_region.Left, _region.Top,
				_region.Right, _region.Bottom);
			NativeMethods.SetROP2(hdc, saveROP);
			CaptureDriver.NativeMethods.ReleaseDC(
				CaptureDriver.NativeMethods.GetDesktopWindow(), hdc);
		}
		private void SetRectangleSize(Point end)
		{
			// Rectangle Dimension Initialize
			int x = end.X - _region.X;
			// Example: with a start x of 100, an end x of 101 gives 1, which is raised to 2. An
			// end x of 99 gives -1, which also becomes +2, so tiny drags always become positive.
			int y = end.Y - _region.Y;

			// Sizes are kept at 2 pixels or more either way; a drag behind the start point gives a
			// negative size, which SetEndPosition turns over.
			if (Math.Abs(x) < 2)
				x = 2;
			if (Math.Abs(y) < 2)
				y = 2;

			_region.Width = x;
			_region.Height = y;
		}
		private void ResetRegion()
		{
			// A 1x1 placeholder at the origin, used until a window or drag sets a real region.
			_region.X = 0;
			_region.Y = 0;
			_region.Width = 1;
			_region.Height = 1;
		}
		
		public static void SetMouseRButtonDown()
		{
			// Set Mouse Event
			CaptureRegion.NativeMethods.mouse_event(
				CaptureRegion.NativeMethods.MOUSEEVENTF_RIGHTDOWN,
				0, 0, 0, CaptureRegion.NativeMethods.GetMessageExtraInfo());
		}
		public static void SetMouseRButtonUp()
		{
			// Set Mouse Event
			CaptureRegion.NativeMethods.mouse_event(
				CaptureRegion.NativeMethods.MOUSEEVENTF_RIGHTUP,
				0, 0, 0, CaptureRegion.NativeMethods.GetMessageExtraInfo());
		}
	}
}
