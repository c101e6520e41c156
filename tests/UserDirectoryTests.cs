/*
 * Tests the directory module against the test directory. Fresh deletes the user cache file beside
 * the assembly and sets the default filter state for new users. Restart clears the in-memory user
 * cache, so a new module has to reload its users. Together they show lookups by several names, the
 * mailboxes listed for this server, and per-user filter and toolbar flags that persist across
 * restarts.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using PellaLor.Enterprise;
using PellaLor.Enterprise.Common.Cache;
using PellaLor.Enterprise.Interface;
using PellaLor.Enterprise.UserDirectory;
using Xunit;

namespace PellaLor.Tests
{
	// Needs the directory stand-in: bash stubs/ldap/start.sh
	public class UserDirectoryTests
	{
		// A module on an empty UserCache.dat; new users get the given default filter state.
		static ActiveDirectory Fresh(bool filterByDefault)
		{
			Configuration.DefaultMailboxFilteringEnabled = filterByDefault;
			// UserCache.dat sits beside the module's assembly; deleting it makes every user new,
			// so each gets the default set above.
			File.Delete(Path.Combine(Path.GetDirectoryName(typeof(ActiveDirectory).Assembly.Location), "UserCache.dat"));
			return Restart();
		}

		// A new module, as after a service restart: nothing in memory, no cached TUsers table.
		static ActiveDirectory Restart()
		{
			// Replaces the cached all-users entry with null and zero lifetime, so the next module
			// cannot reuse it.
			ObjectCache.Add("UD_ALLUSERS", null, TimeSpan.Zero);
			return new ActiveDirectory();
		}

		static string Hex(string guid)
		{
			// Lowercase hex of the ASCII bytes with no dashes; for example "AB" becomes "4142".
			// UniqueID is expected in this form.
			return BitConverter.ToString(Encoding.ASCII.GetBytes(guid)).Replace("-", "").ToLower();
		}

		[Fact]
		public void IndexerFindsUsersByAliasUpnAndOtherMailbox()
		{
			ActiveDirectory ad = Fresh(true);
			// The alias "Ann" in another case still finds the user.
			IUser ann = ad["Ann", "example.local"];
			Assert.Equal(new[] { "Ann Lee", "alee", "ann", "example.local", Hex("guid-ann-0000001") },
				new[] { ann.Fullname, ann.Username, ann.MailboxUsername, ann.MailboxDomainName, ann.UniqueID });
			Assert.Equal("robert.brown", ad["rbrown", "example.local"].MailboxUsername);
			Assert.Equal("cking", ad["carol.k", "example.local"].Username);
			// An unknown alias returns null instead of throwing.
			Assert.Null(ad["nobody", "example.local"]);
		}

		[Fact]
		public void AllUsersListsThisServersMailboxesWithTheDefaultFilterState()
		{
			foreach (bool on in new[] { false, true })
			{
				IUser[] users = Fresh(on).AllUsers;
				// Sorted before comparing, since the listing order is not checked.
				Assert.Equal(new[] { "ann", "carol", "robert.brown", "sales" }, users.Select(u => u.MailboxUsername).OrderBy(n => n));
				Assert.All(users, u => Assert.Equal(on, u.FilterEnabled));
			}
		}

		[Fact]
		public void UsersAndTheirStateSurviveARestart()
		{
			ActiveDirectory ad = Fresh(true);
			IUser ann = ad["ann", "example.local"], bob = ad["bob", "example.local"];
			// A lookup by UniqueID returns the same instance the indexer returned, not a copy.
			Assert.Same(ann, ad.GetUserFromUniqueID(ann.UniqueID));
			ann.DisableFilter();
			bob.EnableToolbar();

			ad = Restart();
			IUser bob2 = ad.GetUserFromUniqueID(bob.UniqueID);
			// After a restart the toolbar flag set before it is kept, and filtering is on from the
			// default.
			Assert.Equal(new object[] { "Bob Brown", "robert.brown", true, true },
				new object[] { bob2.Fullname, bob2.MailboxUsername, bob2.FilterEnabled, bob2.ToolbarEnabled });
			IUser ann2 = ad["ann", "example.local"];
			// The disabled filter survives the restart.
			Assert.False(ann2.FilterEnabled);
			ann2.EnableFilter();

			// A third module sees the re-enabled filter, so each change is written when made.
			Assert.True(Restart().GetUserFromUniqueID(ann.UniqueID).FilterEnabled);
			// Counted on the second module instance after the change on ann2: two users filtered,
			// one with the toolbar.
			Assert.Equal(2, ad.FilterEnabledUsers);
			Assert.Equal(1, ad.ToolbarEnabledUsers);
		}
	}
}
