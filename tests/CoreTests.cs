/*
 * Exercises the product's process-wide services through their public calls: Configuration read
 * from the registry, per-user property storage, statistics collection, the activity, exception and
 * trace logs, the two caches and the counting semaphore. Where the behaviour under test sits in
 * private members, reflection reaches the named fields and methods. Checks that need statics to
 * start empty run through InNewDomain, which gives a new application domain its own temporary
 * registry folder and reads back one result object. Work done on background threads is awaited by
 * polling with short sleeps up to a bound, not by a single fixed delay.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using PellaLor.Enterprise;
using PellaLor.Enterprise.Cache;
using PellaLor.Enterprise.Common.Cache;
using PellaLor.Enterprise.Data;
using PellaLor.Enterprise.Data.SQLite;
using PellaLor.Enterprise.Diagnostics;
using PellaLor.Enterprise.Interface;
using Xunit;

namespace PellaLor.Tests
{
	public class CoreTests
	{
		// Runs a check in a new application domain with a registry of its own, where Configuration,
		// the logs and the other statics start afresh and read that registry, as in a newly
		// installed service. The check hands back what it saw through SetData("result").
		static object InNewDomain(CrossAppDomainDelegate check)
		{
			// This domain has opened its registry folder; the new one opens the folder named now.
			Registry.LocalMachine.OpenSubKey("Software");
			// Saved so the finally block can put it back; environment variables are process-wide,
			// so a changed value would also reach later domains and child processes.
			string registry = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
			// A new GUID folder under the temp path gives each call an empty registry, so no value
			// from an earlier test or domain is visible.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
			try
			{
				// Copying the current setup information lets the new domain load the test and
				// product assemblies from the same base directory.
				AppDomain domain = AppDomain.CreateDomain("fresh", null, AppDomain.CurrentDomain.SetupInformation);
				// The delegate runs synchronously in the new domain; an exception it throws
				// surfaces here and skips the GetData call.
				domain.DoCallBack(check);
				// Null if the check never called SetData. The value crosses the domain boundary,
				// so checks hand back only strings, numbers, booleans, enum values and arrays of
				// them.
				return domain.GetData("result");
			}
			finally
			{
				// Restored even when the check throws, so the next test's domain does not inherit
				// this temporary folder.
				Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
			}
		}

		[Fact]
		public void ConfigurationLoadsTheRegistryAndSharesSections()
		{
			// Values are written straight to the registry before any Configuration member is
			// touched in the new domain, so Configuration's first load reads them.
			object[] seen = (object[])InNewDomain(() =>
			{
				RegistryKey key = Registry.LocalMachine.CreateSubKey(Configuration.SW_REGISTRY_SETTINGS);
				key.SetValue("AdminPW", "secret");
				key.SetValue("EnginePort", 2999);
				key.SetValue("Trace", (int)DIAGNOSTICS_TRACE_TYPE.adCache);
				// The filter GUIDs are written out of name order with order values 1 and 0; the
				// expected "a-1,b-2" shows FilterOrder sorts by the value and gives back names
				// lowercased without braces.
				key.CreateSubKey("Filters").SetValue("{B-2}", 1);
				key.CreateSubKey("Filters").SetValue("{A-1}", 0);
				key.CreateSubKey("UnitTest").SetValue("Installer", "set");
				// As SetDefaultMailboxEnabledState left it before the service restarted.
				Registry.LocalMachine.CreateSubKey(Configuration.SW_REGISTRY_INSTALLATION).SetValue("DefaultMailboxEnabledState", "False");
				// Written through a section object and read back both by GetSection and by
				// GetSpecialSection on the full path, which checks that both routes reach one
				// registry key.
				Configuration.GetSection("UnitTest").SetString("Admin", "set too");
				// EnginePort and Trace come back typed as int and enum, and the stored string
				// "False" must come back as the boolean false from DefaultMailboxFilteringEnabled.
				AppDomain.CurrentDomain.SetData("result", new object[] { Configuration.AdminPassword, Configuration.EnginePort, Configuration.Trace,
					string.Join(",", Configuration.FilterOrder), Configuration.GetSection("UnitTest").GetString("Installer", null),
					Configuration.GetSpecialSection(@"Enterprise\Settings\UnitTest").GetString("Admin", null), Configuration.DefaultMailboxFilteringEnabled });
			});
			Assert.Equal(new object[] { "secret", 2999, DIAGNOSTICS_TRACE_TYPE.adCache, "a-1,b-2", "set", "set too", false }, seen);
		}

		[Fact]
		public void ConfigurationGivesDefaultsForWhatTheRegistryLacks()
		{
			object[] seen = (object[])InNewDomain(() =>
			{
				// No Settings key at all, as before the installer has run.
				Configuration.Section section = Configuration.GetSection("UnitTest");
				// With nothing stored, Log is expected false and the typed getters hand back the
				// defaults passed to them, here 7 and true.
				AppDomain.CurrentDomain.SetData("result", new object[] { Configuration.Log, section.GetInt32("Missing", 7), section.GetBoolean("Missing", true) });
			});
			Assert.Equal(new object[] { false, 7, true }, seen);
		}

		[Fact]
		public void UserPropertiesAreStoredAndCleared()
		{
			StringDictionary properties = new StringDictionary();
			// The value holds an apostrophe, which the store must keep intact on the way through.
			properties["UWLE"] = "o'neil@example.com";
			Configuration.SetUserProperties("User-1", "Group", ref properties);
			// An unreadable database is an error, not an empty group that stays cached.
			string file = Path.Combine(Path.GetDirectoryName(typeof(Configuration).Assembly.Location), "UserSettings.dat");
			// Moving the database file that sits beside the product assembly makes the next read
			// fail; the finally deletes whatever that read may have left at the path before moving
			// the original back.
			File.Move(file, file + ".away");
			try { Assert.ThrowsAny<Exception>(() => Configuration.GetUserProperties("User-1", "Group")); }
			finally { File.Delete(file); File.Move(file + ".away", file); }
			// StringDictionary keys are case-insensitive, so the lowercase name finds the value
			// set under the uppercase one; reading it after the failed read shows that failure did
			// not cache an empty group.
			Assert.Equal("o'neil@example.com", Configuration.GetUserProperties("User-1", "Group")["uwle"]);
			// After clearing, the group reads back with no entries rather than throwing.
			Configuration.ClearUserSettings("User-1");
			Assert.Equal(0, Configuration.GetUserProperties("User-1", "Group").Count);
		}

		/// <summary>
		/// Returns the column values of the one row for the filter GUID, or null when there is
		/// none; SingleOrDefault throws if the table holds two rows for it.
		/// </summary>
		static object[] Row(PeriodicalStatistics data, string filter)
		{
			return data.StatisticsData.Select("FilterGUID = '" + filter + "'").Select(r => r.ItemArray).SingleOrDefault();
		}

		[Fact]
		public void StatisticsCountPerDayHourUserAndFilter()
		{
			// Fresh GUIDs keep rows left in the shared statistics store by earlier runs out of
			// these assertions.
			string filter = Guid.NewGuid().ToString("D");
			string other = Guid.NewGuid().ToString("D");
			// The start of the current hour today, which the global period rows for a one-day
			// range are expected to carry as their date.
			DateTime hour = DateTime.Today.AddHours(DateTime.Now.Hour);
			Statistics.Collect.UpdateProcessed("stats-user", "b@example.com", other);
			Statistics.Collect.UpdateProcessed("stats-user", "a@example.com", filter);
			Statistics.Collect.UpdateProcessed("stats-user", "a@example.com", filter);
			Statistics.Collect.UpdateBlocked("stats-user", "a@example.com", filter);
			Statistics.Collect.UpdateIgnored("stats-user", "a@example.com", filter);
			Statistics.Collect.UpdateUserBlocked("stats-user", "a@example.com", filter);
			Statistics.Collect.UpdateUserUnBlocked("stats-user", "a@example.com", filter);
			// The counts 2, 1, 1, 1, 1 match the two Processed updates and one update of each
			// other kind made for this filter.
			object[] expected = { DateTime.Today, filter, 2L, 1L, 1L, 1L, 1L, "stats-user" };
			// The updates run on the thread pool.
			for (int i = 0; i < 100 && !expected.SequenceEqual(Row(Statistics.Collect.GetGlobalUserStatistics("stats-user", DateTime.Today.AddDays(-1), DateTime.Today), filter) ?? new object[0]); i++)
				Thread.Sleep(100);
			// Queried from yesterday through today, the user's row for the filter carries today's
			// date.
			Assert.Equal(expected, Row(Statistics.Collect.GetGlobalUserStatistics("stats-user", DateTime.Today.AddDays(-1), DateTime.Today), filter));
			// Today's rows keep each filter of the hour apart.
			PeriodicalStatistics today = Statistics.Collect.GetGlobalUserStatistics("stats-user", DateTime.Today, DateTime.Today.AddDays(1));
			// The other filter gets a row of its own, whose third column holds its single
			// processed count.
			Assert.Equal(new object[] { expected, 1L }, new object[] { Row(today, filter), Row(today, other)[2] });
			// Over a one-day range the global rows are dated by hour and carry the user name
			// GLOBAL; the counts equal the user's because the filter GUID is new.
			Assert.Equal(new object[] { hour, filter, 2L, 1L, 1L, 1L, 1L, "GLOBAL" }, Row(Statistics.Collect.GetGlobalPeriodStatistcs(DateTime.Today, DateTime.Today.AddDays(1)), filter));
			// Over a two-day range the same filter's row is dated by day instead of by hour.
			Assert.Equal(DateTime.Today, Row(Statistics.Collect.GetGlobalPeriodStatistcs(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1)), filter)[0]);
			TopLists.TopStatisticsRow[] top = Statistics.Collect.GetTopStatistics(DateTime.Today, DateTime.Today).TopStatistics.Select("UserName = 'stats-user' AND TopStatisticsName = 'Processed'");
			// At least 2, not exactly 2: the other filter's update and earlier runs for the same
			// user name can add to the Processed total.
			Assert.True((long)top.Single()["Count"] >= 2);
		}

		[Fact]
		public void LogsGoWhereTheirSettingsSay()
		{
			string[] seen = (string[])InNewDomain(() =>
			{
				string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
				Directory.CreateDirectory(dir);
				// Points the event log at a local store in the temp folder, so event-log writes
				// land as files that can be read back.
				Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(dir, "events"));
				Configuration.GetSection("ActivityLog").SetString("LogfilePath", dir);
				Configuration.GetSection("").SetBoolean("TraceLog", true);
				using (Configuration.Section errors = Configuration.GetSpecialSection(@"Enterprise\ExceptionHandling"))
				{
					errors.BeginEdit();
					errors.SetInt32("File", 1);
					errors.SetInt32("Web", 1);
					// The report address is the loopback on port 1; the last assertion relies on
					// it not answering.
					errors.SetString("WebUrl", "http://127.0.0.1:1/errhandler.asmx");
					// With the level at Medium, a publish without a level is expected to be
					// dropped and one marked Important to be written, as the assertions on the
					// error file check.
					errors.SetInt32("LogLevel", (int)ExceptionLogLevel.Medium);
					errors.SetString("LogFile", Path.Combine(dir, "errors.txt"));
					errors.EndEdit();
				}
				ActivityLog.LogActivityEvent(ACTIVITY_TYPE.adLogBlocked, STATUS_TYPE.adOK, "message blocked");
				ExceptionManager.Publish(new Exception("below the level"));
				ExceptionManager.Publish(new Exception("important"), ExceptionLogLevel.Important);
				// Setting the disabled flag together with the file flag is expected to keep the
				// next report out of the file.
				ExceptionManager.SetLogSettings(EXCEPTION_HANDLING_TYPE.adDisabled | EXCEPTION_HANDLING_TYPE.adFile);
				ExceptionManager.Publish(new Exception("while disabled"), ExceptionLogLevel.Important);
				Tracelog.WriteLinkSync("it's traced");
				string activity = Path.Combine(dir, DateTime.Today.ToString("yyyyMMdd") + ".log");
				// The activity log writes from a background thread, so the day file is polled for
				// up to five seconds (50 times 100 ms).
				for (int i = 0; i < 50 && (!File.Exists(activity) || !File.ReadAllText(activity).Contains("message blocked")); i++)
					Thread.Sleep(100);
				string traced;
				// New=False opens the existing trace database beside the product assembly; the
				// newest row by rowid is the line just traced.
				using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + Path.Combine(Path.GetDirectoryName(typeof(Tracelog).Assembly.Location), "Tracelog.dat") + ";New=False"))
				{
					conn.Open();
					SQLiteCommand command = conn.CreateCommand();
					command.CommandText = "SELECT FldText FROM TActivity ORDER BY rowid DESC LIMIT 1";
					traced = command.ExecuteScalar().ToString();
				}
				string events = string.Concat(Directory.GetFiles(Path.Combine(dir, "events"), "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
				// Cleared before the domain ends, since the variable is process-wide.
				Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
				// The result holds file contents rather than paths, so the folder can be deleted
				// right after.
				AppDomain.CurrentDomain.SetData("result", new[] { File.ReadAllText(activity), File.ReadAllText(Path.Combine(dir, "errors.txt")), traced, events });
				Directory.Delete(dir, true);
			});
			// Exactly two lines are expected, the startup line the log writes first and then the
			// blocked entry; TrimStart drops a UTF-8 byte-order mark if the file starts with one.
			Assert.Matches(@"^\d{8} \d\d:\d\d:\d\d\tStartup\tLogStatusAll\t\r?\n\d{8} \d\d:\d\d:\d\d\tBlocked\tOK\tmessage blocked\r?\n$", seen[0].TrimStart('\uFEFF'));
			Assert.Contains("Message=\"important\"", seen[1]);
			Assert.DoesNotContain("below the level", seen[1]);
			Assert.DoesNotContain("while disabled", seen[1]);
			Assert.Equal("it's traced", seen[2]);
			// The error-report service cannot be reached, so the report goes to the event log.
			Assert.Contains("Message=\"important\"", seen[3]);
		}

		[Fact]
		public void ActivityLogTakesNewSettingsWhileItRuns()
		{
			object[] seen = (object[])InNewDomain(() =>
			{
				string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
				string activity = Path.Combine(dir, DateTime.Today.ToString("yyyyMMdd") + ".log");
				Action<string> waitFor = message => { for (int i = 0; i < 50 && (!File.Exists(activity) || !File.ReadAllText(activity).Contains(message)); i++) Thread.Sleep(100); };
				Configuration.GetSection("ActivityLog").SetString("LogfilePath", dir);
				// Before anything is logged.
				ActivityLog.SetLogSettings(ACTIVITY_TYPE.adLogBlocked);
				ACTIVITY_TYPE saved = ActivityLog.GetLogSettings();
				ActivityLog.LogActivityEvent(ACTIVITY_TYPE.adLogBlocked, STATUS_TYPE.adOK, "first");
				waitFor("first");
				// The private LogInstance and its logWriter thread are captured while the first
				// settings are in force.
				object log = typeof(ActivityLog).GetField("LogInstance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
				Thread writer = (Thread)typeof(ActivityLog).GetField("logWriter", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(log);
				// Changing the settings while the log runs is expected to end that writer thread
				// and start another one.
				ActivityLog.SetLogSettings(ACTIVITY_TYPE.adLogBlocked | ACTIVITY_TYPE.adLogIgnored);
				ActivityLog.LogActivityEvent(ACTIVITY_TYPE.adLogIgnored, STATUS_TYPE.adOK, "second");
				waitFor("second");
				AppDomain.CurrentDomain.SetData("result", new object[] { saved, writer.IsAlive, File.ReadAllText(activity) });
				Directory.Delete(dir, true);
			});
			Assert.Equal(ACTIVITY_TYPE.adLogBlocked, seen[0]);
			// The first writer has ended, and the next one writes to the same file.
			Assert.False((bool)seen[1]);
			// Without the single-line option '.' does not cross line breaks, so the second entry
			// must sit on the line right after the first and end the file.
			Assert.Matches(@"\tBlocked\tOK\tfirst\r?\n.*\tIgnored\tOK\tsecond\r?\n$", (string)seen[2]);
		}

		[Fact]
		public void TraceReloadsItsModulesWhenTheKeyChanges()
		{
			string[] seen = (string[])InNewDomain(() =>
			{
				RegistryKey key = Registry.LocalMachine.CreateSubKey(Configuration.SW_REGISTRY_SETTINGS);
				// Listing the test assembly's name lets Trace calls from this code through; the
				// value is written as a multi-string.
				key.SetValue("TraceModules", new[] { "PellaLor.Tests" });
				// The second argument is a category, written before the message as "first: ".
				Trace.WriteLine("listed module", "first");
				Trace.Indent();
				Trace.WriteLine("indented");
				Trace.Unindent();
				// The product's file listener is found by its name; the FileStream under its
				// writer gives the file's path.
				System.Diagnostics.TextWriterTraceListener file = (System.Diagnostics.TextWriterTraceListener)System.Diagnostics.Trace.Listeners["SEMTraceListener"];
				string path = ((FileStream)((StreamWriter)file.Writer).BaseStream).Name;
				key.SetValue("TraceModules", new[] { "Another.Module" });
				FieldInfo modules = typeof(Trace).GetField("ActiveTraceModules", BindingFlags.NonPublic | BindingFlags.Static);
				// The registry monitor polls the key every second.
				for (int i = 0; i < 50 && ((string[])modules.GetValue(null))[0] != "Another.Module"; i++)
				{
					Thread.Sleep(100);
					// Lines written while polling may land before or after the reload, so the
					// assertions do not depend on them.
					Trace.WriteLine("while the key changes");
				}
				// By now the test assembly is no longer listed, so this line must not reach the
				// file.
				Trace.WriteLine("not listed any more");
				// Closing flushes the listener's writer before the file is read.
				file.Close();
				AppDomain.CurrentDomain.SetData("result", new[] { File.ReadAllText(path), string.Join(",", (string[])modules.GetValue(null)) });
				File.Delete(path);
			});
			Assert.Equal("Another.Module", seen[1]);
			// StartsWith, because lines from the polling loop may follow the first two.
			Assert.StartsWith("first: listed module" + Environment.NewLine + "    indented" + Environment.NewLine, seen[0]);
			Assert.DoesNotContain("not listed any more", seen[0]);
		}

		[Fact]
		public void CachesExpireAsTheirCommentsSay()
		{
			CacheManager cache = CacheManager.Current;
			// One item slides on a one-second window and the other expires at a fixed time one
			// second from now.
			cache.Add("core-sliding", "s", TimeSpan.FromSeconds(1));
			cache.Add("core-absolute", "a", DateTime.Now.AddSeconds(1));
			Thread.Sleep(500);
			Assert.Equal("s", cache["core-sliding"]);
			// At about 1.1 s the sliding item was last read 0.6 s ago and survives, while the
			// absolute one is past its time.
			Thread.Sleep(600);
			// Each read restarts the sliding window.
			Assert.Equal(new object[] { "s", null }, new[] { cache["core-sliding"], cache["core-absolute"] });
			// 1.6 s with no read is longer than the one-second window.
			Thread.Sleep(1600);
			Assert.Null(cache["core-sliding"]);

			// ObjectCache drops expired items only in its hourly sweep.
			ObjectCache.Add("core-object", "o", DateTime.Now.AddSeconds(-1));
			// Already past its expiry when added, yet still returned before the sweep runs.
			Assert.Equal("o", ObjectCache.Get("core-object"));
			object instance = typeof(ObjectCache).GetField("cacheObject", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			// The private sweep handler is called directly on the private instance, with null
			// sender and arguments, instead of waiting for its timer.
			typeof(ObjectCache).GetMethod("cacheTimer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(instance, new object[] { null, null });
			Assert.Null(ObjectCache.Get("core-object"));
		}

		// Runs two adds of one key while the test holds the cache's lock, so both pass any check made
		// before that lock and then go on one after the other; gives back what either threw.
		static Exception AddTwiceWhileLocked(object sync, ThreadStart add)
		{
			Exception failure = null;
			// Both threads write one shared variable, so if both throw only the later exception is
			// reported.
			Thread[] adds = Enumerable.Range(0, 2).Select(i => new Thread(() => { try { add(); } catch (Exception e) { failure = e; } })).ToArray();
			lock (sync)
			{
				foreach (Thread t in adds) t.Start();
				// Waits up to five seconds until both threads are blocked; WaitSleepJoin covers
				// waiting on a monitor as well as sleeping.
				for (int i = 0; i < 500 && adds.Any(t => t.ThreadState != ThreadState.WaitSleepJoin); i++)
					Thread.Sleep(10);
			}
			// Joined only after the lock is released, since the threads cannot finish while it is
			// held.
			foreach (Thread t in adds) t.Join();
			return failure;
		}

		[Fact]
		public void CachesTakeANewKeyFromTwoThreadsAtOnce()
		{
			CacheManager cache = CacheManager.Current;
			// The private cacheData object is taken as the cache's lock, so both adds of the
			// absent key line up behind it.
			object data = typeof(CacheManager).GetField("cacheData", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cache);
			// Null means neither add threw, though the key was absent for both when they began.
			Assert.Null(AddTwiceWhileLocked(data, () => cache.Add("core-twice", "c", TimeSpan.FromMinutes(1))));
			Assert.Equal("c", cache["core-twice"]);
			// Reads of a key that another thread keeps adding and removing see it whole or not at all.
			bool stop = false;
			// Adds and removes one key in a tight loop until the stop flag is set.
			Thread writer = new Thread(() => { while (!Volatile.Read(ref stop)) { cache.Add("core-busy", "b", TimeSpan.FromMinutes(1)); cache.Remove("core-busy"); } });
			writer.Start();
			// For half a second (TickCount counts milliseconds) any read that returns neither the
			// value nor null fails an assertion, which Record.Exception catches instead of letting
			// it end the test here.
			Exception read = Record.Exception(() => { for (int end = Environment.TickCount + 500; Environment.TickCount < end; ) Assert.Contains(cache["core-busy"], new object[] { "b", null }); });
			// Volatile write and read keep the writer loop from missing the stop flag.
			Volatile.Write(ref stop, true);
			writer.Join();
			Assert.Null(read);

			// Touches ObjectCache first so its static cacheObject is in place before reflection
			// reads it.
			ObjectCache.Get("core-twice");
			object instance = typeof(ObjectCache).GetField("cacheObject", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			// The Hashtable's SyncRoot is the object taken as ObjectCache's lock.
			System.Collections.Hashtable items = (System.Collections.Hashtable)typeof(ObjectCache).GetField("cacheItems", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(instance);
			Assert.Null(AddTwiceWhileLocked(items.SyncRoot, () => ObjectCache.Add("core-twice", "o", TimeSpan.FromMinutes(1))));
			// The value written by the racing adds reads back whole.
			Assert.Equal("o", ObjectCache.Get("core-twice"));
		}

		[Fact]
		public void SemaphoreLetsOnlyItsCountOfHoldersIn()
		{
			// A count of 2 with five threads that each hold it for 100 ms, long enough for holders
			// to overlap.
			PellaLor.Enterprise.Common.Semaphore gate = new PellaLor.Enterprise.Common.Semaphore(2);
			int inside = 0, most = 0;
			object sync = new object();
			Thread[] threads = Enumerable.Range(0, 5).Select(i => new Thread(() =>
			{
				gate.Request();
				int now = Interlocked.Increment(ref inside);
				// Taking the maximum reads and then writes, so it runs under a lock to keep two
				// threads from losing an update.
				lock (sync) most = Math.Max(most, now);
				Thread.Sleep(100);
				Interlocked.Decrement(ref inside);
				gate.Release();
			})).ToArray();
			foreach (Thread t in threads) t.Start();
			foreach (Thread t in threads) t.Join();
			Assert.Equal(2, most);
		}
	}
}
