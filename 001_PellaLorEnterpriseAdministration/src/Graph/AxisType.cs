using System;

namespace PellaLor.Enterprise.Administration.Graph
{
	/// <summary>
	/// Specifies the data type for an <see cref="Axis"/>.
	/// </summary>
	/// <seealso cref="Axis.Type"/>
	public enum AxisType
	{
		/// <summary>
		/// A plotting mode where the X axis is treated as a series
		/// of double-precision numbers, with no implications about
		/// days, dates, time, or units of any kind.
		/// </summary>
		/// <remarks>This is typically used for scientific graphs
		/// where the X-axis represents the output of an experiment or
		/// a trend of some sort.</remarks>
		Linear = 0,
		/// <summary>
		/// A plotting mode where the axis is treated as a series
		/// of double-precision numbers that represent a base-10
		/// logarithmic function.  In this mode, all axis labels
		/// and tics remain linear with absolute user-scale values.
		/// However, the tics are spaced according to the logarithmic
		/// function.
		/// </summary>
		/// <remarks>
		/// This is typically used for scientific graphs
		/// where the X-axis represents the output of an experiment or
		/// a trend of some sort.
		/// </remarks>
		Log = 1,
		/// <summary>
		/// A plotting mode where the X axis is treated as a series
		/// of dates and/or times.  The range is defined as a TimeSpan
		/// with respect to the <see cref="Axis.Min"/> values,
		/// and the scale tics are divided linearly according to the
		/// <see cref="Axis.Step"/> values and value with
		/// respect to the <see cref="Axis.Step"/>.
		/// </summary>
		/// <remarks>This mode is typically used when the user wants to plot data
		/// versus date on the X axis.  It is only supported for the X axis.</remarks>
		Date = 2,
		/// <summary>
		/// A plotting mode where the X axis is treated as an array
		/// of strings, with a specific set of options for each value.
		/// If you are using a PointPairList for your data set (<see cref="CurveItem.Points"/>),
		/// you should put the desired "category" label into the PointPair.OrdinalX value (a string).
		/// Then this value will be listed as the tic value on the <see cref="XAxis"/>
		/// located at the appropriate value.
		/// </summary>
		Text = 3,
		/// <summary>
		/// A plotting mode similar to <see cref="AxisType.Text"/> where the X axis is treated
		/// as an array of strings, with a specific set of options for each value.
		/// In Ordinal mode, no concern is made regarding the actual numerical value of the
		/// X data.  Instead, the data is assumed to be listed in ordinal position (in the
		/// order it is given in the <see cref="CurveItem.Points"/> array),
		/// then this value will be listed as the tic value on the <see cref="Axis"/>
		/// located at the appropriate value.
		/// </summary>
		Ordinal = 4
	}
}
