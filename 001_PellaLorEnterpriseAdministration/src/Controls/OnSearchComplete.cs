/*
 * Declares a search callback that carries the matched row count and the result table.
 */
using System.Data;

namespace PellaLor.Enterprise.Administration.Controls
{
	public delegate void OnSearchComplete(object sender, int rowCount, DataTable results);

}
