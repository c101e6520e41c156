/*
 * Tests the admin interface and two admin pages against a live engine in the same process.
 * AdminService writes the registry and Configuration values first, then starts the Engine with
 * AdminTestMailServer as its mail-server module. It then serves an AdminInterface on a loopback
 * TCP channel and keeps the proxy that tests call. One AdminService is shared by every test in
 * AdminTests, so settings one test saves stay in place for the others. Page tests build a bare
 * HttpContext in session "s1" and pass data to the pages through HttpRuntime.Cache.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using Microsoft.Win32;
using PellaLor.Enterprise;
using PellaLor.Enterprise.Administration;
using PellaLor.Enterprise.Administration.Controls;
using PellaLor.Enterprise.Administration.Pages;
using PellaLor.Enterprise.Data;
using PellaLor.Enterprise.Interface;
using Xunit;

namespace PellaLor.Tests
{
	/// <summary>
	/// The service side of the admin site in this process: a real Engine (directory stand-in,
	/// both filters) with an AdminInterface marshalled on a TCP channel, and the proxy a page
	/// gets, so every call and DataSet crosses remoting as it does between site and service.
	/// </summary>
	public class AdminService : IDisposable
	{
		/// <summary>
		/// Filter GUIDs in the order FilterOrder gives them; the tests expect the Filter and
		/// Filters tables to list them in this same order.
		/// </summary>
		public const string Community = "4e3e5411-9a5d-4280-84da-4a6a0cd3ba92";
		public const string Sender = "6a87adb0-c5ad-48cf-963d-c14f71732c5f";
		public readonly Engine Engine = new Engine();
		public readonly AdminInterface Admin;
		readonly TcpChannel channel;

		public AdminService()
		{
			// These are the values the installation-details test reads back: Company and EMail in
			// the Registration row, Identity as a Guid, and Partner\Consultant. No other
			// Registration value is written, and that test expects "Registry error" in the middle
			// column.
			RegistryKey install = Registry.LocalMachine.CreateSubKey(@"Software\PellaLor\Installation");
			install.SetValue("Identity", "8c1f0f52-6b0e-4a47-9d59-1f0d3e8e2a11");
			install.SetValue("Company", "Example Ltd");
			install.SetValue("EMail", "admin@example.local");
			install.CreateSubKey("Partner").SetValue("Consultant", "Mail Partners");
			// Not the default Logs\ActivityLogs, a folder of that name in tests/ without MONO_IOMAP.
			Configuration.GetSection("ActivityLog").SetString("LogfilePath", Path.Combine(Path.GetTempPath(), "pellalor-admin-tests"));
			using (Configuration.Section modules = Configuration.GetSection("Modules"))
			{
				modules.SetString("MailServer", typeof(AdminTestMailServer).FullName);
				modules.SetString("UserDirectory", "PellaLor.Enterprise.UserDirectory.ActiveDirectory");
			}
			// Set before Engine.Start, which is called next.
			Configuration.FilterOrder = new[] { Community, Sender };
			Engine.Start();

			// Port 0 lets the system pick a free port, so the real URI is read back from
			// ChannelData once the channel is registered.
			Hashtable properties = new Hashtable();
			properties["name"] = "AdminTests";
			properties["port"] = 0;
			properties["bindTo"] = "127.0.0.1";
			channel = new TcpChannel(properties, null, null);
			ChannelServices.RegisterChannel(channel, false);
			// The engine is attached through IWebAdmin before Marshal, so every call on the proxy
			// works on this process's Engine.
			AdminInterface served = new AdminInterface();
			((IWebAdmin)served).PellaLorEngine = Engine;
			RemotingServices.Marshal(served, "AdminTestsInterface");
			string url = ((ChannelDataStore)channel.ChannelData).ChannelUris[0] + "/AdminTestsInterface";
			// Activator.GetObject gives a remoting proxy. DataSets the tests get are copies, and
			// edits reach the service only through a Set call.
			Admin = (AdminInterface)Activator.GetObject(typeof(AdminInterface), url);
		}

		/// <summary>
		/// Registry keys and Configuration values written in the constructor are not removed here.
		/// </summary>
		public void Dispose()
		{
			ChannelServices.UnregisterChannel(channel);
			Engine.Stop();
		}
	}

	/// <summary>
	/// The mail-server module of the test engine: users' filter properties kept in
	/// UserSettings.dat by Configuration; no store, no mail.
	/// </summary>
	public class AdminTestMailServer : IMailServerModule
	{
		/// <summary>
		/// The engine passed in is ignored.
		/// </summary>
		public IEngine PellaLorEngine { set { } }
		public void UpdateUserState(IUser user) { }
		/// <summary>
		/// Filter properties are kept by Configuration under the user's UniqueID and the filter
		/// name; the user-settings test writes them here and reads them back through the admin
		/// interface.
		/// </summary>
		public StringDictionary GetFilterProperties(string filterName, IUser user) { return Configuration.GetUserProperties(user.UniqueID, filterName); }
		public void SetFilterProperties(string filterName, IUser user, StringDictionary properties) { Configuration.SetUserProperties(user.UniqueID, filterName, ref properties); }
		/// <summary>
		/// Nothing is done on block, so a block shows only in ProcessMessage's result and in the
		/// message's BlockedByFilterGUID.
		/// </summary>
		public void BlockMessage(ref IMailMessage message) { }
		public string ModuleShortName { get { return "AdminTests"; } }
		public string ModuleDescription { get { return "Test mail server"; } }
		public string ModuleFullName { get { return "Admin tests mail server"; } }
		public Guid ModuleGUID { get { return new Guid("0b5e8f3c-3f7e-4d43-9d0c-6a3b1b0c2d11"); } }
	}

	/// <summary>A message to a user from a sender.</summary>
	class AdminTestMessage : IMailMessage
	{
		/// <summary>
		/// Only sender and owner vary. BlockedByFilterGUID is settable so the engine can record
		/// which filter blocked the message.
		/// </summary>
		public AdminTestMessage(string sender, IUser owner) { SenderEmail = sender; Owner = owner; }
		public string SenderEmail { get; private set; }
		public IUser Owner { get; private set; }
		public string BlockedByFilterGUID { get; set; }
		public string[] Headers { get { return new string[0]; } }
		public string MessageBody { get { return ""; } }
		public string[] ToEmail { get { return new string[0]; } }
		public string[] BccEmail { get { return new string[0]; } }
		public string[] CcEmail { get { return new string[0]; } }
		public string OrginalMessage { get { return "From: " + SenderEmail + "\r\n\r\nhello"; } }
		public string[] Attachments { get { return new string[0]; } }
		public void SetHeader(string headerName, string headerValue) { }
		public bool IsSpecifiedOriginalMessage { get { return true; } }
		public string[] ClientMessages { get { return new string[0]; } }
		public string Subject { get { return "hello"; } }
		public string BodyPlainText { get { return "hello"; } }
		public void Dispose() { }
	}

	// Needs the directory stand-in: bash stubs/ldap/start.sh
	public class AdminTests : IClassFixture<AdminService>
	{
		readonly AdminService service;
		readonly AdminInterface admin;

		/// <summary>
		/// xunit gives every test in this class the same AdminService instance.
		/// </summary>
		public AdminTests(AdminService service)
		{
			this.service = service;
			admin = service.Admin;
		}

		/// <summary>
		/// Indexing [0] throws if the directory has no user "alee".
		/// </summary>
		UserList.UserRow Ann(UserList list)
		{
			return list.User.Select("Username = 'alee'")[0];
		}

		[Fact]
		public void InstallationDetailsHoldTheRegistryTablesAndTheEnginesFilters()
		{
			DataSet ds = admin.GetInstallationDetails();
			// Compared in column order of the Registration table.
			Assert.Equal(new object[] { "Example Ltd", "Registry error", "admin@example.local" }, ds.Tables["Registration"].Rows[0].ItemArray);
			Assert.Equal(new Guid("8c1f0f52-6b0e-4a47-9d59-1f0d3e8e2a11"), ds.Tables["Installation"].Rows[0]["Identity"]);
			Assert.Equal("Mail Partners", ds.Tables["Consultant"].Rows[0]["Consultant"]);
			DataTable filters = ds.Tables["Filter"];
			Assert.Equal(new[] { AdminService.Community, AdminService.Sender }, filters.Rows.Cast<DataRow>().Select(r => (string)r["FilterGUID"]));
			Assert.Equal("PellaLor.Enterprise.Filter.SenderFilterAdmin,MilaVo", filters.Rows[1]["FilterAdminTypeName"]);
			// The admin type's file path must exist on disk.
			Assert.True(File.Exists((string)filters.Rows[1]["FilterFilename"]));
		}

		[Fact]
		public void SavedFilterSettingsDecideTheEnginesNextMessage()
		{
			DataSet community = admin.GetFilterSettings(AdminService.Community);
			// Saved and read back through a fresh proxy call, so the 0 comes from the service and
			// not from this local copy.
			community.Tables[0].Rows[0]["FilterTreshold"] = 0;
			admin.SetFilterSettings(AdminService.Community, community);
			Assert.Equal(0, admin.GetFilterSettings(AdminService.Community).Tables[0].Rows[0]["FilterTreshold"]);

			IUser ann = service.Engine.UserDirectory.GetUserFromUniqueID(Ann(admin.GetUserList()).UID);
			IMailMessage message = new AdminTestMessage("offer@spam.example", ann);
			DataSet sender = admin.GetFilterSettings(AdminService.Sender);
			// With GBLE empty the sender's message gets adUnspecified. Setting GBLE to that same
			// address then turns the result into adBlock, so the GBLE change alone decides the
			// second outcome.
			sender.Tables[0].Rows[0]["GBLE"] = "";
			admin.SetFilterSettings(AdminService.Sender, sender);
			Assert.Equal(FILTER_MESSAGE_RESPONSE.adUnspecified, service.Engine.ProcessMessage(message));

			sender.Tables[0].Rows[0]["GBLE"] = "offer@spam.example";
			admin.SetFilterSettings(AdminService.Sender, sender);
			Assert.Equal(FILTER_MESSAGE_RESPONSE.adBlock, service.Engine.ProcessMessage(message));
			Assert.Equal(AdminService.Sender, message.BlockedByFilterGUID);
		}

		[Fact]
		public void PostProcessingAndDefaultMailboxStateAreSavedInTheService()
		{
			admin.SetPostProcessing(POSTPROCESSING_TYPE.adMoveToSPAMfolder | POSTPROCESSING_TYPE.adMarkAsRead);
			Assert.Equal(POSTPROCESSING_TYPE.adMoveToSPAMfolder | POSTPROCESSING_TYPE.adMarkAsRead, admin.GetPostProcessing());
			Assert.Equal(1028, Registry.LocalMachine.OpenSubKey(@"Software\PellaLor\Enterprise\Settings").GetValue("postprocessing"));
			admin.SetPostProcessing(POSTPROCESSING_TYPE.adDelete);
			Assert.Equal(POSTPROCESSING_TYPE.adDelete, Configuration.PostProcessing);

			admin.SetDefaultMailboxEnabled(false);
			Assert.False(admin.GetDefaultMailboxEnabled());
			admin.SetDefaultMailboxEnabled(true);
			Assert.True(Configuration.DefaultMailboxFilteringEnabled);
		}

		[Fact]
		public void UntickingAMailboxAndSavingTurnsItsFilteringOff()
		{
			// The loop goes false then true, so Ann is left enabled for the other tests.
			UserList list = admin.GetUserList();
			// As the mailboxes page sends it: only the edited rows, as plain values.
			foreach (bool on in new[] { false, true })
			{
				// At the start of each pass the list is fresh from GetUserList, so no row is
				// marked modified.
				Assert.Empty(list.User.Select("", "", DataViewRowState.ModifiedCurrent));
				Ann(list).FilterEnabled = on;
				// Clone copies the schema only. Rows added from ItemArray start as Added, and
				// AcceptChanges makes them Unchanged, so the service receives plain values without
				// row states.
				UserList changes = list.Clone() as UserList;
				foreach (UserList.UserRow row in list.User.Select("", "", DataViewRowState.ModifiedCurrent))
					changes.User.Rows.Add(row.ItemArray);
				changes.AcceptChanges();
				admin.SetUserList(changes);
				list = admin.GetUserList();
				Assert.Equal(on, Ann(list).FilterEnabled);
				// The new value must show both in the returned list and in the engine's own user
				// object.
				Assert.Equal(on, service.Engine.UserDirectory.GetUserFromUniqueID(Ann(list).UID).FilterEnabled);
			}
		}

		[Fact]
		public void UserSettingsListEachFiltersPropertiesOfTheUser()
		{
			string uid = Ann(admin.GetUserList()).UID;
			StringDictionary properties = new StringDictionary();
			properties["UBLE"] = "x@junk.example";
			// Written straight through the engine's mail-server module, not through the admin
			// interface.
			service.Engine.MailServer.SetFilterProperties(AdminService.Sender, service.Engine.UserDirectory.GetUserFromUniqueID(uid), properties);

			DataSet ds = admin.GetUserSettings(uid);
			Assert.Equal(new[] { AdminService.Community, AdminService.Sender }, ds.Tables["Filters"].Rows.Cast<DataRow>().Select(r => (string)r["FilterGUID"]));
			// StringDictionary keeps its keys in lower case, so "UBLE" is listed under the name
			// "uble".
			Assert.Equal("x@junk.example", ds.Tables[AdminService.Sender].Select("Name = 'uble'")[0]["Value"]);
		}

		[Fact]
		public void StatisticsNameTheUserAndCountWhatWasCollected()
		{
			string uid = Ann(admin.GetUserList()).UID;
			// Sums the sender filter's Processed counts over the last 30 days.
			Func<long> processed = () => admin.GetUserPeriodStatistics(uid, DateTime.Today.AddDays(-30), DateTime.Today)
				.StatisticsData.Select("FilterGUID = '" + AdminService.Sender + "'").Sum(r => (long)r["Processed"]);
			long before = processed();
			Statistics.Collect.UpdateProcessed(uid, "a@b.example", AdminService.Sender);
			// The new count may not show at once, so this polls up to 50 times at 100 ms, about 5
			// s, before asserting exactly one more.
			for (int i = 0; i < 50 && processed() == before; i++) Thread.Sleep(100);
			Assert.Equal(before + 1, processed());

			PeriodicalStatistics user = admin.GetUserPeriodStatistics(uid, DateTime.Today.AddDays(-30), DateTime.Today);
			// The PeriodStatistics row holds the uid, user name, full name and e-mail address.
			Assert.Equal(new object[] { uid, "alee", "Ann Lee", "ann@example.local" }, user.PeriodStatistics.Rows[0].ItemArray);
			// The top list's UserName column holds the uid, not the login name.
			DataRow top = admin.GetTopLists().TopStatistics.Select("TopStatisticsName = 'Processed' AND UserName = '" + uid + "'")[0];
			Assert.Equal("Ann Lee", top["FullName"]);
			PeriodicalStatistics today = admin.GetGlobalPeriodStatistics(DateTime.Today, DateTime.Today.AddDays(1));
			// Global statistics are stamped by the hour, so today's set must hold a row for the
			// current hour.
			Assert.Contains(today.StatisticsData.Rows.Cast<DataRow>(), r => (DateTime)r["TimeStamp"] == DateTime.Today.AddHours(DateTime.Now.Hour));
			// An unknown user gives an empty table, not an exception.
			Assert.Empty(admin.GetUserPeriodStatistics("no-such-user", DateTime.Today.AddDays(-30), DateTime.Today).PeriodStatistics.Rows);
		}

		/// <summary>Runs a page for a request to url in session s1 and returns what it sent.</summary>
		static byte[] Run(Func<Page> create, string url)
		{
			// Cleared before the page is built and again after the run, so no context from an
			// earlier run is seen.
			HttpContext.Current = null;
			Page page = create();
			// The query string is passed without its "?".
			HttpContext context = new HttpContext(new HttpRequest("", url, new Uri(url).Query.TrimStart('?')), new HttpResponse(new StringWriter()));
			// The session ID "s1" is the suffix the search test uses for its cache key.
			SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("s1", new SessionStateItemCollection(),
				null, 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
			MemoryStream sent = new MemoryStream();
			// The filter captures the bytes sent. Flush pushes buffered output through it before
			// the stream is read.
			context.Response.Filter = sent;
			page.ProcessRequest(context);
			context.Response.Flush();
			HttpContext.Current = null;
			return sent.ToArray();
		}

		[Fact]
		public void GraphPageDrawsTheCachedStatisticsAsPng()
		{
			PeriodicalStatistics ps = new PeriodicalStatistics();
			// One GLOBAL row owns every data row below.
			PeriodicalStatistics.PeriodStatisticsRow global = ps.PeriodStatistics.AddPeriodStatisticsRow("GLOBAL", "GLOBAL", "GLOBAL", "");
			// Both filters saw the same 10 messages on day -3 (one blocked 4, one ignored 2), one
			// filter saw 15 on day -1.
			ps.StatisticsData.AddStatisticsDataRow(DateTime.Today.AddDays(-3), AdminService.Community, 10, 0, 0, 0, 0, global);
			ps.StatisticsData.AddStatisticsDataRow(DateTime.Today.AddDays(-3), AdminService.Sender, 10, 4, 2, 0, 0, global);
			ps.StatisticsData.AddStatisticsDataRow(DateTime.Today.AddDays(-1), AdminService.Sender, 15, 5, 3, 0, 0, global);
			// The page finds the statistics through its id parameter. pStart and pEnd are FILETIME
			// UTC values for day -7 and day +1, an 8-day period.
			HttpRuntime.Cache["graph-test"] = ps;
			byte[] png = Run(() => new Graphs(), "http://localhost/g.aspx?id=graph-test&pStart=" + DateTime.Today.AddDays(-7).ToFileTimeUtc() + "&pEnd=" + DateTime.Today.AddDays(1).ToFileTimeUtc());

			using (Bitmap image = new Bitmap(new MemoryStream(png)))
			{
				Assert.Equal(System.Drawing.Imaging.ImageFormat.Png.Guid, image.RawFormat.Guid);
				int[] count = new int[3];
				Point top = new Point(0, image.Height);
				for (int x = 0; x < image.Width; x++)
					for (int y = 0; y < image.Height; y++)
					{
						int c = image.GetPixel(x, y).ToArgb();
						// top keeps the leftmost of the highest green pixels, ignoring rows at y
						// 230 and below. It must fall at 50 + 530*6/8 = 447 (integer division),
						// give or take 4, so in 443–451.
						if (c == Color.Green.ToArgb()) { count[0]++; if (y < top.Y && y < 230) top = new Point(x, y); }
						if (c == Color.Red.ToArgb()) count[1]++;
						if (c == Color.Blue.ToArgb()) count[2]++;
					}
				// Each of green, red and blue must cover more than 100 pixels.
				Assert.All(count, n => Assert.True(n > 100));
				// Processed peaks on day -1 (15), 6/8 along the period, not on day -3: the filters'
				// counts of one time stamp are not added up.
				Assert.InRange(top.X, 50 + 530 * 6 / 8 - 4, 50 + 530 * 6 / 8 + 4);
			}
		}

		/// <summary>
		/// A page that runs one search in OnLoad and renders nothing, keeping the results passed to
		/// SearchComplete.
		/// </summary>
		class SearchPage : Page
		{
			public string Field, Word;
			public SearchType Type;
			public DataTable Results;

			public SearchPage() { EnableEventValidation = false; }

			class TestSearcher : Searcher
			{
				/// <summary>
				/// Fills the searcher's field, method and word controls, then raises the search
				/// button's postback event directly, as a click would.
				/// </summary>
				public void Search(string field, SearchType type, string word)
				{
					ddlFields.Items.Add(field);
					ddlMethod.Items.Add(type.ToString());
					txtWord.Text = word;
					((IPostBackEventHandler)btnSearch).RaisePostBackEvent("");
				}
			}

			protected override void OnLoad(EventArgs e)
			{
				TestSearcher searcher = new TestSearcher();
				// The searcher is added to the page's control tree before it searches.
				Controls.Add(searcher);
				searcher.SearchComplete += (sender, count, results) => Results = results;
				searcher.Search(Field, Type, Word);
			}

			protected override void Render(HtmlTextWriter writer) { }
		}

		[Fact]
		public void SearcherMatchesTheFieldByTheChosenMethod()
		{
			UserList list = new UserList();
			foreach (string name in new[] { "Ann Lee", "Lee Ann", "Annabel", "50% Ann" })
				list.User.AddUserRow(name, name.ToLower(), name, true, false);
			// The key ends in the session ID "s1" that Run gives every request.
			HttpRuntime.Cache["MAILBOXES_UL" + "s1"] = list;
			Func<SearchType, string, string> search = (type, word) =>
			{
				SearchPage page = null;
				Run(() => page = new SearchPage { Field = "Fullname", Type = type, Word = word }, "http://localhost/mailboxessearch.aspx");
				return string.Join("|", page.Results.Rows.Cast<DataRow>().Select(r => (string)r["Fullname"]).OrderBy(n => n));
			};
			try
			{
				// Equals ignores case, so "ann lee" matches "Ann Lee" but "Ann" matches nothing.
				Assert.Equal("Ann Lee", search(SearchType.Equals, "ann lee"));
				Assert.Equal("Ann Lee|Annabel", search(SearchType.StartsWith, "Ann"));
				Assert.Equal("50% Ann|Lee Ann", search(SearchType.EndsWith, "Ann"));
				Assert.Equal("50% Ann|Ann Lee|Annabel|Lee Ann", search(SearchType.Contains, "ann"));
				// "%" is matched literally, not as a wildcard: only "50% Ann" contains "0%".
				Assert.Equal("50% Ann", search(SearchType.Contains, "0%"));
				Assert.Equal("", search(SearchType.Equals, "Ann"));
			}
			finally
			{
				// Removed even when an assertion fails, so the cached list does not outlive this
				// test.
				HttpRuntime.Cache.Remove("MAILBOXES_UL" + "s1");
			}
		}
	}
}
