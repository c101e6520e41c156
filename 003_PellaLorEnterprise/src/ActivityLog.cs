/*
 * Records activity events as tab-separated lines in log files, through one shared instance created
 * by the first event. Callers queue each formatted line under a lock, and a background writer
 * thread waits on that lock, takes lines off the queue and appends them to a file named from the
 * current hour, day or month. Settings come from the "ActivityLog" configuration section. Restart
 * rereads them, replaces the writer thread and logs a startup event.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections;
using System.Reflection;
using Ice = PellaLor.Enterprise.Interface;

namespace PellaLor.Enterprise
{
	public class ActivityLog : IDisposable
	{
		/// <summary>
		/// Shared instance behind the static methods; it stays null until the first
		/// LogActivityEvent call.
		/// </summary>
		static ActivityLog LogInstance = null;

		public static Ice.ACTIVITY_TYPE GetLogSettings()
		{
			// Until something is logged there is no instance (LogActivityEvent creates it), so the
			// saved setting is read, as Restart would read it.
			return LogInstance == null ? (Ice.ACTIVITY_TYPE)Configuration.GetSection("ActivityLog").GetInt32("LogActivity", 0) : LogInstance.logActivityTypes;
		}

		public static void SetLogSettings(Ice.ACTIVITY_TYPE newValue)
		{
            Configuration.GetSection("ActivityLog").SetInt32("LogActivity", (int)newValue);
            // Before anything is logged there is no instance; the first event reads the saved setting.
            if (LogInstance == null) return;
            LogInstance.logActivityTypes = newValue;
            // Restart rereads the section just saved, so the new value survives it, and then
            // starts a fresh writer.
            LogInstance.Restart();
		}

		Thread logWriter = null;

		public static void LogActivityEvent(Ice.ACTIVITY_TYPE activity,Ice.STATUS_TYPE status)
		{
			LogActivityEvent(activity,status,"Actitvity Information");
		}

		public static void LogActivityEvent(Ice.ACTIVITY_TYPE activity, Ice.STATUS_TYPE status, string message)
		{
			if (LogInstance == null)
			{
				// The check is repeated inside the lock so that callers racing on the first event
				// create only one instance.
				lock(typeof(ActivityLog))
				{
					if (LogInstance == null)
					{
						LogInstance = new ActivityLog();
					}
				}
			}
			try
			{
				LogInstance.LogEvent(activity,status,message);
			}
			catch (Exception ex)
			{
				// Failures while queuing are published and not thrown back to the caller.
				ExceptionManager.Publish(ex);
			}
		}

		/// <summary>
		/// Lines waiting for the writer thread; LogEvent adds to it and GetNextMessage removes from
		/// it, both under SyncObject.
		/// </summary>
		Queue messageQueue = Queue.Synchronized(new Queue());

		readonly object SyncObject = new object();

		bool enabled = true;
        Ice.ACTIVITY_TYPE logActivityTypes = 0;
		Ice.STATUS_TYPE logStatusTypes = Ice.STATUS_TYPE.adLogStatusAll;
		Ice.LOGFILE_CREATION_TYPE newLogFile = 0;
		string logfilePath = "";
		int maxLogFileSize = -1;

		internal ActivityLog()
		{
			Restart();
		}

		internal void Restart()
		{
            Configuration.Section conf = Configuration.GetSection("ActivityLog");

            logActivityTypes = (Ice.ACTIVITY_TYPE)conf.GetInt32("LogActivity", (int)logActivityTypes);
            // When the adDisabled bit is set, Restart returns before starting a writer and
            // LogEvent drops every event.
            enabled = (logActivityTypes & Ice.ACTIVITY_TYPE.adDisabled) != Ice.ACTIVITY_TYPE.adDisabled;
			if (!enabled)
				return;
			// log to file
			try
			{
                // A missing creation setting reads as 0, which gives daily files; one that cannot
                // be converted leaves the previous value.
                newLogFile = (Ice.LOGFILE_CREATION_TYPE)conf.GetInt32("CreateLogFile");
			}
			catch{}

            logfilePath = conf.GetString("LogfilePath", "").Trim();
			if (logfilePath == "")
			{
                // With no configured path, this uses Logs\ActivityLogs under the parent of the
                // assembly's folder; an assembly in C:\App\bin gives C:\App\Logs\ActivityLogs.
                logfilePath = Path.Combine(new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).Parent.FullName, "Logs\\ActivityLogs");
			}
			if (!Directory.Exists(logfilePath))
			{
				// A failure here is ignored, but GetLogFilename tries again and its exception
				// stops the writer thread.
				try {Directory.CreateDirectory(logfilePath);}
				catch {}
			}
            maxLogFileSize = conf.GetInt32("MaxLogFileSize", -1);
			logStatusTypes = (Ice.STATUS_TYPE)conf.GetInt32("LogStatus",(int)logStatusTypes);

			if (logWriter != null)
			{
				// Interrupting wakes a writer blocked on an empty queue, so it closes its file and
				// ends; this waits at most one second for that.
				logWriter.Interrupt();
				logWriter.Join(new TimeSpan(0,0,1));
			}
			logWriter = new Thread(new ThreadStart(WriteMessagesToLog));
			logWriter.Name = "ActivityLogWriter";
			logWriter.IsBackground = true;
			logWriter.Priority = ThreadPriority.BelowNormal;
			logWriter.Start();

			// The startup event passes through the same activity filter as any other event.
			LogEvent(Ice.ACTIVITY_TYPE.adLogStartup, Ice.STATUS_TYPE.adLogStatusAll, "");
		}

		internal string FormatMessage(Ice.ACTIVITY_TYPE activity, Ice.STATUS_TYPE status, string message)
		{
			// The activity name loses "adLog" and the status name loses its first two characters,
			// so adLogStartup becomes "Startup" and adLogStatusAll becomes "LogStatusAll".
			return DateTime.Now.ToString("yyyyMMdd HH:mm:ss") + "\t" + Enum.GetName(typeof(Ice.ACTIVITY_TYPE),activity).Replace("adLog","") + "\t" + Enum.GetName(typeof(Ice.STATUS_TYPE),status).Remove(0,2) + "\t" + message;
		}


		internal void LogEvent(Ice.ACTIVITY_TYPE activity, Ice.STATUS_TYPE status, string message)
		{
			if (!enabled)
				return;
			// A setting of 0 logs every activity. Otherwise all bits of the activity must be set:
			// with a setting of 6, activity 2 passes and activity 8 is dropped.
			if (logActivityTypes != 0 && (logActivityTypes & activity) != activity)
				return;

			lock (SyncObject)
			{
				lock(messageQueue.SyncRoot)
				{
					messageQueue.Enqueue(this.FormatMessage(activity,status,message));
				}

				// PulseAll must run while SyncObject is held; it wakes a writer waiting in
				// GetNextMessage.
				if (messageQueue.Count == 1 || (logWriter != null && (logWriter.ThreadState & ThreadState.WaitSleepJoin) == ThreadState.WaitSleepJoin ))
					Monitor.PulseAll(SyncObject);
			}
		}

		internal string GetNextMessage()
		{
			string message;

			lock (SyncObject)
			{
				// The count is checked again after each wake. Wait releases SyncObject, which lets
				// LogEvent enter and pulse.
				while (messageQueue.Count == 0)
				{
					Monitor.Wait(SyncObject);
				}

				lock (messageQueue.SyncRoot)
				{
					try
					{
						message = messageQueue.Dequeue().ToString();
					}
					catch
					{
						// An empty string is skipped by the writer rather than written.
						message = "";
					}
				}
			}
			return message;
		}

		string GetLogFilename()
		{
			StringBuilder filename = new StringBuilder();
			// Hourly takes precedence over monthly, and neither flag gives daily files; hourly at
			// 14:05 ends the name with "14.log".
			if ((newLogFile & Ice.LOGFILE_CREATION_TYPE.adEveryHour) == Ice.LOGFILE_CREATION_TYPE.adEveryHour)
				filename.Append(DateTime.Now.ToString("yyyyMMddHH"));
			else if ((newLogFile & Ice.LOGFILE_CREATION_TYPE.adEveryMonth) == Ice.LOGFILE_CREATION_TYPE.adEveryMonth)
				filename.Append(DateTime.Today.ToString("yyyyMM"));
			else
				filename.Append(DateTime.Today.ToString("yyyyMMdd"));

			if (!Directory.Exists(logfilePath))
			{
				Directory.CreateDirectory(logfilePath);
			}
			return Path.Combine(logfilePath, filename.ToString() + ".log");
		}

		internal void WriteMessagesToLog()
		{
			try
			{
				string message = GetNextMessage();

				// The file name is worked out again for each message, so a new file starts when the
				// hour, day or month changes.
				string filename = GetLogFilename();
				StreamWriter logFile = new StreamWriter(filename, true, Encoding.Default);
				while (true)
				{
					try
					{
						if (message != "")
						{
							if (filename != GetLogFilename())
							{
								logFile.Close();
								logFile = new StreamWriter(filename = GetLogFilename(), true, Encoding.Default);
							}
							logFile.WriteLine(message);
						}
					}
					catch (ThreadAbortException)
					{
						break;
					}
					catch (ThreadInterruptedException)
					{
						break;
					}
					catch (ThreadStateException)
					{
						break;
					}
					catch (Exception ex)
					{
						ExceptionManager.Publish(ex);
					}
					logFile.Flush();
					try { message = this.GetNextMessage(); }
					catch (ThreadInterruptedException) { break; }
				}
				logFile.Close();
			}
			catch (ThreadInterruptedException) {}
			catch (Exception ex)
			{
				ExceptionManager.PublishMessage("Failed to start activity log: " + ex.Message);
				ExceptionManager.Publish(ex);
			}
		}
		public void Dispose()
		{
			if (logWriter != null)
			{
				try
				{
					// Waits at most 10 ms and does not interrupt; the thread is a background
					// thread, so it cannot keep the process alive.
					logWriter.Join(10);
				}
				catch {}
			}
		}
	}
}
