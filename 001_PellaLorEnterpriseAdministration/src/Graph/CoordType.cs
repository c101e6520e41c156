namespace PellaLor.Enterprise.Administration.Graph
{
	/// <summary>
	/// Specifies the interpretation of the Coord struct (see Coord constructors).  
	/// </summary>
	public enum CoordType
	{
		/// <summary>
		/// The Coord is interpreted as the fraction of the plot area (or <see cref="GraphPane.AxisRect"/>)
		/// This is also known as "normalized" coordinates.
		/// In this case, the Coord.X or Coord.Y range is from 0.0 to 1.0.
		/// </summary>
		AxisFraction = 0,
		/// <summary>
		/// The Coord is interpreted as the fraction of the pane area (<see cref="GraphPane.PaneRect"/>)
		/// In this case, the Coord.X or Coord.Y range is from 0.0 to 1.0.
		/// </summary>
		PaneFraction = 1,
		/// <summary>
		/// The Coord units are interpreted in the user-scale units of the
		/// <see cref="GraphPane.XAxis"/> and <see cref="GraphPane.YAxis"/>.
		/// </summary>
		AxisXYScale = 2,
		/// <summary>
		/// The Coord units are interpreted in the user-scale units of the
		/// <see cref="GraphPane.XAxis"/> and <see cref="GraphPane.Y2Axis"/>.
		/// </summary>
		AxisXY2Scale = 3
	}
}
