using System;
using System.Data;

namespace PellaLor.Enterprise.Interface
{
	/// <summary>
	/// This interface defines the public methods of the core engine of
	/// PellaLor for Exchange/Communigate Pro software.  All critical
	/// functions have been gathered into this interface.  All the public
	/// methods are defined here.
	/// </summary>
	public interface IEngine
	{
		#region ENGINE_FUNCTIONALITY

		/// <summary>
		/// Start must run before filtering or admin calls, since it sets up Cache and Logging.
		/// </summary>
		void Start();	// Called to start the engine - engine should start, initiating Cache, Logging etc.
		void Stop();	// Called to stop the engine

		/// <value>
		/// Gets instance to MailServerModule of loaded module - according to configuration settings.
		/// </value>
		IMailServerModule MailServer
		{
			// Which module is returned depends on configuration, so callers should not assume a
			// concrete type.
			get;
		}
		/// <value>
		/// Gets instance to UserDirectory of loaded module - according to configuration settings.
		/// </value>
		IUserDirectoryModule UserDirectory
		{
			get;
		}

		#endregion


		#region ENGINE_FILTERING

		/// <summary>
		/// Filters asynchronously a message using all filters
		/// </summary>
		/// <param name="message">The message</param>
		void FilterMessage(IMailMessage message);

		/// <summary>
		/// Filters a message using all filters with a choice of synchronous or asynchronous operation
		/// </summary>
		/// <param name="message">The message</param>
		/// <param name="async">Indicates whether operation is asynchronous (true) or synchronous</param>
		void FilterMessage(IMailMessage message, bool async);

		/// <summary>
		/// Filters synchronously a message using all filters
		/// </summary>
		/// <param name="message">The message</param>
		/// <returns>Filtering decision</returns>
		FILTER_MESSAGE_RESPONSE ProcessMessage(IMailMessage message);

		/// <summary>
		/// Allows client to client communication for filters
		/// </summary>
		/// <param name="filterGUID">unique id of the filter - that instructed the client(s) to communicate</param>
		/// <param name="message">a string message to the client(s)</param>
		/// <param name="messageData">Mail agent and its properties</param>
		void ProcessClientMessages(string filterGUID, string message, ref IMailMessage messageData);
		
		#endregion

		#region ADMINISTRATION_FUNCTIONALITY

		/// <summary>
		/// Determine whether password for web administration is correct
		/// </summary>
		/// <param name="password">Password to check</param>
		/// <returns>True if password is correct, otherwise false.</returns>
		bool ValidateAdminPassword(string password);


		/// <summary>
		/// Changes the password for administration website
		/// </summary>
		/// <param name="currentPassword">Current password</param>
		/// <param name="newPassword">New password</param>
		void SetAdminPassword(string currentPassword, string newPassword);


		#region USERS

		/// <value>
		/// Gets number of FilterEnabled users
		/// </value>
		long FilterEnabledUserCount
		{
			// Returned as long, while IUserDirectoryModule reports the same count as int.
			get;
		}

		/// <summary>
		/// Get list of known users as dataset
		/// </summary>
		/// <returns>List of known users</returns>
		DataSet GetUserlist();
		/// <summary>
		/// Updates list of known users
		/// </summary>
		/// <param name="changedUsers">Dataset containing users which changed filter/toolbar access or users who shouldn't be used anymore</param>
		void UpdateUserlist(DataSet changedUsers);
		

		/// <summary>
		/// Get settings for toolbar 
		/// </summary>
		/// <returns>Settings for toolbar</returns>
		DataSet GetToolbarSettings();
		/// <summary>
		/// Sets new setting for toolbar
		/// </summary>
		/// <param name="newToolbarSettings">New setting</param>
		void SetToolbarSettings(DataSet newToolbarSettings);

		#endregion


		#region FILTERS

		/// <summary>
		/// Get list of spam filters
		/// </summary>
		/// <returns>Spamfilter list</returns>
		DataSet GetFilters();
		/// <summary>
		/// Get full name of the filters administration website or settings page
		/// </summary>
		/// <param name="filterGuid">Unique id of the filter</param>
		/// <returns>Full name of administration website</returns>
		string GetFilterAdminFullname(string filterGuid);


		/// <summary>
		/// Updates settings of specified spamfilter
		/// </summary>
		/// <param name="filterGuid">The unique id of the filter</param>
		/// <param name="filterSettings">New settings of the filter</param>
		void SetFilterSettings(string filterGuid, System.Data.DataSet filterSettings);

		/// <summary>
		/// Get settings of specified spamfilter
		/// </summary>
		/// <param name="filterGuid">The unique id of the filter</param>
		/// <returns>Settings of the filter</returns>
		DataSet GetFilterSettings(string filterGuid);

		/// <summary>
		/// Get statistic dataset of specified spamfilter
		/// </summary>
		/// <param name="filterGuid">The unique id of the filter</param>
		/// <returns>Statistics of the filter</returns>
		DataSet GetFilterStatistics(string filterGuid);

		#endregion


		#region STATISTICS

		/// <summary>
		/// Get global statistics of pellalor.
		/// </summary>
		/// <returns>Global statistics</returns>
		DataSet GetGlobalStatistics();
		/// <summary>
		/// Get user specific statistics of pellalor
		/// </summary>
		/// <returns>User specific statistics</returns>
		DataSet GetUserStatistics();

		#endregion

		
		#region LICENSE

		/// <summary>
		/// Get list of known valid product keys
		/// </summary>
		/// <returns>List of product keys</returns>
		DataSet GetActiveProductKeys();
		/// <summary>
		/// Get list of all owned product keys - including revoked product keys
		/// </summary>
		/// <returns>List of product keys</returns>
		DataSet GetProductKeys();
		/// <summary>
		/// Add new product key to list of known product keys
		/// </summary>
		string AddProductKey(string productKey);

		#endregion


		#region VERSION

		/// <summary>
		/// Get version information on pellalor and used modules
		/// </summary>
		/// <returns>Version information</returns>
		DataSet GetVersionInfo();

		#endregion
 
		// ADMIN FUNCTIONALITY
		#endregion
	}
}
