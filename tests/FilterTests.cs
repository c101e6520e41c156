/*
 * Tests the sender filter and the community filter directly, with an in-memory message that counts
 * how often its raw text is read. Each test changes shared settings through the filter's DataSet
 * API and restores them in a finally block, because the settings persist in the registry for later
 * tests and new filter instances. The checks cover how global and user lists rank against each
 * other, the parsing of the toolbar's configuration message, the threshold and the processed and
 * blocked counters.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using Microsoft.Win32;
using PellaLor.Enterprise.Filter;
using PellaLor.Enterprise.Interface;
using Xunit;

namespace PellaLor.Tests
{
	public class FilterTests
	{
		// A message as the mail server module hands it to the filters.
		class Mail : IMailMessage
		{
			public Mail(string sender, string body) { SenderEmail = sender; BodyPlainText = body; }
			public int Reads;
			public string SenderEmail { get; }
			public string BodyPlainText { get; }
			/// <summary>
			/// Counts each read of the raw message, so a test can tell whether a filter looked at
			/// the content.
			/// </summary>
			public string OrginalMessage { get { Reads++; return "Subject: x\r\n\r\nx"; } }
			public string[] Headers => new string[0];
			public string MessageBody => BodyPlainText;
			public string[] ToEmail => new string[0];
			public string[] BccEmail => new string[0];
			public string[] CcEmail => new string[0];
			public string[] Attachments => new string[0];
			public void SetHeader(string headerName, string headerValue) { }
			public bool IsSpecifiedOriginalMessage => true;
			public IUser Owner => null;
			public string[] ClientMessages => new string[0];
			public string Subject => "x";
			public string BlockedByFilterGUID { get; set; }
			public void Dispose() { }
		}

		static void SetLists(SenderFilter filter, params string[] lists)
		{
			// The row's values are the four global lists in column order: whitelist emails,
			// whitelist domains, blacklist emails, blacklist domains.
			DataSet settings = filter.GetFilterSettings();
			settings.Tables[0].Rows[0].ItemArray = lists;
			filter.SetFilterSettings(settings);
		}

		[Fact]
		public void SenderFilterWeighsGlobalAndUserLists()
		{
			SenderFilter filter = new SenderFilter();
			// GWLE, GWLD, GBLE, GBLD as the admin page sets them.
			SetLists(filter, "", "good.example", "spammer@any.example", "spam.example");
			try
			{
				// A new instance reads back the same values, so settings persist beyond the filter
				// object.
				Assert.Equal(new object[] { "", "good.example", "spammer@any.example", "spam.example" }, new SenderFilter().GetFilterSettings().Tables[0].Rows[0].ItemArray);
				// The domain list is stored under the filter's GUID key as an array of entries.
				Assert.Equal(new[] { "good.example" }, Registry.LocalMachine.OpenSubKey(@"Software\PellaLor\Enterprise\Modules\SF\{6A87ADB0-C5AD-48cf-963D-C14F71732C5F}").GetValue("GWLD"));

				// The user's toolbar sends its own lists in an UPDATECFG message.
				StringDictionary properties = new StringDictionary();
				IMailMessage update = new Mail("me@corp.example", "<UWLE:,friend@spam.example||UWLD:||UBLE:bad@good.example||UBLD:pest.example||>\r\n");
				bool save;
				filter.ProcessClientMessages("UPDATECFG", ref update, ref properties, out save);
				// save comes back true, so the caller should store the updated properties.
				Assert.True(save);
				Assert.Equal(new[] { "friend@spam.example", "", "bad@good.example", "pest.example" }, new[] { "UWLE", "UWLD", "UBLE", "UBLD" }.Select(n => properties[n]));

				DataRow before = filter.GetFilterStatistics().Tables[0].Rows[0];
				string[] senders = { "other@spam.example", "friend@spam.example", "ok@good.example", "bad@good.example", "x@pest.example", "x@elsewhere.example", "" };
				// Traced: a blacklisted domain blocks; a user whitelist email beats a global
				// blacklist domain; a global whitelist domain ignores; a user blacklist email
				// beats a global whitelist domain; a user blacklist domain blocks; an unlisted
				// sender gives no verdict; an empty sender blocks.
				Assert.Equal(new[] { FILTER_MESSAGE_RESPONSE.adBlock, FILTER_MESSAGE_RESPONSE.adIgnore, FILTER_MESSAGE_RESPONSE.adIgnore, FILTER_MESSAGE_RESPONSE.adBlock,
					FILTER_MESSAGE_RESPONSE.adBlock, FILTER_MESSAGE_RESPONSE.adUnspecified, FILTER_MESSAGE_RESPONSE.adBlock },
					senders.Select(s => { IMailMessage m = new Mail(s, ""); return filter.FilterMessage(ref m, ref properties); }).ToArray());
				// Each message counts as processed, each blocked one as blocked too.
				DataRow after = filter.GetFilterStatistics().Tables[0].Rows[0];
				// Counters are read as deltas, since earlier runs leave them nonzero: 7 messages
				// processed, 4 blocked (the 1st, 4th, 5th and 7th senders).
				Assert.Equal(new[] { 7L, 4L }, new[] { (long)after[0] - (long)before[0], (long)after[1] - (long)before[1] });
			}
			finally
			{
				// Empties all four global lists so other tests start without them.
				SetLists(filter, "", "", "", "");
			}
		}

		[Fact]
		public void CommunityFilterThresholdAndStatistics()
		{
			CommunityFilter filter = new CommunityFilter();
			DataSet settings = filter.GetFilterSettings();
			settings.Tables[0].Rows[0]["FilterTreshold"] = 0;
			filter.SetFilterSettings(settings);
			try
			{
				Assert.Equal(0, new CommunityFilter().GetFilterSettings().Tables[0].Rows[0]["FilterTreshold"]);
				// A threshold of 0 turns the filter off: the message is not even read.
				Mail mail = new Mail("a@b.example", "");
				IMailMessage message = mail;
				StringDictionary properties = new StringDictionary();
				Assert.Equal(FILTER_MESSAGE_RESPONSE.adUnspecified, filter.FilterMessage(ref message, ref properties));
				// Zero reads proves the filter returned before touching the raw message.
				Assert.Equal(0, mail.Reads);
			}
			finally
			{
				// Restored to 50, which the scoring steps below rely on.
				settings.Tables[0].Rows[0]["FilterTreshold"] = 50;
				filter.SetFilterSettings(settings);
			}

			RegistryKey counters = Registry.LocalMachine.CreateSubKey(@"Software\PellaLor\Enterprise\Modules\SF\{4E3E5411-9A5D-4280-84DA-4A6A0CD3BA92}");
			counters.SetValue("Processed", 7L);
			counters.SetValue("Blocked", 3L);
			// The user counters are written as 32-bit values but come back as longs below, so the
			// filter widens them.
			counters.SetValue("User blocked", 2);
			counters.SetValue("User unblocked", 1);
			Assert.Equal(new object[] { 7L, 3L, 2L, 1L }, filter.GetFilterStatistics().Tables[0].Rows[0].ItemArray);

			// Each message scored counts as processed; one scored at the threshold also as blocked.
			IMailMessage scored = new Mail("a@b.example", "");
			StringDictionary none = new StringDictionary();
			// Counted as processed but not blocked: the message has not been voted on yet.
			Assert.Equal(FILTER_MESSAGE_RESPONSE.adUnspecified, filter.FilterMessage(ref scored, ref none));
			PellaLor.Stubs.CommunityRating rating = new PellaLor.Stubs.CommunityRating();
			// The vote is keyed on the message text, so the next scoring of the same message
			// reaches the threshold.
			rating.Vote(scored.OrginalMessage, 100);
			try { Assert.Equal(FILTER_MESSAGE_RESPONSE.adBlock, filter.FilterMessage(ref scored, ref none)); }
			finally { rating.Vote(scored.OrginalMessage, -100); }
			// Two messages scored and one blocked since the counters were set: 7+2 processed, 3+1
			// blocked, user counters unchanged.
			Assert.Equal(new object[] { 9L, 4L, 2L, 1L }, filter.GetFilterStatistics().Tables[0].Rows[0].ItemArray);
		}
	}
}
