/*
 * Helpers for the guard tests: each test gets a fresh absolute folder, capture files are written
 * with names in the form the guard reads, and WaitFor polls until a condition holds.
 */
using System;
using System.IO;
using System.Threading;

namespace ASPNETCaptureGuard.Tests
{
	// Capture files as the guarded folders hold them, and a bounded wait.
	internal class Capture
	{
		public static string EmptyFolder(string name)
		{
			string folder = Path.GetFullPath(name);
			if(Directory.Exists(folder)){Directory.Delete(folder, true);}
			Directory.CreateDirectory(folder);
			return folder;
		}

		public static string Write(string folder, DateTime time, string user, string clientIP, string page, int size)
		{
			string name = time.ToString("yyyyMMddHHmmss") + "000<%!%>" + user + "<%!%>" + clientIP + "<%!%>session<%!%>" + page;
			// The name is escaped twice before .htm is added, so the slashes in the page path
			// cannot act as path separators.
			string path = Path.Combine(folder, Uri.EscapeDataString(Uri.EscapeDataString(name)) + ".htm");
			File.WriteAllBytes(path, new byte[size]);
			return path;
		}

		public static bool WaitFor(Func<bool> condition)
		{
			// 200 tries 100 ms apart wait about 20 seconds in all; an IOException thrown by the
			// condition counts as not yet true.
			for(int i = 0; i < 200; i++)
			{
				try
				{
					if(condition()){return true;}
				}
				catch(IOException){}
				Thread.Sleep(100);
			}
			return false;
		}
	}
}
