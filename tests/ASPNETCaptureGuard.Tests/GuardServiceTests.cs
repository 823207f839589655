using System;
using System.IO;
using Xunit;

namespace ASPNETCaptureGuard.Tests
{
	public class GuardServiceTests
	{
		// The host's calls into the service; App.config guards the folder "guarded" every second.
		private class HostedService : GuardService
		{
			public void Start(){OnStart(new string[0]);}
			public void Stop(){OnStop();}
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
	}
}
