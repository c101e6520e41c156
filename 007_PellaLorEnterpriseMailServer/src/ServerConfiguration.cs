/*
 * Reads the local Exchange server's settings once, through CDOEXM and ADODB, and serves them as
 * static read-only properties. The static constructor opens the server named by
 * Environment.MachineName and copies its directory server, version, name, type, storage groups and
 * directory fields into static fields. It then reads the fixed mailbox domain from the "Exchange"
 * configuration section. If any step throws, the first access to the class fails with a
 * TypeInitializationException.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using ADODB;
using CDO;
using PellaLor.Enterprise.Interface;

namespace PellaLor.Enterprise.MailServer
{
	[DebuggerStepThrough]
	internal class ServerConfiguration
	{
		private static string _directoryServer;
		private static string _exchangeVersion;
		private static int _version;
		private static string _serverName;
		private static CDOEXMServerType _serverType;
		private static string[] _storageGroups;
		private static string _adsPath;
		private static string _distinguishedName;
		private static string _installPath;
		private static string _fixedMailboxDomain = "";
		
		[DebuggerHidden]
		static ServerConfiguration()
		{
			ExchangeServerClass serverInstance = new ExchangeServerClass();
			serverInstance.DataSource.Open(
				Environment.MachineName,
				null,
				ADODB.ConnectModeEnum.adModeRead,
				ADODB.RecordCreateOptionsEnum.adFailIfNotExists,
				ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified,
				"", "");
			_directoryServer = serverInstance.DirectoryServer;
			_exchangeVersion = serverInstance.ExchangeVersion;
			_serverName = serverInstance.Name;
			_serverType = serverInstance.ServerType;
			// StorageGroups arrives as an untyped array and is copied through an ArrayList to get
			// a string[].
			ArrayList storageGroups = new ArrayList(serverInstance.StorageGroups as Array);
			_storageGroups = (storageGroups.ToArray(typeof(string)) as string[]);
			_adsPath = serverInstance.Fields["ADsPath"].Value.ToString();
			_distinguishedName = serverInstance.Fields["distinguishedName"].Value.ToString();
			_installPath = serverInstance.Fields["msExchInstallPath"].Value.ToString();
			// Takes the second space-separated token and removes its dots: for example, "Version
			// 6.5" gives "6.5", then 65.
			_version = int.Parse(_exchangeVersion.Split(' ')[1].Replace(".", ""));
			Configuration.Section conf = Configuration.GetSection("Exchange");
			// The key "FixedMailboxDoamin" is read first; "FixedMailboxDomain" replaces it only
			// when that key holds a non-empty value.
			_fixedMailboxDomain = conf.GetString("FixedMailboxDoamin", "");
			if (conf.GetString("FixedMailboxDomain", "") != "")
			{
				_fixedMailboxDomain = conf.GetString("FixedMailboxDomain", "");
			}
			conf.Dispose();
		}

		public static string DirectoryServer
		{
			get { return _directoryServer; }
		}

		public static string FullVersion
		{
			get { return _exchangeVersion; }
		}

		public static int Version
		{
			get { return _version; }
		}

		public static string MachineName
		{
			get { return _serverName; }
		}

		/// <summary>
		/// True only for the back-end server type; every other type gives false.
		/// </summary>
		public static bool IsBackendServer
		{
			get { return _serverType == CDOEXMServerType.cdoBackEnd; }
		}

		public static string[] StorageGroups
		{
			get { return _storageGroups; }
		}

		public static string DistinguishedName
		{
			get { return _distinguishedName; }
		}

		public static string InstallPath
		{
			get { return _installPath; }
		}

		public static NameValueCollection GetExceptionDetails
		{
			get
			{
				// Builds a new collection on each read, with the cached values as strings; it
				// leaves out the storage groups and the fixed mailbox domain.
				NameValueCollection exMsg = new NameValueCollection();
				exMsg.Add("DirectoryServer", _directoryServer);
				exMsg.Add("FullVersion", _exchangeVersion);
				exMsg.Add("Version", _version.ToString());
				exMsg.Add("MachineName", _serverName);
				exMsg.Add("IsBackendServer", (_serverType == CDOEXMServerType.cdoBackEnd).ToString());
				exMsg.Add("DistinguishedName", _distinguishedName);
				exMsg.Add("InstallPath", _installPath);
				return (exMsg);
			}
		}

		public static string FixedMailboxDomain
		{
			get { return _fixedMailboxDomain; }
		}
	}
}
