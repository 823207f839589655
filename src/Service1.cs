/*
 * Runs as a Windows service that reads numbered LogGuard_ configuration sections and runs one
 * Guard per section. OnStart only enables a one-second timer; its first tick disables the timer
 * and then builds and starts the guards, so start-up returns before any directory is scanned.
 * Pause and Continue stop and restart every guard's timer, and Stop disposes all the guards. Guard
 * notices are written to the event log, and errors are written as Error entries.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.ServiceProcess;
using System.Configuration;
using System.Timers;
using System.Threading;
namespace ASPNETCaptureGuard
{
	public class GuardService : System.ServiceProcess.ServiceBase
	{
		/// <summary> 
		/// •K—v‚ÈƒfƒUƒCƒ ‚Å‚·B
		/// </summary>
		private System.Diagnostics.EventLog eventLog1;
		private System.Timers.Timer tmrInit;
		private System.ComponentModel.IContainer components;
		//Capture Guard
		private System.Collections.ArrayList mGuards = new System.Collections.ArrayList();
		public GuardService()
		{
			// ‚±‚Ì‌Ò‚Í Microsoft Windows ƒRƒ“ƒ|[ƒlƒ“ƒg ƒfƒU ƒCƒ ‚É•K—v‚Å‚·B
			InitializeComponent();

			// Creates the ASPNETCaptureGuard source in the ASPNETWatchDog log when SourceExists
			// reports no ASPNETWatchDog source; eventLog1 then writes under that source and log.
			if( !EventLog.SourceExists("ASPNETWatchDog"))
			{
				EventLog.CreateEventSource("ASPNETCaptureGuard", "ASPNETWatchDog");
			}
			eventLog1.Source = "ASPNETCaptureGuard";
			eventLog1.Log = "ASPNETWatchDog";
		}

		static void Main()
		{
			System.ServiceProcess.ServiceBase[] ServicesToRun;
			ServicesToRun = new System.ServiceProcess.ServiceBase[] { new GuardService() };

			System.ServiceProcess.ServiceBase.Run(ServicesToRun);
		}

		/// <summary>
		/// ƒfƒUƒCƒ ƒTƒ|[ƒg‚É•K—v‚Èƒƒ\ƒbƒh€‚Å‚·D
		/// </summary>
		private void InitializeComponent()
		{
			this.eventLog1 = new System.Diagnostics.EventLog();
			this.tmrInit = new System.Timers.Timer();
			((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.tmrInit)).BeginInit();
			// 
			// tmrInit
			// 
			this.tmrInit.Interval = 1000;//1•b
			this.tmrInit.Elapsed += new System.Timers.ElapsedEventHandler(this.tmrInit_Elapsed);
			// 
			// ServiceName
			// 
			this.ServiceName = "ASPNET Capture Guard Service";
			this.CanPauseAndContinue = true;
			((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.tmrInit)).EndInit();
		}
		/// <summary> 
		/// Žg—p‚³‚ê‚Ä‚¢‚é‚·‚×‚Ä‚̃Š\[ƒXŒã­‚ÄÓ‚µ‚Ü‚·D
		///</summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		protected override void OnStart(string[] args)
		{
			this.eventLog1.WriteEntry("ASPNETCaptureGuard OnStart");

			this.tmrInit.Enabled = true;

		}
		protected override void OnStop()
		{
			this.eventLog1.WriteEntry("ASPNETCaptureGuard OnStop.");
			//ŠeƒMƒ‰ƒhƒIƒuƒWƒFƒNƒg‚ð’â~‚·‚é
			foreach(Guard guard in mGuards)
			{
				// Stopping then disposing each guard also shuts down its file watcher.
				guard.StopGuard();
				guard.Dispose();
			}
			mGuards.Clear();
		}
		private void LogWrite(string strInput)
		{
			eventLog1.WriteEntry(strInput);
		}
		private void ErrorHandler(string strInput)
		{
			eventLog1.WriteEntry(strInput,EventLogEntryType.Error);
		}

		protected override void OnContinue()
		{
			LogWrite("In OnContinue.");
			foreach(Guard guard in mGuards)
			{
				guard.StartGuard();
			}
		}

		protected override void OnPause()
		{
			LogWrite("In OnPause.");
			foreach(Guard guard in mGuards)
			{
				guard.StopGuard();
			}
		}
		private void Initialize()
		{
			try
			{
				LogWrite("ASPNETCaptureGuard OnInitialize");

				mGuards.Clear();
				// Reads LogGuard_1 upward and stops at the first missing section, so the numbering
				// must have no gaps; at most 100 guards are built.
				for(int i=1;i<=100;i++)
				{
					string strConfigName = "LogGuard_"+i.ToString();
					IDictionary configDictionary = (IDictionary)ConfigurationSettings.GetConfig(strConfigName);
					if(configDictionary==null)
					{
						break;
					}
					string strPath = (string)configDictionary["Path"];
					// Convert turns a missing key into 0 or false; a value that is not a number or
					// a boolean throws, and the catch below logs it with no guard started.
					int iMaxSize = Convert.ToInt32((string)configDictionary["MaxSize"]);
					int iKeepDays = Convert.ToInt32((string)configDictionary["KeepDays"]);
					int iGuardInterval = Convert.ToInt32((string)configDictionary["GuardInterval"]);
					bool blnLogFileCreated = Convert.ToBoolean((string)configDictionary["LogFileCreated"]);

					LogWrite(String.Format("Path={0},MaxSize={1},KeepDays={2},GuardInterval={3},LogFileCreated={4}",
						strPath,iMaxSize,iKeepDays,iGuardInterval,blnLogFileCreated));

					Guard guard = new Guard();
					// Path is set first because its setter loads the directory; GuardInterval
					// precedes StartGuard because the setter disables the timer.
					guard.Path = strPath;
					guard.MaxSize = iMaxSize;
					guard.KeepDays = iKeepDays;
					guard.GuardInterval = iGuardInterval;
					guard.LogFileCreated =blnLogFileCreated;
					guard.OnFileCreated +=new EventHandler(this.File_Created);
					guard.OnError +=new EventHandler(this.Error_Occured);
					mGuards.Add(guard);
				}
				//ŠeƒMƒ‰ƒhƒIƒuƒWƒFƒNƒg‚ðŠJŽn‚·‚é
				foreach(Guard guard in mGuards)
				{
					guard.StartGuard();
				}
			}
			catch(Exception ex)
			{
				ErrorHandler(ex.ToString());
			}
		}
		private void tmrInit_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			//1•b‚¾‚¯Às
			this.tmrInit.Enabled = false;
			// The timer is disabled before this call, so Initialize runs once per start.
			Initialize();
		}
		protected void File_Created(object sender, EventArgs e)
		{
			LogWrite(((FileCreatedEventArgs)e).Data);
		}
		protected void Error_Occured(object sender, EventArgs e)
		{
			ErrorHandler(((ErrorEventArgs)e).Data);
		}
	}
}
