namespace PellaLor.Enterprise.Administration.Graph
{
	/// <summary>
	/// Specifies the ways in which a <see cref="Fill"/> polygon may be
	/// filled with a <see cref="Brush"/>.
	/// </summary>
	public enum FillType
	{
		/// <summary>
		/// Specifies that no Brush will be drawn.  The entire area under
		/// the curve will be left white (or the color indicated by
		/// <see cref="Fill.Color"/> if <see cref="Fill.IsVisible"/> is true).
		/// </summary>
		None = 0,
		/// <summary>
		/// Specifies that the bar will be filled with a solid color, defined
		/// by the <see cref="Fill.Color"/> property.
		/// </summary>
		Solid = 1,
		/// <summary>
		/// Specifies that the bar will be filled with the user defined
		/// <see cref="Brush"/>.  In situations where the user has not defined
		/// a brush, the <see cref="FillType.Solid"/> will be used instead.
		/// </summary>
		Brush = 2
	}
}
