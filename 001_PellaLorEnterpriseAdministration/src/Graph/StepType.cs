namespace PellaLor.Enterprise.Administration.Graph
{
	/// <summary>
	/// An enum type to declare the type of "step" connection
	/// (see <see cref="CurveItem.Step"/>).
	/// </summary>
	/// <remarks>
	/// The <b>Rearward</b> types assume that the steps extend to the
	/// left (from the next point to the previous point).
	/// The <b>Forward</b> types assume that the steps extend to the
	/// right (from the previous point to the next point).
	/// </remarks>
	public enum StepType
	{
		/// <summary>
		/// No "steps" are drawn.  The individual points of the curve are
		/// connected sequentially as a straight line.
		/// </summary>
		NonStep = 2,
		/// <summary>
		/// The step occurs at the current position in the set of
		/// points.  In other words, the next
		/// point (in the array) is vertical from the current point,
		/// and the second point (after) is horizontal from the next
		/// point (to the right, for X steps) .
		/// </summary>
		/// <remarks>
		/// In this mode, the step extends to the
		/// right (forward) of the specified X, Y point.
		/// </remarks>
		ForwardStep = 0,
		/// <summary>
		/// A single step is made between the current
		/// point and the next point in the data set.  The first point
		/// is horizontal from the current point,
		/// and the second step is vertical to the next data point.
		/// </summary>
		/// <remarks>
		/// In this mode, the step extends to the
		/// left (backward) of the specified X, Y point.
		/// </remarks>
		RearwardStep = 1
	}
}
