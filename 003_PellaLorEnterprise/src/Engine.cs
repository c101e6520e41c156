using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Reflection;
using System.Threading;
using PellaLor.Enterprise.Interface;
using PellaLor.Enterprise.Licensing;
using PostInstallation.CalvaNo;

namespace PellaLor.Enterprise
{
	/// <summary>
	/// The core engine: loads the configured mail-server and user-directory modules and the
	/// filters of Configuration.FilterOrder from the assemblies beside it, runs each message
	/// through the filters in that order and answers the administration calls.
	/// </summary>
	public class Engine : IEngine
	{
		private IMailServerModule mailServer = null;
		private IUserDirectoryModule userDirectory = null;
		private ISPAMfilter[] filters = new ISPAMfilter[0];

		#region ENGINE_FUNCTIONALITY

		public void Start()
		{
			// The "Modules" settings name the two modules by full type name. The mail server is
			// created last, since it starts taking messages as soon as it exists.
			Configuration.Section modules = Configuration.GetSection( "Modules" );
			ArrayList assemblies = ModuleAssemblies();

			// Every SPAMfilter found is created once; those named in FilterOrder are kept in its
			// order.
			Hashtable found = new Hashtable();
			foreach ( Assembly assembly in assemblies )
			{
				Type[] types;
				try { types = assembly.GetTypes(); }
				catch ( ReflectionTypeLoadException e ) { types = e.Types; }
				foreach ( Type type in types )
				{
					if ( type != null && type.IsSubclassOf( typeof( SPAMfilter ) ) && !type.IsAbstract )
					{
						ISPAMfilter filter = (ISPAMfilter)Activator.CreateInstance( type );
						found[ filter.ModuleGUID.ToString( "D" ) ] = filter;
					}
				}
			}
			ArrayList ordered = new ArrayList();
			foreach ( string guid in Configuration.FilterOrder )
			{
				if ( found.ContainsKey( guid ) ) ordered.Add( found[ guid ] );
			}
			filters = (ISPAMfilter[])ordered.ToArray( typeof( ISPAMfilter ) );

			userDirectory = (IUserDirectoryModule)CreateModule( assemblies, modules.GetString( "UserDirectory" ) );
			mailServer = (IMailServerModule)CreateModule( assemblies, modules.GetString( "MailServer" ) );
			mailServer.PellaLorEngine = this;

			string names = "";
			foreach ( ISPAMfilter filter in filters ) names += ( names == "" ? "" : ", " ) + filter.ModuleFullName;
			ActivityLog.LogActivityEvent( ACTIVITY_TYPE.adLogStartup, STATUS_TYPE.adOK, "Engine started: mail server " + mailServer.ModuleFullName + ", user directory " + userDirectory.ModuleFullName + ", filters " + names );
		}

		public void Stop()
		{
			foreach ( ISPAMfilter filter in filters ) filter.Dispose();
			IDisposable disposable = mailServer as IDisposable;
			if ( disposable != null ) disposable.Dispose();
			ActivityLog.LogActivityEvent( ACTIVITY_TYPE.adLogShutdown, STATUS_TYPE.adOK, "Engine stopped" );
			// The activity log writes on a background thread; this gives it time to write the
			// entry before the process ends.
			Thread.Sleep( 500 );
		}

		/// <summary>
		/// The dlls in the engine's folder (Framework.AssemblyPath); files that are not .NET
		/// assemblies are skipped.
		/// </summary>
		private static ArrayList ModuleAssemblies()
		{
			ArrayList assemblies = new ArrayList();
			foreach ( string file in Directory.GetFiles( Framework.AssemblyPath, "*.dll" ) )
			{
				try { assemblies.Add( Assembly.LoadFrom( file ) ); }
				catch ( BadImageFormatException ) {}
			}
			return assemblies;
		}

		/// <summary>
		/// Creates the module of the given full type name through its public parameterless
		/// constructor.
		/// </summary>
		private static object CreateModule( ArrayList assemblies, string typeName )
		{
			foreach ( Assembly assembly in assemblies )
			{
				Type type = assembly.GetType( typeName );
				if ( type != null ) return Activator.CreateInstance( type );
			}
			throw new TypeLoadException( "Module " + typeName + " not found in " + Framework.AssemblyPath );
		}

		public IMailServerModule MailServer
		{
			get { return mailServer; }
		}

		public IUserDirectoryModule UserDirectory
		{
			get { return userDirectory; }
		}

		#endregion

		#region ENGINE_FILTERING

		public void FilterMessage( IMailMessage message )
		{
			FilterMessage( message, true );
		}

		/// <summary>
		/// Asynchronously the message is filtered on the thread pool, which then owns and disposes
		/// it; failures are published.
		/// </summary>
		public void FilterMessage( IMailMessage message, bool async )
		{
			if ( !async )
			{
				ProcessMessage( message );
				return;
			}
			ThreadPool.QueueUserWorkItem( delegate
			{
				try { ProcessMessage( message ); }
				catch ( Exception e ) { ExceptionManager.Publish( e ); }
				finally { message.Dispose(); }
			} );
		}

		/// <summary>
		/// Each filter in order decides with the owner's properties: adBlock has the mail server
		/// block the message, adIgnore lets it through, and both end the chain; adUnspecified
		/// goes on to the next filter.
		/// </summary>
		public FILTER_MESSAGE_RESPONSE ProcessMessage( IMailMessage message )
		{
			IUser owner = message.Owner;
			foreach ( ISPAMfilter filter in filters )
			{
				string guid = filter.ModuleGUID.ToString( "D" );
				StringDictionary properties = mailServer.GetFilterProperties( guid, owner );
				FILTER_MESSAGE_RESPONSE response = filter.FilterMessage( ref message, ref properties );
				Statistics.Collect.UpdateProcessed( owner.UniqueID, message.SenderEmail, guid );
				if ( response == FILTER_MESSAGE_RESPONSE.adBlock )
				{
					message.BlockedByFilterGUID = guid;
					mailServer.BlockMessage( ref message );
					Statistics.Collect.UpdateBlocked( owner.UniqueID, message.SenderEmail, guid );
					ActivityLog.LogActivityEvent( ACTIVITY_TYPE.adLogBlocked, STATUS_TYPE.adOK, filter.ModuleFullName + " blocked message from " + message.SenderEmail + " to " + owner.Username + ": " + message.Subject );
					return response;
				}
				if ( response == FILTER_MESSAGE_RESPONSE.adIgnore )
				{
					Statistics.Collect.UpdateIgnored( owner.UniqueID, message.SenderEmail, guid );
					ActivityLog.LogActivityEvent( ACTIVITY_TYPE.adLogIgnored, STATUS_TYPE.adOK, filter.ModuleFullName + " passed message from " + message.SenderEmail + " to " + owner.Username + ": " + message.Subject );
					return response;
				}
			}
			ActivityLog.LogActivityEvent( ACTIVITY_TYPE.adLogProcessed, STATUS_TYPE.adOK, "Processed message from " + message.SenderEmail + " to " + owner.Username + ": " + message.Subject );
			return FILTER_MESSAGE_RESPONSE.adUnspecified;
		}

		/// <summary>
		/// The filter with that GUID handles the message with the owner's properties, which are
		/// stored again when it asks for that.
		/// </summary>
		public void ProcessClientMessages( string filterGUID, string message, ref IMailMessage messageData )
		{
			ISPAMfilter filter = FindFilter( filterGUID );
			string guid = filter.ModuleGUID.ToString( "D" );
			StringDictionary properties = mailServer.GetFilterProperties( guid, messageData.Owner );
			bool saveProperties;
			filter.ProcessClientMessages( message, ref messageData, ref properties, out saveProperties );
			if ( saveProperties ) mailServer.SetFilterProperties( guid, messageData.Owner, properties );
		}

		/// <summary>
		/// The loaded filter with the given GUID, in any of its text forms; null when none is
		/// loaded.
		/// </summary>
		private ISPAMfilter FindFilter( string filterGuid )
		{
			Guid guid = new Guid( filterGuid );
			foreach ( ISPAMfilter filter in filters )
			{
				if ( filter.ModuleGUID == guid ) return filter;
			}
			return null;
		}

		#endregion

		#region ADMINISTRATION_FUNCTIONALITY

		public bool ValidateAdminPassword( string password )
		{
			return password == Configuration.AdminPassword;
		}

		/// <summary>
		/// The password changes only when the current one is given correctly.
		/// </summary>
		public void SetAdminPassword( string currentPassword, string newPassword )
		{
			if ( ValidateAdminPassword( currentPassword ) ) Configuration.AdminPassword = newPassword;
		}

		#region USERS

		public long FilterEnabledUserCount
		{
			get { return userDirectory.FilterEnabledUsers; }
		}

		public DataSet GetUserlist()
		{
			Data.UserList list = new Data.UserList();
			foreach ( IUser user in userDirectory.AllUsers )
			{
				list.User.AddUserRow( user.UniqueID, user.Username, user.Fullname, user.FilterEnabled, user.ToolbarEnabled );
			}
			list.AcceptChanges();
			return list;
		}

		/// <summary>
		/// Each row of the UserList shape sets that user's filter and toolbar state; a changed
		/// user is passed on to the mail server.
		/// </summary>
		public void UpdateUserlist( DataSet changedUsers )
		{
			foreach ( DataRow row in changedUsers.Tables[ 0 ].Rows )
			{
				IUser user = userDirectory.GetUserFromUniqueID( row[ "UID" ].ToString() );
				if ( user == null ) continue;
				bool filter = Convert.ToBoolean( row[ "FilterEnabled" ] );
				bool toolbar = Convert.ToBoolean( row[ "ToolbarEnabled" ] );
				if ( user.FilterEnabled == filter && user.ToolbarEnabled == toolbar ) continue;
				if ( filter ) user.EnableFilter(); else user.DisableFilter();
				if ( toolbar ) user.EnableToolbar(); else user.DisableToolbar();
				mailServer.UpdateUserState( user );
			}
		}

		public DataSet GetToolbarSettings()
		{
			DataSet settings = new DataSet( "ToolbarSettings" );
			DataTable table = settings.Tables.Add( "Toolbar" );
			table.Columns.Add( "ToolbarURI", typeof( string ) );
			table.Columns.Add( "ToolbarIMG", typeof( string ) );
			table.Rows.Add( new object[] { Configuration.ToolbarURI, Configuration.TollbarIMG } );
			settings.AcceptChanges();
			return settings;
		}

		public void SetToolbarSettings( DataSet newToolbarSettings )
		{
			DataRow row = newToolbarSettings.Tables[ 0 ].Rows[ 0 ];
			Configuration.ToolbarURI = row[ "ToolbarURI" ].ToString();
			Configuration.TollbarIMG = row[ "ToolbarIMG" ].ToString();
		}

		#endregion

		#region FILTERS

		/// <summary>
		/// One "Filter" row per loaded filter in filter order: its GUID (lower case, no braces),
		/// name, the file of its assembly and its admin control's type name.
		/// </summary>
		public DataSet GetFilters()
		{
			DataSet data = new DataSet( "Filters" );
			DataTable table = data.Tables.Add( "Filter" );
			table.Columns.Add( "FilterGUID", typeof( string ) );
			table.Columns.Add( "FilterName", typeof( string ) );
			table.Columns.Add( "FilterFilename", typeof( string ) );
			table.Columns.Add( "FilterAdminTypeName", typeof( string ) );
			foreach ( ISPAMfilter filter in filters )
			{
				table.Rows.Add( new object[] { filter.ModuleGUID.ToString( "D" ), filter.ModuleFullName, filter.GetType().Assembly.Location, filter.FilterAdmin } );
			}
			data.AcceptChanges();
			return data;
		}

		public string GetFilterAdminFullname( string filterGuid )
		{
			return FindFilter( filterGuid ).FilterAdmin;
		}

		public void SetFilterSettings( string filterGuid, DataSet filterSettings )
		{
			FindFilter( filterGuid ).SetFilterSettings( filterSettings );
		}

		public DataSet GetFilterSettings( string filterGuid )
		{
			return FindFilter( filterGuid ).GetFilterSettings();
		}

		public DataSet GetFilterStatistics( string filterGuid )
		{
			return FindFilter( filterGuid ).GetFilterStatistics();
		}

		#endregion

		#region STATISTICS

		/// <summary>
		/// All recorded days, per filter.
		/// </summary>
		public DataSet GetGlobalStatistics()
		{
			return Statistics.Collect.GetGlobalPeriodStatistcs( DateTime.MinValue, DateTime.MaxValue );
		}

		/// <summary>
		/// The users' top lists over all recorded days (FILETIME 0 is the earliest day a
		/// statistics row can have).
		/// </summary>
		public DataSet GetUserStatistics()
		{
			return Statistics.Collect.GetTopStatistics( DateTime.FromFileTimeUtc( 0 ), DateTime.MaxValue );
		}

		#endregion

		#region LICENSE

		private const string PRODUCTKEYS_SECTION = @"Installation\ProductKeys";

		/// <summary>
		/// The kept keys that are valid now.
		/// </summary>
		public DataSet GetActiveProductKeys()
		{
			Data.ProductKeys keys = (Data.ProductKeys)GetProductKeys();
			foreach ( Data.ProductKeys.ProductKeyRow row in keys.ProductKey.Select( "" ) )
			{
				if ( row.ValidFrom > DateTime.Now || row.ValidTo < DateTime.Now ) row.Delete();
			}
			keys.AcceptChanges();
			return keys;
		}

		/// <summary>
		/// The keys the licence service granted, kept as values (key = verification) under
		/// Installation\ProductKeys. The grant carries no term or mailbox count, so a kept key is
		/// listed as valid without end and with no mailbox count.
		/// </summary>
		public DataSet GetProductKeys()
		{
			Data.ProductKeys keys = new Data.ProductKeys();
			using ( Configuration.Section section = Configuration.GetSpecialSection( PRODUCTKEYS_SECTION ) )
			{
				if ( section.ValueNames != null )
				{
					foreach ( string key in section.ValueNames ) keys.ProductKey.AddProductKeyRow( key, DateTime.MinValue, DateTime.MaxValue, 0 );
				}
			}
			keys.AcceptChanges();
			return keys;
		}

		/// <summary>
		/// Asks the licence service at Configuration.LicenseServer to grant the key for this
		/// installation and returns its message; only a granted key is kept.
		/// </summary>
		public string AddProductKey( string productKey )
		{
			ConnectionDetails details = new ConnectionDetails();
			details.Email = Configuration.Email;
			details.Identity = Configuration.Identity;
			details.MachineIdentity = Configuration.MachineKey;
			details.Clients = (int)FilterEnabledUserCount;
			details.FilterGuids = string.Join( ",", Configuration.FilterOrder );
			details.Verificaition = Framework.Hasish( Configuration.Identity + Configuration.MachineKey );

			using ( Licencing service = new Licencing() )
			{
				AddProductKey_Result result = service.AddProductKey( details, productKey );
				if ( result.Connection.ReturnCode == 0 && result.Key != null )
				{
					using ( Configuration.Section section = Configuration.GetSpecialSection( PRODUCTKEYS_SECTION ) )
					{
						section.SetString( result.Key.Key, result.Key.Verification );
					}
					if ( result.CustomerID != null && result.CustomerID != "" ) Configuration.CustomerId = result.CustomerID;
				}
				return result.Connection.ReturnMessage;
			}
		}

		#endregion

		#region VERSION

		/// <summary>
		/// One "Version" row for the engine and one per loaded module, with its assembly version.
		/// </summary>
		public DataSet GetVersionInfo()
		{
			DataSet data = new DataSet( "VersionInfo" );
			DataTable table = data.Tables.Add( "Version" );
			table.Columns.Add( "ModuleGUID", typeof( string ) );
			table.Columns.Add( "ModuleName", typeof( string ) );
			table.Columns.Add( "Version", typeof( string ) );
			table.Rows.Add( new object[] { "", Configuration.Name, Configuration.Version } );
			ArrayList modules = new ArrayList( filters );
			modules.Insert( 0, userDirectory );
			modules.Insert( 0, mailServer );
			foreach ( IModule module in modules )
			{
				table.Rows.Add( new object[] { module.ModuleGUID.ToString( "D" ), module.ModuleFullName, module.GetType().Assembly.GetName().Version.ToString() } );
			}
			data.AcceptChanges();
			return data;
		}

		#endregion

		// ADMIN FUNCTIONALITY
		#endregion
	}
}
