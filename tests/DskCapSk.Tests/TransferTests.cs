using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using DskCapSk.Capture;
using DskCapSk.Skype;
using SKYPEAPILib;
using Xunit;

namespace DskCapSk.Tests
{
	public class TransferTests
	{
		public TransferTests()
		{
			Ui.NewWorkFolder();
		}

		private static Size Scaled(float factor)
		{
			Size screen = Screen.PrimaryScreen.Bounds.Size;
			return new Size((int)(screen.Width * factor), (int)(screen.Height * factor));
		}

		private static string Log(DskCapSkMainForm form)
		{
			return Ui.Find<TextBox>(Ui.Field<LogForm>(form, "_log_win"), "tbox_DbgLog").Text;
		}

		// Sends one capture from a and waits until b's 受信 window shows an image of that size.
		private static void SendAndReceive(DskCapSkMainForm a, DskCapSkMainForm b, Action send, Size size)
		{
			ImageWindowForm received = Ui.Field<ImageWindowForm>(b, "_recv_win");
			received.Image = new Bitmap(1, 1);
			send();
			Ui.PumpUntil(() => received.Image.Size == size && Log(a).EndsWith("Sending: Done\n"));
			Assert.True(received.Visible);
			Assert.Equal(size, Image.FromFile("temp/RxImage.jpg").Size);
		}

		[Fact]
		public void CaptureAndSendReachesTheOtherSideAtTheChosenScale()
		{
			Ui.WithConnectedPair((alice, bob) =>
			{
			// Alice's log window is shown and full, so the sending thread's last line scrolls it.
			Ui.Find<CheckBox>(alice, "chkBox_ViewLogWin").Checked = true;
			for (int i = 0; i < 40; i++)
				Ui.Field<LogForm>(alice, "_log_win").Append("line " + i);
			SendAndReceive(alice, bob, Ui.Find<Button>(alice, "button_CaptureSend").PerformClick, Scaled(0.5f));
			Assert.Contains("Sending: Request\n", Log(alice));
			Assert.Contains("Received: Request/Sending: Ack\n", Log(bob));
			Assert.Contains("Receiving: Done\n", Log(bob));

			Ui.Find<ComboBox>(bob, "cbBox_ImageSize").SelectedIndex = 8;	// 20%
			SendAndReceive(bob, alice, Ui.Find<Button>(bob, "button_CaptureSend").PerformClick, Scaled(0.2f));
			});
		}

		[Fact]
		public void TimerSendingSendsEveryIntervalUntilStopped()
		{
			Ui.WithConnectedPair((alice, bob) =>
			{
			// The two warnings were answered in an earlier run of the timer.
			Ui.SetField(alice, "_warning", false);
			Ui.SetField(alice, "_warn_tm", false);
			Ui.Find<NumericUpDown>(alice, "numUD_Interval").Value = 20;
			CheckBox timer = Ui.Find<CheckBox>(alice, "checkBox_TimerSend");
			SendAndReceive(alice, bob, () => timer.Checked = true, Scaled(0.5f));
			Assert.Equal("タイマー停止", timer.Text);
			Assert.Equal("定期送信", Ui.Panel(alice, 1).Text);

			timer.Checked = false;
			Assert.False(Ui.Field<System.Timers.Timer>(alice, "timer_Capture").Enabled);
			Assert.Equal("送信停止", Ui.Panel(alice, 1).Text);
			});
		}

		[Fact]
		public void AReopenRequestAfterARequestTimeoutReopensTheStream()
		{
			Ui.WithConnectedPair((alice, bob) =>
			{
			Ui.Call(alice, "timer_SendRequest_Tick", null, EventArgs.Empty);
			Ui.PumpUntil(() => Log(alice).Contains("Stream Reopened") && Log(bob).Contains("Stream Reopened"));
			Assert.Contains("Received: ReopenRequest", Log(bob));
			Assert.Equal("alice" + Ui.Run, Ui.Panel(bob, 0).Text);

			SendAndReceive(alice, bob, Ui.Find<Button>(alice, "button_CaptureSend").PerformClick, Scaled(0.5f));
			});
		}

		[Fact]
		public void AChunkThatFailsToParseLeavesTheReceiveToTheDataTimeout()
		{
			Ui.WithConnectedPair((alice, bob) =>
			{
			App2AppStream stream = Ui.Field<SkypeControl>(bob, "_skp_ctrl").Stream;
			Ui.Field<System.Windows.Forms.Timer>(bob, "timer_RecvData").Interval = 1000;
			Ui.Call(bob, "OnReceiveSendRequest", stream);
			Ui.Call(bob, "OnReceived", stream, "not an image");
			Ui.PumpUntil(() => Log(bob).EndsWith("Receiving: Data Timeout\n"));
			SendAndReceive(bob, alice, Ui.Find<Button>(bob, "button_CaptureSend").PerformClick, Scaled(0.5f));
			});
		}

		[Fact]
		public void MessagesQueuedBeforeTheSendingThreadWaitsAreTaken()
		{
			DataTransferThread transfer = new DataTransferThread(null, "temp/TxImageB64.xml", null);
			Ui.Call(transfer, "OnReceiveDataOK");
			Ui.Call(transfer, "WaitResponse", 100);	// the reply came before the wait for it
			transfer.Exit();
			Thread thread = new Thread(transfer.SendThread);
			thread.IsBackground = true;
			thread.Start();
			Assert.True(thread.Join(5000));
		}

		[Fact]
		public void ReceiveDataCollectsOnlyBetweenStartAndEnd()
		{
			DataTransfer transfer = new DataTransfer();
			Assert.Equal("Data Error", Assert.Throws<Exception>(() => transfer.ReceiveData("abc")).Message);
			Assert.Equal("Data Error", Assert.Throws<Exception>(() => transfer.ReceiveData(DataTransfer.END_IMAGE)).Message);

			Assert.False(transfer.ReceiveData(DataTransfer.START_IMAGE));
			Assert.False(transfer.ReceiveData("lost"));
			Assert.False(transfer.ReceiveData(DataTransfer.START_IMAGE));
			Assert.False(transfer.ReceiveData("ab"));
			Assert.False(transfer.ReceiveData("cd"));
			Assert.True(transfer.Receiving);
			Assert.True(transfer.ReceiveData(DataTransfer.END_IMAGE));
			Assert.Equal("abcd", transfer.GetReceivedData);
			Assert.False(transfer.Receiving);
		}

		[Fact]
		public void ACapturedFileDecodesToAnImageOfTheCapturedSize()
		{
			DskCapSkMainForm form = new DskCapSkMainForm();
			CaptureDriver driver = new CaptureDriver();
			Assert.Null(driver.GetReceiveFileName);
			driver.Capture(new CaptureRegion(form), 0.3f);

			driver.DecodeReceivedImage(File.ReadAllText(driver.GetCaptureFileName));
			Assert.Equal(Scaled(0.3f), driver.GetReceivedImage.Size);
			Assert.Equal("temp/RxImage.jpg", driver.GetReceiveFileName);
			form.Dispose();
		}
	}
}
