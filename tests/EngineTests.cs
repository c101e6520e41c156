/*
 * Drives the filtering engine two ways. EngineTests builds an Engine in this process with
 * RecordingMailServer as its mail-server module, so blocks and user updates can be inspected, and
 * feeds it messages written as files into a temporary store. EngineServiceTests works against the
 * running service, delivering mail through the ExchangeDeliver tool in a child process and reading
 * answers through AdminInterface and the files under run/. Start writes the module names and
 * FilterOrder to Configuration before it constructs each engine, so every in-process test gets the
 * filters it names. The service tests share one service and its statistics, so they compare counts
 * before and after each delivery and poll with WaitFor.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using PellaLor.Enterprise;
using PellaLor.Enterprise.Administration;
using PellaLor.Enterprise.Data;
using PellaLor.Enterprise.Interface;
using PellaLor.Enterprise.MailServer;
using Xunit;

namespace PellaLor.Tests
{
	// The mail-server module the in-process engine tests name in the Modules settings: filter
	// properties in memory, and a note of every message it is asked to block and user it updates.
	public class RecordingMailServer : IMailServerModule
	{
		/// <summary>
		/// Every message handed to BlockMessage, in order, kept as the same reference the engine
		/// passed.
		/// </summary>
		public readonly List<IMailMessage> Blocked = new List<IMailMessage>();
		/// <summary>
		/// The UniqueID of every user passed to UpdateUserState, including repeats.
		/// </summary>
		public readonly List<string> Updated = new List<string>();
		/// <summary>
		/// Keyed by the user's UniqueID followed by the filter name, so each pair of user and
		/// filter keeps its own properties.
		/// </summary>
		readonly Dictionary<string, StringDictionary> properties = new Dictionary<string, StringDictionary>();

		/// <summary>
		/// The setter drops the engine; this module never calls back into it.
		/// </summary>
		public IEngine PellaLorEngine { set { } }
		public void UpdateUserState(IUser user) { Updated.Add(user.UniqueID); }
		public void BlockMessage(ref IMailMessage message) { Blocked.Add(message); }
		public void SetFilterProperties(string filterName, IUser user, StringDictionary props) { properties[user.UniqueID + filterName] = props; }
		public StringDictionary GetFilterProperties(string filterName, IUser user)
		{
			StringDictionary props;
			// An unknown pair gets a new empty dictionary, so a count of 0 means nothing was
			// stored for it.
			return properties.TryGetValue(user.UniqueID + filterName, out props) ? props : new StringDictionary();
		}
		public string ModuleShortName { get { return "Rec"; } }
		public string ModuleDescription { get { return "Records what the engine asks"; } }
		public string ModuleFullName { get { return "Recording mail server"; } }
		public Guid ModuleGUID { get { return new Guid("5b1f7c2e-8d43-4a0e-b6f1-2c9e7d3a4b10"); } }
	}

	// The engine in this process, with the directory stand-in (bash stubs/ldap/start.sh), the
	// real filters and messages read from a store of its own.
	public class EngineTests
	{
		/// <summary>
		/// The filter GUIDs used in FilterOrder and the admin calls; the assertions tie the first
		/// to the sender filter and the second to the community filter.
		/// </summary>
		public const string Sender = "6a87adb0-c5ad-48cf-963d-c14f71732c5f";
		public const string Community = "4e3e5411-9a5d-4280-84da-4a6a0cd3ba92";
		/// <summary>
		/// Static, so all in-process tests of a run share one store folder that earlier runs cannot
		/// have touched.
		/// </summary>
		static readonly string Store = Path.Combine(Path.GetTempPath(), "engine-store-" + Guid.NewGuid().ToString("N"));

		static Engine Start(params string[] filterOrder)
		{
			// Not the default Logs\ActivityLogs, a folder of that name in tests/ without MONO_IOMAP.
			if (Configuration.GetSection("ActivityLog").GetString("LogfilePath", "") == "")
				Configuration.GetSection("ActivityLog").SetString("LogfilePath", Path.Combine(Path.GetTempPath(), "pellalor-engine-tests"));
			using (Configuration.Section modules = Configuration.GetSection("Modules"))
			{
				// The recording class is named by its full type name, which is what the engine
				// loads as the mail-server module.
				modules.SetString("MailServer", typeof(RecordingMailServer).FullName);
				modules.SetString("UserDirectory", "PellaLor.Enterprise.UserDirectory.ActiveDirectory");
			}
			// Set before the engine is constructed, so it loads these filters and in this order.
			Configuration.FilterOrder = filterOrder;
			Engine engine = new Engine();
			engine.Start();
			return engine;
		}

		// A message stored in the owner's Inbox, read back as the Exchange module reads it.
		static IMailMessage Message(IUser owner, string from, string subject, string body = "Hello.")
		{
			// Set on each call so the Exchange message class reads its files from this run's
			// store.
			Environment.SetEnvironmentVariable("PELLALOR_STORE", Store);
			string name = Guid.NewGuid().ToString("D") + ".EML";
			// The layout of domain, MBX, mailbox name and Inbox matches the path that the URL
			// below names under the store prefix.
			string folder = Path.Combine(Store, "example.local", "MBX", owner.MailboxUsername, "Inbox");
			Directory.CreateDirectory(folder);
			// Headers end in CRLF, then a blank line, then the body.
			File.WriteAllText(Path.Combine(folder, name), "From: " + from + "\r\nTo: " + owner.MailboxUsername + "@example.local\r\nSubject: " + subject + "\r\n\r\n" + body + "\r\n");
			return new ExchangeMailMessage(owner, "file://./backofficestorage/example.local/MBX/" + owner.MailboxUsername + "/Inbox/" + name);
		}

		static void SetLists(Engine engine, string blocked, string passed)
		{
			// The sender filter's settings as a DataSet; the blocked addresses go in GBLE and the
			// passed ones in GWLE of its first row before it is written back.
			DataSet lists = engine.GetFilterSettings(Sender);
			lists.Tables[0].Rows[0]["GBLE"] = blocked;
			lists.Tables[0].Rows[0]["GWLE"] = passed;
			engine.SetFilterSettings(Sender, lists);
		}

		[Fact]
		public void TheFirstFilterThatDecidesEndsTheChain()
		{
			Engine engine = Start(Sender, Community);
			RecordingMailServer mail = (RecordingMailServer)engine.MailServer;
			SetLists(engine, "spam@rules.example", "friend@rules.example");
			IUser ann = engine.UserDirectory["ann", "example.local"];
			string tag = Guid.NewGuid().ToString("N");

			IMailMessage spam = Message(ann, "spam@rules.example", "offer " + tag);
			// A blocked message is handed to the mail server as the very object the engine was
			// given.
			Assert.Equal(FILTER_MESSAGE_RESPONSE.adBlock, engine.ProcessMessage(spam));
			Assert.Same(spam, mail.Blocked.Single());
			Assert.Equal(Sender, spam.BlockedByFilterGUID);
			// A passed sender gives adIgnore; an unlisted one gives adUnspecified, since neither
			// filter decides and no further block is made.
			Assert.Equal(FILTER_MESSAGE_RESPONSE.adIgnore, engine.ProcessMessage(Message(ann, "friend@rules.example", "lunch " + tag)));
			Assert.Equal(FILTER_MESSAGE_RESPONSE.adUnspecified, engine.ProcessMessage(Message(ann, "someone@rules.example", "news " + tag)));
			Assert.Single(mail.Blocked);

			// Only the filters of FilterOrder take part, in its order.
			Assert.Equal(new[] { Community }, Start(Community).GetFilters().Tables["Filter"].Rows.Cast<DataRow>().Select(r => r["FilterGUID"]));
		}

		[Fact]
		public void ClientMessagesStorePropertiesOnlyWhenTheFilterAsks()
		{
			Engine engine = Start(Sender, Community);
			RecordingMailServer mail = (RecordingMailServer)engine.MailServer;
			IUser ann = engine.UserDirectory["ann", "example.local"], bob = engine.UserDirectory["bob", "example.local"];
			string pest = "pest-" + Guid.NewGuid().ToString("N") + "@rules.example";

			// The body sets UBLE to the pest address in the <name:value||…> form, with the other
			// three lists empty.
			IMailMessage config = Message(ann, "ann@example.local", "config", "<UWLE:||UWLD:||UBLE:" + pest + "||UBLD:||>");
			// The GUID is given uppercase and in braces and still reaches the sender filter, as
			// the stored property shows.
			engine.ProcessClientMessages("{" + Sender.ToUpper() + "}", "UPDATECFG", ref config);
			Assert.Equal(pest, mail.GetFilterProperties(Sender, ann)["UBLE"]);
			IMailMessage noSettings = Message(bob, "bob@example.local", "config", "no settings here");
			// A body without that form leaves nothing stored for the user.
			engine.ProcessClientMessages(Sender, "UPDATECFG", ref noSettings);
			Assert.Equal(0, mail.GetFilterProperties(Sender, bob).Count);

			// The list is per user: the same sender is blocked for one mailbox and left undecided
			// for the other.
			Assert.Equal(FILTER_MESSAGE_RESPONSE.adBlock, engine.ProcessMessage(Message(ann, pest, "again")));
			Assert.Equal(FILTER_MESSAGE_RESPONSE.adUnspecified, engine.ProcessMessage(Message(bob, pest, "again")));
			// A GUID no loaded filter has names nothing to hand the message to.
			Assert.Throws<NullReferenceException>(() => engine.ProcessClientMessages(Guid.NewGuid().ToString(), "UPDATECFG", ref config));
		}

		// Job 4: the administration calls answer from the directory and the filters.
		[Fact]
		public void AdministrationAnswersFromTheModules()
		{
			Engine engine = Start(Sender, Community);
			RecordingMailServer mail = (RecordingMailServer)engine.MailServer;

			DataRow[] filters = engine.GetFilters().Tables["Filter"].Rows.Cast<DataRow>().ToArray();
			// Listed in FilterOrder's order.
			Assert.Equal(new object[] { Sender, Community }, filters.Select(r => r["FilterGUID"]));
			// The admin type is given as "type,assembly".
			Assert.Equal("PellaLor.Enterprise.Filter.SenderFilterAdmin,MilaVo", filters[0]["FilterAdminTypeName"]);
			Assert.Equal("MilaVo.dll", Path.GetFileName(filters[0]["FilterFilename"].ToString()));
			Assert.True(File.Exists(filters[1]["FilterFilename"].ToString()));
			Assert.Equal("PellaLor.Enterprise.Filter.CommunityFilterAdmin,SFCommunityFilter", engine.GetFilterAdminFullname(Community));
			SetLists(engine, "x@admin.example", "");
			Assert.Equal("x@admin.example", engine.GetFilterSettings(Sender).Tables[0].Rows[0]["GBLE"]);
			Assert.NotNull(engine.GetFilterStatistics(Community).Tables[0].Columns["Blocked"]);

			// Select with an empty filter returns every row.
			UserList.UserRow bob = ((UserList)engine.GetUserlist()).User.Select("").Single(u => (string)u["Username"] == "bbrown");
			Assert.Equal("Bob Brown", bob["Fullname"]);
			UserList change = new UserList();
			// A new UserList holding only this user, with FilterEnabled flipped and the toolbar
			// column as read.
			UserList.UserRow row = change.User.AddUserRow(bob.UID, "bbrown", "Bob Brown", !bob.FilterEnabled, (bool)bob["ToolbarEnabled"]);
			engine.UpdateUserlist(change);
			Assert.Equal(!bob.FilterEnabled, engine.UserDirectory.GetUserFromUniqueID(bob.UID).FilterEnabled);
			// Flipped back, then the same list sent again; the expected two entries in Updated
			// come from the two flips, and the repeat adds none.
			row.FilterEnabled = bob.FilterEnabled;
			engine.UpdateUserlist(change);
			engine.UpdateUserlist(change);
			// Only a user whose state changed is passed on to the mail server.
			Assert.Equal(new[] { bob.UID, bob.UID }, mail.Updated);

			// The change needs the current password: the first call gives the configured one and
			// the second a wrong one, so only "first" validates afterwards.
			engine.SetAdminPassword(Configuration.AdminPassword, "first");
			engine.SetAdminPassword("wrong", "second");
			Assert.True(engine.ValidateAdminPassword("first"));
			Assert.False(engine.ValidateAdminPassword("second"));

			DataSet toolbar = engine.GetToolbarSettings();
			toolbar.Tables[0].Rows[0]["ToolbarURI"] = "http://toolbar.example/";
			// The new toolbar address is read back from Configuration, not from the DataSet.
			engine.SetToolbarSettings(toolbar);
			Assert.Equal("http://toolbar.example/", Configuration.ToolbarURI);
			// The Version table is expected to hold five rows.
			Assert.Equal(5, engine.GetVersionInfo().Tables["Version"].Rows.Count);
		}

		// Job 1, in a fresh domain: the configured modules and filters load in FilterOrder, and
		// start and stop reach the activity log.
		[Fact]
		public void StartAndStopAreLogged()
		{
			// The same isolation as CoreTests.InNewDomain, written out here so the domain can be
			// left loaded.
			Registry.LocalMachine.OpenSubKey("Software");
			string registry = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
			AppDomain domain = AppDomain.CreateDomain("engine", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				domain.DoCallBack(() =>
				{
					string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
					Configuration.GetSection("ActivityLog").SetString("LogfilePath", dir);
					// Community before Sender, so the log line lists the filters in that order.
					Start(Community, Sender).Stop();
					string log = Path.Combine(dir, DateTime.Today.ToString("yyyyMMdd") + ".log");
					AppDomain.CurrentDomain.SetData("log", File.ReadAllText(log));
				});
				string text = (string)domain.GetData("log");
				// The start line names the module full names joined by ", " and ends with the
				// platform's line break.
				Assert.Contains("\tStartup\tOK\tEngine started: mail server Recording mail server, user directory Microsoft Active Directory User Module, filters PellaLor Community filter, PellaLor Sender filter" + Environment.NewLine, text);
				Assert.Contains("\tShutdown\tOK\tEngine stopped", text);
			}
			finally
			{
				// Not unloaded: the domain's threads (the log writer) would keep the unload waiting.
				Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
			}
		}
	}

	// The jobs run against the service the root start.sh runs (with its stand-ins and run/
	// folder), as the mail server and the admin site reach it: messages go in through the
	// delivery tool, settings and answers through AdminInterface.
	public class EngineServiceTests
	{
		/// <summary>
		/// A delivery target of a mailbox followed by this folder, a filter GUID and a command
		/// sends the message to that filter as a command.
		/// </summary>
		const string Sem = "NON_IPM_SUBTREE/SEM-{542B1694-52FE-457d-AE04-28119274CAB6}";
		/// <summary>
		/// Found by walking up from the test's base directory to the first folder that holds
		/// start.sh.
		/// </summary>
		static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
		static readonly string Run = Path.Combine(Root, "run");
		readonly AdminInterface admin = AdminInterface.Current;
		/// <summary>
		/// The first 12 hex digits of a new GUID make each test's subjects and addresses unique in
		/// the shared logs.
		/// </summary>
		readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 12);

		/// <summary>
		/// xUnit builds a new instance for each test, so this runs before every test.
		/// </summary>
		public EngineServiceTests()
		{
			// Filtering on for every mailbox, whatever an earlier run left.
			UserList users = admin.GetUserList();
			foreach (UserList.UserRow user in users.User.Select("")) user.FilterEnabled = true;
			admin.SetUserList(users);
		}

		static string FindRoot(string dir)
		{
			// TrimEnd drops a trailing slash so GetDirectoryName returns the parent rather than
			// the same folder.
			return File.Exists(Path.Combine(dir, "start.sh")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
		}

		// The mail server's part: stores the message in the target folder and fires the sink;
		// returns the stored item's file. The same arguments give the same message text.
		string Deliver(string from, string subject, string body, string target)
		{
			string eml = Path.GetTempFileName();
			// Headers here end in LF only, with no recipient address, since the target argument
			// names the mailbox.
			File.WriteAllText(eml, "From: " + from + "\nTo: undisclosed-recipients:;\nSubject: " + subject + "\n\n" + body + "\n");
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "bin", "ExchangeDeliver.exe") + "\" \"" + eml + "\" \"" + target + "\"");
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			// The child process gets the service's registry and store, so its sink reaches the
			// running service's settings and mailboxes.
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Run, "registry");
			start.EnvironmentVariables["PELLALOR_STORE"] = Path.Combine(Run, "store");
			using (Process tool = Process.Start(start))
			{
				// The tool prints the stored item's URL first on standard output; reading all
				// output before WaitForExit keeps a full pipe from stalling the child.
				string url = tool.StandardOutput.ReadToEnd().Split(' ')[0];
				tool.WaitForExit();
				// Removing the URL prefix leaves the item's path below run/store.
				return Path.Combine(Run, "store", url.Substring("file://./backofficestorage/".Length));
			}
		}

		static string ReadAll(string dir, string pattern)
		{
			// FileShare.ReadWrite lets files the service still holds open for writing be read.
			return string.Concat(Directory.GetFiles(dir, pattern).Select(f => { using (StreamReader r = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) return r.ReadToEnd(); }));
		}

		static string ActivityLog()
		{
			return ReadAll(Path.Combine(Run, "logs", "activity"), "*.log");
		}

		static void WaitFor(Func<bool> done)
		{
			// Up to ten seconds (100 times 100 ms); the final assertion checks once more, so a
			// timeout fails the test.
			for (int i = 0; i < 100 && !done(); i++)
				Thread.Sleep(100);
			Assert.True(done());
		}

		string Uid(string username)
		{
			return admin.GetUserList().User.Select("").Single(u => (string)u["Username"] == username).UID;
		}

		// Today's count in Statistics.dat of the user's column for the filter.
		long Count(string uid, string filter, string column)
		{
			// Sums every row for the filter, so a count split over several rows still adds up.
			return admin.GetUserPeriodStatistics(uid, DateTime.Today, DateTime.Today).StatisticsData.Rows.Cast<DataRow>()
				.Where(r => (string)r["FilterGUID"] == filter).Sum(r => (long)r[column]);
		}

		void SetThreshold(int threshold)
		{
			DataSet settings = admin.GetFilterSettings(EngineTests.Community);
			// The column is spelled FilterTreshold as the settings define it.
			settings.Tables[0].Rows[0]["FilterTreshold"] = threshold;
			admin.SetFilterSettings(EngineTests.Community, settings);
		}

		// Job 1
		[Fact]
		public void TheServiceListensAndLogsItsStart()
		{
			// Both connections must open; each is closed at once.
			new TcpClient("127.0.0.1", Configuration.EnginePort).Close();
			new TcpClient(Environment.MachineName, 2410).Close();
			Assert.Contains("\tStartup\tOK\tEngine started: mail server Microsoft Exchange Mail Server Module, user directory Microsoft Active Directory User Module, filters PellaLor Sender filter, PellaLor Community filter", ActivityLog());
		}

		// Job 2
		[Fact]
		public void GlobalSenderListsDecideDeliveredMail()
		{
			DataSet lists = admin.GetFilterSettings(EngineTests.Sender);
			// Union adds the address to the existing comma list without repeating it on reruns,
			// and the Where drops the empty entry that splitting an empty value gives.
			lists.Tables[0].Rows[0]["GBLE"] = string.Join(",", lists.Tables[0].Rows[0]["GBLE"].ToString().Split(',').Union(new[] { "listed@spam.example" }).Where(s => s != ""));
			lists.Tables[0].Rows[0]["GWLE"] = string.Join(",", lists.Tables[0].Rows[0]["GWLE"].ToString().Split(',').Union(new[] { "listed@friends.example" }).Where(s => s != ""));
			admin.SetFilterSettings(EngineTests.Sender, lists);
			string ann = Uid("alee");
			// Baselines taken before delivery, since the service's counts build up across runs.
			long blocked = Count(ann, EngineTests.Sender, "Blocked"), ignored = Count(ann, EngineTests.Sender, "Ignored"), processed = Count(ann, EngineTests.Community, "Processed");

			string spam = Deliver("listed@spam.example", "offer " + tag, "Buy.", "ann@example.local");
			string friend = Deliver("listed@friends.example", "lunch " + tag, "Noon?", "ann@example.local");
			string other = Deliver("unknown@elsewhere.example", "news " + tag, "Hi.", "ann@example.local");

			// The unlisted message is delivered last, so its Processed line is awaited before the
			// other two lines are checked.
			WaitFor(() => ActivityLog().Contains("\tProcessed\tOK\tProcessed message from unknown@elsewhere.example to alee: news " + tag));
			string log = ActivityLog();
			Assert.Contains("\tBlocked\tOK\tPellaLor Sender filter blocked message from listed@spam.example to alee: offer " + tag, log);
			Assert.Contains("\tIgnored\tOK\tPellaLor Sender filter passed message from listed@friends.example to alee: lunch " + tag, log);
			// The blocked item is gone from the store while the passed and undecided ones stay.
			Assert.False(File.Exists(spam));
			Assert.True(File.Exists(friend) && File.Exists(other));
			// The community filter's Processed count rises for the message that no filter decided.
			WaitFor(() => Count(ann, EngineTests.Sender, "Blocked") == blocked + 1 && Count(ann, EngineTests.Sender, "Ignored") == ignored + 1 && Count(ann, EngineTests.Community, "Processed") == processed + 1);
		}

		// Job 3
		[Fact]
		public void ClientMessagesSetUserListsAndVote()
		{
			SetThreshold(50);
			string ann = Uid("alee"), pest = "pest-" + tag + "@annoy.example";
			// Sent as an UPDATECFG command to the sender filter, setting UBLE for this mailbox
			// alone.
			Deliver("ann@example.local", "settings", "<UWLE:||UWLD:||UBLE:" + pest + "||UBLD:||>", "ann@example.local/" + Sem + "/" + EngineTests.Sender + "/UPDATECFG");
			// The user settings come back as one table per filter GUID, with the property name in
			// lowercase.
			WaitFor(() => admin.GetUserSettings(ann).Tables[EngineTests.Sender].Select("Name = 'uble' AND Value = '" + pest + "'").Length == 1);
			string toAnn = Deliver(pest, "pest " + tag, "Again.", "ann@example.local");
			string toBob = Deliver(pest, "pest " + tag, "Again.", "bob@example.local");
			// The second mailbox's Processed line is awaited before the first mailbox's blocked
			// line is checked.
			WaitFor(() => ActivityLog().Contains("Processed message from " + pest + " to bbrown: pest " + tag));
			Assert.Contains("PellaLor Sender filter blocked message from " + pest + " to alee: pest " + tag, ActivityLog());
			Assert.False(File.Exists(toAnn));
			Assert.True(File.Exists(toBob));

			long userBlocked = Count(ann, EngineTests.Community, "UserBlocked"), userUnBlocked = Count(ann, EngineTests.Community, "UserUnBlocked");
			// A block command to the community filter counts as this user's vote against the
			// message.
			Deliver("promo@deals.example", "watches " + tag, "Cheap watches.", "ann@example.local/" + Sem + "/" + EngineTests.Community + "/block");
			WaitFor(() => ActivityLog().Contains("\tBlocked\tOK\tUser alee blocked message: watches " + tag));
			// The same text to another mailbox is expected to be blocked by the community filter
			// at threshold 50.
			string voted = Deliver("promo@deals.example", "watches " + tag, "Cheap watches.", "bob@example.local");
			WaitFor(() => ActivityLog().Contains("PellaLor Community filter blocked message from promo@deals.example to bbrown: watches " + tag));
			Assert.False(File.Exists(voted));
			// At threshold 0 the third mailbox's copy is expected to be processed, not blocked;
			// the finally puts 50 back even if the wait fails.
			SetThreshold(0);
			try
			{
				Deliver("promo@deals.example", "watches " + tag, "Cheap watches.", "carol@example.local");
				WaitFor(() => ActivityLog().Contains("Processed message from promo@deals.example to cking: watches " + tag));
			}
			finally { SetThreshold(50); }
			// An unblock command for the same text, which the activity log records as UnBlocked.
			Deliver("promo@deals.example", "watches " + tag, "Cheap watches.", "ann@example.local/" + Sem + "/" + EngineTests.Community + "/unblock");
			WaitFor(() => ActivityLog().Contains("\tUnBlocked\tOK\tUser alee unblocked message: watches " + tag));
			// Each of the two user counts rises by exactly one.
			WaitFor(() => Count(ann, EngineTests.Community, "UserBlocked") == userBlocked + 1 && Count(ann, EngineTests.Community, "UserUnBlocked") == userUnBlocked + 1);
		}

		// Job 5
		[Fact]
		public void TheLicenceServerRefusesAndNoKeyIsKept()
		{
			// The refusal comes back as a message, not an exception, and no key is stored.
			Assert.Equal("Product key ABCDPABCDPABCDPABCDPABCDP was refused: this licence server grants no keys.", admin.AddProductKey("ABCDPABCDPABCDPABCDPABCDP"));
			Assert.Equal(0, admin.GetProductKeys().ProductKey.Rows.Count);
		}

		// Job 6: a message for a mailbox the directory does not know is published as an error.
		[Fact]
		public void PublishedErrorsReachTheReportServiceAndTheLogFile()
		{
			string item = Deliver("someone@elsewhere.example", "lost " + tag, "Hi.", "nobody-" + tag + "@example.local");
			// The stored item's URL is rebuilt from its path below run/store.
			string url = "file://./backofficestorage/" + item.Substring(Path.Combine(Run, "store").Length + 1);
			// In the XML report the quote before the URL appears escaped as &quot;.
			WaitFor(() => ReadAll(Path.Combine(Run, "errorreports"), "*.xml").Contains("Unable to map &quot;" + url));
			WaitFor(() => ReadAll(Path.Combine(Run, "logs"), "errors.log").Contains("Unable to map &quot;" + url));
		}
	}
}
