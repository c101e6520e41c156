namespace PellaLor.Enterprise.Administration.Graph
{
	/// <summary>
	/// An indication of the symbol type for a <see cref="CurveItem"/>.  This
	/// enum is used by the <see cref="CurveItem.Symbol"/> .
	/// </summary>
	public enum SymbolType
	{
		/// <summary>
		/// A square.
		/// </summary>
		Square = 0,
		/// <summary>
		/// A diamond with the same height as width.
		/// </summary>
		Diamond = 1,
		/// <summary>
		/// An equilateral triangle pointing up.
		/// </summary>
		Triangle = 2,
		/// <summary>
		/// A circle.
		/// </summary>
		Circle = 3,
		/// <summary>
		/// An 'X'.
		/// </summary>
		XCross = 4,
		/// <summary>
		/// A '+'.
		/// </summary>
		Plus = 5,
		/// <summary>
		/// A 5-point star.
		/// </summary>
		Star = 6,
		/// <summary>
		/// An equilaterial triangle pointing down.
		/// </summary>
		TriangleDown = 7,
		/// <summary>
		/// No symbol will be drawn.
		/// </summary>
		Empty = 8
	}
}
