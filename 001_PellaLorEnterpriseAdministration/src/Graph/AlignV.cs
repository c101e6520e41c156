namespace PellaLor.Enterprise.Administration.Graph
{
	/// <summary>
	/// Specifies the vertical alignment options for a <see cref="TextObj"/> justification
	/// </summary>
	public enum AlignV
	{
		/// <summary>
		/// Top, vertical justification: the top edge of the drawn text will be
		/// located at a point given by a developer implemented method.
		/// </summary>
		Top = 0,
		/// <summary>
		/// Middle, vertical justification: the center of the drawn text will be
		/// located at a point given by a developer implemented method.
		/// </summary>
		Center = 1,
		/// <summary>
		/// Bottom, vertical justification: the bottom edge of the drawn text will be
		/// located at a point given by a developer implemented method.
		/// </summary>
		Bottom = 2
	}
}
