/*
 * Event argument types that each carry one text message: FileCreatedEventArgs carries file and
 * progress notices, and ErrorEventArgs carries exception text, both raised by Guard and logged by
 * GuardService.
 */
using System;
using System.ServiceProcess;
namespace ASPNETCaptureGuard
{
	public class FileCreatedEventArgs : EventArgs
	{
		private string mstrData = "";
		public FileCreatedEventArgs(string strData)
		{
			mstrData = strData;
		}
		public string Data
		{
			get{return this.mstrData;}
			set{this.mstrData = value;}
		}
	}

	public class ErrorEventArgs : EventArgs
	{
		private string mstrData = "";
		public ErrorEventArgs(string strData)
		{
			mstrData = strData;
		}
		public string Data
		{
			get{return this.mstrData;}
			set{this.mstrData = value;}
		}
	}
}
