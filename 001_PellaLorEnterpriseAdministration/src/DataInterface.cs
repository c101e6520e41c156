/*
 * Hands the administration pages DataSets kept in the ASP.NET cache, each stored under a fixed key
 * or a key built from the arguments. GetInstallationDetails is the one method that fills its own
 * entry on a miss. Its shallow form builds Installation, Registration and, when present,
 * Consultant tables from registry values, and its full form asks AdminInterface.Current; either
 * result is cached with a one-day sliding expiration. The remaining readers only look up their key
 * and return null on a miss. SetMailboxesAdvanced and SetFiltersAdvanced evict their entry, so the
 * next lookup misses.
 */
namespace PellaLor.Enterprise.Administration
{
	using System;
	using System.Web;
	using System.Data;
	using Microsoft.Win32;
	
	public class DataInterface
	{
		///--------------------------------------------------------------------
		/// <summary>	Gets the installation details.</summary>
		/// <param name="shallow"></param>
		/// <returns>Dataset</returns>
		public static DataSet GetInstallationDetails(bool shallow)
		{
			// Each mode has its own entry: "INSTALLATION_DETAILS_0" holds the shallow registry
			// read and "INSTALLATION_DETAILS_1" holds the full set from AdminInterface.
			// HttpRuntime.Cache is the site's application cache and also works in the service,
			// where AdminInterface reads the shallow set.
			string strCacheKeyAll = "INSTALLATION_DETAILS_" + (shallow ? "0" : "1");
			// The as cast yields null both on a miss and when the key holds some other type, so
			// either case rebuilds the set.
			DataSet dsValue       = HttpRuntime.Cache.Get(strCacheKeyAll) as DataSet;

			if (dsValue == null)
			{
				// On the shallow path with no Installation key, the set stays empty with no
				// tables, and that empty set is cached and returned.
				dsValue = new DataSet(strCacheKeyAll);

				if (shallow)
				{
					// Generate shallow Dataset
					RegistryKey _mainKey = Registry.LocalMachine.OpenSubKey("Software\\PellaLor\\Installation");
					
					// OpenSubKey returns null when the key is absent, which skips all table
					// building, so callers must check each table for null before using it.
					if (_mainKey != null)
					{
						// "Installation"
						DataTable dtInstallation;

						// Generate Installation details

						// InstallationTable
						dtInstallation = dsValue.Tables.Add("Installation");

						// Column order here must match the order of values in the row array below,
						// so the two change together.
						dtInstallation.BeginInit();
						dtInstallation.Columns.Add("Identity",			typeof(Guid));
						dtInstallation.Columns.Add("MachineKey",		typeof(string));
						dtInstallation.Columns.Add("EngineVersion",		typeof(string));
						dtInstallation.Columns.Add("Directory",			typeof(string));
						dtInstallation.EndInit();

						// BeginLoadData suspends notifications, index upkeep and constraints while
						// the single row is added. AcceptChanges then marks the row Unchanged, so
						// the cached set holds no pending edits.
						dtInstallation.BeginLoadData();
						// GetValue returns its second argument when the name is missing, so an
						// absent EngineVersion or Directory shows as "Registry error" rather than
						// null. Identity text that is not in GUID format makes the Guid
						// constructor throw FormatException, which leaves the method before
						// anything is cached.
						dtInstallation.Rows.Add(new object[] { 
																 new System.Guid(_mainKey.GetValue("Identity", 
															     "00000000-0000-0000-0000-000000000000").ToString()),
																 _mainKey.GetValue("MachineKey",
																 "").ToString(),
																 _mainKey.GetValue("EngineVersion",
																 "Registry error").ToString(),
																 _mainKey.GetValue("Directory",
															     "Registry error").ToString()
															 });
						dtInstallation.EndLoadData();
						dtInstallation.AcceptChanges();

						// Add Registration Info Table
						dtInstallation = dsValue.Tables.Add("Registration");

						// dtInstallation is reused for each new table; earlier tables stay in
						// dsValue.Tables.
						dtInstallation.BeginInit();
						dtInstallation.Columns.Add("Company",	  typeof(string));
						dtInstallation.Columns.Add("Contact",	  typeof(string));
						dtInstallation.Columns.Add("Email",		  typeof(string));
						dtInstallation.EndInit();

						// "EMail" as Configuration reads it: Mono matches value names case-sensitively.
						dtInstallation.BeginLoadData();
						dtInstallation.Rows.Add(new object[] { 
																 _mainKey.GetValue("Company",
																 "Registry error").ToString(),
																 _mainKey.GetValue("Contact",
																 "Registry error").ToString(),
																 _mainKey.GetValue("EMail",
																 "Registry error").ToString()
															 });
						dtInstallation.EndLoadData();
						dtInstallation.AcceptChanges();

						// Add Partner info
						RegistryKey _partnerKey = _mainKey.OpenSubKey("Partner");
						// The Consultant table exists only when the Partner subkey is present and
						// its Consultant value is non-empty. Otherwise the set has two tables, and
						// DefaultPage leaves its consultant panel as declared.
						if (_partnerKey != null &&
							_partnerKey.GetValue("Consultant", "").ToString() != "") 
						{
							dtInstallation = dsValue.Tables.Add("Consultant");

							dtInstallation.BeginInit();
							dtInstallation.Columns.Add("Consultant",	typeof(string));
							dtInstallation.Columns.Add("Contact",		typeof(string));
							dtInstallation.Columns.Add("Email",			typeof(string));
							dtInstallation.Columns.Add("ID"     ,	    typeof(string));
							dtInstallation.EndInit();

							dtInstallation.BeginLoadData();
							dtInstallation.Rows.Add(new object[] { 
																	 _partnerKey.GetValue("Consultant", "").ToString(),
																	 _partnerKey.GetValue("ConsultantContact", "").ToString(),
																	 _partnerKey.GetValue("ConsultantEmail", "").ToString(),
																	 _partnerKey.GetValue("ConsultantID", "").ToString()
																 });
							dtInstallation.EndLoadData();
							dtInstallation.AcceptChanges();

							_partnerKey.Close();
						}
						else if (_partnerKey != null)
							_partnerKey.Close();
						
						_mainKey.Close();
					}
				}
				else
				{
					// Get full Dataset
					dsValue = AdminInterface.Current.GetInstallationDetails();
				}

				// The entry has no absolute expiry and a sliding window of one day
				// (TimeSpan(1,0,0,0)), so a set read at least daily is not rebuilt here while it
				// stays cached. Cache.Add keeps an existing entry under the same key, so when two
				// requests miss together the first stored set stays cached and the later caller
				// gets its own set back.
				HttpRuntime.Cache.Add(strCacheKeyAll, 
					dsValue, 
					null, 
					System.Web.Caching.Cache.NoAbsoluteExpiration, 
					new TimeSpan(1,0,0,0),
					System.Web.Caching.CacheItemPriority.Normal,
					null); 
			}
			return dsValue;
		}

		///------------------------------------------------------------------------
		/// <summary>
		///	Get Userlist Dataset
		/// </summary>
		/// <returns>Dataset</returns>
		public static DataSet GetUserList()
		{
			// Consts
        	string strCacheKeyAll = "MAILBOXES_USERLIST";

            // Reads through HttpContext.Current rather than HttpRuntime.Cache, so it needs a
            // request in progress. It returns null when nothing is stored under the key.
            return HttpContext.Current.Cache.Get(strCacheKeyAll) as DataSet;
		}

        public static void SetUserList(DataSet dsValue)
        {
        }

		///------------------------------------------------------------------------
		/// <summary>
		///	Get UserGrouplist Dataset
		/// </summary>
		/// <returns>Dataset</returns>
        public static DataSet GetGroupList()
        {
            // Consts
            string strCacheKeyAll = "MAILBOXES_GROUPLIST";

            return HttpContext.Current.Cache.Get(strCacheKeyAll) as DataSet;
        }

        public static void SetGroupList(DataSet dsValue)
        {
        }

        ///------------------------------------------------------------------------
        /// <summary>
        ///	Get Serched Userlist Dataset
        /// </summary>
        /// <returns>Dataset</returns>
        public static DataSet QueryUserList(string field, int fieldSearchType, string searchProperty)
        {
            // Each argument combination has its own entry: field "Name", search type 2 and
            // property "smith" look up "MAILBOXES_SEARCH_Name_2_smith".
            string strCacheKeyAll = "MAILBOXES_SEARCH_" + field + "_" + fieldSearchType + "_" + searchProperty;

            return HttpContext.Current.Cache.Get(strCacheKeyAll) as DataSet;

        }

		///------------------------------------------------------------------------
		/// <summary>
		///	Get Advanced Mailboxes settings Dataset
		/// </summary>
		/// <returns>Dataset</returns>
		public static DataSet GetMailboxesAdvanced()
		{
			// Consts
			string strCacheKeyAll = "MAILBOXES_ADVANCED";
			
			return HttpContext.Current.Cache.Get(strCacheKeyAll) as DataSet;
		}

		public static void SetMailboxesAdvanced()
		{
			// After removal, GetMailboxesAdvanced returns null until something is stored under the
			// key again.
			HttpContext.Current.Cache.Remove("MAILBOXES_ADVANCED");
		}

		///------------------------------------------------------------------------
		/// <summary>
		///	Get Filter List Dataset
		/// </summary>
		/// <returns>Dataset</returns>
		public static DataSet GetFilterList()
		{
			// Consts
			string strCacheKeyAll = "FILTERS_LIST";
			
			return HttpContext.Current.Cache.Get(strCacheKeyAll) as DataSet;
		}
		
		///------------------------------------------------------------------------
		/// <summary>
		///	Get Advanced Filters settings Dataset
		/// </summary>
		/// <returns>Dataset</returns>
		public static DataSet GetFiltersAdvanced()
		{
			// Consts
			string strCacheKeyAll = "FILTERS_ADVANCED";
			
			return HttpContext.Current.Cache.Get(strCacheKeyAll) as DataSet;
		}

		public static void SetFiltersAdvanced(DataSet dsValue)
		{
			// Evicts the entry, so the next GetFiltersAdvanced call misses.
			HttpContext.Current.Cache.Remove("FILTERS_ADVANCED");
		}

		///------------------------------------------------------------------------
		/// <summary>
		///	Get statistics from specified time period
		/// </summary>
		/// <returns>Dataset</returns>
		public static DataSet GetPeriodGlobalStatistics(DateTime startDate, DateTime endDate)
		{
			// Consts
			string strCacheKeyAll = "STATISTICS_P"+startDate.ToUniversalTime()+"_"+endDate.ToUniversalTime();

			// Both dates enter the key after ToUniversalTime, as text in the current culture's
			// default format. The same period under another culture, or with a different time of
			// day, therefore looks up a different key.
			return HttpContext.Current.Cache.Get(strCacheKeyAll) as DataSet;
		}


        public static DataSet GetPeriodUserStatistics(string userId, DateTime startDate, DateTime endDate)
        {
            // Consts
            string strCacheKeyAll = "STATISTCS_PU" + userId + "_" + startDate.ToUniversalTime() + "_" + endDate.ToUniversalTime();

            return HttpContext.Current.Cache.Get(strCacheKeyAll) as DataSet;
        }

        /// <summary>
        /// Same key scheme as the global statistics, with the group id placed before the two dates.
        /// </summary>
        public static DataSet GetPeriodGroupStatistics(string groupId, DateTime startDate, DateTime endDate)
        {
            // Consts
            string strCacheKeyAll = "STATISTICS_PG"+groupId+"_" + startDate.ToUniversalTime() + "_" + endDate.ToUniversalTime();

            return HttpContext.Current.Cache.Get(strCacheKeyAll) as DataSet;
        }

		///------------------------------------------------------------------------
		/// <summary>
		///	Get top 10 statistics
		/// </summary>
		/// <returns>Dataset</returns>
        public static DataSet GetTop10Statistics()
		{
			// Consts
			string strCacheKeyAll = "STATUSTICS_TOP10";
			
			return HttpContext.Current.Cache.Get(strCacheKeyAll) as DataSet;
		}

		///------------------------------------------------------------------------
		/// <summary>
		///	Get license keys
		/// </summary>
		/// <returns>Dataset</returns>
		public static DataSet GetProductKeys()
		{
			string strCacheKeyAll = "PRODUCTKEYS";
			return HttpContext.Current.Cache.Get(strCacheKeyAll) as DataSet;
		}

		///------------------------------------------------------------------------
		/// <summary>
		///	Set license keys
		/// </summary>
		public static void AddProductKey(string productKey)
		{
		}

		///------------------------------------------------------------------------
		/// <summary>
		///	Get logging data
		/// </summary>
		/// <returns>Dataset</returns>
		public static DataSet GetLoggingData()
		{
			string strCacheKeyAll = "LOGGING";
			return HttpContext.Current.Cache.Get(strCacheKeyAll) as DataSet;
		}

		///------------------------------------------------------------------------
		/// <summary>
		///	Set logging data
		/// </summary>
		public static void SetLoggingData(DataSet loggingData)
		{
		}
	}

}
