/*
 * Counts processed, blocked, ignored, user-blocked and user-unblocked events per user, filter
 * GUID, day and hour in a SQLite file, Statistics.dat, beside the assembly, and reads them back as
 * typed datasets. Collect builds one shared instance. Its constructor creates the table, indexes
 * and view when the table is missing, then binds the increment delegate. The Update methods hand
 * IncrementCounter to a pool thread through BeginInvoke, and it updates the matching row or
 * inserts one. Reads and writes on the instance serialize on one lock object, and database errors
 * are published and swallowed, so a failed read returns whatever rows it had gathered.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Channels;
using System.Security;
using System.Runtime.Serialization.Formatters;
using PellaLor.Enterprise.Data.SQLite;
using System.Security.Principal;
using System.Web.Services;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Xml.Xsl;
using System.CodeDom.Compiler;
using System.Resources;
using PellaLor.Enterprise.Diagnostics;

namespace PellaLor.Enterprise
{
	public class Statistics
	{
		/// <summary>
		/// Matches IncrementCounter's signature so the Update methods can run it asynchronously
		/// with BeginInvoke.
		/// </summary>
		private delegate void IncrementStatisticsDelegate(string updateField, string username, string filterGUID);

		private class lockObj
		{
		}

		private static Statistics instance = null;

		/// <summary>
		/// Every database read and write on the instance takes this lock, so an update-then-insert
		/// pair never interleaves with another increment or a query.
		/// </summary>
		private Statistics.lockObj lockStatsUpdate = new lockObj();

		/// <summary>
		/// These names are pasted into SQL as column names and also choose which insert value
		/// starts at 1, so each must match a TStatistics column.
		/// </summary>
		private const string FIELD_PROCESSED = "FldProcessed";
		private const string FIELD_BLOCKED = "FldBlocked";
		private const string FIELD_IGNORED = "FldIgnored";
		private const string FIELD_USERBLOCKED = "FldUserBlocked";
		private const string FIELD_USERUNBLOCKED = "FldUserUnBlocked";


		/// <summary>
		/// {4} is a column name placed unquoted on both sides of the assignment; a row is keyed by
		/// day timestamp, hour, user and filter GUID.
		/// </summary>
		private const string CMD_S_UPDATE = 
			"UPDATE TStatistics SET {4} = {4} + 1 WHERE FldTimeStamp='{0}' AND FldHour={1} AND FldUsername='{2}' AND FldFilterGUID='{3}'";
		/// <summary>
		/// The nine values are positional, so they must follow the CREATE TABLE order in
		/// ValidateDatabase, with the five counters last.
		/// </summary>
		private const string CMD_S_INSERT = 
			"INSERT INTO TStatistics VALUES ('{0}',{1},'{2}','{3}',{4},{5},{6},{7},{8})";


		//update domain counter
		private const string CMD_D_UPDATE =
			"UPDATE TDomains SET FldCount = FldCount + 1 WHERE FldTimeStamp='{0}' AND FldDomain = '{1}'";
		/// <summary>
		/// A domain first seen on a day starts at 1, because this insert stands in for the update
		/// that matched no row.
		/// </summary>
		private const string CMD_D_INSERT =
			"INSERT INTO TDomains VALUES ('{0}','{1}',1)";

		private IncrementStatisticsDelegate IncrementStatisticsField;

		/// <summary>
		/// Lazily creates the shared instance. The check is locked, so two first callers racing
		/// build one instance between them.
		/// </summary>
		public static Statistics Collect
		{
			get
			{
				// The constructor calls ValidateDatabase, which locks typeof(Statistics) again on
				// the same thread; Monitor locks are re-entrant, so this does not deadlock.
				lock (typeof (Statistics))
				{
					if (instance == null)
					{
						instance = new Statistics ();
					}
				}

				return instance;
			}
		}

		/// <summary>
		/// Doubles single quotes so a value fits inside a '...' SQL literal, for example it'x
		/// becomes it''x; null stays null, which String.Format writes as an empty string.
		/// </summary>
		private static string EscapeSql (string value)
		{
			return value == null ? null : value.Replace ("'", "''");
		}

		/// <summary>
		/// When the HKEY_LOCAL_MACHINE subkey is missing it is created, then opened again so the
		/// result has the requested writability.
		/// </summary>
		private Microsoft.Win32.RegistryKey GetRegistryKey ( string keyPath, bool editable )
		{
			Microsoft.Win32.RegistryKey res = 
				Microsoft.Win32.Registry.LocalMachine.OpenSubKey (keyPath, editable);

			if (res == null)
			{
				Microsoft.Win32.Registry.LocalMachine.CreateSubKey ( keyPath);

				res = Microsoft.Win32.Registry.LocalMachine.OpenSubKey (keyPath, editable);
			}

			return res;

		}

		/// <summary>
		/// Counts one hit per lower-cased domain per day in TDomains; the day key is a "yyyyMMdd
		/// 00:00:00" string, unlike the FILETIME numbers in TStatistics.
		/// </summary>
		private void LogDomain (string field, string fromAddress)
		{
			string domain = fromAddress;

			if (domain.IndexOf ("@") > -1)
			{
				domain = domain.Substring (domain.IndexOf ("@")+1);
			}

			domain = domain.ToLower ().Trim ();

			// Update-then-insert runs under the lock; otherwise two threads could both match no
			// row and insert two rows for one day and domain.
			lock (lockStatsUpdate)
			{
				using (SQLiteConnection connection = new SQLiteConnection ())
				{
					connection.ConnectionString = 
						"Data Source=" + Path.Combine (Framework.AssemblyPath, "Statistics.dat") + ";Compress=False;New=False;";
					try
					{
						connection.Open ();


						using (SQLiteCommand command = connection.CreateCommand ())
						{

							//update domain count in statistics
							command.CommandText = String.Format (CMD_D_UPDATE, DateTime.Now.ToString ("yyyyMMdd 00:00:00"), EscapeSql (domain));

							if (command.ExecuteNonQuery () == 0)
							{
								command.CommandText = String.Format (CMD_D_INSERT, DateTime.Now.ToString ("yyyyMMdd 00:00:00"), EscapeSql (domain) );
								command.ExecuteNonQuery ();
							}

							

						}
					}
					catch (Exception ex)
					{
						ExceptionManager.Publish (ex);
					}
					finally
					{
						try
						{
							connection.Close ();
						}
						catch{}
					}
				}
			}
		}

		/// <summary>
		/// Adds 1 to one counter column in the row for today, the current hour, the user and the
		/// filter GUID, creating that row if needed.
		/// </summary>
		private void IncrementCounter (string field, string adLoginName, string filterGUID)
		{
			lock (lockStatsUpdate)
			{
				using (SQLiteConnection connection = new SQLiteConnection ())
				{
					connection.ConnectionString = 
						"Data Source=" + Path.Combine(Framework.AssemblyPath, "Statistics.dat") + ";Compress=False;New=False;";

					try
					{
						connection.Open ();

						using (SQLiteCommand command = connection.CreateCommand ())
						{
							// The day key is local midnight as a UTC FILETIME number, and the hour
							// is the local hour from 0 to 23.
							command.CommandText = 
								String.Format (CMD_S_UPDATE, 
								DateTime.Today.ToFileTimeUtc (), DateTime.Now.Hour, 
								EscapeSql (adLoginName), EscapeSql (filterGUID), field);

							// A result of 0 means no row exists yet, so the insert sets the chosen
							// counter to 1 and the others to 0; for example, FIELD_BLOCKED gives
							// 0,1,0,0,0.
							if (command.ExecuteNonQuery () == 0)
							{
								command.CommandText = 
									String.Format (CMD_S_INSERT,
									DateTime.Today.ToFileTimeUtc (), DateTime.Now.Hour, 
									EscapeSql (adLoginName), EscapeSql (filterGUID), field == FIELD_PROCESSED ? 1 : 0,
									field == FIELD_BLOCKED ? 1 : 0,
									field == FIELD_IGNORED ? 1 : 0,
									field == FIELD_USERBLOCKED ? 1 : 0,
									field == FIELD_USERUNBLOCKED ? 1 : 0);
								command.ExecuteNonQuery ();
							}
							
						}
					}
					catch (Exception ex)
					{
						// Failures are published and dropped, so a lost count never reaches the
						// caller.
						ExceptionManager.Publish (ex);
					}
					finally
					{
						try
						{
							connection.Close ();
						}
						catch{}
					}
				}
			}

		}

		/// <summary>
		/// Returns at once; the count is written later on a pool thread, and the caller never sees
		/// that write's errors.
		/// </summary>
		public void UpdateIgnored (string adLoginName, string messageFrom, string filterGUID)
		{										   
			IncrementStatisticsField.BeginInvoke(FIELD_IGNORED, adLoginName, filterGUID, null, null);
		}
								 
		public void UpdateBlocked (string adLoginName, string messageFrom, string filterGUID)
		{

			IncrementStatisticsField.BeginInvoke(FIELD_BLOCKED, adLoginName, filterGUID, null, null);
		}
		public void UpdateProcessed (string adLoginName, string messageFrom, string filterGUID)
		{

			IncrementStatisticsField.BeginInvoke(FIELD_PROCESSED, adLoginName, filterGUID, null, null);
		}
		public void UpdateUserBlocked (string adLoginName, string messageFrom, string filterGUID)
		{
			IncrementStatisticsField.BeginInvoke(FIELD_USERBLOCKED, adLoginName, filterGUID, null, null);
		}
		public void UpdateUserUnBlocked (string adLoginName, string messageFrom, string filterGUID)
		{
			IncrementStatisticsField.BeginInvoke(FIELD_USERUNBLOCKED, adLoginName, filterGUID, null, null);
		}

		/// <summary>
		/// Sums all five counters across users per day and filter GUID under one "GLOBAL" parent
		/// row; DateTime.MinValue or DateTime.MaxValue leaves that bound open.
		/// </summary>
		public Data.PeriodicalStatistics GetGlobalPeriodStatistcs (DateTime startDate, DateTime endDate)
		{
			string cmdText = "SELECT FldTimeStamp";

			// A range of exactly today to tomorrow switches to hourly rows by adding FldHour to
			// both the select and the GROUP BY, so the two tests must stay identical.
			if (startDate == DateTime.Today && endDate == DateTime.Today.AddDays (1))
			{
				cmdText += ", FldHour";
			}

			cmdText += ", FldFilterGUID, SUM(FldProcessed) as Processed, SUM(FldBlocked) as Blocked, SUM(FldIgnored) as Ignored, SUM(FldUserBlocked) as UserBlocked, SUM(FldUserUnBlocked) as UserUnBlocked FROM TStatistics";

			string where = "";

			if (startDate > DateTime.MinValue)
			{
				where = where + "FldTimeStamp >= '" + startDate.ToFileTimeUtc () +  "'";
			}

			// The end bound is exclusive here, so an endDate of tomorrow stops before tomorrow's
			// rows.
			if (endDate < DateTime.MaxValue)
			{
				where = where + (where != "" ? " AND " : "") + "FldTimeStamp < '" + endDate.ToFileTimeUtc () +  "'";
			}

			cmdText += (where != "" ? " WHERE " + where : "");

			cmdText += " GROUP BY FldTimeStamp";

			if (startDate == DateTime.Today && endDate == DateTime.Today.AddDays (1))
			{
				cmdText += ", FldHour";
			}

			cmdText += ", FldFilterGUID";			

			Data.PeriodicalStatistics returnValue = new PellaLor.Enterprise.Data.PeriodicalStatistics ();

			lock (lockStatsUpdate)
			{
				using (SQLiteConnection connection = new SQLiteConnection (
					"Data Source=" + Path.Combine(Framework.AssemblyPath, "Statistics.dat") + ";Compress=False;New=False") )
				{
					try
					{
						connection.Open ();

						using (SQLiteCommand command = connection.CreateCommand ())
						{
							command.CommandText = cmdText;

							using (SQLiteDataReader data = command.ExecuteReader ())
							{
								// The parent row is added before reading, so Rows[0] exists for
								// every data row; when nothing matches, the result holds only this
								// parent.
								returnValue.PeriodStatistics.AddPeriodStatisticsRow ("GLOBAL", "GLOBAL", "GLOBAL", "");
	
								while (data.Read ())
								{
									DateTime dateTime = (DateTime) data["FldTimeStamp"];

									// Eight columns means the hourly form (timestamp, hour, filter
									// GUID and five sums), and the daily form has seven; in the
									// hourly case the hour is added to the day, so hour 14 gives
									// 14:00.
									if (data.FieldCount == 8)
									{
										dateTime = dateTime.AddHours ((int) data["FldHour"]);
									}

									returnValue.StatisticsData.AddStatisticsDataRow (
										dateTime,
										data["FldFilterGUID"].ToString (),
										Convert.ToInt64 (data["Processed"]),
										Convert.ToInt64 (data["Blocked"]),
										Convert.ToInt64 (data["Ignored"]),
										Convert.ToInt64 (data["UserBlocked"]),
										Convert.ToInt64 (data["UserUnBlocked"]),
										returnValue.PeriodStatistics.Rows[0] as PellaLor.Enterprise.Data.PeriodicalStatistics.PeriodStatisticsRow);
								}
							}
						}
					}
					catch (Exception ex)
					{
						ExceptionManager.Publish (ex);
					}
					finally
					{
						try
						{
							connection.Close ();
						}
						catch{}
					}
				}

				// Marks the added rows unchanged so the caller gets a dataset with no pending
				// changes; it also runs after a failed query.
				returnValue.AcceptChanges ();
			}

			return returnValue;
		}

		

		/// <summary>
		/// Returns one user's counts per day and filter GUID, or per hour for a today-to-tomorrow
		/// range; here the end bound is inclusive.
		/// </summary>
		public Data.PeriodicalStatistics GetGlobalUserStatistics (string userIdentifier, DateTime startDate, DateTime endDate)
		{

			string cmdText = "";


			// For today the query matches only today's day key, adds FldHour to the grouping and
			// reads the counter columns without summing.
			if (startDate == DateTime.Today && endDate == DateTime.Today.AddDays (1))
			{
				cmdText = "SELECT FldTimeStamp, FldHour, FldUsername, FldFilterGUID, FldProcessed as Processed, FldBlocked as Blocked, FldIgnored as Ignored, FldUserBlocked as UserBlocked, FldUserUnBlocked as UserUnBlocked FROM TStatistics";
				cmdText += " WHERE FldUserName = '" + EscapeSql (userIdentifier) + "' AND FldTimeStamp = '" + DateTime.Today.ToFileTimeUtc () + "'";
				cmdText += " GROUP By FldTimeStamp, FldHour, FldFilterGUID";
			}
			else
			{
				cmdText = "SELECT FldTimeStamp, FldUsername, FldFilterGUID, SUM(FldProcessed) as Processed, SUM(FldBlocked) as Blocked, SUM(FldIgnored) as Ignored, SUM(FldUserBlocked) as UserBlocked, SUM(FldUserUnBlocked) as UserUnBlocked FROM TStatistics";

				cmdText = cmdText + " WHERE FldUserName ='" + EscapeSql (userIdentifier) + "'";

				if (startDate > DateTime.MinValue)
				{
					cmdText = cmdText + " AND FldTimeStamp >= '" + startDate.ToFileTimeUtc () + "'";
				}

				if (endDate < DateTime.MaxValue)
				{
					cmdText = cmdText + " AND FldTimeStamp <= '" + endDate.ToFileTimeUtc () + "'";
				}

				cmdText += " GROUP By FldTimeStamp, FldFilterGUID";
			}

			Data.PeriodicalStatistics returnValue = new PellaLor.Enterprise.Data.PeriodicalStatistics ();
			
			lock (lockStatsUpdate)
			{
				using (SQLiteConnection connection = new SQLiteConnection(
					 "Data Source=" + Path.Combine(Framework.AssemblyPath, "Statistics.dat") + ";Compress=False;New=False") )
				{
					try
					{
						connection.Open ();

						using (SQLiteCommand command = connection.CreateCommand ())
						{
							command.CommandText = cmdText;

							using (SQLiteDataReader data = command.ExecuteReader ())
							{
								while (data.Read ())
								{
									// The parent row takes the first returned row's user name, so
									// a user with no rows yields an empty dataset with no parent
									// row.
									if (returnValue.PeriodStatistics.Rows.Count == 0)
									{
										returnValue.PeriodStatistics.AddPeriodStatisticsRow (
											data["FldUserName"].ToString (),
											"",
											"",
											"");
									}

									returnValue.StatisticsData.AddStatisticsDataRow (
										(DateTime) data["FldTimestamp"],
										data["FldFilterGUID"].ToString (),
										Convert.ToInt64 (data["Processed"]),
										Convert.ToInt64 (data["Blocked"]),
										Convert.ToInt64 (data["Ignored"]),
										Convert.ToInt64 (data["UserBlocked"]),
										Convert.ToInt64 (data["UserUnBlocked"]),
										returnValue.PeriodStatistics.Rows[0] as PellaLor.Enterprise.Data.PeriodicalStatistics.PeriodStatisticsRow );
								}
							}
						}
					}
					catch (Exception ex)
					{
						ExceptionManager.Publish (ex);
					}
					finally
					{
						try
						{
							connection.Close ();
						}
						catch{}
					}

					returnValue.AcceptChanges ();

					return returnValue;
				}
			}
		}

		/// <summary>
		/// Fills one TopStatistics table with three top-ten user lists, for processed, blocked and
		/// ignored counts, and names each list in the last column; both bounds are inclusive.
		/// </summary>
		public Data.TopLists GetTopStatistics (DateTime startDate, DateTime endDate)
		{
			// VProcessedMax keeps the largest FldProcessed per day, hour and user across filter
			// GUIDs, so rows of 5 and 3 in one hour count as 5, not 8.
			string topProcessedCmdText = 
				"SELECT FldUserName, SUM(FldProcessed) as Processed FROM VProcessedMax WHERE FldTimeStamp >= '" +
				startDate.ToFileTimeUtc () + "' AND FldTimeStamp <= '" + endDate.ToFileTimeUtc () +
				"' GROUP BY FldUserName ORDER BY Processed DESC LIMIT 10";
			string topBlockedCmdText = 
				"SELECT fldUsername, SUM(FldBlocked) as Blocked FROM TStatistics WHERE fldTimeStamp >= '" +
				startDate.ToFileTimeUtc () + "' AND fldTimeStamp <= '" + endDate.ToFileTimeUtc () +
				"' GROUP BY fldUserName ORDER BY Blocked DESC LIMIT 10";
			string topIgnoredCmdText = 
				"SELECT fldUsername, SUM(FldIgnored) as Ignored FROM TStatistics WHERE fldTimeStamp >= '" +
				startDate.ToFileTimeUtc () + "' AND fldTimeStamp <= '" + endDate.ToFileTimeUtc () +
				"' GROUP BY fldUserName ORDER BY Ignored DESC LIMIT 10";

			Data.TopLists returnValue = new PellaLor.Enterprise.Data.TopLists ();
			lock (lockStatsUpdate)
			{
				using (SQLiteConnection connection = new SQLiteConnection (
					"Data Source=" + Path.Combine(Framework.AssemblyPath, "Statistics.dat") + ";Compress=False;New=False") )
				{
					try
					{
						connection.Open ();

						using (SQLiteCommand command = connection.CreateCommand ())
						{
							command.CommandText = topProcessedCmdText;

							using (SQLiteDataReader data = command.ExecuteReader ())
							{
								while (data.Read ())
								{
									// Rows are appended in query order with an empty second
									// column; each list is sorted by its count, highest first.
									returnValue.TopStatistics.AddTopStatisticsRow (
										data.GetString(0),
										"",
										data.GetInt64 (1),
										"Processed");
								}
							}

							// The command is reused and each reader is disposed before the next
							// query; if a later query fails, the lists already read stay in the
							// result.
							command.CommandText = topBlockedCmdText;
							using (SQLiteDataReader data = command.ExecuteReader ())
							{
								while (data.Read ())
								{
									returnValue.TopStatistics.AddTopStatisticsRow (
										data.GetString(0), "", data.GetInt64 (1), "Blocked");
								}
							}
							command.CommandText = topIgnoredCmdText;
							using (SQLiteDataReader data = command.ExecuteReader ())
							{
								while (data.Read ())
								{
									returnValue.TopStatistics.AddTopStatisticsRow (
										data.GetString(0), "", data.GetInt64 (1), "Ignored");
								}
							}
						}
					}
					catch (Exception ex)
					{
						ExceptionManager.Publish (ex);
					}
					finally
					{
						try
						{
							connection.Close ();
						}
						catch{}
					}
				}

				returnValue.AcceptChanges ();

				return returnValue;
			}
		}

		/// <summary>
		/// ValidateDatabase runs first so the schema exists before any increment can be queued.
		/// </summary>
		private Statistics()
		{
			ValidateDatabase();

			IncrementStatisticsField = new IncrementStatisticsDelegate (this.IncrementCounter);
		}

		private void ValidateDatabase ()
		{
			ValidateDatabase (false);
		}

		/// <summary>
		/// forceNew or a missing file opens the connection with New=True; the failure message ends
		/// with the stage reached, where 3 means the table check failed and 4 means creating the
		/// schema failed.
		/// </summary>
		private void ValidateDatabase (bool forceNew)
		{
			lock (typeof (Statistics))
			{
				int stage = 0;

				stage = 0;

				string dbPath = Path.Combine(Framework.AssemblyPath, "Statistics.dat");
				bool dbExists = !forceNew && File.Exists (dbPath);
				string connectionString = "Data Source=" + dbPath + ";Compress=False;New=" + (dbExists ? "False" : "True");

				stage = 1;

				using (SQLiteConnection connection = new SQLiteConnection (connectionString))
				{ 
					
					stage = 2;

					try
					{
						connection.Open ();

						stage = 3;

						using (SQLiteCommand command = connection.CreateCommand ())
						{

							command.CommandText = "SELECT tbl_name FROM sqlite_master WHERE tbl_name = 'TStatistics'";

							// Only TStatistics is checked; when it exists nothing is created, so
							// the indexes and the view go unchecked.
							if (command.ExecuteScalar () == null)
							{
								stage = 4;

								command.CommandText = "CREATE TABLE TStatistics ( " +
									"FldTimeStamp TIMESTAMP, FldHour INTEGER, " +
									"FldUserName VARCHAR(200), FldFilterGUID VARCHAR(50), " +
									"FldProcessed INTEGER, FldBlocked INTEGER, FldIgnored INTEGER, " +
									"FldUserBlocked INTEGER, FldUserUnBlocked INTEGER )";
								command.ExecuteNonQuery ();

								command.CommandText = "CREATE INDEX TStatistics_COL0 ON TStatistics ( FldTimeStamp )";
								command.ExecuteNonQuery ();

								command.CommandText = "CREATE INDEX TStatistics_COL1 ON TStatistics ( FldUserName )";
								command.ExecuteNonQuery ();

								// GetTopStatistics reads this view for its processed list.
								command.CommandText = "CREATE VIEW VProcessedMax AS " +
									"SELECT FldTimeStamp, FldHour, FldUserName, MAX(FldProcessed) AS FldProcessed " +
									"FROM TStatistics GROUP BY FldTimeStamp, FldHour, FldUserName "+
									"ORDER BY FldUserName, FldTimeStamp";
								command.ExecuteNonQuery ();
							}
						}
					}
					catch (Exception ex)
					{
						// Errors are published but not rethrown, so the constructor still
						// completes and later queries report their own failures.
						ExceptionManager.Publish (ex);
						ExceptionManager.PublishMessage ("Failed to validate Statistics Database, " + stage,
							System.Diagnostics.EventLogEntryType.FailureAudit);
					}
					finally
					{
						try
						{
							connection.Close ();
						}
						catch{}
					}									
				}
			}

		}
	}
}
