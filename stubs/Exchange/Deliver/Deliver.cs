// Replaces the mail server's own part: its delivery into the store and the store's event source. Saves a
// message file (line ends made CRLF, as SMTP carries it) as a new item of a folder of the store stand-in, with
// any name=value properties a client would set on it, then calls the registered event sink's OnSyncSave as the
// store does on commit: EVT_SYNC_COMMITTED | EVT_NEW_ITEM for an item under the hidden SEM folder (a client's
// message), EVT_SYNC_COMMITTED | EVT_IS_DELIVERED for anything else (a delivery).
//   ExchangeDeliver.exe <message.eml> <user@domain[/folder/...] | folder URL> [name=value ...]
// user@domain alone means the user's Inbox.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ADODB;
using CDO;
using PellaLor.Enterprise.MailServer;

namespace ExchangeStandIn
{
	class EventInfo : IExStoreEventInfo { }

	static class Deliver
	{
		static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: ExchangeDeliver.exe <message.eml> <user@domain[/folder/...] | folder URL> [name=value ...]");
				return 2;
			}
			string folderUrl = args[1];
			if (!folderUrl.StartsWith(Store.Prefix, StringComparison.OrdinalIgnoreCase))
			{
				string[] mailbox = (args[1].IndexOf('/') < 0 ? args[1] + "/Inbox" : args[1]).Split(new char[] { '/' }, 2);
				folderUrl = Store.Prefix + mailbox[0].Split('@')[1] + "/MBX/" + mailbox[0].Split('@')[0] + "/" + mailbox[1];
			}
			string url = folderUrl.TrimEnd('/') + "/" + Guid.NewGuid().ToString("D") + ".EML";
			string path = Store.Resolve(url);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, File.ReadAllText(args[0], Store.Raw).Replace("\r\n", "\n").Replace("\n", "\r\n"), Store.Raw);
			Dictionary<string, string> props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (int i = 2; i < args.Length; i++)
				props[args[i].Substring(0, args[i].IndexOf('='))] = args[i].Substring(args[i].IndexOf('=') + 1);
			if (props.Count > 0)
				Store.SaveProps(path, props);

			EVT_SINK_FLAGS flags = EVT_SINK_FLAGS.EVT_SYNC_COMMITTED | (url.IndexOf("NON_IPM_SUBTREE/SEM-{542B1694-52FE-457d-AE04-28119274CAB6}/", StringComparison.OrdinalIgnoreCase) > -1 ? EVT_SINK_FLAGS.EVT_NEW_ITEM : EVT_SINK_FLAGS.EVT_IS_DELIVERED);
			try
			{
				new ExchangeStoreEventHandler().OnSyncSave(new EventInfo(), Store.ToUrl(path), (int)flags);
			}
			catch (ArgumentException)
			{
				// The sink releases the event info as a COM object; the store's is one, this one is not.
			}
			Console.WriteLine(Store.ToUrl(path) + " 0x" + ((int)flags).ToString("X8"));
			// The sink hands the URL to the service asynchronously; give the call time to leave before exiting.
			Thread.Sleep(3000);
			return 0;
		}
	}
}
