using System;


  namespace PellaLor.Enterprise.Interface
{
	//	INTERFACING - WITH GUI
	#region "INTERFACING"

	[Flags()]
		public enum STATUS_TYPE
	{
		/// <summary>
		/// adOK is 0, so it counts as OK only when no warning or error bit is set.
		/// </summary>
		adOK			= 0x0,
		adWarning		= 0x01 << 1,
		adError			= 0x01 << 2,
		adUnspecified	= 0x01 << 10,
		adLogStatusAll	= adWarning | adError | adUnspecified
	}

	//	SMTPInterface    -   ISMTPInterface.cs
	[Flags()]
		public enum SMTPAction
	{
		/// <summary>
		/// DO_NOTHING is 0; actions combine, e.g. DELIVER | SET_X_HEADER_BLOCKED = 2 + 8 = 10.
		/// </summary>
		DO_NOTHING				= 0x0,
		DELIVER					= 0x01 << 1,
		CANCEL_DELIVERY			= 0x01 << 2,
		SET_X_HEADER_BLOCKED	= 0x01 << 3,
		SET_X_HEADER_IGNORE		= 0x01 << 4,
		DELETE					= 0x01 << 5,
		MOVETOBADMAIL			= 0x01 << 6,
		REWRITE_RECIEPENTS		= 0x01 << 7
	}

	#endregion	//	INTERFACING

	//	MAIL SERVER - INTERFACE
	#region "FILTERS"

	/// <summary>
	/// Marked Serializable as well as Flags so results can cross the remoting boundary used by
	/// MarshalByRefObject filters.
	/// </summary>
	[Serializable()]
	[FlagsAttribute()]
	public enum MESSAGE_FILTER_RESULT
	{
		UNSPECIFIED				= 0x0,
		IGNORE					= 0x01 << 1,
		BLOCK					= 0x01 << 2,
		USER_NOT_FILTER_ENABLED = 0x01 << 3,
		MARK_AS_READ			= 0x01 << 4,
		DELETE					= 0x01 << 5
	}

	//	FILTER INTERFACE		-	SPAMfilter.cs
	/// <summary>
	/// Not a Flags enum, although its values are powers of two matching MESSAGE_FILTER_RESULT
	/// IGNORE and BLOCK.
	/// </summary>
	public enum FILTER_MESSAGE_RESPONSE
	{
		adUnspecified	= 0x00,
		adIgnore		= 0x01 << 1,
		adBlock		    = 0x01 << 2
	}

	#endregion	//	FILTERS
}
