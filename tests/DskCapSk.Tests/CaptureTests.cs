using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using DskCapSk.Capture;
using Xunit;

namespace DskCapSk.Tests
{
	public class CaptureTests
	{
		public CaptureTests()
		{
			Ui.NewWorkFolder();
		}

		private static Form ShowPatch(Color color, Rectangle bounds)
		{
			Form patch = new Form();
			patch.FormBorderStyle = FormBorderStyle.None;
			patch.StartPosition = FormStartPosition.Manual;
			patch.ShowInTaskbar = false;
			patch.BackColor = color;
			patch.Bounds = bounds;
			patch.Show();
			DateTime until = DateTime.Now.AddMilliseconds(500);
			Ui.PumpUntil(() => DateTime.Now > until);
			return patch;
		}

		[Fact]
		public void FullScreenCaptureAtHalfScaleHoldsTheScreen()
		{
			Form patch = ShowPatch(Color.Red, new Rectangle(600, 400, 200, 100));
			DskCapSkMainForm form = new DskCapSkMainForm();
			CaptureDriver driver = new CaptureDriver();
			driver.CapturePreview(new CaptureRegion(form), 0.5f);

			Bitmap image = (Bitmap)driver.GetCapturedImage;
			Size screen = Screen.PrimaryScreen.Bounds.Size;
			Assert.Equal(new Size(screen.Width / 2, screen.Height / 2), image.Size);
			Assert.Equal(Color.Red.ToArgb(), image.GetPixel(350, 225).ToArgb());
			Assert.NotEqual(Color.Red.ToArgb(), image.GetPixel(290, 225).ToArgb());
			patch.Dispose();
			form.Dispose();
		}

		[Fact]
		public void WindowModeTakesTheRectangleOfTheWindowUnderThePoint()
		{
			Form patch = ShowPatch(Color.Blue, new Rectangle(600, 400, 120, 80));
			DskCapSkMainForm form = Ui.OpenMain("carol");
			try
			{
				CaptureRegion region = Ui.Field<CaptureRegion>(form, "_cap_region");
				region.CaptureMode = CaptureRegion.CaptureModes.Window;
				Exception error = Assert.Throws<Exception>(() => region.Region);
				Assert.Equal("No Target Window", error.Message);

				Assert.True(region.SetWindow(form.PointToClient(new Point(650, 430))));
				Assert.Equal(new Rectangle(600, 400, 120, 80), region.Region);
			}
			finally
			{
				patch.Dispose();
				Ui.Close(form);
			}
		}

		[Fact]
		public void RegionModeTakesTheDragInScreenCoordinates()
		{
			Ui.WithMain("carol", form =>
			{
				CaptureRegion region = Ui.Field<CaptureRegion>(form, "_cap_region");
				Point origin = form.PointToScreen(Point.Empty);
				Assert.Equal(new Rectangle(0, 0, Screen.PrimaryScreen.Bounds.Width,
					Screen.PrimaryScreen.Bounds.Height), region.Region);

				region.CaptureMode = CaptureRegion.CaptureModes.Region;
				Assert.Equal("No Region", Assert.Throws<Exception>(() => region.Region).Message);
				Assert.Throws<Exception>(() => region.SetEndPosition(new Point(5, 5)));
				region.SetStartPosition(new Point(10, 20));
				Assert.Equal("No Region", Assert.Throws<Exception>(() => region.Region).Message);

				region.DrawDragBox(new Point(60, 40));
				region.SetEndPosition(new Point(110, 70));
				Assert.Equal(new Rectangle(origin.X + 10, origin.Y + 20, 100, 50), region.Region);

				// A drag up and to the left of the start takes the dragged rectangle.
				region.SetStartPosition(new Point(50, 50));
				region.DrawDragBox(new Point(45, 40));
				region.SetEndPosition(new Point(40, 30));
				Assert.Equal(new Rectangle(origin.X + 40, origin.Y + 30, 10, 20), region.Region);
			});
		}

		[Fact]
		public void ClosingSavesSettingsThatTheNextStartRestores()
		{
			DskCapSkMainForm form = Ui.OpenMain("carol");
			form.Location = new Point(123, 145);
			Ui.Find<ComboBox>(form, "cbBox_ImageSize").SelectedIndex = 8;
			DateTime until = DateTime.Now.AddMilliseconds(300);
			Ui.PumpUntil(() => DateTime.Now > until);
			Ui.Close(form);

			Ui.WithMain("carol", restored =>
			{
				Assert.Equal(new Point(123, 145), restored.Location);
				Assert.Equal(8, Ui.Find<ComboBox>(restored, "cbBox_ImageSize").SelectedIndex);
			});
		}
	}
}
