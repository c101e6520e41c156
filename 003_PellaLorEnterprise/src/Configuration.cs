using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Win32;
using PellaLor.Enterprise.Cache;
using PellaLor.Enterprise.Interface;
using System.Text;
using System.Collections.Specialized;

namespace PellaLor.Enterprise
{
	/// <summary>
	/// This class provides access to configuration information for the
	/// mail filtering framework.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	public sealed class Configuration
	{
		public Configuration() {}

		/// <summary>
		/// An instance of this class encapsulates a registry key, 
		/// allowing that key to be read and optionally edited.
		/// </summary>
		public sealed class Section: IDisposable
		{
			internal const string BASE_PATH = @"Software\PellaLor";
			string keyPath;
			RegistryKey editKey = null;
			Hashtable values;
			string[] valueNames;
			bool editing = false;

			internal Section( string path )
			{
				// SW_REGISTRY_ROOT already ends in a backslash, so the path's own leading and
				// trailing separators are trimmed. The excludeBase overload takes a full path and
				// does no prefixing at all.
				this.keyPath = SW_REGISTRY_ROOT + path.Trim( '\\' );
				Reload();
			}
			
			/// <summary>
			/// excludeBase is never read. Only the overload signature decides that keyPath is used
			/// as given, relative to HKLM.
			/// </summary>
			internal Section( string path, bool excludeBase )
			{
				this.keyPath = path;
				Reload();
			}

			/// <summary>
			/// Reloads the registry settings available for 
			/// this section.
			/// </summary>
			public void Reload()
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey( keyPath );
				if ( key != null )
				{
					this.valueNames = key.GetValueNames();
					// Value names are matched without regard to case, as registry names are.
					// Without this, GetInt32("enginePort") would miss a value stored as
					// "EnginePort".
					this.values = new Hashtable( valueNames.Length, new CaseInsensitiveHashCodeProvider(), new CaseInsensitiveComparer() );
					foreach( string valueName in valueNames ) this.values.Add( valueName, key.GetValue( valueName ) );
					key.Close();
				}
				else
				{
					this.values = new Hashtable( 0 );
					this.valueNames = null;
				}
			}
			
			/// <summary>
			/// Gets an integer value from the registry for 
			/// the given value name.
			/// </summary>
			public int GetInt32( string valueName )
			{
				// A missing name gives Convert.ToInt32(null), which returns 0 and does not throw.
				// So the default overload checks for the name before converting.
				return Convert.ToInt32( values[valueName] );
			}

			/// <summary>
			/// Gets an integer value from the registry for 
			/// the given value name, providing a default
			/// value if the value is not found.
			/// </summary>
			public int GetInt32( string valueName, int defaultValue )
			{
				// GetInt64 and GetBoolean likewise return the supplied default for a missing value.
				try { return values.ContainsKey( valueName ) ? GetInt32( valueName ) : defaultValue; }
				catch { return defaultValue; }
			}

			/// <summary>
			/// Gets a 64-bit integer value from the registry for 
			/// the given value name.
			/// </summary>
			public long GetInt64( string valueName )
			{
				return Convert.ToInt64( values[valueName] );
			}

			/// <summary>
			/// Gets a 64-bit integer value from the registry for 
			/// the given value name, providing a default
			/// value if the value is not found.
			/// </summary>
			public long GetInt64( string valueName, long defaultValue )
			{
				try { return values.ContainsKey( valueName ) ? GetInt64( valueName ) : defaultValue; }
				catch { return defaultValue; }
			}
	
			/// <summary>
			/// Gets a boolean value from the registry for 
			/// the given value name.
			/// </summary>
			public bool GetBoolean( string valueName )
			{
				return Convert.ToBoolean( values[valueName] );
			}

			/// <summary>
			/// Gets a boolean value from the registry for 
			/// the given value name, providing a default
			/// value if the value is not found.
			/// </summary>
			public bool GetBoolean( string valueName, bool defaultValue )
			{
				try { return values.ContainsKey( valueName ) ? GetBoolean( valueName ) : defaultValue; }
				catch { return defaultValue; }
			}

			/// <summary>
			/// Gets a string value from the registry for 
			/// the given value name.
			/// </summary>
			public string GetString( string valueName )
			{
				// A missing name throws a NullReferenceException here. That is what makes the
				// defaultValue overload work for strings.
				return values[valueName].ToString();
			}

			/// <summary>
			/// Gets a string value from the registry for 
			/// the given value name, providing a default
			/// value if the value is not found.
			/// </summary>
			public string GetString( string valueName, string defaultValue )
			{
				try { return GetString( valueName ); }
				catch { return defaultValue; }
			}

			/// <summary>
			/// Gets a multi-line string (string with value
			/// separators) value from the registry for 
			/// the given value name.
			/// </summary>
            public string[] GetMultiString(string valueName)
            {
                string s = GetString(valueName);
                // The whole of NewLine is the separator, as SetMultiString joins with it.
                string[] split = { Environment.NewLine };
                return s.Split(split, StringSplitOptions.None);
            }

			/// <summary>
			/// Gets a multi-line string (string with value
			/// separators) value from the registry for 
			/// the given value name, providing a default
			/// value if the value is not found.
			/// </summary>
			public string[] GetMultiString( string valueName, string[] defaultValue )
			{
				try { return GetMultiString( valueName ); }
				catch { return defaultValue; }
			}

			/// <summary>
			/// Gets a sub-key section of this key
			/// with the given name.
			/// </summary>
			public Section GetSection( string name )
			{
				// The sub-key path is built from this section's full path, so GetSection nests
				// under it and never re-adds the root prefix.
				return new Section( keyPath + "\\" + name, true );
			}

			/// <summary>
			/// Sets an integer value on the registry for 
			/// the given value key.
			/// </summary>
			public void SetInt32( string valueName, int value )
			{
				// Outside an edit, each SetX call opens the key, writes one value, and closes and
				// reloads it. Batching writes between BeginEdit and EndEdit avoids a reload per
				// value.
				if ( !editing )
				{
					BeginEdit();
					SetInt32( valueName, value );
					EndEdit();
					return;
				}
				// RegistryKey.SetValue writes at once. Values are visible in the registry before
				// EndEdit, and only the cached copy waits for Reload.
				editKey.SetValue( valueName, value );
			}
			
			/// <summary>
			/// Sets an 64-bit integer value on the registry for 
			/// the given value key.
			/// </summary>
			public void SetInt64( string valueName, long value )
			{
				if ( !editing )
				{
					BeginEdit();
					SetInt64( valueName, value );
					EndEdit();
					return;
				}
				editKey.SetValue( valueName, value );
			}

			/// <summary>
			/// Sets a boolean value on the registry for 
			/// the given value key.
			/// </summary>
			public void SetBoolean( string valueName, bool value )
			{
				if ( !editing )
				{
					BeginEdit();
					SetBoolean( valueName, value );
					EndEdit();
					return;
				}
				// A bool is stored as its string form, "True" or "False". GetBoolean can read that
				// back through Convert.ToBoolean.
				editKey.SetValue( valueName, value );
			}

			/// <summary>
			/// Sets a string value on the registry for 
			/// the given value key.
			/// </summary>
			public void SetString( string valueName, string value )
			{
				if ( !editing )
				{
					BeginEdit();
					SetString( valueName, value );
					EndEdit();
					return;
				}
				editKey.SetValue( valueName, value );
			}

			/// <summary>
			/// Sets a multi-line string (separated by newlines)
			/// to the registry for the given value key.
			/// </summary>
			public void SetMultiString( string valueName, string[] value )
			{
				if ( !editing )
				{
					BeginEdit();
					SetMultiString( valueName, value );
					EndEdit();
					return;
				}
				editKey.SetValue( valueName, string.Join( Environment.NewLine, value ) );
			}

			/// <summary>
			/// Begins editing of the underlying registry 
			/// key.  Once editing begins, the relevant set
			/// SetX methods can be used to add values to 
			/// the registry.  Values are not committed
			/// to the registry until calling EndEdit to
			/// end the current editing process.
			/// </summary>
			public void BeginEdit()
			{
				lock(this)
				{
					// If the key does not exist, OpenSubKey returns null, so the key is created
					// and then reopened writable.
					editKey = Registry.LocalMachine.OpenSubKey( keyPath, true );
					if ( editKey == null )
					{
						Registry.LocalMachine.CreateSubKey( keyPath ).Close();
						editKey = Registry.LocalMachine.OpenSubKey( keyPath, true );
					}
					editing = true;
				}
			}

			/// <summary>
			/// Ends the current editing process on the registry
			/// section, committing all updates to the registry
			/// at this point.
			/// </summary>
			public void EndEdit()
			{
				lock(this)
				{
					if ( editKey != null )
					{
						editKey.Close();
						editKey = null;
					}
					editing = false;
					// Reload refreshes the cached values, so reads after EndEdit see what was
					// written.
					Reload();
				}
			}

			/// <summary>
			/// Retrieves all of the value names associated with
			/// the specified section.  Use this method with 
			/// GetValueX methods to iterate over sections.
			/// </summary>
			public string[] ValueNames
			{
                get
                {
                    return this.valueNames;
                }
			}

			/// <summary>
			/// Clears all values in this section
			/// </summary>
			public void Clear()
			{
				// This removes the key itself, and fails if the key has sub-keys. After Reload the
				// section reads as empty.
				Registry.LocalMachine.DeleteSubKey( keyPath, /* don't throw error if missing */false );
				Reload();
			}

			public void Dispose()
			{
				// Dispose only ends an edit that is still open. A section that was only read holds
				// no open key.
				if ( editKey != null ) EndEdit();
			}
		}

        #region properties

		/// <summary>
		/// Name of the service
		/// </summary>
		public static string Name
		{
			get
			{
				return _properties["name"].ToString();
			}
		}
		
		/// <summary>
		/// Version id of the service
		/// </summary>
		public static string Version
		{
			get
			{
				return _properties["version"].ToString();
			}
		}

		/// <summary>
		/// AdminPassword is used when sending an admin command to a node over TCP/IP
		/// </summary>
		public static string AdminPassword
		{
			get { return _properties["adminpw"].ToString(); }
			set { SetAdminPassword( value ); }
		}

		/// <summary>
		/// EnginePort is the port on which the engine process operates
		/// </summary>
		public static int EnginePort
		{
			get { return Convert.ToInt32( _properties["engineport"] ); }
		}

		/// <summary>
		/// Filter order
		/// </summary>
		public static string[] FilterOrder
		{
            get { return _properties["filterorder"] as string[]; }
			set { SetFilterOrder( value ); }
		}

		/// <summary>
		/// ToolbarURI
		/// </summary>
		public static string ToolbarURI
		{
			get { return _properties["toolbaruri"].ToString(); }
			set { SetToolbarURI( value ); }
		}

		/// <summary>
		/// TollbarIMG
		/// </summary>
		public static string TollbarIMG
		{
			get { return _properties["toolbarimg"].ToString(); }
			set { SetToolbarIMG( value ); }
		}

		/// <summary>
		/// Unique identification number
		/// </summary>
		public static string Identity
		{
			get { return _properties["identity"].ToString(); }
		}

		/// <summary>
		/// Machine key
		/// </summary>
		public static string MachineKey
		{
			get { return _properties["machinekey"].ToString(); }
		}

		/// <summary>
		/// Customer info: Company
		/// </summary>
		public static string Company
		{
			get { return _properties["company"].ToString(); }
		}

		/// <summary>
		/// Customer info: Person
		/// </summary>
		public static string Contact
		{
			get { return _properties["contact"].ToString(); }
		}

		/// <summary>
		/// Customer info: E-mail
		/// </summary>
		public static string Email
		{
			get { return _properties["email"].ToString(); }
		}
		
		/// <summary>
		/// Address of licence server
		/// </summary>
		public static string LicenseServer
		{
			get { return _properties["licenseserver"].ToString(); }
		}
		
		/// <summary>
		/// Registered customer id
		/// </summary>
		public static string CustomerId
		{
			get { return _properties["customerid"].ToString(); }
			set { SetCustomerId( value ); }
		}

		/// <summary>
		/// Indicates if the server uses a proxy or not
		/// </summary>
		public static bool UseProxy
		{
			// Defaults are "", so an absent or empty "Proxy" value means no proxy.
			get { return ( (_properties["proxy"] != null) && (_properties["proxy"].ToString() != "") ); }
		}

		/// <summary>
		/// Returns the proxy information including username and password
		/// </summary>
		public static string[] Proxy
		{
			get
			{
				if ( UseProxy == true )
				{
					// The value is base64 of UTF-8 text with '|' separating fields. For example,
					// "a|b" encoded decodes and splits to { "a", "b" }.
					byte[] data = Convert.FromBase64String(  _properties["proxy"].ToString() );
					string decodedString = Encoding.UTF8.GetString( data );
					return decodedString.Split( '|' );
				}
				else
				{
					return new string[0];
				}
			}
		}
		
		/// <summary>
		/// Returns the proxy url
		/// </summary>
		public static string ProxyUrl
		{
			get { return _properties["proxyurl"].ToString(); }
		}

		/// <summary>
		/// Returns the port to be used on proxy server
		/// </summary>
		public static int ProxyPort
		{
			get
            {
                try
                {
					// proxyport is loaded as a string, and the default is "". Convert.ToInt32("")
					// throws, so an unset port becomes 8080.
					return Convert.ToInt32( _properties["proxyport"] );
                }
                catch
                {
                    return 8080;
                }
            }
		}

		/// <summary>
		/// codes if logging is on or not
		/// </summary>
		public static bool Log
		{
			get 
			{
				if ( !_properties.ContainsKey( "log" ) ) return false;
				// LoadConfiguration stores a bool, false when the settings key is missing.
				return (bool) _properties["log"];
			}
		}

		/// <summary>
		/// Indicates whether the test setup flag is set to "1"
		/// </summary>
		public static bool SFTestSetup
		{
			get
			{
				return _properties["sftestsetup"] != null &&
					_properties["sftestsetup"].ToString() == "1";
			}
		}

		/// <summary>
		/// This property can be used by installer application to determine
		/// default states of filtering for newly added mailboxes
		/// </summary>
		public static bool DefaultMailboxFilteringEnabled
		{
			get 
			{ 
				// The stored value is "True" or "False" from the registry, with -1 when missing.
				// Convert.ToBoolean of any nonzero int is true, so a missing value reads as
				// enabled.
				try { return Convert.ToBoolean( _properties["defaultmailboxenabledstate"] ); } 
				catch { return true; }
			}
			set { SetDefaultMailboxEnabledState( value ); }
		}

		public static POSTPROCESSING_TYPE PostProcessing
		{
			get
			{
				// The load step stores an int, but this cast needs a boxed POSTPROCESSING_TYPE or
				// a compatible boxed int. Otherwise it throws and falls back to Delete.
				try { return (POSTPROCESSING_TYPE)_properties["postprocessing"]; }
				catch { return POSTPROCESSING_TYPE.adDelete; }
			}
			set
			{
				RegistryKey baseKey = Registry.LocalMachine.OpenSubKey( SW_REGISTRY_SETTINGS, true );
				
				if ( baseKey == null ) baseKey = Registry.LocalMachine.CreateSubKey( SW_REGISTRY_SETTINGS );
				if ( baseKey != null )
				{
					baseKey.SetValue( "postprocessing", (int)value );
					baseKey.Close();
				}

				_properties["postprocessing"] = value;
			}
		}
		#endregion

		/// <summary>
		/// This property can be used by PellaLor components to determine
		/// trace level used for diagnostics.
		/// </summary>
		public static DIAGNOSTICS_TRACE_TYPE Trace
		{
			get 
            {
                try
                {
                    int trace = Convert.ToInt32( _properties["Trace"] );
                    // Undefined numbers such as 99 map to None instead of producing an unnamed
                    // enum value.
                    if ( Enum.IsDefined( typeof( DIAGNOSTICS_TRACE_TYPE ), trace ) ) return (DIAGNOSTICS_TRACE_TYPE)trace;
                }
                catch {}
                return DIAGNOSTICS_TRACE_TYPE.adNone;
            }
		}

        /// <summary>
        /// Loads all configuration properties for PellaLor from the registry.
        /// </summary>
		private static void LoadConfiguration()
		{
			// Every key gets a default first, so getters find an entry even when the registry keys
			// are absent.
			_properties.Add( "name", "PellaLor" );
			_properties.Add( "version", "" );
			_properties.Add( "adminpw", "" );
			_properties.Add( "engineport", 2412 );
			_properties.Add( "toolbarimg", "" );
			_properties.Add( "toolbaruri", "" );
			_properties.Add( "filterorder", new string[0] );
			_properties.Add( "email", "" );
			_properties.Add( "company", "" );
			_properties.Add( "contact", "" );
			_properties.Add( "identity", "" );
			_properties.Add( "machinekey", "" );
			_properties.Add( "licenseserver", "" );
			_properties.Add( "customerid", "" );
			_properties.Add( "sftestsetup", "" );
			_properties.Add( "proxy", "" );
			_properties.Add( "proxyurl", "" );
			_properties.Add( "proxyport", "" );
			_properties.Add( "log", false );
			_properties.Add( "defaultmailboxenabledstate", "" );
			_properties.Add( "postprocessing", "" );
			_properties.Add( "debug", "0" );

			RegistryKey key = Registry.LocalMachine.OpenSubKey( Configuration.SW_REGISTRY_SETTINGS );
			if ( key != null )
			{
				_properties["name"] = key.GetValue( "Name", "PellaLor" ).ToString();
				_properties["version"] = key.GetValue( "Version", "" ).ToString();
				_properties["adminpw"] = key.GetValue( "AdminPW", "" ).ToString();
				_properties["engineport"] = Convert.ToInt32( key.GetValue( "EnginePort", 2412 ) );
				_properties["toolbarimg"] = key.GetValue( "ToolbarImage", "" ).ToString();
				_properties["toolbaruri"] = key.GetValue( "ToolbarURI", "http://www.mailfilter-vendor.example" ).ToString();
				_properties["log"] = Convert.ToInt32( key.GetValue( "Log", 0 ) ) == 1 ? true : false;
				_properties["postprocessing"] = Convert.ToInt32( key.GetValue( "postprocessing", (int)POSTPROCESSING_TYPE.adMoveToSPAMfolder ) );

				int trace = Convert.ToInt32( key.GetValue( "Trace", 0 ) );
				_properties["Trace"] = trace;

			    // Trace also controls whether a file listener is added here.
			    if ( trace != 0 ) System.Diagnostics.Trace.Listeners.Add( new System.Diagnostics.TextWriterTraceListener( Path.Combine( Framework.AssemblyPath, "trace.log.txt" ), "Tracelog" ) );

				RegistryKey fkey = key.OpenSubKey( "Filters" );
				if ( fkey != null )
				{
					ArrayList filterlist = new ArrayList();

					foreach( string filtername in fkey.GetValueNames() )
					{
						// Each value holds the filter's position. A missing position defaults to
						// the current list length, which means append.
						int index = Convert.ToInt32( fkey.GetValue( filtername, filterlist.Count ) );
                        // Insertion depends on enumeration order. A position beyond the current
                        // count is appended instead, so for example positions 2,0,1 read in that
                        // order give a list that may not match the stored numbers. Braces are
                        // stripped and names lower-cased.
                        if ( ( index < filterlist.Count ) && ( index > -1 ) ) filterlist.Insert( index, filtername.Replace( "{", "" ).Replace( "}", "" ).ToLower() );
						else filterlist.Add( filtername.Replace( "{", "" ).Replace( "}", "" ).ToLower() );
					}
					_properties["filterorder"] = filterlist.ToArray( typeof(string) ) as string[];
					fkey.Close();
				}
				key.Close();
			}

			key = Registry.LocalMachine.OpenSubKey( Configuration.SW_REGISTRY_INSTALLATION );
			if ( key != null )
			{
				_properties["email"] = key.GetValue( "EMail", "" ).ToString();
				// Read where the setter writes it, as "True" or "False".
				_properties["defaultmailboxenabledstate"] = key.GetValue( "DefaultMailboxEnabledState", -1 );
				_properties["company"] = key.GetValue( "Company", "" ).ToString();
				_properties["contact"] = key.GetValue( "Contact", "" ).ToString();
				_properties["identity"] = key.GetValue( "Identity", "" ).ToString();
				_properties["machinekey"] = key.GetValue( "MachineKey", "" ).ToString();
				_properties["licenseserver"] = key.GetValue( "Connect", "http://licensing.mailfilter-vendor.example/enterprise/connect/licencing.asmx" ).ToString();
				_properties["customerid"] = key.GetValue( "CustomerID", "" ).ToString();
				_properties["sftestsetup"] = key.GetValue( "SFTestSetup", "" ).ToString();
				_properties["proxy"] = key.GetValue( "Proxy", "" ).ToString();
				_properties["proxyurl"] = key.GetValue( "ProxyUrl", "" ).ToString();
				_properties["proxyport"] = key.GetValue( "ProxyPort", "" ).ToString();
				
				key.Close();
			}

			// The user-settings database is checked once at type initialisation, so later Get and
			// Set calls assume the table and view exist.
			ValidateUserPropertiesDatabase();
		}

        #region properties SETTERS

		/// <summary>
		/// Initiate setting of a new admin password
		/// </summary>
		/// <param name="newPassword">the new password</param>
		private static void SetAdminPassword( string newPassword )
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey( SW_REGISTRY_SETTINGS, true );
			if ( key == null ) key = Registry.LocalMachine.CreateSubKey( SW_REGISTRY_SETTINGS );
			if ( key != null )
			{
				key.SetValue( "AdminPW", newPassword );
				key.Close();
			}
			_properties["adminpw"] = newPassword;
		}

		/// <summary>
		/// Initiate setting of a new filter order
		/// </summary>
		/// <param name="filters">the order of filters</param>
		private static void SetFilterOrder( string[] filters )
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey( SW_REGISTRY_SETTINGS, true );
			if ( key == null ) key = Registry.LocalMachine.CreateSubKey( SW_REGISTRY_SETTINGS );
			if ( key != null )
			{
				// The Filters sub-key is rebuilt from scratch, so filters left out of the new
				// array lose their stored position. Each index i is saved as that filter's
				// position.
				key.DeleteSubKey( "Filters", false );
				RegistryKey filterkey = key.CreateSubKey( "Filters" );
				for ( int i = 0; i < filters.Length; i++ )
				{
					filterkey.SetValue( filters[i], i );
				}
				filterkey.Close();
				key.Close();
			}

			// The cache keeps the names exactly as passed, while a reload would lower-case them
			// and strip braces.
			_properties["filterorder"] = filters;
		}

		/// <summary>
		/// Initiate setting of custom toolbar icon
		/// </summary>
		/// <param name="location">the URL where the bitmap can be located</param>
		private static void SetToolbarIMG( string location )
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey( SW_REGISTRY_SETTINGS, true );
			if ( key == null ) key = Registry.LocalMachine.CreateSubKey( SW_REGISTRY_SETTINGS );
			if ( key != null )
			{
				key.SetValue( "ToolbarImage", location );
				key.Close();
			}

			_properties["toolbarimg"] = location;
		}

		/// <summary>
		/// Initiate setting of custom URL pointed to when pressing toolbar icon
		/// </summary>
		/// <param name="location">the clickable URL</param>
		private static void SetToolbarURI( string location )
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey( SW_REGISTRY_SETTINGS, true );
			if ( key == null ) key = Registry.LocalMachine.CreateSubKey( SW_REGISTRY_SETTINGS );
			if ( key != null )
			{
				key.SetValue( "ToolbarURI", location );
				key.Close();
			}

			_properties["toolbaruri"] = location;
		}

		/// <summary>
		/// Initiate setting of new CustomerID
		/// </summary>
		/// <param name="customerId">the new customer id</param>
		private static void SetCustomerId( string customerId )
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey( SW_REGISTRY_INSTALLATION, true );
			if ( key == null ) key = Registry.LocalMachine.CreateSubKey( SW_REGISTRY_INSTALLATION );
			if ( key != null )
			{
				key.SetValue( "CustomerID", customerId );
				key.Close();
			}

			_properties["customerid"] = customerId;
		}

		/// <summary>
		/// This property can be used by installer application to determine
		/// default states of filtering for newly added mailboxes
		/// </summary>
		private static void SetDefaultMailboxEnabledState( bool state )
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey( SW_REGISTRY_INSTALLATION, true );
			if ( key == null ) key = Registry.LocalMachine.CreateSubKey( SW_REGISTRY_INSTALLATION );
			if ( key != null )
			{
				// A string "True" or "False" is written here, while the cache holds a bool.
				key.SetValue( "DefaultMailboxEnabledState", state.ToString() );
				key.Close();
			}
            _properties["defaultmailboxenabledstate"] = state;
		}

		#endregion

		#region methods

		/// <summary>
		/// Used to retrieve subsection of Enterprise/Settings section
		/// </summary>
		/// <param name="name">name of the section</param>
		/// <returns>Section object that can be used to read the config</returns>
		public static Section GetSection( string name )
		{
			return new Section( @"\Enterprise\Settings\" + name );
		}

		/// <summary>
		/// Used to retrieve sections within the PellaLor packages
		/// like \Enterprise\Tester\Settings
		/// </summary>
		/// <param name="pathName">name of the section</param>
		/// <returns>Section object that can be used to read the config</returns>
		public static Section GetSpecialSection( string pathName )
		{
			return new Section( SW_REGISTRY_ROOT + pathName, true );
		}

		/// <summary>
		/// Forces validation of the properties configuration database
		/// </summary>
		public static void ValidateUserPropertiesDatabase()
		{
			// Locking the type serialises creation of the database file and schema across threads
			// in this process.
			lock( typeof( Configuration ) )
			{
                // token records how far validation got, and the error message reports it. 1 means
                // the path was built, 2 means opening, 3 means querying the schema, and 4 means
                // creating it.
                int token = 0;
                string filePath = null;
                bool doExist = false;
                string connectionString = null;

                token = 0;
                filePath = Path.Combine( Framework.AssemblyPath, "UserSettings.dat" );
                doExist = File.Exists( filePath );
                // "New=True" only when the file is absent, so an existing database is never
                // recreated.
                connectionString = "Data Source=" + filePath + ";Compress=False;New=" + ( doExist ? "False" : "True" );
                token = 1;

                using ( PellaLor.Enterprise.Data.SQLite.SQLiteConnection conn = new PellaLor.Enterprise.Data.SQLite.SQLiteConnection( connectionString ) )
                {
                    try
                    {
                        token = 2;
                        conn.Open();
                        token = 3;
                        using ( PellaLor.Enterprise.Data.SQLite.SQLiteCommand com = conn.CreateCommand() )
                        {
                            com.CommandText = "SELECT tbl_name FROM sqlite_master WHERE tbl_name = 'TUserSettings'";
                            if ( com.ExecuteScalar() == null )
                            {
                                token = 4;
                                com.CommandText = "CREATE TABLE TUserSettings ( FldUserID VARCHAR(200), FldGroup VARCHAR(50), FldName VARCHAR(50), FldValue VARCHAR(100))";
                                com.ExecuteNonQuery();
                                // The view groups by user, group and name so that duplicate rows
                                // collapse to one row per setting.
                                com.CommandText = "CREATE VIEW VUserSettings AS SELECT FldUserID, FldGroup, FldName, FldValue FROM TUserSettings GROUP BY FldUserID, FldGroup, FldName ORDER BY FldUserID, FldGroup";
                                com.ExecuteNonQuery();
                            }
                        }
                    }
                    catch ( Exception e )
                    {
                        ExceptionManager.Publish( e );
                        ExceptionManager.PublishMessage( "Failed to validate User Settings Database, " + token, System.Diagnostics.EventLogEntryType.Error );
                    }
                    finally
                    {
                        try { conn.Close(); } catch {}
                    }
                }
			}
		}

		/// <summary>
		/// Doubles single quotes so a value can be placed inside an SQL string literal
		/// </summary>
		private static string EscapeSql( string value )
		{
			// Returns null for null input, which concatenates as an empty string into the query.
			return value == null ? null : value.Replace( "'", "''" );
		}

		/// <summary>
		/// Retrieves a set of user properties
		/// </summary>
		public static StringDictionary GetUserProperties( string uniqueUserId, string settingsGroup )
		{
			// A miss or an expired entry loads from the database. A failed load is published and
			// thrown, so nothing is cached and the caller does not take it for an empty group.
			StringDictionary properties = CacheManager.Current[ "USERSETTINGS::" + uniqueUserId.ToUpper() + "::" + settingsGroup.ToUpper() ] as StringDictionary;
			
			if ( properties == null )
			{
				properties = new StringDictionary();
                using ( Data.SQLite.SQLiteConnection conn = new Enterprise.Data.SQLite.SQLiteConnection("Data Source=" + Path.Combine( Framework.AssemblyPath, "UserSettings.dat" ) + ";Compress=False;New=False"))
                {
                    try
                    {
                       conn.Open();
                       using ( Data.SQLite.SQLiteCommand com = conn.CreateCommand() )
                       {
                           // User and group are stored upper-cased, so lookups ignore case, as the
                           // upper-cased cache key does.
                           com.CommandText = "SELECT * FROM VUserSettings WHERE FldUserID = '" + EscapeSql( uniqueUserId.ToUpper() ) + "' AND FldGroup='" + EscapeSql( settingsGroup.ToUpper() ) + "'";
                           using ( Data.SQLite.SQLiteDataReader rd = com.ExecuteReader() )
                           {
                               while( rd.Read() )
                               {
                                   // StringDictionary lower-cases keys, and Add throws on a
                                   // duplicate name. The grouped view prevents duplicates.
                                   properties.Add( rd[ "FldName" ].ToString(), rd["FldValue"].ToString() );
                               }
                           }
                       }
                    }
                    catch( Exception e )
                    {
                        ExceptionManager.Publish( e );
                        throw;
                    }
                    finally
                    {
                        try { conn.Close(); } catch {}
                    }
                }
			}

            // This re-adds the entry even on a cache hit, which restarts its 30-minute lifetime.
            CacheManager.Current.Add( "USERSETTINGS::" + uniqueUserId.ToUpper() + "::" + settingsGroup.ToUpper(), properties, new TimeSpan( 0, 0, 30, 0, 0 ) );
			return properties;
		}

		/// <summary>
		/// Sets a set of user properties
		/// </summary>
		public static void SetUserProperties( string uniqueUserId, string settingsGroup, ref StringDictionary userProperties )
		{
            using ( Data.SQLite.SQLiteConnection conn = new Enterprise.Data.SQLite.SQLiteConnection( "Data Source=" + Path.Combine( Framework.AssemblyPath, "UserSettings.dat" ) + ";Compress=False;New=False" ) )
            {
                try
                {
                    conn.Open();

                    using ( Data.SQLite.SQLiteCommand com = conn.CreateCommand() )
                    {
                        // Setting a group replaces it entirely: all old rows go first, then the
                        // current dictionary is written. The statements run in one transaction,
                        // so a failure part-way rolls back when the connection closes and leaves
                        // the old group as it was.
                        com.CommandText = "BEGIN";
                        com.ExecuteNonQuery();
                        com.CommandText = "DELETE FROM TUserSettings WHERE FldUserID= '" + EscapeSql( uniqueUserId.ToUpper() ) + "' AND FldGroup='" + EscapeSql( settingsGroup.ToUpper() ) + "'";
                        com.ExecuteNonQuery();
                    }

						foreach ( DictionaryEntry val in userProperties )
						{
							// "::lastupdate" is skipped because it is rewritten below with the
							// current UTC time. StringDictionary keys are lower-case.
							if ( val.Key.ToString().ToLower() != "::lastupdate" )
							{
								using ( Data.SQLite.SQLiteCommand com = conn.CreateCommand() )
								{
									com.CommandText = "INSERT INTO TUserSettings (FldUserID, FldGroup, FldName, FldValue) VALUES('"
										+ EscapeSql( uniqueUserId.ToUpper() ) + "','" + EscapeSql( settingsGroup.ToUpper() ) + "','" + EscapeSql( val.Key.ToString() ) + "','" + EscapeSql( Convert.ToString( val.Value ) ) + "')";
									com.ExecuteNonQuery();
								}
							}
						}
                        using ( Data.SQLite.SQLiteCommand com = conn.CreateCommand() )
                        {
                            com.CommandText = "INSERT INTO TUserSettings (FldUserID, FldGroup, FldName, FldValue) VALUES('"
                                + EscapeSql( uniqueUserId.ToUpper() ) + "','" + EscapeSql( settingsGroup.ToUpper() ) + "','::LastUpdate','" + DateTime.Now.ToUniversalTime() + "')";
                            com.ExecuteNonQuery();
                            com.CommandText = "COMMIT";
                            com.ExecuteNonQuery();
                        }
                }
                catch ( Exception e )
                {
                    ExceptionManager.Publish( e );
                }
                finally
                {
                    try { conn.Close(); } catch {}
                }
            }

            // The cache entry is dropped even if the write failed, so the next read reflects
            // whatever the database now holds.
            CacheManager.Current.Remove( "USERSETTINGS::" + uniqueUserId.ToUpper() + "::" + settingsGroup.ToUpper() );
		}

		/// <summary>
		/// Forces a setting reload and clears all user settings
		/// </summary>
		public static void ClearUserSettings( string uniqueUserId )
		{
            using ( Data.SQLite.SQLiteConnection conn = new Enterprise.Data.SQLite.SQLiteConnection("Data Source=" + Path.Combine( Framework.AssemblyPath, "UserSettings.dat" ) + ";Compress=False;New=False"))
            {
                try
                {
				    conn.Open();
				    using ( Data.SQLite.SQLiteCommand com = conn.CreateCommand() )
					{
                        com.CommandText = "DELETE FROM TUserSettings WHERE FldUserID= '" + EscapeSql( uniqueUserId.ToUpper() ) + "'";
					    com.ExecuteNonQuery();
					}
                }
                catch( Exception e )
                {
                    ExceptionManager.Publish( e );
                }
                finally
                {
                    try { conn.Close(); } catch {}
                }
            }
			// Every cached "USERSETTINGS::user::group" entry of this user is dropped.
			CacheManager.Current.RemoveStartingWith( "USERSETTINGS::" + uniqueUserId.ToUpper() + "::" );
		}

		#endregion

		#region consts

        public const string SW_REGISTRY_SETTINGS = @"Software\PellaLor\Enterprise\Settings";
        public const string SW_REGISTRY_INSTALLATION = @"Software\PellaLor\Installation";
		public const string SW_REGISTRY_ROOT = @"Software\PellaLor\";

		private static Hashtable _properties;

		#endregion
        
        #region singleton

		static Configuration()
		{
			// The table uses case-insensitive keys, so "Trace" and "trace" and any other casing
			// all hit the same entry. It is built before LoadConfiguration runs because every
			// property getter reads from it.
			_properties = new Hashtable( 50, new CaseInsensitiveHashCodeProvider( ), new CaseInsensitiveComparer( ) );
            LoadConfiguration();
		}

		#endregion
    }
}
