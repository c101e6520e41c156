/*
 * Flag enums for engine settings: logged activities, post-processing actions, exception reporting
 * targets, log file rotation and trace categories. Non-zero members are single bits, so settings
 * combine with bitwise OR and are tested with masks.
 */
using System;


  namespace PellaLor.Enterprise.Interface
{
	[Flags()]
	public enum ACTIVITY_TYPE
	{
		adUnspecified	  	= 0x0,
		adDisabled		      = 0x01 << 1,
		adLogStartup         = 0x01 << 2,
		adLogShutdown        = 0x01 << 3,
		adLogProcessed	      = 0x01 << 4,
		adLogBlocked         = 0x01 << 5,
		adLogIgnored	      = 0x01 << 6,
		adLogRescanStart     = 0x01 << 7,
		adLogRescanStop	  = 0x01 << 8,
		adLogUnBlocked       = 0x01 << 9
	}

	[Flags()]
	public enum POSTPROCESSING_TYPE
	{
		/// <summary>
		/// No member of this enum equals zero, so a value with no actions selected has no name and
		/// prints as 0.
		/// </summary>
		adDelete		      = 0x01 << 1,
		adMoveToSPAMfolder   = 0x01 << 2,
		adMoveToAdminFolder  = 0x01 << 3,
		adMarkAsRead	      = 0x01 << 10
	}

	[Flags()]
	public enum EXCEPTION_HANDLING_TYPE
	{
		adUnspecified		= 0x00,
		adDisabled			= 0x01 << 1,
		adWebSend          = 0x01 << 2,
		adFile			   = 0x01 << 3,
		adEventLog		   = 0x01 << 4
	}

	[Flags()]
	public enum LOGFILE_CREATION_TYPE
	{
		/// <summary>
		/// adOnce is zero, so HasFlag(adOnce) is true for any value; it can only be recognised as
		/// no other bit being set.
		/// </summary>
		adOnce				= 0x00,
		adEveryHour		    = 0x01 << 1,
		adEveryDay			= 0x01 << 2,
		adEveryWeek		    = 0x01 << 3,
		adEveryMonth		= 0x01 << 4,
		adWhenFull			= 0x01 << 5
	}

	[Flags()]
	public enum DIAGNOSTICS_TRACE_TYPE
	{
		adNone		        	= 0x00,
		/// <summary>
		/// adOther uses bit zero, which no other enum in this file does; their first non-zero
		/// members start at bit one.
		/// </summary>
		adOther                 = 0x01,
		adAdministration        = 0x01 << 1,
		adCache                 = 0x01 << 2,
		adConfiguration   		= 0x01 << 3,
		adDataBaseInterface 	= 0x01 << 4,
		adEngine		        = 0x01 << 5,
		adFilterAdmin           = 0x01 << 6,
		adFilters				= 0x01 << 7,
		adExceptions		    = 0x01 << 8,
		adItemQueues			= 0x01 << 9,
		adLicensing			    = 0x01 << 10,
		adMailserver		    = 0x01 << 11,
		adStatistics			= 0x01 << 12,
		adUpdater				= 0x01 << 13,
		adService				= 0x01 << 14,
		adUserDirectory         = 0x01 << 15
	}
}
