/*
 * Registers the Windows service for installation under the LocalSystem account with automatic
 * start, using the same service name that GuardService sets.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
namespace ASPNETCaptureGuard
{
	/// <summary>
	/// RunInstaller(true) lets the installer tool discover this class in the assembly.
	/// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
		private System.ServiceProcess.ServiceInstaller serviceInstaller1;
		private System.ComponentModel.Container components = null;

		public ProjectInstaller()
		{
			// ‚±‚Ì‌Ò‚Í Microsoft Windows ƒRƒ“ƒ|[ƒlƒ“ƒg ƒfƒU ƒCƒ ‚É•K—v‚Å‚·B
			InitializeComponent();
		}
		/// <summary>
		/// ƒfƒUƒCƒ ƒTƒ|[ƒg‚É•K—v‚Èƒƒ\ƒbƒh€‚Å‚·D
		/// </summary>
		private void InitializeComponent()
		{
			this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
			this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
			// 
			// serviceProcessInstaller1
			// 
			this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;
			// 
			// serviceInstaller1
			// 
			this.serviceInstaller1.ServiceName = "ASPNET Capture Guard Service";
			this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
			this.serviceProcessInstaller1,
			this.serviceInstaller1});

		}
	}
}
