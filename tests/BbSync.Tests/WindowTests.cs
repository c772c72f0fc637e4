/*
 * Tests the stored settings and MainForm. They write the stored settings and the current user's
 * Run registry value, and they log in to the stub server.
 */
using System.Collections;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace BbSync.Tests
{
	public class WindowTests
	{
		[Fact]
		public void SettingsAreSavedAndRead()
		{
			SettingsContainer setCon = new SettingsContainer();
			setCon.BlackboardPassword = "p@ss";
			setCon.SyncOnLoad = false;
			setCon.SyncCourses.Add("_1_1", "Course one");
			setCon.SyncCourses.Add("_2_1", "Course two");
			new Settings().SetSettings(setCon);
			// Reading back one course after the second save shows that a save replaces the stored
			// course list rather than adding to it.
			setCon.SyncCourses.Remove("_2_1");
			new Settings().SetSettings(setCon);

			SettingsContainer setRead = new Settings().GetSettings();
			Assert.Equal("p@ss", setRead.BlackboardPassword);
			Assert.False(setRead.SyncOnLoad);
			Assert.Single(setRead.SyncCourses);
			Assert.Equal("Course one", setRead.SyncCourses["_1_1"]);
		}

		[Fact]
		public void SaveWritesAndDeletesTheStartUpValue()
		{
			MainForm oForm = new MainForm();
			// The box is unchecked before Show, or the Shown handler could start a sync with
			// whatever the stored settings hold.
			oForm.chkSyncOnLoad.Checked = false;
			oForm.Show();
			oForm.chkLoadOnStartUp.Checked = true;
			oForm.btnSave.PerformClick();
			Assert.Equal(Application.ExecutablePath, RunValue());
			oForm.chkLoadOnStartUp.Checked = false;
			oForm.btnSave.PerformClick();
			Assert.Null(RunValue());
			oForm.Close();
		}

		private static object RunValue()
		{
			return Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").GetValue("BbSync");
		}

		[Fact]
		public void SyncOnLoadSyncsTheSavedCourses()
		{
			Stub oStub = new Stub();
			SettingsContainer setCon = new SettingsContainer();
			setCon.BlackboardBaseDir = oStub.Url;
			setCon.BlackboardUsername = "jdoe";
			setCon.BlackboardPassword = "secret";
			setCon.SyncDirectory = Stub.NewDir();
			setCon.SyncCourses.Add("MA201%20Algebra", "MA201 Algebra");
			new Settings().SetSettings(setCon);

			MainForm oForm = new MainForm();
			oForm.Show();
			// The Shown event is raised through a posted message, so DoEvents lets it, and the
			// sync it runs, finish before the asserts.
			Application.DoEvents();
			Assert.True(File.Exists(Path.Combine(setCon.SyncDirectory, "MA201 Algebra", "exercises.txt")));
			Assert.Equal(new object[] { "exercises.txt", "Sync done" }, new ArrayList(oForm.lstLog.Items).ToArray());
			oForm.Close();
		}

		[Fact]
		public void WrongPasswordIsLogged()
		{
			Stub oStub = new Stub();
			MainForm oForm = new MainForm();
			oForm.txtBlackboardBaseDir.Text = oStub.Url;
			oForm.txtUsername.Text = "jdoe";
			oForm.txtPassword.Text = "wrong";
			oForm.chkSyncOnLoad.Checked = false;
			oForm.Show();
			oForm.btnListCourses.PerformClick();
			// Only this one line is logged: ListCourses is never reached and no exception message
			// is added.
			Assert.Equal(new object[] { "Login failed" }, new ArrayList(oForm.lstLog.Items).ToArray());
			oForm.Close();
		}
	}
}
