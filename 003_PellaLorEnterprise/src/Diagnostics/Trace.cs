/*
 * Gates tracing per assembly: each gated call takes the name of the assembly that called it and
 * searches a sorted list read from the TraceModules registry value. The list is loaded on first
 * use and reloaded lazily after a registry change event marks it stale. On the first load that
 * finds a non-empty list, a file listener in the installation's Logs/Trace folder is added to the
 * shared trace listeners.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;
using Microsoft.Win32;
using PellaLor.Enterprise;

namespace PellaLor.Enterprise.Diagnostics
{
	/// <summary>
	/// Mirrors the members of System.Diagnostics.Trace; the properties forward to it, and each write,
	/// assert, fail, indent, unindent, flush and close call is handed on to it only when the calling
	/// assembly is listed in the TraceModules registry value.
	/// </summary>
	public class Trace
	{
		/// <summary>
		/// Starts true so the first gated call loads the registry list; the change handler sets it
		/// again.
		/// </summary>
		private static bool SettingsInvalidated = true;
		/// <summary>
		/// Assembly names allowed to trace; an empty array means none are.
		/// </summary>
		private static string[] ActiveTraceModules = new string[0];
		/// <summary>
		/// Created once, on the first load that finds the key, and kept for the life of the
		/// process.
		/// </summary>
		static private RegistryMonitor RegMonitor;

		#region Write

		/// <summary>
		/// Each public method calls Assembly.GetCallingAssembly itself, because inside
		/// TraceIsActive the call would return this assembly rather than the caller's. A caller
		/// that is not listed produces no output.
		/// </summary>
		public static void Write(string message, string category)
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.Write(message, category);
		}

		public static void Write(object value)
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.Write(value);
		}

		public static void Write(string message)
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.Write(message);
		}

		public static void Write(object value, string category)
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.Write(value, category);
		}
		

		/// <summary>
		/// The caller must be listed before condition is even looked at; an unlisted caller writes
		/// nothing, whatever the condition.
		/// </summary>
		public static void WriteIf(bool condition, object value, string category)
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.WriteIf(condition, value, category);
		}
		
		public static void WriteIf(bool condition, string message, string category)
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.WriteIf(condition, message, category);
		}

		public static void WriteIf(bool condition, object value)
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.WriteIf(condition, value);
		}

		public static void WriteIf(bool condition, string message)
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.WriteIf(condition, message);
		}
		
		
		#endregion

		#region WriteLine

		public static void WriteLine(string message, string category)
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.WriteLine(message, category);
		}

		public static void WriteLine(object value)
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.WriteLine(value);
		}

		public static void WriteLine(string message)
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.WriteLine(message);
		}

		public static void WriteLine(object value, string category)
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.WriteLine(value, category);
		}
		

		public static void WriteLineIf(bool condition, object value, string category)
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.WriteLineIf(condition, value, category);
		}
		
		public static void WriteLineIf(bool condition, string message, string category)
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.WriteLineIf(condition, message, category);
		}

		public static void WriteLineIf(bool condition, object value)
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.WriteLineIf(condition, value);
		}

		public static void WriteLineIf(bool condition, string message)
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.WriteLineIf(condition, message);
		}
		#endregion

		#region Assert

		/// <summary>
		/// For an unlisted caller, a false condition is ignored and nothing is reported.
		/// </summary>
		public static void Assert(bool condition)
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.Assert(condition);
		}

		public static void Assert(bool condition, string message)
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.Assert(condition, message);
		}

		public static void Assert(bool condition, string message, string detailMessage)
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.Assert(condition, message, detailMessage);
		}
		#endregion

		#region Fail

		public static void Fail(string message)
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.Fail(message);
		}

		public static void Fail(string message, string detailMessage)
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.Fail(message, detailMessage);
		}
		#endregion

		#region Properties

		/// <summary>
		/// Unlike the methods, the properties are not gated by the caller list, so any assembly can
		/// read or change these shared settings.
		/// </summary>
		public static bool AutoFlush
		{
			get
			{
				return System.Diagnostics.Trace.AutoFlush;
			}
			set
			{
				System.Diagnostics.Trace.AutoFlush = value;
			}
		}

		public static int IndentLevel
		{
			get
			{
				return System.Diagnostics.Trace.IndentLevel;
			}
			set
			{
				System.Diagnostics.Trace.IndentLevel = value;
			}
		}

		public static int IndentSize
		{
			get
			{
				return System.Diagnostics.Trace.IndentSize;
			}
			set
			{
				System.Diagnostics.Trace.IndentSize = value;
			}
		}

		/// <summary>
		/// Returns the shared collection itself, which also holds the file listener added by
		/// ReloadSettings.
		/// </summary>
		public static System.Diagnostics.TraceListenerCollection Listeners
		{
			get
			{
				return System.Diagnostics.Trace.Listeners;
			}
		}

		#endregion

		#region Other Members

		public static void Indent()
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.Indent();
		}

		public static void Unindent()
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.Unindent();
		}

		/// <summary>
		/// Close and Flush act on all shared listeners, not only on this caller's output.
		/// </summary>
		public static void Close()
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.Close();
		}

		public static void Flush()
		{
			if (TraceIsActive(Assembly.GetCallingAssembly().GetName().Name)) System.Diagnostics.Trace.Flush();
		}

		#endregion


		/// <summary>
		/// The flag is read outside the lock, so two threads that both see it set each reload, one
		/// after the other, under the lock.
		/// </summary>
		private static bool TraceIsActive(string callerName)
		{
			if (SettingsInvalidated)
			{
				ReloadSettings();
			}


			// BinarySearch needs the list sorted with this same case-insensitive invariant
			// comparer, which ReloadSettings does under the same lock; an empty list gives false.
			lock (typeof(Trace))
			{
				return (Array.BinarySearch(ActiveTraceModules, callerName, System.Collections.CaseInsensitiveComparer.DefaultInvariant) > -1);
			}
		}

		/// <summary>
		/// Holds the type lock for the whole reload, so TraceIsActive never searches the list
		/// between assignment and sort. The flag is cleared even when the key is missing or an
		/// error is caught, so no retry happens until the next change event.
		/// </summary>
		private static void ReloadSettings()
		{
			lock (typeof(Trace))
			{
				RegistryKey Key = null;
				try
				{
					Key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Configuration.SW_REGISTRY_SETTINGS);
				
					if(Key!=null)
					{
						// The value must be a multi-string; a missing one is an empty list. If it
						// is of another type, the cast throws, the catch publishes the exception
						// and the earlier list stays.
						ActiveTraceModules=(string[]) Key.GetValue("TraceModules", new string[0]);
						
						// Listener setup happens only here, on the first load; a later reload that
						// turns on a previously empty list adds no file.
						if (RegMonitor == null)
						{
							RegMonitor = new RegistryMonitor(Key);
							RegMonitor.RegChanged += new EventHandler(RegMonitor_RegChanged);
							
							if (ActiveTraceModules.Length > 0)
							{
								// The folder is InstallationPath/Logs/Trace, created if absent.
								string strTraceFolder = Path.Combine(PellaLor.Enterprise.Framework.InstallationPath, "Logs");
								strTraceFolder = Path.Combine(strTraceFolder, "Trace");
								if (Directory.Exists(strTraceFolder) == false) {
									Directory.CreateDirectory(strTraceFolder);
								}
								// Never overwrites a file: if <day>.trace.txt and
								// <day>-1.trace.txt exist, the loop settles on <day>-2.trace.txt,
								// where <day> is yyyyMMdd.
								string strTraceFile = Path.Combine(strTraceFolder, DateTime.Now.ToString("yyyyMMdd") + ".trace.txt");
								int i = 1;
								while (File.Exists(strTraceFile))
								{
									strTraceFile = Path.Combine(strTraceFolder, DateTime.Now.ToString("yyyyMMdd") + "-" + i + ".trace.txt");
									i++;
								}
								
								System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.TextWriterTraceListener(strTraceFile, "SEMTraceListener"));
								// Each write is flushed at once, so the file stays current if the
								// process stops.
								System.Diagnostics.Trace.AutoFlush = true;
							}
						}
						
						Key.Close();
						
						Array.Sort(ActiveTraceModules, System.Collections.CaseInsensitiveComparer.DefaultInvariant);
					}
				}
				catch (Exception ex) {
					if (Key != null) Key.Close();
					ExceptionManager.Publish(ex);
				}
				SettingsInvalidated = false;
			}
		}

		/// <summary>
		/// Only marks the list stale; the reload runs on the next gated call, on that caller's
		/// thread.
		/// </summary>
		private static void RegMonitor_RegChanged(object sender, EventArgs e)
		{
			lock (typeof(Trace)) 
			{
				SettingsInvalidated = true;
			}
		}
	}
}
