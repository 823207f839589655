/*
 * Keeps a directory of captured .htm pages within an age limit and a size limit. Setting Path
 * loads the existing files, ordered by name, into a queue and starts a watcher that adds each new
 * file to a locked work queue. On each timer tick a worker thread moves pending files into that
 * queue and parses each file name. It counts how many files from the front are too old or keep the
 * total over MaxSize, deletes the larger count, and rewrites four text lists of the distinct
 * values seen. Progress and errors go out through OnFileCreated and OnError.
 */
using System;
using System.Collections;
using System.Web;
using System.Text.RegularExpressions;
namespace ASPNETCaptureGuard
{
	internal class Guard:IDisposable
	{
		private System.IO.FileSystemWatcher mFileSystemWatcher = new System.IO.FileSystemWatcher();
		private string mPath = "";
		/// <summary>
		/// Size limit; DoGuard multiplies it by 1,000,000 and compares the result with the byte
		/// total.
		/// </summary>
		private int mMaxSize = 10; //MŠ¿MB@
		private int mKeepDays = 7; //“ú
		/// <summary>
		/// Seconds between passes; the GuardInterval setter multiplies it by 1000 for the timer.
		/// </summary>
		private int mGuardInterval=60;//–b
		private bool mLogFileCreated=true;
		private System.Timers.Timer tmrGuard = new System.Timers.Timer();
		/// <summary>
		/// Files reported by the watcher thread and not yet counted; reads and writes lock its
		/// SyncRoot.
		/// </summary>
		private Queue mWorkQueue = new Queue();
		/// <summary>
		/// Known files in deletion order, with the front deleted first.
		/// </summary>
		private Queue mDirQueue = new Queue();
		/// <summary>
		/// Running byte total of the files in mDirQueue, compared against the size limit.
		/// </summary>
		private long mDirSize = 0;
		private ArrayList mClientIPList = new ArrayList();
		private ArrayList mUserList = new ArrayList();
		private ArrayList mASPXList = new ArrayList();
		private ArrayList mDateList = new ArrayList();
		/// <summary>
		/// False while a pass runs, so ticks during a pass start no second thread.
		/// </summary>
		private bool mDoGuardDone=true;
		// Event
		public event EventHandler OnFileCreated;
		public event EventHandler OnError;

		#region Property
		public string Path
		{
			get{return mPath;}
			set
			{
				mPath = value;
				mFileSystemWatcher.Path = mPath;
				mFileSystemWatcher.Filter = "*.htm";
				mFileSystemWatcher.EnableRaisingEvents = true;
				mFileSystemWatcher.Created +=new System.IO.FileSystemEventHandler(FileSystemWatcher_Created);
				System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(mPath);
				System.IO.FileInfo[] files = dir.GetFiles("*.htm");
				// An ordinal sort puts timestamp-prefixed names oldest first, which matches the
				// front-first deletion in DoGuard.
				Array.Sort(files, delegate(System.IO.FileInfo a, System.IO.FileInfo b){return String.CompareOrdinal(a.Name, b.Name);});
				foreach(System.IO.FileInfo file in files)
				{
					mDirSize += file.Length;
					mDirQueue.Enqueue(file);
				}
			}
		}
		public int MaxSize
		{
			get{return mMaxSize;}
			set{mMaxSize = value;}
		}
		public int KeepDays
		{
			get{return mKeepDays;}
			set{mKeepDays = value;}
		}
		/// <summary>
		/// Setting this disables the timer and attaches the tick handler, so StartGuard has to be
		/// called afterwards.
		/// </summary>
		public int GuardInterval
		{
			get{return mGuardInterval;}
			set
			{
				mGuardInterval = value;
				this.tmrGuard.Enabled = false;
				this.tmrGuard.Interval = mGuardInterval*1000;//–b
				this.tmrGuard.Elapsed += new System.Timers.ElapsedEventHandler(tmrGuard_Elapsed);
			}
		}
		public bool LogFileCreated
		{
			get{return mLogFileCreated;}
			set{mLogFileCreated = value;}
		}
		public Queue WorkQueue
		{
			get{return mWorkQueue;}
			set{mWorkQueue = value;}
		}
		#endregion
		#region Public Function
		public void StartGuard()
		{
			this.tmrGuard.Enabled = true;
			this.tmrGuard.Start();
		}
		public void StopGuard()
		{
			this.tmrGuard.Enabled = false;
			this.tmrGuard.Stop();
		}
		#endregion

		#region Private Function
		/// <summary>
		/// Runs on the watcher's thread: it queues the file under the lock shared with DoGuard and,
		/// when LogFileCreated is on, reports "path:name".
		/// </summary>
		private void FileSystemWatcher_Created(object sender, System.IO.FileSystemEventArgs e)
		{
			string strData = ((System.IO.FileSystemWatcher)sender).Path + ":" +e.Name;
			System.IO.FileInfo fi = new System.IO.FileInfo(e.FullPath);
			lock(mWorkQueue.SyncRoot)
			{
				mWorkQueue.Enqueue(fi);
			}
			if(mLogFileCreated && this.OnFileCreated != null)
			{
				this.OnFileCreated(this,new FileCreatedEventArgs(strData));
			}
		}
		/// <summary>
		/// Each pass runs on its own thread; a tick arriving while mDoGuardDone is false is
		/// skipped.
		/// </summary>
		private void tmrGuard_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			if(mDoGuardDone)
			{
				System.Threading.Thread thrGuard =new System.Threading.Thread(new System.Threading.ThreadStart(DoGuard));
				thrGuard.Start();
			}
		}
		private void DoGuard()
		{
			try
			{
				mDoGuardDone = false;
				mClientIPList.Clear();
				mUserList.Clear();
				mASPXList.Clear();
				mDateList.Clear();

				this.OnFileCreated(this,new FileCreatedEventArgs("Guarding..."+mPath));
				int iDateIndex=0;
				int iSizeIndex=0;
				bool blnDateGuard = false;
				bool blnSizeGuard = false;

				Queue workQ;
				// Snapshot and clear happen in one locked step, so files created during the pass
				// wait for the next one.
				lock(mWorkQueue.SyncRoot)
				{
					workQ = (Queue)mWorkQueue.Clone();
					mWorkQueue.Clear();
				}

				foreach(System.IO.FileInfo fi in workQ)
				{
					// Files removed between their creation and this pass are skipped and never
					// counted.
					if(!fi.Exists){continue;}
					mDirSize += fi.Length;
					mDirQueue.Enqueue(fi);
				}

				// Files stamped at or before this moment are past the keep period.
				DateTime dtBorder = System.DateTime.Now.AddDays(-mKeepDays);

				// Working copy of the total, reduced file by file to find how many front files
				// must go to fit the limit.
				long lngSafeDirSize = this.mDirSize;
				foreach(System.IO.FileInfo fi in mDirQueue)
				{
					try
					{
						// Names are URL-decoded twice and then split on <%!%>: field 0 starts with
						// a 14-character year, month, day, hour, minute, second stamp, field 1 is
						// the user, field 2 the client address and field 4 the page.
						string strFileName = HttpUtility.UrlDecode(HttpUtility.UrlDecode(fi.Name));
						string[] strArr = Regex.Split(strFileName ,"<%!%>");
						string strDate =  strArr[0].Substring(0,4) +"/"+ strArr[0].Substring(4,2)+"/"+ strArr[0].Substring(6,2);
						string strShortDate = strArr[0].Substring(0,8);
						string strTime =  strArr[0].Substring(8,2)+":"+ strArr[0].Substring(10,2)+":"+ strArr[0].Substring(12,2);
						string strClientIP = strArr[2];
						string strUserName = strArr[1];
						string strASPX_Page = strArr[4];
					
						DateTime dtFileDtm = DateTime.Parse(strDate + " " +strTime);
					
						// Both flags latch: once a newer file is met, no later file counts as old,
						// so iDateIndex is the length of the leading run of old files.
						if(dtFileDtm > dtBorder){blnDateGuard = true;}
						// Example: MaxSize 10 gives 10,000,000 bytes; with a 12,000,000-byte total
						// of 1,500,000-byte files, the first two files find the total at or over
						// the limit and are subtracted (10,500,000, then 9,000,000), the third is
						// under, so iSizeIndex is 2.
						if(lngSafeDirSize < this.mMaxSize * 1000000L){blnSizeGuard = true;}
						if(!blnSizeGuard){lngSafeDirSize -= fi.Length;}

						if(!blnDateGuard){iDateIndex +=1;}
						if(!blnSizeGuard){iSizeIndex++;}
						//Client IP
						mClientIPList.Sort();
						if(mClientIPList.BinarySearch(strClientIP)<0){mClientIPList.Add(strClientIP);}
						mASPXList.Sort();
						if(mASPXList.BinarySearch(strASPX_Page)<0){mASPXList.Add(strASPX_Page);}
						mUserList.Sort();
						if(mUserList.BinarySearch(strUserName)<0){mUserList.Add(strUserName);}
						mDateList.Sort();
						if(mDateList.BinarySearch(strShortDate)<0){mDateList.Add(strShortDate);}
					}
					catch(Exception e)
					{
						// A name that fails to parse is reported, adds to neither count, and the
						// loop moves on to the next file.
						this.OnError(this,new ErrorEventArgs(e.ToString()+":"+mPath));
					}
				}

				int iIndex = 0;
				// Both counts measure leading files of the same queue, so deleting the larger one
				// meets both limits.
				if(iDateIndex >iSizeIndex){iIndex = iDateIndex;}else{iIndex = iSizeIndex;}
				this.OnFileCreated(this,new FileCreatedEventArgs("Total="+mDirQueue.Count+",DateIndex="+iDateIndex+",SizeIndex="+iSizeIndex+",Index="+iIndex + ",mDirSize=" + mDirSize + ","+mPath));

				for(int iCount=0;iCount<iIndex;iCount++)
				{
					// Dequeues from the front, the same files the counts were measured on, and
					// subtracts each length from the total.
					System.IO.FileInfo fi = (System.IO.FileInfo)mDirQueue.Dequeue();
					fi.Delete();
					mDirSize -= fi.Length;
				}

				// The lists hold values from every queued file, including those just deleted.
				SaveList();
			}
			catch(Exception e)
			{
				this.OnError(this,new ErrorEventArgs(e.ToString()+":"+mPath));
			}
			finally
			{
				// Reset in finally so that a failed pass does not block later ticks.
				mDoGuardDone = true;
			}
		}
		/// <summary>
		/// Overwrites four .txt files in the watched directory, one value per line; the .txt names
		/// fall outside the *.htm watch filter.
		/// </summary>
		private void SaveList()
		{
			try
			{
				//ClientIP
				System.IO.FileStream fs = new System.IO.FileStream(this.mPath +"\\ClientIP_List.txt",System.IO.FileMode.Create,System.IO.FileAccess.Write);
				System.IO.StreamWriter sw= new System.IO.StreamWriter(fs);
				foreach(string strClientIP in mClientIPList)
				{
					sw.WriteLine(strClientIP);
				}
				sw.Flush();
				fs.Close();

				//ASPX
				fs = new System.IO.FileStream(this.mPath +"\\ASPX_List.txt",System.IO.FileMode.Create,System.IO.FileAccess.Write);
				sw= new System.IO.StreamWriter(fs);
				foreach(string strASPX_Page in mASPXList)
				{
					sw.WriteLine(strASPX_Page);
				}
				sw.Flush();
				fs.Close();

				//UserName
				fs = new System.IO.FileStream(this.mPath +"\\User_List.txt",System.IO.FileMode.Create,System.IO.FileAccess.Write);
				sw= new System.IO.StreamWriter(fs);
				foreach(string strUserName in mUserList)
				{
					sw.WriteLine(strUserName);
				}
				sw.Flush();
				fs.Close();

				//Date
				fs = new System.IO.FileStream(this.mPath +"\\Date_List.txt",System.IO.FileMode.Create,System.IO.FileAccess.Write);
				sw= new System.IO.StreamWriter(fs);
				foreach(string strDate in mDateList)
				{
					sw.WriteLine(strDate);
				}
				sw.Flush();
				fs.Close();
			}
			catch(Exception e)
			{
				this.OnError(this,new ErrorEventArgs(e.ToString()+":"+mPath));
			}
		}
		#endregion
		#region Dispose Pattern
		/// <summary>
		/// Stops the timer and the watcher and clears the collections; an exception is reported
		/// through OnError instead of being thrown.
		/// </summary>
		public void Dispose()
		{
			try
			{
				//Timer
				this.tmrGuard.Enabled = false;
				this.tmrGuard.Stop();
				this.tmrGuard.Dispose();
				//ArrayList&Queue
				this.mClientIPList.Clear();
				this.mUserList.Clear();
				this.mASPXList.Clear();
				this.mDateList.Clear();
				//FileWatcher
				this.mFileSystemWatcher.EnableRaisingEvents = false;
				this.mFileSystemWatcher.Dispose();
				this.mDirQueue.Clear();
				this.mWorkQueue.Clear();
			}
			catch(Exception e)
			{
				this.OnError(this,new ErrorEventArgs(e.ToString()+":"+mPath));
			}
		}
		#endregion
	}
}
