/*
 * Declares a callback type that takes a ListSorter sender plus a page count, sort field and sort
 * direction.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using PellaLor.Enterprise.Administration.Pages;

namespace PellaLor.Enterprise.Administration.Controls
{
	public delegate void ListSorterChanged(ListSorter sender, int pageCount, string sortField, string sortDirection);

}
