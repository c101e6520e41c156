using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;


namespace PellaLor.Enterprise.Administration.Pages
{
	/// <summary>
	/// Summary description for MailboxesSearch.
	/// </summary>
	public class MailboxesSearchPage : System.Web.UI.Page
	{
		protected PellaLor.Enterprise.Administration.Controls.Menus Menus1;
		protected PellaLor.Enterprise.Administration.Controls.Searcher Searcher;
		protected PellaLor.Enterprise.Administration.Controls.ListSorter lstSorter;
		protected System.Web.UI.WebControls.DataGrid dgUsers;
		protected System.Web.UI.WebControls.Button btnSave;
	
		protected System.Web.UI.HtmlControls.HtmlForm Form1;

		private void Page_Load(object sender, System.EventArgs e)
		{
		}
		

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Searcher.SearchComplete += new PellaLor.Enterprise.Administration.Controls.OnSearchComplete(this.Searcher_SearchComplete);
			this.lstSorter.OnListSorterChanged += new PellaLor.Enterprise.Administration.Controls.ListSorterChanged(this.lstSorter_OnListSorterChanged);
			this.dgUsers.PageIndexChanged += new System.Web.UI.WebControls.DataGridPageChangedEventHandler(this.dgUsers_PageIndexChanged);
			this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		/// <summary>
		/// Sends the entire current search result, not only the edited rows, so every found mailbox
		/// is written back.
		/// </summary>
		private void btnSave_Click(object sender, System.EventArgs e)
		{
			UpdateListData();
			try
			{
				PellaLor.Enterprise.Data.UserList changes = new PellaLor.Enterprise.Data.UserList();
				DataTable users = Searcher.LastResults;
				if (users == null)
				{
					// The search result is gone, usually because it has expired, so the checkbox
					// edits cannot be applied.
					Response.Write("<font color=red>Unable to save changes, result set have been deleted.</font>");
					this.Bind();
					return;
				}
				foreach (DataRow line in users.Rows)
				{
					changes.User.Rows.Add(line.ItemArray);
				}
				PellaLor.Enterprise.Administration.AdminInterface.Current.SetUserList(changes);
			}
			catch (Exception ex)
			{
				if (Request["Trace"] == "1")
					Response.Write("<font color=red>" + ex.ToString() + "</font><br />");				
				else
					Response.Write("<font color=red>" + ex.Message + "</font><br />");
			}
			this.Bind();

		}

		/// <summary>
		/// A page size of -1 turns paging off. The sort is kept in view state, so UpdateListData
		/// sorts the posted rows the way they were bound and checkbox positions stay aligned.
		/// Without a stored result nothing is bound.
		/// </summary>
		private void Bind()
		{
			if (Searcher.LastResults == null)
				return;
			this.dgUsers.AllowPaging = this.lstSorter.PageSize != -1;
			if (this.dgUsers.AllowPaging)
				this.dgUsers.PageSize = this.lstSorter.PageSize;
			ViewState["Sort"] = this.lstSorter.SortField + " " + this.lstSorter.SortDirection;
			this.dgUsers.DataSource = Searcher.LastResults.Select("", (string)ViewState["Sort"]);
			this.dgUsers.DataBind();
		}


		private void lstSorter_OnListSorterChanged(PellaLor.Enterprise.Administration.Controls.ListSorter sender, int pageCount, string sortField, string sortDirection)
		{
			UpdateListData();
			// A new page size jumps back to the first page, so the current index cannot land past
			// the end.
			if (this.dgUsers.PageSize != pageCount)
			{
				this.dgUsers.CurrentPageIndex = 0;
			}
			this.Bind();
			
		}

		private void Searcher_SearchComplete(object sender, int rowCount, DataTable results)
		{
			if (rowCount == 0)
			{
				Response.Write("<font color=red>No results found</font>");
			}
			// A new result set always starts on its first page.
			this.dgUsers.CurrentPageIndex = 0;
			this.Bind();
		}

		private void dgUsers_PageIndexChanged(object source, System.Web.UI.WebControls.DataGridPageChangedEventArgs e)
		{
			this.UpdateListData();
			dgUsers.CurrentPageIndex = e.NewPageIndex;
			this.Bind();
		}

		/// <summary>
		/// Writes the posted checkbox states of the visible page into the stored search result.
		/// Unchecked rows on this page are switched off.
		/// </summary>
		private void UpdateListData()
		{
			string chkFilter = Request.Form["chkFilter"]+",";
			if ( chkFilter != null )
			{
				DataTable dt = Searcher.LastResults;
				if ( dt == null )
					return;
				// The posted page is the one last bound, so its paging and sort are used, not the
				// sorter's new choice. When paging is off, every row in the result is in range.
				int firstIndex = dgUsers.AllowPaging ? (dgUsers.PageSize * dgUsers.CurrentPageIndex) : 0;
				int lastIndex = dgUsers.AllowPaging ? firstIndex + dgUsers.PageSize : dt.Rows.Count;
				
				DataRow[] userRows = dt.Select("", (string)ViewState["Sort"]);
				for (int i = firstIndex; i < lastIndex && i < userRows.Length; i++)
				{
					DataRow user = userRows[i];
					if (user != null)
					{
						if (("," + chkFilter).IndexOf("," + user["UID"].ToString() + ",") > -1)
						{
							if ( (bool)user["FilterEnabled"] == false )
							{
								user.BeginEdit();
								user["FilterEnabled"] = true;
								user.EndEdit();
							}
						}
						else if ( (bool)user["FilterEnabled"] == true )
						{
							user.BeginEdit();
							user["FilterEnabled"] = false;
							user.EndEdit();
						}
					}
				}
				// Stored back so the edits survive until Save.
				Searcher.LastResults = dt;
			}          
		}

	}
}
