/*
 * Tests the BlackBoard client against the stub server. xUnit builds a new class instance for each
 * test, so each test gets its own server on a free port, its own copy of the sample folder and an
 * empty sync folder. A test may therefore change server files without touching the others.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using BbSync.API;
using Xunit;

namespace BbSync.Tests
{
	public class BlackBoardTests
	{
		private Stub oStub = new Stub();
		private string strSyncDir = Stub.NewDir();

		[Fact]
		public void LoginTakesTheRightPasswordOnly()
		{
			Assert.True(new BlackBoard(oStub.Url, strSyncDir, false).Login("jdoe", "secret"));
			Assert.False(new BlackBoard(oStub.Url, strSyncDir, false).Login("jdoe", "wrong"));

			// Its Base64 form holds a plus
			Stub oStubPlus = new Stub("se>cret");
			Assert.True(new BlackBoard(oStubPlus.Url, strSyncDir, false).Login("jdoe", "se>cret"));
		}

		[Fact]
		public void ListCoursesGivesEveryCourse()
		{
			BlackBoard oBlackBoard = new BlackBoard(oStub.Url, strSyncDir, false);
			oBlackBoard.Login("jdoe", "secret");
			Hashtable htCourses = oBlackBoard.ListCourses();
			// The keys are the course_id values from the stub's portal links, where
			// Uri.EscapeDataString has turned the space into %20; the values are the link texts.
			Assert.Equal(2, htCourses.Count);
			Assert.Equal("CS101 Intro", htCourses["CS101%20Intro"]);
			Assert.Equal("MA201 Algebra", htCourses["MA201%20Algebra"]);
		}

		[Fact]
		public void SyncCopiesFilesFoldersAndWebDavFoldersOnce()
		{
			ArrayList alDownloaded = new ArrayList();
			BlackBoard oBlackBoard = new BlackBoard(oStub.Url, strSyncDir, false);
			oBlackBoard.DownloadFile += delegate (object sender, DownloadFileEventArgs e) { alDownloaded.Add(e.strFileText); };
			oBlackBoard.Login("jdoe", "secret");
			oBlackBoard.Sync("CS101%20Intro", "CS101 Intro");

			string strCourseDir = Path.Combine(strSyncDir, "CS101 Intro");
			Assert.Equal("Welcome to CS101.\n", File.ReadAllText(Path.Combine(strCourseDir, "syllabus.txt")));
			Assert.Equal("Week 1: variables and types.\n", File.ReadAllText(Path.Combine(strCourseDir, "Week 1", "notes.txt")));
			Assert.Equal("Read chapter 2.\n", File.ReadAllText(Path.Combine(strCourseDir, "todo.txt")));
			Assert.Equal("First draft of the essay.\n", File.ReadAllText(Path.Combine(strCourseDir, "Drafts", "draft.txt")));
			// The list is sorted because the test does not fix the download order; each event text
			// is a bare file name.
			alDownloaded.Sort();
			Assert.Equal(new object[] { "draft.txt", "notes.txt", "syllabus.txt", "todo.txt" }, alDownloaded.ToArray());

			alDownloaded.Clear();
			// A second Sync with nothing changed on the server must raise no DownloadFile event,
			// so files already present are not fetched again.
			oBlackBoard.Sync("CS101%20Intro", "CS101 Intro");
			Assert.Empty(alDownloaded);
		}

		[Fact]
		public void ChangedFileIsFetchedAgainUnlessFastSync()
		{
			string strServerFile = Path.Combine(oStub.Folder, "courses", "CS101 Intro", "syllabus.txt");
			string strLocalFile = Path.Combine(strSyncDir, "CS101 Intro", "syllabus.txt");
			// The last-write times climb from two hours ago to now and reach the client as
			// Last-Modified. v2 is newer than the local v1 and is fetched; with fast sync, v3 is
			// not fetched although it is newer.
			SyncAfterChange(false, strServerFile, "Syllabus v1", DateTime.Now.AddHours(-2));
			SyncAfterChange(false, strServerFile, "Syllabus v2", DateTime.Now.AddHours(-1));
			Assert.Equal("Syllabus v2", File.ReadAllText(strLocalFile));
			SyncAfterChange(true, strServerFile, "Syllabus v3", DateTime.Now);
			Assert.Equal("Syllabus v2", File.ReadAllText(strLocalFile));
		}

		private void SyncAfterChange(bool bFastSync, string strServerFile, string strText, DateTime oTime)
		{
			File.WriteAllText(strServerFile, strText);
			File.SetLastWriteTime(strServerFile, oTime);
			BlackBoard oBlackBoard = new BlackBoard(oStub.Url, strSyncDir, bFastSync);
			oBlackBoard.Login("jdoe", "secret");
			oBlackBoard.Sync("CS101%20Intro", "CS101 Intro");
		}

		[Fact]
		public void LinkToMissingFileIsSkippedButFailedDownloadFailsTheSync()
		{
			// The link points to a file the stub does not have, so it answers 404, yet the sync
			// still completes and copies the other files.
			File.WriteAllText(Path.Combine(oStub.Folder, "courses", "CS101 Intro", "Broken.url"), "/courses/CS101%20Intro/gone.txt");
			BlackBoard oBlackBoard = new BlackBoard(oStub.Url, strSyncDir, false);
			oBlackBoard.Login("jdoe", "secret");
			oBlackBoard.Sync("CS101%20Intro", "CS101 Intro");
			Assert.True(File.Exists(Path.Combine(strSyncDir, "CS101 Intro", "syllabus.txt")));
			Assert.False(File.Exists(Path.Combine(strSyncDir, "CS101 Intro", "gone.txt")));

			// The server goes down after the file's headers came
			oBlackBoard.DownloadFile += delegate (object sender, DownloadFileEventArgs e) { oStub.Server.Stop(); };
			Assert.Throws<WebException>(delegate { oBlackBoard.Sync("MA201%20Algebra", "MA201 Algebra"); });
		}
	}
}
