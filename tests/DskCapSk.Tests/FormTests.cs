using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace DskCapSk.Tests
{
	public class FormTests
	{
		public FormTests()
		{
			Ui.NewWorkFolder();
		}

		[Fact]
		public void MainFormLoadsTextsFromLocalStringAndShowsMessengerStatus()
		{
			Ui.WithMain("alice", form =>
			{
				Assert.Equal("接続", Ui.Find<Button>(form, "button_Connect").Text);
				Assert.Equal("タイマー送信", Ui.Find<CheckBox>(form, "checkBox_TimerSend").Text);
				Assert.Equal("送信停止", Ui.Panel(form, 1).Text);
				Assert.Equal("受信停止", Ui.Panel(form, 2).Text);
				Assert.True(Ui.Find<RadioButton>(form, "radButton_FullScreen").Checked);
				Assert.NotNull(form.Icon);
			});
		}

		[Fact]
		public void LogButtonShowsTheLogWindowAndClosingItUnchecksTheButton()
		{
			Ui.WithMain("alice", form =>
			{
				CheckBox log_button = Ui.Find<CheckBox>(form, "chkBox_ViewLogWin");
				LogForm log = form.OwnedForms.OfType<LogForm>().Single();
				log_button.Checked = true;
				Assert.True(log.Visible);
				log.Close();
				Assert.False(log_button.Checked);
				Assert.False(log.Visible);
			});
		}

		[Fact]
		public void LogStampsLinesWith24HourTimeAndWritesThemToItsFileWhenAsked()
		{
			DskCapSkMainForm form = new DskCapSkMainForm();
			LogForm log = new LogForm(form, Point.Empty);
			TextBox text = Ui.Find<TextBox>(log, "tbox_DbgLog");
			log.Append("first");
			Assert.Empty(Directory.GetFiles("temp", "*.log"));

			text.ContextMenu.MenuItems[4].PerformClick();	// ログをファイルに同時出力
			log.Append("second");

			Match line = Regex.Match(text.Text, @"(\d\d):\d\d:\d\d second\n");
			Assert.True(line.Success, text.Text);
			Assert.Equal(DateTime.Now.ToString("HH"), line.Groups[1].Value);
			Assert.Equal(line.Value, File.ReadAllText(Directory.GetFiles("temp", "*.log").Single()));
			log.Dispose();
			form.Dispose();
		}

		[Fact]
		public void ImageWindowFitsItsClientToTheImageAtTheChosenScaleOrKeepsTheAspect()
		{
			DskCapSkMainForm form = new DskCapSkMainForm();
			ImageWindowForm win = new ImageWindowForm(form, "受信", Point.Empty);
			Menu.MenuItemCollection items = win.ContextMenu.MenuItems;
			items[0].MenuItems[3].PerformClick();	// 50%
			win.Image = new Bitmap(400, 300);
			Assert.Equal(new Size(200, 150), win.ClientSize);
			Assert.Equal("受信 400x300", win.Text);

			items[0].MenuItems[0].PerformClick();	// 任意サイズ
			win.ClientSize = new Size(300, 280);
			items[2].PerformClick();				// アスペクト比を維持する
			Assert.Equal(new Size(300, 225), win.ClientSize);
			win.Dispose();
			form.Dispose();
		}

		[Fact]
		public void AlwaysOnTopMenusToggleTopMost()
		{
			Ui.WithMain("alice", form =>
			{
				form.ContextMenu.MenuItems[0].PerformClick();
				Assert.True(form.TopMost);
				foreach (Form owned in form.OwnedForms)
				{
					Menu menu = owned is LogForm ? Ui.Find<TextBox>(owned, "tbox_DbgLog").ContextMenu : owned.ContextMenu;
					MenuItem top = menu.MenuItems.Cast<MenuItem>().Single(m => m.Text == "常に最前面に表示する");
					top.PerformClick();
					Assert.True(owned.TopMost);
					top.PerformClick();
					Assert.False(owned.TopMost);
				}
				form.ContextMenu.MenuItems[0].PerformClick();
				Assert.False(form.TopMost);
			});
		}
	}
}
