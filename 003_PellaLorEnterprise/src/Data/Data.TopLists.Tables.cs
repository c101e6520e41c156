/*
 * Typed DataSet with one TopStatistics table of user counts, each row labelled by
 * TopStatisticsName. AdminInterface.GetTopLists overwrites FullName from the user directory,
 * looking up each UserName as a unique ID, and then accepts the changes.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace PellaLor.Enterprise.Data
{
	public partial class TopLists
	{
		public TopLists()
		{
			DataSetName = "TopLists";
			Tables.Add( new TopStatisticsDataTable() );
			InitVars();
		}

		protected TopLists( SerializationInfo info, StreamingContext context ) : this()
		{
			TypedData.Read( this, info );
		}

		void InitVars()
		{
			tableTopStatistics = (TopStatisticsDataTable) Tables[ "TopStatistics" ];
		}

		public override DataSet Clone()
		{
			// InitVars runs again so the clone's typed field refers to the clone's own
			// TopStatistics table.
			TopLists clone = (TopLists) base.Clone();
			clone.InitVars();
			return clone;
		}

		[Serializable]
		public class TopStatisticsDataTable : TypedDataTable<TopStatisticsRow>
		{
			public TopStatisticsDataTable() : base( "TopStatistics" )
			{
				// Column order must match the value array in AddTopStatisticsRow.
				Columns.Add( "UserName", typeof( string ) );
				Columns.Add( "FullName", typeof( string ) );
				Columns.Add( "Count", typeof( long ) );
				Columns.Add( "TopStatisticsName", typeof( string ) );
			}

			protected TopStatisticsDataTable( SerializationInfo info, StreamingContext context ) : base( info, context ) {}

			public TopStatisticsRow AddTopStatisticsRow( string userName, string fullName, long count, string topStatisticsName )
			{
				return (TopStatisticsRow) Rows.Add( new object[] { userName, fullName, count, topStatisticsName } );
			}
		}

		public class TopStatisticsRow : DataRow
		{
			internal TopStatisticsRow( DataRowBuilder builder ) : base( builder ) {}
		}
	}
}
