namespace PellaLor.Enterprise.Administration.Graph
{
	/// <summary>
	/// An enum type to declare the base value for each <see cref="BarItem"/>.
	/// </summary>
	public enum BarBase
	{
		/// <summary>
		/// Specifies that the base value for each bar is in the
		/// <see cref="GraphPane.XAxis"/> user scale units.
		/// </summary>
		X,
		/// <summary>
		/// Specifies that the base value for each bar is in the
		/// <see cref="GraphPane.YAxis"/> user scale units.
		/// </summary>
		Y,
		/// <summary>
		/// Specifies that the base value for each bar is in the
		/// <see cref="GraphPane.Y2Axis"/> user scale units.
		/// </summary>
		Y2
	}
}
