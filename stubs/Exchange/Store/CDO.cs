// Replaces CDO for Exchange (CDO.Message over a store record), CDOEXM's ExchangeServer object (this machine as an
// Exchange 2003 back-end server whose store is the folder tree) and the ExOLEDB store event interfaces and flags
// the event sink implements. Only the members 005 and 007 use.
using System;
using System.IO;
using System.Linq;

namespace CDO
{
	public interface IDataSource
	{
		void OpenObject(object Source, string InterfaceName);
	}

	public interface IMessage
	{
		IDataSource DataSource { get; }
		string TextBody { get; }
	}

	public class Message : IMessage, IDataSource
	{
		private string text;

		public IDataSource DataSource
		{
			get { return this; }
		}

		/// <summary>
		/// Source is an open ADODB.Record of the item ("_Record").
		/// </summary>
		public void OpenObject(object Source, string InterfaceName)
		{
			text = File.ReadAllText(((ADODB.Record)Source).path, ADODB.Store.Raw);
		}

		/// <summary>
		/// The first text/plain part, decoded; "" when the message has none.
		/// </summary>
		public string TextBody
		{
			get { return ADODB.Mime.TextBody(text) ?? ""; }
		}
	}

	public class MessageClass : Message { }

	public enum CDOEXMServerType { cdoBackEnd = 0, cdoFrontEnd = 1 }

	public class ExchangeServerClass
	{
		public string Name;
		public string DirectoryServer;
		public string ExchangeVersion;
		public CDOEXMServerType ServerType;
		public object StorageGroups;
		public ADODB.Fields Fields;

		public ExchangeServerClass DataSource
		{
			get { return this; }
		}

		/// <summary>
		/// Opens the server by name; the directory stand-in runs on this machine and each domain folder of the
		/// store is a storage group.
		/// </summary>
		public void Open(string SourceURL, object ActiveConnection, ADODB.ConnectModeEnum Mode, ADODB.RecordCreateOptionsEnum CreateOptions, ADODB.RecordOpenOptionsEnum Options, string UserName, string Password)
		{
			Name = SourceURL;
			DirectoryServer = Environment.MachineName;
			ExchangeVersion = "Version 6.5 (Build 7638.2)";
			ServerType = CDOEXMServerType.cdoBackEnd;
			StorageGroups = Directory.Exists(ADODB.Store.Root) ? Directory.GetDirectories(ADODB.Store.Root).Select(Path.GetFileName).ToArray() : new string[0];
			System.Collections.Generic.Dictionary<string, object> values = new System.Collections.Generic.Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			values["distinguishedName"] = "CN=" + Name + ",CN=Servers";
			values["ADsPath"] = "LDAP://" + DirectoryServer + "/" + values["distinguishedName"];
			values["msExchInstallPath"] = ADODB.Store.Root;
			Fields = new ADODB.Fields(values, new System.Collections.Generic.Dictionary<string, string>(), null);
		}
	}

	public interface IExStoreEventInfo { }

	public interface IExStoreSyncEvents
	{
		void OnSyncSave(IExStoreEventInfo pEventInfo, string bstrURLItem, int lFlags);
		void OnSyncDelete(IExStoreEventInfo pEventInfo, string bstrURLItem, int lFlags);
	}

	public interface IExStoreSystemEvents
	{
		void OnMDBStartUp(string bstrMDBGuid, string bstrMDBName, int lFlags);
		void OnMDBShutDown(string bstrMDBGuid, int lFlags);
		void OnTimer(string bstrURLItem, int lFlags);
	}

	[Flags]
	public enum EVT_SINK_FLAGS
	{
		EVT_NEW_ITEM = 0x1,
		EVT_IS_COLLECTION = 0x2,
		EVT_IS_DELIVERED = 0x8,
		EVT_SYNC_COMMITTED = 0x2000000
	}
}
