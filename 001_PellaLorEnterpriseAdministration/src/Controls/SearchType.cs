namespace PellaLor.Enterprise.Administration.Controls
{
	/// <summary>
	/// How the Searcher matches the search text against the chosen field.
	/// </summary>
	public enum SearchType
	{
		Equals,
		StartsWith,
		EndsWith,
		Contains
	}
}
