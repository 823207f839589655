/*
 * These tests drive a Guard directly and collect its events into synchronized lists, so the
 * handlers and the test thread can share them. They check what a pass does: deleting by age and by
 * total size, reporting new captures into the list files, and raising errors for .htm files that
 * do not parse as captures. Passes are counted from the "Guarding..." reports, which lets a test
 * wait until a given pass has fully run.
 */
using System;
using System.Collections;
using System.IO;
using Xunit;

namespace ASPNETCaptureGuard.Tests
{
	public class GuardTests
	{
		/// <summary>
		/// Data of each OnFileCreated event, holding both the "Guarding..." pass markers and the
		/// folder:file reports.
		/// </summary>
		private ArrayList mCreated = ArrayList.Synchronized(new ArrayList());
		/// <summary>
		/// Data of each OnError event; AfterOnePass requires this list to be empty.
		/// </summary>
		private ArrayList mErrors = ArrayList.Synchronized(new ArrayList());

		// Set up as GuardService.Initialize sets up each guard, with a pass every second.
		private Guard StartGuard(string folder, int maxSize, int keepDays)
		{
			Guard guard = new Guard();
			guard.Path = folder;
			guard.MaxSize = maxSize;
			guard.KeepDays = keepDays;
			guard.GuardInterval = 1;
			guard.LogFileCreated = true;
			guard.OnFileCreated += new EventHandler(delegate(object sender, EventArgs e){mCreated.Add(((FileCreatedEventArgs)e).Data);});
			guard.OnError += new EventHandler(delegate(object sender, EventArgs e){mErrors.Add(((ErrorEventArgs)e).Data);});
			guard.StartGuard();
			return guard;
		}

		private static void StopGuard(Guard guard)
		{
			guard.StopGuard();
			guard.Dispose();
		}

		private int Passes()
		{
			int count = 0;
			// ToArray takes a snapshot, so events added during the loop do not disturb it.
			foreach(string data in mCreated.ToArray())
			{
				if(data.StartsWith("Guarding...")){count++;}
			}
			return count;
		}

		// Pass n has ended once pass n + 1 has begun.
		private void WaitForPassesToBegin(int count)
		{
			Assert.True(Capture.WaitFor(delegate{return Passes() >= count;}));
		}

		// Capture files on disk before the guard starts; what one pass leaves of them.
		private string[] AfterOnePass(string folder, int maxSize, int keepDays)
		{
			// Clearing restarts the pass count for this guard, because one test calls this method
			// twice.
			mCreated.Clear();
			Guard guard = StartGuard(folder, maxSize, keepDays);
			try
			{
				// Once two passes have begun, the first pass, which saw the prepared files, is
				// complete.
				WaitForPassesToBegin(2);
			}
			finally
			{
				StopGuard(guard);
			}
			Assert.Empty(mErrors);
			// Only .htm files are returned, so the list files written by the pass are left out.
			return Directory.GetFiles(folder, "*.htm");
		}

		[Fact]
		public void PassDeletesFilesPastKeepDays()
		{
			string folder = Capture.EmptyFolder("aged");
			// The five captures, 8 to 12 days old, all exceed KeepDays 7; only the 2-day-old one
			// may remain.
			for(int days = 8; days <= 12; days++)
			{
				Capture.Write(folder, DateTime.Now.AddDays(-days), "old", "10.0.0." + days, "/old.aspx", 10);
			}
			string young = Capture.Write(folder, DateTime.Now.AddDays(-2), "new", "10.0.0.2", "/new.aspx", 10);
			Assert.Equal(new string[]{young}, AfterOnePass(folder, 10, 7));
		}

		[Fact]
		public void PassDeletesOldestFilesOverMaxSize()
		{
			string folder = Capture.EmptyFolder("sized");
			Capture.Write(folder, DateTime.Now.AddHours(-3), "user", "10.0.0.3", "/a.aspx", 600000);
			Capture.Write(folder, DateTime.Now.AddHours(-2), "user", "10.0.0.2", "/a.aspx", 600000);
			string newest = Capture.Write(folder, DateTime.Now.AddHours(-1), "user", "10.0.0.1", "/a.aspx", 600000);
			// The three files hold 1,800,000 bytes against MaxSize 1; deleting the two oldest
			// leaves 600,000 bytes, which is under one megabyte whether that means 1,000,000 or
			// 1,048,576 bytes.
			Assert.Equal(new string[]{newest}, AfterOnePass(folder, 1, 7));
			// MaxSize above 2147 MB still keeps what it holds.
			string large = Capture.EmptyFolder("large");
			string kept = Capture.Write(large, DateTime.Now.AddHours(-1), "user", "10.0.0.4", "/a.aspx", 10);
			// One 10-byte file is far below 3000 MB, so no file may be deleted.
			Assert.Equal(new string[]{kept}, AfterOnePass(large, 3000, 7));
		}

		[Fact]
		public void NewCaptureFileIsReportedAndListed()
		{
			string folder = Capture.EmptyFolder("watched");
			Guard guard = StartGuard(folder, 10, 7);
			try
			{
				DateTime now = DateTime.Now;
				// One deleted before the pass leaves the others tracked.
				File.Delete(Capture.Write(folder, now, "gone", "10.9.9.9", "/gone.aspx", 10));
				string file = Capture.Write(folder, now, "bob", "192.168.7.9", "/admin/users.aspx", 10);
				// A report is the guard's Path, a colon and the file name.
				string reported = folder + ":" + Path.GetFileName(file);
				Assert.True(Capture.WaitFor(delegate{return mCreated.Contains(reported);}));
				// Waiting for three more passes gives the list files time to take in the new
				// capture.
				WaitForPassesToBegin(Passes() + 3);
				Assert.Contains("192.168.7.9", File.ReadAllText(Path.Combine(folder, "ClientIP_List.txt")));
				Assert.Contains("bob", File.ReadAllText(Path.Combine(folder, "User_List.txt")));
				Assert.Contains("/admin/users.aspx", File.ReadAllText(Path.Combine(folder, "ASPX_List.txt")));
				Assert.Contains(now.ToString("yyyyMMdd"), File.ReadAllText(Path.Combine(folder, "Date_List.txt")));
				Assert.Empty(mErrors);
			}
			finally
			{
				StopGuard(guard);
			}
		}

		[Fact]
		public void HtmFileWithoutCaptureNameIsReportedAsError()
		{
			string folder = Capture.EmptyFolder("notcapture");
			// readme.htm matches *.htm but lacks the <%!%>-separated fields of a capture name.
			string readme = Path.Combine(folder, "readme.htm");
			File.WriteAllText(readme, "");
			string old = Capture.Write(folder, DateTime.Now.AddDays(-30), "old", "10.0.0.9", "/old.aspx", 10);
			Guard guard = StartGuard(folder, 10, 7);
			try
			{
				Assert.True(Capture.WaitFor(delegate{return mErrors.Count > 0;}));
				// The error data ends with a colon followed by the folder path.
				Assert.EndsWith(":" + folder, (string)mErrors[0]);
				// The pass goes on past it: the old capture is deleted, readme.htm is not.
				Assert.True(Capture.WaitFor(delegate{return !File.Exists(old);}));
				Assert.True(File.Exists(readme));
			}
			finally
			{
				StopGuard(guard);
			}
		}
	}
}
