namespace PellaLor.Enterprise.Administration
{
	using System;
	using System.Collections;
	using System.Data;

	using PellaLor.Enterprise.Data;
	using PellaLor.Enterprise.Interface;

	/// <summary>
	/// The calls the admin pages make. The service marshals one instance as "AdminInterface" on
	/// the engine port with its engine injected, so every call runs in the service process,
	/// against its engine, registry and Statistics.dat. The pages reach it through Current.
	/// </summary>
	public class AdminInterface : MarshalByRefObject, IWebAdmin
	{
		private IEngine engine;

		IEngine IWebAdmin.PellaLorEngine
		{
			set { engine = value; }
		}

		/// <summary>
		/// A remoting proxy to the instance the service marshals on this machine.
		/// </summary>
		public static AdminInterface Current
		{
			get { return (AdminInterface)Activator.GetObject(typeof(AdminInterface), "tcp://localhost:" + Configuration.EnginePort + "/AdminInterface"); }
		}

		/// <summary>
		/// No lease, so the marshalled instance lives as long as the service.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>
		/// The Installation, Registration and Consultant tables of the service's registry, plus
		/// the engine's filters as the "Filter" table.
		/// </summary>
		public DataSet GetInstallationDetails()
		{
			DataSet ds = DataInterface.GetInstallationDetails(true).Copy();
			DataTable filters = engine.GetFilters().Tables[0].Copy();
			filters.TableName = "Filter";
			ds.Tables.Add(filters);
			return ds;
		}

		public DataSet GetFilterSettings(string filterGuid)
		{
			return engine.GetFilterSettings(filterGuid);
		}

		public void SetFilterSettings(string filterGuid, DataSet filterSettings)
		{
			engine.SetFilterSettings(filterGuid, filterSettings);
		}

		public POSTPROCESSING_TYPE GetPostProcessing()
		{
			return Configuration.PostProcessing;
		}

		public void SetPostProcessing(POSTPROCESSING_TYPE option)
		{
			Configuration.PostProcessing = option;
		}

		/// <summary>
		/// A "Filters" table (FilterGUID, FilterName) and, named after each FilterGUID, a table of
		/// the user's properties for that filter (Name, Value).
		/// </summary>
		public DataSet GetUserSettings(string uniqueUserId)
		{
			DataSet ds = new DataSet("UserSettings");
			DataTable filters = ds.Tables.Add("Filters");
			filters.Columns.Add("FilterGUID");
			filters.Columns.Add("FilterName");
			IUser user = engine.UserDirectory.GetUserFromUniqueID(uniqueUserId);
			foreach (DataRow filter in engine.GetFilters().Tables[0].Rows)
			{
				filters.Rows.Add(new object[] { filter["FilterGUID"], filter["FilterName"] });
				DataTable properties = ds.Tables.Add(filter["FilterGUID"].ToString());
				properties.Columns.Add("Name");
				properties.Columns.Add("Value");
				foreach (DictionaryEntry property in engine.MailServer.GetFilterProperties(filter["FilterGUID"].ToString(), user))
				{
					properties.Rows.Add(new object[] { property.Key, property.Value });
				}
			}
			return ds;
		}

		/// <summary>
		/// Rows are returned unchanged, so the pages can send back only the rows they edit.
		/// </summary>
		public UserList GetUserList()
		{
			UserList list = new UserList();
			list.Merge(engine.GetUserlist());
			list.AcceptChanges();
			return list;
		}

		public void SetUserList(UserList changedUsers)
		{
			engine.UpdateUserlist(changedUsers);
		}

		public bool GetDefaultMailboxEnabled()
		{
			return Configuration.DefaultMailboxFilteringEnabled;
		}

		public void SetDefaultMailboxEnabled(bool enabled)
		{
			Configuration.DefaultMailboxFilteringEnabled = enabled;
		}

		public ProductKeys GetProductKeys()
		{
			ProductKeys keys = new ProductKeys();
			keys.Merge(engine.GetProductKeys());
			return keys;
		}

		/// <summary>
		/// Returns the licence service's answer.
		/// </summary>
		public string AddProductKey(string productKey)
		{
			return engine.AddProductKey(productKey);
		}

		public PeriodicalStatistics GetGlobalPeriodStatistics(DateTime startDate, DateTime endDate)
		{
			return Statistics.Collect.GetGlobalPeriodStatistcs(startDate, endDate);
		}

		/// <summary>
		/// The top lists of the last 30 days, the period of the user summary beside them, with
		/// each user's full name from the directory.
		/// </summary>
		public TopLists GetTopLists()
		{
			TopLists top = Statistics.Collect.GetTopStatistics(DateTime.Today.AddDays(-30), DateTime.Today);
			foreach (DataRow row in top.TopStatistics.Rows)
			{
				IUser user = engine.UserDirectory.GetUserFromUniqueID(row["UserName"].ToString());
				if (user != null) row["FullName"] = user.Fullname;
			}
			top.AcceptChanges();
			return top;
		}

		/// <summary>
		/// The user's statistics, with user name, full name and e-mail address from the
		/// directory. A user without statistics gets no PeriodStatistics row.
		/// </summary>
		public PeriodicalStatistics GetUserPeriodStatistics(string uniqueUserId, DateTime startDate, DateTime endDate)
		{
			PeriodicalStatistics ps = Statistics.Collect.GetGlobalUserStatistics(uniqueUserId, startDate, endDate);
			IUser user = engine.UserDirectory.GetUserFromUniqueID(uniqueUserId);
			if (user != null && ps.PeriodStatistics.Rows.Count > 0)
			{
				DataRow row = ps.PeriodStatistics.Rows[0];
				row["UserName"] = user.Username;
				row["FullName"] = user.Fullname;
				row["Email"] = user.MailboxUsername + "@" + user.MailboxDomainName;
				ps.AcceptChanges();
			}
			return ps;
		}
	}
}
