/*
 * Runs the engine end to end through its Exchange mail server module. A class fixture starts one
 * engine over a new temporary store, with a recording filter ahead of the sender filter. Each test
 * writes an .EML item into that store, fires the store's save event at the sink, then polls the
 * folder or a shared AppDomain slot until the item has been filtered, moved, deleted or left
 * alone. Helpers set a user's block list, build store URLs and read item fields through ADODB.
 * Other tests cover client configuration messages, shutdown of the inbound queue and the module's
 * URL helpers.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using PellaLor.Enterprise;
using PellaLor.Enterprise.Interface;
using PellaLor.Enterprise.MailServer;
using Xunit;

namespace PellaLor.Tests
{
	// A filter the engine loads from this assembly like any other: it notes what it was handed.
	public class RecordingFilter : SPAMfilter
	{
		/// <summary>
		/// The fixture's FilterOrder names this value in "D" form, which places the filter ahead of
		/// the sender filter.
		/// </summary>
		public static readonly Guid Id = new Guid("{0E7C5A51-3F2B-4C7E-9A11-5D0C2B6E8F01}");

		public override FILTER_MESSAGE_RESPONSE FilterMessage(ref IMailMessage message, ref StringDictionary filterProperties)
		{
			// Tests cannot reach the filter instance the engine loads, so the seven values go into
			// an AppDomain slot the test polls. Each message overwrites the slot, so a test clears
			// it before saving the item it waits on. Order: owner username, sender, To, Cc,
			// subject, raw message, plain body.
			AppDomain.CurrentDomain.SetData("RecordingFilter", new object[] { message.Owner.Username, message.SenderEmail, message.ToEmail, message.CcEmail, message.Subject, message.OrginalMessage, message.BodyPlainText });
			// Gives no verdict, so the item stays where it is unless the sender filter, next in
			// the order, blocks it.
			return FILTER_MESSAGE_RESPONSE.adUnspecified;
		}

		public override Guid ModuleGUID { get { return Id; } }
		public override string ModuleShortName { get { return "Rec"; } }
		public override string ModuleDescription { get { return "Notes the messages it sees"; } }
		public override string ModuleFullName { get { return "Recording filter"; } }
	}

	// The real engine with the Exchange module and the directory module, on a store of its own.
	// Needs the directory stand-in: bash stubs/ldap/start.sh
	public class ExchangeFixture
	{
		/// <summary>
		/// xUnit builds one fixture per test class, so every test shares this started engine and
		/// its store.
		/// </summary>
		public readonly Engine Engine = new Engine();
		/// <summary>
		/// A new folder name on each run, so items left by an earlier run cannot show up in these
		/// tests.
		/// </summary>
		public readonly string Store = Path.Combine(Path.GetTempPath(), "exstore-" + Guid.NewGuid().ToString("N"));

		public ExchangeFixture()
		{
			// Set before Start so the engine opens its store under this folder; Folder() builds
			// its paths from the same root.
			Environment.SetEnvironmentVariable("PELLALOR_STORE", Store);
			// Disposing the section at the end of the using block comes before Start, so the
			// engine reads these module choices when it loads.
			using (Configuration.Section modules = Configuration.GetSection("Modules"))
			{
				modules.SetString("MailServer", "PellaLor.Enterprise.MailServer.ExchangeServer");
				modules.SetString("UserDirectory", "PellaLor.Enterprise.UserDirectory.ActiveDirectory");
			}
			// Filters run in this order and are named by GUID string; Sender is the sender
			// filter's GUID.
			Configuration.FilterOrder = new string[] { RecordingFilter.Id.ToString("D"), ExchangeTests.Sender };
			// Started last, after the store, the modules and the filter order are set.
			Engine.Start();
		}
	}

	public class ExchangeTests : IClassFixture<ExchangeFixture>
	{
		/// <summary>
		/// The sender filter's GUID: the key for per-user list properties, and a folder name in
		/// client message paths.
		/// </summary>
		public const string Sender = "6a87adb0-c5ad-48cf-963d-c14f71732c5f";
		const string Sem = "NON_IPM_SUBTREE/SEM-{542B1694-52FE-457d-AE04-28119274CAB6}";
		/// <summary>
		/// Flags passed to OnSyncSave and ProcessClientMessage, OR-ed together. Most tests pass
		/// Committed | Delivered; a configuration message passes Committed | NewItem.
		/// </summary>
		const int Committed = 0x2000000, NewItem = 1, Delivered = 8;
		readonly ExchangeFixture fx;

		class EventInfo : CDO.IExStoreEventInfo { }

		public ExchangeTests(ExchangeFixture fixture)
		{
			fx = fixture;
			// xUnit creates a new instance for each test, so this resets the post-processing that
			// other tests change.
			Configuration.PostProcessing = POSTPROCESSING_TYPE.adMoveToSPAMfolder;
		}

		/// <summary>
		/// Looks the alias up in the test domain, turns filtering on, and replaces the user's
		/// blocked-sender list. With no blocked addresses UBLE becomes an empty string, which
		/// clears the list an earlier test left behind.
		/// </summary>
		IUser User(string alias, params string[] blocked)
		{
			IUser user = fx.Engine.UserDirectory[alias, "example.local"];
			user.EnableFilter();
			StringDictionary props = new StringDictionary();
			props["UBLE"] = string.Join(",", blocked);
			fx.Engine.MailServer.SetFilterProperties(Sender, user, props);
			return user;
		}

		string Folder(string relative)
		{
			// Local path of a store folder, for example Folder("MBX/ann/Inbox") gives
			// <Store>/example.local/MBX/ann/Inbox.
			return Path.Combine(fx.Store, "example.local", relative);
		}

		// The mail server's part: the item lands in the folder, then the store calls the sink.
		string Save(string folder, string from, string subject, string body, int flags, string headers = "Cc: carol@example.local\r\n")
		{
			// A fresh GUID name for each item, so repeated saves to one folder never collide.
			string name = Guid.NewGuid().ToString("D") + ".EML";
			Directory.CreateDirectory(Folder(folder));
			// The default headers add a Cc line; a test that passes other headers gets no Cc at
			// all.
			File.WriteAllText(Path.Combine(Folder(folder), name), "From: Some One <" + from + ">\r\nTo: ann@example.local\r\n" + headers + "Subject: " + subject + "\r\n\r\n" + body + "\r\n");
			// The store URL mirrors the local layout under the domain folder, which is how the
			// sink finds the file it is told about.
			string url = "file://./backofficestorage/example.local/" + folder + "/" + name;
			try
			{
				new ExchangeStoreEventHandler().OnSyncSave(new EventInfo(), url, flags);
			}
			catch (ArgumentException) { } // the sink releases the event info as a COM object
			// Returns the local path, so the caller can check whether the item was moved or
			// deleted.
			return Path.Combine(Folder(folder), name);
		}

		static void WaitFor(Func<bool> done)
		{
			// Polls up to 200 times, 100 ms apart, which is about 20 seconds; the final assert
			// reports the timeout as a test failure.
			for (int i = 0; i < 200 && !done(); i++)
				Thread.Sleep(100);
			Assert.True(done());
		}

		static string[] Items(string folder)
		{
			// A folder that does not exist yet counts as empty, because the spam folder is created
			// only when first used.
			return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.EML") : new string[0];
		}

		static object Field(string path, string name)
		{
			ADODB.Record rec = new ADODB.RecordClass();
			// Opens read-only and fails if the item is missing; the path is relative to
			// backofficestorage and starts with the domain.
			rec.Open("file://./backofficestorage/" + path, null, ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
			return rec.Fields[name].Value;
		}

		[Fact]
		public void DeliveredMessageReachesTheEngineThroughSinkAndRemoting()
		{
			// No blocked senders, so nothing blocks this item and only the recording filter sees
			// it.
			User("ann");
			AppDomain.CurrentDomain.SetData("RecordingFilter", null);
			string item = Save("MBX/ann/Inbox", "friend@ok.example", "Lunch", "See you at noon", Committed | Delivered);

			WaitFor(() => AppDomain.CurrentDomain.GetData("RecordingFilter") != null);
			object[] seen = (object[])AppDomain.CurrentDomain.GetData("RecordingFilter");
			// The owner's Username ("alee") is not the mailbox alias, so this shows the owner was
			// resolved through the directory. To and Cc come through as arrays.
			Assert.Equal(new object[] { "alee", "friend@ok.example", new[] { "ann@example.local" }, new[] { "carol@example.local" }, "Lunch" }, seen.Take(5));
			// The raw message is the whole file as written; the plain body keeps its trailing
			// CRLF.
			Assert.Equal(File.ReadAllText(item), seen[5]);
			Assert.Equal("See you at noon\r\n", seen[6]);
			// An unblocked item stays in the Inbox.
			Assert.True(File.Exists(item));

			// A list's Sender header leaves the From address the sender; no Cc gives no Cc.
			AppDomain.CurrentDomain.SetData("RecordingFilter", null);
			Save("MBX/ann/Inbox", "friend@ok.example", "List", "News", Committed | Delivered, "Sender: list@lists.example\r\n");
			WaitFor(() => AppDomain.CurrentDomain.GetData("RecordingFilter") != null);
			seen = (object[])AppDomain.CurrentDomain.GetData("RecordingFilter");
			// The Sender header does not replace the From address, and the missing Cc line yields
			// an empty array, not null.
			Assert.Equal(new object[] { "friend@ok.example", new string[0] }, new[] { seen[1], seen[3] });
		}

		[Fact]
		public void BlockedMessageMovesIntoTheSpamFolderCreatedOnFirstUseAndIsMarkedRead()
		{
			User("ann", "spammer@bad.example");
			// Both flags are set: the item is moved and the moved copy is marked read.
			Configuration.PostProcessing = POSTPROCESSING_TYPE.adMoveToSPAMfolder | POSTPROCESSING_TYPE.adMarkAsRead;
			string spam = Folder("MBX/ann/PellaLor");
			// Removing the spam folder first makes the first pass test its creation; the second
			// pass uses the folder that now exists.
			if (Directory.Exists(spam))
				Directory.Delete(spam, true);

			for (int n = 1; n <= 2; n++)
			{
				string item = Save("MBX/ann/Inbox", "spammer@bad.example", "Offer " + n, "Buy", Committed | Delivered);
				// The count must reach n on pass n: one item after the first save, two after the
				// second.
				WaitFor(() => Items(spam).Length == n);
				Assert.False(File.Exists(item));
			}
			string moved = Items(spam).First();
			// The read flag is read back through the store as the string "True".
			Assert.Equal("True", Field("example.local/MBX/ann/PellaLor/" + Path.GetFileName(moved), "urn:schemas:httpmail:read"));
		}

		[Fact]
		public void BlockedMessageIsDeletedWhenPostProcessingSaysDelete()
		{
			User("ann", "spammer@bad.example");
			Configuration.PostProcessing = POSTPROCESSING_TYPE.adDelete;
			// Counted before, because earlier tests may have left items in the spam folder.
			int before = Items(Folder("MBX/ann/PellaLor")).Length;
			string item = Save("MBX/ann/Inbox", "spammer@bad.example", "Offer", "Buy", Committed | Delivered);
			WaitFor(() => !File.Exists(item));
			// Delete removes the item without moving a copy into the spam folder.
			Assert.Equal(before, Items(Folder("MBX/ann/PellaLor")).Length);
		}

		[Fact]
		public void BlockedPublicFolderItemGoesToTheFoldersOwnSpamFolder()
		{
			User("sales", "spammer@bad.example");
			string item = Save("public folders/Sales", "spammer@bad.example", "Offer", "Buy", Committed | Delivered);
			WaitFor(() => Items(Folder("public folders/Sales/PellaLor")).Length == 1);
			Assert.False(File.Exists(item));
			// The spam folder is created under the public folder itself, and no mailbox folder is
			// made for the folder's user.
			Assert.False(Directory.Exists(Folder("MBX/sales")));
		}

		[Fact]
		public void ItemsTheSinkSkipsStayUnfiltered()
		{
			User("ann", "spammer@bad.example");
			// Missing Committed, missing Delivered, or saved inside the spam folder: the sink
			// should skip all three.
			string notCommitted = Save("MBX/ann/Inbox", "spammer@bad.example", "Early", "Buy", Delivered);
			string notDelivered = Save("MBX/ann/Inbox", "spammer@bad.example", "Draft", "Buy", Committed);
			string report = Save("MBX/ann/PellaLor", "spammer@bad.example", "Report", "Buy", Committed | Delivered);
			// A skipped item gives nothing to poll for, so the test waits a fixed two seconds
			// before checking.
			Thread.Sleep(2000);
			Assert.True(File.Exists(notCommitted) && File.Exists(notDelivered) && File.Exists(report));
		}

		[Fact]
		public void ClientMessageUpdatesTheUsersListsAndIsDeleted()
		{
			IUser ann = User("ann");
			int open = ADODB.Connection.OpenCount;
			// A client message is saved under the user's Sem folder, then the Sender GUID, then
			// the command name, with Committed | NewItem. The body carries the user's four lists.
			string item = Save("MBX/ann/" + Sem + "/" + Sender + "/UPDATECFG", "ann@example.local", "cfg",
				"<UWLE:friend@ok.example||UWLD:||UBLE:spammer2@bad.example||UBLD:||>", Committed | NewItem);
			WaitFor(() => !File.Exists(item));
			StringDictionary props = fx.Engine.MailServer.GetFilterProperties(Sender, ann);
			// The whitelist email and blacklist email entries from the body are now stored as the
			// user's filter properties.
			Assert.Equal(new[] { "friend@ok.example", "spammer2@bad.example" }, new[] { props["UWLE"], props["UBLE"] });
			// The polling passes close the store connections they open.
			WaitFor(() => ADODB.Connection.OpenCount <= open);
		}

		// A client message whose mailbox the store lacks is dropped; the user's next one is served.
		[Fact]
		public void ClientMessageOfAMailboxTheStoreLacksLeavesTheUserServed()
		{
			string folder = "MBX/bob/" + Sem + "/" + Sender + "/UPDATECFG";
			((ExchangeServer)fx.Engine.MailServer).ProcessClientMessage("file://./backofficestorage/example.local/" + folder + "/gone.EML", Committed | NewItem);
			Thread.Sleep(2000);
			string item = Save(folder, "robert.brown@example.local", "cfg", "<UWLE:friend@ok.example||UWLD:||UBLE:||UBLD:||>", Committed | NewItem);
			WaitFor(() => !File.Exists(item));
		}

		[Fact]
		public void InboundQueueWorkersEndWhenDisposed()
		{
			// The queue type is internal, so the test reaches it, its constructor (two workers)
			// and its thread array through reflection.
			Type type = typeof(ExchangeServer).Assembly.GetType("PellaLor.Enterprise.MailServer.Exchange.InboundQueue");
			IDisposable queue = (IDisposable)Activator.CreateInstance(type, 2);
			Thread[] workers = (Thread[])type.GetField("mThreads", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(queue);
			queue.Dispose();
			// Disposal must end every worker thread before it returns; a thread still alive fails
			// the test.
			Assert.DoesNotContain(workers, w => w.IsAlive);
		}

		[Fact]
		public void ClientMessagesAreReadOnceAndHeadersAppend()
		{
			IUser ann = User("ann");
			string folder = "example.local/MBX/ann/Drafts/";
			Directory.CreateDirectory(Path.Combine(fx.Store, folder));
			// Creates the item directly, with no sink call; the .props file beside it holds the
			// item's properties.
			File.WriteAllText(Path.Combine(fx.Store, folder, "q.EML"), "Subject: q\r\n\r\nx\r\n");
			// Each line is a URL-escaped property name, "=", then a value: a count of 2, then
			// item0 and item1.
			File.WriteAllLines(Path.Combine(fx.Store, folder, "q.EML.props"), new[] {
				Uri.EscapeDataString("http://www.pellalor.com/enterprise/query/count") + "=2",
				Uri.EscapeDataString("http://www.pellalor.com/enterprise/query/item0") + "=first",
				Uri.EscapeDataString("http://www.pellalor.com/enterprise/query/item1") + "=second" });
			string url = "file://./backofficestorage/" + folder + "q.EML";

			// The first read returns both queued client messages in index order.
			Assert.Equal(new[] { "first", "second" }, new ExchangeMailMessage(ann, url).ClientMessages);
			// A second message object sees none, so reading clears the queue in the store.
			Assert.Empty(new ExchangeMailMessage(ann, url).ClientMessages);
			// The item0 property is gone from the item after the read.
			Assert.Null(Field(folder + "q.EML", "http://www.pellalor.com/enterprise/query/item0"));

			ExchangeMailMessage message = new ExchangeMailMessage(ann, url);
			message.SetHeader("X-A", "1");
			message.SetHeader("X-B", "2");
			// Each SetHeader appends a newline and then "name:value" to the one header property,
			// so two calls give two lines in call order.
			Assert.Equal(Environment.NewLine + "X-A:1" + Environment.NewLine + "X-B:2", Field(folder + "q.EML", "http://schemas.microsoft.com/mapi/proptag/x007d001f"));
		}

		[Fact]
		public void StoreUrlsSplitAndFormat()
		{
			string user = "", domain = "";
			// The user and domain come from the URL segments after MBX and before it.
			ExchangeServer.ExtractUserDetailsFromString("file://./backofficestorage/example.local/MBX/ann/Inbox/a.EML", ref user, ref domain);
			Assert.Equal(new[] { "ann", "example.local" }, new[] { user, domain });
			Assert.Equal("file://./backofficestorage/example.local/MBX/ann/PellaLor/a.EML", ExchangeServer.FormatItemPath("ann", "example.local", "PellaLor/a.EML"));
			Assert.Equal("file://./backofficestorage/example.local/public folders/sales/PellaLor", ExchangeServer.FormatPublicFolderItemPath("sales", "example.local", "PellaLor"));
			// Current is the mail server instance the engine loaded.
			Assert.Same(fx.Engine.MailServer, ExchangeServer.Current);
		}
	}
}
