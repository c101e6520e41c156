/*
 * Typed DataSet with one User table, a row per directory user with filter and toolbar flags.
 * Engine.GetUserlist builds it and accepts the changes; Engine.UpdateUserlist reads the first
 * table's rows by column name, so edited rows sent back must keep these column names.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace PellaLor.Enterprise.Data
{
	/// <summary>
	/// The known users with their filter and toolbar state.
	/// </summary>
	[Serializable]
	public class UserList : DataSet
	{
		private UserDataTable tableUser;

		public UserList()
		{
			DataSetName = "UserList";
			Tables.Add( new UserDataTable() );
			InitVars();
		}

		protected UserList( SerializationInfo info, StreamingContext context ) : this()
		{
			TypedData.Read( this, info );
		}

		void InitVars()
		{
			tableUser = (UserDataTable) Tables[ "User" ];
		}

		public override DataSet Clone()
		{
			UserList clone = (UserList) base.Clone();
			clone.InitVars();
			return clone;
		}

		public UserDataTable User { get { return tableUser; } }

		[Serializable]
		public class UserDataTable : TypedDataTable<UserRow>
		{
			public UserDataTable() : base( "User" )
			{
				Columns.Add( "UID", typeof( string ) );
				Columns.Add( "Username", typeof( string ) );
				Columns.Add( "Fullname", typeof( string ) );
				Columns.Add( "FilterEnabled", typeof( bool ) );
				Columns.Add( "ToolbarEnabled", typeof( bool ) );
			}

			protected UserDataTable( SerializationInfo info, StreamingContext context ) : base( info, context ) {}

			public UserRow AddUserRow( string uid, string username, string fullname, bool filterEnabled, bool toolbarEnabled )
			{
				return (UserRow) Rows.Add( new object[] { uid, username, fullname, filterEnabled, toolbarEnabled } );
			}
		}

		public class UserRow : DataRow
		{
			internal UserRow( DataRowBuilder builder ) : base( builder ) {}

			/// <summary>
			/// UID is read-only here; it is the key Engine.UpdateUserlist uses to find the
			/// directory user, and a row whose UID finds no user is skipped.
			/// </summary>
			public string UID { get { return (string) this[ "UID" ]; } }

			public bool FilterEnabled
			{
				get { return (bool) this[ "FilterEnabled" ]; }
				// Setting the flag marks the row modified, so it shows up among the changes after
				// AdminInterface.GetUserList has accepted them.
				set { this[ "FilterEnabled" ] = value; }
			}
		}
	}
}
