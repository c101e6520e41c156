/*
 * Thin wrappers over Mono.Data.Sqlite that keep the older connection-string form and read
 * conventions. SQLiteConnection parses its string and opens the inner connection; commands,
 * readers and adapters all reach that inner connection, so Open must come before any of them is
 * executed or, for the adapter, constructed.
 */
using System;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;

namespace PellaLor.Enterprise.Data.SQLite
{
	/// <summary>
	/// Connection to an SQLite file, handing on to Mono.Data.Sqlite. Takes the connection strings
	/// the callers write: "Data Source=...;Compress=...;New=True|False"; New=True creates the file.
	/// </summary>
	public sealed class SQLiteConnection : IDisposable
	{
		string connectionString;
		internal SqliteConnection inner;

		public SQLiteConnection() {}

		public SQLiteConnection( string connectionString )
		{
			this.connectionString = connectionString;
		}

		public string ConnectionString
		{
			get { return connectionString; }
			set { connectionString = value; }
		}

		/// <summary>
		/// Example: "Data Source=stats.db;Compress=True;New=true" gives dataSource stats.db and
		/// createNew true; Compress and any part without '=' are ignored, and key names match in
		/// any case.
		/// </summary>
		public void Open()
		{
			string dataSource = null;
			bool createNew = false;
			foreach ( string part in connectionString.Split( ';' ) )
			{
				int eq = part.IndexOf( '=' );
				if ( eq < 0 ) continue;
				string name = part.Substring( 0, eq ).Trim().ToLower();
				string value = part.Substring( eq + 1 ).Trim();
				if ( name == "data source" ) dataSource = value;
				else if ( name == "new" ) createNew = string.Compare( value, "True", true ) == 0;
			}
			if ( createNew ) SqliteConnection.CreateFile( dataSource );
			inner = new SqliteConnection( "Data Source=" + dataSource );
			inner.Open();
		}

		public void Close()
		{
			// The inner connection is null until Open has run and again after Dispose, so Close
			// before Open or after Dispose does nothing.
			if ( inner != null ) inner.Close();
		}

		public SQLiteCommand CreateCommand()
		{
			return new SQLiteCommand( this );
		}

		public void Dispose()
		{
			if ( inner != null ) inner.Dispose();
			inner = null;
		}
	}

	public sealed class SQLiteCommand : IDisposable
	{
		SQLiteConnection connection;
		string commandText;

		internal SQLiteCommand( SQLiteConnection connection )
		{
			this.connection = connection;
		}

		public string CommandText
		{
			get { return commandText; }
			set { commandText = value; }
		}

		internal SqliteCommand Create()
		{
			// A fresh inner command is made for each execution from the current CommandText, so
			// the text can change between calls.
			SqliteCommand command = connection.inner.CreateCommand();
			command.CommandText = commandText;
			return command;
		}

		public int ExecuteNonQuery()
		{
			using ( SqliteCommand command = Create() ) return command.ExecuteNonQuery();
		}

		public object ExecuteScalar()
		{
			using ( SqliteCommand command = Create() ) return command.ExecuteScalar();
		}

		public SQLiteDataReader ExecuteReader()
		{
			return ExecuteReader( CommandBehavior.Default );
		}

		public SQLiteDataReader ExecuteReader( CommandBehavior behavior )
		{
			return new SQLiteDataReader( Create().ExecuteReader( behavior ) );
		}

		public void Dispose() {}
	}

	/// <summary>
	/// Reads rows. A TIMESTAMP column holds DateTime.ToFileTimeUtc() values and reads back as that
	/// DateTime; an INTEGER column reads as int, as the callers cast it.
	/// </summary>
	public sealed class SQLiteDataReader : IDisposable
	{
		SqliteDataReader reader;

		internal SQLiteDataReader( SqliteDataReader reader )
		{
			this.reader = reader;
		}

		public bool Read() { return reader.Read(); }

		public int FieldCount { get { return reader.FieldCount; } }

		public object this[ int i ]
		{
			get
			{
				string type = reader.GetDataTypeName( i );
				// Columns declared TIMESTAMP or DATETIME hold a 64-bit file time, which is
				// converted back to a DateTime.
				if ( type == "TIMESTAMP" || type == "DATETIME" ) return DateTime.FromFileTime( reader.GetInt64( i ) );
				object value = reader.GetValue( i );
				// INTEGER values arrive from SQLite as long and are narrowed to int, e.g. 42L
				// becomes 42; a value outside the int range throws OverflowException.
				return type == "INTEGER" && value is long ? (object) Convert.ToInt32( value ) : value;
			}
		}

		public object this[ string name ] { get { return this[ reader.GetOrdinal( name ) ]; } }

		/// <summary>
		/// The typed getters go through the indexer above, so they apply the same TIMESTAMP and
		/// INTEGER conversions.
		/// </summary>
		public string GetString( int i ) { return Convert.ToString( this[ i ] ); }

		public int GetInt32( int i ) { return Convert.ToInt32( this[ i ] ); }

		public long GetInt64( int i ) { return Convert.ToInt64( this[ i ] ); }

		public void Close() { reader.Close(); }

		public void Dispose() { reader.Dispose(); }
	}

	public sealed class SQLiteDataAdapter : IDisposable
	{
		SqliteDataAdapter adapter;

		public SQLiteDataAdapter( string commandText, SQLiteConnection connection )
		{
			// The inner connection is taken at construction. Fill uses Mono's own value mapping,
			// not this reader's conversions.
			adapter = new SqliteDataAdapter( commandText, connection.inner );
		}

		public int Fill( DataSet dataSet ) { return adapter.Fill( dataSet ); }

		public void Dispose() { adapter.Dispose(); }
	}
}
