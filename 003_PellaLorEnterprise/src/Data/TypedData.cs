/*
 * Shared plumbing of the typed DataSets. TypedDataTable makes a DataTable create and return rows
 * of its own row type, and TypedData restores a typed DataSet sent across remoting. Each typed
 * DataSet's serialization constructor first builds its schema through its normal constructor and
 * then calls Read for the rows.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;

namespace PellaLor.Enterprise.Data
{
	/// <summary>
	/// Shared part of the typed tables: rows of TRow, and Select returning TRow[].
	/// </summary>
	[Serializable]
	public class TypedDataTable<TRow> : DataTable where TRow : DataRow
	{
		public TypedDataTable( string tableName ) : base( tableName ) {}

		protected TypedDataTable( SerializationInfo info, StreamingContext context ) : base( info, context ) {}

		public TRow this[ int index ] { get { return (TRow) Rows[ index ]; } }

		protected override Type GetRowType() { return typeof( TRow ); }

		protected override DataRow NewRowFromBuilder( DataRowBuilder builder )
		{
			// Row constructors are internal, so non-public constructors must be searched too.
			return (TRow) Activator.CreateInstance( typeof( TRow ), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new object[] { builder }, null );
		}

		protected override DataTable CreateInstance()
		{
			// DataTable calls this when it clones or copies; passing true allows a non-public
			// parameterless constructor of the derived table.
			return (DataTable) Activator.CreateInstance( GetType(), true );
		}

		public new TRow[] Select( string filterExpression, string sort )
		{
			DataRow[] rows = base.Select( filterExpression, sort );
			TRow[] typed = new TRow[ rows.Length ];
			rows.CopyTo( typed, 0 );
			return typed;
		}

		public new TRow[] Select( string filterExpression )
		{
			return Select( filterExpression, "" );
		}

		public new TRow[] Select( string filterExpression, string sort, DataViewRowState recordStates )
		{
			DataRow[] rows = base.Select( filterExpression, sort, recordStates );
			TRow[] typed = new TRow[ rows.Length ];
			rows.CopyTo( typed, 0 );
			return typed;
		}
	}

	internal sealed class TypedData
	{
		/// <summary>
		/// Fills a typed DataSet that crossed remoting from the diffgram DataSet.GetObjectData wrote.
		/// </summary>
		internal static void Read( DataSet dataSet, SerializationInfo info )
		{
			// Only the diffgram is read, so row states and original values come back and
			// AcceptChanges-based change tracking survives the call.
			dataSet.ReadXml( new StringReader( (string) info.GetValue( "XmlDiffGram", typeof( string ) ) ), XmlReadMode.DiffGram );
		}
	}
}
