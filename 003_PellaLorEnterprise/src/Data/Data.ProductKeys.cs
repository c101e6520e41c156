/*
 * Typed DataSet with one ProductKey table; the row type gives typed reads of the validity and
 * mailbox columns. Engine.GetProductKeys fills it, and Engine.GetActiveProductKeys deletes rows
 * from the array returned by Select("") that are not valid now.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace PellaLor.Enterprise.Data
{
	/// <summary>
	/// The product keys granted by the licence service, with their validity and mailbox count.
	/// </summary>
	[Serializable]
	public class ProductKeys : DataSet
	{
		private ProductKeyDataTable tableProductKey;

		public ProductKeys()
		{
			DataSetName = "ProductKeys";
			Tables.Add( new ProductKeyDataTable() );
			InitVars();
		}

		protected ProductKeys( SerializationInfo info, StreamingContext context ) : this()
		{
			// The constructor call above has already built the ProductKey table, so the diffgram
			// only has to supply rows.
			TypedData.Read( this, info );
		}

		void InitVars()
		{
			tableProductKey = (ProductKeyDataTable) Tables[ "ProductKey" ];
		}

		public override DataSet Clone()
		{
			ProductKeys clone = (ProductKeys) base.Clone();
			clone.InitVars();
			return clone;
		}

		public ProductKeyDataTable ProductKey { get { return tableProductKey; } }

		[Serializable]
		public class ProductKeyDataTable : TypedDataTable<ProductKeyRow>
		{
			public ProductKeyDataTable() : base( "ProductKey" )
			{
				Columns.Add( "Key", typeof( string ) );
				Columns.Add( "ValidFrom", typeof( DateTime ) );
				Columns.Add( "ValidTo", typeof( DateTime ) );
				Columns.Add( "Mailboxes", typeof( long ) );
			}

			protected ProductKeyDataTable( SerializationInfo info, StreamingContext context ) : base( info, context ) {}

			public ProductKeyRow AddProductKeyRow( string key, DateTime validFrom, DateTime validTo, long mailboxes )
			{
				return (ProductKeyRow) Rows.Add( new object[] { key, validFrom, validTo, mailboxes } );
			}
		}

		public class ProductKeyRow : DataRow
		{
			internal ProductKeyRow( DataRowBuilder builder ) : base( builder ) {}

			/// <summary>
			/// These casts throw InvalidCastException on a DBNull field. Engine.GetProductKeys
			/// writes DateTime.MinValue, DateTime.MaxValue and 0 for every kept key, so each one
			/// reads as valid from the earliest to the latest date.
			/// </summary>
			public DateTime ValidFrom { get { return (DateTime) this[ "ValidFrom" ]; } }

			public DateTime ValidTo { get { return (DateTime) this[ "ValidTo" ]; } }

			public long Mailboxes { get { return (long) this[ "Mailboxes" ]; } }
		}
	}
}
