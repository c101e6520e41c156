namespace PellaLor.Enterprise.Administration.Graph
{
	/// <summary>
	/// Specifies the horizontal alignment options for a <see cref="TextObj"/> justification
	/// </summary>
	public enum AlignH
	{
		/// <summary>
		/// Left justification; the left edge of the drawn text will be
		/// located at a point given by a developer implemented method.
		/// </summary>
		Left = 0,
		/// <summary>
		/// Center justification: the center of the drawn text will be
		/// located at a point given by a developer implemented method.
		/// </summary>
		Center = 1,
		/// <summary>
		/// Right justification: the right edge of the drawn text will be
		/// located at a point given by a developer implemented method.
		/// </summary>
		Right = 2

	}
}
