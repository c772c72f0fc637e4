/*
 * Builds the main window in code, fills it from the stored settings and runs logins, course
 * listing and syncs through the BlackBoard class. AddCourse appends to lstCourses and alCourseIds
 * together, so item i of the list has the id at index i. CheckedCourses relies on that to turn
 * check marks into an id-to-name table, used both for syncing and for saving. Each action logs in
 * afresh with the current field values and writes results and errors to lstLog. Save also sets or
 * removes the current user's Run registry value.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using BbSync.API;

namespace BbSync
{
	/// <summary>
	/// Main window: the settings, the courses to synchronize and the log
	/// </summary>
	class MainForm : Form
	{
		internal TextBox txtBlackboardBaseDir = new TextBox();
		internal TextBox txtUsername = new TextBox();
		internal TextBox txtPassword = new TextBox();
		internal TextBox txtSyncDirectory = new TextBox();
		internal CheckBox chkSyncOnLoad = new CheckBox();
		internal CheckBox chkFastSync = new CheckBox();
		internal CheckBox chkLoadOnStartUp = new CheckBox();
		internal CheckedListBox lstCourses = new CheckedListBox();
		internal Button btnListCourses = new Button();
		internal Button btnSync = new Button();
		internal Button btnSave = new Button();
		internal ListBox lstLog = new ListBox();

		// Course ids in the order of lstCourses
		private ArrayList alCourseIds = new ArrayList();

		/// <summary>
		/// Fields and courses are filled from the settings before the window is first shown, so the
		/// Shown handler, which may start a sync, sees the stored values.
		/// </summary>
		public MainForm()
		{
			Text = "BbSync";
			ClientSize = new Size(440, 440);
			txtPassword.PasswordChar = '*';
			// Rows step by 30 pixels; labels sit at x 10 and are 120 wide, and boxes sit at x 130
			// and are 300 wide, ending at 430 inside the 440-pixel client.
			Place(new Label(), "Blackboard address", 10, 13, 120, 20);
			Place(txtBlackboardBaseDir, "", 130, 10, 300, 20);
			Place(new Label(), "User name", 10, 43, 120, 20);
			Place(txtUsername, "", 130, 40, 300, 20);
			Place(new Label(), "Password", 10, 73, 120, 20);
			Place(txtPassword, "", 130, 70, 300, 20);
			Place(new Label(), "Sync folder", 10, 103, 120, 20);
			Place(txtSyncDirectory, "", 130, 100, 300, 20);
			Place(chkSyncOnLoad, "Sync on load", 10, 130, 120, 20);
			Place(chkFastSync, "Fast sync", 130, 130, 120, 20);
			Place(chkLoadOnStartUp, "Load on start-up", 250, 130, 180, 20);
			Place(lstCourses, "", 10, 160, 420, 100);
			Place(btnListCourses, "List courses", 10, 270, 100, 25);
			Place(btnSync, "Sync now", 120, 270, 100, 25);
			Place(btnSave, "Save", 230, 270, 100, 25);
			Place(lstLog, "", 10, 305, 420, 125);

			SettingsContainer setCon = new Settings().GetSettings();
			txtBlackboardBaseDir.Text = setCon.BlackboardBaseDir;
			txtUsername.Text = setCon.BlackboardUsername;
			txtPassword.Text = setCon.BlackboardPassword;
			txtSyncDirectory.Text = setCon.SyncDirectory;
			chkSyncOnLoad.Checked = setCon.SyncOnLoad;
			chkFastSync.Checked = setCon.FastSync;
			chkLoadOnStartUp.Checked = setCon.LoadOnStartUp;
			foreach (DictionaryEntry oCourse in setCon.SyncCourses)
			{
				AddCourse(oCourse.Key.ToString(), oCourse.Value.ToString(), true);
			}

			btnListCourses.Click += new EventHandler(btnListCourses_Click);
			btnSync.Click += new EventHandler(btnSync_Click);
			btnSave.Click += new EventHandler(btnSave_Click);
			Shown += new EventHandler(MainForm_Shown);
		}

		/// <summary>
		/// Put a control on the window
		/// </summary>
		private void Place(Control oControl, string strText, int intLeft, int intTop, int intWidth, int intHeight)
		{
			oControl.Text = strText;
			oControl.SetBounds(intLeft, intTop, intWidth, intHeight);
			Controls.Add(oControl);
		}

		/// <summary>
		/// Add a course to the list once
		/// </summary>
		private void AddCourse(string strCourseId, string strCourseName, bool bChecked)
		{
			// Courses are deduplicated by id, not by name: a course restored from settings and
			// returned again by List courses is skipped and keeps its check mark. Nothing removes
			// from either list, which keeps their indices aligned.
			if (!alCourseIds.Contains(strCourseId))
			{
				alCourseIds.Add(strCourseId);
				lstCourses.Items.Add(strCourseName, bChecked);
			}
		}

		/// <summary>
		/// Returns a hash table of the checked courses (course id to course name)
		/// </summary>
		private Hashtable CheckedCourses()
		{
			Hashtable htCourses = new Hashtable();
			foreach (int intIndex in lstCourses.CheckedIndices)
			{
				// Since AddCourse never stores an id twice, Add cannot meet a duplicate key here;
				// the value is the list item, which is the course name string.
				htCourses.Add(alCourseIds[intIndex], lstCourses.Items[intIndex]);
			}
			return htCourses;
		}

		/// <summary>
		/// Log in with the fields; returns null when the login failed
		/// </summary>
		private BlackBoard Login()
		{
			// A new BlackBoard is built for each action from the current fields, not from the
			// saved settings, so no session carries over between actions.
			BlackBoard oBlackBoard = new BlackBoard(txtBlackboardBaseDir.Text, txtSyncDirectory.Text, chkFastSync.Checked);
			if (!oBlackBoard.Login(txtUsername.Text, txtPassword.Text))
			{
				lstLog.Items.Add("Login failed");
				return null;
			}
			return oBlackBoard;
		}

		/// <summary>
		/// Synchronize the checked courses
		/// </summary>
		private void SyncNow()
		{
			// One failing course ends the loop: later courses are skipped, only the exception
			// message is logged, and "Sync done" appears only when every checked course went
			// through.
			try
			{
				BlackBoard oBlackBoard = Login();
				if (oBlackBoard == null)
				{
					return;
				}
				oBlackBoard.DownloadFile += new DownloadFileHandler(BlackBoard_DownloadFile);
				foreach (DictionaryEntry oCourse in CheckedCourses())
				{
					oBlackBoard.Sync(oCourse.Key.ToString(), oCourse.Value.ToString());
				}
				lstLog.Items.Add("Sync done");
			}
			catch (Exception oEx)
			{
				lstLog.Items.Add(oEx.Message);
			}
		}

		private void BlackBoard_DownloadFile(object sender, DownloadFileEventArgs e)
		{
			lstLog.Items.Add(e.strFileText);
			// The sync runs on the UI thread inside an event handler, so without Refresh the new
			// lines would be painted only after it returns.
			lstLog.Refresh();
		}

		private void btnListCourses_Click(object sender, EventArgs e)
		{
			try
			{
				BlackBoard oBlackBoard = Login();
				if (oBlackBoard == null)
				{
					return;
				}
				foreach (DictionaryEntry oCourse in oBlackBoard.ListCourses())
				{
					AddCourse(oCourse.Key.ToString(), oCourse.Value.ToString(), false);
				}
			}
			catch (Exception oEx)
			{
				lstLog.Items.Add(oEx.Message);
			}
		}

		private void btnSync_Click(object sender, EventArgs e)
		{
			SyncNow();
		}

		private void btnSave_Click(object sender, EventArgs e)
		{
			// SyncCourses gets only the checked courses, so courses that were listed but left
			// unchecked are not stored and are gone at the next start.
			SettingsContainer setCon = new SettingsContainer();
			setCon.BlackboardBaseDir = txtBlackboardBaseDir.Text;
			setCon.BlackboardUsername = txtUsername.Text;
			setCon.BlackboardPassword = txtPassword.Text;
			setCon.SyncDirectory = txtSyncDirectory.Text;
			setCon.SyncOnLoad = chkSyncOnLoad.Checked;
			setCon.FastSync = chkFastSync.Checked;
			setCon.LoadOnStartUp = chkLoadOnStartUp.Checked;
			setCon.SyncCourses = CheckedCourses();
			new Settings().SetSettings(setCon);

			RegistryKey oRunKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
			if (chkLoadOnStartUp.Checked)
			{
				oRunKey.SetValue("BbSync", Application.ExecutablePath);
			}
			else
			{
				// With false, a missing value is not an error, so saving with the box unchecked
				// works whether or not the value was set.
				oRunKey.DeleteValue("BbSync", false);
			}
			oRunKey.Close();
			lstLog.Items.Add("Settings saved");
		}

		private void MainForm_Shown(object sender, EventArgs e)
		{
			// Shown fires on the first display only; with no checked course, no login is tried.
			if (chkSyncOnLoad.Checked && lstCourses.CheckedItems.Count > 0)
			{
				SyncNow();
			}
		}
	}
}
