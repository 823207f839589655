/*
 * These tests run GuardService as a host would, through a subclass that exposes its protected
 * start, stop, pause and continue handlers. They check what the service does to the folder that
 * App.config guards and what it writes to the event log. Each test empties that folder and starts
 * the service, then stops it in a finally block so it is stopped even when an assertion fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ASPNETCaptureGuard.Tests
{
	public class GuardServiceTests
	{
		// The host's calls into the service; App.config guards the folder "guarded" every second.
		private class HostedService : GuardService
		{
			/// <summary>
			/// OnStart gets an empty argument array, as for a start with no parameters.
			/// </summary>
			public void Start(){OnStart(new string[0]);}
			public void Stop(){OnStop();}
			// The host sends pause and continue only to a service that can take them.
			public void Pause(){if(CanPauseAndContinue){OnPause();}}
			public void Continue(){if(CanPauseAndContinue){OnContinue();}}
		}

		// Mono's file-backed event log, emptied for each test, stands in for the Windows Event Log.
		public GuardServiceTests()
		{
			// xUnit builds a new instance for each test, so every test points EventLog at a
			// freshly emptied folder and Said sees only that test's entries.
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Capture.EmptyFolder("eventlog"));
		}

		private static bool Said(string message)
		{
			// Each entry in the ASPNETWatchDog log is scanned; both the source and the whole
			// message must match exactly.
			foreach(EventLogEntry entry in new EventLog("ASPNETWatchDog").Entries)
			{
				if(entry.Source == "ASPNETCaptureGuard" && entry.Message == message){return true;}
			}
			return false;
		}

		[Fact]
		public void StartedServiceGuardsItsConfiguredFolder()
		{
			string folder = Capture.EmptyFolder("guarded");
			Capture.Write(folder, DateTime.Now, "alice", "10.1.2.3", "/shop/cart.aspx", 10);
			string clientIPList = Path.Combine(folder, "ClientIP_List.txt");
			HostedService service = new HostedService();
			service.Start();
			try
			{
				Assert.True(Capture.WaitFor(delegate{return File.Exists(clientIPList) && File.ReadAllText(clientIPList).Contains("10.1.2.3");}));
			}
			finally
			{
				service.Stop();
			}
		}

		[Fact]
		public void ServiceWritesWhatItSaysToItsEventLog()
		{
			string folder = Capture.EmptyFolder("guarded");
			HostedService service = new HostedService();
			service.Start();
			try
			{
				Assert.True(Capture.WaitFor(delegate{return Said("Guarding...guarded");}));
				string file = Capture.Write(folder, DateTime.Now, "carol", "10.4.5.6", "/home.aspx", 10);
				// The report joins the configured path, here the relative "guarded", to the file
				// name with a colon.
				Assert.True(Capture.WaitFor(delegate{return Said("guarded:" + Path.GetFileName(file));}));
				Assert.True(Said("ASPNETCaptureGuard OnStart"));
				// The settings line must match exactly, so any change to the App.config values
				// breaks this assertion.
				Assert.True(Said("Path=guarded,MaxSize=10,KeepDays=7,GuardInterval=1,LogFileCreated=True"));
			}
			finally
			{
				service.Stop();
			}
		}

		[Fact]
		public void PausedServiceLeavesFolderAloneUntilContinued()
		{
			string folder = Capture.EmptyFolder("guarded");
			HostedService service = new HostedService();
			service.Start();
			try
			{
				// Once ClientIP_List.txt exists, at least one pass has run before the pause.
				Assert.True(Capture.WaitFor(delegate{return File.Exists(Path.Combine(folder, "ClientIP_List.txt"));}));
				service.Pause();
				string old = Capture.Write(folder, DateTime.Now.AddDays(-30), "eve", "10.6.6.6", "/old.aspx", 10);
				// At 30 days old the capture is past KeepDays, so a guard running one-second
				// passes would delete it within this 2.5 s wait.
				Thread.Sleep(2500);
				Assert.True(File.Exists(old));
				service.Continue();
				// After continuing, the next pass has to remove the old capture.
				Assert.True(Capture.WaitFor(delegate{return !File.Exists(old);}));
			}
			finally
			{
				service.Stop();
			}
		}
	}
}
