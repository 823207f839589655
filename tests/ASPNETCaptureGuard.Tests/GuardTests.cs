using System;
using System.Collections;
using System.IO;
using Xunit;

namespace ASPNETCaptureGuard.Tests
{
	public class GuardTests
	{
		private ArrayList mCreated = ArrayList.Synchronized(new ArrayList());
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

		[Fact]
		public void NewCaptureFileIsReportedAndListed()
		{
			string folder = Capture.EmptyFolder("watched");
			Guard guard = StartGuard(folder, 10, 7);
			try
			{
				DateTime now = DateTime.Now;
				string file = Capture.Write(folder, now, "bob", "192.168.7.9", "/admin/users.aspx", 10);
				string reported = folder + ":" + Path.GetFileName(file);
				Assert.True(Capture.WaitFor(delegate{return mCreated.Contains(reported);}));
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
			File.WriteAllText(Path.Combine(folder, "readme.htm"), "");
			Guard guard = StartGuard(folder, 10, 7);
			try
			{
				Assert.True(Capture.WaitFor(delegate{return mErrors.Count > 0;}));
				Assert.EndsWith(":" + folder, (string)mErrors[0]);
			}
			finally
			{
				StopGuard(guard);
			}
		}
	}
}
