/*
 * Shows one user's per-filter settings. The Searcher control reports its matches, and the first
 * match's UID selects the user; ddlFilters then picks which table of that user's settings fills
 * dgUserSettings. The UID is kept in view state so that a later filter change, which arrives as a
 * postback, can load the settings again.
 */
namespace PellaLor.Enterprise.Administration.Pages
{
	using System;
	using System.Data;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	/// <summary>
	///		Summary description for FiltersUserSettingsPage.
	/// </summary>
	public class FiltersUserSettingsPage : System.Web.UI.Page
	{
		protected PellaLor.Enterprise.Administration.Controls.HeaderCtrl HeaderCtrl1;
		protected PellaLor.Enterprise.Administration.Controls.FooterCtrl FooterCtrl1;
		protected PellaLor.Enterprise.Administration.Controls.Searcher Searcher;
		protected System.Web.UI.WebControls.DataGrid dgUserSettings;
		protected System.Web.UI.WebControls.DropDownList ddlFilters;
		protected System.Web.UI.WebControls.Label ErrorText;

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
			this.ddlFilters.SelectedIndexChanged += new System.EventHandler(this.ddlFilters_SelectedIndexChanged);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
		
		private void btnSavePost_Click(object sender, System.EventArgs e)
		{
		}

		private void Searcher_SearchComplete(object sender, int rowCount, DataTable results)
		{
			// Only the first result row is used; any further matches are ignored.
			if (rowCount > 0)
			{
				ErrorText.Text = "";

				ViewState["CurrentUser"] = results.Rows[0]["UID"].ToString();

				DataSet ds = AdminInterface.Current.GetUserSettings(results.Rows[0]["UID"].ToString());

				// The Filters table fills the list. After DataBind the drop-down selects its first
				// item, and that item's value is taken as the name of another table in the same
				// DataSet.
				ddlFilters.DataSource = ds.Tables["Filters"];
				ddlFilters.DataBind();

				// A value that names no table gives the grid a null data source.
				dgUserSettings.DataSource = ds.Tables[ddlFilters.SelectedValue];
				dgUserSettings.DataBind();
			}
			else
			{
				ErrorText.Text = "No user found";
			}
		}
	
		private void ddlFilters_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (ViewState["CurrentUser"] != null)
			{
				// Get User Filter settings and bind
				DataSet ds = AdminInterface.Current.GetUserSettings(ViewState["CurrentUser"].ToString());

				// Settings are fetched again from AdminInterface on each selection change rather
				// than kept between postbacks.
				dgUserSettings.DataSource = ds.Tables[ddlFilters.SelectedValue];
				dgUserSettings.DataBind();
			}
		}
	}
}
