/*
 * Drives the running admin site over HTTP the way a browser would. Send and Get issue requests
 * with one cookie container per test object, so a second WebTests instance acts as a second
 * administrator with its own session. PostBack replays the page's hidden fields (such as view
 * state) along with chosen control values, which lets tests press buttons and fill fields. The
 * tests check page content, per-session state and the statistics image.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace PellaLor.Tests
{
	/// <summary>
	/// Requests the admin site over HTTP. It must be running with the service behind it
	/// (root start.sh, or PELLALOR_SITE naming another address).
	/// </summary>
	public class WebTests
	{
		/// <summary>
		/// The default address is used when PELLALOR_SITE is unset.
		/// </summary>
		static readonly string Site = Environment.GetEnvironmentVariable("PELLALOR_SITE") ?? "http://127.0.0.1:8080/";

		// Each instance is one browser with its own session; a test may open a second one.
		readonly CookieContainer cookies = new CookieContainer();

		HttpWebResponse Send(string path, string form)
		{
			HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Site + path);
			// A two-minute timeout, in milliseconds.
			r.Timeout = 120000;
			// Every request from one instance shares this container, so the session cookie carries
			// over between calls.
			r.CookieContainer = cookies;
			if (form != null)
			{
				byte[] body = Encoding.UTF8.GetBytes(form);
				r.Method = "POST";
				r.ContentType = "application/x-www-form-urlencoded";
				using (Stream s = r.GetRequestStream()) s.Write(body, 0, body.Length);
			}
			// HttpWebRequest throws a WebException on error statuses, so those fail here before
			// Get's status check.
			return (HttpWebResponse)r.GetResponse();
		}

		string Get(string path, string form = null)
		{
			using (HttpWebResponse w = Send(path, form))
			using (StreamReader sr = new StreamReader(w.GetResponseStream()))
			{
				// Checks for 200 exactly, after any redirects have been followed.
				Assert.Equal(HttpStatusCode.OK, w.StatusCode);
				return sr.ReadToEnd();
			}
		}

		/// <summary>Posts the page's hidden fields back with the given name=value pairs.</summary>
		string PostBack(string path, string page, params string[] pairs)
		{
			StringBuilder f = new StringBuilder();
			// Matches only hidden inputs whose type comes before name, with value later in the
			// tag. The value is HTML-decoded from the page, then URL-escaped for the form.
			foreach (Match m in Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]*)\"[^>]*value=\"([^\"]*)\""))
				f.Append(m.Groups[1].Value).Append('=').Append(Uri.EscapeDataString(WebUtility.HtmlDecode(m.Groups[2].Value))).Append('&');
			// pairs alternate name and value; the caller must pass an even count.
			for (int i = 0; i < pairs.Length; i += 2)
				f.Append(Uri.EscapeDataString(pairs[i])).Append('=').Append(Uri.EscapeDataString(pairs[i + 1])).Append('&');
			return Get(path, f.ToString());
		}

		static string Name(string page, string pattern)
		{
			Match m = Regex.Match(page, pattern);
			// The pattern is the failure message, so a page change that breaks a lookup shows
			// which one failed.
			Assert.True(m.Success, pattern);
			return m.Groups[1].Value;
		}

		[Fact]
		public void HomePageShowsRegistrationDetails()
		{
			string page = Get("default.aspx");
			// The label must hold a real value, not empty and not the page's "Registry error"
			// text.
			string company = Name(page, "id=\"lblRegCompany\">([^<]*)<");
			Assert.NotEqual("", company);
			Assert.NotEqual("Registry error", company);
			// The registration ID must be 36 characters of lowercase hex and dashes.
			Assert.Matches("id=\"lblRegId\">[0-9a-f-]{36}<", page);
		}

		[Fact]
		public void FiltersGridListsBothFilters()
		{
			// Lowercased first, since the GUIDs may appear in either case.
			string page = Get("filters.aspx").ToLowerInvariant();
			Assert.Contains("4e3e5411-9a5d-4280-84da-4a6a0cd3ba92", page);
			Assert.Contains("6a87adb0-c5ad-48cf-963d-c14f71732c5f", page);
		}

		[Fact]
		public void UserSearchWithoutMatchSaysNoUserFound()
		{
			string page = Get("filtersusersettings.aspx");
			string result = PostBack("filtersusersettings.aspx", page,
				Name(page, "<select name=\"([^\"]+)\">\\s*<option value=\"Equals\""), "Equals",
				Name(page, "maxlength=\"30\" name=\"([^\"]+)\""), "no-such-user",
				Name(page, "<input type=\"submit\" name=\"([^\"]+)\" value=\"Search\""), "Search");
			Assert.Contains("No user found", result);
		}

		[Fact]
		public void SenderFilterEditorRemovesTheSelectedEntry()
		{
			const string editor = "filters.aspx?GUID=6a87adb0-c5ad-48cf-963d-c14f71732c5f";
			string page = Get(editor);
			// Captures the Wd select up to its closing tag; Singleline lets the dot run across
			// lines.
			string list = "<select name=\"Wd\"[^>]*>(?:(?!</select>).)*";
			// The whitelist domains' text box, Add and Remove selected buttons are unnamed controls 5 to 7.
			page = PostBack(editor, page, "ctl05", "remove.example", "ctl06", "Add");
			// The added domain must appear as an option in the list.
			Assert.Contains("<option value=\"remove.example\">", Regex.Match(page, list, RegexOptions.Singleline).Value);
			// Posting Wd with the value selects that option before Remove is pressed.
			page = PostBack(editor, page, "Wd", "remove.example", "ctl07", "Remove selected");
			Assert.DoesNotContain("remove.example", Regex.Match(page, list, RegexOptions.Singleline).Value);
		}

		[Fact]
		public void MailboxesListShowsFilterCheckboxes()
		{
			Assert.Contains("name=\"chkFilter\"", Get("mailboxes.aspx"));
		}

		[Fact]
		public void MailboxesSaveSendsOnlyThisAdministratorsChanges()
		{
			// Carol King's UID. This session turns her filter off; b, which opened the list before,
			// then saves it untouched, which must not turn it on again.
			const string carol = "677569642d6361722d30303030303033";
			WebTests b = new WebTests();
			// Both sessions load the list before either one saves, so b's copy still shows her
			// ticked.
			string mine = Get("mailboxes.aspx"), theirs = b.Get("mailboxes.aspx");
			Assert.Contains("value=\"" + carol + "\" checked", mine);
			// Posts every ticked box except hers, which unticks her.
			PostBack("mailboxes.aspx", mine, Ticked(mine, carol));
			// b saves its old copy unchanged; only changes made in that session may be applied.
			b.PostBack("mailboxes.aspx", theirs, Ticked(theirs, null));
			bool kept = !Get("mailboxes.aspx").Contains("value=\"" + carol + "\" checked");
			b.PostBack("mailboxes.aspx", theirs, Ticked(theirs, null));
			Assert.True(kept);
		}

		/// <summary>The page's ticked mailboxes but one, and Save.</summary>
		static string[] Ticked(string page, string untick)
		{
			// Each ticked UID becomes a chkFilter=UID pair, as a browser sends repeated
			// checkboxes, then btnSave=Save is added.
			return Regex.Matches(page, "name=\"chkFilter\" value=\"([^\"]*)\" checked").Cast<Match>()
				.Select(m => m.Groups[1].Value).Where(u => u != untick)
				.SelectMany(u => new[] { "chkFilter", u }).Concat(new[] { "btnSave", "Save" }).ToArray();
		}

		[Fact]
		public void MailboxSearchResultsStayWithTheirAdministrator()
		{
			// The searcher's field, method, word and Search are unnamed controls 0 to 3, the
			// sorter's Update and page size controls 4 and 6 (-1: all rows).
			string page = Get("mailboxessearch.aspx");
			// This session searches for one user.
			page = PostBack("mailboxessearch.aspx", page, "ctl00", "Username", "ctl01", "Equals", "ctl02", "alee", "ctl03", "Search");
			WebTests b = new WebTests();
			// A second session searches for another user in the meantime.
			b.PostBack("mailboxessearch.aspx", b.Get("mailboxessearch.aspx"), "ctl00", "Username", "ctl01", "Equals", "ctl02", "bbrown", "ctl03", "Search");
			// -1 shows all rows, so any result from the other session would appear in the page.
			page = PostBack("mailboxessearch.aspx", page, "ctl06", "-1", "ctl04", "Update");
			Assert.Contains(">alee<", page);
			Assert.DoesNotContain(">bbrown<", page);
		}

		[Fact]
		public void MailboxSearchSaveWithoutResultsSaysSo()
		{
			string page = Get("mailboxessearch.aspx");
			// Save is pressed before any search, so there are no results to save.
			Assert.Contains("Unable to save changes", PostBack("mailboxessearch.aspx", page, "btnSave", "Save"));
		}

		[Fact]
		public void ProductKeyWithWrongCheckCharacterIsRefused()
		{
			string page = Get("productkeysadd.aspx");
			// Groups 1, 2, 4 and 5 are the same valid text; only group 3's last character differs.
			string result = PostBack("productkeysadd.aspx", page, "txtNp1", "ABCDP", "txtNp2", "ABCDP",
				"txtNp3", "ABCDA", "txtNp4", "ABCDP", "txtNp5", "ABCDP", "btnAddProductKey", "Add");
			Assert.Contains("Group 3 is not valid.", result);
			Assert.DoesNotContain("Group 1 is not valid.", result);
			// The bad group gets its own message, without the general error validator.
			Assert.DoesNotContain("id=\"cvError\"", result);
		}

		[Fact]
		public void StatisticsGraphIsPng()
		{
			string page = Get("statistics.aspx?pStart=week");
			// The src is HTML-encoded in the page (&amp;), so it is decoded before being requested
			// relative to the site.
			string src = WebUtility.HtmlDecode(Name(page, "id=\"imgGraph\" src=\"([^\"]+)\""));
			using (HttpWebResponse w = Send(src, null))
			{
				Assert.Equal("image/png", w.ContentType);
				byte[] head = new byte[4];
				Assert.Equal(4, w.GetResponseStream().Read(head, 0, 4));
				// The first four bytes must be the standard PNG signature.
				Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, head);
			}
		}

		[Fact]
		public void StatisticsPeriodWithBadOrMissingDateShowsFromTheEarliestDate()
		{
			// An unparseable start date, or a request that lacks an end date, falls back to
			// pStart=0 in the page's links.
			Assert.Contains("pStart=0&amp;", Get("statistics.aspx?pStart=no-date&pEnd=2024-01-01"));
			Assert.Contains("pStart=0&amp;", Get("statistics.aspx?pStart=2024-01-01"));
		}

		[Fact]
		public void SupportPageOpensWithMenus()
		{
			string page = Get("support.aspx");
			// Both the Home item and the Support item carry the active class on this page.
			Assert.Contains("<span class=\"active\"><nobr><a href=\"default.aspx\">Home", page);
			Assert.Contains("<span class=\"active\"><nobr><a href=\"support.aspx\">", page);
		}
	}
}
