namespace PellaLor.Enterprise.Administration.Graph
{
	/// <summary>
	/// Specifies the range and scaling units for a date axis
	/// </summary>
	public enum DateUnit
	{
		/// <summary>
		/// A date range in units of years.
		/// </summary>
		Year = 0,
		/// <summary>
		/// A date range in units of months.
		/// </summary>
		Month = 1,
		/// <summary>
		/// A date range in units of days.
		/// </summary>
		Day = 2,
		/// <summary>
		/// A date range in units of hours.
		/// </summary>
		Hour = 3,
		/// <summary>
		/// A date range in units of minutes.
		/// </summary>
		Minute = 4,
		/// <summary>
		/// A date range in units of seconds.
		/// </summary>
		Second = 5
	}
}
