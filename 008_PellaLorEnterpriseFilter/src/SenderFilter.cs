/*
 * Decides whether to block or allow a mail message by matching its sender address and domain
 * against global white and black lists kept in the registry, and against per-user lists passed in
 * as filter properties. LoadSettings reads the global lists once into static sorted arrays.
 * SetFilterSettings rewrites them and reloads them, and GetFilterSettings returns them joined by
 * commas. ProcessClientMessages parses an UPDATECFG message body into the user-list properties
 * that FilterMessage later reads. Each FilterMessage call bumps a Processed counter in the
 * registry, and each block bumps a Blocked counter; GetFilterStatistics reports both.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;

using Microsoft.Win32;

using PellaLor.Enterprise.Interface;

namespace PellaLor.Enterprise.Filter
{
	public class SenderFilter : PellaLor.Enterprise.Interface.SPAMfilter
	{
		internal const string SW_REGISTRY_ROOT = @"Software\PellaLor\Enterprise\Modules\SF\{6A87ADB0-C5AD-48cf-963D-C14F71732C5F}";

		/// <summary>
		/// Global lists are shared by all instances, filled by LoadSettings (again after
		/// SetFilterSettings) and kept sorted with _comparer so BinarySearch can use them.
		/// </summary>
		private static string[] _globalWhiteListEmail = new string[] {};
		private static string[] _globalWhiteListDomain = new string[] {};
		private static string[] _globalBlackListEmail = new string[]  {};
		private static string[] _globalBlackListDomain = new string[]  {};
		/// <summary>
		/// Once set, LoadSettings skips the registry. SetFilterSettings clears it to force a
		/// reread.
		/// </summary>
		private static bool _loaded = false;

		private void UpdateProcessed()
		{
			IncrementStats("Processed");
		}

		private void UpdateBlocked()
		{
			IncrementStats("Blocked");
		}

		/// <summary>
		/// Adds one to a counter under SW_REGISTRY_ROOT, which GetFilterStatistics reports.
		/// </summary>
		private void IncrementStats(string statisticsName)
		{
			lock (typeof(SenderFilter))
			{
				RegistryKey rk = Registry.LocalMachine.CreateSubKey(SW_REGISTRY_ROOT);
				// A missing value counts as 0, so the first call writes 1. The lock keeps two
				// threads from reading the same count and losing an increment.
				rk.SetValue(statisticsName, Convert.ToInt64(rk.GetValue(statisticsName, 0)) + 1);
				rk.Close();
			}
		}

		private System.Collections.CaseInsensitiveComparer _comparer = new CaseInsensitiveComparer();

		public SenderFilter()
		{
			LoadSettings();
		}

		private void LoadSettings()
		{
			if(_loaded)
				return;
			lock (typeof(SenderFilter))
			{
				RegistryKey rk = Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT);
				// If the key does not exist, the lists keep their current contents and _loaded
				// still becomes true.
				if (rk != null)
				{
					object value = rk.GetValue("GWLE");
					string[] list;
					if(value != null)
					{
						if(!(value is string[]))
						{
							list = value.ToString().Split(new char[] { ',' });
						}
						else
						{
							list = (string[]) value;
						}
					}
					else
					{
						list = new string[]{};
					}
					_globalWhiteListEmail = list;
					value = rk.GetValue("GWLD");
					if(value != null)
					{
						if(!(value is string[]))
						{
							list = value.ToString().Split(new char[] { ',' });
						}
						else
						{
							list = (string[]) value;
						}
					}
					else
					{
						list = new string[]{};
					}
					_globalWhiteListDomain = list;
					value = rk.GetValue("GBLE");
					if(value != null)
					{
						if(!(value is string[]))
						{
							list = value.ToString().Split(new char[] { ',' });
						}
						else
						{
							list = (string[]) value;
						}
					}
					else
					{
						list = new string[]{};
					}
					_globalBlackListEmail = list;
					value = rk.GetValue("GBLD");
					if(value != null)
					{
						if(!(value is string[]))
						{
							list = value.ToString().Split(new char[] { ',' });
						}
						else
						{
							list = (string[]) value;
						}
					}
					else
					{
						list = new string[]{};
					}
					_globalBlackListDomain = list;
					rk.Close();
					// These sorts are what make the BinarySearch calls in FilterMessage valid for
					// the global lists.
					Array.Sort(_globalWhiteListEmail, _comparer);
					Array.Sort(_globalWhiteListDomain, _comparer);
					Array.Sort(_globalBlackListEmail, _comparer);
					Array.Sort(_globalBlackListDomain, _comparer);
				}
			}
			_loaded = true;
		}

		/// <summary>
		/// Precedence: a global block can be overridden by a user allow, and a global allow by a
		/// user block. Only when neither global list matches do the user lists decide, with block
		/// checked before allow. Anything unmatched, or any exception, gives adUnspecified.
		/// </summary>
		public override FILTER_MESSAGE_RESPONSE FilterMessage(ref IMailMessage message, ref StringDictionary filterProperties)
		{
			// Records the last stage reached, so an exception's log entry shows where it happened.
			int methodIndex = 0;
			// Counted before anything can fail, so Processed includes messages that end in
			// adUnspecified through the exception path.
			UpdateProcessed();
			try
			{
				methodIndex = 1;

				string email = message.SenderEmail.ToLower();
				// A sender with no address is blocked outright, before any list is consulted.
				if(email == "")
				{
					UpdateBlocked();
					return FILTER_MESSAGE_RESPONSE.adBlock;
				}
				methodIndex = 2;
				string domain = email.Substring(email.IndexOf("@") + 1).ToLower();

				methodIndex = 3;
				// Missing keys leave empty lists, which never match.
				string[] userWhiteListEmails = new string[]{};
				if (filterProperties.ContainsKey("UWLE"))
					userWhiteListEmails = filterProperties["UWLE"].Split(new char[] { ',' });
				string[] userWhiteListDomains = new string[]{};
				if (filterProperties.ContainsKey("UWLD"))
					userWhiteListDomains = filterProperties["UWLD"].Split(new char[] { ',' });
				string[] userBlackListEmails = new string[]{};
				if (filterProperties.ContainsKey("UBLE"))
					userBlackListEmails = filterProperties["UBLE"].Split(new char[] { ',' });
				string[] userBlackListDomains = new string[]{};
				if (filterProperties.ContainsKey("UBLD"))
					userBlackListDomains = filterProperties["UBLD"].Split(new char[] { ',' });

				// User lists come in unsorted on every call, so they are sorted here with the same
				// comparer before they are searched.
				Array.Sort(userWhiteListEmails, _comparer);
				Array.Sort(userWhiteListDomains, _comparer);
				Array.Sort(userBlackListEmails, _comparer);
				Array.Sort(userBlackListDomains, _comparer);
				methodIndex = 4;

				int blackEmailIndex = Array.BinarySearch(_globalBlackListEmail, email, _comparer);
				int blackDomainIndex = Array.BinarySearch(_globalBlackListDomain, domain, _comparer);
				// BinarySearch returns a non-negative index on a hit and a negative value
				// otherwise, so > -1 means found.
				if(blackEmailIndex > -1 || blackDomainIndex > -1)
				{
					if(Array.BinarySearch(userWhiteListEmails, email, _comparer) > -1
						|| Array.BinarySearch(userWhiteListDomains, domain, _comparer) > -1)
					{
						// The sender is allowed without touching the Blocked counter.
						return FILTER_MESSAGE_RESPONSE.adIgnore;
					}
					else
					{
						UpdateBlocked();
						return FILTER_MESSAGE_RESPONSE.adBlock;
					}
				}
				methodIndex = 5;

				int whiteEmailIndex = Array.BinarySearch(_globalWhiteListEmail, email, _comparer);
				int whiteDomainIndex = Array.BinarySearch(_globalWhiteListDomain, domain, _comparer);
				if(whiteEmailIndex > -1 || whiteDomainIndex > -1)
				{
					if(Array.BinarySearch(userBlackListEmails, email, _comparer) > -1
						|| Array.BinarySearch(userBlackListDomains, domain, _comparer) > -1)
					{
						UpdateBlocked();
						return FILTER_MESSAGE_RESPONSE.adBlock;
					}
					else
					{
						return FILTER_MESSAGE_RESPONSE.adIgnore;
					}
				}
				// Neither global list matched, so only the user lists decide. Block is checked
				// first, so a sender on both user lists is blocked.
				methodIndex = 6;
				if(Array.BinarySearch(userBlackListEmails, email, _comparer) > -1
					|| Array.BinarySearch(userBlackListDomains, domain, _comparer) > -1)
				{
					UpdateBlocked();
					return FILTER_MESSAGE_RESPONSE.adBlock;
				}
				else if(Array.BinarySearch(userWhiteListEmails, email, _comparer) > -1
					|| Array.BinarySearch(userWhiteListDomains, domain, _comparer) > -1)
				{
					return FILTER_MESSAGE_RESPONSE.adIgnore;
				}
			}
			catch(Exception e)
			{
				// The exception is published with the stage index and then swallowed, falling
				// through to adUnspecified.
				NameValueCollection nvc = new NameValueCollection(1);
				nvc.Add("MethodIndex", methodIndex.ToString());
				PellaLor.Enterprise.ExceptionManager.Publish(e, PellaLor.Enterprise.ExceptionLogLevel.Verbose, nvc);
			}
			return PellaLor.Enterprise.Interface.FILTER_MESSAGE_RESPONSE.adUnspecified;
		}

		public override void ProcessClientMessages(string message, ref IMailMessage messageData, ref StringDictionary filterProperties, out bool SaveProperties)
		{
			SaveProperties = false;
			// Any other message is ignored and SaveProperties stays false.
			if(message.Trim() == "UPDATECFG")
			{
				string bodyText = messageData.BodyPlainText;
				if(bodyText.IndexOf("<UWLE:") > -1)
				{
					// The +1 drops the '<', so the first pair starts with "UWLE:".
					bodyText = bodyText.Substring(bodyText.IndexOf("<UWLE:") + 1);
					// The settings end at a blank line followed by dashes, or failing that at
					// "||>". With neither, the rest of the body is used.
					if(bodyText.IndexOf("\r\n\r\n------") > -1)
						bodyText = bodyText.Substring(0, bodyText.IndexOf("\r\n\r\n------"));
					else if(bodyText.IndexOf("||>") > -1)
						bodyText = bodyText.Substring(0, bodyText.IndexOf("||>"));
					bodyText = bodyText.Replace("\r", "").Replace("\n", "");
					string[] settings = bodyText.Split(new char[] { '|', '|' });
					foreach(string settingNameValuePair in settings)
					{
						if(settingNameValuePair.Trim() != "")
						{
							string[] settingParts = settingNameValuePair.Split(new char[] { ':' });
							// The name is upper-cased. The value is the text after the first ':'
							// with one leading comma removed, and text after a second ':' is
							// dropped. A piece with no ':' stores an empty string.
							filterProperties[settingParts[0].ToUpper()] = 
								settingParts.Length > 1 ? (settingParts[1].StartsWith(",") ? settingParts[1].Substring(1) : settingParts[1]) : "";
							// UBLD is taken as the last setting, so anything after it is ignored.
							if(settingParts[0].ToUpper() == "UBLD")
								break;
						}
					}
					// Set whenever the UWLE marker is found, even if no pairs were parsed.
					SaveProperties = true;
				}
			}
		}

		public override System.Guid ModuleGUID
		{
			// The same GUID ends SW_REGISTRY_ROOT.
			get { return new Guid("{6A87ADB0-C5AD-48cf-963D-C14F71732C5F}"); }
		}

		public override System.String ModuleShortName
		{
			get { return "SfSf"; }
		}

		public override System.String ModuleFullName
		{
			get { return "PellaLor Sender filter"; }
		}

		public override System.String ModuleDescription
		{
			get { return "Filters messages based on sender and white/black lists"; }
		}

		public override System.String FilterAdmin
		{
			get 
			{
				// A type name and an assembly name, separated by a comma.
				return "PellaLor.Enterprise.Filter.SenderFilterAdmin,MilaVo";
			}
		}

		public override DataSet GetFilterSettings()
		{
			// Builds one table with one row, each column holding a comma-joined list in sorted
			// order. This is the same shape SetFilterSettings reads from Tables[0].Rows[0].
			DataSet retval = new DataSet();

			DataTable table = new DataTable();
			table.BeginInit();
			table.Columns.Add(new DataColumn("GWLE", typeof(string)));
			table.Columns.Add(new DataColumn("GWLD", typeof(string)));
			table.Columns.Add(new DataColumn("GBLE", typeof(string)));
			table.Columns.Add(new DataColumn("GBLD", typeof(string)));
			table.EndInit();
			retval.Tables.Add(table);

			DataRow row = table.NewRow();

			row["GWLE"] = string.Join(",", _globalWhiteListEmail);
			row["GWLD"] = string.Join(",", _globalWhiteListDomain);
			row["GBLE"] = string.Join(",", _globalBlackListEmail);
			row["GBLD"] = string.Join(",", _globalBlackListDomain);

			table.BeginLoadData();
			table.Rows.Add(row);
			table.EndLoadData();
			table.AcceptChanges();

			return retval;
		}

		public override void SetFilterSettings(DataSet newSettings)
		{
			// Missing or empty input leaves both the registry and the in-memory lists untouched.
			if(newSettings == null || newSettings.Tables.Count == 0 || newSettings.Tables[0].Rows.Count == 0)
				return;

			RegistryKey rk = Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT, true);
			if(rk == null)
			{
				// The key is created and the method called again, so the writable open succeeds on
				// the second pass.
				rk = Registry.LocalMachine.CreateSubKey(SW_REGISTRY_ROOT);
				rk.Close();
				SetFilterSettings(newSettings);
				return;
			}

			DataRow row = newSettings.Tables[0].Rows[0];

			// A value stored as plain text is deleted first, so each list ends up stored as a
			// string array. A null column stores an empty array.
			if(rk.GetValue("GWLE") != null && rk.GetValue("GWLE") is string)
				rk.DeleteValue("GWLE", false);
			rk.SetValue("GWLE", row.IsNull("GWLE")? (new string[0]) : row["GWLE"].ToString().Split(new char[] {','}));

			if(rk.GetValue("GWLD") != null && rk.GetValue("GWLD") is string)
				rk.DeleteValue("GWLD", false);
			rk.SetValue("GWLD", row.IsNull("GWLD")? (new string[0]) : row["GWLD"].ToString().Split(new char[] {','}));

			if(rk.GetValue("GBLE") != null && rk.GetValue("GBLE") is string)
				rk.DeleteValue("GBLE", false);
			rk.SetValue("GBLE", row.IsNull("GBLE")? (new string[0]) : row["GBLE"].ToString().Split(new char[] {','}));

			if(rk.GetValue("GBLD") != null && rk.GetValue("GBLD") is string)
				rk.DeleteValue("GBLD", false);
			rk.SetValue("GBLD", row.IsNull("GBLD")? (new string[0]) : row["GBLD"].ToString().Split(new char[] {','}));

			rk.Close();

			// Clearing the flag lets LoadSettings get past its early return, so the shared static
			// lists reflect the new values for every instance and are sorted again.
			_loaded = false;
			LoadSettings();
		}

		public override DataSet GetFilterStatistics()
		{
			DataSet retval = new DataSet();

			DataTable table = new DataTable();
			table.BeginInit();
			table.Columns.Add("Processed", typeof(long));
			table.Columns.Add("Blocked", typeof(long));
			table.EndInit();

			DataRow row = table.NewRow();
			// These zeros remain if the registry key is absent.
			row[0] = 0;
			row[1] = 0;

			RegistryKey rk = Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT);
			if(rk != null)
			{
				row[0] = Convert.ToInt64(rk.GetValue("Processed", 0));
				row[1] = Convert.ToInt64(rk.GetValue("Blocked", 0));
				rk.Close();
			}

			table.BeginLoadData();
			table.Rows.Add(row);
			table.EndLoadData();
			table.AcceptChanges();

			retval.Tables.Add(table);

			return retval;
		}

		public override object InitializeLifetimeService()
		{
			// A null lease means the remoting infrastructure never expires this object.
			return null;
		}
	}
}
