/*
 * Appends timestamped text lines to a TActivity table in a SQLite file, Tracelog.dat, beside the
 * assembly, when the TraceLog configuration flag is on. A single instance is built with the type;
 * its constructor reads the flag and creates the file, table and index if they are missing.
 * WriteLine queues the insert on a thread-pool thread through a delegate, while WriteLinkSync runs
 * it on the caller's thread. Both paths end in AppendMessage, which does nothing while disabled.
 */
using System;
using System.IO;
using PellaLor.Enterprise.Data.SQLite;
using PellaLor.Enterprise;
using System.Diagnostics;

namespace PellaLor.Enterprise.Diagnostics
{
	public class Tracelog
	{
		/// <summary>
		/// Built once when the type initializes, and the enabled flag is read only then, not later.
		/// </summary>
		private static Tracelog TraceLogInstance = new Tracelog();
		private bool enabled = false;

		internal delegate void TraceLogWriter( string message );
		
		private TraceLogWriter AsyncWriter;
		
		/// <summary>
		/// Returns at once without waiting for the write; two quick calls may reach the table in
		/// either order.
		/// </summary>
		public static void WriteLine(string message)
		{
			if (TraceLogInstance != null) 
			{
				if (TraceLogInstance.AsyncWriter != null) 
				{
					TraceLogInstance.AsyncWriter.BeginInvoke(message, null, null);
				}
			}
		}
		
		public static void WriteLinkSync(string message)
		{
			if (TraceLogInstance != null) 
			{
				TraceLogInstance.AppendMessage(message);
			}
		}

		/// <summary>
		/// The type lock serializes writers from both the async and the sync path; each message
		/// opens and closes its own connection.
		/// </summary>
		private void AppendMessage(string message)
		{
			if (!enabled) return;
			
			lock(typeof(Tracelog)) {
				SQLiteConnection conn = new SQLiteConnection();
				try
				{
					conn.ConnectionString = "Data Source=" + Path.Combine(Framework.AssemblyPath, "Tracelog.dat") + ";New=False;Compress=True";
					try
					{
						conn.Open();
	
						SQLiteCommand cmd = conn.CreateCommand();
						try
						{
							// Single quotes are doubled, so text such as it's is stored as it''s
							// in the SQL literal; a null message throws here and is caught below.
							cmd.CommandText = "INSERT INTO TActivity VALUES('" + DateTime.Now.ToString("yyyyMMdd HH:mm:ss:fff") + "','" + message.Replace("'","''") + "')";
							cmd.ExecuteNonQuery();
						}
						finally
						{
							if (cmd != null) {
								cmd.Dispose();
							}
						}
					}
					catch(Exception ex)
					{
						// Errors are published twice, as an exception and as an Error event-log
						// entry, and are not passed back to the writer.
						ExceptionManager.Publish(ex);
						ExceptionManager.PublishMessage(ex.ToString(), EventLogEntryType.Error);
					}
					finally
					{
						// close and dispose the connection
						try {
							// A failure while closing is ignored so that Dispose still runs.
							conn.Close();
						}
						catch {}
					}
				}						
				finally
				{
					if (conn != null) {
						conn.Dispose();
					}
				}
			}
		}
		
		private Tracelog()
		{
			// Defaults to false when the TraceLog setting is absent.
			enabled = PellaLor.Enterprise.Configuration.GetSection("").GetBoolean("TraceLog", false);
			
			// Created even when disabled, in which case AppendMessage returns at once.
			AsyncWriter = new TraceLogWriter(AppendMessage);
			
			if (enabled) {
				lock(typeof(Tracelog)) {
					SQLiteConnection conn = new SQLiteConnection();
					try
					{
						// create data base
						if (!File.Exists(Path.Combine(Framework.AssemblyPath, "Tracelog.dat")))
						{
							conn.ConnectionString = "Data Source=" + Path.Combine(Framework.AssemblyPath, "Tracelog.dat") + ";New=True;Compress=True";
						}
						else
						{
							conn.ConnectionString = "Data Source=" + Path.Combine(Framework.AssemblyPath, "Tracelog.dat") + ";New=False;Compress=True";
						}
	
						try
						{
							// open it
							conn.Open();
	
							// create tables and indices
							SQLiteCommand cmd = conn.CreateCommand();
							try
							{
								// ExecuteScalar yields null when sqlite_master has no TActivity
								// row, so the table and its timestamp index are created only once.
								cmd.CommandText = "SELECT tbl_name from sqlite_master where tbl_name = 'TActivity'";
								if (cmd.ExecuteScalar() == null)
								{
									cmd.CommandText = "CREATE TABLE TActivity ( FldTimeStamp TIMESTAMP, FldText TEXT )";
									cmd.ExecuteNonQuery();
	
									cmd.CommandText = "CREATE INDEX TActivity_FLD01 ON TActivity ( FldTimeStamp )";
									cmd.ExecuteNonQuery();
								}
							}
							finally
							{
								if (cmd != null) {
									cmd.Dispose();
								}
							}
						}
						catch(Exception ex)
						{
							ExceptionManager.Publish(ex);
							ExceptionManager.PublishMessage(ex.ToString(), EventLogEntryType.Error);
						}
						finally
						{
							// close and dispose the connection
							try {
								conn.Close();
							}
							catch {}
						}
					}
					finally 
					{
						if (conn != null) {
							conn.Dispose();
						}
					}
				}
			}
		}
	}
}
