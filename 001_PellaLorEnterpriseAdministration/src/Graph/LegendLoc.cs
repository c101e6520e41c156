namespace PellaLor.Enterprise.Administration.Graph
{
	/// <summary>
	/// An enum type declaring the position of a <see cref="Legend"/> object.  If
	/// the position is set to *Inside, then the legend position can be specified with
	/// the <see cref="Legend.Location"/> type.
	/// </summary>
	/// <seealso cref="Legend.Position"/>
	public enum LegendLoc
	{
		/// <summary>
		/// Locate the <see cref="Legend"/> at the top of the <see cref="ChartRect"/>.
		/// </summary>
		Top = 0,
		/// <summary>
		/// Locate the <see cref="Legend"/> at the left of the <see cref="ChartRect"/>.
		/// </summary>
		Left = 1,
		/// <summary>
		/// Locate the <see cref="Legend"/> at the right of the <see cref="ChartRect"/>.
		/// </summary>
		Right = 2,
		/// <summary>
		/// Locate the <see cref="Legend"/> at the bottom of the <see cref="ChartRect"/>.
		/// </summary>
		Bottom = 3,
		/// <summary>
		/// Locate the <see cref="Legend"/> inside the <see cref="ChartRect"/> at the top left.
		/// </summary>
		InsideTopLeft = 4,
		/// <summary>
		/// Locate the <see cref="Legend"/> inside the <see cref="ChartRect"/> at the top right.
		/// </summary>
		InsideTopRight = 5,
		/// <summary>
		/// Locate the <see cref="Legend"/> inside the <see cref="ChartRect"/> at the bottom left.
		/// </summary>
		InsideBotLeft = 6,
		/// <summary>
		/// Locate the <see cref="Legend"/> inside the <see cref="ChartRect"/> at the bottom right.
		/// </summary>
		InsideBotRight = 7
	}
}
