/*
 * Publishes exceptions as XML to a web service, the Windows event log and a dated log file, as
 * chosen by switches in a static Hashtable that is loaded on first use. LoadConfiguration seeds
 * defaults and then overrides them from a registry key. SetLogSettings writes the switches to a
 * configuration section and pushes them into the loaded table through SetConfiguration. Publish
 * checks the enabled switch and the log level, builds the document through ConvertExceptionInfo
 * and SerializeToXml, then tries each sink in turn. A failed web send redirects the document to
 * the event log, and Publish catches each sink's failure.
 */
using System;
using System.Web;
using System.Xml;
using System.Text;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Collections;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using PellaLor.Enterprise.Interface;
using PellaLor.Enterprise.Debug;

namespace PellaLor.Enterprise
{
	/// <summary>
	/// Summary description for ExceptionManager.
	/// </summary>
	public class ExceptionManager
	{
		private const string SW_REGISTRY_EXCEPTION = "Software\\PellaLor\\Enterprise\\ExceptionHandling";

		/// <summary>
		/// Shared count of failed web sends. PublishToWeb raises it atomically and nothing resets
		/// it, so failure reports can be thinned out.
		/// </summary>
		static int _webSendFailureCount = 0;
		/// <summary>
		/// Null until the first load; keys are the seeded defaults plus lowercase registry value
		/// names.
		/// </summary>
		static private Hashtable _configData = null;

		/// <summary>
		/// Reads the switches from the configuration section. Enabled defaults to 1 and the others
		/// to 0, so a missing Enabled value counts as enabled; for example Enabled=0 and Web=1 give
		/// adDisabled|adWebSend.
		/// </summary>
		public static EXCEPTION_HANDLING_TYPE GetLogSettings()
		{	
			EXCEPTION_HANDLING_TYPE igSettings = 0;
			using (Configuration.Section sSection = Configuration.GetSpecialSection("Enterprise\\ExceptionHandling"))
				{
					if(sSection.GetInt32("Enabled",1)!=1) igSettings |= EXCEPTION_HANDLING_TYPE.adDisabled;
					if(sSection.GetInt32("File",0)==1) igSettings |= EXCEPTION_HANDLING_TYPE.adFile;
					if(sSection.GetInt32("Web",0)==1) igSettings |= EXCEPTION_HANDLING_TYPE.adWebSend;
					if(sSection.GetInt32("EventLog",0)==1) igSettings |= EXCEPTION_HANDLING_TYPE.adEventLog;
				}
			return igSettings;
		}

		/// <summary>
		/// Stores each flag as 1 or 0, then applies the same flags to the in-memory table so
		/// Publish sees them without a reload. On failure the exception is published and then
		/// rethrown.
		/// </summary>
		public static void SetLogSettings(EXCEPTION_HANDLING_TYPE value)
		{
			try
			{
				using (Configuration.Section sSection = Configuration.GetSpecialSection("Enterprise\\ExceptionHandling"))
				{
					sSection.BeginEdit();
					sSection.SetInt32("File",((value&EXCEPTION_HANDLING_TYPE.adFile)==EXCEPTION_HANDLING_TYPE.adFile)?1:0);
					sSection.SetInt32("Web",((value&EXCEPTION_HANDLING_TYPE.adWebSend)==EXCEPTION_HANDLING_TYPE.adWebSend)?1:0);
					sSection.SetInt32("EventLog",((value&EXCEPTION_HANDLING_TYPE.adEventLog)==EXCEPTION_HANDLING_TYPE.adEventLog)?1:0);
					// Enabled is stored inverted: when adDisabled is set, 0 is written.
					sSection.SetInt32("Enabled",((value&EXCEPTION_HANDLING_TYPE.adDisabled)==EXCEPTION_HANDLING_TYPE.adDisabled)?0:1);
					sSection.EndEdit();
				}
				SetConfiguration(value);
			}
			catch(Exception e)
			{
				Publish(e);
				throw(e);
			}
		}

		static private Hashtable ExceptionConfig
		{
			// A synchronized static accessor locks on the type, as LoadConfiguration does, so
			// concurrent first readers load the table only once.
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				if (_configData == null) LoadConfiguration();
				return _configData;
			}

		}
		/// <summary>
		/// When the table has not been loaded yet, it is loaded from defaults and the registry, and
		/// the passed flags are not applied to it.
		/// </summary>
		internal static void SetConfiguration(EXCEPTION_HANDLING_TYPE values)
		{
			if (_configData == null)
			{
				LoadConfiguration();
				return;
			}
			lock(_configData.SyncRoot)
			{
				try
				{
					_configData["enabled"] = (((values & EXCEPTION_HANDLING_TYPE.adDisabled) != EXCEPTION_HANDLING_TYPE.adDisabled));
					_configData["web"] = (((values & EXCEPTION_HANDLING_TYPE.adWebSend) == EXCEPTION_HANDLING_TYPE.adWebSend));
					_configData["eventlog"] = (((values & EXCEPTION_HANDLING_TYPE.adEventLog) == EXCEPTION_HANDLING_TYPE.adEventLog));
					_configData["file"] = (((values & EXCEPTION_HANDLING_TYPE.adFile) == EXCEPTION_HANDLING_TYPE.adFile));
				}
				catch(Exception e)
				{
					throw(e);
				}
			}
		}
		/// <summary>
		/// Defaults turn on the enabled and web switches and turn off event log and file. Each
		/// value under the registry key then overrides the entry named by its lowercased name, and
		/// a value that fails to convert leaves the earlier entry in place.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		private static void LoadConfiguration()
		{	
			// The field is assigned before the table is filled; ExceptionConfig synchronizes on the
			// type as this method does, so no thread reads the table through it until it is filled.
			_configData = new Hashtable();
			lock(_configData.SyncRoot)
			{
				_configData.Add("enabled",true);
				_configData.Add("web",true);
				_configData.Add("eventlog",false);
				_configData.Add("file",false);
				_configData.Add("loglevel",ExceptionLogLevel.Any);
				_configData.Add("weburl","http://errors.example/enterprise/debug/errHandler.asmx");
				try
				{
					RegistryKey keyData = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SW_REGISTRY_EXCEPTION);
					if(keyData != null)
					{
						foreach(string name in keyData.GetValueNames())
						{
							switch(name.ToLower())
							{
								case "loglevel":
									try
									{
										// A non-numeric value makes Convert.ToInt32 throw, and the
										// empty catch keeps the previous level; values outside
										// Any..Important become 0. The stored value is an int,
										// which Publish unboxes as the enum.
										_configData["loglevel"] = Convert.ToInt32(keyData.GetValue(name, _configData["loglevel"]));
										if(((int)_configData["loglevel"] < (int)ExceptionLogLevel.Any)||((int)_configData["loglevel"] > (int)ExceptionLogLevel.Important)) _configData["loglevel"] = 0;
									}
									catch{}
									continue;
								case "enabled":
								case "web":
								case "eventlog":
								case "file":
									try
									{
										// A DWORD of 1 converts to true, and so does a string
										// "True". A string "1" throws a FormatException, so the
										// default stays.
										_configData[name.ToLower()] = Convert.ToBoolean(keyData.GetValue(name, _configData[name.ToLower()]));
									}
									catch{}
									continue;
								default:
									try
									{
										// Other names, such as weburl or logfile, are kept as
										// strings for PublishToWeb and PublishToFile.
										_configData[name.ToLower()] = keyData.GetValue(name).ToString();
									}
									catch{}
									continue;
							}
						}
						keyData.Close();
					}
				}
				catch(Exception e)
				{
					// PublishMessage writes straight to the event log without reading the table,
					// so this cannot recurse into the load. Entries set before the failure keep
					// their values.
					PublishMessage(e);
				}
			}
		}

		#region Private functions
		/// <summary>
		/// Adds environment details under keys of the form prefix.Name, either to the caller's
		/// collection or to a new one when none is given. Each lookup sits in its own try, so one
		/// that fails records "Exception: " plus the error text and the rest still run. If the
		/// collection already holds one of these keys, NameValueCollection.Add joins the values
		/// with a comma.
		/// </summary>
		private static XmlDocument ConvertExceptionInfo(Exception e, NameValueCollection additionalInfo)
		{
			//Add general informations
			if(additionalInfo == null) additionalInfo = new NameValueCollection();
			// GetEntryAssembly returns null when called from unmanaged code or in a domain a host
			// made (ASP.NET, a test runner); this assembly's name stands in then.
			string prefix = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Name;
			try
			{
				additionalInfo.Add(prefix+".MachineName", System.Environment.MachineName);
			}
			catch(Exception ex)
			{
				additionalInfo.Add(prefix+".MachineName", "Exception: " + ex.ToString());
			}

			try
			{
				additionalInfo.Add(prefix+".TimeStamp", System.DateTime.Now.ToString(CultureInfo.CurrentUICulture));
			}
			catch(Exception ex)
			{
				additionalInfo.Add(prefix+".TimeStamp", "Exception: " + ex.ToString());
			}

			try
			{
				additionalInfo.Add(prefix+".FullName", Assembly.GetExecutingAssembly().FullName);
			}
			catch(Exception ex)
			{
				additionalInfo.Add(prefix+".FullName", "Exception: " + ex.ToString());
			}

			try
			{
				additionalInfo.Add(prefix+".AppDomainName", AppDomain.CurrentDomain.FriendlyName);
			}
			catch(Exception ex)
			{
				additionalInfo.Add(prefix+".AppDomainName", "Exception: " + ex.ToString());
			}

			try
			{
				additionalInfo.Add(prefix+".ThreadIdentity", Thread.CurrentPrincipal.Identity.Name);
			}
			catch(Exception ex)
			{
				additionalInfo.Add(prefix+".ThreadIdentity", "Exception: " + ex.ToString());
			}

			try
			{
				additionalInfo.Add(prefix+".WindowsIdentity", System.Security.Principal.WindowsIdentity.GetCurrent().Name);
			}
			catch(Exception ex)
			{
				additionalInfo.Add(prefix+".WindowsIdentity", "Exception: " + ex.ToString());
			}

			try
			{
				additionalInfo.Add(prefix+".Identity", Configuration.Identity);
			}
			catch(Exception ex)
			{
				additionalInfo.Add(prefix+".Identity", "Exception: " + ex.ToString());
			}

			try
			{
				additionalInfo.Add(prefix+".MachineKey", Configuration.MachineKey);
			}
			catch(Exception ex)
			{
				additionalInfo.Add(prefix+".MachineKey", "Exception: " + ex.ToString());
			}

			try
			{
				additionalInfo.Add(prefix+".ContactEmail", Configuration.Email);
			}
			catch(Exception ex)
			{
				additionalInfo.Add(prefix+".ContactEmail", "Exception: " + ex.ToString());
			}
			
			return SerializeToXml(e, additionalInfo);
		}

		/// <summary>
		/// Builds an ExceptionInformation root with an optional attribute element for the
		/// additional info. It then adds one Exception element per exception in the InnerException
		/// chain, each nested inside its outer one, so one inner exception gives
		/// ExceptionInformation/Exception/Exception.
		/// </summary>
		private static XmlDocument SerializeToXml(Exception e, NameValueCollection additionalInfo)
		{
			XmlDocument document = new XmlDocument();
			XmlElement root = document.CreateElement("ExceptionInformation");
			document.AppendChild(root);
			XmlElement el;
			XmlElement detail;
			XmlText text;
			XmlAttribute att;
			//Serialize additional info property
			if(additionalInfo != null && additionalInfo.Count > 0)
			{
				el = document.CreateElement("AdditionalInformationProperty");
				foreach(string key in additionalInfo)
				{
					// Only spaces are replaced, so a key must otherwise be a valid XML name or
					// CreateAttribute throws. Keys "a b" and "a_b" map to one attribute, and the
					// later value replaces the earlier one.
					att = document.CreateAttribute(key.Replace(" ", "_"));
					att.Value = additionalInfo.Get(key);
					el.Attributes.Append(att);
				}
				
				root.AppendChild(el);
			}
			// Serialize exception hierarchy
			if(e == null)
			{
				el = document.CreateElement("Exception");
				root.AppendChild(el);
			}
			else
			{
				Exception x = e;
				XmlElement p = null;
				//Serialute each exception
				do
				{
					el = document.CreateElement("Exception");
					att = document.CreateAttribute("ExceptionType");
					att.Value = x.GetType().FullName;
					el.Attributes.Append(att);

					// serialize the public properties of exception
					PropertyInfo[] properties = x.GetType().GetProperties();
					
					foreach(PropertyInfo prop in properties)
					{
						// InnerException is left out because it becomes a nested element, and
						// StackTrace because it becomes a child element. Properties whose value is
						// null are omitted.
						if(prop.Name != "InnerException" && prop.Name != "StackTrace" && prop.GetValue(x, null) != null)
						{
							// collect additional informations
							if(prop.Name == "AdditionalInformation") 
							{
								if(prop.GetValue(x, null) != null)
								{
									NameValueCollection exinfo = prop.GetValue(x, null) as NameValueCollection;
									if(exinfo != null && exinfo.Count > 0)
									{
										detail = document.CreateElement("AdditionalInformationProperty");
										foreach(string key in exinfo)
										{
											att = document.CreateAttribute(key.Replace(" ", "_"));
											att.Value = exinfo.Get(key);
											detail.Attributes.Append(att);
										}

										el.AppendChild(detail);
									}
								}
							}
							else
							{
								att = document.CreateAttribute(prop.Name);
								// Every other property, such as Message or Source, becomes an
								// attribute holding its ToString text.
								att.Value = prop.GetValue(x, null).ToString();
								el.Attributes.Append(att);
							}
						}
					}
					if(x.StackTrace != null)
					{
						detail = document.CreateElement("StackTrace");
						text = document.CreateTextNode(x.StackTrace.ToString(CultureInfo.CurrentUICulture));
						detail.AppendChild(text);
						el.AppendChild(detail);
					}

					if(p == null)
					{
						root.AppendChild(el);
					}
					else
					{
						p.AppendChild(el);
					}

					p = el;
					x = x.InnerException;

				} while(x != null);

			}
			return document;
		}

		#endregion
		
		#region Public functions

		public static void Publish(Exception e)
		{
			Publish(e, ExceptionLogLevel.Verbose);
		}

		public static void Publish(Exception e, ExceptionLogLevel logLevel)
		{
			Publish(e, logLevel, null);
		}

		public static void Publish(Exception e, NameValueCollection additionalInfo)
		{
			Publish(e, ExceptionLogLevel.Verbose, additionalInfo);
		}

		// The core error publishing routine called from all other public error publishing
		// methods
		public static void Publish(Exception e, ExceptionLogLevel logLevel, NameValueCollection additionalInfo)
		{	
			if(!(bool)ExceptionConfig["enabled"])
				return;

			ExceptionLogLevel logLevelConfiguration = ExceptionLogLevel.Any;
			try
			{
				// If the stored value can't be unboxed as the enum, the level stays Any.
				logLevelConfiguration = (ExceptionLogLevel)ExceptionConfig["loglevel"];
			}
			catch{}
			
			// Events ranked below the configured level are dropped here.
			if(logLevelConfiguration > logLevel)
				return;

			XmlDocument expandedException = ConvertExceptionInfo(e, additionalInfo);
			// A failed web send forces an event log entry even when the eventlog switch is off.
			bool webFailed = false;
			try
			{
				if((bool)ExceptionConfig["web"])
					PublishToWeb(expandedException);
			}
			catch{webFailed=true;}

			try
			{
				if((bool)ExceptionConfig["eventlog"] || webFailed)
					PublishToEventLog(expandedException.OuterXml, EventLogEntryType.Error, 0, 0);
			}
			catch{}

			try
			{
				if((bool)ExceptionConfig["file"])
					PublishToFile(expandedException.OuterXml);
			}
			catch{}
		}

		/// <summary>
		/// The PublishMessage overloads write straight to the event log, ignoring the enabled
		/// switch and the log level.
		/// </summary>
		public static void PublishMessage(string message)
		{
			PublishToEventLog(message, EventLogEntryType.Information, 0, 0);
		}
		public static void PublishMessage(string message, EventLogEntryType entryType)
		{
			PublishToEventLog(message, entryType, 0, 0);
		}
		public static void PublishMessage(Exception e)
		{	
			PublishToEventLog(e.ToString(), EventLogEntryType.Error, 0, 0);
		}
		#endregion

		#region Private worker functions
		/// <summary>
		/// Sends the document through ErrHandler, using the configured weburl when present. When a
		/// proxy is configured and Configuration.Proxy has three parts, they become the credentials
		/// via NetworkCredential(proxy[2], proxy[1], proxy[0]), which takes user name, password and
		/// domain in that order.
		/// </summary>
		private static void PublishToWeb(XmlDocument expandedException)
		{
			// Declared outside the try so the failure message can name the target; it stays empty
			// if the failure comes before the URL is read.
			string url = "";
			try
			{
				using(ErrHandler eh = new ErrHandler())
				{
					if(ExceptionConfig.ContainsKey("weburl")) eh.Url = ExceptionConfig["weburl"].ToString();
					url = eh.Url;
					if(Configuration.UseProxy)
					{
						string[] proxy = Configuration.Proxy;
						if(proxy.Length == 3)
						{
							System.Net.WebProxy p = null;
							if(Configuration.ProxyUrl != "")
							{
								try
								{
									p = new System.Net.WebProxy(Configuration.ProxyUrl, Configuration.ProxyPort);
									p.BypassProxyOnLocal = true;
								}
								catch{}
							}						

							// An empty ProxyUrl or a failed WebProxy construction falls back to
							// the default proxy.
							if(p == null)
								p = System.Net.WebProxy.GetDefaultProxy();

							eh.Proxy = p;
							eh.Proxy.Credentials = new System.Net.NetworkCredential(proxy[2], proxy[1], proxy[0]);
						}
					}
					eh.PublishException(expandedException);
				}
			}
			catch(Exception e)
			{
				// The send failure itself is reported on the 1st failure and then every 20th (20, 40,
				// ...); rethrown, it makes Publish write the exception to the event log instead.
				int failures = Interlocked.Increment(ref _webSendFailureCount);
				if(failures == 1 || failures%20 == 0)
				{
					PublishMessage(new Exception("Failed to send error message to:"+url, e));
				}
				throw;
			}
		}

		/// <summary>
		/// Makes sure the PellaLor source exists in the Application log, then writes the entry.
		/// Both steps swallow every failure, so this method never throws to its callers.
		/// </summary>
		private static void PublishToEventLog(string message, EventLogEntryType entryType, short eventId, short category)
		{
			//ensure exists sourcee
			try
			{
				if(!EventLog.SourceExists("PellaLor"))
				{
					EventLog.CreateEventSource("PellaLor", "Application");
					//make it on this machines

					//needs administrator right of the current user account because this time it accesses the registry
					RegistryKey key = null;
					try
					{
						key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Eventlog\Application\PellaLor", true);
						if(key != null)
						{
							// Every caller of this private method is in this class, so the message
							// file path points beside this assembly.
							key.SetValue("EventMessageFile",Path.Combine(Path.GetDirectoryName(Assembly.GetCallingAssembly().Location),"RalroDex.dll"));
							key.Close();
						}
					}
					catch{}
				}
			}
			catch{}

			try
			{
				EventLog.WriteEntry("PellaLor", message, entryType, eventId, category);
			}
			catch{}
		}
		/// <summary>
		/// Writes to the logfile path when one is set. Otherwise it writes to
		/// Logs\ErrorLogs\&lt;yyyyMMdd&gt;.log under the parent of this assembly's directory,
		/// creating that directory; for an assembly in App\bin that is
		/// App\Logs\ErrorLogs\&lt;yyyyMMdd&gt;.log. A configured logfile's directory is not
		/// created, so a missing one makes the write fail and the error goes to the event log.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		private static void PublishToFile(string logmessage)
		{
			try
			{
				string filepath = "";
				if(ExceptionConfig.ContainsKey("logfile")) filepath = ExceptionConfig["logfile"].ToString();
				if(filepath.Trim() == "")
				{
					filepath = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).Parent.FullName;
					filepath = Path.Combine(filepath, @"Logs\ErrorLogs");
					filepath = Path.Combine(filepath, DateTime.Now.ToString("yyyyMMdd"));
					filepath += ".log";
					if(!Directory.Exists(Path.GetDirectoryName(filepath)))
					{
						Directory.CreateDirectory(Path.GetDirectoryName(filepath));
					}
				}

				// The method is already synchronized on the type, so this lock takes the same
				// monitor again and does not block.
				lock(typeof(ExceptionManager))
				{
					using (StreamWriter f = new StreamWriter(filepath, true, System.Text.Encoding.Default))
					{
						// Documents are appended with no separator between them, in the system
						// default encoding.
						f.Write(logmessage);
					}
				}
			}
			catch(Exception e)
			{
				PublishToEventLog("Failed to write log file.\n"+e.ToString(), EventLogEntryType.FailureAudit, 0, 0);
			}
		}
		#endregion
	}
}
