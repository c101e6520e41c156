/*
 * Typed DataSet of one or more users' statistics over a period: a PeriodStatistics table with a
 * row per user and a StatisticsData table of counts per time stamp and filter, joined on UserUID.
 * The constructor builds both tables and the relation, and InitVars points the typed fields at
 * them; InitVars must run again whenever the tables are replaced, as Clone does. The remoting
 * constructor builds that schema first and then only fills rows from the diffgram.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace PellaLor.Enterprise.Data
{
	public partial class PeriodicalStatistics
	{
		private PeriodStatisticsDataTable tablePeriodStatistics;
		private StatisticsDataDataTable tableStatisticsData;

		public PeriodicalStatistics()
		{
			DataSetName = "PeriodicalStatistics";
			Tables.Add( new PeriodStatisticsDataTable() );
			Tables.Add( new StatisticsDataDataTable() );
			// Must precede the relation below, which reads the table fields that InitVars sets.
			InitVars();
			// By ADO.NET default this relation also adds constraints: each UserUID appears at most
			// once in PeriodStatistics, and a StatisticsData row needs a UserUID present there, or
			// null.
			Relations.Add( "PeriodStatistics_StatisticsData", tablePeriodStatistics.Columns[ "UserUID" ], tableStatisticsData.Columns[ "UserUID" ] );
		}

		protected PeriodicalStatistics( SerializationInfo info, StreamingContext context ) : this()
		{
			TypedData.Read( this, info );
		}

		void InitVars()
		{
			tablePeriodStatistics = (PeriodStatisticsDataTable) Tables[ "PeriodStatistics" ];
			tableStatisticsData = (StatisticsDataDataTable) Tables[ "StatisticsData" ];
		}

		public override DataSet Clone()
		{
			PeriodicalStatistics clone = (PeriodicalStatistics) base.Clone();
			clone.InitVars();
			return clone;
		}

		public PeriodStatisticsDataTable PeriodStatistics { get { return tablePeriodStatistics; } }

		public StatisticsDataDataTable StatisticsData { get { return tableStatisticsData; } }

		[Serializable]
		public class PeriodStatisticsDataTable : TypedDataTable<PeriodStatisticsRow>
		{
			public PeriodStatisticsDataTable() : base( "PeriodStatistics" )
			{
				Columns.Add( "UserUID", typeof( string ) );
				Columns.Add( "UserName", typeof( string ) );
				Columns.Add( "FullName", typeof( string ) );
				Columns.Add( "Email", typeof( string ) );
			}

			protected PeriodStatisticsDataTable( SerializationInfo info, StreamingContext context ) : base( info, context ) {}

			public PeriodStatisticsRow AddPeriodStatisticsRow( string userUID, string userName, string fullName, string email )
			{
				return (PeriodStatisticsRow) Rows.Add( new object[] { userUID, userName, fullName, email } );
			}
		}

		public class PeriodStatisticsRow : DataRow
		{
			internal PeriodStatisticsRow( DataRowBuilder builder ) : base( builder ) {}
		}

		[Serializable]
		public class StatisticsDataDataTable : TypedDataTable<StatisticsDataRow>
		{
			public StatisticsDataDataTable() : base( "StatisticsData" )
			{
				// Graphs casts Processed, Blocked and Ignored straight to long, so these columns
				// must keep the long type.
				Columns.Add( "TimeStamp", typeof( DateTime ) );
				Columns.Add( "FilterGUID", typeof( string ) );
				Columns.Add( "Processed", typeof( long ) );
				Columns.Add( "Blocked", typeof( long ) );
				Columns.Add( "Ignored", typeof( long ) );
				Columns.Add( "UserBlocked", typeof( long ) );
				Columns.Add( "UserUnBlocked", typeof( long ) );
				Columns.Add( "UserUID", typeof( string ) );
			}

			protected StatisticsDataDataTable( SerializationInfo info, StreamingContext context ) : base( info, context ) {}

			public StatisticsDataRow AddStatisticsDataRow( DateTime timeStamp, string filterGUID, long processed, long blocked, long ignored, long userBlocked, long userUnBlocked, PeriodStatisticsRow parent )
			{
				// The child's UserUID is copied from the parent row, which ties it to that parent
				// through the relation; values go in the column order of the constructor above.
				return (StatisticsDataRow) Rows.Add( new object[] { timeStamp, filterGUID, processed, blocked, ignored, userBlocked, userUnBlocked, parent[ "UserUID" ] } );
			}
		}

		public class StatisticsDataRow : DataRow
		{
			internal StatisticsDataRow( DataRowBuilder builder ) : base( builder ) {}
		}
	}
}
