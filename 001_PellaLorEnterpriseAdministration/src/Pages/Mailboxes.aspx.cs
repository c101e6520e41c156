/*
 * Lists the mailbox users in a paged, sortable DataGrid and lets the administrator turn each
 * user's FilterEnabled flag on or off through posted checkboxes named chkFilter. The user list
 * comes from AdminInterface and is cached per session under "MAILBOXES_UL" plus the session ID, so
 * checkbox edits made on one grid page survive while the user moves to other pages. Before a page
 * change or a save, UpdateListData copies the posted checkboxes into that cached list, using the
 * paging and sort the grid was last bound with. Saving sends only the modified rows, then drops
 * the cache so the next bind reads the list again.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using PellaLor.Enterprise.Administration;
using PellaLor.Enterprise.Data;

namespace PellaLor.Enterprise.Administration.Pages
{
	/// <summary>
	/// Summary description for Mailboxes.
	/// </summary>
	public class MailboxesPage : System.Web.UI.Page
	{
		protected PellaLor.Enterprise.Administration.Controls.Menus Menus1;
		protected System.Web.UI.WebControls.DropDownList lstRowCount;
		protected System.Web.UI.WebControls.DropDownList lstSortColumn;
		protected System.Web.UI.WebControls.DropDownList lstSortDirection;
		protected System.Web.UI.WebControls.Button btnUpdateList;
		protected System.Web.UI.WebControls.Button btnSave;
		protected PellaLor.Enterprise.Administration.Controls.ListSorter lstSorter;
		protected System.Web.UI.WebControls.DataGrid dgUsers;
	
		protected System.Web.UI.HtmlControls.HtmlForm Form1;

		/// <summary>
		/// -1 shows every row on one page; any other value is the number of rows per page.
		/// </summary>
		private int pageSize = 10;
		private string sortCmd = "Username ASC";

		private void Page_Load(object sender, System.EventArgs e)
		{
			this.pageSize = lstSorter.PageSize;
			this.sortCmd = lstSorter.SortField+" "+lstSorter.SortDirection;
			// An empty sort field and direction still leave a single space, so Trim is needed to
			// detect them.
			if ( this.sortCmd.Trim() == "" )
				sortCmd = "FilterEnabled ASC";
			if ( !IsPostBack )
			{
				// A first visit drops any list cached earlier in the same session, so BindData
				// fetches a fresh copy.
				Page.Cache.Remove("MAILBOXES_UL" + Session.SessionID);
                this.BindData();
			}

            Response.Cache.SetCacheability(HttpCacheability.NoCache);		
		}

		private void BindData()
		{
			try 
			{
				UserList list = Page.Cache["MAILBOXES_UL" + Session.SessionID] as UserList;
                if (list == null)
                {
                    list = AdminInterface.Current.GetUserList();
                    // The expiry is sliding: each read of the entry pushes its removal five
                    // minutes further out, so edits last while the user keeps posting.
                    Page.Cache.Add("MAILBOXES_UL" + Session.SessionID,list, null, System.Web.Caching.Cache.NoAbsoluteExpiration, 
						new TimeSpan(0, 5, 0), System.Web.Caching.CacheItemPriority.Normal, null);
                }
				if ( list == null)
				{
					return;
				}
				if ( pageSize != -1 )
				{
					// The grid returns to the first page only when the page size changes;
					// otherwise the current page index is kept.
					if ( dgUsers.PageSize != pageSize )
					{
						dgUsers.AllowPaging = true;
						dgUsers.PagerStyle.PageButtonCount = 10;
						dgUsers.PageSize = pageSize;
						dgUsers.CurrentPageIndex = 0;
					}
				}
				else
				{
					if ( dgUsers.PageSize != 0 && dgUsers.AllowPaging == true )
					{
						dgUsers.AllowPaging = false;
						dgUsers.PageSize = int.MaxValue;
						dgUsers.CurrentPageIndex = 0;
					}
				}
				// UpdateListData maps the posted checkboxes by this sort, not by a later choice.
				ViewState["Sort"] = sortCmd;
				if( sortCmd != "" )
					dgUsers.DataSource = list.Tables["User"].Select("", sortCmd);
				else
					dgUsers.DataSource = list.Tables["User"];
				dgUsers.DataBind();
			}
			catch(Exception ex)
			{
				if ( Request["trace"] == "1" )
					Response.Write("<font color=red>" + ex.ToString() + "</font>");
				else
					Response.Write("<font color=red>" + ex.Message + "</font>");
			}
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
			this.Load += new System.EventHandler(this.Page_Load);
			this.lstSorter.OnListSorterChanged += new PellaLor.Enterprise.Administration.Controls.ListSorterChanged(this.lstSorter_OnListSorterChanged);
			this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
			this.dgUsers.PageIndexChanged += new DataGridPageChangedEventHandler(this.dgUsers_PageIndexChanged);
		}
		#endregion

		private void lstSorter_OnListSorterChanged(PellaLor.Enterprise.Administration.Controls.ListSorter sender, int pageCount, string sortField, string sortDirection)
		{
			this.pageSize = pageCount;
			this.sortCmd = sortField+" "+sortDirection;
			this.BindData();
		}

		private void dgUsers_PageIndexChanged(object source, System.Web.UI.WebControls.DataGridPageChangedEventArgs e)
		{
			// The checkboxes must be read before CurrentPageIndex changes, because UpdateListData
			// works out its row range from that index.
			UpdateListData();
			dgUsers.CurrentPageIndex = e.NewPageIndex;
			BindData();
		}

		private void UpdateListData()
		{
			// The commas around each UID let it be matched as ",UID," without also matching longer
			// UIDs that begin or end with the same digits.
			string chkFilter = Request.Form["chkFilter"]+",";
			if ( chkFilter != null )
			{
				UserList list  = Page.Cache["MAILBOXES_UL" + Session.SessionID] as UserList;
				if (list == null)
				{
					list  = AdminInterface.Current.GetUserList();
				}
				// Example: PageSize 10 and CurrentPageIndex 2 give rows 20 through 29 of the
				// sorted list; the loop also stops at the last row when the final page is short.
				int firstIndex = dgUsers.AllowPaging ? (dgUsers.PageSize * dgUsers.CurrentPageIndex) : 0;
				int lastIndex = dgUsers.AllowPaging ? firstIndex + dgUsers.PageSize : list.User.Rows.Count;
				
				// Must use the paging and sort the grid was bound with, or checkbox i would be
				// applied to the wrong mailbox.
				UserList.UserRow[] userRows = list.User.Select("", (string)ViewState["Sort"]) as UserList.UserRow[];
				for ( int i = firstIndex; i < lastIndex && i < userRows.Length; i++ )
				{
					UserList.UserRow user = userRows[i];
						if ( user != null )
						{
							// Example: posting "12,34" makes the test string ",12,34,", which
							// contains ",34," but not ",3,".
							if ( (","+chkFilter).IndexOf(","+user.UID+",") > -1 )
							{
								// A row is edited only when its flag really changes, so unchanged
								// users stay out of the ModifiedCurrent set that btnSave_Click
								// sends.
								if ( user.FilterEnabled == false )
								{
									user.BeginEdit();
									user.FilterEnabled = true;
									user.EndEdit();
								}
							}
							else if ( user.FilterEnabled == true )
							{
								user.BeginEdit();
								user["FilterEnabled"] = false;
								user.EndEdit();
							}
						}
				}
				this.Page.Cache["MAILBOXES_UL" + Session.SessionID] = list;
			}          
		}	
		private void btnSave_Click(object sender, System.EventArgs e)
		{
			UpdateListData();
			UserList list = this.Page.Cache["MAILBOXES_UL" + Session.SessionID] as UserList;
			if ( list == null )
			{
				return;
			}
			try 
			{
				UserList changes = list.Clone() as UserList;
				changes.User.Rows.Clear();
				// ModifiedCurrent selects only the rows whose values were changed since the list
				// was loaded, which here means the toggled flags.
				foreach( UserList.UserRow user
					in list.User.Select("", "", DataViewRowState.ModifiedCurrent) )
				{
					changes.User.Rows.Add(user.ItemArray);
				}
				// Rows added through ItemArray are in the Added state; AcceptChanges marks them as
				// unchanged before the list is passed on.
				changes.AcceptChanges();
				AdminInterface.Current.SetUserList(changes);
				// Removing the cache entry makes BindData below fetch the saved state from
				// AdminInterface.
				base.Cache.Remove("MAILBOXES_UL" + Session.SessionID);
			} 
			catch ( Exception ex )
			{
				Response.Write("<br /><font color=red>"+ex.ToString().Replace("\n", "<br />")+"</font><br />");
			}
			BindData();
		}


	}
}
