using System.Linq;
using System.Windows.Forms;
using DskCapSk.Skype;
using Xunit;

namespace DskCapSk.Tests
{
	public class MessengerTests
	{
		public MessengerTests()
		{
			Ui.NewWorkFolder();
		}

		[Fact]
		public void UserListShowsTheOtherUserAndAStreamOpensAndClosesOnBothSides()
		{
			Ui.WithConnectedPair((alice, bob) =>
			{
				foreach (DskCapSkMainForm form in new[] { alice, bob })
				{
					Assert.Equal("切断", Ui.Find<Button>(form, "button_Connect").Text);
					Assert.True(Ui.Find<Button>(form, "button_CaptureSend").Enabled);
					Assert.True(Ui.Find<CheckBox>(form, "checkBox_TimerSend").Enabled);
				}

				Ui.Find<Button>(alice, "button_Connect").PerformClick();
				Ui.PumpUntil(() => Ui.Field<SkypeControl>(bob, "_skp_ctrl").Stream == null);
				foreach (DskCapSkMainForm form in new[] { alice, bob })
				{
					Assert.Equal("接続", Ui.Find<Button>(form, "button_Connect").Text);
					Assert.True(Ui.Find<ComboBox>(form, "cbBox_UserList").Enabled);
					Assert.False(Ui.Find<Button>(form, "button_CaptureSend").Enabled);
					Assert.Equal("", Ui.Panel(form, 0).Text);
				}
			});
		}

		[Fact]
		public void AClosedCopyLeavesTheUserList()
		{
			DskCapSkMainForm bob = Ui.OpenMain("bob");
			DskCapSkMainForm alice = Ui.OpenMain("alice");
			ComboBox users = Ui.Find<ComboBox>(alice, "cbBox_UserList");
			Assert.Contains("bob" + Ui.Run, users.Items.Cast<object>());
			Ui.Close(bob);
			Ui.Call(users, "OnClick", System.EventArgs.Empty);
			Assert.DoesNotContain("bob" + Ui.Run, users.Items.Cast<object>());
			Ui.Close(alice);
		}
	}
}
