using System;
using System.Collections;
using System.Collections.Specialized;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using PellaLor.Enterprise.Interface;
using PellaLor.Enterprise.MailServer.Exchange;

namespace PellaLor.Enterprise.MailServer
{
	/// <summary>
	/// The Exchange mail server module. The engine creates it and injects itself; the store event sink
	/// reaches it as "PellaLorExServer" on TCP port 2410 and hands it the URLs of new items.
	/// </summary>
	public class ExchangeServer : MarshalByRefObject, IMailServerModule, IExchangeServer, IDisposable
	{
		private static ExchangeServer _current = null;
		private IEngine _engine = null;
		private InboundQueue _inboundQueue = new InboundQueue(10);

		/// <summary>
		/// The newest instance is Current and takes over the remoting name; the channel is registered once
		/// per process.
		/// </summary>
		public ExchangeServer()
		{
			if(_current != null)
				RemotingServices.Disconnect(_current);
			_current = this;
			if(ChannelServices.GetChannel("PellaLorExServer") == null)
			{
				Hashtable channelProperties = new Hashtable();
				channelProperties["name"] = "PellaLorExServer";
				channelProperties["port"] = 2410;
				ChannelServices.RegisterChannel(new TcpChannel(channelProperties, null, null), false);
			}
			RemotingServices.Marshal(this, "PellaLorExServer");
		}

		public static ExchangeServer Current
		{
			get { return _current; }
		}

		/// <summary>
		/// The sink may stay silent for longer than a lease, so the marshalled instance never expires.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		public IEngine PellaLorEngine
		{
			get { return _engine; }
			set { _engine = value; }
		}

		#region Store URLs
		/// <summary>
		/// "file://./backofficestorage/dom/MBX/user/..." gives user and dom; a public folder URL
		/// ".../dom/public folders/pf/..." gives pf as the user.
		/// </summary>
		public static void ExtractUserDetailsFromString(string uri, ref string user, ref string domain)
		{
			string[] parts = uri.Split('/');
			domain = parts[4];
			user = parts[6];
		}

		private static string StoreDomain(string domain)
		{
			return ServerConfiguration.FixedMailboxDomain != "" ? ServerConfiguration.FixedMailboxDomain : domain;
		}

		public static string FormatItemPath(string user, string domain, string path)
		{
			return "file://./backofficestorage/" + StoreDomain(domain) + "/MBX/" + user + "/" + path;
		}

		public static string FormatPublicFolderItemPath(string folder, string domain, string path)
		{
			return "file://./backofficestorage/" + StoreDomain(domain) + "/public folders/" + folder + "/" + path;
		}
		#endregion

		#region Spam folders
		/// <summary>
		/// Creates the "PellaLor" folder that blocked messages are moved into.
		/// </summary>
		public void CreateSPAMfolder(ref ADODB.Connection connection, string user, string domain)
		{
			CreateFolder(connection, FormatItemPath(user, domain, "PellaLor"));
		}

		public void CreatePFSPAMfolder(ref ADODB.Connection connection, string folder, string domain)
		{
			CreateFolder(connection, FormatPublicFolderItemPath(folder, domain, "PellaLor"));
		}

		private void CreateFolder(ADODB.Connection connection, string folderUri)
		{
			ADODB.Record folder = new ADODB.RecordClass();
			folder.Open(folderUri, connection, ADODB.ConnectModeEnum.adModeReadWrite, ADODB.RecordCreateOptionsEnum.adCreateCollection, ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
			folder.Close();
		}
		#endregion

		#region IExchangeServer
		public void ProcessMessage(string messageUri)
		{
			_inboundQueue.EnqueueMessage(messageUri);
		}

		/// <summary>
		/// Store start, stop and timer events need no work from this module.
		/// </summary>
		public void ProcessTimer(string timerUri)
		{
		}

		public void ProcessClientMessage(string messageUri, int flags)
		{
			ClientMessageQueue.StartClientMessagesProcessing(messageUri);
		}
		#endregion

		#region IMailServerModule
		/// <summary>
		/// Filter properties are the user's settings group named by the filter GUID.
		/// </summary>
		public StringDictionary GetFilterProperties(string filterName, IUser user)
		{
			return Configuration.GetUserProperties(user.UniqueID, filterName);
		}

		public void SetFilterProperties(string filterName, IUser user, StringDictionary properties)
		{
			Configuration.SetUserProperties(user.UniqueID, filterName, ref properties);
		}

		public void BlockMessage(ref IMailMessage message)
		{
			((ExchangeMailMessage)message).BlockMessage();
		}

		/// <summary>
		/// The user directory keeps the filter and toolbar state; the store holds no copy of it.
		/// </summary>
		public void UpdateUserState(IUser user)
		{
		}
		#endregion

		#region IModule
		public string ModuleShortName
		{
			get { return "EXMS"; }
		}

		public string ModuleDescription
		{
			get { return "Microsoft Exchange Mail Server Module for PellaLor Enterprise"; }
		}

		public string ModuleFullName
		{
			get { return "Microsoft Exchange Mail Server Module"; }
		}

		public Guid ModuleGUID
		{
			get { return new Guid("{2DF1A166-6704-4e88-A8CA-05A00DBC6BE7}"); }
		}
		#endregion

		/// <summary>
		/// The engine's Stop ends the inbound queue's workers.
		/// </summary>
		public void Dispose()
		{
			_inboundQueue.Dispose();
		}
	}
}
